/*
 * Maps input labels and JSON keys to one canonical parameter key and records which hull kinds each
 * canonical key applies to. The static constructor fills a case-insensitive alias table and two
 * membership sets through RegisterCanonical and Alias, and after that ResolveCanonical,
 * AppliesToPlaning and AppliesToDisplacement only read them. Aliases are stored, and keys are
 * looked up, only after passing through NormalizeKey, so registration and lookup treat spacing the
 * same way. The two parameter classes are plain field holders for the planing and displacement
 * variants.
 */
using System;
using System.Collections.Generic;
using RalvoNix.Common.Json;

namespace RalvoNix.HullFairing;

/// <summary>
/// Canonical keys shared between the JSON contract and GH component inputs.
/// Aliases map human-readable GH labels to the same canonical key before classification.
/// </summary>
public static class HullParamAliases
{
    /// <summary>
    /// Maps a normalized alias to its canonical key; the OrdinalIgnoreCase comparer puts aliases
    /// that differ only by case, such as "Hull type" and "Hull Type", on one entry.
    /// </summary>
    private static readonly Dictionary<string, string> AliasToCanonical;
    /// <summary>
    /// Despite their names, both sets also hold every key registered as Both, so a Both key answers
    /// true for either hull kind.
    /// </summary>
    private static readonly HashSet<string> PlaningOnly;
    private static readonly HashSet<string> DisplacementOnly;

