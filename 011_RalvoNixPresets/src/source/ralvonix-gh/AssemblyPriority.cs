using Grasshopper.Kernel;
using RalvoNix.Common.Layers;

namespace RalvoNix.Presets
{
    /// <summary>
    /// Grasshopper assembly priority hook. Installs the layer-bind hooks on load.
    /// </summary>
    public class AssemblyPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            YsLayerBind.EnsureHooks();
            return GH_LoadingInstruction.Proceed;
        }
    }
}
