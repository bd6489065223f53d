/*
 * Builds the step geometry for a planing hull in Rhino. Datums measures the waterline from the Z =
 * 0 section and sorts the bottom panel's edges into transom, chine and centre rails. For each
 * step, Curves builds a swept arc, trims it at the chine wall and finds where the riser meets the
 * bottom. Leads must then run once for the chine and once for the centre over the whole step list,
 * because it splits each rail at every step and the transom. Cutter needs both leads and the top
 * arc, and turns them into a closed, optionally filleted cutter solid. The public flags are shared
 * static state that affects every call.
 */
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalvoNix.Powering.Steps
{
    /// <summary>
    /// Port of dat0427-122.gh steps: bottom datums, then per step the riser pair and step curve
    /// (Set Step Curves, 0427), chine/centre leads (0430), recessed cutter panel (0405).
    /// </summary>
    public static class StepGeometry
    {
        /// <summary>Legacy Grasshopper lead-in behaviour, forced on by default.</summary>
        public static bool LegacyLeadIn = true;
        /// <summary>Legacy Grasshopper behaviour, forced on by default.</summary>
        public static bool LegacyKlugeOffset = true;
        /// <summary>
        /// VerticalWall moves the rail down by this amount and extrudes it up by twice this amount,
        /// so the wall spans ±2000 mm in Z around the rail.
        /// </summary>
        const double VerticalReach = 2000;    // legacy GlobalVariables 'Vertical'
        /// <summary>
        /// Sets the length of the riser slide vector and the +Y width of the chine extension strip
        /// in Cutter.
        /// </summary>
        const double RiserDepth = 500;        // legacy GlobalVariables 'RiserLength'
        /// <summary>
        /// The step arc is extended this far past its chine end so that it can cross the chine
        /// wall.
        /// </summary>
        const double ArcExtension = 200;      // legacy GlobalVariables 'Extend'
        /// <summary>
        /// Leads extends every step curve and the transom by this much at both ends, as straight
        /// lines, so that each one reaches the rail wall.
        /// </summary>
        const double NetworkExtension = 300;  // legacy grSteps.cs Curve Network extension
        const double ChineSideReach = 500;    // legacy Panel.cs stepSection extension

        // ---------- datums ----------

        /// <summary>
        /// Port of the 0427 "old Method" datum block: section at Z=0 for LWL, bottom-panel edges
        /// sorted into chine, centre and transom curves.
        /// </summary>
        public static HullDatums Datums(Brep vessel, Brep bottom, double tol, List<string> log, out string error)
        {
            error = null;
            // Only the first face of the bottom brep supplies the surface.
            var d = new HullDatums { Vessel = vessel, Bottom = bottom, BottomSrf = bottom.Faces[0].UnderlyingSurface() };

            Curve[] secs;
            Point3d[] pts;
            // The X extent across all section pieces gives the waterline start and length, e.g.
            // pieces from X = -200 to X = 11800 give X0 = -200 and Lwl = 12000.
            Intersection.BrepPlane(vessel, Plane.WorldXY, tol, out secs, out pts);
            if (secs == null || secs.Length == 0) { error = "Vessel has no section at Z = 0 (DWL)."; return null; }
            var bb = BoundingBox.Empty;
            foreach (var c in secs) bb.Union(c.GetBoundingBox(true));
            d.X0 = bb.Min.X;
            d.Lwl = bb.Max.X - bb.Min.X;

            // bottom panel: transom is the aftmost edge, chine the highest of the rest, centre the lowest
            var edges = bottom.Edges.Select(e => ((Curve)e).DuplicateCurve()).ToList();
            // Transom, chine and centre must be three distinct edges; with exactly three edges,
            // two remain once the transom is removed.
            if (edges.Count < 3) { error = "Bottom panel needs 3 edges (centre, chine, transom); has " + edges.Count + "."; return null; }
            // Sorting by midpoint X puts the edge with the largest X last, and that edge is taken
            // as the transom.
            edges.Sort((a, b) => Mid(a).X.CompareTo(Mid(b).X));
            d.Transom = edges[edges.Count - 1];
            // The highest remaining midpoint becomes the chine and the lowest the centre; with
            // more than three edges, the ones in between are ignored.
            var rest = edges.Take(edges.Count - 1).OrderByDescending(c => Mid(c).Z).ToList();
            // Chine and centre are oriented to run toward increasing X.
            d.Chine = StemToTransom(rest[0]);
            d.Centre = StemToTransom(rest[rest.Count - 1]);
            log.Add($"LWL {d.Lwl:0} mm from X {d.X0:0}; bottom edges {edges.Count}");
            return d;
        }

        // ---------- per-step curves ----------

        public static StepParts Curves(HullDatums d, StepSpec s, StepGeneral g, int index, double tol, out string error)
        {
            error = null;
            var p = new StepParts { Index = index };
            // Example: Lwl 12000, PctLwlAft 40 and X0 -200 give a station at X = 4600.
            p.StationX = d.Lwl * s.PctLwlAft / 100.0 + d.X0;

            // A plane with normal along X gives a transverse cut, and the longest joined piece is
            // used.
            var section = Section(d.Bottom, new Plane(new Point3d(p.StationX, 0, 0), Vector3d.XAxis), tol);
            if (section == null) { error = $"No bottom section at step {index + 1} (X {p.StationX:0})."; return null; }
            // The section is oriented from lower to higher Y, so "aft" is the low-Y end and
            // "forward" is the high-Y end.
            if (section.PointAtStart.Y > section.PointAtEnd.Y) section.Reverse();
            var aft = section.PointAtStart;
            var forward = section.PointAtEnd;

            // 0427 "Set Step Curves"
            var dir = section.TangentAtStart;
            // The start tangent is rotated about Z by the negative sweep angle, e.g. SweepDeg 10
            // gives -0.1745 rad.
            dir.Rotate(-s.SweepDeg * Math.PI / 180.0, Vector3d.ZAxis);
            // The centreline point is raised by DistClZ; the chine point is moved by DistChXmm in
            // X and DistChZ in Z.
            var clPoint = aft + new Vector3d(0, 0, s.DistClZ);
            var chPoint = forward + new Vector3d(s.DistChXmm, 0, s.DistChZ);
            // The arc starts at clPoint, leaves along dir and ends at chPoint.
            var arc = new ArcCurve(new Arc(clPoint, dir, chPoint));
            // If the arc-style extension fails, the unextended arc is kept.
            p.StepArc = arc.Extend(CurveEnd.End, ArcExtension, CurveExtensionStyle.Arc) ?? arc;

            var wall = VerticalWall(d.Chine);
            double t;
            // Among all the wall crossings, the one nearest the chine curve is taken as the trim
            // parameter.
            if (!HitNearRail(p.StepArc, wall, d.Chine, tol, out t)) { error = $"Step {index + 1} arc does not reach the chine."; return null; }
            // A hit within 1e-9 of the arc start would leave a zero-length piece, so it yields
            // null and an error.
            Curve topArc = t > p.StepArc.Domain.Min + 1e-9 ? p.StepArc.Trim(p.StepArc.Domain.Min, t) : null;
            if (topArc == null) { error = $"Step {index + 1} arc meets the chine wall at its start; nothing left to trim."; return null; }
            p.TopArc = PlusY(topArc);

            // 0427 RiserBase: riser curve followed to the bottom, longest wins
            var slide = RiserVector(g.RiserAngleDeg);
            Curve[] riserCurves;
            Point3d[] ip;
            // The top arc is extruded along the riser vector and cut against the bottom brep; the
            // resulting pieces are joined at ten times the tolerance.
            Intersection.BrepBrep(Surface.CreateExtrusion(p.TopArc, slide).ToBrep(), d.Bottom, tol, out riserCurves, out ip);
            var joined = riserCurves != null && riserCurves.Length > 0 ? Curve.JoinCurves(riserCurves, tol * 10) : null;
            if (joined == null || joined.Length == 0) { error = $"Step {index + 1} riser does not meet the bottom."; return null; }
            // The longest joined curve is kept and oriented toward +Y.
            p.RiserBase = PlusY(joined.OrderByDescending(c => c.GetLength()).First());
            return p;
        }

        public static Vector3d RiserVector(double riserAngleDeg)
        {
            // Gives a 500 mm downward vector rotated about Y: 0° gives (0, 0, -500), and 10° gives
            // about (-86.8, 0, -492.4).
            var v = new Vector3d(0, 0, -RiserDepth);
            v.Rotate(riserAngleDeg * Math.PI / 180.0, Vector3d.YAxis);
            return v;
        }

        // ---------- 0430: lead-in/lead-out on a rail ----------

        /// <summary>
        /// Port of 0430 grastep: split the rail at every step curve and the transom, then fit a
        /// cubic from each step's cutter point to the end of the following rail segment, with
        /// handles weighted by segment length * LeadIn and LeadOut.
        /// </summary>
        public static bool Leads(HullDatums d, List<StepParts> steps, List<StepSpec> specs, bool chine, double tol, out string error)
        {
            error = null;
            int n = steps.Count;
            // The chine rail or the centre rail is selected, and its ±2000 mm wall is used for all
            // hits.
            var rail = chine ? d.Chine : d.Centre;
            var wall = VerticalWall(rail);

            // every step curve, then the transom
            var raw = steps.Select(s => s.StepArc).Concat(new[] { d.Transom }).ToList();
            // Each list holds one entry per step curve plus the transom, in that order: the wall
            // hit point, and the rail parameter nearest to it.
            var cuts = new List<Point3d>();
            var tsAll = new List<double>();
            foreach (var c in raw)
            {
                var net = c.Extend(CurveEnd.Both, NetworkExtension, CurveExtensionStyle.Line) ?? c;
                double t;
                if (!HitNearRail(net, wall, rail, tol, out t)) { error = $"{(chine ? "Chine" : "Centre")} wall missed by a step curve."; return false; }
                var pt = net.PointAt(t);
                cuts.Add(pt);
                double tr;
                rail.ClosestPoint(pt, out tr);
                tsAll.Add(tr);
            }
            // Parameters within 1e-6 of either rail end are dropped so the split has no
            // zero-length end pieces; the rest are sorted ascending.
            var uniq = tsAll.Where(t => t > rail.Domain.Min + 1e-6 && t < rail.Domain.Max - 1e-6).OrderBy(t => t).ToList();
            var seg = uniq.Count > 0 ? rail.Split(uniq) : new[] { rail };
            // n steps plus the transom give n + 1 cuts, but n + 1 segments are expected, so the
            // transom hit must fall at the rail end and be dropped. Example: with 2 steps, 2
            // interior parameters give 3 segments.
            if (seg == null || seg.Length != n + 1) { error = $"Rail split gave {(seg == null ? 0 : seg.Length)} segments, expected {n + 1}."; return false; }

            for (int i = 0; i < n; i++)
            {
                // seg[0] runs from the rail start to the first step, and seg[i + 1] is the piece
                // aft of step i.
                var keep = seg[i + 1];
                // The lead starts at the wall hit, which may be off the rail, and ends at the end
                // of the segment.
                var p0 = cuts[i];
                var p1 = keep.PointAtEnd;
                var tanIn = keep.TangentAtStart;
                // In the legacy mode, the handle takes the next step's segment length and LeadIn;
                // for the last step, Math.Min clamps to its own. Example: n = 3 and i = 0 uses
                // seg[2] and specs[1], while i = 2 uses seg[3] and specs[2].
                var a = LegacyLeadIn ? seg[Math.Min(i + 1, n - 1) + 1].GetLength() * specs[Math.Min(i + 1, n - 1)].LeadIn
                                     : keep.GetLength() * specs[i].LeadIn;
                var h0 = tanIn * a;
                // The end handle points back along the reversed end tangent. Example: segment
                // length 2000 and LeadIn 0.3 give handles of 600 and 1400 in non-legacy mode.
                var h1 = -keep.TangentAtEnd * (keep.GetLength() * specs[i].LeadOut);
                // Four control points at degree 3 make a single cubic span.
                var cage = NurbsCurve.Create(false, 3, new[] { p0, p0 + h0, p1 + h1, p1 });
                if (chine) steps[i].ChineLead = cage; else steps[i].CentreLead = cage;
            }
            return true;
        }

        // ---------- 0405: top face, mirror, volume ----------

        /// <summary>
        /// Port of 0405 Panel: Edge Surface over (chine lead, top arc, centre lead, aft edge)
        /// -> mirrored face -> keel strip and chine extension -> join -> shift along the riser
        /// -> closed volume -> fillet.
        /// </summary>
        public static bool Cutter(StepParts p, Curve aftEdge, StepGeneral g, double tol, List<string> log, out string error)
        {
            error = null;
            var tag = $"Step {p.Index + 1}: ";
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The boundary order is chine lead, top arc, centre lead, aft edge; both leads must
            // already be set by Leads.
            var top = Brep.CreateEdgeSurface(new[] { p.ChineLead, p.TopArc, p.CentreLead, aftEdge });
            if (top == null) { error = tag + "recessed panel (Edge Surface) failed."; return false; }
            p.Panel = top.Faces[0].UnderlyingSurface();
            // The mirror across the world ZX plane negates Y.
            var mirror = Transform.Mirror(Plane.WorldZX);
            var slide = RiserVector(g.RiserAngleDeg);

            // Each edge is matched by the brep edge nearest to the curve's mid-length point, then
            // duplicated.
            var chineEdge = EdgeNear(top, p.ChineLead);
            var centreEdge = EdgeNear(top, p.CentreLead);
            var botMirror = top.DuplicateBrep(); botMirror.Transform(mirror);
            var centreMirror = centreEdge.DuplicateCurve(); centreMirror.Transform(mirror);
            // A straight loft between the centre edge and its mirror closes the gap across the
            // centreline.
            var bottomPanel = Brep.CreateFromLoft(new[] { centreMirror, centreEdge }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            // The chine edge is extruded 500 mm in +Y; its mirror copy covers -Y.
            var keel = Surface.CreateExtrusion(chineEdge, new Vector3d(0, RiserDepth, 0));
            if (bottomPanel == null || bottomPanel.Length == 0 || keel == null) { error = tag + "keel strip or chine extension failed."; return false; }
            var keelBrep = keel.ToBrep();
            var keelMirror = keelBrep.DuplicateBrep(); keelMirror.Transform(mirror);

            // All five pieces must join into exactly one brep before it is thickened.
            var faces = Brep.JoinBreps(new[] { top, botMirror, bottomPanel[0], keelBrep, keelMirror }, tol);
            if (faces == null || faces.Length != 1) { error = tag + $"top faces joined into {(faces == null ? 0 : faces.Length)} pieces, expected 1."; return false; }

            var skins = new List<Brep> { faces[0] };
            // A copy moved along the riser vector forms the opposite skin. Each outer naked edge,
            // extruded along the same vector, forms a side wall, and all of them join into the
            // solid.
            var upper = faces[0].DuplicateBrep(); upper.Translate(slide);
            skins.Add(upper);
            foreach (var rim in faces[0].DuplicateNakedEdgeCurves(true, false))
            {
                var strip = Surface.CreateExtrusion(rim, slide);
                if (strip != null) skins.Add(strip.ToBrep());
            }
            var cutter = Brep.JoinBreps(skins, tol);
            // The message reports the naked-edge count, or -1 when the join gave other than one
            // piece.
            if (cutter == null || cutter.Length != 1 || !cutter[0].IsSolid)
            {
                error = tag + "cutter faces did not join into one closed solid ("
                      + (cutter == null ? 0 : cutter.Length) + " pieces, "
                      + (cutter != null && cutter.Length == 1 ? cutter[0].Edges.Count(e => e.Valence == EdgeAdjacency.Naked) : -1) + " open edges).";
                return false;
            }
            var vol = Outward(cutter[0]);
            var tJoin = clock.ElapsedMilliseconds;
            var filletLog = "none";
            // Fillet edges: the top arc, its mirror, and the edge nearest the midpoint of their
            // start points. If all three fail, only the two arcs are tried; if that also fails,
            // the cutter stays sharp without an error.
            if (g.RadiusMm > 0)
            {
                var sternArc = p.TopArc.DuplicateCurve(); sternArc.Transform(mirror);
                int ie = EdgeIndexNear(vol, p.TopArc), im = EdgeIndexNear(vol, sternArc), ik = EdgeIndexNear(vol, 0.5 * (p.TopArc.PointAtStart + sternArc.PointAtStart));
                var radii = new[] { g.RadiusMm, g.RadiusMm, g.RadiusMm };
                var parts = Brep.CreateFilletEdges(vol, new[] { ie, ik, im }, radii, radii, BlendType.Fillet, RailType.RollingBall, tol);
                if (parts != null && parts.Length > 0 && parts[0].IsSolid) { vol = Outward(parts[0]); filletLog = "ok, continuous across keel"; }
                else
                {
                    parts = Brep.CreateFilletEdges(vol, new[] { ie, im }, new[] { g.RadiusMm, g.RadiusMm }, new[] { g.RadiusMm, g.RadiusMm }, BlendType.Fillet, RailType.RollingBall, tol);
                    if (parts != null && parts.Length > 0 && parts[0].IsSolid) { vol = Outward(parts[0]); filletLog = "ok, arcs only (keel notch)"; } else filletLog = "FAILED, left sharp";
                }
            }
            var bb = vol.GetBoundingBox(true);
            // The bounding box must straddle Y = 0, or the cutter is rejected.
            if (bb.Min.Y >= 0 || bb.Max.Y <= 0) { error = tag + "cutter does not span the centreline."; return false; }
            p.Cutter = vol;
            // Dividing by 1e9 converts mm³ to m³.
            log.Add($"{tag}cutter joined {tJoin} ms, fillet {filletLog} ({clock.ElapsedMilliseconds - tJoin} ms), volume {vol.GetVolume() / 1e9:0.000} m3, {vol.Faces.Count} faces");
            return true;
        }

        /// <summary>
        /// Returns the distance from q to the nearest point on the edge curve.
        /// </summary>
        static double DistToEdge(BrepEdge e, Point3d q)
        {
            double t;
            ((Curve)e).ClosestPoint(q, out t);
            return ((Curve)e).PointAt(t).DistanceTo(q);
        }

        static int EdgeIndexNear(Brep b, Curve c) => EdgeIndexNear(b, c.PointAtNormalizedLength(0.5));

        /// <summary>
        /// Scans every edge and returns the index of the one nearest to q.
        /// </summary>
        static int EdgeIndexNear(Brep b, Point3d q) => b.Edges.OrderBy(e => DistToEdge(e, q)).First().EdgeIndex;

        /// <summary>
        /// Returns a copy, so changes by the caller leave the brep untouched.
        /// </summary>
        static Curve EdgeNear(Brep b, Curve c) => ((Curve)b.Edges[EdgeIndexNear(b, c)]).DuplicateCurve();

        // ---------- helpers ----------

        public static Point3d Mid(Curve c) => c.PointAtNormalizedLength(0.5);

        static Surface VerticalWall(Curve rail)
        {
            var c = rail.DuplicateCurve(); c.Translate(0, 0, -VerticalReach);
            return Surface.CreateExtrusion(c, new Vector3d(0, 0, 2 * VerticalReach));
        }

        // Orient a bottom edge from stem to transom.
        static Curve StemToTransom(Curve c) { if (c.PointAtStart.X > c.PointAtEnd.X) c.Reverse(); return c; }

        /// <summary>
        /// The curve is reversed in place when its tangent at mid-length has Y ≤ 0, and the same
        /// object is returned; null passes through.
        /// </summary>
        public static Curve PlusY(Curve c)
        {
            if (c == null) return null;
            double t; c.NormalizedLengthParameter(0.5, out t);
            if (c.TangentAt(t).Y <= 0) c.Reverse();
            return c;
        }

        /// <summary>Longest (joined) section of a brep by a plane, or null.</summary>
        public static Curve Section(Brep b, Plane pl, double tol)
        {
            Curve[] secs;
            Point3d[] pts;
            // Returns null when the intersection fails or finds nothing; if the join yields
            // nothing, the raw pieces are used instead.
            if (!Intersection.BrepPlane(b, pl, tol, out secs, out pts) || secs == null || secs.Length == 0) return null;
            var joined = Curve.JoinCurves(secs, tol * 10);
            return (joined != null && joined.Length > 0 ? joined : secs).OrderByDescending(c => c.GetLength()).First();
        }

        // Of all hits on the wall, keep the one closest to the rail itself.
        static bool HitNearRail(Curve c, Surface wall, Curve rail, double tol, out double t)
        {
            // t stays 0 when there are no hits. With strict <, ties keep the earlier hit.
            t = 0;
            var hits = Intersection.CurveSurface(c, wall, tol, tol);
            if (hits == null || hits.Count == 0) return false;
            double best = double.MaxValue;
            for (int i = 0; i < hits.Count; i++)
            {
                var pt = c.PointAt(hits[i].ParameterA);
                double tr;
                rail.ClosestPoint(pt, out tr);
                double dist = rail.PointAt(tr).DistanceTo(pt);
                if (dist < best) { best = dist; t = hits[i].ParameterA; }
            }
            return true;
        }

        static double CentroidY(Brep face)
        {
            var amp = AreaMassProperties.Compute(face);
            if (amp == null) return face.GetBoundingBox(true).Center.Y;
            return amp.Centroid.Y;
        }

        public static Brep Union(System.Collections.Generic.IEnumerable<Brep> breps, double tol)
        {
            // Null entries are skipped, and each input is made outward before the union; the piece
            // with the largest absolute volume is returned, or null.
            var parts = Brep.CreateBooleanUnion(breps.Where(b => b != null).Select(Outward), tol);
            if (parts == null || parts.Length == 0) return null;
            return Outward(parts.OrderByDescending(b => Math.Abs(b.GetVolume())).First());
        }

        public static Brep Outward(Brep b)
        {
            // Only closed solids that are inward or have negative volume are flipped, in place;
            // anything else is returned unchanged.
            if (b != null && b.IsSolid && (b.SolidOrientation == BrepSolidOrientation.Inward || b.GetVolume() < 0)) b.Flip();
            return b;
        }
    }
}
