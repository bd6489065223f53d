using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Rhinoceros.Model;
using Grasshopper.Rhinoceros.Model.Params;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace RalvoNix.Presets
{
    //Stable layer inventory in Grasshopper's native language: the objects on the
    //named layers, as Model Objects. The inventory is read once, when the
    //component solves, and the component will not solve again until one of the
    //listed layers, or one of their objects, changes. Rhino changes that touch
    //nothing on the list, selections above all, never reach it.
    public class YsLayerObjectsComponent : GH_Component
    {
        public YsLayerObjectsComponent() : base(
            "Layer Objects",
            "LyrObj",
            "The Rhino objects on the given layers, as Model Objects. It re-runs " +
            "only when those layers or their objects change, not on every Rhino change.",
            "RalvoNix", "Admin") { }

        /// <summary>
        /// Saved definitions find this component by this GUID, so it must never change.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("6C2F4B1E-8D0A-4E57-9B3C-2A7E1D5F9C48");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("LyrObj");

        //Layers referenced by layer index, and the names asked for. Maintained
        //while solving, so the watch always shows the layers the last solve read.
        private readonly HashSet<int> _layers = new HashSet<int>();
        /// <summary>
        /// Uses the same case-insensitive comparison as the layer lookup in SolveInstance, so layer
        /// events match names the way the solve did.
        /// </summary>
        private readonly HashSet<string> _layerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        //The types offered. Brep includes extrusions, and Surface takes
        //single-face breps and extrusions as well.
        private static readonly Dictionary<string, Func<GeometryBase, bool>> Types =
            new Dictionary<string, Func<GeometryBase, bool>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Curve", g => g is Curve },
                { "Point", g => g is Rhino.Geometry.Point },
                { "Surface", g =>
                    g is Surface ||
                    g is Brep brep && brep.Faces.Count == 1 ||
                    g is Extrusion } ,
                { "Brep", g => g is Brep || g is Extrusion },
                { "Mesh", g => g is Mesh },
                { "Any", g => g != null }
            };

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Layer", "L",
                "Layer names or full paths. A panel with one layer per line gives several.",
                GH_ParamAccess.list);
            p.AddTextParameter("Type", "Type",
                "Object type: " + string.Join(", ", Types.Keys) + ". Default Any.",
                GH_ParamAccess.item, "Any");
            p[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new Param_ModelObject(), "Objects", "Obj",
                "The objects on the layers, as Model Objects (name, layer and user text kept).",
                GH_ParamAccess.list);
            p.AddTextParameter("Status", "Msg",
                "Object count per layer, and any layer not found.", GH_ParamAccess.item);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            Bind.Register(this);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            Bind.Unregister(this);
            base.RemovedFromDocument(document);
        }

        //The Grasshopper document closes or is unloaded, or comes back. Drop the
        //watch when leaving, take it back when returning.
        public override void DocumentContextChanged(GH_Document document,
            GH_DocumentContext context)
        {
            base.DocumentContextChanged(document, context);
            // Leaving the document drops the watch and returning takes it back, so a closed
            // document gets no expires.
            if (context == GH_DocumentContext.Unloaded || context == GH_DocumentContext.Close)
                Bind.Unregister(this);
            else if (context == GH_DocumentContext.Loaded || context == GH_DocumentContext.Open)
                Bind.Register(this);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // The solve rebuilds both sets from scratch. If it returns early (no document, unknown
            // type), they stay empty, so no layer event re-solves it until an input changes or a
            // document opens.
            _layers.Clear();
            _layerNames.Clear();
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var layerInputs = new List<string>();
            da.GetDataList(0, layerInputs);
            string typeName = "Any";
            da.GetData(1, ref typeName);

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                da.SetData(1, "No Rhino document.");
                return;
            }

            // The type name is trimmed and matched case-insensitively. A null or unknown name
            // warns and leaves both outputs empty.
            if (!Types.TryGetValue((typeName ?? "").Trim(), out var accepts))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Type '" + typeName + "' is not known. Use " + string.Join(", ", Types.Keys) + ".");
                return;
            }

            //Split each item on line breaks, so a panel with one layer per line
            //gives several, and trim the rest.
            var requested = layerInputs
                .SelectMany(n => (n ?? "").Split(new[] { '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries))
                .Select(n => n.Trim())
                .Where(n => n.Length > 0)
                .ToList();

            var messages = new List<string>();
            var layerIndices = new HashSet<int>();

            //Every requested name is watched, found or not, so the component
            //re-solves the moment such a layer appears.
            foreach (var name in requested)
            {
                _layerNames.Add(name);
                // A short name can match several layers under different parents, and each of them
                // is read.
                var found = doc.Layers
                    .Where(l => !l.IsDeleted &&
                        (string.Equals(l.FullPath, name, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                if (found.Count == 0)
                {
                    messages.Add("[!!] Layer '" + name + "' not found.");
                    continue;
                }
                foreach (var layer in found)
                {
                    layerIndices.Add(layer.Index);
                    _layers.Add(layer.Index);
                }
            }

            // Locked and hidden objects count as well. Lights, grips and deleted objects are left
            // out.
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true,
                IncludeLights = false,
                IncludeGrips = false,
                DeletedObjects = false
            };

            var output = new List<ModelObject>();
            var countPerLayer = new Dictionary<int, int>();
            foreach (var rhObj in doc.Objects.GetObjectList(settings))
            {
                int li = rhObj.Attributes.LayerIndex;
                if (!layerIndices.Contains(li)) continue;
                if (!accepts(rhObj.Geometry)) continue;
                // Objects that give no Model Object are skipped and not counted, so the status
                // counts match the Objects output.
                var mo = ModelObject.Cast(rhObj.Id);
                if (mo == null) continue;
                output.Add(mo);
                countPerLayer[li] = countPerLayer.TryGetValue(li, out var c) ? c + 1 : 1;
            }

            // Only layers that were found get an OK line, each once, even if it was asked for by
            // both name and path. These lines follow the not-found lines.
            foreach (var li in layerIndices)
            {
                int count = countPerLayer.TryGetValue(li, out var c) ? c : 0;
                messages.Add("[OK] " + doc.Layers[li].FullPath + ": " + count);
            }

            da.SetDataList(0, output);
            da.SetData(1, string.Join("\n", messages));
        }

        internal bool Watches(int layerIndex) => _layers.Contains(layerIndex);

        internal bool WatchesName(string name) =>
            !string.IsNullOrEmpty(name) && _layerNames.Contains(name);

        //True once an expiry is queued, so a burst of events queues one expire
        //rather than one each.
        private bool _expireQueued;

        internal void RequestExpire()
        {
            if (_expireQueued) return;
            var doc = OnPingDocument();
            if (doc == null) return;
            // The flag is set before deferring, so an event raised while the deferral is being
            // queued adds nothing.
            _expireQueued = true;

            PresetCapture.Defer(() =>
            {
                // The flag is cleared before expiring, so events raised by the new solve can queue
                // another expire.
                _expireQueued = false;
                if (OnPingDocument() == null) return; //document closed while this stood
                // false expires without starting a solution here.
                ExpireSolution(false);
                PresetCapture.MarkNeedSolution();
            }, doc);
        }

        //Rhino document events, hooked once and shared by every component of
        //this kind.
        private static class Bind
        {
            /// <summary>
            /// Once hooked, the handlers stay attached for the session. With no components
            /// registered they find nothing to do.
            /// </summary>
            private static bool _hooked;
            private static readonly HashSet<YsLayerObjectsComponent> Components =
                new HashSet<YsLayerObjectsComponent>();

            internal static void Register(YsLayerObjectsComponent c)
            {
                // Register can run from both AddedToDocument and an Open or Loaded context. The
                // set makes a second call harmless.
                lock (Components)
                {
                    Components.Add(c);
                    if (_hooked) return;

                    //An object added to, removed from or changed on a watched layer
                    //is in one of these.
                    RhinoDoc.AddRhinoObject += (s, e) => ByLayer(e?.TheObject?.Attributes?.LayerIndex);
                    RhinoDoc.DeleteRhinoObject += (s, e) => ByLayer(e?.TheObject?.Attributes?.LayerIndex);
                    RhinoDoc.UndeleteRhinoObject += (s, e) => ByLayer(e?.TheObject?.Attributes?.LayerIndex);
                    // A replaced object is judged by its new attributes.
                    RhinoDoc.ReplaceRhinoObject += (s, e) => ByLayer(e?.NewRhinoObject?.Attributes?.LayerIndex);

                    RhinoDoc.ModifyObjectAttributes += OnModifyAttributes;
                    RhinoDoc.LayerTableEvent += OnLayerTable;

                    //Opening or creating a document expires every component.
                    RhinoDoc.EndOpenDocument += (s, e) => All();
                    RhinoDoc.NewDocument += (s, e) => All();

                    _hooked = true;
                }
            }

            internal static void Unregister(YsLayerObjectsComponent c)
            {
                lock (Components) { Components.Remove(c); }
            }

            private static List<YsLayerObjectsComponent> Snapshot()
            {
                // Handlers walk a copy, so a component registering or unregistering during an
                // expire does not change the set being enumerated.
                lock (Components) { return Components.ToList(); }
            }

            private static void ByLayer(int? layerIndex)
            {
                // Null when the event carries no object or attributes.
                if (layerIndex == null) return;
                foreach (var c in Snapshot())
                    if (c.Watches(layerIndex.Value)) c.RequestExpire();
            }

            private static void All()
            {
                foreach (var c in Snapshot()) c.RequestExpire();
            }

            private static void OnModifyAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
            {
                var oldA = e?.OldAttributes;
                var newA = e?.NewAttributes;
                if (oldA == null || newA == null) return;

                //Neither the layer nor the name changed: only that layer is touched.
                if (oldA.LayerIndex == newA.LayerIndex &&
                    string.Equals(oldA.Name, newA.Name, StringComparison.Ordinal))
                {
                    ByLayer(oldA.LayerIndex);
                    return;
                }

                // An object moved between layers expires watchers of both layers: the old one so
                // it leaves, the new one so it appears.
                ByLayer(oldA.LayerIndex);
                if (newA.LayerIndex != oldA.LayerIndex) ByLayer(newA.LayerIndex);
            }

            private static void OnLayerTable(object sender, LayerTableEventArgs e)
            {
                if (e == null) return;
                //Name before and name after: a rename has to reach components that
                //named the layer by either name.
                string oldName = e.OldState?.Name;
                string newName = e.NewState?.Name;
                string oldPath = e.OldState?.FullPath;
                string newPath = e.NewState?.FullPath;

                //Added, deleted and undeleted layers always count; a modified layer
                //only when its name changed. Everything else is ignored.
                switch (e.EventType)
                {
                    case LayerTableEventType.Added:
                    case LayerTableEventType.Deleted:
                    case LayerTableEventType.Undeleted:
                        break;
                    case LayerTableEventType.Modified:
                        // Only the Name is compared. A change that keeps the name, such as colour,
                        // visibility or lock, is ignored, and so is a change that alters only the
                        // case-sensitive spelling… no, a rename that differs only in letter case
                        // still counts, because the comparison is ordinal.
                        if (string.Equals(oldName, newName, StringComparison.Ordinal)) return;
                        break;
                    default:
                        return;
                }

                foreach (var c in Snapshot())
                {
                    // The index catches watchers of a layer the last solve read. The names catch
                    // watchers still waiting for a layer that was not found, or that knew it by
                    // its old name or path.
                    if (c.Watches(e.LayerIndex) || c.WatchesName(oldName) || c.WatchesName(newName) ||
                        c.WatchesName(oldPath) || c.WatchesName(newPath))
                        c.RequestExpire();
                }
            }
        }
    }
}
