using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Rig
{
    /// <summary>One built sail: surface, area, centre of effort and named corners.</summary>
    public sealed class SailResult
    {
        public string Name { get; set; }
        public string Layer { get; set; }

        public Brep Surface { get; set; }
        public double AreaMm2 { get; set; }
        public Point3d CoE { get; set; }

        public Point3d Tack { get; set; }
        public Point3d Head { get; set; }
        public Point3d Clew { get; set; }
        public Point3d LuffHead { get; set; }

        /// <summary>The headsail's luff curve, or null.</summary>
        public Curve Luff { get; set; }

        // The chord curves the surface was lofted through, in loft order.
        public List<Curve> Chords { get; } = new List<Curve>();
    }
}
