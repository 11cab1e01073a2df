using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace SolvoNia
{
    /// <summary>
    /// While unpacking, bytes and total count uncompressed bytes; "Dateien ablegen" reports file
    /// counts instead, and "Installer läuft" marks the start of the unpacked installer.
    /// </summary>
    public sealed class ArchiveProgress { public string name; public long bytes, total; }
    /// <summary>
    /// Paths are relative to the archive root. `directories` lists only explicit directory
    /// entries, not folders implied by file paths.
    /// </summary>
    public sealed class ArchiveInfo { public List<string> files = new List<string>(), directories = new List<string>(); public long expandedBytes; }

    public static class ArchiveSupport
    {
        /// <summary>
        /// Device names stay devices on Windows whatever extension follows, so "CON.txt" is refused.
        /// </summary>
        static readonly Regex Device = new Regex(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Gives an archive path back with the platform's separator. Empty, rooted and parent
        /// segments, colons (drives and streams) and device names are refused.
        /// </summary>
        public static string Relative(string name)
        {
            var parts = (name ?? "").Replace('\\', '/').TrimEnd('/').Split('/');
            if (string.IsNullOrWhiteSpace(name) || parts.Any(part => part == "" || part == "." || part == ".." || part.IndexOf(':') >= 0 || Device.IsMatch(part) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            { throw new InvalidDataException("Unzulässiger Pfad im ZIP: " + name); }
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
        public static string Under(string root, string name) { return Path.Combine(root, Relative(name)); }
        /// <summary>
        /// Reads the entry list only. Paths are compared case-insensitively, as Windows stores
        /// them, so "A.txt" and "a.txt", or a file "folder" beside "folder/file.txt", are refused.
        /// </summary>
        public static ArchiveInfo Inspect(string zip)
        {
            var info = new ArchiveInfo();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    var name = Relative(entry.FullName);
                    // The upper 16 bits hold Unix mode bits; file type 0xA000 is a symbolic link.
                    if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) { throw new InvalidDataException("Verknüpfung im ZIP: " + entry.FullName); }
                    if (!names.Add(name)) { throw new InvalidDataException("Doppelter Pfad im ZIP: " + entry.FullName); }
                    if (entry.FullName.EndsWith("/")) { info.directories.Add(name); }
                    else { info.files.Add(name); info.expandedBytes += entry.Length; }
                    for (var parent = Path.GetDirectoryName(name); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent)) { folders.Add(parent); }
                }
            }
            if (info.files.Any(folders.Contains)) { throw new InvalidDataException("ZIP-Datei steht an der Stelle eines Ordners."); }
            return info;
        }
        public static string WorkFolder()
        {
            var work = Path.Combine(Data.Home, "work", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            return work;
        }
        /// <summary>
        /// Nothing is written before the whole archive has been inspected. Cancellation is checked
        /// before each entry.
        /// </summary>
        public static ArchiveInfo Extract(string zip, string work, IProgress<ArchiveProgress> progress, CancellationToken cancellation)
        {
            var info = Inspect(zip);
            long done = 0;
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var destination = Under(work, entry.FullName);
                    if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(destination); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (var input = entry.Open()) using (var output = new FileStream(destination, FileMode.CreateNew)) { input.CopyTo(output); }
                    done += entry.Length;
                    if (progress != null) { progress.Report(new ArchiveProgress { name = "ZIP entpacken", bytes = done, total = info.expandedBytes }); }
                }
            }
            return info;
        }
        /// <summary>
        /// Called from catch and finally blocks, so a failure is logged instead of thrown.
        /// </summary>
        public static void RemoveWorkFolder(string work)
        {
            try { if (Directory.Exists(work)) { Directory.Delete(work, true); } }
            catch (Exception e) { Data.Log("ZIP-Arbeitsordner nicht entfernt: " + work + " · " + e.Message); }
        }
    }
}
