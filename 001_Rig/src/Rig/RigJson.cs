using System;
using System.Collections.Generic;
using System.Text;
using Rhino.Geometry;
using RalvoNix.Engineering;

namespace RalvoNix.Rig
{
  /// <summary>
  /// RigFrm output → JSON, and the inbound "concept" forms where the author's own tiny numbers live.
  ///
  /// The frame document is the hand-off from the model to the axial-force workstream (buckling, foundation
  /// loads): a stable, self-describing JSON object. It round-trips
  /// (WriteFrame → TryReadFrame) so a later script can resize a frame without rebuilding the stick figures.
  ///
  /// Concept forms - both OPTIONAL, lists of JSON strings:
  ///
  ///   Sizes (diameter, and the spec when one is known):
  ///     {"member": "Spreader[1]", "dia": 40, "spec": "TI-40.7", "source": "lift"}
  ///     {"group":  "Backstay",     "dia": 22, "source": "eigenfrequency"}      // applies to every member of group
  ///   "load" (kN), "sf" (safety factor) and "scale" are accepted and recorded as the input basis.
  /// </summary>
  public static class RigJson
  {
    // ---------------------------------------------------------------- frame out -----

    /// <summary>The rig-frame/1 document. Deterministic ordering: nodes then members, creation order.</summary>
    public static string WriteFrame(RigFrame frame)
    {
      var sb = new StringBuilder();
      sb.Append("{\n");
      sb.Append("  \"schema\": ").Append(MiniJson.Quote("rig-frame/1")).Append(",\n");
      sb.Append("  \"spreaders\": ").Append(frame.Spreaders).Append(",\n");
      sb.Append("  \"mast_section\": {\"length_mm\": ")
        .Append(MiniJson.N(frame.MastLengthMm, "0.###")).Append(", \"width_mm\": ")
        .Append(MiniJson.N(frame.MastWidthMm, "0.###")).Append(", \"crane_length_mm\": ")
        .Append(MiniJson.N(frame.CraneLengthMm, "0.###")).Append("},\n");
      var mp = frame.Mirror;
      sb.Append("  \"mirror\": {\"origin\": ").Append(Xyz(mp.Origin))
        .Append(", \"x\": ").Append(Xyz(new Point3d(mp.XAxis)))
        .Append(", \"y\": ").Append(Xyz(new Point3d(mp.YAxis))).Append("},\n");

      sb.Append("  \"nodes\": [");
      for (int i = 0; i < frame.Nodes.Count; i++)
      {
        RigNode n = frame.Nodes[i];
        sb.Append(i == 0 ? "\n" : ",\n");
        sb.Append("    {\"id\": ").Append(MiniJson.Quote(n.Id))
          .Append(", \"role\": ").Append(MiniJson.Quote(n.Role))
          .Append(", \"xyz\": ").Append(Xyz(n.Point)).Append("}");
      }
      sb.Append("\n  ],\n");

      sb.Append("  \"members\": [");
      for (int i = 0; i < frame.Members.Count; i++)
      {
        RigMember m = frame.Members[i];
        sb.Append(i == 0 ? "\n" : ",\n");
        sb.Append("    {\"id\": ").Append(MiniJson.Quote(m.Id))
          .Append(", \"type\": ").Append(MiniJson.Quote(m.Type))
          .Append(", \"group\": ").Append(MiniJson.Quote(m.Group))
          .Append(", \"side\": ").Append(MiniJson.Quote(m.Side))
          .Append(", \"start\": ").Append(MiniJson.Quote(m.StartNode))
          .Append(", \"end\": ").Append(MiniJson.Quote(m.EndNode))
          .Append(", \"length_mm\": ").Append(MiniJson.N(m.LengthMm, "0.0"))
          .Append(", \"layer\": ").Append(MiniJson.Quote(m.Layer));
        // Centreline: straight on straight legs, the NURBS control points otherwise.
        // A consumer that ignores it gets the chord - that's what `length_mm` is for.
        AppendCentreline(sb, m.Centreline);
        sb.Append("}");
      }
      sb.Append("\n  ]\n}");
      return sb.ToString();
    }

