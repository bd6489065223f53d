/*
 * Tells Grasshopper to continue loading this plugin assembly without extra priority work.
 */
using Grasshopper.Kernel;

namespace RalvoNix.Hydrostatics
{
    public class AssemblyPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            return GH_LoadingInstruction.Proceed;
        }
    }
}
