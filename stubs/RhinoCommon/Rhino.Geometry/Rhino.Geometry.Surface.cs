// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: Surface, NurbsSurface and Extrusion, each carried as
// the Brep stand-in's face mesh. A ruled surface is the loft (Brep.CreateFromLoft) between the curves; a curve's
// extrusion is its polyline and the moved copy; Extrusion.Create runs along the planar curve's normal and caps with
// CapPlanarHoles. A surface's (u, v) runs over the grid its face mesh was made on (i, j; bilinear between), or over
// the bounding rectangle of a planar face in its plane; iso-curves, trims, transposes, reversals and straight
// extensions work on that grid (on a grid face: point, normal and closest point through the face's grid, bilinear in
// each cell; iso-curves are its grid lines; a split cuts along iso-curves, or along one curve crossing the face from
// side to side, into grids warped to it). An edge surface is the Coons patch of its four edges. On a face without a
// grid, closest point is the nearest of the surface sampled at an eighth of a step and the normal is by differences of
// PointAt. SetDomain leaves the grid's domain (false).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class Surface : GeometryBase
    {
        internal Brep Shape;

        public Brep ToBrep() => Shape?.DuplicateBrep();
        public override GeometryBase Duplicate() => new Surface { Shape = Shape?.DuplicateBrep() };

        internal static Surface FromNet(Point3d[,] net)
        {
            var b = new Brep();
            b.FaceMeshes.Add(MeshOps.Grid((i, j) => net[i, j], net.GetLength(0) - 1, net.GetLength(1) - 1, false, false));
            return new Surface { Shape = b };
        }

        /// <summary>The grid the surface is evaluated on: its face mesh's, else the face's bounding rectangle in its plane.</summary>
        internal Point3d[,] Net()
        {
            var m = Shape.FaceMeshes[0];
            if (m.Net != null) return m.Net;
            if (!Shape.Faces[0].TryGetPlane(out Plane pl, double.MaxValue)) return new Point3d[1, 1];
            var loc = m.Vertices.P.Select(q => (X: (q - pl.Origin) * pl.XAxis, Y: (q - pl.Origin) * pl.YAxis)).ToList();
            double x0 = loc.Min(q => q.X), x1 = loc.Max(q => q.X), y0 = loc.Min(q => q.Y), y1 = loc.Max(q => q.Y);
            var net = new Point3d[2, 2];
            for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) net[i, j] = pl.Origin + pl.XAxis * (i == 0 ? x0 : x1) + pl.YAxis * (j == 0 ? y0 : y1);
            return net;
        }

        public Interval Domain(int direction) => new Interval(0, Net().GetLength(direction) - 1);

        public Point3d PointAt(double u, double v)
        {
            if (FaceMesh.Grid != null) return GridUv.Point(FaceMesh, u, v);
            var n = Net(); int nu = n.GetLength(0) - 1, nv = n.GetLength(1) - 1;
            u = Math.Max(0, Math.Min(nu, u)); v = Math.Max(0, Math.Min(nv, v));
            int i = Math.Min(Math.Max(nu - 1, 0), (int)Math.Floor(u)), j = Math.Min(Math.Max(nv - 1, 0), (int)Math.Floor(v));
            double a = u - i, b = v - j;
            Point3d P(int x, int y) => n[Math.Min(x, nu), Math.Min(y, nv)];
            return P(i, j) * ((1 - a) * (1 - b)) + P(i + 1, j) * (a * (1 - b)) + P(i, j + 1) * ((1 - a) * b) + P(i + 1, j + 1) * (a * b);
        }

        /// <summary>direction 0: u varies at v = constantParameter; 1: v varies at u = constantParameter.</summary>
        public Curve IsoCurve(int direction, double constantParameter)
        {
            var g = FaceMesh.Grid; // a grid face: the grid line through its vertices, none outside the domain
            if (g != null)
            {
                if (constantParameter < -1e-9 || constantParameter > g[1 - direction] + 1e-9) return null;
                var c = new PolylineCurve(Enumerable.Range(0, g[direction] + 1).Select(i => direction == 0 ? PointAt(i, constantParameter) : PointAt(constantParameter, i)));
                return c.IsValid ? c : null;
            }
            var d = Domain(direction);
            var ts = Enumerable.Range(0, (int)d.Max * 4 + 1).Select(k => k / 4.0);
            return new PolylineCurve(ts.Select(t => direction == 0 ? PointAt(t, constantParameter) : PointAt(constantParameter, t)));
        }

        /// <summary>The part over u0..u1 x v0..v1, on the grid lines inside plus the new edges.</summary>
        public Surface Trim(Interval u, Interval v)
        {
            double[] Steps(Interval r, int n) => new[] { r.Min }.Concat(Enumerable.Range(0, n + 1).Select(k => (double)k).Where(k => k > r.Min && k < r.Max)).Concat(new[] { r.Max }).ToArray();
            var n0 = Net(); double[] us = Steps(u, n0.GetLength(0) - 1), vs = Steps(v, n0.GetLength(1) - 1);
            if (us.Length < 2 || vs.Length < 2 || u.Length == 0 || v.Length == 0) return null;
            var net = new Point3d[us.Length, vs.Length];
            for (int i = 0; i < us.Length; i++) for (int j = 0; j < vs.Length; j++) net[i, j] = PointAt(us[i], vs[j]);
            return FromNet(net);
        }

        public Surface Transpose()
        {
            var n = Net(); var t = new Point3d[n.GetLength(1), n.GetLength(0)];
            for (int i = 0; i < n.GetLength(0); i++) for (int j = 0; j < n.GetLength(1); j++) t[j, i] = n[i, j];
            return FromNet(t);
        }

        public Surface Reverse(int direction)
        {
            var n = Net(); int nu = n.GetLength(0), nv = n.GetLength(1); var r = new Point3d[nu, nv];
            for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++) r[i, j] = direction == 0 ? n[nu - 1 - i, j] : n[i, nv - 1 - j];
            return FromNet(r);
        }

        /// <summary>A row or column added at the side, straight on from the edge by length.</summary>
        public Surface Extend(IsoStatus edge, double extensionLength, bool smooth)
        {
            var n = Net(); int nu = n.GetLength(0), nv = n.GetLength(1);
            bool alongU = edge == IsoStatus.West || edge == IsoStatus.East;
            if (!alongU && edge != IsoStatus.South && edge != IsoStatus.North) return null;
            bool atStart = edge == IsoStatus.West || edge == IsoStatus.South;
            var e = new Point3d[alongU ? nu + 1 : nu, alongU ? nv : nv + 1];
            for (int i = 0; i < e.GetLength(0); i++)
                for (int j = 0; j < e.GetLength(1); j++)
                {
                    int si = alongU ? (atStart ? i - 1 : i) : i, sj = alongU ? j : (atStart ? j - 1 : j);
                    if (si >= 0 && si < nu && sj >= 0 && sj < nv) { e[i, j] = n[si, sj]; continue; }
                    Point3d edgeP = alongU ? n[atStart ? 0 : nu - 1, j] : n[i, atStart ? 0 : nv - 1];
                    Point3d inner = alongU ? n[atStart ? 1 : nu - 2, j] : n[i, atStart ? 1 : nv - 2];
                    var dir = edgeP - inner; dir.Unitize();
                    e[i, j] = edgeP + dir * extensionLength;
                }
            return FromNet(e);
        }
        public override BoundingBox GetBoundingBox(bool accurate) => Shape.GetBoundingBox(accurate);
        public override bool Transform(Transform xform) => Shape.Transform(xform);
        public override bool IsValid => Shape != null && Shape.IsValid;

        Mesh FaceMesh => Shape.FaceMeshes[0];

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

        /// <summary>The profile's polyline vertices and their copies moved by direction, as a two-row grid.</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            var p = profile.ToPoints();
            var net = new Point3d[p.Count, 2];
            for (int i = 0; i < p.Count; i++) { net[i, 0] = p[i]; net[i, 1] = p[i] + direction; }
            return FromNet(net);
        }

        /// <summary>The nearest of the surface's points sampled at an eighth of each grid step.</summary>
        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            if (FaceMesh.Grid != null) { GridUv.Closest(FaceMesh, testPoint, out u, out v); return true; }
            Interval du = Domain(0), dv = Domain(1); u = du.T0; v = dv.T0; double best = double.MaxValue;
            int nu = Math.Max(1, (int)Math.Round(du.Length * 8)), nv = Math.Max(1, (int)Math.Round(dv.Length * 8));
            for (int i = 0; i <= nu; i++)
                for (int j = 0; j <= nv; j++)
                {
                    double a = du.ParameterAt(i / (double)nu), b = dv.ParameterAt(j / (double)nv), d = PointAt(a, b).DistanceTo(testPoint);
                    if (d < best) { best = d; u = a; v = b; }
                }
            return IsValid;
        }

        /// <summary>Unit normal: the cross product of the u and v differences of PointAt.</summary>
        public Vector3d NormalAt(double u, double v)
        {
            if (FaceMesh.Grid != null) return GridUv.Normal(FaceMesh, u, v);
            Interval du = Domain(0), dv = Domain(1); double hu = 1e-3 * Math.Max(du.Length, 1e-9), hv = 1e-3 * Math.Max(dv.Length, 1e-9);
            double u0 = Math.Max(du.T0, u - hu), u1 = Math.Min(du.T1, u + hu), v0 = Math.Max(dv.T0, v - hv), v1 = Math.Min(dv.T1, v + hv);
            var n = Vector3d.CrossProduct(PointAt(u1, v) - PointAt(u0, v), PointAt(u, v1) - PointAt(u, v0)); n.Unitize();
            return n;
        }

        public NurbsSurface ToNurbsSurface() => Shape == null ? null : new NurbsSurface { Shape = Shape.DuplicateBrep() };
    }

    public enum IsoStatus { None = 0, X = 1, Y = 2, West = 3, South = 4, East = 5, North = 6 }

    public class NurbsSurface : Surface
    {
        public static NurbsSurface CreateRuledSurface(Curve curveA, Curve curveB)
        {
            var shape = Ruled(curveA, curveB);
            return shape == null ? null : new NurbsSurface { Shape = shape };
        }
        /// <summary>Plain: the domain stays the grid's (false, as when the real call refuses).</summary>
        public bool SetDomain(int direction, Interval domain) => false;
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

        public Brep ToBrep(bool splitKinkyFaces) => ToBrep();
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
            if (cu.Count == 0 && cv.Count == 0 && Across(m, curves) is List<Mesh> two) return two;
            var us = new[] { 0.0 }.Concat(cu.Where(x => x > 1e-6 && x < m.Grid[0] - 1e-6)).Concat(new[] { (double)m.Grid[0] }).ToList();
            var vs = new[] { 0.0 }.Concat(cv.Where(x => x > 1e-6 && x < m.Grid[1] - 1e-6)).Concat(new[] { (double)m.Grid[1] }).ToList();
            var res = new List<Mesh>();
            for (int i = 0; i + 1 < us.Count; i++)
                for (int j = 0; j + 1 < vs.Count; j++) res.Add(Sub(m, us[i], us[i + 1], vs[j], vs[j + 1]));
            return res;
        }

        /// <summary>A curve lying on the face, running from side to side along u (or v) and ending on the boundary, cuts
        /// it along the curve: the two parts as grids warped to the cut (its v, or u, taken linearly between its
        /// samples at each grid line, held at its end value beyond its ends). Null when no curve does.</summary>
        internal static List<Mesh> Across(Mesh m, IEnumerable<Curve> curves)
        {
            if (m.Grid[2] == 1) return null;
            double tol = 1e-4 * Math.Max(1, m.GetBoundingBox(true).Diagonal.Length);
            foreach (var c in curves.Where(c => c != null))
            {
                var on = new List<(double u, double v)>();
                foreach (var p in c.ToPoints()) { Closest(m, p, out double u, out double v); if (Point(m, u, v).DistanceTo(p) <= tol) on.Add((u, v)); }
                for (int d = 0; d < 2 && on.Count > 1; d++) // d 0: the curve runs along u and cuts in v; 1: the other way
                {
                    int n = m.Grid[d], o = m.Grid[1 - d];
                    var s = on.Select(x => d == 0 ? (a: x.u, b: x.v) : (a: x.v, b: x.u)).OrderBy(x => x.a).ToList();
                    bool Side((double a, double b) x, bool start) => (start ? x.a <= 1e-3 : x.a >= n - 1e-3) || x.b <= 1e-3 || x.b >= o - 1e-3;
                    if (!Side(s[0], true) || !Side(s[s.Count - 1], false) || !s.Any(x => x.b > 1e-3 && x.b < o - 1e-3)) continue;
                    double Cut(double a)
                    {
                        if (a <= s[0].a) return s[0].b;
                        if (a >= s[s.Count - 1].a) return s[s.Count - 1].b;
                        int k = Math.Max(1, s.FindIndex(x => x.a >= a));
                        double da = s[k].a - s[k - 1].a;
                        return da <= 1e-12 ? s[k].b : s[k - 1].b + (s[k].b - s[k - 1].b) * (a - s[k - 1].a) / da;
                    }
                    Mesh Part(bool low) => MeshOps.Grid((i, j) =>
                    {
                        double b = Cut(d == 0 ? i : j), f = (d == 0 ? j : i) / (double)o, w = low ? b * f : b + (o - b) * f;
                        return d == 0 ? Point(m, i, w) : Point(m, w, j);
                    }, m.Grid[0], m.Grid[1], false, m.Grid[3] == 1);
                    return new List<Mesh> { Part(true), Part(false) };
                }
            }
            return null;
        }
    }
}