    /// <summary>Emit the member curve as compact JSON: a single "points" array, plus "degree" when NURBS.</summary>
    private static void AppendCentreline(StringBuilder sb, Curve c)
    {
      if (c == null) return;
      if (c.IsLinear(1e-6)) { sb.Append(", \"points\": [").Append(Xyz(c.PointAtStart)).Append(", ").Append(Xyz(c.PointAtEnd)).Append("]"); return; }
      NurbsCurve nc = c.ToNurbsCurve();
      sb.Append(", \"degree\": ").Append(nc.Degree).Append(", \"points\": [");
      for (int i = 0; i < nc.Points.Count; i++)
      {
        if (i > 0) sb.Append(", ");
        sb.Append(Xyz(nc.Points[i].Location));
      }
      sb.Append("]");
    }

    /// <summary>Read a frame document back - used to initialise a frame, or to re-check a previously edited one.</summary>
    public static bool TryReadFrame(string json, out RigFrame frame, out string error)
    {
      frame = null;
      object root;
      if (!MiniJson.TryParse(json, out root, out error)) { error = "Frame is not JSON: " + error; return false; }
      Dictionary<string, object> obj = MiniJson.AsObject(root);
      if (obj == null || MiniJson.Str(obj, "schema") != "rig-frame/1")
      { error = "Frame is not a rig-frame/1 JSON. Wire RigFrm's Frame output."; return false; }

      RigFrame f = new RigFrame();
      f.Spreaders = (int)MiniJson.Num(obj, "spreaders", 0);

      object sec;
      if (obj.TryGetValue("mast_section", out sec))
      {
        Dictionary<string, object> d = sec as Dictionary<string, object>;
        if (d != null)
        {
          f.MastLengthMm = MiniJson.Num(d, "length_mm", 0);
          f.MastWidthMm = MiniJson.Num(d, "width_mm", 0);
          f.CraneLengthMm = MiniJson.Num(d, "crane_length_mm", 0);
        }
      }
      object mirr;
      if (obj.TryGetValue("mirror", out mirr))
      {
        Dictionary<string, object> d = mirr as Dictionary<string, object>;
        if (d != null)
        {
          Point3d o = ReadXyz(d.TryGetValue("origin", out sec) ? sec : null);
          Point3d x = ReadXyz(d.TryGetValue("x", out sec) ? sec : null);
          Point3d y = ReadXyz(d.TryGetValue("y", out sec) ? sec : null);
          if (o.IsValid && x.IsValid && y.IsValid) f.Mirror = new Plane(o, new Vector3d(x), new Vector3d(y));
        }
      }
      object nodes;
      if (obj.TryGetValue("nodes", out nodes))
      {
        List<object> list = nodes as List<object>;
        if (list != null)
          foreach (object o in list)
          {
            Dictionary<string, object> d = MiniJson.AsObject(o);
            if (d == null) continue;
            object xyz;
            f.AddNode(MiniJson.Str(d, "id"), MiniJson.Str(d, "role"),
                      ReadXyz(d.TryGetValue("xyz", out xyz) ? xyz : null));
          }
      }
      object mems;
      if (obj.TryGetValue("members", out mems))
      {
        List<object> list = mems as List<object>;
        if (list != null)
          foreach (object o in list)
          {
            Dictionary<string, object> d = MiniJson.AsObject(o);
            if (d == null) continue;
            f.Members.Add(new RigMember
            {
              Id = MiniJson.Str(d, "id"),
              Type = MiniJson.Str(d, "type"),
              Group = MiniJson.Str(d, "group"),
              Side = MiniJson.Str(d, "side") ?? "S",
              StartNode = MiniJson.Str(d, "start"),
              EndNode = MiniJson.Str(d, "end"),
              Layer = MiniJson.Str(d, "layer"),
              Centreline = ReadCentreline(d)
            });
          }
      }
      frame = f;
      return true;
    }

