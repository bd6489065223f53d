using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Rig
{
  /// <summary>
  /// Swept profiles — one per role; any number of headstay profiles, the first being the headstay.
  /// </summary>
  public sealed class RigSections
  {
    public Brep Mast { get; set; }
    public Brep Boom { get; set; }
    public Brep Spreader { get; set; }
    private readonly List<Brep> _headstays = new List<Brep>();
    public IList<Brep> Headstays { get { return _headstays; } }

    public Brep Headstay
    {
      get { return _headstays.Count > 0 ? _headstays[0] : null; }
      set { _headstays.Clear(); if (value != null) _headstays.Add(value); }
    }

    public void AddHeadstay(Brep section) { if (section != null && !_headstays.Contains(section)) _headstays.Add(section); }

    /// <summary>Bounding-box X extent → swept LENGTH along the member; Y extent → WIDTH across it.</summary>
    public static void Size(Brep section, out double lengthMm, out double widthMm)
    {
      lengthMm = widthMm = 0;
      if (section == null) return;
      BoundingBox bb = section.GetBoundingBox(true);
      lengthMm = bb.Max.X - bb.Min.X;
      widthMm = bb.Max.Y - bb.Min.Y;
    }
  }
}
