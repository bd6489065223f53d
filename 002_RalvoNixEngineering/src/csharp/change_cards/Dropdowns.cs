using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace RalvoNix.Engineering
{
    // Keeps real dropdowns on the node's inputs:
    //
    //   - A pin wired to Value Lists: each list whose items differ from today's list is
    //     refilled, keeping its pick when that item still exists.
    //   - A pin not wired at all: the node adds its own Value List and wires it in.
    //
    // Changes to the document are always scheduled, never made mid-solution.
    public static class Dropdowns
    {
        public const string FromJson = "From Json";

        // Fluid / Mat / Stx / Enx: a pin that has a wire gets its Value List filled with
        // today's list; a pin with no wire gets its own Value List, wired in, once. Start
        // and End are not handled here - SyncCardLists does them.
        public static void Sync(IGH_Component comp, TankReport report, List<string> xvNames)
        {
            try
            {
                foreach (var c in new[] { comp })
                {
                    var doc = c.OnPingDocument();
                    if (doc == null) continue;

                    var jsonPin = c.Params.Input.FirstOrDefault(p => p.NickName == "Json");
                    bool hasJson = jsonPin != null && jsonPin.SourceCount > 0;

                    // With Json wired, each list gets a "From Json" item, picked by default.
                    var fluid = FluidLib.Names.Select(n => new Choice(n, Quote(n))).ToList();
                    if (hasJson) fluid.Add(new Choice(FromJson, "\"\""));
                    var fluidPick = hasJson ? FromJson : (FluidLib.Names.Contains("Diesel") ? "Diesel" : FluidLib.Names[0]);
                    Say(report, "Fluid", SyncPin(c, doc, "Fluid", fluid, fluidPick,
                        "Tank contents for the Tank node (from tank_fluids.json)."));

                    var mat = PlateLib.Names.Select(n => new Choice(n, Quote(n))).ToList();
                    if (hasJson) mat.Add(new Choice(FromJson, "\"\""));
                    var matPick = hasJson ? FromJson : (PlateLib.Names.Contains("Alloy") ? "Alloy" : PlateLib.Names[0]);
                    Say(report, "Mat", SyncPin(c, doc, "Mat", mat, matPick,
                        "Tank plate material (from tank_materials.json)."));

                    if (xvNames.Count == 0) continue;
                    var xvItems = new List<Choice>();
                    for (int i = 0; i < xvNames.Count; i++)
                        xvItems.Add(new Choice(xvNames[i], i.ToString(CultureInfo.InvariantCulture)));
                    if (hasJson) xvItems.Add(new Choice(FromJson, "\"\""));
                    Say(report, "Stx", SyncPin(c, doc, "Stx", xvItems,
                        hasJson ? FromJson : xvNames[0],
                        "Tank start XV (index into XV)."));
                    Say(report, "Enx", SyncPin(c, doc, "Enx", xvItems,
                        hasJson ? FromJson : xvNames[Math.Min(1, xvNames.Count - 1)],
                        "Tank end XV (index into XV)."));
                }
            }
            catch (Exception e)
            {
                report.Info($"Dropdowns: skipped ({e.GetType().Name}: {e.Message}).");
            }
        }

        // Start and End on the card: looks through the inputs of every component wired
        // into Json for start / end Value Lists, and refills them from today's XV lines.
        //
        // The picked line is found by the id in its expression first and by its name
        // second. Nothing is scheduled when the list already lines up.
        public static void SyncCardLists(IGH_Component comp, TankReport report, List<TankBuilder.XvItem> xv)
        {
            try
            {
                var doc = comp.OnPingDocument();
                var jsonPin = comp.Params.Input.FirstOrDefault(p => p.NickName == "Json");
                if (doc == null || jsonPin == null) return;

                var items = xv.Where(x => x.Id != Guid.Empty)
                              .Select(x => new Choice(x.Name, LineExpr(x.Name, x.Id)))
                              .ToList();
                if (items.Count == 0) return;

                int done = 0;
                foreach (var s in jsonPin.Sources)
                {
                    var owner = s.Attributes?.GetTopLevel?.DocObject as IGH_Component;
                    if (owner == null) continue;
                    foreach (var pin in owner.Params.Input)
                        foreach (var src in pin.Sources)
                        {
                            if (!(src is GH_ValueList vl) || !IsEndList(vl.NickName)) continue;

                            string nameInVl = null; Guid idInVl = Guid.Empty;
                            ParseLine(vl.FirstSelectedItem?.Expression, out nameInVl, out idInVl);
                            if (string.IsNullOrEmpty(nameInVl))
                            {
                                // No name in the expression: fall back to the shown text.
                                var shown = LineName(vl.FirstSelectedItem?.Name);
                                if (shown != null) nameInVl = shown.Trim();
                            }

                            int pickById = IndexOfId(items, idInVl);
                            int pickByName = IndexOfName(items, nameInVl);
                            int pick = pickById >= 0 ? pickById : pickByName;

                            var want = new List<Choice>(items);
                            // The picked line is no longer in XV: keep it as a "(deleted)" row
                            // so the dropdown never claims a different line by accident.
                            if (pick < 0 && !string.IsNullOrEmpty(vl.FirstSelectedItem?.Expression))
                            {
                                var item = vl.FirstSelectedItem;
                                var deleted = string.IsNullOrEmpty(nameInVl)
                                    ? "(deleted line)" : "(deleted) " + nameInVl;
                                var keptExpr = !string.IsNullOrEmpty(nameInVl) && idInVl != Guid.Empty
                                    ? LineExpr(nameInVl, idInVl) : item.Expression;
                                want.Add(new Choice(deleted, keptExpr));
                                pick = want.Count - 1;
                            }
                            if (pick < 0) pick = 0;

                            bool same = vl.ListItems.Count == want.Count
                                && vl.ListItems.Select(i => i.Name + "\x1" + i.Expression).SequenceEqual(want.Select(i => i.Name + "\x1" + i.Expr))
                                && vl.FirstSelectedItem != null
                                && string.Equals(vl.FirstSelectedItem.Expression, want[pick].Expr, StringComparison.Ordinal);
                            if (same) continue;

                            if (idInVl != Guid.Empty && pickById < 0 && pickByName >= 0)
                                report.Info($"{vl.NickName}: '{nameInVl}' was redrawn; the tank keeps that line.");

                            var vlId = vl.InstanceGuid;
                            int pickCopy = pick;
                            var wantCopy = want;
                            doc.ScheduleSolution(5, d =>
                            {
                                if (d.FindObject(vlId, true) == null) return;
                                vl.ListMode = GH_ValueListMode.DropDown;
                                vl.ListItems.Clear();
                                foreach (var it in wantCopy)
                                    vl.ListItems.Add(new GH_ValueListItem(it.Name, it.Expr));
                                vl.SelectItem(pickCopy);
                                vl.ExpireSolution(false);
                            });
                            done++;
                        }
                }
                if (done > 0)
                    report.Info($"Tank card Start / End dropdowns: {done} refilled with {items.Count} XV lines.");
            }
            catch (Exception e)
            {
                report.Info($"Tank card dropdowns: skipped ({e.GetType().Name}: {e.Message}).");
            }
        }

        // Expression -> shown text for every start / end Value List wired into the
        // components feeding Json. The key is the unquoted expression, and also the
        // line's id when the expression carries one.
        public static Dictionary<string, string> EndNameHints(IGH_Component comp)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var jsonPin = comp.Params.Input.FirstOrDefault(p => p.NickName == "Json");
                if (jsonPin == null) return map;
                foreach (var s in jsonPin.Sources)
                {
                    var owner = s.Attributes?.GetTopLevel?.DocObject as IGH_Component;
                    if (owner == null) continue;
                    foreach (var pin in owner.Params.Input)
                        foreach (var src in pin.Sources)
                        {
                            if (!(src is GH_ValueList vl) || !IsEndList(vl.NickName)) continue;
                            var item = vl.FirstSelectedItem;
                            if (item == null) continue;
                            var shown = LineName(item.Name);
                            var expr = Unquote(item.Expression);
                            if (shown == null || string.IsNullOrEmpty(expr)) continue;
                            map[expr] = shown;
                            ParseLine(expr, out _, out var id);
                            if (id != Guid.Empty) map[id.ToString("D")] = shown;
                        }
                }
            }
            catch { }
            return map;
        }

        // The expression a line's row carries: the quoted 'name|guid' literal.
        public static string LineExpr(string name, Guid id) => Quote(name + "|" + id.ToString("D"));

        // Syncs one pin:
        //   wired to Value Lists: fill each one whose items differ (keeping its pick
        //     where that item still exists);
        //   wired to something else: leave it, and say so for Fluid;
        //   not wired: add its own Value List and wire it in. Scheduled, because wiring a
        //     source during a solution is not allowed.
        static string SyncPin(IGH_Component comp, Grasshopper.Kernel.GH_Document doc, string nick,
                              List<Choice> items, string byDefault, string description)
        {
            var pin = comp.Params.Input.FirstOrDefault(p => p.NickName == nick);
            if (pin == null) return "no " + nick + " input on this node.";
            if (items.Count == 0) return null;

            if (pin.SourceCount == 0)
            {
                // Nothing wired: the node adds its own Value List and wires it in, once.
                var compId = comp.InstanceGuid;
                doc.ScheduleSolution(5, d =>
                {
                    if (pin.SourceCount > 0 || d.FindObject(compId, true) == null) return;
                    var vl = new GH_ValueList();
                    vl.CreateAttributes();
                    vl.NickName = nick;
                    vl.Description = description;
                    Fill(vl, items, byDefault);
                    var b = pin.Attributes.Bounds;
                    vl.Attributes.Pivot = new System.Drawing.PointF(b.Left - 190f, b.Top);
                    d.AddObject(vl, false, int.MaxValue);
                    pin.AddSource(vl);
                    comp.ExpireSolution(false);
                });
                return "added a Value List with " + items.Count + " items.";
            }

            int filled = 0, otherTypes = 0;
            foreach (var bare in pin.Sources)
            {
                if (!(bare is GH_ValueList vl)) { otherTypes++; continue; }
                bool same = vl.ListItems.Count == items.Count
                    && vl.ListItems.Select(i => i.Name + "\x1" + i.Expression)
                        .SequenceEqual(items.Select(i => i.Name + "\x1" + i.Expr));
                if (same) continue;
                var keep = vl.FirstSelectedItem?.Name;   // keep a pick that still exists
                var pick = keep != null && items.Any(i => i.Name == keep) ? keep : byDefault;
                var vlId = vl.InstanceGuid;
                doc.ScheduleSolution(5, d =>
                {
                    if (d.FindObject(vlId, true) == null) return;
                    if (vl.NickName == "List" || string.IsNullOrEmpty(vl.NickName)) vl.NickName = nick;
                    Fill(vl, items, pick);
                    vl.ExpireSolution(false);
                });
                filled++;
            }
            if (filled > 0) return "filled the wired Value List with " + items.Count + " items.";
            if (otherTypes > 0 && nick == "Fluid") return "wired to something other than a Value List; left as it is.";
            return null;
        }

        static void Fill(GH_ValueList vl, List<Choice> items, string pick)
        {
            vl.ListMode = GH_ValueListMode.DropDown;
            vl.ListItems.Clear();
            foreach (var i in items) vl.ListItems.Add(new GH_ValueListItem(i.Name, i.Expr));
            int at = Math.Max(0, items.FindIndex(i => i.Name == pick));
            if (vl.ListItems.Count > 0) vl.SelectItem(at);
        }

        static string Quote(string n) => "\"" + n.Replace("\"", "\\\"") + "\"";

        sealed class Choice
        {
            public string Name, Expr;
            public Choice(string name, string expr) { Name = name; Expr = expr; }
        }

        // Reads a row's expression as 'name|guid': the name is the text before the last
        // bar, the id the guid after it. An expression without a bar and without a guid
        // is taken as just a name.
        public static void ParseLine(string raw, out string name, out Guid id)
        {
            name = null; id = Guid.Empty;
            var s = Unquote(raw);
            if (string.IsNullOrEmpty(s)) return;
            int pipe = s.LastIndexOf('|');
            string tail = s;
            if (pipe >= 0)
            {
                name = s.Substring(0, pipe).Trim();
                if (name.Length == 0) name = null;
                tail = s.Substring(pipe + 1).Trim();
            }
            if (Guid.TryParse(tail, out var g) && g != Guid.Empty) { id = g; return; }
            if (pipe < 0) name = s;
        }

        // Expression text with its surrounding quotes removed and escaped quotes restored.
        public static string Unquote(string expr)
        {
            var t = (expr ?? "").Trim();
            if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"')
                t = t.Substring(1, t.Length - 2).Replace("\\\"", "\"");
            return t.Trim();
        }

        static string LineName(string shown)
        {
            if (string.IsNullOrWhiteSpace(shown)) return null;
            var t = shown.Trim();
            if (t.StartsWith("(deleted", StringComparison.OrdinalIgnoreCase)) return null;
            return t;
        }

        static int IndexOfId(List<Choice> items, Guid id)
        {
            if (id == Guid.Empty) return -1;
            for (int i = 0; i < items.Count; i++)
            {
                ParseLine(items[i].Expr, out _, out var g);
                if (g == id) return i;
            }
            return -1;
        }

        static int IndexOfName(List<Choice> items, string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            for (int i = 0; i < items.Count; i++)
                if (string.Equals(items[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        static bool IsEndList(string nick)
        {
            var c = new string(System.Text.RegularExpressions.Regex
                      .Replace(nick ?? "", @"\[[^\]]*\]", "")
                      .ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            return c == "startattransverse" || c == "starttransverse" || c == "endat" || c == "start" || c == "end"
                || c == "startline" || c == "endline";
        }

        static void Say(TankReport report, string pin, string status)
        {
            if (status != null) report.Info($"{pin} dropdown: {status}");
        }
    }
}
