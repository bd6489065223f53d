using Rhino.Geometry;

namespace RalvoNix.Rig
{
  /// <summary>One built solid for a rig member, or a hardware panel.</summary>
  public sealed class RigSolid
  {
    public RigMember Member { get; set; }
    public string Name { get; set; }
    public string Layer { get; set; }
    /// <summary>Geometry of the solid, as a Brep.</summary>
    public Brep Geometry { get; set; }
    /// <summary>Diameter (mm).</summary>
    public double DiameterMm { get; set; }
    /// <summary>Where DiameterMm came from.</summary>
    public string SizeSource { get; set; }
    /// <summary>Catalogue spec, else null.</summary>
    public string Spec { get; set; }
    public bool IsHardware { get; set; }
  }
}
