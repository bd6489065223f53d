/*
 * Builds StepGeneral and StepSpec values either from JSON-like text or from directly supplied
 * numbers. The text is scanned by a regex for "key": number pairs at any depth, and values are
 * taken by position, not by key name. Keys are only recorded. Both builders set LeadOut to 1 minus
 * LeadIn and round the depth, offset, angle and radius values to whole numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalvoNix.Powering.Steps
{
    /// <summary>General step parameters (legacy JGen: riser angle, radius).</summary>
    public sealed class StepGeneral
    {
        public double RiserAngleDeg;
        public double RadiusMm;
        /// <summary>
        /// Holds the key names in source order, one per parsed value, extra values included.
        /// </summary>
        public List<string> Keys = new List<string>();
    }

    /// <summary>One step's position and shape (legacy Jstep: station %, DCl, DCh, CrvAmt, StAngl, lead-in).</summary>
    public sealed class StepSpec
    {
        public double PctLwlAft;
        public double DistClZ;
        public double DistChZ;
        public double DistChXmm;
        public double SweepDeg;
        public double LeadIn;      // 0-1
        /// <summary>
        /// Both builders set this to 1 - LeadIn; Leads multiplies it by the segment length.
        /// </summary>
        public double LeadOut;
        public List<string> Keys = new List<string>();
    }

    public static class StepJson
    {
        /// <summary>
        /// Matches a quoted key, which may contain escapes, then a colon and a numeric literal.
        /// String, boolean and null values are skipped, and keys are kept with their escapes as
        /// written. Example: {"a": {"b": 2.5}} yields ("b", 2.5).
        /// </summary>
        static readonly Regex Pair = new Regex(@"""((?:[^""\\]|\\.)*)""\s*:\s*(-?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)", RegexOptions.Compiled);

        public static List<KeyValuePair<string, double>> Flat(string json)
        {
            var list = new List<KeyValuePair<string, double>>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            foreach (Match m in Pair.Matches(json))
            {
                double v;
                // Invariant culture makes "." the decimal separator whatever the machine locale.
                if (double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    list.Add(new KeyValuePair<string, double>(m.Groups[1].Value, v));
            }
            return list;
        }

        /// <summary>
        /// Rounds halves away from zero (2.5 → 3, -2.5 → -3) and keeps the result a double.
        /// </summary>
        static double Int(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

        public static StepGeneral General(string json, out string error)
        {
            error = null;
            var values = Flat(json);
            // Only the first two values are used, in order; the keys of any extra values are still
            // recorded.
            if (values.Count < 2) { error = "JGen needs 2 values (riser angle, radius); got " + values.Count + "."; return null; }
            var g = new StepGeneral { RiserAngleDeg = values[0].Value, RadiusMm = Int(values[1].Value) };
            foreach (var kv in values) g.Keys.Add(kv.Key);
            return g;
        }

        public static StepSpec Step(string json, out string error)
        {
            error = null;
            var values = Flat(json);
            // PctLwlAft and LeadIn keep their fractions; the four values in between are rounded.
            if (values.Count < 6) { error = "Jstep needs 6 values (station %, depth CL, depth chine, chine fwd/back, angle, lead-in); got " + values.Count + "."; return null; }
            var s = new StepSpec
            {
                PctLwlAft = values[0].Value,
                DistClZ = Int(values[1].Value),
                DistChZ = Int(values[2].Value),
                DistChXmm = Int(values[3].Value),
                SweepDeg = Int(values[4].Value),
                LeadIn = values[5].Value,
                LeadOut = 1.0 - values[5].Value
            };
            foreach (var kv in values) s.Keys.Add(kv.Key);
            return s;
        }

        public static StepGeneral FromPins(double riserAngleDeg, double radiusMm)
        {
            // The keys are fixed labels, not names read from input.
            return new StepGeneral { RiserAngleDeg = riserAngleDeg, RadiusMm = Int(radiusMm), Keys = { "SAngle (pin)", "SRadius (pin)" } };
        }

        public static StepSpec FromPins(double staPct, double depthCl, double depthCh, double crvAmtMm, double stepAngleDeg, double leadIn)
        {
            var s = new StepSpec
            {
                PctLwlAft = staPct,
                DistClZ = Int(depthCl),
                DistChZ = Int(depthCh),
                DistChXmm = Int(crvAmtMm),
                SweepDeg = Int(stepAngleDeg),
                LeadIn = leadIn,
                LeadOut = 1.0 - leadIn
            };
            // The keys are fixed labels, applied with the same rounding as Step.
            s.Keys.AddRange(new[] { "StaPct", "DCl", "DCh", "CrvAmt", "StAngl", "LeadIn" });
            return s;
        }
    }
}
