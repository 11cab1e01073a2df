using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup
{
    /// <summary>
    /// The dialogs and the COM shell object need an STA thread.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        // Cancelling exits with 0; only a failure returns 1.
        if (MessageBox.Show("TelbeLio Hub für diesen Benutzer installieren?\n\nEs wird eine Startmenü-Verknüpfung angelegt.", "TelbeLio Hub Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return 0;
        try
        {
            string targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SolvoNia");
            string target = Path.Combine(targetDir, "SolvoNia.exe");
            Directory.CreateDirectory(targetDir);
            // Staging beside the target keeps the replace or move on one volume.
            string staged = target + ".new";
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("hub.exe"))
            using (FileStream output = File.Create(staged)) source.CopyTo(output);
            // File.Replace needs an existing target, hence the branch. The older copy is kept as
            // SolvoNia.exe.previous, and the target changes only after the staged file is fully
            // written.
            if (File.Exists(target)) File.Replace(staged, target, target + ".previous");
            else File.Move(staged, target);

            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TelbeLio Hub.lnk") });
            link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
            link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { targetDir });
            link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            // Per-user hive, so no elevation; a reinstall overwrites the same values.
            using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolvoNia")) {
                uninstall.SetValue("DisplayName", "TelbeLio Hub");
                uninstall.SetValue("DisplayVersion", "0.1.17");
                uninstall.SetValue("Publisher", "TelbeLio");
                uninstall.SetValue("InstallLocation", targetDir);
                uninstall.SetValue("DisplayIcon", target);
                // Quoted so a path with spaces stays one argument.
                uninstall.SetValue("UninstallString", "\"" + target + "\" --uninstall");
                uninstall.SetValue("NoModify", 1);
                uninstall.SetValue("NoRepair", 1);
            }
            Process.Start(target);
            return 0;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Installation fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }
}
