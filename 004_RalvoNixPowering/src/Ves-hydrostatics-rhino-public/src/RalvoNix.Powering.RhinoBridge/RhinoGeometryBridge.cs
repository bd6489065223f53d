/*
 * Measures the hydrostatics of one submerged demihull from a Brep. Extract first splits the Brep
 * at the waterplane and keeps the largest piece below it, rejecting input that looks like two
 * similar hulls. It then cuts that piece at evenly spaced X stations and samples half-breadths at
 * evenly spaced Z waterlines into an offset grid, which HydrostaticsCalculator.FromOffsetGrid
 * turns into a result. Where the Brep gives a usable volume, that result is then overwritten by
 * the Brep's volume, centroid X and wetted area, and the grid's sectional areas are rescaled to
 * match. Every stage passes a JSON-style snapshot to HullDebugLog.Write.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using RalvoNix.HullFairing;
using RalvoNix.SlenderHullPowering;

namespace RalvoNix.Powering.RhinoBridge;

/// <summary>
/// Extracts hydrostatic quantities from a Rhino/Grasshopper Brep.
/// Cuts the submerged demihull into stations, builds an offset grid and runs the
/// offset-grid hydrostatics, then prefers the BREP's own volume and wetted surface.
/// </summary>
public static class BrepHydrostaticsExtractor
{
    /// <summary>
    /// Serves as the intersection and split tolerance, and also as the minimum area and volume a
    /// section or piece must exceed to count.
    /// </summary>
    private const double Tol = 1e-3;

    /// <param name="brep">Rhino BREP (already unscaled to metres)</param>
    /// <param name="numStations">Number of stations to generate along X</param>
    /// <param name="numWaterlines">Number of waterlines to generate along Z</param>
    /// <param name="waterPlane">Waterplane (World XY if invalid)</param>
    /// <returns>Populated result with hydrostatic quantities</returns>
    public static HydrostaticsResult Extract(
        Brep brep,
        int numStations,
        int numWaterlines,
        Plane waterPlane)
    {
        // This object is returned only on the early exits; the one built from the offset grid
        // further down replaces it, so errors added here do not carry past that point.
        var result = new HydrostaticsResult();
        if (brep == null || !brep.IsValid)
        {
            result.Errors.Add("Invalid BREP input.");
            return result;
        }

        // An invalid plane falls back to World XY, which puts the waterline at Z = 0.
        if (!waterPlane.IsValid)
            waterPlane = Plane.WorldXY;

        var bb0 = brep.GetBoundingBox(true);
        // mass0 may be null, in which case the logged volume is -1.
        var mass0 = Rhino.Geometry.VolumeMassProperties.Compute(brep);
        HullDebugLog.Write("H1", "RhinoGeometryBridge.Extract:entry", "input brep bbox and volume",
            "{\"minX\":" + bb0.Min.X.ToString() + ",\"maxX\":" + bb0.Max.X.ToString() +
            ",\"minY\":" + bb0.Min.Y.ToString() + ",\"maxY\":" + bb0.Max.Y.ToString() +
            ",\"minZ\":" + bb0.Min.Z.ToString() + ",\"maxZ\":" + bb0.Max.Z.ToString() +
            ",\"isSolid\":" + (brep.IsSolid ? "true" : "false") +
            ",\"isValid\":" + (brep.IsValid ? "true" : "false") +
            ",\"volume\":" + (mass0?.Volume ?? -1.0).ToString() +
            ",\"wlOriginZ\":" + waterPlane.OriginZ.ToString() +
            ",\"wlNormalZ\":" + waterPlane.Normal.Z.ToString() + "}");

        // Extract the hull part below the waterline
        Brep half = ExtractSingleDemihullSubmerged(brep, waterPlane, result);
        // ExtractSingleDemihullSubmerged has already added the reason to result.Errors.
        if (half == null)
        {
            return result;
        }

        // Uses the bounds of the submerged piece, not the whole Brep, so the stations span only
        // the wetted length.
        var bb = half.GetBoundingBox(true);
        double xAft = bb.Min.X;
        double xFore = bb.Max.X;

        // Build stations and waterlines
        double[] stations = Linspace(xAft, xFore, numStations);
        // Waterlines run in world Z from the lowest point of the submerged piece up to the Z of
        // the plane origin.
        double[] waterlines = Linspace(bb.Min.Z, waterPlane.OriginZ, numWaterlines);

        // Both counts must be at least 1, because the log below reads secFromOffsets[0],
        // [numStations - 1] and [numStations / 2].
        var offsetGrid = new double[numStations, numWaterlines];
        var sectionalAreas = new double[numStations];
        int closedSections = 0;

        for (int i = 0; i < numStations; i++)
        {
            var plane = new Plane(
                new Point3d(stations[i], 0, 0),
                Vector3d.XAxis);

            Rhino.Geometry.Curve[] secCurves = null;
            Rhino.Geometry.Point3d[] ipts;
            double secA = 0.0;
            // Only closed section curves add to secA. An open cut, such as a section left open at
            // the waterplane, adds nothing here, but it still feeds the half-breadth sampling
            // below.
            if (Rhino.Geometry.Intersect.Intersection.BrepPlane(half, plane, Tol, out secCurves, out ipts))
            {
                foreach (var c in secCurves ?? System.Array.Empty<Rhino.Geometry.Curve>())
                {
                    if (c == null || !c.IsClosed) continue;
                    var am = Rhino.Geometry.AreaMassProperties.Compute(c);
                    if (am != null && am.Area > Tol)
                    {
                        secA += am.Area;
                        closedSections++;
                    }
                }
            }
            // These Brep section areas are used only for the log and the breadsFromSections test.
            // The grid takes its areas from the offsets.
            sectionalAreas[i] = secA;

            for (int k = 0; k < numWaterlines; k++)
            {
                // secCurves stays null when the plane misses the piece, and HalfBreadthAtStation
                // then returns 0 for every waterline.
                offsetGrid[i, k] = HalfBreadthAtStation(secCurves, waterlines[k]);
            }
        }

        var secFromOffsets = SectionAreasFromHalfBreadths(stations, waterlines, offsetGrid);
        double sumBrepA = 0, sumOffsetA = 0, maxOffsetA = 0, minOffsetA = double.PositiveInfinity;
        int midStation = numStations / 2;
        for (int i = 0; i < numStations; i++)
        {
            sumBrepA += sectionalAreas[i];
            sumOffsetA += secFromOffsets[i];
            if (secFromOffsets[i] > maxOffsetA) maxOffsetA = secFromOffsets[i];
            if (secFromOffsets[i] < minOffsetA) minOffsetA = secFromOffsets[i];
        }
        HullDebugLog.Write("H-Rw", "RhinoGeometryBridge.Extract:sections", "sectional areas for Michell",
            "{\"closedSections\":" + closedSections.ToString() +
            ",\"nStat\":" + numStations.ToString() +
            ",\"sumBrepA\":" + sumBrepA.ToString() +
            ",\"sumOffsetA\":" + sumOffsetA.ToString() +
            ",\"minOffsetA\":" + (double.IsInfinity(minOffsetA) ? 0.0 : minOffsetA).ToString() +
            ",\"maxOffsetA\":" + maxOffsetA.ToString() +
            ",\"midA\":" + secFromOffsets[midStation].ToString() +
            ",\"bowA\":" + secFromOffsets[0].ToString() +
            ",\"sternA\":" + secFromOffsets[numStations - 1].ToString() + "}");

        // True when no station produced a closed section with area, which triggers the warning
        // below.
        bool breadsFromSections = sumBrepA < Tol;
        var grid = new OffsetGrid
        {
            Stations = stations,
            Waterlines = waterlines,
            HalfBreadths = offsetGrid,
            SectionalAreas = secFromOffsets,
        };
        // The grid and the transom detected from it feed FromOffsetGrid, and the result it returns
        // replaces the earlier result object.
        var transom = AnalyticHulls.DetectTransomFromGrid(grid, 0.02);
        result = HydrostaticsCalculator.FromOffsetGrid(grid, transom);
        if (breadsFromSections)
            result.Warnings.Add("BREP station sections open at DWL (A≈0); using offset half-breadths for wave resistance.");

        // Prefer BREP enclosed volume (properly closes open station sections).
        var mass = Rhino.Geometry.VolumeMassProperties.Compute(half);
        var area = Rhino.Geometry.AreaMassProperties.Compute(half);
        if (mass != null && mass.Volume > Tol)
        {
            double volOld = result.Volume;
            double wetOld = result.WettedSurface;
            double awpOld = result.WaterplaneArea;
            result.Volume = mass.Volume;
            // Lcb is the absolute X of the Brep centroid, in the Brep's coordinates, not a
            // distance from the transom.
            result.Lcb = mass.Centroid.X;

            if (result.Grid?.SectionalAreas != null && result.Grid.Stations != null)
            {
                // Rescales the offset areas so that their trapezoid integral matches the Brep
                // volume. For example, with volFromA 9.5 and a Brep volume of 10, scaleA is about
                // 1.053 and every area grows by that factor.
                double volFromA = TrapezoidVolume(result.Grid.Stations, result.Grid.SectionalAreas);
                if (volFromA > Tol && mass.Volume > Tol)
                {
                    double scaleA = mass.Volume / volFromA;
                    for (int i = 0; i < result.Grid.SectionalAreas.Length; i++)
                        result.Grid.SectionalAreas[i] *= scaleA;
                    HullDebugLog.Write("H-Rw", "RhinoGeometryBridge.Extract:scaleA", "scaled sectional areas to BREP volume",
                        "{\"volFromA\":" + volFromA.ToString() +
                        ",\"brepVol\":" + mass.Volume.ToString() +
                        ",\"scaleA\":" + scaleA.ToString() + "}");
                }
            }

            if (area != null && area.Area > Tol)
            {
                double wettedType = area.Area;
                double submergedCapArea = SumWaterplaneCapArea(half, waterPlane);
                // The area of the closed submerged solid includes its flat cap at the waterplane,
                // so the cap is subtracted. For example, a total of 30 m² with an 8 m² cap gives
                // 22 m² wetted. When no cap is found, the full area is used.
                double dszUnits = submergedCapArea > Tol
                    ? Math.Max(0.0, wettedType - submergedCapArea)
                    : wettedType;
                result.WettedSurface = dszUnits;
                if (submergedCapArea > Tol)
                    result.WaterplaneArea = submergedCapArea;
                // Beq is the waterplane area divided by Lwl, and Lwl still comes from the
                // offset-grid result.
                result.Beq = result.Lwl > 0 ? result.WaterplaneArea / result.Lwl : 0;
                double bEq = result.Beq > 1e-9 ? result.Beq : result.Bwl;
                result.BreadthLengthRatio = result.Lwl > 0 ? bEq / result.Lwl : 0;
                // A detected transom's area is removed from the wetted surface, clamped so the
                // result is never below zero.
                result.WettedSurfaceMinusTransom = result.Transom != null && result.Transom.HasTransom
                    ? Math.Max(0.0, result.WettedSurface - result.Transom.Area)
                    : result.WettedSurface;
                HullDebugLog.Write("H-S", "RhinoGeometryBridge.Extract:wetted", "wetted surface sources",
                    "{\"areaTotal\":" + wettedType.ToString() +
                    ",\"wlCap\":" + submergedCapArea.ToString() +
                    ",\"offsetAwp\":" + awpOld.ToString() +
                    ",\"offsetS\":" + wetOld.ToString() +
                    ",\"sBrep\":" + dszUnits.ToString() +
                    ",\"S\":" + result.WettedSurface.ToString() + "}");
            }

            // Uses Beq when it is positive and Bwl otherwise, with the breadth and draft floored
            // at 1e-9 to avoid dividing by zero.
            result.Cb = result.Volume / (result.Lwl * Math.Max(result.Beq > 0 ? result.Beq : result.Bwl, 1e-9) * Math.Max(result.Draft, 1e-9));
            result.Slenderness = result.Lwl / Math.Pow(result.Volume, 1.0 / 3.0);

            // Relative gap between the offset volume and the Brep volume. For example, 7 m³
            // against 10 m³ gives 0.3, which exceeds 0.25 and adds the warning.
            double volDiff = volOld > 0 ? Math.Abs(volOld - result.Volume) / result.Volume : 0;
            HullDebugLog.Write("H7", "RhinoGeometryBridge.Extract:brepProps", "BREP volume preferred over offset",
                "{\"brepVol\":" + result.Volume.ToString() +
                ",\"offsetVol\":" + volOld.ToString() +
                ",\"volErr\":" + volDiff.ToString() +
                ",\"S\":" + result.WettedSurface.ToString() +
                ",\"Awp\":" + result.WaterplaneArea.ToString() + "}");

            if (volDiff > 0.25)
                result.Warnings.Add($"Offset-strip volume was {volOld:F2} m³ vs BREP {result.Volume:F2} m³; using BREP volume.");
        }

        HullDebugLog.Write("H5", "RhinoGeometryBridge.Extract:exit", "hydrostatics summary",
            "{\"Lwl\":" + result.Lwl.ToString() +
            ",\"Bwl\":" + result.Bwl.ToString() +
            ",\"Beq\":" + result.Beq.ToString() +
            ",\"Awp\":" + result.WaterplaneArea.ToString() +
            ",\"BL\":" + result.BreadthLengthRatio.ToString() +
            ",\"Vol\":" + result.Volume.ToString() +
            ",\"S\":" + result.WettedSurface.ToString() +
            ",\"PassedGate\":" + (result.PassedGate ? "true" : "false") + "}");
        return result;
    }

    private static Brep ExtractSingleDemihullSubmerged(
        Brep brep,
        Plane waterline,
        HydrostaticsResult result)
    {
        var bb = brep.GetBoundingBox(true);
        // The cutter spans at least twice the bounding-box diagonal, and never less than 10 units,
        // in each direction, so it fully crosses the Brep.
        double extX = Math.Max(bb.Diagonal.Length * 2.0, 10);
        double extY = Math.Max(bb.Diagonal.Length * 2.0, 10);

        var cutPlane = new PlaneSurface(
            waterline,
            new Interval(-extX, extX),
            new Interval(-extY, extY));

        var cutter = cutPlane.ToBrep();
        HullDebugLog.Write("H3", "RhinoGeometryBridge.ExtractSubmergedHalf", "cutter created",
            "{\"cutterNull\":" + (cutter == null ? "true" : "false") +
            ",\"wlZ\":" + waterline.OriginZ.ToString() + "}");

        if (cutter == null)
        {
            result.Errors.Add("Failed to build waterplane cutter.");
            return null;
        }

        // Split returns the pieces on both sides of the waterplane, which are sorted out next.
        var pieces = brep.Split(cutter, Tol);
        HullDebugLog.Write("H3", "RhinoGeometryBridge.ExtractSubmergedHalf", "split result",
            "{\"pieceCount\":" + (pieces != null ? pieces.Length : -1).ToString() + "}");

        if (pieces == null || pieces.Length == 0)
        {
            result.Errors.Add("No submerged portion found below the water plane. Wire FloatPlane (fol_plane or XY at DWL), or set WaterlineZ (mm).");
            return null;
        }

        var submerged = new List<System.Tuple<Brep, double>>();
        for (int k = 0; k < pieces.Length; k++)
        {
            var piece = pieces[k];
            var bb2 = piece.GetBoundingBox(true);
            var mp = Rhino.Geometry.VolumeMassProperties.Compute(piece);
            bool subSide = IsSubmergedPiece(piece, mp, waterline);
            double vol = mp?.Volume ?? -1;
            HullDebugLog.Write("H2", "RhinoGeometryBridge.ExtractSubmergedHalf", "split piece",
                "{\"idx\":" + k.ToString() +
                ",\"minZ\":" + bb2.Min.Z.ToString() +
                ",\"maxZ\":" + bb2.Max.Z.ToString() +
                ",\"submergedSide\":" + (subSide ? "true" : "false") +
                ",\"volume\":" + vol.ToString() + "}");

            // Keeps only pieces that lie on the submerged side and have a measurable volume,
            // stored as pairs of piece and volume.
            if (subSide && mp != null && mp.Volume > Tol)
                submerged.Add(System.Tuple.Create(piece, mp.Volume));
        }

        if (submerged.Count == 0)
        {
            result.Errors.Add("No submerged portion found below the water plane. Wire FloatPlane (fol_plane or XY at DWL), or set WaterlineZ (mm).");
            return null;
        }

        // Sorts by volume, largest first, so index 0 is the candidate demihull.
        submerged.Sort((a, b) => b.Item2.CompareTo(a.Item2));
        double bestVol = submerged[0].Item2;
        if (submerged.Count >= 2)
        {
            double secondVol = submerged[1].Item2;
            // Because the second test is stricter, it alone decides the outcome. For example,
            // volumes of 4 and 3 m³ are rejected as twins since 3 > 2, while 4 and 1 m³ keep the 4
            // m³ piece.
            bool twinHulls = secondVol > 0.05 * bestVol && secondVol > 0.5 * bestVol;
            HullDebugLog.Write("H6", "RhinoGeometryBridge.ExtractSubmergedHalf", twinHulls ? "rejected multihull twins" : "keeping largest demihull",
                "{\"count\":" + submerged.Count.ToString() +
                ",\"v0\":" + bestVol.ToString() +
                ",\"v1\":" + secondVol.ToString() +
                ",\"twinHulls\":" + (twinHulls ? "true" : "false") + "}");
            if (twinHulls)
            {
                result.Errors.Add(
                    $"Ves must be a single port demihull about Y=0. Detected two similar submerged volumes ({bestVol:F2} and {secondVol:F2} m³) — looks like a full multihull. Wire one demihull; set BCL for spacing.");
                return null;
            }
        }

        HullDebugLog.Write("H4", "RhinoGeometryBridge.ExtractSubmergedHalf", "selected submerged",
            "{\"found\":true,\"maxVol\":" + bestVol.ToString() + "}");
        return submerged[0].Item1;
    }

    /// <summary>
    /// Part of the hull below the waterline.
    /// Prefer the body with centroid below the plane; for an upright waterplane, also accept the part with max Z not above WL.
    /// </summary>
    private static bool IsSubmergedPiece(Brep piece, Rhino.Geometry.VolumeMassProperties mp, Plane waterline)
    {
        // Pieces with a null or negligible volume never count as submerged.
        if (mp == null || mp.Volume <= Tol) return false;

        var n = waterline.Normal;
        // Flips the normal to point upward, so that a negative value of above means the centroid
        // lies below the plane.
        if (n.Z < 0) n = -n;
        double above = Vector3d.Multiply(mp.Centroid - waterline.Origin, n);
        if (above <= Tol) return true;

        // Upright frame: submerged side has max Z at or below the waterline
        if (Math.Abs(n.Z - 1.0) < 1e-6)
        {
            var bb = piece.GetBoundingBox(true);
            return bb.Max.Z <= waterline.OriginZ + Tol;
        }

        return false;
    }

    /// <summary>Waterplane cap area on the selected submerged demihull.</summary>
    private static double SumWaterplaneCapArea(Brep brep, Plane waterPlane)
    {
        if (brep?.Faces == null) return 0.0;
        // A normal that cannot be unitized yields zero cap area.
        var n = waterPlane.Normal;
        if (!n.Unitize()) return 0.0;
        if (n.Z < 0) n = -n;

        double sum = 0.0;
        foreach (var face in brep.Faces)
        {
            if (face == null) continue;
            // A face counts as a cap only if it is planar within 0.01.
            if (!face.IsPlanar(0.01) || !face.TryGetPlane(out Plane fp, 0.01)) continue;
            var fn = fp.Normal;
            if (!fn.Unitize()) continue;
            // The face normal must be within about 11.5 degrees of the waterplane normal (|cos| ≥
            // 0.98), in either direction.
            if (Math.Abs(Vector3d.Multiply(fn, n)) < 0.98) continue;

            var capFace = face.DuplicateFace(false);
            var am = capFace != null ? Rhino.Geometry.AreaMassProperties.Compute(capFace) : null;
            if (am == null || am.Area <= Tol) continue;
            // The face centroid must also lie within 0.02 of the waterplane, which excludes flat
            // faces elsewhere on the hull, such as a flat bottom.
            if (Math.Abs(waterPlane.DistanceTo(am.Centroid)) > 0.02) continue;
            sum += am.Area;
        }
        return sum;
    }

    /// <summary>
    /// Returns n evenly spaced values that include both ends; for example, Linspace(0, 10, 5) gives
    /// 0, 2.5, 5, 7.5 and 10. With n = 1 it returns only a.
    /// </summary>
    private static double[] Linspace(double a, double b, int n)
    {
        var v = new double[n];
        if (n == 1) { v[0] = a; return v; }
        double step = (b - a) / (n - 1);
        for (int i = 0; i < n; i++)
            v[i] = a + i * step;
        return v;
    }

    /// <summary>
    /// Returns half the full Y span that the section curves cover at height z, taken over all
    /// curves together.
    /// </summary>
    private static double HalfBreadthAtStation(Rhino.Geometry.Curve[] secCurves, double z)
    {
        if (secCurves == null || secCurves.Length == 0)
            return 0.0;

        double yMin = double.PositiveInfinity, yMax = double.NegativeInfinity;
        bool found = false;
        var zPlane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);

        foreach (var c in secCurves)
        {
            if (c == null) continue;
            bool onCurve = false;
            // Exact crossings with a horizontal plane at z are used first.
            var ix = Rhino.Geometry.Intersect.Intersection.CurvePlane(c, zPlane, Tol);
            if (ix != null)
            {
                for (int k = 0; k < ix.Count; k++)
                {
                    var pt = ix[k].PointA;
                    yMin = Math.Min(yMin, pt.Y);
                    yMax = Math.Max(yMax, pt.Y);
                    onCurve = true;
                    found = true;
                }
            }

            // When a curve has no exact crossing, its 41 evenly spaced samples that lie within
            // 0.02 of z are used instead.
            if (!onCurve)
            {
                var dom = c.Domain;
                const int n = 40;
                for (int k = 0; k <= n; k++)
                {
                    var pt = c.PointAt(dom.ParameterAt(k / (double)n));
                    if (Math.Abs(pt.Z - z) <= 0.02)
                    {
                        yMin = Math.Min(yMin, pt.Y);
                        yMax = Math.Max(yMax, pt.Y);
                        found = true;
                    }
                }
            }
        }

        // When nothing lies near z, the half-breadth is 0.
        if (!found)
            return 0.0;
        return 0.5 * (yMax - yMin);
    }

    /// <summary>
    /// For each station, integrates the half-breadth over height with the trapezoid rule and
    /// doubles the result to cover both sides. For example, half-breadths of 0, 1 and 2 at z = 0,
    /// 0.5 and 1 give 0.25 + 0.75 = 1.0, so the area is 2.0.
    /// </summary>
    private static double[] SectionAreasFromHalfBreadths(double[] stations, double[] waterlines, double[,] halfBreadths)
    {
        int n = stations.Length;
        int nz = waterlines.Length;
        var areas = new double[n];
        for (int i = 0; i < n; i++)
        {
            double sum = 0.0;
            for (int k = 1; k < nz; k++)
            {
                double dz = waterlines[k] - waterlines[k - 1];
                double bTop = halfBreadths[i, k];
                double bBot = halfBreadths[i, k - 1];
                sum += 0.5 * (bTop + bBot) * dz;
            }
            areas[i] = 2.0 * sum;
        }
        return areas;
    }

    /// <summary>
    /// Integrates area along X with the trapezoid rule. It expects the areas array to be at least
    /// as long as the stations array, and returns 0 when there are fewer than two stations.
    /// </summary>
    private static double TrapezoidVolume(double[] stations, double[] areas)
    {
        if (stations == null || areas == null || stations.Length < 2) return 0.0;
        double s = 0;
        for (int i = 0; i < stations.Length - 1; i++)
            s += 0.5 * (areas[i] + areas[i + 1]) * (stations[i + 1] - stations[i]);
        return s;
    }
}
