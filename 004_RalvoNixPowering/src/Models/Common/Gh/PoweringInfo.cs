/*
 * Describes the plugin assembly to Grasshopper by overriding GH_AssemblyInfo properties: its name,
 * icon, description, identifying Guid, author and version string.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace RalvoNix.Powering
{
    /// <summary>Grasshopper assembly registration.</summary>
    public class PoweringInfo : GH_AssemblyInfo
    {
        public override string Name => "RalvoNix.Powering";
        public override Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("Powering");
        public override string Description =>
            "Speed/power prediction for RalvoNix: slender catamarans and slim " +
            "monohulls (Godo, Steen & Faltinsen 2023) and planing hulls (Savitsky 1964).";
        /// <summary>
        /// The Guid is a hard-coded literal, so every load reports the same Id, which Grasshopper
        /// uses to identify this assembly.
        /// </summary>
        public override Guid Id => new Guid("8E4D9C2A-1B3F-4A65-9D0E-7F6A5B4C3D2E");
        public override string AuthorName => "RalvoNix";
        public override string AuthorContact => "";
        public override string Version => "1.1.0";
    }
}
