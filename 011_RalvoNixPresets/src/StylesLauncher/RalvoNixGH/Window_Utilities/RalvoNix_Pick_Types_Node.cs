/*
 * Builds the display-ordered list of hull type names and finds a type's folder on disk. Types
 * takes names from a JSON array manifest under the asset root, or from the asset root's hull_types
 * subfolders when there is no manifest. It then appends the user's hull_types folders from both
 * project roots. Every name passes through Key and is deduplicated case-insensitively, so the
 * first spelling seen wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;

namespace RalvoNix.Presets
{
    // hull type names in display order, and lookup of a type's folder on disk.
    internal static class HullTypeOrder
    {
        public const string ManifestFile = "hull_types_manifest.json";

        /// <summary>
        /// Trims, strips leading '!' marks, then trims again: "!Planing " becomes "Planing"; null
        /// becomes "".
        /// </summary>
        public static string Key(string folderOrType) => (folderOrType ?? "").Trim().TrimStart('!').Trim();

        /// <summary>
        /// An empty result makes FolderTypes return no names rather than searching the current
        /// directory.
        /// </summary>
        public static string UserRoot(string projP) => !string.IsNullOrWhiteSpace(projP)
            ? Path.Combine(projP, "Hull_Points") : "";

        public static string LegacyUserRoot(string projP) => !string.IsNullOrWhiteSpace(projP)
            ? Path.Combine(projP, "Project", "Hull_Points") : "";

        // order from the bundled manifest, else asset folders on disk; user folders follow,
        // sorted by name.
        public static List<string> Types(string assetP, string projP, out bool missingManifest)
        {
            var names = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Blank keys are skipped.
            void Add(string name) { var key = Key(name); if (key.Length > 0 && seen.Add(key)) names.Add(key); }
            var bundled = ReadManifest(assetP);
            // Also true when the manifest exists but fails to parse; an empty array gives no names
            // and no folder fallback.
            missingManifest = bundled == null;
            foreach (var name in bundled ?? FolderTypes(assetP)) Add(name);
            // User names already in the bundled list are dropped, and a name found under both
            // project roots appears once.
            foreach (var name in FolderTypes(UserRoot(projP))
                .Concat(FolderTypes(LegacyUserRoot(projP)))
                .Where(n => !seen.Contains(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                Add(name);
            return names;
        }

        private static List<string> ReadManifest(string hullPointsRoot)
        {
            try
            {
                var path = Path.Combine(hullPointsRoot ?? "", ManifestFile);
                if (!File.Exists(path)) return null;
                // Blank entries are removed here; Add applies Key later.
                return JArray.Parse(File.ReadAllText(path)).Select(t => (t?.ToString()) ?? "")
                    .Where(s => s.Trim().Length > 0).ToList();
            }
            catch { return null; }
        }

        private static List<string> FolderTypes(string hullPointsRoot)
        {
            var types = Path.Combine(hullPointsRoot ?? "", "hull_types");
            if (string.IsNullOrWhiteSpace(hullPointsRoot) || !Directory.Exists(types))
                return new List<string>();
            // Folders starting with '.' are skipped.
            return Directory.GetDirectories(types)
                .Select(Path.GetFileName)
                .Where(n => !n.StartsWith("."))
                .Select(Key)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static string TypeDir(string hullPointsRoot, string type)
        {
            var types = Path.Combine(hullPointsRoot ?? "", "hull_types");
            if (string.IsNullOrWhiteSpace(hullPointsRoot) || !Directory.Exists(types)) return null;
            var want = Key(type);
            // Returns the first folder whose Key matches, keeping its on-disk name, so type
            // "Planing" finds "!Planing"; null when nothing matches.
            return Directory.GetDirectories(types)
                .FirstOrDefault(d => string.Equals(Key(Path.GetFileName(d)), want, StringComparison.OrdinalIgnoreCase));
        }
    }
}
