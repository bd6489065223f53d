// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: Surface, NurbsSurface and Extrusion, each carried as
// the Brep stand-in's face mesh. A ruled surface and a curve's extrusion are the loft (Brep.CreateFromLoft) between
// the curve(s); Extrusion.Create runs along the planar curve's normal and caps with CapPlanarHoles.
// A surface's (u, v) are those of its face (BrepFace): on a grid face (box, loft, ruled, corner points, split pieces
// of these) u and v count the grid's columns and rows, the surface bilinear in each cell, so iso-curves are the grid
// lines (and lines between them), a side is singular when its grid edge has no length. A face with no grid (planar
// patches) has the triangle parameters BrepFace describes and no iso-curves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class Surface : GeometryBase
    {
        internal Brep Shape;

        public Brep ToBrep() => Shape?.DuplicateBrep();
        public override BoundingBox GetBoundingBox(bool accurate) => Shape.GetBoundingBox(accurate);
        public override bool Transform(Transform xform) => Shape.Transform(xform);
        public override bool IsValid => Shape != null && Shape.IsValid;

        public Interval Domain(int direction) => Face.Domain(direction);
        public Point3d PointAt(double u, double v) => Face.PointAt(u, v);
        public Vector3d NormalAt(double u, double v) => Face.NormalAt(u, v);
        public bool ClosestPoint(Point3d testPoint, out double u, out double v) => Face.ClosestPoint(testPoint, out u, out v);
        internal BrepFace Face => Shape.Faces[0];
        Mesh FaceMesh => Shape.FaceMeshes[0];

        /// <summary>The grid line (or the line between grid lines) at constantParameter: direction 0 runs along u,
        /// 1 along v. Null on a face without a grid or outside the domain.</summary>
        public Curve IsoCurve(int direction, double constantParameter)
        {
            var g = FaceMesh.Grid;
            if (g == null || constantParameter < -1e-9 || constantParameter > g[1 - direction] + 1e-9) return null;
            var c = new PolylineCurve(Enumerable.Range(0, g[direction] + 1).Select(i =>
                direction == 0 ? GridUv.Point(FaceMesh, i, constantParameter) : GridUv.Point(FaceMesh, constantParameter, i)));
            return c.IsValid ? c : null;
        }

        /// <summary>Side 0 south (v min), 1 east (u max), 2 north (v max), 3 west (u min): singular when that grid
        /// edge has no length.</summary>
        public bool IsSingular(int side)
        {
            var g = FaceMesh.Grid;
            if (g == null || g[2] == 1) return false;
            var edge = IsoCurve(side % 2 == 0 ? 0 : 1, side == 0 || side == 3 ? 0 : g[side % 2 == 0 ? 1 : 0]);
            return edge == null || edge.GetLength() <= 1e-9 * Math.Max(1, Shape.GetBoundingBox(true).Diagonal.Length);
        }

        internal static Brep Ruled(Curve a, Curve b) =>
            a == null || b == null ? null : Brep.CreateFromLoft(new[] { a, b }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false).FirstOrDefault();

        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            var top = profile.DuplicateCurve(); top.Translate(direction);
            var shape = Ruled(profile, top);
            return shape == null ? null : new Surface { Shape = shape };
        }
    }

    public class NurbsSurface : Surface
    {
        public static NurbsSurface CreateRuledSurface(Curve curveA, Curve curveB)
        {
            var shape = Ruled(curveA, curveB);
            return shape == null ? null : new NurbsSurface { Shape = shape };
        }
    }

    public class Extrusion : Surface
    {
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            var n = MeshOps.Newell(planarCurve.ToPoints());
            if (!n.Unitize()) return null;
            var top = planarCurve.DuplicateCurve(); top.Translate(n * height);
            var shape = Ruled(planarCurve, top);
            if (shape != null && cap) shape = shape.CapPlanarHoles(1e-9) ?? shape;
            return shape == null ? null : new Extrusion { Shape = shape };
        }
    }

    /// <summary>Real (u, v) on a grid mesh made by MeshOps.Grid: bilinear in each cell.</summary>
    internal static class GridUv
    {
        static Point3d V(Mesh m, int i, int j)
        {
            int cols = m.Grid[2] == 1 ? m.Grid[0] : m.Grid[0] + 1;
            return m.Vertices.P[j * cols + i % cols];
        }

        static (int, double) Cell(double t, int n) { int i = Math.Max(0, Math.Min(n - 1, (int)Math.Floor(t))); return (i, t - i); }

        internal static Point3d Point(Mesh m, double u, double v)
        {
            var (i, fu) = Cell(u, m.Grid[0]); var (j, fv) = Cell(v, m.Grid[1]);
            Point3d a = V(m, i, j), b = V(m, i + 1, j), c = V(m, i + 1, j + 1), d = V(m, i, j + 1);
            return a + (b - a) * fu + (d - a) * fv + (c - b - (d - a)) * (fu * fv);
        }

        /// <summary>Normal from the cell's partial derivatives, on the side the grid's triangles face.</summary>
        internal static Vector3d Normal(Mesh m, double u, double v)
        {
            var (i, fu) = Cell(u, m.Grid[0]); var (j, fv) = Cell(v, m.Grid[1]);
            Point3d a = V(m, i, j), b = V(m, i + 1, j), c = V(m, i + 1, j + 1), d = V(m, i, j + 1);
            var du = (b - a) + (c - b - (d - a)) * fv; var dv = (d - a) + (c - b - (d - a)) * fu;
            var n = Vector3d.CrossProduct(du, dv);
            if (n.Length == 0) n = Vector3d.CrossProduct(c - a, d - b);
            n.Unitize();
            return m.Grid[3] == 1 ? -n : n;
        }

        /// <summary>The closest point on the grid's triangles, as grid (u, v).</summary>
        internal static void Closest(Mesh m, Point3d p, out double u, out double v)
        {
            u = v = 0; double best = double.MaxValue; int nu = m.Grid[0]; bool flip = m.Grid[3] == 1;
            for (int f = 0; f < m.Faces.Count; f++)
            {
                int i = f / 2 % nu, j = f / 2 / nu;
                var uv = f % 2 == 0 ? (flip ? new[] { (i, j), (i + 1, j + 1), (i + 1, j) } : new[] { (i, j), (i + 1, j), (i + 1, j + 1) })
                                    : (flip ? new[] { (i, j), (i, j + 1), (i + 1, j + 1) } : new[] { (i, j), (i + 1, j + 1), (i, j + 1) });
                var q = MeshOps.ClosestOnTriangle(p, V(m, uv[0].Item1, uv[0].Item2), V(m, uv[1].Item1, uv[1].Item2), V(m, uv[2].Item1, uv[2].Item2), out double wb, out double wc);
                double dist = q.DistanceTo(p);
                if (dist >= best) continue;
                best = dist;
                u = uv[0].Item1 * (1 - wb - wc) + uv[1].Item1 * wb + uv[2].Item1 * wc;
                v = uv[0].Item2 * (1 - wb - wc) + uv[1].Item2 * wb + uv[2].Item2 * wc;
            }
        }

        /// <summary>The grid between u0..u1 and v0..v1 as its own grid: the cut values and the grid lines between.</summary>
        internal static Mesh Sub(Mesh m, double u0, double u1, double v0, double v1)
        {
            List<double> Steps(double a, double b) => new[] { a }.Concat(Enumerable.Range((int)Math.Floor(a) + 1, Math.Max(0, (int)Math.Ceiling(b) - (int)Math.Floor(a) - 1))
                .Select(k => (double)k).Where(k => k > a + 1e-9 && k < b - 1e-9)).Concat(new[] { b }).ToList();
            var us = Steps(u0, u1); var vs = Steps(v0, v1);
            return MeshOps.Grid((i, j) => Point(m, us[i], vs[j]), us.Count - 1, vs.Count - 1, false, m.Grid[3] == 1);
        }

        /// <summary>The grid cut along the iso-curves among the curves (a curve whose points keep one u, or one v).</summary>
        internal static List<Mesh> Split(Mesh m, IEnumerable<Curve> curves)
        {
            var cu = new SortedSet<double>(); var cv = new SortedSet<double>();
            foreach (var c in curves.Where(c => c != null))
            {
                var uv = c.ToPoints().Select(p => { Closest(m, p, out double u, out double v); return (u, v); }).ToList();
                double su = uv.Max(x => x.u) - uv.Min(x => x.u), sv = uv.Max(x => x.v) - uv.Min(x => x.v);
                if (su < 1e-4 && sv > 1e-4) cu.Add(Math.Round(uv.Average(x => x.u), 6));
                else if (sv < 1e-4 && su > 1e-4) cv.Add(Math.Round(uv.Average(x => x.v), 6));
            }
            var us = new[] { 0.0 }.Concat(cu.Where(x => x > 1e-6 && x < m.Grid[0] - 1e-6)).Concat(new[] { (double)m.Grid[0] }).ToList();
            var vs = new[] { 0.0 }.Concat(cv.Where(x => x > 1e-6 && x < m.Grid[1] - 1e-6)).Concat(new[] { (double)m.Grid[1] }).ToList();
            var res = new List<Mesh>();
            for (int i = 0; i + 1 < us.Count; i++)
                for (int j = 0; j + 1 < vs.Count; j++) res.Add(Sub(m, us[i], us[i + 1], vs[j], vs[j + 1]));
            return res;
        }
    }
}
