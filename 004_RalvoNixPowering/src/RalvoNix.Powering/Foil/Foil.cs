using System;
using System.Collections.Generic;
using RalvoNix.Common.Json;
using Rhino;
using Rhino.Geometry;

namespace RalvoNix.Powering.Foil
{
    /// <summary>
    /// Result of a foil build: the foil solids, their edge planes, the
    /// lateral profile surface and the messages raised on the way.
    /// </summary>
    public sealed class FoilResult
    {
        /// <summary>
        /// Order: the built foil, then its Y mirror when canted, then the Multi copies of both.
        /// Planes follow the same order when an edge plane was found.
        /// </summary>
        public readonly List<Brep> Foils = new List<Brep>();
        public readonly List<Plane> Planes = new List<Plane>();
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// True even when the caps failed and the foil is only an open surface.
        /// </summary>
        public bool Ok { get { return Foils.Count > 0; } }
        public Brep Lateral;

        public void Say(string text)
        {
            if (!string.IsNullOrEmpty(text)) Messages.Add(text);
        }
    }

    /// <summary>
    /// Lofts NACA sections placed between a leading-edge and a trailing-edge
    /// curve into a closed foil solid, optionally cants and mirrors it, and
    /// builds its edge plane and lateral profile.
    /// </summary>
    public static class FoilBuilder
    {
        private const double SideTolMm = 1.0;
        private const double UpAxisMinZ = 0.1;     // below this the thickness axis
                                                    // counts as horizontal

