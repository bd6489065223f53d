namespace RalvoNix.Powering.Rails
{
    /// <summary>Fixed numbers of the RalleTia_Rails stage.</summary>
    public static class RailConstants
    {
        public const string StageName = "RalleTia_Rails";

        /// <summary>Fraction of the rail length over which the height tapers.</summary>
        public const double TaperFraction = 0.3;

        /// <summary>Stations over the taper.</summary>
        public const int TaperStations = 30;

        /// <summary>Station bunching toward the rail start: x = x0 + (x1-x0)*t^2.</summary>
        public const double TaperStationBias = 2.0;

        public const double MinVisibleHeightMm = 2.0;
        public const double OverlapIntoHullMm = 25.0;
        public const double StepOverrunMm = 100.0;
        public const double StepReachMm = 600.0;
        public const double EndGapMm = 2.0;
        public const double StationStepMm = 100.0;
        public const double MaxFaceWidthFactor = 20.0;

        public const double SliverRatio = 2.4;
        public const double MinRailLengthMm = 200.0;

        /// <summary>Tabulated taper graph.</summary>
        public static readonly double[] TaperGraph = { 1.0000, 0.6877, 0.5740, 0.4931, 0.4293, 0.3764, 0.3313, 0.2922, 0.2578, 0.2273,
            0.2001, 0.1756, 0.1537, 0.1339, 0.1160, 0.0999, 0.0854, 0.0723, 0.0606, 0.0501,
            0.0408, 0.0326, 0.0254, 0.0192, 0.0140, 0.0096, 0.0061, 0.0034, 0.0015, 0.0004 };
    }
}
