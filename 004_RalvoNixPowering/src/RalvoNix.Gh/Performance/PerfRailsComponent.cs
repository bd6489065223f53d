/*
 * Builds spray rails onto a planing hull solid inside Grasshopper, passing the input vessel
 * straight through and emitting a railed hull only when the rail union yields a solid.
 * SolveInstance reads the inputs, presets the outputs, and then runs a fixed chain: resolve the
 * Brep, build a RailConfig from JRGen or the loose pins, collect one or more RailGroupSpec
 * entries, expand them, read datums from the HHData tree, and call RailBuilder.Build. Each stage
 * can stop the solve early through Fail, which raises an error, or through Finish, which only
 * writes the log. The log list and stopwatch are shared by every stage, so Message reports both
 * the progress made and the reason for stopping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RalvoNix.Common.Gh;
using RalvoNix.Powering.Rails;

namespace RalvoNix.Gh.Performance
{
    public class PerfRailsComponent : GH_Component
    {
        public PerfRailsComponent()
            : base("Performance Rails", "PerfRail",
                "Adds spray rails to a planing hull bottom from JRGen/JRail JSON or loose pins. "+
                "Input vessel passes through; YSv_Rails is emitted only when rails union onto the hull.",
                "RalvoNix", "Performance")
        {
        }

        public override Guid ComponentGuid =>
            new Guid("A7E3B1C4-5D2F-4E89-9A6B-1C0D8E7F2A35");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap? Icon =>
            RalvoNix.Gh.RalvoNixGhIcon.For("PerfRail");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Input indices are fixed by registration order, and SolveInstance reads them by
            // number, so reordering these lines would shift every GetData call.
            p.AddGenericParameter("Vessel", "VesselO", "Hull solid (Model Object or Brep).", GH_ParamAccess.item);
            p.AddGenericParameter("HHData", "HHData", "Rails data from PerfStep: {0;0} type, {0;1} panels, {0;2} steps, {0;3} cutters, {0;4} bays.", GH_ParamAccess.tree);
            p.AddTextParameter("GeneralJSON", "JRGen", "JsonPack: Divide Panel, No of Panels, Rails, Angle from Centre Plane*.", GH_ParamAccess.item);
            p.AddTextParameter("RailJSON", "JRail", "One JSON per rail group: spacing, start F, height, face angle.", GH_ParamAccess.list);
            p.AddIntegerParameter("Rails", "Rails", "Rails per side. Overrides JRGen when JRGen is empty.", GH_ParamAccess.item, 0);
            p.AddIntegerParameter("DividePanel", "DivPnl", "0=WL, 1=CL, 2=top edge, 3=bottom edge.", GH_ParamAccess.item, 1);
            p.AddNumberParameter("AngleCL", "AngCL", "Angle from centre plane (deg).", GH_ParamAccess.item, 0.00);
            p.AddNumberParameter("Spacing", "Spc", "Rail spacing mm (single-group fallback).", GH_ParamAccess.item, 300.00);
            p.AddNumberParameter("RailSetbackF", "SetbkF", "Rail setback F 0-0.5: fraction of each rail's length on each bay left off its forward end.", GH_ParamAccess.item, 0.00);
            p.AddNumberParameter("RailHeight", "RailHt", "Rail height mm.", GH_ParamAccess.item, 50.00);
            p.AddNumberParameter("FaceAngle", "FaceAng", "Surface angle deg.", GH_ParamAccess.item, 0.00);
            p.AddBooleanParameter("Run", "Run", "Run spray rails.", GH_ParamAccess.item, false);
            // Every input is made optional so the component still solves when wires are missing;
            // the local defaults in SolveInstance then apply.
            for (int i = 0; i < p.ParamCount; i++)
                p.Param(i).Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Vessel", "VesselO", "Input passthrough.", GH_ParamAccess.item);
            p.AddGenericParameter("RailHull", "RailHull", "Hull with rails unioned on, baked as YSv_Rails. Empty when rails did not change the hull.", GH_ParamAccess.item);
            p.AddBooleanParameter("Solid", "Solid", "True when RailHull is a closed solid.", GH_ParamAccess.item);
            p.AddGenericParameter("RailCurves", "RailCrv", "Guide curves on G-hull-ctrl.", GH_ParamAccess.tree);
            p.AddTextParameter("Message", "Msg", "Log and skip reasons.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var sw = Stopwatch.StartNew();
            var log = new List<string>();

            IGH_Goo? hullGoo = null;
            da.GetData(0, ref hullGoo);
            GH_Structure<IGH_Goo>? hhdata = null;
            da.GetDataTree(1, out hhdata);
            string? jrgen = null;
            var jrails = new List<string>();
            int railsGen = 0;
            int divPanel = 1;
            double angCl = 0;
            double pinSpacing = 300;
            double setback = 0;
            double height = 50;
            double faceAngle = 0;
            bool run = false;
            da.GetData(2, ref jrgen);
            da.GetDataList(3, jrails);
            da.GetData(4, ref railsGen);
            da.GetData(5, ref divPanel);
            da.GetData(6, ref angCl);
            da.GetData(7, ref pinSpacing);
            da.GetData(8, ref setback);
            da.GetData(9, ref height);
            da.GetData(10, ref faceAngle);
            da.GetData(11, ref run);

            // Outputs are preset to passthrough, no hull, Solid false and an empty curve tree, so
            // any early return still leaves defined values; only Message is written later, by
            // Finish.
            da.SetData(0, hullGoo);
            da.SetData(1, null);
            da.SetData(2, false);
            da.SetDataTree(3, new GH_Structure<IGH_Goo>());

            // With Run off, the component stops before touching geometry and only logs the
            // passthrough.
            if (!run)
            {
                Finish(da, "Run is off — vessel passed through.", log, sw);
                return;
            }

            var brep = Common.Gh.ModelObjectIo.BrepOf(hullGoo);
            if (brep is null)
            {
                Fail(da, "No vessel Brep.", log, sw);
                return;
            }

            // Falls back to 0.01 when no Rhino document is active.
            var tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var hullName = Common.Gh.ModelObjectIo.NameOf(hullGoo) ?? "Vessel";
            var hullLayer = Common.Gh.ModelObjectIo.LayerIndexOf(hullGoo);

            RailConfig cfg;
            // A non-blank JRGen takes precedence over the DividePanel, Rails and AngleCL pins;
            // otherwise the pins build the config.
            if (!string.IsNullOrWhiteSpace(jrgen))
            {
                cfg = RailJson.General(jrgen, railsGen, out var err);
                if (cfg is null)
                {
                    Fail(da, err, log, sw);
                    return;
                }
                log.Add("JRGen keys: " + string.Join(", ", cfg.GenKeys));
            }
            else
                cfg = RailJson.FromPins(divPanel, 0, railsGen, angCl);
            // A rail count of zero or less ends through Finish rather than Fail, so it is logged
            // without raising an error message.
            if (cfg.RailCount <= 0)
            {
                Finish(da, "Rails = 0 — nothing to build.", log, sw);
                return;
            }

            var groups = new List<RailGroupSpec>();
            // Each JRail string becomes one group, and the first string that fails to parse aborts
            // the whole solve. When no JRail is given, Spacing, RailSetbackF, RailHeight and
            // FaceAngle form a single fallback group.
            if (jrails.Count > 0)
            {
                foreach (var s in jrails)
                {
                    var g = RailJson.Group(s, out var err);
                    if (g is null)
                    {
                        Fail(da, err, log, sw);
                        return;
                    }
                    groups.Add(g);
                }
            }
            else
                groups.Add(new RailGroupSpec
                {
                    SpacingMm = pinSpacing,
                    StartF = setback,
                    HeightMm = height,
                    FaceAngleDeg = faceAngle,
                });

            // Expansion of the config against the groups must succeed before any datum reading or
            // geometry work is attempted.
            if (!RailJson.ExpandRails(cfg, groups, out var expandErr))
            {
                Fail(da, expandErr, log, sw);
                return;
            }
            log.Add($"Rails: {cfg.RailCount}, division {cfg.DivisionType}, " +
                $"panel count {cfg.PanelCount} (informational).");

            // Datums come from the hull Brep together with the HHData tree; a null result carries
            // its reason out through datErr.
            var dt = RailDatumsReader.Read(brep, hhdata!, tol, log, out var datErr);
            if (dt is null)
            {
                Fail(da, datErr, log, sw);
                return;
            }
            // Only HH type 0 is built; any other type is treated as not planing and is skipped
            // without an error.
            if (dt.HullType != 0)
            {
                Finish(da, $"Not a planing hull (HH type {dt.HullType}) — skipped.", log, sw);
                return;
            }

            var result = RailBuilder.Build(brep, dt, cfg, tol, log);
            // Builder warnings surface on the component as runtime warnings, while skipped rails
            // appear only in the Message log.
            foreach (var w in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
            foreach (var s in result.SkippedRails)
                log.Add("SKIP: " + s);

            // RailCrv on G-hull-ctrl even when the union misses.
            var ctrlLayer = Common.Gh.ModelObjectIo.LayerByName("G-hull-ctrl");
            // Each curve goes to tree path {bay;rail} with a matching name; for example, bay 2
            // rail 1 goes to path {2;1} as Rail_2_1. Curves for which Create returns null are
            // dropped without a log entry.
            var crvOut = new GH_Structure<IGH_Goo>();
            foreach (var rc in result.Curves)
            {
                string crvName = $"Rail_{rc.BayIndex}_{rc.RailIndex}";
                var crvGoo = Common.Gh.ModelObjectIo.Create(rc.Curve, crvName, ctrlLayer);
                if (crvGoo is not null)
                    crvOut.Append(crvGoo, new GH_Path(rc.BayIndex, rc.RailIndex));
            }
            da.SetDataTree(3, crvOut);

            // Both checks must pass. A non-solid or missing railed hull leaves RailHull empty and
            // Solid false from the presets, while the guide curves above are still output.
            if (result.Solid && result.RailedHull is not null)
            {
                // The railed hull keeps the layer index of the input vessel, unlike the curves,
                // which use the G-hull-ctrl layer.
                var comp = Common.Gh.ModelObjectIo.Create(result.RailedHull, "YSv_Rails", hullLayer);
                da.SetData(1, comp);
                da.SetData(2, true);
                log.Add($"YSv_Rails emitted ({hullName} rail display name in Msg).");
            }
            else
                log.Add("YSv_Rails not emitted — union failed or no valid rails.");

            Finish(da, null, log, sw);
        }

        /// <summary>
        /// Raises the error on the component, forces Solid to false, and logs the error with an
        /// ERROR prefix at the top of Message.
        /// </summary>
        private void Fail(IGH_DataAccess da, string error, List<string> log, Stopwatch sw)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
            da.SetData(2, false);
            Finish(da, "ERROR: " + error, log, sw);
        }

        /// <summary>
        /// Inserts the optional head line before all earlier log lines and appends the elapsed time
        /// last. The lines are joined with newlines into output 4. Each return path in
        /// SolveInstance ends here exactly once.
        /// </summary>
        private static void Finish(IGH_DataAccess da, string? head, List<string> log, Stopwatch sw)
        {
            if (head is not null)
                log.Insert(0, head);
            log.Add($"Total {sw.ElapsedMilliseconds} ms");
            da.SetData(4, string.Join("\n", log));
        }
    }
}
