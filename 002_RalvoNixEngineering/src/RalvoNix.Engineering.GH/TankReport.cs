/*
 * Gathers a tank check's messages into report lines and a separate command-line list. Ok, Info and
 * Detail only add prefixed report lines; Fail also counts a problem, adds a Fix line when one is
 * given, and echoes both through Say. Emit heads the lines so far with title, rev and problem
 * count.
 */
using System.Collections.Generic;

namespace RalvoNix.Engineering
{
    /// <summary>Fail() also writes to Say so the reason lands in the command line, not only the report.</summary>
    public sealed class TankReport
    {
        private readonly List<string> _lines = new List<string>();
        private readonly string _title, _rev;
        private readonly List<string> _commandLine = new List<string>();

        public int Problems { get; private set; }

        public TankReport(string title, string rev) { _title = title; _rev = rev; }

        /// <summary>
        /// Returns the live list, so later Say lines show up in it and callers can change it.
        /// </summary>
        public List<string> CommandLine { get { return _commandLine; } }

        public void Ok(string text) { _lines.Add("[OK] " + text); }
        public void Info(string text) { _lines.Add("[--] " + text); }
        public void Detail(string text) { _lines.Add("     " + text); }

        public void Fail(string text, string fix)
        {
            Problems++;
            _lines.Add("[!!] " + text);
            if (!string.IsNullOrEmpty(fix)) _lines.Add("     Fix: " + fix);

            Say("Tank: " + text + (string.IsNullOrEmpty(fix) ? "" : "  Fix: " + fix));
        }

        public void Say(string line) { _commandLine.Add(line); }

        public List<string> Emit()
        {
            // Three problems reads "3 problems"; one reads "1 problem".
            string verdict = Problems == 0 ? "no problems" : Problems + " problem" + (Problems == 1 ? "" : "s");

            List<string> rows = new List<string>();
            rows.Add("== " + _title + " (rev " + _rev + "): " + verdict + " ==");
            rows.AddRange(_lines);
            return rows;
        }
    }
}
