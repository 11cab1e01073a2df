/*
 * Installs a downloaded release after checking that the file still matches its artifact. Portable
 * executables are written atomically to an allowed, environment-expanded path, and 0 is returned
 * without running anything. ZIP packages are extracted, and their entry point then runs as the
 * declared entry type. MSI files go through the system msiexec with /i, while any other type runs
 * the file itself. The release arguments are passed, elevation is used when required, and the
 * process exit code is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolvoNia
{
 public static class Installer
 {
  public static async Task<int> Run(Release r,string file,IProgress<ArchiveProgress> progress=null,CancellationToken cancellation=default(CancellationToken))
  {if(!Feed.Matches(file,r.artifact))throw new InvalidDataException("Installer wurde nach dem Download verändert.");
   if(r.installation.type=="portable-exe")
   {var target=Environment.ExpandEnvironmentVariables(r.detection.path);if(!Policy.AllowedPortablePath(target))throw new InvalidDataException("Unzulässiger Installationspfad.");Directory.CreateDirectory(Path.GetDirectoryName(target));Data.Atomic(target,File.ReadAllBytes(file));return 0;}
   var workDirectory=Path.GetDirectoryName(file);var type=r.installation.type;
   if(type=="zip-installer")
   {var work=ArchiveSupport.WorkFolder();
    try
    {await Task.Run(()=>ArchiveSupport.Extract(file,work,progress,cancellation));
     string entry=ArchiveSupport.Under(work,r.installation.entryPoint);
     if(!File.Exists(entry))throw new IOException("Installer fehlt im ZIP: "+r.installation.entryPoint);
     cancellation.ThrowIfCancellationRequested();file=entry;
     workDirectory=Path.GetDirectoryName(entry);type=r.installation.entryType;
     Data.Log("ZIP-Installer-Paket bleibt für nachgelagerte Installerprozesse verfügbar: "+work);
    }
    catch{ArchiveSupport.RemoveWorkFolder(work);throw;}
   }
   var args=new List<string>(r.installation.arguments??new string[0]);string exe=file;
   if(type=="msi"){exe=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"msiexec.exe");args.InsertRange(0,new[]{"/i",file});}
   // This is the last cancellation check; once the process starts, the wait no longer observes the
   // token.
   cancellation.ThrowIfCancellationRequested();
   if(r.installation.type=="zip-installer"&&progress!=null)progress.Report(new ArchiveProgress{name="Installer läuft",bytes=-1,total=0});
   var start=new ProcessStartInfo(exe,string.Join(" ",args.Select(Data.Quote))){UseShellExecute=true,WorkingDirectory=workDirectory};
   // The runas verb takes effect only because UseShellExecute is true.
   if(r.installation.requiresElevation==true)start.Verb="runas";
   using(var process=Process.Start(start))
   {
    if(process==null)throw new IOException("Installer konnte nicht gestartet werden.");
    await Task.Run(()=>process.WaitForExit());return process.ExitCode;
   }
  }
 }
}
