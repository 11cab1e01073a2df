using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace SolvoNia
{
    public static class Versions
    {
        /// <summary>
        /// Follows SemVer: no leading zeros in the core numbers, and build metadata is accepted but
        /// ignored when comparing.
        /// </summary>
        static readonly Regex Pattern = new Regex(@"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$");
        /// <summary>
        /// Numeric prerelease identifiers with leading zeros are rejected, so "1.0.0-01" is
        /// invalid.
        /// </summary>
        public static bool Valid(string s) { if (s == null || !Pattern.IsMatch(s)) { return false; } var p = Pattern.Match(s).Groups[4].Value.Split('.'); return p.All(x => !Regex.IsMatch(x, @"^0[0-9]+$")); }
        /// <summary>
        /// Compares digit strings by length first, then ordinally, so "10" &gt; "9" without
        /// overflow. This is correct only because leading zeros are excluded.
        /// </summary>
        static int Number(string a, string b) { var l = a.Length.CompareTo(b.Length); return l == 0 ? string.CompareOrdinal(a, b) : l; }
        public static int Compare(string a, string b)
        {
            if (!Valid(a) || !Valid(b)) { throw new InvalidDataException("Versionsnummer ist kein SemVer: " + a + " / " + b); }
            var x = Pattern.Match(a); var y = Pattern.Match(b);
            for (int i = 1; i <= 3; i++) { int c = Number(x.Groups[i].Value, y.Groups[i].Value); if (c != 0) { return c; } }
            var pre = x.Groups[4].Value; var other = y.Groups[4].Value;
            // Equal prerelease parts compare as equal regardless of build metadata, so 1.0.0+a
            // equals 1.0.0+b.
            if (pre == other) { return 0; }
            // A release outranks its prereleases, so 1.0.0 > 1.0.0-rc.1.
            if (pre == "") { return 1; }
            if (other == "") { return -1; }
            var px = pre.Split('.'); var py = other.Split('.');
            // Numeric identifiers sort below alphanumeric ones, so 1.0.0-1 < 1.0.0-a.
            for (int i = 0; i < Math.Min(px.Length, py.Length); i++) { bool nx = Regex.IsMatch(px[i], @"^[0-9]+$"), ny = Regex.IsMatch(py[i], @"^[0-9]+$"); int c = nx && ny ? Number(px[i], py[i]) : nx != ny ? (nx ? -1 : 1) : string.CompareOrdinal(px[i], py[i]); if (c != 0) { return c; } }
            // With an equal prefix, more identifiers rank higher, so 1.0.0-alpha < 1.0.0-alpha.1.
            return px.Length.CompareTo(py.Length);
        }
        public static string NormalizeInstalled(string v) { if (Valid(v)) { return v; } Version w; return System.Version.TryParse(v, out w) && w.Build >= 0 ? w.Major + "." + w.Minor + "." + w.Build + (w.Revision > 0 ? "+build." + w.Revision : "") : v; }
    }
}