    static HullParamAliases()
    {
        AliasToCanonical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        PlaningOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        DisplacementOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        RegisterCanonical("HullPoints", HullParamTarget.Both);
        RegisterCanonical("HullType", HullParamTarget.Both);
        RegisterCanonical("LOA", HullParamTarget.Both);
        RegisterCanonical("BOA", HullParamTarget.Both);
        RegisterCanonical("Depth", HullParamTarget.Both);
        RegisterCanonical("ProjectName", HullParamTarget.Both);
        RegisterCanonical("ChineHeightF", HullParamTarget.Both);
        RegisterCanonical("DeckCamber", HullParamTarget.Both);
        RegisterCanonical("ChineWidth", HullParamTarget.Both);
        RegisterCanonical("ChineAngle", HullParamTarget.Both);
        RegisterCanonical("StemBlendF", HullParamTarget.Both);
        RegisterCanonical("BowHeight", HullParamTarget.Both);
        RegisterCanonical("BowFlareF", HullParamTarget.Both);
        RegisterCanonical("SternHeight", HullParamTarget.Both);
        RegisterCanonical("SternFlareF", HullParamTarget.Both);
        RegisterCanonical("TopLoft", HullParamTarget.Both);
        RegisterCanonical("TransomCamber", HullParamTarget.Both);
        RegisterCanonical("HardForefoot", HullParamTarget.Both);
        RegisterCanonical("ForefootOffsetF", HullParamTarget.Both);
        // Target-specific keys: ChineStraightF goes only into the planing set, and the following
        // four go only into the displacement set.
        RegisterCanonical("ChineStraightF", HullParamTarget.Planing);
        RegisterCanonical("StemHeightF", HullParamTarget.Displacement);
        RegisterCanonical("HardBilge", HullParamTarget.Displacement);
        // Single-value inputs, not the start/finish pair-or-scalar pattern.
        RegisterCanonical("TbDistCm", HullParamTarget.Displacement);
        RegisterCanonical("UpFromDatumCm", HullParamTarget.Displacement);
        RegisterCanonical("TopOfKeelPHt", HullParamTarget.Displacement);

        // Short labels and long labels all point to canonical keys; Alias assigns through the
        // indexer, so a later alias with the same normalized text replaces the earlier mapping.
        Alias("Pts", "HullPoints");
        Alias("HT", "HullType");
        Alias("D", "Depth");
        Alias("Name", "ProjectName");
        Alias("ChnHF", "ChineHeightF");
        Alias("DkC%", "DeckCamber");
        Alias("ChnW", "ChineWidth");
        Alias("ChnA", "ChineAngle");
        Alias("StmBF", "StemBlendF");
        Alias("ChnSF", "ChineStraightF");
        Alias("StmHF", "StemHeightF");
        Alias("HrdBg", "HardBilge");
        Alias("BowHt", "BowHeight");
        Alias("BowFF", "BowFlareF");
        Alias("StrHt", "SternHeight");
        Alias("StrFF", "SternFlareF");
        Alias("TpLft", "TopLoft");
        Alias("TrnC%", "TransomCamber");
        Alias("HrdFF", "HardForefoot");
        Alias("FfOf", "ForefootOffsetF");
        Alias("Deck camber %", "DeckCamber");
        Alias("Transom camber %", "TransomCamber");
        Alias("Chine Height @ bow", "ChineHeightF");
        Alias("Stem Height @ bow", "StemHeightF");
        Alias("Chine width <mm>", "ChineWidth");
        Alias("Chine Angle <deg>", "ChineAngle");
        Alias("Stright chine F", "ChineStraightF");
        Alias("Straight chine F", "ChineStraightF");
        Alias("Hard Bilge", "HardBilge");
        Alias("Hard Forefoot", "HardForefoot");
        Alias("Forefoot Offset F", "ForefootOffsetF");
        Alias("Bow flare amount", "BowFlareF");
        Alias("Height F @ bow <%>", "BowHeight");
        Alias("Stern flare amount", "SternFlareF");
        Alias("Height F @ stern <%>", "SternHeight");
        Alias("Topside Shape Loft", "TopLoft");
        Alias("Stem Blend F", "StemBlendF");
        Alias("LOA <m>", "LOA");
        Alias("D <m>", "Depth");
        Alias("Project", "ProjectName");
        Alias("Default Vessel Name", "ProjectName");
        Alias("Vessel Name", "ProjectName");
        Alias("Hulltype", "HullType");
        Alias("Hull type", "HullType");
        Alias("Hull Type", "HullType");
        Alias("Deck Camber%", "DeckCamber");
        Alias("Transom Camb%", "TransomCamber");
        Alias("Chine Ht%", "ChineHeightF");
        Alias("Stem Ht%", "StemHeightF");
        Alias("Chine W", "ChineWidth");
        Alias("Chine Ang", "ChineAngle");
        Alias("Bow amount", "BowFlareF");
        Alias("Bow Ht %", "BowHeight");
        Alias("Stern amount", "SternFlareF");
        Alias("Stern Ht %", "SternHeight");
        Alias("Loft type", "TopLoft");
        Alias("Topside Split <cm>", "TbDistCm");
        Alias("Topside Split cm", "TbDistCm");
        Alias("TB_dist", "TbDistCm");
        Alias("Down from sheer", "TbDistCm");
        Alias("Down from sheer <cm>", "TbDistCm");
        Alias("Up from Datum WL", "UpFromDatumCm");
        Alias("Up from Datum", "UpFromDatumCm");
        Alias("Up from Datum figure", "UpFromDatumCm");
        Alias("Up from Datum figure <cm>", "UpFromDatumCm");
        Alias("Top of Keel P Ht", "TopOfKeelPHt");

        // B/L ratio maps to a sentinel target.
        Alias("B/L ratio", "__BeamLengthRatio__");
        Alias("BL ratio", "__BeamLengthRatio__");

        // The asymmetry keys apply to both hull kinds, and each gets a long label and an M- label.
        RegisterCanonical("HullAsymmetryF", HullParamTarget.Both);
        RegisterCanonical("InnerTopsideFlareF", HullParamTarget.Both);
        RegisterCanonical("InnerChineWidthF", HullParamTarget.Both);
        Alias("Hull Asymmetry F", "HullAsymmetryF");
        Alias("Inner Topside Flare F", "InnerTopsideFlareF");
        Alias("Inner Chine Width F", "InnerChineWidthF");
        Alias("M-Asymmetry F", "HullAsymmetryF");
        Alias("M-Topside flare F", "InnerTopsideFlareF");
        Alias("M-Inner chine W F", "InnerChineWidthF");
    }

