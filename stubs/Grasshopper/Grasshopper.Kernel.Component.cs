// Stand-in for Grasshopper's GH_Component: parameter registration (standard or ready-made parameters) and the
// per-iteration solve (see GH_Document).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        /// <summary>
        /// This stub only calls AppendAdditionalComponentMenuItems and returns true. Grasshopper's
        /// own AppendMenuItems first fills the menu with its standard component items, such as the
        /// nickname box, Preview, Enable and Bake, and then calls
        /// AppendAdditionalComponentMenuItems, so a menu built here holds only the items a
        /// component adds itself.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        /// <summary>One solution of this component: collect, check, iterate, store.</summary>
        internal void Solve()
        {
            ClearRuntimeMessages();
            foreach (var p in Params.Input) p.CollectData();
            foreach (var p in Params.Output) p.VolatileData.Clear();
            bool missing = false;
            foreach (var p in Params.Input)
                if (!p.Optional && p.VolatileData.IsEmpty)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
                    missing = true;
                }
            if (missing) return;

            BeforeSolveInstance();
            var da = new GH_DataAccess(this);
            int branches = Math.Max(1, Params.Input.Where(p => p.Access != GH_ParamAccess.tree).Select(p => p.VolatileData.Paths.Count).DefaultIfEmpty(1).Max());
            for (int b = 0; b < branches; b++)
            {
                da.SelectBranch(b);
                for (int i = 0; i < da.IterationsInBranch; i++)
                {
                    da.SelectItem(i);
                    try { SolveInstance(da); }
                    catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
                    da.Iteration++;
                }
            }
            AfterSolveInstance();
        }

        /// <summary>The base of the input parameter manager (the code casts to it to reach Param).</summary>
        public abstract class GH_ParamManager
        {
            public abstract IGH_Param Param(int index);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            private readonly GH_Component _owner;
            internal GH_InputParamManager(GH_Component owner) { _owner = owner; }

            public IGH_Param this[int index] => _owner.Params.Input[index];
            public int ParamCount => _owner.Params.Input.Count;
            public override IGH_Param Param(int index) => _owner.Params.Input[index];

            private int Add<T>(GH_Param<T> p, GH_ParamAccess access, object @default) where T : class, IGH_Goo
            {
                p.Access = access;
                p.OwnerComponent = _owner;
                p.CreateAttributes();
                if (@default != null) p.SetPersistentData(@default);
                _owner.Params.Input.Add(p);
                return _owner.Params.Input.Count - 1;
            }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(name, nickname, description), access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new Param_String(name, nickname, description), access, @default);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(name, nickname, description), access, null);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(name, nickname, description), access, @default);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(name, nickname, description), access, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(name, nickname, description), access, @default);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(name, nickname, description), access, null);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(name, nickname, description), access, @default);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Colour(name, nickname, description), access, null);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Brep(name, nickname, description), access, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(name, nickname, description), access, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Plane(name, nickname, description), access, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Rhino.Geometry.Plane @default) => Add(new Param_Plane(name, nickname, description), access, @default);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(name, nickname, description), access, null);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(name, nickname, description), access, null);

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
                => AddReady(_owner, _owner.Params.Input, parameter, name, nickname, description, access);
        }

        /// <summary>
        /// Here the output manager does not derive from GH_ParamManager and has no Param(int) or
        /// ParamCount, so code that casts an output manager to GH_ParamManager fails in this stub.
        /// In Grasshopper, both the input and the output manager share that base and expose those
        /// members.
        /// </summary>
        public class GH_OutputParamManager
        {
            private readonly GH_Component _owner;
            internal GH_OutputParamManager(GH_Component owner) { _owner = owner; }

            public IGH_Param this[int index] => _owner.Params.Output[index];

            private int Add<T>(GH_Param<T> p, GH_ParamAccess access) where T : class, IGH_Goo
            {
                p.Access = access;
                p.OwnerComponent = _owner;
                p.CreateAttributes();
                _owner.Params.Output.Add(p);
                return _owner.Params.Output.Count - 1;
            }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_String(name, nickname, description), access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Number(name, nickname, description), access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Integer(name, nickname, description), access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Point(name, nickname, description), access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Plane(name, nickname, description), access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Boolean(name, nickname, description), access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Curve(name, nickname, description), access);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Brep(name, nickname, description), access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_GenericObject(name, nickname, description), access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Geometry(name, nickname, description), access);
            public int AddParameter<T>(GH_Param<T> parameter, string name, string nickname, string description, GH_ParamAccess access) where T : class, IGH_Goo
            {
                parameter.Name = name; parameter.NickName = nickname; parameter.Description = description;
                return Add(parameter, access);
            }
            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
                => AddReady(_owner, _owner.Params.Output, parameter, name, nickname, description, access);
        }

        /// <summary>Registers a ready-made parameter (any GH_Param) under the given names.</summary>
        static int AddReady(GH_Component owner, List<IGH_Param> list, IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
        {
            var p = (GH_DocumentObject)parameter;
            p.Name = name; p.NickName = nickname; p.Description = description; parameter.Access = access;
            parameter.GetType().GetField("OwnerComponent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(parameter, owner);
            p.CreateAttributes();
            list.Add(parameter);
            return list.Count - 1;
        }
    }

    /// <summary>What SolveInstance reads and writes: the current branch and item of each input (longest list).</summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _owner;
        private int _branch, _item;

        public GH_DataAccess(GH_Component owner) { _owner = owner; }

        public int Iteration { get; set; }
        public int IterationsInBranch { get; private set; }

        private static GH_Path PathOf(IGH_Param p, int branch)
        {
            var paths = p.VolatileData.Paths;
            return paths.Count == 0 ? null : paths[Math.Min(branch, paths.Count - 1)];
        }

        private IList Branch(int index)
        {
            var p = _owner.Params.Input[index];
            var path = PathOf(p, _branch);
            return path == null ? new List<IGH_Goo>() : p.VolatileData.get_Branch(path);
        }

        private GH_Path OutputPath(bool perIteration)
        {
            var driver = _owner.Params.Input.Where(p => p.Access != GH_ParamAccess.tree)
                .OrderByDescending(p => p.VolatileData.Paths.Count).FirstOrDefault();
            var path = (driver == null ? null : PathOf(driver, _branch)) ?? new GH_Path(_branch);
            return perIteration && IterationsInBranch > 1 ? path.AppendElement(_item) : path;
        }

        public void SelectBranch(int branch)
        {
            _branch = branch;
            IterationsInBranch = Math.Max(1, Enumerable.Range(0, _owner.Params.Input.Count)
                .Where(i => _owner.Params.Input[i].Access == GH_ParamAccess.item)
                .Select(i => Branch(i).Count).DefaultIfEmpty(1).Max());
        }

        public void SelectItem(int item) => _item = item;

        private static bool Cast<T>(object item, out T value)
        {
            value = default(T);
            if (item is T t) { value = t; return true; }
            if (item is IGH_Goo goo && goo.CastTo(out value)) return true;
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var branch = Branch(index);
            if (branch.Count == 0) return false;
            var item = branch[Math.Min(_item, branch.Count - 1)];
            if (item == null) return false;
            if (!Cast(item, out T value))
            {
                _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {((IGH_Goo)item).TypeName} to {typeof(T).Name}");
                return false;
            }
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var branch = Branch(index);
            if (branch.Count == 0) return false;
            foreach (var item in branch)
                if (item != null && Cast(item, out T value)) list.Add(value);
            return true;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            var data = _owner.Params.Input[index].VolatileData;
            tree = data as GH_Structure<T>;
            if (tree != null) return true;
            tree = new GH_Structure<T>();
            foreach (var path in data.Paths)
                foreach (var item in data.get_Branch(path))
                    if (Cast(item, out T value)) tree.Append(value, path);
            return true;
        }

        private readonly Dictionary<(int, int), int> _setAt = new Dictionary<(int, int), int>();

        /// <summary>Sets this iteration's item of the output; a second call in the same iteration replaces the first.</summary>
        public bool SetData(int paramIndex, object data)
        {
            var p = _owner.Params.Output[paramIndex];
            var path = OutputPath(false);
            p.AddVolatileData(path, data);
            var branch = p.VolatileData.get_Branch(path);
            if (_setAt.TryGetValue((paramIndex, Iteration), out int at) && at < branch.Count - 1)
            {
                branch[at] = branch[branch.Count - 1];
                branch.RemoveAt(branch.Count - 1);
            }
            else _setAt[(paramIndex, Iteration)] = branch.Count - 1;
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            var p = _owner.Params.Output[paramIndex];
            var path = OutputPath(true);
            if (data == null) return false;
            foreach (var item in data) p.AddVolatileData(path, item);
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_DataTree tree)
        {
            if (tree == null) return false;
            var p = _owner.Params.Output[paramIndex];
            foreach (var path in tree.Paths)
            {
                var branch = tree.Branch(path).Cast<object>().ToList();
                if (branch.Count == 0) EnsurePath(p, path);
                foreach (var item in branch) p.AddVolatileData(path, item);
            }
            return true;
        }

        private static void EnsurePath(IGH_Param p, GH_Path path)
        {
            p.AddVolatileData(path, null);
            p.VolatileData.get_Branch(path).Clear();
        }
    }
}
