/*
 * Collects debug findings as prefixed text lines and renders them under a header that counts the
 * problems. Callers add lines through Ok, Info, Detail and Fail, then read Text, which builds the
 * header at read time so it reflects every Fail recorded so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;

namespace RalvoNix.Components
{
    /// <summary>
    /// Structured debug log for the RalvoNix GH components:
    /// a header "== Title (rev R): no problems ==" or "== Title (rev R): 4 problems =="
    /// then one line per finding, [OK] passed, [--] neutral, [!!] a problem plus a
    /// "     Fix: ..." line.
    /// </summary>
    internal sealed class DebugReport
    {
        private readonly List<string> _lines = new List<string>();

        public DebugReport(string title, string rev = null)
        {
            Title = title;
            // Only a null rev falls back to the build stamp; passing "" leaves the "(rev ...)"
            // part out of the header.
            Rev = rev ?? BuildRev;
        }

        public string Title { get; }
        public string Rev { get; }
        public int Problems { get; private set; }
        public IReadOnlyList<string> Lines => _lines;

        public void Ok(string text)     { _lines.Add("[OK] " + text); }
        public void Info(string text)   { _lines.Add("[--] " + text); }
        public void Detail(string text) { _lines.Add("     " + text); }

        /// <summary>
        /// Each call counts one problem even when fix is empty, in which case only the "[!!]" line
        /// is added.
        /// </summary>
        public void Fail(string text, string fix)
        {
            Problems++;
            _lines.Add("[!!] " + text);
            if (!string.IsNullOrEmpty(fix))
                _lines.Add("     Fix: " + fix);
        }

        public string Header => Format(Title, Rev, Problems);

        public string Text
        {
            get
            {
                List<string> all = new List<string> { Header };
                all.AddRange(_lines);
                return string.Join(Environment.NewLine, all);
            }
        }

        /// <summary>
        /// For example, ("Vessel types", "", 1) gives "== Vessel types: 1 problem ==", while 3
        /// problems gives "3 problems".
        /// </summary>
        public static string Format(string title, string rev, int problems)
        {
            string status = problems == 0
                ? "no problems"
                : string.Format("{0} problem{1}", problems, problems == 1 ? "" : "s");
            string revPart = string.IsNullOrEmpty(rev) ? "" : " (rev " + rev + ")";
            return string.Format("== {0}{1}: {2} ==", title, revPart, status);
        }

        /// <summary>The compile stamp (yyMMdd.HHmm), taken from the assembly's write time.</summary>
        public static string BuildRev
        {
            get
            {
                try
                {
                    // Location can be empty, for example when the assembly was loaded from bytes,
                    // so the file check guards the write-time lookup; any failure yields "", which
                    // Format then omits.
                    string p = typeof(DebugReport).Assembly.Location;
                    if (!string.IsNullOrEmpty(p) && File.Exists(p))
                    {
                        DateTime t = File.GetLastWriteTime(p);
                        return t.ToString(@"yyMMdd.HHmm");
                    }
                }
                catch { }
                return "";
            }
        }
    }
}
