using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;
using RalvoNix.Common.Json;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Parsed <c>.jsym</c> asymmetry inputs. Present only for jsym-driven runs; the inactive
    /// instance leaves the inner rails unchanged.
    ///
    /// Demihull 1 (+Y) is the inner hull; its rails are scaled by the asymmetry factors.
    ///
    /// Carries <see cref="BclMm"/> from .jsym and exposes <see cref="MirrorY"/> and the
    /// rail scaling helpers for topside, bilge and chine stages.
    /// </summary>
    public sealed class HullAsymmetryParams
    {
        /// <summary>Neutral multipliers for all three keys (1.0 = no change).</summary>
        public const double DefaultFactor = 1.0;

        /// <summary>Multiplier of the Z lift applied to the multihull scale origin.</summary>
        public const double OriginZLiftConstant = 0.16;

        // --- .jsym keys ---
        public double HullAsymmetryF { get; set; } = DefaultFactor;       // inner hull Y scale factor
        public double InnerTopsideFlareF { get; set; } = DefaultFactor;   // topside flare
        public double InnerChineWidthF { get; set; } = DefaultFactor;     // chine width

        /// <summary>Beam between hull centrelines in mm; 0 = not supplied.</summary>
        public double BclMm { get { return BclMm_; } set { BclMm_ = value; } }
        private double BclMm_;

        /// <summary>Demihull mirror plane: Y = BCL / 2; NaN when BCL is not supplied.</summary>
        public double MirrorY
        {
            get
            {
                return BclMm_ > 0.0 ? BclMm_ * 0.5 : double.NaN;
            }
        }

        public bool IsActive { get; private set; }

        public static HullAsymmetryParams Inactive { get; }

        static HullAsymmetryParams()
        {
            Inactive = new HullAsymmetryParams { IsActive = false };
        }

        /// <summary>Parse .jsym lines into asymmetry factors and BCL.</summary>
        public static HullAsymmetryParams Parse(IList<string> jsymItems, ICollection<string> messages)
        {
            if (jsymItems == null || jsymItems.Count == 0)
            {
                return Inactive;
            }

            Dictionary<string, HullJsonValue> jsonValues;
            if (!HullParamJsonOverlay.TryMergeJsonInputs(jsymItems, messages, out jsonValues) || jsonValues == null || jsonValues.Count == 0)
            {
                return Inactive;
            }

            var p = new HullAsymmetryParams { IsActive = true };
            foreach (var kv in jsonValues)
            {
                if (IsBclKey(kv.Key))
                {
                    double bcl;
                    if (kv.Value.TryGetDouble(out bcl, messages, kv.Key))
                    {
                        p.BclMm = CmToMm(bcl);
                    }
                    continue;
                }

                string key = HullParamAliases.ResolveCanonical(kv.Key);
                if (string.IsNullOrEmpty(key))
                {
                    if (messages != null)
                    {
                        messages.Add("Jsym: ignored unknown key \"" + kv.Key + "\".");
                    }
                    continue;
                }

                double value;
                if (!kv.Value.TryGetDouble(out value, messages, kv.Key))
                {
                    continue;
                }

                switch (key)
                {
                    case "HullAsymmetryF": p.HullAsymmetryF = value; break;
                    case "InnerTopsideFlareF": p.InnerTopsideFlareF = value; break;
                    case "InnerChineWidthF": p.InnerChineWidthF = value; break;
                    default:
                        if (messages != null)
                        {
                            messages.Add("Jsym: \"" + kv.Key + "\" (" + key + ") is not an asymmetry key — ignored.");
                        }
                        break;
                }
            }

            if (messages != null)
            {
                messages.Add("Jsym active: demihull asymmetry path (inner = starboard). "
                    + "HullAsymmetryF=" + p.HullAsymmetryF.ToString("G", CultureInfo.InvariantCulture)
                    + ", InnerTopsideFlareF=" + p.InnerTopsideFlareF.ToString("G", CultureInfo.InvariantCulture)
                    + ", InnerChineWidthF=" + p.InnerChineWidthF.ToString("G", CultureInfo.InvariantCulture)
                    + ", " + (p.BclMm > 0.0
                        ? "BCL=" + p.BclMm.ToString("F0", CultureInfo.InvariantCulture)
                            + " mm (mirror Y=" + p.MirrorY.ToString("F0", CultureInfo.InvariantCulture) + ")."
                        : "BCL not supplied — sheer raise falls back to the demihull sheer span."));
            }
            return p;
        }

        private static bool IsBclKey(string jsonKey)
        {
            return JsonKey.Matches(jsonKey, "BCL multihull", "BCL", "BclMultihullCm");
        }

        /// <summary>.jsym stores cm; store mm internally (values above 2000 are taken as mm already).</summary>
        private static double CmToMm(double value)
        {
            return Math.Abs(value) > 2000.0 ? value : value * 10.0;
        }

        /// <summary>Inner chine half-width after flare (mm).</summary>
        public double EffectiveInnerChineWidthMm(double chineWidthMm)
        {
            return chineWidthMm * InnerChineWidthF;
        }

        /// <summary>Topside height factor: 1 + 2 × DkC% / 100, negative camber counted as zero.</summary>
        public static double TopsideHeightFactor(double deckCamberPct)
        {
            return 1.0 + (2.0 * Math.Max(0.0, deckCamberPct) / 100.0);
        }

        /// <summary>
        /// Scaling origin: the bow sheer point, raised by ((Y + stem blend X) / BOA) × TopsideHtF × 0.16.
        /// </summary>
        public static Point3d MultihullScaleOrigin(Point3d bowSheer, double stemBlendDeckX, double boaMm, double topsideHtF)
        {
            double boa = Math.Max(boaMm, 1e-6);
            double zLift = ((bowSheer.Y + stemBlendDeckX) / boa) * topsideHtF * OriginZLiftConstant;
            return new Point3d(bowSheer.X, bowSheer.Y, bowSheer.Z + zLift);
        }

        /// <summary>Bow end = smaller X (most forward bow extent), not t=0.</summary>
        public static Point3d BowEnd(Curve rail)
        {
            if (rail == null || !rail.IsValid)
            {
                return Point3d.Origin;
            }
            Point3d a = rail.PointAtStart;
            Point3d b = rail.PointAtEnd;
            return a.X <= b.X ? a : b;
        }

        public static double MeanY(Curve rail)
        {
            if (rail == null || !rail.IsValid)
            {
                return 0.0;
            }
            double sum = 0.0;
            const int samples = 16;
            for (int i = 0; i < samples; i++)
            {
                Point3d p = rail.PointAt(rail.Domain.ParameterAt(i / (double)(samples - 1)));
                sum += p.Y;
            }
            return sum / samples;
        }

        /// <summary>Convention: demihull 1 (+Y) inner, demihull 2 (−Y) outboard; bow→stern by X.</summary>
        public static void EnsureInnerIsPositiveY(ref Curve starboard, ref Curve port)
        {
            if (starboard == null || !starboard.IsValid)
            {
                return;
            }

            if (MeanY(starboard) < 0.0)
            {
                Curve swapped = starboard;
                starboard = port;
                port = swapped;
            }

            starboard = EnsureBowToSternByX(starboard);
            port = EnsureBowToSternByX(port);
        }

        private static Curve EnsureBowToSternByX(Curve rail)
        {
            if (rail == null || !rail.IsValid)
            {
                return rail;
            }
            Point3d a = rail.PointAtStart;
            Point3d b = rail.PointAtEnd;
            if (a.X <= b.X)
            {
                return rail;
            }
            Curve oriented = rail.DuplicateCurve();
            oriented.Reverse();
            return oriented;
        }

        /// <summary>Scale the Y of every control point by <paramref name="yFactor"/> (about Y = 0).</summary>
        public static Curve ScaleCurveY(Curve rail, double yFactor)
        {
            if (rail == null || !rail.IsValid)
            {
                return rail;
            }

            NurbsCurve nurbs = rail.ToNurbsCurve();
            if (nurbs == null || !nurbs.IsValid)
            {
                return rail.DuplicateCurve();
            }

            if (Math.Abs(yFactor - 1.0) < 1e-9)
            {
                return nurbs;
            }

            for (int i = 0; i < nurbs.Points.Count; i++)
            {
                ControlPoint cp = nurbs.Points[i];
                Point3d pt = cp.Location;
                pt.Y *= yFactor;
                nurbs.Points.SetPoint(i, pt, cp.Weight);
            }

            return nurbs;
        }

        /// <summary>Scale control points about <paramref name="origin"/> in Y, and in Z when <paramref name="scaleZ"/> is set.</summary>
        public static Curve ScaleControlPointsAboutOrigin(Curve rail, Point3d origin, double yFactor, double zFactor, bool scaleZ)
        {
            if (rail == null || !rail.IsValid)
            {
                return rail;
            }
            bool flatY = Math.Abs(yFactor - 1.0) < 1e-9;
            bool flatZ = !scaleZ || Math.Abs(zFactor - 1.0) < 1e-9;
            if (flatY && flatZ)
            {
                return rail.DuplicateCurve();
            }

            NurbsCurve nurbs = rail.ToNurbsCurve();
            if (nurbs == null || !nurbs.IsValid)
            {
                return rail.DuplicateCurve();
            }

            for (int i = 0; i < nurbs.Points.Count; i++)
            {
                ControlPoint cp = nurbs.Points[i];
                Point3d pt = cp.Location;
                if (!flatY)
                {
                    pt.Y = origin.Y + (pt.Y - origin.Y) * yFactor;
                }
                if (!flatZ)
                {
                    pt.Z = origin.Z + (pt.Z - origin.Z) * zFactor;
                }
                nurbs.Points.SetPoint(i, pt, cp.Weight);
            }

            return nurbs;
        }

        /// <summary>
        /// Jsym inner topside: sheer scaled in Y by the flare factor and in Z by the topside height factor,
        /// InterCrv scaled in Y only, both about the lifted origin at the bow sheer.
        /// </summary>
        public static void ScaleInnerTopsideRails(
            ref Curve sheer,
            ref Curve interCrv,
            double flareF,
            double deckCamberPct,
            double boaMm,
            double stemBlendDeckX,
            ICollection<string> messages,
            TopLoftType tpLoft = TopLoftType.None)
        {
            if (sheer == null || !sheer.IsValid)
            {
                return;
            }

            double topsideHtF = TopsideHeightFactor(deckCamberPct);
            Point3d origin = MultihullScaleOrigin(BowEnd(sheer), stemBlendDeckX, boaMm, topsideHtF);

            sheer = ScaleControlPointsAboutOrigin(sheer, origin, flareF, topsideHtF, scaleZ: true);
            if (interCrv != null && interCrv.IsValid)
            {
                interCrv = ScaleControlPointsAboutOrigin(interCrv, origin, flareF, 1.0, scaleZ: false);
            }

            if (messages != null)
            {
                messages.Add(
                    "Jsym topside shape (TpLft=" + ((int)tpLoft) + "): sheer and InterCrv scaled by Inner Topside Flare F="
                    + flareF.ToString("G", CultureInfo.InvariantCulture)
                    + " (sheer Y+Z, InterCrv Y). Chine not flared. Origin at bow sheer with Z lift ("
                    + "(Y+stemX)/BOA)×TopsideHtF×" + OriginZLiftConstant.ToString("G", CultureInfo.InvariantCulture)
                    + "; TopsideHtF=1+(DkC%×2)/100=" + topsideHtF.ToString("G", CultureInfo.InvariantCulture) + ".");
            }
        }

        public void ApplyInnerYScale(ref Curve innerRail)
        {
            if (!IsActive || innerRail == null || !innerRail.IsValid)
            {
                return;
            }
            innerRail = ScaleCurveY(innerRail, HullAsymmetryF);
        }

        /// <summary>Inboard bilge curve (displacement): Y scale only.</summary>
        public void ApplyDisplacementBilgeScale(ref Curve bilgeStarboard)
        {
            ApplyInnerYScale(ref bilgeStarboard);
        }

        /// <summary>Inner chine half-width (Y scale) before chine-loft solve.</summary>
        public void ApplyPlaningInnerChineScale(ref Curve innerChine)
        {
            ApplyInnerYScale(ref innerChine);
        }
    }
}
