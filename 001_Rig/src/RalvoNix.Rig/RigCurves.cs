/*
 * Derives the main rig lines from a set of named points and collects them in RigCurveSet. The mast
 * is a quadratic curve through the masthead, the gooseneck and a bury point below the collar, and
 * the forestay, boom and backstay are straight lines. Build returns null when the mast curve
 * cannot be made. TryBoomAxis separately finds where a mast curve crosses the gooseneck height and
 * returns a unit-length axis along the mast there.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.Rig
{
    public sealed class RigCurveSet
    {
        public Curve Mast { get; set; }
        public Line Forestay { get; set; }
        public Line Boom { get; set; }
        public Line Backstay { get; set; }
        public Point3d BuryPoint { get; set; }
        public Point3d ForestayHead { get; set; }
        public Point3d BackstayHead { get; set; }
    }

    public static class RigCurves
    {
        public const double MastXDivisor = 43.0;

        public static RigCurveSet Build(
          RigPoints p, RigConfig c, IList<string> messages)
        {
            Point3d head = p.MastHead;
            Point3d collar = p.MastCollar;
            Point3d bury = new Point3d(collar.X, collar.Y,
              collar.Z - c.MastBuryMm);

            // This curve runs from the head down to the bury point and is used as-is for forestay
            // placement. The returned mast is a copy.
            NurbsCurve curve = NurbsCurve.Create(
              false, 2, new[] { head, p.Gooseneck, bury });
            if (curve == null || !curve.IsValid)
            {
                if (messages != null)
                    messages.Add("Could not build the mast curve from " +
                      "Mast head, Gooseneck and the bury point.");
                return null;
            }
            curve.Domain = new Interval(0.0, 1.0);
            Curve mast = curve.DuplicateCurve();
            // The copy is turned to run bottom to top when the head is above the collar, and its
            // domain is reset to 0-1 after the reversal.
            if (head.Z > collar.Z) mast.Reverse();
            mast.Domain = new Interval(0.0, 1.0);

            double height = head.DistanceTo(collar);
            double taper = curve.GetLength() / MastXDivisor;
            Point3d forestayHead = head;
            if (height > 1e-6)
            {
                // The distance divided by the head-to-collar height becomes a clamped parameter on
                // the 0-1 domain, so 600 over a 12000 height samples t = 0.05. The tangent there
                // points away from the head, so the forestay head moves down by
                // ForestayToMastheadMm.
                double t = Clamp01(c.ForestayToMastheadMm / height);
                Vector3d tangent = curve.TangentAt(t);
                if (tangent.Unitize())
                    forestayHead = head + tangent *
                      c.ForestayToMastheadMm;
            }
            // The point is then shifted in -X by the curve length over MastXDivisor: a 12900 mm
            // curve moves it 300 mm.
            forestayHead = forestayHead -
              new Vector3d(taper, 0.0, 0.0);

            // The backstay head sits CraneLengthMm in +X from the masthead, with no shift by curve
            // length.
            Point3d backstayHead = head +
              new Vector3d(c.CraneLengthMm, 0.0, 0.0);
            return new RigCurveSet
            {
                Mast = mast,
                BuryPoint = bury,
                ForestayHead = forestayHead,
                BackstayHead = backstayHead,
                Forestay = new Line(forestayHead, p.ForeTack),
                Boom = new Line(p.Gooseneck, p.MainClew),
                Backstay = new Line(backstayHead, p.BackstayChainplate)
            };
        }

        internal static double Clamp01(double t)
        {
            if (t < 0.0) return 0.0;
            if (t > 1.0) return 1.0;
            return t;
        }

        public static bool TryBoomAxis(
          Curve mast, double gooseneckZ, double mastXMm,
          double tol, out Line axis)
        {
            axis = Line.Unset;
            if (mast == null || !mast.IsValid) return false;

            Plane plane = new Plane(
              new Point3d(0.0, 0.0, gooseneckZ), Vector3d.ZAxis);
            CurveIntersections hits = Intersection.CurvePlane(
              mast, plane, tol);
            if (hits == null || hits.Count == 0) return false;

            // Only the first hit is used, and the tangent is flipped to point up so the axis
            // direction does not depend on which way the mast curve runs.
            Point3d point = hits[0].PointA;
            double t = hits[0].ParameterA;
            Vector3d tangent = mast.TangentAt(t);
            if (!tangent.Unitize()) return false;
            if (tangent * Vector3d.ZAxis < 0.0) tangent = -tangent;

            // The axis starts a third of mastXMm in +X from the crossing point and runs one unit
            // along the tangent.
            Point3d start = point + new Vector3d(mastXMm / 3.0, 0.0, 0.0);
            axis = new Line(start, start + tangent);
            return true;
        }
    }
}
