// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: Curve, PolylineCurve and LineCurve. A PolylineCurve is
// exact (vertex i at parameter i). Length, arc-length points and division, closest point, trim, offset (sharp corners:
// each segment moved sideways in the plane, neighbours meeting at their mitre), planar containment and join work on
// the curve's polyline: the vertices of a polyline, or a fine sample of PointAt for any other curve. Join chains curves
// whose ends meet within the tolerance. An interpolated curve is the polyline through its points (no spline is
// fitted) and Rebuild answers the curve unchanged. Tangents, length parameters, splits at parameters, straight
// extension, kinks (GetNextDiscontinuity: a polyline vertex where the direction turns), planarity, containment, a pull
// to a face (the parts lying on it, moved onto it) and a projection onto a Brep along a direction (its mesh hit) work on
// the polyline. Kernel operations answer plainly: Simplify and CreateFilletCornersCurve give null (nothing done),
// OffsetOnSurface gives no curves, CreateBooleanDifference gives the first curve unchanged when no cutter reaches
// into it and nothing otherwise.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum CurveOffsetCornerStyle { None, Sharp, Round, Smooth, Chamfer }
    public enum CurveKnotStyle { Uniform, Chord, ChordSquareRoot }
    public enum RegionContainment { Disjoint, MutualIntersecting, AInsideB, BInsideA }
    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
    public enum PointContainment { Unset, Inside, Outside, Coincident }
    [Flags] public enum CurveSimplifyOptions { None = 0, SplitAtFullyMultipleKnots = 1, RebuildLines = 2, RebuildArcs = 4, RebuildRationals = 8, AdjustG1 = 16, Merge = 32, All = 63 }
    public enum Continuity { None = 0, C0_continuous = 1, C1_continuous = 2, C2_continuous = 3, G1_continuous = 4, G2_continuous = 5, C0_locus_continuous = 6, C1_locus_continuous = 7, C2_locus_continuous = 8, G1_locus_continuous = 9, G2_locus_continuous = 10 }

    public abstract partial class Curve : GeometryBase
    {
        public abstract Interval Domain { get; }
        public abstract Point3d PointAt(double t);
        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public virtual Curve DuplicateCurve() => (Curve)Duplicate();

        /// <summary>True when start and end coincide (to 1e-9 of the curve's size).</summary>
        public bool IsClosed
        {
            get
            {
                var bb = GetBoundingBox(true);
                return PointAtStart.DistanceTo(PointAtEnd) <= 1e-9 * Math.Max(1.0, bb.Diagonal.Length);
            }
        }

        public override bool IsValid => Domain.Length > 0 && GetLength() > 0;

        /// <summary>Parameters where the polyline of this curve has its vertices (ascending, including both ends).</summary>
        internal virtual List<double> Breaks()
        {
            var d = Domain; var ts = new List<double>();
            for (int i = 0; i <= 64; i++) ts.Add(d.T0 + d.Length * i / 64.0);
            return ts;
        }

        internal List<Point3d> ToPoints() => Breaks().Select(PointAt).ToList();

        public double GetLength()
        {
            var p = ToPoints(); double l = 0;
            for (int i = 1; i < p.Count; i++) l += p[i].DistanceTo(p[i - 1]);
            return l;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(ToPoints());

        /// <summary>Reverses the direction in place; false where the curve type cannot.</summary>
        public virtual bool Reverse() => false;

        internal double ParameterAtLength(double s)
        {
            var ts = Breaks(); var p = ts.Select(PointAt).ToList();
            for (int i = 1; i < p.Count; i++)
            {
                double l = p[i].DistanceTo(p[i - 1]);
                if (s <= l || i == p.Count - 1) return ts[i - 1] + (ts[i] - ts[i - 1]) * (l > 0 ? Math.Max(0, Math.Min(1, s / l)) : 0);
                s -= l;
            }
            return ts[0];
        }

        public Point3d PointAtNormalizedLength(double length) => PointAt(ParameterAtLength(length * GetLength()));

        /// <summary>Parameters splitting the curve into segmentCount pieces of equal length.</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            double len = GetLength();
            return Enumerable.Range(includeEnds ? 0 : 1, includeEnds ? segmentCount + 1 : segmentCount - 1)
                .Select(i => ParameterAtLength(len * i / segmentCount)).ToArray();
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            var ts = Breaks(); var p = ts.Select(PointAt).ToList();
            t = ts[0]; double best = double.MaxValue;
            for (int i = 1; i < p.Count; i++)
            {
                var d = p[i] - p[i - 1]; double l2 = d * d;
                double f = l2 > 0 ? Math.Max(0, Math.Min(1, ((testPoint - p[i - 1]) * d) / l2)) : 0;
                double dist = (p[i - 1] + d * f).DistanceTo(testPoint);
                if (dist < best) { best = dist; t = ts[i - 1] + (ts[i] - ts[i - 1]) * f; }
            }
            return true;
        }

        public Curve Trim(Interval domain) => Trim(domain.T0, domain.T1);

        public Curve Rebuild(int pointCount, int degree, bool preserveTangents) => DuplicateCurve();

        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) => new PolylineCurve(points);
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots) => new PolylineCurve(points);

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            var c = curve.DuplicateCurve();
            c.Transform(Rhino.Geometry.Transform.PlanarProjection(plane));
            return c;
        }

        /// <summary>The curve moved sideways by distance in the plane (to the left of its direction about the plane's
        /// normal), sharp corners whatever the style.</summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            bool closed = IsClosed;
            var raw = ToPoints();
            if (closed) raw.RemoveAt(raw.Count - 1);
            var p = raw.Where((q, i) => q.DistanceTo(raw[(i + raw.Count - 1) % raw.Count]) > 1e-12).ToList();
            int n = p.Count, segs = closed ? n : n - 1;
            if (n < 2) return null;
            var side = new List<Vector3d>();
            for (int i = 0; i < segs; i++)
            {
                var s = Vector3d.CrossProduct(plane.ZAxis, p[(i + 1) % n] - p[i]);
                s.Unitize(); side.Add(s * distance);
            }
            var res = new List<Point3d>();
            for (int i = 0; i < n; i++)
            {
                int a = closed ? (i + segs - 1) % segs : i - 1, b = i < segs ? i : -1;
                if (a < 0 || b < 0) { res.Add(p[i] + side[a < 0 ? b : a]); continue; }
                double c = side[a] * side[b] / (distance * distance);
                res.Add(c > -0.99 ? p[i] + (side[a] + side[b]) / (1 + c) : p[i] + side[a]);
            }
            if (closed) res.Add(res[0]);
            return new Curve[] { new PolylineCurve(res) };
        }

        /// <summary>How two closed planar curves sit in the plane: by which one's points lie inside the other.</summary>
        public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
        {
            List<Point3d> a = curveA.ToPoints(), b = curveB.ToPoints();
            int aInB = a.Count(q => MeshOps.InPolygon(b, testPlane, q)), bInA = b.Count(q => MeshOps.InPolygon(a, testPlane, q));
            if (aInB == a.Count) return RegionContainment.AInsideB;
            if (bInA == b.Count) return RegionContainment.BInsideA;
            return aInB == 0 && bInA == 0 ? RegionContainment.Disjoint : RegionContainment.MutualIntersecting;
        }

        /// <summary>The part between t0 and t1 as a polyline (a closed curve wraps around when t0 &gt; t1); null if empty.</summary>
        public Curve Trim(double t0, double t1)
        {
            var d = Domain;
            var pts = new List<Point3d>();
            void Span(double a, double b)
            {
                if (pts.Count == 0) pts.Add(PointAt(a));
                foreach (double t in Breaks()) if (t > a && t < b) pts.Add(PointAt(t));
                pts.Add(PointAt(b));
            }
            if (t0 < t1) Span(Math.Max(t0, d.T0), Math.Min(t1, d.T1));
            else if (t0 > t1 && IsClosed) { Span(t0, d.T1); Span(d.T0, t1); }
            else return null;
            var c = new PolylineCurve(pts);
            return c.IsValid ? c : null;
        }

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) =>
            JoinCurves(inputCurves, joinTolerance, false);

        /// <summary>Chains curves end to start (reversing pieces unless preserveDirection) while the ends meet within
        /// joinTolerance; each chain becomes one PolylineCurve, closed exactly when its ends meet.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            var pool = inputCurves.Where(c => c != null).Select(c => c.ToPoints()).Where(p => p.Count > 1).ToList();
            var result = new List<Curve>();
            double tol = Math.Max(joinTolerance, 1e-12);
            while (pool.Count > 0)
            {
                var chain = pool[0]; pool.RemoveAt(0);
                bool grown = true;
                while (grown && chain[0].DistanceTo(chain[chain.Count - 1]) > tol)
                {
                    grown = false;
                    for (int k = 0; k < pool.Count && !grown; k++)
                    {
                        var p = pool[k];
                        Point3d s = chain[0], e = chain[chain.Count - 1];
                        if (p[0].DistanceTo(e) <= tol) { chain.AddRange(p.Skip(1)); grown = true; }
                        else if (p[p.Count - 1].DistanceTo(s) <= tol) { chain.InsertRange(0, p.Take(p.Count - 1)); grown = true; }
                        else if (!preserveDirection && p[p.Count - 1].DistanceTo(e) <= tol) { p.Reverse(); chain.AddRange(p.Skip(1)); grown = true; }
                        else if (!preserveDirection && p[0].DistanceTo(s) <= tol) { p.Reverse(); chain.InsertRange(0, p.Take(p.Count - 1)); grown = true; }
                        if (grown) pool.RemoveAt(k);
                    }
                }
                if (chain.Count > 2 && chain[0].DistanceTo(chain[chain.Count - 1]) <= tol) chain[chain.Count - 1] = chain[0];
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }
    }

    public abstract partial class Curve
    {
        public Vector3d TangentAt(double t)
        {
            var d = Domain; double h = Math.Max(d.Length * 1e-6, 1e-12);
            double a = t >= d.T1 - h ? t - h : t, b = a + h; // the direction just after t (just before, at the end)
            var v = PointAt(b) - PointAt(a); v.Unitize();
            return v;
        }
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);

        /// <summary>The parameter at this arc length from the start; false beyond the curve.</summary>
        public bool LengthParameter(double segmentLength, out double t)
        {
            t = ParameterAtLength(segmentLength);
            return segmentLength >= -1e-9 && segmentLength <= GetLength() + 1e-9;
        }

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, 1e-9 * Math.Max(1, GetBoundingBox(true).Diagonal.Length));

        /// <summary>The plane of the polyline (Newell normal through the vertex mean); false when it is straight or
        /// a vertex lies farther than tolerance from it.</summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            var p = ToPoints(); var n = MeshOps.Newell(p);
            plane = Plane.Unset;
            if (!n.Unitize()) return false;
            var pl = new Plane(new Point3d(p.Average(q => q.X), p.Average(q => q.Y), p.Average(q => q.Z)), n);
            plane = pl;
            return p.All(q => Math.Abs(pl.DistanceTo(q)) <= tolerance);
        }

        /// <summary>Inside, outside or on a closed curve, seen along the plane's normal.</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            ClosestPoint(testPoint, out double t);
            var q = PointAt(t); var d = q - testPoint; d -= plane.ZAxis * (d * plane.ZAxis);
            if (d.Length <= tolerance) return PointContainment.Coincident;
            return MeshOps.InPolygon(ToPoints(), plane, testPoint) ? PointContainment.Inside : PointContainment.Outside;
        }

        /// <summary>The pieces between the given parameters (sorted; those outside the domain ignored).</summary>
        public Curve[] Split(IEnumerable<double> t)
        {
            var d = Domain;
            var ts = new[] { d.T0 }.Concat(t.Where(x => x > d.T0 && x < d.T1).OrderBy(x => x)).Concat(new[] { d.T1 }).ToList();
            return ts.Zip(ts.Skip(1), (a, b) => Trim(a, b)).Where(c => c != null).ToArray();
        }

        /// <summary>Straight extension of the end segment(s) by length.</summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            var p = ToPoints();
            if (p.Count < 2) return null;
            if (side == CurveEnd.Start || side == CurveEnd.Both) p.Insert(0, p[0] - TangentAtStart * length);
            if (side == CurveEnd.End || side == CurveEnd.Both) p.Add(p[p.Count - 1] + TangentAtEnd * length);
            return new PolylineCurve(p);
        }

        /// <summary>The next polyline vertex strictly between t0 and t1 where the direction turns (by more than 1e-6 rad).</summary>
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            var ts = Breaks(); t = t1;
            for (int i = 1; i + 1 < ts.Count; i++)
            {
                if (ts[i] <= t0 || ts[i] >= t1) continue;
                var a = PointAt(ts[i]) - PointAt(ts[i - 1]); var b = PointAt(ts[i + 1]) - PointAt(ts[i]);
                if (a.Length > 0 && b.Length > 0 && Vector3d.VectorAngle(a, b) > 1e-6) { t = ts[i]; return true; }
            }
            return false;
        }

        /// <summary>Plain: nothing is simplified (null).</summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians) => null;

        /// <summary>Plain: no fillets (null).</summary>
        public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance) => null;

        /// <summary>Plain: no offset on the surface.</summary>
        public Curve[] OffsetOnSurface(Surface surface, double distance, double fittingTolerance) => new Curve[0];

        /// <summary>Plain: the first curve unchanged when no cutter touches it, else no result.</summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance)
        {
            if (curveA == null || !curveA.TryGetPlane(out Plane pl, Math.Max(tolerance, 1e-6))) return new Curve[0];
            bool touched = (subtractors ?? Enumerable.Empty<Curve>()).Any(c => c != null &&
                PlanarClosedCurveRelationship(curveA, c, pl, tolerance) != RegionContainment.Disjoint);
            return touched ? new Curve[0] : new[] { curveA.DuplicateCurve() };
        }

        public Curve[] PullToBrepFace(BrepFace face, double tolerance) => PullToBrepFace(this, face, tolerance);

        /// <summary>The runs of the curve's points that lie on the face (within tolerance), each moved onto it.</summary>
        public static Curve[] PullToBrepFace(Curve curve, BrepFace face, double tolerance)
        {
            var b = face.DuplicateFace(false);
            double tol = Math.Max(tolerance, 1e-6 * Math.Max(1, b.GetBoundingBox(true).Diagonal.Length));
            return Runs(curve, p => { var q = b.ClosestPoint(p); return q.DistanceTo(p) <= tol ? q : Point3d.Unset; });
        }

        /// <summary>Each point of the curve moved along the direction (either way) to the nearest hit on the Brep's
        /// mesh; the runs of points that hit.</summary>
        public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance)
        {
            var m = brep.Welded();
            return Runs(curve, p =>
            {
                var hits = MeshOps.RayHits(m, p, direction).OrderBy(Math.Abs).ToList();
                return hits.Count > 0 ? p + direction * hits[0] : Point3d.Unset;
            });
        }

        static Curve[] Runs(Curve curve, Func<Point3d, Point3d> map)
        {
            var res = new List<Curve>(); var run = new List<Point3d>();
            void Flush() { if (run.Count > 1) { var c = new PolylineCurve(run); if (c.IsValid) res.Add(c); } run = new List<Point3d>(); }
            foreach (var p in curve.ToPoints()) { var q = map(p); if (q.IsValid) run.Add(q); else Flush(); }
            Flush();
            return res.ToArray();
        }
    }

    /// <summary>A polyline; vertex i sits at parameter i.</summary>
    public class PolylineCurve : Curve
    {
        readonly List<Point3d> _pts;
        public PolylineCurve(IEnumerable<Point3d> points) { _pts = points.ToList(); }
        public Point3d Point(int index) => _pts[index];
        public override Interval Domain => new Interval(0, Math.Max(0, _pts.Count - 1));

        public override Point3d PointAt(double t)
        {
            if (_pts.Count == 0) return Point3d.Unset;
            if (t <= 0) return _pts[0];
            int i = (int)Math.Floor(t);
            if (i >= _pts.Count - 1) return _pts[_pts.Count - 1];
            double f = t - i;
            return f == 0 ? _pts[i] : _pts[i] + (_pts[i + 1] - _pts[i]) * f;
        }

        internal override List<double> Breaks() => Enumerable.Range(0, _pts.Count).Select(i => (double)i).ToList();
        public override bool Reverse() { _pts.Reverse(); return true; }
        public override GeometryBase Duplicate() => new PolylineCurve(_pts);

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _pts.Count; i++) { var p = _pts[i]; p.Transform(xform); _pts[i] = p; }
            return true;
        }
    }

    /// <summary>A straight line: a two-point polyline.</summary>
    public class LineCurve : PolylineCurve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
    }
}
