using System.Globalization;
using Rhino;
using Rhino.Geometry;

namespace RalvoNix.Powering.Bulb;

/// <summary>
/// Divides the keel solid at the 'Top of Ballast' line drawn in the profile view: the piece below
/// it is the ballast block, the piece above it is the stub of keel still attached to the hull.
///
/// A straight line is turned into a cutting plane perpendicular to the profile, with its normal
/// pointing up. Any other line is closed into a region reaching below the keel, and the keel is
/// intersected with and differenced from that region. Pieces are sorted above or below by the
/// height of their centroid against the mean height of the line.
/// </summary>
public static class BallastSplitter
{
    public static BallastResult Split(Brep solid, Curve topOfBallast, double tolerance)
    {
        BallastResult r = new BallastResult();
        if (solid == null || !solid.IsValid)
        {
            r.Say("No valid solid to divide.");
            return r;
        }
        if (topOfBallast == null || !topOfBallast.IsValid)
        {
            r.Say("No valid top-of-ballast line.");
            return r;
        }
        if (tolerance <= 0) tolerance = 0.01;

        // A split only means anything on a closed solid. Cutting an open skin gives open slabs
        // and no mass properties.
        if (!solid.IsSolid)
        {
            Brep capped = solid.CapPlanarHoles(tolerance);
            if (capped != null && capped.IsValid && capped.IsSolid)
            {
                r.Say("The keel had open planar holes; they were capped before the split.");
                solid = capped;
            }
        }
        if (!solid.IsSolid)
        {
            r.Say("The keel is not a closed solid, so the ballast split would leak. Close the keel first.");
            return r;
        }

        double line = MeanHeight(topOfBallast);
        BoundingBox bb = solid.GetBoundingBox(true);
        if (line < bb.Min.Z - tolerance || line > bb.Max.Z + tolerance)
        {
            r.Say("The top-of-ballast line sits at " + Fmt(line) + ", outside the keel's " +
                  Fmt(bb.Min.Z) + " to " + Fmt(bb.Max.Z) + " range, so no split was made.");
            return r;
        }

        Brep[] pieces = Cut(solid, topOfBallast, bb, tolerance, r);
        if (pieces == null) return r;
        if (pieces.Length < 2)
        {
            r.Say("The top-of-ballast line does not cross the keel, so no split was made.");
            return r;
        }
        if (pieces.Length > 2)
            r.Say("The cut left " + pieces.Length + " pieces rather than two; they are grouped by whether they sit above or below the line.");

        var below = new List<Brep>();
        var above = new List<Brep>();
        for (int i = 0; i < pieces.Length; i++)
        {
            Brep p = pieces[i];
            if (p == null) continue;
            Brep capped = p.CapPlanarHoles(tolerance);
            if (capped != null && capped.IsValid) p = capped;
            if (p.SolidOrientation == BrepSolidOrientation.Inward) p.Flip();

            double z;
            if (p.IsSolid)
            {
                VolumeMassProperties v = VolumeMassProperties.Compute(p);
                z = v != null ? v.Centroid.Z : p.GetBoundingBox(true).Center.Z;
            }
            else
            {
                r.Say("Piece " + (i + 1) + " of the cut did not cap to a solid, so its volume and centre of gravity cannot be trusted.");
                z = p.GetBoundingBox(true).Center.Z;
            }

            if (z < line) below.Add(p);
            else above.Add(p);
        }

        if (below.Count == 0)
        {
            r.Say("Nothing ended up below the top-of-ballast line, so there is no ballast.");
            return r;
        }
        if (above.Count == 0)
            r.Say("Nothing ended up above the top-of-ballast line, so there is no keel stub. The line may sit at or above the keel root.");

        r.Ballast = Merge(below, tolerance, "ballast", r);
        r.Stub = Merge(above, tolerance, "keel stub", r);
        r.Divided = r.Ballast != null;
        return r;
    }

