/*
 * Resolves a hull type and one hull template file for it, then outputs the template's label, path,
 * JSON text, type and source tag, plus a status log. SolveInstance cleans the four inputs and gets
 * the ordered type list from HullTypeOrder.Types. It then builds the candidate entries with
 * Collect, resolves the saved selection with Pick, and reads the chosen file. Each failure path
 * leaves the JSON text empty, which adds a folder report and a warning. The two AutoValueList
 * fields get the type names and template labels after each solve, and Write/Read persist both of
 * them before the base component's data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace RalvoNix.Presets
{
    /// <summary>
    /// Pick a hull type, then one hull template: shipped (YS) or your own (My).
    /// Each selector's Value List is built here; leave it off the canvas.
    ///
    /// Shipped: AssetP\hull_types\planing\_default.json (replaced by updates).
    /// Yours:   ProjP\Hull_Points\hull_types\planing\ (never touched by updates).
    /// </summary>
    public class YsHullTemplatesComponent : GH_Component
    {
        /// <summary>
        /// These must equal the registration positions of VType (input 2) and Sel (input 3) in
        /// RegisterInputParams; reordering the inputs without changing these ties each
        /// AutoValueList to the wrong input.
        /// </summary>
        private const int TypeIndex = 2;
        private const int SelIndex = 3;
        /// <summary>
        /// Three places rely on this exact, case-sensitive stem: ListJson sorts _default.json
        /// first, DisplayName keeps its underscore, and Pick uses "YS: _default" as its fallback
        /// label.
        /// </summary>
        private const string DefaultName = "_default";
        private const string ShippedTag = "YS";
        private const string UserTag = "My";

        private readonly AutoValueList _typeList;
        private readonly AutoValueList _selList;
        /// <summary>
        /// The failure report last echoed to the Rhino command line. A repeat of the same report is
        /// not printed again, and a successful solve sets it to "", so the next failure prints once
        /// more.
        /// </summary>
        private string _lastCmd = "";

        public YsHullTemplatesComponent()
            : base("Hull Templates",
                   "HullTpl",
                   "Pick a hull type, then one hull template from the shipped (YS) or your own (My) templates. Outputs the template and its JSON text.",
                   "RalvoNix", "Admin")
        {
            _typeList = new AutoValueList(this, TypeIndex, "Hull type");
            _selList = new AutoValueList(this, SelIndex, "Templates");
        }

        public override Guid ComponentGuid => new Guid("38796142-5199-40d3-889a-e080bbc939d4");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("HullTpl");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("AssetPath", "AssetP",
                "Shipped Hull_Points folder (from YS_VesselTypes). Replaced by updates.",
                GH_ParamAccess.item, "");
            p.AddTextParameter("ProjectP", "ProjP",
                "Project root. Your own templates go in <ProjP>\\Hull_Points\\hull_types\\<type> and are never touched by an update.",
                GH_ParamAccess.item, "");
            p.AddTextParameter("VesselType", "VType",
                "Hull type. A Value List is made here automatically, in hull_types_manifest.json order.",
                GH_ParamAccess.item, "");
            p.AddTextParameter("Select", "Sel",
                "Template. A Value List is made here automatically: YS = shipped, My = yours.",
                GH_ParamAccess.item, "");

            // Four matches the four inputs registered above.
            for (int i = 0; i < 4; i++)
                p[i].Optional = true; // empty => show a message instead of a hard error
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Template", "Tmpl", "The selected template name, with its YS/My prefix.", GH_ParamAccess.item);
            p.AddTextParameter("Path", "Path", "Full path of the selected template file.", GH_ParamAccess.item);
            p.AddTextParameter("JsonPts", "JsnPts", "JSON text of the selected hull-point template only.", GH_ParamAccess.item);
            p.AddTextParameter("Msg", "Msg", "Status / diagnostics.", GH_ParamAccess.item);
            p.AddTextParameter("VesselType", "VType", "The hull type in use.", GH_ParamAccess.item);
            p.AddIntegerParameter("TypeIdx", "TypeIdx", "Index of the hull type in hull_types_manifest.json order (Planing = 0). -1 when there is no type.", GH_ParamAccess.item);
            p.AddTextParameter("Source", "Src", "YS = shipped template, My = your own template.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            string assetP = "";
            string projP = "";
            string vType = "";
            string sel = "";
            da.GetData(0, ref assetP);
            da.GetData(1, ref projP);
            da.GetData(2, ref vType);
            da.GetData(3, ref sel);

            assetP = Clean(assetP);
            projP = Clean(projP);
            // The cleaned type is passed through HullTypeOrder.Key before it is compared with the
            // type list, so the comparison uses that form rather than the raw input.
            vType = HullTypeOrder.Key(Clean(vType));
            sel = Clean(sel);

            string label = "";
            string path = "";
            string text = "";
            int typeIdx = -1;
            string tag = "";
            var logLines = new List<string>();
            List<string> types = new List<string>();
            string typeUsed = "";
            var entries = new List<Entry>();

            // With both paths empty nothing is searched, typeIdx stays -1, and types and entries
            // stay empty, so neither value list is updated in this solve.
            if (assetP.Length == 0 && projP.Length == 0)
            {
                logLines.Add("ERROR: AssetP and ProjP are empty (wire AssetP from YS_VesselTypes).");
            }
            else
            {
                if (projP.Length == 0)
                    logLines.Add("ProjP is empty: shipped templates only, and you cannot keep your own.");

                // Two sources, one order: shipped manifest, else every folder on disk.
                bool usedDisk;
                types = HullTypeOrder.Types(assetP, projP, out usedDisk);
                if (usedDisk)
                    logLines.Add("No hull_types_manifest.json in AssetP: hull types in folder order.");

                if (types.Count == 0)
                {
                    logLines.Add("No hull types found.");
                }
                else
                {
                    // Case-insensitive match of the requested hull type.
                    typeIdx = types.FindIndex(t => string.Equals(t, vType, StringComparison.OrdinalIgnoreCase));
                    // An unknown or empty type falls back to the first type in the list. The
                    // notice is logged only for a non-empty request, so an unwired VType silently
                    // gives index 0.
                    if (typeIdx < 0)
                    {
                        if (vType.Length > 0)
                            logLines.Add($"Hull type '{vType}' not found - using {types[0]}.");
                        typeIdx = 0;
                    }
                    typeUsed = types[typeIdx];

                    entries = Collect(assetP, projP, typeUsed);

                    if (entries.Count == 0)
                    {
                        logLines.Add($"No templates found for {typeUsed}.");
                    }
                    else
                    {
                        // Pick returns a valid index here, because entries is non-empty and its
                        // fallback is at least 0.
                        Entry pick = entries[Pick(entries, sel)];
                        label = pick.Label;
                        path = pick.Path;
                        tag = pick.Tag;
                        try
                        {
                            // On a read error text stays "", so the missing-template block below
                            // still runs. An empty file also reads as "" and takes the same path.
                            text = File.ReadAllText(path);
                            // The status goes first in Msg. "asked for" appears when Pick resolved
                            // the request to a different label, for example Sel "Laid-up"
                            // resolving to "YS: Laid-up".
                            logLines.Insert(0, sel.Length > 0 && sel != label
                                ? $"OK: {typeUsed} / {label} (asked for '{sel}') - {path}"
                                : $"OK: {typeUsed} / {label} - {path}");
                        }
                        catch (Exception ex)
                        {
                            logLines.Insert(0, "ERROR reading " + path + ": " + ex.Message);
                        }

                        // A template in a folder the updater wipes is one update from being lost.
                        int legacy = entries.Count(x => x.Legacy);
                        if (legacy > 0)
                        {
                            logLines.Add(
                                $"{legacy} of your templates are in an old folder. Move them to " +
                                Path.Combine(HullTypeOrder.UserRoot(projP), "hull_types", typeUsed) +
                                " - the install's Saved folder is wiped by updates.");
                        }
                    }
                }
            }

            // Every failure path (no paths, no types, no templates, read error) ends here with
            // text "", so one warning covers all of them.
            if (text.Length == 0)
            {
                logLines.Add("[!!] No hull template was read, so there are no starting hull points.");
                logLines.AddRange(SearchedFolders(assetP, projP, typeUsed));
                logLines.Add("     Fix: Reinstall RalvoNix with the Rhino Package Manager, then restart Rhino. If it stays, send this message to RalvoNix support.");
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "No hull template read - see Msg for the folders searched.");
            }

            // On success cmdLine is "", which resets _lastCmd without printing anything.
            string cmdLine = text.Length == 0 ? string.Join("\n", logLines) : "";
            if (cmdLine != _lastCmd)
            {
                _lastCmd = cmdLine;
                if (cmdLine.Length > 0)
                    Rhino.RhinoApp.WriteLine("RalvoNix hull templates:\n" + cmdLine);
            }

            da.SetData(0, label);
            da.SetData(1, path);
            da.SetData(2, text);
            da.SetData(3, string.Join("\n", logLines));
            da.SetData(4, typeUsed);
            da.SetData(5, typeIdx);
            da.SetData(6, tag);

            // When no types or templates were found, the lists get no new data in this solve.
            if (types.Count > 0)
                _typeList.Update(types, typeUsed);
            // The resolved label is passed as the current choice, so a fallback pick is what the
            // list is given.
            if (entries.Count > 0)
                _selList.Update(entries.Select(x => x.Label).ToList(), label);
        }

        /// <summary>The folders searched, each with its state: missing, empty, or how many .json.</summary>
        private static List<string> SearchedFolders(string assetP, string projP, string type)
        {
            // Reports a folder as "(empty path)", "NOT FOUND", or the number of *.json files in
            // it. Dot-prefixed files are counted here, although ListJson skips them.
            string State(string dir)
            {
                if (string.IsNullOrWhiteSpace(dir)) return "(empty path)";
                if (!Directory.Exists(dir)) return dir + "  - NOT FOUND";
                int n = Directory.GetFiles(dir, "*.json").Length;
                return dir + "  - found, " + n.ToString() + " .json file(s)";
            }

            // Both helpers return "" when the root (or the type) is blank, and State then reports
            // "(empty path)".
            string Types(string root) =>
                string.IsNullOrWhiteSpace(root) ? "" : Path.Combine(root, "hull_types");
            string Type(string root) =>
                string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(type) ? "" : Path.Combine(root, "hull_types", type);

            // The same user root that Collect treats as the current one. Only that folder is
            // listed for the user side.
            string user = HullTypeOrder.UserRoot(projP);
            return new List<string>
            {
                "     Hull type: " + (string.IsNullOrWhiteSpace(type) ? "(none found)" : type),
                "     Shipped (AssetP):  " + State(assetP),
                "       manifest:        " + (string.IsNullOrWhiteSpace(assetP) ? "(empty path)" : Path.Combine(assetP, "hull_types_manifest.json") + (File.Exists(Path.Combine(assetP, "hull_types_manifest.json")) ? "  - found" : "  - NOT FOUND")),
                "       hull types:      " + State(Types(assetP)),
                "       this type:       " + State(Type(assetP)),
                "     Yours (ProjP):     " + State(projP),
                "       this type:       " + State(Type(user)),
            };
        }

        /// <summary>Strips whitespace and a single pair of matching quotes (users paste paths from Explorer).</summary>
        private static string Clean(string value)
        {
            // Example: the input "C:\x" wrapped in double quotes (with any padding) becomes C:\x.
            // Quotes that do not match, or a lone quote character, are left as they are.
            string v = (value ?? "").Trim();
            if (v.Length >= 2 && v[0] == v[v.Length - 1] && (v[0] == '"' || v[0] == '\''))
                v = v.Substring(1, v.Length - 2).Trim();
            return v;
        }

        /// <summary>
        /// The .json files in one folder, _default first, then by name; hidden files are skipped.
        /// </summary>
        private static List<string> ListJson(string dir)
        {
            // A null, empty or missing folder yields an empty list, so callers can pass any root
            // without checking it first.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return new List<string>();
            // Order key: _default.json (exact case) ranks 0 and every other file ranks 1. Ties are
            // broken by the lower-cased file name compared ordinally, so "B.json" sorts between
            // "a.json" and "c.json".
            return Directory.GetFiles(dir, "*.json")
                .Where(f => !Path.GetFileName(f).StartsWith("."))
                .OrderBy(f => Path.GetFileName(f) == DefaultName + ".json" ? 0 : 1)
                .ThenBy(f => Path.GetFileName(f).ToLowerInvariant(), StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Example: "fast_planing.json" becomes "fast planing". _default keeps its underscore so it
        /// still matches Pick's fallback label.
        /// </summary>
        private static string DisplayName(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            return name == DefaultName ? DefaultName : name.Replace('_', ' ');
        }

        /// <summary>Shipped templates, then one user entry per filename: the first folder that has it wins.</summary>
        private static List<Entry> Collect(string assetP, string projP, string type)
        {
            var entries = new List<Entry>();
            // TypeDir may return null, which ListJson treats as an empty folder and the Saved root
            // below checks for explicitly.
            string shipped = HullTypeOrder.TypeDir(assetP, type);

            // Shipped files are not deduplicated against user files, so a user file with the same
            // name as a shipped one appears as both "YS:" and "My:".
            foreach (string file in ListJson(shipped))
                entries.Add(new Entry { Label = ShippedTag + ": " + DisplayName(file), Path = file, Tag = ShippedTag });

            // Yours first; Saved last, it sits inside the install and dies with
            // it on upgrade.
            (string Dir, bool Legacy)[] roots =
            {
                (HullTypeOrder.TypeDir(HullTypeOrder.UserRoot(projP),       type), false), // current
                (HullTypeOrder.TypeDir(HullTypeOrder.LegacyUserRoot(projP), type), true),  // migrate off it
                (shipped == null ? null : Path.Combine(shipped, "Saved"),          true),  // lost on upgrade
            };

            // Deduplication is by file name, case-insensitive, and applies only across the user
            // roots, in the array's order. A name in the current folder hides the same name in the
            // legacy and Saved folders.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (dir, legacy) in roots)
                foreach (string file in ListJson(dir))
                {
                    if (!seen.Add(Path.GetFileName(file))) continue;
                    entries.Add(new Entry { Label = UserTag + ": " + DisplayName(file), Path = file, Tag = UserTag, Legacy = legacy });
                }

            return entries;
        }

        /// <summary>
        /// Match a saved selection. New form "YS: Laid-up" / "My: fast"; legacy bare
        /// "Laid-up" matches by filename.
        /// </summary>
        private static int Pick(List<Entry> entries, string want)
        {
            // Exact, case-sensitive match on the full label including its tag.
            int Find(string label) => entries.FindIndex(e => e.Label == label);

            // The fallback is "YS: _default" if it exists, otherwise the first entry, which is the
            // first shipped file or, without shipped files, the first user file.
            int fallback = Find(ShippedTag + ": " + DefaultName);
            if (fallback < 0) fallback = 0;
            if (want.Length == 0) return fallback;

            int i = Find(want);
            if (i >= 0) return i;

            // A trailing " *" is stripped, so "fast *" becomes "fast". A bare name then tries "My:
            // fast" before "YS: fast", so a user template wins over a shipped one with the same
            // display name.
            string name = want.EndsWith(" *") ? want.Substring(0, want.Length - 2).TrimEnd() : want;
            i = Find(UserTag + ": " + name);
            if (i < 0) i = Find(ShippedTag + ": " + name);
            return i >= 0 ? i : fallback;
        }

        public override bool Write(GH_IWriter writer)
        {
            // Read must restore the two lists in the same order as they are written here, before
            // the base data.
            _typeList.Write(writer);
            _selList.Write(writer);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            _typeList.Read(reader);
            _selList.Read(reader);
            return base.Read(reader);
        }

        /// <summary>
        /// One selectable template: Label is the display text Pick matches against, Path is the
        /// file that is read, and Tag is reported as Source.
        /// </summary>
        private sealed class Entry
        {
            public string Label;
            public string Path;
            public string Tag;        // ShippedTag or UserTag
            public bool Legacy;       // user template in an old folder
        }
    }
}