        /// <param name="leadingEdge">LE curve, any order.</param>
        /// <param name="trailingEdge">TE curve; endpoints matched by distance.</param>
        /// <param name="config">the section settings.</param>
        /// <param name="stations">number of stations span-wise, at least 2.</param>
        /// <param name="density">outline density per section, at least 4.</param>
        /// <param name="multi">also mirror the foils across multiMirror.</param>
        /// <param name="multiMirror">mirror plane for the Multi copy.</param>
        public static FoilResult Build(Curve leadingEdge, Curve trailingEdge,
            FoilConfig config, int stations, int density,
            bool multi, Plane multiMirror, double tolerance,
            StationSpacing spacing = StationSpacing.Curvature,
            double spacingStrength = 3.0)
        {
            // Each invalid input ends the build with a message and no foils.
            var result = new FoilResult();
            if (leadingEdge == null || !leadingEdge.IsValid)
            {
                result.Say("No valid leading-edge curve."); return result;
            }
            if (trailingEdge == null || !trailingEdge.IsValid)
            {
                result.Say("No valid trailing-edge curve."); return result;
            }
            if (config == null) { result.Say("No foil settings."); return result; }
            if (!NacaSection.IsImplemented(config.Family))
            {
                result.Say(NacaSection.NameOf(config.Family)
                    + " is not available in this build. Pick another section family.");
                return result;
            }
            // A non-positive tolerance falls back to 0.01.
            if (tolerance <= 0) tolerance = 0.01;
            if (stations < 2)
            {
                result.Say("No of chords was " + stations
                    + "; using 2 (root and tip only).");
                stations = 2;
            }
            if (density < 4)
            {
                result.Say("Section density was " + density
                    + "; using 4.");
                density = 4;
            }

            // Copies are used so that the reversing in AlignCurves leaves the caller's curves
            // untouched.
            Curve le = leadingEdge.DuplicateCurve();
            Curve te = trailingEdge.DuplicateCurve();
            // Must run before stations are built, because stations pair LE and TE parameters index
            // by index.
            AlignCurves(le, te, result);

            double[] leT, teT, rel;
            if (!FoilStations.Build(le, te, stations, spacing, spacingStrength,
                out leT, out teT, out rel))
            {
                result.Say("Could not divide the edge curves into "
                    + stations + " stations.");
                return result;
            }

            Vector3d[] tangents = SpanAxes(le, te, leT, teT, result);
            if (tangents == null) return result;

            // -- section curves, root first
            var sections = new List<Curve>(stations);
            double maxNormal = 0.0;
            bool applyCamber = Math.Abs(config.CamberPct) > 1e-9;
            bool vertical = false;
            // The sign of mean Y picks the side: it orients camber on a near-vertical foil, levels
            // the edge plane and sets the cant direction. A value of 0 counts as +Y.
            double lead = MeanY(le, te);

            for (int i = 0; i < stations; i++)
            {
                Point3d ep = le.PointAt(leT[i]);
                Point3d et = te.PointAt(teT[i]);
                // Span tangents are not unit length. A zero vector fails Unitize, and that station
                // is skipped.
                Vector3d span = tangents[i];
                if (!span.Unitize())
                {
                    result.Say("Station " + i + ": the foil has no span direction there, skipped.");
                    continue;
                }

                Vector3d chordVec = et - ep;
                double chord = chordVec.Length;
                if (chord <= tolerance)
                {
                    result.Say("Station " + i + ": the leading and trailing edges meet, skipped.");
                    continue;
                }
                Vector3d chordDir = chordVec;
                chordDir.Unitize();

                // The section lies in the plane of chordDir and thick. When the chord is raked,
                // that plane is not square to the span, hence the maxNormal warning.
                Vector3d thick = Vector3d.CrossProduct(span, chordDir);
                if (!thick.Unitize())
                {
                    result.Say("Station " + i
                        + ": the chord runs along the span, so the section has no"
                        + " thickness direction. Skipped.");
                    continue;
                }
                // 0 when the chord is square to the span. A 60 degree angle between span and chord
                // gives 30.
                double normalDeg = 90.0 - Vector3d.VectorAngle(span, chordDir) * 180.0
                    / Math.PI;
                maxNormal = Math.Max(maxNormal, Math.Abs(normalDeg));

                // Only a cambered section has its thickness sign fixed, so that camber lifts up or
                // points outboard.
                if (applyCamber)
                {
                    // |Z| below 0.1 puts the thickness axis within about 5.7 degrees of
                    // horizontal.
                    if (Math.Abs(thick.Z) < UpAxisMinZ)
                    {
                        vertical = true;
                        // Near-horizontal thickness axis: point it outboard.
                        double want = lead >= 0 ? 1.0 : -1.0;
                        if (thick.Y * want < 0) thick = -thick;
                    }
                    else if (thick.Z < 0) thick = -thick;
                }

                double rel01 = rel[i];
                // The outline is in chord units; BuildSection scales it by the chord.
                var outline = NacaSection.Outline(config.SectionAt(rel01), density);
                Curve section = BuildSection(outline, ep, chordDir, thick, chord,
                    tolerance);
                if (section == null || !section.IsValid)
                {
                    result.Say("Station " + i
                        + ": the section curve failed, skipped.");
                    continue;
                }
                sections.Add(section);
            }

            // Skipped stations count against the minimum of 2.
            if (sections.Count < 2)
            {
                result.Say("Only " + sections.Count + " usable section(s); a loft needs 2.");
                return result;
            }
            // A warning only; the raked sections are still lofted.
            if (maxNormal > 45.0)
            {
                result.Say("The foil is heavily raked: the chord leans up to "
                    + maxNormal.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                    + " degrees away from square to the span. Sections still"
                    + " reach both edge curves, but they are no longer square"
                    + " sections of the blade.");
            }
            if (vertical)
            {
                result.Say("This foil is close to vertical, where \"camber lifts up\""
                    + " has no meaning. Camber is set outboard instead.");
            }

            // -- skin + caps → solid
            Brep foil = LoftSolid(sections, tolerance, result);
            if (foil == null) return result;

            // -- leading-edge plane (FoilPl)
            Point3d origin = le.PointAt(leT[0]);
            Plane planeOut;
            bool gotPlane = EdgePlane(le, te, origin, lead, tolerance, out planeOut);
            if (!gotPlane)
            {
                result.Say("The leading and trailing edges do not lie in one plane,"
                    + " so no foil plane (FoilPl) is output.");
            }

            // -- cant: rotate by the mirror angle about the X axis through the
            //    root leading edge, leaning towards the foil's side
            Transform cant = Transform.Identity;
            // A non-zero MirrorDeg both cants the foil and adds the mirrored copy. At 0 there is a
            // single foil.
            bool mirrored = Math.Abs(config.MirrorDeg) > 1e-9;
            if (mirrored)
            {
                // |lead| under 1 counts as on the centreline and leans +Y. Example: MirrorDeg 10
                // with lead -500 rotates by -10 degrees.
                double lean = Math.Abs(lead) < 1.0 ? 1.0 : Math.Sign(lead);
                if (Math.Abs(lead) < 1.0)
                {
                    result.Say("The foil sits on the centreline, so the cant"
                        + " direction is taken as +Y. Move the curves outboard to"
                        + " control which way it leans.");
                }
                cant = Transform.Rotation(
                    RhinoMath.ToRadians(config.MirrorDeg * lean),
                    Vector3d.XAxis, origin);
                foil.Transform(cant);
            }

            result.Foils.Add(foil);
            // The plane gets the same cant so it stays on the foil.
            if (gotPlane) result.Planes.Add(Moved(planeOut, cant));

            // -- a canted foil is mirrored across the centreline
            if (mirrored)
            {
                // The plane through the origin with normal Y is the centreline plane Y = 0.
                Transform m = Transform.Mirror(new Plane(Point3d.Origin, Vector3d.YAxis));
                result.Foils.Add(Mirrored(foil, new Plane(Point3d.Origin, Vector3d.YAxis)));
                // Planes[0] is the canted plane just added.
                if (gotPlane) result.Planes.Add(Moved(result.Planes[0], m));
            }
            if (multi)
            {
                if (!multiMirror.IsValid)
                {
                    result.Say("Multi is on but MirrPl is not a valid plane;"
                        + " the demihull copy was not made.");
                }
                else
                {
                    // Counts are captured first so the loop mirrors only the foils already
                    // present: 2 foils become 4, not more.
                    int existing = result.Foils.Count;
                    for (int i = 0; i < existing; i++)
                    {
                        result.Foils.Add(Mirrored(result.Foils[i], multiMirror));
                    }
                    Transform mh = Transform.Mirror(multiMirror);
                    int existingPlanes = result.Planes.Count;
                    for (int i = 0; i < existingPlanes; i++)
                    {
                        result.Planes.Add(Moved(result.Planes[i], mh));
                    }
                }
            }

            // Built from the primary foil alone, with its cant. Mirrored copies have no lateral.
            result.Lateral = BuildLateral(le, te, leT, teT, cant, tolerance, result);
            return result;
        }

