// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry.Intersect: Brep/plane sections (every face-mesh
// triangle cut by the plane, the segments chained into PolylineCurves), curve/plane crossings, curve/curve crossings
// (segments coming within the tolerance) and curve/Brep points (segments through the face meshes' triangles), all on
// the curves' polylines (exact for a PolylineCurve); overlaps are not reported. Line/plane and line/line are exact;
// points are projected onto Breps by ray hits on their face meshes. Brep/Brep curves: the segments where the face
// meshes' triangles cross, chained; curve/surface points: the curve's segments through the surface's mesh.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public double ParameterA { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
        public double ParameterB { get; internal set; }
        /// <summary>The stand-in reports crossings only.</summary>
        public bool IsOverlap => false;
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        readonly List<IntersectionEvent> _events;
        internal CurveIntersections(List<IntersectionEvent> events) { _events = events; }
        public int Count => _events.Count;
        public IntersectionEvent this[int index] => _events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        /// <summary>Section of the Brep's face meshes by the plane, chained into closed or open polylines.</summary>
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = new Curve[0]; intersectionPoints = new Point3d[0];
            if (brep == null) return false;
            double diag = Math.Max(1.0, brep.GetBoundingBox(true).Diagonal.Length);
            double eps = 1e-9 * diag;
            var w = new Welder(eps);
            var segs = new HashSet<long>(MeshOps.KeyComparer.Instance);
            void Seg(Point3d p, Point3d q) { int a = w.Id(p), b = w.Id(q); if (a != b) segs.Add(MeshOps.Key(a, b)); }
            foreach (var face in brep.FaceMeshes)
            {
                var m = (Mesh)face.Duplicate(); m.Faces.ConvertQuadsToTriangles();
                var P = m.Vertices.P;
                var d = P.Select(p => { double s = plane.DistanceTo(p); return Math.Abs(s) <= eps ? 0.0 : s; }).ToArray();
                foreach (var f in m.Faces.F)
                {
                    int[] t = { f.A, f.B, f.C };
                    var on = t.Where(v => d[v] == 0).ToList();
                    if (on.Count == 3) continue;                         // triangle lying in the plane
                    if (on.Count == 2) { Seg(P[on[0]], P[on[1]]); continue; } // edge lying in the plane
                    var pts = new List<Point3d>();
                    for (int i = 0; i < 3; i++)
                    {
                        int a = t[i], b = t[(i + 1) % 3];
                        if (d[a] == 0) pts.Add(P[a]);
                        else if (d[a] * d[b] < 0) pts.Add(MeshOps.Cut(P[a], d[a], P[b], d[b]));
                    }
                    if (pts.Count == 2) Seg(pts[0], pts[1]);
                }
            }
            var curves = Chain(w.Points, segs);
            intersectionCurves = curves.ToArray();
            return true;
        }

        /// <summary>Welded segments chained into polylines: open chains from their ends first, then the loops.</summary>
        internal static List<Curve> Chain(IList<Point3d> points, IEnumerable<long> segs)
        {
            var adj = new Dictionary<int, List<int>>();
            foreach (long k in segs)
            {
                int a = (int)(k >> 32), b = (int)(k & 0xffffffff);
                if (!adj.TryGetValue(a, out var la)) adj[a] = la = new List<int>();
                if (!adj.TryGetValue(b, out var lb)) adj[b] = lb = new List<int>();
                la.Add(b); lb.Add(a);
            }
            var used = new HashSet<long>(MeshOps.KeyComparer.Instance);
            var curves = new List<Curve>();
            var starts = adj.Keys.Where(v => adj[v].Count != 2).Concat(adj.Keys).ToList();
            foreach (int s in starts)
                foreach (int first in adj[s])
                {
                    if (used.Contains(MeshOps.Key(s, first))) continue;
                    var chain = new List<int> { s };
                    int cur = first;
                    used.Add(MeshOps.Key(s, first));
                    while (true)
                    {
                        chain.Add(cur);
                        if (cur == s) break;
                        var open = adj[cur].Where(v => !used.Contains(MeshOps.Key(cur, v))).ToList();
                        if (open.Count == 0) break;
                        used.Add(MeshOps.Key(cur, open[0])); cur = open[0];
                    }
                    curves.Add(new PolylineCurve(chain.Select(i => points[i])));
                }
            return curves;
        }

        /// <summary>Where the face meshes of the two Breps cross: each pair of crossing triangles gives the segment
        /// shared by both, found through a grid of cells over the second Brep's triangles; chained into polylines.</summary>
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = new Curve[0]; intersectionPoints = new Point3d[0];
            if (brepA == null || brepB == null) return false;
            List<Point3d[]> Tris(Brep b) => b.FaceMeshes.SelectMany(f =>
            {
                var m = (Mesh)f.Duplicate(); m.Faces.ConvertQuadsToTriangles();
                return m.Faces.F.Select(t => new[] { m.Vertices.P[t.A], m.Vertices.P[t.B], m.Vertices.P[t.C] });
            }).ToList();
            var ta = Tris(brepA); var tb = Tris(brepB);
            var box = BoundingBox.Union(brepA.GetBoundingBox(true), brepB.GetBoundingBox(true));
            double cell = Math.Max(box.Diagonal.Length / 32, 1e-9);
            (int, int, int) Cell(Point3d p) => ((int)Math.Floor((p.X - box.Min.X) / cell), (int)Math.Floor((p.Y - box.Min.Y) / cell), (int)Math.Floor((p.Z - box.Min.Z) / cell));
            IEnumerable<(int, int, int)> Cells(Point3d[] t)
            {
                var lo = Cell(new Point3d(t.Min(q => q.X), t.Min(q => q.Y), t.Min(q => q.Z)));
                var hi = Cell(new Point3d(t.Max(q => q.X), t.Max(q => q.Y), t.Max(q => q.Z)));
                for (int x = lo.Item1; x <= hi.Item1; x++) for (int y = lo.Item2; y <= hi.Item2; y++) for (int z = lo.Item3; z <= hi.Item3; z++) yield return (x, y, z);
            }
            var grid = new Dictionary<(int, int, int), List<int>>();
            for (int k = 0; k < tb.Count; k++)
                foreach (var c in Cells(tb[k])) { if (!grid.TryGetValue(c, out var l)) grid[c] = l = new List<int>(); l.Add(k); }
            var w = new Welder(Math.Max(tolerance, 1e-9 * box.Diagonal.Length));
            var segs = new HashSet<long>(MeshOps.KeyComparer.Instance);
            foreach (var t in ta)
            {
                var near = new HashSet<int>();
                foreach (var c in Cells(t)) if (grid.TryGetValue(c, out var l)) near.UnionWith(l);
                foreach (int k in near)
                    if (TriTri(t, tb[k], out Point3d p, out Point3d q)) { int a = w.Id(p), b = w.Id(q); if (a != b) segs.Add(MeshOps.Key(a, b)); }
            }
            intersectionCurves = Chain(w.Points, segs).ToArray();
            return true;
        }

        /// <summary>The segment where two triangles cross: each one's crossing of the other's plane, overlapped along
        /// the planes' common line. False when they miss or are coplanar.</summary>
        static bool TriTri(Point3d[] a, Point3d[] b, out Point3d p, out Point3d q)
        {
            p = q = Point3d.Unset;
            bool Cross(Point3d[] t, Point3d[] other, out Point3d s0, out Point3d s1)
            {
                s0 = s1 = Point3d.Unset;
                var n = Vector3d.CrossProduct(other[1] - other[0], other[2] - other[0]);
                if (!n.Unitize()) return false;
                var d = t.Select(x => (x - other[0]) * n).ToArray();
                var pts = new List<Point3d>();
                for (int i = 0; i < 3; i++)
                {
                    int j = (i + 1) % 3;
                    if (d[i] == 0) pts.Add(t[i]);
                    else if (d[i] * d[j] < 0) pts.Add(MeshOps.Cut(t[i], d[i], t[j], d[j]));
                }
                if (pts.Count < 2) return false;
                s0 = pts[0]; s1 = pts[1];
                return true;
            }
            if (!Cross(a, b, out var a0, out var a1) || !Cross(b, a, out var b0, out var b1)) return false;
            var dir = a1 - a0;
            if (dir.Length == 0) dir = b1 - b0;
            if (!dir.Unitize()) return false;
            double ta0 = (a0 - a0) * dir, ta1 = (a1 - a0) * dir, tb0 = (b0 - a0) * dir, tb1 = (b1 - a0) * dir;
            double lo = Math.Max(Math.Min(ta0, ta1), Math.Min(tb0, tb1)), hi = Math.Min(Math.Max(ta0, ta1), Math.Max(tb0, tb1));
            if (hi <= lo) return false;
            p = a0 + dir * lo; q = a0 + dir * hi;
            return true;
        }

        /// <summary>Where the curve's segments pass through the surface's mesh triangles, ordered along the curve.</summary>
        public static CurveIntersections CurveSurface(Curve curve, Surface surface, double tolerance, double overlapTolerance)
        {
            var ts = curve.Breaks(); var p = ts.Select(curve.PointAt).ToList();
            var ev = new List<IntersectionEvent>();
            foreach (var face in surface.Shape.FaceMeshes)
                for (int i = 1; i < p.Count; i++)
                    foreach (double t in MeshOps.RayHits(face, p[i - 1], p[i] - p[i - 1]))
                    {
                        if (t < 0 || t > 1) continue;
                        var pt = p[i - 1] + (p[i] - p[i - 1]) * t;
                        if (!ev.Any(e => e.PointA.DistanceTo(pt) <= tolerance))
                            ev.Add(new IntersectionEvent { ParameterA = ts[i - 1] + (ts[i] - ts[i - 1]) * t, PointA = pt, PointB = pt });
                    }
            return new CurveIntersections(ev.OrderBy(e => e.ParameterA).ToList());
        }

        /// <summary>Points where the curve's segments pass through the Brep's triangles.</summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            overlapCurves = new Curve[0];
            var p = curve.ToPoints(); var hits = new List<Point3d>();
            foreach (var face in brep.FaceMeshes)
                for (int i = 1; i < p.Count; i++)
                    foreach (double t in MeshOps.RayHits(face, p[i - 1], p[i] - p[i - 1]))
                        if (t >= 0 && t <= 1 && !hits.Any(h => h.DistanceTo(p[i - 1] + (p[i] - p[i - 1]) * t) <= tolerance)) hits.Add(p[i - 1] + (p[i] - p[i - 1]) * t);
            intersectionPoints = hits.ToArray();
            return true;
        }

        /// <summary>Where a segment of one curve comes within the tolerance of a segment of the other (closest points).</summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            List<double> ta = curveA.Breaks(), tb = curveB.Breaks();
            List<Point3d> a = ta.Select(curveA.PointAt).ToList(), b = tb.Select(curveB.PointAt).ToList();
            var ev = new List<IntersectionEvent>();
            double Clamp(double x) => Math.Max(0, Math.Min(1, x));
            for (int i = 1; i < a.Count; i++)
                for (int j = 1; j < b.Count; j++)
                {
                    Vector3d d1 = a[i] - a[i - 1], d2 = b[j] - b[j - 1], w = a[i - 1] - b[j - 1];
                    double aa = d1 * d1, bb = d1 * d2, cc = d2 * d2, dd = d1 * w, ee = d2 * w, den = aa * cc - bb * bb;
                    double s = den > 1e-12 * aa * cc ? Clamp((bb * ee - cc * dd) / den) : 0;
                    double t = cc > 0 ? Clamp((bb * s + ee) / cc) : 0;
                    s = aa > 0 ? Clamp((bb * t - dd) / aa) : 0;
                    Point3d pa = a[i - 1] + d1 * s, pb = b[j - 1] + d2 * t;
                    if (pa.DistanceTo(pb) <= tolerance && !ev.Any(e => e.PointA.DistanceTo(pa) <= tolerance))
                        ev.Add(new IntersectionEvent { ParameterA = ta[i - 1] + (ta[i] - ta[i - 1]) * s, ParameterB = tb[j - 1] + (tb[j] - tb[j - 1]) * t, PointA = pa, PointB = pb });
                }
            return new CurveIntersections(ev);
        }

        /// <summary>Points where the curve crosses or touches the plane; null when there are none.</summary>
        public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance)
        {
            if (curve == null) return null;
            var ts = curve.Breaks();
            var p = ts.Select(curve.PointAt).ToList();
            var s = p.Select(x => { double d = plane.DistanceTo(x); return Math.Abs(d) <= tolerance ? 0 : Math.Sign(d); }).ToList();
            var d0 = p.Select(plane.DistanceTo).ToList();
            var ev = new List<IntersectionEvent>();
            void Add(double t) { var pt = curve.PointAt(t); ev.Add(new IntersectionEvent { ParameterA = t, PointA = pt, PointB = pt }); }
            for (int i = 0; i < ts.Count; i++)
            {
                if (s[i] == 0)
                {
                    bool runStart = i == 0 || s[i - 1] != 0, runEnd = i == ts.Count - 1 || s[i + 1] != 0;
                    if (runStart || runEnd) Add(ts[i]);
                }
                else if (i + 1 < ts.Count && s[i] * s[i + 1] < 0)
                    Add(ts[i] + (ts[i + 1] - ts[i]) * d0[i] / (d0[i] - d0[i + 1]));
            }
            if (curve.IsClosed && ev.Count > 1 && s[0] == 0 && ev[ev.Count - 1].ParameterA == ts[ts.Count - 1]) ev.RemoveAt(ev.Count - 1);
            return ev.Count > 0 ? new CurveIntersections(ev) : null;
        }

        /// <summary>Where the infinite line through the segment meets the plane, as the segment's parameter.</summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            double d = line.Direction * plane.ZAxis;
            lineParameter = d != 0 ? -plane.DistanceTo(line.From) / d : 0;
            return d != 0;
        }

        /// <summary>The parameters of the closest points of the two infinite lines; false when they are parallel.</summary>
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b)
        {
            Vector3d d1 = lineA.Direction, d2 = lineB.Direction, w = lineA.From - lineB.From;
            double aa = d1 * d1, bb = d1 * d2, cc = d2 * d2, dd = d1 * w, ee = d2 * w, den = aa * cc - bb * bb;
            a = b = 0;
            if (!(Math.Abs(den) > 1e-12 * aa * cc)) return false;
            a = (bb * ee - cc * dd) / den; b = (aa * ee - bb * dd) / den;
            return true;
        }

        /// <summary>Every point of the line through each point along the direction where it crosses a Brep's faces;
        /// indices name the point each hit came from.</summary>
        public static Point3d[] ProjectPointsToBrepsEx(IEnumerable<Brep> breps, IEnumerable<Point3d> points, Vector3d direction, double tolerance, out int[] indices)
        {
            var hits = new List<Point3d>(); var idx = new List<int>(); var pts = points.ToList();
            foreach (var b in breps.Where(x => x != null))
                foreach (var face in b.FaceMeshes)
                    for (int i = 0; i < pts.Count; i++)
                        foreach (double t in MeshOps.RayHits(face, pts[i], direction))
                        {
                            var h = pts[i] + direction * t;
                            if (!Enumerable.Range(0, hits.Count).Any(k => idx[k] == i && hits[k].DistanceTo(h) <= tolerance)) { hits.Add(h); idx.Add(i); }
                        }
            indices = idx.ToArray();
            return hits.ToArray();
        }
    }
}
