/*
 * Cuts a lines plan (stations, waterlines, buttocks, diagonals and a baseline) from Rhino Breps
 * and lays out the labels that go with it. Build picks a working frame from the Start or Mirror
 * plane and takes FP and AP from a cut of the reference at Z = 0. It copies the Breps into a local
 * frame where that plane becomes World ZX, runs BuildLocal there, and then moves every curve and
 * label plane back to world. BuildLocal calls the Cut, Sample, Union, HullCentre, AutoDiagonals
 * and KeepOutboard helpers. Failures are not thrown; each step adds a message to the Ok, Info or
 * Problems list of the Result.
 */
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing
{

    public static class HullLinesBuilder
    {
        /// <summary>
        /// Distance, in model units, by which a station that lands on either end of the hull box is
        /// moved inside so the cut still finds geometry.
        /// </summary>
        private const double EndNudge = 1;

        public sealed class Settings
        {
            public double WlSpacing = 250;
            public double BtSpacing = 250;
            /// <summary>
            /// Number of station spacings between FP and AP; BuildLocal raises anything below 1 to
            /// 1.
            /// </summary>
            public int StationCount = 10;
            /// <summary>
            /// Half stations at or aft of station HalfTo are skipped, so 3 keeps 0½, 1½ and 2½ and
            /// drops 3½ onward; negative values act as 0.
            /// </summary>
            public int HalfTo = 3;
            /// <summary>Per-diagonal (height, angle below horizontal in degrees)</summary>
            public System.Collections.Generic.List<System.ValueTuple<double, double>> Diagonals = new System.Collections.Generic.List<System.ValueTuple<double, double>>();
            public bool MakeDiagonals = true;
            /// <summary>
            /// Used as the cutting frame only when Start is unset; an invalid Mirror falls back to
            /// World ZX.
            /// </summary>
            public Plane Mirror = Plane.WorldZX;
            /// <summary>Optional cutting frame; when unset the mirror plane is used</summary>
            public Plane Start = Plane.Unset;
            /// <summary>
            /// Zero or negative values are replaced by 0.01 in Build.
            /// </summary>
            public double Tolerance = 0.01;
            /// <summary>Note text height; zero sizes it from the overall length</summary>
            public double TextHeight;
        }

        /// <summary>
        /// One cut curve and its key; a section that comes out in several pieces gives several
        /// entries with the same Name.
        /// </summary>
        public sealed class NamedCurve
        {
            public Curve Curve;
            public string Name;
        }

        /// <summary>
        /// A drawing note with its plane and alignment.
        /// </summary>
        public sealed class Label
        {
            public string Text;
            /// <summary>
            /// Key shared with the curves the label belongs to, while Text is what is shown, so
            /// both station labels of one station carry the same Name.
            /// </summary>
            public string Name;
            /// <summary>
            /// Text plane; Build moves it to world after BuildLocal places it in the local frame.
            /// </summary>
            public Plane Plane;
            public TextHorizontalAlignment HAlign = TextHorizontalAlignment.Center;
            public TextVerticalAlignment VAlign = TextVerticalAlignment.Middle;
            /// <summary>Label set: stn, wl, bt or diag</summary>
            public string Set;
        }

        public sealed class Result
        {
            /// <summary>
            /// After Build, FpX and ApX are world X coordinates, while StationSpacing and
            /// TextHeight stay in the local frame's units.
            /// </summary>
            public double FpX, ApX, StationSpacing, TextHeight;
            /// <summary>
            /// True only when the reference crosses Z = 0, i.e. FP and AP come from the DWL and not
            /// from the geometry's ends.
            /// </summary>
            public bool HasDwl;
            public readonly System.Collections.Generic.List<NamedCurve> Datum = new System.Collections.Generic.List<NamedCurve>();
            public readonly System.Collections.Generic.List<NamedCurve> Waterlines = new System.Collections.Generic.List<NamedCurve>();
            public readonly System.Collections.Generic.List<NamedCurve> Buttocks = new System.Collections.Generic.List<NamedCurve>();
            public readonly System.Collections.Generic.List<NamedCurve> Stations = new System.Collections.Generic.List<NamedCurve>();
            public readonly System.Collections.Generic.List<NamedCurve> Diagonals = new System.Collections.Generic.List<NamedCurve>();
            public readonly System.Collections.Generic.List<Label> StationLabels = new System.Collections.Generic.List<Label>();
            public readonly System.Collections.Generic.List<Label> TransomLabels = new System.Collections.Generic.List<Label>();
            public readonly System.Collections.Generic.List<string> Ok = new System.Collections.Generic.List<string>();
            public readonly System.Collections.Generic.List<string> Info = new System.Collections.Generic.List<string>();
            /// <summary>
            /// Each entry is a message and a suggested remedy.
            /// </summary>
            public readonly System.Collections.Generic.List<System.ValueTuple<string, string>> Problems = new System.Collections.Generic.List<System.ValueTuple<string, string>>();
        }

        /// <summary>Cuts stations, waterlines, buttocks and diagonals and places their labels</summary>
        /// <param name="vessel">Breps to cut and lay out (hull or appendage)</param>
        /// <param name="reference">Breps that define FP/AP and stations (the vessel, or the Hull when drawing an appendage);
        /// null or empty falls back to the vessel</param>
        public static Result Build(System.Collections.Generic.IList<Brep> vessel, System.Collections.Generic.IList<Brep> reference, Settings s)
        {
            Result r = new Result();
            // Null and invalid Breps are dropped; with none left, the Result comes back holding
            // only this problem.
            var breps = (vessel ?? new System.Collections.Generic.List<Brep>()).Where(b => b != null && b.IsValid).ToList();
            if (breps.Count == 0)
            {
                r.Problems.Add(("No valid Brep in Vessel.", "Wire the hull (or appendage) Model Object or Brep into Vessel."));
                return r;
            }
            var refs = (reference ?? new System.Collections.Generic.List<Brep>()).Where(b => b != null && b.IsValid).ToList();
            // With no usable reference the vessel stands in for it, and BuildLocal then gets the
            // same local copies twice instead of a second transformed set.
            bool promoted = refs.Count == 0;
            if (promoted) refs = breps;
            double tol = s.Tolerance > 0 ? s.Tolerance : 0.01;

            // Working frame: fore-and-aft along world X projected into the
            // plane, up towards +Z, and the origin pulled onto Z = 0.
            bool given = s.Start.IsValid;
            // Start wins over Mirror when both are valid.
            Plane frame = given ? s.Start : (s.Mirror.IsValid ? s.Mirror : Plane.WorldZX);
            var n = frame.Normal; n.Unitize();
            // World X with its normal component removed, i.e. the fore-and-aft direction inside
            // the plane; a length under 0.5 means the normal lies within 30 degrees of X.
            var girth = Vector3d.XAxis - n * (Vector3d.XAxis * n);
            if (girth.Length < 0.5)
            {
                ( r.Problems).Add(((given ? "StartPl" : "MirrPln") + " faces fore-and-aft (normal " + Vec(n) + "), so it has no centreline direction.",
                    "Use a vertical fore-and-aft plane: World XZ, or the keel or rudder centreline plane."));
                return r;
            }
            girth.Unitize();
            // In-plane direction perpendicular to fore-and-aft, turned to point up; for World ZX
            // the normal is +Y, girth is +X, vertN is +Z and depth is +Y, so the work plane equals
            // World XY.
            var vertN = Vector3d.CrossProduct(n, girth);
            if (vertN.Z < 0) vertN = -vertN;
            var depth = Vector3d.CrossProduct(vertN, girth);
            var origin = frame.Origin;
            // Slides the origin along the plane's up direction to Z = 0, keeping it in the plane;
            // skipped when that direction is within about 6 degrees of horizontal.
            if (System.Math.Abs(vertN.Z) > 0.1) origin -= vertN * (origin.Z / vertN.Z);
            // The normal of this plane is vertN, so local Z measures heights along the frame's
            // span and local X runs fore-and-aft.
            var work = new Plane(origin, girth, depth);
            var toLocal = Transform.PlaneToPlane(work, Plane.WorldXY);
            var toWorld = Transform.PlaneToPlane(Plane.WorldXY, work);

            // Works on copies so the caller's Breps are never moved.
            System.Collections.Generic.List<Brep> fm(System.Collections.Generic.List<Brep> src)
            {
                return src.Select(b => { var d = b.DuplicateBrep(); d.Transform(toLocal); return d; }).ToList();
            }

            if (given)
            {
                // Reports the tilt only when the span is not vertical or fore-and-aft is not world
                // X.
                if (vertN.Z < 0.999 || girth.X < 0.999)
                {
                    r.Info.Add("Cut in the StartPl frame: span " + System.Math.Round(Vector3d.VectorAngle(vertN, Vector3d.ZAxis) * 180 / System.Math.PI, 1).ToString(Inv) + " deg from vertical; WL heights run along the span from where it meets the DWL");
                }
            }

            // Cut in world coordinates at world Z = 0; the curves are only moved into the local
            // frame to measure their fore-and-aft extent.
            var datumM = Cut(refs, new Plane(Point3d.Origin, Vector3d.ZAxis), tol);

            double? fpIn, apIn;
            fpIn = apIn = null;
            if (datumM.Count > 0)
            {
                var bb = BoundingBox.Empty;
                foreach (var c in datumM)
                {
                    var cc = c.DuplicateCurve();
                    cc.Transform(toLocal);
                    bb.Union(cc.GetBoundingBox(true));
                }
                // The local X extent of the DWL cut gives FP at its minimum and AP at its maximum.
                fpIn = bb.Min.X;
                apIn = bb.Max.X;
                r.HasDwl = true;
            }
            else
            {
                // FP and AP stay null here, so BuildLocal uses the reference box ends instead.
                r.Problems.Add(("The " + (promoted ? "Vessel" : "Ref") + " geometry does not cross the DWL (Z = 0), so FP and AP are the ends of the geometry.",
                    promoted ? "For appendages, wire the hull into Ref so the stations match the hull." : "Check that Ref is the hull and that Z = 0 is the DWL."));
            }

            // The local build always mirrors about World ZX.
            var s2 = new Settings
            {
                WlSpacing = s.WlSpacing,
                BtSpacing = s.BtSpacing,
                StationCount = s.StationCount,
                HalfTo = s.HalfTo,
                Diagonals = s.Diagonals,
                MakeDiagonals = s.MakeDiagonals,
                TextHeight = s.TextHeight,
                Mirror = Plane.WorldZX,
                Tolerance = tol
            };

            var vesL = fm(breps);
            // The original frame plane contains both girth and vertN, so in local coordinates it
            // lies on World ZX through the origin, which is why s2 fixes Mirror to World ZX.
            BuildLocal(vesL, promoted ? vesL : fm(refs), s2, fpIn, apIn, r);

            var all = new System.Collections.Generic.List<System.Collections.Generic.List<NamedCurve>> { r.Datum, r.Waterlines, r.Buttocks, r.Stations, r.Diagonals };
            // Every curve made in BuildLocal lives in the local frame and is brought back here.
            foreach (var lst in all) foreach (var t in lst) t.Curve.Transform(toWorld);
            foreach (var t in r.StationLabels.Concat(r.TransomLabels))
            {
                var pl = t.Plane;
                pl.Transform(toWorld);
                // Plane is a value type, so the transformed copy has to be written back to the
                // label.
                t.Plane = pl;
            }

            // Turns the local fore-and-aft positions into world X coordinates of the matching
            // points on the work plane.
            r.FpX = work.PointAt(r.FpX, 0).X;
            r.ApX = work.PointAt(r.ApX, 0).X;
            return r;
        }

        static void BuildLocal(System.Collections.Generic.List<Brep> breps, System.Collections.Generic.List<Brep> refs, Settings s, double? fpIn, double? apIn, Result r)
        {
            double tol = s.Tolerance;
            // bb is the vessel alone and sets where cuts are made; rb adds the reference and sets
            // the baseline and default text height.
            var bb = Union(breps);
            var rb = Union(breps.Concat(refs));

            // Outboard is the side of the mirror plane the vessel's box lies
            // on; a box straddling the plane takes the +Y side.
            Plane m = s.Mirror;
            var outN = m.Normal; outN.Unitize();
            double xNear = double.MaxValue, xFar = double.MinValue;
            foreach (var corner in bb.GetCorners())
            {
                double x = (corner - m.Origin) * outN;
                xNear = System.Math.Min(xNear, x);
                xFar = System.Math.Max(xFar, x);
            }
            // A box whose near and far distances nearly cancel (within 5% of its width, at least
            // 1) counts as straddling and takes the side the normal's Y points to; e.g. -10 to 990
            // sums to 980, above 50, so the outboard side is +.
            double sgn = System.Math.Abs(xFar + xNear) < 0.05 * System.Math.Max(xFar - xNear, 1)
                ? (outN.Y >= 0 ? 1 : -1)
                : (xFar + xNear > 0 ? 1 : -1);
            var outb = outN * sgn;
            // Farthest outboard distance of the vessel box from the mirror plane, on the chosen
            // side.
            double uHull = sgn > 0 ? xFar : -xNear;
            var flShip = m.Origin;
            // Point at fore-and-aft x, outboard offset u and height z; only the Y of the offset is
            // used, which matches the local mirror plane having a Y normal.
            Point3d P(double x, double u, double z)
            {
                var p = flShip + outb * u;
                return new Point3d(x, p.Y, z);
            }
            // Signed outboard offset of a point from the mirror plane origin.
            double U(Point3d p) { return (p - flShip) * outb; }

            // FP and AP from the DWL cut, else the ends of the reference.
            var rBox = Union(refs);
            double fp = fpIn ?? rBox.Min.X, ap = apIn ?? rBox.Max.X;
            int n = System.Math.Max(1, s.StationCount);
            // E.g. FP 0, AP 10000 and 10 stations give a spacing of 1000.
            double spacing = (ap - fp) / n;
            r.FpX = fp;
            r.ApX = ap;
            r.StationSpacing = spacing;
            // With too short a DWL everything after this is skipped, leaving every curve list
            // empty.
            if (spacing < tol * 10)
            {
                r.Problems.Add(("DWL length is " + Mm(ap - fp) + " mm, too short to place stations.",
                    "Check the vessel sits with its DWL at Z = 0."));
                return;
            }
            r.Ok.Add("LWL " + Mm(ap - fp) + " mm, " + n + " stations of " + Mm(spacing) + " mm");

            // Default text height: 1/100 of the overall length, rounded to
            // the nearest 5, at least 10.
            double th = s.TextHeight > 0 ? s.TextHeight : System.Math.Max(10, System.Math.Round((rb.Max.X - rb.Min.X) / 100 / 5) * 5);
            r.TextHeight = th;

            // Stations at every half spacing inside the hull; half stations
            // only forward of FP and aft up to station HalfTo.
            int bulkInterval = System.Math.Max(0, s.HalfTo);
            double step = spacing / 2;
            // Half-step indices covering the whole hull box, so stations forward of FP come out
            // negative and those aft of AP go past 2n; e.g. a box starting at -700 with a step of
            // 500 gives firstK -1.
            int firstK = (int)System.Math.Ceiling((bb.Min.X - fp) / step);
            int lastK = (int)System.Math.Floor((bb.Max.X - fp) / step);
            int nStations = 0;
            for (int k = firstK; k <= lastK; k++)
            {
                // An odd index is a half station; it is kept only forward of FP or below 2 ×
                // HalfTo.
                if (k % 2 != 0 && k >= 0 && k >= 2 * bulkInterval) continue;
                double x = fp + k * spacing / 2;
                // A station on the hull's end is nudged inside so it still cuts.
                double snap = x;
                // Only the cut position moves; the name, label position and distance text still
                // use the true x.
                if (x >= bb.Max.X - EndNudge && x <= bb.Max.X + tol) snap = bb.Max.X - EndNudge;
                else if (x <= bb.Min.X + EndNudge && x >= bb.Min.X - tol) snap = bb.Min.X + EndNudge;
                double xs = snap;
                if (xs <= bb.Min.X || xs >= bb.Max.X) continue;

                var secs = Cut(breps, new Plane(new Point3d(snap, 0, 0), Vector3d.XAxis), tol);
                if (secs.Count == 0) continue;
                string key = "St" + StationKey(k);
                foreach (var c in secs) r.Stations.Add(new NamedCurve { Curve = c, Name = key });
                nStations++;
                var sbb = Union(secs);
                // Labels are placed from sampled points, not exact extremes, so maxU can fall
                // slightly inside the true outline.
                double maxU = secs.SelectMany(c => Sample(c)).Max(U);
                string txt = StationText(k, n);
                string dist = Mm(x - fp);
                // Profile labels are centred across the section's sampled outboard span.
                double off = 0.5 * (secs.SelectMany(c => Sample(c)).Min(U) + maxU);
                // Station number hangs below the section's lowest point in a fore-and-aft vertical
                // plane; the distance from FP sits above its highest point.
                var upper = new Plane(P(x, off, sbb.Min.Z - th), Vector3d.XAxis, Vector3d.ZAxis);
                r.StationLabels.Add(new Label { Text = txt, Name = key, Plane = upper, VAlign = TextVerticalAlignment.Top, Set = "stn" });
                upper.Origin = P(x, off, sbb.Max.Z + th);
                r.StationLabels.Add(new Label { Text = dist, Name = key, Plane = upper, VAlign = TextVerticalAlignment.Bottom, Set = "stn" });
                double sign = System.Math.Sign(outb.Y) == 0 ? 1 : System.Math.Sign(outb.Y);
                // Plan-view labels sit one text height outboard of the section, with the distance
                // 2.2 text heights further out; the vertical alignment flips with the side so text
                // grows away from the hull.
                var outer = new Plane(P(x, maxU + th, sbb.Max.Z), Vector3d.XAxis, Vector3d.YAxis);
                r.StationLabels.Add(new Label { Text = txt, Name = key, Plane = outer, VAlign = sign > 0 ? TextVerticalAlignment.Bottom : TextVerticalAlignment.Top, Set = "stn" });
                outer.Origin = P(x, maxU + th + 2.2 * th, sbb.Max.Z);
                r.StationLabels.Add(new Label { Text = dist, Name = key, Plane = outer, VAlign = sign > 0 ? TextVerticalAlignment.Bottom : TextVerticalAlignment.Top, Set = "stn" });
            }
            r.Ok.Add(nStations + " stations cut (half stations forward of 0 and aft to " + bulkInterval + ")");

            // Transom-view labels sit in the plane at the aft end of the hull.
            double xT = bb.Max.X;
            double side = outb.Y >= 0 ? 1 : -1;
            // Planes at the aft end of the hull box with text running across the ship and up, i.e.
            // body-plan labels.
            System.Func<double, double, Plane> atTransom = (u, z) => new Plane(P(xT, u, z), Vector3d.YAxis, Vector3d.ZAxis);
            var leftAlign = side > 0 ? TextHorizontalAlignment.Left : TextHorizontalAlignment.Right;
            var rightAlign = side > 0 ? TextHorizontalAlignment.Right : TextHorizontalAlignment.Left;

            // Centreline offset of the DWL at midship.
            double zMid = HullCentre(breps, fp + spacing * n / 2, U, tol, U(bb.Center));

            // Waterline labels mirrored to the far side of the centreline.
            double dEnd = 2 * zMid - uHull - th;
            double hStep = System.Math.Max(s.WlSpacing, tol * 10);
            // Waterlines sit at whole multiples of the spacing measured from Z = 0, limited to
            // those strictly inside the vessel box.
            int lo = (int)System.Math.Ceiling(bb.Min.Z / hStep);
            int hi = (int)System.Math.Floor(bb.Max.Z / hStep);
            int nWl = 0;
            for (int k = lo; k <= hi; k++)
            {
                double z = k * hStep;
                double zSnap = z;
                if (zSnap <= bb.Min.Z + tol) continue;
                if (zSnap >= bb.Max.Z - tol) continue;
                if (k == 0) continue; // The DWL is cut separately below
                var secs = Cut(breps, new Plane(new Point3d(0, 0, z), Vector3d.ZAxis), tol);
                if (secs.Count == 0) continue;
                // E.g. z = -250 gives the key "WL -250".
                string key = "WL " + (z > 0 ? "+" : "-") + Mm(System.Math.Abs(z));
                foreach (var c in secs) r.Waterlines.Add(new NamedCurve { Curve = c, Name = key });
                r.TransomLabels.Add(new Label { Text = key, Name = key, Plane = atTransom(dEnd, z), HAlign = rightAlign, Set = "wl" });
                nWl++;
            }

            // The DWL cut here is of the vessel, not the reference, so an appendage wholly below Z
            // = 0 gets no DWL curve.
            var datum2 = Cut(breps, new Plane(Point3d.Origin, Vector3d.ZAxis), tol);
            foreach (var c in datum2) r.Datum.Add(new NamedCurve { Curve = c, Name = "DWL" });
            if (datum2.Count > 0)
                r.TransomLabels.Add(new Label { Text = "DWL", Name = "DWL", Plane = atTransom(dEnd, 0), HAlign = rightAlign, Set = "wl" });

            // The baseline runs at the lowest point of vessel and reference; its label sits just below.
            double zBase = rb.Min.Z;
            // Drawn at the centre offset from the fore to the aft end of vessel and reference
            // together.
            r.Datum.Add(new NamedCurve { Curve = new LineCurve(P(rb.Min.X, zMid, zBase), P(rb.Max.X, zMid, zBase)), Name = "BASE" });
            r.TransomLabels.Add(new Label { Text = "BASE", Name = "BASE", Plane = atTransom(dEnd, zBase - 0.3 * th), HAlign = rightAlign, VAlign = TextVerticalAlignment.Top, Set = "wl" });

            r.Ok.Add(nWl + " waterlines at " + Mm(hStep) + " mm, DWL " + (datum2.Count > 0 ? "cut" : "not cut (Vessel is below or above Z = 0)") + ", baseline at Z = " + Mm(zBase));

            // Buttocks on the outboard side at multiples of BtSpacing
            // (0, BtSpacing, ...) out to the vessel's extent.
            double bStep = System.Math.Max(s.BtSpacing, tol * 10);
            int nBt = 0;
            // Buttock offsets are measured from the mirror plane origin, not from zMid, and stop
            // short of the outermost extent so the last plane still cuts.
            for (int k = 0; k * bStep < uHull - tol; k++)
            {
                double u = k * bStep;
                var secs = Cut(breps, new Plane(flShip + outb * u, outN), tol);
                if (secs.Count == 0) continue;
                string key = k == 0 ? "CL" : "B " + Mm(u);
                foreach (var c in secs) r.Buttocks.Add(new NamedCurve { Curve = c, Name = key });
                // Label above the highest point of the buttock.
                double maxZ = secs.SelectMany(c => Sample(c)).Max(p => p.Z);
                // Text runs up along Z with its baseline across the ship, starting one text height
                // above the buttock's highest sampled point.
                r.TransomLabels.Add(new Label { Text = key, Name = key, Plane = new Plane(P(xT, u, maxZ + th), Vector3d.ZAxis, -Vector3d.YAxis), HAlign = TextHorizontalAlignment.Left, Set = "bt" });
                nBt++;
            }
            r.Ok.Add(nBt + " buttocks at " + Mm(bStep) + " mm on the " + (outb.Y >= 0 ? "starboard (+Y)" : "port (-Y)") + " side of the centreline");

            if (!s.MakeDiagonals) { r.Info.Add("Diagonals off"); return; }
            // User diagonals take precedence; AutoDiagonals runs only for an empty or null list.
            var dg = (s.Diagonals != null && s.Diagonals.Count > 0) ? s.Diagonals : AutoDiagonals(breps, fp + spacing * n / 2, zMid, U, tol, r);
            {
                for (int i = 0; i < dg.Count; i++)
                {
                    double h = dg[i].Item1;
                    double ang = dg[i].Item2 * System.Math.PI / 180;
                    // Angles at or beyond 0 or 90 degrees give no usable slope and are skipped
                    // with a problem.
                    if (ang <= 0 || ang >= System.Math.PI / 2)
                    {
                        r.Problems.Add(("D" + (i + 1) + " angle " + dg[i].Item2.ToString("0.#", Inv) + " deg is outside 0 to 90.",
                            "Give Diag as \"height cm, angle deg\" with the angle below horizontal, e.g. \"0,30\"."));
                        continue;
                    }
                    // Diagonal plane through the centreline at the given
                    // height, sloping outboard and down; only the part
                    // outboard of the centreline is kept.
                    var dir = outb * System.Math.Cos(ang) - Vector3d.ZAxis * System.Math.Sin(ang);
                    var org = P(0, zMid, h);
                    // The plane contains the X axis and dir, so the x of its origin does not
                    // matter.
                    var sc = new Plane(org, Vector3d.XAxis, dir);
                    string name = "D" + (i + 1);
                    var kept = new System.Collections.Generic.List<Curve>();
                    // Splitting at the plane through the centre offset lets KeepOutboard drop the
                    // part of the diagonal across the centreline.
                    var clPlane = new Plane(P(0, zMid, 0), outN);
                    foreach (var c2 in Cut(breps, sc, tol))
                    {
                        kept.AddRange(KeepOutboard(c2, clPlane, U, zMid, tol));
                    }
                    if (kept.Count == 0)
                    {
                        r.Info.Add(name + " (" + Mm(h) + " mm, " + dg[i].Item2.ToString("0.#", Inv) + " deg) does not cut the vessel");
                        continue;
                    }
                    foreach (var c2 in kept) r.Diagonals.Add(new NamedCurve { Curve = c2, Name = name });

                    // Transom-view trace out to the vessel's side or its
                    // bottom, whichever comes first, at least one text height.
                    double hh = th;
                    // Trace length to reach the vessel's bottom and to reach its outer extent;
                    // e.g. height 0, bottom -800, extent 1500, centre 0 and 30 degrees give 1600
                    // and 1732, so the trace is 1600.
                    double need = (h - bb.Min.Z) / System.Math.Sin(ang);
                    double wantU = (uHull - zMid) / System.Math.Cos(ang);
                    double diag = System.Math.Max(hh, System.Math.Min(wantU, need));
                    var p1 = P(xT, zMid, h);
                    // A straight trace in the transom plane, stored under the same name as the
                    // diagonal's curves.
                    r.Diagonals.Add(new NamedCurve { Curve = new LineCurve(p1, p1 + dir * diag), Name = name });
                    // Label just past the end of the trace.
                    var lab = p1 + dir * (diag + 0.5 * hh);
                    r.TransomLabels.Add(new Label { Text = name, Name = name, Plane = atTransom(U(lab), lab.Z), HAlign = leftAlign, VAlign = TextVerticalAlignment.Top, Set = "diag" });
                    r.Info.Add(name + " from the hull centreline at " + Mm(h) + " mm, " + dg[i].Item2.ToString("0.#", Inv) + " deg below horizontal");
                }
            }
        }

        /// <summary>
        /// Two diagonal angles from the underwater midship section: one to
        /// its outermost lowest point, one to the point midway out. Falls
        /// back to 30 and 60 deg.
        /// </summary>
        static System.Collections.Generic.List<System.ValueTuple<double, double>> AutoDiagonals(System.Collections.Generic.List<Brep> breps, double xMid, double uHull, System.Func<Point3d, double> U, double tol, Result r)
        {
            var def = new System.Collections.Generic.List<System.ValueTuple<double, double>> { (0, 30), (0, 60) };
            // Samples the midship section at 201 points per curve and keeps those outboard of the
            // centre and below the DWL.
            var pts = Cut(breps, new Plane(new Point3d(xMid, 0, 0), Vector3d.XAxis), tol)
                .SelectMany(c => Sample(c, 200))
                .Where(p => U(p) > uHull + tol && p.Z < -tol)
                .ToList();
            if (pts.Count < 3)
            {
                r.Info.Add("No underwater midship section, so the diagonals default to 30 and 60 deg");
                return def;
            }
            double u2 = pts.Max(U), zMin = pts.Min(p => p.Z);
            // The section point nearest the corner of largest offset and lowest Z.
            var top = pts.OrderBy(p => System.Math.Pow(U(p) - u2, 2) + System.Math.Pow(p.Z - zMin, 2)).First();
            double uHalf = (uHull + U(top)) / 2;
            // The point closest to the offset halfway out to that corner, ties going to the lower
            // one.
            var mid = pts.OrderBy(p => System.Math.Abs(U(p) - uHalf)).ThenBy(p => p.Z).First();
            // Angle below horizontal from the centre point on the DWL, rounded to whole degrees.
            System.Func<Point3d, double> angOf = p => System.Math.Round(System.Math.Atan2(-p.Z, U(p) - uHull) * 180 / System.Math.PI);
            double a1 = angOf(top), a2 = angOf(mid);
            // Both angles must be strictly between 0 and 90 with the second steeper, or the 30 and
            // 60 degree defaults are used.
            if (a1 <= 0 || a2 <= a1 || a2 >= 90) return def;
            return new System.Collections.Generic.List<System.ValueTuple<double, double>> { (0, a1), (0, a2) };
        }

        /// <summary>
        /// The outboard offset midway between the DWL's sides at xMid; the
        /// fallback with fewer than two crossings, and 0 when it lies close
        /// to the centreline.
        /// </summary>
        static double HullCentre(System.Collections.Generic.List<Brep> breps, double xMid, System.Func<Point3d, double> U, double tol, double fallback)
        {
            var pts = new System.Collections.Generic.List<Point3d>();
            foreach (var c in Cut(breps, new Plane(Point3d.Origin, Vector3d.ZAxis), tol))
            {
                // Each DWL curve crossed by the station plane at xMid adds its crossing points.
                var x = Intersection.CurvePlane(c, new Plane(new Point3d(xMid, 0, 0), Vector3d.XAxis), tol);
                if (x != null) pts.AddRange(x.Select(h => h.PointA));
            }
            if (pts.Count < 2) return fallback;
            double lo = pts.Min(U), hi = pts.Max(U);
            double mid = 0.5 * (lo + hi);
            // E.g. crossings at -1000 and 1040 give 20, less than 5% of 2040, so the result snaps
            // to 0.
            return System.Math.Abs(mid) < 0.05 * (hi - lo) ? 0 : mid;
        }

        static System.Collections.Generic.IEnumerable<Curve> KeepOutboard(Curve c, Plane split, System.Func<Point3d, double> U, double uHull, double tol)
        {
            var x = Intersection.CurvePlane(c, split, tol);
            // A failed split keeps the whole curve.
            Curve[] pieces = (x != null && x.Count > 0)
                ? (c.Split(x.Select(h => h.ParameterA).ToArray()) ?? new Curve[] { c })
                : new Curve[] { c };
            foreach (var p in pieces)
            {
                // Fragments shorter than ten tolerances are dropped.
                if (p == null || p.GetLength() < tol * 10) continue;
                // A piece is kept by where its arc-length midpoint lies, so one that crosses the
                // split plane without being cut is judged as a whole.
                if (U(p.PointAtNormalizedLength(0.5)) > uHull + tol) yield return p;
            }
        }

        static System.Collections.Generic.List<Curve> Cut(System.Collections.Generic.IEnumerable<Brep> breps, Plane plane, double tol)
        {
            var all = new System.Collections.Generic.List<Curve>();
            foreach (var b in breps)
            {
                Curve[] got;
                Point3d[] pts;
                // Null and invalid section curves are dropped for each Brep.
                if (Intersection.BrepPlane(b, plane, tol, out got, out pts) && got != null)
                    all.AddRange(got.Where(c => c != null && c.IsValid));
            }
            // Fewer than two curves need no joining.
            if (all.Count < 2) return all;
            var joined = Curve.JoinCurves(all, tol * 2);
            // If joining yields nothing, the unjoined curves are returned.
            if (joined == null || joined.Length == 0) return all;
            return joined.ToList();
        }

        /// <summary>Points at even arc-length steps, both ends included</summary>
        static System.Collections.Generic.IEnumerable<Point3d> Sample(Curve c, int n = 48)
        {
            // n + 1 points, 49 with the default.
            for (int i = 0; i <= n; i++) yield return c.PointAtNormalizedLength(i / (double)n);
        }

        static BoundingBox Union(System.Collections.Generic.IEnumerable<GeometryBase> geo)
        {
            var b = BoundingBox.Empty;
            // An empty input leaves the box empty, which is not a valid box.
            foreach (var g in geo) b.Union(g.GetBoundingBox(true));
            return b;
        }

        /// <summary>Station key from its half-step index: whole numbers as they are, halves with one decimal</summary>
        public static string StationKey(int halfSteps)
        {
            // E.g. 5 gives "2.5", -1 gives "-0.5" and 4 gives "2".
            return halfSteps % 2 != 0 ? (halfSteps / 2.0).ToString("0.0", Inv) : (halfSteps / 2).ToString(Inv);
        }

        /// <summary>
        /// Station number from its half-step index: whole stations by number, a
        /// half as "2½", FP for zero, AP at the far end, and MID at the
        /// middle when the station count is even.
        /// </summary>
        public static string StationText(int halfSteps, int n)
        {
            string s;
            if (halfSteps % 2 == 0)
            {
                s = (halfSteps / 2).ToString(Inv);
            }
            else
            {
                // E.g. 5 gives "2½" and -1 gives "-½", the whole part being omitted when it is
                // zero.
                int whole = System.Math.Abs(halfSteps) / 2;
                s = (halfSteps < 0 ? "-" : "")
                    + (whole == 0 ? "" : whole.ToString(Inv)) + "½";
            }
            // Tags are checked in order, so index 0 is always FP; with 10 stations index 20 is AP
            // and index 10 is MID, while an odd count gets no MID.
            if (halfSteps == 0) s += " FP";
            else if (halfSteps == 2 * n) s += " AP";
            else if (n % 2 == 0 && halfSteps == n) s += " MID";
            return s;
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal point in every message and label.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Rounds to a whole number using Math.Round's default round-half-to-even, so 2.5 prints as
        /// 2; no unit is appended.
        /// </summary>
        static string Mm(double v) { return System.Math.Round(v).ToString("0", Inv); }
        static string Vec(Vector3d v) { return string.Format(Inv, "{0:0.##},{1:0.##},{2:0.##}", v.X, v.Y, v.Z); }
    }
}
