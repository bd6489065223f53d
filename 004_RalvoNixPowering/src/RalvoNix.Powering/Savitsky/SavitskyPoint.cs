using System.Collections.Generic;

namespace RalvoNix.Powering
{
    /// <summary>
    /// One solved point of the Savitsky 1964 resistance method.
    /// </summary>
    public sealed class SavitskyPoint
    {
        /// <summary>Speed, m/s.</summary>
        public double SpeedMs { get; set; }

        /// <summary>Speed, knots.</summary>
        public double SpeedKnots { get; set; }

        /// <summary>Trim angle, degrees.</summary>
        public double TrimDeg { get; set; }

        /// <summary>Mean wetted length / beam.</summary>
        public double Lambda { get; set; }

        /// <summary>Speed coefficient, v / sqrt(g b).</summary>
        public double Cv { get; set; }

        /// <summary>Lift coefficient with deadrise.</summary>
        public double CLbeta { get; set; }

        /// <summary>Lift coefficient of a zero-deadrise surface.</summary>
        public double CL0 { get; set; }

        /// <summary>Wetted keel length, m.</summary>
        public double Lk { get; set; }

        /// <summary>Wetted chine length, m.</summary>
        public double Lc { get; set; }

        /// <summary>Mean wetted length, m.</summary>
        public double Lm { get; set; }

        /// <summary>Mean wetted area, m².</summary>
        public double WettedArea { get; set; }

        /// <summary>Mean bottom velocity, m/s.</summary>
        public double MeanBottomVelocity { get; set; }

        /// <summary>Reynolds number based on the mean wetted length.</summary>
        public double Reynolds { get; set; }

        /// <summary>Frictional coefficient.</summary>
        public double Cf { get; set; }

        /// <summary>Centre of pressure position, m.</summary>
        public double CentreOfPressure { get; set; }

        /// <summary>Hull frictional resistance, N.</summary>
        public double FrictionDrag { get; set; }

        /// <summary>Induced resistance, N.</summary>
        public double InducedDrag { get; set; }

        /// <summary>Whisker spray resistance, N.</summary>
        public double WhiskerSprayDrag { get; set; }

        /// <summary>Appendage resistance, N.</summary>
        public double AppendageDrag { get; set; }

        /// <summary>Air resistance, N.</summary>
        public double AirDrag { get; set; }

        /// <summary>Bare hull resistance at the solved trim, N.</summary>
        public double BareHullResistance { get; set; }

        /// <summary>Total resistance, N.</summary>
        public double TotalResistance { get; set; }

        /// <summary>Effective power, kW.</summary>
        public double EffectivePowerKw { get; set; }

        /// <summary>Brake power, kW.</summary>
        public double BrakePowerKw { get; set; }

        /// <summary>True when the trim iteration settled.</summary>
        public bool Converged { get; set; }

        /// <summary>True when the point is inside the method's limits.</summary>
        public bool WithinLimits { get; set; }

        /// <summary>True when the point is outside the limits or did not converge.</summary>
        public bool CheckFlag => !WithinLimits || !Converged;

        /// <summary>Warnings for this point.</summary>
        public List<string> Warnings { get; private set; }

        public SavitskyPoint()
        {
            Warnings = new List<string>();
        }
    }
}
