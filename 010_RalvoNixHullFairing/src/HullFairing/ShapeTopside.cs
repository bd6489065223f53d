/*
 * Shapes hull topsides from four-control-point rails. The intermediate topside curve is made by
 * tweening each sheer control point toward the outer chine or down toward the XY plane. The sheer
 * control points are then raised along their rulings until they clear a bridgedeck height derived
 * from beam-centreline geometry. ExtractFourControlPoints supplies points to both the tween and
 * the raise, and PointAtX samples the outer sheer at a control point's X for the clearance
 * calculation. All methods are static and stateless; progress and skip reasons are reported
 * through an optional message collection instead of exceptions wherever the raise can fall back.
 */
using System.Globalization;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing;

/// <summary>
/// Topside shaper: rail tweening (intermediate topside curve), bridgedeck sheer raise and
/// topside loft status text.
/// </summary>
public static class ShapeTopside {
    /// <summary>
    /// Multiplier on the camber clearance. For example, a 2% camber over a 3600 mm span needs 1.5 *
    /// 0.02 * 3600 = 108 mm of raise.
    /// </summary>
    public const double SheerRaiseSafety = 1.5;
    /// <summary>
    /// A unit ruling whose Z component is below sin(20°) ≈ 0.342, which covers shallow, flat or
    /// downward rulings, is replaced by a vertical lift.
    /// </summary>
    public const double MinRulingAngleDeg = 20.0;

    /// <summary>Width factors are often percent (65 = 65%); accept 0–1 or 0–100.</summary>
    public static double NormalizeFactor(double value) =>
        Math.Abs(value) <= 1.0 ? value : value / 100.0;

    /// <summary>
    /// Out-of-range input is not an error: it adds a message and falls back to None, so callers
    /// always get a usable value. A null collection just drops the message.
    /// </summary>
    public static TopLoftType ParseTopLoft(int value, ICollection<string> messages)
    {
        if (value < 0 || value > 3)
        {
            messages?.Add(
                $"TopLoft {value} invalid — use 0 None, 1 Loose, 2 Tight, 3 Straight. Using None.");
            return TopLoftType.None;
        }
        return (TopLoftType)value;
    }

    /// <summary>Sheer and chine rails arrive as degree-3 control-point curves (4 CPs each).</summary>
    public static Point3d[] ExtractFourControlPoints(Curve rail, string railName)
    {
        if (rail is null || !rail.IsValid)
            throw new InvalidOperationException($"Rail '{railName}' is missing or invalid.");

        // Only the control-point count is checked here, not the degree. Points come back in curve
        // order, and callers treat indices 0–1 as the bow half.
        if (rail.ToNurbsCurve() is { Points.Count: 4 } nc)
        {
            var cps = new Point3d[4];
            for (var i = 0; i < 4; i++)
                cps[i] = nc.Points[i].Location;
            return cps;
        }

        // Fallback for rails without exactly four CPs — four points at normalized lengths.
        return
        [
            rail.PointAtNormalizedLength(0.0),
            rail.PointAtNormalizedLength(1.0 / 3.0),
            rail.PointAtNormalizedLength(2.0 / 3.0),
            rail.PointAtNormalizedLength(1.0),
        ];
    }

    public static Point3d TweenControlPoint(
        Point3d sheerCp,
        Point3d? outerCp,
        double ht,
        double flareF,
        TopsideZBase zBase)
    {
        // ht may be a fraction or a percent and is then clamped to 0..1. For example, 65 becomes
        // 0.65, 150 becomes 1.5 and is clamped to 1, and 1.5 becomes 0.015.
        var htF = NormalizeFactor(ht);
        if (htF < 0) htF = 0;
        if (htF > 1) htF = 1;

        // flareF is used raw, not normalized. Zero or negative values mean a multiplier of 1, so Y
        // is not scaled.
        var ff = flareF;
        if (ff <= 0) ff = 1.0;

        double x, y, z;
        if (zBase == TopsideZBase.OuterChine)
        {
            if (!outerCp.HasValue)
                throw new InvalidOperationException(
                    "OuterChine Z-base requires an outer-chine control point.");
            var oc = outerCp.Value;
            // X and Y interpolate from sheer toward the outer chine by htF, and the interpolated Y
            // is then scaled by ff. Z drops by htF of the height difference: with sheer Z 1000,
            // chine Z 400 and htF 0.25, z = 1000 − 0.25 * 600 = 850.
            x = sheerCp.X + htF * (oc.X - sheerCp.X);
            y = (sheerCp.Y + htF * (oc.Y - sheerCp.Y)) * ff;
            z = sheerCp.Z - htF * (sheerCp.Z - oc.Z);
        }
        else
        {
            // X is kept, Y is only scaled, and Z drops toward zero. With sheer Z 1000 and htF
            // 0.25, z = 750.
            x = sheerCp.X;
            y = sheerCp.Y * ff;
            z = sheerCp.Z - htF * sheerCp.Z;
        }

        return new Point3d(x, y, z);
    }

