using System;
using System.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Rhino.UI;

namespace RalvoNix.Presets
{
    //Folder picker that keeps the chosen folder on the component, so no text
    //panel is needed to hold it.
    //
    //   Open  - rising edge opens the dialog. Wire a button.
    //   Clear - rising edge forgets the folder.
    //Clear wins over Open when both rise together.
    public class YsPickDirComponent : GH_Component
    {
        public YsPickDirComponent() : base(
            "Browse For Folder",
            "PickDir",
            "Open the folder dialog and keep the chosen folder. The folder is stored on " +
            "this component, so no panel is needed to hold it.",
            "RalvoNix", "Admin") { }

        public override Guid ComponentGuid =>
            new Guid("3D6B1F42-8C05-4A77-9E21-7B4F0A9C5D18");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("PickDir");

        private bool _prevOpen;
        private bool _prevClear;
        private bool _primed;
        private bool _browseQueued;
        private readonly FolderBrowseState _state = new FolderBrowseState();

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBooleanParameter("Open", "Open",
                "Rising edge opens the folder dialog. Wire a button.", GH_ParamAccess.item, false);
            p.AddTextParameter("Title", "Title",
                "Dialog title. Empty gives \"Open Local Folder\".", GH_ParamAccess.item, "");
            p.AddBooleanParameter("Clear", "Clear",
                "Rising edge forgets the stored folder.", GH_ParamAccess.item, false);
            p[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Path", "Path",
                "The stored folder. Empty string when no folder is stored.", GH_ParamAccess.item);
            p.AddTextParameter("Msg", "Msg",
                "What the component did, and what it holds.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            bool open = false;
            string title = "";
            bool clear = false;
            da.GetData(0, ref open);
            da.GetData(1, ref title);
            da.GetData(2, ref clear);

            //Rising edge only, so holding a toggle high opens one dialog rather than
            //one per solution. The first solution after adding records the values
            //without acting, so a file saved with Open still true does not open a
            //dialog the moment it loads.
            bool openEdge = _primed && open && !_prevOpen;
            bool clearEdge = _primed && clear && !_prevClear;
            _prevOpen = open;
            _prevClear = clear;
            _primed = true;

            if (clearEdge)
                _state.Clear();
            else if (openEdge)
                QueueBrowse(title);

            string msg = _browseQueued ? "Browsing in the folder dialog..." : _state.Status;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, msg);
            da.SetData(0, _state.Path);
            da.SetData(1, msg);
        }

        //The dialog is deferred until after the running solution, so it never
        //opens while Grasshopper is solving.
        private void QueueBrowse(string title)
        {
            if (_browseQueued) return;
            var doc = OnPingDocument();
            if (doc == null) return;
            _browseQueued = true;

            PresetCapture.Defer(() =>
            {
                try
                {
                    _state.ApplyPick(ShowDialog(
                        _state.StartDirectory(SettingsRoot(), Desktop()),
                        FolderBrowseState.ResolveTitle(title)));
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Folder dialog failed: " + ex.Message);
                }
                finally
                {
                    _browseQueued = false;
                    //The deferred work runs after the solve, so the click cannot
                    //request another one. Expire, or the output keeps the value
                    //the last solution produced whatever was picked.
                    if (OnPingDocument() != null)
                    {
                        ExpireSolution(false);
                        PresetCapture.MarkNeedSolution();
                    }
                }
            }, doc);
        }

        private static string ShowDialog(string startDirectory, string title)
        {
            var dialog = new SelectFolderDialog { Title = title };
            if (startDirectory.Length > 0) dialog.Directory = startDirectory;

            var owner = RhinoEtoApp.MainWindow;
            var result = owner == null ? dialog.ShowDialog(null) : dialog.ShowDialog(owner);
            if (result != DialogResult.Ok) return "";
            return dialog.Directory ?? "";
        }

        private static string SettingsRoot()
        {
            try { return PresetProjectPaths.ProjectBaseDir(); }
            catch { return ""; }
        }

        private static string Desktop()
        {
            try
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
            catch { return ""; }
        }
    }
}
