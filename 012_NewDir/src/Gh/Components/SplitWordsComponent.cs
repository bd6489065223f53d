/*
 * Splits one text at the given separator characters and outputs the non-empty, trimmed pieces as a
 * list. It adds tab whenever space is a separator, so mixed runs of spaces and tabs act as one
 * break.
 */
#nullable disable
using System.Linq;

namespace RalvoNix.Components
{
    /// <summary>
    /// Split Words: splits text at separators and drops the empty pieces. Empty
    /// separators split on space and tab.
    /// </summary>
    public class SplitWordsComponent : Grasshopper.Kernel.GH_Component
    {
        public override System.Guid ComponentGuid => new System.Guid("76e0b867-4160-4dc8-a58c-a95d2a12c5f5");
        public override Grasshopper.Kernel.GH_Exposure Exposure => Grasshopper.Kernel.GH_Exposure.secondary;

        public SplitWordsComponent()
            : base("Split Words", "Split",
                   "Splits text at separators and drops empty pieces, so repeated spaces or tabs count as one",
                   "RalvoNix", "Admin") { }

        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Text", "T", "Text to split", Grasshopper.Kernel.GH_ParamAccess.item);
            pManager.AddTextParameter("Separators", "C", "Separator characters; space and tab when empty", Grasshopper.Kernel.GH_ParamAccess.item);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Result", "R", "The non-empty pieces, trimmed", Grasshopper.Kernel.GH_ParamAccess.list);
        }

        protected override void SolveInstance(Grasshopper.Kernel.IGH_DataAccess DA)
        {
            string text = null; string separators = null;
            // With text missing or null, the component returns without setting Result.
            if (!DA.GetData(0, ref text) || text == null) return;
            DA.GetData(1, ref separators);

            // Each character of the input is its own separator, so "," splits only at commas, and
            // ", " splits at commas, spaces and the added tab.
            char[] seps = string.IsNullOrEmpty(separators) ? new[] { ' ', '\t' } : separators.ToCharArray();
            // A space separator also splits at tabs.
            if (seps.Contains(' ') && !seps.Contains('\t')) seps = seps.Concat(new[] { '\t' }).ToArray();

            // RemoveEmptyEntries cannot drop pieces made only of whitespace when whitespace is not
            // a separator. For example, "a, ,b" with "," gives a piece of one space, which Trim
            // turns into "" and the Where then removes.
            var pieces = text.Split(seps, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p != "").ToList();
            DA.SetDataList(0, pieces);
        }

        protected override System.Drawing.Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("Split");
    }
}
