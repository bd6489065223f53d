/*
 * String constants shared by the rig code: member group names, member type names, and the document
 * layer names that rig geometry goes on. Callers use only these values, so editing one changes
 * every name built from it.
 */
namespace RalvoNix.Rig
{
    /// <summary>
    /// Member group names.
    /// </summary>
    public static class MemberGroup
    {
        public const string Mast = "mast";
        public const string Boom = "boom";
        public const string Headstay = "headstay";
        public const string Spreaders = "spreaders";
        public const string Verticals = "verticals";
        public const string Diagonals = "diagonals";
        public const string Lowers = "lowers";
        public const string Stays = "stays";
    }

    public static class MemberType
    {
        public const string Spar = "spar";
        public const string Strut = "strut";
        public const string Wire = "wire";
    }

    /// <summary>
    /// Rig layer names.
    /// </summary>
    public static class RigLayers
    {
        /// <summary>
        /// Despite its name, this constant holds the spar layer name.
        /// </summary>
        public const string Curves = "R-spar";
        public const string Mast = "R-mast";
        public const string Boom = "R-boom";
        public const string Stays = "R-stay";
        public const string Shrouds = "R-shrd";
        public const string Spreaders = "R-sprd";
        public const string Anno = "G-rig-anno";
    }
}
