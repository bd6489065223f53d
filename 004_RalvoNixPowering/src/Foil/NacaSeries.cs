namespace RalvoNix.Powering.Foil;

/// <summary>
/// Design laws for the NACA sections: the 4-digit thickness constants, the modified-thickness
/// solves and the 5-digit camber table.
/// </summary>
internal static class NacaTables
{
    // ------------------------------------------------------------ 4-digit thickness law: y/c = D1.t
    private static readonly double[] D1ByTenths = { 0.200, 0.200, 0.200, 0.234, 0.315, 0.465, 0.700 };

    public static double D1(int maxThickTenths)
    {
        int t = Math.Max(2, Math.Min(6, maxThickTenths));
        return D1ByTenths[t];
    }

    /// <summary>
    /// Solve D2 and D3 of the aft part of the modified-thickness equation behind the point of
    /// maximum thickness M, given D1.
    /// </summary>
    public static void ModifiedAft(double m, double d1, out double d2, out double d3)
    {
        double a = 1.0 - m;
        if (a <= 1e-9)
        {
            // Maximum thickness at the trailing edge: there is no aft part to solve.
            d2 = 0;
            d3 = 0;
            return;
        }

        d3 = (d1 * a - 0.196) / (a * a * a);
        d2 = (-d1 - 3.0 * d3 * a * a) / (2.0 * a);
    }

    /// <summary>
    /// Solve A1, A2, A3 of the forward part of the modified-thickness equation ahead of the point
    /// of maximum thickness M, so that it meets the aft part there.
    /// </summary>
    public static void ModifiedForward(double m, double a0, double d2, double d3, out double a1, out double a2, out double a3)
    {
        a1 = 0; a2 = 0; a3 = 0;
        if (m <= 1e-9) return;

        double a = 1.0 - m;
        double s = Math.Sqrt(m);
        double e = 0.1 - a0 * s;
        double b = -0.5 * a0 / s;
        double c = 2.0 * d2 + 6.0 * d3 * a + 0.25 * a0 / (m * s);
        double f = e - m * b;
        a3 = (f + m * m * c * 0.5) / (m * m * m);
        a2 = (c - 6.0 * a3 * m) * 0.5;
        a1 = b - 2.0 * a2 * m - 3.0 * a3 * m * m;
    }

    /// <summary>A_0 per leading-edge radius index, linear in the index and clamped to 0..9:
    /// 0 is sharp, 6 is the parabola the 4-digit sections use.</summary>
    public static double ModifiedA0(int leRadiusIndex)
    {
        int i = Math.Max(0, Math.Min(9, leRadiusIndex));
        return 0.2969 * (i / 6.0);
    }

    // ------------------------------------------------------------ 5-digit camber table
    // Camber position P, the constant R, the gain K1 and the series number of each row.
    public static readonly double[] FiveDigitPos = { 0.05, 0.10, 0.15, 0.20, 0.25 };
    public static readonly double[] FiveDigitR = { 0.058, 0.126, 0.2025, 0.29, 0.391 };
    public static readonly double[] FiveDigitK1 = { 361.4, 51.64, 15.957, 6.643, 3.23 };
    public static readonly int[] FiveDigitSeries = { 210, 220, 230, 240, 250 };

    public static int FiveDigitRow(double camberPos)
    {
        int best = 2;
        double gap = double.MaxValue;
        for (int i = 0; i < FiveDigitPos.Length; i++)
        {
            double d = Math.Abs(FiveDigitPos[i] - camberPos);
            if (d < gap) { gap = d; best = i; }
        }
        return best;
    }

    /// <summary>The x/c at which the 5-digit camber line peaks, for the constant R.</summary>
    public static double FiveDigitPeakX(double r)
    {
        return r - Math.Pow(r, 1.5) / Math.Sqrt(3.0);
    }

    /// <summary>
    /// The height of the 5-digit camber line at its peak, from
    ///   y/c = (k1 / 6) (x^3 - 3 R x^2 + R^2 (3 - R) x)
    /// evaluated at the peak position.
    /// </summary>
    public static double FiveDigitPeak(double r, double k1)
    {
        double xm = FiveDigitPeakX(r);
        double x3 = xm * xm * xm - 3.0 * r * xm * xm + r * r * (3.0 - r) * xm;
        return k1 / 6.0 * x3;
    }
}
