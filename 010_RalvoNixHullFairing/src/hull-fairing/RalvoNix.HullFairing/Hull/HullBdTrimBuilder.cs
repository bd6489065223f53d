/*
 * Helpers that trim a hull side wall back to a tunnel surface. They find where the tunnel meets
 * the wall, either from a given seam or by intersecting the two Breps. They take constant-X
 * sections, stitch stacked section pieces into one profile, and loft the tunnel through a centre
 * rail, an edge rail and its mirror copy. Split results are sorted by centroid, seam offset or X
 * span. Every step appends a line to the shared msg list, and BuildBusLoft also fills the preview
 * list. Failures come back as null (or an empty list) rather than exceptions, so callers chain
 * steps with null checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Stage 5b: trim the BD hull down to the BUS tunnel.
    /// </summary>
    public static partial class HullBdTrimBuilder
    {
        /// <summary>
        /// Clamps factor to 0..1, turns it into an arc length, and maps that to a parameter.
        /// Example: factor 0.25 on an 8000 mm curve gives 2000 mm along; factor 1.4 clamps to 1.0
        /// and gives the end point. Returns false for a null or invalid curve or a failed
        /// LengthParameter.
        /// </summary>
        private static bool TryPointAlongFromBowEndBd(Curve bowToStern, double factor, double tolerance, out Point3d pt)
        {
            // Set before any check so that every false return leaves pt as Unset.
            pt = Point3d.Unset;
            if (bowToStern == null || !bowToStern.IsValid)
                return false;

            double clamped = factor;
            if (clamped < 0.0) clamped = 0.0;
            if (clamped > 1.0) clamped = 1.0;

            double length = bowToStern.GetLength();
            double along = clamped * length;
            // Lengths under tolerance snap to PointAtStart instead of asking LengthParameter for a
            // near-zero length, so factor 0 returns the start point directly.
            if (along < tolerance)
            {
                pt = bowToStern.PointAtStart;
                return pt.IsValid;
            }

            double t;
            if (!bowToStern.LengthParameter(along, out t))
                return false;
            pt = bowToStern.PointAt(t);
            return pt.IsValid;
        }

        /// <summary>
        /// Takes the seam from knownSeam when it is valid; otherwise intersects bus with wall and
        /// joins the pieces. With extend set, both ends are lengthened. Returns null without a
        /// message when either Brep is null, and with a message when the intersection is empty. The
        /// msg list is written on every other path.
        /// </summary>
        private static Curve BusTopsideSeam(Brep bus, Brep wall, double tol, List<string> msg, string label,
            bool extend = true, Curve knownSeam = null)
        {
            if (bus == null || wall == null)
                return null;

            if (knownSeam != null && knownSeam.IsValid)
            {
                // Works on a copy so that extending the seam leaves the caller's knownSeam curve
                // untouched.
                Curve seam = knownSeam.DuplicateCurve();
                if (extend)
                {
                    try
                    {
                        // Adds 2500 to each end as straight tangent lines. If Extend throws or
                        // gives a null or invalid curve, the unextended copy is kept.
                        Curve extended = seam.Extend(CurveEnd.Both, 2500.0, CurveExtensionStyle.Line);
                        if (extended != null && extended.IsValid)
                            seam = extended;
                    }
                    catch
                    {
                    }
                }
                // The logged length and X range are taken after extension, so they include the
                // 2500 added at each end.
                BoundingBox seamBox = seam.GetBoundingBox(true);
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "BUS∩topside seam (BUS edge rail): len={0:F0} mm, X={1:F0}..{2:F0}.",
                    seam.GetLength(), seamBox.Min.X, seamBox.Max.X));
                return seam;
            }

            Curve[] overlapCurves;
            Point3d[] overlapPoints;
            // An intersection that succeeds but yields no curves is treated the same as a failed
            // call.
            if (!Intersection.BrepBrep(bus, wall, tol, out overlapCurves, out overlapPoints)
                || overlapCurves == null || overlapCurves.Length == 0)
            {
                msg.Add("Stage 5b: BUS∩" + label + " returned no overlap curves.");
                return null;
            }

            var pieces = new List<Curve>();
            for (int i = 0; i < overlapCurves.Length; i++)
            {
                if (overlapCurves[i] != null && overlapCurves[i].IsValid)
                    pieces.Add(overlapCurves[i].DuplicateCurve());
            }

            // The join tolerance is never below MaxWorkingTolMm, so a tight model tolerance still
            // lets the pieces join.
            Curve joined = LongestJoined(pieces, Math.Max(tol, MaxWorkingTolMm));
            if (joined == null)
                return null;

            if (extend)
            {
                try
                {
                    // Same extension rule as for a known seam; on failure the joined curve is used
                    // unextended.
                    Curve extended = joined.Extend(CurveEnd.Both, 2500.0, CurveExtensionStyle.Line);
                    if (extended != null && extended.IsValid)
                        joined = extended;
                }
                catch
                {
                }
            }

            BoundingBox box = joined.GetBoundingBox(true);
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "BUS∩topside seam: len={0:F0} mm, X={1:F0}..{2:F0}.",
                joined.GetLength(), box.Min.X, box.Max.X));
            return joined;
        }

        /// <summary>
        /// Sections the wall with the plane at X = xEndBd and keeps only the longest joined result.
        /// Returns null when the wall is invalid or the plane misses it.
        /// </summary>
        private static Curve AftCutOnTopside(Brep wall, double xEndBd, double tol)
        {
            if (wall == null || !wall.IsValid)
                return null;

            // The plane's normal is the X axis, so it holds every point whose X equals xEndBd.
            var plane = new Plane(new Point3d(xEndBd, 0.0, 0.0), Vector3d.XAxis);
            Curve[] sections;
            Point3d[] points;
            if (!Intersection.BrepPlane(wall, plane, tol, out sections, out points)
                || sections == null || sections.Length == 0)
                return null;

            var pieces = new List<Curve>();
            for (int i = 0; i < sections.Length; i++)
            {
                if (sections[i] != null && sections[i].IsValid)
                    pieces.Add(sections[i].DuplicateCurve());
            }
            return LongestJoined(pieces, Math.Max(tol, MaxWorkingTolMm));
        }

        /// <summary>
        /// Same section as AftCutOnTopside, but keeps every valid joined curve and returns an empty
        /// list instead of null, so callers can loop over the result without a null check.
        /// </summary>
        private static List<Curve> AftCutsOnTopside(Brep wall, double xEndBd, double tol)
        {
            var result = new List<Curve>();
            if (wall == null || !wall.IsValid)
                return result;

            var plane = new Plane(new Point3d(xEndBd, 0.0, 0.0), Vector3d.XAxis);
            Curve[] sections;
            Point3d[] points;
            if (!Intersection.BrepPlane(wall, plane, tol, out sections, out points)
                || sections == null || sections.Length == 0)
                return result;

            var pieces = new List<Curve>();
            for (int i = 0; i < sections.Length; i++)
            {
                if (sections[i] != null && sections[i].IsValid)
                    pieces.Add(sections[i].DuplicateCurve());
            }

            // Direction is not preserved, so pieces may be reversed to join end to end.
            Curve[] joined = Curve.JoinCurves(pieces, Math.Max(tol, MaxWorkingTolMm), false);
            if (joined == null)
                return result;

            for (int i = 0; i < joined.Length; i++)
            {
                if (joined[i] != null && joined[i].IsValid)
                    result.Add(joined[i]);
            }
            return result;
        }

        /// <summary>
        /// Returns the higher endpoint when top is true and the lower one otherwise; on equal Z the
        /// start point wins. The curve must not be null.
        /// </summary>
        private static Point3d CurveEndByZ(Curve c, bool top)
        {
            Point3d start = c.PointAtStart;
            Point3d end = c.PointAtEnd;
            if (top)
                return start.Z >= end.Z ? start : end;
            return start.Z <= end.Z ? start : end;
        }

        /// <summary>
        /// Joins station section pieces into one profile curve. Pieces that still stay apart are
        /// bridged with straight lines between Z-adjacent ends. If it still will not join, the
        /// longest curve is returned. Each null result is explained in msg.
        /// </summary>
        private static Curve JoinStationProfile(List<Curve> pieces, double tol, List<string> msg, string label)
        {
            var valid = new List<Curve>();
            if (pieces != null)
            {
                foreach (Curve piece in pieces)
                {
                    if (piece != null && piece.IsValid)
                        valid.Add(piece.DuplicateCurve());
                }
            }

            if (valid.Count == 0)
            {
                msg.Add(label + ": no station section on the inner topside — no side trim.");
                return null;
            }

            // Example: tol 0.01 gives joinTol 1.0, and tol 0.5 gives 5.0. The floor of 1 keeps
            // tiny model tolerances from leaving gaps open.
            double joinTol = Math.Max(tol * 10.0, 1.0);
            Curve[] joined = Curve.JoinCurves(valid, joinTol, false);
            if (joined == null || joined.Length == 0)
            {
                msg.Add(label + ": station section pieces would not join — no side trim.");
                return null;
            }

            if (joined.Length > 1)
            {
                var sorted = new List<Curve>(joined);
                // Sorted by lowest Z, ascending, so neighbours in the list are neighbours in
                // height.
                sorted.Sort((p, q) => p.GetBoundingBox(true).Min.Z.CompareTo(q.GetBoundingBox(true).Min.Z));

                var withBridges = new List<Curve>(sorted);
                double totalGap = 0.0;
                int bridgeCount = 0;
                for (int i = 1; i < sorted.Count; i++)
                {
                    // Links the top end of the lower piece to the bottom end of the next one.
                    // Example: with piece A ending at Z 300 and piece B starting at Z 320 straight
                    // above, the gap is 20. That exceeds a joinTol of 1, so a 20 mm line is added.
                    Point3d upperEnd = CurveEndByZ(sorted[i - 1], true);
                    Point3d lowerEnd = CurveEndByZ(sorted[i], false);
                    double gap = upperEnd.DistanceTo(lowerEnd);
                    // Gaps within joinTol get no line, because JoinCurves can already close them.
                    if (gap > joinTol)
                    {
                        withBridges.Add(new LineCurve(upperEnd, lowerEnd));
                        totalGap += gap;
                        bridgeCount++;
                    }
                }

                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: {1} section piece(s) stacked in Z, {2} bridge line(s), {3:F2} mm total gap.",
                    label, sorted.Count, bridgeCount, totalGap));

                Curve[] rejoined = Curve.JoinCurves(withBridges, joinTol, false);
                // If the rejoin fails, the first join result is kept, so picking the longest curve
                // still has input.
                if (rejoined != null && rejoined.Length != 0)
                    joined = rejoined;
            }

            // Strict greater-than means the first of equal-length curves wins, and a zero-length
            // curve is never chosen.
            Curve longest = null;
            double longestLength = 0.0;
            for (int i = 0; i < joined.Length; i++)
            {
                if (joined[i] != null && joined[i].IsValid)
                {
                    double length = joined[i].GetLength();
                    if (length > longestLength)
                    {
                        longestLength = length;
                        longest = joined[i];
                    }
                }
            }

            if (longest == null)
            {
                msg.Add(label + ": station profile is not a valid curve — no side trim.");
                return null;
            }

            // More than one curve here means some pieces stay separate, and only the longest one
            // is returned.
            if (joined.Length > 1)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: profile still in {1} piece(s) after bridging — trimming on the longest ({2:F0} mm) only, so expect an untrimmed band.",
                    label, joined.Length, longestLength));
            }

            BoundingBox box = longest.GetBoundingBox(true);
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "{0}: station profile len={1:F0} mm, Y={2:F0}..{3:F0}, Z={4:F0}..{5:F0} mm.",
                label, longestLength, box.Min.Y, box.Max.Y, box.Min.Z, box.Max.Z));
            return longest;
        }

        /// <summary>
        /// Shifts a copy of the curve by -halfWidthMm in Y and extrudes it by twice that along +Y.
        /// The ribbon therefore spans the curve's Y plus or minus halfWidthMm. Example: with
        /// half-width 50, a curve at Y = 0 gives a strip from -50 to +50. Returns null for
        /// half-widths under 1 and on any exception.
        /// </summary>
        private static Brep CrossWallRibbon(Curve crv, double halfWidthMm)
        {
            if (crv == null || !crv.IsValid || halfWidthMm < 1.0)
                return null;

            try
            {
                Curve shifted = crv.DuplicateCurve();
                shifted.Translate(0.0, -halfWidthMm, 0.0);
                Surface ribbon = Surface.CreateExtrusion(shifted, Vector3d.YAxis * (2.0 * halfWidthMm));
                return ribbon != null ? Brep.CreateFromSurface(ribbon) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the wall's sections in the plane X = x as splitting curves. Returns null when the
        /// plane misses the Brep or Split throws.
        /// </summary>
        private static Brep[] SplitBrepAtXPlane(Brep brep, double x, double tol)
        {
            if (brep == null || !brep.IsValid)
                return null;

            var plane = new Plane(new Point3d(x, 0.0, 0.0), Vector3d.XAxis);
            Curve[] sections;
            Point3d[] points;
            if (!Intersection.BrepPlane(brep, plane, tol, out sections, out points)
                || sections == null || sections.Length == 0)
                return null;

            try
            {
                return brep.Split(sections, tol);
            }
            catch
            {
                return null;
            }
        }

        private static double DistYFromMirror(Brep b, double mirrorY)
        {
            // Measures only the Y gap, so pieces are compared by how far their centroids lie from
            // the mirror plane.
            return Math.Abs(Centroid(b).Y - mirrorY);
        }

        /// <summary>
        /// Returns the valid piece whose centroid lies nearest to mirrorY in Y; on ties the earlier
        /// piece wins. Returns null when no piece is valid.
        /// </summary>
        private static Brep PickInboardPiece(Brep[] parts, double mirrorY)
        {
            if (parts == null || parts.Length == 0)
                return null;

            Brep best = null;
            double bestDistance = double.PositiveInfinity;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != null && parts[i].IsValid)
                {
                    double distance = DistYFromMirror(parts[i], mirrorY);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = parts[i];
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// The centre rail is ubc extended aft. The port rail is the offset and projected edge
        /// rail, and starboard is port mirrored about Y = mirrorY. With a flatten level, two extra
        /// rails are added beside the centre rail, and all rails go to MultiRailLoft. Loft
        /// exceptions are logged, and null is returned.
        /// </summary>
        private static Brep BuildBusLoft(Curve ubc, Point3d hostPt, Point3d p4, Brep hitA, Brep hitB, double mirrorY,
            double foreAftMm, double heightClMm, int flattenLevel, double overlap, double tol, List<string> msg,
            List<object> preview, out Curve edgeRailA, Curve innerSheer, Curve interCrv)
        {
            // Set first so that every early return leaves edgeRailA null.
            edgeRailA = null;
            if (ubc == null || !ubc.IsValid)
                return null;

            Curve centreRail = ExtendRailAft(ubc, overlap);
            Curve portRail = BusEdgeRail(ubc, hostPt, mirrorY, foreAftMm, heightClMm, hitA, overlap, tol, msg, "port");
            // The starboard edge is a mirrored copy of port, so both edges are symmetric about Y =
            // mirrorY.
            Curve starboardRail = portRail == null ? null : portRail.DuplicateCurve();
            if (starboardRail != null)
            {
                starboardRail.Transform(Transform.Mirror(new Plane(new Point3d(0.0, mirrorY, 0.0), Vector3d.YAxis)));
            }

            if (centreRail == null || portRail == null || starboardRail == null)
                return null;

            edgeRailA = portRail.DuplicateCurve();
            preview.Add(centreRail.DuplicateCurve());
            preview.Add(portRail.DuplicateCurve());
            preview.Add(starboardRail.DuplicateCurve());
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "BUS rails: port edge {0:F0} mm, centre {1:F0} mm, starboard edge {2:F0} mm (centre {3:F0} mm above the edges, {4:F0} mm aft of them).",
                portRail.GetLength(), centreRail.GetLength(), starboardRail.GetLength(), heightClMm, foreAftMm));

            // Rails run across the tunnel from port through centre to starboard, and the loft
            // follows this list order.
            var rails = new List<Curve> { portRail, centreRail, starboardRail };

            if (flattenLevel > 0)
            {
                // The level is capped at 3 and picks a fraction of the tighter half-gap: 1 gives
                // 1/3, 2 gives 1/2 and 3 gives 2/3. Example: level 2 with a half-gap of 600 gives
                // a 300 mm band, so the inner rails sit 150 either side of the centre in Y.
                int level = Math.Min(flattenLevel, 3);
                double fraction = new double[] { 0.0, 1.0 / 3.0, 0.5, 2.0 / 3.0 }[level];
                double halfGap = FlatBandHalfGap(innerSheer, interCrv, portRail, mirrorY);
                double bandWidth = fraction * halfGap;
                double offset = 0.5 * bandWidth;
                string[] levelNames = { "None", "Mild", "Medium", "Strong" };

                Curve innerPort = centreRail.DuplicateCurve();
                innerPort.Transform(Transform.Translation(0.0, -offset, 0.0));
                Curve innerStarboard = centreRail.DuplicateCurve();
                innerStarboard.Transform(Transform.Translation(0.0, offset, 0.0));

                // An offset at or below tol would put the extra rails on top of the centre rail,
                // so the loft stays with three rails.
                if (innerPort.IsValid && innerStarboard.IsValid && offset > tol)
                {
                    rails = new List<Curve> { portRail, innerPort, centreRail, innerStarboard, starboardRail };
                    preview.Add(innerPort.DuplicateCurve());
                    preview.Add(innerStarboard.DuplicateCurve());
                    msg.Add(string.Format(CultureInfo.InvariantCulture,
                        "Tunnel flattening {0} ({1}): middle rails {2:F0} mm apart = {3:F2} x the tighter half-gap ({4:F0} mm, inside sheer or intermediate).",
                        flattenLevel, levelNames[level], bandWidth, fraction, halfGap));
                }
                else
                {
                    msg.Add("Tunnel flattening: the tunnel is too narrow for a flat band - three rails used.");
                }
            }

            try
            {
                Brep loft = HullSurfaceBuilder.MultiRailLoft(rails, LoftType.Normal, "BUS");
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "BUS: smooth loft through {0} BUC rails.", rails.Count));
                return loft;
            }
            catch (Exception ex)
            {
                msg.Add("BUS loft failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Uses the smaller of the positive sheer and intermediate half-widths, or whichever one is
        /// positive. If neither is, it falls back to the edge rail's. Example: sheer 700 and
        /// intermediate 550 give 550; a null sheer (0) and intermediate 550 also give 550.
        /// </summary>
        private static double FlatBandHalfGap(Curve innerSheer, Curve interCrv, Curve edgeRail, double mirrorY)
        {
            double sheerHalf = MinTunnelHalfWidth(innerSheer, mirrorY);
            double interHalf = MinTunnelHalfWidth(interCrv, mirrorY);
            double halfGap;
            if (sheerHalf > 0.0 && interHalf > 0.0)
                halfGap = Math.Min(sheerHalf, interHalf);
            else if (sheerHalf > 0.0)
                halfGap = sheerHalf;
            else if (interHalf > 0.0)
                halfGap = interHalf;
            else
                halfGap = MinTunnelHalfWidth(edgeRail, mirrorY);
            return halfGap;
        }

        /// <summary>
        /// Samples 25 points evenly by arc length, at 0, 1/24 and so on up to 1. Returns the
        /// smallest distance in Y from mirrorY, or 0 for a null or invalid curve.
        /// </summary>
        private static double MinTunnelHalfWidth(Curve edgeRail, double mirrorY)
        {
            if (edgeRail == null || !edgeRail.IsValid)
                return 0.0;

            double min = double.PositiveInfinity;
            for (int i = 0; i <= 24; i++)
            {
                Point3d pt = edgeRail.PointAtNormalizedLength(i / 24.0);
                double distance = Math.Abs(mirrorY - pt.Y);
                if (distance < min)
                    min = distance;
            }
            return double.IsPositiveInfinity(min) ? 0.0 : min;
        }

        /// <summary>
        /// Copies ubc and moves it by -foreAftMm in X, by the Y gap from mirrorY to hostPt in Y,
        /// and by -heightClMm in Z. It then extends the copy aft and projects it onto the panel.
        /// Example: a ubc lying on mirrorY = 0, with hostPt.Y = -900, fore/aft 200 and height 150,
        /// lands at Y = -900, 200 lower in X and 150 lower in Z.
        /// </summary>
        private static Curve BusEdgeRail(Curve ubc, Point3d hostPt, double mirrorY, double foreAftMm, double heightClMm,
            Brep panel, double overlap, double tol, List<string> msg, string side)
        {
            Curve rail = ubc.DuplicateCurve();
            rail.Transform(Transform.Translation(-foreAftMm, hostPt.Y - mirrorY, -heightClMm));
            rail = ExtendRailAft(rail, overlap);
            if (rail == null)
                return null;

            if (panel == null)
            {
                // With no panel, the shifted and extended rail is returned without projection.
                msg.Add("BUS " + side + " edge: no inner topside panel to project onto — rail used as built.");
                return rail;
            }

            // Projects along +Y first, then -Y, then pulls to the first face. At each stage the
            // longest resulting piece is kept.
            Curve projected = LongestCurve(Curve.ProjectToBrep(rail, panel, Vector3d.YAxis, tol));
            if (projected == null)
                projected = LongestCurve(Curve.ProjectToBrep(rail, panel, -Vector3d.YAxis, tol));

            if (projected == null && panel.Faces.Count > 0)
            {
                projected = LongestCurve(Curve.PullToBrepFace(rail, panel.Faces[0], tol));
                if (projected != null)
                    msg.Add("BUS " + side + " edge: projection missed, pulled to the panel instead.");
            }

            if (projected == null)
            {
                msg.Add("BUS " + side + " edge: cannot project the BUC onto the inner topside — rail used as built, so the tunnel side may open.");
                return rail;
            }

            // Example: a 9000 mm rail projected to 8700 mm gives a shortfall of 300. With an
            // overlap of 200 that logs a warning, but the projected curve is still returned.
            double shortfall = rail.GetLength() - projected.GetLength();
            if (shortfall > overlap)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "BUS {0} edge: projection is {1:F0} mm shorter than the BUC — the panel may not reach that far aft.",
                    side, shortfall));
            }
            return EnsureBowToStern(projected);
        }

        /// <summary>
        /// Orients a copy bow to stern, then smoothly extends its end by the overlap, but by at
        /// least 100. An overlap of 40 therefore adds 100. If Extend fails, the oriented copy is
        /// returned unextended.
        /// </summary>
        private static Curve ExtendRailAft(Curve rail, double overlap)
        {
            if (rail == null || !rail.IsValid)
                return null;

            Curve oriented = EnsureBowToStern(rail.DuplicateCurve());
            return oriented.Extend(CurveEnd.End, Math.Max(overlap, 100.0), CurveExtensionStyle.Smooth) ?? oriented;
        }

        /// <summary>
        /// Scores each part by the area-weighted mean Z offset of its face centroids from the
        /// nearest seam point. With wantAbove it keeps the highest mean, otherwise the lowest.
        /// Example: means of +120 and -80 pick the first for above and the second for below.
        /// </summary>
        private static Brep PickPieceBySeam(Brep[] parts, Curve seam, bool wantAbove)
        {
            if (parts == null || parts.Length == 0 || seam == null)
                return null;

            Brep best = null;
            double bestScore = double.NegativeInfinity;
            int scoredCount = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                Brep part = parts[i];
                if (part == null || !part.IsValid)
                    continue;

                double totalArea = 0.0;
                double weightedOffset = 0.0;
                foreach (BrepFace face in part.Faces)
                {
                    // Each face is copied to its own Brep so its area and centroid can be computed
                    // one face at a time.
                    Brep faceBrep = face.DuplicateFace(false);
                    if (faceBrep == null)
                        continue;
                    AreaMassProperties amp = AreaMassProperties.Compute(faceBrep);
                    if (amp == null || amp.Area <= 0.0)
                        continue;
                    Point3d centroid = amp.Centroid;
                    double t;
                    // A face whose closest-point query fails adds nothing to either the area total
                    // or the offset total.
                    if (seam.ClosestPoint(centroid, out t))
                    {
                        double dz = centroid.Z - seam.PointAt(t).Z;
                        totalArea += amp.Area;
                        weightedOffset += amp.Area * dz;
                    }
                }

                if (totalArea <= 0.0)
                    continue;

                double meanOffset = weightedOffset / totalArea;
                double score = wantAbove ? meanOffset : -meanOffset;
                scoredCount++;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = part;
                }
            }

            // With fewer than two scored parts there is nothing to compare, so null is returned
            // even when one part scored.
            if (scoredCount < 2)
                return null;
            return best;
        }

        /// <summary>
        /// Returns the valid piece with the lowest centroid Z; on ties the earlier piece wins.
        /// </summary>
        private static Brep PickLowerPiece(Brep[] parts)
        {
            if (parts == null || parts.Length == 0)
                return null;

            Brep best = null;
            double bestZ = double.PositiveInfinity;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != null && parts[i].IsValid)
                {
                    double z = Centroid(parts[i]).Z;
                    if (z < bestZ)
                    {
                        bestZ = z;
                        best = parts[i];
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the valid piece with the highest centroid Z; on ties the earlier piece wins.
        /// </summary>
        private static Brep PickUpperPiece(Brep[] parts)
        {
            if (parts == null || parts.Length == 0)
                return null;

            Brep best = null;
            double bestZ = double.NegativeInfinity;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != null && parts[i].IsValid)
                {
                    double z = Centroid(parts[i]).Z;
                    if (z > bestZ)
                    {
                        bestZ = z;
                        best = parts[i];
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// With keepAft true it returns the valid piece with the largest centroid X, otherwise the
        /// smallest; on ties the earlier piece wins.
        /// </summary>
        private static Brep PickPieceByCentroidX(Brep[] parts, bool keepAft)
        {
            if (parts == null || parts.Length == 0)
                return null;

            Brep best = null;
            double bestX = keepAft ? double.NegativeInfinity : double.PositiveInfinity;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != null && parts[i].IsValid)
                {
                    double x = Centroid(parts[i]).X;
                    if (keepAft)
                    {
                        if (x > bestX)
                        {
                            bestX = x;
                            best = parts[i];
                        }
                    }
                    else if (x < bestX)
                    {
                        bestX = x;
                        best = parts[i];
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// No valid input gives null, and one input is returned as is without a join or a message.
        /// More inputs count as joined only if JoinBreps gives exactly one valid Brep.
        /// </summary>
        private static Brep JoinBrepsSafe(IList<Brep> parts, double tol, List<string> msg, string label)
        {
            var valid = new List<Brep>();
            if (parts != null)
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    if (parts[i] != null && parts[i].IsValid)
                        valid.Add(parts[i]);
                }
            }

            if (valid.Count == 0)
                return null;
            if (valid.Count == 1)
                return valid[0];

            Brep[] joined = Brep.JoinBreps(valid.ToArray(), Math.Max(tol, MaxWorkingTolMm));
            if (joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: joined {1} piece(s) → 1 Brep.", label, valid.Count));
                return joined[0];
            }

            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "{0}: JoinBreps gave {1} piece(s) — returning largest span.", label, joined == null ? 0 : joined.Length));

            // The fallback picks among the unjoined inputs the one with the widest X span. On ties
            // the earlier input wins.
            Brep widest = valid[0];
            BoundingBox firstBox = widest.GetBoundingBox(true);
            double widestSpan = firstBox.Max.X - firstBox.Min.X;
            for (int i = 1; i < valid.Count; i++)
            {
                BoundingBox box = valid[i].GetBoundingBox(true);
                double span = box.Max.X - box.Min.X;
                if (span > widestSpan)
                {
                    widestSpan = span;
                    widest = valid[i];
                }
            }
            return widest;
        }

        /// <summary>
        /// Splits the wall's only face with the cutters at rising tolerances. Pieces classified as
        /// above the seam are dropped, and the first attempt that leaves exactly one single-face
        /// keeper is used. Example: tol 0.01 tries 0.01, 0.02, 0.05, 0.1, 0.25, 0.5 and 1.0.
        /// </summary>
        private static Brep TryTrimFaceDropPocket(Brep wall, IList<Curve> cutters, double xStartBd, double xEndBd,
            double seamZ, double tol, List<string> msg, string label)
        {
            if (wall == null || !wall.IsValid || wall.Faces.Count != 1 || cutters == null || cutters.Count < 2)
                return null;

            var validCutters = new List<Curve>();
            for (int i = 0; i < cutters.Count; i++)
            {
                if (cutters[i] != null && cutters[i].IsValid)
                    validCutters.Add(cutters[i]);
            }
            if (validCutters.Count < 2)
                return null;

            // Ordering the X bounds lets the caller pass start and end in either order.
            double xMin = Math.Min(xStartBd, xEndBd);
            double xMax = Math.Max(xStartBd, xEndBd);
            double[] tolFactors = { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0 };

            for (int f = 0; f < tolFactors.Length; f++)
            {
                double splitTol = tol * tolFactors[f];
                Brep split;
                try
                {
                    split = wall.Faces[0].Split(validCutters, splitTol);
                }
                catch
                {
                    continue;
                }

                // Fewer than two faces means the cutters did not divide the face at this
                // tolerance, so the next tolerance is tried.
                if (split == null || split.Faces.Count < 2)
                    continue;

                var keepers = new List<Brep>();
                int droppedCount = 0;
                double droppedArea = 0.0;
                for (int i = 0; i < split.Faces.Count; i++)
                {
                    Brep piece = split.Faces[i].DuplicateFace(false);
                    bool aboveBus;
                    Point3d probe;
                    // Pieces that cannot be classified are neither dropped nor kept, so they do
                    // not count against the single-keeper rule.
                    if (piece != null && piece.IsValid
                        && TryClassifyTopsidePiece(piece, xMin, xMax, seamZ, splitTol, out aboveBus, out probe))
                    {
                        if (aboveBus)
                        {
                            droppedCount++;
                            droppedArea += AreaOf(piece);
                        }
                        else
                        {
                            keepers.Add(piece);
                        }
                    }
                }

                // The attempt is accepted only if something was dropped and exactly one
                // single-face piece is left; otherwise the next tolerance is tried.
                if (droppedCount != 0 && keepers.Count == 1 && keepers[0].Faces.Count == 1)
                {
                    Brep trimmed = AsSingleTrimmedFace(keepers[0]);
                    msg.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0} face trim: dropped 1 above-BUS band ({1:F0} mm2) — remainder is {2}.",
                        label, droppedArea, HullDeckBuilder.DescribeTopology(trimmed, 0.01)));
                    return trimmed;
                }
            }

            msg.Add(label + " face trim: BrepFace.Split did not isolate a single keeper.");
            return null;
        }

        #region utilities

        /// <summary>
        /// Returns the longest valid curve, or null for a null array or when no curve has positive
        /// length. On equal lengths the first curve wins.
        /// </summary>
        private static Curve LongestCurve(Curve[] curves)
        {
            Curve longest = null;
            double longestLength = 0.0;
            if (curves == null)
                return null;

            foreach (Curve curve in curves)
            {
                if (curve != null && curve.IsValid)
                {
                    double length = curve.GetLength();
                    if (length > longestLength)
                    {
                        longestLength = length;
                        longest = curve;
                    }
                }
            }
            return longest;
        }

        #endregion
    }
}
