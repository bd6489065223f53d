/*
 * Describes the component library to Grasshopper through fixed property overrides: its name, icon,
 * description, identifier, author fields and version.
 */
using System.Drawing;
using Grasshopper.Kernel;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Grasshopper component library (.gha) metadata for RalvoNix.Structure.
    /// </summary>
    public class RalvoNixStructureInfo : GH_AssemblyInfo
    {
        public override string Name
        {
            get { return "RalvoNix.Structure"; }
        }

        public override Bitmap Icon
        {
            // The icon is looked up by a short key in a shared icon helper, not embedded in this
            // class.
            get { return Gh.RalvoNixGhIcon.For("TrvStr"); }
        }

        public override string Description
        {
            get { return "Structural panelling tools: divide surfaces into plating panels for ISO 12215 scantling work."; }
        }

        public override System.Guid Id
        {
            // A new Guid is built from the same literal on each call, so the identifier stays
            // fixed across sessions and builds.
            get { return new System.Guid("6C9A21F4-58D3-4B0E-9F72-3E1A4D8B7C60"); }
        }

        public override string AuthorName
        {
            get { return "RalvoNix"; }
        }

        public override string AuthorContact
        {
            get { return ""; }
        }

        public override string Version
        {
            get { return "1.0.0"; }
        }
    }
}
