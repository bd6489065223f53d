using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Rig
{
  /// <summary>
  /// The named attachment points, normalised by case and spaces so "MastHead" == "Mast head" ==
  /// "mast_head" == " Mast  Head". Built from a named-point map — the caller does the name parsing; this just indexes it.
  /// </summary>
  public sealed class RigPoints
  {
    public const string MastHeadName = "Mast head";
    public const string MastCollarName = "Mast Collar";
    public const string GooseneckName = "Gooseneck";
    public const string MainClewName = "Mains'l Clew";
    public const string ForeHeadName = "Fores'l Head";
    public const string ForeTackName = "Fores'l Tack";
    public const string ForeClewName = "Fores'l Clew";
    public const string BackstayChainplateName = "Backstay ChainPl";
    public const string ShroudChainplateName = "Shroud ChainPl";
    public const string StaysailTackName = "Stays'l tack";
    public const string StaysailClewName = "Stays'l clew";

    /// <summary>The names every model must provide — nothing buildable without them.</summary>
    public static readonly string[] Required =
    {
      MastHeadName, MastCollarName, GooseneckName, MainClewName, ForeTackName, BackstayChainplateName, ShroudChainplateName
    };

    private readonly Dictionary<string, Point3d> _byKey = new Dictionary<string, Point3d>(StringComparer.Ordinal);

    public Point3d MastHead { get { return Get(MastHeadName); } }
    public Point3d MastCollar { get { return Get(MastCollarName); } }
    public Point3d Gooseneck { get { return Get(GooseneckName); } }
    public Point3d MainClew { get { return Get(MainClewName); } }
    public Point3d ForeHead { get { return Get(ForeHeadName); } }
    public Point3d ForeTack { get { return Get(ForeTackName); } }
    public Point3d ForeClew { get { return Get(ForeClewName); } }
    public Point3d BackstayChainplate { get { return Get(BackstayChainplateName); } }
    public Point3d ShroudChainplate { get { return Get(ShroudChainplateName); } }
    public Point3d StaysailTack { get { return Get(StaysailTackName); } }
    public Point3d StaysailClew { get { return Get(StaysailClewName); } }

    public bool Has(string name) { return _byKey.ContainsKey(Key(name)); }

    public Point3d Get(string name)
    {
      Point3d p;
      return _byKey.TryGetValue(Key(name), out p) ? p : Point3d.Unset;
    }

    /// <summary>
    /// Strict build from a named-point set: invalid points are skipped, duplicates noted;
    /// the missing Required set is reported. Returns null when any Required point is absent.
    /// </summary>
    public static RigPoints From(IEnumerable<KeyValuePair<string, Point3d>> named, IList<string> messages)
    {
      RigPoints p = FromAny(named, messages);
      List<string> missing = new List<string>();
      foreach (string name in Required) if (!p.Has(name)) missing.Add(name);
      if (missing.Count > 0)
      {
        if (messages != null)
          messages.Add("Missing rig points on G-rig-pts: " + string.Join(", ", missing) + ". Name the points exactly like this.");
        return null;
      }
      return p;
    }

    /// <summary>Lenient build — whatever is present, no Required check.</summary>
    public static RigPoints FromAny(IEnumerable<KeyValuePair<string, Point3d>> named, IList<string> messages)
    {
      RigPoints p = new RigPoints();
      if (named != null)
        foreach (KeyValuePair<string, Point3d> kv in named)
        {
          if (string.IsNullOrWhiteSpace(kv.Key)) continue;
          if (!kv.Value.IsValid) continue;
          string k = Key(kv.Key);
          if (p._byKey.ContainsKey(k))
          { if (messages != null) messages.Add("Rig point '" + kv.Key + "' appears twice - the first is used."); continue; }
          p._byKey[k] = kv.Value;
        }
      return p;
    }

    /// <summary>Normalised lookup key: lower-case letters and digits only, so "Mast head" == "MastHead" == "mast_head" == " Mast  Head".</summary>
    public static string Key(string name)
    {
      if (string.IsNullOrEmpty(name)) return "";
      System.Text.StringBuilder sb = new System.Text.StringBuilder(name.Length);
      foreach (char c in name) if (char.IsLetterOrDigit(c)) sb.Append(Char.ToLowerInvariant(c));
      return sb.ToString();
    }
  }
}
