using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Closure helpers for asymmetric demihulls: stage reporting, joining and capping the demihull
    /// with its deck and transom cap, and adopting the closure pass hull.
    /// </summary>
    public static class HullAsymClosure
    {
        // Stage markers (public API — names fixed).
        public static readonly string StageTopsidesExtended = "STAGE: Topsides extended for bridgedeck clearance.";
        public static readonly string StageClosurePass = "STAGE: Closure pass — rebuilding stem and topside un-extended.";
        public static readonly string StageDeckBuilt = "STAGE: Deck built on un-extended stem and topside.";
        public static readonly string StageVesselClosed = "STAGE: Vessel closed — asymmetric hull is a solid.";
        public static readonly string StageVesselFailed = "STAGE: Vessel failed to close — hull is not a solid.";
        public static readonly string StagePanelsExtended = "STAGE: Panel outputs remain extended for Add Bridgedeck.";

        public static void ReportStage(ICollection<string> messages, string line)
        {
            // A null collection means the caller wants no stage reporting.
            if (messages == null) { return; }
            messages.Add(line);
        }

        /// <summary>Writes the STAGE lines to the Rhino command line.</summary>
        public static void WriteStagesToRhino(IEnumerable<string> messages)
        {
            if (messages == null) { return; }
            foreach (string line in messages)
            {
                // Ordinal comparison keeps the prefix match independent of the current culture.
                if (line != null && line.StartsWith("STAGE:", System.StringComparison.Ordinal))
                {
                    Rhino.RhinoApp.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Closure pass — join and cap the demihull panels with the deck and transom cap, and report
        /// whether the result is a valid solid or how many naked edges remain.
        /// </summary>
        public static HullValidationResult CloseDemihull(
            IList<Brep> starboard,
            IList<Brep> port,
            IList<Brep> spanning,
            Brep deck,
            Brep transomCap,
            double aftPlaneX,
            double tolerance,
            ICollection<string> messages)
        {
            // Reported before joining so this line precedes the closed or failed line.
            if (deck != null && deck.IsValid)
            {
                ReportStage(messages, StageDeckBuilt);
            }

            HullValidationResult hullClosed = HullValidator.JoinCapAndValidateStaged(
                starboard, port, deck, transomCap, null, tolerance, null, aftPlaneX, spanning);

            // Without a usable deck there is no closure outcome to report, so neither the closed
            // nor the failed STAGE line is written.
            if (deck == null || !deck.IsValid)
            {
                return hullClosed;
            }
            if (hullClosed.IsValid)
            {
                ReportStage(messages, StageVesselClosed);
            }
            else
            {
                // -1 means the join produced no hull at all, which keeps it apart from a hull with
                // zero naked edges.
                int naked = hullClosed.Hull == null ? -1 : hullClosed.Hull.Edges.Count(e => e.Valence == EdgeAdjacency.Naked);
                ReportStage(messages, StageVesselFailed + " (naked edges = " + naked.ToString(System.Globalization.CultureInfo.InvariantCulture) + ").");
            }
            return hullClosed;
        }

        /// <summary>
        /// Adopt the closure pass hull and copy its STAGE lines.
        /// The hull is flagged invalid unless the closure pass produced a valid solid.
        /// </summary>
        public static void AdoptClosureHull(
            ref Brep hull,
            ref bool isValid,
            Brep closureHull,
            bool closureIsValid,
            IEnumerable<string> closureMessages,
            ICollection<string> messages)
        {
            if (closureMessages != null)
            {
                foreach (string line in closureMessages)
                {
                    // Only STAGE lines are copied; null entries and other messages are dropped,
                    // and a null target collection ignores them all.
                    if (line != null && line.StartsWith("STAGE:", System.StringComparison.Ordinal) && messages != null)
                    {
                        messages.Add(line);
                    }
                }
            }

            // The caller's hull is replaced even when the closure pass failed, so the earlier hull
            // is not kept as a fallback.
            hull = closureHull;
            // A valid flag alone is not enough: the hull must also exist and be a closed solid, so
            // a null or open closure hull always yields false.
            isValid = closureIsValid && closureHull != null && closureHull.IsSolid;
            if (!isValid)
            {
                ReportStage(messages, "STAGE: Closure pass did not produce a solid — Hull output is not usable for hydrostatics.");
                return;
            }
            ReportStage(messages, StagePanelsExtended);
        }
    }
}
