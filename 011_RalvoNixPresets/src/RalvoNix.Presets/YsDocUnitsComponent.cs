/*
 * Grasshopper component that applies one Rhino unit system to both the model and page units of the
 * active document, and can also set the absolute and angle tolerances. SolveInstance reads the
 * inputs and rejects unit codes outside the accepted set. It then compares each setting with the
 * document and writes only the ones that differ. Each change is named in a list that becomes the
 * single Messages output, while a failure emits an error instead and stops.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using RalvoNix.Gh;

namespace RalvoNix.Presets
{
    public class YsDocUnitsComponent : GH_Component
    {

        public override Guid ComponentGuid => new Guid("4f1d7c93-8a2e-4b60-9e5c-1d3a7b6f0c28");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => RalvoNixGhIcon.For("DocUnits");

        public YsDocUnitsComponent()
            : base("Document Units", "DocUnits",
                "Sets the Rhino model and page units, and the tolerances when given. Changes only what differs from the document.",
                "RalvoNix", "Admin")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Units", "Units",
                "Rhino unit system code: 2 = millimetres, 3 = centimetres, 4 = metres, 8 = inches, 9 = feet",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "Tol",
                "Optional. Absolute tolerance, in the new units",
                GH_ParamAccess.item);
            // Because tolerance and angle tolerance are optional, an unconnected input leaves the
            // NaN defaults in SolveInstance untouched.
            pManager[1].Optional = true;
            pManager.AddNumberParameter("Angle Tolerance", "AngTol",
                "Optional. Angle tolerance in degrees",
                GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddBooleanParameter("Scale", "Scale",
                "True: scale existing objects so they keep their real size when the units change (Rhino's own \"scale objects?\" Yes)",
                GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Messages", "Msg",
                "What changed, or why nothing did",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int unitsCode = 0;
            if (!DA.GetData(0, ref unitsCode))
            {
                DA.SetData(0, "No Units input.");
                return;
            }
            // NaN marks an absent optional input: GetData returns false without writing, and the
            // NaN later causes that tolerance step to be skipped.
            double tolerance = double.NaN;
            double angleTolerance = double.NaN;
            DA.GetData(1, ref tolerance);
            DA.GetData(2, ref angleTolerance);
            bool scale = true;
            DA.GetData(3, ref scale);

            // The range test runs before the byte cast, so 300 is rejected instead of wrapping to
            // 44. Codes 0, 11 and 255 are refused even where the enum defines them.
            if (unitsCode < 0 || unitsCode > 255
                || !Enum.IsDefined(typeof(UnitSystem), (byte)unitsCode)
                || unitsCode == 0 || unitsCode == 11 || unitsCode == 255)
            {
                string err = "Units " + unitsCode + " is not a Rhino unit system.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                DA.SetData(0, err);
                return;
            }
            UnitSystem units = (UnitSystem)(byte)unitsCode;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No active Rhino document.");
                DA.SetData(0, "No active Rhino document.");
                return;
            }

            var changed = new List<string>();
            try
            {
                // Each setting is compared first, so re-running the component with the same inputs
                // changes nothing and objects are not scaled a second time.
                if (doc.ModelUnitSystem != units)
                {
                    doc.AdjustModelUnitSystem(units, scale);
                    changed.Add("model units " + units);
                }
                if (doc.PageUnitSystem != units)
                {
                    doc.AdjustPageUnitSystem(units, scale);
                    changed.Add("page units " + units);
                }
                // Tolerances are applied after the units, so the value given is set on the
                // document in its new units. Zero or negative values are ignored. If the current
                // tolerance is 0.01 and the input is 0.01, the difference is 0, which is below
                // 1e-12, so no change is recorded.
                if (!double.IsNaN(tolerance) && tolerance > 0
                    && Math.Abs(doc.ModelAbsoluteTolerance - tolerance) > 1e-12)
                {
                    doc.ModelAbsoluteTolerance = tolerance;
                    changed.Add("tolerance " + tolerance);
                }
                if (!double.IsNaN(angleTolerance) && angleTolerance > 0
                    && Math.Abs(doc.ModelAngleToleranceDegrees - angleTolerance) > 1e-9)
                {
                    doc.ModelAngleToleranceDegrees = angleTolerance;
                    changed.Add("angle tolerance " + angleTolerance);
                }
            }
            catch (Exception ex)
            {
                // Changes already made earlier in the try block are not undone when a later step
                // throws.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cannot set units: " + ex.Message);
                DA.SetData(0, "Cannot set units: " + ex.Message);
                return;
            }

            // An empty list means every setting already matched. Otherwise the entries are joined,
            // so changing the units and setting a 0.01 tolerance yields "Set model units U, page
            // units U, tolerance 0.01.", where U is the enum name.
            DA.SetData(0, changed.Count == 0
                ? "Document already in " + units + "."
                : "Set " + string.Join(", ", changed) + ".");
        }
    }
}
