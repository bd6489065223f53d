/*
 * Computes hull hydrostatics from an offset grid of half-breadths indexed by station and
 * waterline. FromOffsetGrid takes length, maximum breadth and draft from the grid extents, then
 * calls the integration helpers for volume, wetted surface, longitudinal centre of buoyancy and
 * waterplane area. It combines those into block coefficient, slenderness and breadth/length ratio.
 * Each integral works on one side of the hull and doubles the result for the mirrored side. The
 * results then go through ApplicabilityGate, which adds warnings.
 */
using System;
using System.Linq;

namespace RalvoNix.SlenderHullPowering;

public static class HydrostaticsCalculator
{
    public static HydrostaticsResult FromOffsetGrid(OffsetGrid grid, TransomData? transom = null)
    {
        var result = new HydrostaticsResult { Grid = grid, Transom = transom ?? new TransomData() };
        // With fewer than two stations, the method returns at once with only Grid, Transom and an
        // error set, and every numeric field left at its default.
        if (grid?.Stations == null || grid.Stations.Length < 2) { result.Errors.Add("Invalid offset grid."); return result; }
        double xMin = grid.Stations.Min(), xMax = grid.Stations.Max();
        result.Lwl = xMax - xMin;
        double bMax = 0;
        // Every cell is scanned, not only the top waterline, so Bwl is the widest full breadth
        // anywhere in the grid. Because bMax starts at 0, negative half-breadths cannot lower it.
        for (int i = grid.HalfBreadths.GetLowerBound(0); i <= grid.HalfBreadths.GetUpperBound(0); i++)
            for (int j = grid.HalfBreadths.GetLowerBound(1); j <= grid.HalfBreadths.GetUpperBound(1); j++)
                bMax = Math.Max(bMax, 2.0 * grid.HalfBreadths[i, j]);
        result.Bwl = bMax;
        // Waterlines are z levels at or below zero, so draft is the depth of the lowest one. For
        // example, waterlines {-0.5, 0} give a draft of 0.5.
        result.Draft = grid.Waterlines.Length > 0 ? -grid.Waterlines.Min() : 0.0;
        result.Volume = IntegrateVolume(grid);
        result.WettedSurface = IntegrateWettedSurface(grid);
        result.Lcb = IntegrateLcb(grid, result.Volume);
        result.WaterplaneArea = IntegrateWaterplaneArea(grid);
        result.Beq = result.Lwl > 0 ? result.WaterplaneArea / result.Lwl : 0.0;
        // Uses Beq when it is positive and Bwl otherwise. The 1e-9 floors keep the breadth and
        // draft factors from reaching zero.
        result.Cb = result.Volume / (result.Lwl * Math.Max(result.Beq > 0 ? result.Beq : result.Bwl, 1e-9) * Math.Max(result.Draft, 1e-9));
        // Computes L/V^(1/3). For example, L = 10 and V = 1 give 10.
        result.Slenderness = result.Volume > 0 ? result.Lwl / Math.Pow(result.Volume, 1.0 / 3.0) : 0.0;
        double BOnL = result.Beq > 1e-9 ? result.Beq : result.Bwl;
        result.BreadthLengthRatio = result.Lwl > 0 ? BOnL / result.Lwl : 0.0;
        // Removes the transom area only when a transom was passed in and reports one, and clamps
        // the result at zero.
        result.WettedSurfaceMinusTransom = transom != null && transom.HasTransom ? Math.Max(0.0, result.WettedSurface - transom.Area) : result.WettedSurface;
        // Only the breadth/length check sets PassedGate. The slenderness check's return value is
        // discarded, so it can only add warnings.
        result.PassedGate = ApplicabilityGate.CheckBreadthLengthRatio(BOnL, result.Lwl, result.Warnings);
        ApplicabilityGate.CheckSlenderness(result.Lwl, result.Volume, result.Warnings);
        return result;
    }
    /// <summary>
    /// Applies the trapezoid rule along the stations to the full breadth at the last waterline
    /// index. For example, stations 0 and 2 with half-breadths 1 and 0.5 give 2 · 0.75 · 2 = 3.
    /// </summary>
    public static double IntegrateWaterplaneArea(OffsetGrid grid)
    {
        if (grid?.Stations == null || grid.HalfBreadths == null || grid.Stations.Length < 2) return 0;
        int n = grid.Stations.Length;
        int nWl = grid.Waterlines?.Length ?? 0;
        if (nWl < 1) return 0;
        int wlIndex = nWl - 1;
        double total = 0;
        for (int i = 0; i < n - 1; i++)
        {
            double dx = grid.Stations[i + 1] - grid.Stations[i];
            double avgHb = 0.5 * (grid.HalfBreadths[i, wlIndex] + grid.HalfBreadths[i + 1, wlIndex]);
            total += 2.0 * avgHb * dx;
        }
        return total;
    }
    public static double IntegrateVolume(OffsetGrid grid)
    {
        // Supplied sectional areas are preferred and integrated by the trapezoid rule. A sum of
        // 1e-12 or less falls through to integrating the half-breadth grid.
        if (grid.SectionalAreas != null && grid.Stations != null && grid.SectionalAreas.Length == grid.Stations.Length && grid.Stations.Length >= 2)
        {
            double sum = 0;
            for (int i = 0; i < grid.Stations.Length - 1; i++)
            {
                double dx = grid.Stations[i + 1] - grid.Stations[i];
                sum += 0.5 * (grid.SectionalAreas[i] + grid.SectionalAreas[i + 1]) * dx;
            }
            if (sum > 1e-12) return sum;
        }

        double total = 0;
        int nx = grid.Stations.Length, nz = grid.Waterlines.Length;
        for (int i = 0; i < nx - 1; i++)
        {
            double dx = grid.Stations[i + 1] - grid.Stations[i];
            for (int k = 0; k < nz - 1; k++)
            {
                double dz = grid.Waterlines[k + 1] - grid.Waterlines[k];
                // Each station/waterline cell uses the mean of its four corner half-breadths times
                // dx·dz. The total is doubled on return.
                double avgHb = (grid.HalfBreadths[i, k] + grid.HalfBreadths[i + 1, k] + grid.HalfBreadths[i, k + 1] + grid.HalfBreadths[i + 1, k + 1]) * 0.25;
                total += avgHb * dx * dz;
            }
        }
        return 2.0 * total; // symmetric
    }
    public static double IntegrateWettedSurface(OffsetGrid grid)
    {
        double total = 0;
        int nx = grid.Stations.Length, nz = grid.Waterlines.Length;
        for (int i = 0; i < nx - 1; i++)
        {
            double dx = grid.Stations[i + 1] - grid.Stations[i];
            for (int k = 0; k < nz - 1; k++)
            {
                double dz = grid.Waterlines[k + 1] - grid.Waterlines[k];
                // The slopes are averaged over the cell's two opposite edges. They feed the area
                // element sqrt(1 + y_x² + y_z²) of the surface y(x, z), which is doubled for both
                // sides.
                double dydx = 0.5 * ((grid.HalfBreadths[i + 1, k] - grid.HalfBreadths[i, k]) + (grid.HalfBreadths[i + 1, k + 1] - grid.HalfBreadths[i, k + 1])) / dx;
                double dydz = 0.5 * ((grid.HalfBreadths[i, k + 1] - grid.HalfBreadths[i, k]) + (grid.HalfBreadths[i + 1, k + 1] - grid.HalfBreadths[i + 1, k])) / dz;
                total += 2.0 * dx * dz * Math.Sqrt(1 + dydx * dydx + dydz * dydz);
            }
        }
        return total;
    }
    /// <summary>
    /// Takes the half-volume of each station strip, weights it by the strip's midpoint x, doubles
    /// the moment and divides by the given volume. The result is measured from the same origin as
    /// Stations, and a non-positive volume returns 0.
    /// </summary>
    private static double IntegrateLcb(OffsetGrid grid, double volume)
    {
        if (volume <= 0) return 0;
        double moment = 0;
        int nx = grid.Stations.Length, nz = grid.Waterlines.Length;
        for (int i = 0; i < nx - 1; i++)
        {
            double xMid = 0.5 * (grid.Stations[i] + grid.Stations[i + 1]);
            double dx = grid.Stations[i + 1] - grid.Stations[i];
            double sectionVol = 0;
            for (int k = 0; k < nz - 1; k++)
            {
                double dz = grid.Waterlines[k + 1] - grid.Waterlines[k];
                double a = grid.HalfBreadths[i, k], b = grid.HalfBreadths[i + 1, k], c = grid.HalfBreadths[i, k + 1], d = grid.HalfBreadths[i + 1, k + 1];
                double avg = (a + b + c + d) / 4.0;
                sectionVol += dx * dz * avg;
            }
            moment += xMid * sectionVol;
        }
        return 2.0 * moment / volume;
    }
}
