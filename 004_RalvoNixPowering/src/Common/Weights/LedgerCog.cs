/*
 * Reads and writes a ledger row's centre-of-gravity point in millimetres. Writing scales the point
 * from the active document's model units and emits a quoted, comma-separated string of whole
 * millimetres. Parsing looks first for x_mm, y_mm and z_mm fields anywhere in the row text, then
 * for a CoG value that is braced, bracketed, quoted or bare. Every parse failure yields the origin
 * rather than an error.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Geometry;

namespace RalvoNix.Common.Weights
{
    public static class LedgerCog
    {
        /// <summary>
        /// The lazy gaps and Singleline mode let the three fields span lines and other text, but
        /// they must appear in x, y, z order.
        /// </summary>
        private static readonly Regex XyzMm = new Regex(
            @"""x_mm""\s*:\s*(" + Num + @").*?""y_mm""\s*:\s*(" + Num + @").*?""z_mm""\s*:\s*(" + Num + ")",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches exactly three numbers with optional surrounding brackets or braces, such as "[1,
        /// 2.5, -3]".
        /// </summary>
        private static readonly Regex Triple = new Regex(
            @"^\s*[\[{]?\s*(" + Num + @")\s*,\s*(" + Num + @")\s*,\s*(" + Num + @")\s*[\]}]?\s*$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Num is a const, so its value is inlined into the patterns above even though it is
        /// declared after them.
        /// </summary>
        private const string Num = @"[+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?";

        /// <summary>
        /// CoG stored on the ledger row. Model lengths are normalized to millimetres here.
        /// </summary>
        public static Point3d AsMillimetres(Point3d p)
        {
            if (!p.IsValid) return Point3d.Origin;
            double f = MillimetreScale();
            // Skips the multiplication when the scale is effectively 1; for a model in metres f is
            // 1000, so (1.2, 0, 0.5) becomes (1200, 0, 500).
            if (System.Math.Abs(f - 1.0) < 1e-12) return p;
            return new Point3d(p.X * f, p.Y * f, p.Z * f);
        }

        public static double MillimetreScale()
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no open document the point is treated as already in millimetres.
            if (doc == null) return 1.0;
            return RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
        }

        public static string ToJson(Point3d p)
            => FromMillimetres(AsMillimetres(p));

        public static string FromMillimetres(Point3d p)
        {
            if (!p.IsValid) p = Point3d.Origin;
            // Produces a string such as "1200,0,500" with its quotes, ready to use as a JSON
            // string value.
            return "\"" + Mm(p.X) + "," + Mm(p.Y) + "," + Mm(p.Z) + "\"";
        }

        public static Point3d Parse(string rowJson)
        {
            if (string.IsNullOrEmpty(rowJson)) return Point3d.Origin;

            var xyz = XyzMm.Match(rowJson);
            if (xyz.Success)
                return Point(xyz.Groups[1].Value, xyz.Groups[2].Value, xyz.Groups[3].Value);

            int k = rowJson.IndexOf("\"CoG\"", StringComparison.OrdinalIgnoreCase);
            if (k < 0) return Point3d.Origin;
            int colon = rowJson.IndexOf(':', k);
            if (colon < 0) return Point3d.Origin;

            string value = SliceCogValue(rowJson, colon + 1);
            if (string.IsNullOrEmpty(value)) return Point3d.Origin;

            var m = Triple.Match(value);
            if (m.Success)
                return Point(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);

            return Point3d.Origin;
        }

        static string Mm(double v)
        {
            // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4; the zero test
            // writes "0" for results such as -0.4, which round to negative zero.
            double r = System.Math.Round(v);
            if (r == 0) return "0";
            return r.ToString("0", CultureInfo.InvariantCulture);
        }

        static string SliceCogValue(string json, int start)
        {
            int i = start;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length) return "";

            // Objects and arrays are cut out with their brackets for Triple to match, quoted
            // values lose their quotes, and bare values end at the next comma, newline or closing
            // brace.
            if (json[i] == '{') return SliceBalanced(json, i, '{', '}');
            if (json[i] == '[') return SliceBalanced(json, i, '[', ']');
            if (json[i] == '"')
            {
                int q = json.IndexOf('"', i + 1);
                if (q < 0) return "";
                return json.Substring(i + 1, q - i - 1);
            }

            int end = json.IndexOfAny(new[] { ',', '\n', '}' }, i);
            if (end < 0) end = json.Length;
            return json.Substring(i, end - i);
        }

        static string SliceBalanced(string json, int open, char a, char b)
        {
            // Counts nesting depth and returns the slice through the matching close; an unbalanced
            // value returns empty, which Parse turns into the origin.
            int depth = 0;
            for (int i = open; i < json.Length; i++)
            {
                if (json[i] == a) depth++;
                else if (json[i] == b)
                {
                    depth--;
                    if (depth == 0) return json.Substring(open, i - open + 1);
                }
            }
            return "";
        }

        static Point3d Point(string xs, string ys, string zs)
        {
            // Invariant culture fixes the decimal point whatever the system locale; any unparsable
            // component gives the origin.
            if (!double.TryParse(xs, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ||
                !double.TryParse(ys, NumberStyles.Float, CultureInfo.InvariantCulture, out double y) ||
                !double.TryParse(zs, NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
                return Point3d.Origin;
            return new Point3d(x, y, z);
        }
    }
}
