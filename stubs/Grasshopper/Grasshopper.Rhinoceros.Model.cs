// Stand-in for Grasshopper's ModelObject: a document object (its document, attributes, id and name, layer, geometry) as
// goo, the layer it refers to, and the parameter that carries model objects; Cast finds an object of the active
// document by id.
using System;
using System.Linq;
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

        public ModelObject() : this(null, null, null) { }

        /// <summary>The active document's object with this id as a model object; null when there is none.</summary>
        public static ModelObject Cast(Guid id)
        {
            var obj = RhinoDoc.ActiveDoc?.Objects.FindId(id);
            return obj == null ? null : new ModelObject(obj.Document, obj.Attributes, obj.Geometry);
        }

        public RhinoDoc Document { get; }
        public ObjectAttributes Attributes { get; }
        public Guid Id => Attributes.ObjectId;
        public string Name => Attributes.Name;
        public GeometryBase Geometry => m_value;

        public override string TypeName => "Model Object";
        public override string ToString() => $"{Attributes.Name} ({m_value?.GetType().Name})";
        /// <summary>The layer the object sits on; null without a document.</summary>
        public ModelLayer Layer => Document == null || Attributes.LayerIndex < 0 || Attributes.LayerIndex >= Document.Layers.Count ? null : new ModelLayer(Document, Attributes.LayerIndex);
    }
}

namespace Grasshopper.Rhinoceros.Model
{
    /// <summary>A document layer as a model object refers to it.</summary>
    public class ModelLayer
    {
        readonly RhinoDoc _doc; readonly int _index;
        internal ModelLayer(RhinoDoc doc, int index) { _doc = doc; _index = index; }
        public string Name => _doc.Layers[_index].Name;
        public string Path => FullPath(_doc.Layers[_index]);
        string FullPath(Layer l) { var p = _doc.Layers.FirstOrDefault(x => x.Id == l.ParentLayerId); return p == null ? l.Name : FullPath(p) + "::" + l.Name; }

        public bool CastTo<T>(out T target)
        {
            target = default(T);
            if (!(_doc.Layers[_index] is T layer)) return false;
            target = layer; return true;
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
