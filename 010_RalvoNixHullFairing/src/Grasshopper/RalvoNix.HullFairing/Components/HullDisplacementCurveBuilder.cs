using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Pure curve logic for a displacement hull: rails built from control points, a centre bilge
    /// tweened between two bilge rails, port/starboard mirroring and a check that the rails stay
    /// ordered in |Y| from outboard to inboard.
    /// </summary>
    public static class HullDisplacementCurveBuilder
    {
        // ----- inputs -----------------------------------------------------

        /// <summary>
        /// A height factor given either 0–1 or 0–100 reads ambiguously on a number slider
        /// ("20" vs "0.2"). Anything above 1 is taken as a percentage of the stem sheer height.
        /// </summary>
        public static double NormalizeHeightFactor(double factor, string label,
            ICollection<string>? messages = null)
        {
            const double Reasonable = 1.0;
            // Values with magnitude up to 1 pass through unchanged, negatives included, so 1 stays
            // 1 rather than becoming 0.01.
            if (Math.Abs(factor) <= Reasonable) return factor;

            // Worked example: 20 gives 0.2, and -5 gives -0.05 with the below-datum note.
            double normalized = factor / 100.0;
            // A negative factor puts the target plane below Z = 0.
            string suffix = normalized < 0 ? " — below XY datum" : string.Empty;
            messages?.Add(
                $"{label} {factor} interpreted as {factor:F0}% of stem sheer height " +
                $"(factor = {normalized:F3}){suffix}.");
            return normalized;
        }

        /// <summary>
        /// The bow angle line runs through Bw·ang and Sh·B1 and is intersected with the horizontal
        /// plane Z = heightFactor · Z(Sh·B1).
        /// </summary>
        public static Point3d DeriveBowLinePoint(Point3d bowAngleA, Point3d stemSheerB, double heightFactor)
        {
            Vector3d along = stemSheerB - bowAngleA;
            // A zero-length direction gives no line to intersect, so it is rejected before the
            // plane test.
            if (along.IsTiny())
            {
                throw new InvalidOperationException(
                    "Bw·ang and Sh·B1 are coincident — cannot derive the bow angle line.");
            }

            var line = new Line(bowAngleA, along);
            // Worked example: a Sh·B1 at Z = 1200 with factor 0.2 gives a plane at Z = 240.
            double targetZ = stemSheerB.Z * heightFactor;
            var plane = new Plane(new Point3d(0, 0, targetZ), Vector3d.ZAxis);

            // This also fails when the line lies in the plane, not only when it is parallel to it.
            if (!Intersection.LinePlane(line, plane, out double t))
            {
                throw new InvalidOperationException(
                    $"Bow angle line is parallel to the XY plane at Z = {targetZ:F3} — " +
                    "cannot derive the bow point.");
            }

            // The line is treated as unbounded, so t may fall outside 0–1 and the point can lie
            // beyond either control point.
            return line.PointAt(t);
        }

        // ----- rails ------------------------------------------------------

        /// <summary>
        /// Degree-3 control-point curve through at least 4 points.
        /// </summary>
        public static Curve BuildRail(IList<Point3d> controlPoints, string railName)
        {
            // Four is the minimum for degree 3, which needs degree + 1 points.
            if (controlPoints == null || controlPoints.Count < 4)
            {
                throw new ArgumentException(
                    $"Rail '{railName}' needs at least 4 control points for a " +
                    $"degree-3 curve (got {(controlPoints?.Count ?? 0)}).");
            }

            var pts = new Point3d[controlPoints.Count];
            controlPoints.CopyTo(pts, 0);

            Curve? curve = Curve.CreateControlPointCurve(pts, 3);
            if (curve == null || !curve.IsValid)
                throw new InvalidOperationException($"Rail '{railName}' failed to build a valid degree-3 curve.");
            return curve;
        }

        /// <summary>Sheer rail through four control points.</summary>
        public static Curve BuildSheerRail(Point3d b1, Point3d b2, Point3d s3, Point3d s4)
            => BuildRail(new[] { b1, b2, s3, s4 }, "sheer");

        /// <summary>Chine rail through four control points.</summary>
        public static Curve BuildChineRail(Point3d b1, Point3d b2, Point3d s3, Point3d s4)
            => BuildRail(new[] { b1, b2, s3, s4 }, "chine");

        /// <summary>
        /// Bilge: {b1, [hard forefoot], b2, b3, s3, s4}.
        ///
        /// The hard forefoot, when it can be derived, sits between the first and second control points.
        /// </summary>
        public static Curve BuildBilgeRail(Point3d b1, Point3d b2, Point3d b3, Point3d s3, Point3d s4,
            double hardForefootF, double forefootOffsetF,
            ICollection<string>? messages, out Point3d hardForefootPt)
        {
            // The point stays Unset whenever the forefoot cannot be derived, so callers can tell
            // which layout was built.
            hardForefootPt = Point3d.Unset;
            if (HullCurveBuilder.TryHardForefootPoint(b1, b2, hardForefootF, forefootOffsetF, messages,
                    out Point3d fx))
            {
                hardForefootPt = fx;
                // With the forefoot the rail has six control points, and without it five. Both are
                // above the four-point minimum.
                return BuildRail(new[] { b1, fx, b2, b3, s3, s4 }, "bilge");
            }

            return BuildRail(new[] { b1, b2, b3, s3, s4 }, "bilge");
        }

        /// <summary>
        /// The centre bilge: a curve midway between the two bilge rails.
        ///
        /// The second rail is first aligned to run the same way as the first. When both rails share
        /// degree, control point count and knots, their control points are averaged; otherwise
        /// points sampled along both rails are averaged and interpolated.
        /// </summary>
        public static Curve BuildCentreBilgeRail(Curve bilgeA, Curve bilgeB)
        {
            if (bilgeA == null || !bilgeA.IsValid || bilgeB == null || !bilgeB.IsValid)
                throw new ArgumentException("Both bilge rails must be valid to tween.");

            var nurbsA = bilgeA.ToNurbsCurve();
            // Alignment comes first so that control point i of each rail refers to the same end
            // when the points are paired up.
            var nurbsB = AlignToStartOf(nurbsA, bilgeB).ToNurbsCurve();

            Curve? mid = ShareStructure(nurbsA, nurbsB)
                ? TweenByControlPoints(nurbsA, nurbsB)
                : TweenBySampling(nurbsA, nurbsB);

            if (mid == null || !mid.IsValid)
                throw new InvalidOperationException("Centre bilge rail collapsed to an invalid curve.");
            return mid;
        }

        private static Curve TweenByControlPoints(NurbsCurve a, NurbsCurve b)
        {
            // The copy keeps A's degree and knots; only the point locations are replaced.
            var mid = a.DuplicateCurve() as NurbsCurve;
            for (int i = 0; i < mid.Points.Count; i++)
            {
                Point3d p = a.Points[i].Location;
                Point3d q = b.Points[i].Location;
                mid.Points.SetPoint(i, new Point3d(
                    (p.X + q.X) * 0.5, (p.Y + q.Y) * 0.5, (p.Z + q.Z) * 0.5));
            }
            return mid;
        }

        private static Curve TweenBySampling(Curve a, Curve b)
        {
            const int samples = 48;
            var pts = new Point3d[samples];
            for (int i = 0; i < samples; i++)
            {
                // Dividing by samples - 1 hits both ends exactly: with 48 samples the step is
                // 1/47.
                double t = i / (double)(samples - 1);
                // Sampling by arc-length fraction pairs the rails even when their
                // parameterisations differ.
                Point3d p = a.PointAtNormalizedLength(t);
                Point3d q = b.PointAtNormalizedLength(t);
                pts[i] = new Point3d((p.X + q.X) * 0.5, (p.Y + q.Y) * 0.5, (p.Z + q.Z) * 0.5);
            }
            return Curve.CreateInterpolatedCurve(pts, 3);
        }

        private static bool ShareStructure(NurbsCurve a, NurbsCurve b)
        {
            if (a.Degree != b.Degree) return false;
            if (a.Points.Count != b.Points.Count) return false;
            if (a.Knots.Count != b.Knots.Count) return false;
            // Rational curves are excluded because averaging Location ignores the weights.
            if (a.IsRational || b.IsRational) return false;
            for (int i = 0; i < a.Knots.Count; i++)
                if (Math.Abs(a.Knots[i] - b.Knots[i]) > 1.49011611938477E-8) return false;
            return true;
        }

        /// <summary>Reverses <paramref name="other"/> if its start/end would otherwise cross.</summary>
        private static Curve AlignToStartOf(Curve reference, Curve other)
        {
            var copy = other.DuplicateCurve();
            double same = reference.PointAtStart.DistanceTo(copy.PointAtStart)
                        + reference.PointAtEnd.DistanceTo(copy.PointAtEnd);
            double flip = reference.PointAtStart.DistanceTo(copy.PointAtEnd)
                        + reference.PointAtEnd.DistanceTo(copy.PointAtStart);
            // Worked example: if the same-direction sum is 10 and the crossed sum is 4, the copy
            // is reversed. Ties keep the original direction.
            if (flip < same) copy.Reverse();
            return copy;
        }

        /// <summary>
        /// The outer chine, derived from the inner chine by scaling its YZ view.
        /// </summary>
        public static Curve DeriveOuterChineRail(Curve innerChineRail, double maxChineWidthMm,
            double chineAngleDeg, double maxBeamMm)
        {
            return HullCurveBuilder.DeriveOuterChineByYzScale(innerChineRail,
                maxChineWidthMm, chineAngleDeg, maxBeamMm, 1);
        }

        /// <summary>
        /// Port-starboard mirror about the Y = 0 plane.
        /// </summary>
        public static Curve Mirrored(Curve rail)
        {
            var mirrored = rail.DuplicateCurve();
            // The WorldZX plane has Y as its normal, so only Y changes sign.
            mirrored.Transform(Transform.Mirror(Plane.WorldZX));
            return mirrored;
        }

        // ----- ordering checks --------------------------------------------

        /// <summary>Which side of the centreline a rail lies on: the sign of Y where |Y| is greatest.</summary>
        public static double OutboardSign(Curve rail)
        {
            // The outboard end is where |Y| is greatest; a rail's Y can be zero at its own ends,
            // so take the extreme rather than the first sample.
            double maxAbs = 0, signAtMax = 0;
            for (int i = 0; i < 32; i++)
            {
                // There are 32 samples over the normalised domain, both ends included.
                double y = rail.PointAt(rail.Domain.ParameterAt(i / 31.0)).Y;
                if (Math.Abs(y) > maxAbs) { maxAbs = Math.Abs(y); signAtMax = y; }
            }
            // A rail lying wholly on Y = 0 reports +1.
            return signAtMax < 0 ? -1 : 1;
        }

        /// <summary>
        /// Checks |Y| is non-increasing from each rail to the next inboard one at every station.
        ///
        /// Returns one message per adjacent pair that crosses.
        /// </summary>
        public static IEnumerable<string> CheckRailOrdering(
            IList<Curve> orderedOutboardToInboard, IList<string> railNames)
        {
            var messages = new List<string>();
            const int stations = 24;

            // Fewer than two rails yields no messages. railNames is indexed in step with the
            // rails.
            for (int k = 0; k + 1 < orderedOutboardToInboard.Count; k++)
            {
                Curve outer = orderedOutboardToInboard[k];
                Curve inner = orderedOutboardToInboard[k + 1];

                int crossings = 0;
                for (int i = 0; i < stations; i++)
                {
                    double u = i / (double)(stations - 1);
                    Point3d pO = outer.PointAt(outer.Domain.ParameterAt(u));
                    double yO = Math.Abs(pO.Y);
                    // The station is the plane X = pO.X; the outer point's Y and Z play no part in
                    // placing it.
                    var station = new Plane(new Point3d(pO.X, 0, 0), Vector3d.XAxis);
                    CurveIntersections? hits = Intersection.CurvePlane(inner, station, 1e-6);
                    // Stations where the inner rail does not reach are skipped rather than
                    // counted.
                    if (hits == null || hits.Count == 0) continue;
                    // Only the first hit is compared when the inner rail crosses a station more
                    // than once.
                    double yI = Math.Abs(hits[0].PointA.Y);
                    // The tolerance keeps rails that meet at equal |Y|, for example at shared
                    // ends, from counting as crossings.
                    if (yI > yO + 1e-6) crossings++;
                }

                if (crossings > 0)
                {
                    messages.Add(
                        $"Rail ordering: '{railNames[k + 1]}' is outboard of " +
                        $"'{railNames[k]}' at {crossings} of {stations} stations. " +
                        "The loft will self-intersect — move the control points so |Y| " +
                        "decreases from sheer to keel.");
                }
            }

            return messages;
        }

        private static double EstimateMaxBeam(Curve rail)
        {
            // Starting at 1.0 means the result is never below 2.0, even for a rail on the
            // centreline.
            double maxAbs = 1.0;
            for (int i = 0; i < 32; i++)
            {
                double y = rail.PointAt(rail.Domain.ParameterAt(i / 31.0)).Y;
                maxAbs = Math.Max(maxAbs, Math.Abs(y));
            }
            return maxAbs * 2.0; // beam is twice the widest half
        }
    }
}
