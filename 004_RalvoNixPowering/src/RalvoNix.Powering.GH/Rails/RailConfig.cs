/*
 * Holds the resolved rail plan as plain data: RailGroupSpec describes one group, RailSpec one
 * resolved rail, and RailConfig the whole plan with its rails and counts.
 */
using System.Collections.Generic;

namespace RalvoNix.Powering.Rails
{
    /// <summary>One rail group.</summary>
    public sealed class RailGroupSpec
    {
        public double SpacingMm;
        /// <summary>
        /// Fraction of the rail length by which the start is set back; the builder treats negatives
        /// as zero.
        /// </summary>
        public double StartF;
        public double HeightMm;
        public double FaceAngleDeg;
        public List<string> Keys = new List<string>();
    }

    /// <summary>A fully resolved rail.</summary>
    public sealed class RailSpec
    {
        /// <summary>
        /// The builder labels rails by this value in warnings and curve items, not by list
        /// position.
        /// </summary>
        public int Index;
        public int GroupIndex;
        public double OffsetMm;
        public double StartF;
        public double HeightMm;
        public double FaceAngleDeg;
    }

    /// <summary>The resolved rail plan.</summary>
    public sealed class RailConfig
    {
        public int DivisionType;
        public int PanelCount;
        public int RailCount;
        public double AngleFromClDeg;
        public List<RailSpec> Rails = new List<RailSpec>();
        public List<string> GenKeys = new List<string>();
    }
}
