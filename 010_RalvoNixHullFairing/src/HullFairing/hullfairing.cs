/*
 * Keeps hull panels, curves and points paired with names in parallel lists, and derives length
 * thresholds from the size of a hull's bounding box. HullStemIsoBuilder builds a stem surface
 * between a starboard and a port panel. FrameFor first works out, for each panel, which face side
 * holds the stem edge. BuildStem then lines up the two frames along the stem and samples iso
 * curves across each panel at matching stations. It joins each pair with a blend that crosses the
 * Y = 0 plane and lofts the blends, plus optional caps, into one surface. The midpoints of the
 * blends are also interpolated into a centre control curve, and BuildChineBow lofts two given
 * extension curves with a straight loft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

using Grasshopper.Kernel;
using Rhino.DocObjects;
using Newtonsoft.Json;


namespace RalvoNix.HullFairing
{
    /// <summary>
    /// A small container type for tracking a panel 
    /// </summary>
    public sealed class NamedPanelList
    {
        /// <summary>
        /// Panels and Names are parallel, so index i of one belongs to index i of the other; every
        /// method here changes both at the same index, while callers editing these public lists
        /// directly can break that pairing.
        /// </summary>
        public readonly List<Brep> Panels = new List<Brep>();
        public readonly List<string> Names = new List<string>();

        public void Add(string name, Brep brep)
        {
            // A null brep is dropped silently and gets no name.
            if (brep == null) return;
            Panels.Add(brep);
            // The default name uses the count after adding, so the first unnamed panel is
            // "Panel_1"; after a Remove, a later default can repeat a name already in the list.
            Names.Add(string.IsNullOrEmpty(name) ? "Panel_" + Panels.Count : name);
        }

        public void AddRange(IEnumerable<KeyValuePair<string, Brep>> items)
        {
            // Each pair goes through Add, so null breps inside the sequence are skipped as well.
            if (items == null) return;
            foreach (var kv in items) Add(kv.Key, kv.Value);
        }

        public void Replace(Brep old, Brep neu, string newName = null)
        {
            if (neu == null) return;
            // When old is not found, the new brep is appended under newName or "Panel" rather than
            // being dropped; when it is found, the old name stays unless newName is non-empty.
            int i = Panels.IndexOf(old);
            if (i < 0) { Add(newName ?? "Panel", neu); return; }
            Panels[i] = neu;
            if (!string.IsNullOrEmpty(newName)) Names[i] = newName;
        }

        public void Remove(Brep brep)
        {
            // Only the first match is removed, and both lists lose the same index.
            int i = Panels.IndexOf(brep);
            if (i < 0) return;
            Panels.RemoveAt(i);
            Names.RemoveAt(i);
        }
    }

    /// <summary>
    /// A named curve container.
    /// </summary>
    public sealed class NamedCurveList
    {
        public readonly List<Curve> Curves = new List<Curve>();
        public readonly List<string> Names = new List<string>();

        public void Add(string name, Curve curve)
        {
            if (curve == null) return;
            Curves.Add(curve);
            // Unnamed curves get "Curve_" plus the count after adding, for example "Curve_2" for
            // the second curve.
            Names.Add(string.IsNullOrEmpty(name) ? "Curve_" + Curves.Count : name);
        }

        public void Clear()
        {
            Curves.Clear();
            Names.Clear();
        }

        public bool Contains(Curve curve)
        {
            return Curves.Contains(curve);
        }
    }

    /// <summary>
    /// A named point container.
    /// </summary>
    public sealed class NamedPointList
    {
        public readonly List<Point3d> Points = new List<Point3d>();
        public readonly List<string> Names = new List<string>();

        public int Count => Points.Count;

        public void Clear()
        {
            Points.Clear();
            Names.Clear();
        }

        public void Set(string name, Point3d point)
        {
            // Works as an insert-or-update keyed by name with a case-sensitive ordinal match;
            // calling Set("Bow", p) and then Set("Bow", q) leaves a single "Bow" entry holding q.
            if (string.IsNullOrEmpty(name) || !point.IsValid) return;
            for (int i = 0; i < Names.Count; i++)
            {
                if (string.Equals(Names[i], name, StringComparison.Ordinal))
                {
                    Points[i] = point;
                    return;
                }
            }
            Names.Add(name);
            Points.Add(point);
        }
    }

    /// <summary>
    /// The hull-relative reference scale used to size the local bands
    /// the feature detectors work in.
    /// </summary>
    internal static class HullScale
    {
        /// <summary>
        /// Gives the diagonal of the tight bounding box, never less than 100, and 1000 when the
        /// brep or its box is invalid; a 12000 × 4000 × 3000 box gives sqrt(169e6) = 13000.
        /// </summary>
        public static double CharacteristicLength(Brep brep)
        {
            if (brep == null || !brep.IsValid) return 1000.0;
            BoundingBox box = brep.GetBoundingBox(true);
            if (!box.IsValid) return 1000.0;
            return Math.Max(box.Diagonal.Length, 100.0);
        }

        /// <summary>
        /// Takes the largest diagonal over the valid breps, starting from 100; an empty sequence
        /// gives 100, while a null sequence gives 1000.
        /// </summary>
        public static double CharacteristicLength(IEnumerable<Brep> breps)
        {
            if (breps == null) return 1000.0;
            double length = 100.0;
            foreach (var brep in breps)
            {
                if (brep != null && brep.IsValid)
                    length = Math.Max(length, CharacteristicLength(brep));
            }
            return length;
        }

        public static double Band(double characteristic, double fraction, double floorMm)
        {
            // A fraction of the characteristic length with a floor: 13000 × 0.02 = 260, which is
            // above a 150 floor, so the result is 260.
            return Math.Max(characteristic * fraction, floorMm);
        }

        public static double PlaneMargin(double characteristic, double tolerance)
        {
            // With tolerance 0.01 the first term is 1, so for a 13000 hull the band term of 260
            // decides the result.
            return Math.Max(tolerance * 100.0, Band(characteristic, 0.02, 150.0));
        }

        public static double BowDeckZBand(double maxZ, double minZ)
        {
            // 35% of the vertical span, at least 150: a Z range of 0–3000 gives 1050.
            return Math.Max(150.0, (maxZ - minZ) * 0.35);
        }

        public static double SmallCapEdgeMax(double characteristic)
        {
            // 4% of the characteristic length, at least 400: 13000 gives 520.
            return Math.Max(400.0, Band(characteristic, 0.04, 400.0));
        }

        public static double SeamAbsYMax(double characteristic)
        {
            // 0.1% of the characteristic length, at least 10: 13000 gives 13.
            return Math.Max(10.0, Band(characteristic, 0.001, 10.0));
        }

        public static double SeamMinLength(double characteristic)
        {
            // 8% of the characteristic length, at least 400: 13000 gives 1040.
            return Math.Max(400.0, Band(characteristic, 0.08, 400.0));
        }
    }

    /// <summary>
    /// Perpendicular-isocurve stem construction: for each starboard / port
    /// panel pair, iso-curves running across the stem edge are joined by
    /// straddling blends, and the blends are lofted into the stem.
    /// </summary>
    internal static class HullStemIsoBuilder
    {
        /// <summary>
        /// The normalised part of each panel's along domain that gets sampled; it leaves out 2% at
        /// the start and 1% at the end.
        /// </summary>
        public const double DomainStart = 0.02;
        public const double DomainEnd = 0.99;
        /// <summary>Target spacing between stem blend stations.</summary>
        public const double TargetStationSpacingMm = 200.0;
        public const int MinDivisions = 16;
        public const int MaxDivisions = 80;

        public static int DivisionsFor(double edgeLengthMm)
        {
            // Sets the number of intervals, not stations; stations are divisions + 1. A 5000 mm
            // edge gives 25, 2000 mm gives 10, which is raised to 16, and 20000 mm gives 100,
            // which is capped at 80.
            if (edgeLengthMm <= 0.0) return MinDivisions;
            int divisions = (int)Math.Round(edgeLengthMm / TargetStationSpacingMm);
            if (divisions < MinDivisions) divisions = MinDivisions;
            if (divisions > MaxDivisions) divisions = MaxDivisions;
            return divisions;
        }

        /// <summary>
        /// Blends two curves at the given parameters, preferring a curvature
        /// blend over a tangency blend, and the shortest candidate that
        /// straddles the centre plane and leaves both curves outward.
        /// </summary>
        public static Curve StraddlingBlend(Curve c0, double t0, Curve c1, double t1, double tolerance, double bulge = double.NaN)
        {
            if (c0 == null || c1 == null || !c0.IsValid || !c1.IsValid) return null;
            // A given bulge skips the candidate search and the straddle and outward checks
            // entirely.
            if (!double.IsNaN(bulge)) return BulgedBlend(c0, t0, c1, t1, bulge);

            Point3d p0 = c0.PointAt(t0);
            Point3d p1 = c1.PointAt(t1);
            Vector3d out0 = OutwardTangent(c0, t0);
            Vector3d out1 = OutwardTangent(c1, t1);

            Curve fallback = null;
            double fallbackLength = double.MaxValue;
            // Curvature blends are tried first, and for each continuity all four combinations of
            // reversing the two curves are tried.
            foreach (var continuity in new[] { BlendContinuity.Curvature, BlendContinuity.Tangency })
            {
                Curve best = null;
                double bestLength = double.MaxValue;
                foreach (bool reverse0 in new[] { false, true })
                {
                    foreach (bool reverse1 in new[] { false, true })
                    {
                        Curve blend;
                        try
                        {
                            blend = Curve.CreateBlendCurve(c0, t0, reverse0, continuity, c1, t1, reverse1, continuity);
                        }
                        catch (Exception)
                        {
                            // A blend call that throws counts as a failed candidate, so the search
                            // carries on.
                            continue;
                        }
                        if (blend == null || !blend.IsValid) continue;

                        BoundingBox box = blend.GetBoundingBox(true);
                        // Keeps only blends whose bounding box reaches both sides of the Y = 0
                        // plane within tolerance; a box with Y from 0.5 to 300 is rejected at
                        // tolerance 0.01.
                        if (box.Min.Y > tolerance || box.Max.Y < -tolerance) continue;

                        double length = blend.GetLength();
                        // The fallback becomes the first straddling blend, and later only a
                        // shorter curvature blend replaces it. If any curvature blend straddles,
                        // it is therefore the shortest of those; otherwise it is the first
                        // straddling tangency blend.
                        if (fallback == null || (continuity == BlendContinuity.Curvature && length < fallbackLength))
                        {
                            fallbackLength = length;
                            fallback = blend;
                        }
                        if (LeavesOutward(blend, p0, out0, p1, out1) && length < bestLength)
                        {
                            bestLength = length;
                            best = blend;
                        }
                    }
                }
                // An outward curvature blend is returned before any tangency blend is looked at.
                if (best != null) return best;
            }
            return fallback;
        }

        private static Curve BulgedBlend(Curve c0, double t0, Curve c1, double t1, double bulge)
        {
            // The copies are turned so c0's blend point lies at its end and c1's at its start, as
            // the end-to-start blend call below expects.
            Curve a = EndAt(c0, t0, true);
            Curve b = EndAt(c1, t1, false);
            if (a == null || b == null) return null;
            // A negative bulge is clamped to zero, and the same bulge is used on both sides.
            if (bulge < 0.0) bulge = 0.0;
            foreach (var continuity in new[] { BlendContinuity.Curvature, BlendContinuity.Tangency })
            {
                Curve blend;
                try
                {
                    blend = Curve.CreateBlendCurve(a, b, continuity, bulge, bulge);
                }
                catch (Exception)
                {
                    continue;
                }
                if (blend != null && blend.IsValid) return blend;
            }
            return null;
        }

        private static Curve EndAt(Curve c, double t, bool atEnd)
        {
            Curve copy = c.DuplicateCurve();
            // Decides which domain end t is closer to; a t exactly midway counts as near the
            // start.
            bool nearEnd = Math.Abs(t - c.Domain.T1) < Math.Abs(t - c.Domain.T0);
            if (nearEnd != atEnd) copy.Reverse();
            return copy;
        }

        private static Vector3d OutwardTangent(Curve c, double t)
        {
            Vector3d tangent = c.TangentAt(t);
            // Near the start the curve tangent points into the curve, so it is negated to point
            // outward.
            if (Math.Abs(t - c.Domain.T0) < Math.Abs(t - c.Domain.T1)) return -tangent;
            return tangent;
        }

        private static bool LeavesOutward(Curve bl, Point3d p0, Vector3d out0, Point3d p1, Vector3d out1)
        {
            // If either outward direction is invalid, the test accepts the blend.
            if (!out0.IsValid || !out1.IsValid) return true;
            // The blend's direction is not known, so the end nearer p0 decides which tangent
            // belongs to which curve.
            bool startAtP0 = bl.PointAtStart.DistanceTo(p0) <= bl.PointAtEnd.DistanceTo(p0);
            Vector3d startTangent = bl.TangentAtStart;
            Vector3d endTangent = bl.TangentAtEnd;
            Vector3d leave0 = startAtP0 ? startTangent : -endTangent;
            Vector3d leave1 = startAtP0 ? -endTangent : startTangent;
            // A positive dot product means the blend leaves each curve along that curve's outward
            // direction.
            return leave0 * out0 > 0.0 && leave1 * out1 > 0.0;
        }

        /// <summary>Blends the forward (low-X) ends of the two rails.</summary>
        public static Curve BowExtension(Curve railS, Curve railP, double tolerance, double bulge = double.NaN)
        {
            if (railS == null || railP == null || !railS.IsValid || !railP.IsValid) return null;
            // Chooses the rail end with the smaller X; when both ends have equal X, the start is
            // chosen.
            double tS = railS.PointAtStart.X <= railS.PointAtEnd.X ? railS.Domain.T0 : railS.Domain.T1;
            double tP = railP.PointAtStart.X <= railP.PointAtEnd.X ? railP.Domain.T0 : railP.Domain.T1;
            return StraddlingBlend(railS, tS, railP, tP, tolerance, bulge);
        }

        /// <summary>
        /// Looks only at the panel's first face. It finds the trim that uses the stem edge and
        /// reads its iso status, then maps East, West, North and South to the parameter held
        /// constant at the stem. It returns null when the edge is not an iso trim of that face.
        /// </summary>
        public static Frame FrameFor(Brep panel, BrepEdge stemEdge)
        {
            if (panel == null || !panel.IsValid || stemEdge == null) return null;
            if (panel.Faces.Count < 1) return null;

            BrepFace face = panel.Faces[0];
            IsoStatus iso = IsoStatus.None;
            foreach (BrepLoop loop in face.Loops)
            {
                foreach (BrepTrim trim in loop.Trims)
                {
                    if (trim.Edge != null && trim.Edge.EdgeIndex == stemEdge.EdgeIndex)
                    {
                        iso = trim.IsoStatus;
                        break;
                    }
                }
                if (iso != IsoStatus.None) break;
            }

            Interval u = face.Domain(0);
            Interval v = face.Domain(1);
            var frame = new Frame { Face = face };
            switch (iso)
            {
                // An East edge sits at u = T1, so cross curves run in u at a fixed v (direction
                // 0), stations run along v, and each cross curve ends at the stem.
                case IsoStatus.East:
                    frame.CrossDir = 0;
                    frame.AlongDomain = v;
                    frame.StemConst = u.T1;
                    frame.OppositeConst = u.T0;
                    frame.StemAtCurveEnd = true;
                    break;
                case IsoStatus.West:
                    frame.CrossDir = 0;
                    frame.AlongDomain = v;
                    frame.StemConst = u.T0;
                    frame.OppositeConst = u.T1;
                    frame.StemAtCurveEnd = false;
                    break;
                case IsoStatus.North:
                    frame.CrossDir = 1;
                    frame.AlongDomain = u;
                    frame.StemConst = v.T1;
                    frame.OppositeConst = v.T0;
                    frame.StemAtCurveEnd = true;
                    break;
                case IsoStatus.South:
                    frame.CrossDir = 1;
                    frame.AlongDomain = u;
                    frame.StemConst = v.T0;
                    frame.OppositeConst = v.T1;
                    frame.StemAtCurveEnd = false;
                    break;
                default:
                    return null;
            }
            return frame;
        }

        private static bool AlongDomainsAgree(Frame fs, Frame fp)
        {
            // Mirrors the starboard stem start across Y = 0 and checks that it lies nearer the
            // port start than the port end; invalid points are taken to agree.
            Point3d s0 = fs.StemPointAt(0.0);
            Point3d p0 = fp.StemPointAt(0.0);
            Point3d p1 = fp.StemPointAt(1.0);
            if (!s0.IsValid || !p0.IsValid || !p1.IsValid) return true;
            var mirrored = new Point3d(s0.X, -s0.Y, s0.Z);
            return mirrored.DistanceTo(p0) <= mirrored.DistanceTo(p1);
        }

        public static Brep BuildStem(Frame fs, Frame fp, Curve capStart, Curve capEnd, double tolerance, string label, ICollection<string> messages, out Curve centreControl, double bulge = double.NaN)
        {
            centreControl = null;
            if (fs == null || fp == null)
            {
                messages?.Add(label + ": panel edge is not an iso edge — perpendicular-isocurve stem unavailable.");
                return null;
            }
            if (!AlongDomainsAgree(fs, fp))
            {
                // Reversing makes station i on both sides sit at the same place along the stem, so
                // each blend joins matching points.
                fp = fp.Reversed();
                messages?.Add(label + ": port panel runs the other way — along-domain reversed to match starboard.");
            }

            var sections = new List<Curve>();
            var midPoints = new List<Point3d>();
            int built = 0;
            int dropped = 0;

            // The forward cap goes first and the aft cap last, so the loft runs cap, stations,
            // cap.
            if (capStart != null && capStart.IsValid) sections.Add(capStart);

            Curve stemEdge = fs.StemEdgeCurve();
            double edgeLength = stemEdge != null && stemEdge.IsValid ? stemEdge.GetLength() : 0.0;
            // The 0.97 factor matches the sampled span of 0.02–0.99; a 6000 mm edge gives 5820 /
            // 200 = 29.1, which becomes 29 divisions and 30 stations.
            int divisions = DivisionsFor(edgeLength * 0.97);
            // The stations are spaced evenly in parameter over the along domain.
            List<double> alongS = fs.AlongByArcLength(DomainStart, DomainEnd, divisions);
            List<double> alongP = fp.AlongByArcLength(DomainStart, DomainEnd, divisions);

            for (int i = 0; i < alongS.Count && i < alongP.Count; i++)
            {
                Curve crossS = fs.Face.IsoCurve(fs.CrossDir, alongS[i]);
                Curve crossP = fp.Face.IsoCurve(fp.CrossDir, alongP[i]);
                if (crossS == null || crossP == null)
                {
                    dropped++;
                    continue;
                }
                // StemParam picks the end of each cross curve that lies on the stem edge, so the
                // blend joins the two panels at their stem edges.
                Curve blend = StraddlingBlend(crossS, fs.StemParam(crossS), crossP, fp.StemParam(crossP), tolerance, bulge);
                if (blend == null)
                {
                    dropped++;
                    continue;
                }
                sections.Add(blend);
                built++;
                // The midpoints are taken by arc length and feed the centre control curve.
                Point3d mid = blend.PointAtNormalizedLength(0.5);
                if (mid.IsValid) midPoints.Add(mid);
            }

            if (capEnd != null && capEnd.IsValid) sections.Add(capEnd);

            // Two caps alone are enough to loft even when every station was dropped.
            if (sections.Count < 2)
            {
                messages?.Add(label + ": too few stations to loft.");
                return null;
            }

            // Only the first brep of an open, normal loft is used.
            Brep[] lofts = Brep.CreateFromLoft(sections, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
            if (lofts == null || lofts.Length == 0 || lofts[0] == null || !lofts[0].IsValid)
            {
                messages?.Add(label + ": perpendicular-isocurve loft failed.");
                return null;
            }

            if (midPoints.Count >= 2)
                centreControl = Curve.CreateInterpolatedCurve(midPoints, 3) ?? Curve.CreateInterpolatedCurve(midPoints, 2);

            messages?.Add(label + ": perpendicular-isocurve stem — " + built + " blend stations, ~"
                + (edgeLength * 0.97 / Math.Max(divisions, 1)).ToString("F0")
                + " mm apart (count from edge length) over " + DomainStart.ToString("F2") + "–" + DomainEnd.ToString("F2")
                + " of the " + edgeLength.ToString("F0") + " mm panel edge"
                + (capStart != null ? ", capped forward" : "")
                + (capEnd != null ? " and aft" : "")
                + (dropped > 0 ? " (" + dropped + " dropped)" : "") + ".");
            return lofts[0];
        }

        public static Brep BuildChineBow(Curve outerExtension, Curve innerExtension, ICollection<string> messages)
        {
            if (outerExtension == null || innerExtension == null || !outerExtension.IsValid || !innerExtension.IsValid)
            {
                messages?.Add("ChineBow: missing a chine extension — skipped.");
                return null;
            }
            // A straight, open loft between exactly the two extension curves; the X extent of its
            // bounding box is reported as the chine depth.
            Brep[] lofts = Brep.CreateFromLoft(new[] { outerExtension, innerExtension }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            if (lofts == null || lofts.Length == 0 || lofts[0] == null || !lofts[0].IsValid)
            {
                messages?.Add("ChineBow: chine-extension loft failed.");
                return null;
            }
            BoundingBox box = lofts[0].GetBoundingBox(true);
            messages?.Add("ChineBow: lofted between the outer and inner chine extensions (X " + box.Min.X.ToString("F1") + "–"
                + box.Max.X.ToString("F1") + ", chine " + (box.Max.X - box.Min.X).ToString("F1") + " mm deep at the stem).");
            return lofts[0];
        }

        /// <summary>
        /// The iso-parameter frame of a panel face relative to its stem edge.
        /// </summary>
        public sealed class Frame
        {
            public BrepFace Face;
            /// <summary>
            /// CrossDir is the iso direction of curves running across the stem edge (0 means u
            /// varies at a fixed v); the along direction is the other parameter.
            /// </summary>
            public int CrossDir;
            public Interval AlongDomain;
            public double StemConst;
            public double OppositeConst;
            /// <summary>
            /// True when the stem lies at the end of each cross curve's domain and false when it
            /// lies at the start.
            /// </summary>
            public bool StemAtCurveEnd;

            public Curve CrossIso(double s)
            {
                // s is a normalised 0–1 position along the stem.
                return Face.IsoCurve(CrossDir, AlongDomain.ParameterAt(s));
            }

            public double StemParam(Curve cross)
            {
                return StemAtCurveEnd ? cross.Domain.T1 : cross.Domain.T0;
            }

            public Curve StemEdgeCurve()
            {
                // The stem edge and the opposite rail are iso curves in the along direction, held
                // at StemConst and OppositeConst.
                return Face.IsoCurve(CrossDir == 0 ? 1 : 0, StemConst);
            }

            public Curve OppositeRail()
            {
                return Face.IsoCurve(CrossDir == 0 ? 1 : 0, OppositeConst);
            }

            public List<double> AlongByArcLength(double s0, double s1, int divisions)
            {
                var parameters = new List<double>(divisions + 1);
                // With s0 = 0.02, s1 = 0.99 and 16 divisions, each step is 0.060625 of the along
                // domain.
                for (int i = 0; i <= divisions; i++)
                    parameters.Add(AlongDomain.ParameterAt(s0 + (s1 - s0) * i / divisions));
                return parameters;
            }

            public Frame Reversed()
            {
                // Swapping the interval ends makes ParameterAt(0) return the old T1; the face is
                // shared, not copied.
                return new Frame
                {
                    Face = Face,
                    CrossDir = CrossDir,
                    AlongDomain = new Interval(AlongDomain.T1, AlongDomain.T0),
                    StemConst = StemConst,
                    OppositeConst = OppositeConst,
                    StemAtCurveEnd = StemAtCurveEnd
                };
            }

            public Point3d StemPointAt(double s)
            {
                double along = AlongDomain.ParameterAt(s);
                // Puts the along parameter in whichever slot is not held at StemConst, so the
                // point lies on the stem edge.
                if (CrossDir != 0) return Face.PointAt(along, StemConst);
                return Face.PointAt(StemConst, along);
            }
        }
    }
}
