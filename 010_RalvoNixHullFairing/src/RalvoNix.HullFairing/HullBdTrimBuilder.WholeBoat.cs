/*
 * Builds the whole multihull from one supplied demihull, the deck and the tunnel faces, then joins
 * it and reports the result. Panel names come from the Model Object name or the brep's
 * YS.PanelName and decide the panel's part. For topsides, distance from the mirror plane Y =
 * mirrorY decides which side faces the tunnel. BuildBrdgAft rules the BDt transom between a BUS
 * section and a deck section at End BD. BuildWholeBoatPanels lists every panel, mirroring the
 * demihull for the other side, and JoinWholeVessel joins that list into the vessel shell.
 * WriteMilestoneReport then echoes the "Stage" messages and the warnings the run collected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// BdTrim inputs and names, the BDt transom, the whole-boat panel list and join, and the milestone report.
    /// </summary>
    public static partial class HullBdTrimBuilder
    {
        /// <summary>Echoes the stage milestones and warnings to the command line.</summary>
        public static void WriteMilestoneReport(Result result)
        {
            // With no result there is nothing to report, so the method prints nothing at all, not
            // even the summary line.
            if (result == null) return;
            foreach (string line in result.Messages)
            {
                // Only milestone lines that begin with "Stage" are echoed; every warning is echoed
                // below, whatever its text.
                if (line != null && line.StartsWith("Stage", StringComparison.Ordinal))
                    RhinoApp.WriteLine("BdTrim " + line);
            }
            foreach (string w in result.Warnings)
                RhinoApp.WriteLine("BdTrim WARNING: " + w);
            // A null Vessel means the join stage produced nothing; otherwise IsSolid chooses
            // between "solid" and "open".
            RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "BdTrim: {0} panel(s), multihull {1}.", result.Panels.Count,
                result.Vessel == null ? "not joined" : result.IsSolid ? "joined, solid" : "joined, open"));
        }

        #region Inputs and names

        private static List<object> ToObjectList(IList<IGH_Goo> goos)
        {
            // A null input stays null rather than becoming an empty list, so callers can tell an
            // absent input from an empty one.
            return goos == null ? null : new List<object>(goos);
        }

        private static List<object> ToObjectListFromStrings(IList<string> items)
        {
            return items == null ? null : new List<object>(items);
        }

        // One name a panel, aligned with the panel list: the Model Object's name, else its YS.PanelName.
        private static List<string> BuildPanelNameOverlay(List<object> panels)
        {
            var names = new List<string>();
            if (panels == null) return names;
            foreach (object raw in panels)
            {
                // A Model Object's own name wins; only a blank name falls back to the brep's
                // stored panel name.
                string nm = raw is Grasshopper.Rhinoceros.Model.ModelObject mo ? mo.Name : null;
                if (string.IsNullOrWhiteSpace(nm) && TryBrep(raw, out Brep b)) TryGetBrepPanelName(b, out nm);
                // The list keeps one entry per panel, with null for an unnamed one, so index i
                // still matches panels[i].
                names.Add(string.IsNullOrWhiteSpace(nm) ? null : nm.Trim());
            }
            return names;
        }

        private static bool IsStemMid(string name)
        {
            string n = NormalizeStemName(name);
            if (n == null) return false;
            // Matches either the PartStemMid constant or the literal "StemMid" in the normalized
            // name.
            return Contains(n, PartStemMid) || Contains(n, "StemMid");
        }

        private static bool IsLowerTopsideName(string name)
        {
            // A null name becomes "", which matches neither test, so it counts as an upper
            // topside.
            string u = (ShortName(name) ?? "").ToUpperInvariant();
            // For example "TopsideL1" and "Topside_SL" are lower, while "Topside_S" is upper.
            return u.StartsWith("TOPSIDEL") || (u.StartsWith("TOPSIDE") && (u.EndsWith("_SL") || u.EndsWith("_PL")));
        }

        // Topside_S/P (upper) and Topside_SL/PL (lower) by name; of each pair the one nearer the
        // mirror plane faces the tunnel (inner), the other is outboard.
        private static void ResolveTopsidesByName(List<object> panels, List<string> overlay, double mirrorY,
            out Brep inner, out string innerName, out Brep innerLower, out string innerLowerName,
            out Brep outer, out string outerName, out Brep outerLower, out string outerLowerName)
        {
            inner = innerLower = outer = outerLower = null;
            // "?" stands in the message text for any topside that is not found.
            innerName = innerLowerName = outerName = outerLowerName = "?";
            var upper = new List<Tuple<Brep, string, double>>();
            var lower = new List<Tuple<Brep, string, double>>();
            if (panels == null) return;
            for (int i = 0; i < panels.Count; i++)
            {
                if (!TryBrep(panels[i], out Brep b)) continue;
                string nm = ResolvePanelName(i, overlay, panels[i], b);
                // Breps whose resolved name does not start with "Topside" (any case) are ignored
                // here.
                if (nm == null || !nm.StartsWith("Topside", StringComparison.OrdinalIgnoreCase)) continue;
                // Item3 is the distance of the centroid from the mirror plane; it is the sort key
                // below.
                var t = new Tuple<Brep, string, double>(b, nm, Math.Abs(Centroid(b).Y - mirrorY));
                (IsLowerTopsideName(nm) ? lower : upper).Add(t);
            }
            // Ascending order puts the panel nearest the mirror plane, the tunnel side, first.
            upper.Sort((a, c) => a.Item3.CompareTo(c.Item3));
            lower.Sort((a, c) => a.Item3.CompareTo(c.Item3));
            // A single upper topside becomes the inner one and the outer stays null. With three or
            // more, only the nearest and the farthest are used.
            if (upper.Count > 0) { inner = upper[0].Item1; innerName = upper[0].Item2; }
            if (upper.Count > 1) { outer = upper[upper.Count - 1].Item1; outerName = upper[upper.Count - 1].Item2; }
            if (lower.Count > 0) { innerLower = lower[0].Item1; innerLowerName = lower[0].Item2; }
            if (lower.Count > 1) { outerLower = lower[lower.Count - 1].Item1; outerLowerName = lower[lower.Count - 1].Item2; }
        }

        #endregion

        #region Geometry helpers

        private static double AreaOf(Brep brep)
        {
            AreaMassProperties amp = AreaMassProperties.Compute(brep);
            // A brep whose area cannot be computed counts as 0, so callers treat it as empty.
            return amp == null ? 0.0 : amp.Area;
        }

        private static bool BrepBrepHasOverlap(Brep a, Brep b, double tol)
        {
            // True only when at least one valid intersection curve exists; a bare point contact
            // does not count as overlap.
            return Intersection.BrepBrep(a, b, tol, out Curve[] hits, out Point3d[] pts)
                && hits != null && Array.Exists(hits, c => c != null && c.IsValid);
        }

        // The longest joined run of the a∩b intersection curves.
        private static Curve BrepBrepLongest(Brep a, Brep b, double tol)
        {
            if (a == null || b == null || !Intersection.BrepBrep(a, b, tol, out Curve[] hits, out Point3d[] pts) || hits == null)
                return null;
            var parts = new List<Curve>();
            foreach (Curve c in hits)
                if (c != null && c.IsValid) parts.Add(c);
            // The joining tolerance is at least MaxWorkingTolMm, so small gaps between
            // intersection pieces still chain together.
            return parts.Count == 0 ? null : LongestJoined(parts, Math.Max(tol, MaxWorkingTolMm));
        }

        // The seam curves, each run on past its ends so the split goes right through the panel.
        private static List<Curve> BuildDeckSeamCutters(Curve[] seams, double tol, List<object> preview, out double seamLen)
        {
            seamLen = 0.0;
            var cutters = new List<Curve>();
            foreach (Curve c in seams)
            {
                if (c == null || !c.IsValid) continue;
                // seamLen adds up the unextended seams; the preview also receives the copies
                // before extension.
                seamLen += c.GetLength();
                preview.Add(c.DuplicateCurve());
                // Each end is run on by 800 as a straight line so the cutter clears the panel's
                // edges. If the extension fails, the plain seam is used.
                Curve ext = c.Extend(CurveEnd.Both, 800.0, CurveExtensionStyle.Line);
                cutters.Add(ext != null && ext.IsValid ? ext : c);
            }
            return cutters;
        }

        // A panel whose top stops short of the deck: its top side run straight on until it passes the deck.
        private static Brep ExtendPanelTopForDeck(Brep panel, Brep deck, double minExtendMm, double tol, List<string> msg, string label)
        {
            // Only single-face panels are extended, because the extension works on that one face.
            if (panel == null || deck == null || panel.Faces.Count != 1) return null;
            BoundingBox pb = panel.GetBoundingBox(true), db = deck.GetBoundingBox(true);
            // This is the gap from the panel top to the deck top plus a margin of at least 1. For
            // example, deck top 1500, panel top 1420 and minExtendMm 50 give 80 + 50 = 130.
            double length = Math.Max(db.Max.Z - pb.Max.Z, 0.0) + Math.Max(minExtendMm, 1.0);
            BrepFace face = panel.Faces[0];
            Surface best = null;
            // All four sides are tried, since the top edge may be any of them, and the surface
            // that reaches highest is kept.
            foreach (IsoStatus side in new[] { IsoStatus.South, IsoStatus.East, IsoStatus.North, IsoStatus.West })
            {
                Surface s = face.Extend(side, length, false);
                if (s != null && s.IsValid && (best == null || s.GetBoundingBox(true).Max.Z > best.GetBoundingBox(true).Max.Z))
                    best = s;
            }
            Brep extended = best != null ? Brep.CreateFromSurface(best) : null;
            // If the extension does not rise above the old top by more than tol, the wrong edge
            // grew, so the method returns null.
            if (extended == null || extended.GetBoundingBox(true).Max.Z <= pb.Max.Z + tol) return null;
            msg.Add(string.Format(CultureInfo.InvariantCulture, "{0}: top extended {1:F0} mm to reach the deck.", label, length));
            return extended;
        }

        // A below-deck piece sits at X between xMin and xMax and above the seam: the pocket.
        private static bool TryClassifyTopsidePiece(Brep piece, double xMin, double xMax, double seamZ, double tol,
            out bool inPocket, out Point3d probe)
        {
            inPocket = false;
            probe = Point3d.Unset;
            if (piece == null || AreaOf(piece) <= 0.0) return false;
            // The centroid of a curved panel can lie off the surface, so the probe is its closest
            // point on the piece.
            probe = piece.ClosestPoint(Centroid(piece));
            if (!probe.IsValid) return false;
            // The X range is widened by tol at both ends; the seam height test is strict.
            inPocket = probe.X > xMin - tol && probe.X < xMax + tol && probe.Z > seamZ;
            return true;
        }

        // The BUS's forward naked edge: the naked edge whose mid-point is furthest forward.
        private static Curve ForwardNakedEdge(Brep bus, double tol)
        {
            Curve best = null;
            double bestX = double.PositiveInfinity;
            foreach (BrepEdge e in bus.Edges)
            {
                // Edges no longer than tol are skipped, so tiny slivers cannot win.
                if (e == null || e.Valence != EdgeAdjacency.Naked || e.GetLength() <= tol) continue;
                double x = e.PointAtNormalizedLength(0.5).X;
                // The lowest mid-point X counts as furthest forward.
                if (x < bestX) { bestX = x; best = e.DuplicateCurve(); }
            }
            return best;
        }

        // Splits the piece on the wall and keeps the part nearest the mirror plane; unsplit, the piece as it is.
        private static Brep SplitKeepInboard(Brep piece, Brep wall, double mirrorY, double tol, List<string> msg, string label)
        {
            if (piece == null || wall == null) return piece;
            Brep[] parts = null;
            // An exception from the split counts as no split, so the fallback runs instead of the
            // whole build failing.
            try { parts = piece.Split(wall, tol); } catch { parts = null; }
            if (parts == null || parts.Length < 2)
            {
                // Fallback: split on the longest joined intersection curve instead of the wall
                // brep itself.
                Curve cross = BrepBrepLongest(piece, wall, tol);
                if (cross != null) parts = piece.Split(new[] { cross }, tol);
            }
            if (parts == null || parts.Length < 2)
            {
                // The unsplit piece is returned rather than null, so the caller always gets a
                // panel back.
                msg.Add(label + ": no split — piece kept whole.");
                return piece;
            }
            msg.Add(label + ": " + parts.Length + " piece(s), kept the inboard one.");
            return PickInboardPiece(parts, mirrorY);
        }

        // Deck cut back to the transom station; null when the deck does not reach past it.
        private static Brep TrimDeckAtTransom(Brep deck, double xTransom, double tol, List<string> msg)
        {
            Brep trimmed = TrimBrepKeepBow(deck, xTransom, tol, msg, "Deck aft (transom station)");
            // Getting the same instance back means nothing was trimmed, and that case is reported
            // as null.
            return ReferenceEquals(trimmed, deck) ? null : trimmed;
        }

        // Points where the curve crosses the plane Y = y, by parameter.
        private static double[] CrossingsAtY(Curve c, double y, double tol)
        {
            // The plane passes through Y = y with its normal along Y; ParameterA is the parameter
            // on the curve.
            CurveIntersections ci = Intersection.CurvePlane(c, new Plane(new Point3d(0, y, 0), Vector3d.YAxis), tol);
            var ts = new List<double>();
            if (ci != null) foreach (IntersectionEvent ev in ci) ts.Add(ev.ParameterA);
            // Sorting means index 0 is the crossing nearest the curve's start.
            ts.Sort();
            return ts.ToArray();
        }

        /// <summary>
        /// BDt: the bridgedeck transom at End BD - the face from the BUS's section up to the deck's, between the
        /// points where the BUS meets the inner topsides.
        /// </summary>
        private static Brep BuildBrdgAft(Curve deckAftEdge, Brep deck, Brep bus, Brep sideCutter, Brep sideCutterMirror,
            Brep innerTop, Brep innerLower, bool splitTopside, double xEndBd, double mirrorY, double clearanceMm,
            double tol, List<string> msg, List<object> preview)
        {
            if (deck == null || bus == null) { msg.Add("BDt: deck or BUS missing."); return null; }
            // The station plane sits max(tol, 1) forward of End BD. For example, tol 0.01 puts it
            // at X = xEndBd − 1.
            var station = new Plane(new Point3d(xEndBd - Math.Max(tol, 1.0), 0, 0), Vector3d.XAxis);
            Intersection.BrepPlane(bus, station, tol, out Curve[] busCuts, out Point3d[] busPts);
            // Of the BUS's station cuts, the longest curve is used as the bottom rail.
            Curve bottom = LongestCurve(busCuts);
            Curve top = deckAftEdge;
            // A given deck aft edge is preferred; only without one is the deck sectioned at the
            // same station.
            if (top == null)
            {
                Intersection.BrepPlane(deck, station, tol, out Curve[] deckCuts, out Point3d[] deckPts);
                top = LongestCurve(deckCuts);
            }
            if (bottom == null || top == null)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "BDt: no BUS or deck section at End BD X={0:F0} mm (BUS {1}, deck {2}).", xEndBd, bottom != null, top != null));
                return null;
            }
            // The deck spans both hulls: keep the part between the BUS ends.
            double yA = Math.Min(bottom.PointAtStart.Y, bottom.PointAtEnd.Y), yB = Math.Max(bottom.PointAtStart.Y, bottom.PointAtEnd.Y);
            double[] ta = CrossingsAtY(top, yA, tol), tb = CrossingsAtY(top, yB, tol);
            // The deck section is cut back to the first crossings at yA and yB. Without both
            // crossings, the whole section is kept.
            if (ta.Length > 0 && tb.Length > 0)
            {
                Curve inner = top.Trim(new Interval(Math.Min(ta[0], tb[0]), Math.Max(ta[0], tb[0])));
                if (inner != null && inner.IsValid) top = inner;
            }
            // If the two rails run in opposite Y directions, the product is negative and the top
            // is reversed, so the ruled face does not twist.
            if ((top.PointAtStart.Y - top.PointAtEnd.Y) * (bottom.PointAtStart.Y - bottom.PointAtEnd.Y) < 0) top.Reverse();
            preview.Add(bottom.DuplicateCurve());
            preview.Add(top.DuplicateCurve());
            // A straight loft between exactly two rails gives a ruled face from the BUS to the
            // deck.
            Brep[] loft = Brep.CreateFromLoft(new[] { bottom, top }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            if (loft == null || loft.Length == 0 || loft[0] == null || !loft[0].IsValid)
            {
                msg.Add("BDt: ruled face between the BUS and deck sections failed.");
                return null;
            }
            BoundingBox bb = loft[0].GetBoundingBox(true);
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "BDt: ruled BUS→deck at End BD X={0:F0} mm, Y={1:F0}..{2:F0}, Z={3:F0}..{4:F0} mm ({5} topside).",
                xEndBd, bb.Min.Y, bb.Max.Y, bb.Min.Z, bb.Max.Z, splitTopside ? "split" : "unsplit"));
            return loft[0];
        }

        #endregion

        #region Whole boat

        // The hull part a demihull panel name stands for: Part* for the pins, and whether it has an Inn/Out side.
        internal static string PanelPart(string name, out bool sided)
        {
            sided = false;
            // A null name becomes "", which matches none of the tests and is returned as an
            // unsided "".
            string n = ShortName(name) ?? "";
            // Transom and stem parts are tested first, in that order, and are unsided.
            if (IsTransomName(n)) return PartTransom;
            if (IsStemTop(n)) return PartStemTop;
            if (IsStemMid(n)) return PartStemMid;
            if (IsStemBotOrMid(n)) return PartStemBot;
            // Chine-bow names are tested before the sided names, so they are not caught by the
            // "Chine" test below.
            if (n.StartsWith(PartChineBow, StringComparison.OrdinalIgnoreCase)) return PartChineBow;
            sided = true;
            // The lower-topside test must come before the plain "Topside" prefix, which also
            // matches lower names.
            if (IsLowerTopsideName(n)) return "TopsideL";
            if (n.StartsWith("Topside", StringComparison.OrdinalIgnoreCase)) return "Topside";
            if (n.StartsWith("Bottom", StringComparison.OrdinalIgnoreCase)) return "Bottom";
            if (n.StartsWith("Chine", StringComparison.OrdinalIgnoreCase)) return "Chine";
            // Unrecognised names are returned as their short name, with no side.
            sided = false;
            return n;
        }

        private static void AddPanel(List<NamedPanel> list, Brep brep, string part, string name)
        {
            // Null or invalid breps are dropped silently, so the list can be shorter than the
            // input.
            if (brep == null || !brep.IsValid) return;
            // "TopsPn" is the category used when ResolvePanelCategory finds none for the name.
            list.Add(new NamedPanel { Name = name, Part = part, Brep = brep, Category = HullRhinoOutput.ResolvePanelCategory(name) ?? "TopsPn" });
        }

        /// <summary>
        /// Every panel of the boat: Deck, Wetdeck, the tunnel faces, then the port hull, then the starboard hull
        /// (the mirror). Hull panels are named Part_P / Part_S (a second piece of a part _2); Inn faces the tunnel.
        /// </summary>
        private static List<NamedPanel> BuildWholeBoatPanels(List<object> hulls, List<string> overlay,
            HashSet<string> replacedNames, Brep deck, Brep bus, Brep brdgFront, bool brdgFrontHalf, Brep brdgAft,
            object topsS, Brep topsSL, List<Brep> extraLower, Brep stemTop, Brep stemMid, Brep transom,
            double mirrorY, out int portCount, out int stbdCount)
        {
            var all = new List<NamedPanel>();
            Transform mirror = Transform.Mirror(new Plane(new Point3d(0, mirrorY, 0), Vector3d.YAxis));
            AddPanel(all, deck, "Deck", "Deck");
            AddPanel(all, bus, "Wetdeck", "Wetdeck");
            // Only the half front wetdeck gets a mirrored copy: the half becomes _P and its copy
            // _S.
            if (brdgFront != null && brdgFrontHalf)
            {
                Brep other = brdgFront.DuplicateBrep();
                other.Transform(mirror);
                AddPanel(all, brdgFront, "Wetdeck_frnt", "Wetdeck_frnt_P");
                AddPanel(all, other, "Wetdeck_frnt", "Wetdeck_frnt_S");
            }
            else AddPanel(all, brdgFront, "Wetdeck_frnt", "Wetdeck_frnt");
            AddPanel(all, brdgAft, "Wetdeck_tran", "Wetdeck_tran");

            // The demihull as supplied, its replaced panels swapped for the trimmed ones: (brep, part, inner).
            var hull = new List<Tuple<Brep, string, bool>>();
            double hullY = 0.0;
            int n = 0;
            for (int i = 0; hulls != null && i < hulls.Count; i++)
            {
                if (!TryBrep(hulls[i], out Brep b)) continue;
                Point3d c = Centroid(b);
                // Every hull brep counts toward the mean Y, including ones that are replaced
                // below.
                hullY += c.Y; n++;
                string nm = ResolvePanelName(i, overlay, hulls[i], b);
                if (IsReplacedPanelName(nm, replacedNames)) continue;
                string part = PanelPart(nm, out bool sided);
                hull.Add(Tuple.Create(b, part, sided));
            }
            // hullY is the mean centroid Y of the supplied demihull, or 0 if it has no breps.
            hullY = n > 0 ? hullY / n : 0.0;
            var trimmed = new List<Brep>();
            // The trimmed topsides, lower topsides, stems and transom are appended after the kept
            // original panels.
            AppendBrepsFromObject(trimmed, topsS);
            foreach (Brep b in trimmed) hull.Add(Tuple.Create(b, "Topside", true));
            if (topsSL != null) hull.Add(Tuple.Create(topsSL, "TopsideL", true));
            foreach (Brep b in extraLower ?? new List<Brep>()) hull.Add(Tuple.Create(b, "TopsideL", true));
            if (stemTop != null) hull.Add(Tuple.Create(stemTop, PartStemTop, false));
            if (stemMid != null) hull.Add(Tuple.Create(stemMid, PartStemMid, false));
            if (transom != null) hull.Add(Tuple.Create(transom, PartTransom, false));

            // A demihull whose mean Y is at or below the mirror plane counts as the port side.
            bool suppliedIsPort = hullY <= mirrorY;
            int before = all.Count;
            for (int side = 0; side < 2; side++)
            {
                // Side 0 is port. Mirroring happens only on the side the demihull was not supplied
                // for; for a port hull, side 1 is mirrored.
                bool mirrored = (side == 0) != suppliedIsPort;
                string suffix = side == 0 ? "_P" : "_S";
                // Counts restart for each side, so both sides get matching names.
                var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (Tuple<Brep, string, bool> p in hull)
                {
                    string part = p.Item2;
                    if (p.Item3)
                        part += Math.Abs(Centroid(p.Item1).Y - mirrorY) < Math.Abs(hullY - mirrorY) ? "_Inn" : "_Out";
                    seen.TryGetValue(part, out int k);
                    seen[part] = ++k;
                    Brep b = p.Item1.DuplicateBrep();
                    if (mirrored) b.Transform(mirror);
                    // For example, the first Topside_Inn on port is "Topside_Inn_P", and a second
                    // one is "Topside_Inn_2_P".
                    AddPanel(all, b, part, part + (k > 1 ? "_" + k : "") + suffix);
                }
            }
            // The hull panels are split into halves; an odd remainder is counted as starboard.
            portCount = (all.Count - before) / 2;
            stbdCount = all.Count - before - portCount;
            return all;
        }

        /// <summary>Joins every panel into the multihull shell; solid when its faces close up.</summary>
        private static void JoinWholeVessel(List<NamedPanel> panels, int portCount, int stbdCount, double mirrorY,
            double tol, List<string> msg, ref object vessel, ref object solid)
        {
            var breps = new List<Brep>();
            foreach (NamedPanel p in panels)
                if (p.Brep != null && p.Brep.IsValid) breps.Add(p.Brep);
            if (breps.Count == 0)
            {
                msg.Add("Stage 6: no panels to join.");
                return;
            }
            // The join tolerance is at least MaxWorkingTolMm, as for the intersection runs.
            Brep[] joined = Brep.JoinBreps(breps, Math.Max(tol, MaxWorkingTolMm));
            if (joined == null || joined.Length == 0)
            {
                msg.Add("Stage 6: JoinBreps failed.");
                return;
            }
            // With several pieces, the one with the largest area becomes the vessel.
            Brep shell = joined[0];
            for (int i = 1; i < joined.Length; i++)
                if (AreaOf(joined[i]) > AreaOf(shell)) shell = joined[i];
            vessel = shell;
            // The vessel counts as solid only if everything joined into one piece and that piece
            // is closed.
            solid = joined.Length == 1 && shell.IsSolid;
            int naked = 0;
            // Naked edges of any length are counted here, unlike DescribeTopology, which ignores
            // short ones.
            foreach (BrepEdge e in shell.Edges)
                if (e.Valence == EdgeAdjacency.Naked) naked++;
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "Stage 6: {0} panel(s) ({1} tunnel/deck, {2} port, {3} starboard) joined into {4} Brep(s); {5} naked edge(s).",
                breps.Count, breps.Count - portCount - stbdCount, portCount, stbdCount, joined.Length, naked));
        }

        #endregion
    }
}
