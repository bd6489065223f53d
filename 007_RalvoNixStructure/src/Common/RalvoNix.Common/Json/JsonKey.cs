using System.Text.RegularExpressions;

namespace RalvoNix.Common.Json
{
    /// <summary>
    /// Ledger field keys, compared with any unit tag removed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A key may carry its unit in angle brackets - Weight&lt;kg&gt;, CoG&lt;m&gt;,
    /// Area&lt;m2&gt; - or carry no tag at all.
    /// </para>
    /// <para>
    /// Every lookup is therefore done on the name with the tag removed, never
    /// on the bare text, so both spellings match.
    /// </para>
    /// </remarks>
    public static class JsonKey
    {
        private static readonly Regex UnitTag = new Regex(@"<([^>]*)>", RegexOptions.Compiled);
        private static readonly Regex CollapseWs = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Strip unit tags, collapse whitespace, and hand back the first
        /// tag's contents as <paramref name="unit"/>.
        /// </summary>
        /// <remarks>
        /// Each tag is replaced by a space before whitespace is collapsed, so a
        /// tag inside a name keeps the two halves of the name apart.
        /// </remarks>
        public static string Clean(string raw, out string unit)
        {
            unit = "";
            if (string.IsNullOrWhiteSpace(raw)) return "";

            Match tag = UnitTag.Match(raw);
            if (tag.Success) unit = tag.Groups[1].Value.Trim();

            string name = CollapseWs.Replace(UnitTag.Replace(raw, " "), " ").Trim();
            // A tag standing alone is still a name, not an empty key.
            return name.Length > 0 ? name : CollapseWs.Replace(raw, " ").Trim();
        }

        /// <summary>Clean, discarding the unit.</summary>
        public static string Normalize(string key)
        {
            string unit;
            return Clean(key, out unit);
        }

        /// <summary>True when <paramref name="jsonKey"/> names any of <paramref name="names"/>, in either spelling.</summary>
        public static bool Matches(string jsonKey, params string[] names)
        {
            string k = Normalize(jsonKey);
            if (k.Length == 0 || names == null) return false;
            foreach (string n in names)
            {
                if (string.Equals(k, Normalize(n), System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