    /// <summary>
    /// Adds the self-alias first, so a canonical name resolves to itself, then adds set membership;
    /// Both satisfies both branches.
    /// </summary>
    private static void RegisterCanonical(string canonical, HullParamTarget target)
    {
        Alias(canonical, canonical);
        if (target is HullParamTarget.Planing or HullParamTarget.Both)
        {
            PlaningOnly.Add(canonical);
        }

        if (target is HullParamTarget.Displacement or HullParamTarget.Both)
        {
            DisplacementOnly.Add(canonical);
        }
    }

    /// <summary>
    /// An alias that normalizes to null or empty is skipped without error; otherwise its entry is
    /// set or replaced.
    /// </summary>
    private static void Alias(string alias, string canonical)
    {
        var key = NormalizeKey(alias);
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        AliasToCanonical[key] = canonical;
    }

    public static string NormalizeKey(string? key)
    {
        // Delegates to RalvoNix.Common so the trim+collapse contract lives in
        // ONE place.
        return JsonKey.Normalize(key);
    }

    /// <summary>
    /// Returns null for blank or unknown keys rather than throwing, so a non-null result is a
    /// canonical key or the beam-length sentinel.
    /// </summary>
    public static string? ResolveCanonical(string jsonKey)
    {
        var key = NormalizeKey(jsonKey);
        return string.IsNullOrEmpty(key) ? null : AliasToCanonical.TryGetValue(key!, out var canonical) ? canonical : null;
    }

    /// <summary>
    /// Null or empty input returns false before any set lookup; the same holds for
    /// AppliesToDisplacement.
    /// </summary>
    public static bool AppliesToPlaning(string canonical)
        => !string.IsNullOrEmpty(canonical) && PlaningOnly.Contains(canonical!);

    public static bool AppliesToDisplacement(string canonical)
        => !string.IsNullOrEmpty(canonical) && DisplacementOnly.Contains(canonical!);
}

/// <summary>
/// Mutable planing-hull values; the fields match the planing set minus HullPoints and the three
/// asymmetry keys, with HullType and TopLoft held as integers.
/// </summary>
public sealed class PlaningHullParams
{
    public int HullType;
    public double LOA;
    public double BOA;
    public double Depth;
    public string? ProjectName;
    public double ChineHeightF;
    public double DeckCamber;
    public double ChineWidth;
    public double ChineAngle;
    public double StemBlendF;
    public double ChineStraightF;
    public double BowHeight;
    public double BowFlareF;
    public double SternHeight;
    public double SternFlareF;
    public int TopLoft;
    public double TransomCamber;
    public double HardForefoot;
    public double ForefootOffsetF;
}

/// <summary>
/// Mutable displacement-hull values; unlike the planing variant it has StemHeightF, a boolean
/// HardBilge and two nullable centimetre fields, and it has no ChineStraightF.
/// </summary>
public sealed class DisplacementHullParams
{
    public int HullType;
    public double LOA;
    public double BOA;
    public double Depth;
    public string? ProjectName;
    public double StemHeightF;
    public double ChineHeightF;
    public double DeckCamber;
    public double ChineWidth;
    public double ChineAngle;
    public bool HardBilge;
    public double StemBlendF;
    public double BowHeight;
    public double BowFlareF;
    public double SternHeight;
    public double SternFlareF;
    public int TopLoft;
    public double TransomCamber;
    public double HardForefoot;
    public double ForefootOffsetF;
    /// <summary>
    /// Nullable, so an unset value stays distinct from zero.
    /// </summary>
    public double? TbDistCm;
    public double? UpFromDatumCm;
}
