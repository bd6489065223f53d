using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace RalvoNix.Powering.Steps {

    public static class StepBoolean {

        const double AftOvershoot = 50.0,  // filler past the transom
                     TransomTouch = 5.0,   // max gap still treated as touching
                     YStretch = 1.01,
                     LooseLimit = 0.001;

        // Attempts tried in order for each cutter.
        static readonly double[][] Ladder = {

            //  Y multiplier      Z offset
            new[] { 1.01,  0.0 },
            new[] { 1.01, -1.0 },
            new[] { 1.00,  1.0 },
            new[] { 1.00, -1.0 },
            new[] { 1.01, -2.0 },
            new[] { 1.00,  2.0 },
        };

        public static Brep Cut(Brep vessel, IList<Brep> cutters, double tol, List<string> log, out bool allOk, out List<Transform> applied) {

            allOk = true;

            applied = Enumerable.Repeat(Transform.Identity, cutters.Count).ToList();

            var solid = vessel;
            var aft = vessel.GetBoundingBox(true).Max.X;

            // Solid cutters only, taken in order of their lowest X.
            foreach (var i in Enumerable.Range(0, cutters.Count)
                                        .Where(i => cutters[i] != null && cutters[i].IsSolid)
                                        .OrderBy(i => cutters[i].GetBoundingBox(true).Min.X).ToList()) {

                var next = CutOne(solid, cutters[i], aft, tol, out var what, out var xf);

                if (next == null) allOk = false; else { solid = next; applied[i] = xf; }

                log.Add("Step " + (i + 1) + ": " + what);
            }

            if (solid != null && !solid.IsSolid) solid.CapPlanarHoles(tol);

            return solid;
        }

        // Tries each transform until one yields a valid solid that lost volume.
        // Small loose slivers may be dropped; the message reports them.
        static Brep CutOne(Brep solid, Brep cutter, double transomX, double tol, out string msg, out Transform xf) {

            var vol = solid.GetVolume();

            foreach (var att in Ladder) {

                xf = Prep(cutter, transomX, att[0], att[1]);

                var tool = StepGeometry.Outward(cutter.DuplicateBrep());
                tool.Transform(xf);

                var res = Brep.CreateBooleanDifference(solid, tool, tol);

                if (res == null || res.Length == 0) continue;

                // Keep the biggest solid piece.
                var big = res
                    .Where(x => x.IsSolid)
                    .OrderByDescending(x => x.GetVolume())
                    .ToList();

                if (big.Count == 0) continue;

                var b = big[0];
                var loose = string.Empty;

                if (res.Length > 1) {

                    // The leftover is measured against the piece kept. Too
                    // large a leftover, or any piece that is not solid,
                    // rejects this attempt.
                    var leftover = res.Where(x => !ReferenceEquals(x, b)).Sum(x => x.IsSolid ? Math.Abs(x.GetVolume()) : 0.0);

                    if (leftover > LooseLimit * b.GetVolume() || big.Count != res.Length) continue;

                    var where = BoundingBox.Empty;

                    foreach (var x in res)
                        if (!ReferenceEquals(x, b)) where.Union(x.GetBoundingBox(true));

                    loose = $"; dropped {res.Length - 1} loose sliver(s), {leftover / 1e6:0.0} L, X {where.Min.X:0}..{where.Max.X:0}";
                }

                if (!b.IsValid || !b.IsSolid) continue;

                var removed = vol - b.GetVolume();

                if (removed <= 0) continue;

                msg = $"Y x{att[0]} Z {att[1]:+0;-0;+0} mm, removed {removed / 1e9:0.000} m3, {b.Faces.Count} faces{loose}";

                return b;
            }

            xf = Transform.Identity;
            msg = "failed at every attempt";

            return null;
        }

        // Stretches a cutter reaching the transom past it in X, then applies
        // the Y scale and the Z offset.
        static Transform Prep(Brep cutter, double transomX, double yk, double dz) {

            var xf = Transform.Identity;

            var bb = cutter.GetBoundingBox(true);

            var want = transomX + AftOvershoot;

            // a cutter ending within TransomTouch of the transom is carried
            // AftOvershoot beyond it
            if (transomX - bb.Max.X <= TransomTouch && bb.Max.X > bb.Min.X)
                xf = Transform.Scale(new Plane(new Point3d(bb.Min.X, 0, 0), Vector3d.XAxis, Vector3d.YAxis),
                                     (want - bb.Min.X) / (bb.Max.X - bb.Min.X), 1.0, 1.0) * xf;

            if (yk != 1.0)
                xf = Transform.Scale(Plane.WorldXY, 1.0, yk, 1.0) * xf;

            if (dz != 0.0)
                xf = Transform.Translation(0, 0, dz) * xf;

            return xf;
        }
    }
}
