/*
 * Finds how a closed triangle mesh floats: the plane that displaces weight/rho of volume, at the
 * attitude where the centre of buoyancy lines up with the centre of gravity along the plane
 * normal. Prepare fixes the bounding box, its centre and the target volume. SolveHeight slides a
 * plane along a given normal, calling Clip for volume, waterplane area and CoB, until the volume
 * matches. Solve, SolveMultihull and GZ drive SolveHeight through the attitude evaluators, and
 * Finish packs the chosen attitude into a SolverResult. Per-thread scratch and a remembered height
 * carry over between SolveHeight calls on the same vertex array.
 */
using System;
using System.Globalization;
using Rhino.Geometry;

//
// Hydrostatic Equilibrium Solver: mesh clipper, equilibrium solves and righting levers.
//
// Body frame conventions (MhAttitudePlane): the hull stays put, the waterplane tilts.
//   n = (sinT·cosH, −sinH, cosT·cosH) for heel H and trim parameter T.
//   H > 0 puts the +y side low. T < 0 puts the +x (aft) end low; TrimDeg = −T, so TrimDeg > 0 is by the stern.
//   e_l = (cosT, 0, −sinT) is the longitudinal and e_t = n × e_l the transverse direction in the waterplane
//   (e_t is the body Y axis projected). Offsets are CoB − CoG: du along e_t, dv (dl) along e_l.
//   du = dU/dH and −cosH·dv = dU/dT for U = (CoG − CoB)·n at constant volume, so du is also the righting lever GZ.
// Solve itself steps in a tangent chart of n (no gimbal lock) and reports n back as (H, T) with |T| ≤ 90°.
// GZ within 15° of beam ends (cf. IsBeamDownHeel) trims about the horizontal transverse axis instead:
//   n = (sinθ, −sinP·cosθ, cosP·cosθ), since there the T family only swings n round a small cone about −Y.
//

public partial class Script_Instance
{
    /// <summary>Centre of flotation (mm): centroid of the whole waterplane.</summary>
    private static Point3d CofPoint(in PlaneD wp, in HydroState st, double mmToM, bool multihull)
    {
        // Monohull and multihull alike: small rotations at constant volume turn about the centroid of the
        // whole (possibly split) waterplane, even where it lies between the hulls, so multihull changes nothing.
        Vec3 p = wp.Origin + st.Uf * wp.U + st.Vf * wp.V;
        // Dividing by mmToM turns the waterplane's units back into millimetres; with mmToM =
        // 0.001, a coordinate of 1.2 becomes 1200.
        return new Point3d(p.X / mmToM, p.Y / mmToM, p.Z / mmToM);
    }

    public static partial class EquilibriumSolver
    {
        private const double RadToDeg = 180.0 / Math.PI;
        /// <summary>
        /// Chart offset for the forward-difference Hessian in Solve; each Newton pass costs two
        /// extra volume-matched evaluations at this offset.
        /// </summary>
        private const double FdStepRad = 2e-4;

        // Scratch buffer for vertex distances and the last volume-matched height (per thread).
        [ThreadStatic] private static double[] _clipDist;
        /// <summary>
        /// _hintVerts, _hintVol and _hintH form one warm-start record. SolveHeight reuses _hintH
        /// only when the same array object and the same target volume come back, and it rewrites
        /// all three after each successful solve.
        /// </summary>
        [ThreadStatic] private static Vec3[] _hintVerts;
        [ThreadStatic] private static double _hintVol;
        [ThreadStatic] private static double _hintH;

        // One volume-matched attitude.
        private struct Att
        {
            /// <summary>
            /// H and T are heel and trim in radians, Du and Dv are the CoB − CoG offsets along e_t
            /// and e_l, and Pot is (CoG − CoB)·N as MakeAtt fills it.
            /// </summary>
            public double H, T, Du, Dv, Pot;
            public PlaneD Plane;
            public HydroState St;
            /// <summary>
            /// Combined offset length, zero at equilibrium; Du = 3e-4 and Dv = 4e-4 give 5e-4,
            /// which the status text prints as 0.50 mm.
            /// </summary>
            public double Align => Math.Sqrt(Du * Du + Dv * Dv);
        }

        // -------------------- Public solves --------------------

