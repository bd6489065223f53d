/*
 * Carries one tank's outputs as public fields: Rhino Brep lists grouped by face, edge curves,
 * single Breps, numbers, points and two text rows; nothing here computes or checks them.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Engineering
{
    public sealed class TankResult
    {
        public string Name;
        /// <summary>
        /// Each list starts empty, so code can loop over it without a null check unless a caller
        /// assigns null.
        /// </summary>
        public List<Brep> Solids = new List<Brep>();
        public List<Brep> Top = new List<Brep>();
        public List<Brep> Sides = new List<Brep>();
        public List<Brep> Ends = new List<Brep>();
        public List<Brep> Base = new List<Brep>();
        public List<Curve> Edges = new List<Curve>();
        public Brep SolidJoined;
        public Brep Plating;
        public TankSettings Settings;            // what this tank was created with
        public double KgFull;
        public double TopZ;
        public Brep PlateTop;
        public Curve TopOutline;
        public double VolumeLitres;
        public Point3d CgFull, CgHalf, CgUpper;

        public List<Brep> PlateSides = new List<Brep>();

        public string RowHalfLoad;
        public string RowFullLoad;
    }
}
