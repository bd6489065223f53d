// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: Surface, NurbsSurface and Extrusion, each carried as
// the Brep stand-in's face mesh. A ruled surface and a curve's extrusion are the loft (Brep.CreateFromLoft) between
// the curve(s); Extrusion.Create runs along the planar curve's normal and caps with CapPlanarHoles.
using System.Linq;

namespace Rhino.Geometry
{
    public class Surface : GeometryBase
    {
        internal Brep Shape;

        public Brep ToBrep() => Shape?.DuplicateBrep();
        public override BoundingBox GetBoundingBox(bool accurate) => Shape.GetBoundingBox(accurate);
        public override bool Transform(Transform xform) => Shape.Transform(xform);
        public override bool IsValid => Shape != null && Shape.IsValid;

        internal static Brep Ruled(Curve a, Curve b) =>
            a == null || b == null ? null : Brep.CreateFromLoft(new[] { a, b }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false).FirstOrDefault();

        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            var top = profile.DuplicateCurve(); top.Translate(direction);
            var shape = Ruled(profile, top);
            return shape == null ? null : new Surface { Shape = shape };
        }
    }

    public class NurbsSurface : Surface
    {
        public static NurbsSurface CreateRuledSurface(Curve curveA, Curve curveB)
        {
            var shape = Ruled(curveA, curveB);
            return shape == null ? null : new NurbsSurface { Shape = shape };
        }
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
    }
}
