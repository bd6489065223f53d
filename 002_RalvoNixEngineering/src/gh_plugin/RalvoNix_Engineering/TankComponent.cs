/*
 * Grasshopper component that turns tank settings and a closed vessel Brep into tank solids,
 * plating parts, capacities, centres of gravity and weight rows. SolveInstance reads the inputs,
 * syncs the XV dropdowns, and lets TankSettings.Resolve merge the wired pins with the Json rows.
 * For each resolved tank it runs TankBuilder.Build and then TankPlating.Apply on every result,
 * filing all of them on branch {i} of the output trees. A TankReport made fresh on each solve
 * collects problems from every step and feeds Msg. The _printed set lasts between solves, so a
 * command-line line prints only if the previous solve did not have it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RalvoNix.Gh;

namespace RalvoNix.Engineering
{
    /// <summary>
    /// Tank component. Built-in and loose tanks between two transverses: the capacity, half-load
    /// and full-load centres of gravity, the fluid weights for the Loading / HalfLoad / FullLoad
    /// categories, and the plating weights per tank and for the node. Warnings not errors, a report
    /// per run.
    /// </summary>
    public class TankComponent : GH_Component
    {
        /// <summary>
        /// These indices must follow the order of the Add calls in RegisterInputParams, because
        /// Grasshopper numbers params by registration order. Json is the first call and gets 0, Run
        /// is the last and gets 17. Inserting a param means renumbering everything after it.
        /// </summary>
        private const int InJson = 0, InVes = 1, InXv = 2, InName = 3, InStx = 4, InEnx = 5, InOutHt = 6,
            InOutAng = 7, InTopZ = 8, InInY = 9, InBuiltIn = 10, InClear = 11, InFluid = 12, InMat = 13,
            InThk = 14, InTrap = 15, InTrapH = 16, InRun = 17;
        /// <summary>
        /// Output indices follow the registration order in RegisterOutputParams in the same way,
        /// from Tank at 0 to Messages at 15.
        /// </summary>
        private const int OutTank = 0, OutTop = 1, OutSides = 2, OutEnds = 3, OutBase = 4, OutTraps = 5,
            OutEdge = 6, OutVol = 7, OutCgFull = 8, OutCgHalf = 9, OutHl = 10, OutFl = 11, OutJd = 12,
            OutJs = 13, OutDots = 14, OutMsg = 15;

        // Problems and FYIs already printed to the command line, so each prints once instead of on
        // every re-solve. Emptied when the node is PAUSED, so un-pausing prints them again.
        private HashSet<string> _printed = new HashSet<string>();

        /// <summary>Tank. Grasshopper-only component.</summary>
        public TankComponent()
            : base(
                "Tank",
                "Tank",
                "Built-in and loose tanks between two transverses: capacity, fluid weights, plating weights and access traps.",
                "RalvoNix",
                "Engineering")
        {
        }

        /// <summary>RalvoNix tool ID, do not change.</summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("ABFB3E29-92C7-4E7D-A946-0AB0A33A9CF7"); }
        }

        /// <summary>Tank icon.</summary>
        protected override Bitmap Icon
        {
            get { return RalvoNixGhIcon.For("Tank"); }
        }

        /// <summary>Primary slot in the tab.</summary>
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        /// <summary>
        /// One input per slider nickname. Wiring a pin overrides the Json pack.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // List access, so every Json row wired in is handed to TankSettings.ReadJson as one
            // list.
            p.AddTextParameter("Json", "Json",
                "JsonPack row(s) holding the tank settings, keyed by the slider nicknames (Outer ht, Top of "
                + "Tank, Inner dist, Built-in tank?, Other side?, Both sides?, Clearance from hull, Panel "
                + "Material, Panel T ...). A connected pin wins over its key.",
                GH_ParamAccess.list);
            // List access, but only the first non-null valid Brep is used in SolveInstance.
            p.AddBrepParameter("Vessel", "Ves",
                "Closed vessel Brep - the same one TrvStr and SrfPanel use. The hull closes the tank.",
                GH_ParamAccess.list);
            // Generic rather than Curve, so that TankBuilder.ReadXvList can accept whatever goo is
            // wired and report what it cannot read.
            p.AddGenericParameter("XV", "XV",
                "Transverse (XV) curves, e.g. the G-XV layer curves. Sorted fore to aft; Stx and Enx get a "
                + "dropdown of them. Flattened: a tree of lines (BHD / frame / floor) is one list.",
                GH_ParamAccess.list);
            // This index exists here because XV is the third param added. Flatten merges a tree of
            // XV curves into one list before SolveInstance reads it.
            Params.Input[InXv].DataMapping = GH_DataMapping.Flatten;
            p.AddGenericParameter("Name", "Name", "Tank name(s). Default Tank1, Tank2...",
                GH_ParamAccess.list);
            p.AddGenericParameter("Start", "Stx",
                "Start XV: its index in the XV list (the dropdown gives it), or a transverse line. Several = one "
                + "tank per Stx/Enx pair.",
                GH_ParamAccess.list);
            p.AddGenericParameter("End", "Enx",
                "End XV: its index in the XV list (the dropdown gives it), or a transverse line.",
                GH_ParamAccess.list);
            // Values are in mm. SolveInstance passes the model-to-mm scale to the builder rather
            // than converting here.
            p.AddGenericParameter("OuterHt", "OutHt",
                "Side height, mm measured DOWN from Top Z. The side plate starts where the hull crosses "
                + "Z = TopZ - OutHt.",
                GH_ParamAccess.list);
            p.AddGenericParameter("OuterAng", "OutAng",
                "Outer angle, degrees from vertical. + leans the side plate top toward the centreline. "
                + "Default 0.",
                GH_ParamAccess.list);
            p.AddGenericParameter("TopZ", "TopZ", "Tank top height, mm global Z (0 = DWL).",
                GH_ParamAccess.list);
            p.AddGenericParameter("InnerY", "InY",
                "Inner face distance from the centreline, cm (not mm). Above 0 = wing tank (side set by "
                + "Other side? / Both sides? on BuiltIn). 0 = one centre tank spanning the vessel.",
                GH_ParamAccess.list);
            // One flat list read three at a time by Every: index 0 of each triple is Built-in, 1
            // is Other side and 2 is Both sides.
            p.AddBooleanParameter("BuiltIn", "BuiltIn",
                "Three toggles per tank in order BI-OS-BS: Built-in? (true = hull is the tank bottom; false = "
                + "loose, base offset by Clear), Other side? (port instead of starboard), Both sides? "
                + "(mirrored S + P pair). The side toggles are ignored when InY = 0.",
                GH_ParamAccess.list);
            p.AddGenericParameter("Clear", "Clear",
                "Loose tanks only: gap between the tank base and the hull, mm. Default 0.",
                GH_ParamAccess.list);
            p.AddGenericParameter("Fluid", "Fluid",
                "Tank contents - pick from the dropdown (filled from AssetLibrary/tank_fluids.json, which also "
                + "sets the density). 'From Json' uses the Json key. Default Diesel.",
                GH_ParamAccess.list);
            p.AddGenericParameter("Material", "Mat",
                "Plate material - pick from the dropdown (Alloy, Steel, FRP from AssetLibrary/tank_materials.json, "
                + "which sets the density). 'From Json' uses the Json key (e.g. Panel Material).",
                GH_ParamAccess.list);
            p.AddGenericParameter("Thick", "Thk",
                "Plate thickness, mm, for the tank plating, flanges and lids. Default = the material's default "
                + "thickness.",
                GH_ParamAccess.list);
            // Tree access, unlike the others, so the branch count can decide whether traps are
            // shared by all tanks or matched per Json row.
            p.AddGenericParameter("Traps", "Trap",
                "Closed curves for access traps. Each is projected down onto the tank top it lies inside; the "
                + "opening is cut out and an L flange and a lid are added. One branch = any tank. Several "
                + "branches = one per Json item in wiring order (branch 0 = the first tank card), so each "
                + "card's traps go on its tank only.",
                GH_ParamAccess.tree);
            p.AddGenericParameter("TrapH", "TrapH",
                "Trap flange height, mm. The outward lip is the same width. Default 40.",
                GH_ParamAccess.list);
            // Item access with default true, so an unwired Run leaves the component running.
            p.AddBooleanParameter("Run", "Run", "False = PAUSED, nothing is built.",
                GH_ParamAccess.item, true);

            // Every input is optional.
            for (int i = 0; i < p.ParamCount; i++)
                p.Param(i).Optional = true;
        }

        /// <summary>
        /// Tank: solid per tank plus the plating as per-tank parts, the half/full load rows and the
        /// JSON row outputs.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // The Tank, Top, Sides, Base and Traps outputs are generic, so they can carry whatever
            // TankBuilder.ToModelObject and TankPlating.ToPart return. In every tree, branch {i}
            // holds the results of resolved tank i.
            p.AddGenericParameter("Tank", "Tank",
                "Closed tank solid for viewing, named <Name>, layer S-tank, isocurves off, trap upstands "
                + "added. User text: Vol <L>, Fluid, Full <kg>, Plating <kg>, Material.",
                GH_ParamAccess.tree);
            p.AddGenericParameter("Top", "Top",
                "Tank top AND side plates as ONE polysurface '<Name> Top': each side a single smooth surface "
                + "through the hull points, top flat with the trap openings cut out. User text: "
                + "Weight <kg>, Area <m2>, Thick <mm>, Material.",
                GH_ParamAccess.tree);
            p.AddGenericParameter("Sides", "Sides",
                "The side plates (and the inner face on a wing tank) on their own - geometry only, "
                + "already weighed inside Top.",
                GH_ParamAccess.tree);
            p.AddBrepParameter("Ends", "Ends",
                "End plates at Stx and Enx - geometry only, not weighed (they are the frames / bulkheads).",
                GH_ParamAccess.tree);
            p.AddGenericParameter("Base", "Base",
                "Loose tanks only: the base, following the hull at the Clear gap. Empty for built-in tanks. "
                + "User text as Top.",
                GH_ParamAccess.tree);
            p.AddGenericParameter("Traps", "Traps",
                "Access trap upstands, lips and lids. User text as Top.",
                GH_ParamAccess.tree);
            p.AddCurveParameter("Edge", "Edge",
                "Curve(s) along the hull where the side plates meet it.",
                GH_ParamAccess.tree);
            p.AddNumberParameter("VolL", "VolL",
                "Tank capacity, litres. Moulded: plate thickness is not deducted.",
                GH_ParamAccess.tree);
            p.AddPointParameter("CgFull", "CgFull", "Centre of gravity of the fluid, tank full.",
                GH_ParamAccess.tree);
            p.AddPointParameter("CgHalf", "CgHalf",
                "Centre of gravity of the fluid, tank half full (level found by bisection).",
                GH_ParamAccess.tree);
            p.AddTextParameter("HalfLoadJSON", "HlJsn",
                "Half load rows for the tank CONTENTS: '<Name> (H)' = the lower half of the fluid at its "
                + "centre of volume (Cat1 Loading / Cat2 HalfLoad / Cat3 = the fluid, so the weights "
                + "summary lists it by fluid). Wire to a YS_Wt_AddItem with its own Mod; the rows carry "
                + "their category, so leave its CatLin empty.",
                GH_ParamAccess.tree);
            p.AddTextParameter("FullLoadJSON", "FlJsn",
                "Full load rows for the tank CONTENTS: '<Name> (F)' = the upper half of the fluid at its "
                + "centre of volume (Cat1 Loading / Cat2 FullLoad / Cat3 = the fluid). Conditions add up, "
                + "so full load = (H) + (F) = the full tank.",
                GH_ParamAccess.tree);
            p.AddTextParameter("Detail", "Jd",
                "One plating weight row per tank (Weight kg, CoG mm, Area m2) for the weights ledger. Ends "
                + "not included.",
                GH_ParamAccess.tree);
            // Item access: JsRow condenses the plating of every tank on the node into one row.
            p.AddTextParameter("Summary", "Js", "One row totalling the plating of every tank on this node.",
                GH_ParamAccess.item);
            p.AddGenericParameter("AnnoDots", "AD O",
                "Annotation dots per tank: '<Name> <half of the usable 90 % volume> Lt' at the centre of "
                + "volume of the lower half (layer H-cond-02) and of the upper half (layer H-cond-03).",
                GH_ParamAccess.tree);
            p.AddTextParameter("Messages", "Msg",
                "Report: == Tank: N problems ==, then [OK] / [!!] / Fix: lines. Problems also go to the "
                + "command line.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Sets the XV input to Flatten again when the component is placed in a document.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            // The base call must run first so the component is registered with the document before
            // its params are touched.
            base.AddedToDocument(document);
            // The count guard keeps the index from throwing if the input list is shorter than
            // expected. Re-applying Flatten keeps the XV tree reading as one list.
            if (Params.Input.Count > InXv)
                Params.Input[InXv].DataMapping = GH_DataMapping.Flatten;
        }

        /// <summary>
        /// Builds the tanks between two transverses inside the closed vessel and outputs their
        /// capacity, fluid load rows, centres of gravity, plating parts and weights, annotation dots
        /// and a report.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // A new report on each solve, so problems and counts never carry over from the
            // previous run.
            var rep = new TankReport("Tank", "261001.3");
            // The fluid and plate libraries load before the Run check, so any problems they report
            // are recorded even on a paused solve. The early return, however, emits only PAUSED.
            FluidLib.Load(rep);
            PlateLib.Load(rep);

            bool run = true;
            DA.GetData(InRun, ref run);
            // When paused, only PAUSED is written and every other output stays empty.
            if (!run)
            {
                _printed.Clear(); // un-pausing prints the problems again
                DA.SetDataList(OutMsg, new List<string> { "PAUSED" });
                return;
            }

            // Without an active document the tolerance falls back to 0.01 and the scale to 1.0,
            // which treats model units as mm.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            double tol = doc != null ? doc.ModelAbsoluteTolerance : 0.01;
            // The factor that converts model units to mm. For example, a model in metres gives
            // 1000, so a 2.5 m length becomes 2500 mm.
            double mm = doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters) : 1.0;

            // ---- inputs ----------------------------------------------------------
            var vesIn = new List<Brep>();
            DA.GetDataList(InVes, vesIn);
            // Null and invalid Breps are skipped. When several valid Breps are wired, only the
            // first one is used.
            Brep ves = vesIn.FirstOrDefault(b => b != null && b.IsValid);

            // The XV list is read before the dropdowns because its names fill the Stx and Enx
            // combo lists.
            var xv = TankBuilder.ReadXvList(Goo(DA, InXv), mm, rep);

            // XV dropdowns (filled from the wired XV curves): sync FIRST, then read the
            // comboboxes as Start/End-by-name index hints for the builder.
            Dropdowns.Sync(this, rep, xv.Select(x => x.Name).ToList());
            Dropdowns.SyncCardLists(this, rep, xv);
            // Read after both sync calls, so the hints match the XV names of this solve rather
            // than the previous one.
            Dictionary<string, string> hints = Dropdowns.EndNameHints(this);

            var colsIn = new List<string>();
            DA.GetDataList(InJson, colsIn);
            // The strings are cast to object so ReadJson takes the same loosely typed list as the
            // other readers.
            var json = TankSettings.ReadJson(colsIn.Cast<object>().ToList(), rep);
            var builtIn = new List<bool>();
            DA.GetDataList(InBuiltIn, builtIn);
            // Keys are lowercase setting names that Resolve matches against the Json keys, with a
            // wired value winning over its key. The three BuiltIn entries split one boolean list
            // into per-tank triples, so true,false,true,false,true,false gives builtin
            // [true,false], otherside [false,true] and bothsides [true,false].
            var wired = new Dictionary<string, List<object>>
            {
                { "name", Goo(DA, InName) },
                { "stx", Goo(DA, InStx) },
                { "enx", Goo(DA, InEnx) },
                { "outht", Goo(DA, InOutHt) },
                { "outang", Goo(DA, InOutAng) },
                { "topz", Goo(DA, InTopZ) },
                { "iny", Goo(DA, InInY) },
                { "builtin", Every(builtIn, 0) },
                { "otherside", Every(builtIn, 1) },
                { "bothsides", Every(builtIn, 2) },
                { "clear", Goo(DA, InClear) },
                { "fluid", Goo(DA, InFluid) },
                { "traph", Goo(DA, InTrapH) },
                { "mat", Goo(DA, InMat) },
                { "thk", Goo(DA, InThk) },
            };
            // Each TankSettings produced here becomes output branch {i}. Its RowIndex links it
            // back to the Json row it came from, which the trap matching below uses.
            List<TankSettings> tanks = TankSettings.Resolve(wired, json, rep);

            // Traps: a single branch applies to any tank; several branches give one entry per
            // branch, matched to the tanks by their row index.
            GH_Structure<IGH_Goo> trapTree;
            DA.GetDataTree(InTrap, out trapTree);
            var trapTrees = new List<List<Curve>>();
            // A null tree leaves trapTrees empty. Items that ToCurve cannot turn into a curve are
            // dropped, so a branch can end up empty.
            if (trapTree != null)
                foreach (List<IGH_Goo> branch in trapTree.Branches)
                    trapTrees.Add(branch.Cast<object>().Select(TankBuilder.ToCurve)
                        .Where(c => c != null).ToList());
            // With zero branches or one, every curve goes into flatTraps and is offered to every
            // tank. With two or more, flatTraps stays empty and each tank gets only its own
            // branch.
            bool perRow = trapTrees.Count > 1;
            List<Curve> flatTraps = perRow ? new List<Curve>()
                : trapTrees.SelectMany(b => b).ToList();

            // These trees are filled per tank under path {i} and all written out at the end, even
            // when nothing was built, so every output is always set.
            var tTank = new DataTree<object>();
            var tTop = new DataTree<object>();
            var tSides = new DataTree<object>();
            var tEnds = new DataTree<Brep>();
            var tBase = new DataTree<object>();
            var tTraps = new DataTree<object>();
            var tEdge = new DataTree<Curve>();
            var tVol = new DataTree<double>();
            var tCgFull = new DataTree<Point3d>();
            var tCgHalf = new DataTree<Point3d>();
            var tHl = new DataTree<string>();
            var tFl = new DataTree<string>();
            var tJd = new DataTree<string>();
            var tDots = new DataTree<object>();
            List<TankPlating.Result> platings = new List<TankPlating.Result>();

            // Failing here does not return early. The tank loop below is skipped, but the report
            // and the empty trees are still output.
            if (ves == null)
                rep.Fail("No vessel Brep on Ves.", "Wire the closed vessel Brep that TrvStr and SrfPanel use.");
            else if (!ves.IsSolid)
                rep.Fail("The vessel Brep is not closed; the tank cannot be clipped to it.",
                    "Wire the joined, closed vessel (HullFair / HullDisp pin 0, or BdTrim YSv_Multihull).");
            // Checked separately from the vessel, so a run with no vessel and no tanks reports
            // both problems.
            if (tanks.Count == 0)
                rep.Fail("No tanks: no tank card has Create? on with a start and end line, and nothing is on Stx / Enx.",
                    "Turn Create? on for a tank card, or wire Stx and Enx.");

            if (ves != null && ves.IsSolid)
                for (int i = 0; i < tanks.Count; i++)
                {
                    GH_Path path = new GH_Path(i);
                    // In per-row mode, a tank whose RowIndex falls outside the branch list gets no
                    // traps rather than throwing. For example, two branches and RowIndex 3 gives
                    // an empty list.
                    List<Curve> traps = perRow
                        ? (tanks[i].RowIndex >= 0 && tanks[i].RowIndex < trapTrees.Count
                            ? trapTrees[tanks[i].RowIndex] : new List<Curve>())
                        : flatTraps;
                    // Build can yield several results for one settings entry, and all of them
                    // share branch {i}. The hints map lets Start and End resolve by XV name.
                    foreach (TankResult r in TankBuilder.Build(tanks[i], xv, ves, mm, tol, rep, hints))
                    {
                        // Plating is worked out per built result with this tank's trap curves, so
                        // the cut-outs, flanges and lids belong to that result only.
                        TankPlating.Result pl = TankPlating.Apply(r, traps, mm, tol, rep);

                        // Top parts go to the Top output, the side plates to the Sides output.
                        foreach (TankPlating.Part part in pl.Top)
                            tSides.Add(TankPlating.ToPart(doc, part, pl, rep), path);

                        // When joined, the sides are already in the Top polysurface and its
                        // weight. They are therefore added as unweighed geometry named '<Name>
                        // Side 1', '<Name> Side 2' and so on, in SideGeo order.
                        if (pl.TopAndSidesJoined)
                            // Joined: the sides are already weighed inside Top, so each goes out
                            // as plain geometry.
                            for (int i2 = 0; i2 < pl.SideGeo.Count; i2++)
                                tTop.Add(TankBuilder.ToModelObject(doc, pl.SideGeo[i2],
                                    r.Name + " Side " + (i2 + 1), rep, true, null), path);
                        else
                            foreach (TankPlating.Part part in pl.Sides)
                                tTop.Add(TankPlating.ToPart(doc, part, pl, rep), path);

                        // Base comes back empty for built-in tanks, so the branch simply gets no
                        // items.
                        foreach (TankPlating.Part part in pl.Base)
                            tBase.Add(TankPlating.ToPart(doc, part, pl, rep), path);

                        foreach (TankPlating.Part part in pl.Traps)
                            tTraps.Add(TankPlating.ToPart(doc, part, pl, rep), path);

                        // Ends are plain Breps and get no user text or weight, matching the Ends
                        // output description.
                        tEnds.AddRange(r.Ends, path);

                        // The tank itself, named <Name>, with its user text for the weight summaries.
                        var userText = new Dictionary<string, string>
                        {
                            { "Vol <L>", r.VolumeLitres.ToString("0.0", CultureInfo.InvariantCulture) },
                            { "Fluid", r.Settings.Fluid ?? "" },
                            { "Full <kg>", r.KgFull.ToString("0.0", CultureInfo.InvariantCulture) },
                            { "Plating <kg>", pl.Total.Kg.ToString("0.00", CultureInfo.InvariantCulture) },
                            { "Material", pl.Material ?? "" },
                        };
                        // Falls back to the builder's joined solid when plating produced no view
                        // solid.
                        tTank.Add(TankBuilder.ToModelObject(doc, pl.ViewSolid ?? r.SolidJoined, r.Name,
                            rep, true, userText), path);

                        // One plating row per result. The same result is also kept in platings so
                        // the node total can be built after the loop.
                        tJd.Add(pl.JdRow, path);
                        platings.Add(pl);

                        tEdge.AddRange(r.Edges, path);
                        tVol.Add(r.VolumeLitres, path);
                        tCgFull.Add(r.CgFull, path);
                        tCgHalf.Add(r.CgHalf, path);
                        tHl.Add(r.RowHalfLoad, path);
                        tFl.Add(r.RowFullLoad, path);

                        // Annotation dots, one pair per tank: half of the 90 % usable volume, at the
                        // centre of volume of the lower and of the upper half.
                        double usableL = r.VolumeLitres * 0.9;
                        string label = r.Name + " " + Math.Round(usableL / 2.0).ToString("0",
                            CultureInfo.InvariantCulture) + " Lt";
                        rep.Say(r.Name + " " + Math.Round(usableL).ToString("0", CultureInfo.InvariantCulture)
                            + " lt created successfully");
                        // Both dots carry the same label, half of the usable volume. They differ
                        // only in position and layer: CgHalf for the lower half and CgUpper for
                        // the upper half.
                        tDots.Add(TankBuilder.ToDot(doc, label, r.CgHalf,
                            r.Name + " lower half", "H-cond-02", rep), path);
                        tDots.Add(TankBuilder.ToDot(doc, label, r.CgUpper,
                            r.Name + " upper half", "H-cond-03", rep), path);
                    }
                }

            DA.SetDataTree(OutTank, tTank);
            // tSides holds the Top parts collected from pl.Top, and tTop holds the side plates.
            // Pairing them crosswise sends each tree to the output its contents belong to.
            DA.SetDataTree(OutTop, tSides);
            DA.SetDataTree(OutSides, tTop);
            DA.SetDataTree(OutEnds, tEnds);
            DA.SetDataTree(OutBase, tBase);
            DA.SetDataTree(OutTraps, tTraps);
            DA.SetDataTree(OutEdge, tEdge);
            DA.SetDataTree(OutVol, tVol);
            DA.SetDataTree(OutCgFull, tCgFull);
            DA.SetDataTree(OutCgHalf, tCgHalf);
            DA.SetDataTree(OutHl, tHl);
            DA.SetDataTree(OutFl, tFl);
            DA.SetDataTree(OutJd, tJd);
            // A single item built from every plating on the node, and still set when the list is
            // empty.
            DA.SetData(OutJs, TankPlating.JsRow(platings, mm));
            DA.SetDataTree(OutDots, tDots);
            // The report text goes to Msg in full on every solve, unlike the command line below.
            DA.SetDataList(OutMsg, rep.Emit());

            // Problems (and FYIs) also go to the command line - but only the ones not printed on
            // the previous run, so re-solving does not print the same warnings over and over.
            // Pausing clears this, so un-pausing prints them again.
            var newPrinted = new HashSet<string>(rep.CommandLine);
            foreach (string line in rep.CommandLine)
                if (!_printed.Contains(line))
                    RhinoApp.WriteLine(line);
            _printed = newPrinted;

            // Only problems raise the warning balloon. The number matches the report's problem
            // count.
            if (rep.Problems > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    rep.Problems + " problem(s) - see Msg (also on the command line).");
        }

        /// <summary>
        /// Every wired item for one param as objects, else an empty list.
        /// </summary>
        private static List<object> Goo(IGH_DataAccess DA, int index)
        {
            // GetDataList leaves the list empty when the pin is unwired, so callers get an empty
            // list and never null.
            var list = new List<IGH_Goo>();
            DA.GetDataList(index, list);
            // Goo wrappers are passed on unchanged as object, so each reader decides how to unwrap
            // them.
            return list.Cast<object>().ToList();
        }

        /// <summary>
        /// Every third flag starting at k (0 = built-in, 1 = other side, 2 = both sides), so the three
        /// toggles of one tank read as one triple; empty when nothing is wired.
        /// </summary>
        private static List<object> Every(List<bool> flags, int k)
        {
            var result = new List<object>();
            // The null check returns an empty list, and Resolve then sees that flag as unwired.
            if (flags == null)
                return result;
            // Worked example: with four flags, k=0 takes indices 0 and 3, k=1 takes index 1 and
            // k=2 takes index 2. An incomplete last triple gives shorter lists for the later
            // flags.
            for (int i = k; i < flags.Count; i += 3)
                result.Add(flags[i]);
            return result;
        }
    }

    /// <summary>Assembly info, RalvoNix tab + category.</summary>
    public class RalvoNixEngineeringInfo : GH_AssemblyInfo
    {
        /// <summary>Plugin name.</summary>
        public override string Name { get { return "RalvoNix.Engineering"; } }

        /// <summary>Tank icon.</summary>
        public override Bitmap Icon { get { return RalvoNixGhIcon.For("Tank"); } }

        /// <summary>Short description.</summary>
        public override string Description
        {
            get { return "Engineering systems: built-in and loose tanks with capacity, fluid and plating weights."; }
        }

        /// <summary>Stable RalvoNix product ID.</summary>
        public override Guid Id
        {
            // Grasshopper identifies the plugin assembly by this Id, so it has to stay fixed.
            get { return new Guid("E259C2A9-BDCE-4E39-A249-9C565BF029B7"); }
        }

        /// <summary>Author name.</summary>
        public override string AuthorName { get { return "RalvoNix"; } }

        /// <summary>Author contact.</summary>
        public override string AuthorContact { get { return ""; } }

        /// <summary>Assembly version.</summary>
        public override string Version { get { return "1.0.0"; } }
    }
}
