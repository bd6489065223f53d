/*
 * Turns one or more JSON settings items into a RigConfig holding mast dimensions, lowers options
 * and inner-stay distances. Parse flattens every item through Collect into one case-insensitive
 * key table. It then reads each known key with Get, Cm or Bool, and falls back to a default with a
 * message when a key is missing. After reading, each collected key that matches none of the three
 * known key lists is reported as unused. Messages go to an optional list, and a null list silences
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RalvoNix.Common.Json;
using RalvoNix.Engineering;

namespace RalvoNix.Rig
{
    public sealed class RigConfig
    {
        /// <summary>
        /// Without settings the config keeps two spreaders and an inner shroud width factor of 0.5;
        /// every other value stays zero or false.
        /// </summary>
        public int Spreaders { get; set; } = 2;
        public double CapsToMastheadMm { get; set; }
        public double ForestayToMastheadMm { get; set; }
        public double MastBuryMm { get; set; }
        public double CraneLengthMm { get; set; }
        public bool Babystay { get; set; }
        public bool SingleLowers { get; set; }
        public bool ForwardLowers { get; set; }
        public double InnerShroudWidthF { get; set; } = 0.5;
        public double InnerStayMastheadMm { get; set; }
        public double InnerStayTackMm { get; set; }
        public double BoomAngleDeg { get; set; }

        // Forward lowers include single lowers: only one of the two belongs,
        // and forward lowers win since they hold everything single lowers do.
        public int LowersMask =>
          (ForwardLowers ? 4 : (SingleLowers ? 2 : 0)) +
          (Babystay ? 1 : 0);
        /// <summary>
        /// Only the lowers bits reach 2 or more, so the babystay bit alone does not count:
        /// ForwardLowers plus Babystay gives 5 and true, while Babystay alone gives 1 and false.
        /// </summary>
        public bool HasLowers => LowersMask > 1;
        public bool HasBabystay => Babystay;
        /// <summary>
        /// An inner stay exists only when its masthead distance is positive; the tack distance is
        /// not checked.
        /// </summary>
        public bool HasInnerStay => InnerStayMastheadMm > 0.0;

        // Rig-frame keys this component reads.
        private static readonly string[] RigKeys = {
            "Spreaders",
            "Caps to Masthead", "Forestay to Masthead", "Mast Bury",
            "Babystay", "Single Lowers", "Forward Lowers",
            "Masthead Crane Length", "Inner Shroud width F", "Boom Angle"
        };
        /// <summary>
        /// Kept apart from RigKeys because Parse reads these two without reporting them as missing.
        /// </summary>
        private static readonly string[] InnerStayKeys = {
            "Masthead dist", "Tack dist"
        };
        // Sail keys: not read here, but not reported as unused either.
        private static readonly string[] SailKeys = {
            "Stays'l overlap", "Mainsl Headboard W", "Sheeting Angle",
            "Clew ht", "Mains'l Twist F", "Heads'l Twist F",
            "Number of Battens", "Batten T", "Batten Ht", "Headboard D"
        };

        public static RigConfig Parse(
          IEnumerable<string> jsons, IList<string> messages)
        {
            Dictionary<string, object> values =
              new Dictionary<string, object>(
                StringComparer.OrdinalIgnoreCase);
            // Normalized key -> the key as the user spelt it, for messages.
            Dictionary<string, string> rawKey =
              new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            if (jsons != null)
            {
                // index counts every item, blank ones included, and messages report it zero-based,
                // so the third item is called item 2.
                int index = 0;
                foreach (string json in jsons)
                {
                    index++;
                    if (string.IsNullOrWhiteSpace(json)) continue;
                    object node;
                    string error;
                    // An item that fails to parse is reported and skipped, and the remaining items
                    // are still merged.
                    if (!MiniJson.TryParse(json, out node, out error))
                    {
                        Add(messages, "Jrig item " + (index - 1) +
                          " is not JSON: " + error);
                        continue;
                    }
                    // Items merge in order, so a key repeated in a later item overwrites the
                    // earlier value.
                    Collect(node, values, rawKey);
                }
            }

            RigConfig config = new RigConfig();
            // With no usable keys at all, the defaults return at once with a single message, no
            // per-key messages and no unused-key check.
            if (values.Count == 0)
            {
                Add(messages,
                  "Jrig has no settings - using defaults (2 spreaders, no lowers).");
                return config;
            }

            // A result below zero, including the -1 fallback for a missing key, keeps the default.
            // Otherwise the value is rounded, so 2.6 becomes 3, and anything that rounds below 1,
            // such as 0.4, is then forced to 1.
            double spreaders = Get(values, "Spreaders", -1.0);
            if (spreaders < 0.0)
                Add(messages, "Jrig has no 'Spreaders' - using " +
                  config.Spreaders + ".");
            else config.Spreaders = (int)Math.Round(spreaders);
            if (config.Spreaders < 1)
            {
                Add(messages, "Spreaders must be at least 1 - using 1.");
                config.Spreaders = 1;
            }
            config.CapsToMastheadMm =
              Cm(values, "Caps to Masthead", messages);
            config.ForestayToMastheadMm =
              Cm(values, "Forestay to Masthead", messages);
            config.MastBuryMm = Cm(values, "Mast Bury", messages);
            config.CraneLengthMm =
              Cm(values, "Masthead Crane Length", messages);
            config.BoomAngleDeg = Get(values, "Boom Angle", 0.0);
            // Null messages make a missing inner-stay distance silent; it becomes 0, which leaves
            // HasInnerStay false.
            config.InnerStayMastheadMm = Cm(values, "Masthead dist", null);
            config.InnerStayTackMm = Cm(values, "Tack dist", null);
            config.Babystay = Bool(values, "Babystay", messages);
            config.SingleLowers = Bool(values, "Single Lowers", messages);
            config.ForwardLowers = Bool(values, "Forward Lowers", messages);
            // Both flags are stored as read and this step only warns; LowersMask is what gives
            // forward lowers precedence.
            if (config.SingleLowers && config.ForwardLowers)
                Add(messages,
                  "Single Lowers and Forward Lowers are both on. " +
                  "Forward lowers already include the single pair, so this is built as Forward Lowers.");

            // NaN as the fallback tells a missing width apart from an explicit 0, which is
            // accepted as given.
            double width = Get(values, "Inner Shroud width F", double.NaN);
            if (double.IsNaN(width))
                Add(messages, "Jrig has no 'Inner Shroud width F' - using " +
                  config.InnerShroudWidthF.ToString(
                    CultureInfo.InvariantCulture) + ".");
            else config.InnerShroudWidthF = width;

            // Anything else is almost certainly a mistyped key.
            foreach (KeyValuePair<string, string> raw in rawKey)
            {
                // rawKey holds the spelling from the last occurrence of each normalized key, and
                // that spelling is what the message quotes.
                if (Known(raw.Key)) continue;
                Add(messages, "Jrig key '" + raw.Value +
                  "' is not used by the rig.");
            }
            return config;
        }

        /// <summary>
        /// Flattens any mix of objects and arrays, so scalars at any depth land in one table:
        /// {"rig":{"Spreaders":3}} and {"Spreaders":3} give the same result. A later-visited
        /// duplicate overwrites an earlier one.
        /// </summary>
        private static void Collect(
          object node, Dictionary<string, object> values,
          Dictionary<string, string> rawKey)
        {
            List<object> list = node as List<object>;
            if (list != null)
            {
                foreach (object item in list) Collect(item, values, rawKey);
                return;
            }
            Dictionary<string, object> dictionary =
              node as Dictionary<string, object>;
            // A scalar reached here, such as a bare number as a whole item or inside an array, has
            // no key and is ignored.
            if (dictionary == null) return;
            foreach (KeyValuePair<string, object> pair in dictionary)
            {
                string normalized = JsonKey.Normalize(pair.Key);
                if (pair.Value is Dictionary<string, object> ||
                    pair.Value is List<object>)
                    Collect(pair.Value, values, rawKey);
                else
                {
                    values[normalized] = pair.Value;
                    rawKey[normalized] = pair.Key;
                }
            }
        }

        /// <summary>
        /// Matching goes through JsonKey.Matches against each display name instead of a direct
        /// string comparison.
        /// </summary>
        private static bool Known(string normKey)
        {
            foreach (string key in RigKeys)
                if (JsonKey.Matches(normKey, key)) return true;
            foreach (string key in InnerStayKeys)
                if (JsonKey.Matches(normKey, key)) return true;
            foreach (string key in SailKeys)
                if (JsonKey.Matches(normKey, key)) return true;
            return false;
        }

        private static double Get(
          Dictionary<string, object> values, string key, double fallback)
        {
            object value;
            if (!values.TryGetValue(JsonKey.Normalize(key), out value))
                return fallback;
            return MiniJson.ToDouble(value, fallback);
        }

        /// <summary>
        /// Multiplies the read number by ten into millimetres, so 45 is stored as 450. A missing
        /// key (NaN from Get) is reported and becomes 0.
        /// </summary>
        private static double Cm(
          Dictionary<string, object> values, string key,
          IList<string> messages)
        {
            double cm = Get(values, key, double.NaN);
            if (double.IsNaN(cm))
            {
                Add(messages, "Jrig has no '" + key + "' - using 0.");
                return 0.0;
            }
            return cm * 10.0;
        }

        /// <summary>
        /// Missing and non-boolean values both give false but produce different messages;
        /// MiniJson.ToBool decides what counts as boolean.
        /// </summary>
        private static bool Bool(
          Dictionary<string, object> values, string key,
          IList<string> messages)
        {
            object value;
            if (!values.TryGetValue(JsonKey.Normalize(key), out value))
            {
                Add(messages, "Jrig has no '" + key + "' - using false.");
                return false;
            }
            bool? parsed = MiniJson.ToBool(value);
            if (parsed == null)
            {
                Add(messages, "Jrig '" + key +
                  "' is not true/false - using false.");
                return false;
            }
            return parsed.Value;
        }

        /// <summary>
        /// Tolerates null so callers can pass null to suppress messages.
        /// </summary>
        private static void Add(IList<string> messages, string text)
        {
            if (messages != null) messages.Add(text);
        }
    }
}
