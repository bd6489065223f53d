/*
 * Tests the hull structure components on lofted surfaces in a headless document. SurfacePanel
 * splits a named surface into panels and stringer seams using a zone row matched by name prefix.
 * StringerSurface sweeps and weighs stringers on those seams. MaterialWeight weighs panels by zone
 * material and adds stringer rows. Transverse trims bulkheads to a closed hull. Components are
 * chained with Wire and solved in order. The zone, spacing-modifier, material and stringer-spec
 * parsers are also called directly.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Rhinoceros.Model;
using RalvoNix.Structure;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor's headless document is created
    /// before every test.
    /// </summary>
    public class StructureTests
    {
        // Named panels and members are model objects of the active document.
        public StructureTests() { Rhino.RhinoDoc.CreateHeadless(null); }

        // Open loft through straight sections from a to b at each x: one grid face.
        private static ModelObject Surface(string name, (double Y, double Z) a, (double Y, double Z) b, params double[] xs) =>
            new ModelObject(null, new ObjectAttributes { Name = name }, Brep.CreateFromLoft(xs.Select(x => (Curve)new PolylineCurve(new[]
                { new Point3d(x, a.Y, a.Z), new Point3d(x, b.Y, b.Z) })), Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0]);

        /// <summary>
        /// Each section runs from (y 0, z -300) to (y 1200, z 0), a girth of √(1200² + 300²) ≈
        /// 1236.9 mm, lofted through x 0, 3000, 6000 and 9000.
        /// </summary>
        private static ModelObject Bottom() => Surface("Bottom_S", (0, -300), (1200, 0), 0, 3000, 6000, 9000);

        /// <summary>
        /// The "bottom" prefix matches "Bottom_S". A 450 mm spacing over 1236.9 mm is 2.75
        /// divisions, which becomes 3 equal panels of 412.3 mm.
        /// </summary>
        private const string BottomCfg = "{\"zone\": \"Bottom\", \"prefixes\": \"bottom\", \"spacing_mm\": 450, \"spacing_modifier\": \"equidistant\"}";
        /// <summary>
        /// Thickness method: weight is area × 6 mm × 2660 kg/m³.
        /// </summary>
        private const string BottomMat = "{\"zone\": \"Bottom\", \"prefixes\": \"bottom\", \"method\": \"thickness\", \"T_mm\": 6, \"density_kg_m3\": 2660, \"resolved\": true}";

        /// <summary>
        /// Always uses the Bottom zone row; the surfaces are the only thing a test changes.
        /// </summary>
        private static GH_Component Panels(params ModelObject[] sf)
        {
            var c = new SurfacePanelComponent();
            Set(c, "SF", sf.Cast<object>().ToArray());
            Set(c, "CfgJSN", BottomCfg);
            return c;
        }

        /// <summary>
        /// The source comes first here, the other way round from Wire in RigTests.
        /// </summary>
        private static void Wire(GH_Component from, string output, GH_Component to, string input) =>
            In(to, input).AddSource(from.Params.Output.First(p => p.NickName == output));

        private static List<ModelObject> Objects(GH_Component c, string nick)
        {
            var data = c.Params.Output.First(p => p.NickName == nick).VolatileData;
            // Uses `as` rather than a cast, so items that are not ModelObjects become null and a
            // test can filter them out.
            return data.Paths.SelectMany(p => data.get_Branch(p).Cast<object>()).Select(g => g as ModelObject).ToList();
        }

        private static string Name(ModelObject mo) => mo.Name;

        [Fact]
        public void SurfacePanel_DividesEquallyAcrossTheGirth_AndNamesPanelsAndSeams()
        {
            var c = Panels(Bottom());
            Solve(c);
            // Panels take the surface name plus a two-digit index.
            Assert.Equal(new[] { "Bottom_S00", "Bottom_S01", "Bottom_S02" }, Objects(c, "SF").Select(Name));
            // Three panels leave two inner seams, named with "_Str" and an index.
            Assert.Equal(new[] { "Bottom_S_Str00", "Bottom_S_Str01" }, Objects(c, "GE").Where(g => g != null).Select(Name));
            Assert.Contains(Out(c, "Msg").Cast<string>(), m => m.Contains("-> 3 panels of 412.3 each"));
            var areas = Objects(c, "SF").Select(mo => AreaMassProperties.Compute((Brep)mo.Geometry).Area).ToList();
            // Each panel is a third of 9000 × 1236.9 mm², about 3.711e6 mm², within 100 mm².
            Assert.All(areas, a => Assert.InRange(a, 9000 * 1236.9 / 3 - 100, 9000 * 1236.9 / 3 + 100));
        }

        [Fact]
        public void StringerSurfaces_WeighEachStringerAsAreaTimesLengthTimesDensity()
        {
            var p = Panels(Bottom()); var s = new StringerSurfaceComponent();
            Wire(p, "SF", s, "SF"); Wire(p, "GE", s, "GE");
            // T_80x50x6 has a section of 80×6 + 50×6 = 780 mm².
            Set(s, "Spec", "T_80x50x6"); Set(s, "Dens", 2660.0);
            Solve(p, s);
            var jd = Out(s, "Jd").Cast<string>().ToList();
            Assert.Equal(2, jd.Count);
            Assert.All(jd, row => Assert.Contains("\"Weight\": 18.26", row)); // 780 mm2 x 8.8 m x 2660 kg/m3
            // One closed envelope solid for each of the two stringers.
            Assert.Equal(2, Out(s, "Env").Count(b => ((Brep)b).IsSolid));
        }

        [Fact]
        public void MaterialWeight_WeighsPanelsByTheirZone_AndAddsTheStringers()
        {
            var p = Panels(Bottom()); var w = new MaterialWeightComponent();
            // Weighs the WH output of the panels, not the SF output.
            Wire(p, "WH", w, "SF");
            Set(w, "MatJSN", BottomMat);
            // A ready-made stringer row of 20 kg, which is added to the panel weight in the
            // summary.
            Set(w, "Str", "{\"Item\": \"Bottom_S_Str\", \"Weight\": 20, \"CoG\": \"4500,600,1000\"}");
            Solve(p, w);
            // 9 m × 1.2369 m ≈ 11.13 m², × 0.006 m × 2660 ≈ 177.67 kg.
            Assert.Contains("\"Weight\": 177.67", (string)Out(w, "Jd").Single()); // 11.13 m2 x 6 mm x 2660
            // 177.67 + 20 kg of stringer.
            Assert.Contains("\"Weight\": 197.67", (string)Out(w, "Js").Single());
            var none = new MaterialWeightComponent(); Wire(p, "WH", none, "SF");
            Solve(p, none);
            // With no MatJSN wired, the component raises a warning rather than weighing anything.
            Assert.Contains("No material rows. Wire MatJSN from ReadMaterialAlloc.py.", none.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void Transverse_TrimsABulkheadToTheHullAndLabelsItsStation()
        {
            // The hull section: keel at z -300, chines at ±1200 on z 0, and deck edge at ±1400 on
            // z 1200. The last point closes the polygon.
            var sec = new[] { (0.0, -300.0), (1200, 0), (1400, 1200), (-1400, 1200), (-1200, 0), (0, -300) };
            var hull = Brep.CreateFromLoft(new[] { 0.0, 9000 }.Select(x => (Curve)new PolylineCurve(sec.Select(q => new Point3d(x, q.Item1, q.Item2)))),
                Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0].CapPlanarHoles(0.001);
            var t = new TransverseComponent();
            // Station lines at z 1300 run past the hull on both sides (y ±1600), so the bulkhead
            // is cut by the hull alone.
            ModelObject Station(double x) => new ModelObject(Rhino.RhinoDoc.ActiveDoc, new ObjectAttributes(), new LineCurve(new Point3d(x, -1600, 1300), new Point3d(x, 1600, 1300)));
            // Each input takes a station at a different x; only the bulkhead at 3500 is checked.
            Set(t, "WT", Station(1500)); Set(t, "BH", Station(3500)); Set(t, "FR", Station(5500)); Set(t, "FL", Station(8000));
            Set(t, "Ves", hull);
            Set(t, "MetJSN", "{\"bulkhead_t_mm\": 6, \"density\": 2660}");
            Set(t, "Json", "{\"Sole Height\": 200, \"Deck Offset\": 150, \"Corner Radius\": 50, \"Hull Offset\": 150}");
            Solve(t);
            var bh = Objects(t, "BH O").Single();
            Assert.Equal("BHD3500", bh.Name);
            double area = AreaMassProperties.Compute((Brep)bh.Geometry).Area;
            // The triangle below the chines is 0.5 × 2.4 × 0.3 = 0.36 m², and the trapezoid above
            // is 2.6 × 1.2 = 3.12 m². The offsets in Json leave the bulkhead at the full section.
            Assert.InRange(area, 3.48e6 - 1000, 3.48e6 + 1000); // the hull's section: 0.36 + 3.12 m2
            // The station label is a TextEntity named with "bh" and a two-digit count.
            Assert.Contains(Objects(t, "Anno"), a => a.Name == "bh01" && a.Geometry is TextEntity);
        }

        [Fact]
        public void ZoneRows_MatchByTheLongestPrefix()
        {
            var rows = PanelConfigJson.ParseAll(new[] {
                "{\"zone\": \"Top\", \"prefixes\": \"top\", \"spacing_mm\": 400}",
                "{\"zone\": \"Topside\", \"prefixes\": \"topside\", \"spacing_mm\": 500}",
                "{\"spacing_mm\": 300}" }, null);
            // "Topside_S" starts with both "top" and "topside", so the longer prefix wins.
            // Prefixes match regardless of case.
            Assert.Equal("Topside", PanelConfigJson.MatchByName("Topside_S", rows).Zone);
            // "TopPanel" starts only with "top".
            Assert.Equal("Top", PanelConfigJson.MatchByName("TopPanel", rows).Zone);
            // No prefix matches, which gives null rather than a default row.
            Assert.Null(PanelConfigJson.MatchByName("Deck_S", rows));
            Assert.Equal(2, rows.Count); // the row with no zone is left out
        }

        [Fact]
        public void SpacingModifiers_ChooseTheDivisionAndDatum()
        {
            var msgs = new List<string>();
            // A message list is passed in; known modifiers add nothing to it.
            Assert.Equal(PanelDivision.FromPlane, PanelSpacingModifier.Resolve("CL", null, Plane.Unset, msgs).Division);
            // "Parallel to CL plane" uses the world ZX plane, whose normal is the Y axis.
            Assert.Equal(Plane.WorldZX.Normal, PanelSpacingModifier.Resolve("parallel to CL plane", null, Plane.Unset, msgs).Plane.Normal);
            // "te" is accepted for the top edge.
            Assert.Equal(PanelDivision.TopEdge, PanelSpacingModifier.Resolve("te", null, Plane.Unset, msgs).Division);
            Assert.Equal(PanelDivision.None, PanelSpacingModifier.Resolve("undivided", null, Plane.Unset, msgs).Division);
            Assert.Empty(msgs);
            // An unknown word is not resolved and adds one message naming the equidistant
            // fallback.
            Assert.False(PanelSpacingModifier.Resolve("zigzag", null, Plane.Unset, msgs).Resolved);
            Assert.Equal("Unknown spacing modifier \"zigzag\"; using equidistant.", msgs.Single());
            // An integer outside the known divisions reads as None.
            Assert.Equal(PanelDivision.None, SurfacePanelDivider.ParseDivision(7, msgs));
        }

        [Fact]
        public void MaterialRows_PickTheWeightMethod_AndRejectAResolvedRowWithoutItsNumbers()
        {
            Assert.True(MaterialRowJson.TryParse(BottomMat, out var thick, out _));
            Assert.Equal(WeightMethod.Thickness, thick.Method);
            // The method name is matched regardless of case, and "resolved" may be the string
            // "true" rather than a bool.
            Assert.True(MaterialRowJson.TryParse("{\"zone\": \"Deck\", \"method\": \"Areal\", \"DA_kg_m2\": 9.5, \"resolved\": \"true\"}", out var areal, out _));
            Assert.Equal(WeightMethod.Areal, areal.Method);
            // A resolved areal row with no DA_kg_m2 is refused, and the message names the zone.
            Assert.False(MaterialRowJson.TryParse("{\"zone\": \"Deck\", \"method\": \"areal\", \"resolved\": true}", out _, out var err));
            Assert.Equal("Zone 'Deck' is areal but has no positive DA_kg_m2.", err);
        }

        [Fact]
        public void StringerSpecs_ParseTeeAndFlatBar_AndRefuseOtherShapes()
        {
            Assert.True(StringerSpec.TryParse("T_80x50x6", out var t, out _));
            // T_HxWxT reads as height 80 and width 50.
            Assert.Equal((StringerSection.T, 80.0, 50.0), (t.Type, t.Height, t.Width));
            Assert.True(StringerSpec.TryParse("FLAT_BAR_60x6", out var f, out _));
            // FLAT_BAR_HxT reads as type F; its second number is the web thickness, not a width.
            Assert.Equal((StringerSection.F, 60.0, 6.0), (f.Type, f.Height, f.WebThickness));
            Assert.False(StringerSpec.TryParse("Z_80x50x6", out _, out var err));
            // Only T, L and F are accepted; the error repeats the whole spec.
            Assert.Equal("Spec type must be T, L, or F: Z_80x50x6", err);
        }
    }
}
