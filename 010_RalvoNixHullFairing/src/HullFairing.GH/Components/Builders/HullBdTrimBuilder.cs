/*
 * Cuts the above-BUS pocket between the Start BD and End BD X positions out of a topside wall, and
 * builds the raked BrdgFront face. RemoveTopsidePocket is the entry point. Unless the upper strip
 * is to stay separate, it first tries TryFenceTopsidePocket, a single-pass fence. Failing that, it
 * splits the wall along the BUS seam and hands the above-seam strip to RemoveTunnelBand, which
 * tries TryFenceTunnelBand before falling back to sequential X cuts. The strip is then either
 * rejoined with the below-seam skin or returned beside it. Every method writes its progress and
 * failures to the shared msg list and its construction curves to the preview list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing;

/// <summary>
/// Cuts each topside plug between the Start BD and End BD X positions.
/// </summary>
public static partial class HullBdTrimBuilder
{
    /// <summary>
    /// Fences the above-BUS pocket off the topside wall along the BUS∩topside seam
    /// and the Start/End BD cuts, returning the single-face below-BUS skin, or null
    /// to fall back to the split+rejoin path.
    /// </summary>
    private static Brep TryFenceTopsidePocket(Brep wall, Brep bus, Brep frontCutter, double xStartBd, double xEndBd, double tol, List<string> msg, List<object> preview, string label, Curve knownSeam = null)
    {
        // An invalid wall or BUS returns null without a message, so the caller quietly moves on to
        // the split+rejoin path.
        if (wall == null || !wall.IsValid || bus == null || !bus.IsValid)
        {
            return null;
        }

        Curve seam = BusTopsideSeam(bus, wall, tol, msg, label + " fence", false, knownSeam);
        if (seam == null)
        {
            return null;
        }

        // The Min/Max pair makes the argument order irrelevant. For example, Start BD 5000 and End
        // BD 3000 give a window of 3000 − margin to 5000 + margin.
        double xLo = Math.Min(xStartBd, xEndBd) - BusChineMarginMm;
        double xHi = Math.Max(xStartBd, xEndBd) + BusChineMarginMm;
        // If clipping yields nothing, the whole seam is used as the fence rather than giving up.
        Curve fence = ClipCurveToXRange(seam, xLo, xHi, tol) ?? seam;
        preview.Add(fence.DuplicateCurve());

        BoundingBox wallBox = wall.GetBoundingBox(true);
        BoundingBox fenceBox = fence.GetBoundingBox(true);
        if (!wallBox.IsValid || !fenceBox.IsValid)
        {
            return null;
        }

        // The mid-height of the fence is the Z threshold used later to tell pocket pieces (above
        // the seam) from skin pieces.
        double seamMidZ = 0.5 * (fenceBox.Min.Z + fenceBox.Max.Z);
        // The start and end cuts are clipped to this floor, one margin below the fence's lowest
        // point.
        double floorZ = fenceBox.Min.Z - BusChineMarginMm;

        Curve endCut = ClipCurveToMinZ(AftCutOnTopside(wall, xEndBd, tol), floorZ, tol);
        Curve startCut;
        // A valid front cutter gives a start cut that follows the cutter's rake, taken from its
        // intersection with the wall. Without one, a plumb cut at Start BD is used instead.
        if (frontCutter != null && frontCutter.IsValid)
        {
            if (Intersection.BrepBrep(wall, frontCutter, tol, out Curve[] crossCurves, out Point3d[] crossPoints) && crossCurves != null && crossCurves.Length != 0)
            {
                var validCurves = new List<Curve>();
                // Null and invalid intersection pieces are skipped, and the rest are copied before
                // joining.
                for (int i = 0; i < crossCurves.Length; i++)
                {
                    if (crossCurves[i] != null && crossCurves[i].IsValid)
                    {
                        validCurves.Add(crossCurves[i].DuplicateCurve());
                    }
                }
                // The pieces are joined with a tolerance of at least MaxWorkingTolMm, and only the
                // longest joined curve is kept as the start cut.
                startCut = ClipCurveToMinZ(LongestJoined(validCurves, Math.Max(tol, MaxWorkingTolMm)), floorZ, tol);
            }
            else
            {
                // When the wall and the front cutter do not intersect, no start cut is added. The
                // fence then proceeds with the seam and the end cut only.
                startCut = null;
            }
        }
        else
        {
            startCut = ClipCurveToMinZ(AftCutOnTopside(wall, xStartBd, tol), floorZ, tol);
        }

        if (endCut != null)
        {
            preview.Add(endCut.DuplicateCurve());
        }
        if (startCut != null)
        {
            preview.Add(startCut.DuplicateCurve());
        }

        // The fence is always the first cutting curve. Cuts that could not be built are simply
        // left out.
        var cutCurves = new List<Curve> { fence };
        if (endCut != null)
        {
            cutCurves.Add(endCut);
        }
        if (startCut != null)
        {
            cutCurves.Add(startCut);
        }

        // First attempt: trim the face directly with the curves. A non-null result ends the method
        // here.
        Brep trimmed = TryTrimFaceDropPocket(wall, cutCurves, xStartBd, xEndBd, seamMidZ, tol, msg, label);
        if (trimmed != null)
        {
            return trimmed;
        }

        // Second attempt: build cutting surfaces. They reach from one margin below the fence to
        // 500 mm above the wall's top, and one margin beyond the wall on each Y side, so each
        // fully crosses the wall.
        double zLo = fenceBox.Min.Z - BusChineMarginMm;
        double zHi = wallBox.Max.Z + 500.0;
        double yLo = wallBox.Min.Y - BusChineMarginMm;
        double yHi = wallBox.Max.Y + BusChineMarginMm;
        Brep seamRibbon = CrossWallRibbon(fence, 2000.0);
        Brep endRibbon = PlumbRibbonAcrossX(xEndBd, yLo, yHi, zLo, zHi);
        // A valid front cutter is used directly as the start cutting surface; otherwise a plumb
        // ribbon at Start BD is built.
        Brep startRibbon = frontCutter != null && frontCutter.IsValid ? frontCutter : PlumbRibbonAcrossX(xStartBd, yLo, yHi, zLo, zHi);
        if (seamRibbon == null || endRibbon == null || startRibbon == null)
        {
            msg.Add(label + " pocket fence: ribbon build failed — using split+rejoin.");
            return null;
        }

        Brep[] pieces;
        try
        {
            // Any exception from the split is treated as a failure and sends the caller to
            // split+rejoin.
            pieces = wall.Split(new List<Brep> { seamRibbon, endRibbon, startRibbon }, tol);
        }
        catch
        {
            return null;
        }

        // Fewer than two pieces means the cutters did not divide the wall.
        if (pieces == null || pieces.Length < 2)
        {
            msg.Add(string.Format(CultureInfo.InvariantCulture, "{0} pocket fence: split gave {1} piece(s) — using split+rejoin.", label, pieces == null ? 0 : pieces.Length));
            return null;
        }

        double xMin = Math.Min(xStartBd, xEndBd);
        double xMax = Math.Max(xStartBd, xEndBd);
        var keepers = new List<Brep>();
        int dropped = 0;
        double droppedArea = 0.0;
        for (int i = 0; i < pieces.Length; i++)
        {
            Brep piece = pieces[i];
            // Pieces that are null, invalid or fail classification are neither kept nor counted as
            // dropped; they are discarded.
            if (piece != null && piece.IsValid && TryClassifyTopsidePiece(piece, xMin, xMax, seamMidZ, tol, out bool inPocket, out Point3d centroid))
            {
                if (inPocket)
                {
                    dropped++;
                    droppedArea += AreaOf(piece);
                }
                else
                {
                    keepers.Add(piece);
                }
            }
        }

        // Acceptance needs at least one pocket piece and exactly one keeper. For example, a split
        // into three pieces with one pocket piece and two keepers is rejected.
        if (dropped == 0 || keepers.Count != 1)
        {
            msg.Add(string.Format(CultureInfo.InvariantCulture, "{0} pocket fence: {1} piece(s), kept {2}, dropped {3} — not a clean single keeper, using split+rejoin.", label, pieces.Length, keepers.Count, dropped));
            return null;
        }

        // The result must be a single face, so a multi-face keeper is refused here rather than
        // passed on.
        if (keepers[0].Faces.Count != 1)
        {
            msg.Add(string.Format(CultureInfo.InvariantCulture, "{0} pocket fence: keeper is {1} — not a single face, using split+rejoin.", label, HullDeckBuilder.DescribeTopology(keepers[0], 0.01)));
            return null;
        }

        Brep result = AsSingleTrimmedFace(keepers[0]);
        msg.Add(string.Format(CultureInfo.InvariantCulture, "{0} pocket fence: dropped 1 above-BUS band ({1:F0} mm2) — remainder stays {2}.", label, droppedArea, HullDeckBuilder.DescribeTopology(result, 0.01)));
        return result;
    }

    /// <summary>
    /// Removes the pocket from a copy of the wall and returns the below-BUS skin and
    /// the above-BUS strip pieces as separate single-face Breps, or null on failure.
    /// </summary>
    private static List<Brep> RemovePocketKeepSeparate(Brep wallSource, Brep bus, double xStartBd, double xEndBd, double mirrorY, double tol, List<string> msg, List<object> preview, string label, Curve knownSeam = null)
    {
        if (wallSource == null || !wallSource.IsValid)
        {
            return null;
        }

        // The work is done on a copy, so the caller's wall is untouched even if removal fails
        // partway. RemoveTopsidePocket then replaces the copy through ref.
        Brep wall = wallSource.DuplicateBrep();
        // With keepUpperSeparate set, the fence pass is skipped. With no front cutter, the band is
        // cut at plumb X planes.
        if (!RemoveTopsidePocket(ref wall, bus, null, xStartBd, xEndBd, mirrorY, tol, msg, preview, label, true, out List<Brep> upperPieces, knownSeam))
        {
            msg.Add("Stage 5b: " + label + " separate-pieces fallback failed too.");
            return null;
        }

        var result = new List<Brep>();
        // The below-BUS skin comes first in the result, followed by the above-BUS strip pieces.
        var candidates = new List<Brep> { wall };
        if (upperPieces != null)
        {
            candidates.AddRange(upperPieces);
        }

        foreach (Brep piece in candidates)
        {
            if (piece != null && piece.IsValid)
            {
                // A single multi-face piece rejects the whole result. No partial list is returned.
                if (piece.Faces.Count != 1)
                {
                    msg.Add(label + " separate-pieces fallback: a piece is " + HullDeckBuilder.DescribeTopology(piece, 0.01) + " — refusing it.");
                    return null;
                }
                result.Add(AsSingleTrimmedFace(piece));
            }
        }

        // If every candidate was null or invalid, the method returns null rather than an empty
        // list.
        if (result.Count == 0)
        {
            return null;
        }

        msg.Add(string.Format(CultureInfo.InvariantCulture, "Stage 5b fallback: {0} kept as {1} separate single-face piece(s) (below / above BUS).", label, result.Count));
        return result;
    }

    /// <summary>
    /// Cuts the above-BUS tunnel pocket out of the topside wall. Tries the pocket
    /// fence first (unless the upper strip is to be kept separate), then splits
    /// along the BUS seam, removes the tunnel band from the above-seam strip and
    /// either rejoins it with the below-seam skin or returns it separately.
    /// </summary>
    private static bool RemoveTopsidePocket(ref Brep wall, Brep bus, Brep frontCutter, double xStartBd, double xEndBd, double mirrorY, double tol, List<string> msg, List<object> preview, string label, bool keepUpperSeparate, out List<Brep> upperSeparate, Curve knownSeam = null)
    {
        // upperSeparate is assigned before any early return, so it is defined on every path.
        upperSeparate = null;
        if (wall == null || !wall.IsValid || bus == null || !bus.IsValid)
        {
            msg.Add("Stage 5b: " + label + " or BUS missing.");
            return false;
        }

        // The fence is tried only when the upper strip will be rejoined. On success the wall is
        // replaced and upperSeparate stays null.
        if (!keepUpperSeparate)
        {
            Brep fenced = TryFenceTopsidePocket(wall, bus, frontCutter, xStartBd, xEndBd, tol, msg, preview, label, knownSeam);
            if (fenced != null)
            {
                wall = AsSingleTrimmedFace(fenced);
                return true;
            }
        }

        Curve seam = BusTopsideSeam(bus, wall, tol, msg, label, true, knownSeam);
        if (seam == null)
        {
            return false;
        }
        preview.Add(seam.DuplicateCurve());

        // A missing End BD cut on the wall aborts the whole removal. The cut itself is only shown
        // in the preview and logged.
        Curve endCut = AftCutOnTopside(wall, xEndBd, tol);
        if (endCut == null)
        {
            msg.Add(string.Format(CultureInfo.InvariantCulture, "Stage 5b: no EndBdCut on {0} at X={1:F0} mm.", label, xEndBd));
            return false;
        }
        preview.Add(endCut.DuplicateCurve());
        msg.Add(string.Format(CultureInfo.InvariantCulture, "EndBdCut: len={0:F0} mm at X={1:F0} mm.", endCut.GetLength(), xEndBd));

        Brep[] pieces = null;
        string splitBy = "BUS∩topside seam";
        try
        {
            // The split is tried with the seam curve first. If that fails, a ribbon surface built
            // along the seam is tried before giving up.
            pieces = wall.Split(new List<Curve> { seam }, tol);
        }
        catch
        {
            pieces = null;
        }

        if (pieces == null || pieces.Length < 2)
        {
            Brep ribbon = CrossWallRibbon(seam, 2000.0);
            if (ribbon != null)
            {
                try
                {
                    pieces = wall.Split(ribbon, tol);
                    splitBy = "Y-ribbon on seam";
                }
                catch
                {
                    pieces = null;
                }
            }
        }

        if (pieces == null || pieces.Length < 2)
        {
            msg.Add("Stage 5b: " + label + " split along the BUS seam failed.");
            return false;
        }
        msg.Add(string.Format(CultureInfo.InvariantCulture, "{0} split by {1}: {2} piece(s).", label, splitBy, pieces.Length));

        // If both picks return the same piece, the split did not separate above from below, and
        // the method stops.
        Brep below = PickPieceBySeam(pieces, seam, false);
        Brep above = PickPieceBySeam(pieces, seam, true);
        if (below == null || above == null || below == above)
        {
            msg.Add("Stage 5b: could not classify upper/lower after the seam split on " + label + ".");
            return false;
        }
        msg.Add(string.Format(CultureInfo.InvariantCulture, "{0} seam split: below-seam piece {1:F2} m2, above-seam piece {2:F2} m2.", label, AreaOf(below) / 1e6, AreaOf(above) / 1e6));

        // The strip is held as an object because RemoveTunnelBand may replace it with a collection
        // of single-face pieces.
        object upper = above.DuplicateBrep();
        if (!RemoveTunnelBand(ref upper, frontCutter, xStartBd, xEndBd, tol, msg, preview, label + " above-seam strip"))
        {
            return false;
        }

        if (keepUpperSeparate)
        {
            // Here the wall becomes just the below-seam piece. The strip pieces are cleaned of
            // null and invalid entries, and an empty list is reported as null.
            wall = below;
            var upperPieces = new List<Brep>();
            AppendBrepsFromObject(upperPieces, upper);
            upperPieces.RemoveAll(b => b == null || !b.IsValid);
            upperSeparate = upperPieces.Count > 0 ? upperPieces : null;
            msg.Add(string.Format(CultureInfo.InvariantCulture, "{0}: below-BUS skin and {1} above-BUS tunnel strip piece(s) kept separate for TopsS.", label, upperPieces.Count));
            return wall != null && wall.IsValid;
        }

        // The strip pieces and the below-seam skin are joined back into one Brep.
        var toJoin = new List<Brep>();
        AppendBrepsFromObject(toJoin, upper);
        toJoin.Add(below);
        wall = JoinBrepsSafe(toJoin, tol, msg, label + " (band removed, below-seam skin rejoined)");
        if (wall == null)
        {
            msg.Add("Stage 5b: failed to rebuild " + label + " after band removal.");
            return false;
        }

        // Only a single-face rejoin is accepted. Otherwise wall is set to null before returning
        // false, so the caller never sees a multi-face shell.
        if (wall.Faces.Count == 1)
        {
            wall = AsSingleTrimmedFace(wall);
            return true;
        }

        msg.Add(string.Format(CultureInfo.InvariantCulture, "{0}: fallback rejoin left {1} — refusing a joined shell (SrfPanel panels only Faces[0]). Fix the pocket fence.", label, HullDeckBuilder.DescribeTopology(wall, 0.01)));
        wall = null;
        return false;
    }

    /// <summary>
    /// Splits the strip with the End BD ribbon and the front cutter (or a Start BD
    /// ribbon), drops the pieces whose centroid lies inside the BD X band and keeps
    /// the rest as separate single-face pieces.
    /// </summary>
    private static bool TryFenceTunnelBand(ref object panel, Brep work, Brep frontCutter, double xStartBd, double xEndBd, double tol, List<string> msg, string label)
    {
        BoundingBox box = work.GetBoundingBox(true);
        if (!box.IsValid)
        {
            return false;
        }

        // The cutting ribbons extend one margin past the strip in Y and 500 mm past it in Z, so
        // each fully crosses the strip.
        double yLo = box.Min.Y - BusChineMarginMm;
        double yHi = box.Max.Y + BusChineMarginMm;
        double zLo = box.Min.Z - 500.0;
        double zHi = box.Max.Z + 500.0;
        Brep endRibbon = PlumbRibbonAcrossX(xEndBd, yLo, yHi, zLo, zHi);
        Brep startRibbon = frontCutter == null || !frontCutter.IsValid
            ? PlumbRibbonAcrossX(xStartBd, yLo, yHi, zLo, zHi)
            : frontCutter;
        if (endRibbon == null || startRibbon == null)
        {
            return false;
        }

        Brep[] pieces;
        try
        {
            pieces = work.Split(new List<Brep> { endRibbon, startRibbon }, tol);
        }
        catch
        {
            return false;
        }

        if (pieces == null || pieces.Length < 2)
        {
            msg.Add(string.Format(CultureInfo.InvariantCulture, "{0} band fence: split gave {1} piece(s) — using sequential X-cuts.", label, pieces == null ? 0 : pieces.Length));
            return false;
        }

        double xMin = Math.Min(xStartBd, xEndBd);
        double xMax = Math.Max(xStartBd, xEndBd);
        double span = xMax - xMin;
        // The inset is 5% of the band span but never less than the margin, capped at 25% of the
        // span. For example, a span of 2000 gives max(margin, 100), capped at 500. A 200 span is
        // capped at 50.
        double inset = Math.Min(Math.Max(BusChineMarginMm, span * 0.05), span * 0.25);
        var keepers = new List<Brep>();
        int dropped = 0;
        double droppedArea = 0.0;
        for (int i = 0; i < pieces.Length; i++)
        {
            Brep piece = pieces[i];
            if (piece != null && piece.IsValid)
            {
                Point3d centroid = Centroid(piece);
                // A piece is dropped only if its centroid lies strictly inside the inset band.
                // With a 3000..5000 band and an inset of 100, a centroid at X 3050 is kept.
                if (centroid.X > xMin + inset && centroid.X < xMax - inset)
                {
                    dropped++;
                    droppedArea += AreaOf(piece);
                }
                else
                {
                    keepers.Add(piece);
                }
            }
        }

        // The result needs at least one dropped piece and one keeper; otherwise the caller falls
        // back to sequential X cuts.
        if (dropped == 0 || keepers.Count == 0)
        {
            msg.Add(string.Format(CultureInfo.InvariantCulture, "{0} band fence: {1} piece(s), kept {2}, dropped {3} — using sequential X-cuts.", label, pieces.Length, keepers.Count, dropped));
            return false;
        }

        // Every keeper must be a single face. One multi-face keeper sends the whole band to the
        // fallback.
        for (int i = 0; i < keepers.Count; i++)
        {
            if (keepers[i].Faces.Count != 1)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture, "{0} band fence: keeper {1} is {2} — using sequential X-cuts.", label, i, HullDeckBuilder.DescribeTopology(keepers[i], 0.01)));
                return false;
            }
        }

        // The keepers stay as separate single-face pieces and are not joined.
        panel = KeepSingleFacePieces(keepers, msg, label + " band fence");
        if (panel == null)
        {
            return false;
        }

        msg.Add(string.Format(CultureInfo.InvariantCulture, "{0} band fence: dropped {1} in-band piece(s) ({2:F0} mm2) — {3} single-face keeper(s), not joined.", label, dropped, droppedArea, keepers.Count));
        return true;
    }

    /// <summary>
    /// Removes the band between Start BD and End BD from the panel. Tries the band
    /// fence first, then falls back to sequential cuts at End BD and at the front
    /// face (or the Start BD X-plane), keeping the bow and aft pieces unjoined.
    /// </summary>
    private static bool RemoveTunnelBand(ref object panel, Brep frontCutter, double xStartBd, double xEndBd, double tol, List<string> msg, List<object> preview, string label)
    {
        // The panel may already be a collection from earlier steps. In that case the first Brep in
        // it is copied and used as the work piece.
        Brep work = panel as Brep ?? DuplicateFirstBrep(panel);
        if (work == null || !work.IsValid)
        {
            msg.Add("Stage 5b: " + label + " missing — no band to remove.");
            return false;
        }

        if (TryFenceTunnelBand(ref panel, work, frontCutter, xStartBd, xEndBd, tol, msg, label))
        {
            return true;
        }

        // The first cut is at End BD. The piece picked with true becomes the aft piece; the other
        // is cut again at the start.
        Brep[] endSplit = SplitBrepAtXPlane(work, xEndBd, tol);
        if (endSplit == null || endSplit.Length < 2)
        {
            msg.Add("Stage 5b: " + label + " split at End BD failed.");
            return false;
        }

        Brep aftPiece = PickPieceByCentroidX(endSplit, true);
        Brep forwardPiece = PickPieceByCentroidX(endSplit, false);
        Brep bowPiece = null;
        Brep bandPiece = null;

        if (forwardPiece != null)
        {
            Brep[] startSplit = null;
            string cutBy = "front face";
            // With a front cutter there are three tries in order: split by the cutter surface,
            // split by their intersection curve, then the plumb Start BD plane.
            if (frontCutter != null && frontCutter.IsValid)
            {
                try
                {
                    startSplit = forwardPiece.Split(frontCutter, tol);
                }
                catch
                {
                    startSplit = null;
                }

                if (startSplit == null || startSplit.Length < 2)
                {
                    Curve crossCurve = BrepBrepLongest(forwardPiece, frontCutter, tol);
                    if (crossCurve != null)
                    {
                        preview.Add(crossCurve.DuplicateCurve());
                        try
                        {
                            // The intersection curve is extended 2500 mm with straight lines at
                            // both ends so it crosses the whole piece. The unextended curve is
                            // used if extension fails.
                            Curve extended = crossCurve.Extend(CurveEnd.Both, 2500.0, CurveExtensionStyle.Line);
                            startSplit = forwardPiece.Split(new List<Curve> { extended != null && extended.IsValid ? extended : crossCurve }, tol);
                            cutBy = "front face ∩ panel curve";
                        }
                        catch
                        {
                            startSplit = null;
                        }
                    }
                }

                if (startSplit == null || startSplit.Length < 2)
                {
                    msg.Add("Stage 5b: " + label + " would not split on the front face — falling back to the plumb Start BD plane, so the pocket edge will not follow the rake.");
                }
            }

            if (startSplit == null || startSplit.Length < 2)
            {
                startSplit = SplitBrepAtXPlane(forwardPiece, xStartBd, tol);
                cutBy = "Start BD X-plane";
            }

            if (startSplit != null && startSplit.Length >= 2)
            {
                bowPiece = PickPieceByCentroidX(startSplit, false);
                bandPiece = PickPieceByCentroidX(startSplit, true);
                msg.Add(string.Format(CultureInfo.InvariantCulture, "{0}: forward cut by {1} → {2} piece(s).", label, cutBy, startSplit.Length));
            }
            else
            {
                // When no start split worked, the whole forward piece is assigned by its X extent
                // with a 10×tol slack. Entirely forward of Start BD makes it the bow; entirely aft
                // makes it the band, which is dropped. A piece straddling Start BD is kept as the
                // bow.
                BoundingBox forwardBox = forwardPiece.GetBoundingBox(true);
                if (forwardBox.IsValid && forwardBox.Max.X <= xStartBd + tol * 10.0)
                {
                    bowPiece = forwardPiece;
                }
                else if (forwardBox.IsValid && forwardBox.Min.X >= xStartBd - tol * 10.0)
                {
                    bandPiece = forwardPiece;
                }
                else
                {
                    bowPiece = forwardPiece;
                }
            }
        }

        // The band piece is only logged and never added to the kept list. Leaving it out is what
        // removes it.
        if (bandPiece != null)
        {
            LogBrepBox(msg, label + " removed band", bandPiece);
        }
        else
        {
            msg.Add("Stage 5b: " + label + " — no band piece isolated, check the Start/End BD X range.");
        }

        // Only the bow and aft pieces are kept, and they are not joined to each other.
        var kept = new List<Brep>();
        if (bowPiece != null)
        {
            kept.Add(bowPiece);
        }
        if (aftPiece != null)
        {
            kept.Add(aftPiece);
        }

        if (kept.Count == 0)
        {
            msg.Add("Stage 5b: " + label + " — nothing left outside the band.");
            return false;
        }

        panel = KeepSingleFacePieces(kept, msg, label + " (bow+aft)");
        if (panel == null)
        {
            msg.Add("Stage 5b: failed to rebuild " + label + " after band removal.");
            return false;
        }

        msg.Add(string.Format(CultureInfo.InvariantCulture, "{0}: band removed between X={1:F0} and X={2:F0} mm.", label, xStartBd, xEndBd));
        return true;
    }

    /// <summary>
    /// Returns the panel itself if it is a Brep, otherwise the first Brep found
    /// in it when it is a collection.
    /// </summary>
    private static Brep AsSingleBrep(object panels)
    {
        if (panels == null)
        {
            return null;
        }

        // A panel that is itself a Brep is returned directly, before any collection is searched.
        if (TryBrep(panels, out Brep brep))
        {
            return brep;
        }

        // For a collection, the first item that yields a Brep in enumeration order wins. Other
        // items are skipped.
        if (panels is System.Collections.IEnumerable items)
        {
            foreach (object item in items)
            {
                if (TryBrep(item, out Brep itemBrep))
                {
                    return itemBrep;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the raked BrdgFront face: extrudes the BUS's forward naked edge at the
    /// forward face angle, splits it on the deck, keeps the below-deck part and
    /// trims it against both inner topsides. The untrimmed below-deck face is
    /// returned as <paramref name="wideCutter"/>.
    /// </summary>
    private static Brep BuildBrdgFront(Brep bus, Brep deck, Brep wallA, Brep wallB, double fwdAngDeg, double mirrorY, double sideOvershootMm, double tol, List<string> msg, List<object> preview, out Brep wideCutter, out List<Brep> pieces)
    {
        // Both out values are set first. pieces is an empty list, not null, on every failure path.
        wideCutter = null;
        pieces = new List<Brep>();
        if (bus == null || !bus.IsValid || deck == null || !deck.IsValid)
        {
            msg.Add("BrdgFront: BUS or deck missing.");
            return null;
        }

        Curve edge = ForwardNakedEdge(bus, tol);
        if (edge == null)
        {
            msg.Add("BrdgFront: no forward naked edge on the BUS to extrude from.");
            return null;
        }
        preview.Add(edge.DuplicateCurve());

        // The edge is extended sideways at both ends so the raked face reaches past the topsides.
        // A failed extension only logs a warning and keeps the original edge.
        if (sideOvershootMm > tol)
        {
            try
            {
                Curve extended = edge.Extend(CurveEnd.Both, sideOvershootMm, CurveExtensionStyle.Line);
                if (extended != null && extended.IsValid)
                {
                    edge = extended;
                }
                else
                {
                    msg.Add("BrdgFront: could not extend the BUS forward edge sideways — the raked face may end edge-on to the topsides.");
                }
            }
            catch
            {
                msg.Add("BrdgFront: extending the BUS forward edge sideways threw.");
            }
        }

        BoundingBox edgeBox = edge.GetBoundingBox(true);
        BoundingBox deckBox = deck.GetBoundingBox(true);
        // The length is at least BrdgFrontExtrudeMm. The other term covers the rise from the edge
        // to the deck top plus max(500, deck height). For example, an edge bottom at Z 1000 and a
        // deck spanning 1800..2400 gives 2400 − 1000 + 600 = 2000.
        double extrudeLength = Math.Max(BrdgFrontExtrudeMm, deckBox.Max.Z - edgeBox.Min.Z + Math.Max(500.0, deckBox.Max.Z - deckBox.Min.Z));
        if (extrudeLength <= tol)
        {
            msg.Add(string.Format(CultureInfo.InvariantCulture, "BrdgFront: BUS forward edge Z={0:F0} is already above deck Z={1:F0} — nothing to extrude.", edgeBox.Min.Z, deckBox.Max.Z));
            return null;
        }

        double angleRad = RhinoMath.ToRadians(fwdAngDeg);
        // The direction lies in the XZ plane. An angle of 0° points straight up in +Z, and a
        // positive angle leans it toward +X; for example, 10° gives (0.174, 0, 0.985).
        var direction = new Vector3d(Math.Sin(angleRad), 0.0, Math.Cos(angleRad));
        direction.Unitize();

        Brep face;
        try
        {
            Surface extrusion = Surface.CreateExtrusion(edge, direction * extrudeLength);
            face = extrusion != null ? Brep.CreateFromSurface(extrusion) : null;
        }
        catch
        {
            face = null;
        }

        if (face == null || !face.IsValid)
        {
            msg.Add("BrdgFront: extrusion off the BUS forward edge failed.");
            return null;
        }

        msg.Add(string.Format(CultureInfo.InvariantCulture, "BrdgFront: BUS fwd edge len={0:F0} mm at X={1:F0}..{2:F0}, extruded {3:F0} mm along {4:F3},0,{5:F3} (Fwd face Angle {6:G} deg, negative leans the top forward).", edge.GetLength(), edgeBox.Min.X, edgeBox.Max.X, extrudeLength, direction.X, direction.Z, fwdAngDeg));

        Brep[] deckSplit = null;
        try
        {
            // The deck split uses a tolerance of at least 0.01. Fewer than two pieces means the
            // face does not cross the deck, and the face is dropped.
            deckSplit = face.Split(deck, Math.Max(tol, 0.01));
        }
        catch
        {
            deckSplit = null;
        }

        if (deckSplit == null || deckSplit.Length < 2)
        {
            msg.Add("BrdgFront: the raked face did not split on the deck — it either misses the deck or only touches it. Face dropped rather than shipped unseamed.");
            return null;
        }

        var belowDeck = new List<Brep>();
        foreach (Brep piece in deckSplit)
        {
            // Only pieces that IsAboveDeck does not flag are kept as below-deck candidates.
            if (piece != null && piece.IsValid && !IsAboveDeck(piece, deck, tol))
            {
                belowDeck.Add(piece);
            }
        }

        // A single below-deck piece is used as is and several are joined. If the join fails,
        // PickLowerPiece chooses from all the split pieces.
        Brep lower = belowDeck.Count == 1 ? belowDeck[0] : JoinBrepsSafe(belowDeck, Math.Max(tol, 0.01), msg, "BrdgFront (below deck)");
        if (lower == null)
        {
            lower = PickLowerPiece(deckSplit);
        }
        if (lower == null)
        {
            msg.Add("BrdgFront: no below-deck piece after the deck split.");
            return null;
        }

        msg.Add(string.Format(CultureInfo.InvariantCulture, "BrdgFront: deck split → {0} piece(s), kept {1} below deck.", deckSplit.Length, belowDeck.Count));
        // The wide cutter is copied before the side trims, so it keeps its full width past the
        // topsides.
        wideCutter = lower.DuplicateBrep();

        Brep result;
        // With several below-deck pieces, each one is trimmed against both walls separately and
        // the results are then joined.
        if (belowDeck.Count > 1)
        {
            var trimmedPieces = new List<Brep>();
            foreach (Brep piece in belowDeck)
            {
                Brep trimmed = SplitKeepInboard(piece, wallA, mirrorY, tol, msg, "BrdgFront vs inner topside A");
                trimmed = SplitKeepInboard(trimmed, wallB, mirrorY, tol, msg, "BrdgFront vs inner topside B");
                if (trimmed != null && trimmed.IsValid)
                {
                    trimmedPieces.Add(trimmed);
                }
            }
            pieces.AddRange(trimmedPieces);
            result = trimmedPieces.Count == 1 ? trimmedPieces[0] : JoinBrepsSafe(trimmedPieces, Math.Max(tol, 0.01), msg, "BrdgFront (both sides)");
        }
        else
        {
            // The A trim feeds the B trim, so the face ends up trimmed inboard of both topsides.
            result = SplitKeepInboard(lower, wallA, mirrorY, tol, msg, "BrdgFront vs inner topside A");
            result = SplitKeepInboard(result, wallB, mirrorY, tol, msg, "BrdgFront vs inner topside B");
            if (result != null && result.IsValid)
            {
                pieces.Add(result);
            }
        }

        if (result == null || !result.IsValid)
        {
            msg.Add("BrdgFront: nothing survived the side trims.");
            return null;
        }

        BoundingBox resultBox = result.GetBoundingBox(true);
        // The final check is on Z height only. A face shorter than MinBrdgFaceHeightMm is treated
        // as a sliver and discarded.
        if (resultBox.IsValid && resultBox.Max.Z - resultBox.Min.Z < MinBrdgFaceHeightMm)
        {
            msg.Add(string.Format(CultureInfo.InvariantCulture, "BrdgFront: surviving face is only {0:F0} mm tall (<{1:F0}) — dropped as a sliver.", resultBox.Max.Z - resultBox.Min.Z, MinBrdgFaceHeightMm));
            return null;
        }

        return result;
    }
}
