using System;
using System.Collections.Generic;
using System.Linq;
using RalvoNix.Powering;

namespace RalvoNix.SlenderHullPowering
{
    /// <summary>Free-stream fluid properties (Godø 2023, Table 6).</summary>
    public sealed class FluidProperties
    {
        /// <summary>Density ρ [kg/m³]</summary>
        public double Rho { get; set; } = 1025.0;

        /// <summary>Kinematic viscosity ν [m²/s]</summary>
        public double Nu { get; set; } = 1.19e-6;

        /// <summary>Gravity g [m/s²]</summary>
        public double G { get; set; } = 9.81;
    }

    /// <summary>Powering calculation options.</summary>
    public sealed class PoweringSettings
    {
        /// <summary>Hull count: 1 = monohull, 2 = catamaran (interference 1+ζ).</summary>
        public int HullCount { get; set; } = 1;
        /// <summary>Hull centreline spacing S [m] for catamaran; 0 = monohull.</summary>
        public double HullSpacing { get; set; }
        /// <summary>Propulsive efficiency ηD (PB = PE / ηD).</summary>
        public double EtaD { get; set; } = 0.65;
        /// <summary>Optional sea margin 0–1 (PB_design = PB × (1 + margin)). Default 0.</summary>
        public double SeaMargin { get; set; }
        /// <summary>Trim angle [deg] for hydrostatics at DWL (positive = bow down).</summary>
        public double TrimDeg { get; set; }
        /// <summary>Sinkage [m] — reduces effective draft at DWL.</summary>
        public double Sinkage { get; set; }
        /// <summary>Catamaran wave interference 1+ζ (Froude estimate).</summary>
        public bool CatamaranInterference { get; set; } = true;
        /// <summary>Offset stations along LWL for hydrostatics grid.</summary>
        public int NumStations { get; set; } = 200;
        /// <summary>Waterline levels for hydrostatics grid.</summary>
        public int NumWaterlines { get; set; } = 40;
        /// <summary>Kelvin wave half-angle samples (0–90°) for wake integral.</summary>
        public int NumWaveAngles { get; set; } = 200;
        /// <summary>Wake hollow coefficient h (Godø Table 6 monohull: 0.0142).</summary>
        public double WakeHollowCoefficient { get; set; } = 0.0142;
        /// <summary>Draft offset ΔT_TR [m] in transom model (Table A.1).</summary>
        public double DraftOffset { get; set; }
        /// <summary>Hull roughness allowance Δf [m]; increases C_F (Table A.1 typical 0.0004).</summary>
        public double RoughnessAllowance { get; set; }
        /// <summary>Friction line used for C_F.</summary>
        public FrictionLineKind FrictionLine { get; set; }
        /// <summary>Include transom pressure loss (Ghadimi, Gaussian draft profile).</summary>
        public bool TransomPressureLoss { get; set; }
    }

    /// <summary>Offset grid extracted from Rhino brep at discrete waterlines and stations.</summary>
    public sealed class OffsetGrid
    {
        /// <summary>Longitudinal station positions x [m] (aft to fore).</summary>
        public double[] Stations { get; set; }
        /// <summary>Waterline elevations z [m].</summary>
        public double[] Waterlines { get; set; }
        /// <summary>Half-breadth y [m] at [stationIndex][waterlineIndex].</summary>
        public double[,] HalfBreadths { get; set; }
        /// <summary>Sectional wetted area A(x) [m²] at each station.</summary>
        public double[] SectionalAreas { get; set; }
    }

    /// <summary>Transom area and vertical centroid (simplified model).</summary>
    public sealed class TransomData
    {
        /// <summary>Immersed transom area ATR [m²].</summary>
        public double Area { get; set; }
        /// <summary>Transom draft tTR [m].</summary>
        public double Draft { get; set; }
        /// <summary>Vertical centroid of immersed transom area zTR [m] (tTR/2 for vertical transom).</summary>
        public double VerticalCentroid { get; set; }
        /// <summary>Immersed width profile b(t) [m] for Gaussian transom draft model.</summary>
        public double[] WidthProfileZ { get; set; }
        public double[] WidthProfileB { get; set; }
        /// <summary>Transom keel angle γTR [deg] (90 = vertical).</summary>
        public double KeelAngleDeg { get; set; }

