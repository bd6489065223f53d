/*
 * Tests the floatation components and the solver behind them, using box and lofted hulls in
 * millimetres. Float pins hull, CoGs, weights and a density of 1025 on any floatation component,
 * adds optional extra pins and solves. Tests then read the results through Num and Status.
 * Hand-checkable box barges verify draft, stability and CoB values. Later tests cover multiple
 * load conditions, heeling and trimming equilibria, the multihull option, and the status strings
 * for bad input. The last test calls Script_Instance.EquilibriumSolver directly on a prism mesh,
 * in metres, to reach the timeout and non-convergence paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using RalvoNix.Floatation;
using Rhino.Geometry;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    public class FloatationTests
    {
        /// <summary>
        /// A box 10000 mm long in x, spanning y0 to y1 across, with its keel at z = -1000 and its
        /// top at +1000.
        /// </summary>
        private static Brep Box(double y0, double y1) =>
            Brep.CreateFromBox(new BoundingBox(new Point3d(0, y0, -1000), new Point3d(10000, y1, 1000)));

        /// <summary>
        /// Each extra pin whose value is an object[] is set as a list of items; any other value is
        /// set as a single item.
        /// </summary>
        private static T Float<T>(T c, Brep hull, Point3d[] cogs, double[] weights, params (string Nick, object Value)[] more) where T : GH_Component
        {
            Set(c, "B", hull);
            Set(c, "CoG", cogs.Cast<object>().ToArray());
            Set(c, "W", weights.Cast<object>().ToArray());
            Set(c, "R", 1025.0);
            foreach (var (nick, value) in more)
                if (value is object[] list) Set(c, nick, list); else Set(c, nick, value);
            Solve(c);
            return c;
        }

        private static double Num(GH_Component c, string nick) => (double)Out(c, nick).Single();
        private static string Status(GH_Component c) => (string)Out(c, "Status").Single();

        [Fact]
        public void BoxBarge_FloatsLevelAtHalfAMetre()
        {
            // 20500 kg at density 1025 displaces 20 m³. Over a 10 m by 4 m waterplane that gives a
            // 0.5 m draft, so the waterline sits at z = -500.
            var c = Float(new FloatationComponent(), Box(-2000, 2000), new[] { new Point3d(5000, 0, 0) }, new[] { 20500.0 });
            Assert.Equal("OK", Status(c));
            Assert.Equal(500, Num(c, "Draft"), 1);
            Assert.Equal(0, Num(c, "Heel"), 2);
            Assert.Equal(0, Num(c, "Trim"), 2);
            Assert.Equal(1916.7, Num(c, "GMt"), 0);   // KB 250 + BM 2667 - KG 1000
            // Longitudinally, BM = L²/(12·T) = 10000²/6000 ≈ 16666.7 mm, and 250 + 16666.7 - 1000
            // = 15916.7.
            Assert.Equal(15916.7, Num(c, "GMl"), 0);
            // The CoB lies at half the draft above the keel: -1000 + 250 = -750.
            Assert.Equal(-750, ((Point3d)Out(c, "CoB").Single()).Z, 1);
            // The JSON reports the draft in metres with three decimals.
            Assert.Contains("\"draft_m\":0.500", (string)Out(c, "JSON").Single());
        }

        [Fact]
        public void ThreeConditions_RunPicksOne_AndHeelAnglesGiveOneRmBranchEach()
        {
            var cog = new Point3d(5000, 0, 0);
            // The three weights displace 12, 20 and 28 m³, giving drafts of 300, 500 and 700 mm.
            // Run = 3 picks the third condition, and HA lists four heel angles.
            var c = Float(new FloatationComponent(), Box(-2000, 2000), new[] { cog, cog, cog }, new[] { 12300.0, 20500, 28700 },
                ("Run", 3), ("HA", new object[] { 0.0, 10.0, 30.0, 60.0 }));
            Assert.Equal(700, Num(c, "Draft"), 1);
            var rm = c.Params.Output.First(p => p.NickName == "RM").VolatileData;
            // RM has one branch per load condition, whatever Run selects. Each branch has one
            // value per heel angle, and the value at 0° is zero.
            Assert.Equal(3, rm.Paths.Count);
            foreach (var path in rm.Paths)
            {
                var values = rm.get_Branch(path).Cast<Grasshopper.Kernel.Types.GH_Number>().Select(n => n.Value).ToList();
                Assert.Equal(4, values.Count);
                Assert.Equal(0, values[0]);
                Assert.True(values.Skip(1).All(v => v > 0), "a centred box rights itself at 10-60 degrees");
            }
            // RMXf holds one item per heel angle.
            Assert.Equal(4, Out(c, "RMXf").Count);
            Assert.True(Num(c, "DynStab") > 0);
            Assert.Equal(-1, Num(c, "AVS"));   // no sign change up to 60 degrees
        }

        [Fact]
        public void OffCentreCoG_Heels_CoBUnderCoG()
        {
            // A CoG 300 mm off the centreline is expected to heel the box by between 3° and 15°.
            var cog = new Point3d(5000, 300, 0);
            var c = Float(new FloatationComponent(), Box(-2000, 2000), new[] { cog }, new[] { 20500.0 });
            Assert.Equal("OK", Status(c));
            Assert.InRange(Math.Abs(Num(c, "Heel")), 3, 15);
            var cob = (Point3d)Out(c, "CoB").Single();
            Assert.True(cob.Y > 0, "the CoB moves to the CoG's side");
            AssertVertical(c, cog, cob);
        }

        /// <summary>CoB and CoG lie on one normal of the floating waterplane.</summary>
        private static void AssertVertical(GH_Component c, Point3d cog, Point3d cob)
        {
            // The normal of the floating waterplane is taken as the true vertical.
            var n = ((Plane)Out(c, "Plane").Single()).ZAxis;
            var d = cog - cob;
            // Subtracting the part of d along the normal leaves the horizontal offset between CoG
            // and CoB. This offset must stay under 2 mm.
            var off = d - n * (d * n);
            Assert.True(off.Length < 2.0, $"CoG is {off.Length:F2} mm off the CoB's vertical");
        }

        [Fact]
        public void LoftedHull_TrimsUntilCoBIsUnderCoG()
        {
            // Each tuple is (x, bilge half-breadth, sheer half-breadth at z = 800, keel z). The
            // bilge point sits at a third of the keel depth. Each polyline ends where it starts,
            // so every section is closed.
            var sections = new[] { (0.0, 300.0, 600.0, -200.0), (3000, 1200, 1600, -900), (6000, 1400, 1800, -1000), (9000, 1100, 1500, -600), (10000, 700, 1200, -300) }
                .Select(s => (Curve)new PolylineCurve(new[]
                {
                    new Point3d(s.Item1, 0, s.Item4), new Point3d(s.Item1, s.Item2, s.Item4 / 3), new Point3d(s.Item1, s.Item3, 800),
                    new Point3d(s.Item1, -s.Item3, 800), new Point3d(s.Item1, -s.Item2, s.Item4 / 3), new Point3d(s.Item1, 0, s.Item4),
                }));
            var hull = Brep.CreateFromLoft(sections, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0].CapPlanarHoles(0.001);
            var cog = new Point3d(4500, 0, 0);
            var c = Float(new FloatationComponent(), hull, new[] { cog }, new[] { 9000.0 });
            Assert.Equal("OK", Status(c));
            // The hull is not fore-and-aft symmetric, so a CoG at x = 4500 is expected to need
            // trim before the CoB lies under it.
            Assert.NotEqual(0, Num(c, "Trim"), 1);
            AssertVertical(c, cog, (Point3d)Out(c, "CoB").Single());
        }

        [Fact]
        public void Cluster_MultihullPin_FloatsTwoHullsInOneBrep()
        {
            // Two 2 m wide boxes with a 2 m gap between them make one Brep. Their combined
            // waterplane is 10 m by 4 m, as for the single barge, so the draft is again 500 mm.
            // The layout is symmetric, so the heel is 0.
            var twin = Box(-3000, -1000);
            twin.Append(Box(1000, 3000));
            var c = Float(new FloatationClusterComponent(), twin, new[] { new Point3d(5000, 0, 0) }, new[] { 20500.0 }, ("MH", true));
            Assert.Equal("OK", Status(c));
            Assert.Equal(500, Num(c, "Draft"), 1);
            Assert.Equal(0, Num(c, "Heel"), 2);
        }

        [Fact]
        public void MultihullMenuItem_Toggles_AndIsSavedWithTheComponent()
        {
            var c = new FloatationComponent();
            var menu = new ToolStripDropDown();
            c.AppendMenuItems(menu);
            var item = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Multihull solver (split waterplane)");
            Assert.False(item.Checked);
            // Clicking the item sets the flag. Write then Read through a GH_LooseChunk must carry
            // that flag to a fresh component, whose menu shows it checked.
            item.PerformClick();
            var chunk = new GH_LooseChunk("component");
            c.Write(chunk);
            var restored = new FloatationComponent();
            restored.Read(chunk);
            var menu2 = new ToolStripDropDown();
            restored.AppendMenuItems(menu2);
            Assert.True(menu2.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == item.Text).Checked);
        }

        [Fact]
        public void HarmlessMistakes_AreReportedNotThrown()
        {
            var cog = new Point3d(5000, 0, 0);
            // There are two CoGs but only one weight, so only one pair exists, and Run = 2 points
            // past it.
            var c = Float(new FloatationComponent(), Box(-2000, 2000), new[] { cog, cog }, new[] { 20500.0 }, ("Run", 2));
            Assert.Equal("BAD_RUN: no condition 2 (1 weight/CoG pairs)", Status(c));

            var noRho = new FloatationComponent();
            Set(noRho, "B", Box(-2000, 2000));
            Set(noRho, "CoG", cog);
            Set(noRho, "W", 20500.0);
            // Without R the host reports that R is missing. The Status output stays empty rather
            // than giving a solver status.
            Solve(noRho);
            Assert.Contains("Input parameter R failed to collect data", noRho.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Empty(Out(noRho, "Status"));
        }

        [Fact]
        public void BadInputs_GiveTheirStatus()
        {
            var box = Box(-2000, 2000);
            // Trimming the box with the world XY plane leaves an open Brep.
            Assert.Equal("BAD_BREP: closed solid required", Status(Float(new FloatationComponent(), box.Trim(Plane.WorldXY, 0.01)[0], new[] { new Point3d(5000, 0, 0) }, new[] { 20500.0 })));
            // The CoG sits at x = 0, at the box's end face.
            Assert.StartsWith("BAD_COG: LcG x=0mm", Status(Float(new FloatationComponent(), box, new[] { new Point3d(0, 0, 0) }, new[] { 20500.0 })));
            // 82000 kg at density 1025 needs 80 m³, which is the box's entire volume of 10 × 4 × 2
            // m.
            Assert.StartsWith("BAD_DISPLACEMENT", Status(Float(new FloatationComponent(), box, new[] { new Point3d(5000, 0, 0) }, new[] { 82000.0 })));
            Assert.Equal("PAUSED", Status(Float(new FloatationComponent(), box, new[] { new Point3d(5000, 0, 0) }, new[] { 20500.0 }, ("Run", 0))));
        }

        [Fact]
        public void Solver_StatusesForTimeoutBudgetAndASinkingWeight()
        {
            // A 10 × 4 × 2 m prism in metres, the same box as above, given as a mesh to the
            // solver.
            var (v, t) = Prism(-1, 1, (0, -2), (10, -2), (10, 2), (0, 2));
            var cog = new Script_Instance.Vec3(5, 0, 0);
            var opt = Script_Instance.SolverOptions.Default(1e-4, 1e-3);
            var ok = Script_Instance.EquilibriumSolver.Solve(v, t, cog, 20500, 1025, opt);
            Assert.Equal("OK", ok.Status);
            Assert.Equal(0.5, ok.Draft, 6);
            Assert.Equal(20, ok.State.Volume, 4);

            // The clock starts, the budget is set to a millionth of a millisecond, and the sleep
            // ensures the budget is spent. The off-centre CoG then forces iterations, which both
            // solvers stop with a timeout status.
            opt.Clock = Stopwatch.StartNew();
            opt.MaxMillis = 1e-6;
            System.Threading.Thread.Sleep(1);
            Assert.StartsWith("TIMEOUT", Script_Instance.EquilibriumSolver.Solve(v, t, new Script_Instance.Vec3(5, 0.3, 0), 20500, 1025, opt).Status);
            Assert.StartsWith("MULTIHULL_TIMEOUT", Script_Instance.EquilibriumSolver.SolveMultihull(v, t, new Script_Instance.Vec3(5, 0.3, 0), 20500, 1025, opt).Status);

            // 90000 kg needs about 87.8 m³, more than the 80 m³ prism, so no draft balances the
            // weight.
            var sinks = Script_Instance.EquilibriumSolver.Solve(v, t, cog, 90000, 1025, Script_Instance.SolverOptions.Default());
            Assert.StartsWith("NO_CONVERGE", sinks.Status);
        }
    }
}