    private static Brep[] Cut(Brep solid, Curve topOfBallast, BoundingBox bb, double tolerance, BallastResult result)
    {
        double span = bb.Diagonal.Length;
        if (span <= tolerance) span = 1.0;

        if (topOfBallast.IsLinear(tolerance))
        {
            Vector3d line = topOfBallast.PointAtEnd - topOfBallast.PointAtStart;
            Vector3d up = Vector3d.CrossProduct(line, Vector3d.YAxis);
            if (!up.Unitize())
            {
                result.Say("The top-of-ballast line runs athwartships, so it gives no cutting plane. Draw it in profile.");
                return null;
            }
            if (up.Z < 0) up = -up;

            // Trim once with each orientation of the plane to keep both sides of the cut.
            Plane cut = new Plane(topOfBallast.PointAtStart, up);
            Brep[] rootSide = solid.Trim(cut, tolerance);
            Brep[] noseSide = solid.Trim(new Plane(cut.Origin, -up), tolerance);
            var both = new List<Brep>();
            if (rootSide != null) both.AddRange(rootSide);
            if (noseSide != null) both.AddRange(noseSide);
            return both.ToArray();
        }

        Brep region = RegionBelow(topOfBallast.Extend(CurveEnd.Both, span, CurveExtensionStyle.Line) ?? topOfBallast, bb, span, tolerance, result);
        if (region == null) return null;

        Brep[] inside = Brep.CreateBooleanIntersection(new[] { solid }, new[] { region }, tolerance);
        Brep[] outside = Brep.CreateBooleanDifference(new[] { solid }, new[] { region }, tolerance);
        if ((inside == null || inside.Length == 0) && (outside == null || outside.Length == 0))
        {
            result.Say("The top-of-ballast line did not cut the keel. It may not reach right through, or it may sit outside the keel altogether.");
            return null;
        }
        var pieces = new List<Brep>();
        if (inside != null) pieces.AddRange(inside);
        if (outside != null) pieces.AddRange(outside);
        return pieces.ToArray();
    }

    private static Brep RegionBelow(Curve cut, BoundingBox bb, double span, double tolerance, BallastResult result)
    {
        Point3d a = cut.PointAtStart, b = cut.PointAtEnd;
        double floor = bb.Min.Z - span;

        Curve[] loop = Curve.JoinCurves(new System.Collections.Generic.List<Curve>
        {
            cut,
            new LineCurve(b, new Point3d(b.X, b.Y, floor)),
            new LineCurve(new Point3d(b.X, b.Y, floor), new Point3d(a.X, a.Y, floor)),
            new LineCurve(new Point3d(a.X, a.Y, floor), a)
        }, tolerance);
        if (loop == null || loop.Length != 1 || !loop[0].IsClosed)
        {
            result.Say("The top-of-ballast line would not close into a cutting profile. It may double back on itself.");
            return null;
        }

        // Athwartships extrusion outlasts any chord in Y, and the cutter is then centred on the
        // line so it passes clean through the port and starboard faces.
        Extrusion ex = Extrusion.Create(loop[0], 2 * span, true);
        if (ex == null)
        {
            result.Say("The top-of-ballast profile would not extrude athwartships into a cutter.");
            return null;
        }
        Brep region = ex.ToBrep(true);
        if (region == null || !region.IsSolid)
        {
            result.Say("The top-of-ballast cutter did not close to a solid.");
            return null;
        }
        BoundingBox rb = region.GetBoundingBox(true);
        region.Translate(new Vector3d(0, a.Y - rb.Center.Y, 0));
        return region;
    }

    private static Brep Merge(List<Brep> parts, double tolerance, string what, BallastResult result)
    {
        if (parts == null || parts.Count == 0) return null;
        if (parts.Count == 1) return parts[0];

        Brep[] unioned = Brep.CreateBooleanUnion(parts.ToArray(), tolerance);
        if (unioned != null && unioned.Length == 1 && unioned[0] != null) return unioned[0];

        Brep[] joined = Brep.JoinBreps(parts.ToArray(), tolerance);
        if (joined != null && joined.Length == 1 && joined[0] != null) return joined[0];

        result.Say("The " + parts.Count + " " + what + " pieces would not merge into one solid; the largest is used and the rest are dropped.");
        parts.Sort((x, y) => Volume(y).CompareTo(Volume(x)));
        return parts[0];
    }

    /// <summary>Mean height of the drawn line, sampled at nine points along its length.</summary>
    private static double MeanHeight(Curve curve)
    {
        double sum = 0;
        const int n = 8;
        for (int i = 0; i <= n; i++) sum += curve.PointAtNormalizedLength(i / (double)n).Z;
        return sum / (n + 1);
    }

    private static double Volume(Brep b)
    {
        if (b == null || !b.IsSolid) return 0;
        VolumeMassProperties p = VolumeMassProperties.Compute(b);
        return p != null ? Math.Abs(p.Volume) : 0;
    }

    private static string Fmt(double v)
    {
        return v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
