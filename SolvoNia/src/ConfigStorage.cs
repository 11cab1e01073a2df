using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolvoNia
{
    public static class ConfigStorage
    {
        public static string ResolveDirectory(string value)
        {
            // Accepts only a known placeholder, optionally followed by a separator and a relative
            // path. For example, "%APPDATA%\Tool\cfg" is accepted, and a bare "%APPDATA%" resolves
            // to the folder itself.
            var match = Regex.Match(value ?? "", @"^%(DOCUMENTS|APPDATA|LOCALAPPDATA|USERPROFILE)%([\\/].*)?$", RegexOptions.IgnoreCase);
            if (!match.Success) { throw new InvalidDataException("Zielordner muss mit %DOCUMENTS%, %APPDATA%, %LOCALAPPDATA% oder %USERPROFILE% beginnen."); }
            var name = match.Groups[1].Value.ToUpperInvariant();
            var folder = Environment.GetFolderPath(name == "DOCUMENTS" ? Environment.SpecialFolder.Personal : name == "APPDATA" ? Environment.SpecialFolder.ApplicationData : name == "LOCALAPPDATA" ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(folder)) { throw new IOException("Benutzerordner nicht verfügbar: " + name); }
            // The trailing separator is trimmed so the prefix test below can append exactly one
            // separator.
            folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            var result = Path.GetFullPath(folder + match.Groups[2].Value);
            // GetFullPath has already collapsed "..", so "%APPDATA%\..\x" ends up outside and is
            // rejected. Appending the separator keeps a sibling such as "...\AppDataX" from
            // passing as being under "...\AppData".
            if (!string.Equals(folder, result, StringComparison.OrdinalIgnoreCase) && !result.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("Zielpfad verlässt den Benutzerordner."); }
            return result;
        }
        /// <summary>
        /// Throws on the first rule broken. Remote entries need an https URL, while local ones may
        /// also use a file URI. An empty kind counts as a single file.
        /// </summary>
        public static void Validate(ConfigFile file, bool remote)
        {
            if (file == null || file.artifact == null) { throw new InvalidDataException("Dateiablage benötigt eine Quelldatei."); }
            var a = file.artifact;
            if (string.IsNullOrWhiteSpace(a.fileName) || a.fileName != Path.GetFileName(a.fileName) || a.fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Regex.IsMatch(a.sha256 ?? "", "^[a-fA-F0-9]{64}$") || !a.sizeBytes.HasValue || a.sizeBytes < 0)
            { throw new InvalidDataException("Ungültige Quelldatei für die Dateiablage."); }
            Uri uri; if (!Uri.TryCreate(a.url, UriKind.Absolute, out uri) || (remote ? uri.Scheme != Uri.UriSchemeHttps : uri.Scheme != Uri.UriSchemeHttps && !uri.IsFile) || !string.IsNullOrEmpty(uri.UserInfo)) { throw new InvalidDataException("Ungültige Quelldatei für die Dateiablage."); }
            if (!string.IsNullOrEmpty(file.kind) && file.kind != "file" && file.kind != "zip-folder") { throw new InvalidDataException("Unbekannter Dateiablage-Typ."); }
            if (file.kind == "zip-folder" && !a.fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("ZIP-Ordner benötigt eine ZIP-Quelldatei."); }
            // Called only for its exceptions. The resolved path is recomputed later by Target.
            ResolveDirectory(file.targetDirectory);
            // The target name must be a bare file name, so it cannot add path segments under the
            // resolved folder.
            if (string.IsNullOrWhiteSpace(file.targetFileName) || file.targetFileName != Path.GetFileName(file.targetFileName) || file.targetFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || file.targetFileName == "." || file.targetFileName == "..") { throw new InvalidDataException("Ungültiger Zieldateiname."); }
            if (file.existingFile != "skip" && file.existingFile != "ask" && file.existingFile != "backup") { throw new InvalidDataException("Dateiverhalten muss skip, ask oder backup sein."); }
        }
        private static void CheckLinks(string path)
        {
            // Walks from the path up to the root. Levels that do not exist yet are skipped, and
            // any existing junction or symbolic link in the chain aborts the operation.
            for (var current = new DirectoryInfo(path); current != null; current = current.Parent) { if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) { throw new IOException("Zielordner enthält eine Verknüpfung: " + current.FullName); } }
        }
        public static string Target(ConfigFile file) { return Path.Combine(ResolveDirectory(file.targetDirectory), file.targetFileName); }
        /// <summary>
        /// For a ZIP folder, targetFileName names the folder that receives the archive contents.
        /// </summary>
        public static string TargetFolder(ConfigFile file) { return file.kind == "zip-folder" ? Target(file) : Path.GetDirectoryName(Target(file)); }
        public static bool HasConflicts(ConfigFile file, string source) { return HasConflictsAt(file, source, Target(file)); }
        internal static bool HasConflictsAt(ConfigFile file, string source, string target)
        {
            // A ZIP folder only conflicts when it would overwrite something. An existing folder
            // with unrelated files does not count, but a file standing where an archive directory
            // belongs does.
            if (file.kind != "zip-folder") { return File.Exists(target) || Directory.Exists(target); }
            if (File.Exists(target)) { return true; }
            var archive = ArchiveSupport.Inspect(source);
            return archive.files.Any(name => File.Exists(ArchiveSupport.Under(target, name)) || Directory.Exists(ArchiveSupport.Under(target, name))) || archive.directories.Any(name => File.Exists(ArchiveSupport.Under(target, name)));
        }
        public static bool Apply(ConfigFile file, string source, bool replaceConfirmed = false)
        {
            Validate(file, false);
            if (file.kind == "zip-folder") { throw new InvalidOperationException("ZIP-Ordner über ApplyFolder übernehmen."); }
            return ApplyAt(file, source, Target(file), replaceConfirmed);
        }
        public static async Task<int[]> ApplyFolder(ConfigFile file, string source, bool replaceConfirmed, IProgress<ArchiveProgress> progress, CancellationToken cancellation)
        {
            Validate(file, false);
            return await Task.Run(() => ApplyFolderAt(file, source, Target(file), replaceConfirmed, progress, cancellation));
        }
        internal static int[] ApplyFolderAt(ConfigFile file, string source, string target, bool replaceConfirmed, IProgress<ArchiveProgress> progress, CancellationToken cancellation)
        {
            // The archive is checked against the catalog hash before anything is extracted.
            if (!Feed.Matches(source, file.artifact)) { throw new IOException("ZIP-Prüfsumme stimmt nicht."); }
            CheckLinks(target);
            if (File.Exists(target)) { throw new IOException("ZIP-Zielordner ist bereits eine Datei."); }
            var work = ArchiveSupport.WorkFolder();
            try
            {
                var archive = ArchiveSupport.Extract(source, work, progress, cancellation);
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target)));
                // The expanded size plus a 64 MiB margin must be free. For example, a 100 MiB
                // expansion needs 164 MiB available.
                if (drive.AvailableFreeSpace < archive.expandedBytes + 64L * 1024 * 1024) { throw new IOException("Nicht genug Speicher im Zielordner."); }
                // This is the last point where cancelling leaves the target untouched.
                cancellation.ThrowIfCancellationRequested();
                Directory.CreateDirectory(target);
                foreach (var name in archive.directories)
                {
                    var destination = ArchiveSupport.Under(target, name);
                    CheckLinks(destination);
                    Directory.CreateDirectory(destination);
                }
                var applied = 0;
                var skipped = 0;
                foreach (var name in archive.files)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var sourceFile = ArchiveSupport.Under(work, name);
                    var destination = ArchiveSupport.Under(target, name);
                    // Each extracted file is checked against its own hash, taken after extraction.
                    // The existing-file rule is inherited from the archive entry.
                    var item = new ConfigFile { existingFile = file.existingFile, artifact = new Artifact { sha256 = Data.FileHash(sourceFile), sizeBytes = new FileInfo(sourceFile).Length } };
                    if (ApplyAt(item, sourceFile, destination, replaceConfirmed)) { applied++; } else { skipped++; }
                    // The byte fields carry file counts here. For example, 3 of 10 files reports
                    // bytes 3, total 10.
                    if (progress != null) { progress.Report(new ArchiveProgress { bytes = applied + skipped, total = archive.files.Count, name = "Dateien ablegen" }); }
                }
                // The result is { applied, skipped }. The work folder is removed afterwards even
                // on failure or cancellation.
                return new[] { applied, skipped };
            }
            finally { ArchiveSupport.RemoveWorkFolder(work); }
        }
        internal static bool ApplyAt(ConfigFile file, string source, string target, bool replaceConfirmed = false)
        {
            var directory = Path.GetDirectoryName(target);
            // Links are checked before touching the target, then again after CreateDirectory, in
            // case directories created or changed in between introduce one.
            CheckLinks(directory);
            if (File.Exists(target))
            {
                // A linked target file is refused in every mode, even "skip".
                if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Zieldatei ist eine Verknüpfung."); }
                // Skipping happens before the source is hashed, so a skipped file costs no
                // verification.
                if (file.existingFile == "skip" || (file.existingFile == "ask" && !replaceConfirmed)) { return false; }
            }
            if (!File.Exists(source) || !Feed.Matches(source, file.artifact)) { throw new IOException("Konfigurationsdatei stimmt nicht mit der Prüfsumme überein."); }
            Directory.CreateDirectory(directory);
            CheckLinks(directory);
            // The temporary copy sits beside the target so that Move and Replace stay on one
            // volume. The finally block removes it whenever it was not consumed.
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(source, temporary);
                // The copy is verified too, so a bad write never replaces the target.
                if (!Feed.Matches(temporary, file.artifact)) { throw new IOException("Dateikopie stimmt nicht mit der Prüfsumme überein."); }
                // Existence is checked again because the target may have appeared since the first
                // check.
                if (File.Exists(target))
                {
                    if (file.existingFile == "skip") { return false; }
                    // Every replacement keeps the old file as a backup. The GUID keeps two
                    // replacements within the same second from colliding.
                    File.Replace(temporary, target, target + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".bak");
                }
                else
                { File.Move(temporary, target); }
                return true;
            }
            finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
        }
    }
}
