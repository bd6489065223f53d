/*
 * Measures deadrise on a bottom section cut at the X of the point a quarter along the chine, and
 * across the transom curve's endpoints; each angle is stored with a label point and text.
 */
using System;
using Rhino.Geometry;

namespace RalvoNix.Powering.Steps {

    public static class Deadrise {

        public static DeadriseResult Measure(HullDatums d, double tol) {

            var r = new DeadriseResult();

            d.Chine.LengthParameter(d.Chine.GetLength() * 0.25, out var t);

            var pt = d.Chine.PointAt(t);

            var sec = StepGeometry.Section(d.Bottom, new Plane(new Point3d(pt.X, 0, 0), Vector3d.XAxis), tol);

            if (sec != null) {

                var p = sec.PointAtStart;
                var q = sec.PointAtEnd;

                // The lower-Y end is taken as keel, so the angle is measured from +Y.
                if (p.Y > q.Y) { var tmp = p; p = q; q = tmp; }

                r.At25 = Angle(p, q);
                r.Label25 = (p + q) * 0.5;
            }

            var tr0 = d.Transom.PointAtStart;
            var tr1 = d.Transom.PointAtEnd;

            if (tr0.Y > tr1.Y) { var tmp = tr0; tr0 = tr1; tr1 = tmp; }

            r.AtTransom = Angle(tr0, tr1);
            r.LabelTransom = d.Transom.PointAtNormalizedLength(0.5);

            r.Text25 = $"Deadrise @ 25% aft: {r.At25}º";
            r.TextTransom = $"Deadrise @ transom: {r.AtTransom}º";

            return r;
        }

        /// <summary>
        /// Unsigned angle between keel-to-chine and +Y in degrees, rounded half away from zero;
        /// e.g. 12.5 gives 13.
        /// </summary>
        static int Angle(Point3d keel, Point3d chine) =>
            (int)Math.Round(Vector3d.VectorAngle(chine - keel, Vector3d.YAxis) * 180.0 / Math.PI, MidpointRounding.AwayFromZero);
    }
}
