using System;
using System.Collections.Generic;

namespace RalvoNix.Structure
{
    /// <summary>
    /// The Config wire into Panel Build ("CfgJSN"): one library config per zone, matched to
    /// a surface by the longest name prefix.
    /// </summary>
    public static class PanelConfigJson
    {
        /// <summary>One zone's library config, as parsed off a wire row.</summary>
        public static bool TryParse(string json, out PanelConfigRow row, out string error)
        {
            row = null;

            if (!StiffenerLibraryJson.TryReadObject(json, out var obj, out error)) return false;

            string zone = StiffenerLibraryJson.Get(obj, "zone");
            if (string.IsNullOrEmpty(zone))
            {
                error = "Panel config row has no zone.";
                return false;
            }

            row = new PanelConfigRow
            {
                Zone = zone,
                SpacingMm = StiffenerLibraryJson.Num(obj, "spacing_mm"),
                Modifier = StiffenerLibraryJson.Get(obj, "spacing_modifier"),
                ThicknessMm = StiffenerLibraryJson.Num(obj, "thickness_mm"),
                Prefixes = SplitPrefixes(StiffenerLibraryJson.Get(obj, "prefixes")),
                StringerDensityKgM3 = StiffenerLibraryJson.Num(obj, "stringer_density_kg_m3"),
                StringerMaterialName = StiffenerLibraryJson.Get(obj, "stringer_material"),
            };

            // The stiffener rides on this wire too. A row whose stiffener does not parse is
            // still kept; the stiffener failure is only reported when the row names a
            // profile_type.
            if (StiffenerLibraryJson.TryParseStiffener(json, out var st, out var csa,
                    out var stName, out var stErr))
            {
                row.Stringer = st;
                row.StringerCsaMm2 = csa;
                row.StringerName = !string.IsNullOrEmpty(stName)
                    ? stName : StiffenerLibraryJson.Get(obj, "section_name");
            }
            else if (stErr != null && !string.IsNullOrEmpty(
                StiffenerLibraryJson.Get(obj, "profile_type")))
            {
                error = "Zone " + zone + ": " + stErr;
            }

            return true;
        }

        /// <summary>
        /// Every Config row, keyed by its zone. Bad rows are reported and skipped, so one
        /// malformed JSON row in a list does not take the build down with it.
        /// </summary>
        public static Dictionary<string, PanelConfigRow> ParseAll(
            IList<string> rows, IList<string> messages)
        {
            var byZone = new Dictionary<string, PanelConfigRow>(StringComparer.OrdinalIgnoreCase);
            if (rows == null) return byZone;

            for (int i = 0; i < rows.Count; i++)
            {
                bool ok = TryParse(rows[i], out var row, out var why);
                if (why != null && messages != null) messages.Add("CfgJSN: " + why);
                if (ok) byZone[row.Zone] = row;
            }
            return byZone;
        }

        /// <summary>
        /// The row for the longest prefix the flattened surface name starts with.
        /// </summary>
        public static PanelConfigRow MatchByName(string name, Dictionary<string, PanelConfigRow> byZone)
        {
            if (string.IsNullOrEmpty(name) || byZone == null) return null;

            string flat = MaterialRowJson.FlattenName(name);
            if (flat.Length == 0) return null;

            PanelConfigRow best = null;
            int bestLen = 0;
            foreach (var row in byZone.Values)
            {
                if (row == null || row.Prefixes == null) continue;
                foreach (string p in row.Prefixes)
                {
                    if (p.Length > bestLen && flat.StartsWith(p, StringComparison.Ordinal))
                    {
                        best = row;
                        bestLen = p.Length;
                    }
                }
            }
            return best;
        }

        private static string[] SplitPrefixes(string csv)
        {
            if (string.IsNullOrEmpty(csv)) return new string[0];
            string[] raw = csv.Split(',');
            var kept = new List<string>(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                string p = raw[i].Trim().ToLowerInvariant();
                if (p.Length > 0) kept.Add(p);
            }
            return kept.ToArray();
        }
    }
}
