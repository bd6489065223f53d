/*
 * Lets Grasshopper go on loading this assembly, with no setup first.
 */
using Grasshopper.Kernel;

namespace RalvoNix.Floatation
{
    public class AssemblyPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad() => GH_LoadingInstruction.Proceed;
    }
}
