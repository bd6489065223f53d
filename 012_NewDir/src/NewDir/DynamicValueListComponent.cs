using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Special;
using Rhino;
using RalvoNix.Gh;

namespace RalvoNix.Components;

/// <summary>
/// Fills the Value List wired into the VL input with the Values items. Each
/// item can carry its own value with the syntax "Name=value", where value is
/// the expression the list item evaluates:
///
///   "File1=\"Drawing 1.png\""    item name "File1", value text: Drawing 1.png
///   "File2=2"                    item name "File2", value number: 2
///   "File3=@\"C:\\path\"" or "File3=Image_Dir + \"\\PB3.png\""
///                                item name "File3", value: the expression itself
///   "Full Image"                 no "=": name and value are both the text Full Image
///
///   VL       the Value List to fill, found from the object wired into this input
///   Values   -> items; Name=value per item (see the syntax above), an
///            empty list does nothing
///   Run      -> must be true to change the list, otherwise the VL is left
///            alone and just reports its current selection
///   ValueIsIndex -> true: instead of the expression, each item's value is its own
///            position (0, 1, 2, ...). The names list is unchanged.
///   Status   -> what happened on this solve
///   VL_Out   -> the name of the selected list item
///   Msg      -> this component's debug report section (collected by YSDebug).
///
/// The list is changed from a one-off scheduled solution callback, not from
/// SolveInstance itself. The callback re-checks the list by instance GUID
/// before it changes anything.
/// </summary>
public class DynamicValueListComponent : GH_Component
{
    public override Guid ComponentGuid
    {
        get { return new Guid("e685b375-d7d0-418e-b700-4049dd870d40"); }
    }

    public override GH_Exposure Exposure
    {
        get { return GH_Exposure.secondary; }
    }

    private string _lastHash = "";
    // True while this component is writing to the value list itself.
    private bool _applying;
    // Which Value List the last refresh was for. The hash alone lets two VLs that
    // happen to be given the same items clobber each other.
    private string _lastVlGuid = "";

