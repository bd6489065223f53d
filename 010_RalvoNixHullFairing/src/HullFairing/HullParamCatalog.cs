/*
 * Declares the shared vocabulary for hull fairing: string keys for hull parameters, panel category
 * names paired with fixed asymmetry branch indices, and small enums and a result struct for
 * profile trims, topside loft types and the Z base of the intermediate topside curve. None of
 * these types holds logic or state. The values matter only as constants that other code compares
 * against or casts to, so renaming a key string or reordering an enum changes how stored values
 * and inputs are read.
 */
using Rhino.Geometry;

namespace RalvoNix.HullFairing;

/// <summary>Hull parameter keys.</summary>
public static class HullParamKeys {
    public const string BeamLengthRatio = "__BeamLengthRatio__";
    public const string HullAsymmetryF = "HullAsymmetryF";
    public const string InnerTopsideFlareF = "InnerTopsideFlareF";
    public const string InnerChineWidthF = "InnerChineWidthF";
    public const string BclMultihullCm = "BclMultihullCm";
    public const string HeightAtCentrelineCm = "HeightAtCentrelineCm";
    public const string ForeAftDistCm = "ForeAftDistCm";
    public const string StartBdDistF = "StartBdDistF";
    public const string EndBdDistF = "EndBdDistF";
    public const string BridgedeckClearanceCm = "BridgedeckClearanceCm";
    public const string CurvatureOfFrontF = "CurvatureOfFrontF";
    /// <summary>Forward-face rake angle (deg).</summary>
    public const string FwdFaceAngleDeg = "FwdFaceAngleDeg";
    public const string CoFFx = "CoFFx";
}

public enum HullParamTarget
{
    Planing,
    Displacement,
    Both
}

/// <summary>Panel category names and asymmetry branch indices.</summary>
public static class PanelCategories {
    public const string DeckPn = "DeckPn";
    public const string TopsPn = "TopsPn";
    public const string BottPn = "BottPn";
    public const string TranPn = "TranPn";
    public const string StemPn = "StemPn";
    public const string ChnePn = "ChnePn";

    /// <summary>
    /// Branch indices run 0 to 4 in the order the panel names after DeckPn are listed, and DeckPn
    /// has no branch. AsymBranchCount equals the number of branches, so arrays indexed by branch
    /// should be sized by it.
    /// </summary>
    public const int AsymBranchTops = 0;
    public const int AsymBranchBott = 1;
    public const int AsymBranchTran = 2;
    public const int AsymBranchStem = 3;
    public const int AsymBranchChne = 4;
    public const int AsymBranchCount = 5;
}

/// <summary>
/// A mutable struct. Status records whether the trim was skipped, applied or failed, and the Brep
/// slots are nullable, so a Skipped or Failed result can leave any of them empty.
/// </summary>
public struct ProfileTrimResult {
    public ProfileTrimStatus Status;
    public Brep? Hull;
    public bool IsValid;
    public Brep? Cutter;
    public Brep? TrimTransom;
}

public enum ProfileTrimStatus {
    Skipped,
    Applied,
    Failed
}

/// <summary>Topside loft type.</summary>
public enum TopLoftType {
    /// <summary>
    /// The numeric values 0–3 are significant because ShapeTopside.ParseTopLoft casts an integer
    /// input straight to this enum, so reordering members changes how inputs are read.
    /// </summary>
    None,
    Loose,
    Tight,
    Straight
}

/// <summary>Z base for intermediate topside curve: outer chine or XY plane.</summary>
public enum TopsideZBase {
    OuterChine,
    XyPlane
}
