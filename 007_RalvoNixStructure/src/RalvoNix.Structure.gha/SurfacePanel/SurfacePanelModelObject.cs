/*
 * Turns Grasshopper values into panelling input and wraps result geometry back into Rhino model
 * objects. The unwrap methods first try to resolve a ModelObject: a direct cast, then CastTo, then
 * the script variable. They then take a name from it, or from the goo by reflection, and a layer
 * index from it. Surfaces come from a chain of brep lookups that prefers the model object over the
 * goo, and only the first face is kept. On the way out, the three To…ModelObject wrappers all go
 * through CreateModelObject. Layer lookup and object creation both depend on RhinoDoc.ActiveDoc.
 */
using System;
using System.Reflection;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Carries one unwrapped surface, its base name already shortened by
    /// SurfacePanelNaming.ShortName, and a layer index that is 0 when no layer could be resolved.
    /// </summary>
    public sealed class SurfacePanelInput
    {
        public Surface Surface { get; set; }
        public string BaseName { get; set; }
        public int LayerIndex { get; set; }
    }

    public static class SurfacePanelModelObject
    {
        /// <summary>
        /// Returns false for a null goo or when no face can be extracted. tooManyFaces is a warning
        /// text, not a failure: it can be set on a true result when a multi-face brep was reduced
        /// to its first face.
        /// </summary>
        public static bool TryUnwrap(IGH_Goo goo, out SurfacePanelInput input, out string tooManyFaces)
        {
            input = null;
            tooManyFaces = null;
            if (goo == null) return false;

            ModelObject mo = goo as ModelObject;
            // Each fallback runs only if the previous step produced no ModelObject, so plain
            // geometry goo still ends with mo == null and layer 0.
            if (mo == null) goo.CastTo(out mo);
            if (mo == null) mo = goo.ScriptVariable() as ModelObject;

            string name = TryName(mo) ?? TryName(goo);
            int layer = mo != null ? ResolveLayerIndex(mo) : 0;

            Surface srf;
            // tooManyFaces is passed straight through, so it can also come back set alongside a
            // false result when the first face is invalid.
            if (!TryExtractSurface(goo, mo, out srf, out tooManyFaces))
                return false;

            input = new SurfacePanelInput
            {
                Surface = srf,
                BaseName = SurfacePanelNaming.ShortName(name),
                LayerIndex = layer
            };
            return true;
        }

        /// <summary>
        /// objectName and layerIndex are filled before the curve is looked at, so callers get them
        /// even when this returns false. The curve comes from CastTo first, then from the raw
        /// script variable.
        /// </summary>
        public static bool TryUnwrapCurve(IGH_Goo goo, out Curve curve, out string objectName, out int layerIndex)
        {
            curve = null;
            objectName = null;
            layerIndex = 0;
            if (goo == null) return false;

            ModelObject mo = goo as ModelObject;
            if (mo == null) goo.CastTo(out mo);
            if (mo == null) mo = goo.ScriptVariable() as ModelObject;

            objectName = TryName(mo) ?? TryName(goo);
            layerIndex = mo != null ? ResolveLayerIndex(mo) : 0;

            if (goo.CastTo(out curve) && curve != null && curve.IsValid)
                return true;

            object raw = goo.ScriptVariable();
            curve = raw as Curve;
            if (curve == null)
            {
                var gb = raw as GeometryBase;
                curve = gb as Curve;
            }
            return curve != null && curve.IsValid;
        }

        /// <summary>
        /// Unlike TryUnwrap, this does not take the model object from the script variable. The raw
        /// value is only consulted for a name when no model object and no name were found. A null
        /// goo or no name gives "Panel" through ShortName.
        /// </summary>
        public static string DisplayName(IGH_Goo goo)
        {
            if (goo == null) return SurfacePanelNaming.DefaultBaseName;
            ModelObject mo = goo as ModelObject;
            if (mo == null) goo.CastTo(out mo);
            string name = TryName(mo) ?? TryName(goo);
            if (mo == null)
            {
                object raw = goo.ScriptVariable();
                if (name == null) name = TryName(raw);
            }
            return SurfacePanelNaming.ShortName(name);
        }

        /// <summary>
        /// A non-blank ModelObject.Name wins. Otherwise a public "Name" property is read by
        /// reflection, and a non-string or blank value gives null. Any exception from the
        /// reflection is swallowed, which also yields null.
        /// </summary>
        private static string TryName(object o)
        {
            if (o == null) return null;
            var mo = o as ModelObject;
            if (mo != null && !string.IsNullOrWhiteSpace(mo.Name))
                return mo.Name;
            try
            {
                PropertyInfo p = o.GetType().GetProperty("Name");
                if (p != null)
                {
                    string s = p.GetValue(o, null) as string;
                    if (!string.IsNullOrWhiteSpace(s))
                        return s;
                }
            }
            catch { }
            return null;
        }

        private static int ResolveLayerIndex(ModelObject mo)
        {
            // 0 is the fallback for every unresolved case: no layer, no active document, or no
            // match. Objects that cannot be placed therefore land on layer index 0.
            if (mo == null || mo.Layer == null) return 0;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return 0;

            Layer rl;
            // A layer that casts straight to a Rhino Layer gives its index directly. Otherwise the
            // full path, or the bare name when the path is blank, is looked up. FindByFullPath
            // returns the -1 default on a miss, which falls through to 0.
            if (mo.Layer.CastTo(out rl) && rl != null)
                return rl.Index;

            string full = mo.Layer.Path;
            if (string.IsNullOrWhiteSpace(full))
                full = mo.Layer.Name;
            if (!string.IsNullOrWhiteSpace(full))
            {
                int idx = doc.Layers.FindByFullPath(full, -1);
                if (idx >= 0) return idx;
            }
            return 0;
        }

        /// <summary>
        /// For example, a joined brep with 3 faces sets "input has 3 faces — …" and returns face 0.
        /// It returns false only when no brep was found, the brep has no faces, or face 0 is
        /// invalid.
        /// </summary>
        private static bool TryExtractSurface(IGH_Goo goo, ModelObject mo, out Surface srf, out string tooManyFaces)
        {
            tooManyFaces = null;
            srf = null;

            Brep brep = BrepFromModelObject(mo);
            if (brep == null) brep = BrepFromGoo(goo);
            if (brep == null || brep.Faces.Count == 0)
                return false;

            if (brep.Faces.Count > 1)
                tooManyFaces = "input has " + brep.Faces.Count + " faces — only the first is panelled. Supply a single trimmed surface, not a joined shell.";

            srf = brep.Faces[0];
            return srf != null && srf.IsValid;
        }

        /// <summary>
        /// Tries in order: a Brep cast, a GH_Surface's stored brep, a Surface cast converted with
        /// ToBrep, the script variable, and finally reflection on the goo itself. The first valid
        /// result wins.
        /// </summary>
        private static Brep BrepFromGoo(IGH_Goo goo)
        {
            if (goo == null) return null;

            Brep b;
            if (goo.CastTo(out b) && b != null && b.IsValid)
                return b;

            var gh = goo as GH_Surface;
            if (gh != null && gh.Value != null)
                return gh.Value;

            Surface s;
            if (goo.CastTo(out s) && s != null && s.IsValid)
                return s.ToBrep();

            object raw = goo.ScriptVariable();
            // Skips the script variable when it is the goo itself, so GeometryAsBrep does not
            // inspect the same object twice.
            if (raw != null && raw != (object)goo)
            {
                Brep brep = GeometryAsBrep(raw);
                if (brep != null)
                    return brep;
            }

            return GeometryAsBrep(goo);
        }

        /// <summary>
        /// A face, or a surface that is really a BrepFace, is duplicated with DuplicateFace(false),
        /// which gives a single-face brep that keeps the face's trims. A multi-face brep is
        /// returned whole, and TryExtractSurface then warns about it.
        /// </summary>
        private static Brep BrepFromModelObject(ModelObject mo)
        {
            if (mo == null) return null;

            BrepFace face;
            if (mo.CastTo(out face) && face != null && face.IsValid)
                return face.DuplicateFace(false);

            Surface s;
            if (mo.CastTo(out s) && s != null && s.IsValid)
            {
                var bf = s as BrepFace;
                if (bf != null)
                    return bf.DuplicateFace(false);
                return s.ToBrep();
            }

            Brep b;
            if (mo.CastTo(out b) && b != null && b.IsValid)
            {
                // A single-face brep is rebuilt from its face. If that duplicate is invalid, the
                // original brep is used instead.
                if (b.Faces.Count == 1)
                {
                    Brep one = b.Faces[0].DuplicateFace(false);
                    if (one != null && one.IsValid)
                        return one;
                }
                return b;
            }

            return GeometryAsBrep(mo);
        }

        /// <summary>
        /// A direct Brep or Surface is accepted first. Otherwise the public properties Geometry,
        /// ObjectGeometry and Value are read in that order, and the first valid brep or surface
        /// found is returned.
        /// </summary>
        private static Brep GeometryAsBrep(object o)
        {
            if (o == null) return null;

            Brep b = o as Brep;
            if (b != null && b.IsValid) return b;

            Surface s = o as Surface;
            if (s != null && s.IsValid) return s.ToBrep();

            string[] names = { "Geometry", "ObjectGeometry", "Value" };
            foreach (string name in names)
            {
                PropertyInfo p = o.GetType().GetProperty(name);
                if (p == null) continue;
                object inner = p.GetValue(o, null);
                b = inner as Brep;
                if (b != null && b.IsValid) return b;
                s = inner as Surface;
                if (s != null && s.IsValid) return s.ToBrep();
            }

            return null;
        }

        /// <summary>
        /// A BrepFace keeps its trims through DuplicateFace. Any other surface, or a face whose
        /// duplicate is invalid, goes through ToBrep and is returned untrimmed.
        /// </summary>
        public static Brep ToTrimmedBrep(Surface srf)
        {
            if (srf == null || !srf.IsValid)
                return null;

            var bf = srf as BrepFace;
            if (bf != null)
            {
                Brep dup = bf.DuplicateFace(false);
                if (dup != null && dup.IsValid)
                    return dup;
            }
            return srf.ToBrep();
        }

        /// <summary>
        /// The three public wrappers differ only in the parameter type. All of them go through
        /// CreateModelObject.
        /// </summary>
        public static ModelObject ToPanelModelObject(Brep panel, string name, int layerIndex)
        {
            return CreateModelObject(panel, name, layerIndex);
        }

        public static ModelObject ToStringerModelObject(Curve seam, string name, int layerIndex)
        {
            return CreateModelObject(seam, name, layerIndex);
        }

        public static ModelObject ToAnnotationModelObject(GeometryBase geometry, string name, int layerIndex)
        {
            return CreateModelObject(geometry, name, layerIndex);
        }

        /// <summary>
        /// Returns null when there is no active document or the geometry is null or invalid. The
        /// geometry is duplicated first, so the caller's instance is not handed to the ModelObject.
        /// A null name becomes an empty string, and layerIndex is passed through unchecked.
        /// </summary>
        private static ModelObject CreateModelObject(GeometryBase geometry, string name, int layerIndex)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null || geometry == null || !geometry.IsValid)
                return null;

            GeometryBase geom = geometry.Duplicate();
            var brep = geom as Brep;
            if (brep != null && brep.Faces.Count == 1)
            {
                Brep one = brep.Faces[0].DuplicateFace(false);
                if (one != null && one.IsValid)
                    geom = one;
            }

            if (geom == null || !geom.IsValid)
                return null;

            var attrs = new ObjectAttributes
            {
                Name = name ?? string.Empty,
                LayerIndex = layerIndex
            };

            return new ModelObject(doc, attrs, geom);
        }
    }
}
