/*
 * These are xUnit tests for the bridgedeck trim component and its panel builder. They loft a
 * simple port demihull from polylines, feed it to a BdTrimComponent with sheer or chine rails and
 * a JSON settings string, solve it, and then check the status messages and the bounding boxes of
 * the output Breps. The PanelPart test checks the panel-name mapping directly. The last test calls
 * the private BuildWholeBoatPanels through reflection to check the panel order, names and
 * mirroring without the component.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Rhinoceros.Model;
using RalvoNix.HullFairing;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    public class BdTrimTests
    {
        /// <summary>
        /// Stations shared by every run. Because each run ends on X = 10000, every lofted panel
        /// except the stem ends on the transom plane.
        /// </summary>
        static readonly double[] Xs = { 500, 2500, 5000, 7500, 10000 };

        /// <summary>
        /// Any head points come first, so a run can start at the stem (X = -300) before the five
        /// stations. For example, Run(-600, 1200, (-300, 0, 1200)) starts at the bow centreline and
        /// then runs aft along Y = -600.
        /// </summary>
        static PolylineCurve Run(double y, double z, params Point3d[] head) =>
            new PolylineCurve(head.Concat(Xs.Select(x => new Point3d(x, y, z))));

        /// <summary>
        /// Lofts the sections in the order given and keeps only the first Brep. The sections must
        /// therefore loft into one piece.
        /// </summary>
        static Brep Surface(params Curve[] sections) =>
            Brep.CreateFromLoft(sections, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];

        static PolylineCurve Line(double x0, double y0, double z0, double x1, double y1, double z1) =>
            new PolylineCurve(new[] { new Point3d(x0, y0, z0), new Point3d(x1, y1, z1) });

        static ModelObject Named(string name, GeometryBase g) => new ModelObject(null, new ObjectAttributes { Name = name }, g);

        // The port demihull of example/bdtrim.json as a hull-fairing run names its panels; mirror plane Y = 3000.
        static List<ModelObject> Demihull() => new List<ModelObject>
        {
            Named("Bottom_P", Surface(Run(0, 0), Run(-600, 300))),
            Named("Bottom_S", Surface(Run(0, 0), Run(600, 300))),
            Named("Topside_P", Surface(Run(-600, 300, new Point3d(-300, 0, 300)), Run(-600, 1200, new Point3d(-300, 0, 1200)))),
            Named("Topside_S", Surface(Run(600, 300), Run(600, 1500))),
            Named("Transom", Surface(new PolylineCurve(new[] { new Point3d(10000, -600, 300), new Point3d(10000, 0, 0), new Point3d(10000, 600, 300) }),
                new PolylineCurve(new[] { new Point3d(10000, -600, 1200), new Point3d(10000, 0, 1350), new Point3d(10000, 600, 1500) }))),
            Named("Stem_Top", Surface(Line(-300, 0, 700, -300, 0, 1500), Line(500, 600, 700, 500, 600, 1500))),
            Named("Stem_Bot", Surface(Line(-300, 0, 0, -300, 0, 700), Line(500, 600, 300, 500, 600, 700))),
        };

        /// <summary>
        /// Lengths are in centimetres. The first test expects a deck spanning Y = -600 to 6600, so
        /// the port sheer mirrors about Y = 3000.
        /// </summary>
        const string Json = "{\"BCL multihull <cm>\": 600, \"Deck camber %\": 1, \"Bridgedeck Clearance <cm>\": 80, "
            + "\"Height @ Centreline <cm>\": 20, \"Fore-aft Dist <cm>\": 50, \"Start BD Dist F\": 0.26, \"End BD Dist F\": 0.9}";

        static GH_Component Trim(IEnumerable<object> panels, IEnumerable<object> rails, string json)
        {
            // Creates a headless document only when none is active, so repeated calls in one run
            // reuse the same document.
            Rhino.RhinoDoc.ActiveDoc = Rhino.RhinoDoc.ActiveDoc ?? Rhino.RhinoDoc.CreateHeadless(null);
            var c = new BdTrimComponent();
            Set(c, "HulPnl1", panels.ToArray());
            Set(c, "Crvs", rails.ToArray());
            Set(c, "Json", json);
            Solve(c);
            return c;
        }

        /// <summary>
        /// Flattens the whole output tree and casts each item to a ModelObject holding a Brep. A
        /// null item or other geometry makes the cast throw, so use Out for outputs that may hold
        /// null.
        /// </summary>
        static List<Brep> Geos(GH_Component c, string nick) => c.Params.Output.First(p => p.NickName == nick).VolatileData.AllData(true).Select(g => (Brep)((ModelObject)g).Geometry).ToList();
        /// <summary>
        /// Single throws unless the output holds exactly one Brep.
        /// </summary>
        static Brep Geo(GH_Component c, string nick) => Geos(c, nick).Single();
        static List<string> Msg(GH_Component c) => Out(c, "Msg").Cast<string>().ToList();

        [Fact]
        public void BdTrim_SpansTheDeckCutsTheInnerTopsideAndHangsTheWetdeckBetweenTheHulls()
        {
            // Sheer_S stands 300 higher than Sheer_P. The messages below show that the inner (Y =
            // 600) topside is chosen by the side facing the mirror plane, not by the sheer height.
            var rails = new object[] { Named("Sheer_P", Run(-600, 1200, new Point3d(-300, 0, 1200))), Named("Sheer_S", Run(600, 1500, new Point3d(-300, 0, 1500))) };
            var c = Trim(Demihull(), rails, Json);
            var msg = Msg(c);
            Assert.Contains("Inner topside (ExtendSrf target): Topside_S.", msg);
            Assert.Contains("Outboard topside (sheer fallback): Topside_P.", msg);
            var deck = Geo(c, "Deck").GetBoundingBox(true);
            Assert.Equal(-600, deck.Min.Y, 0); Assert.Equal(6600, deck.Max.Y, 0);      // outboard sheer to its mirror
            Assert.Equal(10000, deck.Max.X, 0);                                           // trimmed on the transom seam
            // A 1 % camber of the 7200 span is 72, so the range allows for surface fitting.
            Assert.InRange(deck.Max.Z - deck.Min.Z, 60, 80);                              // 1 % camber of the 7.2 m span
            var tops = Geos(c, "TopsS").Select(b => b.GetBoundingBox(true)).Aggregate(BoundingBox.Union);
            Assert.InRange(tops.Max.Z, 1235, 1245);                                       // cut down to the deck at Y = 600
            Assert.Contains("Stem_Top top-trim: deck cut len=", msg.Single(m => m.StartsWith("Stem_Top top-trim")));
            var bus = Geo(c, "BDundr").GetBoundingBox(true);
            Assert.Equal(600, bus.Min.Y, 0); Assert.Equal(5400, bus.Max.Y, 0);          // between the inner topsides
            Assert.Equal(9050, bus.Max.X, 0);                                             // End BD 0.9 along the deck edge
            Assert.Contains(msg, m => m.StartsWith("Transom: hull transom and deck trimmed on shared seam"));
            // The whole boat: deck and tunnel faces, the port demihull and its mirror, every panel named by side.
            var all = c.Params.Output.First(p => p.NickName == "AllPnl").VolatileData.AllData(true).Cast<ModelObject>().Select(m => m.Name).ToList();
            // Only Deck and the tunnel faces lack a side suffix. Equal _P and _S counts show that
            // each port panel got exactly one mirrored starboard twin.
            Assert.Equal(3, all.Count(n => !n.EndsWith("_P") && !n.EndsWith("_S")));
            Assert.Equal(all.Count(n => n.EndsWith("_P")), all.Count(n => n.EndsWith("_S")));
            Assert.Contains("BdTrim.Topside_Inn_S", all);
            Assert.Single(Geos(c, "RalleTia_Multihull"));
        }

        [Fact]
        public void BdTrim_ReportsAMissingBclAndAHullWithoutTopsidesOrSheer()
        {
            // Without "BCL multihull <cm>" the spacing is unknown, so the run stops with that
            // message as its last line.
            var noBcl = Trim(Demihull(), new object[] { Named("Chine_P", Run(-600, 300)) }, "{\"Deck camber %\": 1}");
            Assert.Equal("Json: \"BCL multihull <cm>\" missing or zero.", Msg(noBcl).Last());
            // Out is used instead of Geo because the Deck output holds a single null item, which
            // Geos would fail to cast.
            Assert.Null(Out(noBcl, "Deck").Single());

            // Only Bottom_P and Bottom_S, so no topside exists. With just a Chine_P rail, the
            // sheer rails are also missing.
            var bottoms = Demihull().Take(2).Cast<object>();
            var noSheer = Trim(bottoms, new object[] { Named("Chine_P", Run(-600, 300)) }, Json);
            var msg = Msg(noSheer);
            Assert.Contains(msg, m => m.StartsWith("No Topside_S/Topside_P on PnlNms"));
            Assert.Contains("Crvs: Sheer_S=False, Sheer_P=False, InterCrv_S=False, InterCrv_P=False (1 curve(s) on pin).", msg);
            Assert.Equal("Forward X reach is zero — check stem and sheer geometry.", msg.Last());
        }

        [Fact]
        public void PanelNames_MapToTheirPinParts()
        {
            // A "+" marks names that PanelPart reports as sided. For example, "Topside_S" gives
            // "Topside" and sided, while "Stem Top" gives "Stem_Top" and is not sided.
            string Part(string n) => HullBdTrimBuilder.PanelPart(n, out bool sided) + (sided ? "+" : "");
            Assert.Equal("Topside+", Part("Topside_S"));
            Assert.Equal("TopsideL+", Part("Topside_PL"));
            Assert.Equal("TopsideL+", Part("TopsideL_Inn"));
            Assert.Equal("Stem_Top", Part("Stem Top"));
            Assert.Equal("Stem_Mid", Part("Vessel.Stem_Mid"));
            Assert.Equal("Stem_Bot", Part("Stem_Bottom"));
            Assert.Equal("ChineBow", Part("ChineBow_S"));
            Assert.Equal("Chine+", Part("Chine_P"));
            Assert.Equal("Bottom+", Part("Bottom_S"));
            Assert.Equal("Transom", Part("TranPn"));
        }

        [Fact]
        public void WholeBoat_NamesThePortHullThenItsStarboardMirror_InnFacingTheTunnel()
        {
            var hull = new List<object> { Demihull()[2], Demihull()[3], Demihull()[6] };  // Topside_P, Topside_S, Stem_Bot
            // The method is private static, so it is reached through reflection with every
            // argument passed positionally.
            var build = typeof(HullBdTrimBuilder).GetMethod("BuildWholeBoatPanels", BindingFlags.NonPublic | BindingFlags.Static);
            var deck = Brep.CreateFromCornerPoints(new Point3d(0, -600, 1200), new Point3d(10000, -600, 1200), new Point3d(10000, 6600, 1200), new Point3d(0, 6600, 1200), 0.01);
            // Index 14 is the mirror plane Y = 3000. Indexes 15 and 16 are ints that Invoke writes
            // back into args, so they are read after the call.
            var args = new object[] { hull, new List<string> { null, null, null }, new HashSet<string>(), deck, null, null, false, null,
                null, null, null, null, null, null, 3000.0, 0, 0 };
            var panels = (List<HullBdTrimBuilder.NamedPanel>)build.Invoke(null, args);
            Assert.Equal(new[] { "Deck", "Topside_Out_P", "Topside_Inn_P", "Stem_Bot_P", "Topside_Out_S", "Topside_Inn_S", "Stem_Bot_S" },
                panels.Select(p => p.Name));
            Assert.Equal(new[] { "DeckPn", "TopsPn", "TopsPn", "StemPn" }, panels.Take(4).Select(p => p.Category));
            // Both written-back values are 3, matching the three hull panels on each side.
            Assert.Equal((3, 3), ((int)args[15], (int)args[16]));
            // Index 5 is Topside_Inn_S, the Y = 600 topside reflected to 6000 − 600 = 5400.
            Assert.Equal(5400, panels[5].Brep.GetBoundingBox(true).Min.Y, 0);             // the inner topside mirrored about Y = 3000
        }
    }
}
