using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// BD-trim helpers: finds deck edges and stem sheer seams, splits the deck along a chained front boundary
    /// (keeping the aft piece), and logs panel diagnostics.
    /// </summary>
    public static partial class HullBdTrimBuilder
    {
        #region Forward trim — now a deck boundary, not a vertical plane

        /// <summary>
        /// The longest joined run of the panel's naked edges that lies on the deck. If no naked edge lies on it,
        /// the longest joined panel∩deck intersection curve is used instead.
        /// </summary>
        private static Curve DeckTrimEdge(Brep panel, Brep deck, double tol, List<string> msg, string label)
        {
            if (panel == null || !panel.IsValid || deck == null || !deck.IsValid)
            {
                msg.Add("Deck edge " + label + ": panel or deck missing.");
                return null;
            }

            // The join tolerance is never below MaxWorkingTolMm, so a run of deck edges split by
            // gaps up to that size still joins into one curve.
            double joinTol = Math.Max(tol, MaxWorkingTolMm);
            // The distance band is never below 2 mm. An edge counts as "on the deck" when every
            // sampled point is within this band of it.
            double nearMm = Math.Max(tol * BusChineMarginMm, 2.0);
            List<Curve> nearParts = new List<Curve>();
            foreach (BrepEdge e in panel.Edges)
            {
                if (e == null || !e.IsValid || e.Valence != EdgeAdjacency.Naked) continue;
                // An edge must be at least as long as the band to count, so edges shorter than the
                // on-deck test distance are skipped.
                if (e.GetLength() < nearMm) continue;
                // The sample check stops at the first point beyond nearMm, so only its comparison
                // with nearMm is meaningful here.
                if (MaxDeviationFromBrep(e, deck, nearMm) > nearMm) continue;
                nearParts.Add(e.DuplicateCurve());
            }
            Curve d = LongestJoined(nearParts, joinTol);
            if (d != null)
            {
                BoundingBox box = d.GetBoundingBox(true);
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} deck edge: {1} naked edge(s) on deck (≤{2:F1} mm), len={3:F0} mm, X={4:F0}..{5:F0}.",
                    label, nearParts.Count, nearMm, d.GetLength(), box.Min.X, box.Max.X));
                return d;
            }
            // No naked edge lies on the deck — intersect the panel with the deck itself and keep what that gives.
            Curve[] ox;
            Point3d[] px;
            // The fallback runs only when BrepBrep reports success and returns at least one curve.
            // Intersection points alone give no edge.
            if (Rhino.Geometry.Intersect.Intersection.BrepBrep(panel, deck, tol, out ox, out px) && ox != null && ox.Length > 0)
            {
                List<Curve> ks = new List<Curve>();
                for (int i = 0; i < ox.Length; i++) if (ox[i] != null && ox[i].IsValid) ks.Add(ox[i].DuplicateCurve());
                // Of several disjoint intersection runs, only the longest joined one is returned.
                d = LongestJoined(ks, joinTol);
                if (d != null)
                {
                    msg.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0} deck edge: no naked edge on deck — used {0}∩deck, len={1:F0} mm.",
                        label, d.GetLength()));
                    return d;
                }
            }
            msg.Add(label + " deck edge: no naked edge on the deck and no ∩deck curve.");
            return null;
        }

        /// <summary>
        /// The stem panel's sheer seam: among the stem edges with an end within the search radius of the
        /// outboard sheer bow (start of the bow-to-stern sheer rail), the one with the highest mid-height wins.
        /// </summary>
        private static Curve StemSheerProfileSeam(Brep stemPanel, Curve outerSheer, double tol,
            List<string> msg, string label)
        {
            if (stemPanel == null || !stemPanel.IsValid || outerSheer == null || !outerSheer.IsValid)
            {
                msg.Add(label + " sheer seam: stem panel or outboard sheer missing.");
                return null;
            }
            Point3d corner = EnsureBowToStern(outerSheer).PointAtStart;
            // Search radius is 100 × tol with a 5 mm floor: tol 0.01 gives 5 mm, tol 0.1 gives 10
            // mm.
            double radius = Math.Max(tol * 100.0, 5.0);
            // Edges shorter than 10 × tol (at least 1 mm) are ignored, so short slivers at the
            // corner cannot win the height test.
            double work = Math.Max(tol * 10.0, 1.0);
            // Distance alone cannot tell the corners apart, so among the edges in reach the highest one wins.
            Curve seam = null;
            double seamZ = double.NegativeInfinity;
            double seamGap = double.MaxValue;
            int nReach = 0;
            foreach (BrepEdge e in stemPanel.Edges)
            {
                if (e == null || !e.IsValid) continue;
                Curve c = e.DuplicateCurve();
                if (c == null || !c.IsValid || c.GetLength() < work) continue;
                double gap = Math.Min(c.PointAtStart.DistanceTo(corner),
                    c.PointAtEnd.DistanceTo(corner));
                if (gap > radius) continue;
                nReach++;
                // Height is the mean of the two end Z values, not the curve's highest point, so a
                // bulge between the ends does not count.
                double cz = 0.5 * (c.PointAtStart.Z + c.PointAtEnd.Z);
                // Strict comparison means that among edges of equal mid-height the first one
                // enumerated is kept.
                if (cz <= seamZ) continue;           // raised corner
                seamZ = cz;
                seamGap = gap;
                seam = c;
            }
            if (seam == null)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} sheer seam: no stem edge reaches the outboard sheer bow ({1:F0},{2:F0},{3:F0}) within {4:F1} mm.",
                    label, corner.X, corner.Y, corner.Z, radius));
                return null;
            }
            BoundingBox sb = seam.GetBoundingBox(true);
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} sheer seam: master seam picked from {1} edge(s) at the sheer bow, len={2:F0} mm, corner gap {3:F2} mm, X={4:F0}..{5:F0} Y={6:F0}..{7:F0} Z={8:F0}..{9:F0}.",
                label, nReach, seam.GetLength(), seamGap, sb.Min.X, sb.Max.X, sb.Min.Y, sb.Max.Y, sb.Min.Z, sb.Max.Z));
            return seam;
        }

        /// <summary>
        /// Report a stem seam's ends against both sheer rails: the gaps of each end to the outboard and inboard
        /// sheer bows, the far end's height above the inboard bow, and which reading the numbers support.
        /// </summary>
        private static void ReportStemSeamEndpoints(Curve seam, Curve outerSheer, Curve innerSheer, double tol,
            List<string> msg, string label)
        {
            if (seam == null || !seam.IsValid || outerSheer == null || !outerSheer.IsValid) return;
            Point3d s = seam.PointAtStart;
            Point3d e = seam.PointAtEnd;
            // EnsureBowToStern, not the raw outer start, so the result does not depend on the wired rail's direction.
            Point3d outer = EnsureBowToStern(outerSheer).PointAtStart;
            if (innerSheer == null || !innerSheer.IsValid)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} seam ends: start ({1:F1},{2:F1},{3:F1}) end ({4:F1},{5:F1},{6:F1}); outboard sheer bow ({7:F1},{8:F1},{9:F1}) at {10:F2}/{11:F2} mm. Inner sheer rail not resolved (wire both Sheer_S and Sheer_P) — reading undecided.",
                    label, s.X, s.Y, s.Z, e.X, e.Y, e.Z, outer.X, outer.Y, outer.Z,
                    s.DistanceTo(outer), e.DistanceTo(outer)));
                return;
            }
            Point3d inner = EnsureBowToStern(innerSheer).PointAtStart;
            double dsOut = s.DistanceTo(outer), deOut = e.DistanceTo(outer);
            double dsIn = s.DistanceTo(inner), deIn = e.DistanceTo(inner);
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} seam ends: start ({1:F1},{2:F1},{3:F1}) end ({4:F1},{5:F1},{6:F1}). Sheer bows: outboard ({7:F1},{8:F1},{9:F1}), inboard ({10:F1},{11:F1},{12:F1}).",
                label, s.X, s.Y, s.Z, e.X, e.Y, e.Z, outer.X, outer.Y, outer.Z, inner.X, inner.Y, inner.Z));
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} seam end gaps: start→outboard {1:F2}, start→inboard {2:F2}, end→outboard {3:F2}, end→inboard {4:F2} mm.",
                label, dsOut, dsIn, deOut, deIn));
            // The end nearer the outboard sheer bow is the near end; the other one is checked against the inboard bow.
            bool startOutboard = dsOut <= deOut;
            Point3d far = startOutboard ? e : s;
            double dFarIn = startOutboard ? deIn : dsIn;
            BoundingBox sb = seam.GetBoundingBox(true);
            // Same cap as the stem seam search radius (100 × tol, at least 5 mm), so "on the
            // inboard bow" uses the same reach as the seam pick.
            double tol100 = Math.Max(tol * 100.0, 5.0);
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} seam excursion: bbox X={1:F1}..{2:F1} Z={3:F1}..{4:F1}; far end ({5:F1},{6:F1},{7:F1}) is {8:F1} mm above the inboard sheer bow (Z={9:F1}) and {10:F2} mm from it; bbox Zmax is {11:F1} mm above the far end and bbox Xmin {12:F1} mm forward of the outboard sheer bow (X={13:F1}).",
                label, sb.Min.X, sb.Max.X, sb.Min.Z, sb.Max.Z, far.X, far.Y, far.Z,
                far.Z - inner.Z, inner.Z, dFarIn, sb.Max.Z - far.Z, outer.X - sb.Min.X, outer.X));
            // Reading A when the far end is within the cap of the inboard sheer bow, otherwise
            // reading B.
            if (dFarIn <= tol100)
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} seam READING A: far end lands ON the inboard sheer bow ({1:F2} mm ≤ {2:F1} mm cap), so the excursion to X={3:F0}/Z={4:F0} is INTERIOR to a seam spanning two correct corners. The panel is over-built between them — cut the bow at the sheer bow station X={5:F1}.",
                    label, dFarIn, tol100, sb.Min.X, sb.Max.Z, outer.X));
            else
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} seam READING B: far end is {1:F2} mm OFF the inboard sheer bow and {2:F1} mm above it, so the seam does not stop at the raised sheer. The panel was extended above the inner sheer — the over-build is in Z, so trim the stem back to the sheer rails rather than cutting a bow station.",
                    label, dFarIn, far.Z - inner.Z));
        }

        // Quick sample-based check that a curve lies on (within tol of) a brep: the largest distance over 7 samples.
        private static double MaxDeviationFromBrep(Curve c, Brep brep, double giveUpAt)
        {
            // Invalid input gives +∞, so it always fails any distance threshold and the edge is
            // rejected.
            if (c == null || !c.IsValid || brep == null) return double.PositiveInfinity;
            double worst = 0.0;
            for (int i = 0; i < 7; i++)
            {
                // Samples are at normalized parameters 0, 1/6 … 1, evenly in parameter, not in arc
                // length. Both ends are always included.
                Point3d p = c.PointAt(c.Domain.ParameterAt(i / 6.0));
                double d = p.DistanceTo(brep.ClosestPoint(p));
                if (d > worst) worst = d;
                // Early exit returns a value above giveUpAt that may be below the true maximum.
                // Callers only compare it against giveUpAt.
                if (worst > giveUpAt) return worst;
            }
            return worst;
        }

        /// <summary>
        /// Joins the parts and returns the longest joined curve. All shorter joined runs are
        /// dropped. Returns null on empty input, on a failed join, or when every joined curve has
        /// zero length, since bestLen starts at 0 and the test is strict.
        /// </summary>
        private static Curve LongestJoined(List<Curve> parts, double joinTol)
        {
            if (parts == null || parts.Count == 0) return null;
            Curve[] j = Curve.JoinCurves(parts, joinTol);
            if (j == null || j.Length == 0) return null;
            Curve best = null;
            double bestLen = 0.0;
            for (int i = 0; i < j.Length; i++)
            {
                if (j[i] == null || !j[i].IsValid) continue;
                double len = j[i].GetLength();
                if (len > bestLen) { bestLen = len; best = j[i]; }
            }
            return best;
        }

        /// <summary>
        /// Split TopsTE at its closest point to the nearer end of <paramref name="busTE"/> and keep the piece
        /// reaching the lowest X. Returns null when either curve is missing or no valid piece results; returns
        /// the whole edge when the split gives fewer than two pieces.
        /// </summary>
        private static Curve SplitTopEdgeAtBus(Curve topsTE, Curve busTE, string midLabel, double tol,
            List<string> msg)
        {
            if (topsTE == null || busTE == null) return null;
            Point3d[] endsOfBus = new Point3d[] { busTE.PointAtStart, busTE.PointAtEnd };
            bool found = false;
            double foundGap = 0.0;
            double foundT = 0.0;
            Point3d foundAt = Point3d.Origin;
            for (int i = 0; i < 2; i++)
            {
                double tHere;
                if (!topsTE.ClosestPoint(endsOfBus[i], out tHere)) continue;
                double gap = topsTE.PointAt(tHere).DistanceTo(endsOfBus[i]);
                // The nearer of the two bus ends decides the split point. On equal gaps the bus
                // start wins.
                if (!found || gap < foundGap)
                {
                    found = true;
                    foundGap = gap;
                    foundT = tHere;
                    foundAt = topsTE.PointAt(tHere);
                }
            }
            if (!found) { msg.Add("TopsTE split: no closest point to either " + midLabel + "TE end."); return null; }
            // A split parameter at an end of TopsTE can give a single piece, which falls through
            // to the full-edge case below.
            Curve[] pieces = topsTE.Split(foundT);
            if (pieces == null || pieces.Length < 2)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "TopsTE split: {0}TE meets at X={1:F0} (gap {2:F1} mm) but Split gave {3} piece(s) — using the full edge.",
                    midLabel, foundAt.X, foundGap, pieces == null ? 0 : pieces.Length));
                return topsTE.DuplicateCurve();
            }
            // The forward piece is the one whose bounding box reaches the lowest X.
            Curve forward = null;
            double forwardXMin = 0.0;
            for (int i = 0; i < pieces.Length; i++)
            {
                if (pieces[i] == null || !pieces[i].IsValid) continue;
                BoundingBox pb = pieces[i].GetBoundingBox(true);
                if (!pb.IsValid) continue;
                // The forward != null test lets the first valid piece be taken even when its Min.X
                // is negative, since forwardXMin starts at 0.
                if (forward != null && pb.Min.X >= forwardXMin) continue;
                forwardXMin = pb.Min.X;
                forward = pieces[i];
            }
            if (forward == null) { msg.Add("TopsTE split: no valid forward segment."); return null; }
            BoundingBox fb = forward.GetBoundingBox(true);
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "TopsTE↔{0}TE meet {1:F0},{2:F0},{3:F0} mm (gap {4:F1} mm) — kept forward segment len={5:F0} mm, X={6:F0}..{7:F0}.",
                midLabel, foundAt.X, foundAt.Y, foundAt.Z, foundGap, forward.GetLength(), fb.Min.X, fb.Max.X));
            return forward;
        }

        /// <summary>
        /// Split the deck along the chain StemTE → TopsTE → mouth edge → mirrored TopsTE → mirrored StemTE
        /// (mirrored across the plane Y = <paramref name="mirrorY"/>), extended at both ends, and keep the
        /// piece whose centroid lies furthest along +X. Falls back to splitting by the individual extended
        /// segments; returns null when no split succeeds.
        /// </summary>
        private static Brep TrimDeckFrontWithChain(Brep deck, Curve stemTE,
            Curve topsTEFwd, Curve mouthTE, double mirrorY, double gapCap, double extLen,
            double tol, List<string> msg, List<object> preview)
        {
            if (deck == null || !deck.IsValid) return null;
            // Reflection across the plane through (0, mirrorY, 0) with normal +Y maps y to
            // 2·mirrorY − y. With mirrorY = 0, Y = 300 becomes −300. With mirrorY = 50, Y = 300
            // becomes −200.
            Transform mirr = Transform.Mirror(new Plane(new Point3d(0.0, mirrorY, 0.0), Vector3d.YAxis));
            // Transform changes a curve in place, so the inputs are duplicated before mirroring.
            Curve tcMirr = topsTEFwd.DuplicateCurve(); tcMirr.Transform(mirr);
            Curve steMirr = stemTE.DuplicateCurve(); steMirr.Transform(mirr);
            // The list order is the path order across the mouth, from one side's StemTE to the
            // mirrored one. ChainOrderedEdges keeps this order and only flips directions.
            List<Curve> ordered = new List<Curve> { stemTE.DuplicateCurve(), topsTEFwd.DuplicateCurve(),
                mouthTE.DuplicateCurve(), tcMirr, steMirr };
            // Preview gets copies, so later reversal or joining of the chain curves does not
            // change what is previewed.
            for (int i = 0; i < ordered.Count; i++) preview.Add(ordered[i].DuplicateCurve());

            Curve chain = ChainOrderedEdges(ordered, tol, gapCap, msg);
            if (chain == null)
            {
                msg.Add("Deck front: could not chain StemTE→TopsTE→mouth edge→mirrors — deck left untrimmed.");
                return null;
            }
            // Diagnostic only. −1 comes from NakedEdgeGap when the deck has no naked edge.
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "Deck front chain ends: start {0:F0} mm, end {1:F0} mm from the deck boundary (−1 = no naked edge).",
                NakedEdgeGap(deck, chain.PointAtStart), NakedEdgeGap(deck, chain.PointAtEnd)));
            // Extend the chain past its own ends so the cut line crosses the deck boundary.
            Curve toSplit = chain;
            try
            {
                // Straight-line extension by extLen at each end. For example, a 4000 mm chain with
                // extLen 200 becomes 4400 mm.
                Curve ext = chain.Extend(CurveEnd.Both, extLen, CurveExtensionStyle.Line);
                if (ext != null && ext.IsValid) toSplit = ext;
                else msg.Add("Deck front: chain end extension failed — using the unextended chain.");
            }
            catch { msg.Add("Deck front: chain end extension threw — using the unextended chain."); }
            // On a single-face deck, pull the chain onto the face; keep the pulled curve if it keeps over half the length.
            if (deck.Faces.Count == 1)
            {
                try
                {
                    Curve[] pulled = Curve.PullToBrepFace(toSplit, deck.Faces[0], Math.Max(tol, 0.01));
                    // With two or more pulled pieces, they are joined at 10 × tol (at least 1 mm)
                    // and the longest is taken.
                    Curve pj = pulled == null || pulled.Length < 2
                        ? LongestCurve(pulled) : LongestCurve(Curve.JoinCurves(pulled, Math.Max(tol * 10.0, 1.0)));
                    // The pulled curve must keep over half the length. For a 4400 mm chain, a pull
                    // shorter than 2200 mm is discarded.
                    if (pj != null && pj.GetLength() > 0.5 * toSplit.GetLength())
                    {
                        msg.Add(string.Format(CultureInfo.InvariantCulture,
                            "Deck front chain pulled onto the deck: {0:F0} mm → {1:F0} mm.",
                            toSplit.GetLength(), pj.GetLength()));
                        toSplit = pj;
                    }
                }
                catch { msg.Add("Deck front: pulling the chain onto the deck threw — using it as built."); }
            }
            preview.Add(toSplit.DuplicateCurve());
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "Deck front chain: {0} segments, len={1:F0} mm, +{2:F0} mm each end → {3:F0} mm.",
                ordered.Count, chain.GetLength(), extLen, toSplit.GetLength()));

            // Joined chain first; if that does not split the deck, try the individual extended segments.
            Brep[] rs = null;
            string splitMode = "joined chain";
            // An exception from Split is treated the same as a failed split.
            try { rs = deck.Split(new List<Curve> { toSplit }, tol); } catch { rs = null; }
            // Fewer than two pieces means the deck was not cut.
            if (rs == null || rs.Length < 2)
            {
                splitMode = "individual segments";
                List<Curve> pieces = new List<Curve>();
                for (int i = 0; i < ordered.Count; i++)
                {
                    // The fallback uses the listed segments, each extended separately, without the
                    // reorientation or bridge lines of the joined chain.
                    Curve seg = ordered[i];
                    try
                    {
                        Curve ex = seg.Extend(CurveEnd.Both, extLen, CurveExtensionStyle.Line);
                        pieces.Add(ex != null && ex.IsValid ? ex : seg);
                    }
                    catch { pieces.Add(seg); }
                }
                try { rs = deck.Split(pieces, tol); } catch { rs = null; }
            }
            if (rs == null || rs.Length < 2)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "Deck front: Split by {0} gave {1} piece(s) — deck left untrimmed (no X-plane fallback).",
                    splitMode, rs == null ? 0 : rs.Length));
                // Null leaves the deck untrimmed. There is no vertical-plane cut as a fallback.
                return null;
            }

            // The aft piece is the one whose centroid is furthest along +X.
            Brep keep = null;
            double keepXMax = 0.0;
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null || !rs[i].IsValid) continue;
                double c = Centroid(rs[i]).X;
                // The keep == null test makes the first valid piece the start value even when its
                // centroid X is negative, since keepXMax starts at 0.
                if (keep == null || c > keepXMax) { keepXMax = c; keep = rs[i]; }
            }
            if (keep == null) { msg.Add("Deck front: split produced no valid piece — deck left untrimmed."); return null; }
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "Deck front: {0} split → {1} pcs, forward region discarded, kept aft piece centroid X={2:F0} mm.",
                splitMode, rs.Length, keepXMax));
            return keep;
        }

        // Chain the curves head-to-tail in the given order: the first is oriented towards the second, each later
        // one is reversed if that brings its start closer to the previous end, gaps above tol are bridged with
        // lines, and the result is joined. Returns null on a gap above maxGapMm or when the join gives more than
        // one curve.
        private static Curve ChainOrderedEdges(List<Curve> ordered, double tol,
            double maxGapMm, List<string> msg)
        {
            if (ordered == null || ordered.Count == 0) return null;
            List<Curve> oriented = new List<Curve>();
            Point3d tail = Point3d.Origin;
            bool have = false;
            double bridgeSumMm = 0.0;
            int bridges = 0;
            for (int i = 0; i < ordered.Count; i++)
            {
                Curve c = ordered[i];
                if (c == null || !c.IsValid) continue;
                Curve work = c.DuplicateCurve();
                if (!have)
                {
                    // The first valid segment is oriented against the next listed curve, since
                    // there is no previous end yet.
                    if (i + 1 < ordered.Count) work = OrientFirstSegment(work, ordered[i + 1]);
                }
                else
                {
                    // The curve is flipped only when that brings its start within maxGapMm.
                    // Otherwise the gap check below rejects it as given.
                    work = OrientCurveToConnect(work, tail, maxGapMm);
                    double gap = tail.DistanceTo(work.PointAtStart);
                    if (gap > maxGapMm)
                    {
                        msg.Add(string.Format(CultureInfo.InvariantCulture,
                            "Deck front chain: segment {0} starts {1:F0} mm from the previous end (cap {2:F0} mm).",
                            i, gap, maxGapMm));
                        return null;
                    }
                    // Gaps up to tol get no bridge line. The join tolerance below is at least tol,
                    // so JoinCurves closes them.
                    if (gap > tol)
                    {
                        // A straight bridge closes any gap between tol and maxGapMm so the chain
                        // stays continuous.
                        oriented.Add(new LineCurve(tail, work.PointAtStart));
                        bridgeSumMm += gap;
                        bridges++;
                    }
                }
                oriented.Add(work);
                tail = work.PointAtEnd;
                have = true;
            }
            if (oriented.Count == 0) return null;
            if (bridges > 0)
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "Deck front chain: {0} bridge line(s), {1:F1} mm total.", bridges, bridgeSumMm));

            Curve[] joined = Curve.JoinCurves(oriented, Math.Max(tol, MaxWorkingTolMm));
            // Exactly one joined curve is required. Several means the chain broke and cannot serve
            // as one cut line.
            if (joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid)
                return joined[0];
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "Deck front chain: JoinCurves gave {0} curve(s) from {1} segment(s).",
                joined == null ? 0 : joined.Length, oriented.Count));
            return null;
        }

        // Of the two orientations of the first segment, keep the one whose tail gets closer to the next curve.
        private static Curve OrientFirstSegment(Curve first, Curve next)
        {
            if (first == null || next == null) return first;
            double tailToNext = Math.Min(first.PointAtEnd.DistanceTo(next.PointAtStart),
                first.PointAtEnd.DistanceTo(next.PointAtEnd));
            double headToNext = Math.Min(first.PointAtStart.DistanceTo(next.PointAtStart),
                first.PointAtStart.DistanceTo(next.PointAtEnd));
            // Flip only when the head is more than 1 mm closer to the next curve. Near ties keep
            // the given direction.
            if (headToNext + 1.0 < tailToNext) first.Reverse();
            return first;
        }

        // Reverse c when its end is clearly closer to `from` than its start and within maxGapMm.
        private static Curve OrientCurveToConnect(Curve c, Point3d from, double maxGapMm)
        {
            if (c == null || !c.IsValid) return c;
            double dStart = from.DistanceTo(c.PointAtStart);
            double dEnd = from.DistanceTo(c.PointAtEnd);
            // The same 1 mm margin applies, and a flip that still leaves a gap beyond maxGapMm is
            // not made.
            if (dEnd + 1.0 < dStart && dEnd <= maxGapMm) c.Reverse();
            return c;
        }

        // Distance from pt to the nearest naked (boundary) edge of a brep, for split-location diagnostics.
        private static double NakedEdgeGap(Brep brep, Point3d pt)
        {
            if (brep == null) return -1.0;
            double best = double.PositiveInfinity;
            foreach (BrepEdge e in brep.Edges)
            {
                if (e == null || !e.IsValid || e.Valence != EdgeAdjacency.Naked) continue;
                double t;
                if (!e.ClosestPoint(pt, out t)) continue;
                double d = e.PointAt(t).DistanceTo(pt);
                if (d < best) best = d;
            }
            // −1 stands for "no naked edge found", also for a null brep, and is printed as such in
            // the chain-end message.
            return double.IsInfinity(best) ? -1.0 : best;
        }

        #endregion

        #region Diagnostics

        /// <summary>
        /// Logs the accurate bounding box in mm, or why there is none.
        /// </summary>
        private static void LogBrepBox(List<string> msg, string label, Brep brep)
        {
            if (brep == null || !brep.IsValid) { msg.Add(label + ": null or invalid."); return; }
            BoundingBox bb = brep.GetBoundingBox(true);
            if (!bb.IsValid) { msg.Add(label + ": no bounding box."); return; }
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} bbox: X={1:F0}..{2:F0} Y={3:F0}..{4:F0} Z={5:F0}..{6:F0} mm.",
                label, bb.Min.X, bb.Max.X, bb.Min.Y, bb.Max.Y, bb.Min.Z, bb.Max.Z));
        }

        /// <summary>
        /// Accepts a single Brep or any enumerable of items. Items TryBrep rejects are skipped but
        /// still counted.
        /// </summary>
        private static void LogBrepPanels(List<string> msg, string label, object panels)
        {
            if (panels == null) { msg.Add(label + ": null."); return; }
            Brep single = panels as Brep;
            if (single != null) { LogBrepBox(msg, label, single); return; }
            System.Collections.IEnumerable en = panels as System.Collections.IEnumerable;
            if (en != null)
            {
                int n = 0;
                foreach (object o in en)
                {
                    Brep b;
                    if (TryBrep(o, out b)) LogBrepBox(msg, label + " [" + n + "]", b);
                    // n counts every item, so the bracketed index is the item's position in the
                    // list, including items that were not Breps.
                    n++;
                }
                if (n == 0) msg.Add(label + ": empty list.");
                else if (n > 1)
                    msg.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0}: {1} separate Brep(s) carried into the join.", label, n));
                return;
            }
            msg.Add(label + ": unsupported panel container type.");
        }

        // Duplicate of the first Brep in a single panel or a panel list.
        private static Brep DuplicateFirstBrep(object panels)
        {
            if (panels == null) return null;
            Brep single;
            // Returns a duplicate, so the caller may change it without affecting the input panel.
            if (TryBrep(panels, out single)) return single.DuplicateBrep();
            System.Collections.IEnumerable en = panels as System.Collections.IEnumerable;
            if (en != null)
            {
                foreach (object o in en)
                {
                    Brep one;
                    if (TryBrep(o, out one)) return one.DuplicateBrep();
                }
            }
            return null;
        }

        #endregion

        #region Shared helpers

        // A single panel or a panel list → Breps, in listed order.
        private static void AppendBrepsFromObject(List<Brep> set, object panels)
        {
            if (set == null || panels == null) return;
            Brep single;
            if (TryBrep(panels, out single)) { set.Add(single); return; }
            System.Collections.IEnumerable en = panels as System.Collections.IEnumerable;
            if (en != null)
                foreach (object o in en)
                {
                    Brep b;
                    if (TryBrep(o, out b)) set.Add(b);
                }
        }

        // Names of the panels replaced this run (case-insensitive, spaces as underscores).
        private static HashSet<string> BuildReplacedPanelNames(bool splitTopside,
            string innerName, string innerLowerName,
            string stemName, string stemMidName, string transomName,
            bool hasInnerLower, bool hasStemMid, bool hasTransom)
        {
            HashSet<string> replaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddReplacedPanelName(replaced, innerName);
            // The inner lower panel counts as replaced only when the topside is split and that
            // panel exists.
            if (splitTopside && hasInnerLower)
                AddReplacedPanelName(replaced, innerLowerName);
            AddReplacedPanelName(replaced, stemName);
            if (hasStemMid) AddReplacedPanelName(replaced, stemMidName);
            if (hasTransom) AddReplacedPanelName(replaced, transomName);
            return replaced;
        }

        private static void AddReplacedPanelName(HashSet<string> replaced, string rawName)
        {
            if (replaced == null || string.IsNullOrWhiteSpace(rawName)) return;
            string n = ShortName(rawName);
            // A trailing " (…)" suffix is removed only when it starts after the first character.
            // For example, a short name "Stem Mid (2)" is stored as "Stem_Mid".
            int si = n != null ? n.IndexOf(" (", StringComparison.Ordinal) : -1;
            if (si > 0) n = n.Substring(0, si).Trim();
            // An empty name or a bare "?" is never added.
            if (string.IsNullOrEmpty(n) || n == "?") return;
            replaced.Add(n.Replace(' ', '_'));
        }

        private static bool IsReplacedPanelName(string panelName, HashSet<string> replacedNames)
        {
            if (replacedNames == null || replacedNames.Count == 0 || string.IsNullOrWhiteSpace(panelName))
                return false;
            // Lookup applies ShortName and space → underscore. Case is ignored through the set's
            // OrdinalIgnoreCase comparer.
            string n = ShortName(panelName);
            if (string.IsNullOrEmpty(n)) return false;
            return replacedNames.Contains(n.Replace(' ', '_'));
        }

        // Valid pieces as one Brep or a list of separate Breps; multi-face pieces are reported, since SrfPanel
        // only panels Faces[0].
        private static object KeepSingleFacePieces(IList<Brep> parts, List<string> msg, string label)
        {
            List<Brep> valid = new List<Brep>();
            if (parts != null)
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    if (parts[i] != null && parts[i].IsValid) valid.Add(parts[i]);
                }
            }
            // No valid piece gives null.
            if (valid.Count == 0) return null;
            for (int i = 0; i < valid.Count; i++)
            {
                if (valid[i].Faces.Count > 1)
                    msg.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0}: piece {1} is {2} — SrfPanel will only panel Faces[0].",
                        label, i, HullDeckBuilder.DescribeTopology(valid[i], 0.01)));
            }
            // The return is a Brep for one piece or a List<Brep> for several, so callers must
            // handle both types.
            if (valid.Count == 1) return valid[0];
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "{0}: {1} separate single-face piece(s) — not joined (SrfPanel needs one face each).",
                label, valid.Count));
            return valid;
        }

        // Reads the factor under `key`, else under "EndBdDistF"; values above 1 in magnitude are taken as
        // percentages, and the result is clamped to 0..1.
        private static double TryJsonFactorEndBd(List<string> json, string key, double defaultVal, out bool fromJson)
        {
            fromJson = false;
            double v;
            // fromJson is set whenever a number was read, even if it is later clamped.
            if (TryJsonNumber(json, key, out v)) fromJson = true;
            else if (TryJsonNumber(json, "EndBdDistF", out v)) fromJson = true;
            else return defaultVal;
            // Magnitudes above 1 are read as percentages: 35 → 0.35, 150 → 1.5, clamped to 1, and
            // −20 → −0.2, clamped to 0. Exactly 1 stays a fraction (100 %).
            if (Math.Abs(v) > 1.0) v /= 100.0;
            if (v < 0.0) v = 0.0;
            if (v > 1.0) v = 1.0;
            return v;
        }

        #endregion
    }
}
