/*
 * Fills one TransverseConfig from several separate JSON inputs: hull settings through an alias
 * table, a metal builder row, a stiffener row and any number of laminate rows, each read by its
 * own public method into the same config object. The readers share no state except that config, so
 * later calls overwrite what earlier ones set. Laminate rows build up the per-member tables and
 * switch the config onto the laminate path. Input the object reader rejects, or a null config,
 * returns false with an error. Unknown or unusable values only add a warning, and the call still
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Reads the transverse configuration JSON into a <see cref="TransverseConfig"/>.
    /// Each kind of input has its own reader; keys are matched case-insensitively.
    /// </summary>
    public static class TransverseConfigJson
    {
        /// <summary>
        /// The hull settings, matched by key through <see cref="TransverseParamAliases"/>.
        /// Every missing setting resolves to 0 with a warning.
        /// </summary>
        public static bool TryParseUi(string json, TransverseConfig config,
            IList<string> messages, out string error)
        {
            error = null;
            if (config == null)
            {
                error = "No config to read into.";
                return false;
            }
            Dictionary<string, string> fields;
            // The JSON object is flattened into string key/value pairs by the shared
            // stiffener-library reader; its error is passed straight back.
            if (!StiffenerLibraryJson.TryReadObject(json, out fields, out error))
            {
                return false;
            }

            // Records each canonical setting that received a numeric value, so the check below can
            // report the rest; a key that resolved but held text is never added, so it is reported
            // as missing too.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in fields)
            {
                string canonical = TransverseParamAliases.ResolveCanonical(pair.Key);
                // Keys go through the alias table, so 'Sole Ht', 'SoleHeight' and 'Sole Height'
                // all reach the same setting; an unknown key is skipped with a warning rather than
                // failing the call.
                if (canonical == null)
                {
                    Warn(messages, "Setting '" + pair.Key + "' was not recognised and had no "
                        + "effect. JsonPack names each key after the slider feeding it, so "
                        + "check that nickname.");
                    continue;
                }
                double value;
                // Values are parsed in the invariant culture, so '12.5' reads as 12.5 while '12,5'
                // is rejected here.
                if (!TryNum(pair.Value, out value))
                {
                    Warn(messages, "Setting '" + pair.Key + "' is not a number ('" + pair.Value
                        + "'); ignored.");
                    continue;
                }
                seen.Add(canonical);
                // When two aliases of one setting are both present, the one enumerated later
                // overwrites the earlier value.
                switch (canonical)
                {
                    case TransverseParamAliases.SoleHeight: config.SoleHeightMm = value; break;
                    case TransverseParamAliases.DeckOffset: config.DeckOffsetMm = value; break;
                    case TransverseParamAliases.CornerRadius: config.CornerRadiusMm = value; break;
                    case TransverseParamAliases.HullOffset: config.HullOffsetMm = value; break;
                }
            }

            // CanonicalNames returns a copy, so this walk cannot disturb the alias table's own
            // array.
            var canonicals = TransverseParamAliases.CanonicalNames();
            var missing = new List<string>();
            for (int i = 0; i < canonicals.Count; i++)
            {
                if (!seen.Contains(canonicals[i]))
                {
                    missing.Add(canonicals[i]);
                }
            }
            // Missing settings give one combined warning listing their canonical names; no
            // property is written for them, and the call still returns true.
            if (missing.Count > 0)
            {
                Warn(messages, "Settings not supplied, using 0: " + string.Join(", ", missing.ToArray()) + ".");
            }
            return true;
        }

        /// <summary>
        /// Metal Builder row: thicknesses, flange section, density, bulkhead spacing,
        /// orientation, rathole radius and flange config. Each field is read under its
        /// name or an older short alias.
        /// </summary>
        public static bool TryParseMetal(string json, TransverseConfig config,
            IList<string> messages, out string error)
        {
            error = null;
            if (config == null)
            {
                error = "No config to read into.";
                return false;
            }
            Dictionary<string, string> fields;
            if (!StiffenerLibraryJson.TryReadObject(json, out fields, out error))
            {
                return false;
            }

            // Every numeric field is written on every call: the long name is tried first, then the
            // short alias. When neither holds a number the field is set to 0, replacing any
            // earlier value.
            config.FrameThicknessMm = PickNum(fields, "frame_thickness_mm", "frame_t_mm");
            config.FloorThicknessMm = PickNum(fields, "floor_thickness_mm", "floor_t_mm");
            config.BulkheadThicknessMm = PickNum(fields, "bulkhead_thickness_mm", "bulkhead_t_mm");
            config.FlangeWidthMm = PickNum(fields, "flange_width_mm", "flange_w_mm");
            config.FlangeThicknessMm = PickNum(fields, "flange_thickness_mm", "flange_t_mm");
            config.BulkheadSpacingMm = PickNum(fields, "default_spacing_mm", "bulkhead_spacing_mm");
            config.DensityKgM3 = PickNum(fields, "density_kg_m3", "density");

            // Orientation is kept as given text without validation; only a present value replaces
            // the constructor's default of 'vertical'.
            string orientation = PickText(fields, "stiffener_orientation", "bulkhead_orientation");
            if (!string.IsNullOrEmpty(orientation))
            {
                config.BulkheadOrientation = orientation;
            }
            // Absent, the radius already in the config is left as it is.
            string ratholeRadius = PickText(fields, "rathole_radius_mm", "rathole_r_mm");
            if (string.IsNullOrEmpty(ratholeRadius))
            {
                Warn(messages, "The Metal Builder row has no rathole_radius_mm; no ratholes will be cut.");
            }
            else
            {
                // Present text is re-read as a number through the same two keys; PickNum yields 0
                // when neither parses, which HasRatholes treats as no ratholes.
                config.RatholeRadiusMm = PickNum(fields, "rathole_radius_mm", "rathole_r_mm");
            }
            // Three key spellings are accepted for the flange choice; the first one present is
            // used even if a later one would parse.
            string flange = PickText(fields, "flange_config", "flange_config_index", "flange_type");
            if (string.IsNullOrEmpty(flange))
            {
                Warn(messages, "The Metal Builder row has no flange_config; using "
                    + config.Flange + ".");
            }
            else
            {
                FlangeConfig parsed;
                // A value that fails to parse leaves the previous Flange in place, which is T from
                // the constructor unless an earlier call changed it, and the warning names that
                // value.
                if (TryParseFlangeConfig(flange, out parsed))
                {
                    config.Flange = parsed;
                }
                else
                {
                    Warn(messages, "Flange config '" + flange + "' is not one of 0/F flatbar, 1/T, 2/L; using "
                        + config.Flange + ".");
                }
            }
            return true;
        }

        /// <summary>
        /// Reads a <c>flange_config</c> value: the index 0/1/2 or one of the flange names,
        /// case-insensitive, with F/T/L accepted as shorthand. On failure
        /// <paramref name="config"/> is <see cref="FlangeConfig.T"/>.
        /// </summary>
        public static bool TryParseFlangeConfig(string text, out FlangeConfig config)
        {
            // The out value is set to T before any check, so every false return still leaves a
            // defined value.
            config = FlangeConfig.T;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // Whitespace and surrounding quote characters are removed, so a quoted "L" and ' 2 '
            // are both accepted.
            string trimmed = text.Trim().Trim('"');

            double index;
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out index))
            {
                // Numeric input is rounded with Math.Round's default round-half-to-even rule: 1.4
                // gives T, 1.5 gives 2 (L), 0.5 gives 0 (Flatbar), and 2.6 gives 3, which matches
                // no index and returns false.
                int rounded = (int)Math.Round(index);
                if (rounded == 0) { config = FlangeConfig.Flatbar; return true; }
                if (rounded == 1) { config = FlangeConfig.T; return true; }
                if (rounded == 2) { config = FlangeConfig.L; return true; }
                return false;
            }
            // Text that is not a number is matched by name in upper case, so 'angle', 'Angle' and
            // 'L' all give L; anything else returns false with T.
            switch (trimmed.ToUpperInvariant())
            {
                case "FB": case "FLAT": case "FLATBAR": case "FLAT_BAR": case "F":
                    config = FlangeConfig.Flatbar;
                    return true;
                case "TEE": case "T_BAR": case "T":
                    config = FlangeConfig.T;
                    return true;
                case "ANGLE": case "L_BAR": case "L":
                    config = FlangeConfig.L;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The bulkhead stiffener section, parsed like a library stiffener row
        /// (StiffenerLibraryJson.TryParseStiffener).
        /// </summary>
        public static bool TryParseStiffener(string json, TransverseConfig config,
            IList<string> messages, out string error)
        {
            error = null;
            if (config == null)
            {
                error = "No config to read into.";
                return false;
            }
            StringerSpec spec;
            double csa;
            string name;
            // The stiffener's name is read but not kept; only the spec and its section area are
            // stored.
            if (!StiffenerLibraryJson.TryParseStiffener(json, out spec, out csa, out name, out error))
            {
                return false;
            }
            // Both values replace whatever an earlier stiffener row set. A zero area here makes
            // TransverseWeights.ResolveStiffenerCsa derive one from the spec when weights are
            // worked out.
            config.BulkheadStiffener = spec;
            config.StiffenerCsaMm2 = csa;
            return true;
        }

        /// <summary>
        /// A laminate row: one item (frame/floor/bulkhead, or the Flange and Bond laminate)
        /// with its DA and thickness. Rows accumulate into <paramref name="config"/>.
        /// </summary>
        public static bool TryParseLaminateRow(string json, TransverseConfig config,
            IList<string> messages, out string error)
        {
            error = null;
            if (config == null)
            {
                error = "No config to read into.";
                return false;
            }
            string item;
            double da, thicknessMm;
            // A row that cannot be decoded fails the call; rows that decode but are not used below
            // still return true, with at most a warning.
            if (!TryReadLaminateRow(json, out item, out da, out thicknessMm, out error))
            {
                return false;
            }

            string key = item.Trim();
            // The exact names Flange and Bond carry only a DA, and their thickness value is
            // discarded. Either one alone is enough to switch the config onto the laminate path.
            if (key.Equals("Flange", StringComparison.OrdinalIgnoreCase))
            {
                config.FlangeDaKgM2 = da;
                config.IsLaminate = true;
                return true;
            }
            if (key.Equals("Bond", StringComparison.OrdinalIgnoreCase))
            {
                config.BondDaKgM2 = da;
                config.IsLaminate = true;
                return true;
            }
            // Face, bond and tape rows are recognised and consumed without a warning.
            if (item.IndexOf(" face", StringComparison.OrdinalIgnoreCase) >= 0
                || item.IndexOf(" bond", StringComparison.OrdinalIgnoreCase) >= 0
                || item.IndexOf("tape", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // The face, bond and tape filter above must run before this prefix match; otherwise an
            // item such as 'Frame face' would start with 'frame' and overwrite the frame
            // thickness.
            TransverseType type;
            if (!TryMapLaminateItem(item, out type))
            {
                Warn(messages, "Laminate row '" + item + "' does not name a transverse member; ignored.");
                return true;
            }
            // No thickness means no panel: keep it out of the thickness table entirely.
            if (thicknessMm <= 0.0)
            {
                Warn(messages, "Laminate row '" + item + "' has no positive thickness; ignored.");
                return true;
            }
            // A repeated row for the same member overwrites the earlier thickness, while a
            // non-positive DA leaves any earlier DA in place rather than clearing it.
            config.LaminateThicknessMm[type] = thicknessMm;
            if (da > 0.0)
            {
                config.LaminateDaKgM2[type] = da;
            }
            config.IsLaminate = true;
            // A frame row also fills the floor when no floor row has been seen yet. 'Frame' 6 mm
            // then 'Floor' 8 mm ends with the floor at 8, and 'Floor' 8 then 'Frame' 6 also leaves
            // the floor at 8, because the key already exists.
            if (type == TransverseType.FR && !config.LaminateThicknessMm.ContainsKey(TransverseType.FL))
            {
                config.LaminateThicknessMm[TransverseType.FL] = thicknessMm;
                if (da > 0.0)
                {
                    config.LaminateDaKgM2[TransverseType.FL] = da;
                }
            }
            // Webs without their own row take the bulkhead's.
            if (type == TransverseType.BH && !config.LaminateThicknessMm.ContainsKey(TransverseType.WT))
            {
                // WT has no item name in TryMapLaminateItem, so taking the bulkhead row's values
                // is the only way a laminate WT thickness gets set here.
                config.LaminateThicknessMm[TransverseType.WT] = thicknessMm;
                if (da > 0.0)
                {
                    config.LaminateDaKgM2[TransverseType.WT] = da;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps a laminate item name to a member type. Matches by prefix, case-insensitive,
        /// so "Floor layup" and "Floor 2" both resolve.
        /// </summary>
        public static bool TryMapLaminateItem(string item, out TransverseType type)
        {
            // FR is the out value on failure, so callers must check the return before using it.
            type = TransverseType.FR;
            if (string.IsNullOrWhiteSpace(item))
            {
                return false;
            }
            string key = item.Trim().ToLowerInvariant();
            // Matching is by prefix on the trimmed lower-case name: 'Frames aft' gives FR and 'BHD
            // 2' gives BH, while 'Main bulkhead' gives nothing because it does not start with a
            // known word.
            if (key.StartsWith("frame")) { type = TransverseType.FR; return true; }
            if (key.StartsWith("floor")) { type = TransverseType.FL; return true; }
            if (key.StartsWith("bhead") || key.StartsWith("bulkhead") || key.StartsWith("bhd"))
            {
                type = TransverseType.BH;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes one laminate row: the item name in quotes, then [DA, thickness, spec].
        /// </summary>
        internal static bool TryReadLaminateRow(string json, out string item, out double da,
            out double thicknessMm, out string error)
        {
            item = null;
            da = 0.0;
            thicknessMm = 0.0;
            error = null;
            // Blank input returns false without setting an error, so callers can receive false
            // with a null message.
            if (string.IsNullOrEmpty(json) || json.Trim().Length == 0)
            {
                return false;
            }
            string text = json.Trim();
            // Only the outer braces are checked; the contents are scanned by position rather than
            // parsed as full JSON.
            if (text[0] != '{' || text[text.Length - 1] != '}')
            {
                error = "Expected a laminate row as a single JSON object in { }.";
                return false;
            }
            // The first '[' and the last ']' bound the value array, so everything between them,
            // including a quoted spec that holds brackets, ends up in the split below.
            int open = text.IndexOf('[');
            int close = text.LastIndexOf(']');
            if (open < 0 || close < open)
            {
                error = "Laminate row has no [DA, thickness, spec] array.";
                return false;
            }
            int q1 = text.IndexOf('"');
            int q2 = q1 < 0 ? -1 : text.IndexOf('"', q1 + 1);
            // The item name is the first quoted string in the object and must close before the
            // array starts; for {"Frame": [1.2, 6, "spec"]} it is Frame.
            if (q1 < 0 || q2 < 0 || q2 > open)
            {
                error = "Laminate row has no quoted item name.";
                return false;
            }
            item = text.Substring(q1 + 1, q2 - q1 - 1);

            // Splitting on commas puts DA in parts[0] and thickness in parts[1]; in the example
            // above they read as 1.2 and 6, and the spec and anything after it are ignored.
            string[] parts = text.Substring(open + 1, close - open - 1).Split(',');
            if (parts.Length < 2)
            {
                error = "Laminate row '" + item + "' needs at least DA and thickness.";
                return false;
            }
            if (!TryNum(parts[0], out da) || !TryNum(parts[1], out thicknessMm))
            {
                error = "Laminate row '" + item + "' has a non-numeric DA or thickness.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shared number reader: it trims whitespace and quote characters, then parses in the
        /// invariant culture with NumberStyles.Float, which allows a sign, a decimal point and an
        /// exponent but no thousands separator.
        /// </summary>
        private static bool TryNum(string text, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            return double.TryParse(text.Trim().Trim('"'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>First key that is present and numeric, else 0.</summary>
        private static double PickNum(Dictionary<string, string> fields, params string[] keys)
        {
            // Keys are tried in order, and a present but non-numeric value does not stop the
            // search: 'abc' under frame_thickness_mm with 6 under frame_t_mm yields 6.
            for (int i = 0; i < keys.Length; i++)
            {
                string text = StiffenerLibraryJson.Get(fields, keys[i]);
                double value;
                if (!string.IsNullOrEmpty(text) && TryNum(text, out value))
                {
                    return value;
                }
            }
            return 0.0;
        }

        /// <summary>First key that is present (any content), else null.</summary>
        private static string PickText(Dictionary<string, string> fields, params string[] keys)
        {
            // Unlike PickNum, this returns the first non-empty value whatever it holds, leaving
            // the caller to decide whether it parses.
            for (int i = 0; i < keys.Length; i++)
            {
                string text = StiffenerLibraryJson.Get(fields, keys[i]);
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }
            return null;
        }

        private static void Warn(IList<string> messages, string text)
        {
            // A null message list discards warnings, so every reader can run without a collector.
            if (messages != null && !string.IsNullOrEmpty(text))
            {
                messages.Add(text);
            }
        }
    }
}
