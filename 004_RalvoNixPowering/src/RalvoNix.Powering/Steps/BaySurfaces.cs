using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.Powering.Steps
{
    /// <summary>
    /// The bottom bays of a stepped hull: the bottom surface ahead of the first
    /// step and each step panel, every one trimmed where the next cutter begins.
    /// </summary>
    public static class BaySurfaces
    {
        public static List<Surface> Build(HullDatums d, List<StepParts> steps,
            IList<Transform> panelXf, List<string> log)
        {
            double transomX = d.Vessel.GetBoundingBox(true).Max.X;
            double tol = 0.1;

            // The cutters, moved with their panels.
            var cutters = new List<Brep>();
            for (int i = 0; i < steps.Count; i++)
            {
                Brep cutter = steps[i].Cutter == null ? null : steps[i].Cutter.DuplicateBrep();
                if (cutter != null && panelXf != null && i < panelXf.Count)
                    cutter.Transform(panelXf[i]);
                cutters.Add(cutter);
            }

            var bays = new List<Surface>();
            if (steps.Count > 0)
            {
                Surface bottom = Orient(d.BottomSrf.Duplicate() as Surface);
                if (bottom != null)
                    bays.Add(EndAtCutter(bottom, cutters[0], transomX, tol, "bow", log));
            }

            for (int i = 0; i < steps.Count; i++)
            {
                if (steps[i].Panel == null) continue;
                Surface panel = steps[i].Panel.Duplicate() as Surface;
                if (panelXf != null && i < panelXf.Count)
                    panel.Transform(panelXf[i]);
                panel = Orient(panel);
                if (panel == null) continue;
                Brep next = i + 1 < steps.Count ? cutters[i + 1] : null;
                bays.Add(EndAtCutter(panel, next, transomX, tol, "step " + (i + 1), log));
            }
            return bays;
        }

        /// <summary>
        /// Trims a bay along its first direction so it ends where the next
        /// cutter starts, or at the transom when there is no cutter.
        /// </summary>
        private static Surface EndAtCutter(Surface s, Brep nextCutter, double transomX,
            double tol, string name, List<string> log)
        {
            double endX = transomX;
            if (nextCutter != null)
            {
                Intersection.BrepBrep(s.ToBrep(), nextCutter, tol, out Curve[] curves, out Point3d[] _);
                double minX = double.MaxValue;
                if (curves != null)
                    foreach (Curve c in curves)
                        foreach (Point3d p in SamplePoints(c, 24))
                            minX = Math.Min(minX, p.X);
                if (minX < double.MaxValue)
                    endX = Math.Min(endX, minX);
            }

            Interval uDom = s.Domain(0);
            Interval vDom = s.Domain(1);
            Func<double, double> maxXAt = u =>
            {
                double best = double.MinValue;
                for (int k = 0; k <= 8; k++)
                    best = Math.Max(best, s.PointAt(u, vDom.ParameterAt(k / 8.0)).X);
                return best;
            };

            if (maxXAt(uDom.Max) <= endX + 0.5)
                return s;

            // Bisect for the last u whose section stays ahead of the end.
            double lo = uDom.Min, hi = uDom.Max;
            for (int it = 0; it < 40; it++)
            {
                double mid = 0.5 * (lo + hi);
                if (maxXAt(mid) > endX) hi = mid;
                else lo = mid;
            }
            if (lo <= uDom.Min + 1e-9)
            {
                log.Add("Bay " + name + ": next cutter starts at its front edge; bay kept whole.");
                return s;
            }
            return s.Trim(new Interval(uDom.Min, lo), vDom) ?? s;
        }

        /// <summary>
        /// Samples the bay on a 12 x 12 grid against the stepped hull. Coverage
        /// is the share of samples within the given distance; the deviation is
        /// the largest among those.
        /// </summary>
        public static void Check(Surface bay, Brep stepped, double within,
            out double maxDevOnHull, out double coverage)
        {
            maxDevOnHull = 0;
            int near = 0, total = 0;
            Interval uDom = bay.Domain(0);
            Interval vDom = bay.Domain(1);
            for (int i = 0; i <= 11; i++)
            {
                for (int j = 0; j <= 11; j++)
                {
                    Point3d p = bay.PointAt(uDom.ParameterAt(i / 11.0), vDom.ParameterAt(j / 11.0));
                    double dist = stepped.ClosestPoint(p).DistanceTo(p);
                    total++;
                    if (dist <= within)
                    {
                        near++;
                        maxDevOnHull = Math.Max(maxDevOnHull, dist);
                    }
                }
            }
            coverage = total > 0 ? (double)near / total : 0;
        }

        /// <summary>
        /// Orients a surface so its first direction runs along +X and its
        /// second direction rises in Z.
        /// </summary>
        public static Surface Orient(Surface s)
        {
            if (s == null) return null;
            Interval uDom = s.Domain(0);
            Interval vDom = s.Domain(1);
            Vector3d along = s.PointAt(uDom.Max, vDom.Mid) - s.PointAt(uDom.Min, vDom.Mid);
            Vector3d across = s.PointAt(uDom.Mid, vDom.Max) - s.PointAt(uDom.Mid, vDom.Min);
            if (Math.Abs(across.X) > Math.Abs(along.X))
            {
                s = s.Transpose();
                uDom = s.Domain(0);
                vDom = s.Domain(1);
                along = s.PointAt(uDom.Max, vDom.Mid) - s.PointAt(uDom.Min, vDom.Mid);
            }
            if (along.X < 0)
            {
                s = s.Reverse(0);
                uDom = s.Domain(0);
                vDom = s.Domain(1);
            }
            if ((s.PointAt(uDom.Mid, vDom.Max) - s.PointAt(uDom.Mid, vDom.Min)).Z < 0)
                s = s.Reverse(1);
            return s;
        }

        private static IEnumerable<Point3d> SamplePoints(Curve c, int n)
        {
            for (int i = 0; i <= n; i++)
            {
                if (c.NormalizedLengthParameter((double)i / n, out double t))
                    yield return c.PointAt(t);
            }
        }
    }
}
