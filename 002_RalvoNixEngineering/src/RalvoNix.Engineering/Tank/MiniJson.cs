using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RalvoNix.Engineering
{
    /// <summary>
    /// Just enough JSON to read the tank settings pack: objects, arrays, strings, numbers,
    /// true / false / null.
    /// </summary>
    public sealed class MiniJson
    {
        private readonly string _s;
        private int _i;

        public MiniJson(string s) { _s = s; }

        public object Parse()
        {
            object v = Value();
            Ws();
            if (_i != _s.Length) throw Err("trailing text");
            return v;
        }

        private object Value()
        {
            Ws();
            if (_i >= _s.Length) throw Err("unexpected end");
            char c = _s[_i];
            if (c == '{') return Obj();
            if (c == '[') return Arr();
            if (c == '"') return Strg();
            if (Lit("true")) return true;
            if (Lit("false")) return false;
            if (Lit("null")) return null;
            return Numb();
        }

        private Dictionary<string, object> Obj()
        {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            _i++;  // {
            Ws();
            if (Peek('}')) { _i++; return d; }
            while (true)
            {
                Ws();
                string k = Strg(); Ws(); Expect(':'); d[k] = Value();
                Ws();
                if (!Peek(',')) break;
                _i++;
            }
            Expect('}');
            return d;
        }

        private List<object> Arr()
        {
            var l = new List<object>();
            _i++;  // [
            Ws();
            if (Peek(']')) { _i++; return l; }
            while (true) { l.Add(Value()); Ws(); if (!Peek(',')) break; _i++; }
            Expect(']');
            return l;
        }

        private string Strg()
        {
            Expect('"');
            var sb = new StringBuilder();
            while (_i < _s.Length && _s[_i] != '"')
            {
                char c = _s[_i++];
                if (c == '\\' && _i < _s.Length)
                {
                    char e = _s[_i++];
                    if (e == 'n') sb.Append('\n');
                    else if (e == 't') sb.Append('\t');
                    else if (e == 'u' && _i + 4 <= _s.Length) { sb.Append((char)Convert.ToInt32(_s.Substring(_i, 4), 16)); _i += 4; }
                    else sb.Append(e);
                }
                else sb.Append(c);
            }
            Expect('"');
            return sb.ToString();
        }

        private object Numb()
        {
            int st = _i;
            while (_i < _s.Length && "+-0123456789.eE".IndexOf(_s[_i]) >= 0) _i++;
            double v;
            if (!double.TryParse(_s.Substring(st, _i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                throw Err("bad value");
            return v;
        }

        private bool Lit(string w)
        {
            if (string.CompareOrdinal(_s, _i, w, 0, w.Length) != 0) return false;
            _i += w.Length; return true;
        }

        private bool Peek(char c) { return _i < _s.Length && _s[_i] == c; }

        private void Expect(char c)
        {
            Ws();
            if (!Peek(c)) throw Err("expected '" + c + "'");
            _i++;
        }

        private void Ws() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }

        private Exception Err(string m) { return new FormatException(m + " at " + _i); }

        // The static reads the rig uses, parsing through the instance above.

        /// <summary>Parses json; false with the reason for null, empty or malformed text.</summary>
        public static bool TryParse(string json, out object root, out string error)
        {
            root = null; error = null;
            if (string.IsNullOrWhiteSpace(json)) { error = "empty text"; return false; }
            try { root = new MiniJson(json).Parse(); return true; }
            catch (FormatException e) { error = e.Message; return false; }
        }

        /// <summary>The node as an object (case-insensitive keys), else null.</summary>
        public static Dictionary<string, object> AsObject(object node) { return node as Dictionary<string, object>; }

        /// <summary>The value at key as text; null when the object or the key is missing or the value is null.</summary>
        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>The value at key as a number; fallback when the object or the key is missing or not a number.</summary>
        public static double Num(Dictionary<string, object> d, string key, double fallback)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? ToDouble(v, fallback) : fallback;
        }

        /// <summary>A number, or a string holding one (invariant culture); else fallback.</summary>
        public static double ToDouble(object v, double fallback)
        {
            if (v is double) return (double)v;
            double d;
            string s = v as string;
            return s != null && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : fallback;
        }

        /// <summary>true/false, a number (non-zero is true) or the text "true"/"false"; else null.</summary>
        public static bool? ToBool(object v)
        {
            if (v is bool) return (bool)v;
            if (v is double) return (double)v != 0.0;
            string s = (v as string ?? "").Trim();
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        /// <summary>A JSON string literal; null gives null.</summary>
        public static string Quote(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>A number in the format, invariant culture.</summary>
        public static string N(double v, string format) { return v.ToString(format, CultureInfo.InvariantCulture); }
    }
}
