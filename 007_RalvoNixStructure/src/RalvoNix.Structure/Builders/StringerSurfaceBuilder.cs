/*
 * Builds stringer geometry on hull panels and turns the results into ledger JSON. BuildBranch
 * pairs each seam curve with a panel, or falls back to the naked edge two neighbouring panels
 * share, and calls BuildOne for each pair. BuildOne trims the seam by Off and samples stations
 * along it (StationArcs, then BuildStations with chained normals and laterals). From those
 * stations it rules the web Hs, the flange Hf and the tip curve He, then works out CSA, weight and
 * CoG. The optional solid Env is built from four rails along the untrimmed seam, lofted and
 * joined. Most failures add a line to the caller's messages list and return null or an empty list,
 * and the class holds no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino;
using Rhino.Geometry;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Profile surfaces along an edge of a supplied panel Brep: the web Hs, the flange Hf, the web-tip
    /// edge He and an optional envelope solid Env (model units, millimetres).
    /// 
    /// The web is ruled from the trimmed panel edge to a tip row offset by the stringer height along
    /// the panel-face normal, sampled at stations along the edge.
    /// </summary>
    public static class StringerSurfaceBuilder
    {
        /// <summary>
        /// TryJoinToSolid multiplies the working tolerance by each entry in turn; with stol 0.01
        /// the join tolerance rises from 0.01 to 1.0 mm.
        /// </summary>
        private static readonly double[] EnvJoinTolMultipliers = { 1, 2, 5, 10, 25, 50, 100 };

        /// <summary>
        /// Held in arrays and edited in place through st[i].Normal and st[i].Lateral; because it is
        /// a struct, copying a station into a local and editing the local would leave the array
        /// unchanged.
        /// </summary>
        private struct WebStation
        {
            /// <summary>Millimetres along the panel edge.</summary>
            public double Arc;
            /// <summary>Point on the panel edge.</summary>
            public Point3d Base;
            /// <summary>Panel-face normal, pointing toward the vessel interior.</summary>
            public Vector3d Normal;
            /// <summary>Tangent to the panel edge.</summary>
            public Vector3d Tangent;
            /// <summary>Direction the flange and the band of the envelope run in.</summary>
            public Vector3d Lateral;
        }

        /// <summary>
        /// Any station list shorter than this is replaced by this many evenly spaced stations, and
        /// SampleCount never returns less.
        /// </summary>
        private const int MinSamples = 12;
        /// <summary>
        /// Upper bound on web stations and on the even-mode sample count.
        /// </summary>
        private const int MaxSamples = 200;

        /// <summary>Station spacing along the web.</summary>
        private const double SampleSpacingMm = 50.0;

        /// <summary>Longest gap between envelope stations where the face normal is not turning.</summary>
        private const double EnvelopeSampleSpacingMaxMm = 150.0;

        /// <summary>Shortest gap between envelope stations where the face normal is turning quickly.</summary>
        private const double EnvelopeSampleSpacingMinMm = 50.0;

        /// <summary>
        /// Caps both the adaptive station loop and the even-mode count for the envelope rails.
        /// </summary>
        private const int MaxEnvelopeSamples = 200;

        /// <summary>Largest turn of the face normal between neighbouring stations before the step is halved.</summary>
        private const double StationTurnTargetRad = 0.0436;

        /// <summary>A station normal whose dot with its neighbour falls below this keeps the neighbour's.</summary>
        private const double MinStationDotStep = 0.2;

        /// <summary>Fraction of the edge length by which normals are probed inside each end.</summary>
        private const double EndInsetFraction = 0.001;

        /// <summary>
        /// Composite format whose {0} is filled with the omitted count by
        /// WriteShortStringersOmitted.
        /// </summary>
        public const string ShortStringersOmittedMessage = "{0} short stringers omitted.";

        /// <summary>Stringer naming: &lt;Seam&gt;_Str</summary>
        private const string StringerSuffix = "_Str";

        /// <summary>
        /// Working tolerance: the model's absolute tolerance, or 0.01 without an active document.
        /// </summary>
        public static double ResolveTolerance()
        {
            // Falls back to 0.01 when no Rhino document is open, for example when running
            // headless.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            return doc != null ? doc.ModelAbsoluteTolerance : 0.01;
        }

        /// <summary>Negative offset means the default 100 mm. Zero and above are honoured.</summary>
        public static double ResolveOff(double off)
        {
            // An Off of -1 becomes 100 mm, while 0 is kept and leaves the seam untrimmed.
            return off < 0.0 ? 100.0 : off;
        }

        /// <summary>Non-positive tolerance means the default 1 mm.</summary>
        public static double ResolveEnvTol(double tol)
        {
            // An envelope tolerance of 0 or -3 becomes 1 mm. The value is added to every envelope
            // half-width and height.
            return tol <= 0.0 ? 1.0 : tol;
        }

        public static void WriteShortStringersOmitted(int count)
        {
            // A count of zero or less prints nothing, so callers can pass the out value from
            // BuildBranch directly.
            if (count <= 0) return;
            RhinoApp.WriteLine(string.Format(ShortStringersOmittedMessage, count));
        }

        /// <summary>Builds surfaces on every panel for its own supplied seam.</summary>
        public static List<StringerSurfaces> BuildBranch(
            IList<Brep> panels,
            IList<Curve> edges,
            StringerSpec spec,
            Brep vessel,
            bool flip,
            bool flipL,
            double off,
            double csa,
            double densKgM3,
            double envTolMm,
            double tolerance,
            IList<string> messages)
        {
            // Discards the short-stringer count; the envelope is still built.
            return BuildBranch(panels, edges, spec, vessel, flip, flipL, off, csa, densKgM3, envTolMm, tolerance,
                messages, out _);
        }

        /// <summary>Builds surfaces on every panel for its own supplied seam. The n-th edge goes to the n-th
        /// panel; edges beyond the panel count go to the last panel.</summary>
        public static List<StringerSurfaces> BuildBranch(
            IList<Brep> panels,
            IList<Curve> edges,
            StringerSpec spec,
            Brep vessel,
            bool flip,
            bool flipL,
            double off,
            double csa,
            double densKgM3,
            double envTolMm,
            double tolerance,
            IList<string> messages,
            out int shortOmitted)
        {
            // Stays null when no valid edge is supplied, which sends the tree overload into its
            // coincident-edge fallback.
            List<List<Curve>> edgesByPanel = null;
            if (edges != null && NonNullEdges(edges).Count > 0 && panels != null)
            {
                edgesByPanel = new List<List<Curve>>(panels.Count);
                for (int i = 0; i < panels.Count; i++)
                    edgesByPanel.Add(new List<Curve>());
                for (int e = 0; e < edges.Count; e++)
                {
                    Curve ec = edges[e];
                    if (ec == null || !ec.IsValid) continue;
                    // With 2 panels and 4 edges, edge 0 goes to panel 0 and edges 1, 2 and 3 all
                    // go to panel 1.
                    int pi = e < panels.Count ? e : panels.Count - 1;
                    edgesByPanel[pi].Add(ec);
                }
            }

            // The list form always asks for the envelope.
            return BuildBranch(panels, edgesByPanel, spec, vessel, flip, flipL, off, csa,
                densKgM3, envTolMm, tolerance, messages, out shortOmitted, true);
        }

        /// <summary>
        /// One stringer per panel for each of that panel's supplied edges. The spec, orientation, offset and
        /// envelope tolerance apply to every branch. If no edge is supplied at all, each pair of neighbouring
        /// panels falls back to their coincident naked edge.
        /// </summary>
        public static List<StringerSurfaces> BuildBranch(
            IList<Brep> panels,
            IList<List<Curve>> edgesByPanel,
            StringerSpec spec,
            Brep vessel,
            bool flip,
            bool flipL,
            double off,
            double csa,
            double densKgM3,
            double envTolMm,
            double tolerance,
            IList<string> messages,
            out int shortOmitted,
            bool buildEnv)
        {
            // Set before any early return so the out parameter is assigned on every path.
            shortOmitted = 0;
            List<StringerSurfaces> each = new List<StringerSurfaces>();
            if (spec == null)
            {
                Warn(messages, "No stiffener spec.");
                return each;
            }
            if (panels == null || panels.Count == 0)
            {
                Warn(messages, "No panel surfaces.");
                return each;
            }

            // The tolerance is floored at 0.01 even when the caller passes 0 or a negative value,
            // and every geometric comparison below uses it.
            double stol = Math.Max(tolerance, 0.01);
            double resolvedOff = ResolveOff(off);

            // Prepared once for the whole branch and handed to every BuildOne as its vessel.
            Brep auditVessel = PrepareAuditVessel(vessel, messages);

            // A single valid edge anywhere in the tree selects per-panel mode for all panels and
            // disables the neighbour fallback.
            bool anyTreeEdges = false;
            if (edgesByPanel != null)
            {
                for (int p = 0; p < edgesByPanel.Count && !anyTreeEdges; p++)
                {
                    List<Curve> pe = edgesByPanel[p];
                    if (pe == null) continue;
                    for (int e = 0; e < pe.Count; e++)
                    {
                        if (pe[e] != null && pe[e].IsValid)
                        {
                            anyTreeEdges = true;
                            break;
                        }
                    }
                }
            }

            if (anyTreeEdges)
            {
                // Panels without an edge list, and edge lists beyond the panel count, are skipped.
                int panelCount = Math.Min(panels.Count, edgesByPanel.Count);
                for (int pi = 0; pi < panelCount; pi++)
                {
                    List<Curve> panelEdges = edgesByPanel[pi];
                    if (panelEdges == null || panelEdges.Count == 0) continue;
                    for (int e = 0; e < panelEdges.Count; e++)
                    {
                        Curve edge = panelEdges[e];
                        if (edge == null || !edge.IsValid) continue;
                        bool omitted;
                        StringerSurfaces one = BuildOne(panels[pi], edge, spec, auditVessel, flip, flipL,
                            resolvedOff, csa, densKgM3, envTolMm, stol, messages, out omitted, buildEnv);
                        // Short seams raise no warning here; they are counted so the caller can
                        // report them once through WriteShortStringersOmitted.
                        if (omitted) shortOmitted++;
                        if (one != null) each.Add(one);
                    }
                }
                return each;
            }

            // The fallback needs at least one neighbouring pair.
            if (panels.Count < 2)
            {
                Warn(messages, "No GE seams and fewer than two panels; cannot find a coincident internal edge.");
                return each;
            }

            // Panel i receives the stringer on the edge it shares with panel i+1, so n panels give
            // at most n-1 stringers and the last panel gets none of its own.
            for (int i = 0; i < panels.Count - 1; i++)
            {
                // Returns a copy of panel i's own naked edge, so the stations are taken against
                // panel i's face.
                Curve edge = FindCoincidentNakedEdge(panels[i], panels[i + 1], stol);
                if (edge == null)
                {
                    Warn(messages, string.Format(
                        "Panels {0}/{1}: no coincident shared edge (not using shortest naked boundary).",
                        i, i + 1));
                    continue;
                }
                bool omitted;
                StringerSurfaces one = BuildOne(panels[i], edge, spec, auditVessel, flip, flipL, resolvedOff,
                    csa, densKgM3, envTolMm, stol, messages, out omitted, buildEnv);
                if (omitted) shortOmitted++;
                if (one != null) each.Add(one);
            }

            return each;
        }

        /// <summary>Builds the surfaces and the envelope for one panel's edge.</summary>
        public static StringerSurfaces BuildOne(
            Brep panel,
            Curve edge,
            StringerSpec spec,
            Brep vessel,
            bool flip,
            bool flipL,
            double off,
            double csa,
            double densKgM3,
            double envTolMm,
            double tolerance,
            IList<string> messages)
        {
            bool omittedTooShort;
            return BuildOne(panel, edge, spec, vessel, flip, flipL, off, csa, densKgM3, envTolMm, tolerance,
                messages, out omittedTooShort, true);
        }

        /// <summary>Builds the surfaces for one panel's edge. omittedTooShort is set when the edge is too short
        /// for the end offsets and the HHH snipes.</summary>
        public static StringerSurfaces BuildOne(
            Brep panel,
            Curve edge,
            StringerSpec spec,
            Brep vessel,
            bool flip,
            bool flipL,
            double off,
            double csa,
            double densKgM3,
            double envTolMm,
            double tolerance,
            IList<string> messages,
            out bool omittedTooShort,
            bool buildEnv)
        {
            // Set before the validations so every early return reports false unless the length
            // check trips.
            omittedTooShort = false;
            if (panel == null || !panel.IsValid || panel.Faces.Count == 0)
            {
                Warn(messages, "Panel is not a valid Brep face.");
                return null;
            }
            if (edge == null || !edge.IsValid)
            {
                Warn(messages, "Stringer edge is missing or invalid.");
                return null;
            }
            if (spec == null || spec.Height <= 0.0)
            {
                Warn(messages, "Stiffener height HHH must be > 0.");
                return null;
            }

            // Only the first face of the panel Brep is used for normals and the flange side.
            BrepFace face = panel.Faces[0];
            // Repeats the floor here because BuildOne is also public and can be called directly.
            double stol = Math.Max(tolerance, 0.01);

            // A seam that does not lie on this panel would take its normals from an unrelated face.
            double seamOffMm;
            // The check runs before any trimming, on the full seam.
            if (!SeamLiesOnFace(edge, face, stol, out seamOffMm))
            {
                Warn(messages, string.Format(CultureInfo.InvariantCulture,
                    "Seam is {0:0.#} mm off this panel — SF and GE are mis-paired, so every surface built from it would use an unrelated face normal. Set SF and GE to Tree access; under Item access with unequal list lengths Grasshopper repeats the last item of the shorter list.",
                    seamOffMm));
                return null;
            }

            double resolvedOff = ResolveOff(off);
            double hhh = spec.Height;

            double edgeLen = edge.GetLength();
            // With Off 100 and HHH 200 the seam must exceed 600.01 mm; a 600 mm seam is flagged as
            // omitted rather than as an error.
            if (edgeLen <= 2.0 * resolvedOff + 2.0 * hhh + stol) { omittedTooShort = true; return null; }

            // The inboard direction is taken at the midpoint of the untrimmed seam and later
            // orients the middle station's normal.
            Vector3d dir = ResolveWebDirection(face, edge, vessel, flip, stol, messages);
            if (!dir.IsValid || !dir.Unitize())
            {
                Warn(messages, "Could not resolve an inboard web direction.");
                return null;
            }

            // The trimmed seam is the base of Hs and the source of every station.
            Curve baseEdge = TrimEndsByLength(edge, resolvedOff, stol);
            if (baseEdge == null)
            {
                Warn(messages, string.Format("Failed to trim panel edge by Off={0:0.#} mm.", resolvedOff));
                return null;
            }

            // The trimmed length sets the snipe arcs, the reported LengthMm and the weight.
            double rawLength = baseEdge.GetLength();
            // Stations are forced onto the two snipe positions, HHH in from each end.
            WebStation[] samples = BuildStations(
                baseEdge, face, dir, Vector3d.Unset, SampleSpacingMm, SampleSpacingMm, MaxSamples,
                new double[] { hhh, rawLength - hhh },
                stol, messages);
            // Equal spacings put BuildStations into even mode; for a 1000 mm trimmed seam that
            // gives 20 stations about 52.6 mm apart, with the ones nearest HHH and length−HHH
            // moved onto those arcs.
            if (samples == null || samples.Length < 2)
            {
                Warn(messages, "Failed to sample stations along the panel edge.");
                return null;
            }

            // Runs after the normals are chained, so the turn it measures between stations is a
            // true turn and not a sign flip.
            WarnIfSeamCurvatureTightForHeight(samples, hhh, messages);

            // The raw tip row offsets every station by HHH along its chained normal; the flange
            // and He are built from this row.
            Point3d[] baseRowRaw = new Point3d[samples.Length];
            Point3d[] tipRowRaw = new Point3d[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                baseRowRaw[i] = samples[i].Base;
                tipRowRaw[i] = samples[i].Base + samples[i].Normal * hhh;
            }

            // The snipe arcs were forced into the stations, so these normally match exactly. The
            // order check catches stations that collapsed together.
            int startStation = NearestStation(samples, hhh);
            int endStation = NearestStation(samples, rawLength - hhh);
            if (endStation <= startStation)
            {
                Warn(messages, "Seam is too short to carry an HHH snipe at both ends.");
                return null;
            }

            // The tip row is held at the snipe stations near each end, so Hs still spans the whole trimmed
            // edge. Only the tip row moves.
            Point3d[] tipRow = new Point3d[samples.Length];
            // With 11 stations, a start of 2 and an end of 8, tip points 0–2 all take raw point 2
            // and tip points 8–10 take raw point 8, giving the web its sloped snipe ends.
            for (int i = 0; i < samples.Length; i++)
                tipRow[i] = tipRowRaw[i <= startStation ? startStation : i >= endStation ? endStation : i];

            // Each ruling joins base i to tip i, which keeps the web straight through its
            // thickness direction.
            Brep ruling = RuledFromRows(baseRowRaw, tipRow, stol, messages);
            if (ruling == null)
            {
                // Fallback: the clamped tip row is interpolated into one curve and lofted against
                // the trimmed seam as a whole.
                Curve top = Interpolate(Slice(tipRow, 0, samples.Length - 1), stol, messages);
                ruling = LoftPair(baseEdge, top, stol, messages);
            }
            if (ruling == null)
            {
                Warn(messages, "Failed to loft web surface Hs.");
                return null;
            }

            // He runs only between the snipe stations, so it is shorter than the web base by HHH
            // at each end.
            Curve tipEdge = Interpolate(Slice(tipRowRaw, startStation, endStation), stol, messages);
            if (tipEdge == null)
            {
                Warn(messages, string.Format(
                    "Failed to build web-tip He inset by HHH={0:0.#} mm at each end.", hhh));
                return null;
            }

            // The station nearest mid-length decides which way the flange faces for the whole
            // stringer.
            int centre = NearestStation(samples, rawLength * 0.5);
            Vector3d flangeSide = Vector3d.Unset;
            // A flat bar has no flange, so flangeSide stays Unset and BuildEnvelope works out its
            // own lateral.
            if (spec.Type != StringerSection.F)
            {
                flangeSide = FlangeSide(samples[centre].Lateral, tipRowRaw[centre], face, spec.Type, flipL);
                // Laterals were chained for continuity only; this turns them all to the chosen
                // side in one move.
                AlignLaterals(samples, flangeSide);
            }

            Brep flange = null;
            if (spec.Type != StringerSection.F)
            {
                // Checked after Hs and He already exist, so a zero width still discards the whole
                // stringer.
                if (spec.Width <= 0.0)
                {
                    Warn(messages, "Flange width WWW must be > 0 for T and L.");
                    return null;
                }
                // The flange uses the same snipe span as He, with matching station and tip-row
                // slices.
                flange = BuildFlange(SliceStations(samples, startStation, endStation),
                    Slice(tipRowRaw, startStation, endStation), spec, stol, messages);
                // A failed flange loft only warns, and the stringer is returned with Hf null.
                if (flange == null) Warn(messages, "Failed to loft flange surface Hf.");
            }

            // A csa override above zero replaces the value computed from the section.
            double csaResolved = ResolveCsaMm2(spec, csa);
            // The reported length is the trimmed web length, not the full seam.
            double lengthMm = rawLength;
            double weightKg = ResolveWeightKg(csaResolved, lengthMm, densKgM3);
            // Midway between the mid-length points of the trimmed seam and He.
            Point3d cog = SimpleCog(baseEdge, tipEdge);

            // The envelope follows the full untrimmed edge with its own station spacing; only the
            // resolved flange side and the inboard direction are carried over from the web.
            Brep env = buildEnv
                ? BuildEnvelope(face, edge, flangeSide, spec, dir, ResolveEnvTol(envTolMm), stol, messages)
                : null;

            // Env is null when buildEnv is false or when the solid could not be closed.
            return new StringerSurfaces
            {
                Hs = ruling,
                Hf = flange,
                He = tipEdge,
                CsaMm2 = csaResolved,
                LengthMm = lengthMm,
                WeightKg = weightKg,
                CoG = cog,
                Env = env
            };
        }

        // ------------------------------------------------------------------
        // Quantities
        // ------------------------------------------------------------------

        /// <summary>
        /// Effective cross-section in mm²: override CSA when &gt; 0, otherwise HHH * TTT for a flat bar,
        /// plus WWW * TFT for T and L.
        /// </summary>
        public static double ResolveCsaMm2(StringerSpec spec, double csa)
        {
            // Any positive override is returned as is, even with a null spec.
            if (csa > 0.0) return csa;
            if (spec == null) return 0.0;

            // Web area HHH × TTT; a flat bar of 160 × 15 gives 2400 mm².
            double hb = spec.Height * spec.WebThickness;
            if (spec.Type == StringerSection.F) return hb;

            // For T and L the flange WWW × TFT is added: 200×10 + 100×12 = 3200 mm².
            return hb + spec.Width * spec.FlangeThickness;
        }

        /// <summary>CSA [mm²] × L [mm] × density [kg/m³] → kg. Positive density required; else 0.</summary>
        public static double ResolveWeightKg(double csaMm2, double lengthMm, double densKgM3)
        {
            // Any non-positive input yields 0 rather than a negative or meaningless weight.
            if (csaMm2 <= 0.0 || lengthMm <= 0.0 || densKgM3 <= 0.0) return 0.0;
            // mm² × mm gives mm³, and dividing by 1e9 gives m³. For example, 2400 × 3000 / 1e9 =
            // 0.0072 m³, × 7850 = 56.52 kg.
            return csaMm2 * lengthMm / 1.0e9 * densKgM3;
        }

        /// <summary>
        /// Each curve contributes the point at half its length; a missing one is replaced by the
        /// other, and Unset comes back only when both are missing.
        /// </summary>
        private static Point3d SimpleCog(Curve baseEdge, Curve tipEdge)
        {
            Point3d a = baseEdge != null && baseEdge.IsValid
                ? baseEdge.PointAtNormalizedLength(0.5)
                : Point3d.Unset;
            Point3d b = tipEdge != null && tipEdge.IsValid
                ? tipEdge.PointAtNormalizedLength(0.5)
                : Point3d.Unset;
            if (!a.IsValid && !b.IsValid) return Point3d.Unset;
            if (!a.IsValid) return b;
            if (!b.IsValid) return a;
            // Unweighted midpoint of the two points.
            return new Point3d((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0, (a.Z + b.Z) / 2.0);
        }

        /// <summary>Leading zeros: 160x15 for a flat bar, 400x115x13, or 240x120x10x12 when the flange and web
        /// thicknesses differ.</summary>
        private static string FormatSpecCode(StringerSpec spec)
        {
            // An empty code makes FormatModel fall back to the material alone.
            if (spec == null) return "";
            // Values are rounded to whole millimetres; a flat bar of 80 × 8 prints as "080x08".
            int h = (int)Math.Round(spec.Height);
            int t = (int)Math.Round(spec.WebThickness);
            if (spec.Type == StringerSection.F)
                return string.Format(CultureInfo.InvariantCulture, "{0:000}x{1:00}", h, t);
            int w = (int)Math.Round(spec.Width);
            int tf = (int)Math.Round(spec.FlangeThickness);
            // The four-part form is used only when the rounded flange and web thicknesses differ.
            if (tf != t) return string.Format(CultureInfo.InvariantCulture, "{0:000}x{1:000}x{2:00}x{3:00}", h, w, t, tf);
            return string.Format(CultureInfo.InvariantCulture, "{0:000}x{1:000}x{2:00}", h, w, t);
        }

        /// <summary>
        /// Joins material and section code with one space, e.g. "Steel 160x15"; if either is empty
        /// only the other is returned, and an empty string when both are.
        /// </summary>
        private static string FormatModel(string material, StringerSpec spec)
        {
            string code = FormatSpecCode(spec);
            string mat = (material ?? "").Trim();
            if (mat.Length <= 0 || code.Length <= 0)
                return mat.Length > 0 ? mat : code;
            return mat + " " + code;
        }

        /// <summary>
        /// Trims, then appends _Str unless it is already there in any case: "Seam7" becomes
        /// "Seam7_Str", while "seam7_STR" is kept.
        /// </summary>
        private static string EnsureStringerSuffix(string name)
        {
            string t = name.Trim();
            if (t.EndsWith(StringerSuffix, StringComparison.OrdinalIgnoreCase)) return t;
            return t + StringerSuffix;
        }

        /// <summary>
        /// Writes kilograms to 2 places, length in metres to 3 places and area in m² to 6 places,
        /// all with invariant culture so decimals use a dot.
        /// </summary>
        private static string BuildRowJson(string item, double weightKg, Point3d cog, string model, double lengthMm, double csaMm2)
        {
            // A blank or whitespace item name becomes "Stringer" with no suffix.
            string itemText = string.IsNullOrWhiteSpace(item) ? "Stringer" : EnsureStringerSuffix(item);
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"Item\": ").Append(JsonString(itemText)).Append(",\n");
            sb.Append("  \"Weight\": ").Append(weightKg.ToString("0.00", CultureInfo.InvariantCulture)).Append(",\n");
            // The CoG text from LedgerCog is appended as it comes, without quoting.
            sb.Append("  \"CoG\": ").Append(RalvoNix.Common.Weights.LedgerCog.FromMillimetres(cog)).Append(",\n");
            sb.Append("  \"Model\": ").Append(JsonString(model)).Append(",\n");
            // 2750 mm is written as 2.750.
            sb.Append("  \"Length\": ").Append((lengthMm / 1000.0).ToString("0.000", CultureInfo.InvariantCulture)).Append(",\n");
            // 3200 mm² is written as 0.003200.
            sb.Append("  \"Area\": ").Append((csaMm2 / 1.0e6).ToString("0.000000", CultureInfo.InvariantCulture)).Append("\n");
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>Ledger row for one stringer.</summary>
        public static string BuildJdRowJson(StringerSurfaces s, string item, string material, StringerSpec spec)
        {
            // A null stringer yields an empty string, not an empty JSON object.
            if (s == null) return "";
            return BuildRowJson(item, s.WeightKg, s.CoG, FormatModel(material, spec), s.LengthMm, s.CsaMm2);
        }

        /// <summary>
        /// Branch summary row: summed weight and length, weight-averaged CoG, the first stringer's cross-section.
        /// </summary>
        public static string BuildJsSummaryJson(IEnumerable<StringerSurfaces> all, string item, string material, StringerSpec spec,
            IList<string> messages)
        {
            // Running totals: weight, length, and weight-scaled coordinates for the averaged CoG.
            double sumW = 0.0, sumL = 0.0;
            double cx = 0.0, cy = 0.0, cz = 0.0;
            double csaSi = 0.0;
            int n = 0;

            if (all != null)
            {
                foreach (StringerSurfaces s in all)
                {
                    if (s == null) continue;
                    n++;
                    sumW += s.WeightKg;
                    sumL += s.LengthMm;
                    // Only the first non-null stringer's CSA is reported for the whole branch.
                    if (n == 1) csaSi = s.CsaMm2;
                    // Only stringers with a valid CoG and positive weight add to the coordinate
                    // sums.
                    if (s.CoG.IsValid && s.WeightKg > 0.0)
                    {
                        cx += s.CoG.X * s.WeightKg; cy += s.CoG.Y * s.WeightKg; cz += s.CoG.Z * s.WeightKg;
                    }
                }
            }

            if (n == 0)
            {
                Warn(messages, "No stringers built; Js not produced.");
                return "";
            }

            // With 10 kg at x=0 and 30 kg at x=1000, x = 30000 / 40 = 750. With zero total weight
            // the CoG is the origin.
            Point3d cog = sumW > 0 ? new Point3d(cx / sumW, cy / sumW, cz / sumW) : Point3d.Origin;
            // The row is still produced in that case, only with zero weight.
            if (sumW <= 0)
                Warn(messages, "Dens not supplied (or <= 0); Js Weight/CoG are 0.");
            return BuildRowJson(item, sumW, cog, FormatModel(material, spec), sumL, csaSi);
        }

        /// <summary>
        /// Wraps the text in quotes and escapes quote, backslash and the common control characters;
        /// null is written as "".
        /// </summary>
        private static string JsonString(string s)
        {
            if (s == null) s = "";
            var sb = new StringBuilder();
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Longest naked boundary curve that two breps share.
        /// </summary>
        public static Curve FindCoincidentNakedEdge(Brep a, Brep b, double tolerance)
        {
            // Either brep missing means no shared edge.
            if (a == null || b == null) return null;

            double stol = Math.Max(tolerance, 0.01);
            List<Curve> nakedA = NakedEdges(a);
            List<Curve> nakedB = NakedEdges(b);

            Curve best = null;
            double bestLen = 0.0;

            // Every naked edge of a is tested against every naked edge of b, and the strict >
            // keeps the first of equally long matches.
            foreach (Curve ea in nakedA)
            foreach (Curve eb in nakedB)
            {
                // EdgesCoincide samples ea and measures to eb, so a shorter edge of a lying along
                // a longer edge of b still matches.
                if (!EdgesCoincide(ea, eb, stol)) continue;
                double len = ea.GetLength();
                if (len > bestLen)
                {
                    bestLen = len;
                    // The winner is a's duplicated edge, so stations are built along panel a's own
                    // boundary.
                    best = ea;
                }
            }

            return best;
        }

        // ------------------------------------------------------------------
        // Direction
        // ------------------------------------------------------------------

        private static Vector3d ResolveWebDirection(
            BrepFace face,
            Curve edge,
            Brep vessel,
            bool flip,
            double stol,
            IList<string> messages)
        {
            // The inboard direction is probed at the seam midpoint; the flip flag and the audit
            // vessel are passed through unchanged.
            return StructureDirection.Inboard(face, edge.PointAtNormalizedLength(0.5), vessel, flip, stol, messages);
        }

        private static Brep PrepareAuditVessel(Brep vessel, IList<string> messages)
        {
            // Called once per branch from BuildBranch.
            return StructureDirection.PrepareAuditVessel(vessel, messages);
        }

        private static Vector3d FaceNormalAt(BrepFace face, Point3d point)
        {
            // Every station normal passes through here via ProbeNormal.
            return StructureDirection.FaceNormalAt(face, point);
        }

        /// <summary>Keeps the span strictly inside the original curve, by length distance at each end.</summary>
        public static Curve TrimEndsByLength(Curve curve, double trimEachEnd, double stol)
        {
            // A negative trim or an invalid curve yields null, and so does any of the later
            // rejections.
            if (curve == null || !curve.IsValid || trimEachEnd < 0.0) return null;

            double total = curve.GetLength();
            // A 600 mm curve with a 300 mm trim at each end fails here, because nothing longer
            // than the tolerance would remain.
            if (total <= 2.0 * trimEachEnd + stol) return null;

            double lo, hi;
            // The ends are found by arc length, so the trim is the same in millimetres on unevenly
            // parameterised curves.
            if (!curve.LengthParameter(trimEachEnd, out lo)) return null;
            if (!curve.LengthParameter(total - trimEachEnd, out hi)) return null;
            // Guards against the parameters meeting or crossing.
            if (hi <= lo + stol) return null;

            Curve trimmed = curve.Trim(lo, hi);
            if (trimmed == null || !trimmed.IsValid) return null;
            // A piece no longer than the tolerance is treated as a failed trim.
            return trimmed.GetLength() <= stol ? null : trimmed;
        }

        // ------------------------------------------------------------------
        // Stations and loft
        // ------------------------------------------------------------------

        /// <summary>Unit face normal at an arc length along the curve, probed slightly inside each end.</summary>
        private static Vector3d ProbeNormal(Curve baseCurve, BrepFace face, double arc, double length)
        {
            // On a 1000 mm curve the inset is 1 mm, so stations at 0 and 1000 probe the face at 1
            // and 999, away from the face edge itself.
            double inset = length * EndInsetFraction;
            double probeArc = arc;
            if (probeArc < inset)
                probeArc = Math.Min(inset, length);
            else if (probeArc > length - inset)
                probeArc = Math.Max(length - inset, 0.0);

            double t;
            // A failed length lookup returns Unset; BuildStations and ChainNormals then replace
            // it.
            if (!baseCurve.LengthParameter(probeArc, out t)) return Vector3d.Unset;
            Vector3d normal = FaceNormalAt(face, baseCurve.PointAt(t));
            // Zero or invalid normals come back as Unset instead of a zero vector.
            if (!normal.IsValid || !normal.Unitize()) return Vector3d.Unset;
            return normal;
        }

        /// <summary>
        /// Arc lengths of the stations, from 0 to the full length. With equal spacings the curve is sampled
        /// evenly; otherwise each step starts at the longest spacing and is halved down to the shortest while
        /// the face normal turns more than the target. Each required arc replaces the nearest interior station.
        /// </summary>
        private static double[] StationArcs(
            Curve baseCurve,
            BrepFace face,
            double spacingMaxMm,
            double spacingMinMm,
            int maxSamples,
            double[] mustHitArcs,
            double stol)
        {
            // A curve no longer than the tolerance gives no stations.
            double total = baseCurve.GetLength();
            if (total <= stol) return null;

            // Both spacings are floored at 1 mm, and the minimum may not exceed the maximum.
            double maxStep = Math.Max(spacingMaxMm, 1.0);
            double minStep = Math.Max(Math.Min(spacingMinMm, maxStep), 1.0);

            List<double> arcs = new List<double>();
            // The web passes equal spacings, so it always takes this even branch.
            if (minStep >= maxStep - 1e-9)
            {
                // Count is length / spacing rounded up and clamped to MinSamples..maxSamples, and
                // the stations include both ends.
                int count = SampleCount(baseCurve, maxStep, maxSamples);
                for (int i = 0; i < count; i++)
                    arcs.Add(total * i / (count - 1));
            }
            else
            {
                // Adaptive branch, used by the envelope with spacings of 150 and 50.
                arcs.Add(0.0);
                Vector3d prevNormal = ProbeNormal(baseCurve, face, 0.0, total);
                double arc = 0.0;
                int guard = 0;
                // The guard stops the loop after six times maxSamples steps, even if it is not yet
                // at the end of the curve.
                while (arc < total - stol && arcs.Count < maxSamples && guard++ < maxSamples * 6)
                {
                    double step = maxStep;
                    Vector3d nextNormal = Vector3d.Unset;
                    // With 150 and 50 the step tries 150, then 75, then 50, and stops shrinking
                    // once the turn is within target or the step reaches the minimum.
                    for (int attempt = 0; attempt < 4; attempt++)
                    {
                        nextNormal = ProbeNormal(baseCurve, face, Math.Min(arc + step, total), total);
                        if (!prevNormal.IsValid || !nextNormal.IsValid) break;
                        // The dot is clamped so Acos never receives a value just past ±1 from
                        // rounding.
                        double dot = prevNormal * nextNormal;
                        if (dot > 1.0) dot = 1.0;
                        else if (dot < -1.0) dot = -1.0;
                        // Abs makes a normal that only flipped sign count as no turn, because
                        // orientation is sorted out later by ChainNormals.
                        if (Math.Acos(Math.Abs(dot)) <= StationTurnTargetRad || step <= minStep + 1e-9) break;
                        step = Math.Max(minStep, step * 0.5);
                    }
                    // The last step is clipped to the curve end, which keeps the last arc equal to
                    // the total length.
                    arc = Math.Min(arc + step, total);
                    arcs.Add(arc);
                    // An invalid probe leaves the previous normal as the reference for the next
                    // step.
                    if (nextNormal.IsValid) prevNormal = nextNormal;
                }
            }

            // A 300 mm seam in adaptive mode gives stations at 0, 150 and 300 only; that is under
            // 12, so they are replaced by 12 stations 300/11 mm apart.
            if (arcs.Count < MinSamples)
            {
                arcs.Clear();
                for (int i = 0; i < MinSamples; i++)
                    arcs.Add(total * i / (MinSamples - 1));
            }

            // After sorting, arcs outside the curve and arcs within the tolerance of the last kept
            // arc are dropped.
            arcs.Sort();
            List<double> listed = new List<double>(arcs.Count);
            foreach (double a in arcs)
            {
                if (a < 0.0 || a > total) continue;
                if (listed.Count > 0 && a - listed[listed.Count - 1] < stol) continue;
                listed.Add(a);
            }
            if (listed.Count < 2) return null;

            // The first and last stations are pinned to 0 and the full length: an end station
            // within the tolerance is snapped onto the end, and a wider gap gets a new station
            // added.
            if (listed[0] > stol) listed.Insert(0, 0.0);
            else listed[0] = 0.0;
            if (total - listed[listed.Count - 1] > stol) listed.Add(total);
            else listed[listed.Count - 1] = total;

            // Each required arc overwrites the nearest interior station, so the station count does
            // not change.
            if (mustHitArcs != null)
            {
                foreach (double must in mustHitArcs)
                {
                    // Arcs at or within the tolerance of either end are ignored, since the end
                    // stations already exist.
                    if (must <= stol || must >= total - stol) continue;
                    int nearest = -1;
                    double nearestErr = double.MaxValue;
                    // The end stations are never replaced; when two required arcs share a nearest
                    // station, the later one takes it.
                    for (int i = 1; i < listed.Count - 1; i++)
                    {
                        double err = Math.Abs(listed[i] - must);
                        if (err < nearestErr)
                        {
                            nearestErr = err;
                            nearest = i;
                        }
                    }
                    if (nearest >= 0) listed[nearest] = must;
                }
                // A replaced value can fall out of order, so the list is sorted again.
                listed.Sort();
            }

            return listed.ToArray();
        }

        /// <summary>
        /// Walks from the seed in one direction. A missing normal, or one whose sign-corrected dot
        /// with its neighbour is below MinStationDotStep, takes the previous station's normal;
        /// otherwise it is flipped to agree with its neighbour.
        /// </summary>
        private static void ChainNormals(WebStation[] st, int seed, int step)
        {
            Vector3d last = st[seed].Normal;
            for (int i = seed + step; i >= 0 && i < st.Length; i += step)
            {
                Vector3d current = st[i].Normal;
                // A missing probe copies the neighbour, and the reference stays unchanged for the
                // next station.
                if (!current.IsValid) { st[i].Normal = last; continue; }
                // A face whose normal reverses along the seam is flipped back, so the web never
                // jumps to the other side.
                if (current * last < 0.0) current = -current;
                // A sharp jump copies the neighbour, while the reference stays on the last
                // accepted normal.
                if (current * last < MinStationDotStep) { st[i].Normal = last; continue; }
                st[i].Normal = current;
                last = current;
            }
        }

        /// <summary>
        /// Each lateral is recomputed as normal × tangent from the already-chained normal, so
        /// ChainNormals must run first.
        /// </summary>
        private static void ChainLaterals(WebStation[] st, int seed, int step)
        {
            Vector3d last = st[seed].Lateral;
            for (int i = seed + step; i >= 0 && i < st.Length; i += step)
            {
                Vector3d current = Vector3d.CrossProduct(st[i].Normal, st[i].Tangent);
                // A degenerate cross product reuses the neighbour's lateral.
                if (!current.IsValid || current.Length < 1e-6 || !current.Unitize())
                    current = last;
                // Only the sign is made consistent; unlike normals, a large turn is accepted.
                if (current * last < 0.0) current = -current;
                st[i].Lateral = current;
                last = current;
            }
        }

        /// <summary>
        /// Stations along the curve with point, tangent, face normal and lateral. The middle station's normal
        /// is oriented by the anchor direction and its lateral by the side reference (or normal × tangent);
        /// both are then chained outward so neighbouring stations never flip.
        /// </summary>
        private static WebStation[] BuildStations(
            Curve baseCurve,
            BrepFace face,
            Vector3d anchorDir,
            Vector3d sideRef,
            double spacingMaxMm,
            double spacingMinMm,
            int maxSamples,
            double[] mustHitArcs,
            double stol,
            IList<string> messages)
        {
            // Null input yields null with no warning; the callers then warn for themselves.
            if (baseCurve == null || !baseCurve.IsValid || face == null) return null;

            // The anchor is the inboard direction from ResolveWebDirection; without it no normal
            // can be oriented.
            Vector3d anchor = anchorDir;
            if (!anchor.IsValid || !anchor.Unitize())
            {
                Warn(messages, "Could not resolve an inboard direction for the stations.");
                return null;
            }

            double total = baseCurve.GetLength();
            if (total <= stol) return null;

            double[] arcs = StationArcs(baseCurve, face, spacingMaxMm, spacingMinMm, maxSamples, mustHitArcs, stol);
            if (arcs == null || arcs.Length < 2) return null;

            int n = arcs.Length;
            WebStation[] st = new WebStation[n];
            for (int i = 0; i < n; i++)
            {
                double t;
                // If the arc-length lookup fails, the parameter is taken at the same fraction of
                // the domain, which matches arc length only on evenly parameterised curves.
                if (!baseCurve.LengthParameter(arcs[i], out t))
                    t = baseCurve.Domain.ParameterAt(arcs[i] / total);
                st[i].Arc = arcs[i];
                st[i].Base = baseCurve.PointAt(t);
                Vector3d tangent = baseCurve.TangentAt(t);
                // A zero tangent falls back to the start tangent so that the lateral cross product
                // stays defined.
                if (!tangent.IsValid || !tangent.Unitize())
                    tangent = baseCurve.TangentAtStart;
                st[i].Tangent = tangent;
                // At this point the normals carry whatever sign the face gives; orientation is
                // fixed below.
                st[i].Normal = ProbeNormal(baseCurve, face, arcs[i], total);
            }

            // The station nearest half the total length is the seed from which both chains start.
            int mid = 0;
            double midErr = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                double e = Math.Abs(arcs[i] - total * 0.5);
                if (e < midErr) { midErr = e; mid = i; }
            }

            // The seed normal is turned to agree with the inboard anchor, or replaced by the
            // anchor if its probe failed.
            Vector3d seedNormal = st[mid].Normal;
            if (!seedNormal.IsValid) seedNormal = anchor;
            if (seedNormal * anchor < 0.0) seedNormal = -seedNormal;
            st[mid].Normal = seedNormal;
            // Chaining runs forward then backward from the seed, so every station ends up oriented
            // from the middle outward.
            ChainNormals(st, mid, 1);
            ChainNormals(st, mid, -1);

            // Envelope stations receive the flange side as this reference; web stations pass Unset
            // and use the seed's own normal × tangent.
            Vector3d side = sideRef;
            if (!side.IsValid || !side.Unitize())
                side = Vector3d.CrossProduct(st[mid].Normal, st[mid].Tangent);
            if (!side.IsValid || !side.Unitize())
            {
                Warn(messages, "Could not resolve a lateral direction for the stations.");
                return null;
            }

            // The seed lateral is normal × tangent, flipped only if it points away from the side
            // reference.
            Vector3d lateral = Vector3d.CrossProduct(st[mid].Normal, st[mid].Tangent);
            if (!lateral.IsValid || !lateral.Unitize()) lateral = side;
            if (lateral * side < 0.0) lateral = -lateral;
            st[mid].Lateral = lateral;
            ChainLaterals(st, mid, 1);
            ChainLaterals(st, mid, -1);
            return st;
        }

        /// <summary>
        /// The first station wins a tie, because the comparison is strict.
        /// </summary>
        private static int NearestStation(WebStation[] st, double arc)
        {
            int best = 0;
            double bestErr = double.MaxValue;
            for (int i = 0; i < st.Length; i++)
            {
                double e = Math.Abs(st[i].Arc - arc);
                if (e < bestErr) { bestErr = e; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Inclusive range with its ends clamped to the array; an empty or reversed range gives
        /// null.
        /// </summary>
        private static WebStation[] SliceStations(WebStation[] st, int from, int to)
        {
            if (st == null) return null;
            if (from < 0) from = 0;
            if (to > st.Length - 1) to = st.Length - 1;
            if (to < from) return null;
            WebStation[] row = new WebStation[to - from + 1];
            Array.Copy(st, from, row, 0, row.Length);
            return row;
        }

        /// <summary>
        /// Same inclusive clamping as SliceStations, used on point rows.
        /// </summary>
        private static Point3d[] Slice(Point3d[] row, int from, int to)
        {
            if (row == null) return null;
            if (from < 0) from = 0;
            if (to > row.Length - 1) to = row.Length - 1;
            if (to < from) return null;
            Point3d[] part = new Point3d[to - from + 1];
            Array.Copy(row, from, part, 0, part.Length);
            return part;
        }

        /// <summary>Warns when HHH is too close to the seam's local radius for the inward web offset.</summary>
        private static void WarnIfSeamCurvatureTightForHeight(WebStation[] st, double hhh, IList<string> messages)
        {
            // At least three stations are required; with two, one turn says little about the
            // curve.
            if (st == null || st.Length < 3 || hhh <= 0.0) return;

            double minRadius = double.MaxValue;
            for (int i = 1; i < st.Length; i++)
            {
                double dArc = st[i].Arc - st[i - 1].Arc;
                // Stations that coincide are skipped to avoid dividing by zero.
                if (dArc <= 1e-9) continue;

                // With chained normals, dot uses the true angle; 50 mm between stations with a
                // 0.25 rad turn gives r = 200 mm.
                double dot = st[i].Normal * st[i - 1].Normal;
                if (dot > 1.0) dot = 1.0;
                else if (dot < -1.0) dot = -1.0;
                double dTheta = Math.Acos(dot);
                if (dTheta <= 1e-9) continue;

                double r = dArc / dTheta;
                if (r < minRadius) minRadius = r;
            }

            // With HHH 150 the limit is 300 mm, so the 200 mm example above raises the warning;
            // only the tightest span counts.
            if (minRadius < 2.0 * hhh)
                Warn(messages, string.Format(CultureInfo.InvariantCulture,
                    "Seam curves to a local radius of about {0:0} mm, under 2 x HHH={1:0} mm — the web tip offset is folding on itself here, so Hs, Hf and Env will pinch. Use a shorter section or fair the seam.",
                    minRadius, hhh));
        }

        /// <summary>
        /// Ruled surface connecting corresponding points of two rows: rulings from A[i] to B[i].
        /// </summary>
        private static Brep RuledFromRows(Point3d[] rowA, Point3d[] rowB, double stol, IList<string> messages)
        {
            // The rows must match in length so that index i pairs the same station on both.
            if (rowA == null || rowB == null || rowA.Length != rowB.Length || rowA.Length < 2) return null;

            List<Curve> rulings = new List<Curve>(rowA.Length);
            Point3d last = Point3d.Unset;
            for (int i = 0; i < rowA.Length; i++)
            {
                Point3d pa = rowA[i];
                Point3d pb = rowB[i];
                // Rulings are skipped when either point is invalid, when the base repeats the last
                // kept base, or when the ruling is shorter than the tolerance; the surface can
                // therefore have fewer rulings than stations.
                if (!pa.IsValid || !pb.IsValid) continue;
                if (last.IsValid && last.DistanceTo(pa) < stol) continue;
                if (pa.DistanceTo(pb) < stol) continue;
                rulings.Add(new LineCurve(pa, pb));
                last = pa;
            }
            if (rulings.Count < 2) return null;

            // A straight loft keeps each span flat between rulings; the normal loft is the retry.
            Brep[] breps = Brep.CreateFromLoft(rulings, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            if (breps == null || breps.Length == 0 || breps[0] == null || !breps[0].IsValid)
                breps = Brep.CreateFromLoft(rulings, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
            if (breps != null && breps.Length > 0 && breps[0] != null && breps[0].IsValid) return breps[0];

            // A null return sends BuildOne to its LoftPair fallback; BuildFlange passes the null
            // up as is.
            Warn(messages, "Ruled loft across stations failed; rulings may skew.");
            return null;
        }

        /// <summary>
        /// Flange surface Hf on the station rows: centred on the tip row for a T section, otherwise running
        /// WWW along each station's lateral.
        /// </summary>
        private static Brep BuildFlange(WebStation[] st, Point3d[] tipRow, StringerSpec spec, double stol, IList<string> messages)
        {
            // Station and tip rows must already be sliced to the same snipe span.
            if (st == null || tipRow == null || st.Length != tipRow.Length || st.Length < 2) return null;
            int n = st.Length;

            // A T flange is centred: half of WWW on each side of the tip row.
            if (spec.Type == StringerSection.T)
            {
                Point3d[] left = new Point3d[n];
                Point3d[] right = new Point3d[n];
                double h = spec.Width * 0.5;
                for (int i = 0; i < n; i++)
                {
                    // For WWW 100 the rulings run from +50 to −50 mm along each station's lateral.
                    left[i] = tipRow[i] + st[i].Lateral * h;
                    right[i] = tipRow[i] - st[i].Lateral * h;
                }
                return RuledFromRows(left, right, stol, messages);
            }

            // Any non-T section, in practice L, runs the full width to the aligned lateral side
            // from the tip.
            Point3d[] endRow = new Point3d[n];
            for (int i = 0; i < n; i++)
                endRow[i] = tipRow[i] + st[i].Lateral * spec.Width;
            return RuledFromRows(tipRow, endRow, stol, messages);
        }

        /// <summary>Turns every station's lateral to the side the flange is laid to.</summary>
        private static void AlignLaterals(WebStation[] st, Vector3d side)
        {
            // An Unset side, as for a flat bar, leaves the laterals unchanged.
            if (st == null || st.Length == 0 || !side.IsValid) return;
            int mid = st.Length / 2;
            // Only the middle station is tested; since the laterals were chained, flipping all of
            // them keeps them consistent.
            if (st[mid].Lateral * side >= 0.0) return;
            for (int i = 0; i < st.Length; i++) st[i].Lateral = -st[i].Lateral;
        }

        /// <summary>Side the flange is laid to: downward where the lateral rises or falls, otherwise toward
        /// the middle of the panel face; flipL reverses it.</summary>
        private static Vector3d FlangeSide(
            Vector3d lateral,
            Point3d p,
            BrepFace parent,
            StringerSection type,
            bool flipL)
        {
            // An invalid or zero lateral yields Unset, and AlignLaterals then skips the flip.
            Vector3d v = lateral;
            if (!v.IsValid || !v.Unitize()) return Vector3d.Unset;
            if (type == StringerSection.F) return v;

            // The points 10 mm either side of the tip show whether the lateral runs uphill or
            // downhill in world Z.
            Point3d plus = p + v * 10.0;
            Point3d minus = p - v * 10.0;
            Vector3d side;
            // A Z difference above 0.01 mm picks the lower side.
            if (Math.Abs(plus.Z - minus.Z) > 1e-2)
                side = plus.Z <= minus.Z ? v : -v;
            else if (parent != null)
            {
                // On level ground the flange faces the point at the middle of the face's UV
                // domain.
                Vector3d toParent = parent.PointAt(parent.Domain(0).Mid, parent.Domain(1).Mid) - p;
                side = toParent * v >= 0.0 ? v : -v;
            }
            else
                side = v;

            // flipL reverses whichever side was chosen.
            return flipL ? -side : side;
        }

        /// <summary>
        /// Closed envelope around the stringer along the whole seam: four rails, two at the base and two at the
        /// top, lofted pairwise and joined into a solid.
        /// </summary>
        private static Brep BuildEnvelope(
            BrepFace parentFace,
            Curve fullEdge,
            Vector3d flangeSide,
            StringerSpec spec,
            Vector3d dir,
            double tol,
            double stol,
            IList<string> messages)
        {
            // A missing face, edge or spec returns null without a warning.
            if (parentFace == null || fullEdge == null || !fullEdge.IsValid || spec == null)
                return null;
            if (spec.Height <= 0.0 || spec.WebThickness <= 0.0)
            {
                Warn(messages, "Env: HHH and TTT must both be > 0.");
                return null;
            }

            // Flat bars arrive with Unset and use inboard × mid tangent instead.
            Vector3d lateral = flangeSide.IsValid ? flangeSide
                : Vector3d.CrossProduct(dir, fullEdge.TangentAt(fullEdge.Domain.Mid));
            if (!lateral.IsValid || !lateral.Unitize())
            {
                Warn(messages, "Env: could not resolve a lateral direction.");
                return null;
            }

            // A flat bar takes its web thickness as the width, and a zero flange width falls back
            // to it too.
            double flangeW = spec.Type == StringerSection.F ? spec.WebThickness : spec.Width;
            if (flangeW <= 0.0) flangeW = spec.WebThickness;

            // With WWW 100 and tol 1, the top half-width is 51 and the bottom half-band 61, so the
            // section is wider at the base.
            double halfWidth = 0.5 * flangeW + tol;
            double bandWidth = 0.6 * flangeW + tol;

            // For L the band is centred over the middle of the one-sided flange: cx = WWW / 2.
            double cx = spec.Type == StringerSection.L ? spec.Width * 0.5 : 0.0;
            double low = -tol;
            double high = spec.Height + tol;
            double zOuter = cx + bandWidth;
            double zInner = cx - bandWidth;
            double yOuter = cx + halfWidth;
            double yInner = cx - halfWidth;

            // The top rails always clear the web.
            double webHalf = 0.5 * spec.WebThickness + tol;
            // For L with WWW 100, TTT 10 and tol 1 the top inner rail would sit at −1; it is
            // pushed to −6 so the web's far face stays inside.
            yInner = Math.Min(yInner, -webHalf);
            yOuter = Math.Max(yOuter, webHalf);

            // The rails go around the cross-section in order: base inner, base outer, top outer,
            // top inner. Lofting neighbours (last back to first) closes a four-sided tube.
            double[] heights = new double[] { low, low, high, high };
            double[] laterals = new double[] { zInner, zOuter, yOuter, yInner };

            // Rails are laid along the untrimmed edge, with the flange side as the station lateral
            // reference.
            Curve[] rails = RailsAlongFace(
                fullEdge, parentFace, dir, lateral, heights, laterals, stol, messages);
            if (rails == null)
            {
                Warn(messages, "Env: failed to build envelope rails.");
                return null;
            }

            // A closed seam needs no end caps; an open seam gets corner caps if its join leaves
            // the ends open.
            Brep shell = SolidFromRails(rails, fullEdge.IsClosed, stol, messages);
            if (shell == null)
            {
                Warn(messages, "Env: envelope did not close as a solid; no cutter produced.");
                return null;
            }

            // Widths and height follow the rails: the base band, the top span and the full height
            // including both tolerances.
            WarnIfEnvelopeVolumeImplausible(
                shell,
                zOuter - zInner,
                yOuter - yInner,
                high - low,
                fullEdge.GetLength(),
                messages);

            return shell;
        }

        /// <summary>
        /// One rail per entry of <paramref name="heights"/>: the points at that height and lateral at every
        /// station along the seam, interpolated into a curve.
        /// </summary>
        private static Curve[] RailsAlongFace(
            Curve baseCurve,
            BrepFace face,
            Vector3d webDir,
            Vector3d sideRef,
            double[] heights,
            double[] laterals,
            double stol,
            IList<string> messages)
        {
            // Each height needs its own lateral, so the two arrays must match in length.
            if (baseCurve == null || heights == null || laterals == null) return null;
            if (heights.Length == 0 || heights.Length != laterals.Length) return null;

            int railCount = heights.Length;
            // Uses the adaptive spacing and no required arcs, so these stations differ from the
            // web's.
            WebStation[] st = BuildStations(baseCurve, face, webDir, sideRef, EnvelopeSampleSpacingMaxMm,
                EnvelopeSampleSpacingMinMm, MaxEnvelopeSamples, null, stol, messages);
            if (st == null || st.Length < 2) return null;

            int n = st.Length;
            Point3d[][] rows = new Point3d[railCount][];
            for (int r = 0; r < railCount; r++)
                rows[r] = new Point3d[n];
            // Each rail point is station base + normal × height + lateral × offset, so the rails
            // follow the face's curvature.
            for (int i = 0; i < n; i++)
            {
                for (int r = 0; r < railCount; r++)
                    rows[r][i] = st[i].Base + st[i].Normal * heights[r] + st[i].Lateral * laterals[r];
            }

            Curve[] rails = new Curve[railCount];
            for (int r = 0; r < railCount; r++)
            {
                // A rail that cannot be interpolated abandons the whole envelope.
                Curve rail = Interpolate(rows[r], stol, messages);
                if (rail == null || !rail.IsValid) return null;
                rails[r] = rail;
            }
            return rails;
        }

        /// <summary>
        /// Lofts each pair of neighbouring rails and joins them into a solid. An open seam that does not close
        /// on its own is capped at both ends with planar corner patches.
        /// </summary>
        private static Brep SolidFromRails(Curve[] rails, bool closedSeam, double stol, IList<string> messages)
        {
            // Needs at least three rails to enclose a section.
            if (rails == null || rails.Length < 3) return null;

            List<Brep> sides = new List<Brep>(rails.Length);
            for (int i = 0; i < rails.Length; i++)
            {
                // The modulo pairs the last rail with the first, closing the tube.
                Brep side = LoftPair(rails[i], rails[(i + 1) % rails.Length], stol, messages);
                if (side == null) return null;
                sides.Add(side);
            }

            // A direct join succeeds when the tube already closes on itself or when its end holes
            // can be capped as planar.
            Brep solid = TryJoinToSolid(sides, stol);
            if (solid != null) return solid;
            // A closed seam that did not join gets no corner caps.
            if (closedSeam) return null;

            // Caps are tried only for open seams, on the original sides plus whichever caps could
            // be built.
            List<Brep> withCaps = new List<Brep>(sides);
            Brep startCap = CornerCap(rails, true, stol);
            Brep endCap = CornerCap(rails, false, stol);
            if (startCap != null) withCaps.Add(startCap);
            if (endCap != null) withCaps.Add(endCap);
            // If neither cap was built there is nothing new to try.
            if (withCaps.Count == sides.Count) return null;

            return TryJoinToSolid(withCaps, stol);
        }

        /// <summary>Joins the parts at growing tolerances until they form one valid solid, capping planar
        /// holes where needed and turning the normals outward.</summary>
        private static Brep TryJoinToSolid(IList<Brep> parts, double stol)
        {
            if (parts == null || parts.Count == 0) return null;

            // Tolerances rise in order, and the first one that gives a single valid solid wins.
            for (int m = 0; m < EnvJoinTolMultipliers.Length; m++)
            {
                double joinTol = stol * EnvJoinTolMultipliers[m];
                Brep[] joined = Brep.JoinBreps(parts, joinTol);
                // Parts that join into more than one piece are not accepted.
                if (joined == null || joined.Length != 1) continue;

                Brep brep = joined[0];
                if (brep == null || !brep.IsValid) continue;
                // Planar holes are capped at the same tolerance before the solid test.
                if (!brep.IsSolid)
                {
                    Brep capped = brep.CapPlanarHoles(joinTol);
                    if (capped != null && capped.IsValid) brep = capped;
                }
                if (!brep.IsSolid) continue;

                // Inward orientation is flipped so the solid's normals point outward.
                if (brep.SolidOrientation == BrepSolidOrientation.Inward) brep.Flip();
                return brep;
            }
            return null;
        }

        private static Brep CornerCap(Curve[] rails, bool atStart, double stol)
        {
            // Exactly four rails are required, matching the four corners of the section.
            if (rails == null || rails.Length != 4) return null;

            Point3d p0 = atStart ? rails[0].PointAtStart : rails[0].PointAtEnd;
            Point3d p1 = atStart ? rails[1].PointAtStart : rails[1].PointAtEnd;
            Point3d p2 = atStart ? rails[2].PointAtStart : rails[2].PointAtEnd;
            Point3d p3 = atStart ? rails[3].PointAtStart : rails[3].PointAtEnd;
            // Takes the same-end points of all four rails as one quadrilateral face.
            Brep cap = Brep.CreateFromCornerPoints(p0, p1, p2, p3, stol);
            if (cap == null || !cap.IsValid) return null;
            return cap;
        }

        /// <summary>Warns when the envelope's volume is outside half to twice that of the trapezoidal prism
        /// it should approximate.</summary>
        private static void WarnIfEnvelopeVolumeImplausible(Brep solid, double wideW, double narrowW,
            double heightMm, double lengthMm, IList<string> messages)
        {
            // Degenerate dimensions skip the check.
            if (solid == null || lengthMm <= 0.0 || heightMm <= 0.0) return;

            // A trapezoidal prism: bases 122 and 102, height 202 and length 1000 give 22,624,000
            // mm³, so volumes outside 11.3e6–45.2e6 warn.
            double expected = 0.5 * (wideW + narrowW) * heightMm * lengthMm;
            if (expected <= 0.0) return;

            VolumeMassProperties props = VolumeMassProperties.Compute(solid);
            if (props == null) return;

            // Abs ignores the sign the mass calculation gives.
            double volume = Math.Abs(props.Volume);
            if (volume <= 0.0) return;

            double ratio = volume / expected;
            if (ratio < 0.5 || ratio > 2.0)
                Warn(messages, string.Format(CultureInfo.InvariantCulture,
                    "Env: volume is {0:0.00}x the expected prism — the seam may curve tighter than the envelope half-width, folding the outer rail.",
                    ratio));
        }

        /// <summary>Straight loft between two curves; retried with the second reversed, then as a ruled
        /// surface between rebuilt curves.</summary>
        private static Brep LoftPair(Curve a, Curve b, double stol, IList<string> messages)
        {
            // Also serves BuildOne's web fallback and each envelope side.
            if (a == null || b == null) return null;

            Brep loft = TryLoft(a, b);
            if (loft != null) return loft;

            // The retry with b reversed is for rails that run opposite ways.
            Curve reversed = b.DuplicateCurve();
            if (reversed != null)
            {
                reversed.Reverse();
                loft = TryLoft(a, reversed);
                if (loft != null) return loft;
            }

            // Last resort: both curves are rebuilt as degree-3 with one control point per sample
            // and ruled.
            Curve ra = a.Rebuild(Math.Max(4, SampleCount(a)), 3, false);
            Curve rb = b.Rebuild(Math.Max(4, SampleCount(b)), 3, false);
            if (ra != null && rb != null)
            {
                NurbsSurface ruled = NurbsSurface.CreateRuledSurface(ra, rb);
                if (ruled != null && ruled.IsValid)
                {
                    Brep brep = Brep.CreateFromSurface(ruled);
                    if (brep != null && brep.IsValid) return brep;
                }
            }

            Warn(messages, "Loft/ruled surface failed.");
            return null;
        }

        private static Brep TryLoft(Curve a, Curve b)
        {
            // A closed loft is not requested, and only the first brep returned is used.
            Brep[] breps = Brep.CreateFromLoft(new Curve[] { a, b }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            if (breps == null || breps.Length == 0) return null;
            Brep brep = breps[0];
            if (brep == null || !brep.IsValid) return null;
            return brep;
        }

        /// <summary>Interpolated curve through the valid points, skipping near-duplicates; a line for two
        /// points and a polyline if interpolation fails.</summary>
        private static Curve Interpolate(Point3d[] pts, double stol, IList<string> messages)
        {
            // Fewer than two points cannot make a curve.
            if (pts == null || pts.Length < 2) return null;

            List<Point3d> kept = new List<Point3d>(pts.Length);
            foreach (Point3d p in pts)
            {
                if (!p.IsValid) continue;
                // Invalid points are dropped, as is any point within the tolerance of the last
                // kept one.
                if (kept.Count > 0 && kept[kept.Count - 1].DistanceTo(p) < stol) continue;
                kept.Add(p);
            }
            if (kept.Count < 2) return null;
            if (kept.Count == 2) return new LineCurve(kept[0], kept[1]);

            // Four or more points give a cubic; three give a quadratic.
            int degree = kept.Count >= 4 ? 3 : 2;
            Curve curve = Curve.CreateInterpolatedCurve(kept, degree);
            if (curve != null && curve.IsValid) return curve;

            Warn(messages, "He interpolation failed; used polyline.");
            // The polyline keeps the same points, so the geometry stays usable even without a
            // smooth curve.
            return new PolylineCurve(kept);
        }

        private static int SampleCount(Curve c)
        {
            // Uses the web spacing and cap; LoftPair calls it to size its rebuilds.
            return SampleCount(c, SampleSpacingMm, MaxSamples);
        }

        private static int SampleCount(Curve c, double spacingMm, int maxSamples)
        {
            double length = c != null && c.IsValid ? c.GetLength() : 0.0;
            // A 1030 mm curve at 50 mm gives ceil(20.6) = 21; a 200 mm curve gives 4, raised to
            // 12.
            int count = (int)Math.Ceiling(length / spacingMm);
            if (count < MinSamples) count = MinSamples;
            if (count > maxSamples) count = maxSamples;
            return count;
        }

        /// <summary>
        /// Keeps only non-null valid curves; BuildBranch uses it only to check whether any are
        /// present.
        /// </summary>
        private static List<Curve> NonNullEdges(IList<Curve> edges)
        {
            List<Curve> valid = new List<Curve>();
            if (edges == null) return valid;
            foreach (Curve c in edges)
            {
                if (c != null && c.IsValid) valid.Add(c);
            }
            return valid;
        }

        /// <summary>
        /// Only edges with naked valence are duplicated, so the results do not refer back to the
        /// brep.
        /// </summary>
        private static List<Curve> NakedEdges(Brep brep)
        {
            List<Curve> naked = new List<Curve>();
            if (brep == null) return naked;
            foreach (BrepEdge edge in brep.Edges)
            {
                // Interior edges shared by two faces of the same brep are excluded.
                if (edge == null || edge.Valence != EdgeAdjacency.Naked) continue;
                Curve copy = edge.DuplicateCurve();
                if (copy != null && copy.IsValid) naked.Add(copy);
            }
            return naked;
        }

        /// <summary>
        /// True when seven points spread along the seam all lie within max(1 mm, 100 × tolerance) of the
        /// panel surface; maxOffMm reports the largest distance found.
        /// </summary>
        private static bool SeamLiesOnFace(Curve edge, BrepFace face, double stol, out double maxOffMm)
        {
            // maxOffMm carries the worst distance even when the check fails, for the warning text.
            maxOffMm = 0.0;
            if (edge == null || face == null) return false;
            // Samples at sixths of the length, including both ends.
            for (int i = 0; i < 7; i++)
            {
                Point3d p = edge.PointAtNormalizedLength(i / 6.0);
                double u, v;
                if (!face.ClosestPoint(p, out u, out v)) return false;
                double d = face.PointAt(u, v).DistanceTo(p);
                if (d > maxOffMm) maxOffMm = d;
            }
            // With stol 0.01 the limit is 1 mm; with stol 0.1 it is 10 mm.
            return maxOffMm <= Math.Max(1.0, stol * 100.0);
        }

        /// <summary>True when at least eight of nine points spread along a lie within ten tolerances of b.</summary>
        private static bool EdgesCoincide(Curve a, Curve b, double stol)
        {
            // Only a is sampled, so the test is one-sided.
            if (a == null || b == null) return false;
            int hits = 0;
            for (int i = 0; i < 9; i++)
            {
                Point3d p = a.PointAtNormalizedLength(i / 8.0);
                double t;
                if (!b.ClosestPoint(p, out t)) continue;
                // Ten times the tolerance allows for small gaps between the panels.
                if (b.PointAt(t).DistanceTo(p) <= stol * 10.0) hits++;
            }
            // One of the nine samples may miss, for example at an end where a ends past b.
            return hits >= 8;
        }

        /// <summary>
        /// Null or empty text, and a null list, are ignored, so callers may pass null messages.
        /// </summary>
        private static void Warn(IList<string> messages, string text)
        {
            if (messages != null && !string.IsNullOrEmpty(text))
                messages.Add(text);
        }
    }
}
