/*
 * Collects the text of every other component's "Msg" output, plus each error or warning runtime
 * message on the canvas, into one sectioned report, which it outputs and also writes to a text
 * file. The work happens in the document's SolutionEnd handler. That handler builds the body from
 * ParseEntry per message, GroupLines per section and CanvasSection for runtime messages, caches
 * the body and its counts in fields, writes the file and schedules one more solve. SolveInstance
 * only formats those cached fields, so Report shows the body built at the end of the previous
 * solution. A placeholder shows until the first build.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace RalvoNix.Components
{
    /// <summary>
    /// YSDebug - the single component to ask for when something goes wrong.
    ///
    /// Flow: add it to a canvas, read the Report output, send it to support.
    /// </summary>
    public class RalvoNixDebug : GH_Component
    {
        public override Guid ComponentGuid => new Guid("01602319-e0cc-49cb-8aed-f4c71ae8dabc");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// Written under YsInstall.UserDataDir() and also named in the component description.
        /// </summary>
        private const string DiagFileName = "RalvoNix_diagnostics.txt";
        /// <summary>
        /// The Canvas section lists at most this many detail rows, then adds an "... and N more"
        /// line.
        /// </summary>
        private const int MaxCanvasRows = 20;
        /// <summary>
        /// Rank matches these as case-insensitive prefixes, so their index is the sort position;
        /// unlisted sections sort after all of them, alphabetically.
        /// </summary>
        private static readonly string[] SectionOrder =
            { "RalvoNix paths", "Licence", "Canvas", "Hydrostatics", "Performance", "Weights", "Scantling", "Material templates" };

        // "== Name: checks pass. ==" - rev optional
        private static readonly Regex HeaderRx = new Regex(@"^== (.+?)(?: \(rev ([^)]*)\))?: (.+) ==$");
        // a message without the typed format: an ERR/Exception token counts as a problem
        private static readonly Regex LegacyProblemRx = new Regex(@"\b(ERR|ERROR|FAILED|Failed|Exception|Traceback)\b");

        /// <summary>
        /// Null until the first SolutionEnd build; the three counts below always come from the same
        /// build as this body.
        /// </summary>
        private string _body;
        /// <summary>
        /// Stays "" until a write succeeds and returns to "" after a failed one, and SolveInstance
        /// then leaves out the "Saved to" line.
        /// </summary>
        private string _filePath = "";
        private int _problems;
        private int _sections;
        private int _badSections;

        /// <summary>One Msg from the canvas, classified.</summary>
        private sealed class Entry
        {
            /// <summary>
            /// Also the grouping key: entries with the same Key merge into one section.
            /// </summary>
            public string Key;              // section name
            public string Rev;              // report revision, or ""
            public string Nick;             // the node's NickName on the canvas
            public string Group;            // the group frame the node sits in, or null
            /// <summary>
            /// In the typed format this is the number of body lines starting "[!!]"; in the older
            /// format it is 0 or 1.
            /// </summary>
            public int Problems;
            public List<string> Body = new List<string>();
        }

        public RalvoNixDebug()
          : base("RalvoNix Debug", "YSDebug",
              "Collects every Msg output and every component error on the canvas into one troubleshooting report, " +
              "and writes it to " + DiagFileName,
              "RalvoNix", "Admin") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // no inputs: run the component once and read Report
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Report", "Report", "The whole troubleshooting report - paste this to RalvoNix support", GH_ParamAccess.item);
            pManager.AddTextParameter("Pth", "Pth", DiagFileName + " path", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Returns at once when this document is already hooked, so calling it on every solve
            // only acts if the hook is missing or points at another document.
            HookSolutionEnd(OnPingDocument());

            var lines = new List<string>();
            // Pluralises on the cached count, e.g. 1 gives "1 problem" and 3 gives "3 problems".
            lines.Add($"== RalvoNix debug report: {_problems} problem{(_problems == 1 ? "" : "s")} in {_badSections} of {_sections} sections ==");
            // Any host that is not Windows is reported as macOS.
            lines.Add($"[--] {DateTime.Now:yyyy-MM-dd HH:mm}, Rhino {Rhino.RhinoApp.Version}, .NET {Environment.Version}" +
                      $", {(Rhino.Runtime.HostUtils.RunningOnWindows ? "Windows" : "macOS")}, YSDebug rev {DebugReport.BuildRev}");
            if (_filePath != "") lines.Add($"[--] Saved to: {_filePath}");
            string body = _body ?? "[--] The report is built when this solution has finished.";
            // Headline lines, a blank line, then the section body.
            DA.SetData(0, string.Join(Environment.NewLine, lines) + Environment.NewLine + Environment.NewLine + body);
            DA.SetData(1, _filePath);
        }

        // ------------------------------------------------------------------ solution-end hook

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            HookSolutionEnd(document);
        }
        public override void RemovedFromDocument(GH_Document document)
        {
            UnhookSolutionEnd();
            base.RemovedFromDocument(document);
        }

        private void HookSolutionEnd(GH_Document doc)
        {
            // Skipping an already-hooked document prevents a second subscription, which would run
            // OnSolutionEnd twice per solution.
            if (doc == null || doc == _hookedDoc) return;
            // A component moved to a new document first drops its handler on the old one.
            UnhookSolutionEnd();
            _hookedDoc = doc;
            doc.SolutionEnd += OnSolutionEnd;
        }
        private void UnhookSolutionEnd()
        {
            if (_hookedDoc != null) _hookedDoc.SolutionEnd -= OnSolutionEnd;
            _hookedDoc = null;
        }
        private Grasshopper.Kernel.GH_Document _hookedDoc;

        private void OnSolutionEnd(object sender, GH_SolutionEventArgs e)
        {
            GH_Document doc = e.Document;
            // A disabled debug component keeps its last report and does no work.
            if (doc == null || Locked) return;         // Locked = this component is switched off
            string body;
            int problems, sections, bad;
            // A build failure becomes a one-problem report with zero sections, so the outputs
            // still carry text.
            try { body = BuildBody(doc, out problems, out sections, out bad); }
            catch (Exception ex) { body = "[!!] YSDebug could not build the report: " + ex.Message; problems = 1; sections = 0; bad = 0; }
            // This is what ends the re-solve loop: the scheduled solve below fires SolutionEnd
            // again, and only a changed body writes the file and schedules yet another pass.
            if (body == _body) return;
            _body = body; _problems = problems; _sections = sections; _badSections = bad;
            // The file is rewritten only when the body changed.
            _filePath = WriteFile(body, problems, sections, bad);
            // re-solve once to push the new report out; the document is already at solution end,
            // so this runs on the next idle pass (one extra pass until the report is stable)
            doc.ScheduleSolution(1, d => ExpireSolution(false));
        }

        // ------------------------------------------------------------------ report

        private string BuildBody(GH_Document doc, out int problems, out int sections, out int bad)
        {
            Dictionary<Guid, string> groupOf = GroupNames(doc);
            // one entry per Msg output on the canvas (this component's own Msg excluded)
            var entries = new List<Entry>();
            // Only components are scanned for Msg; loose parameters appear only through
            // CanvasSection.
            foreach (IGH_Component comp in doc.Objects.OfType<IGH_Component>())
            {
                // Disabled components are left out, like this component itself.
                if (ReferenceEquals(comp, this) || comp.Locked) continue;
                // Only the first output whose nickname is exactly "Msg" is read; the match is
                // case-sensitive.
                IGH_Param msg = comp.Params.Output.FirstOrDefault(p => p.NickName == "Msg");
                if (msg == null) continue;
                // All branches are flattened; a GH_String gives its value, any other goo gives
                // ToString(), and null gives "". Whitespace-only output is skipped below.
                string text = string.Join("\n", msg.VolatileData.AllData(true)
                    .Select(g => (g as GH_String)?.Value ?? (g?.ToString() ?? ""))).Trim();
                if (text == "") continue;
                entries.Add(ParseEntry(comp, text, groupOf));
            }

            var report = new List<string>();
            problems = 0; sections = 0; bad = 0;

            DebugReport canvas = CanvasSection(doc);
            // For example, twenty Hydrostatics nodes writing the same header key become one
            // section.
            List<IGrouping<string, Entry>> groups = entries.GroupBy(x => x.Key).ToList();

            // one entry per section, each mapped to how many problems it has
            var section = new List<KeyValuePair<string, Func<List<string>>>>();
            // The lines are produced lazily in the output loop; the canvas text is split on '\n'
            // and a trailing '\r' is trimmed from each line.
            section.Add(new KeyValuePair<string, Func<List<string>>>("Canvas",
                () => canvas.Text.Split('\n').Select(l => l.TrimEnd('\r')).ToList()));
            int canvasProblems = canvas.Problems;
            var problemsOf = new Dictionary<string, int>();
            foreach (IGrouping<string, Entry> g in groups)
            {
                List<Entry> list = g.ToList();
                // GroupLines runs here rather than inside the lambda because its problem count is
                // needed before ordering.
                List<string> lines = GroupLines(g.Key, list, out int p);
                problemsOf[g.Key] = p;
                section.Add(new KeyValuePair<string, Func<List<string>>>(g.Key, () => lines));
            }
            problemsOf["Canvas"] = canvasProblems;

            // Example: "Hydrostatics main" starts with "Hydrostatics" and ranks 3, after "Canvas"
            // at 2, while an unlisted "Zebra" ranks 8 and sorts by name among the unlisted
            // sections.
            foreach (var kv in section.OrderBy(kv => Rank(kv.Key)).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Every emitted section counts, Canvas included; bad counts the sections with at
                // least one problem.
                sections++;
                int p = problemsOf[kv.Key];
                problems += p;
                if (p > 0) bad++;
                report.Add(string.Join(Environment.NewLine, kv.Value()));
            }
            // Sections are separated by one blank line.
            return string.Join(Environment.NewLine + Environment.NewLine, report);
        }

        /// <summary>
        /// The first matching prefix wins: "Licence check" gives 1, and "Paths" gives
        /// SectionOrder.Length because "RalvoNix paths" is not its prefix.
        /// </summary>
        private static int Rank(string key)
        {
            for (int i = 0; i < SectionOrder.Length; i++)
                if (key.StartsWith(SectionOrder[i], StringComparison.OrdinalIgnoreCase)) return i;
            return SectionOrder.Length;
        }

        private static Entry ParseEntry(IGH_Component comp, string text, Dictionary<Guid, string> groupOf)
        {
            // Normalising every line ending first lets the split treat CRLF, CR and LF messages
            // alike.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
            var e = new Entry { Nick = comp.NickName };
            // Group stays null when the node sits in no named group frame.
            groupOf.TryGetValue(comp.InstanceGuid, out e.Group);

            // The header must be the first non-blank line; later header-like lines are plain body.
            int first = lines.FindIndex(l => l.Trim() != "");
            Match m = first >= 0 ? HeaderRx.Match(lines[first].Trim()) : Match.Empty;
            if (m.Success)
            {   // the typed format every RalvoNix script writes
                // Example: "== Hydrostatics (rev 12): checks pass. ==" gives Key "Hydrostatics"
                // and Rev "12"; the status text after the colon is not kept.
                e.Key = m.Groups[1].Value;
                e.Rev = m.Groups[2].Success ? m.Groups[2].Value : "";
                e.Body = lines.Skip(first + 1).Where(l => l.Trim() != "").ToList();
                // Only lines that begin exactly with "[!!]" count; an indented marker does not.
                e.Problems = e.Body.Count(l => l.StartsWith("[!!]"));
            }
            else
            {
                // an older job, or a component that writes a plain line
                e.Key = IsScript(comp) ? comp.NickName : comp.Name;
                e.Rev = "";
                // Blank lines are dropped and each line is indented five spaces under the marker
                // line inserted below.
                e.Body = lines.Where(l => l.Trim() != "").Select(l => "     " + l.Trim()).ToList();
                // Any number of matching tokens counts as one problem, and matching is
                // case-sensitive: "FAILED" and "Failed" count, "failed" does not.
                e.Problems = LegacyProblemRx.IsMatch(text) ? 1 : 0;
                e.Body.Insert(0, e.Problems > 0 ? "[!!] This node reported a problem (older message format):"
                                                : "[--] Message (older format):");
            }
            return e;
        }

        /// <summary>
        /// A heuristic: the type's full name containing "Script" or "Python", or the component Name
        /// containing "Script", all case-insensitive.
        /// </summary>
        private static bool IsScript(IGH_Component comp)
        {
            string t = comp.GetType().FullName ?? "";
            return t.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("Python", StringComparison.OrdinalIgnoreCase) >= 0
                || (comp.Name ?? "").IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The lines of one Msg group. A group with one node passes the node's report through unchanged, only labelled with
        /// the node - so the script's own headline (rev, pass/fail) stays the first line. A group with several nodes gets a
        /// roll-up header with the problems of each node listed under it.
        /// </summary>
        private static List<string> GroupLines(string key, List<Entry> list, out int problems)
        {
            var lines = new List<string>();
            var revs = list.Select(x => x.Rev).Where(r => r != "").Distinct().ToList();
            // The rev appears in a header only when exactly one distinct non-empty rev exists.
            string onlyRev = revs.Count == 1 ? revs[0] : "";

            problems = 0;
            if (list.Count == 1)
            {
                Entry e = list[0];
                problems = e.Problems;
                // A single node keeps its own body lines, under a headline built by
                // DebugReport.Format from the key, the single rev and its count.
                lines.Add(DebugReport.Format(key, onlyRev, problems));
                lines.AddRange(e.Body);
                return lines;
            }

            var bad = list.Where(x => x.Problems > 0).ToList();
            bool mixedRev = revs.Count > 1;
            // Mixed revisions add one problem. Example: three nodes, one with two "[!!]" lines,
            // revs "12" and "13" give 3 problems and the text "1 of 3 nodes have problems".
            problems = bad.Sum(x => x.Problems) + (mixedRev ? 1 : 0);
            string count = bad.Count == 0 ? $"{list.Count} nodes, no problems" : $"{bad.Count} of {list.Count} nodes have problems";
            // Keeps the headline consistent with the count when the only problem is the revision
            // mismatch.
            if (mixedRev && bad.Count == 0) count = $"{list.Count} nodes, 1 problem";
            lines.Add($"== {key}{(onlyRev != "" ? $" (rev {onlyRev})" : "")}: {count} ==");

            if (mixedRev)
            {
                lines.Add($"[!!] The copies run different code revisions: {string.Join(", ", revs)}");
                lines.Add("     Fix: Send this report. The canvas has old copies of this script.");
                // Nodes without a rev are listed under "none", and each rev names at most eight
                // distinct locators.
                foreach (var byRev in list.GroupBy(x => x.Rev))
                    lines.Add($"     rev {(byRev.Key == "" ? "none" : byRev.Key)}: {string.Join(", ", byRev.Select(Locator).Distinct().Take(8))}");
            }
            // Only nodes with problems get their bodies listed, indented two spaces; clean nodes
            // show only in the headline count.
            foreach (Entry e in bad)
            {
                lines.Add("[--] Node " + Locator(e) + ":");
                lines.AddRange(e.Body.Select(l => "  " + l));
            }
            return lines;
        }

        private static string Locator(Entry e) =>
            string.IsNullOrEmpty(e.Group) ? $"'{e.Nick}'" : $"'{e.Nick}' in group '{e.Group}'";

        // Group frames on the canvas: a message saying which group a node sits in is the only handle
        // a support reply has on twenty identical Hydrostatics nodes.
        private static Dictionary<Guid, string> GroupNames(GH_Document doc)
        {
            var nameOf = new Dictionary<Guid, string>();
            var depthOf = new Dictionary<Guid, int>();
            foreach (GH_Group g in doc.Objects.OfType<GH_Group>())
            {
                string nick = (g.NickName ?? "").Trim();
                // Unnamed frames and frames keeping the default "Group" nickname are not treated
                // as sections.
                if (nick == "" || nick == "Group") continue;   // an empty frame, not a named section
                // Frame size is its object count. Example: a node in "Hull" (30 objects) and
                // "Hydro" (5 objects) maps to "Hydro"; on equal size the first frame seen keeps
                // it.
                int size = g.ObjectIDs.Count;
                foreach (Guid id in g.ObjectIDs)
                {
                    // a node sits in one group; if several frames overlap, the smallest one wins
                    if (!depthOf.TryGetValue(id, out int d) || size < d) { depthOf[id] = size; nameOf[id] = nick; }
                }
            }
            return nameOf;
        }

        private DebugReport CanvasSection(GH_Document doc)
        {
            var report = new DebugReport("Canvas");
            var rows = new List<string[]>();                 // type, name, component message
            Dictionary<Guid, string> groupOf = GroupNames(doc);
            // Active objects include loose parameters, so their warnings appear here too.
            foreach (IGH_ActiveObject obj in doc.Objects.OfType<IGH_ActiveObject>())
            {
                if (ReferenceEquals(obj, this) || obj.Locked) continue;
                GH_RuntimeMessageLevel lvl = obj.RuntimeMessageLevel;
                // Remarks and blank levels are ignored.
                if (lvl != GH_RuntimeMessageLevel.Error && lvl != GH_RuntimeMessageLevel.Warning) continue;
                string name = obj.NickName;
                // Example: "Area (Surface Area)" when the nickname differs from the name, followed
                // by the group if any.
                if (!string.IsNullOrEmpty(obj.Name) && obj.Name != obj.NickName) name += " (" + obj.Name + ")";
                if (groupOf.TryGetValue(obj.InstanceGuid, out string grp)) name += $" in group '" + grp + "'";
                // Only the first message at the object's level is kept, flattened to one line.
                string msg = (obj.RuntimeMessages(lvl).FirstOrDefault() ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
                // 137 characters plus "..." keep the text at 140.
                if (msg.Length > 140) msg = msg.Substring(0, 137) + "...";
                rows.Add(new[] { lvl == GH_RuntimeMessageLevel.Error ? "E" : "W", name, msg });
            }
            // Ordinal order puts "E" before "W", so errors are listed first, each level sorted by
            // name.
            rows = rows.OrderBy(x => x[0], StringComparer.Ordinal).ThenBy(x => x[1], StringComparer.OrdinalIgnoreCase).ToList();
            // These no-data warnings leave the rows and the warning count, and are reported only
            // as the single count line below.
            int noData = rows.RemoveAll(x => x[0] == "W" && x[2].IndexOf("failed to collect data", StringComparison.OrdinalIgnoreCase) >= 0);
            int errors = rows.Count(x => x[0] == "E");
            int warnings = rows.Count - errors;
            // The Ok line depends on rows after the no-data removal, so a canvas with only no-data
            // warnings reports Ok plus an info line.
            if (rows.Count == 0) report.Ok("No components with errors or warnings");
            if (errors > 0) report.Fail($"{errors} component(s) with errors", "The lines below name them. Send this report to RalvoNix support.");
            if (warnings > 0) report.Info($"{warnings} component(s) with warnings");
            if (noData > 0) report.Info($"{noData} parameter(s) have no data (not wired, or their module is off)");
            foreach (string[] r in rows.Take(MaxCanvasRows))
                report.Detail((r[0] == "E" ? "Error in " : "Warning in ") + r[1] + (r[2] != "" ? ": " + r[2] : ""));
            if (rows.Count > MaxCanvasRows) report.Detail($"... and {rows.Count - MaxCanvasRows} more");
            return report;
        }

        // ------------------------------------------------------------------ file

        private static string WriteFile(string body, int problems, int sections, int bad)
        {
            // Any failure while creating the folder or writing returns "", which the caller stores
            // as the path.
            try
            {
                string dir = YsInstall.UserDataDir();
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, DiagFileName);
                string rule = new string('=', 60);
                var sb = new StringBuilder();
                sb.Append("RalvoNix diagnostics\n").Append(rule).Append('\n')
                  .Append("Send this whole file to support@vendor.example when something\n")
                  .Append("does not work. It holds no licence key - only paths, versions,\n")
                  .Append("settings status and component messages.\n")
                  .Append(rule).Append("\n\n");
                // The body carries no headline of its own, so the file repeats it from the counts.
                sb.AppendFormat("== RalvoNix debug report: {0} problem{1} in {2} of {3} sections ==\n\n",
                    problems, problems == 1 ? "" : "s", bad, sections);
                // The whole file uses '\n' line endings.
                sb.Append(body.Replace("\r\n", "\n")).Append("\n\n");
                sb.Append("== Environment ==\n");
                foreach (string l in YsInstall.EnvironmentLines()) sb.Append(l).Append('\n');
                // Overwrites the previous diagnostics file each time.
                File.WriteAllText(path, sb.ToString());
                return path;
            }
            catch { return ""; }
        }

        protected override Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("YSDebug");
    }
}
