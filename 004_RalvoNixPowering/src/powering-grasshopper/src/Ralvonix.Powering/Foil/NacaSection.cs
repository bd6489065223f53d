using System;
using System.Collections.Generic;

namespace RalvoNix.Powering.Foil
{
    public struct Pt2
    {
        public double X;
        public double Y;

        public Pt2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public override string ToString()
        {
            return X.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)
                + ", " + Y.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class SectionSpec
    {
        public NacaFamily Family;
        /// <summary>NACA thickness code as a fraction of chord, e.g. 0.12 for NACA …12.</summary>
        public double Thickness = 0.12;
        /// <summary>NACA camber code as a fraction of chord, e.g. 0.06 for NACA 6….</summary>
        public double Camber;
        /// <summary>Camber position as a fraction of chord.</summary>
        public double CamberPos = 0.4;
        /// <summary>Trailing-edge width, clamped to 0..1.</summary>
        public double TeWidth = 1.0;

        /// <summary>
        /// Modified-family leading-edge radius index. <b>Modified only.</b>
        /// </summary>
        public int LeRadiusIndex = 6;
        /// <summary>
        /// Modified-family maximum-thickness position, in tenths of chord: 3 puts the
        /// point of maximum thickness at 30% chord. <b>Modified only.</b>
        /// </summary>
        public int MaxThickTenths = 3;
        /// <summary>
        /// NACA five-digit series code. <b>Five-digit only.</b>
        /// </summary>
        public int FiveDigitCode = 230;

        public SectionSpec Clone()
        {
            return (SectionSpec)MemberwiseClone();
        }
    }

    /// <summary>
    /// NACA section geometry: thickness distributions, mean lines and outlines.
    /// </summary>
    public static class NacaSection
    {
        private const double A0 = 0.2969;
        private const double A1 = -0.126;
        private const double A2 = -0.3516;
        private const double A3 = 0.2843;
        private const double A4Closed = 0.1036;   // zero-thickness trailing edge
        private const double A4Open = 0.1015;     // finite thickness

        /// <summary>
        /// Trailing-edge half-thickness per unit thickness code at full trailing-edge
        /// width (<see cref="SectionSpec.TeWidth"/> == 1).
        /// </summary>
        public const double TeHalfThicknessPerT = 0.0105;

        public static double[] CosineSpacing(int n)
        {
            if (n < 2) n = 2;
            double[] xi = new double[n + 1];
            for (int i = 0; i <= n; i++)
                xi[i] = 0.5 * (1.0 - Math.Cos(Math.PI * i / n));
            xi[0] = 0.0;
            xi[n] = 1.0;
            return xi;
        }

        /// <summary>
        /// Half-thickness at chordwise fraction xi, dispatched by family.
        /// </summary>
        public static double HalfThickness(double xi, SectionSpec spec)
        {
            if (spec == null) return 0.0;
            if (NacaSixSeries.IsSixSeries(spec.Family))
                return NacaSixSeries.HalfThickness(spec.Family, xi, spec.Thickness, spec.TeWidth);
            if (spec.Family == NacaFamily.FourDigitModified)
                return ModifiedHalfThickness(xi, spec);
            return HalfThickness(xi, spec.Thickness, spec.TeWidth);
        }

        private static double ModifiedHalfThickness(double xi, SectionSpec spec)
        {
            if (xi <= 0.0) return 0.0;
            if (xi > 1.0) xi = 1.0;

            double thickness = spec.Thickness;
            double xt = Math.Max(0.1, Math.Min(0.9, spec.MaxThickTenths / 10.0));
            double a0 = NacaTables.ModifiedA0(spec.LeRadiusIndex);
            double d1 = NacaTables.D1(spec.MaxThickTenths);
            double a1, a2;
            NacaTables.ModifiedAft(xt, d1, out a1, out a2);

            double half;
            if (xi <= xt)
            {
                double a3, a4, a5;
                NacaTables.ModifiedForward(xt, a0, a1, a2, out a3, out a4, out a5);
                half = 5.0 * thickness * (a0 * Math.Sqrt(xi) + a3 * xi + a4 * xi * xi + a5 * xi * xi * xi);
            }
            else
            {
                double s = 1.0 - xi;
                half = 5.0 * thickness * (0.002 + d1 * s + a1 * s * s + a2 * s * s * s);
            }

            double te = Math.Max(0.0, Math.Min(1.0, spec.TeWidth));
            double teHalf = 0.01 * thickness;
            return half - teHalf * (1.0 - te) * xi;
        }

        /// <summary>
        /// Half-thickness at chordwise fraction xi for a given thickness code and TE width.
        /// </summary>
        public static double HalfThickness(double xi, double thickness, double teWidth)
        {
            if (xi <= 0.0) return 0.0;
            if (xi > 1.0) xi = 1.0;
            if (teWidth < 0.0) teWidth = 0.0;
            if (teWidth > 1.0) teWidth = 1.0;

            double a4 = A4Closed - (A4Closed - A4Open) * teWidth;   // ends open as TeWidth -> 1
            return 5.0 * thickness * (A0 * Math.Sqrt(xi)
                                      + A1 * xi
                                      + A2 * xi * xi
                                      + A3 * xi * xi * xi
                                      - a4 * xi * xi * xi * xi);
        }

        /// <summary>
        /// Leading-edge radius as a fraction of chord: r_LE = 1.1019 * t^2.
        /// </summary>
        public static double LeadingEdgeRadius(double thickness)
        {
            return 1.1019 * thickness * thickness;
        }

