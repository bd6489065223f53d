/*
 * Captures the current values of Grasshopper input widgets into PresetParamEntry records and
 * writes them back later. The widgets covered are number sliders, dial knobs, multidimensional
 * sliders, toggles, unwired panels, value lists, colour swatches and colour pickers.
 * BuildExcludeGuids collects the objects a preset must leave alone, and both CaptureGhParams and
 * RestoreGhParamsDeferred consult that set. Restores and VerSel value-list rebuilds are not run on
 * the spot: Defer queues them, and OnDeferredIdle drains the queue on Rhino's idle event once the
 * tracked document's solution depth is zero. After draining, it starts one NewSolution if
 * MarkNeedSolution was called. The deferral fields are static, so every caller in the process
 * shares one queue and one tracked document.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace RalvoNix.Presets
{
    /// <summary>
    /// All state here is static and process-wide, so presets on different components share the same
    /// deferral queue.
    /// </summary>
    internal static class PresetCapture
    {
        // Deferred-restore plumbing: parameter writes are queued and run on Rhino's
        // idle event once the document is not solving.
        private static readonly object DeferLock = new object();
        /// <summary>
        /// Pending write actions, appended by Defer and drained in batches, in insertion order, by
        /// OnDeferredIdle.
        /// </summary>
        private static readonly List<Action> DeferQueue = new List<Action>();
        /// <summary>
        /// The most recent non-null document passed to Defer; a later call overwrites it, so only
        /// one document is checked for idleness per drain.
        /// </summary>
        private static GH_Document DeferDoc;
        /// <summary>
        /// True from the first Defer call until the queue is found empty, which stops the Idle
        /// handler from being subscribed twice.
        /// </summary>
        private static bool DeferArmed;
        /// <summary>
        /// Set by MarkNeedSolution without taking DeferLock; it is read and cleared only after the
        /// queue has drained.
        /// </summary>
        private static bool DeferNeedSolution;

        /// <summary>
        /// GUID strings that must NOT be captured/restored as part of a preset:
        /// this component, VerSel / VersionSelect / preset-number sliders,
        /// value lists feeding a VerSel input, the direct sources of this
        /// component's inputs (and their top-level owners), and any
        /// Script / Python / CSharp component. Case-insensitive GUID keys.
        /// </summary>
        internal static HashSet<string> BuildExcludeGuids(GH_Document ghDoc, IGH_DocumentObject self)
        {
            // Keys are GUID strings compared ignoring case, and the calling component is excluded
            // even when no document is given.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (self != null)
                set.Add(self.InstanceGuid.ToString());
            if (ghDoc == null)
                return set;

            foreach (IGH_DocumentObject o in ghDoc.Objects)
            {
                if (o == null) continue;

                // Sliders named VerSel / VersionSelect / PresetNumber / Preset
                if (o is GH_NumberSlider ns)
                {
                    // Spaces are stripped and case folded before comparing, so "Version Select"
                    // and "versionselect" both match.
                    string nick = (ns.NickName ?? "").ToLowerInvariant().Replace(" ", "");
                    if (nick == "versel" || nick == "versionselect" || nick == "presetnumber" || nick == "preset")
                        set.Add(o.InstanceGuid.ToString());
                }

                // Value lists feeding a VERSEL input
                if (o is GH_ValueList vl && FeedsVerSel(vl))
                    set.Add(o.InstanceGuid.ToString());

                // Script / Python / CSharp components
                string tn = o.GetType().Name ?? "";
                // This is a substring test on the runtime class name, so any class whose name
                // merely contains one of these words is excluded as well.
                if (tn.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    tn.IndexOf("Python", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    tn.IndexOf("CSharp", StringComparison.OrdinalIgnoreCase) >= 0)
                    set.Add(o.InstanceGuid.ToString());
            }

            // Direct sources feeding this component's inputs.
            ExcludeUpstreamOf(self, set);
            return set;
        }

        /// <summary>
        /// Only acts when self is a component; every parameter wired into any of its inputs, plus
        /// that parameter's top-level owner (for example the component owning an output), is added
        /// to the set.
        /// </summary>
        private static void ExcludeUpstreamOf(IGH_DocumentObject self, HashSet<string> exclude)
        {
            if (!(self is IGH_Component comp) || comp.Params?.Input == null)
                return;
            foreach (IGH_Param input in comp.Params.Input)
            {
                if (input?.Sources == null)
                    continue;
                foreach (IGH_Param source in input.Sources)
                {
                    if (source == null)
                        continue;
                    // The input's direct source and its top-level owner.
                    exclude.Add(source.InstanceGuid.ToString());
                    // If resolving the owner throws, it is ignored; the source GUID itself has
                    // already been added.
                    try
                    {
                        IGH_DocumentObject top = source.Attributes?.GetTopLevel?.DocObject;
                        if (top != null)
                            exclude.Add(top.InstanceGuid.ToString());
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns true when any recipient's nickname or name equals VerSel or VersionSelect
        /// ignoring case. Unlike the slider test, spaces are not stripped. Any exception while
        /// enumerating recipients yields false.
        /// </summary>
        private static bool FeedsVerSel(GH_ValueList vl)
        {
            if (vl == null)
                return false;
            try
            {
                foreach (IGH_Param r in vl.Recipients)
                {
                    string nick = r?.NickName ?? "";
                    string name = r?.Name ?? "";
                    if (string.Equals(nick, "VerSel", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(nick, "VersionSelect", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "VerSel", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "VersionSelect", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks every document object and emits at most one entry per supported widget.
        /// Unsupported types produce nothing, and decimal widget values are converted to double. A
        /// null document gives an empty list.
        /// </summary>
        internal static List<PresetParamEntry> CaptureGhParams(GH_Document ghDoc, HashSet<string> excludeGuids)
        {
            var result = new List<PresetParamEntry>();
            if (ghDoc == null)
                return result;

            foreach (IGH_DocumentObject obj in ghDoc.Objects)
            {
                if (obj == null)
                    continue;

                string tn = obj.GetType().Name ?? "";
                // Script-like objects are skipped here too, so they stay out even when the exclude
                // set is null.
                if (tn.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    tn.IndexOf("Python", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    tn.IndexOf("CSharp", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                string guid = obj.InstanceGuid.ToString();

                // Skip excluded (VerSel etc.) components entirely.
                if (excludeGuids != null && excludeGuids.Contains(guid))
                    continue;

                if (obj is GH_NumberSlider slider)
                {
                    // The range is stored with the value so that a restore can re-establish min
                    // and max before setting the value.
                    result.Add(new PresetParamEntry
                    {
                        Type = "Slider",
                        Guid = guid,
                        NickName = slider.NickName ?? "Slider",
                        Value = ToDouble(slider.Slider.Value),
                        Min = ToDouble(slider.Slider.Minimum),
                        Max = ToDouble(slider.Slider.Maximum)
                    });
                    continue;
                }

                if (obj is GH_DialKnob knob)
                {
                    result.Add(new PresetParamEntry
                    {
                        Type = "Knob",
                        Guid = guid,
                        NickName = knob.NickName ?? "Knob",
                        Value = ToDouble(knob.Value)
                    });
                    continue;
                }

                if (obj is GH_MultiDimensionalSlider mds)
                {
                    // The multidimensional slider's point is split into X, Y and Z, which a
                    // restore needs all three of.
                    Point3d pt = mds.Value;
                    result.Add(new PresetParamEntry
                    {
                        Type = "MultiSlider",
                        Guid = guid,
                        NickName = mds.NickName ?? "MultiSlider",
                        X = pt.X,
                        Y = pt.Y,
                        Z = pt.Z
                    });
                    continue;
                }

                if (obj is GH_BooleanToggle toggle)
                {
                    result.Add(new PresetParamEntry
                    {
                        Type = "Toggle",
                        Guid = guid,
                        NickName = toggle.NickName ?? "Toggle",
                        BoolValue = toggle.Value
                    });
                    continue;
                }

                if (obj is GH_Panel panel)
                {
                    // Skip panels that have sources (they display data, not user text).
                    if (panel.Sources == null || panel.Sources.Count == 0)
                    {
                        result.Add(new PresetParamEntry
                        {
                            Type = "Panel",
                            Guid = guid,
                            NickName = panel.NickName ?? "Panel",
                            PanelValue = panel.UserText ?? ""
                        });
                    }
                    continue;
                }

                if (obj is GH_ValueList vl)
                {
                    var selected = new List<int>();
                    var exprs = new List<string>();
                    var names = new List<string>();
                    // Only selected items are recorded, as three parallel lists of equal length
                    // (index, expression, name); SelectedListIndices pairs them by position.
                    for (int i = 0; i < vl.ListItems.Count; i++)
                    {
                        if (vl.ListItems[i].Selected)
                        {
                            selected.Add(i);
                            exprs.Add(vl.ListItems[i].Expression ?? "");
                            names.Add(vl.ListItems[i].Name ?? "");
                        }
                    }
                    result.Add(new PresetParamEntry
                    {
                        Type = "ValueList",
                        Guid = guid,
                        NickName = vl.NickName ?? "ValueList",
                        SelectedIndices = selected,
                        SelectedExprs = exprs,
                        SelectedNames = names
                    });
                    continue;
                }

                if (obj is GH_ColourSwatch swatch)
                {
                    // Colours are stored as separate R, G, B and A channels, and a restore
                    // requires all four.
                    Color c = swatch.SwatchColour;
                    result.Add(new PresetParamEntry
                    {
                        Type = "ColourSwatch",
                        Guid = guid,
                        NickName = swatch.NickName ?? "ColourSwatch",
                        R = c.R,
                        G = c.G,
                        B = c.B,
                        A = c.A
                    });
                    continue;
                }

                if (obj is GH_ColourPickerObject picker)
                {
                    Color c = picker.Colour;
                    result.Add(new PresetParamEntry
                    {
                        Type = "ColourPicker",
                        Guid = guid,
                        NickName = picker.NickName ?? "Picker",
                        R = c.R,
                        G = c.G,
                        B = c.B,
                        A = c.A
                    });
                    continue;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the match tables immediately, then queues the actual writes; when work is queued
        /// it returns null, and the result arrives only through onComplete. For a null document or
        /// an empty list, onComplete runs synchronously, and a result is also returned whose
        /// Unmatched equals the entry count, e.g. 3 entries give Unmatched 3.
        /// </summary>
        internal static RestoreResult RestoreGhParamsDeferred(GH_Document ghDoc, IList<PresetParamEntry> paramsList, HashSet<string> excludeGuids, Action<RestoreResult> onComplete = null)
        {
            if (ghDoc == null || paramsList == null || paramsList.Count == 0)
            {
                onComplete?.Invoke(new RestoreResult { Unmatched = paramsList?.Count ?? 0 });
                return new RestoreResult { Unmatched = paramsList?.Count ?? 0 };
            }

            // Nicknames are not unique: entries are matched by GUID first, and a
            // (Type, NickName) match is only used when it is unambiguous on both
            // the preset side and the document side.
            var lookupByGuid = new Dictionary<string, PresetParamEntry>(StringComparer.OrdinalIgnoreCase);
            var lookupByNick = new Dictionary<string, PresetParamEntry>(StringComparer.OrdinalIgnoreCase);
            var entryNickCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in paramsList)
            {
                // Entries without a GUID are in neither table, so they always end up counted as
                // Unmatched.
                if (string.IsNullOrWhiteSpace(e?.Guid))
                    continue;
                // If two entries share a GUID, the later one wins.
                lookupByGuid[e.Guid] = e;
                if (!string.IsNullOrWhiteSpace(e.Type) && !string.IsNullOrWhiteSpace(e.NickName))
                {
                    string key = e.Type + "|" + e.NickName;
                    // Entries per Type|NickName key are counted, and the first entry seen for each
                    // key is kept as the candidate.
                    entryNickCount[key] = entryNickCount.TryGetValue(key, out var c) ? c + 1 : 1;
                    if (!lookupByNick.ContainsKey(key))
                        lookupByNick[key] = e;
                }
            }
            // Count document objects per Type|Nickname
            var docNickCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var oo in ghDoc.Objects)
            {
                // ObjTypeKey is null for unsupported types, so those objects do not affect the
                // document-side counts.
                string t = oo == null ? null : ObjTypeKey(oo);
                if (string.IsNullOrWhiteSpace(t))
                    continue;
                string key2 = t + "|" + oo.NickName;
                docNickCount[key2] = docNickCount.TryGetValue(key2, out var c2) ? c2 + 1 : 1;
            }
            // Remove ambiguous nickname matches (duplicates on either side)
            foreach (var key in lookupByNick.Keys.ToList())
            {
                // A key survives only with exactly one entry and exactly one document object. For
                // example, two preset entries "Slider|Width", or zero or two sliders named Width
                // on the canvas, both drop the key.
                if (entryNickCount[key] > 1 || !docNickCount.TryGetValue(key, out var dc) || dc > 1)
                    lookupByNick.Remove(key);
            }

            Defer(() =>
            {
                var r = new RestoreResult();
                // Collect changed objects so each is expired once at the end.
                var dirty = new List<IGH_DocumentObject>();
                var dirtySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var handledEntries = new HashSet<PresetParamEntry>();
                // Solutions are disabled while values are written so that each setter does not
                // trigger a recompute; the finally block turns them back on even if an ApplyEntry
                // throws.
                GH_Document.EnableSolutions = false;
                try
                {
                    foreach (IGH_DocumentObject obj in ghDoc.Objects)
                    {
                        if (obj == null)
                            continue;
                        string guid = obj.InstanceGuid.ToString();
                        if (excludeGuids != null && excludeGuids.Contains(guid))
                        {
                            // Skipped counts excluded document objects, not preset entries.
                            r.Skipped += 1;
                            continue;
                        }
                        PresetParamEntry entry = null;
                        // A GUID match always takes priority; the Type|NickName table is consulted
                        // only when no entry carries this object's GUID.
                        if (lookupByGuid.TryGetValue(guid, out var byGuid))
                            entry = byGuid;
                        else
                        {
                            string key = ObjTypeKey(obj);
                            if (!string.IsNullOrWhiteSpace(key))
                            {
                                string nick = obj.NickName ?? "";
                                string compound = key + "|" + nick;
                                lookupByNick.TryGetValue(compound, out entry);
                            }
                        }
                        // ApplyEntry returns false on a type mismatch or missing fields, and such
                        // objects are neither counted nor expired.
                        if (entry == null || !ApplyEntry(obj, entry))
                            continue;
                        handledEntries.Add(entry);
                        if (dirtySet.Add(guid))
                            dirty.Add(obj);
                    }
                    r.Applied = dirty.Count;
                    // handledEntries is a set, so an entry applied to more than one object counts
                    // once. For example, 10 entries with 7 distinct ones applied gives Unmatched
                    // 3.
                    r.Unmatched = paramsList.Count - handledEntries.Count;
                }
                finally
                {
                    GH_Document.EnableSolutions = true;
                }
                // Expire each changed object once.
                foreach (IGH_DocumentObject d in dirty)
                {
                    // ExpireSolution(false) marks the object stale without recomputing. The single
                    // recompute comes from OnDeferredIdle after MarkNeedSolution below.
                    try { d.ExpireSolution(false); }
                    catch { }
                }
                if (dirty.Count > 0)
                    MarkNeedSolution();
                onComplete?.Invoke(r);
            }, ghDoc);

            return null;
        }

        /// <summary>
        /// Maps each saved selection to a current index by exact expression, then by name ignoring
        /// case, then by the captured index. For example, a saved expression "2" now sitting at
        /// index 3 selects 3. Entries lacking both expression and name lists fall back to raw
        /// indices.
        /// </summary>
        private static HashSet<int> SelectedListIndices(GH_ValueList vl, PresetParamEntry entry)
        {
            // Resolve the saved selection against the CURRENT list contents by
            // expression, then by name, rather than trusting raw indices, since the
            // list contents/order may have changed since capture.
            var sel = new HashSet<int>();
            var idx = entry.SelectedIndices ?? new List<int>();
            var exprs = entry.SelectedExprs;
            var names = entry.SelectedNames;
            if (exprs == null && names == null)
            {
                // Old preset without the new fields: legacy index behaviour.
                sel.UnionWith(idx);
                return sel;
            }
            // The longer of the two lists sets the count, so a missing partner value is treated as
            // null.
            int count = Math.Max(exprs?.Count ?? 0, names?.Count ?? 0);
            for (int i = 0; i < count; i++)
            {
                string expr = (exprs != null && i < exprs.Count) ? exprs[i] : null;
                string name = (names != null && i < names.Count) ? names[i] : null;
                int match = -1;
                if (!string.IsNullOrEmpty(expr))
                    match = vl.ListItems.FindIndex(li => string.Equals(li.Expression, expr, StringComparison.Ordinal));
                if (match < 0 && !string.IsNullOrEmpty(name))
                    match = vl.ListItems.FindIndex(li => string.Equals(li.Name, name, StringComparison.OrdinalIgnoreCase));
                // Captured index as last resort.
                if (match < 0 && i < idx.Count)
                    match = idx[i];
                if (match >= 0)
                    sel.Add(match);
            }
            return sel;
        }

        private static bool ApplyEntry(IGH_DocumentObject obj, PresetParamEntry entry)
        {
            string type = entry.Type ?? "";

            // Returns true for any slider entry, even one with no stored fields. The stored
            // doubles are cast to decimal.
            if (type == "Slider" && obj is GH_NumberSlider slider)
            {
                // Set min first, then max, then value — else the slider clamps the
                // value against the old range before new min/max are applied.
                if (entry.Min.HasValue)
                    slider.Slider.Minimum = (decimal)entry.Min.Value;
                if (entry.Max.HasValue)
                    slider.Slider.Maximum = (decimal)entry.Max.Value;
                if (entry.Value.HasValue)
                {
                    double v = entry.Value.Value;
                    // The value is clamped to the range now in effect. For example, a saved value
                    // of 12 with a restored range of 0..10 becomes 10.
                    double lo = (double)slider.Slider.Minimum;
                    double hi = (double)slider.Slider.Maximum;
                    if (v < lo) v = lo;
                    if (v > hi) v = hi;
                    slider.Slider.Value = (decimal)v;
                }
                return true;
            }

            if (type == "Knob" && obj is GH_DialKnob knob)
            {
                if (entry.Value.HasValue)
                {
                    // Knob values are written without any clamping.
                    knob.Value = (decimal)entry.Value.Value;
                    return true;
                }
                return false;
            }

            if (type == "MultiSlider" && obj is GH_MultiDimensionalSlider mds)
            {
                if (entry.X.HasValue && entry.Y.HasValue && entry.Z.HasValue)
                {
                    mds.Value = new Point3d(entry.X.Value, entry.Y.Value, entry.Z.Value);
                    return true;
                }
                return false;
            }

            if (type == "Toggle" && obj is GH_BooleanToggle toggle)
            {
                if (entry.BoolValue.HasValue)
                {
                    toggle.Value = entry.BoolValue.Value;
                    return true;
                }
                return false;
            }

            if (type == "Panel" && obj is GH_Panel panel)
            {
                // A panel entry always applies, and a null stored text becomes an empty string.
                panel.UserText = entry.PanelValue ?? "";
                return true;
            }

            if (type == "ValueList" && obj is GH_ValueList vl)
            {
                HashSet<int> selSet = SelectedListIndices(vl, entry);
                // Every item's selection is overwritten, so an empty resolved set clears the whole
                // selection.
                for (int i = 0; i < vl.ListItems.Count; i++)
                    vl.ListItems[i].Selected = selSet.Contains(i);
                return true;
            }

            if (type == "ColourSwatch" && obj is GH_ColourSwatch swatch)
            {
                if (entry.R.HasValue && entry.G.HasValue && entry.B.HasValue && entry.A.HasValue)
                {
                    swatch.SwatchColour = Color.FromArgb(entry.A.Value, entry.R.Value, entry.G.Value, entry.B.Value);
                    return true;
                }
                return false;
            }

            if (type == "ColourPicker" && obj is GH_ColourPickerObject picker)
            {
                if (entry.R.HasValue && entry.G.HasValue && entry.B.HasValue && entry.A.HasValue)
                {
                    picker.Colour = Color.FromArgb(entry.A.Value, entry.R.Value, entry.G.Value, entry.B.Value);

                    try
                    {
                        // After the colour changes, the picker's auto-save is triggered; any
                        // failure there is ignored.
                        picker.TriggerAutoSave();
                    }
                    catch { /* best effort */ }
                    return true;
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// These strings must equal the Type values written by CaptureGhParams, because nickname
        /// matching builds its keys from both.
        /// </summary>
        private static string ObjTypeKey(IGH_DocumentObject obj)
        {
            if (obj is GH_NumberSlider) return "Slider";
            if (obj is GH_DialKnob) return "Knob";
            if (obj is GH_MultiDimensionalSlider) return "MultiSlider";
            if (obj is GH_BooleanToggle) return "Toggle";
            if (obj is GH_Panel) return "Panel";
            if (obj is GH_ValueList) return "ValueList";
            if (obj is GH_ColourSwatch) return "ColourSwatch";
            if (obj is GH_ColourPickerObject) return "ColourPicker";
            return null;
        }

        /// <summary>
        /// Regenerate every value list feeding a VerSel input from the preset versions:
        /// current contents cleared, one "index: name" item per saved version,
        /// selection restored by the preferred name, else a previously selected
        /// name, falling back to the first item.
        /// </summary>
        internal static void RefreshVersionSelectValueList(GH_Document ghDoc, PresetDocument data, string preferredSelect = null)
        {
            if (ghDoc == null || data == null)
                return;
            Defer(() => RefreshVersionSelectValueListCore(ghDoc, data, preferredSelect), ghDoc);
        }

        /// <summary>
        /// Runs inside the deferred queue. Any exception abandons the rebuild of the remaining
        /// lists silently.
        /// </summary>
        private static void RefreshVersionSelectValueListCore(GH_Document ghDoc, PresetDocument data, string preferredSelect)
        {
            try
            {
                var versions = data.Versions ?? new List<PresetVersion>();
                foreach (IGH_DocumentObject o in ghDoc.Objects)
                {
                    if (!(o is GH_ValueList vl) || !FeedsVerSel(vl))
                        continue;
                    // Remember current selection names before clearing.
                    var priorSelected = vl.ListItems
                        .Where(li => li.Selected)
                        .Select(li => li.Name)
                        .ToList();
                    vl.ListItems.Clear();
                    foreach (PresetVersion v in versions)
                    {
                        // For example, Index 3 and Name "Bright" give the item "3: Bright" with
                        // the expression "\"3\"", a quoted string; a blank name becomes
                        // "(unnamed)".
                        string label = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}: {1}",
                            v.Index, string.IsNullOrWhiteSpace(v.Name) ? "(unnamed)" : v.Name);
                        vl.ListItems.Add(new GH_ValueListItem(label, "\"" + v.Index + "\""));
                    }
                    // Select by preferred name, else previously selected name, else first.
                    int select = -1;
                    if (!string.IsNullOrWhiteSpace(preferredSelect))
                    {
                        for (int i = 0; i < vl.ListItems.Count; i++)
                            if (vl.ListItems[i].Name == preferredSelect) { select = i; break; }
                    }
                    if (select < 0 && priorSelected.Count > 0)
                    {
                        // The first new item whose label was selected before the rebuild wins.
                        var set = new HashSet<string>(priorSelected);
                        for (int i = 0; i < vl.ListItems.Count; i++)
                            if (set.Contains(vl.ListItems[i].Name)) { select = i; break; }
                    }
                    if (select < 0 && vl.ListItems.Count > 0)
                        select = 0;
                    if (select >= 0)
                        vl.SelectItem(select);
                    // The layout is expired so the list's box is resized and redrawn for its new
                    // items.
                    try { vl.Attributes?.ExpireLayout(); }
                    catch { }
                }
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Saves the active view as a 1920×1080 PNG. Returns false when there is no view, the
        /// capture returns null, or anything throws.
        /// </summary>
        internal static bool CaptureScreenshot(string path, RhinoDoc rhDoc)
        {
            try
            {
                RhinoView view = rhDoc?.Views?.ActiveView;
                if (view == null)
                    return false;
                // The view is redrawn before capture; a failed redraw is ignored and the capture
                // proceeds.
                try { view.Redraw(); }
                catch { }
                using (Bitmap bmp = view.CaptureToBitmap(new Size(1920, 1080)))
                {
                    if (bmp == null)
                        return false;
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Queue write work for Rhino's idle event (see class deferral plumbing).</summary>
        internal static void Defer(Action action, GH_Document ghDoc)
        {
            // A null action is ignored. Only the first call while the queue is not armed
            // subscribes to Idle; later calls just append.
            if (action == null)
                return;
            lock (DeferLock)
            {
                DeferQueue.Add(action);
                if (ghDoc != null)
                    DeferDoc = ghDoc;
                if (DeferArmed)
                    return;
                DeferArmed = true;
                RhinoApp.Idle += OnDeferredIdle;
            }
        }

        /// <summary>Request one NewSolution once the deferred writes drain.</summary>
        internal static void MarkNeedSolution()
        {
            // This flag is not locked; it is consumed once, after the next drain.
            DeferNeedSolution = true;
        }

        private static bool DocumentIsIdle(GH_Document ghDoc)
        {
            // A null document counts as idle, while an exception counts as busy, so the handler
            // waits for a later Idle event.
            if (ghDoc == null)
                return true;
            try
            {
                return ghDoc.SolutionDepth == 0;
            }
            catch
            {
                return false;
            }
        }

        private static void OnDeferredIdle(object sender, EventArgs e)
        {
            GH_Document doc;
            lock (DeferLock)
            {
                doc = DeferDoc;
            }
            // While the document is solving, the handler stays subscribed and tries again on the
            // next Idle event.
            if (!DocumentIsIdle(doc))
                return;

            // Unhook before draining; work queued meanwhile is drained by the loop below.
            lock (DeferLock)
            {
                // DeferArmed stays true here, so Defer calls made during the drain only enqueue;
                // the loop below picks them up without resubscribing.
                RhinoApp.Idle -= OnDeferredIdle;
            }

            while (true)
            {
                Action[] batch;
                lock (DeferLock)
                {
                    if (DeferQueue.Count == 0)
                    {
                        DeferArmed = false;
                        DeferDoc = null;
                        break;
                    }
                    // The batch is copied and cleared under the lock, then run outside it, so
                    // other threads can keep queuing while actions execute.
                    batch = DeferQueue.ToArray();
                    DeferQueue.Clear();
                }
                foreach (Action act in batch)
                {
                    // An exception from one action is swallowed, so the rest of the batch still
                    // runs.
                    try { act(); }
                    catch { }
                }
            }

            bool needSolution;
            needSolution = DeferNeedSolution;
            DeferNeedSolution = false;
            if (!needSolution)
                return;

            // doc was read before DeferDoc was cleared; it is null only if every Defer call passed
            // a null document, and then the active canvas document is used.
            GH_Document ghDoc = doc;
            if (ghDoc == null)
            {
                try { ghDoc = Grasshopper.Instances.ActiveCanvas?.Document; }
                catch { }
            }
            if (ghDoc == null || !DocumentIsIdle(ghDoc))
                return;
            // NewSolution(false) recomputes only the objects already expired rather than every
            // object in the document.
            try { ghDoc.NewSolution(false); }
            catch { }
        }

        private static double ToDouble(decimal d)
        {
            // The decimal-to-double conversion can round decimals with more significant digits
            // than a double holds.
            return Convert.ToDouble(d, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counters filled by the deferred restore: Applied counts distinct objects changed,
        /// Unmatched counts entries never applied, and Skipped counts excluded document objects.
        /// </summary>
        internal sealed class RestoreResult
        {
            public int Applied { get; set; }
            public int Unmatched { get; set; }
            public int Skipped { get; set; }
        }
    }
}
