/*
 * Decides which catalog releases suit this Windows machine and checks a catalog before it is used.
 * Recommended finds the stable release matching the recommended version of a variant, and Legacy
 * lists older stable releases of that same variant. Every selection filters through Available,
 * which builds on Target. Validate walks each app, its config files and its releases, and calls
 * ValidateRelease for enabled, available ones. Any rule broken throws InvalidDataException, so a
 * catalog passes or fails as a whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolvoNia
{
    public static class Policy
    {
        /// <summary>
        /// Returns an empty list when the app is disabled or has no recommended release, since the
        /// filter then rejects every release.
        /// </summary>
        public static List<Release> Legacy(AppEntry app, string variant = null)
        {
            var current = Recommended(app, variant);
            var releases = (app.releases ?? new List<Release>()).Where(r => app.enabled && current != null && Available(r) &&
                r.channel == "stable" && (r.variant ?? "") == (current.variant ?? "") && Versions.Compare(r.version, current.version) < 0)
                .GroupBy(r => r.version).Select(g => g.FirstOrDefault(r => r.architecture == (Environment.Is64BitOperatingSystem ? "x64" : "x86")) ?? g.First()).ToList();
            // Arguments are swapped so the list is newest first, e.g. 2.1.0 before 2.0.0.
            releases.Sort((a, b) => Versions.Compare(b.version, a.version));
            return releases;
        }
        /// <summary>
        /// x86 and "any" pass on every Windows machine, while x64 passes only on a 64-bit OS.
        /// </summary>
        public static bool Target(Release r) { return r != null && r.platform == "windows" && (r.architecture == "any" || r.architecture == "x86" || (r.architecture == "x64" && Environment.Is64BitOperatingSystem)); }
        public static bool Available(Release r) { return Target(r) && r.enabled && r.status == "available" && Versions.Valid(r.version); }
        /// <summary>
        /// Releases without a variant are left out, and the channel is not checked, so a beta-only
        /// variant is listed too.
        /// </summary>
        public static List<string> Variants(AppEntry app) { return app.releases.Where(r => Available(r) && !string.IsNullOrEmpty(r.variant)).Select(r => r.variant).Distinct().ToList(); }
        public static Release Recommended(AppEntry app, string variant = null)
        {
            // An explicit variant overrides the app's default.
            variant = variant ?? app.defaultVariant;
            var version = app.recommendedVersion;
            // Once a variant is known, the app-wide recommendedVersion is ignored. A variant
            // missing from the map leaves version null.
            if (!string.IsNullOrEmpty(variant)) { version = null; if (app.recommendedVersions != null) app.recommendedVersions.TryGetValue(variant, out version); }
            // A null variant and an empty one compare as equal here.
            return (app.releases ?? new List<Release>()).FirstOrDefault(r => Available(r) && r.channel == "stable" && (r.variant ?? "") == (variant ?? "") && r.version == version);
        }
        public static void Validate(Catalog c, bool remote)
        {
            if (c == null || c.schemaVersion != 2 || c.apps == null) throw new InvalidDataException("Nicht unterstütztes Katalogschema (erwartet: 2).");
            var ids = new HashSet<string>();
            foreach (var a in c.apps)
            {
                // Ids start with a lowercase letter or digit and are at most 64 characters.
                // HashSet.Add returns false on a repeat, which rejects duplicate ids.
                if (a == null || !Regex.IsMatch(a.id ?? "", "^[a-z0-9][a-z0-9-]{0,63}$") || !ids.Add(a.id) || string.IsNullOrWhiteSpace(a.name) || a.releases == null)
                    throw new InvalidDataException("Ungültige oder doppelte Anwendung.");
                // Targets differing only in letter case count as the same target.
                var configKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in a.configFiles ?? new List<ConfigFile>()) { ConfigStorage.Validate(file, remote); if (!configKeys.Add(ConfigStorage.Target(file))) throw new InvalidDataException("Doppeltes Dateiablageziel: " + a.name); }
                var recs = new HashSet<string>();
                foreach (var r in a.releases)
                {
                    if (r == null) throw new InvalidDataException("Leerer Release.");
                    // Releases with a null version skip both the version and the duplicate checks.
                    if (r.version != null && !Versions.Valid(r.version)) throw new InvalidDataException("Ungültige Version: " + r.version);
                    // Duplicates are keyed on variant, version, platform, architecture and
                    // channel, e.g. "pro|1.0.0|windows|x64|stable".
                    if (r.version != null && !recs.Add((r.variant ?? "") + "|" + r.version + "|" + r.platform + "|" + r.architecture + "|" + r.channel)) throw new InvalidDataException("Doppelter Release: " + a.id);
                    // Only enabled, available releases get the full checks, so other releases may
                    // leave fields empty.
                    if (r.enabled && r.status == "available")
                    {
                        ValidateRelease(r, remote);
                        // The hub installation and detection types are reserved for the app with
                        // id "solvonia".
                        if ((r.installation.type == "hub-exe" || r.detection.type == "hub") && a.id != "solvonia") throw new InvalidDataException("Hub-Typ nur beim Hub zulässig.");
                    }
                }
                // Each variant's recommended version must match an available stable release of
                // exactly that variant.
                if (a.recommendedVersions != null) foreach (var pair in a.recommendedVersions)
                        if (!a.releases.Any(r => r.variant == pair.Key && r.version == pair.Value && Available(r) && r.channel == "stable"))
                            throw new InvalidDataException("Empfohlene Variante fehlt: " + a.name + " / " + pair.Key);
                // A default variant is only valid if it has an entry in recommendedVersions.
                if (a.defaultVariant != null && (a.recommendedVersions == null || !a.recommendedVersions.ContainsKey(a.defaultVariant))) throw new InvalidDataException("Standardvariante fehlt: " + a.name);
                // Unlike Recommended, this check does not call Target, so the matching release
                // need not suit this machine.
                if (a.enabled && a.recommendedVersion != null && !a.releases.Any(r => r.version == a.recommendedVersion && r.status == "available" && r.enabled && r.channel == "stable")) throw new InvalidDataException("Empfohlene Version fehlt: " + a.name);
            }
        }
        public static void ValidateRelease(Release r, bool remote)
        {
            // requiresElevation must be set explicitly; a missing value is rejected.
            if (!Versions.Valid(r.version) || r.artifact == null || r.installation == null || r.detection == null || !r.installation.requiresElevation.HasValue) throw new InvalidDataException("Unvollständige Release-Angaben.");
            if (r.platform != "windows" || !new[] { "x64", "x86", "any" }.Contains(r.architecture) || !new[] { "stable", "beta" }.Contains(r.channel)) throw new InvalidDataException("Ungültiges Release-Ziel.");
            var a = r.artifact; Uri parsed;
            // Comparing with Path.GetFileName rejects names carrying folders, such as
            // "sub\setup.exe". The hash must be 64 hex digits and the size positive.
            if (string.IsNullOrWhiteSpace(a.fileName) || a.fileName != Path.GetFileName(a.fileName) || a.fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                !Regex.IsMatch(a.sha256 ?? "", "^[0-9a-fA-F]{64}$") || !a.sizeBytes.HasValue || a.sizeBytes <= 0) throw new InvalidDataException("Dateiname, Größe oder SHA-256 fehlt.");
            // Remote catalogs need HTTPS. Local ones may also point to a file URI. User info in
            // the URL is refused in both cases.
            if (!Uri.TryCreate(a.url, UriKind.Absolute, out parsed) ||
                ((remote ? parsed.Scheme != "https" : parsed.Scheme != "https" && !parsed.IsFile) || (!string.IsNullOrEmpty(parsed.UserInfo)))) throw new InvalidDataException("Installer benötigt eine gültige HTTPS-Downloadadresse.");
            var i = r.installation;
            if (!new[] { "exe-installer", "msi", "portable-exe", "hub-exe", "zip-installer" }.Contains(i.type)) throw new InvalidDataException("Unbekannter Installationstyp.");
            if (i.type == "zip-installer")
            {
                if (i.unpackedSizeBytes.HasValue && i.unpackedSizeBytes.Value < 0) throw new InvalidDataException("Ungültige entpackte ZIP-Größe.");
                if (!a.fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(i.entryPoint) || !new[] { "exe-installer", "msi" }.Contains(i.entryType)) throw new InvalidDataException("ZIP-Installer benötigt ZIP-Datei, Einstiegspunkt und EXE-/MSI-Typ.");
                // The return value is not used here.
                ArchiveSupport.Relative(i.entryPoint);
                if (!i.entryPoint.EndsWith(i.entryType == "msi" ? ".msi" : ".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ZIP-Einstiegspunkt passt nicht zum Installationstyp.");
            }
            else if ((i.type == "msi" && !a.fileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) || (i.type != "msi" && !a.fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Installationstyp und Dateiendung passen nicht.");
            if (i.successExitCodes == null || i.successExitCodes.Length == 0) throw new InvalidDataException("Erfolgs-Rückgabecodes fehlen.");
            var d = r.detection;
            if ((d.versionSource == "copyrightVersion" || d.markerVersionSource == "copyrightVersion" || !string.IsNullOrEmpty(d.markerContains) || !string.IsNullOrEmpty(d.markerExcludes)) && string.IsNullOrWhiteSpace(d.markerPath)) throw new InvalidDataException("Variantenerkennung benötigt eine XML-Markerdatei.");
            if (d.versionMap != null && d.versionMap.Any(x => string.IsNullOrWhiteSpace(x.Key) || !Versions.Valid(x.Value))) throw new InvalidDataException("Versionszuordnung benötigt eine interne Version und eine gültige Produktversion.");
            if (d.type == "registry")
            { if (string.IsNullOrWhiteSpace(d.displayName) && string.IsNullOrWhiteSpace(d.registryKey)) throw new InvalidDataException("Registry-Schlüssel oder Anwendungsname fehlt."); }
            else if (d.type == "file") { if (string.IsNullOrWhiteSpace(d.path) || (d.versionSource != "fileVersion" && d.versionSource != "copyrightVersion")) throw new InvalidDataException("Dateierkennung benötigt Pfad und fileVersion."); }
            else if (d.type != "hub") throw new InvalidDataException("Unbekannte Installationserkennung.");
            // Portable EXEs are tracked by their file, so they need file detection and a path
            // inside the tools folder.
            if (i.type == "portable-exe" && (d.type != "file" || !AllowedPortablePath(d.path))) throw new InvalidDataException("Portable EXE benötigt einen Zielpfad unter %LOCALAPPDATA%\\TelbeLio\\Tools.");
        }
        public static bool AllowedPortablePath(string path)
        {
            // The trailing separator stops a sibling folder from passing the prefix test: with the
            // root "...\TelbeLio\Tools\", the path "...\TelbeLio\ToolsOld\a.exe" is rejected.
            try { var root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelbeLio", "Tools")) + Path.DirectorySeparatorChar;
                // Environment variables are expanded first, then GetFullPath resolves "..", so
                // "...\Tools\..\x.exe" is rejected. Any exception from a malformed path yields
                // false.
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)).StartsWith(root, StringComparison.OrdinalIgnoreCase) && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