        /// <summary>
        /// Pairs the trailing edge's ends with the leading edge's, then
        /// reverses both curves if they run tip to root, with a note.
        /// </summary>
        private static void AlignCurves(Curve le, Curve te, FoilResult result)
        {
            // Pairs the ends by the smaller summed distance, so the TE can be given in either
            // direction.
            double same =
                le.PointAtStart.DistanceTo(te.PointAtStart)
                + le.PointAtEnd.DistanceTo(te.PointAtEnd);
            double flip =
                le.PointAtStart.DistanceTo(te.PointAtEnd)
                + le.PointAtEnd.DistanceTo(te.PointAtStart);
            if (flip < same) te.Reverse();

            // The spine must run root to tip. A steep leading edge counts as
            // running downward from the root; a flatter one runs outboard in Y.
            Point3d a = le.PointAtStart, b = le.PointAtEnd;
            double drop = Math.Abs(a.Z - b.Z), span = a.DistanceTo(b);
            bool reversed;
            // drop / span above 0.3 means the LE leans more than about 17.5 degrees from
            // horizontal. A steep edge starts at the higher end; a flatter one starts nearer Y =
            // 0.
            if (span > 0.0 && drop / span > 0.3)
            {
                reversed = b.Z > a.Z;
            }
            else
            {
                reversed = Math.Abs(b.Y) < Math.Abs(a.Y);
            }
            if (reversed)
            {
                le.Reverse();
                te.Reverse();
                result.Say("Edge curves run tip to root; reversed so the root NACA"
                    + " lands at the hull.");
            }
        }

        /// <summary>
        /// The plane through the leading and trailing edges: a plane is
        /// fitted to samples of both curves, its X axis is world X projected
        /// into it (or the root chord), its Y axis points up, or outboard for
        /// a vertical plane, and its origin is the given point.
        ///   True if the two edge curves are coplanar within tolerance.
        /// </summary>
        private static bool EdgePlane(Curve le, Curve te, Point3d origin, double foilSide,
            double tolerance, out Plane plane)
        {
            plane = Plane.Unset;
            var pts = new List<Point3d>(48);
            foreach (Curve c in new[] { le, te })
            {
                Point3d[] s;
                // 23 segments give 24 points on an open curve, 48 over both edges.
                c.DivideByCount(23, true, out s);
                if (s == null) return false;
                pts.AddRange(s);
            }
            Plane fit;
            double err;
            // err is the largest deviation from the fitted plane. Edges that are not coplanar
            // within tolerance give no plane.
            if (Plane.FitPlaneToPoints(pts, out fit, out err) != PlaneFitResult.Success
                || err > tolerance)
            {
                return false;
            }

            // The fitted plane's in-plane axes are arbitrary; build them from
            // world X and the fitted normal instead.
            Vector3d zAxis = fit.ZAxis;
            // World X with its normal component removed. This fails only when the plane is square
            // to X; the root chord is then used instead.
            Vector3d xAxis = Vector3d.XAxis - Vector3d.XAxis * zAxis * zAxis;
            if (!xAxis.Unitize())
            {
                xAxis = te.PointAtStart - le.PointAtStart;
                xAxis -= xAxis * zAxis * zAxis;
                if (!xAxis.Unitize()) return false;
            }
            Vector3d yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            yAxis.Unitize();
            // Almost any tilt counts as up. Only an exactly level Y axis is set by the foil's side
            // instead.
            if (Math.Abs(yAxis.Z) > 1e-6)
            {
                if (yAxis.Z < 0) yAxis = -yAxis;      // y points up
            }
            else if (yAxis.Y * (foilSide >= 0 ? 1.0 : -1.0) < 0)
            {
                yAxis = -yAxis;                       // level y: points to the
            }                                         // foil's side
            plane = new Plane(origin, xAxis, yAxis);
            return plane.IsValid;
        }

