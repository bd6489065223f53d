/*
 * Converts JSON text into case-insensitive dictionaries of HullJsonValue and back again. Both
 * parse paths read each top-level member the same way: names are trimmed, blank names are dropped,
 * JSON null becomes a Null-kind value, object values are dropped, and everything else goes through
 * FromJToken. The public methods wrap private overloads that always hand back a non-null
 * dictionary and report problems only through an error string. Serialization walks the other way
 * through ToJToken and writes one object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// JSON object reader and writer built on <see cref="Newtonsoft.Json"/>.
    /// Top-level members may hold numbers, booleans, strings or arrays. <c>null</c> members are kept as null values,
    /// nested objects are skipped, and multiple top-level <c>{...}</c> objects can be merged.
    /// </summary>
    public static class HullJsonSimple
    {
        /// <summary>Parses a single JSON object at the root (first token). Returns empty dictionary on failure or empty input.</summary>
        public static Dictionary<string, HullJsonValue> ParseObject(string json)
        {
            Dictionary<string, HullJsonValue> dict;
            string err;
            // The private overload never yields null, so the fallback only guards the return; any
            // parse error is discarded here and the caller just sees an empty dictionary.
            ParseObject(json, out dict, out err);
            return dict ?? new Dictionary<string, HullJsonValue>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Parses a single root object. Returns true if parsing succeeded; <paramref name="result"/> may still be empty for <c>{}</c>.</summary>
        public static bool TryParseObject(string json, out Dictionary<string, HullJsonValue> result, out string error)
        {
            Dictionary<string, HullJsonValue> dict;
            // The returned dictionary and the out dictionary are the same instance. Blank input or
            // a literal "null" leaves error unset, so this reports success with an empty result.
            result = ParseObject(json, out dict, out error);
            return string.IsNullOrEmpty(error);
        }

        /// <summary>
        /// Parses every top-level JSON object in the input (e.g. concatenated JSON objects), merging members in document order.
        /// Later duplicate keys override earlier ones. Nested objects inside each object are skipped.
        /// </summary>
        public static Dictionary<string, HullJsonValue> ParseObjectMerged(string json)
        {
            Dictionary<string, HullJsonValue> dict;
            string err;
            ParseObjectMerged(json, out dict, out err);
            return dict ?? new Dictionary<string, HullJsonValue>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same as <see cref="ParseObjectMerged"/> but returns an error string when parsing fails or no object is found.
        /// Allows multiple top-level <c>{...}</c> objects (Newtonsoft.Json multiple-content mode).
        /// </summary>
        public static bool TryParseObjectMerged(string json, out Dictionary<string, HullJsonValue> result, out string error)
        {
            Dictionary<string, HullJsonValue> dict;
            result = ParseObjectMerged(json, out dict, out error);
            // Unlike TryParseObject, success here also needs at least one stored member, so "{}"
            // returns false even though error is null.
            return string.IsNullOrEmpty(error) && dict != null && dict.Count > 0;
        }

        /// <summary>
        /// Stops at the first reader error but keeps the members merged before it, so a caller
        /// ignoring the error may still get partial data.
        /// </summary>
        private static Dictionary<string, HullJsonValue> ParseObjectMerged(
            string json,
            out Dictionary<string, HullJsonValue> result,
            out string error)
        {
            // OrdinalIgnoreCase makes "Beam" and "beam" one key; on a later duplicate the value is
            // replaced but the first spelling of the key is kept.
            result = new Dictionary<string, HullJsonValue>(StringComparer.OrdinalIgnoreCase);
            error = null;
            if (string.IsNullOrWhiteSpace(json))
                return result;

            string trimmed = json.Trim();
            int objectCount = 0;
            using (JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(trimmed)))
            {
                // Without multiple-content mode the reader would raise an error on a second root
                // value, so input like {"a":1} {"b":2} could not be read.
                reader.SupportMultipleContent = true;
                try
                {
                    while (reader.Read())
                    {
                        // Any other token is passed over, including array starts, so objects found
                        // inside a top-level array are merged too.
                        if (reader.TokenType != JsonToken.StartObject)
                            continue;
                        JObject obj;
                        try
                        {
                            // Load consumes the whole object including its nested objects, so the
                            // outer loop only ever sees top-level starts.
                            obj = JObject.Load(reader);
                        }
                        catch (JsonReaderException ex)
                        {
                            error = "JSON parse error: " + ex.Message;
                            return result;
                        }
                        objectCount++;
                        // Example: {"a":1} {"A":2,"b":null} yields a = 2 under key "a" and b as a
                        // Null-kind value.
                        MergeObjectProperties(result, obj);
                    }
                }
                catch (JsonReaderException ex)
                {
                    error = "JSON parse error: " + ex.Message;
                    return result;
                }
            }

            // Text that holds only scalars or arrays of scalars, such as "[1,2]", ends here with
            // an empty result.
            if (objectCount == 0)
            {
                error = "JSON: no object { ... } found.";
                return result;
            }

            return result;
        }

        /// <summary>
        /// Applies the same member rules as the loop in ParseObject, writing into an existing
        /// dictionary so later objects overwrite earlier keys.
        /// </summary>
        private static void MergeObjectProperties(IDictionary<string, HullJsonValue> target, JObject obj)
        {
            if (target == null || obj == null)
                return;

            foreach (JProperty child in obj.Properties())
            {
                // Trimming means " draft " and "draft" land on the same key.
                string name = child.Name?.Trim();
                if (string.IsNullOrEmpty(name))
                    continue;

                // Null members are stored rather than skipped, so callers can tell an explicit
                // null from an absent key.
                if (child.Value == null || child.Value.Type == JTokenType.Null)
                {
                    target[name] = new HullJsonValue { ValueKind = HullJsonValue.Kind.Null };
                    continue;
                }

                // Nested objects are dropped entirely; no key is created for them.
                if (child.Value.Type == JTokenType.Object)
                    continue;

                HullJsonValue hv = FromJToken(child.Value);
                if (hv != null)
                    target[name] = hv;
            }
        }

        private static Dictionary<string, HullJsonValue> ParseObject(string json, out Dictionary<string, HullJsonValue> result, out string error)
        {
            result = new Dictionary<string, HullJsonValue>(StringComparer.OrdinalIgnoreCase);
            error = null;
            if (string.IsNullOrWhiteSpace(json))
                return result;

            JToken token;
            try
            {
                // Parse reads a single root value, so trailing content after the first object is
                // reported as an error here rather than merged.
                token = JToken.Parse(json.Trim());
            }
            catch (JsonReaderException ex)
            {
                error = "JSON parse error: " + ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                error = "JSON parse error: " + ex.Message;
                return result;
            }

            // A literal null root counts as success with no members.
            if (token.Type == JTokenType.Null)
                return result;

            if (token.Type != JTokenType.Object)
            {
                error = "JSON root must be an object { ... }, not " + token.Type + ".";
                return result;
            }

            // The cast is safe because the previous check rejected every non-object root.
            JObject obj = (JObject)token;
            foreach (JProperty child in obj.Properties())
            {
                string name = child.Name?.Trim();
                if (string.IsNullOrEmpty(name))
                    continue;

                if (child.Value == null || child.Value.Type == JTokenType.Null)
                {
                    result[name] = new HullJsonValue { ValueKind = HullJsonValue.Kind.Null };
                    continue;
                }

                if (child.Value.Type == JTokenType.Object)
                    continue;

                HullJsonValue hv = FromJToken(child.Value);
                if (hv != null)
                    result[name] = hv;
            }

            return result;
        }

        /// <summary>
        /// Maps a scalar or array token to a HullJsonValue; objects are filtered out by callers
        /// before reaching here.
        /// </summary>
        private static HullJsonValue FromJToken(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return new HullJsonValue { ValueKind = HullJsonValue.Kind.Null };

            switch (token.Type)
            {
                case JTokenType.Float:
                case JTokenType.Integer:
                    // Integers are widened to double, so integers above 2^53 may not round-trip
                    // exactly.
                    double d = token.Value<double>();
                    return HullJsonValue.FromNumber(d);
                case JTokenType.Boolean:
                    return HullJsonValue.FromBoolean(token.Value<bool>());
                case JTokenType.String:
                    return HullJsonValue.FromString(token.Value<string>() ?? "");
                // Elements are converted recursively, so nested arrays keep their shape while null
                // elements become Null-kind entries.
                case JTokenType.Array:
                    var list = new List<HullJsonValue>();
                    foreach (JToken item in token.Children())
                    {
                        // Object elements are removed, so [1,{"x":2},3] becomes a two-element
                        // array of 1 and 3.
                        if (item != null && item.Type == JTokenType.Object)
                            continue;
                        HullJsonValue item2 = FromJToken(item);
                        if (item2 != null)
                            list.Add(item2);
                    }
                    return new HullJsonValue { ValueKind = HullJsonValue.Kind.Array, Array = list };
                default:
                    // Remaining token types are stored as their compact JSON text in a String-kind
                    // value.
                    return HullJsonValue.FromString(token.ToString(Formatting.None));
            }
        }

        /// <summary>Serializes a dictionary to a single JSON object. Order of keys follows dictionary iteration order.</summary>
        public static string SerializeObject(IDictionary<string, HullJsonValue> pairs, bool indented = true)
        {
            // Null and empty input both produce "{}" regardless of the indented flag.
            if (pairs == null || pairs.Count == 0)
                return "{}";

            var obj = new JObject();
            foreach (KeyValuePair<string, HullJsonValue> kv in pairs)
            {
                // Empty keys are dropped, matching the parsers, which never produce them.
                if (string.IsNullOrEmpty(kv.Key))
                    continue;
                obj[kv.Key] = ToJToken(kv.Value);
            }

            return obj.ToString(indented ? Formatting.Indented : Formatting.None);
        }

        /// <summary>
        /// Inverse of FromJToken; a null value or Null kind becomes a JSON null.
        /// </summary>
        private static JToken ToJToken(HullJsonValue v)
        {
            if (v == null || v.ValueKind == HullJsonValue.Kind.Null)
                return JValue.CreateNull();

            switch (v.ValueKind)
            {
                case HullJsonValue.Kind.Number:
                    return new JValue(v.Number);
                case HullJsonValue.Kind.Boolean:
                    return new JValue(v.Boolean);
                case HullJsonValue.Kind.String:
                    return new JValue(v.String ?? "");
                case HullJsonValue.Kind.Array:
                    var arr = new JArray();
                    // A null Array list is written as an empty JSON array rather than null.
                    if (v.Array != null)
                        foreach (HullJsonValue item in v.Array)
                            arr.Add(ToJToken(item));
                    return arr;
                default:
                    // Any kind not listed above is written as JSON null.
                    return JValue.CreateNull();
            }
        }
    }
}
