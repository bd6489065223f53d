/*
 * Checks the hydrostatics component and its core evaluator against solids whose answers can be
 * worked by hand. A 10 × 4 × 2 m box sitting 0.5 m below z = 0 gives exact textbook values. A
 * lofted hull is compared with a trapezoid-rule estimate, and rerun at a coarser station spacing
 * to show that only the station list changes. Status-only cases cover a paused run, a dry body and
 * an open brep. HydroStaticsCore.Evaluate is then called directly on prisms for the wedge bow and
 * the fully dry and fully submerged limits.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using RalvoNix.Hydro;
using RalvoNix.Hydrostatics;
using Rhino.Geometry;
using Xunit;
using static RalvoNix.Tests.Host;
using P3 = Script_Instance.Vec3;

namespace RalvoNix.Tests
{
    public class HydrostaticsTests
    {
        /// <summary>
        /// Station spacing is set only when given, so a call without one uses the component's
        /// default spacing.
        /// </summary>
        private static HydrostaticsComponent Run(Brep brep, double? spacing = null, bool run = true)
        {
            var c = new HydrostaticsComponent();
            Set(c, "B", brep);
            if (spacing.HasValue) Set(c, "Sp", spacing.Value);
            Set(c, "Run", run);
            Solve(c);
            return c;
        }

        private static double Num(GH_Component c, string nick) => (double)Out(c, nick).Single();

        [Fact]
        public void Box_GivesTheTextbookHydrostatics()
        {
            // Below z = 0 the box is 10 × 4 × 0.5 m. That gives Vol 20, WPA 40, Amax 2 and VcB at
            // half the draft, and WSA 54 from a bottom of 40, sides of 10 and ends of 4.
            var c = Run(Brep.CreateFromBox(new BoundingBox(new Point3d(0, -2000, -500), new Point3d(10000, 2000, 1500))), 1000);
            Assert.Equal(20, Num(c, "Vol"), 6);
            // Displ equals the 20 m³ volume times 1025.
            Assert.Equal(20500, Num(c, "Displ"), 3);
            Assert.Equal(0.5, Num(c, "Draft"), 6);
            Assert.Equal(10, Num(c, "LWL"), 6);
            Assert.Equal(4, Num(c, "BWL"), 6);
            Assert.Equal(40, Num(c, "WPA"), 6);
            Assert.Equal(1, Num(c, "Cb"), 6);
            Assert.Equal(1, Num(c, "Cp"), 6);
            Assert.Equal(5, Num(c, "LcB"), 6);
            Assert.Equal(5, Num(c, "LcF"), 6);
            Assert.Equal(-0.25, Num(c, "VcB"), 6);
            Assert.Equal(54, Num(c, "WSA"), 6);
            Assert.Equal(2, Num(c, "Amax"), 6);
            // Eleven stations 1000 mm apart span 0 to 10000; the two end stations sit on the box
            // faces and read 0, and each one between holds 2 m² (2e6 mm²).
            Assert.Equal(new[] { 0.0, 2e6, 2e6, 2e6, 2e6, 2e6, 2e6, 2e6, 2e6, 2e6, 0 }, Out(c, "Areas").Cast<double>().Select(a => System.Math.Round(a, 3)));
            Assert.Single(Out(c, "DWL"));
            Assert.Equal(11, Out(c, "SectCr").Count);
            Assert.StartsWith("OK | vol=EXACT", (string)Out(c, "Status").Single());
            Assert.Contains("\"WPA\":40", (string)Out(c, "Json").Single());
        }

        /// <summary>
        /// Lofts the closed sections and caps the open ends, so the body is a solid; CreateFromLoft
        /// returns an array and only its first brep is used.
        /// </summary>
        private static Brep Hull() => Brep.CreateFromLoft(new[]
        {
            Section(0, 300, 600, -200), Section(3000, 1200, 1600, -900), Section(6000, 1400, 1800, -1000),
            Section(9000, 1100, 1500, -600), Section(10000, 700, 1200, -300),
        }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0].CapPlanarHoles(0.001);

        // A hull-like section at x: keel at z = keel, chine half-breadth at z = keel / 3, sheer at z = 800.
        private static Curve Section(double x, double chine, double sheer, double keel) => new PolylineCurve(new[]
        {
            new Point3d(x, 0, keel), new Point3d(x, chine, keel / 3), new Point3d(x, sheer, 800),
            new Point3d(x, -sheer, 800), new Point3d(x, -chine, keel / 3), new Point3d(x, 0, keel),
        });

        [Fact]
        public void LoftedHull_AgreesWithAHandEstimate_AndStationSpacingOnlyChangesTheStations()
        {
            var hull = Hull();
            // The default spacing must be finer than 1500, since the coarse run yields fewer
            // station areas while the volume agrees to three decimals.
            var fine = Run(hull);
            // Hand estimate: each section below z = 0 is a pentagon-like area; by the trapezoid rule over the
            // five sections the submerged volume is about 11.8 m3, LWL is the full 10 m.
            Assert.InRange(Num(fine, "Vol"), 11.0, 12.5);
            Assert.Equal(10, Num(fine, "LWL"), 3);
            Assert.InRange(Num(fine, "Cb"), 0.2, 0.6);
            Assert.InRange(Num(fine, "LcB"), 4.5, 6.0);
            var coarse = Run(hull, 1500);
            Assert.Equal(Num(fine, "Vol"), Num(coarse, "Vol"), 3);
            Assert.True(Out(coarse, "Areas").Count < Out(fine, "Areas").Count);
        }

        [Fact]
        public void PausedDryAndOpenHullsReportTheirStatusOnly()
        {
            var box = Brep.CreateFromBox(new BoundingBox(new Point3d(0, -2000, -500), new Point3d(10000, 2000, 1500)));
            // With Run false only the status is set; the box starting at z = 100 never reaches the
            // water and reports DRY.
            Assert.Equal("PAUSED", Out(Run(box, run: false), "Status").Single());
            var high = Brep.CreateFromBox(new BoundingBox(new Point3d(0, -2000, 100), new Point3d(10000, 2000, 2000)));
            Assert.StartsWith("DRY", (string)Out(Run(high), "Status").Single());
            // Trimming the box at the XY plane leaves an open piece, which gives exactly one error
            // and no volume.
            var open = Run(box.Trim(Plane.WorldXY, 0.01)[0]);
            Assert.StartsWith("BAD_BREP", (string)Out(open, "Status").Single());
            Assert.Single(open.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Empty(Out(open, "Vol"));
        }

        [Fact]
        public void Evaluate_WedgeBow_MovesLcfAftAndGivesTheEntryAngle()
        {
            // Plan: stem at x = 0, full beam 4 m from x = 2 to the transom at x = 10; draft 0.5 m.
            var (v, t) = Prism(-0.5, 1.5, (0, 0), (2, -2), (10, -2), (10, 2), (2, 2));
            var r = HydroStaticsCore.Evaluate(v, t, 0.25);
            Assert.Equal(18, r.Vol, 6);
            Assert.Equal(36, r.Wpa, 6);
            Assert.Equal(0, r.StemX, 9);
            Assert.True(r.LcFx > 5.4 && r.LcFx < 5.6);
            Assert.Equal(45, r.AoEdeg, 6);
            Assert.Equal(18, r.VolSections, 6);
            Assert.Equal(2, r.StationA.Max(), 6);
        }

        [Fact]
        public void Evaluate_FullyDryAndFullySubmergedBodies()
        {
            // The dry prism lies wholly between z = 0.5 and 2. The submerged one holds 4 × 2 × 2 =
            // 16 with its centre at z = -2, and it has no waterline, so StemX is NaN.
            var (dv, dt) = Prism(0.5, 2, (0, -1), (4, -1), (4, 1), (0, 1));
            Assert.True(HydroStaticsCore.Evaluate(dv, dt, 0.5).FullyDry);
            var (sv, st) = Prism(-3, -1, (0, -1), (4, -1), (4, 1), (0, 1));
            var r = HydroStaticsCore.Evaluate(sv, st, 0.5);
            Assert.True(r.FullySubmerged);
            Assert.Equal(16, r.Vol, 6);
            Assert.True(double.IsNaN(r.StemX));
            Assert.Equal(-2, r.CoBz, 6);
        }
    }
}
