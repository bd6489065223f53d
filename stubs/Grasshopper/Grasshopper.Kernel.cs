// Stand-in for Grasshopper's component machinery: document objects, parameters, data access and the solution loop.
// What Grasshopper does in its canvas and solver is done here plainly, without UI: inputs are collected from wires
// or persistent data (flattened into one branch when the input's DataMapping says Flatten), components solve once per
// iteration (item access: longest-list matching), outputs are stored. Instances.DocumentServer lists the documents made.
// The document raises SolutionStart/SolutionEnd around each pass (SolutionDepth 1 inside it); active objects can be
// locked and give their most severe runtime message level; GH_PersistentParam is the base the code casts to.
// A wire added to a parameter raises its ObjectChanged (Sources) and makes it a recipient of the source; while
// GH_Document.EnableSolutions is false no solution starts; SolutionDepth is 1 while solving. The host has no canvas
// (Instances.ActiveCanvas is null); setting GH_Document.Context tells every object through DocumentContextChanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_LoadingInstruction { Proceed, Abort }
    public enum GH_DataMapping { None, Flatten, Graft }
    public enum GH_DocumentContext { None, Loaded, Unloaded, Open, Close, Lock, Unlock }
    public enum GH_ObjectEventType { NickName, Icon, Sources, Layout, Enabled, Preview, Custom }

    public class GH_ObjectChangedEventArgs : EventArgs
    {
        public GH_ObjectChangedEventArgs(IGH_DocumentObject sender, GH_ObjectEventType type) { Sender = sender; Type = type; }
        public IGH_DocumentObject Sender { get; }
        public GH_ObjectEventType Type { get; }
    }

    public delegate void GH_ObjectChangedEventHandler(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e);

    [Flags]
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8 }

    public interface IGH_DocumentObject
    {
        string Name { get; }
        string NickName { get; set; }
        Guid InstanceGuid { get; }
        IGH_Attributes Attributes { get; }
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        event GH_ObjectChangedEventHandler ObjectChanged;
    }

    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes GetTopLevel { get; }
        PointF InputGrip { get; }
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        void ExpireLayout();
        void PerformLayout();
        void RenderToCanvas(GUI.Canvas.GH_Canvas canvas, GUI.Canvas.GH_CanvasChannel channel);
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        string Description { get; }
        string TypeName { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_DataMapping DataMapping { get; set; }
        IList<IGH_Param> Sources { get; }
        int SourceCount { get; }
        IGH_Structure VolatileData { get; }
        void AddSource(IGH_Param source);
        void CollectData();
        void AddVolatileData(GH_Path path, object data);
    }

    /// <summary>An object that solves: its lock and the runtime messages of its last solution.</summary>
    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    /// <summary>A tree of plain values (DataTree&lt;T&gt;) handed to an output.</summary>
    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        IEnumerable Branch(GH_Path path);
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document Document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            CreateAttributes();
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
            set => m_attributes = value;
        }

        public abstract void CreateAttributes();

        public virtual GH_Document OnPingDocument() => Document;

        /// <summary>Called by GH_Document.AddObject once the object is in the document.</summary>
        public virtual void AddedToDocument(GH_Document document) { }

        /// <summary>Called when the object leaves its document.</summary>
        public virtual void RemovedFromDocument(GH_Document document) { }

        /// <summary>Called when the document is loaded, unloaded, opened or closed.</summary>
        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }

        public event GH_ObjectChangedEventHandler ObjectChanged;
        protected void OnObjectChanged(GH_ObjectEventType type) => ObjectChanged?.Invoke(this, new GH_ObjectChangedEventArgs(this, type));

        /// <summary>Marks the object expired; with recompute, the document solves again (when not already solving).</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            if (recompute) Document?.NewSolution(false);
        }

        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;

        /// <summary>Fills the object's context menu.</summary>
        public virtual bool AppendMenuItems(ToolStripDropDown menu) => true;

        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var separator = new ToolStripSeparator();
            menu.Items.Add(separator);
            return separator;
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => _messages.Add((level, text));
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        public virtual void ClearRuntimeMessages() => _messages.Clear();
        public bool Locked { get; set; }
        /// <summary>The most severe level among the messages; Blank when there are none.</summary>
        public GH_RuntimeMessageLevel RuntimeMessageLevel => _messages.Select(m => m.Level).DefaultIfEmpty(GH_RuntimeMessageLevel.Blank).Max();
    }

    /// <summary>A parameter: its persistent data, the wires into it and the data it holds after a solution.</summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param where T : class, IGH_Goo
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        internal IGH_DocumentObject OwnerComponent;

        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory) { Access = access; }

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public IList<IGH_Param> Sources => _sources;
        public int SourceCount => _sources.Count;
        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();
        public GH_Structure<T> VolatileData { get; } = new GH_Structure<T>();
        IGH_Structure IGH_Param.VolatileData => VolatileData;
        public virtual string TypeName => typeof(T).Name;

        public override void CreateAttributes() => m_attributes = new GH_LinkedParamAttributes(this, OwnerComponent);

        public void AddSource(IGH_Param source) { if (!_sources.Contains(source)) { _sources.Add(source); OnObjectChanged(GH_ObjectEventType.Sources); } }
        public void RemoveAllSources() => _sources.Clear();

        /// <summary>The parameters in the document wired to this one.</summary>
        public IList<IGH_Param> Recipients => (OnPingDocument()?.Objects ?? new List<IGH_DocumentObject>())
            .SelectMany(o => o is IGH_Component c ? c.Params.Input : o is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>())
            .Where(p => p.Sources.Contains(this)).ToList();

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values) PersistentData.Append(Convert(v), new GH_Path(0));
        }

        public void SetPersistentData(IGH_Structure data)
        {
            PersistentData.Clear();
            foreach (var path in data.Paths)
                foreach (var v in data.get_Branch(path)) PersistentData.Append(Convert(v), path);
        }

        /// <summary>Converts any value or goo into this parameter's goo; null when it cannot.</summary>
        protected virtual T Convert(object value)
        {
            if (value == null) return null;
            if (value is T t) return t;
            if (typeof(T).IsAbstract || typeof(T).IsInterface) return GH_Convert.ToGoo(value) as T;
            return GH_Convert.TryConvert(value, typeof(T), out var r) ? (T)r : null;
        }

        public void AddVolatileData(GH_Path path, object data) => VolatileData.Append(Convert(data), path);

        /// <summary>Fills VolatileData from the wires, else from the persistent data.</summary>
        public virtual void CollectData()
        {
            VolatileData.Clear();
            bool flat = DataMapping == GH_DataMapping.Flatten;
            if (_sources.Count == 0)
            {
                foreach (var path in PersistentData.Paths) VolatileData.AppendRange(PersistentData.get_DataList(path), flat ? new GH_Path(0) : path);
                return;
            }
            foreach (var source in _sources)
                foreach (var path in source.VolatileData.Paths)
                    foreach (var v in source.VolatileData.get_Branch(path))
                    {
                        var item = Convert(v);
                        if (v != null && item == null)
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {((IGH_Goo)v).TypeName} to {TypeName}");
                        VolatileData.Append(item, flat ? new GH_Path(0) : path);
                    }
        }
    }

    /// <summary>A parameter that keeps data set on it (Grasshopper's base of the standard parameters).</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory, access) { }
    }

    public class GH_SolutionEventArgs : EventArgs
    {
        public GH_SolutionEventArgs(GH_Document document) { Document = document; }
        public GH_Document Document { get; }
    }

    public delegate void GH_ScheduleDelegate(GH_Document doc);

    /// <summary>Holds the objects and solves them in wire order.</summary>
    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> _scheduled = new List<GH_ScheduleDelegate>();
        private bool _solving;

        public GH_Document() { Instances.Documents.Add(this); }

        public string FilePath { get; set; }
        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public bool HasScheduledSolution => _scheduled.Count > 0;
        /// <summary>1 while the objects are being solved, else 0.</summary>
        public int SolutionDepth { get; private set; }
        /// <summary>Raised before and after each pass over the objects (scheduled callbacks run after SolutionEnd).</summary>
        public event EventHandler<GH_SolutionEventArgs> SolutionStart, SolutionEnd;
        /// <summary>While false, no solution starts.</summary>
        public static bool EnableSolutions { get; set; } = true;

        private GH_DocumentContext _context;
        /// <summary>Loaded, Close, …; setting it tells every object (DocumentContextChanged).</summary>
        public GH_DocumentContext Context
        {
            get => _context;
            set { _context = value; foreach (var o in _objects.OfType<GH_DocumentObject>().ToList()) o.DocumentContextChanged(this, value); }
        }

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (obj is GH_DocumentObject d) d.Document = this;
            _objects.Add(obj);
            (obj as GH_DocumentObject)?.AddedToDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Adds the object (the index, a place in Grasshopper's draw order, is not kept here).</summary>
        public bool AddObject(IGH_DocumentObject obj, bool update, int index) => AddObject(obj, update);

        /// <summary>The top-level object with this instance id; null when it is not in the document.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly) => _objects.FirstOrDefault(o => o.InstanceGuid == id);

        /// <summary>Runs the callback and a new solution after the current one (no timers).</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            if (callback != null) _scheduled.Add(callback);
        }

        public void NewSolution(bool expireAllObjects)
        {
            if (_solving || !EnableSolutions) return;
            _solving = true;
            try
            {
                for (int round = 0; round < 10; round++)
                {
                    SolutionStart?.Invoke(this, new GH_SolutionEventArgs(this));
                    SolutionDepth = 1;
                    foreach (var obj in WireOrder())
                    {
                        if (obj is GH_Component c) c.Solve();
                        else if (obj is IGH_Param p) p.CollectData();
                    }
                    SolutionDepth = 0;
                    SolutionEnd?.Invoke(this, new GH_SolutionEventArgs(this));
                    if (_scheduled.Count == 0) break;
                    var callbacks = _scheduled.ToList();
                    _scheduled.Clear();
                    foreach (var cb in callbacks) cb(this);
                }
            }
            finally { _solving = false; }
        }

        private static IGH_DocumentObject TopLevel(IGH_Param p) => p.Attributes?.GetTopLevel?.DocObject ?? p;

        private List<IGH_DocumentObject> WireOrder()
        {
            var order = new List<IGH_DocumentObject>();
            var seen = new HashSet<IGH_DocumentObject>();
            void Visit(IGH_DocumentObject obj)
            {
                if (!seen.Add(obj)) return;
                var inputs = obj is GH_Component c ? c.Params.Input : obj is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
                foreach (var input in inputs)
                    foreach (var source in input.Sources) Visit(TopLevel(source));
                order.Add(obj);
            }
            foreach (var obj in _objects) Visit(obj);
            return order;
        }
    }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string Version => null;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}

namespace Grasshopper
{
    /// <summary>Grasshopper's globals: the document server lists every document made in this session.</summary>
    public static class Instances
    {
        internal static readonly List<Kernel.GH_Document> Documents = new List<Kernel.GH_Document>();
        public static IEnumerable<Kernel.GH_Document> DocumentServer => Documents;
        /// <summary>The canvas on screen: none in the stand-in host.</summary>
        public static GUI.Canvas.GH_Canvas ActiveCanvas { get; set; }
    }
}
