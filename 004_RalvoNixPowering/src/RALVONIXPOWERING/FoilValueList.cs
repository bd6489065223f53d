// Reliable dropdown population for wing foil options.
// Keep connected value lists aligned with our list items.
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace RalvoNix.Powering
{
    /// <summary>
    /// Static helper that rewrites Grasshopper value lists wired into an input so that their
    /// entries equal a given name/expression table, keeping the user's choice where it can.
    /// </summary>
    internal static class FoilValueList
    {
        /// <summary>
        /// Each entry pairs a display name with its expression string, the index from "0" to "6".
        /// Sync and Matches compare expressions as strings, so these must stay the exact text that
        /// a list item's expression reduces to.
        /// </summary>
        public static readonly (string Name, string Expr)[] Families =
        {
            ("4-digit symmetric (00tt)", 0.ToString()),
            ("4-digit cambered (mptt)", 1.ToString()),
            ("4-digit modified (00tt-IJ)", 2.ToString()),
            ("5-digit (230xx)", 3.ToString()),
            ("63-series (peak 35%)", 4.ToString()),
            ("64-series (peak 35-40%)", 5.ToString()),
            ("65-series (peak 40%)", 6.ToString()),
        };

        /// <summary>
        /// Only sources that resolve to a GH_ValueList and differ from items are touched. The
        /// chosen index is found now, but the list is rewritten later in a scheduled callback.
        /// defaultIndex is used when nothing selected matches; it is clamped into range then.
        /// </summary>
        public static void Sync(IGH_Param? input, (string Name, string Expr)[] items, int defaultIndex)
        {
            if (input == null || items == null || items.Length == 0)
                return;

            foreach (var source in input.Sources)
            {
                // A source may be the value list itself, or an object whose top-level attribute
                // owner is the value list.
                var valueList = source as GH_ValueList ?? (source as IGH_DocumentObject)?.Attributes?.GetTopLevel?.DocObject as GH_ValueList;
                // Skipping lists that already match means a list is rewritten once, not on every
                // solve, and its selection is left alone.
                if (valueList == null || Matches(valueList, items))
                    continue;

                int keep = defaultIndex;
                var selected = valueList.FirstSelectedItem;
                if (selected != null)
                {
                    // Surrounding whitespace and quotes are removed, so a stored expression of
                    // "\"3\"" compares equal to "3". The first item matching by expression or by
                    // name wins.
                    string expr = (selected.Expression ?? "").Trim().Trim('"');
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (items[i].Expr == expr || items[i].Name == selected.Name)
                        {
                            keep = i;
                            break;
                        }
                    }
                }

                // The guid is captured so the deferred callback can tell whether it still refers
                // to the same object.
                var guid = valueList.InstanceGuid;
                var doc = valueList.OnPingDocument();
                if (doc != null)
                {
                    // The edit is deferred to a solution scheduled 5 ms later rather than made
                    // while the current solution runs.
                    doc.ScheduleSolution(5, _ =>
                    {
                        if (valueList == null || valueList.InstanceGuid != guid)
                            return;

                        valueList.ListItems.Clear();
                        foreach (var item in items)
                            valueList.ListItems.Add(new GH_ValueListItem(item.Name, item.Expr));
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        if (valueList.ListItems.Count == 0)
                            return;
                        // The clamp keeps the index valid: keep = 9 with 7 items selects 6, and a
                        // negative default selects 0.
                        valueList.SelectItem(Math.Max(0, Math.Min(keep, valueList.ListItems.Count - 1)));
                    });
                }
            }
        }

        /// <summary>
        /// Order matters: counts must be equal, and at each position both the name and the
        /// normalized expression must be equal.
        /// </summary>
        private static bool Matches(GH_ValueList valueList, (string Name, string Expr)[] items)
        {
            if (valueList.ListItems.Count != items.Length)
                return false;
            for (int i = 0; i < items.Length; i++)
            {
                if (valueList.ListItems[i].Name != items[i].Name)
                    return false;
                if ((valueList.ListItems[i].Expression ?? "").Trim().Trim('"') != items[i].Item2)
                    return false;
            }
            return true;
        }
    }
}
