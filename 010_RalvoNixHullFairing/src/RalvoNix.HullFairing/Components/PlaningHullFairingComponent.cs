/*
 * A Grasshopper component that turns named hull control points and fairing parameters into a
 * closed planing-hull Brep, plus its panels, rails, control points and ISO metrics. SolveInstance
 * reads the 23 input pins by index and packs them into a PlaningHullParams. It lets
 * HullParamJsonOverlay replace values from the Json pin, copies the merged values back into
 * locals, and stops when LOA, BOA or depth is not positive. It then parses and rescales the
 * points, applies the hull-type gate, chooses a tolerance and calls HullPipeline.Build. The
 * results are grouped by panel category and wrapped as model objects named after the vessel. The
 * skip and failure paths use FailOutputs, which clears all 13 outputs.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// The component is stateless between solves: every value it uses is read from pins or JSON
    /// inside SolveInstance, and all the geometry work is delegated to the helper classes it calls.
    /// </summary>
    public class PlaningHullFairingComponent : Grasshopper.Kernel.GH_Component
    {
        /// <summary>
        /// The name, nickname, description, category and subcategory are passed to GH_Component.
        /// The nickname "HullFair1" is also passed later as the vessel-name argument to
        /// ResolveVesselName.
        /// </summary>
        public PlaningHullFairingComponent()
            : base("Hull Fair Planing", "HullFair1",
                "Generates a closed-Brep planing hull from named Rhino model control points and fairing parameters: stem/keel blends, forward sheer blend, cambered deck (DkC%), stem-sheer stretch, flat transom.",
                "RalvoNix", "Hull")
        {
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that contain the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8F1B6D2E-7A4C-4E3F-9D8A-1C2B3A4F5E6D");

        /// <summary>
        /// The icon is looked up by the key "PlanFair" in the project's icon helper.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Gh.RalvoNixGhIcon.For("PlanFair");

        /// <summary>
        /// The registration order fixes the pin indices. SolveInstance, the Optional flags below
        /// and MarkOptionalPins all address pins by index, so inserting or reordering a pin shifts
        /// every index after it.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "HullPoints", "Pts",
                "Named Rhino model points or Hull_Points JSON (AD keys only: Sh.B1, Ch.S4, …). Coordinates are millimetres; LOA / BOA / D bbox-rescale the point cloud (BOA = full beam, Y is half-beam). Headless: pass a single JSON text item on Pts (optional numeric \"Tolerance\" pair).",
                GH_ParamAccess.list);
            pManager.AddCurveParameter(
                "TransomCurve", "TrnCrv",
                "Elevation profile trim curve crossing the hull top to bottom. Flattened to a constant-Y plane (mean Y of the curve, parallel to XZ) — draw on the hull transom centreline for offset/asym hulls. Empty = skip trim. Invalid curve fails the hull.",
                GH_ParamAccess.item);
            // Index 1 is TransomCurve, the second pin registered. When it is left unwired,
            // transomCurve stays null and the pipeline receives null.
            pManager[1].Optional = true;
            pManager.AddIntegerParameter(
                "HullType", "HT",
                "Hull type. 0 = Planing (Phase 1 only supports 0).",
                GH_ParamAccess.item, 0);
            pManager.AddNumberParameter(
                "LOA", "LOA",
                "Length overall (mm, or m when value &lt; 100). Unwired or zero → Json \"LOA &lt;m&gt;\".",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter(
                "BOA", "BOA",
                "Beam overall (mm, or m when &lt; 100). Unwired or zero → Json BOA or B/L ratio × LOA.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter(
                "Depth", "D",
                "Depth of vessel (mm, or m when &lt; 100). Unwired or zero → Json \"D &lt;m&gt;\".",
                GH_ParamAccess.item, 0.0);
            pManager.AddTextParameter(
                "ProjectName", "Name",
                "Vessel / project name (e.g. YSv_Original). Unwired → Json \"Vessel Name\".",
                GH_ParamAccess.item, "");
            pManager.AddNumberParameter(
                "ChineHeightF", "ChnHF",
                "Chine height at bow, as a factor of the stem sheerline height (StemSheerB.Z). Accepts a unit factor (0.3–1.0 typical) or a UI percentage (>1, e.g. 50 = 50%). Planing hulls need no separate stem height input.",
                GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter(
                "DeckCamber", "DkC%",
                "Deck camber as a percentage of local sheer-to-sheer beam: target crown Ht = DkC% ÷ 100 × beam at each station. The degree-2 NURBS mid control sits at 2×Ht (curve does not pass through it). Zero is a flat deck.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter(
                "TransomCamber", "TrnC%",
                "Transom plan camber as % of BOA. Side sections move forward and the centre section moves aft by dX = TrnC% ÷ 100 × BOA ÷ 2. Zero = vertical clip only.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter(
                "ChineWidth", "ChnW",
                "Maximum chine flat width (mm). Effective width tapers with local beam: chineW × Width / (BOA + chineW) at each inner-chine station.",
                GH_ParamAccess.item, 200.0);
            pManager.AddNumberParameter(
                "ChineAngle", "ChnA",
                "Chine flat angle (deg).",
                GH_ParamAccess.item, 15.0);
            pManager.AddNumberParameter(
                "StemBlendF", "StmBF",
                "Stem surface F (0.3–1.5 typical; 0 = ruled). Values 10–100 = percent. Stem_Top = StmBF; Stem_Mid (TpLft=3 Straight) = StmBF; Stem_Bot = StmBF (keel stem stays finer than topside — not ×ChineW). Tip CreateBlendCurve: sheer/outer/inner = 0.42×StmBF (TipCurveVsSurfaceScale).",
                GH_ParamAccess.item, 0.6);
            pManager.AddNumberParameter(
                "ChineStraightF", "ChnSF",
                "Straight chine factor (0.1–1.25, default 1). Places a level aft chine control point at Ch·S4 − (|ΔX|(Sh·S3, Sh·S4) × ChnSF) in X, same Y/Z as snapped Ch·S4. Chine NURBS is always degree 3 with four CPs: Ch·B1 → Ch·B2 → straight CP → Ch·S4.",
                GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter(
                "BowHeight", "BowHt",
                "Bow control-point height — % or factor of Z drop from sheer toward outer chine at the first two InterCrv CPs (50 = 50%).",
                GH_ParamAccess.item, 50.0);
            pManager.AddNumberParameter(
                "BowFlareF", "BowFF",
                "Bow flare factor — Y scale from centreplane at bow CPs (1.0 = neutral, <1 hollow, >1 bulge).",
                GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter(
                "SternHeight", "StrHt",
                "Stern control-point height — % or factor of Z drop at the last two InterCrv CPs.",
                GH_ParamAccess.item, 50.0);
            pManager.AddNumberParameter(
                "SternFlareF", "StrFF",
                "Stern flare factor — Y scale from centreplane at stern CPs.",
                GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter(
                "TopLoft", "TpLft",
                "Topside loft: 0 = None (2-rail, InterCrv preview only); 1 = Loose 3-rail; 2 = Tight 3-rail; 3 = Straight 3-rail (sheer → InterCrv → outer).",
                GH_ParamAccess.item, 0);
            pManager.AddTextParameter(
                "ParamsJson", "Json",
                "Optional JSON from one or more JsonPack outputs. Multiple wires are merged into one parameter set (later keys win). Adjacent { ... } in one string also merge. B/L ratio × LOA sets BOA when BOA is unwired. Wired pins win.",
                GH_ParamAccess.list);
            // Index 19 is ParamsJson. Flattening makes every wired branch arrive as one list of
            // strings, which SolveInstance passes to the overlay as separate pieces.
            pManager[19].Optional = true;
            pManager[19].DataMapping = GH_DataMapping.Flatten;
            pManager.AddTextParameter(
                "Jsym", "Jsym",
                "Optional multihull demihull asymmetry JSON (Hull Asymmetry F, Inner Topside Flare F, Inner Chine Width F). Empty or unwired = symmetric mirror path unchanged.",
                GH_ParamAccess.list);
            // Index 20 is Jsym. It is flattened the same way so that HullAsymmetryParams.Parse
            // sees all pieces in a single list.
            pManager[20].Optional = true;
            pManager[20].DataMapping = GH_DataMapping.Flatten;
            pManager.AddNumberParameter(
                "HardForefoot", "HrdFF",
                "Hard forefoot factor 0–0.9 on the Bw·ang–Bg·S3 keel chord (0 = off). Inserts one interior NURBS control point. Wired pin wins over Json \"Hard Forefoot\".",
                GH_ParamAccess.item, 0.0);
            // Index 21 is HardForefoot and index 22 (below) is ForefootOffsetF. Both are optional,
            // so an unwired pin keeps its 0.0 default.
            pManager[21].Optional = true;
            pManager.AddNumberParameter(
                "ForefootOffsetF", "FfOf",
                "Vertical offset of Bg·FF after chord lerp: chord length × FfOf (default 0). Positive drops below the chord; negative raises above. Recommended ±0.01. Wired pin wins over Json \"Forefoot Offset F\".",
                GH_ParamAccess.item, 0.0);
            pManager[22].Optional = true;

            // This runs after every pin exists because it addresses pins through the
            // PlaningJsonOptionalPinIndices index list. Adding pins without updating that list
            // would point it at the wrong inputs.
            HullParamJsonOverlay.MarkOptionalPins(
                this, HullParamJsonOverlay.PlaningJsonOptionalPinIndices);
        }

        /// <summary>
        /// The output order must match the indices used by SetData in SolveInstance and in
        /// FailOutputs. Both methods write to indices 0 through 12 positionally.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Grasshopper.Rhinoceros.Model.Params.Param_ModelObject(),
                "Hull", "Hull",
                "Closed hull solid (validated IsSolid). Vessel Name on C-hull; WireDensity -1.",
                GH_ParamAccess.item);
            pManager.AddBooleanParameter(
                "IsValid", "Valid",
                "True when Hull.IsSolid (symmetric monohull or Jsym demihull closed with internal cambered closure deck for hydrostatics).",
                GH_ParamAccess.item);
            pManager.AddParameter(
                new Grasshopper.Rhinoceros.Model.Params.Param_ModelObject(),
                "DeckPanels", "DeckPn",
                "Deck shell panels (Deck, Deck_S/P). Target layer C-deck.",
                GH_ParamAccess.list);
            pManager.AddParameter(
                new Grasshopper.Rhinoceros.Model.Params.Param_ModelObject(),
                "TopsidePanels", "TopsPn",
                "Topside / shell upper panels. Target layer C-hull.",
                GH_ParamAccess.list);
            pManager.AddParameter(
                new Grasshopper.Rhinoceros.Model.Params.Param_ModelObject(),
                "BottomPanels", "BottPn",
                "Bottom / shell-lower panels. Target layer C-hull-belw.",
                GH_ParamAccess.list);
            pManager.AddParameter(
                new Grasshopper.Rhinoceros.Model.Params.Param_ModelObject(),
                "TransomPanels", "TranPn",
                "Transom panel(s). Target layer C-hull-tran.",
                GH_ParamAccess.list);
            pManager.AddParameter(
                new Grasshopper.Rhinoceros.Model.Params.Param_ModelObject(),
                "StemPanels", "StemPn",
                "Stem blends and ChineBow. Target layer C-hull-stem.",
                GH_ParamAccess.list);
            pManager.AddParameter(
                new Grasshopper.Rhinoceros.Model.Params.Param_ModelObject(),
                "ChinePanels", "ChnePn",
                "Chine-flat panels (Chine_S/P). Target layer C-hull-chine.",
                GH_ParamAccess.list);
            pManager.AddParameter(
                new Grasshopper.Rhinoceros.Model.Params.Param_ModelObject(),
                "Curves", "Crvs",
                "Named construction rails as Model Objects (Vessel.Sheer_S, etc.) on G-hull-ctrl. Sheer_S/P, Chine_OS/OP, Chine_IS/IP, Keel, InterCrv_S/P. _S = starboard (+Y, inner on Jsym), _P = port (−Y). Filter by name for one side.",
                GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Messages", "Msg",
                "Runtime warnings / construction notes.",
                GH_ParamAccess.list);
            pManager.AddGenericParameter(
                "IsoVal", "Val",
                "ISO fields for DicWr in fixed order: Zd (m), Freeboard (mm), BC (m), LWL (m), Beta25 (deg), BetaTr (deg). Empty slots are blank strings. Beta25 = bottom ∩ station at DWL stem + LWL/4; BetaTr = aft edge of bottom.",
                GH_ParamAccess.list);
            pManager.AddParameter(
                new Grasshopper.Rhinoceros.Model.Params.Param_ModelObject(),
                "CtrlPt", "CtrlPt",
                "All hull control points: template AD keys, rail NURBS CPs, derived Ch·B1 / Bg·B1, straight chine (Ch·S3 planing), and Bg·FF — TextDots on M-anno-pts (not baked).",
                GH_ParamAccess.list);
            pManager.AddTextParameter(
                "PointsJson", "PtsJSN",
                "Hull control points after the LOA/BOA/D rescale, as Hull_Points template JSON (\"Sh.B1\": \"{x, y, z}\", mm). Save it as a .json file to reuse this hull shape as a user template. Empty when the hull is skipped or the points fail.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// The solve runs as a fixed sequence: read pins, apply the JSON overlay, validate the
        /// principal dimensions, gate on hull type, parse and rescale the points, gate again on the
        /// points, pick a tolerance, build, then write the outputs. Each early exit either returns
        /// with an error message or clears the outputs through FailOutputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Notes from every stage are appended here: normalisation, parsing, rescale, the
            // pipeline and the ISO metrics. The list is written to the Msg output once at the end,
            // or by FailOutputs on an exit path.
            var messages = new List<string>();

            // The local defaults repeat the pin defaults. GetData return values are ignored below,
            // so a pin that yields nothing leaves these values in place.
            var pointItems = new List<IGH_Goo>();
            Curve transomCurve = null;
            int hullType = 0;
            double loa = 0.0;
            double boa = 0.0;
            double depth = 0.0;
            string projectName = null;
            double chineHeightF = 0.5;
            double deckCamber = 0.0;
            double chineWidth = 200.0;
            double chineAngleDeg = 15.0;
            double stemBlendF = 0.6;
            double chineStraightF = 1.0;
            double bowHeightPct = 50.0;
            double bowFlareF = 1.0;
            double sternHeightPct = 50.0;
            double sternFlareF = 1.0;
            int topLoft = 0;
            double transomCamberPct = 0.0;
            var paramsJsonPieces = new List<string>();
            var jsymPieces = new List<string>();
            double hardForefootF = 0.0;
            double forefootOffsetF = 0.0;

            // An empty point list is the only check made before the other pins are read. This
            // return leaves all outputs unset rather than cleared.
            if (!DA.GetDataList(0, pointItems) || pointItems.Count == 0) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "HullPoints input is empty.");
                return;
            }

            // These reads follow the registration index, not the order the locals were declared.
            // For example, index 9 is TransomCamber, which is registered between DeckCamber and
            // ChineWidth.
            DA.GetData(1, ref transomCurve);
            DA.GetData(2, ref hullType);
            DA.GetData(3, ref loa);
            DA.GetData(4, ref boa);
            DA.GetData(5, ref depth);
            DA.GetData(6, ref projectName);
            DA.GetData(7, ref chineHeightF);
            DA.GetData(8, ref deckCamber);
            DA.GetData(9, ref transomCamberPct);
            DA.GetData(10, ref chineWidth);
            DA.GetData(11, ref chineAngleDeg);
            DA.GetData(12, ref stemBlendF);
            DA.GetData(13, ref chineStraightF);
            DA.GetData(14, ref bowHeightPct);
            DA.GetData(15, ref bowFlareF);
            DA.GetData(16, ref sternHeightPct);
            DA.GetData(17, ref sternFlareF);
            DA.GetData(18, ref topLoft);
            DA.GetDataList(19, paramsJsonPieces);
            DA.GetDataList(20, jsymPieces);
            DA.GetData(21, ref hardForefootF);
            DA.GetData(22, ref forefootOffsetF);

            // The pin values go into a single object so that the JSON overlay can see them and
            // replace them before any validation happens.
            var jsonParams = new PlaningHullParams
            {
                HullType = hullType,
                LOA = loa,
                BOA = boa,
                Depth = depth,
                ProjectName = projectName,
                ChineHeightF = chineHeightF,
                DeckCamber = deckCamber,
                ChineWidth = chineWidth,
                ChineAngle = chineAngleDeg,
                StemBlendF = stemBlendF,
                ChineStraightF = chineStraightF,
                BowHeight = bowHeightPct,
                BowFlareF = bowFlareF,
                SternHeight = sternHeightPct,
                SternFlareF = sternFlareF,
                TopLoft = topLoft,
                TransomCamber = transomCamberPct,
                HardForefoot = hardForefootF,
                ForefootOffsetF = forefootOffsetF,
            };
            // The component itself is passed to the overlay along with the JSON pieces and the
            // params object. The copy-back that follows is required: later code reads only the
            // locals, so without it the JSON values would be ignored.
            HullParamJsonOverlay.ApplyPlaning(this, paramsJsonPieces, jsonParams, messages);
            hullType = jsonParams.HullType;
            loa = jsonParams.LOA;
            boa = jsonParams.BOA;
            depth = jsonParams.Depth;
            projectName = jsonParams.ProjectName;
            chineHeightF = jsonParams.ChineHeightF;
            deckCamber = jsonParams.DeckCamber;
            chineWidth = jsonParams.ChineWidth;
            chineAngleDeg = jsonParams.ChineAngle;
            stemBlendF = jsonParams.StemBlendF;
            chineStraightF = jsonParams.ChineStraightF;
            bowHeightPct = jsonParams.BowHeight;
            bowFlareF = jsonParams.BowFlareF;
            sternHeightPct = jsonParams.SternHeight;
            sternFlareF = jsonParams.SternFlareF;
            topLoft = jsonParams.TopLoft;
            transomCamberPct = jsonParams.TransomCamber;
            hardForefootF = jsonParams.HardForefoot;
            forefootOffsetF = jsonParams.ForefootOffsetF;

            // This check runs after the overlay, so an LOA supplied only through Json satisfies
            // it. A zero or negative result stops the solve with an error and leaves the outputs
            // unset.
            if (loa <= 0.0) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "LOA is required — wire LOA, or supply \"LOA <m>\" in Json (pin 19). See Msg.");
                return;
            }

            // BOA is checked the same way, after the overlay has had its chance to supply a value.
            if (boa <= 0.0) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "BOA is required — wire BOA, or supply BOA / B/L ratio in Json (pin 19). See Msg.");
                return;
            }

            // Depth is the last required principal dimension. All three must be positive before
            // the point cloud can be rescaled.
            if (depth <= 0.0) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Depth is required — wire D, or supply \"D <m>\" in Json (pin 19). See Msg.");
                return;
            }

            // #region debug log
            HullDebugLog.Log("PlaningHullFairingComponent.cs:172", "inputs as received on pins",
                "{\"pointItems\":" + pointItems.Count
                + ",\"firstItemType\":" + HullDebugLog.Str(pointItems[0]?.GetType().Name)
                + ",\"hullType\":" + hullType
                + ",\"loa\":" + HullDebugLog.Num(loa)
                + ",\"boa\":" + HullDebugLog.Num(boa)
                + ",\"depth\":" + HullDebugLog.Num(depth)
                + ",\"projectName\":" + HullDebugLog.Str(projectName)
                + ",\"chineHeightF\":" + HullDebugLog.Num(chineHeightF)
                + ",\"deckCamberPct\":" + HullDebugLog.Num(deckCamber)
                + ",\"chineWidth\":" + HullDebugLog.Num(chineWidth)
                + ",\"chineAngleDeg\":" + HullDebugLog.Num(chineAngleDeg)
                + ",\"stemBlendF\":" + HullDebugLog.Num(stemBlendF)
                + "}", "C");
            // #endregion

            if (hullType != 0)
            {
                // A non-planing hull type is a Remark, not an Error. The outputs are cleared and
                // the message becomes the last Msg entry.
                var msg = $"Skipped: HullType {hullType} is not Planing (0) — use HullDisp.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, msg);
                SkipOutputs(DA, messages, msg);
                return;
            }

            // The chine height factor is normalised before the points are parsed, and any note it
            // produces goes into messages. The pin text says a value above 1 such as 50 is treated
            // as a percentage.
            double chineHeightFactor = HullPipeline.NormalizeChineHeightFactor(chineHeightF, messages);

            string resolvedPointsJson = string.Empty;
            // The parser fills this through its out parameter. It stays null unless the parser
            // reports a tolerance.
            double? jsonTolerance = null;
            HullControlPoints hullPoints;
            try
            {
                // Parsing, rescaling and serialising run in this order. The JSON is produced only
                // after RescaleToPrincipals has been called with loa, boa and depth, so PointsJson
                // reflects the rescaled hull.
                hullPoints = HullNamedPointsParser.Parse(pointItems, RhinoDoc.ActiveDoc, messages, out jsonTolerance);
                string scaleNote = HullPointScale.RescaleToPrincipals(hullPoints, loa, boa, depth);
                if (!string.IsNullOrEmpty(scaleNote)) messages.Add(scaleNote);
                resolvedPointsJson = HullPointsJson.Serialize(hullPoints);
            }
            catch (Exception ex)
            {
                // Any exception from the three steps above fails the solve. The exception text is
                // reported as an Error and also appended to Msg by FailOutputs.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"HullPoints resolve failed: {ex.Message}");
                FailOutputs(DA, messages, ex.Message);
                return;
            }

            // This second gate runs after parsing because it inspects the resolved points as well
            // as the hull type. Like the hull-type check, it reports a Remark and clears the
            // outputs.
            if (HullFairingGate.ShouldSkipPlaning(hullType, hullPoints, out string gateNote))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, gateNote);
                SkipOutputs(DA, messages, gateNote);
                return;
            }

            // Tolerance precedence is the JSON value, then the active document's absolute
            // tolerance, then 0.01. For example, a headless run whose JSON has Tolerance 0.1 uses
            // 0.1. A headless run with no JSON value uses 0.01 and adds the note below.
            double tolerance = jsonTolerance
                ?? (RhinoDoc.ActiveDoc != null ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.01);
            if (RhinoDoc.ActiveDoc == null && !jsonTolerance.HasValue)
                messages.Add("No Rhino document: tolerance defaulted to 0.01 mm. Add a numeric \"Tolerance\" pair to the points JSON to set it explicitly.");

            // #region debug log
            {
                // minX and maxX exist only to report the hull's X span in the debug log. They
                // combine three bow-end and three stern-end points respectively.
                double minX = Math.Min(
                    Math.Min(hullPoints.StemSheerB.X, hullPoints.BowAngleA.X),
                    hullPoints.BilgeSternE.X);
                double maxX = Math.Max(
                    Math.Max(hullPoints.SheerAftB.X, hullPoints.ChineSternB.X),
                    hullPoints.BilgeSternB.X);
                HullDebugLog.Log("PlaningHullFairingComponent.cs:206", "resolved control points",
                    "{\"StemSheerB\":" + HullDebugLog.Pt(hullPoints.StemSheerB)
                    + ",\"StemSheerE\":" + HullDebugLog.Pt(hullPoints.StemSheerE)
                    + ",\"SheerAftE\":" + HullDebugLog.Pt(hullPoints.SheerAftE)
                    + ",\"SheerAftB\":" + HullDebugLog.Pt(hullPoints.SheerAftB)
                    + ",\"ChineE\":" + HullDebugLog.Pt(hullPoints.ChineE)
                    + ",\"ChineSternB\":" + HullDebugLog.Pt(hullPoints.ChineSternB)
                    + ",\"BilgeSternB\":" + HullDebugLog.Pt(hullPoints.BilgeSternB)
                    + ",\"BilgeSternE\":" + HullDebugLog.Pt(hullPoints.BilgeSternE)
                    + ",\"BowAngleA\":" + HullDebugLog.Pt(hullPoints.BowAngleA)
                    + ",\"hullSpanX\":" + HullDebugLog.Num(maxX - minX)
                    + ",\"loaInput\":" + HullDebugLog.Num(loa)
                    + ",\"jsonTolerance\":" + (jsonTolerance.HasValue ? HullDebugLog.Num(jsonTolerance.Value) : "null")
                    + ",\"tolerance\":" + HullDebugLog.Num(tolerance)
                    + ",\"warnings\":" + HullDebugLog.Str(string.Join(" | ", messages))
                    + "}", "A,D,E");
            }
            // #endregion

            HullAsymmetryParams jsymParams = HullAsymmetryParams.Parse(jsymPieces, messages);
            // All arguments are positional, so the order must match Build's signature exactly.
            // Note that boa is passed as its own argument in addition to the rescaled points.
            var result = HullPipeline.Build(
                hullPoints,
                chineHeightFactor,
                chineWidth,
                chineAngleDeg,
                tolerance,
                boa,
                stemBlendF,
                deckCamber,
                chineStraightF,
                bowHeightPct,
                bowFlareF,
                sternHeightPct,
                sternFlareF,
                topLoft,
                transomCurve,
                transomCamberPct,
                hardForefootF,
                forefootOffsetF,
                jsymParams,
                false);
            // Pipeline messages are appended after the earlier parse and rescale notes, so the Msg
            // output follows the order of the stages.
            messages.AddRange(result.Messages);

            // An invalid hull is reported as a Warning but does not stop the solve. Whatever
            // panels, curves and Brep the pipeline returned are still written to the outputs
            // below.
            if (!result.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Hull did not close to a solid. See Messages output for diagnosis.");
            }
            else if (result.Messages.Exists(m => m != null && m.IndexOf(HullAsymClosure.StageTopsidesExtended, StringComparison.Ordinal) >= 0))
            {
                // This Remark is chosen when any pipeline message contains the
                // StageTopsidesExtended marker, found by an ordinal substring search. The check is
                // only reached when the hull is valid.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Jsym demihull: closed Hull for hydrostatics; extended panels on outputs for Add Bridgedeck.");
            }

            // The project name is resolved together with the literal "HullFair1". The resulting
            // name is attached to the hull, panel and curve model objects.
            string vesselName = HullRhinoOutput.ResolveVesselName(projectName, "HullFair1");
            // The panels are split into categories using their names. Each group comes with a
            // parallel name list that is passed alongside it to ToPanelModelObjects.
            var panelGroups = HullRhinoOutput.SplitPanelsByCategory(result.Panels, result.PanelNames);

            var modelCurves = HullRhinoOutput.ToCurveModelObjects(result.Curves, result.CurveNames, vesselName);

            // Output indices 0 to 8 are written here in registration order. Each panel group is
            // labelled with its output nickname.
            DA.SetData(0, HullRhinoOutput.ToHullModelObject(result.Hull, vesselName));
            DA.SetData(1, result.IsValid);
            DA.SetDataList(2, HullRhinoOutput.ToPanelModelObjects(panelGroups.DeckPn, panelGroups.DeckPnNames, vesselName, "DeckPn"));
            DA.SetDataList(3, HullRhinoOutput.ToPanelModelObjects(panelGroups.TopsPn, panelGroups.TopsPnNames, vesselName, "TopsPn"));
            DA.SetDataList(4, HullRhinoOutput.ToPanelModelObjects(panelGroups.BottPn, panelGroups.BottPnNames, vesselName, "BottPn"));
            DA.SetDataList(5, HullRhinoOutput.ToPanelModelObjects(panelGroups.TranPn, panelGroups.TranPnNames, vesselName, "TranPn"));
            DA.SetDataList(6, HullRhinoOutput.ToPanelModelObjects(panelGroups.StemPn, panelGroups.StemPnNames, vesselName, "StemPn"));
            DA.SetDataList(7, HullRhinoOutput.ToPanelModelObjects(panelGroups.ChnePn, panelGroups.ChnePnNames, vesselName, "ChnePn"));
            DA.SetDataList(8, modelCurves);
            // The ISO metrics use the same hull, curves, panels and tolerance as the build. They
            // must run before Msg is written, because their summary line and notes are appended to
            // messages.
            var iso = HullIsoMetrics.ComputePlaning(
                result.Hull,
                result.Curves,
                result.CurveNames,
                result.Panels,
                result.PanelNames,
                tolerance);
            if (!string.IsNullOrEmpty(iso.SummaryLine)) messages.Add(iso.SummaryLine);
            foreach (var note in iso.Notes) messages.Add(note);
            // Msg is set only now, so it includes every note from the parser, the pipeline and the
            // ISO metrics.
            DA.SetDataList(9, messages);
            // The IsoVal list is written as ComputePlaning returns it. The pin text describes a
            // fixed order of six fields with blank strings for empty slots.
            DA.SetDataList(10, iso.Values);
            DA.SetDataList(11, HullRhinoOutput.ToCtrlPtModelObjects(result.NamedCtrlPts));
            // PointsJson holds the serialisation made right after the rescale, even when the hull
            // failed to close.
            DA.SetData(12, resolvedPointsJson);

            // A one-line status goes to the Rhino command line on every solve that reaches this
            // point, whether or not the hull is valid.
            RhinoApp.WriteLine(result.IsValid
                ? "Closed vessel created successfully"
                : "Vessel failed to close - fairing failed");
            // The full message list is passed to WriteStagesToRhino, after the Msg output has been
            // set.
            HullAsymClosure.WriteStagesToRhino(messages);
        }

        /// <summary>
        /// Clears outputs when the hull is skipped.
        /// </summary>
        private static void SkipOutputs(IGH_DataAccess DA, List<string> messages, string reason) =>
            FailOutputs(DA, messages, reason);

        /// <summary>
        /// Every output from 0 to 12 is set, so no stale data from a previous solve remains: null
        /// Hull, false Valid, empty model-object lists, an empty IsoVal list and an empty
        /// PointsJson. The reason is appended last, so it is the final Msg entry.
        /// </summary>
        private static void FailOutputs(IGH_DataAccess DA, List<string> messages, string reason,
            List<Brep> panels = null, List<Curve> curves = null)
        {
            DA.SetData(0, null);
            DA.SetData(1, false);
            var empty = new List<Grasshopper.Rhinoceros.Model.ModelObject>();
            DA.SetDataList(2, empty);
            DA.SetDataList(3, empty);
            DA.SetDataList(4, empty);
            DA.SetDataList(5, empty);
            DA.SetDataList(6, empty);
            DA.SetDataList(7, empty);
            DA.SetDataList(8, new List<Grasshopper.Rhinoceros.Model.ModelObject>());
            messages.Add(reason);
            DA.SetDataList(9, messages);
            // IsoVal is cleared with an empty object list, which matches its registration as a
            // generic parameter.
            DA.SetDataList(10, new List<object>());
            DA.SetDataList(11, new List<Grasshopper.Rhinoceros.Model.ModelObject>());
            // PointsJson is an empty string on skip or failure, as the output's description
            // states.
            DA.SetData(12, string.Empty);
        }
    }
}
