/*
 * These Grasshopper components take a vessel Brep, per-condition centres of gravity and weights, a
 * fluid density, tolerances, a run selector and optional heel angles, and pass them to one shared
 * static solve routine. Both component classes inherit the same inputs and outputs from one base
 * class. The cluster variant adds a ninth input that overrides its right-click multihull flag.
 * Each component owns a Script_Instance kernel, and FloatationSolve.Run calls its Compute once for
 * each condition it needs, summing solve times and putting righting moments into one tree branch
 * per condition. Only the condition picked by the run input fills the single-item outputs; other
 * conditions add to the status only when they report something other than OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using GH_IO.Serialization;
using Rhino.Geometry;
using RalvoNix.Gh;

namespace RalvoNix.Floatation
{
    /// <summary>
    /// Subclasses choose through HasMultihullPin whether the extra boolean input exists. Every
    /// input and output index registered here is read or written by position in FloatationSolve.
    /// </summary>
    public abstract class FloatationNodeBase : GH_Component
    {
        protected FloatationNodeBase(string name, string nick, string desc, string cat, string sub)
            : base(name, nick, desc, cat, sub)
        {
        }

        /// <summary>
        /// This is read during input registration and decides whether input index 8 exists, which
        /// only FloatationClusterComponent reads.
        /// </summary>
        protected abstract bool HasMultihullPin { get; }

        /// <summary>
        /// TryReadCommonInputs reads indices 0 to 7 by position, so reordering these inputs needs
        /// the same change there.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("vessel_brep", "B", "Closed vessel Brep.", GH_ParamAccess.item);
            // CoGs and weights pair up by list index, and Run solves only as many conditions as
            // the shorter list holds: 3 CoGs and 2 weights give 2 conditions.
            p.AddPointParameter("cog", "CoG", "Centres of gravity, one per condition: Light Ship, Half Load, Full Load.", GH_ParamAccess.list);
            p.AddNumberParameter("weight", "W", "Displacement weights (kg), one per condition: Light Ship, Half Load, Full Load.", GH_ParamAccess.list);
            p.AddNumberParameter("rho", "R", "Fluid density (kg/m3).", GH_ParamAccess.item);
            p.AddNumberParameter("tol_vol", "TV", "Volume tolerance.", GH_ParamAccess.item, 1e-4);
            p.AddNumberParameter("tol_align", "TA", "Alignment tolerance (mm).", GH_ParamAccess.item, 1.0);
            // The default of 1 selects the first condition; 0 or below pauses the solve.
            p.AddIntegerParameter("run", "Run", FloatationSolve.RunTip, GH_ParamAccess.item, 1);
            p.AddNumberParameter("heel_angles", "HA", "Heel angles (deg) for RM sweep.", GH_ParamAccess.list);
            // Leaving heel angles empty means only the selected condition is computed.
            p[7].Optional = true;

            if (HasMultihullPin)
            {
                p.AddBooleanParameter("multihull", "MH", "Multihull solver (split waterplane). Unwired = right-click menu.", GH_ParamAccess.item);
                // When this input is unwired, GetData leaves the menu value in place, so the
                // right-click setting applies.
                p[8].Optional = true;
            }
        }

        /// <summary>
        /// Output indices 0 to 16 match the SetData calls at the end of FloatationSolve.Run, which
        /// must change together with this list.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddNumberParameter("draft", "Draft", "Draft (mm), selected condition.", GH_ParamAccess.item);
            p.AddNumberParameter("heel", "Heel", "Heel (deg), selected condition.", GH_ParamAccess.item);
            p.AddNumberParameter("trim", "Trim", "Trim (deg), selected condition.", GH_ParamAccess.item);
            p.AddPointParameter("cob", "CoB", "Center of buoyancy (mm), selected condition.", GH_ParamAccess.item);
            p.AddNumberParameter("gm_t", "GMt", "Transverse metacentric height (mm), selected condition.", GH_ParamAccess.item);
            p.AddNumberParameter("gm_l", "GMl", "Longitudinal metacentric height (mm), selected condition.", GH_ParamAccess.item);
            p.AddTextParameter("status", "Status", "Solver status, selected condition. Other conditions add a note only if they fail.", GH_ParamAccess.item);
            p.AddNumberParameter("ms", "ms", "Solve time in ms, all conditions.", GH_ParamAccess.item);
            p.AddIntegerParameter("iters", "Iters", "Iteration count, selected condition.", GH_ParamAccess.item);
            p.AddPlaneParameter("fol_plane", "Plane", "Floating waterplane, selected condition.", GH_ParamAccess.item);
            p.AddGenericParameter("fol_xform", "Xf", "Floating transform, selected condition.", GH_ParamAccess.item);
            // Branch {i} holds condition i. A condition that is not computed gets no branch.
            p.AddNumberParameter("rm", "RM", "Righting moments (kg*m). One branch per condition.", GH_ParamAccess.tree);
            p.AddGenericParameter("rm_xforms", "RMXf", "RM transforms, selected condition.", GH_ParamAccess.list);
            p.AddNumberParameter("avs", "AVS", "Angle of vanishing stability, selected condition.", GH_ParamAccess.item);
            p.AddNumberParameter("avs2", "AVS2", "Second stability crossing, selected condition.", GH_ParamAccess.item);
            p.AddNumberParameter("dynstab", "DynStab", "Dynamic stability area, selected condition.", GH_ParamAccess.item);
            p.AddTextParameter("summary_json", "JSON", "Summary JSON, selected condition.", GH_ParamAccess.item);
        }
    }

    public class FloatationComponent : FloatationNodeBase
    {
        /// <summary>
        /// This is the only source of the multihull mode for this component, and it is saved with
        /// the document.
        /// </summary>
        private bool _multihullMenu;
        /// <summary>
        /// One kernel per component instance, reused for every condition and every solve.
        /// </summary>
        private readonly Script_Instance _kernel = new Script_Instance();

        public FloatationComponent()
            : base("RalvoNix_Flotation_Equilibrium", "Floatation",
                "Floatation equilibrium and righting-moment outputs.",
                "RalvoNix", "Floatation")
        {
        }

        protected override bool HasMultihullPin => false;

        public override Guid ComponentGuid => new Guid("8D4A4A76-D766-45DE-B4B5-EAB7C0A0D205");

        protected override Bitmap Icon => RalvoNixGhIcon.For("Floatat");

        public override bool Write(GH_IWriter writer)
        {
            // The flag is stored so that reopening a file keeps the menu choice.
            writer.SetBoolean("YS_MultihullMenu", _multihullMenu);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // TryGetBoolean leaves the field unchanged when the key is absent, so files saved
            // without it read as false.
            reader.TryGetBoolean("YS_MultihullMenu", ref _multihullMenu);
            return base.Read(reader);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendSeparator(menu);
            // The check mark mirrors the current field value.
            Menu_AppendItem(menu, "Multihull solver (split waterplane)", MenuMultihullClick, true, _multihullMenu);
            base.AppendAdditionalComponentMenuItems(menu);
        }

        private void MenuMultihullClick(object sender, EventArgs e)
        {
            _multihullMenu = !_multihullMenu;
            // Expiring the solution recomputes outputs with the toggled solver mode.
            ExpireSolution(true);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            Brep vessel;
            List<Point3d> cogs;
            List<double> weights;
            double rho;
            double tolVol;
            double tolAlign;
            int run;
            List<double> heelAngles;
            // If a required input is missing, the method returns without setting any outputs.
            if (!FloatationSolve.TryReadCommonInputs(da, out vessel, out cogs, out weights, out rho, out tolVol, out tolAlign, out run, out heelAngles))
                return;

            FloatationSolve.Run(_kernel, da, vessel, cogs, weights, rho, tolVol, tolAlign, run, _multihullMenu, heelAngles);
        }
    }

    public class FloatationClusterComponent : FloatationNodeBase
    {
        /// <summary>
        /// This is only the fallback here, used when input 8 is unwired.
        /// </summary>
        private bool _multihullMenu;
        private readonly Script_Instance _kernel = new Script_Instance();

        public FloatationClusterComponent()
            : base("RalvoNix_Flotation_Cluster", "FloatationC",
                "Floatation equilibrium with wired multihull flag (for clusters).",
                "RalvoNix", "Floatation")
        {
        }

        protected override bool HasMultihullPin => true;

        public override Guid ComponentGuid => new Guid("8D4A4A76-D766-45DE-B4B5-EAB7C0A0D206");

        protected override Bitmap Icon => RalvoNixGhIcon.For("Floatat");

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("YS_MultihullMenu", _multihullMenu);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            reader.TryGetBoolean("YS_MultihullMenu", ref _multihullMenu);
            return base.Read(reader);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Multihull solver (split waterplane)", MenuMultihullClick, true, _multihullMenu);
            base.AppendAdditionalComponentMenuItems(menu);
        }

        private void MenuMultihullClick(object sender, EventArgs e)
        {
            _multihullMenu = !_multihullMenu;
            ExpireSolution(true);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            Brep vessel;
            List<Point3d> cogs;
            List<double> weights;
            double rho;
            double tolVol;
            double tolAlign;
            int run;
            List<double> heelAngles;
            if (!FloatationSolve.TryReadCommonInputs(da, out vessel, out cogs, out weights, out rho, out tolVol, out tolAlign, out run, out heelAngles))
                return;
            bool multihull = _multihullMenu;
            // A wired value overrides the menu flag; an unwired input keeps it.
            da.GetData(8, ref multihull);

            FloatationSolve.Run(_kernel, da, vessel, cogs, weights, rho, tolVol, tolAlign, run, multihull, heelAngles);
        }
    }

    internal static class FloatationSolve
    {
        public const string RunTip = "0 = off. 1 = Light Ship, 2 = Half Load, 3 = Full Load: that condition gives the equilibrium outputs. "
            + "When HA has heel angles, all conditions are solved for RM, one branch each.";

        /// <summary>
        /// Returns false as soon as any of the four required inputs (Brep, CoGs, weights, rho) is
        /// missing. The optional inputs keep defaults that match the registered defaults.
        /// </summary>
        public static bool TryReadCommonInputs(
            IGH_DataAccess da,
            out Brep vessel,
            out List<Point3d> cogs,
            out List<double> weights,
            out double rho,
            out double tolVol,
            out double tolAlign,
            out int run,
            out List<double> heelAngles)
        {
            vessel = null;
            cogs = new List<Point3d>();
            weights = new List<double>();
            rho = 0;
            tolVol = 0.0001;
            tolAlign = 1.0;
            run = 1;
            heelAngles = new List<double>();
            if (!da.GetData(0, ref vessel)) return false;
            if (!da.GetDataList(1, cogs)) return false;
            if (!da.GetDataList(2, weights)) return false;
            if (!da.GetData(3, ref rho)) return false;
            da.GetData(4, ref tolVol);
            da.GetData(5, ref tolAlign);
            da.GetData(6, ref run);
            da.GetDataList(7, heelAngles);
            return true;
        }

        private static double AsDouble(object o, double fallback)
        {
            // This converts boxed kernel results to doubles; a null result yields the fallback,
            // which is -1 for the AVS outputs.
            return o != null ? Convert.ToDouble(o) : fallback;
        }

        public static void Run(
            Script_Instance kernel,
            IGH_DataAccess da,
            Brep vessel,
            List<Point3d> cogs,
            List<double> weights,
            double rho,
            double tolVol,
            double tolAlign,
            int run,
            bool multihull,
            List<double> heelAngles)
        {
            int n = Math.Min(cogs.Count, weights.Count);
            // The run input counts from 1, so run 1 selects list index 0.
            int idx = run - 1;
            // Any heel angle turns on the sweep, and then every condition is solved for its
            // righting moments.
            bool multi = heelAngles != null && heelAngles.Count > 0;

            double draft = 0, heel = 0, trim = 0, gmT = 0, gmL = 0, ms = 0;
            int iters = 0;
            Point3d cob = Point3d.Unset;
            Plane fol = Plane.WorldXY;
            Transform X0 = Transform.Identity;
            // With run at 0 or below the loop never runs. All outputs then keep these defaults:
            // zeros, an unset CoB, the WorldXY plane, an identity transform and "{}".
            string status = run <= 0 ? "PAUSED" : "";
            string json = "{}";
            var allXf = new List<Transform>();
            var rmTree = new DataTree<double>();
            // -1 marks an AVS value that was not computed.
            double avs = -1, avs2 = -1, dynStab = 0;

            // For example, run 3 with 2 pairs gives idx 2, which is not below 2. The sweep can
            // still fill the RM tree, but the single outputs stay at their defaults.
            if (run > 0 && idx >= n)
                status = "BAD_RUN: no condition " + run + " (" + n + " weight/CoG pairs)";

            for (int i = 0; i < n && run > 0; i++)
            {
                bool selected = i == idx;
                // Without a sweep, only the selected condition is worth the cost of a solve.
                if (!selected && !multi)
                    continue;

                // Each call solves one condition with its own CoG and weight, and two of the
                // kernel's outputs are discarded.
                kernel.Compute(vessel, cogs[i], weights[i], rho, tolVol, tolAlign, true, multihull,
                    heelAngles,
                    out double d, out double h, out double t, out Point3d c, out double g, out double l,
                    out string s, out double m, out int it, out Plane p, out Transform x,
                    out var rm, out var xforms, out var _, out var _, out var avsv, out var avs2v, out var dynv, out var resJson);

                // Time is summed over every computed condition, not just the selected one.
                ms += m;
                var path = new GH_Path(i);
                // An empty branch is still created when rm is not a list of doubles, so branch
                // paths stay aligned with condition indices.
                if (rm is IList<double> rmList)
                    rmTree.AddRange(rmList, path);
                else
                    rmTree.EnsurePath(path);

                if (selected)
                {
                    draft = d; heel = h; trim = t; cob = c; gmT = g; gmL = l;
                    avs = AsDouble(avsv, -1);
                    avs2 = AsDouble(avs2v, -1);
                    dynStab = AsDouble(dynv, 0);
                    // The selected condition's status goes first, followed by notes from earlier
                    // conditions. If condition 1 reported "X" and run is 2, the result is "OK |
                    // Condition 1: X".
                    status = string.IsNullOrEmpty(status) ? s : s + " | " + status;
                    iters = it; fol = p; X0 = x; json = resJson;
                    // RM transforms come only from the selected condition, even when several
                    // conditions were solved.
                    if (xforms is IList<Transform> xfList)
                        allXf.AddRange(xfList);
                }
                else if (!string.IsNullOrEmpty(s) && s != "OK")
                {
                    // The note uses 1-based numbering to match the run input.
                    status = status + (status.Length > 0 ? " | " : "") + "Condition " + (i + 1) + ": " + s;
                }
            }

            // Outputs are written on every path that gets past the input checks, including paused
            // and bad-run cases.
            da.SetData(0, draft);
            da.SetData(1, heel);
            da.SetData(2, trim);
            da.SetData(3, cob);
            da.SetData(4, gmT);
            da.SetData(5, gmL);
            da.SetData(6, status);
            da.SetData(7, ms);
            da.SetData(8, iters);
            da.SetData(9, fol);
            da.SetData(10, X0);
            da.SetDataTree(11, rmTree);
            da.SetDataList(12, allXf);
            da.SetData(13, avs);
            da.SetData(14, avs2);
            da.SetData(15, dynStab);
            da.SetData(16, json);
        }
    }

    /// <summary>
    /// This supplies the plugin-level name, icon, description and identity that Grasshopper shows
    /// for this assembly.
    /// </summary>
    public class RalvoNixFloatationInfo : GH_AssemblyInfo
    {
        public override string Name => "ralvonix.floatation";
        public override Bitmap Icon => RalvoNixGhIcon.For("Floatat");
        public override string Description => "Floatation and hydrostatic equilibrium tools.";
        public override Guid Id => new Guid("1B36B91C-AD6C-43E1-8E72-06E97A18FA6D");
        public override string AuthorName => "RalvoNix";
        public override string AuthorContact => string.Empty;
        public override string Version => "1.0.0";
    }
}
