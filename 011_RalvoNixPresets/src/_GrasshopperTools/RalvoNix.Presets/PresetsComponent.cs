/*
 * Grasshopper component that captures canvas parameter values into named preset versions, restores
 * them, erases them, and can bind a LastState snapshot to the Rhino document. SolveInstance reacts
 * to rising edges of the Save, Load and Erase inputs, reading and writing merged data through
 * PresetStore and capturing or restoring values through PresetCapture. Adding the component
 * registers it with PresetRhinoBind and PresetCloseHooks, which call back into the internal On…
 * methods on Rhino save, open, active-document switch and close. Inputs from the latest solve are
 * kept in fields so those callbacks, which have no data access, can resolve the same paths and
 * names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel;
using Rhino;
using RalvoNix.Gh;

namespace RalvoNix.Presets
{
    public class PresetsComponent : GH_Component
    {
        /// <summary>
        /// Input values from the previous solve; a trigger fires only on a false-to-true change, so
        /// a Boolean held at true acts once.
        /// </summary>
        private bool _prevSave;
        private bool _prevLoad;
        private bool _prevErase;
        /// <summary>
        /// Screenshot flag from the latest solve, used by SaveNamed whether it runs from Save or
        /// from the close prompt.
        /// </summary>
        private bool _shotInput;
        /// <summary>
        /// SaveCls input; gates the Rhino-hook LastState work and the writes of preset data into
        /// the .3dm.
        /// </summary>
        private bool _saveCls;

        internal bool SaveClsEnabled => _saveCls;
        private RhinoDoc _lastActiveRhinoDoc;
        /// <summary>
        /// Last built "N: Name" list, re-emitted unchanged when paths require a Rhino save.
        /// </summary>
        private List<string> _cachedList = new List<string>();
        /// <summary>
        /// Label of the last saved or loaded version as "N: Name"; also the fallback Load selector
        /// when VerSel is blank.
        /// </summary>
        private string _currentVersion = "";
        private string _lastStatus = "";
        /// <summary>
        /// Copies of text inputs so OfferManualSaveOnClose resolves the same paths, name and notes
        /// as the last solve.
        /// </summary>
        private string _nameInput = "";
        private string _notesInput = "";
        private string _fileNameInput = "";
        private string _loadPathInput = "";

        public PresetsComponent()
            : base(
                "Presets",
                "Presets",
                "Save and restore Grasshopper canvas parameter presets bound to the Rhino .3dm.",
                "RalvoNix",
                "Admin")
        {
        }

        public override Guid ComponentGuid => new Guid("E3A7F2C1-9D4B-4E86-A1F0-5C8D2E7B3A91");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => RalvoNixGhIcon.For("Presets");

        /// <summary>
        /// Input order matters: SolveInstance reads them by index 0 to 11. Every input is made
        /// optional so the component solves with nothing wired.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("preset_name", "Name", "Preset label for manual Save. Default is the saved .3dm file name; a non-empty Name overrides and overwrites that named version.", GH_ParamAccess.item, "");
            p.AddBooleanParameter("save", "Save", "Rising edge — capture canvas and save or overwrite a named version.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("load", "Load", "Rising edge — restore a named version onto the canvas.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("erase", "Erase", "Rising edge — delete the version selected by VerSel.", GH_ParamAccess.item, false);
            p.AddTextParameter("version_select", "VerSel", "Version index, name, or \"N: Name\" for Load/Erase. ValueList wired here is auto-refreshed.", GH_ParamAccess.item, "");
            p.AddTextParameter("notes", "Notes", "Optional notes stored on manual Save.", GH_ParamAccess.item, "");
            p.AddBooleanParameter("auto_save", "AutoSave", "Ignored. Presets does not append AUTOSAVE versions. Close asks Save or Cancel.", GH_ParamAccess.item, false);
            p.AddTextParameter("load_path", "LoadPath", "Override sidecar JSON path. Embed in .3dm still follows the active Rhino document.", GH_ParamAccess.item, "");
            p.AddTextParameter("file_name", "FileName", "Override file base name for the sidecar JSON.", GH_ParamAccess.item, "");
            p.AddBooleanParameter("screenshot", "Shot", "Capture active Rhino viewport PNG on named Save.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("autosave_on_close", "SaveCls", "Bind LastState to the .3dm: write on Rhino save, restore on open/switch once set.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("ask_before_close", "AskCls", "Ignored. Closing Rhino or the Grasshopper file asks Save or Cancel when controls differ from the last saved preset.", GH_ParamAccess.item, false);
            for (int i = 0; i < p.ParamCount; i++)
                p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("status", "Status", "Ready / SAVED / LOADED / ERASED / error message.", GH_ParamAccess.item);
            p.AddTextParameter("json_path", "JsonPath", "Sidecar preset JSON path.", GH_ParamAccess.item);
            p.AddIntegerParameter("version_index", "VerIdx", "Index of version just saved or loaded; -1 when idle.", GH_ParamAccess.item);
            p.AddTextParameter("preset_list", "PList", "Named versions as \"N: Name\" strings.", GH_ParamAccess.list);
            p.AddTextParameter("current_version", "Current", "Last saved or loaded version label.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registration lets the static hook classes call this instance; the active Rhino document
        /// is recorded at the same time.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            PresetRhinoBind.Register(this);
            PresetCloseHooks.Register(this);
            _lastActiveRhinoDoc = RhinoDoc.ActiveDoc;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            PresetRhinoBind.Unregister(this);
            PresetCloseHooks.Unregister(this);
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Unload or Close contexts route to the close-time save offer, while Open or Loaded reset
        /// it through PresetCloseHooks.
        /// </summary>
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            base.DocumentContextChanged(document, context);
            if (context == GH_DocumentContext.Unloaded || context == GH_DocumentContext.Close)
            {
                PresetCloseHooks.OfferSaveFromClose();
            }
            else if (context == GH_DocumentContext.Open || context == GH_DocumentContext.Loaded)
            {
                PresetCloseHooks.ResetOffer();
            }
        }

        /// <summary>
        /// Without a trigger it only refreshes the version list. On a rising edge it performs one
        /// of Save, Load or Erase, in that priority if several rise in the same solve. It then
        /// rebuilds the list and writes the five outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess da)
        {
            var ghDoc = OnPingDocument();
            var rhDoc = RhinoDoc.ActiveDoc;
            if (ghDoc == null)
            {
                SetOutputs(da, "ERROR: No active GH document", "", -1, new List<string>(), "");
                return;
            }

            string nameInput = "";
            string notes = "";
            string verSel = "";
            string loadPath = "";
            string fileName = "";
            bool save = false;
            bool load = false;
            bool erase = false;
            bool autoSave = false;
            bool screenshot = false;
            bool askCls = false;

            da.GetData(0, ref nameInput);
            da.GetData(1, ref save);
            da.GetData(2, ref load);
            da.GetData(3, ref erase);
            da.GetData(4, ref verSel);
            da.GetData(5, ref notes);
            da.GetData(6, ref autoSave);
            da.GetData(7, ref loadPath);
            da.GetData(8, ref fileName);
            da.GetData(9, ref screenshot);
            // Read straight into the field so SaveClsEnabled and the Rhino callbacks see the value
            // from this solve.
            da.GetData(10, ref _saveCls);
            da.GetData(11, ref askCls);

            _nameInput = nameInput ?? "";
            _notesInput = notes ?? "";
            _loadPathInput = loadPath ?? "";
            _fileNameInput = fileName ?? "";
            _shotInput = screenshot;

            var paths = PresetStore.ResolvePaths(ghDoc, rhDoc, fileName, loadPath, _saveCls);
            // This return happens before the previous-input fields are updated. A Save held true
            // while paths are unresolved therefore still counts as a rising edge on the first
            // solve after the Rhino document is saved.
            if (paths.RequiresRhinoSave)
            {
                SetOutputs(da, "Save the Rhino document or configure RalvoNix project root  |  " + paths.FileBase, paths.JsonPath, -1, _cachedList, _currentVersion);
                return;
            }

            // The same exclusion set is passed to capture and restore, so both sides skip the same
            // objects.
            var exclude = PresetCapture.BuildExcludeGuids(ghDoc, this);

            // Example: Save read as false, true, true, false, true over five solves fires on the
            // second and fifth only.
            bool doSave = save && !_prevSave;
            bool doLoad = load && !_prevLoad;
            bool doErase = erase && !_prevErase;
            _prevSave = save;
            _prevLoad = load;
            _prevErase = erase;

            string resolvedName = PresetStore.ResolvePresetName(rhDoc, nameInput);

            // The idle path re-reads merged Rhino and sidecar data on each solve so PList follows
            // the stored data, and it reports VerIdx -1.
            if (!doSave && !doLoad && !doErase)
            {
                var data = PresetStore.MergeRhinoAndSidecar(rhDoc, paths.JsonPath);
                _cachedList = PresetStore.BuildPresetList(data);
                int count = _cachedList.Count;
                string idle = $"Ready  |  {paths.FileBase}  |  {count} version(s)";
                SetOutputs(da, idle, paths.JsonPath, -1, _cachedList, _currentVersion);
                return;
            }

            // If the merge yields null, the sidecar file alone is loaded.
            var bindData = PresetStore.MergeRhinoAndSidecar(rhDoc, paths.JsonPath);
            if (bindData == null)
            {
                bindData = PresetStore.LoadPresetFile(paths.JsonPath);
            }

            string status = null;
            int verIdx = -1;

            if (doSave)
            {
                var ghParams = PresetCapture.CaptureGhParams(ghDoc, exclude);
                var saveResult = SaveNamed(ghDoc, rhDoc, paths, bindData, ghParams, resolvedName, true);
                verIdx = saveResult.VerIndex;
                status = saveResult.Status;
            }
            else if (doLoad)
            {
                // The Load selector falls back from VerSel to the current version label, then to
                // the newest version. Example: VerSel and Current both blank with three versions
                // stored gives index 2.
                string selector = (verSel ?? "").Trim();
                if (string.IsNullOrWhiteSpace(selector))
                    selector = (_currentVersion ?? "").Trim();

                var versions = bindData.Versions ?? new List<PresetVersion>();
                int idx = PresetStore.ResolveVersionSelect(versions, selector);
                if (idx < 0 && string.IsNullOrWhiteSpace(selector) && versions.Count > 0)
                {
                    idx = versions.Count - 1;
                }

                if (idx < 0)
                {
                    status = versions.Count == 0 ? "LOAD: no saved versions" : $"LOAD ERROR: '{selector ?? verSel}' not found";
                }
                else
                {
                    var version = versions[idx];
                    string versionLabel = version.Name ?? "";
                    // Restore is deferred with no callback; the status reports the selection, not
                    // how many values matched.
                    PresetCapture.RestoreGhParamsDeferred(ghDoc, version.GHParams, exclude, null);
                    verIdx = idx;
                    string current = $"{idx}: {versionLabel}";
                    _currentVersion = current;
                    PresetCapture.RefreshVersionSelectValueList(ghDoc, bindData, current);
                    status = $"LOADED <- {idx}: {versionLabel}";
                }
            }
            else if (doErase)
            {
                var versions = bindData.Versions ?? new List<PresetVersion>();
                // Erase uses VerSel as given, without the fallbacks Load applies.
                int idx = PresetStore.ResolveVersionSelect(versions, verSel);
                if (idx < 0)
                {
                    status = string.IsNullOrWhiteSpace(verSel)
                        ? "ERASE: set VerSel (index or name)"
                        : $"ERASE ERROR: '{verSel}' not found";
                }
                else
                {
                    string removedName = versions[idx].Name ?? "";
                    string eraseErr = PresetStore.EraseVersion(bindData, idx, paths.PresetsFolder);
                    // Files are written only when EraseVersion returns no error; the .3dm copy is
                    // updated only with SaveCls on and a Rhino document present.
                    if (string.IsNullOrEmpty(eraseErr))
                    {
                        PresetStore.WritePresetFile(paths.JsonPath, bindData);
                        if (_saveCls && rhDoc != null)
                        {
                            PresetStore.WriteRhinoString(rhDoc, bindData);
                        }

                        // A null current label is passed after erase, unlike Load and Save, which
                        // pass the new "N: Name".
                        PresetCapture.RefreshVersionSelectValueList(ghDoc, bindData, null);
                        status = $"ERASED '{removedName}' -- {bindData.Versions.Count} version(s) remain";
                    }
                    else
                    {
                        status = $"ERASE ERROR: {eraseErr}";
                    }
                }
            }

            // Rebuilt from bindData after whichever action ran, so the list reflects a save or
            // erase in the same solve.
            _cachedList = PresetStore.BuildPresetList(bindData);

            if (status == null)
            {
                int countAfter = bindData.Versions?.Count ?? 0;
                status = $"Ready  |  {paths.FileBase}  |  {countAfter} version(s)";
            }

            _lastStatus = status;
            SetOutputs(da, status, paths.JsonPath, verIdx, _cachedList, _currentVersion);
        }

        /// <summary>
        /// Runs from the Rhino begin-save hook. With SaveCls on and the saving document active, it
        /// captures the canvas as LastState and writes it into the .3dm string and the sidecar
        /// before Rhino writes the file. Failures become a component warning instead of propagating
        /// into Rhino's save.
        /// </summary>
        internal void OnRhinoBeginSave(RhinoDoc doc)
        {
            if (!_saveCls || doc == null)
                return;

            var ghDoc = OnPingDocument();
            if (ghDoc == null)
                return;

            // Saves of a non-active document are skipped, so LastState is only captured for the
            // active document.
            if (RhinoDoc.ActiveDoc != doc)
                return;

            try
            {
                // Name and path overrides are passed empty so the LastState location depends only
                // on the documents.
                var paths = PresetStore.ResolvePaths(ghDoc, doc, "", "", true);
                if (paths.RequiresRhinoSave)
                    return;

                var exclude = PresetCapture.BuildExcludeGuids(ghDoc, this);
                var ghParams = PresetCapture.CaptureGhParams(ghDoc, exclude);
                var data = PresetStore.MergeRhinoAndSidecar(doc, paths.JsonPath);
                PresetStore.UpsertLastState(data, ghParams, paths.FileBase, doc.Path);
                PresetStore.WriteRhinoString(doc, data);
                PresetStore.WritePresetFile(paths.JsonPath, data);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "BeginSave: " + ex.Message);
            }
        }

        internal void OnRhinoEndOpen(RhinoDoc doc)
        {
            if (!_saveCls || doc == null)
                return;

            TryRestoreLastState(doc, "RECOVERED");
        }

        /// <summary>
        /// With SaveCls off, only the tracked document is updated. Otherwise the canvas state is
        /// first flushed into the previous document, then the LastState of the new one is restored,
        /// so each document keeps its own snapshot.
        /// </summary>
        internal void OnRhinoActiveDocChanged(RhinoDoc newDoc, RhinoDoc previousDoc)
        {
            if (!_saveCls)
            {
                _lastActiveRhinoDoc = newDoc;
                return;
            }

            try
            {
                var ghDoc = OnPingDocument();
                if (ghDoc == null)
                    return;

                if (previousDoc != null && previousDoc != newDoc)
                {
                    FlushLastStateToRhino(previousDoc, ghDoc);
                }

                _lastActiveRhinoDoc = newDoc;

                if (newDoc != null)
                {
                    TryRestoreLastState(newDoc, "SWITCHED");
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "ActiveDoc: " + ex.Message);
            }
        }

        /// <summary>
        /// Called from PresetCloseHooks on close. It uses the inputs stored by the last solve, asks
        /// the user only when captured values differ from the last named version, and saves without
        /// refreshing the VerSel value list.
        /// </summary>
        internal void OfferManualSaveOnClose()
        {
            try
            {
                var ghDoc = OnPingDocument();
                var rhDoc = RhinoDoc.ActiveDoc;
                if (ghDoc == null || rhDoc == null)
                    return;

                var paths = PresetStore.ResolvePaths(ghDoc, rhDoc, _fileNameInput, _loadPathInput, _saveCls);
                if (paths.RequiresRhinoSave || string.IsNullOrWhiteSpace(paths.JsonPath))
                    return;

                var exclude = PresetCapture.BuildExcludeGuids(ghDoc, this);
                var ghParams = PresetCapture.CaptureGhParams(ghDoc, exclude);
                var bindData = PresetStore.MergeRhinoAndSidecar(rhDoc, paths.JsonPath);
                if (bindData == null)
                    bindData = PresetStore.LoadPresetFile(paths.JsonPath);

                string resolvedName = PresetStore.ResolvePresetName(rhDoc, _nameInput);
                if (!PresetStore.DiffersFromLastNamed(ghParams, bindData, resolvedName))
                    return;

                if (!PresetCloseDialog.AskSave(rhDoc.Path))
                    return;

                SaveNamed(ghDoc, rhDoc, paths, bindData, ghParams, resolvedName, false);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Close: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared by the Save trigger and the close prompt. SaveVersion returns the index, the
        /// label and whether an existing version was overwritten; the sidecar is always written,
        /// the .3dm copy only under SaveCls. Example: a new version at index 3 labelled Lobby gives
        /// "SAVED -&gt; 3: Lobby", and a failed write appends " | WRITE ERROR: " and the message.
        /// </summary>
        private (string Status, int VerIndex) SaveNamed(
            GH_Document ghDoc,
            RhinoDoc rhDoc,
            PresetPaths paths,
            PresetDocument data,
            List<PresetParamEntry> ghParams,
            string resolvedName,
            bool refreshList)
        {
            string docPath = rhDoc != null ? rhDoc.Path : "";
            var saveResult = PresetStore.SaveVersion(
                data,
                resolvedName,
                _notesInput,
                ghParams,
                paths.FileBase,
                false,
                _shotInput,
                paths.ScreenshotsFolder,
                rhDoc,
                docPath);

            int verIdx = saveResult.Item1;
            string savedLabel = saveResult.Item2;
            bool overwritten = saveResult.Item3;

            string writeErr = PresetStore.WritePresetFile(paths.JsonPath, data);
            if (_saveCls && rhDoc != null)
            {
                PresetStore.WriteRhinoString(rhDoc, data);
            }

            string savedCurrent = $"{verIdx}: {savedLabel}";
            _currentVersion = savedCurrent;
            if (refreshList)
            {
                PresetCapture.RefreshVersionSelectValueList(ghDoc, data, savedCurrent);
            }

            // Invariant culture keeps the index formatted the same regardless of the locale.
            string status = string.Format(
                CultureInfo.InvariantCulture,
                overwritten ? "OVERWRITTEN -> {0}: {1}" : "SAVED -> {0}: {1}",
                verIdx,
                savedLabel);
            if (!string.IsNullOrEmpty(writeErr))
                status += " | WRITE ERROR: " + writeErr;

            _lastStatus = status;
            return (status, verIdx);
        }

        /// <summary>
        /// Reads merged data for the document and does nothing when LastState has no parameters.
        /// The restore is deferred; its callback records applied and unmatched counts in the status
        /// and queues a re-solve through RequestExpire.
        /// </summary>
        private void TryRestoreLastState(RhinoDoc doc, string prefix)
        {
            var ghDoc = OnPingDocument();
            if (ghDoc == null)
                return;

            try
            {
                var paths = PresetStore.ResolvePaths(ghDoc, doc, "", "", true);
                var data = PresetStore.MergeRhinoAndSidecar(doc, paths.JsonPath);
                var last = data?.FileInfo?.LastState;
                if (last?.GHParams == null || last.GHParams.Count == 0)
                    return;

                var exclude = PresetCapture.BuildExcludeGuids(ghDoc, this);
                PresetCapture.RestoreGhParamsDeferred(ghDoc, last.GHParams, exclude, result =>
                {
                    _lastStatus = $"{prefix} <- LastState ({result.Applied} applied, {result.Unmatched} unmatched)";
                    RequestExpire();
                });
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, prefix + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Captures the canvas into the LastState of the given document. The .3dm string is written
        /// only when the document has a file path, while the sidecar is always written. There is no
        /// catch here, so exceptions reach the caller's handler.
        /// </summary>
        private void FlushLastStateToRhino(RhinoDoc rhDoc, GH_Document ghDoc)
        {
            if (rhDoc == null)
                return;

            var paths = PresetStore.ResolvePaths(ghDoc, rhDoc, "", "", true);
            if (paths.RequiresRhinoSave)
                return;

            var exclude = PresetCapture.BuildExcludeGuids(ghDoc, this);
            var ghParams = PresetCapture.CaptureGhParams(ghDoc, exclude);
            var data = PresetStore.MergeRhinoAndSidecar(rhDoc, paths.JsonPath);
            PresetStore.UpsertLastState(data, ghParams, paths.FileBase, rhDoc.Path ?? "");
            if (!string.IsNullOrWhiteSpace(rhDoc.Path))
                PresetStore.WriteRhinoString(rhDoc, data);
            PresetStore.WritePresetFile(paths.JsonPath, data);
        }

        /// <summary>
        /// Expiry is deferred through PresetCapture with the Grasshopper document, and the
        /// component is re-checked inside the deferred action since it may have been removed by
        /// then. Exceptions are swallowed at both levels, so this call never throws.
        /// </summary>
        private void RequestExpire()
        {
            try
            {
                var ghDoc = OnPingDocument();
                if (ghDoc == null)
                    return;

                PresetCapture.Defer(() =>
                {
                    try
                    {
                        if (OnPingDocument() == null)
                            return;
                        // ExpireSolution(false) marks the component expired without scheduling a
                        // solution; scheduling is left to PresetCapture.MarkNeedSolution.
                        ExpireSolution(false);
                        PresetCapture.MarkNeedSolution();
                    }
                    catch
                    {
                    }
                }, ghDoc);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Output indices follow RegisterOutputParams; a null list or current label is written as
        /// empty.
        /// </summary>
        private static void SetOutputs(
            IGH_DataAccess da,
            string status,
            string jsonPath,
            int verIdx,
            List<string> presetList,
            string current)
        {
            da.SetData(0, status);
            da.SetData(1, jsonPath);
            da.SetData(2, verIdx);
            da.SetDataList(3, presetList ?? new List<string>());
            da.SetData(4, current ?? "");
        }
    }
}
