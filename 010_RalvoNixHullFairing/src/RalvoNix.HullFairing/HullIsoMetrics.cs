/*
 * Derives principal hull dimensions from named rail curves and a hull Brep, both taken to be in
 * millimetres with Z up and the waterline on the world XY plane. ComputeDisplacement and both
 * ComputePlaning overloads only choose flags for ComputeCore, which reads the sheer and the chine
 * or bilge curve, cuts the hull at Z=0 for waterline length, and for planing cuts a named bottom
 * panel to measure deadrise. Every value lands in ComputeResult.Values in a fixed slot order, with
 * blanks where a measure failed, while Notes collects the reasons and SummaryLine gives a
 * culture-invariant text. No state is kept between calls.
 */
using System.Globalization;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing;

/// <summary>
/// Pure ISO principal dimensions from a single assembled hull candidate.
/// Units: geometry in mm; Zd, BC and LWL in metres, freeboard in mm. No Grasshopper / UI dependency.
/// </summary>
public static class HullIsoMetrics
{
    /// <summary>
    /// Divisor for millimetre to metre conversion, e.g. a 2450 mm reading becomes 2.45 m.
    /// </summary>
    private const double MmPerM = 1000.0;

    /// <summary>Sheer Zd + displacement/round-bilge BC (6 slots).</summary>
    public static ComputeResult ComputeDisplacement(
        Brep hull,
        IList<Curve> curves,
        IList<string> curveNames,
        bool roundBilge,
        double tolerance)
    {
        // Passes no panels and turns deadrise off but zero-filling on, so the two deadrise slots
        // are 0.0 and the result still has six slots.
        return ComputeCore(
            hull,
            curves,
            curveNames,
            null,
            null,
            roundBilge,
            includeDeadrise: false,
            emitZeroDeadrise: true,
            tolerance);
    }

    /// <summary>Sheer + chine BC + waterline LWL, without bottom panels for deadrise.</summary>
    public static ComputeResult ComputePlaning(
        Brep hull,
        IList<Curve> curves,
        IList<string> curveNames,
        double tolerance)
    {
        // Panels are null, and FindBottomPanel returns null for null panels, so the deadrise slots
        // stay blank and a note says why.
        return ComputePlaning(hull, curves, curveNames, null, null, tolerance);
    }

    /// <summary>Planing ISO (6 slots): Zd, freeboard, BC, LWL, Beta25, BetaTr from the bottom panel.</summary>
    public static ComputeResult ComputePlaning(
        Brep hull,
        IList<Curve> curves,
        IList<string> curveNames,
        IList<Brep>? panels,
        IList<string>? panelNames,
        double tolerance)
    {
        // Only the planing path measures deadrise; the two slots are left blank rather than zeroed
        // when it fails.
        return ComputeCore(
            hull,
            curves,
            curveNames,
            panels,
            panelNames,
            roundBilge: false,
            includeDeadrise: true,
            emitZeroDeadrise: false,
            tolerance);
    }

