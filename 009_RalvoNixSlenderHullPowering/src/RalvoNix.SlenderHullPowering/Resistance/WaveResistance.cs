/*
 * Estimates wave-making resistance by summing a wave spectrum over direction angles and a
 * wave-number parameter, with the station derivative of sectional area as source strength.
 * Sectional areas come from the grid when supplied, otherwise from the half-breadths. An
 * exponential draft factor damps each spectral amplitude. MichellCatamaran doubles the demihull
 * value and, when interference is on with positive spacing, adds twice a cross term that weights
 * the same spectrum by the cosine of a spacing phase.
 */
using System;
using System.Linq;

namespace RalvoNix.SlenderHullPowering;

public static class WaveResistance
{
    public static double MichellDemihull(OffsetGrid grid, double speed, FluidProperties fluid, PoweringSettings settings)
    {
        // Returns 0 for non-positive speed, a null grid, or a grid with neither sectional areas
        // nor half-breadths.
        if (speed <= 0 || grid == null || (grid.SectionalAreas == null && grid.HalfBreadths == null)) return 0;

        double L = grid.Stations.Last() - grid.Stations.First();
        // This is the Froude number speed/sqrt(gL). For example, 5 / sqrt(9.81 · 10) ≈ 0.505.
        double omega = speed / Math.Sqrt(fluid.G * L);
        var dSdx = ComputeSectionalAreaDerivative(grid);
        var xS = grid.Stations;
        // NumWaveAngles sets both loop counts, so the work grows as its square times the station
        // count.
        int M = settings.NumWaveAngles, N = settings.NumWaveAngles;
        double sum = 0;

        for (int n = 0; n < M; n++)
        {
            // Uses the midpoint rule over (0, π), so theta never equals 0 or π.
            double theta = Math.PI * (n + 0.5) / M;
            double cosT = Math.Cos(theta);
            double sinT = Math.Sin(theta);

            for (int k = 0; k < N; k++)
            {
                // Since k < N, u stays below 1 and φ is finite. For example, N = 4 gives u from
                // 0.125 to 0.875, and the largest φ is about 2.07.
                double u = (k + 0.5) / N;
                if (u >= 1) continue;
                double φ = 1.0 / Math.Sqrt(1.0 - u * u);
                double kk = u / (omega * omega);
                double Cr = 0.0, Si = 0;
                for (int i = 0; i < xS.Length; i++)
                {
                    double phase = kk * xS[i] * cosT;
                    Cr += dSdx[i] * Math.Cos(phase);
                    Si += dSdx[i] * Math.Sin(phase);
                }

                // Every station is weighted by the mean station spacing rather than by its own
                // spacing.
                double dxAvg = (xS[xS.Length - 1] - xS[0]) / Math.Max(1, xS.Length - 1);
                Cr *= dxAvg;
                Si *= dxAvg;

                // Passes kk and the Froude number into the parameters named omega and fn.
                double depthCorrection = DepthCorrectionFactor(grid, kk, sinT, omega);
                Cr *= depthCorrection;
                Si *= depthCorrection;

                double S2 = Cr * Cr + Si * Si;
                sum += φ * S2 * (Math.PI / N);
            }
        }

        sum *= 4.0 * fluid.Rho * fluid.G * fluid.G / Math.PI;
        sum /= M; // average over wave directions
        // Negative sums are clamped to zero.
        return Math.Max(0, sum);
    }

    public static double MichellCatamaran(OffsetGrid grid, double speed, double hullSpacing, FluidProperties fluid, PoweringSettings settings)
    {
        double wSdemi = MichellDemihull(grid, speed, fluid, settings);
        if (!settings.CatamaranInterference || hullSpacing <= 0)
            return 2.0 * wSdemi;
        double cross = InterferenceCrossTerm(grid, speed, hullSpacing, fluid, settings);
        return 2.0 * wSdemi + 2.0 * cross;
    }

