/*
 * Splits a hull shell Brep into a topside band and a bottom body along seams that lie a fixed
 * girth distance below the sheer curves. TrySplit drives the flow. BuildSeam makes each seam,
 * first as a surface offset of the sheer and, when that is missing or too short, as an
 * interpolated curve through points walked down the hull at stations. TryCutBand then builds a
 * ribbon cutter along the seam, splits the body through SplitBody and sorts the pieces by whether
 * they touch the sheer. The starboard cut runs first and the port cut is made on its remainder,
 * with the port seam mirrored from starboard when no usable port seam exists. Status lines go to
 * the optional messages list, and ReportGirthError measures the finished starboard seam against
 * the requested width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
#nullable enable
namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Holds no state besides the two read-only tolerance multiplier tables, so its methods can be
    /// called independently of each other.
    /// </summary>
    internal static class HullTopsideSplit
    {
        /// <summary>
        /// Returns true only when both topside and bottom end up valid; all three outputs start
        /// null, so every early return leaves them null. distMm is the girth from sheer to seam,
        /// extendMm only widens the cutter, and passing Transform.Unset for mirrorXZ disables
        /// mirroring starboard geometry to port.
        /// </summary>
        public static bool TrySplit(Brep shell, Curve? sheerStarboard, Curve? sheerPort, Transform mirrorXZ, double distMm, double extendMm, double tolerance, out Brep? topside, out Brep? bottom, out Curve? splitRail, IList<string>? messages)
        {
            topside = null;
            bottom = null;
            splitRail = null;
            // A missing port sheer is allowed, but a missing or invalid starboard sheer, or a
            // non-positive width, ends the split at once without a message.
            if (shell is null || !shell.IsValid || sheerStarboard is null || !sheerStarboard.IsValid || distMm <= 0.0)
                return false;
            // All seam construction and walking happens on this one face, chosen by bounding-box
            // size; the cut itself still acts on the whole shell.
            BrepFace? face = LargestFace(shell);
            if (face is null)
            {
                if (!(messages is null))
                    messages.Add("Topside Split: shell has no face.");
                return false;
            }

            // The working tolerance is floored at 0.01 so the multipliers and length filters
            // downstream never collapse to zero. sheerLen is floored at 1 so the 70% length test
            // in BuildSeam keeps a positive reference even for a degenerate sheer.
            double stol = Math.Max(tolerance, 0.01);
            double sheerLen = Math.Max(sheerStarboard.GetLength(), 1.0);
            Curve? seamStb = BuildSeam(face, sheerStarboard, distMm, stol, sheerLen, messages, out string seamStbMethod);
            if (seamStb is null || !seamStb.IsValid)
            {
                if (!(messages is null))
                    messages.Add("Topside Split: geodesic offset and station walk both failed on the starboard sheer.");
                return false;
            }

            Curve? seamPort = null;
            string? seamPortMethod = null;
            // The port seam is built from its own sheer when one is given, but its collapse test
            // still uses the starboard sheer length.
            if (sheerPort is not null && sheerPort.IsValid)
                seamPort = BuildSeam(face, sheerPort, distMm, stol, sheerLen, messages, out seamPortMethod);
            // When no usable port seam exists, the starboard seam is mirrored instead, and its
            // method label gains a "(mirrored)" suffix for the summary message.
            if ((seamPort is null || !seamPort.IsValid) && mirrorXZ != Transform.Unset)
            {
                Curve? mirrored = seamStb.DuplicateCurve();
                if (mirrored is not null)
                {
                    mirrored.Transform(mirrorXZ);
                    if (mirrored.IsValid)
                    {
                        seamPort = mirrored;
                        seamPortMethod = seamStbMethod + " (mirrored)";
                    }
                }
            }

            // If the starboard cut fails and the seam was a geodesic one, a station seam is built
            // and cut once more; a seam that was already a station seam is not retried. On success
            // the fallback replaces seamStb, so the returned rail is the curve that actually cut.
            if (!TryCutBand(shell, seamStb, face, sheerStarboard, distMm, extendMm, stol, out Brep? stbBand, out Brep? remainder, messages) && !string.Equals(seamStbMethod, "station", StringComparison.Ordinal))
            {
                if (!(messages is null))
                    messages.Add("Topside Split: geodesic seam did not cut; retrying starboard as stations.");
                Curve? fallback = BuildStationSeam(face, sheerStarboard, distMm, stol, messages);
                if (fallback is not null && fallback.IsValid && TryCutBand(shell, fallback, face, sheerStarboard, distMm, extendMm, stol, out stbBand, out remainder, messages))
                {
                    seamStb = fallback;
                    seamStbMethod = "station";
                }
            }
            // The out values from the last TryCutBand call decide here, so a failed retry also
            // ends the split with this message.
            if (stbBand is null || !stbBand.IsValid || remainder is null || !remainder.IsValid)
            {
                if (!(messages is null))
                    messages.Add("Topside Split: starboard seam did not divide the shell.");
                return false;
            }

            // bottomBody starts as the whole remainder, so a skipped port cut leaves the bottom as
            // everything outside the starboard band.
            Brep? portBand = null;
            Brep? bottomBody = remainder;
            if (seamPort is not null && seamPort.IsValid)
            {
                // Piece ownership for the port cut is tested against the port sheer, or against
                // the mirrored starboard sheer when no port sheer is given; if neither exists, the
                // port cut is skipped.
                Curve? portRef = sheerPort is not null && sheerPort.IsValid ? sheerPort : MirrorCurve(sheerStarboard, mirrorXZ);
                if (portRef is not null && !TryCutBand(remainder, seamPort, face, portRef, distMm, extendMm, stol, out portBand, out bottomBody, messages) && !string.Equals(seamPortMethod, "station", StringComparison.Ordinal))
                {
                    Curve? fallback = BuildStationSeam(face, portRef, distMm, stol, messages);
                    if (fallback is not null && fallback.IsValid && TryCutBand(remainder, fallback, face, portRef, distMm, extendMm, stol, out portBand, out bottomBody, messages))
                    {
                        seamPort = fallback;
                        seamPortMethod = "station";
                    }
                }
                // A failed port cut falls back to the full remainder, so the port band then simply
                // stays inside the bottom.
                if (portBand is null || bottomBody is null || !bottomBody.IsValid)
                    bottomBody = remainder;
            }

            // The two bands are appended into one Brep rather than joined, so the topside may hold
            // disjoint starboard and port shells. If the appended result is invalid, the starboard
            // band alone is returned.
            Brep? topBody = stbBand;
            if (portBand is not null && portBand.IsValid)
            {
                Brep? joinedTop = stbBand.DuplicateBrep();
                joinedTop.Append(portBand);
                joinedTop.Compact();
                if (joinedTop.IsValid)
                    topBody = joinedTop;
            }

            topside = topBody;
            bottom = bottomBody;
            // Only the starboard seam is handed back as the split rail, even when a port seam was
            // cut too.
            splitRail = seamStb;
            // The summary names the method for each side. For example, a geodesic starboard seam
            // with a mirrored port seam reads "geodesic / geodesic (mirrored)".
            string methods = seamPortMethod is null ? seamStbMethod : $"{seamStbMethod} / {seamPortMethod}";
            if (!(messages is null))
                messages.Add($"Topside Split: {methods} seam at {distMm:F0} mm girth.");
            // The girth check runs only on the starboard side and only adds messages; it never
            // changes the result.
            ReportGirthError(face, sheerStarboard, seamStb, distMm, stol, messages);
            return topside is not null && topside.IsValid && bottom is not null && bottom.IsValid;
        }

        /// <summary>
        /// Tries the geodesic offset first and keeps it only when it spans at least 70% of the
        /// sheer length. For example, with a 10000 mm sheer a 6500 mm offset is rejected and the
        /// station walk is used instead. The method out value names the builder that was used, even
        /// when the station builder returns null.
        /// </summary>
        private static Curve? BuildSeam(BrepFace face, Curve sheer, double distMm, double stol, double sheerLen, IList<string>? messages, out string method)
        {
            method = "geodesic";
            Curve? geodesic = BuildGeodesicSeam(face, sheer, distMm, stol, messages);
            if (geodesic is not null && geodesic.IsValid && geodesic.GetLength() >= 0.7 * sheerLen)
                return geodesic;
            if (geodesic is not null && geodesic.IsValid && !(messages is null))
                messages.Add($"Topside Split: geodesic offset collapsed to {geodesic.GetLength():F0} mm (sheer {sheerLen:F0} mm); using stations.");
            method = "station";
            return BuildStationSeam(face, sheer, distMm, stol, messages);
        }

        /// <summary>
        /// Offsets the sheer across the face in both directions, because the surface orientation
        /// does not say which side is downward. It keeps the longest result of each sign and lets
        /// PickTowardKeel choose between them. The sheer is pulled onto the face first and the
        /// chosen offset is pulled back, falling back to the unpulled curve when pulling yields
        /// nothing long enough.
        /// </summary>
        private static Curve? BuildGeodesicSeam(BrepFace face, Curve sheer, double distMm, double stol, IList<string>? messages)
        {
            Curve? sheerOnFace = LongestPull(sheer, face, stol) ?? sheer;
            Curve?[]? plus = TryOffset(sheerOnFace, face, distMm, stol, messages);
            Curve?[]? minus = TryOffset(sheerOnFace, face, -distMm, stol, messages);
            Curve? longestPlus = LongestCurve(plus);
            Curve? longestMinus = LongestCurve(minus);
            Curve? chosen = PickTowardKeel(longestPlus, longestMinus, sheerOnFace);
            if (chosen is null || !chosen.IsValid)
                return null;
            return (LongestPull(chosen, face, stol) ?? chosen);
        }

        /// <summary>
        /// Tolerance multipliers tried in order by TryOffset, from the working tolerance up to 25
        /// times it.
        /// </summary>
        private static readonly double[] OffsetTolMult = { 1.0, 2.0, 5.0, 10.0, 25.0 };

        /// <summary>
        /// Returns the first attempt that joins into one curve without a tangent kink. Otherwise it
        /// keeps the attempt with the fewest joined pieces, preferring an unkinked one at equal
        /// count. Attempts that throw, return null or leave no piece longer than max(10×stol, 1)
        /// are skipped, so the result is null only when every tolerance fails.
        /// </summary>
        private static Curve?[]? TryOffset(Curve edge, Surface srf, double distance, double stol, IList<string>? messages)
        {
            double minLen = Math.Max(stol * 10.0, 1.0);
            Curve?[]? bestClean = null;
            int bestCount = int.MaxValue;
            bool bestKinked = true;
            foreach (double mult in OffsetTolMult)
            {
                double t = stol * mult;
                Curve?[]? raw;
                try { raw = edge.OffsetOnSurface(srf, distance, t); } catch { continue; }
                if (raw is null)
                    continue;
                Curve?[]? good = FilterLong(raw, minLen);
                if (good is null || good.Length == 0)
                    continue;
                Curve?[] joined = JoinIfPossible(good, t);
                // Kinks are only checked on single joined curves, so a multi-piece result always
                // counts as unkinked.
                bool kinked = joined.Length == 1 && HasKink(joined[0]!);
                if (joined.Length == 1 && !kinked)
                    return joined;
                bool more = joined.Length < bestCount || (joined.Length == bestCount && bestKinked && !kinked);
                if (bestClean is null || more)
                {
                    bestClean = joined;
                    bestCount = joined.Length;
                    bestKinked = kinked;
                }
            }
            // The kink warning is raised only when the kept result is a single curve that still
            // has a kink.
            if (bestClean is not null && bestKinked && bestCount == 1 && !(messages is null))
                messages.Add("Topside Split: geodesic offset joined with a G1 kink; using it anyway.");
            return bestClean;
        }

        /// <summary>
        /// Chooses the candidate lower on the hull by scoring its midpoint as Z plus a quarter of
        /// |Y|, with the lower score winning. For midpoints (0, 1000, 500) and (0, 1200, 900) the
        /// scores are 750 and 1200, so the first wins. Scores within 1 mm of each other are settled
        /// by taking the midpoint farther from the sheer midpoint. A null or invalid candidate just
        /// yields the other one.
        /// </summary>
        private static Curve? PickTowardKeel(Curve? a, Curve? b, Curve sheer)
        {
            if (a is null || !a.IsValid)
                return b;
            if (b is null || !b.IsValid)
                return a;
            Point3d pa = a.PointAtNormalizedLength(0.5);
            Point3d pb = b.PointAtNormalizedLength(0.5);
            Point3d ps = sheer.PointAtNormalizedLength(0.5);
            double sa = pa.Z + 0.25 * Math.Abs(pa.Y);
            double sb = pb.Z + 0.25 * Math.Abs(pb.Y);
            if (Math.Abs(sa - sb) < 1.0)
            {
                double da = pa.DistanceTo(ps);
                double db = pb.DistanceTo(ps);
                return da >= db ? a : b;
            }
            return sa <= sb ? a : b;
        }

        /// <summary>
        /// Walks distMm down the hull from sheer points at a list of stations, drops walked points
        /// closer than 10×stol to one already kept, and sorts the rest by station fraction so the
        /// curve runs in sheer order. Fewer than four points is a failure, since a degree-3
        /// interpolation needs them. If interpolation fails, a polyline through the same points is
        /// used before the seam is pulled onto the face.
        /// </summary>
        private static Curve? BuildStationSeam(BrepFace face, Curve sheer, double distMm, double stol, IList<string>? messages)
        {
            // Walks use the underlying surface when there is one. along records which parameter
            // direction follows the sheer, which TryWalkStation needs to pick the crossing
            // iso-curve.
            Surface srf = face.UnderlyingSurface() ?? face;
            int along = AlongDirection(srf, sheer);
            var samples = new List<KeyValuePair<double, Point3d>>();
            foreach (double f in StationFractions())
            {
                Point3d shPt = sheer.PointAtNormalizedLength(f);
                if (!TryWalkStation(srf, sheer, shPt, along, distMm, stol, out Point3d walked))
                    continue;
                // The duplicate test keeps the first sample found. Because the extra stations come
                // after the uniform ones, an extra point near a uniform one is the one dropped.
                bool dup = false;
                for (int k = 0; k < samples.Count; k++)
                {
                    if (samples[k].Value.DistanceTo(walked) < stol * 10.0)
                    {
                        dup = true;
                        break;
                    }
                }
                if (!dup)
                    samples.Add(new KeyValuePair<double, Point3d>(f, walked));
            }
            samples.Sort((a, b) => a.Key.CompareTo(b.Key));
            var pts = new List<Point3d>(samples.Count);
            for (int i = 0; i < samples.Count; i++)
                pts.Add(samples[i].Value);
            if (pts.Count < 4)
            {
                if (!(messages is null))
                    messages.Add($"Topside Split: station walk produced {pts.Count} point(s); need ≥4.");
                return null;
            }
            Curve? seam;
            try { seam = Curve.CreateInterpolatedCurve(pts, 3); } catch { seam = null; }
            if (seam is null || !seam.IsValid)
            {
                seam = new PolylineCurve(pts);
                if (seam is null || !seam.IsValid)
                    return null;
            }
            Curve? onFace = LongestPull(seam, face, stol) ?? seam;
            if (!(messages is null))
                messages.Add($"Topside Split: station seam from {pts.Count} girth points.");
            return onFace;
        }

        /// <summary>
        /// Yields 41 evenly spaced fractions (0, 0.025, …, 1), then eight more at k/9 × 0.15, about
        /// 0.0167 to 0.1333, to sample the start of the sheer more densely. The sequence is
        /// unsorted; BuildStationSeam sorts after walking.
        /// </summary>
        private static IEnumerable<double> StationFractions()
        {
            for (int i = 0; i <= 40; i++)
                yield return i / 40.0;
            for (int k = 1; k <= 8; k++)
                yield return k / 9.0 * 0.15;
        }

        /// <summary>
        /// Finds the point distMm along the hull from a sheer point by one of two routes. The cross
        /// direction is the surface normal crossed with the sheer tangent. If the crossing
        /// iso-curve at this point lies within about 46 degrees of that direction (|cos| ≥ 0.7),
        /// its arc length is used; otherwise the point is walked step by step over the surface.
        /// Zero tangents or normals give false.
        /// </summary>
        private static bool TryWalkStation(Surface srf, Curve sheer, Point3d shPt, int along, double distMm, double stol, out Point3d walked)
        {
            walked = Point3d.Unset;
            if (!srf.ClosestPoint(shPt, out double u0, out double v0))
                return false;
            sheer.ClosestPoint(shPt, out double shT);
            Vector3d tSheer = sheer.TangentAt(shT);
            if (!tSheer.Unitize())
                return false;
            Vector3d n0 = srf.NormalAt(u0, v0);
            if (!n0.Unitize())
                return false;
            Vector3d perpXY = Vector3d.CrossProduct(n0, tSheer);
            if (!perpXY.Unitize())
                return false;
            // For along = 0 the sheer follows u, so the crossing iso-curve runs in v at fixed u0,
            // and the reverse holds for along = 1.
            int isoOther = 1 - along;
            double fixedParam = along == 0 ? u0 : v0;
            Curve iso = srf.IsoCurve(isoOther, fixedParam);
            bool useIso = false;
            if (iso is not null && iso.IsValid)
            {
                iso.ClosestPoint(shPt, out double isoT);
                Vector3d tIso = iso.TangentAt(isoT);
                if (tIso.Unitize() && Math.Abs(tIso * perpXY) >= 0.7)
                    useIso = true;
            }
            return useIso ? TryWalkIso(iso, shPt, distMm, stol, out walked) : TryWalkPerp(srf, shPt, tSheer, distMm, stol, out walked);
        }

        /// <summary>
        /// Measures distMm along the iso-curve from whichever end lies nearer the sheer point. For
        /// a 3000 mm iso whose end is the nearer one, distMm 600 lands at length 2400 from the
        /// start. An iso shorter than distMm plus the tolerance gives false.
        /// </summary>
        private static bool TryWalkIso(Curve iso, Point3d shPt, double distMm, double stol, out Point3d walked)
        {
            walked = Point3d.Unset;
            double total = iso.GetLength();
            if (total < distMm + stol)
                return false;
            double d0 = iso.PointAtStart.DistanceTo(shPt);
            double d1 = iso.PointAtEnd.DistanceTo(shPt);
            double targetLen = d0 <= d1 ? distMm : total - distMm;
            if (!iso.LengthParameter(targetLen, out double t))
                return false;
            walked = iso.PointAt(t);
            return walked.IsValid;
        }

        /// <summary>
        /// Takes steps of distMm/40, capped at 25 mm and at least max(10×stol, 1) mm; distMm 600
        /// gives 15 mm steps and distMm 2000 gives 25 mm. Each step tries both sides of the current
        /// cross direction, projects each onto the surface and lets TowardKeel choose. The loop
        /// stops after 400 steps or when the remaining girth falls to the tolerance, and it fails
        /// if more than 5% of distMm is still left.
        /// </summary>
        private static bool TryWalkPerp(Surface srf, Point3d start, Vector3d tSheer, double distMm, double stol, out Point3d walked)
        {
            walked = Point3d.Unset;
            double step = Math.Max(Math.Min(distMm / 40.0, 25.0), Math.Max(stol * 10.0, 1.0));
            Point3d cur = start;
            Vector3d heading = tSheer;
            double remaining = distMm;
            for (int guard = 0; guard < 400 && remaining > stol; guard++)
            {
                if (!srf.ClosestPoint(cur, out double u, out double v))
                    return false;
                Vector3d n = srf.NormalAt(u, v);
                if (!n.Unitize())
                    return false;
                Vector3d perp = Vector3d.CrossProduct(n, heading);
                if (!perp.Unitize())
                    return false;
                double ds = Math.Min(step, remaining);
                Point3d plus = Project(srf, cur + perp * ds);
                Point3d minus = Project(srf, cur - perp * ds);
                Point3d take = TowardKeel(cur, plus, minus);
                if (!take.IsValid)
                    return false;
                double moved = cur.DistanceTo(take);
                // A step that moves under a tenth of the tolerance means projection pinned the
                // point, so the walk fails rather than looping without progress.
                if (moved < stol * 0.1)
                    return false;
                // Setting the heading to step × normal makes the next normal × heading point along
                // this step again. That keeps the walk going the same way instead of turning back
                // along the sheer.
                Vector3d newH = take - cur;
                if (newH.Unitize())
                    heading = Vector3d.CrossProduct(newH, n);
                // The chord length of each projected step is what counts against the remaining
                // girth.
                remaining -= moved;
                cur = take;
            }
            if (remaining > distMm * 0.05)
                return false;
            walked = cur;
            return walked.IsValid;
        }

        /// <summary>
        /// Returns Point3d.Unset when the closest-point search fails, which TowardKeel treats as an
        /// unusable side.
        /// </summary>
        private static Point3d Project(Surface srf, Point3d p)
        {
            if (!srf.ClosestPoint(p, out double u, out double v))
                return Point3d.Unset;
            return srf.PointAt(u, v);
        }

        /// <summary>
        /// Prefers the candidate whose Z is lower when the two heights differ by more than 0.5 mm.
        /// Otherwise the one nearer the centreline (smaller |Y|) wins. If only one is valid it is
        /// returned; if neither is, Unset tells the walk to fail.
        /// </summary>
        private static Point3d TowardKeel(Point3d from, Point3d plus, Point3d minus)
        {
            bool pOk = plus.IsValid;
            bool mOk = minus.IsValid;
            if (pOk && !mOk)
                return plus;
            if (mOk && !pOk)
                return minus;
            if (!pOk)
                return Point3d.Unset;
            double dzP = plus.Z - from.Z;
            double dzM = minus.Z - from.Z;
            if (Math.Abs(dzP - dzM) > 0.5)
                return dzP < dzM ? plus : minus;
            return Math.Abs(plus.Y) <= Math.Abs(minus.Y) ? plus : minus;
        }

        /// <summary>
        /// Compares the sheer tangent at its midpoint with the tangents of the u-running and
        /// v-running iso-curves through the nearest surface point. Returns 0 when the u-running
        /// curve aligns at least as well, else 1. A zero tangent or a failed closest-point search
        /// defaults to 0.
        /// </summary>
        private static int AlongDirection(Surface srf, Curve sheer)
        {
            Point3d mid = sheer.PointAtNormalizedLength(0.5);
            sheer.ClosestPoint(mid, out double tSheer);
            Vector3d tS = sheer.TangentAt(tSheer);
            if (!tS.Unitize())
                return 0;
            if (!srf.ClosestPoint(mid, out double u0, out double v0))
                return 0;
            Curve isoV = srf.IsoCurve(0, v0);
            Curve isoU = srf.IsoCurve(1, u0);
            double alignV = IsoAlign(isoV, mid, tS);
            double alignU = IsoAlign(isoU, mid, tS);
            return alignV >= alignU ? 0 : 1;
        }

        /// <summary>
        /// Returns |cos| of the angle between the iso tangent near the point and the sheer tangent.
        /// A missing curve or zero tangent scores 0, so a failed iso never wins the comparison.
        /// </summary>
        private static double IsoAlign(Curve? iso, Point3d near, Vector3d tSheer)
        {
            if (iso is null || !iso.IsValid)
                return 0.0;
            iso.ClosestPoint(near, out double t);
            Vector3d tIso = iso.TangentAt(t);
            if (!tIso.Unitize())
                return 0.0;
            return Math.Abs(tIso * tSheer);
        }

        /// <summary>
        /// Cuts one band off body along a seam. reach is the body's bounding-box diagonal, at least
        /// 1000, and margin is the largest of twice the girth, extendMm and 5% of reach. For distMm
        /// 600, extendMm 0 and a 12000 mm diagonal, that is max(1200, 0, 600) = 1200. The seam is
        /// replaced by the body-cutter intersection when one exists; pieces touching the sheer then
        /// become topside and the rest remainder.
        /// </summary>
        private static bool TryCutBand(Brep body, Curve seam, BrepFace face, Curve sheer, double distMm, double extendMm, double stol, out Brep? topside, out Brep? remainder, IList<string>? messages)
        {
            topside = null;
            remainder = null;
            if (body is null || !body.IsValid || seam is null || !seam.IsValid)
                return false;
            BoundingBox bb = body.GetBoundingBox(true);
            double reach = Math.Max(bb.IsValid ? bb.Diagonal.Length : 1000.0, 1000.0);
            double margin = Math.Max(Math.Max(distMm * 2.0, extendMm), reach * 0.05);

            Brep? cutter = BuildCutter(seam, face, reach, margin);

            Curve? refined = RefineSeam(body, cutter, stol) ?? seam;
            Brep[]? pieces = SplitBody(body, refined, cutter, stol);
            if (pieces is null || pieces.Length < 2)
                return false;

            // The local Otherwise function only logs and returns false, and short-circuit
            // evaluation skips it when classification succeeds.
            return ClassifyBySheer(pieces, sheer, stol, out topside, out remainder) || Otherwise(messages, pieces);

            static bool Otherwise(IList<string>? messages, Brep[] pieces)
            {
                if (!(messages is null))
                    messages.Add($"Topside Split: cut produced {pieces.Length} piece(s) but none owned the sheer edge.");
                return false;
            }
        }

        /// <summary>
        /// Tries three ways to split and returns the first that yields at least two pieces, or
        /// null. First the seam is pulled onto each face in turn and the whole body is split by
        /// those curves. Then the body is split by the cutter at growing tolerances. Last, the
        /// body-cutter intersection curves split each face on its own.
        /// </summary>
        private static Brep[]? SplitBody(Brep body, Curve seam, Brep? cutter, double stol)
        {
            if (body.Faces.Count > 0)
            {
                // Faces are copied into an array before splitting, so the loop works over a fixed
                // list. Each try splits the whole body, not just the face used for the pull.
                BrepFace[] bodyFaces = new BrepFace[body.Faces.Count];
                for (int i = 0; i < body.Faces.Count; i++) bodyFaces[i] = body.Faces[i];
                for (int i = 0; i < bodyFaces.Length; i++)
                {
                    BrepFace bf = bodyFaces[i];
                    Curve[]? onFace;
                    try { onFace = seam.PullToBrepFace(bf, stol); } catch { onFace = null; }
                    if (onFace is null || onFace.Length == 0)
                        continue;
                    Brep[]? cut;
                    try { cut = body.Split(onFace, stol); } catch { cut = null; }
                    if (cut is not null && cut.Length > 1)
                        return cut;
                }
            }

            if (cutter is not null)
            {
                foreach (double mult in SplitTolMult)
                {
                    Brep[]? cut;
                    try { cut = body.Split(cutter, stol * mult); } catch { cut = null; }
                    if (cut is not null && cut.Length > 1)
                        return cut;
                }
                // This last route returns loose single-face Breps, with uncut faces added whole;
                // ClassifyBySheer and JoinPieces then regroup them into two bodies.
                double rhTol = Math.Max(stol, 0.001);
                if (Rhino.Geometry.Intersect.Intersection.BrepBrep(body, cutter, rhTol,
                        out Curve[] cutCurves, out Point3d[] _) &&
                    cutCurves is not null && cutCurves.Length > 0)
                {
                    var pieces = new List<Brep>();
                    for (int i = 0; i < body.Faces.Count; i++)
                    {
                        BrepFace bf = body.Faces[i];
                        Brep? split = null;
                        try { split = bf.Split(cutCurves, rhTol); } catch { split = null; }
                        if (split is null || split.Faces.Count <= 1)
                        {
                            Brep? whole = bf.DuplicateFace(false);
                            if (whole is not null && whole.IsValid)
                                pieces.Add(whole);
                            continue;
                        }
                        for (int k = 0; k < split.Faces.Count; k++)
                        {
                            Brep? sub = split.Faces[k].DuplicateFace(false);
                            if (sub is not null && sub.IsValid)
                                pieces.Add(sub);
                        }
                    }
                    if (pieces.Count > 1)
                        return pieces.ToArray();
                }
            }
            return null;
        }

        /// <summary>
        /// Puts each valid piece whose sampled edges come within max(50×stol, 5) mm of the sheer
        /// into the topside group, and the rest into the remainder; with stol 0.01 the gate is 5
        /// mm. Both groups must be non-empty, otherwise the cut counts as not having separated a
        /// band.
        /// </summary>
        private static bool ClassifyBySheer(Brep[] pieces, Curve sheer, double stol, out Brep? topside, out Brep? remainder)
        {
            topside = null;
            remainder = null;
            var keep = new List<Brep>();
            var other = new List<Brep>();
            double gateMm = Math.Max(stol * 50.0, 5.0);
            foreach (Brep piece in pieces)
            {
                if (piece is null || !piece.IsValid)
                    continue;
                double dist = MinDistToCurve(piece, sheer);
                if (dist <= gateMm)
                    keep.Add(piece);
                else
                    other.Add(piece);
            }
            if (keep.Count == 0 || other.Count == 0)
                return false;
            topside = JoinPieces(keep, stol);
            remainder = JoinPieces(other, stol);
            return topside is not null && remainder is not null;
        }

        /// <summary>
        /// Builds a ribbon surface that straddles the seam. The surface normals at nine evenly
        /// spaced seam points are summed into one direction, and an open seam is extended by margin
        /// at both ends with straight lines. The curve is then moved margin against that direction
        /// and extruded 2×margin along it. Null is returned when the normals cancel or any step
        /// fails.
        /// </summary>
        private static Brep? BuildCutter(Curve seam, Surface srf, double reach, double margin)
        {
            Vector3d normalSum = new Vector3d(0.0, 0.0, 0.0);
            for (int s = 0; s <= 8; s++)
            {
                Point3d pt = seam.PointAtNormalizedLength(s / 8.0);
                if (!srf.ClosestPoint(pt, out double u, out double v))
                    continue;
                normalSum += srf.NormalAt(u, v);
            }
            // Unitize fails on a zero sum, for instance when every closest-point search failed,
            // and then no cutter is built.
            if (!normalSum.Unitize())
                return null;
            Curve? baseCrv = seam.DuplicateCurve();
            if (baseCrv is null)
                return null;
            if (!baseCrv.IsClosed)
            {
                Curve? ext = baseCrv.Extend(CurveEnd.Both, margin, CurveExtensionStyle.Line);
                if (ext is not null && ext.IsValid)
                    baseCrv = ext;
            }
            baseCrv.Translate(normalSum * -margin);
            Surface? ext2 = Surface.CreateExtrusion(baseCrv, normalSum * (2.0 * margin));
            if (ext2 is null)
                return null;
            Brep? brep = ext2.ToBrep();
            if (brep is null || !brep.IsValid)
                return null;
            return brep;
        }

        /// <summary>
        /// Intersects the body with the cutter, drops pieces not longer than 10×stol, joins the
        /// rest and returns the longest, so the split uses a curve computed on the body itself.
        /// Exceptions and empty results give null, and TryCutBand then keeps the original seam.
        /// </summary>
        private static Curve? RefineSeam(Brep body, Brep? cutter, double stol)
        {
            if (body is null || cutter is null)
                return null;
            Curve[]? curves;
            try
            {
                if (!Rhino.Geometry.Intersect.Intersection.BrepBrep(body, cutter, stol,
                        out curves, out Point3d[] _) || curves is null)
                    return null;
            }
            catch { return null; }
            Curve[]? good = FilterLong(curves, stol * 10.0);
            if (good is null || good.Length == 0)
                return null;
            Curve[] joined = JoinIfPossible(good, stol);
            return LongestCurve(joined);
        }

        /// <summary>
        /// Checks the finished seam at six stations. Each station is walked distMm from the sheer,
        /// and the error starts as the 3D gap from that walked point to the seam. When GirthToSeam
        /// can measure the girth along the iso-curve, the error becomes |girth − distMm| instead.
        /// The worst error is reported, with a warning above max(5, 1% of distMm); for distMm 600
        /// the limit is 6 mm.
        /// </summary>
        private static void ReportGirthError(BrepFace face, Curve? sheer, Curve? seam, double distMm, double stol, IList<string>? messages)
        {
            if (face is null || sheer is null || seam is null)
                return;
            Surface srf = face.UnderlyingSurface() ?? face;
            int along = AlongDirection(srf, sheer);
            double[] tests = { 0.05, 0.15, 0.35, 0.55, 0.75, 0.95 };
            double worst = 0.0;
            double worstAt = 0.0;
            int measured = 0;
            foreach (double f in tests)
            {
                Point3d shPt = sheer.PointAtNormalizedLength(f);
                if (!TryWalkStation(srf, sheer, shPt, along, distMm, stol, out Point3d walked))
                    continue;
                // Stations whose walk or closest-point search fails are skipped and do not count
                // toward measured.
                if (!seam.ClosestPoint(walked, out double t))
                    continue;
                double err = walked.DistanceTo(seam.PointAt(t));
                double onSrf = GirthToSeam(srf, sheer, shPt, along, seam, stol);
                if (onSrf > 0.0)
                    err = Math.Abs(onSrf - distMm);
                if (err > worst)
                {
                    worst = err;
                    worstAt = f;
                }
                measured++;
            }
            if (measured == 0)
                return;
            double width = Math.Max(5.0, 0.01 * distMm);
            string msg = $"Topside Split: geodesic width {distMm:F0} mm, max error {worst:F1} mm at station {worstAt:F2} ({measured} stations).";
            if (!(messages is null))
                messages.Add(msg);
            if (worst > width && !(messages is null))
                messages.Add($"Topside Split: width error exceeds {width:F1} mm — check bow/transom plating width.");
        }

        /// <summary>
        /// Intersects the crossing iso-curve with the seam and returns the shortest arc length from
        /// the iso end nearer the sheer point to any intersection. Returns −1 when the iso or any
        /// intersection is missing. Intersection parameters are clamped into the iso domain and the
        /// interval is flipped if needed, so GetLength always gets an increasing span.
        /// </summary>
        private static double GirthToSeam(Surface srf, Curve sheer, Point3d shPt, int along, Curve seam, double stol)
        {
            if (!srf.ClosestPoint(shPt, out double u0, out double v0))
                return -1.0;

            int isoOther = 1 - along;
            double fixedParam = along == 0 ? u0 : v0;
            Curve? iso = srf.IsoCurve(isoOther, fixedParam);
            if (iso is null || !iso.IsValid)
                return -1.0;

            CurveIntersections events = Rhino.Geometry.Intersect.Intersection.CurveCurve(
                iso, seam, stol, stol);
            if (events is null || events.Count == 0)
                return -1.0;

            double d0 = iso.PointAtStart.DistanceTo(shPt);
            double d1 = iso.PointAtEnd.DistanceTo(shPt);
            bool fromStart = d0 <= d1;

            double best = double.MaxValue;
            for (int i = 0; i < events.Count; i++)
            {
                double t = events[i].ParameterA;
                t = Math.Max(iso.Domain.Min, Math.Min(iso.Domain.Max, t));
                Interval arc = fromStart
                    ? new Interval(iso.Domain.Min, t)
                    : new Interval(t, iso.Domain.Max);
                if (!arc.IsIncreasing)
                    arc = new Interval(arc.Max, arc.Min);
                double gmm = iso.GetLength(arc);
                if (gmm < best)
                    best = gmm;
            }
            // best stays at MaxValue only when no length was recorded, and this test turns that
            // case into −1.
            return best < double.MaxValue * 0.5 ? best : -1.0;
        }

        /// <summary>
        /// Size is measured by bounding-box diagonal, not area, and the first face wins ties; a
        /// Brep with no faces gives null.
        /// </summary>
        private static BrepFace? LargestFace(Brep brep)
        {
            if (brep is null)
                return null;
            BrepFace? best = null;
            double bestSpan = -1.0;
            foreach (BrepFace f in brep.Faces)
            {
                BoundingBox bb = f.GetBoundingBox(true);
                double span = bb.IsValid ? bb.Diagonal.Length : 0.0;
                if (span > bestSpan)
                {
                    bestSpan = span;
                    best = f;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns a single piece as it is. Several pieces are joined with tolerance max(stol,
        /// 0.01), and the join is used only if it gives one valid Brep. Otherwise all pieces are
        /// appended into one possibly disjoint Brep, with the first piece alone as the last
        /// fallback.
        /// </summary>
        private static Brep? JoinPieces(List<Brep> pieces, double stol)
        {
            if (pieces is null || pieces.Count == 0)
                return null;
            if (pieces.Count == 1)
                return pieces[0];
            Brep[]? joined = Brep.JoinBreps(pieces, Math.Max(stol, 0.01));
            if (joined is not null && joined.Length == 1 && joined[0] is not null && joined[0].IsValid)
                return joined[0];
            Brep? combo = pieces[0].DuplicateBrep();
            if (combo is null)
                return pieces[0];
            for (int i = 1; i < pieces.Count; i++)
                combo.Append(pieces[i]);
            combo.Compact();
            return combo.IsValid ? combo : pieces[0];
        }

        /// <summary>
        /// Samples seven evenly spaced points on every edge and returns the smallest gap to the
        /// curve. A Brep without edges gives double.MaxValue, which never passes the ownership
        /// gate.
        /// </summary>
        private static double MinDistToCurve(Brep brep, Curve crv)
        {
            double best = double.MaxValue;
            foreach (BrepEdge e in brep.Edges)
            {
                for (int s = 0; s <= 6; s++)
                {
                    Point3d pt = e.PointAtNormalizedLength(s / 6.0);
                    if (!crv.ClosestPoint(pt, out double t))
                        continue;
                    double d = pt.DistanceTo(crv.PointAt(t));
                    if (d < best)
                        best = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Pulls a curve onto the face and keeps the longest piece longer than max(10×stol, 1).
        /// Null input, an exception or a pull with no such piece gives null, so callers fall back
        /// to the unpulled curve.
        /// </summary>
        private static Curve? LongestPull(Curve? c, BrepFace face, double stol)
        {
            if (c is null || !c.IsValid || face is null)
                return null;
            try
            {
                Curve[]? pulled = c.PullToBrepFace(face, stol);
                return LongestCurve(FilterLong(pulled, Math.Max(stol * 10.0, 1.0)));
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null rather than an empty array when nothing passes, which callers treat as
        /// failure.
        /// </summary>
        private static Curve?[]? FilterLong(Curve?[]? raw, double minLen)
        {
            if (raw is null)
                return null;
            var list = new List<Curve>();
            foreach (Curve? c in raw)
            {
                if (c is not null && c.IsValid && c.GetLength() > minLen)
                    list.Add(c);
            }
            return list.Count > 0 ? list.ToArray() : null;
        }

        /// <summary>
        /// A single curve, or a join that returns nothing, gives back the input array unchanged.
        /// </summary>
        private static Curve?[] JoinIfPossible(Curve?[] good, double t)
        {
            if (good is null || good.Length <= 1)
                return good!;
            Curve[]? curves = Curve.JoinCurves(good, t);
            if (curves is null || curves.Length == 0)
                return good!;
            return curves;
        }

        /// <summary>
        /// Skips null and invalid entries; among equally long curves the first wins.
        /// </summary>
        private static Curve? LongestCurve(Curve?[]? curves)
        {
            if (curves is null || curves.Length == 0)
                return null;
            Curve? best = null;
            double bestLen = -1.0;
            foreach (Curve? c in curves)
            {
                if (c is null || !c.IsValid) continue;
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
        /// Reports whether a G1 discontinuity is found over the curve's domain, which TryOffset
        /// treats as a kink.
        /// </summary>
        private static bool HasKink(Curve c)
        {
            if (c is null || !c.IsValid)
                return false;
            return c.GetNextDiscontinuity(Continuity.G1_continuous, c.Domain.Min, c.Domain.Max, out _);
        }

        /// <summary>
        /// Works on a duplicate, so the caller's curve is left untouched; an invalid result gives
        /// null.
        /// </summary>
        private static Curve? MirrorCurve(Curve? c, Transform mirrorXZ)
        {
            if (c is null || !c.IsValid)
                return null;
            var dup = c.DuplicateCurve();
            dup.Transform(mirrorXZ);
            return dup.IsValid ? dup : null;
        }

        /// <summary>
        /// Tolerance multipliers for the cutter split in SplitBody, from 1 up to 2500 times the
        /// working tolerance.
        /// </summary>
        private static readonly double[] SplitTolMult = { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0, 250.0, 500.0, 1000.0, 2500.0 };
    }
}
