using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Structure
{
    /// <summary>
    /// The outcome of cutting openings out of a plate: the remaining plating, the removed
    /// pieces, the loops that cut and one flange per cut loop.
    /// </summary>
    public sealed class OpeningCutResult
    {
        public Brep Plating { get; set; }
        public List<Brep> Removed { get; } = new List<Brep>();
        public List<Curve> Loops { get; } = new List<Curve>();
        public List<Brep> Flanges { get; } = new List<Brep>();

        public OpeningCutResult()
        {
        }
    }

    public static class PanelOpeningCutter
    {
        /// <summary>
        /// Share of the plate an opening may remove before it is reported as suspicious.
        /// </summary>
        private const double SuspiciousCutoutFraction = 0.5;

        /// <summary>
        /// Prepares the vessel used to decide the inboard direction of flanges.
        /// </summary>
        public static Brep PrepareAudit(Brep vessel, IList<string> messages)
        {
            return StructureDirection.PrepareAuditVessel(vessel, messages);
        }

        /// <summary>
        /// The mirror plane for a pair of surfaces, derived from their centroids: the plane through
        /// the midpoint between the two centroids, with the centroid-to-centroid vector as its normal.
        /// </summary>
        public static bool TryMirrorPlane(Brep a, Brep b, out Plane plane)
        {
            plane = Plane.Unset;
            if (a == null || b == null) return false;

            AreaMassProperties pa = AreaMassProperties.Compute(a);
            AreaMassProperties pb = AreaMassProperties.Compute(b);
            if (pa == null || pb == null) return false;

            Point3d ca = pa.Centroid;
            Point3d cb = pb.Centroid;

            Vector3d normal = cb - ca;
            if (!normal.Unitize()) return false;   // coincident centroids - no plane

            plane = new Plane(ca + (cb - ca) * 0.5, normal);
            return plane.IsValid;
        }

        /// <summary>
        /// Which surface an opening belongs on: the one its midpoint is nearer to.
        /// Returns 0 for surface a, 1 for surface b.
        /// </summary>
        public static int NearerSurface(Brep a, Brep b, Curve loop)
        {
            if (loop == null) return 0;

            var mid = loop.PointAtNormalizedLength(0.5);

            double dA = DistanceToBrep(a, mid);
            double dB = DistanceToBrep(b, mid);

            if (double.IsNaN(dA)) return 1;
            if (double.IsNaN(dB)) return 0;
            return dA <= dB ? 0 : 1;
        }

        private static double DistanceToBrep(Brep brep, Point3d p)
        {
            if (brep == null) return double.NaN;
            var c = brep.ClosestPoint(p);
            if (!c.IsValid) return double.NaN;
            return c.DistanceTo(p);
        }

        /// <summary>
        /// Hand each loop to the surface it is nearer to and, when the pair gives a mirror
        /// plane, give the other surface a mirrored copy of it. A mirrored copy that does not
        /// lie on the other surface is pulled back onto it.
        /// </summary>
        public static void ResolvePairLoops(
            Brep a, Brep b,
            string nameA, string nameB,
            IList<Curve> rawCurves,
            double tolerance,
            out List<Curve> loopsA,
            out List<Curve> loopsB,
            IList<string> messages)
        {
            loopsA = new List<Curve>();
            loopsB = new List<Curve>();
            if (rawCurves == null || rawCurves.Count == 0) return;

            double tol = Math.Max(tolerance, 0.01);

            Plane mirror;
            bool hasMirror = TryMirrorPlane(a, b, out mirror);
            if (!hasMirror)
                Warn(messages, "The two surfaces gave no mirror plane (coincident centroids); each opening cuts only the nearer surface.");

            for (int i = 0; i < rawCurves.Count; i++)
            {
                Curve raw = rawCurves[i];
                if (raw == null || !raw.IsValid) continue;

                // The loop's own plane gives the projection direction.
                Plane own;
                if (!raw.TryGetPlane(out own, tol))
                {
                    Warn(messages, "Opening " + i + " is not planar, so it has no projection direction; skipped.");
                    continue;
                }

                int near = NearerSurface(a, b, raw);
                Brep  faceBrep  = near == 0 ? a : b;
                Brep  otherBrep = near == 0 ? b : a;
                string otherName = near == 0 ? nameB : nameA;
                var  faceLoops  = near == 0 ? loopsA : loopsB;
                var  otherLoops = near == 0 ? loopsB : loopsA;

                var loop = ShellSurfaceBuilder.ProjectNearestLoop(faceBrep, raw, own, tol);
                if (loop == null)
                {
                    Warn(messages, "Opening " + i + " did not project onto either surface as a closed loop; skipped.");
                    continue;
                }

                faceLoops.Add(loop);

                if (!hasMirror) continue;

                var other = loop.DuplicateCurve();
                if (other == null || !other.Transform(Transform.Mirror(mirror)))
                {
                    Warn(messages, "Opening " + i + " could not be mirrored onto " + otherName + ".");
                    continue;
                }

                // Mirroring can leave the copy off a curved surface; a copy that already
                // lies on it is kept as it is.
                if (!LiesOnBrep(otherBrep, other, tol))
                {
                    var pulled = PullToBrep(otherBrep, other, tol);
                    if (pulled == null)
                    {
                        Warn(messages, "Opening " + i + " mirrored off " + otherName + " and would not pull back onto it; that side is not cut.");
                        continue;
                    }
                    other = pulled;
                }

                otherLoops.Add(other);
            }
        }

        /// <summary>
        /// True when every sample of a loop is within ten tolerances of the brep.
        /// </summary>
        private static bool LiesOnBrep(Brep brep, Curve loop, double tolerance)
        {
            if (brep == null || loop == null) return false;

            const int samples = 12;
            for (int i = 0; i <= samples; i++)
            {
                Point3d p = loop.PointAtNormalizedLength(i / (double)samples);
                var c = brep.ClosestPoint(p);
                if (!c.IsValid || c.DistanceTo(p) > tolerance * 10.0) return false;
            }
            return true;
        }

        /// <summary>
        /// Pull a loop onto the brep's first face and return the first closed curve the
        /// pulled pieces join into.
        /// </summary>
        private static Curve PullToBrep(Brep brep, Curve loop, double tolerance)
        {
            if (brep == null || loop == null) return null;

            var pulled = Curve.PullToBrepFace(loop, brep.Faces[0], tolerance);
            if (pulled == null || pulled.Length == 0) return null;

            var joined = Curve.JoinCurves(pulled, tolerance * 2.0);
            if (joined == null || joined.Length == 0) return null;

            for (int i = 0; i < joined.Length; i++)
                if (joined[i] != null && joined[i].IsClosed) return joined[i];
            return null;
        }

        /// <summary>
        /// Project every raw curve onto the single surface it is about to be cut out of.
        /// </summary>
        public static List<Curve> ResolveSingleLoops(
            Brep plating,
            IList<Curve> rawCurves,
            double tolerance,
            IList<string> messages)
        {
            var loops = new List<Curve>();
            if (plating == null || rawCurves == null) return loops;

            double tol = Math.Max(tolerance, 0.01);
            for (int i = 0; i < rawCurves.Count; i++)
            {
                Curve raw = rawCurves[i];
                if (raw == null || !raw.IsValid) continue;

                Plane own;
                if (!raw.TryGetPlane(out own, tol))
                {
                    Warn(messages, "Opening " + i + " is not planar, so it has no projection direction; skipped.");
                    continue;
                }

                var loop = ShellSurfaceBuilder.ProjectNearestLoop(plating, raw, own, tol);
                if (loop == null)
                {
                    Warn(messages, "Opening " + i + " did not project onto the surface as a closed loop; skipped.");
                    continue;
                }

                loops.Add(loop);
            }
            return loops;
        }

        /// <summary>
        /// Remove each loop in turn, accumulating the surviving pieces. A loop that does not
        /// cut the surface is reported and skipped rather than failing the whole panel.
        /// </summary>
        public static OpeningCutResult Cut(
            Brep plating,
            IList<Curve> loops,
            double flangeMm,
            Brep auditVessel,
            bool flip,
            double tolerance,
            IList<string> messages)
        {
            var result = new OpeningCutResult();
            result.Plating = plating;

            if (plating == null || loops == null || loops.Count == 0) return result;

            double tol = Math.Max(tolerance, 0.01);
            var current = plating;

            for (int i = 0; i < loops.Count; i++)
            {
                Curve loop = loops[i];
                if (loop == null || !loop.IsValid) continue;

                Brep piece;
                List<Brep> removed;
                if (!ShellSurfaceBuilder.SplitOut(current, loop, tol, out piece, out removed))
                {
                    Warn(messages, "Opening " + i + " did not cut the surface (Brep.Split returned nothing); skipped.");
                    continue;
                }

                double removedArea = 0.0;
                for (int r = 0; r < removed.Count; r++)
                    removedArea += ShellSurfaceBuilder.AreaOf(removed[r]);

                double pieceArea = ShellSurfaceBuilder.AreaOf(piece);
                if (pieceArea + removedArea > 0.0 &&
                    removedArea / (pieceArea + removedArea) > SuspiciousCutoutFraction)
                {
                    Warn(messages, "Opening " + i + " removed more than half the plate - check the curve is on the side of the hull you meant.");
                }

                // Only a single face is carried on to the next cut.
                if (piece.Faces.Count != 1)
                {
                    Warn(messages, "Opening " + i + " left " + piece.Faces.Count + " faces; only the first is kept.");
                    var single = piece.Faces[0].DuplicateFace(false);
                    if (single != null && single.IsValid) piece = single;
                }

                current = piece;
                result.Loops.Add(loop);
                for (int r = 0; r < removed.Count; r++)
                    result.Removed.Add(removed[r]);

                if (flangeMm > 0.0)
                {
                    var flange = BuildFlange(
                        plating, loop, flangeMm, auditVessel, flip, tol, messages);
                    if (flange == null)
                        Warn(messages, "Opening " + i + " flange could not be swept from the projected loop.");
                    result.Flanges.Add(flange);
                }
            }

            result.Plating = current;
            return result;
        }

        /// <summary>
        /// Extrudes the loop FlangeMm along the inboard direction found at its midpoint on the
        /// nearest face of the plating.
        /// </summary>
        public static Brep BuildFlange(
            Brep plating,
            Curve loop,
            double flangeMm,
            Brep auditVessel,
            bool flip,
            double tolerance,
            IList<string> messages)
        {
            if (plating == null || plating.Faces.Count == 0 ||
                loop == null || !loop.IsValid || flangeMm <= 0.0)
                return null;

            var mid = loop.PointAtNormalizedLength(0.5);
            var face = NearestFace(plating, mid);

            var inboard = StructureDirection.Inboard(
                face, mid, auditVessel, flip, tolerance, messages);
            if (!inboard.IsValid) return null;

            var srf = Surface.CreateExtrusion(loop, inboard * flangeMm);
            if (srf == null) return null;

            var brep = srf.ToBrep();
            if (brep == null || !brep.IsValid) return null;
            return brep;
        }

        private static BrepFace NearestFace(Brep brep, Point3d p)
        {
            if (brep == null || brep.Faces.Count == 0) return null;
            if (brep.Faces.Count == 1) return brep.Faces[0];

            BrepFace best = brep.Faces[0];
            double bestDist = double.MaxValue;
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                double u, v;
                if (!brep.Faces[i].ClosestPoint(p, out u, out v)) continue;
                double d = brep.Faces[i].PointAt(u, v).DistanceTo(p);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = brep.Faces[i];
                }
            }
            return best;
        }

        private static void Warn(IList<string> messages, string text)
        {
            if (messages != null && !string.IsNullOrEmpty(text))
                messages.Add(text);
        }
    }
}
