using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.Powering.Rails;

public static class RailLocator
{
    // One station's section of a bay, cut by the plane X = x.
    // Of the joined pieces only the longest is kept, oriented with Y increasing.
    public static Curve SectionAt(Brep bay, double x, double tol)
    {
        var plane = new Plane(new Point3d(x, 0, 0), Vector3d.XAxis);
        if (!Intersection.BrepPlane(bay, plane, tol, out var c, out _) || c == null || c.Length == 0)
            return null;
        // Joining at ten times the model tolerance merges pieces with small gaps.
        var joined = c.Length > 1 ? Curve.JoinCurves(c, tol * 10) : c;
        Curve best = null;
        double bestLen = 0;
        foreach (var cur in joined)
        {
            if (cur == null || !cur.IsValid) continue;
            double len = cur.GetLength();
            if (len > bestLen) { bestLen = len; best = cur; }
        }
        // Sections shorter than 1 unit count as no section.
        if (best == null || bestLen < 1) return null;
        // Start is at the lower Y, so type 3 measures from the low-Y end and type 2 from the
        // high-Y end.
        if (best.PointAtStart.Y > best.PointAtEnd.Y) best.Reverse();
        return best;
    }

    public sealed class Context
    {
        public RailConfig Config;
        public double ZLow;
        public Brep Bottom;
        public double Tol;
        /// <summary>
        /// The key is the exact X, so bisected stations each compute their own section; a null
        /// result is cached too.
        /// </summary>
        readonly Dictionary<double, Curve> _canoe = new();

        // Only the offset modes that ride off the canoe ask for it
        public Curve CanoeSectionAt(double x)
        {
            if (!_canoe.TryGetValue(x, out var c))
                _canoe[x] = c = Bottom != null ? SectionAt(Bottom, x, Tol) : null;
            return c;
        }
    }

    // Where a single rail crosses a bay's section.
    //   type 0    — a waterline at ZLow + offset
    //   type 2/3  — a distance along the canoe section: from its end for 2, from its start for 3
    //   other     — a station line at the angle from the centre line
    public static bool PointOn(Curve s, Context ctx, RailSpec spec, double x, out Point3d on)
    {
        on = Point3d.Unset;
        if (s == null) return false;

        var cfg = ctx.Config;
        double off = spec.OffsetMm;

        switch (cfg.DivisionType)
        {
            case 0:
            {
                double zT = ctx.ZLow + off;
                return Crossing(s, p => p.Z - zT, out on);
            }
            case 2:
            case 3:
            {
                // With no canoe section, the bay's own section is measured instead.
                var canoe = ctx.CanoeSectionAt(x) ?? s;
                double total = canoe.GetLength();
                if (off <= 0 || off >= total - 1) return false;   // offset runs past the section
                // With total 1000 and offset 300, type 3 lands 300 along and type 2 lands 700
                // along.
                double distFromStart = cfg.DivisionType == 3 ? off : total - off;
                if (!canoe.LengthParameter(distFromStart, out double tp)) return false;
                double yT = canoe.PointAt(tp).Y;
                return Crossing(s, p => p.Y - yT, out on);
            }
            default:
            {
                double phi = cfg.AngleFromClDeg * Math.PI / 180.0;
                // Station line: Y = (offset + X*sin φ) / cos φ  →  Y*cosφ − X*sinφ − offset = 0
                double yT = (off + x * Math.Sin(phi)) / Math.Cos(phi);
                return Crossing(s, p => p.Y - yT, out on);
            }
        }
    }

    // A rail fits at a station when it has a point on the section and its
    // triangular profile can be built there.
    public static bool Fits(Curve s, Context ctx, RailSpec spec, double x)
    {
        if (!PointOn(s, ctx, spec, x, out var p)) return false;
        return RailSection.Triangle(s, p, spec.HeightMm, spec.FaceAngleDeg, ctx.Tol) != null;
    }

    public sealed class RailRun
    {
        public int BayIndex;
        public RailSpec Spec;
        public double X0, X1;
        public double Length => X1 - X0;
    }

