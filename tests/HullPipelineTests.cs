/*
 * Exercises the hull-fairing components and pipelines end to end. Each test either feeds a
 * named-points JSON template through a Grasshopper component with Run and reads outputs by
 * nickname, or calls HullPipeline and HullDisplacementPipeline directly on parsed control points.
 * Assertions cover validity flags, panel and curve counts and names, the order of STAGE messages,
 * and the messages left when a build is skipped or fails. The constructor ensures a Rhino document
 * exists before any component solves.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Rhinoceros.Model;
using RalvoNix.HullFairing;
using Rhino.Geometry;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    public class HullPipelineTests
    {
        // A ~12 m planing hull (mm) and a displacement hull with its three extra points, as Hull_Points JSON.
        const string Planing = "{\"Sh.B1\": \"{0, 0, 2200}\", \"Sh.B2\": \"{1500, 1500, 2100}\", \"Sh.S3\": \"{7000, 2000, 1900}\", \"Sh.S4\": \"{12000, 2000, 1900}\", "
            + "\"Ch.B2\": \"{2500, 1600, 500}\", \"Ch.S4\": \"{12000, 1750, 300}\", \"Bg.S3\": \"{6000, 0, -200}\", \"Bg.S4\": \"{12000, 0, -100}\", \"Bw.ang\": \"{1200, 0, 0}\", \"Tolerance\": 0.1}";
        /// <summary>
        /// The extra points are Ch.S3, Bg.B2 and Bg.B3; feeding the Planing string to HullDisp
        /// instead makes it skip with a planing-template message, as the last test checks.
        /// </summary>
        const string Displacement = "{\"Sh.B1\": \"{0, 0, 2400}\", \"Sh.B2\": \"{1500, 1400, 2300}\", \"Sh.S3\": \"{8000, 1900, 2100}\", \"Sh.S4\": \"{12000, 1800, 2100}\", "
            + "\"Ch.B2\": \"{2500, 1000, 900}\", \"Ch.S3\": \"{8000, 1500, 800}\", \"Ch.S4\": \"{12000, 1400, 900}\", \"Bg.B2\": \"{1500, 300, -300}\", \"Bg.B3\": \"{4000, 900, -500}\", "
            + "\"Bg.S3\": \"{8000, 900, -400}\", \"Bg.S4\": \"{12000, 700, 300}\", \"Bw.ang\": \"{1200, 0, -200}\", \"Tolerance\": 0.1}";

        /// <summary>
        /// A headless document is created only when none is active, so later test instances reuse
        /// the first one instead of creating more.
        /// </summary>
        public HullPipelineTests() { Rhino.RhinoDoc.ActiveDoc = Rhino.RhinoDoc.ActiveDoc ?? Rhino.RhinoDoc.CreateHeadless(null); }

        /// <summary>
        /// Inputs are set by nickname before a single solve, and the same component is returned so
        /// callers can read its outputs; hull type 0 is Planing, per the skip message checked in
        /// the last test.
        /// </summary>
        static GH_Component Run(GH_Component c, string points, int hullType, double loa, double boa, double depth)
        {
            Set(c, "Pts", points); Set(c, "HT", hullType); Set(c, "LOA", loa); Set(c, "BOA", boa); Set(c, "D", depth);
            Solve(c);
            return c;
        }

        /// <summary>
        /// First throws if no output has this nickname; AllData(true) flattens the tree skipping
        /// nulls, and the cast fails if any item is not a ModelObject.
        /// </summary>
        static List<ModelObject> Objects(GH_Component c, string nick) =>
            c.Params.Output.First(p => p.NickName == nick).VolatileData.AllData(true).Cast<ModelObject>().ToList();

        /// <summary>
        /// Message order is kept, so callers can check the sequence of stages as well as their
        /// count.
        /// </summary>
        static List<string> Stages(GH_Component c) => Out(c, "Msg").Cast<string>().Where(m => m.StartsWith("STAGE:")).ToList();

        [Fact]
        public void HullFair1_FairsTheNamedPointsIntoAClosedPlaningHull()
        {
            var c = Run(new PlaningHullFairingComponent(), Planing, 0, 12, 4, 2.4);
            Assert.Equal(true, Out(c, "Valid").Single());
            var hull = (Brep)Objects(c, "Hull").Single().Geometry;
            Assert.True(hull.IsSolid);
            // The hull must reach X = 12000 within 1, the largest X among the Planing template
            // points, so the transom end is not trimmed short.
            Assert.InRange(hull.GetBoundingBox(true).Max.X, 11999, 12001);
            foreach (var pins in new[] { "DeckPn", "TranPn" }) Assert.Single(Out(c, pins));
            // Two panels each match the _S and _P pairs named in the stage-order test below.
            foreach (var pins in new[] { "TopsPn", "BottPn", "ChnePn" }) Assert.Equal(2, Out(c, pins).Count);
            Assert.Equal(6, Out(c, "Val").Count);
            var badJson = new PlaningHullFairingComponent(); // a Json value that fails to parse leaves the unwired pin's own value
            Set(badJson, "Json", "{\"ChnA\": \"steep\"}");
            Assert.Equal(Out(c, "Val"), Out(Run(badJson, Planing, 0, 12, 4, 2.4), "Val"));
            Assert.Contains("\"Bw.ang\"", (string)Out(c, "PtsJSN").Single());
            // Five different stage phrases must each appear, one per build step from rails to the
            // closed vessel.
            Assert.Equal(5, Stages(c).Count(s => s.Contains("Rails built") || s.Contains("lofted") || s.Contains("Deck built") || s.Contains("Transom capped") || s.Contains("Vessel closed")));
        }

        [Fact]
        public void HullDisp_BuildsTheChineHullWithAFullWidthBottom_AndTheRoundBilgeSplitAtTheDatum()
        {
            var chine = Run(new DisplacementHullFairingComponent(), Displacement, 1, 12, 3.6, 2.9);
            Assert.Equal(true, Out(chine, "Valid").Single());
            // The part after the last '.' is checked, so the chine variant yields one Bottom panel
            // instead of an S/P pair.
            Assert.Equal(new[] { "Bottom" }, Objects(chine, "BottPn").Select(o => o.Name.Split('.').Last()));
            Assert.Equal(2, Out(chine, "ChnePn").Count);
            // Hull type 2 has no chine, so its topside and bottom each come back as a single
            // panel.
            var round = Run(new DisplacementHullFairingComponent(), Displacement, 2, 12, 3.6, 2.9);
            Assert.Empty(Out(round, "ChnePn"));
            Assert.Single(Out(round, "TopsPn"));
            Assert.Single(Out(round, "BottPn"));
            Assert.Equal(true, Out(round, "Valid").Single());
        }

        [Fact]
        public void ChineHeightFactor_AboveOneIsAPercentage()
        {
            var messages = new List<string>();
            // A factor of one or below passes unchanged with no message; 50 is divided by 100 to
            // give 0.5 and logs one note.
            Assert.Equal(0.4, HullPipeline.NormalizeChineHeightFactor(0.4, messages));
            Assert.Empty(messages);
            Assert.Equal(0.5, HullPipeline.NormalizeChineHeightFactor(50, messages));
            Assert.StartsWith("ChnHF 50 interpreted as 50%", messages.Single());
        }

        /// <summary>
        /// Parse messages go to a throwaway list and the out value is discarded.
        /// </summary>
        static HullControlPoints Points(string json) => HullNamedPointsParser.ParseJson(json, new List<string>(), out _);

        /// <summary>
        /// Only stemBlendF varies between callers; every other build argument is fixed and
        /// asymmetry is inactive.
        /// </summary>
        static HullPipeline.Result Planed(HullControlPoints cp, double stemBlendF = 0.6) =>
            HullPipeline.Build(cp, 0.5, 200, 15, 0.1, 4000, stemBlendF, 2, 1, 50, 1, 50, 1, 0, null, 0, 0, 0, HullAsymmetryParams.Inactive, false);

        [Fact]
        public void Pipelines_NamePanelsAndRailsAsTheOutputsSortThem_InStageOrder()
        {
            var r = Planed(Points(Planing));
            Assert.Equal(new[] { "Topside_S", "Topside_P", "Chine_S", "Chine_P", "Bottom_S", "Bottom_P", "Deck", "Transom" }, r.PanelNames);
            Assert.Equal(new[] { "Sheer_S", "Sheer_P", "Chine_OS", "Chine_OP", "Chine_IS", "Chine_IP", "Keel", "InterCrv_S", "InterCrv_P" }, r.CurveNames);
            // The second word of each STAGE message names the stage, so "STAGE: Vessel failed…"
            // yields "Vessel".
            var stages = r.Messages.Where(m => m.StartsWith("STAGE:")).Select(m => m.Split(' ')[1]).ToArray();
            Assert.Equal(new[] { "Rails", "Shell", "Stem", "Deck", "Transom", "Vessel" }, stages);
            var d = HullDisplacementPipeline.BuildStage1(Points(Displacement), HullDisplacementPipeline.Variant.DisplacementChine, 0.05, 0.15, 200, -15,
                true, 3600, 0.1, 0.6, 0, 50, 1, 50, 1, 0, null, 0, 0, 0, null, false, null, null, null);
            // The displacement chine variant adds the three Bilge curves between the chine rails
            // and the inter curves.
            Assert.Equal(new[] { "Sheer_S", "Sheer_P", "Chine_OS", "Chine_OP", "Chine_IS", "Chine_IP", "Bilge_S", "Bilge_P", "Bilge_C", "InterCrv_S", "InterCrv_P" }, d.CurveNames);
        }

        [Fact]
        public void Stem_BlendsBowEndsThatStandApart()
        {
            var cp = Points(Planing);
            cp.StemSheerB = new Point3d(0, 150, 2200); // a stem with some width: the sides no longer meet
            var r = Planed(cp);
            // Stem_Top is absent from the base panel list, so its presence shows the stem blend
            // step ran.
            Assert.Contains("Stem_Top", r.PanelNames);
            Assert.Contains(r.Messages, m => m.StartsWith("STAGE: Stem closed with"));
        }

        [Fact]
        public void Pipelines_ReportWhatStopsThem()
        {
            var cp = Points(Planing);
            cp.BowAngleA = cp.StemSheerB; // no bow angle line
            var r = Planed(cp);
            Assert.False(r.IsValid);
            Assert.Contains(r.Messages, m => m.StartsWith("Hull build failed: BowAngleA and StemSheerB are coincident"));
            // Even on failure the Vessel stage message comes last.
            Assert.Equal("STAGE: Vessel failed to close — the pipeline stopped.", r.Messages.Last());

            // Hull type 1 sent to the planing component is refused with a skip message and Valid
            // false, not a partial build.
            var c = Run(new PlaningHullFairingComponent(), Planing, 1, 12, 4, 2.4);
            Assert.Equal(false, Out(c, "Valid").Single());
            Assert.Contains("Skipped: HullType 1 is not Planing (0) — use HullDisp.", Out(c, "Msg"));
            var d = Run(new DisplacementHullFairingComponent(), Planing, 1, 12, 4, 2.4);
            Assert.Contains(Out(d, "Msg").Cast<string>(), m => m.StartsWith("Skipped: planing template points"));
        }
    }
}
