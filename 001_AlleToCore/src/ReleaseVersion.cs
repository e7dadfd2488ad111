/*
 * Compares two release strings numerically, part by part.
 */
using System;
using System.Text.RegularExpressions;

namespace AlleTo.Core
{
    public static class ReleaseVersion
    {
        public const string Current = "0.10.1";
        public const string DownloadPage = "https://updates.example/downloads/index.html";
        public const string ManifestUrl = "https://updates.example/downloads/latest.json";
        /// <summary>
        /// Returns null unless both strings are three dot-separated numbers of up to six digits
        /// with no leading zeros, so int.Parse cannot overflow. Otherwise it returns the sign of
        /// the first differing part, so "0.9.3" sorts before "0.10.0".
        /// </summary>
        public static int? Compare(string a, string b)
        {
            const string pattern = @"\A(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\z";
            if (a == null || b == null || !Regex.IsMatch(a, pattern) || !Regex.IsMatch(b, pattern)) return null;
            var left = a.Split('.'); var right = b.Split('.');
            for (var i = 0; i < 3; i++) { var c = int.Parse(left[i]).CompareTo(int.Parse(right[i])); if (c != 0) return c; }
            return 0;
        }
    }
}
