using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Powering.Rails
{
    /// <summary>Datums the rail stage reads before locating the rails.</summary>
    public sealed class RailDatums
    {
        public Brep Vessel;
        public int HullType;
        public Brep BottomPanel;

        public Brep TransomPanel;
        public Curve ChineEdge;
        public Curve KeelEdge;
        public double TransomX;

        /// <summary>All step cutters.</summary>
        public List<Brep> Cutters = new List<Brep>();

        /// <summary>The bay surfaces.</summary>
        public List<Surface> Bays = new List<Surface>();
    }
}
