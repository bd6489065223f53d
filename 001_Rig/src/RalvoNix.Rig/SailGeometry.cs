using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.Rig
{
    /// <summary>
    /// Sail construction.
    ///
    /// All units are millimetres.  The sail builders fail soft - they return null
    /// (or omit that sail) rather than throwing.
    /// </summary>
    public static class SailGeometry
    {
        /// <summary>Number of chord divisions on a headsail.</summary>
        public const int ChordCount = 10;
        /// <summary>Fraction trimmed off the start of the luff and sheet line.</summary>
        public const double HeadCut = 0.02;
        /// <summary>Distance of the camber-profile reference point off the chord.</summary>
        public const double CamberRefOffsetMm = 595.496889022746;
        /// <summary>Boom end scale.</summary>
        public const double BoomScale = 0.96;
        /// <summary>Drop of the main's foot seam below the boom.</summary>
        public const double FootDropMm = 10.0;
        /// <summary>The Stays'l head is this much forward of the mast-top point.</summary>
        public const double StaysailHeadForwardMm = 360.0;
        /// <summary>Degrees of headboard twist at full MainTwistF.</summary>
        public const double HeadboardTwistDeg = 45.0;
        /// <summary>Scale on the headsail twist.</summary>
        public const double HeadsailTwistScale = 1.2;
        /// <summary>Default batten width / height (mm).</summary>
        public const double BattenTDefaultMm = 8.0;
        public const double BattenHtDefaultMm = 25.0;

        // Twist as a function of normalised height: a cubic Bezier with control
        // points (TwX, TwY), scaled by TwY1.
        private static readonly double[] TwX = { 0, 0.26652929186820984, 0.49272865056991577, 1 };
        private static readonly double[] TwY = { 0, 0.6334422826766968, 0.6334422826766968, 0 };
        private const double TwY1 = 0.15;

        public static double MainTwistGraph(double x)
        {
            // Clamp so the bisection target stays inside the curve's x range of 0 to 1.
            x = Math.Max(0.0, Math.Min(1.0, x));
            double a = 0.0, b = 1.0;
            // Bisection on t. TwX rises from 0 to 1, so Bez(TwX, t) grows with t, and 60 halvings
            // find the t whose x matches the input far below double precision.
            for (int i = 0; i < 60; i++)          // invert the Bezier in x
            {
                double t = 0.5 * (a + b);
                if (Bez(TwX, t) < x) a = t; else b = t;
            }
            // The graph is 0 at both x = 0 and x = 1. It peaks at t = 0.5: 0.75 * 0.6334 * 0.15 is
            // about 0.071.
            return TwY1 * Bez(TwY, 0.5 * (a + b));
        }

        private static double Bez(double[] c, double t)
        {
            double u = 1 - t;
            // Cubic Bernstein form. It returns c[0] at t = 0 and c[3] at t = 1.
            return u * u * u * c[0] + 3 * u * u * t * c[1] + 3 * u * t * t * c[2] + t * t * t * c[3];
        }

        /// <summary>
        /// Default twist, camber and luff profiles.
        /// </summary>
        public static readonly double[] DefaultTwistF = { 0.0, 0.038491207530748375, 0.05288775785270561, 0.05586025856094958, 0.05105869372621548, 0.03993559379751925, 0.02297758653323505, 0.0 };
        public static readonly double[] DefaultCamberF = { 0.0, 0.0336522794730479, 0.04725646335109683, 0.05198255862402156, 0.049738560311399796, 0.04081416654313491, 0.0246794942398629, 0.0 };
        /// <summary>
        /// The main has one centreline segment per step of this list, so these 13 entries give 12
        /// segments.
        /// </summary>
        public static readonly double[] DefaultLuffF = { 1.6647577285766602e-05, 0.025509431694485597, 0.04766816826929283, 0.0664776872240592, 0.08185586875443365, 0.09363860430764545, 0.10155264347333157, 0.1051667905524302, 0.103800044312458, 0.09633289629970143, 0.08076183549855731, 0.052876009070902626, 0.0 };

        // -----------------------------------------------------------------
        // MAIN
        // -----------------------------------------------------------------
        /// <summary>
        /// The main, from the mast, boom, gooseneck and clew, shaped by the
        /// camber, twist and luff profiles.
        /// </summary>
        public static SailResult Main(RigPoints pts, IDictionary<string, Curve> rig, SailConfig sc,
                                      IList<double> camberF, IList<double> luffF, double tol, IList<string> msgs)
        {
            var mast = Named(rig, "Mast");
            if (mast == null || pts == null || !pts.Gooseneck.IsValid || !pts.MainClew.IsValid)
            {
                msgs?.Add("Main: needs the Mast curve, Gooseneck and Mains'l Clew - not built.");
                return null;
            }
            // One entry gives no segment, so fewer than two falls back to the defaults. n is the
            // segment count.
            if (luffF == null || luffF.Count < 2) luffF = DefaultLuffF;
            int n = luffF.Count - 1;

            var mastUp = HeadFirst(mast);
            double mastLen = mast.GetLength();
            // The fraction of the parameter domain is taken from the top, because mastUp runs head
            // first. For example, 1000 on a 10000 mast is 10% down.
            Point3d mastHead = mastUp.PointAt(mastUp.Domain.ParameterAt(sc.CapsToMastheadMm / mastLen));

            // --- tack: where the boom meets the mast ---
            Point3d mastTack = MastAtHeight(mast, pts.Gooseneck.Z, tol);
            // If the mast never crosses the gooseneck height, the gooseneck itself stands in as
            // the tack.
            if (!mastTack.IsValid) mastTack = pts.Gooseneck;

            Point3d rawClew = pts.MainClew.X >= pts.Gooseneck.X ? pts.MainClew : pts.Gooseneck;  // never forward of the tack
            // This point shares the mast tack's height, so boomLen is a horizontal distance.
            Point3d tack = new Point3d(rawClew.X, rawClew.Y, mastTack.Z);
            double boomLen = mastTack.DistanceTo(tack);

            // --- boom: along the real boom ray, scaled 96 percent ---
            Curve boom = Named(rig, "Boom");
            Vector3d bv = boom != null ? (boom.PointAtEnd - boom.PointAtStart) : Vector3d.Unset;
            Point3d boomEnd;
            // Unitize fails on a zero vector, such as a boom whose ends coincide, and the rotation
            // below is used instead.
            if (bv.IsValid && bv.Unitize())
            {
                // For example, boomLen 4000 puts the boom end 3840 along the boom direction.
                boomEnd = mastTack + bv * (boomLen * BoomScale);
            }
            else
            {
                boomEnd = tack;
                // Rotate by BoomAngleDeg about the vertical axis through the mast tack.
                boomEnd.Transform(Transform.Rotation(sc.BoomAngleDeg * Math.PI / 180.0, Vector3d.ZAxis, mastTack));
                boomEnd = mastTack + (boomEnd - mastTack) * BoomScale;
            }

            // --- head: off the mast along the headboard ---
            Vector3d hb = new Vector3d(sc.HeadboardWidthMm, 0, 0);
            // For example, MainTwistF 0.5 gives 22.5 degrees plus the boom angle.
            hb.Rotate((sc.MainTwistF * HeadboardTwistDeg + sc.BoomAngleDeg) * Math.PI / 180.0, Vector3d.ZAxis);  // the headboard twist
            Point3d head = mastHead + hb;

            Vector3d foot = head - boomEnd;
            double uvmHead = foot.Length;
            Vector3d footU = foot; footU.Unitize();

            // --- frames: side normal and chord direction ---
            Vector3d side = Vector3d.CrossProduct(mastHead - boomEnd, mastTack - boomEnd);
            side.Unitize();
            // Perpendicular to both side and foot, so it lies in the sail plane, across the foot
            // line.
            Vector3d chord = Vector3d.CrossProduct(side, footU);
            chord.Unitize();

            // --- centreline: twist and luff offsets along the foot line ---
            Point3d[] m = new Point3d[n + 1];
            for (int i = 0; i <= n; i++)
            {
                double q = (double)i / n;
                // q runs from 0 at the boom end to 1 at the head. The twist graph is 0 at both
                // ends, so only the interior is pushed sideways.
                Vector3d o = foot * q - side * (MainTwistGraph(1.0 - q) * uvmHead * sc.MainTwistF);
                // Skipping i = 0 leaves the first point on the boom end.
                if (i > 0) o -= chord * (boomLen * luffF[i]);
                m[i] = boomEnd + o;
            }
            var center = Curve.CreateInterpolatedCurve(m, 3, CurveKnotStyle.Chord);

            // --- chords: centreline to mast with the reversed camber profile, then loft ---
            var divLuff = DivideLine(mastTack, mastHead, n);   // even by height
            var divFoot = Divide(center, n);
            // Reversed because these chords run from the centreline to the mast, opposite to the
            // headsail chords.
            var profile = Profile(Reversed(camberF));
            var chords = new List<Curve>();
            for (int i = 0; i <= n; i++)
            {
                if (i == 0)
                {
                    // The bottom chord is a straight seam instead of a cambered one.
                    var seam = new LineCurve(boomEnd, mastTack);   // foot seam, dropped below the boom
                    seam.Translate(new Vector3d(0, 0, -FootDropMm));
                    chords.Add(seam);
                }
                else
                {
                    chords.Add(Camber(profile, divFoot[i], divLuff[i]));
                }
            }
            // The loft takes its sections in list order, so they are sorted by the height of each
            // chord's midpoint.
            chords = chords.OrderBy(c => c.PointAtNormalizedLength(0.5).Z).ToList();   // loft's stack order

            var sail = Loft("Main S'l", "R-main", chords, tol, msgs);
            if (sail == null) return null;
            sail.Tack = mastTack;
            sail.Head = head;
            sail.Clew = boomEnd;
            sail.LuffHead = mastHead;
            return sail;
        }

        // -----------------------------------------------------------------
        // FORESAIL
        // -----------------------------------------------------------------
        /// <summary>
        /// The foresail, over the Forestay.
        /// </summary>
        public static SailResult Fore(RigPoints pts, IDictionary<string, Curve> rig, SailConfig sc,
                                      IList<double> camberF, IList<double> twistF, double tol, IList<string> msgs)
        {
            var stay = Named(rig, "Forestay");
            if (stay == null || pts == null || !pts.ForeClew.IsValid)
            {
                msgs?.Add("Fores'l: needs the Forestay curve and Fores'l Clew - not built.");
                return null;
            }
            var up = HeadFirst(stay);
            Point3d head = up.PointAtStart, bottom = up.PointAtEnd;

            // Clew: at the Fores'l Clew, lifted from the tack height along the
            // sheeting angle over the stay's fore-aft run.
            double foreTackH = pts.ForeTack.IsValid ? pts.ForeTack.Y : bottom.Y;
            double roach = head.X - bottom.X;
            // For example, a 2000 run at a 10 degree sheeting angle lifts the clew by about 353.
            var clew = new Point3d(pts.ForeClew.X, foreTackH + roach * Math.Tan(sc.SheetingAngleDeg * Math.PI / 180.0), pts.ForeClew.Z);

            return Headsail("Fore s'l", "R-fore", up, head, bottom, clew, sc, camberF, twistF, tol, msgs);
        }

        // -----------------------------------------------------------------
        // STAYSAIL
        // -----------------------------------------------------------------
        /// <summary>
        /// The stays'l, over the Innerstay, or over a straight stay off the mast.
        /// </summary>
        public static SailResult Staysail(RigPoints pts, IDictionary<string, Curve> rig, SailConfig sc,
                                          IList<double> camberF, IList<double> twistF, double tol, IList<string> msgs)
        {
            var mast = Named(rig, "Mast");
            var inner = Named(rig, "Innerstay");
            if (pts == null || !pts.ForeTack.IsValid || !pts.MastCollar.IsValid)
            {
                msgs?.Add("Stays'l: needs Fores'l Tack and Mast Collar - not built.");
                return null;
            }

            Curve head_line;            // the Innerstay, head to tack
            Point3d head, tack;
            if (inner != null && inner.IsValid)
            {
                head_line = HeadFirst(inner);
                head = head_line.PointAtStart;
                tack = head_line.PointAtEnd;
            }
            else if (mast != null && sc.MastheadDistMm > 0)
            {
                // No Innerstay: the tack is the Fores'l Tack moved aft by the
                // Innerstay tack distance, the head is the masthead point moved
                // forward, and the stay runs straight between them.
                var tk = pts.ForeTack;
                tack = new Point3d(tk.X + sc.InnerStayTackMm, tk.Y, tk.Z);
                var up = HeadFirst(mast);
                // The fraction of the domain is measured from the top, since up runs head first.
                var mastHead = up.PointAt(up.Domain.ParameterAt(sc.MastheadDistMm / mast.GetLength()));
                head = new Point3d(mastHead.X - StaysailHeadForwardMm, mastHead.Y, mastHead.Z);
                head_line = new LineCurve(head, tack);
            }
            else
            {
                msgs?.Add("Stays'l: needs the Innerstay curve, or Mast plus Masthead dist > 0 - not built.");
                return null;
            }

            // The clew: the gap from the Innerstay tack to the mast collar, times the
            // overlap factor, past the tack; lifted along the sheeting angle and set
            // the clew height above the mast collar.
            Point3d fTack = pts.ForeTack;
            // For example, collar X 5000, tack X 0, InnerStayTackMm 1000 and overlap 1.2 give 4000
            // * 1.2 = 4800 past the tack's X.
            double xClew = (pts.MastCollar.X - fTack.X - sc.InnerStayTackMm) * sc.StaysailOverlapF + tack.X;
            var clew = new Point3d(xClew, fTack.Y + (xClew - tack.X) * Math.Tan(sc.SheetingAngleDeg * Math.PI / 180.0), pts.MastCollar.Z + sc.ClewHtMm);

            // Only a real Innerstay keeps its full luff. The straight stay built above is trimmed
            // by HeadCut.
            return Headsail("Stay s'l", "R-stay", head_line, head, tack, clew, sc, camberF, twistF, tol, msgs, inner != null);
        }

        /// <summary>Shared builder for the headsails: chords from the luff to a twisted sheet line, lofted.</summary>
        private static SailResult Headsail(string name, string layer, Curve luff, Point3d head, Point3d tack, Point3d clew,
                                           SailConfig sc, IList<double> camberF, IList<double> twistF, double tol, IList<string> msgs, bool useFullLuff = false)
        {
            if (camberF == null || camberF.Count < 2) camberF = DefaultCamberF;
            // A single twist value is enough, because the index below is clamped.
            if (twistF == null || twistF.Count < 1) twistF = DefaultTwistF;

            // The sheet line, head to clew.
            var sheet = new LineCurve(head, clew);
            // The twist offsets below are scaled by this length.
            double uvmHead = sheet.GetLength();

            // The luff, trimmed at the start unless the whole luff is used.
            var leech = useFullLuff ? luff.DuplicateCurve() : Sub(luff, HeadCut);
            // Drops the first 2% of the parameter domain.
            var headGuess = Sub(sheet, HeadCut);

            // --- centreline: the sheet line offset in Y by the twist profile ---
            int n = camberF.Count - 1;
            var divHead = Divide(headGuess, n);
            for (int i = 0; i < divHead.Length; i++)
            {
                // If twistF is shorter than the division, its last value is repeated.
                double tw = twistF[Math.Min(i, twistF.Count - 1)];
                // For example, tw 0.05, HeadsailTwistF 1 and the 1.2 scale on a 6000 sheet line
                // shift the point 360 in Y.
                divHead[i].Y += tw * sc.HeadsailTwistF * HeadsailTwistScale * uvmHead;
            }
            var crease = Curve.CreateInterpolatedCurve(divHead, 3, CurveKnotStyle.Chord);

            // Both sides have ChordCount + 1 = 11 points, so the chords pair index for index.
            var rightLuff = Divide(leech, ChordCount);
            var headPts = Divide(crease, ChordCount);

            var profile = Profile(camberF);
            var chords = new List<Curve>();
            for (int i = 0; i <= ChordCount; i++) chords.Add(Camber(profile, rightLuff[i], headPts[i]));
            // Sorted by end height so the loft stacks them from foot to head.
            chords = chords.OrderBy(c => c.PointAtEnd.Z).ToList();   // foot to head

            var sail = Loft(name, layer, chords, tol, msgs);
            if (sail == null) return null;
            sail.Tack = tack;
            sail.Head = head;
            sail.Clew = clew;
            sail.LuffHead = head;
            sail.Luff = luff.DuplicateCurve();
            return sail;
        }

        // -----------------------------------------------------------------
        // BATTENS
        // -----------------------------------------------------------------
        /// <summary>
        /// The mainsail battens: rods swept along the sail surface, evenly spaced across its span.
        /// </summary>
        public static List<Brep> Battens(SailResult main, int noBattens, double tMm, double htMm, double tol)
        {
            var rods = new List<Brep>();
            if (main?.Surface == null || main.Surface.Faces.Count == 0) return rods;
            if (tMm <= 0) tMm = BattenTDefaultMm;
            if (htMm <= 0) htMm = BattenHtDefaultMm;

            var face = main.Surface.Faces[0];
            var chords = main.Chords[0];   // the first lofted chord

            // Which parameter runs along the chord: the iso curve that best matches it.
            var foot = face.IsoCurve(0, face.Domain(1).Min);
            var luffIso = face.IsoCurve(1, face.Domain(0).Min);
            int chordDim = 0;
            // The face's parameter directions are not fixed by the loft. Whichever edge iso curve
            // lies nearer to the first chord is taken as the chord direction.
            if (luffIso != null && (foot == null || Mismatch(luffIso, chords) < Mismatch(foot, chords))) chordDim = 1;
            int spanDim = 1 - chordDim;

            // Battens sit at the interior divisions of noBattens + 1 gaps. For example, 3 battens
            // sit at 0.25, 0.5 and 0.75 of the span. Zero or fewer gives no rods.
            int noBattens1 = noBattens + 1;
            for (int i = 1; i < noBattens1; i++)
            {
                double spanP = face.Domain(spanDim).ParameterAt((double)i / noBattens1);
                var rail = new Point3d[ChordCount + 1];
                for (int j = 0; j <= ChordCount; j++)
                {
                    double chP = face.Domain(chordDim).ParameterAt(j / FootDropMm);
                    rail[j] = chordDim == 0
                        ? face.PointAt(chP, spanP)
                        : face.PointAt(spanP, chP);
                }
                var rod = Rod(Curve.CreateInterpolatedCurve(rail, 3, CurveKnotStyle.Chord), tMm, htMm, tol);
                if (rod != null) rods.Add(rod);
            }
            return rods;
        }

        /// <summary>Summed endpoint-to-endpoint distance, taking the better orientation.</summary>
        private static double Mismatch(Curve a, Curve b)
        {
            return Math.Min(
                a.PointAtStart.DistanceTo(b.PointAtStart) + a.PointAtEnd.DistanceTo(b.PointAtEnd),
                a.PointAtStart.DistanceTo(b.PointAtEnd) + a.PointAtEnd.DistanceTo(b.PointAtStart));
        }

        /// <summary>A batten: a rectangle of width t and height h swept along the rail and capped.  Null if the sweep fails.</summary>
        private static Brep Rod(Curve rail, double tMm, double htMm, double tol)
        {
            var tan = rail.TangentAtStart;
            // A horizontal vector across the rail. A vertical start tangent gives zero, and then
            // there is no rod.
            var web = Vector3d.CrossProduct(Vector3d.ZAxis, tan);             // across the deck
            if (!web.Unitize()) return null;
            var rectPlane = new Plane(rail.PointAtStart, web, Vector3d.CrossProduct(tan, web));
            // Negating both axes keeps the plane's normal while turning the height side upward.
            if (rectPlane.YAxis.Z < 0) rectPlane = new Plane(rail.PointAtStart, -web, -rectPlane.YAxis);   // keep height on +Z
            var cs = new Rectangle3d(rectPlane, new Interval(-tMm / 2, tMm / 2), new Interval(0, htMm)).ToNurbsCurve();

            var breps = Brep.CreateFromSweep(rail, cs, false, tol);
            if (breps == null || breps.Length == 0) return null;
            // If the join gives nothing, the first sweep piece is used as is.
            var b = Brep.JoinBreps(breps, tol)?.FirstOrDefault() ?? breps[0];
            // If capping fails, the uncapped brep is kept.
            var capped = b.CapPlanarHoles(tol) ?? b;
            // Solids are returned with outward normals.
            if (capped.IsSolid && capped.SolidOrientation == BrepSolidOrientation.Inward) capped.Flip();
            return capped;
        }

        // -----------------------------------------------------------------
        // LOFT / FRAME helpers
        // -----------------------------------------------------------------
        private static SailResult Loft(string name, string layer, List<Curve> chords, double tol, IList<string> msgs)
        {
            // An open tight loft through the chords in the order given, with no start or end
            // point.
            var breps = Brep.CreateFromLoft(chords, Point3d.Unset, Point3d.Unset, LoftType.Tight, false);
            if (breps == null || breps.Length == 0)
            {
                msgs?.Add(name + ": the loft failed.");
                return null;
            }
            var res = new SailResult { Name = name, Layer = layer, Surface = breps[0] };
            res.Chords.AddRange(chords);
            // If the area calculation fails, AreaMm2 and CoE keep their defaults.
            var massProps = AreaMassProperties.Compute(res.Surface);
            if (massProps != null)
            {
                res.AreaMm2 = massProps.Area;
                res.CoE = massProps.Centroid;
            }
            return res;
        }

        /// <summary>The camber profile: x = point/(n-1) along the chord, y = the camber fractions.</summary>
        private static Curve Profile(IList<double> camberF)
        {
            if (camberF == null || camberF.Count < 2) camberF = DefaultCamberF;
            int n = camberF.Count;
            var pts = new Point3d[n];
            // For example, 8 entries give x = 0, 1/7, ..., 1.
            for (int i = 0; i < n; i++) pts[i] = new Point3d((double)i / (n - 1), camberF[i], 0);
            // The degree is capped by the point count, so two entries give a straight line.
            return Curve.CreateInterpolatedCurve(pts, Math.Min(3, n - 1), CurveKnotStyle.Chord);
        }

        private static IList<double> Reversed(IList<double> v)
        {
            if (v == null || v.Count < 2) v = DefaultCamberF;
            return v.Reverse().ToList();
        }

        /// <summary>Map the unit profile onto the chord from-to, scaled by its length, in the plane through a reference point offset in Y; a straight line if that fails.</summary>
        private static Curve Camber(Curve profile, Point3d from, Point3d to)
        {
            double chord = from.DistanceTo(to);
            // A near-zero chord cannot define a plane.
            if (chord < 1e-6) return new LineCurve(from, to);
            // The plane's Y axis points toward this point, so positive camber bulges toward +Y.
            var third = (from + to) * 0.5 + new Vector3d(0, CamberRefOffsetMm, 0);
            var target = new Plane(from, to, third);
            if (!target.IsValid) return new LineCurve(from, to);
            var c = profile.DuplicateCurve();
            // The profile spans x 0 to 1. Scaling by the chord length makes its ends land on from
            // and to when the end fractions are 0, as in the defaults.
            c.Transform(Transform.Scale(Point3d.Origin, chord));
            c.Transform(Transform.PlaneToPlane(Plane.WorldXY, target));
            return c;
        }

        private static Curve HeadFirst(Curve c)
        {
            var u = c.DuplicateCurve();
            // Head first means the higher end becomes the start.
            if (u.PointAtStart.Z < u.PointAtEnd.Z) u.Reverse();
            return u;
        }

        private static Curve Sub(Curve c, double startFraction)
        {
            var d = c.Domain;
            // If the trim fails, the whole curve is returned.
            return c.Trim(d.ParameterAt(startFraction), d.Max) ?? c;
        }

        private static Point3d[] Divide(Curve c, int n)
        {
            var ts = c.DivideByCount(n, true);
            // When division fails, the points are spaced along the straight line between the ends.
            if (ts == null) return DivideLine(c.PointAtStart, c.PointAtEnd, n);
            return ts.Select(c.PointAt).ToArray();
        }

        private static Point3d[] DivideLine(Point3d a, Point3d b, int n)
        {
            var p = new Point3d[n + 1];
            for (int i = 0; i <= n; i++) p[i] = a + (b - a) * ((double)i / n);
            return p;
        }

        private static Point3d MastAtHeight(Curve mast, double z, double tol)
        {
            var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
            var rc = Intersection.CurvePlane(mast, plane, tol);
            // Only the first crossing is used.
            if (rc != null && rc.Count > 0) return rc[0].PointA;
            return Point3d.Unset;
        }

        /// <summary>Sheet lines, drawn from each clew away from the head; null-safe per sail.</summary>
        public static List<Curve> Sheets(params SailResult[] sails)
        {
            var lines = new List<Curve>();
            if (sails == null) return lines;
            foreach (var sail in sails)
            {
                if (sail == null || !sail.Head.IsValid || !sail.Clew.IsValid) continue;
                var dir = sail.Clew - sail.Head;
                // Extends the head-to-clew direction past the clew by 0.75 of its length.
                var top = sail.Clew + dir * 0.75;
                top.Y = sail.Clew.Y;             // keep the clew's Y
                lines.Add(new LineCurve(sail.Clew, top));
            }
            return lines;
        }

        private static Curve Named(IDictionary<string, Curve> curves, string name)
            => curves != null && curves.TryGetValue(name, out var c) ? c : null;
    }
}
