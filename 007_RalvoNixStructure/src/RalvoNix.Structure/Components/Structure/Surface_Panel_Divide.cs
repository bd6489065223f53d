/*
 * Splits Grasshopper Model Object surfaces into named plating panels and stringer curves, and can
 * first cut projected openings and sweep flanges around them. SolveInstance reads the inputs and
 * blanks every output when Run is false. Otherwise it passes the trees to the static Solve, which
 * does all the geometry and returns results, messages and warnings for SolveInstance to publish.
 * Solve walks each SF branch and item in order: the branch picks DT, SP and PL, a CfgJSN row
 * matched by surface name may override them, openings are cut, the whole plating is output, and
 * then the cut plating is divided.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Grasshopper.Rhinoceros.Model.Params;
using Rhino.Geometry;
using RalvoNix.Gh;

namespace RalvoNix.Structure
{
    public class SurfacePanelComponent : GH_Component
    {
        public SurfacePanelComponent() : base("Surface Panel Divide", "SrfPanel",
            "Divide a Model Object surface into plating panels for ISO 12215 scantling work. Panels and stringers are named Model Objects filterable by SelName.",
            "RalvoNix", "Structure") { }

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved documents, so changing it
        /// would detach existing instances from this class.
        /// </summary>
        public override Guid ComponentGuid { get { return new Guid("A7D3E914-2B68-4C5F-8E01-7F94B6D2A35C"); } }
        protected override Bitmap Icon { get { return RalvoNixGhIcon.For("SrfPanel"); } }

        /// <summary>
        /// The registration order fixes the indices SolveInstance reads, 0 for SF through 9 for
        /// Run, so inserting or reordering parameters means updating every GetData call.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_ModelObject(), "Surface", "SF",
                "Model Object panel surface to divide (name becomes ShortName00..nn on output).",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter("DivType", "DT",
                "Division type: 0/EQ equidistant isocurves, 1/TE offset from the top edge, 2/PT contours from PL, 3/BE offset from the bottom edge, 4/NO no division.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Spacing", "SP",
                "Seam spacing in model units (mm). After a successful split, panels whose mid-length across-width is narrower than SP are omitted. Leave unwired to take spacing_mm from CfgJSN; the 1000 mm default is only the no-file fallback.",
                GH_ParamAccess.tree, 1000.0);
            pManager.AddPlaneParameter("Plane", "PL",
                "Datum plane. Distances are measured along its normal; top and bottom edges are decided by it. Leave unwired to take the plane from CfgJSN (parallel_to_CL_plane → World ZX). The World XY default is only the no-file fallback.",
                GH_ParamAccess.tree, Plane.WorldXY);
            pManager.AddCurveParameter("Openings", "Op",
                "Closed planar curves to project and cut out. Cut before the surface is divided, so a seam crossing an opening reaches StrSrf as separate sections and no stringer runs across the hole. With exactly two surfaces on SF, one curve cuts a matching opening in both.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Flange", "Fl",
                "Opening flange depth (mm), metal boats. 0 or less builds no flange.",
                GH_ParamAccess.item, 0.0);
            pManager.AddBrepParameter("Vessel", "Ves",
                "Optional closed vessel Brep, used to audit which way is inboard. Wire the same Brep into StrSrf: the flange and the stringer beside it share this audit, and feeding them differently is what makes them disagree.",
                GH_ParamAccess.item);
            pManager.AddBooleanParameter("Flip", "Flip",
                "Reverse the inboard direction (-N becomes +N). Wire the same value into StrSrf, for the same reason as Ves.",
                GH_ParamAccess.item, false);
            pManager.AddTextParameter("Config", "CfgJSN",
                "Per-zone panelling rows from Python/ReadPanelConfig.py - the selected Metal Builder schedule. Each surface finds its own row by name, so Deck00 takes the Deck spacing and modifier and DT/SP/PL need no wiring. An explicitly wired DT, SP or PL still wins over the file.",
                GH_ParamAccess.list);
            pManager.AddBooleanParameter("Run", "Run",
                "Divide panels when true. Wire the Weights module toggle here. False clears SF, GE and WH and writes PAUSED on Msg — StrSrf and MatWt then idle without orange warnings. Unwired defaults to true.",
                GH_ParamAccess.item, true);

            // This line and the loop below make every input except SF optional. The loop covers
            // indices 1 through ParamCount-2, and this line covers the last one, Run.
            pManager[pManager.ParamCount - 1].Optional = true;
            for (int i = 1; i < pManager.ParamCount - 1; i++)
                pManager[i].Optional = true;
        }

        /// <summary>
        /// The SetDataTree indices 0 to 6, in both the paused path and the normal path of
        /// SolveInstance, follow this output order.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_ModelObject(), "Panels", "SF",
                "Named split panels (ShortName00..nn), sorted by distance from PL.",
                GH_ParamAccess.tree);
            pManager.AddParameter(new Param_ModelObject(), "Edges", "GE",
                "Named far-side stringers (ShortName_Str00..nn), index-aligned with SF: a null slot where a panel has no far seam (the last panel of each run). Do not compact — GE[i] must stay the seam of SF[i].",
                GH_ParamAccess.tree);
            pManager.AddTextParameter("Messages", "Msg",
                "Per-item notes.",
                GH_ParamAccess.list);
            pManager.AddBrepParameter("Cutouts", "Cut",
                "The pieces removed by Op, named <Base>_Op00..nn.",
                GH_ParamAccess.tree);
            pManager.AddCurveParameter("Openings", "Op",
                "The projected loops that actually cut. On a mirrored pair this is the projected loop on the near surface and its mirror on the far one.",
                GH_ParamAccess.tree);
            pManager.AddBrepParameter("Flange", "Fl",
                "Opening flanges, swept inboard on the same side as the stringers. A null slot is a loop whose flange could not be swept.",
                GH_ParamAccess.tree);
            pManager.AddParameter(new Param_ModelObject(), "Whole", "WH",
                "The plating undivided, with the Op openings already cut out, as one named Model Object per input surface. Weigh THIS in MatWt, not SF: SF omits strips narrower than SP, so summing the panels loses that plate. Never weigh WH and SF together - it counts the same plate twice.",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Stopwatch timer = Stopwatch.StartNew();

            // SF is first copied from the parameter's volatile data. If that copy has no paths,
            // the tree is read again through DA as Model Objects.
            GH_Structure<IGH_Goo> sfTree = CopyVolatileGoo(Params.Input[0]);
            if (sfTree.PathCount == 0) sfTree = CopyModelObjectTree(DA, 0);

            GH_Structure<IGH_Goo> dtTree;
            DA.GetDataTree(1, out dtTree);

            GH_Structure<GH_Number> spTree;
            DA.GetDataTree(2, out spTree);
            GH_Structure<GH_Plane> plTree;
            DA.GetDataTree(3, out plTree);
            GH_Structure<GH_Curve> opTree;
            DA.GetDataTree(4, out opTree);

            // An unwired input still carries its default; clear it so the
            // CfgJSN values can apply.
            if (Params.Input[1].SourceCount == 0) dtTree = new GH_Structure<IGH_Goo>();
            if (Params.Input[2].SourceCount == 0) spTree = new GH_Structure<GH_Number>();
            if (Params.Input[3].SourceCount == 0) plTree = new GH_Structure<GH_Plane>();

            // Flange, Ves, Flip and Run use item access, so each supplies one value for the whole
            // solve. If a GetData call gets nothing, the local default set here stays.
            double flange = 0.0;
            Brep vessel = null;
            bool flip = false;
            DA.GetData(5, ref flange);
            DA.GetData(6, ref vessel);
            DA.GetData(7, ref flip);
            List<string> configRows = new List<string>();
            DA.GetDataList(8, configRows);
            bool run = true;
            DA.GetData(9, ref run);

            // When paused, all seven outputs get empty structures and Msg carries only PAUSED, so
            // no result from an earlier run reaches downstream components.
            if (!run) {
                DA.SetDataTree(0, new GH_Structure<ModelObject>());
                DA.SetDataTree(1, new GH_Structure<ModelObject>());
                DA.SetDataList(2, new List<string> { "PAUSED" });
                DA.SetDataTree(3, new GH_Structure<GH_Brep>());
                DA.SetDataTree(4, new GH_Structure<GH_Curve>());
                DA.SetDataTree(5, new GH_Structure<GH_Brep>());
                DA.SetDataTree(6, new GH_Structure<ModelObject>());
                return;
            }

            GH_Structure<ModelObject> panelTree;
            GH_Structure<ModelObject> edgeTree;
            GH_Structure<GH_Brep> cutTree;
            GH_Structure<GH_Curve> loopTree;
            GH_Structure<GH_Brep> flangeTree;
            GH_Structure<ModelObject> wholeTree;
            List<string> messages;
            List<string> warnings;
            List<string> convergeNames;
            bool sawError;
            // Solve is static and never touches the component, so its warnings and convergence
            // errors come back as lists and are raised here as runtime messages.
            Solve(sfTree, dtTree, spTree, plTree, opTree, flange, vessel, flip,
                  configRows, out panelTree, out edgeTree, out cutTree, out loopTree, out flangeTree, out wholeTree,
                  out messages, out warnings, out sawError, out convergeNames);

            StructureTiming.Say(panelTree.DataCount.ToString() + " panel surfaces generated "
                + StructureTiming.Seconds(timer.ElapsedMilliseconds) + ".");

            foreach (string w in warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
            // Each surface that reported converging curves gets one Error line, formatted the same
            // way as its entry in Msg.
            if (convergeNames != null)
                foreach (string c in convergeNames)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, SurfacePanelDivider.FormatConvergeMessage(c));
            else if (sawError)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curves converge to a point");

            DA.SetDataTree(0, panelTree);
            DA.SetDataTree(1, edgeTree);
            DA.SetDataList(2, messages);
            DA.SetDataTree(3, cutTree);
            DA.SetDataTree(4, loopTree);
            DA.SetDataTree(5, flangeTree);
            DA.SetDataTree(6, wholeTree);
        }

        // ---- Pure pipeline -------------------------------------------------------

        public static void Solve(
            GH_Structure<IGH_Goo> sfTree, GH_Structure<IGH_Goo> dtTree, GH_Structure<GH_Number> spTree,
            GH_Structure<GH_Plane> plTree, GH_Structure<GH_Curve> opTree, double flangeMm, Brep vessel, bool flip,
            IList<string> configRows,
            out GH_Structure<ModelObject> panelTree, out GH_Structure<ModelObject> edgeTree,
            out GH_Structure<GH_Brep> cutTree, out GH_Structure<GH_Curve> loopTree,
            out GH_Structure<GH_Brep> flangeTree, out GH_Structure<ModelObject> wholeTree,
            out List<string> messages, out List<string> warnings, out bool sawError,
            out List<string> convergeNames)
        {
            // DT, SP and PL are flattened across all their branches, so the p-th value, not the
            // p-th branch, pairs with the p-th SF branch. Null SP or PL entries fall back to 1000
            // and World XY.
            var dts = Flatten(dtTree);
            var sps = Flatten(spTree).ConvertAll(g => g != null ? g.Value : 1000.0);
            var pls = Flatten(plTree).ConvertAll(g => g != null ? g.Value : Plane.WorldXY);

            // Every out value is created before the empty-input check, so callers receive valid
            // empty trees even on the early return.
            panelTree = new GH_Structure<ModelObject>();
            edgeTree = new GH_Structure<ModelObject>();
            wholeTree = new GH_Structure<ModelObject>();
            cutTree = new GH_Structure<GH_Brep>();
            loopTree = new GH_Structure<GH_Curve>();
            flangeTree = new GH_Structure<GH_Brep>();
            messages = new List<string>();
            warnings = new List<string>();
            sawError = false;
            convergeNames = new List<string>();

            List<GH_Path> paths = sfTree != null ? new List<GH_Path>(sfTree.Paths) : new List<GH_Path>();
            // With no SF branches, every output is already an empty result, and this warning is
            // the only thing reported.
            if (paths.Count == 0) { warnings.Add("No Model Objects supplied."); return; }

            // The same tolerance serves opening projection, opening cutting and division.
            double tol = SurfacePanelDivider.ResolveTolerance();

            // Openings are projected per surface, so they are regrouped to match
            // SF by item path rather than laid onto it by index.
            var rawOpenings = new List<Curve>();
            // Null goo and goo without geometry are dropped before any projection.
            foreach (GH_Curve g in Flatten(opTree))
                if (g != null && g.Value != null) rawOpenings.Add(g.Value);
            Dictionary<string, List<Curve>> openingsByItem =
                ResolveOpenings(sfTree, paths, rawOpenings, tol, messages, warnings);

            // The vessel audit is prepared once, so the flanges of every surface share the same
            // inboard check.
            Brep auditVessel = PanelOpeningCutter.PrepareAudit(vessel, messages);

            // Config rows are keyed by name so each surface can find its own zone. Parse notes go
            // to Msg.
            Dictionary<string,PanelConfigRow> configRowsByName = PanelConfigJson.ParseAll(configRows, messages);

            // These flags are computed after SolveInstance has cleared the unwired inputs. A wired
            // input that delivers no values therefore counts as unwired, and CfgJSN decides that
            // value.
            bool dtWired = dts.Count > 0, spWired = sps.Count > 0, plWired = pls.Count > 0;
            for (int p = 0; p < paths.Count; p++) {
                GH_Path path = paths[p];
                List<IGH_Goo> items = sfTree.get_DataList(path);
                // Pick clamps to the last value. With SP = [800, 1200] and four SF branches,
                // branches 0 and 1 get 800 and 1200, and branches 2 and 3 reuse 1200.
                double srvSp = sps.Count > 0 ? Pick(sps, p) : 1000.0;
                Plane srvPl = pls.Count > 0 ? Pick(pls, p) : Plane.WorldXY;

                var serviceMsgs = new List<string>();
                // DT is parsed once per branch. Its notes go to serviceMsgs and are copied into
                // every item's message list, so each item in the branch repeats them.
                PanelDivision dt = dts.Count > 0
                    ? SurfacePanelDivider.ParseDivision(Unwrap(Pick(dts, p)), serviceMsgs)
                    : PanelDivision.Equidistant;

                for (int i = 0; i < items.Count; i++) {
                    // Each item gets its own output path by appending its index, so item 2 of
                    // branch {0;1} becomes {0;1;2}. All six trees get that path before any skip,
                    // so a skipped item still leaves an empty branch and the output paths stay
                    // aligned.
                    GH_Path pp = path.AppendElement(i);
                    panelTree.EnsurePath(pp);
                    edgeTree.EnsurePath(pp);
                    cutTree.EnsurePath(pp);
                    loopTree.EnsurePath(pp);
                    flangeTree.EnsurePath(pp);
                    wholeTree.EnsurePath(pp);

                    string item;
                    SurfacePanelInput input;
                    bool ok = SurfacePanelModelObject.TryUnwrap(items[i], out input, out item);
                    // An item that fails to unwrap has no BaseName, so its display name is used,
                    // and "Panel" replaces a blank name so that warnings still read sensibly.
                    string baseName = ok && input != null ? input.BaseName : SurfacePanelModelObject.DisplayName(items[i]);
                    if (String.IsNullOrWhiteSpace(baseName)) baseName = "Panel";
                    if (!ok) { warnings.Add("" + baseName + ": SF is not a valid Model Object surface; item skipped."); continue; }

                    var localMsgs = new List<string>(serviceMsgs);
                    // A non-null note from TryUnwrap is raised as a warning, but the item is still
                    // processed.
                    if (item != null) warnings.Add("" + baseName + ": " + item);

                    string name = input.BaseName;
                    int layerIdx = input.LayerIndex;

                    // These per-item copies keep one surface's config row from changing the values
                    // used by the next item in the same branch.
                    double sp = srvSp;
                    Plane pl = srvPl;
                    PanelDivision dtLocal = dt;
                    PanelConfigRow configRow = null;
                    bool haveConfigRow = false;
                    // Matching runs only when CfgJSN parsed at least one row. A row-less file adds
                    // no note, while rows without a match add the fallback note.
                    if (configRowsByName.Count > 0) {
                        configRow = PanelConfigJson.MatchByName(name, configRowsByName);
                        if (configRow == null)
                            localMsgs.Add("no zone in CfgJSN matches this name; using the wired DT/SP/PL.");
                        else {
                            // The wired flags are passed along with the values by ref. The
                            // modifier may rewrite dtLocal, sp and pl from the row, and its notes
                            // land in localMsgs.
                            PanelSpacingModifier.ApplyFromConfig(
                                configRow, input.Surface, Plane.Unset,
                                dtWired, spWired, plWired, ref dtLocal, ref sp, ref pl, localMsgs);
                            haveConfigRow = true;
                        }
                    }
                    // This runs for every item, with or without a row, and is told whether a row
                    // was applied so it can decide whether the deck default still applies.
                    PanelSpacingModifier.ApplyDeckCentrelineDefault(
                        name, dtWired, plWired, haveConfigRow, ref dtLocal, ref pl, localMsgs);

                    Surface plating = input.Surface;
                    List<Curve> opensHere;
                    // The key is built from pp exactly as ResolveOpenings built it from the same
                    // path and item index, so the lookup finds this item's loops.
                    if (openingsByItem.TryGetValue(ItemKey(pp), out opensHere) && opensHere.Count > 0) {
                        OpeningCutResult cut = PanelOpeningCutter.Cut(
                            ToBrep(input.Surface), opensHere, flangeMm, auditVessel, flip, tol, localMsgs);
                        // The first face of the cut plating replaces the input surface. If cutting
                        // returned no faces, the uncut surface is used for the Whole output and
                        // for division.
                        if (cut.Plating != null && cut.Plating.Faces.Count > 0) plating = cut.Plating.Faces[0];
                        for (int c = 0; c < cut.Removed.Count; c++)
                            cutTree.Append(new GH_Brep(cut.Removed[c]), pp);
                        for (int c = 0; c < cut.Loops.Count; c++)
                            loopTree.Append(new GH_Curve(cut.Loops[c]), pp);
                        // A flange that could not be swept is appended as null, so its slot stays
                        // in Fl.
                        for (int c = 0; c < cut.Flanges.Count; c++)
                            flangeTree.Append(cut.Flanges[c] != null ? new GH_Brep(cut.Flanges[c]) : null, pp);
                    }

                    // Output it even when nothing was cut, so every surface also
                    // comes out whole.
                    ModelObject whole = SurfacePanelModelObject.ToPanelModelObject(ToBrep(plating), name, layerIdx);
                    if (whole != null) wholeTree.Append(whole, pp);

                    // The last argument marks the surface as bottom-like when either its name or
                    // its matched config zone says so.
                    PanelResult result = SurfacePanelDivider.Divide(
                        plating, dtLocal, sp, pl, tol, localMsgs,
                        PanelSpacingModifier.IsBottomLikeName(name)
                        || PanelSpacingModifier.IsBottomZone(configRow != null ? configRow.Zone : null));

                    // Panel names use k, the index in result.Panels. A panel whose Model Object
                    // conversion fails is skipped and gets no edge slot, while later panels keep
                    // their k-based names.
                    for (int k = 0; k < result.Panels.Count; k++) {
                        string panelName = SurfacePanelNaming.PanelName(name, k);
                        ModelObject mo = SurfacePanelModelObject.ToPanelModelObject(result.Panels[k], panelName, layerIdx);
                        if (mo == null) continue;
                        panelTree.Append(mo, pp);

                        // Seams[k] holds the seam curves of panel k. A missing index or an empty
                        // list gives that panel a null edge slot.
                        List<Curve> seams = k < result.Seams.Count ? result.Seams[k] : null;
                        if (seams != null && seams.Count > 0) {
                            // Every seam piece of one panel shares a single stringer name, so the
                            // pieces of a seam split by an opening are grouped under that name.
                            string stringerName = SurfacePanelNaming.StringerName(name, k);
                            int emitted = 0;
                            for (int s = 0; s < seams.Count; s++) {
                                Curve seam = seams[s];
                                if (seam == null || !seam.IsValid) continue;
                                ModelObject eo = SurfacePanelModelObject.ToStringerModelObject(seam, stringerName, layerIdx);
                                if (eo == null) continue;
                                edgeTree.Append(eo, pp);
                                emitted++;
                            }
                            // If every seam of this panel was invalid or failed to convert, a null
                            // is appended so the panel still has an edge slot.
                            if (emitted == 0) edgeTree.Append(null, pp);
                        } else {
                            edgeTree.Append(null, pp);
                        }
                    }

                    // Each "Curves converge to a point" note sets the error flag and is replaced
                    // by the formatted per-surface message. Every other note is prefixed with the
                    // surface's base name.
                    foreach (string m in localMsgs)
                        if (m == "Curves converge to a point") {
                            // One line per surface, not per symptom.
                            sawError = true;
                            if (!convergeNames.Contains(baseName)) convergeNames.Add(baseName);
                            messages.Add(SurfacePanelDivider.FormatConvergeMessage(baseName));
                        } else
                            messages.Add("" + baseName + ": " + m);
                    // A surface with no panels still has its Whole output, since that was appended
                    // before division.
                    if (result.Panels.Count == 0)
                        warnings.Add("" + baseName + ": produced no panels.");
                }
            }
        }

        /// <summary>
        /// The string form of a path serves as the dictionary key for openings. A null path maps to
        /// "{}".
        /// </summary>
        static string ItemKey(GH_Path path) { return path != null ? path.ToString() : "{}"; }

        /// <summary>
        /// A BrepFace is duplicated as a single-face Brep so that its trims are kept. Any other
        /// surface is converted whole through ToBrep.
        /// </summary>
        static Brep ToBrep(Surface srf)
        {
            if (srf is BrepFace) return ((BrepFace)srf).DuplicateFace(false);
            return srf != null ? srf.ToBrep() : null;
        }

        // ---- Openings routing ----------------------------------------------------
        // With exactly two surfaces each curve cuts a mirrored pair; otherwise the
        // openings are resolved per surface.
        static Dictionary<string, List<Curve>> ResolveOpenings(
            GH_Structure<IGH_Goo> sfTree, List<GH_Path> sfPaths, List<Curve> rawOpenings,
            double tolerance, List<string> messages, List<string> warnings)
        {
            // With no opening curves the dictionary stays empty, so every lookup in Solve misses
            // and no surface is cut.
            var byItem = new Dictionary<string, List<Curve>>();
            if (rawOpenings.Count == 0) return byItem;

            var names = new List<string>();
            var breps = new List<Brep>();
            var itemPaths = new List<string>();
            // Only items that unwrap are collected, which keeps names, breps and itemPaths
            // parallel. As a result, the pair rule counts valid surfaces, not raw SF items.
            for (int i = 0; i < sfPaths.Count; i++) {
                List<IGH_Goo> items = sfTree.get_DataList(sfPaths[i]);
                for (int k = 0; k < items.Count; k++) {
                    SurfacePanelInput input;
                    string unused;
                    if (!SurfacePanelModelObject.TryUnwrap(items[k], out input, out unused) || input == null)
                        continue;
                    itemPaths.Add(ItemKey(sfPaths[i].AppendElement(k)));
                    breps.Add(ToBrep(input.Surface));
                    names.Add(String.IsNullOrWhiteSpace(input.BaseName) ? "Panel" : input.BaseName);
                }
            }

            // With exactly two valid surfaces, each curve is resolved against both at once, giving
            // one loop list per surface.
            if (breps.Count == 2) {
                List<Curve> first, second;
                // Notes from the pair resolution are gathered here and copied into Msg with the
                // "Openings:" prefix.
                var unused = new List<string>();
                PanelOpeningCutter.ResolvePairLoops(breps[0], breps[1], names[0], names[1],
                    rawOpenings, tolerance, out first, out second, unused);
                byItem[itemPaths[0]] = first;
                byItem[itemPaths[1]] = second;
                foreach (string m in unused) messages.Add("Openings: " + m);
                messages.Add("Openings: two surfaces on SF, so each curve cuts a mirrored pair ("
                            + first.Count + " in " + names[0] + ", " + second.Count + " in " + names[1] + ").");
                return byItem;
            }

            // With one surface or more than two, each valid surface resolves its own list from the
            // full set of curves, and its notes are prefixed with its name.
            for (int i = 0; i < breps.Count; i++) {
                var localMsgs = new List<string>();
                byItem[itemPaths[i]] = PanelOpeningCutter.ResolveSingleLoops(breps[i], rawOpenings, tolerance, localMsgs);
                foreach (string m in localMsgs) messages.Add("" + names[i] + ": " + m);
            }
            return byItem;
        }

        // ---- Tree helpers --------------------------------------------------------

        // Copies the input's volatile data into a fresh structure.
        static GH_Structure<IGH_Goo> CopyVolatileGoo(IGH_Param param)
        {
            var copy = new GH_Structure<IGH_Goo>();
            IGH_Structure volatileData = param != null ? param.VolatileData : null;
            if (volatileData == null) return copy;

            // Branch paths are kept as they are, while null entries and entries that are not goo
            // are dropped.
            foreach (GH_Path path in volatileData.Paths) {
                IList branch = volatileData.get_Branch(path);
                if (branch == null) continue;
                for (int i = 0; i < branch.Count; i++) {
                    IGH_Goo goo = branch[i] as IGH_Goo;
                    if (goo != null) copy.Append(goo, path);
                }
            }
            return copy;
        }

        // Fallback for SF when the volatile-data copy is empty: reads the input
        // as a Model Object tree.
        static GH_Structure<IGH_Goo> CopyModelObjectTree(IGH_DataAccess DA, int index)
        {
            var copy = new GH_Structure<IGH_Goo>();
            GH_Structure<ModelObject> tree;
            // If the tree cannot be read, an empty structure is returned, and Solve then reports
            // that no Model Objects were supplied.
            if (!DA.GetDataTree(index, out tree) || tree == null) return copy;
            foreach (GH_Path path in tree.Paths) {
                List<ModelObject> branch = tree.get_DataList(path);
                if (branch == null) continue;
                for (int i = 0; i < branch.Count; i++)
                    if (branch[i] != null) copy.Append(branch[i], path);
            }
            return copy;
        }

        /// <summary>
        /// Branches are concatenated in path order and null entries are kept, which is why the SP
        /// and PL conversions in Solve handle null items.
        /// </summary>
        static List<T> Flatten<T>(GH_Structure<T> tree) where T : IGH_Goo
        {
            var result = new List<T>();
            if (tree == null) return result;
            foreach (GH_Path p in tree.Paths) result.AddRange(tree.get_DataList(p));
            return result;
        }

        /// <summary>
        /// An index past the end returns the last element, and an empty or null list returns the
        /// default value.
        /// </summary>
        static T Pick<T>(List<T> list, int index) {
            if (list == null || list.Count == 0) return default(T);
            return list[Math.Min(index, list.Count - 1)];
        }

        /// <summary>
        /// Integer, number and text goo are unwrapped to their plain values for ParseDivision. Any
        /// other goo is passed on as its text form.
        /// </summary>
        static object Unwrap(IGH_Goo goo)
        {
            if (goo == null) return null;
            if (goo is GH_Integer) return ((GH_Integer)goo).Value;
            if (goo is GH_Number) return ((GH_Number)goo).Value;
            if (goo is GH_String) return ((GH_String)goo).Value;
            return goo.ToString();
        }
    }
}
