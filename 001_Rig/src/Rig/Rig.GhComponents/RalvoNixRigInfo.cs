/*
 * Describes the rig plugin assembly to Grasshopper: its name, icon, description, identifying Guid,
 * author and version.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using RalvoNix.Gh;

namespace RalvoNix.Rig
{
    public class RalvoNixRigInfo : GH_AssemblyInfo
    {
        public override string Name => "RalvoNix.Rig";

        public override Bitmap Icon => RalvoNixGhIcon.For("RigBld");

        public override string Description =>
            "Spars and rigging: rig layout from named points, then spars, spreaders, shrouds, stays and their weights.";

        /// <summary>
        /// Grasshopper tells assemblies apart by this Guid, so it has to stay the same across
        /// builds.
        /// </summary>
        public override Guid Id => new Guid("DFEEC264-E083-4689-A8CA-6730439EA55E");

        public override string AuthorName => "RalvoNix";

        public override string AuthorContact => "";

        public override string Version => "1.0.0";
    }
}
