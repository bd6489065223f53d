// Stand-in for Grasshopper's ModelObject: a document object (its document, attributes, id, name, layer, geometry) as goo.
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
        /// <summary>The layer at the attributes' layer index in the document; null when there is none.</summary>
        public ModelLayer Layer => Document?.Layers.FindIndex(Attributes.LayerIndex) is Layer l ? new ModelLayer(l) : null;
        public override string TypeName => "Model Object";
        public override string ToString() => $"{Attributes.Name} ({m_value?.GetType().Name})";
    }

    /// <summary>A document layer as a model object names it (its path is its name; layers are not nested here).</summary>
    public class ModelLayer
    {
        readonly Layer _layer;
        internal ModelLayer(Layer layer) { _layer = layer; }
        public string Name => _layer.Name;
        public string Path => _layer.Name;
        public bool CastTo<T>(out T target) { target = _layer is T t ? t : default(T); return _layer is T; }
    }
}
