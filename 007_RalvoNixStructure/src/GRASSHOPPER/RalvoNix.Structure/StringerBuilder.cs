using Rhino;
using Rhino.Geometry;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Stringer surfaces and mass properties.
    /// </summary>
    public sealed class StringerSurfaces
    {
        /// <summary>Web face.</summary>
        public Brep Hs { get; set; }

        /// <summary>Flange plate.</summary>
        public Brep Hf { get; set; }

        /// <summary>Free-edge curve of the flange.</summary>
        public Curve He { get; set; }

        public double CsaMm2 { get; set; }
        public double LengthMm { get; set; }
        public double WeightKg { get; set; }
        public Point3d CoG { get; set; }

        /// <summary>Envelope box along spine.</summary>
        public Brep Env { get; set; }
    }
}
