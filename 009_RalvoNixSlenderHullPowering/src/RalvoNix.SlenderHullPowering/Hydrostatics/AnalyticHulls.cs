/*
 * Builds offset grids for two closed-form test hulls, a parabolic Wigley form and a rectangular
 * box, and gives their analytic volume and wetted surface so grid-based results can be checked
 * against them. Both grids space stations evenly from 0 at the first station to length, and
 * waterlines evenly from -draft at the keel up to 0. Sectional areas are summed by trapezoids over
 * the waterlines and doubled for both sides. DetectTransomFromGrid reads any such grid and fills
 * TransomData only when the stern is broad and parallel.
 */
using System;
using System.Linq;

namespace RalvoNix.SlenderHullPowering;

public static class AnalyticHulls
{
    public static OffsetGrid Wigley(double length, double beam, double draft, int nStations, int nWaterlines)
    {
        var stations = Linspace(0, length, nStations);
        var waterlines = Linspace(-draft, 0, nWaterlines);
        var hb = new double[nStations, nWaterlines];
        var areas = new double[nStations];
        for (int i = 0; i < nStations; i++)
        {
            // Maps stations onto -1..1 so bh is 0 at both ends and 1 amidships; for length 10 and
            // 5 stations, x = 0, 2.5, 5 gives bh = 0, 0.75, 1.
            double xNorm = (2.0 * stations[i] / length) - 1.0;
            double bh = 1.0 - xNorm * xNorm;
            double sA = 0;
            for (int k = 0; k < nWaterlines; k++)
            {
                double z = waterlines[k] / draft; // 0 at waterline, -1 at keel
                // The half-breadth is the product of two parabolas: full at the waterline (z = 0)
                // and zero at the keel (z = -1).
                double t = 0.5 * beam * bh * (1.0 - z * z);
                hb[i, k] = Math.Max(0, t);
                // The first waterline has no strip below it, so integration starts at the second.
                if (k > 0)
                {
                    double dz = waterlines[k] - waterlines[k - 1];
                    sA += 0.5 * (hb[i, k] + hb[i, k - 1]) * dz;
                }
            }
            areas[i] = 2.0 * sA;
        }
        return new OffsetGrid { Stations = stations, Waterlines = waterlines, HalfBreadths = hb, SectionalAreas = areas };
    }

    public static OffsetGrid Box(double length, double beam, double draft, int nStations, int nWaterlines)
    {
        var stations = Linspace(0, length, nStations);
        var waterlines = Linspace(-draft, 0, nWaterlines);
        var hb = new double[nStations, nWaterlines];
        var areas = new double[nStations];
        double halfB = 0.5 * beam;
        for (int i = 0; i < nStations; i++)
        {
            for (int k = 0; k < nWaterlines; k++)
                hb[i, k] = halfB;
            // Exact full-section area, so no integration is needed for a box.
            areas[i] = beam * draft;
        }
        return new OffsetGrid { Stations = stations, Waterlines = waterlines, HalfBreadths = hb, SectionalAreas = areas };
    }

    public static double WigleyVolumeAnalytic(double length, double beam, double draft)
        => (4.0 / 9.0) * length * beam * draft; // block CB = 4/9

    public static double WigleyWettedSurfaceAnalytic(double length, double beam, double draft)
    {
        // S = 2 L T + L B (0.85)
        double bottom = length * draft;
        double wl = length * beam * 0.85;
        return 2.0 * bottom + wl;
    }

    public static double BoxVolumeAnalytic(double length, double beam, double draft)
        => length * beam * draft;

    public static double BoxWettedSurfaceAnalytic(double length, double beam, double draft)
        => 2.0 * length * draft + length * beam;

    public static TransomData DetectTransomFromGrid(OffsetGrid grid, double tolerance = 0.02)
    {
        var td = new TransomData();
        // A null grid or fewer than three stations yields a default TransomData with no profile
        // filled in.
        if (grid == null || grid.Stations.Length < 3) return td;
        int nStations = grid.Stations.Length;
        int nWl = grid.Waterlines.Length;
        // Sternmost two stations
        double hbAft = 2.0 * grid.HalfBreadths[nStations - 1, nWl - 1];
        double hbAftPrev = 2.0 * grid.HalfBreadths[nStations - 2, nWl - 1];
        double bMax = MaxHalfBreadth(grid);
        // The transom is ignored if its waterline beam is under 2·tolerance of the maximum
        // half-breadth; with the default 0.02 that is 4%. A Wigley stern has zero breadth there
        // and stops here.
        if (hbAft < tolerance * bMax * 2.0) return td;
        // Requires the last two stations to differ by under 5% at the waterline, so only a
        // parallel stern is treated as a transom.
        if (Math.Abs(hbAft - hbAftPrev) / Math.Max(hbAft, 1e-9) < 0.05)
        {
            td.Draft = -grid.Waterlines[0];
            td.WidthProfileZ = grid.Waterlines.ToArray();
            td.WidthProfileB = new double[nWl];
            double A = 0, M = 0;
            for (int k = 0; k < nWl; k++)
            {
                td.WidthProfileB[k] = 2.0 * grid.HalfBreadths[nStations - 1, k];
                if (k > 0)
                {
                    double dz = grid.Waterlines[k] - grid.Waterlines[k - 1];
                    double avg = 0.5 * (td.WidthProfileB[k] + td.WidthProfileB[k - 1]);
                    A += avg * dz;
                    // First moment about z = 0 from strip midpoints, so M/A is the depth of the
                    // transom centroid; for a box, A = B·T and the centroid is -T/2.
                    M += 0.5 * (grid.Waterlines[k] + grid.Waterlines[k - 1]) * avg * dz;
                }
            }
            td.Area = Math.Abs(A);
            td.VerticalCentroid = A > 0 ? M / A : 0;
        }
        return td;
    }

    private static double MaxHalfBreadth(OffsetGrid grid)
    {
        double m = 0;
        int nx = grid.Stations.Length, nz = grid.Waterlines.Length;
        for (int i = 0; i < nx; i++) for (int k = 0; k < nz; k++) m = Math.Max(m, grid.HalfBreadths[i, k]);
        return m;
    }

    private static double[] Linspace(double a, double b, int n)
    {
        var r = new double[n];
        // With one point the step would divide by zero, so the start value is returned; n = 0
        // gives an empty array.
        if (n == 1) { r[0] = a; return r; }
        double step = (b - a) / (n - 1);
        for (int i = 0; i < n; i++) r[i] = a + i * step;
        return r;
    }
}
