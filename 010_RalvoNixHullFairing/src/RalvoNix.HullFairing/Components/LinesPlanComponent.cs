/*
 * Reads hull Breps, planes, spacings, station counts, diagonals and text height from the inputs,
 * converts the centimetre values to millimetres and packs them into a HullLinesBuilder.Settings.
 * HullLinesBuilder.Build does the cutting, and this component relays its Ok, Problems and Info
 * lists to the report and turns the returned named curves and labels into model objects. Each
 * output set gets its layer through the local Iz function, which caches layer indices and failed
 * names in an Outs instance made fresh for every solve. Missing layers are reported only after all
 * outputs are set, because Iz runs while they are built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Grasshopper.Rhinoceros.Model.Params;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RalvoNix.Common.Gh;
using RalvoNix.Components;
using RalvoNix.Gh;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// The lines plan of a hull as model objects: datum, waterlines, buttocks,
    /// stations, diagonals, station text and transom labels, each on its layer.
    /// </summary>
    public class LinesPlanComponent : GH_Component
    {
        /// <summary>
        /// Input indices; Vessel (0) and MirrPln (1) are read by literal index instead, and output
        /// 7 is always Msg in SolveInstance.
        /// </summary>
        const int InStart = 2, InSp = 3, InStnN = 4, InHalf = 5, InDiag = 6, InTxtH = 7, InRef = 8, InDiags = 9, InRun = 10;

        /// <summary>
        /// The datum and the waterlines share LayWl; transom labels choose between the waterline,
        /// buttock and diagonal layers by their label set.
        /// </summary>
        const string LayWl = "M-lins-WLs", LayBt = "M-lins-buts", LayStn = "M-lins-stns", LayDiag = "M-lins-diag";

        /// <summary>
        /// Color.FromArgb takes alpha first, so the datum and station colours are nearly or fully
        /// opaque while the waterline, buttock and diagonal colours are about half transparent.
        /// </summary>
        static readonly Color ColDatum = Color.FromArgb(252, 135, 159, 255);
        static readonly Color ColWl = Color.FromArgb(122, 155, 171, 232);
        static readonly Color ColBt = Color.FromArgb(122, 155, 232, 199);
        static readonly Color ColStn = Color.FromArgb(255, 204, 204, 204);
        static readonly Color ColDiag = Color.FromArgb(122, 232, 190, 155);

        public LinesPlanComponent() : base("Lines Plan", "Lines",
            "Traditional lines plan in 3D: stations (FP = 0, AP = N), waterlines, buttocks, diagonals, baseline and labels.",
            "RalvoNix", "Hull") { }

        public override Guid ComponentGuid
            => new Guid("4C1B7E92-5A3D-4F06-9E28-7B1D0C6A3F85");

        protected override Bitmap Icon => RalvoNixGhIcon.For("Lines");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Vessel", "Vessel",
                "Hull (or appendage) Model Objects or Breps to cut.",
                GH_ParamAccess.list);
            p.AddPlaneParameter("MirrPln", "MirrPln",
                "Boat centreline plane. Buttocks are measured from it.",
                GH_ParamAccess.item, Plane.WorldZX);
            p.AddPlaneParameter("StartPl", "StartPl",
                "Centreline plane of an angled keel or rudder. The lines are cut in its frame: buttocks parallel to it, waterlines square to its span. Empty = MirrPln.",
                GH_ParamAccess.item);
            p.AddTextParameter("Sp", "Sp",
                "Spacing in cm: {waterlines, buttocks}. One value sets both.",
                GH_ParamAccess.list);
            p.AddIntegerParameter("StnN", "StnN",
                "Stations between FP (0) and AP (N).",
                GH_ParamAccess.item, 20);
            p.AddIntegerParameter("HalfN", "HalfN",
                "Half stations aft of station 0 up to this station. Forward of 0 they are always drawn.",
                GH_ParamAccess.item, 3);
            p.AddTextParameter("Diag", "Diag",
                "Diagonals, one per item: \"height cm, angle deg\" from the hull centreline, angle below horizontal. Empty = two automatic diagonals.",
                GH_ParamAccess.list);
            p.AddNumberParameter("TxtH", "TxtH",
                "Text height in cm. Empty or 0 = LOA / 100.",
                GH_ParamAccess.item);
            p.AddGenericParameter("Ref", "Ref",
                "Hull that sets FP, AP and the baseline when Vessel is appendages only. Empty = Vessel.",
                GH_ParamAccess.list);
            p.AddBooleanParameter("Diags", "Diags",
                "Cut diagonals. Turn off for foils and appendages to save time.",
                GH_ParamAccess.item, true);
            p.AddBooleanParameter("Run", "Run",
                "False = do nothing; all outputs are empty.",
                GH_ParamAccess.item, true);

            // Inputs 1 to 10 are optional; only Vessel (0) must be wired.
            for (int i = 1; i < 11; i++) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new Param_ModelObject(), "Datum", "Datum O",
                "DWL and baseline (BASE).", GH_ParamAccess.list);
            p.AddParameter(new Param_ModelObject(), "Waterlines", "Wls O",
                "Waterlines named by height from the DWL in mm.", GH_ParamAccess.list);
            p.AddParameter(new Param_ModelObject(), "Buttocks", "Bts O",
                "Buttocks on one side, named by distance from the centreline in mm.", GH_ParamAccess.list);
            p.AddParameter(new Param_ModelObject(), "Stations", "Stn O",
                "Stations, FP = 0 to AP = N, with half stations.", GH_ParamAccess.list);
            p.AddParameter(new Param_ModelObject(), "Station text", "StnTxt O",
                "Station numbers and distances from the FP (mm), in profile and plan.", GH_ParamAccess.list);
            p.AddParameter(new Param_ModelObject(), "Diagonals", "Diag O",
                "Diagonals on one side, D1, D2 ...", GH_ParamAccess.list);
            p.AddParameter(new Param_ModelObject(), "Labels", "Lbl O",
                "Waterline, baseline, buttock and diagonal labels at the transom, in the body plan (YZ).", GH_ParamAccess.list);
            p.AddTextParameter("Msg", "Msg", "Debug report.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // outs holds the document, the layer cache and the list of missing layers, which the
            // local Iz function shares with this method.
            var outs = new Outs();
            DebugReport report = new DebugReport("Lines", null);

            bool run = true;
            DA.GetData(InRun, ref run);
            // With Run off only Msg is set, so every geometry output stays empty.
            if (!run)
            {
                report.Info("Run is off: nothing cut");
                DA.SetData(7, report.Text);
                return;
            }

            HullLinesBuilder.Settings o = new HullLinesBuilder.Settings();
            outs.doc = RhinoDoc.ActiveDoc;
            // Without an active document the tolerance falls back to 0.01; later every curve is
            // output as a plain GH_Curve and no labels are made.
            o.Tolerance = outs.doc?.ModelAbsoluteTolerance ?? 0.01;

            // Vessel Breps go to Build as its first argument and Ref Breps as its second; Ref may
            // be an empty list.
            var breps = ReadBreps(0);
            var extra = ReadBreps(InRef);

            Plane mirror = Plane.WorldZX;
            // An unwired or invalid plane leaves the Settings default in place rather than
            // overwriting it.
            if (DA.GetData(1, ref mirror) && mirror.IsValid) o.Mirror = mirror;

            Plane start = Plane.Unset;
            // Start stays as Settings has it unless a valid plane is wired.
            if (DA.GetData(InStart, ref start) && start.IsValid) o.Start = start;

            var spText = new List<string>();
            DA.GetDataList(InSp, spText);
            List<double> sp = Numbers(spText);
            // Spacing is given in cm and stored in mm: "{30, 50}" gives 300 mm waterlines and 500
            // mm buttocks, "40" gives 400 mm for both, and values past the second are ignored.
            if (sp.Count > 0)
            {
                o.WlSpacing = sp[0] * 10.0;
                o.BtSpacing = (sp.Count > 1 ? sp[1] : sp[0]) * 10.0;
            }
            else report.Info("Sp empty: waterlines and buttocks every 25 cm");

            int n = InRun, h = 3;
            DA.GetData(InStnN, ref n);
            DA.GetData(InHalf, ref h);
            // Station count and half-station limit pass into the settings without any range check
            // here.
            o.StationCount = n;
            o.HalfTo = h;

            var diagText = new List<string>();
            DA.GetDataList(InDiag, diagText);
            // Each text item may hold several diagonals split at ';': "0,30;20,45" gives (0 mm,
            // 30°) and (200 mm, 45°). Blank pieces, such as the one after a trailing ';', are
            // skipped silently, a piece with fewer than two numbers is reported, and numbers past
            // the second are ignored.
            foreach (string item in (diagText ?? new List<string>()).SelectMany(t => (t ?? "").Split(';')))
            {
                List<double> d = Numbers(new[] { item });
                if (d.Count >= 2) o.Diagonals.Add((d[0] * 10.0, d[1]));
                else if (!string.IsNullOrWhiteSpace(item))
                    report.Fail($"Diag item \"{item.Trim()}\" is not \"height cm, angle deg\".", "Write it as e.g. \"0,30\".");
            }

            bool diags = true;
            DA.GetData(InDiags, ref diags);
            o.MakeDiagonals = diags;

            double txtH = 0;
            // Only a wired value is set, converted from cm to mm (5 gives 50); an unwired TxtH
            // leaves the setting unchanged, and a wired 0 is passed on as 0.
            if (DA.GetData(InTxtH, ref txtH)) o.TextHeight = txtH * 10.0;

            // The empty-Vessel check comes after all inputs are read, so diagonal parse failures
            // are still in the report it returns.
            if (breps.Count == 0)
            {
                report.Fail("Vessel has no Brep.", "Wire the hull (or appendage) Model Object into Vessel.");
                DA.SetData(7, report.Text);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Vessel has no Brep.");
                return;
            }

            HullLinesBuilder.Result r;
            // Any exception from the builder ends the solve with an Error; only Msg is set.
            try { r = HullLinesBuilder.Build(breps, extra, o); }
            catch (Exception ex)
            {
                report.Fail("Lines failed: " + ex.Message, "Send the YSDebug report to support.");
                DA.SetData(7, report.Text);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            foreach (string ok in r.Ok) report.Ok(ok);
            // Each problem goes into the report and also shows as a warning on the component.
            foreach (var (key, advice) in r.Problems)
            {
                report.Fail(key, advice);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, key);
            }
            foreach (string info in r.Info) report.Info(info);
            // r.TextHeight is the model text height in mm; it is rounded only for this message.
            report.Info($"Text height {Math.Round(r.TextHeight)} mm in the model, 2.5 mm on a layout; " +
                        "station distances are mm from the FP");

            // Layers are looked up once per name; a layer that cannot be made
            // is reported once, however often it is asked for.
            outs.layers = new Dictionary<string, int>();
            outs.missing = new List<string>();
            int Iz(string name)
            {
                if (outs.layers.TryGetValue(name, out int i)) return i;
                i = -1;
                // EnsureLayer is not called without a document, and its exceptions are swallowed;
                // both cases leave -1, which is cached like a real index and which Attrs later
                // maps to the current layer.
                try { if (outs.doc != null) i = HullRhinoOutput.EnsureLayer(outs.doc, name); }
                catch { }
                if (i < 0) outs.missing.Add(name);
                return outs.layers[name] = i;
            }

            // Output indices follow RegisterOutputParams; the datum goes on the waterline layer
            // but keeps its own colour.
            DA.SetDataList(0, Curves(r.Datum, Iz(LayWl), ColDatum, outs.doc));
            DA.SetDataList(1, Curves(r.Waterlines, Iz(LayWl), ColWl, outs.doc));
            DA.SetDataList(2, Curves(r.Buttocks, Iz(LayBt), ColBt, outs.doc));
            DA.SetDataList(3, Curves(r.Stations, Iz(LayStn), ColStn, outs.doc));
            DA.SetDataList(4, Labels(r.StationLabels, r.TextHeight, _ => Iz(LayStn), _ => ColStn, outs.doc));
            DA.SetDataList(5, Curves(r.Diagonals, Iz(LayDiag), ColDiag, outs.doc));
            // Transom labels pick layer and colour by their Set: "bt" goes to buttocks, "diag" to
            // diagonals, and any other value to the waterline layer with the datum colour.
            DA.SetDataList(6, Labels(r.TransomLabels, r.TextHeight, l => Iz(
                l.Set == "bt" ? LayBt : l.Set == "diag" ? LayDiag : LayWl),
                l => l.Set == "bt" ? ColBt : l.Set == "diag" ? ColDiag : ColDatum, outs.doc));

            // This runs after every output is built, because Iz records a missing layer only when
            // an output asks for it.
            foreach (string m in outs.missing.Distinct())
                report.Fail($"Layer {m} could not be found or made; " +
                    "objects go on the current layer.", "Run Reset Layers (ResetLyr), then recompute.");

            DA.SetData(7, report.Text);
        }

        /// <summary>Breps from an input; a mesh is skipped with a remark.</summary>
        List<Brep> ReadBreps(int index)
        {
            var breps = new List<Brep>();
            // AllData(true) skips null items across every branch of the input tree.
            foreach (object o in Params.Input[index].VolatileData.AllData(true))
            {
                if (!(o is IGH_Goo goo)) continue;
                Brep b = ModelObjectIo.BrepOf(goo);
                // Items that give no Brep are dropped; only meshes raise a remark, and other types
                // vanish without notice.
                if (b == null) { if (goo.ScriptVariable() is Mesh) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"A mesh in input {index} was skipped; Lines cuts Breps only."); continue; }
                breps.Add(b);
            }
            return breps;
        }

        /// <summary>Numbers in the items, split at commas, spaces, braces and tabs.</summary>
        static List<double> Numbers(IEnumerable<string> items)
        {
            var result = new List<double>();
            // Parsing uses the invariant culture, so '.' is the decimal point and a comma always
            // separates: "2,5" gives 2 and 5, not 2.5. Parts that do not parse, such as "30cm",
            // are dropped without notice.
            foreach (string t in items)
                foreach (string part in (t ?? "").Split(new[] { ',', ' ', '{', '}', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) result.Add(v);
            return result;
        }

        /// <summary>Attributes with a name, a layer (the current one if none)
        /// and an object colour.</summary>
        static ObjectAttributes Attrs(string name, int layer, Color col, RhinoDoc doc) => new ObjectAttributes
        {
            Name = name ?? "",
            LayerIndex = layer >= 0 ? layer : doc?.Layers.CurrentLayerIndex ?? 0,
            ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject,
            ObjectColor = col,
        };

        static List<IGH_Goo> Curves(List<HullLinesBuilder.NamedCurve> curves, int layer, Color col, RhinoDoc doc)
        {
            var list = new List<IGH_Goo>();
            foreach (var c in curves)
            {
                // With a document each curve becomes a ModelObject carrying its name, layer and
                // colour; without one it is a bare GH_Curve and those attributes are lost.
                if (doc != null) list.Add(new ModelObject(doc, Attrs(c.Name, layer, col, doc), c.Curve));
                else list.Add(new GH_Curve(c.Curve));
            }
            return list;
        }

        static List<IGH_Goo> Labels(List<HullLinesBuilder.Label> labels, double height, Func<HullLinesBuilder.Label, int> layer, Func<HullLinesBuilder.Label, Color> col, RhinoDoc doc)
        {
            var list = new List<IGH_Goo>();
            // Text entities need the document's current dimension style, so without a document no
            // labels are output at all.
            if (doc == null) return list;
            DimensionStyle style = doc.DimStyles.Current;
            foreach (var l in labels)
            {
                TextEntity t = TextEntity.Create(l.Text, l.Plane, style, false, 0, 0);
                // A label whose text entity cannot be created is dropped without a message.
                if (t == null) continue;
                // Text is 2.5 mm on a layout, scaled up to the model height.
                double h = height > 0 ? height : 2.5;
                t.TextHeight = 2.5;
                t.DimensionScale = h / 2.5;
                t.TextHorizontalAlignment = l.HAlign;
                t.TextVerticalAlignment = l.VAlign;
                list.Add(new ModelObject(doc, Attrs(l.Name, layer(l), col(l), doc), t));
            }
            return list;
        }

        /// <summary>
        /// Per-solve state shared between SolveInstance and its local Iz function; a new instance
        /// is made on each solve, so no layer index carries over between solves.
        /// </summary>
        sealed class Outs
        {
            /// <summary>
            /// Layer name to index, with -1 for a layer that could not be found or made.
            /// </summary>
            public Dictionary<string, int> layers;
            public RhinoDoc doc;
            /// <summary>
            /// Names of layers that could not be made, in the order they were first asked for.
            /// </summary>
            public List<string> missing;
        }
    }
}
