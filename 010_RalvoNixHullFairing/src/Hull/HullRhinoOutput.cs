/*
 * Turns generated hull breps and curves into named Rhino objects, either as Grasshopper wrappers
 * and ModelObjects for later baking or by adding them straight into a RhinoDoc. A panel name
 * drives the rest: ResolvePanelCategory maps it to a category, ResolvePanelLayer maps that
 * category to a layer, and the object name is the vessel name, a dot, then the panel name. The
 * wrapping methods duplicate the input geometry and stamp category, panel name, layer and object
 * name into the copy's user dictionary. TryGetPanelName and TryObjectName later read those entries
 * back. Layers come from EnsureLayer, the ModelObject builders need RhinoDoc.ActiveDoc, and bake
 * methods can first delete earlier output by name prefix or exact name so a rebake replaces it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RalvoNix.Common.Layers;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Bakes and wraps generated hull panels and curves for the active Rhino document.
    /// Object name: <c>{VesselName}.{PanelName}</c> (e.g. <c>BdTrim.Bottom_P</c>).
    /// </summary>
    public static class HullRhinoOutput
    {
        /// <summary>
        /// Fallback layer path used by EnsureLayer when no path is given, and the default target
        /// for BakeNamedCurves; EnsureNestedLayerPath splits it into two nested segments.
        /// </summary>
        public const string DefaultLayerPath = "RalvoNix::HullFairing";

        /// <summary>
        /// Layer that ToCtrlPtModelObjects puts its text dots on; it is resolved through
        /// EnsureLayer, so it is created if it cannot be found.
        /// </summary>
        public const string LayerAnnoPts = "M-anno-pts";

        /// <summary>
        /// Wire density stamped on the hull brep by ToHullModelObject and ToNamedHullGhBrep, and
        /// the default for BakeNamedBrep.
        /// </summary>
        public const int DefaultHullWireDensity = -1;

        /// <summary>Panel name that is never baked or exported.</summary>
        public static bool IsHiddenPanelName(string? panelName)
        {
            // Blank or null names are never hidden; callers substitute a "Panel_i" fallback before
            // asking, so a missing name still produces output.
            if (string.IsNullOrWhiteSpace(panelName))
                return false;
            // The comparison trims the name and ignores case, so " trntrim " is hidden too.
            return string.Equals(panelName.Trim(), "TrnTrim", StringComparison.OrdinalIgnoreCase);
        }

        public const string LayerDeck = "C-deck";
        public const string LayerHull = "C-hull";
        public const string LayerChine = "C-hull-chine";
        public const string LayerBelow = "C-hull-belw";
        public const string LayerStem = "C-hull-stem";
        public const string LayerTransom = "C-hull-tran";
        public const string LayerCtrlCurves = "G-hull-ctrl";

        /// <summary>
        /// User-dictionary keys shared by the stamping methods and the readers (TryGetPanelName,
        /// TryGetCurveName, TryObjectName); renaming one breaks round-tripping of names already
        /// stamped on geometry.
        /// </summary>
        private const string KeyPanelCategory = "YS.PanelCategory";
        private const string KeyPanelName = "YS.PanelName";
        private const string KeyCurveName = "YS.CurveName";
        private const string KeyTargetLayer = "YS.TargetLayer";
        private const string KeyObjectName = "YS.ObjectName";
        private const string KeyWireDensity = "YS.WireDensity";

        /// <summary>
        /// Key order sets priority in TryJsonVesselName: each key is searched across all JSON items
        /// before the next key is tried.
        /// </summary>
        private static readonly string[] VesselJsonKeys =
        {
            "Vessel Name", "ProjectName", "Default Vessel Name", "Project"
        };

        /// <summary>Normalizes vessel labels for Rhino object names (path-like chars → underscores).</summary>
        public static string ResolveVesselName(string? projectName, string fallback = "Untitled")
        {
            // An empty result falls back unchanged, so the fallback itself is never sanitized.
            if (string.IsNullOrWhiteSpace(projectName))
                return fallback;
            string v = projectName.Trim();
            // Each character that is illegal in file paths or used as a separator becomes '_',
            // e.g. "My:Boat/1" becomes "My_Boat_1". This keeps the vessel prefix free of ':' and
            // '/', which matters because the object name is later split on its last dot.
            foreach (char bad in new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })
                v = v.Replace(bad, '_');
            // After trimming and replacing, v cannot be empty here because whitespace-only input
            // was already rejected, so this check is a guard only.
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        /// <summary>
        /// Maps a fairing brep name to a panel category; null for hidden panels.
        /// </summary>
        public static string? ResolvePanelCategory(string? panelName)
        {
            // A missing name maps to a visible category instead of null, so only the hidden name
            // yields null.
            if (string.IsNullOrWhiteSpace(panelName))
                return "TopsPn";

            string v = panelName.Trim();
            if (IsHiddenPanelName(v))
                return null;
            // Tests run top to bottom and the first match wins, so order matters: "Wetdeck_tran"
            // and "Wetdeck_frnt" must precede the "Wetdeck_nacl" prefix and the bare "Wetdeck"
            // check.
            if (NameEquals(v, "Wetdeck_tran"))
                return "TranPn";
            if (NameEquals(v, "Wetdeck_frnt"))
                return "TopsPn";
            if (NameStarts(v, "Wetdeck_nacl"))
                return "BottPn";
            if (NameEquals(v, "Wetdeck"))
                return "BottPn";
            if (NameEquals(v, "Deck") || NameStarts(v, "Deck_"))
                return "DeckPn";
            // "BrdgUnd" is matched here, before the generic "Brdg" prefix below, so it lands in
            // BottPn while other Brdg* names become TopsPn.
            if (NameEquals(v, "BDundr") || NameEquals(v, "BUS") || NameEquals(v, "BrdgUnd"))
                return "BottPn";
            if (NameEquals(v, "BDfrnt") || NameEquals(v, "BDtran"))
            {
                return NameEquals(v, "BDtran") ? "TranPn" : "TopsPn";
            }

            if (NameStarts(v, "Brdg"))
            {
                return NameEquals(v, "BrdgUnd") ? "BottPn" : "TopsPn";
            }

            if (NameEquals(v, "Transom") || NameStarts(v, "Transom_"))
                return "TranPn";
            // Besides the prefix, any name containing "Stem" anywhere (case-insensitive) is a stem
            // panel. This runs before the Chine checks, so "Chine_Stem" becomes StemPn, not
            // ChnePn.
            if (NameEquals(v, "ChineBow") || NameStarts(v, "ChineBow_") || NameStarts(v, "Stem") || v.IndexOf("Stem", StringComparison.OrdinalIgnoreCase) >= 0)
                return "StemPn";
            if (NameEquals(v, "Chine") || NameEquals(v, "Chine_S") || NameEquals(v, "Chine_P") || NameStarts(v, "Chine_"))
                return "ChnePn";
            // "Shell_L..." names count as bottom and "Shell_U..." as topside; a bare "Shell" falls
            // to the TopsPn rule below.
            if (NameEquals(v, "Bottom") || NameStarts(v, "Bottom_") || NameStarts(v, "Shell_L"))
                return "BottPn";
            if (NameEquals(v, "Topside") || NameStarts(v, "Topside_") || NameStarts(v, "TopsideL_") || NameEquals(v, "Shell") || NameStarts(v, "Shell_U") || NameStarts(v, "InterSeam_"))
                return "TopsPn";

            // Unknown name: default visible, never clear it by mistake.
            return "TopsPn";
        }

        /// <summary>Primary layer for a panel name (Deck / Hull C-layers).</summary>
        public static string ResolvePanelLayer(string? panelName)
        {
            // Null only occurs for the hidden panel name; it is given the general hull layer here
            // rather than being rejected.
            string? category = ResolvePanelCategory(panelName);
            if (string.IsNullOrEmpty(category))
                return LayerHull;

            // TopsPn has no case of its own and takes the default C-hull layer. Example:
            // "Bottom_P" gives BottPn, then C-hull-belw; "Topside_S" gives TopsPn, then C-hull.
            return category switch
            {
                "DeckPn" => LayerDeck,
                "ChnePn" => LayerChine,
                "BottPn" => LayerBelow,
                "TranPn" => LayerTransom,
                "StemPn" => LayerStem,
                _ => LayerHull
            };
        }

        /// <summary>
        /// Sorts panels into six category lists that run in parallel with their name lists; the
        /// original brep instances are added, not copies.
        /// </summary>
        public static PanelCategoryBuckets SplitPanelsByCategory(
            IList<Brep> panels,
            IList<string> names)
        {
            var buckets = new PanelCategoryBuckets();
            if (panels == null)
                return buckets;

            // Null or invalid breps are skipped without consuming a name, but the index i still
            // advances. Names therefore stay aligned by position: panel 3 keeps names[3], or
            // "Panel_3" if that entry is missing or empty.
            for (int i = 0; i < panels.Count; i++)
            {
                Brep? brep = panels[i];
                if (brep == null || !brep.IsValid)
                    continue;

                string name = names != null && i < names.Count && !string.IsNullOrEmpty(names[i])
                    ? names[i]
                    : "Panel_" + i;
                if (IsHiddenPanelName(name))
                    continue;
                // Because hidden names were skipped above, ResolvePanelCategory cannot return null
                // here, so every surviving brep lands in exactly one bucket.
                switch (ResolvePanelCategory(name))
                {
                    case "DeckPn":
                        buckets.DeckPn.Add(brep);
                        buckets.DeckPnNames.Add(name);
                        break;
                    case "TopsPn":
                        buckets.TopsPn.Add(brep);
                        buckets.TopsPnNames.Add(name);
                        break;
                    case "BottPn":
                        buckets.BottPn.Add(brep);
                        buckets.BottPnNames.Add(name);
                        break;
                    case "TranPn":
                        buckets.TranPn.Add(brep);
                        buckets.TranPnNames.Add(name);
                        break;
                    case "StemPn":
                        buckets.StemPn.Add(brep);
                        buckets.StemPnNames.Add(name);
                        break;
                    case "ChnePn":
                        buckets.ChnePn.Add(brep);
                        buckets.ChnePnNames.Add(name);
                        break;
                }
            }

            return buckets;
        }

        /// <summary>
        /// <see cref="SplitPanelsByCategory"/> restricted to inner asym panels
        /// (<see cref="IsInnerAsymPanelName"/>), without the deck bucket.
        /// Empty when <paramref name="asymActive"/> is false.
        /// </summary>
        public static PanelCategoryBuckets SplitInnerAsymPanelsByCategory(
            IList<Brep> panels,
            IList<string> names,
            bool asymActive)
        {
            // The deck lists in the returned buckets always stay empty: inner-asym filtering
            // excludes deck names, and the DeckPn case below adds nothing.
            var buckets = new PanelCategoryBuckets();
            if (!asymActive || panels == null)
                return buckets;

            for (int i = 0; i < panels.Count; i++)
            {
                Brep? brep = panels[i];
                if (brep == null || !brep.IsValid)
                    continue;

                string name = names != null && i < names.Count && !string.IsNullOrEmpty(names[i])
                    ? names[i]
                    : "Panel_" + i;
                // The "_S" filter runs before the hidden check. Example: "Bottom_S" passes and
                // goes to BottPn, while "Bottom_P" and "Deck_S" are dropped.
                if (!IsInnerAsymPanelName(name))
                    continue;
                if (IsHiddenPanelName(name))
                    continue;

                string? category = ResolvePanelCategory(name);
                switch (category)
                {
                    case "DeckPn":
                        break;
                    case "TopsPn":
                        buckets.TopsPn.Add(brep);
                        buckets.TopsPnNames.Add(name);
                        break;
                    case "BottPn":
                        buckets.BottPn.Add(brep);
                        buckets.BottPnNames.Add(name);
                        break;
                    case "TranPn":
                        buckets.TranPn.Add(brep);
                        buckets.TranPnNames.Add(name);
                        break;
                    case "StemPn":
                        buckets.StemPn.Add(brep);
                        buckets.StemPnNames.Add(name);
                        break;
                    case "ChnePn":
                        buckets.ChnePn.Add(brep);
                        buckets.ChnePnNames.Add(name);
                        break;
                }
            }

            return buckets;
        }

        /// <summary>
        /// GH tree of 5 branches (TopsPn → BottPn → TranPn → StemPn → ChnePn)
        /// containing only inner asym panels (<see cref="IsInnerAsymPanelName"/>).
        /// Each brep is wrapped the same way <see cref="ToPanelModelObjects"/> does.
        /// </summary>
        public static GH_Structure<ModelObject> ToAsymPanelModelObjectTree(
            IList<Brep> panels,
            IList<string> names,
            string? vesselName,
            bool asymActive)
        {
            // All five paths are created up front, so the tree always has branches 0–4 even when
            // every bucket is empty and downstream branch indices stay fixed.
            var tree = new GH_Structure<ModelObject>();
            for (int i = 0; i < 5; i++)
                tree.EnsurePath(new GH_Path(i));

            // Branch order here must match the branch order stated in the summary; the category
            // string passed to each call overrides the name-derived category in the stamped
            // metadata.
            PanelCategoryBuckets inner = SplitInnerAsymPanelsByCategory(panels, names, asymActive);
            AppendAsymBranch(tree, 0, inner.TopsPn, inner.TopsPnNames, vesselName, "TopsPn");
            AppendAsymBranch(tree, 1, inner.BottPn, inner.BottPnNames, vesselName, "BottPn");
            AppendAsymBranch(tree, 2, inner.TranPn, inner.TranPnNames, vesselName, "TranPn");
            AppendAsymBranch(tree, 3, inner.StemPn, inner.StemPnNames, vesselName, "StemPn");
            AppendAsymBranch(tree, 4, inner.ChnePn, inner.ChnePnNames, vesselName, "ChnePn");
            return tree;
        }

        /// <summary>Builds a 5-branch tree where every branch is empty.</summary>
        public static GH_Structure<ModelObject> EmptyAsymPanelTree()
        {
            // Passing asymActive = false makes SplitInnerAsymPanelsByCategory return empty
            // buckets, so only the five empty paths remain.
            return ToAsymPanelModelObjectTree(null, null, null, false);
        }

        private static void AppendAsymBranch(
            GH_Structure<ModelObject> tree,
            int branchIndex,
            IList<Brep> panels,
            IList<string> names,
            string? vesselName,
            string category)
        {
            var path = new GH_Path(branchIndex);
            // ToPanelModelObjects skips invalid or hidden panels and needs an active document, so
            // a branch can end up with fewer items than its bucket.
            foreach (ModelObject mo in ToPanelModelObjects(panels, names, vesselName, category))
                tree.Append(mo, path);
        }

        /// <summary>
        /// True for panel names ending in <c>_S</c>, excluding the deck strips.
        /// </summary>
        public static bool IsInnerAsymPanelName(string? panelName)
        {
            // The deck exclusion runs before the suffix test, so "Deck_S" is not treated as an
            // inner asym panel even though it ends in "_S".
            if (string.IsNullOrWhiteSpace(panelName))
                return false;
            string v = panelName.Trim();
            if (NameEquals(v, "Deck") || NameStarts(v, "Deck_"))
                return false;
            return v.EndsWith("_S", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both helpers ignore case, so every name rule in this class matches regardless of
        /// capitalisation.
        /// </summary>
        private static bool NameEquals(string name, string expected)
            => string.Equals(name, expected, StringComparison.OrdinalIgnoreCase);

        private static bool NameStarts(string name, string prefix)
            => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Try a brep's panel short-name from its <c>YS.PanelName</c> user dictionary entry
        /// (populated by <see cref="ToPanelModelObjects"/> and
        /// <see cref="ToNamedGhBreps"/>). Returns false when no name is present.
        /// </summary>
        public static bool TryGetPanelName(Brep? brep, out string? name)
        {
            // name is reset first so it is never left stale when the method returns false.
            name = null;
            if (brep?.UserDictionary == null)
                return false;
            if (!brep.UserDictionary.TryGetString(KeyPanelName, out name))
                return false;
            // A stored entry that is empty or whitespace (StampCurveName stores "" for null)
            // counts as absent, but name still holds that value on return.
            return !string.IsNullOrWhiteSpace(name);
        }

        /// <summary>
        /// Curve counterpart of TryGetPanelName, reading the entry written by StampCurveName.
        /// </summary>
        public static bool TryGetCurveName(Curve? curve, out string? name)
        {
            name = null;
            if (curve?.UserDictionary == null)
                return false;
            if (!curve.UserDictionary.TryGetString(KeyCurveName, out name))
                return false;
            return !string.IsNullOrWhiteSpace(name);
        }

        public static void StampCurveName(Curve? curve, string? name)
        {
            if (curve?.UserDictionary == null)
                return;
            // Null is stored as an empty string, which TryGetCurveName later reports as no name.
            curve.UserDictionary.Set(KeyCurveName, name ?? string.Empty);
        }

        /// <summary>
        /// Used only for curves wrapped as ModelObjects; the target layer defaults to the
        /// control-curve layer when none is given.
        /// </summary>
        private static void StampCurveMetadata(
            Curve? curve,
            string? curveName,
            string? targetLayer,
            string? objectName)
        {
            if (curve == null)
                return;
            // StampCurveName repeats the user-dictionary null check, so a null dictionary leaves
            // the curve unstamped with no error.
            StampCurveName(curve, curveName);
            if (curve.UserDictionary == null)
                return;
            curve.UserDictionary.Set(KeyTargetLayer, targetLayer ?? LayerCtrlCurves);
            curve.UserDictionary.Set(KeyObjectName, objectName ?? string.Empty);
        }

        /// <summary>Short panel label from a baked object name (text after the last dot).</summary>
        public static string? ShortNameFromObjectName(string? objectName)
        {
            // Takes the text after the last dot. "BdTrim.Bottom_P" gives "Bottom_P"; "Bottom_P"
            // with no dot is returned whole; "BdTrim." ends in a dot, so the whole trimmed string
            // is returned.
            if (string.IsNullOrWhiteSpace(objectName))
                return null;
            string name = objectName.Trim();
            int lastDot = name.LastIndexOf('.');
            return lastDot >= 0 && lastDot < name.Length - 1 ? name.Substring(lastDot + 1) : name;
        }

        /// <summary>
        /// Vessel prefix from a panel object name, e.g. <c>Vessel.Topside_P</c> → <c>Vessel</c>.
        /// </summary>
        public static string? VesselPrefixFromObjectName(string? objectName)
        {
            // The split is on the last dot, so "A.B.Topside_P" gives "A.B".
            if (string.IsNullOrWhiteSpace(objectName))
                return null;
            string name = objectName.Trim();
            int lastDot = name.LastIndexOf('.');
            // A name with no dot, or one that starts with its only dot (".Topside_P"), has no
            // prefix and yields null.
            if (lastDot <= 0)
                return null;
            string prefix = name.Substring(0, lastDot).Trim();
            return string.IsNullOrEmpty(prefix) ? null : prefix;
        }

        /// <summary>Vessel/project name for file export and bake prefix (same rules as Rhino bake).</summary>
        public static string ResolveVesselFromPanelGoos(
            IList<Grasshopper.Kernel.Types.IGH_Goo>? goos,
            IList<string?>? jsonItems,
            string fallback = "BdTrim")
        {
            // The first goo whose object name has a prefix wins; later goos and the JSON items are
            // then ignored.
            if (goos != null)
            {
                for (int i = 0; i < goos.Count; i++)
                {
                    string? prefix = VesselPrefixFromObjectName(TryObjectName(goos[i]));
                    if (!string.IsNullOrEmpty(prefix))
                        return ResolveVesselName(prefix, fallback);
                }
            }

            // JSON is consulted only when no goo carried a prefixed name. Its value is sanitized
            // the same way as the goo prefix.
            string? fromJson = TryJsonVesselName(jsonItems);
            if (!string.IsNullOrEmpty(fromJson))
                return ResolveVesselName(fromJson, fallback);

            // Passing null returns the fallback as given ("BdTrim" by default).
            return ResolveVesselName(null, fallback);
        }

        private static string? TryJsonVesselName(IList<string?>? jsonItems)
        {
            if (jsonItems == null)
                return null;
            for (int k = 0; k < VesselJsonKeys.Length; k++)
            {
                // Builds a pattern for "Key" : "value" with optional whitespace around the colon.
                // The value is captured up to the next double quote, so an empty value "" does not
                // match.
                string pattern = "\"" + System.Text.RegularExpressions.Regex.Escape(VesselJsonKeys[k])
                    + "\"\\s*:\\s*\"([^\"]+)\"";
                // Items are scanned inside each key, so a "Vessel Name" in the last item beats a
                // "ProjectName" in the first.
                for (int i = 0; i < jsonItems.Count; i++)
                {
                    string? json = jsonItems[i];
                    if (string.IsNullOrEmpty(json))
                        continue;
                    var match = System.Text.RegularExpressions.Regex.Match(json, pattern);
                    if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
                        return match.Groups[1].Value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Recovers an object name in three tiers: a ModelObject's Name, then a Brep's stamped
        /// object name, then any public string Name property found by reflection.
        /// </summary>
        private static string? TryObjectName(object? o)
        {
            if (o == null)
                return null;

            // A goo is cast to ModelObject only when the object is not one already; the cast
            // leaves mo null on failure, so execution falls through.
            ModelObject? mo = o as ModelObject;
            if (mo == null && o is Grasshopper.Kernel.Types.IGH_Goo goo)
                goo.CastTo(out mo);
            if (mo != null && !string.IsNullOrWhiteSpace(mo.Name))
                return mo.Name;

            Brep? brep = o as Brep;
            // This tier reads the object name stamped by StampBrepMetadata, so panels wrapped by
            // ToNamedGhBreps still yield "Vessel.Panel" after leaving Rhino's object model.
            if (brep == null && o is Grasshopper.Kernel.Types.IGH_Goo goo2)
                goo2.CastTo(out brep);

            if (brep?.UserDictionary != null
                && brep.UserDictionary.TryGetString(KeyObjectName, out string? stampedName)
                && !string.IsNullOrWhiteSpace(stampedName))
            {
                return stampedName;
            }

            // Reflection is the last resort; any exception from looking up or reading the property
            // is swallowed and treated as no name.
            try
            {
                System.Reflection.PropertyInfo? p = o.GetType().GetProperty("Name");
                if (p != null && p.GetValue(o, null) is string s && !string.IsNullOrWhiteSpace(s))
                    return s;
            }
            catch { /* no name property */ }

            return null;
        }

        /// <summary>Stamps category, panel name, target layer and object name into the brep's user dictionary.</summary>
        private static void StampBrepMetadata(
            Brep? brep,
            string category,
            string panelName,
            string targetLayer,
            string objectName,
            int? wireDensity = null)
        {
            // Null text values are written as empty strings and a null target layer as C-hull, so
            // each key is present after stamping.
            if (brep == null)
                return;
            brep.UserDictionary.Set(KeyPanelCategory, category);
            brep.UserDictionary.Set(KeyPanelName, panelName ?? string.Empty);
            brep.UserDictionary.Set(KeyTargetLayer, targetLayer ?? LayerHull);
            brep.UserDictionary.Set(KeyObjectName, objectName ?? string.Empty);
            // Wire density is stored as its decimal string only when supplied, so panel breps
            // carry no density entry.
            if (wireDensity.HasValue)
                brep.UserDictionary.Set(KeyWireDensity, wireDensity.Value.ToString());
        }

        /// <summary>
        /// Duplicate of a valid brep with panel metadata stamped; null for invalid input.
        /// </summary>
        private static Brep? DuplicateWithMetadata(
            Brep? source,
            string category,
            string panelName,
            string targetLayer,
            string objectName,
            int? wireDensity = null)
        {
            // Stamping goes onto a duplicate, so the caller's brep and its user dictionary are
            // left unchanged.
            if (source == null || !source.IsValid)
                return null;
            Brep copy = source.DuplicateBrep();
            StampBrepMetadata(copy, category, panelName, targetLayer, objectName, wireDensity);
            return copy;
        }

        /// <summary>GH-only typed panel wrappers showing category and panel name.</summary>
        public static List<GH_Brep> ToNamedGhBreps(
            IList<Brep> panels,
            IList<string> names,
            string? vesselName,
            string? categoryOverride = null)
        {
            var results = new List<GH_Brep>();
            if (panels == null)
                return results;

            // Unlike BakeNamedBreps, these wrappers fall back to "Untitled" for a missing vessel,
            // and they do not need an active Rhino document.
            string vessel = ResolveVesselName(vesselName, "Untitled");
            for (int i = 0; i < panels.Count; i++)
            {
                Brep? brep = panels[i];
                if (brep == null || !brep.IsValid)
                    continue;

                string name = names != null && i < names.Count && !string.IsNullOrEmpty(names[i])
                    ? names[i]
                    : "Panel_" + i;
                if (IsHiddenPanelName(name))
                    continue;
                // The non-null assertion holds because hidden names were skipped above. The
                // override changes only the category label; the layer still comes from the name.
                string category = categoryOverride ?? ResolvePanelCategory(name)!;
                string layer = ResolvePanelLayer(name);
                // Example: vessel "BdTrim" and name "Bottom_P" give "BdTrim.Bottom_P" on
                // C-hull-belw with category BottPn.
                string objectName = vessel + "." + name;

                Brep? copy = DuplicateWithMetadata(brep, category, name, layer, objectName);
                if (copy != null)
                    results.Add(new NamedGhBrep(copy, name, category, layer));
            }

            return results;
        }

        /// <summary>
        /// Named <see cref="ModelObject"/> for the hull brep — ready for baking with object name
        /// <c>{VesselName}</c> and <see cref="DefaultHullWireDensity"/>.
        /// </summary>
        public static ModelObject? ToHullModelObject(Brep? hull, string? vesselName)
        {
            // Needs RhinoDoc.ActiveDoc through CreateModelObject and returns null without one.
            if (hull == null || !hull.IsValid)
                return null;

            string vessel = ResolveVesselName(vesselName, "Untitled");
            // The object name is the bare vessel name with no ".Panel" part, so DeleteByNamePrefix
            // with "Vessel." never matches it.
            return CreateModelObject(
                hull,
                objectName: vessel,
                layerPath: LayerHull,
                category: "Hull",
                panelName: vessel,
                wireDensity: DefaultHullWireDensity);
        }

        /// <summary>
        /// Named <see cref="ModelObject"/> list for panel delivery — name, layer, and attributes
        /// already stamped before baking (<c>{VesselName}.{PanelName}</c>, e.g. <c>BdTrim.Bottom_P</c>).
        /// </summary>
        public static List<ModelObject> ToPanelModelObjects(
            IList<Brep> panels,
            IList<string> names,
            string? vesselName,
            string? categoryOverride = null)
        {
            // Same name, category and layer rules as ToNamedGhBreps, but the result is a
            // document-bound ModelObject; with no active document each CreateModelObject call
            // returns null, so the list comes back empty.
            var results = new List<ModelObject>();
            if (panels == null)
                return results;

            string vessel = ResolveVesselName(vesselName, "Untitled");
            for (int i = 0; i < panels.Count; i++)
            {
                Brep? brep = panels[i];
                if (brep == null || !brep.IsValid)
                    continue;

                string name = names != null && i < names.Count && !string.IsNullOrEmpty(names[i])
                    ? names[i]
                    : "Panel_" + i;
                if (IsHiddenPanelName(name))
                    continue;
                string category = categoryOverride ?? ResolvePanelCategory(name)!;
                string layer = ResolvePanelLayer(name);
                string objectName = vessel + "." + name;
                // CreateModelObject duplicates the brep itself, so the caller's panel is not
                // modified.
                ModelObject? mo = CreateModelObject(brep, objectName, layer, category, name);
                if (mo != null)
                    results.Add(mo);
            }

            return results;
        }

        /// <summary>
        /// Builds a ModelObject bound to the active document from a duplicated and stamped brep.
        /// Calling this already creates any missing layer in that document, even if the result is
        /// never baked.
        /// </summary>
        private static ModelObject? CreateModelObject(
            Brep source,
            string objectName,
            string layerPath,
            string category,
            string panelName,
            int? wireDensity = null)
        {
            // A missing document and an invalid source share the same null result, so callers
            // cannot tell them apart.
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null || source == null || !source.IsValid)
                return null;

            if (string.IsNullOrEmpty(layerPath))
                layerPath = LayerHull;
            // The layer index is resolved against the active document; the stamped metadata keeps
            // the path text so it can be read later without that document.
            int layerIndex = EnsureLayer(doc, layerPath);
            var attributes = new ObjectAttributes
            {
                Name = objectName ?? string.Empty,
                LayerIndex = layerIndex
            };
            if (wireDensity.HasValue)
                attributes.WireDensity = wireDensity.Value;

            // A single-face brep is replaced by a fresh copy of its one face when that copy is
            // valid; otherwise the plain duplicate is kept.
            Brep geometry = source.DuplicateBrep();
            if (geometry != null && geometry.Faces.Count == 1)
            {
                Brep? face = geometry.Faces[0].DuplicateFace(false);
                if (face != null && face.IsValid)
                    geometry = face;
            }
            // Stamping after the face step puts the metadata on the geometry actually wrapped,
            // whichever of the two copies that is.
            StampBrepMetadata(geometry, category, panelName, layerPath, objectName, wireDensity);

            return new ModelObject(doc, attributes, geometry!);
        }

        /// <summary>
        /// GH counterpart of ToHullModelObject: same stamped metadata, but no document is needed.
        /// </summary>
        public static GH_Brep? ToNamedHullGhBrep(Brep? hull, string? vesselName)
        {
            if (hull == null || !hull.IsValid)
                return null;

            string vessel = ResolveVesselName(vesselName, "Untitled");
            // The assertion holds because DuplicateWithMetadata returns null only for null or
            // invalid input, which was rejected just above.
            Brep copy = DuplicateWithMetadata(
                hull,
                "Hull",
                panelName: vessel,
                targetLayer: LayerHull,
                objectName: vessel,
                wireDensity: DefaultHullWireDensity)!;
            return new NamedGhBrep(copy, vessel, "Hull", LayerHull);
        }

        /// <summary>
        /// Wraps copies of the curves with their names stamped; null or invalid entries are skipped
        /// while indices stay aligned, e.g. an unnamed third curve becomes "Curve_2".
        /// </summary>
        public static List<GH_Curve> ToNamedGhCurves(IList<Curve?> curves, IList<string?> names)
        {
            var results = new List<GH_Curve>();
            if (curves == null)
                return results;

            for (int i = 0; i < curves.Count; i++)
            {
                Curve? crv = curves[i];
                if (crv == null || !crv.IsValid)
                    continue;
                string name = names != null && i < names.Count && !string.IsNullOrEmpty(names[i])
                    ? names[i]!
                    : "Curve_" + i;
                // A duplicate that comes back null or invalid is also skipped, so the output can
                // be shorter than the input.
                Curve? copy = crv.DuplicateCurve();
                if (copy == null || !copy.IsValid)
                    continue;
                StampCurveName(copy, name);
                results.Add(new NamedGhCurve(copy, name));
            }

            return results;
        }

        /// <summary>
        /// Carries display labels only; the panel name, category and layer are also stamped in the
        /// brep's user dictionary, which is what TryGetPanelName reads.
        /// </summary>
        private sealed class NamedGhBrep : GH_Brep
        {
            private readonly string _panelName;
            private readonly string _category;
            private readonly string _layer;

            public NamedGhBrep(Brep brep, string panelName, string category, string layer)
                : base(brep)
            {
                _panelName = panelName;
                _category = category;
                _layer = layer;
            }

            /// <summary>
            /// Hull wrappers show just the vessel name; panels show "Category · Panel", e.g.
            /// "BottPn · Bottom_P".
            /// </summary>
            public override string ToString()
            {
                if (string.Equals(_category, "Hull", StringComparison.OrdinalIgnoreCase))
                    return _panelName;
                if (string.IsNullOrEmpty(_category))
                    return !string.IsNullOrEmpty(_panelName) ? _panelName : base.ToString();
                return _category + " · " + _panelName;
            }
        }

        /// <summary>
        /// Curve wrapper whose display text is its stamped name, falling back to the base text when
        /// the name is empty.
        /// </summary>
        private sealed class NamedGhCurve : GH_Curve
        {
            private readonly string _name;

            public NamedGhCurve(Curve curve, string name) : base(curve)
            {
                _name = name;
            }

            public override string ToString()
            {
                return !string.IsNullOrEmpty(_name) ? _name : base.ToString();
            }
        }

        /// <summary>Named <see cref="ModelObject"/> wrappers for segment / profile curves.</summary>
        public static List<ModelObject> ToCurveModelObjects(
            IList<Curve?>? curves,
            IList<string?>? names,
            string? vesselName)
        {
            // Returns an empty list when there is no active document, unlike ToNamedGhCurves,
            // which needs none.
            var results = new List<ModelObject>();
            if (curves == null)
                return results;

            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return results;

            string vessel = ResolveVesselName(vesselName, "Untitled");
            // Every curve goes on the control-curve layer, resolved once before the loop.
            int layerIndex = EnsureLayer(doc, LayerCtrlCurves);
            for (int i = 0; i < curves.Count; i++)
            {
                Curve? crv = curves[i];
                if (crv == null || !crv.IsValid)
                    continue;
                string name = names != null && i < names.Count && !string.IsNullOrEmpty(names[i])
                    ? names[i]!
                    : "Curve_" + i;
                string objectName = vessel + "." + name;
                var attrs = new ObjectAttributes
                {
                    Name = objectName,
                    LayerIndex = layerIndex
                };
                // The attributes are built before the duplicate; if the duplicate fails they are
                // simply discarded and the index still advances.
                Curve? copy = crv.DuplicateCurve();
                if (copy == null || !copy.IsValid)
                    continue;
                // The copy records the short name, while the attributes carry the full
                // "Vessel.Name"; TryObjectName can read the full name back from the ModelObject.
                StampCurveMetadata(copy, name, LayerCtrlCurves, objectName);
                results.Add(new ModelObject(doc, attrs, copy));
            }

            return results;
        }

        /// <summary>
        /// Wrap each visible control point as a <see cref="TextDot"/>
        /// <see cref="ModelObject"/> on the <c>M-anno-pts</c> layer. Only the
        /// <c>Org</c> point and points reported present by
        /// <c>HullControlPoints.IsPresent</c> are included.
        /// </summary>
        public static List<ModelObject> ToCtrlPtModelObjects(NamedPointList ctrlPts)
        {
            // A null or empty list returns early, before any layer lookup touches the document.
            var results = new List<ModelObject>();
            if (ctrlPts == null || ctrlPts.Count == 0)
                return results;

            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return results;

            // Despite its name, this goes through EnsureLayer, so the annotation layer is created
            // if it cannot be found.
            int layerIndex = FindExistingLayerIndex(doc, LayerAnnoPts);

            for (int i = 0; i < ctrlPts.Count; i++)
            {
                // Points and Names are read at the same index, so the two lists must stay the same
                // length and order.
                Point3d pt = ctrlPts.Points[i];
                if (!pt.IsValid)
                    continue;
                string name = ctrlPts.Names[i];
                // "Org" is always shown (case-sensitive match); every other point needs
                // HullControlPoints.IsPresent to accept it.
                bool visible = string.Equals(name, "Org", StringComparison.Ordinal)
                    || HullControlPoints.IsPresent(pt);
                if (!visible)
                    continue;
                var dot = new TextDot(name, pt);
                var attrs = new ObjectAttributes
                {
                    Name = name,
                    LayerIndex = layerIndex
                };
                results.Add(new ModelObject(doc, attrs, dot));
            }

            return results;
        }

        /// <summary>
        /// Bakes named breps into <paramref name="doc"/>. Object names: <c>{VesselName}.{PanelName}</c>;
        /// layers per <see cref="ResolvePanelLayer"/>. Returns count baked.
        /// </summary>
        public static int BakeNamedBreps(
            RhinoDoc doc,
            string? vesselName,
            string? layerPath,
            IList<Brep> panels,
            IList<string> names,
            ICollection<string> messages,
            bool clearPrefix = true)
        {
            // An empty panel list returns before any deletion, so previously baked objects stay in
            // place.
            if (doc == null || panels == null || panels.Count == 0)
                return 0;

            string vessel = ResolveVesselName(vesselName, "Untitled");
            string prefix = vessel + ".";
            // Deletes every object whose name starts with "Vessel." (case-sensitive), including
            // curves or panels from earlier bakes under that prefix, before anything new is added.
            if (clearPrefix)
                DeleteByNamePrefix(doc, prefix);

            int baked = 0;
            // Per-category and per-layer tallies, counting only objects that Rhino actually added,
            // feed the summary message.
            var byCategory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var byLayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < panels.Count; i++)
            {
                Brep? brep = panels[i];
                if (brep == null || !brep.IsValid)
                    continue;

                string name = names != null && i < names.Count && !string.IsNullOrEmpty(names[i])
                    ? names[i]
                    : "Panel_" + i;
                if (IsHiddenPanelName(name))
                    continue;
                string objectName = prefix + name;

                // Hidden names were skipped above, so the category is never null here; each
                // panel's layer is resolved separately, and missing layers are created as needed.
                string category = ResolvePanelCategory(name)!;
                string resolvedLayer = ResolvePanelLayer(name);
                int layerIndex = EnsureLayer(doc, resolvedLayer);
                var attributes = new ObjectAttributes
                {
                    Name = objectName,
                    LayerIndex = layerIndex
                };
                // The caller's brep is passed to Rhino as is, with no metadata stamped; only the
                // attributes carry the name and layer.
                Guid id = doc.Objects.AddBrep(brep, attributes);
                if (id != Guid.Empty)
                {
                    baked++;
                    if (!byCategory.ContainsKey(category)) byCategory[category] = 0;
                    byCategory[category]++;
                    if (!byLayer.ContainsKey(resolvedLayer)) byLayer[resolvedLayer] = 0;
                    byLayer[resolvedLayer]++;
                }
            }

            // No message is produced when nothing was baked. Example output: "Rhino bake: 3
            // panel(s) (BottPn=2, TopsPn=1) → C-* layers (prefix 'BdTrim.'): 2 on 'C-hull-belw', 1
            // on 'C-hull'." Groups appear in dictionary enumeration order.
            if (messages != null && baked > 0)
            {
                var sb = new StringBuilder();
                sb.Append("Rhino bake: ").Append(baked).Append(" panel(s)");
                if (byCategory.Count > 0)
                {
                    sb.Append(" (");
                    bool first = true;
                    foreach (KeyValuePair<string, int> kv in byCategory)
                    {
                        if (!first) sb.Append(", ");
                        first = false;
                        sb.Append(kv.Key).Append('=').Append(kv.Value);
                    }
                    sb.Append(')');
                }
                // The first flag is reused per list so separators go only between entries: ", " in
                // the category list and ", " made of ',' plus each entry's leading space in the
                // layer list.
                sb.Append(" → C-* layers (prefix '").Append(prefix).Append("')");
                if (byLayer.Count > 0)
                {
                    sb.Append(':');
                    bool first = true;
                    foreach (KeyValuePair<string, int> kv in byLayer)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(' ').Append(kv.Value).Append(" on '").Append(kv.Key).Append('\'');
                    }
                }
                sb.Append('.');
                messages.Add(sb.ToString());
            }

            return baked;
        }

        /// <summary>
        /// Bakes named curves (segment / profile polylines) into <paramref name="doc"/>.
        /// Object name: <c>{VesselName}.{Name}</c>. Returns count baked.
        /// </summary>
        public static int BakeNamedCurves(
            RhinoDoc doc,
            string? vesselName,
            string? layerPath,
            IList<Curve?> curves,
            IList<string> names,
            ICollection<string>? messages,
            bool clearPrefix = false)
        {
            // Prefix clearing is off by default here, so curves are usually added beside existing
            // objects of the same vessel.
            if (doc == null || curves == null || curves.Count == 0)
                return 0;

            string vessel = ResolveVesselName(vesselName, "Untitled");
            // All curves share one layer, which defaults to the fairing root path rather than the
            // control-curve layer.
            if (string.IsNullOrEmpty(layerPath))
                layerPath = DefaultLayerPath;

            string prefix = vessel + ".";
            if (clearPrefix)
                DeleteByNamePrefix(doc, prefix);

            int layerIndex = EnsureLayer(doc, layerPath);
            int baked = 0;
            for (int i = 0; i < curves.Count; i++)
            {
                Curve? crv = curves[i];
                if (crv == null || !crv.IsValid)
                    continue;
                string name = names != null && i < names.Count && !string.IsNullOrEmpty(names[i])
                    ? names[i]
                    : "Curve_" + i;
                string objectName = prefix + name;

                var attributes = new ObjectAttributes
                {
                    Name = objectName,
                    LayerIndex = layerIndex
                };
                Guid id = doc.Objects.AddCurve(crv, attributes);
                if (id != Guid.Empty)
                    baked++;
            }

            // Unlike BakeNamedBreps, a message is added even when zero curves were baked.
            if (messages != null)
                messages.Add("Rhino bake: " + baked + " curve(s) → layer '" + layerPath + "' (name prefix '" + prefix + "').");

            return baked;
        }

        /// <summary>
        /// Bakes one brep with <em>exact</em> object name, replacing objects of the same name.
        /// Used for the hull shell output (<c>Hull</c> port).
        /// </summary>
        /// <remarks>
        /// <paramref name="wireDensity"/> defaults to <see cref="DefaultHullWireDensity"/>.
        /// </remarks>
        public static bool BakeNamedBrep(
            RhinoDoc? doc,
            string? fullObjectName,
            string? layerPath,
            Brep? brep,
            ICollection<string>? messages,
            int wireDensity = DefaultHullWireDensity)
        {
            // The object name is used exactly as given, with no vessel resolution or sanitizing.
            if (doc == null || brep == null || !brep.IsValid)
                return false;

            if (string.IsNullOrEmpty(layerPath))
                layerPath = LayerHull;

            // Every object whose name equals fullObjectName (ordinal) is removed first, so
            // rebaking leaves one copy; a null or empty name deletes nothing.
            DeleteExactName(doc, fullObjectName);
            int layerIndex = EnsureLayer(doc, layerPath);
            // Wire density is always set here, to DefaultHullWireDensity unless the caller passes
            // another value.
            var attributes = new ObjectAttributes
            {
                Name = fullObjectName,
                LayerIndex = layerIndex,
                WireDensity = wireDensity
            };

            bool ok = doc.Objects.AddBrep(brep, attributes) != Guid.Empty;
            if (ok && messages != null)
                messages.Add("Rhino bake: Hull → '" + fullObjectName + "' on layer '" + layerPath + "' (WireDensity=" + wireDensity + ").");
            return ok;
        }

        /// <summary>Resolve a layer index by full path or simple name (via <see cref="EnsureLayer"/>).</summary>
        public static int FindExistingLayerIndex(RhinoDoc doc, string? layerPathOrName)
        {
            // Can create layers: this is EnsureLayer under another name.
            return EnsureLayer(doc, layerPathOrName);
        }

        /// <summary>Resolve RalvoNix::HullFairing::C-* to a layer index, creating missing nested layers.</summary>
        public static int EnsureLayer(RhinoDoc? doc, string? layerPath)
        {
            // A null document throws rather than returning -1, so callers must check for a
            // document first, as the ModelObject builders do.
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));
            if (string.IsNullOrEmpty(layerPath))
                layerPath = DefaultLayerPath;

            // The trimmed path is first handed to YsLayerService.ResolveByName; only when it
            // returns a negative index is the path walked and built.
            int existing = YsLayerService.ResolveByName(doc, layerPath.Trim());
            if (existing >= 0)
                return existing;

            return EnsureNestedLayerPath(doc, layerPath);
        }

        /// <summary>
        /// Walks the path one segment at a time, reusing layers that exist and creating missing
        /// ones under the previous segment; returns the index of the deepest layer.
        /// </summary>
        private static int EnsureNestedLayerPath(RhinoDoc doc, string layerPath)
        {
            // Both "::" and ":" are accepted and empty pieces are dropped, so "A:B", "A::B" and
            // "A:::B" all become segments A and B.
            string[] segments = layerPath.Split(new[] { "::", ":" }, StringSplitOptions.RemoveEmptyEntries);
            int parentIndex = -1;
            string fullPath = "";
            foreach (string segment in segments)
            {
                string name = segment.Trim();
                if (name.Length == 0)
                    continue;

                // Lookups always use the canonical "::" form. Example: "RalvoNix::HullFairing"
                // first finds or creates top-level "RalvoNix", then "RalvoNix::HullFairing" as its
                // child.
                fullPath = fullPath.Length == 0 ? name : fullPath + "::" + name;
                int found = doc.Layers.FindByFullPath(fullPath, -1);
                if (found >= 0)
                {
                    parentIndex = found;
                    continue;
                }

                // A bare name such as "C-hull" that is not found becomes a new top-level layer,
                // since no parent has been set.
                var layer = new Layer { Name = name };
                if (parentIndex >= 0)
                    layer.ParentLayerId = doc.Layers[parentIndex].Id;

                int added = doc.Layers.Add(layer);
                if (added < 0)
                    throw new InvalidOperationException("Could not create Rhino layer '" + fullPath + "'.");
                parentIndex = added;
            }

            // Reached when the path has no usable segments, e.g. "::" or " : ".
            if (parentIndex < 0)
                throw new InvalidOperationException("Could not resolve Rhino layer path '" + layerPath + "'.");
            return parentIndex;
        }

        /// <summary>
        /// Ids are collected first and deleted afterwards, so the object table is not changed while
        /// it is being enumerated.
        /// </summary>
        private static void DeleteByNamePrefix(RhinoDoc doc, string prefix)
        {
            var toDelete = new List<Guid>();
            foreach (RhinoObject ro in doc.Objects)
            {
                if (ro == null) continue;
                if (ro.Attributes?.Name == null) continue;
                // The match is ordinal and case-sensitive: "bdtrim.Bottom_P" survives a clear of
                // "BdTrim.", and unnamed objects are never touched.
                if (ro.Attributes.Name.StartsWith(prefix, StringComparison.Ordinal))
                    toDelete.Add(ro.Id);
            }
            foreach (Guid id in toDelete)
                doc.Objects.Delete(id, quiet: true);
        }

        private static void DeleteExactName(RhinoDoc doc, string? fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return;
            var toDelete = new List<Guid>();
            foreach (RhinoObject ro in doc.Objects)
            {
                // Ordinal equality; because empty names return early, unnamed objects cannot
                // match.
                if (ro?.Attributes?.Name == fullName)
                    toDelete.Add(ro.Id);
            }
            foreach (Guid id in toDelete)
                doc.Objects.Delete(id, quiet: true);
        }
    }
}
