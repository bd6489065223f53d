using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.Powering.Rails
{
    /// <summary>
    /// Handrail section helpers: the height taper along the rail, the
    /// support triangle under the rail and the loft of the section curves
    /// into a closed solid.
    /// </summary>
    public static class RailSection
    {
        /// <summary>Rail height at lengthwise parameter u: full height at
        /// u >= 1, otherwise the tapered height, never below 2.</summary>
        public static double HeightAt(double u, double fullHeight)
        {
            // A full height of zero or less gives 0 here, not the minimum of 2.
            if (fullHeight <= 0) return 0;
            if (u >= 1) return fullHeight;
            // Negative u is clamped to 0 so the interval index below never goes negative.
            double h = TaperCurve(Math.Max(0, u));
            // The floor of 2 applies to any positive full height. With fullHeight 1, u 0.5 gives 2
            // but u 1 gives 1.
            return Math.Max(2, fullHeight * h);
        }

        private static double[] _mk;
        private static double[] _vk;

        /// <summary>Monotone cubic Hermite interpolation through the taper
        /// graph values (1 - graph, ending at 1), equally spaced over 0..1.</summary>
        private static double TaperCurve(double u)
        {
            // The tables are built from RailConstants.TaperGraph on the first call and kept, so
            // later changes to the graph are not picked up.
            if (_vk == null)
            {
                double[] p = RailConstants.TaperGraph;
                // There is one knot per graph value plus a closing knot at 1. For example, 4 graph
                // values give 5 knots spaced 0.25 apart.
                int n = p.Length + 1;
                var v = new double[n];
                for (int i = 0; i < p.Length; i++) v[i] = 1.0 - p[i];
                v[n - 1] = 1.0;
                double k = 1.0 / (n - 1);
                var d = new double[n - 1];      // per-interval secant slopes
                for (int i = 0; i < n - 1; i++) d[i] = (v[i + 1] - v[i]) / k;
                var m = new double[n];           // Fritsch–Carlson tangents
                // A zero end tangent makes the taper level off as it reaches full height.
                m[0] = d[0]; m[n - 1] = 0;
                for (int i = 1; i < n - 1; i++)
                    m[i] = d[i - 1] * d[i] <= 0 ? 0 : 2 / (1 / d[i - 1] + 1 / d[i]);
                _mk = m;
                _vk = v;
            }
            int N = _vk.Length - 1;
            double x = u * N;
            // The clamp keeps x = N in the last interval with t = 1 instead of reading past the
            // end.
            int k0 = Math.Min((int)Math.Floor(x), N - 1);
            double t = x - k0, dt = 1.0 / N;
            double t2 = t * t, t3 = t2 * t;
            // Tangents are per unit u, so they are scaled by the interval width dt.
            return (2 * t3 - 3 * t2 + 1) * _vk[k0] + (t3 - 2 * t2 + t) * dt * _mk[k0]
                + (-2 * t3 + 3 * t2) * _vk[k0 + 1] + (t3 - t2) * dt * _mk[k0 + 1];
        }

        /// <summary>
        /// Support triangle under the rail: a ray leaves the point h below g
        /// at the face angle and meets the section; the triangle joins a
        /// point above g, the ray start and a point just past the nearest
        /// hit. Null when the ray misses the section.
        /// </summary>
        public static PolylineCurve Triangle(
            Curve section, Point3d g, double h, double faceAngleDeg, double tol)
        {
            if (section == null || !g.IsValid || h <= 0) return null;
            double th = faceAngleDeg * Math.PI / 180.0;
            // The direction lies in the YZ plane toward -Y and down: 0 degrees is horizontal, 90
            // is straight down.
            var dir = new Vector3d(0, -Math.Cos(th), -Math.Sin(th));
            Point3d origin = g - Vector3d.ZAxis * h;
            // The ray length of 20 h limits how far away a hit can be found.
            var ray = new LineCurve(origin, origin + dir * (h * 20.0));
            CurveIntersections ci = Intersection.CurveCurve(ray, section, tol, tol);
            if (ci == null || ci.Count == 0) return null;
            double best = double.MaxValue;
            Point3d m = Point3d.Unset;
            foreach (IntersectionEvent e in ci)
            {
                double d = e.PointA.DistanceTo(origin);
                // Hits within 0.1 of the start are ignored so the ray start touching the section
                // does not count as the hit.
                if (d > 0.1 && d < best) { best = d; m = e.PointA; }
            }
            if (!m.IsValid) return null;
            // Apex sits 25 above g, the far corner 25 past the hit.
            Point3d apex = g + Vector3d.ZAxis * 25.0;
            Point3d proj = m + dir * 25.0;
            return new PolylineCurve(new[] { apex, origin, proj, apex });
        }

        /// <summary>
        /// Lofts the sections into a rail solid: a normal loft, then a
        /// straight loft, each capped with planar ends; the first valid
        /// solid is returned facing outward, otherwise null.
        /// </summary>
        public static Brep Loft(IList<Curve> sections, double tol)
        {
            if (sections == null || sections.Count < 2) return null;
            var cands = new[] { LoftType.Normal, LoftType.Straight };
            foreach (LoftType lt in cands)
            {
                // Only the first loft result is used.
                Brep[] breps = Brep.CreateFromLoft(sections, Point3d.Unset, Point3d.Unset, lt, false);
                if (breps == null || breps.Length == 0 || breps[0] == null) continue;
                // The capping tolerance is at least 0.01.
                Brep b = breps[0].CapPlanarHoles(Math.Max(tol, 0.01));
                if (b != null && b.IsValid && b.IsSolid)
                {
                    if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
                    return b;
                }
            }
            return null;
        }
    }
}
