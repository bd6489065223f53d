/*
 * Turns a list of named hull control points, numeric pins and optional JSON into a displacement
 * hull shell inside Grasshopper. SolveInstance reads every input by index and seeds a
 * DisplacementHullParams object with the pin values. HullParamJsonOverlay then works on that
 * object, and the merged values are read back before LOA, BOA and depth are checked. Next the
 * points are parsed and rescaled, the hull-type gate runs, and everything goes to
 * HullDisplacementPipeline.BuildStage1. The result is split into panel categories, wrapped as
 * model objects and written to outputs; FailOutputs fills those same outputs on the skip and
 * parse-failure paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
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
    /// Displacement-hull component for the Displacement Chine (1) and Round Bilge (2)
    /// hull types. Builds rails, shell panels and a closed hull from named control
    /// points, with optional bow trim and Jsym demihull asymmetry; also reports ISO values.
    /// </summary>
    public class DisplacementHullFairingComponent : GH_Component
    {
        /// <summary>
        /// The base arguments are, in order, the component name, nickname, description, ribbon
        /// category and subcategory.
        /// </summary>
        public DisplacementHullFairingComponent()
            : base("Hull Fair Displacement", "HullDisp",
                "Generates the displacement-hull shell from named Rhino model control points. Round Bilge lofts one full-width surface sheer to sheer; Displacement Chine adds a per-side chine flat over a full-width bottom. Stage 1 outputs rails and shell panels only.",
                "RalvoNix", "Hull")
        { }

        /// <summary>
        /// Grasshopper identifies saved instances of the component by this GUID, so it must stay
        /// fixed once files exist that contain it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3C7E9A14-5B62-4D08-9F31-6A5D2E8B7C40");
        protected override System.Drawing.Bitmap Icon => RalvoNixGhIcon.For("DispFair");

        /// <summary>
        /// SolveInstance reads these inputs by position (0 to 24). The Param(n) calls that set
        /// Optional and DataMapping also use raw indices, so inserting or reordering a pin shifts
        /// every index and must be mirrored in all of those places.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("HullPoints", "Pts",
                "Named Rhino model points or Hull_Points JSON (AD keys only: Sh.B1, Bg.B2, …). Coordinates are millimetres; LOA / BOA / D bbox-rescale the point cloud (BOA = full beam, Y is half-beam). Displacement hulls need Bg.B2, Bg.B3 and Ch.S3. Headless: pass a single JSON text item on Pts.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("TransomCurve", "TrnCrv",
                "Elevation profile trim curve crossing the hull top to bottom. Flattened to a constant-Y plane (mean Y of the curve, parallel to XZ) — draw on the hull transom centreline for offset/asym hulls. Empty = skip trim. Invalid curve fails the hull.",
                GH_ParamAccess.item);
            ((GH_ParamManager)pManager).Param(1).Optional = true;
            // The default of 1 selects Displacement Chine. SolveInstance maps 2 to Round Bilge,
            // skips 0 with a remark, and skips any other value.
            pManager.AddIntegerParameter("HullType", "HT",
                "1 = Displacement Chine (chine hull). 2 = Round Bilge. Matches hull_types_manifest.json index (0 = Planing belongs on HullFair1, not here).",
                GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("LOA", "LOA",
                "Length overall (mm, or m when value &lt; 100). Unwired or zero → Json \"LOA &lt;m&gt;\".",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("BOA", "BOA",
                "Beam overall (mm, or m when &lt; 100). Unwired or zero → Json BOA or B/L ratio × LOA.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Depth", "D",
                "Depth of vessel (mm, or m when &lt; 100). Unwired or zero → Json \"D &lt;m&gt;\".",
                GH_ParamAccess.item, 0.0);
            pManager.AddTextParameter("ProjectName", "Name",
                "Vessel / project name (e.g. YSv_Original). Unwired → Json \"Vessel Name\".",
                GH_ParamAccess.item, "");
            pManager.AddNumberParameter("StemHeightF", "StmHF",
                "Stem height as a factor of the stem sheerline height (Sh.B1.Z), or a percentage when |value| > 1. Sets Bg.B1 where the bow-angle line crosses that height. Keep below ChnHF. Zero is on Z = 0; negative (e.g. -11 = -11% of sheer height) is below the XY datum.",
                GH_ParamAccess.item, 0.05);
            pManager.AddNumberParameter("ChineHeightF", "ChnHF",
                "Chine height as a factor of the stem sheerline height (Sh.B1.Z), or a percentage when above 1. Sets Ch.B1, the chine rail's bow point.",
                GH_ParamAccess.item, 0.15);
            pManager.AddNumberParameter("DeckCamber", "DkC%",
                "Deck camber as a percentage of local sheer-to-sheer beam: target crown Ht = DkC% ÷ 100 × beam at each station. The degree-2 NURBS mid control sits at 2×Ht (curve does not pass through it). Zero is a flat deck.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("TransomCamber", "TrnC%",
                "Transom plan camber as % of BOA. Side sections move forward and the centre section moves aft by dX = TrnC% ÷ 100 × BOA ÷ 2. Zero = vertical clip only.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("ChineWidth", "ChnW",
                "Maximum chine flat width (mm). Effective width tapers with local beam: ChnW × beam / (BOA + ChnW), so the flat vanishes into the stem. Ignored on Round Bilge.",
                GH_ParamAccess.item, 200.0);
            pManager.AddNumberParameter("ChineAngle", "ChnA",
                "Chine flat angle in degrees from the horizontal. Positive tilts the outer edge up; negative tilts it down for a more convex section. This is the opposite sign convention to HullFair1. Ignored on Round Bilge.",
                GH_ParamAccess.item, -15.0);
            pManager.AddBooleanParameter("HardBilge", "HrdBg",
                "True adds the centre rail — the tween of the two bilge rails, which lands on the centreline while the hull is symmetric — flattening the bottom and tightening the turn of bilge. False omits it for a rounder bilge.",
                GH_ParamAccess.item, true);
            pManager.AddNumberParameter("StemBlendF", "StmBF",
                "Stem surface F above the chine (0.3–1.0 typical; 0 = ruled). Stem_Mid (TpLft=3 Straight) = StmBF (not ×ChineW). Stem_Bot = bottomMult×StmBF with bottomMult=(Bmax+ChineW)/Bmax. Tip CreateBlendCurve: sheer/outer = 0.42×StmBF; inner = 0.42×bottomMult×StmBF (TipCurveVsSurfaceScale). Round bilge: surface StmBF, tip 0.42×StmBF.",
                GH_ParamAccess.item, 0.6);
            pManager.AddNumberParameter("BowHeight", "BowHt",
                "Bow control-point height — % or factor of Z drop from sheer toward outer chine at the first two InterCrv CPs (50 = 50%). Round Bilge preview uses XY-plane Z drop.",
                GH_ParamAccess.item, 50.0);
            pManager.AddNumberParameter("BowFlareF", "BowFF",
                "Bow flare factor — Y scale from centreplane at bow CPs (1.0 = neutral).",
                GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("SternHeight", "StrHt",
                "Stern control-point height — % or factor of Z drop at stern CPs.",
                GH_ParamAccess.item, 50.0);
            pManager.AddNumberParameter("SternFlareF", "StrFF",
                "Stern flare factor — Y scale from centreplane at stern CPs.",
                GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("TopLoft", "TpLft",
                "Topside loft: 0 = None (2-rail; InterCrv preview only); 1 = Loose; 2 = Tight; 3 = Straight (sheer → InterCrv → outer). Round Bilge: 3 splits the same Loose shell at InterCrv on both sides (Topside_S/_SL). Inner InterCrv keeps Z and widens in Y; inner sheer is raised and widened. 0/1/2 leave the topside unsplit.",
                GH_ParamAccess.item, 0);
            // Flatten data mapping on this pin and on Jsym collapses any tree into one list. This
            // lets several wired JSON strings arrive together in one solve rather than triggering
            // one solve per branch.
            pManager.AddTextParameter("ParamsJson",
                "Json",
                "Optional JSON from one or more JsonPack outputs. Multiple wires are merged into one parameter set (later keys win). Adjacent { ... } in one string also merge. B/L ratio × LOA sets BOA when BOA is unwired. Wired pins win. Round Bilge plating: \"Down from sheer\" (cm, 0 = ignore). When that is 0, \"Up from Datum figure\" (cm) cuts on an XY plane at that Z.",
                GH_ParamAccess.list);
            ((GH_ParamManager)pManager).Param(20).Optional = true;
            ((GH_ParamManager)pManager).Param(20).DataMapping = GH_DataMapping.Flatten;
            pManager.AddTextParameter(
                "Jsym",
                "Jsym",
                "Optional multihull demihull asymmetry JSON (Hull Asymmetry F, Inner Topside Flare F, Inner Chine Width F). Empty or unwired = symmetric mirror path unchanged.",
                GH_ParamAccess.list);
            ((GH_ParamManager)pManager).Param(21).Optional = true;
            ((GH_ParamManager)pManager).Param(21).DataMapping = GH_DataMapping.Flatten;

            // The HardForefoot and ForefootOffsetF pin values are only seeds. The JSON overlay
            // runs afterwards, and BuildStage1 receives whatever the overlay leaves in jsonParams.
            pManager.AddNumberParameter("HardForefoot", "HrdFF",
                "Hard forefoot factor 0–0.9 on the Bg·B1–Bg·B2 bilge chord (0 = off). Inserts one interior NURBS control point. Wired pin wins over Json \"Hard Forefoot\".",
                GH_ParamAccess.item, 0.0);
            ((GH_ParamManager)pManager).Param(22).Optional = true;
            pManager.AddNumberParameter("ForefootOffsetF", "FfOf",
                "Vertical offset of Bg·FF after chord lerp: chord length × FfOf (default 0). Positive drops below the chord; negative raises above. Recommended ±0.01. Wired pin wins over Json \"Forefoot Offset F\".",
                GH_ParamAccess.item, 0.0);
            ((GH_ParamManager)pManager).Param(23).Optional = true;

            // SolveInstance checks this pin's SourceCount separately from GetData, so a wired pin
            // that delivers nothing usable produces its own diagnostic message.
            pManager.AddCurveParameter("BowCurve", "BowCrv",
                "Bow fair curve — the stem profile in elevation, crossing the hull from the sheer down to the keel. Must be planar and parallel to the centreplane; it is projected along Y onto every rail, which is then cut back to it. The bow edges blend into a stem the same way they do without the curve. Empty = no bow trim. A curve that misses a rail warns on the command line and is skipped — the hull is unchanged.",
                GH_ParamAccess.item);
            ((GH_ParamManager)pManager).Param(24).Optional = true;

            // This runs after every input exists, so the index list it receives can address all 25
            // pins.
            HullParamJsonOverlay.MarkOptionalPins(this, HullParamJsonOverlay.DisplacementJsonOptionalPinIndices);
        }

        /// <summary>
        /// The output order here is the index order used by DA.SetData in SolveInstance and in
        /// FailOutputs (0 = Hull through 12 = PointsJson). Adding or moving an output means
        /// updating both.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_ModelObject(), "Hull", "Hull", "Closed hull solid (validated IsSolid). Vessel Name on C-hull; WireDensity -1.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("IsValid", "Valid", "True when Hull.IsSolid (symmetric monohull or Jsym demihull closed with internal cambered closure deck for hydrostatics).", GH_ParamAccess.item);
            pManager.AddParameter(new Param_ModelObject(), "DeckPanels", "DeckPn", "Deck shell panels (Deck, Deck_S/P). Target layer C-deck.", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ModelObject(), "TopsidePanels", "TopsPn", "Topside / shell upper panels. Target layer C-hull.", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ModelObject(), "BottomPanels", "BottPn", "Bottom / shell-lower panels. Target layer C-hull-belw.", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ModelObject(), "TransomPanels", "TranPn", "Transom panel(s). Target layer C-hull-tran.", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ModelObject(), "StemPanels", "StemPn", "Stem blends and ChineBow. Target layer C-hull-stem.", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ModelObject(), "ChinePanels", "ChnePn", "Chine-flat panels (Chine_S/P). Target layer C-hull-chine.", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ModelObject(), "Curves", "Crvs",
                "Named construction rails as Model Objects (Vessel.Sheer_S, etc.) on G-hull-ctrl. Sheer_S/P, Chine_OS/OP, Chine_IS/IP, Bilge_S/P, InterCrv_S/P. _S = starboard (+Y, inner on Jsym), _P = port (−Y). Filter by name for one side.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Messages", "Msg", "Derived bow points, transom plane, rail-ordering warnings and construction notes.", GH_ParamAccess.list);
            // SolveInstance passes iso.Values from HullIsoMetrics.ComputeDisplacement straight to
            // this output, so the order of fields is set there.
            pManager.AddGenericParameter("IsoVal", "Val", "ISO fields for DicWr in fixed order: Zd (m), Freeboard (mm), BC (m), LWL (m), Beta25 (deg)=0, BetaTr (deg)=0 (zeros overwrite dictionary deadrise).", GH_ParamAccess.list);
            pManager.AddParameter(new Param_ModelObject(), "CtrlPt", "CtrlPt",
                "All hull control points: template AD keys, rail NURBS CPs, derived Ch·B1 / Bg·B1, and Bg·FF — TextDots on M-anno-pts (not baked).",
                GH_ParamAccess.list);
            pManager.AddTextParameter("PointsJson", "PtsJSN",
                "Hull control points after the LOA/BOA/D rescale, as Hull_Points template JSON (\"Sh.B1\": \"{x, y, z}\", mm). Save it as a .json file to reuse this hull shape as a user template. Empty when the hull is skipped or the points fail.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// The steps run in this order: read pins, merge JSON, require positive LOA/BOA/Depth,
        /// filter hull type, parse and rescale the points, apply the gate, build, then publish
        /// outputs and messages. Every check that returns early stops before the build.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // These initial values match the registered pin defaults. Each one is overwritten by
            // GetData, or by the JSON overlay further down.
            var messages = new List<string>();
            var anyPointsPin = new List<IGH_Goo>();
            int hullType = 1;
            double loa = 0, boa = 0, depth = 0;
            string projectName = null;
            double stemHeight = 0.05, chineHeight = 0.15, chineWidth = 200.0, chineAngle = -15.0;
            bool hardBilge = true;
            double deckCamber = 0.0, transomCamber = 0.0;
            double stemBlend = 0.6;
            double bowHeightF = 50.0, bowFlareF = 1.0;
            double sternHeightF = 50.0, sternFlareF = 1.0;
            int topLoft = 0;
            Curve trimCurve = null;
            Curve bowCurve = null;
            double hardForefoot = 0.0;
            double forefootOffsetF = 0.0;
            var paramsJsonLines = new List<string>(16);
            var jsymLines = new List<string>(8);
            // An empty points list ends the solve with an error before any output is set. This
            // differs from the later skip paths, which write empty outputs through FailOutputs.
            if (!DA.GetDataList(0, anyPointsPin) || anyPointsPin.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "HullPoints input is empty.");
                return;
            }
            DA.GetData(1, ref trimCurve);
            DA.GetData(2, ref hullType);
            DA.GetData(3, ref loa);
            DA.GetData(4, ref boa);
            DA.GetData(5, ref depth);
            DA.GetData(6, ref projectName);
            DA.GetData(7, ref stemHeight);
            DA.GetData(8, ref chineHeight);
            DA.GetData(9, ref deckCamber);
            DA.GetData(10, ref transomCamber);
            DA.GetData(11, ref chineWidth);
            DA.GetData(12, ref chineAngle);
            DA.GetData(13, ref hardBilge);
            DA.GetData(14, ref stemBlend);
            DA.GetData(15, ref bowHeightF);
            DA.GetData(16, ref bowFlareF);
            DA.GetData(17, ref sternHeightF);
            DA.GetData(18, ref sternFlareF);
            DA.GetData(19, ref topLoft);
            DA.GetDataList(20, paramsJsonLines);
            DA.GetDataList(21, jsymLines);
            DA.GetData(22, ref hardForefoot);
            DA.GetData(23, ref forefootOffsetF);

            // Index 24 is read only when that many inputs exist. SourceCount tells "wired but
            // nothing arrived" apart from "not wired", because GetData leaves bowCurve null in
            // both cases.
            bool bowPinWired = Params.Input.Count > 24 && Params.Input[24].SourceCount > 0;
            DA.GetData(24, ref bowCurve);

            // There are three cases. A wired pin with no valid curve gets the diagnostic. A valid
            // curve gets its length and bounding-box ranges in mm logged so its placement can be
            // checked. An unwired pin gets a plain note.
            if (bowPinWired && (bowCurve == null || !bowCurve.IsValid))
            {
                const string bowDiag = "BOW: BowCrv is wired but no valid curve arrived. If the source is a Rhino model object, add a Curve param between it and BowCrv. Bow trim skipped.";
                messages.Add(bowDiag);
            }
            else if (bowCurve != null && bowCurve.IsValid)
            {
                BoundingBox bb = bowCurve.GetBoundingBox(true);
                messages.Add("BOW: BowCrv received: length " + bowCurve.GetLength().ToString("F1")
                    + " mm, X " + bb.Min.X.ToString("F1") + ".." + bb.Max.X.ToString("F1")
                    + ", Y " + bb.Min.Y.ToString("F1") + ".." + bb.Max.Y.ToString("F1")
                    + ", Z " + bb.Min.Z.ToString("F1") + ".." + bb.Max.Z.ToString("F1") + " mm.");
            }
            else if (!bowPinWired)
            {
                messages.Add("BOW: BowCrv not wired — no bow trim.");
            }

            // The pin values are the baseline; ApplyDisplacement receives the object and the
            // messages list. Everything after this point uses the values read back from
            // jsonParams. A new parameter therefore has to be added to the initializer, the
            // read-back block and the BuildStage1 call.
            var jsonParams = new DisplacementHullParams
            {
                HullType = hullType, LOA = loa, BOA = boa, Depth = depth,
                ProjectName = projectName,
                StemHeightF = stemHeight, ChineHeightF = chineHeight, DeckCamber = deckCamber, ChineWidth = chineWidth,
                ChineAngle = chineAngle, HardBilge = hardBilge, StemBlendF = stemBlend,
                BowHeight = bowHeightF, BowFlareF = bowFlareF,
                SternHeight = sternHeightF, SternFlareF = sternFlareF,
                TopLoft = topLoft, TransomCamber = transomCamber, HardForefoot = hardForefoot, ForefootOffsetF = forefootOffsetF
            };
            HullParamJsonOverlay.ApplyDisplacement(this, paramsJsonLines, jsonParams, messages);
            // The locals are reassigned from the merged object because the validation, variant
            // choice and BuildStage1 arguments below all read the locals, not jsonParams.
            hullType = jsonParams.HullType;
            loa = jsonParams.LOA; boa = jsonParams.BOA; depth = jsonParams.Depth;
            projectName = jsonParams.ProjectName;
            stemHeight = jsonParams.StemHeightF; chineHeight = jsonParams.ChineHeightF;
            deckCamber = jsonParams.DeckCamber;
            chineWidth = jsonParams.ChineWidth; chineAngle = jsonParams.ChineAngle;
            hardBilge = jsonParams.HardBilge; stemBlend = jsonParams.StemBlendF;
            bowHeightF = jsonParams.BowHeight; bowFlareF = jsonParams.BowFlareF;
            sternHeightF = jsonParams.SternHeight; sternFlareF = jsonParams.SternFlareF;
            topLoft = jsonParams.TopLoft;
            transomCamber = jsonParams.TransomCamber;
            hardForefoot = jsonParams.HardForefoot;
            forefootOffsetF = jsonParams.ForefootOffsetF;

            // These checks come after the overlay, so a value of zero on a pin can still be
            // supplied by JSON. Failing here returns with an error only and sets no outputs.
            if (loa <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "LOA is required — wire LOA, or supply \"LOA <m>\" in Json (pin 20). See Msg.");
                return;
            }
            if (boa <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "BOA is required — wire BOA, or supply BOA / B/L ratio in Json (pin 20). See Msg.");
                return;
            }
            if (depth <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Depth is required — wire D, or supply \"D <m>\" in Json (pin 20). See Msg.");
                return;
            }

            // The hull-type filter runs after the dimension checks. A HullType 0 input with LOA
            // missing therefore reports the LOA error rather than the planing skip.
            if (hullType == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Skipped: HullType 0 is Planing — use HullFair1.");
                SkipOutputs(DA, messages, "Skipped: HullType 0 is Planing — use HullFair1.");
                return;
            }
            if (hullType != 1 && hullType != 2)
            {
                string hm = "Skipped: HullType " + hullType + " is not 1 (Displacement Chine) or 2 (Round Bilge).";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, hm);
                SkipOutputs(DA, messages, hm);
                return;
            }

            // Only 2 reaches this point as Round Bilge. The filter above has already rejected
            // anything other than 1 and 2, so the else branch means Displacement Chine.
            HullDisplacementPipeline.Variant variant = hullType == 2
                ? HullDisplacementPipeline.Variant.RoundBilge
                : HullDisplacementPipeline.Variant.DisplacementChine;

            string hullPointsJson = string.Empty;
            HullControlPoints cp;
            double? hullPointsTolerance;
            try
            {
                // An exception from parsing, rescaling or serializing is caught below. That path
                // reports an error and clears all outputs, so hullPointsJson is never published
                // for a point set that failed. The out tolerance is null when the points supply
                // none.
                cp = HullNamedPointsParser.Parse(anyPointsPin, RhinoDoc.ActiveDoc, messages, out hullPointsTolerance);
                string scaleMsg = HullPointScale.RescaleToPrincipals(cp, loa, boa, depth);
                if (!string.IsNullOrEmpty(scaleMsg)) messages.Add(scaleMsg);
                // The rescaled cloud is the hull actually built — export it so the
                // user can save it as a reusable hull template file.
                hullPointsJson = HullPointsJson.Serialize(cp);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "HullPoints resolve failed: " + ex.Message);
                FailOutputs(DA, messages, ex.Message);
                return;
            }

            // The gate needs the parsed control points, so it runs after parsing. When it asks to
            // skip, the reason is shown as a remark and every output is cleared.
            if (HullFairingGate.ShouldSkipDisplacement(hullType, cp, out string gateReason))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, gateReason);
                SkipOutputs(DA, messages, gateReason);
                return;
            }

            // The tolerance is chosen in this order: the points-JSON value, then the active
            // document's absolute tolerance, then 0.01. For example, with no document and no JSON
            // tolerance, tol is 0.01 and the note below is added. With a document present, its
            // tolerance is used silently.
            double tol = hullPointsTolerance ?? RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            if (RhinoDoc.ActiveDoc == null && !hullPointsTolerance.HasValue)
            {
                messages.Add("No Rhino document: tolerance defaulted to 0.01 mm. Add a numeric \"Tolerance\" pair to the points JSON to set it explicitly.");
            }
            // Jsym parse messages go into the same list, so they appear in Msg ahead of the
            // pipeline's own messages.
            var asym = HullAsymmetryParams.Parse(jsymLines, messages);
            // trimBelowChine is fixed at false here. TbDistCm and UpFromDatumCm have no pins and
            // come only from the merged JSON parameters.
            var result = HullDisplacementPipeline.BuildStage1(
                cp,
                variant: variant,
                stemFac: stemHeight,
                chineFac: chineHeight,
                chineWidth: chineWidth,
                chineAngleDeg: chineAngle,
                withCentreRail: hardBilge,
                boa: boa,
                tol: tol,
                stemBlendF: stemBlend,
                deckCamber: deckCamber,
                bowHeightF: bowHeightF,
                bowFlareF: bowFlareF,
                sternHeightF: sternHeightF,
                sternFlareF: sternFlareF,
                topLoft: topLoft,
                trimCurve: trimCurve,
                transomCamber: transomCamber,
                hardForefoot: hardForefoot,
                forefootOffsetF: forefootOffsetF,
                asym: asym,
                trimBelowChine: false,
                tbDistCm: jsonParams.TbDistCm,
                bowCurve: bowCurve,
                upFromDatumCm: jsonParams.UpFromDatumCm);
            // The pipeline messages are appended before the ISO summary and notes, which keeps Msg
            // in build-then-metrics order.
            messages.AddRange(result.Messages);
            // Surface non-fatal warnings.
            foreach (string w in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
            // The status checks are tried in order. With no panels the result is an error. Next,
            // if any pipeline message contains the asymmetric-closure stage marker, a remark is
            // shown even when IsValid is false. After that, a build that is not valid gives a
            // warning, and a closed solid gives a remark.
            if (result.Panels.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No shell panels were built. See the Messages output.");
            else if (result.Messages.Exists(m => m != null && m.IndexOf(HullAsymClosure.StageTopsidesExtended, StringComparison.Ordinal) >= 0))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Jsym demihull: closed Hull for hydrostatics; extended panels on outputs for Add Bridgedeck.");
            else if (!result.IsValid)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Displacement hull built panels/deck but did not close to a solid. See Msg.");
            else
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Displacement hull closed to a solid (cambered deck + stem-sheer).");

            // When projectName is empty after the overlay, the name resolves with "HullDisp" as
            // the fallback label.
            string vesselName = HullRhinoOutput.ResolveVesselName(projectName, "HullDisp");
            // Panels are bucketed using their parallel name list. Each bucket carries a matching
            // names list, which names the model objects for outputs 2 to 7.
            var panelBuckets = HullRhinoOutput.SplitPanelsByCategory(result.Panels, result.PanelNames);
            DA.SetData(0, HullRhinoOutput.ToHullModelObject(result.Hull, vesselName));
            DA.SetData(1, result.IsValid);
            DA.SetDataList(2, HullRhinoOutput.ToPanelModelObjects(panelBuckets.DeckPn, panelBuckets.DeckPnNames, vesselName, "DeckPn"));
            DA.SetDataList(3, HullRhinoOutput.ToPanelModelObjects(panelBuckets.TopsPn, panelBuckets.TopsPnNames, vesselName, "TopsPn"));
            DA.SetDataList(4, HullRhinoOutput.ToPanelModelObjects(panelBuckets.BottPn, panelBuckets.BottPnNames, vesselName, "BottPn"));
            DA.SetDataList(5, HullRhinoOutput.ToPanelModelObjects(panelBuckets.TranPn, panelBuckets.TranPnNames, vesselName, "TranPn"));
            DA.SetDataList(6, HullRhinoOutput.ToPanelModelObjects(panelBuckets.StemPn, panelBuckets.StemPnNames, vesselName, "StemPn"));
            DA.SetDataList(7, HullRhinoOutput.ToPanelModelObjects(panelBuckets.ChnePn, panelBuckets.ChnePnNames, vesselName, "ChnePn"));
            DA.SetDataList(8, HullRhinoOutput.ToCurveModelObjects(result.Curves, result.CurveNames, vesselName));
            // The ISO metrics use the Round Bilge flag together with the same curves, curve names
            // and tolerance that the build used.
            bool isoRound = variant == HullDisplacementPipeline.Variant.RoundBilge;
            var iso = HullIsoMetrics.ComputeDisplacement(result.Hull, result.Curves, result.CurveNames, isoRound, tol);
            if (!string.IsNullOrEmpty(iso.SummaryLine))
                messages.Add(iso.SummaryLine);
            foreach (string note in iso.Notes)
                messages.Add(note);
            // Msg is written only after the ISO summary and notes have been added. Anything added
            // to messages after this call does not reach the output.
            DA.SetDataList(9, messages);
            DA.SetDataList(10, iso.Values);
            DA.SetDataList(11, HullRhinoOutput.ToCtrlPtModelObjects(result.NamedCtrlPts));
            DA.SetData(12, hullPointsJson);

            // The command line gets a one-line result driven only by result.IsValid. A Jsym
            // demihull whose remark was chosen above still prints the failure text if IsValid is
            // false.
            RhinoApp.WriteLine(result.IsValid
                ? "Closed vessel created successfully"
                : "Vessel failed to close - fairing failed");

            // Both writers receive the full messages list, including the BowCrv diagnostics from
            // the start of the solve, so they can echo the relevant lines to the Rhino command
            // line.
            HullAsymClosure.WriteStagesToRhino(messages);
            HullBowTrim.WriteMessagesToRhino(messages);
        }

        /// <summary>
        /// Skips and failures produce identical outputs. Only the reason string appended to Msg
        /// distinguishes them.
        /// </summary>
        private static void SkipOutputs(IGH_DataAccess DA, List<string> messages, string reason)
        {
            FailOutputs(DA, messages, reason);
        }

        /// <summary>
        /// Every one of the 13 outputs gets a value: a null hull, false for IsValid, empty
        /// model-object lists, an empty IsoVal list and an empty PointsJson string. The reason is
        /// appended before Msg is written, so it appears as the last message.
        /// </summary>
        private static void FailOutputs(IGH_DataAccess DA, List<string> messages, string reason)
        {
            DA.SetData(0, (object)null);
            DA.SetData(1, false);
            var empty = new List<ModelObject>();
            DA.SetDataList(2, empty); DA.SetDataList(3, empty); DA.SetDataList(4, empty); DA.SetDataList(5, empty);
            DA.SetDataList(6, empty); DA.SetDataList(7, empty);
            DA.SetDataList(8, new List<ModelObject>());
            messages.Add(reason);
            DA.SetDataList(9, messages);
            DA.SetDataList(10, new List<object>());
            DA.SetDataList(11, new List<ModelObject>());
            DA.SetData(12, string.Empty);
        }
    }
}
