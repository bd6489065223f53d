/*
 * Finds the RalvoNix root, install, edition, MolaUI and asset folders through ProjectRoot and
 * YsInstall, writes each finding into a DebugReport, and outputs the paths, the edition and the
 * report text. When the canvas is saved and the MolaUI folder is complete, it mirrors the HTML
 * pages, support files and Mola_Assets into a Mola_UI_<name> folder beside the .gh. It then queues
 * edits that write the MolaUI path into the MolaEtoBuilder Folder input and the page title into
 * each MolaWebRunner. Those edits run on a later Rhino Idle tick when no solution is in progress,
 * and then the changed components are re-solved. Separately, the first solution start of a
 * document can prime the builder's Folder, and every solution end repaints the Mola info panels
 * through reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;

namespace RalvoNix.Components
{
    /// <summary>
    /// Path probe for the root, the install, the Mola folder and the
    /// asset library, with a readable report of what was found.
    /// </summary>
    public class RalvoNixPaths : GH_Component
    {
        /// <summary>
        /// Folder name searched for by YsInstall.FindInstallFolder, starting from the folder that
        /// holds RalvoNix.rhp. It is also joined onto the install folder to show the expected path
        /// when the search finds nothing.
        /// </summary>
        private const string MolaDirName = "MolaUI_RalvoNix";
        private const string AssetDirName = "AssetLibrary";
        // MolaEtoBuilder's Folder input.
        private const int MolaFolderParam = 11;
        // MolaWebRunner's Title input; "index_main" is the page it must show.
        private const int WebRunTitleParam = 2;
        /// <summary>
        /// NeedsValue compares each runner's Title input against this exact string. Any other
        /// value, or a wired Title, counts as needing the write.
        /// </summary>
        private const string WebRunTitle = "index_main";

        /// <summary>
        /// Document whose builder Folder has already been primed. Because AddedToDocument
        /// subscribes again, this makes a repeat first-solution event for the same document return
        /// without touching anything.
        /// </summary>
        private GH_Document _primedDoc;
        /// <summary>
        /// Set once ArmStyleRebuild clears the builder's cached UI JSON. Nothing shown resets it,
        /// so the cache is cleared at most once per component instance.
        /// </summary>
        private bool _styleRebuildArmed;
        /// <summary>
        /// Document whose SolutionEnd event currently carries OnSolutionEndRepaintInfo.
        /// RepaintMolaInfo also reads it to find the builders to repaint.
        /// </summary>
        private GH_Document _repaintDoc;
        /// <summary>
        /// True while OnInjectIdle is subscribed to RhinoApp.Idle. QueueInject checks it so the
        /// handler is never added twice.
        /// </summary>
        private bool _injectArmed;
        /// <summary>
        /// Pending inject work, filled by QueueInject and taken and cleared by OnInjectIdle. A
        /// later QueueInject overwrites these fields before the idle tick runs.
        /// </summary>
        private GH_Document _injectDoc;
        private IGH_Component _injectBuilder;
        private List<IGH_Component> _injectRunners;
        private string _injectPath;
        /// <summary>
        /// Combined with OR in QueueInject, so a style rebuild request is not lost when a later
        /// call passes false.
        /// </summary>
        private bool _injectStyle;

        // Files copied from the MolaUI folder next to the .gh. The aliases
        // are extra names for index_main.html.
        private static readonly string[] HtmlCanonical = { "index_main.html", "index_info.html" };
        /// <summary>
        /// Every alias is copied from index_main.html, so each alias file holds the same page under
        /// another name.
        /// </summary>
        private static readonly string[] HtmlAliases = { "Mola UI Sunfish.html", "RalvoNix Pro.html", "RalvoNix Designer.html", "Pro.html" };
        /// <summary>
        /// Copied only when present in the source. A missing support file is skipped without an
        /// error.
        /// </summary>
        private static readonly string[] SupportFiles = { "style.css", "ui_state.json" };

        public RalvoNixPaths()
          : base("RalvoNix Paths", "YSPaths",
              "Finds the RalvoNix root folder, the installed package, its edition and its MolaUI_RalvoNix folder, " +
              "syncs the MolaUI HTML next to the .gh and points the Mola components at it",
              "RalvoNix", "Admin")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Defaults to true and is optional, so an unwired input still injects. It gates only
            // the SolveInstance path; the first-solution priming reads a wired toggle directly
            // through InjectSwitchedOff.
            pManager.AddBooleanParameter("Inject", "Inject", "Push MolaDir into MolaEtoBuilder Folder and set MolaWebRun Title (default True)", GH_ParamAccess.item, true);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("RootDir", "RootDir", "Configured RalvoNix root folder (RootDirectory); empty when not set or missing", GH_ParamAccess.item);
            pManager.AddTextParameter("PkgDir", "PkgDir", "Yak package root (.../packages/8.0/<edition folder>)", GH_ParamAccess.item);
            pManager.AddTextParameter("InstDir", "InstDir", "Folder holding RalvoNix.rhp (the version folder; same as PkgDir on a flat install)", GH_ParamAccess.item);
            pManager.AddTextParameter("MolaDir", "MolaDir", "Full path to MolaUI_RalvoNix", GH_ParamAccess.item);
            pManager.AddTextParameter("Msg", "Msg", "Debug report section (collected by YSDebug)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Tier", "Tier", "Edition scope: 0 = Designer, 1 = Pro. Gate with Tier >= N, never Tier == N.", GH_ParamAccess.item);
            pManager.AddTextParameter("Edition", "Edition", "edition.json key: designer / pro", GH_ParamAccess.item);
            pManager.AddTextParameter("DispNm", "DispNm", "Edition display name, e.g. RalvoNix Pro", GH_ParamAccess.item);
            pManager.AddTextParameter("AssetDir", "AssetDir", "The installed AssetLibrary folder (hull templates, sections, materials), found the same way as MolaDir: next to RalvoNix.rhp, its parents, then each edition package. Empty when not found - never created.", GH_ParamAccess.item);
        }

        // Primes the builder's Folder once, on the document's first solution.
        public override void AddedToDocument(GH_Document document)
        {
            // Removing the handler before adding it keeps a re-added component from holding two
            // SolutionStart subscriptions on the same document.
            base.AddedToDocument(document);
            document.SolutionStart -= OnFirstSolutionStart;
            document.SolutionStart += OnFirstSolutionStart;
            // Hooked for every document the component is added to, independent of the Inject
            // input.
            HookInfoRepaint(document);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            document.SolutionStart -= OnFirstSolutionStart;
            // Drops any pending idle edit and clears the armed flag, so a later QueueInject
            // subscribes again. The other pending fields are left as they were.
            RhinoApp.Idle -= OnInjectIdle;
            _injectArmed = false;
            UnhookInfoRepaint();
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// One-shot handler for the first solution of a document. If the builder's unwired Folder
        /// differs from the found MolaUI folder, it writes the path straight into the persistent
        /// data without queuing an idle edit or expiring anything.
        /// </summary>
        private void OnFirstSolutionStart(object sender, GH_SolutionEventArgs e)
        {
            GH_Document doc = sender as GH_Document;
            if (doc == null)
            {
                return;
            }
            // Unsubscribes before any other check, so the handler runs once even when a later step
            // returns early or throws.
            doc.SolutionStart -= OnFirstSolutionStart;
            if (ReferenceEquals(_primedDoc, doc))
            {
                return;
            }
            _primedDoc = doc;

            try
            {
                // A switch that is off also leaves the builder's Folder alone.
                if (InjectSwitchedOff())
                {
                    return;
                }
                string rhpNote;
                // When the rhp folder or an existing MolaUI folder cannot be found, priming simply
                // stops; SolveInstance reports these failures.
                string rhpDir = YsInstall.RhpDir(out rhpNote);
                if (rhpDir == "")
                {
                    return;
                }
                string molaNote;
                string molaPath = YsInstall.FindInstallFolder(rhpDir, MolaDirName, out molaNote);
                if (molaPath == "" || !Directory.Exists(molaPath))
                {
                    return;
                }

                // Only the first object whose type name contains MolaEtoBuilder is used. Any
                // further builders are not primed here.
                IGH_Component builder = doc.Objects.OfType<IGH_Component>()
                    .FirstOrDefault(o => o.GetType().Name.Contains("MolaEtoBuilder"));
                // Guards index 11 against a builder whose input list is shorter.
                if (builder == null || MolaFolderParam >= builder.Params.Input.Count)
                {
                    return;
                }
                IGH_Param param = builder.Params.Input[MolaFolderParam];
                // A wired Folder stays trusted.
                GH_PersistentParam<GH_String> folder = param as GH_PersistentParam<GH_String>;
                // Inputs that are not persistent string params are left alone, as are wired ones.
                if (folder == null || folder.SourceCount > 0)
                {
                    return;
                }
                GH_String cur = folder.PersistentData.AllData(true).OfType<GH_String>().FirstOrDefault();
                // The Folder already holds the path, so the data is not rewritten.
                if (cur != null && cur.Value == molaPath)
                {
                    return;
                }
                // Clear followed by Append leaves exactly one string in the persistent data,
                // whatever was stored there before.
                folder.PersistentData.Clear();
                folder.PersistentData.Append(new GH_String(molaPath));
            }
            catch
            {
            }
        }

        // True when a toggle wired into Inject is switched off.
        private bool InjectSwitchedOff()
        {
            // Checks the top-level owner of each wire source. Only a boolean toggle that is off
            // counts; any other source type, or a toggle that is on, is ignored. With several
            // sources, one off toggle is enough to return true.
            foreach (IGH_Param src in Params.Input[0].Sources)
            {
                GH_BooleanToggle toggle = src.Attributes?.GetTopLevel?.DocObject as GH_BooleanToggle;
                if (toggle != null && !toggle.Value)
                {
                    return true;
                }
            }
            return false;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Stays true when GetData yields nothing.
            bool inject = true;
            DA.GetData(0, ref inject);

            DebugReport report = new DebugReport("RalvoNix paths", null);
            string root = "";
            string pkgDir = "", instDir = "", molaPath = "", assetDir = "";
            // The default EditionInfo is what gets output if an exception is thrown before
            // ReportEdition returns.
            YsInstall.EditionInfo edition = new YsInstall.EditionInfo();

            try
            {
                ReportRoot(report, out root);

                string rhpNote;
                // An empty result means RalvoNix.rhp was not found; pkgDir then stays empty for
                // the edition check.
                instDir = YsInstall.RhpDir(out rhpNote);
                if (instDir == "")
                {
                    report.Fail("Install folder: RalvoNix.rhp not found",
                        "Install RalvoNix with the Rhino Package Manager, then restart Rhino.");
                }
                else
                {
                    // Example: on a versioned install the rhp sits in a version folder under the
                    // package folder, and PackageRoot returns that package folder. On a flat
                    // install both paths are equal.
                    pkgDir = YsInstall.PackageRoot(instDir);
                    report.Ok("Package folder: " + pkgDir);
                    report.Ok("Install folder: " + instDir);
                    report.Detail("Found by: " + rhpNote);
                }

                // Runs even when the install folder is empty, so the edition fallback is still
                // reported and output.
                edition = ReportEdition(report, pkgDir, instDir);

                if (instDir != "")
                {
                    // Searched from the install folder, not derived from the
                    // edition.
                    string molaNote;
                    molaPath = YsInstall.FindInstallFolder(instDir, MolaDirName, out molaNote);
                    // A failed search passes the expected path instead of an empty string, so the
                    // failure message names where the folder should be.
                    bool molaOk = ReportMola(report,
                        molaPath == "" ? YsInstall.Norm(Path.Combine(instDir, MolaDirName)) : molaPath, molaNote);
                    // When the search gave no note and the check failed, the MolaDir output gets
                    // the expected path rather than an empty string. A found but incomplete folder
                    // keeps its found path.
                    if (!molaOk && molaNote == "")
                    {
                        molaPath = YsInstall.Norm(Path.Combine(instDir, MolaDirName));
                    }

                    GH_Document doc = OnPingDocument();
                    // Syncing and injecting happen only when ReportMola confirmed a complete
                    // folder and the component sits on a canvas; OnPingDocument returns null
                    // otherwise.
                    if (molaOk && doc != null)
                    {
                        string solution = SiblingFolder(doc);
                        if (solution == "")
                        {
                            report.Info("HTML copy: skipped, the canvas is not saved to a file yet");
                        }
                        else
                        {
                            int copied;
                            // An empty error string means success. copied counts the files
                            // actually written, which lets the message distinguish "up to date"
                            // from "updated".
                            string err = SyncAssets(molaPath, solution, out copied);
                            if (err != "")
                            {
                                report.Fail("HTML copy failed: " + err + " -> " + solution,
                                    "Check that this folder is not read-only, then reopen the file.");
                            }
                            else
                            {
                                report.Ok(copied == 0
                                    ? "HTML copy: already up to date -> " + solution
                                    : string.Format("HTML copy: {0} file(s) updated -> {1}", copied, solution));
                            }
                        }

                        if (inject)
                        {
                            // Only checks and queues work here; the input edits themselves happen
                            // later on an Idle tick.
                            ScheduleInject(doc, molaPath, report);
                        }
                        else
                        {
                            report.Info("Inject is False: MolaEtoBuilder and MolaWebRun were not checked");
                        }
                    }
                }

                string assetNote;
                // The asset search runs even when instDir is empty; its result then depends on
                // FindInstallFolder alone.
                assetDir = YsInstall.FindInstallFolder(instDir, AssetDirName, out assetNote);
                if (assetDir == "")
                {
                    report.Fail("Asset library: AssetLibrary not found",
                        "Reinstall RalvoNix with the Rhino Package Manager, then restart Rhino.");
                }
                else
                {
                    report.Ok("Asset library: " + assetDir);
                    report.Detail("Found " + assetNote);
                    // Only the existence of the Hull_Points subfolder is checked, not its
                    // contents.
                    if (!Directory.Exists(Path.Combine(assetDir, "Hull_Points")))
                    {
                        report.Fail("Asset library has no Hull_Points folder: " + assetDir,
                            "Reinstall RalvoNix with the Rhino Package Manager, then restart Rhino.");
                    }
                }

                ReportPythonLibraries(report, instDir);
            }
            catch (Exception ex)
            {
                report.Fail("Unexpected error: " + ex.Message, "Send this report.");
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, ex.Message);
            }

            // Adds a remark bubble with the report's problem count, so the user knows to read Msg.
            if (report.Problems > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    string.Format("{0} problem(s) - see Msg", report.Problems));
            }

            // An empty root sets no item at all, so RootDir yields no data rather than an empty
            // string.
            if (root != "")
            {
                DA.SetData(0, root);
            }
            DA.SetData(1, pkgDir);
            DA.SetData(2, instDir);
            DA.SetData(3, molaPath);
            DA.SetData(4, report.Text);
            DA.SetData(5, edition.Tier);
            DA.SetData(6, edition.Key);
            DA.SetData(7, edition.DisplayName);
            DA.SetData(8, assetDir);
        }

        // ------------------------------------------------------------------
        // Report helpers
        // ------------------------------------------------------------------

        private static void ReportRoot(DebugReport r, out string rootDir)
        {
            string savedPath;
            string source;
            string detail;
            // Resolve returns an empty string when no usable root exists; savedPath and detail
            // tell the cases apart below.
            rootDir = ProjectRoot.Resolve(out savedPath, out source, out detail);

            // Cases are checked in order: a usable folder, then a settings read error (detail),
            // then a saved path that no longer exists, and last no setting at all.
            if (rootDir != "")
            {
                r.Ok("Root folder: " + rootDir);
                r.Detail("From: " + source);
            }
            else if (detail != "")
            {
                r.Fail("Root folder: could not read the settings (" + detail + ")",
                    "Open Settings, choose the root folder again and save.");
            }
            else if (savedPath != "")
            {
                r.Fail("Root folder: '" + savedPath + "' does not exist",
                    "The folder was moved, renamed or is on a drive that is not connected. " +
                    "Open Settings, choose the root folder again and save.");
                r.Detail("From: " + source);
            }
            else
            {
                r.Fail("Root folder: not set", "Open Settings, choose a root folder and save.");
                r.Detail("Looked in: " + ProjectRoot.RoamingSettingsPathForReport());
            }
        }

        private static YsInstall.EditionInfo ReportEdition(DebugReport r, string pkgDir, string rhpDir)
        {
            YsInstall.EditionInfo info = YsInstall.ReadEdition(rhpDir);
            // Describes the install layout for the report. An empty rhpDir gives "not installed";
            // rhpDir equal to pkgDir, ignoring case, gives "flat install"; otherwise the last
            // segment of rhpDir is shown as the version.
            string local = rhpDir == ""
                ? "not installed"
                : string.Equals(pkgDir, rhpDir, StringComparison.OrdinalIgnoreCase)
                    ? "flat install, no version folder"
                    : "version " + Path.GetFileName(rhpDir);

            // An empty Source means edition.json was not read, and info holds fallback values that
            // are still reported and returned.
            if (info.Source == "")
            {
                r.Fail(string.Format("Edition: edition.json not found - using {0} scope (Tier {1})", info.DisplayName, info.Tier),
                    "Reinstall RalvoNix with the Package Manager. A Designer install without edition.json gets Pro scope.");
            }
            else
            {
                r.Ok(string.Format("Edition: {0} (Tier {1}, product {2}), {3}", info.DisplayName, info.Tier, info.ProductId, local));
                r.Detail("From: " + info.Source);
            }

            string folder = Path.GetFileName(pkgDir ?? "");
            // Example: a package folder named ralvonix-designer with a stamp of Tier 1 gives true
            // != false, which is a mismatch. The check runs only when both the folder and the
            // stamp are known, and when EditionFromPath recognises the folder.
            bool folderIsDesigner = folder.Equals("ralvonix-designer", StringComparison.OrdinalIgnoreCase);
            if (pkgDir != "" && info.Source != "" && folderIsDesigner != (info.Tier == 0)
                && YsInstall.EditionFromPath(pkgDir) != "")
            {
                r.Fail(string.Format("Edition stamp '{0}' does not match the package folder '{1}'", info.Key, folder),
                    "Reinstall RalvoNix with the Package Manager.");
            }

            // Counts how many known edition package folders exist under the packages root. More
            // than one means several editions are installed side by side.
            int installed = YsInstall.PackageFolders.Count(f => Directory.Exists(Path.Combine(YsInstall.PackagesRoot(), f)));
            if (installed > 1)
            {
                r.Fail("Both RalvoNix Pro and RalvoNix Designer are installed",
                    "Uninstall the edition you do not use in the Package Manager, then restart Rhino.");
            }

            return info;
        }

        private static bool ReportMola(DebugReport r, string molaPath, string note)
        {
            // An empty note counts as not found even if a folder exists at the given path.
            if (note == "" || !Directory.Exists(molaPath))
            {
                r.Fail("MolaUI folder: not found (expected " + molaPath + ")",
                    "The MolaUI panels will be blank. Reinstall RalvoNix with the Package Manager.");
                return false;
            }

            r.Ok("MolaUI folder: " + molaPath);
            r.Detail("Found " + note);

            // Both canonical pages and the Mola_Assets folder must exist. Any gap returns false,
            // which skips both the HTML sync and the inject in SolveInstance.
            List<string> missing = HtmlCanonical.Where(f => !File.Exists(Path.Combine(molaPath, f))).ToList();
            if (!Directory.Exists(Path.Combine(molaPath, "Mola_Assets")))
            {
                missing.Add("Mola_Assets");
            }
            if (missing.Count > 0)
            {
                r.Fail("MolaUI folder is incomplete, missing: " + string.Join(", ", missing),
                    "Reinstall RalvoNix with the Package Manager.");
                return false;
            }
            r.Detail("Holds " + string.Join(", ", HtmlCanonical) + ", Mola_Assets");
            return true;
        }

        private static void ReportPythonLibraries(DebugReport r, string rhpDir)
        {
            string dir;
            int copies;
            DateTime newest;
            // An empty result means no ys_utils libraries were found. dir, copies and newest
            // describe the chosen copy among all copies found.
            string via = YsInstall.PythonLibraries(out dir, out copies, out newest);

            if (via == "")
            {
                r.Fail("Python libraries (ys_utils): not found",
                    "Reinstall RalvoNix with the Package Manager, then restart Rhino.");
                return;
            }

            r.Ok("Python libraries: " + via);
            r.Detail(string.Format("From {0}; newest of {1} copies found, dated {2:yyyy-MM-dd HH:mm}",
                dir, copies, newest.ToLocalTime()));

            // The packaged Libraries folder is derived from rhpDir. A different active folder is
            // reported only as information, not as a failure.
            string packaged = rhpDir == "" ? "" : YsInstall.Norm(Path.Combine(rhpDir, "Libraries"));
            if (packaged != "" && !string.Equals(via, packaged, StringComparison.OrdinalIgnoreCase))
            {
                r.Info("The scripts use a different Libraries folder from the installed version: " + packaged);
            }
        }

        // ------------------------------------------------------------------
        // Sync
        // ------------------------------------------------------------------

        // "Untitled-a.gh" -> "Mola_UI_Untitled-a". Empty when the document has
        // never been saved.
        private static string SiblingFolder(GH_Document doc)
        {
            // FilePath is empty for a canvas that has never been saved, and the caller reports the
            // copy as skipped.
            string file = doc.FilePath;
            if (string.IsNullOrEmpty(file))
            {
                return "";
            }
            string stem = Path.GetFileNameWithoutExtension(file);
            string dir = Path.GetDirectoryName(file);
            return string.IsNullOrEmpty(stem) || string.IsNullOrEmpty(dir)
                ? ""
                : YsInstall.Norm(Path.Combine(dir, "Mola_UI_" + stem));
        }

        private static bool CopyIfNewer(string src, string dst)
        {
            try
            {
                // Equal timestamps count as up to date. Because each copy stamps the destination
                // with the source time, the next sync skips files that have not changed since.
                if (File.Exists(dst) && File.GetLastWriteTimeUtc(src) <= File.GetLastWriteTimeUtc(dst))
                {
                    return false;
                }
                string dir = Path.GetDirectoryName(dst);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.Copy(src, dst, true);
                // Mirrors the source write time onto the copy so the newer-than comparison stays
                // valid on later runs.
                File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src));
                return true;
            }
            catch
            {
                // Any IO error counts as not copied and is not reported; only a missing
                // index_main.html or a failure to create the target folder reach the caller.
                return false;
            }
        }

        // Copies the pair (and any aliases) plus Mola_Assets into the solution
        // folder. Returns "" on success, else the reason nothing was done.
        private static string SyncAssets(string source, string target, out int copied)
        {
            copied = 0;

            // index_main.html is required because it is both a canonical page and the source of
            // every alias.
            string sourcePage = Path.Combine(source, "index_main.html");
            if (!File.Exists(sourcePage))
            {
                return "index_main.html is missing from the MolaUI folder";
            }

            try
            {
                if (!Directory.Exists(target))
                {
                    Directory.CreateDirectory(target);
                }
            }
            catch (Exception ex)
            {
                return "could not create the folder: " + ex.Message;
            }

            // Canonical pages and support files are copied under their own names, each only when
            // it exists in the source.
            foreach (string name in HtmlCanonical.Concat(SupportFiles))
            {
                string sourceFile = Path.Combine(source, name);
                if (File.Exists(sourceFile) && CopyIfNewer(sourceFile, Path.Combine(target, name)))
                {
                    copied++;
                }
            }

            // Each alias is compared against index_main.html, so all aliases refresh together when
            // the main page changes.
            foreach (string alias in HtmlAliases)
            {
                if (CopyIfNewer(sourcePage, Path.Combine(target, alias)))
                {
                    copied++;
                }
            }

            string sourceAssets = Path.Combine(source, "Mola_Assets");
            if (Directory.Exists(sourceAssets))
            {
                try
                {
                    foreach (string file in Directory.GetFiles(sourceAssets, "*", SearchOption.AllDirectories))
                    {
                        // Path relative to Mola_Assets. Example: "...\\Mola_Assets\\css\\a.css"
                        // gives "css\\a.css", which is recreated under target\\Mola_Assets.
                        string rel = file.Substring(sourceAssets.Length).TrimStart('\\', '/');
                        string dst = Path.Combine(target, "Mola_Assets", rel);
                        // CSS files are always overwritten; everything else
                        // only when the source is newer.
                        bool didCopy = file.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
                            ? CopyFile(file, dst)
                            : CopyIfNewer(file, dst);
                        if (didCopy)
                        {
                            copied++;
                        }
                    }
                }
                catch
                {
                }
            }

            return "";
        }

        // ------------------------------------------------------------------
        // Inject MolaDir into MolaEtoBuilder
        // ------------------------------------------------------------------

        private void ScheduleInject(GH_Document doc, string molaPath, DebugReport r)
        {
            // Uses the same first-match lookup for the builder as the priming path; every object
            // whose type name contains MolaWebRunner is collected.
            IGH_Component builder = doc.Objects.OfType<IGH_Component>()
                .FirstOrDefault(o => o.GetType().Name.Contains("MolaEtoBuilder"));
            List<IGH_Component> runners = doc.Objects.OfType<IGH_Component>()
                .Where(o => o.GetType().Name.Contains("MolaWebRunner")).ToList();

            // Compares without changing anything. A wired Folder always counts as needing the
            // value.
            bool folderChanged = builder != null && NeedsValue(builder, MolaFolderParam, molaPath);
            // Unlike the input edits, this clears the builder's cache immediately; only the
            // re-solve that picks it up is deferred.
            bool styleRebuild = ArmStyleRebuild(builder);
            // Counts how many runners currently need the Title written.
            int titlesChanged = runners.Count(x => NeedsValue(x, WebRunTitleParam, WebRunTitle));

            // The edits are deferred to the next idle, and only when there is
            // work to do.
            if (folderChanged || titlesChanged > 0 || styleRebuild)
            {
                QueueInject(doc, builder, runners, molaPath, styleRebuild);
            }

            // These lines describe the queued state. "set now" means the edit was scheduled for
            // the next idle tick, not that it has already been applied.
            if (builder == null)
            {
                r.Fail("MolaEtoBuilder: not found on the canvas",
                    "The MolaUI panels cannot load. Reinstall RalvoNix or send this report.");
            }
            else
            {
                r.Ok("MolaEtoBuilder Folder: " + (folderChanged ? "set to the MolaUI folder now" : "already correct"));
            }
            if (styleRebuild)
            {
                r.Ok("Mola style: next solve will read css_gallery again");
            }
            if (runners.Count > 0)
            {
                r.Ok(string.Format("MolaWebRun Title: {0} ({1} component{2}, {3})",
                    WebRunTitle, runners.Count, runners.Count == 1 ? "" : "s",
                    titlesChanged > 0 ? "set now" : "already correct"));
            }
        }

        // One Idle subscription at a time: repeated requests only update the
        // pending work.
        private void QueueInject(GH_Document doc, IGH_Component builder, List<IGH_Component> runners,
            string molaPath, bool styleRebuild)
        {
            // A newer request replaces the pending document, components and path, so only the
            // latest call's targets get edited.
            _injectDoc = doc;
            _injectBuilder = builder;
            _injectRunners = runners;
            _injectPath = molaPath;
            _injectStyle |= styleRebuild;

            if (_injectArmed)
            {
                return;
            }
            _injectArmed = true;
            RhinoApp.Idle += OnInjectIdle;
        }

        /// <summary>
        /// Applies the pending edits once no solution is running. It writes the inputs, expires
        /// only the components whose data changed, and starts one new solution for them all.
        /// </summary>
        private void OnInjectIdle(object sender, EventArgs e)
        {
            GH_Document doc = _injectDoc;
            try
            {
                // Still solving: keep the pending work for a later Idle.
                if (doc != null && doc.SolutionDepth != 0)
                {
                    return;
                }
            }
            catch
            {
                // If the depth cannot be read, the work is kept and retried later.
                return;
            }

            // Unsubscribes and moves the pending work into locals, clearing the fields so a later
            // QueueInject starts from empty state.
            RhinoApp.Idle -= OnInjectIdle;
            _injectArmed = false;
            IGH_Component builder = _injectBuilder;
            List<IGH_Component> runners = _injectRunners;
            string molaPath = _injectPath;
            bool styleRebuild = _injectStyle;
            _injectBuilder = null;
            _injectRunners = null;
            _injectPath = null;
            _injectStyle = false;

            try
            {
                // A solution started in between: re-queue the work.
                if (doc != null && doc.SolutionDepth != 0)
                {
                    _injectBuilder = builder;
                    _injectRunners = runners;
                    _injectPath = molaPath;
                    _injectStyle = styleRebuild;
                    _injectArmed = true;
                    RhinoApp.Idle += OnInjectIdle;
                    return;
                }

                List<IGH_DocumentObject> expire = new List<IGH_DocumentObject>();
                // SetValue returns true only when it actually changed the data, so unchanged
                // components are not expired.
                if (builder != null && molaPath != null && SetValue(builder, MolaFolderParam, molaPath))
                {
                    expire.Add(builder);
                }
                // A style rebuild expires the builder even when its Folder was already correct, so
                // it reads the cleared cache again.
                if (styleRebuild && builder != null && !expire.Contains(builder))
                {
                    expire.Add(builder);
                }
                if (runners != null)
                {
                    foreach (IGH_Component x in runners)
                    {
                        if (SetValue(x, WebRunTitleParam, WebRunTitle))
                        {
                            expire.Add(x);
                        }
                    }
                }
                // Nothing to re-solve, or a solution started during the edits; the changed data is
                // then picked up by whichever solution runs next.
                if (expire.Count == 0 || (doc != null && doc.SolutionDepth != 0))
                {
                    return;
                }
                foreach (IGH_DocumentObject o in expire)
                {
                    // ExpireSolution(false) marks each object without starting a solve; the single
                    // NewSolution(false) below then recomputes them together.
                    o.ExpireSolution(false);
                }
                if (doc != null && doc.SolutionDepth == 0)
                {
                    doc.NewSolution(false);
                }
            }
            catch
            {
            }
        }

        // Clears the builder's cached ui_state.json once, so its next solve
        // reads the style again.
        private bool ArmStyleRebuild(IGH_Component builder)
        {
            // Runs at most once per instance, and only when a builder exists.
            if (_styleRebuildArmed || builder == null)
            {
                return false;
            }
            try
            {
                // Reaches a non-public instance field by name. When the builder type has no such
                // field, nothing is armed and false is returned.
                System.Reflection.FieldInfo f = builder.GetType()
                    .GetField("_cachedUiJson", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (f == null)
                {
                    return false;
                }
                f.SetValue(builder, null);
                _styleRebuildArmed = true;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Unlike CopyIfNewer this ignores the timestamp and always copies.
        private static bool CopyFile(string src, string dst)
        {
            try
            {
                string dir = Path.GetDirectoryName(dst);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.Copy(src, dst, true);
                File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src));
                return true;
            }
            catch
            {
                return false;
            }
        }

        // A wired input always needs the value. Otherwise only a single
        // string with the expected content counts as set.
        private static bool NeedsValue(IGH_Component comp, int index, string value)
        {
            // An index past the input count means the component lacks that input, so no work is
            // reported.
            if (index >= comp.Params.Input.Count)
            {
                return false;
            }
            IGH_Param p = comp.Params.Input[index];
            // A wired input always needs the value; SetValue then replaces the wires with the
            // fixed string.
            if (p.SourceCount > 0)
            {
                return true;
            }
            GH_PersistentParam<GH_String> persistent = p as GH_PersistentParam<GH_String>;
            if (persistent != null)
            {
                // Only the first string in the persistent data is compared. An empty param also
                // needs the value.
                GH_String current = persistent.PersistentData.AllData(true)
                    .OfType<GH_String>().FirstOrDefault();
                return current == null || current.Value != value;
            }
            // For other param types, exactly one string item equal to the value counts as set.
            // Example: zero items, or two items, both need the value.
            List<IGH_Goo> vol = p.VolatileData.AllData(true).ToList();
            if (vol.Count != 1)
            {
                return true;
            }
            GH_String volStr = vol[0] as GH_String;
            return volStr == null || volStr.Value != value;
        }

        // The data is replaced and any wires are removed.
        private static bool SetValue(IGH_Component comp, int index, string value)
        {
            // Nothing is written when the input already holds the value, so the caller does not
            // expire an unchanged component.
            if (!NeedsValue(comp, index, value))
            {
                return false;
            }
            GH_PersistentParam<GH_String> persistent = comp.Params.Input[index] as GH_PersistentParam<GH_String>;
            // Inputs that are not persistent string params are never written, even when NeedsValue
            // says they need the value.
            if (persistent == null)
            {
                return false;
            }
            // Wires are removed first, because a wired param would otherwise take its data from
            // the sources instead of the persistent value.
            persistent.RemoveAllSources();
            persistent.PersistentData.Clear();
            persistent.PersistentData.Append(new GH_String(value));
            return true;
        }

        // ------------------------------------------------------------------
        // Panel repaint after each solution
        // ------------------------------------------------------------------

        // Each paths component hooks its document and unhooks in
        // RemovedFromDocument so handlers do not stack.

        private void HookInfoRepaint(GH_Document doc)
        {
            // Re-hooking the same document does nothing. For a new document the old hook is
            // removed first, so at most one SolutionEnd handler is attached.
            if (doc == null || ReferenceEquals(_repaintDoc, doc))
            {
                return;
            }
            UnhookInfoRepaint();
            _repaintDoc = doc;
            doc.SolutionEnd += OnSolutionEndRepaintInfo;
        }

        private void UnhookInfoRepaint()
        {
            if (_repaintDoc != null)
            {
                _repaintDoc.SolutionEnd -= OnSolutionEndRepaintInfo;
            }
            _repaintDoc = null;
        }

        /// <summary>
        /// Runs the repaint through Eto's AsyncInvoke when an Eto application instance exists;
        /// otherwise it calls the repaint inline. Any error is swallowed so the end of a solution
        /// is never disturbed.
        /// </summary>
        private void OnSolutionEndRepaintInfo(object sender, GH_SolutionEventArgs e)
        {
            try
            {
                Eto.Forms.Application app = Eto.Forms.Application.Instance;
                if (app != null)
                {
                    app.AsyncInvoke(RepaintMolaInfo);
                }
                else
                {
                    RepaintMolaInfo();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every builder's floating form is repainted, but the docked panel is repainted only once,
        /// through the last builder found, since it is reached through a static Instance property.
        /// </summary>
        private void RepaintMolaInfo()
        {
            GH_Document doc = _repaintDoc;
            if (doc == null)
            {
                return;
            }
            try
            {
                IGH_Component builder = null;
                foreach (IGH_DocumentObject o in doc.Objects)
                {
                    IGH_Component comp = o as IGH_Component;
                    if (comp != null && comp.GetType().Name.IndexOf("MolaEtoBuilder", StringComparison.Ordinal) >= 0)
                    {
                        builder = comp;
                        RepaintFloatingInfo(comp);
                    }
                }
                if (builder != null)
                {
                    RepaintDockedInfo(builder);
                }
            }
            catch
            {
            }
        }

        // Docked: ask the docked info panel to resize its WPF web view.
        private static void RepaintDockedInfo(IGH_Component builder)
        {
            // Looks up the panel type in the builder's own assembly and reads its static Instance
            // property. A missing type, property or instance makes the method return quietly.
            Type panelType = builder.GetType().Assembly.GetType("MolaUI.MolaDockablePanel_I");
            System.Reflection.PropertyInfo instProp = panelType == null ? null
                : panelType.GetProperty("Instance", System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            object info = instProp == null ? null : instProp.GetValue(null);
            if (info == null)
            {
                return;
            }
            // Non-public instance method found by name; when it is absent nothing is invoked.
            System.Reflection.MethodInfo fr = info.GetType().GetMethod("ForceWebViewWpfResize",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            fr?.Invoke(info, null);
        }

        // Floating: resize its WebView and nudge the form size.
        private static void RepaintFloatingInfo(IGH_Component builder)
        {
            System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            // Reads the builder's private _infoForm field. A missing field, a null form or a
            // disposed form skips the floating repaint.
            object formObj = builder.GetType().GetField("_infoForm", flags)?.GetValue(builder);
            Eto.Forms.Form form = formObj as Eto.Forms.Form;
            if (form == null || form.IsDisposed)
            {
                return;
            }
            // A missing _webView field yields null, which TryMolaWpfResize rejects.
            object webView = form.GetType().GetField("_webView", flags)?.GetValue(form);
            // Passes the form's current client size, so the web view is resized to the space the
            // form already has.
            TryMolaWpfResize(builder, webView, form.ClientSize.Width, form.ClientSize.Height);
            NudgeInfoSize(form);
        }

        // Calls Mola's private static ApplyWpfResize on the web view's WPF
        // element.
        private static bool TryMolaWpfResize(IGH_Component builder, object webView, int w, int h)
        {
            // Skips null web views and sizes of zero or less.
            if (webView == null || w <= 0 || h <= 0)
            {
                return false;
            }
            object wpfElement = WpfElement(webView);
            if (wpfElement == null)
            {
                return false;
            }
            // The static non-public ApplyWpfResize is looked up on MolaDockablePanelBase in the
            // builder's assembly.
            Type chrome = builder.GetType().Assembly.GetType("MolaUI.MolaDockablePanelBase");
            System.Reflection.MethodInfo m = chrome?.GetMethod("ApplyWpfResize",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (m == null)
            {
                return false;
            }
            try
            {
                // Arguments are passed in this order: the WPF element, then width, then height.
                m.Invoke(null, new object[] { wpfElement, w, h });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Digs from the Eto web view to its platform element through the non-public Handler
        /// property. Returns null when no step of the path can be found.
        /// </summary>
        private static object WpfElement(object webView)
        {
            System.Reflection.PropertyInfo handlerProp = webView.GetType()
                .GetProperty("Handler", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            object handler = handlerProp?.GetValue(webView);
            if (handler == null)
            {
                return null;
            }
            const System.Reflection.BindingFlags fiFlags = System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            // The first handler property that holds an element with
            // UpdateLayout.
            foreach (string prop in new[] { "Control", "ContainerControl" })
            {
                object e = handler.GetType().GetProperty(prop, fiFlags)?.GetValue(handler);
                // Having an UpdateLayout method is the test for a WPF element; Control is tried
                // before ContainerControl.
                if (e != null && e.GetType().GetMethod("UpdateLayout") != null)
                {
                    return e;
                }
            }
            return null;
        }

        // Width + 1, then back to the original size on the next UI pass.
        private static void NudgeInfoSize(Eto.Forms.Form form)
        {
            Eto.Drawing.Size s = form.ClientSize;
            // Sizes under 2 are left unchanged.
            if (s.Width < 2 || s.Height < 2)
            {
                return;
            }
            // Widening by one pixel makes the form lay out again. The original size is restored on
            // a later UI pass, and only when an Eto application instance exists; without one, the
            // form stays one pixel wider.
            form.ClientSize = new Eto.Drawing.Size(s.Width + 1, s.Height);
            Eto.Forms.Application app = Eto.Forms.Application.Instance;
            if (app != null)
            {
                app.AsyncInvoke(() =>
                {
                    try
                    {
                        if (!form.IsDisposed)
                        {
                            form.ClientSize = s;
                        }
                    }
                    catch
                    {
                    }
                });
            }
        }

        protected override Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("YSPaths");

        /// <summary>
        /// Grasshopper uses this identifier to match saved definitions to this component type, so
        /// changing it stops existing files from loading this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("da614a2b-c0ae-463c-82a0-049eb90906f3");

        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
