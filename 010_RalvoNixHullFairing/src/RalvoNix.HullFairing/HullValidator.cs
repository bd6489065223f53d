/*
 * Assembles a hull from separately built Brep panels into one closed solid and returns it, with
 * diagnostic messages, in a HullValidationResult. The public entry points differ in how the shell
 * arrives: mirrored from a joined starboard half, staged from separate starboard and port lists,
 * or as one flat panel list. They join through JoinWithEscalation, with JoinSequence and, for the
 * starboard half, ReunitePieces as fallbacks, then hand the pieces to FinishJoinCapValidate. That
 * method caps planar holes, adds post-join transom, deck-stem and bow patches while the shell is
 * still open, and decides validity. The stages append to one shared message list, which becomes
 * the result's Messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    // Joins faired panels into a single closed solid and reports the
    // result. Join and cap tolerances escalate up to 10000× model tol
    // before the hull is reported as open.
    public static class HullValidator
    {
        /// <summary>
        /// Tolerance ladder shared by the escalating join and cap loops. Each value multiplies the
        /// model tolerance, so with tolerance 0.01 the attempts run 0.01, 0.02, 0.05 and so on up
        /// to 100. The loops walk it in ascending order and stop at the first attempt that gives
        /// one piece or a solid, so the tightest tolerance that works is the one kept.
        /// </summary>
        private static readonly double[] JoinTolMultipliers =
            { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0, 250.0, 500.0, 1000.0, 2500.0, 5000.0, 10000.0 };

        /// <summary>
        /// Joins the starboard panels into one Brep and mirrors a copy with the supplied transform
        /// to make the port half. It then joins both halves with the centreline panels, deck and
        /// transom cap. The starboard half must end as exactly one Brep; otherwise a result
        /// carrying only messages is returned, because several pieces cannot be mirrored into a
        /// matching port side. The aft and bow points and the connectors are only passed on, and
        /// FinishJoinCapValidate uses them when the joined hull is still open. An aftPlaneX of
        /// double.MinValue or a bowPlaneX of double.MaxValue means no such plane.
        /// </summary>
        public static HullValidationResult JoinCapAndValidateMirrored(
            IList<Brep> starboard,
            IList<Brep> bothSides,
            Transform mirror,
            Brep deck,
            Brep transomCap,
            double tolerance,
            double aftPlaneX = double.MinValue,
            double bowPlaneX = double.MaxValue,
            Point3d? aftSheer = null,
            Point3d? aftChine = null,
            Point3d? aftOuter = null,
            Point3d? aftKeel = null,
            Point3d? bowSheer = null,
            Point3d? bowCentre = null,
            Brep deckStemConnector = null,
            Brep deckStemConnectorPort = null)
        {
            var probeMessages = new List<string>();
            // ToList gives JoinWithEscalation its own list. The escalated batch join is tried
            // first, then the panel-by-panel sequence, then a reunite of whatever pieces remain.
            var joined = JoinWithEscalation(starboard.ToList(), tolerance, "starboard", probeMessages);
            if (joined == null || joined.Length != 1)
                joined = JoinSequence(starboard, tolerance, "starboard", probeMessages);
            // Either earlier step can leave several pieces, for example a batch join giving 3
            // Breps and a sequence that stops at panel 4/7. ReunitePieces first works on those
            // pieces and then, as its last try, on the original starboard panels.
            if (joined.Length != 1)
                joined = ReunitePieces(joined, starboard, tolerance, "starboard", probeMessages);
            if (joined.Length != 1)
            {
                // Returns early on a new result that holds only messages; the probe messages are
                // kept so the log shows at which join stage the half split.
                var fail = new HullValidationResult();
                fail.Messages.AddRange(probeMessages);
                fail.Messages.Add(
                    $"Starboard shell is {joined.Length} separate piece(s) after reunite — cannot mirror port.");
                return fail;
            }
            // Catches a single null entry, which the length check above lets through.
            if (joined.Length == 0 || joined[0] == null)
            {
                var fail = new HullValidationResult();
                fail.Messages.AddRange(probeMessages);
                fail.Messages.Add("Starboard shell join failed — cannot mirror port.");
                return fail;
            }

            var starboardJoined = joined[0];
            // The port half is a duplicate transformed in place, so the starboard Brep stays where
            // it is and both halves go into the final join.
            var porthalf = starboardJoined.DuplicateBrep();
            porthalf.Transform(mirror);

            Brep transom = transomCap; // exact symmetric cap; no mirror needed
            var parts = new List<Brep> { starboardJoined, porthalf };
            // Panels that span the centreline are added once and not mirrored. Null or invalid
            // entries are dropped here and again inside JoinWithEscalation.
            if (bothSides != null)
            {
                foreach (var p in bothSides)
                {
                    if (p != null && p.IsValid)
                        parts.Add(p);
                }
            }
            if (deck != null && deck.IsValid) parts.Add(deck);
            if (transom != null && transom.IsValid) parts.Add(transom);

            // When the batch join gives no single piece, the incremental result replaces it
            // unconditionally, even if it has more pieces. FinishJoinCapValidate then tries to
            // reunite several pieces.
            var final = JoinWithEscalation(parts, tolerance, "hull+deck+transom", probeMessages);
            if (final == null || final.Length != 1)
                final = JoinSequence(parts, tolerance, "hull+deck+transom (incremental)", probeMessages);

            // The transom is flagged explicit whenever a valid cap was supplied, which stops
            // FinishJoinCapValidate from building an inferred transom. A duplicate is passed, so
            // the result's Transom is a separate Brep from the one joined into the hull.
            return FinishJoinCapValidate(final, tolerance, probeMessages,
                hasExplicitTransom: transom != null && transom.IsValid,
                aftPlaneX: aftPlaneX,
                bowPlaneX: bowPlaneX,
                aftSheer: aftSheer,
                aftChine: aftChine,
                aftOuter: aftOuter,
                aftKeel: aftKeel,
                bowSheer: bowSheer,
                bowCentre: bowCentre,
                deckStemConnector: deckStemConnector,
                deckStemConnectorPort: deckStemConnectorPort,
                explicitTransomPanel: transom != null && transom.IsValid ? transom.DuplicateBrep() : null);
        }

        /// <summary>
        /// Joins the starboard and port panel lists separately, without mirroring. When no valid
        /// transom cap was given, it probes for one: both halves are joined with the deck and a cap
        /// is built from that probe shell's aft edges. The probe shell is used only to derive the
        /// cap. The final join restarts from the half-shell pieces plus any spanning panels, the
        /// deck and the cap. bowPlaneX is passed as double.MaxValue, so no bow step runs.
        /// </summary>
        public static HullValidationResult JoinCapAndValidateStaged(
            IList<Brep> starboard,
            IList<Brep> port,
            Brep deck,
            Brep transomCap,
            Brep bowDeckCap,
            double tolerance,
            Brep transomFallback = null,
            double aftPlaneX = double.MinValue,
            IList<Brep> spanning = null)
        {
            var probeMessages = new List<string>();
            var hullStar = JoinWithEscalation(starboard.ToList(), tolerance, "starboard", probeMessages);
            if (hullStar == null || hullStar.Length != 1)
                hullStar = JoinSequence(starboard, tolerance, "starboard", probeMessages);
            // Only the starboard side gets the reunite step. The port side may carry on as several
            // pieces, and all of them enter the final join.
            if (hullStar.Length != 1)
                hullStar = ReunitePieces(hullStar, starboard, tolerance, "starboard", probeMessages);
            var hullPort = JoinWithEscalation(port.ToList(), tolerance, "port", probeMessages);
            if (hullPort == null || hullPort.Length != 1)
                hullPort = JoinSequence(port, tolerance, "port", probeMessages);

            Brep transom = transomCap;
            Brep[] transomShell = null;
            // The probe joins everything except a transom. When that gives at least one Brep, the
            // cap is built from the first piece's aft edges at aftPlaneX.
            if (transom == null || !transom.IsValid)
            {
                var probeList = new List<Brep>();
                probeList.AddRange(hullStar);
                probeList.AddRange(hullPort);
                if (deck != null && deck.IsValid) probeList.Add(deck);
                transomShell = JoinWithEscalation(probeList, tolerance, "transom probe", probeMessages);
                if (transomShell != null && transomShell.Length > 0 && transomShell[0] != null)
                    transom = HullTransomBuilder.BuildTransomFromJoinedShell(transomShell[0], aftPlaneX, tolerance);
            }
            // There is still no cap. The message reports how many aft naked edges the probe shell
            // had, or gives the generic text when there was no probe or it had no aft naked edges.
            // hasExplicitTransom will be false, so FinishJoinCapValidate retries the cap after the
            // final join, provided aftPlaneX was given.
            if (transom == null || !transom.IsValid)
            {
                int naked = 0;
                if (transomShell != null && transomShell.Length > 0 && transomShell[0] != null)
                    naked = HullTransomBuilder.CountAftNakedEdges(transomShell[0], aftPlaneX, tolerance);
                probeMessages.Add(naked > 0
                    ? $"transom: joined-hull cap failed ({naked} aft naked edge(s) on probe); will retry post-join."
                    : "transom: no joined-hull cap from probe; will retry post-join.");
            }

            var parts = new List<Brep>();
            parts.AddRange(hullStar);
            parts.AddRange(hullPort);
            if (spanning != null)
            {
                foreach (var sp in spanning)
                    if (sp != null && sp.IsValid)
                        parts.Add(sp);
            }
            if (deck != null && deck.IsValid) parts.Add(deck);
            if (transom != null && transom.IsValid) parts.Add(transom);

            // Unlike the mirrored path, the incremental result replaces the batch result only when
            // it comes back as one Brep. Otherwise the batch result with the fewest pieces goes on
            // to FinishJoinCapValidate.
            var final = JoinWithEscalation(parts, tolerance, "final", probeMessages);
            if (final == null || final.Length != 1)
            {
                var seq = JoinSequence(parts, tolerance, "final (incremental)", probeMessages);
                if (seq != null && seq.Length == 1)
                    final = seq;
            }

            return FinishJoinCapValidate(final, tolerance, probeMessages,
                hasExplicitTransom: transom != null && transom.IsValid,
                aftPlaneX: aftPlaneX,
                bowPlaneX: double.MaxValue);
        }

        /// <summary>
        /// Overload with no aft plane and no spanning panels. With aftPlaneX at double.MinValue,
        /// the staged path runs without any post-join transom retry.
        /// </summary>
        public static HullValidationResult JoinCapAndValidateStaged(
            IList<Brep> starboard,
            IList<Brep> port,
            Brep deck,
            Brep transomCap,
            Brep bowDeckCap,
            double tolerance)
        {
            return JoinCapAndValidateStaged(starboard, port, deck, transomCap, bowDeckCap, tolerance,
                transomFallback: null, aftPlaneX: double.MinValue, spanning: null);
        }

        /// <summary>
        /// Overload without a bow deck cap that still accepts spanning panels and an aft plane; it
        /// forwards null for bowDeckCap and transomFallback.
        /// </summary>
        public static HullValidationResult JoinCapAndValidateStaged(
            IList<Brep> starboard,
            IList<Brep> port,
            Brep deck,
            Brep transomCap,
            double tolerance,
            IList<Brep> spanning = null,
            double aftPlaneX = double.MinValue)
        {
            return JoinCapAndValidateStaged(starboard, port, deck, transomCap, null, tolerance,
                transomFallback: null, aftPlaneX: aftPlaneX, spanning: spanning);
        }

        /// <summary>
        /// Joins a flat panel collection with no aft plane, bow plane, explicit transom or
        /// connectors, so only the planar-hole capping in FinishJoinCapValidate can close the hull.
        /// </summary>
        public static HullValidationResult JoinCapAndValidate(
            IEnumerable<Brep> panels,
            double tolerance)
        {
            return JoinCapAndValidate(panels, tolerance, double.MinValue, false, null);
        }

        /// <summary>
        /// Filters out null and invalid panels, runs one escalated batch join with no sequence
        /// fallback, and passes the resulting pieces to FinishJoinCapValidate. Setting
        /// hasExplicitTransom to true suppresses the inferred post-join transom even when aftPlaneX
        /// is given.
        /// </summary>
        public static HullValidationResult JoinCapAndValidate(
            IEnumerable<Brep> panels,
            double tolerance,
            double aftPlaneX,
            bool hasExplicitTransom = false,
            Brep explicitTransom = null)
        {
            var messages = new List<string>();
            var list = panels.Where(p => p != null && p.IsValid).ToList();
            var joined = JoinWithEscalation(list, tolerance, "all", messages);
            return FinishJoinCapValidate(joined, tolerance, messages, hasExplicitTransom, aftPlaneX,
                explicitTransomPanel: explicitTransom);
        }

        /// <summary>
        /// Runs JoinBreps over the whole panel set at each ladder tolerance, keeps the attempt with
        /// the fewest pieces and stops at the first single Brep. Example with tolerance 0.01: 4
        /// pieces at 0.01, 2 at 0.02, 2 at 0.05 and 1 at 0.1 returns the 0.1 result. Had no rung
        /// reached 1, the 0.02 result would be kept, because a tie does not replace the earlier,
        /// tighter attempt. messages may be null, in which case nothing is reported.
        /// </summary>
        private static Brep[] JoinWithEscalation(IList<Brep> panels, double tolerance, string label,
            List<string> messages)
        {
            // With no valid input an empty array is returned, which callers treat as a failed join
            // because its length is not 1.
            var valid = panels.Where(p => p != null && p.IsValid).ToList();
            if (valid.Count == 0)
            {
                messages?.Add("No valid " + label + " panels to join.");
                return Array.Empty<Brep>();
            }
            Brep[] best = null;
            double bestTol = tolerance;
            // Piece count from the first tolerance that produced any result. It is reported next
            // to the best count, so the log shows how much escalation helped.
            int reportStart = -1;
            foreach (var mult in JoinTolMultipliers)
            {
                double tol = tolerance * mult;
                var joined = Brep.JoinBreps(valid, tol);
                if (joined == null || joined.Length == 0) continue;
                if (reportStart < 0) reportStart = joined.Length;
                if (best == null || joined.Length < best.Length)
                {
                    best = joined;
                    bestTol = tol;
                }
                if (joined.Length == 1)
                    break;
            }

            // Every rung returned null or an empty array, so the valid inputs come back unjoined
            // and callers see the original panels rather than nothing.
            if (best == null)
            {
                messages?.Add(label + ": JoinBreps returned no result.");
                return valid.ToArray();
            }
            // A message is written only when the join did not reach a single Brep; a clean join at
            // any tolerance adds nothing to the log.
            if (best.Length != 1)
            {
                messages?.Add(
                    $"{label}: {valid.Count} panel(s) -> {best.Length} Brep(s) " +
                    $"(join tol {bestTol:G} mm, started as {reportStart} at model tol).");
            }
            return best;
        }

        // Joins panels one at a time onto a growing Brep, escalating the
        // tolerance per step. If a step fails, a batch join over all panels
        // is tried before giving up.
        public static Brep[] JoinSequence(IList<Brep> panels, double tolerance, string label,
            List<string> messages)
        {
            // Adds panels one by one onto an accumulator and runs the full ladder for each pair.
            // For a pair, step keeps the last rung that returned anything, so when no rung gives
            // one Brep, that last result is the one judged. Unlike JoinWithEscalation, messages
            // must not be null here, because it is added to directly.
            var valid = panels.Where(p => p != null && p.IsValid).ToList();
            if (valid.Count == 0)
            {
                messages.Add(label + ": no valid panels in join sequence.");
                return Array.Empty<Brep>();
            }

            // The first panel is duplicated, so with a single valid panel the result is a copy
            // rather than the caller's Brep.
            var acc = valid[0].DuplicateBrep();
            for (int i = 1; i < valid.Count; i++)
            {
                Brep[] step = null;
                foreach (var mult in JoinTolMultipliers)
                {
                    double tol = tolerance * mult;
                    var joined = Brep.JoinBreps(new[] { acc, valid[i] }, tol);
                    if (joined == null || joined.Length == 0) continue;
                    step = joined;
                    if (joined.Length == 1)
                        break;
                }

                // On failure at zero-based index i, the message counts from one, so failing to add
                // the third of five panels reads "panel 3/5". A full batch join is then tried. If
                // that also misses, the return is the accumulator followed by the remaining
                // panels: for that example, acc plus panels 3 to 5, giving 4 pieces.
                if (step == null || step.Length != 1)
                {
                    messages.Add(
                        $"{label}: incremental join failed at panel {i + 1}/{valid.Count} " +
                        $"(best = {(step != null ? step.Length : 0)} piece(s)); trying batch join.");
                    var batch = JoinWithEscalation(valid, tolerance, label + " (batch)", messages);
                    if (batch != null && batch.Length == 1)
                        return batch;
                    return new[] { acc }.Concat(valid.Skip(i)).ToArray();
                }
                acc = step[0];
            }
            return new[] { acc };
        }

        private static IEnumerable<string> ReportNakedEdgeLocations(Brep brep)
        {
            // Lists up to 16 naked edges with their length and their midpoint, taken at half the
            // edge's arc length, so the gaps can be found in the model. The header line always
            // comes first.
            var lines = new List<string> { "[Naked edge samples]" };
            int idx = 0;
            foreach (var edge in brep.Edges)
            {
                if (edge.Valence != EdgeAdjacency.Naked) continue;
                var c = edge.PointAtNormalizedLength(0.5);
                lines.Add($"  E{idx++}: len={edge.GetLength():F2} mm, mid=({c.X:F1},{c.Y:F1},{c.Z:F1})");
                if (idx >= 16)
                {
                    lines.Add("  ... (truncated)");
                    break;
                }
            }
            return lines;
        }

        /// <summary>
        /// Reunites several pieces in three steps. First an escalated batch join of the pieces,
        /// then a sequential join of the pieces, then a boolean union of the original source panels
        /// (or of the pieces, when sourcePanels is null) at 1×, 10×, 100× and 1000× tolerance. Any
        /// step that returns one Brep ends the search. When all three fail, the valid pieces are
        /// returned unchanged after their bounding boxes are logged.
        /// </summary>
        private static Brep[] ReunitePieces(Brep[] pieces, IList<Brep> sourcePanels,
            double tolerance, string label, List<string> messages)
        {
            // Zero or one piece needs no work; a null input becomes an empty array so that callers
            // can read Length.
            if (pieces == null || pieces.Length <= 1)
                return pieces ?? Array.Empty<Brep>();

            var working = pieces.Where(p => p != null && p.IsValid).ToList();
            if (working.Count <= 1) return working.ToArray();

            var again = JoinWithEscalation(working, tolerance, label + " reunite", messages);
            if (again != null && again.Length == 1) return again;
            again = JoinSequence(working, tolerance, label + " reunite (seq)", messages);
            if (again != null && again.Length == 1) return again;

            // The union starts again from the source panels rather than from the partly joined
            // pieces, so it works on the same input the first join had.
            var union = (sourcePanels ?? working).Where(p => p != null && p.IsValid).ToList();
            foreach (var mult in BoolUnionTolMultipliers)
            {
                double tol = tolerance * mult;
                var uni = Brep.CreateBooleanUnion(union, tol);
                if (uni != null && uni.Length == 1 && uni[0] != null && uni[0].IsValid)
                    return uni;
            }

            messages?.Add(
                $"{label}: reunite failed — {working.Count} piece(s) remain separate.");

            // Builds a JSON array of each piece's X and Y bounding-box extents, written with
            // invariant culture so the decimal separator is always a period. Any exception in this
            // logging block is swallowed, and the pieces are still returned.
            try
            {
                var sb = new StringBuilder("[");
                for (int i = 0; i < working.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    var bb = working[i].GetBoundingBox(true);
                    sb.Append("{\"i\":").Append(i)
                        .Append(",\"minX\":").Append(bb.Min.X.ToString("F1",
                            System.Globalization.CultureInfo.InvariantCulture))
                        .Append(",\"maxX\":").Append(bb.Max.X.ToString("F1",
                            System.Globalization.CultureInfo.InvariantCulture))
                        .Append(",\"minY\":").Append(bb.Min.Y.ToString("F1",
                            System.Globalization.CultureInfo.InvariantCulture))
                        .Append(",\"maxY\":").Append(bb.Max.Y.ToString("F1",
                            System.Globalization.CultureInfo.InvariantCulture))
                        .Append('}');
                }
                sb.Append(']');
                HullDebugLog.Log(
                    "HullValidator.cs:ReunitePieces",
                    "unjoined piece bboxes",
                    "{\"label\":" + HullDebugLog.Str(label) + ",\"pieces\":" + sb + "}",
                    "H2");
            }
            catch { }

            return working.ToArray();
        }

        // Fallback: hull, deck, then transom (each join does not need shared
        // edges between more than two Breps at once).
        private static Brep[] JoinHullHalvesThenCaps(
            Brep starboard,
            Brep port,
            Brep deck,
            Brep transom,
            double tolerance,
            List<string> messages)
        {
            // Joins the two hull halves, then the deck, then the transom, one pair at a time, each
            // with batch-then-sequence escalation. Returns null if the halves do not join. Returns
            // the joined halves alone if the deck join fails, and the hull-plus-deck shell without
            // a transom if only the transom join fails.
            var hull = JoinWithEscalation(new List<Brep> { starboard, port }, tolerance,
                "hull halves", messages);
            if (hull == null || hull.Length != 1)
                hull = JoinSequence(new List<Brep> { starboard, port }, tolerance, "hull halves", messages);
            if (hull == null || hull.Length != 1) return null;

            var withDeck = new List<Brep> { hull[0] };
            if (deck != null && deck.IsValid) withDeck.Add(deck);
            var afterDeck = JoinWithEscalation(withDeck, tolerance, "hull+deck", messages);
            if (afterDeck == null || afterDeck.Length != 1)
                afterDeck = JoinSequence(withDeck, tolerance, "hull+deck", messages);
            if (afterDeck == null || afterDeck.Length != 1)
                return hull;

            Brep shell = afterDeck[0];
            if (transom != null && transom.IsValid)
            {
                var withTransom = new List<Brep> { shell, transom };
                var built = JoinWithEscalation(withTransom, tolerance, "hull+transom", messages);
                if (built == null || built.Length != 1)
                    built = JoinSequence(new List<Brep> { shell, transom }, tolerance, "hull+transom", messages);
                if (built != null && built.Length == 1 && built[0] != null)
                    shell = built[0];
            }

            return new[] { shell };
        }

        /// <summary>
        /// Turns the joined pieces into the final result in this order: a reunite attempt when
        /// there are several pieces, then planar-hole capping. If the shell is still not solid, the
        /// post-join transom, deck-stem connectors, bow cap and further planar capping follow, and
        /// the validity checks come last. aftPlaneX and bowPlaneX at their sentinel defaults skip
        /// the aft and bow steps. The explicit transom copy is stored on the result up front, so it
        /// is reported even when the hull fails.
        /// </summary>
        private static HullValidationResult FinishJoinCapValidate(
            IList<Brep> joinedPieces,
            double tolerance,
            List<string> priorMessages,
            bool hasExplicitTransom = false,
            double aftPlaneX = double.MinValue,
            double bowPlaneX = double.MaxValue,
            Point3d? aftSheer = null,
            Point3d? aftChine = null,
            Point3d? aftOuter = null,
            Point3d? aftKeel = null,
            Point3d? bowSheer = null,
            Point3d? bowCentre = null,
            Brep deckStemConnector = null,
            Brep deckStemConnectorPort = null,
            Brep explicitTransomPanel = null)
        {
            var result = new HullValidationResult();
            result.Messages.AddRange(priorMessages);
            if (explicitTransomPanel != null && explicitTransomPanel.IsValid)
                result.Transom = explicitTransomPanel.DuplicateBrep();

            var joinedList = (joinedPieces ?? Array.Empty<Brep>()).Where(p => p != null && p.IsValid).ToList();
            if (joinedList.Count == 0)
            {
                result.Messages.Add("No valid panels supplied to join.");
                return result;
            }

            // When several pieces remain, only one of them carries on to capping. remainsSeparate
            // stays true on a partial or failed reunite, so the result is marked invalid whatever
            // the capping achieves.
            var combined = joinedList[0];
            bool remainsSeparate = joinedList.Count > 1;
            if (joinedList.Count > 1)
            {
                result.Messages.Add(
                    $"Final assembly is {joinedList.Count} separate Breps — attempting reunite.");
                var reunited = JoinWithEscalation(joinedList, tolerance, "final reunite",
                    result.Messages);
                if (reunited != null && reunited.Length == 1)
                {
                    combined = reunited[0];
                    remainsSeparate = false;
                }
                else if (reunited != null && reunited.Length > 0 && reunited.Length < joinedList.Count)
                {
                    combined = reunited[0];
                    result.Messages.Add(
                        $"Final reunite: partial ({reunited.Length} Brep(s) remain).");
                }
                else
                    result.Messages.Add("Final reunite failed — centreline or deck seam did not weld.");
            }

            // CapWithEscalation returns null only for a null or invalid input, in which case the
            // uncapped Brep is kept. CapPlanarNakedLoops then works on whatever naked loops are
            // still open.
            Brep final = CapWithEscalation(combined, tolerance) ?? combined;
            // Geometric fallback: cap any planar naked loop the join could
            // not weld by materialising a planar patch off the loop itself.
            final = CapPlanarNakedLoops(final, tolerance) ?? final;

            if (final != null && final.IsSolid)
            {
                // Already closed — trim geometry noise before return.
                final = CompactShell(final);
            }
            else
            {
                // An inferred transom is built only when an aft plane was given and no explicit
                // cap was supplied. It is stored on the result even if the later steps do not
                // close the hull.
                if (aftPlaneX > double.MinValue && !hasExplicitTransom)
                {
                    final = ApplyPostJoinTransom(final, tolerance, aftPlaneX,
                        aftSheer, aftChine, aftOuter, aftKeel, result.Messages,
                        out var inferredTransom);
                    if (inferredTransom != null && inferredTransom.IsValid)
                        result.Transom = inferredTransom;
                }
                else if (hasExplicitTransom && result.Transom == null
                        && explicitTransomPanel != null && explicitTransomPanel.IsValid)
                {
                    result.Transom = explicitTransomPanel.DuplicateBrep();
                }

                // The deck-stem step runs whether or not an aft plane exists; with no valid
                // connectors it returns the shell unchanged.
                final = ApplyPostJoinDeckStemConnector(final, tolerance, deckStemConnector,
                    deckStemConnectorPort, result.Messages);

                // Bow capping needs a bow plane; the double.MaxValue sentinel skips it.
                if (bowPlaneX < double.MaxValue)
                    final = ApplyPostJoinBow(final, tolerance, bowPlaneX,
                        bowSheer, bowCentre, result.Messages);

                // Post-join bow guardrails often displace the manifold;
                // re-run planar capping before the aft fallback.
                final = CapPlanarNakedLoops(final, tolerance) ?? final;

                // A last aft planar cap, run even after an explicit or inferred transom.
                // CapAftPlanarHole returns null when it makes no improvement, and the shell is
                // then kept.
                if (aftPlaneX > double.MinValue)
                {
                    var patched = CapAftPlanarHole(final, tolerance, aftPlaneX, result.Messages);
                    if (patched != null) final = patched;
                }

                // One more pass for naked borders left after the aft-hole cap.
                final = CapPlanarNakedLoops(final, tolerance) ?? final;

                // Final geometry trim after all caps.
                final = CompactShell(final);
            }

            result.Hull = final;
            // A hull counts as valid only when it is a valid closed solid and the input did not
            // stay in several pieces.
            result.IsValid = final != null && final.IsValid && final.IsSolid && !remainsSeparate;
            if (result.IsValid && final != null)
            {
                // Non-manifold edges can remain while IsSolid reports true —
                // reject them.
                int nonManifold = 0;
                // Counts edges shared by more than two faces.
                foreach (var edge in final.Edges)
                    if (edge.Valence == EdgeAdjacency.NonManifold) nonManifold++;

                if (nonManifold > 0)
                {
                    result.IsValid = false;
                    result.Messages.Add(
                        $"False solid rejected: IsSolid was true but {nonManifold} " +
                        "non-manifold edge(s) remain (stem likely welded to itself).");
                }
                // IsSolid can be true while SolidOrientation is Inward or
                // Unknown. Downstream tooling treats an inward-oriented solid
                // as a void, so normalise to Outward: flip Inward, reject Unknown.
                else if (final.SolidOrientation == BrepSolidOrientation.Inward)
                {
                    // An inward solid is the same closed shape with reversed normals, so after the
                    // flip IsValid stays true.
                    final.Flip();
                    result.Hull = final;
                    result.Messages.Add("Solid orientation was inward — flipped.");
                }
                else if (final.SolidOrientation == BrepSolidOrientation.Unknown)
                {
                    result.IsValid = false;
                    result.Messages.Add(
                        "False solid rejected: IsSolid true but SolidOrientation = Unknown.");
                }
            }
            if (!result.IsValid)
            {
                // nakedCount is −1 when there is no hull at all. Samples are added only when naked
                // edges exist, so a hull rejected only for non-manifold edges, unknown orientation
                // or separate pieces gets the generic text without samples.
                int nakedCount = final == null
                    ? -1
                    : final.Edges.Count(e => e.Valence == EdgeAdjacency.Naked);
                result.Messages.Add(
                    $"Hull is not a closed solid (IsSolid == false; naked edges = {nakedCount}). " +
                    "Likely causes, in rough order of probability: " +
                    "(1) a blend surface edge does not match its host loft edge within tolerance, " +
                    "(2) the mirror operation left a tolerance gap at the centreline, " +
                    "(3) the aft edges are not sufficiently coplanar for CapPlanarHoles to close the transom. " +
                    "See RalvoNix.md 'Blend surface guardrails' for diagnosis steps.");
                if (final != null && nakedCount > 0)
                    result.Messages.AddRange(ReportNakedEdgeLocations(final));
            }
            return result;
        }

        // Builds a transom cap from the joined shell's aft naked edges (or
        // from the aft corner points) and joins it onto the shell.
        private static Brep ApplyPostJoinTransom(
            Brep shell,
            double tolerance,
            double aftPlaneX,
            Point3d? aftSheer,
            Point3d? aftChine,
            Point3d? aftOuter,
            Point3d? aftKeel,
            List<string> messages,
            out Brep transomPanel)
        {
            // Builds a cap from the shell's aft naked edges; failing that, from the four aft
            // corner points; failing both, it falls back to planar-hole capping at the aft plane.
            // transomPanel is cleared first, so every return path leaves it set. It receives a
            // copy of whichever cap was built, so the cap is reported even when joining it to the
            // shell fails.
            transomPanel = null;
            if (shell == null || !shell.IsValid) return shell;

            var transom = HullTransomBuilder.BuildTransomFromJoinedShell(shell, aftPlaneX, tolerance);
            if (transom != null && transom.IsValid)
                transomPanel = transom.DuplicateBrep();

            if (transom == null || !transom.IsValid)
            {
                int naked = HullTransomBuilder.CountAftNakedEdges(shell, aftPlaneX, tolerance);
                messages.Add($"transom: post-join cap failed ({naked} aft naked edge(s)).");
                var fallback = TryBuildTransomFromAftCorners(
                    aftSheer, aftChine, aftOuter, aftKeel, tolerance, messages);
                if (fallback != null && fallback.IsValid)
                {
                    transomPanel = fallback.DuplicateBrep();
                    transom = fallback;
                    messages.Add("transom: full-aft fallback from corner points.");
                }
                else
                {
                    // Neither cap could be built. The shell is returned with only planar-hole
                    // capping, or unchanged when that capping makes no improvement.
                    return CapAftPlanarHole(shell, tolerance, aftPlaneX, messages) ?? shell;
                }
            }

            HullTransomBuilder.CountAftNakedEdges(shell, aftPlaneX, tolerance);

            // After a single-piece join, any aft naked edges that are left are patched with
            // CapAftPlanarHole. HullTransomBuilder.CapAftChineCornerLoops then gets a turn, and
            // each step is kept only when it returns a Brep.
            var joined = JoinWithEscalation(new List<Brep> { shell, transom }, tolerance,
                "post-join transom", messages);
            if (joined != null && joined.Length == 1)
            {
                var jb = joined[0];
                if (HullTransomBuilder.CountAftNakedEdges(jb, aftPlaneX, tolerance) > 0)
                {
                    var patched = CapAftPlanarHole(jb, tolerance, aftPlaneX, messages);
                    if (patched != null) jb = patched;
                }
                var cornerFixed = HullTransomBuilder.CapAftChineCornerLoops(
                    jb, aftPlaneX, tolerance, messages);
                if (cornerFixed != null) jb = cornerFixed;
                return jb;
            }

            // The fallbacks run in order: sequential join, boolean union at 1× to 1000×, and
            // finally in-place capping of the uncapped shell. The sequential and union results are
            // returned without the aft-edge patching that the batch result gets.
            var seq = JoinSequence(new List<Brep> { shell, transom }, tolerance,
                "post-join transom (seq)", messages);
            if (seq != null && seq.Length == 1) return seq[0];

            foreach (var mult in BoolUnionTolMultipliers)
            {
                double tol = tolerance * mult;
                var bo = Brep.CreateBooleanUnion(new List<Brep> { shell, transom }, tol);
                if (bo != null && bo.Length == 1 && bo[0].IsValid) return bo[0];
            }

            messages.Add("transom: cap join failed — trying in-place CapPlanarHoles.");
            return CapAftPlanarHole(shell, tolerance, aftPlaneX, messages) ?? shell;
        }

        private static Brep TryBuildTransomFromAftCorners(
            Point3d? sheer, Point3d? outer, Point3d? inner, Point3d? keel,
            double tolerance, List<string> messages)
        {
            // All four points are needed; a missing one returns null without a message. An
            // exception from the builder is caught and reported, so the caller falls through to
            // planar capping.
            if (!sheer.HasValue || !outer.HasValue || !inner.HasValue || !keel.HasValue)
                return null;
            try
            {
                return HullTransomBuilder.BuildPlanarTransom(
                    sheer.Value, outer.Value, inner.Value, keel.Value, tolerance);
            }
            catch (Exception ex)
            {
                messages?.Add($"transom: corner fallback failed — {ex.Message}");
                return null;
            }
        }

        private static Brep ApplyPostJoinDeckStemConnector(
            Brep shell,
            double tolerance,
            Brep deckStemConnector,
            Brep deckStemConnectorPort,
            List<string> messages)
        {
            // Joins each valid connector in turn onto the shell, keeping a join only when it
            // leaves no more naked edges than before. The combined result is used only if it ends
            // with strictly fewer naked edges than the original shell. Otherwise a boolean union
            // of the shell and all connectors is tried under the same strict rule. Example: the
            // shell has 6 naked edges; connector one brings that to 4; connector two would give 5,
            // so it is skipped; 4 < 6, so the 4-edge Brep is returned.
            if (shell == null || !shell.IsValid) return shell;
            var connectors = new List<Brep>();
            if (deckStemConnector != null && deckStemConnector.IsValid)
                connectors.Add(deckStemConnector);
            if (deckStemConnectorPort != null && deckStemConnectorPort.IsValid)
                connectors.Add(deckStemConnectorPort);
            if (connectors.Count == 0) return shell;

            int naked0 = CountNakedEdges(shell);
            var acc = shell;
            foreach (var connector in connectors)
            {
                var work = new List<Brep> { acc, connector };
                var joined = JoinWithEscalation(work, tolerance, "post-join deck-stem", messages);
                if (joined == null || joined.Length != 1)
                    joined = JoinSequence(work, tolerance, "post-join deck-stem (seq)", messages);
                if (joined != null && joined.Length == 1
                    && CountNakedEdges(joined[0]) <= CountNakedEdges(acc))
                {
                    acc = joined[0];
                }
            }
            if (CountNakedEdges(acc) < naked0) return acc;

            foreach (var mult in BoolUnionTolMultipliers)
            {
                double tol = tolerance * mult;
                var work = new List<Brep> { shell }.Concat(connectors).ToList();
                var bo = Brep.CreateBooleanUnion(work, tol);
                if (bo != null && bo.Length == 1 && bo[0].IsValid
                    && CountNakedEdges(bo[0]) < naked0)
                {
                    return bo[0];
                }
            }
            messages.Add("deck-stem: post-join connector skipped (join did not reduce naked edges).");
            return shell;
        }

        private static Brep CapAftPlanarHole(
            Brep shell, double tolerance, double aftPlaneX, List<string> messages)
        {
            if (shell == null || !shell.IsValid) return shell;
            // Tries CapPlanarHoles at each ladder tolerance on the original shell, not on the
            // previous patch. An attempt is kept only when it strictly lowers the aft naked-edge
            // count, and the first solid attempt is returned at once. Example: starting from 5, a
            // patch at 0.02 leaves 3 and is kept, one at 0.05 leaves 3 and is not, and a solid at
            // 0.1 is returned. The starting count uses the base tolerance, while each attempt is
            // counted at its own tolerance. The method returns null when nothing improved.
            int naked0 = HullTransomBuilder.CountAftNakedEdges(shell, aftPlaneX, tolerance);
            Brep best = shell;
            foreach (var mult in JoinTolMultipliers)
            {
                double tol = tolerance * mult;
                var patched = shell.CapPlanarHoles(tol);
                if (patched == null || !patched.IsValid) continue;
                int left = HullTransomBuilder.CountAftNakedEdges(patched, aftPlaneX, tol);
                if (left < naked0)
                {
                    best = patched;
                    naked0 = left;
                    messages.Add(
                        $"transom: CapPlanarHoles reduced aft naked edges to {left} (tol {tol:G}).");
                }
                if (patched.IsSolid) return patched;
            }
            return best == shell ? null : best;
        }

        private static Brep ApplyPostJoinBow(
            Brep shell, double tolerance, double bowPlaneX,
            Point3d? bowSheer, Point3d? bowCentre, List<string> messages)
        {
            if (shell == null || !shell.IsValid) return shell;

            // The cap is built from the shell's naked edges at bowPlaneX. If that fails and both
            // bow points are given, a deck cap built from those points, with a mirror across the
            // world ZX plane (y = 0), is used instead.
            var built = HullTransomBuilder.BuildBowCapFromJoinedShell(shell, bowPlaneX, tolerance);
            if (built == null || !built.IsValid)
            {
                if (bowSheer.HasValue && bowCentre.HasValue)
                {
                    var xform = Transform.Mirror(Plane.WorldZX);
                    built = HullBlendBuilder.BuildBowDeckCap(bowSheer.Value, bowCentre.Value, xform);
                    if (built != null && built.IsValid)
                    {
                        messages.Add("bow: post-join deck cap from bow-angle triangle (fallback).");
                    }
                }
            }
            if (built == null || !built.IsValid)
                return CapBowPlanarHole(shell, tolerance, bowPlaneX, messages) ?? shell;

            // Each attempt (batch join, sequential join, then boolean union at 1× to 1000×) is
            // accepted only if it leaves strictly fewer naked edges than the shell had. Otherwise
            // planar capping at the bow plane is the last try.
            int naked0 = CountNakedEdges(shell);
            var work = new List<Brep> { shell, built };

            var joined = JoinWithEscalation(work, tolerance, "post-join bow", messages);
            if (joined != null && joined.Length == 1 && CountNakedEdges(joined[0]) < naked0)
                return joined[0];

            var seq = JoinSequence(work, tolerance, "post-join bow (seq)", messages);
            if (seq != null && seq.Length == 1 && CountNakedEdges(seq[0]) < naked0)
                return seq[0];

            foreach (var mult in BoolUnionTolMultipliers)
            {
                double tol = tolerance * mult;
                var bo = Brep.CreateBooleanUnion(work, tol);
                if (bo != null && bo.Length == 1 && bo[0].IsValid)
                {
                    int left = CountNakedEdges(bo[0]);
                    if (left < naked0) return bo[0];
                }
            }

            messages.Add("bow: post-join deck cap skipped (join did not reduce naked edges).");
            return CapBowPlanarHole(shell, tolerance, bowPlaneX, messages) ?? shell;
        }

        private static Brep CapBowPlanarHole(
            Brep shell, double tolerance, double bowPlaneX, List<string> messages)
        {
            // Uses the same ladder and strict-improvement rule as CapAftPlanarHole, but counts
            // naked edges near the bow plane. best starts as null, so the method returns null when
            // nothing improved. A bowPlaneX at the double.MaxValue sentinel returns null at once.
            if (shell == null || !shell.IsValid || bowPlaneX >= double.MaxValue) return null;
            int naked0 = HullTransomBuilder.CountBowNakedEdges(shell, bowPlaneX, tolerance);
            Brep best = null;
            foreach (var mult in JoinTolMultipliers)
            {
                double tol = tolerance * mult;
                var patched = shell.CapPlanarHoles(tol);
                if (patched == null || !patched.IsValid) continue;
                int left = HullTransomBuilder.CountBowNakedEdges(patched, bowPlaneX, tol);
                if (left < naked0)
                {
                    best = patched;
                    naked0 = left;
                    messages.Add(
                        $"bow: CapPlanarHoles reduced bow naked edges to {left} (tol {tol:G}).");
                }
                if (patched.IsSolid) return patched;
            }
            return best;
        }

        private static int CountNakedEdges(Brep brep)
        {
            // −1 marks a null or invalid Brep rather than an edge count.
            if (brep == null || !brep.IsValid) return -1;
            int n = 0;
            foreach (var edge in brep.Edges)
                if (edge.Valence == EdgeAdjacency.Naked) n++;
            return n;
        }

        // Tries CapPlanarHoles with the same multiplier ladder as JoinBreps.
        // Returns the first attempt that yields IsSolid, or else the last
        // valid attempt (or the input if none was valid).
        private static Brep CapWithEscalation(Brep brep, double tolerance)
        {
            // Each ladder attempt patches the input Brep, not the previous attempt, so the patches
            // do not build on one another. With tolerance 0.01, a first solid at 0.5 returns
            // there, and the larger rungs are never tried.
            if (brep == null || !brep.IsValid) return null;

            Brep best = brep;
            foreach (var mult in JoinTolMultipliers)
            {
                double tol = tolerance * mult;
                var patched = brep.CapPlanarHoles(tol);
                if (patched == null || !patched.IsValid) continue;
                best = patched;
                if (patched.IsSolid) return patched;
            }
            return best;
        }

        // Multiplier ladder for boolean-union fallbacks: 1×…1000× model tol.
        private static readonly double[] BoolUnionTolMultipliers =
            { 1.0, 10.0, 100.0, 1000.0 };

        // Some hulls reach the validator as open-topology Breps where one
        // or more edges are genuinely unshared (rare join / mirror gaps).
        // Read the planar, closed naked-edge loops and drop a surface on
        // each; join the result back into the parent; and repeat until the
        // net is closed or we stop making progress. This is the last-resort
        // safety net — every caller should already try a broader JoinBreps first.
        private static Brep CapPlanarNakedLoops(Brep brep, double tolerance)
        {
            // Null, invalid and already-solid inputs come back unchanged.
            if (brep == null || !brep.IsValid || brep.IsSolid) return brep;

            var current = brep;
            // Ladder up to 1000× tol: dense hulls can leave aft gaps that
            // need coarser caps than 100×.
            foreach (var mult in new[] { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0, 250.0, 500.0, 1000.0 })
            {
                double tol = tolerance * mult;
                // Up to four cap-and-join passes per tolerance, 40 in all. A rung ends early when
                // no naked loops remain, no closed planar loop could be capped, or the join does
                // not give one Brep. The next, coarser rung then starts from the latest joined
                // shell. Example at tolerance 0.01 and rung 5×: loops are joined at 0.05,
                // planarity is tested at 0.5 and patches are built at 0.05.
                for (int pass = 0; pass < 4; pass++)
                {
                    if (current.IsSolid) return current;
                    var loops = CollectNakedEdgeLoops(current, tol);
                    if (loops.Length == 0) break;

                    var pieces = new List<Brep> { current };
                    foreach (var crv in loops)
                    {
                        if (crv == null) continue;
                        if (!crv.IsClosed) continue;
                        if (!crv.IsPlanar(tol * 10)) continue;

                        var planar = Brep.CreatePlanarBreps(crv, tol);
                        if (planar != null) pieces.AddRange(planar);
                    }

                    if (pieces.Count == 1) break;

                    // Passes null for messages, so these internal joins add nothing to the log.
                    var joined = JoinWithEscalation(pieces, tol, "cap loop", null);
                    if (joined == null || joined.Length != 1) break;
                    current = joined[0];
                }
            }
            return current;
        }

        // Merges coplanar faces (1° angle tolerance) and compacts a copy;
        // keeps the original if the result is invalid.
        private static Brep CompactShell(Brep brep)
        {
            if (brep == null || !brep.IsValid) return brep;
            var copy = brep.DuplicateBrep();
            copy.MergeCoplanarFaces(RhinoMath.ToRadians(1.0));
            copy.Compact();
            if (!copy.IsValid) return brep;
            return copy;
        }

        private static Curve[] CollectNakedEdgeLoops(Brep brep, double joinTolerance)
        {
            var edges = new List<Curve>();
            foreach (var edge in brep.Edges)
            {
                if (edge.Valence != EdgeAdjacency.Naked) continue;
                edges.Add(edge.DuplicateCurve());
            }
            if (edges.Count == 0) return Array.Empty<Curve>();

            // Join the naked edge segments into loops.
            var joined = Curve.JoinCurves(edges, joinTolerance, true);
            return joined ?? Array.Empty<Curve>();
        }
    }
}
