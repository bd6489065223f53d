using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using R = Rhino;
using Rg = Rhino.Geometry;
using Rdoc = Rhino.DocObjects;
using Rel = Rhino.Geometry.Intersect;

namespace RalvoNix.Engineering
{
    // ---------------------------------------------------------------------------------------
    // THE TANK BUILDER. Each station between the Start and End transverse lines gets a closed
    // section outline. The outlines are lofted into a cutter, and the cutter is intersected with
    // the hull (built-in tank). A loose tank instead lofts sections of the hull offset inboard
    // by the clearance. Volume, mass and centres of gravity are then reported as weight rows.
    // ---------------------------------------------------------------------------------------
    public static class TankBuilder
    {
        public const string Rev = "261001.3";

        public const double UsableFraction = 0.9;

        private const double WallDropMm = 10.0; // the cutter's side plate runs on this far below Top Z - Outer Ht
        private const double SectionSpacingMm = 250.0; // one station per this many mm along the tank (plus one each end)
        public const double StationSnapMm = 300.0; // a stored station must lie this close to a transverse line
        private const int PlateCurvePoints = 6;
        private const int BaseSamples = 60; // points along the loose tank's offset hull floor per section

        /// <summary>
        /// All transverse XV curves, sorted by their X station, with names made unique.
        /// </summary>
        public static List<XvItem> ReadXvList(List<object> items, double mmScale, TankReport report)
        {
            var list = new List<XvItem>();
            if (items == null) return list;
            int skipped = 0;
            foreach (var o in items)
            {
                var c = ToCurve(o);
                // Null items are dropped without a count; only non-null items that are not curves
                // are reported.
                if (c == null) { if (o != null) skipped++; continue; }
                // X station at the curve's length midpoint, not an endpoint.
                double station = c.PointAtNormalizedLength(0.5).X * mmScale;
                // The Rhino name, or the X station as a fallback.
                string nm = ObjectName(o);
                if (string.IsNullOrWhiteSpace(nm))
                    nm = "X" + ((long)Math.Round(station, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
                list.Add(new XvItem { Crv = c, Name = nm.Trim(), Id = ObjectId(o), StationMm = station });
            }
            // The list is sorted before names are made unique. Suffixes therefore follow station
            // order, and an index given for Start or End counts from the lowest X.
            list.Sort((a, b) => a.StationMm.CompareTo(b.StationMm));

            // Make the names unique by suffixing only the ones that clash.
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var xi in list)
            {
                seen.TryGetValue(xi.Name, out int n);       // absent => 0
                seen[xi.Name] = n + 1;
                // Names compare case-insensitively: "Frame", "frame" and "FRAME" become "Frame",
                // "frame (2)" and "FRAME (3)".
                if (n > 0) xi.Name = xi.Name + " (" + (n + 1) + ")";
            }

            if (skipped > 0)
                report.Info(skipped + " item(s) on XV are not curves; ignored.");
            return list;
        }

        /// <summary>The object's Name, read off the wrapper or the model object it carries.</summary>
        private static string ObjectName(object o)
        {
            try
            {
                var g = o as IGH_Goo;
                object inner = o;
                // A wrapper that is not itself a model object is unwrapped, but only when what it
                // carries is a model object.
                if (g != null && !(o is ModelObject))
                {
                    var v = g.ScriptVariable();
                    if (v is ModelObject) inner = v;
                }
                // Any object with a Name property is read through reflection.
                var p = inner.GetType().GetProperty("Name");
                var name = p != null ? p.GetValue(inner, null) : null;
                return name != null ? name.ToString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The object's Guid, where the wrapper or the object carries one.</summary>
        private static Guid ObjectId(object o)
        {
            try
            {
                var g = o as IGH_Goo;
                object inner = o;
                if (g != null && !(o is ModelObject))
                {
                    var v = g.ScriptVariable();
                    if (v is ModelObject) inner = v;
                }
                // The first non-empty Guid, trying Id before ReferenceID.
                foreach (var name in new[] { "Id", "ReferenceID" })
                {
                    var p = inner.GetType().GetProperty(name);
                    var id = p != null ? p.GetValue(inner, null) : null;
                    if (id is Guid && (Guid)id != Guid.Empty) return (Guid)id;
                }
            }
            catch { }
            return Guid.Empty;
        }

        public sealed class XvItem
        {
            public Rg.Curve Crv;
            public string Name;
            public Guid Id;
            public double StationMm;
        }

        /// <summary>
        /// A station line: the Start/End line by its Guid, else the XV line nearest the stored station,
        /// else whatever is wired or typed into the slot.
        /// </summary>
        private static Xv MakeXv(object o, string id, double wantMm, string pin, List<XvItem> xvList, double mmScale,
                                 TankReport report, string tag, Dictionary<string, string> endHints)
        {
            // The stored Guid or station is used only when the slot is empty; anything wired or
            // typed into it wins.
            if (string.IsNullOrWhiteSpace(TankSettings.Str(o)))
            {
                Guid gid;
                if (Guid.TryParse(id ?? "", out gid) && gid != Guid.Empty)
                {
                    bool redrawn;
                    // The lookup goes by Guid only, with no text, so the text hints are not tried.
                    XvItem sx = FindEnd(null, id, xvList, endHints, out redrawn);
                    if (sx == null)
                    {
                        report.Fail(tag + ": the " + pin + " is not in this model.",
                            "Select " + (pin.StartsWith("Start") ? "Start @ transverse" : "End @") + " again on the tank card.");
                        return null;
                    }
                    if (redrawn) report.Info(tag + ": " + pin + " was redrawn; using " + sx.Name + ".");
                    return MakeXvCurve(sx.Crv, sx.Name, pin, mmScale, report, tag);
                }
            }
            // The stored station is used only when there is no usable Guid.
            if (string.IsNullOrWhiteSpace(TankSettings.Str(o)) && !double.IsNaN(wantMm))
            {
                XvItem near = NearestXv(wantMm, pin, xvList, report, tag);
                if (near != null) return MakeXvCurve(near.Crv, near.Name, pin, mmScale, report, tag);
                return null;
            }
            return MakeXv(o, id, pin, xvList, mmScale, report, tag, endHints);
        }

        /// <summary>
        /// The Start/End <see cref="XvItem"/>: by its Guid, else by its recorded name, else by the
        /// name the end hints give for the text or the Guid.
        /// </summary>
        private static XvItem FindEnd(string text, string id, List<XvItem> xvList,
                                      Dictionary<string, string> hints, out bool redrawn)
        {
            redrawn = false;
            if (xvList == null) return null;
            string name;
            Guid gid;
            Dropdowns.ParseLine(text, out name, out gid);
            // A Guid passed alongside overrides the one in the text.
            Guid side;
            if (Guid.TryParse(id ?? "", out side) && side != Guid.Empty) gid = side;
            if (gid != Guid.Empty)
            {
                var byId = xvList.FirstOrDefault(x => x.Id == gid);
                if (byId != null) return byId;
            }
            if (!string.IsNullOrEmpty(name))
            {
                var byName = xvList.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (byName != null)
                {
                    // A line found by name while a Guid was given means it was redrawn under a new
                    // Guid.
                    redrawn = gid != Guid.Empty;
                    return byName;
                }
            }
            string hint = null;
            if (hints != null)
            {
                // Hints are looked up by the unquoted text first, then by the Guid in "D" form.
                var key = Dropdowns.Unquote(text);
                if (string.IsNullOrEmpty(key) || !hints.TryGetValue(key, out hint))
                    if (gid != Guid.Empty) hints.TryGetValue(gid.ToString("D"), out hint);
            }
            if (!string.IsNullOrWhiteSpace(hint))
            {
                var byHint = xvList.FirstOrDefault(x => string.Equals(x.Name, hint.Trim(), StringComparison.OrdinalIgnoreCase));
                if (byHint != null)
                {
                    redrawn = true;
                    return byHint;
                }
            }
            return null;
        }

        /// <summary>The XV line nearest the stored station, so Start/End always land on a real transverse line.</summary>
        private static XvItem NearestXv(double wantMm, string pin, List<XvItem> xvList, TankReport report, string tag)
        {
            string stTxt = F0(wantMm) + " mm";
            if (xvList == null || xvList.Count == 0)
            {
                report.Fail(tag + ": " + pin + " is " + stTxt + " but nothing is on XV.", "Wire the transverse curves into XV.");
                return null;
            }
            var best = xvList.OrderBy(x => Math.Abs(x.StationMm - wantMm)).First();
            double off = Math.Abs(best.StationMm - wantMm);
            // This fails when every line lies more than StationSnapMm from the stored station.
            if (off > StationSnapMm)
            {
                var near = xvList.OrderBy(x => Math.Abs(x.StationMm - wantMm)).Take(3)
                                 .Select(x => x.Name + " (" + F0(x.StationMm) + ")");
                report.Fail(tag + ": no transverse line within " + F0(StationSnapMm) + " mm of " + pin + " " + stTxt + ".",
                    "Set " + pin + " to a line's station. Nearest: " + string.Join(", ", near.ToArray()) + ".");
                return null;
            }
            report.Info(tag + ": " + pin + " " + stTxt + " -> " + best.Name + " (" + F0(off) + " mm off).");
            return best;
        }

        private static Xv MakeXv(object o, string id, string pin, List<XvItem> xvList, double mmScale,
                                 TankReport report, string tag, Dictionary<string, string> endHints)
        {
            string text = null;
            var c = ToCurve(o);
            if (c == null)
            {
                text = TankSettings.Str(o);
                // A name (not a number) in the slot: find the line it names.
                if (!string.IsNullOrWhiteSpace(text) && !TankSettings.Num(o, out _))
                {
                    var fnd = FindEnd(text, id, xvList, endHints, out bool redrawn);
                    if (fnd == null)
                    {
                        string nm, key, loc;
                        Dropdowns.ParseLine(text, out nm, out _);
                        if (string.IsNullOrEmpty(nm) && endHints != null && endHints.TryGetValue(Dropdowns.Unquote(text), out key)) nm = key;
                        loc = string.IsNullOrEmpty(nm) ? "" : " '" + nm + "'";
                        var btn = pin.StartsWith("Start") ? "Start @ transverse" : "End @";
                        report.Fail(tag + ": the " + pin + loc + " is not in this model.", "Select " + btn + " again on the tank card.");
                        return null;
                    }
                    if (redrawn) report.Info(tag + ": " + pin + " was redrawn; using " + fnd.Name + ".");
                    c = fnd.Crv;
                    text = fnd.Name;
                }
            }
            double n;
            // Only a whole number counts as an index into the station-sorted list. A fraction
            // falls through to the failure below.
            if (c == null && TankSettings.Num(o, out n) && Math.Abs(n - Math.Round(n)) < 1e-9)
            {
                int k = (int)Math.Round(n);
                if (xvList == null || xvList.Count == 0)
                {
                    report.Fail(tag + ": " + pin + " is an index (" + k + ") but nothing is on XV.",
                                "Wire the transverse curves into XV, or wire a line straight into " + pin + ".");
                    return null;
                }
                if (k < 0 || k >= xvList.Count)
                {
                    report.Fail(tag + ": " + pin + " index " + k + " is outside the XV list (0 to " + (xvList.Count - 1) + ").",
                                "Pick " + pin + " from its dropdown.");
                    return null;
                }
                c = xvList[k].Crv;
                text = xvList[k].Name;
            }
            if (c == null)
            {
                report.Fail(tag + ": nothing usable on " + pin + ".",
                            "Press Pick " + pin.ToLowerInvariant() + " on the tank card, or wire a transverse line into it.");
                return null;
            }
            return MakeXvCurve(c, text, pin, mmScale, report, tag);
        }

        private static Xv MakeXvCurve(Rg.Curve c, string label, string pin, double mmScale, TankReport report, string tag)
        {
            var s = c.PointAtStart; var e = c.PointAtEnd;
            var run = new Rg.Vector3d(e.X - s.X, e.Y - s.Y, 0);
            // Unitize fails on a line whose ends coincide in plan. A Run.Y below 0.2 means the
            // line is more than about 78 deg off athwartships.
            if (!run.Unitize() || Math.Abs(run.Y) < 0.2)
            {
                report.Fail(tag + ": the " + pin + " line does not run across the boat.", "Use a transverse line (athwartships in plan) for " + pin + ".");
                return null;
            }
            if (run.Y < 0) run = -run;      // stable sense regardless of how the line was stored; positive to starboard
            double station = c.PointAtNormalizedLength(0.5).X * mmScale;
            // With no label, the line is named from its X station, as in ReadXvList.
            return new Xv { Name = label ?? ("X" + ((long)Math.Round(station, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture)),
                            StationMm = station, A = s, Run = run,
                            Plane = new Rg.Plane(s, run, Rg.Vector3d.ZAxis) };
        }

        /// <summary>
        /// Stations from start to end, at most SectionSpacingMm apart, each on its own plane; the run
        /// direction is blended linearly between the two end lines.
        /// </summary>
        private static List<Xv> Between(Xv start, Xv end, double mmScale)
        {
            var list = new List<Xv> { start };
            // There is always at least one step, so a tank shorter than the spacing still gets its
            // two end sections. A 1100 mm tank gives ceil(4.4) = 5 steps: four inner stations 220
            // mm apart plus the two end lines, six sections in all.
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(end.StationMm - start.StationMm) / TankBuilder.SectionSpacingMm));
            // These are the end lines' points on the centreline at Z 0; the inner stations are
            // spaced evenly between them.
            var pa = At(start, 0, 0); var pb = At(end, 0, 0);
            for (int i = 1; i < steps; i++)
            {
                double t = i / (double)steps;
                var p = pa + (pb - pa) * t;
                // Both runs point to starboard (Run.Y > 0), so the blend never cancels out. After
                // unitizing, Run.Y stays at 0.2 or more, as At needs.
                var run = start.Run * (1 - t) + end.Run * t;
                run.Unitize();
                list.Add(new Xv { Name = "X" + ((long)Math.Round(p.X * mmScale)).ToString(CultureInfo.InvariantCulture),
                                  StationMm = p.X * mmScale, A = p, Run = run,
                                  Plane = new Rg.Plane(p, run, Rg.Vector3d.ZAxis) });
            }
            list.Add(end);
            return list;
        }

        /// <summary>A hull or XV item as a Curve: a bare curve, a Grasshopper wrapper, or a model object.</summary>
        public static Rg.Curve ToCurve(object o)
        {
            if (o == null) return null;
            var c = o as Rg.Curve;
            // An invalid bare curve gives null; it is not passed on to the conversions below.
            if (c != null) return c.IsValid ? c : null;
            if (GH_Convert.ToCurve(o, ref c, GH_Conversion.Secondary) && c != null && c.IsValid) return c;
            var g = o as IGH_Goo;
            if (g != null)
            {
                if (g.CastTo<Rg.Curve>(out c) && c != null && c.IsValid) return c;
                // As a last resort, the wrapper's script value is used if it is a curve.
                c = g.ScriptVariable() as Rg.Curve;
            }
            return (c != null && c.IsValid) ? c : null;
        }

        // A point on a transverse line at (world y, world z).
        private static Rg.Point3d At(Xv xv, double y, double z)
        {
            double t = (y - xv.A.Y) / xv.Run.Y;                 // Run.Y is never near zero: every station line runs across the boat
            var p = xv.A + xv.Run * t;
            return new Rg.Point3d(p.X, p.Y, z);
        }

        // ------------------------------------------------------------------
        // Geometry: the tank.
        // ------------------------------------------------------------------

        // |InY| < 1 mm is a centre tank; otherwise one side, or both sides (" S" and " P").
        public static List<TankResult> Build(TankSettings s, List<XvItem> xvList,
                                             Rg.Brep vessel, double mmScale, double tol, TankReport report, Dictionary<string, string> endHints)
        {
            var list = new List<TankResult>();
            // From here on a centre tank is marked by InY = NaN. BuildOne tests for NaN, not for a
            // small value, so this write-back is needed.
            if (double.IsNaN(s.InYMm) || Math.Abs(s.InYMm) < 1.0) { s.InYMm = double.NaN; var one = BuildOne(s, xvList, vessel, mmScale, tol, report, endHints); if (one != null) list.Add(one); }
            else if (!s.BothSides) { var one = BuildOne(s.CopyFor(s.Name, s.OtherSide ? -Math.Abs(s.InYMm) : Math.Abs(s.InYMm)), xvList, vessel, mmScale, tol, report, endHints); if (one != null) list.Add(one); }
            else
            {
                double y = Math.Abs(s.InYMm);
                // " S" is built at +Y (starboard) and " P" at -Y (port).
                foreach (var side in new[] { new { Tag = " S", Y = y }, new { Tag = " P", Y = -y } })
                {
                    var one = BuildOne(s.CopyFor(s.Name + side.Tag, side.Y), xvList, vessel, mmScale, tol, report, endHints);
                    if (one != null) list.Add(one);
                }
            }
            return list;
        }

        private static TankResult BuildOne(TankSettings s, List<XvItem> xvList,
                                           Rg.Brep vessel, double mmScale, double tol, TankReport report, Dictionary<string, string> endHints)
        {
            string tag = "'" + s.Name + "'";
            double internalToModel = 1.0 / mmScale;
            // Outer Ht 0, or an angle at or past 90 deg, is a flat top.
            bool flatTop = s.OutHtMm == 0 || Math.Abs(s.OutAngDeg) >= 90;
            // Top Z is always needed; Outer Ht only when the top is not flat.
            if (double.IsNaN(s.TopZMm) || (!flatTop && double.IsNaN(s.OutHtMm))) { report.Fail(tag + ": Outer Ht and Top Z are both needed.", "Set OutHt and TopZ (mm, global Z)."); return null; }
            if (!flatTop && s.OutHtMm < 0) { report.Fail(tag + ": Outer Ht (" + F0(s.OutHtMm) + ") is below 0 - it is the side height measured down from Top Z.", "Set OutHt to the height of the side plate, mm (0 = flat top)."); return null; }
            // At 80 deg the tangent is about 5.67, so a 100 mm plate would lean in 567 mm. Steeper
            // angles are refused here, and 90 or more is taken as a flat top.
            if (!flatTop && Math.Abs(s.OutAngDeg) >= 80) { report.Fail(tag + ": Outer Angle " + F0(s.OutAngDeg) + " deg is too flat (measured from vertical).", "Use -80 to 80 deg, or 90 for a flat top."); return null; }

            double rho;
            if (!Fluids.TryGetValue(s.Fluid ?? "", out rho)) { report.Fail(tag + ": fluid '" + s.Fluid + "' is not in the list.", "Pick one from the Fluid dropdown (" + string.Join(", ", Fluids.Keys) + ")."); return null; }
            if (s.BuiltIn && NoIntegral.Contains(s.Fluid)) { report.Fail(tag + ": " + s.Fluid + " must not be in a built-in tank (ISO 21487: petrol tanks must not be integral with the hull).", "Set BuiltIn = false (loose tank) for " + s.Fluid + ". The tank is still built."); } // a warning, the tank is still built
            if (!s.BuiltIn && s.ClearMm < 0) { report.Fail(tag + ": Clear is negative.", "Clearance is a gap inboard of the hull; use 0 or more."); return null; }

            var stx = MakeXv(s.Stx, s.StxId, s.StxMm, "Start line", xvList, mmScale, report, tag, endHints);
            var enx = MakeXv(s.Enx, s.EnxId, s.EnxMm, "End line", xvList, mmScale, report, tag, endHints);
            if (stx == null || enx == null) return null;
            // Start and End stations less than 1 mm apart count as the same line.
            if (Math.Abs(stx.StationMm - enx.StationMm) < 1.0) { report.Fail(tag + ": Start and End are the same line.", "Pick two different lines in Start @ transverse and End @."); return null; }
            if (stx.StationMm > enx.StationMm) { var h = stx; stx = enx; enx = h; }          // station order = tank length, regardless of how the two lines were picked

            var stations = Between(stx, enx, mmScale);          // the two end lines themselves are the first and last sections
            // For a flat top the side plates have no height and the hull is cut at Top Z itself.
            // Otherwise, for example, Top Z 800 and Outer Ht 300 put the hull line at Z 500 mm.
            double topZ = flatTop ? s.TopZMm : s.TopZMm - s.OutHtMm;  // Top Z - Outer Ht: where the side plates meet the hull
            double zBtm = topZ * internalToModel;
            double zTop = s.TopZMm * internalToModel;
            double drop = WallDropMm * internalToModel;
            // Clearance applies only to loose tanks. A positive value switches to the loose solid
            // below; a built-in tank is always cut flush with the hull.
            double clear = !s.BuiltIn && s.ClearMm > 0 ? s.ClearMm * internalToModel : 0;
            double tanOut = flatTop ? 0 : Math.Tan(R.RhinoMath.ToRadians(s.OutAngDeg));  // the side plate leans in by height * tanOut
            bool centre = double.IsNaN(s.InYMm);
            int side = centre ? 0 : Math.Sign(s.InYMm);   // +1 starboard, -1 port, 0 centre
            double inhW = centre ? 0 : s.InYMm * internalToModel;   // inner face Y, model units

            // The cutter reaches well past the hull, outboard and below.
            var bb = vessel.GetBoundingBox(true);
            // The margin is a tenth of the hull's bounding-box diagonal, and at least 100 mm.
            // reachY and zLow take the cutter past the widest and lowest hull points by that much.
            double margin = Math.Max(bb.Diagonal.Length * 0.1, 100 * internalToModel);
            double reachY = Math.Max(Math.Abs(bb.Min.Y), Math.Abs(bb.Max.Y)) + margin;
            double zLow = bb.Min.Z - margin;

            var sections    = new List<Rg.Curve>();     // the closed cutter outlines, one per station plane
            var hullS       = new List<Rg.Point3d>();   // hull at Top Z - Outer Ht, starboard
            var hullP       = new List<Rg.Point3d>();   // and port
            var topS        = new List<Rg.Point3d>();   // side plate at Top Z, starboard
            var topP        = new List<Rg.Point3d>();   // and port
            var innerTop    = new List<Rg.Point3d>();   // inner face at Top Z (empty at centre)
            var innerBot    = new List<Rg.Point3d>();   // inner face on the hull (empty at centre)

            foreach (var xv in stations)
            {
                Rg.Point3d hs, hp;
                if (!HullPoints(vessel, xv, zBtm, tol, out hs, out hp)) { report.Fail(tag + ": no hull at Z " + F0(topZ) + " (Top Z - Outer Ht) on " + xv.Name + ".", "TopZ - OutHt must cut the hull at every section from " + stx.Name + " to " + enx.Name + " - reduce OutHt or raise TopZ."); return null; }
                if (centre)
                {
                    // Written as !(x > 0) so that a NaN point also fails. A centre tank needs hull
                    // on both sides of the centreline, with the centreline point at zBtm inside
                    // it.
                    if (!(hs.Y > 0) || !(hp.Y < 0) || !vessel.IsPointInside(At(xv, 0, zBtm), tol, false)) { report.Fail(tag + ": the centreline at Z " + F0(topZ) + " on " + xv.Name + " is not inside the hull.", "Phase 1 is monohull only, and a centre tank needs hull on the CL at TopZ - OutHt."); return null; }
                }
                double yS = hs.Y, yP = hp.Y;
                // A positive Outer Angle leans each plate inboard as it rises: starboard Y falls
                // and port Y grows. At 10 deg, tanOut is about 0.176, so a 300 mm plate moves 53
                // mm in.
                double topYS = yS - (zTop - zBtm) * tanOut;
                double topYP = yP + (zTop - zBtm) * tanOut;

                var poly = new List<Rg.Point3d>();
                if (centre)
                {
                    if (topYS <= topYP) { report.Fail(tag + ": the side plates cross below Top Z on " + xv.Name + ".", "Reduce OutAng or lower TopZ."); return null; }
                    // The side plate's line is carried on WallDropMm below zBtm. Going down by
                    // drop moves it outboard by drop * tanOut, so the outline crosses the hull
                    // skin instead of just touching it at zBtm. The polygon then runs out past the
                    // hull, down below it, across and back up, so the Boolean keeps all of the
                    // hull below the plates and the top.
                    poly.Add(At(xv, yS + drop * tanOut, zBtm - drop));
                    poly.Add(At(xv, reachY, zBtm - drop));
                    poly.Add(At(xv, reachY, zLow));
                    poly.Add(At(xv, -reachY, zLow));
                    poly.Add(At(xv, -reachY, zBtm - drop));
                    poly.Add(At(xv, yP - drop * tanOut, zBtm - drop));
                    poly.Add(At(xv, topYP, zTop));
                    poly.Add(At(xv, topYS, zTop));
                }
                else if (side > 0)
                {
                    if (topYS <= inhW || yS <= inhW) { report.Fail(tag + ": the inner face (Inner dist " + F0(Math.Abs(s.InYMm) / 10.0) + " cm) is outboard of the side plate on " + xv.Name + ".", "Lower Inner dist on the tank card."); return null; }
                    poly.Add(At(xv, yS + drop * tanOut, zBtm - drop));
                    poly.Add(At(xv, reachY, zBtm - drop));
                    poly.Add(At(xv, reachY, zLow));
                    // A side tank's cutter is bounded by the inner face at inhW, from below the
                    // hull up to Top Z.
                    poly.Add(At(xv, inhW, zLow));
                    poly.Add(At(xv, inhW, zTop));
                    poly.Add(At(xv, topYS, zTop));
                }
                else
                {
                    if (topYP >= inhW || yP >= inhW) { report.Fail(tag + ": the inner face (Inner dist " + F0(Math.Abs(s.InYMm) / 10.0) + " cm) is outboard of the side plate on " + xv.Name + ".", "Lower Inner dist on the tank card."); return null; }
                    poly.Add(At(xv, yP - drop * tanOut, zBtm - drop));
                    poly.Add(At(xv, -reachY, zBtm - drop));
                    poly.Add(At(xv, -reachY, zLow));
                    poly.Add(At(xv, inhW, zLow));
                    poly.Add(At(xv, inhW, zTop));
                    poly.Add(At(xv, topYP, zTop));
                }
                poly.Add(poly[0]);
                sections.Add(new Rg.PolylineCurve(poly));
                hullS.Add(hs);
                hullP.Add(hp);
                topS.Add(At(xv, topYS, zTop));
                topP.Add(At(xv, topYP, zTop));
                if (!centre)
                {
                    innerTop.Add(At(xv, inhW, zTop));
                    var innerHit = InnerHullPoint(vessel, xv, inhW, zLow, zTop, tol);
                    // A loose tank may miss here, because its inner face foot is found again on
                    // the offset section and replaces this list.
                    if (!innerHit.IsValid && clear <= 0) { report.Fail(tag + ": the inner face (Inner dist " + F0(Math.Abs(s.InYMm) / 10.0) + " cm) does not meet the hull on " + xv.Name + ".", "Lower Inner dist on the tank card."); return null; }
                    innerBot.Add(innerHit);
                }
            }

            Rg.Brep[] closed;
            if (clear > 0)
            {
                // Loose tank: its own solid, a clearance inboard of the hull.
                string why;
                var looseBot = new List<Rg.Point3d>();
                var looseIn = new List<Rg.Point3d>();
                var loose = LooseSolid(stations, vessel, zBtm, zTop, tanOut, centre, side, inhW, clear, tol, looseBot, looseIn, out why);
                if (loose == null) { report.Fail(tag + ": the loose tank could not be built (" + why + ").", "Try a smaller Clear, or set Clear = 0 (base on the hull) for now."); return null; }
                closed = new[] { loose };
                // The loose solid's floor ends replace the hull points as plate edges. At centre,
                // w1 is starboard and w2 is port. For a side tank, w1 is the outboard edge and w2
                // is the inner face's foot.
                if (centre) { hullS = looseBot; hullP = looseIn; }
                else if (side > 0) { hullS = looseBot; innerBot = looseIn; }
                else               { hullP = looseBot; innerBot = looseIn; }
            }
            else
            {
                var loft = Rg.Brep.CreateFromLoft(sections, Rg.Point3d.Unset, Rg.Point3d.Unset, Rg.LoftType.Straight, false);
                var cutter = loft != null && loft.Length > 0 ? loft[0].CapPlanarHoles(tol) : null;
                if (cutter == null || !cutter.IsSolid)
                { report.Fail(tag + ": the tank cutter did not close.", "Check the hull is closed between " + stx.Name + " and " + enx.Name + "."); return null; }
                // Each face is classed below by a single sample point and normal, so faces are
                // first split at any crease sharper than 1 deg.
                cutter.Faces.SplitKinkyFaces(R.RhinoMath.ToRadians(1.0), true);
                // The Boolean intersection needs the cutter's normals pointing outward.
                if (cutter.SolidOrientation == Rg.BrepSolidOrientation.Inward) cutter.Flip();

                closed = Rg.Brep.CreateBooleanIntersection(cutter, vessel, tol);
                // The Boolean is retried once at ten times the tolerance before failing.
                if (closed == null || closed.Length == 0) closed = Rg.Brep.CreateBooleanIntersection(cutter, vessel, tol * 10);
                if (closed == null || closed.Length == 0) { report.Fail(tag + ": the Boolean of the tank and the hull failed.", "Move OutHt or TopZ a few mm; a height that sits on a hull edge or chine can stop the Boolean."); return null; }
            }

            var res = new TankResult { Name = s.Name, Settings = s, TopZ = zTop };
            res.Solids.AddRange(closed.Where(b => b != null && b.IsValid));
            for (int i = 0; i < res.Solids.Count; i++)
            {
                var m = res.Solids[i].DuplicateBrep();
                // The merge runs on a copy, which is kept only when it is still a valid closed
                // solid.
                if (m.MergeCoplanarFaces(tol) && m.IsValid && m.IsSolid) res.Solids[i] = m;
            }
            var joinedRes = Rg.Brep.JoinBreps(res.Solids, tol);
            res.SolidJoined = joinedRes != null && joinedRes.Length == 1 ? joinedRes[0] : res.Solids.OrderByDescending(Vol).First();   // when the pieces will not join, the biggest one
            // The tolerance is at least 0.5 mm in model units. With a model tolerance of 0.001 mm,
            // 100 * tol is only 0.1 mm, so 0.5 mm applies.
            double joinTol = Math.Max(tol * 100, 0.5 * internalToModel);
            foreach (var solid in res.Solids)
                foreach (var face in solid.Faces)
                {
                    var fc = face.DuplicateFace(false);
                    if (!SamplePoint(fc, out var sp, out var sn)) continue;
                    // An end face lies on the Start or End plane and faces along its normal; 0.99
                    // allows about 8 deg of tilt.
                    bool isEnd   = (Math.Abs(stx.Plane.DistanceTo(sp)) < joinTol && Math.Abs(sn * stx.Plane.Normal) > 0.99)
                                || (Math.Abs(enx.Plane.DistanceTo(sp)) < joinTol && Math.Abs(sn * enx.Plane.Normal) > 0.99);
                    bool isInner = Math.Abs(sp.Z - zTop) < joinTol && Math.Abs(sn.Z) > 0.99;  // the flat top at Top Z
                    // A base face sits the clearance off the hull (on the hull for a built-in tank).
                    bool isBase  = !isEnd && !isInner && Math.Abs(vessel.ClosestPoint(sp).DistanceTo(sp) - clear) < joinTol;
                    if (isEnd) res.Ends.Add(fc);
                    else if (isInner) res.Top.Add(fc);
                    else if (isBase) res.Base.Add(fc);
                    else res.Sides.Add(fc);
                }
            if (s.BuiltIn) res.Base.Clear();  // a built-in tank's bottom is the hull itself
            BuildPlates(res, flatTop, centre, side, hullS, hullP, topS, topP, innerBot, innerTop, tol);
            if (res.PlateTop == null) report.Info(tag + ": the smooth top / side plates could not be built; the faceted faces are used.");

            var mp = Rg.VolumeMassProperties.Compute(res.Solids, true, true, false, false);    // all solids, so multi-solid tanks get the full volume
            if (mp == null || mp.Volume <= 0) { report.Fail(tag + ": the tank volume could not be worked out.", "Check the tank solid is closed."); return null; }
            // Model units cubed times mmScale cubed gives mm3, and 1e-9 turns that into m3. For
            // example, 0.25 m3 is 250 L, or 210 kg of diesel at 840 kg/m3.
            double volumeM3 = mp.Volume * Math.Pow(mmScale, 3) * 1e-9;
            res.VolumeLitres = volumeM3 * 1000;
            res.CgFull = mp.Centroid;
            res.CgHalf = HalfFullCentroid(res.Solids, mp.Volume, tol, out _, out var lowerVol);
            double upperVol = mp.Volume - lowerVol;
            // The upper half's centroid from the same volume moments: full minus lower.
            res.CgUpper = res.CgHalf.IsValid && upperVol > 0
                ? new Rg.Point3d((mp.Volume * res.CgFull.X - lowerVol * res.CgHalf.X) / upperVol,
                               (mp.Volume * res.CgFull.Y - lowerVol * res.CgHalf.Y) / upperVol,
                               (mp.Volume * res.CgFull.Z - lowerVol * res.CgHalf.Z) / upperVol)
                : Rg.Point3d.Unset;
            // The stations were sorted above, so the length is never negative.
            double lengthM = (enx.StationMm - stx.StationMm) / 1000.0;

            double kgFull = volumeM3 * rho;
            res.KgFull = kgFull;
            bool hasSplit = res.CgHalf.IsValid && res.CgUpper.IsValid && lowerVol > 0 && upperVol > 0;
            // Without a usable split, the half row takes half the mass at the full centroid.
            double kgHalf = hasSplit ? lowerVol * Math.Pow(mmScale, 3) * 1e-9 * rho : kgFull * 0.5;
            // The full-load row carries only the upper half, so the H and F rows add up to the
            // full tank. 210 kg full with a 105 kg lower half gives 105 kg in each row.
            double kgUpper = kgFull - kgHalf;
            Rg.Point3d cogHalf = hasSplit ? res.CgHalf : res.CgFull, cogUpper = hasSplit ? res.CgUpper : res.CgFull;
            string cat = "Tank " + s.Fluid;
            // Half load is the lower half; full load adds the upper half.
            res.RowHalfLoad = RowJson(s.Name + " (H)", kgHalf, Mm(cogHalf, mmScale), cat, lengthM, "Loading", "HalfLoad", s.Fluid);
            res.RowFullLoad = RowJson(s.Name + " (F)", kgUpper, Mm(cogUpper, mmScale), cat, lengthM, "Loading", "FullLoad", s.Fluid);
            report.Ok(tag + " " + s.Fluid + ": " + res.VolumeLitres.ToString("0.0", CultureInfo.InvariantCulture) + " L, " + kgFull.ToString("0.0", CultureInfo.InvariantCulture) + " kg full.");
            if (res.Ends.Count < 2) report.Detail("Fewer than two end faces - check the end XVs cut the whole tank.");
            return res;
        }

        // Smooth plates: one ruled side plate per side from its hull line to its Top Z line (unless the top is
        // flat), one ruled inner plate, and the planar top between the outer and the inner Top Z lines.
        private static void BuildPlates(TankResult r, bool flat, bool centre, int side,
                                        List<Rg.Point3d> botS, List<Rg.Point3d> botP, List<Rg.Point3d> topS, List<Rg.Point3d> topP,
                                        List<Rg.Point3d> inBot, List<Rg.Point3d> inTop, double tol)
        {
            // Starboard top and hull lines exist only for a centre or starboard tank, and port
            // lines only for a centre or port tank. A side tank has the inner face in place of the
            // missing side.
            Rg.Curve cSea = centre || side > 0 ? Interp(topS) : null, cFar = centre || side < 0 ? Interp(topP) : null;
            Rg.Curve bSea = centre || side > 0 ? Interp(botS) : null, bFar = centre || side < 0 ? Interp(botP) : null;
            Rg.Curve cIn  = centre ? null                : Interp(inTop);
            Rg.Curve iBase = centre ? null                : Interp(inBot);
            foreach (var crv in new[] { bSea, bFar })
                if (crv != null) r.Edges.Add(crv);

            var bodyPairs = new List<Rg.Brep>();
            foreach (var pair in new[] { new[] { bSea, cSea }, new[] { bFar, cFar }, new[] { iBase, cIn } })
                if (pair[0] != null && pair[1] != null)
                    if (!flat || pair[0] == iBase)
                    {
                        var bodyRule = Rg.NurbsSurface.CreateRuledSurface(pair[0], pair[1])?.ToBrep();
                        // If any plate fails, none of the plate fields are set, and the caller
                        // falls back to the faceted faces.
                        if (bodyRule == null || !bodyRule.IsValid) { return; }
                        bodyPairs.Add(bodyRule);
                    }
            var roof = centre || side > 0 ? cSea : cFar;
            var inner = centre ? cFar : cIn;
            if (roof == null || inner == null) return;
            // Reversing the inner line makes the four curves run head to tail: along the roof,
            // across, back along the inner line, and across to the roof's start.
            var middle = inner.DuplicateCurve(); middle.Reverse();
            var rims = Rg.Curve.JoinCurves(new List<Rg.Curve> { roof, new Rg.LineCurve(roof.PointAtEnd, inner.PointAtEnd), middle,
                                                              new Rg.LineCurve(inner.PointAtStart, roof.PointAtStart) }, tol);
            // Only a single closed outline can be filled as the planar top.
            if (rims == null || rims.Length != 1 || !rims[0].IsClosed) return;
            var cappedPlate = Rg.Brep.CreatePlanarBreps(rims[0], tol);
            if (cappedPlate == null || cappedPlate.Length != 1) return;
            r.PlateSides = bodyPairs;
            r.TopOutline = rims[0]; r.PlateTop = cappedPlate[0];
        }

        private static Rg.Curve Interp(List<Rg.Point3d> pts)
        {
            // An Unset point, such as a missed hull hit, gives no curve at all.
            if (pts == null || pts.Count < 2 || pts.Any(q => !q.IsValid)) return null;
            if (pts.Count == 2) return new Rg.LineCurve(pts[0], pts[1]);
            var curve = Rg.Curve.CreateInterpolatedCurve(pts, 3, Rg.CurveKnotStyle.Uniform);
            if (curve != null && pts.Count > 6)                      // a fit through many points is rebuilt to keep it fair
            {
                var tame = curve.Rebuild(6, 3, true);
                if (tame != null && tame.IsValid) curve = tame;
            }
            return curve;
        }

        // The lowest point where a vertical line at Y = iny on the station plane meets the hull.
        private static Rg.Point3d InnerHullPoint(Rg.Brep vessel, Xv xv, double iny, double zLow, double zTop, double tol)
        {
            Rg.Curve[] crvs; Rg.Point3d[] pts;
            if (!Rel.Intersection.CurveBrep(new Rg.LineCurve(At(xv, iny, zLow), At(xv, iny, zTop)), vessel, tol, out crvs, out pts) || pts == null || pts.Length == 0)
                return Rg.Point3d.Unset;
            return pts.OrderBy(h => h.Z).First();
        }

        // The hull section on the station plane, cut at height z: the most starboard and the most port points.
        private static bool HullPoints(Rg.Brep vessel, Xv xv, double z, double tol, out Rg.Point3d s, out Rg.Point3d p)
        {
            s = p = Rg.Point3d.Unset;
            Rg.Curve[] hullCrvs; Rg.Point3d[] hullLineHits;
            if (!Rel.Intersection.BrepPlane(vessel, xv.Plane, tol, out hullCrvs, out hullLineHits) || hullCrvs == null) return false;

            var cutPlane = new Rg.Plane(new Rg.Point3d(0, 0, z), Rg.Vector3d.ZAxis);
            var hits = new List<Rg.Point3d>();
            foreach (var crv in hullCrvs)
            {
                var inter = Rel.Intersection.CurvePlane(crv, cutPlane, tol);
                if (inter != null) foreach (var iev in inter) hits.Add(iev.PointA);
            }
            if (hits.Count == 0) return false;
            // The extremes are taken over every section curve at z, so when the plane cuts more
            // than one loop, the outermost points win.
            s = hits.OrderByDescending(h => h.Y).First(); p = hits.OrderBy(h => h.Y).First();
            return true;
        }

        // Loose tank: per station the hull section is offset inboard by the clearance; the side plate (and
        // the inner face, or the other side plate at centre) is dropped onto that offset, and the offset's
        // lower run between the two hits becomes the tank's floor. The section outlines loft into a closed solid.
        private static Rg.Brep LooseSolid(List<Xv> stations, Rg.Brep vessel, double zh, double zt, double tan, bool centre, int side,
                                          double iny, double clear, double tol, List<Rg.Point3d> w1Out, List<Rg.Point3d> w2Out, out string why)
        {
            why = null;
            var bb = vessel.GetBoundingBox(true);
            double reach = bb.Diagonal.Length;
            var outlines = new List<Rg.Curve>();
            foreach (var xv in stations)
            {
                var hull = MainSection(vessel, xv.Plane, tol);
                if (hull == null) { why = "no closed hull section at " + xv.Name; return null; }
                double hullArea = Area(hull, tol);

                // The inboard offset: whichever direction gives a smaller closed curve, the largest such.
                Rg.Curve off = null;
                double offArea = 0;
                foreach (double sign in new[] { 1.0, -1.0 })
                {
                    var offs = hull.Offset(xv.Plane, sign * clear, tol, Rg.CurveOffsetCornerStyle.Sharp);
                    if (offs == null) continue;
                    foreach (var oc in offs)
                        if (oc != null && oc.IsClosed)
                        {
                            double a = Area(oc, tol);
                            if (a < hullArea && a > offArea) { off = oc; offArea = a; }
                        }
                }
                if (off == null) { why = "the hull section at " + xv.Name + " could not be offset by Clear"; return null; }

                var cuts = Rel.Intersection.CurvePlane(hull, new Rg.Plane(new Rg.Point3d(0, 0, zh), Rg.Vector3d.ZAxis), tol);
                if (cuts == null || cuts.Count == 0) { why = "no hull at TopZ - OutHt on " + xv.Name; return null; }
                var hs = cuts.Select(ev => ev.PointA).OrderByDescending(q => q.Y).First();
                var hp = cuts.Select(ev => ev.PointA).OrderBy(q => q.Y).First();

                // Along the side plate's lean through a hull point, the nearest hit on the offset.
                Func<Rg.Point3d, int, Rg.Point3d> dropOnto = (from, sd) =>
                {
                    // For starboard (sd = 1) the direction goes up and inboard, losing tan of Y
                    // per unit of Z, which is the side plate's lean; port mirrors it. The line
                    // reaches the full bounding-box diagonal both ways, so it cannot stop short of
                    // the offset.
                    var dir = xv.Run * (-sd * tan) + Rg.Vector3d.ZAxis;
                    dir.Unitize();
                    var xs = Rel.Intersection.CurveCurve(new Rg.LineCurve(from - dir * reach, from + dir * reach), off, tol, tol);
                    if (xs == null || xs.Count == 0) return Rg.Point3d.Unset;
                    // The hit nearest the hull point is taken, because the lean line can also
                    // cross the offset on the far side of the section.
                    return xs.Select(ev => ev.PointA).OrderBy(q => q.DistanceTo(from)).First();
                };

                bool seaSide = centre || side > 0;
                var w1 = seaSide ? dropOnto(hs, 1) : dropOnto(hp, -1);
                Rg.Point3d w2;
                if (centre)
                {
                    w2 = dropOnto(hp, -1);
                }
                else
                {
                    var ix = Rel.Intersection.CurveCurve(new Rg.LineCurve(At(xv, iny, -reach), At(xv, iny, reach)), off, tol, tol);
                    // The lowest hit is the floor under the inner face; any higher hit lies on the
                    // upper part of the section.
                    w2 = ix == null || ix.Count == 0 ? Rg.Point3d.Unset : ix.Select(ev => ev.PointA).OrderBy(q => q.Z).First();
                }
                if (!w1.IsValid || !w2.IsValid) { why = "a side plate or the inner face misses the hull at " + xv.Name; return null; }
                w1Out.Add(w1);
                w2Out.Add(w2);

                off.ClosestPoint(w1, out double t1);
                off.ClosestPoint(w2, out double t2);
                // Both trims split the closed offset at the two hits. With the interval reversed,
                // the second trim goes the other way round the closed curve, through its seam, so
                // the two pieces together cover the whole offset.
                var partA = off.Trim(new Rg.Interval(Math.Min(t1, t2), Math.Max(t1, t2)));
                var partB = off.Trim(new Rg.Interval(Math.Max(t1, t2), Math.Min(t1, t2)));
                if (partA == null || partB == null) { why = "the hull section at " + xv.Name + " could not be split"; return null; }
                // Of the two pieces, the one whose midpoint is lower is the floor. The other runs
                // up over the top of the section and is dropped.
                var low = partA.PointAtNormalizedLength(0.5).Z < partB.PointAtNormalizedLength(0.5).Z ? partA : partB;
                // The floor is oriented from w1 to w2 so the outline below runs top, w1, floor,
                // w2, top without crossing itself.
                if (low.PointAtStart.DistanceTo(w1) > low.PointAtEnd.DistanceTo(w1)) low.Reverse();
                var ts = low.DivideByCount(BaseSamples, true);
                if (ts == null) { why = "the hull section at " + xv.Name + " is too short"; return null; }
                var floor = ts.Select(u => low.PointAt(u)).ToList();
                // The divided ends can sit a tolerance off the hits. Snapping them makes the floor
                // meet the side plate and the inner face exactly, and these same points become the
                // plate edges.
                floor[0] = w1;
                floor[floor.Count - 1] = w2;

                // The top corners come from the hull points at zh, not from the offset. A loose
                // tank's top line is therefore the same as a built-in tank's with the same
                // settings.
                var topSea = At(xv, hs.Y - (zt - zh) * tan, zt);
                var topFar = At(xv, hp.Y + (zt - zh) * tan, zt);
                var outline = new List<Rg.Point3d>();
                outline.Add(seaSide ? topSea : topFar);
                outline.AddRange(floor);
                outline.Add(centre ? topFar : At(xv, iny, zt));
                outline.Add(outline[0]);
                outlines.Add(new Rg.PolylineCurve(outline));
            }
            var loft = Rg.Brep.CreateFromLoft(outlines, Rg.Point3d.Unset, Rg.Point3d.Unset, Rg.LoftType.Straight, false);
            var solid = loft != null && loft.Length > 0 ? loft[0].CapPlanarHoles(tol) : null;
            if (solid == null || !solid.IsSolid) { why = "the sections did not loft into a closed solid"; return null; }
            if (solid.SolidOrientation == Rg.BrepSolidOrientation.Inward) solid.Flip();
            solid.Faces.SplitKinkyFaces(R.RhinoMath.ToRadians(1.0), true);
            return solid;
        }

        // The hull's own section on a plane: the largest closed curve the plane cuts, projected onto the plane.
        private static Rg.Curve MainSection(Rg.Brep vessel, Rg.Plane plane, double tol)
        {
            Rg.Curve[] hits; Rg.Point3d[] hitpts;
            if (!Rel.Intersection.BrepPlane(vessel, plane, tol, out hits, out hitpts) || hits == null || hits.Length == 0) return null;
            // Section pieces are joined at ten times the tolerance so that a loop split at face
            // edges closes.
            var joined = Rg.Curve.JoinCurves(hits, tol * 10);
            Rg.Curve core = null; double best = 0;
            foreach (var c in joined)
                if (c != null && c.IsClosed)
                {
                    // The curve is flattened onto the plane so that the area and the offset in
                    // LooseSolid work on a planar curve.
                    var flat = c.DuplicateCurve(); flat.Transform(Rg.Transform.PlanarProjection(plane));
                    double a = Area(flat, tol);
                    if (a > best) { core = flat; best = a; }
                }
            return core;
        }

        // Area of a planar closed curve; 0 when it cannot be computed.
        private static double Area(Rg.Curve c, double tol)
        {
            var amp = Rg.AreaMassProperties.Compute(c, tol * 10);
            return amp == null ? 0 : amp.Area;
        }

        // Bisects a level plane until the solid below it holds half the full volume (to 0.1 %); returns
        // the centroid of that lower part, with its level and volume.
        private static Rg.Point3d HalfFullCentroid(List<Rg.Brep> solids, double fullVol, double tol, out double level, out double lowerVol)
        {
            level = double.NaN;
            lowerVol = 0;
            var bb = Rg.BoundingBox.Empty;
            foreach (var b in solids)
                bb.Union(b.GetBoundingBox(true));
            double z0 = bb.Min.Z, z1 = bb.Max.Z, target = fullVol * 0.5;
            Rg.Point3d lowerCentroid = Rg.Point3d.Unset;
            // Forty halvings narrow the search to about 1e-12 of the tank's height; the 0.1 % test
            // normally ends it much sooner.
            for (int it = 0; it < 40; it++)
            {
                double zm = 0.5 * (z0 + z1);
                var lower = new List<Rg.Brep>();
                var plane = new Rg.Plane(new Rg.Point3d(0, 0, zm), Rg.Vector3d.ZAxis);
                foreach (var s in solids)
                {
                    var parts = s.Trim(plane, tol);          // keeps the below-plane side (plane normal +Z)
                    if (parts == null || parts.Length == 0)
                    {
                        // A solid the plane misses counts whole when its box centre lies below the
                        // level.
                        if (s.GetBoundingBox(true).Center.Z < zm) lower.Add(s);  // the plane misses it: wholly below or above
                        continue;
                    }
                    foreach (var p in parts)
                    {
                        var capped = p.CapPlanarHoles(tol);  // the cut is open - seal it
                        lower.Add(capped != null ? capped : p);
                    }
                }
                var mp = lower.Count > 0 ? Rg.VolumeMassProperties.Compute(lower, true, true, false, false) : null;
                double vol = mp != null ? mp.Volume : 0;
                if (mp != null)
                    lowerCentroid = mp.Centroid;
                // If the loop ends without meeting the 0.1 % test, the last level tried and its
                // volume are returned.
                lowerVol = vol;
                level = zm;
                if (Math.Abs(vol - target) <= fullVol * 0.001)
                    break;
                if (vol < target)
                    z0 = zm;
                else
                    z1 = zm;
            }
            return lowerCentroid;
        }

        // A point and unit normal on a single-face brep: the centroid of its largest render-mesh triangle,
        // pulled back onto the face.
        private static bool SamplePoint(Rg.Brep face, out Rg.Point3d p, out Rg.Vector3d n)
        {
            p = Rg.Point3d.Unset; n = Rg.Vector3d.Unset;
            var meshes = Rg.Mesh.CreateFromBrep(face, Rg.MeshingParameters.FastRenderMesh);
            if (meshes == null || meshes.Length == 0) return false;
            var m = meshes[0];
            double best = -1; Rg.Point3d c = Rg.Point3d.Unset;
            foreach (var f in m.Faces)
            {
                var p1 = (Rg.Point3d)m.Vertices[f.A]; var p2 = (Rg.Point3d)m.Vertices[f.B]; var p3 = (Rg.Point3d)m.Vertices[f.C];
                // The cross product's length is twice the triangle's area; only the comparison
                // matters.
                double area = Rg.Vector3d.CrossProduct(p2 - p1, p3 - p1).Length;
                if (area > best) { best = area; c = (p1 + p2 + p3) / 3; }
            }
            if (!c.IsValid) return false;
            var fc = face.Faces[0];
            // The triangle's centroid lies off a curved face, so it is pulled back to get a point
            // and normal on the face itself.
            if (!fc.ClosestPoint(c, out double u, out double v)) return false;
            p = fc.PointAt(u, v); n = fc.NormalAt(u, v);
            // A zero normal fails Unitize, and the face is then left unclassed.
            return n.Unitize();
        }

        private static Rg.Curve ThroughPoints(List<Rg.Point3d> pts)
        {
            if (pts.Count < 2) return null;
            if (pts.Count == 2) return new Rg.LineCurve(pts[0], pts[1]);
            return Rg.Curve.CreateInterpolatedCurve(pts, 3);
        }

        // Appends the parts into one brep without joining them.
        private static Rg.Brep MergeAll(Rg.Brep[] parts)
        {
            var merged = new Rg.Brep();
            foreach (var p in parts) merged.Append(p);
            return merged;
        }

        // The volume of a closed brep, 0 for an open one.
        private static double Vol(Rg.Brep b)
        {
            if (b == null || !b.IsSolid) return 0;
            var mp = Rg.VolumeMassProperties.Compute(b, true, false, false, false);
            return mp == null ? 0 : Math.Abs(mp.Volume);
        }

        private static Rg.Point3d Mm(Rg.Point3d p, double s) { return new Rg.Point3d(p.X * s, p.Y * s, p.Z * s); }

        private static string F0(double v) { return v.ToString("0", CultureInfo.InvariantCulture); }

        /// <summary>One weight row as JSON: item, mass in kg, CoG in whole mm, model, length and categories.</summary>
        private static string RowJson(string item, double kg, Rg.Point3d cogMm, string model, double lengthM, string cat1 = null, string cat2 = null, string cat3 = null)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"Item\": ").Append(JsonString(item)).Append(",\n");
            sb.Append("  \"Weight\": ").Append(kg.ToString("0.00", CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"CoG\": \"").Append(MmInt(cogMm.X)).Append(',').Append(MmInt(cogMm.Y)).Append(',').Append(MmInt(cogMm.Z)).Append("\",\n");
            sb.Append("  \"Model\": ").Append(JsonString(model)).Append(",\n");
            sb.Append("  \"Length\": ").Append(lengthM.ToString("0.000", CultureInfo.InvariantCulture)).Append(",\n");
            // Every tank row is written with an area of zero.
            sb.Append("  \"Area\": 0.000000");
            if (!string.IsNullOrEmpty(cat1)) sb.Append(",\n  \"Cat1\": ").Append(JsonString(cat1));
            if (!string.IsNullOrEmpty(cat2)) sb.Append(",\n  \"Cat2\": ").Append(JsonString(cat2));
            if (!string.IsNullOrEmpty(cat3)) sb.Append(",\n  \"Cat3\": ").Append(JsonString(cat3));
            sb.Append('\n');
            sb.Append("}");
            return sb.ToString();
        }

        // Whole mm; a value that rounds to zero is written "0", never "-0".
        private static string MmInt(double v)
        {
            double r = Math.Round(v);
            return r != 0 ? r.ToString("0", CultureInfo.InvariantCulture) : "0";
        }

        private static string JsonString(string s)
        {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// A text dot at a point, as a model object on the named layer (the current layer if it is missing),
        /// or the bare dot when there is no document.
        /// </summary>
        public static object ToDot(R.RhinoDoc doc, string text, Rg.Point3d at, string name, string layerName, TankReport report)
        {
            if (!at.IsValid) return null;
            var dot = new Rg.TextDot(text, at);
            if (doc == null) return dot;
            var layer = doc.Layers.FindName(layerName);
            int li = layer != null ? layer.Index : -1;
            // A missing layer is reported, and the dot still goes into the document on the current
            // layer.
            if (li < 0) { report.Info("Layer " + layerName + " not found; dot '" + name + "' goes on the current layer."); li = doc.Layers.CurrentLayerIndex; }
            var attr = new Rdoc.ObjectAttributes { Name = name ?? string.Empty, LayerIndex = li };
            return new ModelObject(doc, attr, dot);
        }

        /// <summary>
        /// A brep as a model object on the S-tank layer (the current layer if it is missing), optionally
        /// without isocurves and with user text; the bare brep when there is no document.
        /// </summary>
        public static object ToModelObject(R.RhinoDoc doc, Rg.Brep geometry, string name, TankReport report, bool noIsocurves = false, Dictionary<string, string> userText = null)
        {
            if (geometry == null || !geometry.IsValid) return null;
            if (doc == null) return geometry;
            var layer = doc.Layers.FindName("S-tank");
            int li = layer != null ? layer.Index : -1;
            if (li < 0) { report.Info("Layer S-tank not found; '" + name + "' goes on the current layer."); li = doc.Layers.CurrentLayerIndex; }
            var attr = new Rdoc.ObjectAttributes { Name = name ?? string.Empty, LayerIndex = li };
            if (noIsocurves) attr.WireDensity = -1;   // -1 = no isocurves
            if (userText != null) foreach (var kv in userText) attr.SetUserString(kv.Key, kv.Value);
            // The model object holds its own copy of the brep, not the one in the result.
            return new ModelObject(doc, attr, geometry.DuplicateBrep());
        }

        // Fluid densities, kg/m3. The Fluid dropdown and Fluids.Keys must agree.
        public static readonly Dictionary<string, double> Fluids = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "Diesel", 840 }, { "Petrol", 740 }, { "Fresh Water", 1000 },
            { "Grey Water", 1010 }, { "Black Water", 1025 },
            { "Lube Oil", 900 }, { "Hydraulic", 870 }
        };

        // Fluids that must not be in a built-in tank (ISO 21487).
        public static readonly HashSet<string> NoIntegral = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Petrol" };

        // A station line: its name, X station (mm), a point on it, its unit run (positive to starboard) and its vertical plane.
        public sealed class Xv { public string Name; public double StationMm; public Rg.Point3d A; public Rg.Vector3d Run; public Rg.Plane Plane; }
    }
}
