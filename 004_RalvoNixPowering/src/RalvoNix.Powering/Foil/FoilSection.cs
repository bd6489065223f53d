namespace RalvoNix.Powering.Foil
{
    /// <summary>
    /// Foil section settings. Thickness tapers linearly from root to tip;
    /// the other settings hold along the whole span.
    /// </summary>
    public sealed class FoilConfig
    {
        /// <summary>
        /// Settings ending in Pct are percentages; SectionAt divides them by 100.
        /// </summary>
        public double RootThicknessPct = 12.0;
        public double TipThicknessPct = 9.0;
        public double CamberPct;
        public double CamberPosPct = 40.0;
        public double TeWidth = 1.0;
        public double MirrorDeg;
        public NacaFamily Family;
        public StationSpacing Spacing = StationSpacing.Curvature;
        public double SpacingStrength = 3.0;
        public int LeRadiusIndex = 6;
        public int MaxThickTenths = 3;

        /// <summary>Thickness as a fraction of chord at span parameter 0..1
        /// (clamped), root to tip.</summary>
        public double ThicknessFractionAt(double spanT)
        {
            // Clamping keeps the thickness between the root and tip values.
            if (spanT < 0) spanT = 0;
            if (spanT > 1) spanT = 1;
            // With the defaults, 12 and 9 at spanT 0.5 give 10.5%, returned as 0.105.
            return (RootThicknessPct + (TipThicknessPct - RootThicknessPct) * spanT) / 100.0;
        }

        public SectionSpec SectionAt(double spanT)
        {
            // CamberPct and CamberPosPct become fractions here, while TeWidth and the indices pass
            // through unchanged.
            return new SectionSpec
            {
                Family = Family,
                Thickness = ThicknessFractionAt(spanT),
                Camber = CamberPct / 100.0,
                CamberPos = CamberPosPct / 100.0,
                TeWidth = TeWidth,
                LeRadiusIndex = LeRadiusIndex,
                MaxThickTenths = MaxThickTenths
            };
        }
    }
}