    /// <summary>
    /// The order of the AddSlot calls fixes the slot indices; BuildSummary reads deadrise from
    /// indices 4 and 5, so inserting or reordering slots breaks the summary.
    /// </summary>
    private static ComputeResult ComputeCore(
        Brep hull,
        IList<Curve> curves,
        IList<string> curveNames,
        IList<Brep>? panels,
        IList<string>? panelNames,
        bool roundBilge,
        bool includeDeadrise,
        bool emitZeroDeadrise,
        double tolerance)
    {
        var result = new ComputeResult();
        // Floors the tolerance so that zero or negative input still gives the plane cuts and
        // endpoint tests a usable value, e.g. 0 becomes 0.001.
        double tol = Math.Max(tolerance, 0.001);

        // The four measures are independent; any that return null become blank slots without
        // stopping the others.
        double? zd = TrySheerZd(curves, curveNames);
        double? freeboard = TrySheerFreeboardMm(curves, curveNames);
        double? beamM = TryChineBeamM(curves, curveNames, roundBilge, result.Notes);
        double? lwlM = TryWaterlineLengthM(hull, tol);

        // Zd, BC and LWL are in metres at 3 decimals, while freeboard is in millimetres at 1
        // decimal.
        AddSlot(result, zd, 3);
        AddSlot(result, freeboard, 1);
        AddSlot(result, beamM, 3);
        AddSlot(result, lwlM, 3);

        if (includeDeadrise)
        {
            double? beta25 = null;
            double? betaTr = null;

            // No bottom panel means no deadrise, even when LWL is known.
            Brep? bottom = FindBottomPanel(panels, panelNames);
            if (bottom == null)
            {
                result.Notes.Add("Beta25/BetaTr: no Bottom_S / Bottom panel — deadrise skipped.");
            }
            else if (lwlM.HasValue && lwlM.Value > 0)
            {
                // LWL goes back to millimetres because the station must be in geometry units, e.g.
                // LWL 6.4 m with stem X 200 gives a station at 200 + 1600 = 1800 mm.
                double lwlMm = lwlM.Value * MmPerM;
                double? stemX = TryWaterlineStemXMm(hull, tol);
                if (stemX.HasValue)
                {
                    double stationX = stemX.Value + 0.25 * lwlMm;
                    beta25 = TryDeadriseFromBottomStation(bottom, stationX, tol, result.Notes);
                }
                else
                {
                    result.Notes.Add("Beta25: Datum Waterline stem X not found.");
                }

                // The transom angle needs only the bottom panel, so it is still tried when the
                // stem X lookup fails, though only once LWL is known.
                betaTr = TryDeadriseFromBottomAftEdge(bottom, tol, result.Notes);
            }
            else
            {
                result.Notes.Add("Beta25/BetaTr: LWL unavailable — deadrise skipped.");
            }

            // Both slots are added even when null, so the planing result always has six entries.
            AddSlot(result, beta25, 1);
            AddSlot(result, betaTr, 1);
        }
        else if (emitZeroDeadrise)
        {
            AddSlot(result, 0.0, 1);
            AddSlot(result, 0.0, 1);
        }

        // The first four summary values use the unrounded doubles, while deadrise is read back
        // from the rounded slots.
        result.SummaryLine = BuildSummary(zd, freeboard, beamM, lwlM, includeDeadrise || emitZeroDeadrise, result.Values);
        return result;
    }

