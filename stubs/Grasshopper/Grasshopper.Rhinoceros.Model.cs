// Stand-in for Grasshopper's ModelObject: a document object (its document, attributes, id and name, layer, geometry) as goo.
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

        /// <summary>The object's layer in its document (null when the document has no layer at that index).</summary>
        public ModelLayer Layer => Document?.Layers.FindIndex(Attributes.LayerIndex) is Layer l ? new ModelLayer(l) : null;
        public override string TypeName => "Model Object";
        public override string ToString() => $"{Attributes.Name} ({m_value?.GetType().Name})";
    }

    /// <summary>A reference to a document layer: its name and full path, and a cast to the layer itself.</summary>
    public class ModelLayer
    {
        readonly Layer _layer;
        internal ModelLayer(Layer layer) { _layer = layer; }
        public string Name => _layer.Name;
        public string Path => _layer.FullPath;
        public bool CastTo<T>(out T target)
        {
            if (_layer is T t) { target = t; return true; }
            target = default(T); return false;
        }
    }
}