    public static Curve BuildInterCrv(
        Curve sheerRail,
        Curve outerChineRail,
        double bowHt,
        double bowFF,
        double sternHt,
        double sternFF,
        TopsideZBase zBase,
        ICollection<string> messages)
    {
        var sheer = ExtractFourControlPoints(sheerRail, "sheer");
        Point3d[]? outer = null;
        // The outer chine rail is read only for the OuterChine base; the XyPlane base ignores it
        // even when it is null.
        if (zBase == TopsideZBase.OuterChine)
        {
            if (outerChineRail is null || !outerChineRail.IsValid)
                throw new InvalidOperationException(
                    "Outer chine rail is required for OuterChine InterCrv.");
            outer = ExtractFourControlPoints(outerChineRail, "outer chine");
        }

        var inter = new Point3d[4];
        for (var i = 0; i < 4; i++)
        {
            // Control points 0 and 1 take the bow values and 2 and 3 the stern values, so there is
            // no blending between them beyond what the cubic curve itself does.
            var ht = i < 2 ? bowHt : sternHt;
            var ff = i < 2 ? bowFF : sternFF;
            Point3d? oc = outer is null ? null : outer[i];
            inter[i] = TweenControlPoint(sheer[i], oc, ht, ff, zBase);
        }

        var crv = Curve.CreateControlPointCurve(inter, 3);
        // Throws rather than returning null, so callers must handle the exception.
        if (crv is null || !crv.IsValid)
            throw new InvalidOperationException("BuildInterCrv failed to create a valid curve.");

        var zLabel = zBase == TopsideZBase.OuterChine ? "outer chine" : "XY plane";
        messages?.Add(
            $"InterCrv: BowHt={bowHt:G} BowFF={bowFF:G} StrHt={sternHt:G} StrFF={sternFF:G} " +
            $"(Z drop toward {zLabel}).");
        return crv;
    }

    /// <summary>
    /// Max point-to-point span of the inner and port sheer rails over 11 normalized stations.
    /// Falls back to the given value if the rails are missing or the span is not above 1.
    /// </summary>
    public static double DeckClearanceSpanMm(
        Curve innerSheer,
        Curve portSheer,
        double fallbackMm)
    {
        if (innerSheer is null || portSheer is null || !innerSheer.IsValid || !portSheer.IsValid)
            return fallbackMm;

        // The 11 samples at t = 0, 0.1 … 1.0 are taken by normalized arc length, so each station
        // pairs points at the same length fraction of each rail, not at the same X.
        const int samples = 11;
        var maxSpan = 0.0;
        for (var i = 0; i < samples; i++)
        {
            var t = i / (double)(samples - 1);
            var a = innerSheer.PointAtNormalizedLength(t);
            var b = portSheer.PointAtNormalizedLength(t);
            maxSpan = Math.Max(maxSpan, a.DistanceTo(b));
        }

        // A maximum span of 1 mm or less is treated as degenerate and replaced by the fallback.
        return maxSpan > 1.0 ? maxSpan : fallbackMm;
    }

    /// <summary>
    /// Sheer-raise span: mirrored bridgedeck width for multihulls, demihull span otherwise.
    /// </summary>
    public static double BridgedeckSpanMm(
        Curve sheerA,
        Curve sheerB,
        double bclMm,
        double fallbackMm,
        ICollection<string>? messages)
    {
        // A zero or negative BCL means there is no multihull mirror, so the span comes from the
        // distance between the two sheers instead.
        if (bclMm <= 0)
        {
            var demihull = DeckClearanceSpanMm(sheerA, sheerB, fallbackMm);
            messages?.Add(
                "Sheer raise span: no BCL on the Jsym pin — using the demihull " +
                $"sheer span {demihull:F0} mm. This under-reads the bridgedeck " +
                "camber; add \"BCL multihull <cm>\" to Jsym.");
            return demihull;
        }

        var mirrorY = bclMm * 0.5;
        var yMeanA = HullAsymmetryParams.MeanY(sheerA);
        var yMeanB = HullAsymmetryParams.MeanY(sheerB);
        // Takes whichever sheer's mean Y lies farther from the mirror line. For example, with BCL
        // 6000, mirrorY is 3000; mean Ys of 1200 and 2600 pick 1200, giving a span of 2 * 1800 =
        // 3600 mm.
        var yOuter = Math.Abs(yMeanA - mirrorY) >= Math.Abs(yMeanB - mirrorY)
            ? yMeanA
            : yMeanB;

        var spanBridge = 2.0 * Math.Abs(yOuter - mirrorY);
        // When the chosen sheer sits on the mirror line, the span collapses, so the demihull span
        // is used instead, without a message.
        if (spanBridge < 1.0)
            return DeckClearanceSpanMm(sheerA, sheerB, fallbackMm);

        messages?.Add(
            $"Sheer raise span: BCL={bclMm:F0} mm, mirror Y={mirrorY:F0}, " +
            $"outboard sheer Y={yOuter:F0} → bridgedeck span {spanBridge:F0} mm.");
        return spanBridge;
    }

