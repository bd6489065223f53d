/*
 * Builds a boat's transverse structure (watertight bulkheads, bulkheads, frames and floors) as a
 * Grasshopper component, using station curves, a closed vessel Brep, optional stringer envelopes
 * and JSON setting rows. SolveInstance first reads the inputs and always writes station bubbles.
 * It then merges the four JSON sources into one TransverseConfig and hands each curve to
 * TransverseBuilder, looping once per member type in the fixed order of input slots 0 to 3. The
 * plates, flanges and stiffeners that come back are wrapped as model objects on layers looked up
 * by full path, falling back to the current layer. Weight rows gathered across all types become
 * the Jd and Js outputs, and a sole surface is built from the vessel last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RalvoNix.Gh;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Bulkheads and watertight members are left whole apart from stringer notches, while frames
    /// and floors get the cutout and flange handling inside TransverseBuilder. The component keeps
    /// no state between solves: every solve rebuilds all outputs from the inputs.
    /// </summary>
    public class TransverseComponent : GH_Component
    {
        /// <summary>
        /// Output slot indices for the list outputs; outputs 0 to 5 are set with literal indices in
        /// SolveInstance. OutAnno's value 10 is also used as an input index in RegisterInputParams
        /// and SolveInstance, where input slot 10 is Flip, so changing this constant moves that
        /// input too.
        /// </summary>
        private const int OutSole = 6;
        private const int OutJd = 7;
        private const int OutJs = 8;
        private const int OutMsg = 9;
        private const int OutAnno = 10;

        public TransverseComponent()
            : base(
                "Transverse Structure",
                "TrvStr",
                "Build watertight bulkheads, bulkheads, frames and floors from curves crossing the vessel. Frames and floors get a central cutout and, on a metal boat, flanges and ratholes. FRP and wood members come out solid.",
                "RalvoNix", 
                "Structure")
        { }

        public override Guid ComponentGuid
        {
            // Grasshopper matches a placed component to its class by this GUID in saved
            // definitions, so it must stay fixed.
            get { return new Guid("9C41F7A8-63D5-4B2E-8F07-1A56D93C4E20"); }
        }
        protected override Bitmap Icon
        {
            get { return RalvoNixGhIcon.For("TrvStr"); }
        }
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        /// <summary>
        /// Input slot order matters. SolveInstance reads every input by position, and slots 0 to 3
        /// must stay in WT, BH, FR, FL order because the build loop casts the slot index to
        /// TransverseType.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "WTight", "WT",
                "Watertight bulkhead curves, off layer G-XV-BHwt. Plated right across the vessel and stiffened, but never notched - that is what makes them watertight.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter(
                "Bulkhead", "BH",
                "Bulkhead curves, off layer G-XV-BHD. As WT, but notched where the stringers pass through.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter(
                "Frame", "FR",
                "Frame curves, off layer G-XV-frame. A ring: the plate has a central cutout set by Hull Offset and Deck Offset.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter(
                "Floor", "FL",
                "Floor curves, off layer G-XV-floor. A frame, trimmed at Sole Height.",
                GH_ParamAccess.tree);

            pManager.AddBrepParameter(
                "Vessel", "Ves",
                "Closed vessel Brep. Every member is a plane trimmed back to this, and it also audits which way is inboard. Wire the same Brep into StrSrf and SrfPanel.",
                GH_ParamAccess.item);

            // A tree of Breps; ReadEnvelopes flattens it into one list, so branch structure here
            // has no effect on which member a stringer notches.
            pManager.AddGenericParameter(
                "Stringers", "Str",
                "Stringer envelopes from the StrSrf Env output. These cut the notches. Leave unwired to build every member unnotched.",
                GH_ParamAccess.tree);
            pManager[5].Optional = true;

            pManager.AddTextParameter(
                "Config", "Json",
                "The JsonPack row from MolaUI: Sole Height, Deck Offset, Corner Radius and Hull Offset, in mm. These four are common to every material. A key that is not recognised is reported in Msg rather than quietly ignored.",
                GH_ParamAccess.item, string.Empty);
            pManager[6].Optional = true;

            pManager.AddTextParameter(
                "MetalJSON", "MetJSN",
                "The Metal Builder transverse row: plate thicknesses, flange width and thickness, flange config and rathole radius, and the bulkhead stiffener spacing and direction.",
                GH_ParamAccess.item, string.Empty);
            pManager[7].Optional = true;

            pManager.AddTextParameter(
                "StiffenerJSON", "StfJSN",
                "One stiffener library row - the bulkhead stiffener section. The same row StrSrf takes, so a bulkhead stiffener and a stringer of the same catalogue entry come out the same size.",
                GH_ParamAccess.item, string.Empty);
            pManager[8].Optional = true;

            pManager.AddTextParameter(
                "LaminateJSON", "LamJSN",
                "Laminate Builder rows. Any row here makes this an FRP or wood boat: the members are built solid at the laminate thickness, and get no flanges and no ratholes.",
                GH_ParamAccess.list);
            pManager[9].Optional = true;

            pManager.AddBooleanParameter(
                "Flip", "Flip",
                "Reverse the inboard direction. Wire the same value into StrSrf and SrfPanel: feeding them differently is what makes a flange and the stringer beside it turn opposite ways.",
                GH_ParamAccess.item, false);
            pManager[OutAnno].Optional = true;

            pManager.AddNumberParameter(
                "Tolerance", "Tol",
                "Model tolerance override in mm. 0 or less uses the document tolerance.",
                GH_ParamAccess.item, 0.0);
            pManager[11].Optional = true;

            pManager.AddNumberParameter(
                "Bond", "Bond",
                "FRP bonding width in mm, one side. The tabbing runs along the outer edge of every member, on both sides, so the weight uses twice this. The real bond tapers, so this is an average. No effect on a metal boat.",
                GH_ParamAccess.item, 200.0);
            pManager[12].Optional = true;

            pManager.AddNumberParameter(
                "TextSize", "Ts",
                "Station-label text height in mm. The bubble around each label is three text heights across, so this sets both. 0 or less uses 100.",
                GH_ParamAccess.item, 100.0);
            pManager[13].Optional = true;

            pManager.AddBooleanParameter(
                "Run", "Run",
                "Build transverse members when true. Wire the Weights module toggle here. False writes PAUSED on Msg and leaves every other output empty. Unwired defaults to true.",
                GH_ParamAccess.item, true);
            pManager[14].Optional = true;
        }

        /// <summary>
        /// Outputs 0 to 3 are trees that keep the input curve paths, and outputs 4 and 5 share
        /// those paths. The rest are flat lists or single items.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "WTight", "WT O",
                "Watertight bulkheads, named BHDw<station>.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter(
                "Bulkhead", "BH O",
                "Bulkheads, named BHD<station>.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter(
                "Frame", "FR O",
                "Frames, named FR<station>.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter(
                "Floor", "FL O",
                "Floors, named FL<station>.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter(
                "Flange", "Flg O",
                "Frame and floor flanges. Empty on an FRP or wood boat, where the flange is laminate on the member rather than a bar. Do NOT wire this into MatWt: its weight is already in Jd, and MatWt would count it twice.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter(
                "Stiffeners", "Stf O",
                "Bulkhead stiffeners. Empty on an FRP or wood boat.",
                GH_ParamAccess.tree);

            pManager.AddGenericParameter(
                "Sole", "Sole O",
                "A flat surface at Sole Height, trimmed to the vessel, over the whole length. It is NOT cut here - pick two transverses as the fore and aft extents and cut it downstream. One per hull, so a catamaran gets two. Bakes to layer A-sole.",
                GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Detail", "Jd",
                "One BOM row per flange, stiffener and bond band. The plates are not here: MatWt weighs those from the member names.",
                GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Summary", "Js",
                "One row totalling every Jd row this call writes.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(
                "Messages", "Msg",
                "Notes, unrecognised settings, and failures.",
                GH_ParamAccess.list);
            pManager.AddGenericParameter(
                "Annotation", "Anno",
                "Station bubbles as Model Objects on layer M-anno, ready to bake: a flat ring of diameter 3 x Ts, standing 1.5 x Ts out from the top end of every line so it touches it, with the label inside. Labels are fr01, fl01, bh01 and bw01, numbered from aft. Do NOT wire this into MatWt - \"fr01\" starts with the frame prefix and would be weighed as a frame plate.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Run defaults to true, so an unwired toggle builds. When false, only Msg gets a value
            // ("PAUSED"), and every other output is left unset for this solve.
            bool run = true;
            DA.GetData(14, ref run);
            if (!run)
            {
                DA.SetDataList(OutMsg, new List<string> { "PAUSED" });
                return;
            }

            // Wall-clock timer for the whole solve, reported once at the end through
            // StructureTiming.Line.
            System.Diagnostics.Stopwatch wall = System.Diagnostics.Stopwatch.StartNew();

            // The array position is the member type value used later: outs[t], built[t] and
            // kgByType[t] all share this index.
            GH_Structure<IGH_Goo>[] inputs =
            {
                ReadGooTree(DA, 0), ReadGooTree(DA, 1),
                ReadGooTree(DA, 2), ReadGooTree(DA, 3)
            };
            Brep vessel = null;
            DA.GetData(4, ref vessel);
            GH_Structure<IGH_Goo> envelopeTree = ReadGooTree(DA, 5);

            string configJson = string.Empty;
            string metalJson = string.Empty;
            string stiffenerJson = string.Empty;
            List<string> laminateRows = new List<string>();
            bool flip = false;
            double tolerance = 0.0;
            double bondWidth = 200.0;
            double textSizeMm = 100.0;
            DA.GetData(6, ref configJson);
            DA.GetData(7, ref metalJson);
            DA.GetData(8, ref stiffenerJson);
            DA.GetDataList(9, laminateRows);
            // Input slot 10 is the Flip boolean, read here through the OutAnno constant, which has
            // the same value.
            DA.GetData(OutAnno, ref flip);
            DA.GetData(11, ref tolerance);
            DA.GetData(12, ref bondWidth);
            DA.GetData(13, ref textSizeMm);

            // Bubbles are built and set before the config is parsed or the vessel is checked. The
            // Anno output is therefore filled even when a missing vessel stops everything else.
            DA.SetDataList(OutAnno, BuildAnnotation(inputs, textSizeMm));

            // warnings collects parser notes and build messages and ends up on Msg. configWarnings
            // collects only rows that could not be read, and those are raised as runtime warnings,
            // not written to Msg.
            List<string> warnings = new List<string>();
            List<string> configWarnings = new List<string>();
            TransverseConfig config = BuildConfig(
                configJson, metalJson, stiffenerJson, laminateRows, warnings, configWarnings);
            // A positive Bond input always overrides any bond width from the config rows. A value
            // of zero or less keeps whatever BuildConfig left in the config.
            if (bondWidth > 0.0)
            {
                config.BondWidthMm = bondWidth;
            }

            // Without a valid vessel there is nothing to trim against. Msg still gets the parser
            // notes gathered so far, and the unreadable-row warnings in configWarnings are never
            // raised on this path.
            if (vessel == null || !vessel.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid vessel Brep on Ves; nothing can be built.");
                DA.SetDataList(OutMsg, warnings);
                return;
            }

            // Example: Tol = 0.5 uses 0.5 mm; Tol = 0 or -1 asks TransverseBuilder for the
            // resolved model tolerance.
            double tol = tolerance > 0.0
                ? tolerance
                : TransverseBuilder.ResolveTolerance();

            List<Brep> envelopes = ReadEnvelopes(envelopeTree);
            // These counts are taken from the raw input trees, before unwrapping, so any item
            // counts here even if it is later skipped as not being a curve.
            int nWt = TreeCount(inputs[0]);
            int nBh = TreeCount(inputs[1]);
            int nFr = TreeCount(inputs[2]);
            int nFl = TreeCount(inputs[3]);

            StructureTiming.Say(
                "TrvStr: calculating " + IncomingList(nFr, nBh, nFl, nWt) +
                " against " + envelopes.Count + " stringer envelopes.");
            StructureTiming.Write(
                "TrvStr",
                "START env=" + envelopes.Count +
                " vesselFaces=" + vessel.Faces.Count +
                " vesselSolid=" + (vessel.IsSolid ? "1" : "0"));

            // Warnings raised while resolving the audit vessel land in the same Msg list as the
            // rest.
            Brep auditVessel = TransverseBuilder.ResolveAuditVessel(vessel, warnings);
            // Layer indices are looked up once per solve and shared by all four BuildType calls.
            TransverseLayerIndices layers = ResolveTransverseLayers();

            GH_Structure<IGH_Goo>[] outs = new GH_Structure<IGH_Goo>[4];
            GH_Structure<IGH_Goo> flangeTree = new GH_Structure<IGH_Goo>();
            GH_Structure<IGH_Goo> stiffenerTree = new GH_Structure<IGH_Goo>();
            int[] built = new int[4];
            double[] kgByType = new double[4];

            long[] surfMs = new long[4];
            long[] notchMs = new long[4];
            List<TransverseWeightRow> jdRows = new List<TransverseWeightRow>();

            // Each type's call appends to the shared flange tree, stiffener tree, message list and
            // weight rows, so their contents run in type order: WT, BH, FR, FL.
            for (int t = 0; t < 4; t++)
            {
                TransverseType type = (TransverseType)t;
                outs[t] = BuildType(
                    inputs[t], type, vessel, auditVessel, envelopes, config, flip,
                    tol, layers, flangeTree, stiffenerTree, warnings, jdRows,
                    out built[t], out kgByType[t], out surfMs[t], out notchMs[t]);
            }

            foreach (string message in configWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            }

            // Index 2 and 3 are frames and floors, and index 0 and 1 are watertight bulkheads and
            // bulkheads, matching the input slot order. The "Bulkheads complete" time therefore
            // covers both kinds of bulkhead.
            int totalCount = built[0] + built[1] + built[2] + built[3];
            double totalKg = kgByType[0] + kgByType[1] + kgByType[2] + kgByType[3];
            int nFrAndFl = built[2] + built[3];
            int nFrameBulkhead = built[1] + built[0];
            long frSec = surfMs[2] + surfMs[3];
            long fbSec = surfMs[0] + surfMs[1];
            long notchSec = notchMs[0] + notchMs[1] + notchMs[2] + notchMs[3];
            if (nFrAndFl > 0)
            {
                StructureTiming.Say(
                    "Frames and floors complete " + StructureTiming.Seconds(frSec) + ".");
            }
            if (nFrameBulkhead > 0)
            {
                StructureTiming.Say(
                    "Bulkheads complete " + StructureTiming.Seconds(fbSec) + ".");
            }
            // Notch time is summed over all four types, but watertight members are passed no
            // envelopes, so their share is whatever TransverseBuilder reports without notching.
            if (notchSec > 0)
            {
                StructureTiming.Say(
                    "Stringers notched " + StructureTiming.Seconds(notchSec) + ".");
            }
            // The success line is added to Msg after every build message, so it reads as the last
            // summary before the timing line.
            string success = SuccessSummary(built, totalKg);
            StructureTiming.Say(success);
            warnings.Add(success);

            StructureTiming.Line(
                warnings,
                "TrvStr",
                "total=" + wall.ElapsedMilliseconds +
                "ms members=" + totalCount +
                " envelopes=" + envelopes.Count +
                " vesselFaces=" + vessel.Faces.Count +
                " kg=" + totalKg.ToString("0.0", CultureInfo.InvariantCulture));

            // The sole is built from the vessel and config alone, independent of how many members
            // were built. Its warnings follow the timing line in Msg.
            List<Brep> soles = TransverseBuilder.BuildSole(vessel, config, tol, warnings);

            // Rows whose JSON comes back null or empty are left out of Jd. The Js summary is built
            // from the row objects themselves, not from this filtered string list.
            List<string> jdJson = new List<string>();
            foreach (TransverseWeightRow row in jdRows)
            {
                string json = TransverseWeights.BuildJdRowJson(row);
                if (!String.IsNullOrEmpty(json))
                {
                    jdJson.Add(json);
                }
            }
            string js = TransverseWeights.BuildJsSummaryJson(jdRows, "Transverse", warnings);

            DA.SetDataTree(0, outs[(int)TransverseType.WT]);
            DA.SetDataTree(1, outs[(int)TransverseType.BH]);
            DA.SetDataTree(2, outs[(int)TransverseType.FR]);
            DA.SetDataTree(3, outs[(int)TransverseType.FL]);
            DA.SetDataTree(4, flangeTree);
            DA.SetDataTree(5, stiffenerTree);
            // Sole pieces go on A-sole when that layer exists, otherwise on the current layer, or
            // on index 0 with no active document.
            int soleLayer = SoleLayerIndex();
            List<IGH_Goo> soleOut = new List<IGH_Goo>();
            for (int i = 0; i < soles.Count; i++)
            {
                // Invalid or null soles are skipped, but i still counts them, so PieceName
                // receives the original position and the full count.
                if (soles[i] == null || !soles[i].IsValid) continue;
                string soleName = SurfacePanelNaming.PieceName("Sole", i, soles.Count);
                ModelObject model = SurfacePanelModelObject.ToPanelModelObject(
                    soles[i], soleName, soleLayer);
                // When no model object can be made, the bare Brep is output instead, without a
                // name or layer.
                soleOut.Add(model != null ? (IGH_Goo)model : new GH_Brep(soles[i]));
            }
            DA.SetDataList(OutSole, soleOut);
            DA.SetDataList(OutJd, jdJson);
            DA.SetData(OutJs, js);
            DA.SetDataList(OutMsg, warnings);
        }

        /// <summary>
        /// One bubble per station line, built from the same curves each type
        /// is built from.
        /// </summary>
        private static List<IGH_Goo> BuildAnnotation(
            GH_Structure<IGH_Goo>[] curveTrees, double textSizeMm)
        {
            // Returns an empty list when given no trees. Types with no readable curves add
            // nothing.
            List<IGH_Goo> goo = new List<IGH_Goo>();
            if (curveTrees == null) return goo;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // With no active document the layer falls back to 0 and the dimension style to null,
            // and TransverseAnnotation.BuildAll is called with that null style.
            int layer = doc != null ? FindYsLayer(doc, "M-anno", doc.Layers.CurrentLayerIndex) : 0;
            DimensionStyle style = doc != null ? doc.DimStyles.Current : null;

            // The loop index doubles as the member type, so curveTrees must be in WT, BH, FR, FL
            // slot order, as SolveInstance builds them.
            for (int t = 0; t < curveTrees.Length; t++)
            {
                List<Curve> curves = ReadCurves(curveTrees[t]);
                if (curves.Count == 0) continue;

                foreach (TransverseBubble bubble in TransverseAnnotation.BuildAll(
                             curves, (TransverseType)t, textSizeMm, style))
                {
                    // The ring and the text of one bubble share the same label as their object
                    // name, so both bake under one name.
                    AppendAnnotation(goo, bubble.Ring, bubble.Label, layer);
                    AppendAnnotation(goo, bubble.Text, bubble.Label, layer);
                }
            }
            return goo;
        }

        /// <summary>
        /// Null or invalid geometry adds nothing. If no annotation model object can be made, only a
        /// curve (the ring) is kept as plain GH_Curve, and any other geometry, such as the text, is
        /// dropped.
        /// </summary>
        private static void AppendAnnotation(
            List<IGH_Goo> goo, GeometryBase geometry, string name, int layerIndex)
        {
            if (geometry == null || !geometry.IsValid) return;
            ModelObject model = SurfacePanelModelObject.ToAnnotationModelObject(
                geometry, name, layerIndex);
            if (model != null)
            {
                goo.Add(model);
                return;
            }
            Curve curve = geometry as Curve;
            if (curve != null) goo.Add(new GH_Curve(curve));
        }

        /// <summary>
        /// Items that TryUnwrapCurve rejects are skipped without a message. The name and layer it
        /// unwraps are discarded here; only the geometry is used.
        /// </summary>
        private static List<Curve> ReadCurves(GH_Structure<IGH_Goo> tree)
        {
            List<Curve> curves = new List<Curve>();
            if (tree == null) return curves;
            foreach (GH_Path path in tree.Paths)
            {
                IList branch = tree.get_Branch(path);
                if (branch == null) continue;
                for (int i = 0; i < branch.Count; i++)
                {
                    Curve curve;
                    string name;
                    int layer;
                    if (SurfacePanelModelObject.TryUnwrapCurve(
                            branch[i] as IGH_Goo, out curve, out name, out layer))
                    {
                        curves.Add(curve);
                    }
                }
            }
            return curves;
        }

        private static int SoleLayerIndex()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return 0;
            }
            return FindYsLayer(doc, "A-sole", doc.Layers.CurrentLayerIndex);
        }

        /// <summary>
        /// One layer index per output kind. Frame is the flange layer and Stringer is the stiffener
        /// layer, used by BuildType alongside the four plate layers.
        /// </summary>
        private struct TransverseLayerIndices
        {
            public int Wt;
            public int Bh;
            public int Fr;
            public int Fl;
            public int Frame;
            public int Stringer;
        }

        /// <summary>
        /// Without an active document, every field stays at its default of 0. Fr and Frame are both
        /// looked up from C-hull-frame, so plates and flanges share a layer.
        /// </summary>
        private static TransverseLayerIndices ResolveTransverseLayers()
        {
            TransverseLayerIndices li = new TransverseLayerIndices();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return li;
            }
            int cur = doc.Layers.CurrentLayerIndex;
            li.Wt = FindYsLayer(doc, "C-hull-BHwt", cur);
            li.Bh = FindYsLayer(doc, "C-hull-BHDs", cur);
            li.Fr = FindYsLayer(doc, "C-hull-frame", cur);
            li.Fl = FindYsLayer(doc, "C-hull-floor", cur);
            li.Frame = FindYsLayer(doc, "C-hull-frame", cur);
            li.Stringer = FindYsLayer(doc, "C-hull-strngr", cur);
            return li;
        }

        /// <summary>
        /// FindByFullPath returns the given -1 when no layer has that full path, which then falls
        /// back to the current layer index.
        /// </summary>
        private static int FindYsLayer(RhinoDoc doc, string layerName, int fallback)
        {
            int idx = doc.Layers.FindByFullPath(layerName, -1);
            return idx >= 0 ? idx : fallback;
        }

        /// <summary>
        /// Any type other than WT, BH or FR takes the floor layer.
        /// </summary>
        private static int PlateLayerForType(TransverseType type, TransverseLayerIndices layers)
        {
            switch (type)
            {
                case TransverseType.WT: return layers.Wt;
                case TransverseType.BH: return layers.Bh;
                case TransverseType.FR: return layers.Fr;
                default: return layers.Fl;
            }
        }

        /// <summary>
        /// Reads the UI, metal, stiffener and laminate rows into one config.
        /// Parser notes go to messages; a row that cannot be read is reported
        /// in warnings.
        /// </summary>
        private static TransverseConfig BuildConfig(
            string uiJson, string metalJson, string stiffenerJson,
            IList<string> laminateRows, IList<string> messages, IList<string> warnings)
        {
            // Parsers fill one shared config in a fixed order: UI, metal, stiffener, then each
            // laminate row. A later source can therefore set the same field again.
            TransverseConfig config = new TransverseConfig();
            string problem;

            // A parse failure counts as a warning only when it also returns a problem text. A
            // failed parse with a null problem adds nothing.
            if (!TransverseConfigJson.TryParseUi(uiJson, config, messages, out problem) &&
                problem != null)
            {
                warnings.Add("Config (Json): " + problem);
            }
            if (!TransverseConfigJson.TryParseMetal(metalJson, config, messages, out problem) &&
                problem != null)
            {
                warnings.Add("Metal Builder row (MetJSN): " + problem);
            }
            if (!TransverseConfigJson.TryParseStiffener(stiffenerJson, config, messages, out problem) &&
                problem != null)
            {
                warnings.Add("Stiffener row (StfJSN): " + problem);
            }
            if (laminateRows != null)
            {
                // Laminate rows are numbered from 0 in the warning, matching their list position
                // on LamJSN.
                for (int i = 0; i < laminateRows.Count; i++)
                {
                    if (!TransverseConfigJson.TryParseLaminateRow(
                            laminateRows[i], config, messages, out problem) &&
                        problem != null)
                    {
                        warnings.Add("Laminate row " + i + " (LamJSN): " + problem);
                    }
                }
            }

            // IsLaminate is read after every row is parsed, so any one laminate row switches the
            // whole build to solid members.
            if (config.IsLaminate)
            {
                messages.Add(
                    "Laminate rows supplied: members are built solid, with no flanges and no ratholes.");
            }
            return config;
        }

        private static GH_Structure<IGH_Goo> BuildType(
            GH_Structure<IGH_Goo> curves, TransverseType type, Brep vessel,
            Brep auditVessel, IList<Brep> envelopes, TransverseConfig config, bool flip,
            double tolerance, TransverseLayerIndices layers,
            GH_Structure<IGH_Goo> flangeTree, GH_Structure<IGH_Goo> stiffenerTree,
            IList<string> messages,
            List<TransverseWeightRow> weightRows,
            out int built, out double kg, out long surfMs, out long notchMs)
        {
            // The plate tree is returned empty, with all out values zeroed, when the input tree
            // has no paths.
            GH_Structure<IGH_Goo> plateOut = new GH_Structure<IGH_Goo>();
            built = 0;
            kg = 0.0;
            surfMs = 0L;
            notchMs = 0L;

            if (curves == null || curves.PathCount == 0) return plateOut;

            int plateLayer = PlateLayerForType(type, layers);

            // Watertight bulkheads are never notched.
            IList<Brep> noNotch = (int)type == (int)TransverseType.WT
                ? null
                : envelopes;

            foreach (GH_Path path in curves.Paths)
            {
                // Every input path is created in all three trees before its items are read, so the
                // plate, flange and stiffener trees keep matching branches even where a branch
                // builds nothing.
                plateOut.EnsurePath(path);
                flangeTree.EnsurePath(path);
                stiffenerTree.EnsurePath(path);

                IList branch = curves.get_Branch(path);
                if (branch == null) continue;
                for (int i = 0; i < branch.Count; i++)
                {
                    Curve curve;
                    string label;
                    int curveLayer;
                    // Items that are not curves are skipped without a message and do not count as
                    // built.
                    if (!SurfacePanelModelObject.TryUnwrapCurve(
                            branch[i] as IGH_Goo, out curve, out label, out curveLayer))
                    {
                        continue;
                    }

                    // One curve can give several members, so built counts members, not curves.
                    List<TransverseMember> members = TransverseBuilder.Build(
                        curve, type,
                        vessel, noNotch, config, flip, tolerance, messages);

                    for (int m = 0; m < members.Count; m++)
                    {
                        TransverseMember member = members[m];
                        // Members without a plate are skipped entirely: no count, no weight, no
                        // flange, stiffeners or weight rows.
                        if (member == null || member.Plate == null) continue;

                        built++;
                        // Timings and weight are summed per member. The caller adds the four
                        // per-type totals together.
                        kg += member.WeightKg;
                        surfMs += member.MsSurface;
                        notchMs += member.MsNotch;
                        Append(plateOut, path, member.Plate, member.Name, plateLayer);
                        if (member.Flange != null)
                        {
                            // Flanges and stiffeners take names derived from the plate name, and
                            // stiffeners are numbered by their position s in the member's list.
                            Append(flangeTree, path, member.Flange,
                                SurfacePanelNaming.FlangeName(member.Name), layers.Frame);
                        }
                        for (int s = 0; s < member.Stiffeners.Count; s++)
                        {
                            Append(stiffenerTree, path, member.Stiffeners[s],
                                SurfacePanelNaming.StiffenerName(member.Name, s), layers.Stringer);
                        }

                        // Weight rows come from TransverseWeights for each member that was kept,
                        // using the same config and message list.
                        if (weightRows != null)
                        {
                            weightRows.AddRange(
                                TransverseWeights.RowsFor(member, config, messages));
                        }
                    }
                }
            }

            return plateOut;
        }

        private static int TreeCount(GH_Structure<IGH_Goo> tree)
        {
            // DataCount counts items across all branches, including items that are later not read
            // as curves.
            return tree == null ? 0 : tree.DataCount;
        }

        /// <summary>
        /// Example: nFr = 3, nWt = 1 gives "3 Frames, 1 watertight". All zero gives "no members".
        /// </summary>
        private static string IncomingList(int nFr, int nBh, int nFl, int nWt)
        {
            List<string> parts = new List<string>();
            if (nFr > 0) parts.Add(CountPhrase(nFr, "Frame", "Frames"));
            if (nBh > 0) parts.Add(CountPhrase(nBh, "bulkhead", "bulkheads"));
            if (nFl > 0) parts.Add(CountPhrase(nFl, "Floor", "Floors"));
            if (nWt > 0) parts.Add(CountPhrase(nWt, "watertight", "watertight"));
            return parts.Count == 0 ? "no members" : String.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Example: n = 1 gives "1 Frame", and n = 0 or 2 gives the plural. Counts are formatted
        /// with the current culture.
        /// </summary>
        private static string CountPhrase(int n, string singular, string plural)
        {
            return n.ToString() + " " + (n == 1 ? singular : plural);
        }

        private static string SurfaceRollup(TransverseType type)
        {
            switch (type)
            {
                case TransverseType.WT: return "Watertight bulkhead surfaces generated";
                case TransverseType.BH: return "Bulkhead surfaces generated";
                case TransverseType.FR: return "Frame surfaces generated";
                default: return "Floor surfaces generated";
            }
        }

        /// <summary>
        /// Reports types in the order frames, bulkheads, floors, watertight. Example: built = {1,
        /// 0, 4, 0} and totalKg = 123.6 give "4 Frames, 1 watertight successfully calculated: 124
        /// kgs.".
        /// </summary>
        private static string SuccessSummary(int[] built, double totalKg)
        {
            List<string> parts = new List<string>();
            if (built[2] > 0) parts.Add(CountPhrase(built[2], "Frame", "Frames"));
            if (built[1] > 0) parts.Add(CountPhrase(built[1], "bulkhead", "bulkheads"));
            if (built[3] > 0) parts.Add(CountPhrase(built[3], "Floor", "Floors"));
            if (built[0] > 0) parts.Add(CountPhrase(built[0], "watertight", "watertight"));

            if (parts.Count == 0) return "TrvStr: nothing calculated.";
            string head = String.Join(", ", parts.ToArray()) + " successfully calculated";
            // A total of zero or less drops the weight, leaving the sentence ending in a full
            // stop.
            if (totalKg > 0.0)
            {
                head += ": " + totalKg.ToString("0", CultureInfo.InvariantCulture) + " kgs.";
            }
            else
            {
                head += ".";
            }
            return head;
        }

        /// <summary>
        /// Invalid or null Breps add nothing. When no model object can be made, the Brep is
        /// appended bare, without name or layer, on the same path.
        /// </summary>
        private static void Append(
            GH_Structure<IGH_Goo> tree, GH_Path path, Brep brep, string name, int layerIndex)
        {
            if (brep == null || !brep.IsValid) return;
            ModelObject model = SurfacePanelModelObject.ToPanelModelObject(brep, name, layerIndex);
            if (model != null)
            {
                tree.Append(model, path);
                return;
            }
            tree.Append(new GH_Brep(brep), path);
        }

        /// <summary>
        /// Each item is first cast to Brep. Failing that, its script value is tried as a Brep.
        /// Items that yield no valid Brep either way are skipped.
        /// </summary>
        private static List<Brep> ReadEnvelopes(GH_Structure<IGH_Goo> tree)
        {
            List<Brep> list = new List<Brep>();
            if (tree == null) return list;

            foreach (GH_Path path in tree.Paths)
            {
                IList branch = tree.get_Branch(path);
                if (branch == null) continue;
                for (int i = 0; i < branch.Count; i++)
                {
                    IGH_Goo goo = branch[i] as IGH_Goo;
                    if (goo == null) continue;

                    Brep brep;
                    if (goo.CastTo(out brep) && brep != null && brep.IsValid)
                    {
                        list.Add(brep);
                    }
                    else
                    {
                        brep = goo.ScriptVariable() as GeometryBase as Brep;
                        if (brep != null && brep.IsValid) list.Add(brep);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The parameter's volatile data is preferred when it holds any path. Only an empty copy
        /// falls back to the tree from DA, and a null result there becomes an empty tree.
        /// </summary>
        private GH_Structure<IGH_Goo> ReadGooTree(IGH_DataAccess DA, int index)
        {
            GH_Structure<IGH_Goo> raw = CopyVolatileGoo(
                index < Params.Input.Count ? Params.Input[index] : null);
            if (raw.PathCount > 0)
            {
                return raw;
            }

            GH_Structure<IGH_Goo> attr;
            DA.GetDataTree(index, out attr);
            return attr ?? new GH_Structure<IGH_Goo>();
        }

        /// <summary>
        /// Makes a new tree holding the same goo items and paths, so changes to its structure do
        /// not touch the parameter's data. Non-goo entries and null branches are skipped.
        /// </summary>
        private static GH_Structure<IGH_Goo> CopyVolatileGoo(IGH_Param param)
        {
            GH_Structure<IGH_Goo> copy = new GH_Structure<IGH_Goo>();
            IGH_Structure data = param != null ? param.VolatileData : null;
            if (data == null)
            {
                return copy;
            }

            foreach (GH_Path path in data.Paths)
            {
                IList branch = data.get_Branch(path);
                if (branch == null)
                {
                    continue;
                }
                for (int i = 0; i < branch.Count; i++)
                {
                    IGH_Goo goo = branch[i] as IGH_Goo;
                    if (goo != null)
                    {
                        copy.Append(goo, path);
                    }
                }
            }
            return copy;
        }
    }
}
