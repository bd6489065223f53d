using System;
using System.Collections.Generic;
using RalvoNix.SlenderHullPowering; // FluidProperties

namespace RalvoNix.Powering
{
    /// <summary>
    /// Savitsky (1964) long-form method for a prismatic planing hull. For each speed the running trim is the one at
    /// which the moments about the CG balance: the bottom pressure force at the centre of pressure, the friction drag
    /// along the bottom (lever a = VCG - b/4 tan(beta)) and the thrust along the shaft line (lever f, angle epsilon).
    /// Drag and power follow at that trim.
    /// </summary>
    public static class SavitskySolver
    {
        public const double KnotsToMs = 0.514444;
        private const double TrimLoDeg = 0.2, TrimHiDeg = 30.0, TrimStepDeg = 0.25;
        private const double LambdaCap = 200.0;

        /// <summary>One solved point per speed, in the order given.</summary>
        public static List<SavitskyPoint> SolveCurve(SavitskyInputs inputs, FluidProperties fluid, List<double> speedsKn)
        {
            var pts = new List<SavitskyPoint>();
            foreach (double kn in speedsKn) pts.Add(SolveSpeed(inputs, fluid, kn));
            return pts;
        }

        private static SavitskyPoint SolveSpeed(SavitskyInputs inp, FluidProperties fluid, double knots)
        {
            double v = knots * KnotsToMs, b = inp.Beam;
            var p = new SavitskyPoint { SpeedKnots = knots, SpeedMs = v };
            p.Cv = v / Math.Sqrt(fluid.G * b);
            p.CLbeta = inp.WeightN / (0.5 * fluid.Rho * v * v * b * b);
            p.CL0 = SolveCL0(p.CLbeta, inp.DeadriseDeg);

            // Scan the trim for the first change of sign of the moment about the CG, then bisect.
            double lo = double.NaN, mLo = double.NaN;
            for (double tau = TrimLoDeg; tau <= TrimHiDeg + 1e-9 && !p.Converged; tau += TrimStepDeg)
            {
                if (!Evaluate(inp, fluid, p, tau, out double m)) continue;
                if (!double.IsNaN(mLo) && Math.Sign(m) != Math.Sign(mLo))
                {
                    double hi = tau;
                    for (int i = 0; i < 80 && hi - lo > 1e-9; i++)
                    {
                        double mid = 0.5 * (lo + hi);
                        if (Evaluate(inp, fluid, p, mid, out double mm) && Math.Sign(mm) == Math.Sign(mLo)) lo = mid;
                        else hi = mid;
                    }
                    p.Converged = Evaluate(inp, fluid, p, 0.5 * (lo + hi), out _);
                }
                lo = tau; mLo = m;
            }
            if (!p.Converged)
                p.Warnings.Add($"No trim equilibrium between {TrimLoDeg} and {TrimHiDeg} deg.");

            // Drag and power at the solved trim.
            double tr = p.TrimDeg * Math.PI / 180.0, q = 0.5 * fluid.Rho * v * v;
            p.InducedDrag = inp.WeightN * Math.Tan(tr);
            p.WhiskerSprayDrag = inp.IncludeWhiskerSpray ? WhiskerSpray(inp, fluid, v, tr) : 0.0;
            p.BareHullResistance = p.InducedDrag + (p.FrictionDrag + p.WhiskerSprayDrag) / Math.Cos(tr);
            p.AppendageDrag = q * inp.AppendageCdA;
            p.AirDrag = 0.5 * inp.RhoAir * inp.AirCd * inp.AirFrontalArea * v * v;
            p.TotalResistance = p.BareHullResistance + p.AppendageDrag + p.AirDrag;
            p.EffectivePowerKw = p.TotalResistance * v / 1000.0;
            p.BrakePowerKw = p.EffectivePowerKw / inp.EtaD * (1.0 + inp.SeaMargin);

            if (p.Cv < SavitskyLimits.CvMin || p.Cv > SavitskyLimits.CvMax)
                p.Warnings.Add($"Cv {p.Cv:0.00} outside {SavitskyLimits.CvMin}-{SavitskyLimits.CvMax}.");
            if (p.TrimDeg < SavitskyLimits.TrimMinDeg || p.TrimDeg > SavitskyLimits.TrimMaxDeg)
                p.Warnings.Add($"Trim {p.TrimDeg:0.00} deg outside {SavitskyLimits.TrimMinDeg}-{SavitskyLimits.TrimMaxDeg} deg.");
            if (inp.DeadriseDeg > SavitskyLimits.DeadriseMaxDeg)
                p.Warnings.Add($"Deadrise {inp.DeadriseDeg:0.0} deg above {SavitskyLimits.DeadriseMaxDeg} deg.");
            if (p.Lambda > SavitskyLimits.LambdaMax)
                p.Warnings.Add($"Lambda {p.Lambda:0.00} above {SavitskyLimits.LambdaMax}.");
            p.WithinLimits = p.Converged && p.Warnings.Count == 0;
            return p;
        }

        /// <summary>CL0 from CLbeta = CL0 - 0.0065 beta CL0^0.6 (fixed point, increasing from CLbeta).</summary>
        private static double SolveCL0(double clBeta, double betaDeg)
        {
            double x = clBeta;
            for (int i = 0; i < 1000; i++)
            {
                double nx = clBeta + 0.0065 * betaDeg * Math.Pow(x, 0.6);
                if (Math.Abs(nx - x) < 1e-14) return nx;
                x = nx;
            }
            return x;
        }

