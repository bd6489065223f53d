namespace RalvoNix.Powering
{
    /// <summary>
    /// Hull and condition data for one Savitsky run, in SI units.
    /// </summary>
    public sealed class SavitskyInputs
    {
        /// <summary>Max beam at the chine, m.</summary>
        public double Beam { get; set; }

        /// <summary>Average deadrise angle, degrees.</summary>
        public double DeadriseDeg { get; set; }

        /// <summary>Craft weight, N.</summary>
        public double WeightN { get; set; }

        /// <summary>Distance from the transom to the LCG, m.</summary>
        public double LcgFromTransom { get; set; }

        /// <summary>Vertical distance of the CG above the keel, m.</summary>
        public double VcgAboveKeel { get; set; }

        /// <summary>Vertical distance from the CG to propeller thrust, m.</summary>
        public double ThrustLeverBelowCg { get; set; }

        /// <summary>Thrust line angle, degrees.</summary>
        public double ThrustAngleDeg { get; set; }

        /// <summary>Appendage drag area, m².</summary>
        public double AppendageCdA { get; set; }

        /// <summary>Frontal area for air resistance, m².</summary>
        public double AirFrontalArea { get; set; }

        /// <summary>Air drag coefficient.</summary>
        public double AirCd { get; set; } = 0.7;

        /// <summary>Air density, kg/m³.</summary>
        public double RhoAir { get; set; } = 1.225;

        /// <summary>Sea margin.</summary>
        public double SeaMargin { get; set; }

        /// <summary>Propulsive efficiency.</summary>
        public double EtaD { get; set; } = 0.6;

        /// <summary>Roughness allowance added to the frictional coefficient.</summary>
        public double RoughnessAllowance { get; set; } = 0.0004;

        /// <summary>Frictional line used for Cf.</summary>
        public PlaningFrictionLine FrictionLine { get; set; }

        /// <summary>Add the whisker spray drag to the hull drag.</summary>
        public bool IncludeWhiskerSpray { get; set; }
    }
}
