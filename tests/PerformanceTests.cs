/*
 * Covers the powering and appendage tools: NACA keel lofting, the keel bulb, performance steps and
 * rails, plus the JSON readers and section maths behind them. The fixtures are keel edges in the
 * XZ plane, a capped 9 m planing hull, and a starboard bottom panel lofted from the same section
 * values. Outputs are read either by nickname through Host or, where branch structure matters,
 * through Items. Items walks every branch of an output in path order, and BrepOf accepts either a
 * ModelObject or any goo holding a brep.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Rhinoceros.Model;
using RalvoNix.Gh.Performance;
using RalvoNix.Powering;
using RalvoNix.Powering.Bulb;
using RalvoNix.Powering.Foil;
using RalvoNix.Powering.Rails;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    public class PerformanceTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with an active document.
        /// </summary>
        public PerformanceTests() { Rhino.RhinoDoc.ActiveDoc = Rhino.RhinoDoc.ActiveDoc ?? Rhino.RhinoDoc.CreateHeadless(null); }

        /// <summary>
        /// The name goes into the object attributes, where the components find panels by name, such
        /// as the "*Bottom*" pattern.
        /// </summary>
        private static ModelObject Named(string name, GeometryBase g) => new ModelObject(null, new ObjectAttributes { Name = name }, g);
        /// <summary>
        /// Maps each (X, Z) pair to a point on y = 0, so every edge lies in the centreplane.
        /// </summary>
        private static ModelObject Line(string name, params (double X, double Z)[] p) =>
            Named(name, new PolylineCurve(p.Select(q => new Point3d(q.X, 0, q.Z))));

        // Keel: root chord 800 at z = 0, tip chord 300 at z = -1500.
        private static ModelObject[] KeelEdges() => new[]
        {
            Line("Keel LE", (1000, 0), (1150, -750), (1300, -1500)), Line("Keel TE", (1800, 0), (1700, -750), (1600, -1500)),
        };

        /// <summary>
        /// Goes through the paths in order and casts each branch item to object, with no null
        /// filtering.
        /// </summary>
        private static List<object> Items(GH_Component c, string nick)
        {
            var data = c.Params.Output.First(p => p.NickName == nick).VolatileData;
            return data.Paths.SelectMany(p => data.get_Branch(p).Cast<object>()).ToList();
        }

        /// <summary>
        /// Uses a ModelObject's geometry if there is one, or else unwraps the goo; the cast throws
        /// if the result is not a Brep.
        /// </summary>
        private static Brep BrepOf(object goo) => (Brep)((goo as ModelObject)?.Geometry ?? ((Grasshopper.Kernel.Types.IGH_Goo)goo).ScriptVariable());

        /// <summary>
        /// The extra pins are set after the keel edges and Run, so a test can add Json, Family,
        /// Mirror or Chrds on top of these defaults.
        /// </summary>
        private static GH_Component Foil(params (string Nick, object Value)[] pins)
        {
            var c = new NacaFoilComponent();
            Set(c, "GeomO", KeelEdges());
            Set(c, "Run", true);
            foreach (var (nick, value) in pins) Set(c, nick, value);
            Solve(c);
            return c;
        }

        [Fact]
        public void NacaFoil_LoftsAClosedKeel_WithTheVolumeOfItsSections()
        {
            var c = Foil(("Json", "{\"Root Thickness\": 12, \"Tip NACA\": 9, \"Colour\": 3}"), ("Chrds", 10));
            var keel = BrepOf(Items(c, "FoilO").Single());
            Assert.True(keel.IsSolid);
            Assert.Contains(Out(c, "Msg").Cast<string>(), m => m == "JSON: unrecognised key \"Colour\", ignored.");
            // A NACA 4-digit section's area is 0.6851 t c^2; chord and thickness taper linearly over the span.
            double span = new Vector3d(300, 0, -1500).Length, v = 0;
            for (int i = 0; i < 1000; i++)
            {
                double s = (i + 0.5) / 1000, chord = 800 - 500 * s, t = 0.12 - 0.03 * s;
                v += 0.6851 * t * chord * chord * span / 1000;
            }
            // The sum is in mm³; 1e-9 turns it into m³, with a ±5 % band.
            Assert.InRange((double)Out(c, "Vol").Single(), v * 0.95e-9, v * 1.05e-9);

            // The Json's section family holds while the Family pin is unwired; a typed Family holds when the Json names none.
            double Vol(GH_Component f) => (double)Out(f, "Vol").Single();
            double series65 = Vol(Foil(("Json", "{\"Family\": 6}")));
            // Family 6 from the Json and Family 6 on the pin give the same volume, while the
            // default family gives a different one.
            Assert.Equal(Vol(Foil(("Family", 6))), series65, 9);
            Assert.NotEqual(Vol(Foil()), series65, 9);
        }

        [Fact]
        public void NacaFoil_MirrorsACantedPair_AndReportsAMissingEdge()
        {
            var pair = Foil(("Mirror", 10.0));
            var cov = Out(pair, "CoV").Cast<Point3d>().ToList();
            Assert.Equal(2, Items(pair, "FoilO").Count);
            // The two foils' centres of volume mirror across y = 0, and the first lies more than
            // 50 mm off the centreline.
            Assert.Equal(cov[0].Y, -cov[1].Y, 6);
            Assert.True(cov[0].Y > 50);

            var c = new NacaFoilComponent();
            // With only the trailing edge, no foil is built and exactly one message explains why.
            Set(c, "GeomO", KeelEdges()[1]); Set(c, "Run", true);
            Solve(c);
            Assert.Empty(Items(c, "FoilO"));
            Assert.StartsWith("GeomO needs two valid curves", (string)Out(c, "Msg").Single());
        }

        [Fact]
        public void KeelBulb_BuildsTheNacaBody_AndWeighsTheBallastBelowItsTop()
        {
            var foil = Foil();
            var c = new KeelBulbComponent();
            // The bulb takes the keel straight from the foil's FoilO output, so the foil is solved
            // first.
            In(c, "KeelO").AddSource(foil.Params.Output.First(p => p.NickName == "FoilO"));
            Set(c, "CtrCrv", new PolylineCurve(new[] { new Point3d(1000, 0, -1550), new Point3d(2600, 0, -1550) }));
            Set(c, "Json", "{\"Bulb NACA\": 18, \"AspRat\": 1.5, \"Paint\": 1}");
            Set(c, "BalTop", new PolylineCurve(new[] { new Point3d(800, 0, -1100), new Point3d(2800, 0, -1100) }));
            Set(c, "Run", true);
            Solve(foil, c);
            Assert.True((bool)Out(c, "Solid").Single());
            // Height of the bulb's centreplane profile: 18 % of its 1600 length.
            var lateral = BrepOf(Items(c, "LatSrf")[1]).GetBoundingBox(true);
            // The bulb length is the 1600 mm centre curve, so an 18 % section is 288 mm tall,
            // checked to the nearest millimetre.
            Assert.Equal(0.18 * 1600, lateral.Max.Z - lateral.Min.Z, 0);
            var vols = Out(c, "Vol").Cast<double>().ToList();
            // Mass is the second volume times 11000, rounded to a whole number.
            Assert.Equal(System.Math.Round(vols[1] * 11000), (double)Out(c, "Mass").Single());
            Assert.Contains("\"Model\": \"Lead\"", (string)Out(c, "Jd").Single());
            Assert.Contains(Out(c, "Msg").Cast<string>(), m => m == "JSON: unrecognised key \"Paint\", ignored.");
        }

        [Fact]
        public void BulbConfigJson_ReadsKeysAndAliases_AndRecordsWhatWasSupplied()
        {
            var cfg = new BulbConfig(); var msgs = new List<string>(); var supplied = new HashSet<string>();
            // The aliases BlbNACA, "Aspect ratio" and FilR land on the bulb fields, and TeWidth
            // stays at 0. Supplied records the key names, and the unknown "x" adds one message.
            Assert.True(BulbConfigJson.TryApply("{\"BlbNACA\": 20, \"Aspect ratio\": 1.2, \"FilR\": 30, \"x\": 1}", cfg, msgs, supplied, out _));
            Assert.Equal(new[] { 20, 1.2, 30, 0 }, new[] { cfg.ThicknessPct, cfg.AspectRatio, cfg.FilletRadius, cfg.TeWidth });
            Assert.Equal(new[] { "BulbNaca", "AspectRatio", "FilletRadius" }, supplied.OrderBy(k => k.Length).ThenBy(k => k));
            Assert.Equal("JSON: unrecognised key \"x\", ignored.", msgs.Single());
            // Empty text returns false and leaves the error null.
            Assert.False(BulbConfigJson.TryApply("", cfg, msgs, supplied, out string error));
            Assert.Null(error);
        }

        // A 9 m planing hull, +X aft, transom at 9000; the bottom panel comes to a point at the stem.
        private static ModelObject Hull() => Named("planing", Brep.CreateFromLoft(new[]
        {
            Sec(0, 600, 0, 600, 300), Sec(2000, -200, 1000, 200, 1300), Sec(4000, -400, 1350, 50, 1500),
            Sec(6000, -450, 1400, 5, 1500), Sec(9000, -450, 1400, 5, 1500),
        }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0].CapPlanarHoles(0.001));

        /// <summary>
        /// Each section runs keel, chine and sheer at z = 1400, mirrors them to port and closes at
        /// the keel.
        /// </summary>
        private static Curve Sec(double x, double keel, double chineY, double chineZ, double sheerY) => new PolylineCurve(new[]
        {
            new Point3d(x, 0, keel), new Point3d(x, chineY, chineZ), new Point3d(x, sheerY, 1400),
            new Point3d(x, -sheerY, 1400), new Point3d(x, -chineY, chineZ), new Point3d(x, 0, keel),
        });

        /// <summary>
        /// Lofts only the starboard keel-to-chine lines of the hull sections into an open surface,
        /// named so that it matches "Bottom".
        /// </summary>
        private static ModelObject Bottom() => Named("Hull Bottom S", Brep.CreateFromLoft(new (double X, double K, double Y, double Z)[]
            { (0, 600, 0, 600), (2000, -200, 1000, 200), (4000, -400, 1350, 50), (6000, -450, 1400, 5), (9000, -450, 1400, 5) }
            .Select(s => (Curve)new PolylineCurve(new[] { new Point3d(s.X, 0, s.K), new Point3d(s.X, s.Y, s.Z) })),
            Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0]);

        /// <summary>
        /// Sets the inputs but does not solve, so a caller can wire the outputs into the rails
        /// component before solving.
        /// </summary>
        private static GH_Component Steps(int n, params ModelObject[] panels)
        {
            var c = new PerfStepsComponent();
            Set(c, "VesselO", Hull()); Set(c, "MajPnls", panels.Cast<object>().ToArray()); Set(c, "Steps", n);
            Set(c, "StaPct", 55.0); Set(c, "DCl", 20.0); Set(c, "DCh", 15.0); Set(c, "CrvAmt", 100.0); Set(c, "StAngl", 0.0); Set(c, "LeadIn", 0.5);
            Set(c, "Run", true);
            return c;
        }

        [Fact]
        public void PerfStep_CutsAStep_MeasuresDeadrise_AndHandsTheRailsTheirData()
        {
            var c = Steps(1, Bottom());
            Solve(c);
            Assert.True((bool)Out(c, "Solid").Single());
            var hh = c.Params.Output.First(p => p.NickName == "HHData").VolatileData;
            // The step data tree has one item in branch {0;3} and two in {0;4}; the rails
            // component reads this tree.
            Assert.Single(hh.get_Branch(new Grasshopper.Kernel.Data.GH_Path(0, 3)));
            Assert.Equal(2, hh.get_Branch(new Grasshopper.Kernel.Data.GH_Path(0, 4)).Count);
            var drise = c.Params.Output.First(p => p.NickName == "Drise").VolatileData;
            // 455 mm rise over the 1400 mm half chine beam at the transom: 18 degrees.
            Assert.Equal(18, ((Grasshopper.Kernel.Types.IGH_Goo)drise.get_Branch(new Grasshopper.Kernel.Data.GH_Path(2))[1]).ScriptVariable());
            Assert.Contains("Step curves", (string)Out(c, "Msg").Single());

            var rails = new PerfRailsComponent();
            Set(rails, "VesselO", Hull()); Set(rails, "Rails", 2); Set(rails, "Run", true);
            // The rails read the step data from the wired HHData output, so both components are
            // solved in order.
            In(rails, "HHData").AddSource(c.Params.Output.First(p => p.NickName == "HHData"));
            Solve(c, rails);
            Assert.Contains("Located 4 rail runs.", (string)Out(rails, "Msg").Single());
            Assert.Equal(2, rails.Params.Output.First(p => p.NickName == "RailCrv").VolatileData.Paths.Count);
            Assert.True(BrepOf(Items(rails, "RailHull").Single()).IsSolid);
        }

        [Fact]
        public void PerfStep_ReportsNoBottomPanel_AndPassesTheHullThroughWithNoSteps()
        {
            var none = Steps(1);
            Solve(none);
            // With no bottom panel the hull cannot be stepped, and with Steps 0 the hull passes
            // through uncut.
            Assert.Contains("No '*Bottom*' panel on +Y in MajPnls.", (string)Out(none, "Msg").Single());
            var zero = Steps(0, Bottom());
            Solve(zero);
            Assert.Contains("Steps = 0 - no steps cut.", (string)Out(zero, "Msg").Single());
        }

        [Fact]
        public void NacaOrdinates_MatchTheTabledNaca0012()
        {
            // Abbott & von Doenhoff: NACA 0012 half-thickness 4.683 % at x = 10 %, 6.002 % at 30 %, 2.623 % at 80 %.
            Assert.Equal(0.04683, NacaSection.HalfThickness(0.1, 0.12, 1.0), 4);
            Assert.Equal(0.06002, NacaSection.HalfThickness(0.3, 0.12, 1.0), 4);
            Assert.Equal(0.02623, NacaSection.HalfThickness(0.8, 0.12, 1.0), 4);
            // With a last argument of 0 the half-thickness is exactly 0 at x = 1.
            Assert.Equal(0.0, NacaSection.HalfThickness(1.0, 0.12, 0.0), 9);
        }

        [Fact]
        public void FoilStations_CurvatureSpacingBunchesWhereTheEdgeBends()
        {
            // Both edges run straight down and then bend sharply near the tip, so curvature
            // spacing has to crowd stations low on the span.
            var le = NurbsCurve.Create(false, 3, new[] { new Point3d(0, 0, 0), new Point3d(0, 0, -700), new Point3d(0, 0, -1100), new Point3d(300, 0, -1200) });
            var te = NurbsCurve.Create(false, 3, new[] { new Point3d(800, 0, 0), new Point3d(800, 0, -700), new Point3d(800, 0, -1100), new Point3d(600, 0, -1200) });
            Assert.True(FoilStations.Build(le, te, 9, StationSpacing.Uniform, 3, out _, out _, out var even));
            // Uniform spacing over nine stations gives the fractions i / 8.
            Assert.Equal(Enumerable.Range(0, 9).Select(i => i / 8.0), even.Select(f => System.Math.Round(f, 9)));
            Assert.True(FoilStations.Build(le, te, 9, StationSpacing.Curvature, 3, out _, out _, out var bunched));
            Assert.True(bunched.Count(f => f > 0.7) > even.Count(f => f > 0.7));
        }

        [Fact]
        public void RailJson_OffsetsAccumulateTheGroupSpacings()
        {
            var cfg = RailJson.General("{\"DivPnl\": 2, \"Panels\": 1, \"Rails\": 3, \"AngCL\": 0}", 0, out _);
            var groups = new[] { RailJson.Group("{\"s\": 200, \"f\": 0.1, \"h\": 40, \"a\": 5}", out _), RailJson.Group("{\"s\": 300, \"f\": 0, \"h\": 30, \"a\": 0}", out _) };
            Assert.True(RailJson.ExpandRails(cfg, groups, out _));
            // Division type 2 counts from the last rail back; rails past the last group reuse it.
            Assert.Equal(new[] { 800.0, 600, 300 }, cfg.Rails.Select(r => r.OffsetMm));
            Assert.Equal(new[] { 0, 1, 1 }, cfg.Rails.Select(r => r.GroupIndex));
            // A group missing any of s, f, h and a returns null with an error.
            Assert.Null(RailJson.Group("{\"s\": 200}", out string error));
            Assert.StartsWith("JRail group needs 4 values", error);
        }
    }
}
