/*
 * Data holders for the rail build output: one curve per rail tagged with its bay, rail index and
 * height, plus the resulting hull, the vessel, message lists and a solid flag.
 */
using Rhino;
using Rhino.Geometry;

namespace RalvoNix.Powering.Rails;

public sealed class RailCurveItem
{
    public int BayIndex, RailIndex;         // 0-based
    public double HeightMm;
    public Curve Curve;
}

public sealed class RailBuildResult
{
    public Brep VesselPassthrough;
    public Brep RailedHull;
    public List<RailCurveItem> Curves = new();
    public List<string> Messages = new();
    public List<string> Warnings = new();
    public List<string> SkippedRails = new();
    public bool Solid;
}
