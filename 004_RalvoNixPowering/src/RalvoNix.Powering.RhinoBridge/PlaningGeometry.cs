using System.Collections.Generic;

namespace RalvoNix.Powering
{
    /// <summary>
    /// Planing-surface quantities measured from the hull by PlaningGeometryBridge, in metres and degrees.
    /// </summary>
    public sealed class PlaningGeometry
    {
        /// <summary>Measurement notes and warnings.</summary>
        public List<string> Notes { get; } = new List<string>();

        /// <summary>Measured sections, transom first.</summary>
        public List<PlaningStation> Stations { get; } = new List<PlaningStation>();

        /// <summary>X of the transom (aftmost point, +X aft), m.</summary>
        public double TransomX { get; set; }

        /// <summary>Length overall, m.</summary>
        public double Loa { get; set; }

        /// <summary>Lowest keel Z, m.</summary>
        public double KeelZMin { get; set; }

        /// <summary>Maximum chine beam, m.</summary>
        public double MaxChineBeam { get; set; }

        /// <summary>Mean chine beam over the stations within 80% of the maximum, m.</summary>
        public double MeanChineBeam { get; set; }

        /// <summary>Mean deadrise over the same stations, degrees.</summary>
        public double DeadriseMeanDeg { get; set; }

        /// <summary>Length of chine over those stations, from the transom, m.</summary>
        public double DevelopedChineLength { get; set; }

        /// <summary>Deadrise at the transom, degrees.</summary>
        public double DeadriseTransomDeg { get; set; }

        /// <summary>Deadrise at a quarter of the length from the transom, degrees.</summary>
        public double DeadriseMidDeg { get; set; }

        /// <summary>Change of deadrise with distance from the transom, degrees per metre.</summary>
        public double WarpDegPerM { get; set; }

        /// <summary>Volume below the waterplane, m³.</summary>
        public double SubmergedVolume { get; set; }

        /// <summary>LCB forward of the transom, m.</summary>
        public double LcbFromTransom { get; set; }

        /// <summary>Waterline length, m.</summary>
        public double Lwl { get; set; }
    }

    /// <summary>One measured hull section.</summary>
    public sealed class PlaningStation
    {
        /// <summary>Distance forward of the transom, m.</summary>
        public double XFromTransom { get; set; }

        /// <summary>Half beam at the chine, m.</summary>
        public double HalfChineBeam { get; set; }

        /// <summary>Deadrise from keel to chine, degrees.</summary>
        public double DeadriseDeg { get; set; }

        /// <summary>Keel height above the lowest keel point, m.</summary>
        public double KeelZ { get; set; }
    }
}
