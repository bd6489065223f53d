// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: Surface, NurbsSurface and Extrusion, each carried as
// the Brep stand-in's face mesh. A ruled surface is the loft (Brep.CreateFromLoft) between the curves; a curve's
// extrusion is its polyline and the moved copy; Extrusion.Create runs along the planar curve's normal and caps with
// CapPlanarHoles. A surface's (u, v) runs over the grid its face mesh was made on (i, j; bilinear between), or over
// the bounding rectangle of a planar face in its plane; iso-curves, trims, transposes, reversals and straight
// extensions work on that grid. An edge surface is the Coons patch of its four edges. Closest point is the nearest of
// the surface sampled at an eighth of a grid step, the normal is by differences of PointAt, and SetDomain leaves the
// grid's domain (false).
using System;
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
}