        /// <summary>
        /// Rebuilds the plane from its transformed origin and axes. Under a mirror the normal comes
        /// from the new axes, which keeps the plane right-handed.
        /// </summary>
        private static Plane Moved(Plane source, Transform xform)
        {
            Point3d o = source.Origin;
            Vector3d x = source.XAxis, y = source.YAxis;
            o.Transform(xform);
            x.Transform(xform);
            y.Transform(xform);
            return new Plane(o, x, y);
        }

        /// <summary>
        /// A mirror turns the solid inside out; flipping restores outward normals.
        /// </summary>
        private static Brep Mirrored(Brep source, Plane plane)
        {
            Brep b = source.DuplicateBrep();
            b.Transform(Transform.Mirror(plane));
            if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
            return b;
        }

        /// <summary>
        /// Per-station span direction: tangent of the cubic curve through
        /// the LE/TE midpoints, sampled at each station's midpoint; with fewer than
        /// 3 stations, or if that curve fails, the difference of the
        /// neighbouring midpoints.
        /// </summary>
        private static Vector3d[] SpanAxes(Curve le, Curve te,
            double[] leT, double[] teT, FoilResult result)
        {
            // Midpoints of each LE/TE station pair form the spine the span directions are taken
            // from.
            int n = leT.Length;
            var mids = new List<Point3d>(n);
            for (int i = 0; i < n; i++)
            {
                Point3d a = le.PointAt(leT[i]), b = te.PointAt(teT[i]);
                mids.Add(new Point3d(0.5 * (a.X + b.X),
                    0.5 * (a.Y + b.Y), 0.5 * (a.Z + b.Z)));
            }

            var fwd = new Vector3d[n];
            if (n >= 3)
            {
                Curve spine = Curve.CreateInterpolatedCurve(mids, 3);
                if (spine != null && spine.IsValid)
                {
                    double[] at = new double[n];
                    bool found = true;
                    for (int i = 0; i < n; i++)
                        if (!spine.ClosestPoint(mids[i], out at[i])) found = false;
                    if (found)
                    {
                        for (int i = 0; i < n; i++) fwd[i] = spine.TangentAt(at[i]);
                        return fwd;
                    }
                }
                result.Say("The mid-chord line would not build; span directions "
                    + "taken station to station instead.");
            }
            // Central differences, one-sided at the ends. With 2 stations both directions are
            // mid[1] - mid[0].
            for (int i = 0; i < n; i++)
            {
                int a = Math.Max(0, i - 1), b = Math.Min(n - 1, i + 1);
                fwd[i] = mids[b] - mids[a];
            }
            return fwd;
        }

        /// <summary>Mean Y of five samples along each edge: the side of
        /// the centreline the foil sits on.</summary>
        private static double MeanY(Curve le, Curve te)
        {
            double s = 0;
            int n = 0;
            foreach (Curve c in new[] { le, te })
            {
                for (int k = 0; k <= 4; k++)
                {
                    s += c.PointAtNormalizedLength(k / 4.0).Y;
                    n++;
                }
            }
            return n > 0 ? s / n : 0.0;
        }

