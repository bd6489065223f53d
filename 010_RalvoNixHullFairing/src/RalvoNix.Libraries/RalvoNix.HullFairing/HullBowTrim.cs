using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Cuts the shell plating back to a hand-drawn bow curve after the ordinary build.
    /// <para>
    /// The drawn curve is first flattened onto a plane parallel to XZ at its mean Y. Rails can be cut
    /// back to where the curve crosses them (<see cref="TrimRails"/>), or shell panels can be split by
    /// a cutter extruded from the curve (<see cref="TrimPanels"/>). In both cases the aft piece is kept.
    /// </para>
    /// </summary>
    public static class HullBowTrim
    {
        /// <summary>Prefix on every bow-trim warning. <see cref="WriteMessagesToRhino"/> echoes only
        /// messages that start with it.</summary>
        public const string WarningPrefix = "BOW: ";

        /// <summary>A drawn curve that wanders in Y by more than the tolerance scaled by this is
        /// refused rather than flattened.</summary>
        const double FlatnessToleranceFactor = 100;

        /// <summary>A floor under that figure, in millimetres.</summary>
        const double MinFlatnessMm = 1;

        /// <summary>Samples taken across the drawn curve to find the plane it should be flattened to.</summary>
        const int MeanYSamples = 32;

        /// <summary>
        /// Split tolerances as multiples of the build tolerance, tried in order until a split succeeds.
        /// </summary>
        static readonly double[] SplitTolMultipliers = { 1, 2, 5, 10, 25, 50, 100, 250, 500, 1000 };

        /// <summary>
        /// Projects the drawn bow curve onto a plane parallel to XZ at the curve's mean Y, and reports
        /// when the drawing is not flat enough for that.
        /// </summary>
        /// <param name="bowProfile">The drawn curve, in its drawing position.</param>
        /// <param name="tolerance">The build tolerance, which supplies the flatness threshold
        /// (never less than <see cref="MinFlatnessMm"/>).</param>
        /// <param name="flattened">The same curve with every point on Y = <paramref name="centrelineY"/>.</param>
        /// <param name="centrelineY">The plane it was flattened to.</param>
        /// <param name="messages">Warning sink; may be null.</param>
        /// <returns>False when the drawn curve wanders further than the threshold, or cannot be projected.</returns>
        static bool TryFlatten(Curve bowProfile, double tolerance, out Curve flattened, out double centrelineY, IList<string> messages)
        {
            flattened = null;
            centrelineY = 0;
            double loY = double.PositiveInfinity, hiY = double.NegativeInfinity, sumY = 0;
            Interval domain = bowProfile.Domain;
            for (int i = 0; i < MeanYSamples; i++)
            {
                // Samples run from i/31, so both ends of the domain are included. They are evenly
                // spaced in parameter, not in length, so a densely parameterised stretch weighs
                // more in the mean.
                double t = domain.ParameterAt((double)i / (MeanYSamples - 1));
                double y = bowProfile.PointAt(t).Y;
                sumY += y;
                if (y < loY) loY = y;
                if (y > hiY) hiY = y;
            }
            centrelineY = sumY / MeanYSamples;

            // How far the drawing wanders off the plane it will be flattened to.
            double wander = hiY - loY;
            // The refusal threshold is 100 × the build tolerance, but never under 1 mm. For
            // example, a tolerance of 0.001 gives 1 mm and a tolerance of 0.05 gives 5 mm.
            double flatnessThreshold = Math.Max(tolerance * FlatnessToleranceFactor, MinFlatnessMm);
            if (wander > flatnessThreshold)
            {
                Say(messages, "bow curve is not parallel to the centreplane — it wanders " + wander.ToString("F1")
                            + " mm in Y (limit " + flatnessThreshold.ToString("F1")
                            + " mm). It is projected along Y, so an angled curve would cut the wrong shape. Draw it in an elevation view. Bow trim skipped.");
                return false;
            }

            Curve projected = bowProfile.DuplicateCurve();
            if (projected == null || !projected.IsValid) return false;
            // The plane's normal is Y and it passes through Y = centrelineY, so this sets every Y
            // to centrelineY and leaves X and Z unchanged.
            projected.Transform(Transform.PlanarProjection(new Plane(new Point3d(0, centrelineY, 0), Vector3d.YAxis)));
            // Validity is checked again because projection can collapse a stretch drawn along Y to
            // a point.
            if (!projected.IsValid) return false;
            flattened = projected;
            return true;
        }

        /// <summary>
        /// Cuts each rail back to where its projection crosses the flattened bow curve, keeping the aft
        /// part. Every rail must be crossed exactly once, otherwise nothing is trimmed.
        /// </summary>
        /// <param name="bowProfile">The drawn curve, in its drawing position.</param>
        /// <param name="tolerance">The build tolerance.</param>
        /// <param name="railNames">Rail names parallel to <paramref name="rails"/> (for messages).</param>
        /// <param name="rails">Rail curves; trimmed in place.</param>
        /// <param name="messages">Warning sink; may be null.</param>
        /// <returns>True if the rails were trimmed.</returns>
        public static bool TrimRails(
            Curve bowProfile, double tolerance,
            IList<string> railNames, Curve[] rails,
            IList<string> messages)
        {
            if (bowProfile == null || !bowProfile.IsValid) return false;
            if (rails == null || railNames == null || rails.Length != railNames.Count)
            {
                Say(messages, "rail list and name list do not match — trim skipped.");
                return false;
            }

            Curve projected;
            double centrelineY;
            try
            {
                if (!TryFlatten(bowProfile, tolerance, out projected, out centrelineY, messages)) return false;
            }
            catch (Exception e)
            {
                Say(messages, "curve could not be flattened (" + e.Message + ") — trim skipped.");
                return false;
            }
            Say(messages, "bow curve flattened to Y = " + centrelineY.ToString("F1")
                          + " mm (mean of curve; plane parallel to XZ).");

            // Each rail is cut at the crossing of its projection onto the curve's plane.
            double[] t = new double[rails.Length];
            List<string> missed = new List<string>();
            List<string> multiple = new List<string>();
            for (int i = 0; i < rails.Length; i++)
            {
                // NaN marks a rail that will not be cut. Null or invalid rails keep that mark, are
                // not counted as missed, and do not block the trim.
                t[i] = double.NaN;
                Curve rail = rails[i];
                if (rail == null || !rail.IsValid) continue;
                int crossings;
                double param;
                // A failed projection also reports zero crossings, so such a rail is listed as
                // missed.
                if (!TryFindCrossing(rail, projected, centrelineY, tolerance, out param, out crossings))
                {
                    if (crossings > 1) multiple.Add(railNames[i]);
                    else missed.Add(railNames[i]);
                    continue;
                }
                t[i] = param;
            }
            // Trimming is all-or-nothing: one missed or multiply crossed rail leaves every rail
            // uncut.
            if (missed.Count > 0 || multiple.Count > 0)
            {
                if (missed.Count > 0)
                    Say(messages, "bow curve does not cross " + string.Join(", ", missed.ToArray())
                                + " — it must cross every rail from top to bottom. Bow trim skipped; hull built without it.");
                if (multiple.Count > 0)
                    Say(messages, "bow curve crosses " + string.Join(", ", multiple.ToArray())
                                + " more than once — the cut is ambiguous. Bow trim skipped; hull built without it.");
                return false;
            }

            // All rails are split first, so a failure leaves every rail untouched.
            var cut = new Curve[rails.Length];
            for (int i = 0; i < rails.Length; i++)
            {
                if (rails[i] == null || double.IsNaN(t[i])) continue;
                Curve keep = SplitKeepAft(rails[i], t[i], tolerance);
                if (keep == null || !keep.IsValid)
                {
                    Say(messages, "could not split " + railNames[i]
                                + " at the bow curve — bow trim skipped; hull built without it.");
                    return false;
                }
                cut[i] = keep;
            }

            int trimmed = 0;
            for (int i = 0; i < rails.Length; i++)
            {
                if (cut[i] == null) continue;
                // Only the array slot is replaced; the curve it held is not altered.
                rails[i] = cut[i];
                trimmed++;
            }

            // Added without WarningPrefix, so WriteMessagesToRhino does not echo this summary.
            if (messages != null)
                messages.Add("Bow trim: " + trimmed + " rails cut back to the bow curve. The curve now sets"
                              + " the stem position; StmBF still shapes the blend.");
            return true;
        }


        /// <summary>
        /// Splits every shell panel whose name starts with one of <paramref name="prefixes"/> by a cutter
        /// extruded from the flattened bow curve, keeping the aft piece. Nothing is changed unless every
        /// such panel can be cut.
        /// </summary>
        /// <param name="bowProfile">The drawn curve, in its drawing position.</param>
        /// <param name="tolerance">The build tolerance.</param>
        /// <param name="names">Panel names parallel to <paramref name="panels"/>.</param>
        /// <param name="panels">Shell panels; trimmed in place.</param>
        /// <param name="prefixes">Name prefixes of the panels to trim.</param>
        /// <param name="messages">Warning sink; may be null.</param>
        /// <returns>True if the panels were trimmed.</returns>
        public static bool TrimPanels(
            Curve bowProfile, double tolerance,
            IList<string> names, IList<Brep> panels, string[] prefixes,
            IList<string> messages)
        {
            if (bowProfile == null || !bowProfile.IsValid) return false;
            if (panels == null || names == null || panels.Count != names.Count) return false; // caller bug — silent

            Curve projected;
            double centrelineY;
            try
            {
                if (!TryFlatten(bowProfile, tolerance, out projected, out centrelineY, messages)) return false;
            }
            catch (Exception e)
            {
                Say(messages, "curve could not be flattened (" + e.Message + ") — trim skipped.");
                return false;
            }

            // Bounds of everything to be trimmed; the cutter is made generously wider than the hull.
            var eligible = new List<int>();
            var sheet = BoundingBox.Empty;
            for (int i = 0; i < panels.Count; i++)
            {
                // Null, invalid or non-matching panels are skipped and stay as they were. The
                // prefix match is ordinal and case-sensitive.
                if (panels[i] == null || !panels[i].IsValid || !MatchesAny(names[i], prefixes)) continue;
                eligible.Add(i);
                sheet.Union(panels[i].GetBoundingBox(true));
            }
            if (eligible.Count == 0 || !sheet.IsValid)
            {
                Say(messages, "no shell panels to trim — bow trim skipped.");
                return false;
            }

            // The cutter must reach past the farthest panel on either side of the plane. For
            // example, panels spanning Y -1200..1200 about centrelineY 0 with tolerance 0.01 give
            // 1200 + max(1, 50) = 1250, so the cutter spans Y -1250..1250.
            double halfBeam = Math.Max(Math.Abs(sheet.Max.Y - centrelineY), Math.Abs(sheet.Min.Y - centrelineY))
                              + Math.Max(tolerance * FlatnessToleranceFactor, 50);

            double sheetHeight = sheet.Max.Z - sheet.Min.Z;
            // The band is 2 % of the hull height, with a floor of 25 mm. A 3000 mm high hull gives
            // 60 mm, and an 800 mm hull gives 25 mm.
            double band = Math.Max(sheetHeight * 0.02, 25);
            // The curve is clipped to the hull's Z range plus a band, so tails far above or below
            // the hull do not shape the cutter. If clipping yields nothing usable, the whole
            // flattened curve is used.
            Curve clipped = ClipToZBand(projected, sheet.Min.Z - band, sheet.Max.Z + band, tolerance);
            if (clipped != null && clipped.IsValid)
            {
                // The clipping message appears only when more than the tolerance was cut off.
                if (clipped.GetLength() < projected.GetLength() - tolerance)
                    Say(messages, "curve trimmed to the hull: using the " + clipped.GetLength().ToString("F0")
                                + " mm that spans Z " + (sheet.Min.Z - band).ToString("F0") + ".."
                                + (sheet.Max.Z + band).ToString("F0") + " mm, ignoring the tails beyond the hull.");
                projected = clipped;
            }

            // The band doubles as the overshoot. The clipped curve already ends at the band
            // limits, and the cutter is extended a further band length beyond each end.
            Brep cutter = BuildCutter(projected, centrelineY, halfBeam, band, tolerance);
            if (cutter == null || !cutter.IsValid)
            {
                Say(messages, "could not build the bow cutter from the curve — trim skipped.");
                return false;
            }

            // An end of the curve that lands on a panel would leave that panel only partly cut.
            var endUncovered = new List<string>();
            // This check runs on the clipped curve, not on the extended cutter. An end that stops
            // over a panel would leave that panel only partly cut, so the whole trim is refused.
            foreach (int i in eligible)
                if (CurveEndInsidePanel(projected, centrelineY, halfBeam, panels[i], tolerance))
                    endUncovered.Add(names[i]);
            if (endUncovered.Count > 0)
            {
                Say(messages, "bow curve does not cross " + string.Join(", ", endUncovered.ToArray())
                              + " from top to bottom — an end of the curve stops inside the hull at "
                              + FormatEnds(projected) + ". Extend the curve past the sheer and below the keel. Bow trim skipped; hull built without it.");
                return false;
            }

            // All panels are split first, so a failure leaves every panel untouched.
            var results = new Brep[panels.Count];
            var cutFailures = new List<string>();
            foreach (int i in eligible)
            {
                Brep keep = SplitKeepAft(panels[i], cutter, projected, tolerance);
                if (keep == null || !keep.IsValid) cutFailures.Add(names[i]);
                else results[i] = keep;
            }
            if (cutFailures.Count > 0)
            {
                Say(messages, "bow curve does not cross " + string.Join(", ", cutFailures.ToArray())
                            + " — it must cross every panel from top to bottom. Bow trim skipped; hull built without it.");
                return false;
            }
            // Panels are replaced only after every eligible panel has split.
            foreach (int i in eligible) panels[i] = results[i];

            Say(messages, "bow curve flattened to Y = " + centrelineY.ToString("F1")
                          + " mm; " + eligible.Count + " panels cut back to it.");

            if (messages != null)
                messages.Add("Bow trim: " + eligible.Count + " shell panels cut on the bow curve. The stem then blends forward from the cut edge.");
            return true;
        }

        /// <summary>
        /// Replaces each rail with the edge of its cut host panel that follows it. A rail without a
        /// usable host edge is cut by projection instead (<see cref="TrimRails"/>); a rail the curve
        /// misses entirely keeps its full length.
        /// </summary>
        /// <param name="bowProfile">The drawn curve (fallback cut only).</param>
        /// <param name="tolerance">The build tolerance.</param>
        /// <param name="railNames">Rail names, parallel to <paramref name="rails"/> (for messages).</param>
        /// <param name="rails">The rail curves; replaced in place.</param>
        /// <param name="hosts">The cut panel each rail came from; may be null.</param>
        /// <param name="messages">Warning sink; may be null.</param>
        public static void RailsFromCutPanels(
            Curve bowProfile, double tolerance,
            IList<string> railNames, Curve[] rails,
            IList<Brep> hosts,
            IList<string> messages)
        {
            var missed = new List<string>();
            var unassigned = new List<string>();
            for (int i = 0; i < rails.Length; i++)
            {
                if (rails[i] == null || !rails[i].IsValid) continue;
                Brep host = hosts != null && i < hosts.Count ? hosts[i] : null;
                Curve edge = host != null ? EdgeAlongRail(host, rails[i], tolerance) : null;
                if (edge != null) { rails[i] = edge; continue; }
                // Only rails whose host exists but has no matching edge are reported here. A rail
                // with no host falls through to projection silently.
                if (host != null) unassigned.Add(railNames[i]);
                var alone = new Curve[] { rails[i] };
                // The rail is passed alone so that its miss cannot block the others. The null sink
                // keeps TrimRails' own warnings out, because they are summarised below instead.
                if (TrimRails(bowProfile, tolerance, new string[] { railNames[i] }, alone, null))
                    rails[i] = alone[0];
                else
                    missed.Add(railNames[i]);
            }
            if (unassigned.Count > 0)
                Say(messages, "no cut panel edge found for " + string.Join(", ", unassigned.ToArray())
                              + " — cut by projection instead; the bow may not close.");
            if (missed.Count > 0)
                Say(messages, "the bow curve does not cross " + string.Join(", ", missed.ToArray())
                              + " — left full length. The panels are still cut.");
        }

        /// <summary>
        /// The naked edges of <paramref name="host"/> that follow <paramref name="rail"/> — every sampled
        /// edge point within an envelope around the rail — joined into one curve and oriented aft→forward,
        /// or null when they do not join into one curve of at least 30 % of the rail's length.
        /// </summary>
        static Curve EdgeAlongRail(Brep host, Curve rail, double tolerance)
        {
            double length = rail.GetLength();
            // Envelope example: a 5000 mm rail with tolerance 0.01 gives max(10, 0.5, 2) = 10 mm.
            double envelope = Math.Max(Math.Max(length * 0.002, tolerance * 50), 2);
            var follows = new List<Curve>();
            foreach (BrepEdge e in host.Edges)
            {
                if (e.Valence != EdgeAdjacency.Naked) continue;
                // For a 5000 mm rail, edges under 100 mm are ignored.
                if (e.GetLength() < length * 0.02) continue;             // short stubs
                if (MaxDistanceToRail(e, rail) > envelope) continue;     // edge along another rail
                Curve copy = e.DuplicateCurve();
                if (copy != null && copy.IsValid) follows.Add(copy);
            }
            if (follows.Count == 0) return null;

            Curve[] joined = Curve.JoinCurves(follows, Math.Max(tolerance * 10, 0.1));
            if (joined == null || joined.Length != 1 || !joined[0].IsValid) return null;
            Curve edge = joined[0];
            // For a 5000 mm rail the joined edge must be at least 1500 mm long.
            if (edge.GetLength() < length * 0.3) return null;
            // Orientation is decided from the X of the two ends alone.
            if (edge.PointAtStart.X > edge.PointAtEnd.X) edge.Reverse(); // aft end first, like the rails
            return edge;
        }

        /// <summary>Farthest distance from <paramref name="rail"/> over nine points evenly spaced
        /// along <paramref name="edge"/>.</summary>
        static double MaxDistanceToRail(BrepEdge edge, Curve rail)
        {
            double worst = 0;
            const int samples = 9;
            for (int i = 0; i < samples; i++)
            {
                // The nine points sit at 0, 1/8 … 1 of the edge length, so both endpoints are
                // tested.
                Point3d p = edge.PointAtNormalizedLength((double)i / (samples - 1));
                double t;
                // If no closest point is found, the edge is treated as infinitely far away, which
                // rejects it.
                if (!rail.ClosestPoint(p, out t)) return double.MaxValue;
                double d = p.DistanceTo(rail.PointAt(t));
                if (d > worst) worst = d;
            }
            return worst;
        }

        /// <summary>True when a line along Y through either end of the curve hits <paramref name="panel"/>,
        /// i.e. the curve stops on the panel instead of running past it.</summary>
        static bool CurveEndInsidePanel(Curve curve, double centrelineY, double halfBeam, Brep panel, double tolerance)
        {
            foreach (Point3d end in new[] { curve.PointAtStart, curve.PointAtEnd })
            {
                // The probe spans the same Y width as the cutter, so it meets a panel on either
                // side of the centreplane.
                var probe = new LineCurve(new Point3d(end.X, centrelineY - halfBeam, end.Z),
                                          new Point3d(end.X, centrelineY + halfBeam, end.Z));
                Curve[] overlap;
                Point3d[] crossings;
                // An overlap counts as hitting the panel, just as a crossing does.
                if (Intersection.CurveBrep(probe, panel, tolerance, out overlap, out crossings)
                    && (crossings != null && crossings.Length > 0 || overlap != null && overlap.Length > 0))
                    return true;
            }
            return false;
        }

        /// <summary>Start and end of the curve in XZ, for the refusal message.</summary>
        static string FormatEnds(Curve c)
        {
            var s = c.PointAtStart;
            var e = c.PointAtEnd;
            return "(X " + s.X.ToString("F0") + ", Z " + s.Z.ToString("F0") + ") / (X "
                   + e.X.ToString("F0") + ", Z " + e.Z.ToString("F0") + ") mm";
        }

        /// <summary>
        /// A cutter brep from the flattened curve: extended by <paramref name="overshootMm"/> past each
        /// end and extruded 2 × <paramref name="halfBeam"/> along Y, centred on <paramref name="centrelineY"/>.
        /// </summary>
        public static Brep BuildCutter(Curve flattenedProfile, double centrelineY, double halfBeam, double overshootMm, double tolerance)
        {
            Curve cutCurve = flattenedProfile.DuplicateCurve();
            if (cutCurve == null || !cutCurve.IsValid) return null;
            if (overshootMm > 0)
                cutCurve = cutCurve.Extend(CurveEnd.Both, overshootMm, CurveExtensionStyle.Line) ?? cutCurve;

            // The curve is shifted to -halfBeam and then extruded by 2 × halfBeam, which centres
            // the surface on centrelineY.
            cutCurve.Translate(new Vector3d(0, -halfBeam, 0));
            var panel = Surface.CreateExtrusion(cutCurve, new Vector3d(0, 2 * halfBeam, 0));
            if (panel == null) return null;
            Brep brep = panel.ToBrep();
            if (brep == null || !brep.IsValid) return null;
            return brep;
        }

        /// <summary>
        /// Splits a panel by the cutter and keeps the piece on the aft side of the curve, trying each
        /// tolerance in <see cref="SplitTolMultipliers"/> in turn. Several aft pieces are joined when they
        /// join into one; otherwise the largest is kept. Null when no tolerance gives a usable split.
        /// </summary>
        static Brep SplitKeepAft(Brep panel, Brep cutter, Curve profile, double tolerance)
        {
            foreach (double mul in SplitTolMultipliers)
            {
                Brep[] results;
                // A split that throws counts as a failure at this tolerance only. With tolerance
                // 0.01 the attempts run from 0.01 to 10 mm.
                try { results = panel.Split(cutter, tolerance * mul); }
                catch { continue; }
                // Fewer than two pieces means the cutter did not split this panel, so the next,
                // looser tolerance is tried.
                if (results == null || results.Length < 2) continue;

                var aft = new List<Brep>();
                foreach (Brep r in results)
                {
                    if (r == null || !r.IsValid) continue;
                    if (IsAftOfProfile(r, profile, tolerance)) aft.Add(r);
                }
                if (aft.Count == 0) continue;
                if (aft.Count == 1) return aft[0];

                // More than one piece on the aft side, joined when they really do meet:
                Brep[] joined = Brep.JoinBreps(aft, tolerance * mul);
                if (joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid) return joined[0];

                // Otherwise keep the largest:
                Brep biggest = null;
                double bigArea = -1;
                foreach (Brep b in aft)
                {
                    double area = b.GetArea();
                    if (area > bigArea) { bigArea = area; biggest = b; }
                }
                if (biggest != null) return biggest;
            }
            return null;
        }

        /// <summary>More of <paramref name="piece"/>'s edge samples (16 per edge) lie aft of the curve
        /// (larger X) than forward of it. Samples outside the curve's Z span count as aft.</summary>
        static bool IsAftOfProfile(Brep piece, Curve profile, double tolerance)
        {
            // Samples within ±taper in X of the curve cast no vote, so the cut edge lying on the
            // curve does not tip the count. A tolerance of 0.01 gives a 1 mm band.
            double taper = Math.Max(tolerance * 10, 1.0);
            int aft = 0, fore = 0;
            foreach (BrepEdge e in piece.Edges)
                for (int i = 0; i < 16; i++)
                {
                    // The sample points are (i + 0.5)/16, the midpoints of 16 equal slices, so
                    // edge endpoints shared with neighbouring edges are never sampled.
                    Point3d p = e.PointAtNormalizedLength((i + 0.5) / 16.0);
                    double x = ProfileXAt(profile, p.Z);
                    // Points above or below the curve's Z span count as aft, so pieces reaching
                    // past the ends of the curve lean towards being kept.
                    if (double.IsNaN(x)) { aft++; continue; }
                    if (p.X > x + taper) aft++;
                    else if (p.X < x - taper) fore++;
                }
            return aft > fore;
        }

        /// <summary>X of the drawn curve at height <paramref name="z"/>: the most-forward (smallest) X over
        /// all crossings of a horizontal probe line. NaN where the probe misses the curve.</summary>
        static double ProfileXAt(Curve profile, double z)
        {
            BoundingBox bb = profile.GetBoundingBox(true);
            if (!bb.IsValid) return double.NaN;
            // The profile is flattened, so its box centre Y is its plane. The probe reaches 1000
            // mm past the curve's X extent on both sides.
            var probe = new LineCurve(new Line(new Point3d(bb.Min.X - 1000, bb.Center.Y, z),
                                               new Point3d(bb.Max.X + 1000, bb.Center.Y, z)));
            // Fixed 0.01 intersection tolerances are used here, whatever the build tolerance.
            CurveIntersections cx = Intersection.CurveCurve(profile, probe, 1e-2, 1e-2);
            if (cx == null || cx.Count == 0) return double.NaN;
            double fwd = double.PositiveInfinity;
            for (int i = 0; i < cx.Count; i++)
            {
                double x = cx[i].PointA.X;
                // The smallest X is the most forward point; aft is larger X everywhere in this
                // class.
                if (x < fwd) fwd = x;
            }
            return double.IsPositiveInfinity(fwd) ? double.NaN : fwd;
        }

        /// <summary>
        /// The longest piece of the curve lying within Z <paramref name="zLo"/>..<paramref name="zHi"/>.
        /// The curve is split where it crosses either level, and a piece counts as inside when its
        /// midpoint lies within the band. Null when no piece qualifies.
        /// </summary>
        static Curve ClipToZBand(Curve crv, double zLo, double zHi, double tolerance)
        {
            var splits = new List<double>();
            // The domain ends are included so that the stretches before the first and after the
            // last crossing are candidates.
            splits.Add(crv.Domain.T0);
            splits.Add(crv.Domain.T1);
            foreach (double z in new[] { zLo, zHi })
            {
                var level = new LineCurve(new Line(new Point3d(-1e7, 0, z), new Point3d(1e7, 0, z)));
                CurveIntersections cx = Intersection.CurveCurve(crv, level, Math.Max(tolerance, 0.01), Math.Max(tolerance, 0.01));
                if (cx == null) continue;
                for (int i = 0; i < cx.Count; i++) splits.Add(cx[i].ParameterA);
            }
            // After sorting, consecutive values bound the pieces; duplicate values give zero-width
            // pieces that are skipped below.
            splits.Sort();

            Curve best = null;
            double bestLen = -1;
            for (int i = 0; i < splits.Count - 1; i++)
            {
                if (splits[i + 1] - splits[i] < 1e-9) continue;
                Curve span = crv.Trim(splits[i], splits[i + 1]);
                if (span == null || !span.IsValid) continue;

                Point3d mid = span.PointAtNormalizedLength(0.5);
                // A piece is judged by its midpoint alone.
                if (mid.Z < zLo || mid.Z > zHi) continue;   // span outside the band

                double len = span.GetLength();
                if (len > bestLen)
                {
                    bestLen = len;
                    best = span;
                }
            }
            return best;
        }

        static bool MatchesAny(string name, string[] prefixes)
        {
            if (name == null) return false;
            foreach (string p in prefixes)
                if (name.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Writes every <see cref="WarningPrefix"/>-prefixed message to Rhino's command line.
        /// </summary>
        public static void WriteMessagesToRhino(IEnumerable<string> messages)
        {
            if (messages == null) return;
            foreach (string s in messages)
                if (s != null && s.StartsWith(WarningPrefix, StringComparison.Ordinal))
                    RhinoApp.WriteLine(s);
        }

        /// <summary>Adds <paramref name="text"/> to <paramref name="messages"/> with
        /// <see cref="WarningPrefix"/> in front; does nothing when the sink is null.</summary>
        static void Say(IList<string> messages, string text)
        {
            if (messages != null) messages.Add(WarningPrefix + text);
        }

        static double MidX(Curve c)
        {
            Point3d mid = c.PointAtNormalizedLength(0.5);
            return mid.IsValid ? mid.X : double.NaN;
        }

        /// <summary>
        /// Where the rail, projected onto the curve's plane, crosses the flattened curve: the rail's own
        /// parameter there and the number of such crossings (overlaps not counted). True only for
        /// exactly one crossing.
        /// </summary>
        static bool TryFindCrossing(Curve rail, Curve profile, double centrelineY, double tolerance,
                                    out double railParam, out int crossings)
        {
            railParam = double.NaN;
            crossings = 0;
            Curve projected = rail.DuplicateCurve();
            if (projected == null || !projected.IsValid) return false;
            projected.Transform(Transform.PlanarProjection(new Plane(new Point3d(0, centrelineY, 0), Vector3d.YAxis)));
            if (!projected.IsValid) return false;

            CurveIntersections cx = Intersection.CurveCurve(projected, profile, tolerance, tolerance);
            if (cx == null) return false;
            for (int i = 0; i < cx.Count; i++)
            {
                // Overlaps are not counted, so a rail that runs along the curve has no crossing
                // and is reported as missed. railParam keeps the last crossing, which is used only
                // when there is exactly one.
                if (cx[i].IsOverlap) continue;
                crossings++;
                railParam = cx[i].ParameterA;
            }
            return crossings == 1;
        }

        /// <summary>Splits the rail at <paramref name="t"/> and keeps the piece whose midpoint lies
        /// furthest aft (largest X), ignoring pieces no longer than the tolerance.</summary>
        static Curve SplitKeepAft(Curve rail, double t, double tolerance)
        {
            Curve[] parts = rail.Split(t);
            if (parts == null || parts.Length < 2) return null; // crossing outside the curve
            Curve best = null;
            double bestX = double.NegativeInfinity;
            foreach (Curve part in parts)
            {
                // Pieces no longer than the tolerance, such as a sliver left when the cut lands
                // near a rail end, are ignored.
                if (part == null || !part.IsValid || part.GetLength() <= tolerance) continue;
                double x = MidX(part);
                if (double.IsNaN(x)) continue;
                if (x > bestX)                                  // ties keep the earlier piece
                {
                    bestX = x;
                    best = part;
                }
            }
            return best;
        }
    }
}
