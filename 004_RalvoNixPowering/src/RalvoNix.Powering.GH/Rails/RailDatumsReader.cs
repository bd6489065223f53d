/*
 * Collects the inputs for rail building from a Grasshopper data tree and checks them. Read pulls
 * the hull type, the bottom and transom panels, the solid cutters and the bay surfaces out of
 * branches {0,0}, {0,1}, {0,3} and {0,4}, then passes them to ReadDirect. ReadDirect can also be
 * called without a tree. It requires a bottom panel, takes the chine and keel edges from
 * StepGeometry.Datums and writes progress lines to the caller's log. ForeAftEdges is a separate
 * helper that picks out a bottom panel's lengthwise edges.
 */
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RalvoNix.Common.Gh;
using RalvoNix.Powering.Steps;

namespace RalvoNix.Powering.Rails;

public static class RailDatumsReader
{
    // HHData branch 0 holds the rail datums:
    //   [0,0]     HullType            — Int32
    //   [0,1]     PBox panels         — Brep list (Bottom / Transom)
    //   [0,3]     CutWL Breps         — closed solids
    //   [0,4]     Panel Bays          — Brep list, first face's surface is used
    public static RailDatums Read(
        Brep vessel, GH_Structure<IGH_Goo> hhData, double tol,
        List<string> log, out string error)
    {
        error = null;
        if (hhData == null) { error = "HHData tree is missing."; return null; }

        // PathInt returns 0 when the path is absent, empty or not numeric, so a missing entry
        // reads as hull type 0.
        int hullType = PathInt(hhData, 0, 0);

        Brep bottom = null, transom = null;
        foreach (var g in PathItems(hhData, 0, 1))
        {
            string name = ModelObjectIo.NameOf(g) ?? "";
            var b = ModelObjectIo.BrepOf(g);
            if (b == null) continue;
            // Only the first matching panel is kept. If no starboard "Bottom" panel is found,
            // bottom stays null and ReadDirect reports the error.
            if (bottom == null && name.IndexOf("Bottom", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Starboard copy only — port may be a mirrored duplicate sharing the same name
                if (b.GetBoundingBox(true).Center.Y > 0) bottom = b;
            }
            if (transom == null && name.IndexOf("Transom", StringComparison.OrdinalIgnoreCase) >= 0)
                transom = b;
        }

        List<Brep> cutters = new List<Brep>();
        foreach (var g in PathItems(hhData, 0, 3))
        {
            var b = ModelObjectIo.BrepOf(g);
            // Open breps are dropped here, and ReadDirect filters them again because it can be
            // called directly.
            if (b != null && b.IsSolid) cutters.Add(b);
        }

        // Panel Bays are kept as the underlying surface of their first face.
        List<Surface> bays = new List<Surface>();
        foreach (var g in PathItems(hhData, 0, 4))
        {
            var b = ModelObjectIo.BrepOf(g);
            if (b == null || b.Faces.Count == 0) continue;
            var s = b.Faces[0].UnderlyingSurface();
            // The stored surface is a Duplicate, so it is a separate object from the face inside
            // the tree's Brep. The original is used only when the cast to Surface fails.
            if (s != null) bays.Add(s.Duplicate() as Surface ?? s);
        }

        return ReadDirect(vessel, hullType, bottom, transom, cutters, bays, tol, log, out error);
    }

    // Pure path — everything BuildRails needs, without a GH tree.
    public static RailDatums ReadDirect(
        Brep vessel, int hullType,
        Brep bottomPanel, Brep transomPanel,
        IList<Brep> cutters, IList<Surface> bays,
        double tol, List<string> log, out string error)
    {
        error = null;
        var d = new RailDatums { Vessel = vessel, HullType = hullType };
        // With no vessel, TransomX keeps its default value.
        if (vessel != null) d.TransomX = vessel.GetBoundingBox(true).Max.X;
        log.Add("Hull type: " + d.HullType);

        d.BottomPanel = bottomPanel;
        d.TransomPanel = transomPanel;
        // The bottom panel is checked before the datums step, because StepGeometry.Datums works
        // from it.
        if (d.BottomPanel == null) { error = "No bottom panel supplied."; return null; }
        log.Add("Bottom panel bbox Y=" + d.BottomPanel.GetBoundingBox(true).Center.Y.ToString("0"));

        // Chine / centre edges of the bottom panel
        var hd = StepGeometry.Datums(vessel, d.BottomPanel, tol, log, out error);
        // StepGeometry.Datums has already set error through its out parameter, so returning null
        // passes that message on to the caller.
        if (hd == null) return null;
        d.ChineEdge = hd.Chine;
        d.KeelEdge = hd.Centre;

        if (cutters != null)
            foreach (var b in cutters) if (b != null && b.IsSolid) d.Cutters.Add(b);

        if (bays != null)
            foreach (var s in bays) if (s != null) d.Bays.Add(s.Duplicate() as Surface ?? s);
        // No bays supplied: a single bay covering the whole bottom panel
        if (d.Bays.Count == 0)
        {
            // The fallback bay is the surface under the bottom panel's first face, so rails can
            // still be placed when no bays are supplied.
            var s = d.BottomPanel.Faces[0].UnderlyingSurface();
            if (s != null) d.Bays.Add(s.Duplicate() as Surface);
        }

        for (int i = 0; i < d.Bays.Count; i++)
        {
            var bb = d.Bays[i].GetBoundingBox(true);
            log.Add($"Bay {i}: X {bb.Min.X:0}..{bb.Max.X:0}");
        }
        log.Add($"Bays: {d.Bays.Count}, cutters: {d.Cutters.Count}");
        return d;
    }

    // ---------- tree paths ----------
    static int PathInt(GH_Structure<IGH_Goo> tree, int a, int b)
    {
        var p = new GH_Path(a, b);
        if (!tree.PathExists(p)) return 0;
        var branch = tree.get_Branch(p);
        if (branch == null || branch.Count == 0) return 0;
        var g = branch[0] as IGH_Goo;
        if (g == null) return 0;
        if (g.CastTo<int>(out int i)) return i;
        // Doubles are rounded to the nearest integer, so 2.6 becomes hull type 3.
        if (g.CastTo<double>(out double d)) return (int)Math.Round(d);
        return 0;
    }

    static IEnumerable<IGH_Goo> PathItems(GH_Structure<IGH_Goo> tree, int a, int b)
    {
        var p = new GH_Path(a, b);
        if (!tree.PathExists(p)) yield break;
        var branch = tree.get_Branch(p);
        if (branch == null) yield break;
        foreach (var g in branch)
            if (g is IGH_Goo go) yield return go;
    }

    // ---------- bottom-plate edges that run fore-and-aft ----------
    public static List<Curve> ForeAftEdges(Brep bottom)
    {
        var list = new List<Curve>();
        if (bottom == null) return list;
        foreach (var edge in bottom.Edges)
        {
            var c = edge.DuplicateCurve();
            // Edges shorter than 1 unit are ignored.
            if (c == null || c.GetLength() < 1) continue;
            var t = c.TangentAt(c.Domain.Mid);
            // TangentAt gives a unit vector, so |X| > 0.5 keeps edges within about 60° of the X
            // axis at their mid-parameter. For example, a tangent of (0.6, 0.8, 0) is kept and
            // (0.4, 0.9, 0.17) is not.
            if (Math.Abs(t.X) > 0.5) list.Add(c);
        }
        // The edges are ordered from lowest to highest by the Z of their length midpoint.
        list.Sort((a, b) => Mid(a).Z.CompareTo(Mid(b).Z));
        return list;
    }

    static Point3d Mid(Curve c) => c.PointAtNormalizedLength(0.5);
}
