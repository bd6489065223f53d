using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Structure
{
    /// <summary>
    /// How a panel's spacing modifier is read. The numeric spacing stays per surface.
    /// </summary>
    public static class PanelSpacingModifier
    {
        public const string Equidistant = "equidistant";
        public const string ParallelToTopEdge = "parallel_to_top_edge";
        public const string ParallelToBottomEdge = "parallel_to_bottom_edge";
        public const string ParallelToCentreline = "parallel_to_CL_plane";
        public const string BulkheadVertical = "vertical";
        public const string BulkheadHorizontal = "horizontal";

        /// <summary>
        /// Leaves the panel undivided.
        /// </summary>
        public const string NoDivision = "none";

        /// <summary>
        /// A bulkhead whose normal is within about 3 degrees of vertical (the plate within
        /// 3 degrees of horizontal) has no meaningful vertical seam direction.
        /// </summary>
        private const double FlatNormalTolerance = 0.05;

        /// <summary>
        /// Apply one zone's config row to a surface. The row's spacing fills SP when SP was not
        /// wired. DT and PL are taken from the resolved modifier when DT was not wired or is
        /// Equidistant; otherwise only an unwired PL is filled.
        /// </summary>
        public static void ApplyFromConfig(PanelConfigRow cfg, Surface surface, Plane mirror,
            bool dtWired, bool spWired, bool plWired,
            ref PanelDivision dt, ref double sp, ref Plane pl, IList<string> messages)
        {
            if (cfg == null) return;

            if (!spWired && cfg.SpacingMm > 0.0) sp = cfg.SpacingMm;

            var plan = Resolve(cfg.Modifier, surface, mirror, messages);

            if (!dtWired || dt == PanelDivision.Equidistant)
            {
                dt = plan.Division;
                pl = plan.Plane;
            }
            else if (!plWired)
            {
                pl = plan.Plane;
            }
        }

        /// <summary>
        /// True when a panel name says it is a deck surface.
        /// </summary>
        public static bool IsDeckLikeName(string name)
        {
            string flat = MaterialRowJson.FlattenName(name);
            return flat.Length >= 4 && flat.IndexOf("deck", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// True when a panel name says it is a hull bottom surface (a name containing "bottom").
        /// </summary>
        public static bool IsBottomLikeName(string name)
        {
            return MaterialRowJson.FlattenName(name).IndexOf("bottom", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// True when the zone is "Bottom", ignoring case and surrounding spaces.
        /// </summary>
        public static bool IsBottomZone(string zone)
        {
            return !string.IsNullOrEmpty(zone) &&
                   zone.Trim().Equals("Bottom", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when a plane's normal is close to horizontal, so the plane itself stands
        /// upright.
        /// </summary>
        public static bool IsVerticalDatum(Plane pl)
        {
            if (!pl.IsValid) return false;
            var n = pl.Normal;
            if (!n.Unitize()) return false;
            return Math.Abs(n * Vector3d.ZAxis) < 0.25;
        }

        /// <summary>
        /// The deck's default: when no config was applied and neither DT nor PL was wired, a
        /// deck-like panel is divided parallel to the centreline plane (world ZX).
        /// </summary>
        public static void ApplyDeckCentrelineDefault(
            string name, bool dtWired, bool plWired, bool configApplied,
            ref PanelDivision dt, ref Plane pl, IList<string> messages)
        {
            if (configApplied || dtWired || plWired) return;
            if (!IsDeckLikeName(name)) return;

            dt = PanelDivision.FromPlane;
            pl = Plane.WorldZX;
            Warn(messages, "Deck: DT=PT, PL=World ZX (parallel to CL).");
        }

        /// <summary>
        /// What each modifier means for a surface: the division type and the seam plane.
        /// An unknown modifier falls back to equidistant and is reported.
        /// </summary>
        public static PanelSpacingPlan Resolve(
            string modifier, Surface surface, Plane mirror, IList<string> messages)
        {
            var plan = new PanelSpacingPlan
            {
                Division = PanelDivision.Equidistant,
                Plane    = Plane.WorldXY,
                Resolved = true,
            };

            string m = Normalise(modifier);

            switch (m)
            {
                case Equidistant:
                    plan.Division = PanelDivision.Equidistant;
                    plan.Plane    = Plane.WorldXY;
                    return plan;

                case ParallelToTopEdge:
                    plan.Division = PanelDivision.TopEdge;
                    plan.Plane    = Plane.WorldXY;
                    return plan;

                case ParallelToBottomEdge:
                    plan.Division = PanelDivision.BottomEdge;
                    plan.Plane    = Plane.WorldXY;
                    return plan;

                case ParallelToCentreline:
                    plan.Division = PanelDivision.FromPlane;
                    plan.Plane    = mirror.IsValid ? mirror : Plane.WorldZX;
                    return plan;

                case BulkheadHorizontal:
                    plan.Division = PanelDivision.FromPlane;
                    plan.Plane = Plane.WorldXY;
                    return plan;

                case NoDivision:
                    plan.Division = PanelDivision.None;
                    plan.Plane = Plane.WorldXY;
                    return plan;

                case BulkheadVertical:
                    Plane v;
                    if (!BulkheadVerticalPlane(surface, out v))
                    {
                        Warn(messages, "Bulkhead is within 3 degrees of horizontal, so it has no vertical seam direction - this reads as a flat, not a bulkhead. Using horizontal seams instead.");
                        plan.Division = PanelDivision.FromPlane;
                        plan.Plane    = Plane.WorldXY;
                        plan.Resolved = false;  // did NOT apply the modifier it was asked for.
                        return plan;
                    }
                    plan.Division = PanelDivision.FromPlane;
                    plan.Plane    = v;
                    return plan;

                default:
                    Warn(messages, "Unknown spacing modifier \"" + modifier + "\"; using equidistant.");
                    plan.Resolved = false;  // did NOT apply the modifier it was asked for.
                    return plan;
            }
        }

        /// <summary>
        /// The seam plane for a bulkhead's vertical seams: through the surface's mid-domain
        /// point, with the horizontal vector across the bulkhead (surface normal crossed with
        /// world Z) as its normal.
        /// </summary>
        public static bool BulkheadVerticalPlane(Surface surface, out Plane plane)
        {
            plane = Plane.WorldZX;
            if (surface == null || !surface.IsValid) return false;

            var du = surface.Domain(0);
            var dv = surface.Domain(1);

            var anchor = surface.PointAt(du.Mid, dv.Mid);
            var n = surface.NormalAt(du.Mid, dv.Mid);
            if (!n.IsValid || !n.Unitize()) return false;

            var across = Vector3d.CrossProduct(n, Vector3d.ZAxis);
            if (!across.IsValid || across.Length < FlatNormalTolerance || !across.Unitize()) return false;

            plane = new Plane(anchor, across);
            return plane.IsValid;
        }

        /// <summary>
        /// What a Config value means - lower-cased with spaces folded to underscores,
        /// and the short spellings (eq / te / be / cl) read as what they mean.
        /// </summary>
        public static string Normalise(string modifier)
        {
            if (string.IsNullOrWhiteSpace(modifier)) return Equidistant;

            string m = modifier.Trim().ToLowerInvariant().Replace(' ', '_');
            while (m.Contains("__")) m = m.Replace("__", "_");

            switch (m)
            {
                case "eq":
                case Equidistant:                 return Equidistant;
                case "te":
                case "top_edge":
                case ParallelToTopEdge:           return ParallelToTopEdge;
                case "be":
                case "bottom_edge":
                case ParallelToBottomEdge:        return ParallelToBottomEdge;
                case "cl":
                case "parallel_to_cl_plane":
                case "parallel_to_cl":            return ParallelToCentreline;
                case "no":
                case "no_division":
                case NoDivision:
                case "undivided":                 return NoDivision;
                case BulkheadVertical:            return BulkheadVertical;
                case BulkheadHorizontal:          return BulkheadHorizontal;
            }
            return m;
        }

        private static void Warn(IList<string> messages, string text)
        {
            if (messages != null && !string.IsNullOrEmpty(text))
                messages.Add(text);
        }
    }
}
