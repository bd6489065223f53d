/*
 * Builds a named list of hull control points for a planing or a displacement hull. Each builder
 * clears the list, writes the template points from HullControlPoints, then the leading control
 * vertices of each rail curve, then the explicit points passed in. Every write goes through Add,
 * which drops invalid points and points at the origin, except under the name "Org". Because the
 * steps run in this order, the explicit points are the last values passed to Set for their names.
 */
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    /// <summary>Template control points for a hull (optional points default to
    /// <see cref="Point3d.Unset"/>).</summary>
    public class HullControlPoints
    {
        /// <summary>Stem and sheer rail control points.</summary>
        public Point3d StemSheerB { get; set; }
        public Point3d StemSheerE { get; set; }

        /// <summary>Aft sheer rail.</summary>
        public Point3d SheerAftE { get; set; }
        public Point3d SheerAftB { get; set; }

        /// <summary>Chine.</summary>
        public Point3d ChineE { get; set; }
        public Point3d ChineSternB { get; set; }
        public Point3d ChineSternE { get; set; } = Point3d.Unset;

        /// <summary>Bilge rail aft pair.</summary>
        public Point3d BilgeSternB { get; set; }
        public Point3d BilgeSternE { get; set; }

        /// <summary>Bilge-only bow points (<c>Bg.B2</c>, <c>Bg.B3</c>).
        /// <see cref="Point3d.Unset"/> when absent.</summary>
        public Point3d BilgeBowB { get; set; } = Point3d.Unset;
        public Point3d BilgeBowE { get; set; } = Point3d.Unset;

        /// <summary>Bow-angle point <c>Bw.ang</c>.</summary>
        public Point3d BowAngleA { get; set; }

        /// <summary>Base <c>Org</c>.</summary>
        public Point3d BasePt { get; set; }

        /// <summary>True for points that are valid and not at the origin — the <c>Point3d</c> default
        /// counts as absent.</summary>
        public static bool IsPresent(Point3d pt)
        {
            // Unassigned Point3d properties default to (0,0,0), so they count as absent here;
            // Point3d.Unset fails IsValid.
            return pt.IsValid && pt.DistanceTo(Point3d.Origin) > 1e-6;
        }
    }

    public static class HullCtrlPtBuilder
    {
        /// <summary>
        /// Names rail vertices with the planing scheme: the keel rail carries Bow-angle and bilge
        /// stern names rather than bilge bow names.
        /// </summary>
        public static void AddPlaning(NamedPointList pts,
            HullControlPoints cp,
            Point3d chineB1,
            Point3d sheerAft, Point3d chineAft, Point3d keelAft,
            Point3d chineStraight, Point3d hardForefootPt,
            Curve sheerCrv, Curve chineCrv, Curve keelCrv)
        {
            if (pts == null) return;
            pts.Clear();

            AddAllTemplate(pts, cp, false);
            AddRail(pts, sheerCrv, new[] { "Sh.B1", "Sh.B2", "Sh.S3", "Sh.S4" });
            AddRail(pts, chineCrv, new[] { "Ch.B1", "Ch.B2", "Ch.S3", "Ch.S4" });

            // An invalid forefoot point selects the shorter keel name list; with it, "Bg.FF" takes
            // the third keel vertex and "Bg.S3"/"Bg.S4" shift one vertex aft.
            bool hardFF = hardForefootPt.IsValid;
            if (hardFF)
                AddRail(pts, keelCrv, new[] { "Ch.B1", "Bw.ang", "Bg.FF", "Bg.S3", "Bg.S4" });
            else
                AddRail(pts, keelCrv, new[] { "Ch.B1", "Bw.ang", "Bg.S3", "Bg.S4" });

            // The keel rail's first vertex was also written as "Ch.B1"; this call then passes
            // chineB1 under that name last.
            Add(pts, "Ch.B1", chineB1);
            Add(pts, "Ch.S3", chineStraight);
            Add(pts, "Sh.S4", sheerAft);
            Add(pts, "Ch.S4", chineAft);
            Add(pts, "Bg.S4", keelAft);
            if (hardFF) Add(pts, "Bg.FF", hardForefootPt);
        }

        /// <summary>
        /// Same order as AddPlaning, but it also passes bilge points and a bilge curve, and asks
        /// for the displacement-only template extras.
        /// </summary>
        public static void AddDisplacement(NamedPointList pts,
            HullControlPoints cp,
            Point3d chineB1, Point3d bilgeB1,
            Point3d sheerAft, Point3d chineAft, Point3d bilgeAft,
            Point3d hardForefootPt,
            Curve sheerCrv, Curve chineCrv, Curve bilgeCrv)
        {
            if (pts == null) return;
            pts.Clear();

            AddAllTemplate(pts, cp, true);
            AddRail(pts, sheerCrv, new[] { "Sh.B1", "Sh.B2", "Sh.S3", "Sh.S4" });
            AddRail(pts, chineCrv, new[] { "Ch.B1", "Ch.B2", "Ch.S3", "Ch.S4" });
            bool hardFF = hardForefootPt.IsValid;
            // With a forefoot point, "Bg.FF" takes the second bilge vertex, so "Bg.B2" through
            // "Bg.S4" each move one vertex further along.
            if (hardFF)
                AddRail(pts, bilgeCrv, new[] { "Bg.B1", "Bg.FF", "Bg.B2", "Bg.B3", "Bg.S3", "Bg.S4" });
            else
                AddRail(pts, bilgeCrv, new[] { "Bg.B1", "Bg.B2", "Bg.B3", "Bg.S3", "Bg.S4" });

            Add(pts, "Ch.B1", chineB1);
            Add(pts, "Bg.B1", bilgeB1);
            Add(pts, "Sh.S4", sheerAft);
            Add(pts, "Ch.S4", chineAft);
            Add(pts, "Bg.S4", bilgeAft);
            if (hardFF) Add(pts, "Bg.FF", hardForefootPt);
        }

        static void AddAllTemplate(NamedPointList pts, HullControlPoints cp, bool displacement)
        {
            Add(pts, "Bw.ang", cp.BowAngleA);
            Add(pts, "Sh.B1", cp.StemSheerB);
            Add(pts, "Sh.B2", cp.StemSheerE);
            Add(pts, "Sh.S3", cp.SheerAftE);
            Add(pts, "Sh.S4", cp.SheerAftB);
            Add(pts, "Ch.B2", cp.ChineE);
            Add(pts, "Ch.S4", cp.ChineSternB);
            Add(pts, "Bg.S3", cp.BilgeSternE);
            Add(pts, "Bg.S4", cp.BilgeSternB);
            // Checked here because Add exempts "Org" from the origin test.
            if (HullControlPoints.IsPresent(cp.BasePt)) Add(pts, "Org", cp.BasePt);

            // Planing hulls stop here, so the extra chine and bilge bow points are never written
            // for them.
            if (!displacement) return;

            // Displacement-only extras.
            if (HullControlPoints.IsPresent(cp.ChineSternE)) Add(pts, "Ch.S3", cp.ChineSternE);
            if (HullControlPoints.IsPresent(cp.BilgeBowB)) Add(pts, "Bg.B2", cp.BilgeBowB);
            if (HullControlPoints.IsPresent(cp.BilgeBowE)) Add(pts, "Bg.B3", cp.BilgeBowE);
        }

        static void AddRail(NamedPointList pts, Curve crv, params string[] names)
        {
            if (crv == null || !crv.IsValid || names == null || names.Length == 0) return;
            // Names map onto NURBS control vertices in order. A 6-vertex curve with 4 names writes
            // the first 4 vertices; a 3-vertex curve with 4 names leaves the fourth name
            // unwritten.
            NurbsCurve nc = crv.ToNurbsCurve();
            if (nc == null) return;
            int n = System.Math.Min(nc.Points.Count, names.Length);
            for (int i = 0; i < n; i++)
                Add(pts, names[i], nc.Points[i].Location);
        }

        static void Add(NamedPointList pts, string name, Point3d point)
        {
            if (pts == null || string.IsNullOrEmpty(name) || !point.IsValid) return;
            // Every other name rejects points within 1e-6 of the origin, as IsPresent does.
            if (!string.Equals(name, "Org", System.StringComparison.Ordinal)
                && !HullControlPoints.IsPresent(point)) return;
            pts.Set(name, point);
        }
    }
}
