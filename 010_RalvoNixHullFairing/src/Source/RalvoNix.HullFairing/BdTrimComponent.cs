/*
 * Wraps the bridgedeck trim as a Grasshopper component: it reads demihull panels, named rails and
 * optional JSON lines, hands them to HullBdTrimBuilder.Build with the document tolerance, and
 * publishes the result as Model Objects and curves. SolveInstance gathers inputs, builds, writes
 * the milestone report, raises face-count warnings, resolves one vessel name and then fills
 * outputs strictly by index. The PanelPins table drives both output registration and the per-kind
 * output loop, so pin indices depend on registration order. A null or invalid Brep becomes no
 * Model Object rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Grasshopper.Rhinoceros.Model.Params;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using RalvoNix.Gh;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Bridgedeck trim on fair demihulls.
    /// Deck, trimmed topside, stem, BD underside - and on a split hull, the wetdeck's
    /// fore face, the BDtran transom, and the whole boat as one Model Object.
    /// </summary>
    public class BdTrimComponent : GH_Component
    {
        /// <summary>
        /// Used both as the multihull output's name and nickname and as the name given to the
        /// joined Model Object.
        /// </summary>
        private const string MultihullName = "RalleTia_Multihull";
        /// <summary>
        /// Equals the number of fixed outputs registered before the PanelPins loop: Deck through
        /// RalleTia_Multihull, indices 0 to 10. Adding a fixed output ahead of the loop without
        /// raising this shifts every panel pin by one.
        /// </summary>
        private const int FirstPanelPin = 11;

        // Panel kinds in their exact BD_trim OUT_ order. Every pin lists its panels for the
        // whole boat. AllPanels holds every panel there is: Deck, wetdeck, tunnel panels,
        // port hull, starboard hull.
        private static readonly PanelPin[] PanelPins =
        {
            new PanelPin("Transom",           "Transom",  "Transom",      "Hull transoms trimmed to the deck: Transom_P, Transom_S. Empty if the trim failed."),
            new PanelPin("TopsideInner",      "TopsInn",  "Topside_Inn",  "Tunnel-side topsides, trimmed: Topside_Inn_P, Topside_Inn_S (_2 when split at the BUS)."),
            new PanelPin("TopsideOuter",      "TopsOut",  "Topside_Out",  "Outboard topsides: Topside_Out_P, Topside_Out_S."),
            new PanelPin("TopsideLowerInner", "TopsLInn", "TopsideL_Inn", "Split hull tunnel-side lower topsides: TopsideL_Inn_P, TopsideL_Inn_S."),
            new PanelPin("TopsideLowerOuter", "TopsLOut", "TopsideL_Out", "Split hull outboard lower topsides: TopsideL_Out_P, TopsideL_Out_S."),
            new PanelPin("StemTop",           "StemTop",  "Stem_Top",     "Stem_Top cut by the deck: Stem_Top_P, Stem_Top_S."),
            new PanelPin("StemMid",           "StemMid",  "Stem_Mid",     "Split hull middle stems: Stem_Mid_P, Stem_Mid_S."),
            new PanelPin("StemBottom",        "StemBot",  "Stem_Bot",     "Lower stems: Stem_Bot_P, Stem_Bot_S."),
            new PanelPin("BottomInner",       "BottInn",  "Bottom_Inn",   "Tunnel-side bottoms: Bottom_Inn_P, Bottom_Inn_S."),
            new PanelPin("BottomOuter",       "BottOut",  "Bottom_Out",   "Outboard bottoms: Bottom_Out_P, Bottom_Out_S."),
            new PanelPin("ChineInner",        "ChineInn", "Chine_Inn",    "Tunnel-side chine panels: Chine_Inn_P, Chine_Inn_S."),
            new PanelPin("ChineOuter",        "ChineOut", "Chine_Out",    "Outboard chine panels: Chine_Out_P, Chine_Out_S."),
            new PanelPin("ChineBow",          "ChineBow", "ChineBow",     "Bow chine panels: ChineBow_P, ChineBow_S."),
        };

        /// <summary>
        /// Registers the component as "Bridgedeck Trim" under category RalvoNix, subcategory Hull.
        /// </summary>
        public BdTrimComponent()
            : base("Bridgedeck Trim", "BdTrim",
                "Deck extend/trim, BD underside sweep, tunnel walls, topside pocket removal, multihull join.",
                "RalvoNix", "Hull")
        { }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so changing it
        /// orphans existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B4E7C29A-6D1F-4A83-9E2C-5F0D8A3B7E61");

        /// <summary>
        /// The icon is looked up by the "BdTrim" key.
        /// </summary>
        protected override Bitmap Icon => RalvoNixGhIcon.For("BdTrim");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Generic access lets both Model Objects and bare geometry arrive; the builder reads
            // panel names from them.
            pManager.AddGenericParameter("HulPnl1", "HulPnl1",
                "Demihull panels from HullFair1/HullDisp. Names from Model Object metadata.", GH_ParamAccess.list);
            // Rails are matched by name, so unnamed curves here contribute nothing the builder can
            // identify.
            pManager.AddGenericParameter("Crvs", "Crvs",
                "Named rails (Sheer_S/P; InterCrv_S/P on a split hull).", GH_ParamAccess.list);
            pManager.AddTextParameter("Json", "Json",
                "Catamaran JsonPack: BCL, DkC%, clearance, Start/End BD Dist F, CoF, Fwd face Angle.", GH_ParamAccess.list);
            // The JSON input may stay unwired, and Flatten merges every incoming branch into one
            // list, so a single solve sees all lines.
            pManager[2].Optional = true;
            pManager[2].DataMapping = GH_DataMapping.Flatten;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SolveInstance writes outputs by index, so the order of these registrations is part
            // of the contract.
            pManager.AddParameter(new Param_ModelObject(), "Deck", "Deck",
                "Spanning cambered deck, trimmed fore and aft.", GH_ParamAccess.item);
            // TopsS is one panel per face so every emerged inner topside shows in preview.
            // On a clean box it is still one item: one face, one panel.
            pManager.AddParameter(new Param_ModelObject(), "TopsS", "TopsS",
                "Inner topside trimmed to deck and tunnel. Each item is one trimmed face.", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ModelObject(), "TopsSL", "TopsSL",
                "Lower inner topside when hull is split. One trimmed face.", GH_ParamAccess.item);
            pManager.AddParameter(new Param_ModelObject(), "StemT", "StemT",
                "Stem_Top cut by the deck.", GH_ParamAccess.item);
            pManager.AddParameter(new Param_ModelObject(), "BDundr", "BDundr",
                "Bridgedeck tunnel underside swept along UBC.", GH_ParamAccess.item);
            pManager.AddCurveParameter("CrvsOut", "CrvsOut",
                "UBC, deck trim chain, and construction rails.", GH_ParamAccess.list);
            pManager.AddTextParameter("Msg", "Msg",
                "Construction notes and command-line milestones.", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ModelObject(), "StemM", "StemM",
                "Stem_Mid carried through on a split hull.", GH_ParamAccess.item);
            pManager.AddParameter(new Param_ModelObject(), "BDfrnt", "BDfrnt",
                "Tunnel front face on a split hull.", GH_ParamAccess.item);
            pManager.AddParameter(new Param_ModelObject(), "BDtran", "BDtran",
                "Bridgedeck transom panel at End BD.", GH_ParamAccess.item);
            pManager.AddParameter(new Param_ModelObject(), MultihullName, MultihullName,
                "Joined catamaran shell. Baked on layer C-hull as RalleTia_Multihull.", GH_ParamAccess.item);
            // Appends one list output per PanelPin, in table order, at indices 11 to 23 for the 13
            // entries.
            foreach (PanelPin pin in PanelPins)
            {
                pManager.AddParameter(new Param_ModelObject(), pin.Name, pin.Nick, pin.Description, GH_ParamAccess.list);
            }
            // Registered last, so it sits at FirstPanelPin + PanelPins.Length, index 24.
            pManager.AddParameter(new Param_ModelObject(), "AllPanels", "AllPnl",
                "Every panel of the whole boat: Deck, Wetdeck, tunnel panels, then the port hull, then the "
                + "starboard hull. Names end _P / _S for the hull; Inn faces the tunnel.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var panelGoos = new List<IGH_Goo>();
            var railGoos  = new List<IGH_Goo>();
            var jsonLines = new List<string>();
            // GetDataList returns false when nothing is wired; returning here leaves every output
            // empty for this solve.
            if (!DA.GetDataList(0, panelGoos) || panelGoos.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "HulPnl1 is empty — wire demihull panels from HullFair1/HullDisp.");
                return;
            }

            // Rails and JSON are not checked; empty lists go to the builder as they are.
            DA.GetDataList(1, railGoos);
            DA.GetDataList(2, jsonLines);

            // Falls back to 0.01 when no Rhino document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            HullBdTrimBuilder.Result result;
            try
            {
                // Any exception from the builder is caught so the component still fills its
                // outputs, all empty, and still writes the milestone report.
                result = HullBdTrimBuilder.Build(panelGoos, railGoos, jsonLines, tol);
            }
            catch (Exception ex)
            {
                // A fresh Result carries the exception text into Msg alongside the red runtime
                // message.
                result = new HullBdTrimBuilder.Result();
                result.Messages.Add("BdTrim exception: " + ex.Message);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }

            // Runs for both a successful and a failed build, so the command line always gets a
            // report.
            HullBdTrimBuilder.WriteMilestoneReport(result);

            // Warns only when a joined vessel exists but is not solid; a null vessel means no join
            // took place and raises nothing here.
            if (!result.IsSolid && result.Vessel != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Multihull joined but not solid — see command line and Msg.");
            }

            // The Deck is checked here because the named-panel loop below skips it.
            if (result.Deck != null && result.Deck.IsValid && result.Deck.Faces.Count > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Deck is " + HullDeckBuilder.DescribeTopology(result.Deck, 0.01)
                    + " — SrfPanel panels only the first face. See Msg for which stage split it.");
            }

            // No named panels: check the topside outputs instead.
            if (result.Panels.Count == 0)
            {
                // These labels get _2, _3 suffixes for later Breps in a collection.
                WarnIfMultiFace(result.TopsS, "Topside_S");
                WarnIfMultiFace(result.TopsSL, "Topside_SL");
            }

            // Resolved once from the input panels and JSON so every output carries the same vessel
            // name.
            var vessel = HullRhinoOutput.ResolveVesselFromPanelGoos(panelGoos, jsonLines, "BdTrim");

            // Each fixed output gets its printed name and face-colour category; BDundr, for
            // example, is published as "Wetdeck" in category BottPn.
            DA.SetData(0, ToPanelMo(result.Deck,  vessel, "Deck",      "DeckPn"));
            DA.SetDataList(1, ToTopsMoList(result.TopsS, vessel, "Topside_S"));
            DA.SetData(2, ToPanelMo(result.TopsSL, vessel, "Topside_SL", "TopsPn"));
            DA.SetData(3, ToPanelMo(result.StemT,  vessel, "Stem_Top", "StemPn"));
            DA.SetData(4, ToPanelMo(result.BDundr, vessel, "Wetdeck",  "BottPn"));
            // Names are index-aligned with CrvsOut, one per curve.
            DA.SetDataList(5, HullRhinoOutput.ToNamedGhCurves(result.CrvsOut, CurveNames(result.CrvsOut)));
            DA.SetDataList(6, result.Messages);
            DA.SetData(7, ToPanelMo(result.StemM,  vessel, "Stem_Mid", "StemPn"));
            DA.SetData(8, ToPanelMo(result.BDfrnt, vessel, "Wetdeck_frnt", "TopsPn"));
            DA.SetData(9, ToPanelMo(result.BDtran, vessel, "Wetdeck_tran", "TranPn"));
            // The joined shell goes through the hull conversion rather than ToPanelMo.
            DA.SetData(10, HullRhinoOutput.ToHullModelObject(result.Vessel, MultihullName));

            // Builder warnings are raised after all fixed outputs are set.
            foreach (string warning in result.Warnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }
            // Each named panel should be one face: SrfPanel panels the first face only.
            // The Deck was checked above.
            foreach (HullBdTrimBuilder.NamedPanel np in result.Panels)
            {
                if (np.Name != "Deck") WarnIfMultiFace(np.Brep, np.Name);
            }

            for (int i = 0; i < PanelPins.Length; i++)
            {
                // Matches Part against the pin's Part without regard to case; a panel whose Part
                // matches no pin appears only in AllPanels. A panel with Part "stem_top" lands on
                // StemTop, index 11 + 5 = 16.
                List<HullBdTrimBuilder.NamedPanel> byPart = result.Panels.FindAll(
                    p => string.Equals(p.Part, PanelPins[i].Part, StringComparison.OrdinalIgnoreCase));
                DA.SetDataList(FirstPanelPin + i, ToNamedMoList(byPart, vessel));
            }

            // AllPanels carries every named panel in the builder's order.
            DA.SetDataList(FirstPanelPin + PanelPins.Length, ToNamedMoList(result.Panels, vessel));
        }

        // ----------------------------------------------------------------
        //  Named panel outputs. Each bare panel becomes a Model Object with
        //  its printed name, its category for the face colours, and the
        //  Vessel - so a receiver never re-guesses which boat.
        // ----------------------------------------------------------------

        private static List<ModelObject> ToNamedMoList(List<HullBdTrimBuilder.NamedPanel> panels, string vessel)
        {
            // Keeps the builder's order and drops panels that yield no Model Object, so the list
            // can be shorter than the input.
            var list = new List<ModelObject>();
            foreach (HullBdTrimBuilder.NamedPanel np in panels)
            {
                ModelObject mo = ToPanelMo(np.Brep, vessel, np.Name, np.Category);
                if (mo != null) list.Add(mo);
            }
            return list;
        }

        private static ModelObject ToPanelMo(Brep brep, string vessel, string panelName, string category)
        {
            // Returns null for a missing or invalid Brep, which callers treat as no panel.
            if (brep == null || !brep.IsValid) return null;
            // Wraps the single Brep and name in one-element parallel lists and takes the first
            // result, or null when none comes back.
            var panels = HullRhinoOutput.ToPanelModelObjects(
                new List<Brep> { brep },
                new List<string> { panelName },
                vessel,
                category);
            return panels.Count > 0 ? panels[0] : null;
        }

        /// <summary>
        /// Accepts either one Brep or any enumerable of Breps, since TopsS may hold a single face
        /// or one Brep per face.
        /// </summary>
        private static List<ModelObject> ToTopsMoList(object tops, string vessel, string defaultName)
        {
            var list = new List<ModelObject>();
            // A null input gives an empty list, not null, so SetDataList always receives a list.
            if (tops == null) return list;
            if (tops is Brep b)
            {
                ModelObject mo = ToPanelMo(b, vessel, defaultName, "TopsPn");
                if (mo != null) list.Add(mo);
                return list;
            }
            if (tops is System.Collections.IEnumerable en)
            {
                // Only valid Breps advance the counter, so for items valid, invalid, valid the
                // names are Topside_S and Topside_S_2. Non-Brep items are skipped.
                int i = 0;
                foreach (object o in en)
                {
                    if (o is Brep f && f.IsValid)
                    {
                        // The first face keeps the plain name; later faces get a one-based suffix
                        // starting at _2.
                        string name = i == 0 ? defaultName : defaultName + "_" + (i + 1);
                        ModelObject mo = ToPanelMo(f, vessel, name, "TopsPn");
                        if (mo != null) list.Add(mo);
                        i++;
                    }
                }
            }
            return list;
        }

        // ----------------------------------------------------------------
        //  Face-count warnings.
        // ----------------------------------------------------------------

        private void WarnIfMultiFace(object panels, string label)
        {
            // Dispatches like ToTopsMoList, one Brep or an enumerable of Breps, and ignores
            // anything else.
            if (panels == null) return;
            if (panels is Brep b)
            {
                WarnIfMultiFace(b, label);
                return;
            }
            if (panels is System.Collections.IEnumerable en)
            {
                // Unlike ToTopsMoList, invalid Breps also take a suffix number here; the Brep
                // overload then ignores them.
                int i = 0;
                foreach (object o in en)
                {
                    if (o is Brep f)
                    {
                        string name = i == 0 ? label : label + "_" + (i + 1);
                        WarnIfMultiFace(f, name);
                        i++;
                    }
                }
            }
        }

        private void WarnIfMultiFace(Brep brep, string label)
        {
            // Silent on null, invalid or single-face Breps; only two or more faces warn.
            if (brep == null || !brep.IsValid || brep.Faces.Count <= 1) return;
            // DescribeTopology runs at a fixed 0.01 here, not the document tolerance used for the
            // build.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                label + " is " + HullDeckBuilder.DescribeTopology(brep, 0.01)
                + " — SrfPanel panels only the first face. See Msg for which stage joined it.");
        }

        /// <summary>
        /// Returns one name per curve at the same index, so the list lines up with the curves it
        /// labels; a null list gives an empty one.
        /// </summary>
        private static List<string> CurveNames(IList<Curve> curves)
        {
            var list = new List<string>();
            if (curves == null) return list;
            for (int i = 0; i < curves.Count; i++)
            {
                Curve c = curves[i];
                // A null curve, a curve without a stored name or one with a blank name all fall
                // through to the numbered fallback.
                if (c != null && HullRhinoOutput.TryGetCurveName(c, out string name) && !string.IsNullOrWhiteSpace(name))
                {
                    list.Add(name);
                }
                else
                {
                    // The fallback is one-based, so the third unnamed curve becomes Crv_3.
                    list.Add("Crv_" + (i + 1));
                }
            }
            return list;
        }

        // One pin per panel variable, in BD_trim's own naming.

        private sealed class PanelPin
        {
            /// <summary>
            /// Name and Nick label the output pin, Part is matched against each NamedPanel's Part
            /// in SolveInstance, and Description is the pin's help text.
            /// </summary>
            public string Name;
            public string Nick;
            public string Part;
            public string Description;

            public PanelPin(string name, string nick, string part, string description)
            {
                Name = name;
                Nick = nick;
                Part = part;
                Description = description;
            }
        }
    }
}
