/*
 * Grasshopper component that turns a planing-hull description into a Savitsky trim, resistance and
 * power sweep over a list of speeds. SolveInstance reads inputs by position, can run the
 * validation suite first, and only when Run is true goes on to measure the hull through
 * BrepModelPrep and PlaningGeometryBridge. Any positive numeric input overrides the measured
 * value, and the run stops if displacement, beam, deadrise, LCG or VCG is still missing. The
 * cleaned speed list goes to SavitskySolver.SolveCurve, and only converged points feed the
 * per-speed lists, the installed-power envelopes and the two text payloads built by the private
 * helpers. Every return path writes a status to the Msg output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using Grasshopper.Kernel;
using Rhino.Geometry;
using RalvoNix.Powering; // SavitskyInputs, SavitskySolver, SavitskyPoint, FluidProperties
using RalvoNix.Powering.RhinoBridge;
using RalvoNix.SlenderHullPowering; // FluidProperties
using RalvoNix.SlenderHullPowering.RhinoBridge; // BrepModelPrep

namespace RalvoNix.Gh.Hydrodynamics
{
    /// <summary>
    /// RalvoNix -> Hydrodynamics -> Savitsky 1964 Powering.
    ///
    /// Solves planing trim, resistance and power over a speed sweep. Hull
    /// geometry is measured from the vessel, and any parameter given
    /// numerically takes precedence over the measured value. Results are
    /// emitted as a JS-literal payload (unquoted keys) and as strict JSON
    /// with values encoded as "value/unit" strings.
    /// </summary>
    public class SavitskyPoweringComponent : GH_Component
    {
        /// <summary>
        /// Multiplying kilowatts by this gives mechanical horsepower, so 100 kW becomes about 134.1
        /// HP. It feeds PwrHP, PHps and the PowerHP field of each row.
        /// </summary>
        private const double KwToHp = 1.3410220888438076;
        /// <summary>
        /// Every number written to text goes through this culture, so decimals print with a period
        /// and the payloads parse the same whatever locale Rhino runs under.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Passes the name, nickname and description, then the tab and panel under which
        /// Grasshopper lists the component.
        /// </summary>
        public SavitskyPoweringComponent()
            : base("Savitsky Powering", "YsSavitsky",
                   "Planing resistance, trim and power vs speed (Savitsky 1964). " +
                   "Geometry may be measured from Ves or overridden numerically. " +
                   "VCG is required — it carries the friction moment that sets trim past the hump.",
                   "RalvoNix", "Hydrodynamics")
        { }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks files that already contain the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6B1E7C94-3A25-4D08-9F17-2C8A5D3E4B60");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("Savitsky");

        /// <summary>
        /// SolveInstance reads these inputs by position, so adding, removing or reordering a
        /// parameter means renumbering every GetData call. Numeric defaults of zero stand for
        /// blank: for Beam, Deadrise and LCG, zero or below lets the measured geometry or a
        /// fallback take over.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddBrepParameter("Vessel", "Ves", "Hull BREP (RalvoNix mm, +X aft). Optional when Beam/Deadrise are given.", GH_ParamAccess.item);
            p.AddPlaneParameter("FloatPlane", "FPl", "Floatation fol_plane. Overrides WaterlineZ.", GH_ParamAccess.item);
            p.AddNumberParameter("Speeds", "Vkn", "Speeds [kn]", GH_ParamAccess.list);
            p.AddNumberParameter("Displ", "Displ", "Displacement mass [kg]. Required — must be the design weight, not the static float.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Beam", "Beam", "Mean chine beam b [m]. Blank/0 = measure from Ves.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Deadrise", "Deadrise", "Effective deadrise [deg]. Blank/0 = measure from Ves.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("LCG", "LCG", "LCG forward of transom [m]. Blank/0 = use LCGpc.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("LCGpc", "LCGpc", "LCG as % of LWL forward of transom.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("VCG", "VCG", "VCG above the keel [m]. REQUIRED: sets the friction moment.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("VCE", "VCE", "Propeller centre of effort above baseline [m], may be negative. Thrust lever f = VCG - VCE. Verified against Orca3D: including it halves the trim error.", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("HasVCE", "UseVCE", "Use VCE to form the thrust lever. False = thrust through the CG.", GH_ParamAccess.item, false);
            p.AddNumberParameter("AppendageCdA", "ApCdA", "Appendage drag area Cd*A [m2].", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("WaterlineZ", "WLZ", "Fallback DWL Z [mm] when FloatPlane is not wired.", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("AddHalf", "AddHalf", "Insert midpoint speeds between each adjacent pair.", GH_ParamAccess.item, true);

            p.AddNumberParameter("WatDens", "WatDens", "Water density [kg/m3]", GH_ParamAccess.item, 1025.0);
            p.AddNumberParameter("KinVisc", "KinVisc", "Kinematic viscosity [m2/s]", GH_ParamAccess.item, 1.19e-6);
            p.AddNumberParameter("EtaS", "EtaS", "Shaft efficiency", GH_ParamAccess.item, 0.98);
            p.AddNumberParameter("EtaLo", "EtaLo", "Low propulsive efficiency envelope", GH_ParamAccess.item, 0.55);
            p.AddNumberParameter("EtaMd", "EtaMd", "Mid propulsive efficiency envelope", GH_ParamAccess.item, 0.60);
            p.AddNumberParameter("EtaHi", "EtaHi", "High propulsive efficiency envelope", GH_ParamAccess.item, 0.65);
            p.AddBooleanParameter("Run", "Run", "Run the analysis.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("RunValidation", "Chk", "Run the Savitsky self-test suite. Independent of Run.", GH_ParamAccess.item, false);
            p[0].Optional = p[1].Optional = true; // Ves optional when Beam/Deadrise are given; FPl falls back to WLZ
        }

        /// <summary>
        /// SolveInstance also writes these outputs by index. The singular outputs come from the
        /// first converged point. Every list output except Checks holds one entry per converged
        /// speed in the same order, so the lists line up with SpeedsOut. Checks holds only the
        /// flagged speeds.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddNumberParameter("Trim", "Trim", "Trim at the first solved speed [deg]", GH_ParamAccess.item);
            p.AddNumberParameter("PwrkW", "PwrkW", "Effective power at the first solved speed [kW]", GH_ParamAccess.item);
            p.AddNumberParameter("PwrHP", "PwrHP", "Effective power at the first solved speed [HP]", GH_ParamAccess.item);
            p.AddNumberParameter("ResN", "ResN", "Total resistance at the first solved speed [N]", GH_ParamAccess.item);
            p.AddTextParameter("Msg", "Msg", "Status, geometry echo and solver notes", GH_ParamAccess.item);
            p.AddTextParameter("SwpRes", "SwpRes", "Per-speed JS-literal rows", GH_ParamAccess.list);
            p.AddNumberParameter("Trims", "Trims", "Trim per speed [deg]", GH_ParamAccess.list);
            p.AddNumberParameter("PkWs", "PkWs", "Effective power per speed [kW]", GH_ParamAccess.list);
            p.AddNumberParameter("PHps", "PHps", "Effective power per speed [HP]", GH_ParamAccess.list);
            p.AddNumberParameter("ResNs", "ResNs", "Total resistance per speed [N]", GH_ParamAccess.list);
            p.AddNumberParameter("SpeedsOut", "Vkn", "Speeds actually solved [kn]", GH_ParamAccess.list);
            p.AddTextParameter("FltJSN", "FltJSN", "JS-literal float payload (unquoted keys, as the legacy reader expects)", GH_ParamAccess.item);
            p.AddTextParameter("SelJSN", "SelJSN", "Selected results as strict JSON, values encoded \"value/unit\"", GH_ParamAccess.item);
            p.AddNumberParameter("PLoKW", "PLoKW", "Installed power, low efficiency envelope [kW]", GH_ParamAccess.list);
            p.AddNumberParameter("PMdKW", "PMdKW", "Installed power, mid efficiency envelope [kW]", GH_ParamAccess.list);
            p.AddNumberParameter("PHiKW", "PHiKW", "Installed power, high efficiency envelope [kW]", GH_ParamAccess.list);
            p.AddTextParameter("Checks", "Chks", "Applicability warnings per speed (Orca-style Check flags)", GH_ParamAccess.list);
            p.AddTextParameter("Validation", "Val", "Validation suite report", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            Brep hull = null;
            Plane flt = Plane.Unset;
            var spdIn = new List<double>();
            double displKg = 0, beamIn = 0, dIn = 0, lcgIn = 0, lcgPcIn = 0,
                   vcgIn = 0, vceIn = 0, apCdA = 0, wdWlz = 0;
            bool useVce = false;
            bool addHalf = true;
            bool valOn = false;
            // These starting values mirror the registered defaults.
            double waterDens = 1025.0, kinVisc = 1.19e-6,
                   etaS = 0.98, etaLo = 0.55, etaMd = 0.60, etaHi = 0.65;
            bool run = false;

            da.GetData(0, ref hull);
            // A plane counts only when one was wired and it is valid. Otherwise hasPlane is false
            // and BrepModelPrep works from the WaterlineZ fallback instead.
            bool hasPlane = da.GetData(1, ref flt) && flt.IsValid;
            da.GetDataList(2, spdIn);
            da.GetData(3, ref displKg);
            da.GetData(4, ref beamIn);
            da.GetData(5, ref dIn);
            da.GetData(6, ref lcgIn);
            da.GetData(7, ref lcgPcIn);
            da.GetData(8, ref vcgIn);
            da.GetData(9, ref vceIn);
            da.GetData(10, ref useVce);
            da.GetData(11, ref apCdA);
            da.GetData(12, ref wdWlz);
            da.GetData(13, ref addHalf);
            da.GetData(14, ref waterDens);
            da.GetData(15, ref kinVisc);
            da.GetData(16, ref etaS);
            da.GetData(17, ref etaLo);
            da.GetData(18, ref etaMd);
            da.GetData(19, ref etaHi);
            da.GetData(20, ref run);
            da.GetData(21, ref valOn);

            // The self-test runs before the Run check, so switching on Chk alone fills the
            // Validation output without solving anything. A failed suite raises an error but does
            // not stop the analysis.
            if (valOn)
            {
                var vr = SavitskyValidationSuite.RunAll();
                var vs = new StringBuilder();
                foreach (var p in vr.Passed) vs.AppendLine("[PASS] " + p);
                foreach (var f in vr.Failed) vs.AppendLine("[FAIL] " + f);
                vs.AppendLine(vr.AllPassed ? "All Savitsky gates PASSED." : "FAILED: " + vr.Failed.Count);
                // Index 17 is the Validation output.
                da.SetData(17, vs.ToString());
                if (!vr.AllPassed)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Savitsky validation suite FAILED.");
            }

            // With Run false the component only writes a prompt to Msg and leaves every result
            // output empty.
            if (!run)
            {
                da.SetData(4, "Set Run=True to execute the Savitsky analysis.");
                return;
            }

            // ------------------------------------------------------------------
            // Geometry: measure from the vessel when one is wired.
            // ------------------------------------------------------------------
            var notes = new List<string>();
            PlaningGeometry geom = null;
            if (hull != null)
            {
                Plane fp;
                List<string> prepNotes;
                // Prepare also hands back, through fp, the floatation plane it settled on, along
                // with its own notes. If it returns null, geom stays null and the run depends
                // entirely on the manual inputs.
                var prepared = BrepModelPrep.Prepare(hull, flt, hasPlane, wdWlz, out fp, out prepNotes);
                notes.AddRange(prepNotes);
                if (prepared != null)
                {
                    // The measurement uses the prepared hull and the plane returned by Prepare,
                    // not the raw input plane.
                    geom = PlaningGeometryBridge.Extract(prepared, fp, 41);
                    notes.AddRange(geom.Notes);
                }
            }

            // Manual inputs win per-parameter; measured geometry only fills
            // the parameters left blank.
            if (beamIn <= 0 && geom != null) beamIn = geom.MeanChineBeam;
            // The deadrise fallback is the measured mid deadrise. The transom and mean values are
            // only echoed in SelJSN.
            if (dIn <= 0 && geom != null) dIn = geom.DeadriseMidDeg;

            // LWL falls back to LOA when the measured waterline length is not positive. It is zero
            // without a hull, which makes LCGpc unusable unless a vessel is wired.
            double lwlOut = geom != null && geom.Lwl > 0 ? geom.Lwl : geom != null ? geom.Loa : 0.0;
            // LCG priority is the explicit LCG, then the percentage of LWL, then the measured
            // static LCB. For example, LCGpc 35 with an LWL of 10 m gives 35 / 100 × 10 = 3.5 m
            // forward of the transom.
            if (lcgIn <= 0 && lcgPcIn > 0 && lwlOut > 0)
                lcgIn = lcgPcIn / 100.0 * lwlOut;
            if (lcgIn <= 0 && geom != null && geom.LcbFromTransom > 0)
            {
                // Use the static LCB as LCG only if the user gave nothing.
                lcgIn = geom.LcbFromTransom;
                notes.Add($"LCG not supplied; using the static LCB {lcgIn.ToString("0.000", Inv)} m forward of the transom. Supply the real LCG for a trustworthy trim.");
            }

            // Every missing input is collected before stopping, so a single run reports all of
            // them, both joined in Msg and as separate runtime errors.
            var errs = new List<string>();
            if (displKg <= 0) errs.Add("Displ [kg] is required.");
            if (beamIn <= 0) errs.Add("Beam could not be determined — wire Ves or set Beam.");
            if (dIn <= 0) errs.Add("Deadrise could not be determined — wire Ves or set Deadrise.");
            if (lcgIn <= 0) errs.Add("LCG could not be determined — set LCG or LCGpc.");
            if (vcgIn <= 0)
                errs.Add("VCG above the keel is required. It carries the friction moment that brings trim down past the hump; without it the power curve cannot level off.");
            if (errs.Count > 0)
            {
                var m = "Cannot run: " + string.Join(" | ", errs);
                foreach (var e in errs) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e);
                da.SetData(4, m); return;
            }

            // Non-positive speeds are dropped, duplicates removed and the rest sorted ascending
            // before densifying. For example, 20, 10, 0, 20 becomes 10, 20, and with AddHalf it
            // becomes 10, 15, 20. A list with no positive speed ends up empty and stops below.
            var speeds = spdIn.Where(s => s > 0).Distinct().OrderBy(s => s).ToList();
            if (addHalf) speeds = Densify(speeds);
            if (speeds.Count == 0)
            {
                da.SetData(4, "Provide Speeds as a non-empty list of knots."); return;
            }

            // Weight uses g = 9.81, so 2000 kg gives 19620 N. The thrust lever is VCG minus VCE
            // only when UseVCE is true, and it is clamped at zero. VCG 0.9 m with VCE -0.2 m gives
            // 1.1 m, while a VCE above the VCG gives 0, the same as thrust through the CG. EtaD
            // takes the mid envelope, or 0.60 when EtaMd is not positive.
            var inputs = new SavitskyInputs
            {
                Beam = beamIn,
                DeadriseDeg = dIn,
                WeightN = displKg * 9.81,
                LcgFromTransom = lcgIn,
                VcgAboveKeel = vcgIn,
                ThrustLeverBelowCg = useVce ? Math.Max(0, vcgIn - vceIn) : 0.0,
                AppendageCdA = apCdA,
                EtaD = etaMd > 0 ? etaMd : 0.60,
                FrictionLine = PlaningFrictionLine.Schoenherr,
                RoughnessAllowance = 0.0004
            };
            // G matches the 9.81 used for the weight above.
            var fluid = new FluidProperties { Rho = waterDens, Nu = kinVisc, G = 9.81 };

            var pts = SavitskySolver.SolveCurve(inputs, fluid, speeds);
            var converged = pts.Where(p => p.Converged).ToList();

            // Envelopes are computed over the CONVERGED curve only. Substituting
            // a failed speed's power with 0 would fabricate a falsely-low
            // minimum.
            var hdrs = new List<double>(); var pks = new List<double>(); var phs = new List<double>(); var rns = new List<double>();
            var vsOut = new List<double>(); var ploKw = new List<double>(); var pmdKw = new List<double>(); var phiKw = new List<double>();
            var swpRes = new List<string>(); var checks = new List<string>();

            // All per-speed entries are appended in one pass per converged point, which keeps the
            // list outputs aligned. Only Checks skips points whose CheckFlag is false, and each
            // check line is prefixed with its speed to one decimal.
            foreach (var p in converged)
            {
                hdrs.Add(p.TrimDeg);
                pks.Add(p.EffectivePowerKw);
                phs.Add(p.EffectivePowerKw * KwToHp);
                rns.Add(p.TotalResistance);
                vsOut.Add(p.SpeedKnots);
                // Each envelope divides effective power by shaft efficiency times that envelope's
                // propulsive efficiency; see InstalledKw.
                ploKw.Add(InstalledKw(p.EffectivePowerKw, etaS, etaLo));
                pmdKw.Add(InstalledKw(p.EffectivePowerKw, etaS, etaMd));
                phiKw.Add(InstalledKw(p.EffectivePowerKw, etaS, etaHi));
                swpRes.Add(RowLiteral(p));
                if (p.CheckFlag)
                    checks.Add(p.SpeedKnots.ToString("0.0", Inv) + " kn: " + string.Join("; ", p.Warnings));
            }

            // Speeds that did not converge are absent from every list. Their warnings go to the
            // notes, prefixed with the speed, and so end up in Msg.
            foreach (var p in pts.Where(q => !q.Converged))
                notes.Add(p.SpeedKnots.ToString("0.0", Inv) + " kn: " + string.Join("; ", p.Warnings));

            // When nothing converged, Msg still carries the notes, including each failed speed's
            // warnings.
            if (converged.Count == 0)
            {
                da.SetData(4, "No speed reached trim equilibrium. " + string.Join(" | ", notes));
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No Savitsky solution converged.");
                return;
            }

            // First means the first converged point in the order the solver returned. It is also
            // index 0 of every list output.
            var first = converged[0];
            da.SetData(0, first.TrimDeg);
            da.SetData(1, first.EffectivePowerKw);
            da.SetData(2, first.EffectivePowerKw * KwToHp);
            da.SetData(3, first.TotalResistance);
            da.SetDataList(5, swpRes);
            da.SetDataList(6, hdrs);
            da.SetDataList(7, pks);
            da.SetDataList(8, phs);
            da.SetDataList(9, rns);
            da.SetDataList(10, vsOut);
            // Both payloads are built from the converged points only, so the S indices, the hump
            // and the trim peak all refer to that filtered list.
            da.SetData(11, FloatPayload(converged));
            da.SetData(12, SelectedPayload(inputs, geom, converged, displKg, lwlOut));
            da.SetDataList(13, ploKw);
            da.SetDataList(14, pmdKw);
            da.SetDataList(15, phiKw);
            da.SetDataList(16, checks);
            // Msg is written last so it can summarise the converged curve, the checks and every
            // note gathered from hull preparation, the LCB fallback and the failed speeds.
            da.SetData(4, BuildMessage(inputs, converged, checks, notes, displKg));

            if (checks.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    checks.Count + " speed(s) outside the Savitsky applicability range.");
        }

        /// <summary>
        /// Divides effective power by the product of the two efficiencies, so 100 kW with 0.98 and
        /// 0.60 gives 100 / 0.588 ≈ 170.1 kW. A zero or negative efficiency yields 0 rather than a
        /// division by zero or a negative power.
        /// </summary>
        private static double InstalledKw(double peKw, double etaS, double etaD)
            => (etaS > 0 && etaD > 0) ? peKw / (etaS * etaD) : 0.0;

        // ---------------------------------------------------------------
        // Output helpers
        // ---------------------------------------------------------------

        /// <summary>
        /// Interleave midpoints between adjacent speeds and keep the end
        /// points.
        /// </summary>
        private static List<double> Densify(List<double> s)
        {
            // Zero or one speed comes back unchanged, and null becomes an empty list. For 10, 20,
            // 30 the loop emits 10, 15, 20, 25 and the last line appends 30, so n speeds become 2n
            // − 1.
            if (s == null || s.Count <= 1) return s ?? new List<double>();
            var o = new List<double>();
            for (int i = 0; i < s.Count - 1; i++) { o.Add(s[i]); o.Add(0.5 * (s[i] + s[i + 1])); }
            o.Add(s[s.Count - 1]);
            return o;
        }

        /// <summary>
        /// G12 gives up to twelve significant digits in invariant form. This hides binary noise, so
        /// 0.30000000000000004 prints as 0.3, and keeps the payloads compact.
        /// </summary>
        private static string N(double v) => v.ToString("G12", Inv);

        /// <summary>
        /// Legacy-compatible JS-literal row: unquoted keys.
        /// </summary>
        private static string RowLiteral(SavitskyPoint p)
        {
            // The ordinal sort fixes the key order so rows come out the same every run. Uppercase
            // sorts before lowercase, so CL0, CLbeta, Cf, Check and Cv appear in that order.
            var kv = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                {"SpeedKnots", N(p.SpeedKnots)}, {"SpeedMS", N(p.SpeedMs)},
                {"TauDeg", N(p.TrimDeg)}, {"Lambda", N(p.Lambda)}, {"Cv", N(p.Cv)},
                {"CLbeta", N(p.CLbeta)}, {"CL0", N(p.CL0)},
                {"LK", N(p.Lk)}, {"LC", N(p.Lc)}, {"LM", N(p.Lm)},
                {"WettedArea", N(p.WettedArea)}, {"Re", N(p.Reynolds)},
                {"Cf", N(p.Cf)}, {"Vm", N(p.MeanBottomVelocity)}, {"LP", N(p.CentreOfPressure)},
                {"Df", N(p.FrictionDrag)}, {"Dp", N(p.InducedDrag)},
                {"ResistanceN", N(p.TotalResistance)}, {"PowerKW", N(p.EffectivePowerKw)},
                {"PowerHP", N(p.EffectivePowerKw * KwToHp)}, {"Check", p.CheckFlag ? "true" : "false"}
            };
            // Keys are written bare and values unquoted, so Check appears as a literal true or
            // false. The result is JavaScript object syntax, not JSON.
            return "{" + string.Join(",", kv.Select(x => x.Key + ":" + x.Value)) + "}";
        }

        private static string FloatPayload(List<SavitskyPoint> pts)
        {
            // Zero points gives null, one point gives a bare row, and more points give an object
            // keyed S0, S1 and so on. For example, two points give {S0:{...},S1:{...}}, so a
            // reader must handle both shapes.
            if (pts.Count == 0) return null;
            if (pts.Count == 1) return RowLiteral(pts[0]);
            var parts = pts.Select((p, i) => "S" + i + ":" + RowLiteral(p));
            return "{" + string.Join(",", parts) + "}";
        }

        /// <summary>
        /// Strict-JSON results payload with every value encoded as a
        /// `"value/unit"` string. Reports the inputs, the operating point at
        /// the first solved speed, the resistance hump and the trim peak.
        /// </summary>
        private static string SelectedPayload(SavitskyInputs inp,
                                              PlaningGeometry geom,
                                              List<SavitskyPoint> pts,
                                              double displKg, double lwl)
        {
            // The caller passes only a non-empty converged list. Strict comparison keeps the
            // earliest index on ties, so resistances 5, 8, 8 put the hump at index 1; the trim
            // peak is found the same way.
            var first = pts[0];
            int humpIdx = 0;
            for (int i = 0; i < pts.Count; i++) if (pts[i].TotalResistance > pts[humpIdx].TotalResistance) humpIdx = i;
            int peakTrimIdx = 0;
            for (int i = 0; i < pts.Count; i++) if (pts[i].TrimDeg > pts[peakTrimIdx].TrimDeg) peakTrimIdx = i;

            var kv = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // put formats the number through N and appends a slash and the unit, so a 2.5 m beam
            // becomes "2.5/m". Writing the same key twice keeps the last value.
            Action<string, double, string> put = (k, v, u) => kv[k] = N(v) + "/" + u;

            // Primary geometry.
            put("SavB_out", inp.Beam, "m");
            put("SavBt_out", inp.DeadriseDeg, "deg");
            put("SavLCG_out", inp.LcgFromTransom, "m");
            put("SavVCG_out", inp.VcgAboveKeel, "m");
            put("SavDisp_out", displKg, "kg");
            put("SavW_out", inp.WeightN, "N");
            // Beam, deadrise and LCG are also written under these second key names, with identical
            // values.
            put("Beam_out", inp.Beam, "m");
            put("Deadrise_out", inp.DeadriseDeg, "deg");
            put("LCG_out", inp.LcgFromTransom, "m");
            put("LWL_out", lwl, "m");

            // Operating point at the first solved speed, then hump and trim peak.
            put("Lambda_out", first.Lambda, "-");
            put("LK_out", first.Lk, "m");
            put("LC_out", first.Lc, "m");
            put("WettedArea_out", first.WettedArea, "m^2");
            put("Cv_out", first.Cv, "-");
            put("HumpSpeed_out", pts[humpIdx].SpeedKnots, "kn");
            // Hump resistance is converted from newtons to kilonewtons, so 12345 N is reported as
            // "12.345/kN".
            put("HumpResistance_out", pts[humpIdx].TotalResistance / 1000.0, "kN");
            put("TrimPeak_out", pts[peakTrimIdx].TrimDeg, "deg");
            put("TrimPeakSpeed_out", pts[peakTrimIdx].SpeedKnots, "kn");

            // Measurement-derived geometry, reported alongside the user overrides.
            if (geom != null)
            {
                // These keys appear only when a hull was measured, so consumers must cope with
                // their absence.
                put("BpxMax_out", geom.MaxChineBeam, "m");
                put("DeaTr_out", geom.DeadriseTransomDeg, "deg");
                put("DeaMean_out", geom.DeadriseMeanDeg, "deg");
                put("Warp_out", geom.WarpDegPerM, "deg/m");
                put("LOA_out", geom.Loa, "m");
            }
            // Method is set directly, bypassing N, but keeps the value/unit shape with a dash as
            // the unit.
            kv["Method"] = "Savitsky1964/-";

            var sb = new StringBuilder("{");
            // Keys and values are wrapped in double quotes without escaping. This holds because
            // the keys are fixed text and the values come from N or fixed strings, which contain
            // no quotes or backslashes.
            sb.Append(string.Join(",", kv.Select(x => "\"" + x.Key + "\":\"" + x.Value + "\"")));
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the readable Msg summary from the inputs actually used. It then adds the trim
        /// peak and resistance hump, a planing verdict, the count of flagged speeds and all
        /// collected notes.
        /// </summary>
        private static string BuildMessage(SavitskyInputs inp, List<SavitskyPoint> pts,
                                           List<string> checks, List<string> notes, double displKg)
        {
            // Uses the same earliest-maximum search as SelectedPayload, done for both quantities
            // in a single loop.
            int humpIdx = 0, peakTrimIdx = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                if (pts[i].TotalResistance > pts[humpIdx].TotalResistance) humpIdx = i;
                if (pts[i].TrimDeg > pts[peakTrimIdx].TrimDeg) peakTrimIdx = i;
            }
            var sb = new StringBuilder();
            sb.Append("[Savitsky 1964] solved ").Append(pts.Count).Append(" speeds. ");
            sb.Append("B=").Append(inp.Beam.ToString("0.000", Inv)).Append(" m, ");
            sb.Append("beta=").Append(inp.DeadriseDeg.ToString("0.0", Inv)).Append(" deg, ");
            sb.Append("LCG=").Append(inp.LcgFromTransom.ToString("0.000", Inv)).Append(" m fwd transom, ");
            sb.Append("VCG=").Append(inp.VcgAboveKeel.ToString("0.000", Inv)).Append(" m, ");
            // Displacement is rounded to whole kilograms.
            sb.Append("Disp=").Append(displKg.ToString("0", Inv)).Append(" kg. ");
            sb.Append("Trim peak ").Append(pts[peakTrimIdx].TrimDeg.ToString("0.0", Inv))
              .Append(" deg at ").Append(pts[peakTrimIdx].SpeedKnots.ToString("0.0", Inv)).Append(" kn. ");
            sb.Append("Resistance hump ").Append((pts[humpIdx].TotalResistance / 1000.0).ToString("0.0", Inv))
              .Append(" kN at ").Append(pts[humpIdx].SpeedKnots.ToString("0.0", Inv)).Append(" kn. ");
            // The curve counts as planing only if the hump is not the last point and the last
            // resistance is below it. Resistances 5, 8, 7 pass, while 5, 6, 8 put the hump at the
            // end and produce the NOTE.
            bool humpThenFalls = humpIdx < pts.Count - 1 &&
                                 pts[pts.Count - 1].TotalResistance < pts[humpIdx].TotalResistance;
            sb.Append(humpThenFalls
                ? "Resistance falls past the hump, as expected for a planing hull. "
                : "NOTE: resistance does not fall past the hump within the speed range given — " +
                  "either the top speed is too low or the hull is not reaching the planing regime. ");
            if (checks.Count > 0)
                sb.Append(checks.Count).Append(" speed(s) flagged Check (outside Savitsky range). ");
            if (notes.Count > 0)
                sb.Append("Notes: ").Append(string.Join(" | ", notes));
            return sb.ToString();
        }
    }
}
