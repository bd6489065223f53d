/*
 * Computes frictional resistance for one demihull: a flat-plate friction coefficient from Reynolds
 * number, plus roughness allowance, scaled by a Froude-dependent form factor.
 */
using System;
using RalvoNix.Powering;

namespace RalvoNix.SlenderHullPowering;

public static class FrictionResistance
{
    public static double FlatPlateCf(double re, FrictionLineKind line)
    {
        // Non-positive Reynolds numbers give zero instead of taking the log of zero or a negative.
        if (re <= 0) return 0;
        if (line == FrictionLineKind.ITTC57)
            return 0.075 / Math.Pow(Math.Log10(re) - 2, 2);
        return 0.051779 / Math.Pow(Math.Log10(re) - 2.097, 2);
    }
    public static double FormFactorKF(double fn)
    {
        // The pieces join without a jump: -0.0458 at Fn 0.5, then 0.0462 at Fn 1.0, which stays
        // constant above that.
        if (fn < 0.5) return -0.0916 * fn;
        if (fn <= 1.0) return -0.1378 + 0.184 * fn;
        return 0.0462;
    }
    public static double Reynolds(double speed, double length, double nu) => speed * length / nu;
    public static double DemihullFrictional(double speed, double sHat, double lwl, double fn, FluidProperties fluid, PoweringSettings settings)
    {
        double Re = Reynolds(speed, lwl, fluid.Nu);
        // Roughness allowance is added before the form factor, so it is also scaled by (1 + kf).
        double cf0 = FlatPlateCf(Re, settings.FrictionLine) + settings.RoughnessAllowance;
        double kf = FormFactorKF(fn);
        return 0.5 * fluid.Rho * speed * speed * sHat * cf0 * (1.0 + kf);
    }
}