    /// <summary>
    /// Raise at a given X: SheerRaiseSafety * deck camber * 2 * |y - BCL/2|, with y taken
    /// from the outer sheer at that X.
    /// </summary>
    public static double BridgedeckRaiseMm(
        Curve outerSheer, double x, double bclMm, double deckCamberPct, double tolerance)
    {
        // Missing geometry, no BCL or zero camber all mean no raise, so the result is 0.
        if (outerSheer is null || !outerSheer.IsValid || bclMm <= 0 || deckCamberPct <= 0)
            return 0.0;

        var p = PointAtX(outerSheer, x, tolerance);
        var mirrorY = bclMm * 0.5;
        var spanBridge = 2.0 * Math.Abs(p.Y - mirrorY);
        return SheerRaiseSafety * (deckCamberPct / 100.0) * spanBridge;
    }

    /// <summary>
    /// Sheer raise. Each sheer CP must clear deck_z plus SheerRaiseSafety * (DkC% / 100) * span,
    /// where deck_z and span come from the outer sheer at that X (mirrored about BCL/2), else
    /// the CP's own Z and the fallback span. A CP below that height travels along its ruling
    /// from the base rail CP; the stern CP keeps its X. A ruling within 20 deg of horizontal
    /// (or degenerate) is replaced by a straight vertical lift.
    /// </summary>
    public static Curve RaiseSheerForBridgedeck(
        Curve sheer,
        Curve baseRail,
        Curve? outerSheer,
        double bclMm,
        double deckCamberPct,
        double fallbackSpanMm,
        TopLoftType tpLoft,
        double tolerance,
        ICollection<string>? messages)
    {
        // Every skip path returns the input sheer unchanged. A null sheer is returned as null.
        if (sheer is null || !sheer.IsValid || baseRail is null || !baseRail.IsValid)
        {
            messages?.Add("Sheer raise: missing rail — skipped.");
            return sheer!;
        }

        if (deckCamberPct <= 0)
        {
            messages?.Add("Sheer raise: DkC% is zero — skipped.");
            return sheer;
        }

        // Stricter than ExtractFourControlPoints: the sheer must be degree 3 as well as have
        // exactly four points, because the raised curve is rebuilt from these control points.
        if (sheer.ToNurbsCurve() is not { Points.Count: 4 } sheerNc
            || sheerNc.Degree != 3)
        {
            messages?.Add("Sheer raise: sheer must be degree-3 with 4 CPs — skipped.");
            return sheer;
        }

        var hasBridgeGeom = bclMm > 0 && outerSheer is not null && outerSheer.IsValid;
        if (!hasBridgeGeom)
        {
            if (fallbackSpanMm < tolerance)
            {
                messages?.Add("Sheer raise: no BCL and no fallback span — skipped.");
                return sheer;
            }

            messages?.Add(
                "Sheer raise: no BCL on the Jsym pin (or no outer sheer) — using span " +
                $"{fallbackSpanMm.ToString("F0", CultureInfo.InvariantCulture)} mm " +
                "at every station and the inner sheer Z as the deck edge.");
        }

        var cps = new Point3d[4];
        for (var i = 0; i < 4; i++)
            cps[i] = sheerNc.Points[i].Location;

        Point3d[] basePts;
        try
        {
            // The base rail may use the length-based fallback points, but a missing or invalid
            // base rail turns the exception into a skip message.
            basePts = ExtractFourControlPoints(baseRail, "sheer raise base rail");
        }
        catch (InvalidOperationException e)
        {
            messages?.Add($"Sheer raise: {e.Message} — skipped.");
            return sheer;
        }

        var mirrorY = bclMm * 0.5;
        var sin20 = Math.Sin(MinRulingAngleDeg * Math.PI / 180.0);

        var moved = new Point3d[4];
        var status = new string[4];
        var anyMoved = false;

        for (var i = 0; i < 4; i++)
        {
            var sp = cps[i];
            moved[i] = sp;

            double deckZ;
            double spanBridge;
            if (hasBridgeGeom)
            {
                var pOut = PointAtX(outerSheer!, sp.X, tolerance);
                deckZ = pOut.Z;
                spanBridge = 2.0 * Math.Abs(pOut.Y - mirrorY);
            }
            else
            {
                // Without bridge geometry, the deck edge is the control point's own Z. The
                // required Z is then always above it by the full raise, so every control point
                // moves once that raise exceeds the tolerance.
                deckZ = sp.Z;
                spanBridge = fallbackSpanMm;
            }

            var requiredZ = deckZ + SheerRaiseSafety * (deckCamberPct / 100.0) * spanBridge;
            // A control point within the tolerance of the required height counts as clear and
            // stays where it is.
            if (sp.Z >= requiredZ - tolerance)
            {
                status[i] = string.Format(
                    CultureInfo.InvariantCulture,
                    "CP{0} clear (Z {1:F0} ≥ {2:F0})",
                    i,
                    sp.Z,
                    requiredZ);
                continue;
            }

            // The ruling runs from the base rail control point to the sheer control point. Zeroing
            // X on the stern point (i == 3) makes it move only in Y and Z, so its X is held.
            var dir = sp - basePts[i];
            if (i == 3) dir.X = 0.0;

            var method = "ruling";
            // Unitize fails on a zero-length vector, for example when the base and sheer points
            // coincide, so that case also falls back to a vertical lift.
            if (!dir.Unitize() || dir.Z < sin20)
            {
                dir = Vector3d.ZAxis;
                method = "vertical (flat ruling)";
            }

            // Because dir.Z is at least sin 20°, this never divides by zero. With a 100 mm
            // shortfall and dir.Z 0.5, the point moves s = 200 mm along the ruling.
            var s = (requiredZ - sp.Z) / dir.Z;
            moved[i] = sp + dir * s;
            anyMoved = true;
            status[i] = string.Format(
                CultureInfo.InvariantCulture,
                "CP{0} {1} {2:F0} mm, Z {3:F0}→{4:F0} (span {5:F0})",
                i,
                method,
                s,
                sp.Z,
                moved[i].Z,
                spanBridge);
        }

        if (!anyMoved)
        {
            messages?.Add(
                "Sheer raise: every sheer CP already clears the deck — " +
                string.Join("; ", status) + ".");
            return sheer;
        }

        var raised = Curve.CreateControlPointCurve(moved, 3);
        if (raised is null || !raised.IsValid)
        {
            messages?.Add("Sheer raise: CreateControlPointCurve failed — skipped.");
            return sheer;
        }

        // This only labels the message: Loose and Tight are reported as approximate, while
        // Straight and None are reported as exact.
        var approxLabel = tpLoft == TopLoftType.Loose || tpLoft == TopLoftType.Tight
            ? " (approximate — girth is degree 3, not ruled)"
            : " (exact — rulings preserved)";
        messages?.Add(
            string.Format(
                CultureInfo.InvariantCulture,
                "Sheer raise{0}: CPs moved up their rulings to clear the deck (DkC%={1:G}, safety={2:G}, stern X held): {3}.",
                approxLabel,
                deckCamberPct,
                SheerRaiseSafety,
                string.Join("; ", status)));
        return raised;
    }

