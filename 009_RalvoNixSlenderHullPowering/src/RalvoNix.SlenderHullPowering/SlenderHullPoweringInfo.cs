/*
 * Registers the assembly with Grasshopper, supplying the plug-in name, the shared 24-pixel icon
 * from RalvoNixGhIcon, a description of the resistance and power-curve tools, a fixed identifier
 * and a version string.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using RalvoNix.Gh;

namespace RalvoNix.SlenderHullPowering
{
    public class SlenderHullPoweringInfo : GH_AssemblyInfo
    {
        public override string Name => "RalvoNix.SlenderHullPowering";
        public override Bitmap Icon => RalvoNixGhIcon.Bitmap24;
        public override string Description =>
            "Resistance and power-vs-speed for slender catamarans and slim monohulls " +
            "(Godø et al. 2023).";
        public override Guid Id => new Guid("8E4D9C2A-1B3F-4A65-9D0E-7F6A5B4C3D2E");
        public override string AuthorName => "RalvoNix";
        public override string AuthorContact => "";
        public override string Version => "1.0.0";
    }

}
