namespace RalvoNix.Hydro
{
    /// <summary>
    /// Result of <see cref="HydroStaticsCore.Evaluate"/>: hydrostatics of the
    /// part of the hull below the datum waterplane z = 0. Lengths in metres,
    /// X positions absolute model X (not from the stem).
    /// </summary>
    public struct DatumHydroResult
    {
        // nothing below z = 0 / nothing at or above z = 0 (then no waterline)
        public bool FullyDry, FullySubmerged;

        // waterline: forward end (min X; NaN when there is no waterline),
        // aft end (max X; NaN likewise), length and beam (0 when none)
        public double StemX, WlMaxX, Lwl, Bwl;

        // submerged X range (NaN when dry); draft = depth of the lowest point (m, positive)
        public double SubMinX, SubMaxX, Draft;

        // submerged volume (m³) and centre of buoyancy (m; NaN when Vol = 0)
        public double Vol, CoBx, CoBy, CoBz;

        // waterplane area (m²) and its centroid X (m; NaN when Wpa = 0)
        public double Wpa, LcFx;

        // wetted surface (m²); maximum station section area (m²)
        public double Wsa, Amax;

        // lateral plane area: underwater profile projected on XZ (m²); its centroid X (m; NaN when Lpa = 0)
        public double Lpa, LcLP;

        // volume by Simpson's rule over StationA (m³); ≤ 0 when it failed
        public double VolSections;

        // half-angle of entry (deg): DWL chord over the first 1 m aft of the stem; NaN when undefined
        public double AoEdeg;

        // stations (absolute X, m) and their submerged section areas (m²)
        public double[] StationX, StationA;
    }
}