    public static List<RailRun> FindRuns(
        Brep bay, int bayIndex, double xStart, double xEnd, Context ctx, List<string> skipped)
    {
        var runs = new List<RailRun>();
        double tol = ctx.Tol;

        var bb = bay.GetBoundingBox(true);
        // A 0.5 inset keeps the cutting planes off the bay's end faces.
        double x0 = Math.Max(bb.Min.X, xStart) + 0.5;
        double x1 = Math.Min(bb.Max.X, xEnd) - 0.5;
        if (x1 - x0 < 10) return runs;

        // At least 40 intervals, otherwise one per 100: a span of 8000 gives 80 intervals and 81
        // stations.
        int samples = Math.Max(40, (int)Math.Ceiling((x1 - x0) / 100.0));
        var xs = new double[samples + 1];
        var secs = new Curve[samples + 1];
        for (int i = 0; i <= samples; i++)
        {
            xs[i] = x0 + (x1 - x0) * i / samples;
            secs[i] = SectionAt(bay, xs[i], tol);
        }

        foreach (var spec in ctx.Config.Rails)
        {
            var fits = new bool[samples + 1];
            for (int i = 0; i <= samples; i++) fits[i] = Fits(secs[i], ctx, spec, xs[i]);

            int bestA = -1, bestB = -1;
            // Keeps the longest unbroken stretch of fitting stations; on a tie, the earliest
            // stretch wins.
            for (int i = 0; i <= samples; i++)
            {
                if (!fits[i]) continue;
                int j = i;
                while (j + 1 <= samples && fits[j + 1]) j++;
                if (bestA < 0 || (j - i) > (bestB - bestA)) { bestA = i; bestB = j; }
                i = j;
            }

            if (bestA < 0)
            {
                skipped.Add($"Bay {bayIndex} rail {spec.Index}: no room (offset {spec.OffsetMm:0} mm).");
                continue;
            }

            // Bisect the two ends that won't fit against the nearest one that does,
            // so the rail stops where it stops fitting.
            double xa = bestA > 0 ? Edge(bay, ctx, spec, xs[bestA - 1], xs[bestA]) : xs[0];
            double xb = bestB < samples ? Edge(bay, ctx, spec, xs[bestB + 1], xs[bestB]) : xs[samples];
            // Min/Max keep X0 ≤ X1.
            runs.Add(new RailRun { BayIndex = bayIndex, Spec = spec, X0 = Math.Min(xa, xb), X1 = Math.Max(xa, xb) });
        }
        return runs;
    }

    static double Edge(Brep bay, Context ctx, RailSpec spec, double xMiss, double xHit)
    {
        // 14 halvings shrink the bracket 16384-fold: a 100 gap narrows to about 0.006.
        for (int k = 0; k < 14; k++)
        {
            double xm = 0.5 * (xMiss + xHit);
            if (Fits(SectionAt(bay, xm, ctx.Tol), ctx, spec, xm)) xHit = xm; else xMiss = xm;
        }
        return xHit;
    }

    // A run that did not fit at one end keeps only a sliver of the wanted length.
    // The threshold is a fraction of the longest run in the same bay, never below 200 mm.
    public static List<RailRun> FilterSlivers(List<RailRun> runs, List<string> skipped)
    {
        var keep = new List<RailRun>();
        foreach (var byBay in runs.GroupBy(r => r.BayIndex))
        {
            double longest = byBay.Max(r => r.Length);
            // A longest run of 1200 sets the minimum at 500; a longest run of 300 sets it at 200.
            double min = Math.Max(200.0, longest / 2.4);
            foreach (var r in byBay)
            {
                if (r.Length < min)
                    skipped.Add($"Bay {r.BayIndex} rail {r.Spec.Index}: too short ({r.Length:0} mm < {min:0} mm).");
                else keep.Add(r);
            }
        }
        keep.Sort((a, b) => a.BayIndex != b.BayIndex
            ? a.BayIndex.CompareTo(b.BayIndex)
            : a.Spec.Index.CompareTo(b.Spec.Index));
        return keep;
    }

    static bool Crossing(Curve c, Func<Point3d, double> f, out Point3d hit)
    {
        hit = Point3d.Unset;
        var dom = c.Domain;
        double pa = dom.Min;
        double fa = f(c.PointAt(pa));
        // 64 even parameter steps; two crossings inside one step cancel out and are missed.
        const int N = 64;
        for (int k = 1; k <= N; k++)
        {
            double pb = dom.ParameterAt((double)k / N);
            double fb = f(c.PointAt(pb));
            // The first sign change along the domain wins, and later crossings are ignored.
            if (Math.Sign(fb) != Math.Sign(fa) || fb == 0)
            {
                double lo = pa, hi = pb, flo = fa;
                for (int i = 0; i < 40; i++)
                {
                    double mid = 0.5 * (lo + hi);
                    double fm = f(c.PointAt(mid));
                    if (Math.Sign(fm) == Math.Sign(flo)) { lo = mid; flo = fm; }
                    else hi = mid;
                }
                hit = c.PointAt(0.5 * (lo + hi));
                return true;
            }
            pa = pb; fa = fb;
        }
        return false;
    }

    // True when the curve's end-to-end span is mainly along X and longer than 50 mm there.
    public static bool IsLongitudinal(Curve c)
    {
        if (c == null || !c.IsValid) return false;
        double dx = Math.Abs(c.PointAtEnd.X - c.PointAtStart.X);
        double dy = Math.Abs(c.PointAtEnd.Y - c.PointAtStart.Y);
        double dz = Math.Abs(c.PointAtEnd.Z - c.PointAtStart.Z);
        // Above 50 along X, which must also beat both the Y and Z spans.
        return dx > dy && dx > dz && dx > 50;
    }
}
