/*
 * Builds one shell plate from a Brep face by cutting closed, planar opening curves out of it, and
 * reports its area, centroid and weight as JSON rows. BuildOne runs the process: for each opening,
 * ProjectNearestLoop projects the curve onto the current shell, SplitOut keeps the largest piece
 * as the new shell, and BuildFlange can extrude a weld strip from the projected loop. Openings are
 * applied one after another, so each cut works on what the earlier cuts left. Results gather in a
 * ShellSurfaces object, and warnings go to an optional message list. BuildJdRowJson and
 * BuildJsSummaryJson turn one shell, or a weight-averaged set of shells, into invariant-culture
 * JSON text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino;
using Rhino.Geometry;
using RalvoNix.Common.Weights;

namespace RalvoNix.Structure
{
    // Turns a plating surface and optional sea-suction openings into a one-Item shell: built surfaces,
    // area, thickness and net area weight (kg), for StrSrf.
    public static class ShellSurfaceBuilder
    {
        /// <summary>
        /// If the removed pieces make up more than this share of the area before the cut, the
        /// opening only triggers a warning. For example, 3 m² kept and 4 m² removed gives 4/7 ≈
        /// 0.57, which warns.
        /// </summary>
        private const double SuspiciousCutoutFraction = 0.5;

        /// <summary>
        /// BuildRowJson writes this name when the caller's item is null or whitespace.
        /// </summary>
        public const string DefaultItemName = "Shell";

        // Active document's absolute tolerance, or 0.01 when there is no document.
        public static double ResolveTolerance()
        {
            var doc = RhinoDoc.ActiveDoc;
            return doc != null ? doc.ModelAbsoluteTolerance : 0.01;
        }

        public static double ResolveThickness(double thkMm)
        {
            // Model indexes Length as Thk/1000 (m), so Thk stays in mm; <= 0 means "not supplied" (no silent default).
            return thkMm > 0.0 ? thkMm : 0.0;
        }

        /// <summary>
        /// Same as the full overload with flangeMm 0, so no flange strips are built and the Flanges
        /// list stays empty.
        /// </summary>
        public static ShellSurfaces BuildOne(Brep face, IList<Curve> openings, double thkMm, double densKgM3,
            double tolerance, IList<string> messages)
        {
            return BuildOne(face, openings, thkMm, densKgM3, 0.0, false, tolerance, messages);
        }

        // Each opening cuts the shell; the removed patch goes to Cutouts. A flange strip is built only when flangeMm > 0.
        public static ShellSurfaces BuildOne(Brep face, IList<Curve> openings, double thkMm, double densKgM3,
            double flangeMm, bool flipFlange, double tolerance, IList<string> messages)
        {
            if (face == null || !face.IsValid)
            {
                Warn(messages, "No valid plating surface.");
                return null;
            }

            // Tolerance never goes below 0.01, so a document tolerance of 0.001 still uses 0.01
            // for the planarity, projection, join and split steps.
            double tol = Math.Max(tolerance, 0.01);

            var s = new ShellSurfaces();
            // Cuts are made on a duplicate, and `shell` is replaced after each successful cut, so
            // later openings project onto the already-holed plate.
            Brep shell = face.DuplicateBrep();

            if (openings != null)
            {
                for (int i = 0; i < openings.Count; i++)
                {
                    Curve open = openings[i];
                    if (open == null || !open.IsValid)
                        continue;

                    // The index is the opening's position in the caller's list, counting null and
                    // invalid entries, so messages point to the right input.
                    string tag = "Opening " + i.ToString(CultureInfo.InvariantCulture) + ": ";
                    if (!open.IsClosed)
                    {
                        Warn(messages, tag + "curve is not closed; skipped.");
                        continue;
                    }

                    Plane pl;
                    // The fitted plane supplies the normal that ProjectNearestLoop casts along,
                    // which is why non-planar curves are skipped.
                    if (!open.TryGetPlane(out pl, tol) || !pl.IsValid)
                    {
                        Warn(messages, tag + "curve is not planar, so it has no projection direction; skipped.");
                        continue;
                    }

                    Vector3d usedDir;
                    var loop = ProjectNearestLoop(shell, open, pl, tol, out usedDir);
                    if (loop == null)
                    {
                        Warn(messages, tag + "did not project onto the surface as a closed loop; skipped.");
                        continue;
                    }

                    Brep remainder;
                    List<Brep> removed;
                    if (!SplitOut(shell, loop, tol, out remainder, out removed))
                    {
                        Warn(messages, tag + "projected loop did not cut the surface (Brep.Split returned nothing); skipped.");
                        continue;
                    }

                    double removedArea = 0.0;
                    for (int k = 0; k < removed.Count; k++)
                        removedArea += AreaOf(removed[k]);
                    // Total is the area before this cut, taken as the kept piece plus every
                    // removed piece.
                    double totalArea = AreaOf(remainder) + removedArea;
                    if (totalArea > 0.0 && removedArea / totalArea > SuspiciousCutoutFraction)
                        Warn(messages, tag + "removed more than half the plate - check the curve is on the side of the hull you meant.");

                    // If the largest piece still has several faces, only face 0 is kept; if
                    // duplicating it fails, the multi-face remainder is used unchanged.
                    if (remainder.Faces.Count != 1)
                    {
                        Warn(messages, tag + "cut left " + remainder.Faces.Count.ToString(CultureInfo.InvariantCulture) +
                            " faces; only the first is kept and weighed.");
                        Brep single = remainder.Faces[0].DuplicateFace(false);
                        if (single != null && single.IsValid)
                            remainder = single;
                    }

                    // Optional weld flange strip (0 = no strip).
                    if (flangeMm > 0.0)
                    {
                        // The flange is built from `shell` before it is replaced by the remainder,
                        // so the normal is sampled on the uncut plating around the loop.
                        Brep flange = BuildFlange(shell, loop, flangeMm, flipFlange);
                        if (flange == null)
                            Warn(messages, tag + "flange could not be swept from the projected loop.");
                        // The flange is added even when it is null, so each Flanges entry lines up
                        // with the Openings entry added in the same pass.
                        s.Flanges.Add(flange);
                    }

                    // Each opening records its state only after a successful cut; skipped openings
                    // add nothing to Openings, OpeningVectors or Cutouts.
                    shell = remainder;
                    s.Openings.Add(loop);
                    s.OpeningVectors.Add(usedDir);
                    s.Cutouts.AddRange(removed);
                }
            }

            s.Shell = shell;
            // Area is divided by 1e6, which treats model units as millimetres: 2,000,000 mm²
            // becomes 2 m².
            s.AreaM2 = AreaOf(shell) / 1e6;
            s.ThicknessMm = ResolveThickness(thkMm);

            AreaMassProperties amp = AreaMassProperties.Compute(shell);
            // If mass properties cannot be computed, the CoG falls back to the world origin
            // instead of staying unset.
            s.CoG = amp != null ? amp.Centroid : Point3d.Origin;

            if (s.ThicknessMm <= 0.0)
                Warn(messages, "Thk not supplied (or <= 0); Weight is 0.");
            if (densKgM3 <= 0.0)
                Warn(messages, "Dens not supplied (or <= 0); Weight is 0.");
            // Weight is m² × metres of thickness × kg/m³. For example, 2 m² at 10 mm and 7850
            // kg/m³ gives 2 × 0.01 × 7850 = 157 kg. If either input is missing, WeightKg keeps its
            // default.
            if (s.ThicknessMm > 0.0 && densKgM3 > 0.0)
                s.WeightKg = s.AreaM2 * (s.ThicknessMm / 1000.0) * densKgM3;

            return s;
        }

        // Cast from BOTH sides along the ring's own plane normal, keep whichever hit is nearer to that plane's origin.
        public static Curve ProjectNearestLoop(Brep target, Curve loop, Plane plane, double tolerance, out Vector3d usedDirection)
        {
            usedDirection = Vector3d.Unset;
            if (target == null || loop == null || !plane.IsValid)
                return null;

            // The same 0.01 floor as BuildOne applies, because this method is public and can be
            // called directly.
            double tol = Math.Max(tolerance, 0.01);
            Vector3d normal = plane.Normal;
            // A zero-length normal cannot be unitized, so it gives null and usedDirection stays
            // Unset.
            if (!normal.Unitize())
                return null;

            Curve posHit = NearestClosedHit(target, loop, normal, plane.Origin, tol);
            Curve negHit = NearestClosedHit(target, loop, -normal, plane.Origin, tol);

            // A missing hit gives double.MaxValue, so it loses any comparison with a real hit.
            double posDist = DistanceToPlaneOrigin(posHit, plane.Origin);
            double negDist = DistanceToPlaneOrigin(negHit, plane.Origin);

            if (posHit == null && negHit == null)
                return null;
            // A tie goes to the positive normal. If only negHit exists, posDist is MaxValue and
            // the negative branch wins.
            if (negHit == null || posDist <= negDist)
            {
                usedDirection = normal;
                return posHit;
            }

            usedDirection = -normal;
            return negHit;
        }

        // Overload for callers that ignore usedDirection.
        public static Curve ProjectNearestLoop(Brep target, Curve loop, Plane plane, double tolerance)
        {
            Vector3d ignored;
            return ProjectNearestLoop(target, loop, plane, tolerance, out ignored);
        }

        private static Curve NearestClosedHit(Brep target, Curve loop, Vector3d dir, Point3d origin, double tolerance)
        {
            // The loop is projected along one direction only, so a hull can give hits on several
            // faces, which are joined and filtered below.
            var hits = Curve.ProjectToBrep(loop, target, dir, tolerance);
            if (hits == null || hits.Length == 0)
                return null;

            var valid = new List<Curve>();
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i] != null && hits[i].IsValid)
                    valid.Add(hits[i]);
            }
            if (valid.Count == 0)
                return null;

            // ProjectToBrep often returns many open segments; Split needs one closed ring.
            Curve[] joined = Curve.JoinCurves(valid, tolerance);
            if (joined == null)
                return null;

            Curve best = null;
            double bestDist = double.MaxValue;
            for (int i = 0; i < joined.Length; i++)
            {
                Curve c = joined[i];
                // Joined pieces that are still open cannot split a surface, so they are dropped;
                // only closed rings compete on distance.
                if (c == null || !c.IsValid || !c.IsClosed)
                    continue;

                // When several closed rings form, the one whose bounding-box centre is nearest the
                // opening's plane origin wins.
                double d = DistanceToPlaneOrigin(c, origin);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }
            return best;
        }

        private static double DistanceToPlaneOrigin(Curve c, Point3d origin)
        {
            if (c == null)
                return double.MaxValue;
            // The bounding-box centre stands in for the curve's position. This is cheap, but for a
            // curved ring the centre can lie off the curve.
            BoundingBox b = c.GetBoundingBox(false);
            if (!b.IsValid)
                return double.MaxValue;
            return b.Center.DistanceTo(origin);
        }

        // Ring extruded along the plating's inward normal (outward when flip) - the weld flange strip over the cut hole.
        public static Brep BuildFlange(Brep plating, Curve loop, double flangeMm, bool flip)
        {
            if (loop == null || !loop.IsValid || flangeMm <= 0.0)
                return null;

            Vector3d inward = InwardNormalAtMidpoint(plating, loop);
            if (!inward.IsValid)
                return null;

            Vector3d dir = flip ? -inward : inward;
            // The extrusion vector is flangeMm model units long, so a 50 mm flange gives a 50-unit
            // band when the model is in millimetres.
            Surface ext = Surface.CreateExtrusion(loop, dir * flangeMm);
            if (ext == null)
                return null;

            Brep band = ext.ToBrep();
            if (band == null || !band.IsValid)
                return null;

            return band;
        }

        // inward = opposite of the plating face's outward normal at the closest surface point to the ring midpoint.
        public static Vector3d InwardNormalAtMidpoint(Brep plating, Curve loop)
        {
            if (plating == null || plating.Faces.Count == 0 || loop == null || !loop.IsValid)
                return Vector3d.Unset;

            // The sample point sits halfway along the ring by arc length, not by parameter, so
            // uneven parameterisation does not shift it.
            Point3d mid = loop.PointAtNormalizedLength(0.5);
            BrepFace bestFace = null;
            double bestDist = double.MaxValue;
            double bestU = 0.0;
            double bestV = 0.0;

            // Every face is tested and the closest surface point wins, so the normal comes from
            // the face the ring actually lies on.
            for (int i = 0; i < plating.Faces.Count; i++)
            {
                BrepFace f = plating.Faces[i];
                double u;
                double v;
                if (f != null && f.ClosestPoint(mid, out u, out v))
                {
                    double d = f.PointAt(u, v).DistanceTo(mid);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestFace = f;
                        bestU = u;
                        bestV = v;
                    }
                }
            }

            if (bestFace == null)
                return Vector3d.Unset;

            Vector3d outward = bestFace.NormalAt(bestU, bestV);
            if (!outward.IsValid || !outward.Unitize())
                return Vector3d.Unset;

            // The code treats the surface normal as outward for a normally oriented face. For a
            // reversed face, the surface normal is taken as already pointing inward and is
            // returned as it is.
            return bestFace.OrientationIsReversed ? outward : -outward;
        }

        public static bool SplitOut(Brep shell, Curve loop, double tolerance,
            out Brep remainder, out List<Brep> removed)
        {
            remainder = null;
            removed = new List<Brep>();
            if (shell == null || loop == null)
                return false;

            var pieces = new List<Brep>();

            // A single-face shell is first split with BrepFace.Split, which returns one Brep with
            // extra faces. Each face is copied into its own Brep so the pieces can be weighed
            // separately.
            if (shell.Faces.Count == 1)
            {
                Brep one = shell.Faces[0].Split(new List<Curve> { loop }, tolerance);
                if (one != null && one.Faces.Count >= 2)
                {
                    for (int i = 0; i < one.Faces.Count; i++)
                    {
                        Brep f = one.Faces[i].DuplicateFace(false);
                        if (f != null && f.IsValid)
                            pieces.Add(f);
                    }
                }
            }

            // This fallback handles multi-face shells and the case where the face split produced
            // fewer than two valid pieces.
            if (pieces.Count < 2)
            {
                Brep[] parts = shell.Split(new List<Curve> { loop }, tolerance);
                if (parts == null || parts.Length < 2)
                    return false;

                // Any single piece from the face-split attempt is discarded so Brep.Split's result
                // is not mixed with it.
                pieces.Clear();
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i] != null && parts[i].IsValid)
                        pieces.Add(parts[i]);
                }
            }

            if (pieces.Count < 2)
                return false;

            // The largest piece is kept as the plate, and everything else counts as cut out.
            // Pieces of 9.5 and 0.5 keep 9.5. On equal areas the first piece wins because the test
            // is strictly greater.
            int bestIdx = -1;
            double bestArea = -1.0;
            for (int i = 0; i < pieces.Count; i++)
            {
                double a = AreaOf(pieces[i]);
                if (a > bestArea)
                {
                    bestArea = a;
                    bestIdx = i;
                }
            }

            if (bestIdx < 0)
                return false;

            remainder = pieces[bestIdx];
            for (int i = 0; i < pieces.Count; i++)
            {
                if (i != bestIdx)
                    removed.Add(pieces[i]);
            }

            return remainder != null && remainder.IsValid;
        }

        public static double AreaOf(Brep b)
        {
            if (b == null || !b.IsValid)
                return 0.0;
            // An invalid or non-positive area counts as 0, so bad pieces never reduce the totals.
            double a = b.GetArea();
            return a > 0.0 ? a : 0.0;
        }

        // One shell => one row.
        public static string BuildJdRowJson(ShellSurfaces s, string item, string material)
        {
            // A null shell gives an empty string rather than a row with zeros.
            if (s == null)
                return "";
            return BuildRowJson(item, s.WeightKg, s.CoG, FormatModel(material, s.ThicknessMm), s.ThicknessMm, s.AreaM2);
        }

        // All shells => one summary row. Material rides on Model only.
        public static string BuildJsSummaryJson(IEnumerable<ShellSurfaces> all, string item, string material,
            IList<string> messages)
        {
            // The summary runs in one pass: it sums weight and area, weights the CoG sums by mass,
            // and compares each thickness against the first non-null shell.
            double totalW = 0.0;
            double totalA = 0.0;
            double thk = 0.0;
            double sx = 0.0, sy = 0.0, sz = 0.0;
            int n = 0;
            bool thkMixed = false;

            if (all != null)
            {
                foreach (var s in all)
                {
                    if (s == null) continue;
                    n++;
                    totalW += s.WeightKg;
                    totalA += s.AreaM2;
                    if (n == 1)
                        thk = s.ThicknessMm;
                    else if (Math.Abs(s.ThicknessMm - thk) > 1e-6)
                        thkMixed = true;

                    // Shells with no weight or an invalid CoG still add area but leave the CoG
                    // untouched. For example, 100 kg at x=0 and 300 kg at x=4000 give x =
                    // 1,200,000 / 400 = 3000.
                    if (s.CoG.IsValid && s.WeightKg > 0.0)
                    {
                        sx += s.CoG.X * s.WeightKg;
                        sy += s.CoG.Y * s.WeightKg;
                        sz += s.CoG.Z * s.WeightKg;
                    }
                }
            }

            if (n == 0)
            {
                Warn(messages, "No plating surfaces built; Js not produced.");
                return "";
            }
            if (thkMixed)
                Warn(messages, "Surfaces have different thicknesses; Js Length shows the first.");

            // With zero total weight there is nothing to average, so the origin is written instead
            // of dividing by zero.
            Point3d cog = totalW > 0.0
                ? new Point3d(sx / totalW, sy / totalW, sz / totalW)
                : Point3d.Origin;
            if (totalW <= 0.0)
                Warn(messages, "Thk or Dens missing; Js Weight and CoG are 0.");

            return BuildRowJson(item, totalW, cog, FormatModel(material, thk), thk, totalA);
        }

        private static string FormatModel(string material, double thkMm)
        {
            // The "0.#" format keeps at most one decimal: 12.0 becomes "12mm" and 12.5 becomes
            // "12.5mm". A thickness of zero or less gives no text.
            string thkText = thkMm > 0.0
                ? thkMm.ToString("0.#", CultureInfo.InvariantCulture) + "mm"
                : "";
            // Model joins the trimmed material and thickness with a space, such as "Steel 12mm",
            // or uses whichever one is present, or is empty.
            string matTrim = (material ?? "").Trim();
            if (matTrim.Length > 0 && thkText.Length > 0)
                return matTrim + " " + thkText;
            if (matTrim.Length > 0)
                return matTrim;
            return thkText;
        }

        private static string BuildRowJson(string item, double weightKg, Point3d cog, string model,
            double thkMm, double areaM2)
        {
            // A non-blank item name is trimmed before writing.
            string itemOut = string.IsNullOrWhiteSpace(item) ? DefaultItemName : item.Trim();
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"Item\": ").Append(JsonString(itemOut)).Append(",\n");
            // The JSON is built by hand with fixed decimal places and invariant culture, so a
            // comma-decimal locale cannot break the number syntax.
            sb.Append("  \"Weight\": ").Append(weightKg.ToString("0.00", CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"CoG\": ").Append(LedgerCog.FromMillimetres(cog)).Append(",\n");
            sb.Append("  \"Model\": ").Append(JsonString(model)).Append(",\n");
            // Length is thickness in metres with six decimals: 12 mm becomes 0.012000.
            sb.Append("  \"Length\": ").Append((thkMm / 1000.0).ToString("0.000000", CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"Area\": ").Append(areaM2.ToString("0.000", CultureInfo.InvariantCulture)).Append("\n");
            sb.Append("}");
            return sb.ToString();
        }

        private static string JsonString(string s)
        {
            if (s == null) s = "";
            var sb = new StringBuilder();
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        private static void Warn(IList<string> messages, string text)
        {
            // With a null message list, or empty text, the warning is dropped, so callers may pass
            // null to ignore warnings.
            if (messages != null && !string.IsNullOrEmpty(text))
                messages.Add(text);
        }
    }
}
