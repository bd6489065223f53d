// Stand-in for Grasshopper's ModelObject: a document object (its document, attributes, id and name, geometry) as goo,
// its layer (ModelLayer, found in the document's layer table) and Param_ModelObject, the parameter that carries it.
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
        public ModelLayer Layer => Document == null ? null : new ModelLayer(Document, Attributes.LayerIndex);
        public override string TypeName => "Model Object";
        public override string ToString() => $"{Attributes.Name} ({m_value?.GetType().Name})";
    }
}

namespace Grasshopper.Rhinoceros.Model
{
    /// <summary>The layer of a model object: its name and path, castable to the document's Layer.</summary>
    public class ModelLayer
    {
        readonly RhinoDoc _doc; readonly int _index;
        internal ModelLayer(RhinoDoc doc, int index) { _doc = doc; _index = index; }
        Layer Found => _doc.Layers.FindIndex(_index);
        public string Name => Found?.Name;
        public string Path => Found?.Name;

        public bool CastTo<T>(out T target)
        {
            target = default(T);
            if (!(Found is T t)) return false;
            target = t;
            return true;
        }
    }
}

namespace Grasshopper.Rhinoceros.Model.Params
{
    public class Param_ModelObject : Grasshopper.Kernel.GH_Param<ModelObject>
    {
        public Param_ModelObject() : base("Model Object", "MO", "Rhino model objects", "Params", "Rhino", Grasshopper.Kernel.GH_ParamAccess.item) { }
        public override Guid ComponentGuid => new Guid("A2EA3CF5-C7E1-4C35-A4A3-D0E4D4AF77E2");
        public override string TypeName => "Model Object";

        /// <summary>A model object as it is; plain geometry (or goo holding it) as an unnamed object of the active document.</summary>
        protected override ModelObject Convert(object value)
        {
            if (value is ModelObject mo) return mo;
            var g = (value is Grasshopper.Kernel.Types.IGH_Goo goo ? goo.ScriptVariable() : value) as GeometryBase;
            return g == null ? null : new ModelObject(RhinoDoc.ActiveDoc, null, g);
        }
    }
}
