/*
 * Lists the JSON hull-point templates for one vessel type and outputs their display names, file
 * text and full paths as three lists in the same order, plus a report text. It looks in the type's
 * folder under the asset path and in that folder's Saved subfolder. A saved file is dropped when a
 * shipped file has the same name. Problems are reported through the report text, so nothing throws
 * to the canvas.
 */
#nullable disable
using System.Linq;

namespace RalvoNix.Components
{
    /// <summary>
    /// Hull templates: the hull-point template JSONs for the selected vessel type,
    /// listed from hull_types\&lt;type&gt;\*.json and its Saved\ subfolder.
    /// </summary>
    public class HullTemplatesComponent : Grasshopper.Kernel.GH_Component
    {
        public override System.Guid ComponentGuid => new System.Guid("71f3d962-fcb1-4877-ba4a-8cb377b45538");
        public override Grasshopper.Kernel.GH_Exposure Exposure => Grasshopper.Kernel.GH_Exposure.secondary;

        public HullTemplatesComponent()
            : base("Hull Templates", "Template",
                   "Lists the hull-point templates of one vessel type, with their JSON and file paths",
                   "RalvoNix", "Admin") { }

        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("VesselType", "VslType", "Selected vessel type, e.g. Round Bilge", Grasshopper.Kernel.GH_ParamAccess.item);
            pManager.AddTextParameter("AssetPath", "AssetPth", "Hull_Points folder (from Vessel Types)", Grasshopper.Kernel.GH_ParamAccess.item);
            pManager.AddTextParameter("ProjectRoot", "ProjRoot", "Not used; kept so the canvas wiring stays", Grasshopper.Kernel.GH_ParamAccess.item);
            // All three inputs are optional, so the component still runs with nothing wired, and
            // the empty values are handled as cases in SolveInstance.
            for (int i = 0; i < 3; i++) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Templates", "Tmpls", "Template display names (Saved ones end in ' *')", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddTextParameter("JsonContents", "JsnCont", "JSON text of each template, same order", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddTextParameter("Paths", "Paths", "File path of each template, same order", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddTextParameter("Msg", "Msg", "Debug report section (collected by YSDebug)", Grasshopper.Kernel.GH_ParamAccess.item);
        }

        protected override void SolveInstance(Grasshopper.Kernel.IGH_DataAccess DA)
        {
            string selectedType = ""; string assetPath = "";
            DA.GetData(0, ref selectedType); DA.GetData(1, ref assetPath);
            // An unwired input leaves the "" default and a null is turned into "". Only AssetPath
            // is trimmed, so a vessel type with a trailing space names a different folder.
            selectedType = selectedType ?? ""; assetPath = (assetPath ?? "").Trim();

            DebugReport report = new DebugReport("Hull templates");
            var templates = new System.Collections.Generic.List<string>();
            var contents = new System.Collections.Generic.List<string>();
            var paths = new System.Collections.Generic.List<string>();

            // With no type selected, all three lists stay empty and the report only carries an
            // info line, not a failure.
            if (selectedType == "")
            {
                report.Info("No vessel type selected yet");
            }
            else if (assetPath == "")
            {
                report.Fail("AssetPath is empty", "Wire AssetPath from the Vessel Types node.");
            }
            else
            {
                string typeDir = System.IO.Path.Combine(assetPath, "hull_types", selectedType);
                // Shipped templates come first, then the ' *' ones the user saved under
                // Saved\ that do not share a shipped file name.
                var shipped = ListJson(typeDir);
                // List Contains compares names with case, so "Deep.json" in Saved is kept beside a
                // shipped "deep.json".
                var savedOnes = ListJson(System.IO.Path.Combine(typeDir, "Saved"))
                    .Where(f => !shipped.Contains(f)).ToList();

                var files = new System.Collections.Generic.List<string>();
                // templates and files grow together here, so index i in every output refers to the
                // same file.
                foreach (string f in shipped) { templates.Add(DisplayName(f)); files.Add(System.IO.Path.Combine(typeDir, f)); }
                foreach (string f in savedOnes) { templates.Add(DisplayName(f) + " *"); files.Add(System.IO.Path.Combine(typeDir, "Saved", f)); }

                int unreadable = 0;
                foreach (string full in files)
                {
                    // A file that vanished since listing gives "" without counting as unreadable,
                    // while a read exception also gives "" but is counted. Either way one entry is
                    // added per file, so contents stays aligned with the names and paths.
                    try { contents.Add(System.IO.File.Exists(full) ? System.IO.File.ReadAllText(full) : ""); }
                    catch { contents.Add(""); unreadable++; }
                }
                paths.AddRange(files);

                // A missing folder has already produced empty lists, because ListJson returns an
                // empty list for it. The folder check therefore comes before the count check to
                // give the more specific message.
                if (!System.IO.Directory.Exists(typeDir))
                    report.Fail("No template folder for '" + selectedType + "': " + typeDir,
                                "Choose another vessel type, or reinstall RalvoNix with the Package Manager.");
                else if (templates.Count == 0)
                    report.Fail("No templates for '" + selectedType + "'",
                                "Reinstall RalvoNix with the Package Manager.");
                else
                    report.Ok(string.Format("{0} templates for {1} ({2} shipped, {3} saved)",
                                            templates.Count, selectedType,
                                            shipped.Count, savedOnes.Count));
                // This can follow the Ok line, so one report may hold both a success and a
                // failure.
                if (unreadable > 0)
                    report.Fail(string.Format("{0} template file(s) could not be read", unreadable),
                                "Close any program that has the template files open.");
                report.Detail("Folder: " + typeDir);
            }

            DA.SetDataList(0, templates);
            DA.SetDataList(1, contents);
            DA.SetDataList(2, paths);
            DA.SetData(3, report.Text);
        }

        /// <summary>JSON file names in a folder, _default first then sorted by lower-case name.</summary>
        private static System.Collections.Generic.List<string> ListJson(string dir) =>
            !System.IO.Directory.Exists(dir) ? new System.Collections.Generic.List<string>()
                : System.IO.Directory.GetFiles(dir).Select(System.IO.Path.GetFileName)
                    .Where(f => f.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f == "_default.json" ? 0 : 1)
                    .ThenBy(f => f == "_default.json" ? "" : f.ToLowerInvariant(),
                            System.StringComparer.Ordinal).ToList();

        /// <summary>
        /// Removes the five-character ".json" ending and turns underscores into spaces, so
        /// "Wide_Stern.json" shows as "Wide Stern". "_default" is kept as it is, because the
        /// replacement would otherwise turn it into " default".
        /// </summary>
        private static string DisplayName(string file)
        {
            string stem = file.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase)
                ? file.Substring(0, file.Length - 5) : file;
            return stem == "_default" ? "_default" : stem.Replace("_", " ");
        }

        protected override System.Drawing.Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("HullTpl");
    }
}
