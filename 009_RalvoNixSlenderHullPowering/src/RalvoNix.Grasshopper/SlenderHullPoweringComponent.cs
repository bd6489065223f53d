/*
 * A Grasshopper component that estimates resistance and power for a slender hull from one demihull
 * brep. Each solve reads the inputs and writes the self-test report if Chk is set. Only when Run
 * is true does it continue: it prepares the brep against a water plane, extracts hydrostatics,
 * computes a speed curve, and writes matching metric, imperial and text outputs. Messages and
 * errors are gathered in two lists during the solve. Every early return fills the chart outputs
 * with empty data through SetEmptyChart.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using RalvoNix.SlenderHullPowering;
using RalvoNix.SlenderHullPowering.RhinoBridge;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using RalvoNix.HullFairing;
using RalvoNix.Powering.RhinoBridge;

namespace RalvoNix.Gh.Hydrodynamics
{
    public class SlenderHullPoweringComponent : GH_Component
    {
        /// <summary>
        /// Multiplies kilowatts to get mechanical horsepower; for example, 100 kW becomes about
        /// 134.1 HP.
        /// </summary>
        private const double KwToHp = 1.3410220888438076;

        public SlenderHullPoweringComponent()
            : base(
                "Slender Hull Powering",
                "YsSlenderPower",
                "Resistance and power diagram for slender catamarans / slim monohulls (Godø et al. 2023). " +
                "Ves = port demihull about Y=0. Charts: Vkn→K; DatM/SerM (kW) or DatI/SerI (HP)→D/N.",
                "RalvoNix",
                "Hydrodynamics") { }

        /// <summary>
        /// Grasshopper uses this identifier to match saved definitions to the component, so it must
        /// stay unchanged.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("3F8A2C1D-4E5B-6A79-8C0D-1E2F3A4B5C6D");

        /// <summary>
        /// SolveInstance reads inputs by index 0–9 in the order they are registered here, so
        /// reordering these calls changes which value each index returns.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("Vessel", "Ves",
                "Single port demihull BREP about Y=0 (RalvoNix mm). Not the full cat.", GH_ParamAccess.item);
            p.AddPlaneParameter("FloatPlane", "FPl",
                "Water surface: floatation fol_plane (loaded), or XY at 0,0,0 / any DWL. Overrides WaterlineZ.", GH_ParamAccess.item);
            p.AddNumberParameter("Speeds", "Vkn", "Speeds [kn]", GH_ParamAccess.list);
    
            p.AddIntegerParameter("HullCount", "N", "1=monohull, 2=catamaran", GH_ParamAccess.item, 1);
            // The default of 0 is enough for a monohull, but a catamaran with no spacing triggers
            // a hard error in SolveInstance.
            p.AddNumberParameter("BeamCentrelines", "BCL", "Demihull centreline spacing [m]; values >50 treated as mm.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("EtaD", "Eta", "Propulsive efficiency", GH_ParamAccess.item, 0.65);
            p.AddNumberParameter("SeaMargin", "SM", "Sea margin fraction", GH_ParamAccess.item, 0.0);
            // Used only when FloatPlane is missing or invalid.
            p.AddNumberParameter("WaterlineZ", "WLZ", "Fallback horizontal DWL Z (mm) when FloatPlane is not wired.", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Run", "Run", "Run powering (BREP hydro + speed curve). Leave false until triggered — cluster may stay wired.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("RunValidation", "Chk", "Run self-test suite (math gates). Independent of Run.", GH_ParamAccess.item, false);
            p[0].Optional = p[1].Optional = p[2].Optional = true; // Ves reported below, FPl falls back to WLZ, Vkn to default speeds
        }

        /// <summary>
        /// Outputs are written by index 0–12 in this registration order, both in SolveInstance and
        /// in SetEmptyChart.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddNumberParameter("SpeedsOut", "Vkn", "Speeds [kn] — wire to LineChart K (X keys)", GH_ParamAccess.list);
            p.AddNumberParameter("PeKw", "Pe", "Effective power PE [kW] per speed", GH_ParamAccess.list);
            p.AddNumberParameter("PbKw", "Pb", "Brake power PB [kW] per speed", GH_ParamAccess.list);
            p.AddNumberParameter("RtKN", "Rt", "Total resistance RT [kN] per speed", GH_ParamAccess.list);
            p.AddNumberParameter("ChartDataM", "DatM",
                "Metric LineChart D — {0}=PE kW, {1}=PB kW", GH_ParamAccess.tree);
            p.AddTextParameter("SeriesM", "SerM",
                "Metric LineChart N — PE kW, PB kW", GH_ParamAccess.list);
            p.AddNumberParameter("ChartDataI", "DatI",
                "Imperial LineChart D — {0}=PE HP, {1}=PB HP", GH_ParamAccess.tree);
            p.AddTextParameter("SeriesI", "SerI",
                "Imperial LineChart N — PE HP, PB HP", GH_ParamAccess.list);
            p.AddTextParameter("Hydrostatics", "Hy", "Hydrostatics summary", GH_ParamAccess.item);
            p.AddTextParameter("Messages", "Msg", "Warnings and soft gate messages", GH_ParamAccess.list);
            p.AddTextParameter("Errors", "E", "Errors (hard abort)", GH_ParamAccess.list);
            p.AddTextParameter("Validation", "Val", "Validation suite report", GH_ParamAccess.item);
            p.AddTextParameter("Results", "R", "Per-speed text summary", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            Brep singleHullBrep = null;
            var floatPlane = Plane.Unset;
            var speedsIn = new List<double>();
            int hullCount = 1;
            double bcl = 0;
            double etaD = 0.65;
            double seaMargin = 0;
            double fallbackWaterlineZ = 0;
            bool doRun = false;
            bool runValidation = false;

            da.GetData(0, ref singleHullBrep);
            // An unwired or invalid plane leaves hasFloatPlane false, so the brep prep falls back
            // to WaterlineZ.
            bool hasFloatPlane = da.GetData(1, ref floatPlane) && floatPlane.IsValid;
            da.GetDataList(2, speedsIn);
            da.GetData(3, ref hullCount);
            da.GetData(4, ref bcl);
            da.GetData(5, ref etaD);
            da.GetData(6, ref seaMargin);
            da.GetData(7, ref fallbackWaterlineZ);
            da.GetData(8, ref doRun);
            da.GetData(9, ref runValidation);
            // #region debug log
            HullDebugLog.Write("H-run", "SlenderHullPoweringComponent.SolveInstance", "solve entry",
                "{\"run\":" + (doRun ? "true" : "false") + ",\"chk\":" + (runValidation ? "true" : "false") +
                ",\"hasBrep\":" + ((singleHullBrep != null) ? "true" : "false") + ",\"hasFloatPlane\":" + (hasFloatPlane ? "true" : "false") +
                ",\"bcl\":" + bcl.ToString() + ",\"N\":" + hullCount.ToString() + ",\"speedCount\":" + speedsIn.Count.ToString() + "}");
            // #endregion debug log

            var messages = new List<string>();
            var errors = new List<string>();
            // One empty tree is shared by both chart tree outputs whenever charts are cleared.
            var emptyTree = new GH_Structure<GH_Number>();

            if (runValidation)
            {
                var report = ValidationSuite.RunAll();
                // The report is written whether or not Run is set: passes first, then failures,
                // one per line.
                da.SetData(11, string.Join("\n",
                    report.Passed.Select(p => "[PASS] " + p)
                        .Concat(report.Failed.Select(f => "[FAIL] " + f))));
                // A failing suite adds only a soft message and does not stop the powering run.
                if (!report.AllPassed)
                    messages.Add("Validation suite has failures — review Validation output.");
            }
            else
            {
                da.SetData(11, "Self-test skipped (Chk = false).");
            }

            // With Run off, outputs 0–7 are cleared, Hy is set to an empty string and Results to
            // an empty list, while the validation text set above stays in place.
            if (!doRun)
            {
                // #region debug log
                HullDebugLog.Write("H-run", "SlenderHullPoweringComponent.SolveInstance", "powering skipped",
                    "{\"reason\":\"Run=false\"}");
                // #endregion debug log
                messages.Add("Powering skipped (Run = false).");
                SetEmptyChart(da, emptyTree);
                da.SetData(8, "");
                da.SetDataList(9, messages.Distinct().ToList());
                da.SetDataList(10, errors);
                da.SetDataList(12, new List<string>());
                return;
            }

            if (singleHullBrep == null)
            {
                errors.Add("Connect a single port demihull BREP to Ves.");
                SetEmptyChart(da, emptyTree);
                da.SetDataList(9, messages);
                da.SetDataList(10, errors);
                return;
            }

            // With no speeds wired, eight default speeds are used, from 6 to 20 kn in steps of 2.
            if (speedsIn.Count == 0)
                speedsIn = new List<double> { 6, 8, 10, 12, 14, 16, 18, 20 };

            // The magnitude is checked, so a value of 4500 or -4500 becomes 4.5 or -4.5 m, while
            // 12 stays 12 m.
            if (Math.Abs(bcl) > 50.0)
            {
                bcl *= 0.001;
                messages.Add("BCL assumed mm; scaled to metres.");
            }

            // N is clamped to 1 or 2 (0 → 1, 3 → 2), a non-positive EtaD reverts to 0.65, and
            // SeaMargin is passed through as given.
            var settings = new PoweringSettings
            {
                HullCount = Math.Max(1, Math.Min(2, hullCount)),
                HullSpacing = bcl,
                EtaD = etaD > 0 ? etaD : 0.65,
                SeaMargin = seaMargin
            };

            // This error does not stop the solve here; hydrostatics are still extracted and
            // written before the error check aborts.
            if (settings.HullCount == 2 && settings.HullSpacing <= 0)
                errors.Add("BCL (demihull centreline spacing) required for catamaran (N = 2).");

            // A non-zero WaterlineZ is used without a message; the warning appears only when the
            // fallback is exactly the zero level.
            if (!hasFloatPlane && Math.Abs(fallbackWaterlineZ) < 1e-9)
                messages.Add("No FloatPlane wired — using horizontal DWL at Z=0. Connect fol_plane or an XY plane at your DWL.");

            // #region debug log
            HullDebugLog.Write("H-run", "SlenderHullPoweringComponent.SolveInstance", "powering started",
                "{\"volPrep\":\"begin\"}");
            // #endregion debug log

            var preparedHull = BrepModelPrep.Prepare(
                singleHullBrep,
                floatPlane,
                hasFloatPlane,
                fallbackWaterlineZ,
                out Plane canonicalWaterPlane,
                out List<string> prepMessages);
            // The prep step returns the water plane in the frame that the hydrostatics extractor
            // then uses.
            messages.AddRange(prepMessages);

            var hydro = BrepHydrostaticsExtractor.Extract(
                preparedHull, settings.NumStations, settings.NumWaterlines, canonicalWaterPlane);
            messages.AddRange(hydro.Warnings);
            errors.AddRange(hydro.Errors);

            // Hy is written before the error check, so hydrostatics stay visible even when the run
            // aborts.
            da.SetData(8, FormatHydrostatics(hydro));

            // Any hard error from BCL or the extractor clears charts and Results but keeps the Hy
            // text.
            if (errors.Count > 0)
            {
                SetEmptyChart(da, emptyTree);
                da.SetDataList(9, messages.Distinct().ToList());
                da.SetDataList(10, errors);
                da.SetDataList(12, new List<string>());
                return;
            }

            // A failed slender gate is a soft message only; the curve is still computed.
            if (!hydro.PassedGate)
                messages.Add("Slender B/L soft gate failed — PE/PB still computed; treat as extrapolation.");

            var curve = PowerCalculator.ComputeSpeedCurve(hydro, speedsIn, new FluidProperties(), settings);
            // Re-adding the whole list also repeats the warnings added earlier, and the Distinct
            // on output 9 removes those exact duplicates.
            messages.AddRange(hydro.Warnings); // the Fn warnings ComputeSpeedCurve adds

            // Chart lists (0–3, 5, 7) must not contain nulls — LineChart expects flat number/series lists.
            var xKn = curve.Select(r => r.SpeedKn).ToList();
            // Curve values are in watts and newtons, as the Results text shows, so dividing by
            // 1000 gives kW and kN; a Pe of 250000 becomes 250 kW, then about 335.3 HP.
            var kwPe = curve.Select(r => r.Pe / 1000.0).ToList();
            var kwPb = curve.Select(r => r.Pb / 1000.0).ToList();
            var rtKn = curve.Select(r => r.Rt / 1000.0).ToList();
            var hpPe = kwPe.Select(v => v * KwToHp).ToList();
            var hpPb = kwPb.Select(v => v * KwToHp).ToList();

            // In both trees, branch {0} receives the PE series and branch {1} the PB series,
            // matching the series name order sent to SerM and SerI.
            var treeKw = new GH_Path(0);
            var treeHp = new GH_Path(1);
            var dataM = new GH_Structure<GH_Number>();
            var dataI = new GH_Structure<GH_Number>();
            // Each branch has one value per speed, in the same order as xKn, so LineChart can pair
            // them with the X keys.
            foreach (var v in kwPe)
                dataM.Append(new GH_Number(v), treeKw);
            foreach (var v in kwPb)
                dataM.Append(new GH_Number(v), treeHp);
            foreach (var v in hpPe)
                dataI.Append(new GH_Number(v), treeKw);
            foreach (var v in hpPb)
                dataI.Append(new GH_Number(v), treeHp);

            da.SetDataList(0, xKn);
            da.SetDataList(1, kwPe);
            da.SetDataList(2, kwPb);
            da.SetDataList(3, rtKn);
            da.SetDataTree(4, dataM);
            da.SetDataList(5, new List<string> { "PE kW", "PB kW" });
            da.SetDataTree(6, dataI);
            da.SetDataList(7, new List<string> { "PE HP", "PB HP" });
            da.SetDataList(9, messages.Distinct().ToList());
            da.SetDataList(10, errors);
            // One text line per speed with fixed decimals, with resistance in N and power in kW.
            da.SetDataList(12, curve.Select(r =>
                $"V={r.SpeedKn:F1}kn Fn={r.Fn:F3} RT={r.Rt:F0}N PE={r.Pe / 1000:F1}kW PB={r.Pb / 1000:F1}kW").ToList());

            // When the curve is empty, last is null and the debug log writes -1 for every value it
            // would read from the curve.
            var last = curve.Count > 0 ? curve[curve.Count - 1] : null;
            // #region debug log
            HullDebugLog.Write("H8", "SlenderHullPoweringComponent.SolveInstance", "chart lists",
                "{\"n\":" + xKn.Count + ",\"pe0\":" + (kwPe.Count > 0 ? kwPe[0] : -1) +
                ",\"pb0\":" + (kwPb.Count > 0 ? kwPb[0] : -1) +
                ",\"peLastKw\":" + (kwPe.Count > 0 ? kwPe[kwPe.Count - 1] : -1) +
                ",\"pbLastKw\":" + (kwPb.Count > 0 ? kwPb[kwPb.Count - 1] : -1) +
                ",\"peLastHp\":" + (hpPe.Count > 0 ? hpPe[hpPe.Count - 1] : -1) +
                ",\"pbLastHp\":" + (hpPb.Count > 0 ? hpPb[hpPb.Count - 1] : -1) +
                ",\"vLast\":" + (last != null ? last.SpeedKn : -1) +
                ",\"RfN\":" + (last != null ? last.Rf : -1) +
                ",\"RwN\":" + (last != null ? last.Rw : -1) +
                ",\"RtN\":" + (last != null ? last.Rt : -1) +
                ",\"vol\":" + hydro.Volume + ",\"S\":" + hydro.WettedSurface + "}");
            // #endregion debug log
        }

        /// <summary>
        /// Clears outputs 0–7 but keeps the series names, so the chart legend inputs still get
        /// their two labels; callers set outputs 8–12 themselves.
        /// </summary>
        private static void SetEmptyChart(IGH_DataAccess da, GH_Structure<GH_Number> emptyTree)
        {
            da.SetDataList(0, new List<double>());
            da.SetDataList(1, new List<double>());
            da.SetDataList(2, new List<double>());
            da.SetDataList(3, new List<double>());
            da.SetDataTree(4, emptyTree);
            da.SetDataList(5, new List<string> { "PE kW", "PB kW" });
            da.SetDataTree(6, emptyTree);
            da.SetDataList(7, new List<string> { "PE HP", "PB HP" });
        }

        /// <summary>
        /// Builds one line per quantity with fixed decimals, in metres and square or cubic metres,
        /// ending with the slender gate flag.
        /// </summary>
        private static string FormatHydrostatics(HydrostaticsResult h)
        {
            return string.Join("\n", new[]
            {
                $"LWL = {h.Lwl:F3} m",
                $"BWL_max = {h.Bwl:F3} m",
                $"Beq = {h.Beq:F3} m (A_wp/LWL)",
                $"A_wp = {h.WaterplaneArea:F3} m²",
                $"B/L_eq = {h.BreadthLengthRatio:F4}",
                $"Draft = {h.Draft:F3} m",
                $"S = {h.WettedSurface:F2} m²",
                $"∇ = {h.Volume:F3} m³",
                $"LCB = {h.Lcb:F3} m",
                $"Cb = {h.Cb:F4}",
                $"Slenderness L/∇^(1/3) = {h.Slenderness:F2}",
                $"Transom A_TR = {h.Transom.Area:F4} m²",
                $"Slender gate OK = {h.PassedGate}"
            });
        }
        protected override System.Drawing.Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.Bitmap24;
    }
}