        /// <summary>Fills the wetted geometry and friction of the point at trim tauDeg; the moment about the CG
        /// (bow-up positive) comes back in moment. False when no wetted length carries the load.</summary>
        private static bool Evaluate(SavitskyInputs inp, FluidProperties fluid, SavitskyPoint p, double tauDeg, out double moment)
        {
            moment = double.NaN;
            double b = inp.Beam, beta = inp.DeadriseDeg * Math.PI / 180.0, tau = tauDeg * Math.PI / 180.0;
            double t11 = Math.Pow(tauDeg, 1.1), cv2 = p.Cv * p.Cv;
            Func<double, double> cl0 = l => t11 * (0.0120 * Math.Sqrt(l) + 0.0055 * Math.Pow(l, 2.5) / cv2);
            if (!(cl0(LambdaCap) >= p.CL0)) return false;
            double lLo = 0.0, lHi = LambdaCap;
            for (int i = 0; i < 100; i++)
            {
                double mid = 0.5 * (lLo + lHi);
                if (cl0(mid) < p.CL0) lLo = mid; else lHi = mid;
            }
            double lam = 0.5 * (lLo + lHi);
            double half = b * Math.Tan(beta) / (2.0 * Math.PI * Math.Tan(tau));
            double lift0 = 0.0120 * Math.Sqrt(lam) * t11;
            double vm2 = 1.0 - (lift0 - 0.0065 * inp.DeadriseDeg * Math.Pow(lift0, 0.6)) / (lam * Math.Cos(tau));

            p.TrimDeg = tauDeg;
            p.Lambda = lam;
            p.Lm = lam * b;
            p.Lk = p.Lm + half;
            p.Lc = p.Lm - half;
            p.WettedArea = lam * b * b / Math.Cos(beta);
            p.MeanBottomVelocity = p.SpeedMs * Math.Sqrt(Math.Max(0.0, vm2));
            p.Reynolds = p.MeanBottomVelocity * p.Lm / fluid.Nu;
            p.Cf = FrictionCf(p.Reynolds, inp.FrictionLine) + inp.RoughnessAllowance;
            p.FrictionDrag = 0.5 * fluid.Rho * p.MeanBottomVelocity * p.MeanBottomVelocity * p.WettedArea * p.Cf;
            p.CentreOfPressure = p.Lm * (0.75 - 1.0 / (5.21 * p.Cv * p.Cv / (lam * lam) + 2.39));

            // Forces along and normal to the keel: thrust T cos(eps) = W sin(tau) + Df; N = W cos(tau) - T sin(eps).
            double eps = inp.ThrustAngleDeg * Math.PI / 180.0;
            double thrust = (inp.WeightN * Math.Sin(tau) + p.FrictionDrag) / Math.Cos(eps);
            double normal = inp.WeightN * Math.Cos(tau) - thrust * Math.Sin(eps);
            double a = inp.VcgAboveKeel - 0.25 * b * Math.Tan(beta);
            moment = normal * (p.CentreOfPressure - inp.LcgFromTransom) - p.FrictionDrag * a + thrust * inp.ThrustLeverBelowCg;
            return !double.IsNaN(moment);
        }

        /// <summary>Whisker spray (Savitsky, DeLorme and Datla 2007): the sheet ahead of the stagnation line, wetted
        /// area b²/(4 sin 2α cos β) with tan α = π tan τ / (2 tan β), friction on its own length.</summary>
        private static double WhiskerSpray(SavitskyInputs inp, FluidProperties fluid, double v, double tau)
        {
            double beta = inp.DeadriseDeg * Math.PI / 180.0;
            if (beta <= 0.0) return 0.0;
            double s2a = Math.Sin(2.0 * Math.Atan(Math.PI * Math.Tan(tau) / (2.0 * Math.Tan(beta))));
            double area = inp.Beam * inp.Beam / (4.0 * s2a * Math.Cos(beta));
            double length = inp.Beam / (4.0 * s2a);
            double cf = FrictionCf(v * length / fluid.Nu, inp.FrictionLine) + inp.RoughnessAllowance;
            return 0.5 * fluid.Rho * v * v * area * cf;
        }

        /// <summary>Flat-plate friction: ITTC 1957, or Schoenherr 0.242/sqrt(Cf) = log10(Re Cf) by Newton.</summary>
        internal static double FrictionCf(double re, PlaningFrictionLine line)
        {
            if (!(re > 100.0)) return 0.0;
            if (line == PlaningFrictionLine.ITTC57) return 0.075 / Math.Pow(Math.Log10(re) - 2.0, 2);
            double cf = 0.075 / Math.Pow(Math.Log10(re) - 2.0, 2);
            for (int i = 0; i < 50; i++)
            {
                double f = 0.242 / Math.Sqrt(cf) - Math.Log10(re * cf);
                double df = -0.121 / (cf * Math.Sqrt(cf)) - 1.0 / (cf * Math.Log(10.0));
                double next = cf - f / df;
                if (Math.Abs(next - cf) < 1e-15) return next;
                cf = next;
            }
            return cf;
        }
    }
}
