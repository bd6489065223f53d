/*
 * Cuts planing steps into a hull Brep and passes the hull through unchanged when Run is off or no
 * steps are asked for. SolveInstance reads every input, picks the bottom panel, derives datums
 * from it and measures deadrise. It then builds the general and per-step specs, with JSON taking
 * precedence over the pins for each step index, and goes through curves, lead curves, cutters, the
 * Boolean cut and the bay surfaces in that order. Each stage returns through Fail or Finish, so
 * the log always reaches output 5. Output 0 is set to the input vessel first, so every early
 * return still passes the hull through.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RalvoNix.Common.Gh;
using RalvoNix.Gh;
using RalvoNix.Powering.Steps;

namespace RalvoNix.Gh.Performance
{
    /// <summary>
    /// Cuts up to three planing steps into a hull, from the two JSON packs.
    /// </summary>
    public class PerfStepsComponent : GH_Component
    {
        public PerfStepsComponent() : base("Performance Steps", "PerfStep",
            "Cuts 1-3 planing steps into the hull, from the JSgen/JSstp JSONs or from the loose pins. " +
            "Outputs the stepped hull, HH data for the rails, the sweep curves and the deadrise labels.",
            "RalvoNix", "Performance") { }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// orphans existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3F7C2A91-5D4E-4B8A-9C61-2E8F0A7B4D15");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => RalvoNixGhIcon.For("PerfStep");

        /// <summary>
        /// SolveInstance reads these inputs by index 0-14, so their order here must match the
        /// indices used there.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddGenericParameter("Vessel", "VesselO", "Hull solid (Model Object or Brep).", GH_ParamAccess.item);
            p.AddGenericParameter("MajorPanels", "MajPnls", "Major hull panels (Model Objects). The '*Bottom*' one on +Y is stepped.", GH_ParamAccess.list);
            p.AddTextParameter("GeneralJSON", "JSgen", "General step JSON from JsonPack, by position: riser angle <deg>, step radius <mm>. Overrides SAngle and SRadius.", GH_ParamAccess.item);
            p.AddTextParameter("StepJSON", "JSstp", "One JSON per step from JsonPack, by position: station %LWL-aft, depth @ CL, depth @ chine, chine fwd/back, step angle, lead-in. Overrides the per-step pins below.", GH_ParamAccess.tree);
            p.AddNumberParameter("StepAngle", "SAngle", "Angle of the step risers from vertical, degrees. Used when JSgen is empty.", GH_ParamAccess.item, 15.0);
            p.AddNumberParameter("StepRadius", "SRadius", "Fillet radius along the top of the step, mm. Used when JSgen is empty.", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("StationPct", "StaPct", "Per step: fore-aft position as a percentage of LWL, measured aft from the forward end of the waterline. 1-3 items.", GH_ParamAccess.list);
            p.AddNumberParameter("DepthCL", "DCl", "Per step: depth of the step at the centreline (keel), mm.", GH_ParamAccess.list);
            p.AddNumberParameter("DepthChine", "DCh", "Per step: depth of the step where it meets the chine, mm.", GH_ParamAccess.list);
            p.AddNumberParameter("CurveAmount", "CrvAmt", "Per step: how far the step is pulled forward (+) or aft (-) at the chine relative to the centreline, mm. Sets how curved the step line is in plan.", GH_ParamAccess.list);
            p.AddNumberParameter("StepAngleV", "StAngl", "Per step: sweep of the step line away from the athwartships station, degrees. 0 = square across the hull.", GH_ParamAccess.list);
            p.AddNumberParameter("LeadIn", "LeadIn", "Per step: lead-in blend factor, 0-1, along the bay ahead of the step. Lead-out is always 1 - lead-in.", GH_ParamAccess.list);
            p.AddIntegerParameter("Steps", "Steps", "Number of steps to cut, 0-3. 0 = no steps, hull passes through with bays and deadrise only.", GH_ParamAccess.item, 0);
            p.AddGenericParameter("TextSet", "Ts", "Text settings for the deadrise labels (first item used).", GH_ParamAccess.list);
            p.AddBooleanParameter("Run", "Run", "Run the steps. Feed NOT(HullType) AND Performance-on. False = pass the hull through.", GH_ParamAccess.item, false);
            // Making every input optional lets the solve run with nothing wired, so each missing
            // value has to be handled in SolveInstance.
            for (int i = 0; i < p.ParamCount; i++) p[i].Optional = true;
        }

        /// <summary>
        /// SolveInstance, Fail and Finish write these outputs by index 0-5, so their order is
        /// fixed.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddGenericParameter("Vessel", "VesselO", "Stepped hull as a Model Object '<name> stepped' (the input hull when not run or not solid).", GH_ParamAccess.item);
            p.AddBooleanParameter("Solid", "Solid", "True when the stepped hull is a closed solid.", GH_ParamAccess.item);
            p.AddGenericParameter("HHData", "HHData", "Rails data: {0;0} 0, {0;1} HH panels, {0;2} steps, {0;3} step cutters, {0;4} bay surfaces (Model Objects).", GH_ParamAccess.tree);
            p.AddGenericParameter("Sweep", "Sweep", "Sweep curves as Model Objects on G-hull-ctrl: one per step riser base, then the transom.", GH_ParamAccess.list);
            p.AddGenericParameter("Deadrise", "Drise", "{0} Model text labels (M-anno), {1} midship point of each section curve, {2} deadrise angle in whole degrees. Two items per branch: 25 % aft, then transom.", GH_ParamAccess.tree);
            p.AddTextParameter("Message", "Msg", "Log: datums, per-step cut, bay checks, timings.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            // One stopwatch serves the whole solve, so each logged stage time is cumulative from
            // the start, not the length of that stage.
            var sw = Stopwatch.StartNew();
            var log = new List<string>();

            IGH_Goo vesselGoo = null;
            var panelGoos = new List<IGH_Goo>();
            string genJson = null;
            GH_Structure<GH_String> jsonTree;
            double stepAngle = 0, stepRadius = 0;
            var stationPct = new List<double>();
            var dCl = new List<double>();
            var dCh = new List<double>();
            var crvAmt = new List<double>();
            var stAngl = new List<double>();
            var leadIn = new List<double>();
            int nSteps = 0;
            var tsGoo = new List<IGH_Goo>();
            bool run = false;

            // The return values are ignored, so an input with no data leaves its local at the
            // initial value above or at the parameter's default.
            da.GetData(0, ref vesselGoo);
            da.GetDataList(1, panelGoos);
            da.GetData(2, ref genJson);
            da.GetDataTree(3, out jsonTree);
            da.GetData(4, ref stepAngle);
            da.GetData(5, ref stepRadius);
            da.GetDataList(6, stationPct);
            da.GetDataList(7, dCl);
            da.GetDataList(8, dCh);
            da.GetDataList(9, crvAmt);
            da.GetDataList(10, stAngl);
            da.GetDataList(11, leadIn);
            da.GetData(12, ref nSteps);
            da.GetDataList(13, tsGoo);
            da.GetData(14, ref run);
            // Output 0 is set to the input hull first, so every early return passes it through;
            // only a solid cut result overwrites it later.
            da.SetData(0, vesselGoo);

            var hull = ModelObjectIo.BrepOf(vesselGoo);
            if (!run || hull == null)
            {
                // Even on pass-through, Solid reports whether the input hull is closed, and it is
                // false when no Brep could be read.
                da.SetData(1, hull != null && hull.IsSolid);
                Finish(da, run ? "No vessel Brep." : "Run is off - hull passed through.", log, sw);
                return;
            }

            const double planarity = 0.01;
            // Falls back to 0.1 when there is no active document.
            double abs = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.1;
            string vesselName = ModelObjectIo.NameOf(vesselGoo) ?? "Vessel";
            int layer = ModelObjectIo.LayerIndexOf(vesselGoo);

            Brep bottom = null;
            foreach (var goo in panelGoos)
            {
                string name = ModelObjectIo.NameOf(goo) ?? "";
                // The name match is case-insensitive and on a substring, and the first matching
                // panel whose bounding-box centre has Y > 0 wins. Panels centred at Y = 0 or below
                // are skipped.
                if (name.IndexOf("Bottom", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var b = ModelObjectIo.BrepOf(goo);
                if (b == null || b.GetBoundingBox(true).Center.Y <= 0) continue;
                bottom = b; log.Add("Bottom panel: " + name); break;
            }
            if (bottom == null) { Fail(da, "No '*Bottom*' panel on +Y in MajPnls.", log, sw); return; }

            log.Add($"Inputs read: {sw.ElapsedMilliseconds} ms");

            var d = StepGeometry.Datums(hull, bottom, abs, log, out string err);
            if (d == null) { Fail(da, err, log, sw); return; }
            log.Add($"Datums: {sw.ElapsedMilliseconds} ms");

            // Deadrise is measured before the specs are read, so the deadrise tree is output even
            // when no steps are cut.
            var dr = Deadrise.Measure(d, abs);
            log.Add($"Deadrise: {sw.ElapsedMilliseconds} ms");
            var driseTree = BuildDriseTree(dr, tsGoo);

            // ---- JGen ----
            StepGeneral g;
            // A blank or whitespace-only JSgen counts as empty, so SAngle and SRadius are used
            // instead.
            if (!string.IsNullOrWhiteSpace(genJson))
            {
                g = StepJson.General(genJson, out err);
                if (g == null) { Fail(da, err, log, sw); return; }
                log.Add("JGen: from JSON - keys (by position): " + string.Join(", ", g.Keys));
            }
            else
            {
                g = StepJson.FromPins(stepAngle, stepRadius);
                log.Add($"JGen: from pins - SAngle {stepAngle}, SRadius {stepRadius}");
            }

            // ---- JStep i ----
            var stepJsons = jsonTree == null
                ? new List<string>()
                : jsonTree.AllData(true).Select(x => ((GH_String)x).Value).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            // Pins only cover step indices present in every pin list, so the shortest list wins.
            // With list lengths 3, 3, 2, 3, 3, 3, pinCount is 2.
            int pinCount = new[] { stationPct.Count, dCl.Count, dCh.Count, crvAmt.Count, stAngl.Count, leadIn.Count }.Min();
            // This clamps the step count to 0 and to however many steps JSON or pins can supply.
            // With Steps = 3, one JSON and pinCount 2, n is 2: step 1 comes from the JSON and step
            // 2 from pin index 1.
            int n = Math.Max(0, Math.Min(nSteps, Math.Max(stepJsons.Count, pinCount)));

            var specs = new List<StepSpec>();
            for (int i = 0; i < n; i++)
            {
                StepSpec spec;
                // JSON and pins share the index i, so pin values at an index that a JSON covers
                // are ignored.
                if (i < stepJsons.Count)
                {
                    spec = StepJson.Step(stepJsons[i], out err);
                    if (spec == null) { Fail(da, $"Step {i + 1}: {err}", log, sw); return; }
                }
                else
                {
                    string missing = MissingPin(i, stationPct, dCl, dCh, crvAmt, stAngl, leadIn);
                    if (missing != null)
                    {
                        Fail(da, $"Step {i + 1}: no JSON and {missing} has only " +
                                 $"{PinCount(missing, stationPct, dCl, dCh, crvAmt, stAngl, leadIn)} item(s).", log, sw);
                        return;
                    }
                    spec = StepJson.FromPins(stationPct[i], dCl[i], dCh[i], crvAmt[i], stAngl[i], leadIn[i]);
                }
                specs.Add(spec);
            }
            // Only the first spec's keys are logged, on the assumption that all specs share one
            // key layout.
            if (specs.Count > 0) log.Add("Jstep keys (by position): " + string.Join(", ", specs[0].Keys));
            // With n = 2 and one JSON, this logs "1 from JSON, 1 from pins".
            log.Add($"Steps: {Math.Min(n, stepJsons.Count)} from JSON, {Math.Max(0, n - stepJsons.Count)} from pins");

            var hh = new GH_Structure<IGH_Goo>();
            // {0;0} holds 0, {0;1} holds every input panel and {0;2} holds the step count. This is
            // built before the zero-step branch, so both paths share the same head.
            hh.Append(new GH_Integer(0), new GH_Path(0, 0));
            foreach (var goo in panelGoos) hh.Append(goo, new GH_Path(0, 1));
            hh.Append(new GH_Integer(n), new GH_Path(0, 2));

            // 0 steps: hull passes through, only the bay down to the transom (one slab, no cuts).
            if (n == 0)
            {
                // Nothing is cut here, so Solid reflects the input hull.
                da.SetData(1, hull.IsSolid);
                // Creating an empty {0;3} keeps the branch layout the same as when cutters exist.
                hh.EnsurePath(new GH_Path(0, 3));
                // The bottom surface is duplicated so that orienting it leaves the datum surface
                // untouched. If Orient returns null, no bay is added.
                var single = BaySurfaces.Orient(d.BottomSrf.Duplicate() as Surface);
                if (single != null) hh.Append(ModelObjectIo.Create(single.ToBrep(), "Planing Srf0", layer), new GH_Path(0, 4));
                da.SetDataTree(2, hh);
                da.SetDataList(3, new List<IGH_Goo>());
                da.SetDataTree(4, driseTree);
                Finish(da, "Steps = 0 - no steps cut.", log, sw);
                return;
            }

            // ---- Curves ----
            var steps = new List<StepParts>();
            for (int i = 0; i < n; i++)
            {
                // Each step's curves are built from the shared datums, its own spec, the general
                // settings and its index.
                var p = StepGeometry.Curves(d, specs[i], g, i, abs, out err);
                if (p == null) { Fail(da, err, log, sw); return; }
                steps.Add(p);
            }
            log.Add($"Step curves: {sw.ElapsedMilliseconds} ms");

            // Lead curves are built in two passes, with the flag true and then false.
            // Short-circuiting skips the second pass if the first fails, and err then holds the
            // message from whichever pass failed.
            if (!StepGeometry.Leads(d, steps, specs, true, abs, out err) ||
                !StepGeometry.Leads(d, steps, specs, false, abs, out err))
            { Fail(da, err, log, sw); return; }
            log.Add($"Lead-in/out curves: {sw.ElapsedMilliseconds} ms");

            // ---- Cutters ----
            // Each cutter spans the bay from its step to the next step's riser base, or to the transom.
            var cutters = new List<Brep>();
            var cutterXf = new List<Transform>();
            for (int i = 0; i < n; i++)
            {
                // Each cutter runs to the next step's riser base, and the last one runs to the
                // transom. With n = 3: step 1 to step 2, step 2 to step 3, step 3 to the transom.
                var th = i + 1 < n ? steps[i + 1].RiserBase : d.Transom;
                if (!StepGeometry.Cutter(steps[i], th, g, abs, log, out err)) { Fail(da, err, log, sw); return; }

                // The cutter is duplicated so the offset below does not move steps[i].Cutter.
                var cb = steps[i].Cutter.DuplicateBrep();

                // Legacy bay-crossing offset, only when StepGeometry.LegacyKlugeOffset is set.
                var xf = StepGeometry.LegacyKlugeOffset
                    ? Transform.Translation(2.0 * (n - 1 - i), 0, 0)
                    : Transform.Identity;
                cb.Transform(xf);
                // Each step's offset is kept so it can be combined with the transform the Boolean
                // applies.
                cutterXf.Add(xf);
                cutters.Add(cb);
            }
            log.Add($"Cutters built: {sw.ElapsedMilliseconds} ms");

            // ---- Boolean cut ----
            var result = StepBoolean.Cut(hull, cutters, planarity, log, out bool allOk, out var cutApplied);
            var ssXf = new List<Transform>();
            // In RhinoCommon A * B applies B first, so each composed transform is the legacy
            // offset followed by whatever the cut applied to that cutter. This needs cutApplied to
            // hold one entry per step.
            for (int i = 0; i < n; i++) ssXf.Add(cutApplied[i] * cutterXf[i]);

            bool solid = result != null && result.IsSolid;
            // The removed volume is computed only for a solid result and is divided by 1e9, which
            // gives m³ when the model is in mm.
            log.Add($"Stepped: solid={solid}, {result?.Faces.Count ?? 0} faces, removed {(solid ? (hull.GetVolume() - result.GetVolume()) / 1e9 : 0.0):0.000} m3, all steps ok={allOk}");

            da.SetData(1, solid);
            // A non-solid or null result leaves output 0 as the input hull set earlier.
            if (solid) da.SetData(0, ModelObjectIo.Create(result, vesselName + " stepped", layer));

            // ---- Bay surfaces and HH tree ----
            var srfs = BaySurfaces.Build(d, steps, ssXf, log);
            for (int k = 0; k < srfs.Count; k++)
            {
                // Bays are checked against the hull only when the cut produced a solid. The 1.0
                // tolerance is in model units, which the log reports as mm.
                if (solid)
                {
                    double maxDev, inFrac;
                    BaySurfaces.Check(srfs[k], result, 1.0, out maxDev, out inFrac);
                    // Bay 0 is labelled bow and bay k is labelled step k. The sample fraction is
                    // shown as a percentage.
                    log.Add($"Bay {k} ({(k == 0 ? "bow" : "step " + k)}): {inFrac * 100:0}% of samples on the hull within 1 mm, max {maxDev:0.00} mm");
                }
                hh.Append(ModelObjectIo.Create(srfs[k].ToBrep(), "Planing Srf" + k, layer), new GH_Path(0, 4));
            }
            // Cutters go to {0;3} as bare Breps, the offset duplicates, unlike the bays, which
            // become Model Objects.
            foreach (var cb in cutters) hh.Append(new GH_Brep(cb), new GH_Path(0, 3));
            da.SetDataTree(2, hh);

            // Sweep curves go on G-hull-ctrl.
            var gCtrl = ModelObjectIo.LayerByName("G-hull-ctrl");
            // The sweep list is the n riser bases followed by a duplicate of the transom passed
            // through StepGeometry.PlusY. With n = 2 that gives Sweep Crv 1 to 3.
            var sweepCurves = steps.Select(s => s.RiserBase)
                .Concat(new[] { StepGeometry.PlusY(d.Transom.DuplicateCurve()) })
                .ToList();
            var sweepGoo = new List<IGH_Goo>();
            for (int i = 0; i < sweepCurves.Count; i++)
            {
                var m = ModelObjectIo.Create(sweepCurves[i], "Sweep Crv " + (i + 1), gCtrl);
                // A null Model Object is skipped without renumbering, so the names can have gaps.
                if (m != null) sweepGoo.Add(m);
            }
            da.SetDataList(3, sweepGoo);
            da.SetDataTree(4, driseTree);
            // A null head adds no leading line, so the log starts with the first stage entry.
            Finish(da, null, log, sw);
        }

        // ------------------------------------------------------------------
        // Helpers.
        // ------------------------------------------------------------------

        private static string MissingPin(int i, List<double> staPct, List<double> dCl, List<double> dCh,
            List<double> crvAmt, List<double> stAngl, List<double> leadIn)
        {
            // The lists are checked in a fixed order, so the first one with fewer than i + 1 items
            // is reported.
            if (staPct.Count <= i) return "StaPct";
            if (dCl.Count <= i) return "DCl";
            if (dCh.Count <= i) return "DCh";
            if (crvAmt.Count <= i) return "CrvAmt";
            if (stAngl.Count <= i) return "StAngl";
            if (leadIn.Count <= i) return "LeadIn";
            return null;
        }

        private static int PinCount(string name, List<double> staPct, List<double> dCl, List<double> dCh,
            List<double> crvAmt, List<double> stAngl, List<double> leadIn)
        {
            // Any name other than the first five falls to the LeadIn count.
            switch (name)
            {
                case "StaPct": return staPct.Count;
                case "DCl": return dCl.Count;
                case "DCh": return dCh.Count;
                case "CrvAmt": return crvAmt.Count;
                case "StAngl": return stAngl.Count;
                default: return leadIn.Count;
            }
        }

        // {0} the M-anno Model text objects: the 25 % label, then the transom label.
        // {1} their two label points; {2} the two deadrise angles.
        private static GH_Structure<IGH_Goo> BuildDriseTree(DeadriseResult dr, List<IGH_Goo> ts)
        {
            // Branch {0} always exists, even when there is no document or every label is skipped.
            var tree = new GH_Structure<IGH_Goo>();
            tree.EnsurePath(new GH_Path(0));
            // With no active document no labels are made, but the points and angles below are
            // still added.
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                var ds = doc.DimStyles.Current;

                // Text settings: dynamic read of whatever the Ts component put in. Its properties
                // are public, so they are found by name (no compile-time reference back to that
                // component). A null height falls back to the dimension style's.
                double? th = null; Rhino.DocObjects.Font font = null;
                if (ts.Count > 0 && ts[0] != null)
                {
                    var o = ts[0];
                    // A property that is absent leaves the matching setting unset.
                    var heightProp = o.GetType().GetProperty("TextHeight");
                    var fontProp = o.GetType().GetProperty("Font");
                    // The as cast yields null when TextHeight holds no double, which leaves the
                    // dimension style's height in place.
                    if (heightProp != null) th = heightProp.GetValue(o) as double?;
                    if (fontProp != null) font = fontProp.GetValue(o) as Rhino.DocObjects.Font;
                }

                int anno = ModelObjectIo.LayerByName("M-anno");
                var texts = new[] { Tuple.Create(dr.Text25, dr.Label25), Tuple.Create(dr.TextTransom, dr.LabelTransom) };
                foreach (var tp in texts)
                {
                    // An empty label text is skipped, so {0} can hold zero to two items while {1}
                    // and {2} always hold two each.
                    if (string.IsNullOrEmpty(tp.Item1)) continue;
                    // The text lies in a horizontal plane at the label point, with its normal
                    // along Z.
                    var te = TextEntity.Create(tp.Item1, new Plane(tp.Item2, Vector3d.ZAxis), ds, false, 0, 0);
                    if (te == null) continue;
                    if (th.HasValue) te.TextHeight = th.Value;
                    if (font != null) te.Font = font;
                    var m = ModelObjectIo.Create(te, "Deadrise Angle", anno);
                    if (m != null) tree.Append(m, new GH_Path(0));
                }
            }
            // Points and angles are always added in the same order as the labels: 25 % first, then
            // the transom.
            tree.Append(new GH_Point(dr.Label25), new GH_Path(1));
            tree.Append(new GH_Point(dr.LabelTransom), new GH_Path(1));
            tree.Append(new GH_Integer(dr.At25), new GH_Path(2));
            tree.Append(new GH_Integer(dr.AtTransom), new GH_Path(2));
            return tree;
        }

        /// <summary>
        /// Output 0 is not touched here, so it keeps the input hull set at the start. The log is
        /// headed "ERROR: " plus the message.
        /// </summary>
        private void Fail(IGH_DataAccess da, string error, List<string> log, Stopwatch sw)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
            da.SetData(1, false);
            Finish(da, "ERROR: " + error, log, sw);
        }

        /// <summary>
        /// The head line goes to the top of the log and the total time to the end, then everything
        /// is joined with newlines into output 5.
        /// </summary>
        private static void Finish(IGH_DataAccess da, string head, List<string> log, Stopwatch sw)
        {
            if (head != null) log.Insert(0, head);
            log.Add($"Total {sw.ElapsedMilliseconds} ms");
            da.SetData(5, string.Join("\n", log));
        }
    }
}
