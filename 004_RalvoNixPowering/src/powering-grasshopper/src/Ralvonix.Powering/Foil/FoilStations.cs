using System;
using System.Linq;
using Rhino.Geometry;

namespace RalvoNix.Powering.Foil
{
    /// <summary>
    /// Picks the rib stations along the two blend curves.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Stations are either spaced at equal arc length along each curve, or, with <see
    /// cref="StationSpacing.Curvature"/>, crowded where either blend curve bends sharply
    /// and spread where it is straight. The curvature of both curves feeds one
    /// <i>shared</i> span fraction, so the two ends of each rib sit at the same place
    /// along the span.
    /// </para>
    /// </remarks>
    internal static class FoilStations
    {
        private const int Samples = 400;

        /// <summary>
        /// Computes leading- and trailing-edge parameters and the span fraction of each
        /// station. Returns false if either curve has no usable parameterisation.
        /// </summary>
        public static bool Build(Curve le, Curve te, int stations, StationSpacing spacing,
            double strength, out double[] leT, out double[] teT, out double[] spanFraction)
        {
            leT = null;
            teT = null;
            spanFraction = null;
            if (le == null || te == null || stations < 2) return false;

            double[] fraction = spacing == StationSpacing.Curvature
                ? CurvatureFractions(le, te, stations, strength)
                : UniformFractions(stations);
            if (fraction == null) return false;

            spanFraction = fraction;
            leT = new double[stations];
            teT = new double[stations];
            for (int i = 0; i < stations; i++)
            {
                if (!TryParamAtFraction(le, fraction[i], out leT[i])) return false;
                if (!TryParamAtFraction(te, fraction[i], out teT[i])) return false;
            }
            return true;
        }

        /// <summary>Equal arc length.</summary>
        private static double[] UniformFractions(int stations)
        {
            double[] f = new double[stations];
            for (int i = 0; i < stations; i++) f[i] = i / (double)(stations - 1);
            return f;
        }

        /// <summary>
        /// Stations placed where <c>weight(s) = 1 + strength * sqrt(k(s) / k_max)</c> is
        /// uniformly spaced, so the local density rises where the curve bends. Sampled at
        /// <see cref="Samples"/> points and inverted by cumulative trapezoids.
        /// </summary>
        private static double[] CurvatureFractions(Curve le, Curve te, int stations, double strength)
        {
            if (strength <= 0.0) return UniformFractions(stations);

            double[] density = new double[Samples + 1];
            double maxCurvature = 0.0;
            for (int s = 0; s <= Samples; s++)
            {
                double fraction = s / (double)Samples;
                double kLe = CurvatureAtFraction(le, fraction);
                double kTe = CurvatureAtFraction(te, fraction);
                double k = Math.Max(kLe, kTe);
                density[s] = k;
                if (k > maxCurvature) maxCurvature = k;
            }
            if (maxCurvature <= 1e-12) return UniformFractions(stations);

            for (int s = 0; s <= Samples; s++)
                density[s] = 1.0 + strength * Math.Sqrt(density[s] / maxCurvature);

            // Cumulative arc-position along the span, in units of the span.
            double[] cum = new double[Samples + 1];
            cum[0] = 0.0;
            for (int s = 1; s <= Samples; s++)
                cum[s] = cum[s - 1] + 0.5 * (density[s] + density[s - 1]) / Samples;
            double total = cum[Samples];
            if (total <= 1e-12) return UniformFractions(stations);

            double[] f = new double[stations];
            f[0] = 0.0;
            f[stations - 1] = 1.0;
            int j = 0;
            for (int k = 1; k < stations - 1; k++)
            {
                double target = total * k / (stations - 1);
                while (j < Samples && cum[j + 1] < target) j++;
                double span = cum[j + 1] - cum[j];
                double part = span > 1e-15 ? (target - cum[j]) / span : 0.0;
                f[k] = (j + part) / Samples;
            }
            return f;
        }

        /// <summary>
        /// Curvature of <paramref name="c"/> at the parameter sitting at
        /// <paramref name="fraction"/> of its arc length. A curve whose curvature cannot
        /// be evaluated reads as zero so it never attracts ribs.
        /// </summary>
        private static double CurvatureAtFraction(Curve c, double fraction)
        {
            double t;
            if (!TryParamAtFraction(c, fraction, out t)) return 0.0;
            Vector3d k = c.CurvatureAt(t);
            return k.IsValid ? k.Length : 0.0;
        }

        private static bool TryParamAtFraction(Curve c, double fraction, out double t)
        {
            t = c.Domain.T0;
            if (fraction <= 0.0) { t = c.Domain.T0; return true; }
            if (fraction >= 1.0) { t = c.Domain.T1; return true; }
            return c.NormalizedLengthParameter(fraction, out t);
        }
    }
}
