using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolvoNia
{
    public sealed class Catalog { public int schemaVersion; public List<AppEntry> apps = new List<AppEntry>(); }
    /// <summary>
    /// Field names match the catalog JSON keys read by JavaScriptSerializer, so renaming a field
    /// breaks deserialization.
    /// </summary>
    public sealed class AppEntry { public string id, name, recommendedVersion, defaultVariant; public Dictionary<string, string> recommendedVersions; public bool enabled; public List<ConfigFile> configFiles = new List<ConfigFile>(); public List<Release> releases = new List<Release>(); }
    public sealed class Release { public string version, status, channel, platform, architecture, releaseNotes, variant; public bool enabled; public Artifact artifact; public Install installation; public Detection detection; public Downgrade downgrade; }
    public sealed class ConfigFile { public Artifact artifact; public string kind, targetDirectory, targetFileName, existingFile; }
    public sealed class Artifact { public string fileName, url, sha256; public long? sizeBytes; }
    public sealed class Install { public string type, entryPoint, entryType; public long? unpackedSizeBytes; public string[] arguments, silentArguments; public bool? requiresElevation; public int[] successExitCodes, rebootExitCodes; }
    public sealed class Detection { public string type, displayName, registryKey, path, versionSource, markerVersionSource, markerPath, markerContains, markerExcludes, markerXPath, markerVersionPattern; public Dictionary<string, string> versionMap; }
    public sealed class Downgrade { public string[] supportedFromVersions; public string instructions; }
    public sealed class Settings { public string catalogUrl, catalogSignatureUrl, hubAppId, sharingFolderUrl; public string[] trustedCatalogKeys; }
    public sealed class UserState { public Dictionary<string, string> pins = new Dictionary<string, string>(); }
    public sealed class LoadedCatalog { public Catalog Catalog; public string Source; public bool Remote, Cached; public DateTime Retrieved; }
    public sealed class Installed { public string Version, Path, Executable, UninstallExecutable; public string[] UninstallArguments; }
    public sealed class UpdateJob { public int pid; public string source, target, sha256, version; }
    public sealed class DownloadStatus { public long bytes, total; public DownloadStatus(long b, long t) { bytes = b; total = t; } }

    public static class Data
    {
        /// <summary>
        /// The environment variable, when set, moves all app data, including the log.
        /// </summary>
        public static readonly string Home = Environment.GetEnvironmentVariable("TELBELIO_HUB_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvoNia");
        /// <summary>
        /// Input is limited to 2 * 1024 * 1024 characters and a nesting depth of 64.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 64 };
        /// <summary>
        /// A leading byte order mark is stripped, since the serializer would otherwise reject the
        /// text.
        /// </summary>
        public static T Read<T>(string text) { return Json.Deserialize<T>(text.TrimStart('\uFEFF')); }
        public static string Resource(string name)
        {
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) { if (stream == null) { throw new IOException("Ressource fehlt: " + name); } using (var reader = new StreamReader(stream)) { return reader.ReadToEnd(); } }
        }
        /// <summary>
        /// Only a missing file yields the fallback. A present but malformed file throws.
        /// </summary>
        public static T Load<T>(string path, T fallback) { return File.Exists(path) ? Read<T>(File.ReadAllText(path)) : fallback; }
        public static void Save(string path, object value) { Atomic(path, System.Text.Encoding.UTF8.GetBytes(Json.Serialize(value))); }
        public static void Atomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Readers see either the old or the new content. The temporary file lives in the same
            // folder, Replace keeps no backup, and the finally block cleans up after a failed
            // write.
            try { File.WriteAllBytes(temporary, bytes); if (File.Exists(path)) { File.Replace(temporary, path, null); } else { File.Move(temporary, path); } }
            finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
        }
        /// <summary>
        /// The output is 64 lowercase hex characters without dashes, which matches the sha256
        /// format Validate accepts.
        /// </summary>
        public static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); } }
        public static string FileHash(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); } }
        /// <summary>
        /// Quotes one argument for the Windows command-line parser. Backslashes before a quote are
        /// doubled and the quote is escaped, so a\"b becomes "a\\\"b". Trailing backslashes are
        /// doubled so C:\d\ becomes "C:\d\\", which keeps the closing quote from being escaped.
        /// </summary>
        public static string Quote(string text)
        {
            if (text == null) { text = ""; }
            var quoted = Regex.Replace(text, "(\\\\*)\"", "$1$1\\\"");
            return "\"" + quoted.TrimEnd('\0') + new string('\\', System.Linq.Enumerable.Count(System.Linq.Enumerable.TakeWhile(System.Linq.Enumerable.Reverse(text), c => c == '\\'))) + "\"";
        }
        /// <summary>
        /// Logging never throws, because failures are swallowed. Lines use local time in sortable
        /// "s" format.
        /// </summary>
        public static void Log(string text) { try { Directory.CreateDirectory(Home); File.AppendAllText(Path.Combine(Home, "hub.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine); } catch { } }
    }
}
