/*
 * Links a text key to Rhino objects picked in the viewport. The link is stored twice: as a
 * semicolon-separated id list in the document string table under the key, and as user-string tags
 * on each object holding the key and its zero-based pick index. SolveInstance reads the inputs,
 * detects rising edges on Pick and Clear, and hands the actual pick or clear to
 * PresetCapture.Defer. The deferred work writes a result into _actionMessage and expires the
 * component, so the next solve reports it. Resolve turns the stored ids into live objects of the
 * chosen Type, falls back to a tag scan, and rewrites or deletes the stored string to match. Each
 * solve refreshes _key and _watched for IsWatching and IsUnlinkedKey, and a value list wired to
 * Type is refilled with the type names.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using RalvoNix.Gh;

namespace RalvoNix.Presets
{
    /// <summary>
    /// A link between a Grasshopper component and geometry you pick in the Rhino viewport.
    /// The link is the Key string, saved in the .3dm under "YS_PickGeo" as soon as you pick, so a saved
    /// .gh links straight back up the next time it loads. Multi-select keeps the objects in click order.
    /// When the linked objects are lost (undo, delete or a reimport) the component looks for objects still
    /// carrying the key as a user-string tag.
    /// </summary>
    public class YsPickGeoComponent : GH_Component
    {
        /// <summary>
        /// User-string name on each linked object that holds the key. It is the same text as
        /// StringSection but lives in object attributes rather than the document string table.
        /// </summary>
        internal const string TagKey = "YS_PickGeo";

        /// <summary>
        /// User string holding the object's zero-based position in the pick, as text; OrderOf sorts
        /// relinked objects by it.
        /// </summary>
        const string OrderKey = "YS_PickGeoOrd";
        /// <summary>
        /// String-table section; each key is one entry whose value is the id list written by
        /// WriteIds.
        /// </summary>
        const string StringSection = "YS_PickGeo";
        const string DefaultType = "Curve";
        /// <summary>
        /// Index of the Type input, used both to read data and to hook the parameter's change
        /// event; it must match the registration order.
        /// </summary>
        const int TypeInput = 3;

        /// <summary>
        /// Previous Pick and Clear values, kept for rising-edge detection.
        /// </summary>
        bool _prevPick;
        bool _prevClear;
        /// <summary>
        /// Stays false until the first solve that gets past the type check, so a Pick or Clear that
        /// is already true on load does not fire.
        /// </summary>
        bool _primed;
        /// <summary>
        /// True from the queueing of a pick until its deferred callback finishes; blocks a second
        /// pick and adds the "Picking" prefix to the status.
        /// </summary>
        bool _pickQueued;
        /// <summary>
        /// Collapses repeated RequestExpire calls into one deferred expiration.
        /// </summary>
        bool _expireQueued;
        /// <summary>
        /// Result of the last deferred pick or clear, shown once in front of the next status and
        /// then cleared.
        /// </summary>
        string _actionMessage;
        /// <summary>
        /// Ids output by the last solve; cleared on every solve that passes the type check.
        /// </summary>
        readonly HashSet<Guid> _watched = new HashSet<Guid>();
        /// <summary>
        /// Cache of the last empty tag scan. _missKey starts null and Resolve is only reached with
        /// a non-empty key, so nothing matches until a miss is recorded.
        /// </summary>
        uint _missDocSerial;
        string _missKey;
        string _missType;
        int _missStamp = -1;
        /// <summary>
        /// Last trimmed key, read by IsUnlinkedKey; it starts empty so nothing matches before the
        /// first solve.
        /// </summary>
        string _key = "";

        /// <summary>Geometry types the Type input accepts. Filter drives the viewport pick, Accepts filters what a key can link to.</summary>
        static readonly GeoType[] GeoTypes =
        {
            new GeoType { Name = "Curve", Filter = ObjectType.Curve, Accepts = g => g is Curve },
            new GeoType { Name = "Point", Filter = ObjectType.Point, Accepts = g => g is Rhino.Geometry.Point },
            new GeoType { Name = "Surface", Filter = ObjectType.Surface | ObjectType.PolysrfFilter,
                Accepts = g => g is Surface || (g is Brep b && b.Faces.Count == 1) || g is Extrusion },
            new GeoType { Name = "Brep", Filter = ObjectType.Brep | ObjectType.PolysrfFilter,
                Accepts = g => g is Brep || g is Extrusion },
            new GeoType { Name = "Mesh", Filter = ObjectType.Mesh, Accepts = g => g is Mesh },
            new GeoType { Name = "SubD", Filter = ObjectType.SubD, Accepts = g => g is SubD },
            new GeoType { Name = "Any", Filter = ObjectType.Point | ObjectType.Curve | ObjectType.Surface | ObjectType.Brep
                | ObjectType.Mesh | ObjectType.SubD | ObjectType.PolysrfFilter, Accepts = g => g != null },
        };

        /// <summary>
        /// Name is matched case-insensitively by ParseType, Filter feeds GetObject and the tag
        /// scan, and Accepts is the final geometry check. For example, Surface takes single-face
        /// Breps and any Extrusion.
        /// </summary>
        sealed class GeoType
        {
            public string Name;
            public ObjectType Filter;
            public Func<GeometryBase, bool> Accepts;
        }

        public YsPickGeoComponent()
            : base("Pick Rhino Geometry", "PickGeo",
                "Pick an object in the Rhino viewport and keep a live link to it. " +
                "The link is saved in the .3dm under Key.",
                "RalvoNix", "Admin")
        { }

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so it must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1EA6E07-A01C-4D61-8FB3-B92F58341C61");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => RalvoNixGhIcon.For("PickGeo");

        /// <summary>
        /// Input order is 0 Key, 1 Pick, 2 Prompt, 3 Type, 4 Clear, 5 Multi; SolveInstance reads by
        /// these indices.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Key", "Key",
                "Link name saved in the .3dm, e.g. BowCrv. Use a different key for each picker.",
                GH_ParamAccess.item);
            p.AddBooleanParameter("Pick", "Pick",
                "Rising edge starts a pick in the Rhino viewport. Wire the DKUI button.",
                GH_ParamAccess.item, false);
            p.AddTextParameter("Prompt", "Prompt",
                "Rhino command prompt shown during the pick. Empty = \"Select <type>\".",
                GH_ParamAccess.item);
            p.AddTextParameter("Type", "Type",
                "Geometry type: " + string.Join(", ", GeoTypes.Select(t => t.Name)) +
                ". Wire an empty value list and it fills itself.",
                GH_ParamAccess.item, DefaultType);
            p.AddBooleanParameter("Clear", "Clear",
                "Rising edge removes the saved link for Key from the .3dm, and the key tag from its objects.",
                GH_ParamAccess.item, false);
            p.AddBooleanParameter("Multi", "Multi",
                "True picks several objects, kept in click order. False picks one.",
                GH_ParamAccess.item, false);

            // Every input except Pick is optional; Pick still has a default of false.
            p[0].Optional = true;
            p[TypeInput].Optional = true;
            p[2].Optional = true;
            p[4].Optional = true;
            p[5].Optional = true;
        }

        /// <summary>
        /// Outputs are 0 curves only, 1 ids, 2 status and 3 all geometry; SolveInstance and
        /// SetEmpty always fill all four.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter(DefaultType, "Crv", "Linked objects that are curves, in click order.", GH_ParamAccess.list);
            p.AddGenericParameter("ObjectId", "Id", "Rhino object IDs of the linked objects, in click order.", GH_ParamAccess.list);
            p.AddTextParameter("Status", "Msg", "Link status.", GH_ParamAccess.item);
            p.AddGeometryParameter("Geometry", "Geo", "Linked objects of any type, in click order.", GH_ParamAccess.list);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            YsPickGeoBind.Register(this);
            // Re-subscribe on every add - Params.OnParametersChanged() re-creates parameters and drops the handler.
            var typeParam = Params.Input.Count > TypeInput ? Params.Input[TypeInput] : null;
            if (typeParam != null)
            {
                // Removing before adding keeps the handler from being attached twice when the
                // component is added again.
                typeParam.ObjectChanged -= OnTypeParamChanged;
                typeParam.ObjectChanged += OnTypeParamChanged;
            }
            QueueFillTypeLists();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            YsPickGeoBind.Unregister(this);
            if (Params.Input.Count > TypeInput)
                Params.Input[TypeInput].ObjectChanged -= OnTypeParamChanged;
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Unloaded or closed documents leave the bind registry; opened or loaded ones rejoin it.
        /// </summary>
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            base.DocumentContextChanged(document, context);
            if (context == GH_DocumentContext.Unloaded || context == GH_DocumentContext.Close)
                YsPickGeoBind.Unregister(this);
            else if (context == GH_DocumentContext.Open || context == GH_DocumentContext.Loaded)
                YsPickGeoBind.Register(this);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            string key = null;
            bool pick = false;
            string prompt = null;
            string typeText = DefaultType;
            bool clear = false;
            // GetData leaves the default on missing data, so an unwired Key stays null and becomes
            // "" below.
            da.GetData(0, ref key);
            da.GetData(1, ref pick);
            da.GetData(2, ref prompt);
            da.GetData(TypeInput, ref typeText);
            da.GetData(4, ref clear);
            bool multi = false;
            da.GetData(5, ref multi);
            key = key?.Trim() ?? "";

            // The type is parsed before edge detection, so an unknown type returns without
            // updating the previous Pick and Clear values; an edge held during that time still
            // fires once the type is fixed.
            var type = ParseType(typeText);
            if (type == null)
            {
                SetEmpty(da, "Unknown Type \"" + typeText + "\" - use " +
                    string.Join(", ", GeoTypes.Select(t => t.Name)), GH_RuntimeMessageLevel.Warning);
                return;
            }

            // Example: primed, Pick was false and is now true gives rise = true; staying true on
            // the next solve gives false.
            bool rise = _primed && pick && !_prevPick;
            bool clearRise = _primed && clear && !_prevClear;
            _prevPick = pick;
            _prevClear = clear;
            _primed = true;

            // These reset even when the key is empty or there is no document, so the bind hooks
            // then see nothing watched.
            _key = key;
            _watched.Clear();

            if (key.Length == 0)
            {
                SetEmpty(da, "No key - set Key to name this link", GH_RuntimeMessageLevel.Blank);
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                SetEmpty(da, "No Rhino document", GH_RuntimeMessageLevel.Blank);
                return;
            }

            // If both edges arrive in one solve, only the clear runs; the pick edge is consumed
            // and lost.
            if (clearRise)
                QueueClear(key);
            else if (rise)
                QueuePick(key, type, IsAutoPrompt(prompt) ? "Select " + type.Name.ToLowerInvariant() : prompt, multi);

            string status;
            // Resolve runs before the deferred action, so this solve shows the old link; the
            // deferred work expires the component again afterwards.
            var objs = Resolve(doc, key, type, out status);
            // Example: three linked objects with Multi off keep only the first and append "(3
            // linked, Multi is off - used the first)". The stored id list is left unchanged.
            if (!multi && objs.Count > 1)
            {
                status = status + " (" + objs.Count + " linked, Multi is off - used the first)";
                objs = objs.GetRange(0, 1);
            }

            // A command prompt outlives this solve; the bind hook runs us on the next object change.
            foreach (var o in objs) _watched.Add(o.Id);
            if (!string.IsNullOrEmpty(_actionMessage))
            {
                status = _actionMessage + " - " + status;
                _actionMessage = null;
            }
            if (_pickQueued) status = "Picking in Rhino... " + status;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, status);

            // Geometry is duplicated so downstream edits do not reach document objects. Non-curves
            // are dropped from output 0, so its items need not line up with the Id output.
            da.SetDataList(0, objs.Where(o => o.Geometry is Curve).Select(o => (Curve)((Curve)o.Geometry).Duplicate()));
            da.SetDataList(1, objs.Select(o => new GH_Guid(o.Id)));
            da.SetData(2, status);
            da.SetDataList(3, objs.Select(o => o.Geometry.Duplicate()));
        }

        /// <summary>
        /// Clears all outputs and reports the status both as a runtime message and on the Msg
        /// output.
        /// </summary>
        void SetEmpty(IGH_DataAccess da, string status, GH_RuntimeMessageLevel level = GH_RuntimeMessageLevel.Blank)
        {
            AddRuntimeMessage(level, status);
            da.SetDataList(0, new List<Curve>());
            da.SetDataList(1, new List<GH_Guid>());
            da.SetData(2, status);
            da.SetDataList(3, new List<GeometryBase>());
        }

        /// <summary>Type text is case-insensitive and tolerates GH_String quoting (Curve, curve, "Curve").</summary>
        static GeoType ParseType(string text)
        {
            // Example: "\"curve\"" trims to curve and matches Curve; null or blank falls back to
            // Curve; an unknown name returns null.
            var t = (text ?? "").Trim().Trim('"');
            if (t.Length == 0) t = DefaultType;
            return GeoTypes.FirstOrDefault(g => string.Equals(g.Name, t, StringComparison.OrdinalIgnoreCase));
        }

        static bool IsAutoPrompt(string prompt) =>
            string.IsNullOrWhiteSpace(prompt) || prompt.Trim() == "Select curve";

        // ------------------------------------------------------------- link resolution

        List<RhinoObject> Resolve(RhinoDoc doc, string key, GeoType type, out string status)
        {
            // Resolve tries the stored ids first, then a tag scan, and finally drops the entry.
            // ParseIds treats blank text as no ids.
            var ids = ParseIds(doc.Strings.GetValue(StringSection, key));
            var hits = new List<RhinoObject>();
            RhinoObject wrongType = null;
            int live = 0;
            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                // live counts every existing object whatever its type, so it can differ from the
                // number of hits.
                if (obj == null || obj.IsDeleted || obj.Geometry == null) continue;
                live++;
                if (type.Accepts(obj.Geometry)) hits.Add(obj);
                else if (wrongType == null) wrongType = obj;
            }

            // Example: three stored ids, one deleted and two live curves gives hits = 2 and live =
            // 2, so the list is rewritten with two ids. If one of the live objects is a mesh, live
            // is 2 but hits is 1, and the string is kept so that changing Type can restore the
            // full link.
            if (hits.Count > 0)
            {
                // Keep the string in sync with live objects (drop gone ids).
                if (hits.Count != ids.Count && live == hits.Count)
                    WriteIds(doc, key, hits.Select(o => o.Id));
                status = "Linked " + key + ": " + Describe(doc, hits);
                return hits;
            }

            // A live object of the wrong type ends the search: the string is kept and no tag scan
            // runs.
            if (wrongType != null)
            {
                status = "Linked object is a " + GeometryName(wrongType.Geometry) + ", Type is " + type.Name +
                    " - change Type or press Pick";
                return hits;
            }

            // The tag fallback runs only when no stored id gave a live object.
            var tagged = FindTagged(doc, key, type);
            if (tagged.Count > 0)
            {
                WriteIds(doc, key, tagged.Select(o => o.Id));
                status = "Relinked " + key + " by tag: " + Describe(doc, tagged);
                return tagged;
            }

            // Nothing was found, so the stale entry is deleted; the delete is skipped when there
            // were no ids to begin with.
            if (ids.Count > 0) doc.Strings.Delete(StringSection, key);
            status = "Not linked - press Pick";
            return hits;
        }

        /// <summary>Objects anywhere in the document carrying the key as a user-string tag, click order first.</summary>
        List<RhinoObject> FindTagged(RhinoDoc doc, string key, GeoType type)
        {
            // Scans the document for objects whose tag equals the key and whose geometry passes
            // the type check. An unchanged key, type, document serial and TagStamp since the last
            // empty scan returns empty without scanning.
            var found = new List<RhinoObject>();
            // A miss is re-scanned the moment an object changes, and command prompts can fire dozens of
            // changes a second, so remember the miss until the next object-change tick or a type change.
            if (_missKey == key && _missType == type.Name && _missDocSerial == doc.RuntimeSerialNumber
                && _missStamp == YsPickGeoBind.TagStamp)
                return found;

            // The scan includes normal, locked, hidden and reference objects and excludes deleted
            // objects, lights and grips.
            foreach (var obj in doc.Objects.GetObjectList(TaggedSettings(type.Filter)))
            {
                if (obj.Attributes.GetUserString(TagKey) != key) continue;
                if (obj.Geometry == null || !type.Accepts(obj.Geometry)) continue;
                found.Add(obj);
            }
            // Only misses are cached; a scan that finds objects runs again next time.
            if (found.Count == 0)
            {
                _missKey = key;
                _missType = type.Name;
                _missDocSerial = doc.RuntimeSerialNumber;
                _missStamp = YsPickGeoBind.TagStamp;
            }
            // OrderBy is stable, so objects without a numeric order value go last in scan order.
            return found.OrderBy(OrderOf).ToList();
        }

        static int OrderOf(RhinoObject obj)
        {
            int ord;
            // A missing or non-numeric order value maps to int.MaxValue.
            return int.TryParse(obj.Attributes.GetUserString(OrderKey), out ord) ? ord : int.MaxValue;
        }

        static ObjectEnumeratorSettings TaggedSettings(ObjectType filter) => new ObjectEnumeratorSettings
        {
            ObjectTypeFilter = filter,
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = true,
            DeletedObjects = false,
            IncludeLights = false,
            IncludeGrips = false,
            ReferenceObjects = true,
        };

        /// <summary>Type name of a piece of geometry, as used in status messages.</summary>
        static string GeometryName(GeometryBase g)
        {
            switch (g)
            {
                // Single-face Breps and Extrusions both report as Surface, matching the Surface
                // entry's Accepts. Null reports as "nothing".
                case Curve _: return DefaultType;
                case Rhino.Geometry.Point _: return "Point";
                case Brep b: return b.Faces.Count == 1 ? "Surface" : "Brep";
                case Extrusion _: return "Surface";
                case Mesh _: return "Mesh";
                case SubD _: return "SubD";
                default: return g?.ObjectType.ToString() ?? "nothing";
            }
        }

        /// <summary>
        /// Example: three objects give "3 objects, first " plus the first object's description. The
        /// list must be non-empty; both callers check this first.
        /// </summary>
        static string Describe(RhinoDoc doc, List<RhinoObject> objs)
            => objs.Count == 1 ? Describe(doc, objs[0]) : objs.Count + " objects, first " + Describe(doc, objs[0]);

        static string Describe(RhinoDoc doc, RhinoObject obj)
        {
            // A layer index out of range drops the " on layer" suffix.
            string layer = obj.Attributes.LayerIndex >= 0 && obj.Attributes.LayerIndex < doc.Layers.Count
                ? doc.Layers[obj.Attributes.LayerIndex].FullPath : "";
            // The object's name is used when set, otherwise its lowercased type name.
            string what = string.IsNullOrWhiteSpace(obj.Attributes.Name)
                ? GeometryName(obj.Geometry).ToLowerInvariant() : obj.Attributes.Name;
            return layer.Length > 0 ? what + " on " + layer : what;
        }

        static List<Guid> ParseIds(string text)
        {
            var ids = new List<Guid>();
            if (string.IsNullOrWhiteSpace(text)) return ids;
            // Example: "id1; junk ;id2" keeps id1 and id2. Invalid parts and the empty GUID are
            // skipped, and duplicates are kept.
            foreach (var p in text.Split(';'))
                if (Guid.TryParse(p.Trim(), out var id) && id != Guid.Empty) ids.Add(id);
            return ids;
        }

        /// <summary>
        /// "D" writes each id as the hyphenated 36-character form; an empty sequence writes an
        /// empty string.
        /// </summary>
        static void WriteIds(RhinoDoc doc, string key, IEnumerable<Guid> ids)
            => doc.Strings.SetString(StringSection, key, string.Join(";", ids.Select(i => i.ToString("D"))));

        // ------------------------------------------------------------- picking

        void QueuePick(string key, GeoType type, string prompt, bool multi)
        {
            // While a pick is queued, further rising edges are ignored.
            if (_pickQueued) return;
            _pickQueued = true;
            PresetCapture.Defer(() =>
            {
                try
                {
                    // If the component has left its document, nothing is picked; finally still
                    // resets the flag, and ExpireNow then returns early.
                    if (OnPingDocument() == null) return;
                    _actionMessage = RunPick(key, type, prompt, multi);
                }
                catch (Exception ex)
                {
                    _actionMessage = "Pick failed: " + ex.Message;
                }
                finally
                {
                    _pickQueued = false;
                    ExpireNow();
                }
            }, OnPingDocument());
        }

        /// <summary>
        /// Runs against whichever Rhino document is active when the deferred callback executes.
        /// </summary>
        static string RunPick(string key, GeoType type, string prompt, bool multi)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return "Pick failed: no Rhino document";

            var go = new GetObject();
            go.SetCommandPrompt(multi ? prompt + ", Enter when done" : prompt);
            // The coarse filter alone lets multi-face polysurfaces through for Surface; the custom
            // filter applies Accepts to reject them.
            go.GeometryFilter = type.Filter;
            go.SetCustomGeometryFilter((obj, geo, ci) => geo != null && type.Accepts(geo));
            go.SubObjectSelect = false;
            go.GroupSelect = false;
            go.EnablePreSelect(true, true);
            go.DeselectAllBeforePostSelect = true;

            // GetMultiple(1, 0) needs at least one object and sets no upper limit.
            bool ok = multi ? go.GetMultiple(1, 0) == GetResult.Object : go.Get() == GetResult.Object;
            if (!ok || go.ObjectCount == 0) return "Pick cancelled";

            var picked = new List<Guid>();
            // Duplicates are dropped while keeping click order, since the index becomes the stored
            // order.
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var id = go.Object(i).ObjectId;
                if (!picked.Contains(id)) picked.Add(id);
            }
            // The document of the first picked object is preferred over the active one when it can
            // be found.
            doc = go.Object(0).Object()?.Document ?? doc;
            Link(doc, key, picked);
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            // Returns "Picked" for one object, "Picked 3" for three.
            return picked.Count == 1 ? "Picked" : "Picked " + picked.Count;
        }

        void QueueClear(string key)
        {
            // Unlike QueuePick, clears are not guarded, so each rising edge queues its own clear.
            PresetCapture.Defer(() =>
            {
                try
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (OnPingDocument() == null || doc == null) return;
                    int untagged = Unlink(doc, key);
                    // Example: "Cleared BowCrv (2 tag(s) removed)".
                    _actionMessage = "Cleared " + key + (untagged > 0 ? " (" + untagged + " tag(s) removed)" : "");
                }
                catch (Exception ex)
                {
                    _actionMessage = "Clear failed: " + ex.Message;
                }
                finally
                {
                    ExpireNow();
                }
            }, OnPingDocument());
        }

        static void Link(RhinoDoc doc, string key, List<Guid> picked)
        {
            // One undo record covers the untagging of other objects, the tagging and the string
            // write.
            var undo = doc.BeginUndoRecord("Pick " + key);
            try
            {
                // Objects that carry this key but were not picked lose their tag first, so a
                // relink by tag cannot bring back the old set.
                RemoveTags(doc, key, picked);
                for (int i = 0; i < picked.Count; i++)
                {
                    var obj = doc.Objects.FindId(picked[i]);
                    var ord = i.ToString();
                    // Objects already carrying the same key and index are left untouched, avoiding
                    // needless attribute changes.
                    if (obj != null && (obj.Attributes.GetUserString(TagKey) != key || obj.Attributes.GetUserString(OrderKey) != ord))
                    {
                        var atts = obj.Attributes.Duplicate();
                        atts.SetUserString(TagKey, key);
                        atts.SetUserString(OrderKey, ord);
                        doc.Objects.ModifyAttributes(obj, atts, true);
                    }
                }
                WriteIds(doc, key, picked);
            }
            finally
            {
                // A zero undo serial means no record was opened, so none is closed.
                if (undo != 0) doc.EndUndoRecord(undo);
            }
        }

        /// <summary>Removes the tag and the string entry.</summary>
        static int Unlink(RhinoDoc doc, string key)
        {
            var undo = doc.BeginUndoRecord("Clear " + key);
            int n;
            try
            {
                // An empty keep list strips the key tag from every object carrying it.
                n = RemoveTags(doc, key, new List<Guid>());
                doc.Strings.Delete(StringSection, key);
            }
            finally
            {
                if (undo != 0) doc.EndUndoRecord(undo);
            }
            return n;
        }

        static int RemoveTags(RhinoDoc doc, string key, List<Guid> keep)
        {
            // Returns how many objects lost the tag; the order tag is removed along with it.
            int n = 0;
            // The object list is copied first because attributes change while iterating.
            foreach (var obj in doc.Objects.GetObjectList(TaggedSettings(ObjectType.AnyObject)).ToList())
            {
                if (keep.Contains(obj.Id) || obj.Attributes.GetUserString(TagKey) != key) continue;
                var atts = obj.Attributes.Duplicate();
                atts.DeleteUserString(TagKey);
                atts.DeleteUserString(OrderKey);
                doc.Objects.ModifyAttributes(obj, atts, true);
                n++;
            }
            return n;
        }

        // ------------------------------------------------------------- type dropdown

        void OnTypeParamChanged(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e)
        {
            // Only wiring changes on Type trigger a refill.
            if (e.Type == GH_ObjectEventType.Sources) QueueFillTypeLists();
        }

        void QueueFillTypeLists()
        {
            var doc = OnPingDocument();
            if (doc != null) PresetCapture.Defer(FillTypeLists, doc);
        }

        void FillTypeLists()
        {
            // The refill is deferred, so the component may have been removed or its inputs changed
            // in the meantime.
            if (OnPingDocument() == null || Params.Input.Count <= TypeInput) return;
            var names = GeoTypes.Select(t => t.Name).ToList();
            foreach (var source in Params.Input[TypeInput].Sources.OfType<GH_ValueList>())
            {
                // A list that already holds exactly these names is skipped, which keeps the refill
                // from expiring the list again.
                if (source.ListItems.Select(i => i.Name).SequenceEqual(names)) continue;
                string previous = source.FirstSelectedItem?.Name;
                // The previous selection is kept case-insensitively, otherwise Curve is used; for
                // example "mesh" selects Mesh.
                string keep = names.FirstOrDefault(n =>
                    string.Equals(n, previous, StringComparison.OrdinalIgnoreCase)) ?? DefaultType;
                source.ListItems.Clear();
                foreach (var n in names)
                    source.ListItems.Add(new GH_ValueListItem(n, "\"" + n + "\""));
                source.SelectItem(names.IndexOf(keep));
                source.NickName = "Type";
                source.Attributes?.ExpireLayout();
                source.ExpireSolution(false);
                PresetCapture.MarkNeedSolution();
            }
        }

        // ------------------------------------------------------------- solution hooks

        /// <summary>True when the Rhino object just changed/selected is one of our links - lets the bind hook
        /// tell a Rhino selection change (expire) from an unrelated edit (ignore).</summary>
        internal bool IsWatching(Guid id) => _watched.Contains(id);

        /// <summary>True when there are no links yet but this component's Key is set and equals the given key.</summary>
        internal bool IsUnlinkedKey(string key) => _watched.Count == 0 && _key.Length > 0 && _key == key;

        /// <summary>Deferred expire used by the bind observer so multiple object events in one tick
        /// collapse to one expiration.</summary>
        internal void RequestExpire()
        {
            // A second call before the deferred expire runs does nothing; the flag is reset when
            // the deferred expire runs.
            if (_expireQueued) return;
            var doc = OnPingDocument();
            if (doc == null) return;
            _expireQueued = true;
            PresetCapture.Defer(() =>
            {
                _expireQueued = false;
                ExpireNow();
            }, doc);
        }

        void ExpireNow()
        {
            // Expires only while still in a document, then tells PresetCapture that a new solution
            // is needed.
            if (OnPingDocument() == null) return;
            ExpireSolution(false);
            PresetCapture.MarkNeedSolution();
        }
    }
}
