/*
 * Reads a rig frame as JSON, section surfaces, four material rows and optional wire sizes, builds
 * solids with RigSolidBuilder, weighs them with RigWeights and sorts the results into Grasshopper
 * outputs. Control runs in a fixed order: frame parse, section and material reads, solid build,
 * weight rows, then output bucketing and the CoG annotation. Helpers do not throw on bad input;
 * each one appends text to the shared messages list. That list goes to Msg unless the run is
 * paused or the frame fails to parse. Input and output indices are positional, so the numbers
 * passed to GetData and SetData must match the registration order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RalvoNix.Common.Json;
using RalvoNix.Gh;

namespace RalvoNix.Rig
{
    public class RigBuildComponent : GH_Component
    {
        public RigBuildComponent()
          : base("Rig Build", "RigBld",
            "Build the spars, spreaders, shrouds and stays of a rig frame and weigh them. Wire sizes come from Sizes, else from the old cluster's rule-of-thumb.",
            "RalvoNix", "Rig")
        { }

        public override Guid ComponentGuid =>
            new Guid("C54707C2-82D8-4D0C-A341-B50F87C33F45");

        protected override System.Drawing.Bitmap Icon => RalvoNixGhIcon.For("RigBld");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Frame", "Frame",
              "RigFrm's Frame JSON.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Sections", "Sect",
              "Section surfaces named mast, boom, spreader and headstay/forestay. Every named headstay surface is swept and grouped into one foil output. Unnamed surfaces fill mast, boom and spreader first; all remaining surfaces form the headstay.",
              GH_ParamAccess.list);
            pManager.AddTextParameter("MastMaterial", "MatMst",
              "Material row for the mast and headstay foil. Same row shape MatWt takes; only name and density_kg_m3 are read.",
              GH_ParamAccess.item);
            // Inputs 2 to 8 are optional, while Frame and Sections stay required; inserting a
            // parameter shifts every later index that SolveInstance reads.
            pManager[2].Optional = true;
            pManager.AddTextParameter("BoomMaterial", "MatBm",
              "Material row for the boom.", GH_ParamAccess.item);
            pManager[3].Optional = true;
            pManager.AddTextParameter("SpreaderMaterial", "MatSpr",
              "Material row for the spreaders and their hardware.", GH_ParamAccess.item);
            pManager[4].Optional = true;
            pManager.AddTextParameter("WireMaterial", "MatWir",
              "Material row for every wire. Unwired: stainless, 7930 kg/m3.",
              GH_ParamAccess.item);
            pManager[5].Optional = true;
            pManager.AddTextParameter("Sizes", "Sizes",
              "Member sizes: rows like {\"member\":\"D1\",\"dia\":10} or {\"group\":\"verticals\",\"dia\":12}. A member row beats a group row. Groups: verticals, diagonals, lowers, stays. Unwired or missing members use the rule-of-thumb sizes, reported in Msg.",
              GH_ParamAccess.list);
            pManager[6].Optional = true;
            // The 100 mm default feeds the text-dot font height below.
            pManager.AddNumberParameter("TextSize", "Ts",
              "CoG label height, mm.", GH_ParamAccess.item, 100.0);
            pManager[7].Optional = true;
            pManager.AddBooleanParameter("Run", "Run",
              "Build when true. False writes PAUSED on Msg and leaves the rest empty.",
              GH_ParamAccess.item, true);
            pManager[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Spars", "Spar O",
              "Mast, Boom and Headstay foil.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Spreaders", "Sprd O",
              "Spreaders and spreader hardware.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Shrouds", "Shrd O",
              "Verticals, diagonals and forward lowers.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Stays", "Stay O",
              "Forestay, backstay, innerstay and babystay.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Annotation", "Anno",
              "Rig CoG text dot on G-rig-anno.", GH_ParamAccess.list);
            pManager.AddTextParameter("Detail", "Jd",
              "One BOM row per spar, spreader and wire member.", GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "Js",
              "One \"Spars & Rigging\" row totalling Jd.", GH_ParamAccess.item);
            pManager.AddTextParameter("Messages", "Msg",
              "Notes, default sizes and failures.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Run is read first so a paused solve parses nothing; only Msg is set and the other
            // seven outputs stay empty.
            bool run = true;
            DA.GetData(8, ref run);
            if (!run)
            {
                DA.SetDataList(7, new List<string> { "PAUSED" });
                return;
            }

            List<string> messages = new List<string>();

            string frameJson = null;
            DA.GetData(0, ref frameJson);
            RigFrame frame;
            string frameMsg;
            // An unreadable frame ends the solve: the reason goes to the component's warning
            // balloon and to Msg, and no geometry or weights are produced.
            if (!RigJson.TryReadFrame(frameJson, out frame, out frameMsg))
            {
                AddRuntimeMessage(
                  GH_RuntimeMessageLevel.Warning, frameMsg);
                DA.SetDataList(7, new List<string> { frameMsg });
                return;
            }

            // Sections are read through the component itself rather than through DA, using
            // parameter index 1.
            RigSections sections = RigGh.ReadSections(this, 1, messages);
            RigMaterial mast = RigMaterial.Parse(Text(DA, 2), "MatMst", messages);
            RigMaterial boom = RigMaterial.Parse(Text(DA, 3), "MatBm", messages);
            RigMaterial spreader = RigMaterial.Parse(Text(DA, 4), "MatSpr", messages);
            RigMaterial wire = RigMaterial.Parse(Text(DA, 5), "MatWir", messages);

            // All text items on Sizes are gathered and parsed into member and group rows, and
            // problems are appended to messages.
            List<MemberSize> sizes = RigJson.ReadSizes(RigGh.AllText(this, 6), messages);

            double textSize = 100.0;
            DA.GetData(7, ref textSize);

            // Tolerance comes from the active Rhino document when there is one and falls back to
            // 0.01 when no document is open.
            double tol = RhinoDoc.ActiveDoc != null
              ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.01;

            // Solids must exist before weighing, because RigWeights.Rows works from the built
            // solids together with the same sections.
            List<RigSolid> solids = RigSolidBuilder.Build(
              frame, sections, sizes, tol, messages);

            List<RigWeightRow> rows = RigWeights.Rows(
              solids, sections,
              mast, boom, spreader, wire, messages);

            List<string> missingLayers = new List<string>();
            List<IGH_Goo> spars = new List<IGH_Goo>();
            List<IGH_Goo> spreaders = new List<IGH_Goo>();
            List<IGH_Goo> shrouds = new List<IGH_Goo>();
            List<IGH_Goo> stays = new List<IGH_Goo>();

            // Each solid becomes a model object carrying its name and layer, and layers the
            // document lacks are recorded in missingLayers. A null result drops that solid from
            // all four geometry outputs.
            foreach (RigSolid solid in solids)
            {
                IGH_Goo goo = RigGh.ToModelObject(
                  solid.Geometry, solid.Name, solid.Layer, missingLayers);
                if (goo == null) continue;
                // Bucketing is by member group: mast, boom and headstay go to Spars, spreaders to
                // Spreaders and stays to Stays. Every other group, including unexpected names,
                // lands in Shrouds.
                if (solid.Member.Group == "mast" ||
                  solid.Member.Group == "boom" ||
                  solid.Member.Group == "headstay")
                    spars.Add(goo);
                else if (solid.Member.Group == "spreaders")
                    spreaders.Add(goo);
                else if (solid.Member.Group == "stays")
                    stays.Add(goo);
                else shrouds.Add(goo);
            }

            List<string> jd = new List<string>();
            foreach (RigWeightRow row in rows) jd.Add(RigWeights.JdRow(row));
            double total;
            Point3d cogPoint;
            // JsSummary returns the summary row and also, through out parameters, the total weight
            // and the CoG point used for the text dot.
            string js = RigWeights.JsSummary(rows, out total, out cogPoint);

            List<IGH_Goo> annotation = new List<IGH_Goo>();
            // The dot is only made when the total is positive, so an empty or weightless rig gets
            // no annotation.
            if (total > 0.0)
            {
                TextDot dot = new TextDot(
                  "Spars & Rigging " +
                  total.ToString("0.0", CultureInfo.InvariantCulture) + " Kgs",
                  cogPoint);
                // Font height is TextSize/10 rounded, never below 8: the default of 100 gives 10,
                // while 50 gives 5 and is raised to 8.
                dot.FontHeight = (int)Math.Max(8, Math.Round(textSize / 10.0));
                IGH_Goo goo = RigGh.ToModelObject(
                  dot, "CoG Spars & Rigging", "G-rig-anno", missingLayers);
                if (goo != null) annotation.Add(goo);
            }
            // Missing layers are reported once, after both the solids and the dot have been
            // converted.
            if (missingLayers.Count > 0)
                messages.Add("Layers not in the document, current layer used: " +
                  string.Join(", ", missingLayers));

            // The count is solids.Count, so it includes any solid whose conversion returned null.
            messages.Add("Rig built: " + solids.Count +
              " objects, " + total.ToString("0.0",
              CultureInfo.InvariantCulture) + " kg.");

            DA.SetDataList(0, spars);
            DA.SetDataList(1, spreaders);
            DA.SetDataList(2, shrouds);
            DA.SetDataList(3, stays);
            DA.SetDataList(4, annotation);
            DA.SetDataList(5, jd);
            DA.SetData(6, js);
            DA.SetDataList(7, messages);
        }

        /// <summary>
        /// Leaves the value null when the input is unwired or cannot be read as text, and that null
        /// is what gets passed on to RigMaterial.Parse.
        /// </summary>
        private static string Text(IGH_DataAccess DA, int index)
        {
            string text = null;
            DA.GetData(index, ref text);
            return text;
        }
    }
}
