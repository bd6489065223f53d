// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: Curve, PolylineCurve, LineCurve and NurbsCurve. A
// PolylineCurve is exact (vertex i at parameter i); a NurbsCurve (clamped uniform knots, weights 1) is evaluated by
// de Boor and is the one curve whose domain can be set; tangents are central differences of PointAt. Length, arc-length points and division, closest point, trim, offset (sharp corners:
// each segment moved sideways in the plane, neighbours meeting at their mitre), planar containment and join work on
// the curve's polyline: the vertices of a polyline, or a fine sample of PointAt for any other curve. Join chains curves
// whose ends meet within the tolerance. An interpolated curve is the polyline through its points (no spline is
// fitted) and Rebuild answers the curve unchanged.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum CurveOffsetCornerStyle { None, Sharp, Round, Smooth, Chamfer }
    public enum CurveKnotStyle { Uniform, Chord, ChordSquareRoot }
    public enum RegionContainment { Disjoint, MutualIntersecting, AInsideB, BInsideA }

    public abstract class Curve : GeometryBase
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

        /// <summary>Length of the part of the curve within subdomain.</summary>
        public double GetLength(Interval subdomain) => Trim(subdomain)?.GetLength() ?? 0.0;

        /// <summary>The parameter at arc length segmentLength from the start; false beyond the curve's length.</summary>
        public bool LengthParameter(double segmentLength, out double t)
        {
            t = ParameterAtLength(segmentLength);
            return segmentLength >= 0 && segmentLength <= GetLength() * (1 + 1e-9);
        }

        /// <summary>Unit tangent by a central difference of PointAt (one-sided at the ends).</summary>
        public Vector3d TangentAt(double t)
        {
            var d = Domain; double h = d.Length * 1e-6;
            double a = Math.Max(d.T0, t - h), b = Math.Min(d.T1, t + h);
            var v = PointAt(b) - PointAt(a);
            v.Unitize();
            return v;
        }
        public Vector3d TangentAtStart => TangentAt(Domain.T0);

        /// <summary>True when every polyline point lies within tolerance of the chord.</summary>
        public bool IsLinear(double tolerance)
        {
            Point3d a = PointAtStart; var dir = PointAtEnd - a;
            if (!dir.Unitize()) return false;
            return ToPoints().All(p => { var w = p - a; return (w - dir * (w * dir)).Length <= tolerance; });
        }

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
        public LineCurve(Line line) : this(line.From, line.To) { }
    }
    /// <summary>A control point (weight 1 here).</summary>
    public struct ControlPoint
    {
        public ControlPoint(Point3d pt) { Location = pt; }
        public Point3d Location { get; set; }
    }

    public class NurbsCurvePointList
    {
        readonly List<Point3d> _p;
        internal NurbsCurvePointList(List<Point3d> p) { _p = p; }
        public int Count => _p.Count;
        public ControlPoint this[int index] => new ControlPoint(_p[index]);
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
    }
}
