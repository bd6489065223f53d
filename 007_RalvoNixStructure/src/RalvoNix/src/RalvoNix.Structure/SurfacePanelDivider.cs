using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Divides a surface into panels relative to a plane: equidistant across the
    /// girth, contours parallel to the plane, or on-surface offsets from an edge.
    /// </summary>
    public static class SurfacePanelDivider
    {
        /// <summary>Message reported when a side of the surface collapses to a point.</summary>
        public const string ConvergeMessage = "Curves converge to a point";

        /// <summary>Samples per parameter direction when measuring the extent along the PL normal.</summary>
        private const int SampleCount = 24;

        /// <summary>Safety cap on the number of stations/panels, so a
        /// pathological input can never leave the command running forever.</summary>
        private const int MaxStations = 5000;

        /// <summary>EQ measures the across-panel curve at this fraction of the length from the bow.</summary>
        private const double AcrossStationFromBow = 0.6;

        /// <summary>A dividing curve shorter than this fraction of the longest one is omitted.</summary>
        private const double MinDividingCurveFraction = 0.1;

        /// <summary>TE/BE: an offset or fragment shorter than this fraction of the reference
        /// length is treated as collapsed or stray.</summary>
        private const double FragmentLengthFraction = 0.5;

        /// <summary>A split piece whose area is under this fraction of the SF body area is a crumb.</summary>
        private const double CrumbAreaFraction = 0.0001;

        /// <summary>Fitting tolerance multipliers tried in turn when offsetting on the surface.</summary>
        private static readonly double[] OffsetToleranceMultipliers = new double[] { 1.0, 2.0, 5.0, 10.0, 25.0 };

        /// <summary>
        /// Converge message that begins with the panel's name when one is supplied
        /// ("AP" -> "AP curves converge to a point").
        /// </summary>
        public static string FormatConvergeMessage(string panelName)
        {
            if (string.IsNullOrWhiteSpace(panelName)) return ConvergeMessage;
            return panelName.Trim() + " curves converge to a point";
        }

        /// <summary>Absolute tolerance of the active document, or 0.01 without one.</summary>
        public static double ResolveTolerance()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return 0.01;
            return doc.ModelAbsoluteTolerance;
        }

        /// <summary>Converts a DT input into a division mode. Accepts the tokens
        /// EQ/TE/PT/BE/NO and the numbers 0-4 (as text or as a number). A missing
        /// input means EQ; unrecognised input is downgraded to NO (no division)
        /// with a warning in messages.</summary>
        public static PanelDivision ParseDivision(object dt, IList<string> messages)
        {
            if (dt == null) return PanelDivision.Equidistant;

            var s = dt as string;
            if (s == null && !(dt is IConvertible)) s = dt.ToString();
            if (s != null)
            {
                var token = s.Trim().ToUpperInvariant();
                switch (token)
                {
                    case "EQ": return PanelDivision.Equidistant;
                    case "TE": return PanelDivision.TopEdge;
                    case "PT": return PanelDivision.FromPlane;
                    case "BE": return PanelDivision.BottomEdge;
                    case "NO": return PanelDivision.None;
                }
                double value;
                if (double.TryParse(token, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                    return FromIndex((int)Math.Round(value), messages);
                Warn(messages, "DT " + s + " not recognised; using NO (no division).");
                return PanelDivision.None;
            }

            try
            {
                return FromIndex((int)Math.Round(Convert.ToDouble(dt)), messages);
            }
            catch
            {
                Warn(messages, "DT could not be read; using NO (no division).");
                return PanelDivision.None;
            }
        }

        private static PanelDivision FromIndex(int value, IList<string> messages)
        {
            if (value < 0 || value > 4)
            {
                Warn(messages, "DT " + value + " out of range 0-4; using NO (no division).");
                return PanelDivision.None;
            }
            return (PanelDivision)value;
        }

        /// <summary>
        /// Divides <paramref name="srf"/> along the lines of <paramref name="pl"/> at
        /// spacing <paramref name="sp"/>. Under <see cref="PanelDivision.None"/> or an
        /// invalid pin the surface comes back as one undivided panel.
        /// </summary>
        public static PanelResult Divide(Surface srf, PanelDivision dt, double sp,
            Plane pl, double tol, IList<string> messages)
        {
            return Divide(srf, dt, sp, pl, tol, messages, false);
        }

        /// <summary>
        /// Divide with an explicit BO (bottom-iso) toggle. When enabled, EQ on a surface
        /// with a collapsed side offsets its seams from the top edge instead.
        /// </summary>
        public static PanelResult Divide(Surface srf, PanelDivision dt, double sp,
            Plane pl, double tol, IList<string> messages, bool bottomIso)
        {
            var result = new PanelResult();
            if (srf == null || !srf.IsValid)
            {
                Warn(messages, "SF is not a valid surface; item skipped.");
                return result;
            }
            // A trimmed BrepFace keeps its trims; other surfaces are converted whole.
            Brep srfBody = srf is BrepFace face ? face.DuplicateFace(false) : srf.ToBrep();
            if (srfBody == null || !srfBody.IsValid)
            {
                Warn(messages, "SF could not be converted to a Brep; item skipped.");
                return result;
            }
            if (!pl.IsValid)
            {
                pl = Plane.WorldXY;
                messages.Add("PL missing or invalid; defaulted to World XY.");
            }
            double tol0 = Math.Max(tol, 1e-6);
            double geoTol = Math.Max(tol0, 0.01);

            if (dt == PanelDivision.None)
            {
                messages.Add("DT=NO: surface returned undivided.");
                result.Fill(new List<Brep> { srfBody }, null);
                return result;
            }
            if (sp <= geoTol)
            {
                Warn(messages, "SP must be larger than the tolerance; surface returned undivided.");
                result.Fill(new List<Brep> { srfBody }, null);
                return result;
            }

            double dMin, dMax;
            SampleSpan(srf, pl, out dMin, out dMax);
            if (dMax - dMin <= geoTol)
            {
                Warn(messages, "SF has no extent along the PL normal; surface returned undivided.");
                result.Fill(new List<Brep> { srfBody }, null);
                return result;
            }

            var refLength = double.NaN;   // panel-bound length for TE/BE filtering
            List<Curve[]> stations;
            List<List<Curve>> seams;
            switch (dt)
            {
                case PanelDivision.Equidistant:
                    bool planeVertical = PanelSpacingModifier.IsVerticalDatum(pl);
                    bool collapsed;
                    if (planeVertical && !bottomIso)
                    {
                        stations = PlaneStations(srfBody, pl, sp, dMin, dMax, tol0, messages);
                        messages.Add("EQ: PL is vertical — contouring parallel to PL, not UV isos.");
                    }
                    else if (bottomIso && HasSingularSide(srf))
                    {
                        stations = OffsetFromTopEdge(srf, srfBody, pl, sp, tol0, messages, out refLength);
                    }
                    else
                    {
                        stations = EquidistantStations(srf, pl, sp, tol0, messages, bottomIso, out collapsed);
                        if (collapsed)
                        {
                            if (bottomIso)
                            {
                                stations = OffsetFromTopEdge(srf, srfBody, pl, sp, tol0, messages, out refLength);
                            }
                            else
                            {
                                result.Fill(new List<Brep> { srfBody }, null);
                                return result;
                            }
                        }
                    }
                    break;
                case PanelDivision.FromPlane:
                    stations = PlaneStations(srfBody, pl, sp, dMin, dMax, tol0, messages);
                    break;
                default:
                    stations = EdgeOffsetStations(srf, srfBody, pl, sp, dt == PanelDivision.TopEdge,
                        tol0, messages, out refLength);
                    break;
            }

            seams = CleanStations(stations, pl, tol0, refLength, messages);
            if (seams.Count == 0)
            {
                messages.Add("No seams produced; surface returned undivided.");
                result.Fill(new List<Brep> { srfBody }, null);
                return result;
            }

            List<Brep> panels = SplitPanels(srfBody, seams, srf, pl, sp, tol0, messages);
            if (seams.Count != panels.Count - 1)
                Warn(messages, string.Format(
                    "Seam/panel mismatch: {0} panels from {1} seams; edge list padded with nulls.",
                    panels.Count, seams.Count));
            // Seams are clipped to the original body so they do not overhang it.
            ClipSeamsToBody(seams, srfBody, geoTol);
            result.Fill(panels, seams);
            if (dt != PanelDivision.Equidistant || PanelSpacingModifier.IsVerticalDatum(pl))
                CullNarrowPanels(result, sp, pl, geoTol, messages);
            return result;
        }

        /// <summary>
        /// Extent of the surface along the PL normal: a grid of parameters is sampled
        /// and the smallest and largest signed distances to the plane are kept.
        /// </summary>
        private static void SampleSpan(Surface srf, Plane pl,
            out double dMin, out double dMax)
        {
            var uDom = srf.Domain(0);
            var vDom = srf.Domain(1);
            dMin = double.MaxValue;
            dMax = double.MinValue;
            for (int i = 0; i <= SampleCount; i++)
            {
                double u = uDom.ParameterAt(i / (double)SampleCount);
                for (int j = 0; j <= SampleCount; j++)
                {
                    double v = vDom.ParameterAt(j / (double)SampleCount);
                    double d = pl.DistanceTo(srf.PointAt(u, v));
                    if (d < dMin) dMin = d;
                    if (d > dMax) dMax = d;
                }
            }
        }

        /// <summary>
        /// The girth (across) direction: 0 for U, 1 for V. The mid iso-curve of each
        /// family is scored by its span along PL over its own length; a tie goes to U.
        /// </summary>
        private static int AcrossDirection(Surface srf, Plane pl)
        {
            var uIso = JoinedStation(FaceIso(srf, 0, AcrossParameterDomain(srf, 1).Mid), 0.01);
            var vIso = JoinedStation(FaceIso(srf, 1, AcrossParameterDomain(srf, 0).Mid), 0.01);
            double uAcross = IsoAcrossScore(uIso, pl);
            double vAcross = IsoAcrossScore(vIso, pl);
            return uAcross >= vAcross ? 0 : 1;
        }

        /// <summary>
        /// TE/BE: the across direction whose two end stations differ most along PL,
        /// weighted by the longer end station. Falls back to AcrossDirection.
        /// </summary>
        private static int AcrossDirectionForEdgeOffset(Surface srf, Plane pl, double tol)
        {
            double bestS = -1.0;
            int best = AcrossDirection(srf, pl);
            for (int dir = 0; dir <= 1; dir++)
            {
                int iso = 1 - dir;
                var rng = AcrossParameterDomain(srf, dir);
                var stA = EdgeStation(srf, iso, rng, true, tol);
                var stB = EdgeStation(srf, iso, rng, false, tol);
                if (stA == null || stB == null || !stA.IsValid || !stB.IsValid) continue;
                double dPl = Math.Abs(MidDistance(stA, pl) - MidDistance(stB, pl));
                double lenProduct = Math.Max(stA.GetLength(), stB.GetLength());
                double s = dPl * lenProduct;
                if (s > bestS) { bestS = s; best = dir; }
            }
            return best;
        }

        /// <summary>
        /// Span along PL of a curve: max − min of its distance to the plane.
        /// </summary>
        private static double IsoSpan(Curve c, Plane pl)
        {
            if (c == null || !c.IsValid) return 0;
            double dMin = double.MaxValue, dMax = double.MinValue;
            const int S = 20;
            for (int i = 0; i <= S; i++)
            {
                double d = pl.DistanceTo(c.PointAtNormalizedLength(i / (double)S));
                if (d < dMin) dMin = d;
                if (d > dMax) dMax = d;
            }
            return dMax - dMin;
        }

        // The PL-direction span of a curve over its own 3D length.
        private static double IsoAcrossScore(Curve c, Plane pl)
        {
            if (c == null || !c.IsValid) return 0;
            double len = c.GetLength();
            if (len <= 1e-9) return 0;
            return IsoSpan(c, pl) / len;
        }

        private static double MidDistance(Curve c, Plane pl)
        {
            return pl.DistanceTo(c.PointAtNormalizedLength(0.5));
        }

        /// <summary>
        /// Across-width of a panel: the length of the across iso-curve of its largest
        /// face at mid-length, probing further stations when that reads 0, and finally
        /// the face's extent along PL.
        /// </summary>
        public static double MidLengthAcrossWidth(Brep panel, Plane pl)
        {
            if (panel == null || !panel.IsValid || panel.Faces.Count == 0) return 0;
            var face = LargestFace(panel);
            if (face == null) return 0;
            int dir = AcrossDirection(face, pl);
            int along = dir == 0 ? 1 : 0;
            var range = TrimmedDomain(face, along);
            if (!range.IsValid || range.Length <= 0)
                range = face.Domain(along);
            double mid = AcrossIsoLength(face, dir, range.Mid);
            if (mid > 0)
                return mid;
            for (int i = 1; i <= 4; i++)
            {
                double t = range.ParameterAt(0.25 + i * MinDividingCurveFraction);
                mid = AcrossIsoLength(face, dir, t);
                if (mid > 0)
                    return mid;
            }
            SampleSpan(face, pl, out var dMin, out var dMax);
            return Math.Max(0, dMax - dMin);
        }

        /// <summary>
        /// Drops every panel whose mid-length across-width is smaller than SP, together
        /// with its seam entry. Runs only when there is one seam entry per panel.
        /// </summary>
        public static void CullNarrowPanels(PanelResult result, double sp, Plane pl,
            double tol, IList<string> messages)
        {
            if (result == null || result.Panels.Count <= 1) return;
            if (result.Panels.Count != result.Seams.Count) return;
            double eps = Math.Max(tol, 0.01);
            int removed = 0;
            // Walk backwards so removals do not shift the panels still to be checked.
            for (int i = result.Panels.Count - 1; i >= 0; i--)
            {
                if (!(MidLengthAcrossWidth(result.Panels[i], pl) + eps >= sp))
                {
                    result.Panels.RemoveAt(i);
                    result.Seams.RemoveAt(i);
                    removed++;
                }
            }
            if (removed > 0)
                Warn(messages, string.Format(
                    "ignored {0} panel(s) narrower than SP {1:0.#} (mid-length across-width).",
                    removed, sp));
        }

        /// <summary>
        /// The valid face of a panel with the largest area.
        /// </summary>
        private static BrepFace LargestFace(Brep panel)
        {
            BrepFace largest = null;
            double maxArea = -1;
            foreach (var f in panel.Faces)
            {
                if (f == null || !f.IsValid) continue;
                var amp = AreaMassProperties.Compute(f);
                double area = amp?.Area ?? 0;
                if (area > maxArea)
                {
                    maxArea = area;
                    largest = f;
                }
            }
            return largest;
        }

        /// <summary>
        /// Parameter bounds of a face's trim curves in one direction (each trim sampled
        /// at 8+1 points); the surface domain when the face has no trims.
        /// </summary>
        private static Interval TrimmedDomain(BrepFace face, int dir)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var loop in face.Loops)
            {
                if (loop == null) continue;
                foreach (var trim in loop.Trims)
                {
                    if (trim == null || !trim.IsValid) continue;
                    var rng = trim.Domain;
                    for (int i = 0; i <= 8; i++)
                    {
                        var uv = trim.PointAt(rng.ParameterAt(i / 8.0));
                        double v = dir == 0 ? uv.X : uv.Y;
                        if (v < lo) lo = v;
                        if (v > hi) hi = v;
                    }
                }
            }
            return lo <= hi ? new Interval(lo, hi) : face.Domain(dir);
        }

        /// <summary>
        /// Total length of the trim-aware iso-curve pieces of a face.
        /// </summary>
        private static double AcrossIsoLength(BrepFace face, int across, double tAlong)
        {
            var segs = FaceIso(face, across, tAlong);
            if (segs == null || segs.Length == 0) return 0;
            double len = 0;
            foreach (var s in segs)
                if (s != null && s.IsValid) len += s.GetLength();
            return len;
        }

        /// <summary>
        /// The parameter range in one direction, limited to the trims for a BrepFace.
        /// </summary>
        private static Interval AcrossParameterDomain(Surface srf, int across)
        {
            if (srf is BrepFace face)
            {
                var tr = TrimmedDomain(face, across);
                if (tr.IsValid && tr.Length > 0) return tr;
            }
            return srf.Domain(across);
        }

        /// <summary>Length of a station: its single curve, else the longest joined piece.</summary>
        private static double StationSeamLength(Curve[] segs)
        {
            if (segs == null || segs.Length == 0) return 0;
            var valid = segs.Where(c => c != null && c.IsValid).ToArray();
            if (valid.Length == 0) return 0;
            if (valid.Length == 1) return valid[0].GetLength();
            var joined = Curve.JoinCurves(valid, 0.01);
            if (joined != null && joined.Length > 0)
                return joined.Max(c => c.GetLength());
            return valid.Max(c => c.GetLength());
        }

        /// <summary>
        /// Omits every station shorter than 1/10 of the longest one.
        /// </summary>
        private static List<Curve[]> OmitShortDividingCurves(List<Curve[]> stations,
            IList<string> messages, string tag)
        {
            if (stations == null || stations.Count == 0) return stations;
            var lengths = stations.Select(s => StationSeamLength(s)).ToList();
            double longest = lengths.Count > 0 ? lengths.Max() : 0;
            if (longest <= 0) return stations;
            double floor = longest * MinDividingCurveFraction;
            var kept = new List<Curve[]>();
            int omitted = 0;
            for (int i = 0; i < stations.Count; i++)
            {
                if (lengths[i] < floor) omitted++;
                else kept.Add(stations[i]);
            }
            if (omitted > 0)
                messages.Add(string.Format(
                    "{0}: omitted {1} dividing curve(s) shorter than 1/10 of the longest stringer {2:0.#}.",
                    tag, omitted, longest));
            return kept;
        }

        /// <summary>
        /// The across iso-curve at <paramref name="alongT"/>, clipped to the trimmed
        /// parameter range of a BrepFace. Tiny or full-length ranges leave it unclipped.
        /// </summary>
        private static Curve AcrossPanelCurve(Surface srf, int across, double alongT,
            double tol, out bool clampedToTrim)
        {
            clampedToTrim = false;
            var curve = srf.IsoCurve(across, alongT);
            if (curve == null || !curve.IsValid) return curve;
            if (!(srf is BrepFace face)) return curve;
            var rng = TrimmedDomain(face, across);
            if (!rng.IsValid || rng.Length <= 0) return curve;
            var d = curve.Domain;
            double lo = Math.Max(Math.Min(rng.T0, rng.T1), d.Min);
            double hi = Math.Min(Math.Max(rng.T0, rng.T1), d.Max);
            double epsD = Math.Max(tol, 0.01);
            if (hi - lo <= epsD) return curve;            // tiny remnant: leave unclipped
            if (hi - lo >= d.Length - epsD) return curve; // trim covers the whole curve
            var clipped = curve.Trim(new Interval(lo, hi));
            if (clipped == null || !clipped.IsValid || clipped.GetLength() <= epsD)
                return curve;
            clampedToTrim = true;
            return clipped;
        }

        /// <summary>True when a side of the surface (or of a face's underlying surface) is singular.</summary>
        private static bool HasSingularSide(Surface srf)
        {
            if (srf == null) return false;
            if (SideIsSingular(srf)) return true;
            var face = srf as BrepFace;
            if (face == null) return false;
            var under = face.UnderlyingSurface();
            return under != null && !ReferenceEquals(under, srf) && SideIsSingular(under);
        }

        private static bool SideIsSingular(Surface srf)
        {
            for (int side = 0; side < 4; side++)
                if (srf.IsSingular(side)) return true;
            return false;
        }

        /// <summary>BO on a collapsed surface: seams offset from the top edge as in TE.</summary>
        private static List<Curve[]> OffsetFromTopEdge(Surface srf, Brep body, Plane pl,
            double sp, double tol, IList<string> messages, out double refLength)
        {
            var stations = EdgeOffsetStations(srf, body, pl, sp, true, tol, messages, out refLength);
            messages.Add("Bottom: collapsed keel/stem — seams offset from the top edge (TE), not UV isos.");
            return stations;
        }

        // ----- EQ: station curves equally spaced along the across direction --------

        // A surface with a singular side is reported as converging (converge = true)
        // and yields no stations; the caller decides what to do with it.
        private static List<Curve[]> EquidistantStations(Surface srf, Plane pl, double sp,
            double tol, IList<string> messages, bool bottomIso, out bool converge)
        {
            var stations = new List<Curve[]>();
            converge = false;
            if (HasSingularSide(srf))
            {
                converge = true;
                if (!bottomIso)
                {
                    RhinoApp.WriteLine(ConvergeMessage);
                    messages.Add(ConvergeMessage);
                }
                return stations;
            }
            int across = AcrossDirection(srf, pl);
            int iso = 1 - across;
            double stAlong = AlongParameterFromBow(srf, across, AcrossStationFromBow);
            bool clamped;
            var refCurve = AcrossPanelCurve(srf, across, stAlong, tol, out clamped);
            var refDesc = "60% from the stem";
            if (refCurve == null || !refCurve.IsValid)
            {
                stAlong = AcrossParameterDomain(srf, iso).Mid;
                refCurve = AcrossPanelCurve(srf, across, stAlong, tol, out clamped);
                refDesc = "mid-length (60% station missed)";
            }
            var seamDesc = clamped
                ? "trimmed face's across curve at " + refDesc
                : "whole-patch across curve at " + refDesc;
            if (refCurve == null || !refCurve.IsValid)
            {
                Warn(messages, "EQ: could not measure the across-panel curve; surface returned undivided.");
                return stations;
            }
            double acrossLen = refCurve.GetLength();
            if (acrossLen <= sp * 1e-6)
            {
                Warn(messages, "EQ: across-panel curve has no length; surface returned undivided.");
                return stations;
            }
            int n = Math.Max(1, (int)Math.Ceiling(acrossLen / sp - 1e-9));
            if (n > MaxStations)
            {
                Warn(messages, "EQ: SP too small for this surface (" + n + " panels); aborted.");
                return stations;
            }
            // Arc-length subdivision gives equal spacing along the reference curve; each
            // division point is mapped back to the surface to pick the station iso-curve.
            double[] ts = refCurve.DivideByCount(n, true);
            if (ts == null || ts.Length != n + 1)
            {
                Warn(messages, "EQ: arc-length division failed; falling back to equal parameter.");
                var acrossDom = AcrossParameterDomain(srf, across);
                for (int i = 1; i < n; i++)
                {
                    double along = acrossDom.ParameterAt(i / (double)n);
                    AddStation(stations, FaceIso(srf, iso, along));
                }
            }
            else
            {
                for (int i = 1; i < n; i++)
                {
                    var p = refCurve.PointAt(ts[i]);
                    double along;
                    if (srf.ClosestPoint(p, out double cu, out double cv))
                        along = across == 0 ? cu : cv;
                    else
                        along = ts[i];
                    AddStation(stations, FaceIso(srf, iso, along));
                }
            }
            stations = OmitShortDividingCurves(stations, messages, "EQ");
            messages.Add(string.Format(
                "EQ: across-panel length {0:0.#} / SP {1:0.#} -> {2} panels of {3:0.#} each " +
                "(equal arc length along the {4}. A strongly warped surface may still " +
                "vary slightly toward the ends).",
                acrossLen, sp, n, acrossLen / n, seamDesc));
            return stations;
        }

        /// <summary>Along parameter at <paramref name="fractionFromBow"/> of the way from the
        /// bow end toward the other end. The bow end is the one whose across iso-curve has
        /// the smaller X at its mid-point; the start end is used when either is missing.</summary>
        private static double AlongParameterFromBow(Surface srf, int across, double fractionFromBow)
        {
            int iso = 1 - across;
            var rng = AcrossParameterDomain(srf, iso);
            double t0 = rng.Min, t1 = rng.Max;
            var p0 = AcrossIsoMidpoint(srf, across, t0);
            var p1 = AcrossIsoMidpoint(srf, across, t1);
            bool t0Open = !p0.IsValid || !p1.IsValid || p0.X <= p1.X;
            double tOpen = t0Open ? t0 : t1;
            double tTight = t0Open ? t1 : t0;
            return tOpen + fractionFromBow * (tTight - tOpen);
        }

        private static Point3d AcrossIsoMidpoint(Surface srf, int across, double alongT)
        {
            var iso = srf.IsoCurve(across, alongT);
            if (iso == null || !iso.IsValid) return Point3d.Unset;
            return iso.PointAtNormalizedLength(0.5);
        }

        /// <summary>
        /// A joined trim-aware iso-curve near one end of the range, stepped inward
        /// until a curve with length is found. Returns null when none is found.
        /// </summary>
        private static Curve EdgeStation(Surface srf, int isoDir, Interval trimAcross,
            bool atStart, double tol)
        {
            foreach (double off in new[] { 0.0, 0.002, 0.005, 0.01, 0.02, 0.05, MinDividingCurveFraction })
            {
                double frac = atStart ? off : 1.0 - off;
                var segs = FaceIso(srf, isoDir, trimAcross.ParameterAt(frac));
                var c = JoinedStation(segs, tol);
                if (c != null && c.IsValid && c.GetLength() > 0) return c;
            }
            return null;
        }

        /// <summary>TE/BE: seams offset on the surface from the top or bottom edge at
        /// multiples of SP, walking toward the opposite edge. The walk stops at the far
        /// edge, when an offset leaves the body, or when it collapses to under half the
        /// previous length; if no first offset can be made, pipe intersections are used.</summary>
        private static List<Curve[]> EdgeOffsetStations(Surface srf, Brep body, Plane pl,
            double sp, bool fromTop, double tol, IList<string> messages, out double refLength)
        {
            var stations = new List<Curve[]>();
            refLength = double.NaN;
            int across = AcrossDirectionForEdgeOffset(srf, pl, tol);
            int iso = 1 - across;
            var rng = AcrossParameterDomain(srf, across);
            var ends = new[] { EdgeStation(srf, iso, rng, true, tol), EdgeStation(srf, iso, rng, false, tol) };
            if (ends[0] == null || ends[1] == null)
            {
                if (ends[0] == null) ends[0] = srf.IsoCurve(iso, rng.T0);
                if (ends[1] == null) ends[1] = srf.IsoCurve(iso, rng.T1);
            }
            if (ends[0] == null || ends[1] == null || !ends[0].IsValid || !ends[1].IsValid)
            {
                Warn(messages, "Could not extract the two edges across PL; no seams produced.");
                return stations;
            }
            bool aFirst = MidDistance(ends[0], pl) >= MidDistance(ends[1], pl);
            var baseCurve = (aFirst == fromTop) ? ends[0] : ends[1];
            var far = (aFirst == fromTop) ? ends[1] : ends[0];
            double dBase = MidDistance(baseCurve, pl);
            double dFar = MidDistance(far, pl);
            bool towardFar = dBase > dFar;
            double acrossLen = MidLengthAcrossWidth(body, pl);
            if (acrossLen <= 0)
            {
                var midIso = JoinedStation(FaceIso(srf, across, srf.Domain(iso).Mid), tol);
                acrossLen = midIso != null && midIso.IsValid ? midIso.GetLength() : Math.Abs(dBase - dFar);
            }
            if (acrossLen <= sp + Math.Max(tol, 0.01))
            {
                messages.Add(string.Format(
                    "{0}: across-width {1:0.#} is not larger than SP {2:0.#}; surface returned undivided.",
                    fromTop ? "TE" : "BE", acrossLen, sp));
                return stations;
            }
            int cap = Math.Min(MaxStations, (int)Math.Ceiling(acrossLen / sp) + 1);
            int walkSign = 0;
            double prevLen = baseCurve.GetLength();
            refLength = prevLen;
            for (int i = 1; i <= cap; i++)
            {
                Curve[] seg;
                if (walkSign == 0)
                {
                    var onPos = KeepOffsetsOnBody(TryOffset(baseCurve, srf, sp, tol, messages), body, tol);
                    var onNeg = KeepOffsetsOnBody(TryOffset(baseCurve, srf, -sp, tol, messages), body, tol);
                    double dPos = onPos != null ? Math.Abs(MidDistance(onPos[0], pl) - dFar) : double.MaxValue;
                    double dNeg = onNeg != null ? Math.Abs(MidDistance(onNeg[0], pl) - dFar) : double.MaxValue;
                    if (onPos == null && onNeg == null)
                        return PipeFallbackStations(body, baseCurve, sp, acrossLen, tol, messages);
                    // Walk toward the far edge: the side whose first offset lies closer to it.
                    walkSign = dPos <= dNeg ? 1 : -1;
                    seg = walkSign == 1 ? onPos : onNeg;
                }
                else
                {
                    seg = KeepOffsetsOnBody(
                        TryOffset(baseCurve, srf, walkSign * i * sp, tol, messages), body, tol);
                }
                if (seg == null) break;
                double dMid = MidDistance(seg[0], pl);
                bool pastFar = towardFar ? dMid <= dFar + tol : dMid >= dFar - tol;
                if (pastFar) break;
                double segLen = seg.Sum(c => c.GetLength());
                if (segLen < prevLen * FragmentLengthFraction)
                {
                    messages.Add(string.Format(
                        "{0}: offset {1} collapsed to {2:0.#} from {3:0.#}; last band is the remainder.",
                        fromTop ? "TE" : "BE", i, segLen, prevLen));
                    break;
                }
                prevLen = segLen;
                stations.Add(seg);
            }
            stations = OmitShortDividingCurves(stations, messages, fromTop ? "TE" : "BE");
            messages.Add(string.Format("{0}: {1} seam(s) offset on surface at {2:0.#} steps.",
                fromTop ? "TE" : "BE", stations.Count, sp));
            return stations;
        }

        /// <summary>The valid segments of a station joined; the longest result is returned.</summary>
        private static Curve JoinedStation(Curve[] segs, double tol)
        {
            if (segs == null || segs.Length == 0) return null;
            var valid = segs.Where(c => c != null && c.IsValid).ToArray();
            if (valid.Length == 0) return null;
            if (valid.Length == 1) return valid[0];
            double jtol = Math.Max(tol, 0.01);
            var joined = Curve.JoinCurves(valid, jtol);
            if (joined != null && joined.Length > 0)
                return joined.OrderByDescending(c => c.GetLength()).First();
            return valid.OrderByDescending(c => c.GetLength()).First();
        }

        /// <summary>Keeps only the offset curves that run on the body; null when none do.</summary>
        private static Curve[] KeepOffsetsOnBody(Curve[] off, Brep body, double tol)
        {
            if (off == null || off.Length == 0 || body == null) return null;
            double stol = Math.Max(tol, 0.01);
            var kept = new List<Curve>();
            foreach (var c in off)
                if (c != null && c.IsValid && CurveHitsBody(c, body, stol))
                    kept.Add(c);
            return kept.Count > 0 ? kept.ToArray() : null;
        }

        private static bool CurveHitsBody(Curve c, Brep body, double stol)
        {
            Curve[] overlaps;
            try
            {
                if (!Rhino.Geometry.Intersect.Intersection.CurveBrep(c, body, stol,
                        out overlaps, out _) || overlaps == null)
                    return false;
            }
            catch { return false; }
            double minLen = Math.Max(stol * 10, 1.0);
            return overlaps.Any(o => o != null && o.IsValid && o.GetLength() > minLen);
        }

        /// <summary>
        /// Offsets an edge on the surface, loosening the fitting tolerance until the
        /// result joins into a single kink-free curve; otherwise the result with the
        /// fewest pieces is returned.
        /// </summary>
        private static Curve[] TryOffset(Curve edge, Surface srf, double distance, double tol,
            IList<string> messages)
        {
            double minLen = Math.Max(tol * 10, 1.0);
            Curve[] best = null;
            int bestCount = int.MaxValue;
            bool bestKinked = true;
            foreach (double mult in OffsetToleranceMultipliers)
            {
                double otol = tol * mult;
                Curve[] kept;
                try
                {
                    var raw = edge.OffsetOnSurface(srf, distance, otol);
                    if (raw == null) continue;
                    kept = raw.Where(c => c != null && c.IsValid && c.GetLength() > minLen).ToArray();
                }
                catch { continue; }
                if (kept.Length == 0) continue;
                var joined = kept;
                if (kept.Length > 1)
                {
                    var j = Curve.JoinCurves(kept, otol);
                    if (j != null && j.Length > 0) joined = j;
                }
                bool kinked = joined.Length == 1 && HasKink(joined[0]);
                if (joined.Length == 1 && !kinked)
                {
                    if (mult > OffsetToleranceMultipliers[0])
                        messages.Add(string.Format(
                            "Offset at {0:0.#} needed a looser tolerance ({1:0.###}, {2:0.#}x) to join cleanly.",
                            distance, otol, mult));
                    return joined;
                }
                bool better = joined.Length < bestCount || (joined.Length == bestCount && bestKinked && !kinked);
                if (best == null || better)
                {
                    best = joined;
                    bestCount = joined.Length;
                    bestKinked = kinked;
                }
            }
            if (best != null && bestKinked && bestCount == 1)
                messages.Add(string.Format(
                    "Offset at {0:0.#}: joined fragments do not meet tangentially (a kink) at every tolerance tried; using it anyway as the best available seam.",
                    distance));
            return best;
        }

        private static bool HasKink(Curve c)
        {
            if (c == null || !c.IsValid) return false;
            double t;
            return c.GetNextDiscontinuity(Continuity.G1_continuous, c.Domain.Min, c.Domain.Max, out t);
        }

        /// <summary>
        /// Fallback when on-surface offsets fail: the body is intersected with pipes of
        /// growing radius around the edge (constant 3D distance instead of geodesic).
        /// </summary>
        private static List<Curve[]> PipeFallbackStations(Brep body, Curve edge, double sp,
            double travel, double tol, IList<string> messages)
        {
            var stations = new List<Curve[]>();
            double stol = Math.Max(tol, 0.01);
            var doc = RhinoDoc.ActiveDoc;
            double angleTol = doc != null ? doc.ModelAngleToleranceRadians : 0.0174533;
            double minLen = Math.Max(tol * 10, 1.0);
            int count = Math.Min(MaxStations, (int)Math.Ceiling(travel / sp) + 4);
            for (int k = 1; k <= count; k++)
            {
                Brep[] pipes;
                try
                {
                    pipes = Brep.CreatePipe(edge, k * sp, false, PipeCapMode.None, true, stol, angleTol);
                }
                catch { break; }
                if (pipes == null || pipes.Length == 0) break;
                var sections = new List<Curve>();
                foreach (var pipe in pipes)
                {
                    if (pipe == null || !pipe.IsValid) continue;
                    if (Rhino.Geometry.Intersect.Intersection.BrepBrep(body, pipe, stol,
                            out Curve[] cross, out _) && cross != null)
                        sections.AddRange(cross.Where(c => c != null && c.IsValid && c.GetLength() > minLen));
                }
                if (sections.Count == 0) break;
                stations.Add(sections.ToArray());
            }
            messages.Add(string.Format(
                "OffsetOnSurface failed; used pipe intersection instead ({0} seam(s), constant 3D distance rather than geodesic).",
                stations.Count));
            return stations;
        }

        /// <summary>PT mode: for each multiple of <paramref name="sp"/> from
        /// <paramref name="pl"/> inside the surface's span, intersect the body with a
        /// copy of PL translated along its normal. Contours at the span ends are skipped.</summary>
        private static List<Curve[]> PlaneStations(Brep body, Plane pl, double sp,
            double dMin, double dMax, double tol, IList<string> messages)
        {
            var stations = new List<Curve[]>();
            double geoTol = Math.Max(tol, 0.01);
            double minLen = Math.Max(tol * 10, 1.0);
            int kLo = (int)Math.Ceiling(dMin / sp - 1e-9);
            int kHi = (int)Math.Floor(dMax / sp + 1e-9);
            if (kHi - kLo + 1 > MaxStations)
            {
                Warn(messages, "PT: SP too small for this surface (" + (kHi - kLo + 1) + " contours); aborted.");
                return stations;
            }
            for (int k = kLo; k <= kHi; k++)
            {
                double d = k * sp;
                if (Math.Abs(d - dMin) < geoTol || Math.Abs(d - dMax) < geoTol) continue;
                var pk = pl;
                pk.Translate(pl.Normal * d);
                if (!Rhino.Geometry.Intersect.Intersection.BrepPlane(body, pk, geoTol,
                        out Curve[] seg, out _) || seg == null)
                    continue;
                var real = seg.Where(c => c != null && c.IsValid && c.GetLength() > minLen).ToArray();
                if (real.Length > 0) stations.Add(real);
            }
            if (LargestFace(body) != null)
                stations = OmitShortDividingCurves(stations, messages, "PT");

            messages.Add(string.Format(
                "PT: {0} contour(s) at {1:0.#} from PL (PL itself included when it cuts SF).",
                stations.Count, sp));
            return stations;
        }

        /// <summary>
        /// Joins each station's segments into seams, drops empty and too-short pieces,
        /// discards stray fragments shorter than half of <paramref name="refLength"/>
        /// (TE/BE only; NaN disables the filter) and orders the seams by distance from PL.
        /// </summary>
        private static List<List<Curve>> CleanStations(List<Curve[]> stations, Plane pl,
            double tol, double refLength, IList<string> messages)
        {
            var seams = new List<List<Curve>>();
            double stol = Math.Max(tol, 0.01);
            double minLen = Math.Max(tol * 10, 1.0);
            double lengthFloor = !double.IsNaN(refLength) ? refLength * FragmentLengthFraction : 0.0;
            int idx = 0, strays = 0;
            foreach (var station in stations)
            {
                if (station == null) { idx++; continue; }
                var raw = station.Where(c => c != null && c.IsValid).ToArray();
                if (raw.Length == 0) { idx++; continue; }
                var segs = raw;
                if (raw.Length > 1)
                {
                    var joined = Curve.JoinCurves(raw, stol);
                    if (joined != null && joined.Length > 0) segs = joined;
                }
                var real = segs.Where(c => c != null && c.IsValid && c.GetLength() > minLen).ToArray();
                if (real.Length == 0) { idx++; continue; }

                // Only when the longest branch reaches the floor are the shorter branches
                // treated as strays.
                if (real.Length > 1 && lengthFloor > 0)
                {
                    double longest = real.Max(c => c.GetLength());
                    if (longest >= lengthFloor)
                    {
                        var kept = real.Where(c => c.GetLength() >= lengthFloor).ToArray();
                        if (kept.Length != real.Length)
                        {
                            strays += real.Length - kept.Length;
                            messages.Add(string.Format(
                                "Offset step {0}: {1} disconnected fragment(s) ({2}) discarded as stray " +
                                "(shorter than {3:0.#} of the {4:0.#} panel length); kept {5}.",
                                idx, real.Length - kept.Length,
                                string.Join(", ", real.Except(kept).Select(c => c.GetLength().ToString("0.#"))),
                                lengthFloor, refLength, kept.Length));
                        }
                        real = kept;
                    }
                }
                seams.Add(new List<Curve>(real));
                idx++;
            }
            if (strays > 0)
                messages.Add(string.Format("{0} stray offset fragment(s) discarded in total (see per-step notes above).", strays));

            seams.Sort((a, b) => SeamMidDistance(a, pl).CompareTo(SeamMidDistance(b, pl)));
            return seams;
        }

        /// <summary>Distance from PL to the mid-point of the longest section of a seam.</summary>
        private static double SeamMidDistance(IList<Curve> sections, Plane pl)
        {
            if (sections == null || sections.Count == 0) return double.MaxValue;
            Curve longest = null;
            double bestLen = -1.0;
            for (int i = 0; i < sections.Count; i++)
            {
                var c = sections[i];
                if (c == null || !c.IsValid) continue;
                double len = c.GetLength();
                if (len > bestLen)
                {
                    bestLen = len;
                    longest = c;
                }
            }
            if (longest == null) return double.MaxValue;
            return MidDistance(longest, pl);
        }

        // ----- Split: ordered pieces, walking from PL toward the far boundary -------

        private static List<Brep> SplitPanels(Brep body, List<List<Curve>> seams,
            Surface srf, Plane pl, double sp, double tol, IList<string> messages)
        {
            double stol = Math.Max(tol, 0.01);
            var cutterSeeds = new List<Curve>();
            for (int i = 0; i < seams.Count; i++)
            {
                var seed = CuttingSeed(seams[i], srf, pl);
                if (seed != null) cutterSeeds.Add(seed);
            }

            Brep[] pieces;
            try
            { pieces = cutterSeeds.Count > 0 ? body.Split(cutterSeeds, stol) : null; }
            catch { pieces = null; }
            pieces = DropCrumbs(pieces, body);

            if (pieces != null && pieces.Length == seams.Count + 1)
            {
                var list = pieces.Where(b => b != null && b.IsValid).ToList();
                if (list.Count == pieces.Length)
                {
                    list.Sort((a, b) => CentroidDistance(a, pl).CompareTo(CentroidDistance(b, pl)));
                    return list;
                }
            }

            Warn(messages, string.Format(
                "Split by curves gave {0} piece(s) for {1} seam(s); recutting with extended cutters.",
                pieces == null ? 0 : pieces.Length, seams.Count));
            return CutterSplit(body, seams, srf, pl, sp, tol, messages);
        }

        /// <summary>
        /// Drops pieces whose area is under the crumb fraction of the SF body area.
        /// Pieces whose area cannot be measured are kept.
        /// </summary>
        private static Brep[] DropCrumbs(Brep[] pieces, Brep body)
        {
            if (pieces == null || pieces.Length <= 1) return pieces;
            var bodyAmp = Rhino.Geometry.AreaMassProperties.Compute(body);
            double bodyArea = bodyAmp?.Area ?? 0;
            if (bodyArea <= 0) return pieces;
            double minArea = bodyArea * CrumbAreaFraction;
            var keep = pieces.Where(p =>
            {
                if (p == null) return false;
                var amp = Rhino.Geometry.AreaMassProperties.Compute(p);
                return amp == null || amp.Area >= minArea;
            }).ToArray();
            return keep.Length == 0 ? pieces : keep;
        }

        private static Curve LongestSection(IList<Curve> sections)
        {
            if (sections == null || sections.Count == 0) return null;
            Curve longest = null;
            double bestLen = -1.0;
            for (int i = 0; i < sections.Count; i++)
            {
                var c = sections[i];
                if (c == null || !c.IsValid) continue;
                double len = c.GetLength();
                if (len > bestLen)
                {
                    bestLen = len;
                    longest = c;
                }
            }
            return longest;
        }

        // A seam's cutting seed: its longest section, or for a multi-section seam the
        // surface iso-curve through that section's mid-point when it is at least as long.
        private static Curve CuttingSeed(IList<Curve> sections, Surface srf, Plane pl)
        {
            var longest = LongestSection(sections);
            if (longest == null) return null;
            if (sections.Count <= 1 || srf == null) return longest;
            var p = longest.PointAtNormalizedLength(0.5);
            if (!srf.ClosestPoint(p, out var uc, out var vc)) return longest;
            int priDir = AcrossDirection(srf, pl);
            var iso = srf.IsoCurve(1 - priDir, priDir == 0 ? uc : vc);
            if (iso != null && iso.IsValid && iso.GetLength() >= longest.GetLength() - 1.0)
                return iso;
            return longest;
        }

        // ----- Cutter-surface split: the fallback when direct Split fails ----------

        /// <summary>
        /// Splits the body seam by seam with an extruded cutter through each seed; the
        /// seams list is replaced by the sections of the seams that actually cut.
        /// </summary>
        private static List<Brep> CutterSplit(Brep body, List<List<Curve>> seams,
            Surface srf, Plane pl, double sp, double tol, IList<string> messages)
        {
            double stol = Math.Max(tol, 0.01);
            var bbox = body.GetBoundingBox(true);
            double reach = Math.Max(bbox.IsValid ? bbox.Diagonal.Length : 1000.0, 1000.0);
            double margin = Math.Max(sp * 3.0, reach * 0.05);
            var pieces = new List<Brep> { body };
            var cutSeams = new List<List<Curve>>();
            foreach (var seam in seams)
            {
                var seed = CuttingSeed(seam, srf, pl);
                if (seed == null) continue;
                var cutter = BuildCutter(seed, srf, reach, margin);
                if (cutter == null) continue;
                var refined = RefineSeam(body, cutter, stol) ?? seed;
                var next = new List<Brep>();
                bool cut = false;
                foreach (var piece in pieces)
                {
                    var parts = TrySplitPiece(piece, seed, refined, srf, cutter, stol);
                    if (parts != null && parts.Length > 1)
                    {
                        next.AddRange(parts.Where(b => b != null && b.IsValid));
                        cut = true;
                    }
                    else
                    {
                        next.Add(piece);
                    }
                }
                pieces = next;
                if (cut)
                {
                    var sections = ClipCurveSectionsToBody(refined, body, stol);
                    if (sections.Count <= 1)
                    {
                        var onBody = SectionsOnBody(seam, body, stol);
                        if (onBody.Count > sections.Count) sections = onBody;
                    }
                    if (sections.Count == 0) sections = new List<Curve> { refined };
                    cutSeams.Add(sections);
                }
            }
            messages.Add(string.Format("Extended-cutter split: {0} of {1} seam(s) cut cleanly.",
                cutSeams.Count, seams.Count));
            if (pieces.Count == 0)
            {
                Warn(messages, "Split produced nothing usable; surface returned undivided.");
                seams.Clear();
                return new List<Brep> { body };
            }
            seams.Clear();
            seams.AddRange(cutSeams);
            pieces = DropCrumbs(pieces.ToArray(), body).ToList();
            pieces.Sort((a, b) => CentroidDistance(a, pl).CompareTo(CentroidDistance(b, pl)));
            return pieces;
        }

        private static List<Curve> SectionsOnBody(IList<Curve> sections, Brep body, double stol)
        {
            var result = new List<Curve>();
            if (sections == null) return result;
            for (int i = 0; i < sections.Count; i++)
                result.AddRange(ClipCurveSectionsToBody(sections[i], body, stol));
            return result;
        }

        private static Brep[] TrySplitPiece(Brep piece, Curve seam, Curve refined,
            Surface srf, Brep cutter, double stol)
        {
            if (piece == null || !piece.IsValid) return null;
            var pieceFace = piece.Faces.Count > 0 ? piece.Faces[0] : srf as BrepFace;
            Curve[] throughs = PullToFace(refined ?? seam, pieceFace, stol);
            if (throughs != null && throughs.Length > 0)
            {
                Brep[] tres;
                try { tres = piece.Split(throughs, stol); } catch { tres = null; }
                if (tres != null && tres.Length > 1) return tres;
            }
            if (cutter != null)
            {
                Brep[] pcs;
                try { pcs = piece.Split(cutter, stol); } catch { pcs = null; }
                if (pcs != null && pcs.Length > 1) return pcs;
            }
            return null;
        }

        private static Curve[] PullToFace(Curve seam, BrepFace face, double stol)
        {
            if (seam == null || !seam.IsValid || face == null) return null;
            try
            {
                Curve[] through = seam.PullToBrepFace(face, stol);
                if (through == null) return null;
                double minLen = Math.Max(stol * 10, 1.0);
                var kept = through.Where(c => c != null && c.IsValid && c.GetLength() > minLen).ToArray();
                return kept.Length > 0 ? kept : null;
            }
            catch { return null; }
        }

        private static Curve RefineSeam(Brep body, Brep cutter, double stol)
        {
            Curve[] cross;
            Point3d[] ppts;
            try
            {
                if (!Rhino.Geometry.Intersect.Intersection.BrepBrep(body, cutter, stol,
                        out cross, out ppts) || cross == null)
                    return null;
            }
            catch { return null; }
            var refined = cross.Where(c => c != null && c.IsValid && c.GetLength() > stol * 10).ToArray();
            if (refined.Length == 0) return null;
            Curve[] joined = refined;
            if (refined.Length > 1)
            {
                var j = Curve.JoinCurves(refined, stol);
                if (j != null && j.Length > 0) joined = j;
            }
            return joined.OrderByDescending(c => c.GetLength()).First();
        }

        private static Brep BuildCutter(Curve seam, Surface srf, double reach, double margin)
        {
            var axis = new Vector3d(0, 0, 0);
            for (int i = 0; i <= 8; i++)
            {
                var p = seam.PointAtNormalizedLength(i / 8.0);
                if (srf.ClosestPoint(p, out var su, out var sv))
                    axis += srf.NormalAt(su, sv);
            }
            if (!axis.Unitize()) return null;

            var probe = seam.DuplicateCurve();
            if (probe == null) return null;
            if (!probe.IsClosed)
            {
                var ext = probe.Extend(CurveEnd.Both, margin, CurveExtensionStyle.Line);
                if (ext != null && ext.IsValid) probe = ext;
            }
            probe.Translate(axis * -reach);
            var sheet = Surface.CreateExtrusion(probe, axis * (2.0 * reach));
            if (sheet == null) return null;
            var cutter = sheet.ToBrep();
            if (cutter == null || !cutter.IsValid) return null;
            return cutter;
        }

        /// <summary>Trim-aware iso-curve pieces of a BrepFace; a plain iso-curve for any
        /// other surface or when the face gives none.</summary>
        private static Curve[] FaceIso(Surface srf, int isoDir, double t)
        {
            if (srf is BrepFace face)
            {
                var segs = face.TrimAwareIsoCurve(isoDir, t);
                if (segs != null)
                    return segs.Where(c => c != null && c.IsValid).ToArray();
            }
            var iso = srf.IsoCurve(isoDir, t);
            if (iso == null || !iso.IsValid) return Array.Empty<Curve>();
            return new[] { iso };
        }

        private static void ClipSeamsToBody(List<List<Curve>> seams, Brep body, double stol)
        {
            if (seams == null || body == null) return;
            for (int i = 0; i < seams.Count; i++)
            {
                var raw = seams[i];
                if (raw == null || raw.Count == 0) continue;
                var clipped = new List<Curve>();
                for (int s = 0; s < raw.Count; s++)
                    clipped.AddRange(ClipCurveSectionsToBody(raw[s], body, stol));
                if (clipped.Count > 0) seams[i] = clipped;
            }
        }

        /// <summary>
        /// Clips a seam to the body: pulled onto each face, else intersected with the
        /// body; the pieces are joined and ordered along the seam. A seam that neither
        /// pulls nor intersects is returned whole; an invalid seam gives no pieces.
        /// </summary>
        private static List<Curve> ClipCurveSectionsToBody(Curve seam, Brep body, double stol)
        {
            var result = new List<Curve>();
            if (seam == null || !seam.IsValid || body == null)
                return result;
            double minLen = Math.Max(stol * 10, 1.0);
            var candidates = new List<Curve>();
            for (int f = 0; f < body.Faces.Count; f++)
            {
                var face = body.Faces[f];
                if (face == null) continue;
                Curve[] through;
                try { through = seam.PullToBrepFace(face, stol); }
                catch { through = null; }
                if (through == null) continue;
                for (int i = 0; i < through.Length; i++)
                    if (through[i] != null && through[i].IsValid && through[i].GetLength() > minLen)
                        candidates.Add(through[i]);
            }
            Curve[] surviving;
            if (candidates.Count > 0)
                surviving = candidates.ToArray();
            else
            {
                Curve[] cross;
                try
                {
                    if (!Rhino.Geometry.Intersect.Intersection.CurveBrep(seam, body, stol,
                            out cross, out _) || cross == null)
                    {
                        result.Add(seam);
                        return result;
                    }
                }
                catch { result.Add(seam); return result; }
                surviving = cross.Where(c => c != null && c.IsValid && c.GetLength() > minLen).ToArray();
                if (surviving.Length == 0)
                {
                    result.Add(seam);
                    return result;
                }
            }
            Curve[] clipped = surviving;
            if (surviving.Length > 1)
            {
                var joined = Curve.JoinCurves(surviving, stol);
                if (joined != null && joined.Length > 0) clipped = joined;
            }
            Array.Sort(clipped, (a, b) =>
            {
                seam.ClosestPoint(a.PointAtNormalizedLength(0.5), out double ta);
                seam.ClosestPoint(b.PointAtNormalizedLength(0.5), out double tb);
                return ta.CompareTo(tb);
            });
            result.AddRange(clipped);
            return result;
        }

        /// <summary>Distance from PL to a piece's area centroid (bounding-box centre
        /// when the area cannot be computed).</summary>
        private static double CentroidDistance(Brep b, Plane pl)
        {
            var amp = Rhino.Geometry.AreaMassProperties.Compute(b);
            var c = amp?.Centroid ?? b.GetBoundingBox(true).Center;
            return pl.DistanceTo(c);
        }

        private static void AddStation(List<Curve[]> stations, Curve[] segs)
        {
            if (segs != null && segs.Length > 0) stations.Add(segs);
        }

        private static void Warn(IList<string> messages, string text)
        {
            if (messages != null) messages.Add(text);
        }

    }
}
