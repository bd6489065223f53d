using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using RalvoNix.Gh;

namespace RalvoNix.Presets
{
    /// <summary>
    /// List one folder's subdirectories and matching files, and resolve the
    /// selected one to its full path.
    ///
    /// ## Where the value list comes from
    /// The dropdown is a Value List wired onto Sel, created and kept in step
    /// automatically - see AutoValueList. Root and Dir are not touched.
    ///
    /// ## Two outputs a value list cannot provide
    ///  - SelPth is the full path of the selected folder or file.
    ///  - SubIdx is the position of a selected folder in SubD, and -1 when
    ///    the selection is blank, a file or not found. A file's position is
    ///    in Names/PthNms.
    /// </summary>
    public class YsSubDirComponent : GH_Component
    {
        public override Guid ComponentGuid => new("1F695FBB-6E15-479A-B914-A4DF888DD3A3");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => RalvoNixGhIcon.For("SubDir");

        // Where Sel sits in the inputs. SubD and Names - outputs 0 and 4 -
        // are its choices.
        private const int SelIndex = 3;

        private readonly AutoValueList _selList;

        public YsSubDirComponent()
            : base(
                "List Subdirectories and Files",
                "SubDir",
                "List one folder's subdirectories and matching files, and resolve the selected one to its full path.",
                "RalvoNix", "Admin")
        {
            _selList = new AutoValueList(this, SelIndex, "Sel");
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Root", "Root",
                "Root directory path, e.g. C:\\Projects.",
                GH_ParamAccess.item, "");
            p.AddTextParameter("Dir", "Dir",
                "Subfolder under Root, e.g. \\Sections\\Mast. Either separator works. Blank lists Root.",
                GH_ParamAccess.item, "");
            p.AddTextParameter("Filter", "Filt",
                "File extensions, e.g. .3dm or \".3dm, .stp\". Blank lists folders only. * lists every file.",
                GH_ParamAccess.item, "");
            p.AddTextParameter("Select", "Sel",
                "Folder or file to pick, by name. A Value List is made and wired here automatically, and kept in step with SubD + Names.",
                GH_ParamAccess.item, "");
            for (int i = 0; i < 4; i++)
                p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("SubD", "SubD",
                "Subdirectory names, sorted. Hidden dot entries skipped.", GH_ParamAccess.list);
            p.AddTextParameter("Path", "Path",
                "The folder being listed (Root + Dir).", GH_ParamAccess.list);
            p.AddTextParameter("SelPth", "SelPth",
                "Full path of the Sel folder or file. Empty when Sel is blank or not found.",
                GH_ParamAccess.item);
            p.AddIntegerParameter("SubIdx", "SubIdx",
                "0-based index of Sel in SubD. -1 when Sel is blank, a file, or not found.",
                GH_ParamAccess.item);
            p.AddTextParameter("Names", "Names",
                "Matching filenames, sorted, without extension.", GH_ParamAccess.list);
            p.AddTextParameter("PthNms", "PthNms",
                "Full path of each file, same order as Names.", GH_ParamAccess.list);
            p.AddTextParameter("Msg", "Msg",
                "Counts, or why the folder or Sel did not resolve, plus dropdown status.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            string root = "", subDir = "", filt = "", sel = "";
            da.GetData(0, ref root);
            da.GetData(1, ref subDir);
            da.GetData(2, ref filt);
            da.GetData(3, ref sel);

            var r = Run(root, subDir, sel, filt);

            // Gated on Listed. On a failed listing SubD, Names and PthNms are
            // all empty, and publishing that would empty the dropdown over a
            // folder that is only mistyped.
            string selStatus;
            if (r.Listed)
            {
                // Entries are offered by Sel and resolved by SubIdx, and SubD
                // + Names is the order both agree on.
                var offered = r.SubD.Concat(r.Names).ToList();
                selStatus = _selList.Update(offered, sel);
            }
            else
            {
                selStatus = "Root/Dir did not resolve, so the dropdown was left alone.";
            }

            da.SetDataList(0, r.SubD);
            da.SetDataList(1, r.Path);
            da.SetData(2, r.SelPth);
            da.SetData(3, r.SubIdx);
            da.SetDataList(4, r.Names);
            da.SetDataList(5, r.PthNms);
            da.SetData(6, r.Msg + "\nSel dropdown: " + selStatus);
        }

        private sealed class Listing
        {
            public bool Listed;                 // Root/Dir resolved - SubD, Names, PthNms are authoritative
            public List<string> SubD = new();
            public List<string> Path = new();
            public string SelPth = "";
            public int SubIdx = -1;
            public List<string> Names = new();
            public List<string> PthNms = new();
            public string Msg = "";
        }

