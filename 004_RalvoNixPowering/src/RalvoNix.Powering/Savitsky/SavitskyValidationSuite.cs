using System;
using System.Collections.Generic;
using System.Linq;
using RalvoNix.SlenderHullPowering; // FluidProperties

namespace RalvoNix.Powering
{
    /// <summary>Self-test gates on SavitskySolver, in the manner of the slender-hull ValidationSuite.</summary>
    public static class SavitskyValidationSuite
    {
        public static ValidationReport RunAll()
        {
            var r = new ValidationReport();
            var fluid = new FluidProperties();

            // Friction lines against their tabulated values at Re = 1e8.
            double ittc = SavitskySolver.FrictionCf(1e8, PlaningFrictionLine.ITTC57);
            double sch = SavitskySolver.FrictionCf(1e8, PlaningFrictionLine.Schoenherr);
            Gate(r, Math.Abs(ittc - 0.002083) < 2e-6, $"ITTC57 Cf at Re=1e8 = {ittc:F6} (0.002083).");
            Gate(r, Math.Abs(sch - 0.002073) < 1e-5, $"Schoenherr Cf at Re=1e8 = {sch:F6} (0.00207).");

            // With no friction or thrust lever (a = f = 0, flat bottom) the centre of pressure sits under the LCG.
            var flat = Hull(); flat.DeadriseDeg = 0; flat.VcgAboveKeel = 0;
            var pf = Solve(flat, fluid, 30)[0];
            Gate(r, pf.Converged && Math.Abs(pf.CentreOfPressure - flat.LcgFromTransom) < 1e-4,
                $"Flat plate without friction moment: Lp {pf.CentreOfPressure:F4} m = LCG {flat.LcgFromTransom:F4} m.");

            // Deadrise correction inverted: CLbeta = CL0 - 0.0065 beta CL0^0.6.
            var basis = Hull();
            var curve = Solve(basis, fluid, 20, 25, 30, 35, 40);
            var p30 = curve[2];
            double clb = p30.CL0 - 0.0065 * basis.DeadriseDeg * Math.Pow(p30.CL0, 0.6);
            Gate(r, Math.Abs(clb - p30.CLbeta) < 1e-9, $"CL0 {p30.CL0:F5} reproduces CLbeta {p30.CLbeta:F5}.");

            // Every speed of a typical planing hull converges, inside the limits, with trim falling past the hump.
            Gate(r, curve.All(p => p.Converged && p.WithinLimits), "20-40 kn curve converges inside the Savitsky limits.");
            Gate(r, Enumerable.Range(1, curve.Count - 1).All(i => curve[i].TrimDeg < curve[i - 1].TrimDeg),
                "Trim falls with speed on the planing branch.");

            // Trends: a higher VCG (more friction moment) and a forward LCG lower the trim.
            var high = Hull(); high.VcgAboveKeel = 1.5;
            var fwd = Hull(); fwd.LcgFromTransom = 4.5;
            double t0 = p30.TrimDeg, tHigh = Solve(high, fluid, 30)[0].TrimDeg, tFwd = Solve(fwd, fluid, 30)[0].TrimDeg;
            Gate(r, tHigh < t0, $"Higher VCG lowers trim ({tHigh:F2} < {t0:F2} deg).");
            Gate(r, tFwd < t0, $"Forward LCG lowers trim ({tFwd:F2} < {t0:F2} deg).");

            // Power: PE = R V, PB = PE / etaD (1 + margin).
            var m = Hull(); m.SeaMargin = 0.15;
            var pm = Solve(m, fluid, 30)[0];
            Gate(r, Math.Abs(pm.EffectivePowerKw - pm.TotalResistance * pm.SpeedMs / 1000.0) < 1e-9 &&
                    Math.Abs(pm.BrakePowerKw - pm.EffectivePowerKw / m.EtaD * 1.15) < 1e-9,
                $"PE = R V = {pm.EffectivePowerKw:F1} kW, PB = {pm.BrakePowerKw:F1} kW.");

            // Limit flags: too slow (Cv < 0.6) and too much deadrise are flagged.
            var slow = Solve(basis, fluid, 3)[0];
            var deep = Hull(); deep.DeadriseDeg = 35;
            var pd = Solve(deep, fluid, 30)[0];
            Gate(r, slow.CheckFlag && slow.Warnings.Any(w => w.StartsWith("Cv")), "Cv below 0.6 is flagged.");
            Gate(r, pd.CheckFlag && pd.Warnings.Any(w => w.StartsWith("Deadrise")), "Deadrise above 30 deg is flagged.");
            return r;
        }

        /// <summary>A 10 t planing hull: chine beam 3 m, 15 deg deadrise, LCG 3.5 m, VCG 1 m.</summary>
        private static SavitskyInputs Hull() => new SavitskyInputs
        {
            Beam = 3.0, DeadriseDeg = 15.0, WeightN = 10000 * 9.81, LcgFromTransom = 3.5, VcgAboveKeel = 1.0
        };

        private static List<SavitskyPoint> Solve(SavitskyInputs i, FluidProperties f, params double[] kn) =>
            SavitskySolver.SolveCurve(i, f, kn.ToList());

        private static void Gate(ValidationReport r, bool ok, string text) => (ok ? r.Passed : r.Failed).Add(text);

        public sealed class ValidationReport
        {
            public List<string> Passed { get; } = new List<string>();
            public List<string> Failed { get; } = new List<string>();
            public bool AllPassed => Failed.Count == 0;
        }
    }
}