        /// <summary>
        /// Free-floating equilibrium: damped Newton on the gradient of U = (CoG − CoB)·N at constant volume, in a
        /// tangent chart of the normal re-centred each step (no gimbal lock at beam ends), steering to a minimum.
        /// </summary>
        public static SolverResult Solve(Vec3[] verts, int[] tris, Vec3 cog, double weightKg, double rho, SolverOptions opt)
        {
            SolverResult res = new SolverResult { Status = "NO_CONVERGE" };
            if (!Prepare(verts, tris, weightKg, rho, out Vec3 lo, out Vec3 hi, out Vec3 c, out double vTarget))
            {
                res.Status = "NO_CONVERGE: empty mesh or bad weight/rho";
                res.Waterplane = new PlaneD(new Vec3(0, 0, 1), in cog);
                return res;
            }
            // A non-positive tolerance is raised to 1e-9, since Align is a length and rarely
            // reaches exactly zero.
            opt.TolAlign = Math.Max(opt.TolAlign, 1e-9);
            // Non-positive options fall back to defaults: 40 iterations per run, no negative
            // restart count, and a π/18 cap on each chart step.
            int maxIter = opt.MaxIter > 0 ? opt.MaxIter : 40;
            int maxRestarts = Math.Max(0, opt.MaxRestarts);
            double maxStep = opt.MaxAngleStepRad > 0 ? opt.MaxAngleStepRad : Math.PI / 18.0;
            int evals = 0;

            // Upright first, without the clock, so every status has a waterplane.
            if (!EvalAttitude(verts, tris, in cog, in lo, in hi, in c, vTarget, 0.0, 0.0, in opt, false, ref evals, out Att cur))
                return Sinks(verts, tris, in cog, in lo, in hi, vTarget, "NO_CONVERGE", ref evals);

            // best holds the smallest Align seen anywhere and is the fallback result. eq holds the
            // first unstable equilibrium met, and is used only when no stable one is found.
            Att best = cur, eq = cur;
            // iters counts every Newton step for the report; runIters resets at each restart and
            // caps one run at maxIter.
            int iters = 0, runIters = 0, restarts = 0;
            bool converged = false, timedOut = false, haveEq = false;
            // Restart heels in radians, in sign-alternating pairs, chosen by restart count; the
            // trim for a restart comes from best.
            double[] seedHeel = { 0.2617993877991494, -0.2617993877991494, 0.5235987755982988, -0.5235987755982988 };

            // Each pass does one of three things: accepts a step, handles a point within
            // tolerance, or restarts. The loop ends on convergence, timeout, a failed evaluation,
            // or exhausted restarts.
            while (true)
            {
                if (cur.Align < best.Align) best = cur;
                // The clock is checked once per pass, before any new evaluation.
                if (opt.TimedOut) { timedOut = true; break; }

                // Chart at the current normal; g = grad U there, J its forward-difference Hessian.
                Vec3 n0 = cur.Plane.N;
                // The chart is rebuilt around the current normal on every pass, so steps are
                // measured from n0 and never pass through a singular angle.
                ChartFrame(in n0, out Vec3 e1, out Vec3 e2);
                Vec3 gb = cog - cur.St.CoB;
                // At chart offset (0, 0) the normal's derivatives are e1 and e2 themselves, so g0
                // and g1 are grad U without another evaluation.
                double g0 = Vec3.Dot(in gb, in e1), g1 = Vec3.Dot(in gb, in e2);
                // The non-short-circuit & runs both probes even if the first fails. Each probe
                // shifts one chart coordinate by FdStepRad and returns the gradient there.
                bool haveJ = ChartEval(verts, tris, in cog, in lo, in hi, in c, vTarget, in n0, in e1, in e2, FdStepRad, 0.0,
                                 in opt, ref evals, out Att _, out double a0, out double a1)
                             & ChartEval(verts, tris, in cog, in lo, in hi, in c, vTarget, in n0, in e1, in e2, 0.0, FdStepRad,
                                 in opt, ref evals, out Att _, out double b0, out double b1);
                if (!haveJ && opt.TimedOut) { timedOut = true; break; }
                // Column 0 comes from the e1 probe and column 1 from the e2 probe; g0 = 1e-3 and
                // a0 = 1.2e-3 give j00 = 2e-4 / 2e-4 = 1.
                double j00 = (a0 - g0) / FdStepRad, j10 = (a1 - g1) / FdStepRad;
                double j01 = (b0 - g0) / FdStepRad, j11 = (b1 - g1) / FdStepRad;
                // The off-diagonals are averaged because forward differences leave J slightly
                // unsymmetric. (v0, v1) is the unit eigenvector of the smaller eigenvalue, the
                // direction along which U curves least or falls.
                SymEigen(j00, 0.5 * (j01 + j10), j11, out double lMin, out double lMax, out double v0, out double v1);
                // A positive smallest eigenvalue means U has a local minimum here; without a
                // Hessian the point is never called stable.
                bool stable = haveJ && lMin > 0.0;
                double det = j00 * j11 - j01 * j10;
                // scale is the larger eigenvalue magnitude, used below to judge whether det is too
                // small for a Newton solve.
                double scale = Math.Max(Math.Abs(lMax), Math.Abs(lMin));

                // Within tolerance: either accept the point or, for an unstable balance, push off
                // and keep searching.
                if (cur.Align <= opt.TolAlign)
                {
                    if (stable && cur.Align > 1e-9)
                    {
                        // One Newton polish with the Hessian at hand; kept only if it aligns better.
                        double p0 = -(j11 * g0 - j01 * g1) / det, p1 = -(-j10 * g0 + j00 * g1) / det;
                        // The polish solves J·p = −g by Cramer's rule. It is skipped if longer
                        // than maxStep, and it replaces cur only if the evaluated result has a
                        // smaller Align.
                        if (Math.Sqrt(p0 * p0 + p1 * p1) <= maxStep
                            && ChartEval(verts, tris, in cog, in lo, in hi, in c, vTarget, in n0, in e1, in e2, p0, p1,
                                in opt, ref evals, out Att polished, out _, out _)
                            && polished.Align < cur.Align)
                            cur = polished;
                    }
                    // Accepted when J is positive definite, when J could not be formed, or when no
                    // restarts remain, so an unstable point can still end as converged.
                    if (stable || !haveJ || restarts >= maxRestarts) { converged = true; break; }
                    // Unstable equilibrium (e.g. loll): keep it, step off along the falling direction and go on.
                    if (!haveEq) { haveEq = true; eq = cur; }
                    restarts++; runIters = 0;
                    // The push moves a full maxStep along the least-curved eigenvector, counts as
                    // a restart, and resets the per-run iteration count.
                    if (!ChartEval(verts, tris, in cog, in lo, in hi, in c, vTarget, in n0, in e1, in e2, maxStep * v0, maxStep * v1,
                            in opt, ref evals, out Att pushed, out _, out _))
                    {
                        // A failed push ends the solve, and it is reported as a timeout only if
                        // the clock ran out.
                        timedOut = opt.TimedOut;
                        break;
                    }
                    cur = pushed;
                    continue;
                }

                // Steps need a Hessian and budget left in this run; otherwise control drops to the
                // restart below.
                if (haveJ && runIters < maxIter)
                {
                    iters++; runIters++;
                    double d0, d1;
                    // Newton needs a positive definite J whose determinant is not tiny against
                    // scale squared; with scale = 2 the cutoff is |det| > 4e-12.
                    if (stable && Math.Abs(det) > 1e-12 * scale * scale)
                    {
                        // Newton on grad U.
                        d0 = -(j11 * g0 - j01 * g1) / det;
                        d1 = -(-j10 * g0 + j00 * g1) / det;
                    }
                    else if (Math.Sqrt(g0 * g0 + g1 * g1) < 1e-12)
                    {
                        // A zero gradient without a stable minimum is a saddle or maximum, so step
                        // a full maxStep along the least-curved direction to leave it.
                        d0 = maxStep * v0; d1 = maxStep * v1;
                    }
                    else
                    {
                        // Shifted symmetric Hessian: a descent direction for U.
                        double mu = Math.Max(0.0, -lMin) + 0.1 * Math.Max(scale, 1e-6);
                        // mu lifts the smallest eigenvalue to 10% of scale. lMin = −3 and lMax = 1
                        // give scale 3, mu = 3.3 and shifted eigenvalues 0.3 and 4.3, so this
                        // solve yields a descent step.
                        double a = j00 + mu, b = 0.5 * (j01 + j10), d = j11 + mu;
                        double dm = a * d - b * b;
                        d0 = -(d * g0 - b * g1) / dm;
                        d1 = -(-b * g0 + a * g1) / dm;
                    }
                    double len = Math.Sqrt(d0 * d0 + d1 * d1);
                    // The step is shrunk to length maxStep with its direction kept, so the normal
                    // turns by at most maxStep radians (atan of the length).
                    if (len > maxStep) { d0 *= maxStep / len; d1 *= maxStep / len; }

                    // Backtracking: accept a smaller offset, or a lower U off the stable region.
                    bool accepted = false;
                    double s = 1.0;
                    // Up to six tries at s = 1, 1/2, …, 1/32 of the step; a failed evaluation
                    // moves on to the next smaller try unless the clock ran out.
                    for (int k = 0; k < 6 && !accepted; k++, s *= 0.5)
                    {
                        if (!ChartEval(verts, tris, in cog, in lo, in hi, in c, vTarget, in n0, in e1, in e2, s * d0, s * d1,
                                in opt, ref evals, out Att trial, out _, out _))
                        {
                            if (opt.TimedOut) break;
                            continue;
                        }
                        // A smaller Align is always accepted. Off the stable region a lower
                        // potential also counts, which lets the search leave a maximum or saddle.
                        if (trial.Align < cur.Align || (!stable && trial.Pot < cur.Pot))
                        {
                            cur = trial;
                            accepted = true;
                        }
                    }
                    if (opt.TimedOut) { timedOut = true; break; }
                    // If all six tries were rejected, the run has stalled and falls through to a
                    // restart.
                    if (accepted) continue;
                }

                // Stalled or out of iterations: restart from another heel seed.
                if (restarts >= maxRestarts) break;
                // Restart k uses seedHeel[k % 4] with the trim of the best attitude so far; the
                // fifth restart (restarts = 4) reuses the first seed.
                double seed = seedHeel[restarts % seedHeel.Length];
                restarts++; runIters = 0;
                if (!EvalAttitude(verts, tris, in cog, in lo, in hi, in c, vTarget, seed, best.T, in opt, true, ref evals, out Att restart))
                {
                    timedOut = opt.TimedOut;
                    break;
                }
                cur = restart;
            }

            if (cur.Align < best.Align) best = cur;
            // With no stable equilibrium, no timeout and an unstable one recorded, that
            // equilibrium is returned as converged in place of best.
            if (!converged && !timedOut && haveEq) { cur = eq; converged = true; } // no stable one found: the unstable equilibrium
            // A converged run reports its final point; any other run reports the best-aligned
            // point seen.
            Att fin = converged ? cur : best;
            Finish(ref res, in fin, in cog, vTarget, verts, iters, evals);
            if (converged) res.Status = "OK";
            else
            {
                // Align is multiplied by 1000 for millimetres, so 0.00123 prints as '1.23 mm'; the
                // invariant culture keeps the decimal point fixed.
                string detail = ": align " + (fin.Align * 1000.0).ToString("F2", CultureInfo.InvariantCulture) + " mm after "
                    + iters.ToString(CultureInfo.InvariantCulture) + " iters, " + restarts.ToString(CultureInfo.InvariantCulture) + " restarts";
                res.Status = (timedOut ? "TIMEOUT" : "NO_CONVERGE") + detail;
            }
            return res;
        }