        public bool HasTransom => Area > 1e-9;
    }

    /// <summary>Hydrostatics extracted from Rhino brep.</summary>
    public sealed class HydrostaticsResult
    {
        /// <summary>LWL [m]</summary>
        public double Lwl { get; set; }
        /// <summary>Maximum waterline breadth BWL [m]</summary>
        public double Bwl { get; set; }
        /// <summary>Equivalent beam Beq [m]; default Beq = Awp/LWL per Godø et al. 2023 Table 6.</summary>
        public double Beq { get; set; }
        /// <summary>Waterplane area A_WP [m²]; B_WP = A_WP/LWL.</summary>
        public double WaterplaneArea { get; set; }
        /// <summary>Draft T [m]</summary>
        public double Draft { get; set; }
        /// <summary>Wetted surface S [m²]</summary>
        public double WettedSurface { get; set; }
        /// <summary>Wetted surface excluding the transom area [m²].</summary>
        public double WettedSurfaceMinusTransom { get; set; }
        /// <summary>Displacement volume ∇ [m³]</summary>
        public double Volume { get; set; }
        /// <summary>Longitudinal center of buoyancy LCB [m] from fore perpendicular</summary>
        public double Lcb { get; set; }
        /// <summary>Block coefficient Cb = ∇ / (LWL · Beq · T)</summary>
        public double Cb { get; set; }
        /// <summary>Slenderness L/∇^(1/3).</summary>
        public double Slenderness { get; set; }
        /// <summary>B/L_eq = Beq/LWL — keep below 0.2 for Godø et al. slender range.</summary>
        public double BreadthLengthRatio { get; set; }
        /// <summary>Offset grid for resistance integrals.</summary>
        public OffsetGrid Grid { get; set; }
        /// <summary>Transom area for friction resistance removal.</summary>
        public TransomData Transom { get; set; } = new TransomData();
        /// <summary>True if the slender B/L gate passed (warning only when false).</summary>
        public bool PassedGate { get; set; }
        /// <summary>Warnings from applicability checks.</summary>
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>Errors — hard abort outputs.</summary>
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>Applicability gate per Godø et al. 2023.</summary>
    public static class ApplicabilityGate
    {
        /// <summary>Maximum recommended B/L = Beq/LWL for slender hulls.</summary>
        public const double MaxBreadthLengthRatio = 0.2;

        /// <summary>Minimum recommended slenderness L/∇^(1/3).</summary>
        public const double MinSlendernessWarning = 7.0;

        /// <summary>Returns false if B/L = Beq/LWL exceeds the slender limit (warning only).</summary>
        public static bool CheckBreadthLengthRatio(double beqOrBwl, double lwl, List<string> warnings)
        {
            if (lwl <= 0)
            {
                warnings.Add("LWL must be positive.");
                return false;
            }

            double bOverL = beqOrBwl / lwl;
            if (bOverL > MaxBreadthLengthRatio)
            {
                warnings.Add(
                    $"B/L_eq = {bOverL:F3} (Beq/LWL) exceeds recommended {MaxBreadthLengthRatio:F2} for slender hulls; " +
                    "results may be outside Godø et al. validity — review demihull waterplane.");
                return false;
            }
            return true;
        }

        /// <summary>Checks slenderness L/∇^(1/3) — warn if below recommended minimum.</summary>
        public static void CheckSlenderness(double lwl, double volume, List<string> warnings)
        {
            if (volume <= 0) return;
            double slen = lwl / Math.Pow(volume, 1.0 / 3.0);
            if (slen < MinSlendernessWarning)
                warnings.Add($"Slenderness L/∇^(1/3) = {slen:F2} < {MinSlendernessWarning}; accuracy may degrade.");
        }
    }
}
