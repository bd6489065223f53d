using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Structure
{
    /// <summary>
    /// The inboard direction decision shared by every component in RalvoNix.Structure.
    /// </summary>
    public static class StructureDirection
    {
        /// <summary>
        /// Inboard at <paramref name="at"/>: the reversed face normal (or the normal
        /// itself when <paramref name="flip"/> is set). When a closed vessel is given,
        /// a probe point on each side is tested for containment and the direction is
        /// reversed if only the outboard probe lies inside.
        /// </summary>
        public static Vector3d Inboard(BrepFace face, Point3d at, Brep vessel, bool flip, double stol,
            IList<string> messages)
        {
            Vector3d normal = FaceNormalAt(face, at);
            // Unset when the closest point fails or the normal is degenerate; callers must test
            // IsValid.
            if (!normal.IsValid || !normal.Unitize())
                return Vector3d.Unset;

            // The default inboard direction is opposite the face normal.
            Vector3d n = flip ? normal : -normal;
            if (!n.Unitize())
                return Vector3d.Unset;

            // Without a closed solid, the unaudited direction is returned.
            if (vessel == null || !vessel.IsValid || !vessel.IsSolid)
                return n;

            // The probe distance is ten tolerances and at least 1 unit: stol 0.01 gives 1.0, and
            // stol 0.5 gives 5.0.
            double probe = Math.Max(stol * 10.0, 1.0);
            Point3d inboardProbe = at + n * probe;
            Point3d outboardProbe = at - n * probe;

            bool inInboard = vessel.IsPointInside(inboardProbe, stol, false);
            bool inOutboard = vessel.IsPointInside(outboardProbe, stol, false);

            // Reversed only when the inboard probe is outside and the outboard one is inside. Both
            // inside or both outside keeps n.
            if (!inInboard && inOutboard)
            {
                Warn(messages, "Vessel audit reversed face");
                n = -n;
            }

            return n;
        }

        /// <summary>
        /// The audit hull: null when it is missing, invalid, open or of unknown
        /// orientation; an inward-oriented solid is returned as a flipped copy.
        /// </summary>
        public static Brep PrepareAuditVessel(Brep vessel, IList<string> messages)
        {
            if (vessel == null || !vessel.IsValid)
                return null;

            if (!vessel.IsSolid)
            {
                Warn(messages, "Vessel is not a closed solid; skipping inside/outside audit.");
                return null;
            }

            if (vessel.SolidOrientation == BrepSolidOrientation.Unknown)
            {
                Warn(messages, "Vessel SolidOrientation is Unknown; skipping inside/outside audit.");
                return null;
            }

            if (vessel.SolidOrientation == BrepSolidOrientation.Inward)
            {
                // Flips a duplicate so the caller's Brep is not modified.
                Brep flipped = vessel.DuplicateBrep();
                if (flipped != null)
                {
                    flipped.Flip();
                    return flipped;
                }
            }

            return vessel;
        }

        public static Vector3d FaceNormalAt(BrepFace face, Point3d point)
        {
            double u, v;
            if (face == null || !face.ClosestPoint(point, out u, out v))
                return Vector3d.Unset;
            Vector3d normal = face.NormalAt(u, v);
            // NormalAt gives the underlying surface's normal; a reversed face points the other
            // way.
            return face.OrientationIsReversed ? -normal : normal;
        }

        private static void Warn(IList<string> messages, string text)
        {
            if (messages != null && !string.IsNullOrEmpty(text))
                messages.Add(text);
        }
    }
}