        /// <summary>Split-waterplane equilibrium: alternate trim-at-heel and heel-at-trim 1-D solves.</summary>
        public static SolverResult SolveMultihull(Vec3[] verts, int[] tris, Vec3 cog, double weightKg, double rho, SolverOptions opt)
        {
            // Set up as in Solve; failures carry the MULTIHULL prefix and report evaluations
            // instead of restarts.
            SolverResult res = new SolverResult { Status = "MULTIHULL_NO_CONVERGE" };
            if (!Prepare(verts, tris, weightKg, rho, out Vec3 lo, out Vec3 hi, out Vec3 c, out double vTarget))
            {
                res.Status = "MULTIHULL_NO_CONVERGE: empty mesh or bad weight/rho";
                res.Waterplane = new PlaneD(new Vec3(0, 0, 1), in cog);
                return res;
            }
            opt.TolAlign = Math.Max(opt.TolAlign, 1e-9);
            int maxIter = opt.MaxIter > 0 ? opt.MaxIter : 40;
            int evals = 0;

            if (!EvalAttitude(verts, tris, in cog, in lo, in hi, in c, vTarget, 0.0, 0.0, in opt, false, ref evals, out Att cur))
                return Sinks(verts, tris, in cog, in lo, in hi, vTarget, "MULTIHULL_NO_CONVERGE", ref evals);

            // heel and trim are the current 1-D solutions; cur starts upright and is replaced
            // after each half pass.
            Att best = cur;
            double heel = 0.0, trim = 0.0;
            int iters = 0;
            string status = null;
            // Runs until both offsets are each within tolerance; every pass solves trim at the
            // current heel, then heel at the new trim.
            while (!Within(in cur, opt.TolAlign))
            {
                if (opt.TimedOut) { status = "MULTIHULL_TIMEOUT"; break; }
                // _mhEvalBudget caps the clipper evaluations counted in evals across all 1-D
                // solves.
                if (evals > _mhEvalBudget) { status = "MULTIHULL_EVAL_LIMIT"; break; }
                if (iters >= maxIter) { status = "MULTIHULL_NO_CONVERGE"; break; }
                iters++;
                double heel0 = heel, trim0 = trim;

                MhSolveTrimAtHeel(verts, tris, in cog, in lo, in hi, in c, vTarget, heel, in opt, ref evals,
                    out double t, out PlaneD tp, out HydroState ts, out double tdu, out double tdv);
                // A failed trim solve (timeout or a non-unit plane) skips to the next pass, where
                // the timeout check or the iteration cap ends the loop.
                if (opt.TimedOut || !IsPlane(in tp)) continue;
                trim = t;
                cur = MakeAtt(heel, t, tdu, tdv, in tp, in ts, in cog);
                if (cur.Align < best.Align) best = cur;
                if (Within(in cur, opt.TolAlign)) break;
                // Over budget after the trim half: the heel half is skipped and the loop top
                // reports MULTIHULL_EVAL_LIMIT.
                if (evals > _mhEvalBudget) continue;

                MhSolveHeelAtTrim(verts, tris, in cog, in lo, in hi, in c, vTarget, trim, in opt, ref evals,
                    out double h, out PlaneD hp, out HydroState hs, out double hdu, out double hdv);
                if (opt.TimedOut || !IsPlane(in hp)) continue;
                heel = h;
                cur = MakeAtt(h, trim, hdu, hdv, in hp, in hs, in cog);
                if (cur.Align < best.Align) best = cur;

                // The pair left the attitude where it was: the alternation is stuck.
                if (!Within(in cur, opt.TolAlign) && Math.Abs(heel - heel0) < 1e-12 && Math.Abs(trim - trim0) < 1e-12)
                {
                    // Neither half moved heel or trim by more than 1e-12 rad while still off
                    // balance, so further passes would only repeat this one.
                    status = "MULTIHULL_NO_CONVERGE";
                    break;
                }
            }

            bool ok = status == null;
            // On any failure status the best-aligned attitude seen is reported instead of the
            // last.
            Att fin = ok ? cur : best;
            Finish(ref res, in fin, in cog, vTarget, verts, iters, evals);
            res.Status = ok ? "OK"
                : status + ": align " + (fin.Align * 1000.0).ToString("F2", CultureInfo.InvariantCulture) + " mm after "
                  + iters.ToString(CultureInfo.InvariantCulture) + " iters, " + evals.ToString(CultureInfo.InvariantCulture) + " evals";
            return res;
        }

