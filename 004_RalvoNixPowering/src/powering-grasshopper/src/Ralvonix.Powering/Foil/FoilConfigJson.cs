/*
 * Parses a flat JSON object into text values with a small scanner, then folds the keys it
 * recognises into a FoilConfig. TryApply calls TryReadObject, resolves each key through
 * FoilParamAliases, converts the value with Num or Bool, and writes the matching config property
 * while recording the canonical name in the supplied set. A bad individual value becomes a message
 * and leaves that field unchanged. Only a null config or a structural parse error fails the whole
 * call. Mirror, MirrorFlag and Angle are gathered into locals during the loop and reconciled
 * afterwards, because together they decide MirrorDeg.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RalvoNix.Powering.Foil
{
    /// <summary>
    /// Reads a flat JSON object and folds whatever it recognises into a <see
    /// cref="FoilConfig"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Values may be JSON numbers, or JSON strings holding numbers. Booleans are
    /// accepted as 1/0. Nested objects and arrays are rejected rather than skipped, so a
    /// mistake is reported instead of silently ignored.
    /// </para>
    /// </remarks>
    public static class FoilConfigJson
    {
        /// <summary>
        /// Writes the recognised fields into <paramref name="config"/>.
        /// </summary>
        /// <param name="messages">Notes for the component to surface as remarks; may be null.</param>
        /// <param name="supplied">
        /// Canonical names of the fields that were actually present, so the component can
        /// leave a component input driving the others; may be null.
        /// </param>
        public static bool TryApply(string json, FoilConfig config,
            ICollection<string> messages, ISet<string> supplied, out string error)
        {
            error = null;
            if (config == null)
            {
                error = "No config to write into.";
                return false;
            }
            Dictionary<string, string> fields;
            // Parsing finishes before any write, so a malformed document returns false with config
            // untouched. An empty or blank string also returns false, but with error still null.
            if (!TryReadObject(json, out fields, out error)) return false;

            // Mirror is both an angle and a flag, and JSON cannot name one value twice, so
            // the keys are reconciled after the loop.
            bool haveAngle = false, haveFlag = false, haveAngleKey = false;
            bool mirror = false;
            double angleDeg = 0.0;

            foreach (KeyValuePair<string, string> kv in fields)
            {
                // An unknown name is reported and skipped rather than failing the call, so one
                // typo does not discard the other fields.
                string key = FoilParamAliases.Resolve(kv.Key);
                if (key == null)
                {
                    Report(messages, "JSON: unrecognised key \"" + kv.Key + "\", ignored.");
                    continue;
                }

                double number;
                switch (key)
                {
                    case "RootNaca":
                        if (Num(kv, messages, out number)) { config.RootThicknessPct = number; if (supplied != null) supplied.Add(key); }
                        break;
                    case "TipNaca":
                        if (Num(kv, messages, out number)) { config.TipThicknessPct = number; if (supplied != null) supplied.Add(key); }
                        break;
                    case "Camber":
                        if (Num(kv, messages, out number)) { config.CamberPct = number; if (supplied != null) supplied.Add(key); }
                        break;
                    case "CamberPos":
                        if (Num(kv, messages, out number)) { config.CamberPosPct = number; if (supplied != null) supplied.Add(key); }
                        break;
                    case "TeWidth":
                        if (Num(kv, messages, out number)) { config.TeWidth = number; if (supplied != null) supplied.Add(key); }
                        break;

                    case "Mirror":
                        // Setting haveAngle gives a numeric Mirror priority over MirrorFlag and
                        // Angle in the reconciliation below.
                        if (Num(kv, messages, out number)) { config.MirrorDeg = number; haveAngle = true; if (supplied != null) supplied.Add("Mirror"); }
                        break;
                    case "MirrorFlag":
                        bool flag;
                        // The flag is not added to supplied here; "Mirror" is recorded after the
                        // loop only if the flag ends up deciding MirrorDeg.
                        if (Bool(kv, messages, out flag)) { mirror = flag; haveFlag = true; }
                        break;
                    case "Angle":
                        // Angle is held in a local and applied only after the loop, since its
                        // effect depends on whether MirrorFlag or Mirror also appeared.
                        if (Num(kv, messages, out number)) { angleDeg = number; haveAngleKey = true; }
                        break;

                    case "Spacing":
                        if (Num(kv, messages, out number))
                        {
                            // Rounding is away from zero, so 1.5 becomes 2 and -1.5 becomes -2. A
                            // rounded value outside StationSpacing is reported, keeps the current
                            // spacing and is not marked as supplied.
                            int mode = (int)Math.Round(number, MidpointRounding.AwayFromZero);
                            if (Enum.IsDefined(typeof(StationSpacing), mode)) { config.Spacing = (StationSpacing)mode; if (supplied != null) supplied.Add(key); }
                            else Report(messages, "JSON: \"" + kv.Key + "\" = " + mode + " is not a spacing mode, keeping " + config.Spacing + ".");
                        }
                        break;
                    case "SpacingStrength":
                        if (Num(kv, messages, out number)) { config.SpacingStrength = number; if (supplied != null) supplied.Add(key); }
                        break;
                    case "LeRadius":
                        if (Num(kv, messages, out number))
                        {
                            // Only rounding happens here; no range check is applied to the index
                            // in this method.
                            config.LeRadiusIndex = (int)Math.Round(number, MidpointRounding.AwayFromZero);
                            if (supplied != null) supplied.Add(key);
                        }
                        break;
                    case "ThickPos":
                        if (Num(kv, messages, out number))
                        {
                            // Either a tenths digit or the percentage of chord, e.g. 30.
                            int tenths = (int)Math.Round(number > 9.5 ? number / 10.0 : number, MidpointRounding.AwayFromZero);
                            config.MaxThickTenths = tenths;
                            if (supplied != null) supplied.Add(key);
                        }
                        break;
                    case "Family":
                        if (Num(kv, messages, out number))
                        {
                            // Same handling as Spacing: the value is rounded, checked against the
                            // enum, and an undefined code is reported while the current family is
                            // kept.
                            int code = (int)Math.Round(number, MidpointRounding.AwayFromZero);
                            if (Enum.IsDefined(typeof(NacaFamily), code)) { config.Family = (NacaFamily)code; if (supplied != null) supplied.Add(key); }
                            else Report(messages, "JSON: \"" + kv.Key + "\" = " + code + " is not a section family, keeping " + NacaSection.NameOf(config.Family) + ".");
                        }
                        break;
                }
            }

            // A numeric Mirror wins. Otherwise the flag picks between Angle and 0, and an
            // Angle without the flag applies on its own.
            if (!haveAngle && haveFlag)
            {
                // For example, MirrorFlag true with Angle 12 gives 12, and MirrorFlag false gives
                // 0 even when an Angle is present.
                config.MirrorDeg = mirror ? angleDeg : 0.0;
                if (supplied != null) supplied.Add("Mirror");
                if (mirror && !haveAngleKey)
                    Report(messages, "JSON: \"Mirror?\" is true but no \"Angle\" was supplied, using 0 (upright pair).");
            }
            else if (!haveAngle && haveAngleKey)
            {
                // Angle without a flag or a numeric Mirror is applied directly as the mirror
                // angle.
                config.MirrorDeg = angleDeg;
                if (supplied != null) supplied.Add("Mirror");
            }

            return true;
        }

        private static void Report(ICollection<string> messages, string text)
        {
            if (messages != null) messages.Add(text);
        }

        private static bool Num(KeyValuePair<string, string> kv, ICollection<string> messages, out double value)
        {
            value = 0.0;
            // A null value comes from a bare JSON null, which TryReadValue turns into a null
            // string.
            if (kv.Value == null)
            {
                Report(messages, "JSON: \"" + kv.Key + "\" is null, ignored.");
                return false;
            }
            // JSON booleans in a numeric field mean what they say rather than failing.
            if (string.Equals(kv.Value, "true", StringComparison.OrdinalIgnoreCase)) { value = 1.0; return true; }
            if (string.Equals(kv.Value, "false", StringComparison.OrdinalIgnoreCase)) { value = 0.0; return true; }
            // Invariant culture makes "1.5" parse the same on every machine locale.
            // NumberStyles.Float allows a sign, a decimal point and an exponent, but not thousands
            // separators.
            if (double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            Report(messages, "JSON: \"" + kv.Key + "\" = \"" + kv.Value + "\" is not a number, ignored.");
            return false;
        }

        private static bool Bool(KeyValuePair<string, string> kv, ICollection<string> messages, out bool value)
        {
            value = false;
            // Unlike Num, a null value is dropped here without adding a message.
            if (kv.Value == null) return false;
            if (string.Equals(kv.Value, "true", StringComparison.OrdinalIgnoreCase)) { value = true; return true; }
            if (string.Equals(kv.Value, "false", StringComparison.OrdinalIgnoreCase)) { value = false; return true; }
            double n;
            if (double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
            {
                // Any number with magnitude above 1e-12 counts as true, so 0.5 is true and 1e-13
                // is false.
                value = Math.Abs(n) > 1e-12;
                return true;
            }
            Report(messages, "JSON: \"" + kv.Key + "\" = \"" + kv.Value + "\" is not a true/false value, ignored.");
            return false;
        }

        /// <summary>
        /// Reads one level of a JSON object into key -> scalar-as-text pairs.
        /// </summary>
        public static bool TryReadObject(string json, out Dictionary<string, string> fields, out string error)
        {
            fields = null;
            error = null;
            // A blank input returns false without setting error, which callers see as a failure
            // with no text.
            if (string.IsNullOrEmpty(json) || json.Trim().Length == 0) return false;

            string s = json.Trim();
            // Only the first and last characters are checked here; whatever lies between is
            // validated by the field loop below.
            if (s[0] != '{' || s[s.Length - 1] != '}')
            {
                error = "Expected a single JSON object in { }.";
                return false;
            }

            // Keys compare case-insensitively, so "Camber" and "camber" land in the same entry.
            Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = 1, end = s.Length - 1;
            SkipWhite(s, ref i);
            // end is the index of the closing brace, so "{}" yields an empty dictionary and
            // returns true.
            while (i < end)
            {
                SkipWhite(s, ref i);
                string name;
                if (!TryReadString(s, ref i, out name)) { error = "Expected a quoted field name at offset " + i + "."; return false; }
                SkipWhite(s, ref i);
                if (i >= end || s[i] != ':') { error = "Expected ':' after field \"" + name + "\"."; return false; }
                i++;
                SkipWhite(s, ref i);

                string value;
                if (!TryReadValue(s, ref i, end, out value, out error)) return false;
                // A repeated key overwrites the earlier value, so the last occurrence wins.
                found[name] = value;

                SkipWhite(s, ref i);
                // A comma placed directly before the closing brace is accepted, because the loop
                // then ends at end. A comma followed by whitespace and then the brace fails at the
                // name read instead.
                if (i < end && s[i] == ',') { i++; continue; }
                if (i >= end) break;
                error = "Expected ',' or '}' after field \"" + name + "\".";
                return false;
            }
            fields = found;
            return true;
        }

        private static void SkipWhite(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static bool TryReadString(string s, ref int i, out string value)
        {
            value = null;
            if (i >= s.Length || s[i] != '"') return false;
            i++;
            StringBuilder b = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '\\')
                {
                    i++;
                    if (i >= s.Length) return false;
                    switch (s[i])
                    {
                        case 'n': b.Append('\n'); break;
                        case 't': b.Append('\t'); break;
                        case 'r': b.Append('\r'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'u':
                            // The check needs four hex digits after the u and at least one more
                            // character after them, such as the closing quote.
                            if (i + 4 >= s.Length) return false;
                            int code;
                            if (!int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) return false;
                            b.Append((char)code);
                            i += 4;
                            break;
                        // Any other escaped character is kept literally, which covers the quote,
                        // the backslash and the slash.
                        default: b.Append(s[i]); break;   // \" \\ \/
                    }
                    i++;
                    continue;
                }
                if (c == '"') { i++; value = b.ToString(); return true; }
                b.Append(c);
                i++;
            }
            return false;
        }

        /// <summary>
        /// A value is everything up to the next <c>,</c> or <c>}</c> at the same level,
        /// with a <c>{ } [ ]</c> held back as unsupported and a quoted string taken whole
        /// so a comma inside one survives.
        /// </summary>
        private static bool TryReadValue(string s, ref int i, int end, out string value, out string error)
        {
            value = null;
            error = null;
            if (i >= end) { error = "Unexpected end of JSON."; return false; }

            char c = s[i];
            if (c == '"')
            {
                // A quoted value is read whole, so commas and braces inside it survive.
                // Downstream, a quoted "true" is treated the same as a bare true.
                if (!TryReadString(s, ref i, out value)) { error = "Unterminated string at offset " + i + "."; return false; }
                return true;
            }
            if (c == '{' || c == '[')
            {
                error = "Nested " + (c == '{' ? "objects" : "arrays") + " are not supported; this row must be a flat object.";
                return false;
            }

            int start = i;
            while (i < end && s[i] != ',' && s[i] != '}' && !char.IsWhiteSpace(s[i])) i++;
            string raw = s.Substring(start, i - start).Trim();
            if (raw.Length == 0) { error = "Empty value at offset " + start + "."; return false; }
            // The literal null is matched case-insensitively and stored as a null value, which Num
            // reports and skips. A quoted "null" is ordinary text instead and fails as not a
            // number.
            if (string.Equals(raw, "null", StringComparison.OrdinalIgnoreCase)) { value = null; return true; }
            value = raw;
            return true;
        }
    }
}
