using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using RalvoNix.Powering.Foil;
using RalvoNix.Powering.Steps;

namespace RalvoNix.Powering.Bulb;

/// <summary>
/// Builds a ballast bulb as a body on the centreline: at each station the NACA 4-digit half-thickness (thickness as a
/// percentage of the bulb's length) gives the height, AspectRatio times the height the width, and aft of the widest
/// station the width is held to at least TeWidth of the widest. Stations bunch at the nose. The elliptic sections are
/// lofted and capped, then unioned to the keel, the joint filleted when a radius is given.
/// </summary>
public static class BulbBuilder
{
    private const int SectionPoints = 32;

    public static BulbResult Build(Brep keel, Curve centreline, BulbConfig config, int stations, double tol)
    {
        var r = new BulbResult();
        // Fewer than 5 stations are raised to 5.
        if (stations < 5) stations = 5;
        // ThicknessPct 12 gives t = 0.12.
        double length = centreline.GetLength(), t = config.ThicknessPct / 100.0;

        // Half-cosine spacing: dense at the nose, open towards the tail.
        var xi = new double[stations];
        var height = new double[stations];
        for (int i = 0; i < stations; i++)
        {
            // With 5 stations xi runs 0, 0.076, 0.293, 0.617, 1, so it starts exactly at the nose
            // and ends exactly at the tail.
            xi[i] = 1.0 - Math.Cos(0.5 * Math.PI * i / (stations - 1));
            // HalfThickness is a fraction of the chord; twice it, times the length, gives the full
            // height.
            height[i] = 2.0 * NacaSection.HalfThickness(xi[i], t, 0.0) * length;
        }
        int widest = Array.IndexOf(height, height.Max());
        double maxWidth = config.AspectRatio * height[widest];

        var sections = new List<Curve>();
        Point3d nose = Point3d.Unset;
        for (int i = 0; i < stations; i++)
        {
            centreline.NormalizedLengthParameter(xi[i], out double ct);
            Point3d o = centreline.PointAt(ct);
            // Station 0 is the nose point the loft starts from, not a section.
            if (i == 0) { nose = o; continue; }
            Vector3d along = centreline.TangentAt(ct);
            // Horizontal sideways axis. A centreline running along Z has none, so Y is used.
            Vector3d side = Vector3d.CrossProduct(Vector3d.ZAxis, along);
            if (!side.Unitize()) side = Vector3d.YAxis;
            Vector3d up = Vector3d.CrossProduct(along, side); up.Unitize();
            double w = config.AspectRatio * height[i];
            // Example: TeWidth 0.3 with a widest width of 200 keeps every aft width at 60 or more.
            if (i > widest) w = Math.Max(w, config.TeWidth * maxWidth);
            var pts = new List<Point3d>();
            // SectionPoints + 1 points, where the last repeats angle 0 so the polyline closes.
            for (int k = 0; k <= SectionPoints; k++)
            {
                double a = 2.0 * Math.PI * (k % SectionPoints) / SectionPoints;
                pts.Add(o + side * (0.5 * w * Math.Cos(a)) + up * (0.5 * height[i] * Math.Sin(a)));
            }
            sections.Add(new PolylineCurve(pts));
        }

        var loft = Brep.CreateFromLoft(sections, nose, Point3d.Unset, LoftType.Normal, false);
        if (loft == null || loft.Length == 0)
        {
            r.Say("The bulb sections would not loft.");
            return r;
        }
        var bulb = loft[0].IsSolid ? loft[0] : loft[0].CapPlanarHoles(tol);
        if (bulb == null || !bulb.IsSolid)
        {
            r.Say("The bulb loft would not close into a solid.");
            return r;
        }
        r.BulbSolid = StepGeometry.Outward(bulb);
        // Taken from the bulb alone, before the union with the keel.
        r.LateralBulb = Lateral(r.BulbSolid, centreline, tol);

        var union = Brep.CreateBooleanUnion(new[] { keel, r.BulbSolid }, tol);
        // Anything other than exactly one piece counts as a failed union.
        if (union == null || union.Length != 1)
        {
            r.Say("The bulb would not union with the keel; keel and bulb are passed out as two solids.");
            r.Loose.Add(keel);
            r.Loose.Add(r.BulbSolid);
            return r;
        }
        r.Solid = StepGeometry.Outward(union[0]);

        if (config.FilletRadius > 0)
        {
            // The joint: edges of the union lying on both the keel and the bulb.
            var joint = r.Solid.Edges.Where(e =>
            {
                var m = e.PointAtNormalizedLength(0.5);
                // Tested against the keel and bulb as they were before the union. Both must lie
                // within 10 × tol of the edge midpoint.
                return keel.ClosestPoint(m).DistanceTo(m) <= 10 * tol && r.BulbSolid.ClosestPoint(m).DistanceTo(m) <= 10 * tol;
            }).Select(e => e.EdgeIndex).ToList();
            var radii = joint.Select(_ => config.FilletRadius).ToArray();
            var filleted = joint.Count > 0
                ? Brep.CreateFilletEdges(r.Solid, joint, radii, radii, BlendType.Fillet, RailType.RollingBall, tol)
                : null;
            // A fillet that opens the solid is rejected and the sharp union is kept.
            if (filleted != null && filleted.Length > 0 && filleted[0].IsSolid) r.Solid = StepGeometry.Outward(filleted[0]);
            else r.Say($"The {config.FilletRadius:0.##} fillet at the keel joint failed; the joint is left sharp.");
        }
        r.Lateral = Lateral(r.Solid, centreline, tol);
        return r;
    }

    /// <summary>The solid's section by the vertical plane through the centreline, as a planar face.</summary>
    private static Brep Lateral(Brep solid, Curve centreline, double tol)
    {
        var along = centreline.PointAtEnd - centreline.PointAtStart;
        // The plane holds the chord from start to end of the centreline and world Z. It expects a
        // centreline that is not vertical.
        var plane = new Plane(centreline.PointAtStart, along, Vector3d.ZAxis);
        if (!Intersection.BrepPlane(solid, plane, tol, out var curves, out _) || curves.Length == 0) return null;
        var planar = Brep.CreatePlanarBreps(Curve.JoinCurves(curves, tol), tol);
        // Several planar faces can come out; the one with the largest area is kept.
        return planar == null || planar.Length == 0 ? null : planar.OrderByDescending(b => AreaMassProperties.Compute(b)?.Area ?? 0).First();
    }
}