        /// <summary>Righting lever (m) at a forced heel with free trim; > 0 rights the hull.</summary>
        public static double GZ(Vec3[] verts, int[] tris, Vec3 cog, double weightKg, double rho, double heelRad,
            ref double trimHint, SolverOptions opt, out bool converged, out PlaneD plane, out HydroState st)
        {
            // Outputs are set first so that every NaN return leaves converged false with a default
            // plane and state.
            converged = false;
            plane = default(PlaneD);
            st = default(HydroState);
            if (!Prepare(verts, tris, weightKg, rho, out Vec3 lo, out Vec3 hi, out Vec3 c, out double vTarget))
                return double.NaN;
            opt.TolAlign = Math.Max(opt.TolAlign, 1e-9);
            double sinP = Math.Sin(heelRad), cosP = Math.Cos(heelRad);

            if (Math.Abs(cosP) < 0.25881904510252074)
            {
                // Beam ends (|heel − 90°| < 15°, cf. IsBeamDownHeel): the trim parameter θ only swings the normal
                // round a small cone about −Y, and its far roots swap heel and trim. Trim about the horizontal
                // transverse axis instead, n = (sinθ, −sinP·cosθ, cosP·cosθ); the caller's hint is left alone.
                int evals = 0;
                // This branch neither reads nor updates trimHint, and it returns NaN on failure.
                if (!TrySolveBeamEnds(verts, tris, in cog, in lo, in hi, in c, vTarget, sinP, cosP, in opt, ref evals,
                        out double thetaB, out PlaneD pB, out HydroState sB))
                    return double.NaN;
                converged = true;
                plane = pB;
                st = sB;
                // elB is dn/dθ for the beam-ends normal, so the lever is taken along n × elB, as
                // the ordinary branch does with its own e_l.
                Vec3 elB = new Vec3(Math.Cos(thetaB), sinP * Math.Sin(thetaB), -cosP * Math.Sin(thetaB));
                Vec3 etB = Vec3.Cross(in plane.N, in elB);
                // Positive when the CoB lies on the +e_t side of the CoG, which is the righting
                // sign.
                Vec3 rB = st.CoB - cog;
                return Vec3.Dot(in rB, in etB);
            }

            // Seeds pick the trim branch; all are scored against the caller's hint.
            double hint = PrincipalTrim(trimHint);
            // With a nonzero hint, two seeds are tried: the hint, then level trim. A hint within
            // 1e-6 of zero tries level trim once.
            double[] seeds = Math.Abs(hint) > 1e-6 ? new[] { hint, 0.0 } : new[] { 0.0 };
            bool found = false;
            int bestScore = int.MinValue;
            double bestTheta = 0.0;
            foreach (double seed in seeds)
            {
                if (opt.TimedOut) break;
                if (!TrySolveForcedHeelBracketed(verts, tris, in cog, in lo, in hi, in c, vTarget, rho, sinP, cosP, seed, in opt,
                        out double theta, out PlaneD p, out HydroState s, out double _, out int _))
                    continue;
                // A later seed replaces an earlier one only with a strictly higher BranchScore, so
                // on a tie the hint's solution stays.
                int score = BranchScore(true, p.N.Z, cosP, theta, hint);
                if (!found || score > bestScore)
                {
                    found = true; bestScore = score; bestTheta = theta; plane = p; st = s;
                }
            }
            if (!found) return double.NaN;

            converged = true;
            // The chosen trim is written back through the ref, so a following call that passes it
            // in is seeded on this branch.
            trimHint = bestTheta;
            // e_l and e_t follow the header conventions with T = bestTheta; the lever is the CoB −
            // CoG offset along e_t.
            Vec3 el = new Vec3(Math.Cos(bestTheta), 0.0, -Math.Sin(bestTheta));
            Vec3 et = Vec3.Cross(in plane.N, in el);
            Vec3 r = st.CoB - cog;
            return Vec3.Dot(in r, in et);
        }

        // -------------------- Evaluators called by the scans --------------------

        /// <summary>Volume-matched plane at (heel, trim); du/dv = CoB − CoG along e_t/e_l.</summary>
        private static bool MhTryEvaluateOffsets(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, in Vec3 c,
            double vTarget, double heelRad, double trimRad, in SolverOptions opt, ref int evals,
            out double du, out double dv, out PlaneD plane, out HydroState st)
        {
            du = dv = double.NaN;
            // MhAttitudePlane supplies only the normal; SolveHeight then moves the plane along it
            // to match the volume.
            PlaneD att = MhAttitudePlane(heelRad, trimRad, in c);
            if (!SolveHeight(verts, tris, in att.N, in lo, in hi, in c, vTarget, in opt, true, ref evals, out plane, out st))
                return false;
            // Offsets use the requested trim, not one recovered from the solved normal.
            Offsets(in plane.N, trimRad, in st.CoB, in cog, out du, out dv);
            return true;
        }

        /// <summary>Forced heel (sinP, cosP), trim theta: dl = CoB − CoG along e_l.</summary>
        private static bool EvaluateForcedHeelDl(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, in Vec3 c,
            double vTarget, double rho, double sinP, double cosP, double theta, in SolverOptions opt, ref int evals,
            out double dl, out double nZ, out double aw, out double vol, out PlaneD plane, out HydroState st)
        {
            dl = double.NaN;
            double sT = Math.Sin(theta), cT = Math.Cos(theta);
            // The header's n(H, T), with sinH and cosH given directly and T = theta.
            Vec3 n = new Vec3(sT * cosP, -sinP, cT * cosP);
            nZ = n.Z;
            aw = vol = 0.0;
            if (!SolveHeight(verts, tris, in n, in lo, in hi, in c, vTarget, in opt, true, ref evals, out plane, out st))
                return false;
            // nZ is set before the solve as well, so a failed call still reports the requested
            // normal's vertical component.
            nZ = plane.N.Z;
            aw = st.Aw;
            vol = st.Volume;
            // dl is the longitudinal CoB − CoG offset; a root in theta means no trimming moment at
            // this heel.
            Vec3 el = new Vec3(cT, 0.0, -sT);
            Vec3 r = st.CoB - cog;
            dl = Vec3.Dot(in r, in el);
            return true;
        }

        // Free trim about the horizontal transverse axis at a forced heel: scan ±89° for the root of dl nearest level
        // (a point within tolerance or a sign change), then bisect.
        private static bool TrySolveBeamEnds(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, in Vec3 c,
            double vTarget, double sinP, double cosP, in SolverOptions opt, ref int evals,
            out double theta, out PlaneD plane, out HydroState st)
        {
            theta = 0.0;
            plane = default(PlaneD);
            st = default(HydroState);
            bool havePrev = false, haveHit = false, bracketed = false;
            double prevTh = 0.0, prevDl = 0.0, left = 0.0, right = 0.0, leftDl = 0.0, bestDist = double.PositiveInfinity;
            // Scans θ = −89°, −84°, …, 86°: 36 samples 5° apart, since a further 5° step would
            // pass 89°.
            for (int i = -89; i <= 89; i += 5)
            {
                double th = i * Math.PI / 180.0;
                if (!EvalBeamEnds(verts, tris, in cog, in lo, in hi, in c, vTarget, sinP, cosP, th, in opt, ref evals,
                        out double dl, out PlaneD p, out HydroState s))
                {
                    if (opt.TimedOut) return false;
                    // A failed sample breaks the chain, so no sign change is read across the gap.
                    havePrev = false;
                    continue;
                }
                // A sample within tolerance wins if it is nearer level than any earlier hit or
                // bracket, and it clears any bracket.
                if (Math.Abs(dl) <= opt.TolAlign)
                {
                    if (Math.Abs(th) < bestDist)
                    {
                        bestDist = Math.Abs(th);
                        theta = th; plane = p; st = s;
                        haveHit = true; bracketed = false;
                    }
                }
                else if (havePrev && Math.Sign(prevDl) != Math.Sign(dl) && Math.Abs(prevDl) > opt.TolAlign
                    && Math.Abs(0.5 * (prevTh + th)) < bestDist)
                {
                    // A sign change is kept as the bracket if its midpoint is nearer level; dl =
                    // +0.02 at −4° and −0.01 at 1° gives a midpoint of −1.5°.
                    bestDist = Math.Abs(0.5 * (prevTh + th));
                    left = prevTh; right = th; leftDl = prevDl;
                    bracketed = true; haveHit = false;
                }
                havePrev = true; prevTh = th; prevDl = dl;
            }
            if (haveHit) return true;
            // With no hit and no sign change, there is no trim root at this heel.
            if (!bracketed) return false;
            // Bisection keeps leftDl's sign at left. A 5° bracket (0.087 rad) narrows below 1e-10
            // in about 30 halvings, well within 60.
            for (int it = 0; it < 60; it++)
            {
                double mid = 0.5 * (left + right);
                if (!EvalBeamEnds(verts, tris, in cog, in lo, in hi, in c, vTarget, sinP, cosP, mid, in opt, ref evals,
                        out double dl, out PlaneD p, out HydroState s))
                    return false;
                if (Math.Abs(dl) <= opt.TolAlign || right - left < 1e-10)
                {
                    // A stop on width returns the midpoint state but reports true only if dl is
                    // actually within tolerance.
                    theta = mid; plane = p; st = s;
                    return Math.Abs(dl) <= opt.TolAlign;
                }
                if (Math.Sign(leftDl) == Math.Sign(dl)) { left = mid; leftDl = dl; }
                else right = mid;
            }
            return false;
        }