        /// <summary>
        /// Camber line and slope, dispatched by series. Families without a mean line here
        /// are symmetric.
        /// </summary>
        public static void MeanLine(double xi, SectionSpec spec, out double yc, out double slope)
        {
            yc = 0.0;
            slope = 0.0;
            if (spec == null) return;

            switch (spec.Family)
            {
                case NacaFamily.FourDigitCambered:
                    FourDigitMeanLine(xi, spec.Camber, spec.CamberPos, out yc, out slope);
                    return;
                case NacaFamily.FiveDigit:
                    FiveDigitMeanLine(xi, spec.Camber, spec.CamberPos, out yc, out slope);
                    return;
                case NacaFamily.Series63:
                case NacaFamily.Series64:
                case NacaFamily.Series65:
                    // The 6-series uses the four-digit mean line; only the thickness
                    // distribution differs.
                    FourDigitMeanLine(xi, spec.Camber, spec.CamberPos, out yc, out slope);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// NACA five-digit mean line, its table row chosen by the camber position.
        /// </summary>
        private static void FiveDigitMeanLine(double xi, double m, double camberPos, out double yc, out double slope)
        {
            yc = 0.0;
            slope = 0.0;
            if (Math.Abs(m) < 1e-12) return;

            int row = NacaTables.FiveDigitRow(camberPos);
            double r = NacaTables.FiveDigitR[row];
            double k1 = NacaTables.FiveDigitK1[row];
            double peak = NacaTables.FiveDigitPeak(r, k1);
            if (Math.Abs(peak) < 1e-12) return;

            double scale = m / peak;
            double loadBelow = k1 * (xi * xi * xi - 3.0 * r * xi * xi + r * r * (3.0 - r) * xi);
            double slopeBelow = k1 * (3.0 * xi * xi - 6.0 * r * xi + r * r * (3.0 - r));
            double loadAbove = k1 * r * r * r;
            if (xi < r)
            {
                yc = loadBelow / 6.0;
                slope = slopeBelow / 6.0;
            }
            else
            {
                yc = loadAbove / 6.0 * (1.0 - xi);
                slope = -loadAbove / 6.0;
            }

            yc *= scale;
            slope *= scale;
        }

        /// <summary>
        /// Five-digit series code of the table row selected by the camber position.
        /// </summary>
        public static int FiveDigitSeriesFor(double camberPos)
        {
            return NacaTables.FiveDigitSeries[NacaTables.FiveDigitRow(camberPos)];
        }

        private static void FourDigitMeanLine(double xi, double m, double p, out double yc, out double slope)
        {
            yc = 0.0;
            slope = 0.0;
            if (Math.Abs(m) < 1e-12 || p <= 1e-9 || p >= 1.0 - 1e-9) return;

            if (xi < p)
            {
                yc = (m / (p * p)) * (2.0 * p * xi - xi * xi);
                slope = (2.0 * m / (p * p)) * (p - xi);
            }
            else
            {
                double denom = (1.0 - p);
                yc = (m / (denom * denom)) * (1.0 - 2.0 * p + 2.0 * p * xi - xi * xi);
                slope = (2.0 * m / (denom * denom)) * (p - xi);
            }
        }

        /// <summary>Upper surface point: xu = xi - yt sin(th), yu = yc + yt cos(th).</summary>
        public static Pt2 Upper(double xi, SectionSpec spec)
        {
            double yc, slope;
            MeanLine(xi, spec, out yc, out slope);
            double half = HalfThickness(xi, spec);
            double theta = Math.Atan(slope);
            return new Pt2(xi - half * Math.Sin(theta), yc + half * Math.Cos(theta));
        }

        /// <summary>Lower surface point.</summary>
        public static Pt2 Lower(double xi, SectionSpec spec)
        {
            double yc, slope;
            MeanLine(xi, spec, out yc, out slope);
            double half = HalfThickness(xi, spec);
            double theta = Math.Atan(slope);
            return new Pt2(xi + half * Math.Sin(theta), yc - half * Math.Cos(theta));
        }

        /// <summary>
        /// Full section outline: upper surface from TE to LE, the leading-edge point, then
        /// lower surface LE to TE.
        /// </summary>
        public static List<Pt2> Outline(SectionSpec spec, int density)
        {
            List<Pt2> pts = new List<Pt2>();
            if (spec == null) return pts;

            double[] xi = CosineSpacing(Math.Max(2, density));

            for (int i = xi.Length - 1; i >= 1; i--)
                pts.Add(Upper(xi[i], spec));

            double yc, slope;
            MeanLine(0.0, spec, out yc, out slope);
            pts.Add(new Pt2(0.0, yc));

            for (int i = 1; i < xi.Length; i++)
                pts.Add(Lower(xi[i], spec));

            return pts;
        }

        /// <summary>
        /// True for every defined family.
        /// </summary>
        public static bool IsImplemented(NacaFamily family)
        {
            return Enum.IsDefined(typeof(NacaFamily), family);
        }

        /// <summary>Display name of a family, e.g. "NACA 4-digit cambered".</summary>
        public static string NameOf(NacaFamily family)
        {
            switch (family)
            {
                case NacaFamily.FourDigitSymmetric: return "NACA 4-digit symmetric";
                case NacaFamily.FourDigitCambered:  return "NACA 4-digit cambered";
                case NacaFamily.FourDigitModified:  return "NACA 4-digit modified";
                case NacaFamily.FiveDigit:          return "NACA 5-digit";
                case NacaFamily.Series63:           return "NACA 63-series";
                case NacaFamily.Series64:           return "NACA 64-series";
                case NacaFamily.Series65:           return "NACA 65-series";
                default:                            return "NACA " + ((int)family);
            }
        }
    }
}
