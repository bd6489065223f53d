/*
 * Builds rail solids along a vessel hull and unions them onto it. Build first prepares three
 * things for each bay: the surface to search (the bottom panel for bay 0 when present, else the
 * bay extended aft), a limit in X and a step cutter. It then locates rail runs on each surface and
 * drops slivers. For each run, BuildSections places triangular sections at stations bunched toward
 * the start; these are lofted and trimmed at the step cutter, and each kept solid is mirrored
 * across the world ZX plane before all are unioned with the vessel. A failed rail becomes a
 * warning and is skipped, and the shared log ends up in Messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace RalvoNix.Powering.Rails
{
    /// <summary>The RalleTia_Rails orchestrator.</summary>
    public static class RailBuilder
    {
        /// <summary>Build every rail curve and the boolean-unioned hull.</summary>
        public static RailBuildResult Build(Brep vessel, RailDatums datums, RailConfig config, double tol, List<string> log)
        {
            var result = new RailBuildResult { VesselPassthrough = vessel };
            // Early returns still hand the input vessel back through VesselPassthrough.
            if (vessel == null) { result.Messages.Add("No vessel Brep."); return result; }
            if (datums == null || config == null) { result.Messages.Add("Missing datums or config."); return result; }

            var ctx = new RailLocator.Context { Config = config, ZLow = vessel.GetBoundingBox(true).Min.Z, Bottom = datums.BottomPanel, Tol = tol };
            var bays = new List<Brep>();
            // A null bay stays as a null entry so indexes remain aligned with datums.Bays.
            foreach (var s in datums.Bays) bays.Add(s?.ToBrep());
            // nBays is the last index, not a count: three bays give 2, and no bays give -1, which
            // skips every loop.
            var nBays = bays.Count - 1;

            // One hull face per bay; bay 0 uses the bottom panel when there is one.
            var halves = new List<Brep>();
            var halfLimits = new List<double>();
            var stepCutters = new List<Brep>();
            for (var bi = 0; bi <= nBays; bi++)
            {
                var b = bays[bi];
                // Placeholders keep halves, halfLimits and stepCutters index-aligned with bays;
                // the run loop skips null halves.
                if (b == null) { halves.Add(null); halfLimits.Add(0); stepCutters.Add(null); continue; }
                var box = b.GetBoundingBox(true);
                // The last bay has no following bay, so its limit is its own maximum X and its
                // cutter comes from its own edge line moved by the end gap.
                if (bi == nBays)
                {
                    halves.Add(bi == 0 && datums.BottomPanel != null ? datums.BottomPanel : b);
                    halfLimits.Add(box.Max.X);
                    var line = RailBoolean.EdgeLine(b, true);
                    line?.Translate(new Vector3d(-RailConstants.EndGapMm, 0, 0));
                    stepCutters.Add(RailBoolean.StepCutter(line));
                    continue;
                }
                // Other bays are extended aft by StepReachMm so runs can reach the step; if
                // extension returns null, the plain bay is used.
                halves.Add(bi == 0 && datums.BottomPanel != null ? datums.BottomPanel : (RailBoolean.ExtendAft(datums.Bays[bi], RailConstants.StepReachMm) ?? b));
                var nextTop = bays[bi + 1] != null ? RailBoolean.EdgeLine(bays[bi + 1], false) : null;
                var blindX = nextTop != null ? nextTop.GetBoundingBox(true).Max.X : box.Max.X;
                // The limit runs StepOverrunMm past the next bay's edge line so the rail
                // overshoots and is trimmed by the cutter; an edge ending at X 5000 gives 5100.
                halfLimits.Add(blindX + RailConstants.StepOverrunMm);
                stepCutters.Add(StepSolid(box, datums.Cutters, nextTop, log, bi));
            }

            var runs = new List<RailLocator.RailRun>();
            for (var bi = 0; bi <= nBays; bi++)
            {
                if (halves[bi] == null) continue;
                var bb = bays[bi].GetBoundingBox(true).Min.X;
                // For bay 0 the start is widened to the bottom panel's minimum X so runs on the
                // panel are not clipped.
                if (bi == 0 && datums.BottomPanel != null) bb = Math.Min(bb, datums.BottomPanel.GetBoundingBox(true).Min.X);
                runs.AddRange(RailLocator.FindRuns(halves[bi], bi, bb, halfLimits[bi], ctx, result.SkippedRails));
            }
            runs = RailLocator.FilterSlivers(runs, result.SkippedRails);
            log.Add("Located " + runs.Count + " rail runs.");

            var solids = new List<Brep>();
            foreach (var run in runs)
            {
                var bi = run.BayIndex;
                var cutter = stepCutters[bi];
                // The overrun is removed before the start fraction is applied: a 2100 mm run with
                // StartF 0.1 gives railLen 2000 and setback 200 mm; a negative StartF gives no
                // setback.
                var railLen = bi < nBays ? Math.Max(0, run.Length - RailConstants.StepOverrunMm) : run.Length;
                var setback = Math.Max(0, run.Spec.StartF) * railLen;
                if (!BuildSections(halves[bi], run, ctx, setback, out var sections, out var guide))
                {
                    Warn(result, log, $"Bay {bi} rail {run.Spec.Index}: sections failed.");
                    continue;
                }
                var loftSections = new List<Curve>(sections);
                // Only the last bay gets the extra section; other bays already reach past the step
                // through the overrun.
                if (bi == nBays)
                {
                    // One section past the blind end so the last step reaches the hull it is cut from.
                    var last = sections[sections.Count - 1].DuplicateCurve();
                    last.Translate(new Vector3d(RailConstants.StationStepMm, 0, 0));
                    loftSections.Add(last);
                }
                var whole = RailSection.Loft(loftSections, tol);
                Brep cut = null;
                var note = ", cut at the step";
                if (cutter != null) cut = RailBoolean.TrimAtStep(whole, cutter, tol);
                // The fallback order is: trim at the cutter; otherwise the last bay relofts
                // without the extra section, and other bays keep the whole loft only if it ends
                // before the next bay's minimum X.
                if (cut == null && bi == nBays)
                {
                    // Blind end: the rail ends at the last station.
                    cut = RailSection.Loft(sections, tol);
                    note = ", ends at the last station";
                }
                else if (cut == null)
                {
                    // No step cut: the rail is kept only if it stops short of the next bay.
                    cut = whole != null && bays[bi + 1] != null && whole.GetBoundingBox(true).Max.X < bays[bi + 1].GetBoundingBox(true).Min.X ? whole : null;
                    note = ", stops before the step";
                }
                if (cut == null) { Warn(result, log, $"Bay {bi} rail {run.Spec.Index}: loft or step cut failed, rail skipped."); continue; }
                solids.Add(cut);
                // The recorded curve is the guide through the section pivots, not an edge of the
                // trimmed solid.
                result.Curves.Add(new RailCurveItem { BayIndex = bi, RailIndex = run.Spec.Index, HeightMm = run.Spec.HeightMm, Curve = guide });
                log.Add($"Bay {bi} rail {run.Spec.Index}: X {run.X0:0}..{run.X1:0}, starts {setback:0} mm back, height {run.Spec.HeightMm:0} mm, {sections.Count} stations{note}.");
            }

            var both = new List<Brep>();
            // Mirroring across world ZX negates Y, giving the copy on the other side of the
            // centreplane.
            var mirror = Transform.Mirror(Plane.WorldZX);
            foreach (var sole in solids)
            {
                both.Add(sole);
                var m = sole.DuplicateBrep();
                m.Transform(mirror);
                // A mirror reverses handedness, so an inward-facing copy is flipped before the
                // union.
                if (m.SolidOrientation == BrepSolidOrientation.Inward) m.Flip();
                both.Add(m);
            }

            var unioned = RailBoolean.UnionOntoHull(vessel, both, tol, log);
            // Only a closed solid is accepted; otherwise RailedHull stays unset and Solid stays
            // false.
            if (unioned != null && unioned.IsSolid) { result.RailedHull = unioned; result.Solid = true; }
            else result.Warnings.Add($"{RailConstants.StageName} not emitted — union did not produce a closed solid.");

            result.Messages.AddRange(log);
            return result;
        }

        /// <summary>The taper stations of one rail run, or false when fewer than two stations were found.</summary>
        private static bool BuildSections(Brep bay, RailLocator.RailRun run, RailLocator.Context ctx, double setback, out List<Curve> sections, out Curve guide)
        {
            var tol = ctx.Tol;
            sections = new List<Curve>();
            guide = null;
            // Stations keep an end gap clear of both ends of the run.
            double bayLimit = run.X0 + RailConstants.EndGapMm, blindEnd = run.X1 - RailConstants.EndGapMm;
            // The setback is capped at 95% of the span so some length remains; a run from 0 to
            // 1000 spans 2 to 998, and a 200 mm setback moves the start to 202.
            bayLimit += Math.Min(setback, 0.95 * (blindEnd - bayLimit));

            var taperEnd = bayLimit + RailConstants.TaperFraction * (blindEnd - bayLimit);
            var xs = new List<double>();
            for (var i = 0; i < RailConstants.TaperStations; i++)
                xs.Add(bayLimit + (taperEnd - bayLimit) * Math.Pow(i / (double)RailConstants.TaperStations, RailConstants.TaperStationBias));
            // Plateau stations are about StationStepMm apart, with at least two steps; a 1400 mm
            // plateau gives 14 steps and 15 stations.
            var plateauSteps = Math.Max(2, (int)Math.Ceiling((blindEnd - taperEnd) / RailConstants.StationStepMm));
            for (var i = 0; i <= plateauSteps; i++)
                xs.Add(taperEnd + (blindEnd - taperEnd) * i / plateauSteps);

            var pivots = new List<Point3d>();
            foreach (var x in xs)
            {
                var section = RailLocator.SectionAt(bay, x, tol);
                // Stations with no pivot or no triangle are dropped, so sections and pivots stay
                // paired but may number fewer than xs.
                if (!RailLocator.PointOn(section, ctx, run.Spec, x, out var pivot)) continue;
                // f is 0 at the start and 1 at taperEnd, and exceeds 1 on the plateau; with a
                // zero-length taper it is 1.
                var f = taperEnd > bayLimit ? (x - bayLimit) / (taperEnd - bayLimit) : 1.0;
                var h = RailSection.HeightAt(f, run.Spec.HeightMm);
                var tri = RailSection.Triangle(section, pivot, h, run.Spec.FaceAngleDeg, tol);
                if (tri == null) continue;
                sections.Add(tri);
                pivots.Add(pivot);
            }
            if (sections.Count < 2) return false;
            guide = Curve.CreateInterpolatedCurve(pivots, 3);
            return guide != null;
        }

        /// <summary>The step cutter that belongs to this bay, else a cutter from the step line; both moved forward by the end gap.</summary>
        private static Brep StepSolid(BoundingBox bay, IList<Brep> stepCutters, Curve stepLine, List<string> log, int bi)
        {
            var shift = new Vector3d(-RailConstants.EndGapMm, 0, 0);
            var cutter = RailBoolean.StepCutterFor(bay, stepCutters);
            // The cutter is duplicated before moving so the Brep in datums.Cutters is left in
            // place.
            if (cutter != null) { cutter = cutter.DuplicateBrep(); cutter.Translate(shift); return cutter; }
            var cut = stepLine?.DuplicateCurve();
            // With no step line the shift is skipped, and the log records which fallback was
            // taken.
            cut?.Translate(shift);
            var brep = RailBoolean.StepCutter(cut);
            log.Add($"Bay {bi}: no PerfStep cutter at this step, {(brep != null ? "cutting on the step line" : "no step line either")}.");
            return brep;
        }

        /// <summary>
        /// Warnings go to both lists, so they also appear in Messages.
        /// </summary>
        private static void Warn(RailBuildResult r, List<string> log, string msg)
        {
            r.Warnings.Add(msg);
            log.Add(msg);
        }
    }
}
