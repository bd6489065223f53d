/*
 * Tests the hull fairing tools. The JSON packer names keys after wired controls. JsonKey cleaning
 * strips unit tags, and the flat HullJsonSimple reader and writer must round-trip. The lines-plan
 * builder cuts a small lofted hull into named stations, waterlines and datums on their layers. The
 * nacelle component hangs a solid under a wetdeck surface and unions it onto the vessel. Pack,
 * Lines and Nacelles each set up one component, solve it in a fresh document and return it for
 * assertions on its outputs.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Rhinoceros.Model;
using RalvoNix.Common.Json;
using RalvoNix.HullFairing;
using Rhino.Geometry;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    public class HullFairingTests
    {
        // A closed lofted hull (mm), bow at x = 0 with its forefoot above the DWL, transom at x = 10000.
        static Brep Hull() => Brep.CreateFromLoft(new[]
        {
            new[] { (0.0, 0.0, 400.0), (0, 200, 600), (0, 300, 1400), (0, -300, 1400), (0, -200, 600) },
            new[] { (2500.0, 0.0, -350.0), (2500, 900, 0), (2500, 1200, 1400), (2500, -1200, 1400), (2500, -900, 0) },
            new[] { (5000.0, 0.0, -450.0), (5000, 1150, -50), (5000, 1400, 1400), (5000, -1400, 1400), (5000, -1150, -50) },
            new[] { (10000.0, 0.0, -250.0), (10000, 900, 0), (10000, 1200, 1400), (10000, -1200, 1400), (10000, -900, 0) },
        }.Select(s => (Curve)new PolylineCurve(s.Concat(new[] { s[0] }).Select(p => new Point3d(p.Item1, p.Item2, p.Item3)))),
            Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0].CapPlanarHoles(0.001);

        static T Nick<T>(T o, string nick) where T : GH_DocumentObject { o.NickName = nick; return o; }

        static GH_Component Pack(params GH_DocumentObject[] sources)
        {
            var c = new ParamsToJsonComponent();
            // Every source is wired into the packer's first input. Sources and packer are solved
            // in one document, so the sources compute before the packer reads them.
            foreach (var s in sources) c.Params.Input[0].AddSource((IGH_Param)s);
            Solve(sources.Concat(new[] { c }).ToArray());
            return c;
        }

        static GH_NumberSlider Slider(string nick, double v) { var s = Nick(new GH_NumberSlider(), nick); s.SetSliderValue((decimal)v); return s; }

        [Fact]
        public void JsonPack_PacksWiredControlsByCleanedNickName()
        {
            var list = Nick(new GH_ValueList(), "Vessel type");
            list.ListItems.Add(new GH_ValueListItem("Cat", "\"Catamaran\""));
            list.SelectItem(0);
            var panel = Nick(new GH_Panel(), "Project name"); panel.SetUserText("Ralvo 40");
            var c = Pack(Slider("LOA <m>", 12.5), Slider("BOA <m>", 4.2), Nick(new GH_BooleanToggle { Value = true }, "Multihull"), panel, list);
            // Keys follow wiring order, with the <m> unit tags removed and inner spaces kept.
            Assert.Equal(new[] { "LOA", "BOA", "Multihull", "Project name", "Vessel type" }, Out(c, "Keys").Cast<string>());
            var json = HullJsonSimple.ParseObject((string)Out(c, "Json").Single());
            Assert.Equal(12.5, json["LOA"].Number);
            Assert.True(json["Multihull"].Boolean);
            Assert.Equal("Ralvo 40", json["Project name"].String);
            // The list item's expression is a quoted string, and it is stored without its quotes.
            Assert.Equal("Catamaran", json["Vessel type"].String);
            Assert.Empty(Out(c, "Msg"));
        }

        [Fact]
        public void JsonPack_KeepsBothOfTwoKeysThatCleanAlike_AndFlagsGenericNames()
        {
            var c = Pack(Slider("LOA <m>", 12.5), Slider("LOA <ft>", 41), Slider("LOA", 3), Slider("Slider", 1));
            // "LOA <ft>" cleans to the taken key "LOA", so its unit is used to make "LOA (ft)".
            // The plain "LOA" has no unit and gets the counter suffix " 2".
            Assert.Equal(new[] { "LOA", "LOA (ft)", "LOA 2", "Slider" }, Out(c, "Keys").Cast<string>());
            Assert.StartsWith("Duplicate key \"LOA\" from \"LOA <ft>\": emitted as \"LOA (ft)\"", (string)Out(c, "Msg")[0]);
            Assert.Contains("Generic NickName \"Slider\" — rename the UI control.", c.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
        }

        [Fact]
        public void JsonKeyClean_StripsTheUnitTagAndSpaces()
        {
            // Outer spaces and the trailing <kg> tag are removed, and the tag's content comes back
            // as the unit. A parenthesised part such as (t) stays.
            Assert.Equal("Mass(t)", JsonKey.Clean(" Mass(t)  <kg> ", out string unit));
            Assert.Equal("kg", unit);
            Assert.Equal("Rail max Width", JsonKey.Clean("Rail max Width <cm>", out _));
            // An empty tag with nothing before it is left as it is.
            Assert.Equal("<>", JsonKey.Clean("<>", out unit));
            // Matching ignores letter case and the unit tag.
            Assert.True(JsonKey.Matches("BCL multihull <cm>", "bcl multihull"));
        }

        [Fact]
        public void HullJsonSimple_WritesAndReadsBackTheFlatObject()
        {
            var pairs = new Dictionary<string, HullJsonValue>
            {
                ["n"] = HullJsonValue.FromNumber(2.5), ["b"] = HullJsonValue.FromBoolean(false), ["s"] = HullJsonValue.FromString("a\"b"),
                ["a"] = new HullJsonValue { ValueKind = HullJsonValue.Kind.Array, Array = new List<HullJsonValue> { HullJsonValue.FromNumber(1), HullJsonValue.FromNumber(2) } },
            };
            string json = HullJsonSimple.SerializeObject(pairs, false);
            // Keys keep their insertion order, whole numbers are written as 1.0, and the inner
            // quote is escaped.
            Assert.Equal("{\"n\":2.5,\"b\":false,\"s\":\"a\\\"b\",\"a\":[1.0,2.0]}", json);
            Assert.True(HullJsonSimple.TryParseObject(json, out var back, out _));
            Assert.Equal(2, back["a"].Array[1].Number);
            Assert.Equal("{}", HullJsonSimple.SerializeObject(new Dictionary<string, HullJsonValue>()));
            // A truncated object returns false with a non-empty error instead of throwing.
            Assert.False(HullJsonSimple.TryParseObject("{\"n\":", out _, out string err));
            Assert.False(string.IsNullOrEmpty(err));
        }

        static GH_Component Lines(bool run, params (string Nick, object Value)[] pins)
        {
            // Model objects are built with an active Rhino document present; a headless one is
            // created only if none exists yet.
            Rhino.RhinoDoc.ActiveDoc = Rhino.RhinoDoc.ActiveDoc ?? Rhino.RhinoDoc.CreateHeadless(null);
            var c = new LinesPlanComponent();
            Set(c, "Vessel", Hull()); Set(c, "Run", run);
            foreach (var (nick, value) in pins) Set(c, nick, value);
            Solve(c);
            return c;
        }

        static List<ModelObject> Objects(GH_Component c, string nick) =>
            c.Params.Output.First(p => p.NickName == nick).VolatileData.AllData(true).Cast<ModelObject>().ToList();
        static List<string> Names(GH_Component c, string nick) => Objects(c, nick).Select(m => m.Name).ToList();

        [Fact]
        public void Lines_CutsTheHullIntoNamedCurvesOnTheirLayers()
        {
            var c = Lines(true, ("StnN", 10), ("HalfN", 2), ("Sp", "25"));
            Assert.Equal(new[] { "DWL", "BASE" }, Names(c, "Datum O"));
            // Waterlines are spaced 250 mm apart, from 250 below the DWL to 1250 above it.
            Assert.Equal(new[] { "WL -250", "WL +250", "WL +500", "WL +750", "WL +1000", "WL +1250" }, Names(c, "Wls O"));
            Assert.Equal("CL", Names(c, "Bts O")[0]);
            // Each station curve comes with four text objects.
            Assert.Equal(4 * Names(c, "Stn O").Count, Names(c, "StnTxt O").Count);
            Assert.Equal("M-lins-WLs", Objects(c, "Wls O")[0].Layer.Name);
            // The 8667 mm LWL split into 10 stations gives 866.7 mm, which the message rounds to
            // 867.
            Assert.Contains("[OK] LWL 8667 mm, 10 stations of 867 mm", (string)Out(c, "Msg").Single());
        }

        [Fact]
        public void Lines_StationsRunFromTheFpAtEqualSpacing_WithHalfStationsForwardAndAftToHalfN()
        {
            var r = HullLinesBuilder.Build(new List<Brep> { Hull() }, new List<Brep>(), new HullLinesBuilder.Settings { StationCount = 10, HalfTo = 2, Tolerance = 0.01 });
            var names = r.Stations.Select(s => s.Name).Distinct().ToList();
            // Half stations reach from St-1.5 up to St2, as HalfTo = 2 sets. From St2 on, only
            // whole stations follow up to St10.
            Assert.Equal(new[] { "St-1.5", "St-1", "St-0.5", "St0", "St0.5", "St1", "St1.5", "St2", "St3", "St4", "St5", "St6", "St7", "St8", "St9", "St10" }, names);
            double spacing = (r.ApX - r.FpX) / 10;
            Assert.Equal(8667, r.ApX - r.FpX, 0);
            foreach (var (name, k) in new[] { ("St0", 0.0), ("St1.5", 1.5), ("St5", 5.0), ("St-1", -1.0) })
                Assert.Equal(r.FpX + k * spacing, r.Stations.First(s => s.Name == name).Curve.PointAtStart.X, 0);
        }

        [Fact]
        public void Lines_RunOffCutsNothing() =>
            Assert.Contains("Run is off: nothing cut", (string)Out(Lines(false), "Msg").Single());

        const string NacelleJson = "{\"Bdeck Panel divisions\": 2, \"Start of Rail F\": 0.3, \"Rail max Width <cm>\": 80, \"Rail max Height <cm>\": 40, \"Rail aft Height <cm>\": 20, \"Radius\": 50}";

        /// <summary>
        /// Three sections at x = 1000, 5500 and 10000, each dropping 50 mm. The crown at the last
        /// section is at z = 1000.
        /// </summary>
        static Brep Wetdeck() => Brep.CreateFromLoft(new[] { 1000.0, 5500, 10000 }.Select((x, i) => (Curve)new PolylineCurve(new[]
            { new Point3d(x, -2500, 900 - 50 * i), new Point3d(x, 0, 1100 - 50 * i), new Point3d(x, 2500, 900 - 50 * i) })),
            Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];

        static GH_Component Nacelles(string json)
        {
            var c = new BdNacelleComponent();
            Set(c, "BDundr", Wetdeck()); Set(c, "Json", json); Set(c, "AftGap", 200.0);
            Set(c, "Vessel", Brep.CreateFromBox(new BoundingBox(new Point3d(0, -4000, -500), new Point3d(10000, 4000, 1500))));
            Solve(c);
            return c;
        }

        [Fact]
        public void BdNacl_HangsAClosedNacelleUnderTheWetdeck_AndUnionsItOntoTheVessel()
        {
            var c = Nacelles(NacelleJson);
            var msg = Out(c, "Msg").Cast<string>().ToList();
            var nacelle = (Brep)Objects(c, "Nacl").Single().Geometry;
            Assert.True(nacelle.IsSolid);
            var bb = nacelle.GetBoundingBox(true);
            Assert.InRange(bb.Min.X, 3700, 3900);
            // The nacelle ends AftGap short of the wetdeck's end: 10000 - 200 = 9800.
            Assert.Equal(9800, bb.Max.X, 0);
            Assert.Equal(0, bb.Center.Y, 0);
            // The lowest point is expected between the JSON's 40 cm maximum and 20 cm aft rail
            // heights below z = 1000, with 20 mm of slack.
            Assert.InRange(bb.Min.Z, 1000 - 400 - 20, 1000 - 200);
            Assert.Contains("Nacelles built: 1 solid(s) from 1 nacelle(s), overlap into vessel 10 mm.", msg);
            Assert.Contains(msg, m => m.StartsWith("YSv_multiNacel: unioned 1 nacelle(s), solid=yes"));
            // The first curve output is expected to carry the name Nacl_1_Rail.
            Assert.Equal("Nacl_1_Rail", Out(c, "Crvs").Cast<Curve>().Select(cv => { HullRhinoOutput.TryGetCurveName(cv, out var n); return n; }).First());
        }

        [Fact]
        public void BdNacl_SkipsNacellesForOneDivisionOrAMissingRow()
        {
            // One panel division, or a JSON without the divisions key, skips the nacelles with a
            // message instead of failing.
            Assert.Contains("Bdeck Panel divisions = 1 — nacelles skipped (2 or more required).", Out(Nacelles("{\"Bdeck Panel divisions\": 1}"), "Msg").Cast<string>());
            Assert.Contains("Json: \"Bdeck Panel divisions\" missing — nacelles skipped.", Out(Nacelles("{\"Radius\": 5}"), "Msg").Cast<string>());
        }
    }
}
