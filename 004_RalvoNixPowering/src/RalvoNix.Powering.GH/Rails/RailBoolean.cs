/*
 * Builds the solids that cut rails at a hull step and then merges the finished rails into the
 * hull. Cutters come from step lines via StepCutter. StepCutterFor pairs a cutter with a bay by X
 * distance. TrimAtStep subtracts that cutter from a rail. UnionOntoHull joins all rails to the
 * vessel, and it checks each boolean result by volume because a result can be returned without the
 * union having taken effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.Powering.Rails
{
    /// <summary>
    /// The boolean stage of RalleTia_Rails: step-cutting, aft extension and the union onto the hull.
    /// </summary>
    public static class RailBoolean
    {
        /// <summary>The aft-most (or fore-most) bay edge that runs mostly along Y, projected to XY and prolonged 500 mm both ways as a line.</summary>
        public static Curve EdgeLine(Brep bay, bool aft)
        {
            if (bay == null) return null;
            Curve best = null;
            var bestY = double.MinValue;
            // With aft, the edge whose midpoint has the largest X wins; otherwise the sign flip
            // makes the smallest X win.
            var sign = aft ? 1 : -1;
            foreach (var prospect in bay.Edges)
            {
                var c = prospect.DuplicateCurve();
                // Edges shorter than 10 are ignored so that short slivers cannot be chosen.
                if (c == null || c.GetLength() < 10) continue;
                var v = c.PointAtEnd - c.PointAtStart;
                // This keeps only edges whose chord runs more along Y than X; a 45° chord is
                // rejected as well.
                if (Math.Abs(v.X) >= Math.Abs(v.Y)) continue;
                var y = sign * c.PointAtNormalizedLength(0.5).X;
                if (y > bestY) { bestY = y; best = c; }
            }
            if (best == null) return null;
            var proj = Curve.ProjectToPlane(best, Plane.WorldXY);
            // If Extend fails, the projected curve is returned without the extension.
            return proj?.Extend(CurveEnd.Both, 500, CurveExtensionStyle.Line) ?? proj;
        }

        /// <summary>Cutter solid: the step line closed 3000 mm aft and extruded through Z -5000..5000.</summary>
        public static Brep StepCutter(Curve stepLine)
        {
            if (stepLine == null) return null;
            var a = stepLine.PointAtStart;
            var b = stepLine.PointAtEnd;
            var outline = new PolyCurve();
            outline.Append(stepLine.DuplicateCurve());
            // The outline runs a→b, then 3000 along +X, back across, and home to a, which gives a
            // closed quad behind the line.
            outline.Append(new Line(b, b + new Vector3d(3000, 0, 0)));
            outline.Append(new Line(b + new Vector3d(3000, 0, 0), a + new Vector3d(3000, 0, 0)));
            outline.Append(new Line(a + new Vector3d(3000, 0, 0), a));
            if (!outline.IsClosed) return null;
            // The profile is lowered by 5000 and extruded by 10000 so the cutter spans Z
            // −5000..5000 and passes through the whole hull height.
            outline.Translate(new Vector3d(0, 0, -5000));
            var profile = Surface.CreateExtrusion(outline, new Vector3d(0, 0, 10000))?.ToBrep()?.CapPlanarHoles(0.01);
            if (profile == null || !profile.IsSolid) return null;
            // An outward orientation is needed for the boolean difference to remove the enclosed
            // region.
            if (profile.SolidOrientation == BrepSolidOrientation.Inward) profile.Flip();
            return profile;
        }

        /// <summary>The step cutter whose minimum X lies nearest this bay's aft end, within 300 mm.</summary>
        public static Brep StepCutterFor(BoundingBox bay, IList<Brep> cutters)
        {
            if (cutters == null) return null;
            Brep chosen = null;
            var best = 300.0;
            foreach (var c in cutters)
            {
                if (c == null) continue;
                // Example: a bay with Max.X 1200 and a cutter with Min.X 1350 give 150, which is
                // under 300, so that cutter is taken; on equal distances the earlier cutter is
                // kept.
                var ext = Math.Abs(c.GetBoundingBox(true).Min.X - bay.Max.X);
                if (ext < best) { best = ext; chosen = c; }
            }
            return chosen;
        }

        /// <summary>Extend the aft edge of a rectangular bay surface by <paramref name="length"/> mm.</summary>
        public static Brep ExtendAft(Surface s, double length)
        {
            if (s == null) return null;
            var dv = s.Domain(0);
            var du = s.Domain(1);
            var sides = new[] { IsoStatus.West, IsoStatus.East, IsoStatus.South, IsoStatus.North };
            var edges = new[] { s.IsoCurve(1, dv.Min), s.IsoCurve(1, dv.Max), s.IsoCurve(0, du.Min), s.IsoCurve(0, du.Max) };
            var extendFrom = IsoStatus.None;
            var furthestX = double.MinValue;
            // The edge whose midpoint has the greatest X is treated as aft; on equal X the earlier
            // side in the array wins.
            for (var i = 0; i < 4; i++)
            {
                if (edges[i] == null) continue;
                var x = edges[i].PointAtNormalizedLength(0.5).X;
                if (x <= furthestX) continue;
                furthestX = x;
                extendFrom = sides[i];
            }
            // If no side is found or Extend fails, the unextended surface is converted instead.
            return ((extendFrom != IsoStatus.None ? s.Extend(extendFrom, length, true) : null) ?? s).ToBrep();
        }

        /// <summary>Intersect a rail solid with its step cutter and keep the largest, still substantial piece.</summary>
        public static Brep TrimAtStep(Brep rail, Brep cutter, double tol)
        {
            if (rail == null || cutter == null) return null;
            var railVol = rail.GetVolume();
            var pieces = Brep.CreateBooleanDifference(rail, cutter, tol);
            if (pieces == null || pieces.Length == 0) return null;
            var bestPiece = pieces.Where(b => b != null && b.IsValid && b.IsSolid).OrderByDescending(b => b.GetVolume()).FirstOrDefault();
            if (bestPiece == null) return null;
            var vol = bestPiece.GetVolume();
            // Example with a 10 L rail: a 7 L piece is kept; a 4 L piece means too much was cut; a
            // 10 L piece means the cutter removed nothing; both of the latter return null.
            return vol > railVol * 0.5 && vol < railVol ? bestPiece : null;
        }

        /// <summary>Union all rail solids onto the hull: one pass when the volume says it took, else rail by rail.</summary>
        public static Brep UnionOntoHull(Brep vessel, IList<Brep> railSolids, double tol, List<string> log)
        {
            // log must not be null, because every path writes to it.
            if (vessel == null || !vessel.IsSolid)
            {
                log.Add("Union aborted: input vessel is not a solid.");
                return null;
            }
            var rails = (railSolids ?? new List<Brep>()).Where(r => r != null && r.IsValid && r.IsSolid).ToList();
            if (rails.Count == 0)
            {
                log.Add("Union aborted: no rail solids.");
                return null;
            }
            // Tolerance is floored at 0.01.
            var t = Math.Max(tol, 0.01);
            var vesselVol = vessel.GetVolume();
            var railVol = rails.Sum(r => r.GetVolume());
            var tryAll = new List<Brep> { vessel };
            tryAll.AddRange(rails);
            var pass = Brep.CreateBooleanUnion(tryAll, t);
            if (pass != null && pass.Length == 1 && pass[0] != null && pass[0].IsSolid)
            {
                var vol = pass[0].GetVolume();
                // The rails overlap into the hull, so a real union adds less than their full
                // volume. Example: a 500 L hull with 20 L of rails accepts 515 L. The /1e6
                // converts mm³ to litres.
                if (vol > vesselVol && vol < vesselVol + railVol)
                {
                    log.Add($"Union: all {rails.Count} rail(s) in one pass, faces={pass[0].Faces.Count}, added {(vol - vesselVol) / 1e6:0.000} L.");
                    return pass[0];
                }
            }
            log.Add("Union: one pass failed, retrying rail by rail.");
            // The hull is duplicated so the fallback never alters the caller's vessel.
            var body = vessel.DuplicateBrep();
            var stuck = 0;
            foreach (var rail in rails)
            {
                var before = body.GetVolume();
                var step = Brep.CreateBooleanUnion(new[] { body, rail }, t);
                // A rail that fails to union is skipped, and the body from before it is kept.
                if (step == null || step.Length != 1 || step[0] == null || !step[0].IsSolid) continue;
                if (step[0].GetVolume() <= before) continue;
                body = step[0];
                stuck++;
            }
            log.Add($"Union: {stuck} of {rails.Count} rail(s) stuck to the hull, faces={body.Faces.Count}.");
            // Null is returned when no rail increased the volume.
            return stuck > 0 && body.IsSolid ? body : null;
        }
    }
}
