/*
 * Finds the floating equilibrium of a closed hull Brep for a given weight, centre of gravity and
 * water density, and optionally sweeps a list of heel angles to build a righting-moment curve with
 * display poses. RunScript drives everything: it scales the Brep from millimetres to metres,
 * meshes it, and keeps the resulting triangle arrays in instance fields so later runs can skip
 * remeshing. It then validates inputs and calls the equilibrium solver, then the GZ solves, all
 * timed against one shared stopwatch. Results are converted back to millimetres for the outputs,
 * and summary_json is built from the raw metre values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

//
// Hydrostatic Equilibrium Solver
//

public partial class Script_Instance
{
    // -------------------- Mesh cache --------------------
    private uint _cachedBrepSerial = 0;
    /// <summary>
    /// Mesh tolerance used for the cached arrays; together with _cachedBrepSerial it decides
    /// whether RunScript must remesh.
    /// </summary>
    private double _cachedMeshTol = -1;
    /// <summary>
    /// Vertex and triangle arrays in metres shared by every solver call; _tris holds three vertex
    /// indices per triangle.
    /// </summary>
    private Vec3[] _verts = null;
    private int[] _tris = null;
    /// <summary>
    /// Absolute mesh volume in cubic metres, used by ValidateInputs for the displacement fraction
    /// check; -1 until the first mesh is built.
    /// </summary>
    private double _cachedHullVolM3 = -1;

    /// <summary>
    /// Formats a number as a JSON literal: NaN and infinities become null, other values use
    /// round-trip "R" formatting in invariant culture so the text parses back to the same double.
    /// </summary>
    private static string J(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "null";
        return v.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Boxed numeric types are widened to double. Any other object is parsed from its ToString
    /// text, so a string "1,234.5" gives 1234.5 because thousands separators are allowed. Text that
    /// cannot be parsed yields null.
    /// </summary>
    private static string J(object vObj)
    {
        if (vObj == null) return "null";
        if (vObj is double d) return J(d);
        if (vObj is float f) return J((double)f);
        if (vObj is int i) return J((double)i);
        if (vObj is long l) return J((double)l);
        if (vObj is decimal m) return J((double)m);
        if (double.TryParse(vObj.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double p))
            return J(p);
        return "null";
    }

    /// <summary>
    /// Fixed three-decimal JSON number, for example 2.5 becomes "2.500"; NaN and infinities become
    /// null.
    /// </summary>
    private static string F3(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "null";
        return v.ToString("F3", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// All length inputs are expected in metres. The righting moment at 1° is rounded to one
    /// decimal with midpoints away from zero, so 12.25 is written as 12.3. A non-finite moment is
    /// written as null.
    /// </summary>
    private static string BuildSummaryJson(double draftM, double heelDeg, double trimDeg, double lcB_m, double lcG_m, double gmT_m, double gmL_m, double rm1KgM)
    {
        double rm1JsonValue = (double.IsNaN(rm1KgM) || double.IsInfinity(rm1KgM)) ? double.NaN : Math.Round(rm1KgM, 1, MidpointRounding.AwayFromZero);
        return "{\"draft_m\":" + F3(draftM) +
               ",\"heel\":" + J(heelDeg) +
               ",\"trim\":" + J(trimDeg) +
               ",\"LcB\":" + F3(lcB_m) +
               ",\"LcG\":" + F3(lcG_m) +
               ",\"gm_t\":" + F3(gmT_m) +
               ",\"gm_l\":" + F3(gmL_m) +
               ",\"rm_1deg\":" + (double.IsNaN(rm1JsonValue) ? "null" : J(rm1JsonValue)) + "}";
    }

    /// <summary>
    /// Looks up the righting moment at targetDeg in list order. An exact angle match with a finite
    /// value wins first. Otherwise the first adjacent pair with finite values whose span contains
    /// the target is interpolated linearly, for example angles 0 and 2 with moments 0 and 50 give
    /// 25 at 1°. Descending pairs work too because Min and Max are used.
    /// </summary>
    private static bool TryInterpolateRmAt(double targetDeg, List<double> heelAngles, List<double> rmValues, out double rmAtTarget)
    {
        rmAtTarget = double.NaN;
        // Null lists, unequal counts or an empty list leave the result NaN and report failure.
        if (heelAngles == null || rmValues == null || heelAngles.Count != rmValues.Count || heelAngles.Count == 0)
            return false;
        for (int i = 0; i < heelAngles.Count; i++)
        {
            if (Math.Abs(heelAngles[i] - targetDeg) <= 1e-9 && !double.IsNaN(rmValues[i]) && !double.IsInfinity(rmValues[i]))
            {
                rmAtTarget = rmValues[i];
                return true;
            }
        }
        for (int i = 1; i < heelAngles.Count; i++)
        {
            double h0 = heelAngles[i - 1], h1 = heelAngles[i];
            double r0 = rmValues[i - 1], r1 = rmValues[i];
            if (double.IsNaN(r0) || double.IsNaN(r1) || double.IsInfinity(r0) || double.IsInfinity(r1)) continue;
            double dh = h1 - h0;
            // A pair with equal angles would divide by zero, so it is skipped.
            if (Math.Abs(dh) <= 1e-12) continue;
            if (targetDeg >= Math.Min(h0, h1) - 1e-9 && targetDeg <= Math.Max(h0, h1) + 1e-9)
            {
                double t = (targetDeg - h0) / dh;
                rmAtTarget = r0 + t * (r1 - r0);
                return true;
            }
        }
        return false;
    }

    // -------------------- Vec3 helper --------------------
    public readonly struct Vec3
    {
        /// <summary>
        /// Immutable 3D vector; the operators take their arguments by in-reference to avoid copying
        /// the three doubles.
        /// </summary>
        public readonly double X, Y, Z;
        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vec3 operator +(in Vec3 a, in Vec3 b)
            => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(in Vec3 a, in Vec3 b)
            => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator *(double s, in Vec3 a)
            => new Vec3(s * a.X, s * a.Y, s * a.Z);
        public static double Dot(in Vec3 a, in Vec3 b)
            => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vec3 Cross(in Vec3 a, in Vec3 b)
            => new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>
        /// Throws for a vector shorter than 1e-300, so callers such as PlaneD need a nonzero
        /// normal.
        /// </summary>
        public Vec3 Normalized()
        {
            double l = Length;
            if (l < 1e-300) throw new ArgumentException("Zero vector");
            double inv = 1.0 / l;
            return new Vec3(X * inv, Y * inv, Z * inv);
        }
    }

    public Script_Instance() { }

    /// <summary>
    /// Wrapper so Grasshopper exposes <c>Compute</c>.
    /// All real work remains in <see cref="RunScript"/> with existing parameter names.
    /// </summary>
    public void Compute(
        Brep vessel_brep, Point3d cog, double weight, double rho,
        double tol_vol, double tol_align, bool run, bool multihull, List<double> heel_angles,
        out double draft, out double heel, out double trim, out Point3d cob,
        out double gm_t, out double gm_l, out string status, out double ms, out int iters,
        out Plane fol_plane, out Transform fol_xform, out object rm, out object rm_xforms,
        out object rm_cog_dots, out object rm_cob_dots,
        out object avs, out object avs2, out object dynstab, out string summary_json)
    {
        // Every out parameter must be assigned before it can be passed on as ref, so all of them
        // get neutral values here.
        draft = heel = trim = gm_t = gm_l = ms = 0.0;
        cob = Point3d.Unset;
        status = "";
        iters = 0;
        fol_plane = Plane.WorldXY;
        fol_xform = Transform.Identity;
        rm = null;
        rm_xforms = null;
        rm_cog_dots = null;
        rm_cob_dots = null;
        avs = null;
        avs2 = null;
        dynstab = null;
        summary_json = "{}";

        RunScript(
            vessel_brep, cog, weight, rho, tol_vol, tol_align, run, multihull, heel_angles,
            ref draft, ref heel, ref trim, ref cob, ref gm_t, ref gm_l, ref status, ref ms, ref iters,
            ref fol_plane, ref fol_xform, ref rm, ref rm_xforms, ref rm_cog_dots, ref rm_cob_dots,
            ref avs, ref avs2, ref dynstab, ref summary_json);
    }

    // -------------------- Plane --------------------
    public readonly struct PlaneD
    {
        /// <summary>
        /// Plane with unit normal N, offset D and an in-plane orthonormal basis U and V. (U, V, N)
        /// is right-handed because U × V = N.
        /// </summary>
        public readonly Vec3 N, Origin, U, V;
        public readonly double D;
        public PlaneD(in Vec3 upNormal, in Vec3 origin)
        {
            N = upNormal.Normalized();
            Origin = origin;
            // D makes SignedDistance zero at origin and positive on the side N points to.
            D = -Vec3.Dot(in N, in origin);
            Vec3 arb;
            // The world axis with the smallest normal component is crossed with N, so the cross
            // product never collapses. For N = (0,0,1) the X axis is chosen, giving U = (0,-1,0)
            // and V = (1,0,0).
            if (Math.Abs(N.X) <= Math.Abs(N.Y) && Math.Abs(N.X) <= Math.Abs(N.Z))
                arb = new Vec3(1, 0, 0);
            else if (Math.Abs(N.Y) <= Math.Abs(N.Z))
                arb = new Vec3(0, 1, 0);
            else
                arb = new Vec3(0, 0, 1);
            U = (Vec3.Cross(in arb, in N)).Normalized();
            V = Vec3.Cross(in N, in U);
        }
        public double SignedDistance(in Vec3 p) => Vec3.Dot(in N, in p) + D;
    }

    // -------------------- Hydro state --------------------
    public struct HydroState
    {
        /// <summary>
        /// Volume and CoB describe the submerged part. Aw, Mu, Mv, Iuu, Ivv and Iuv are the
        /// waterplane area and its first and second moments in the plane's U and V coordinates.
        /// </summary>
        public double Volume, Aw, Mu, Mv, Iuu, Ivv, Iuv;
        public Vec3 CoB;
        public int SubmergedTris, ClippedTris;
        public bool FullySubmerged, FullyDry;

        /// <summary>
        /// Centroid coordinates as first moment over area; they fall back to 0 when there is no
        /// waterplane area.
        /// </summary>
        public double Uf => Aw > 0 ? Mu / Aw : 0.0;
        public double Vf => Aw > 0 ? Mv / Aw : 0.0;
        /// <summary>
        /// Moves the second moments from the plane origin to the centroid in the parallel-axis form
        /// I − M²/A. All three stay unchanged when the area is zero.
        /// </summary>
        public double IuuCF => Iuu - (Aw > 0 ? Mu * Mu / Aw : 0.0);
        public double IvvCF => Ivv - (Aw > 0 ? Mv * Mv / Aw : 0.0);
        public double IuvCF => Iuv - (Aw > 0 ? Mu * Mv / Aw : 0.0);
    }

    // -------------------- Solver result --------------------
    public struct SolverResult
    {
        public string Status;
        public double Draft;
        public double HeelDeg;
        public double TrimDeg;
        public double GMt, GMl;
        public double AlignDist;
        public double VolErr;
        public int Iterations;
        public int Evaluations;
        public Vec3 CoB;
        public PlaneD Waterplane;
        public HydroState State;
    }

    // -------------------- Solver options --------------------
    public struct SolverOptions
    {
        public double TolVol;
        public double TolAlign;
        public double G;
        public int MaxIter;
        public int MaxRestarts;
        public double MaxAngleStepRad;
        public Stopwatch Clock;
        public double MaxMillis;

        /// <summary>
        /// Time limiting is active only when both a clock and a positive millisecond limit are set.
        /// Default leaves Clock null, so callers must attach the stopwatch themselves.
        /// </summary>
        public bool TimedOut => Clock != null && MaxMillis > 0 && Clock.Elapsed.TotalMilliseconds > MaxMillis;

        public static SolverOptions Default(double tolVol = 1e-4, double tolAlign = 1e-3)
        {
            return new SolverOptions
            {
                TolVol = tolVol,
                TolAlign = tolAlign,
                MaxIter = 40,
                MaxRestarts = 3,
                MaxAngleStepRad = Math.PI / 18.0,  // 10°
                G = 9.80665
            };
        }
    }

    // -------------------- Equilibrium solver --------------------
    public static partial class EquilibriumSolver
    {
        /// <summary>
        /// Builds the waterplane normal (sinT·cosH, −sinH, cosT·cosH), which always has unit
        /// length. Heel tips it toward −Y and trim toward +X, and zero heel and zero trim give
        /// (0,0,1).
        /// </summary>
        private static PlaneD MhAttitudePlane(double heelRad, double trimRad, in Vec3 origin)
        {
            double sH = Math.Sin(heelRad), cH = Math.Cos(heelRad);
            double sT = Math.Sin(trimRad), cT = Math.Cos(trimRad);
            Vec3 n = new Vec3(sT * cH, -sH, cT * cH);
            return new PlaneD(in n, in origin);
        }

        /// <summary>
        /// Finds the trim at a fixed heel where the dv offset from MhTryEvaluateOffsets is within
        /// TolAlign. The order is a direct try at zero trim, then a coarse scan, then bisection on
        /// a sign change. Failing those, it returns the scan sample with the smallest combined du
        /// and dv magnitude. The outputs are always filled, even when it returns false.
        /// </summary>
        private static bool MhSolveTrimAtHeel(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, in Vec3 c,
            double vTarget, double heelRad, in SolverOptions opt, ref int evals,
            out double trimRad, out PlaneD plane, out HydroState st, out double du, out double dv)
        {
            trimRad = 0.0;
            plane = default(PlaneD);
            st = default(HydroState);
            du = dv = 0.0;
            double step = _mhAngleStepRad;

            if (MhTryEvaluateOffsets(verts, tris, in cog, in lo, in hi, in c, vTarget, heelRad, 0.0, in opt, ref evals,
                    out du, out dv, out plane, out st) && Math.Abs(dv) <= opt.TolAlign)
            {
                trimRad = 0.0;
                return true;
            }

            bool havePrev = false;
            double prevTrim = 0.0, prevDv = 0.0;
            double left = 0.0, right = 0.0, leftDv = 0.0;
            bool bracketed = false;
            double bestErr = double.MaxValue, bestTrim = 0.0, bestDu = 0.0, bestDv = 0.0;
            PlaneD bestPlane = default(PlaneD);
            HydroState bestSt = default(HydroState);

            // Scan trim over ±89°.
            for (double t = -1.5533430342749532; t <= 1.5533430342759533; t += step)
            {
                if (t > 1.5533430342749532) t = 1.5533430342749532;
                if (!MhTryEvaluateOffsets(verts, tris, in cog, in lo, in hi, in c, vTarget, heelRad, t, in opt, ref evals,
                        out double scanDu, out double scanDv, out PlaneD scanPlane, out HydroState scanSt))
                {
                    // A failed evaluation breaks the chain, so a sign change is never detected
                    // across a gap.
                    havePrev = false;
                    continue;
                }
                double err = Math.Sqrt(scanDu * scanDu + scanDv * scanDv);
                if (err < bestErr)
                {
                    bestErr = err; bestTrim = t; bestPlane = scanPlane; bestSt = scanSt; bestDu = scanDu; bestDv = scanDv;
                }
                if (Math.Abs(scanDv) <= opt.TolAlign)
                {
                    trimRad = t; plane = scanPlane; st = scanSt; du = scanDu; dv = scanDv;
                    return true;
                }
                // Each later sign change overwrites the earlier one, so bisection uses the last
                // bracket found in scan order.
                if (havePrev && Math.Sign(prevDv) != Math.Sign(scanDv))
                {
                    left = prevTrim; right = t; leftDv = prevDv;
                    bracketed = true;
                }
                havePrev = true;
                prevTrim = t;
                prevDv = scanDv;
            }

            if (bracketed)
            {
                // Bisection runs at most 50 times. It stops early when dv is within tolerance or
                // the interval is narrower than 1e-10 rad, and a failed evaluation ends it and
                // falls through to the best scan sample.
                for (int it = 0; it < 50; it++)
                {
                    double mid = 0.5 * (left + right);
                    if (!MhTryEvaluateOffsets(verts, tris, in cog, in lo, in hi, in c, vTarget, heelRad, mid, in opt, ref evals,
                            out double midDu, out double midDv, out PlaneD midPlane, out HydroState midSt))
                        break;
                    if (Math.Abs(midDv) <= opt.TolAlign || Math.Abs(right - left) < 1e-10)
                    {
                        trimRad = mid; plane = midPlane; st = midSt; du = midDu; dv = midDv;
                        return true;
                    }
                    // The half whose end has the same dv sign as the midpoint is discarded, which
                    // keeps the sign change inside [left, right].
                    if (Math.Sign(leftDv) == Math.Sign(midDv)) { left = mid; leftDv = midDv; }
                    else right = mid;
                }
            }

            trimRad = bestTrim; plane = bestPlane; st = bestSt; du = bestDu; dv = bestDv;
            return Math.Abs(bestDv) <= opt.TolAlign;
        }

        /// <summary>
        /// Mirror of MhSolveTrimAtHeel with heel as the unknown and du as the target. The zero-heel
        /// shortcut here demands both du and dv within tolerance, while the scan and the bisection
        /// test only du.
        /// </summary>
        private static bool MhSolveHeelAtTrim(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, in Vec3 c,
            double vTarget, double trimRad, in SolverOptions opt, ref int evals,
            out double heelRad, out PlaneD plane, out HydroState st, out double du, out double dv)
        {
            heelRad = 0.0;
            plane = default(PlaneD);
            st = default(HydroState);
            du = dv = 0.0;
            double step = _mhAngleStepRad;

            if (MhTryEvaluateOffsets(verts, tris, in cog, in lo, in hi, in c, vTarget, 0.0, trimRad, in opt, ref evals,
                    out du, out dv, out plane, out st) && Math.Abs(du) <= opt.TolAlign && Math.Abs(dv) <= opt.TolAlign)
            {
                heelRad = 0.0;
                return true;
            }

            bool havePrev = false;
            double prevHeel = 0.0, prevDu = 0.0;
            double left = 0.0, right = 0.0, leftDu = 0.0;
            bool bracketed = false;
            double bestErr = double.MaxValue, bestHeel = 0.0, bestDu = 0.0, bestDv = 0.0;
            PlaneD bestPlane = default(PlaneD);
            HydroState bestSt = default(HydroState);

            // Scan heel over ±45°.
            for (double h = -0.7853981633974483; h <= 0.7853981633984483; h += step)
            {
                if (h > 0.7853981633974483) h = 0.7853981633974483;
                if (!MhTryEvaluateOffsets(verts, tris, in cog, in lo, in hi, in c, vTarget, h, trimRad, in opt, ref evals,
                        out double scanDu, out double scanDv, out PlaneD scanPlane, out HydroState scanSt))
                {
                    havePrev = false;
                    continue;
                }
                double err = Math.Sqrt(scanDu * scanDu + scanDv * scanDv);
                if (err < bestErr)
                {
                    bestErr = err; bestHeel = h; bestPlane = scanPlane; bestSt = scanSt; bestDu = scanDu; bestDv = scanDv;
                }
                if (Math.Abs(scanDu) <= opt.TolAlign)
                {
                    heelRad = h; plane = scanPlane; st = scanSt; du = scanDu; dv = scanDv;
                    return true;
                }
                if (havePrev && Math.Sign(prevDu) != Math.Sign(scanDu))
                {
                    left = prevHeel; right = h; leftDu = prevDu;
                    bracketed = true;
                }
                havePrev = true;
                prevHeel = h;
                prevDu = scanDu;
            }

            if (bracketed)
            {
                for (int it = 0; it < 50; it++)
                {
                    double mid = 0.5 * (left + right);
                    if (!MhTryEvaluateOffsets(verts, tris, in cog, in lo, in hi, in c, vTarget, mid, trimRad, in opt, ref evals,
                            out double midDu, out double midDv, out PlaneD midPlane, out HydroState midSt))
                        break;
                    if (Math.Abs(midDu) <= opt.TolAlign || Math.Abs(right - left) < 1e-10)
                    {
                        heelRad = mid; plane = midPlane; st = midSt; du = midDu; dv = midDv;
                        return true;
                    }
                    if (Math.Sign(leftDu) == Math.Sign(midDu)) { left = mid; leftDu = midDu; }
                    else right = mid;
                }
            }

            heelRad = bestHeel; plane = bestPlane; st = bestSt; du = bestDu; dv = bestDv;
            return Math.Abs(bestDu) <= opt.TolAlign;
        }

        /// <summary>
        /// Ranks a candidate solution branch; an unconverged branch always gets −1000. upright
        /// grows with |cosP| up to 1 and scales a bonus of up to 500, which is added when nZ has
        /// the same sign as cosP and subtracted otherwise. Distance from the seed angle is wrapped
        /// to at most π and penalised, as is |theta|. Example: cosP = 1, nZ &gt; 0, theta = 0.2,
        /// seed 0 gives 100 + 500 − 2 − 1 = 597.
        /// </summary>
        private static int BranchScore(bool converged, double nZ, double cosP, double theta, double thetaSeed)
        {
            if (!converged) return -1000;
            int score = 100;
            double upright = Math.Min(1.0, Math.Abs(cosP) / 0.25881904510252074);
            int orientBonus = (int)Math.Round(500.0 * upright);
            if (Math.Abs(cosP) > 1e-9)
            {
                bool upPositive = cosP > 0.0;
                if ((upPositive && nZ > 0.0) || (!upPositive && nZ < 0.0))
                    score += orientBonus;
                else
                    score -= orientBonus;
            }
            else if (nZ >= 0.0)
            {
                score += (int)Math.Round(100.0 * upright);
            }
            double seedDist = Math.Abs(theta - thetaSeed);
            if (seedDist > Math.PI) seedDist = 2.0 * Math.PI - seedDist;
            // A low upright value weights the seed distance five times more (50 against 10), while
            // the penalty on |theta| shrinks from 5 to 1.
            int seedWeight = upright < 0.5 ? 50 : 10;
            score -= (int)Math.Round(seedDist * seedWeight);
            score -= (int)Math.Round(Math.Abs(theta) * (upright < 0.5 ? 1.0 : 5.0));
            return score;
        }

        /// <summary>
        /// Convenience overload that discards the plane and hydro state returned by the full
        /// evaluation.
        /// </summary>
        private static bool EvaluateForcedHeelDl(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, in Vec3 c,
            double vTarget, double rho, double sinP, double cosP, double theta, in SolverOptions opt, ref int evals,
            out double dl, out double nZ, out double aw, out double vol)
        {
            return EvaluateForcedHeelDl(verts, tris, in cog, in lo, in hi, in c, vTarget, rho, sinP, cosP, theta, in opt, ref evals,
                out dl, out nZ, out aw, out vol, out PlaneD _, out HydroState _);
        }

        /// <summary>
        /// Solves for the trim theta at which the dl residual vanishes for a forced heel given by
        /// sinP and cosP. It counts its own evaluations in evalsSolved, starting from zero. The
        /// scan collects every sign change, and bisection runs on the one whose midpoint lies
        /// nearest the folded hint.
        /// </summary>
        private static bool TrySolveForcedHeelBracketed(Vec3[] verts, int[] tris, in Vec3 cog, in Vec3 lo, in Vec3 hi, in Vec3 c,
            double vTarget, double rho, double sinP, double cosP, double thetaHint, in SolverOptions opt,
            out double thetaSolved, out PlaneD planeSolved, out HydroState stSolved, out double dlSolved, out int evalsSolved)
        {
            thetaSolved = 0.0;
            planeSolved = default(PlaneD);
            stSolved = default(HydroState);
            dlSolved = double.NaN;
            evalsSolved = 0;
            double hint = PrincipalTrim(thetaHint);
            // When |cosP| reaches this threshold, samples whose nZ sign disagrees with cosP are
            // dropped. A dropped sample breaks the bracket chain like a failed evaluation does.
            bool enforceSide = Math.Abs(cosP) >= 0.25881904510252074;

            bool havePrev = false, bracketed = false;
            double prevTheta = 0.0, prevDl = 0.0;
            double left = 0.0, right = 0.0, leftDl = 0.0, rightDl = 0.0;
            double bestHintDist = double.PositiveInfinity;

            // Scan over ±89° in 5° steps; keep the sign change closest to the hint.
            for (double th = -1.5533430342749532; th <= 1.5533430342759533; th += 0.08726646259971647)
            {
                if (th > 1.5533430342749532) th = 1.5533430342749532;
                if (!EvaluateForcedHeelDl(verts, tris, in cog, in lo, in hi, in c, vTarget, rho, sinP, cosP, th, in opt, ref evalsSolved,
                        out double scanDl, out double scanNz, out _, out _, out PlaneD scanPlane, out HydroState scanSt))
                {
                    havePrev = false;
                    continue;
                }
                if (enforceSide && !(cosP >= 0.0 ? scanNz > 0.0 : scanNz < 0.0))
                {
                    havePrev = false;
                    continue;
                }
                if (Math.Abs(scanDl) <= opt.TolAlign)
                {
                    thetaSolved = th; planeSolved = scanPlane; stSolved = scanSt; dlSolved = scanDl;
                    return true;
                }
                if (havePrev && Math.Sign(prevDl) != Math.Sign(scanDl))
                {
                    // Example: with sign changes at [−10°, −5°] and [20°, 25°] and a hint of 0°,
                    // the midpoints are 7.5° and 22.5° away, so the first bracket is kept.
                    double hintDist = Math.Abs(0.5 * (prevTheta + th) - hint);
                    if (hintDist < bestHintDist)
                    {
                        bestHintDist = hintDist;
                        left = prevTheta; right = th; leftDl = prevDl; rightDl = scanDl;
                        bracketed = true;
                    }
                }
                havePrev = true;
                prevTheta = th;
                prevDl = scanDl;
            }

            if (!bracketed) return false;

            PlaneD bestPlane = default(PlaneD);
            HydroState bestSt = default(HydroState);
            // The best-so-far value starts from whichever bracket end has the smaller |dl|, and
            // the bisection replaces it whenever a midpoint does better.
            double bestDl = Math.Abs(leftDl) <= Math.Abs(rightDl) ? leftDl : rightDl;
            double bestTheta = Math.Abs(leftDl) <= Math.Abs(rightDl) ? left : right;
            for (int it = 0; it < 50; it++)
            {
                double mid = 0.5 * (left + right);
                if (!EvaluateForcedHeelDl(verts, tris, in cog, in lo, in hi, in c, vTarget, rho, sinP, cosP, mid, in opt, ref evalsSolved,
                        out double midDl, out _, out _, out _, out PlaneD midPlane, out HydroState midSt))
                    break;
                if (Math.Abs(midDl) < Math.Abs(bestDl))
                {
                    bestDl = midDl; bestTheta = mid; bestPlane = midPlane; bestSt = midSt;
                }
                if (Math.Abs(midDl) <= opt.TolAlign || Math.Abs(right - left) < 1e-10)
                {
                    thetaSolved = mid; planeSolved = midPlane; stSolved = midSt; dlSolved = midDl;
                    return true;
                }
                if (Math.Sign(leftDl) == Math.Sign(midDl)) { left = mid; leftDl = midDl; }
                else { right = mid; rightDl = midDl; }
            }
            // Reached when bisection exhausts 50 steps or breaks on a failed evaluation; the
            // closest sample seen is still accepted if it is within tolerance.
            if (Math.Abs(bestDl) <= opt.TolAlign)
            {
                thetaSolved = bestTheta; planeSolved = bestPlane; stSolved = bestSt; dlSolved = bestDl;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Folds an angle into [−π/2, π/2] by whole multiples of π, so 100° becomes −80°; a trim
        /// and its π-shifted twin describe the same plane tilt.
        /// </summary>
        private static double PrincipalTrim(double theta)
        {
            while (theta > Math.PI / 2) theta -= Math.PI;
            while (theta < -Math.PI / 2) theta += Math.PI;
            return theta;
        }

        /// <summary>
        /// Evaluates the centroidal second-moment quadratic form on the in-plane components of e. e
        /// = U gives IuuCF and e = V gives IvvCF, and a component of e along N adds nothing.
        /// </summary>
        private static double AxisI(in HydroState st, in PlaneD p, in Vec3 e)
        {
            double eu = Vec3.Dot(in e, in p.U);
            double ev = Vec3.Dot(in e, in p.V);
            return eu * eu * st.IuuCF + 2.0 * eu * ev * st.IuvCF + ev * ev * st.IvvCF;
        }

        private static int _mhEvalBudget = 25000;
        /// <summary>
        /// Scan step shared by both single-axis solvers; halving it doubles the evaluations each
        /// scan costs.
        /// </summary>
        private static double _mhAngleStepRad = Math.PI / 36.0; // 5 deg default
    }

    /// <summary>
    /// Reads a millisecond budget from the environment, falling back to defaultMs when the variable
    /// is unset, blank or not an invariant-culture number. A parsed zero or negative value is
    /// returned as is, and it turns SolverOptions.TimedOut off.
    /// </summary>
    private static double BudgetMsFromEnv(string variable, double defaultMs)
    {
        string raw = System.Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrWhiteSpace(raw)) return defaultMs;
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return defaultMs;
        return v;
    }

    // Stored rows are heel-indexed (input order). Keep RM row order identical to heel_angles order; handle
    // display transforms via nearest-valid-neighbor interpolation in pose space only.
    private struct RmPoseKey
    {
        /// <summary>
        /// HeelDeg and HeelRad hold the same angle. Cof and Cob are in millimetres and DispKg is
        /// displacement mass. Valid is false for placeholder poses that TryResolveRmPose replaces
        /// from neighbouring entries.
        /// </summary>
        public double HeelDeg;
        public double HeelRad;
        public double TrimRad;
        public Point3d Cof;
        public Point3d Cob;
        public double DispKg;
        public bool Valid;
    }

    private void RunScript(
        Brep vessel_brep, Point3d cog, double weight, double rho,
        double tol_vol, double tol_align, bool run, bool multihull, List<double> heel_angles,
        ref double draft, ref double heel, ref double trim, ref Point3d cob,
        ref double gm_t, ref double gm_l, ref string status, ref double ms, ref int iters,
        ref Plane fol_plane, ref Transform fol_xform, ref object rm, ref object rm_xforms,
        ref object rm_cog_dots, ref object rm_cob_dots,
        ref object avs, ref object avs2, ref object dynstab, ref string summary_json)
    {
        try
        {
            // Outputs are reset first so every early return below leaves consistent defaults; avs
            // and avs2 use −1 and dynstab 0 to mean not computed.
            draft = heel = trim = gm_t = gm_l = ms = 0.0;
            iters = 0; fol_plane = Plane.WorldXY;
            fol_xform = Transform.Identity; rm = null; rm_xforms = null;
            rm_cog_dots = null; rm_cob_dots = null; avs = -1; avs2 = -1; dynstab = 0; summary_json = "{}";
            if (!run) { status = "PAUSED"; return; }

            // This stopwatch starts before meshing and is shared by the equilibrium and RM solves,
            // so both budgets count from here, meshing time included.
            Stopwatch sw = Stopwatch.StartNew();
            Transform levelXF = Transform.Identity;

            if (vessel_brep == null || !vessel_brep.IsSolid) { status = "BAD_BREP: closed solid required"; return; }
            // tol_align may be zero, which demands exact alignment; every other numeric input must
            // be positive.
            if (weight <= 0 || rho <= 0 || tol_vol <= 0 || tol_align < 0) { status = "BAD_INPUT"; return; }

            // Mesh cache keys on object hash, face/edge counts and mesh tol.
            uint brepKey = BrepMeshCacheKey(vessel_brep);

            // Scale the millimeter-space Brep to meters, then mesh.
            Transform toM = Transform.Scale(Point3d.Origin, 0.001);
            // The Brep is duplicated so scaling never changes the caller's geometry.
            Brep brepScaled = vessel_brep.Duplicate() as Brep;
            if (brepScaled == null) { status = "BREP CAST FAILED"; return; }
            brepScaled.Transform(toM);
            Point3d cogM = cog * 0.001;
            // Only the alignment tolerance is converted to metres; tol_vol is passed on unscaled.
            double tolAlign = tol_align * 0.001;

            // Mesh tolerance scales with the bounding box diagonal.
            BoundingBox bboxM = brepScaled.GetBoundingBox(true);
            const double dispMeshFractionFloor = 1e-6;
            const double dispMeshFractionVsTol = 0.05;
            // Example: tol_vol = 1e-4 and a 10 m diagonal give 0.05 × 0.01 × 10 = 0.005 m. The
            // 1e-6 floor stops a tiny tolerance from requesting a zero mesh tolerance.
            double meshTol = Math.Max(dispMeshFractionFloor,
                dispMeshFractionVsTol * Math.Sqrt(Math.Max(tol_vol, dispMeshFractionFloor)) * bboxM.Diagonal.Length);

            // Remeshing happens on the first run, when the Brep key changes, or when the mesh
            // tolerance changes by more than 1e-12. A geometry edit usually moves the bounding box
            // and so the tolerance too.
            if (_verts == null || brepKey != _cachedBrepSerial || Math.Abs(meshTol - _cachedMeshTol) > 1e-12)
            {
                Mesh[] meshes;
                try { meshes = Mesh.CreateFromBrep(brepScaled, new MeshingParameters { Tolerance = meshTol }); }
                catch (Exception ex) { status = "MESH EXCEPTION: " + ex.Message; return; }

                if (meshes == null || meshes.Length == 0) { status = "MESH FAILED"; return; }

                Mesh mesh = new Mesh();
                foreach (Mesh m in meshes) mesh.Append(m);

                // Triangulate, weld, compact, unify, orient
                mesh.Faces.ConvertQuadsToTriangles();
                // Welding at an angle of π merges coincident vertices regardless of crease angle,
                // so neighbouring faces share indices and UnifyNormals can orient them
                // consistently.
                mesh.Weld(Math.PI);
                mesh.Compact();
                mesh.UnifyNormals();
                // A negative signed volume means the normals point inward; flipping them makes the
                // volume positive, which the hydrostatics relies on.
                if (mesh.Volume() < 0) mesh.Flip(true, true, true);

                int nv = mesh.Vertices.Count, nf = mesh.Faces.Count;
                _verts = new Vec3[nv];
                for (int i = 0; i < nv; i++) { Point3f p = mesh.Vertices[i]; _verts[i] = new Vec3(p.X, p.Y, p.Z); }
                // Quads were converted to triangles above, so A, B and C describe every face
                // completely.
                _tris = new int[nf * 3];
                for (int i = 0; i < nf; i++)
                {
                    var f = mesh.Faces[i];
                    _tris[3 * i] = f.A; _tris[3 * i + 1] = f.B; _tris[3 * i + 2] = f.C;
                }
                // Cache keys are stored only after the arrays are fully rebuilt; an earlier return
                // keeps the previous cache.
                _cachedBrepSerial = brepKey;
                _cachedMeshTol = meshTol;
                _cachedHullVolM3 = Math.Abs(mesh.Volume());
            }

            string inputErr;
            // Metre values are used for the range checks and millimetre values only for the
            // messages; the displacement check uses the cached hull volume.
            if (!ValidateInputs(bboxM, cogM, cog, weight, rho, _cachedHullVolM3, out inputErr))
            {
                status = inputErr;
                return;
            }

            double eqBudgetMs = BudgetMsFromEnv("RALVONIX_EQ_BUDGET_MS", 8000.0);
            double hydroCurveBudgetMs = BudgetMsFromEnv("RALVONIX_HYDRO_BUDGET_MS", 20000.0);

            SolverOptions opt = SolverOptions.Default(tol_vol, tolAlign);
            opt.Clock = sw; opt.MaxMillis = eqBudgetMs;

            SolverResult r = multihull
                ? EquilibriumSolver.SolveMultihull(_verts, _tris, new Vec3(cogM.X, cogM.Y, cogM.Z), weight, rho, opt)
                : EquilibriumSolver.Solve(_verts, _tris, new Vec3(cogM.X, cogM.Y, cogM.Z), weight, rho, opt);

            // The solver works in metres; dividing by 0.001 returns lengths to millimetres, while
            // angles stay in degrees.
            draft = r.Draft / 0.001;
            heel = r.HeelDeg;
            trim = r.TrimDeg;
            cob = new Point3d(r.CoB.X, r.CoB.Y, r.CoB.Z) / 0.001;
            gm_t = r.GMt / 0.001;
            gm_l = r.GMl / 0.001;
            status = r.Status;
            double solveMs = sw.Elapsed.TotalMilliseconds;
            ms = solveMs;
            iters = r.Iterations;

            if (HasUsableWaterplane(r.Status))
            {
                PlaneD wp = r.Waterplane;
                Point3d cof = CofPoint(in wp, in r.State, 0.001, multihull);
                Vector3d vN = new Vector3d(wp.N.X, wp.N.Y, wp.N.Z);
                Vector3d vU = new Vector3d(wp.U.X, wp.U.Y, wp.U.Z);
                // The plane's X axis is the waterplane U direction and its Y axis is N × U, which
                // equals V, with the origin at the flotation centre.
                fol_plane = new Plane(cof, vU, Vector3d.CrossProduct(vN, vU));
                double heelRad = r.HeelDeg * Math.PI / 180.0;
                // The trim sign is flipped and folded into ±90° so the level transform rotates the
                // hull back by the solved attitude.
                double trimRad = PrincipalTrimRad(-r.TrimDeg * Math.PI / 180.0);
                levelXF = LockWorldYZero(BuildLevelTransformNoYaw(cof, heelRad, trimRad));
                fol_xform = levelXF;
            }

            // Secondary diagnostics: RM(1) only, bounded additional solves.
            double rm1Kg = double.NaN;
            if (HasUsableWaterplane(r.Status))
            {
                // The GZ call for RM(1) is given the centre of gravity; the variable name
                // notwithstanding, it holds cogM.
                Vec3 cofVec = new Vec3(cogM.X, cogM.Y, cogM.Z);
                double derivativeHintHeel = 0.0;
                SolverOptions derivativeOpt = SolverOptions.Default(tol_vol, tolAlign);
                derivativeOpt.Clock = sw;
                derivativeOpt.MaxMillis = hydroCurveBudgetMs;
                // A single GZ solve at 1° heel gives the RM(1) value as weight × GZ. Any entry
                // near 1° in heel_angles later replaces it with an interpolated curve value.
                double stabilityDeg = EquilibriumSolver.GZ(_verts, _tris, cofVec, weight, rho, Math.PI / 180.0, ref derivativeHintHeel, derivativeOpt, out bool derivativeConv, out _, out _);
                if (derivativeConv)
                    rm1Kg = weight * stabilityDeg;
            }

            if (HasUsableWaterplane(r.Status) && heel_angles != null && heel_angles.Count > 0)
            {
                List<double> rmValues = new List<double>();
                List<RmPoseKey> poseKeys = new List<RmPoseKey>();
                double avsDeg = -1.0, avsDeg2 = -1.0;
                Point3d cofAtZero = Point3d.Origin;
                Point3d cobAtZero = cob;
                double dispAtZeroKg = r.State.Volume * rho;
                double prevHeelRad = 0.0;
                double prevTrimRad = 0.0;
                if (HasUsableWaterplane(r.Status))
                {
                    cofAtZero = CofPoint(in r.Waterplane, in r.State, 0.001, multihull);
                    prevHeelRad = r.HeelDeg * Math.PI / 180.0;
                    prevTrimRad = PrincipalTrimRad(-r.TrimDeg * Math.PI / 180.0);
                }

                Vec3 rmCof = new Vec3(cogM.X, cogM.Y, cogM.Z);
                SolverOptions rmOpt = SolverOptions.Default(tol_vol, tolAlign);
                rmOpt.Clock = sw;
                rmOpt.MaxMillis = hydroCurveBudgetMs;
                int rmTimeouts = 0;
                double gzHint = 0.0;
                double seedTrimRad = prevTrimRad;
                double curveDyn = 0.0;
                double lastHeelDeg = 0.0;
                double lastGzM = 0.0;
                bool anyUpright = false;
                bool anyPose = false;
                foreach (double heelDeg in heel_angles)
                {
                    // The upright check looks for any entry within 1e-9 of zero.
                    if (Math.Abs(heelDeg) <= 1e-9) { anyUpright = true; break; }
                }
                // Without an upright entry, the previous point is seeded as 0° with zero moment,
                // so the AVS search and the area integration still start from upright.
                if (!anyUpright)
                {
                    lastHeelDeg = 0.0;
                    lastGzM = 0.0;
                    anyPose = true;
                }

                foreach (double heelDeg in heel_angles)
                {
                    // Upright entries skip solving: the moment is 0 and the pose reuses the
                    // equilibrium waterplane, heel and trim.
                    if (Math.Abs(heelDeg) <= 1e-9)
                    {
                        rmValues.Add(0.0);
                        poseKeys.Add(RmPoseFromCof(0.0, prevHeelRad, prevTrimRad, cofAtZero, cobAtZero, dispAtZeroKg, true));
                        lastHeelDeg = heelDeg;
                        lastGzM = 0.0;
                        anyPose = true;
                        continue;
                    }

                    double heelRad = heelDeg * Math.PI / 180.0;
                    // Once the budget is spent, the remaining angles are recorded as NaN with
                    // invalid placeholder poses. Those poses are later filled in from valid
                    // neighbours for display.
                    if (rmOpt.TimedOut)
                    {
                        rmTimeouts++;
                        rmValues.Add(double.NaN);
                        poseKeys.Add(RmPoseFromCof(heelDeg, heelRad, seedTrimRad, cofAtZero, cobAtZero, dispAtZeroKg, false));
                        lastHeelDeg = heelDeg;
                        lastGzM = double.NaN;
                        anyPose = true;
                        continue;
                    }

                    // gzHint is passed by ref so each solve starts from the previous one's result;
                    // the list is solved in its given order.
                    double gzM = EquilibriumSolver.GZ(
                        _verts, _tris, rmCof, weight, rho, heelRad, ref gzHint, rmOpt, out bool rmConverged,
                        out PlaneD rmPlane, out HydroState rmSt);
                    bool beamDown = IsBeamDownHeel(heelRad);
                    // Near beam-down the normal cannot define trim, so the carried seed is kept.
                    // Only converged, non-beam-down solves update the seed for later angles.
                    double resolvedTrimRad = beamDown
                        ? seedTrimRad
                        : (rmConverged ? TrimRadFromNormal(in rmPlane.N, heelRad, seedTrimRad) : seedTrimRad);
                    if (rmConverged && !beamDown)
                        seedTrimRad = resolvedTrimRad;

                    double rmKg = rmConverged ? weight * gzM : double.NaN;
                    // The stored curve value is rounded to 0.1, but AVS and the area use the
                    // unrounded rmKg.
                    double rmRounded = double.IsNaN(rmKg) ? double.NaN : Math.Round(rmKg, 1, MidpointRounding.AwayFromZero);
                    rmValues.Add(rmRounded);
                    poseKeys.Add(rmConverged
                        ? RmPoseFromSolve(heelDeg, heelRad, resolvedTrimRad, in rmPlane, in rmSt, 1e-3, rho, true, multihull)
                        : RmPoseFromCof(heelDeg, heelRad, resolvedTrimRad, cofAtZero, cobAtZero, dispAtZeroKg, false));

                    // lastGzM holds the previous moment in the same weight × GZ units as rmKg, so
                    // curveDyn ends up as moment × radians. A NaN on either side skips this strip
                    // of the integration.
                    if (anyPose && !double.IsNaN(rmKg) && !double.IsNaN(lastGzM))
                    {
                        double lastHeelRad = lastHeelDeg * Math.PI / 180.0;
                        double targetHeelRad = heelDeg * Math.PI / 180.0;
                        // AVS is the first crossing from non-negative to negative, interpolated
                        // linearly. Example: 200 at 10° and −100 at 20° give 10 + 200 × 10 / 300 ≈
                        // 16.7°.
                        if (avsDeg < 0 && lastGzM >= 0 && rmKg < 0)
                            avsDeg = lastHeelDeg + (0.0 - lastGzM) * (heelDeg - lastHeelDeg) / (rmKg - lastGzM);
                        // avsDeg2 is the next crossing back to non-negative at or beyond the first
                        // AVS.
                        if (avsDeg >= 0 && avsDeg2 < 0 && lastHeelDeg >= avsDeg - 1e-9 && lastGzM < 0 && rmKg >= 0)
                            avsDeg2 = lastHeelDeg + (0.0 - lastGzM) * (heelDeg - lastHeelDeg) / (rmKg - lastGzM);
                        double poz = avsDeg >= 0 ? avsDeg * Math.PI / 180.0 : double.PositiveInfinity;
                        if (lastHeelRad < poz)
                        {
                            // Each trapezoid is cut off at the AVS. Example: with moments 0 at 0°
                            // and 100 at 10° and no AVS yet, t = 1 and the strip adds 0.5 × 100 ×
                            // 0.1745 ≈ 8.73.
                            double zlim = Math.Min(targetHeelRad, poz);
                            double t = targetHeelRad > lastHeelRad ? (zlim - lastHeelRad) / (targetHeelRad - lastHeelRad) : 0.0;
                            double gzAtZLim = lastGzM + t * (rmKg - lastGzM);
                            curveDyn += 0.5 * (lastGzM + gzAtZLim) * (zlim - lastHeelRad);
                        }
                    }
                    lastHeelDeg = heelDeg;
                    lastGzM = rmKg;
                    anyPose = true;
                }
                // One transform and one dot pair per heel_angles entry keep the outputs
                // index-aligned with rm.
                List<Transform> rmXforms = BuildRmXformsWithInterpolation(poseKeys, cog, out int interpCount);
                BuildRmAnnotationDots(poseKeys, rmXforms, cog, weight, out List<TextDot> cogDots, out List<TextDot> cobDots);
                // The count shows how many entries were not skipped for time, out of the total.
                if (rmTimeouts > 0)
                    status += "|RM_TIMEOUT:" + (heel_angles.Count - rmTimeouts).ToString(CultureInfo.InvariantCulture)
                        + "/" + heel_angles.Count.ToString(CultureInfo.InvariantCulture);
                if (interpCount > 0)
                    status += "|RM_XFORM_INTERP:" + interpCount.ToString(CultureInfo.InvariantCulture);
                rm = rmValues;
                rm_xforms = rmXforms;
                rm_cog_dots = cogDots;
                rm_cob_dots = cobDots;
                avs = avsDeg;
                avs2 = avsDeg2;
                dynstab = curveDyn;
                if (TryInterpolateRmAt(1.0, heel_angles, rmValues, out double rmAtOne))
                    rm1Kg = rmAtOne;
            }

            // Raw metre and degree values go into the summary, not the millimetre outputs.
            summary_json = BuildSummaryJson(r.Draft, r.HeelDeg, r.TrimDeg, r.CoB.X, cogM.X, r.GMt, r.GMl, rm1Kg);
        }
        catch (Exception ex)
        {
            // Any exception replaces the status. Outputs already assigned before the throw keep
            // their values.
            status = "EXCEPTION: " + ex.Message;
        }
    }

    /// <summary>
    /// Conservative pre-solve checks. Returns false with a descriptive status; never throws.
    /// </summary>
    private static bool ValidateInputs(BoundingBox bboxM, Point3d cogM, Point3d cogMm,
        double weightKg, double rho, double hullVolM3, out string err)
    {
        // The checks run in order, and the first failure sets err and returns false.
        err = "";
        var ci = CultureInfo.InvariantCulture;
        // The longitudinal coordinate in millimetres must be positive, whatever the hull's extent.
        if (cogMm.X <= 0)
        {
            err = "BAD_COG: LcG x=" + cogMm.X.ToString("F0", ci) + "mm must be > 0 (aft of stem)";
            return false;
        }
        double lenM = bboxM.Max.X - bboxM.Min.X;
        double beamM = bboxM.Max.Y - bboxM.Min.Y;
        double htM = bboxM.Max.Z - bboxM.Min.Z;
        const double margin = 0.10;
        // The centre of gravity may lie up to 10% of the length outside the hull box lengthwise,
        // and up to 25% of the beam or height sideways and vertically.
        if (cogM.X < bboxM.Min.X - margin * lenM || cogM.X > bboxM.Max.X + margin * lenM)
        { err = "BAD_COG: LcG x=" + cogMm.X.ToString("F0", ci) + "mm outside hull length"; return false; }
        if (cogM.Y < bboxM.Min.Y - 0.25 * beamM || cogM.Y > bboxM.Max.Y + 0.25 * beamM)
        { err = "BAD_COG: TcG y=" + cogMm.Y.ToString("F0", ci) + "mm outside hull beam"; return false; }
        if (cogM.Z < bboxM.Min.Z - 0.25 * htM || cogM.Z > bboxM.Max.Z + 0.25 * htM)
        { err = "BAD_COG: VcG z=" + cogMm.Z.ToString("F0", ci) + "mm outside hull height"; return false; }
        // Skipped when no usable hull volume is known. Example: 5000 kg at rho 1025 needs 4.88 m³,
        // which is 24% of a 20 m³ hull and passes the 0.5% to 98% window.
        if (hullVolM3 > 1e-9)
        {
            double dispM3 = weightKg / rho;
            double frac = dispM3 / hullVolM3;
            if (frac > 0.98)
            { err = "BAD_DISPLACEMENT: " + weightKg.ToString("F0", ci) + "kg needs " + dispM3.ToString("F2", ci)
                    + "m3 = " + (frac * 100).ToString("F0", ci) + "% of hull " + hullVolM3.ToString("F2", ci)
                    + "m3 (too heavy)"; return false; }
            if (frac < 0.005)
            { err = "BAD_DISPLACEMENT: " + weightKg.ToString("F0", ci) + "kg needs only "
                    + (frac * 100).ToString("F2", ci) + "% of hull volume (check weights)"; return false; }
        }
        return true;
    }

    /// <summary>
    /// Same folding as EquilibriumSolver.PrincipalTrim, available outside the nested class.
    /// </summary>
    private static double PrincipalTrimRad(double thetaRad)
    {
        while (thetaRad > Math.PI / 2) thetaRad -= Math.PI;
        while (thetaRad < -Math.PI / 2) thetaRad += Math.PI;
        return thetaRad;
    }

    /// <summary>
    /// True for heels whose cosine is below sin 15°, that is within 15° of ±90°; 80° qualifies
    /// because cos 80° ≈ 0.174 is less than 0.259.
    /// </summary>
    private static bool IsBeamDownHeel(double heelRad)
    {
        // Sideways vessel: vertical body axis (K.z = cos heel) near zero.
        return Math.Abs(Math.Cos(heelRad)) < Math.Sin(15.0 * Math.PI / 180.0);
    }

    /// <summary>
    /// Compares the folded trim with its π-shifted candidates and keeps whichever lies nearest the
    /// seed. After folding, the shifted candidates only differ from the trim at the ±90° boundary,
    /// where −90° and +90° compete.
    /// </summary>
    private static double UnwrapTrimTowardSeed(double trimRad, double seedRad)
    {
        trimRad = PrincipalTrimRad(trimRad);
        seedRad = PrincipalTrimRad(seedRad);
        double best = trimRad;
        double bestErr = Math.Abs(trimRad - seedRad);
        foreach (double shift in new[] { Math.PI, -Math.PI })
        {
            double cand = PrincipalTrimRad(trimRad + shift);
            double err = Math.Abs(cand - seedRad);
            if (err < bestErr) { bestErr = err; best = cand; }
        }
        return best;
    }

    /// <summary>
    /// For a normal of the form MhAttitudePlane builds, atan2(x, z) recovers the trim while cos
    /// heel is positive. Beyond 90° heel both components change sign, so π is removed and the
    /// result folded.
    /// </summary>
    private static double TrimRadFromNormal(in Vec3 n, double heelRad, double fallbackTrimRad)
    {
        if (IsBeamDownHeel(heelRad))
            return fallbackTrimRad;
        double cH = Math.Cos(heelRad);
        double raw = Math.Atan2(n.X, n.Z);
        if (cH < 0.0)
            raw = PrincipalTrimRad(raw - Math.PI);
        return UnwrapTrimTowardSeed(raw, fallbackTrimRad);
    }

    /// <summary>Level hull about the given pivot; no yaw restore.</summary>
    private static Transform BuildLevelTransformNoYaw(Point3d pivot, double heelRad, double trimRad)
    {
        // Heel is undone about X first and trim about Y second, because the product xTrim * xHeel
        // applies xHeel first. The final translation brings the pivot back to z = 0.
        trimRad = PrincipalTrimRad(trimRad);
        Transform xHeel = Transform.Rotation(-heelRad, Vector3d.XAxis, pivot);
        Transform xTrim = Transform.Rotation(-trimRad, Vector3d.YAxis, pivot);
        Transform combined = xTrim * xHeel;
        Point3d after = pivot;
        after.Transform(combined);
        return Transform.Translation(0.0, 0.0, -after.Z) * combined;
    }

    /// <summary>
    /// Rotates the hull about the centre of gravity by the pose, then shifts it vertically so the
    /// given waterline point ends at z = 0.
    /// </summary>
    private static Transform BuildHeelPoseAboutCoG(Point3d cogMm, Point3d waterPtMm, double heelRad, double trimRad)
    {
        trimRad = PrincipalTrimRad(trimRad);
        Transform pose = Transform.Rotation(-trimRad, Vector3d.YAxis, cogMm) * Transform.Rotation(-heelRad, Vector3d.XAxis, cogMm);
        Point3d water = waterPtMm;
        water.Transform(pose);
        return Transform.Translation(0.0, 0.0, -water.Z) * pose;
    }

    private static Transform LockWorldYZero(Transform xform)
    {
        // M13 is the Y translation term; zeroing it keeps the rotation but stops any sideways
        // shift in world Y.
        xform.M13 = 0.0;
        return xform;
    }

    /// <summary>
    /// mmToM is the metre-per-millimetre factor; dividing by it converts CoB to millimetres, and
    /// CofPoint receives the same factor.
    /// </summary>
    private static RmPoseKey RmPoseFromSolve(double heelDeg, double heelRad, double trimRad,
        in PlaneD wp, in HydroState st, double mmToM, double rho, bool valid, bool multihull = false)
    {
        return new RmPoseKey
        {
            HeelDeg = heelDeg,
            HeelRad = heelRad,
            TrimRad = trimRad,
            Cof = CofPoint(in wp, in st, mmToM, multihull),
            Cob = new Point3d(st.CoB.X, st.CoB.Y, st.CoB.Z) / mmToM,
            DispKg = st.Volume * rho,
            Valid = valid
        };
    }

    private static RmPoseKey RmPoseFromCof(double heelDeg, double heelRad, double trimRad,
        Point3d cof, Point3d cob, double dispKg, bool valid)
    {
        return new RmPoseKey
        {
            HeelDeg = heelDeg,
            HeelRad = heelRad,
            TrimRad = trimRad,
            Cof = cof,
            Cob = cob,
            DispKg = dispKg,
            Valid = valid
        };
    }

    /// <summary>
    /// Interpolates trim modulo π along the shorter way. Example: 85° and −85° with t = 0.25 shifts
    /// the upper end to 95° and gives 87.5°.
    /// </summary>
    private static double LerpTrimRad(double trimLo, double trimHi, double t)
    {
        trimLo = PrincipalTrimRad(trimLo);
        trimHi = PrincipalTrimRad(trimHi);
        double d = trimHi - trimLo;
        while (d > Math.PI / 2) { trimHi -= Math.PI; d = trimHi - trimLo; }
        while (d < -Math.PI / 2) { trimHi += Math.PI; d = trimHi - trimLo; }
        return PrincipalTrimRad(trimLo + t * (trimHi - trimLo));
    }

    /// <summary>
    /// Flotation centre, buoyancy centre and displacement are interpolated linearly. The heel comes
    /// from the target entry, and the result is marked valid.
    /// </summary>
    private static RmPoseKey InterpolateRmPose(RmPoseKey lo, RmPoseKey hi, double heelDeg, double t)
    {
        double heelRad = heelDeg * Math.PI / 180.0;
        double trimRad = LerpTrimRad(lo.TrimRad, hi.TrimRad, t);
        return new RmPoseKey
        {
            HeelDeg = heelDeg,
            HeelRad = heelRad,
            TrimRad = trimRad,
            Cof = new Point3d(
                lo.Cof.X + t * (hi.Cof.X - lo.Cof.X),
                lo.Cof.Y + t * (hi.Cof.Y - lo.Cof.Y),
                lo.Cof.Z + t * (hi.Cof.Z - lo.Cof.Z)),
            Cob = new Point3d(
                lo.Cob.X + t * (hi.Cob.X - lo.Cob.X),
                lo.Cob.Y + t * (hi.Cob.Y - lo.Cob.Y),
                lo.Cob.Z + t * (hi.Cob.Z - lo.Cob.Z)),
            DispKg = lo.DispKg + t * (hi.DispKg - lo.DispKg),
            Valid = true
        };
    }

    private static Transform RmPoseToTransform(in RmPoseKey key, Point3d cogMm)
    {
        return BuildHeelPoseAboutCoG(cogMm, key.Cof, key.HeelRad, key.TrimRad);
    }

    /// <summary>
    /// An invalid key is replaced from the nearest valid keys before and after it in list order.
    /// With both present it interpolates by heel, so 10° and 40° around 20° give t = 1/3, and equal
    /// heels use t = 0.5. A one-sided neighbour is copied without counting as interpolated, and
    /// false means no valid key exists at all.
    /// </summary>
    private static bool TryResolveRmPose(List<RmPoseKey> keys, int i, out RmPoseKey resolved, out bool interpolated)
    {
        resolved = keys[i];
        interpolated = false;
        if (resolved.Valid)
            return true;

        int lo = -1, hi = -1;
        for (int k = i - 1; k >= 0; k--)
            if (keys[k].Valid) { lo = k; break; }
        for (int k = i + 1; k < keys.Count; k++)
            if (keys[k].Valid) { hi = k; break; }

        if (lo >= 0 && hi >= 0)
        {
            double span = keys[hi].HeelDeg - keys[lo].HeelDeg;
            double t = Math.Abs(span) > 1e-9
                ? (keys[i].HeelDeg - keys[lo].HeelDeg) / span
                : 0.5;
            // Clamping keeps the result between its neighbours when the list is not sorted by
            // heel.
            t = Math.Max(0.0, Math.Min(1.0, t));
            resolved = InterpolateRmPose(keys[lo], keys[hi], keys[i].HeelDeg, t);
            interpolated = true;
            return true;
        }
        if (lo >= 0)
        {
            resolved = keys[lo];
            return true;
        }
        if (hi >= 0)
        {
            resolved = keys[hi];
            return true;
        }
        return false;
    }

    private static List<Transform> BuildRmXformsWithInterpolation(
        List<RmPoseKey> keys, Point3d cogMm, out int interpCount)
    {
        interpCount = 0;
        var xforms = new List<Transform>(keys.Count);
        for (int i = 0; i < keys.Count; i++)
        {
            if (!TryResolveRmPose(keys, i, out RmPoseKey resolved, out bool interpolated))
            {
                // Identity keeps the list aligned with the keys when no valid pose exists at all.
                xforms.Add(Transform.Identity);
                continue;
            }
            if (interpolated) interpCount++;
            xforms.Add(RmPoseToTransform(in resolved, cogMm));
        }
        return xforms;
    }

    /// <summary>
    /// Resolves each key again the same way as the transforms. The CoG dot shows the weight and the
    /// CoB dot the displacement of the resolved pose, both moved by that entry's transform.
    /// </summary>
    private static void BuildRmAnnotationDots(
        List<RmPoseKey> keys, List<Transform> xforms, Point3d cogMm, double weightKg,
        out List<TextDot> cogDots, out List<TextDot> cobDots)
    {
        cogDots = new List<TextDot>(keys.Count);
        cobDots = new List<TextDot>(keys.Count);
        for (int i = 0; i < keys.Count; i++)
        {
            if (!TryResolveRmPose(keys, i, out RmPoseKey resolved, out _))
            {
                // Unresolvable entries get placeholder dots at the untransformed centre of
                // gravity.
                cogDots.Add(new TextDot("CoG —", cogMm));
                cobDots.Add(new TextDot("CoB —", cogMm));
                continue;
            }
            Transform xp = i < xforms.Count ? xforms[i] : Transform.Identity;
            Point3d cogPose = cogMm; cogPose.Transform(xp);
            Point3d cobPose = resolved.Cob; cobPose.Transform(xp);
            cogDots.Add(new TextDot(
                string.Format(CultureInfo.InvariantCulture, "CoG {0:F0} kg", weightKg), cogPose));
            cobDots.Add(new TextDot(
                string.Format(CultureInfo.InvariantCulture, "CoB {0:F0} kg", resolved.DispKg), cobPose));
        }
    }

    private static uint BrepMeshCacheKey(Brep brep)
    {
        if (brep == null) return 0;
        int faceN = brep.Faces?.Count ?? 0;
        int edgeN = brep.Edges?.Count ?? 0;
        // The mixed int and long terms are XORed as a long, and the cast to uint keeps the low 32
        // bits. A null Brep maps to 0.
        return (uint)(brep.GetHashCode() ^ (faceN * 1315423911) ^ (edgeN * 2654435761L));
    }

    private static bool HasUsableWaterplane(string status)
    {
        // These statuses all come with a waterplane to draw from, including non-converged and
        // timed-out solves. Any other status skips the pose, RM(1) and curve work.
        return status == "OK"
            || status.StartsWith("NO_CONVERGE")
            || status.StartsWith("TIMEOUT")
            || status.StartsWith("MULTIHULL_NO_CONVERGE")
            || status.StartsWith("MULTIHULL_EVAL_LIMIT")
            || status.StartsWith("MULTIHULL_TIMEOUT");
    }
}
