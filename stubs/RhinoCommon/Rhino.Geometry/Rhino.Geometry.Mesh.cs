// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: Mesh (vertex and face lists), MeshingParameters,
// and the mesh helpers the Brep stand-in builds on: welding coincident vertices, consistent face orientation,
// naked-edge loops, ear-clipping triangulation (a hole joined to its outline by a bridge), the divergence-theorem
// volume, point-in-polygon, polygon clipping, closest point on a triangle and ray/triangle hits. Mesh.CreateFromBrep hands back a
// copy of each Brep face's own triangle mesh (the meshing parameters do not refine it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
        public double Tolerance { get; set; }
        public double MaximumEdgeLength { get; set; }
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsQuad => C != D;
        public override string ToString() => IsQuad ? $"Q({A},{B},{C},{D})" : $"T({A},{B},{C})";
    }

    public class MeshVertexList : IEnumerable<Point3f>
    {
        internal readonly List<Point3d> P = new List<Point3d>();
        public int Count => P.Count;
        public Point3f this[int index]
        {
            get { var p = P[index]; return new Point3f((float)p.X, (float)p.Y, (float)p.Z); }
            set { P[index] = value; }
        }
        public int Add(double x, double y, double z) { P.Add(new Point3d(x, y, z)); return P.Count - 1; }
        public int Add(Point3d vertex) { P.Add(vertex); return P.Count - 1; }
        public IEnumerator<Point3f> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        internal readonly List<MeshFace> F = new List<MeshFace>();
        public int Count => F.Count;
        public MeshFace this[int index] { get => F[index]; set => F[index] = value; }
        public int AddFace(int a, int b, int c) { F.Add(new MeshFace(a, b, c)); return F.Count - 1; }
        public int AddFace(int a, int b, int c, int d) { F.Add(new MeshFace(a, b, c, d)); return F.Count - 1; }

        /// <summary>Splits each quad A,B,C,D into A,B,C and A,C,D.</summary>
        public bool ConvertQuadsToTriangles()
        {
            var outF = new List<MeshFace>();
            foreach (var f in F)
            {
                outF.Add(new MeshFace(f.A, f.B, f.C));
                if (f.IsQuad) outF.Add(new MeshFace(f.A, f.C, f.D));
            }
            bool changed = outF.Count != F.Count;
            F.Clear(); F.AddRange(outF);
            return changed;
        }
        public IEnumerator<MeshFace> GetEnumerator() => F.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        /// <summary>Set when the mesh is a grid made by MeshOps.Grid: nu, nv, 1 when wrapped in u, 1 when flipped.</summary>
        internal int[] Grid;
        public override bool IsValid => Faces.Count > 0;

        /// <summary>True when every edge is shared by exactly two faces (after welding coincident vertices).</summary>
        public bool IsClosed
        {
            get { var m = (Mesh)Duplicate(); m.Weld(Math.PI); m.Compact(); return MeshOps.EdgeUses(m).Values.All(l => l.Count == 2) && m.Faces.Count > 0; }
        }

        /// <summary>One mesh per Brep face: a copy of the triangle mesh the face carries.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
            brep?.FaceMeshes.Select(m => (Mesh)m.Duplicate()).ToArray();

        public void Append(Mesh other)
        {
            if (other == null) return;
            int off = Vertices.Count;
            Vertices.P.AddRange(other.Vertices.P);
            foreach (var f in other.Faces.F) Faces.F.Add(new MeshFace(f.A + off, f.B + off, f.C + off, f.D + off));
        }

        /// <summary>Merges vertices at the same location (within 1e-9 of the mesh size); all of them whatever the angle.</summary>
        public void Weld(double angleToleranceRadians)
        {
            var w = new Welder(Math.Max(1e-12, 1e-9 * GetBoundingBox(true).Diagonal.Length));
            var map = Vertices.P.Select(w.Id).ToArray();
            for (int i = 0; i < Faces.F.Count; i++)
            {
                var f = Faces.F[i];
                Faces.F[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
            Vertices.P.Clear(); Vertices.P.AddRange(w.Points);
        }

        /// <summary>Drops faces with a repeated vertex and vertices no face uses.</summary>
        public bool Compact()
        {
            var faces = Faces.F.Where(f => f.A != f.B && f.B != f.C && f.A != f.C && f.A != f.D && f.B != f.D).ToList();
            var map = new int[Vertices.Count];
            for (int i = 0; i < map.Length; i++) map[i] = -1;
            var pts = new List<Point3d>();
            int Use(int v) { if (map[v] < 0) { map[v] = pts.Count; pts.Add(Vertices.P[v]); } return map[v]; }
            var nf = faces.Select(f => new MeshFace(Use(f.A), Use(f.B), Use(f.C), Use(f.D))).ToList();
            Faces.F.Clear(); Faces.F.AddRange(nf);
            Vertices.P.Clear(); Vertices.P.AddRange(pts);
            return true;
        }

        /// <summary>Makes neighbouring faces wind the same way (walking across shared edges); each closed
        /// connected part is then turned to point outward (positive volume). Returns the number of faces flipped.</summary>
        public int UnifyNormals()
        {
            Faces.ConvertQuadsToTriangles();
            var F = Faces.F; int n = F.Count;
            var uses = MeshOps.EdgeUses(this);
            var flipped = new bool[n]; var comp = new int[n];
            for (int i = 0; i < n; i++) comp[i] = -1;
            int nComp = 0;
            for (int seed = 0; seed < n; seed++)
            {
                if (comp[seed] >= 0) continue;
                var members = new List<int> { seed }; comp[seed] = nComp;
                bool closed = true;
                for (int qi = 0; qi < members.Count; qi++)
                {
                    int fi = members[qi]; var f = F[fi];
                    foreach (var (a, b) in new[] { (f.A, f.B), (f.B, f.C), (f.C, f.A) })
                    {
                        var list = uses[MeshOps.Key(a, b)];
                        if (list.Count != 2) closed = false;
                        foreach (int g in list)
                        {
                            if (comp[g] >= 0) continue;
                            var h = F[g];
                            if ((h.A == a && h.B == b) || (h.B == a && h.C == b) || (h.C == a && h.A == b))
                            { F[g] = new MeshFace(h.A, h.C, h.B); flipped[g] = !flipped[g]; }
                            comp[g] = nComp; members.Add(g);
                        }
                    }
                }
                if (closed && MeshOps.VolumeOf(Vertices.P, members.Select(i => F[i]), out _) < 0)
                    foreach (int i in members) { var h = F[i]; F[i] = new MeshFace(h.A, h.C, h.B); flipped[i] = !flipped[i]; }
                nComp++;
            }
            return flipped.Count(b => b);
        }

        /// <summary>Signed enclosed volume (divergence theorem); negative when the faces point inward.</summary>
        public double Volume() => MeshOps.VolumeOf(Vertices.P, Faces.F, out _);

        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (!faceOrientation && !faceNormals) return;
            for (int i = 0; i < Faces.F.Count; i++)
            {
                var f = Faces.F[i];
                Faces.F[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);
            }
        }

        /// <summary>For a mesh made as a grid: its vertices by (i, j), which a face's surface evaluates bilinearly.</summary>
        internal Point3d[,] Net;

        public override GeometryBase Duplicate() { var m = new Mesh(); m.Append(this); m.Net = (Point3d[,])Net?.Clone(); m.Grid = Grid; return m; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.P);
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.P.Count; i++) { var p = Vertices.P[i]; p.Transform(xform); Vertices.P[i] = p; }
            if (Net != null) for (int i = 0; i < Net.GetLength(0); i++) for (int j = 0; j < Net.GetLength(1); j++) Net[i, j] = xform * Net[i, j];
            return true;
        }
    }

    /// <summary>Gives one index per location: points closer than the tolerance share an index.</summary>
    internal class Welder
    {
        readonly double _tol;
        readonly Dictionary<(long, long, long), List<int>> _cells = new Dictionary<(long, long, long), List<int>>();
        public readonly List<Point3d> Points = new List<Point3d>();
        public Welder(double tol) { _tol = tol; }

        public int Id(Point3d p)
        {
            long cx = (long)Math.Floor(p.X / _tol), cy = (long)Math.Floor(p.Y / _tol), cz = (long)Math.Floor(p.Z / _tol);
            for (long i = cx - 1; i <= cx + 1; i++)
                for (long j = cy - 1; j <= cy + 1; j++)
                    for (long k = cz - 1; k <= cz + 1; k++)
                        if (_cells.TryGetValue((i, j, k), out var l))
                            foreach (int id in l) if (Points[id].DistanceTo(p) <= _tol) return id;
            if (!_cells.TryGetValue((cx, cy, cz), out var cell)) _cells[(cx, cy, cz)] = cell = new List<int>();
            cell.Add(Points.Count); Points.Add(p);
            return Points.Count - 1;
        }
    }

    internal static class MeshOps
    {
        internal static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        /// <summary>Hashes edge keys well (long's own hash, hi ^ lo, collides for neighbouring indices).</summary>
        internal sealed class KeyComparer : IEqualityComparer<long>
        {
            public static readonly KeyComparer Instance = new KeyComparer();
            public bool Equals(long x, long y) => x == y;
            public int GetHashCode(long k) => (int)((ulong)(k * -7046029254386353131L) >> 32);
        }

        /// <summary>Undirected edge -> faces using it (triangle faces).</summary>
        internal static Dictionary<long, List<int>> EdgeUses(Mesh m)
        {
            var d = new Dictionary<long, List<int>>(KeyComparer.Instance);
            for (int i = 0; i < m.Faces.F.Count; i++)
            {
                var f = m.Faces.F[i];
                var es = f.IsQuad ? new[] { (f.A, f.B), (f.B, f.C), (f.C, f.D), (f.D, f.A) } : new[] { (f.A, f.B), (f.B, f.C), (f.C, f.A) };
                foreach (var (a, b) in es)
                {
                    long k = Key(a, b);
                    if (!d.TryGetValue(k, out var l)) d[k] = l = new List<int>();
                    l.Add(i);
                }
            }
            return d;
        }

        /// <summary>Signed volume and its centroid by the divergence theorem (tetrahedra from the origin).</summary>
        internal static double VolumeOf(List<Point3d> v, IEnumerable<MeshFace> faces, out Point3d centroid)
        {
            double vol = 0, cx = 0, cy = 0, cz = 0;
            void Tri(Point3d a, Point3d b, Point3d c)
            {
                double d = (a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X)) / 6.0;
                vol += d; cx += d * (a.X + b.X + c.X) / 4; cy += d * (a.Y + b.Y + c.Y) / 4; cz += d * (a.Z + b.Z + c.Z) / 4;
            }
            foreach (var f in faces)
            {
                Tri(v[f.A], v[f.B], v[f.C]);
                if (f.IsQuad) Tri(v[f.A], v[f.C], v[f.D]);
            }
            centroid = vol != 0 ? new Point3d(cx / vol, cy / vol, cz / vol) : Point3d.Unset;
            return vol;
        }

        /// <summary>Loops of naked edges (edges of one face only), each in the direction its face walks it.</summary>
        internal static List<List<int>> NakedLoops(Mesh m)
        {
            var uses = EdgeUses(m);
            var next = new Dictionary<int, List<int>>();
            foreach (var f in m.Faces.F)
                foreach (var (a, b) in new[] { (f.A, f.B), (f.B, f.C), (f.C, f.A) })
                    if (uses[Key(a, b)].Count == 1)
                    {
                        if (!next.TryGetValue(a, out var l)) next[a] = l = new List<int>();
                        l.Add(b);
                    }
            var loops = new List<List<int>>();
            foreach (int start in next.Keys.ToList())
                while (next[start].Count > 0)
                {
                    var loop = new List<int> { start };
                    int cur = start;
                    while (next.TryGetValue(cur, out var l) && l.Count > 0)
                    {
                        int nx = l[0]; l.RemoveAt(0);
                        if (nx == start) break;
                        loop.Add(nx); cur = nx;
                    }
                    if (loop.Count >= 3) loops.Add(loop);
                }
            return loops;
        }

        /// <summary>Newell normal of a polygon (length = twice its area).</summary>
        internal static Vector3d Newell(IList<Point3d> p)
        {
            var n = Vector3d.Zero;
            for (int i = 0; i < p.Count; i++)
            {
                Point3d a = p[i], b = p[(i + 1) % p.Count];
                n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            return n;
        }

        /// <summary>A planar polygon as a triangle mesh (ear clipping), wound like the polygon; null when the polygon
        /// is degenerate or strays further than tol from its plane.</summary>
        internal static Mesh PlanarPatch(IList<Point3d> poly, double tol)
        {
            if (poly.Count < 3) return null;
            var n = Newell(poly);
            if (!n.Unitize()) return null;
            var c = new Point3d(poly.Average(p => p.X), poly.Average(p => p.Y), poly.Average(p => p.Z));
            if (poly.Any(p => Math.Abs((p - c) * n) > tol)) return null;
            var pl = new Plane(c, n);
            var xy = poly.Select(p => (x: (p - c) * pl.XAxis, y: (p - c) * pl.YAxis)).ToArray();
            var m = new Mesh();
            foreach (var p in poly) m.Vertices.Add(p);
            var idx = Enumerable.Range(0, poly.Count).ToList();
            double Cross(int a, int b, int d) =>
                (xy[b].x - xy[a].x) * (xy[d].y - xy[a].y) - (xy[b].y - xy[a].y) * (xy[d].x - xy[a].x);
            double eps = 1e-12 * poly.Select(p => p.DistanceTo(c)).Max() * poly.Select(p => p.DistanceTo(c)).Max();
            while (idx.Count > 3)
            {
                int best = -1; double bestCross = double.NegativeInfinity;
                for (int k = 0; k < idx.Count && best < 0; k++)
                {
                    int a = idx[(k + idx.Count - 1) % idx.Count], b = idx[k], d = idx[(k + 1) % idx.Count];
                    double cr = Cross(a, b, d);
                    if (cr > bestCross) bestCross = cr;
                    if (cr <= eps) continue;
                    bool blocked = false;
                    foreach (int q in idx)
                    {
                        if (q == a || q == b || q == d) continue;
                        if (poly[q] == poly[a] || poly[q] == poly[b] || poly[q] == poly[d]) continue;
                        if (Cross(a, b, q) >= -eps && Cross(b, d, q) >= -eps && Cross(d, a, q) >= -eps) { blocked = true; break; }
                    }
                    if (!blocked) best = k;
                }
                if (best < 0) // no clean ear (collinear or self-touching rest): clip the most convex corner
                    for (int k = 0; k < idx.Count && best < 0; k++)
                        if (Cross(idx[(k + idx.Count - 1) % idx.Count], idx[k], idx[(k + 1) % idx.Count]) >= bestCross) best = k;
                m.Faces.AddFace(idx[(best + idx.Count - 1) % idx.Count], idx[best], idx[(best + 1) % idx.Count]);
                idx.RemoveAt(best);
            }
            m.Faces.AddFace(idx[0], idx[1], idx[2]);
            return m;
        }

        /// <summary>A triangle grid through pt(i, j), i = 0..nu, j = 0..nv; wrapU reuses column 0 for column nu.</summary>
        internal static Mesh Grid(Func<int, int, Point3d> pt, int nu, int nv, bool wrapU, bool flip)
        {
            var m = new Mesh();
            int cols = wrapU ? nu : nu + 1;
            for (int j = 0; j <= nv; j++)
                for (int i = 0; i < cols; i++) m.Vertices.Add(pt(i, j));
            int V(int i, int j) => j * cols + (i % cols);
            m.Net = new Point3d[nu + 1, nv + 1];
            for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) m.Net[i, j] = m.Vertices.P[V(i, j)];
            for (int j = 0; j < nv; j++)
                for (int i = 0; i < nu; i++)
                {
                    if (flip) { m.Faces.AddFace(V(i, j), V(i + 1, j + 1), V(i + 1, j)); m.Faces.AddFace(V(i, j), V(i, j + 1), V(i + 1, j + 1)); }
                    else { m.Faces.AddFace(V(i, j), V(i + 1, j), V(i + 1, j + 1)); m.Faces.AddFace(V(i, j), V(i + 1, j + 1), V(i, j + 1)); }
                }
            m.Grid = new[] { nu, nv, wrapU ? 1 : 0, flip ? 1 : 0 };
            return m;
        }

        /// <summary>Whether q, seen along the plane's normal, lies inside the closed polygon (crossing count).</summary>
        internal static bool InPolygon(IList<Point3d> poly, Plane plane, Point3d q)
        {
            bool inside = false;
            double X(Point3d p) => (p - plane.Origin) * plane.XAxis;
            double Y(Point3d p) => (p - plane.Origin) * plane.YAxis;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((Y(poly[i]) > Y(q)) != (Y(poly[j]) > Y(q)) &&
                    X(q) < X(poly[j]) + (X(poly[i]) - X(poly[j])) * (Y(q) - Y(poly[j])) / (Y(poly[i]) - Y(poly[j]))) inside = !inside;
            return inside;
        }

        /// <summary>Closed loops as planar faces, the largest first: a later loop in an earlier face's plane (within tol)
        /// and inside its outline is a hole of it. Each face: its loops (outer first) and the outline with the holes
        /// bridged in.</summary>
        internal static List<(List<List<Point3d>> Loops, List<Point3d> Outline)> Nest(IEnumerable<List<Point3d>> loops, double tol)
        {
            var res = new List<(List<List<Point3d>> Loops, List<Point3d> Outline)>(); var planes = new List<Plane>();
            foreach (var loop in loops.OrderByDescending(p => Newell(p).Length))
            {
                int k = Enumerable.Range(0, res.Count).Where(i => loop.All(q => Math.Abs(planes[i].DistanceTo(q)) <= tol
                    && InPolygon(res[i].Outline, planes[i], q))).DefaultIfEmpty(-1).First();
                if (k >= 0) { res[k].Loops.Add(loop); res[k] = (res[k].Loops, Bridge(res[k].Outline, loop)); continue; }
                res.Add((new List<List<Point3d>> { loop }, loop)); planes.Add(new Plane(loop[0], Newell(loop)));
            }
            return res;
        }

        /// <summary>The outline and a hole inside it as one polygon: the hole, walked the other way, joined to the
        /// outline by a bridge between their nearest vertices.</summary>
        internal static List<Point3d> Bridge(List<Point3d> outer, List<Point3d> hole)
        {
            var h = new List<Point3d>(hole);
            if (Newell(outer) * Newell(h) > 0) h.Reverse();
            int bi = 0, bj = 0;
            for (int i = 0; i < outer.Count; i++)
                for (int j = 0; j < h.Count; j++)
                    if (outer[i].DistanceTo(h[j]) < outer[bi].DistanceTo(h[bj])) { bi = i; bj = j; }
            var res = outer.Take(bi + 1).ToList();
            for (int k = 0; k <= h.Count; k++) res.Add(h[(bj + k) % h.Count]);
            res.AddRange(outer.Skip(bi));
            return res;
        }

        /// <summary>The polygon clipped to the inside of a convex polygon in the same plane (Sutherland-Hodgman).</summary>
        internal static List<Point3d> Clip(List<Point3d> subject, List<Point3d> convex)
        {
            var n = Newell(convex); var res = subject;
            for (int i = 0; i + 1 < convex.Count && res.Count > 0; i++)
            {
                Point3d c1 = convex[i], c2 = convex[i + 1];
                if (c1.DistanceTo(c2) == 0) continue;
                double D(Point3d p) => Vector3d.CrossProduct(c2 - c1, p - c1) * n;
                var input = res; res = new List<Point3d>();
                for (int k = 0; k < input.Count; k++)
                {
                    Point3d s = input[k], e = input[(k + 1) % input.Count];
                    double ds = D(s), de = D(e);
                    if (ds >= 0) res.Add(s);
                    if ((ds >= 0) != (de >= 0)) res.Add(Cut(s, ds, e, de));
                }
            }
            return res;
        }

        /// <summary>The point of triangle abc nearest p, with the weights of b and c.</summary>
        internal static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double wb, out double wc)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d00 = ab * ab, d01 = ab * ac, d11 = ac * ac, d20 = ap * ab, d21 = ap * ac, den = d00 * d11 - d01 * d01;
            wb = den != 0 ? (d11 * d20 - d01 * d21) / den : 0; wc = den != 0 ? (d00 * d21 - d01 * d20) / den : 0;
            if (wb < 0 || wc < 0 || wb + wc > 1) // outside: the nearest point on the three edges
            {
                double best = double.MaxValue, rb = 0, rc = 0;
                foreach (var (s, e, sb, sc, eb, ec) in new[] { (a, b, 0.0, 0.0, 1.0, 0.0), (b, c, 1.0, 0.0, 0.0, 1.0), (c, a, 0.0, 1.0, 0.0, 0.0) })
                {
                    var d = e - s; double t = d * d > 0 ? Math.Max(0, Math.Min(1, ((p - s) * d) / (d * d))) : 0;
                    double dist = (s + d * t).DistanceTo(p);
                    if (dist < best) { best = dist; rb = sb + (eb - sb) * t; rc = sc + (ec - sc) * t; }
                }
                wb = rb; wc = rc;
            }
            return a + ab * wb + ac * wc;
        }

        /// <summary>Parameters t where o + t d crosses the mesh's triangles (Moller-Trumbore), in any order.</summary>
        internal static List<double> RayHits(Mesh m, Point3d o, Vector3d d)
        {
            var ts = new List<double>();
            var t3 = (Mesh)m.Duplicate(); t3.Faces.ConvertQuadsToTriangles();
            foreach (var f in t3.Faces.F)
            {
                Point3d a = t3.Vertices.P[f.A]; Vector3d e1 = t3.Vertices.P[f.B] - a, e2 = t3.Vertices.P[f.C] - a;
                var pv = Vector3d.CrossProduct(d, e2); double det = e1 * pv;
                if (Math.Abs(det) <= 1e-12 * e1.Length * e2.Length * d.Length) continue;
                var tv = o - a; double u = tv * pv / det;
                if (u < 0 || u > 1) continue;
                var qv = Vector3d.CrossProduct(tv, e1); double v = d * qv / det;
                if (v < 0 || u + v > 1) continue;
                ts.Add(e2 * qv / det);
            }
            return ts;
        }

        /// <summary>Where the edge a-b crosses a plane (da, db: signed distances), computed the same way whichever
        /// way round the edge is given, so faces sharing the edge get the identical point.</summary>
        internal static Point3d Cut(Point3d a, double da, Point3d b, double db)
        {
            if (b.X < a.X || (b.X == a.X && (b.Y < a.Y || (b.Y == a.Y && b.Z < a.Z)))) { (a, b) = (b, a); (da, db) = (db, da); }
            return a + (b - a) * (da / (da - db));
        }
    }
}
