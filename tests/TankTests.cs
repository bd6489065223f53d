/*
 * Tests the Tank component and its settings reader. Each tank is cut from a vessel brep between
 * two transverse stations picked on value lists, up to TopZ. Results come out as litres, full- and
 * half-load CoG points, JSON weight rows for the fluid and the plating, and trap geometry. Tank
 * wires its value lists as sources and solves them with the component. The box and prism hulls
 * keep the volumes workable by hand, and the settings test calls TankSettings directly with pinned
 * inputs and JSON rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using RalvoNix.Engineering;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    public class TankTests
    {
        /// <summary>
        /// 10 m long, 4 m wide, and from z -500 to 1500, so a tank up to TopZ 1000 is 1.5 m deep.
        /// </summary>
        private static Brep Box() => Brep.CreateFromBox(new BoundingBox(new Point3d(0, -2000, -500), new Point3d(10000, 2000, 1500)));

        // A prism hull: keel at z -1000, chines at (+-1500, -200), sheer at (+-2000, 1000), from x 0 to 10000.
        private static Brep VHull() => Brep.CreateFromLoft(new[] { 0.0, 10000 }.Select(x => (Curve)new PolylineCurve(
            new[] { (0, -1000), (1500, -200), (2000, 1000), (-2000, 1000), (-1500, -200), (0, -1000) }.Select(p => new Point3d(x, p.Item1, p.Item2)))),
            Point3d.Unset, Point3d.Unset, LoftType.Straight, false)[0].CapPlanarHoles(0.001);

        // Transverse lines at 1000 ... 9000, given out of order (the component sorts them fore to aft: X1000 is index 0).
        private static readonly double[] Stations = { 5000, 1000, 9000, 3000, 7000 };
        /// <summary>
        /// Each line runs past the hull on both sides (y ±2500), so it spans the whole section.
        /// </summary>
        private static Curve Line(double x) => new LineCurve(new Point3d(x, -2500, 0), new Point3d(x, 2500, 0));

        /// <summary>
        /// One item, already selected, as a drop-down would give it; the expression is what the
        /// component reads.
        /// </summary>
        private static GH_ValueList List(string name, string expr)
        {
            var l = new GH_ValueList();
            l.ListItems.Add(new GH_ValueListItem(name, expr));
            l.SelectItem(0);
            return l;
        }

        /// <summary>A Tank with its start and end picked on wired value lists (as the drop-downs give them), solved.</summary>
        private static TankComponent Tank(Brep ves, int stx, int enx, params (string Nick, object Value)[] more)
        {
            // Fills the vessel, the five station lines, TopZ 1000 and outer height 600. The extra
            // pairs then override or add inputs; arrays are set as lists.
            var c = new TankComponent();
            Set(c, "Ves", ves);
            Set(c, "XV", Stations.Select(x => (object)Line(x)).ToArray());
            Set(c, "TopZ", 1000.0);
            Set(c, "OutHt", 600.0);
            foreach (var (nick, value) in more)
                if (value is object[] list) Set(c, nick, list); else Set(c, nick, value);
            // Station index 0 is named X1000 and index 2 X5000 (1000 + 2000 × index), matching the
            // sorted stations. Fluid and material expressions are quoted strings.
            var lists = new[] { ("Stx", List("X" + (1000 + 2000 * stx), stx.ToString())), ("Enx", List("X" + (1000 + 2000 * enx), enx.ToString())),
                                ("Fluid", List("Diesel", "\"Diesel\"")), ("Mat", List("Alloy", "\"Alloy\"")) };
            foreach (var (nick, l) in lists) In(c, nick).AddSource(l);
            // The lists are solved before the component so their values are ready when the Tank
            // runs.
            Solve(lists.Select(l => (GH_DocumentObject)l.Item2).Concat(new[] { c }).ToArray());
            return c;
        }

        private static void Near(double expected, double actual, double within) => Assert.InRange(actual, expected - within, expected + within);
        /// <summary>
        /// Volumes come out in litres.
        /// </summary>
        private static List<double> Vol(GH_Component c) => Out(c, "VolL").Cast<double>().ToList();
        /// <summary>
        /// Reads the "Weight" number from a JSON row with a regex, parsed invariantly.
        /// </summary>
        private static double Weight(string row) => double.Parse(Regex.Match(row, "\"Weight\": ([-0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
        /// <summary>
        /// The CoG is a quoted "x,y,z" string split on commas.
        /// </summary>
        private static double[] CoG(string row) => Regex.Match(row, "\"CoG\": \"([^\"]+)\"").Groups[1].Value.Split(',').Select(double.Parse).ToArray();

        [Fact]
        public void CentreTank_InABox_HoldsTheHandVolume_AndWeighsItsPlatingWithTheTrap()
        {
            // A closed 600 × 600 mm opening on the tank top at z 1000, from x 2000 to 2600.
            var trap = new PolylineCurve(new[] { new Point3d(2000, -300, 1000), new Point3d(2600, -300, 1000), new Point3d(2600, 300, 1000),
                                                 new Point3d(2000, 300, 1000), new Point3d(2000, -300, 1000) });
            // Stations 0 to 2 give X1000 to X5000.
            var c = Tank(Box(), 0, 2, ("Trap", trap));
            // 4 m (X1000 to X5000) x 4 m x 1.5 m (hull bottom -500 to TopZ 1000)
            Near(24000, Vol(c).Single(), 5);
            var cg = (Point3d)Out(c, "CgFull").Single();
            // The Z is the middle of -500 to 1000, which is 250.
            Assert.Equal(3000, cg.X, 1); Assert.Equal(0, cg.Y, 1); Assert.Equal(250, cg.Z, 1);
            // The half load fills -500 to 250, so its centre is at -125.
            Near(-125, ((Point3d)Out(c, "CgHalf").Single()).Z, 1);
            string half = (string)Out(c, "HlJsn").Single();
            // 24 m³ × 840 kg/m³ ÷ 2 = 10080 kg.
            Near(24 * 840 / 2.0, Weight(half), 10);                       // Diesel, 840 kg/m3: the lower half (to 0.1 %)
            Assert.Contains("\"Cat2\": \"HalfLoad\"", half);
            Assert.Equal(3, Out(c, "Traps").Count);                       // upstand, lip, lid
            // Alloy 5 mm, 13.3 kg/m2: top 16 - 0.36 opening, sides 2 x 4 x 0.6, upstand 2.4 x 0.04, lip 0.68^2 - 0.36, lid 0.68^2
            Near((16 - 0.36 + 4.8 + 0.096 + 0.1024 + 0.4624) * 13.3, Weight((string)Out(c, "Js").Single()), 0.1);
            // The report's closing line when nothing was flagged.
            Assert.Contains("== Tank (rev 261001.3): no problems ==", Out(c, "Msg").Cast<string>());
        }

        [Fact]
        public void WingPair_IsMirrored_AndTheRowsAddUpToTheFullTank()
        {
            // Inner face 50 cm off the centreline; side plate at the hull's half-breadth at Z 400 (1625 mm).
            var c = Tank(VHull(), 0, 1, ("Name", "Wing"), ("TopZ", 500.0), ("OutHt", 400.0), ("InY", 50.0), ("BuiltIn", new object[] { true, false, true }));
            Near(2070.8, Vol(c)[0], 2);                                   // 1035417 mm2 of section over 2 m
            // The two wing tanks hold the same volume, to 6 decimals.
            Assert.Equal(Vol(c)[0], Vol(c)[1], 6);
            var cg = Out(c, "CgFull").Cast<Point3d>().ToList();
            // Mirrored tanks have CoG Y values of opposite sign.
            Assert.Equal(cg[0].Y, -cg[1].Y, 3);
            var half = Out(c, "HlJsn").Cast<string>().ToList(); var full = Out(c, "FlJsn").Cast<string>().ToList();
            for (int i = 0; i < 2; i++)
            {
                // Litres × 0.84 gives diesel kg, since 840 kg/m³ is 0.84 kg/L.
                double kg = Vol(c)[i] * 0.84, h = Weight(half[i]), f = Weight(full[i]);
                Near(kg, h + f, 0.02);                                     // half load + full load = the full tank
                Near(cg[i].Z, (h * CoG(half[i])[2] + f * CoG(full[i])[2]) / kg, 1);   // and their moments give its CoG
            }
            var jd = Out(c, "Jd").Cast<string>().ToList(); string js = (string)Out(c, "Js").Single();
            // The summary weight is the two detail rows added.
            Near(Weight(jd[0]) + Weight(jd[1]), Weight(js), 0.02);
            // A mirrored pair puts the combined CoG on the centreline.
            Assert.Equal(0, CoG(js)[1]);
        }

        [Fact]
        public void LooseTank_LeavesTheClearanceToTheHull()
        {
            // Stations 2 to 4 give X5000 to X9000. BuiltIn false makes a loose tank held 50 mm off
            // the hull.
            var c = Tank(VHull(), 2, 4, ("TopZ", 500.0), ("OutHt", 400.0), ("BuiltIn", new object[] { false }), ("Clear", 50.0));
            Near(12928.5, Vol(c).Single(), 30);                           // the hull section offset 50 mm inboard, over 4 m
            // Only a loose tank outputs a base.
            Assert.NotEmpty(Out(c, "Base"));
            var built = Tank(VHull(), 2, 4, ("TopZ", 500.0), ("OutHt", 400.0));
            // The same tank built in follows the hull itself, so it holds more than the loose one.
            Near(13750, Vol(built).Single(), 30);                         // built-in: the hull section itself
            Assert.Empty(Out(built, "Base"));
        }

        [Fact]
        public void UnwiredDropdowns_GetValueLists_KeepTheChoice_AndCardListsRefill()
        {
            // A fresh headless document, so the station lines can be real document objects with
            // names.
            var rhino = RhinoDoc.CreateHeadless(null);
            object Named(double x, int i)
            {
                // Adds the line to the document and looks it up by the returned id, so the
                // ModelObject carries that object's attributes, including its name.
                var o = rhino.Objects.FindId(rhino.Objects.Add(Line(x), new ObjectAttributes { Name = "XV" + i }));
                return new ModelObject(rhino, o.Attributes, o.Geometry);
            }
            // (x + 1000) / 2000 names the stations XV1 at x 1000 up to XV5 at x 9000.
            var xv = Stations.Select(x => Named(x, (int)(x + 1000) / 2000)).ToArray();
            var tank = new TankComponent();
            // Stx, Enx, Fluid and Mat are left unwired, so the component must supply value lists
            // for them.
            Set(tank, "Ves", Box()); Set(tank, "XV", xv); Set(tank, "TopZ", 1000.0); Set(tank, "OutHt", 600.0);
            var card = new TankComponent();
            // A list holding only XV3, wired to a second Tank that has no stations of its own.
            var start = List("XV3", "\"XV3\""); start.NickName = "Start";
            In(card, "Stx").AddSource(start);
            var reader = new TankComponent();
            Set(reader, "XV", xv);
            // A third Tank reads the second one's half-load JSON and has the station lines.
            In(reader, "Json").AddSource(card.Params.Output.First(p => p.NickName == "HlJsn"));
            var doc = Solve(tank, start, card, reader);

            GH_ValueList Dropdown(string nick) => (GH_ValueList)In(tank, nick).Sources.Single();
            // The fluid list the component creates has 7 items and picks Diesel by default.
            Assert.Equal((7, "Diesel"), FluidsAndPick("Fluid"));
            Assert.Equal((3, "Alloy"), FluidsAndPick("Mat"));
            // The start list is filled with the station names in order from fore to aft.
            Assert.Equal(new[] { "XV1", "XV2", "XV3", "XV4", "XV5" }, Dropdown("Stx").ListItems.Select(i => i.Name));
            Assert.Equal("XV2", Dropdown("Enx").FirstSelectedItem.Name);
            // XV1 to XV2 is 2 m × 4 m × 1.5 m = 12 m³.
            Near(12000, Vol(tank).Single(), 5);                           // XV1 to XV2

            // Index 3 is XV4.
            Dropdown("Enx").SelectItem(3);
            doc.NewSolution(false);
            Assert.Equal("XV4", Dropdown("Enx").FirstSelectedItem.Name);   // a second solve keeps the choice
            // XV1 to XV4 is 6 m, so 36 m³.
            Near(36000, Vol(tank).Single(), 5);

            Assert.Equal(5, start.ListItems.Count);
            // The single-item list is refilled with all five stations. Its selected expression
            // keeps XV3 and adds "|" and a 36-character id.
            Assert.Matches("^\"XV3\\|[0-9a-f-]{36}\"$", start.FirstSelectedItem.Expression);

            (int, string) FluidsAndPick(string nick) => (Dropdown(nick).ListItems.Count, Dropdown(nick).FirstSelectedItem.Name);
        }

        [Fact]
        public void Settings_PinWinsOverKey_KeysHaveAliases_InnerDistIsCm_AndAMissingFluidIsReported()
        {
            // A report collects problems and messages across both ReadJson and Resolve calls.
            var report = new TankReport("Tank", "test");
            // The first item is one row, and the second holds three. "Inner dist" is in cm, "What"
            // and "Liquid" both name the fluid, and "startx"/"endx" give positions in mm.
            var json = TankSettings.ReadJson(new List<object>
            {
                "{\"Tank Name\": \"Fwd\", \"Start\": 0, \"End\": 2, \"Top of Tank\": 900, \"Outer ht\": 300, \"Inner dist\": 45, \"Panel Material\": \"Steel\", \"Liquid\": \"Fresh Water\", \"Colour\": \"red\"}",
                "[{\"Start\": 1, \"End\": 3, \"What\": \"Grey Water\"}, {\"Create?\": false, \"Start\": 0, \"End\": 1}, {\"startx\": 2500, \"endx\": 4600}]",
            }, report);
            // Empty stx and enx pins leave the rows' own values in place, while the topz pin of
            // 1000 overrides "Top of Tank" on every row.
            var pins = new Dictionary<string, List<object>>
            {
                { "stx", new List<object>() }, { "enx", new List<object>() }, { "topz", new List<object> { new GH_Number(1000) } },
            };
            var s = TankSettings.Resolve(pins, json, report);
            // Four rows are read, and the one with "Create?" false makes no tank.
            Assert.Equal(3, s.Count);                                      // the Create? false row makes no tank
            // TopZ is 1000 from the pin, not 900, and an inner dist of 45 cm becomes 450 mm.
            Assert.Equal(("Fwd", 1000.0, 300.0, 450.0, "Steel", "Fresh Water"), (s[0].Name, s[0].TopZMm, s[0].OutHtMm, s[0].InYMm, s[0].Mat, s[0].Fluid));
            // A row with no name gets a default name (Tank2 here). RowIndex is 1 for the second
            // tank made.
            Assert.Equal(("Tank2", 1000.0, "Grey Water", 1), (s[1].Name, s[1].TopZMm, s[1].Fluid, s[1].RowIndex));
            // With no fluid key, the third row falls back to Diesel and counts one problem.
            Assert.Equal((2500.0, 4600.0, "Diesel"), (s[2].StxMm, s[2].EnxMm, s[2].Fluid));
            Assert.Equal(1, report.Problems);                              // no Fluid on the third row
            // A key that is not a setting is reported by name.
            Assert.Contains(report.Emit(), l => l.Contains("'Colour' is not a tank setting"));

            // A row with no start or end makes no tank and takes no tank's settings.
            var loose = TankSettings.ReadJson(new List<object> { "[{\"Liquid\": \"Diesel\"}, {\"Start\": 0, \"End\": 2, \"Liquid\": \"Fresh Water\"}]" }, report);
            // The first row has a fluid but no start or end, so it makes no tank; the only tank
            // keeps its own Fresh Water.
            Assert.Equal("Fresh Water", TankSettings.Resolve(pins, loose, report).Single().Fluid);
        }
    }
}
