/*
 * Builds the sails in Grasshopper. SolveInstance gathers named rig points, named curves, the rig
 * JSON, graph lists and material rows, and passes them to SailGeometry for the main, fore and
 * stays'l. AddSail turns each built sail into a model object and a cloth weight row. The batten
 * loop adds its rows to the same list, so Jd and the Js total cover both. Layers flagged by every
 * model-object conversion are reported together in Msg.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RalvoNix.Common.Gh;
using RalvoNix.Engineering;
using RalvoNix.Gh;

namespace RalvoNix.Rig
{
    /// <summary>
    /// Main, Fores'l and Stays'l lofted from the rig points and curves, with their battens, sheet
    /// indicator lines, cloth and batten weight rows, and the sail area report.
    /// </summary>
    public class SailsComponent : GH_Component
    {
        public SailsComponent()
            : base("Sails 3D", "Sails3D",
                   "Main, Fores'l and Stays'l as cambered, twisted panels from rig points and curves, "
                 + "with battens and weights. Camber and twist are traced-shape approximations pending "
                 + "a live-canvas comparison.",
                   "RalvoNix", "Rig")
        { }

        public override Guid ComponentGuid
        {
            get { return new Guid("0701BE1B-B6E4-4B5F-B401-646F923DD37A"); }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return RalvoNixGhIcon.For("Sails3D"); }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("RigPoints", "RigPts",
                "Point objects off G-rig-pts - the same list wired into RigFrm.",
                GH_ParamAccess.list);
            pManager.AddGenericParameter("RigCurves", "RigCrv",
                "Named rig curves - wire RigFrm's Lines output (not Crv O): needs \"Forestay\" and, "
                + "when built, \"Innerstay\".",
                GH_ParamAccess.list);
            pManager.AddTextParameter("RigJSON", "Jrig",
                "The rig+sail JSON, read by key: Boom Angle, Mains'l/Heads'l Twist F, Stays'l overlap, "
                + "Sheeting Angle, Clew ht, Headboard D, Number of Battens, Batten T/Ht.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("TwistF", "TwistF",
                "Headsail leach twist graph: one value per camber station, head first (the canvas "
                + "\"Twist\" graph mapper). Empty = the canvas defaults.",
                GH_ParamAccess.list);
            // Optional flags are set by position, so each index must match the order the
            // parameters are added in; SolveInstance reads inputs by the same indices.
            pManager[3].Optional = true;
            pManager.AddNumberParameter("CamberF", "CamberF",
                "Camber profile: fractional offsets (perpendicular to the chord, as a fraction of chord "
                + "length) at evenly spaced points along the chord. Empty = flat panels.",
                GH_ParamAccess.list);
            pManager[4].Optional = true;
            pManager.AddTextParameter("MainMaterial", "MatMain",
                "Main cloth row (ReadSailCloth.py).", GH_ParamAccess.item);
            pManager[5].Optional = true;
            pManager.AddTextParameter("ForeMaterial", "MatFore",
                "Fores'l cloth row.", GH_ParamAccess.item);
            pManager[6].Optional = true;
            pManager.AddTextParameter("StayMaterial", "MatStay",
                "Stays'l cloth row.", GH_ParamAccess.item);
            pManager[7].Optional = true;
            pManager.AddTextParameter("BattMaterial", "MatBatt",
                "Batten material row (ReadRigMaterial.py) - a rod, weighed by volume, not cloth.",
                GH_ParamAccess.item);
            pManager[8].Optional = true;
            pManager.AddNumberParameter("TextSize", "Ts",
                "Label text height, mm.", GH_ParamAccess.item, 100.0);
            pManager[9].Optional = true;
            pManager.AddBooleanParameter("Run", "Run",
                "Build when true. False writes PAUSED on Msg and leaves the rest empty.",
                GH_ParamAccess.item, true);
            pManager[10].Optional = true;
            pManager.AddNumberParameter("MainLuffF", "LuffF",
                "Main luff camber graph (the canvas \"Luff Crv\" graph mapper), foot first. Its count sets "
                + "the number of main chords. Empty = the canvas defaults.",
                GH_ParamAccess.list);
            pManager[11].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SolveInstance writes outputs by index, 0 for Sails through 7 for Sheets, so this
            // order is part of that contract.
            pManager.AddGenericParameter("Sails", "Sail O",
                "The lofted sail surfaces, named.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Battens", "Batt O",
                "Batten solids.", GH_ParamAccess.list);
            pManager.AddTextParameter("Detail", "Jd",
                "One BOM row per sail and per batten.", GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "Js",
                "One \"Sails\" row totalling Jd.", GH_ParamAccess.item);
            pManager.AddTextParameter("Messages", "Msg",
                "Notes, defaults used, and failures.", GH_ParamAccess.list);
            pManager.AddTextParameter("SailText", "SailTxt",
                "Sail areas with centre of effort (LcE/VcE/TcE, m) and I, J, P, E - one branch per sail, "
                + "then the total.",
                GH_ParamAccess.tree);
            pManager.AddTextParameter("SailJSON", "SailJ",
                "JSON for the performance ratios: {\"Total_SA_m2\": ...}.",
                GH_ParamAccess.item);
            pManager.AddGenericParameter("Sheets", "Sheets",
                "Main, foresail and staysail sheet indicator lines from their clews, positioned "
                + "from Boom Angle and Sheeting Angle.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Reads every input, builds the three sails, the sheets and the battens, weighs them, and
        /// then sets all eight outputs. Inputs that fail to parse become null materials or
        /// messages, not exceptions.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = true;
            DA.GetData(10, ref run);
            // When paused, only Msg is set and every other output stays empty.
            if (!run)
            {
                DA.SetDataList(4, new List<string> { "PAUSED" });
                return;
            }

            List<string> messages = new List<string>();

            List<KeyValuePair<string, Point3d>> named = new List<KeyValuePair<string, Point3d>>();
            // Only items that have a name and convert to a point are kept, and the named pairs go
            // to RigPoints.FromAny along with the message list.
            foreach (IGH_Goo goo in RigGh.AllGoo(this, 0))
            {
                string name = ModelObjectIo.NameOf(goo);
                Point3d pt;
                if (name != null && RigGh.TryPoint(goo, out pt))
                    named.Add(new KeyValuePair<string, Point3d>(name, pt));
            }
            RigPoints points = RigPoints.FromAny(named, messages);

            // Curve lookup ignores case, and a repeated name keeps the last valid curve.
            Dictionary<string, Curve> curves = new Dictionary<string, Curve>(StringComparer.OrdinalIgnoreCase);
            foreach (IGH_Goo goo in RigGh.AllGoo(this, 1))
            {
                string name = ModelObjectIo.NameOf(goo);
                Curve crv = ModelObjectIo.CurveOf(goo);
                if (name != null && crv != null && crv.IsValid) curves[name] = crv;
            }

            SailConfig cfg = SailConfig.Parse(RigGh.AllText(this, 2), messages);
            List<double> twist = new List<double>(); DA.GetDataList(3, twist);
            List<double> camber = new List<double>(); DA.GetDataList(4, camber);
            List<double> luffCamb = new List<double>(); DA.GetDataList(11, luffCamb);
            if (twist.Count == 0) messages.Add("TwistF empty - canvas default twist graph used.");
            // A single camber or luff value is reported the same way as an empty list, since both
            // checks need at least two values; twist needs only one.
            if (camber.Count < 2) messages.Add("CamberF empty - canvas default camber used.");
            if (luffCamb.Count < 2) messages.Add("LuffF empty - canvas default main luff graph used.");

            string mainJson = Text(DA, 5);
            string foreJson = Text(DA, 6);
            string stayJson = Text(DA, 7);
            string battJson = Text(DA, 8);
            // A blank row, invalid JSON or a row without a positive density parses to null.
            // ClothRow then writes a zero-weight row with a message.
            SailMaterial mainMat = SailMaterial.Parse(mainJson, "MatMain", messages);
            SailMaterial foreMat = SailMaterial.Parse(foreJson, "MatFore", messages);
            SailMaterial stayMat = SailMaterial.Parse(stayJson, "MatStay", messages);
            RigMaterial battMat = RigMaterial.Parse(battJson, "MatBatt", messages);

            double tsMm = 100.0;
            DA.GetData(9, ref tsMm);

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Without an active Rhino document the tolerance falls back to 0.01 model units.
            double tol = doc != null ? doc.ModelAbsoluteTolerance : 0.01;

            List<IGH_Goo> sails = new List<IGH_Goo>();
            List<IGH_Goo> battOut = new List<IGH_Goo>();
            List<SailWeightRow> rows = new List<SailWeightRow>();
            List<string> missingLayers = new List<string>();

            // Sails are added in the order main, fore, stays'l, so Jd lists them in that order
            // ahead of the batten rows.
            SailResult main = SailGeometry.Main(points, curves, cfg, camber, luffCamb, tol, messages);
            AddSail(main, mainMat, messages, sails, rows, missingLayers);

            SailResult fore = SailGeometry.Fore(points, curves, cfg, camber, twist, tol, messages);
            SailResult stay = SailGeometry.Staysail(points, curves, cfg, camber, twist, tol, messages);
            AddSail(fore, foreMat, messages, sails, rows, missingLayers);
            AddSail(stay, stayMat, messages, sails, rows, missingLayers);
            List<IGH_Goo> sheets = new List<IGH_Goo>();
            // Sheet lines come from all three results together, after every sail is built.
            foreach (Curve sheet in SailGeometry.Sheets(new[] { main, fore, stay }))
            {
                IGH_Goo goo = RigGh.ToModelObject(sheet, "Sheeting angles", "R-sail", missingLayers);
                if (goo != null) sheets.Add(goo);
            }

            int battenIndex = 0;
            // Battens are taken from the main alone and named Batten_0, Batten_1 and so on, in the
            // order they are returned.
            foreach (Brep solid in SailGeometry.Battens(main, cfg.NumberOfBattens,
                                                        cfg.BattenWidthMm, cfg.BattenHeightMm, tol))
            {
                string name = "Batten_" + (battenIndex++);
                IGH_Goo goo = RigGh.ToModelObject(solid, name, "R-sail", missingLayers);
                if (goo != null) battOut.Add(goo);
                // The bounding-box diagonal stands in for batten length. It includes the section
                // size, so a rod lying skew to the axes reads longer than it is.
                double lenMm = solid.GetBoundingBox(true).Diagonal.Length;
                // A weight row is added even when no model object could be made, so the weights do
                // not depend on that conversion.
                rows.Add(SailWeights.BattenRow(name, solid, lenMm, battMat, messages));
            }

            List<string> jd = new List<string>(rows.Count);
            foreach (SailWeightRow r in rows) jd.Add(SailWeights.JdRow(r));
            double totalKg; Point3d cog;
            string js = SailWeights.JsSummary(rows, out totalKg, out cog);

            // Layers reported missing by any conversion above are joined into one message.
            if (missingLayers.Count > 0)
                messages.Add("Layers not in the document, current layer used: "
                             + string.Join(", ", missingLayers));
            // The counts include only surfaces and battens that became model objects, while the
            // total weight includes every row, zero-weight ones too.
            messages.Add("Sails built: " + sails.Count + " sail(s), "
                         + battOut.Count + " batten(s), "
                         + totalKg.ToString("0.0", CultureInfo.InvariantCulture) + " kg.");

            DA.SetDataList(0, sails);
            DA.SetDataList(1, battOut);
            DA.SetDataList(2, jd);
            DA.SetData(3, js);
            DA.SetDataList(4, messages);

            // Each group of report lines goes on its own branch {0;l;0}, one per sail and then the
            // total.
            Grasshopper.DataTree<string> sailText = new Grasshopper.DataTree<string>();
            List<List<string>> sailLines = SailReport.Lines(main, fore, stay, points);
            for (int l = 0; l < sailLines.Count; l++)
                sailText.AddRange(sailLines[l], new Grasshopper.Kernel.Data.GH_Path(0, l, 0));
            DA.SetDataTree(5, sailText);
            // SailJ carries the combined sail area of the main, fore and stays'l results.
            DA.SetData(6, SailReport.Json(main, fore, stay));
            DA.SetDataList(7, sheets);
        }

        private static void AddSail(SailResult sail, SailMaterial mat,
                                    List<string> messages, List<IGH_Goo> sails,
                                    List<SailWeightRow> rows, List<string> missingLayers)
        {
            // A sail that failed to build gives neither a surface output nor a weight row.
            if (sail == null || sail.Surface == null) return;
            IGH_Goo goo = RigGh.ToModelObject(sail.Surface, sail.Name, sail.Layer, missingLayers);
            if (goo != null) sails.Add(goo);
            // The cloth row uses the sail's centre of effort as its CoG.
            rows.Add(SailWeights.ClothRow(sail.Name, sail.AreaMm2, sail.CoE, mat, messages));
        }

        private static string Text(IGH_DataAccess DA, int index)
        {
            // Stays null when no value is read, and the material parsers treat null as no
            // material.
            string s = null;
            DA.GetData(index, ref s);
            return s;
        }
    }

    /// <summary>Cloth for the sails - the `material` row of ReadSailCloth.py's output.</summary>
    public sealed class SailMaterial
    {
        public string Name { get; set; }
        public double DaKgM2 { get; set; }

        /// <summary>
        /// Returns null for blank text, invalid JSON, or a missing or non-positive DA_kg_m2, adding
        /// a message for the last two.
        /// </summary>
        public static SailMaterial Parse(string json, string pin, IList<string> messages)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            object root;
            string err;
            if (!MiniJson.TryParse(json, out root, out err))
            {
                if (messages != null) messages.Add(pin + " is not JSON: " + err);
                return null;
            }
            var list = root as List<object>;
            // A list root is read through its first row only; an empty list stays as the root.
            if (list != null && list.Count > 0) root = list[0];

            var o = MiniJson.AsObject(root);
            double da = MiniJson.Num(o, "DA_kg_m2", 0.0);
            if (da <= 0.0)
            {
                if (messages != null) messages.Add(pin + " has no positive DA_kg_m2.");
                return null;
            }
            return new SailMaterial
            {
                Name = MiniJson.Str(o, "name") ?? pin,
                DaKgM2 = da
            };
        }
    }
}
