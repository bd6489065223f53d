/*
 * Strips unit tags in angle brackets from JSON key names and compares keys by the cleaned name.
 * Clean does the work, while Normalize and Matches call it.
 */
using System.Text.RegularExpressions;

namespace RalvoNix.Common.Json
{
    /// <summary>JSON keys store unit in angle brackets (e.g. Mass(t)&lt;kg&gt;).</summary>
    public static class JsonKey
    {
        private static readonly Regex UnitTag = new Regex(@"<([^>]*)>", RegexOptions.Compiled);
        private static readonly Regex CollapseWs = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>Key name without unit bracket; raw may be ""Mass(t)&lt;kg&gt;"".</summary>
        public static string Clean(string raw, out string unit)
        {
            unit = "";
            if (string.IsNullOrWhiteSpace(raw)) return "";

            // Only the first tag's text becomes the unit, though every tag is removed from the
            // name; "Mass(t) <kg>" gives unit kg and name Mass(t).
            var m = UnitTag.Match(raw);
            if (m.Success)
                unit = m.Groups[1].Value.Trim();

            string name = UnitTag.Replace(raw, " ");
            name = CollapseWs.Replace(name, " ").Trim();
            // If stripping leaves nothing, as with "<kg>", the raw key with collapsed whitespace
            // is returned instead.
            return name.Length > 0 ? name : CollapseWs.Replace(raw, " ").Trim();
        }

        /// <summary>Key name without unit bracket or appended " &lt;unit&gt;" suffix.</summary>
        public static string Normalize(string key)
            => Clean(key, out _);

        public static bool Matches(string jsonKey, params string[] names)
        {
            string norm = Normalize(jsonKey);
            // An empty cleaned key or a null list never matches.
            if (norm.Length == 0 || names == null) return false;

            foreach (string candidate in names)
            {
                // Comparison is case-insensitive on cleaned names, so "mass <kg>" matches "Mass".
                if (string.Equals(norm, Normalize(candidate), System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
