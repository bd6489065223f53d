using System.Collections.Generic;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Everything the generator needs, already resolved from the configuration JSON.
    /// </summary>
    public sealed class TransverseConfig
    {
        // ---- hull settings ----
        public double SoleHeightMm { get; set; }
        public double DeckOffsetMm { get; set; }
        public double CornerRadiusMm { get; set; }
        public double HullOffsetMm { get; set; }

        // ---- flange section (Metal Builder row) ----
        public double FlangeWidthMm { get; set; }             // bf
        public double FlangeThicknessMm { get; set; }         // tf

        // ---- Metal Builder row ----
        /// <summary>
        /// Which flange the transverse plates carry: <see cref="FlangeConfig.Flatbar"/> (0 / F),
        /// <see cref="FlangeConfig.T"/> (1 / T) or <see cref="FlangeConfig.L"/> (2 / L).
        /// </summary>
        public FlangeConfig Flange { get; set; }
        public double RatholeRadiusMm { get; set; }
        public double FrameThicknessMm { get; set; }          // frame_thickness_mm
        public double FloorThicknessMm { get; set; }          // floor_thickness_mm
        public double BulkheadThicknessMm { get; set; }       // bulkhead_thickness_mm
        public double BulkheadSpacingMm { get; set; }         // default_spacing_mm
        public string BulkheadOrientation { get; set; }       // "vertical"/"horizontal"

        /// <summary>
        /// The bulkhead stiffener section. Null when none was supplied.
        /// </summary>
        public StringerSpec BulkheadStiffener { get; set; }

        // ---- laminate path ----
        /// <summary>
        /// Thickness in mm per member type, from the laminate rows. Empty for a metal hull.
        /// </summary>
        public Dictionary<TransverseType, double> LaminateThicknessMm { get; private set; }
        public Dictionary<TransverseType, double> LaminateDaKgM2 { get; private set; }
        public double DensityKgM3 { get; set; }
        public bool IsLaminate { get; set; }

        // ---- FRP flange and bond laminate ----
        /// <summary>
        /// Material per unit area (kg/m2) of the FRP edge laminate on each member's
        /// inner profile; weight = inner edge length x member thickness x this. Zero
        /// when not supplied.
        /// </summary>
        public double FlangeDaKgM2 { get; set; }

        /// <summary>
        /// Material per unit area (kg/m2) of the FRP double strip
        /// bonding each member to the shell; weight = outer edge length x width x 2 x
        /// this. Zero when not supplied.
        /// </summary>
        public double BondDaKgM2 { get; set; }

        /// <summary>
        /// Width of that bond strip (mm).
        /// </summary>
        public double BondWidthMm { get; set; }

        // ---- metal stiffener material ----
        public double StiffenerDensityKgM3 { get; set; }
        public double StiffenerCsaMm2 { get; set; }

        /// <summary>
        /// Cross-sectional area of the free edge flange, mm2 (bf x tf); 0 without a flange width.
        /// </summary>
        public double FlangeCsaMm2
        {
            get { return FlangeWidthMm > 0.0 ? FlangeWidthMm * FlangeThicknessMm : 0.0; }
        }

        public TransverseConfig()
        {
            BulkheadOrientation = "vertical";
            BondWidthMm = 200.0;
            LaminateThicknessMm = new Dictionary<TransverseType, double>();
            LaminateDaKgM2 = new Dictionary<TransverseType, double>();
            Flange = FlangeConfig.T;
        }

        /// <summary>Thickness to use for a member, regardless of path.</summary>
        public double ThicknessFor(TransverseType type)
        {
            double t;
            if (IsLaminate && LaminateThicknessMm.TryGetValue(type, out t))
            {
                return t;
            }
            switch (type)
            {
                case TransverseType.FR: return FrameThicknessMm;
                case TransverseType.FL: return FloorThicknessMm;
                default: return BulkheadThicknessMm;
            }
        }

        /// <summary>
        /// Whether a member of this type gets a free-edge flange - frames and floors on
        /// the metal path with a flange width, never on the laminate path.
        /// </summary>
        public bool HasFlanges(TransverseType type)
        {
            return !IsLaminate && (type == TransverseType.FR || type == TransverseType.FL) && FlangeWidthMm > 0.0;
        }

        /// <summary>Whether this config cuts ratholes at all. Metal path only.</summary>
        public bool HasRatholes()
        {
            return !IsLaminate && RatholeRadiusMm > 0.0;
        }
    }
}
