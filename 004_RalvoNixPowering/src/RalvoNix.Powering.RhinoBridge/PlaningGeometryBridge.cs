using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.Powering.RhinoBridge;

/// <summary>
/// Derive full-scale planing-surface quantities straight from the prepared hull.
///
/// Savitsky's inputs are deadrise at the transom B, deadrise at mid-chine length Bm,
/// and the mean wetted-chine beam b. These are measured from the hull sections, together
/// with the warp of the planing surface, the submerged volume, LCB and waterline length.
/// </summary>
public static class PlaningGeometryBridge
{
    /// <summary>
    /// Cut the hull with equally spaced planes normal to the X axis and measure each section.
    /// </summary>
    public static PlaningGeometry Extract(Brep preparedMetres, Plane waterPlane, int stationCount)
    {
        var g = new PlaningGeometry();
        if (preparedMetres == null)
        {
            g.Notes.Add("No vessel Brep supplied.");
            return g;
        }

        BoundingBox bb = preparedMetres.GetBoundingBox(true);
        if (!bb.IsValid)
        {
            g.Notes.Add("Vessel bounding box is invalid.");
            return g;
        }

        double xTransom = bb.Max.X;
        double xBow     = bb.Min.X;
        g.TransomX  = xTransom;
        g.Loa       = xTransom - xBow;
        g.KeelZMin  = bb.Min.Z;

        if (stationCount < 5) stationCount = 5;

        // Skip the extreme ends; the transom edge and stem can intersect unevenly.
        double margin = 0.005 * g.Loa;

        for (int i = 0; i < stationCount; i++)
        {
            double t = (double)i / (stationCount - 1);
            double x = xTransom - margin - t * (g.Loa - 2.0 * margin);

            PlaningStation s = MeasureStation(preparedMetres, x, bb, g.KeelZMin);
            if (s == null) continue;

            s.XFromTransom = xTransom - x;
            g.Stations.Add(s);
        }

        if (g.Stations.Count == 0)
        {
            g.Notes.Add("No usable sections could be cut from the vessel Brep.");
            return g;
        }

        SummariseChine(g);
        SummariseVolume(preparedMetres, waterPlane, g);
        return g;
    }

    // ------------------------------------------------------------------
    //  Station measurement
    // ------------------------------------------------------------------

