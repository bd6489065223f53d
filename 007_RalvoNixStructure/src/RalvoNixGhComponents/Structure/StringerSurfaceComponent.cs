/*
 * Builds stringer geometry and bill-of-materials JSON for a Grasshopper component from a tree of
 * panel strips and a parallel tree of far-side seams. SolveInstance packs every input into a
 * StringerSolveSettings object and passes it to the static Solve, so Solve can also run without a
 * component instance. Solve resolves the section, material and density in one of two ways: once
 * from the typed and JSON inputs, or per branch from zone rows matched by panel name and cached by
 * zone. Each branch's valid Breps and its seams, grouped by panel, go to StringerSurfaceBuilder,
 * and the results are written back under the same paths. Along the way it collects one Jd row per
 * stringer and, at the end, one Js summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model.Params;
using Rhino.Geometry;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Grasshopper component whose geometry and BOM work all lives in the static Solve, so
    /// SolveInstance only gathers inputs and publishes outputs.
    /// </summary>
    public class StringerSurfaceComponent : GH_Component
    {
        /// <summary>
        /// Registers the display name, nickname, description, and the RalvoNix / Structure tab and
        /// panel.
        /// </summary>
        public StringerSurfaceComponent()
          : base("Stringer Surfaces", "StrSrf",
                 "Build T / L / F stringer midplanes on SrfPanel strips, with the notch-cutter envelope and the BOM weight rows. The section and material can come straight from the stiffener and metal libraries as JSON.",
                 "RalvoNix", "Structure")
        { }

        /// <summary>
        /// Grasshopper stores this GUID in saved definitions to find the component again, so
        /// changing it orphans existing copies.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("4E8B1D62-9C57-4A30-BF16-2D7A0E5C9138");

        protected override System.Drawing.Bitmap Icon =>
            RalvoNix.Gh.RalvoNixGhIcon.For("StrSrf");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_ModelObject(), "Surface",   "SF", "Panel strips from SrfPanel SF/ST. Model Objects or plain Breps both work; the first Model Object's Name seeds the BOM Item when Item is blank.", GH_ParamAccess.tree);
            pManager.AddParameter(new Param_ModelObject(), "Edges",     "GE", "Far-side seams from SrfPanel GE, index-aligned with SF. Null slots are expected and must not be compacted - the last panel of each run has no far seam.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Spec",               "Spec", "Stiffener profile code: T_HHHxWWWxTTT, L_HHHxWWWxTTT, F_HHHxTT, or FLAT_BAR_HHHxTT. Leave blank when StfJSN is wired.", GH_ParamAccess.item, "");
            pManager.AddNumberParameter("CSA",              "CSA",  "Cross-section area (mm2). Greater than 0 overrides both the spec-derived area and the library A_mm2; 0 or less derives it.", GH_ParamAccess.item, 0.0);
            pManager.AddBrepParameter("Vessel",             "Ves",  "Optional closed vessel Brep. Used once to audit whether the stringers were built inboard or outboard; skipped when the Brep is open.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Flip",            "Flip", "Reverse the inboard direction (-N becomes +N).", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("FlipFlange",      "FlipL","Reverse which side an L flange turns toward the keel.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Offset",           "Off",  "Panel-edge inset at each end (mm). Negative falls back to 100; 0 is allowed.", GH_ParamAccess.item, 100.0);
            pManager.AddNumberParameter("Density",          "Dens", "Material density (kg/m3). 0 or less leaves Jd/Js Weight and CoG at 0. Leave at 0 when MetJSN is wired.", GH_ParamAccess.item, 0.0);
            pManager.AddTextParameter("Material",           "Mat",  "Material name prefixed onto the BOM Model field, e.g. \"Aluminium 5083-H111\". Leave blank when MetJSN is wired.", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Item",               "Item", "BOM Item name. Blank derives it from the first SF Model Object's Name (trailing digits stripped). The \"_Str\" suffix is always enforced.", GH_ParamAccess.item, "");
            pManager.AddNumberParameter("Tolerance",        "Tol",  "Env inflation all round (mm): widths +2xTol, height +Tol. 0 or less uses 1.0.", GH_ParamAccess.item, 1.0);
            pManager.AddTextParameter("StiffenerJSON",      "StfJSN","One StfJSN row from Python\\ReadStiffLib2.py - the profile the user picked. Supplies the section (hw/tw/bf/tf), the CSA (A_mm2), and the profile name. Spec and CSA override it field by field when they are set.", GH_ParamAccess.item, "");
            pManager.AddTextParameter("MaterialJSON",       "MetJSN","One MetalJSONs row from Python\\ReadMetalLib2.py - the material the user picked. Supplies density_kg_m3 and the material name. Dens and Mat override it.", GH_ParamAccess.item, "");
            pManager.AddTextParameter("ZoneJSON",           "MatJSN","The MatJSONs rows from Python/ReadMaterialAlloc.py - the same list MatWt takes. Each panel finds its own zone from its name, so Deck00 builds the Deck extrusion at the Extrusion grade density, and nothing needs picking. A zone whose material allocates no stringers - every FRP zone - builds nothing there and says so on Msg. Spec, CSA, Dens, Mat, StfJSN and MetJSN all still win over the file.", GH_ParamAccess.list);
            pManager.AddTextParameter("ConfigJSON",         "CfgJSN","The CfgJSONs rows from Python/ReadPanelConfig.py - the same list SrfPanel takes. Each row carries its zone's stringer extrusion from the selected Metal Builder schedule: the section, its CSA, and the extrusion grade and density the weight needs. Each panel finds its own row by name, so one wire builds a Deck run and a Bottom run differently. Spec, CSA, Dens, Mat, StfJSN, MetJSN and MatJSN all still win over it.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("BuildEnv",        "MkEnv", "Build the Env solid notch cutter for TrvStr BH. Defaults true on metal zones. Automatically false for FRP cored (sandwich) zones from MatJSN.", GH_ParamAccess.item, true);

            // Starts at 1, so only Surface (index 0) is required and every later input may be left
            // unwired.
            for (int i = 1; i < pManager.ParamCount; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Web",      "Hs",  "Web midplane, the base edge lofted to He.", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Flange",   "Hf",  "Flange midplane. A null slot for flat bar, so Hs/Hf/He/Env stay index-aligned.", GH_ParamAccess.tree);
            pManager.AddCurveParameter("WebTip",  "He",  "Web-tip curve at height HHH.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Messages", "Msg", "Notes, audit reversals, and per-branch failures.", GH_ParamAccess.list);
            pManager.AddTextParameter("Detail",   "Jd",  "One JSON BOM detail row per stringer (Item/Weight/CoG/Model/Length/Area).", GH_ParamAccess.list);
            pManager.AddTextParameter("Summary",  "Js",  "One JSON row totalling every stringer this call builds. Only totals correctly when SF and GE are wired as whole trees.", GH_ParamAccess.item);
            pManager.AddBrepParameter("Envelope", "Env", "Closed solid notch cutter per stringer. Boolean against frames and bulkheads ONLY - it deliberately starts outboard of the plating, so differencing it from the hull solid punches holes through the shell.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Copies the raw volatile data of SF and GE into fresh IGH_Goo trees, so Model Objects
            // arrive uncast and keep their Name for zone lookup, and null slots keep their
            // positions.
            GH_Structure<IGH_Goo> sfTree = CopyVolatileGoo(Params.Input[0]);
            GH_Structure<IGH_Goo> geTree = CopyVolatileGoo(Params.Input[1]);
            // An empty SF tree marks the call as a probe, which skips the timing status lines
            // before and after Solve.
            bool apiProbe = sfTree == null || sfTree.PathCount == 0;

            var settings = new StringerSolveSettings();
            string spec = "";
            double csa = 0.0;
            Brep vessel = null;
            bool flip = false;
            bool flipL = false;
            bool buildEnv = true;
            double off = 100.0;
            double dens = 0.0;
            double tol = 1.0;
            string mat = "";
            string item = "";
            string stiffenerJson = "";
            string materialJson = "";
            // Input indices follow registration order, 2 (Spec) through 16 (BuildEnv); a failed
            // GetData leaves the local initial value in place.
            DA.GetData(2, ref spec);
            DA.GetData(3, ref csa);
            DA.GetData(4, ref vessel);
            DA.GetData(5, ref flip);
            DA.GetData(6, ref flipL);
            DA.GetData(7, ref off);
            DA.GetData(8, ref dens);
            DA.GetData(9, ref mat);
            DA.GetData(10, ref item);
            DA.GetData(11, ref tol);
            DA.GetData(12, ref stiffenerJson);
            DA.GetData(13, ref materialJson);
            var zoneRows = new List<string>();
            DA.GetDataList(14, zoneRows);
            var panelConfigRows = new List<string>();
            DA.GetDataList(15, panelConfigRows);
            DA.GetData(16, ref buildEnv);

            settings.Spec = spec;
            settings.Csa = csa;
            settings.Vessel = vessel;
            settings.Flip = flip;
            settings.FlipL = flipL;
            settings.Off = off;
            settings.Dens = dens;
            settings.Mat = mat;
            settings.Item = item;
            settings.Tol = tol;
            settings.StiffenerJson = stiffenerJson;
            settings.MaterialJson = materialJson;
            settings.ZoneRows = zoneRows;
            settings.PanelConfigRows = panelConfigRows;
            settings.BuildEnv = buildEnv;

            if (!apiProbe)
                StructureTiming.Say("StrSrf: building stringer envelopes...");

            // All seven outputs, plus the messages and warnings, come back from Solve; the
            // component adds only timing lines and runtime messages.
            Solve(sfTree, geTree, settings,
                out GH_Structure<GH_Brep> hsTree,
                out GH_Structure<GH_Brep> hfTree,
                out GH_Structure<GH_Curve> heTree,
                out GH_Structure<GH_Brep> envTree,
                out List<string> messages, out List<string> jd, out string js, out List<string> warnings);

            if (!apiProbe)
            {
                StructureTiming.Say($"{envTree.DataCount} stringer envelopes generated {StructureTiming.Seconds(stopwatch.ElapsedMilliseconds)}.");
                // The timing summary is appended to the same messages list that feeds Msg.
                StructureTiming.Line(messages, "StrSrf", $"total={stopwatch.ElapsedMilliseconds}ms hs={hsTree.DataCount} env={envTree.DataCount}");
            }

            // Warnings become orange runtime balloons on the component, while messages go to the
            // Msg output.
            foreach (string message in warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);

            // Output indices match the order in RegisterOutputParams: Hs, Hf, He, Msg, Jd, Js,
            // Env.
            DA.SetDataTree(0, hsTree);
            DA.SetDataTree(1, hfTree);
            DA.SetDataTree(2, heTree);
            DA.SetDataList(3, messages);
            DA.SetDataList(4, jd);
            DA.SetData(5, js);
            DA.SetDataTree(6, envTree);
        }

        /// <summary>
        /// Assigns every out parameter before its first early return, so callers always get
        /// non-null trees and lists, and js is at least an empty string.
        /// </summary>
        public static void Solve(GH_Structure<IGH_Goo> sfTree, GH_Structure<IGH_Goo> geTree, StringerSolveSettings settings,
            out GH_Structure<GH_Brep> hsTree, out GH_Structure<GH_Brep> hfTree, out GH_Structure<GH_Curve> heTree,
            out GH_Structure<GH_Brep> envTree, out List<string> messages, out List<string> jdRows, out string js,
            out List<string> warnings)
        {
            hsTree = new GH_Structure<GH_Brep>();
            hfTree = new GH_Structure<GH_Brep>();
            heTree = new GH_Structure<GH_Curve>();
            envTree = new GH_Structure<GH_Brep>();
            messages = new List<string>();
            jdRows = new List<string>();
            warnings = new List<string>();
            js = "";

            // A null settings object is replaced by defaults instead of failing.
            if (settings == null)
                settings = new StringerSolveSettings();

            // MatJSONs rows indexed by zone, for per-panel zone lookup.
            Dictionary<string, MaterialRow> byZone = MaterialRowJson.ParseAll(settings.ZoneRows, messages);
            // CfgJSONs rows indexed by zone.
            Dictionary<string, PanelConfigRow> cfgByZone = PanelConfigJson.ParseAll(settings.PanelConfigRows, messages);

            // Per-panel allocation turns on as soon as either JSON list yields one parsed zone;
            // the single typed resolution is then skipped completely.
            bool usePanelAllocation = byZone.Count > 0 || cfgByZone.Count > 0;

            // Single-spec path (no per-panel rows wired)
            StringerResolvedInputs single = null;
            if (!usePanelAllocation)
            {
                // A null from the resolver ends the whole solve with empty trees; only the
                // resolver's own messages and warnings explain why.
                single = StringerInputResolver.Resolve(settings, messages, warnings);
                if (single == null)
                    return;
            }

            // Resolved inputs are cached by zone name, case-insensitively, plus a "?" key for the
            // typed-Spec fallback, so each zone is resolved once per solve; missedZones keeps the
            // unmatched-name message to one per name.
            var specCache = new Dictionary<string, StringerResolvedInputs>(StringComparer.OrdinalIgnoreCase);
            var missedZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<GH_Path> paths = sfTree != null ? new List<GH_Path>(sfTree.Paths) : new List<GH_Path>();
            // No SF branches means nothing to build: one message and an empty Js.
            if (paths.Count == 0)
            {
                messages.Add("No panel surfaces supplied.");
                return;
            }

            // Tolerance, end offset and envelope inflation are normalised once and shared by every
            // branch.
            double tolerance = StringerSurfaceBuilder.ResolveTolerance();
            double offset = StringerSurfaceBuilder.ResolveOff(settings.Off);
            double envelopeTol = StringerSurfaceBuilder.ResolveEnvTol(settings.Tol);

            Brep qaVessel = settings.Vessel;

            // Summary accumulators: summaryItem is the first Model Object name seen in any branch,
            // and summaryMixed flips when results disagree on section or material.
            var allSurfaces = new List<StringerSurfaces>();
            int totalShortOmitted = 0;
            string summaryItem = null;
            string summaryMat = null;
            StringerSpec summarySpec = null;
            bool summaryMixed = false;

            for (int branchIndex = 0; branchIndex < paths.Count; branchIndex++)
            {
                GH_Path path = paths[branchIndex];

                var face1s = new List<Brep>();
                string rawName = null;
                List<IGH_Goo> branch = sfTree.get_DataList(path);
                // Items that unwrap to no valid Brep are dropped, so face1s can be shorter than
                // the SF branch and its indices need not match SF item indices.
                for (int i = 0; i < branch.Count; i++)
                {
                    string n = TryGetModelObjectName(branch[i]);
                    if (n != null)
                    {
                        if (rawName == null)
                            rawName = n;
                        if (summaryItem == null)
                            summaryItem = StripTrailingIndex(n);
                    }
                    Brep b = UnwrapBrep(branch[i]);
                    if (b != null && b.IsValid)
                        face1s.Add(b);
                }

                // Without panel allocation every branch shares the single resolution from above.
                StringerResolvedInputs branchInputs = single;
                if (usePanelAllocation)
                {
                    branchInputs = ResolveForBranch(settings, byZone, cfgByZone, rawName, path,
                        specCache, missedZones, messages, warnings);
                    // An unresolved branch still gets an empty path in all four geometry trees, so
                    // downstream branch structure stays intact; it adds no Jd rows.
                    if (branchInputs == null)
                    {
                        hsTree.EnsurePath(path);
                        hfTree.EnsurePath(path);
                        heTree.EnsurePath(path);
                        envTree.EnsurePath(path);
                        continue;
                    }
                }

                // The GE branch is matched to this SF branch by path, then by ordinal, and its
                // curves are grouped into one list per kept panel.
                List<List<Curve>> edgesByPanel = GroupEdgesByPanel(geTree, path, branchIndex, face1s.Count);

                var branchMessages = new List<string>();
                List<StringerSurfaces> branchResults = StringerSurfaceBuilder.BuildBranch(
                    face1s, edgesByPanel, branchInputs.Spec, qaVessel, settings.Flip, settings.FlipL,
                    offset, branchInputs.Csa, branchInputs.Dens, envelopeTol, tolerance, branchMessages, out int branchShortOmitted,
                    branchInputs.BuildEnv);

                // Short stringers the builder omitted are summed across branches and reported once
                // after the loop.
                totalShortOmitted += branchShortOmitted;

                // Paths are ensured after building, so a branch that yields no stringers still
                // shows up as an empty branch.
                hsTree.EnsurePath(path);
                hfTree.EnsurePath(path);
                heTree.EnsurePath(path);
                envTree.EnsurePath(path);

                // Item precedence: the typed Item, then this branch's first name without its
                // trailing index (e.g. "Deck03" becomes "Deck"), then the first name seen in any
                // earlier branch, which can still be null.
                string item = !string.IsNullOrWhiteSpace(settings.Item)
                    ? settings.Item
                    : (rawName != null ? StripTrailingIndex(rawName) : summaryItem);

                for (int p = 0; p < branchResults.Count; p++)
                {
                    StringerSurfaces result = branchResults[p];
                    // A null result adds nothing: no tree entries and no Jd row.
                    if (result == null) continue;

                    // Hs and He append only real values, while Hf and Env append null entries when
                    // empty, so flat bar (no flange) and stringers without an envelope keep a slot
                    // in those two trees.
                    if (result.Hs != null)
                        hsTree.Append(new GH_Brep(result.Hs), path);
                    hfTree.Append(result.Hf != null ? new GH_Brep(result.Hf) : null, path);
                    if (result.He != null)
                        heTree.Append(new GH_Curve(result.He), path);
                    envTree.Append(result.Env != null ? new GH_Brep(result.Env) : null, path);

                    allSurfaces.Add(result);
                    jdRows.Add(StringerSurfaceBuilder.BuildJdRowJson(result, item, branchInputs.Mat, branchInputs.Spec));

                    // The first result seeds the summary section and material; a null Mat leaves
                    // summaryMat null, so the next result seeds again.
                    if (summaryMat == null)
                    {
                        summaryMat = branchInputs.Mat;
                        summarySpec = branchInputs.Spec;
                    }
                    else if (!ReferenceEquals(summarySpec, branchInputs.Spec) || summaryMat != branchInputs.Mat)
                    {
                        summaryMixed = true;
                    }
                }

                // Builder messages are prefixed with the branch path, e.g. "{0;2} ...", so
                // failures can be traced to a branch.
                string tag = path.ToString();
                for (int p = 0; p < branchMessages.Count; p++)
                    messages.Add(tag + " " + branchMessages[p]);
            }

            StringerSurfaceBuilder.WriteShortStringersOmitted(totalShortOmitted);

            string summaryItemName = !string.IsNullOrWhiteSpace(settings.Item) ? settings.Item : summaryItem;
            // When results differ in section or material, Js still totals weight across every
            // stringer but blanks its Model field.
            if (summaryMixed)
            {
                messages.Add("Js totals more than one section; its Model field is left blank. Use Jd for the per-stringer sections.");
                summaryMat = "";
                summarySpec = null;
            }

            // The summary is built from every non-null result across all branches, in build order.
            js = StringerSurfaceBuilder.BuildJsSummaryJson(allSurfaces, summaryItemName, summaryMat ?? "", summarySpec, messages);
        }

        /// <summary>
        /// Finds the zone rows whose names match this branch's first Model Object name and turns
        /// them into resolved inputs, reusing the cache.
        /// </summary>
        private static StringerResolvedInputs ResolveForBranch(StringerSolveSettings settings,
            Dictionary<string, MaterialRow> byZone, Dictionary<string, PanelConfigRow> cfgByZone,
            string branchName,
            GH_Path path,
            Dictionary<string, StringerResolvedInputs> cache, HashSet<string> reported, List<string> messages,
            List<string> warnings)
        {
            MaterialRow row = MaterialRowJson.MatchByName(branchName, byZone);
            PanelConfigRow cfg = PanelConfigJson.MatchByName(branchName, cfgByZone);

            // Neither list matches: a typed Spec still builds from the typed and JSON inputs
            // alone, otherwise the branch is skipped.
            if (row == null && cfg == null)
            {
                if (!string.IsNullOrWhiteSpace(settings.Spec))
                {
                    StringerResolvedInputs typed;
                    // The typed fallback is resolved once and stored under "?", even when it is
                    // null, so later unmatched branches reuse that result without resolving again.
                    if (!cache.TryGetValue("?", out typed))
                    {
                        typed = StringerInputResolver.Resolve(settings, messages, warnings);
                        cache["?"] = typed;
                    }
                    return typed;
                }
                // Unnamed branches are keyed by their path string, so each gets its own message
                // once.
                string key = "?" + (branchName != null ? branchName : path.ToString());
                if (reported.Add(key))
                    messages.Add((branchName != null ? branchName : path.ToString())
                        + ": no zone matches this name; no stringers built. Type a Spec to build them anyway.");
                return null;
            }

            // When both rows match, the MatJSN row's zone is the cache key, and both rows go to
            // the resolver.
            string zone = row != null ? row.Zone : cfg.Zone;
            StringerResolvedInputs resolved;
            if (cache.TryGetValue(zone, out resolved))
                return resolved;

            resolved = StringerInputResolver.Resolve(settings, row, cfg, messages, warnings);
            cache[zone] = resolved;
            return resolved;
        }

        // ---- Tree plumbing ------------------------------------------------

        private static GH_Structure<IGH_Goo> CopyVolatileGoo(IGH_Param param)
        {
            // A null parameter or missing volatile data gives an empty tree; items that are not
            // IGH_Goo are appended as null, keeping their positions.
            var tree = new GH_Structure<IGH_Goo>();
            IGH_Structure volatileData = param?.VolatileData;
            if (volatileData == null) return tree;
            foreach (GH_Path path in volatileData.Paths)
            {
                System.Collections.IList branch = volatileData.get_Branch(path);
                if (branch == null) continue;
                for (int i = 0; i < branch.Count; i++)
                    tree.Append(branch[i] as IGH_Goo, path);
            }
            return tree;
        }

        /// <summary>
        /// Finds the GE branch for an SF branch: the exact path first, then the branch at the same
        /// ordinal, then the first branch. For example, SF {0;1} against GE {1;0},{1;1} takes {1;1}
        /// by ordinal. Returns null only for an empty tree.
        /// </summary>
        private static List<IGH_Goo> BranchAt(GH_Structure<IGH_Goo> tree, GH_Path path, int index)
        {
            if (tree == null || tree.PathCount == 0) return null;
            var paths = new List<GH_Path>(tree.Paths);
            for (int i = 0; i < paths.Count; i++)
                if (paths[i] == path) return tree.get_DataList(paths[i]);
            if (index >= 0 && index < paths.Count)
                return tree.get_DataList(paths[index]);
            return tree.get_DataList(paths[0]);
        }

        /// <summary>
        /// Returns panelCount lists, one per kept panel, each holding the seam curves assigned to
        /// it; an empty or missing GE branch leaves every list empty.
        /// </summary>
        private static List<List<Curve>> GroupEdgesByPanel(GH_Structure<IGH_Goo> geTree, GH_Path path, int branchIndex, int panelCount)
        {
            var result = new List<List<Curve>>();
            for (int i = 0; i < panelCount; i++)
                result.Add(new List<Curve>());

            List<IGH_Goo> branch = BranchAt(geTree, path, branchIndex);
            if (branch == null || panelCount == 0)
                return result;

            // A single valid curve whose name ends in a panel index switches the whole branch to
            // name-based placement.
            bool anyName = false;
            for (int i = 0; i < branch.Count; i++)
            {
                if (UnwrapCurve(branch[i]) != null && SurfacePanelNaming.ParseTrailingIndex(TryGetModelObjectName(branch[i])) >= 0)
                {
                    anyName = true;
                    break;
                }
            }

            // The position counter advances on null and invalid items too, so null slots hold
            // their place: [c0, null, c2] puts c2 on panel 2.
            int positional = 0;
            for (int i = 0; i < branch.Count; i++)
            {
                Curve c = UnwrapCurve(branch[i]);
                if (c == null || !c.IsValid)
                { positional++; continue; }

                int slot;
                if (anyName)
                {
                    // In named mode, a curve whose name has no index falls back to its position.
                    int sf = SurfacePanelNaming.ParseTrailingIndex(TryGetModelObjectName(branch[i]));
                    slot = sf >= 0 ? sf : positional;
                }
                else slot = positional;

                // Out-of-range slots are clamped, so with 3 panels an index of 5 lands on panel 2;
                // several curves can share one panel.
                if (slot < 0) slot = 0;
                if (slot >= panelCount) slot = panelCount - 1;

                result[slot].Add(c);
                positional++;
            }
            return result;
        }

        // ---- Geometry unwrap ----------------------------------------------

        private static string TryGetModelObjectName(object o)
        {
            // Reads any public Name property by reflection, so Model Object names are read without
            // depending on their type; blank names, missing properties and any exception all give
            // null.
            if (o == null) return null;
            try
            {
                PropertyInfo p = o.GetType().GetProperty("Name");
                if (p == null) return null;
                object v = p.GetValue(o);
                if (v == null) return null;
                string s = v.ToString();
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// Strips trailing digits, then trailing '_', '-' or spaces: "Deck_03" becomes "Deck". If
        /// nothing would remain, as with "123", the name is returned unchanged.
        /// </summary>
        private static string StripTrailingIndex(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            int end = name.Length;
            while (end > 0 && char.IsDigit(name[end - 1]))
                end--;
            string stem = name.Substring(0, end).TrimEnd('_', '-', ' ');
            return stem.Length > 0 ? stem : name;
        }

        /// <summary>
        /// Tries a raw Brep, a raw Surface, a goo cast to Brep, then a goo cast to Surface,
        /// rejecting invalid results at each step. As a last resort it recurses into
        /// ScriptVariable, unless that returns the same object, which would loop.
        /// </summary>
        private static Brep UnwrapBrep(object o)
        {
            if (o == null) return null;
            if (o is Brep b && b.IsValid) return b;
            if (o is Surface srf && srf.IsValid)
            {
                Brep asBrep = srf.ToBrep();
                if (asBrep != null && asBrep.IsValid) return asBrep;
            }
            if (!(o is IGH_Goo goo)) return null;
            if (goo.CastTo(out Brep cast) && cast != null && cast.IsValid) return cast;
            if (goo.CastTo(out Surface cs) && cs != null && cs.IsValid)
            {
                Brep asBrep = cs.ToBrep();
                if (asBrep != null && asBrep.IsValid) return asBrep;
            }
            object v = goo.ScriptVariable();
            return v != null && !ReferenceEquals(v, o) ? UnwrapBrep(v) : null;
        }

        /// <summary>
        /// Same unwrapping order as UnwrapBrep, without a surface step: a raw curve, a goo cast,
        /// then ScriptVariable recursion guarded against self-reference.
        /// </summary>
        private static Curve UnwrapCurve(object o)
        {
            if (o == null) return null;
            if (o is Curve cv && cv.IsValid) return cv;
            if (!(o is IGH_Goo goo)) return null;
            if (goo.CastTo(out Curve cast) && cast != null && cast.IsValid) return cast;
            object v = goo.ScriptVariable();
            return v != null && !ReferenceEquals(v, o) ? UnwrapCurve(v) : null;
        }
    }
}
