using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Geometry;

namespace RalvoNix.Common.Weights
{
    /// <summary>
    /// Centre of gravity as the ledger writes it: a quoted "x,y,z" in millimetres.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Reading a CoG in metres as if it were millimetres does not fail - it
    /// produces a ledger that looks entirely plausible and sits 1000 times off.
    /// </para>
    /// <para>
    /// This class keeps parsing, writing and unit conversion of CoG in one place.
    /// </para>
    /// </remarks>
    public static class LedgerCog
    {
        private const string Num = @"[+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?";

        /// <summary>Convert a point measured in the active document's model units to millimetres.</summary>
        public static Point3d AsMillimetres(Point3d p)
        {
            if (!p.IsValid) return Point3d.Origin;
            double scale = MillimetreScale();
            if (Math.Abs(scale - 1.0) < 1e-12) return p;
            return new Point3d(p.X * scale, p.Y * scale, p.Z * scale);
        }

        /// <summary>Multiplier from the active document's model units to millimetres. 1 when there is no document.</summary>
        public static double MillimetreScale()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return 1.0;
            return RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
        }

        /// <summary>
        /// The ledger's CoG value, <c>"x,y,z"</c> in millimetres,
        /// with <paramref name="p"/> taken to be in model units. Rounded with
        /// Math.Round(double)'s default, half to even.
        /// </summary>
        public static string ToJson(Point3d p)
        {
            return FromMillimetres(AsMillimetres(p));
        }

        /// <summary>The ledger's CoG value, for a point already in millimetres.</summary>
        public static string FromMillimetres(Point3d p)
        {
            if (!p.IsValid) p = Point3d.Origin;
            return "\"" + Mm(p.X) + "," + Mm(p.Y) + "," + Mm(p.Z) + "\"";
        }

        private static string Mm(double v)
        {
            double r = Math.Round(v); // half to even
            if (r == 0.0) return "0"; // "-0" is legal JSON and would fail a byte diff.
            return r.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>Reads x_mm/y_mm/z_mm; otherwise the CoG value as "x,y,z", [x,y,z] or {x,y,z}.</summary>
        public static Point3d Parse(string rowJson)
        {
            if (string.IsNullOrEmpty(rowJson)) return Point3d.Origin;

            Match flat = XyzMm.Match(rowJson);
            if (flat.Success)
                return Point(flat.Groups[1].Value, flat.Groups[2].Value, flat.Groups[3].Value);

            int cog = rowJson.IndexOf("\"CoG\"", StringComparison.OrdinalIgnoreCase);
            if (cog < 0) return Point3d.Origin;
            int colon = rowJson.IndexOf(':', cog);
            if (colon < 0) return Point3d.Origin;
            string value = SliceCogValue(rowJson, colon + 1);
            if (string.IsNullOrEmpty(value)) return Point3d.Origin;

            Match triple = Triple.Match(value);
            if (triple.Success)
                return Point(triple.Groups[1].Value, triple.Groups[2].Value, triple.Groups[3].Value);

            return Point3d.Origin;
        }

        private static readonly Regex XyzMm = new Regex("\"x_mm\"\\s*:\\s*(" + Num + ").*?\"y_mm\"\\s*:\\s*(" + Num +
                                                        ").*?\"z_mm\"\\s*:\\s*(" + Num + ")",
            RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Triple = new Regex(
            @"^\s*[\[{]?\s*(" + Num + @")\s*,\s*(" + Num + @")\s*,\s*(" + Num + @")\s*[\]}]?\s*$", RegexOptions.CultureInvariant);

        /// <summary>The JSON value following a colon, scanned with balanced brackets and quotes.</summary>
        private static string SliceCogValue(string json, int start)
        {
            int i = start;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length) return "";

            char c = json[i];
            if (c == '{') return SliceBalanced(json, i, '{', '}');
            if (c == '[') return SliceBalanced(json, i, '[', ']');

            if (c == '"')
            {
                int end = json.IndexOf('"', i + 1);
                if (end < 0) return "";
                return json.Substring(i + 1, end - i - 1);
            }

            int stop = json.IndexOfAny(new[] { ',', '\n', '}' }, i);
            if (stop < 0) stop = json.Length;
            return json.Substring(i, stop - i);
        }

        private static string SliceBalanced(string json, int open, char a, char b)
        {
            int depth = 0;
            for (int i = open; i < json.Length; i++)
            {
                if (json[i] == a) depth++;
                else if (json[i] == b)
                {
                    depth--;
                    if (depth == 0)
                        return json.Substring(open, i - open + 1);
                }
            }
            return "";
        }

        /// <summary>
        /// The origin when any coordinate does not parse.
        /// </summary>
        private static Point3d Point(string xs, string ys, string zs)
        {
            double x, y, z;
            if (!double.TryParse(xs, NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !double.TryParse(ys, NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !double.TryParse(zs, NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                return Point3d.Origin;
            return new Point3d(x, y, z);
        }

    }
}
