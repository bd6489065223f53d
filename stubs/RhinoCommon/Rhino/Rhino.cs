// Stand-in for RhinoCommon's application and document: in-memory object and layer tables (one "Default" layer),
// model units (millimetres) and tolerance, unit scales, the console for RhinoApp.WriteLine and an Idle event that the
// host raises. Layers can be added (unique name under their parent), modified, found by "Parent::Child" path and
// carry a user dictionary; the document keeps its text entries and one dimension style; HostUtils tells the OS.
// GetObject answers with the document's selected objects that pass its filters (in selection order), else cancels;
// the one view captures a blank bitmap of the asked size.
// The dimension-style table can add, find and modify styles; the document carries the annotation-scaling flags.
// The document knows its .3dm path; plug-ins register themselves when made and are found by id (PlugIn.Find, PathFromId).
// Commands carry their style attribute and an empty help page.
// The document knows its .3dm path (SaveAs records it and raises BeginSaveDocument; no file is written), page units,
// numbered undo records (nothing is recorded) and a runtime serial number; changing model units scales the objects
// when asked. A new document raises NewDocument; adding, replacing and modifying objects and adding or modifying
// layers raise their events. Text entries may have no section. The stand-in host runs Rhino's light theme and has no
// main window (RhinoEtoApp.MainWindow is null).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;

        /// <summary>Raised by the host when it has nothing else to do.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);

        /// <summary>The Rhino version this stand-in plays.</summary>
        public static Version Version { get; } = new Version(8, 0);

        /// <summary>Lets the host catch up: here, flushes the console.</summary>
        public static void Wait() => Console.Out.Flush();

        /// <summary>Runs a registered command by its English name.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var name = (script ?? "").Trim().TrimStart('_', '-', '!', ' ');
            var command = Commands.Command.Registry.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command == null) { if (echo) WriteLine("Unknown command: " + name); return false; }
            var result = command.Run(RhinoDoc.ActiveDoc, Commands.RunMode.Scripted);
            if (echo) WriteLine(name + ": " + result);
            return result == Commands.Result.Success;
        }
    }

    public enum UnitSystem : byte { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9 }

    public static class RhinoMath
    {
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        /// <summary>The factor that turns a length in one unit into the other.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Metres(from) / Metres(to);

        static double Metres(UnitSystem u) =>
            u == UnitSystem.Millimeters ? 0.001 : u == UnitSystem.Centimeters ? 0.01 : u == UnitSystem.Inches ? 0.0254 : u == UnitSystem.Feet ? 0.3048 : 1.0;
        public const double ZeroTolerance = 2.3283064365386963e-10;
    }

    public class RhinoDoc
    {
        private static RhinoDoc _active;

        public static RhinoDoc ActiveDoc { get => _active; set => _active = value; }

        public static RhinoDoc CreateHeadless(string file)
        {
            var doc = new RhinoDoc();
            if (_active == null) _active = doc;
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; } = new LayerTable();
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.01;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;
        public DimStyleTable DimStyles { get; } = new DimStyleTable();
        public bool ModelSpaceAnnotationScalingEnabled { get; set; }
        public bool LayoutSpaceAnnotationScalingEnabled { get; set; }

        private RhinoDoc() { Objects = new ObjectTable(this); }
        public Rhino.DocObjects.Tables.StringTable Strings { get; } = new Rhino.DocObjects.Tables.StringTable();
        /// <summary>The .3dm file the document was opened from or saved to; null when never saved.</summary>
        public string Path { get; set; }

        private static uint _serials, _undoRecords;
        public uint RuntimeSerialNumber { get; } = ++_serials;
        public UnitSystem PageUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAngleToleranceDegrees
        {
            get => ModelAngleToleranceRadians * 180 / Math.PI;
            set => ModelAngleToleranceRadians = value * Math.PI / 180;
        }
        public Rhino.DocObjects.Tables.ViewTable Views { get; } = new Rhino.DocObjects.Tables.ViewTable();

        /// <summary>Sets the model units; with scale, the objects are scaled to keep their real size.</summary>
        public void AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
        {
            var factor = Transform.Scale(Point3d.Origin, RhinoMath.UnitScale(ModelUnitSystem, newUnitSystem));
            if (scale) foreach (var obj in Objects) obj.Geometry.Transform(factor);
            ModelUnitSystem = newUnitSystem;
        }

        /// <summary>Sets the page units (there are no page objects to scale here).</summary>
        public void AdjustPageUnitSystem(UnitSystem newUnitSystem, bool scale) => PageUnitSystem = newUnitSystem;

        public uint BeginUndoRecord(string description) => ++_undoRecords;
        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber != 0;

        /// <summary>Raises BeginSaveDocument, then records the path (no .3dm is written).</summary>
        public bool SaveAs(string file3dmPath)
        {
            BeginSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, file3dmPath));
            Path = file3dmPath;
            return true;
        }

        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject, DeleteRhinoObject, UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<Rhino.DocObjects.Tables.LayerTableEventArgs> LayerTableEvent;

        internal static void Raise(RhinoObjectEventArgs e) => AddRhinoObject?.Invoke(e.TheObject.Document, e);
        internal static void Raise(RhinoReplaceObjectEventArgs e) => ReplaceRhinoObject?.Invoke(e.NewRhinoObject.Document, e);
        internal static void Raise(RhinoModifyObjectAttributesEventArgs e) => ModifyObjectAttributes?.Invoke(e.RhinoObject.Document, e);
        internal static void Raise(Rhino.DocObjects.Tables.LayerTableEventArgs e) => LayerTableEvent?.Invoke(null, e);
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc document) { Document = document; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        public DocumentOpenEventArgs(RhinoDoc document, string fileName, bool merge) : base(document) { FileName = fileName; Merge = merge; }
        public string FileName { get; }
        public bool Merge { get; }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        public DocumentSaveEventArgs(RhinoDoc document, string fileName) : base(document) { FileName = fileName; }
        public string FileName { get; }
    }
}

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2, Auto = 3 }
    public enum TextVerticalAlignment { Top = 0, MiddleOfTop = 1, BottomOfTop = 2, Middle = 3, MiddleOfBottom = 4, Bottom = 5, BottomOfBoundingBox = 6 }

    public class ObjectAttributes
    {
        internal readonly Dictionary<string, string> UserStrings = new Dictionary<string, string>();
        public string Name { get; set; }
        public Guid ObjectId { get; internal set; }
        public int LayerIndex { get; set; }
        public int WireDensity { get; set; } = 1;
        public bool SetUserString(string key, string value) { UserStrings[key] = value; return true; }
        public string GetUserString(string key) => UserStrings.TryGetValue(key, out string v) ? v : null;
        public bool DeleteUserString(string key) => UserStrings.Remove(key);

        /// <summary>A copy with its own user strings.</summary>
        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            typeof(ObjectAttributes).GetField(nameof(UserStrings), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(copy, new Dictionary<string, string>(UserStrings));
            return copy;
        }
        public ObjectColorSource ColorSource { get; set; }
        public System.Drawing.Color ObjectColor { get; set; }
    }

    public class Layer
    {
        public string Name { get; set; }
        public int Index { get; internal set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public bool IsDeleted { get; internal set; }
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Black;
        public System.Drawing.Color PlotColor { get; set; } = System.Drawing.Color.Black;
        public Rhino.Collections.ArchivableDictionary UserDictionary { get; } = new Rhino.Collections.ArchivableDictionary();
        internal Rhino.DocObjects.Tables.LayerTable Table;
        /// <summary>"Parent::Child" path; the name alone outside a table.</summary>
        public string FullPath => Table?.FullPath(this) ?? Name;
    }

    public class Font
    {
        public Font(string familyName) { FamilyName = familyName; }
        public string FamilyName { get; }
    }


    /// <summary>A dimension style: its name, id and the text settings the plug-in sets.</summary>
    public class DimensionStyle
    {
        public string Name { get; set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public bool IsReference { get; set; }
        public double TextHeight { get; set; } = 1.0;
        public double DimensionScale { get; set; } = 1.0;
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public TextVerticalAlignment TextVerticalAlignment { get; set; }
        public Font Font { get; set; } = new Font("Arial");
        public DimensionStyle Duplicate() { var d = (DimensionStyle)MemberwiseClone(); d.Id = Guid.NewGuid(); d.Index = -1; return d; }
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc; Geometry = geometry; Attributes = attributes ?? new ObjectAttributes();
            Attributes.ObjectId = Id;
        }

        public Guid Id { get; internal set; } = Guid.NewGuid();
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; internal set; }
        public string Name => Attributes.Name;
        /// <summary>True once the object has left its document's table (deleted or replaced).</summary>
        public bool IsDeleted => Document?.Objects.FindId(Id) != this;
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        public RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        public RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject) { OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
        public Guid ObjectId => NewRhinoObject.Id;
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        public RhinoModifyObjectAttributesEventArgs(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        { RhinoObject = obj; OldAttributes = oldAttributes; NewAttributes = newAttributes; }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }

    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, SubD = 0x40000, PolysrfFilter = 0x200000,
        Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF,
    }

    /// <summary>Which objects a table walk gives: here only the type filter and deleted objects (none are kept) count.</summary>
    public class ObjectEnumeratorSettings
    {
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool ReferenceObjects { get; set; } = true;

        /// <summary>True when the geometry's type is in the filter; a Brep also passes the surface and polysurface filters.</summary>
        internal static bool Passes(ObjectType filter, GeometryBase g)
        {
            var t = g?.ObjectType ?? ObjectType.None;
            if (t == ObjectType.Brep || t == ObjectType.Extrusion) t |= ObjectType.Brep | ObjectType.Surface | ObjectType.PolysrfFilter;
            return (filter & t) != 0;
        }
    }

    /// <summary>A reference to a document object, as a pick answers it.</summary>
    public class ObjRef
    {
        private readonly RhinoObject _obj;
        public ObjRef(RhinoObject obj) { _obj = obj; }
        public Guid ObjectId => _obj.Id;
        public RhinoObject Object() => _obj;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _objects.Count;

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var obj = new RhinoObject(_doc, geometry, attributes);
            _objects.Add(obj);
            RhinoDoc.Raise(new RhinoObjectEventArgs(obj));
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => brep == null ? Guid.Empty : Add(brep, attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => curve == null ? Guid.Empty : Add(curve, attributes);
        public bool Delete(Guid objectId, bool quiet) => _objects.RemoveAll(o => o.Id == objectId) > 0;

        private readonly List<Guid> _selected = new List<Guid>();

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            _objects.Where(o => ObjectEnumeratorSettings.Passes(settings.ObjectTypeFilter, o.Geometry)).ToList();

        /// <summary>The selected objects in the order they were selected.</summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            _selected.Select(FindId).Where(o => o != null).ToList();

        public bool Select(Guid objectId)
        {
            if (FindId(objectId) == null) return false;
            if (!_selected.Contains(objectId)) _selected.Add(objectId);
            return true;
        }

        public int UnselectAll() { int n = _selected.Count; _selected.Clear(); return n; }

        /// <summary>Gives the object new attributes (a copy, keeping its id) and raises ModifyObjectAttributes.</summary>
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null || !_objects.Contains(obj)) return false;
            var old = obj.Attributes;
            obj.Attributes = newAttributes.Duplicate();
            obj.Attributes.ObjectId = obj.Id;
            RhinoDoc.Raise(new RhinoModifyObjectAttributesEventArgs(obj, old, obj.Attributes));
            return true;
        }

        /// <summary>Puts new geometry under the same id and attributes and raises ReplaceRhinoObject.</summary>
        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes)
        {
            int i = _objects.FindIndex(o => o.Id == objectId);
            if (i < 0 || geometry == null) return false;
            var old = _objects[i];
            var obj = new RhinoObject(_doc, geometry, old.Attributes) { Id = objectId };
            obj.Attributes.ObjectId = objectId;
            _objects[i] = obj;
            RhinoDoc.Raise(new RhinoReplaceObjectEventArgs(old, obj));
            return true;
        }
    }

    /// <summary>The document's views: one, the active view.</summary>
    public class ViewTable
    {
        public Rhino.Display.RhinoView ActiveView { get; } = new Rhino.Display.RhinoView();
        public void Redraw() { }
    }

    public class DimStyleTable
    {
        private readonly List<DimensionStyle> _styles = new List<DimensionStyle> { new DimensionStyle { Name = "Default", Index = 0 } };

        public DimensionStyle Current => _styles[0];
        public int Count => _styles.Count;
        public DimensionStyle this[int index] => _styles[index];

        /// <summary>The style with this name (any case); null when there is none.</summary>
        public DimensionStyle Find(string name, bool ignoreDeleted) => _styles.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        public int Add(DimensionStyle dimstyle, bool reference)
        {
            if (dimstyle == null || Find(dimstyle.Name, true) != null) return -1;
            dimstyle.Index = _styles.Count; dimstyle.IsReference = reference; _styles.Add(dimstyle);
            return dimstyle.Index;
        }

        /// <summary>Replaces the style with this id by the new settings; false when there is none.</summary>
        public bool Modify(DimensionStyle newSettings, Guid dimstyleId, bool quiet)
        {
            int i = _styles.FindIndex(d => d.Id == dimstyleId);
            if (i < 0) return false;
            newSettings.Index = i; _styles[i] = newSettings;
            return true;
        }
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new List<Layer> { new Layer { Name = "Default" } };

        public int CurrentLayerIndex { get; set; }

        /// <summary>The layer with this name (any case); null when there is none.</summary>
        public Layer FindName(string layerName) => _layers.FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        public Layer FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;

        public int Count => _layers.Count;
        public Layer this[int index] => _layers[index];

        /// <summary>Adds a copy of the layer; its index, or -1 when the name is taken under the same parent.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name)) return -1;
            if (_layers.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            layer.Index = _layers.Count;
            _layers.Add(layer);
            layer.Table = this;
            RhinoDoc.Raise(new LayerTableEventArgs(LayerTableEventType.Added, layer.Index, null, layer));
            return layer.Index;
        }

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (newSettings == null || layerIndex < 0 || layerIndex >= _layers.Count) return false;
            var old = _layers[layerIndex];
            newSettings.Index = layerIndex; _layers[layerIndex] = newSettings;
            newSettings.Table = this;
            RhinoDoc.Raise(new LayerTableEventArgs(LayerTableEventType.Modified, layerIndex, old, newSettings));
            return true;
        }

        /// <summary>The layer whose "Parent::Child" path matches (any case); notFoundReturnValue when none does.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var hit = _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(FullPath(l), layerPath, StringComparison.OrdinalIgnoreCase));
            return hit?.Index ?? notFoundReturnValue;
        }

        internal string FullPath(Layer l)
        {
            var parent = l.ParentLayerId == Guid.Empty ? null : _layers.FirstOrDefault(p => p.Id == l.ParentLayerId);
            return parent == null ? l.Name : FullPath(parent) + "::" + l.Name;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum LayerTableEventType { Added, Deleted, Undeleted, Modified, Sorted, Current }

    public class LayerTableEventArgs : EventArgs
    {
        public LayerTableEventArgs(LayerTableEventType type, int index, Layer oldState, Layer newState)
        { EventType = type; LayerIndex = index; OldState = oldState; NewState = newState; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
        public Layer OldState { get; }
        public Layer NewState { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's text entries by section and key.</summary>
    public class StringTable
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        public string SetString(string section, string entry, string value)
        {
            _values.TryGetValue(section + "\\" + entry, out string old);
            _values[section + "\\" + entry] = value;
            return old;
        }
        public string GetValue(string section, string entry) => _values.TryGetValue(section + "\\" + entry, out string v) ? v : null;
        /// <summary>An entry without a section.</summary>
        public string SetString(string key, string value) { _values.TryGetValue(key, out string old); _values[key] = value; return old; }
        public string GetValue(string key) => _values.TryGetValue(key, out string v) ? v : null;
        public void Delete(string section, string entry) => _values.Remove(section + "\\" + entry);
        public int Count => _values.Count;
        public string GetKey(int i) => _values.Keys.ElementAt(i);
        public string GetValue(int i) => _values.Values.ElementAt(i);
    }

}

namespace Rhino.Collections
{
    /// <summary>Named values kept with geometry or a layer.</summary>
    public class ArchivableDictionary
    {
        readonly Dictionary<string, object> _d = new Dictionary<string, object>();
        public int Count => _d.Count;
        public bool ContainsKey(string key) => _d.ContainsKey(key);
        public bool Set(string key, string val) { _d[key] = val; return true; }
        public bool Set(string key, double val) { _d[key] = val; return true; }
        public bool Set(string key, int val) { _d[key] = val; return true; }
        public bool Set(string key, bool val) { _d[key] = val; return true; }
        public string GetString(string key) => _d.TryGetValue(key, out object v) ? v as string : null;
        public bool TryGetString(string key, out string value) { value = GetString(key); return value != null; }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure, UnknownCommand }
    public enum RunMode { Interactive, Scripted }

    /// <summary>A command; constructing it registers it, as Rhino does when it loads a plug-in.</summary>
    public abstract class Command
    {
        internal static readonly List<Command> Registry = new List<Command>();

        protected Command() { Registry.Add(this); }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

        /// <summary>The command's help page; none here.</summary>
        protected virtual string CommandContextHelpUrl => "";
    }

    [Flags]
    public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

    /// <summary>How Rhino treats a command (hidden from the command list, runs scripts, ...).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { Styles = styles; }
        public Style Styles { get; }
    }
}

namespace Rhino.PlugIns
{
    /// <summary>A plug-in; constructing it registers it with its assembly, as Rhino does when it loads the .rhp.
    /// Its Id is the assembly's Guid attribute, as in Rhino.</summary>
    public abstract class PlugIn
    {
        private static readonly List<PlugIn> Loaded = new List<PlugIn>();

        protected PlugIn() { Loaded.Add(this); }

        public System.Reflection.Assembly Assembly => GetType().Assembly;
        public Guid Id => Guid.TryParse(Assembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false)
            .Cast<System.Runtime.InteropServices.GuidAttribute>().FirstOrDefault()?.Value, out Guid id) ? id : Guid.Empty;

        public static PlugIn Find(Guid pluginId) => Loaded.FirstOrDefault(p => p.Id == pluginId);

        /// <summary>The file the plug-in with this id was loaded from; null when it is not loaded.</summary>
        public static string PathFromId(Guid pluginId) => Find(pluginId)?.Assembly.Location;
    }
}

