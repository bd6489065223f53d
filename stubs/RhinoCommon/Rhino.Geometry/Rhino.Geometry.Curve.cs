// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: Curve, PolylineCurve, LineCurve and NurbsCurve. A
// PolylineCurve is exact (vertex i at parameter i); a NurbsCurve (clamped uniform knots, weights 1) is evaluated by
// de Boor and is the one curve whose domain can be set; tangents are central differences of PointAt. Length, arc-length points and division, closest point, trim, offset (sharp corners:
// each segment moved sideways in the plane, neighbours meeting at their mitre), planar containment and join work on
// the curve's polyline: the vertices of a polyline, or a fine sample of PointAt for any other curve. Join chains curves
// whose ends meet within the tolerance. An interpolated curve is the polyline through its points (no spline is
// fitted) and Rebuild answers the curve unchanged. A control-point curve, a Bezier and a blend curve (a cubic Bezier
// along the end tangents) are NurbsCurves; ToNurbsCurve of any other curve is the degree-1 NURBS on its polyline. A
// Polyline is its list of vertices.
// Tangents, length parameters, splits at parameters, straight
// extension, kinks (GetNextDiscontinuity: a polyline vertex where the direction turns), planarity, containment, a pull
// to a face (every point moved to its closest point on the face, a run ending on the face's boundary where the curve
// passes off it) and a projection onto a Brep along a direction (each point moved to its nearest mesh hit, the runs of
// points that hit) work on the polyline. Kernel operations answer plainly: Simplify and CreateFilletCornersCurve give
// null (nothing done), OffsetOnSurface gives no result (null), as the real call can fail, CreateBooleanDifference gives
// the first curve unchanged when no cutter reaches into it and nothing otherwise.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum CurveOffsetCornerStyle { None, Sharp, Round, Smooth, Chamfer }
    public enum CurveKnotStyle { Uniform, Chord, ChordSquareRoot }
    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
    public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }
    public enum RegionContainment { Disjoint, MutualIntersecting, AInsideB, BInsideA }
    [Flags] public enum CurveSimplifyOptions { None = 0, SplitAtFullyMultipleKnots = 1, RebuildLines = 2, RebuildArcs = 4, RebuildRationals = 8, AdjustG1 = 16, Merge = 32, All = 63 }
    public enum Continuity { None = 0, C0_continuous = 1, C1_continuous = 2, C2_continuous = 3, G1_continuous = 4, G2_continuous = 5, C0_locus_continuous = 6, C1_locus_continuous = 7, C2_locus_continuous = 8, G1_locus_continuous = 9, G2_locus_continuous = 10 }

    public abstract partial class Curve : GeometryBase
    {
        /// <summary>The parameter interval. Only a NurbsCurve takes a new one; setting another curve's leaves it as it is.</summary>
        public virtual Interval Domain { get => default; set { } }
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

        public bool NormalizedLengthParameter(double s, out double t) { t = ParameterAtLength(s * GetLength()); return s >= 0 && s <= 1; }
        public bool LengthParameter(double segmentLength, out double t) { t = ParameterAtLength(segmentLength); return segmentLength >= 0 && segmentLength <= GetLength() + 1e-9; }

        /// <summary>Unit tangent by a central difference of PointAt over a small step of the domain.</summary>
        public Vector3d TangentAt(double t)
        {
            double h = 1e-6 * Domain.Length, a = Math.Max(Domain.T0, t - h), b = Math.Min(Domain.T1, t + h);
            var v = PointAt(b) - PointAt(a); v.Unitize();
            return v;
        }

        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);

        /// <summary>Curvature vector by second differences of PointAt, per unit length squared.</summary>
        public Vector3d CurvatureAt(double t)
        {
            double h = 1e-3 * Domain.Length, a = Math.Max(Domain.T0, t - h), b = Math.Min(Domain.T1, t + h), m = 0.5 * (a + b);
            Point3d pa = PointAt(a), pm = PointAt(m), pb = PointAt(b);
            double ds = 0.5 * (pa.DistanceTo(pm) + pm.DistanceTo(pb));
            return ds > 0 ? (pa + pb - 2.0 * pm) / (ds * ds) : Vector3d.Zero;
        }

        /// <summary>True when every polyline vertex lies within tolerance of the chord.</summary>
        public bool IsLinear(double tolerance)
        {
            Point3d a = PointAtStart, b = PointAtEnd; var d = b - a; double l = d.Length;
            return l > 0 && ToPoints().All(p => Vector3d.CrossProduct(p - a, d).Length / l <= tolerance);
        }

        /// <summary>The curve extended straight along its end tangent(s) by length (every style extends straight).</summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            var p = ToPoints();
            if (side == CurveEnd.Start || side == CurveEnd.Both) p.Insert(0, p[0] - TangentAt(Domain.T0) * length);
            if (side == CurveEnd.End || side == CurveEnd.Both) p.Add(p[p.Count - 1] + TangentAt(Domain.T1) * length);
            return new PolylineCurve(p);
        }

        /// <summary>The pieces between the given parameters (sorted, inside the domain).</summary>
        public Curve[] Split(IEnumerable<double> t)
        {
            var cuts = new[] { Domain.T0 }.Concat(t.Where(x => x > Domain.T0 && x < Domain.T1).OrderBy(x => x)).Concat(new[] { Domain.T1 }).ToList();
            return Enumerable.Range(0, cuts.Count - 1).Select(i => Trim(cuts[i], cuts[i + 1])).Where(c => c != null).ToArray();
        }

        public virtual bool MakeClosed(double tolerance) => IsClosed;

        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            var t = DivideByCount(segmentCount, includeEnds);
            points = t?.Select(PointAt).ToArray();
            return t;
        }

        /// <summary>Length of the part of the curve within subdomain.</summary>
        public double GetLength(Interval subdomain) => Trim(subdomain)?.GetLength() ?? 0.0;

        /// <summary>A NurbsCurve copy; a curve that is not one becomes the degree-1 NURBS through its polyline.</summary>
        public virtual NurbsCurve ToNurbsCurve() => NurbsCurve.Create(false, 1, ToPoints());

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


        /// <summary>The parameter at fraction s of the length of the part over subdomain.</summary>
        public bool NormalizedLengthParameter(double s, out double t, Interval subdomain)
        {
            var part = Trim(subdomain); t = subdomain.T0;
            if (part == null) return false;
            var q = part.PointAtNormalizedLength(s);
            return ClosestPoint(q, out t) && s >= 0 && s <= 1;
        }


        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            var p = ToPoints();
            if (Plane.FitPlaneToPoints(p, out plane, out double dev) == PlaneFitResult.Failure) return false;
            return dev <= tolerance;
        }

        public bool IsPlanar(double tolerance) => IsLinear(tolerance) || TryGetPlane(out _, tolerance);

        /// <summary>The first polyline vertex in (t0, t1] where the direction turns by more than a degree (G1) or at
        /// all (C1); false when the curve is smooth there.</summary>
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            var ts = Breaks(); t = t1;
            double limit = continuityType == Continuity.G1_continuous || continuityType == Continuity.G2_continuous ? Math.PI / 180 : 1e-9;
            for (int i = 1; i + 1 < ts.Count; i++)
            {
                if (ts[i] <= t0 || ts[i] > t1) continue;
                Vector3d a = PointAt(ts[i]) - PointAt(ts[i - 1]), b = PointAt(ts[i + 1]) - PointAt(ts[i]);
                if (a.Length > 0 && b.Length > 0 && Vector3d.VectorAngle(a, b) > limit) { t = ts[i]; return true; }
            }
            return false;
        }

        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree) => NurbsCurve.Create(false, degree, points);

        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots, Vector3d startTangent, Vector3d endTangent) => new PolylineCurve(points);

        /// <summary>A cubic Bezier from the end of one curve to the start of the other, leaving and arriving along
        /// their tangents with handles of bulge times a third of the gap (any continuity).</summary>
        public static Curve CreateBlendCurve(Curve curveA, Curve curveB, BlendContinuity continuity, double bulgeA, double bulgeB) =>
            Blend(curveA.PointAtEnd, curveA.TangentAtEnd, curveB.PointAtStart, curveB.TangentAtStart, bulgeA, bulgeB);

        /// <summary>As above, from curve0 at t0 to curve1 at t1 (reverse flips the direction the blend leaves or arrives).</summary>
        public static Curve CreateBlendCurve(Curve curve0, double t0, bool reverse0, BlendContinuity continuity0, Curve curve1, double t1, bool reverse1, BlendContinuity continuity1) =>
            Blend(curve0.PointAt(t0), curve0.TangentAt(t0) * (reverse0 ? -1 : 1), curve1.PointAt(t1), curve1.TangentAt(t1) * (reverse1 ? -1 : 1), 1, 1);

        static Curve Blend(Point3d p0, Vector3d t0, Point3d p1, Vector3d t1, double bulge0, double bulge1)
        {
            double h = p0.DistanceTo(p1) / 3;
            return h > 0 ? NurbsCurve.Create(false, 3, new[] { p0, p0 + t0 * (h * bulge0), p1 - t1 * (h * bulge1), p1 }) : null;
        }

        public Curve[] Split(double t) => Split(new[] { t });

        /// <summary>A closed planar curve's containment of the point, by its polyline in the plane.</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            ClosestPoint(testPoint, out double t);
            if (PointAt(t).DistanceTo(testPoint) <= tolerance) return PointContainment.Coincident;
            return MeshOps.InPolygon(ToPoints(), plane, testPoint) ? PointContainment.Inside : PointContainment.Outside;
        }
    }

    public abstract partial class Curve
    {

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, 1e-9 * Math.Max(1, GetBoundingBox(true).Diagonal.Length));

        /// <summary>Plain: nothing is simplified (null).</summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians) => null;

        /// <summary>Plain: no fillets (null).</summary>
        public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance) => null;

        /// <summary>Plain: the first curve unchanged when no cutter touches it, else no result.</summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance)
        {
            if (curveA == null || !curveA.TryGetPlane(out Plane pl, Math.Max(tolerance, 1e-6))) return new Curve[0];
            bool touched = (subtractors ?? Enumerable.Empty<Curve>()).Any(c => c != null &&
                PlanarClosedCurveRelationship(curveA, c, pl, tolerance) != RegionContainment.Disjoint);
            return touched ? new Curve[0] : new[] { curveA.DuplicateCurve() };
        }

        /// <summary>No result (null), as the real call can fail.</summary>
        public Curve[] OffsetOnSurface(Surface surface, double distance, double fittingTolerance) => null;

        public Curve[] PullToBrepFace(BrepFace face, double tolerance) => PullToBrepFace(this, face, tolerance);

        /// <summary>The curve's points moved to their closest points on the face. Where the curve passes off the face
        /// (a point off it whose closest point is on the face's boundary) a run ends on that boundary point.</summary>
        public static Curve[] PullToBrepFace(Curve curve, BrepFace face, double tolerance)
        {
            var b = face.DuplicateFace(false);
            double tol = Math.Max(tolerance, 1e-6 * Math.Max(1, b.GetBoundingBox(true).Diagonal.Length));
            var rims = b.DuplicateNakedEdgeCurves(true, false);
            bool OnRim(Point3d q) => rims.Any(e => { e.ClosestPoint(q, out double t); return e.PointAt(t).DistanceTo(q) <= tol; });
            var pts = curve.ToPoints().Select(p => { var q = b.ClosestPoint(p); return (Q: q, On: q.DistanceTo(p) <= tol || !OnRim(q)); }).ToList();
            var res = new List<Curve>(); var run = new List<Point3d>();
            for (int i = 0; i < pts.Count; i++)
            {
                if (pts[i].On) { if (run.Count == 0 && i > 0) run.Add(pts[i - 1].Q); run.Add(pts[i].Q); continue; }
                if (run.Count > 0) { run.Add(pts[i].Q); if (run.Count > 1) res.Add(new PolylineCurve(run)); run = new List<Point3d>(); }
            }
            if (run.Count > 1) res.Add(new PolylineCurve(run));
            return res.Where(c => c.IsValid).ToArray();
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

        /// <summary>Moves the end onto the start when the gap is within tolerance (any gap when tolerance is 0).</summary>
        public override bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            if (_pts.Count < 3 || (tolerance > 0 && _pts[0].DistanceTo(_pts[_pts.Count - 1]) > tolerance)) return false;
            _pts[_pts.Count - 1] = _pts[0];
            return true;
        }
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
        public LineCurve(Line line) : this(line.From, line.To) { }
    }

    /// <summary>A circular arc, exact: parameter = angle from the arc plane's X axis.</summary>
    public class ArcCurve : Curve
    {
        Arc _arc;
        public ArcCurve(Arc arc) { _arc = arc; }
        public override Interval Domain => new Interval(0, _arc.Angle);
        public override Point3d PointAt(double t) => _arc.PointAt(t);
        internal override List<double> Breaks() => Enumerable.Range(0, 129).Select(i => _arc.Angle * i / 128.0).ToList();
        public override GeometryBase Duplicate() => new ArcCurve(_arc);
        public override bool Transform(Transform xform)
        {
            var o = _arc.Plane.Origin; o.Transform(xform);
            Vector3d x = _arc.Plane.XAxis * _arc.Radius, y = _arc.Plane.YAxis * _arc.Radius;
            x.Transform(xform); y.Transform(xform);
            _arc.Center = o; _arc.Radius = x.Length; _arc.Plane = new Plane(o, x, y);
            return true;
        }
    }

    /// <summary>A non-rational NURBS curve with clamped uniform knots, evaluated by de Boor; its domain maps linearly
    /// onto the knots.</summary>
    public class NurbsCurve : Curve
    {
        readonly List<Point3d> _cv;
        Interval _domain = new Interval(0, 1);
        NurbsCurve(int degree, IEnumerable<Point3d> points) { Degree = degree; _cv = points.ToList(); }
        public int Degree { get; }
        public NurbsCurvePointList Points => new NurbsCurvePointList(_cv);

        /// <summary>Degree clamped to the point count less one; null for fewer than two points or a periodic curve.</summary>
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var p = points?.ToList();
            if (periodic || p == null || p.Count < 2 || degree < 1) return null;
            return new NurbsCurve(Math.Min(degree, p.Count - 1), p);
        }

        public override Interval Domain { get => _domain; set => _domain = value; }

        public override Point3d PointAt(double t)
        {
            int n = _cv.Count, p = Degree, spans = n - p;
            double u = Math.Max(0, Math.Min(1, (t - _domain.T0) / _domain.Length)) * spans;
            int k = Math.Min((int)Math.Floor(u), spans - 1) + p;          // knot span, knots 0 (p+1 times) .. spans (p+1 times)
            double Knot(int i) => Math.Max(0, Math.Min(spans, i - p));
            var d = Enumerable.Range(0, p + 1).Select(j => _cv[j + k - p]).ToArray();
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    double a0 = Knot(j + k - p), a1 = Knot(j + 1 + k - r), a = a1 > a0 ? (u - a0) / (a1 - a0) : 0;
                    d[j] = d[j - 1] + (d[j] - d[j - 1]) * a;
                }
            return d[p];
        }

        internal override List<double> Breaks() =>
            Degree == 1 ? Enumerable.Range(0, _cv.Count).Select(i => _domain.ParameterAt(i / (_cv.Count - 1.0))).ToList() : base.Breaks();
        public override bool Reverse() { _cv.Reverse(); return true; }
        public override GeometryBase Duplicate() => new NurbsCurve(Degree, _cv) { _domain = _domain };
        public override NurbsCurve ToNurbsCurve() => (NurbsCurve)Duplicate();

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _cv.Count; i++) { var p = _cv[i]; p.Transform(xform); _cv[i] = p; }
            return true;
        }

        public NurbsCurveKnotList Knots
        {
            get
            {
                int n = _cv.Count, spans = n - Degree;
                return new NurbsCurveKnotList(Enumerable.Range(0, n + Degree + 1).Select(i => _domain.ParameterAt(Math.Max(0, Math.Min(spans, i - Degree)) / (double)spans)).ToArray());
            }
        }
        public bool IsRational => false;
    }

    /// <summary>Curves joined end to end; segment i takes the parameters [i, i + 1].</summary>
    public class PolyCurve : Curve
    {
        readonly List<Curve> _segments = new List<Curve>();
        public PolyCurve() { }
        public bool Append(Line line) { _segments.Add(new LineCurve(line.From, line.To)); return true; }
        public bool Append(Curve curve) { if (curve == null) return false; _segments.Add(curve.DuplicateCurve()); return true; }
        public int SegmentCount => _segments.Count;
        public override Interval Domain => new Interval(0, _segments.Count);

        public override Point3d PointAt(double t)
        {
            if (_segments.Count == 0) return Point3d.Unset;
            int i = Math.Max(0, Math.Min(_segments.Count - 1, (int)Math.Floor(t)));
            var d = _segments[i].Domain;
            return _segments[i].PointAt(d.T0 + (t - i) * d.Length);
        }

        internal override List<double> Breaks()
        {
            var ts = new List<double>();
            for (int i = 0; i < _segments.Count; i++)
            {
                var d = _segments[i].Domain;
                ts.AddRange(_segments[i].Breaks().Select(x => i + (x - d.T0) / d.Length).Where(x => ts.Count == 0 || x > ts[ts.Count - 1]));
            }
            return ts;
        }

        public override GeometryBase Duplicate() { var c = new PolyCurve(); foreach (var s in _segments) c.Append(s); return c; }
        public override bool Reverse()
        {
            _segments.Reverse();
            foreach (var s in _segments) if (!s.Reverse()) return false;
            return true;
        }
        public override bool Transform(Transform xform) { foreach (var s in _segments) s.Transform(xform); return true; }
        public Curve SegmentCurve(int index) => index >= 0 && index < _segments.Count ? _segments[index] : null;
    }
}

