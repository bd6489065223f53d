/*
 * Registers the Presets plugin assembly with Grasshopper, supplying its display name, icon,
 * description, identity and author details.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using RalvoNix.Gh;

namespace RalvoNix.Presets
{
    /// <summary>Grasshopper assembly registration for the Presets plugin.</summary>
    public class RalvoNixPresetsInfo : GH_AssemblyInfo
    {
        public override string Name => "RalvoNix.Presets";

        public override Bitmap Icon => RalvoNixGhIcon.For("Presets");

        public override string Description =>
            "Save and restore Grasshopper canvas parameter presets bound to the Rhino .3dm.";

        /// <summary>
        /// A fixed GUID identifies this assembly to Grasshopper, so it has to stay constant and
        /// unique across builds.
        /// </summary>
        public override Guid Id => new Guid("B4E8C1D2-3F7A-4E91-9C6B-2A5D8E7F1C03");

        public override string AuthorName => "RalvoNix";

        public override string AuthorContact => "";

        public override string Version => "2.4.0";
    }
}
