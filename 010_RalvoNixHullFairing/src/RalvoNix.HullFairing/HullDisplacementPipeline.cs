/*
 * Builds the stage-one displacement hull and always returns a Result, with any exception recorded
 * on it rather than thrown. The bow chine and bilge points come from the height factors, and the
 * three aft points are snapped onto one transom plane. Sheer, chine and bilge rails are built,
 * copied to port, adjusted on starboard when asymmetry is active and trimmed to an optional bow
 * curve. The rails then go to HullPipeline.Close, whose callback adds the variant's panels: a
 * full-width shell, split into topside and bottom when possible, or chine flats plus a bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// The displacement-hull pipeline behind HullDisp (stage 1: rails, shell panels and the closed hull).
    /// Displacement Chine: topside to the outer chine, a per-side chine flat, and a full-width bottom over
    /// the bilge rails (and the centre rail when asked). Round Bilge: one full-width shell sheer to sheer,
    /// split into topside and bottom. The closing steps are <see cref="HullPipeline"/>'s.
    /// </summary>
    public static class HullDisplacementPipeline
    {
        /// <summary>
        /// RoundBilge drops the outer chine rail and the chine flats; DisplacementChine keeps both.
        /// </summary>
        public enum Variant { DisplacementChine, RoundBilge }

        public static HullPipeline.Result BuildStage1(HullControlPoints cp, Variant variant, double stemFac, double chineFac,
            double chineWidth, double chineAngleDeg, bool withCentreRail, double boa, double tol, double stemBlendF, double deckCamber,
            double bowHeightF, double bowFlareF, double sternHeightF, double sternFlareF, int topLoft, Curve trimCurve,
            double transomCamber, double hardForefoot, double forefootOffsetF, HullAsymmetryParams asym, bool trimBelowChine,
            double? tbDistCm, Curve bowCurve, double? upFromDatumCm)
        {
            var r = new HullPipeline.Result();
            var m = r.Messages;
            // A null asym becomes the inactive set, so the later IsActive checks need no null
            // test.
            asym ??= HullAsymmetryParams.Inactive;
            bool round = variant == Variant.RoundBilge;
            try
            {
                TopLoftType loft = ShapeTopside.ParseTopLoft(topLoft, m);
                stemFac = HullDisplacementCurveBuilder.NormalizeHeightFactor(stemFac, "StmHF", m);
                chineFac = HullDisplacementCurveBuilder.NormalizeHeightFactor(chineFac, "ChnHF", m);
                // Only a warning, and the build goes on: it is raised on the normalised factors,
                // and equal values such as 0.5 and 0.5 also trigger it.
                if (stemFac >= chineFac) r.Warnings.Add($"StmHF {stemFac:G} is not below ChnHF {chineFac:G} — the bilge starts above the chine.");
                // The code reads Snapped back in the order given, so index 0 is the sheer end, 1
                // the chine end and 2 the bilge end; PlaneX is reported and passed to Close.
                AftPlaneResult aft = HullTransomBuilder.CoplanariseAftPoints(new[] { cp.SheerAftB, cp.ChineSternB, cp.BilgeSternB });
                Point3d shS4 = aft.Snapped[0], chS4 = aft.Snapped[1], bgS4 = aft.Snapped[2];
                // The chine and bilge bow points come from the same two control points and differ
                // only in the factor used.
                Point3d chB1 = HullDisplacementCurveBuilder.DeriveBowLinePoint(cp.BowAngleA, cp.StemSheerB, chineFac);
                Point3d bgB1 = HullDisplacementCurveBuilder.DeriveBowLinePoint(cp.BowAngleA, cp.StemSheerB, stemFac);
                Curve sheer = HullDisplacementCurveBuilder.BuildSheerRail(cp.StemSheerB, cp.StemSheerE, cp.SheerAftE, shS4);
                Curve chine = HullDisplacementCurveBuilder.BuildChineRail(chB1, cp.ChineE, cp.ChineSternE, chS4);
                // The out point ff is the forefoot point, recorded with the other control points
                // on the next line.
                Curve bilge = HullDisplacementCurveBuilder.BuildBilgeRail(bgB1, cp.BilgeBowB, cp.BilgeBowE, cp.BilgeSternE, bgS4,
                    hardForefoot, forefootOffsetF, m, out Point3d ff);
                HullCtrlPtBuilder.AddDisplacement(r.NamedCtrlPts, cp, chB1, bgB1, shS4, chS4, bgS4, ff, sheer, chine, bilge);

                // Outboard to inboard: sheer, [outer chine,] chine, bilge.
                var rails = new List<Curve> { sheer };
                // names runs parallel to rails: chine hull 0 Sheer, 1 Chine_O, 2 Chine_I, 3 Bilge;
                // round bilge 0 Sheer, 1 Chine, 2 Bilge.
                var names = new List<string> { "Sheer" };
                if (!round)
                {
                    rails.Add(HullDisplacementCurveBuilder.DeriveOuterChineRail(chine, chineWidth, chineAngleDeg, HullCurveBuilder.PrincipalToMm(boa)));
                    names.Add("Chine_O");
                }
                rails.Add(chine); names.Add(round ? "Chine" : "Chine_I");
                rails.Add(bilge); names.Add("Bilge");
                // Port copies are mirrored before asymmetry is applied, so the scaling below
                // changes starboard only.
                Curve[] port = rails.Select(HullPipeline.Mirrored).ToArray();
                Curve[] starboard = rails.ToArray();
                if (asym.IsActive)
                {
                    // The last slot is the bilge in both variants.
                    asym.ApplyDisplacementBilgeScale(ref starboard[starboard.Length - 1]);
                    // Index 2 is Chine_I only in the chine variant, which is why the round hull
                    // skips this scale.
                    if (!round) asym.ApplyPlaningInnerChineScale(ref starboard[2]);
                }

                if (bowCurve != null && bowCurve.IsValid)
                {
                    // Because of the short-circuit, port is trimmed only when the starboard trim
                    // returned true, and the message appears only when both succeed.
                    if (HullBowTrim.TrimRails(bowCurve, tol, names, starboard, m) && HullBowTrim.TrimRails(bowCurve, tol, names, port, m))
                        m.Add(HullBowTrim.WarningPrefix + "rails cut back to the bow curve.");
                }
                HullPipeline.AddRails(r, starboard, port, names.ToArray());
                foreach (string w in HullDisplacementCurveBuilder.CheckRailOrdering(starboard, names)) r.Warnings.Add(w);
                HullPipeline.Stage(r, $"Rails built ({(round ? "round bilge" : "displacement chine")}): {string.Join(", ", r.CurveNames)}; transom plane X = {aft.PlaneX:F1} mm.");

                // The centre rail joins the final starboard and port bilges, after trimming and
                // asymmetry.
                Curve centre = withCentreRail ? HullDisplacementCurveBuilder.BuildCentreBilgeRail(starboard[starboard.Length - 1], port[port.Length - 1]) : null;
                if (centre != null) r.NamedCurves.Add("Bilge_C", centre);

                // The callback indexes s and p like the rails list, so it relies on the rail order
                // set above.
                HullPipeline.Close(r, starboard, port, loft, bowHeightF, bowFlareF, sternHeightF, sternFlareF, deckCamber, boa, stemBlendF, tol, asym,
                    (s, p) =>
                    {
                        int n = s.Length;
                        if (!round)
                        {
                            // In the chine variant s[1] and s[2] are Chine_O and Chine_I, so each
                            // flat spans the chine width on its side.
                            r.NamedPanels.Add("Chine_S", HullSurfaceBuilder.TryStraightLoft(s[1], s[2], "Chine_S"));
                            r.NamedPanels.Add("Chine_P", HullSurfaceBuilder.TryStraightLoft(p[1], p[2], "Chine_P"));
                        }
                        // Full width: round bilge from sheer to sheer, chine hull from inner chine to inner chine.
                        var across = s.Skip(round ? 0 : 2).Concat(centre != null ? new[] { centre } : new Curve[0])
                            .Concat(p.Skip(round ? 0 : 2).Reverse()).ToList();
                        // across runs from one side to the other. For a chine hull with a centre
                        // rail it is Chine_I, Bilge, Bilge_C, then port Bilge and Chine_I
                        // reversed.
                        Brep full = HullSurfaceBuilder.MultiRailLoft(across, LoftType.Loose, round ? "Shell" : "Bottom");
                        if (!round) { r.NamedPanels.Add("Bottom", full); return; }
                        // When the split fails, the whole loft is kept as one "Shell" panel and no
                        // TbDist curve is added.
                        if (HullSurfaceBuilder.TrySplitRoundBilgeTopBottom(full, s[0], p[0], HullPipeline.MirrorXZ, tbDistCm, stemBlendF, tol,
                                out Brep top, out Brep bottom, out Curve tbRail, m, upFromDatumCm))
                        {
                            r.NamedPanels.Add("Topside", top);
                            r.NamedPanels.Add("Bottom", bottom);
                            r.NamedCurves.Add("TbDist", tbRail);
                        }
                        else r.NamedPanels.Add("Shell", full);
                    },
                    aft.PlaneX, trimCurve, transomCamber, false, topsides: !round);
            }
            catch (Exception ex)
            {
                // Fail records the exception, and the warning repeats its message so it shows with
                // the other warnings.
                HullPipeline.Fail(r, ex);
                r.Warnings.Add("Hull build failed: " + ex.Message);
            }
            return r;
        }
    }
}