namespace Rhino.Geometry
{
    public enum BlendContinuity { Position = 0, Tangency = 1, Curvature = 2 }

    public struct ControlPoint
    {
        public ControlPoint(Point3d pt, double weight) { Location = pt; Weight = weight; }
        public Point3d Location { get; set; }
        public double Weight { get; set; }
    }

    /// <summary>The control points of a NurbsCurve (unit weights).</summary>
    public class NurbsCurvePointList
    {
        readonly List<Point3d> _cv;
        internal NurbsCurvePointList(List<Point3d> cv) { _cv = cv; }
        public int Count => _cv.Count;
        public ControlPoint this[int index] => new ControlPoint(_cv[index], 1.0);
        public bool SetPoint(int index, Point3d point) { _cv[index] = point; return true; }
        /// <summary>The stand-in's curves have unit weights: the weight is not kept.</summary>
        public bool SetPoint(int index, Point3d point, double weight) => SetPoint(index, point);
    }

    /// <summary>Rhino's knot list: the full knot vector without its first and last knot.</summary>
    public class NurbsCurveKnotList
    {
        readonly double[] _k;
        internal NurbsCurveKnotList(double[] knots) { _k = knots; }
        public int Count => _k.Length - 2;
        public double this[int index] => _k[index + 1];
    }
}

namespace Rhino.Geometry
{
    /// <summary>A polyline: its vertices in order.</summary>
    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= 1e-12;
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
        public NurbsCurve ToNurbsCurve() => NurbsCurve.Create(false, 1, this);
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i].DistanceTo(this[i - 1]); return l; } }
    }

    /// <summary>A Bezier curve: the NURBS of degree (points - 1) on its control points.</summary>
    public class BezierCurve
    {
        readonly List<Point3d> _cv;
        public BezierCurve(IEnumerable<Point3d> controlPoints) { _cv = controlPoints.ToList(); }
        public NurbsCurve ToNurbsCurve() => NurbsCurve.Create(false, _cv.Count - 1, _cv);
    }

}
