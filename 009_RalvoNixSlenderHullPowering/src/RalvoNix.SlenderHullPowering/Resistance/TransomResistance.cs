/*
 * These methods model transom-stern effects. One extends a hull offset grid beyond the transom
 * with a tapering wake hollow, so wave resistance sees a virtual afterbody. Another estimates
 * transom resistance as the smaller of a hydrostatic ventilated-transom force and a wetted-transom
 * drag. That drag uses a coefficient built from the ratio of transom area to wetted surface and
 * the flat-plate friction coefficient. The extended grid gets new station, area and half-breadth
 * arrays but shares the source Waterlines array.
 */
using System;

namespace RalvoNix.SlenderHullPowering;

public static class TransomResistance
{
    public static OffsetGrid AppendWakeHollow(OffsetGrid source, TransomData transom, double speed, PoweringSettings settings)
    {
        if (!transom.HasTransom || speed <= 0) return source;
        // Ls = coefficient·V^(2/3), and the hollow length taken is the larger of this and the
        // draft-based length.
        double Ls = settings.WakeHollowCoefficient * Math.Pow(speed, 2.0 / 3.0);
        double hollowXTransom = WakeHollowLengthAtWaterline(transom, speed, settings);
        double maxLs = Math.Max(Ls, hollowXTransom);
        // Station spacing is taken from the first two stations, so the source needs at least two
        // of them, and at least 5 stations are added. For example, maxLs = 3 m with 0.5 m spacing
        // adds 6 stations.
        int extraStations = Math.Max(5, (int)(maxLs / (source.Stations[1] - source.Stations[0])));
        int finalN = source.Stations.Length + extraStations;
        var stations = new double[finalN];
        var areas = new double[finalN];
        int nWl = source.Waterlines.Length;
        var hb = new double[finalN, nWl];

        for (int i = 0; i < source.Stations.Length; i++)
        {
            stations[i] = source.Stations[i];
            areas[i] = source.SectionalAreas[i];
            for (int k = 0; k < nWl; k++) hb[i, k] = source.HalfBreadths[i, k];
        }

        double xTransom = source.Stations[source.Stations.Length - 1];
        double bTransomFull = source.HalfBreadths[source.Stations.Length - 1, nWl - 1];
        for (int i = 0; i < extraStations; i++)
        {
            int idx = source.Stations.Length + i;
            // f runs from 1/n up to 1, so the last added station lies at xTransom + maxLs with
            // zero area and zero breadth, which closes the hollow.
            double f = (i + 1.0) / extraStations;
            stations[idx] = xTransom + f * maxLs;
            double shellSmooth = (1.0 - f);
            // Area decays quadratically from the last source section, so f = 0.5 leaves a quarter
            // of the transom section area.
            areas[idx] = source.SectionalAreas[source.SectionalAreas.Length - 1] * shellSmooth * shellSmooth;
            for (int k = 0; k < nWl; k++)
            {
                // Breadth starts from the last-waterline half-breadth at the transom. It tapers
                // linearly along the hollow and by 1−|z/T| across waterlines, so a waterline at
                // depth T gets zero breadth.
                hb[idx, k] = bTransomFull * shellSmooth * (1.0 - Math.Abs(source.Waterlines[k] / transom.Draft));
            }
        }

        return new OffsetGrid
        {
            Stations = stations,
            Waterlines = source.Waterlines,
            HalfBreadths = hb,
            SectionalAreas = areas
        };
    }

    private static double WakeHollowLengthAtWaterline(TransomData transom, double speed, PoweringSettings settings)
    {
        double a = settings.WakeHollowCoefficient;
        double T = transom.Draft;
        if (T <= 0) return 0;
        // A draft of zero or less gives no hollow, and the 1e-9 term avoids division by zero when
        // the coefficient is zero.
        return Math.Pow(speed / (a * T + 1e-9), 2.0 / 3.0);
    }

    public static double VentilatedTransomForce(TransomData transom, FluidProperties fluid)
    {
        if (!transom.HasTransom) return 0;
        // F_v = rho * g * z_centroid * A_transom
        return fluid.Rho * fluid.G * transom.VerticalCentroid * transom.Area;
    }

    public static double WettedTransomCoefficient(TransomData transom, double sWetted, double cf0)
    {
        if (!transom.HasTransom || sWetted <= 0 || cf0 <= 0) return 0;
        // C = 0.029·√((A_T/S)³/Cf0); a missing transom or a nonpositive S or Cf0 gives zero.
        return 0.029 * Math.Sqrt(Math.Pow(transom.Area / sWetted, 3.0) / cf0);
    }

    public static double TransomResistanceForce(
        TransomData transom,
        double speed,
        double sWetted,
        double lwl,
        FluidProperties fluid,
        PoweringSettings settings)
    {
        if (!settings.TransomPressureLoss || !transom.HasTransom || speed <= 0) return 0;

        double re = FrictionResistance.Reynolds(speed, lwl, fluid.Nu);
        double cf0 = FrictionResistance.FlatPlateCf(re, settings.FrictionLine);
        double fVentilated = VentilatedTransomForce(transom, fluid);
        double ctWet = WettedTransomCoefficient(transom, sWetted, cf0);
        // The coefficient becomes a force through the dynamic pressure 0.5ρV² acting over the
        // whole wetted surface.
        double fWetted = ctWet * 0.5 * fluid.Rho * speed * speed * sWetted;
        // Taking the minimum caps the transom force at the smaller of the ventilated and wetted
        // estimates.
        return Math.Min(fVentilated, fWetted);
    }
}
