/*
 * Holds the data of one transverse member: type, name, station, plate geometry, boundary,
 * openings, flange and stiffeners, plus scalar results such as weight and edge lengths. The
 * constructor creates both lists, and they cannot be replaced from outside, so callers add to
 * them. Numeric fields start at zero.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Structure
{
    public sealed class TransverseMember
    {
        public TransverseType Type { get; set; }
        public string Name { get; set; }
        public double StationMm { get; set; }
        public double MidshipsMm { get; set; }
        public Brep Plate { get; set; }
        public Plane Plane { get; set; }
        public Curve Boundary { get; set; }
        public Curve Opening { get; set; }
        public List<Curve> Openings { get; private set; }
        public Brep Flange { get; set; }
        public List<Brep> Stiffeners { get; private set; }
        public long MsSurface { get; set; }
        public long MsNotch { get; set; }
        public double WeightKg { get; set; }
        public double OuterEdgeLengthMm { get; set; }
        public double InnerEdgeLengthMm { get; set; }

        public TransverseMember()
        {
            Stiffeners = new List<Brep>();
            Openings = new List<Curve>();
        }
    }
}