        private static bool EvalBeamEnds(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, in Vec3 c,
            double vTarget, double sinP, double cosP, double theta, in SolverOptions opt, ref int evals,
            out double dl, out PlaneD plane, out HydroState st)
        {
            dl = double.NaN;
            double sT = Math.Sin(theta), cT = Math.Cos(theta);
            // Rotation about the horizontal transverse axis: θ = 0 gives the forced-heel normal
            // (0, −sinP, cosP), and θ tilts it toward ±X.
            Vec3 n = new Vec3(sT, -sinP * cT, cosP * cT);
            if (!SolveHeight(verts, tris, in n, in lo, in hi, in c, vTarget, in opt, true, ref evals, out plane, out st))
                return false;
            Vec3 el = new Vec3(cT, sinP * sT, -cosP * sT);   // dn/dθ
            Vec3 r = st.CoB - cog;
            dl = Vec3.Dot(in r, in el);
            return true;
        }

        // -------------------- Mesh clipper --------------------

        /// <summary>
        /// Submerged part of a closed, outward-oriented mesh below p (SignedDistance ≤ 0). Volume and CoB by the
        /// divergence theorem with apex p.Origin (the cap lies in the plane and adds nothing); waterplane area and
        /// moments by the shoelace sums over the directed cut segments, about p.Origin in (U, V).
        /// </summary>
        private static HydroState Clip(Vec3[] verts, int[] tris, in PlaneD p)
        {
            // Signed distances are computed once per vertex. d ≤ 0 counts as wet, so a vertex
            // exactly on the plane counts as submerged.
            int nv = verts.Length;
            double[] d = _clipDist;
            // The buffer only grows; entries past nv hold old values that are never read.
            if (d == null || d.Length < nv) { d = new double[nv]; _clipDist = d; }
            double nx = p.N.X, ny = p.N.Y, nz = p.N.Z, pd = p.D;
            for (int i = 0; i < nv; i++)
                d[i] = nx * verts[i].X + ny * verts[i].Y + nz * verts[i].Z + pd;

            double ox = p.Origin.X, oy = p.Origin.Y, oz = p.Origin.Z;
            double ux = p.U.X, uy = p.U.Y, uz = p.U.Z;
            double vx = p.V.X, vy = p.V.Y, vz = p.V.Z;
            // The accumulators hold scaled sums: v6 is 6·volume, (bx, by, bz) sums
            // 6·volume·4·centroid, and a2 is twice the area. The other sums carry the 6, 12 and 24
            // factors that the state divides out.
            double v6 = 0, bx = 0, by = 0, bz = 0;
            double a2 = 0, mu6 = 0, mv6 = 0, iuu12 = 0, ivv12 = 0, iuv24 = 0;
            int nSub = 0, nCut = 0, nDry = 0;
            // Integer division drops any trailing indices that do not make a full triangle.
            int nt = tris.Length / 3;

            for (int k = 0; k < 3 * nt; k += 3)
            {
                int i0 = tris[k], i1 = tris[k + 1], i2 = tris[k + 2];
                double d0 = d[i0], d1 = d[i1], d2 = d[i2];
                // Bit k is set when vertex k is wet: 0 is all dry, 7 is all wet, and any other
                // value is cut by the plane.
                int mask = (d0 <= 0.0 ? 1 : 0) | (d1 <= 0.0 ? 2 : 0) | (d2 <= 0.0 ? 4 : 0);
                if (mask == 0) { nDry++; continue; }
                if (mask == 7)
                {
                    nSub++;
                    double ax = verts[i0].X - ox, ay = verts[i0].Y - oy, az = verts[i0].Z - oz;
                    double qx = verts[i1].X - ox, qy = verts[i1].Y - oy, qz = verts[i1].Z - oz;
                    double rx = verts[i2].X - ox, ry = verts[i2].Y - oy, rz = verts[i2].Z - oz;
                    // w is the triple product a·(q × r), six times the signed volume of the
                    // tetrahedron with its apex at the origin; summed over outward faces it gives
                    // the enclosed volume.
                    double w = ax * (qy * rz - qz * ry) + ay * (qz * rx - qx * rz) + az * (qx * ry - qy * rx);
                    // A tetrahedron with its apex at 0 has centroid (a + q + r)/4, hence the 4 in
                    // the CoB division.
                    v6 += w; bx += w * (ax + qx + rx); by += w * (ay + qy + ry); bz += w * (az + qz + rz);
                    continue;
                }
                nCut++;

                // Rotate (winding kept) so that the odd vertex comes first.
                int j0, j1, j2;
                double e0, e1, e2;
                // The odd vertex is the one whose side differs: masks 1 and 6 pick vertex 0, 2 and
                // 5 vertex 1, 4 and 3 vertex 2. Cyclic rotation keeps the winding.
                if (mask == 1 || mask == 6) { j0 = i0; j1 = i1; j2 = i2; e0 = d0; e1 = d1; e2 = d2; }
                else if (mask == 2 || mask == 5) { j0 = i1; j1 = i2; j2 = i0; e0 = d1; e1 = d2; e2 = d0; }
                else { j0 = i2; j1 = i0; j2 = i1; e0 = d2; e1 = d0; e2 = d1; }

                double p0x = verts[j0].X - ox, p0y = verts[j0].Y - oy, p0z = verts[j0].Z - oz;
                double p1x = verts[j1].X - ox, p1y = verts[j1].Y - oy, p1z = verts[j1].Z - oz;
                double p2x = verts[j2].X - ox, p2y = verts[j2].Y - oy, p2z = verts[j2].Z - oz;

                // Cut points on p0→p1 and p2→p0.
                double t01 = e0 / (e0 - e1), t20 = e2 / (e2 - e0);
                // The edge ends lie on opposite sides, with at least one strictly positive, so the
                // fractions lie in [0, 1] and never divide by zero; e0 = −1 and e1 = 3 give t01 =
                // 0.25.
                double q01x = p0x + t01 * (p1x - p0x), q01y = p0y + t01 * (p1y - p0y), q01z = p0z + t01 * (p1z - p0z);
                double q20x = p2x + t20 * (p0x - p2x), q20y = p2y + t20 * (p0y - p2y), q20z = p2z + t20 * (p0z - p2z);

                double sx, sy, sz, fx, fy, fz; // cap edge start → finish
                // A wet odd vertex leaves one wet triangle; a dry odd vertex leaves a wet
                // quadrilateral, split into two tetrahedra that share q01.
                if (e0 <= 0.0)
                {
                    // Wet tip (p0, q01, q20); cap edge q20 → q01.
                    double w = p0x * (q01y * q20z - q01z * q20y) + p0y * (q01z * q20x - q01x * q20z) + p0z * (q01x * q20y - q01y * q20x);
                    v6 += w; bx += w * (p0x + q01x + q20x); by += w * (p0y + q01y + q20y); bz += w * (p0z + q01z + q20z);
                    // The two cases run the cap edge in opposite directions because the wet region
                    // lies on opposite sides of the cut.
                    sx = q20x; sy = q20y; sz = q20z; fx = q01x; fy = q01y; fz = q01z;
                }
                else
                {
                    // Wet quad (q01, p1, p2, q20) as two tets; cap edge q01 → q20.
                    double w1 = q01x * (p1y * p2z - p1z * p2y) + q01y * (p1z * p2x - p1x * p2z) + q01z * (p1x * p2y - p1y * p2x);
                    double w2 = q01x * (p2y * q20z - p2z * q20y) + q01y * (p2z * q20x - p2x * q20z) + q01z * (p2x * q20y - p2y * q20x);
                    v6 += w1 + w2;
                    bx += w1 * (q01x + p1x + p2x) + w2 * (q01x + p2x + q20x);
                    by += w1 * (q01y + p1y + p2y) + w2 * (q01y + p2y + q20y);
                    bz += w1 * (q01z + p1z + p2z) + w2 * (q01z + p2z + q20z);
                    sx = q01x; sy = q01y; sz = q01z; fx = q20x; fy = q20y; fz = q20z;
                }

                // The cap edge ends are projected onto the plane's U and V axes; cr is their 2-D
                // cross product, twice the signed area of the triangle they form with the origin.
                double u0 = sx * ux + sy * uy + sz * uz, w0 = sx * vx + sy * vy + sz * vz;
                double u1 = fx * ux + fy * uy + fz * uz, w1v = fx * vx + fy * vy + fz * vz;
                double cr = u0 * w1v - u1 * w0;
                a2 += cr;
                // Shoelace sums per edge: over all cut edges they give 6× the first moments, 12×
                // the second moments and 24× the product moment of the waterplane about the
                // origin.
                mu6 += (u0 + u1) * cr;
                mv6 += (w0 + w1v) * cr;
                iuu12 += (u0 * u0 + u0 * u1 + u1 * u1) * cr;
                ivv12 += (w0 * w0 + w0 * w1v + w1v * w1v) * cr;
                iuv24 += (u0 * w1v + 2.0 * u0 * w0 + 2.0 * u1 * w1v + u1 * w0) * cr;
            }

            HydroState st = new HydroState
            {
                Volume = v6 / 6.0,
                Aw = 0.5 * a2,
                Mu = mu6 / 6.0,
                Mv = mv6 / 6.0,
                Iuu = iuu12 / 12.0,
                Ivv = ivv12 / 12.0,
                Iuv = iuv24 / 24.0,
                SubmergedTris = nSub,
                ClippedTris = nCut,
                FullySubmerged = nCut == 0 && nDry == 0,
                FullyDry = nCut == 0 && nSub == 0
            };
            // With zero volume, the CoB falls back to the plane origin instead of dividing by
            // zero.
            st.CoB = Math.Abs(v6) > 1e-300
                ? new Vec3(ox + bx / (4.0 * v6), oy + by / (4.0 * v6), oz + bz / (4.0 * v6))
                : p.Origin;
            return st;
        }

