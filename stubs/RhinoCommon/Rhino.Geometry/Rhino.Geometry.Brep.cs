// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: Brep, a list of faces each carrying a fixed triangle
// mesh made when the face is made (a box face: a grid of its rectangle; a loft: the ruled surface between the sections
// sampled on a grid, straight between sections whatever the LoftType, start/end points lofted to; a planar face: its
// boundary triangulated; a loop inside another is its hole). IsSolid, orientation, Trim(Plane), CapPlanarHoles,
// closest point, IsPointInside (ray parity), SplitKinkyFaces (a face split where its triangles meet at more than the
// angle), areas and volumes (divergence theorem) work on those meshes. A face's (u, v) is a place on its mesh:
// u = triangle index + half the weight of the triangle's second corner, v = the weight of its third.
// Kernel operations answer plainly: JoinBreps and CreateBooleanUnion put all inputs' faces together in one Brep;
// MergeCoplanarFaces merges nothing (false); CreateBooleanIntersection answers only for a first Brep lofted through
// closed planar sections: the loft of those sections each clipped by the second Brep's section in its plane
// (Sutherland-Hodgman, exact where that section is convex), resampled evenly by length, capped and split at kinks.
// With sets of Breps, a second set of planar faces (a box, convex) trims the first by every face plane and caps.
// Split by a one-face planar cutter gives the parts on either side of its plane; a solid's parts are capped on the
// cut (an open part's volume taken about a point of the cut is the same), an open Brep's stay open. A one-face planar
// Brep split by a closed Brep gives the regions of the solid's plane section and the face with them as holes. Split by
// any other cutter gives its two sides (each vertex on the side of its nearest cutter triangle), left open;
// a split by several Breps splits by each in turn, along their crossing curves where those split it. A
// BrepFace is a Surface whose shape is its own mesh; a PlaneSurface is a planar rectangle. CreateBooleanDifference
// answers plainly (the first Brep(s) unchanged) and CreateFilletEdges gives no result, as the real call can fail. Edges
// are the chains of mesh edges shared by one pair of faces (or naked on one face), cut where they turn by more than 30
// degrees; naked-edge curves are the welded mesh's naked edges chained (whatever the faces' winding). Vertices are the
// edges' distinct ends; a face's loops are its mesh's naked-edge loops, the one enclosing the largest area outer and
// those inside it in its plane its holes (inner), without parameter-space trims but a grid face's outer sides. A face
// made as a grid (box, loft, ruled surface, corner points) has the grid's column and row as its (u, v) (see Surface), keeps it through copies and
// transforms, and splits by curves along its iso-curves into sub-grids; a planar face splits by a closed planar curve
// inside it into the face with that hole and the piece inside, and by a straight curve along the plane through it
// perpendicular to the face. A sweep is the loft through copies of the shape carried along the rail by parallel
// transport; a pipe sweeps a 16-sided circle. A trimmed plane is the planar face of the curves projected to the plane.
// CreateFromCornerPoints is a 1x1 grid; CreateOffsetBrep moves each face along its mean normal and, for a solid, joins
// the copy with ruled side walls; GetArea sums the triangles. BrepFace.Split by curves on a face with neither grid nor
// plane, CreateBooleanSplit and CreateBlendSurface give no result, as the real calls can fail.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }
    public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }
    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }
    public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3, CurveOnSurface = 4, PointOnSurface = 5 }
    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }
    public enum BlendType { Fillet = 0, Chamfer = 1, Blend = 2 }
    public enum RailType { DistanceFromEdge = 0, RollingBall = 1, DistanceBetweenRails = 2 }
    public enum PipeCapMode { None = 0, Flat = 1, Round = 2 }

    public class BrepFace : Surface
    {
        internal BrepFace(Mesh mesh) { Mesh = mesh; Shape = new Brep(); Shape.FaceMeshes.Add(mesh); }
        internal Mesh Mesh;
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public Surface UnderlyingSurface() => new Surface { Shape = DuplicateFace(false) };

        /// <summary>The plane through the mesh's vertex mean, normal the area-weighted triangle normal; false when a
        /// vertex lies farther than tolerance from it.</summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            var m = (Mesh)Mesh.Duplicate(); m.Faces.ConvertQuadsToTriangles();
            var P = m.Vertices.P; var n = Vector3d.Zero;
            foreach (var f in m.Faces.F) n += Vector3d.CrossProduct(P[f.B] - P[f.A], P[f.C] - P[f.A]);
            plane = Plane.Unset;
            if (P.Count == 0 || !n.Unitize()) return false;
            var c = new Point3d(P.Average(p => p.X), P.Average(p => p.Y), P.Average(p => p.Z));
            plane = new Plane(c, n);
            var pl = plane;
            return P.All(p => Math.Abs(pl.DistanceTo(p)) <= tolerance);
        }

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, 1e-9 * Math.Max(1, Mesh.GetBoundingBox(true).Diagonal.Length));

        public Brep DuplicateFace(bool duplicateMeshes) { var b = new Brep(); b.FaceMeshes.Add((Mesh)Mesh.Duplicate()); return b; }
        public BrepLoop OuterLoop => new BrepLoop(Mesh);

        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            u = v = 0; double best = double.MaxValue;
            if (Mesh.Grid != null) { GridUv.Closest(Mesh, testPoint, out u, out v); return true; }
            for (int i = 0; i < Mesh.Faces.Count; i++)
            {
                var q = MeshOps.ClosestOnTriangle(testPoint, Corner(i, 0), Corner(i, 1), Corner(i, 2), out double wb, out double wc);
                if (q.DistanceTo(testPoint) < best) { best = q.DistanceTo(testPoint); u = i + wb / 2; v = wc; }
            }
            return Mesh.Faces.Count > 0;
        }

        public Point3d PointAt(double u, double v)
        {
            if (Mesh.Grid != null) return GridUv.Point(Mesh, u, v);
            int i = (int)Math.Floor(u); Point3d a = Corner(i, 0);
            return a + (Corner(i, 1) - a) * ((u - i) * 2) + (Corner(i, 2) - a) * v;
        }

        public Vector3d NormalAt(double u, double v)
        {
            if (Mesh.Grid != null) return GridUv.Normal(Mesh, u, v);
            int i = (int)Math.Floor(u); Point3d a = Corner(i, 0);
            var n = Vector3d.CrossProduct(Corner(i, 1) - a, Corner(i, 2) - a); n.Unitize();
            return n;
        }

        /// <summary>Grid faces: the grid's columns (0) or rows (1); other faces: the triangle index range (0) or 0..1.</summary>
        public new Interval Domain(int direction) =>
            Mesh.Grid != null ? new Interval(0, Mesh.Grid[direction]) : direction == 0 ? new Interval(0, Mesh.Faces.Count - 0.5) : new Interval(0, 1);

        /// <summary>The outer loop, then the holes in it.</summary>
        public IList<BrepLoop> Loops => Enumerable.Range(0, BrepLoop.Of(Mesh).Count).Select(i => new BrepLoop(Mesh, i)).ToList();

        /// <summary>The iso-curve (a grid face has no trims, so it is whole); null where there is none.</summary>
        public Curve[] TrimAwareIsoCurve(int direction, double constantParameter)
        {
            var c = IsoCurve(direction, constantParameter);
            return c == null ? null : new[] { c };
        }

        public PointFaceRelation IsPointOnFace(double u, double v)
        {
            if (Mesh.Grid != null) return u < 0 || v < 0 || u > Mesh.Grid[0] || v > Mesh.Grid[1] ? PointFaceRelation.Exterior
                : u == 0 || v == 0 || u == Mesh.Grid[0] || v == Mesh.Grid[1] ? PointFaceRelation.Boundary : PointFaceRelation.Interior;
            int i = (int)Math.Floor(u); double wb = (u - i) * 2;
            return i < 0 || i >= Mesh.Faces.Count || v < 0 || wb + v > 1 ? PointFaceRelation.Exterior : PointFaceRelation.Interior;
        }

        /// <summary>A grid face cut along the iso-curves among the curves; a planar face cut by a closed planar curve
        /// inside it (the face with the hole, and the inside). Null when nothing cuts.</summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance)
        {
            var pieces = Brep.SplitMesh(Mesh, curves, tolerance);
            if (pieces.Count < 2) return null;
            var b = new Brep(); b.FaceMeshes.AddRange(pieces);
            return b;
        }

        Point3d Corner(int tri, int k) { var f = Mesh.Faces[tri]; return Mesh.Vertices.P[k == 0 ? f.A : k == 1 ? f.B : f.C]; }

        public int FaceIndex { get; internal set; } = -1;

        /// <summary>A face's surface is its own mesh, so the face is never reversed against it.</summary>
        public bool OrientationIsReversed => false;
    }

    public class BrepLoop
    {
        readonly Mesh _m;
        readonly int _index;
        internal BrepLoop(Mesh m, int index = 0) { _m = m; _index = index; }

        /// <summary>The mesh's naked-edge loops that bound the face: the one enclosing the largest area, then the holes in
        /// it (loops inside it in its plane).</summary>
        internal static List<List<Point3d>> Of(Mesh face)
        {
            var m = (Mesh)face.Duplicate(); m.Faces.ConvertQuadsToTriangles(); m.Weld(Math.PI);
            var loops = MeshOps.NakedLoops(m).Select(l => l.Select(i => m.Vertices.P[i]).ToList());
            return MeshOps.Nest(loops, 1e-6 * Math.Max(1, m.GetBoundingBox(true).Diagonal.Length)).FirstOrDefault().Loops ?? new List<List<Point3d>>();
        }

        /// <summary>A grid face's outer boundary in its (u, v): the trims along its four sides; none otherwise.</summary>
        public IList<BrepTrim> Trims
        {
            get
            {
                var g = _m.Grid;
                if (g == null || _index > 0) return new BrepTrim[0];
                var c = new[] { new Point3d(0, 0, 0), new Point3d(g[0], 0, 0), new Point3d(g[0], g[1], 0), new Point3d(0, g[1], 0) };
                return Enumerable.Range(0, 4).Select(i => new BrepTrim(c[i], c[(i + 1) % 4])).ToArray();
            }
        }

        /// <summary>The outer boundary in (u, v) as a closed polyline; null without a grid.</summary>
        public Curve To2dCurve() => _m.Grid == null ? null : Curve.JoinCurves(Trims, 1e-9)[0];

        /// <summary>The loop as a closed polyline.</summary>
        public Curve To3dCurve()
        {
            var loops = Of(_m);
            return _index >= loops.Count ? null : new PolylineCurve(loops[_index].Concat(new[] { loops[_index][0] }));
        }
        public BrepLoopType LoopType => _index == 0 ? BrepLoopType.Outer : BrepLoopType.Inner;
    }

    /// <summary>A corner of a Brep: an end of one of its edges.</summary>
    public class BrepVertex : Point
    {
        internal BrepVertex(Point3d location) : base(location) { }
    }

    /// <summary>A trim: a straight piece of a face's boundary in its (u, v).</summary>
    public class BrepTrim : PolylineCurve
    {
        internal BrepTrim(Point3d a, Point3d b) : base(new[] { a, b }) { }
        public IsoStatus IsoStatus { get; internal set; }
        public BrepEdge Edge { get; internal set; }
    }

    /// <summary>An edge: a chain of the face meshes' boundary segments, as a polyline.</summary>
    public class BrepEdge : PolylineCurve
    {
        internal BrepEdge(IEnumerable<Point3d> points, int index, EdgeAdjacency valence) : base(points) { EdgeIndex = index; Valence = valence; }
        public int EdgeIndex { get; }
        public EdgeAdjacency Valence { get; }
        internal int[] Faces = new int[0];
        /// <summary>Indices of the faces meeting at the edge (one for a naked edge).</summary>
        public int[] AdjacentFaces() => (int[])Faces.Clone();
        /// <summary>An edge lies on its faces' meshes exactly.</summary>
        public double Tolerance => 0;
    }

    /// <summary>A planar rectangle: the plane and the extents along its X and Y axes.</summary>
    public class PlaneSurface : Surface
    {
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            double[] xs = { xExtents.T0, xExtents.T1 }, ys = { yExtents.T0, yExtents.T1 };
            Shape = new Brep();
            Shape.FaceMeshes.Add(MeshOps.Grid((i, j) => plane.Origin + plane.XAxis * xs[i] + plane.YAxis * ys[j], 1, 1, false, false));
        }
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep _b;
        internal BrepFaceList(Brep b) { _b = b; }
        public int Count => _b.FaceMeshes.Count;
        public BrepFace this[int index] => new BrepFace(_b.FaceMeshes[index]) { FaceIndex = index };
        public IEnumerator<BrepFace> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Splits each face where neighbouring triangles meet at more than kinkTolerance (radians).</summary>
        public bool SplitKinkyFaces(double kinkTolerance, bool compact)
        {
            var split = new List<Mesh>();
            foreach (var face in _b.FaceMeshes)
            {
                var m = (Mesh)face.Duplicate(); m.Faces.ConvertQuadsToTriangles(); m.Weld(Math.PI);
                var F = m.Faces.F; var P = m.Vertices.P;
                var normal = F.Select(f => { var n = Vector3d.CrossProduct(P[f.B] - P[f.A], P[f.C] - P[f.A]); return n.Unitize() ? n : Vector3d.Zero; }).ToList();
                var uses = MeshOps.EdgeUses(m);
                var region = Enumerable.Repeat(-1, F.Count).ToArray();
                for (int seed = 0; seed < F.Count; seed++)
                {
                    if (region[seed] >= 0) continue;
                    var part = new Mesh(); var vmap = new Dictionary<int, int>();
                    int V(int v) { if (!vmap.TryGetValue(v, out int id)) vmap[v] = id = part.Vertices.Add(P[v]); return id; }
                    var queue = new List<int> { seed }; region[seed] = seed;
                    for (int q = 0; q < queue.Count; q++)
                    {
                        var f = F[queue[q]];
                        part.Faces.AddFace(V(f.A), V(f.B), V(f.C));
                        foreach (var (a, b) in new[] { (f.A, f.B), (f.B, f.C), (f.C, f.A) })
                            foreach (int g in uses[MeshOps.Key(a, b)])
                                if (region[g] < 0 && (normal[g] * normal[queue[q]] >= Math.Cos(kinkTolerance) || normal[g].Length == 0 || normal[queue[q]].Length == 0))
                                { region[g] = seed; queue.Add(g); }
                    }
                    split.Add(part);
                }
            }
            _b.FaceMeshes.Clear(); _b.FaceMeshes.AddRange(split);
            return true;
        }

        /// <summary>Nothing to shrink: a face is its own mesh.</summary>
        public bool ShrinkFaces() => true;
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly Brep _b;
        internal BrepEdgeList(Brep b) { _b = b; }
        public int Count => _b.EdgeCurves().Count;
        public BrepEdge this[int index] => _b.EdgeCurves()[index];
        public IEnumerator<BrepEdge> GetEnumerator() => _b.EdgeCurves().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Brep : GeometryBase
    {
        internal readonly List<Mesh> FaceMeshes = new List<Mesh>();
        internal List<Curve> LoftSections; // a loft's closed sections (kept by copies), for CreateBooleanIntersection
        public Brep() { }
        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(this);
        /// <summary>
        /// This stub counts a Brep as valid whenever it has at least one face. RhinoCommon's
        /// IsValid also checks the Brep's topology and geometry.
        /// </summary>
        public override bool IsValid => FaceMeshes.Count > 0;

        /// <summary>Closed: after welding, every mesh edge is shared by exactly two triangles.</summary>
        public bool IsSolid
        {
            get
            {
                var m = Welded();
                return m.Faces.Count > 0 && MeshOps.EdgeUses(m).Values.All(l => l.Count == 2);
            }
        }

        /// <summary>All face meshes in one mesh, coincident vertices merged.</summary>
        internal Mesh Welded()
        {
            var m = new Mesh();
            foreach (var f in FaceMeshes) m.Append(f);
            m.Faces.ConvertQuadsToTriangles();
            m.Weld(Math.PI);
            m.Compact();
            return m;
        }

        /// <summary>Welded mesh edges grouped by the pair of faces that share them (face, -1 for a naked boundary).</summary>
        Dictionary<(int, int), List<long>> EdgeGroups(out Mesh m)
        {
            m = new Mesh(); var owner = new List<int>();
            for (int i = 0; i < FaceMeshes.Count; i++)
            {
                m.Append(FaceMeshes[i]);
                var f = FaceMeshes[i].Faces;
                for (int k = 0; k < f.Count; k++) owner.Add(i);
            }
            m.Weld(Math.PI);
            var groups = new Dictionary<(int, int), List<long>>();
            foreach (var kv in MeshOps.EdgeUses(m))
            {
                var fs = kv.Value.Select(t => owner[t]).Distinct().OrderBy(x => x).ToList();
                var key = fs.Count >= 2 ? (fs[0], fs[1]) : kv.Value.Count == 1 ? (fs[0], -1) : (-1, -1);
                if (key.Item1 < 0) continue;
                if (!groups.TryGetValue(key, out var l)) groups[key] = l = new List<long>();
                l.Add(kv.Key);
            }
            return groups;
        }

        /// <summary>Each group's segments chained into polylines, one edge per chain.</summary>
        internal List<BrepEdge> EdgeCurves()
        {
            var res = new List<BrepEdge>();
            foreach (var kv in EdgeGroups(out var m))
            {
                var g = kv.Value; var valence = kv.Key.Item2 < 0 ? EdgeAdjacency.Naked : EdgeAdjacency.Interior;
                foreach (var c in Intersect.Intersection.Chain(m.Vertices.P, g))
                    foreach (var piece in SplitAtCorners(c.ToPoints(), Math.PI / 6))
                        res.Add(new BrepEdge(piece, res.Count, valence) { Faces = kv.Key.Item2 < 0 ? new[] { kv.Key.Item1 } : new[] { kv.Key.Item1, kv.Key.Item2 } });
            }
            return res;
        }

        /// <summary>A chain cut where it turns by more than the angle (a closed one first turned to start at its sharpest corner).</summary>
        static List<List<Point3d>> SplitAtCorners(List<Point3d> p, double angle)
        {
            double Turn(int i, int a, int b) => Vector3d.VectorAngle(p[i] - p[a], p[b] - p[i]);
            bool closed = p.Count > 3 && p[0] == p[p.Count - 1];
            if (closed)
            {
                int n = p.Count - 1, k = Enumerable.Range(0, n).OrderByDescending(i => Turn(i, (i + n - 1) % n, (i + 1) % n)).First();
                p = Enumerable.Range(0, n + 1).Select(i => p[(k + i) % n]).ToList();
            }
            var res = new List<List<Point3d>> { new List<Point3d> { p[0] } };
            for (int i = 1; i < p.Count; i++)
            {
                res[res.Count - 1].Add(p[i]);
                if (i < p.Count - 1 && Turn(i, i - 1, i + 1) > angle) res.Add(new List<Point3d> { p[i] });
            }
            return res;
        }

        public BrepSolidOrientation SolidOrientation =>
            !IsSolid ? BrepSolidOrientation.None : Welded().Volume() >= 0 ? BrepSolidOrientation.Outward : BrepSolidOrientation.Inward;

        public void Flip() { foreach (var m in FaceMeshes) m.Flip(true, true, true); }

        /// <summary>Plain: nothing is merged.</summary>
        public bool MergeCoplanarFaces(double tolerance) => false;

        public Point3d ClosestPoint(Point3d testPoint)
        {
            Point3d best = Point3d.Unset;
            foreach (var face in Faces)
                if (face.ClosestPoint(testPoint, out double u, out double v) && (!best.IsValid || face.PointAt(u, v).DistanceTo(testPoint) < best.DistanceTo(testPoint)))
                    best = face.PointAt(u, v);
            return best;
        }

        /// <summary>Inside a closed Brep: a ray from the point crosses its mesh an odd number of times.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            // The tolerance and strictlyIn are ignored here, so a point on the surface falls
            // inside or outside by ray parity alone. RhinoCommon counts a point within tolerance
            // of the surface as inside unless strictlyIn is set.
            if (!IsSolid) return false;
            var m = Welded();
            double eps = 1e-9 * Math.Max(1.0, m.GetBoundingBox(true).Diagonal.Length);
            var hits = MeshOps.RayHits(m, point, new Vector3d(0.5773, 0.5776, 0.5771)).Where(t => t > eps).OrderBy(t => t).ToList();
            return hits.Where((t, i) => i == 0 || t - hits[i - 1] > eps).Count() % 2 == 1;
        }

        /// <summary>Only for a first Brep lofted through closed planar sections: each section clipped by the second Brep's
        /// section in its plane, resampled evenly by length from its outermost vertex, lofted straight, capped and split
        /// at kinks. Null for any other first Brep; empty when a section misses the second Brep.</summary>
        public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            // Any first Brep that is not a loft through closed sections gives null in this stub.
            // RhinoCommon intersects any pair of closed Breps.
            if (firstBrep?.LoftSections == null || secondBrep == null) return null;
            var secs = new List<Curve>();
            foreach (var sec in firstBrep.LoftSections)
            {
                var pts = sec.ToPoints(); pts.RemoveAt(pts.Count - 1);
                var plane = new Plane(pts[0], MeshOps.Newell(pts));
                Intersect.Intersection.BrepPlane(secondBrep, plane, tolerance, out var cuts, out _);
                var other = cuts.Where(c => c.IsClosed).Select(c => c.ToPoints()).OrderByDescending(c => MeshOps.Newell(c).Length).FirstOrDefault();
                if (other == null) return new Brep[0];
                var clip = MeshOps.Clip(pts, other);
                if (clip.Count < 3) return new Brep[0];
                if (MeshOps.Newell(clip) * plane.ZAxis < 0) clip.Reverse();
                int k = Enumerable.Range(0, clip.Count).OrderByDescending(i => (clip[i] - plane.Origin) * (plane.XAxis + plane.YAxis * 1e-3)).First();
                var ring = new PolylineCurve(clip.Skip(k).Concat(clip.Take(k + 1)));
                secs.Add(new PolylineCurve(ring.DivideByCount(256, true).Select(ring.PointAt)));
            }
            var res = CreateFromLoft(secs, Point3d.Unset, Point3d.Unset, LoftType.Straight, false)[0].CapPlanarHoles(tolerance);
            if (res == null) return new Brep[0];
            res.Faces.SplitKinkyFaces(Math.PI / 180, true);
            return new[] { res };
        }

        /// <summary>Plain: all the inputs' faces together in one Brep.</summary>
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) => JoinBreps(breps, tolerance);

        /// <summary>Signed enclosed volume (positive for outward faces); 0 for an open Brep.</summary>
        public double GetVolume()
        {
            if (!IsSolid) return 0;
            var m = Welded();
            return MeshOps.VolumeOf(m.Vertices.P, m.Faces.F, out _);
        }

        public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner)
        {
            var m = Welded();
            // nakedOuter and nakedInner are ignored here, so every naked edge chain is returned.
            // RhinoCommon leaves out the outer or the inner loops when their flag is false.
            return Intersect.Intersection.Chain(m.Vertices.P, MeshOps.EdgeUses(m).Where(kv => kv.Value.Count == 1).Select(kv => kv.Key)).ToArray();
        }

        /// <summary>Plain: no result (the real fillet can fail).</summary>
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii,
            BlendType blendType, RailType railType, double tolerance) => null;

        /// <summary>Plain: the first Brep unchanged.</summary>
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) => new[] { firstBrep.DuplicateBrep() };

        /// <summary>Plain: the first set unchanged.</summary>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) =>
            firstSet.Select(b => b.DuplicateBrep()).ToArray();

        /// <summary>The Coons patch of four curves that meet end to end (in any order and direction), on a 24 x 24 grid.</summary>
        public static Brep CreateEdgeSurface(IEnumerable<Curve> curves)
        {
            var pool = curves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            // This stub accepts exactly four curves. RhinoCommon's CreateEdgeSurface also takes
            // two or three.
            if (pool.Count != 4) return null;
            var loop = new List<Curve> { pool[0] }; pool.RemoveAt(0);
            while (pool.Count > 0)
            {
                var end = loop[loop.Count - 1].PointAtEnd;
                var next = pool.OrderBy(c => Math.Min(c.PointAtStart.DistanceTo(end), c.PointAtEnd.DistanceTo(end))).First();
                pool.Remove(next);
                loop.Add(next.PointAtEnd.DistanceTo(end) < next.PointAtStart.DistanceTo(end) ? new PolylineCurve(next.ToPoints().AsEnumerable().Reverse()) : next);
            }
            Point3d At(Curve c, double f) => c.PointAtNormalizedLength(f);
            Point3d c0(double u) => At(loop[0], u);
            Point3d c1(double v) => At(loop[1], v);
            Point3d c2(double u) => At(loop[2], 1 - u);
            Point3d c3(double v) => At(loop[3], 1 - v);
            Point3d p00 = c0(0), p10 = c0(1), p01 = c2(0), p11 = c2(1);
            const int n = 24;
            var net = new Point3d[n + 1, n + 1];
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    double u = i / (double)n, v = j / (double)n;
                    net[i, j] = c0(u) * (1 - v) + c2(u) * v + c3(v) * (1 - u) + c1(v) * u
                              + (Point3d.Origin - (p00 * ((1 - u) * (1 - v)) + p10 * (u * (1 - v)) + p01 * ((1 - u) * v) + p11 * (u * v)));
                }
            return Surface.FromNet(net).ToBrep();
        }

        public override GeometryBase Duplicate() => DuplicateBrep();
        public Brep DuplicateBrep()
        {
            var b = new Brep { LoftSections = LoftSections };
            foreach (var m in FaceMeshes) b.FaceMeshes.Add((Mesh)m.Duplicate());
            return b;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var bb = BoundingBox.Empty;
            foreach (var m in FaceMeshes) bb.Union(m.GetBoundingBox(accurate));
            return bb;
        }

        public override bool Transform(Transform xform)
        {
            foreach (var m in FaceMeshes) m.Transform(xform);
            return true;
        }

        /// <summary>Adds a copy of the other Brep's faces (two solids appended stay two shells of one Brep).</summary>
        public void Append(Brep other)
        {
            if (other == null) return;
            foreach (var m in other.FaceMeshes) FaceMeshes.Add((Mesh)m.Duplicate());
        }

        /// <summary>Keeps the part on the side opposite the plane's normal (as Rhino does): each face's triangles are
        /// clipped by the plane. The result is open where the plane cut; empty when nothing is left.</summary>
        public Brep[] Trim(Plane cutter, double intersectionTolerance) => TrimBy(cutter.DistanceTo);

        /// <summary>Keeps where the signed distance is not positive: each face's triangles clipped where it changes sign.</summary>
        Brep[] TrimBy(Func<Point3d, double> distance)
        {
            double eps = 1e-9 * Math.Max(1.0, GetBoundingBox(true).Diagonal.Length);
            var res = new Brep();
            foreach (var face in FaceMeshes)
            {
                var src = (Mesh)face.Duplicate(); src.Faces.ConvertQuadsToTriangles();
                var P = src.Vertices.P;
                var d = P.Select(p => { double s = distance(p); return Math.Abs(s) <= eps ? 0.0 : s; }).ToArray();
                var m = new Mesh();
                var vmap = new Dictionary<int, int>(); var cmap = new Dictionary<long, int>(MeshOps.KeyComparer.Instance);
                int Keep(int v) { if (!vmap.TryGetValue(v, out int id)) vmap[v] = id = m.Vertices.Add(P[v]); return id; }
                int CutAt(int a, int b)
                {
                    long k = MeshOps.Key(a, b);
                    if (!cmap.TryGetValue(k, out int id)) cmap[k] = id = m.Vertices.Add(MeshOps.Cut(P[a], d[a], P[b], d[b]));
                    return id;
                }
                foreach (var f in src.Faces.F)
                {
                    int[] t = { f.A, f.B, f.C };
                    if (t.All(v => d[v] <= 0)) { m.Faces.AddFace(Keep(f.A), Keep(f.B), Keep(f.C)); continue; }
                    var poly = new List<int>();
                    for (int i = 0; i < 3; i++)
                    {
                        int a = t[i], b = t[(i + 1) % 3];
                        if (d[a] <= 0) poly.Add(Keep(a));
                        if ((d[a] < 0 && d[b] > 0) || (d[a] > 0 && d[b] < 0)) poly.Add(CutAt(a, b));
                    }
                    for (int i = 1; i + 1 < poly.Count; i++) m.Faces.AddFace(poly[0], poly[i], poly[i + 1]);
                }
                if (m.Faces.Count > 0) res.FaceMeshes.Add(m);
            }
            return res.FaceMeshes.Count > 0 ? new[] { res } : new Brep[0];
        }

        /// <summary>Split by a one-face planar cutter: the parts behind and in front of its plane (capped on the cut
        /// when this is a solid); by a solid or a curved cutter, as below. No parts when the cutter misses.</summary>
        public Brep[] Split(Brep cutter, double intersectionTolerance)
        {
            if (cutter != null && cutter.IsSolid && FaceMeshes.Count == 1) return SplitBySolid(cutter, intersectionTolerance);
            if (cutter == null) return new Brep[0];
            if (cutter.FaceMeshes.Count != 1 || !cutter.Faces[0].TryGetPlane(out Plane pl, intersectionTolerance)) return SplitBySheet(cutter);
            var flipped = new Plane(pl.Origin, -pl.ZAxis);
            bool solid = IsSolid; // a solid's parts are capped on the cut; an open Brep's parts stay open
            // Capping the parts goes beyond RhinoCommon, whose Brep.Split leaves the pieces open
            // along the cut.
            var parts = Trim(pl, intersectionTolerance).Concat(Trim(flipped, intersectionTolerance))
                .Select(b => solid ? b.CapPlanarHoles(intersectionTolerance) ?? b : b).ToArray();
            return parts.Length == 2 ? parts : new Brep[0];
        }

        /// <summary>Split by an open, curved cutter: every vertex is on the side of the cutter's nearest triangle that its
        /// signed distance to that triangle's plane gives; the triangles are clipped where it changes sign. The two
        /// sides (left open), or no parts when the cutter does not cross this Brep.</summary>
        Brep[] SplitBySheet(Brep cutter)
        {
            var m = cutter.Welded();
            var tris = m.Faces.F.Select(f => new[] { m.Vertices.P[f.A], m.Vertices.P[f.B], m.Vertices.P[f.C] }).ToList();
            double Side(Point3d p)
            {
                double best = double.MaxValue, side = 0;
                foreach (var t in tris)
                {
                    var q = MeshOps.ClosestOnTriangle(p, t[0], t[1], t[2], out _, out _);
                    double dist = q.DistanceTo(p);
                    if (dist >= best) continue;
                    var n = Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]);
                    if (!n.Unitize()) continue;
                    best = dist; side = (p - t[0]) * n;
                }
                return side;
            }
            var sides = new Dictionary<Point3d, double>();
            double Cached(Point3d p) { if (!sides.TryGetValue(p, out double v)) sides[p] = v = Side(p); return v; }
            var one = TrimBy(Cached); var two = TrimBy(p => -Cached(p));
            return one.Length > 0 && two.Length > 0 ? new[] { one[0], two[0] } : new Brep[0];
        }

        /// <summary>Split by each cutter in turn: along the curves where the cutter crosses the piece (as Split by
        /// curves), else as Split(Brep); a piece a cutter does not split stays whole. No parts when nothing splits.</summary>
        public Brep[] Split(IEnumerable<Brep> cutters, double intersectionTolerance)
        {
            var pieces = new List<Brep> { this };
            Brep[] By(Brep p, Brep cutter)
            {
                Intersect.Intersection.BrepBrep(p, cutter, intersectionTolerance, out Curve[] cuts, out _);
                var s = cuts.Length > 0 ? p.Split(cuts, intersectionTolerance) : new Brep[0];
                return s.Length > 1 ? s : p.Split(cutter, intersectionTolerance);
            }
            foreach (var cutter in cutters.Where(c => c != null))
                pieces = pieces.SelectMany(p => { var s = By(p, cutter); return s.Length > 1 ? s : new[] { p }; }).ToList();
            return pieces.Count > 1 ? pieces.ToArray() : new Brep[0];
        }

        /// <summary>Each of the first set intersected with each of the second, as above.</summary>
        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            var planes = new List<Plane>();
            foreach (var face in secondSet.SelectMany(b => b.Faces))
            {
                if (!face.TryGetPlane(out Plane pl, tolerance))
                    return firstSet.SelectMany(a => secondSet.SelectMany(b => CreateBooleanIntersection(a, b, tolerance) ?? new Brep[0])).ToArray();
                planes.Add(pl);
            }
            var res = new List<Brep>();
            foreach (var b in firstSet)
            {
                var cur = b;
                foreach (var pl in planes) { var t = cur.Trim(pl, tolerance); cur = t.Length > 0 ? t[0] : null; if (cur == null) break; }
                if (cur != null) res.Add(cur.CapPlanarHoles(tolerance) ?? cur);
            }
            return res.ToArray();
        }

        /// <summary>Closes every planar loop of naked edges with a triangulated planar face (ear clipping on the loop's
        /// own vertices, so the result welds watertight); a loop inside another in its plane is a hole in that face.
        /// Null when no hole could be capped.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var m = Welded();
            double tol = Math.Max(tolerance, 1e-9 * m.GetBoundingBox(true).Diagonal.Length);
            var res = DuplicateBrep();
            int capped = 0;
            foreach (var (_, outline) in MeshOps.Nest(MeshOps.NakedLoops(m).Select(l => l.Select(i => m.Vertices.P[i]).ToList()), tol))
            {
                var cap = MeshOps.PlanarPatch(outline, tol);
                if (cap == null) continue;
                cap.Flip(true, true, true); // the cap walks the loop against the neighbouring faces
                res.FaceMeshes.Add(cap); capped++;
            }
            return capped > 0 ? res : null;
        }

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

        /// <summary>One planar face per closed planar curve (its polyline triangulated), a curve inside an earlier,
        /// larger one being a hole in it; null when none works.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var res = new List<Brep>();
            var loops = (inputLoops ?? Enumerable.Empty<Curve>()).Where(c => c != null && c.IsClosed)
                .Select(c => { var p = c.ToPoints(); p.RemoveAt(p.Count - 1); return p; }).ToList();
            double tol = Math.Max(tolerance, 1e-9 * Math.Max(1, new BoundingBox(loops.SelectMany(p => p)).Diagonal.Length));
            foreach (var (_, pts) in MeshOps.Nest(loops, tol))
            {
                var bb = new BoundingBox(pts);
                var m = MeshOps.PlanarPatch(pts, Math.Max(tolerance, 1e-9 * bb.Diagonal.Length));
                if (m == null) continue;
                var b = new Brep(); b.FaceMeshes.Add(m); res.Add(b);
            }
            return res.Count > 0 ? res.ToArray() : null;
        }

        /// <summary>Plain result: all the inputs' faces together in one Brep.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            // Here the faces are only gathered: they are not joined along matching edges, and the
            // tolerance is ignored. RhinoCommon joins edges that meet within tolerance and can
            // return several Breps.
            var b = new Brep();
            foreach (var x in brepsToJoin ?? Enumerable.Empty<Brep>()) b.Append(x);
            return b.FaceMeshes.Count > 0 ? new[] { b } : null;
        }

        /// <summary>One-rail sweep, plainly: the shape carried along the rail's polyline by parallel transport (turned
        /// from each tangent to the next), the copies lofted straight; the ends are left open.</summary>
        public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance)
        {
            if (rail == null || shape == null) return new Brep[0];
            var ts = rail.Breaks(); var origin = rail.PointAt(ts[0]);
            var turn = Rhino.Geometry.Transform.Identity; var prev = rail.TangentAt(ts[0]);
            var secs = new List<Curve>();
            foreach (double t in ts)
            {
                var tan = rail.TangentAt(t); var axis = Vector3d.CrossProduct(prev, tan);
                if (axis.Length > 1e-12) turn = Rhino.Geometry.Transform.Rotation(Vector3d.VectorAngle(prev, tan), axis, Point3d.Origin) * turn;
                prev = tan;
                var sec = shape.DuplicateCurve();
                sec.Transform(Rhino.Geometry.Transform.Translation(rail.PointAt(t) - Point3d.Origin) * turn * Rhino.Geometry.Transform.Translation(Point3d.Origin - origin));
                secs.Add(sec);
            }
            return CreateFromLoft(secs, Point3d.Unset, Point3d.Unset, LoftType.Straight, closed);
        }

        /// <summary>A 16-sided tube of the radius swept along the rail (see CreateFromSweep), capped flat unless cap is None.</summary>
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            // localBlending, fitRail and the angle tolerance are ignored, and a Round cap is made
            // flat here. RhinoCommon gives PipeCapMode.Round a rounded end.
            if (rail == null || !(radius > 0)) return new Brep[0];
            var plane = new Plane(rail.PointAtStart, rail.TangentAtStart);
            var circle = new PolylineCurve(Enumerable.Range(0, 17).Select(k => plane.Origin + plane.XAxis * (radius * Math.Cos(k * Math.PI / 8)) + plane.YAxis * (radius * Math.Sin(k * Math.PI / 8))));
            var tube = CreateFromSweep(rail, circle, false, absoluteTolerance);
            return cap == PipeCapMode.None ? tube : tube.Select(b => b.CapPlanarHoles(absoluteTolerance) ?? b).ToArray();
        }

        /// <summary>Split by curves, face by face (see BrepFace.Split): the pieces, each its own Brep; none when nothing cuts.</summary>
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance)
        {
            var cut = cutters.ToList(); bool any = false; var res = new List<Brep>();
            foreach (var face in FaceMeshes)
            {
                var pieces = SplitMesh(face, cut, intersectionTolerance);
                any |= pieces.Count > 1;
                foreach (var p in pieces) { var b = new Brep(); b.FaceMeshes.Add(p); res.Add(b); }
            }
            return any ? res.ToArray() : new Brep[0];
        }

        /// <summary>A planar face split by a closed Brep: the regions inside the solid's section by the face's plane
        /// (those within the face) and the face with them as holes; none when the plane misses the solid.</summary>
        Brep[] SplitBySolid(Brep solid, double tolerance)
        {
            var outer = Faces[0].OuterLoop.To3dCurve();
            if (outer == null || !Faces[0].TryGetPlane(out Plane pl, Math.Max(tolerance, 1e-6))) return new Brep[0];
            Intersect.Intersection.BrepPlane(solid, pl, tolerance, out Curve[] sections, out _);
            var loops = sections.Where(c => c.IsClosed && Curve.PlanarClosedCurveRelationship(c, outer, pl, tolerance) == RegionContainment.AInsideB).ToList();
            if (loops.Count == 0) return new Brep[0];
            var res = loops.SelectMany(l => CreatePlanarBreps(l, tolerance) ?? new Brep[0]).ToList();
            res.AddRange(CreatePlanarBreps(new[] { outer }.Concat(loops), tolerance) ?? new Brep[0]);
            return res.ToArray();
        }

        internal static List<Mesh> SplitMesh(Mesh face, IEnumerable<Curve> curves, double tolerance)
        {
            var list = curves.Where(c => c != null).ToList();
            if (face.Grid != null && list.All(c => !c.IsClosed)) return GridUv.Split(face, list);
            var pieces = new List<Mesh> { face };
            foreach (var c in list) pieces = pieces.SelectMany(p => CutPlanar(p, c, tolerance)).ToList();
            return pieces;
        }

        /// <summary>A planar face cut by a closed planar curve inside it (the face with the hole, and the inside) or by
        /// a straight curve (along the plane through it perpendicular to the face); else the face unchanged.</summary>
        static List<Mesh> CutPlanar(Mesh face, Curve c, double tolerance)
        {
            var f = new BrepFace(face); double tol = Math.Max(tolerance, 1e-6);
            var same = new List<Mesh> { face };
            var outer = f.OuterLoop.To3dCurve();
            if (outer == null || !f.TryGetPlane(out Plane pl, tol)) return same;
            if (c.IsClosed)
            {
                if (!c.TryGetPlane(out Plane lp, tol) || Math.Abs(lp.ZAxis * pl.ZAxis) < 1 - 1e-6
                    || Curve.PlanarClosedCurveRelationship(c, outer, pl, tolerance) != RegionContainment.AInsideB) return same;
                var holed = CreatePlanarBreps(new[] { outer, c }, tolerance); var inside = CreatePlanarBreps(c, tolerance);
                return holed != null && inside != null ? new List<Mesh> { holed[0].FaceMeshes[0], inside[0].FaceMeshes[0] } : same;
            }
            Point3d s = c.PointAtStart; var dir = c.PointAtEnd - s; double len = dir.Length;
            var n = Vector3d.CrossProduct(dir, pl.ZAxis);
            if (!n.Unitize() || c.ToPoints().Any(q => Vector3d.CrossProduct(q - s, dir).Length / len > tol)) return same;
            var b = new Brep(); b.FaceMeshes.Add(face);
            var one = b.Trim(new Plane(s, n), tol); var two = b.Trim(new Plane(s, -n), tol);
            return one.Length > 0 && two.Length > 0 ? new List<Mesh> { one[0].FaceMeshes[0], two[0].FaceMeshes[0] } : same;
        }

        public double GetArea() => AreaMassProperties.Compute(this)?.Area ?? 0;

        public static Brep CreateFromSurface(Surface surface) => surface?.ToBrep();

        /// <summary>The quad p0-p1-p2-p3 as a 1x1 grid face.</summary>
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            var c = new[] { corner1, corner2, corner3, corner4 };
            var b = new Brep();
            b.FaceMeshes.Add(MeshOps.Grid((i, j) => c[j == 0 ? i : 3 - i], 1, 1, false, false));
            return b;
        }


        /// <summary>Each face moved by distance along its mean normal; for a solid, joined to the original by ruled
        /// walls along its naked loops.</summary>
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            outBlends = new Brep[0]; outWalls = new Brep[0];
            if (brep == null) return null;
            var res = new Brep();
            foreach (var face in brep.FaceMeshes)
            {
                var f = new BrepFace(face); var n = Vector3d.Zero;
                var t = (Mesh)face.Duplicate(); t.Faces.ConvertQuadsToTriangles();
                foreach (var tri in t.Faces.F) n += Vector3d.CrossProduct(t.Vertices.P[tri.B] - t.Vertices.P[tri.A], t.Vertices.P[tri.C] - t.Vertices.P[tri.A]);
                if (!n.Unitize()) continue;
                var moved = (Mesh)face.Duplicate(); moved.Translate(n * distance);
                res.FaceMeshes.Add(moved);
                if (!solid) continue;
                res.FaceMeshes.Add((Mesh)face.Duplicate());
                var w = (Mesh)face.Duplicate(); w.Faces.ConvertQuadsToTriangles(); w.Weld(Math.PI);
                foreach (var loop in MeshOps.NakedLoops(w))
                {
                    var a = new PolylineCurve(loop.Concat(new[] { loop[0] }).Select(i => w.Vertices.P[i]));
                    var b = (Curve)a.Duplicate(); b.Translate(n * distance);
                    res.FaceMeshes.AddRange(CreateFromLoft(new Curve[] { a, b }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false)[0].FaceMeshes);
                }
            }
            return res.FaceMeshes.Count > 0 ? new[] { res } : null;
        }

        /// <summary>Six planar faces (corners taken in any order), normals outward, each a grid whose cells are at most a tenth of the diagonal.</summary>
        public static Brep CreateFromBox(BoundingBox box)
        {
            Point3d lo = box.Min, hi = box.Max;
            if (!lo.IsValid || !hi.IsValid) return null;
            (lo, hi) = (new Point3d(Math.Min(lo.X, hi.X), Math.Min(lo.Y, hi.Y), Math.Min(lo.Z, hi.Z)),
                        new Point3d(Math.Max(lo.X, hi.X), Math.Max(lo.Y, hi.Y), Math.Max(lo.Z, hi.Z)));
            double step = Math.Max((hi - lo).Length / 10.0, 1e-300);
            double[] Steps(double a, double b)
            {
                int n = Math.Max(1, Math.Min(50, (int)Math.Ceiling((b - a) / step - 1e-9)));
                var s = new double[n + 1];
                for (int i = 0; i <= n; i++) s[i] = i == n ? b : a + (b - a) * i / n;
                return s;
            }
            double[] xs = Steps(lo.X, hi.X), ys = Steps(lo.Y, hi.Y), zs = Steps(lo.Z, hi.Z);
            int nx = xs.Length - 1, ny = ys.Length - 1, nz = zs.Length - 1;
            var b = new Brep();
            b.FaceMeshes.Add(MeshOps.Grid((i, j) => new Point3d(xs[i], ys[j], lo.Z), nx, ny, false, true));  // bottom, -Z
            b.FaceMeshes.Add(MeshOps.Grid((i, j) => new Point3d(xs[i], ys[j], hi.Z), nx, ny, false, false)); // top, +Z
            b.FaceMeshes.Add(MeshOps.Grid((i, j) => new Point3d(xs[i], lo.Y, zs[j]), nx, nz, false, false)); // front, -Y
            b.FaceMeshes.Add(MeshOps.Grid((i, j) => new Point3d(xs[i], hi.Y, zs[j]), nx, nz, false, true));  // back, +Y
            b.FaceMeshes.Add(MeshOps.Grid((i, j) => new Point3d(lo.X, ys[i], zs[j]), ny, nz, false, true));  // left, -X
            b.FaceMeshes.Add(MeshOps.Grid((i, j) => new Point3d(hi.X, ys[i], zs[j]), ny, nz, false, false)); // right, +X
            return b;
        }

        /// <summary>One face through the sections, ruled (straight) between consecutive sections. Its mesh takes the
        /// sections' own vertices along u (at least 32 steps) and 4 steps between sections; closed sections give a
        /// seamless tube whose open ends CapPlanarHoles can close.</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            // loftType is ignored, so every loft here is ruled. RhinoCommon's Normal, Loose and
            // Tight lofts give smooth surfaces through the sections.
            var secs = (curves ?? Enumerable.Empty<Curve>()).Where(c => c != null).ToList();
            if (start.IsValid) secs.Insert(0, new PolylineCurve(new[] { start, start }));
            if (end.IsValid) secs.Add(new PolylineCurve(new[] { end, end }));
            if (secs.Count < 2) return new Brep[0];
            if (closed) secs.Add(secs[0]);
            bool tube = secs.All(c => c.IsClosed);
            var us = new SortedSet<double>();
            foreach (var c in secs)
            {
                var d = c.Domain;
                if (!(d.Length > 0)) continue; // a section shrunk to a point (a pointed end)
                foreach (double t in c.Breaks()) us.Add(Math.Round((t - d.T0) / d.Length, 12));
            }
            var u = us.ToList();
            while (u.Count < 33) // refine the longest parameter gaps
            {
                int k = 0;
                for (int i = 1; i < u.Count - 1; i++) if (u[i + 1] - u[i] > u[k + 1] - u[k]) k = i;
                u.Insert(k + 1, 0.5 * (u[k] + u[k + 1]));
            }
            const int steps = 4;
            int nu = u.Count - 1, nv = (secs.Count - 1) * steps;
            Point3d At(Curve c, double s) => c.PointAt(c.Domain.T0 + s * c.Domain.Length);
            Point3d Pt(int i, int j)
            {
                int s = Math.Min(j / steps, secs.Count - 2);
                double f = (j - s * steps) / (double)steps;
                Point3d a = At(secs[s], u[i]), b = At(secs[s + 1], u[i]);
                return f == 0 ? a : f == 1 ? b : a + (b - a) * f;
            }
            var brep = new Brep { LoftSections = tube ? secs : null };
            brep.FaceMeshes.Add(MeshOps.Grid(Pt, nu, nv, tube, false));
            return new[] { brep };
        }

        /// <summary>Nothing to compact: the stand-in keeps no unused parts.</summary>
        public bool Compact() => true;

        /// <summary>The distinct ends of the edges.</summary>
        public IList<BrepVertex> Vertices
        {
            get
            {
                var res = new List<BrepVertex>();
                double tol = 1e-9 * Math.Max(1.0, GetBoundingBox(true).Diagonal.Length);
                foreach (var e in EdgeCurves())
                    foreach (var p in new[] { e.PointAtStart, e.PointAtEnd })
                        if (!res.Any(v => v.Location.DistanceTo(p) <= tol)) res.Add(new BrepVertex(p));
                return res;
            }
        }

        /// <summary>The planar face bounded by the curves (projected to the plane); a curve inside another is a hole.</summary>
        public static Brep CreateTrimmedPlane(Plane plane, IEnumerable<Curve> curves) =>
            CreatePlanarBreps(curves.Where(c => c != null).Select(c => Curve.ProjectToPlane(c, plane)), 1e-6)?.FirstOrDefault();
        public static Brep CreateTrimmedPlane(Plane plane, Curve curve) => CreateTrimmedPlane(plane, new[] { curve });

        /// <summary>Plain: the loft through the shapes (the rails are not followed).</summary>
        public static Brep[] CreateFromSweep(Curve rail1, Curve rail2, IEnumerable<Curve> shapes, bool closed, double tolerance) =>
            CreateFromLoft(shapes, Point3d.Unset, Point3d.Unset, LoftType.Normal, closed);

        /// <summary>Plain: no result (null, as when the real split fails).</summary>
        public static Brep[] CreateBooleanSplit(Brep firstBrep, Brep secondBrep, double tolerance) => null;

        /// <summary>Plain: no blend (null, as when the real blend fails).</summary>
        public static Brep[] CreateBlendSurface(BrepFace face0, BrepEdge edge0, Interval domain0, bool rev0, BlendContinuity continuity0,
            BrepFace face1, BrepEdge edge1, Interval domain1, bool rev1, BlendContinuity continuity1) => null;

    }

    /// <summary>Area and area centroid of a Brep's face meshes, or of a closed planar curve's polygon.</summary>
    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        public static AreaMassProperties Compute(Surface surface) => surface == null ? null : Compute(surface.ToBrep());

        public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, 0.0);

        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null) return null;
            double area = 0; var c = Vector3d.Zero;
            foreach (var m in brep.FaceMeshes)
            {
                var t = (Mesh)m.Duplicate(); t.Faces.ConvertQuadsToTriangles();
                foreach (var f in t.Faces.F)
                {
                    Point3d a = t.Vertices.P[f.A], b = t.Vertices.P[f.B], d = t.Vertices.P[f.C];
                    double ar = 0.5 * Vector3d.CrossProduct(b - a, d - a).Length;
                    area += ar; c += new Vector3d(a + b + d) * (ar / 3.0);
                }
            }
            return area > 0 ? new AreaMassProperties { Area = area, Centroid = new Point3d(c.X / area, c.Y / area, c.Z / area) } : null;
        }

        public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
        {
            // planarTolerance is ignored and planarity is never checked, so a non-planar closed
            // curve gets half the length of its Newell normal as its area. RhinoCommon gives null
            // for such a curve.
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var p = closedPlanarCurve.ToPoints(); var n = MeshOps.Newell(p);
            double area = n.Length / 2; var c = Vector3d.Zero;
            if (!n.Unitize()) return null;
            for (int i = 1; i + 1 < p.Count; i++) c += new Vector3d(p[0] + p[i] + p[i + 1]) * (Vector3d.CrossProduct(p[i] - p[0], p[i + 1] - p[0]) * n / 6);
            return new AreaMassProperties { Area = area, Centroid = new Point3d(c.X / area, c.Y / area, c.Z / area) };
        }
    }

    /// <summary>Enclosed volume and volume centroid of a closed Brep (divergence theorem on its welded, outward mesh),
    /// or of several together; null for an open Brep (or when none of several is closed).</summary>
    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        public Point3d Centroid { get; private set; }

        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            var m = brep.Welded();
            m.UnifyNormals();
            double v = MeshOps.VolumeOf(m.Vertices.P, m.Faces.F, out var c);
            return new VolumeMassProperties { Volume = v, Centroid = c };
        }

        /// <summary>
        /// The flags are ignored: the volume and centroid are always computed and no moments are.
        /// RhinoCommon computes the parts that the flags ask for.
        /// </summary>
        public static VolumeMassProperties Compute(Brep brep, bool volume, bool firstMoments, bool secondMoments, bool productMoments) => Compute(brep);

        public static VolumeMassProperties Compute(IEnumerable<Brep> breps, bool volume, bool firstMoments, bool secondMoments, bool productMoments)
        {
            var parts = breps.Select(Compute).Where(p => p != null).ToList();
            double v = parts.Sum(p => p.Volume);
            if (parts.Count == 0 || v == 0) return null;
            return new VolumeMassProperties { Volume = v, Centroid = new Point3d(parts.Sum(p => p.Volume * p.Centroid.X) / v,
                parts.Sum(p => p.Volume * p.Centroid.Y) / v, parts.Sum(p => p.Volume * p.Centroid.Z) / v) };
        }
    }
}
