/*
 * Builds a closed planing-hull Brep from control points and scalar settings, collecting named
 * rails, panels and control points and a running message log in a Result. Build derives the
 * starboard rails, mirrors them for port, and passes both arrays to Close along with a callback
 * that lofts the chine and bottom panels. Close adds the topsides, stem blends, deck and transom,
 * then joins and validates, and finally applies the profile trim. Close writes through the rail
 * arrays and the Result it receives, so a reshaped sheer is visible to the caller. Any exception
 * inside Build ends in Fail instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// The planing-hull pipeline behind HullFair1: rails from the control points, shell panels lofted
    /// between them, stem, deck and transom, then join, cap and validate, with a STAGE line per step.
    /// The closing steps are shared with <see cref="HullDisplacementPipeline"/>.
    /// </summary>
    public static class HullPipeline
    {
        /// <summary>
        /// Panels, PanelNames, Curves and CurveNames are views of the named lists. The demihull
        /// split in Close relies on PanelNames[i] naming Panels[i].
        /// </summary>
        public sealed class Result
        {
            /// <summary>
            /// Takes every STAGE line and every step message; Fail also writes here.
            /// </summary>
            public readonly List<string> Messages = new List<string>();
            public readonly List<string> Warnings = new List<string>();
            /// <summary>
            /// Stays false until a validator or the profile trim sets it; Fail forces it back to
            /// false.
            /// </summary>
            public bool IsValid;
            public Brep Hull;
            public readonly NamedPanelList NamedPanels = new NamedPanelList();
            public readonly NamedCurveList NamedCurves = new NamedCurveList();
            public readonly NamedPointList NamedCtrlPts = new NamedPointList();
            public List<Brep> Panels => NamedPanels.Panels;
            public List<string> PanelNames => NamedPanels.Names;
            public List<Curve> Curves => NamedCurves.Curves;
            public List<string> CurveNames => NamedCurves.Names;
        }

        /// <summary>
        /// Mirror about the world ZX plane, which negates Y and so maps a starboard curve onto the
        /// port side.
        /// </summary>
        internal static readonly Transform MirrorXZ = Transform.Mirror(Plane.WorldZX);

        /// <summary>Chine height at the bow as a factor of the stem sheer height; above 1 it is a percentage.</summary>
        public static double NormalizeChineHeightFactor(double factor, ICollection<string> messages) =>
            HullDisplacementCurveBuilder.NormalizeHeightFactor(factor, "ChnHF", messages);

        /// <summary>
        /// Stage lines share the Messages list with ordinary messages and differ from them only by
        /// this prefix.
        /// </summary>
        internal static void Stage(Result r, string text) => r.Messages.Add("STAGE: " + text);

        /// <summary>
        /// Null passes through, so a rail that failed to build gives a null port rail here instead
        /// of an exception.
        /// </summary>
        internal static Curve Mirrored(Curve c) => c == null ? null : HullDisplacementCurveBuilder.Mirrored(c);

        public static Result Build(HullControlPoints cp, double chineHeightF, double chineWidth, double chineAngleDeg, double tol,
            double boa, double stemBlendF, double deckCamber, double chineStraightF, double bowHt, double bowFlareF, double sternHt,
            double sternFlareF, int topLoft, Curve transomCurve, double transomCamber, double hardForefoot, double forefootOffsetF,
            HullAsymmetryParams asym, bool allowOpenShell)
        {
            var r = new Result();
            var m = r.Messages;
            // A null argument becomes the inactive set, so the later IsActive checks need no null
            // test.
            asym ??= HullAsymmetryParams.Inactive;
            try
            {
                TopLoftType loft = ShapeTopside.ParseTopLoft(topLoft, m);
                // The three aft points are snapped onto one transom plane. The snapped points, not
                // the raw ones, end the sheer, chine and keel, so every rail finishes on X =
                // aft.PlaneX, the plane the transom cap uses later.
                AftPlaneResult aft = HullTransomBuilder.CoplanariseAftPoints(new[] { cp.SheerAftB, cp.ChineSternB, cp.BilgeSternB });
                Point3d shS4 = aft.Snapped[0], chS4 = aft.Snapped[1], bgS4 = aft.Snapped[2];
                Curve sheer = HullCurveBuilder.BuildSheerCurve(cp.StemSheerB, cp.StemSheerE, cp.SheerAftE, shS4);
                Point3d chB1 = HullCurveBuilder.DeriveChineBasePoint(cp.BowAngleA, cp.StemSheerB, chineHeightF);
                Point3d straight = HullCurveBuilder.DeriveStraightChinePoint(cp.SheerAftE, shS4, chS4, chineStraightF, m);
                Curve inner = HullCurveBuilder.BuildChineCurve(chB1, cp.ChineE, straight, chS4);
                // ff returns the forefoot point, which is only recorded among the control points.
                Curve keel = HullCurveBuilder.BuildKeelCurve(chB1, cp.BowAngleA, cp.BilgeSternE, bgS4, hardForefoot, forefootOffsetF, m, out Point3d ff);
                Curve outer = HullCurveBuilder.DeriveOuterChineCurve(inner, chineWidth, chineAngleDeg, HullCurveBuilder.PrincipalToMm(boa));
                HullCtrlPtBuilder.AddPlaning(r.NamedCtrlPts, cp, chB1, shS4, chS4, bgS4, straight, ff, sheer, inner, keel);
                Stage(r, $"Rails built: sheer, chine (inner/outer), keel; transom plane X = {aft.PlaneX:F1} mm (aft points moved ≤ {aft.MaxDrift:F1} mm).");

                // Port rails mirror the unscaled starboard rails; on a Jsym demihull the inner (starboard) side is then reshaped.
                var port = new[] { Mirrored(sheer), Mirrored(outer), Mirrored(inner) };
                // Port was mirrored before this, so only the starboard inner chine is scaled. The
                // outer chine is then rebuilt from the scaled rail with width times
                // InnerChineWidthF, because the earlier outer rail still follows the unscaled one.
                if (asym.IsActive) asym.ApplyPlaningInnerChineScale(ref inner);
                if (asym.IsActive) outer = HullCurveBuilder.DeriveOuterChineCurve(inner, chineWidth * asym.InnerChineWidthF, chineAngleDeg, HullCurveBuilder.PrincipalToMm(boa));
                // Rail order matters: 0 is the sheer, 1 the rail the topside lands on, 2 the next
                // rail down. Close and the lower-panel callback index the rails this way.
                var starboard = new[] { sheer, outer, inner };
                // Gives Sheer_S/P, Chine_OS/OP and Chine_IS/IP.
                AddRails(r, starboard, port, new[] { "Sheer", "Chine_O", "Chine_I" });
                // One keel curve serves both bottom panels, so it is neither mirrored nor given a
                // side suffix.
                r.NamedCurves.Add("Keel", keel);

                Close(r, starboard, port, loft, bowHt, bowFlareF, sternHt, sternFlareF, deckCamber, boa, stemBlendF, tol, asym,
                    (s, p) =>
                    {
                        // Runs inside Close after the topsides. The chine flat lies between the
                        // outer (1) and inner (2) rails, and the bottom runs from the inner chine
                        // to the shared keel.
                        r.NamedPanels.Add("Chine_S", HullSurfaceBuilder.TryStraightLoft(s[1], s[2], "Chine_S"));
                        r.NamedPanels.Add("Chine_P", HullSurfaceBuilder.TryStraightLoft(p[1], p[2], "Chine_P"));
                        r.NamedPanels.Add("Bottom_S", HullSurfaceBuilder.TryStraightLoft(s[2], keel, "Bottom_S"));
                        r.NamedPanels.Add("Bottom_P", HullSurfaceBuilder.TryStraightLoft(p[2], keel, "Bottom_P"));
                    },
                    aft.PlaneX, transomCurve, transomCamber, allowOpenShell);
            }
            catch (Exception ex)
            {
                // Whatever was added before the exception stays in the Result, which is marked
                // invalid.
                Fail(r, ex);
            }
            return r;
        }

        internal static void Fail(Result r, Exception ex)
        {
            r.Messages.Add("Hull build failed: " + ex.Message);
            Stage(r, "Vessel failed to close — the pipeline stopped.");
            r.IsValid = false;
        }

        /// <summary>Names the rails: Sheer_S/P, Chine_OS/OP, Chine_IS/IP, Bilge_S/P (the base name plus S or P).</summary>
        internal static void AddRails(Result r, Curve[] starboard, Curve[] port, string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                // A name that already contains an underscore gets the side letter appended
                // directly: "Chine_O" gives Chine_OS, while "Sheer" gives Sheer_S.
                string sep = names[i].Contains('_') ? "" : "_";
                r.NamedCurves.Add(names[i] + sep + "S", starboard[i]);
                r.NamedCurves.Add(names[i] + sep + "P", port[i]);
            }
        }

        /// <summary>
        /// The steps after the rails: InterCrv and the topsides (sheer → outer rail), the lower panels,
        /// the stem where the two sides' bow ends stand apart, the deck, the transom, join/cap/validate and
        /// the profile trim. rails[0] is the sheer, rails[1] the rail the topside lands on.
        /// </summary>
        internal static void Close(Result r, Curve[] starboard, Curve[] port, TopLoftType loft, double bowHt, double bowFlareF,
            double sternHt, double sternFlareF, double deckCamber, double boa, double stemBlendF, double tol, HullAsymmetryParams asym,
            Action<Curve[], Curve[]> lowerPanels, double aftPlaneX, Curve transomCurve, double transomCamber, bool allowOpenShell,
            bool topsides = true)
        {
            var m = r.Messages;
            if (topsides)
            {
                Curve interS = ShapeTopside.BuildInterCrv(starboard[0], starboard[1], bowHt, bowFlareF, sternHt, sternFlareF, TopsideZBase.OuterChine, m);
                Curve interP = Mirrored(interS);
                if (asym.IsActive)
                {
                    // For a demihull, the port InterCrv comes from the port rails themselves,
                    // because starboard is about to be reshaped. A null message list keeps the log
                    // from repeating lines for the second side.
                    interP = ShapeTopside.BuildInterCrv(port[0], port[1], bowHt, bowFlareF, sternHt, sternFlareF, TopsideZBase.OuterChine, null);
                    HullAsymmetryParams.ScaleInnerTopsideRails(ref starboard[0], ref interS, asym.InnerTopsideFlareF, deckCamber, HullCurveBuilder.PrincipalToMm(boa), 0.0, m, loft);
                    Curve raised = ShapeTopside.RaiseSheerForBridgedeck(starboard[0], starboard[1], port[0], asym.BclMm, deckCamber,
                        ShapeTopside.DeckClearanceSpanMm(starboard[0], port[0], HullCurveBuilder.PrincipalToMm(boa)), loft, tol, m);
                    if (!ReferenceEquals(raised, starboard[0])) HullAsymClosure.ReportStage(m, HullAsymClosure.StageTopsidesExtended);
                    starboard[0] = raised;
                    // Replaces the Sheer_S entry in place, which requires AddRails to have added
                    // that name first. Writing starboard[0] also changes the array that the stem
                    // and deck steps read later.
                    r.NamedCurves.Curves[r.NamedCurves.Names.IndexOf("Sheer_S")] = raised;
                }
                r.NamedCurves.Add("InterCrv_S", interS);
                r.NamedCurves.Add("InterCrv_P", interP);
                if (loft != TopLoftType.None) m.Add(ShapeTopside.FormatLoftStatus(loft, true));
                r.NamedPanels.Add("Topside_S", ShapeTopsideLoft.BuildTopside(starboard[0], interS, starboard[1], loft, m));
                // The null message list again keeps port messages from doubling the starboard
                // ones.
                r.NamedPanels.Add("Topside_P", ShapeTopsideLoft.BuildTopside(port[0], interP, port[1], loft, null));
            }
            // The lower panels are added after the topsides, so the panel list starts with
            // Topside_S and Topside_P.
            lowerPanels(starboard, port);
            Stage(r, $"Shell panels lofted between the rails: {string.Join(", ", r.PanelNames)}.");

            // Stem: where a rail's two bow ends stand apart, they are joined by a bow blend and the blends are lofted.
            double f = stemBlendF >= 10.0 ? stemBlendF / 100.0 : stemBlendF;
            // f is the StmBF factor, with values of 10 or more read as percent: 42 becomes 0.42,
            // while 0.42 stays 0.42. A rail gets a bow extension only when its two bow ends are
            // more than max(10·tol, 1) apart, so tol 0.01 gives 1. The blend factor is 0.42·f,
            // with a negative f clamped to 0.
            var ext = new Curve[starboard.Length];
            for (int i = 0; i < starboard.Length; i++)
                if (Bow(starboard[i]).DistanceTo(Bow(port[i])) > Math.Max(tol * 10.0, 1.0))
                    ext[i] = HullStemIsoBuilder.BowExtension(starboard[i], port[i], tol, 0.42 * Math.Max(f, 0.0));
            // Chine_OS is present only when a chine flat was named, and it selects ChineBow for
            // the second rail pair.
            bool chineFlat = r.CurveNames.Contains("Chine_OS");
            int stems = 0;
            // Adjacent rails are paired: pair 0 becomes Stem_Top, pair 1 becomes ChineBow when a
            // chine flat exists, and any other pair becomes Stem_Bot. A pair is skipped unless
            // both of its rails got extensions.
            for (int i = 0; i + 1 < ext.Length; i++)
            {
                if (ext[i] == null || ext[i + 1] == null) continue;
                string name = i == 0 ? "Stem_Top" : i == 1 && chineFlat ? "ChineBow" : "Stem_Bot";
                Brep stem = name == "ChineBow" ? HullStemIsoBuilder.BuildChineBow(ext[i], ext[i + 1], m)
                    : HullSurfaceBuilder.TryStraightLoft(ext[i], ext[i + 1], name);
                if (stem != null) { r.NamedPanels.Add(name, stem); stems++; }
            }
            Stage(r, stems > 0
                ? $"Stem closed with {stems} bow blend panel(s) (StmBF {f:G})."
                : "Stem closed on the centreline: both sides' rails meet at the bow, no blend needed.");

            // Deck: flat between the sheers, or cambered through a crown rail lifted DkC% of the local beam.
            Brep deck;
            // A camber at or below zero gives a straight loft between the two sheers.
            if (deckCamber <= 0.0) deck = HullSurfaceBuilder.TryStraightLoft(starboard[0], port[0], "Deck");
            else
            {
                Point3d[] s = ShapeTopside.ExtractFourControlPoints(starboard[0], "sheer");
                Point3d[] p = ShapeTopside.ExtractFourControlPoints(port[0], "port sheer");
                // Crown points pair the two sheers' control points by index. Each is their
                // midpoint lifted by DkC% of the distance between them: DkC 5 with points 2000
                // apart lifts 100. The crown is a degree-3 curve through four points.
                var crown = Curve.CreateControlPointCurve(s.Select((a, i) =>
                    0.5 * (a + p[i]) + new Vector3d(0, 0, deckCamber / 100.0 * a.DistanceTo(p[i]))), 3);
                deck = HullSurfaceBuilder.MultiRailLoft(new[] { starboard[0], crown, port[0] }, LoftType.Normal, "Deck");
            }
            r.NamedPanels.Add("Deck", deck);
            Stage(r, $"Deck built between the sheers (DkC% {deckCamber:G}).");

            // Transom: the planar cap of the joined shell's aft naked edges.
            Brep shell = Brep.JoinBreps(r.Panels, tol)?.FirstOrDefault();
            // The first piece of the joined shell supplies the aft naked edges. If the join yields
            // nothing, the transom stays null and the validator is told there is none.
            Brep transom = shell == null ? null : HullTransomBuilder.BuildTransomFromJoinedShell(shell, aftPlaneX, tol);
            r.NamedPanels.Add("Transom", transom);
            Stage(r, transom != null ? $"Transom capped on X = {aftPlaneX:F1} mm." : "Transom: no planar cap from the aft edges — left to the validator.");

            HullValidationResult v;
            if (asym.IsActive)
            {
                var closure = new List<string>();
                string[] sides = { "_S", "_P" };
                // The demihull split goes by name suffix: _S and _P panels per side. The remaining
                // panels, apart from the deck and transom, span both sides; these are the stem
                // panels.
                var st = r.Panels.Where((b, i) => r.PanelNames[i].EndsWith("_S")).ToList();
                var po = r.Panels.Where((b, i) => r.PanelNames[i].EndsWith("_P")).ToList();
                var spanning = r.Panels.Where((b, i) => !sides.Any(x => r.PanelNames[i].EndsWith(x)) && b != deck && b != transom).ToList();
                v = HullAsymClosure.CloseDemihull(st, po, spanning, deck, transom, aftPlaneX, tol, closure);
                m.AddRange(v.Messages);
                Brep hull = null; bool valid = false;
                // AdoptClosureHull decides the hull and its validity from the closure result.
                HullAsymClosure.AdoptClosureHull(ref hull, ref valid, v.Hull, v.IsValid, closure, m);
                r.Hull = hull; r.IsValid = valid;
            }
            else
            {
                // The flag tells the validator whether a transom cap was built.
                v = HullValidator.JoinCapAndValidate(r.Panels, tol, aftPlaneX, transom != null, transom);
                m.AddRange(v.Messages);
                r.Hull = v.Hull; r.IsValid = v.IsValid;
                Stage(r, r.IsValid ? "Vessel closed — the hull is a solid." : "Vessel failed to close — hull is not a solid.");
            }

            // Open shells are allowed through the trim whenever asymmetry is active, as well as
            // when requested.
            ProfileTrimResult trim = HullProfileTrim.Apply(r.Hull, r.IsValid, transomCurve, transomCamber, boa, r.NamedPanels, r.NamedCurves,
                m, allowOpenShell || asym.IsActive);
            // Only Applied replaces the hull and its validity, and Failed marks the result
            // invalid. Any other status leaves the validated result unchanged.
            if (trim.Status == ProfileTrimStatus.Applied) { r.Hull = trim.Hull; r.IsValid = trim.IsValid; Stage(r, "Profile trim applied along the transom curve."); }
            else if (trim.Status == ProfileTrimStatus.Failed) { r.IsValid = false; Stage(r, "Profile trim failed — the hull is not valid."); }
        }

        /// <summary>
        /// Takes the endpoint with the smaller X, whichever way the curve runs, and takes the start
        /// on a tie.
        /// </summary>
        static Point3d Bow(Curve c) => c.PointAtStart.X <= c.PointAtEnd.X ? c.PointAtStart : c.PointAtEnd;
    }
}
