// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: GeometryBase, the root of every document geometry
// (Brep, Curve, Mesh, Point, TextDot), with copy, bounding box and in-place transform; plus the Point and TextDot objects
// and TextEntity (text on a plane with a dimension style; its box is the plane's origin).
using System;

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
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);
        public override bool Transform(Transform xform) { var p = Point; p.Transform(xform); Point = p; return true; }
        public override string ToString() => Text;
    }

    /// <summary>Annotation text on a plane, sized by its dimension style.</summary>
    public class TextEntity : GeometryBase
    {
        public string PlainText { get; set; }
        public Plane Plane { get; set; }
        public Guid DimensionStyleId { get; set; }
        public double TextHeight { get; set; }

        public static TextEntity Create(string text, Plane plane, Rhino.DocObjects.DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians) =>
            new TextEntity { PlainText = text, Plane = plane, DimensionStyleId = style.Id, TextHeight = style.TextHeight * style.DimensionScale };

        public void ClearPropertyOverrides() { }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Plane.Origin, Plane.Origin);
        public override bool Transform(Transform xform) { var p = Plane; var o = p.Origin; o.Transform(xform); p.Origin = o; Plane = p; return true; }
        public override string ToString() => PlainText;
    }
}
