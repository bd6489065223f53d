/*
 * Converts Grasshopper goo values into Rhino model objects and geometry, and builds new model
 * objects for component outputs. AsModelObject is the shared first step for the name, layer, Brep
 * and curve readers. When it fails or its casts give nothing valid, they fall back to casting the
 * goo itself and then to its script variable. Layer lookups and Create read RhinoDoc.ActiveDoc, so
 * they return -1 or null when no document is open.
 */
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RalvoNix.Common.Gh
{
    public static class ModelObjectIo
    {
        /// <summary>
        /// Tries three routes in order: a goo that already is a ModelObject, then a CastTo
        /// conversion, then the raw script value; a null goo or no match yields null.
        /// </summary>
        public static ModelObject AsModelObject(IGH_Goo goo)
        {
            if (goo == null) return null;
            if (goo is ModelObject direct) return direct;
            goo.CastTo(out ModelObject castObj);
            if (castObj != null) return castObj;
            return goo.ScriptVariable() as ModelObject;
        }

        public static string NameOf(IGH_Goo goo)
        {
            var obj = AsModelObject(goo);
            // Blank or whitespace-only names yield null, the same result as a goo that is not a
            // model object.
            if (obj != null && !string.IsNullOrWhiteSpace(obj.Name)) return obj.Name;
            return null;
        }

        public static int LayerIndexOf(IGH_Goo goo)
        {
            var obj = AsModelObject(goo);
            if (obj?.Layer == null) return -1;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return -1;
            // A direct cast to a document Layer wins; otherwise the layer is found by full path,
            // falling back to the bare name when the path is blank, with -1 when nothing resolves.
            if (obj.Layer.CastTo(out Layer layer) && layer != null) return layer.Index;
            string path = obj.Layer.Path;
            if (string.IsNullOrWhiteSpace(path)) path = obj.Layer.Name;
            if (!string.IsNullOrWhiteSpace(path)) return doc.Layers.FindByFullPath(path, -1);
            return -1;
        }

        public static int LayerByName(string name)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || string.IsNullOrWhiteSpace(name)) return -1;
            // The full-path lookup runs before the plain name search, so an exact nested path
            // takes priority over a same-named layer elsewhere.
            int byPath = doc.Layers.FindByFullPath(name, -1);
            if (byPath >= 0) return byPath;
            var found = doc.Layers.FindName(name);
            return found != null ? found.Index : -1;
        }

        /// <summary>Brep from a model bind.</summary>
        public static Brep BrepOf(IGH_Goo goo)
        {
            if (goo == null) return null;
            var obj = AsModelObject(goo);
            if (obj != null)
            {
                // The face cast is tried before the whole-Brep cast, so an object that converts to
                // a face comes back as a new single-face Brep without render meshes.
                if (obj.CastTo(out BrepFace face) && face != null && face.IsValid)
                    return face.DuplicateFace(false);
                if (obj.CastTo(out Brep b) && b != null && b.IsValid) return b;
                if (obj.CastTo(out Surface s) && s != null && s.IsValid) return s.ToBrep();
            }

            if (goo.CastTo(out Brep b2) && b2 != null && b2.IsValid) return b2;
            if (goo.CastTo(out Surface s2) && s2 != null && s2.IsValid) return s2.ToBrep();

            // The raw script value is the last resort; an Extrusion here is converted without a
            // validity check.
            var v = goo.ScriptVariable();
            if (v is Brep sv && sv.IsValid) return sv;
            if (v is Surface sf && sf.IsValid) return sf.ToBrep();
            if (v is Extrusion e) return e.ToBrep();
            return null;
        }

        /// <summary>Curve from a model bind.</summary>
        public static Curve CurveOf(IGH_Goo goo)
        {
            if (goo == null) return null;
            var obj = AsModelObject(goo);
            if (obj != null && obj.CastTo(out Curve c) && c != null && c.IsValid) return c;
            if (goo.CastTo(out Curve c2) && c2 != null && c2.IsValid) return c2;
            var v = goo.ScriptVariable();
            if (v is Curve cv && cv.IsValid) return cv;
            if (v is LineCurve lc && lc.IsValid) return lc;
            return null;
        }

        /// <summary>New Rhino model object bind for component outputs.</summary>
        public static ModelObject Create(GeometryBase geometry, string name, int layerIndex)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || geometry == null || !geometry.IsValid) return null;

            // Copies the geometry, so the new model object does not hold the caller's instance.
            var dup = geometry.Duplicate();
            if (dup == null || !dup.IsValid) return null;

            // A negative layer index falls back to the document's current layer, and a null name
            // becomes empty.
            var attrs = new ObjectAttributes
            {
                Name = name ?? string.Empty,
                LayerIndex = layerIndex >= 0 ? layerIndex : doc.Layers.CurrentLayerIndex
            };

            return new ModelObject(doc, attrs, dup);
        }
    }
}
