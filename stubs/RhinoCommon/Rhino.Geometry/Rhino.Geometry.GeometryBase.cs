// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: GeometryBase, the root of every document geometry
// (Brep, Curve, Mesh, Point, TextDot), with copy, bounding box and in-place transform; plus the Point and TextDot objects.
namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        /// <summary>A deep copy of this geometry.</summary>
        public virtual GeometryBase Duplicate() => (GeometryBase)MemberwiseClone();
        /// <summary>Box around the geometry (always computed from the actual points here).</summary>
        public abstract BoundingBox GetBoundingBox(bool accurate);
        /// <summary>Moves the geometry in place; true on success.</summary>
        public abstract bool Transform(Transform xform);
        public bool Translate(Vector3d translationVector) => Transform(Rhino.Geometry.Transform.Translation(translationVector));
        public virtual bool IsValid => true;
    }

    /// <summary>A point object.</summary>
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override bool Transform(Transform xform) { var p = Location; p.Transform(xform); Location = p; return true; }
        public override bool IsValid => Location.IsValid;
        public override string ToString() => Location.ToString();
    }

    /// <summary>A text label pinned at a point.</summary>
    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public int FontHeight { get; set; } = 14;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);
        public override bool Transform(Transform xform) { var p = Point; p.Transform(xform); Point = p; return true; }
        public override string ToString() => Text;
    }
}
