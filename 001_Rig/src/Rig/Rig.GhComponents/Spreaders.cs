using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Rig
{
    /// <summary>One spreader tier: its mast point, tip, diagonal root and foot.</summary>
    public sealed class SpreaderTier
    {
        public int Index { get; set; }
        public Point3d Start { get; set; }
        public Point3d MastPoint { get; set; }
        public Point3d Tip { get; set; }
        public Point3d Root { get; set; }
        public Point3d Foot { get; set; }
        public Point3d SpreaderOuter { get; set; }
        public double Factor { get; set; }

        public Line Vertical
        {
            get { return new Line(Tip, Start); }
        }

        public Line Diagonal
        {
            get { return new Line(Root, Foot); }
        }

        public Line Spreader
        {
            get { return new Line(SpreaderOuter, MastPoint); }
        }
    }

    /// <summary>The whole spreader layout: the offset mast face, its divisions, the tiers and the
    /// cap shroud.</summary>
    public sealed class SpreaderLayout
    {
        public Curve SideFace { get; set; }
        public Line CapShroud { get; set; }
        public List<Point3d> Division { get; } = new List<Point3d>();
        public List<SpreaderTier> Tiers { get; } = new List<SpreaderTier>();
        public double Side { get; set; } = 1.0;
    }

    // The spreaders as one object. The mast face is divided evenly from the chainplate to the
    // caps; each tier's tip blends the mast direction and the direction from the previous tip,
    // weighted by a factor - supplied, or read off a cubic Bezier envelope.
    public static class SpreaderLoop
    {
        public const double TipUpMm = 10.0;
        public const double CapExtensionMm = 50.0;

        // The envelope: a cubic Bezier, x(t) and y(t), scaled from EnvY0 to EnvY1.
        private static readonly double[] EnvX = { 0.0, 0.5116178393363953, 0.86689692735672, 1.0 };
        private static readonly double[] EnvY = { 0.05900150537490845, 0.040914952754974365, 0.6269984245300293, 0.9761195182800293 };
        private const double EnvY0 = -0.1;
        private const double EnvY1 = 1.0;

        /// <summary>
        /// Build the spreader loop. <paramref name="factors"/> optionally supplies the blade
        /// factors directly; where absent or short, the final value repeats.
        /// </summary>
        public static SpreaderLayout Build(
            Curve mast, Point3d chainplate, RigConfig c, double mastWidthMm,
            Plane mirror, IList<string> messages, IList<double> factors = null)
        {
            int n = Math.Max(1, c.Spreaders);
            SpreaderLayout L = new SpreaderLayout();

            double signed = mirror.DistanceTo(chainplate);
            L.Side = signed >= 0.0 ? 1.0 : -1.0;
            Vector3d outward = mirror.ZAxis * L.Side;

            // The mast face: the mast curve shifted back by the mast width.
            Curve sideFace = mast.DuplicateCurve();
            sideFace.Translate(new Vector3d(-mastWidthMm, 0.0, 0.0));
            L.SideFace = sideFace;

            if (factors != null && factors.Count > 0 && factors.Count < n && messages != null)
                messages.Add("SprF has " + factors.Count + " value(s) for " + n
                             + " spreaders - the last value is used for the rest.");

            double mastLen = sideFace.GetLength();
            double chainplateT;
            if (!sideFace.ClosestPoint(chainplate, out chainplateT))
            {
                if (messages != null) messages.Add("Could not find the shroud chainplate's closest point on the mast.");
                return null;
            }
            double chainplateParam = sideFace.GetLength(new Interval(sideFace.Domain.T0, chainplateT));

            // Even divisions by arc length from the chainplate up to the caps.
            double capToMasthead = c.CapsToMastheadMm;
            double mastTop = mastLen - capToMasthead;
            if (mastTop <= chainplateParam + 1.0)
            {
                if (messages != null) messages.Add("Caps to Masthead leaves no mast above the chainplate to divide.");
                return null;
            }
            for (int j = 0; j <= n + 1; j++)
            {
                double arcLen = chainplateParam
                    + (mastTop - chainplateParam) * j / (n + 1);
                double s;
                if (!sideFace.LengthParameter(arcLen, out s)) s = sideFace.Domain.ParameterAt(arcLen / mastLen);
                L.Division.Add(sideFace.PointAt(s));
            }

            // The loop. Each tier starts at the previous tip (the chainplate for the first); its
            // span blends the mast segment and the line from the start to the division, then the
            // tip is lifted along that span by TipUpMm per tier.
            Point3d tm = chainplate;
            for (int j = 0; j < n; j++)
            {
                Point3d A = L.Division[j];
                Point3d B = L.Division[j + 1];
                double f = (factors != null && factors.Count > 0)
                    ? factors[Math.Min(j, factors.Count - 1)]
                    : Envelope((double)j / (n + 1));
                Vector3d mastSpan = B - A;
                Vector3d startSpan = B - tm;
                Vector3d span = mastSpan + (startSpan - mastSpan) * f;
                Point3d tip = tm + span;
                Vector3d dirUp = span;
                if (dirUp.Unitize()) tip += dirUp * ((1 + j) * TipUpMm);
                Point3d root = B + outward * (mastWidthMm / 2.0) - Vector3d.ZAxis * mastWidthMm;
                // Only the first tier's diagonal foot moves in from its start.
                double footF = j == 0 ? 1.0 - c.InnerShroudWidthF : 0.0;
                Point3d startLevel = new Point3d(B.X, B.Y, tm.Z);
                Point3d foot = tm + (startLevel - tm) * footF;
                Vector3d rake = tip - B;
                double rakeLen = rake.Length;
                Point3d spreaderOuter = rakeLen > 1e-9
                    ? B + rake * ((rakeLen + CapExtensionMm) / rakeLen)
                    : tip;
                L.Tiers.Add(new SpreaderTier
                {
                    Index = j,
                    Start = tm,
                    MastPoint = B,
                    Tip = tip,
                    Root = root,
                    Foot = foot,
                    SpreaderOuter = spreaderOuter,
                    Factor = f
                });
                // A tier's tip is the start of the next.
                tm = tip;
            }
            L.CapShroud = new Line(tm, L.Division[n + 1]);
            return L;
        }

        public static double Envelope(double x)
        {
            x = RigCurves.Clamp01(x);
            double lo = 0.0, hi = 1.0;
            for (int i = 0; i < 60; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (Bez(EnvX, mid) < x) lo = mid; else hi = mid;
            }
            double v = Bez(EnvY, 0.5 * (lo + hi));
            return EnvY0 + (EnvY1 - EnvY0) * v;
        }

        private static double Bez(double[] c, double t)
        {
            double u = 1.0 - t;
            return u * u * u * c[0] + 3.0 * u * u * t * c[1]
                 + 3.0 * u * t * t * c[2] + t * t * t * c[3];
        }
    }
}
