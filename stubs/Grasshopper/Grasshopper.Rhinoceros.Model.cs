// Stand-in for Grasshopper's ModelObject: a document object (its document, attributes, id and name, geometry) as goo.
using System;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Rhinoceros.Model
{
    public class ModelObject : GH_Goo<GeometryBase>
    {
        public ModelObject(RhinoDoc document, ObjectAttributes attributes, GeometryBase geometry) : base(geometry)
        {
            Document = document;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public RhinoDoc Document { get; }
        public ObjectAttributes Attributes { get; }
        public Guid Id => Attributes.ObjectId;
        public string Name => Attributes.Name;
        public GeometryBase Geometry => m_value;
        public override string TypeName => "Model Object";
        public override string ToString() => $"{Attributes.Name} ({m_value?.GetType().Name})";
    }
}
