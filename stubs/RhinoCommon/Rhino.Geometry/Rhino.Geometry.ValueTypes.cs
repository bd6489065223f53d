// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: the value types (points, vectors, planes,
// 4x4 transforms incl. planar projection and mirror, intervals, bounding boxes, boxes, lines, arcs, rectangles,
// circles (as 64-sided polylines); plane fitting by least squares). Plain, real math; ToString formats like Rhino ("x,y,z").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Stands in for RhinoCommon's geometry value types with plain double math: points and vectors,
    /// planes held as an origin plus three axes, 4x4 transforms, intervals, axis-aligned boxes, and
    /// shapes built on a plane frame. A point takes a transform with the homogeneous divide, while
    /// a vector takes only the 3x3 linear part. A plane is moved by transforming its origin and the
    /// tips of its X and Y axes, then rebuilding the frame from them. Transforms compose by matrix
    /// product with a * b applying b first, which Scale(Plane, ...) uses to map to world XY, scale,
    /// and map back. Circles, boxes, rectangles and arcs take their frame from a Plane and hand
    /// their outlines to curve and brep types.
    /// </summary>
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
        public bool IsValid => Ok(X) && Ok(Y) && Ok(Z);
        internal static bool Ok(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v > -1.0e308 && v < 1.0e308;

        public double DistanceTo(Point3d other) => (this - other).Length;

        /// <summary>Applies the transform (with the homogeneous divide) to this point.</summary>
        public void Transform(Transform xform)
        {
            double x = X, y = Y, z = Z;
            double w = xform.M30 * x + xform.M31 * y + xform.M32 * z + xform.M33;
            if (w == 0) w = 1;
            X = (xform.M00 * x + xform.M01 * y + xform.M02 * z + xform.M03) / w;
            Y = (xform.M10 * x + xform.M11 * y + xform.M12 * z + xform.M13) / w;
            Z = (xform.M20 * x + xform.M21 * y + xform.M22 * z + xform.M23) / w;
        }

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator +(Point3d p, Point3d q) => new Point3d(p.X + q.X, p.Y + q.Y, p.Z + q.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new Vector3d(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
        public static Point3d operator -(Point3d p) => new Point3d(-p.X, -p.Y, -p.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator *(double t, Point3d p) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => Fmt.Xyz(X, Y, Z);
        public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public override string ToString() =>
            X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture) + "," + Z.ToString(CultureInfo.InvariantCulture);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d Unset => new Vector3d(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsValid => new Point3d(X, Y, Z).IsValid;

        /// <summary>Applies the linear part of the transform (no translation).</summary>
        public void Transform(Transform transformation)
        {
            var t = transformation; double x = X, y = Y, z = Z;
            X = t.M00 * x + t.M01 * y + t.M02 * z; Y = t.M10 * x + t.M11 * y + t.M12 * z; Z = t.M20 * x + t.M21 * y + t.M22 * z;
        }

        public bool Rotate(double angleRadians, Vector3d rotationAxis)
        {
            Transform(Rhino.Geometry.Transform.Rotation(angleRadians, rotationAxis, Point3d.Origin));
            return true;
        }

        /// <summary>Scales to length 1; false (unchanged) for a zero vector.</summary>
        public bool Unitize()
        {
            double l = Length;
            if (!(l > 0) || double.IsInfinity(l)) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }


        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
        /// <summary>Dot product (as in RhinoCommon).</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static double Multiply(Vector3d a, Vector3d b) => a * b;

        /// <summary>Angle between the vectors, radians (0..pi).</summary>
        public static double VectorAngle(Vector3d a, Vector3d b) =>
            Math.Acos(Math.Max(-1.0, Math.Min(1.0, a * b / (a.Length * b.Length))));
        public override string ToString() => Fmt.Xyz(X, Y, Z);

        /// <summary>
        /// Each component is tested against 1e-12 here, whereas RhinoCommon's parameterless IsTiny
        /// uses RhinoMath.ZeroTolerance (about 2.3e-10). So a vector with components between those
        /// two sizes counts as tiny in Rhino but not in this stub.
        /// </summary>
        public bool IsTiny() => Math.Abs(X) <= 1e-12 && Math.Abs(Y) <= 1e-12 && Math.Abs(Z) <= 1e-12;
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
    }

    public struct Plane
    {
        /// <summary>Plane through origin with the given normal; X axis chosen like openNURBS' PerpendicularTo.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Vector3d z = normal; z.Unitize();
            double ax = Math.Abs(z.X), ay = Math.Abs(z.Y), az = Math.Abs(z.Z);
            Vector3d x;
            if (ay > ax)
            {
                if (az > ay) x = new Vector3d(0, z.Z, -z.Y);
                else if (az >= ax) x = new Vector3d(0, -z.Z, z.Y);
                else x = new Vector3d(z.Y, -z.X, 0);
            }
            else if (az > ax) x = new Vector3d(z.Z, 0, -z.X);
            else if (az > ay) x = new Vector3d(-z.Z, 0, z.X);
            else x = new Vector3d(-z.Y, z.X, 0);
            x.Unitize();
            Origin = origin; ZAxis = z; XAxis = x; YAxis = Vector3d.CrossProduct(z, x);
        }

        /// <summary>Plane through origin spanned by xDirection and (the part of yDirection perpendicular to it).</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Vector3d x = xDirection; x.Unitize();
            Vector3d y = yDirection - x * (yDirection * x); y.Unitize();
            Origin = origin; XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y);
        }

        /// <summary>Plane through origin, X axis towards xPoint, Y axis towards (the part perpendicular of) yPoint.</summary>
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;
        public double OriginZ { get => Origin.Z; set => Origin = new Point3d(Origin.X, Origin.Y, value); }
        /// <summary>
        /// Here a plane is valid when its origin is valid and its Z axis has length 1. RhinoCommon
        /// also requires the three axes to form an orthonormal frame, so a plane with zero or
        /// skewed X and Y axes passes here but fails there.
        /// </summary>
        public bool IsValid => Origin.IsValid && Math.Abs(ZAxis.Length - 1.0) < 1e-9;
        public static Plane Unset => new Plane { Origin = Point3d.Unset };
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane WorldZX => new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);

        /// <summary>Least-squares plane through the points (normal: the covariance's least eigenvector, by power
        /// iteration on the shifted matrix); maximumDeviation is the farthest point's distance.</summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            var p = points.ToList(); plane = Unset; maximumDeviation = 0;
            if (p.Count < 3) return PlaneFitResult.Failure;
            var c = new Point3d(p.Average(q => q.X), p.Average(q => q.Y), p.Average(q => q.Z));
            var m = new double[3, 3];
            foreach (var q in p) { var d = new[] { q.X - c.X, q.Y - c.Y, q.Z - c.Z }; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j]; }
            double shift = m[0, 0] + m[1, 1] + m[2, 2];
            var n = new Vector3d(0.577, 0.578, 0.579);
            for (int k = 0; k < 200; k++)
            {
                var v = new Vector3d(shift * n.X - (m[0, 0] * n.X + m[0, 1] * n.Y + m[0, 2] * n.Z), shift * n.Y - (m[1, 0] * n.X + m[1, 1] * n.Y + m[1, 2] * n.Z),
                                     shift * n.Z - (m[2, 0] * n.X + m[2, 1] * n.Y + m[2, 2] * n.Z));
                if (!v.Unitize()) return PlaneFitResult.Failure;
                n = v;
            }
            plane = new Plane(c, n);
            var pl = plane;
            maximumDeviation = p.Max(q => Math.Abs(pl.DistanceTo(q)));
            return PlaneFitResult.Success;
        }

        public Plane(Plane other) { Origin = other.Origin; XAxis = other.XAxis; YAxis = other.YAxis; ZAxis = other.ZAxis; }
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        /// <summary>The point in the plane's frame (x, y along its axes, z the distance from it).</summary>
        public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            var d = ptSample - Origin;
            ptPlane = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
            return true;
        }

        public bool Translate(Vector3d delta) { Origin = Origin + delta; return true; }

        /// <summary>Signed distance from the plane (positive on the normal's side).</summary>
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        public override string ToString() =>
            "Origin=" + Origin + " XAxis=" + XAxis + ", YAxis=" + YAxis + ", ZAxis=" + ZAxis;

        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            s = (testPoint - Origin) * XAxis; t = (testPoint - Origin) * YAxis;
            return true;
        }

        /// <summary>Moves the plane in place: its origin as a point, its axes as the images of origin + axis.</summary>
        public bool Transform(Transform xform)
        {
            Point3d o = Origin, x = Origin + XAxis, y = Origin + YAxis;
            o.Transform(xform); x.Transform(xform); y.Transform(xform);
            this = new Plane(o, x - o, y - o);
            return IsValid;
        }

        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane) => FitPlaneToPoints(points, out plane, out _);
    }

    public struct Transform
    {
        public double M00 { get; set; }
        public double M01 { get; set; }
        public double M02 { get; set; }
        public double M03 { get; set; }
        public double M10 { get; set; }
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M20 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M30 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity; t.M03 = dx; t.M13 = dy; t.M23 = dz; return t;
        }
        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        /// <summary>Maps the frame of plane0 onto plane1: p' = O1 + sum(((p - O0) . axis0_i) axis1_i).</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            Vector3d[] a = { plane0.XAxis, plane0.YAxis, plane0.ZAxis }, b = { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            double C(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;
            var t = Identity;
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++) t[r, c] = C(b[0], r) * C(a[0], c) + C(b[1], r) * C(a[1], c) + C(b[2], r) * C(a[2], c);
                t[r, 3] = C(new Vector3d(plane1.Origin), r) - (t[r, 0] * plane0.Origin.X + t[r, 1] * plane0.Origin.Y + t[r, 2] * plane0.Origin.Z);
            }
            return t;
        }

        /// <summary>Right-hand rotation by angleRadians about the axis through rotationCenter (Rodrigues).</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            Vector3d a = rotationAxis; a.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var r = Identity;
            r.M00 = t * a.X * a.X + c; r.M01 = t * a.X * a.Y - s * a.Z; r.M02 = t * a.X * a.Z + s * a.Y;
            r.M10 = t * a.X * a.Y + s * a.Z; r.M11 = t * a.Y * a.Y + c; r.M12 = t * a.Y * a.Z - s * a.X;
            r.M20 = t * a.X * a.Z - s * a.Y; r.M21 = t * a.Y * a.Z + s * a.X; r.M22 = t * a.Z * a.Z + c;
            Point3d p = rotationCenter; p.Transform(r);
            r.M03 = rotationCenter.X - p.X; r.M13 = rotationCenter.Y - p.Y; r.M23 = rotationCenter.Z - p.Z;
            return r;
        }

        /// <summary>Projects points straight onto the plane (p - ((p - origin) . n) n).</summary>
        public static Transform PlanarProjection(Plane plane)
        {
            Vector3d n = plane.ZAxis; double d = new Vector3d(plane.Origin) * n;
            return new Transform
            {
                M00 = 1 - n.X * n.X, M01 = -n.X * n.Y, M02 = -n.X * n.Z, M03 = d * n.X,
                M10 = -n.Y * n.X, M11 = 1 - n.Y * n.Y, M12 = -n.Y * n.Z, M13 = d * n.Y,
                M20 = -n.Z * n.X, M21 = -n.Z * n.Y, M22 = 1 - n.Z * n.Z, M23 = d * n.Z, M33 = 1,
            };
        }

        /// <summary>Reflection in the plane (p - 2 ((p - origin) . n) n).</summary>
        public static Transform Mirror(Plane mirrorPlane)
        {
            Vector3d n = mirrorPlane.ZAxis; n.Unitize(); double d = new Vector3d(mirrorPlane.Origin) * n;
            return new Transform
            {
                M00 = 1 - 2 * n.X * n.X, M01 = -2 * n.X * n.Y, M02 = -2 * n.X * n.Z, M03 = 2 * d * n.X,
                M10 = -2 * n.Y * n.X, M11 = 1 - 2 * n.Y * n.Y, M12 = -2 * n.Y * n.Z, M13 = 2 * d * n.Y,
                M20 = -2 * n.Z * n.X, M21 = -2 * n.Z * n.Y, M22 = 1 - 2 * n.Z * n.Z, M23 = 2 * d * n.Z, M33 = 1,
            };
        }

        /// <summary>Scales by x, y, z along the plane's axes about its origin.</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var s = Identity; s.M00 = xScaleFactor; s.M11 = yScaleFactor; s.M22 = zScaleFactor;
            return PlaneToPlane(Plane.WorldXY, plane) * s * PlaneToPlane(plane, Plane.WorldXY);
        }

        public static bool operator ==(Transform a, Transform b) { for (int i = 0; i < 16; i++) if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false; return true; }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode() => M03.GetHashCode() ^ M13.GetHashCode() ^ M23.GetHashCode() ^ M00.GetHashCode();

        /// <summary>Uniform scale about anchor.</summary>
        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var t = Identity;
            t.M00 = t.M11 = t.M22 = scaleFactor;
            t.M03 = anchor.X * (1 - scaleFactor); t.M13 = anchor.Y * (1 - scaleFactor); t.M23 = anchor.Z * (1 - scaleFactor);
            return t;
        }

        /// <summary>
        /// RhinoCommon exposes this row-and-column indexer publicly and throws for an index out of
        /// range. Here it is private, used only by the operators, equality, ToString, Unset and
        /// PlaneToPlane, and any flat index past 14 reads or writes M33 instead of throwing.
        /// </summary>
        double this[int r, int c]
        {
            get
            {
                switch (r * 4 + c)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; default: return M33;
                }
            }
            set
            {
                switch (r * 4 + c)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
                }
            }
        }

        /// <summary>Matrix product: (a * b) applies b first, then a.</summary>
        public static Transform operator *(Transform a, Transform b)
        {
            var m = new Transform();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }
        public static Point3d operator *(Transform t, Point3d p) { p.Transform(t); return p; }

        public override string ToString()
        {
            var parts = new string[4];
            for (int r = 0; r < 4; r++)
                parts[r] = "R" + r + "=(" + Fmt.N(this[r, 0]) + "," + Fmt.N(this[r, 1]) + "," + Fmt.N(this[r, 2]) + "," + Fmt.N(this[r, 3]) + ")";
            return string.Join(", ", parts);
        }

        /// <summary>Every entry RhinoMath's unset value.</summary>
        public static Transform Unset
        {
            get { var t = new Transform(); for (int i = 0; i < 16; i++) t[i / 4, i % 4] = -1.23432101234321e+308; return t; }
        }
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Mid => 0.5 * (T0 + T1);
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
        /// <summary>
        /// Only NaN and infinity make an interval invalid here, so Interval.Unset reports valid.
        /// RhinoCommon checks both ends with RhinoMath.IsValidDouble, which also rejects the unset
        /// value.
        /// </summary>
        public bool IsValid => !double.IsNaN(T0) && !double.IsNaN(T1) && !double.IsInfinity(T0) && !double.IsInfinity(T1);
        public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
        public override string ToString() => Fmt.N(T0) + "," + Fmt.N(T1);

        public static Interval Unset => new Interval(-1.23432101234321e+308, -1.23432101234321e+308);
        public bool IsIncreasing => T0 < T1;
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points) : this(new Point3d(1, 0, 0), new Point3d(-1, 0, 0))
        {
            foreach (var p in points) Union(p);
        }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Vector3d Diagonal => Max - Min;
        public Point3d Center => 0.5 * (Min + Max);

        public void Union(Point3d p)
        {
            if (!IsValid) { Min = p; Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Union(other.Min); Union(other.Max);
        }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
        public bool Contains(Point3d point) => IsValid && point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;
        public void Inflate(double amount) { if (IsValid) { var d = new Vector3d(amount, amount, amount); Min = Min - d; Max = Max + d; } }
        public Point3d[] GetCorners() { Point3d lo = Min, hi = Max; return new[] { 0, 1, 2, 3, 4, 5, 6, 7 }.Select(i => new Point3d(
            (i & 1) == 0 ? lo.X : hi.X, (i & 2) == 0 ? lo.Y : hi.Y, (i & 4) == 0 ? lo.Z : hi.Z)).ToArray(); }
        /// <summary>The common part of two boxes; invalid when they do not overlap.</summary>
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b) => !a.IsValid || !b.IsValid ? Empty : new BoundingBox(
            new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
            new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
        public override string ToString() => Min + " - " + Max;

        public double Volume => IsValid ? Diagonal.X * Diagonal.Y * Diagonal.Z : 0;
    }

    static class Fmt
    {
        internal static string N(double v) => v.ToString(CultureInfo.InvariantCulture);
        internal static string Xyz(double x, double y, double z) => N(x) + "," + N(y) + "," + N(z);
    }

    /// <summary>A circle: its plane (centre at the origin) and radius.</summary>
    public struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;

        /// <summary>The circle as a closed 64-sided polyline through points on it.</summary>
        public Curve ToNurbsCurve()
        {
            var c = this;
            // RhinoCommon returns an exact rational degree-2 NurbsCurve, declared as NurbsCurve;
            // this stub returns a Curve that is a PolylineCurve of 65 points. Because i % 64 wraps
            // 64 back to 0, the last point repeats the first, giving 64 chords inscribed in the
            // circle. Perimeter and enclosed area measured on it therefore come out slightly below
            // the true circle's.
            return new PolylineCurve(Enumerable.Range(0, 65).Select(i => c.Plane.PointAt(c.Radius * Math.Cos(i % 64 * Math.PI / 32), c.Radius * Math.Sin(i % 64 * Math.PI / 32))));
        }
    }

    /// <summary>A box: a plane and the extents along its axes.</summary>
    public struct Box
    {
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }

        /// <summary>The box as six planar faces: built on the extents in its plane's frame, then mapped to the plane.</summary>
        public Brep ToBrep()
        {
            var b = Brep.CreateFromBox(new BoundingBox(new Point3d(X.T0, Y.T0, Z.T0), new Point3d(X.T1, Y.T1, Z.T1)));
            b?.Transform(Transform.PlaneToPlane(Plane.WorldXY, Plane));
            return b;
        }
    }

    public enum PlaneFitResult { Success = 0, Inconclusive = 1, Failure = -1 }

    /// <summary>A straight segment.</summary>
    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double Length => From.DistanceTo(To);

        public Line(Point3d start, Vector3d span) : this(start, start + span) { }
        public Vector3d Direction => To - From;
        public Point3d PointAt(double t) => From + (To - From) * t;
        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);
        public bool Transform(Transform xform) { Point3d a = From, b = To; a.Transform(xform); b.Transform(xform); From = a; To = b; return true; }
        public override string ToString() => From + "," + To;
    }

    /// <summary>A rectangle in a plane, by its extents along the plane's X and Y axes.</summary>
    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, Interval x, Interval y) { Plane = plane; X = x; Y = y; }
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Point3d Corner(int index) =>
            Plane.Origin + Plane.XAxis * (index == 1 || index == 2 ? X.T1 : X.T0) + Plane.YAxis * (index >= 2 ? Y.T1 : Y.T0);
        /// <summary>The closed degree-1 curve through the four corners.</summary>
        public NurbsCurve ToNurbsCurve() => NurbsCurve.Create(false, 1, new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
    }

    /// <summary>A circular arc: centre, radius, the plane it turns in (from its X axis towards its Y axis) and the
    /// swept angle.</summary>
    public struct Arc
    {
        /// <summary>The arc from startPoint, leaving along tangentAtStart, to endPoint.</summary>
        public Arc(Point3d startPoint, Vector3d tangentAtStart, Point3d endPoint)
        {
            Vector3d chord = endPoint - startPoint, t = tangentAtStart; t.Unitize();
            Vector3d n = Vector3d.CrossProduct(t, chord);
            Vector3d toCentre = Vector3d.CrossProduct(n, t); toCentre.Unitize();
            double r = chord * chord / (2 * (chord * toCentre));
            Center = startPoint + toCentre * r; Radius = Math.Abs(r);
            Vector3d x = startPoint - Center, y = t; x.Unitize();
            Plane = new Plane(Center, x, y);
            Vector3d e = endPoint - Center;
            double a = Math.Atan2(e * Plane.YAxis, e * Plane.XAxis);
            Angle = a < 0 ? a + 2 * Math.PI : a;
        }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Plane Plane { get; set; }
        public double Angle { get; set; }
        public Point3d PointAt(double angle) => Center + Plane.XAxis * (Radius * Math.Cos(angle)) + Plane.YAxis * (Radius * Math.Sin(angle));

        /// <summary>The arc from pointA through pointB to pointC.</summary>
        public Arc(Point3d pointA, Point3d pointB, Point3d pointC)
        {
            Vector3d ab = pointB - pointA, ac = pointC - pointA, n = Vector3d.CrossProduct(ab, ac);
            double n2 = n * n;
            Center = n2 > 0 ? pointA + (Vector3d.CrossProduct(n, ab) * (ac * ac) + Vector3d.CrossProduct(ac, n) * (ab * ab)) / (2 * n2) : Point3d.Unset;
            Radius = n2 > 0 ? Center.DistanceTo(pointA) : 0;
            Vector3d x = pointA - Center; x.Unitize();
            Plane = n2 > 0 ? new Plane(Center, x, Vector3d.CrossProduct(n, x)) : Plane.Unset;
            Vector3d e = pointC - Center;
            double a = n2 > 0 ? Math.Atan2(e * Plane.YAxis, e * Plane.XAxis) : 0;
            Angle = a < 0 ? a + 2 * Math.PI : a;
        }
        public bool IsValid => Radius > 0 && Angle > 0 && Center.IsValid;
    }
}
