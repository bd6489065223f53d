/*
 * Cuts a boat hull Brep with a cambered surface built from a drawn transom profile and keeps the
 * forward piece, where forward means lower X and aft means higher X. Apply is the only public
 * entry point: it checks the inputs, flattens and validates the profile, lofts the cutter, splits
 * every named panel, then clips the hull through a chain of fallbacks (surface split, boolean
 * difference, boolean split, re-join of the trimmed panels), and finally builds the transom face
 * and refreshes stale panels from the trimmed hull. The NamedPanelList is shared mutable state:
 * panels are replaced in place, the cutter is stored under TrnTrim and the transom under Transom,
 * so each later step sees what the earlier steps wrote. Progress and failures are reported as text
 * lines in the optional messages list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoCommand = Rhino.Commands.Command;
using RhinoResult = Rhino.Commands.Result;

namespace RalvoNix.HullFairing
{
    public static class HullProfileTrim
    {
        /// <summary>
        /// Number of transverse stations sampled along the profile for the cutter loft. Stations
        /// sit at equal steps of the curve parameter, i/23 of the domain for i = 0..23, so the
        /// first and last stations lie on the curve ends.
        /// </summary>
        const int DefaultStationCount = 24;

        /// <summary>
        /// Tolerance on centroid X below which PickBowPiece treats two pieces as level and decides
        /// between them by volume instead.
        /// </summary>
        const double PointTol = 1.490116119385e-08;

        /// <summary>
        /// Factors applied to the model tolerance when a split, intersection or join fails and is
        /// retried. With a tolerance of 0.01 the attempts run 0.01, 0.02, 0.05 … 10. Loops stop at
        /// the first factor that gives a usable result, so the tightest tolerance that works wins.
        /// </summary>
        static readonly double[] SplitTolMultipliers = new double[] { 1, 2, 5, 10, 25, 50, 100, 250, 500, 1000 };

        /// <summary>
        /// Returns Skipped with the input hull untouched when no usable profile is given or the
        /// hull cannot be trimmed, Failed with a null hull when a trim was attempted but could not
        /// finish, and Applied with the bow piece, cutter and transom otherwise. allowOpenShell
        /// relaxes the closed-solid requirement at every stage; demihullTopLiftMm only has an
        /// effect together with it.
        /// </summary>
        public static ProfileTrimResult Apply(
            Brep hull,
            bool hullWasValid,
            Curve transomProfile,
            double transomCamberPct,
            double boaMm,
            NamedPanelList panels,
            NamedCurveList curves,
            IList<string> messages,
            bool allowOpenShell = false,
            double demihullTopLiftMm = 0.0)
        {
            // A missing or invalid profile means no trim was asked for, so the hull passes through
            // without any message.
            if (transomProfile == null || !transomProfile.IsValid)
            {
                return Skipped(hull, hullWasValid);
            }

            if (hull == null || !hull.IsValid)
            {
                if (messages != null)
                {
                    messages.Add("Profile trim: transom curve supplied but hull is missing — trim skipped.");
                }

                return Skipped(hull, hullWasValid);
            }

            // Without the open-shell option the input must have been reported valid and be a
            // closed solid, because the later stages insist on a solid bow piece in that mode.
            if (!allowOpenShell && (!hullWasValid || !hull.IsSolid))
            {
                if (messages != null)
                {
                    messages.Add("Profile trim: transom curve supplied but hull is not a closed solid — trim skipped.");
                }

                return Skipped(hull, hullWasValid);
            }

            if (allowOpenShell && !hull.IsSolid && messages != null)
            {
                messages.Add("Profile trim: Jsym/open shell — trimming without requiring a closed solid.");
            }

            // Falls back to 0.01 when no Rhino document is active. Every later tolerance, retry
            // step, join gap and margin is scaled from this one value.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            // The converted BOA must exceed the model tolerance; it sets the minimum cutter
            // half-width and, with the camber percentage, the camber offset.
            double boaMmPositive = HullCurveBuilder.PrincipalToMm(boaMm);
            if (boaMmPositive <= tolerance)
            {
                if (messages != null)
                {
                    messages.Add("Profile trim failed: BOA must be positive.");
                }

                return Failed();
            }

            // The hull's bounding box is the reference frame for the bow/stern decisions further
            // down: its X extent is the hull length behind the percentage margins in IsSternScrap,
            // IsLikelyBowPiece and BuildAftCutterSolid.
            BoundingBox hullBb = hull.GetBoundingBox(true);
            if (!hullBb.IsValid)
            {
                if (messages != null)
                {
                    messages.Add("Profile trim failed: hull bounding box is invalid.");
                }

                return Failed();
            }

            Curve profile;
            double clY;

            // Projection and validation report bad input by throwing InvalidOperationException;
            // the catch turns that into a Failed result with the exception text added to the
            // messages.
            try
            {
                profile = ProjectToConstantYPlane(transomProfile, out clY);
                // Validation runs on the projected copy, so the X-overlap and elevation checks see
                // the curve as it lies in the constant-Y plane.
                ValidateProfile(profile, hull, hullBb, boaMmPositive, tolerance, messages, allowOpenShell);
            }
            catch (Exception ex)
            {
                if (messages != null)
                {
                    messages.Add("Profile trim failed: " + ex.Message);
                }

                return Failed();
            }

            if (messages != null)
            {
                messages.Add(
                    "Profile trim: transom centreline at Y = " + clY.ToString("F1")
                    + " mm (mean of curve; plane parallel to XZ).");
            }

            // Example: BOA 2000 gives boaHalf 1000. The half-beam actually used can be larger when
            // the hull or a panel reaches further from the centreline Y, plus a padding of at
            // least 50.
            double boaHalf = boaMmPositive * 0.5;
            double halfB = ComputeCutterHalfBeam(clY, boaHalf, hullBb, panels, tolerance);
            if (messages != null)
            {
                messages.Add(
                    "Profile trim: cutter Y = " + clY.ToString("F1")
                    + " ± " + halfB.ToString("F1")
                    + " mm (max |Y| from hull/panels; BOA/2 was " + boaHalf.ToString("F1") + " mm).");
            }

            // Camber offset in X. Example: TrnC% 4 with BOA 2000 gives dX = 0.04 × 1000 = 40, so
            // each station's middle control point moves 40 aft and both ends move 40 forward, 80
            // in all between centre and sides. Zero gives a cutter with no camber; a negative
            // percentage reverses the direction of the camber.
            double dX = (transomCamberPct / 100.0) * boaHalf;
            Brep cutter;
            Curve trimCenterline = null;
            Curve trimControlRail = null;
            Curve trimPortRail = null;
            Curve trimStarboardRail = null;

            try
            {
                cutter = BuildCamberedCutter(
                    profile,
                    halfB,
                    dX,
                    tolerance,
                    messages,
                    out trimCenterline,
                    out trimControlRail,
                    out trimPortRail,
                    out trimStarboardRail);
                // Checked right after building, before any panel is touched, so a cutter that does
                // not pass through the drawn curve fails the trim without changing the panel list.
                VerifyCentrelineOnSurface(profile, cutter, tolerance, messages);
            }
            catch (Exception ex)
            {
                if (messages != null)
                {
                    messages.Add("Profile trim failed: cutter — " + ex.Message);
                }

                return Failed();
            }

            // The cutter is stored as panel TrnTrim before the panels are split; TrimNamedPanels,
            // TryRejoinTrimmedPanels and SyncNamedPanelsFromTrimmedHull skip that name, so the
            // cutter is never split by itself or joined in as hull skin.
            panels?.Add("TrnTrim", cutter);

            if (messages != null)
            {
                messages.Add(
                    "Profile trim: TrnC%=" + transomCamberPct.ToString("G")
                    + ", dX=" + dX.ToString("F1") + " mm, BOA=" + boaMmPositive.ToString("F1") + " mm.");
            }

            BoundingBox cutterBb = cutter.GetBoundingBox(true);
            // Every named panel is split first and replaced in the list by its bow piece. The
            // return value is true only when the Transom panel itself was cut, which later decides
            // whether its kept piece may be merged into the new transom.
            bool transomRebuilt = TrimNamedPanels(panels, cutter, hullBb, cutterBb, tolerance, messages);

            Curve topClosingCurve = null;
            // Only for open demihulls with a positive lift. The topside panels looked up here have
            // already been split above, and the Shell_U names are tried when the Topside ones are
            // absent; the curve built from them becomes the upper boundary of the transom face and
            // is also published as TrnTop.
            if (allowOpenShell && demihullTopLiftMm > 0.0)
            {
                Brep topsideS = FindPanel(panels, "Topside_S") ?? FindPanel(panels, "Shell_U_S");
                Brep topsideP = FindPanel(panels, "Topside_P") ?? FindPanel(panels, "Shell_U_P");
                topClosingCurve = HullTransomBuilder.BuildDemihullTopClosingCurve(
                    topsideS,
                    topsideP,
                    demihullTopLiftMm,
                    tolerance,
                    messages,
                    cutter);
                if (topClosingCurve != null && topClosingCurve.IsValid)
                {
                    curves?.Add("TrnTop", topClosingCurve);
                }
            }

            // The hull is clipped directly first. When that gives nothing usable, or an open piece
            // where a solid is required, the bow is rebuilt instead by joining the panels that
            // TrimNamedPanels already cut.
            Brep hullTrimmed = TryClipHull(hull, cutter, hullBb, cutterBb, tolerance, messages, allowOpenShell);
            if (hullTrimmed == null || !hullTrimmed.IsValid || (!allowOpenShell && !hullTrimmed.IsSolid))
            {
                hullTrimmed = TryRejoinTrimmedPanels(panels, hullBb, cutterBb, tolerance, messages, allowOpenShell);
            }
            if (hullTrimmed == null || !hullTrimmed.IsValid || (!allowOpenShell && !hullTrimmed.IsSolid))
            {
                if (messages != null)
                {
                    messages.Add(
                        allowOpenShell
                            ? "Profile trim failed: could not split the demihull with the cambered cutter."
                            : "Profile trim failed: could not split the hull with the cambered cutter and keep a closed bow solid.");
                }

                return Failed();
            }

            if (allowOpenShell && !hullTrimmed.IsSolid && messages != null)
            {
                messages.Add("Profile trim: bow shell retained (open demihull — not a closed solid).");
            }

            // The transom is the part of the cutter lying inside the original hull, bounded on top
            // by the closing curve when one was built. If that fails, the face of the trimmed hull
            // with the most aft centroid is taken instead.
            Brep trimTransom = TrimCutterToHull(cutter, hull, hullTrimmed, tolerance, topClosingCurve);
            if (trimTransom == null || !trimTransom.IsValid)
            {
                trimTransom = TryExtractTrimTransom(hullTrimmed, cutter, tolerance);
            }

            // The bow is passed for merging only when the old Transom panel was itself split and
            // the shell is open. Otherwise MergeKeptFlatTransom receives a null bow, returns null,
            // and the new cutter face replaces the transom outright.
            ReplaceNamedTransom(panels, trimTransom, transomRebuilt && allowOpenShell ? hullTrimmed : null, tolerance, messages);
            // Runs after the transom is replaced and skips Transom and TrnTrim; any other panel
            // that still reaches aft of the trimmed hull is swapped for a matching face taken from
            // it.
            SyncNamedPanelsFromTrimmedHull(panels, hullTrimmed, tolerance, messages);

            if (messages != null)
            {
                messages.Add(
                    hullTrimmed.IsSolid
                        ? "Profile trim: bow solid retained (centroid X selection)."
                        : "Profile trim: bow shell retained (centroid X selection).");
            }

            // IsValid is true for a closed-solid trim and carries the caller's hullWasValid flag
            // for open shells. TrimTransom prefers whatever is now stored as Transom, which may be
            // the merged panel, over the raw cutter face.
            return new ProfileTrimResult
            {
                Status = ProfileTrimStatus.Applied,
                Hull = hullTrimmed,
                IsValid = allowOpenShell ? hullWasValid : true,
                Cutter = cutter,
                TrimTransom = FindPanel(panels, "Transom") ?? trimTransom,
            };
        }

        /// <summary>
        /// Cambered transom cutter along the drawn curve: each station is a degree-2 transverse curve
        /// (port → cambered mid → starboard), the mid point shifted +dX and the sides −dX in X.
        /// Falls back to a Loose three-rail loft when the station loft fails.
        /// </summary>
        static Brep BuildCamberedCutter(
            Curve original,
            double halfB,
            double dX,
            double tolerance,
            IList<string> messages,
            out Curve centreline,
            out Curve controlRail,
            out Curve portRail,
            out Curve starboardRail)
        {
            // Rails: the centreline is the profile itself, the control rail sits at +dX, and the
            // port and starboard rails at −dX and ∓halfB in Y. They are returned through the out
            // parameters on both paths but are only lofted in the fallback.
            centreline = original.DuplicateCurve();
            controlRail = original.DuplicateCurve();
            controlRail.Transform(Transform.Translation(dX, 0.0, 0.0));

            portRail = original.DuplicateCurve();
            portRail.Transform(Transform.Translation(-dX, -halfB, 0.0));

            starboardRail = original.DuplicateCurve();
            starboardRail.Transform(Transform.Translation(-dX, halfB, 0.0));

            List<Curve> stations = new List<Curve>(DefaultStationCount);
            Interval domain = original.Domain;
            // Each station is a three-point degree-2 NURBS curve across the beam, so it passes
            // through its port and starboard points but not through the middle control point.
            // Example with halfB 1050 and dX 40 at baseline (5000, 0, 300): port (4960, −1050,
            // 300), mid (5040, 0, 300), starboard (4960, 1050, 300). At the curve's middle
            // parameter the point is 0.25·port + 0.5·mid + 0.25·starboard = (5000, 0, 300), which
            // puts the cutter's centreline exactly on the drawn profile.
            for (int i = 0; i < DefaultStationCount; i++)
            {
                double t = domain.ParameterAt(i / (double)(DefaultStationCount - 1));
                Point3d baseline = original.PointAt(t);
                Point3d port = new Point3d(baseline.X - dX, baseline.Y - halfB, baseline.Z);
                Point3d mid = new Point3d(baseline.X + dX, baseline.Y, baseline.Z);
                Point3d starboard = new Point3d(baseline.X - dX, baseline.Y + halfB, baseline.Z);
                Curve station = NurbsCurve.Create(false, 2, new[] { port, mid, starboard });
                if (station == null || !station.IsValid)
                {
                    throw new InvalidOperationException(
                        "Degree-2 transom station failed at profile parameter " + t.ToString("G") + ".");
                }

                stations.Add(station);
            }

            // The stations are lofted as an open Normal loft; the first result is accepted when it
            // is non-null and valid.
            Brep[] loft = Brep.CreateFromLoft(
                stations,
                Point3d.Unset,
                Point3d.Unset,
                LoftType.Normal,
                closed: false);
            if (loft != null
                && loft.Length > 0
                && loft[0] != null
                && loft[0].IsValid)
            {
                if (messages != null)
                {
                    messages.Add(
                        "Profile trim: cutter lofted from " + DefaultStationCount
                        + " degree-2 transverse stations.");
                }

                return loft[0];
            }

            if (messages != null)
            {
                messages.Add("Profile trim: station loft failed — falling back to Loose three-rail loft.");
            }

            // In this fallback the side rails are passed through
            // HullSurfaceBuilder.AlignCurveDirection against the control rail before the Loose
            // loft. The middle rail here is the +dX copy rather than the profile, and
            // VerifyCentrelineOnSurface afterwards measures how far the resulting surface lies
            // from the drawn curve.
            portRail = HullSurfaceBuilder.AlignCurveDirection(controlRail, portRail);
            starboardRail = HullSurfaceBuilder.AlignCurveDirection(controlRail, starboardRail);

            return HullSurfaceBuilder.MultiRailLoft(
                new List<Curve> { portRail, controlRail, starboardRail },
                LoftType.Loose,
                "TrnTrim");
        }

        /// <summary>
        /// Samples the profile at 33 equal parameter steps, ends included, and measures each
        /// sample's distance to the closest point on the cutter. It throws when the largest
        /// distance exceeds max(50 × tolerance, 1), which is 1 with a tolerance of 0.01. The
        /// largest X-only difference is reported in the message but never tested.
        /// </summary>
        static void VerifyCentrelineOnSurface(
            Curve original,
            Brep cutter,
            double tolerance,
            IList<string> messages)
        {
            const int sampleCount = 33;
            double maxDist = 0.0;
            double maxDx = 0.0;
            for (int i = 0; i <= sampleCount - 1; i++)
            {
                double t = original.Domain.ParameterAt(i / (double)(sampleCount - 1));
                Point3d p = original.PointAt(t);
                Point3d onCutter = cutter.ClosestPoint(p);
                double dist = p.DistanceTo(onCutter);
                double dx = Math.Abs(p.X - onCutter.X);
                if (dist > maxDist)
                    maxDist = dist;
                if (dx > maxDx)
                    maxDx = dx;
            }

            double limit = Math.Max(tolerance * 50.0, 1.0);
            if (maxDist > limit)
            {
                throw new InvalidOperationException(
                    "Transom cutter centreline does not lie on the input curve (max distance "
                    + maxDist.ToString("F2") + " mm, limit " + limit.ToString("F2") + " mm).");
            }

            if (messages != null)
            {
                messages.Add(
                    "Profile trim: centreline on input curve (maxDist="
                    + maxDist.ToString("F3") + " mm, maxDx=" + maxDx.ToString("F3") + " mm).");
            }
        }

        /// <summary>
        /// Replaces each valid panel except TrnTrim with its bow piece. Null or invalid panels are
        /// skipped and counted neither as split nor as unchanged; an empty or missing list returns
        /// false at once.
        /// </summary>
        static bool TrimNamedPanels(
            NamedPanelList panels,
            Brep cutter,
            BoundingBox hullBox,
            BoundingBox cutterBox,
            double tolerance,
            IList<string> messages)
        {
            bool transomRebuilt = false;
            if (panels == null || panels.Panels.Count == 0)
            {
                return transomRebuilt;
            }

            int trimmed = 0;
            int unchanged = 0;
            for (int i = 0; i < panels.Panels.Count; i++)
            {
                string name = panels.Names[i];
                if (string.Equals(name, "TrnTrim", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Brep panel = panels.Panels[i];
                if (panel == null || !panel.IsValid)
                {
                    continue;
                }

                // A null result means every split strategy missed or found no forward piece; the
                // panel stays as it was and counts as unchanged.
                Brep part = TrySplitPanelKeepBow(panel, cutter, hullBox, cutterBox, tolerance);
                if (part == null)
                {
                    unchanged++;
                    continue;
                }

                panels.Panels[i] = part;
                trimmed++;
                if (string.Equals(name, "Transom", StringComparison.OrdinalIgnoreCase))
                {
                    transomRebuilt = true;
                }
            }

            if (messages != null)
            {
                messages.Add(
                    "Profile trim: " + trimmed + " panel(s) split to bow piece"
                    + (unchanged > 0 ? "; " + unchanged + " unchanged (no split hit)." : "."));
            }

            return transomRebuilt;
        }

        /// <summary>
        /// Joins the kept piece of the old flat transom with the new cutter face into one transom,
        /// provided the old piece does not extend aft of the bow and has a meaningful area.
        /// </summary>
        static Brep MergeKeptFlatTransom(Brep remnant, Brep trimTransom, Brep bow, double tolerance)
        {
            // Without a valid old transom piece and a valid bow there is nothing to merge, and the
            // caller uses the cutter face alone.
            if (remnant == null || !remnant.IsValid || bow == null || !bow.IsValid)
            {
                return null;
            }

            // When the old panel is already the very same object as the new transom face, there is
            // no separate remnant to add.
            if (ReferenceEquals(remnant, trimTransom))
            {
                return null;
            }

            BoundingBox remBB = remnant.GetBoundingBox(true);
            BoundingBox bowBB = bow.GetBoundingBox(true);
            if (!remBB.IsValid || !bowBB.IsValid)
            {
                return null;
            }

            // The kept old-transom piece must not extend aft of the kept bow.
            double eps = Math.Max(tolerance * 10.0, 1.0);
            // Example: with a tolerance of 0.01, eps = max(0.1, 1) = 1, so the old piece may reach
            // at most 1 beyond the bow's aft end in X.
            if (remBB.Max.X > bowBB.Max.X + eps)
            {
                return null;
            }

            // Pieces under 1000 model area units are treated as slivers and not merged.
            AreaMassProperties am = AreaMassProperties.Compute(remnant);
            if (am == null || am.Area < 1000.0)
            {
                return null;
            }

            // Both inputs are duplicated before joining, with a join gap of max(10 × tolerance,
            // 0.1). Only a single joined result counts; two separate pieces mean they did not
            // share an edge.
            Brep[] joined = Brep.JoinBreps(new[] { remnant.DuplicateBrep(), trimTransom.DuplicateBrep() },
                Math.Max(tolerance * 10.0, 0.1));
            return joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid
                ? joined[0]
                : null;
        }

        /// <summary>
        /// Stores the new transom under Transom: appended when no such entry exists, otherwise
        /// replacing the existing entry with the merged Brep when MergeKeptFlatTransom succeeds and
        /// with the cutter face alone when it does not. A null or invalid trimTransom leaves the
        /// list unchanged.
        /// </summary>
        static void ReplaceNamedTransom(
            NamedPanelList panels,
            Brep trimTransom,
            Brep bow = null,
            double tolerance = 0.01,
            IList<string> messages = null)
        {
            if (panels == null || trimTransom == null || !trimTransom.IsValid)
            {
                return;
            }

            int idx = panels.Names.IndexOf("Transom");
            Brep oldTransom = idx >= 0 ? panels.Panels[idx] : null;
            Brep merged = MergeKeptFlatTransom(oldTransom, trimTransom, bow, tolerance);
            if (merged != null && messages != null)
            {
                // merged can only be non-null when an old transom existed, so its box is available
                // for the message.
                BoundingBox oldBB = oldTransom.GetBoundingBox(true);
                messages.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Profile trim: transom = cutter face + the old flat transom below the cut (kept piece X {0:F0}..{1:F0}, Z {2:F0}..{3:F0}).",
                    oldBB.Min.X, oldBB.Max.X, oldBB.Min.Z, oldBB.Max.Z));
            }

            if (idx < 0)
            {
                panels.Add("Transom", trimTransom);
            }
            else
            {
                panels.Panels[idx] = merged ?? trimTransom;
            }
        }

        /// <summary>
        /// Three strategies in order, the first usable result wins: a whole-Brep split retried
        /// across all tolerance factors, then per-face trimming, then direct splitting of a single
        /// planar face. A split giving fewer than two pieces counts as a miss, as does one where
        /// PickBowPiece finds no valid piece.
        /// </summary>
        static Brep TrySplitPanelKeepBow(
            Brep panel,
            Brep cutter,
            BoundingBox hullBox,
            BoundingBox cutterBox,
            double tolerance)
        {
            foreach (double mul in SplitTolMultipliers)
            {
                double tol = tolerance * mul;
                Brep[] pieces;
                try
                {
                    // Exceptions from Split are treated like a failed attempt so the next, looser
                    // tolerance is tried.
                    pieces = panel.Split(cutter, tol);
                }
                catch
                {
                    continue;
                }

                if (pieces == null || pieces.Length < 2)
                {
                    continue;
                }

                Brep bow = PickBowPiece(pieces, hullBox, cutterBox, cutter);
                if (bow != null && bow.IsValid)
                {
                    return bow;
                }
            }

            return TryTrimPanelFacesKeepBow(panel, cutter, hullBox, cutterBox, tolerance)
                ?? TrySplitPlanarPanelKeepBow(panel, cutter, hullBox, cutterBox, tolerance);
        }

        /// <summary>
        /// For a single planar face, split the face directly with the curves where the cutter meets
        /// the face's plane, since Brep.Split is unreliable for this case.
        /// </summary>
        static Brep TrySplitPlanarPanelKeepBow(
            Brep panel,
            Brep cutter,
            BoundingBox hullBox,
            BoundingBox cutterBox,
            double tolerance)
        {
            // Only single-face panels are handled; a multi-face panel returns null here.
            if (panel == null || panel.Faces.Count != 1 || cutter == null)
            {
                return null;
            }

            BrepFace face = panel.Faces[0];
            // The planarity tolerance is at least 0.01 even when the model tolerance is finer.
            double planarTol = Math.Max(tolerance, 0.01);
            if (!face.IsPlanar(planarTol) || !face.TryGetPlane(out Plane plane, planarTol))
            {
                return null;
            }

            // The cut curves are where the cutter meets the face's plane; without any there is
            // nothing to split with.
            if (!Intersection.BrepPlane(cutter, plane, planarTol, out Curve[] cutPlanar, out _)
                || cutPlanar == null
                || cutPlanar.Length == 0)
            {
                return null;
            }

            foreach (double mul in SplitTolMultipliers)
            {
                double tol = tolerance * mul;
                Brep parts;
                try
                {
                    // face.Split returns one Brep holding the split faces; each face is duplicated
                    // into its own Brep so PickBowPiece can rank them separately, passing the
                    // cutter for its tie-break.
                    parts = face.Split(cutPlanar, tol);
                }
                catch
                {
                    continue;
                }

                if (parts == null || parts.Faces.Count < 2)
                {
                    continue;
                }

                List<Brep> pieces = new List<Brep>(parts.Faces.Count);
                foreach (BrepFace part in parts.Faces)
                {
                    Brep dup = part.DuplicateFace(duplicateMeshes: false);
                    if (dup != null && dup.IsValid)
                    {
                        pieces.Add(dup);
                    }
                }

                Brep bow = PickBowPiece(pieces, hullBox, cutterBox, cutter);
                if (bow != null && bow.IsValid)
                {
                    return bow;
                }
            }

            // Last resort: rebuild the bow piece as one closed planar Brep out of the kept portion of
            // the naked-edge loop plus the matching cut-curve piece.
            return RebuildPlanarBowPiece(panel, cutPlanar, cutter, tolerance);
        }

        /// <summary>
        /// Builds a single closed planar piece out of the bow part of the panel's naked-edge loop
        /// between two cut/loop intersections, joined with the cut curve between them.
        /// </summary>
        static Brep RebuildPlanarBowPiece(Brep panel, Curve[] cuts, Brep cutter, double tolerance)
        {
            // Works with a tolerance of at least 0.01; the edge join and the closing join use 10
            // times that, 0.1 at the default.
            double tol = Math.Max(tolerance, 0.01);
            // Only outer naked edges are used; joined, they must form exactly one closed loop,
            // otherwise no rebuild is attempted.
            Curve[] edges = panel.DuplicateNakedEdgeCurves(nakedOuter: true, nakedInner: false);
            Curve[] joined = Curve.JoinCurves(edges, tol * 10.0);
            if (joined == null || joined.Length != 1 || !joined[0].IsClosed)
            {
                return null;
            }

            Curve loop = joined[0];
            foreach (Curve cutCurve in cuts)
            {
                // Each cut curve is tried in turn; only one that crosses the loop exactly twice
                // can cut the loop into one arc to keep and one to drop.
                CurveIntersections events = Intersection.CurveCurve(loop, cutCurve, tol, tol);
                if (events == null || events.Count != 2)
                {
                    continue;
                }

                Curve[] loopParts = loop.Split(new[] { events[0].ParameterA, events[1].ParameterA });
                if (loopParts == null || loopParts.Length != 2)
                {
                    continue;
                }

                // Keep the loop part whose midpoint lies furthest forward of the cutter.
                Curve loopPiece = null;
                // The arc whose length midpoint has the lowest AftOfCutter value is kept, and that
                // value must be negative, meaning forward of the cutter. Example: midpoints at
                // −300 and +250 keep the −300 arc; values of 0 (no crossing found) or above skip
                // this cut curve.
                double lowestAftOverhang = double.MaxValue;
                foreach (Curve part in loopParts)
                {
                    double overhang = AftOfCutter(part.PointAtNormalizedLength(0.5), cutter);
                    if (overhang < lowestAftOverhang)
                    {
                        lowestAftOverhang = overhang;
                        loopPiece = part;
                    }
                }

                if (loopPiece == null || lowestAftOverhang >= 0.0)
                {
                    continue;
                }

                // ParameterB values lie on the cut curve; ordering them lets Trim return the
                // stretch between the two loop crossings, the chord that closes the kept arc.
                double a = Math.Min(events[0].ParameterB, events[1].ParameterB);
                double b = Math.Max(events[0].ParameterB, events[1].ParameterB);
                Curve cutPiece = cutCurve.Trim(a, b);
                if (cutPiece == null)
                {
                    continue;
                }

                // Arc and chord must join into one closed curve, and that curve must give exactly
                // one valid planar Brep.
                Curve[] closing = Curve.JoinCurves(new[] { loopPiece, cutPiece }, tol * 10.0);
                if (closing == null || closing.Length != 1 || !closing[0].IsClosed)
                {
                    continue;
                }

                Brep[] planar = Brep.CreatePlanarBreps(closing[0], tol);
                if (planar != null && planar.Length == 1 && planar[0] != null && planar[0].IsValid)
                {
                    return planar[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Trims each face of the panel separately, keeps the bow sub-face where a face is cut,
        /// and joins the kept faces back together.
        /// </summary>
        static Brep TryTrimPanelFacesKeepBow(
            Brep panel,
            Brep cutter,
            BoundingBox hullBox,
            BoundingBox cutterBox,
            double tolerance)
        {
            if (panel == null || panel.Faces.Count == 0)
            {
                return null;
            }

            // A single face needs no join afterwards, so it goes straight to the one-face trimmer.
            if (panel.Faces.Count == 1)
            {
                return TryTrimOneFaceKeepBow(panel, cutter, hullBox, cutterBox, tolerance);
            }

            List<Brep> keptFaces = new List<Brep>(panel.Faces.Count);
            bool anyTrimmed = false;
            for (int i = 0; i < panel.Faces.Count; i++)
            {
                BrepFace face = panel.Faces[i];
                if (face == null)
                {
                    continue;
                }

                Brep faceBrep = face.DuplicateFace(duplicateMeshes: false);
                if (faceBrep == null || !faceBrep.IsValid)
                {
                    continue;
                }

                // Each face is trimmed on its own duplicate. A face the cutter does not cut is
                // kept whole wherever it lies, so the result can contain untrimmed faces alongside
                // trimmed ones.
                Brep trimmedFace = TryTrimOneFaceKeepBow(
                    faceBrep, cutter, hullBox, cutterBox, tolerance);
                if (trimmedFace != null && trimmedFace.IsValid)
                {
                    anyTrimmed = true;
                    keptFaces.Add(trimmedFace);
                }
                else
                {
                    keptFaces.Add(faceBrep);
                }
            }

            // When no face was cut, null lets the caller go on to the planar strategy.
            if (!anyTrimmed || keptFaces.Count == 0)
            {
                return null;
            }

            if (keptFaces.Count == 1)
            {
                return keptFaces[0];
            }

            // Joined at the model tolerance. If that does not give one piece, all valid pieces are
            // appended into a single Brep, which may hold disconnected faces; only if that Brep is
            // invalid is one piece chosen by PickBowPiece, without the cutter tie-break.
            Brep[] joined = Brep.JoinBreps(keptFaces, tolerance);
            if (joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid)
            {
                return joined[0];
            }

            Brep combined = new Brep();
            foreach (Brep piece in (joined != null && joined.Length > 0 ? joined : keptFaces.ToArray()))
            {
                if (piece != null && piece.IsValid)
                {
                    combined.Append(piece);
                }
            }

            if (combined.Faces.Count > 0 && combined.IsValid)
            {
                return combined;
            }

            return PickBowPiece(keptFaces, hullBox, cutterBox);
        }

        /// <summary>
        /// Intersects the face with the cutter and splits Faces[0] along the intersection curves,
        /// retried over the tolerance factors; returns the forward sub-face or null.
        /// </summary>
        static Brep TryTrimOneFaceKeepBow(
            Brep faceBrep,
            Brep cutter,
            BoundingBox hullBox,
            BoundingBox cutterBox,
            double tolerance)
        {
            if (faceBrep == null || faceBrep.Faces.Count == 0)
            {
                return null;
            }

            foreach (double mul in SplitTolMultipliers)
            {
                double tol = tolerance * mul;
                Curve[] cuts;
                try
                {
                    if (!Intersection.BrepBrep(faceBrep, cutter, tol, out cuts, out _)
                        || cuts == null
                        || cuts.Length == 0)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                // Intersection segments are joined with a gap of max(10 × tol, 1), e.g. 1 at tol
                // 0.01 and 5 at tol 0.5. When joining returns nothing, the raw segments are used.
                Curve[] joinedCuts = Curve.JoinCurves(cuts, Math.Max(tol * 10.0, 1.0));
                if (joinedCuts == null || joinedCuts.Length == 0)
                {
                    joinedCuts = cuts;
                }

                try
                {
                    // Exceptions from intersection, split or ranking are caught, and the loop
                    // moves on to the next tolerance.
                    Brep parts = faceBrep.Faces[0].Split(joinedCuts, tol);
                    if (parts == null || parts.Faces.Count < 2)
                    {
                        continue;
                    }

                    List<Brep> pieces = new List<Brep>(parts.Faces.Count);
                    foreach (BrepFace part in parts.Faces)
                    {
                        Brep dup = part.DuplicateFace(duplicateMeshes: false);
                        if (dup != null && dup.IsValid)
                        {
                            pieces.Add(dup);
                        }
                    }

                    Brep bow = PickBowPiece(pieces, hullBox, cutterBox, cutter);
                    if (bow != null && bow.IsValid)
                    {
                        return bow;
                    }
                }
                catch
                {
                    // try next tolerance
                }
            }

            return null;
        }

        /// <summary>
        /// Named panels that still extend aft of the cut are replaced by the closest unused face of
        /// the trimmed hull, when that face lies forward of the cut.
        /// </summary>
        static void SyncNamedPanelsFromTrimmedHull(
            NamedPanelList panels,
            Brep trimmedHull,
            double tolerance,
            IList<string> messages)
        {
            // Needs a panel list and a valid trimmed hull with a valid box; otherwise nothing
            // changes.
            if (panels == null || trimmedHull == null || !trimmedHull.IsValid)
            {
                return;
            }

            BoundingBox hullBb = trimmedHull.GetBoundingBox(true);
            if (!hullBb.IsValid)
            {
                return;
            }

            // Example: trimmed hull X length 8000 with tolerance 0.01 gives aftMargin =
            // max(max(0.5, 80), 5) = 80 and maxReproject = max(2, 50) = 50.
            double lineLen = Math.Max(hullBb.Max.X - hullBb.Min.X, 1.0);
            double aftMargin = Math.Max(Math.Max(tolerance * 50.0, lineLen * 0.01), 5.0);
            double maxReproject = Math.Max(tolerance * 200.0, 50.0);
            HashSet<int> usedFaces = new HashSet<int>();
            int synced = 0;
            int stillAft = 0;

            for (int i = 0; i < panels.Panels.Count; i++)
            {
                string name = panels.Names[i];
                if (string.Equals(name, "TrnTrim", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "Transom", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Brep panel = panels.Panels[i];
                if (panel == null || !panel.IsValid)
                {
                    continue;
                }

                BoundingBox panelBb = panel.GetBoundingBox(true);
                // Panels ending within aftMargin of the trimmed hull's aft end are left alone;
                // only panels reaching further aft are candidates for replacement.
                if (!panelBb.IsValid || panelBb.Max.X <= hullBb.Max.X + aftMargin)
                {
                    continue;
                }

                stillAft++;
                // The sample is taken near the panel's forward end, the part most likely still
                // present on the trimmed hull.
                Point3d sample = ForwardSample(panel);
                // usedFaces keeps one hull face from being assigned to two panels; panels earlier
                // in the list get first choice.
                BrepFace hullFace = FindClosestHullFace(trimmedHull, sample, usedFaces, hullBb);
                if (hullFace == null
                    || !hullFace.ClosestPoint(sample, out double su, out double sv))
                {
                    continue;
                }

                Point3d onSurf = hullFace.PointAt(su, sv);
                // The face's surface point must lie within maxReproject of the sample, otherwise
                // the nearest face is judged to be a different surface and the panel stays as it
                // was.
                if (sample.DistanceTo(onSurf) > maxReproject)
                {
                    continue;
                }

                Brep fromHull = hullFace.DuplicateFace(duplicateMeshes: false);
                if (fromHull == null || !fromHull.IsValid)
                {
                    continue;
                }

                BoundingBox syncedBb = fromHull.GetBoundingBox(true);
                // The replacement face itself must not reach aft of the trimmed hull by more than
                // aftMargin.
                if (!syncedBb.IsValid || syncedBb.Max.X > hullBb.Max.X + aftMargin)
                {
                    continue;
                }

                usedFaces.Add(hullFace.FaceIndex);
                panels.Panels[i] = fromHull;
                synced++;
            }

            // A message is written only when an aft panel was found or a panel was replaced; it
            // notes how many still extend aft.
            if (synced > 0 || stillAft > 0)
            {
                string note = stillAft > synced
                    ? " (" + (stillAft - synced) + " still extend aft of the cut)."
                    : ".";
                if (messages != null)
                {
                    messages.Add(
                        "Profile trim: " + synced + " named panel(s) taken from trimmed hull faces"
                        + note);
                }
            }
        }

        /// <summary>
        /// Returns a point on the panel near its forward end, used to find the hull face that
        /// matches it.
        /// </summary>
        static Point3d ForwardSample(Brep panel)
        {
            BoundingBox bb = panel.GetBoundingBox(true);
            // Example: panel box X 2000..6000 gives seed X = 2000 + 0.25 × 4000 = 3000 at the box
            // centre's Y and Z; ClosestPoint then moves it onto the panel's surface. The Max(…, 1)
            // keeps a flat box from collapsing the offset to zero.
            double forwardX = bb.Min.X + 0.25 * Math.Max(bb.Max.X - bb.Min.X, 1.0);
            Point3d seed = new Point3d(forwardX, bb.Center.Y, bb.Center.Z);
            return panel.ClosestPoint(seed);
        }

        /// <summary>
        /// Scans every unused face of the hull that is not transom-like and returns the one whose
        /// surface point is closest to the sample, or null when none qualifies.
        /// </summary>
        static BrepFace FindClosestHullFace(
            Brep hull,
            Point3d sample,
            HashSet<int> used,
            BoundingBox bowBox)
        {
            BrepFace best = null;
            double bestDist = double.MaxValue;
            foreach (BrepFace face in hull.Faces)
            {
                if (face == null || used.Contains(face.FaceIndex))
                {
                    continue;
                }

                if (IsAftTransomLikeFace(face, bowBox))
                {
                    continue;
                }

                if (!face.ClosestPoint(sample, out double su, out double sv))
                {
                    continue;
                }

                Point3d onFace = face.PointAt(su, sv);
                double d = sample.DistanceTo(onFace);
                // A foot point outside the face's trimmed boundary gets a penalty of 1e6, so such
                // a face can win only when no face has its foot point inside.
                if (face.IsPointOnFace(su, sv) == PointFaceRelation.Exterior)
                {
                    d += 1.0e6;
                }

                if (d < bestDist)
                {
                    bestDist = d;
                    best = face;
                }
            }

            return best;
        }

        /// <summary>
        /// A face counts as transom-like when its area centroid lies in the aft 8% of the box's X
        /// length and its normal at the middle of the parameter domain points mainly along X.
        /// </summary>
        static bool IsAftTransomLikeFace(BrepFace face, BoundingBox bowBox)
        {
            if (face == null || !bowBox.IsValid)
            {
                return false;
            }

            AreaMassProperties amp = AreaMassProperties.Compute(face);
            if (amp == null)
            {
                return false;
            }

            Point3d c = amp.Centroid;
            double lineLen = Math.Max(bowBox.Max.X - bowBox.Min.X, 1.0);
            // Example: box X 0..8000 gives lineLen 8000; centroids below 8000 − 640 = 7360 are
            // never transom-like.
            if (c.X < bowBox.Max.X - lineLen * 0.08)
            {
                return false;
            }

            // The normal is measured at one point only, the midpoint of both parameter domains.
            // Example: a unitized normal (0.9, 0.1, 0.4) counts as X-facing; (0.3, 0.9, 0.3) does
            // not.
            Vector3d n = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
            n.Unitize();
            return Math.Abs(n.X) > Math.Abs(n.Y) && Math.Abs(n.X) > Math.Abs(n.Z);
        }

        /// <summary>
        /// Re-join the trimmed panels, trying increasing join tolerances; accepts only a piece that
        /// is likely the bow.
        /// </summary>
        static Brep TryRejoinTrimmedPanels(
            NamedPanelList panels,
            BoundingBox hullBox,
            BoundingBox cutterBox,
            double tolerance,
            IList<string> messages,
            bool allowOpenShell = false)
        {
            if (panels == null || panels.Panels.Count == 0)
            {
                return null;
            }

            List<Brep> parts = new List<Brep>();
            for (int i = 0; i < panels.Panels.Count; i++)
            {
                // Every valid panel except the cutter is gathered, including Transom, so the
                // joined result can be closed by the transom panel.
                if (string.Equals(panels.Names[i], "TrnTrim", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Brep panel = panels.Panels[i];
                if (panel != null && panel.IsValid)
                {
                    parts.Add(panel);
                }
            }

            // A single panel has nothing to join with.
            if (parts.Count < 2)
            {
                return null;
            }

            // The join tolerance rises through the factors. Only a single joined Brep counts; an
            // open result is capped across planar holes at the same tolerance before testing.
            foreach (double mul in SplitTolMultipliers)
            {
                double joinTol = tolerance * mul;
                Brep[] joined = Brep.JoinBreps(parts, joinTol);
                if (joined == null || joined.Length != 1 || joined[0] == null)
                {
                    continue;
                }

                Brep candidate = joined[0];
                if (!candidate.IsSolid)
                {
                    Brep capped = candidate.CapPlanarHoles(joinTol);
                    if (capped != null && capped.IsValid)
                    {
                        candidate = capped;
                    }
                }

                // The candidate must still pass the bow test, and must be solid unless open shells
                // are allowed.
                if (!candidate.IsValid || !IsLikelyBowPiece(candidate, hullBox, cutterBox))
                {
                    continue;
                }

                if (!allowOpenShell && !candidate.IsSolid)
                {
                    continue;
                }

                if (messages != null)
                {
                    messages.Add(candidate.IsSolid
                        ? "Profile trim: closed bow solid from re-joined trimmed panels (join tol " + joinTol.ToString("G") + ")."
                        : "Profile trim: open bow shell from re-joined trimmed panels (join tol " + joinTol.ToString("G") + ").");
                }

                return candidate;
            }

            return null;
        }

        /// <summary>
        /// Returns the input hull and the caller's validity flag unchanged.
        /// </summary>
        static ProfileTrimResult Skipped(Brep hull, bool hullWasValid)
        {
            return new ProfileTrimResult
            {
                Status = ProfileTrimStatus.Skipped,
                Hull = hull,
                IsValid = hullWasValid,
            };
        }

        /// <summary>
        /// Failed results carry no hull and are never valid.
        /// </summary>
        static ProfileTrimResult Failed()
        {
            return new ProfileTrimResult
            {
                Status = ProfileTrimStatus.Failed,
                Hull = null,
                IsValid = false,
            };
        }

        // ------------------------------------------------------------------
        // Profile readback & validation
        // ------------------------------------------------------------------

        /// <summary>
        /// Transom profile must be a flat curve parallel to the XZ-plane: constant principal-grid Y.
        /// Orthographic-project the drawn curve onto the plane at its mean Y.
        /// </summary>
        static Curve ProjectToConstantYPlane(Curve crv, out double centrelineY)
        {
            if (crv == null || !crv.IsValid)
            {
                throw new InvalidOperationException("Transom curve is invalid.");
            }

            // The mean Y is taken from 32 samples at equal parameter steps, ends included, not at
            // equal arc length. Example: a straight curve drawn from Y 10 to Y 14 gives mean 12.
            double meanY = 0.0;
            const int sampleCount = 32;
            Interval dom = crv.Domain;
            for (int i = 0; i < sampleCount; i++)
            {
                double t = dom.ParameterAt(i / (double)(sampleCount - 1));
                meanY += crv.PointAt(t).Y;
            }

            meanY /= sampleCount;
            centrelineY = meanY;

            // The plane through (0, meanY, 0) with normal along Y is parallel to XZ.
            Plane xzPlane = new Plane(new Point3d(0.0, meanY, 0.0), Vector3d.YAxis);
            Curve projected = crv.DuplicateCurve();
            if (projected == null || !projected.IsValid)
            {
                throw new InvalidOperationException("Transom curve is invalid.");
            }

            // Planar projection moves every point along Y onto meanY and keeps X and Z, so the
            // side-view shape of the curve is preserved.
            projected.Transform(Transform.PlanarProjection(xzPlane));
            if (!projected.IsValid)
            {
                throw new InvalidOperationException("Could not project transom curve onto the constant-Y plane.");
            }

            return projected;
        }

        /// <summary>
        /// Half-width of the cutter in Y: the larger of BOA/2 and the greatest |Y − centreline Y|
        /// reached by the hull box or any valid panel except TrnTrim, plus a padding of max(100 ×
        /// tolerance, 50).
        /// </summary>
        static double ComputeCutterHalfBeam(
            double clY,
            double boaHalf,
            BoundingBox hullBox,
            NamedPanelList panels,
            double tolerance)
        {
            // Measuring from clY handles hulls that are not centred on Y = 0. Example: clY 0, hull
            // Y −900..900, boaHalf 1000 gives max(1000, 900) + 50 = 1050.
            double maxAbsY = 0.0;
            if (hullBox.IsValid)
            {
                maxAbsY = Math.Max(
                    Math.Abs(hullBox.Min.Y - clY),
                    Math.Abs(hullBox.Max.Y - clY));
            }

            if (panels != null)
            {
                for (int i = 0; i < panels.Panels.Count; i++)
                {
                    if (string.Equals(panels.Names[i], "TrnTrim", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    Brep panel = panels.Panels[i];
                    if (panel == null || !panel.IsValid)
                    {
                        continue;
                    }

                    BoundingBox bb = panel.GetBoundingBox(true);
                    if (!bb.IsValid)
                    {
                        continue;
                    }

                    maxAbsY = Math.Max(maxAbsY, Math.Abs(bb.Min.Y - clY));
                    maxAbsY = Math.Max(maxAbsY, Math.Abs(bb.Max.Y - clY));
                }
            }

            double pad = Math.Max(tolerance * 100.0, 50.0);
            return Math.Max(boaHalf, maxAbsY) + pad;
        }

        /// <summary>
        /// The transom profile must be one open, continuous curve whose X range overlaps the hull
        /// and which crosses the hull in elevation at its own station.
        /// </summary>
        static void ValidateProfile(
            Curve profile,
            Brep hull,
            BoundingBox hullBox,
            double boaMm,
            double tolerance,
            IList<string> messages,
            bool allowOpenShell = false)
        {
            // Closed curves are rejected; the cutter is lofted along an open profile.
            if (profile.IsClosed)
            {
                throw new InvalidOperationException("Transom profile must be an open curve (not a closed loop).");
            }

            // Only PolyCurves with several segments are checked. A gap over 10 × tolerance between
            // consecutive segments, 0.1 at the default, is rejected as a broken curve.
            if (profile is PolyCurve poly && poly.SegmentCount > 1)
            {
                for (int i = 0; i < poly.SegmentCount - 1; i++)
                {
                    Curve a = poly.SegmentCurve(i);
                    Curve b = poly.SegmentCurve(i + 1);
                    if (a == null || b == null)
                    {
                        continue;
                    }

                    if (a.PointAtEnd.DistanceTo(b.PointAtStart) > tolerance * 10.0)
                    {
                        throw new InvalidOperationException(
                            "Transom profile must be one continuous curve.");
                    }
                }
            }

            BoundingBox curveBb = profile.GetBoundingBox(true);
            if (!curveBb.IsValid)
            {
                throw new InvalidOperationException("Transom profile has an invalid bounding box.");
            }

            // Common margin of max(10 × tolerance, 1), 1 at the default, used for the overlap and
            // crossing tests below.
            double plane = Math.Max(tolerance * 10.0, 1.0);
            Interval curveX = new Interval(curveBb.Min.X, curveBb.Max.X);
            Interval hullX = new Interval(hullBox.Min.X, hullBox.Max.X);
            // The curve must reach at least this margin into the hull's X range. Example: hull X
            // 0..10000 rejects a curve spanning X 9999.5..10500, because its minimum exceeds 10000
            // − 1.
            if (curveX.Max < hullX.Min + plane || curveX.Min > hullX.Max - plane)
            {
                throw new InvalidOperationException(
                    "Transom profile X range does not overlap the hull — draw the curve across the vessel.");
            }

            // Sections at the curve's own stations give the local elevation; when none are found
            // the global box Z is used instead and a message says so.
            if (!TryLocalHullZ(hull, profile, tolerance, out double hullZMin, out double hullZMax))
            {
                hullZMin = hullBox.Min.Z;
                hullZMax = hullBox.Max.Z;
                if (messages != null)
                {
                    messages.Add("Profile trim: no YZ section at the curve X — using hull bbox Z as fallback.");
                }
            }

            // Example: local hull Z 0..1200 with BOA 2000 gives margin max(160, 180) = 180. A
            // curve at Z 100..1150 overlaps 1050 and passes, since it reaches 1150 ≥ 1020 and
            // covers 100 ≤ 180. A curve at Z 600..1150 overlaps only 550 and spans 550, both under
            // half of 1200, and does not cover the bottom, so it is rejected even for open shells.
            double localHullH = hullZMax - hullZMin;
            double curveSpanZ = curveBb.Max.Z - curveBb.Min.Z;
            double overlapTop = Math.Max(curveBb.Min.Z, hullZMin);
            double overlapBot = Math.Min(curveBb.Max.Z, hullZMax);
            double overlapZ = Math.Max(0.0, overlapBot - overlapTop);
            double topBotMargin = Math.Max(boaMm * 0.08, localHullH * 0.15);
            topBotMargin = Math.Max(topBotMargin, plane);

            bool hasCrossing = overlapZ > plane;
            bool curveWithinLocalElev = localHullH <= plane
                || overlapZ >= 0.5 * localHullH
                || curveSpanZ >= 0.5 * localHullH;
            bool reachesTop = curveBb.Max.Z >= hullZMax - topBotMargin;
            bool coversBottom = curveBb.Min.Z <= hullZMin + topBotMargin;
            bool topAndBottom = (reachesTop && coversBottom)
                || (curveWithinLocalElev && (reachesTop || coversBottom));

            // Open demihulls accept a curve that crosses the hull and covers enough of the local
            // elevation even when it reaches neither the top nor the bottom.
            if (allowOpenShell && !topAndBottom && hasCrossing && curveWithinLocalElev)
            {
                // Open demihull: a curve that crosses the hull within its local elevation is enough.
                topAndBottom = true;
            }

            if (!hasCrossing || !topAndBottom)
            {
                throw new InvalidOperationException(
                    "Transom profile must cross the hull top to bottom in elevation at the curve's station (not the bow)."
                    + " Curve Z=" + curveBb.Min.Z.ToString("F1") + ".." + curveBb.Max.Z.ToString("F1")
                    + " mm, local hull Z=" + hullZMin.ToString("F1") + ".." + hullZMax.ToString("F1")
                    + " mm (global hull Zmax=" + hullBox.Max.Z.ToString("F1") + " mm).");
            }

            if (messages != null)
            {
                messages.Add(
                    "Profile trim: curve Z " + curveBb.Min.Z.ToString("F1") + ".." + curveBb.Max.Z.ToString("F1")
                    + " mm at X " + curveBb.Min.X.ToString("F1") + ".." + curveBb.Max.X.ToString("F1")
                    + " mm; local hull Z " + hullZMin.ToString("F1") + ".." + hullZMax.ToString("F1")
                    + " mm (global Zmax " + hullBox.Max.Z.ToString("F1") + " mm).");
            }
        }

        /// <summary>
        /// Elevation range of the hull from YZ sections at the curve's start, middle and end X.
        /// </summary>
        static bool TryLocalHullZ(Brep hull, Curve profile, double tolerance, out double zMin, out double zMax)
        {
            zMin = double.MaxValue;
            zMax = double.MinValue;
            if (hull == null || profile == null)
            {
                return false;
            }

            // Stations at the curve start, the length midpoint and the end; all section pieces
            // from all three stations are merged into one Z range.
            double[] stationX =
            {
                profile.PointAtStart.X,
                profile.PointAtNormalizedLength(0.5).X,
                profile.PointAtEnd.X,
            };

            foreach (double x in stationX)
            {
                // Sections use a plane with normal along X at each station and a tolerance of at
                // least 0.1.
                Plane yzPlane = new Plane(new Point3d(x, 0.0, 0.0), Vector3d.XAxis);
                if (!Intersection.BrepPlane(hull, yzPlane, Math.Max(tolerance, 0.1), out Curve[] pieces, out _)
                    || pieces == null)
                {
                    continue;
                }

                foreach (Curve piece in pieces)
                {
                    if (piece == null || !piece.IsValid)
                    {
                        continue;
                    }

                    BoundingBox pbb = piece.GetBoundingBox(true);
                    if (!pbb.IsValid)
                    {
                        continue;
                    }

                    zMin = Math.Min(zMin, pbb.Min.Z);
                    zMax = Math.Max(zMax, pbb.Max.Z);
                }
            }

            // True only when at least one section piece updated the range and the range has
            // positive height; otherwise the caller falls back to the hull box.
            return zMax > zMin && zMin < double.MaxValue / 2.0;
        }

        // ------------------------------------------------------------------
        // Split / cap / join
        // ------------------------------------------------------------------

        static Brep TryClipHull(
            Brep hull,
            Brep cutter,
            BoundingBox hullBox,
            BoundingBox cutterBox,
            double tolerance,
            IList<string> messages,
            bool allowOpenShell = false)
        {
            // Stage one splits the hull with the cutter surface, retried over the tolerance
            // factors; a piece is accepted only if valid, solid unless open shells are allowed,
            // and judged a likely bow.
            foreach (double mul in SplitTolMultipliers)
            {
                double tol = tolerance * mul;
                Brep bow = TrySplitKeepBow(hull, cutter, hullBox, cutterBox, tol, messages, allowOpenShell);
                if (bow != null && bow.IsValid && (allowOpenShell || bow.IsSolid) && IsLikelyBowPiece(bow, hullBox, cutterBox))
                {
                    return bow;
                }
            }

            // Stage two builds a closed slab behind the cutter and subtracts it from the hull,
            // again over all tolerance factors; it is skipped when the slab is not a valid solid.
            Brep aftCutter = BuildAftCutterSolid(cutter, hullBox, tolerance);
            if (aftCutter != null && aftCutter.IsValid && aftCutter.IsSolid)
            {
                foreach (double mul in SplitTolMultipliers)
                {
                    double tol = tolerance * mul;
                    Brep bowBoolean = TryBooleanKeepBow(hull, aftCutter, hullBox, cutterBox, tol, messages, allowOpenShell);
                    if (bowBoolean != null)
                    {
                        return bowBoolean;
                    }
                }
            }

            // Stage three tries a boolean split with the same slab. When the slab is null, every
            // attempt returns null at once and the method ends with null.
            foreach (double mul in SplitTolMultipliers)
            {
                double tol = tolerance * mul;
                Brep bowSplit = TryBooleanSplitKeepBow(hull, aftCutter, hullBox, cutterBox, tol, messages, allowOpenShell);
                if (bowSplit != null)
                {
                    return bowSplit;
                }
            }

            return null;
        }

        /// <summary>
        /// Subtracts the aft cutter solid (band between the cutter and a copy shifted aft) from the
        /// hull and keeps the bow piece.
        /// </summary>
        static Brep TryBooleanKeepBow(
            Brep hull,
            Brep cutterSolid,
            BoundingBox hullBox,
            BoundingBox cutterBox,
            double tolerance,
            IList<string> messages,
            bool allowOpenShell = false)
        {
            // The difference removes the slab's volume from the hull; the remaining pieces are
            // ranked by PickBowPiece without the cutter tie-break.
            Brep[] diff = Brep.CreateBooleanDifference(hull, cutterSolid, tolerance);
            if (diff == null || diff.Length == 0)
            {
                return null;
            }

            Brep bow = PickBowPiece(diff, hullBox, cutterBox);
            if (bow == null || !bow.IsValid)
            {
                return null;
            }

            // Checked after picking: in solid mode an open bow piece rejects this whole attempt,
            // and the caller tries the next tolerance.
            if (!allowOpenShell && !bow.IsSolid)
            {
                return null;
            }

            if (!IsLikelyBowPiece(bow, hullBox, cutterBox))
            {
                return null;
            }

            if (messages != null)
            {
                messages.Add("Profile trim: boolean difference with aft cutter solid (tol "
                    + tolerance.ToString("G") + ").");
            }

            return bow;
        }

        /// <summary>
        /// Boolean split of the hull by the slab, ranked and filtered like TryBooleanKeepBow;
        /// exceptions or an empty result return null so the caller moves to the next tolerance.
        /// </summary>
        static Brep TryBooleanSplitKeepBow(
            Brep hull,
            Brep cutterSolid,
            BoundingBox hullBox,
            BoundingBox cutterBox,
            double tolerance,
            IList<string> messages,
            bool allowOpenShell = false)
        {
            if (cutterSolid == null || !cutterSolid.IsValid)
            {
                return null;
            }

            Brep[] halves;
            try
            {
                halves = Brep.CreateBooleanSplit(hull, cutterSolid, tolerance);
            }
            catch
            {
                return null;
            }

            if (halves == null || halves.Length == 0)
            {
                return null;
            }

            Brep bow = PickBowPiece(halves, hullBox, cutterBox);
            if (bow == null || !bow.IsValid)
            {
                return null;
            }

            if (!allowOpenShell && !bow.IsSolid)
            {
                return null;
            }

            if (!IsLikelyBowPiece(bow, hullBox, cutterBox))
            {
                return null;
            }

            if (messages != null)
            {
                messages.Add("Profile trim: boolean split with aft cutter solid (tol "
                    + tolerance.ToString("G") + ").");
            }

            return bow;
        }

        /// <summary>
        /// Splits the hull with the cutter surface, picks the forward piece, and then tries to
        /// close it in order: already solid, joined with the cutter trimmed to the hull, planar
        /// hole capping, joined with the whole cutter, and finally, for open shells only, the open
        /// piece as it is.
        /// </summary>
        static Brep TrySplitKeepBow(
            Brep hull,
            Brep cutter,
            BoundingBox hullBox,
            BoundingBox cutterBox,
            double tolerance,
            IList<string> messages,
            bool allowOpenShell = false)
        {
            Brep[] pieces = hull.Split(cutter, tolerance);
            if (pieces == null || pieces.Length == 0)
            {
                return null;
            }

            Brep bow = PickBowPiece(pieces, hullBox, cutterBox);
            if (bow == null)
            {
                return null;
            }

            // A piece that comes out of the split already solid needs no closing.
            if (bow.IsSolid && IsLikelyBowPiece(bow, hullBox, cutterBox))
            {
                return bow;
            }

            // The cap is the cutter trimmed to the hull's inside, without a top closing curve.
            Brep cutterCap = TrimCutterToHull(cutter, hull, bow, tolerance);
            if (cutterCap != null)
            {
                // A shorter factor list, up to 100. The tolerance passed in is already a scaled
                // split tolerance, so the factors compound: a split at 0.05 gives join tolerances
                // up to 5.
                foreach (double mul in new[] { 1, 2, 5, 10, 25, 50, 100 })
                {
                    Brep[] joined = Brep.JoinBreps(new[] { bow, cutterCap }, tolerance * mul);
                    if (joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid
                        && (allowOpenShell || joined[0].IsSolid)
                        && IsLikelyBowPiece(joined[0], hullBox, cutterBox))
                    {
                        if (messages != null)
                        {
                            messages.Add("Profile trim: split bow capped with trimmed cutter (join tol "
                                + (tolerance * mul).ToString("G") + ").");
                        }

                        return joined[0];
                    }
                }
            }

            // CapPlanarHoles closes only openings that are planar within tolerance; the result
            // must be a valid solid and a likely bow.
            Brep capped = bow.CapPlanarHoles(tolerance);
            if (capped != null && capped.IsValid && capped.IsSolid && IsLikelyBowPiece(capped, hullBox, cutterBox))
            {
                if (messages != null)
                {
                    messages.Add("Profile trim: split bow closed with CapPlanarHoles.");
                }

                return capped;
            }

            // Joins the whole, untrimmed cutter to the bow; it is accepted only when the result is
            // a solid, or open shells are allowed, and it still passes the bow test.
            Brep dxfBow = TryJoinCutterCap(bow, cutter, tolerance, messages);
            if (dxfBow != null && (allowOpenShell || dxfBow.IsSolid) && IsLikelyBowPiece(dxfBow, hullBox, cutterBox))
            {
                return dxfBow;
            }

            if (allowOpenShell && bow.IsValid && IsLikelyBowPiece(bow, hullBox, cutterBox))
            {
                if (messages != null)
                {
                    messages.Add("Profile trim: split bow kept as open shell (Jsym).");
                }

                return bow;
            }

            return null;
        }

        /// <summary>
        /// The cutter surface extends beyond the hull. Keep only the cutter portion inside the hull
        /// (use <paramref name="topClosingCurve"/> as a face boundary when supplied so the transom top
        /// is not open).
        /// </summary>
        static Brep TrimCutterToHull(
            Brep cutter,
            Brep hull,
            Brep bow,
            double tolerance,
            Curve topClosingCurve = null)
        {
            // With a valid top curve the cutter is split along the hull section closed by that
            // curve; on failure the plain methods below are used.
            if (topClosingCurve != null && topClosingCurve.IsValid)
            {
                Brep withTop = SplitCutterWithClosedLoop(cutter, hull, tolerance, topClosingCurve);
                if (withTop != null && withTop.IsValid)
                {
                    return withTop;
                }
            }

            Brep[] pieces = null;
            try
            {
                // The cutter is split by the original hull first and by the bow piece only when
                // that gives nothing; exceptions count as no pieces.
                pieces = cutter.Split(hull, tolerance);
            }
            catch
            {
                pieces = null;
            }

            if (pieces == null || pieces.Length == 0)
            {
                try
                {
                    pieces = cutter.Split(bow, tolerance);
                }
                catch
                {
                    pieces = null;
                }
            }

            if (pieces != null && pieces.Length > 0)
            {
                // Among the pieces, PickInteriorCap chooses the small one lying within the hull's
                // Y and Z extent.
                Brep interior = PickInteriorCap(pieces, hull);
                if (interior != null)
                {
                    return interior;
                }
            }

            // Last resort: intersect hull and cutter, join the curves with a gap of max(10 ×
            // tolerance, 1) and split the cutter's first face along them.
            if (!Intersection.BrepBrep(hull, cutter, tolerance, out Curve[] cuts, out _)
                || cuts == null
                || cuts.Length == 0)
            {
                return null;
            }

            Curve[] joined = Curve.JoinCurves(cuts, Math.Max(tolerance * 10.0, 1.0));
            if (joined == null || joined.Length == 0)
            {
                return null;
            }

            try
            {
                // Only the first face of the cutter is split, which covers the station loft's
                // single face; split errors are ignored and give null.
                Brep split = cutter.Faces[0].Split(joined, tolerance);
                if (split != null && split.Faces.Count > 1)
                {
                    List<Brep> duplicates = new List<Brep>();
                    for (int i = 0; i < split.Faces.Count; i++)
                    {
                        duplicates.Add(split.Faces[i].DuplicateFace(false));
                    }

                    return PickInteriorCap(duplicates.ToArray(), hull);
                }
            }
            catch
            {
                // ignore surface split errors
            }

            return null;
        }

        /// <summary>
        /// Split the cutter with its intersection against <paramref name="hull"/> closed onto
        /// the supplied curve (projected to the cutter surface), keeping the portion inside the hull.
        /// </summary>
        static Brep SplitCutterWithClosedLoop(
            Brep cutter,
            Brep hull,
            double tolerance,
            Curve topClosingCurve)
        {
            if (cutter == null || cutter.Faces.Count == 0)
            {
                return null;
            }

            // The closing curve is first brought onto the cutter surface; without a projection
            // nothing can be split.
            Curve top = ProjectOntoCutter(topClosingCurve, cutter, tolerance);
            if (top == null)
            {
                return null;
            }

            foreach (double mul in SplitTolMultipliers)
            {
                double tol = tolerance * mul;
                Curve[] cuts;
                try
                {
                    if (!Intersection.BrepBrep(hull, cutter, tol, out cuts, out _)
                        || cuts == null
                        || cuts.Length == 0)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                // A copy of the projected top curve is added to the hull/cutter intersection
                // curves so the join, with a gap of max(10 × tol, 1), can close the open section
                // across the top.
                List<Curve> candidates = new List<Curve>(cuts) { top.DuplicateCurve() };
                Curve[] joined = Curve.JoinCurves(candidates, Math.Max(tol * 10.0, 1.0));
                if (joined == null || joined.Length == 0)
                {
                    continue;
                }

                // Closed loops are preferred when the join produced any; otherwise all joined
                // curves are used for the split.
                Curve[] closed = joined.Where(c => c != null && c.IsClosed).ToArray();
                if (closed.Length > 0)
                {
                    joined = closed;
                }

                try
                {
                    // Splits the cutter's first face and ranks the duplicated faces with
                    // PickInteriorCap; exceptions or fewer than two faces move on to the next
                    // tolerance.
                    Brep split = cutter.Faces[0].Split(joined, tol);
                    if (split == null || split.Faces.Count < 2)
                    {
                        continue;
                    }

                    List<Brep> pieces = new List<Brep>(split.Faces.Count);
                    foreach (BrepFace face in split.Faces)
                    {
                        Brep dup = face.DuplicateFace(duplicateMeshes: false);
                        if (dup != null && dup.IsValid)
                        {
                            pieces.Add(dup);
                        }
                    }

                    Brep interior = PickInteriorCap(pieces.ToArray(), hull);
                    if (interior != null && interior.IsValid)
                    {
                        return interior;
                    }
                }
                catch
                {
                    // try next tolerance
                }
            }

            return null;
        }

        /// <summary>
        /// Projects the curve along X, fore and aft, onto the cutter and keeps the longest result;
        /// if that gives nothing, the curve is pulled onto the cutter's first face instead.
        /// </summary>
        static Curve ProjectOntoCutter(Curve curve, Brep cutter, double tolerance)
        {
            if (curve == null || !curve.IsValid || cutter == null || cutter.Faces.Count == 0)
            {
                return null;
            }

            Curve[] viaBrep = Curve.ProjectToBrep(curve, cutter, Vector3d.XAxis, tolerance);
            Curve onCutter = LongestOf(viaBrep, tolerance);
            if (onCutter != null)
            {
                return onCutter;
            }

            Curve[] viaFace = Curve.PullToBrepFace(curve, cutter.Faces[0], tolerance);
            return LongestOf(viaFace, tolerance);
        }

        /// <summary>
        /// Joins the candidates with a gap of max(10 × tolerance, 1) and returns the longest valid
        /// curve. Invalid curves are skipped, and a zero-length curve never wins because bestLen
        /// starts at 0; the raw candidates are used when the join returns nothing.
        /// </summary>
        static Curve LongestOf(Curve[] candidates, double tolerance)
        {
            if (candidates == null || candidates.Length == 0)
            {
                return null;
            }

            Curve[] joined = Curve.JoinCurves(candidates, Math.Max(tolerance * 10.0, 1.0));
            Curve[] source = joined != null && joined.Length > 0 ? joined : candidates;
            Curve best = null;
            double bestLen = 0.0;
            foreach (Curve candidate in source)
            {
                if (candidate == null || !candidate.IsValid)
                {
                    continue;
                }

                double len = candidate.GetLength();
                if (len > bestLen)
                {
                    bestLen = len;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Case-insensitive name lookup returning the first entry with that name that holds a valid
        /// Brep; null for a missing list, an empty name or no match.
        /// </summary>
        static Brep FindPanel(NamedPanelList panels, string name)
        {
            if (panels == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            for (int i = 0; i < panels.Names.Count; i++)
            {
                if (string.Equals(panels.Names[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    Brep panel = panels.Panels[i];
                    if (panel != null && panel.IsValid)
                    {
                        return panel;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the cutter piece most likely to be the cap inside the hull: score = Y span + Z
        /// span, cut to 1% when the piece lies within the hull box ±1 in Y and Z, and the lowest
        /// score wins.
        /// </summary>
        static Brep PickInteriorCap(Brep[] pieces, Brep hull)
        {
            if (pieces == null || pieces.Length == 0)
            {
                return null;
            }

            BoundingBox hullBb = hull.GetBoundingBox(true);
            Brep best = null;
            double bestScore = double.MaxValue;
            for (int i = 0; i < pieces.Length; i++)
            {
                Brep piece = pieces[i];
                if (piece == null || !piece.IsValid)
                {
                    continue;
                }

                BoundingBox bb = piece.GetBoundingBox(true);
                double spanY = bb.Max.Y - bb.Min.Y;
                double spanZ = bb.Max.Z - bb.Min.Z;
                bool insideHullY = bb.Min.Y > hullBb.Min.Y - 1.0 && bb.Max.Y < hullBb.Max.Y + 1.0;
                bool insideHullZ = bb.Min.Z > hullBb.Min.Z - 1.0 && bb.Max.Z < hullBb.Max.Z + 1.0;
                // Example: an inside piece spanning 1800 × 1200 scores 3000 × 0.01 = 30 and beats
                // an outside piece spanning 400 × 100, which scores 500. Pieces outside the hull
                // box win only against larger outside pieces.
                double score = spanY + spanZ;
                if (insideHullY && insideHullZ)
                {
                    score *= 0.01;
                }

                if (score < bestScore)
                {
                    bestScore = score;
                    best = piece;
                }
            }

            return best;
        }

        /// <summary>
        /// Chooses the bow piece in three passes. First, among pieces that are not stern scrap, the
        /// smallest centroid X wins, with volume breaking exact ties. If every piece was stern
        /// scrap, the one furthest forward of the cutter is taken. Failing that, the largest valid
        /// piece is returned.
        /// </summary>
        static Brep PickBowPiece(
            IEnumerable<Brep> pieces,
            BoundingBox hullBox,
            BoundingBox cutterBox,
            Brep cutter = null)
        {
            Brep best = null;
            double bestX = double.MaxValue;
            double bestVol = -1.0;
            Point3d bestCentroid = Point3d.Unset;
            foreach (Brep piece in pieces)
            {
                if (piece == null || !piece.IsValid)
                {
                    continue;
                }

                // Aft remnants are dropped here so a skinny stern knuckle with a low centroid
                // cannot be chosen.
                if (IsSternScrap(piece, hullBox, cutterBox))
                {
                    continue;
                }

                Point3d centroid = PieceCentroid(piece);
                double vol = PieceVolume(piece);

                // With a cutter, a piece whose centroid X is within 1 of the current best is
                // compared by distance forward of the cutter instead. Example: best at X 5000 sits
                // 200 forward (−200), new piece at X 5000.5 sits 600 forward (−600); −200 − (−600)
                // = 400 > 1, so the new piece wins. Within this window the smaller-X test below is
                // not applied.
                if (best != null && cutter != null && Math.Abs(centroid.X - bestX) <= 1.0)
                {
                    // X ties within 1 mm: prefer the piece that sits further forward of the cutter.
                    double overhangCurr = AftOfCutter(bestCentroid, cutter);
                    double overhangNew = AftOfCutter(centroid, cutter);
                    if (overhangCurr - overhangNew > 1.0)
                    {
                        bestX = centroid.X;
                        bestVol = vol;
                        bestCentroid = centroid;
                        best = piece;
                    }
                }
                else if (centroid.X < bestX - PointTol
                    || (Math.Abs(centroid.X - bestX) <= PointTol && vol > bestVol))
                {
                    // Prefer the forward (bow) side: smallest centroid X, then larger volume.
                    bestX = centroid.X;
                    bestVol = vol;
                    bestCentroid = centroid;
                    best = piece;
                }
            }

            if (best != null)
            {
                return best;
            }

            // Keep the piece furthest forward of the cutter.
            if (cutter != null)
            {
                // Reached only when every valid piece was stern scrap. Because lowest starts at
                // −1, only a piece more than 1 forward of the cutter can be chosen here.
                double lowest = -1.0;
                foreach (Brep piece in pieces)
                {
                    if (piece == null || !piece.IsValid)
                    {
                        continue;
                    }

                    double overhang = AftOfCutter(PieceCentroid(piece), cutter);
                    if (overhang < lowest)
                    {
                        lowest = overhang;
                        best = piece;
                    }
                }

                if (best != null)
                {
                    return best;
                }
            }

            // Fallback: largest remaining piece.
            foreach (Brep piece in pieces)
            {
                if (piece == null || !piece.IsValid)
                {
                    continue;
                }

                // bestVol is still −1 here, since neither earlier pass assigned a piece, so any
                // valid piece qualifies, stern scrap included.
                double vol = PieceVolume(piece);
                if (vol > bestVol)
                {
                    bestVol = vol;
                    best = piece;
                }
            }

            return best;
        }

        /// <summary>
        /// Signed X distance of <paramref name="p"/> from the nearest point where a line parallel to
        /// the X axis through it crosses the cutter. Positive means aft of the cutter; 0 when there
        /// is no crossing.
        /// </summary>
        static double AftOfCutter(Point3d p, Brep cutter)
        {
            // An invalid point or a missing cutter gives 0, which callers read as "not forward".
            if (!p.IsValid || cutter == null)
            {
                return 0.0;
            }

            // Sample a long horizontal line through the point and intersect the cutter.
            var line = new Rhino.Geometry.LineCurve(
                new Point3d(p.X - 1.0e5, p.Y, p.Z),
                new Point3d(p.X + 1.0e5, p.Y, p.Z));

            if (!Rhino.Geometry.Intersect.Intersection.CurveBrep(line, cutter, 0.01,
                out Curve[] _, out Point3d[] integralEvents) || integralEvents == null
                || integralEvents.Length == 0)
            {
                return 0.0;
            }

            // The crossing nearest in X decides. Example: p.X 5000 with crossings at 5200 and 9000
            // returns 5000 − 5200 = −200, 200 forward of the cutter.
            double bestSigned = double.MaxValue;
            foreach (Point3d ip in integralEvents)
            {
                if (Math.Abs(p.X - ip.X) < Math.Abs(bestSigned))
                {
                    bestSigned = p.X - ip.X;
                }
            }

            // Any finite crossing replaces the MaxValue start, so 0 is returned here only when no
            // crossing was usable.
            return bestSigned == double.MaxValue ? 0.0 : bestSigned;
        }

        // Remnants entirely in the stern (trimmed-off part of the hull, or a
        // transom fragment on the aft side of the cutter) are never the bow.
        static bool IsSternScrap(Brep piece, BoundingBox hullBox, BoundingBox cutterBox)
        {
            if (piece == null || !piece.IsValid || !hullBox.IsValid || !cutterBox.IsValid)
            {
                return false;
            }

            BoundingBox bb = piece.GetBoundingBox(true);
            if (!bb.IsValid)
            {
                return false;
            }

            // Example: hull X 0..10000 and cutter min X 9200. A piece is scrap only when its max X
            // ≥ 9700, its min X ≥ 9000, its X length is under 2500 and its min X exceeds 1500, all
            // four at once.
            double lineLen = Math.Max(hullBox.Max.X - hullBox.Min.X, 1.0);
            double pieceX = bb.Max.X - bb.Min.X;
            bool touchesAftCut = bb.Max.X >= hullBox.Max.X - lineLen * 0.03;
            bool atOrAftOfCutter = bb.Min.X >= cutterBox.Min.X - lineLen * 0.02;
            bool narrowX = pieceX < lineLen * 0.25;              // stern knuckle is X-skinny
            bool aftFromHullBow = bb.Min.X > hullBox.Min.X + lineLen * 0.15;

            return touchesAftCut && atOrAftOfCutter && narrowX && aftFromHullBow;
        }

        /// <summary>
        /// A likely bow piece is not stern scrap and starts near the hull's forward end. Example:
        /// hull X 0..10000 requires the piece's min X ≤ 1500.
        /// </summary>
        static bool IsLikelyBowPiece(Brep piece, BoundingBox hullBox, BoundingBox cutterBox)
        {
            if (piece == null || !piece.IsValid || !hullBox.IsValid)
            {
                return false;
            }

            if (IsSternScrap(piece, hullBox, cutterBox))
            {
                return false;
            }

            BoundingBox pb = piece.GetBoundingBox(true);
            if (!pb.IsValid)
            {
                return false;
            }

            double lineLen = Math.Max(hullBox.Max.X - hullBox.Min.X, 1.0);
            return pb.Min.X <= hullBox.Min.X + lineLen * 0.15;
        }

        /// <summary>
        /// Volume centroid first, then area centroid, then bounding-box centre, each used only when
        /// the one before returns null.
        /// </summary>
        static Point3d PieceCentroid(Brep piece)
        {
            VolumeMassProperties vmp = VolumeMassProperties.Compute(piece);
            if (vmp != null)
            {
                return vmp.Centroid;
            }

            AreaMassProperties amp = AreaMassProperties.Compute(piece);
            if (amp != null)
            {
                return amp.Centroid;
            }

            return piece.GetBoundingBox(true).Center;
        }

        /// <summary>
        /// A zero or missing volume falls back to the bounding-box volume, so open or flat pieces
        /// still get a size for ranking; an invalid box gives 0.
        /// </summary>
        static double PieceVolume(Brep piece)
        {
            VolumeMassProperties vmp = VolumeMassProperties.Compute(piece);
            if (vmp != null && vmp.Volume > 0.0)
            {
                return vmp.Volume;
            }

            BoundingBox bb = piece.GetBoundingBox(true);
            return bb.IsValid ? bb.Volume : 0.0;
        }

        /// <summary>
        /// Joins the whole cutter with the bow and returns the single joined Brep even when it is
        /// not solid; callers check solidity. The message is written only for a solid result.
        /// </summary>
        static Brep TryJoinCutterCap(Brep bow, Brep cutter, double tolerance, IList<string> messages)
        {
            Brep[] joined = Brep.JoinBreps(new[] { bow, cutter }, tolerance);
            if (joined == null || joined.Length != 1 || joined[0] == null)
            {
                return null;
            }

            if (joined[0].IsSolid && messages != null)
            {
                messages.Add("Profile trim: joined cutter cap to close bow shell.");
            }

            return joined[0];
        }

        /// <summary>
        /// Band between the cutter plane and an aft slab far enough behind it to never cut the bow.
        /// </summary>
        static Brep BuildAftCutterSolid(Brep cutter, BoundingBox hullBox, double tolerance)
        {
            if (cutter == null || !cutter.IsValid || cutter.Faces.Count == 0)
            {
                return null;
            }

            // Example: hull X length 10000 with tolerance 0.01 gives gap 1000 + 1 = 1001 and shift
            // 10000 + 1001 = 11001; the Max with 1000 keeps the gap at least 100 for short hulls.
            double lineLen = Math.Max(hullBox.Max.X - hullBox.Min.X, 1000.0);
            double gap = lineLen * 0.1 + tolerance * 100.0;
            double shift = (hullBox.Max.X - hullBox.Min.X) + gap;

            Brep side0 = cutter.DuplicateBrep();
            Brep side1 = cutter.DuplicateBrep();
            // The shifted copy forms the slab's aft wall; the original cutter is its forward wall.
            side1.Transform(Transform.Translation(shift, 0.0, 0.0));

            Surface s0 = cutter.Faces[0].UnderlyingSurface();
            if (s0 == null)
            {
                return null;
            }

            // The cutter surface's iso curves at both ends of its U domain are lofted straight to
            // their shifted copies, giving the two side walls between the forward and aft walls.
            Interval domainU = s0.Domain(0);
            Curve edge0 = s0.IsoCurve(0, domainU.T0);
            Curve edge1 = s0.IsoCurve(0, domainU.T1);
            if (edge0 == null || edge1 == null)
            {
                return null;
            }

            Curve aft0 = edge0.DuplicateCurve();
            Curve aft1 = edge1.DuplicateCurve();
            aft0.Transform(Transform.Translation(shift, 0.0, 0.0));
            aft1.Transform(Transform.Translation(shift, 0.0, 0.0));

            List<Brep> elements = new List<Brep> { side0, side1 };
            Brep[] loft0 = Brep.CreateFromLoft(new[] { edge0, aft0 }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            Brep[] loft1 = Brep.CreateFromLoft(new[] { edge1, aft1 }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            if (loft0 != null && loft0.Length > 0 && loft0[0] != null)
            {
                elements.Add(loft0[0]);
            }

            if (loft1 != null && loft1.Length > 0 && loft1[0] != null)
            {
                elements.Add(loft1[0]);
            }

            // The walls must join into one Brep. The remaining openings are capped when planar,
            // and anything that is still not solid gives null, which makes TryClipHull skip its
            // boolean difference stage.
            Brep[] joined = Brep.JoinBreps(elements, tolerance);
            if (joined == null || joined.Length != 1 || joined[0] == null)
            {
                return null;
            }

            Brep aftSolid = joined[0];
            if (!aftSolid.IsSolid)
            {
                Brep cappedAft = aftSolid.CapPlanarHoles(tolerance);
                if (cappedAft != null && cappedAft.IsValid)
                {
                    aftSolid = cappedAft;
                }
            }

            return aftSolid.IsSolid ? aftSolid : null;
        }

        /// <summary>
        /// Fallback transom: the face of the bow piece whose centroid lies furthest aft
        /// (highest centroid X), duplicated as its own panel.
        /// </summary>
        static Brep TryExtractTrimTransom(Brep bow, Brep cutter, double tolerance)
        {
            if (bow == null || cutter == null)
            {
                return null;
            }

            // Picks the face whose area centroid has the highest X. Example: faces with centroid X
            // 4000, 8500 and 9100 give the 9100 face, the aft end of the bow piece. Faces whose
            // area properties cannot be computed are skipped.
            BrepFace best = null;
            double highestX = double.MinValue;
            foreach (BrepFace face in bow.Faces)
            {
                if (face == null)
                {
                    continue;
                }

                AreaMassProperties props = AreaMassProperties.Compute(face);
                if (props == null)
                {
                    continue;
                }

                Point3d centroid = props.Centroid;
                if (centroid.X > highestX)
                {
                    highestX = centroid.X;
                    best = face;
                }
            }

            if (best == null)
            {
                return null;
            }

            // The chosen face is duplicated into its own Brep; an invalid duplicate gives null.
            Brep duplicate = best.DuplicateFace(duplicateMeshes: false);
            return duplicate == null || !duplicate.IsValid ? null : duplicate;
        }
    }
}
