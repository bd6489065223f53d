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
    }
}
