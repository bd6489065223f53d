using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Hull point JSON text. Points are written as <c>"Name": "{x, y, z}"</c>; on read both that
    /// form and the array form <c>"Name": [x, y, z]</c> are accepted.
    /// Names are canonicalized; scalar values other than <c>Tolerance</c> are skipped.
    /// </summary>
    public static class HullPointsJson
    {
        // Pair forms (anywhere in the document, any nesting depth):
        //   String:  "Sh.B1": "{120, 30, 100}"
        //   Array:   "Sh.B1": [120, 30, 100]
        //   Numbers: "Tolerance": 0.1
        private static readonly Regex Pair = new Regex(
            "\"(?<k>[^\"]+)\"\\s*:\\s*" +
            @"(?:" +
            @"\""\{(?<v>[^}\""]*)\}\""" +
            @"|\[(?<a>[^\]]*)\]" +
            @"|(?<n>-?[0-9][0-9eE+\-.]*)" +
            @")",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Tolerance hint key (not a point).
        /// </summary>
        public const string ToleranceKey = "Tolerance";

        public static bool LooksLikeJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var t = text.TrimStart();
            return t.Length > 0 && t[0] == '{' && text.Contains("\"") && text.Contains(":");
        }

        /// <summary>
        /// Parses point pairs into <paramref name="byName"/>.
        /// </summary>
        public static int Parse(string json, IDictionary<string, Point3d> byName, ICollection<string> warnings,
            ref double? tolerance)
        {
            if (string.IsNullOrWhiteSpace(json) || byName == null)
            {
                return 0;
            }

            var added = 0;
            foreach (Match m in Pair.Matches(json))
            {
                var name = m.Groups["k"].Value;
                if (m.Groups["n"].Success)
                {
                    // Scalar value: only the Tolerance hint is meaningful; ignore everything else.
                    if (string.Equals(name.Trim(), ToleranceKey, System.StringComparison.OrdinalIgnoreCase)
                        && double.TryParse(m.Groups["n"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var tol)
                        && tol > 0)
                    {
                        tolerance = tol;
                    }
                    else
                    {
                        warnings?.Add($"Points JSON: ignored non-point value for \"{name}\".");
                    }

                    continue;
                }

                string[] parts;
                if (m.Groups["v"].Success)
                {
                    parts = m.Groups["v"].Value.Split(',');
                }
                else
                {
                    parts = m.Groups["a"].Value.Split(',');
                }

                // Exactly three coordinates: {120, 30} or {x, y, z, extra} are rejected, not zero-padded.
                if (parts.Length != 3
                    || !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                    || !double.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                {
                    warnings?.Add($"Points JSON: could not parse coordinates for \"{name}\".");
                    continue;
                }

                var canonical = HullPointNames.Canonicalize(name, warnings);
                if (byName.ContainsKey(canonical))
                {
                    warnings?.Add($"Duplicate hull point name ignored: \"{canonical}\".");
                    continue;
                }

                byName[canonical] = new Point3d(x, y, z);
                added++;
            }

            return added;
        }

        /// <summary>
        /// Serializes a control-point block in the form <c>"Name": "{x, y, z}"</c>,
        /// sorted by key (Ordinal) and rounded to six decimals. Points that are not present are omitted.
        /// </summary>
        public static string Serialize(HullControlPoints cp)
        {
            if (cp == null)
            {
                return string.Empty;
            }

            var dict = new SortedDictionary<string, Point3d>(System.StringComparer.Ordinal)
            {
                [HullPointNames.StemSheerB] = cp.StemSheerB,
                [HullPointNames.StemSheerE] = cp.StemSheerE,
                [HullPointNames.SheerAftE] = cp.SheerAftE,
                [HullPointNames.SheerAftB] = cp.SheerAftB,
                [HullPointNames.ChineE] = cp.ChineE,
                [HullPointNames.ChineSternB] = cp.ChineSternB,
                [HullPointNames.BilgeSternB] = cp.BilgeSternB,
                [HullPointNames.BilgeSternE] = cp.BilgeSternE,
                [HullPointNames.BowAngleA] = cp.BowAngleA,
                [HullPointNames.BasePt] = cp.BasePt,
                [HullPointNames.BilgeBowB] = cp.BilgeBowB,
                [HullPointNames.BilgeBowE] = cp.BilgeBowE,
                [HullPointNames.ChineSternE] = cp.ChineSternE
            };

            var parts = new List<string>();
            foreach (var kv in dict)
            {
                if (!HullControlPoints.IsPresent(kv.Value))
                {
                    continue;
                }

                parts.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "  \"{0}\": \"{{{1}, {2}, {3}}}\"",
                    kv.Key, Coord(kv.Value.X), Coord(kv.Value.Y), Coord(kv.Value.Z)));
            }

            return "{" + "\r\n" + string.Join(",\r\n", parts) + "\r\n}";
        }

        private static string Coord(double v)
        {
            return System.Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