    private static double InterferenceCrossTerm(OffsetGrid grid, double speed, double spacing, FluidProperties fluid, PoweringSettings settings)
    {
        double L = grid.Stations.Last() - grid.Stations.First();
        double omega = speed / Math.Sqrt(fluid.G * L);
        var dSdx = ComputeSectionalAreaDerivative(grid);
        var xS = grid.Stations;
        int M = settings.NumWaveAngles, N = settings.NumWaveAngles;
        double sum = 0;

        for (int n = 0; n < M; n++)
        {
            double theta = Math.PI * (n + 0.5) / M;
            double cosT = Math.Cos(theta), sinT = Math.Sin(theta);
            for (int k = 0; k < N; k++)
            {
                double u = (k + 0.5) / N;
                if (u >= 1) continue;
                double φ = 1.0 / Math.Sqrt(1.0 - u * u);
                double kk = u / (omega * omega);
                // Cr holds only kk here and is used solely in the spacing phase kk · spacing ·
                // sinθ.
                double Cr = kk, cosTot = 0, sinTot = 0;
                for (int i = 0; i < xS.Length; i++)
                {
                    double phase = kk * xS[i] * cosT;
                    cosTot += dSdx[i] * Math.Cos(phase);
                    sinTot += dSdx[i] * Math.Sin(phase);
                }
                double dxAvg = (xS[xS.Length - 1] - xS[0]) / Math.Max(1, xS.Length - 1);
                cosTot *= dxAvg; sinTot *= dxAvg;
                double depthCorrection = DepthCorrectionFactor(grid, kk, sinT, omega);
                cosTot *= depthCorrection; sinTot *= depthCorrection;

                double S2 = cosTot * cosTot + sinTot * sinTot;
                double interference = Cr * spacing * sinT;
                // The cosine can be negative, so this unclamped term can lower the catamaran total
                // below twice the demihull value.
                sum += φ * S2 * Math.Cos(interference) * (Math.PI / N);
            }
        }
        sum *= 4.0 * fluid.Rho * fluid.G * fluid.G / Math.PI;
        sum /= M;
        return sum;
    }

    /// <summary>
    /// Returns exp(-0.5 · k · T · sinθ / (Fn² + 1e-9)), or 1 with fewer than two waterlines or a
    /// non-positive draft. For example, k = 2, T = 0.5, sinθ = 1 and Fn = 0.5 give exp(-2) ≈ 0.135.
    /// </summary>
    private static double DepthCorrectionFactor(OffsetGrid grid, double omega, double sinT, double fn)
    {
        if (grid.Waterlines.Length < 2) return 1.0;
        double draft = -grid.Waterlines.Min();
        if (draft <= 0) return 1.0;
        double exposure = draft * sinT / (fn * fn + 1e-9);
        double factor = Math.Exp(-omega * exposure * 0.5);
        return factor;
    }

    /// <summary>
    /// Uses central differences inside and one-sided differences at the ends, so at least two
    /// stations are needed. For example, S {0, 2, 2} at x {0, 1, 2} gives {2, 1, 0}.
    /// </summary>
    private static double[] ComputeSectionalAreaDerivative(OffsetGrid grid)
    {
        int n = grid.Stations.Length;
        var d = new double[n];
        var S = grid.SectionalAreas ?? ComputeSectionalAreas(grid);
        for (int i = 1; i < n - 1; i++)
            d[i] = (S[i + 1] - S[i - 1]) / (grid.Stations[i + 1] - grid.Stations[i - 1]);
        d[0] = (S[1] - S[0]) / (grid.Stations[1] - grid.Stations[0]);
        d[n - 1] = (S[n - 1] - S[n - 2]) / (grid.Stations[n - 1] - grid.Stations[n - 2]);
        return d;
    }

    /// <summary>
    /// Integrates half-breadth over z per station by the trapezoid rule and doubles it. For
    /// example, half-breadths {0, 1} at z {-1, 0} give 1.
    /// </summary>
    private static double[] ComputeSectionalAreas(OffsetGrid grid)
    {
        int nx = grid.Stations.Length, nz = grid.Waterlines.Length;
        var S = new double[nx];
        for (int i = 0; i < nx; i++)
        {
            double integral = 0;
            for (int k = 1; k < nz; k++)
            {
                double dz = grid.Waterlines[k] - grid.Waterlines[k - 1];
                integral += 0.5 * (grid.HalfBreadths[i, k] + grid.HalfBreadths[i, k - 1]) * dz;
            }
            S[i] = 2.0 * integral;
        }
        return S;
    }
}
