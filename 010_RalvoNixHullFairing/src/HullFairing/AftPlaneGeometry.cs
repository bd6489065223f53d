using Rhino.Geometry;

namespace RalvoNix.HullFairing;

/// <summary>Result of snapping the C columns onto the aft vertical plane.</summary>
public struct AftPlaneResult {
    /// <summary>The fitted plane.</summary>
    public Plane Plane;
    /// <summary>The snapped columns.</summary>
    public Point3d[] Snapped;
    /// <summary>X of the plane.</summary>
    public double PlaneX;
    /// <summary>Worst |ΔX| any column was moved.</summary>
    public double MaxDrift;
}
