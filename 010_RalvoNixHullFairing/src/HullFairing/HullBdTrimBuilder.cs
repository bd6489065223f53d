/*
 * Builds a cambered deck between two sheer rails and trims a Brep named BUS at the bow against
 * that deck, alongside loose readers for Grasshopper values and JSON strings. Rails are copied and
 * turned bow-to-stern (start at the lower X) before any sampling. Section curves are then reversed
 * to start nearest the port-rail bow point, so the sweep and the loft see one consistent
 * direction. Deck stations are three-point quadratic sections swept along both rails, with a loft
 * through the same sections as fallback. The BUS cut intersects BUS with the deck, splits it, then
 * sorts the pieces with a vertical line test through each piece's centroid. Outcomes are reported
 * by appending lines to a caller-supplied message list, and many failures come back as null or
 * false rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using RalvoNix.Common.Json;

namespace RalvoNix.HullFairing
{
    public static partial class HullBdTrimBuilder
    {
        /// <summary>
        /// Picks the sheer whose eight-sample mean Y lies farther from mirrorY. When only one sheer
        /// is set, that one is returned; with neither, null. On equal distances SheerS wins because
        /// the test is &gt;=. Example: mirrorY 0, SheerS mean 1200 and SheerP mean -1150 give
        /// distances 1200 and 1150, so SheerS is chosen.
        /// </summary>
        private static Curve PickOutboardSheer(SheerRails rails, double mirrorY)
        {
            if (rails.SheerS == null && rails.SheerP == null) return null;
            if (rails.SheerS == null) return rails.SheerP;
            if (rails.SheerP == null) return rails.SheerS;
            double dS = Math.Abs(MeanY(rails.SheerS) - mirrorY);
            double dP = Math.Abs(MeanY(rails.SheerP) - mirrorY);
            return dS >= dP ? rails.SheerS : rails.SheerP;
        }

        /// <summary>
        /// Counterpart of PickOutboardSheer. It needs both sheers, otherwise returns null, and
        /// returns the one whose mean Y is nearer mirrorY. The strict &lt; sends ties to SheerP, so
        /// on a tie the outboard and inboard picks are still different curves.
        /// </summary>
        private static Curve PickInboardSheer(SheerRails rails, double mirrorY)
        {
            if (rails == null || rails.SheerS == null || rails.SheerP == null) return null;
            double dS = Math.Abs(MeanY(rails.SheerS) - mirrorY);
            double dP = Math.Abs(MeanY(rails.SheerP) - mirrorY);
            return dS < dP ? rails.SheerS : rails.SheerP;
        }

        /// <summary>
        /// Returns the sweep when it is valid, else the loft, else null. Sections run in this
        /// order: fwdBlend first, then DeckStations - 2 interior cambered stations at equal
        /// fractions of each rail's length, then one aft station.
        /// </summary>
        private static Brep BuildCamberedDeck(Curve railSb, Curve railPt, Curve fwdBlend,
            double dkcPct, double aftX, double crownY, double tol, List<string> msg)
        {
            Curve sb = EnsureBowToStern(railSb);
            Curve pt = EnsureBowToStern(railPt);
            // Every station is built port point first, so aligning all sections to the port bow
            // point gives them one common direction for the sweep and the loft.
            Point3d sheerBowAnchor = pt.PointAtStart;
            var curves = new List<Curve>();

            curves.Add(AlignCurveTo(fwdBlend, sheerBowAnchor));
            for (int i = 1; i < DeckStations - 1; i++)
            {
                // t stays strictly between 0 and 1, because the first slot is taken by fwdBlend
                // and the last by the aft station below. Example with 5 stations: t = 0.25, 0.5
                // and 0.75.
                double t = i / (double)(DeckStations - 1);
                // Sampling by normalized length pairs points at the same fraction of each rail's
                // length, even when the two rails differ in length or parameterization.
                Point3d a = sb.PointAtNormalizedLength(t);
                Point3d b = pt.PointAtNormalizedLength(t);
                curves.Add(AlignCurveTo(BuildCamberStation(b, a, dkcPct, crownY), sheerBowAnchor));
            }

            Point3d aftA = sb.PointAtEnd;
            Point3d aftB = pt.PointAtEnd;
            // An aftX at or below half of double.MinValue leaves the aft station on the rail end
            // points as they are. Otherwise both end points are moved to X = aftX, keeping their Y
            // and Z.
            if (aftX > double.MinValue / 2.0)
            {
                aftA = new Point3d(aftX, aftA.Y, aftA.Z);
                aftB = new Point3d(aftX, aftB.Y, aftB.Z);
            }
            curves.Add(AlignCurveTo(BuildCamberStation(aftB, aftA, dkcPct, crownY), sheerBowAnchor));

            // Two-rail sweep with pt as the first rail and sb as the second. Only the first
            // returned Brep is checked and used; an invalid result falls through to the loft.
            Brep[] sweep = Brep.CreateFromSweep(pt, sb, curves, false, tol);
            if (sweep != null && sweep.Length > 0 && sweep[0] != null && sweep[0].IsValid)
            {
                msg.Add("Deck: sweep2, " + DeckStations + " stations, crown Y=" +
                        crownY.ToString("F0", CultureInfo.InvariantCulture) + " mm.");
                return sweep[0];
            }

            // The loft passes through the same sections with no start or end points. It does not
            // use the rails, so away from the stations the surface is not held to them.
            Brep[] loft = Brep.CreateFromLoft(curves, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
            if (loft != null && loft.Length > 0 && loft[0] != null && loft[0].IsValid)
            {
                msg.Add("Deck: loft fallback.");
                return loft[0];
            }
            return null;
        }

        /// <summary>Three-point section from port to starboard; apex at crown Y, raised by camber %.</summary>
        private static Curve BuildCamberStation(Point3d port, Point3d starboard, double dkcPct, double crownY)
        {
            // Worked example: port (5000,-1000,2000), starboard (5000,1000,2000), dkcPct 2 and
            // crownY 0 give chord 2000, camberMm 80 and a control point at (5000,0,2080). A single
            // degree-2 span passes at its middle through 1/4 start + 1/2 control point + 1/4 end,
            // which is Z 2040. So the doubling makes the midpoint rise exactly dkcPct % of the
            // chord (40 mm).
            double chord = port.DistanceTo(starboard);
            double camberMm = (dkcPct / 100.0) * chord * 2.0;
            Point3d crown = new Point3d(
                (port.X + starboard.X) * 0.5,
                crownY,
                (port.Z + starboard.Z) * 0.5 + camberMm);
            return NurbsCurve.Create(false, 2, new Point3d[] { port, crown, starboard });
        }

        /// <summary>
        /// Joins the bow ends of the two rails, lowering the continuity step by step: curvature
        /// blend, then tangency blend, then a straight line between the ends. Exceptions from the
        /// blend calls are swallowed and count as failure. bulge is used for both ends, and the
        /// message is added on every path.
        /// </summary>
        private static Curve BuildBowTipSheerBlend(Curve sb, Curve pt, double bulge, List<string> msg)
        {
            // Reversing a copy of sb makes its original start the point the blend leaves from. The
            // blend therefore runs from sb's start to pt's start, which are the two bow points
            // when both rails run bow-to-stern.
            Curve fromSb = sb.DuplicateCurve();
            fromSb.Reverse();
            Curve blend = null;
            try { blend = Curve.CreateBlendCurve(fromSb, pt, BlendContinuity.Curvature, bulge, bulge); } catch { }
            if (blend == null || !blend.IsValid)
                try { blend = Curve.CreateBlendCurve(fromSb, pt, BlendContinuity.Tangency, bulge, bulge); } catch { }
            if (blend == null || !blend.IsValid) blend = new LineCurve(fromSb.PointAtEnd, pt.PointAtStart);
            msg.Add("Deck bow: sheer tip blend.");
            return blend;
        }

        /// <summary>Extend rail forward by <paramref name="extraMm"/> (negative X forward).</summary>
        private static Curve ExtendRailForward(Curve rail, double extraMm, double tol)
        {
            // Always returns a bow-to-stern copy. An extraMm of tol or less returns that copy
            // unextended. Rhino's straight-line Extend is tried first; if it fails or throws, a
            // line is built by hand and joined on. If joining yields nothing, the unextended copy
            // comes back.
            Curve c = EnsureBowToStern(rail);
            if (c == null || extraMm <= tol) return c;
            try
            {
                Curve ext = c.Extend(CurveEnd.Start, extraMm, CurveExtensionStyle.Line);
                if (ext != null && ext.IsValid) return ext;
            }
            catch { }

            // On a bow-to-stern rail the start tangent points aft, so subtracting it moves the new
            // point forward. Example: start (0,800,1500), tangent +X and extraMm 300 give p0
            // (-300,800,1500). A zero or invalid tangent falls back to +X.
            Vector3d tanDir = c.TangentAtStart;
            if (!tanDir.IsValid || tanDir.Length < 1e-9) tanDir = Vector3d.XAxis;
            tanDir.Unitize();
            Point3d p0 = c.PointAtStart - tanDir * extraMm;
            LineCurve line = new LineCurve(p0, c.PointAtStart);
            // The line is listed before the rail so the joined curve keeps its bow-to-stern
            // direction. Only the first joined curve is returned.
            Curve[] joined = Curve.JoinCurves(new Curve[] { line, c }, tol, false);
            if (joined == null || joined.Length == 0) return c;
            return joined[0];
        }

        /// <summary>Extend rail aft by <paramref name="extraMm"/>.</summary>
        private static Curve ExtendRailAft(Curve rail, double extraMm, double tol)
        {
            // Same early return and the same Extend-then-hand-built-line order as
            // ExtendRailForward, applied at the aft end.
            Curve c = EnsureBowToStern(rail);
            if (c == null || extraMm <= tol) return c;
            try
            {
                Curve ext = c.Extend(CurveEnd.End, extraMm, CurveExtensionStyle.Line);
                if (ext != null && ext.IsValid) return ext;
            }
            catch { }

            Vector3d tanDir = c.TangentAtEnd;
            if (!tanDir.IsValid || tanDir.Length < 1e-9) tanDir = Vector3d.XAxis;
            tanDir.Unitize();
            // On a bow-to-stern rail the end tangent already points aft, so here the offset is
            // added rather than subtracted.
            Point3d p1 = c.PointAtEnd + tanDir * extraMm;
            LineCurve line = new LineCurve(c.PointAtEnd, p1);
            Curve[] joined = Curve.JoinCurves(new Curve[] { c, line }, tol, false);
            if (joined == null || joined.Length == 0) return c;
            return joined[0];
        }

        /// <summary>
        /// Returns a duplicate, so the caller's curve is never reversed in place. The start ends up
        /// at the lower X; equal X keeps the given direction. The rest of the class reads
        /// PointAtStart as the bow end because of this.
        /// </summary>
        private static Curve EnsureBowToStern(Curve c)
        {
            if (c == null) return null;
            Curve d = c.DuplicateCurve();
            if (d.PointAtStart.X > d.PointAtEnd.X) d.Reverse();
            return d;
        }

        private static Curve AlignCurveTo(Curve curve, Point3d anchor)
        {
            Curve c = curve.DuplicateCurve();
            // The start becomes whichever end is nearer the anchor; on a tie the direction is
            // kept. curve is dereferenced, so it must not be null.
            if (c.PointAtStart.DistanceTo(anchor) > c.PointAtEnd.DistanceTo(anchor)) c.Reverse();
            return c;
        }

        /// <summary>Single highest naked (Valence==Naked) edge curve, by mid-point Z.</summary>
        private static Curve HighestNakedEdge(Brep brep)
        {
            // Only edges with naked valence count, and each edge's height is its point at half its
            // length. The strict > keeps the first edge met on a tie. The result is a duplicate,
            // or null when the Brep is null or has no naked edge.
            if (brep == null) return null;
            Curve best = null; double bestZ = double.NegativeInfinity;
            foreach (BrepEdge be in brep.Edges)
            {
                if (be == null || be.Valence != EdgeAdjacency.Naked) continue;
                Point3d p = be.PointAtNormalizedLength(0.5);
                if (p.Z > bestZ) { bestZ = p.Z; best = be.DuplicateCurve(); }
            }
            return best;
        }

        /// <summary>Stem bow extent at sheer bow height — stem sectioned by a horizontal plane, far-most forward X.</summary>
        private static bool TryStemDeckBowX(Brep stem, Curve sheer, double tol, out double xDist, out string source)
        {
            xDist = 0.0; source = null;
            if (stem == null || !stem.IsValid || sheer == null || !sheer.IsValid) return false;

            // The section height is the Z of the sheer's bow (lower-X) end.
            double deckZ = EnsureBowToStern(sheer).PointAtStart.Z;

            var plane = new Plane(new Point3d(0.0, 0.0, deckZ), Vector3d.ZAxis);
            if (Intersection.BrepPlane(stem, plane, tol, out Curve[] sections, out _) && sections != null && sections.Length > 0)
            {
                // bestX becomes the least X over all valid section bounding boxes. Success needs
                // it negative, and its distance past X = 0 must exceed tol. Example: sections
                // reaching X = -350 give xDist 350 and true. When the distance is within tol,
                // xDist and source are still filled but false is returned.
                double bestX = double.PositiveInfinity;
                for (int i = 0; i < sections.Length; i++)
                {
                    if (sections[i] == null || !sections[i].IsValid) continue;
                    var bb = sections[i].GetBoundingBox(true);
                    if (bb.IsValid) { if (bb.Min.X < bestX) bestX = bb.Min.X; }
                }
                if (bestX < 0.0 && !double.IsNaN(bestX) && !double.IsInfinity(bestX)) { xDist = -bestX; source = string.Format(CultureInfo.InvariantCulture, "Stem_Top ∩ Z={0:F0} mm (deck/sheer bow height)", deckZ); return xDist > tol; }
            }
            return false;
        }

        /// <summary>Forward reach (mm, ≥0) of stem + sheer past X=0.</summary>
        private static double ForwardReachMm(Brep stem, Curve sheer)
        {
            // Takes the larger forward overhang in front of X = 0 of two things: the stem bounding
            // box and the sheer's bow point. Anything at or aft of X = 0 adds nothing, so the
            // result is never negative. Example: stem min X -420 and sheer bow X -300 give 420.
            double reach = 0.0;
            if (stem != null && stem.IsValid)
            {
                var bb = stem.GetBoundingBox(true);
                if (bb.IsValid && bb.Min.X < 0.0) reach = Math.Max(reach, -bb.Min.X);
            }
            if (sheer != null && sheer.IsValid)
            {
                double bx = EnsureBowToStern(sheer).PointAtStart.X;
                if (bx < 0.0) reach = Math.Max(reach, -bx);
            }
            return reach;
        }

        private static double ResolveAftX(Curve railA, Curve railB, Brep stem)
        {
            // Returns the largest X over the bounding boxes of both rails and the stem, skipping
            // null ones. When none of them gives a valid box, the fixed value 12000 is returned.
            double maxX = double.NegativeInfinity;
            foreach (Curve c in new Curve[] { railA, railB })
            {
                if (c == null) continue;
                var bb = c.GetBoundingBox(true);
                if (bb.IsValid && bb.Max.X > maxX) maxX = bb.Max.X;
            }
            if (stem != null)
            {
                var bb = stem.GetBoundingBox(true);
                if (bb.IsValid && bb.Max.X > maxX) maxX = bb.Max.X;
            }
            return maxX > double.NegativeInfinity ? maxX : 12000.0;
        }

        /// <summary>Mean Y of a rail (sample) — used to pick outboard/inboard sheer.</summary>
        private static double MeanY(Curve c)
        {
            // Samples by parameter, not arc length, at eight evenly spaced fractions 0, 1/7 … 1 of
            // the domain, both ends included. A curve with uneven parameterization therefore
            // weights its densely parameterized stretch more. A null or invalid curve gives 0.
            if (c == null || !c.IsValid) return 0.0;
            double s = 0.0;
            for (int i = 0; i < 8; i++) s += c.PointAt(c.Domain.ParameterAt(i / 7.0)).Y;
            return s / 8.0;
        }

        private static Point3d Centroid(Brep b)
        {
            // Uses the area centroid when AreaMassProperties can compute one, else the
            // bounding-box centre, else the origin. A null Brep also gives the origin.
            if (b == null) return Point3d.Origin;
            var amp = AreaMassProperties.Compute(b);
            if (amp != null) return amp.Centroid;
            var bb = b.GetBoundingBox(true);
            return bb.IsValid ? bb.Center : Point3d.Origin;
        }

        private static string InferCurveName(object goo, Curve c)
        {
            // Reads public properties named Name, UserString and Value by reflection, in that
            // order, and returns the first whose text is not blank. An empty string means none was
            // found.
            if (goo == null) return "";
            string[] names = new string[] { "Name", "UserString", "Value" };
            for (int i = 0; i < names.Length; i++)
            {
                PropertyInfo p = goo.GetType().GetProperty(names[i]);
                if (p == null) continue;
                object v = p.GetValue(goo, null);
                string t = v == null ? "" : v.ToString();
                if (!string.IsNullOrWhiteSpace(t)) return t;
            }
            return "";
        }

        private static bool TryBrep(object o, out Brep brep)
        {
            // Stops at the first valid Brep found, in this order. First, a Brep or a Surface
            // directly. Then, for Grasshopper goo, a cast to Brep, a cast to Surface, and the
            // goo's script variable through TryGeometryAsBrep. Then o (or that script variable)
            // through TryGeometryAsBrep. Last, o's own Geometry, ObjectGeometry and Value
            // properties. Surfaces are converted to single-face Breps.
            brep = null;
            if (o == null) return false;

            if (o is Brep b0 && b0.IsValid) { brep = b0; return true; }
            if (o is Surface s0 && s0.IsValid)
            {
                brep = Brep.CreateFromSurface(s0);
                return brep != null && brep.IsValid;
            }

            object scriptEquivalent = o;
            IGH_Goo goo = o as IGH_Goo;
            if (goo != null)
            {
                Brep gb;
                if (goo.CastTo(out gb) && gb != null && gb.IsValid) { brep = gb; return true; }
                Surface gs;
                if (goo.CastTo(out gs) && gs != null && gs.IsValid)
                {
                    brep = Brep.CreateFromSurface(gs);
                    return brep != null && brep.IsValid;
                }
                object script = goo.ScriptVariable();
                // The reference check skips the script variable when it is the goo object itself,
                // which has already been examined.
                if (script != null && !ReferenceEquals(script, o) && TryGeometryAsBrep(script, out brep))
                    return brep != null && brep.IsValid;
                // From here on the script variable, when there is one, takes o's place for the
                // TryGeometryAsBrep pass.
                scriptEquivalent = (script != null) ? script : scriptEquivalent;
            }

            if (TryGeometryAsBrep(scriptEquivalent, out brep))
                return brep != null && brep.IsValid;

            // This pass reads o itself, even when the pass above examined the script variable
            // instead.
            string[] names = new string[] { "Geometry", "ObjectGeometry", "Value" };
            for (int i = 0; i < names.Length; i++)
            {
                PropertyInfo p = o.GetType().GetProperty(names[i]);
                if (p == null) continue;
                object v = p.GetValue(o, null);
                if (v is Brep b && b.IsValid) { brep = b; return true; }
                if (v is Surface s && s.IsValid)
                {
                    brep = Brep.CreateFromSurface(s);
                    if (brep != null && brep.IsValid) return true;
                }
            }
            return false;
        }

        private static bool TryGeometryAsBrep(object mo, out Brep brep)
        {
            // Looks only at properties named Geometry, ObjectGeometry and Value, in that order. It
            // accepts a valid Brep, or a valid Surface converted to a Brep; properties holding
            // anything else are skipped.
            brep = null;
            if (mo == null) return false;
            Type t = mo.GetType();
            string[] names = new string[] { "Geometry", "ObjectGeometry", "Value" };
            for (int i = 0; i < names.Length; i++)
            {
                PropertyInfo p = t.GetProperty(names[i]);
                if (p == null) continue;
                object v = p.GetValue(mo, null);
                if (v is Brep b && b.IsValid) { brep = b; return true; }
                GeometryBase gb = v as GeometryBase;
                if (gb != null)
                {
                    brep = gb as Brep;
                    if (brep != null && brep.IsValid) return true;
                    Surface s = gb as Surface;
                    if (s != null && s.IsValid)
                    {
                        brep = Brep.CreateFromSurface(s);
                        if (brep != null && brep.IsValid) return true;
                    }
                }
            }
            return false;
        }

        private static Curve TryCurve(object o)
        {
            // Uses the same order of attempts as TryBrep: the object itself, a goo cast, the goo's
            // script variable, then the property pass on o. Nothing is converted from other
            // geometry types, so only values that already are valid Curves succeed.
            if (o == null) return null;
            if (o is Curve c0 && c0.IsValid) return c0;

            object scriptEquivalent = o;
            IGH_Goo goo = o as IGH_Goo;
            if (goo != null)
            {
                Curve c;
                if (goo.CastTo(out c) && c != null && c.IsValid) return c;
                object script = goo.ScriptVariable();
                if (script != null && !ReferenceEquals(script, o))
                {
                    Curve cs = TryGeometryAsCurve(script);
                    if (cs != null) return cs;
                }
                scriptEquivalent = (script != null) ? script : scriptEquivalent;
            }

            Curve fromScript = TryGeometryAsCurve(scriptEquivalent);
            if (fromScript != null) return fromScript;

            string[] names = new string[] { "Geometry", "ObjectGeometry", "Value" };
            for (int i = 0; i < names.Length; i++)
            {
                PropertyInfo p = o.GetType().GetProperty(names[i]);
                if (p == null) continue;
                Curve cRaw = p.GetValue(o, null) as Curve;
                if (cRaw != null && cRaw.IsValid) return cRaw;
            }
            return null;
        }

        private static Curve TryGeometryAsCurve(object mo)
        {
            // Returns the first valid Curve held by the Geometry, ObjectGeometry or Value
            // property, or null when none holds one.
            if (mo == null) return null;
            Type t = mo.GetType();
            string[] names = new string[] { "Geometry", "ObjectGeometry", "Value" };
            for (int i = 0; i < names.Length; i++)
            {
                PropertyInfo p = t.GetProperty(names[i]);
                if (p == null) continue;
                object v = p.GetValue(mo, null);
                Curve c = v as Curve;
                if (c != null && c.IsValid) return c;
                GeometryBase gb = v as GeometryBase;
                if (gb != null)
                {
                    c = gb as Curve;
                    if (c != null && c.IsValid) return c;
                }
            }
            return null;
        }

        private static List<string> ToStringList(List<object> items, int alignCount = -1)
        {
            // Turns items into strings, with null, missing or blank entries becoming null. A
            // positive alignCount sets a minimum length padded with nulls, but items past it are
            // never dropped. Example: two items with alignCount 4 give [a, b, null, null]; a null
            // list with alignCount 3 gives three nulls.
            var list = new List<string>();
            if (items == null)
            {
                if (alignCount > 0) for (int i = 0; i < alignCount; i++) list.Add(null);
                return list;
            }

            int n = alignCount > 0 ? Math.Max(alignCount, items.Count) : items.Count;
            for (int i = 0; i < n; i++)
            {
                if (i >= items.Count || items[i] == null) { list.Add(null); continue; }
                // GH_String is read through Value rather than ToString, so its raw text is kept.
                if (items[i] is GH_String gs) list.Add(string.IsNullOrWhiteSpace(gs.Value) ? null : gs.Value);
                else
                {
                    string s = items[i].ToString();
                    list.Add(string.IsNullOrWhiteSpace(s) ? null : s);
                }
            }
            return list;
        }

        private static string ShortName(string raw)
        {
            // Keeps the text after the last dot, trimmed. Example: " Hull.Sheer.Port " gives
            // "Port". A trailing dot keeps the whole trimmed text, so "Port." stays "Port."; blank
            // input gives null.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string s = raw.Trim();
            int dot = s.LastIndexOf('.');
            if (dot >= 0 && dot < s.Length - 1) s = s.Substring(dot + 1);
            return s.Trim();
        }

        private static bool TryJsonNumber(List<string> json, string key, out double value)
        {
            // Scans the strings in list order and, inside each parsed object, its keys in
            // enumeration order. It returns the first key that matches and whose value converts to
            // a number. Blank or unparseable strings are skipped, so a later string can still
            // supply the key.
            value = 0.0;
            if (json == null) return false;
            for (int i = 0; i < json.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(json[i])) continue;
                Dictionary<string, HullJsonValue> values;
                string err;
                if (!HullJsonSimple.TryParseObjectMerged(json[i], out values, out err)) continue;
                foreach (KeyValuePair<string, HullJsonValue> kv in values)
                {
                    if (JsonKey.Matches(kv.Key, key) && kv.Value.TryGetDouble(out value, null, kv.Key))
                        return true;
                }
            }
            // Reset because every TryGetDouble call writes its out argument, failed ones included.
            value = 0.0;
            return false;
        }

        private static double CmToMm(double value)
        {
            // Multiplies by ten only when the magnitude is at most 2000; larger magnitudes pass
            // through unchanged. Example: 150 becomes 1500, -2000 becomes -20000, and 2500 stays
            // 2500.
            return Math.Abs(value) <= 2000.0 ? value * 10.0 : value;
        }

        private static int ReadTunnelFlattening(List<string> json, List<string> msg)
        {
            // Reads the key as a number first, then as an integer string; absent input gives 0.
            // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. A string such as
            // "2.0" fails int.TryParse, which leaves ft at 0.
            int ft = 0;
            double v;
            if (TryJsonNumber(json, "Tunnel flattening", out v)) ft = (int)Math.Round(v);
            else
            {
                string s;
                if (TryJsonString(json, "Tunnel flattening", out s))
                    int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ft);
            }
            if (ft < 0) ft = 0;
            // The value is clamped to 0..3, and only the upper clamp adds a message.
            if (ft > 3) { msg.Add("Tunnel flattening above Strong - held at Strong."); ft = 3; }
            return ft;
        }

        private static bool TryJsonString(List<string> json, string key, out string value)
        {
            // String counterpart of TryJsonNumber, with the same scanning order and the same key
            // matching.
            value = null;
            if (json == null) return false;
            for (int i = 0; i < json.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(json[i])) continue;
                Dictionary<string, HullJsonValue> values;
                string err;
                if (!HullJsonSimple.TryParseObjectMerged(json[i], out values, out err)) continue;
                foreach (KeyValuePair<string, HullJsonValue> kv in values)
                {
                    if (JsonKey.Matches(kv.Key, key) && kv.Value.TryGetString(out value, null, kv.Key))
                        return true;
                }
            }
            return false;
        }

        /// <summary>Cut BUS bow with the deck surface; returns trimmed BUS or null on failure.</summary>
        private static Brep CutBusBowWithDeckSurface(Brep bus, Brep deck, double xBow, double tol, List<string> msg, List<object> preview)
        {
            // A null return always means BUS is left uncut. The input checks and the case of no
            // usable intersection curve return without a message; every other failure adds one.
            // The steps run in order: intersect, split by the deck surface, split by curves as
            // fallback, classify the pieces, then rejoin the kept ones.
            if (bus == null || !bus.IsValid || deck == null || !deck.IsValid) return null;
            var bbox = bus.GetBoundingBox(true);
            if (!bbox.IsValid) return null;

            Curve[] cuts;
            Point3d[] events;
            if (!Intersection.BrepBrep(bus, deck, tol, out cuts, out events) || cuts == null || cuts.Length == 0)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "BUS bow cut: no BUS∩deck curve (BUS Z={0:F0}..{1:F0}, xBow={2:F0}) — left uncut.", bbox.Min.Z, bbox.Max.Z, xBow));
                return null;
            }
            // across becomes the largest X reached by any valid intersection curve, and length
            // their summed length. Each such curve is copied into preview, even when the cut later
            // fails.
            bool any = false; double across = double.NegativeInfinity, length = 0.0;
            for (int i = 0; i < cuts.Length; i++)
                if (cuts[i] != null && cuts[i].IsValid)
                {
                    var cb = cuts[i].GetBoundingBox(true);
                    if (cb.IsValid) { if (!any || cb.Max.X > across) { any = true; across = cb.Max.X; } length += cuts[i].GetLength(); preview.Add(cuts[i].DuplicateCurve()); }
                }
            if (!any) return null;
            // above is an X threshold aft of the cut: across plus the larger of
            // MinBrdgFaceHeightMm and 2 % of BUS's X extent. Example: across 800 and an X extent
            // of 6000 give 800 + max(MinBrdgFaceHeightMm, 120).
            double above = across + Math.Max(MinBrdgFaceHeightMm, 0.02 * (bbox.Max.X - bbox.Min.X));
            Brep[] pieces = null;
            string path = "deck surface";
            try { pieces = bus.Split(deck, tol); } catch { pieces = null; }
            if (pieces == null || pieces.Length < 2)
            {
                // The fallback cutters are the intersection curves, each lengthened 250 mm at both
                // ends by straight lines so they reach further across BUS. A curve that cannot be
                // extended is used as is.
                path = "BUS∩deck curves";
                var cutters = new List<Curve>();
                for (int i = 0; i < cuts.Length; i++)
                {
                    if (cuts[i] == null || !cuts[i].IsValid) continue;
                    Curve ext = cuts[i];
                    try
                    {
                        Curve e = cuts[i].Extend(CurveEnd.Both, 250.0, CurveExtensionStyle.Line);
                        if (e != null && e.IsValid) ext = e;
                    }
                    catch { }
                    cutters.Add(ext);
                }
                try { pieces = bus.Split(cutters, tol); } catch { pieces = null; }
            }
            if (pieces == null || pieces.Length < 2)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "BUS bow cut: cut len={0:F0} mm at X≤{1:F0} but Split gave {2} piece(s) — left uncut.", length, across, pieces == null ? 0 : pieces.Length));
                return null;
            }
            var keep = new List<Brep>();
            int discarded = 0;
            // A piece is kept when its box reaches aft past above, or when IsAboveDeck does not
            // report it above the deck; every other valid piece is discarded. Pieces whose
            // vertical line misses the deck are therefore kept.
            for (int p = 0; p < pieces.Length; p++)
            {
                if (pieces[p] == null || !pieces[p].IsValid) continue;
                var pb = pieces[p].GetBoundingBox(true);
                if (pb.IsValid && pb.Max.X > above || !IsAboveDeck(pieces[p], deck, tol)) keep.Add(pieces[p]);
                else { discarded++; }
            }
            // The cut only counts when it removed at least one piece and kept at least one.
            if (keep.Count == 0 || discarded == 0)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture, "BUS bow cut: {0} split gave {1} piece(s), none above the deck to discard — left uncut.",
                    path, pieces.Length));
                return null;
            }
            Brep chosen = keep[0];
            if (keep.Count > 1)
            {
                // Kept pieces are rejoined with a tolerance of at least MaxWorkingTolMm. If that
                // does not give exactly one valid Brep, the piece with the greatest X extent is
                // returned alone and the others are dropped.
                Brep[] joined = Brep.JoinBreps(keep, Math.Max(tol, MaxWorkingTolMm));
                if (joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid) chosen = joined[0];
                else
                {
                    double bestLen = double.NegativeInfinity;
                    for (int k = 0; k < keep.Count; k++)
                    {
                        var kb = keep[k].GetBoundingBox(true); double lenk = kb.IsValid ? (kb.Max.X - kb.Min.X) : double.NegativeInfinity;
                        if (lenk > bestLen) { bestLen = lenk; chosen = keep[k]; }
                    }
                    msg.Add("BUS bow cut: JoinBreps failed — kept the longest tunnel piece only.");
                }
            }
            msg.Add(string.Format(CultureInfo.InvariantCulture, "BUS bow cut: {0} split ({1} pcs), cut len={2:F0} mm at X≤{3:F0} — kept {4} below deck/aft, discarded {5} above deck.",
                path, pieces.Length, length, across, keep.Count, discarded));
            return chosen;
        }

        /// <summary>True when part centroid sits above the nearest deck hit at the same world XY.</summary>
        private static bool IsAboveDeck(Brep part, Brep deck, double tol)
        {
            // Null inputs, or a line that misses the deck, give false.
            if (part == null || deck == null) return false;
            Point3d c = Centroid(part);
            Curve[] zCurves; Point3d[] zPts;
            // A vertical line reaching 100000 below and above the centroid is intersected with the
            // deck, with a tolerance of at least 0.01.
            LineCurve topRay = new LineCurve(new Point3d(c.X, c.Y, c.Z - 100000.0), new Point3d(c.X, c.Y, c.Z + 100000.0));
            bool hit = Intersection.CurveBrep(topRay, deck, Math.Max(tol, 0.01), out zCurves, out zPts);
            if (!hit || zPts == null || zPts.Length == 0) return false;
            // The deck height is the hit nearest the centroid in Z. Example: hits at Z 1800 and
            // 2600 with the centroid at 2000 give 1800.
            double deckZ = zPts[0].Z; double best = Math.Abs(zPts[0].Z - c.Z);
            for (int k = 1; k < zPts.Length; k++)
            {
                double dz = Math.Abs(zPts[k].Z - c.Z);
                if (dz < best) { best = dz; deckZ = zPts[k].Z; }
            }
            // The centroid must clear the deck by more than the larger of 10·tol and 1. With tol
            // 0.01 that is 1, so in the example above 2000 > 1801 and the result is true.
            return c.Z > deckZ + Math.Max(tol * 10.0, 1.0);
        }
    }
}