        /// <summary>
        /// Segments to join, with either separator and stray spaces ignored,
        /// so \Sections\Mast, Sections/Mast and "\Sections \Mast" coincide.
        /// </summary>
        private static List<string> Segments(string relPath)
        {
            var norm = (relPath ?? "").Trim().Replace('\\', '/');
            return norm.Split('/')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Extensions from the Filter string. Empty means folders only; a
        /// wildcard returns null, meaning match everything.
        /// </summary>
        private static List<string> Extensions(string filt)
        {
            var f = (filt ?? "").Trim();
            var exts = new List<string>();
            if (f.Length == 0) return exts;

            foreach (var part in f.Replace(',', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == "*" || part == ".*" || part == "*.*")
                    return null;
                var ext = part.TrimStart('*').ToLowerInvariant();
                if (ext.Length > 0)
                    exts.Add(ext.StartsWith(".") ? ext : "." + ext);
            }
            return exts;
        }

        /// <summary>
        /// Label names handed to the choices. Usually the bare filename, but
        /// when one folder holds the same name at two extensions the twins
        /// go out keeping it, because Sel is a name and a label that both
        /// resolved the same way could only ever pick the first.
        /// </summary>
        private static List<string> LabelNames(List<string> fileNames)
        {
            var stems = fileNames.Select(Path.GetFileNameWithoutExtension).ToList();
            var counts = stems.GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count());
            return stems.Select((s, i) => counts[s] > 1 ? fileNames[i] : s).ToList();
        }

        private static Listing Run(string root, string subDir, string sel, string filt)
        {
            var r = new Listing();

            root = (root ?? "").Trim().TrimEnd('\\', '/');
            // A drive root trims back to a bare "C:", which Path.Combine
            // reads as the drive's current directory, not the drive itself.
            if (root.EndsWith(":"))
                root += Path.DirectorySeparatorChar;
            sel = (sel ?? "").Trim().Trim('\\', '/');
            var exts = Extensions(filt);

            if (root.Length == 0)
            {
                r.Msg = "Root is blank - wire the root directory to list.";
                return r;
            }

            var segs = Segments(subDir);
            var fullPath = segs.Count > 0
                ? Path.Combine(new[] { root }.Concat(segs).ToArray())
                : root;
            r.Path.Add(fullPath);

            if (!Directory.Exists(fullPath))
            {
                r.Msg = $"Path does not exist: {fullPath}";
                return r;
            }

            List<string> subD, fileNames;
            try
            {
                subD = Directory.GetDirectories(fullPath)
                    .Select(Path.GetFileName)
                    .Where(n => !n.StartsWith(".")) // hidden dot folders: .parasolid, .git, .vs etc.
                    .OrderBy(n => n, StringComparer.Ordinal)
                    .ToList();

                fileNames = Directory.GetFiles(fullPath)
                    .Select(Path.GetFileName)
                    .Where(n => !n.StartsWith(".")) // hidden dot files
                    .OrderBy(n => n, StringComparer.Ordinal)
                    .ToList();
            }
            catch (Exception ex)
            {
                r.Msg = $"Could not read {fullPath}: {ex.Message}";
                return r;
            }

            if (exts != null)
            {
                fileNames = exts.Count > 0
                    ? fileNames.Where(n => exts.Any(e => n.ToLowerInvariant().EndsWith(e))).ToList()
                    : new List<string>();
            }

            var names = LabelNames(fileNames);

            r.SubD = subD;
            r.Names = names;
            r.PthNms = fileNames.Select(n => Path.Combine(fullPath, n)).ToList();
            r.Listed = true;

            var baseMsg = exts == null
                ? $"{subD.Count} subdirectories and {fileNames.Count} matching files in {fullPath}."
                : exts.Count > 0
                    ? $"{subD.Count} subdirectories and {fileNames.Count} {string.Join("/", exts)} files in {fullPath}."
                    : $"{subD.Count} subdirectories in {fullPath}.";

            var choices = subD.Concat(names).ToList();
            if (choices.Count == 0)
            {
                r.Msg = baseMsg + " Nothing here, so Sel has nothing to offer.";
                return r;
            }

            if (sel.Length == 0)
            {
                r.Msg = baseMsg + " Sel is blank - SubD and Names list every choice.";
                return r;
            }

            var si = subD.IndexOf(sel);
            if (si >= 0)
            {
                r.SelPth = Path.Combine(fullPath, sel);
                r.SubIdx = si;
                r.Msg = $"{baseMsg} Selected folder: {r.SelPth} (SubIdx {si}).";
                return r;
            }

            // Matched by name or filename - the latter is what the dropdown
            // holds when one folder carries a name at two extensions.
            var fi = -1;
            for (int i = 0; i < fileNames.Count; i++)
                if (sel == names[i] || sel == fileNames[i]) { fi = i; break; }

            if (fi < 0)
            {
                r.Msg = $"{baseMsg} '{sel}' is not a subdirectory or matching file here. " +
                        $"Known: {string.Join(", ", choices)}";
                return r;
            }

            r.SelPth = r.PthNms[fi];
            r.Msg = $"{baseMsg} Selected file: {r.SelPth}";
            return r;
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            _selList.Write(writer);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            _selList.Read(reader);
            return base.Read(reader);
        }
    }
}