        // -------------------- Helpers --------------------

        /// <summary>
        /// Height of the plane along n (origin c + h·n) that displaces vTarget: Newton with dV/dh = Aw,
        /// safeguarded by bisection between the bounding-box extremes. False if it cannot float or timed out.
        /// </summary>
        private static bool SolveHeight(Vec3[] verts, int[] tris, in Vec3 n, in Vec3 lo, in Vec3 hi, in Vec3 c,
            double vTarget, in SolverOptions opt, bool checkTime, ref int evals, out PlaneD plane, out HydroState st)
        {
            plane = default(PlaneD);
            st = default(HydroState);
            // ext is the bounding box's half-width along n and mid is the box centre's height
            // above c, so hMin and hMax are the planes through the lowest and highest box corners.
            double ext = 0.5 * (Math.Abs(n.X) * (hi.X - lo.X) + Math.Abs(n.Y) * (hi.Y - lo.Y) + Math.Abs(n.Z) * (hi.Z - lo.Z));
            double mid = n.X * (0.5 * (lo.X + hi.X) - c.X) + n.Y * (0.5 * (lo.Y + hi.Y) - c.Y) + n.Z * (0.5 * (lo.Z + hi.Z) - c.Z);
            double hMin = mid - ext, hMax = mid + ext, span = hMax - hMin;
            // The negated tests also reject NaN; a zero normal gives span 0.
            if (!(span > 0.0) || !(vTarget > 0.0)) return false;

            double tolUser = Math.Max(opt.TolVol, 0.0) * vTarget;
            // tolFine is the working stop, between 1e-12 and 1e-9 of the target; tolUser only
            // decides acceptance. TolVol = 1e-4 gives tolUser = 1e-4·V and tolFine = 1e-9·V.
            double tolFine = Math.Max(1e-12, Math.Min(opt.TolVol > 0.0 ? opt.TolVol : 1e-9, 1e-9)) * vTarget;

            double h;
            // The last good height is reused when the same vertex array and target come back and
            // the height lies strictly inside this normal's range.
            if (ReferenceEquals(_hintVerts, verts) && _hintVol == vTarget && _hintH > hMin && _hintH < hMax)
                h = _hintH;
            else
            {
                double boxV = (hi.X - lo.X) * (hi.Y - lo.Y) * (hi.Z - lo.Z);
                // A cold start puts h at the volume's share of the box, capped at 0.95, so 2 m3 in
                // a 10 m3 box starts 20% up the span.
                double frac = boxV > 0.0 ? Math.Min(0.95, vTarget / boxV) : 0.5;
                h = hMin + frac * span;
            }

            // a is the highest height found short of the target, and b is the lowest with enough
            // volume; b only counts once bWet is true.
            double a = hMin, b = hMax;      // V(a) < vTarget; V(b) ≥ vTarget once bWet
            bool bWet = false;
            // dx and dxOld hold the last two step sizes for the Newton acceptance test.
            double dx = span, dxOld = span;
            double bestErr = double.PositiveInfinity, bestH = h;
            for (int it = 0; it < 100; it++)
            {
                if (checkTime && opt.TimedOut) return false;
                Vec3 o = c + h * n;
                PlaneD p = new PlaneD(in n, in o);
                HydroState s = Clip(verts, tris, in p);
                evals++;
                double f = s.Volume - vTarget;
                // The outputs hold the best-matching plane so far, even if the loop later stops
                // without reaching tolFine.
                if (Math.Abs(f) < bestErr) { bestErr = Math.Abs(f); bestH = h; plane = p; st = s; }
                if (Math.Abs(f) <= tolFine) break;
                if (f < 0.0) a = h; else { b = h; bWet = true; }
                // If b was never wet and a has reached the top, the whole hull is under water and
                // still short, so it cannot float.
                if (!bWet && a >= hMax) return false;          // all under and still short: sinks
                // Stops once the bracket is narrower than 1e-14 of the span.
                if (b - a <= 1e-14 * span) break;

                // Newton uses dV/dh = Aw; with no waterplane area, hn is NaN, fails the bracket
                // test, and forces another branch.
                double hn = s.Aw > 0.0 ? h - f / s.Aw : double.NaN;
                // The Newton step is kept only inside the bracket and only if it is at most half
                // the step before last, as in a safeguarded Newton–bisection.
                if (hn > a && hn < b && Math.Abs(2.0 * f) <= Math.Abs(dxOld * s.Aw))
                {
                    dxOld = dx; dx = h - hn; h = hn;
                }
                else if (!bWet && f < 0.0 && hn >= b)
                {
                    // Short of volume, with Newton pointing past b and the top untried: jump to
                    // hMax to test whether the hull can float at all.
                    dxOld = dx; dx = hMax - h; h = hMax;        // check the top before creeping up to it
                }
                else
                {
                    // Otherwise bisect the current bracket.
                    dxOld = dx; dx = 0.5 * (b - a); h = a + dx;
                }
            }

            // Success needs the best error within the larger tolerance; only then is the
            // warm-start record updated.
            if (!(bestErr <= Math.Max(tolUser, tolFine))) return false;
            _hintVerts = verts; _hintVol = vTarget; _hintH = bestH;
            return true;
        }

