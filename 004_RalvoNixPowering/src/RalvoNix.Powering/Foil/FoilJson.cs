/*
 * Holds one static table that maps each listed spelling of a foil setting to its canonical key.
 * The static constructor fills the table before any lookup can run. Resolve runs an incoming key
 * through the same JsonKey.Normalize that was applied to every stored spelling, so two spellings
 * match exactly when their normalized forms match.
 */
using System;
using System.Collections.Generic;
using RalvoNix.Common.Json;

namespace RalvoNix.Powering.Foil
{
    /// <summary>
    /// Maps the spellings of the foil settings found in JSON input to their
    /// canonical keys. Keys are compared after normalization and without
    /// regard to case; unknown keys resolve to null.
    /// </summary>
    public static class FoilParamAliases
    {
        /// <summary>
        /// These are the canonical keys. Each constant also appears among its own spellings, so a
        /// key that is already canonical resolves to itself.
        /// </summary>
        public const string RootNaca = "RootNaca";
        public const string TipNaca = "TipNaca";
        public const string Camber = "Camber";
        public const string CamberPos = "CamberPos";
        public const string TeWidth = "TeWidth";
        public const string Mirror = "Mirror";
        public const string MirrorFlag = "MirrorFlag";
        public const string Angle = "Angle";
        public const string Family = "Family";
        public const string LeRadius = "LeRadius";
        public const string ThickPos = "ThickPos";
        public const string Spacing = "Spacing";
        public const string SpacingStrength = "SpacingStrength";

        private static readonly Dictionary<string, string> Map
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static FoilParamAliases()
        {
            // The Add calls run in this order. If spellings from two calls normalize to the same
            // key, the earlier call keeps that key.
            Add(RootNaca, RootNaca, "Root chord", "Root NACA", "Root Naca",
                "Keel Root NACA # 00-", "Rudder Root NACA # 00-", "Foil Root NACA # 00-",
                "Root Thickness");
            Add(TipNaca, TipNaca, "Tip chord", "Tip NACA", "Tip Naca",
                "Keel Tip NACA # 00-", "Rudder Tip NACA # 00-", "Foil Tip NACA # 00-",
                "Tip Thickness");
            Add(Camber, Camber, "Max camber", "Camber %");
            Add(CamberPos, CamberPos, "Camber pos", "Camber position", "Camber Pos %");
            Add(TeWidth, TeWidth, "Trailing edge width F", "TE width", "TE width F",
                "Trailing edge width");
            Add(Mirror, Mirror, "Mirror Keel 0=none or Angle", "Mirror Rudder 0=none or Angle",
                "Mirror Foil 0=none or Angle", "Mirror angle", "Cant");
            Add(MirrorFlag, "Mirror?", MirrorFlag);
            Add(Angle, Angle, "Cant angle");
            Add(Family, Family, "Naca section", "NACA section", "Section",
                "Naca family");
            Add(LeRadius, LeRadius, "LE radius index", "Leading edge radius index",
                "LE index", "Leading Edge Index (4-digit mod)",
                "Leading Edge Index", "LE Radius Index (4-digit mod)",
                "Keel LE Index", "Rudder LE Index");
            Add(ThickPos, ThickPos, "Max thickness position", "Thickness position",
                "Thick pos", "Max Thickness Position (4-digit mod)",
                "Thickness Position (4-digit mod)", "Max Thickness Position",
                "Thickness Pos (4-digit mod)");
            Add(Spacing, Spacing, "Station spacing", "Chord spacing",
                "Section spacing");
            Add(SpacingStrength, SpacingStrength, "Spacing strength",
                "Bunching", "Spacing bias");
        }

        /// <summary>
        /// The first argument is the canonical key. The params array holds every spelling that
        /// should map to it, including the canonical name where that is wanted.
        /// </summary>
        private static void Add(string canonical, params string[] spellings)
        {
            foreach (string spelling in spellings)
            {
                string key = JsonKey.Normalize(spelling);
                // Spellings that normalize to an empty key are dropped. A key that is already
                // present is never overwritten, so the first canonical to claim a spelling keeps
                // it.
                if (key.Length > 0 && !Map.ContainsKey(key)) Map[key] = canonical;
            }
        }

        public static string Resolve(string jsonKey)
        {
            string key = JsonKey.Normalize(jsonKey);
            // An empty normalized key is answered with null at once, since no empty key is ever
            // stored in the table.
            if (key.Length == 0) return null;
            string canonical;
            return Map.TryGetValue(key, out canonical) ? canonical : null;
        }
    }
}
