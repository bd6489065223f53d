using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;

namespace RalvoNix.Rig
{
    /// <summary>
    /// The Report tool's data: the main, fore and stay areas in m2 with the centre
    /// of effort in metres, the mast dimensions, and the total area as JSON.
    /// </summary>
    public static class SailReport
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private const string Pad = "  . . . . . . . ";

        /// <summary>The Report tool's text, one string per tag.</summary>
        public static List<List<string>> Lines(SailResult main, SailResult fore, SailResult stay, RigPoints pts)
        {
            var branches = new List<List<string>>();
            double totalArea = 0, x = 0, y = 0, z = 0;
            void W(SailResult s, string label, string dims)
            {
                if (s == null) { branches.Add(new List<string> { label + " : not built" }); return; }
                branches.Add(new List<string> { label + " : " + Head(s.AreaMm2, s.CoE), Pad + dims });
                double a = s.AreaMm2;
                totalArea += a; x += s.CoE.X * a; y += s.CoE.Y * a; z += s.CoE.Z * a;
            }
            // The Report tool's dims lines, in metres with an m suffix.
            W(main, "Mains'l A", main == null ? "" : "E : " + M(main.Tack.DistanceTo(main.Clew)) + "m, P : " + M(main.Tack.DistanceTo(main.LuffHead)) + "m");
            W(fore, "Fores'l A", fore == null ? "" : IJ(fore));
            W(stay, "Stays'l A", stay == null ? "" : IJ(stay));

            var total = new List<string>();
            total.Add("Total SA : " + (totalArea > 0 ? Head(totalArea, new Point3d(x / totalArea, y / totalArea, z / totalArea)) : "0m2"));
            if (pts != null)
            {
                if (pts.MastHead.IsValid)
                {
                    string col = pts.MastCollar.IsValid ? ", Mast Length : " + M(pts.MastHead.DistanceTo(pts.MastCollar)) + "m" : "";
                    total.Add("  . . . . . . . Mast clearance : " + (pts.MastHead.Z / 1000.0).ToString("0.###", Inv) + "m" + col);
                }
            }
            branches.Add(total);
            return branches;
        }

        /// <summary>The JSON: total area in square metres.</summary>
        public static string Json(SailResult main, SailResult fore, SailResult stay)
        {
            double total = (main?.AreaMm2 ?? 0) + (fore?.AreaMm2 ?? 0) + (stay?.AreaMm2 ?? 0);
            return "{\n  \"Total_SA_m2\": " + System.Math.Round(total / 1e6, 3).ToString("0.###", Inv) + "\n}";
        }

        /// <summary>The I/J line: luff height and horizontal foot length in metres.</summary>
        private static string IJ(SailResult s)
        {
            return "I : " + M(s.LuffHead.Z - s.Tack.Z) + "m, J : " + M(System.Math.Abs(s.LuffHead.X - s.Tack.X)) + "m";
        }

        /// <summary>The Report's head-style line: area in square metres, CoE in metres.</summary>
        private static string Head(double areaMm2, Point3d coe)
        {
            return (areaMm2 / 1e6).ToString("0.00", Inv) + "m2 @ LcE: " + (coe.X / 1000.0).ToString("0.###", Inv) + ", VcE: " + (coe.Z / 1000.0).ToString("0.###", Inv) + " TcE: " + (coe.Y / 1000.0).ToString("0.###", Inv);
        }

        private static string M(double mm) => (mm / 1000.0).ToString("0.00", Inv);
    }
}