    private static PlaningStation MeasureStation(Brep brep, double x, BoundingBox bb, double keelZMin)
    {
        var plane = new Plane(new Point3d(x, 0.0, 0.0), Vector3d.XAxis);

        if (!Rhino.Geometry.Intersect.Intersection.BrepPlane(brep, plane, 1.0e-6,
                out Curve[] curves, out _))
            return null;

        if (curves == null || curves.Length == 0) return null;

        // Sample every section curve, folding Y to |Y|.
        var pts = new List<Point3d>();
        foreach (Curve c in curves)
        {
            if (c == null) continue;
            Interval d = c.Domain;
            const int n = 240;
            for (int k = 0; k <= n; k++)
            {
                double t = d.T0 + (d.T1 - d.T0) * k / n;
                Point3d p = c.PointAt(t);
                pts.Add(new Point3d(p.X, Math.Abs(p.Y), p.Z));
            }
        }
        if (pts.Count < 20) return null;

        // Keel point: lowest Z.
        Point3d keel = pts[0];
        foreach (Point3d p in pts) if (p.Z < keel.Z) keel = p;

        double deck = bb.Max.Z;

        // Sample the outer boundary getting the maximum |Y| per height band.
        const int bands = 120;
        var hull = new List<Point3d>();
        for (int k = 0; k <= bands; k++)
        {
            double zLo = keel.Z + (deck - keel.Z) * k / bands;
            double zHi = keel.Z + (deck - keel.Z) * (k + 1) / bands;

            double bestY = double.NaN;
            for (int i = 0; i < pts.Count; i++)
            {
                Point3d p = pts[i];
                if (!(p.Z >= zLo && p.Z < zHi)) continue;
                if (double.IsNaN(bestY) || p.Y > bestY) { bestY = p.Y; }
            }

            if (!double.IsNaN(bestY))
                hull.Add(new Point3d(x, bestY, 0.5 * (zLo + zHi)));
        }

        if (hull.Count < 8) return null;

        // Locate the chine: the profile vertex with the sharpest turn below the sheer band.
        // If none qualifies, fall back to the maximum-|Y| vertex.
        int chineIdx = -1;
        double best = -1.0;
        for (int i = 2; i < hull.Count - 2; i++)
        {
            // Curvature estimate: turning angle between the local segments.
            Vector3d d1 = hull[i] - hull[i - 2];
            Vector3d d2 = hull[i + 2] - hull[i];
            if (d1.Length < 1e-9 || d2.Length < 1e-9) continue;
            d1.Unitize();
            d2.Unitize();
            double theta = Vector3d.VectorAngle(d1, d2);

            // Only credit a vertex that is clearly below the sheer band.
            double zFrac = (hull[i].Z - keel.Z) / Math.Max(1e-9, deck - keel.Z);
            if (zFrac > 0.6) continue;

            if (theta > best) { best = theta; chineIdx = i; }
        }

        if (chineIdx < 0)
        {
            // Fall back to maximum beam.
            chineIdx = 0;
            for (int i = 0; i < hull.Count; i++)
                if (hull[i].Y > hull[chineIdx].Y) chineIdx = i;
        }

        Point3d chine = hull[chineIdx];
        double halfBeam = chine.Y;
        double zBelow = chine.Z - keel.Z;

        if (halfBeam <= 1.0e-9) return null;

        return new PlaningStation
        {
            HalfChineBeam = halfBeam,
            DeadriseDeg   = Math.Atan2(zBelow, halfBeam) * 180.0 / Math.PI,
            KeelZ         = keel.Z - keelZMin,
        };
    }

    // ------------------------------------------------------------------
    //  Aggregate
    // ------------------------------------------------------------------

    private static void SummariseChine(PlaningGeometry g)
    {
        // Max beam across all stations.
        double maxB = 0.0;
        foreach (PlaningStation s in g.Stations)
            if (s.HalfChineBeam > maxB) maxB = s.HalfChineBeam;

        g.MaxChineBeam = 2.0 * maxB;

        // Mean chine beam and deadrise: averaged over the stations whose half chine beam is
        // at least 80% of the maximum.
        double sumB = 0.0, sumD = 0.0;
        int cnt = 0;
        double chineLength = 0.0;

        foreach (PlaningStation s in g.Stations)
        {
            // Exclude narrow stations near the stem.
            if (s.HalfChineBeam < 0.8 * maxB) continue;

            sumB += s.HalfChineBeam;
            sumD += s.DeadriseDeg;
            if (s.XFromTransom > chineLength) chineLength = s.XFromTransom;
            cnt++;
        }

        g.MeanChineBeam       = cnt > 0 ? 2.0 * sumB / cnt : g.MaxChineBeam;
        g.DeadriseMeanDeg     = cnt > 0 ? sumD / cnt : 0.0;
        g.DevelopedChineLength= chineLength;

        // Deadrise at transom is the first station.
        g.DeadriseTransomDeg = g.Stations[0].DeadriseDeg;

        // Deadrise at "mid chine length": take the station whose XFromTransom is closest to Loa/4.
        double xm = 0.25 * g.Loa;
        PlaningStation mid = g.Stations[0];
        double bestD = double.MaxValue;
        foreach (PlaningStation s in g.Stations)
        {
            double d = Math.Abs(s.XFromTransom - xm);
            if (d < bestD) { bestD = d; mid = s; }
        }
        g.DeadriseMidDeg = mid.DeadriseDeg;

        // Least-squares warp: deadrise as a function of distance from the transom.
        if (cnt >= 3)
        {
            double n = 0.0, sx = 0.0, sy = 0.0, sxx = 0.0, sxy = 0.0;
            foreach (PlaningStation s in g.Stations)
            {
                if (s.HalfChineBeam < 0.8 * maxB) continue;
                double x = s.XFromTransom, y = s.DeadriseDeg;
                n += 1.0; sx += x; sy += y; sxx += x * x; sxy += x * y;
            }
            double den = n * sxx - sx * sx;
            if (Math.Abs(den) > 1e-12)
                g.WarpDegPerM = (n * sxy - sx * sy) / den;
        }

        // A warped planing surface is flagged because Savitsky assumes prismatic.
        if (Math.Abs(g.WarpDegPerM) * g.DevelopedChineLength > 5.0)
        {
            g.Notes.Add(
                $"Planing surface is warped ({g.WarpDegPerM:0.00} deg/m over {g.DevelopedChineLength:0.00} m " +
                $"of developed chine). Savitsky (1964) assumes a prismatic surface; see Savitsky & Brown (1976) for warped hulls.");
        }
    }

