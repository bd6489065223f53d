using System;
using System.Collections.Generic;
using RalvoNix.Common.Json;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Maps every slider nickname the transverse tools accept onto the one
    /// canonical name the builder keeps in its own config.
    /// </summary>
    public static class TransverseParamAliases
    {
        // The canonical names; every other spelling below is read as one of these.
        public const string SoleHeight = "Sole Height";
        public const string DeckOffset = "Deck Offset";
        public const string CornerRadius = "Corner Radius";
        public const string HullOffset = "Hull Offset";

        private static readonly Dictionary<string, string> AliasToCanonical
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly string[] Canonicals;

        static TransverseParamAliases()
        {
            Canonicals = new[] { SoleHeight, DeckOffset, CornerRadius, HullOffset };
            foreach (string canonical in Canonicals)
            {
                Alias(canonical, canonical);
            }
            Alias("Sole Ht", SoleHeight);
            Alias("SoleHeight", SoleHeight);
            Alias("Deck offset", DeckOffset);
            Alias("DeckOffset", DeckOffset);
            Alias("Offset @ Deck", DeckOffset);
            Alias("Corner R", CornerRadius);
            Alias("CornerRadius", CornerRadius);
            Alias("Hull offset", HullOffset);
            Alias("HullOffset", HullOffset);
            Alias("Offset @ Hull", HullOffset);
        }

        /// <summary>The canonical names, in declaration order.</summary>
        public static IList<string> CanonicalNames()
        {
            return (string[])Canonicals.Clone();
        }

        /// <summary>
        /// Normalises a key. Delegates to the shared <see cref="JsonKey.Normalize"/>.
        /// </summary>
        public static string NormalizeKey(string key)
        {
            return JsonKey.Normalize(key);
        }

        /// <summary>
        /// Resolves a key (any nickname the sliders carry) to its canonical name,
        /// or null when unknown.
        /// </summary>
        public static string ResolveCanonical(string jsonKey)
        {
            string normalized = NormalizeKey(jsonKey);
            if (string.IsNullOrEmpty(normalized))
            {
                return null;
            }
            string canonical;
            return AliasToCanonical.TryGetValue(normalized, out canonical) ? canonical : null;
        }

        private static void Alias(string alias, string canonical)
        {
            string normalized = NormalizeKey(alias);
            if (!string.IsNullOrEmpty(normalized))
            {
                AliasToCanonical[normalized] = canonical;
            }
        }
    }
}
