/*
 * Reports whether Rhino is in dark mode as one Boolean, reading HostUtils.RunningInDarkMode on
 * every solve. The optional Trigger input is never read; it exists only so that upstream changes
 * cause a new solve and therefore a fresh read. If reading the flag throws, the output falls back
 * to false and a warning is added.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Runtime;
using RalvoNix.Gh;

namespace RalvoNix.Presets
{
    public class YsUiModeComponent : GH_Component
    {
        public override Guid ComponentGuid => new("b8e3f2a6-4c71-4d95-a0e8-2f6b9c3d7e14");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => RalvoNixGhIcon.For("UIMode");

        public YsUiModeComponent()
            : base(
                "UI Mode",
                "UIMode",
                "True when Rhino runs in dark mode. Use it to match the RalvoNix UI theme to Rhino.",
                "RalvoNix", "Admin")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Optional and carries nothing: any data on it reads the Rhino
            // theme again.
            pManager.AddGenericParameter(
                "Trigger", "Trig",
                "Optional. Any change reads the Rhino theme again.",
                GH_ParamAccess.item);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter(
                "Dark", "Dark",
                "True if Rhino runs in dark mode, false if light",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Starts as false so that the catch path below reports light mode.
            var dark = false;
            try
            {
                dark = HostUtils.RunningInDarkMode;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Cannot read the Rhino theme, using light: {ex.Message}");
            }

            // The output is set on every path, including after a caught exception.
            DA.SetData(0, dark);
        }
    }
}
