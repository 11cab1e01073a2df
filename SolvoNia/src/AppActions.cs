using System.Diagnostics;
using System.IO;

namespace SolvoNia
{
    public static class AppActions
    {
        public static bool CanOpen(Installed installed) { return installed != null && !string.IsNullOrWhiteSpace(installed.Executable) && File.Exists(installed.Executable); }
        public static void Open(Installed installed) { Process.Start(new ProcessStartInfo(installed.Executable) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(installed.Executable) }); }
        /// <summary>
        /// A pinned app is neither installed nor updated; an update needs a known, older installed
        /// version.
        /// </summary>
        public static bool Eligible(string action, Release release, Installed installed, bool pinned)
        {
            if (action == "Installieren") { return installed == null && !pinned; }
            if (action == "Aktualisieren") { return installed != null && !pinned && Versions.Valid(installed.Version) && Versions.Compare(installed.Version, release.version) < 0; }
            return action == "Deinstallieren" && installed != null;
        }
    }
}
