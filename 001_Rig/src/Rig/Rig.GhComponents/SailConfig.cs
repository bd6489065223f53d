/*
 * Collects numbers from a list of JSON strings into one flat key table and maps fixed key names
 * onto typed sail settings. Parse flattens each parsed item through Collect, then reads every
 * setting through Num, multiplying centimetre keys by 10 to get millimetres. Later items and later
 * keys overwrite earlier ones. Bad JSON and missing keys are added to messages, and neither stops
 * the parse.
 */
using System;
using System.Collections.Generic;
using RalvoNix.Common.Json;
using RalvoNix.Engineering;

namespace RalvoNix.Rig
{
    /// <summary>
    /// The sail keys of the rig JSON (Jrig), lengths in cm turned to mm as RigConfig does.
    /// </summary>
    public sealed class SailConfig
    {
        public int NumberOfBattens { get; set; }
        public double BattenWidthMm { get; set; }
        public double BattenHeightMm { get; set; }
        public double CapsToMastheadMm { get; set; }
        public double BoomAngleDeg { get; set; }
        public double HeadboardWidthMm { get; set; }
        public double MainTwistF { get; set; }
        public double SheetingAngleDeg { get; set; }
        public double MastheadDistMm { get; set; }
        public double InnerStayTackMm { get; set; }
        public double StaysailOverlapF { get; set; }
        public double ClewHtMm { get; set; }
        public double HeadsailTwistF { get; set; }

        /// <summary>Reads every JSON item (objects, arrays, nested objects) by key; a key not given reads 0, noted.</summary>
        public static SailConfig Parse(IEnumerable<string> jsons, IList<string> messages)
        {
            // Keys are normalised when stored and when looked up, and compared ignoring case. A
            // repeated key keeps only its last value.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int index = 0;
            // A null list reads as empty, which gives all-zero settings and one "no key" message
            // for each of the 13 settings.
            foreach (string json in jsons ?? new string[0])
            {
                object node;
                string error;
                if (MiniJson.TryParse(json, out node, out error)) Collect(node, values);
                else if (messages != null) messages.Add("Jrig item " + index + " is not JSON: " + error);
                // index counts every item, parsed or not, so a message gives the item's position
                // in the input.
                index++;
            }
            Func<string, double> num = key => Num(values, key, 1.0, messages);
            // cm keys are multiplied by 10, so 'Batten T' = 2.5 gives 25 mm; num keys keep their
            // value.
            Func<string, double> cm = key => Num(values, key, 10.0, messages);
            // Math.Round rounds halves to even, so 2.5 battens becomes 2.
            return new SailConfig
            {
                NumberOfBattens = (int)Math.Round(num("Number of Battens")),
                BattenWidthMm = cm("Batten T"),
                BattenHeightMm = cm("Batten Ht"),
                CapsToMastheadMm = cm("Caps to Masthead"),
                BoomAngleDeg = num("Boom Angle"),
                HeadboardWidthMm = cm("Mainsl Headboard W"),
                MainTwistF = num("Mains'l Twist F"),
                SheetingAngleDeg = num("Sheeting Angle"),
                MastheadDistMm = cm("Masthead dist"),
                InnerStayTackMm = cm("Tack dist"),
                StaysailOverlapF = num("Stays'l overlap"),
                ClewHtMm = cm("Clew ht"),
                HeadsailTwistF = num("Heads'l Twist F")
            };
        }

        /// <summary>
        /// Walks arrays and nested objects depth first and stores only leaf values. A key holding
        /// an object or array is not stored itself, so nested keys share one namespace with
        /// top-level keys.
        /// </summary>
        private static void Collect(object node, Dictionary<string, object> values)
        {
            var list = node as List<object>;
            if (list != null) { foreach (object item in list) Collect(item, values); return; }
            // When AsObject yields null, as for a bare scalar, the node adds nothing.
            var d = MiniJson.AsObject(node);
            if (d == null) return;
            foreach (KeyValuePair<string, object> pair in d)
            {
                if (pair.Value is Dictionary<string, object> || pair.Value is List<object>) Collect(pair.Value, values);
                else values[JsonKey.Normalize(pair.Key)] = pair.Value;
            }
        }

        private static double Num(Dictionary<string, object> values, string key, double scale, IList<string> messages)
        {
            object value;
            double v = values.TryGetValue(JsonKey.Normalize(key), out value) ? MiniJson.ToDouble(value, double.NaN) : double.NaN;
            if (!double.IsNaN(v)) return v * scale;
            if (messages != null) messages.Add("Jrig has no '" + key + "' - using 0.");
            return 0.0;
        }
    }
}
