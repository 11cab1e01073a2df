/*
 * Checks an installed app's variant against a detection rule by reading a value from an XML marker
 * file, and parses version numbers out of marker text. Matches expands the marker path, loads it
 * with DTDs and external resolution disabled and a 1,048,576-character cap, selects one node and
 * applies include and exclude substring filters. Version turns the first regex match into a
 * normalized major.minor.build string. InstalledRelease and Switch compare the detected release's
 * variant with a target's.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace SolvoNia {
    public static class VariantDetection {
        #region Match & Version
        public static bool Matches(Detection d, out string marker) {
            marker = null;
            if (string.IsNullOrWhiteSpace(d.markerPath)) return true; // version-only detection
            string p = Environment.ExpandEnvironmentVariables(d.markerPath);
            if (!File.Exists(p))
                return string.IsNullOrEmpty(d.markerContains) &&
                    d.versionSource != "copyrightVersion" && d.markerVersionSource != "copyrightVersion";
            try {
                var s = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576 };
                var xd = new XmlDocument { XmlResolver = null };
                using (var r = XmlReader.Create(p, s)) xd.Load(r);
                var node = xd.SelectSingleNode(string.IsNullOrWhiteSpace(d.markerXPath) ? "/CopyRightInfo/Version" : d.markerXPath);
                if (node == null) return false;
                marker = node.InnerText.Trim();
                return (string.IsNullOrEmpty(d.markerContains) || marker.IndexOf(d.markerContains, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (string.IsNullOrEmpty(d.markerExcludes) || marker.IndexOf(d.markerExcludes, StringComparison.OrdinalIgnoreCase) < 0);
            } catch (XPathException) { return false; } catch (XmlException) { return false; }
            catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
        // lone versions (8987, 8006...) are not versions; x.y or x.y.z
        public static string Version(string marker, string pattern = null) {
            Match m;
            try {
                m = Regex.Match(marker ?? "", string.IsNullOrWhiteSpace(pattern) ? @"(?<![0-9.])(\d+)\.(\d+)(?:\.(\d+))?(?![0-9.])" : pattern,
                    RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (ArgumentException) { return null; }
            catch (RegexMatchTimeoutException) { return null; }
            // Groups.Count comes from the pattern, not the match, so this rejects patterns with
            // fewer than two capture groups even when the match failed.
            if (m.Groups.Count < 3) return null; // custom pattern without version groups
            if (!m.Success) return null;
            int ma, mi, b = 0;
            // For "12.4", ma=12 and mi=4, and b stays 0, giving "12.4.0". A number too large for
            // int fails TryParse and returns null.
            if (!int.TryParse(m.Groups[1].Value, out ma) || !int.TryParse(m.Groups[2].Value, out mi) ||
                (m.Groups[3].Success && !int.TryParse(m.Groups[3].Value, out b))) return null;
            string v = ma + "." + mi + "." + b;
            return Versions.Valid(v) ? v : null;
        }
        #endregion
        #region Helpers
        public static Release InstalledRelease(AppEntry app) {
            // When several releases are detected, the order of app.releases decides which one is
            // returned.
            return app.releases.Where(r => Policy.Available(r)).FirstOrDefault(r => Detector.Find(app, r) != null);
        }
        public static bool Switch(AppEntry app, Release target) {
            var cur = InstalledRelease(app);
            // A null variant counts as empty, so null and "" are the same variant. Nothing
            // installed means no switch.
            return cur != null && (cur.variant ?? "") != (target.variant ?? "");
        }
        #endregion
    }
}