        /// <summary>
        /// One section outline → a closed cubic curve in its own plane: the
        /// outline's interpolated curve, closed in place when its ends are
        /// within tolerance, otherwise with a straight trailing-edge segment.
        /// </summary>
        private static Curve BuildSection(List<Pt2> outline, Point3d origin,
            Vector3d xAxis, Vector3d yAxis, double chord, double tolerance)
        {
            if (outline == null || outline.Count < 3) return null;
            var pts = new List<Point3d>(outline.Count);
            foreach (Pt2 p in outline)
            {
                // Outline X runs along the chord from the LE and Y along thick, both scaled by the
                // chord. For example, (0.5, 0.06) on a 400 chord lies 200 along and 24 across.
                pts.Add(origin + xAxis * (p.X * chord) + yAxis * (p.Y * chord));
            }
            Curve body = Curve.CreateInterpolatedCurve(pts, 3);
            if (body == null || !body.IsValid) return null;

            // A section whose ends meet is closed in place. One with a blunt trailing edge is
            // closed by a straight line.
            if (body.PointAtEnd.DistanceTo(body.PointAtStart) <= tolerance)
            {
                body.MakeClosed(tolerance);
                return body;
            }
            var closed = new PolyCurve();
            closed.Append(body);
            closed.Append(new Rhino.Geometry.Line(body.PointAtEnd, body.PointAtStart));
            return closed.IsValid ? (Curve)closed : null;
        }

        /// <summary>
        /// Sections → normal loft → planar root/tip caps → oriented outward.
        /// If the caps refuse, the open surface still comes out and says so.
        /// </summary>
        private static Brep LoftSolid(List<Curve> sections, double tolerance, FoilResult result)
        {
            Brep[] lofted = Brep.CreateFromLoft(sections,
                Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
            if (lofted == null || lofted.Length == 0 || lofted[0] == null)
            {
                result.Say("The loft through the sections failed.");
                return null;
            }
            // A loft in several pieces is joined; if that fails, only the first piece is kept.
            Brep surface = lofted.Length == 1
                ? lofted[0]
                : Brep.JoinBreps(lofted, tolerance)?[0] ?? lofted[0];

            Brep solid = surface.CapPlanarHoles(tolerance);
            if (solid != null && solid.IsValid)
            {
                if (solid.SolidOrientation == BrepSolidOrientation.Inward) solid.Flip();
                return solid;
            }
            result.Say("The root and tip caps failed; the foil is an open"
                + " surface, not a solid.");
            // Build still adds this open surface as a foil, so Ok reads true.
            return surface;
        }

        /// <summary>
        /// Lateral profile: the LE curve, the TE curve and the root and tip
        /// chord lines, after the cant, projected onto Y=0 and capped as a
        /// planar surface.
        /// </summary>
        private static Brep BuildLateral(Curve le, Curve te, double[] leT, double[] teT,
            Transform cant, double tolerance, FoilResult result)
        {
            Curve leD = le.DuplicateCurve();
            Curve teD = te.DuplicateCurve();
            Point3d sLe = le.PointAt(leT[0]), sTe = te.PointAt(teT[0]);
            Point3d eLe = le.PointAt(leT[leT.Length - 1]), eTe = te.PointAt(teT[teT.Length - 1]);
            if (cant != Transform.Identity)
            {
                leD.Transform(cant);
                teD.Transform(cant);
                sLe.Transform(cant); sTe.Transform(cant);
                eLe.Transform(cant); eTe.Transform(cant);
            }
            // Projects onto Y = 0, giving the side view.
            Transform flatten = Transform.PlanarProjection(new Plane(Point3d.Origin, Vector3d.YAxis));
            leD.Transform(flatten);
            teD.Transform(flatten);
            sLe.Transform(flatten); sTe.Transform(flatten);
            eLe.Transform(flatten); eTe.Transform(flatten);

            var pieces = new List<Curve> { leD, teD };
            // A chord line is added only where the LE and TE do not already meet at that end.
            if (sLe.DistanceTo(sTe) > tolerance) pieces.Add(new LineCurve(sLe, sTe));
            if (eLe.DistanceTo(eTe) > tolerance) pieces.Add(new LineCurve(eLe, eTe));

            Curve[] joined = Curve.JoinCurves(pieces, tolerance);
            if (joined == null || joined.Length == 0)
            {
                result.Say("The lateral profile outline would not join.");
                return null;
            }
            if (joined.Length > 1)
            {
                result.Say("The lateral profile outline left " + joined.Length
                    + " open pieces; the leading and trailing edges may not meet at"
                    + " the root or tip.");
            }

            Brep[] capped = Brep.CreatePlanarBreps(joined, tolerance);
            if (capped == null || capped.Length == 0)
            {
                result.Say("The lateral profile did not cap to a surface.");
                return null;
            }
            // Only the first capped face is returned.
            return capped[0];
        }
    }
}
