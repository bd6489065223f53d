/*
 * Builds bridging surfaces across the gaps between pairs of Brep host faces at the keel and bow,
 * and trims the bow stem pieces against profile cutters lofted from starboard to port rails. A
 * blend comes either from CreateBlendSurface, tried over continuity and direction fallbacks, or
 * from station curves spanning the two host edges. Those stations are straight lines or cubic
 * Beziers whose handles follow the hosts' outward tangents, and they are lofted or swept along the
 * edges. Closure code builds cutters from bow-extended rails and widens them. For each side it
 * either accepts a blend boundary already lying on the cutter, or grows the blend and splits it,
 * keeping pieces by centre Z. Retry loops damp the blend factor by 0.7 until the seams land near
 * the rail corners. The thread-static WaterlineStemHandles flag is read while stations are built,
 * so it must be set on the calling thread before the build.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing;

/// <summary>
/// Builds G1 / G2 blend bodies across small gaps between two Brep host faces
/// (e.g. keel-edge corners, bow stem corners), and closes the stem blends
/// against their profile cutters.
/// </summary>
public static class HullBlendBuilder
{
    /// <summary>Default station count for side-to-side bow blends.</summary>
    public const int DefaultStemBlendDivisions = 12;

    /// <summary>
    /// Thread-static flag: while <c>true</c>, bow side-to-side blends use arc-length
    /// station parameters, four times the stations and waterline-following handles.
    /// Default (false) leaves every blend unchanged.
    /// </summary>
    [ThreadStatic]
    public static bool WaterlineStemHandles;

    /// <summary>
    /// Both knee limits compare the Z component of a unit outward tangent. Below the start value,
    /// KneeBlendedTangent returns the waterline direction; at or above the full value it returns
    /// the natural tangent; between them it mixes the two with a smoothstep weight.
    /// KneeRisesIntoSheer also tests both tangents against the start value.
    /// </summary>
    private const double KneeBlendStartZ = 0.25;
    private const double KneeBlendFullZ = 0.6;
    /// <summary>
    /// The cross product of a unit face normal with Z has a length equal to the sine of the angle
    /// between them. Under this value the face is close to horizontal, its waterline direction is
    /// poorly defined, and WaterlineTangent keeps the outward tangent instead.
    /// </summary>
    private const double MinWaterlineSlope = 0.2;
    /// <summary>
    /// ClampHandle reverses a handle only when its dot product with the direction toward the other
    /// station end is below minus this value. Handles that lie roughly perpendicular to the gap
    /// therefore keep their sign.
    /// </summary>
    private const double HandleFlipDeadband = 0.25;

    /// <summary>
    /// These are extra normalized station parameters near the start of keel edges, added by
    /// StationParameters when clustering is on. Any extra within 0.012 of an existing parameter is
    /// skipped.
    /// </summary>
    private static readonly double[] ForefootStationParams = { 0.04, 0.08, 0.12, 0.16, 0.22 };

    /// <summary>
    /// Build the keel↔Garboard G1/G2 blend surface, with a fallback ladder
    /// so it can never silently return a twist-bearing blend over the
    /// corner: CreateBlendSurface first, then the side-to-side loft
    /// builder (bulge 0).
    /// </summary>
    /// <remarks>
    /// <paramref name="host0"/> / <paramref name="edge0"/> is the first rail and
    /// <paramref name="host1"/> / <paramref name="edge1"/> is the second
    /// rail. Bulged blends always use the side-to-side loft.
    /// </remarks>
    public static Brep? BuildLeadingEdgeBlend(
        Brep          host0,
        BrepEdge      edge0,
        Brep          host1,
        BrepEdge      edge1,
        double        bulge,
        int           divisions,
        double        tolerance,
        string        context,
        ICollection<string>? messages,
        out Curve?    firstStation,
        out Curve?    lastStation)
    {
        // Both outs stay null on the CreateBlendSurface path. Only the side-to-side loft reports
        // its first and last stations.
        firstStation = null;
        lastStation  = null;
        // A positive bulge never tries CreateBlendSurface at all.
        if (bulge > 0.0)
        {
            // Bulged blends (stem side-to-sides) always use the side-to-side loft
            return BuildSideToSideBlend(
                host0, edge0, null, host1, edge1, null,
                bulge, divisions, tolerance, context,
                out firstStation, out lastStation);
        }

        // Tangency is the primary continuity; TryBlendBothDirections also falls back to Position
        // and to both edge directions, and returns the first combination that builds.
        Brep? solid = TryBlendBothDirections(host0, edge0, host1, edge1,
            BlendContinuity.Tangency, context);
        // The result is accepted only when it is valid and no sampled normal on its first face
        // opposes the first sample. A null, invalid or flipped result falls through to the loft.
        if (solid != null && solid.IsValid && TwistCount(solid) == 0)
        {
            return solid;
        }
        if (messages != null)
        {
            // The message is logged both when no blend was built and when a blend was rejected for
            // being invalid or twisted.
            messages.Add(context + ": CreateBlendSurface failed — using ruled side-to-side loft.");
        }
        // A bulge of 0 makes every station a LineCurve, so the fallback surface is ruled between
        // the two edges.
        return BuildSideToSideBlend(
            host0, edge0, null, host1, edge1, null,
            0.0, divisions, tolerance, context,
            out firstStation, out lastStation);
    }

    /// <summary>
    /// Find where a sheer rail crosses Y=0 (design centreline). Returns false if both
    /// rail ends lie on the same side of the line.
    /// </summary>
    public static bool TrySplitEdgeAtCentreline(BrepEdge edge, out Interval sideA, out Interval sideB)
    {
        // When the method returns false, the outs hold the whole edge domain, or Unset for a null
        // edge, so callers never read stale intervals.
        sideA = edge?.Domain ?? Interval.Unset;
        sideB = edge?.Domain ?? Interval.Unset;
        if (edge == null)
            return false;

        double t0 = edge.Domain.T0;
        double t1 = edge.Domain.T1;
        double y0 = edge.PointAt(t0).Y;
        double y1 = edge.PointAt(t1).Y;
        // This parses as (y0 > 0) == (y1 > 0), meaning both ends lie on the same side. A point
        // exactly at Y = 0 counts as the non-positive side: with y0 = 0 and y1 = -5 both tests are
        // false and no split is reported.
        if (y0 > 0 == y1 > 0)
            return false;

        double lo = t0;
        double hi = t1;
        // This is a bisection. Sixty halvings shrink the bracket by 2^-60, down to double
        // precision. With several crossings it converges to one of them, not necessarily the
        // first.
        for (int i = 0; i < 60; i++)
        {
            double mid = 0.5 * (lo + hi);
            // The bracket end lo always stays on the start point's side of the centreline, and hi
            // on the other side.
            if (edge.PointAt(mid).Y > 0 == y0 > 0)
                lo = mid;
            else
                hi = mid;
        }

        double tCL = 0.5 * (lo + hi);
        // Both intervals start at the centreline parameter. sideA therefore runs downward (T0 >
        // T1) toward the edge start, and sideB runs upward toward the edge end.
        sideA = new Interval(tCL, t0);
        sideB = new Interval(tCL, t1);
        return true;
    }

    /// <summary>
    /// Extend a rail curve past its bow end (parameter start) by <paramref name="extendMm"/>
    /// with a smooth extension. Used when building profile-loft cutters.
    /// </summary>
    public static Curve ExtendRailAtBow(Curve railBowToStern, double extendMm)
    {
        if (railBowToStern == null)
            throw new ArgumentNullException(nameof(railBowToStern));

        // The rail is always duplicated, even when no extension is asked for, so the caller's rail
        // is never modified.
        Curve rail = railBowToStern.DuplicateCurve();
        if (extendMm <= 0.0)
            return rail;

        // Extend along the rail's own bow-end tangent (not a fixed -X).
        var ext = rail.Extend(CurveEnd.Start, extendMm, CurveExtensionStyle.Smooth);
        if (ext == null || !ext.IsValid)
            return rail;
        return ext;
    }

    /// <summary>
    /// Bow-end profile extension: a straight line drawn in the (X, Z) plane
    /// from the rail's bow end back toward the stern by <paramref name="extendMm"/>, joined
    /// onto the unchanged rail.
    /// </summary>
    private static Curve ExtendInProfile(Curve railBowToStern, double extendMm)
    {
        // The direction is the reverse of the start tangent with Y removed, so the added segment
        // stays in an X-Z plane at the bow's Y. If that direction is zero or points toward +X, -X
        // is used instead.
        Point3d bow = railBowToStern.PointAtStart;
        Vector3d backward = -railBowToStern.TangentAtStart;
        backward.Y = 0.0;
        if (!backward.Unitize() || backward.X > 0.0)
            backward = -Vector3d.XAxis;

        // Example: a bow at (100, 50, 200) with start tangent (1, 0, 0) and extendMm 30 gives far
        // = (70, 50, 200).
        Point3d far = bow + backward * extendMm;

        // The line runs from far to bow and is listed before the rail, so the joined curve starts
        // at the new far end and continues along the rail. Because the line ends exactly at the
        // rail start, a join tolerance of 1e-3 is enough.
        Curve[] joined = Curve.JoinCurves(new Curve[]
        {
            new LineCurve(far, bow),
            railBowToStern
        }, 1e-3);
        // On any join failure the input rail instance itself is returned, not a copy.
        if (joined == null || joined.Length != 1 || joined[0] == null || !joined[0].IsValid)
            return railBowToStern;
        return joined[0];
    }

    /// <summary>
    /// A profile cutter lofted between a rail and its mirror across the
    /// centreline plane.
    /// </summary>
    public static Brep? BuildProfileCutter(Curve starboardRail, Transform mirrorXZ, string name)
        => BuildProfileCutter(starboardRail, null, mirrorXZ, name);

    /// <summary>
    /// Two-rail profile cutter: lofts from the true <paramref name="starboardRail"/> to the
    /// true <paramref name="portRail"/>. Passing a null/invalid port rail falls back to
    /// mirroring the starboard rail.
    /// </summary>
    public static Brep? BuildProfileCutter(Curve starboardRail, Curve? portRail, Transform mirrorXZ, string name)
    {
        // A valid port rail is duplicated. Otherwise the starboard rail is copied and mirrored in
        // place. The starboard rail is passed to the loft as is.
        Curve port;
        if (portRail != null && portRail.IsValid)
        {
            port = portRail.DuplicateCurve();
        }
        else
        {
            port = starboardRail.DuplicateCurve();
            port.Transform(mirrorXZ);
        }
        return HullSurfaceBuilder.StraightLoft(starboardRail, port, name);
    }

    /// <summary>
    /// Bow extension distance for the profile cutters: at least the requested extension,
    /// and (unless disabled) at least half the host panel's height.
    /// </summary>
    public static double StemBowExtendMm(
        Brep hostPanel,
        double profileExtendMm,
        double tolerance,
        bool floorAtHalfPanelHeight = true)
    {
        // Panel depth is the Z height of the accurate bounding box. It stays 0 for a null or
        // invalid panel, which leaves the floor at 100 × tolerance.
        double panelDepth = 0.0;
        if (hostPanel != null && hostPanel.IsValid)
        {
            BoundingBox box = hostPanel.GetBoundingBox(accurate: true);
            if (box.IsValid)
                panelDepth = box.Max.Z - box.Min.Z;
        }

        // Example: panel height 800, requested 150, tolerance 0.01 gives floor = max(400, 1) =
        // 400, so 400 is returned. With the floor disabled, max(150, 1) = 150 is returned.
        double floor = Math.Max(panelDepth * 0.5, tolerance * 100.0);
        if (!floorAtHalfPanelHeight)
        {
            return Math.Max(profileExtendMm, tolerance * 100.0);
        }

        return Math.Max(profileExtendMm, floor);
    }

    /// <summary>
    /// Same trim with no port rail, so the cutter mirrors the starboard rail.
    /// </summary>
    public static Brep? TrimStemKeepBelowProjectedRail(
        Brep?     stemBlend,
        Curve     starboardRail,
        Transform mirrorXZ,
        double    extendMm,
        double    tolerance,
        string    label,
        ICollection<string>? messages)
        => TrimStemKeepBelowProjectedRail(stemBlend, starboardRail, null, mirrorXZ, extendMm, tolerance, label, messages);

    public static Brep? TrimStemKeepBelowProjectedRail(
        Brep?     stemBlend,
        Curve     starboardRail,
        Curve?    portRail,
        Transform mirrorXZ,
        double    extendMm,
        double    tolerance,
        string    label,
        ICollection<string>? messages)
    {
        // Invalid inputs return the blend unchanged, and that blend may itself be null.
        if (stemBlend == null || !stemBlend.IsValid || starboardRail == null || !starboardRail.IsValid)
            return stemBlend;

        // This cutter is lofted from the bow-extended rail but is not widened with ExpandCutter,
        // unlike the cutters in CloseStemWithProfileTrims.
        Curve   extended = ExtendRailAtBow(starboardRail, extendMm);
        Brep?   cutter   = BuildProfileCutter(extended, portRail, mirrorXZ, label + " cutter");
        // keepLower keeps the single piece whose bounding-box centre has the lowest Z; all other
        // pieces are dropped.
        Brep?   trimmed  = SplitKeepByCenterZ(stemBlend, cutter, keepLower: true, tolerance);

        // This is a reference comparison. SplitKeepByCenterZ hands back the subject instance only
        // when no tolerance scale produced two or more pieces.
        if (trimmed == stemBlend && messages != null)
        {
            messages.Add(label + ": top-rail trim did not cut — keeping untrimmed blend.");
        }

        return trimmed;
    }

    /// <summary>
    /// Same trim with no port rail, so the cutter mirrors the starboard rail.
    /// </summary>
    public static Brep? TrimStemKeepAboveProjectedRail(
        Brep?     stemBlend,
        Curve     starboardRail,
        Transform mirrorXZ,
        double    extendMm,
        double    tolerance,
        string    label,
        ICollection<string>? messages)
        => TrimStemKeepAboveProjectedRail(stemBlend, starboardRail, null, mirrorXZ, extendMm, tolerance, label, messages);

    public static Brep? TrimStemKeepAboveProjectedRail(
        Brep?     stemBlend,
        Curve     starboardRail,
        Curve?    portRail,
        Transform mirrorXZ,
        double    extendMm,
        double    tolerance,
        string    label,
        ICollection<string>? messages)
    {
        // Invalid inputs return the blend unchanged.
        if (stemBlend == null || !stemBlend.IsValid || starboardRail == null || !starboardRail.IsValid)
            return stemBlend;

        Curve extended = ExtendRailAtBow(starboardRail, extendMm);
        Brep? cutter   = BuildProfileCutter(extended, portRail, mirrorXZ, label + " cutter");
        // keepLower false keeps the single piece with the highest centre Z.
        Brep? trimmed  = SplitKeepByCenterZ(stemBlend, cutter, keepLower: false, tolerance);

        if (trimmed == stemBlend && messages != null)
        {
            messages.Add(label + ": bottom-rail trim did not cut — keeping untrimmed blend.");
        }

        return trimmed;
    }

    /// <summary>
    /// Close a stem blend against its top and bottom profile cutters: prefer the blend's
    /// own boundary where it already lies on a cutter, otherwise grow the blend toward the
    /// cutter and split it there, falling back to the legacy projected-rail trim.
    /// </summary>
    public static StemProfileClosure CloseStemWithProfileTrims(
        Brep     blend,
        Brep     hostPanel,
        Curve?   topRailStarboard,
        Curve?   bottomRailStarboard,
        Transform mirrorXZ,
        double   profileExtendMm,
        double   tolerance,
        string   label,
        ICollection<string>? messages,
        bool     topBoundaryPreferred    = false,
        bool     bottomBoundaryPreferred = false,
        Curve?   topRailPort     = null,
        Curve?   bottomRailPort  = null,
        bool     floorAtHalfPanelHeight  = true,
        double   surfaceGrowMm             = 0.0,
        bool     topExtendOnly              = false,
        double   boundarySlackMm           = 0.0,
        bool     growOnlyIfShort           = false)
    {
        // Stem defaults to the input, so an early return gives the untouched blend with both cut
        // flags false.
        var closure = new StemProfileClosure { Stem = blend };
        if (blend == null || !blend.IsValid)
            return closure;

        // extendMm is used both to lengthen the rails at the bow and as the grow distance when
        // surfaceGrowMm is not positive.
        double extendMm = StemBowExtendMm(hostPanel, profileExtendMm, tolerance, floorAtHalfPanelHeight);
        double actualGrow = surfaceGrowMm > 0.0 ? surfaceGrowMm : extendMm;
        var box    = blend.GetBoundingBox(accurate: true);
        double span = box.Diagonal.Length;
        // The cutter overhang is a quarter of the blend's bounding-box diagonal, with a minimum of
        // 50. A 1200 mm diagonal gives 300; a 120 mm diagonal gives 50.
        double overLen = Math.Max(span * 0.25, 50.0);

        // Each cutter is lofted from the bow-extended rails and then widened by overLen on all
        // four surface sides, so a split can reach past the blend's edges. A port rail is extended
        // and used only when valid; otherwise the starboard rail is mirrored.
        Brep? topCutter = topRailStarboard != null && topRailStarboard.IsValid
            ? ExpandCutter(BuildProfileCutter(
                ExtendRailAtBow(topRailStarboard, extendMm),
                topRailPort != null && topRailPort.IsValid ? ExtendRailAtBow(topRailPort, extendMm) : null,
                mirrorXZ, label + " top cutter"), overLen)
            : null;
        Brep? bottomCutter = bottomRailStarboard != null && bottomRailStarboard.IsValid
            ? ExpandCutter(BuildProfileCutter(
                ExtendRailAtBow(bottomRailStarboard, extendMm),
                bottomRailPort != null && bottomRailPort.IsValid ? ExtendRailAtBow(bottomRailPort, extendMm) : null,
                mirrorXZ, label + " bottom cutter"), overLen)
            : null;

        // trimmedBlend carries through every stage that follows, and each grow or split replaces
        // it.
        Brep? trimmedBlend = blend;

        // Prefer the blend's own boundary where it already lies on the top cutter.
        if (topCutter != null && topBoundaryPreferred)
        {
            Curve? shareTop = ExtractBoundaryOnCutter(trimmedBlend, topCutter, tolerance, onTolOverride: 0.0);
            if (shareTop != null && CurveReachesCentreline(shareTop, Math.Max(tolerance * 50.0, 2.0)))
            {
                closure.TopEdge = shareTop;
                closure.TopCut = true;
                topCutter = null;
            }
        }

        // Otherwise accept a boundary within the slack distance of the cutter.
        if (topCutter != null && !topExtendOnly
            && TryInheritedBoundaryWithSlack(trimmedBlend, topCutter, boundarySlackMm, tolerance,
                   label + " top", messages, out Curve? jsymTop))
        {
            closure.TopEdge = jsymTop!;
            closure.TopCut = true;
            topCutter = null;
        }
        // On the bottom, the slack boundary is tried only inside the boundary-preferred branch. On
        // the top it is tried regardless of topBoundaryPreferred.
        if (bottomCutter != null && bottomBoundaryPreferred)
        {
            Curve? shareBot = ExtractBoundaryOnCutter(trimmedBlend, bottomCutter, tolerance, onTolOverride: 0.0);
            if (shareBot != null && CurveReachesCentreline(shareBot, Math.Max(tolerance * 50.0, 2.0)))
            {
                closure.BottomEdge = shareBot;
                closure.BottomCut = true;
                bottomCutter = null;
            }
            // Otherwise accept a boundary within the slack distance of the cutter.
            else if (TryInheritedBoundaryWithSlack(trimmedBlend, bottomCutter, boundarySlackMm, tolerance,
                         label + " bottom", messages, out Curve? slackBot))
            {
                closure.BottomEdge = slackBot!;
                closure.BottomCut = true;
                bottomCutter = null;
            }
        }

        // Grow the blend toward the remaining cutters before splitting.
        if (topCutter != null)
        {
            // growOnlyIfShort: extend only when the blend does not already cross the cutter.
            if (!growOnlyIfShort || (!topExtendOnly && !TryIntersectBlendWithCutter(
                    trimmedBlend, topCutter, tolerance, out _)))
                trimmedBlend = ExtendBlendTowardCutter(
                    trimmedBlend, topCutter, tolerance, label + " (top)", messages, actualGrow);

            // A top-extend-only closure grows toward the top cutter but is not trimmed there.
            if (topExtendOnly)
                topCutter = null;
        }
        // The bottom is always grown when its cutter is still open; growOnlyIfShort is not
        // consulted here.
        if (bottomCutter != null)
        {
            trimmedBlend = ExtendBlendTowardCutter(
                trimmedBlend, bottomCutter, tolerance, label + " (bottom)", messages, actualGrow);
        }

        // The top split runs before the bottom one, and the bottom split then works on the already
        // top-trimmed blend.
        if (topCutter != null)
        {
            Brep? kept;
            Curve? seam;
            if (TrySplitAtCutter(trimmedBlend, topCutter, keepLower: true, tolerance, out kept, out seam, messages))
            {
                trimmedBlend            = kept;
                closure.TopEdge         = seam;
                closure.TopCut          = true;
            }
            else
            {
                // The crossing test only chooses the wording of the diagnostic message.
                bool crossed = TryIntersectBlendWithCutter(trimmedBlend, topCutter, tolerance, out _);
                messages?.Add(label + ": intersection top trim failed (cutter "
                    + (crossed ? "crossed but split failed" : "not reached") + ") — legacy projected-rail trim.");
                // The projected-rail trim leaves TopEdge and TopCut unset, so ClosureAnchored
                // rejects this closure whenever a top rail is checked. topRailStarboard is
                // non-null here because a top cutter was only built from a valid rail.
                trimmedBlend = TrimStemKeepBelowProjectedRail(
                    trimmedBlend, topRailStarboard, topRailPort, mirrorXZ, extendMm, tolerance, label, messages);
            }
        }

        if (bottomCutter != null)
        {
            Brep? kept;
            Curve? seam;
            // keepLower false keeps the pieces above the bottom cutter.
            if (TrySplitAtCutter(trimmedBlend, bottomCutter, keepLower: false, tolerance, out kept, out seam, messages))
            {
                trimmedBlend               = kept;
                closure.BottomEdge         = seam;
                closure.BottomCut          = true;
            }
            else
            {
                bool crossed = TryIntersectBlendWithCutter(trimmedBlend, bottomCutter, tolerance, out _);
                messages?.Add(label + ": intersection bottom trim failed (cutter "
                    + (crossed ? "crossed but split failed" : "not reached") + ") — legacy projected-rail trim.");
                // As on the top, this trim sets no BottomEdge or BottomCut.
                trimmedBlend = TrimStemKeepAboveProjectedRail(
                    trimmedBlend, bottomRailStarboard, bottomRailPort, mirrorXZ, extendMm, tolerance, label + " bottom", messages);
            }
        }

        // The closure's Stem is replaced only once all stages have run; the edges and flags were
        // set along the way.
        closure.Stem = trimmedBlend;
        return closure;
    }


    /// <summary>
    /// Takes the blend's own boundary as the seam when it lies within
    /// <paramref name="slackMm"/> of the cutter and still reaches the centreline.
    /// </summary>
    private static bool TryInheritedBoundaryWithSlack(
        Brep? blend, Brep? cutter, double slackMm, double tolerance,
        string label, ICollection<string>? messages, out Curve? edge)
    {
        edge = null;
        // A slack of zero or less turns this path off.
        if (slackMm <= 0.0 || blend == null || cutter == null)
            return false;
        // The slack is passed as the on-cutter tolerance, so each of the six samples on a naked
        // edge must lie within slackMm of the cutter.
        Curve? boundary = ExtractBoundaryOnCutter(blend, cutter, tolerance, slackMm);
        if (boundary == null || !CurveReachesCentreline(boundary, Math.Max(tolerance * 50.0, 2.0)))
            return false;
        edge = boundary;
        messages?.Add(label + ": inherited host boundary taken as the seam (within "
                      + slackMm.ToString("G") + " mm of the asymmetric profile cutter).");
        return true;
    }

    /// <summary>
    /// True when <paramref name="seam"/> runs between a profile cutter's endpoints — its
    /// two ends sit near the rail's bow corner and near the port-side corner, in either
    /// order.
    /// </summary>
    public static bool SeamAnchored(Curve seam, Curve? railStarboard, Transform mirrorXZ, double tolerance)
        => SeamAnchored(seam, railStarboard, null, mirrorXZ, tolerance);

    public static bool SeamAnchored(Curve seam, Curve? railStarboard, Curve? railPort, Transform mirrorXZ, double tolerance)
    {
        if (seam == null || !seam.IsValid || railStarboard == null || !railStarboard.IsValid)
            return false;

        // A corner is the rail's start point, its bow end. For a mirrored port corner, the
        // starboard start is mirrored.
        Point3d starCorner = railStarboard.PointAtStart;
        Point3d portCorner;
        if (railPort != null && railPort.IsValid)
        {
            portCorner = railPort.PointAtStart; // true port rail — no mirrored assumption
        }
        else
        {
            portCorner = starCorner;
            portCorner.Transform(mirrorXZ); // legacy mirror fallback
        }
        // Profile cutters stop at the bow extend distance, so the seam's ends
        // may run short of the rail corners — anchor leniently.
        double anchorTol = Math.Max(seam.GetLength() * 0.15, 25.0);

        Point3d s = seam.PointAtStart;
        Point3d e = seam.PointAtEnd;

        // The seam may run starboard-to-port or port-to-starboard. Both ends must be within
        // anchorTol of their corners.
        bool forward = s.DistanceTo(starCorner) <= anchorTol && e.DistanceTo(portCorner) <= anchorTol;
        bool backward = s.DistanceTo(portCorner) <= anchorTol && e.DistanceTo(starCorner) <= anchorTol;
        return forward || backward;
    }

    /// <summary>
    /// Builds and closes a stem blend, re-running with a damped blend factor (×0.7, up to
    /// three attempts) whenever the closure's seams do not come out anchored on the rail
    /// corners. Returns the last closure when none anchors.
    /// </summary>
    public static StemProfileClosure BuildAndCloseStemWithRetry(
        Func<double, Brep?> blendBuilder,
        Brep   hostPanel,
        Curve? topRailStarboard,
        Curve? bottomRailStarboard,
        Transform mirrorXZ,
        double profileExtendMm,
        double stemBlendF,
        double tolerance,
        string label,
        ICollection<string>? messages,
        Curve? topRailPort = null,
        Curve? bottomRailPort = null,
        bool floorAtHalfPanelHeight = true,
        double surfaceGrowMm = 0.0,
        bool topExtendOnly = false)
    {
        StemProfileClosure? closure = null;
        double actualF = stemBlendF;
        // Attempts use the factors F, 0.7F and 0.49F. The factor is damped even after a build that
        // returned nothing.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            Brep? raw = blendBuilder(actualF);
            if (raw != null && raw.IsValid)
            {
                // Boundary preference, slack and growOnlyIfShort are left at their defaults here,
                // so both sides always go through grow and split.
                StemProfileClosure c = CloseStemWithProfileTrims(
                    raw, hostPanel, topRailStarboard, bottomRailStarboard, mirrorXZ,
                    profileExtendMm, tolerance, label, messages,
                    topRailPort: topRailPort, bottomRailPort: bottomRailPort,
                    floorAtHalfPanelHeight: floorAtHalfPanelHeight,
                    surfaceGrowMm: surfaceGrowMm,
                    topExtendOnly: topExtendOnly);
                closure = c;
                // With topExtendOnly the top rail is passed as null, so only the bottom seam has
                // to anchor.
                if (ClosureAnchored(c, topExtendOnly ? null : topRailStarboard,
                        bottomRailStarboard, mirrorXZ, tolerance,
                        topExtendOnly ? null : topRailPort, bottomRailPort))
                    return c;
            }
            actualF *= 0.7;
        }
        if (messages != null)
        {
            messages.Add(label + ": seams not anchored at rail corners after damping — bow may not close cleanly.");
        }
        // The result is the last closure built from a valid blend, or an empty closure with a null
        // Stem when the builder never produced one.
        return closure ?? new StemProfileClosure();
    }

    private static bool ClosureAnchored(
        StemProfileClosure closure,
        Curve? topRailStarboard,
        Curve? bottomRailStarboard,
        Transform mirrorXZ,
        double tolerance,
        Curve? topRailPort = null,
        Curve? bottomRailPort = null)
    {
        // A null rail means that side is not checked. A closure with no valid Stem always fails.
        if (closure == null || closure.Stem == null || !closure.Stem.IsValid)
            return false;
        // Every rail given needs an anchored cut.
        if (topRailStarboard != null)
        {
            // Where TopCut is set in this file, TopEdge is set with it. SeamAnchored also returns
            // false for a null seam.
            if (!closure.TopCut || !SeamAnchored(closure.TopEdge!, topRailStarboard, topRailPort, mirrorXZ, tolerance))
                return false;
        }
        if (bottomRailStarboard != null)
        {
            if (!closure.BottomCut || !SeamAnchored(closure.BottomEdge!, bottomRailStarboard, bottomRailPort, mirrorXZ, tolerance))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Three-panel stem pair: the lower panel sweeps from the intermediate panel's
    /// outer corner down to the outer-chine arc; the upper panel sweeps from that
    /// corner up to the sheer rail. Splitting at the intermediate boundary stops
    /// the blend overshooting onto the sides and starving the outer bilge.
    /// </summary>
    public static bool TryBuildStraightStemPairClosure(
        Brep   hostUpper, BrepEdge upperCapS, Brep? hostUpperP, BrepEdge? upperCapP,
        Brep   hostLower, BrepEdge lowerCapS, Brep? hostLowerP, BrepEdge? lowerCapP,
        Curve  sheerStarboard,
        Curve  interCrvStarboard,
        Curve  outerChineStarboard,
        Transform mirrorXZ,
        double stemBlendF,
        int divTopside,
        double profileExtend,
        double tolerance,
        ICollection<string>? messages,
        out StemProfileClosure? upper,
        out StemProfileClosure? lower,
        Curve? sheerPort         = null,
        Curve? interCrvPort      = null,
        Curve? outerChinePort    = null,
        bool floorAtHalfPanelHeight = true,
        double surfaceGrowMm     = 0.0,
        bool topExtendOnly       = false,
        double boundarySlackMm   = 0.0,
        bool interCrvFromStations = false)
    {
        upper = null;
        lower = null;

        // The InterCrv curve is the seam unless it is derived from the
        // stations, in which case the blends' own boundaries are used.
        Curve? seamStb  = interCrvFromStations ? null : interCrvStarboard;
        Curve? seamPort = interCrvFromStations ? null : interCrvPort;

        // The port hosts and caps are required here even though their parameters are nullable.
        // interCrvStarboard is required even in station mode.
        if (hostUpper == null || hostUpperP == null || hostLower == null || hostLowerP == null
            || upperCapS == null || upperCapP == null || lowerCapS == null || lowerCapP == null
            || sheerStarboard == null || interCrvStarboard == null)
        {
            return false;
        }

        double stemBlend = stemBlendF;
        StemProfileClosure? fallbackUpper = null, fallbackLower = null;
        // Retry with a softer blend (×0.7) until both closures anchor.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // The lower stem is built first because its boundary can become the upper sweep's end
            // station. Each sweep falls back to the station loft, which receives no station
            // overrides.
            Brep? lowerRaw = BuildSideToSideSweep(
                hostLower, lowerCapS, null, hostLowerP, lowerCapP, null,
                stemBlend, divTopside, tolerance, "topside stem lower", messages);

            if (lowerRaw == null)
                lowerRaw = BuildSideToSideBlend(
                    hostLower, lowerCapS, null, hostLowerP, lowerCapP, null,
                    stemBlend, divTopside, tolerance, "topside stem lower",
                    null, null, out _, out _);

            // The lower blend's boundary joining the upper caps' ends becomes
            // the upper sweep's end station.
            Curve? lowerSeamToUpper = boundarySlackMm > 0.0 || interCrvFromStations
                ? EdgeJoiningCapEnds(lowerRaw, upperCapS, upperCapP, tolerance)
                : null;

            // levelHandleZ is tied to a positive slack, which spreads the upper handles evenly in
            // X and Z.
            Brep? upperRaw = BuildSideToSideSweep(
                hostUpper, upperCapS, null, hostUpperP, upperCapP, null,
                stemBlend, divTopside, tolerance, "topside stem upper",
                messages, out _, lowerSeamToUpper, levelHandleZ: boundarySlackMm > 0.0);

            if (upperRaw == null)
                upperRaw = BuildSideToSideBlend(
                    hostUpper, upperCapS, null, hostUpperP, upperCapP, null,
                    stemBlend, divTopside, tolerance, "topside stem upper",
                    null, null, out _, out _);

            if (upperRaw != null && upperRaw.IsValid && lowerRaw != null && lowerRaw.IsValid)
            {
                // The upper stem closes with the sheer on top and InterCrv below. It prefers its
                // own boundary at InterCrv, and in station mode it grows only when short of the
                // sheer cutter.
                StemProfileClosure upperCl = CloseStemWithProfileTrims(
                    upperRaw, hostUpper, sheerStarboard, seamStb, mirrorXZ, profileExtend,
                    tolerance, "Stem_Top", messages,
                    topBoundaryPreferred: false, bottomBoundaryPreferred: true,
                    topRailPort: sheerPort, bottomRailPort: seamPort,
                    floorAtHalfPanelHeight: floorAtHalfPanelHeight,
                    surfaceGrowMm: surfaceGrowMm,
                    topExtendOnly: topExtendOnly,
                    boundarySlackMm: boundarySlackMm,
                    growOnlyIfShort: interCrvFromStations);

                // The lower stem closes with InterCrv on top and the outer chine below, preferring
                // its own boundary on both sides. It is never top-extend-only.
                StemProfileClosure lowerCl = CloseStemWithProfileTrims(
                    lowerRaw, hostLower, seamStb, outerChineStarboard, mirrorXZ, profileExtend,
                    tolerance, "Stem_Mid", messages,
                    topBoundaryPreferred: true, bottomBoundaryPreferred: true,
                    topRailPort: seamPort, bottomRailPort: outerChinePort,
                    floorAtHalfPanelHeight: floorAtHalfPanelHeight,
                    surfaceGrowMm: surfaceGrowMm,
                    boundarySlackMm: boundarySlackMm);

                // Keep a fallback pair in case no attempt anchors: the latest
                // attempt, or the first one when a boundary slack is set.
                if (!(boundarySlackMm > 0.0 && fallbackUpper != null))
                {
                    fallbackUpper = upperCl;
                    fallbackLower = lowerCl;
                }

                // Both stems must anchor in the same attempt. With topExtendOnly the sheer is not
                // checked on the upper stem.
                if (ClosureAnchored(upperCl, topExtendOnly ? null : sheerStarboard, seamStb,
                        mirrorXZ, tolerance,
                        topExtendOnly ? null : sheerPort, seamPort)
                    && ClosureAnchored(lowerCl, seamStb, outerChineStarboard,
                        mirrorXZ, tolerance, seamPort, outerChinePort))
                {
                    upper = upperCl;
                    lower = lowerCl;
                    break;
                }
            }

            // The factor is damped after every attempt, including one where a raw blend was
            // missing.
            stemBlend *= 0.7;
        }

        if (upper == null)
        {
            messages?.Add("Stem_Top/Stem_Mid: seams not anchored at rail corners after damping — bow may not close cleanly."
                          + (boundarySlackMm > 0.0 ? " Jsym: kept the full StmBF=" + stemBlendF.ToString("G") + " attempt." : ""));
            upper = fallbackUpper;
            lower = fallbackLower;
        }

        // Returns true whenever both stems are valid, even when they come from the unanchored
        // fallback.
        return upper != null && upper.Stem != null && upper.Stem.IsValid
            && lower != null && lower.Stem != null && lower.Stem.IsValid;
    }

    /// <summary>
    /// Extend the blend's largest face at the iso edge nearest the cutter so the
    /// following split reaches across it. The extension is at least 10 mm and at least
    /// 1.5 × the gap to the cutter. Returns the input unchanged when the extension fails.
    /// </summary>
    public static Brep? ExtendBlendTowardCutter(
        Brep? blend, Brep cutter, double tolerance, string label,
        ICollection<string>? messages, double growOverrideMm = 0.0)
    {
        if (blend == null || !blend.IsValid || cutter == null || !cutter.IsValid)
            return blend;

        // Only the face with the largest bounding-box diagonal is extended. Other faces are joined
        // back afterwards.
        BrepFace? face = LargestFace(blend);
        NurbsSurface? srf = face?.UnderlyingSurface()?.ToNurbsSurface();
        if (srf == null || !srf.IsValid)
            return blend;

        // The side chosen is the one whose mid-edge point is closest to the cutter, and gapMm is
        // that distance.
        IsoStatus iso = IsoNearestToCutter(srf, cutter, out double gapMm);
        double bboxDiag = blend.GetBoundingBox(accurate: true).Diagonal.Length;
        // Example without an override: gap 40 and diagonal 600 give max(60, 60) = 60. With an
        // override of 200 and gap 40, the result is 200. Gap 2 and diagonal 50 give 5, which is
        // raised to the 10 mm minimum.
        double growMm = growOverrideMm > 0.0
            ? Math.Max(growOverrideMm, gapMm * 1.5)
            : Math.Max(gapMm * 1.5, bboxDiag * 0.10);
        if (growMm < 10.0)
            growMm = 10.0;

        // face is non-null here because srf was taken from it.
        Brep? extended = ExtendFaceAtIso(blend, face!, iso, growMm, tolerance);
        if (extended == null || !extended.IsValid)
        {
            messages?.Add(label + ": blend extension at " + iso + " iso failed — trimming as-is.");
            return blend;
        }
        return extended;
    }

    /// <summary>
    /// Sample-tolerant intersection test (unlike <see cref="Brep.Split(Brep, double)"/>):
    /// returns the seam curve only when the joined intersection reaches the centreline —
    /// proof it is a genuine cut. Out: longest curve.
    /// </summary>
    public static bool TryIntersectBlendWithCutter(
        Brep? blend, Brep cutter, double tolerance, out Curve? seam)
    {
        seam = null;
        if (blend == null || !blend.IsValid || cutter == null || !cutter.IsValid)
            return false;

        // The intersection tolerance has a floor of 0.001 even when the model tolerance is
        // smaller.
        double tol = Math.Max(tolerance, 0.001);
        if (!Intersection.BrepBrep(blend, cutter, tol, out Curve[]? xcurves, out _) || xcurves == null || xcurves.Length == 0)
            return false;

        var segments = new List<Curve>();
        foreach (Curve c in xcurves)
        {
            // Fragments no longer than the tolerance are dropped before joining.
            if (c != null && c.IsValid && c.GetLength() > tol)
                segments.Add(c);
        }
        if (segments.Count == 0)
            return false;

        // BrepBrep may fragment the cut; take the joined chain — it must
        // still reach the centreline to prove a genuine cut.
        Curve[]? joined = Curve.JoinCurves(segments, Math.Max(tol * 50, 2.0));
        // When the join gives nothing, the raw segments are ranked instead.
        IEnumerable<Curve> candidates = joined is { Length: > 0 } ? joined : segments;
        Curve? best = null;
        double bestLen = 0.0;
        foreach (Curve c in candidates)
        {
            if (c == null || !c.IsValid)
                continue;
            double len = c.GetLength();
            if (len > bestLen)
            {
                bestLen = len;
                best = c;
            }
        }
        // Only the longest chain is tested, and it must span the centreline for the cut to count.
        if (best == null || !CurveReachesCentreline(best, Math.Max(tol * 50.0, 2.0)))
            return false;

        seam = best;
        return true;
    }

    private static bool CurveReachesCentreline(Curve c, double slackMm)
    {
        // Seventeen points equally spaced by arc length are sampled. The test passes when minY ≤
        // slack and maxY ≥ -slack. With slack 2, a curve at Y 3..400 fails, one at -1..300 passes,
        // and one at -10..-5 fails.
        const int N = 16;
        double minY = double.MaxValue, maxY = double.MinValue;
        for (int i = 0; i <= N; i++)
        {
            double y = c.PointAtNormalizedLength(i / (double)N).Y;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }
        return minY <= slackMm && maxY >= -slackMm;
    }

    /// <summary>
    /// Split a stem blend at a cutter and keep the pieces on the requested side (by the
    /// Z of each piece's centre against the cutter's closest point). A whole-Brep split
    /// is tried first at growing tolerances, then a split along the intersection curves.
    /// Returns false with <paramref name="kept"/> = the subject when no split produced a
    /// kept side with a seam on the cutter.
    /// </summary>
    private static bool TrySplitAtCutter(
        Brep? subject, Brep cutter, bool keepLower, double tolerance,
        out Brep? kept, out Curve? seam, ICollection<string>? diagnostics = null)
    {
        // kept starts as the subject, so any false return leaves the caller holding the unsplit
        // Brep.
        kept = subject;
        seam = null;
        if (subject == null || cutter == null || !subject.IsValid || !cutter.IsValid)
            return false;

        // Whole-Brep splits are tried at 1, 10 and 100 times the tolerance, and the first scale
        // that gives two or more pieces is classified.
        foreach (double scale in new[] { 1.0, 10.0, 100.0 })
        {
            Brep[]? pieces = subject.Split(cutter, tolerance * scale);
            if (pieces == null || pieces.Length < 2)
                continue;

            var onSide = new List<Brep>();
            foreach (Brep piece in pieces)
            {
                if (piece == null || !piece.IsValid)
                    continue;
                Point3d centre = piece.GetBoundingBox(accurate: true).Center;
                Point3d cp = cutter.ClosestPoint(centre);
                if (!cp.IsValid)
                    continue;
                // A centre at exactly the cutter's Z counts as below, so ties go to the lower
                // side.
                bool below = centre.Z <= cp.Z;
                if (keepLower == below)
                    onSide.Add(piece);
            }
            if (onSide.Count == 0)
                continue;

            // Several on-side pieces are joined. If the join fails, JoinGroup keeps only the
            // largest.
            Brep? side = onSide.Count == 1 ? onSide[0] : JoinGroup(onSide, tolerance);
            if (side == null || !side.IsValid)
                continue;

            Curve? cut = ExtractBoundaryOnCutter(side, cutter, tolerance);
            // The seam is a naked edge of the kept side lying on the cutter. Otherwise the longest
            // centreline-reaching intersection of that side with the cutter is used.
            if (cut != null || TryIntersectBlendWithCutter(side, cutter, tolerance, out cut))
            {
                kept = side;
                seam = cut;
                return true;
            }
            diagnostics?.Add("split ×" + scale.ToString("G") + ": " + onSide.Count
                             + " on-side piece(s) but no cutter seam");
        }

        // Second stage: the subject is split along its own intersection curves with the cutter.
        double tol = Math.Max(tolerance, 0.001);
        if (!Intersection.BrepBrep(subject, cutter, tol, out Curve[]? xcurves, out _) || xcurves == null || xcurves.Length == 0)
        {
            diagnostics?.Add("face-split: no intersection curves at tol " + tol.ToString("G"));
            return false;
        }

        var splitPieces = new List<Brep>();
        int splitFaces = 0;
        // splitFaces is recorded only for the diagnostic message.
        foreach (double scale in new[] { 1.0, 10.0, 100.0 })
        {
            Brep[]? split = null;
            try
            {
                split = subject.Split(xcurves, tol * scale);
            }
            catch
            {
            }
            if (split != null && split.Length >= 2)
            {
                splitPieces.AddRange(split);
                splitFaces = subject.Faces.Count;
                break;
            }
        }

        // When no whole-Brep curve split works, each face is split on its own. Faces that do not
        // split are kept whole and still go through classification.
        if (splitPieces.Count == 0)
        {
            foreach (BrepFace face in subject.Faces)
            {
                Brep? split = null;
                try
                {
                    split = face.Split(xcurves, tol * 10.0);
                }
                catch
                {
                }
                if (split == null || split.Faces.Count <= 1)
                {
                    splitPieces.Add(face.DuplicateFace(duplicateMeshes: false));
                }
                else
                {
                    splitFaces++;
                    foreach (BrepFace part in split.Faces)
                        splitPieces.Add(part.DuplicateFace(duplicateMeshes: false));
                }
            }
        }

        var above = new List<Brep>();
        var belowPieces = new List<Brep>();
        foreach (Brep piece in splitPieces)
        {
            if (piece == null || !piece.IsValid)
                continue;
            Point3d centre = piece.GetBoundingBox(accurate: true).Center;
            Point3d cp = cutter.ClosestPoint(centre);
            // Here a strict > decides "above", so ties are again classed below.
            if (cp.IsValid)
                (centre.Z > cp.Z ? above : belowPieces).Add(piece);
        }

        if (above.Count > 0 && belowPieces.Count > 0)
        {
            // In this stage the kept side must have a naked boundary on the cutter; there is no
            // intersection fallback.
            Brep? side = JoinGroup(keepLower ? belowPieces : above, tolerance);
            if (side != null && side.IsValid)
            {
                Curve? cut = ExtractBoundaryOnCutter(side, cutter, tolerance);
                if (cut != null)
                {
                    kept = side;
                    seam = cut;
                    return true;
                }
                diagnostics?.Add("face-split: kept side has no boundary on the cutter");
            }
        }
        else if (diagnostics != null)
        {
            // Neither side received a piece, or the join failed. The first intersection curve and
            // the piece counts are reported.
            Curve first = xcurves[0];
            diagnostics.Add("face-split: " + xcurves.Length + " x-curve(s) (first "
                + first.GetLength().ToString("F1") + " mm " + FormatPt(first.PointAtStart)
                + " → " + FormatPt(first.PointAtEnd) + "), " + splitFaces
                + " face(s) split, pieces above/below = " + above.Count + "/" + belowPieces.Count);
        }
        return false;
    }

    /// <summary>
    /// Join the naked edges of <paramref name="piece"/> that lie on the cutter (every
    /// sample within the on-cutter tolerance) and return the longest resulting chain.
    /// </summary>
    private static Curve? ExtractBoundaryOnCutter(Brep piece, Brep cutter, double tolerance, double onTolOverride = 0.0)
    {
        // The default on-cutter distance is max(20 × tolerance, 1), so a tolerance of 0.01 gives 1
        // mm.
        double on = onTolOverride > 0.0 ? onTolOverride : Math.Max(tolerance * 20.0, 1.0);

        var raw = new List<Curve>();
        foreach (BrepEdge edge in piece.Edges)
        {
            if (edge.Valence != EdgeAdjacency.Naked)
                continue; // outline edges only, never an inner join

            bool onCutter = true;
            // Six samples at 0, 0.2, …, 1 of the edge length must all lie within the distance; a
            // single miss rejects the edge.
            for (int i = 0; i <= 5; i++)
            {
                Point3d p  = edge.PointAtNormalizedLength(i / 5.0);
                Point3d cp = cutter.ClosestPoint(p);
                if (!cp.IsValid || p.DistanceTo(cp) > on)
                {
                    onCutter = false;
                    break;
                }
            }
            if (onCutter)
                raw.Add(edge.DuplicateCurve());
        }

        if (raw.Count == 0)
            return null;

        // Edges may be split at surface seams — join them into one cut.
        Curve[]? joined = Curve.JoinCurves(raw, Math.Max(tolerance * 50.0, 2.0));
        if (joined != null && joined.Length > 0)
        {
            Curve? bestJoined = null;
            double bestJoinedLen = 0.0;
            foreach (Curve c in joined)
            {
                if (c == null || !c.IsValid)
                    continue;
                double len = c.GetLength();
                if (len > bestJoinedLen)
                {
                    bestJoinedLen = len;
                    bestJoined = c;
                }
            }
            return bestJoined;
        }

        // Only reached when JoinCurves returns null or an empty array. The longest single edge is
        // returned.
        Curve? best = null;
        double bestLen = 0.0;
        foreach (Curve c in raw)
        {
            if (c == null || !c.IsValid)
                continue;
            double len = c.GetLength();
            if (len > bestLen)
            {
                bestLen = len;
                best = c;
            }
        }
        return best;
    }

    private static string FormatPt(Point3d p)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "({0:F1},{1:F1},{2:F1})", p.X, p.Y, p.Z);

    /// <summary>
    /// Faces are ranked by bounding-box diagonal, not by area. The result is null when no face has
    /// a valid box.
    /// </summary>
    private static BrepFace? LargestFace(Brep brep)
    {
        BrepFace? best = null;
        double bestDiag = -1.0;
        foreach (BrepFace f in brep.Faces)
        {
            if (f == null)
                continue;
            BoundingBox bb = f.GetBoundingBox(accurate: true);
            if (!bb.IsValid)
                continue;
            double d = bb.Diagonal.Length;
            if (d > bestDiag)
            {
                bestDiag = d;
                best = f;
            }
        }
        return best;
    }

    /// <summary>
    /// Grow the stem's highest naked edge straight up by <paramref name="growMm"/> and
    /// join the extrusion on. Returns the input unchanged when anything fails.
    /// </summary>
    public static Brep? GrowTopLinear(Brep stem, double growMm, double tolerance)
    {
        // A growth at or below the tolerance is treated as no growth.
        if (stem == null || !stem.IsValid || growMm <= tolerance)
            return stem;

        BrepEdge? topEdge = null;
        double topZ = double.MinValue;
        // The top edge is the naked edge whose midpoint is highest.
        foreach (BrepEdge edge in stem.Edges)
        {
            if (edge.Valence != EdgeAdjacency.Naked)
                continue;
            double midZ = edge.PointAtNormalizedLength(0.5).Z;
            if (midZ > topZ)
            {
                topZ    = midZ;
                topEdge = edge;
            }
        }

        Curve? bndCurve = topEdge?.DuplicateCurve();
        if (bndCurve == null || !bndCurve.IsValid)
            return stem;

        // The extrusion runs straight up in +Z from that edge.
        Brep? extrusion = Surface.CreateExtrusion(bndCurve, new Vector3d(0.0, 0.0, growMm))?.ToBrep();
        if (extrusion == null || !extrusion.IsValid)
            return stem;

        // A duplicate of the stem is joined so the input Brep is never consumed. Anything other
        // than exactly one valid result returns the stem.
        Brep[]? joined = Brep.JoinBreps(new[] { stem.DuplicateBrep(), extrusion }, Math.Max(tolerance, 0.01));
        if (joined == null || joined.Length != 1 || joined[0] == null || !joined[0].IsValid)
            return stem;
        // Merge the coplanar faces left by the join.
        joined[0].MergeCoplanarFaces(Math.Max(tolerance, 0.01));
        return joined[0];
    }

    private static IsoStatus IsoNearestToCutter(Surface srf, Brep cutter, out double gapMm)
    {
        Interval du = srf.Domain(0);
        Interval dv = srf.Domain(1);
        // The West and East sides are the minimum and maximum u; the South and North sides are the
        // minimum and maximum v.
        double uMid = du.Mid, vMid = dv.Mid;

        // Sample the mid-point of each side of the surface and take the side
        // that lies closest to the cutter.
        (IsoStatus Iso, Point3d P)[] candidates =
        {
            (IsoStatus.West, srf.PointAt(du.T0, vMid)),
            (IsoStatus.East, srf.PointAt(du.T1, vMid)),
            (IsoStatus.South, srf.PointAt(uMid, dv.T0)),
            (IsoStatus.North, srf.PointAt(uMid, dv.T1)),
        };

        IsoStatus best = IsoStatus.West;
        gapMm = double.MaxValue;
        foreach ((IsoStatus iso, Point3d p) in candidates)
        {
            Point3d cp = cutter.ClosestPoint(p);
            if (!cp.IsValid)
                continue;
            double d = p.DistanceTo(cp);
            if (d < gapMm)
            {
                gapMm = d;
                best = iso;
            }
        }
        // When no closest point is valid, the gap is reported as 0 with West as the side.
        // ExtendBlendTowardCutter then grows by its minimum or override.
        if (gapMm == double.MaxValue)
            gapMm = 0.0;
        return best;
    }

    private static Brep? ExtendFaceAtIso(
        Brep brep, BrepFace face, IsoStatus iso, double extendMm, double tolerance)
    {
        NurbsSurface? baseSrf = face.UnderlyingSurface()?.ToNurbsSurface();
        if (baseSrf == null || !baseSrf.IsValid)
            return null;

        // The smooth extension is tried first and the non-smooth one second.
        Surface? extended = baseSrf.Extend(iso, extendMm, true);
        if (extended == null || !extended.IsValid)
            extended = baseSrf.Extend(iso, extendMm, false);
        if (extended == null || !extended.IsValid)
            return null;

        // The Brep is built from the whole extended underlying surface, so any trims the face had
        // are not carried over.
        Brep? extendedBrep = Brep.CreateFromSurface(extended);
        if (extendedBrep == null || !extendedBrep.IsValid)
            return null;

        // Single-face blend: the extended brep IS the result.
        if (brep.Faces.Count == 1)
            return extendedBrep;

        // The remaining faces are duplicated one by one and joined with the extension. If that
        // join fails, only the extension comes back and the other faces are dropped.
        var pieces = new List<Brep> { extendedBrep };
        int idx = face.FaceIndex;
        for (int i = 0; i < brep.Faces.Count; i++)
        {
            if (i == idx)
                continue;
            Brep? other = brep.Faces[i].DuplicateFace(duplicateMeshes: false);
            if (other != null && other.IsValid)
                pieces.Add(other);
        }

        Brep[]? joined = Brep.JoinBreps(pieces, tolerance);
        if (joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid)
            return joined[0];

        // Joining failed — accept the bare extension.
        return extendedBrep;
    }

    /// <summary>
    /// Split a panel at the InterCrv profile cutter into the pieces above and below it.
    /// Returns false with <paramref name="upper"/> = the subject when the cutter does not
    /// divide the panel.
    /// </summary>
    public static bool TrySplitAtInterCrvProfile(
        Brep subject,
        Curve interCrvStarboard,
        Transform mirrorXZ,
        double extendMm,
        double tolerance,
        out Brep? upper,
        out Brep? lower,
        string subjectLabel,
        ICollection<string>? messages,
        Curve? interCrvPort = null)
    {
        // On failure upper stays the subject and lower stays null.
        upper = subject;
        lower = null;
        if (subject == null || !subject.IsValid || interCrvStarboard == null || !interCrvStarboard.IsValid)
            return false;

        Curve extended = ExtendRailAtBow(interCrvStarboard, extendMm);
        Curve? extendedPort = interCrvPort != null && interCrvPort.IsValid ? ExtendRailAtBow(interCrvPort, extendMm) : null;
        Brep? cutter = BuildProfileCutter(extended, extendedPort, mirrorXZ, "InterCrv profile cutter");
        double overLen = Math.Max(subject.GetBoundingBox(accurate: true).Diagonal.Length * 0.15, 50.0);
        // The overhang is 15 % of the subject's diagonal, with a minimum of 50 mm.
        cutter = ExpandCutter(cutter, overLen);

        // Eleven scales run from 1 to 2500 times the tolerance. For example, a tolerance of 0.01
        // spans 0.01 to 25 mm.
        foreach (double scale in new[] { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0, 250.0, 500.0, 1000.0, 2500.0 })
        {
            Brep[]? pieces = subject.Split(cutter, tolerance * scale);
            if (pieces == null || pieces.Length < 2)
                continue;

            var above = new List<Brep>();
            var below = new List<Brep>();
            foreach (Brep piece in pieces)
            {
                if (piece == null || !piece.IsValid)
                    continue;
                Point3d centre = piece.GetBoundingBox(accurate: true).Center;
                Point3d cp = cutter!.ClosestPoint(centre);
                if (cp.IsValid)
                    (centre.Z > cp.Z ? above : below).Add(piece);
            }
            if (above.Count == 0 || below.Count == 0)
                continue;

            Brep? up = JoinGroup(above, tolerance);
            Brep? low = JoinGroup(below, tolerance);
            // The reference check rejects a case where both groups resolve to the same Brep.
            if (up != null && low != null && up != low)
            {
                upper = up;
                lower = low;
                return true;
            }
        }

        double tol = Math.Max(tolerance, 0.001);
        // This fallback splits face by face along the intersection curves. Unsplit faces are kept
        // whole and classified with the rest.
        if (Intersection.BrepBrep(subject, cutter, tol, out Curve[]? xcurves, out _) && xcurves != null && xcurves.Length != 0)
        {
            var pieces = new List<Brep>();
            foreach (BrepFace face in subject.Faces)
            {
                Brep? split = null;
                try
                {
                    split = face.Split(xcurves, tol);
                }
                catch
                {
                }
                if (split == null || split.Faces.Count <= 1)
                {
                    pieces.Add(face.DuplicateFace(duplicateMeshes: false));
                }
                else
                {
                    foreach (BrepFace part in split.Faces)
                        pieces.Add(part.DuplicateFace(duplicateMeshes: false));
                }
            }

            var above = new List<Brep>();
            var below = new List<Brep>();
            foreach (Brep piece in pieces)
            {
                if (piece == null || !piece.IsValid)
                    continue;
                Point3d centre = piece.GetBoundingBox(accurate: true).Center;
                Point3d cp = cutter!.ClosestPoint(centre);
                if (cp.IsValid)
                    (centre.Z > cp.Z ? above : below).Add(piece);
            }
            if (above.Count > 0 && below.Count > 0)
            {
                Brep? up = JoinGroup(above, tolerance);
                Brep? low = JoinGroup(below, tolerance);
                if (up != null && low != null)
                {
                    upper = up;
                    lower = low;
                    return true;
                }
            }
        }

        messages?.Add(subjectLabel + " InterCrv split: cutter did not divide — keeping single panel.");
        return false;
    }

    /// <summary>
    /// Split a panel at the horizontal plane Z = <paramref name="zMm"/>: first along the
    /// plane's section curves, then by a cutter split classified by Z.
    /// </summary>
    public static bool TrySplitAtHorizontalPlane(
        Brep subject,
        double zMm,
        double tolerance,
        out Brep? upper,
        out Brep? lower,
        string subjectLabel,
        ICollection<string>? messages)
    {
        upper = subject;
        lower = null;
        if (subject == null || !subject.IsValid)
            return false;

        // The plane cutter is built and widened first, but only the second stage uses it.
        Brep? cutter = BuildHorizontalPlaneCutter(subject, zMm);
        if (cutter == null || !cutter.IsValid)
            return false;

        double overLen = Math.Max(subject.GetBoundingBox(accurate: true).Diagonal.Length * 0.15, 50.0);
        cutter = ExpandCutter(cutter, overLen);

        // The section-curve split runs first and must also pass the edge-tolerance check.
        if (TrySplitAtSectionCurves(subject, zMm, tolerance, out Brep? sectionUpper, out Brep? sectionLower))
        {
            upper = sectionUpper;
            lower = sectionLower;
            return true;
        }

        if (TryClassifySplitByCutterZ(subject, cutter!, tolerance, out Brep? cutUpper, out Brep? cutLower))
        {
            upper = cutUpper;
            lower = cutLower;
            return true;
        }

        messages?.Add(subjectLabel + " horizontal split at Z = " + zMm.ToString("F1") + " mm did not divide the surface.");
        return false;
    }

    private static Brep? BuildHorizontalPlaneCutter(Brep subject, double zMm)
    {
        BoundingBox box = subject.GetBoundingBox(accurate: true);
        if (!box.IsValid)
            return null;

        // The plane is centred on the world Z axis at height zMm, not on the subject. Its
        // half-size is 0.75 × max(diagonal, 5000), so a 2000 mm diagonal gives a 7500 mm square.
        double half = Math.Max(box.Diagonal.Length, 5000.0) * 0.75;
        Plane plane = Plane.WorldXY;
        plane.OriginZ = zMm;
        return Brep.CreateFromSurface(new PlaneSurface(plane, new Interval(-half, half), new Interval(-half, half)));
    }

    private static bool TrySplitAtSectionCurves(Brep subject, double zMm, double tolerance, out Brep? upper, out Brep? lower)
    {
        upper = null;
        lower = null;

        Plane plane = Plane.WorldXY;
        plane.OriginZ = zMm;
        double tol = Math.Max(tolerance, 0.001);

        Curve[]? sections;
        try
        {
            // Exceptions or empty sections make the section method fail, and the cutter path is
            // tried next.
            if (!Intersection.BrepPlane(subject, plane, tol, out sections, out _) || sections == null || sections.Length == 0)
                return false;
        }
        catch (Exception)
        {
            return false;
        }

        var above = new List<Brep>();
        var below = new List<Brep>();
        // Every face must split into two or more parts, or the whole attempt fails. This is
        // stricter than the cutter paths, which keep unsplit faces.
        foreach (BrepFace face in subject.Faces)
        {
            Brep? split;
            try
            {
                split = face.Split(sections, tol);
            }
            catch (Exception)
            {
                return false;
            }
            if (split == null || split.Faces.Count <= 1)
                return false;

            foreach (BrepFace part in split.Faces)
            {
                Brep? piece = part.DuplicateFace(duplicateMeshes: false);
                if (piece == null || !piece.IsValid)
                    return false;
                (piece.GetBoundingBox(accurate: true).Center.Z > zMm ? above : below).Add(piece);
            }
        }

        if (above.Count == 0 || below.Count == 0)
            return false;

        Brep? up = JoinGroup(above, tolerance);
        Brep? low = JoinGroup(below, tolerance);
        if (up == null || low == null || up == low)
            return false;
        // Pieces with edges looser than the allowed tolerance are rejected.
        if (!PiecesFitTheSurface(new[] { up, low }, tolerance))
            return false;

        upper = up;
        lower = low;
        return true;
    }

    private static bool PiecesFitTheSurface(Brep[] pieces, double tolerance)
    {
        // The allowed edge tolerance is max(10 × tolerance, 1), so a tolerance of 0.01 gives 1 mm.
        // Null pieces are skipped.
        double maxEdgeTol = Math.Max(tolerance * 10.0, 1.0);
        foreach (Brep piece in pieces)
        {
            if (piece == null)
                continue;
            foreach (BrepEdge edge in piece.Edges)
            {
                if (edge.Tolerance > maxEdgeTol)
                    return false;
            }
        }
        return true;
    }

    private static bool TryClassifySplitByCutterZ(Brep subject, Brep cutter, double tolerance, out Brep? upper, out Brep? lower)
    {
        upper = null;
        lower = null;

        foreach (double scale in new[] { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0, 250.0, 500.0, 1000.0, 2500.0 })
        {
            Brep[]? pieces = subject.Split(cutter, tolerance * scale);
            // A split whose pieces carry loose edges moves on to the next, larger scale.
            if (pieces == null || pieces.Length < 2 || !PiecesFitTheSurface(pieces, tolerance))
                continue;

            var above = new List<Brep>();
            var below = new List<Brep>();
            foreach (Brep piece in pieces)
            {
                if (piece == null || !piece.IsValid)
                    continue;
                Point3d centre = piece.GetBoundingBox(accurate: true).Center;
                Point3d cp = cutter.ClosestPoint(centre);
                if (cp.IsValid)
                    (centre.Z > cp.Z ? above : below).Add(piece);
            }
            if (above.Count == 0 || below.Count == 0)
                continue;

            Brep? up = JoinGroup(above, tolerance);
            Brep? low = JoinGroup(below, tolerance);
            if (up != null && low != null && up != low)
            {
                upper = up;
                lower = low;
                return true;
            }
        }

        double tol = Math.Max(tolerance, 0.001);
        // The face-by-face fallback does not run the edge-tolerance check.
        if (Intersection.BrepBrep(subject, cutter, tol, out Curve[]? xcurves, out _) && xcurves != null && xcurves.Length != 0)
        {
            var pieces = new List<Brep>();
            foreach (BrepFace face in subject.Faces)
            {
                Brep? split = null;
                try
                {
                    split = face.Split(xcurves, tol);
                }
                catch
                {
                }
                if (split == null || split.Faces.Count <= 1)
                {
                    pieces.Add(face.DuplicateFace(duplicateMeshes: false));
                }
                else
                {
                    foreach (BrepFace part in split.Faces)
                        pieces.Add(part.DuplicateFace(duplicateMeshes: false));
                }
            }

            var above = new List<Brep>();
            var below = new List<Brep>();
            foreach (Brep piece in pieces)
            {
                if (piece == null || !piece.IsValid)
                    continue;
                Point3d centre = piece.GetBoundingBox(accurate: true).Center;
                Point3d cp = cutter.ClosestPoint(centre);
                if (cp.IsValid)
                    (centre.Z > cp.Z ? above : below).Add(piece);
            }
            if (above.Count > 0 && below.Count > 0)
            {
                Brep? up = JoinGroup(above, tolerance);
                Brep? low = JoinGroup(below, tolerance);
                if (up != null && low != null)
                {
                    upper = up;
                    lower = low;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Enlarge a cutter by extending its largest face on all four sides.
    /// Returns the input unchanged when the extension fails.
    /// </summary>
    private static Brep? ExpandCutter(Brep? cutter, double extendMm)
    {
        if (cutter == null || !cutter.IsValid || extendMm <= 0.0)
            return cutter;

        // Only the largest face is grown, so a multi-face cutter comes back as one untrimmed
        // surface.
        NurbsSurface? srf = LargestFace(cutter)?.UnderlyingSurface()?.ToNurbsSurface();
        if (srf == null || !srf.IsValid)
            return cutter;

        Surface grown = srf;
        // The sides are extended in turn on the growing surface. A side that fails both smooth and
        // non-smooth extension is left as it was.
        foreach (IsoStatus side in new[] { IsoStatus.West, IsoStatus.East, IsoStatus.South, IsoStatus.North })
        {
            Surface? next = grown.Extend(side, extendMm, true);
            if (next == null || !next.IsValid)
                next = grown.Extend(side, extendMm, false);
            if (next != null && next.IsValid)
                grown = next;
        }

        Brep? expanded = Brep.CreateFromSurface(grown);
        if (expanded == null || !expanded.IsValid)
            return cutter;
        return expanded;
    }

    private static Brep? JoinGroup(List<Brep> pieces, double tolerance)
    {
        if (pieces == null || pieces.Count == 0)
            return null;
        // A single piece is returned as the same instance, which matters for the reference
        // comparisons made by callers.
        if (pieces.Count == 1)
            return pieces[0];

        // The join tolerance has a floor of 0.01.
        Brep[]? joined = Brep.JoinBreps(pieces, Math.Max(tolerance, 0.01));
        if (joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid)
            return joined[0];

        // Joining failed — keep the largest piece.
        Brep? best = null;
        double bestDiag = -1.0;
        foreach (Brep piece in pieces)
        {
            double d = piece.GetBoundingBox(accurate: true).Diagonal.Length;
            if (d > bestDiag)
            {
                bestDiag = d;
                best = piece;
            }
        }
        return best;
    }

    /// <summary>
    /// Straight loft between the topside stem's bottom naked edge (at the outer chine)
    /// and the bottom stem's top naked edge (at the inner chine).
    /// </summary>
    public static Brep? BuildChineBowLoft(
        Brep topsideStemTrimmed,
        Brep bottomStemTrimmed,
        Curve outerChineStarboard,
        Curve innerChineStarboard,
        double tolerance,
        ICollection<string>? messages)
    {
        if (topsideStemTrimmed == null || bottomStemTrimmed == null)
            return null;

        // The mirror is the world ZX plane, Y = 0, built here. The caller's mirror transform is
        // not used.
        Transform mirror = Transform.Mirror(Plane.WorldZX);
        Curve? outerChinePort = MirrorCurve(outerChineStarboard, mirror);
        Curve? innerChinePort = MirrorCurve(innerChineStarboard, mirror);

        // On the topside stem the lower edge is favoured; on the bottom stem the higher edge is
        // favoured.
        BrepEdge? topsideEdge = FindNakedEdgeNearestMirroredRails(topsideStemTrimmed, outerChineStarboard, outerChinePort, tolerance, preferLowerZ: true);
        BrepEdge? bottomEdge = FindNakedEdgeNearestMirroredRails(bottomStemTrimmed, innerChineStarboard, innerChinePort, tolerance, preferLowerZ: false);
        // Whichever edge is missing is searched again over all edges, naked or not.
        if (topsideEdge == null || bottomEdge == null)
        {
            topsideEdge ??= FindEdgeNearestRail(topsideStemTrimmed, outerChineStarboard, tolerance);
            bottomEdge ??= FindEdgeNearestRail(bottomStemTrimmed, innerChineStarboard, tolerance);
        }

        if (topsideEdge == null || bottomEdge == null)
        {
            messages?.Add("Chine bow loft skipped — could not locate topside-stem bottom / bottom-stem top naked edges.");
            return null;
        }

        Curve topsideCurve = topsideEdge.DuplicateCurve();
        Curve bottomCurve = bottomEdge.DuplicateCurve();
        return HullSurfaceBuilder.StraightLoft(topsideCurve, bottomCurve, "Chine bow loft");
    }

    private static Curve? MirrorCurve(Curve source, Transform mirror)
    {
        if (source == null || !source.IsValid)
            return null;
        Curve copy = source.DuplicateCurve();
        copy.Transform(mirror);
        return copy;
    }

    private static BrepEdge? FindNakedEdgeNearestMirroredRails(
        Brep brep, Curve railStarboard, Curve? railPort, double tolerance, bool preferLowerZ)
    {
        if (brep == null || railStarboard == null || brep.Edges.Count == 0)
            return null;

        BrepEdge? best = null;
        double bestScore = double.MaxValue;
        // An edge whose mean distance exceeds max(500 × tolerance, 80) is skipped.
        double maxMean = Math.Max(tolerance * 500.0, 80.0);
        foreach (BrepEdge edge in brep.Edges)
        {
            if (edge.Valence != EdgeAdjacency.Naked)
                continue;

            double sum = 0.0;
            int count = 0;
            // Each of the ten samples takes its distance to the nearer of the two rails. Samples
            // with no closest point are left out of the mean.
            for (int i = 0; i <= 9; i++)
            {
                Point3d p = edge.PointAtNormalizedLength(i / 9.0);
                double d = DistanceToRail(p, railStarboard);
                if (railPort != null)
                    d = Math.Min(d, DistanceToRail(p, railPort));
                if (!double.IsInfinity(d))
                {
                    sum += d;
                    count++;
                }
            }
            if (count == 0)
                continue;

            double mean = sum / count;
            if (mean > maxMean)
                continue;

            double midZ = edge.PointAtNormalizedLength(0.5).Z;
            // Z works as a light tie-breaker. With preferLowerZ, edge A (mean 5, midZ 300) scores
            // 5.3 and edge B (mean 5.2, midZ -100) scores 5.1, so B wins.
            double score = mean + (preferLowerZ ? midZ * 0.001 : -midZ * 0.001);
            if (score < bestScore)
            {
                bestScore = score;
                best = edge;
            }
        }
        return best;
    }

    private static double DistanceToRail(Point3d point, Curve rail)
    {
        // Infinity tells the caller to drop the sample from its mean.
        if (rail == null || !rail.IsValid)
            return double.PositiveInfinity;
        if (!rail.ClosestPoint(point, out double t))
            return double.PositiveInfinity;
        return point.DistanceTo(rail.PointAt(t));
    }

    /// <summary>
    /// Straight loft closing the gap between the upper and lower panels at the InterCrv.
    /// Returns null when the two edges already coincide.
    /// </summary>
    public static Brep? BuildInterCrvSeamLoft(
        Brep upperPanel,
        Brep lowerPanel,
        Curve interCrvStarboard,
        double tolerance,
        ICollection<string>? messages,
        string label = "InterCrv seam")
    {
        if (upperPanel == null || lowerPanel == null || interCrvStarboard == null)
            return null;

        // The upper panel supplies its lower edge at InterCrv and the lower panel its upper edge.
        BrepEdge? upperEdge = FindNakedEdgeNearestRail(upperPanel, interCrvStarboard, tolerance, preferLowerZ: true);
        BrepEdge? lowerEdge = FindNakedEdgeNearestRail(lowerPanel, interCrvStarboard, tolerance, preferLowerZ: false);
        if (upperEdge == null || lowerEdge == null)
        {
            messages?.Add(label + " loft skipped — could not locate upper/lower naked edges at InterCrv.");
            return null;
        }

        Curve upperCurve = upperEdge.DuplicateCurve();
        Curve lowerCurve = lowerEdge.DuplicateCurve();
        double meanGap = MeanCurveSeparation(upperCurve, lowerCurve);
        // Edges with a mean gap under max(25 × tolerance, 2) are treated as already joined. A
        // tolerance of 0.01 gives 2 mm.
        double coincident = Math.Max(tolerance * 25.0, 2.0);
        if (meanGap <= coincident)
        {
            messages?.Add(label + " loft skipped — InterCrv edges already coincident (mean gap "
                          + meanGap.ToString("F2") + " mm ≤ " + coincident.ToString("F1")
                          + " mm); upper/lower panels join at the split.");
            return null;
        }

        return HullSurfaceBuilder.StraightLoft(upperCurve, lowerCurve, label + " loft");
    }

    private static double MeanCurveSeparation(Curve a, Curve b)
    {
        if (a == null || b == null || !a.IsValid || !b.IsValid)
            return 0.0;

        double sum = 0.0;
        // Nine samples at s = 0, 1/8, …, 1 each take the nearer of the same-direction and
        // reversed-direction points, so opposite parameterisations do not inflate the gap. Invalid
        // input returns 0, which makes the caller skip the loft.
        for (int i = 0; i < 9; i++)
        {
            double s = i / 8.0;
            Point3d pa = a.PointAtNormalizedLength(s);
            Point3d pb = b.PointAtNormalizedLength(s);
            Point3d pbReversed = b.PointAtNormalizedLength(1.0 - s);
            sum += Math.Min(pa.DistanceTo(pb), pa.DistanceTo(pbReversed));
        }
        return sum / 9.0;
    }

    private static BrepEdge? FindNakedEdgeNearestRail(Brep brep, Curve rail, double tolerance, bool preferLowerZ)
    {
        if (brep == null || rail == null || brep.Edges.Count == 0)
            return null;

        BrepEdge? best = null;
        double bestScore = double.MaxValue;
        // Naked edges further than max(500 × tolerance, 50) on average are skipped, measured over
        // eight samples.
        double maxMean = Math.Max(tolerance * 500.0, 50.0);
        foreach (BrepEdge edge in brep.Edges)
        {
            if (edge.Valence != EdgeAdjacency.Naked)
                continue;

            double sum = 0.0;
            int count = 0;
            for (int i = 0; i <= 7; i++)
            {
                Point3d p = edge.PointAtNormalizedLength(i / 7.0);
                if (rail.ClosestPoint(p, out double t))
                {
                    sum += p.DistanceTo(rail.PointAt(t));
                    count++;
                }
            }
            if (count == 0)
                continue;

            double mean = sum / count;
            if (mean > maxMean)
                continue;

            // Edges shorter than a quarter of the rail's length are skipped.
            double minLength = rail.GetLength() * 0.25;
            if (edge.GetLength() < minLength)
                continue;

            double midZ = edge.PointAtNormalizedLength(0.5).Z;
            double score = mean + (preferLowerZ ? midZ * 0.001 : -midZ * 0.001);
            if (score < bestScore)
            {
                bestScore = score;
                best = edge;
            }
        }
        // When no naked edge qualifies, any edge nearest the rail is tried.
        return best ?? FindEdgeNearestRail(brep, rail, tolerance);
    }

    /// <summary>
    /// Bow extension for the profile cutters, scaled by the stem blend factor and the
    /// sheer length and capped at 35 % of the sheer length.
    /// </summary>
    public static double ProfileExtendMm(Curve sheerBowToStern, double stemBlendF, double tolerance)
    {
        // Example: a 6000 mm sheer, factor 0.5 and tolerance 0.01 give max(480, 10) × 0.5 = 240,
        // well under the 2100 cap. A factor of 0 gives 0, which is raised to max(1, 120) = 120.
        // With no valid sheer the cap is 0, so the result is always 0.
        double sheerLength = sheerBowToStern != null && sheerBowToStern.IsValid ? sheerBowToStern.GetLength() : 0.0;
        double extend = Math.Max(stemBlendF, 0.0) * Math.Max(sheerLength * 0.08, tolerance * 1000.0);
        if (extend < tolerance * 100.0)
            extend = Math.Max(tolerance * 100.0, sheerLength * 0.02);
        if (extend > sheerLength * 0.35)
            extend = sheerLength * 0.35;
        return extend;
    }

    /// <summary>
    /// Split at a cutter and keep the lowest (or highest) piece by bounding-box centre Z.
    /// Returns the subject unchanged when no split succeeds.
    /// </summary>
    private static Brep? SplitKeepByCenterZ(Brep? subject, Brep? cutter, bool keepLower, double tolerance)
    {
        if (subject == null || cutter == null || !subject.IsValid || !cutter.IsValid)
            return subject;

        // The scales match the other split ladders. The first scale with two or more pieces
        // decides the result.
        foreach (double scale in new[] { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0, 250.0, 500.0, 1000.0, 2500.0 })
        {
            Brep[]? pieces = subject.Split(cutter, tolerance * scale);
            if (pieces == null || pieces.Length < 2)
                continue;

            // Only one piece survives, the lowest or highest by centre Z. Other pieces on the same
            // side are discarded, unlike TrySplitAtCutter, which joins them.
            Brep? best = null;
            double bestZ = keepLower ? double.MaxValue : double.MinValue;
            foreach (Brep piece in pieces)
            {
                if (piece == null || !piece.IsValid)
                    continue;
                double z = piece.GetBoundingBox(accurate: true).Center.Z;
                if (keepLower ? z < bestZ : z > bestZ)
                {
                    bestZ = z;
                    best = piece;
                }
            }
            if (best != null)
                return best;
        }
        return subject;
    }

    private static BrepEdge? FindEdgeNearestRail(Brep brep, Curve rail, double tolerance)
    {
        if (brep == null || rail == null || brep.Edges.Count == 0)
            return null;

        BrepEdge? best = null;
        double bestMean = double.MaxValue;
        // All edges are ranked here, naked or not, by the mean distance of eight samples.
        foreach (BrepEdge edge in brep.Edges)
        {
            double sum = 0.0;
            int count = 0;
            for (int i = 0; i <= 7; i++)
            {
                Point3d p = edge.PointAtNormalizedLength(i / 7.0);
                if (rail.ClosestPoint(p, out double t))
                {
                    sum += p.DistanceTo(rail.PointAt(t));
                    count++;
                }
            }
            if (count == 0)
                continue;

            double mean = sum / count;
            if (mean < bestMean)
            {
                bestMean = mean;
                best = edge;
            }
        }

        // The best edge is still rejected when its mean exceeds max(500 × tolerance, 50).
        if (best != null && bestMean > Math.Max(tolerance * 500.0, 50.0))
            return null;
        return best;
    }

    /// <summary>
    /// Planar triangular deck cap between the starboard stem sheer point, its mirror and
    /// the bow centreline point. Returns null for degenerate triangles.
    /// </summary>
    public static Brep? BuildBowDeckCap(Point3d stemSheerStarboard, Point3d bowCentrelinePt, Transform mirrorXZ)
    {
        // The port point is a mirrored copy, so the input point is not changed.
        Point3d stemSheerPort = new Point3d(stemSheerStarboard);
        stemSheerPort.Transform(mirrorXZ);

        var outline = new Polyline(new[] { stemSheerStarboard, stemSheerPort, bowCentrelinePt, stemSheerStarboard });
        // A perimeter under 4 mm is treated as degenerate.
        if (outline.Length < 4.0)
            return null;
        // The cross-product length equals twice the triangle's area. Under 0.001 the three points
        // are effectively collinear.
        if (Vector3d.CrossProduct(stemSheerPort - stemSheerStarboard, bowCentrelinePt - stemSheerStarboard).Length < 0.001)
            return null;

        Brep[]? caps = Brep.CreatePlanarBreps(outline.ToNurbsCurve(), 0.01);
        if (caps == null || caps.Length == 0 || caps[0] == null || !caps[0].IsValid)
            return null;
        return caps[0];
    }

    private static Brep? TryBlendBothDirections(
        Brep brep0, BrepEdge edge0, Brep brep1, BrepEdge edge1,
        BlendContinuity continuity0, string contextNameForErrors,
        BlendContinuity? continuity1Override = null)
    {
        // The loops run continuity0 fallbacks outermost, then continuity1, then rev1, then rev0.
        // With Tangency and no override that is 2 × 2 × 2 × 2 = 16 tries at most. The first built
        // blend is returned without a twist check; the caller does that.
        bool[] directions = { false, true };
        foreach (BlendContinuity c0 in ContinuityFallbacks(continuity0))
        {
            foreach (BlendContinuity c1 in ContinuityFallbacks(continuity1Override ?? c0))
            {
                foreach (bool rev1 in directions)
                {
                    foreach (bool rev0 in directions)
                    {
                        Brep? blend = AttemptBlend(brep0, edge0, rev0, c0, brep1, edge1, rev1, c1);
                        if (blend == null)
                            continue;

                        HullDebugLog.Log("HullBlendBuilder.cs:TryBlendBothDirections", "blend combination accepted",
                            "{\"context\":\"" + contextNameForErrors + "\",\"rev0\":" + (rev0 ? "true" : "false")
                            + ",\"rev1\":" + (rev1 ? "true" : "false") + ",\"continuity0\":\"" + c0
                            + "\",\"continuity1\":\"" + c1 + "\",\"bbox\":\"" + Extents(blend)
                            + "\",\"area\":" + HullDebugLog.Num(SurfaceArea(blend))
                            + ",\"flippedNormals\":" + TwistCount(blend) + "}", "S1");
                        return blend;
                    }
                }
            }
        }
        return null;
    }

    private static IEnumerable<BlendContinuity> ContinuityFallbacks(BlendContinuity primary)
    {
        // Tangency yields Tangency then Position; Position yields Position then Tangency; any
        // other primary yields itself, Tangency, then Position.
        yield return primary;
        if (primary != BlendContinuity.Tangency)
            yield return BlendContinuity.Tangency;
        if (primary != BlendContinuity.Position)
            yield return BlendContinuity.Position;
    }

    private static Brep? AttemptBlend(
        Brep brep0, BrepEdge edge0, bool rev0, BlendContinuity continuity0,
        Brep brep1, BrepEdge edge1, bool rev1, BlendContinuity continuity1)
    {
        try
        {
            // The first adjacent face of each edge is used. Any exception, such as an edge with no
            // adjacent face, becomes a null result.
            int face0 = edge0.AdjacentFaces()[0];
            int face1 = edge1.AdjacentFaces()[0];
            Brep[]? blends = Brep.CreateBlendSurface(
                brep0.Faces[face0], edge0, edge0.Domain, rev0, continuity0,
                brep1.Faces[face1], edge1, edge1.Domain, rev1, continuity1);
            if (blends != null && blends.Length != 0 && blends[0] != null && blends[0].IsValid)
                return blends[0];
        }
        catch (Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Same loft with no station overrides.
    /// </summary>
    public static Brep? BuildSideToSideBlend(
        Brep brep0, BrepEdge edge0, Interval? subDomain0,
        Brep brep1, BrepEdge edge1, Interval? subDomain1,
        double bulge, int divisions, double tolerance, string context,
        out Curve? firstStation, out Curve? lastStation)
        => BuildSideToSideBlend(brep0, edge0, subDomain0, brep1, edge1, subDomain1,
            bulge, divisions, tolerance, context, null, null, out firstStation, out lastStation);

    /// <summary>
    /// Same loft with only the top station override.
    /// </summary>
    public static Brep? BuildSideToSideBlend(
        Brep brep0, BrepEdge edge0, Interval? subDomain0,
        Brep brep1, BrepEdge edge1, Interval? subDomain1,
        double bulge, int divisions, double tolerance, string context,
        Curve? topStationOverride,
        out Curve? firstStation, out Curve? lastStation)
        => BuildSideToSideBlend(brep0, edge0, subDomain0, brep1, edge1, subDomain1,
            bulge, divisions, tolerance, context, topStationOverride, null, out firstStation, out lastStation);

    /// <summary>
    /// Loft a side-to-side blend through station curves spanning the two host edges
    /// (Bezier stations with handles along the hosts' outward tangents when bulged,
    /// straight lines otherwise), with apex points where the edges meet.
    /// </summary>
    public static Brep? BuildSideToSideBlend(
        Brep brep0, BrepEdge edge0, Interval? subDomain0,
        Brep brep1, BrepEdge edge1, Interval? subDomain1,
        double bulge, int divisions, double tolerance, string context,
        Curve? topStationOverride, Curve? bottomStationOverride,
        out Curve? firstStation, out Curve? lastStation)
    {
        firstStation = null;
        lastStation = null;
        // This overload throws on missing hosts, whereas BuildSideToSideSweep returns null.
        if (brep0 == null || edge0 == null || brep1 == null || edge1 == null)
            throw new ArgumentException(context + ": two host Breps and two forward edges are required.");

        // At least two divisions are used, which gives three samples.
        if (divisions < 2)
            divisions = 2;
        if (bulge < 0.0)
            bulge = 0.0;
        // In waterline mode bow blends take four times the stations; 12 divisions become 48, or 49
        // samples.
        if (WaterlineStemHandles && IsBowBlendContext(context))
            divisions *= 4;

        Interval domain0 = subDomain0 ?? edge0.Domain;
        Interval domain1 = subDomain1 ?? edge1.Domain;
        // edge1's domain may be reversed so that s = 0 on both edges starts at ends that lie close
        // in side view.
        domain1 = OrientToMatch(edge0, domain0, edge1, domain1);

        List<Curve> stations;
        Point3d apexStart;
        Point3d apexEnd;
        if (IsKeelGarboardContext(context))
        {
            // Keel blends get the forefoot-clustered, uniform parameters. With sweepDegenerate
            // false, only the first and last samples can become apex points.
            SideToSideStations collected = CollectSideToSideStations(
                brep0, edge0, domain0, brep1, edge1, domain1,
                bulge, divisions, tolerance, context, sweepDegenerate: false);
            stations = collected.Stations;
            apexStart = collected.ApexStart;
            apexEnd = collected.ApexEnd;
        }
        else
        {
            bool bow = IsBowBlendContext(context);
            stations = new List<Curve>();
            apexStart = Point3d.Unset;
            apexEnd = Point3d.Unset;
            for (int i = 0; i <= divisions; i++)
            {
                double s = (double)i / divisions;
                double t0 = StationParameter(edge0, domain0, s, bow);
                double t1 = StationParameter(edge1, domain1, s, bow);
                Point3d p0 = edge0.PointAt(t0);
                Point3d p1 = edge1.PointAt(t1);
                double gap = p0.DistanceTo(p1);

                // Edges meet at an end: loft to an apex point instead of a station.
                if (gap <= tolerance && (i == 0 || i == divisions))
                {
                    var apex = new Point3d((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5, (p0.Z + p1.Z) * 0.5);
                    if (i == 0)
                        apexStart = apex;
                    else
                        apexEnd = apex;
                    continue;
                }

                Vector3d tan0 = OutwardTangent(brep0, edge0, t0);
                Vector3d tan1 = OutwardTangent(brep1, edge1, t1);
                bool kneeRises = false;
                // In waterline mode both tangents are blended toward the waterline. When both rise
                // into the sheer, the orientation clamp is skipped.
                if (bow && WaterlineStemHandles)
                {
                    kneeRises = KneeRisesIntoSheer(tan0, tan1);
                    tan0 = KneeBlendedTangent(brep0, edge0, t0, tan0);
                    tan1 = KneeBlendedTangent(brep1, edge1, t1, tan1);
                }
                if (!kneeRises)
                    OrientHandlesTowardEachOther(ref tan0, ref tan1, p0, p1, bow);

                if (bulge <= 0.0 || !tan0.IsValid || !tan1.IsValid)
                {
                    stations.Add(new LineCurve(p0, p1));
                }
                else
                {
                    // Example: gap 300 and bulge 1 give a handle of 100. On a bow blend with
                    // half-breadth 60 it is clamped to 60. Half-breadths of 1 or less, or 100 or
                    // more, are not clamped.
                    double handle = gap * bulge / 3.0;
                    double halfBreadth = Math.Max(Math.Abs(p0.Y), Math.Abs(p1.Y));
                    if (bow && halfBreadth > 1.0 && halfBreadth < 100.0 && handle > halfBreadth)
                        handle = halfBreadth;
                    stations.Add(new BezierCurve(new[] { p0, p0 + tan0 * handle, p1 + tan1 * handle, p1 }).ToNurbsCurve());
                }
            }
        }

        // Fewer than two stations cannot be lofted. This happens, for instance, with two divisions
        // where both ends become apexes.
        if (stations.Count < 2)
            return null;

        // The top override is applied before the bottom one. Each can replace an end station or
        // take the place of an apex.
        if (topStationOverride != null && topStationOverride.IsValid)
            ApplyStationOverride(stations, ref apexStart, ref apexEnd, topStationOverride, preferHighZFallback: true);
        if (bottomStationOverride != null && bottomStationOverride.IsValid)
            ApplyStationOverride(stations, ref apexStart, ref apexEnd, bottomStationOverride, preferHighZFallback: false);

        // Stations are first turned to run the same way, since the loft pairs their start points.
        // An Unset apex leaves that end open.
        AlignStationEnds(stations);
        Brep[]? lofted = Brep.CreateFromLoft(stations, apexStart, apexEnd, LoftType.Normal, false);
        Brep? result = lofted != null && lofted.Length != 0 && lofted[0] != null && lofted[0].IsValid ? lofted[0] : null;
        if (result != null)
        {
            // The first and last stations are reported after any overrides.
            firstStation = stations[0];
            lastStation = stations[stations.Count - 1];
        }
        return result;
    }

    public static Brep? BuildSideToSideSweep(
        Brep brep0, BrepEdge edge0, Interval? subDomain0,
        Brep brep1, BrepEdge edge1, Interval? subDomain1,
        double bulge, int divisions, double tolerance, string context,
        ICollection<string>? messages)
        => BuildSideToSideSweep(brep0, edge0, subDomain0, brep1, edge1, subDomain1,
            bulge, divisions, tolerance, context, messages, out _);

    public static Brep? BuildSideToSideSweep(
        Brep brep0, BrepEdge edge0, Interval? subDomain0,
        Brep brep1, BrepEdge edge1, Interval? subDomain1,
        double bulge, int divisions, double tolerance, string context,
        ICollection<string>? messages, out Curve? centreControl)
        => BuildSideToSideSweep(brep0, edge0, subDomain0, brep1, edge1, subDomain1,
            bulge, divisions, tolerance, context, messages, out centreControl, null, false);

    /// <summary>
    /// Sweep2 a side-to-side blend along the two host edges through the same station
    /// curves as <see cref="BuildSideToSideBlend(Brep, BrepEdge, Interval?, Brep, BrepEdge, Interval?, double, int, double, string, Curve, Curve, out Curve, out Curve)"/>.
    /// An end station may be replaced by <paramref name="endStationOverride"/>; with
    /// <paramref name="levelHandleZ"/> the handles are spread evenly in X and Z.
    /// Returns null when the sweep fails.
    /// </summary>
    public static Brep? BuildSideToSideSweep(
        Brep brep0, BrepEdge edge0, Interval? subDomain0,
        Brep brep1, BrepEdge edge1, Interval? subDomain1,
        double bulge, int divisions, double tolerance, string context,
        ICollection<string>? messages, out Curve? centreControl,
        Curve? endStationOverride, bool levelHandleZ = false)
    {
        centreControl = null;
        // Missing hosts return null here instead of throwing.
        if (brep0 == null || edge0 == null || brep1 == null || edge1 == null)
            return null;

        if (divisions < 2)
            divisions = 2;
        if (bulge < 0.0)
            bulge = 0.0;
        if (WaterlineStemHandles && IsBowBlendContext(context))
            divisions *= 4;

        Interval domain0 = subDomain0 ?? edge0.Domain;
        Interval domain1 = subDomain1 ?? edge1.Domain;
        domain1 = OrientToMatch(edge0, domain0, edge1, domain1);

        List<Curve> stations;
        if (IsKeelGarboardContext(context))
        {
            SideToSideStations collected = CollectSideToSideStations(
                brep0, edge0, domain0, brep1, edge1, domain1,
                bulge, divisions, tolerance, context, sweepDegenerate: true);
            stations = collected.Stations;
            if (collected.ControlPts.Count >= 2)
                centreControl = FitCentreControl(collected.ControlPts);
            if (stations.Count >= 2 && messages != null)
            {
                messages.Add(context + ": " + stations.Count + " stations (" + collected.ExtraForefootCount
                    + " extra at forefoot); "
                    + (centreControl != null && centreControl.IsValid ? "Keel_CL control curve." : "no Keel_CL (too few apexes)."));
            }
        }
        else
        {
            bool bow = IsBowBlendContext(context);
            stations = new List<Curve>();
            for (int i = 0; i <= divisions; i++)
            {
                double s = (double)i / divisions;
                double t0 = StationParameter(edge0, domain0, s, bow);
                double t1 = StationParameter(edge1, domain1, s, bow);
                Point3d p0 = edge0.PointAt(t0);
                Point3d p1 = edge1.PointAt(t1);
                double gap = p0.DistanceTo(p1);
                // Every sample where the edges touch is dropped, interior ones included. The two
                // rails carry the sweep through those points.
                if (gap <= Math.Max(tolerance, 0.01))
                    continue;

                Vector3d tan0 = OutwardTangent(brep0, edge0, t0);
                Vector3d tan1 = OutwardTangent(brep1, edge1, t1);
                bool kneeRises = false;
                if (bow && WaterlineStemHandles)
                {
                    kneeRises = KneeRisesIntoSheer(tan0, tan1);
                    tan0 = KneeBlendedTangent(brep0, edge0, t0, tan0);
                    tan1 = KneeBlendedTangent(brep1, edge1, t1, tan1);
                }
                if (!kneeRises)
                    OrientHandlesTowardEachOther(ref tan0, ref tan1, p0, p1, bow);

                if (bulge <= 0.0 || !tan0.IsValid || !tan1.IsValid)
                {
                    stations.Add(new LineCurve(p0, p1));
                    continue;
                }

                double handle = gap * bulge / 3.0;
                double halfBreadth = Math.Max(Math.Abs(p0.Y), Math.Abs(p1.Y));
                if (bow && halfBreadth > 1.0 && halfBreadth < 100.0 && handle > halfBreadth)
                    handle = halfBreadth;

                Point3d handle0 = p0 + tan0 * handle;
                Point3d handle1 = p1 + tan1 * handle;
                // Leveled handles sit at 1/3 and 2/3 of the end-to-end Z rise and are pulled
                // inward by a third of the X span. With p0 (X 0, Z 0) and p1 (X 90, Z 300), the
                // handle Zs are 100 and 200, and the Xs move by +30 and -30.
                if (levelHandleZ)
                {
                    handle0.Z = p0.Z + (p1.Z - p0.Z) / 3.0;
                    handle1.Z = p0.Z + (p1.Z - p0.Z) * 2.0 / 3.0;
                    double dx = p1.X - p0.X;
                    handle0.X += dx / 3.0;
                    handle1.X -= dx / 3.0;
                }
                stations.Add(new BezierCurve(new[] { p0, handle0, handle1, p1 }).ToNurbsCurve());
            }
        }

        if (stations.Count < 2)
            return null;

        // The rails are the edges trimmed to the station domains and reversed where a domain runs
        // backwards, so they follow the same order as the stations.
        Curve? rail0 = RailForDomain(edge0, domain0);
        Curve? rail1 = RailForDomain(edge1, domain1);
        if (rail0 == null || rail1 == null)
            return null;

        // An override replaces the first or last station when both of its ends match that
        // station's ends.
        if (endStationOverride != null && endStationOverride.IsValid)
            ReplaceEndStation(stations, endStationOverride, tolerance, context, messages);

        AlignStationEnds(stations);

        Brep[]? swept;
        try
        {
            // The two-rail sweep uses a tolerance of at least 0.01. An exception is reported and
            // gives null.
            swept = Brep.CreateFromSweep(rail0, rail1, stations, false, Math.Max(tolerance, 0.01));
        }
        catch (Exception ex)
        {
            messages?.Add(context + ": sweep2 threw — " + ex.Message);
            return null;
        }

        if (swept == null || swept.Length == 0 || swept[0] == null || !swept[0].IsValid)
            return null;
        return swept[0];
    }

    /// <summary>
    /// The naked edge of <paramref name="blend"/> running from an end of one cap edge to
    /// an end of the other, or null.
    /// </summary>
    private static Curve? EdgeJoiningCapEnds(Brep? blend, BrepEdge capS, BrepEdge? capP, double tolerance)
    {
        if (blend == null || !blend.IsValid || capS == null || capP == null)
            return null;

        // Ends match within max(20 × tolerance, 1). The first naked edge running from a starboard
        // cap end to a port cap end is returned.
        double snap = Math.Max(tolerance * 20.0, 1.0);
        Point3d[] endsS = { capS.PointAtStart, capS.PointAtEnd };
        Point3d[] endsP = { capP.PointAtStart, capP.PointAtEnd };

        bool NearEnd(Point3d p, Point3d[] ends) => p.DistanceTo(ends[0]) <= snap || p.DistanceTo(ends[1]) <= snap;

        foreach (BrepEdge edge in blend.Edges)
        {
            if (edge.Valence != EdgeAdjacency.Naked)
                continue;
            Point3d start = edge.PointAtStart;
            Point3d end = edge.PointAtEnd;
            if ((NearEnd(start, endsS) && NearEnd(end, endsP)) || (NearEnd(start, endsP) && NearEnd(end, endsS)))
                return edge.DuplicateCurve();
        }
        return null;
    }

    private static void ReplaceEndStation(
        List<Curve> stations, Curve overrideCurve, double tolerance, string context, ICollection<string>? messages)
    {
        double snap = Math.Max(tolerance * 20.0, 1.0);
        Point3d overrideStart = overrideCurve.PointAtStart;
        Point3d overrideEnd = overrideCurve.PointAtEnd;

        // The first station is checked before the last, and the first match is replaced by a copy,
        // reversed if needed.
        foreach (int index in new[] { 0, stations.Count - 1 })
        {
            Curve station = stations[index];
            Point3d start = station.PointAtStart;
            Point3d end = station.PointAtEnd;
            bool same = start.DistanceTo(overrideStart) <= snap && end.DistanceTo(overrideEnd) <= snap;
            bool reversed = start.DistanceTo(overrideEnd) <= snap && end.DistanceTo(overrideStart) <= snap;
            if (!same && !reversed)
                continue;

            Curve replacement = overrideCurve.DuplicateCurve();
            if (reversed)
                replacement.Reverse();
            stations[index] = replacement;
            messages?.Add(context + ": end station replaced by the neighbouring stem's seam.");
            return;
        }

        messages?.Add(context + ": end station override matched no end station — kept the blend station.");
    }

    private static Curve? RailForDomain(BrepEdge edge, Interval domain)
    {
        Curve? rail = edge.DuplicateCurve();
        if (rail == null)
            return null;

        // A backward domain is trimmed as a sorted interval and then reversed. No trim happens
        // when the domain covers the whole edge.
        bool reversed = domain.T0 > domain.T1;
        var sorted = new Interval(Math.Min(domain.T0, domain.T1), Math.Max(domain.T0, domain.T1));
        if (sorted.Length < edge.Domain.Length - RhinoMath.ZeroTolerance)
        {
            Curve? trimmed = rail.Trim(sorted);
            if (trimmed != null && trimmed.IsValid)
                rail = trimmed;
        }
        if (reversed)
            rail.Reverse();
        return rail;
    }

    private static double StationMeanZ(Curve c)
    {
        // An invalid curve scores the lowest possible Z, so it ranks as the lower end.
        if (c == null || !c.IsValid)
            return double.MinValue;
        Point3d start = c.PointAtStart;
        Point3d end = c.PointAtEnd;
        Point3d mid = c.PointAtNormalizedLength(0.5);
        return (start.Z + end.Z + mid.Z) / 3.0;
    }

    /// <summary>
    /// Put <paramref name="overrideCurve"/> in place of the nearest end station (or in
    /// front of / behind an apex end when that lies nearer).
    /// </summary>
    private static void ApplyStationOverride(
        List<Curve> stations, ref Point3d apexStart, ref Point3d apexEnd,
        Curve overrideCurve, bool preferHighZFallback)
    {
        if (stations == null || stations.Count == 0 || overrideCurve == null)
            return;

        // Stations are matched to the override by the distance between curve midpoints.
        Point3d mid = overrideCurve.PointAtNormalizedLength(0.5);
        int nearest = -1;
        double nearestDist = double.MaxValue;
        for (int i = 0; i < stations.Count; i++)
        {
            if (stations[i] == null || !stations[i].IsValid)
                continue;
            double d = stations[i].PointAtNormalizedLength(0.5).DistanceTo(mid);
            if (d < nearestDist)
            {
                nearestDist = d;
                nearest = i;
            }
        }

        // An apex closer than every station is replaced: it is cleared and the override is added
        // at that end, so the loft ends on the curve instead of the point.
        double startDist = apexStart.IsValid ? apexStart.DistanceTo(mid) : double.MaxValue;
        double endDist = apexEnd.IsValid ? apexEnd.DistanceTo(mid) : double.MaxValue;
        if (startDist < nearestDist && startDist <= endDist)
        {
            apexStart = Point3d.Unset;
            stations.Insert(0, AlignStationOverride(overrideCurve, stations[0]));
            return;
        }
        if (endDist < nearestDist)
        {
            apexEnd = Point3d.Unset;
            stations.Add(AlignStationOverride(overrideCurve, stations[stations.Count - 1]));
            return;
        }

        // This is only reached when no station is valid. The end is then picked by mean Z: the
        // higher end for a top override, the lower end for a bottom one.
        if (nearest < 0)
        {
            nearest = 0;
            if (stations.Count > 1)
            {
                bool firstIsHigher = StationMeanZ(stations[0]) >= StationMeanZ(stations[stations.Count - 1]);
                nearest = preferHighZFallback
                    ? (firstIsHigher ? 0 : stations.Count - 1)
                    : (firstIsHigher ? stations.Count - 1 : 0);
            }
        }

        // Only an end station is replaced.
        if (nearest > 0 && nearest < stations.Count - 1)
        {
            double toFirst = stations[0].PointAtNormalizedLength(0.5).DistanceTo(mid);
            double toLast = stations[stations.Count - 1].PointAtNormalizedLength(0.5).DistanceTo(mid);
            nearest = toFirst <= toLast ? 0 : stations.Count - 1;
        }

        // The adjacent station sets the override's direction; with a single station, that station
        // itself is used.
        Curve neighbour = stations.Count > 1
            ? stations[nearest == 0 ? 1 : stations.Count - 2]
            : stations[nearest];
        stations[nearest] = AlignStationOverride(overrideCurve, neighbour);
    }

    private static Curve AlignStationOverride(Curve overrideCurve, Curve neighbor)
    {
        Curve aligned = overrideCurve.DuplicateCurve();
        if (neighbor == null || !neighbor.IsValid)
            return aligned;

        // The override is reversed when pairing its ends crosswise to the neighbour's gives the
        // smaller total distance.
        double same = neighbor.PointAtStart.DistanceTo(aligned.PointAtStart) + neighbor.PointAtEnd.DistanceTo(aligned.PointAtEnd);
        double crossed = neighbor.PointAtStart.DistanceTo(aligned.PointAtEnd) + neighbor.PointAtEnd.DistanceTo(aligned.PointAtStart);
        if (crossed < same)
            aligned.Reverse();
        return aligned;
    }

    private static Interval OrientToMatch(BrepEdge edge0, Interval domain0, BrepEdge edge1, Interval domain1)
    {
        // Distances ignore Y, so mirrored port and starboard edges pair by side-view position.
        // With start0 (0, 50, 0), start1 (0, -50, 0) and end1 (500, -50, 0), the distances are 0
        // and 500, and the domain is kept.
        Point3d start0 = edge0.PointAt(domain0.ParameterAt(0.0));
        Point3d start1 = edge1.PointAt(domain1.ParameterAt(0.0));
        Point3d end1 = edge1.PointAt(domain1.ParameterAt(1.0));
        if (ProfileDistance(start0, end1) < ProfileDistance(start0, start1))
            return new Interval(domain1.T1, domain1.T0);
        return domain1;
    }

    /// <summary>
    /// This is a case-insensitive substring match on the context label.
    /// </summary>
    private static bool IsKeelGarboardContext(string context)
        => context != null && context.IndexOf("Stem_Bot keel blend", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Any context containing "stem" counts as a bow blend, except the keel one.
    /// </summary>
    private static bool IsBowBlendContext(string context)
        => context != null && !IsKeelGarboardContext(context)
           && context.IndexOf("stem", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Example with 12 divisions: 0.04, 0.12 and 0.22 are added, while 0.08 and 0.16 fall within
    /// 0.012 of 1/12 and 2/12. That is three extras, sorted in among the 13 uniform values.
    /// </summary>
    private static List<double> StationParameters(int divisions, bool clusterForefoot)
    {
        if (divisions < 2)
            divisions = 2;

        var parameters = new List<double>(divisions + ForefootStationParams.Length + 1);
        for (int i = 0; i <= divisions; i++)
            parameters.Add((double)i / divisions);

        if (clusterForefoot)
        {
            foreach (double extra in ForefootStationParams)
            {
                bool present = false;
                foreach (double existing in parameters)
                {
                    if (Math.Abs(existing - extra) < 0.012)
                    {
                        present = true;
                        break;
                    }
                }
                if (!present)
                    parameters.Add(extra);
            }
            parameters.Sort();
        }
        return parameters;
    }

    private static SideToSideStations CollectSideToSideStations(
        Brep brep0, BrepEdge edge0, Interval domain0,
        Brep brep1, BrepEdge edge1, Interval domain1,
        double bulge, int divisions, double tolerance, string context, bool sweepDegenerate)
    {
        var result = new SideToSideStations();
        bool keel = IsKeelGarboardContext(context);
        bool bow = IsBowBlendContext(context);
        List<double> parameters = StationParameters(divisions, keel);
        // The extra count is reported in the sweep's message.
        if (keel)
            result.ExtraForefootCount = parameters.Count - (divisions + 1);

        foreach (double s in parameters)
        {
            // Near-end comparisons use epsilons so rounding in the parameter lists still finds the
            // ends.
            bool atEnd = s <= 1e-12 || s >= 0.999999999999;
            double t0 = domain0.ParameterAt(s);
            double t1 = domain1.ParameterAt(s);
            Point3d p0 = edge0.PointAt(t0);
            Point3d p1 = edge1.PointAt(t1);
            double gap = p0.DistanceTo(p1);
            double apexTol = sweepDegenerate ? Math.Max(tolerance, 0.01) : tolerance;

            // In sweep mode every touching sample is skipped, and only s = 0 or 1 records an apex.
            // In loft mode only the ends can become apexes.
            if (gap <= apexTol && (sweepDegenerate || atEnd))
            {
                var apex = new Point3d((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5, (p0.Z + p1.Z) * 0.5);
                if (s <= 1e-12)
                    result.ApexStart = apex;
                else if (s >= 0.999999999999)
                    result.ApexEnd = apex;
                continue;
            }

            Vector3d tan0 = OutwardTangent(brep0, edge0, t0);
            Vector3d tan1 = OutwardTangent(brep1, edge1, t1);
            // This path never uses arc-length parameters or knee blending, even when
            // WaterlineStemHandles is set.
            OrientHandlesTowardEachOther(ref tan0, ref tan1, p0, p1, bow);

            if (bulge <= 0.0 || !tan0.IsValid || !tan1.IsValid)
            {
                result.Stations.Add(new LineCurve(p0, p1));
                // A straight station's midpoint is recorded as a centre control point.
                result.ControlPts.Add(new Point3d((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5, (p0.Z + p1.Z) * 0.5));
                continue;
            }

            if (keel)
            {
                // Bulged keel stations go through the deadrise apex. If that station fails, the
                // Bezier below is used.
                Curve? station = BuildGarboardStation(p0, p1, tan0, tan1, bulge, tolerance, out Point3d apex);
                if (station != null && station.IsValid)
                {
                    result.Stations.Add(station);
                    if (apex.IsValid)
                        result.ControlPts.Add(apex);
                    continue;
                }
            }

            double handle = gap * bulge / 3.0;
            double halfBreadth = Math.Max(Math.Abs(p0.Y), Math.Abs(p1.Y));
            if (bow && halfBreadth > 1.0 && halfBreadth < 100.0 && handle > halfBreadth)
                handle = halfBreadth;
            result.Stations.Add(new BezierCurve(new[] { p0, p0 + tan0 * handle, p1 + tan1 * handle, p1 }).ToNurbsCurve());
        }
        return result;
    }

    /// <summary>
    /// A garboard station through the deadrise apex (where the two hosts' tangent lines
    /// meet), or through a sagged midpoint when they do not.
    /// </summary>
    private static Curve? BuildGarboardStation(
        Point3d p0, Point3d p1, Vector3d tan0, Vector3d tan1,
        double bulge, double tolerance, out Point3d apex)
    {
        double span = p0.DistanceTo(p1);
        // A tangent that cannot be unitized becomes Unset, so TryDeadriseApex rejects it.
        if (!tan0.Unitize())
            tan0 = Vector3d.Unset;
        if (!tan1.Unitize())
            tan1 = Vector3d.Unset;

        if (!TryDeadriseApex(p0, p1, tan0, tan1, tolerance, out apex))
        {
            // Example: span 200 and bulge 0.5 give a sag of 15 below the midpoint. A bulge of 0.1
            // is raised to 0.25, giving 7.5.
            double sag = span * Math.Max(bulge, 0.25) * 0.15;
            apex = new Point3d(0.5 * (p0.X + p1.X), 0.5 * (p0.Y + p1.Y), 0.5 * (p0.Z + p1.Z) - sag);
        }
        ClampGarboardApex(ref apex, p0, p1, span);

        // tan1 points from p1 toward the other side, so the curve arrives at p1 travelling along
        // -tan1.
        Vector3d endTangent = -tan1;
        if (!endTangent.IsValid || !endTangent.Unitize())
            endTangent = p1 - p0;

        Curve? station;
        try
        {
            // A degree-3 chord-spaced fit with end tangents is tried first, then a degree-2 fit
            // without tangents, then a cubic Bezier.
            station = Curve.CreateInterpolatedCurve(new[] { p0, apex, p1 }, 3, CurveKnotStyle.Chord, tan0, endTangent);
        }
        catch (Exception)
        {
            station = null;
        }
        if (station != null && station.IsValid)
            return station;

        try
        {
            station = Curve.CreateInterpolatedCurve(new[] { p0, apex, p1 }, 2);
        }
        catch (Exception)
        {
            station = null;
        }
        if (station != null && station.IsValid)
            return station;

        double handle = span * Math.Max(bulge, 0.25) / 3.0;
        return new BezierCurve(new[] { p0, p0 + tan0 * handle, p1 + tan1 * handle, p1 }).ToNurbsCurve();
    }

    private static bool TryDeadriseApex(
        Point3d p0, Point3d p1, Vector3d tan0, Vector3d tan1, double tolerance, out Point3d apex)
    {
        apex = Point3d.Unset;
        if (!tan0.IsValid || !tan1.IsValid || !tan0.Unitize() || !tan1.Unitize())
            return false;

        // The lines reach at least four spans or 1000 mm, so the tangent lines can meet well
        // beyond the gap.
        double reach = Math.Max(p0.DistanceTo(p1) * 4.0, 1000.0);
        var line0 = new Line(p0, p0 + tan0 * reach);
        var line1 = new Line(p1, p1 + tan1 * reach);
        if (!Intersection.LineLine(line0, line1, out double a, out double b))
            return false;
        // A meeting point behind either start point is rejected, so the apex lies ahead along both
        // handles.
        if (a < -tolerance || b < -tolerance)
            return false;

        Point3d q0 = line0.PointAt(a);
        Point3d q1 = line1.PointAt(b);
        // Skew lines are accepted when their closest points are within max(10, 100 × tolerance) of
        // each other.
        if (q0.DistanceTo(q1) > Math.Max(10.0, tolerance * 100.0))
            return false;

        apex = new Point3d((q0.X + q1.X) * 0.5, (q0.Y + q1.Y) * 0.5, (q0.Z + q1.Z) * 0.5);
        double midZ = 0.5 * (p0.Z + p1.Z);
        // An apex above the mean height of the two ends, plus the tolerance, is rejected.
        if (apex.Z > midZ + tolerance)
            return false;
        return apex.IsValid;
    }

    private static void ClampGarboardApex(ref Point3d apex, Point3d p0, Point3d p1, double span)
    {
        if (!apex.IsValid)
            return;

        double minY = Math.Min(p0.Y, p1.Y);
        double maxY = Math.Max(p0.Y, p1.Y);
        // Ends that straddle Y = 0 put the apex on the centreline; otherwise its Y is clamped
        // between the ends.
        if (minY <= 0.0 && 0.0 <= maxY)
            apex.Y = 0.0;
        else
            apex.Y = Math.Max(minY, Math.Min(maxY, apex.Y));

        double maxZ = Math.Max(p0.Z, p1.Z);
        double minZ = Math.Min(p0.Z, p1.Z) - span;
        // Z is held between the lower end minus the span and the higher end. With end Zs of 100
        // and -20 and a span of 300, that range is -320..100.
        apex.Z = Math.Max(minZ, Math.Min(maxZ, apex.Z));
    }

    private static Curve? FitCentreControl(List<Point3d> pts)
    {
        if (pts == null || pts.Count < 2)
            return null;
        if (pts.Count == 2)
            return new LineCurve(pts[0], pts[1]);

        // Three or more points get a cubic fit, with a quadratic fit as the second try.
        Curve? fitted = Curve.CreateInterpolatedCurve(pts, 3);
        if (fitted != null && fitted.IsValid)
            return fitted;
        return Curve.CreateInterpolatedCurve(pts, 2);
    }

    private static double ProfileDistance(Point3d a, Point3d b)
    {
        double dx = a.X - b.X;
        double dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    private static Brep? BuildBlendCurveSurface(
        Brep brep0, BrepEdge edge0, Brep brep1, BrepEdge edge1,
        double bulge, int divisions, string context, out Curve? freeEdge)
    {
        freeEdge = null;
        if (divisions < 2)
            divisions = 2;
        if (bulge < 0.0)
            bulge = 0.0;

        // With a crossed pairing, edge1 is sampled backwards so each station links nearby ends.
        bool crossed = IsCrossedPairing(edge0, edge1);
        bool bow = IsBowBlendContext(context);
        var stations = new List<Curve>();
        int straightStations = 0;
        for (int i = 0; i <= divisions; i++)
        {
            double s = (double)i / divisions;
            double t0 = edge0.Domain.ParameterAt(s);
            double t1 = edge1.Domain.ParameterAt(crossed ? 1.0 - s : s);
            Point3d p0 = edge0.PointAt(t0);
            Point3d p1 = edge1.PointAt(t1);
            double gap = p0.DistanceTo(p1);
            Vector3d tan0 = OutwardTangent(brep0, edge0, t0);
            Vector3d tan1 = OutwardTangent(brep1, edge1, t1);
            OrientHandlesTowardEachOther(ref tan0, ref tan1, p0, p1, bow);

            // Zero bulge, touching points or invalid tangents give a straight station, and the
            // count goes into the log.
            if (bulge <= 0.0 || gap <= RhinoMath.ZeroTolerance || !tan0.IsValid || !tan1.IsValid)
            {
                stations.Add(new LineCurve(p0, p1));
                straightStations++;
                continue;
            }

            double handle = gap * bulge / 3.0;
            double halfBreadth = Math.Max(Math.Abs(p0.Y), Math.Abs(p1.Y));
            if (bow && halfBreadth > 1.0 && halfBreadth < 100.0 && handle > halfBreadth)
                handle = halfBreadth;
            stations.Add(new BezierCurve(new[] { p0, p0 + tan0 * handle, p1 + tan1 * handle, p1 }).ToNurbsCurve());
        }

        AlignStationEnds(stations);
        Brep[]? lofted = Brep.CreateFromLoft(stations, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
        Brep? result = lofted != null && lofted.Length != 0 && lofted[0] != null && lofted[0].IsValid ? lofted[0] : null;
        // The free edge is the first station.
        if (result != null)
            freeEdge = stations[0];

        HullDebugLog.Log("HullBlendBuilder.cs:BuildBlendCurveSurface", "blend-curve surface from StmBF",
            "{\"context\":\"" + context + "\",\"bulge\":" + HullDebugLog.Num(bulge)
            + ",\"divisions\":" + divisions + ",\"reversed\":" + (crossed ? "true" : "false")
            + ",\"straightStations\":" + straightStations + ",\"built\":" + (result != null ? "true" : "false")
            + ",\"bbox\":\"" + (result != null ? Extents(result) : "n/a")
            + "\",\"area\":" + HullDebugLog.Num(result != null ? SurfaceArea(result) : -1.0) + "}", "S1,K1");
        return result;
    }

    /// <summary>
    /// Unit vector in the host face, perpendicular to the edge, pointing away from the face.
    /// </summary>
    private static Vector3d OutwardTangent(Brep brep, BrepEdge edge, double t)
    {
        int[] faces = edge.AdjacentFaces();
        if (faces == null || faces.Length == 0)
            return Vector3d.Unset;

        BrepFace face = brep.Faces[faces[0]];
        Point3d p = edge.PointAt(t);
        if (!face.ClosestPoint(p, out double u, out double v))
            return Vector3d.Unset;

        // The normal crossed with the edge tangent lies in the face and at right angles to the
        // edge. Its sign depends on the edge direction and the face orientation, so it is checked
        // below.
        Vector3d outward = Vector3d.CrossProduct(face.NormalAt(u, v), edge.TangentAt(t));
        if (!outward.Unitize())
            return Vector3d.Unset;

        // Step a little toward the face's parameter centre; the outward vector
        // must point away from it.
        Interval du = face.Domain(0);
        Interval dv = face.Domain(1);
        double towardU = du.Mid - u;
        double towardV = dv.Mid - v;
        double len = Math.Sqrt(towardU * towardU + towardV * towardV);
        if (len <= 0.0)
            return outward;

        // The test step is 1 % of the smaller parameter span, taken toward the domain centre. A
        // step that agrees with the outward vector flips it. At the exact centre, the vector is
        // returned unchecked.
        double step = 0.01 * Math.Min(du.Length, dv.Length);
        Vector3d inward = face.PointAt(u + towardU / len * step, v + towardV / len * step) - p;
        if (inward.IsValid && outward * inward > 0.0)
            outward = -outward;
        return outward;
    }

    private static bool KneeRisesIntoSheer(Vector3d tan0, Vector3d tan1)
        => tan0.IsValid && tan1.IsValid && tan0.Z > KneeBlendStartZ && tan1.Z > KneeBlendStartZ;

    private static Vector3d KneeBlendedTangent(Brep brep, BrepEdge edge, double t, Vector3d natural)
    {
        Vector3d waterline = WaterlineTangent(brep, edge, t, natural);
        if (!natural.IsValid || !waterline.IsValid)
            return waterline;

        // Example: natural.Z 0.425 gives w = 0.175 / 0.35 = 0.5, the smoothstep keeps 0.5, and the
        // result is an even mix. If the natural tangent is invalid, the waterline value, which may
        // itself be that input, is returned.
        double w = (natural.Z - KneeBlendStartZ) / (KneeBlendFullZ - KneeBlendStartZ);
        if (w <= 0.0)
            return waterline;
        if (w >= 1.0)
            return natural;

        w = w * w * (3.0 - 2.0 * w);
        Vector3d blended = waterline * (1.0 - w) + natural * w;
        if (!blended.Unitize())
            return waterline;
        return blended;
    }

    private static double StationParameter(BrepEdge edge, Interval domain, double s, bool stemCtx)
    {
        // Arc-length stations are used only for bow contexts in waterline mode.
        if (!stemCtx || !WaterlineStemHandles)
            return domain.ParameterAt(s);

        var sorted = new Interval(Math.Min(domain.T0, domain.T1), Math.Max(domain.T0, domain.T1));
        // For a backward domain the fraction is mirrored, since lengths are measured from the low
        // end. Domain (10, 0) with s = 0.25 asks for 0.75 of the length on [0, 10], which is a
        // quarter of the way from the T0 = 10 end.
        double normalized = domain.T0 <= domain.T1 ? s : 1.0 - s;
        if (edge.NormalizedLengthParameter(normalized, out double t, sorted))
            return t;
        return domain.ParameterAt(s);
    }

    private static Vector3d WaterlineTangent(Brep brep, BrepEdge edge, double t, Vector3d outward)
    {
        int[] faces = edge.AdjacentFaces();
        if (faces == null || faces.Length == 0)
            return outward;

        BrepFace face = brep.Faces[faces[0]];
        if (!face.ClosestPoint(edge.PointAt(t), out double u, out double v))
            return outward;

        // The normal crossed with Z is horizontal and lies in the face, so it follows the local
        // waterline. It is turned to point toward -X.
        Vector3d waterline = Vector3d.CrossProduct(face.NormalAt(u, v), Vector3d.ZAxis);
        if (waterline.Length < MinWaterlineSlope || !waterline.Unitize())
            return outward;
        if (waterline.X > 0.0)
            waterline = -waterline;
        return waterline;
    }

    private static void OrientHandlesTowardEachOther(
        ref Vector3d tan0, ref Vector3d tan1, Point3d p0, Point3d p1, bool bowBlend = false)
    {
        Vector3d toward = p1 - p0;
        // Coincident points leave the tangents untouched and not unitized.
        if (!toward.Unitize())
            return;
        ClampHandle(ref tan0, toward, bowBlend);
        ClampHandle(ref tan1, -toward, bowBlend);
    }

    private static void ClampHandle(ref Vector3d tan, Vector3d towardOther, bool bowBlend)
    {
        if (!tan.IsValid)
            return;

        tan.Unitize();
        // After unitizing, a handle pointing clearly away from the other point is reversed.
        if (tan * towardOther < -HandleFlipDeadband)
            tan = -tan;

        // A steep handle across a near-level gap is flattened.
        if (Math.Abs(tan.Z) > 0.7 && Math.Abs(towardOther.Z) < 0.35)
        {
            tan.Z = 0.0;
            if (!tan.Unitize())
                tan = towardOther;
            else if (tan * towardOther < -HandleFlipDeadband)
                tan = -tan;
        }

        // Bow handles are finally forced to point toward -X, which can undo the earlier turn
        // toward the other point.
        if (bowBlend && tan.X > 0.0)
            tan = -tan;
    }

    private static void AlignStationEnds(List<Curve> stations)
    {
        if (stations == null || stations.Count < 2)
            return;

        // The first valid curve sets the direction, and the others are reversed in place.
        Curve? reference = null;
        foreach (Curve c in stations)
        {
            if (c != null && c.IsValid)
            {
                reference = c;
                break;
            }
        }
        if (reference == null)
            return;

        Point3d start = reference.PointAtStart;
        Point3d end = reference.PointAtEnd;
        foreach (Curve c in stations)
        {
            if (c == null || !c.IsValid || c == reference)
                continue;
            double same = start.DistanceTo(c.PointAtStart) + end.DistanceTo(c.PointAtEnd);
            double crossed = start.DistanceTo(c.PointAtEnd) + end.DistanceTo(c.PointAtStart);
            if (crossed < same)
                c.Reverse();
        }
    }

    private static bool IsCrossedPairing(BrepEdge edge0, BrepEdge edge1)
    {
        Point3d s0 = edge0.PointAtStart;
        Point3d e0 = edge0.PointAtEnd;
        Point3d s1 = edge1.PointAtStart;
        Point3d e1 = edge1.PointAtEnd;
        // The pairing is crossed when linking start to end costs less in total distance than
        // linking start to start.
        return s0.DistanceTo(e1) + e0.DistanceTo(s1) < s0.DistanceTo(s1) + e0.DistanceTo(e1);
    }

    private static Brep? RuledFallback(BrepEdge edge0, BrepEdge edge1, string name)
    {
        Curve rail0 = edge0.DuplicateCurve();
        Curve rail1 = edge1.DuplicateCurve();
        // rail1 is reversed when crossed pairing is shorter, so the straight loft does not twist.
        double aligned = rail0.PointAtStart.DistanceTo(rail1.PointAtStart) + rail0.PointAtEnd.DistanceTo(rail1.PointAtEnd);
        double crossed = rail0.PointAtStart.DistanceTo(rail1.PointAtEnd) + rail0.PointAtEnd.DistanceTo(rail1.PointAtStart);
        if (crossed < aligned)
            rail1.Reverse();

        HullDebugLog.Log("HullBlendBuilder.cs:RuledFallback", "ruled fallback rail pairing",
            "{\"context\":\"" + name + "\",\"aligned\":" + HullDebugLog.Num(aligned)
            + ",\"crossed\":" + HullDebugLog.Num(crossed)
            + ",\"reversed\":" + (crossed < aligned ? "true" : "false") + "}", "S2");
        return HullSurfaceBuilder.StraightLoft(rail0, rail1, name);
    }

    private static void LogEdgePair(string context, BrepEdge edge0, BrepEdge edge1, string tag)
    {
        // Records the edge pair's endpoints, lengths and pairing distances to the debug log.
        Curve rail0 = edge0.DuplicateCurve();
        Curve rail1 = edge1.DuplicateCurve();
        double aligned = rail0.PointAtStart.DistanceTo(rail1.PointAtStart) + rail0.PointAtEnd.DistanceTo(rail1.PointAtEnd);
        double crossed = rail0.PointAtStart.DistanceTo(rail1.PointAtEnd) + rail0.PointAtEnd.DistanceTo(rail1.PointAtStart);

        HullDebugLog.Log("HullBlendBuilder.cs:LogEdgePair", "blend input edge pair",
            "{\"context\":\"" + context
            + "\",\"e0Start\":" + HullDebugLog.Pt(rail0.PointAtStart)
            + ",\"e0End\":" + HullDebugLog.Pt(rail0.PointAtEnd)
            + ",\"e0Len\":" + HullDebugLog.Num(rail0.GetLength())
            + ",\"e1Start\":" + HullDebugLog.Pt(rail1.PointAtStart)
            + ",\"e1End\":" + HullDebugLog.Pt(rail1.PointAtEnd)
            + ",\"e1Len\":" + HullDebugLog.Num(rail1.GetLength())
            + ",\"aligned\":" + HullDebugLog.Num(aligned)
            + ",\"crossed\":" + HullDebugLog.Num(crossed)
            + ",\"pairingIsCrossed\":" + (crossed < aligned ? "true" : "false") + "}", tag);
    }

    private static string Extents(Brep b)
    {
        BoundingBox box = b.GetBoundingBox(accurate: true);
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "X {0:F1}..{1:F1} Y {2:F1}..{3:F1} Z {4:F1}..{5:F1}",
            box.Min.X, box.Max.X, box.Min.Y, box.Max.Y, box.Min.Z, box.Max.Z);
    }

    private static double SurfaceArea(Brep b)
    {
        // Returns -1 when the area cannot be computed.
        AreaMassProperties? props = AreaMassProperties.Compute(b);
        if (props != null)
            return props.Area;
        return -1.0;
    }

    /// <summary>
    /// Number of sampled normals on the first face that point against the first valid
    /// sample; -1 for a Brep without faces.
    /// </summary>
    private static int TwistCount(Brep b)
    {
        if (b.Faces.Count == 0)
            return -1;

        // Sampling covers the whole underlying surface domain on a 5 × 5 grid, trims ignored. The
        // first valid normal is the reference, and any later normal with a negative dot product
        // counts as flipped.
        Surface srf = b.Faces[0].UnderlyingSurface();
        Interval du = srf.Domain(0);
        Interval dv = srf.Domain(1);
        Vector3d reference = Vector3d.Unset;
        int flipped = 0;
        for (int i = 0; i < 5; i++)
        {
            for (int j = 0; j < 5; j++)
            {
                Vector3d n = srf.NormalAt(du.ParameterAt(i / 4.0), dv.ParameterAt(j / 4.0));
                if (!n.IsValid || n.IsZero)
                    continue;
                n.Unitize();
                if (reference == Vector3d.Unset)
                    reference = n;
                else if (reference * n < 0.0)
                    flipped++;
            }
        }
        return flipped;
    }

    /// <summary>Result of closing a stem blend against its profile cutters.</summary>
    public sealed class StemProfileClosure
    {
        /// <summary>
        /// Stem holds the closed blend, or the input when closing did not change it.
        /// </summary>
        public Brep? Stem;
        /// <summary>
        /// Where this file sets TopCut or BottomCut, it sets the matching edge with it.
        /// </summary>
        public Curve? TopEdge;
        public Curve? BottomEdge;
        public bool TopCut;
        public bool BottomCut;
    }

    private sealed class SideToSideStations
    {
        public int ExtraForefootCount;
        /// <summary>
        /// Stations and ControlPts are filled in parallel, except that garboard stations add a
        /// control point only when their apex is valid.
        /// </summary>
        public readonly List<Curve> Stations = new List<Curve>();
        public readonly List<Point3d> ControlPts = new List<Point3d>();
        /// <summary>
        /// Unset means that end has no apex and the loft stays open there.
        /// </summary>
        public Point3d ApexStart = Point3d.Unset;
        public Point3d ApexEnd = Point3d.Unset;
    }
}