    public DynamicValueListComponent()
      : base(
          "Dynamic Value List",
          "Dynamic VL",
          "Fills the connected Value List from Values when they change, and outputs its selection. An item \"Name=expr\" gives the list item a separate value.",
          "RalvoNix",
          "Admin")
    {
    }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "VL",
            "VL",
            "Wire the Value List to fill here",
            GH_ParamAccess.item);

        pManager.AddGenericParameter(
            "Values",
            "Values",
            "Items for the list",
            GH_ParamAccess.list);

        pManager.AddBooleanParameter(
            "Run",
            "Run",
            "True to apply changes",
            GH_ParamAccess.item,
            false);

        pManager.AddBooleanParameter(
            "ValueIsIndex",
            "ValIdx",
            "True: each item's value is its index, not its text",
            GH_ParamAccess.item,
            false);

        // Every input is optional so a null or disconnected wire never just
        // turns the whole component off; each one is checked and reported below.
        for (int i = 0; i < 4; i++)
            pManager[i].Optional = true;
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Status", "Status", "What happened on this solve", GH_ParamAccess.item);
        pManager.AddTextParameter("VL_Out", "VL_Out", "Name of the selected list item", GH_ParamAccess.item);
        pManager.AddTextParameter("Msg", "Msg", "Debug report section (collected by YSDebug)", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        DebugReport report = new DebugReport("Dynamic value lists");

        // ------------------------------------------------------------------
        // Resolve the value list from whatever the VL input connects to.
        // GetTopLevel can come back as something that is not the value list
        // itself, so this has to check it, and say why when it is not a match.
        // ------------------------------------------------------------------
        GH_ValueList valueList = null;
        string vlResolveError = null;
        try
        {
            IGH_Param dataParam = Params.Input[0];
            int sourceCount = dataParam.SourceCount;
            if (sourceCount == 0)
            {
                vlResolveError = "VL input: nothing connected";
            }
            else
            {
                // Only the first source is used, even if more than one object is wired into VL.
                IGH_DocumentObject source = dataParam.Sources[0]?.Attributes?.GetTopLevel?.DocObject;
                valueList = source as GH_ValueList;
                if (valueList == null)
                    vlResolveError = "Connected object is not a Value List (got: " + (source?.GetType().Name ?? "null") + ")";
            }
        }
        catch (Exception ex)
        {
            vlResolveError = "Could not resolve VL: " + ex.Message;
        }

        if (vlResolveError != null)
        {
            report.Fail(vlResolveError, "Wire a Value List into the VL input.");
            // On a resolve failure only Status and Msg are set; VL_Out is left empty.
            DA.SetData(0, vlResolveError);
            DA.SetData(2, report.Text);
            return;
        }

        // Read the current selection up front: VL_Out reports it even
        // on a solve that does not change the list.
        string currentSelection = valueList.FirstSelectedItem?.Name ?? "";

        // ------------------------------------------------------------------
        // While the queued update is writing to the list, only report the
        // selection.
        // ------------------------------------------------------------------
        if (_applying)
        {
            DA.SetData(0, "Applying queued update...");
            DA.SetData(1, currentSelection);
            report.Ok("'" + valueList.NickName + "': applying an update");
            DA.SetData(2, report.Text);
            return;
        }

        // ------------------------------------------------------------------
        // Read the values list and the switches.
        // ------------------------------------------------------------------
        List<IGH_Goo> incomingRaw = new List<IGH_Goo>();
        DA.GetDataList(1, incomingRaw);
        // Null items are skipped; everything else is read as text.
        List<string> values = incomingRaw.Where(g => g != null).Select(GooText).ToList();

        bool run = false;
        bool useIndex = false;
        DA.GetData(2, ref run);
        DA.GetData(3, ref useIndex);

        string vlGuid = valueList.InstanceGuid.ToString();
        // The VL's InstanceGuid is compared too, so a different list given the
        // same items is still filled.
        string hash = string.Join("\u001F", values) + "\u001E" + values.Count + "_" + useIndex;
        // Either a new item set or a different Value List counts as a change, so the same Values
        // wired to a second list still fill it.
        bool changed = hash != _lastHash || vlGuid != _lastVlGuid;

        // ------------------------------------------------------------------
        // Queue the injection only when asked for and something changed.
        // ------------------------------------------------------------------
        string status;
        if (run && changed)
        {
            // An empty Values list would wipe every item out of the VL, so the
            // list is left alone.
            if (values.Count == 0)
            {
                status = "Values list is empty - nothing injected";
                report.Info("'" + valueList.NickName + "': Values is empty, the list was not changed");
            }
            else
            {
                GH_Document doc = valueList.OnPingDocument();
                if (doc == null)
                {
                    status = "Could not queue update (no GH document)";
                    report.Fail(status, "Send this report.");
                }
                else
                {
                    // The hash and GUID are stored only once the update is queued. An empty Values
                    // list or a missing document is therefore tried again on the next solve.
                    _lastHash = hash;
                    _lastVlGuid = vlGuid;
                    // The callback gets its own copy of the strings, so later changes to the local
                    // list cannot alter what is injected.
                    QueueInjection(doc, valueList, new List<string>(values), useIndex, valueList.InstanceGuid);
                    status = "Queued " + values.Count + " item(s)";
                    report.Ok($"'{valueList.NickName}': filled with {values.Count} item(s)");
                }
            }
        }
        else if (!run)
        {
            status = "Run = false - set Run to true to inject";
            report.Info("'" + valueList.NickName + "': Run is False, the list is not updated");
        }
        else
        {
            status = "Up to date (" + values.Count + " item(s), no change)";
            report.Ok($"'{valueList.NickName}': up to date, {values.Count} item(s), '{currentSelection}' selected");
        }

        DA.SetData(0, status);
        DA.SetData(1, currentSelection);
        DA.SetData(2, report.Text);
    }

    private static string GooText(IGH_Goo g)
    {
        // A GH_String is unwrapped to its raw value; any other goo falls back to its ToString
        // text.
        return g is GH_String s ? s.Value : g.ToString();
    }

    // "Name=expression" becomes a list item with its own value; anything
    // without an "=" (or outside our syntax) both reads and is stored as its text.
    private static void ParseItem(string line, out string name, out string expr)
    {
        // A null or empty line still becomes an item, with a placeholder name and an empty text
        // value.
        if (string.IsNullOrEmpty(line))
        {
            name = "(empty)";
            expr = "\"\"";
            return;
        }
        int eq = line.IndexOf('=');
        // A leading "=" (no name) or a trailing "=" (no value) is not split. "=x" becomes a plain
        // text item named "=x".
        if (eq > 0 && eq < line.Length - 1)
        {
            // Both sides are trimmed: "A = 5" gives name "A" and expression "5".
            name = line.Substring(0, eq).Trim();
            expr = line.Substring(eq + 1).Trim();
        }
        else
        {
            name = line;
            // Backslashes are doubled before quotes are escaped. The reverse order would also
            // double the backslashes added for the quotes. Example: a"b\ becomes "a\"b\\".
            expr = "\"" + line.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }

    /// <summary>
    /// Schedules the injection as a one-off callback of the next solution. The
    /// callback checks that the list is still the expected one, rebuilds its
    /// items, and keeps the previous selection where the names match.
    /// </summary>
    private void QueueInjection(GH_Document doc, GH_ValueList valueList, List<string> values, bool useIndex, Guid expected)
    {
        // The items are replaced in a callback scheduled 5 ms ahead, just before the next
        // solution, rather than while the current solution is running.
        doc.ScheduleSolution(5,
            _ =>
            {

                // Re-check inside the delegate: by the time it runs the VL may have
                // been replaced by a different one.
                if (valueList == null || valueList.InstanceGuid != expected)
                    return;

                // Build the item list.
                List<GH_ValueListItem> items = new List<GH_ValueListItem>();
                for (int i = 0; i < values.Count; i++)
                {
                    if (values[i] == null)
                        continue;
                    ParseItem(values[i], out string itemName, out string itemExpr);
                    if (useIndex)
                        itemExpr = i.ToString();
                    items.Add(new GH_ValueListItem(itemName, itemExpr));
                }

                // Nothing to do when the list already has exactly these items.
                if (SameItems(valueList, items))
                    return;

                // Remember the selection from before the change.
                HashSet<string> previouslySelected = new HashSet<string>(
                    valueList.SelectedItems.Select(it => it.Name));

                // While this flag is set, any solve of this component only reports the selection
                // and cannot queue another update. The finally block clears it even if a write
                // throws.
                _applying = true;
                try
                {
                    // ---- Replace the list items ----
                    valueList.ListItems.Clear();
                    foreach (GH_ValueListItem item in items)
                        valueList.ListItems.Add(item);

                    // Restore the previous selection by item name.
                    bool anySelected = false;
                    foreach (GH_ValueListItem item in valueList.ListItems)
                    {
                        item.Selected = previouslySelected.Contains(item.Name);
                        anySelected |= item.Selected;
                    }

                    // Something has to be selected.
                    if (!anySelected && valueList.ListItems.Count > 0)
                        valueList.SelectItem(0);

                    // false expires the list and its dependents without starting a solution here;
                    // the scheduled solution recomputes them.
                    valueList.ExpireSolution(false);
                }
                finally
                {
                    _applying = false;
                }
                return;
            });
    }

    private static bool SameItems(GH_ValueList valueList, List<GH_ValueListItem> items)
    {
        if (valueList.ListItems.Count != items.Count)
            return false;
        for (int i = 0; i < items.Count; i++)
        {
            GH_ValueListItem existing = valueList.ListItems[i];
            if (existing.Name != items[i].Name || existing.Expression != items[i].Expression)
                return false;
        }
        return true;
    }

    protected override Bitmap Icon => RalvoNixGhIcon.For("DynVL");
}
