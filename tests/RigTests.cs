/*
 * Tests the rig components in a headless Rhino document. RigFrame lays out members, labels and a
 * frame JSON from eight named points, a Jrig row and a mast section. RigBuild is wired to that
 * frame and sweeps spars, spreaders and wires, then writes weight rows. Sails lofts sails from the
 * frame's lines. The helpers build named inputs and read outputs by parameter nickname, and Solve
 * always gets the frame before any component fed from it. The Jrig, size and config readers are
 * also called directly, with no component.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Rhinoceros.Model;
using RalvoNix.Engineering;
using RalvoNix.Rig;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    public class RigTests
    {
        /// <summary>
        /// Reuses the active document, or creates a headless one and sets it as ActiveDoc, so every
        /// ModelObject that Named makes shares one document.
        /// </summary>
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc ?? (RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null));

        // A 16 m masthead sloop, +X aft, starboard chainplate at +Y (mm).
        private static readonly (string Name, Point3d At)[] Points =
        {
            ("Mast head", new Point3d(0, 0, 16000)), ("Mast Collar", new Point3d(0, 0, 1000)), ("Gooseneck", new Point3d(0, 0, 2000)),
            ("Mains'l Clew", new Point3d(5000, 0, 2200)), ("Fores'l Tack", new Point3d(-4500, 0, 1000)),
            ("Fores'l Clew", new Point3d(1200, 0, 1300)), ("Backstay ChainPl", new Point3d(6500, 0, 1100)),
            ("Shroud ChainPl", new Point3d(400, 1600, 1000)),
        };

        /// <summary>
        /// Most lengths in this row are read as cm and turned into mm. For example, "Clew ht" 40
        /// reads as 400 mm and "Batten T" 0.8 as an 8 mm batten width in the SailConfig test.
        /// </summary>
        private const string Jrig = "{\"Spreaders\": 2, \"Caps to Masthead\": 60, \"Forestay to Masthead\": 50, \"Mast Bury\": 100,"
            + " \"Masthead Crane Length\": 15, \"Babystay\": false, \"Single Lowers\": true, \"Forward Lowers\": false,"
            + " \"Inner Shroud width F\": 0.5, \"Masthead dist\": 250, \"Tack dist\": 150, \"Stays'l overlap\": 1.1,"
            + " \"Sheeting Angle\": 8, \"Clew ht\": 40, \"Number of Battens\": 4, \"Batten T\": 0.8, \"Batten Ht\": 2.5}";

        /// <summary>
        /// Components find rig points and sections by this Name attribute, so the names must match
        /// the ones the components look for.
        /// </summary>
        private static object Named(string name, GeometryBase g) => new ModelObject(Doc, new ObjectAttributes { Name = name }, g);

        /// <summary>
        /// Passing a name drops that one point, which makes RigFrame report it as missing.
        /// </summary>
        private static object[] RigPoints(string skip = null) =>
            Points.Where(p => p.Name != skip).Select(p => Named(p.Name, new Rhino.Geometry.Point(p.At))).ToArray();

        // A solid 1 mm thick octagonal section, a long and b wide, away from the rig.
        private static object Section(string name, double a, double b)
        {
            // k runs from 0 to 8, and the point at k = 8 (angle 2π) repeats k = 0, which closes
            // the polyline. The centre sits at x 30000, so the section never touches the rig; a
            // spans X and b spans Y.
            Curve Octagon(double z) => new PolylineCurve(Enumerable.Range(0, 9).Select(k =>
                new Point3d(30000 + a / 2 * System.Math.Cos(k * System.Math.PI / 4), b / 2 * System.Math.Sin(k * System.Math.PI / 4), z)));
            // Lofts the two octagons 1 mm apart, takes the single loft result and caps both ends,
            // which gives a closed solid that the components read as a section shape.
            return Named(name, Brep.CreateFromLoft(new[] { Octagon(0), Octagon(1) }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0].CapPlanarHoles(0.001));
        }

        /// <summary>
        /// Fills all three RigFrame inputs without solving. The shared Jrig row is used unless the
        /// test passes its own rows, and the 240 x 140 mast section is always set.
        /// </summary>
        private static GH_Component Frame(string skip = null, params string[] jrig)
        {
            var c = new RigFrameComponent();
            Set(c, "RigPts", RigPoints(skip));
            Set(c, "Jrig", jrig.Length > 0 ? jrig : new object[] { Jrig });
            Set(c, "Sect", Section("mast section", 240, 140));
            return c;
        }

        /// <summary>
        /// Connects a named output of one component to a named input of another. The source must
        /// come first in Solve so that its data exists when the target runs.
        /// </summary>
        private static void Wire(GH_Component to, string input, GH_Component from, string output) =>
            In(to, input).AddSource(from.Params.Output.First(p => p.NickName == output));

        /// <summary>
        /// Flattens every branch of the output and reads each item's Name. The Cast throws if an
        /// item is not a ModelObject.
        /// </summary>
        private static List<string> Names(GH_Component c, string nick)
        {
            var data = c.Params.Output.First(p => p.NickName == nick).VolatileData;
            return data.Paths.SelectMany(p => data.get_Branch(p).Cast<ModelObject>()).Select(m => m.Name).ToList();
        }

        private static List<string> Texts(GH_Component c, string nick) => Out(c, nick).Cast<string>().ToList();

        /// <summary>
        /// Fails the test at once if the row is not JSON, so later key lookups never see a null
        /// root.
        /// </summary>
        private static Dictionary<string, object> Obj(string json)
        {
            Assert.True(MiniJson.TryParse(json, out object root, out _));
            return MiniJson.AsObject(root);
        }

        /// <summary>
        /// A missing "Weight" gives NaN, so any numeric compare against it fails rather than
        /// passing on 0.
        /// </summary>
        private static double Kg(string row) => MiniJson.Num(Obj(row), "Weight", double.NaN);

        [Fact]
        public void RigFrame_LaysOutEveryMemberFromTheNamedPoints()
        {
            var c = Frame();
            Solve(c);
            // Four curves in a fixed order: mast, forestay, boom and backstay.
            Assert.Equal(new[] { "Mast Crv", "Foresty Crv", "Boom Crv", "BackSty Crv" }, Names(c, "Crv O"));
            var lines = Names(c, "Lines");
            Assert.Equal(20, lines.Count);
            // Spr1 appears twice because each spreader gets a starboard and a port line.
            Assert.Equal(2, lines.Count(n => n == "Spr1"));
            Assert.Contains("Innerstay", lines);
            Assert.Equal(12, Names(c, "LblAD O").Count);
            // The frame output is one JSON string, read back into a RigFrame to check members by
            // Id.
            Assert.True(RigJson.TryReadFrame(Texts(c, "Frame").Single(), out RigFrame frame, out _));
            Assert.Equal(16000, frame.FindMember("Mast").LengthMm, 0);
            // MastLengthMm equals the 240 mm long axis of the mast section, not the 16000 mm spar
            // length checked above.
            Assert.Equal(240, frame.MastLengthMm);
            // Port members mirror the starboard ones in the centreline plane.
            var s = frame.FindMember("V1", "S").Centreline; var p = frame.FindMember("V1", "P").Centreline;
            // Mirrored about the XZ plane, so Y changes sign; checked to 6 decimal places.
            Assert.Equal(-s.PointAtStart.Y, p.PointAtStart.Y, 6);
            Assert.Contains("Rig frame: 2 spreaders, lowers code 2, 20 members, 30 nodes.", Texts(c, "Msg"));
        }

        [Fact]
        public void RigFrame_ReportsAMissingPointAndABadJrigRow()
        {
            // Drops the shroud chainplate and adds a cut-off second Jrig row. Items are counted
            // from 0, so that row is "item 1".
            var c = Frame("Shroud ChainPl", Jrig, "{\"Spreaders\": 2,");
            Solve(c);
            // A missing point stops the frame entirely rather than giving a partial one.
            Assert.Empty(Out(c, "Frame"));
            var msg = Texts(c, "Msg");
            Assert.Contains("Missing rig points on G-rig-pts: Shroud ChainPl. Name the points exactly like this.", msg);
            // msg[1] pins the order: the missing-point message comes first, then the Jrig parse
            // error.
            Assert.StartsWith("Jrig item 1 is not JSON:", msg[1]);
        }

        [Fact]
        public void RigBuild_BuildsAndWeighsTheRig_SizingUnsizedWiresByRuleOfThumb()
        {
            var frame = Frame();
            var c = new RigBuildComponent();
            Wire(c, "Frame", frame, "Frame");
            // The four section names select mast, boom, spreader and headstay shapes from one list
            // input.
            Set(c, "Sect", Section("mast section", 240, 140), Section("boom section", 200, 90), Section("spreader", 90, 30), Section("headstay", 40, 24));
            // MatMst is a single object while MatSpr is an array of objects, so both forms of
            // material row are exercised.
            Set(c, "MatMst", "{\"name\": \"alu\", \"density_kg_m3\": 2700}");
            Set(c, "MatSpr", "[{\"name\": \"alu\", \"density_kg_m3\": 2700}]");
            Set(c, "MatBm", "{\"name\": \"x\"}");
            // V1 has its own member row and falls in the verticals group; V0 is covered only by
            // the group row.
            Set(c, "Sizes", "{\"group\": \"verticals\", \"dia\": 10}", "{\"member\": \"V1\", \"dia\": 12}");
            Solve(frame, c);
            Assert.Equal(new[] { "Mast", "Boom", "Headstay foil" }, Names(c, "Spar O"));
            Assert.Equal(8, Names(c, "Sprd O").Count);
            Assert.Equal(10, Names(c, "Shrd O").Count);
            Assert.Equal(new[] { "Forestay", "Backstay", "Innerstay" }, Names(c, "Stay O"));
            var msg = Texts(c, "Msg");
            // Diagonals and stays have no size row, so they fall back to 14 mm, which is 140 mm
            // (the b width of the mast section) divided by 10.
            Assert.Contains("No size for Forestay, Backstay, D0 S, D1 S, D2 S, Innerstay, D0 P, D1 P, D2 P - rule of thumb 14 mm (a tenth of the mast section width).", msg);
            // The boom material has no density, so it is reported and the boom weighs 0.
            Assert.Contains("MatBm has no positive density_kg_m3.", msg);
            Assert.Contains("No material wired for Boom - they weigh 0.", msg);

            // Each wire weighs as its pipe (16-sided) in stainless; V1 takes its member row, V0 the group row.
            var rows = Texts(c, "Jd").ToDictionary(r => MiniJson.Str(Obj(r), "Item"), Kg);
            // Area of a regular 16-gon with circumradius dia/2 is 8 r² sin(π/8), times 7930e-9
            // kg/mm³ of stainless. For dia 12 this is about 110.2 mm² and 8.74e-4 kg/mm, so 4820
            // mm of V1 weighs about 4.21 kg.
            double Pipe(double dia) => 8 * dia * dia / 4 * System.Math.Sin(System.Math.PI / 8) * 7930e-9;
            Assert.Equal(Pipe(12) * 4820, rows["V1 S"], 1);
            Assert.Equal(Pipe(10) * 4811, rows["V0 S"], 1);
            Assert.Equal(0, rows["Boom"]);
            // The summary row's weight is the sum of all detail rows, to one decimal place.
            Assert.Equal(rows.Values.Sum(), Kg(Texts(c, "Js").Single()), 1);
            Assert.Single(Names(c, "Anno"));
        }

        [Fact]
        public void RigBuild_SweepsAHollowMastSectionAsATube()
        {
            // A closed rectangle centred on the origin; the last point repeats the first.
            Curve Rect(double a, double b) => new PolylineCurve(new[] { new Point3d(-a / 2, -b / 2, 0), new Point3d(a / 2, -b / 2, 0),
                new Point3d(a / 2, b / 2, 0), new Point3d(-a / 2, b / 2, 0), new Point3d(-a / 2, -b / 2, 0) });
            var frame = Frame();
            var c = new RigBuildComponent();
            Wire(c, "Frame", frame, "Frame");
            // Two nested loops make one planar face with a hole: the 180 x 100 outside and the 174
            // x 94 inside leave a 3 mm wall.
            Set(c, "Sect", Named("mast tube", Brep.CreatePlanarBreps(new[] { Rect(180, 100), Rect(174, 94) }, 0.001)[0]));
            Set(c, "MatMst", "{\"name\": \"alu\", \"density_kg_m3\": 2700}");
            Solve(frame, c);
            var mast = Obj(Texts(c, "Jd").First(r => MiniJson.Str(Obj(r), "Item") == "Mast"));
            // 18000 - 16356 = 1644 mm².
            const double ring = 180 * 100 - 174 * 94; // mm2, the 3 mm wall
            // Area in the row is in m², so ×1e6 gives mm²; within ±3 % of the ring.
            Assert.InRange(MiniJson.Num(mast, "Area", 0) * 1e6, ring * 0.97, ring * 1.03);
            // Weight ÷ (area in m² × Length × 2700) must be about 1, which checks the weight comes
            // from the ring area and shows Length is in metres.
            Assert.InRange(MiniJson.Num(mast, "Weight", 0) / (ring * 1e-6 * MiniJson.Num(mast, "Length", 0) * 2700), 0.97, 1.03);
        }

        [Fact]
        public void Sails_LoftsMainForeAndStaysailWithBattensAndAreas()
        {
            var frame = Frame();
            var c = new SailsComponent();
            Set(c, "RigPts", RigPoints());
            // The sails take the frame's Lines output as their rig curves, so the frame is solved
            // first.
            Wire(c, "RigCrv", frame, "Lines");
            Set(c, "Jrig", Jrig);
            Set(c, "MatMain", "{\"name\": \"Dacron\", \"DA_kg_m2\": 0.35}");
            Solve(frame, c);
            Assert.Equal(new[] { "Main S'l", "Fore s'l", "Stay s'l" }, Names(c, "Sail O"));
            // Four battens, matching "Number of Battens" in Jrig.
            Assert.Equal(4, Names(c, "Batt O").Count);
            // One sheet per sail.
            Assert.Equal(3, Out(c, "Sheets").Count);
            var text = Texts(c, "SailTxt");
            Assert.StartsWith("Mains'l A : ", text[0]);
            Assert.Contains("Total SA : ", text.First(t => t.StartsWith("Total")));
            // The total sail area is the number after the colon in SailJ, with the trailing
            // newline and brace trimmed, parsed invariantly.
            double total = double.Parse(Texts(c, "SailJ").Single().Split(':')[1].Trim(' ', '\n', '}'), System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(total, 60, 140);
            var jd = Texts(c, "Jd");
            // Token 3 of "Mains'l A : …" is the main's area with its "m2" unit trimmed. The
            // expected weight is 0.35 kg/m², times 1.7, times that area.
            Assert.Equal(0.35 * 1.7 * double.Parse(text[0].Split(' ')[3].TrimEnd('m', '2'), System.Globalization.CultureInfo.InvariantCulture), Kg(jd[0]), 1);
            // Only the main has a material, so the foresail is reported and weighs 0.
            Assert.Contains("Fore s'l has no material wired - it weighs 0.", Texts(c, "Msg"));
            Assert.Contains("Jrig has no 'Mains'l Twist F' - using 0.", Texts(c, "Msg"));
        }

        [Fact]
        public void RigConfig_ReadsKeysInAnySpellingAndTurnsCmToMm()
        {
            var msg = new List<string>();
            // Keys match regardless of case, and a "<cm>" suffix is allowed. Rows may be objects,
            // arrays of objects or objects nested under "rig". The second item has a key that is
            // not used.
            var c = RigConfig.Parse(new[] { "[{\"caps to masthead <cm>\": 60}, {\"rig\": {\"SPREADERS\": 0, \"Single Lowers\": 1, \"Forward Lowers\": true, \"Mast Bury\": 50}}]", "{\"Spreader\": 3}" }, msg);
            // 60 cm becomes 600 mm.
            Assert.Equal(600, c.CapsToMastheadMm);
            Assert.Equal(500, c.MastBuryMm);
            // Spreaders 0 is raised to the minimum of 1 and reported.
            Assert.Equal(1, c.Spreaders);
            // With both Single Lowers and Forward Lowers on, the lowers code is 4. The frame test
            // shows code 2 for single lowers alone.
            Assert.Equal(4, c.LowersMask);
            Assert.Contains("Spreaders must be at least 1 - using 1.", msg);
            Assert.Contains("Jrig has no 'Forestay to Masthead' - using 0.", msg);
            Assert.Contains("Jrig key 'Spreader' is not used by the rig.", msg);
            Assert.StartsWith("Single Lowers and Forward Lowers are both on.", msg.First(m => m.StartsWith("Single")));
        }

        [Fact]
        public void SailConfig_ReadsSailKeysCmToMmAndNotesMissingOnes()
        {
            var msg = new List<string>();
            // Three items: the shared Jrig, an array nesting sail keys under "sails", and text
            // that is not JSON.
            var s = SailConfig.Parse(new[] { Jrig, "[{\"sails\": {\"Mains'l Twist F\": 0.4, \"Mainsl Headboard W <cm>\": 20}}]", "not json" }, msg);
            Assert.Equal(4, s.NumberOfBattens);
            // "Batten T" 0.8 cm becomes 8 mm, checked to 9 places.
            Assert.Equal(8, s.BattenWidthMm, 9);
            Assert.Equal(400, s.ClewHtMm);
            Assert.Equal(2500, s.MastheadDistMm);
            // The headboard width "20 <cm>" comes from the nested "sails" object.
            Assert.Equal(200, s.HeadboardWidthMm);
            Assert.Equal(0.4, s.MainTwistF);
            Assert.Equal(1.1, s.StaysailOverlapF);
            // An exact list, so it pins both the order and the count: the parse error first, then
            // the missing keys, each noted once.
            Assert.Equal(new[] { "Jrig item 2 is not JSON: bad value at 0", "Jrig has no 'Boom Angle' - using 0.", "Jrig has no 'Heads'l Twist F' - using 0." }, msg);
        }

        [Fact]
        public void Sizes_MemberRowBeatsGroupRow_BadRowsAreSkipped()
        {
            var msg = new List<string>();
            // "Verticals" and "v1" differ in case from the member's group and Id, and still match.
            // The {"dia": 5} row has neither member nor group.
            var rows = RigJson.ReadSizes(new[] { "{\"group\": \"Verticals\", \"dia\": 10}", "[{\"member\": \"v1\", \"dia\": 12, \"spec\": \"1x19\"}, {\"dia\": 5}]",
                "{\"member\": \"D0\", \"dia\": -1}", "{\"member\": \"D1\", \"dia\": 0}" }, msg);
            var v1 = new RigMember { Id = "V1", Group = "verticals" };
            // For V1, its member row (12) wins over its group row (10).
            Assert.Equal(12, RigJson.Resolve(v1, rows).DiameterMm);
            Assert.Equal("1x19", RigJson.Resolve(v1, rows).Spec);
            Assert.Equal(10, RigJson.Resolve(new RigMember { Id = "V0", Group = "verticals" }, rows).DiameterMm);
            // D1's row with dia 0 is dropped without a message (only two messages are expected),
            // and no diagonals row exists, so Resolve gives null.
            Assert.Null(RigJson.Resolve(new RigMember { Id = "D1", Group = "diagonals" }, rows));
            Assert.Equal(new[] { "Sizes row has neither \"member\" nor \"group\" - skipped.", "Sizes row for D0 has a negative dia - skipped." }, msg);
        }
    }
}
