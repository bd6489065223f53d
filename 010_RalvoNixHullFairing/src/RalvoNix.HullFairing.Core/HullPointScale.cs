/*
 * Rescales a HullControlPoints object in place so its points span the given LOA, BOA and Depth,
 * each converted with HullCurveBuilder.PrincipalToMm. It measures the X span, the largest |Y| and
 * the Z span over the points that pass IsPresent, then multiplies each axis by its own factor
 * about the world origin, so the bounding box moves as well as resizes. When all three factors are
 * within 1e-6 of one, nothing changes and null is returned; otherwise the caller gets a note
 * string.
 */
using System;
using System.Globalization;
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Scales picked point coordinates so their extents match principal LOA / BOA / Depth.
    /// </summary>
    public static class HullPointScale
    {
        /// <summary>
        /// Factors this close to 1 count as no change, so rounding-level differences do not rewrite
        /// the points.
        /// </summary>
        private const double UnityTolerance = 1e-6;
        /// <summary>
        /// A measured extent at or below this counts as zero, because it would become the divisor
        /// for a factor.
        /// </summary>
        private const double ExtentTolerance = 1e-9;

        /// <summary>
        /// Rescales present AD canonical points so control-point extents match LOA (X span),
        /// BOA / 2 (largest |Y|) and Depth (Z span).
        /// Returns a short note when scaling was applied; null when unnecessary.
        /// </summary>
        public static string RescaleToPrincipals(
            HullControlPoints cp,
            double loa,
            double boa,
            double depth)
        {
            if (cp == null)
            {
                throw new ArgumentNullException(nameof(cp));
            }

            var loaMm = HullCurveBuilder.PrincipalToMm(loa);
            var boaMm = HullCurveBuilder.PrincipalToMm(boa);
            var depthMm = HullCurveBuilder.PrincipalToMm(depth);
            // A non-positive principal would give a zero or negative factor, collapsing or
            // mirroring the points, so it is rejected before anything is measured.
            if (loaMm <= 0 || boaMm <= 0 || depthMm <= 0)
            {
                throw new ArgumentException(
                    "LOA, BOA and Depth must all be positive to rescale hull points.");
            }

            if (!TryMeasureExtents(
                    cp,
                    out var xMin,
                    out var xMax,
                    out var maxAbsY,
                    out var zMin,
                    out var zMax))
            {
                throw new ArgumentException(
                    "Cannot rescale hull points: no valid non-dummy control points found.");
            }

            var xSpan = xMax - xMin;
            var ySpan = maxAbsY;
            var zSpan = zMax - zMin;
            // If every present Z is equal, zSpan is 0 and the factor would be infinite. A single
            // present point fails on all three axes.
            if (xSpan <= ExtentTolerance || ySpan <= ExtentTolerance || zSpan <= ExtentTolerance)
            {
                throw new ArgumentException(
                    "Cannot rescale hull points: control-point bbox has zero extent on one or more axes.");
            }

            // Example: X from 100 to 600 (span 500) with loaMm 1000 gives sx = 2, so X becomes
            // 200..1200. A largest |Y| of 250 with boaMm 1000 gives sy = 500 / 250 = 2. Y is
            // matched to half of BOA because it is measured from the X-Z plane, not as a
            // min-to-max span.
            var sx = loaMm / xSpan;
            var sy = (boaMm * 0.5) / ySpan;
            var sz = depthMm / zSpan;
            if (Math.Abs(sx - 1.0) <= UnityTolerance
                && Math.Abs(sy - 1.0) <= UnityTolerance
                && Math.Abs(sz - 1.0) <= UnityTolerance)
            {
                return null;
            }

            // Required points go through ScalePoint, which skips only invalid points. Optional
            // points go through ScaleOptional, which first checks IsPresent; BasePt gets the same
            // check inline.
            cp.StemSheerB = ScalePoint(cp.StemSheerB, sx, sy, sz);
            cp.StemSheerE = ScalePoint(cp.StemSheerE, sx, sy, sz);
            cp.SheerAftE = ScalePoint(cp.SheerAftE, sx, sy, sz);
            cp.SheerAftB = ScalePoint(cp.SheerAftB, sx, sy, sz);
            cp.ChineE = ScalePoint(cp.ChineE, sx, sy, sz);
            cp.ChineSternB = ScalePoint(cp.ChineSternB, sx, sy, sz);
            cp.BilgeSternB = ScalePoint(cp.BilgeSternB, sx, sy, sz);
            cp.BilgeSternE = ScalePoint(cp.BilgeSternE, sx, sy, sz);
            cp.BowAngleA = ScalePoint(cp.BowAngleA, sx, sy, sz);
            cp.BilgeBowB = ScaleOptional(cp.BilgeBowB, sx, sy, sz);
            cp.BilgeBowE = ScaleOptional(cp.BilgeBowE, sx, sy, sz);
            cp.ChineSternE = ScaleOptional(cp.ChineSternE, sx, sy, sz);
            if (HullControlPoints.IsPresent(cp.BasePt))
            {
                cp.BasePt = ScalePoint(cp.BasePt, sx, sy, sz);
            }

            // Invariant culture keeps the decimal separator a period in the note, whatever the
            // machine's locale.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Rescaled points to LOA/BOA/D (sx={0:G}, sy={1:G}, sz={2:G}).",
                sx,
                sy,
                sz);
        }

        /// <summary>
        /// The minima start at double.MaxValue and the maxima at double.MinValue, so the first
        /// present point sets them. maxAbsY can start at 0 because absolute values are never
        /// negative. When no point is present the result is false and the bounds keep their
        /// starting values, which must not be used.
        /// </summary>
        private static bool TryMeasureExtents(
            HullControlPoints cp,
            out double xMin,
            out double xMax,
            out double maxAbsY,
            out double zMin,
            out double zMax)
        {
            var any = false;
            xMin = double.MaxValue;
            xMax = double.MinValue;
            maxAbsY = 0.0;
            zMin = double.MaxValue;
            zMax = double.MinValue;

            // A bool |= always evaluates its right side, so every point is folded in even after
            // one has set any to true.
            any |= IncludePoint(cp.StemSheerB, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.StemSheerE, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.SheerAftE, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.SheerAftB, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.ChineE, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.ChineSternB, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.BilgeSternB, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.BilgeSternE, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.BowAngleA, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.BilgeBowB, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.BilgeBowE, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.ChineSternE, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);
            any |= IncludePoint(cp.BasePt, ref xMin, ref xMax, ref maxAbsY, ref zMin, ref zMax);

            return any;
        }

        private static bool IncludePoint(
            Point3d pt,
            ref double xMin,
            ref double xMax,
            ref double maxAbsY,
            ref double zMin,
            ref double zMax)
        {
            // Points that fail IsPresent are left out of the bounds, so they neither stretch nor
            // shrink the measured spans.
            if (!HullControlPoints.IsPresent(pt))
            {
                return false;
            }

            xMin = Math.Min(xMin, pt.X);
            xMax = Math.Max(xMax, pt.X);
            maxAbsY = Math.Max(maxAbsY, Math.Abs(pt.Y));
            zMin = Math.Min(zMin, pt.Z);
            zMax = Math.Max(zMax, pt.Z);
            return true;
        }

        private static Point3d ScalePoint(Point3d pt, double sx, double sy, double sz)
        {
            // Invalid points, such as Point3d.Unset, are returned untouched instead of being
            // multiplied.
            if (!pt.IsValid)
            {
                return pt;
            }

            return new Point3d(pt.X * sx, pt.Y * sy, pt.Z * sz);
        }

        private static Point3d ScaleOptional(Point3d pt, double sx, double sy, double sz)
        {
            if (!HullControlPoints.IsPresent(pt))
            {
                return pt;
            }

            return ScalePoint(pt, sx, sy, sz);
        }
    }
}