namespace Rhino.UI
{
    /// <summary>Rhino's Eto application: the stand-in host has no main window.</summary>
    public static class RhinoEtoApp
    {
        public static Eto.Forms.Window MainWindow => null;
    }

    public static class DrawingUtilities
    {
        /// <summary>A blank bitmap of the asked size (the stand-in does not rasterise SVG).</summary>
        public static System.Drawing.Bitmap BitmapFromSvg(string svg, int width, int height) => new System.Drawing.Bitmap(width, height);
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningOnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
        /// <summary>The stand-in host runs Rhino's light theme.</summary>
        public static bool RunningInDarkMode => false;
    }
}

namespace Rhino.Input
{
    /// <summary>What an interactive get answered.</summary>
    public enum GetResult { NoResult, Cancel, Nothing, Option, Number, Point, Object, String }
}

namespace Rhino.Input.Custom
{
    public delegate bool GetObjectGeometryFilter(Rhino.DocObjects.RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    /// <summary>Asks for document objects: answers with the active document's selected objects that pass the filters,
    /// in selection order (one for Get, up to the maximum for GetMultiple, 0 meaning any number); none: Cancel.</summary>
    public class GetObject
    {
        private readonly List<Rhino.DocObjects.ObjRef> _objects = new List<Rhino.DocObjects.ObjRef>();
        private GetObjectGeometryFilter _filter;
        private bool _preSelect = true;

        public string CommandPrompt { get; private set; }
        public Rhino.DocObjects.ObjectType GeometryFilter { get; set; } = Rhino.DocObjects.ObjectType.AnyObject;
        public bool SubObjectSelect { get; set; }
        public bool GroupSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; }
        public int ObjectCount => _objects.Count;

        public void SetCommandPrompt(string prompt) => CommandPrompt = prompt;
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _filter = filter;
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;
        public Rhino.DocObjects.ObjRef Object(int index) => _objects[index];
        public Rhino.Input.GetResult Get() => Answer(1);
        public Rhino.Input.GetResult GetMultiple(int minimumNumber, int maximumNumber) => Answer(maximumNumber);

        private Rhino.Input.GetResult Answer(int max)
        {
            _objects.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (_preSelect && doc != null)
                _objects.AddRange(doc.Objects.GetSelectedObjects(false, false)
                    .Where(o => Rhino.DocObjects.ObjectEnumeratorSettings.Passes(GeometryFilter, o.Geometry))
                    .Where(o => _filter == null || _filter(o, o.Geometry, new ComponentIndex()))
                    .Take(max > 0 ? max : int.MaxValue).Select(o => new Rhino.DocObjects.ObjRef(o)));
            return _objects.Count > 0 ? Rhino.Input.GetResult.Object : Rhino.Input.GetResult.Cancel;
        }
    }
}

namespace Rhino.Display
{
    /// <summary>A viewport window: nothing is drawn, a capture is a blank bitmap of the asked size.</summary>
    public class RhinoView
    {
        public void Redraw() { }
        public System.Drawing.Bitmap CaptureToBitmap(System.Drawing.Size size) => new System.Drawing.Bitmap(size.Width, size.Height);
    }
}
