/*
 * Works out where a preset JSON sidecar lives, loads it from disk or from the Rhino document's
 * string table, and records, compares, erases and lists named parameter versions with optional
 * viewport screenshots. ResolvePaths supplies the JSON path, folder, file base and screenshots
 * folder that the load, save and erase methods take as arguments. Every editing method mutates the
 * caller's PresetDocument in place. Writing to disk or to the Rhino document is a separate step
 * through WritePresetFile or WriteRhinoString. File-system and serialization failures are either
 * swallowed or returned as message strings, never thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;

namespace RalvoNix.Presets
{
    /// <summary>File and Rhino-document persistence for preset sidecars.</summary>
    internal static class PresetStore
    {
        /// <summary>
        /// Key in the Rhino document's string table under which the whole serialized PresetDocument
        /// is stored and read back.
        /// </summary>
        internal const string RhinoStringKey = "RalvoNix.Presets";

        /// <summary>Resolve JSON paths and folders.</summary>
        internal static PresetPaths ResolvePaths(
            GH_Document ghDoc,
            RhinoDoc rhDoc,
            string fileNameOverride,
            string loadPathOverride,
            bool saveClsEnabled)
        {
            // An empty string stands for "no saved file", so every later branch can test the path
            // with IsNullOrWhiteSpace alone.
            string rhPath = rhDoc != null && !string.IsNullOrWhiteSpace(rhDoc.Path) ? rhDoc.Path : "";
            string ghPath = ghDoc != null && !string.IsNullOrWhiteSpace(ghDoc.FilePath) ? ghDoc.FilePath : "";
            string clsRoot = PresetProjectPaths.ProjectBaseDir();

            string fileBase;
            string presetsFolder;
            string jsonPath;

            // An explicit load path wins outright: it returns at once, ignores fileNameOverride
            // and saveClsEnabled, and uses the file's own folder for screenshots.
            if (!string.IsNullOrWhiteSpace(loadPathOverride))
            {
                string jp = loadPathOverride.Trim();
                string folder = Path.GetDirectoryName(jp) ?? "";
                string shots = Path.Combine(folder, "screenshots");
                string fb = Path.GetFileNameWithoutExtension(jp) ?? "Untitled";
                // Strips the eight-character "_presets" suffix so FileBase matches the base that
                // ResolvePaths itself would append to, e.g. "Tower_presets.json" gives "Tower".
                if (fb.EndsWith("_presets", StringComparison.OrdinalIgnoreCase))
                    fb = fb.Substring(0, fb.Length - 8);
                return new PresetPaths
                {
                    JsonPath = jp,
                    PresetsFolder = folder,
                    FileBase = fb,
                    ScreenshotsFolder = shots,
                    RequiresRhinoSave = false
                };
            }

            // File-base priority is the name override, then the .3dm name, then the project name
            // from settings, then the project folder's last segment, then the .gh name (only when
            // saveClsEnabled is off), then "Untitled".
            if (!string.IsNullOrWhiteSpace(fileNameOverride))
            {
                fileBase = SanitizeFilename(fileNameOverride.Trim());
            }
            else if (!string.IsNullOrWhiteSpace(rhPath))
            {
                fileBase = Path.GetFileNameWithoutExtension(rhPath) ?? "Untitled";
            }
            else if (!string.IsNullOrWhiteSpace(PresetProjectPaths.ProjectNameFromSettings()))
            {
                fileBase = SanitizeFilename(PresetProjectPaths.ProjectNameFromSettings());
            }
            else if (!string.IsNullOrWhiteSpace(clsRoot))
            {
                // Trailing separators are trimmed first, because GetFileName on "C:\proj\" returns
                // an empty string, whereas on "C:\proj" it returns "proj".
                fileBase = SanitizeFilename(Path.GetFileName(clsRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    ?? "Untitled");
            }
            else if (!saveClsEnabled && !string.IsNullOrWhiteSpace(ghPath))
            {
                fileBase = Path.GetFileNameWithoutExtension(ghPath) ?? "Untitled";
            }
            else
            {
                fileBase = "Untitled";
            }

            // With saveClsEnabled set and neither a saved .3dm nor a project root, the result has
            // empty paths and RequiresRhinoSave true; WritePresetFile refuses such an empty path
            // and returns a message.
            if (saveClsEnabled && string.IsNullOrWhiteSpace(rhPath) && string.IsNullOrWhiteSpace(clsRoot))
            {
                return new PresetPaths
                {
                    JsonPath = "",
                    PresetsFolder = "",
                    FileBase = fileBase,
                    ScreenshotsFolder = "",
                    RequiresRhinoSave = true
                };
            }

            // Folder priority mirrors the name order: the .3dm folder, then the project root, then
            // the .gh folder, then a GH_ParamPresets folder under the temp directory. The .gh
            // folder is reachable with saveClsEnabled on only if a root exists, so it is used in
            // practice only when the flag is off.
            if (!string.IsNullOrWhiteSpace(rhPath))
                presetsFolder = Path.GetDirectoryName(rhPath) ?? "";
            else if (!string.IsNullOrWhiteSpace(clsRoot))
                presetsFolder = clsRoot;
            else if (!string.IsNullOrWhiteSpace(ghPath))
                presetsFolder = Path.GetDirectoryName(ghPath) ?? "";
            else
                presetsFolder = Path.Combine(Path.GetTempPath(), "GH_ParamPresets");

            // Example: folder "C:\jobs" and base "Tower" give "C:\jobs\Tower_presets.json", with
            // screenshots in "C:\jobs\screenshots".
            jsonPath = Path.Combine(presetsFolder, fileBase + "_presets.json");
            return new PresetPaths
            {
                JsonPath = jsonPath,
                PresetsFolder = presetsFolder,
                FileBase = fileBase,
                ScreenshotsFolder = Path.Combine(presetsFolder, "screenshots"),
                RequiresRhinoSave = false
            };
        }

        /// <summary>
        /// A blank path, a missing file or any read or parse exception yields an empty document
        /// rather than null, so callers can add versions straight away.
        /// </summary>
        internal static PresetDocument LoadPresetFile(string jsonPath)
        {
            if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
                return EmptyDocument();
            try
            {
                string json = File.ReadAllText(jsonPath);
                return PresetJson.Deserialize(json);
            }
            catch
            {
                return EmptyDocument();
            }
        }

        /// <summary>
        /// Returns null, not an empty document, when there is no Rhino document, no stored string
        /// or a parse error; MergeRhinoAndSidecar treats null as "nothing to merge".
        /// </summary>
        internal static PresetDocument LoadFromRhinoString(RhinoDoc rhDoc)
        {
            if (rhDoc == null) return null;
            try
            {
                string json = rhDoc.Strings.GetValue(RhinoStringKey);
                if (string.IsNullOrWhiteSpace(json)) return null;
                return PresetJson.Deserialize(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The sidecar file is the base. From the Rhino copy it takes LastState and RhinoPath when
        /// they are present, but takes its versions only when the sidecar has none, so any sidecar
        /// versions always win.
        /// </summary>
        internal static PresetDocument MergeRhinoAndSidecar(RhinoDoc rhDoc, string jsonPath)
        {
            PresetDocument fileDoc = string.IsNullOrWhiteSpace(jsonPath) ? EmptyDocument() : LoadPresetFile(jsonPath);
            PresetDocument rhinoDoc = LoadFromRhinoString(rhDoc);
            if (rhinoDoc == null) return fileDoc;

            if (rhinoDoc.FileInfo?.LastState != null)
                fileDoc.FileInfo.LastState = rhinoDoc.FileInfo.LastState;
            if (!string.IsNullOrWhiteSpace(rhinoDoc.FileInfo?.RhinoPath))
                fileDoc.FileInfo.RhinoPath = rhinoDoc.FileInfo.RhinoPath;
            if (rhinoDoc.Versions != null && rhinoDoc.Versions.Count > 0)
            {
                if (fileDoc.Versions == null || fileDoc.Versions.Count == 0)
                    fileDoc.Versions = rhinoDoc.Versions;
            }
            return fileDoc;
        }

        /// <summary>
        /// Returns "" on success or the exception message on failure, and creates the target folder
        /// first if it is missing.
        /// </summary>
        internal static string WritePresetFile(string jsonPath, PresetDocument data)
        {
            if (string.IsNullOrWhiteSpace(jsonPath))
                return "No JSON path — save the .3dm or configure RalvoNix project root.";
            try
            {
                string dir = Path.GetDirectoryName(jsonPath);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                string json = PresetJson.Serialize(data);
                File.WriteAllText(jsonPath, json, System.Text.Encoding.UTF8);
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Replaces the whole stored string under RhinoStringKey; any serialization or storage
        /// error is silently ignored.
        /// </summary>
        internal static void WriteRhinoString(RhinoDoc rhDoc, PresetDocument data)
        {
            if (rhDoc == null) return;
            try
            {
                string json = PresetJson.Serialize(data);
                rhDoc.Strings.SetString(RhinoStringKey, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// LastModified is refreshed on every call and Created is set only once. LastState is
        /// replaced wholesale rather than merged, and a null parameter list is stored as an empty
        /// one. Timestamps use the round-trip "o" format in local time.
        /// </summary>
        internal static void UpsertLastState(
            PresetDocument data,
            List<PresetParamEntry> ghParams,
            string fileBase,
            string rhinoPath)
        {
            if (data.FileInfo == null)
                data.FileInfo = new PresetFileInfo();
            string now = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            data.FileInfo.LastModified = now;
            if (string.IsNullOrWhiteSpace(data.FileInfo.Created))
                data.FileInfo.Created = now;
            data.FileInfo.GHFileName = fileBase;
            if (!string.IsNullOrWhiteSpace(rhinoPath))
                data.FileInfo.RhinoPath = rhinoPath;
            data.FileInfo.LastState = new PresetLastState
            {
                Timestamp = now,
                GHParams = ghParams ?? new List<PresetParamEntry>()
            };
        }

        /// <summary>
        /// Same priority as the file base in ResolvePaths, but every source is sanitized, the .gh
        /// path is never consulted, and a blank folder segment falls through to "Untitled".
        /// </summary>
        internal static string ResolvePresetName(RhinoDoc rhDoc, string nameInput)
        {
            if (!string.IsNullOrWhiteSpace(nameInput))
                return SanitizeFilename(nameInput.Trim());
            if (rhDoc != null && !string.IsNullOrWhiteSpace(rhDoc.Path))
                return SanitizeFilename(Path.GetFileNameWithoutExtension(rhDoc.Path) ?? "Untitled");
            string ysName = PresetProjectPaths.ProjectNameFromSettings();
            if (!string.IsNullOrWhiteSpace(ysName))
                return SanitizeFilename(ysName);
            string clsDir = PresetProjectPaths.ProjectBaseDir();
            if (!string.IsNullOrWhiteSpace(clsDir))
            {
                string bn = Path.GetFileName(clsDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (!string.IsNullOrWhiteSpace(bn))
                    return SanitizeFilename(bn);
            }
            return "Untitled";
        }

        /// <summary>
        /// Returns the first case-insensitive name match, or -1 for a null list or a blank name.
        /// </summary>
        private static int FindVersionIndexByName(IList<PresetVersion> versions, string name)
        {
            if (versions == null || string.IsNullOrWhiteSpace(name)) return -1;
            for (int i = 0; i < versions.Count; i++)
            {
                if (string.Equals(versions[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Compares against the version of the same name, or against the last version when no name
        /// matches. Example: with versions "A" and "B" and the name "C", the comparison is with
        /// "B". With no versions at all, any non-empty current set counts as different.
        /// </summary>
        internal static bool DiffersFromLastNamed(List<PresetParamEntry> current, PresetDocument data, string resolvedName)
        {
            List<PresetVersion> versions = data?.Versions;
            PresetVersion matched = null;
            if (versions != null && versions.Count > 0)
            {
                int idx = FindVersionIndexByName(versions, resolvedName);
                matched = idx >= 0 ? versions[idx] : versions[versions.Count - 1];
            }
            if (matched == null)
                return current != null && current.Count > 0;
            return !ParamsEqual(current, matched.GHParams);
        }

        /// <summary>
        /// The comparison ignores order: both lists are sorted by Guid (case-insensitive), then
        /// Type, then NickName, and compared pairwise. Null and empty lists are equal.
        /// </summary>
        private static bool ParamsEqual(List<PresetParamEntry> a, List<PresetParamEntry> b)
        {
            List<PresetParamEntry> sa = OrderParams(a);
            List<PresetParamEntry> sb = OrderParams(b);
            if (sa.Count != sb.Count) return false;
            for (int i = 0; i < sa.Count; i++)
            {
                if (!ParamEqual(sa[i], sb[i])) return false;
            }
            return true;
        }

        private static List<PresetParamEntry> OrderParams(List<PresetParamEntry> entries)
        {
            if (entries == null || entries.Count == 0)
                return new List<PresetParamEntry>();
            return entries
                .OrderBy(e => e.Guid ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Type ?? "", StringComparer.Ordinal)
                .ThenBy(e => e.NickName ?? "", StringComparer.Ordinal)
                .ToList();
        }

        private static bool ParamEqual(PresetParamEntry a, PresetParamEntry b)
        {
            // Two null entries are equal; exactly one null entry is not.
            if (a == null || b == null) return (object)a == (object)b;
            if (!string.Equals(a.Type, b.Type, StringComparison.Ordinal)) return false;
            if (!string.Equals(a.Guid, b.Guid, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(a.NickName, b.NickName, StringComparison.Ordinal)) return false;
            // Numbers compare within NumEq's tolerance, while the bool, panel text, list indices
            // and colour channels must match exactly.
            if (!NumEq(a.Value, b.Value) || !NumEq(a.Min, b.Min) || !NumEq(a.Max, b.Max)) return false;
            if (!NumEq(a.X, b.X) || !NumEq(a.Y, b.Y) || !NumEq(a.Z, b.Z)) return false;
            if (a.BoolValue != b.BoolValue) return false;
            if (!string.Equals(a.PanelValue ?? "", b.PanelValue ?? "", StringComparison.Ordinal)) return false;
            if (!IndicesEqual(a.SelectedIndices, b.SelectedIndices)) return false;
            if (a.R != b.R || a.G != b.G || a.B != b.B || a.A != b.A) return false;
            return true;
        }

        /// <summary>
        /// Two missing values are equal and one missing value is not. Otherwise an absolute
        /// tolerance of 1e-6 applies, so 0.1000004 equals 0.1.
        /// </summary>
        private static bool NumEq(double? a, double? b)
        {
            if (!a.HasValue && !b.HasValue) return true;
            if (!a.HasValue || !b.HasValue) return false;
            return Math.Abs(a.Value - b.Value) <= 1e-6;
        }

        /// <summary>
        /// Null is treated as empty, and order matters, so [1,2] and [2,1] differ.
        /// </summary>
        private static bool IndicesEqual(List<int> a, List<int> b)
        {
            var sa = a ?? new List<int>();
            var sb = b ?? new List<int>();
            if (sa.Count != sb.Count) return false;
            for (int i = 0; i < sa.Count; i++)
            {
                if (sa[i] != sb[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the version index, the final name and whether an existing version was
        /// overwritten. Autosaves are always appended. A manual save whose sanitized name matches
        /// an existing version (case-insensitively) overwrites it in place and keeps its Index,
        /// Name and GeometryFile; otherwise a new version is appended.
        /// </summary>
        internal static (int versionIndex, string resolvedName, bool updated) SaveVersion(
            PresetDocument data,
            string presetName,
            string notes,
            List<PresetParamEntry> ghParams,
            string fileBase,
            bool isAutosave,
            bool screenshot,
            string screenshotsFolder,
            RhinoDoc rhDoc,
            string rhinoPath)
        {
            if (data.Versions == null) data.Versions = new List<PresetVersion>();

            string resolvedName;
            if (isAutosave)
            {
                // Autosave names are "AUTOSAVE_" plus a yyyyMMdd_HHmmss stamp, so two autosaves in
                // the same second share a name, and both are still appended.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                resolvedName = "AUTOSAVE_" + stamp;
            }
            else
            {
                // A null or fully invalid name sanitizes to "", which FindVersionIndexByName never
                // matches, so such a save appends a version with an empty name.
                resolvedName = SanitizeFilename(presetName ?? "");
                int matchIdx = FindVersionIndexByName(data.Versions, resolvedName);
                if (matchIdx >= 0)
                {
                    string nowIso = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
                    PresetVersion v = data.Versions[matchIdx];
                    v.Timestamp = nowIso;
                    v.Notes = notes ?? "";
                    v.GHParams = ghParams ?? new List<PresetParamEntry>();
                    if (screenshot && !string.IsNullOrWhiteSpace(screenshotsFolder) && rhDoc != null)
                    {
                        try
                        {
                            if (!Directory.Exists(screenshotsFolder))
                                Directory.CreateDirectory(screenshotsFolder);
                            // The screenshot number starts at the version's index and increases
                            // while any other version already uses that relative path. Example: at
                            // index 2 with "Tower_v2.png" taken elsewhere, it becomes
                            // "Tower_v3.png". Excluding v lets an overwrite reuse its own file.
                            int shotIdx = matchIdx;
                            while (data.Versions.Any(x => x != v && string.Equals(x.ScreenshotPath, "screenshots/" + fileBase + "_v" + shotIdx + ".png", StringComparison.OrdinalIgnoreCase)))
                                shotIdx++;
                            string shotName = fileBase + "_v" + shotIdx + ".png";
                            string shotPath = Path.Combine(screenshotsFolder, shotName);
                            // ScreenshotPath is stored relative, with a forward slash, and changes
                            // only on a successful capture; otherwise an overwritten version keeps
                            // its old screenshot path.
                            if (PresetCapture.CaptureScreenshot(shotPath, rhDoc))
                                v.ScreenshotPath = "screenshots/" + shotName;
                        }
                        catch
                        {
                        }
                    }
                    // Updates the same file-info fields as UpsertLastState, but leaves LastState
                    // untouched.
                    if (data.FileInfo == null)
                        data.FileInfo = new PresetFileInfo();
                    data.FileInfo.LastModified = nowIso;
                    if (string.IsNullOrWhiteSpace(data.FileInfo.Created))
                        data.FileInfo.Created = nowIso;
                    data.FileInfo.GHFileName = fileBase;
                    if (!string.IsNullOrWhiteSpace(rhinoPath))
                        data.FileInfo.RhinoPath = rhinoPath;
                    return (matchIdx, resolvedName, true);
                }
            }

            // The new index equals the current count, which matches the position because
            // EraseVersion renumbers Index to equal position after every removal.
            int vIndex = data.Versions.Count;
            var version = new PresetVersion
            {
                Index = vIndex,
                Name = resolvedName,
                Timestamp = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                Notes = notes ?? "",
                GHParams = ghParams ?? new List<PresetParamEntry>()
            };

            if (screenshot && !string.IsNullOrWhiteSpace(screenshotsFolder) && rhDoc != null)
            {
                try
                {
                    if (!Directory.Exists(screenshotsFolder))
                        Directory.CreateDirectory(screenshotsFolder);
                    // Renumbering after an erase leaves screenshot files under their old numbers,
                    // so the default name for a new version may already be taken; the loop skips
                    // past it.
                    int shotIdx = vIndex;
                    while (data.Versions.Any(x => string.Equals(x.ScreenshotPath, "screenshots/" + fileBase + "_v" + shotIdx + ".png", StringComparison.OrdinalIgnoreCase)))
                        shotIdx++;
                    string shotName = fileBase + "_v" + shotIdx + ".png";
                    string shotPath = Path.Combine(screenshotsFolder, shotName);
                    if (PresetCapture.CaptureScreenshot(shotPath, rhDoc))
                        version.ScreenshotPath = "screenshots/" + shotName;
                }
                catch
                {
                }
            }

            data.Versions.Add(version);
            // This timestamp is taken separately from the version's own, so the two can differ
            // slightly.
            string now = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            if (data.FileInfo == null)
                data.FileInfo = new PresetFileInfo();
            data.FileInfo.LastModified = now;
            if (string.IsNullOrWhiteSpace(data.FileInfo.Created))
                data.FileInfo.Created = now;
            data.FileInfo.GHFileName = fileBase;
            if (!string.IsNullOrWhiteSpace(rhinoPath))
                data.FileInfo.RhinoPath = rhinoPath;
            return (vIndex, resolvedName, false);
        }

        /// <summary>
        /// Returns "" on success or a message. Geometry and screenshot files are resolved against
        /// presetsFolder and deleted, ignoring delete failures. The version is then removed and
        /// Index is renumbered to match position. Example: erasing 1 from [0,1,2] turns the old 2
        /// into 1.
        /// </summary>
        internal static string EraseVersion(PresetDocument data, int versionIndex, string presetsFolder)
        {
            try
            {
                List<PresetVersion> versions = data.Versions ?? new List<PresetVersion>();
                if (versionIndex < 0 || versionIndex >= versions.Count)
                    return "Version index out of range";
                PresetVersion version = versions[versionIndex];
                if (!string.IsNullOrWhiteSpace(version.GeometryFile) && !string.IsNullOrWhiteSpace(presetsFolder))
                {
                    string gp = Path.Combine(presetsFolder, version.GeometryFile);
                    if (File.Exists(gp))
                    {
                        try { File.Delete(gp); } catch { }
                    }
                }
                if (!string.IsNullOrWhiteSpace(version.ScreenshotPath) && !string.IsNullOrWhiteSpace(presetsFolder))
                {
                    string sp = Path.Combine(presetsFolder, version.ScreenshotPath);
                    if (File.Exists(sp))
                    {
                        try { File.Delete(sp); } catch { }
                    }
                }
                versions.RemoveAt(versionIndex);
                for (int i = 0; i < versions.Count; i++)
                    versions[i].Index = i;
                if (data.FileInfo == null) data.FileInfo = new PresetFileInfo();
                data.FileInfo.LastModified = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Accepts the "N: name" entries from BuildPresetList, a bare integer or a version name
        /// (case-insensitive). Example: "2: Tower" gives 2. If the head before ": " is not a valid
        /// index, the whole string is then tried as a name. A bare number out of range returns -1
        /// without a name lookup.
        /// </summary>
        internal static int ResolveVersionSelect(IList<PresetVersion> versions, string versionSelect)
        {
            if (versions == null || versions.Count == 0 || string.IsNullOrWhiteSpace(versionSelect))
                return -1;
            string sel = versionSelect.Trim();
            int p = sel.IndexOf(": ", StringComparison.Ordinal);
            if (p >= 0)
            {
                string head = sel.Substring(0, p);
                if (int.TryParse(head, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx)
                    && idx >= 0 && idx < versions.Count)
                    return idx;
            }
            if (int.TryParse(sel, NumberStyles.Integer, CultureInfo.InvariantCulture, out int num))
            {
                if (num < 0 || num >= versions.Count) return -1;
                return num;
            }
            for (int i = 0; i < versions.Count; i++)
            {
                if (string.Equals(versions[i].Name, sel, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Each entry uses the version's stored Index, not its list position, in the "N: name" form
        /// that ResolveVersionSelect parses back; blank names show as "(unnamed)".
        /// </summary>
        internal static List<string> BuildPresetList(PresetDocument data)
        {
            var list = new List<string>();
            if (data?.Versions == null) return list;
            foreach (PresetVersion v in data.Versions)
            {
                int i = v.Index;
                string n = string.IsNullOrWhiteSpace(v.Name) ? "(unnamed)" : v.Name;
                list.Add(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", i, n));
            }
            return list;
        }

        /// <summary>
        /// Removes the platform's invalid file-name characters plus the explicitly listed
        /// Windows-reserved ones, then trims. Null or empty input is returned unchanged. Example:
        /// "A/B: v1?" becomes "AB v1".
        /// </summary>
        internal static string SanitizeFilename(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var bad = new HashSet<char>(Path.GetInvalidFileNameChars());
            bad.Add('<'); bad.Add('>'); bad.Add(':'); bad.Add('"');
            bad.Add('/'); bad.Add('\\'); bad.Add('|'); bad.Add('?'); bad.Add('*');
            var chars = name.Where(c => !bad.Contains(c)).ToArray();
            return new string(chars).Trim();
        }

        /// <summary>
        /// Matching is case-insensitive. On a clash it tries candidate_00 through candidate_999,
        /// where "00" pads to at least two digits, then falls back to a time suffix. Example: with
        /// "Tower" and "tower_00" taken, the result is "Tower_01".
        /// </summary>
        private static string DeduplicateName(IList<PresetVersion> versions, string candidate)
        {
            HashSet<string> existing = new HashSet<string>(
                versions.Select(v => (v.Name ?? "").ToLowerInvariant()));
            if (!existing.Contains(candidate.ToLowerInvariant()))
                return candidate;
            for (int counter = 0; counter < 1000; counter++)
            {
                string unique = candidate + "_" + counter.ToString("00", CultureInfo.InvariantCulture);
                if (!existing.Contains(unique.ToLowerInvariant()))
                    return unique;
            }
            return candidate + "_" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// FileInfo and Versions are both non-null, so callers can set fields or add versions
        /// without null checks.
        /// </summary>
        private static PresetDocument EmptyDocument()
        {
            return new PresetDocument
            {
                FileInfo = new PresetFileInfo(),
                Versions = new List<PresetVersion>()
            };
        }
    }
}
