using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace RalvoNix.HullFairing;

/// <summary>
/// Straight 2-edge loft builder shared by the deck surface and the station-derived hull shell,
/// plus split and edge-lookup helpers for hull panels.
/// </summary>
public static class HullSurfaceBuilder
{
    /// <summary>
    /// Builds a straight 2-edge loft between curves <paramref name="a"/> and <paramref name="b"/>
    /// matching Rhino's Loft command with Type=Straight and no extra control points.
    /// Equivalent to RhinoCommon's <c>Brep.CreateFromLoft(curves, …, LoftType.Straight, false)</c>.
    /// Direction: the supplied curve order defines the parametric U direction of the surface.
    /// </summary>
    public static Brep StraightLoft(Curve a, Curve b, string panelNameForErrors)
    {
        // Only b is aligned and copied. Curve a is passed to the loft as given and sets the U
        // direction.
        Curve cBRef = AlignDirection(a, b);

        Brep[] loft = Brep.CreateFromLoft(
            new[] { a, cBRef },
            Point3d.Unset, Point3d.Unset,
            LoftType.Straight, closed: false);

        if (loft == null || loft.Length == 0)
        {
            throw new InvalidOperationException(
                $"Loft failed for panel '{panelNameForErrors}'.");
        }

        // Only the first Brep of the loft result is returned.
        return loft[0];
    }

