using System;

namespace RalvoNix.Powering.Foil
{
    /// <summary>
    /// NACA 6-series section family, 63 / 64 / 65, read from tabulated ordinates.
    /// </summary>
    internal static class NacaSixSeries
    {
        public static bool IsSixSeries(NacaFamily family)
        {
            return family == NacaFamily.Series63
                || family == NacaFamily.Series64
                || family == NacaFamily.Series65;
        }

        /// <summary>Usable thickness range of the family's published slice, as a t/c fraction.</summary>
        public static void Range(NacaFamily family, out double min, out double max)
        {
            double[] ts = Thicknesses(family);
            min = ts[0];
            max = ts[ts.Length - 1];
        }

        /// <summary>
        /// Chordwise stations shared by every row of the family.
        /// </summary>
        private static double[] Stations(NacaFamily f)
        {
            switch (f)
            {
                case NacaFamily.Series64: return NacaSixSeriesData.Stations64;
                case NacaFamily.Series63: return NacaSixSeriesData.Stations63;
                default: return NacaSixSeriesData.Stations65;
            }
        }

        private static double[] Thicknesses(NacaFamily f)
        {
            switch (f)
            {
                case NacaFamily.Series64: return NacaSixSeriesData.Thicknesses64;
                case NacaFamily.Series63: return NacaSixSeriesData.Thicknesses63;
                default: return NacaSixSeriesData.Thicknesses65;
            }
        }

        private static double[][] Ordinates(NacaFamily f)
        {
            switch (f)
            {
                case NacaFamily.Series64: return NacaSixSeriesData.Ordinates64;
                case NacaFamily.Series63: return NacaSixSeriesData.Ordinates63;
                default: return NacaSixSeriesData.Ordinates65;
            }
        }

        /// <summary>
        /// Half-thickness from the family's table row for the thickness code, blended
        /// between the two nearest published rows, plus a trailing-edge box that grows
        /// with the trailing-edge width.
        /// </summary>
        public static double HalfThickness(NacaFamily family, double xi, double thickness, double teWidth)
        {
            if (xi <= 0.0) return 0.0;
            if (xi > 1.0) xi = 1.0;
            if (teWidth < 0.0) teWidth = 0.0;
            if (teWidth > 1.0) teWidth = 1.0;

            double[] row = RowFor(family, thickness);

            // Interpolated against sqrt(xi) rather than against xi.
            double body = AlongChord(Stations(family), row, xi);

            // Trailing-edge box, the same saturating extra as the 4-digit code.
            double teHalf = NacaSection.TeHalfThicknessPerT * thickness * teWidth;

            return body + teHalf * xi;
        }

        /// <summary>
        /// Table row for <paramref name="thickness"/>. Above and below the published
        /// band the nearest row is scaled to the thickness.
        /// </summary>
        private static double[] RowFor(NacaFamily family, double thickness)
        {
            double[] ths = Thicknesses(family);
            double[][] ys = Ordinates(family);
            int stations = ys[0].Length;
            if (thickness <= ths[0])
                return Scaled(ys[0], thickness / ths[0]);
            if (thickness >= ths[ths.Length - 1])
                return Scaled(ys[ths.Length - 1], thickness / ths[ths.Length - 1]);

            for (int k = 0; k < ths.Length - 1; k++)
            {
                if (!(thickness > ths[k + 1]))
                {
                    double span = ths[k + 1] - ths[k];
                    double f = span > 1e-12 ? (thickness - ths[k]) / span : 0.0;
                    double[] row = new double[stations];
                    for (int i = 0; i < stations; i++)
                        row[i] = ys[k][i] + (ys[k + 1][i] - ys[k][i]) * f;
                    return row;
                }
            }

            return Scaled(ys[ys.Length - 1], 1.0);
        }

        private static double[] Scaled(double[] row, double factor)
        {
            double[] r = new double[row.Length];
            for (int i = 0; i < row.Length; i++) r[i] = row[i] * factor;
            return r;
        }

        /// <summary>
        /// Cubic-Hermite evaluation along chord of the tabulated half-thickness.
        /// </summary>
        /// <remarks>
        /// The table is parameterised by sqrt(xi), which spreads the stations crowded near
        /// the leading edge, and outside the stations the end values are held.
        /// </remarks>
        private static double AlongChord(double[] xs, double[] ys, double xi)
        {
            int n = xs.Length;
            if (n == 0) return 0.0;
            if (n == 1) return ys[0];

            double u = Math.Sqrt(xi);
            if (u <= Math.Sqrt(xs[0])) return ys[0];
            if (u >= Math.Sqrt(xs[n - 1])) return ys[n - 1];

            int i = 0;
            for (int k = 0; k < n - 1; k++)
            {
                if (u >= Math.Sqrt(xs[k]) && u <= Math.Sqrt(xs[k + 1]))
                {
                    i = k;
                    break;
                }
            }

            double x0 = Math.Sqrt(xs[i]);
            double h = Math.Sqrt(xs[i + 1]) - x0;
            if (h <= 1e-15) return ys[i];

            double m0 = Slope(xs, ys, i);
            double m1 = Slope(xs, ys, i + 1);
            double t = (u - x0) / h;
            double t2 = t * t;
            double t3 = t2 * t;
            return (2.0 * t3 - 3.0 * t2 + 1.0) * ys[i]
                 + (t3 - 2.0 * t2 + t) * h * m0
                 + (-2.0 * t3 + 3.0 * t2) * ys[i + 1]
                 + (t3 - t2) * h * m1;
        }

        /// <summary>
        /// Interior derivative as the harmonic mean of the two secants of the sqrt(xi)
        /// value table. The derivative is zero where the secants disagree in sign, so a
        /// bumpy spacing contributes flat tangents rather than overshooting ones. End
        /// derivatives fall back to the one usable neighbour.
        /// </summary>
        private static double Slope(double[] xs, double[] ys, int i)
        {
            int n = xs.Length;
            double left = i > 0 ? Secant(xs, ys, i - 1) : double.NaN;
            double right = i < n - 1 ? Secant(xs, ys, i) : double.NaN;
            if (double.IsNaN(left)) return right;
            if (double.IsNaN(right)) return left;
            if (left * right <= 0.0) return 0.0;
            return 2.0 * left * right / (left + right);
        }

        private static double Secant(double[] xs, double[] ys, int i)
        {
            double dx = Math.Sqrt(xs[i + 1]) - Math.Sqrt(xs[i]);
            return dx > 1e-15 ? (ys[i + 1] - ys[i]) / dx : 0.0;
        }
    }
}
