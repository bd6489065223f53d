using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RalvoNix.Structure
{
    /// <summary>
    /// MatJSN -> MaterialRow.
    /// </summary>
    /// <remarks>
    /// A missing key keeps its .NET default. Required here is zone and, when
    /// resolved is true, whichever of DA_kg_m2 or T_mm+density_kg_m3 the
    /// method calls for.
    ///
    /// A null result with a null error only means the row was skipped.
    /// </remarks>
    public static class MaterialRowJson
    {
        /// <summary>
        /// Reads one of ReadMaterialAlloc.py's rows. A row whose resolved is false still
        /// parses: the zone did not resolve and the row carries a Note saying why.
        /// </summary>
        public static bool TryParse(string json, out MaterialRow row, out string error)
        {
            row = null;
            Dictionary<string, string> o;
            if (!StiffenerLibraryJson.TryReadObject(json, out o, out error)) return false;

            string zone = StiffenerLibraryJson.Get(o, "zone");
            if (string.IsNullOrEmpty(zone)) { error = "Material row has no zone."; return false; }

            MaterialRow m = new MaterialRow
            {
                Zone = zone,
                MaterialClass = StiffenerLibraryJson.Get(o, "class"),
                Name = StiffenerLibraryJson.Get(o, "name"),
                ThicknessMm = StiffenerLibraryJson.Num(o, "T_mm"),
                ArealKgM2 = StiffenerLibraryJson.Num(o, "DA_kg_m2"),
                DensityKgM3 = StiffenerLibraryJson.Num(o, "density_kg_m3"),
                Note = StiffenerLibraryJson.Get(o, "note"),
                Resolved = Truthy(StiffenerLibraryJson.Get(o, "resolved")),
                Prefixes = SplitPrefixes(StiffenerLibraryJson.Get(o, "prefixes")),
                StringerClass = StiffenerLibraryJson.Get(o, "stringer_class"),
                StringerSpec = StiffenerLibraryJson.Get(o, "stringer_spec"),
                StringerSpacingMm = StiffenerLibraryJson.Num(o, "stringer_spacing_mm"),
                StringerModifier = StiffenerLibraryJson.Get(o, "stringer_modifier"),
                StringerMaterialName = StiffenerLibraryJson.Get(o, "stringer_material_name"),
                StringerDensityKgM3 = StiffenerLibraryJson.Num(o, "stringer_density_kg_m3"),
            };

            string method = StiffenerLibraryJson.Get(o, "method");
            m.Method = string.Equals(method, "areal", StringComparison.OrdinalIgnoreCase)
                ? WeightMethod.Areal : WeightMethod.Thickness;

            if (m.Resolved)
            {
                if (m.Method == WeightMethod.Areal && m.ArealKgM2 <= 0.0)
                { error = "Zone '" + zone + "' is areal but has no positive DA_kg_m2."; return false; }
                if (m.Method == WeightMethod.Thickness && (m.ThicknessMm <= 0.0 || m.DensityKgM3 <= 0.0))
                { error = "Zone '" + zone + "' is thickness-based but has no positive T_mm and density_kg_m3."; return false; }
            }

            row = m;
            return true;
        }

        /// <summary>
        /// Every row, keyed by zone. A row that fails with an error is reported in the
        /// messages rather than silently dropped - a surprise input must stay visible.
        /// </summary>
        public static Dictionary<string, MaterialRow> ParseAll(IList<string> rows, IList<string> messages)
        {
            Dictionary<string, MaterialRow> byZone = new Dictionary<string, MaterialRow>(StringComparer.OrdinalIgnoreCase);
            if (rows == null) return byZone;
            for (int i = 0; i < rows.Count; i++)
            {
                MaterialRow m;
                string err;
                if (!TryParse(rows[i], out m, out err))
                {
                    if (err != null && messages != null)
                        messages.Add("MatJSN row " + i + ": " + err);
                    continue;
                }
                byZone[m.Zone] = m; // later rows win, like a dictionary merge
            }
            return byZone;
        }

        /// <summary>
        /// Base name -> flattened name: the last dot section, lowercased, with
        /// spaces, underscores and hyphens removed.
        /// </summary>
        public static string FlattenName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            int dot = name.LastIndexOf('.');
            if (dot >= 0 && dot < name.Length - 1) name = name.Substring(dot + 1);

            StringBuilder sb = new StringBuilder(name.Length);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == ' ' || c == '_' || c == '-') continue;
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The zone whose prefix list matches the base name, longest prefix winning.
        /// Returns null when nothing matches.
        /// </summary>
        public static MaterialRow MatchByName(string name, Dictionary<string, MaterialRow> byZone)
        {
            if (string.IsNullOrEmpty(name) || byZone == null) return null;
            string flat = FlattenName(name);
            if (flat.Length == 0) return null;

            MaterialRow best = null;
            int bestLen = 0;
            foreach (MaterialRow m in byZone.Values)
            {
                if (m == null || m.Prefixes == null) continue;
                for (int i = 0; i < m.Prefixes.Length; i++)
                {
                    string p = m.Prefixes[i];
                    if (p.Length > bestLen && flat.StartsWith(p, StringComparison.Ordinal))
                    { best = m; bestLen = p.Length; }
                }
            }
            return best;
        }

        private static string[] SplitPrefixes(string csv)
        {
            if (string.IsNullOrEmpty(csv)) return new string[0];
            string[] parts = csv.Split(',');
            List<string> keep = new List<string>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim().ToLowerInvariant();
                if (p.Length > 0) keep.Add(p);
            }
            return keep.ToArray();
        }

        /// <summary>
        /// True for "true" in any case, optionally quoted. The 0/1
        /// spelling is accepted for a hand-written MatJSN.
        /// </summary>
        private static bool Truthy(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            string v = value.Trim().Trim('"');
            return string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || v == "1";
        }

        internal static string F(double value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
