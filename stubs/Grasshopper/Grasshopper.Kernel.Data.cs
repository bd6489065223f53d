// Stand-in for Grasshopper's data trees: paths and structures of goo, branch by branch in insertion order (AllData
// walks every branch).
// Append without a path adds to the last branch.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IEquatable<GH_Path>
    {
        public GH_Path(params int[] indices) { Indices = indices == null || indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone(); }

        public int[] Indices { get; }

        public GH_Path AppendElement(int index) => new GH_Path(Indices.Concat(new[] { index }).ToArray());

        public bool Equals(GH_Path other) => other != null && Indices.SequenceEqual(other.Indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    /// <summary>Non-generic view of a structure, used to hand data between parameters.</summary>
    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        int DataCount { get; }
        bool IsEmpty { get; }
        void Clear();
        /// <summary>Every item of every branch, in path order (nulls left out when skipNulls).</summary>
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    public class GH_Structure<T> : IGH_Structure, Kernel.IGH_DataTree where T : IGH_Goo
    {
        /// <summary>
        /// Paths are kept in the order they were first added, whereas Grasshopper's GH_Structure
        /// keeps its branches sorted by path, so Paths, Branches and AllData can come out in a
        /// different order than in Grasshopper.
        /// </summary>
        private readonly List<GH_Path> _paths = new List<GH_Path>();
        private readonly Dictionary<GH_Path, List<T>> _branches = new Dictionary<GH_Path, List<T>>();

        public IList<GH_Path> Paths => _paths.AsReadOnly();
        public IList<List<T>> Branches => _paths.Select(p => _branches[p]).ToList();
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public int PathCount => _paths.Count;
        public bool IsEmpty => DataCount == 0;

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var list))
            {
                list = new List<T>();
                _branches[path] = list;
                _paths.Add(path);
            }
            return list;
        }

        public List<T> get_DataList(GH_Path path) => _branches.TryGetValue(path, out var list) ? list : null;
        public IList get_Branch(GH_Path path) => get_DataList(path);
        public bool PathExists(GH_Path path) => _branches.ContainsKey(path);
        IEnumerable Kernel.IGH_DataTree.Branch(GH_Path path) => get_DataList(path);

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        /// <summary>Appends to the last branch, or to {0} when there is none.</summary>
        public void Append(T data) => Append(data, _paths.Count > 0 ? _paths[_paths.Count - 1] : new GH_Path(0));
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public void Clear()
        {
            _paths.Clear();
            _branches.Clear();
        }

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
            _paths.SelectMany(p => _branches[p]).Where(x => !skipNulls || x != null).Cast<IGH_Goo>();
    }
}

namespace Grasshopper
{
    using Grasshopper.Kernel.Data;

    /// <summary>Data tree of plain values, as scripts and components build it before handing it to an output.</summary>
    public class DataTree<T> : Kernel.IGH_DataTree
    {
        /// <summary>
        /// As in GH_Structure above, branches stay in insertion order here rather than sorted by
        /// path as in Grasshopper's DataTree.
        /// </summary>
        private readonly List<GH_Path> _paths = new List<GH_Path>();
        private readonly Dictionary<GH_Path, List<T>> _branches = new Dictionary<GH_Path, List<T>>();

        public IList<GH_Path> Paths => _paths.AsReadOnly();

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var list))
            {
                list = new List<T>();
                _branches[path] = list;
                _paths.Add(path);
            }
            return list;
        }

        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public List<T> Branch(GH_Path path) => _branches.TryGetValue(path, out var list) ? list : null;

        IEnumerable Kernel.IGH_DataTree.Branch(GH_Path path) => Branch(path);
        IList<GH_Path> Kernel.IGH_DataTree.Paths => Paths;
    }
}
