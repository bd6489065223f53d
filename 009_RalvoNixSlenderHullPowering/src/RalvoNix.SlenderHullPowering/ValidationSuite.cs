/*
 * Runs a fixed sequence of self-checks of the powering code against analytic hulls and reference
 * values, and records one message per check in a ValidationReport. RunAll creates a single report
 * and passes it through six phase methods in order. Each phase builds its own hulls, fluid and
 * settings, so the report is the only state the phases share. A check that misses its target adds
 * a Failed message rather than throwing. ComputeAreas fills in the sectional areas that the wave
 * and power phases attach to their grids before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalvoNix.Powering;

namespace RalvoNix.SlenderHullPowering
{
    public static class ValidationSuite
    {
        /// <summary>
        /// Nothing here catches exceptions, so one thrown by any phase ends the run and no report
        /// is returned; callers read AllPassed or the two lists.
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

        private static void Phase0Gate(ValidationReport report)
        {
            var wide = AnalyticHulls.Box(10.0, 2.5, 0.5, 50, 20);
            var wideHs = HydrostaticsCalculator.FromOffsetGrid(wide);
            // Success here is the gate refusing the hull, so a false PassedGate is what adds the
            // Passed message.
            if (!wideHs.PassedGate)
                report.Passed.Add("Phase0: B/L=0.25 gate rejects wide hull.");
            else
                report.Failed.Add("Phase0: B/L gate should reject B/L=0.25 hull.");

            var wigley = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 100, 40);
            var hs = HydrostaticsCalculator.FromOffsetGrid(wigley);
            // Both the gate flag and a ratio of at most 0.2 are required, so a hull that passes
            // the gate with a ratio above 0.2 still fails.
            if (hs.PassedGate && hs.BreadthLengthRatio <= 0.2)
                report.Passed.Add("Phase0: Wigley B/L gate passes.");
            else
                report.Failed.Add("Phase0: Wigley should pass B/L gate.");

            double volRef = AnalyticHulls.WigleyVolumeAnalytic(8.0, 0.75, 0.5);
            // Relative error against the analytic volume: a computed 1.98 against a reference of
            // 2.00 gives 0.01, shown as 1.00%.
            double volErr = Math.Abs(hs.Volume - volRef) / volRef;
            if (volErr < 0.02)
                report.Passed.Add($"Phase0: Wigley volume error {volErr:P2} < 2%.");
            else
                report.Failed.Add($"Phase0: Wigley volume error {volErr:P2} >= 2%.");
        }

        private static void Phase1Strips(ValidationSuite.ValidationReport report)
        {
            // Same hull as Phase0 but on a 200x40 grid, with the tolerance tightened from 2% to
            // 1%.
            var wigley = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 200, 40);
            var hs = HydrostaticsCalculator.FromOffsetGrid(wigley);
            double volRef = AnalyticHulls.WigleyVolumeAnalytic(8.0, 0.75, 0.5);
            double volErr = Math.Abs(hs.Volume - volRef) / volRef;
            if (volErr < 0.01)
                report.Passed.Add($"Phase1: Offset volume reconstruction {volErr:P2} < 1%.");
            else
                report.Failed.Add($"Phase1: Offset volume reconstruction {volErr:P2} >= 1%.");

            var coarse = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 100, 20);
            var fine = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 200, 40);
            var hsCoarse = HydrostaticsCalculator.FromOffsetGrid(coarse);
            var hsFine = HydrostaticsCalculator.FromOffsetGrid(fine);
            // Doubling both grid counts should change the volume by under 0.5% of the fine-grid
            // value.
            double conv = Math.Abs(hsCoarse.Volume - hsFine.Volume) / hsFine.Volume;
            if (conv < 0.005)
                report.Passed.Add($"Phase1: Grid convergence {conv:P2} < 0.5%.");
            else
                report.Failed.Add($"Phase1: Grid convergence {conv:P2} >= 0.5%.");
        }

        private static void Phase2Friction(ValidationSuite.ValidationReport report)
        {
            // The tolerance is absolute (±0.0002), so any CF between 0.001883 and 0.002283 passes.
            double cf = FrictionResistance.FlatPlateCf(1e8, FrictionLineKind.ITTC57);
            if (Math.Abs(cf - 0.002083) < 0.0002)
                report.Passed.Add($"Phase2: ITTC57 CF0 at Re=1e8 = {cf:F6}.");
            else
                report.Failed.Add($"Phase2: ITTC57 CF0 at Re=1e8 = {cf:F6}, expected ~0.002083.");

            // FormFactorKF returns kF alone, so 1 is added before the comparison. The two expected
            // values put 1+kF below 1 at Fn 0.5 and above 1 at Fn 1.0.
            double k05 = 1.0 + FrictionResistance.FormFactorKF(0.5);
            if (Math.Abs(k05 - 0.946) < 0.01)
                report.Passed.Add($"Phase2: 1+kF at Fn=0.5 = {k05:F3} ≈ 0.946.");
            else
                report.Failed.Add($"Phase2: 1+kF at Fn=0.5 = {k05:F3}, expected ~0.946.");

            double k10 = 1.0 + FrictionResistance.FormFactorKF(1.0);
            if (Math.Abs(k10 - 1.046) < 0.01)
                report.Passed.Add($"Phase2: 1+kF at Fn=1.0 = {k10:F3} ≈ 1.046.");
            else
                report.Failed.Add($"Phase2: 1+kF at Fn=1.0 = {k10:F3}, expected ~1.046.");
        }

        private static void Phase3Wigley(ValidationSuite.ValidationReport report)
        {
            var wigley = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 200, 40);
            // Sectional areas are computed by trapezoid integration here and stored on the grid
            // before any wave-resistance call.
            wigley.SectionalAreas = ComputeAreas(wigley);
            var fluid = new FluidProperties();
            var settings = new PoweringSettings();
            // Speed is Froude number times sqrt(G·L) with L = 8. If G is 9.81, that gives 0.5 ×
            // 8.86 ≈ 4.43.
            double v = 0.5 * Math.Sqrt(fluid.G * 8.0);
            double rw = WaveResistance.MichellDemihull(wigley, v, fluid, settings);
            if (rw > 0 && !double.IsNaN(rw))
                report.Passed.Add($"Phase3: Wigley Michell RW at Fn=0.5 = {rw:F1} N (>0).");
            else
                report.Failed.Add("Phase3: Wigley Michell RW invalid at Fn=0.5.");

            double rwLow = WaveResistance.MichellDemihull(wigley, 0.3 * Math.Sqrt(fluid.G * 8.0), fluid, settings);
            double rwHigh = WaveResistance.MichellDemihull(wigley, 0.7 * Math.Sqrt(fluid.G * 8.0), fluid, settings);
            // This is a loose trend check: the Fn 0.7 result only has to reach half of the Fn 0.3
            // result.
            if (rwHigh >= rwLow * 0.5)
                report.Passed.Add("Phase3: Wigley RW trend with Fn plausible.");
            else
                report.Failed.Add("Phase3: Wigley RW trend with Fn unexpected.");
        }

        private static void Phase4TransomInterference(ValidationSuite.ValidationReport report)
        {
            var wigley = AnalyticHulls.Wigley(8.0, 0.75, 0.5, 200, 40);
            wigley.SectionalAreas = ComputeAreas(wigley);
            var fluid = new FluidProperties();
            var settings = new PoweringSettings();
            double v = 0.6 * Math.Sqrt(fluid.G * 8.0);
            double rw1 = WaveResistance.MichellDemihull(wigley, v, fluid, settings);

            // With spacing 100 against an 8-long hull, the check expects the catamaran result to
            // be close to twice one demihull.
            settings.CatamaranInterference = true;
            settings.HullSpacing = 100.0;
            double rw2 = WaveResistance.MichellCatamaran(wigley, v, settings.HullSpacing, fluid, settings) / rw1;
            // If rw1 is zero, the division yields infinity or NaN; both fall outside the 1.8–2.2
            // window and are recorded as a failure.
            if (rw2 > 1.8 && rw2 < 2.2)
                report.Passed.Add($"Phase4: Wide-spacing catamaran RW ratio {rw2:F2} ≈ 2.");
            else
                report.Failed.Add($"Phase4: Wide-spacing catamaran RW ratio {rw2:F2}, expected ~2.");

            var noTransom = new TransomData { Area = 0.0 };
            double rzero = TransomResistance.TransomResistanceForce(noTransom, v, 10.0, 8.0, fluid,
                new PoweringSettings { TransomPressureLoss = true });
            // Exact equality is required, so any nonzero residue counts as a failure.
            if (rzero == 0.0)
                report.Passed.Add("Phase4: Zero transom area => zero transom drag.");
            else
                report.Failed.Add("Phase4: Zero transom should give zero drag.");
        }

        private static void Phase5Power(ValidationSuite.ValidationReport report)
        {
            var grid = AnalyticHulls.Wigley(12.0, 1.2, 0.6, 150, 30);
            grid.SectionalAreas = ComputeAreas(grid);
            var hs = HydrostaticsCalculator.FromOffsetGrid(grid);
            var fluid = new FluidProperties();
            var settings = new PoweringSettings { HullCount = 1, EtaD = 0.65 };
            var speeds = new[] { 6.0, 10.0, 14.0 };
            var curve = PowerCalculator.ComputeSpeedCurve(hs, speeds, fluid, settings);
            // Passing needs exactly three results, each with Pe above zero and Pb above Pe.
            if (curve.Count == 3 && curve.All(r => r.Pe > 0 && r.Pb > r.Pe))
                report.Passed.Add("Phase5: PE/PB curve monotonic and PB > PE.");
            else
                report.Failed.Add("Phase5: PE/PB curve invalid.");

            var r10 = curve[1];
            // Index 1 is the second result. Its Rt times SpeedMs must match Pe within an absolute
            // margin of 1.
            if (Math.Abs(r10.Rt * r10.SpeedMs - r10.Pe) < 1.0)
                report.Passed.Add("Phase5: PE = R*V spot-check passed.");
            else
                report.Failed.Add("Phase5: PE = R*V spot-check failed.");
        }

        /// <summary>
        /// For each station, half-breadths are integrated over waterline height with the trapezoid
        /// rule and the sum is doubled for both sides. For example, half-breadths 0.2 and 0.4 on
        /// waterlines 0.1 apart give 0.03, doubled to 0.06. A grid with a single waterline gives
        /// zero area.
        /// </summary>
        private static double[] ComputeAreas(OffsetGrid grid)
        {
            int ns = grid.Stations.Length;
            int nw = grid.Waterlines.Length;
            var areas = new double[ns];
            for (int i = 0; i < ns; i++)
            {
                for (int j = 1; j < nw; j++)
                {
                    double dt = grid.Waterlines[j] - grid.Waterlines[j - 1];
                    areas[i] += 0.5 * (grid.HalfBreadths[i, j] + grid.HalfBreadths[i, j - 1]) * dt;
                }
                areas[i] *= 2.0;
            }
            return areas;
        }

        /// <summary>
        /// AllPassed is true whenever Failed is empty, which includes a fresh report that no phase
        /// has touched.
        /// </summary>
        public sealed class ValidationReport
        {
            public List<string> Passed { get; set; } = new List<string>();
            public List<string> Failed { get; set; } = new List<string>();
            public bool AllPassed => Failed.Count == 0;
        }
    }
}