    /// <summary>
    /// Submerged volume and LCB from the part of the hull below the waterplane, and
    /// waterline length from the waterplane intersection.
    /// </summary>
    private static void SummariseVolume(Brep brep, Plane waterPlane, PlaningGeometry g)
    {
        try
        {
            Brep sub = TrimBelow(brep, waterPlane);
            if (sub == null)
            {
                g.Notes.Add("Could not isolate the submerged body.");
                return;
            }

            VolumeMassProperties vmp = VolumeMassProperties.Compute(sub);
            if (vmp != null && vmp.Volume > 0.0)
            {
                g.SubmergedVolume   = vmp.Volume;
                g.LcbFromTransom    = g.TransomX - vmp.Centroid.X;
            }

            // Waterline: the intersection of the waterplane with the hull, reported as the
            // extreme X of its curves.
            if (Rhino.Geometry.Intersect.Intersection.BrepPlane(brep, waterPlane, 1.0e-6,
                    out Curve[] wl, out _) && wl != null && wl.Length > 0)
            {
                double xMin = double.MaxValue, xMax = double.MinValue;
                foreach (Curve c in wl)
                {
                    BoundingBox bb = c.GetBoundingBox(true);
                    if (!bb.IsValid) continue;
                    if (bb.Min.X < xMin) xMin = bb.Min.X;
                    if (bb.Max.X > xMax) xMax = bb.Max.X;
                }
                if (xMax > xMin) g.Lwl = xMax - xMin;
            }
        }
        catch (Exception ex)
        {
            g.Notes.Add($"Submerged metrics failed: {ex.Message}");
        }
    }

    /// <summary>Keep only the portion of the solid that lies below the waterplane.</summary>
    private static Brep TrimBelow(Brep brep, Plane waterPlane)
    {
        BoundingBox bb = brep.GetBoundingBox(true);
        if (!bb.IsValid) return null;

        double pad = 0.05 * bb.Diagonal.Length;
        var cutter = new Box(waterPlane,
            new Interval(-bb.Diagonal.Length - pad, bb.Diagonal.Length + pad),
            new Interval(-bb.Diagonal.Length - pad, bb.Diagonal.Length + pad),
            new Interval(-bb.Diagonal.Length - pad, 0.0));

        Brep[] parts = Brep.CreateBooleanIntersection(new[] { brep }, new[] { cutter.ToBrep() }, 0.0001);
        if (parts == null || parts.Length == 0) return null;

        Brep best = null;
        double bestV = 0.0;
        foreach (Brep p in parts)
        {
            VolumeMassProperties m = VolumeMassProperties.Compute(p);
            if (m != null && m.Volume > bestV)
            {
                bestV = m.Volume;
                best = p;
            }
        }
        return best;
    }
}
