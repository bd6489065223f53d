// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry.Intersect: Brep/plane sections (every face-mesh
// triangle cut by the plane, the segments chained into PolylineCurves), curve/plane crossings, curve/curve crossings
// (segments coming within the tolerance) and curve/Brep points (segments through the face meshes' triangles), all on
// the curves' polylines (exact for a PolylineCurve); overlaps are not reported.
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
            // chain the segments: open chains from their ends first, then the loops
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
                    curves.Add(new PolylineCurve(chain.Select(i => w.Points[i])));
                }
            intersectionCurves = curves.ToArray();
            return true;
        }

        /// <summary>Plain: a Brep/Brep intersection is a kernel operation; no result (false).</summary>
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = new Curve[0]; intersectionPoints = new Point3d[0];
            return false;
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
                        ev.Add(new IntersectionEvent { ParameterA = ta[i - 1] + (ta[i] - ta[i - 1]) * s, PointA = pa, PointB = pb });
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
    }
}
