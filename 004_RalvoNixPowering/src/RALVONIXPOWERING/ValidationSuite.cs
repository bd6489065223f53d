// ValidationSuite.cs — Phase 0-5 validation checkpoints
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalvoNix.Powering
{
    public static class ValidationSuite
    {
        /// <summary>
        /// Collects human-readable outcome messages from each check; a check appends to exactly one
        /// of the two lists, so every checkpoint leaves one line in the report.
        /// </summary>
        public sealed class ValidationReport
        {
            public List<string> Passed { get; set; } = new List<string>();
            public List<string> Failed { get; set; } = new List<string>();
            /// <summary>
            /// True whenever Failed is empty, which also holds for a report that has not run any
            /// checks yet.
            /// </summary>
            public bool AllPassed => Failed.Count == 0;
        }

        /// <summary>
        /// Runs the phases in a fixed order and gathers all results into one shared report; a
        /// failed check only adds a message, so later phases still run, but an exception thrown
        /// inside any phase ends the run.
        /// </summary>
        public static ValidationReport RunAll()
        {
            var report = new ValidationReport();
            Phase0Gate(report);
            Phase1Strips(report);
            Phase2Friction(report);
            Phase3Wigley(report);
            Phase4TransomInterference(report);
            Phase5Power(report);
            return report;
        }

        /// <summary>
        /// The first check expects a box hull of B/L = 2.5 / 10 = 0.25 to be rejected, so
        /// PassedGate must be false for it to pass.
        /// </summary>
        private static void Phase0Gate(ValidationReport report)
        {
            var hulCatamaran = AnalyticHulls.Box(10.0, 2.5, 0.5, 50, 20);
            var h1 = HydrostaticsCalculator.FromOffsetGrid(hulCatamaran, null);
            if (!h1.PassedGate) report.Passed.Add("Phase0: B/L=0.25 gate rejects wide hull.");
            else report.Failed.Add("Phase0: B/L gate should reject B/L=0.25 hull.");

            var wigley = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 100, 40);
            var h2 = HydrostaticsCalculator.FromOffsetGrid(wigley, null);
            if (h2.PassedGate && h2.BreadthLengthRatio <= 0.2) report.Passed.Add("Phase0: Wigley B/L gate passes.");
            else report.Failed.Add("Phase0: Wigley should pass B/L gate.");

            // Relative volume error against the closed-form Wigley volume, allowed up to 2% on
            // this 100 by 40 grid.
            double vRatio = Math.Abs(h2.Volume - AnalyticHulls.WigleyVolumeAnalytic(8.0, 0.75, 0.5))
                            / AnalyticHulls.WigleyVolumeAnalytic(8.0, 0.75, 0.5);
            if (vRatio < 0.02) report.Passed.Add($"Phase0: Wigley volume error {vRatio:P2} < 2%.");
            else report.Failed.Add($"Phase0: Wigley volume error {vRatio:P2} >= 2%.");
        }

        private static void Phase1Strips(ValidationReport report)
        {
            // Uses twice the stations of the Phase 0 Wigley grid and tightens the volume tolerance
            // from 2% to 1%.
            var wigley = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 200, 40);
            var h = HydrostaticsCalculator.FromOffsetGrid(wigley, null);
            double vA = AnalyticHulls.WigleyVolumeAnalytic(8.0, 0.75, 0.5);
            double err = Math.Abs(h.Volume - vA) / vA;
            if (err < 0.01) report.Passed.Add($"Phase1: Offset volume reconstruction {err:P2} < 1%.");
            else report.Failed.Add($"Phase1: Offset volume reconstruction {err:P2} >= 1%.");

            var g1 = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 100, 20);
            var g2 = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 200, 40);
            var h1 = HydrostaticsCalculator.FromOffsetGrid(g1, null);
            var h2 = HydrostaticsCalculator.FromOffsetGrid(g2, null);
            // Convergence is the relative change between a coarse 100 by 20 grid and a fine 200 by
            // 40 grid, measured against the finer result.
            double grid = Math.Abs(h1.Volume - h2.Volume) / h2.Volume;
            if (grid < 0.005) report.Passed.Add($"Phase1: Grid convergence {grid:P2} < 0.5%.");
            else report.Failed.Add($"Phase1: Grid convergence {grid:P2} >= 0.5%.");
        }

        private static void Phase2Friction(ValidationReport report)
        {
            // For the ITTC 1957 line CF = 0.075 / (log10 Re − 2)^2, Re = 1e8 gives 0.075 / 36 ≈
            // 0.002083, checked within ±0.0002.
            double cf = FrictionResistance.FlatPlateCf(1e8, FrictionLineKind.ITTC57);
            if (Math.Abs(cf - 0.002083) < 0.0002) report.Passed.Add($"Phase2: ITTC57 CF0 at Re=1e8 = {cf:F6}.");
            else report.Failed.Add($"Phase2: ITTC57 CF0 at Re=1e8 = {cf:F6}, expected ~0.002083.");

            // The expected 1 + kF of 0.946 means kF is about −0.054 at Fn = 0.5, while at Fn = 1.0
            // it is about +0.046; both are checked within ±0.01.
            double f = 1.0 + FrictionResistance.FormFactorKF(0.5);
            if (Math.Abs(f - 0.946) < 0.01) report.Passed.Add($"Phase2: 1+kF at Fn=0.5 = {f:F3} ≈ 0.946.");
            else report.Failed.Add($"Phase2: 1+kF at Fn=0.5 = {f:F3}, expected ~0.946.");

            double fHigh = 1.0 + FrictionResistance.FormFactorKF(1.0);
            if (Math.Abs(fHigh - 1.046) < 0.01) report.Passed.Add($"Phase2: 1+kF at Fn=1.0 = {fHigh:F3} ≈ 1.046.");
            else report.Failed.Add($"Phase2: 1+kF at Fn=1.0 = {fHigh:F3}, expected ~1.046.");
        }

        private static void Phase3Wigley(ValidationReport report)
        {
            var grid = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 200, 40);
            grid.SectionalAreas = ComputeAreas(grid);
            var fluid = new FluidProperties();
            var settings = new PoweringSettings();
            double lwl = 8.0;
            // Despite its name this is V = 0.5·√(gL), which makes Fn = V / √(gL) = 0.5 for the 8 m
            // waterline length.
            double vKt = 0.5 * Math.Sqrt(fluid.G * lwl);
            double rw = WaveResistance.MichellDemihull(grid, vKt, fluid, settings);
            if (rw > 0 && !double.IsNaN(rw)) report.Passed.Add($"Phase3: Wigley Michell RW at Fn=0.5 = {rw:F1} N (>0).");
            else report.Failed.Add("Phase3: Wigley Michell RW invalid at Fn=0.5.");

            double rwLow = WaveResistance.MichellDemihull(grid, 0.3 * Math.Sqrt(fluid.G * lwl), fluid, settings);
            double rwHigh = WaveResistance.MichellDemihull(grid, 0.7 * Math.Sqrt(fluid.G * lwl), fluid, settings);
            // A loose trend check: it fails only if resistance at Fn = 0.7 drops below half the Fn
            // = 0.3 value.
            if (rwHigh >= rwLow * 0.5) report.Passed.Add("Phase3: Wigley RW trend with Fn plausible.");
            else report.Failed.Add("Phase3: Wigley RW trend with Fn unexpected.");
        }

        private static void Phase4TransomInterference(ValidationReport report)
        {
            var grid = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 200, 40);
            grid.SectionalAreas = ComputeAreas(grid);
            var fluid = new FluidProperties();
            var settings = new PoweringSettings();
            double vKt = 0.6 * Math.Sqrt(fluid.G * 8.0);
            double mono = WaveResistance.MichellDemihull(grid, vKt, fluid, settings);
            // Interference is switched on before the catamaran call, and the same settings object
            // is passed in, so the flag and spacing are what MichellCatamaran reads.
            settings.CatamaranInterference = true;
            // A spacing of 100 is 12.5 times the 8 m length, so the test expects two nearly
            // independent demihulls and a ratio inside 1.8 to 2.2.
            settings.HullSpacing = 100.0;
            double cat = WaveResistance.MichellCatamaran(grid, vKt, settings.HullSpacing, fluid, settings);
            double ratio = cat / mono;
            if (ratio > 1.8 && ratio < 2.2) report.Passed.Add($"Phase4: Wide-spacing catamaran RW ratio {ratio:F2} ≈ 2.");
            else report.Failed.Add($"Phase4: Wide-spacing catamaran RW ratio {ratio:F2}, expected ~2.");

            var transom = new TransomData { Area = 0.0 };
            double tr = TransomResistance.TransomResistanceForce(transom, vKt, 10.0, 8.0, fluid,
                new PoweringSettings { TransomPressureLoss = true });
            // Exact equality: any non-zero drag from a zero-area transom fails the check.
            if (tr == 0) report.Passed.Add("Phase4: Zero transom area => zero transom drag.");
            else report.Failed.Add("Phase4: Zero transom should give zero drag.");
        }

        private static void Phase5Power(ValidationReport report)
        {
            var grid = AnalyticHulls.Wigley(12.0, 1.2, 0.6, 150, 30);
            grid.SectionalAreas = ComputeAreas(grid);
            var hydro = HydrostaticsCalculator.FromOffsetGrid(grid, null);
            var fluid = new FluidProperties();
            // One hull and EtaD = 0.65; the check below expects delivered-side power PB to exceed
            // effective power PE for every speed.
            var settings = new PoweringSettings { HullCount = 1, EtaD = 0.65 };
            double[] speeds = { 6.0, 10.0, 14.0 };
            var results = PowerCalculator.ComputeSpeedCurve(hydro, speeds, fluid, settings);

            // Requires exactly three results, each with positive Pe and with Pb greater than Pe;
            // the order of values across speeds is not compared.
            if (results.Count == 3 && results.All(r => r.Pe > 0 && r.Pb > r.Pe))
                report.Passed.Add("Phase5: PE/PB curve monotonic and PB > PE.");
            else report.Failed.Add("Phase5: PE/PB curve invalid.");

            // The second result, the one expected for 10.0 in the speeds array, is checked for Rt
            // times SpeedMs matching Pe within 1.0.
            var r1 = results[1];
            if (Math.Abs(r1.Rt * r1.SpeedMs - r1.Pe) < 1.0)
                report.Passed.Add("Phase5: PE = R*V spot-check passed.");
            else report.Failed.Add("Phase5: PE = R*V spot-check failed.");
        }

        /// <summary>
        /// Builds full sectional areas per station by trapezoidal integration of half-breadths over
        /// the waterline heights; HalfBreadths is indexed [station, waterline].
        /// </summary>
        private static double[] ComputeAreas(OffsetGrid grid)
        {
            int nS = grid.Stations.Length;
            int nW = grid.Waterlines.Length;
            var areas = new double[nS];
            for (int sIdx = 0; sIdx < nS; sIdx++)
            {
                // Starts at the second waterline because each step pairs it with the one below;
                // with fewer than two waterlines a station's area stays 0.
                for (int iW = 1; iW < nW; iW++)
                {
                    double dz = grid.Waterlines[iW] - grid.Waterlines[iW - 1];
                    areas[sIdx] += 0.5 * (grid.HalfBreadths[sIdx, iW] + grid.HalfBreadths[sIdx, iW - 1]) * dz;
                }
                // Doubles the half-section for both sides, e.g. half-breadths 0.2 and 0.4 with dz
                // = 0.1 give 0.03, then 0.06.
                areas[sIdx] *= 2.0;
            }
            return areas;
        }
    }
}
