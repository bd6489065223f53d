/*
 * Finds the value lists that feed a component input, either as a direct source or through a
 * source's top-level owner. Each one whose items differ from the wanted set is rewritten to those
 * items as a dropdown. The old selection is matched to a new index by value or name before the
 * rewrite and is selected again afterwards. The rewrite runs in a scheduled solution callback
 * rather than straight away.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace RalvoNix.Charts;

/// <summary>
/// Keeps a value-list wired into a component input in step with a fixed set of (name, value) items,
/// keeping the current selection where it still exists.
/// </summary>
internal static class ChartValueList
{
    public static void Sync(IGH_Param input, (string Name, string Value)[] items, int defaultIndex)
    {
        // A null input or an empty item set leaves every connected list untouched.
        if (input == null || items == null || items.Length == 0) return;

        foreach (var source in input.Sources)
        {
            var valueList = source as GH_ValueList
                ?? source?.Attributes?.GetTopLevel?.DocObject as GH_ValueList;
            // Lists that already match are skipped, so calling this again with the same items
            // schedules nothing.
            if (valueList == null || Matches(valueList, items)) continue;

            int keep = defaultIndex;
            var selected = valueList.FirstSelectedItem;
            if (selected != null)
            {
                // Stored expressions may be quoted, so "abc" with its quotes is compared as abc.
                string expression = (selected.Expression ?? "").Trim().Trim('"');
                for (int i = 0; i < items.Length; i++)
                {
                    // The first item whose value or name matches wins; with no match the index
                    // stays at defaultIndex.
                    if (items[i].Value == expression || items[i].Name == selected.Name)
                    {
                        keep = i;
                        break;
                    }
                }
            }

            var captured = valueList;
            // The callback bails out if the instance GUID differs by the time it runs.
            Guid expectedGuid = valueList.InstanceGuid;
            var doc = valueList.OnPingDocument();
            if (doc == null) continue;

            doc.ScheduleSolution(5, _ =>
            {
                if (captured == null || captured.InstanceGuid != expectedGuid) return;
                captured.ListItems.Clear();
                foreach (var item in items)
                    captured.ListItems.Add(new GH_ValueListItem(item.Name, item.Value));
                captured.ListMode = GH_ValueListMode.DropDown;
                if (captured.ListItems.Count == 0) return;
                // The index is clamped, so a defaultIndex of 10 with 3 items selects the last
                // item.
                captured.SelectItem(Math.Max(0, Math.Min(keep, captured.ListItems.Count - 1)));
            });
        }
    }

    /// <summary>
    /// The comparison depends on order: the counts must be equal and each position must have the
    /// same name and unquoted expression.
    /// </summary>
    private static bool Matches(GH_ValueList valueList, (string Name, string Value)[] items)
    {
        if (valueList.ListItems.Count != items.Length) return false;
        for (int i = 0; i < items.Length; i++)
        {
            if (valueList.ListItems[i].Name != items[i].Name) return false;
            if ((valueList.ListItems[i].Expression ?? "").Trim().Trim('"') != items[i].Value) return false;
        }
        return true;
    }
}
