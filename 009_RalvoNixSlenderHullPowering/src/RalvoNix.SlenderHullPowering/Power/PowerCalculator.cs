/*
 * For each requested speed in knots, this computes total resistance and then effective and brake
 * power; a second method turns those results into power-versus-speed curves in kilowatts. Friction
 * and transom forces are worked out per hull and multiplied by the hull count, while the wave term
 * is added once. The hydrostatics object is shared: each out-of-range Froude number adds a warning
 * to its list. When there is a transom, its grid is replaced per speed by a copy extended with a
 * wake hollow before the wave calculation.
 */
using System;
using System.Collections.Generic;

namespace RalvoNix.SlenderHullPowering;

public sealed class SpeedResult
{
    public double SpeedMs { get; set; }
    public double SpeedKn { get; set; }
    public double Fn { get; set; }
    public double Rf { get; set; }
    public double Rw { get; set; }
    public double RTransom { get; set; }
    public double Rt { get; set; }
    public double Pe { get; set; }
    public double Pb { get; set; }
}

public static class PowerCalculator
{
    public const double KnotsToMs = 0.514444;

    public static List<SpeedResult> ComputeSpeedCurve(
        HydrostaticsResult hydro,
        IEnumerable<double> speedsKn,
        FluidProperties fluid,
        PoweringSettings settings)
    {
        var results = new List<SpeedResult>();
        // With no grid the result is an empty list, and no warnings are added.
        if (hydro.Grid == null) return results;

        foreach (double knots in speedsKn)
        {
            double vs = knots * KnotsToMs;
            // Fn = V/√(gL). For example, 20 kn gives 10.289 m/s; with g = 9.81 and L = 10 m, Fn ≈
            // 10.289/9.905 ≈ 1.039, which triggers the > 1.0 warning.
            double fn = vs / Math.Sqrt(fluid.G * hydro.Lwl);
            if (fn < 0.5) hydro.Warnings.Add($"Fn={fn:F3} < 0.5: form factor extrapolated (speed {knots:F1} kn).");
            if (fn > 1.0) hydro.Warnings.Add($"Fn={fn:F3} > 1.0: outside paper validation range (speed {knots:F1} kn).");

            var grid = hydro.Grid;
            if (hydro.Transom.HasTransom)
                grid = TransomResistance.AppendWakeHollow(hydro.Grid, hydro.Transom, vs, settings);

            double rfPerHull = FrictionResistance.DemihullFrictional(vs, hydro.WettedSurfaceMinusTransom, hydro.Lwl, fn, fluid, settings);
            // The wave term is used as returned and is not scaled by HullCount, unlike the
            // per-hull friction and transom terms.
            double rw = settings.HullCount >= 2
                ? WaveResistance.MichellCatamaran(grid, vs, settings.HullSpacing, fluid, settings)
                : WaveResistance.MichellDemihull(grid, vs, fluid, settings);

            double rTPerHull = TransomResistance.TransomResistanceForce(hydro.Transom, vs, hydro.WettedSurface, hydro.Lwl, fluid, settings);

            double rt = settings.HullCount * rfPerHull + rw + settings.HullCount * rTPerHull;

            double pe = rt * vs;
            // Pb = Pe/ηD·(1+margin), where the 1e-9 floor stops a zero ηD from dividing by zero.
            // For example, Pe = 100 kW, ηD = 0.6 and a margin of 0.15 give about 191.7 kW.
            double pb = pe / Math.Max(settings.EtaD, 1e-9) * (1.0 + settings.SeaMargin);
            results.Add(new SpeedResult
            {
                SpeedKn = knots,
                SpeedMs = vs,
                Fn = fn,
                Rf = settings.HullCount * rfPerHull,
                Rw = rw,
                RTransom = settings.HullCount * rTPerHull,
                Rt = rt,
                Pe = pe,
                Pb = pb
            });
        }

        return results;
    }

    public static (List<(double V, double P)> Pe, List<(double V, double P)> Pb) BuildDiagramCurves(IEnumerable<SpeedResult> results)
    {
        var pe = new List<(double V, double P)>();
        var pb = new List<(double V, double P)>();
        foreach (var r in results)
        {
            // Power is divided by 1000 to turn watts into kW, and each value is paired with the
            // speed in knots.
            pe.Add((r.SpeedKn, r.Pe / 1000.0));
            pb.Add((r.SpeedKn, r.Pb / 1000.0));
        }
        return (pe, pb);
    }
}
