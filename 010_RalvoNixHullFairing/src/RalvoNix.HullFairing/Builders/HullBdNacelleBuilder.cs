/*
 * Builds solid nacelle bodies that hang below a multihull's underside surface, then boolean-unions
 * them onto a vessel solid. Build reads section sizes and placement from Json strings and takes
 * the first usable Brep from the underside and vessel inputs. It then places divisions-1 nacelles
 * on evenly spaced Y lines across the underside's bounding box. For each nacelle, BuildOneNacelle
 * projects 61 three-point stations down onto the underside, TryClosedProfile turns each station
 * into a closed profile, and LoftClosedSolid lofts and caps them. UnionOntoVessel merges the
 * solids into a copy of the vessel, and every step reports progress and failures through the
 * shared Result's Messages and Warnings lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalvoNix.Common.Json;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Has no mutable fields of its own; each Build call creates a fresh Result, and all helpers
    /// write only into that Result.
    /// </summary>
    public static class HullBdNacelleBuilder
    {
        /// <summary>
        /// One lofted nacelle solid. Name runs Wetdeck_nacl_1, _2, … by division index, and
        /// BuildOneNacelle always sets Category to BottPn.
        /// </summary>
        public sealed class NamedPanel
        {
            public string Name;
            public string Category;
            /// <summary>
            /// When BuildOneNacelle adds a panel this is a closed solid, because LoftClosedSolid
            /// returns null for anything that is not solid.
            /// </summary>
            public Rhino.Geometry.Brep Brep;
        }

        /// <summary>
        /// Collects the outputs and the log of one Build call; the helper methods append to these
        /// lists in call order.
        /// </summary>
        public sealed class Result
        {
            /// <summary>
            /// The underside Brep is passed through unchanged. It is set before any skip check, so
            /// it is returned even when no nacelle is built.
            /// </summary>
            public Rhino.Geometry.Brep WetOut;
            /// <summary>
            /// Union of the vessel and the nacelles. It stays null whenever nacelles are skipped or
            /// no union succeeds.
            /// </summary>
            public Rhino.Geometry.Brep Vessel;
            public List<NamedPanel> Panels = new List<NamedPanel>();
            /// <summary>
            /// Holds each nacelle's division rail plus up to three preview station curves, each
            /// named through HullRhinoOutput.StampCurveName.
            /// </summary>
            public List<Rhino.Geometry.Curve> CrvsOut = new List<Rhino.Geometry.Curve>();
            public List<string> Messages = new List<string>();
            public List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// Fraction of the run, measured from xStart, over which width and depth grow from zero to
        /// full. For example, a 2900 mm run gets a bow taper over its first 870 mm.
        /// </summary>
        const double TaperF = 0.30;
        /// <summary>
        /// Stations are stepped at u = s/60, so 61 stations cover 0..1 inclusive, and station 18
        /// lands exactly on the taper end u = 0.30.
        /// </summary>
        const int StationCount = 61;
        const double AftGapDefaultMm = 100.0;
        /// <summary>
        /// Profile top corners are lifted upward by this amount. CmToMm also multiplies by this
        /// constant's value of 10.
        /// </summary>
        const double OverlapMm = 10.0;
        /// <summary>
        /// Caps the apex fillet's tangent distance at 45% of the shorter leg, so a straight part of
        /// each leg always remains beside the arc.
        /// </summary>
        const double ApexTangentMaxF = 0.45;
        /// <summary>
        /// Multipliers on tol for boolean-union retries. With tol 0.01 the tries run at 0.01, 0.1,
        /// 1 and 10 mm.
        /// </summary>
        static readonly double[] BoolTolMult = { 1.0, 10.0, 100.0, 1000.0 };

        public static Result Build(IList<Grasshopper.Kernel.Types.IGH_Goo> busGoos,
                                   IList<string> jsonItems,
                                   double aftGapMm,
                                   double tolerance,
                                   IList<Grasshopper.Kernel.Types.IGH_Goo> vesselGoos = null)
        {
            var result = new Result();
            var L = result.Messages;
            List<string> json = ToStringList(jsonItems);
            // A positive tolerance argument wins. Otherwise the document's absolute tolerance is
            // used, floored at 0.01, or 0.01 when no document exists.
            double tol = tolerance > 0.0
                ? tolerance
                : (Rhino.RhinoDoc.ActiveDoc != null ? Math.Max(Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, 0.01) : 0.01);
            // Without an active document, a positive Json Tolerance replaces tol even when a
            // positive tolerance argument was supplied.
            if (Rhino.RhinoDoc.ActiveDoc == null)
            {
                double jsonTol;
                if (TryJsonNumber(json, "Tolerance", out jsonTol) && jsonTol > 0.0)
                {
                    tol = jsonTol;
                    L.Add(string.Format(CultureInfo.InvariantCulture,
                        "No Rhino document — tolerance {0:G} mm from Json.", tol));
                }
                else
                {
                    L.Add(string.Format(CultureInfo.InvariantCulture,
                        "No Rhino document — tolerance defaulted to {0:G} mm.", tol));
                }
            }

            // Only the first item that converts to a valid Brep is used; later items are ignored.
            Rhino.Geometry.Brep bus = FirstBrep(busGoos);
            if (bus == null)
            {
                L.Add("BDundr is empty or not a surface — wire BdTrim pin 4 (Wetdeck).");
                return result;
            }
            // Set before every later skip, so the underside is still output when nacelles are
            // abandoned.
            result.WetOut = bus;

            // May be null. In that case the nacelles are still built, and UnionOntoVessel reports
            // the missing vessel afterwards.
            Rhino.Geometry.Brep vesselIn = FirstBrep(vesselGoos);

            double divD;
            if (!TryJsonNumber(json, "Bdeck Panel divisions", out divD))
            {
                SkipNacelles(result, "Json: \"Bdeck Panel divisions\" missing — nacelles skipped.");
                return result;
            }
            // Rounded to the nearest integer, so 2.6 becomes 3 divisions. n divisions yield n-1
            // nacelles on the interior division lines.
            int divisions = (int)Math.Round(divD);
            if (divisions <= 1)
            {
                SkipNacelles(result, string.Format(CultureInfo.InvariantCulture,
                    "Bdeck Panel divisions = {0} — nacelles skipped (2 or more required).", divisions));
                return result;
            }

            // Defaults to 0.70. TryJsonFactor handles the percentage conversion and clamps the
            // value to 0..0.95.
            double focus = TryJsonFactor(json, "Start of Rail F", 0.7);
            // Values are read in cm and converted by CmToMm. A missing key gives 0, which the
            // positivity check below catches.
            double halfW = 0.5 * TryJsonCm(json, "Rail max Width");
            double hMax = TryJsonCm(json, "Rail max Height");
            double hAft = TryJsonCm(json, "Rail aft Height");
            // Radius is taken without cm conversion and with its sign dropped. A value of 0 gives
            // a sharp apex in TryProfile.
            double radius = TryJsonNumber(json, "Radius", out double radiusJson) ? Math.Abs(radiusJson) : 0.0;

            if (halfW <= tol || hMax <= tol)
            {
                SkipNacelles(result, string.Format(CultureInfo.InvariantCulture,
                    "Json: Rail max Width={0:F1} mm, Rail max Height={1:F1} mm — both must be positive. Nacelles skipped.",
                    2.0 * halfW, hMax));
                return result;
            }
            // With no usable aft height, the depth stays constant after the taper instead of
            // blending.
            if (hAft <= tol)
            {
                hAft = hMax;
                L.Add("Json: \"Rail aft Height\" missing or zero — aft height defaulted to Rail max Height (no reduction).");
            }

            // A zero or negative AftGap falls back to 100 mm.
            double aft = aftGapMm > 0.0 ? aftGapMm : AftGapDefaultMm;
            if (aftGapMm <= 0.0)
            {
                L.Add(string.Format(CultureInfo.InvariantCulture,
                    "AftGap not supplied or not positive — defaulted to {0:F0} mm.", AftGapDefaultMm));
            }

            Rhino.Geometry.BoundingBox bb = bus.GetBoundingBox(true);
            if (!bb.IsValid)
            {
                SkipNacelles(result, "BDundr bounding box invalid — nacelles skipped.");
                return result;
            }
            L.Add(string.Format(CultureInfo.InvariantCulture,
                "BDundr bbox: X={0:F0}..{1:F0} Y={2:F0}..{3:F0} Z={4:F0}..{5:F0} mm.",
                bb.Min.X, bb.Max.X, bb.Min.Y, bb.Max.Y, bb.Min.Z, bb.Max.Z));

            double xLo = bb.Min.X;
            double xHi = bb.Max.X;
            // Example: underside X 0..10000, factor 0.7 and AftGap 100 give xStart 7000 and xEnd
            // 9900, a 2900 mm run.
            double xStart = xLo + (focus * (xHi - xLo));
            double xEnd = xHi - aft;
            L.Add(string.Format(CultureInfo.InvariantCulture,
                "Nacelles: divisions={0} ({1} nacelle(s)), Start of Rail F={2:F3}, xStart={3:F0}, xEnd={4:F0} (AftGap={5:F0} mm).",
                divisions, divisions - 1, focus, xStart, xEnd, aft));
            // Stops when the factor and AftGap leave no run, for example factor 0.95 on a 1000 mm
            // box with AftGap 100, where xStart 950 exceeds xEnd 900.
            if (xEnd - xStart <= tol)
            {
                result.Warnings.Add("Nacelle run is zero length — check Start of Rail F against AftGap.");
                SkipNacelles(result, "Nacelle run is zero length after Start of Rail F and AftGap — nacelles skipped.");
                return result;
            }
            L.Add(string.Format(CultureInfo.InvariantCulture,
                "Section: half width={0:F1} mm, max depth={1:F1} mm, aft depth={2:F1} mm, apex R={3:F1} mm, taper zone={4:P0} of run.",
                halfW, hMax, hAft, radius, TaperF));

            // Zero transverse width would place every division line on the same Y, so nothing is
            // built.
            double ySpan = bb.Max.Y - bb.Min.Y;
            if (ySpan <= tol)
            {
                SkipNacelles(result, "BDundr has no transverse span — nacelles skipped.");
                return result;
            }

            // With a single nacelle it sits at the bbox Y centre. This only logs a note when that
            // centre differs from half the BCL in mm by more than max(tol, 1). For example, BCL
            // 600 cm gives 3000 mm.
            if (divisions == 2)
            {
                double bcl;
                if (TryJsonNumber(json, "BCL multihull <cm>", out bcl) && bcl > 0.0)
                {
                    double bclMm = 0.5 * CmToMm(bcl);
                    double centreY = bb.Min.Y + (0.5 * ySpan);
                    if (Math.Abs(centreY - bclMm) > Math.Max(tol, 1.0))
                    {
                        L.Add(string.Format(CultureInfo.InvariantCulture,
                            "Single nacelle at Y={0:F1} but BCL/2 = {1:F1} — the underside bbox is not centred on the tunnel centreline.",
                            centreY, bclMm));
                    }
                }
            }

            // Centres are evenly spaced. For example, divisions 3 over Y 0..6000 put nacelles at Y
            // 2000 and 4000; a nacelle that fails is skipped and the loop goes on.
            for (int k = 1; k < divisions; k++)
            {
                double yc = bb.Min.Y + (k * ySpan / divisions);
                BuildOneNacelle(bus, k, yc, xStart, xEnd, bb, halfW, hMax, hAft, radius, tol, result);
            }

            L.Add(string.Format(CultureInfo.InvariantCulture,
                "Nacelles built: {0} solid(s) from {1} nacelle(s), overlap into vessel {2:F0} mm.",
                result.Panels.Count, divisions - 1, OverlapMm));

            // Runs even when no panel was built; UnionOntoVessel then reports that there is
            // nothing to union.
            UnionOntoVessel(vesselIn, result, tol);
            return result;
        }

        /// <summary>
        /// Builds the nacelle centred on Y = yc. Each failure logs a message and warning and
        /// returns, so this index simply gets no panel, and later nacelles still run.
        /// </summary>
        static void BuildOneNacelle(Rhino.Geometry.Brep bus, int index, double yc,
                                    double xStart, double xEnd, Rhino.Geometry.BoundingBox bb,
                                    double halfWidthMm, double heightMaxMm, double heightAftMm,
                                    double radiusMm, double tol, Result result)
        {
            var L = result.Messages;
            string name = "Nacelle " + index;

            // The rail feeds only the log and the curve output. The station geometry comes from
            // the point projections below.
            Rhino.Geometry.Curve rail = DivisionRail(bus, yc, tol);
            if (rail == null)
            {
                L.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: no BDundr section at Y={1:F1} — skipped.", name, yc));
                result.Warnings.Add(name + " has no underside section at its division line.");
                return;
            }
            Rhino.Geometry.BoundingBox rbb = rail.GetBoundingBox(true);
            L.Add(string.Format(CultureInfo.InvariantCulture,
                "{0}: division rail at Y={1:F1}, underside X={2:F0}..{3:F0} mm.",
                name, yc, rbb.Min.X, rbb.Max.X));

            HullRhinoOutput.StampCurveName(rail, "Nacl_" + index + "_Rail");
            result.CrvsOut.Add(rail);

            // Start points sit well above the box, at least 1000 mm or one box diagonal over its
            // top, so projecting straight down reaches the underside from above.
            double keelZ = bb.Max.Z + Math.Max(1000.0, bb.Diagonal.Length);

            // Each station adds three points in the fixed order port, centre, starboard, so points
            // 3s, 3s+1 and 3s+2 belong to station s.
            var pts = new List<Rhino.Geometry.Point3d>();
            var halfW = new double[StationCount];
            var depth = new double[StationCount];
            var xs = new double[StationCount];
            for (int s = 0; s < StationCount; s++)
            {
                // The divisor 60 is StationCount-1, so s = 0 gives u = 0 at xStart and s = 60
                // gives u = 1 at xEnd.
                double u = s / 60.0;
                xs[s] = xStart + (u * (xEnd - xStart));
                SectionAt(u, halfWidthMm, heightMaxMm, heightAftMm, out halfW[s], out depth[s]);
                pts.Add(new Rhino.Geometry.Point3d(xs[s], yc - halfW[s], keelZ));
                pts.Add(new Rhino.Geometry.Point3d(xs[s], yc, keelZ));
                pts.Add(new Rhino.Geometry.Point3d(xs[s], yc + halfW[s], keelZ));
            }

            int[] hitIndex;
            // hitIndex maps each hit back to its source point. A point may hit several times or
            // not at all.
            Rhino.Geometry.Point3d[] hits = Rhino.Geometry.Intersect.Intersection.ProjectPointsToBrepsEx(
                new[] { bus }, pts, -Rhino.Geometry.Vector3d.ZAxis, tol, out hitIndex);
            if (hits == null || hits.Length == 0 || hitIndex == null || hitIndex.Length != hits.Length)
            {
                L.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: no station corner projected onto BDundr — skipped.", name));
                result.Warnings.Add(name + " could not be projected onto the underside.");
                return;
            }

            var topOf = new Rhino.Geometry.Point3d[pts.Count];
            var hasTop = new bool[pts.Count];
            // For each source point this keeps the highest hit, meaning the first surface met
            // coming down. Out-of-range indices are ignored.
            for (int h = 0; h < hits.Length; h++)
            {
                int p = hitIndex[h];
                if (p < 0 || p >= topOf.Length) continue;
                if (!hasTop[p] || hits[h].Z > topOf[p].Z)
                {
                    topOf[p] = hits[h];
                    hasTop[p] = true;
                }
            }

            var stations = new List<Rhino.Geometry.Curve>();
            int dropped = 0;
            int clampCount = 0;
            int first = -1;
            int last = -1;
            for (int s = 0; s < StationCount; s++)
            {
                // The station at u = 0 has zero width, so it is always dropped here. Other
                // stations are dropped only if width or depth are at or below tol.
                if (halfW[s] <= tol || depth[s] <= tol)
                {
                    dropped++;
                    continue;
                }

                int b = 3 * s;
                // A station needs all three projections. One missing corner drops it rather than
                // producing a skewed profile.
                if (!hasTop[b] || !hasTop[b + 1] || !hasTop[b + 2])
                {
                    dropped++;
                    continue;
                }

                Rhino.Geometry.Point3d port = topOf[b];
                Rhino.Geometry.Point3d apex = topOf[b + 1];
                Rhino.Geometry.Point3d stbd = topOf[b + 2];
                // The keel hangs depth[s] below the centre projection. The centre hit is used only
                // for its Z.
                Rhino.Geometry.Point3d keel = new Rhino.Geometry.Point3d(xs[s], yc, apex.Z - depth[s]);
                Rhino.Geometry.Curve c;
                bool cl;
                // The keel point is passed as the profile apex, so port and starboard become the
                // top corners of a downward V.
                if (!TryClosedProfile(port, stbd, keel, radiusMm, OverlapMm, tol, out c, out cl))
                {
                    dropped++;
                    continue;
                }
                if (cl) clampCount++;

                stations.Add(c);
                if (first < 0) first = s;
                last = s;
            }

            // A loft needs at least two stations, so fewer means no solid.
            if (stations.Count < 2)
            {
                L.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: only {1} usable station(s) of {2} — skipped. Check that the underside reaches Y={3:F1} +/-{4:F0} mm over X={5:F0}..{6:F0}.",
                    name, stations.Count, StationCount, yc, halfWidthMm, xStart, xEnd));
                result.Warnings.Add(name + " had too few usable stations — see Msg.");
                return;
            }
            // Must run before lofting so that all stations run the same way round.
            AlignClosedStations(stations);

            L.Add(string.Format(CultureInfo.InvariantCulture,
                "{0}: {1} station(s) kept, {2} dropped, {3} apex radius clamped. First X={4:F0} (w={5:F1}, d={6:F1}), last X={7:F0} (w={8:F1}, d={9:F1}).",
                name, stations.Count, dropped, clampCount,
                xs[first], 2.0 * halfW[first], depth[first],
                xs[last], 2.0 * halfW[last], depth[last]));

            // A failed or non-solid loft returns null and is already logged there; the preview
            // curves below are still emitted.
            Rhino.Geometry.Brep solid = LoftClosedSolid(stations, tol, name, result);
            if (solid != null)
            {
                result.Panels.Add(new NamedPanel
                {
                    Name = "Wetdeck_nacl_" + index,
                    Category = "BottPn",
                    Brep = solid
                });
            }

            // Previews the first, middle and last kept stations. With 2 stations this picks 0, 1,
            // 1, so the last station is output twice.
            int[] previewIdx = { 0, stations.Count / 2, stations.Count - 1 };
            for (int p = 0; p < previewIdx.Length; p++)
            {
                int idx = previewIdx[p];
                if (idx < 0 || idx >= stations.Count) continue;
                // The curve is duplicated so the name stamp goes on a copy, not on the curve
                // already used by the loft.
                Rhino.Geometry.Curve pc = stations[idx].DuplicateCurve();
                HullRhinoOutput.StampCurveName(pc, "Nacl_" + index + "_Stn_" + (p + 1));
                result.CrvsOut.Add(pc);
            }
        }

        /// <summary>
        /// Maps the run fraction t to half-width and depth. Up to TaperF both grow from 0 on a sine
        /// ease; for example, t = 0.15 gives tFlat 0.5 and factor sin 45° ≈ 0.707. After that,
        /// width stays full and depth blends from heightMax to heightAft by smoothstep. For
        /// example, t = 0.65 gives u = 0.5 and a depth halfway between the two.
        /// </summary>
        static void SectionAt(double t, double halfWidthMm, double heightMaxMm, double heightAftMm,
                              out double halfWidth, out double depth)
        {
            if (t <= TaperF)
            {
                double tFlat = t / TaperF;
                double fr = EaseIn(tFlat);
                halfWidth = halfWidthMm * fr;
                depth = heightMaxMm * fr;
                return;
            }
            halfWidth = halfWidthMm;
            depth = heightMaxMm + ((heightAftMm - heightMaxMm) * EaseOut((t - TaperF) / (1.0 - TaperF)));
        }

        /// <summary>
        /// This is a quarter sine wave with zero slope at u = 1, so the width meets the full
        /// section without a kink. Inputs outside 0..1 are clamped.
        /// </summary>
        static double EaseIn(double u)
        {
            if (u <= 0.0) return 0.0;
            if (u >= 1.0) return 1.0;
            return Math.Sin(0.5 * Math.PI * u);
        }

        /// <summary>
        /// This is smoothstep, 3u² − 2u³, with zero slope at both ends, so the depth change starts
        /// and finishes smoothly. Inputs outside 0..1 are clamped.
        /// </summary>
        static double EaseOut(double u)
        {
            if (u <= 0.0) return 0.0;
            if (u >= 1.0) return 1.0;
            return u * u * (3.0 - (2.0 * u));
        }

        /// <summary>
        /// Builds a V from port to apex to starboard and may round the apex with an arc tangent to
        /// both legs. For a zero radius or a near-straight or near-closed angle it returns plain
        /// legs, with apexArc null.
        /// </summary>
        static bool TryProfile(Rhino.Geometry.Point3d port, Rhino.Geometry.Point3d stbd, Rhino.Geometry.Point3d apex,
                               double radiusMm, double tol,
                               out Rhino.Geometry.Curve portLeg, out Rhino.Geometry.Curve apexArc,
                               out Rhino.Geometry.Curve stbdLeg, out bool clamped)
        {
            portLeg = null;
            apexArc = null;
            stbdLeg = null;
            clamped = false;

            Rhino.Geometry.Vector3d pa = port - apex;
            Rhino.Geometry.Vector3d sa = stbd - apex;
            double pLen = pa.Length;
            double sLen = sa.Length;
            // Fails when either corner coincides with the apex, because no leg direction exists.
            if (pLen <= tol || sLen <= tol) return false;
            if (!pa.Unitize() || !sa.Unitize()) return false;

            if (radiusMm <= tol)
            {
                portLeg = new Rhino.Geometry.LineCurve(port, apex);
                stbdLeg = new Rhino.Geometry.LineCurve(apex, stbd);
                return true;
            }

            // The dot product of the two unit legs is the cosine of the apex angle. It is clamped
            // because rounding can push it just past ±1, which would make Acos return NaN.
            double cos = pa * sa;
            if (cos > 1.0) cos = 1.0;
            if (cos < -1.0) cos = -1.0;
            // half is half the apex angle, so legs 90° apart give half = 45°.
            double half = 0.5 * Math.Acos(cos);
            // Near 0 or 180°, tan(half) tends to 0 or infinity, so the fillet is skipped.
            if (half <= 1e-9 || half >= 0.5 * Math.PI - 1e-9)
            {
                portLeg = new Rhino.Geometry.LineCurve(port, apex);
                stbdLeg = new Rhino.Geometry.LineCurve(apex, stbd);
                return true;
            }

            // This is the tangent distance for a fillet of radius r in the angle 2·half. For
            // example, a 90° apex with r = 20 gives d = 20.
            double d = radiusMm / Math.Tan(half);
            // The cap is 45% of the shorter leg. Legs of 30 mm cap d at 13.5 mm.
            double cap = ApexTangentMaxF * Math.Min(pLen, sLen);
            if (d > cap)
            {
                d = cap;
                clamped = true;
            }

            Rhino.Geometry.Point3d ta = apex + (pa * d);
            Rhino.Geometry.Point3d tb = apex + (sa * d);

            Rhino.Geometry.Vector3d bis = pa + sa;
            if (!bis.Unitize()) return false;
            // The radius is recomputed from d, so a clamped d yields a smaller arc. Unclamped, it
            // equals radiusMm; at 90° with cap 13.5 it becomes 13.5.
            double rr = d * Math.Tan(half);
            // The arc centre lies on the bisector at rr / sin(half) from the apex, which makes it
            // rr away from both legs.
            Rhino.Geometry.Point3d centre = apex + (bis * (rr / Math.Sin(half)));
            Rhino.Geometry.Vector3d outto = apex - centre;
            if (!outto.Unitize()) return false;

            // The arc's midpoint is the point of the circle nearest the apex, so the arc passes
            // through ta, that point and tb.
            Rhino.Geometry.Arc arc = new Rhino.Geometry.Arc(ta, centre + (outto * rr), tb);
            if (!arc.IsValid) return false;

            portLeg = new Rhino.Geometry.LineCurve(port, ta);
            apexArc = new Rhino.Geometry.ArcCurve(arc);
            stbdLeg = new Rhino.Geometry.LineCurve(tb, stbd);
            return true;
        }

        /// <summary>
        /// Lifts both top corners by overlapMm and builds the V with TryProfile. It then closes the
        /// shape with a straight top edge from starboard back to port. Returns true only for a
        /// single closed curve.
        /// </summary>
        static bool TryClosedProfile(Rhino.Geometry.Point3d port, Rhino.Geometry.Point3d stbd, Rhino.Geometry.Point3d apex,
                                     double radiusMm, double overlapMm, double tol,
                                     out Rhino.Geometry.Curve closed, out bool clamped)
        {
            closed = null;
            Rhino.Geometry.Point3d pLift = new Rhino.Geometry.Point3d(port.X, port.Y, port.Z + overlapMm);
            Rhino.Geometry.Point3d sLift = new Rhino.Geometry.Point3d(stbd.X, stbd.Y, stbd.Z + overlapMm);

            Rhino.Geometry.Curve portLeg, apexArc, stbdLeg;
            if (!TryProfile(pLift, sLift, apex, radiusMm, tol, out portLeg, out apexArc, out stbdLeg, out clamped))
                return false;

            // Pieces are ordered port leg, arc, starboard leg, then top edge, so each piece starts
            // where the previous one ends.
            var parts = new List<Rhino.Geometry.Curve> { portLeg };
            if (apexArc != null) parts.Add(apexArc);
            parts.Add(stbdLeg);
            parts.Add(new Rhino.Geometry.LineCurve(sLift, pLift));

            // The join tolerance is at least 0.01. More than one joined piece counts as failure.
            Rhino.Geometry.Curve[] joined = Rhino.Geometry.Curve.JoinCurves(parts, Math.Max(tol, 0.01), false);
            if (joined == null || joined.Length != 1 || joined[0] == null || !joined[0].IsValid)
                return false;

            closed = joined[0];
            // MakeClosed may close a small remaining gap. The IsClosed check after it decides
            // success.
            if (!closed.IsClosed)
            {
                closed.MakeClosed(Math.Max(tol, 0.01));
            }
            return closed.IsClosed;
        }

        /// <summary>
        /// Reverses every station whose start tangent points against the first station's, so that
        /// all profiles run in the same direction for the loft.
        /// </summary>
        static void AlignClosedStations(List<Rhino.Geometry.Curve> crvs)
        {
            if (crvs == null || crvs.Count < 2) return;
            Rhino.Geometry.Vector3d td = crvs[0].TangentAtStart;
            for (int i = 1; i < crvs.Count; i++)
            {
                if (crvs[i].TangentAtStart * td < 0.0)
                    crvs[i].Reverse();
            }
        }

        /// <summary>
        /// Lofts the stations without closing back to the first, which leaves open ends at the
        /// first and last profiles. CapPlanarHoles then closes those ends. Returns null, with a
        /// warning, if the result is not solid.
        /// </summary>
        static Rhino.Geometry.Brep LoftClosedSolid(List<Rhino.Geometry.Curve> stations, double tol,
                                                    string label, Result result)
        {
            Rhino.Geometry.Brep[] lofted = Rhino.Geometry.Brep.CreateFromLoft(
                stations, Rhino.Geometry.Point3d.Unset, Rhino.Geometry.Point3d.Unset,
                Rhino.Geometry.LoftType.Normal, false);
            if (lofted == null || lofted.Length == 0 || lofted[0] == null || !lofted[0].IsValid)
            {
                result.Messages.Add(label + ": closed loft failed over " + stations.Count + " stations.");
                result.Warnings.Add(label + " failed to loft — see Msg.");
                return null;
            }

            Rhino.Geometry.Brep brep = lofted[0];
            // If the loft comes back in several Breps, it tries to join them. On failure the first
            // piece is kept, so it will likely fail the solid check below.
            if (lofted.Length > 1)
            {
                Rhino.Geometry.Brep[] joined = Rhino.Geometry.Brep.JoinBreps(lofted, tol);
                if (joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid)
                {
                    brep = joined[0];
                }
                else
                {
                    result.Messages.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0}: loft returned {1} Breps that would not join — first kept.", label, lofted.Length));
                }
            }

            // Each station lies in a plane of constant X, so the two end openings are planar and
            // can be capped. If capping fails, the uncapped Brep is kept.
            Rhino.Geometry.Brep capped = brep.CapPlanarHoles(tol);
            if (capped != null && capped.IsValid) brep = capped;

            // An inward-facing solid is flipped so that its normals point out before any boolean
            // union.
            if (brep.SolidOrientation == Rhino.Geometry.BrepSolidOrientation.Inward)
                brep.Flip();

            result.Messages.Add(string.Format(CultureInfo.InvariantCulture,
                "{0}: {1}, solid={2}, area {3:F0} mm^2.",
                label, HullDeckBuilder.DescribeTopology(brep, 0.01),
                brep.IsSolid ? "yes" : "NO", AreaOf(brep)));
            if (!brep.IsSolid)
            {
                result.Warnings.Add(label + " did not close to a solid — it will not union onto the vessel.");
                return null;
            }
            return brep;
        }

        /// <summary>
        /// Logs the reason and clears Vessel. The caller still returns result with WetOut set.
        /// </summary>
        static void SkipNacelles(Result result, string reason)
        {
            result.Messages.Add(reason);
            result.Vessel = null;
            result.Messages.Add("YSv_multiNacel not emitted — YSv_Multihull was not altered. Use YSv_Multihull.");
        }

        /// <summary>
        /// Unions every solid panel onto a copy of the vessel. It tries all panels in one union
        /// first, then falls back to one at a time and keeps whatever succeeded.
        /// </summary>
        static void UnionOntoVessel(Rhino.Geometry.Brep vesselIn, Result result, double tol)
        {
            var L = result.Messages;
            if (vesselIn == null)
            {
                L.Add("Vessel is empty — nacelle solids built but not unioned. Wire YSv_Multihull.");
                result.Warnings.Add("No vessel in — YSv_multiNacel not built.");
                result.Vessel = null;
                return;
            }

            // Works on a copy, so the input vessel and its orientation are left as they were.
            Rhino.Geometry.Brep vessel = vesselIn.DuplicateBrep();
            if (vessel.SolidOrientation == Rhino.Geometry.BrepSolidOrientation.Inward)
                vessel.Flip();

            if (!vessel.IsSolid)
            {
                L.Add("Vessel is not a closed solid — cannot union nacelles. YSv_multiNacel not emitted.");
                result.Warnings.Add("Vessel is not solid — YSv_multiNacel not built (YSv_Multihull was not altered).");
                result.Vessel = null;
                return;
            }

            var nacLib = new List<Rhino.Geometry.Brep>();
            for (int i = 0; i < result.Panels.Count; i++)
            {
                Rhino.Geometry.Brep b = result.Panels[i].Brep;
                // Panels that are invalid or not solid are left out of the union.
                if (b == null || !b.IsValid || !b.IsSolid) continue;
                Rhino.Geometry.Brep nc = b.DuplicateBrep();
                if (nc.SolidOrientation == Rhino.Geometry.BrepSolidOrientation.Inward)
                    nc.Flip();
                nacLib.Add(nc);
            }
            if (nacLib.Count == 0)
            {
                L.Add("No closed nacelle solids to union — YSv_multiNacel not emitted (YSv_Multihull was not altered).");
                result.Vessel = null;
                return;
            }

            var together = new List<Rhino.Geometry.Brep> { vessel };
            together.AddRange(nacLib);
            Rhino.Geometry.Brep[] merged = TryBooleanUnion(together, tol);
            // The single-pass union is accepted only if it yields exactly one valid Brep.
            // Otherwise the sequential fallback runs.
            if (merged != null && merged.Length == 1 && merged[0] != null && merged[0].IsValid)
            {
                Rhino.Geometry.Brep u = merged[0];
                if (u.SolidOrientation == Rhino.Geometry.BrepSolidOrientation.Inward)
                    u.Flip();
                result.Vessel = u;
                L.Add(string.Format(CultureInfo.InvariantCulture,
                    "YSv_multiNacel: unioned {0} nacelle(s), solid={1}, {2}.",
                    nacLib.Count, u.IsSolid ? "yes" : "NO", HullDeckBuilder.DescribeTopology(u, 0.01)));
                if (!u.IsSolid) result.Warnings.Add("YSv_multiNacel union is not a closed solid.");
                return;
            }

            // Each nacelle is unioned onto the running result. A failing nacelle is skipped, and
            // acc keeps the last successful union.
            Rhino.Geometry.Brep acc = vessel;
            int good = 0;
            for (int i = 0; i < nacLib.Count; i++)
            {
                Rhino.Geometry.Brep[] step = TryBooleanUnion(
                    new List<Rhino.Geometry.Brep> { acc, nacLib[i] }, tol);
                if (step != null && step.Length == 1 && step[0] != null && step[0].IsValid)
                {
                    acc = step[0];
                    if (acc.SolidOrientation == Rhino.Geometry.BrepSolidOrientation.Inward)
                        acc.Flip();
                    good++;
                }
                else
                {
                    // The warning takes the nacelle name from Panels at the same index.
                    string nm = i < result.Panels.Count ? result.Panels[i].Name : "nacelle " + (i + 1);
                    L.Add(nm + " would not boolean-union onto the vessel — left off.");
                    result.Warnings.Add(nm + " did not union onto YSv_multiNacel.");
                }
            }

            // When no nacelle was added, Vessel stays null rather than holding an unchanged copy
            // of the vessel.
            if (good == 0)
            {
                result.Vessel = null;
                L.Add("YSv_multiNacel not emitted — sequential union added 0 nacelles (YSv_Multihull was not altered).");
                return;
            }
            result.Vessel = acc;
            L.Add(string.Format(CultureInfo.InvariantCulture,
                "YSv_multiNacel: sequential union added {0} of {1} nacelle(s), solid={2}.",
                good, nacLib.Count, acc.IsSolid ? "yes" : "NO"));
        }

        /// <summary>
        /// Tries the union at each tolerance in BoolTolMult and returns the first non-empty valid
        /// result. Callers still check that it is a single piece. Returns null when all four tries
        /// fail.
        /// </summary>
        static Rhino.Geometry.Brep[] TryBooleanUnion(List<Rhino.Geometry.Brep> parts, double tol)
        {
            for (int k = 0; k < BoolTolMult.Length; k++)
            {
                Rhino.Geometry.Brep[] u = Rhino.Geometry.Brep.CreateBooleanUnion(parts.ToArray(), tol * BoolTolMult[k]);
                if (u != null && u.Length > 0 && u[0] != null && u[0].IsValid)
                    return u;
            }
            return null;
        }

        /// <summary>
        /// Reports an area of 0 when the area computation returns nothing.
        /// </summary>
        static double AreaOf(Rhino.Geometry.Brep brep)
        {
            Rhino.Geometry.AreaMassProperties amp = Rhino.Geometry.AreaMassProperties.Compute(brep);
            return amp == null ? 0.0 : amp.Area;
        }

        /// <summary>
        /// Cuts the underside with the XZ plane at Y = yc and returns the longest valid section
        /// curve. Returns null if there is no intersection or the longest curve is not longer than
        /// tol.
        /// </summary>
        static Rhino.Geometry.Curve DivisionRail(Rhino.Geometry.Brep bus, double yc, double tol)
        {
            var plane = new Rhino.Geometry.Plane(
                new Rhino.Geometry.Point3d(0.0, yc, 0.0),
                Rhino.Geometry.Vector3d.YAxis);
            Rhino.Geometry.Curve[] segs;
            Rhino.Geometry.Point3d[] ipts;
            if (!Rhino.Geometry.Intersect.Intersection.BrepPlane(bus, plane, tol, out segs, out ipts)
                || segs == null || segs.Length == 0)
                return null;

            Rhino.Geometry.Curve best = null;
            double bestLen = 0.0;
            for (int i = 0; i < segs.Length; i++)
            {
                if (segs[i] == null || !segs[i].IsValid) continue;
                double len = segs[i].GetLength();
                if (len > bestLen) { bestLen = len; best = segs[i]; }
            }
            return bestLen > tol ? best : null;
        }

        /// <summary>
        /// Returns the first item that TryBrep converts, or null for a null or empty list.
        /// </summary>
        static Rhino.Geometry.Brep FirstBrep(IList<Grasshopper.Kernel.Types.IGH_Goo> goos)
        {
            if (goos == null) return null;
            for (int i = 0; i < goos.Count; i++)
            {
                Rhino.Geometry.Brep b;
                if (TryBrep(goos[i], out b)) return b;
            }
            return null;
        }

        /// <summary>
        /// Tries, in order: a direct Brep, a Surface converted to a Brep, a Grasshopper goo cast to
        /// Brep, then to Surface, then its unwrapped ScriptVariable, and finally reflection on the
        /// object itself.
        /// </summary>
        static bool TryBrep(object o, out Rhino.Geometry.Brep brep)
        {
            brep = null;
            if (o == null) return false;

            var b = o as Rhino.Geometry.Brep;
            if (b != null && b.IsValid) { brep = b; return true; }
            var s = o as Rhino.Geometry.Surface;
            if (s != null && s.IsValid)
            {
                brep = Rhino.Geometry.Brep.CreateFromSurface(s);
                return brep != null && brep.IsValid;
            }

            object script = o;
            var goo = o as Grasshopper.Kernel.Types.IGH_Goo;
            if (goo != null)
            {
                Rhino.Geometry.Brep gb;
                if (goo.CastTo(out gb) && gb != null && gb.IsValid) { brep = gb; return true; }

                Rhino.Geometry.Surface gs;
                if (goo.CastTo(out gs) && gs != null && gs.IsValid)
                {
                    brep = Rhino.Geometry.Brep.CreateFromSurface(gs);
                    if (brep != null && brep.IsValid) return true;
                }

                object sv = goo.ScriptVariable();
                // Skips the unwrapped value when ScriptVariable hands back the same object,
                // because that object was already tried above.
                if (sv != null && !ReferenceEquals(sv, o) && TryGeometryAsBrep(sv, out brep))
                    return brep != null && brep.IsValid;
                // If the goo attempts fail, the final reflection attempt uses the unwrapped value
                // when there is one.
                script = sv ?? script;
            }

            return TryGeometryAsBrep(script, out brep) && brep != null && brep.IsValid;
        }

        /// <summary>
        /// Looks up the public properties Geometry, ObjectGeometry and Value by reflection and
        /// accepts the first that holds a valid Brep or a convertible Surface.
        /// </summary>
        static bool TryGeometryAsBrep(object mo, out Rhino.Geometry.Brep brep)
        {
            brep = null;
            if (mo == null) return false;

            var b = mo as Rhino.Geometry.Brep;
            if (b != null && b.IsValid) { brep = b; return true; }

            Type t = mo.GetType();
            foreach (string prop in new[] { "Geometry", "ObjectGeometry", "Value" })
            {
                System.Reflection.PropertyInfo pi = t.GetProperty(prop);
                if (pi == null) continue;
                object v = pi.GetValue(mo, null);
                var vb = v as Rhino.Geometry.Brep;
                if (vb != null && vb.IsValid) { brep = vb; return true; }
                var vg = v as Rhino.Geometry.GeometryBase;
                if (vg != null)
                {
                    brep = vg as Rhino.Geometry.Brep;
                    if (brep != null && brep.IsValid) return true;
                    var vs = vg as Rhino.Geometry.Surface;
                    if (vs != null && vs.IsValid)
                    {
                        brep = Rhino.Geometry.Brep.CreateFromSurface(vs);
                        if (brep != null && brep.IsValid) return true;
                    }
                }
            }
            brep = null;
            return false;
        }

        /// <summary>
        /// Trims each string and drops null or blank items, so later Json lookups see only
        /// non-empty text.
        /// </summary>
        static List<string> ToStringList(IList<string> items)
        {
            var r = new List<string>();
            if (items == null) return r;
            for (int i = 0; i < items.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(items[i])) r.Add(items[i].Trim());
            }
            return r;
        }

        /// <summary>
        /// Scans every Json string in order and skips blank or unparsable ones. The first key
        /// accepted by JsonKey.Matches that carries a numeric value wins, so earlier strings take
        /// precedence over later ones.
        /// </summary>
        static bool TryJsonNumber(List<string> json, string key, out double value)
        {
            value = 0.0;
            if (json == null) return false;
            for (int i = 0; i < json.Count; i++)
            {
                Dictionary<string, HullJsonValue> dict;
                string err;
                if (string.IsNullOrWhiteSpace(json[i]) || !HullJsonSimple.TryParseObjectMerged(json[i], out dict, out err))
                    continue;
                foreach (KeyValuePair<string, HullJsonValue> kv in dict)
                {
                    if (!JsonKey.Matches(kv.Key, new[] { key })) continue;
                    if (kv.Value.TryGetDouble(out value, null, kv.Key)) return true;
                }
            }
            // Reset because a failed TryGetDouble may have written to value.
            value = 0.0;
            return false;
        }

        /// <summary>
        /// Returns 0 for a missing key. Callers treat 0 as absent.
        /// </summary>
        static double TryJsonCm(List<string> json, string key)
        {
            double v;
            if (!TryJsonNumber(json, key, out v)) return 0.0;
            return CmToMm(v);
        }

        /// <summary>
        /// Rail start factor 0..0.95 (default 0.7). Values with magnitude above 1 are read as percentages.
        /// </summary>
        static double TryJsonFactor(List<string> json, string key, double defaultVal)
        {
            double v;
            if (!TryJsonNumber(json, key, out v)) return defaultVal;
            // For example, 70 becomes 0.70, because it is divided by the 100 held in
            // AftGapDefaultMm. 120 becomes 1.2 and is then clamped to 0.95.
            if (Math.Abs(v) > 1.0) v /= AftGapDefaultMm;
            if (v < 0.0) v = 0.0;
            if (v > 0.95) v = 0.95;
            return v;
        }

        /// <summary>Json cm to mm (×10); values above 2000 are treated as already-mm.</summary>
        static double CmToMm(double value)
        {
            // For example, 45 cm returns 450 mm, while 2500 is returned unchanged. Note that 200
            // cm gives 2000 but 2001 cm would be kept as 2001.
            return Math.Abs(value) > 2000.0 ? value : value * OverlapMm;
        }
    }
}
