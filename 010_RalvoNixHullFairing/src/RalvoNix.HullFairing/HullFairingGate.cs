namespace RalvoNix.HullFairing;

/// <summary>
/// Deterministic gating helpers for the two GH canvas hull components.
/// Keep classification rules testable without Grasshopper/RhinoCommon.
/// </summary>
internal static class HullFairingGate
{
    /// <summary>
    /// True when the three displacement-only control points are populated
    /// (Bg·B2, Bg·B3, Ch·S3) — the signature of a displacement template.
    /// </summary>
    public static bool HasDisplacementControlPoints(HullControlPoints cp)
    {
        return HullControlPoints.IsPresent(cp.BilgeBowB)
               && HullControlPoints.IsPresent(cp.BilgeBowE)
               && HullControlPoints.IsPresent(cp.ChineSternE);
    }

    /// <summary>True when HullFair1 (planing solver) must not proceed.</summary>
    public static bool ShouldSkipPlaning(int hullType, HullControlPoints cp, out string reason)
    {
        if (hullType != 0)
        {
            reason = $"Skipped: HullType {hullType} is not Planing (0) — use HullDisp.";
            return true;
        }

        if (HasDisplacementControlPoints(cp))
        {
            reason = "Skipped: displacement control points present (Bg·B2, Bg·B3, Ch·S3) — use HullDisp.";
            return true;
        }

        reason = null;
        return false;
    }

    /// <summary>True when HullDisp (displacement solver) must not proceed.</summary>
    public static bool ShouldSkipDisplacement(int hullType, HullControlPoints cp, out string reason)
    {
        if (hullType == 0)
        {
            reason = "Skipped: HullType 0 is Planing — use HullFair1.";
            return true;
        }

        if (hullType != 1
            && hullType != 2)
        {
            reason = $"Skipped: HullType {hullType} is not 1 (Displacement Chine) or 2 (Round Bilge).";
            return true;
        }

        if (!HasDisplacementControlPoints(cp))
        {
            reason = "Skipped: planing template points (missing Bg·B2, Bg·B3 or Ch·S3) — use HullFair1 or load a displacement template.";
            return true;
        }

        reason = null;
        return false;
    }
}
