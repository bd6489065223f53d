using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Structure
{
    public sealed class ShellSurfaces
    {
        public Brep Shell { get; set; }

        /// <summary>
        /// The pieces cut out of the plating.
        /// </summary>
        public List<Brep> Cutouts { get; set; }

        /// <summary>
        /// The loops the openings were cut with.
        /// </summary>
        public List<Curve> Openings { get; set; }

        /// <summary>
        /// The projection axis found for each opening, one per Openings entry.
        /// </summary>
        public List<Vector3d> OpeningVectors { get; set; }

        /// <summary>One flange per opening; empty when no flange was asked for.</summary>
        public List<Brep> Flanges { get; set; }

        public double AreaM2 { get; set; }
        public double ThicknessMm { get; set; }
        public double WeightKg { get; set; }
        public Point3d CoG { get; set; }

        public ShellSurfaces()
        {
            Cutouts = new List<Brep>();
            Openings = new List<Curve>();
            OpeningVectors = new List<Vector3d>();
            Flanges = new List<Brep>();
            CoG = Point3d.Origin;
        }
    }
}
