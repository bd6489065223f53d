/*
 * Grasshopper component that weighs plating panels by the material allocated to their hull zone
 * and totals them with stringer rows computed elsewhere. MatJSN rows are parsed into a zone-keyed
 * table, and an optional override row can replace that table's choice for every panel. For each
 * panel in the input tree, the material comes from the override or from the longest zone prefix
 * matching the panel's base name. AreaMassProperties supplies the area and centroid, which are
 * converted from model units to square metres and millimetres, and each weighed panel becomes one
 * detail row. Stringer rows add only their stated Weight and CoG. A kg-weighted moment sum over
 * panels and stringers gives the summary CoG, while Msg collects every skipped panel and the
 * totals.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Rhinoceros.Model.Params;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RalvoNix.Common.Weights;

namespace RalvoNix.Structure
{
    /// <summary>MatWt. Weighs plating panels by their zone's material and rolls the stringer rows into one ledger.</summary>
    public class MaterialWeightComponent : GH_Component
    {
        public MaterialWeightComponent()
            : base("Material Weight", "MatWt",
            "Weigh plating panels against the material allocated to their zone, and roll the stringer rows into one ledger. The material comes from the panel name, so there is nothing to pick.",
            "RalvoNix", "Structure") { }

        /// <summary>
        /// Grasshopper identifies saved instances of the component by this GUID, so changing it
        /// breaks existing definitions.
        /// </summary>
        public override Guid ComponentGuid { get { return new Guid("5B2E7C41-9A38-4D6F-8C13-6E0A4F92D7B5"); } }
        protected override Bitmap Icon { get { return Gh.RalvoNixGhIcon.For("MatWt"); } }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_ModelObject(), "Panels", "SF",
                "The panels from SrfPanel SF. Each panel finds its material from its own name, so Deck00 takes the Deck material.",
                GH_ParamAccess.tree);
            pManager.AddTextParameter("MaterialJSON", "MatJSN",
                "The MatJSONs rows from Python\\ReadMaterialAlloc.py, one per hull zone.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Stringers", "Str",
                "StrSrf Jd rows. They are added to the Js summary as they are, not recomputed - StrSrf knows the trimmed length and this component does not.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Override", "Mat",
                "One material row that replaces the resolved material for every panel. Use it to try a material without editing the library.",
                GH_ParamAccess.item, "");

            // Starting at 1 leaves Panels required, while MatJSN, Str and Mat may be left
            // unconnected.
            for (int i = 1; i < pManager.ParamCount; i++) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Detail", "Jd",
                "One JSON BOM row per panel (Item/Weight/CoG/Model/Length/Area).",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "Js",
                "One JSON row totalling every panel and stringer this call weighs.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Messages", "Msg",
                "Per-panel notes, and any zone that did not resolve.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The panel goo is copied straight from the input's volatile data with its paths;
            // items that are not IGH_Goo are dropped.
            GH_Structure<IGH_Goo> panels = CopyVolatileGoo(Params.Input[0]);
            List<string> matRows = new List<string>();
            List<string> stringers = new List<string>();
            string overrideRow = "";
            DA.GetDataList(1, matRows);
            DA.GetDataList(2, stringers);
            DA.GetData(3, ref overrideRow);

            List<string> messages = new List<string>();
            List<string> panelRows = new List<string>();

            // Bad rows are reported in messages with their index. When two rows share a zone, the
            // later one replaces the earlier.
            Dictionary<string, MaterialRow> byZone = MaterialRowJson.ParseAll(matRows, messages);
            MaterialRow forced = null;
            if (!string.IsNullOrWhiteSpace(overrideRow))
            {
                string oErr;
                // A failing override is reported and leaves forced null, so panels fall back to
                // matching by name.
                if (!MaterialRowJson.TryParse(overrideRow, out forced, out oErr))
                {
                    if (oErr != null) messages.Add("Mat: " + oErr);
                }
                else if (forced != null)
                {
                    messages.Add("Mat: every panel forced to " + forced.Name + ".");
                }
            }
            // All three outputs are still set here: an empty detail list, an empty summary and the
            // messages, which may carry parse errors.
            if (byZone.Count == 0 && forced == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No material rows. Wire MatJSN from ReadMaterialAlloc.py.");
                DA.SetDataList(0, panelRows);
                DA.SetData(1, "");
                DA.SetDataList(2, messages);
                return;
            }

            // Model units to millimetres; a document in metres gives 1000.
            double scale = LedgerCog.MillimetreScale();

            double totalKg = 0.0, totalAreaM2 = 0.0;
            Vector3d moment = new Vector3d(0, 0, 0);
            double lengthM = 0.0;
            int counted = 0;

            foreach (GH_Path path in panels.Paths)
            {
                List<IGH_Goo> branch = panels.get_DataList(path);
                for (int i = 0; i < branch.Count; i++)
                {
                    SurfacePanelInput panel;
                    string why;
                    // Items that do not unwrap to a panel are skipped without a message.
                    if (!SurfacePanelModelObject.TryUnwrap(branch[i], out panel, out why)) continue;
                    if (panel == null) continue;

                    string item = string.IsNullOrWhiteSpace(panel.BaseName) ? "Panel" : panel.BaseName;
                    // An override applies to every panel, even names that match no zone. An
                    // override whose resolved is false therefore skips every panel.
                    MaterialRow row = forced != null ? forced : MaterialRowJson.MatchByName(item, byZone);
                    if (row == null)
                    {
                        messages.Add(item + ": no zone matches this name; not weighed.");
                        continue;
                    }
                    if (!row.Resolved)
                    {
                        messages.Add(item + ": zone " + row.Zone + " did not resolve. " + row.Note);
                        continue;
                    }

                    Brep brep = ToBrep(panel.Surface);
                    AreaMassProperties amp = brep == null ? null : AreaMassProperties.Compute(brep);
                    if (amp == null || amp.Area <= 0.0)
                    {
                        messages.Add(item + ": no area; not weighed.");
                        continue;
                    }

                    // Model-unit area times scale² gives mm², and dividing by 1e6 gives m². A 2.5
                    // m² face in a metre document gives 2.5 × 1000 × 1000 / 1e6 = 2.5.
                    double areaM2 = amp.Area * scale * scale / 1e6;
                    double kg = row.WeightKg(areaM2);
                    Point3d cog = LedgerCog.AsMillimetres(amp.Centroid);

                    panelRows.Add(BuildRowJson(item, kg, cog, row, areaM2));
                    totalKg += kg;
                    totalAreaM2 += areaM2;
                    // The moment is kg·mm and is divided by total weight later. With 10 kg at x=0
                    // and 30 kg at x=1000, x = 30000 / 40 = 750.
                    moment += new Vector3d(cog) * kg;
                    // The summary Length is the first weighed panel's plate thickness, not a sum
                    // or an average.
                    if (lengthM <= 0.0) lengthM = row.LedgerLengthM;
                    counted++;
                }
            }

            // Roll the stringer rows in as they are.
            double stringerKg = 0.0;
            for (int i = 0; i < stringers.Count; i++)
            {
                // Stringer CoG is read as millimetres with no unit scaling. A row that does not
                // parse adds 0 kg, and so nothing to the moment.
                double kg = WeightOf(stringers[i]);
                stringerKg += kg;
                moment += new Vector3d(CoGOf(stringers[i])) * kg;
            }

            double grand = totalKg + stringerKg;
            // When nothing is weighed the CoG is the origin, which avoids a division by zero.
            Point3d cogAll = grand > 0.0 ? new Point3d(moment / grand) : Point3d.Origin;

            messages.Add("CoG millimetres as \"x,y,z\"; Area square metres.");
            // Invariant culture keeps the decimal point the same in every locale.
            messages.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} panels {1:0.0} kg over {2:0.00} m2; {3} stringer rows {4:0.0} kg; total {5:0.0} kg.",
                counted, totalKg, totalAreaM2, stringers.Count, stringerKg, grand));

            DA.SetDataList(0, panelRows);
            // Area counts panels only; stringers add weight and moment but no area.
            DA.SetData(1, BuildSummaryJson(grand, cogAll, totalAreaM2, lengthM));
            DA.SetDataList(2, messages);
        }

        // --- JSON --------------------------------------------------------------

        private static string BuildRowJson(string item, double kg, Point3d cog, MaterialRow row, double areaM2)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"Item\": \"").Append(Escape(item)).Append("\",\n");
            sb.Append("  \"Weight\": ").Append(F(kg, "0.00")).Append(",\n");
            // Each coordinate is rounded to whole millimetres, half to even.
            sb.Append("  \"CoG\": ").Append(LedgerCog.FromMillimetres(cog)).Append(",\n");
            sb.Append("  \"Model\": \"").Append(Escape(ModelField(row))).Append("\",\n");
            // Plate thickness in metres to five places, so 6 mm is written as 0.00600.
            sb.Append("  \"Length\": ").Append(F(row.LedgerLengthM, "0.00000")).Append(",\n");
            sb.Append("  \"Area\": ").Append(F(areaM2, "0.0000")).Append("\n");
            sb.Append("}");
            return sb.ToString();
        }

        private static string ModelField(MaterialRow row)
        {
            // "0.##" drops trailing zeros: 6 becomes "6mm" and 6.35 becomes "6.35mm".
            return string.Format(CultureInfo.InvariantCulture, "{0} {1:0.##}mm {2}",
                row.Name, row.ThicknessMm, row.MaterialClass);
        }

        private static string BuildSummaryJson(double kg, Point3d cog, double areaM2, double lengthM)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"Item\": \"Structure\",\n");
            sb.Append("  \"Weight\": ").Append(F(kg, "0.00")).Append(",\n");
            sb.Append("  \"CoG\": ").Append(LedgerCog.FromMillimetres(cog)).Append(",\n");
            sb.Append("  \"Model\": \"Panels + stringers\",\n");
            sb.Append("  \"Length\": ").Append(F(lengthM, "0.00000")).Append(",\n");
            sb.Append("  \"Area\": ").Append(F(areaM2, "0.0000")).Append("\n");
            sb.Append("}");
            return sb.ToString();
        }

        private static double WeightOf(string rowJson)
        {
            Dictionary<string, string> o;
            string e;
            // A row that is not a readable JSON object weighs 0.
            if (!StiffenerLibraryJson.TryReadObject(rowJson, out o, out e)) return 0.0;
            return StiffenerLibraryJson.Num(o, "Weight");
        }

        private static Point3d CoGOf(string rowJson)
        {
            return LedgerCog.Parse(rowJson);
        }

        private static Brep ToBrep(Surface srf)
        {
            BrepFace bf = srf as BrepFace;
            // DuplicateFace keeps the face's trims, so the area is that of the trimmed face; a
            // bare surface is converted untrimmed.
            if (bf != null) return bf.DuplicateFace(false);
            return srf == null ? null : srf.ToBrep();
        }

        private static string F(double v, string fmt)
        {
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Only backslashes and double quotes are escaped.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>Every goo item of the parameter's volatile data, copied into a new tree on the same paths.</summary>
        private static GH_Structure<IGH_Goo> CopyVolatileGoo(IGH_Param param)
        {
            GH_Structure<IGH_Goo> copy = new GH_Structure<IGH_Goo>();
            IGH_Structure data = param != null ? param.VolatileData : null;
            if (data == null) return copy;
            // Paths are kept as they are; a branch with no goo items adds no path.
            foreach (GH_Path path in data.Paths)
            {
                System.Collections.IList branch = data.get_Branch(path);
                if (branch == null) continue;
                for (int i = 0; i < branch.Count; i++)
                {
                    IGH_Goo goo = branch[i] as IGH_Goo;
                    if (goo != null) copy.Append(goo, path);
                }
            }
            return copy;
        }
    }
}
