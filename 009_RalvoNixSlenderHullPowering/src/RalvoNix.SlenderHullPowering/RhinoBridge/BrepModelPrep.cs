/*
 * Copies a hull Brep into metres and moves its design waterline onto the world XY plane at Z=0.
 * Prepare takes its scale from the active document's units, or guesses it from the hull's size
 * when no document is open. It then either maps a given float plane onto WorldXY or shifts the
 * hull down by the waterline height. Notes record each change made.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using RalvoNix.HullFairing;

namespace RalvoNix.SlenderHullPowering.RhinoBridge
{
    internal static class BrepModelPrep
    {
        public static Brep Prepare(
            Brep source,
            Plane folPlaneModel,
            bool hasFolPlane,
            double waterlineZModel,
            out Plane waterPlaneM,
            out List<string> notes)
        {
            // The out values are set before the null check, so callers get defined outputs even
            // when null is returned.
            notes = new List<string>();
            waterPlaneM = Plane.WorldXY;
            if (source == null)
                return null;

            BoundingBox bb = source.GetBoundingBox(true);
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Without a document, a bounding-box diagonal over 50 is taken as millimetres: a
            // diagonal of 120 gives a scale of 0.001.
            double modelScale = doc != null
                ? RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters)
                : (bb.Diagonal.Length > 50.0 ? 0.001 : 1.0);

            // Transforms act on this duplicate, so the caller's Brep keeps its original units and
            // position.
            var brep = source.DuplicateBrep();
            if (Math.Abs(modelScale - 1.0) > 1e-12)
            {
                brep.Transform(Transform.Scale(Point3d.Origin, modelScale));
                notes.Add("Converted model units to metres; scaled geometry for powering.");
            }

            if (hasFolPlane && folPlaneModel.IsValid)
            {
                // The plane must be scaled like the geometry; otherwise its origin would stay in
                // model units while the hull is in metres.
                Plane folScaled = ScalePlane(folPlaneModel, modelScale);
                Transform xf = Transform.PlaneToPlane(folScaled, Plane.WorldXY);
                brep.Transform(xf);
                waterPlaneM = Plane.WorldXY;
                notes.Add("Leveled FloatPlane to horizontal DWL at Z=0.");
                // #region debug log
                HullDebugLog.Write(
                    "H1",
                    "BrepModelPrep.Prepare",
                    "fol_plane leveled",
                    $"{{\"modelScale\":{modelScale},\"folOriginZ\":{folScaled.OriginZ},\"folNormalZ\":{folScaled.Normal.Z}}}");
                // #endregion
            }
            else
            {
                waterPlaneM = Plane.WorldXY;
                // The waterline height is converted before shifting: 2500 mm × 0.001 moves the
                // hull down by 2.5 m.
                brep.Transform(Transform.Translation(0, 0, -waterlineZModel * modelScale)); // DWL to Z=0, as with FloatPlane
                BoundingBox afterB = brep.GetBoundingBox(true);
                // #region debug log
                HullDebugLog.Write(
                    "H1",
                    "BrepModelPrep.Prepare",
                    "waterlineZ fallback",
                    $"{{\"modelScale\":{modelScale},\"waterlineZModel\":{waterlineZModel},\"waterlineZm\":{waterPlaneM.OriginZ},\"minZ\":{afterB.Min.Z},\"maxZ\":{afterB.Max.Z}}}");
                // #endregion
            }

            return brep;
        }

        private static Plane ScalePlane(Plane plane, double scale)
        {
            if (Math.Abs(scale - 1.0) < 1e-12)
                return plane;
            // Only the origin is scaled, because uniform scaling about the world origin leaves
            // axis directions unchanged.
            return new Plane(
                new Point3d(plane.Origin.X * scale, plane.Origin.Y * scale, plane.Origin.Z * scale),
                plane.XAxis,
                plane.YAxis);
        }
    }
}
