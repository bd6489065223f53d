// Stand-in for RhinoCommon (Rhino 8), namespace Rhino.Geometry: GeometryBase, the root of every document geometry
// (Brep, Curve, Mesh, Point, TextDot), with copy, bounding box, in-place transform and a user dictionary; plus the
// Point, TextDot, PointCloud and TextEntity objects (a text's box is its plane's origin: no glyphs are laid out), and
// the same calls under the parameter names some callers use besides RhinoCommon's own.
// Each geometry tells its document object type; SubD and ComponentIndex are named only.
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
        public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));
        public virtual bool IsValid => true;
        Rhino.Collections.ArchivableDictionary _user;
        /// <summary>User data kept with the geometry (copied by Duplicate as the same dictionary).</summary>
        public Rhino.Collections.ArchivableDictionary UserDictionary => _user ?? (_user = new Rhino.Collections.ArchivableDictionary());
        /// <summary>The document object type this geometry makes.</summary>
        public Rhino.DocObjects.ObjectType ObjectType =>
            this is Point ? Rhino.DocObjects.ObjectType.Point : this is Curve ? Rhino.DocObjects.ObjectType.Curve
            : this is Extrusion ? Rhino.DocObjects.ObjectType.Extrusion : this is Surface ? Rhino.DocObjects.ObjectType.Surface
            : this is Brep ? Rhino.DocObjects.ObjectType.Brep : this is Mesh ? Rhino.DocObjects.ObjectType.Mesh
            : this is SubD ? Rhino.DocObjects.ObjectType.SubD : Rhino.DocObjects.ObjectType.None;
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

namespace Rhino.Geometry
{
    /// <summary>A set of points.</summary>
    public class PointCloud : GeometryBase
    {
        /// <summary>
        /// Duplicate shares this list and its Point objects, so transforming a copy also moves the
        /// original, whereas RhinoCommon's Duplicate gives an independent cloud.
        /// </summary>
        readonly System.Collections.Generic.List<Point> _pts;
        public PointCloud(System.Collections.Generic.IEnumerable<Point3d> points) { _pts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(points, p => new Point(p))); }
        public int Count => _pts.Count;
        public Point this[int index] => _pts[index];
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(System.Linq.Enumerable.Select(_pts, p => p.Location));
        public override bool Transform(Transform xform) { foreach (var p in _pts) p.Transform(xform); return true; }
    }

    /// <summary>A line of text on a plane; its box is its plane's origin (the stand-in does not lay out glyphs).</summary>
    public class TextEntity : GeometryBase
    {
        public string PlainText { get; set; }
        public Plane Plane { get; set; }
        public Guid DimensionStyleId { get; set; }
        public double TextHeight { get; set; } = 1.0;
        public double DimensionScale { get; set; } = 1.0;
        public Rhino.DocObjects.Font Font { get; set; }
        public Rhino.DocObjects.TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public Rhino.DocObjects.TextVerticalAlignment TextVerticalAlignment { get; set; }

        public static TextEntity Create(string text, Plane plane, Rhino.DocObjects.DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
        {
            if (text == null || !plane.IsValid) return null;
            if (rotationRadians != 0) { var p = plane; p.Transform(Rhino.Geometry.Transform.Rotation(rotationRadians, plane.ZAxis, plane.Origin)); plane = p; }
            return new TextEntity { PlainText = text, Plane = plane, TextHeight = style?.TextHeight ?? 1.0, Font = style?.Font, DimensionStyleId = style?.Id ?? Guid.Empty };
        }

        /// <summary>
        /// Does nothing here, so set values stay, whereas RhinoCommon clears the overrides so the
        /// text follows its dimension style.
        /// </summary>
        public void ClearPropertyOverrides() { }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Plane.Origin, Plane.Origin);
        public override bool Transform(Transform xform) { var p = Plane; bool ok = p.Transform(xform); Plane = p; return ok; }
        public override string ToString() => PlainText;
    }

    /// <summary>A subdivision object (named only: nothing here makes one).</summary>
    public class SubD : GeometryBase
    {
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
        /// <summary>
        /// Leaves the object where it is yet reports success, whereas RhinoCommon moves a SubD.
        /// </summary>
        public override bool Transform(Transform xform) => true;
    }

    /// <summary>Which part of an object a pick hit (nothing picks parts here).</summary>
    public struct ComponentIndex { }
}
