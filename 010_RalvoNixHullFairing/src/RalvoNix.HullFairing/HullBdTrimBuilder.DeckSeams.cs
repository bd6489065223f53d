/*
 * Trims hull panels and the deck where they meet, plus helpers that read JSON numbers, build the
 * UBC curve, cut Breps at an X station, sort named sheer, InterCrv and chine curves, and measure
 * how far a BUS floor sits below a required height. TrimHullTransomAndDeck drives the seam path.
 * It extends the transom top when needed and intersects it with the deck, then cuts the panel in
 * SplitBrepAtDeckSeam and the deck in SplitDeckAtTransomSeam, whose full-width ribbons come from
 * BuildFullWidthSeamCutters. Each split tries a primary cutter, falls back to a second one, and
 * writes its outcome to the shared msg list. A null or false result means the geometry is left
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Trim helpers for BUS floor, transom, slab split, and deck-cut script modes.
    /// </summary>
    public static partial class HullBdTrimBuilder
    {
        /// <summary>
        /// Cuts target with the seam curves, or with deckFallback when the curves give fewer than
        /// two pieces. When keepBelowDeck is true it keeps whichever piece PickLowerPiece returns;
        /// otherwise it keeps the valid piece with the largest area. It returns null on every
        /// failure, and the caller reads null as "leave unchanged".
        /// </summary>
        static Brep SplitBrepAtDeckSeam(
            Brep target,
            List<Curve> cutters,
            Brep deckFallback,
            double tol,
            bool keepBelowDeck,
            List<string> msg,
            string label)
        {
            if (target == null || !target.IsValid || cutters == null || cutters.Count == 0)
                return null;

            Brep[] pieces = null;
            string mode = "seam curve";
            // An exception from Split is treated like an empty result, so control still reaches
            // the fallback cutter.
            try { pieces = target.Split(cutters, tol); } catch { pieces = null; }
            // One piece means the cutters did not separate the target, so this also counts as a
            // miss. mode is reassigned so the log names the method tried last.
            if (pieces == null || pieces.Length < 2)
            {
                mode = "deck surface";
                if (deckFallback != null)
                {
                    try { pieces = target.Split(deckFallback, tol); } catch { pieces = null; }
                }
            }
            // This is reached when both cutters miss, or when deckFallback is null and the curves
            // missed.
            if (pieces == null || pieces.Length < 2)
            {
                msg.Add(label + ": seam split returned " + (pieces == null ? 0 : pieces.Length) + " piece(s) — left unchanged.");
                return null;
            }

            Brep keeper;
            if (keepBelowDeck)
                keeper = PickLowerPiece(pieces);
            else
            {
                keeper = null;
                // Starting at 0 means a piece is chosen only if its area is positive. Because the
                // test is strict, the first piece wins a tie, and keeper stays null if nothing
                // qualifies.
                double bestArea = 0.0;
                for (int i = 0; i < pieces.Length; i++)
                {
                    if (pieces[i] == null || !pieces[i].IsValid) continue;
                    double area = AreaOf(pieces[i]);
                    if (area > bestArea) { bestArea = area; keeper = pieces[i]; }
                }
            }
            if (keeper == null || !keeper.IsValid)
            {
                msg.Add(label + ": could not pick a keeper after the seam split.");
                return null;
            }

            // The bounding box is only used to report where the kept piece lies.
            BoundingBox kb = keeper.GetBoundingBox(true);
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "{0}: seam split via {1} → {2} pc(s), kept {3} (bbox X={4:F0}..{5:F0}, Z={6:F0}..{7:F0}).",
                label, mode, pieces.Length,
                keepBelowDeck ? "below deck" : "main deck",
                kb.Min.X, kb.Max.X, kb.Min.Z, kb.Max.Z));
            return keeper;
        }

        /// <summary>Vertical ribbon for Brep.Split — always extrude (curve cutters can no-op into 1 piece).</summary>
        static Brep RibbonFromPlanCurve(Curve plan, double zLo, double zHi)
        {
            // The extrusion rises by zHi - zLo from the curve's own Z, so the caller must already
            // have moved the curve to zLo. For example, a curve at Z=-500 with zLo=-500 and
            // zHi=2500 gives a ribbon from Z -500 to 2500.
            if (plan == null || !plan.IsValid)
                return null;
            try
            {
                Curve nc = plan.ToNurbsCurve();
                if (nc == null || !nc.IsValid)
                    return null;
                Surface ruled = Surface.CreateExtrusion(nc, new Vector3d(0.0, 0.0, zHi - zLo));
                Brep face = ruled != null ? Brep.CreateFromSurface(ruled) : null;
                return face != null && face.IsValid ? face : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds up to three vertical ribbons from the seam's plan shape: the seam itself, its
        /// mirror across Y=mirrorY, and a line joining their inboard ends. Together they cut across
        /// the full width. The list is empty if the seam is null or invalid, or if any step throws.
        /// </summary>
        static List<Brep> BuildFullWidthSeamCutters(
            Curve seam, double mirrorY, double zLo, double zHi,
            double extendMm, double tol)
        {
            var cutters = new List<Brep>();
            if (seam == null || !seam.IsValid)
                return cutters;
            try
            {
                // ProjectToPlane flattens the seam to Z=0, which is why the translate to zLo is
                // needed next.
                Curve plan = Curve.ProjectToPlane(seam, Plane.WorldXY);
                if (plan == null || !plan.IsValid) return cutters;
                plan.Translate(0, 0, zLo);
                // After this swap the start is the end farther from mirrorY. For example, with
                // mirrorY=0, a seam running from Y=300 to Y=1200 is reversed so that it starts at
                // Y=1200.
                if (Math.Abs(plan.PointAtStart.Y - mirrorY) < Math.Abs(plan.PointAtEnd.Y - mirrorY))
                    plan.Reverse();
                // Only the outboard start is lengthened, as a straight line, so the ribbon can
                // reach past the deck edge. If Extend fails, the unextended curve is used.
                Curve ext = plan.Extend(CurveEnd.Start, extendMm, CurveExtensionStyle.Line);
                if (ext != null && ext.IsValid)
                    plan = ext;
                Curve mirrored = plan.DuplicateCurve();
                // A plane through (0, mirrorY, 0) with a Y normal reflects each point's Y about
                // mirrorY. A seam at Y 1200..300 with mirrorY=0 maps to Y -1200..-300.
                mirrored.Transform(Transform.Mirror(new Plane(new Point3d(0, mirrorY, 0), Vector3d.YAxis)));
                // Both end points lie nearest mirrorY, so this line crosses the mirror plane. In
                // the example it runs from Y=300 to Y=-300.
                LineCurve closing = new LineCurve(plan.PointAtEnd, mirrored.PointAtEnd);
                Curve[] plans = { plan, closing, mirrored };
                foreach (Curve pc in plans)
                {
                    Brep ribbon = RibbonFromPlanCurve(pc, zLo, zHi);
                    if (ribbon != null) cutters.Add(ribbon);
                }
            }
            catch { cutters.Clear(); }
            return cutters;
        }

        /// <summary>
        /// Deck-aft: split the deck on the transom seam and keep the forward sheet; aft flaps
        /// are dropped. The keeper must end as exactly one face.
        /// </summary>
        static Brep SplitDeckAtTransomSeam(
            Brep deck, Curve[] overlapCurves, Brep trnTrim,
            double mirrorY, double tol, List<string> msg, List<object> preview)
        {
            // Splits the deck along the transom seam and keeps the piece lying farthest toward low
            // X. It first tries the ribbons, then trnTrim as the cutter.
            if (deck == null || !deck.IsValid)
                return null;
            BoundingBox db = deck.GetBoundingBox(true);
            if (!db.IsValid)
                return null;
            // The 500 mm margin beyond the deck's Z range makes the ribbons pass fully through the
            // deck.
            double zLo = db.Min.Z - 500;
            double zHi = db.Max.Z + 500;

            var seamCrvs = new List<Curve>();
            if (overlapCurves != null)
                for (int i = 0; i < overlapCurves.Length; i++)
                    if (overlapCurves[i] != null && overlapCurves[i].IsValid)
                        seamCrvs.Add(overlapCurves[i].DuplicateCurve());
            // Merge only the aft transom seam.
            Curve seam = LongestJoined(seamCrvs, Math.Max(tol, MaxWorkingTolMm));
            var ribbons = BuildFullWidthSeamCutters(seam, mirrorY, zLo, zHi, BrdgFrontExtrudeMm, tol);

            Brep[] pieces = null;
            string mode = "full-width seam ribbons";
            if (ribbons.Count > 0)
            {
                // The split tolerance never drops below 0.01, even if tol is smaller.
                try { pieces = deck.Split(ribbons, Math.Max(tol, 0.01)); } catch { pieces = null; }
            }
            // The trimmed transom panel is only tried when the ribbons were missing or gave fewer
            // than two pieces. If trnTrim is unusable, mode keeps the ribbon label for the failure
            // log.
            if (pieces == null || pieces.Length < 2)
            {
                if (trnTrim != null && trnTrim.IsValid)
                {
                    mode = "trimmed transom";
                    try { pieces = deck.Split(trnTrim, Math.Max(tol, 0.01)); } catch { pieces = null; }
                }
            }
            if (pieces == null || pieces.Length < 2)
            {
                msg.Add("Deck aft (transom seam): " + mode + " split gave " +
                        (pieces == null ? 0 : pieces.Length) + " piece(s) — left unchanged.");
                return null;
            }

            // Catch-all Split may return 2+ forward sheets (planar slices across the main deck).
            // Join would yield a multi-face Brep → Extrude solids are not Closed. Forward piece
            // must be exactly one face before join.
            var forward = new List<Brep>();
            // minCx is the smallest centroid X among the valid pieces, and it anchors the forward
            // side.
            double minCx = double.PositiveInfinity;
            for (int i = 0; i < pieces.Length; i++)
                if (pieces[i] != null && pieces[i].IsValid)
                {
                    double cx = Centroid(pieces[i]).X;
                    if (cx < minCx) minCx = cx;
                }
            double lostArea = 0.0;
            // A piece whose centroid lies more than 100 mm past minCx is dropped, and its area is
            // added to the log total. For example, with minCx=2000, a piece at 2080 joins forward,
            // while a piece at 2150 is dropped.
            for (int i = 0; i < pieces.Length; i++)
            {
                if (pieces[i] == null || !pieces[i].IsValid) continue;
                double cxx = Centroid(pieces[i]).X;
                if (cxx > minCx + 100) lostArea += AreaOf(pieces[i]);
                else forward.Add(pieces[i]);
            }
            if (forward.Count == 0)
            {
                msg.Add("Deck aft (transom seam): could not pick the forward deck piece.");
                return null;
            }
            Brep keeper = null;
            // Prefers the piece whose centroid sits within 1 mm of minCx, normally the piece that
            // set it; otherwise it falls back to the first forward piece. The other forward pieces
            // are discarded, never joined.
            for (int i = 0; i < forward.Count; i++)
                if (Math.Abs(Centroid(forward[i]).X - minCx) < 1.0) { keeper = forward[i]; break; }
            if (keeper == null) keeper = forward[0];
            if (forward.Count > 1)
                msg.Add("Deck aft (transom seam): " + forward.Count + " pieces sat at the forward X — " +
                        "keeping only the forward sheet (join would make Deck a multi-face Brep).");
            // A keeper with more than one face is rejected, so the caller gets null rather than a
            // multi-face deck.
            if (keeper == null || !keeper.IsValid || keeper.Faces.Count != 1)
            {
                msg.Add("Deck aft (transom seam): forward deck piece did not survive as one face — left unchanged.");
                return null;
            }
            keeper = AsSingleTrimmedFace(keeper);
            // The seam is added to preview only when the deck split succeeded.
            if (preview != null && seam != null)
                preview.Add(seam.DuplicateCurve());
            BoundingBox kb = keeper.GetBoundingBox(true);
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "Deck aft (transom seam): split via {0} → {1} pc(s), dropped {2:F0} mm² of aft flap, kept main deck (bbox X={3:F0}..{4:F0}, Z={5:F0}..{6:F0}).",
                mode, pieces.Length, lostArea, kb.Min.X, kb.Max.X, kb.Min.Z, kb.Max.Z));
            return keeper;
        }

        /// <summary>
        /// Trims the transom below the deck and the deck aft of the transom along their shared
        /// intersection. transom and deck are reassigned only when both splits succeed; on false,
        /// both are left as they were.
        /// </summary>
        static bool TrimHullTransomAndDeck(
            ref Brep transom, ref Brep deck,
            double minExtendMm, double mirrorY, double tol,
            List<string> msg, List<object> preview, string label)
        {
            if (transom == null || !transom.IsValid || deck == null || !deck.IsValid)
                return false;
            // Working on a duplicate keeps the caller's transom untouched if extension or
            // splitting fails later.
            Brep panel = transom.DuplicateBrep();
            // With no overlap, the top is extended toward the deck. If that extension fails, the
            // unextended panel goes on, and the intersection test below decides the outcome.
            if (!BrepBrepHasOverlap(panel, deck, tol))
            {
                Brep extended = ExtendPanelTopForDeck(panel, deck, minExtendMm, tol, msg, label);
                if (extended != null)
                    panel = extended;
                else
                    msg.Add(label + ": no deck overlap and top extension failed.");
            }
            else
                msg.Add(label + ": already intersects the deck — seam trim without extending the top.");

            Curve[] seamHits;
            Point3d[] hitPts;
            // These intersection curves are the shared seam, and they feed both the panel cutters
            // and the deck split.
            if (!Intersection.BrepBrep(panel, deck, tol, out seamHits, out hitPts) || seamHits == null || seamHits.Length == 0)
            {
                BoundingBox tb = panel.GetBoundingBox(true);
                BoundingBox db = deck.GetBoundingBox(true);
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: no deck intersection after extend — panel Z={1:F0}..{2:F0}, deck Z={3:F0}..{4:F0}.",
                    label, tb.Min.Z, tb.Max.Z, db.Min.Z, db.Max.Z));
                return false;
            }

            double seamLen;
            List<Curve> hullCutters = BuildDeckSeamCutters(seamHits, tol, preview, out seamLen);
            // The deck itself is the fallback cutter, and the lower piece is kept.
            Brep trimmedPanel = SplitBrepAtDeckSeam(panel, hullCutters, deck, tol, keepBelowDeck: true, msg, label + " deck-trim");
            if (trimmedPanel == null)
                return false;

            // The deck split takes the raw seam curves, not the cutters built for the panel. The
            // trimmed panel serves as its fallback cutter.
            Brep trimmedDeck = SplitDeckAtTransomSeam(deck, seamHits, trimmedPanel, mirrorY, tol, msg, preview);
            if (trimmedDeck == null)
                return false;

            transom = trimmedPanel;
            deck = trimmedDeck;
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "{0}: hull transom and deck trimmed on shared seam (len={1:F0} mm).", label, seamLen));
            return true;
        }

        /// <summary>
        /// Cuts panel at the deck and keeps the piece whose centroid Z is lowest. On each failure
        /// it returns the unmodified panel rather than null, so only msg tells a failure apart from
        /// a trim. preview must be non-null whenever the intersection yields curves.
        /// </summary>
        static Brep TrimWithDeck(Brep panel, Brep deck, double tol, List<string> msg, List<object> preview, string label)
        {
            if (panel == null || deck == null) return panel;
            Curve[] hits; Point3d[] hitPts;
            if (!Intersection.BrepBrep(panel, deck, tol, out hits, out hitPts) || hits == null || hits.Length == 0)
            {
                BoundingBox tb = panel.GetBoundingBox(true), db = deck.GetBoundingBox(true);
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: no deck intersection — left untrimmed. Panel Z={1:F0}..{2:F0}; deck Z={3:F0}..{4:F0}.",
                    label, tb.Min.Z, tb.Max.Z, db.Min.Z, db.Max.Z));
                return panel;
            }
            double cutLen = 0.0;
            var cutCurves = new List<Curve>();
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i] == null || !hits[i].IsValid) continue;
                cutLen += hits[i].GetLength();
                preview.Add(hits[i].DuplicateCurve());
                Curve ext = hits[i];
                // Each hit is extended 800 mm at both ends as a straight line so the cut passes
                // the panel edges. A failed extension keeps the hit as it was.
                try { Curve e = hits[i].Extend(CurveEnd.Both, 800.0, CurveExtensionStyle.Line); if (e != null && e.IsValid) ext = e; }
                catch { }
                cutCurves.Add(ext);
            }
            Brep[] pieces = null;
            string mode = "curve";
            try { pieces = panel.Split(cutCurves, tol); } catch { pieces = null; }
            if (pieces == null || pieces.Length < 2)
            {
                mode = "deck";
                // An exception during the deck fallback returns the panel at once, without writing
                // a message.
                try { pieces = panel.Split(deck, tol); } catch { return panel; }
            }
            if (pieces == null || pieces.Length < 2)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: FAIL deck cut len={1:F0} mm, Split={2} piece(s) — left full height.",
                    label, cutLen, pieces == null ? 0 : pieces.Length));
                return panel;
            }
            // The lowest centroid Z picks the piece below the deck. A strict comparison means the
            // earliest piece wins a tie.
            Brep keeper = null; double minZ = double.PositiveInfinity;
            for (int i = 0; i < pieces.Length; i++)
                if (pieces[i] != null && pieces[i].IsValid)
                {
                    Point3d c = Centroid(pieces[i]); double z = c.Z;
                    if (z < minZ) { minZ = z; keeper = pieces[i]; }
                }
            if (keeper == null) return panel;
            BoundingBox kb = keeper.GetBoundingBox(true);
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "{0}: deck cut len={1:F0} mm, {2} split, {3} pcs — kept below deck (Z={4:F0}..{5:F0}).",
                label, cutLen, mode, pieces.Length, kb.Min.Z, kb.Max.Z));
            return keeper;
        }

        /// <summary>
        /// Reads keyPrimary, then keyAlt, and converts the value from cm to mm. It returns 0.0 when
        /// neither key is found, so an absent key and an explicit zero look the same.
        /// </summary>
        static double TryJsonCm(List<string> json, string keyPrimary, string keyAlt)
        {
            double v;
            if (TryJsonNumber(json, keyPrimary, out v)) return CmToMm(v);
            if (!string.IsNullOrEmpty(keyAlt) && TryJsonNumber(json, keyAlt, out v)) return CmToMm(v);
            return 0.0;
        }

        /// <summary>
        /// A value with magnitude above 1 is taken as a percentage and then clamped to 0..0.95. For
        /// example, 35 gives 0.35, 150 gives 0.95, and -40 gives 0. A missing key returns
        /// defaultVal without clamping.
        /// </summary>
        static double TryJsonFactor(List<string> json, string key, double defaultVal)
        {
            double v;
            if (!TryJsonNumber(json, key, out v)) return defaultVal;
            if (Math.Abs(v) > 1.0) v /= 100.0;
            if (v < 0.0) v = 0.0;
            if (v > 0.95) v = 0.95;
            return v;
        }

        /// <summary>
        /// Finds the point at a fraction of the curve's arc length measured from its start, with
        /// the fraction clamped to 0..0.95. For example, a 10000 mm curve with factor 0.3 gives the
        /// point 3000 mm along.
        /// </summary>
        static bool TryPointAlongFromBow(Curve bowToStern, double factor, double tolerance, out Point3d pt)
        {
            pt = Point3d.Unset;
            if (bowToStern == null || !bowToStern.IsValid)
                return false;
            double f = factor;
            if (f < 0.0) f = 0.0;
            if (f > 0.95) f = 0.95;
            double total = bowToStern.GetLength();
            double dist = f * total;
            // A distance within tolerance of zero returns the start point directly, without a
            // length-parameter lookup.
            if (dist < tolerance)
            {
                pt = bowToStern.PointAtStart;
                return pt.IsValid;
            }
            double t;
            if (!bowToStern.LengthParameter(dist, out t))
                return false;
            pt = bowToStern.PointAt(t);
            return pt.IsValid;
        }

        /// <summary>
        /// Builds a non-periodic degree-3 NURBS curve from four control points; only P0 and p4 lie
        /// on the curve. P0, P1 and P2 sit at Y=mirrorY and Z=clearanceMm, while p4 keeps its own
        /// coordinates. For example, with xAft=0, p4.X=10000, coF=0.6 and coFFx=0.5, P1 is at
        /// X=3000 and P2 at X=6000.
        /// </summary>
        static Curve BuildUbc(
            double xAft, Point3d p4, double mirrorY, double clearanceMm,
            double coF, double coFFx, List<string> msg, List<object> preview)
        {
            double x1Frac = coF * coFFx;
            double x2Frac = coF;
            if (x1Frac < 0.0) x1Frac = 0.0;
            if (x1Frac > 1.0) x1Frac = 1.0;
            if (x2Frac < 0.0) x2Frac = 0.0;
            if (x2Frac > 1.0) x2Frac = 1.0;

            Point3d p0 = new Point3d(xAft, mirrorY, clearanceMm);
            Point3d p1 = new Point3d(Lerp(xAft, p4.X, x1Frac), mirrorY, clearanceMm);
            Point3d p2 = new Point3d(Lerp(xAft, p4.X, x2Frac), mirrorY, clearanceMm);
            // After clamping, P1 and P2 coincide when coFFx is 1, when coF is 0, or when both
            // fractions clamp to the same bound.
            if (p1.DistanceTo(p2) <= 1e-6)
            {
                msg.Add("UBC P1 and P2 coincide (CoF×CoFFx ≈ CoF). CoFFx default is 0.5.");
                return null;
            }

            Curve ubc = NurbsCurve.Create(false, 3, new Point3d[] { p0, p1, p2, p4 });
            if (ubc == null || !ubc.IsValid)
                return null;
            preview.Add(ubc.DuplicateCurve());
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "UBC 4-CP deg-3 on Y={0:F0}: P0(stern) {1:F0},{2:F0},{3:F0}; P4(fwd) {4:F0},{5:F0},{6:F0}.",
                mirrorY, p0.X, p0.Y, p0.Z, p4.X, p4.Y, p4.Z));
            return ubc;
        }

        /// <summary>
        /// Cuts the Brep with the plane X=xAft and keeps the piece whose bounding box reaches the
        /// lowest X. A Brep that does not extend past xAft + tol, or any failed step, returns the
        /// input unchanged and writes no message.
        /// </summary>
        static Brep TrimBrepKeepBow(Brep brep, double xAft, double tol, List<string> msg, string label)
        {
            if (brep == null || !brep.IsValid)
                return brep;
            BoundingBox bb = brep.GetBoundingBox(true);
            if (!bb.IsValid || bb.Max.X <= xAft + tol)
                return brep;

            Plane cutPlane = new Plane(new Point3d(xAft, 0, 0), Vector3d.XAxis);
            Curve[] hits;
            Point3d[] pts;
            // The plane-section curves become the split cutters.
            if (!Intersection.BrepPlane(brep, cutPlane, tol, out hits, out pts) || hits == null || hits.Length == 0)
                return brep;

            Brep[] pieces = null;
            try { pieces = brep.Split(hits, tol); }
            catch { return brep; }
            if (pieces == null || pieces.Length < 2)
                return brep;

            Brep best = pieces[0];
            double bestMinX = pieces[0].GetBoundingBox(true).Min.X;
            for (int i = 1; i < pieces.Length; i++)
            {
                if (pieces[i] == null || !pieces[i].IsValid) continue;
                double minX = pieces[i].GetBoundingBox(true).Min.X;
                if (minX < bestMinX)
                {
                    bestMinX = minX;
                    best = pieces[i];
                }
            }
            msg.Add(label + ": trimmed aft of X=" + xAft.ToString("F0", CultureInfo.InvariantCulture) + " mm.");
            return best;
        }

        /// <summary>
        /// Returns the first intersection with the plane X=x. If there is none, it samples 25
        /// points at equal arc-length steps and returns the one closest in X, which is often an end
        /// point. Point3d.Unset is returned only for a null or invalid curve.
        /// </summary>
        static Point3d PointOnCurveAtX(Curve c, double x, double tolerance)
        {
            if (c == null || !c.IsValid)
                return Point3d.Unset;
            Plane cutPlane = new Plane(new Point3d(x, 0, 0), Vector3d.XAxis);
            CurveIntersections ci = Intersection.CurvePlane(c, cutPlane, Math.Max(tolerance, 1e-2));
            if (ci != null && ci.Count > 0)
                return ci[0].PointA;
            Point3d best = Point3d.Unset;
            double bestDx = double.MaxValue;
            for (int i = 0; i <= 24; i++)
            {
                Point3d p = c.PointAtNormalizedLength(i / 24.0);
                double dx = Math.Abs(p.X - x);
                if (dx < bestDx) { bestDx = dx; best = p; }
            }
            return best;
        }

        /// <summary>
        /// The result is not clamped: t=0 gives a, t=1 gives b, and values outside that range
        /// extrapolate.
        /// </summary>
        static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Assigns each curve a role from its inferred name, upper-cased; the tests run in order
        /// and the first match wins. A later curve with the same role overwrites an earlier one.
        /// Names that match nothing are ignored, and CHINE must be a prefix.
        /// </summary>
        static SheerRails ResolveSheers(List<object> crvs, List<string> msg)
        {
            SheerRails r = new SheerRails();
            // A null input returns rails with every role unset and the Chines list empty.
            if (crvs == null)
            {
                msg.Add("Crvs: not wired — using panel fallback if available.");
                return r;
            }
            int sheerCount = 0, interCount = 0;
            for (int i = 0; i < crvs.Count; i++)
            {
                Curve c = TryCurve(crvs[i]);
                if (c == null || !c.IsValid) continue;
                string nm = InferCurveName(crvs[i], c) ?? "";
                string up = nm.ToUpperInvariant();
                if (up.Contains("SHEER_S") || up == "SHEER_S") { r.SheerS = c; sheerCount++; }
                else if (up.Contains("SHEER_P") || up == "SHEER_P") { r.SheerP = c; sheerCount++; }
                else if (up.Contains("INTERCRV_S") || up == "INTERCRV_S" || up.Contains("INTER_CRV_S")) { r.InterCrvS = c; interCount++; }
                else if (up.Contains("INTERCRV_P") || up == "INTERCRV_P" || up.Contains("INTER_CRV_P")) { r.InterCrvP = c; interCount++; }
                else if (up.StartsWith("CHINE")) r.Chines.Add(c);
            }
            msg.Add("Crvs: Sheer_S=" + (r.SheerS != null) + ", Sheer_P=" + (r.SheerP != null) +
                    ", InterCrv_S=" + (r.InterCrvS != null) + ", InterCrv_P=" + (r.InterCrvP != null) +
                    " (" + crvs.Count + " curve(s) on pin).");
            return r;
        }

        /// <summary>
        /// Returns the only sheer present, or else the one whose mean Y is nearer mirrorY, with
        /// SheerS winning a tie. For example, with mirrorY=0, SheerS at Y 1800 and SheerP at -1750,
        /// SheerP is returned.
        /// </summary>
        static Curve PickInnerSheer(SheerRails rails, double mirrorY)
        {
            if (rails.SheerS == null && rails.SheerP == null) return null;
            if (rails.SheerS == null) return rails.SheerP;
            if (rails.SheerP == null) return rails.SheerS;
            double dS = Math.Abs(MeanY(rails.SheerS) - mirrorY);
            double dP = Math.Abs(MeanY(rails.SheerP) - mirrorY);
            return dS <= dP ? rails.SheerS : rails.SheerP;
        }

        /// <summary>CHINE, CHINE2, … — inner ones between InterCrv host and outer sheer.</summary>
        static List<Curve> PickInnerChines(SheerRails rails, Curve innerHost, double mirrorY)
        {
            var out_ = new List<Curve>();
            if (rails == null || innerHost == null || rails.Chines.Count == 0)
                return out_;
            // PickOutboardSheer supplies the comparison rail. When it returns null, every chine is
            // kept.
            Curve outerSheer = PickOutboardSheer(rails, mirrorY);
            double yHost = MeanY(innerHost);
            foreach (Curve c in rails.Chines)
            {
                double y = MeanY(c);
                // A chine is kept when its mean Y is nearer the host's mean Y than the outer
                // sheer's. For example, with yHost=900, the outer sheer at 2000 and a chine at
                // 1300, the distances are 400 and 700, so the chine is kept.
                if (outerSheer == null || Math.Abs(y - yHost) < Math.Abs(y - MeanY(outerSheer)))
                    out_.Add(c);
            }
            return out_;
        }

        /// <summary>
        /// BUS floor height = max(topside Z at station, innermost chine Z) + margin.
        /// Worst station along X is returned for diagnostics.
        /// </summary>
        static double BusFloorDeficit(
            Brep bus, Brep topside, List<Curve> innerChines,
            double xFrom, double xTo, double mirrorY, double tol, out double worstX)
        {
            // Samples the 15 interior stations of a 16-way split between xFrom and xTo and returns
            // the largest positive gap between the required height and the BUS. It returns 0 with
            // worstX NaN when no station falls short or none can be measured. innerChines must be
            // non-null.
            worstX = double.NaN;
            if (bus == null || topside == null || xTo <= xFrom + 1.0)
                return 0.0;
            const int n = 16;
            double worstDeficit = 0.0;
            for (int i = 1; i < n; i++)
            {
                double x = xFrom + (xTo - xFrom) * i / n;
                Plane xPlane = new Plane(new Point3d(x, 0, 0), Vector3d.XAxis);
                Curve[] topHits;
                Point3d[] pts;
                if (!Intersection.BrepPlane(topside, xPlane, tol, out topHits, out pts) ||
                    topHits == null || topHits.Length == 0)
                    continue;
                List<Point3d> sectPts = new List<Point3d>();
                foreach (Curve tc in topHits)
                    for (int k = 0; k <= 40; k++)
                        sectPts.Add(tc.PointAt(tc.Domain.ParameterAt(k / 40.0)));
                double topZ = double.MinValue;
                for (int j = 0; j < sectPts.Count; j++)
                    if (topZ == double.MinValue || sectPts[j].Z < topZ) topZ = sectPts[j].Z;

                double chineZ = double.MinValue;
                for (int ci = 0; ci < innerChines.Count; ci++)
                {
                    Curve ch = innerChines[ci];
                    CurveIntersections cci = Intersection.CurvePlane(ch, xPlane, tol);
                    // chineZ stays MinValue when no inner chine crosses this station, and then
                    // topZ alone sets the requirement.
                    if (cci != null)
                        foreach (IntersectionEvent ev in cci)
                            chineZ = Math.Max(chineZ, ev.PointA.Z);
                }

                // For example, with topZ=1200 and chineZ=1250, need is 1250 plus BusChineMarginMm.
                double need = Math.Max(topZ, chineZ) + BusChineMarginMm;
                Point3d anchor = sectPts[0];
                // The sample whose Z is closest to need fixes the Y where the BUS height is read.
                for (int j = 0; j < sectPts.Count; j++)
                    if (Math.Abs(sectPts[j].Z - need) < Math.Abs(anchor.Z - need))
                        anchor = sectPts[j];
                Plane yPlane = new Plane(new Point3d(0, anchor.Y, 0), Vector3d.YAxis);
                Curve[] busHits;
                Point3d[] bp;
                if (!Intersection.BrepPlane(bus, xPlane, tol, out busHits, out bp) ||
                    busHits == null || busHits.Length == 0)
                    continue;
                double busZ = double.NaN;
                foreach (Curve bc in busHits)
                {
                    CurveIntersections ci = Intersection.CurvePlane(bc, yPlane, tol);
                    if (ci == null) continue;
                    foreach (IntersectionEvent ev in ci)
                    {
                        // The lowest BUS point at the anchor Y is measured, so the deficit is the
                        // worst case for that station.
                        if (double.IsNaN(busZ) || ev.PointA.Z < busZ)
                            busZ = ev.PointA.Z;
                    }
                }
                // A station is skipped when the BUS section does not reach the anchor Y.
                if (double.IsNaN(busZ)) continue;
                // Continuing the example, a busZ of 1230 gives a deficit of 20 plus the margin.
                double deficit = need - busZ;
                if (deficit > worstDeficit)
                {
                    worstDeficit = deficit;
                    worstX = x;
                }
            }
            return worstDeficit;
        }

        /// <summary>
        /// Uses the same selection rule as PickInnerSheer, applied to the InterCrv rails, with
        /// InterCrvS winning a tie.
        /// </summary>
        static Curve PickInnerInterCrv(SheerRails rails, double mirrorY)
        {
            if (rails.InterCrvS == null && rails.InterCrvP == null) return null;
            if (rails.InterCrvS == null) return rails.InterCrvP;
            if (rails.InterCrvP == null) return rails.InterCrvS;
            double dS = Math.Abs(MeanY(rails.InterCrvS) - mirrorY);
            double dP = Math.Abs(MeanY(rails.InterCrvP) - mirrorY);
            return dS <= dP ? rails.InterCrvS : rails.InterCrvP;
        }
    }
}