    /// <summary>Point on the rail at a given X (curve/plane intersection, else nearer end).</summary>
    private static Point3d PointAtX(Curve rail, double x, double tolerance)
    {
        // Intersects the rail with a plane through x whose normal is the X axis and takes the
        // first hit. If the rail never reaches x, the end nearer in X is returned, so positions
        // beyond the rail take that end point's Y and Z.
        var plane = new Plane(new Point3d(x, 0, 0), Vector3d.XAxis);
        var hits = Intersection.CurvePlane(rail, plane, tolerance);
        if (hits is not null && hits.Count > 0)
            return hits[0].PointA;
        var pa = rail.PointAtStart;
        var pb = rail.PointAtEnd;
        return Math.Abs(pa.X - x) <= Math.Abs(pb.X - x) ? pa : pb;
    }

    /// <summary>
    /// consumedInterCrv only chooses the wording of the suffix.
    /// </summary>
    public static string FormatLoftStatus(TopLoftType loftType, bool consumedInterCrv) =>
        $"Topside loft: {LoftTypeLabel(loftType)}" +
        (consumedInterCrv
            ? " — InterCrv consumed."
            : " — InterCrv baked for preview only.");

    private static string LoftTypeLabel(TopLoftType loftType) =>
        loftType switch
        {
            TopLoftType.Loose => "Loose 3-rail",
            TopLoftType.Tight => "Tight 3-rail",
            TopLoftType.Straight => "Straight 3-rail",
            _ => "None (2-rail preview only)",
        };
}
