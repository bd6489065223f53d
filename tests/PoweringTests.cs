/*
 * Tests for the slender-hull and Savitsky powering components, driven through the Host helpers.
 * Each test builds a component, sets its inputs by nickname with Set, runs it with Solve and reads
 * outputs by nickname with Out. The hulls are closed lofted Breps drawn in millimetres in a fresh
 * headless document. One test switches the model units to metres and back to show the hull is read
 * in the document's units. The last test calls SavitskySolver.SolveCurve directly, with no
 * component.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using RalvoNix.Gh.Hydrodynamics;
using RalvoNix.Powering;
using RalvoNix.SlenderHullPowering;
using Rhino.Geometry;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor gives every test its own
    /// headless document as the active document.
    /// </summary>
    public class PoweringTests
    {
        // The hulls here are drawn in millimetres, the units of a new document.
        public PoweringTests() { Rhino.RhinoDoc.ActiveDoc = Rhino.RhinoDoc.CreateHeadless(null); }

        // A closed lofted hull: each section is keel, chine (half-breadth y at z), sheer (half-breadth at z = top).
        private static Brep Loft(double top, params (double X, double Keel, double Y, double Z, double Sheer)[] s) =>
            Brep.CreateFromLoft(s.Select(p => (Curve)new PolylineCurve(new[]
            {
                new Point3d(p.X, 0, p.Keel), new Point3d(p.X, p.Y, p.Z), new Point3d(p.X, p.Sheer, top),
                new Point3d(p.X, -p.Sheer, top), new Point3d(p.X, -p.Y, p.Z), new Point3d(p.X, 0, p.Keel),
            })), Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0].CapPlanarHoles(0.001);

        // 12 m slender demihull (L/B about 10, mm), transom at x = 0.
        private static Brep Demihull() => Loft(800, (0, -200, 250, -100, 400), (2000, -450, 500, -250, 600),
            (4000, -550, 600, -300, 650), (6000, -600, 600, -300, 650), (8000, -550, 500, -250, 600),
            (10000, -400, 300, -200, 450), (12000, -100, 30, -50, 100));

        // 9 m planing hull, +X aft, transom at x = 9000: 2.8 m chine beam, 18 deg deadrise aft.
        private static Brep Planing() => Loft(1400, (0, 300, 150, 500, 300), (2000, -200, 1000, 200, 1300),
            (4000, -400, 1350, 50, 1500), (6000, -450, 1400, 5, 1500), (9000, -450, 1400, 5, 1500));

        /// <summary>
        /// Ves is set only when a hull is given, so passing null reaches the missing-hull error. By
        /// default there is one hull with zero spacing. Chk asks for the self-test text in Val.
        /// </summary>
        private static GH_Component Slender(Brep ves, int n = 1, double bcl = 0, bool chk = false)
        {
            var c = new SlenderHullPoweringComponent();
            if (ves != null) Set(c, "Ves", ves);
            Set(c, "N", n); Set(c, "BCL", bcl); Set(c, "Run", true); Set(c, "Chk", chk);
            Solve(c);
            return c;
        }

        /// <summary>
        /// Nums casts every output item to double. Text expects exactly one string item and throws
        /// through Single otherwise.
        /// </summary>
        private static List<double> Nums(GH_Component c, string nick) => Out(c, nick).Cast<double>().ToList();
        private static string Text(GH_Component c, string nick) => (string)Out(c, nick).Single();

        [Fact]
        public void SlenderHull_PowerRisesWithSpeed_AndTheSelfTestPasses()
        {
            var c = Slender(Demihull(), chk: true);
            // No Vkn input is set, so these eight speeds, 6 to 20 kn in 2 kn steps, are what the
            // component reports with nothing wired.
            Assert.Equal(new double[] { 6, 8, 10, 12, 14, 16, 18, 20 }, Nums(c, "Vkn"));
            var rt = Nums(c, "Rt");
            // Zip pairs each resistance with the next one, so eight speeds give seven pairs, and
            // each pair must rise strictly.
            Assert.True(rt.Zip(rt.Skip(1), (a, b) => b > a).All(x => x));
            Assert.Equal(2, c.Params.Output.First(p => p.NickName == "DatM").VolatileData.Paths.Count);
            Assert.Contains("LWL = 12.000 m", Text(c, "Hy"));
            // Takes the Hy line that starts with ∇, splits it on spaces and parses the third
            // token, which must fall between 3.8 and 4.2.
            Assert.InRange(double.Parse(Text(c, "Hy").Split('\n').First(l => l.StartsWith("∇")).Split(' ')[2]), 3.8, 4.2);
            var val = Text(c, "Val").Split('\n');
            // The self-test must report exactly fourteen passing lines, not merely some.
            Assert.Equal(14, val.Count(l => l.StartsWith("[PASS]")));
            Assert.Empty(Out(c, "E"));

            // A 60 m hull drawn in metres is read in the document's units, not taken for millimetres.
            Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem = Rhino.UnitSystem.Meters;
            // Scaling the 12000-long hull by 0.005 gives a length of 60, which reads as 60 m only
            // because the model units are now metres.
            var metres = Demihull();
            metres.Transform(Transform.Scale(Point3d.Origin, 0.005));
            string hy = Text(Slender(metres), "Hy");
            // Millimetres are restored before the assertion, so a failure leaves the units as the
            // other steps expect.
            Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem = Rhino.UnitSystem.Millimeters;
            Assert.Contains("LWL = 60.000 m", hy);
        }

        [Fact]
        public void SlenderHull_CatamaranAddsTheSecondHullAndItsInterference()
        {
            var mono = Nums(Slender(Demihull()), "Rt");
            // Two hulls at a spacing of 4500 with no units; the component reads this as
            // millimetres, so the spacing is 4.5 m.
            var cat = Slender(Demihull(), 2, 4500);
            Assert.Contains("BCL assumed mm; scaled to metres.", Out(cat, "Msg").Cast<string>());
            // At each speed the catamaran's Rt divided by the single hull's Rt must lie between
            // 1.8 and 4.0.
            Assert.All(Nums(cat, "Rt").Zip(mono, (a, b) => a / b), r => Assert.InRange(r, 1.8, 4.0));
        }

        [Fact]
        public void SlenderHull_AtWaterlineZ_DraftIsFromTheWaterAndFnWarningsReachMsg()
        {
            var c = new SlenderHullPoweringComponent();
            // WLZ puts the waterline at z = -100. The deepest keel point is -600 at x = 6000, so
            // the draft is 500 mm, shown as 0.500 m. The two speeds sit on either side of the Fn
            // range.
            Set(c, "Ves", Demihull()); Set(c, "WLZ", -100.0); Set(c, "Vkn", 10.0, 25.0); Set(c, "Run", true); Set(c, "Chk", false);
            Solve(c);
            Assert.Contains("Draft = 0.500 m", Text(c, "Hy"));
            var msg = Out(c, "Msg").Cast<string>().ToList();
            // Assert.Single with a predicate requires exactly one matching message, so each Fn
            // warning must not repeat.
            Assert.Single(msg, m => m.Contains("< 0.5: form factor extrapolated (speed 10.0 kn)"));
            Assert.Single(msg, m => m.Contains("> 1.0: outside paper validation range (speed 25.0 kn)"));
        }

        [Fact]
        public void SlenderHull_ReportsAMissingHullOrSpacing()
        {
            Assert.Equal("Connect a single port demihull BREP to Ves.", Text(Slender(null), "E"));
            // Two hulls with the default spacing of 0 must fail, because the spacing between
            // centrelines is needed.
            Assert.StartsWith("BCL (demihull centreline spacing) required", Text(Slender(Demihull(), 2), "E"));
        }

        /// <summary>
        /// Each pin is a nickname and a value. A double array is recast to object[] so Set gets a
        /// list of items; any other value goes in as one item.
        /// </summary>
        private static GH_Component Savitsky(Brep ves, params (string Nick, object Value)[] pins)
        {
            var c = new SavitskyPoweringComponent();
            if (ves != null) Set(c, "Ves", ves);
            Set(c, "Run", true);
            foreach (var (nick, value) in pins)
                if (value is double[] list) Set(c, nick, list.Cast<object>().ToArray()); else Set(c, nick, value);
            Solve(c);
            return c;
        }

        [Fact]
        public void Savitsky_FromPins_TrimFallsWithSpeed()
        {
            // With no hull, beam, deadrise and LCG come from pins instead of being measured.
            var c = Savitsky(null, ("Vkn", new[] { 20.0, 30, 40 }), ("Displ", 10000.0), ("Beam", 3.0), ("Deadrise", 15.0),
                ("LCG", 3.5), ("VCG", 1.0), ("Chk", true));
            var trims = Nums(c, "Trims");
            // Three input speeds come back as five, from 20 to 40 kn in 5 kn steps.
            Assert.Equal(new double[] { 20, 25, 30, 35, 40 }, Nums(c, "Vkn"));
            Assert.True(trims.Zip(trims.Skip(1), (a, b) => b < a).All(x => x));
            Assert.Equal(trims[0], (double)Out(c, "Trim").Single());
            // The first speed's resistance divided by Displ times 9.81 must lie between 0.1 and
            // 0.3.
            Assert.InRange(Nums(c, "ResNs")[0] / (10000 * 9.81), 0.1, 0.3);
            Assert.Empty(Out(c, "Chks"));
            Assert.Contains("All Savitsky gates PASSED.", Text(c, "Val"));
            Assert.Contains("\"Method\":\"Savitsky1964/-\"", Text(c, "SelJSN"));
        }

        [Fact]
        public void Savitsky_MeasuresBeamDeadriseAndLcgFromTheHull()
        {
            // Beam, deadrise and LCG are left out so they are measured from the hull. LCG is given
            // as 38 percent.
            var c = Savitsky(Planing(), ("Vkn", new[] { 15.0, 25, 35 }), ("Displ", 6000.0), ("LCGpc", 38.0), ("VCG", 0.9), ("AddHalf", false));
            string msg = Text(c, "Msg");
            Assert.Contains("solved 3 speeds", msg);
            var m = System.Text.RegularExpressions.Regex.Match(msg, @"B=([\d.]+) m, beta=([\d.]+) deg, LCG=([\d.]+) m");
            // The aft sections have a chine half-breadth of 1400 mm, so the full chine beam is 2.8
            // m. The measured value must fall between 2.6 and 2.8.
            Assert.InRange(double.Parse(m.Groups[1].Value), 2.6, 2.8);
            Assert.InRange(double.Parse(m.Groups[2].Value), 17, 19);
            // 0.38 × 7.8 = 2.964. Precision 1 rounds both sides to one decimal, so a measured 2.95
            // to 3.04 passes as 3.0.
            Assert.Equal(0.38 * 7.8, double.Parse(m.Groups[3].Value), 1);
        }

        [Fact]
        public void Savitsky_ErrorPaths()
        {
            var noVcg = Savitsky(null, ("Vkn", new[] { 30.0 }), ("Displ", 10000.0), ("Beam", 3.0), ("Deadrise", 15.0), ("LCG", 3.5));
            // Every other input is present, so the missing VCG alone must stop the run.
            Assert.StartsWith("Cannot run: VCG above the keel is required.", Text(noVcg, "Msg"));
            var noHull = Savitsky(null, ("Vkn", new[] { 30.0 }), ("Displ", 10000.0), ("VCG", 1.0));
            // With no hull and no Beam pin, the beam cannot be measured or given.
            Assert.Contains("Beam could not be determined", Text(noHull, "Msg"));
            // CG far forward of any wetted length: no trim balances, so nothing is reported as solved.
            var noTrim = Savitsky(null, ("Vkn", new[] { 30.0 }), ("Displ", 10000.0), ("Beam", 3.0), ("Deadrise", 15.0), ("LCG", 60.0), ("VCG", 1.0));
            Assert.StartsWith("No speed reached trim equilibrium. 30.0 kn: No trim equilibrium", Text(noTrim, "Msg"));
            // The failure is also raised as an error-level runtime message, not only written to
            // Msg.
            Assert.Contains("No Savitsky solution converged.", noTrim.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void SavitskySolver_FlagsPointsOutsideTheMethodsLimits()
        {
            // A deadrise of 35 degrees is above the 30-degree limit. WeightN 98100 is 10000 ×
            // 9.81.
            var hull = new SavitskyInputs { Beam = 3, DeadriseDeg = 35, WeightN = 98100, LcgFromTransom = 3.5, VcgAboveKeel = 1 };
            // One very low speed and one high speed, each expected to be out of bounds for its own
            // reason.
            var p = SavitskySolver.SolveCurve(hull, new FluidProperties(), new List<double> { 3, 30 });
            // Both points carry CheckFlag, so flagged points are still returned rather than
            // dropped.
            Assert.All(p, x => Assert.True(x.CheckFlag));
            Assert.Contains(p[0].Warnings, w => w.StartsWith("Cv 0.28 outside"));
            Assert.Contains(p[1].Warnings, w => w.StartsWith("Deadrise 35.0 deg above 30"));
            // Brake power is effective power divided by 0.6, checked to nine decimal places.
            Assert.Equal(p[1].EffectivePowerKw / 0.6, p[1].BrakePowerKw, 9);
        }
    }
}