    /// <summary>Rebuild the member curve: the NURBS when the document carries one, else the chord.</summary>
    private static Curve ReadCentreline(Dictionary<string, object> m)
    {
      object pts;
      if (!m.TryGetValue("points", out pts)) return null;
      List<object> arr = pts as List<object>;
      if (arr == null || arr.Count < 2) return null;
      List<Point3d> cps = new List<Point3d>(arr.Count);
      foreach (object o in arr) { Point3d p = ReadXyz(o); if (p.IsValid) cps.Add(p); }
      if (cps.Count < 2) return null;

      int degree = (int)MiniJson.Num(m, "degree", 1);
      if (degree <= 1 || cps.Count == 2) return new LineCurve(cps[0], cps[cps.Count - 1]);
      NurbsCurve nc = NurbsCurve.Create(false, Math.Min(degree, cps.Count - 1), cps);
      return nc;
    }

    // ---------------------------------------------------------------- sizes in -------

    /// <summary>
    /// The "Sizes" wire. Each item is a JSON object or an array of objects. Returns one entry per
    /// recognised row; unknown keys are ignored, malformed rows are skipped with a note.
    /// </summary>
    public static List<MemberSize> ReadSizes(IEnumerable<string> jsons, IList<string> messages)
    {
      List<MemberSize> rows = new List<MemberSize>();
      if (jsons == null) return rows;
      int idx = 0;
      foreach (string s in jsons)
      {
        idx++;
        if (string.IsNullOrWhiteSpace(s)) continue;
        object root;
        string e;
        if (!MiniJson.TryParse(s, out root, out e))
        { if (messages != null) messages.Add("Sizes item " + (idx - 1) + " is not JSON: " + e); continue; }
        CollectSizes(root, rows, messages);
      }
      return rows;
    }

    private static void CollectSizes(object node, List<MemberSize> rows, IList<string> messages)
    {
      List<object> list = node as List<object>;
      if (list != null) { foreach (object o in list) CollectSizes(o, rows, messages); return; }
      Dictionary<string, object> d = MiniJson.AsObject(node);
      if (d == null) return;

      MemberSize row = new MemberSize
      {
        Member = MiniJson.Str(d, "member"),
        Group = MiniJson.Str(d, "group"),
        DiameterMm = MiniJson.Num(d, "dia", 0),
        Spec = MiniJson.Str(d, "spec"),
        Source = MiniJson.Str(d, "source") ?? "manual",
        LoadKn = MiniJson.Num(d, "load", double.NaN),
        SafetyFactor = MiniJson.Num(d, "sf", double.NaN),
        Scale = MiniJson.Num(d, "scale", double.NaN)
      };
      if (string.IsNullOrWhiteSpace(row.Member) && string.IsNullOrWhiteSpace(row.Group))
      { if (messages != null) messages.Add("Sizes row has neither \"member\" nor \"group\" - skipped."); return; }
      if (row.DiameterMm < 0) { if (messages != null) messages.Add("Sizes row for " + (row.Member ?? row.Group) + " has a negative dia - skipped."); return; }
      rows.Add(row);
    }

    /// <summary>Which size applies to this member: exact member wins over group.</summary>
    public static MemberSize Resolve(RigMember member, IList<MemberSize> rows)
    {
      if (rows == null || member == null) return null;
      foreach (MemberSize r in rows)
        if (r.DiameterMm > 0 && string.Equals(r.Member, member.Id, StringComparison.OrdinalIgnoreCase)) return r;
      foreach (MemberSize r in rows)
        if (r.DiameterMm > 0 && string.IsNullOrWhiteSpace(r.Member) &&
            string.Equals(r.Group, member.Group, StringComparison.OrdinalIgnoreCase)) return r;
      return null;
    }

    // ---------------------------------------------------------------- helpers --------

    private static string Xyz(Point3d p)
    {
      return "[" + MiniJson.N(p.X, "0.###") + ", " + MiniJson.N(p.Y, "0.###") + ", " + MiniJson.N(p.Z, "0.###") + "]";
    }

    private static Point3d ReadXyz(object v)
    {
      List<object> a = v as List<object>;
      if (a == null || a.Count < 3) return Point3d.Unset;
      return new Point3d(MiniJson.ToDouble(a[0], 0), MiniJson.ToDouble(a[1], 0), MiniJson.ToDouble(a[2], 0));
    }
  }
}
