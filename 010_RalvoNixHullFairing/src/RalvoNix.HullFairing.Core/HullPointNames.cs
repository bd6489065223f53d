/*
 * Maps raw hull control-point labels onto one canonical set. NormalizeName tidies a label: it
 * trims it, turns both dot forms into a period and shrinks runs of spaces to one. Canonicalize
 * runs NormalizeName first, then swaps any listed obsolete name for its canonical label, adding a
 * warning when a collection is given. The constants and lists name the required planing points,
 * the three extra points and the optional base point. All lookups are Ordinal, so case must match
 * exactly.
 */
using System;
using System.Collections.Generic;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Canonical control point names (AD labels).
    /// Grasshopper should use these exact labels. Legacy names are normalized on read.
    /// </summary>
    public static class HullPointNames
    {
        // Planing (daggerboard) — 9 required + optional Org
        public const string StemSheerB = "Sh.B1";
        public const string StemSheerE = "Sh.B2";
        public const string SheerAftE = "Sh.S3";
        public const string SheerAftB = "Sh.S4";
        public const string ChineE = "Ch.B2";
        public const string ChineSternB = "Ch.S4";
        public const string BilgeSternB = "Bg.S4";
        public const string BilgeSternE = "Bg.S3";
        public const string BowAngleA = "Bw.ang";
        public const string BasePt = "Org";
        // Optional 12-point set
        public const string BilgeBowB = "Bg.B2";
        public const string BilgeBowE = "Bg.B3";
        public const string ChineSternE = "Ch.S3";

        /// <summary>
        /// Nine labels in the order listed; BasePt is not among them and appears on its own in
        /// OptionalWithDefaults.
        /// </summary>
        public static readonly IReadOnlyList<string> RequiredPlaning = new[]
        {
            StemSheerB, StemSheerE, SheerAftE, SheerAftB, ChineE,
            ChineSternB, BilgeSternB, BilgeSternE, BowAngleA
        };

        /// <summary>
        /// These three points, added to the nine in RequiredPlaning, make up the 12-point set named
        /// above.
        /// </summary>
        public static readonly IReadOnlyList<string> RequiredDisplacementExtra = new[]
        {
            BilgeBowB, BilgeBowE, ChineSternE
        };

        public static readonly IReadOnlyList<string> OptionalWithDefaults = new[] { BasePt };

        /// <summary>Canonical labels.</summary>
        private static readonly HashSet<string> KnownKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            StemSheerB, StemSheerE, SheerAftE, SheerAftB, ChineE,
            "Ch.S3", ChineSternB,
            BilgeBowB, BilgeBowE, BilgeSternB, BilgeSternE, BowAngleA, BasePt
        };

        /// <summary>Obsolete names → AD canonical labels.</summary>
        private static readonly IReadOnlyDictionary<string, string> ObsoleteNameHints =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["0 Stem-sheer bPt"] = "Sh.B1",
                ["0 Stem-sheer ePt"] = "Sh.B2",
                ["5 Transom ePt"] = "Sh.S3",
                ["5 Transom bPt"] = "Sh.S4",
                ["1 Chine ePt"] = "Ch.B2",
                ["2 Chine stern ePt"] = "Ch.S3",
                ["2 Chine stern bPt"] = "Ch.S4",
                ["3 Forefoot bPt"] = "Bg.B2",
                ["3 Forefoot ePt"] = "Bg.B3",
                ["4 Bilge stern ePt"] = "Bg.S3",
                ["4 Bilge stern bPt"] = "Bg.S4",
                ["Bow angle aPt"] = "Bw.ang",
                ["Base Pt"] = "Org"
            };

        /// <summary>
        /// Normalizes Rhino/GH label artifacts (middle dot → period), collapses double spaces and trims.
        /// </summary>
        public static string NormalizeName(string name)
        {
            // Null, empty or whitespace-only input comes back as is and untrimmed, so "  " stays "
            // " rather than becoming empty.
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            var t = name.Trim();
            // The two-character sequence is replaced before the lone middle dot. In the other
            // order, the lone-dot replace would leave the sequence's first character in front of a
            // period in the label.
            t = t.Replace("Â·", ".");
            t = t.Replace("·", ".");
            // One Replace pass only halves a run of spaces, so it loops until no double space
            // remains: "a    b" becomes "a  b", then "a b".
            while (t.Contains("  "))
            {
                t = t.Replace("  ", " ");
            }

            return t;
        }

        /// <summary>
        /// Maps obsolete hints to AD canonical names; returns normalized input when already canonical or unknown.
        /// </summary>
        public static string Canonicalize(string name, ICollection<string> warnings = null)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            // Normalizing first lets spacing variants of obsolete names still hit the table: " 0
            // Stem-sheer  bPt" trims and collapses to "0 Stem-sheer bPt", which maps to "Sh.B1"
            // with one warning.
            var t = NormalizeName(name);
            if (ObsoleteNameHints.TryGetValue(t, out var mapped))
            {
                if (warnings != null)
                {
                    warnings.Add($"Obsolete hull point name \"{t}\" mapped to AD label \"{mapped}\".");
                }

                return mapped;
            }

            if (KnownKeys.Contains(t))
            {
                return t;
            }

            // Unknown/custom names pass through unchanged.
            return t;
        }
    }
}
