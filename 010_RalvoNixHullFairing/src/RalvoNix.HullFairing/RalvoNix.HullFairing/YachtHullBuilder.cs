using System;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Builds the rail curves of the hull: sheer, keel profile (optionally through a
    /// hard-forefoot point), chine and outer chine. Pure geometry.
    /// </summary>
    public static class HullCurveBuilder
    {
        /// <summary>
        /// Builds a single degree-3 span between two anchor points, with control
        /// points at 1/3 and 2/3 along the chord.
        /// </summary>
        public static Curve BezierSpan(Point3d p0, Point3d p1)
        {
            var axis = p1 - p0;
            var v1 = p0 + axis * (1.0 / 3.0);
            var v2 = p0 + axis * (2.0 / 3.0);
            var curve = Curve.CreateControlPointCurve(new[] { p0, v1, v2, p1 }, 3);
            if (curve is null || !curve.IsValid)
            {
                throw new InvalidOperationException(
                    $"BezierSpan failed to construct a valid curve between {p0} and {p1}.");
            }
            return curve;
        }

        /// <summary>
        /// Derives the chine base point — where the bow angle line
        /// (<c>BowAngleA → StemSheerB</c>) crosses the horizontal plane at
        /// <c>Z = StemSheerB.Z * chineHeightF</c>.
        /// </summary>
        public static Point3d DeriveChineBasePoint(
            Point3d bowAngleA,
            Point3d stemSheerB,
            double chineHeightF)
        {
            var dir = stemSheerB - bowAngleA;
            if (dir.IsTiny())
            {
                throw new InvalidOperationException(
                    "BowAngleA and StemSheerB are coincident — cannot derive bow angle line direction.");
            }

            var bowLine = new Line(bowAngleA, dir);
            var chineZ = stemSheerB.Z * chineHeightF;
            var chinePlane = new Plane(new Point3d(0, 0, chineZ), Vector3d.ZAxis);
            double u;
            if (!Intersection.LinePlane(bowLine, chinePlane, out u))
            {
                throw new InvalidOperationException(
                    "Bow angle line does not intersect the chine-height plane (line may be parallel to it).");
            }
            return bowLine.PointAt(u);
        }

        /// <summary>
        /// Derives the bow centreline point — where the bow angle line
        /// (<c>BowAngleA -> StemSheerB</c>) crosses <c>Plane.WorldZX</c>. Falls back to
        /// <c>StemSheerB</c> projected onto <c>Y = 0</c> when no crossing can be found.
        /// </summary>
        public static Point3d DeriveBowCentrelinePoint(Point3d bowAngleA, Point3d stemSheerB)
        {
            var dir = stemSheerB - bowAngleA;
            if (dir.IsTiny())
            {
                return new Point3d(stemSheerB.X, 0.0, stemSheerB.Z);
            }
            var bowLine = new Line(bowAngleA, dir);
            double u;
            if (!Intersection.LinePlane(bowLine, Plane.WorldZX, out u))
            {
                return new Point3d(stemSheerB.X, 0.0, stemSheerB.Z);
            }
            return bowLine.PointAt(u);
        }

        /// <summary>
        /// Builds a sheer rail as a single degree-3 curve through four control points.
        /// </summary>
        public static Curve BuildSheerCurve(
            Point3d b1,
            Point3d b2,
            Point3d s3,
            Point3d s4)
        {
            var crv = Curve.CreateControlPointCurve(new[] { b1, b2, s3, s4 }, 3);
            if (crv is null || !crv.IsValid)
            {
                throw new InvalidOperationException(
                    $"BuildSheerCurve failed to construct a valid curve through {b1}, {b2}, {s3}, {s4}.");
            }
            return crv;
        }

        /// <summary>
        /// Computes the hard-forefoot point at fraction <paramref name="hardForefootF"/> (clamped to 0.9)
        /// along the chord and shifts it downward (negative Z) by <c>chord * forefootOffsetF</c>.
        /// Returns <c>false</c> when <paramref name="hardForefootF"/> is not positive.
        /// </summary>
        public static bool TryHardForefootPoint(
            Point3d chordStart,
            Point3d chordEnd,
            double hardForefootF,
            double forefootOffsetF,
            System.Collections.Generic.ICollection<string>? messages,
            out Point3d forefootPt)
        {
            forefootPt = Point3d.Unset;
            if (hardForefootF <= 0.0)
            {
                return false;
            }

            var requested = hardForefootF;
            var f = hardForefootF;
            if (f > 0.9)
            {
                f = 0.9;
                if (messages is not null)
                {
                    messages.Add($"Hard Forefoot {requested:G} clamped to 0.9 (allowed 0–0.9).");
                }
            }
            forefootPt = chordStart + f * (chordEnd - chordStart);

            var chord = chordStart.DistanceTo(chordEnd);
            var dropMm = chord * forefootOffsetF;
            forefootPt = new Point3d(forefootPt.X, forefootPt.Y, forefootPt.Z - dropMm);

            if (Math.Abs(forefootOffsetF) > 0.05 && messages is not null)
            {
                messages.Add($"Forefoot Offset F {forefootOffsetF:G} is well outside the recommended ±0.01 range — check the pin is not still a legacy FfDiv divisor (e.g. 3).");
            }
            if (messages is not null)
            {
                messages.Add($"Hard Forefoot f={f:G}: Bg·FF at ({forefootPt.X:F1}, {forefootPt.Y:F1}, {forefootPt.Z:F1}) mm; chord={chord:F1} mm, offset={dropMm:F1} mm (dist×{forefootOffsetF:G}).");
            }
            return true;
        }

        /// <summary>
        /// Builds the keel rail as a degree-3 curve through stem chine, bow vector,
        /// rocker control and stern point. When <paramref name="hardForefootF"/> is greater
        /// than <c>0</c>, the hard-forefoot point from <see cref="TryHardForefootPoint"/>
        /// on the bow vector → rocker-control chord is inserted between those two points.
        /// </summary>
        public static Curve BuildKeelCurve(
            Point3d stemChinePt,
            Point3d bowVectorPt,
            Point3d rockerCtrlPt,
            Point3d sternPt,
            double hardForefootF,
            double forefootOffsetF,
            System.Collections.Generic.ICollection<string>? messages,
            out Point3d hardForefootPt)
        {
            hardForefootPt = Point3d.Unset;
            var pts = new Point3d[5];
            if (TryHardForefootPoint(bowVectorPt, rockerCtrlPt, hardForefootF, forefootOffsetF, messages, out var ff))
            {
                hardForefootPt = ff;
                pts[0] = stemChinePt;
                pts[1] = bowVectorPt;
                pts[2] = ff;
                pts[3] = rockerCtrlPt;
                pts[4] = sternPt;
            }
            else
            {
                pts = new Point3d[] { stemChinePt, bowVectorPt, rockerCtrlPt, sternPt };
            }

            var crv = Curve.CreateControlPointCurve(pts, 3);
            if (crv is null || !crv.IsValid)
            {
                throw new InvalidOperationException(
                    $"BuildKeelCurve failed to construct a valid curve through {stemChinePt}, {bowVectorPt}, {rockerCtrlPt}, {sternPt}.");
            }
            return crv;
        }

        /// <summary>
        /// Computes the chine's straight-section control point: shifted in world −X
        /// from <paramref name="chineS4Snapped"/> by <c>|S4.X − S3.X|</c> of the sheer
        /// times <paramref name="chineStraightF"/> (clamped to 0.1–1.25). Y and Z are
        /// preserved.
        /// </summary>
        public static Point3d DeriveStraightChinePoint(
            Point3d sheerS3,
            Point3d sheerS4Snapped,
            Point3d chineS4Snapped,
            double chineStraightF,
            System.Collections.Generic.ICollection<string>? messages = null)
        {
            var requested = chineStraightF;
            var f = chineStraightF;
            if (f < 0.1) f = 0.1;
            if (f > 1.25) f = 1.25;
            if (Math.Abs(f - requested) > 1e-12 && messages is not null)
            {
                messages.Add($"ChnSF {requested:G} clamped to {f:G} (allowed 0.1–1.25).");
            }
            // shift = |Sh.S4.X − Sh.S3.X| × f
            var dihedralChord = Math.Abs(sheerS4Snapped.X - sheerS3.X);
            var dihedralShift = dihedralChord * f;
            var pt = new Point3d(
                chineS4Snapped.X - dihedralShift,
                chineS4Snapped.Y,
                chineS4Snapped.Z);
            if (messages is not null)
            {
                messages.Add(
                    $"Straight chine CP: X = Ch·S4.X − |ΔX|(Sh·S3,Sh·S4)×ChnSF = {chineS4Snapped.X:F1} − {dihedralChord:F1} × {f:G} → ({pt.X:F1}, {pt.Y:F1}, {pt.Z:F1}) mm.");
            }
            return pt;
        }

        /// <summary>
        /// Builds the chine rail as a degree-3 curve through four control points:
        /// stem chine → bow control → <paramref name="straightChinePt"/> → stern.
        /// </summary>
        public static Curve BuildChineCurve(
            Point3d stemChinePt,
            Point3d bowCtrlPt,
            Point3d straightChinePt,
            Point3d sternPt)
        {
            var crv = Curve.CreateControlPointCurve(
                new[] { stemChinePt, bowCtrlPt, straightChinePt, sternPt }, 3);
            if (crv is null || !crv.IsValid)
            {
                throw new InvalidOperationException(
                    $"BuildChineCurve failed to construct a valid degree-3 curve through " +
                    $"{stemChinePt}, {bowCtrlPt}, {straightChinePt}, {sternPt}.");
            }
            return crv;
        }

        /// <summary>
        /// Derives the outer chine from the inner chine rail's four control points: each
        /// Y is scaled by <c>1 + width·|cos(angle)| / maxY</c> and each Z is offset by
        /// <c>zSign · width · |Y| / maxY · sin(angle)</c>.
        /// </summary>
        public static Curve DeriveOuterChineByYzScale(
            Curve innerChine,
            double maxChineWidthMm,
            double chineAngleDeg,
            double maxBeamMm,
            int zSign)
        {
            if (innerChine is null || !innerChine.IsValid)
            {
                throw new ArgumentException("Inner chine curve is invalid.");
            }
            if (maxChineWidthMm <= 0.0)
            {
                return innerChine.DuplicateCurve();
            }

            var nurbs = innerChine.ToNurbsCurve();
            if (nurbs is null || nurbs.Points.Count != 4)
            {
                var ptCount = nurbs?.Points.Count ?? 0;
                throw new InvalidOperationException(
                    $"Outer chine YZ-scale expects a degree-3 rail with exactly 4 control points (got {ptCount}).");
            }

            // When the control polygon lies on Y = 0, use half of the given (or
            // estimated) beam as the reference half-width.
            var maxY = 0.0;
            for (var i = 0; i < 4; i++)
            {
                maxY = Math.Max(maxY, Math.Abs(nurbs.Points[i].Location.Y));
            }
            if (maxY <= 1e-9)
            {
                if (maxBeamMm <= 0.0)
                {
                    maxBeamMm = EstimateMaxBeamFromCurve(innerChine);
                }
                maxY = Math.Max(maxBeamMm * 0.5, 1e-9);
            }

            var theta = Rhino.RhinoMath.ToRadians(chineAngleDeg);
            var cosTheta = Math.Cos(theta);
            var sinTheta = Math.Sin(theta);
            var chineWidth = 1.0 + maxChineWidthMm * Math.Abs(cosTheta) / maxY;
            var sign = zSign < 0 ? -1 : 1;

            var moved = new Point3d[4];
            for (var i = 0; i < 4; i++)
            {
                var p = nurbs.Points[i].Location;
                var y = p.Y * chineWidth;
                var z = maxChineWidthMm * (Math.Abs(p.Y) / maxY);
                moved[i] = new Point3d(p.X, y, p.Z + sign * z * sinTheta);
            }

            var outer = Curve.CreateControlPointCurve(moved, 3);
            if (outer is null || !outer.IsValid)
            {
                throw new InvalidOperationException("DeriveOuterChineByYzScale failed to build a valid outer chine.");
            }
            return outer;
        }

        /// <summary>
        /// Backward-compatible name; uses <see cref="DeriveOuterChineByYzScale"/> with zSign = −1.
        /// </summary>
        public static Curve DeriveOuterChineCurve(
            Curve chineCrv,
            double maxChineWidthMm,
            double chineAngleDeg,
            double maxBeamMm)
            => DeriveOuterChineByYzScale(chineCrv, maxChineWidthMm, chineAngleDeg, maxBeamMm, zSign: -1);

        /// <summary>
        /// Converts a principal dimension to mm when the value looks like metres
        /// (&lt; 100 and &gt; 0); other values are returned unchanged.
        /// </summary>
        public static double PrincipalToMm(double principal)
        {
            if (principal > 0.0 && principal < 100.0)
            {
                return principal * 1000.0;
            }
            return principal;
        }

        /// <summary>
        /// Estimates the full beam from a curve: twice the largest |Y| over 32 samples
        /// (at least 1).
        /// </summary>
        public static double MaxBeamFromCurve(Curve crv) => EstimateMaxBeamFromCurve(crv);

        private static double EstimateMaxBeamFromCurve(Curve crv)
        {
            var samples = 32;
            var maxY = 1.0;
            for (var i = 0; i < samples; i++)
            {
                var u = crv.Domain.ParameterAt((double)i / (samples - 1));
                maxY = Math.Max(maxY, Math.Abs(crv.PointAt(u).Y));
            }
            return maxY * 2.0;
        }

        /// <summary>
        /// Returns <c>(B_max + chine_width) / B_max</c>, or <c>1</c> when
        /// <paramref name="bMaxMm"/> is not positive. A negative
        /// <paramref name="chineWidthMm"/> is treated as <c>0</c>.
        /// </summary>
        public static double BottomBlendMultiplier(double bMaxMm, double chineWidthMm)
        {
            if (bMaxMm <= 1e-6)
            {
                return 1.0;
            }
            if (chineWidthMm < 0.0)
            {
                chineWidthMm = 0.0;
            }
            return (bMaxMm + chineWidthMm) / bMaxMm;
        }

        /// <summary>
        /// Returns a copy of <paramref name="crv"/>, reversed if its endpoints disagree with the
        /// expected bowPt→sternPt orientation.
        /// </summary>
        public static Curve EnsureBowToStern(Curve crv, Point3d bowPt, Point3d sternPt)
        {
            var dup = crv.DuplicateCurve();
            var aheadDist = dup.PointAtStart.DistanceTo(bowPt) + dup.PointAtEnd.DistanceTo(sternPt);
            var reversedDist = dup.PointAtStart.DistanceTo(sternPt) + dup.PointAtEnd.DistanceTo(bowPt);
            if (reversedDist < aheadDist)
            {
                dup.Reverse();
            }
            return dup;
        }

        /// <summary>
        /// Trims <paramref name="crv"/> at its last crossing with the plane
        /// <c>X = cutX</c>, keeping the part after that crossing. Returns a copy of the
        /// curve when there is no crossing or the trim fails.
        /// </summary>
        public static Curve TrimCurveKeepingAft(Curve crv, double cutX, double tolerance)
        {
            if (crv is null || !crv.IsValid)
            {
                return crv;
            }

            var plane = new Plane(new Point3d(cutX, 0.0, 0.0), Vector3d.XAxis);
            var events = Intersection.CurvePlane(crv, plane, tolerance);
            if (events is null || events.Count == 0)
            {
                // No crossing — return an unchanged copy.
                return crv.DuplicateCurve();
            }

            // Use the largest crossing parameter.
            var aftParam = events[0].ParameterA;
            for (var i = 1; i < events.Count; i++)
            {
                if (events[i].ParameterA > aftParam)
                {
                    aftParam = events[i].ParameterA;
                }
            }

            var trimmed = crv.Trim(aftParam, crv.Domain.Max);
            if (trimmed is null || !trimmed.IsValid)
            {
                // Trim produced an invalid result — fall back to unchanged.
                return crv.DuplicateCurve();
            }
            return trimmed;
        }
    }
}