    /// <summary>Same as <see cref="StraightLoft"/> but returns null instead of throwing and handles degenerate rails.</summary>
    public static Brep? TryStraightLoft(Curve a, Curve b, string panelNameForErrors)
    {
        if (a == null || b == null || !a.IsValid || !b.IsValid)
        {
            return null;
        }

        try
        {
            // Rails shorter than 1e-6 model units are treated as degenerate.
            if (a.GetLength() < 1e-6 || b.GetLength() < 1e-6)
            {
                return null;
            }

            return StraightLoft(a, b, panelNameForErrors);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Multi-rail loft across 2+ input curves - typically the centerline plus N station curves.
    /// Every rail is direction-aligned to the first one before lofting.
    /// </summary>
    /// <param name="rails">2+ rails (e.g. centerline + stations); each is direction-aligned to rails[0].</param>
    /// <param name="loftType">Rhino loft style.</param>
    /// <param name="panelNameForErrors">Used in error messages.</param>
    public static Brep MultiRailLoft(IList<Curve> rails, LoftType loftType, string panelNameForErrors)
    {
        if (rails == null || rails.Count < 2)
        {
            throw new ArgumentException(
                $"Panel '{panelNameForErrors}' needs at least 2 rails to loft " +
                $"(got {(rails != null ? rails.Count : 0)}).");
        }

        // Each rail is aligned to rails[0], not to its neighbour. rails[0] itself goes in
        // unchanged.
        var aligned = new List<Curve>(rails.Count) { rails[0] };
        for (int i = 1; i < rails.Count; i++)
        {
            aligned.Add(AlignDirection(rails[0], rails[i]));
        }

        Brep[] loft = Brep.CreateFromLoft(
            aligned,
            Point3d.Unset, Point3d.Unset,
            loftType, closed: false);

        if (loft == null || loft.Length == 0 || loft[0] == null || !loft[0].IsValid)
        {
            throw new InvalidOperationException(
                $"Loft failed for panel '{panelNameForErrors}' across {rails.Count} rails ({loftType}).");
        }

        return loft[0];
    }

    /// <summary>
    /// Splits a single-face hull shell lengthwise along the mid iso-curve with the larger X extent
    /// and returns the two largest resulting pieces (largest area first).
    /// </summary>
    public static bool TrySplitLengthwiseKeepTrims(Brep shell, double tolerance, out Brep? halfA, out Brep? halfB)
    {
        halfA = null;
        halfB = null;
        if (shell == null || !shell.IsValid || shell.Faces.Count != 1)
        {
            return false;
        }

        var face = shell.Faces[0];
        var surf = face.UnderlyingSurface();
        if (surf == null)
        {
            return false;
        }

        var nsRef = surf;
        // Takes the two mid iso-curves and compares their X extent. The one running more along the
        // hull's length becomes the splitter. Example: a U-iso spanning 10 m in X beats a V-iso
        // spanning 0.5 m.
        var isoU = nsRef.IsoCurve(0, nsRef.Domain(1).Mid);
        var isoV = surf.IsoCurve(1, surf.Domain(0).Mid);
        double longU = isoU == null ? 0 : isoU.GetBoundingBox(true).Diagonal.X;
        double longV = isoV == null ? 0 : isoV.GetBoundingBox(true).Diagonal.X;
        // If both iso-curves are null, both lengths are 0 and the null isoU is chosen, which the
        // next check rejects.
        var splitter = longU >= longV ? isoU : isoV;
        if (splitter == null || !splitter.IsValid)
        {
            return false;
        }

        Brep sketch;
        try
        {
            // The split tolerance never goes below 0.01, however small the supplied tolerance is.
            sketch = face.Split(new[] { splitter }, Math.Max(tolerance, 0.01));
        }
        catch
        {
            return false;
        }

        if (sketch == null || sketch.Faces.Count < 2)
        {
            return false;
        }

        var pieces = new List<(Brep Brep, double Area)>();
        foreach (var f in sketch.Faces)
        {
            var p = f.DuplicateFace(false);
            if (p == null || !p.IsValid)
            {
                continue;
            }

            var amp = AreaMassProperties.Compute(p);
            // A piece whose area cannot be computed gets area 0, so it sorts last.
            pieces.Add((p, amp?.Area ?? 0));
        }

        if (pieces.Count < 2)
        {
            return false;
        }

        // Descending by area. Any pieces beyond the two largest are discarded.
        pieces.Sort((x, y) => y.Area.CompareTo(x.Area));
        halfA = pieces[0].Brep;
        halfB = pieces[1].Brep;
        return true;
    }

    /// <summary>
    /// Splits a panel into starboard / port halves. Uses the panel's own faces when it already has
    /// two or more; otherwise isotrims the normalized surface at U 0–0.5 / 0.5–1, then V.
    /// </summary>
    public static bool IsotrimLengthwiseHalves(Brep spanning, double tolerance, IList<string>? messages, out Brep? starboardHalf, out Brep? portHalf, string label = "Isotrim")
    {
        starboardHalf = null;
        portHalf = null;
        if (spanning == null || !spanning.IsValid)
        {
            messages?.Add(label + ": Isotrim failed (invalid panel).");
            return false;
        }

        // Works on a duplicate so that ShrinkFaces does not alter the caller's panel.
        var dup = spanning.DuplicateBrep();
        if (dup == null || !dup.IsValid)
        {
            messages?.Add(label + ": Isotrim failed (duplicate).");
            return false;
        }

        // Shrink the faces to their trimmed extents before splitting.
        dup.Faces.ShrinkFaces();

        if (TryAssignTwoFaces(dup, out starboardHalf, out portHalf))
        {
            return true;
        }

        if (dup.Faces.Count < 1)
        {
            messages?.Add(label + ": Isotrim failed (no faces).");
            return false;
        }

        var face0 = dup.Faces[0];
        // Falls back to converting the underlying surface when the face itself gives no NURBS
        // form.
        var ns = (face0.ToNurbsSurface() as NurbsSurface) ?? ((face0.UnderlyingSurface() as Surface)?.ToNurbsSurface());
        if (ns == null || !ns.IsValid)
        {
            messages?.Add(label + ": Isotrim failed (no NURBS).");
            return false;
        }

        // Normalizing both domains makes 0.5 the parametric midpoint. That is not necessarily the
        // midpoint by arc length.
        ns.SetDomain(0, new Interval(0.0, 1.0));
        ns.SetDomain(1, new Interval(0.0, 1.0));

        // Splitting across U is tried before V. Only the first valid pair is used.
        if (TryNormalizedIsotrim(ns, trimU: true, out starboardHalf, out portHalf))
        {
            return true;
        }

        if (TryNormalizedIsotrim(ns, trimU: false, out starboardHalf, out portHalf))
        {
            return true;
        }

        messages?.Add(label + ": Isotrim failed.");
        return false;
    }

    private static bool TryAssignTwoFaces(Brep brep, out Brep? starboardHalf, out Brep? portHalf)
    {
        starboardHalf = null;
        portHalf = null;
        if (brep == null || brep.Faces.Count < 2)
        {
            return false;
        }

        // With exactly two faces, the face with the higher mean Y becomes starboard. On a tie the
        // first face is starboard.
        if (brep.Faces.Count == 2)
        {
            var add0 = brep.Faces[0].DuplicateFace(false);
            var add1 = brep.Faces[1].DuplicateFace(false);
            if (add0 == null || add1 == null || !add0.IsValid || !add1.IsValid)
            {
                return false;
            }

            if (MeanY(add0) >= MeanY(add1))
            {
                starboardHalf = add0;
                portHalf = add1;
            }
            else
            {
                starboardHalf = add1;
                portHalf = add0;
            }

            return true;
        }

        var starFaces = new List<Brep>();
        var portFaces = new List<Brep>();
        foreach (var f in brep.Faces)
        {
            var one = f.DuplicateFace(false);
            if (one == null || !one.IsValid)
            {
                continue;
            }

            // With three or more faces, each face is classed by the sign of its own mean Y. A face
            // centred exactly on Y = 0 counts as starboard.
            if (MeanY(one) >= 0)
            {
                starFaces.Add(one);
            }
            else
            {
                portFaces.Add(one);
            }
        }

        // Both sides must receive at least one face, or the split is refused.
        if (starFaces.Count == 0 || portFaces.Count == 0)
        {
            return false;
        }

        var sJoined = Brep.JoinBreps(starFaces, 0.01);
        var pJoined = Brep.JoinBreps(portFaces, 0.01);
        // Only the first joined piece is kept. If joining fails, the first face on that side is
        // used alone.
        starboardHalf = sJoined != null && sJoined.Length > 0 ? sJoined[0] : starFaces[0];
        portHalf = pJoined != null && pJoined.Length > 0 ? pJoined[0] : portFaces[0];
        return starboardHalf != null && portHalf != null && starboardHalf.IsValid && portHalf.IsValid;
    }

    /// <summary>Isotrim on a normalized surface (U in [0,1], V in [0,1]).</summary>
    private static bool TryNormalizedIsotrim(NurbsSurface ns, bool trimU, out Brep? starboardHalf, out Brep? portHalf)
    {
        starboardHalf = null;
        portHalf = null;
        var s0 = trimU
            ? ns.Trim(new Interval(0.0, 0.5), ns.Domain(1))
            : ns.Trim(ns.Domain(0), new Interval(0.0, 0.5));
        var s1 = trimU
            ? ns.Trim(new Interval(0.5, 1.0), ns.Domain(1))
            : ns.Trim(ns.Domain(0), new Interval(0.5, 1.0));
        if (s0 == null || s1 == null || !s0.IsValid || !s1.IsValid)
        {
            return false;
        }

        // Each half is built from a bare surface trim, so the face's trim curves are not carried
        // over.
        var b0 = Brep.CreateFromSurface(s0);
        var b1 = Brep.CreateFromSurface(s1);
        if (b0 == null || b1 == null || !b0.IsValid || !b1.IsValid)
        {
            return false;
        }

        AssignByMeanY(b0, b1, out starboardHalf, out portHalf);
        return true;
    }

    /// <summary>Starboard = higher mean-y (positive y = starboard).</summary>
    private static void AssignByMeanY(Brep a, Brep b, out Brep starboardHalf, out Brep portHalf)
    {
        if (MeanY(a) >= MeanY(b))
        {
            starboardHalf = a;
            portHalf = b;
        }
        else
        {
            starboardHalf = b;
            portHalf = a;
        }
    }

    private static double MeanY(Brep brep)
    {
        if (brep == null || !brep.IsValid)
        {
            return 0;
        }

        // Uses the bounding-box mid-Y, not the area centroid. The centroid is only used when the
        // box is invalid.
        var bbox = brep.GetBoundingBox(accurate: true);
        if (bbox.IsValid)
        {
            return 0.5 * (bbox.Min.Y + bbox.Max.Y);
        }

        var amp = AreaMassProperties.Compute(brep);
        return amp != null ? amp.Centroid.Y : 0;
    }

    /// <summary>
    /// Splits a round-bilge shell into topside and bottom: at a horizontal plane when Up from Datum
    /// applies (or Down from sheer is not positive), otherwise at the Down from sheer distance.
    /// </summary>
    /// <returns>False when the split fails.</returns>
    public static bool TrySplitRoundBilgeTopBottom(
        Brep shell,
        Curve? sheerStarboard,
        Curve? sheerPort,
        Transform mirrorXZ,
        double? tbDistCm,
        double stemBlendF,
        double tolerance,
        out Brep? topside,
        out Brep? bottom,
        out Curve? tbDistRail,
        IList<string>? messages,
        double? upFromDatumCm = null)
    {
        topside = null;
        bottom = null;
        tbDistRail = null;
        if (shell == null || !shell.IsValid)
        {
            return false;
        }

        if (PreferHorizontalTopsideSplit(tbDistCm, upFromDatumCm))
        {
            // Converts cm to mm for the plane height. Example: 45 cm Up from Datum gives a plane
            // at Z = 450 mm.
            double samDownMm = upFromDatumCm.GetValueOrDefault() * 10.0;
            // Only this case is reached: Down from sheer ≤ 0 and Up from Datum > 0, since sheer >
            // 0 with datum ≤ 0 takes the sheer path.
            double dCm = tbDistCm.GetValueOrDefault();
            double downCm = upFromDatumCm.GetValueOrDefault();
            if (dCm > 0 && downCm > 0)
            {
                messages?.Add(
                    "Topside Split: Up from Datum WL takes precedence over Down from sheer — XY plane at Z = " +
                    samDownMm.ToString("F0") + " mm.");
            }
            else if (dCm <= 0 && downCm <= 0)
            {
                messages?.Add("Topside Split: both 0 — XY world plane at Z = 0.");
            }
            else
            {
                messages?.Add(
                    "Topside Split: Down from sheer is 0 — XY plane at Z = " +
                    samDownMm.ToString("F0") + " mm (" + upFromDatumCm.GetValueOrDefault().ToString("G") + " cm Up from Datum).");
            }

            if (HullBlendBuilder.TrySplitAtHorizontalPlane(shell, samDownMm, tolerance, out var topS, out var botS, "Round bilge shell", messages)
                && topS != null && botS != null)
            {
                topside = topS;
                bottom = botS;
                return true;
            }

            return false;
        }

        // The sheer curve is only needed on the sheer-distance path. The horizontal split above
        // ignores both sheer curves.
        if (sheerStarboard == null || !sheerStarboard.IsValid)
        {
            return false;
        }

        // On this path PreferHorizontalTopsideSplit was false, so Down from sheer is positive
        // here. Example: 12 cm gives 120 mm.
        double tbDistMm = tbDistCm.GetValueOrDefault() * 10.0;
        double extendMm = HullBlendBuilder.ProfileExtendMm(sheerStarboard, stemBlendF, tolerance);
        if (HullTopsideSplit.TrySplit(shell, sheerStarboard, sheerPort, mirrorXZ, tbDistMm, extendMm, tolerance,
                out topside, out bottom, out tbDistRail, messages)
            && topside != null && bottom != null)
        {
            return true;
        }

        // There is deliberately no horizontal-plane retry after a failed sheer split. The caller
        // gets false.
        messages?.Add("Round bilge Down from sheer geodesic/station split failed — not falling back to an XY plane.");
        return false;
    }

    /// <summary>
    /// Up from Datum above Down from sheer (or sheer not positive) uses a true horizontal WL plane; otherwise the sheer-distance split.
    /// </summary>
    public static bool PreferHorizontalTopsideSplit(double? downFromSheerCm, double? upFromDatumCm) =>
        (downFromSheerCm ?? 0) <= 0 || (upFromDatumCm ?? 0) > 0;

    /// <summary>Public alias for <see cref="AlignDirection"/>.</summary>
    public static Curve AlignCurveDirection(Curve a, Curve b) => AlignDirection(a, b);

    /// <summary>
    /// Aligns curve b's parametric direction so its closer endpoints sit near curve a's
    /// corresponding endpoints.
    /// </summary>
    private static Curve AlignDirection(Curve a, Curve b)
    {
        // Works on a copy, so the caller's curve b is never reversed in place.
        var bDup = b.DuplicateCurve();
        double startStart = a.PointAtStart.DistanceTo(bDup.PointAtStart);
        double endEnd = a.PointAtEnd.DistanceTo(bDup.PointAtEnd);
        double startEnd = a.PointAtStart.DistanceTo(bDup.PointAtEnd);
        double endStart = a.PointAtEnd.DistanceTo(bDup.PointAtStart);

        // Reverses b when pairing a's start with b's end is shorter overall. Example: a runs
        // (0,0)→(10,0) and b runs (10,5)→(0,5); same-end sum ≈ 22.4 and cross sum = 10, so b is
        // reversed. Without this the loft twists into a bow-tie. On a tie b keeps its direction.
        if (startEnd + endStart < startStart + endEnd)
        {
            bDup.Reverse();
        }

        return bDup;
    }

    public static Brep BuildFlatDeck(Curve sheerCrvStarboard, Transform mirrorXZ)
    {
        // The port sheer is a mirrored copy, so the starboard curve is not transformed.
        var sheerCrvPort = sheerCrvStarboard.DuplicateCurve();
        sheerCrvPort.Transform(mirrorXZ);
        return StraightLoft(sheerCrvStarboard, sheerCrvPort, "Deck (flat)");
    }

    public static BrepEdge FindEdgeAtAnchor(Brep brep, Point3d anchor, double tolerance)
    {
        if (brep == null || brep.Edges.Count == 0)
        {
            throw new ArgumentException("Brep has no edges to search.");
        }

        BrepEdge? best = null;
        double bestDist = double.MaxValue;
        foreach (var edge in brep.Edges)
        {
            // An edge is measured only at its endpoints, not along its length. Ties keep the
            // earlier edge.
            double d = Math.Min(edge.PointAtStart.DistanceTo(anchor), edge.PointAtEnd.DistanceTo(anchor));
            if (d < bestDist)
            {
                bestDist = d;
                best = edge;
            }
        }

        // Accepts up to 100 × tolerance. Example: a tolerance of 0.01 allows 1 unit.
        if (best == null || bestDist > tolerance * 100)
        {
            throw new InvalidOperationException($"No edge found within tolerance of anchor {anchor}.");
        }

        return best;
    }

    /// <summary>
    /// Finds the bow edge of a panel nearest the tip curve.
    /// Restricts to the bow region (edge midpoints within 35% of the panel length from the
    /// forward, low-X end). A small Z bias breaks ties between co-incident edges.
    /// </summary>
    /// <param name="brep">Hull panel whose edges should be searched.</param>
    /// <param name="tipCurve">The bow tip reference curve (Tip input). Edge closest to this
    /// curve in 3D space, with the Z bias, wins.</param>
    /// <param name="tolerance">Doc absolute tolerance.</param>
    /// <param name="preferHigherZ">If true, ties + near-ties prefer the edge with higher
    /// midpoint Z - typically the sheer (upper) edge at the bow.</param>
    public static BrepEdge FindBowEdgeNearCurve(Brep brep, Curve tipCurve, double tolerance, bool preferHigherZ)
    {
        if (brep == null || brep.Edges.Count == 0 || tipCurve == null)
        {
            throw new ArgumentException("brep and tipCurve are required.");
        }

        var bbox = brep.GetBoundingBox(accurate: true);
        double fullWidth = bbox.Max.X - bbox.Min.X;
        // The bow region covers edges whose midpoint is no further than max(35% of length, 1.0)
        // past the lowest X. Example: X from 0 to 10000 gives a limit of 3500.
        double bowOnlyMinX = bbox.Min.X + Math.Max(fullWidth * 0.35, 1.0);

        BrepEdge? best = null;
        double bestScore = double.MaxValue;
        foreach (var edge in brep.Edges)
        {
            var mid = edge.PointAtNormalizedLength(0.5);
            if (mid.X > bowOnlyMinX)
            {
                continue;
            }

            if (!tipCurve.ClosestPoint(mid, out double t))
            {
                continue;
            }

            double d = mid.DistanceTo(tipCurve.PointAt(t));

            // Tiny Z bias so the sheer beats the centreline when both are coincident with the tip.
            double score = preferHigherZ ? d - mid.Z * 0.001 : d + mid.Z * 0.001;
            if (score < bestScore)
            {
                bestScore = score;
                best = edge;
            }
        }

        if (best == null)
        {
            // The fallback can still throw when no edge endpoint lies within 100 × tolerance of
            // the tip's midpoint.
            return FindEdgeAtAnchor(brep, tipCurve.PointAtNormalizedLength(0.5), tolerance);
        }

        return best;
    }

    /// <summary>GH / native: bow cap edge lies along the two 3D bow-end points of the read-in rails.</summary>
    public static BrepEdge? FindBowEdgeBetweenRails(Brep brep, Curve railA, Curve railB, double tolerance)
    {
        if (TryFindBowEdgeBetweenRails(brep, railA, railB, tolerance, out var e))
        {
            return e;
        }

        if (brep != null && brep.Edges.Count != 0)
        {
            return FindBowCapEdge(brep);
        }

        return null;
    }

    /// <summary>Bow cap edge from sheer / datum rail end points (not panel Z geometry).</summary>
    public static bool TryFindBowEdgeBetweenRails(Brep brep, Curve railA, Curve railB, double tolerance, out BrepEdge? bowEdge)
    {
        bowEdge = null;
        if (brep == null || brep.Edges.Count == 0)
        {
            return false;
        }

        if (railA == null || !railA.IsValid || railB == null || !railB.IsValid)
        {
            return false;
        }

        // True bow end of a rail is its *low-X* end, whichever way the rail runs.
        var pA = BowPoint(railA);
        var pB = BowPoint(railB);
        // The gap is max(200 × tolerance, 80). An edge is accepted when its endpoint distances sum
        // to at most twice that. Example: a tolerance of 0.01 gives a gap of 80 and a limit of
        // 160.
        double gap = Math.Max(tolerance * 200.0, 80.0);

        BrepEdge? best = null;
        double bestScore = double.MaxValue;
        foreach (var edge in brep.Edges)
        {
            var p0 = edge.PointAtStart;
            var p1 = edge.PointAtEnd;
            // Both endpoint pairings are scored, so the edge's direction does not matter.
            double d = Math.Min(
                p0.DistanceTo(pA) + p1.DistanceTo(pB),
                p0.DistanceTo(pB) + p1.DistanceTo(pA));
            if (d < bestScore)
            {
                bestScore = d;
                best = edge;
            }
        }

        if (best == null || bestScore > gap * 2.0)
        {
            return false;
        }

        bowEdge = best;
        return true;
    }

    private static Point3d BowPoint(Curve rail)
    {
        var s = rail.PointAtStart;
        var e = rail.PointAtEnd;
        // On equal X the start point is used.
        return s.X <= e.X ? s : e;
    }

    /// <summary>
    /// Locates the bow edge of an open hull shell.
    ///
    /// Cap edges are detected by length, not X-extent: caps are shorter than 90% of the longest
    /// edge (the long sheer / tuck / centreline rails). Of the cap edges whose midpoint lies in the
    /// bow region (within 35% of the length from the low-X end), the most-forward (smallest-X)
    /// one is the bow stem. When no such cap edge exists, falls back to the most-forward edge.
    /// </summary>
    public static BrepEdge FindBowCapEdge(Brep brep)
    {
        return TryFindBowCapEdge(brep, out var cap) && cap != null ? cap : FindForwardEdge(brep);
    }

    /// <summary>True when a short forward cap edge exists (bow stem). False for open bow-less hulls.</summary>
    public static bool TryFindBowCapEdge(Brep brep, out BrepEdge? bowCap)
    {
        bowCap = null;
        if (brep == null || brep.Edges.Count == 0)
        {
            return false;
        }

        var bbox = brep.GetBoundingBox(accurate: true);
        if (!bbox.IsValid)
        {
            return false;
        }

        double fullWidth = bbox.Max.X - bbox.Min.X;
        double bowOnlyMinX = bbox.Min.X + Math.Max(fullWidth * 0.35, 1.0);

        double maxLen = 0;
        foreach (var edge in brep.Edges)
        {
            double l = edge.GetLength();
            if (l > maxLen)
            {
                maxLen = l;
            }
        }

        // A "cap" edge is one that's clearly shorter than the long sheer/tuck/CL rails.
        double capThreshold = maxLen * 0.9;

        BrepEdge? best = null;
        double bestX = double.MaxValue;
        foreach (var edge in brep.Edges)
        {
            if (edge.GetLength() >= capThreshold)
            {
                continue;
            }

            var mid = edge.PointAtNormalizedLength(0.5);
            if (mid.X > bowOnlyMinX)
            {
                continue;
            }

            if (mid.X < bestX)
            {
                bestX = mid.X;
                best = edge;
            }
        }

        if (best == null)
        {
            return false;
        }

        bowCap = best;
        return true;
    }

    /// <summary>
    /// Upper / lower straight bow caps on a topside wedge: the two most-forward short edges in the
    /// bow region, ordered by midpoint X.
    /// </summary>
    public static bool TryFindStraightTopsideBowCaps(
        Brep brep,
        out BrepEdge? upperCap,
        out BrepEdge? lowerCap)
    {
        upperCap = null;
        lowerCap = null;
        if (brep == null || brep.Edges.Count == 0)
        {
            return false;
        }

        var bbox = brep.GetBoundingBox(accurate: true);
        if (!bbox.IsValid)
        {
            return false;
        }

        double fullWidth = bbox.Max.X - bbox.Min.X;
        double bowOnlyMinX = bbox.Min.X + Math.Max(fullWidth * 0.35, 1.0);

        double maxLen = 0;
        foreach (var edge in brep.Edges)
        {
            maxLen = Math.Max(maxLen, edge.GetLength());
        }

        double capThreshold = maxLen * 0.9;
        var capCandidates = new List<(BrepEdge Edge, double MidX)>();
        foreach (var edge in brep.Edges)
        {
            if (edge.GetLength() >= capThreshold)
            {
                continue;
            }

            var mid = edge.PointAtNormalizedLength(0.5);
            if (mid.X > bowOnlyMinX)
            {
                continue;
            }

            capCandidates.Add((edge, mid.X));
        }

        if (capCandidates.Count < 2)
        {
            return false;
        }

        // "Upper" and "lower" follow ascending midpoint X, not Z.
        capCandidates.Sort((a, b) => a.MidX.CompareTo(b.MidX));
        upperCap = capCandidates[0].Edge;
        lowerCap = capCandidates[1].Edge;
        return upperCap != null && lowerCap != null && !ReferenceEquals(upperCap, lowerCap);
    }

    /// <summary>Inverse of <see cref="FindBowCapEdge"/> for the most-aft short cap edge (aft stem).</summary>
    public static BrepEdge FindAftCapEdge(Brep brep)
    {
        if (brep == null || brep.Edges.Count == 0)
        {
            throw new ArgumentException("Brep has no edges to search.");
        }

        double maxLen = 0;
        foreach (var edge in brep.Edges)
        {
            double l = edge.GetLength();
            if (l > maxLen)
            {
                maxLen = l;
            }
        }

        double capThreshold = maxLen * 0.9;

        BrepEdge? best = null;
        double bestX = double.MinValue;
        // Unlike the bow search, there is no region limit here. Any short edge can win if it has
        // the largest midpoint X.
        foreach (var edge in brep.Edges)
        {
            if (edge.GetLength() >= capThreshold)
            {
                continue;
            }

            var mid = edge.PointAtNormalizedLength(0.5);
            if (mid.X > bestX)
            {
                bestX = mid.X;
                best = edge;
            }
        }

        if (best != null)
        {
            return best;
        }

        // Reached only when no edge is under 90% of the longest, for example when all edges are
        // equal. Then the largest midpoint X over all edges wins.
        BrepEdge? fallback = null;
        double largestX = double.MinValue;
        foreach (var edge in brep.Edges)
        {
            var mid = edge.PointAtNormalizedLength(0.5);
            if (mid.X > largestX)
            {
                largestX = mid.X;
                fallback = edge;
            }
        }

        return fallback ?? throw new InvalidOperationException("Could not identify aft edge.");
    }

    /// <summary>Plain "most forward midpoint X" lookup used by aft tuck panels.</summary>
    public static BrepEdge FindForwardEdge(Brep brep)
    {
        if (brep == null || brep.Edges.Count == 0)
        {
            throw new ArgumentException("Brep has no edges to search.");
        }

        BrepEdge? best = null;
        double bestX = double.MaxValue;
        foreach (var edge in brep.Edges)
        {
            var mid = edge.PointAtNormalizedLength(0.5);
            if (mid.X < bestX)
            {
                bestX = mid.X;
                best = edge;
            }
        }

        return best ?? throw new InvalidOperationException("Could not identify forward edge.");
    }

    /// <summary>Forward (smallest midpoint X) edge whose endpoints lie on opposite sides of Y = 0.
    /// Used when no real bow stem loft exists.</summary>
    public static bool TryFindForwardEdgeCrossingCentreline(Brep brep, out BrepEdge? edge)
    {
        edge = null;
        if (brep == null || brep.Edges.Count == 0)
        {
            return false;
        }

        BrepEdge? best = null;
        double bestX = double.MaxValue;
        foreach (var e in brep.Edges)
        {
            var p0 = e.PointAt(e.Domain.T0);
            var p1 = e.PointAt(e.Domain.T1);
            // Tests Y > 0, so an endpoint exactly on Y = 0 counts as the negative side. An edge
            // from Y = 0 to Y = 5 qualifies, while one from −3 to 0 does not.
            bool endpointsStraddleY0 = (p0.Y > 0) != (p1.Y > 0);
            if (!endpointsStraddleY0)
            {
                continue;
            }

            double midX = e.PointAtNormalizedLength(0.5).X;
            if (midX < bestX)
            {
                bestX = midX;
                best = e;
            }
        }

        if (best == null)
        {
            return false;
        }

        edge = best;
        return true;
    }

    /// <summary>Explicit centreline-most edge (mid-Y closest to 0).</summary>
    public static BrepEdge FindCentrelineEdge(Brep brep)
    {
        if (brep == null || brep.Edges.Count == 0)
        {
            throw new ArgumentException("Brep has no edges to search.");
        }

        BrepEdge? best = null;
        double bestAbsY = double.MaxValue;
        foreach (var edge in brep.Edges)
        {
            // Only the midpoint is tested, so an edge whose ends sit far from Y = 0 can still win.
            // Ties keep the first edge.
            var mid = edge.PointAtNormalizedLength(0.5);
            double absY = Math.Abs(mid.Y);
            if (absY < bestAbsY)
            {
                bestAbsY = absY;
                best = edge;
            }
        }

        return best!;
    }

    public static BrepEdge? FindEdgeClosestToCurve(Brep brep, Curve? rail, double tolerance)
    {
        if (brep == null || brep.Edges.Count == 0 || rail == null || !rail.IsValid)
        {
            return null;
        }

        BrepEdge? best = null;
        double bestScore = double.MaxValue;
        // Edges shorter than max(10 × tolerance, 1.0) are skipped before scoring.
        double minLen = Math.Max(tolerance * 10.0, 1.0);
        const int samples = 5;
        foreach (var edge in brep.Edges)
        {
            if (edge.GetLength() < minLen)
            {
                continue;
            }

            double score = 0;
            bool ok = true;
            for (int i = 0; i < samples; i++)
            {
                // Samples at normalized lengths 0, 0.25, 0.5, 0.75 and 1. If any sample fails to
                // project onto the rail, the edge is dropped.
                var p = edge.PointAtNormalizedLength(i / (double)(samples - 1));
                if (!rail.ClosestPoint(p, out double t))
                {
                    ok = false;
                    break;
                }

                score += p.DistanceTo(rail.PointAt(t));
            }

            if (!ok)
            {
                continue;
            }

            score /= samples;
            if (score < bestScore)
            {
                bestScore = score;
                best = edge;
            }
        }

        // An edge is rejected when its mean distance exceeds max(100 × tolerance, 50). Example: a
        // tolerance of 0.01 gives a limit of 50.
        double bailOut = Math.Max(tolerance * 100.0, 50.0);
        if (best == null || bestScore > bailOut)
        {
            return null;
        }

        return best;
    }

    /// <summary>Explicit top-edge lookup used when the stem blend overrides the bow edge.</summary>
    public static BrepEdge FindTopEdge(Brep brep)
    {
        if (brep == null || brep.Edges.Count == 0)
        {
            throw new ArgumentException("Brep has no edges to search.");
        }

        BrepEdge? best = null;
        double bestZ = double.MinValue;
        foreach (var edge in brep.Edges)
        {
            // Uses the midpoint Z only. Ties keep the first edge.
            var mid = edge.PointAtNormalizedLength(0.5);
            if (mid.Z > bestZ)
            {
                bestZ = mid.Z;
                best = edge;
            }
        }

        return best!;
    }

    /// <summary>
    /// Splits a stem-blend Brep into its three meaningful edges by location: the top edge
    /// (highest mean Z, near the centreline), the stem edge (smallest mean X), and the
    /// centreline edge (smallest |mean Y|).
    /// </summary>
    public static void GetStemBlendEdges(Brep stemBlendBrep, out BrepEdge stemEdge, out BrepEdge? centrelineEdge, out BrepEdge topEdge)
    {
        if (stemBlendBrep == null || stemBlendBrep.Edges.Count < 3)
        {
            throw new ArgumentException(
                "Stem blend Brep must have at least 3 edges to resolve stem / centreline / top edges.");
        }

        var edges = new List<BrepEdge>(stemBlendBrep.Edges.Count);
        foreach (var e in stemBlendBrep.Edges)
        {
            edges.Add(e);
        }

        // Top: highest mean Z and located near centreline.
        topEdge = PickAndRemove(edges, e => MeanZ(e) * 1000.0 - Math.Abs(MeanY(e)))!;

        // Stem: smallest mean X.
        stemEdge = PickAndRemove(edges, e => -MeanX(e))!;

        // Centreline: edge near Y=0 (smallest |mean Y|).
        centrelineEdge = edges.Count > 0 ? PickAndRemove(edges, e => -Math.Abs(MeanY(e))) : null;
    }

    private static double MeanX(BrepEdge e)
    {
        // A three-point mean of start, end and length midpoint, not an integral average. MeanY and
        // MeanZ use the same rule.
        var p0 = e.PointAtStart;
        var p1 = e.PointAtEnd;
        var pm = e.PointAtNormalizedLength(0.5);
        return (p0.X + p1.X + pm.X) / 3.0;
    }

    private static double MeanY(BrepEdge e)
    {
        var p0 = e.PointAtStart;
        var p1 = e.PointAtEnd;
        var pm = e.PointAtNormalizedLength(0.5);
        return (p0.Y + p1.Y + pm.Y) / 3.0;
    }

    private static double MeanZ(BrepEdge e)
    {
        var p0 = e.PointAtStart;
        var p1 = e.PointAtEnd;
        var pm = e.PointAtNormalizedLength(0.5);
        return (p0.Z + p1.Z + pm.Z) / 3.0;
    }

    /// <summary>
    /// Pick the edge scoring highest under <paramref name="score"/> from the working list, then
    /// remove it so subsequent picks can't reuse the same edge.
    /// </summary>
    private static BrepEdge PickAndRemove(List<BrepEdge> edges, Func<BrepEdge, double> score)
    {
        BrepEdge? best = null;
        double bestScore = double.MinValue;
        foreach (var e in edges)
        {
            double s = score(e);
            if (s > bestScore)
            {
                bestScore = s;
                best = e;
            }
        }

        // Removing the winner keeps the next pick from returning the same edge. On equal scores
        // the earlier edge wins.
        edges.Remove(best!);
        return best!;
    }

    /// <summary>
    /// Picks the <c>cut_x</c> value used to trim the body panel when stem blend is active.
    /// Uses the smaller of the blend's bow cap and forward edge maximum X; without a blend,
    /// the panel's bow cap edge maximum X.
    /// </summary>
    public static double BlendPanelCutX(Brep panel, Brep? blend, double tolerance)
    {
        if (blend != null && blend.IsValid)
        {
            // Project both the stem edge and the forward-most edge into panel-X space,
            // then take the smaller one.
            var stemEdge = FindBowCapEdge(blend);
            var bbStem = stemEdge.GetBoundingBox(true);
            var forwardEdge = FindForwardEdge(blend);
            var bbForward = forwardEdge.GetBoundingBox(true);
            double stemMax = bbStem.Max.X;
            double forwardMax = bbForward.Max.X;
            // Example: a bow cap max X of 1200 and a forward edge max X of 950 give a cut of 950.
            double cut = Math.Min(stemMax, forwardMax);
            HullDebugLog.Log(
                "HullSurfaceBuilder.cs:BlendPanelCutX",
                "cut from blend bow",
                "{\"cutX\":" + HullDebugLog.Num(cut) +
                ",\"cutFromCap\":" + HullDebugLog.Num(stemMax) +
                ",\"cutFromFwd\":" + HullDebugLog.Num(forwardMax) + "}",
                "H1");
            return cut;
        }

        // Without a valid blend, the cut comes from the panel alone. FindBowCapEdge throws when
        // the panel has no edges.
        var bow = FindBowCapEdge(panel);
        return bow.GetBoundingBox(true).Max.X;
    }

    /// <summary>
    /// Trims <paramref name="panel"/> so its forward region is replaced by the blend surface.
    /// We always retain the panel piece whose bounding-box centroid is most aft — that's the
    /// piece that sits behind the blend's leading edge in the natural topology, regardless of
    /// which corner the kernel ordered the pieces in.
    ///
    /// Tries a small ladder of splitter inflation factors and returns the first split that
    /// produces a meaningful two-piece result. If every attempt fails, returns the panel
    /// unchanged. We use a RELATIVE factor (multiples of the supplied tolerance) instead of a
    /// fixed millimetre value because the panel scale varies widely between hulls.
    /// </summary>
    public static Brep TrimAftOfBlend(Brep panel, Brep blend, double tolerance)
    {
        if (panel == null || !panel.IsValid || blend == null || !blend.IsValid)
        {
            return panel;
        }

        // Try a wide range of overlap factors — covers both very-thin (kernel-precision)
        // and very-thick (multi-millimetre) intersections between panel and blend.
        double[] factors = { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0, 250.0, 500.0, 1000.0, 2500.0, 5000.0, 10000.0 };
        // Example: a tolerance of 0.01 tries split tolerances from 0.01 up to 100. The first
        // two-piece result wins.
        foreach (var f in factors)
        {
            var pieces = panel.Split(blend, tolerance * f);
            var keep = KeepAftPiece(pieces);
            if (keep != null && !ReferenceEquals(keep, panel))
            {
                return keep;
            }
        }

        // The same instance is returned when every attempt fails.
        return panel;
    }

    /// <summary>Of the pieces in a split result, return the one whose bbox centroid is most aft.</summary>
    private static Brep? KeepAftPiece(Brep[] pieces)
    {
        if (pieces == null || pieces.Length < 2)
        {
            return null;
        }

        Brep? best = null;
        double bestX = double.MinValue;
        foreach (var p in pieces)
        {
            // Invalid pieces are skipped. The result is null when none are valid.
            if (p == null || !p.IsValid)
            {
                continue;
            }

            // Uses the bounding-box centre X. The largest X is the most aft, and all other pieces
            // are discarded.
            double cx = p.GetBoundingBox(true).Center.X;
            if (cx > bestX)
            {
                bestX = cx;
                best = p;
            }
        }

        return best;
    }

}
