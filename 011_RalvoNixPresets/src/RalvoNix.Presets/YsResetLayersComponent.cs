/*
 * Grasshopper component that, only when Run is true and a Rhino document is active, passes that
 * document to YsLayerService.EnsureAll and turns the returned YsLayerSyncResult into a Success
 * flag and a Summary text. Every exit path sets both outputs, so downstream components always
 * receive a value. When idle, the outputs are false and empty text. When there is no document or
 * the call throws, they are false and a short reason.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using RalvoNix.Common.Layers;
using RalvoNix.Gh;

namespace RalvoNix.Presets
{
    /// <summary>
    /// Ensures the RalvoNix standard layer set exists in the active document.
    /// Creates whatever is missing, adopts whatever already carries a
    /// standard name, and reports the counts.
    /// </summary>
    public class YsResetLayersComponent : GH_Component
    {
        /// <summary>
        /// Grasshopper identifies this component by this GUID in saved definitions, so it must stay
        /// fixed once files use it.
        /// </summary>
        public override Guid ComponentGuid => new("7c2d9e41-3f8a-4b56-9d1e-6a0c5f8b2d47");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => RalvoNixGhIcon.For("ResetLyr");

        public YsResetLayersComponent()
            : base(
                "Reset RalvoNix Layers",
                "ResetLyr",
                "Ensures the RalvoNix standard layer set exists in the active document. " +
                "Creates missing layers or adopts pre-existing ones by name; never modifies a layer that is already present.",
                "RalvoNix", "Admin")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // It defaults to false, so a freshly placed component does nothing to the document
            // until Run is set true.
            pManager.AddBooleanParameter(
                "Run", "R",
                "True to (re)apply the layer set to the active document",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter(
                "Success", "S",
                "True if the sync completed without failures",
                GH_ParamAccess.item);
            pManager.AddTextParameter(
                "Summary", "Sum",
                "Created / adopted / already-present counts",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var run = false;
            DA.GetData(0, ref run);

            // In the idle case Success is false, just as on failure, and only the empty Summary
            // tells the two apart.
            if (!run)
            {
                DA.SetData(0, false);
                DA.SetData(1, string.Empty);
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No active Rhino document.");
                DA.SetData(0, false);
                DA.SetData(1, "No active document.");
                return;
            }

            YsLayerSyncResult result;
            // Any exception from the sync is turned into an error on the component and a FAILED
            // summary, instead of escaping the solve.
            try
            {
                result = YsLayerService.EnsureAll(doc);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Layer sync failed: {ex.Message}");
                DA.SetData(0, false);
                DA.SetData(1, $"FAILED: {ex.Message}");
                return;
            }

            // Success needs an empty Failures collection. With two failures, for example, Success
            // is false, yet the summary is still published.
            DA.SetData(0, result.Failures.Count == 0);
            DA.SetData(1, result.Summary());

            // Repeats the summary as a warning so that partial failures show on the canvas, not
            // only on the Summary output.
            if (result.Failures.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, result.Summary());
        }
    }
}