        private static bool EvalAttitude(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, in Vec3 c,
            double vTarget, double heelRad, double trimRad, in SolverOptions opt, bool checkTime, ref int evals, out Att att)
        {
            att = default(Att);
            PlaneD dir = MhAttitudePlane(heelRad, trimRad, in c);
            if (!SolveHeight(verts, tris, in dir.N, in lo, in hi, in c, vTarget, in opt, checkTime, ref evals,
                    out PlaneD plane, out HydroState st))
                return false;
            Offsets(in plane.N, trimRad, in st.CoB, in cog, out double du, out double dv);
            att = MakeAtt(heelRad, trimRad, du, dv, in plane, in st, in cog);
            return true;
        }

        private static Att MakeAtt(double heelRad, double trimRad, double du, double dv, in PlaneD plane, in HydroState st, in Vec3 cog)
        {
            // Pot is (CoG − CoB)·N, the potential U that Solve's steps reduce.
            Vec3 gb = cog - st.CoB;
            return new Att
            {
                H = heelRad, T = trimRad, Du = du, Dv = dv,
                Pot = Vec3.Dot(in gb, in plane.N),
                Plane = plane, St = st
            };
        }

        // Tangent frame at n: e1 = body Y projected (transverse), e2 = e1 × n (longitudinal).
        private static void ChartFrame(in Vec3 n, out Vec3 e1, out Vec3 e2)
        {
            Vec3 y = new Vec3(0, 1, 0);
            // Removes the component of +Y along n. When n is within about 1e-6 of ±Y, +X is
            // projected instead so the frame stays defined.
            Vec3 t = y - Vec3.Dot(in y, in n) * n;
            if (t.Length < 1e-6)
            {
                Vec3 x = new Vec3(1, 0, 0);
                t = x - Vec3.Dot(in x, in n) * n;
            }
            e1 = t.Normalized();
            // e2 = e1 × n completes a tangent frame orthonormal to n.
            e2 = Vec3.Cross(in e1, in n);
        }

        // Volume-matched attitude at n = |n0 + x1·e1 + x2·e2| and grad U there: g_j = (CoG − CoB)·∂n/∂x_j.
        private static bool ChartEval(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, in Vec3 c, double vTarget,
            in Vec3 n0, in Vec3 e1, in Vec3 e2, double x1, double x2, in SolverOptions opt, ref int evals,
            out Att att, out double g1, out double g2)
        {
            g1 = g2 = double.NaN;
            Vec3 m = n0 + x1 * e1 + x2 * e2;
            double len = m.Length;
            // Normalising keeps n a unit vector for any chart offset, however large.
            Vec3 n = (1.0 / len) * m;
            if (!EvalNormal(verts, tris, in cog, in lo, in hi, in c, vTarget, in n, in opt, ref evals, out att))
                return false;
            Vec3 gb = cog - att.St.CoB;
            // ∂(m/|m|)/∂x_j = (e_j − (e_j·n)n)/|m|; dotted with (CoG − CoB), these give the chart
            // gradient of U at the solved plane.
            Vec3 d1 = (1.0 / len) * (e1 - Vec3.Dot(in e1, in n) * n);
            Vec3 d2 = (1.0 / len) * (e2 - Vec3.Dot(in e2, in n) * n);
            g1 = Vec3.Dot(in gb, in d1);
            g2 = Vec3.Dot(in gb, in d2);
            return true;
        }

        private static bool EvalNormal(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, in Vec3 c,
            double vTarget, in Vec3 n, in SolverOptions opt, ref int evals, out Att att)
        {
            att = default(Att);
            if (!SolveHeight(verts, tris, in n, in lo, in hi, in c, vTarget, in opt, true, ref evals,
                    out PlaneD plane, out HydroState st))
                return false;
            // Heel and trim are recovered from the solved normal, so the offsets use the same e_l
            // as the reported trim.
            NormalToAttitude(in plane.N, out double heelRad, out double trimRad);
            Offsets(in plane.N, trimRad, in st.CoB, in cog, out double du, out double dv);
            att = MakeAtt(heelRad, trimRad, du, dv, in plane, in st, in cog);
            return true;
        }

