using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SolvoNia
{
    public static class Detector
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Null when the release has no detection, its marker file does not match, or nothing is
        /// installed. A marker with "copyrightVersion" gives the version; otherwise Windows'
        /// version passes through ResolveVersion.
        /// </summary>
        public static Installed Find(AppEntry app, Release release)
        {
            if (release == null || release.detection == null) { return null; }
            var d = release.detection; string marker;
            if (!VariantDetection.Matches(d, out marker)) { return null; }
            bool markerVersion = d.versionSource == "copyrightVersion" || d.markerVersionSource == "copyrightVersion";
            Func<string, string> version = raw => markerVersion ? VariantDetection.Version(marker, d.markerVersionPattern) : ResolveVersion(app, d, raw);
            if (d.type == "hub")
            {
                var exe = Assembly.GetExecutingAssembly().Location;
                return new Installed { Version = Program.Version, Executable = exe, Path = Path.GetDirectoryName(exe) };
            }
            if (d.type == "file")
            {
                var file = Environment.ExpandEnvironmentVariables(d.path ?? "");
                if (!File.Exists(file)) { return null; }
                return new Installed { Version = version(FileVersionInfo.GetVersionInfo(file).FileVersion), Executable = file, Path = Path.GetDirectoryName(file) };
            }
            if (d.type != "registry") { return null; }
            // Machine-wide entries in both registry views first, then the user's own.
            foreach (var hive in new[] { RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default) })
            using (hive) using (var uninstall = hive.OpenSubKey(UninstallKey))
            {
                if (uninstall == null) { continue; }
                var names = string.IsNullOrWhiteSpace(d.registryKey) ? uninstall.GetSubKeyNames() : new[] { d.registryKey };
                foreach (var name in names)
                    using (var entry = uninstall.OpenSubKey(name))
                    {
                        if (entry == null || (string.IsNullOrWhiteSpace(d.registryKey) && !string.Equals(entry.GetValue("DisplayName") as string, d.displayName, StringComparison.OrdinalIgnoreCase))) { continue; }
                        var command = SplitCommand(entry.GetValue("UninstallString") as string);
                        return new Installed { Version = version(entry.GetValue("DisplayVersion") as string), Path = entry.GetValue("InstallLocation") as string, Executable = IconExecutable(entry.GetValue("DisplayIcon") as string), UninstallExecutable = command.FirstOrDefault(), UninstallArguments = command.Skip(1).ToArray() };
                    }
            }
            return null;
        }
        /// <summary>
        /// The maps of every release whose detection has the same type and path apply. Without
        /// any, the raw version is only normalized; with some, exactly one product version must
        /// come out, otherwise the version stays unknown (null).
        /// </summary>
        public static string ResolveVersion(AppEntry app, Detection detection, string raw)
        {
            var maps = new[] { detection }.Concat((app.releases ?? new System.Collections.Generic.List<Release>()).Where(r => r.detection != null && r.detection.type == detection.type && r.detection.path == detection.path).Select(r => r.detection))
                .Where(x => x.versionMap != null).Select(x => x.versionMap).Distinct().ToList();
            if (maps.Count == 0) { return Versions.NormalizeInstalled(raw); }
            var found = maps.Select(map => { string version; return raw != null && map.TryGetValue(raw, out version) ? version : null; }).Where(x => x != null).Distinct().ToList();
            return found.Count == 1 ? found[0] : null;
        }
        /// <summary>
        /// "path",index or path,index; quotes and index are dropped, and a non-.exe gives null.
        /// </summary>
        public static string IconExecutable(string displayIcon)
        {
            var path = (displayIcon ?? "").Trim();
            if (path.StartsWith("\"")) { int end = path.IndexOf('"', 1); path = end < 0 ? path.Substring(1) : path.Substring(1, end - 1); }
            else { path = Regex.Replace(path, @",\s*-?\d+$", ""); }
            return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? path : null;
        }
        /// <summary>
        /// Splits at white space; a quoted part stays one item, without its quotes.
        /// </summary>
        public static string[] SplitCommand(string command)
        {
            return Regex.Matches(command ?? "", "\"([^\"]*)\"|[^\\s\"]+").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
        }
    }
}
