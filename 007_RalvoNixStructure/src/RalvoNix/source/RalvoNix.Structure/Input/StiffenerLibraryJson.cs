/*
 * Turns one flat JSON object held as text into typed stiffener or material values, using a
 * hand-written scanner. TryReadObject walks the text once, character by character, and builds a
 * case-insensitive map from field name to raw string. It does this through SkipWhite,
 * TryReadString and TryReadValue, which all advance one shared index passed by ref. The two public
 * Try methods then pull named fields from that map through Get and Num and check them. Numbers
 * stay as strings until Num parses them, so a missing or unreadable number reads as 0 and fails
 * the same positive-value checks as a real zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalvoNix.Structure
{
    // Pure-string parsing for the stiffener and material library records.
    // It owns no Rhino types and reports no messages itself; callers surface errors to the user.
    //
    // Callers own their own guard: keep the prior value on a false result. Blank input returns false
    // with error = null; malformed input returns false with an error text.
    public static class StiffenerLibraryJson
    {
        // Parses a stiffener record into a StringerSpec plus its section area. Reads only
        // profile_type, hw_mm, tw_mm, bf_mm, tf_mm, A_mm2 and name.
        // Returns false if the JSON is blank, malformed, or the profile type is not a flat bar, L or T.
        public static bool TryParseStiffener(string json, out StringerSpec spec, out double csaMm2, out string name, out string error)
        {
            // All outputs are reset first, so whatever stage fails, a false return leaves spec
            // null, csaMm2 0 and name null.
            spec = null;
            csaMm2 = 0.0;
            name = null;
            error = null;

            Dictionary<string, string> fields;
            // A blank input leaves error null here, which is how callers tell nothing wired from
            // bad JSON.
            if (!TryReadObject(json, out fields, out error))
                return false;

            string profileType = Get(fields, "profile_type");
            StringerSection section;
            if (!TryMapSection(profileType, out section))
            {
                // A missing key and an empty value both give the no-profile_type text; any other
                // rejected type is quoted back in the message.
                error = string.IsNullOrEmpty(profileType)
                    ? "Stiffener JSON has no profile_type."
                    : "Stiffener profile type '" + profileType + "' is not supported by StrSrf (flat_bar, L, and T only).";
                return false;
            }

            // Num turns a missing or unparseable value into 0, so an absent hw_mm or "hw_mm":
            // "abc" fails the check below instead of throwing.
            double hw = Num(fields, "hw_mm");
            double tw = Num(fields, "tw_mm");
            double bf = Num(fields, "bf_mm");
            double tf = Num(fields, "tf_mm");
            if (hw <= 0.0 || tw <= 0.0)
            {
                error = "Stiffener JSON needs hw_mm and tw_mm > 0.";
                return false;
            }

            // A flat bar has no flange, so any bf_mm or tf_mm in the record is dropped; for
            // example hw 100 and tw 8 give Width 0 and FlangeThickness 8.
            if (section == StringerSection.F)
            {
                bf = 0.0;
                tf = tw;
            }
            else
            {
                if (bf <= 0.0)
                {
                    error = "Stiffener JSON needs bf_mm > 0 for an L or T section.";
                    return false;
                }
                // An L or T with no usable tf_mm borrows the web thickness, so bf 50, tw 6 and no
                // tf give FlangeThickness 6.
                if (tf <= 0.0)
                    tf = tw;
            }

            spec = new StringerSpec { Type = section, Height = hw, Width = bf, WebThickness = tw, FlangeThickness = tf };

            // The area is optional: an absent or unreadable value gives 0, and a negative value is
            // clamped to 0, so 0 means no area given.
            csaMm2 = Num(fields, "A_mm2");
            if (csaMm2 < 0.0)
                csaMm2 = 0.0;
            name = Get(fields, "name");
            return true;
        }

        // Parses a material record. Reads only density_kg_m3 and name.
        public static bool TryParseMetal(string json, out double densKgM3, out string name, out string error)
        {
            densKgM3 = 0.0;
            name = null;
            error = null;

            Dictionary<string, string> fields;
            if (!TryReadObject(json, out fields, out error))
                return false;

            // The density is read before the check, so an unreadable value becomes 0 and hits the
            // same error as a missing one; name is set even when the call then returns false.
            densKgM3 = Num(fields, "density_kg_m3");
            name = Get(fields, "name");
            if (densKgM3 <= 0.0)
            {
                error = "Material JSON has no positive density_kg_m3.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Trims and upper-cases the type first, so " angle " and "l" both map to L; on false the
        /// out value is F and carries no meaning.
        /// </summary>
        private static bool TryMapSection(string profileType, out StringerSection section)
        {
            section = StringerSection.F;
            if (string.IsNullOrEmpty(profileType))
                return false;

            switch (profileType.Trim().ToUpperInvariant())
            {
                case "FLAT_BAR":
                case "FLAT":
                case "FB":
                case "F":
                    section = StringerSection.F;
                    return true;
                case "LB":
                case "ANGLE":
                case "L":
                    section = StringerSection.L;
                    return true;
                case "TB":
                case "TEE":
                case "T":
                    section = StringerSection.T;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Key lookup uses the dictionary's comparer, which TryReadObject makes case-insensitive,
        /// so "HW_MM" matches "hw_mm"; a JSON null value also comes back as null.
        /// </summary>
        internal static string Get(Dictionary<string, string> fields, string key)
        {
            string value;
            return fields.TryGetValue(key, out value) ? value : null;
        }

        internal static double Num(Dictionary<string, string> fields, string key)
        {
            string raw = Get(fields, key);
            if (string.IsNullOrEmpty(raw))
                return 0.0;
            double value;
            // Parses in invariant culture with NumberStyles.Float: "12.5" and "1e3" parse, while
            // "12,5" or a true token fail and give 0.
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0.0;
        }

        // Flat one-level JSON object -> string fields. Values are scalars only (string, number, or true,
        // false, null, which comes back as null); a nested object/array value is an error.
        internal static bool TryReadObject(string json, out Dictionary<string, string> fields, out string error)
        {
            fields = null;
            error = null;

            // Blank or whitespace-only text returns false with error still null.
            if (string.IsNullOrEmpty(json) || json.Trim().Length == 0)
                return false;

            string text = json.Trim();
            // Only the outer braces are checked here; the content between them is validated as it
            // is scanned.
            if (text[0] != '{' || text[text.Length - 1] != '}')
            {
                error = "Expected a single JSON object in { }.";
                return false;
            }

            // With OrdinalIgnoreCase keys, "Name" and "name" are the same field; when a key
            // repeats, the later value overwrites the earlier one at the assignment below.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = 1;
            // end indexes the closing brace; the loop and the unquoted-value scan in TryReadValue
            // stop there rather than at the string's length.
            int end = text.Length - 1;
            SkipWhite(text, ref i);
            // "{ }" gives an empty map and true, so callers then see every field as missing.
            if (i >= end)
            {
                fields = result;
                return true;
            }

            while (i < end)
            {
                SkipWhite(text, ref i);

                string key;
                if (!TryReadString(text, ref i, out key))
                {
                    error = "Expected a quoted field name at offset " + i.ToString(CultureInfo.InvariantCulture) + ".";
                    return false;
                }

                SkipWhite(text, ref i);
                if (i >= end || text[i] != ':')
                {
                    error = "Expected ':' after field '" + key + "'.";
                    return false;
                }
                i++;

                SkipWhite(text, ref i);

                string value;
                if (!TryReadValue(text, ref i, end, out value, out error))
                    return false;
                result[key] = value;

                SkipWhite(text, ref i);
                // After a value, the next non-space character must be a comma or the closing
                // brace; for example {"a":"x" "b":2} fails here on the quote that opens b.
                if (i < end && text[i] == ',')
                    i++;
                else if (i < end)
                {
                    error = "Expected ',' or '}' after field '" + key + "'.";
                    return false;
                }
            }

            fields = result;
            return true;
        }

        private static void SkipWhite(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
                i++;
        }

        // One scalar value. Quoted strings must close before the closing brace. Nested objects/arrays
        // are rejected; unquoted tokens stop at a comma or the closing brace.
        private static bool TryReadValue(string s, ref int i, int end, out string value, out string error)
        {
            value = null;
            error = null;

            // Reaching end here means a colon was followed only by the closing brace, as in {"a":
            // }.
            if (i >= end)
            {
                error = "Unexpected end of JSON.";
                return false;
            }

            char c = s[i];
            if (c == '"')
            {
                if (!TryReadString(s, ref i, out value))
                {
                    error = "Unterminated string at offset " + i.ToString(CultureInfo.InvariantCulture) + ".";
                    return false;
                }
                return true;
            }

            if (c == '{' || c == '[')
            {
                error = "Nested objects and arrays are not supported in a library row.";
                return false;
            }

            int start = i;
            // The token's form is not checked, so true and false arrive as the strings "true" and
            // "false", and a number stays text until Num parses it.
            while (i < end && s[i] != ',')
                i++;

            value = s.Substring(start, i - start).Trim();
            // Only the bare null literal, in any letter case, becomes a real null; a quoted "null"
            // took the string branch above and stays text.
            if (string.Equals(value, "null", StringComparison.OrdinalIgnoreCase))
                value = null;
            return true;
        }

        // Parses a JSON string at i (expects opening quote), handling \n, \t, \r, \b, \f, \/, \\, \" and
        // \uXXXX. Advances i to just past the closing quote; returns false if the string never closes.
        private static bool TryReadString(string s, ref int i, out string value)
        {
            value = null;
            if (i >= s.Length || s[i] != '"')
                return false;
            i++;

            var sb = new System.Text.StringBuilder();
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '"')
                {
                    i++;
                    value = sb.ToString();
                    return true;
                }
                if (c == '\\')
                {
                    // i moves onto the escape letter, and the shared i++ after the switch then
                    // steps past it.
                    i++;
                    if (i >= s.Length)
                        return false;
                    char esc = s[i];
                    switch (esc)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case '/': sb.Append('/'); break;
                        case '\\': sb.Append('\\'); break;
                        case '"': sb.Append('"'); break;
                        case 'u':
                            if (i + 4 >= s.Length)
                                return false;
                            int code;
                            if (!int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                return false;
                            sb.Append((char)code);
                            i += 4;
                            break;
                        default:
                            // An unknown escape keeps the letter itself, so \q reads as q.
                            sb.Append(esc);
                            break;
                    }
                    i++;
                    continue;
                }
                sb.Append(c);
                i++;
            }
            // Running off the end of the text with no closing quote is the unterminated case.
            return false;
        }
    }
}
