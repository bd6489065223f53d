using System;
using System.Drawing;
using Grasshopper.Kernel;
using RalvoNix.Gh;

namespace RalvoNix.Components
{
    public class AssemblyInfo : GH_AssemblyInfo
    {
        public override string Name => "RalvoNix";
        public override Bitmap Icon => RalvoNixGhIcon.Bitmap24;
        public override Guid Id => new Guid("d5e6f7a8-b9c0-4d1e-a2b3-c4d5e6f7a8b9");
        public override string Description => "RalvoNix Grasshopper components for hull fairing and project management";
        public override string Version => "1.0.0";
        public override string AuthorName => "RalvoNix";
        public override string AuthorContact => "";
    }
}