    /// <summary>
    /// Null, NaN and infinite values become an empty string, so callers can test each slot for a
    /// double. Math.Round rounds midpoints to even by default.
    /// </summary>
    private static void AddSlot(ComputeResult r, double? value, int decimals)
    {
        if (value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value))
        {
            r.Values.Add(Math.Round(value.Value, decimals));
        }
        else
        {
            r.Values.Add(string.Empty);
        }
    }

    /// <summary>
    /// Returns an empty string when no value is present. Deadrise slots holding an empty string
    /// fail the `is double` test and are left out.
    /// </summary>
    private static string BuildSummary(
        double? zdM,
        double? fbMm,
        double? bcM,
        double? lwlM,
        bool includeDeadrise,
        List<object> values)
    {
        var parts = new List<string>();
        if (zdM.HasValue)
        {
            parts.Add(string.Format(CultureInfo.InvariantCulture, "Zd={0:F3} m", zdM.Value));
        }

        if (fbMm.HasValue)
        {
            parts.Add(string.Format(CultureInfo.InvariantCulture, "Freeboard={0:F1} mm", fbMm.Value));
        }

        if (bcM.HasValue)
        {
            parts.Add(string.Format(CultureInfo.InvariantCulture, "BC={0:F3} m", bcM.Value));
        }

        if (lwlM.HasValue)
        {
            parts.Add(string.Format(CultureInfo.InvariantCulture, "LWL={0:F3} m", lwlM.Value));
        }

        // The count check guards the index reads for results built without deadrise slots.
        if (includeDeadrise && values.Count >= 6)
        {
            if (values[4] is double b25)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "Beta25={0:F1} deg", b25));
            }

            if (values[5] is double bTr)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "BetaTr={0:F1} deg", bTr));
            }
        }

        return parts.Count == 0 ? string.Empty : "ISO: " + string.Join(", ", parts);
    }

    /// <summary>
    /// Keys are tried in the order given, so the first key wins over later ones. Names and curves
    /// are paired by index, and the scan stops at the shorter list. A null or invalid match is
    /// skipped and the search moves on to a later duplicate name or the next key.
    /// </summary>
    private static Curve? FindCurve(IList<Curve> curves, IList<string> names, params string[] keys)
    {
        if (curves == null || names == null)
        {
            return null;
        }

        for (int k = 0; k < keys.Length; k++)
        {
            string key = keys[k];
            for (int i = 0; i < names.Count && i < curves.Count; i++)
            {
                if (!string.Equals(names[i], key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Curve c = curves[i];
                if (c != null && c.IsValid)
                {
                    return c;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Zd is the highest Z of the sheer's bounding box, in metres. A sheer at or below Z=0 gives
    /// null.
    /// </summary>
    private static double? TrySheerZd(IList<Curve> curves, IList<string> names)
    {
        Curve? sheer = FindCurve(curves, names, "Sheer_S");
        if (sheer == null)
        {
            return null;
        }

        if (!sheer.GetBoundingBox(accurate: true).IsValid)
        {
            return null;
        }

        double maxZ = sheer.GetBoundingBox(accurate: true).Max.Z;
        if (maxZ <= 0)
        {
            return null;
        }

        return maxZ / MmPerM;
    }

    /// <summary>
    /// Freeboard is the lowest point of the sheer above the Z=0 waterline, kept in millimetres. A
    /// non-positive value gives null.
    /// </summary>
    private static double? TrySheerFreeboardMm(IList<Curve> curves, IList<string> names)
    {
        Curve? sheer = FindCurve(curves, names, "Sheer_S");
        if (sheer == null)
        {
            return null;
        }

        BoundingBox box = sheer.GetBoundingBox(accurate: true);
        if (!box.IsValid)
        {
            return null;
        }

        double minZ = box.Min.Z;
        if (minZ <= 0)
        {
            return null;
        }

        return minZ;
    }

    /// <summary>
    /// Round bilge uses only Bilge_S, with no fallback to a chine curve. Planing and chine hulls
    /// prefer Chine_OS over Chine_IS.
    /// </summary>
    private static double? TryChineBeamM(IList<Curve> curves, IList<string> names, bool roundBilge, List<string>? notes)
    {
        Curve? curve = null;
        if (roundBilge)
        {
            curve = FindCurve(curves, names, "Bilge_S");
            if (curve != null)
            {
                notes?.Add("BC from bilge rail (no chine).");
            }
        }
        else
        {
            curve = FindCurve(curves, names, "Chine_OS", "Chine_IS");
        }

        if (curve == null)
        {
            return null;
        }

        BoundingBox box = curve.GetBoundingBox(accurate: true);
        if (!box.IsValid)
        {
            return null;
        }

        // Doubling the larger absolute Y works for a curve drawn on either side of the centreline,
        // e.g. a Y range of -1200 to 40 gives 2400 mm, which is 2.4 m.
        double maxHalfY = Math.Max(Math.Abs(box.Min.Y), Math.Abs(box.Max.Y));
        if (maxHalfY <= 0)
        {
            return null;
        }

        return (2.0 * maxHalfY) / MmPerM;
    }

    /// <summary>
    /// Cuts the hull with world XY (Z=0) and takes the X extent over every valid cut curve, e.g. X
    /// from 150 to 6550 gives 6.4 m.
    /// </summary>
    private static double? TryWaterlineLengthM(Brep hull, double tolerance)
    {
        if (hull == null || !hull.IsValid)
        {
            return null;
        }

        var plane = Plane.WorldXY;
        if (!Intersection.BrepPlane(hull, plane, tolerance, out Curve[]? crvs, out Point3d[] _))
        {
            return null;
        }

        if (crvs == null || crvs.Length == 0)
        {
            return null;
        }

        double minX = double.MaxValue;
        double maxX = double.MinValue;

        foreach (Curve c in crvs)
        {
            if (c == null || !c.IsValid)
            {
                continue;
            }

            BoundingBox box = c.GetBoundingBox(accurate: true);
            if (!box.IsValid)
            {
                continue;
            }

            minX = Math.Min(minX, box.Min.X);
            maxX = Math.Max(maxX, box.Max.X);
        }

        // This also covers the case with no valid curve, where minX is still MaxValue and maxX is
        // still MinValue.
        if (minX >= maxX)
        {
            return null;
        }

        double lengthMm = maxX - minX;
        if (lengthMm <= 0)
        {
            return null;
        }

        return lengthMm / MmPerM;
    }

    /// <summary>
    /// Repeats the Z=0 cut and returns its smallest X, which ComputeCore uses as the forward end of
    /// LWL.
    /// </summary>
    private static double? TryWaterlineStemXMm(Brep hull, double tolerance)
    {
        if (hull == null || !hull.IsValid)
        {
            return null;
        }

        var plane = Plane.WorldXY;
        if (!Intersection.BrepPlane(hull, plane, tolerance, out Curve[]? crvs, out Point3d[] _))
        {
            return null;
        }

        if (crvs == null || crvs.Length == 0)
        {
            return null;
        }

        double minX = double.MaxValue;
        foreach (Curve c in crvs)
        {
            if (c == null || !c.IsValid)
            {
                continue;
            }

            BoundingBox box = c.GetBoundingBox(accurate: true);
            if (!box.IsValid)
            {
                continue;
            }

            minX = Math.Min(minX, box.Min.X);
        }

        return minX < double.MaxValue ? minX : null;
    }

    private static Brep? FindBottomPanel(IList<Brep>? panels, IList<string>? names)
    {
        if (panels == null)
        {
            return null;
        }

        // Bottom_S is preferred, then Bottom, then Bottom_P.
        string[] keys = { "Bottom_S", "Bottom", "Bottom_P" };
        foreach (string key in keys)
        {
            Brep? b = FindNamedPanel(panels, names, key);
            if (b != null)
            {
                return b;
            }
        }

        return null;
    }

    /// <summary>
    /// Pairs names and panels by index in the same way as FindCurve. A null name list yields null
    /// even when panels exist.
    /// </summary>
    private static Brep? FindNamedPanel(IList<Brep> panels, IList<string>? names, string key)
    {
        if (panels == null || names == null)
        {
            return null;
        }

        for (int i = 0; i < names.Count && i < panels.Count; i++)
        {
            if (!string.Equals(names[i], key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Brep b = panels[i];
            if (b != null && b.IsValid)
            {
                return b;
            }
        }

        return null;
    }

    private static double? TryDeadriseFromBottomStation(
        Brep bottom,
        double xStationMm,
        double tolerance,
        List<string>? notes)
    {
        if (bottom == null || !bottom.IsValid)
        {
            return null;
        }

        // The plane passes through the station X with its normal along X, so the cut is a
        // transverse YZ section of the bottom panel.
        var plane = new Plane(new Point3d(xStationMm, 0, 0), Vector3d.XAxis);
        if (!Intersection.BrepPlane(bottom, plane, tolerance, out Curve[]? crvs, out Point3d[] _))
        {
            notes?.Add($"Beta25: bottom ∩ station at X={xStationMm:F1} mm failed.");
            return null;
        }

        // Only the longest cut piece is used; its chord from start to end gives the angle.
        Curve? longest = LongestCurve(crvs);
        if (longest == null)
        {
            notes?.Add("Beta25: station cut produced no curves.");
            return null;
        }

        double? deg = DeadriseDegFromEndpoints(longest.PointAtStart, longest.PointAtEnd, tolerance);
        if (!deg.HasValue)
        {
            notes?.Add("Beta25: station-cut endpoints are coincident in Y.");
            return null;
        }

        return deg;
    }

    /// <summary>
    /// Measures the transom deadrise from the chord of the aft-most edge of the bottom panel.
    /// </summary>
    private static double? TryDeadriseFromBottomAftEdge(Brep bottom, double tolerance, List<string>? notes)
    {
        if (bottom == null || !bottom.IsValid)
        {
            return null;
        }

        var edge = FindAftMostEdge(bottom);
        if (edge == null || !edge.IsValid)
        {
            notes?.Add("BetaTr: no aft edge on bottom panel.");
            return null;
        }

        double? deg = DeadriseDegFromEndpoints(edge.PointAtStart, edge.PointAtEnd, tolerance);
        if (!deg.HasValue)
        {
            notes?.Add("BetaTr: aft-edge endpoints are coincident in Y.");
            return null;
        }

        return deg;
    }

    /// <summary>
    /// Ranks edges by the X of their domain midpoint. Naked (boundary) edges are preferred, and any
    /// valid edge is the fallback. Because the comparisons are strict, the first edge found wins a
    /// tie.
    /// </summary>
    private static BrepEdge? FindAftMostEdge(Brep brep)
    {
        BrepEdge? bestBoundary = null;
        BrepEdge? bestAny = null;
        double bestBoundaryX = double.MinValue;
        double bestAnyX = double.MinValue;

        foreach (BrepEdge edge in brep.Edges)
        {
            if (edge == null || !edge.IsValid)
            {
                continue;
            }

            double mx = edge.PointAt(edge.Domain.Mid).X;
            if (mx > bestAnyX)
            {
                bestAnyX = mx;
                bestAny = edge;
            }

            if (edge.Valence == EdgeAdjacency.Naked && mx > bestBoundaryX)
            {
                bestBoundaryX = mx;
                bestBoundary = edge;
            }
        }

        return bestBoundary ?? bestAny;
    }

    /// <summary>
    /// Zero-length curves are never chosen, because a curve must be strictly longer than 0 to
    /// replace the current best.
    /// </summary>
    private static Curve? LongestCurve(Curve[]? crvs)
    {
        Curve? best = null;
        double bestLen = 0;
        if (crvs == null)
        {
            return null;
        }

        foreach (Curve c in crvs)
        {
            if (c == null || !c.IsValid)
            {
                continue;
            }

            double len = c.GetLength();
            if (len > bestLen)
            {
                bestLen = len;
                best = c;
            }
        }

        return best;
    }

    /// <summary>
    /// Gives the chord's angle from horizontal in the YZ plane in degrees, always between 0 and 90
    /// because both deltas are absolute. For example, dy=1000 and dz=268 gives about 15.0°.
    /// </summary>
    private static double? DeadriseDegFromEndpoints(Point3d a, Point3d b, double tolerance)
    {
        if (!a.IsValid || !b.IsValid)
        {
            return null;
        }

        double dy = Math.Abs(a.Y - b.Y);
        double dz = Math.Abs(a.Z - b.Z);
        // When both deltas are within tolerance the chord is a point, which is treated as flat
        // (0°).
        if (dy <= tolerance && dz <= tolerance)
        {
            return 0.0;
        }

        // A chord that is vertical within tolerance has no meaningful deadrise and returns null,
        // which the callers report in Notes.
        if (dy <= tolerance)
        {
            return null;
        }

        double rad = Math.Atan2(dz, dy);
        return rad * (180.0 / Math.PI);
    }

    /// <summary>ISO slots for outputISO (Data Tree): Zd, freeboard, BC, LWL, then Beta25 and BetaTr when deadrise is emitted.</summary>
    public sealed class ComputeResult
    {
        /// <summary>
        /// Stays null until ComputeCore sets it; it is an empty string when no dimension was found.
        /// </summary>
        public string? SummaryLine { get; set; }

        /// <summary>Rounded values; slots without a result hold an empty string.</summary>
        public readonly List<object> Values = new List<object>();

        /// <summary>
        /// Holds human-readable reasons for skipped or substituted values, appended by ComputeCore
        /// and its helpers.
        /// </summary>
        public readonly List<string> Notes = new List<string>();
    }
}
