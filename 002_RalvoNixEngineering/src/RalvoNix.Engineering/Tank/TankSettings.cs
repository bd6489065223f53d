/*
 * Builds one settings object per tank from the component's input pins and the Json pack. ReadJson
 * parses each pack item with MiniJson and turns every object into a row that maps a short tag,
 * found through Canonical and the alias table, to a list of values. Resolve then spreads those
 * rows, decides how many tanks there are and fills each TankSettings through a lookup that takes
 * the pin first and the Json row second. Str, Num and Bool turn the loose pin and Json values into
 * text, numbers and flags. ReadJson's rows are what Resolve takes, and the pins dictionary must
 * hold "stx" and "enx" keys, since Resolve reads them with the indexer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace RalvoNix.Engineering
{
    /// <summary>
    /// One tank's settings, read from the component's pins and the Json pack. A pin wins over a
    /// Json key, and a key is recognised by any of its aliases.
    /// </summary>
    public sealed class TankSettings
    {
        public string Name, Fluid;
        /// <summary>
        /// The raw pin or Json value, kept unconverted; it may be Grasshopper goo, text or a
        /// number.
        /// </summary>
        public object Stx, Enx;
        public string StxId, EnxId;
        public double OutAngDeg;
        public bool OtherSide, BothSides;
        public double ClearMm;
        public string Mat;
        /// <summary>
        /// The leading control character is dropped by Canonical, which keeps only letters and
        /// digits, so no pack key can ever produce this tag.
        /// </summary>
        public const string RowKey = "\u0001row";

        /// <summary>A copy of these settings under another name and inner distance.</summary>
        public TankSettings CopyFor(string name, double inYMm)
        {
            // MemberwiseClone is a shallow copy, so the copy shares the same Stx and Enx objects
            // with the original.
            var copy = (TankSettings)MemberwiseClone();
            copy.Name = name;
            copy.InYMm = inYMm;
            return copy;
        }

        /// <summary>
        /// Canonical lowercases a key and strips its punctuation before the lookup, and this
        /// dictionary uses the default case-sensitive comparer, so a new alias must be written in
        /// lowercase letters and digits only.
        /// </summary>
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            { "name", "name" },     { "tankname", "name" }, { "input", "name" },
            { "stx", "stx" },
            { "start", "stx" },     { "startxv", "stx" },   { "starttransverse", "stx" }, { "startattransverse", "stx" },
            { "enx", "enx" },
            { "end", "enx" },       { "endxv", "enx" },     { "endtransverse", "enx" },   { "endattransverse", "enx" },
            { "stxid", "stxid" },
            { "startid", "stxid" }, { "startline", "stxid" },
            { "enxid", "enxid" },
            { "endid", "enxid" },   { "endline", "enxid" },
            { "stxmm", "stxmm" },
            { "startx", "stxmm" },  { "startxmm", "stxmm" }, { "startstation", "stxmm" },
            { "enxmm", "enxmm" },
            { "endx", "enxmm" },    { "endxmm", "enxmm" },  { "endstation", "enxmm" },
            { "create", "create" }, { "createtank", "create" }, { "createthetank", "create" },
            { "outht", "outht" },   { "outerht", "outht" }, { "outerheight", "outht" },
            { "outang", "outang" }, { "outerangle", "outang" }, { "outerang", "outang" },
            { "topz", "topz" },     { "tanktopz", "topz" }, { "topheight", "topz" }, { "topoftank", "topz" },
            { "iny", "iny" },      { "innery", "iny" },    { "inner", "iny" },
            { "innerdist", "iny" }, { "innerdistance", "iny" },
            { "builtin", "builtin" }, { "builtintank", "builtin" },
            { "otherside", "otherside" }, { "port", "otherside" }, { "swapside", "otherside" },
            { "bothsides", "bothsides" }, { "mirror", "bothsides" }, { "both", "bothsides" },
            { "clear", "clear" },   { "clearance", "clear" }, { "clearancefromhull", "clear" },
            { "fluid", "fluid" },   { "contents", "fluid" }, { "liquid", "fluid" }, { "liquiddensity", "fluid" },
            { "traph", "traph" },   { "trapheight", "traph" }, { "hatchheight", "traph" }, { "flangeheight", "traph" },
            { "mat", "mat" },       { "material", "mat" },     { "platematerial", "mat" },
            { "construction", "mat" }, { "panelmaterial", "mat" }, { "panelmat", "mat" },
            { "thk", "thk" },       { "thickness", "thk" },    { "platethickness", "thk" },
            { "panelt", "thk" },    { "panelthickness", "thk" }, { "panelthk", "thk" },
        };

        /// <summary>A Json-pack key reduced to its short tag: markup and [LIVE]/[TABLE] dropped,
        /// case and punctuation ignored, a leading 'tank' allowed. null if it names none.</summary>
        static string Canonical(string key)
        {
            // Example: "<b>Tank Start X [LIVE]</b>" loses its tags and the [LIVE] marker, is
            // lowercased and stripped to "tankstartx", misses the table, and then matches "startx"
            // once the leading "tank" is cut off, giving "stxmm".
            string s = Regex.Replace(Regex.Replace(key ?? "", "<[^>]*>", ""), @"\[(LIVE|TABLE)\]", "", RegexOptions.IgnoreCase)
                            .ToLowerInvariant();
            var t = new string(s.Where(char.IsLetterOrDigit).ToArray());
            string tag;
            if (Aliases.TryGetValue(t, out tag)) return tag;
            if (t.StartsWith("tank") && Aliases.TryGetValue(t.Substring(4), out tag)) return tag;
            return null;
        }

        /// <summary>Each Json item parsed into dicts of canonical tag -> values, one per object,
        /// each carrying the item's position under RowKey.</summary>
        public static List<Dictionary<string, List<object>>> ReadJson(List<object> json, TankReport report)
        {
            var rows = new List<Dictionary<string, List<object>>>();
            if (json == null) return rows;

            // The counter moves before blank items are skipped, so a blank item still uses up a
            // position.
            int rowNo = -1;                     // the item's position IS its row (nulls included)
            foreach (object raw in json)
            {
                rowNo++;
                string j = raw == null ? null : raw.ToString();
                if (string.IsNullOrWhiteSpace(j)) continue;
                object root;
                // A bad item is reported and skipped, and the other items are still read.
                try { root = new MiniJson(j).Parse(); }
                catch (Exception e) { report.Fail("Json is not valid JSON (" + e.Message + ").", "Check the JsonPack row."); continue; }

                var objs = new List<Dictionary<string, object>>();
                // An array root keeps only its object elements, each becoming its own row with the
                // same row number, and a scalar root gives no rows.
                if (root is Dictionary<string, object>) objs.Add((Dictionary<string, object>)root);
                else if (root is List<object>) objs.AddRange(((List<object>)root).OfType<Dictionary<string, object>>());

                foreach (Dictionary<string, object> o in objs)
                {
                    // The position is stored as a double so that Resolve reads it back through Num
                    // like any Json number.
                    var row = new Dictionary<string, List<object>> { { RowKey, new List<object> { (double)rowNo } } };
                    foreach (KeyValuePair<string, object> kv in o)
                    {
                        string tag = Canonical(kv.Key);
                        if (tag == null)
                        {
                            // No setting name matched, so look at the value. A known fluid or plate
                            // material is taken as such - a vetted spelling is enough, nothing here guesses.
                            string sv = kv.Value as string;
                            string byValue = null;
                            if (!string.IsNullOrWhiteSpace(sv))
                            {
                                if (TankBuilder.Fluids.ContainsKey(sv.Trim())) byValue = "fluid";
                                else if (PlateLib.Get(sv) != null)             byValue = "mat";
                            }
                            // The guessed tag is used only when no other key in the same object
                            // names that tag and no earlier guess filled it, so an explicit Fluid
                            // or Material key wins whatever its order, and among several unnamed
                            // matches the first one wins.
                            if (byValue != null && !o.Keys.Any(k => Canonical(k) == byValue) && !row.ContainsKey(byValue))
                            {
                                row[byValue] = new List<object> { sv.Trim() };
                                report.Info("Json key '" + kv.Key + "' = '" + sv.Trim() + "' read as the "
                                    + (byValue == "fluid" ? "Fluid" : "plate Material") + ".");
                            }
                            else
                            {
                                report.Info("Json key '" + kv.Key + "' is not a tank setting; ignored.");
                            }
                            continue;
                        }
                        // Arrays stay as lists so that Resolve can spread them across tanks, and a
                        // scalar, null included, becomes a one-item list.
                        List<object> list = kv.Value as List<object> ?? new List<object> { kv.Value };
                        // When two aliases in one object map to the same tag, the one enumerated
                        // later overwrites the other.
                        row[tag] = list;
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static List<TankSettings> Resolve(Dictionary<string, List<object>> pins,
            List<Dictionary<string, List<object>>> json, TankReport report)
        {
            // Json rows that create a tank, spread out so the i-th value of every key makes row i.
            var jsonRows = new List<Dictionary<string, List<object>>>();
            foreach (Dictionary<string, List<object>> jr in json)
            {
                List<object> cj; bool willCreateJ;
                // The row is kept when create is missing, empty, unreadable or true, and only a
                // readable false drops it.
                if (!jr.TryGetValue("create", out cj) || cj.Count == 0 || !Bool(cj[0], out willCreateJ) || willCreateJ)
                {
                    // k is the longest value list, and shorter lists repeat their last value.
                    // Example: {"name":["A","B","C"],"fluid":"Diesel"} gives three rows, A, B and
                    // C, each with Diesel. RowKey always holds one value, so k is at least 1, and
                    // an empty list yields null.
                    int k = jr.Values.Select(v => v.Count).DefaultIfEmpty(1).Max();
                    for (int r = 0; r < k; r++)
                    {
                        int idx = r;
                        jsonRows.Add(jr.ToDictionary(kv => kv.Key,
                            kv => new List<object> { kv.Value.Count == 0 ? null : kv.Value[Math.Min(idx, kv.Value.Count - 1)] }));
                    }
                }
            }
            // Only non-blank start and end pins count. With two stx pins and five Json rows there
            // are two tanks, and only Json rows 0 and 1 fill their gaps.
            int n = Math.Max(Count(pins["stx"]), Count(pins["enx"]));
            if (n == 0)
            {
                // With no start or end pins, only Json rows that carry some start or end
                // information become tanks.
                jsonRows = jsonRows.Where(r => r.ContainsKey("stx") || r.ContainsKey("enx") || r.ContainsKey("stxmm") || r.ContainsKey("enxmm") || r.ContainsKey("stxid") || r.ContainsKey("enxid")).ToList();
                n = jsonRows.Count;
            }

            var list = new List<TankSettings>();
            for (int i = 0; i < n; i++)
            {
                // A pin wins; a Json key fills whatever its pin left out.
                Func<string, object> pin = key =>
                {
                    List<object> l; pins.TryGetValue(key, out l);
                    // When there are more tanks than pin values, the last pin value is reused for
                    // the later tanks.
                    if (Count(l) > 0) return l[Math.Min(i, l.Count - 1)];
                    List<object> jv;
                    // Later tanks likewise fall back to the last Json row.
                    if (jsonRows.Count > 0 && jsonRows[Math.Min(i, jsonRows.Count - 1)].TryGetValue(key, out jv) && jv.Count > 0)
                        return jv[0];
                    return null;
                };

                var s = new TankSettings();
                s.Name = Str(pin("name"));
                // Unnamed tanks are numbered from 1 by their position, so the first one is
                // "Tank1".
                if (string.IsNullOrWhiteSpace(s.Name)) s.Name = "Tank" + (i + 1).ToString();

                s.Stx = pin("stx");
                s.Enx = pin("enx");
                s.StxId = Str(pin("stxid"));
                s.EnxId = Str(pin("enxid"));
                double rw;
                // The fractional part is cut off by the int cast.
                if (Num(pin(RowKey), out rw)) s.RowIndex = (int)rw;
                double stm;
                if (Num(pin("stxmm"), out stm)) s.StxMm = stm;
                if (Num(pin("enxmm"), out stm)) s.EnxMm = stm;

                s.Fluid = Str(pin("fluid"));
                if (string.IsNullOrWhiteSpace(s.Fluid))
                {
                    // Without Json rows Diesel is the quiet default; with them a missing Fluid is reported.
                    if (jsonRows.Count > 0) report.Fail("'" + s.Name + "': no Fluid in the Json - Diesel used.",
                        "Add the fluid to the JsonPack (a key named Fluid, or any key whose value is a fluid name), or pick it on the Fluid dropdown.");
                    s.Fluid = "Diesel";
                }
                double num;
                if (Num(pin("outht"), out num)) s.OutHtMm = num;
                if (Num(pin("outang"), out num)) s.OutAngDeg = num;
                if (Num(pin("topz"), out num)) s.TopZMm = num;
                if (Num(pin("clear"), out num)) s.ClearMm = num;
                // Zero or negative values are ignored here, leaving the defaults: 40 for the trap
                // height and NaN for the thickness.
                if (Num(pin("traph"), out num) && num > 0) s.TrapHMm = num;
                if (Num(pin("thk"), out num) && num > 0) s.ThkMm = num;
                s.Mat = Str(pin("mat"));
                // Example: 35 in the pack becomes 350 mm.
                if (Num(pin("iny"), out num)) s.InYMm = num * 10.0;   // settings file stores cm, the tank works in mm
                bool b;
                // An unreadable flag leaves the default, which is true for BuiltIn and false for
                // the two side flags.
                if (Bool(pin("builtin"), out b)) s.BuiltIn = b;
                if (Bool(pin("otherside"), out b)) s.OtherSide = b;
                if (Bool(pin("bothsides"), out b)) s.BothSides = b;
                list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// Counts only entries that are non-null and whose text is not blank.
        /// </summary>
        static int Count(List<object> l) { return l == null ? 0 : l.Count(o => o != null && !string.IsNullOrWhiteSpace(Str(o))); }

        public static string Str(object o)
        {
            if (o == null) return null;
            // Grasshopper goo is unwrapped to its script value before it is turned into text.
            var g = o as IGH_Goo; if (g != null) o = g.ScriptVariable();
            // Invariant formatting keeps the decimal point, so Num can parse the text back.
            if (o is double) return ((double)o).ToString(CultureInfo.InvariantCulture);
            return o == null ? null : o.ToString().Trim();
        }

        public static bool Num(object o, out double v)
        {
            v = double.NaN;
            if (o == null) return false;
            // A NaN is rejected, so NaN can keep meaning "not set" in the fields below.
            if (o is double) { v = (double)o; return !double.IsNaN(v); }
            if (o is int) { v = (int)o; return true; }
            string s = Str(o);
            return !string.IsNullOrEmpty(s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        static bool Bool(object o, out bool v)
        {
            v = false;
            if (o == null) return false;
            if (o is bool) { v = (bool)o; return true; }
            // A Json 1.0 becomes the text "1" through Str and reads as true, while 2.0 becomes "2"
            // and is unreadable, so Bool returns false and the default stays.
            string s = (Str(o) ?? "").ToLowerInvariant();
            if (s == "true" || s == "1" || s == "yes") { v = true; return true; }
            if (s == "false" || s == "0" || s == "no") { v = false; return true; }
            return false;
        }

        /// <summary>
        /// NaN marks a station that was not given.
        /// </summary>
        public double StxMm = double.NaN, EnxMm = double.NaN;
        public int RowIndex = -1;                               // which Json row these settings came from
        public double OutHtMm = double.NaN;  // NaN: not set on this row
        public double TopZMm = double.NaN;
        public double InYMm = double.NaN;    // NaN: not set on this row
        public bool BuiltIn = true;
        /// <summary>
        /// This default stays when the trap height is missing or not positive.
        /// </summary>
        public double TrapHMm = 40;
        public double ThkMm = double.NaN;      // NaN: not set on this row
    }
}