        // Inverse of MhAttitudePlane with |trim| ≤ 90° (n(H, T) = n(π − H, T ± π)); heel wraps in Finish.
        private static void NormalToAttitude(in Vec3 n, out double heelRad, out double trimRad)
        {
            // −n.Y is sin H, and n.X : n.Z is sin T : cos T scaled by cos H, so past 90° of heel
            // atan2 is off by π. H = 100° with T = 0 gives atan2(0, negative) = π, folded to T = 0
            // and H = 180° − 80° = 100°.
            heelRad = Math.Asin(Math.Max(-1.0, Math.Min(1.0, -n.Y)));
            trimRad = Math.Atan2(n.X, n.Z);
            if (trimRad > 0.5 * Math.PI) { trimRad -= Math.PI; heelRad = Math.PI - heelRad; }
            else if (trimRad < -0.5 * Math.PI) { trimRad += Math.PI; heelRad = Math.PI - heelRad; }
        }

        // Eigenvalues of [[a, b], [b, d]] and the unit eigenvector (e0, e1) of the smaller one.
        private static void SymEigen(double a, double b, double d, out double lMin, out double lMax, out double e0, out double e1)
        {
            // Closed form for a symmetric 2×2 matrix, mean ± radius: a = 2, b = 0, d = −1 give
            // lMin = −1 and lMax = 2.
            double m = 0.5 * (a + d), r = Math.Sqrt(0.25 * (a - d) * (a - d) + b * b);
            lMin = m - r;
            lMax = m + r;
            // For b ≠ 0, the vector (b, lMin − a) solves (J − lMin)x = 0; for a diagonal matrix,
            // the axis of the smaller entry is taken.
            double x, y;
            if (Math.Abs(b) > 1e-300) { x = b; y = lMin - a; }
            else if (a <= d) { x = 1.0; y = 0.0; }
            else { x = 0.0; y = 1.0; }
            double l = Math.Sqrt(x * x + y * y);
            e0 = x / l;
            e1 = y / l;
        }

        private static void Offsets(in Vec3 n, double trimRad, in Vec3 cob, in Vec3 cog, out double du, out double dv)
        {
            Vec3 el = new Vec3(Math.Cos(trimRad), 0.0, -Math.Sin(trimRad));
            Vec3 et = Vec3.Cross(in n, in el);
            Vec3 r = cob - cog;
            du = Vec3.Dot(in r, in et);
            dv = Vec3.Dot(in r, in el);
        }

        private static void Finish(ref SolverResult res, in Att a, in Vec3 cog, double vTarget, Vec3[] verts, int iters, int evals)
        {
            res.Waterplane = a.Plane;
            res.State = a.St;
            res.CoB = a.St.CoB;
            // Heel is wrapped into (−180°, 180°], since NormalToAttitude can return up to 270°.
            double heelDeg = a.H * RadToDeg;
            while (heelDeg > 180.0) heelDeg -= 360.0;
            while (heelDeg <= -180.0) heelDeg += 360.0;
            res.HeelDeg = heelDeg;
            res.TrimDeg = 0.0 - a.T * RadToDeg;
            res.AlignDist = a.Align;
            // Relative volume error; vTarget is positive here because Prepare rejected anything
            // else.
            res.VolErr = Math.Abs(a.St.Volume - vTarget) / vTarget;
            res.Iterations = iters;
            res.Evaluations = evals;

            // Draft is the depth of the lowest vertex below the final plane, or 0 if none lies
            // below it.
            double deepest = 0.0;
            for (int i = 0; i < verts.Length; i++)
            {
                double sd = a.Plane.SignedDistance(in verts[i]);
                if (sd < deepest) deepest = sd;
            }
            res.Draft = -deepest;

            if (a.St.Volume > 0.0)
            {
                Vec3 el = new Vec3(Math.Cos(a.T), 0.0, -Math.Sin(a.T));
                Vec3 et = Vec3.Cross(in a.Plane.N, in el);
                double bg = a.Pot;                        // (CoG − CoB)·N
                // Metacentric heights are AxisI along e_t (GMt) or e_l (GMl) divided by the
                // volume, minus BG = Pot; they stay unset when the volume is zero.
                res.GMt = AxisI(in a.St, in a.Plane, in et) / a.St.Volume - bg;
                res.GMl = AxisI(in a.St, in a.Plane, in el) / a.St.Volume - bg;
            }
        }

        // Weight beyond the hull volume: report the fully submerged hull, plane at the top.
        private static SolverResult Sinks(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, double vTarget,
            string prefix, ref int evals)
        {
            SolverResult res = new SolverResult();
            // A horizontal plane through the centre of the box top, so every vertex lies at or
            // below it.
            PlaneD top = new PlaneD(new Vec3(0, 0, 1), new Vec3(0.5 * (lo.X + hi.X), 0.5 * (lo.Y + hi.Y), hi.Z));
            HydroState st = Clip(verts, tris, in top);
            evals++;
            Offsets(in top.N, 0.0, in st.CoB, in cog, out double du, out double dv);
            Att a = MakeAtt(0.0, 0.0, du, dv, in top, in st, in cog);
            Finish(ref res, in a, in cog, vTarget, verts, 0, evals);
            res.Status = prefix + ": SINKS, needs " + vTarget.ToString("F3", CultureInfo.InvariantCulture)
                + " m3, hull holds " + st.Volume.ToString("F3", CultureInfo.InvariantCulture) + " m3";
            return res;
        }

        private static bool Prepare(Vec3[] verts, int[] tris, double weightKg, double rho,
            out Vec3 lo, out Vec3 hi, out Vec3 c, out double vTarget)
        {
            lo = hi = c = default(Vec3);
            vTarget = 0.0;
            // At least a tetrahedron: 4 vertices and 12 indices, that is 4 triangles.
            if (verts == null || tris == null || verts.Length < 4 || tris.Length < 12) return false;
            // The negated comparisons reject NaN as well as zero and negative values; infinities
            // are rejected separately.
            if (!(weightKg > 0.0) || !(rho > 0.0) || double.IsInfinity(weightKg) || double.IsInfinity(rho)) return false;
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
            for (int i = 0; i < verts.Length; i++)
            {
                x0 = Math.Min(x0, verts[i].X); x1 = Math.Max(x1, verts[i].X);
                y0 = Math.Min(y0, verts[i].Y); y1 = Math.Max(y1, verts[i].Y);
                z0 = Math.Min(z0, verts[i].Z); z1 = Math.Max(z1, verts[i].Z);
            }
            lo = new Vec3(x0, y0, z0);
            hi = new Vec3(x1, y1, z1);
            // c is the box centre, the base point for every plane height h.
            c = new Vec3(0.5 * (x0 + x1), 0.5 * (y0 + y1), 0.5 * (z0 + z1));
            // Target displacement is mass over density: 1025 kg at rho 1025 gives 1.0 m3.
            vTarget = weightKg / rho;
            return true;
        }

        /// <summary>
        /// Within accepts a square of half-width tol, wider than Align ≤ tol: Du = Dv = 0.8·tol
        /// passes here although Align ≈ 1.13·tol.
        /// </summary>
        private static bool Within(in Att a, double tol) => Math.Abs(a.Du) <= tol && Math.Abs(a.Dv) <= tol;

        /// <summary>
        /// A unit normal gives 1 and a zero normal gives 0; the 0.5 threshold separates them.
        /// </summary>
        private static bool IsPlane(in PlaneD p) => Vec3.Dot(in p.N, in p.N) > 0.5;
    }
}
