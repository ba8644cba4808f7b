/*
 * Converts between JSON text and an in-memory model built on JsonObj, an ordered list of
 * name/value pairs. Serialize walks a value recursively through Write, choosing the JSON form by
 * runtime type. Parse is a recursive-descent reader that moves one shared position through the
 * text and counts nesting depth. Field, Str, Arr and Long then read typed fields from the parsed
 * objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace WarpSentinel.Core
{
    /// <summary>
    /// Keeps pairs in insertion order, so serialized keys appear in the order they were added. Add
    /// allows duplicate names, while Get, Has and Set each act on the first match found by a linear
    /// scan.
    /// </summary>
    public sealed class JsonObj : List<KeyValuePair<string, object>>
    {
        public void Add(string name, object value) { Add(new KeyValuePair<string, object>(name, value)); }
        public bool Has(string name)
        {
            foreach (var p in this) if (p.Key == name) return true;
            return false;
        }
        public object Get(string name)
        {
            foreach (var p in this) if (p.Key == name) return p.Value;
            return null;
        }
        /// <summary>
        /// Replaces the first pair with this name in place, keeping its position, or appends a new
        /// pair when there is none.
        /// </summary>
        public void Set(string name, object value)
        {
            for (int i = 0; i < Count; i++)
                if (this[i].Key == name) { this[i] = new KeyValuePair<string, object>(name, value); return; }
            Add(name, value);
        }
    }

    /// <summary>
    /// JSON text to the model and back: object = JsonObj, array = List&lt;object&gt;, string, bool,
    /// long or double, null. Reading fields is safe on null and on a value of another type.
    /// Text nested deeper than MaxDepth levels throws FormatException before it can overflow the stack.
    /// </summary>
    public static class Json
    {
        private const int MaxDepth = 512;

        public static object Field(object o, string name)
        {
            var obj = o as JsonObj;
            return obj == null ? null : obj.Get(name);
        }

        public static string Str(object o, string name) { return Field(o, name) as string; }

        /// <summary>
        /// A missing or non-array field yields a fresh empty list, so items added to it are not
        /// stored in o.
        /// </summary>
        public static List<object> Arr(object o, string name) { return Field(o, name) as List<object> ?? new List<object>(); }

        /// <summary>
        /// Only a parsed long counts: a field holding 3.0 or "3" gives null.
        /// </summary>
        public static long? Long(object o, string name)
        {
            object v = Field(o, name);
            return v is long ? (long)v : (long?)null;
        }

        // ------------------------------------------------------------ zapis

        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// The order of checks matters. Strings are written before the IEnumerable branch, and
        /// JsonObj is checked before it too, because JsonObj is a list and would otherwise be
        /// written as an array of pairs.
        /// </summary>
        private static void Write(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string) { WriteString(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            // float is widened to double. NaN and infinities have no JSON form and become null,
            // and "R" keeps enough digits to read the same value back.
            if (v is double || v is float)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d)) sb.Append("null");
                else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // Other IConvertible values, such as int and long, are written unquoted through
            // invariant-culture Convert.ToString. char is excluded, so it reaches the final
            // fallback and is written as a one-character string.
            if (v is IConvertible && !(v is char))
            {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            var obj = v as JsonObj;
            if (obj != null)
            {
                sb.Append('{');
                for (int i = 0; i < obj.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteString(sb, obj[i].Key);
                    sb.Append(':');
                    Write(sb, obj[i].Value);
                }
                sb.Append('}');
                return;
            }
            var list = v as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
                return;
            }
            WriteString(sb, v.ToString());
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ------------------------------------------------------------ odczyt

        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("JSON: brak tekstu");
            int pos = 0;
            // Nesting depth starts at 0 and grows by one for each object or array; Value checks
            // it.
            object v = Value(text, ref pos, 0);
            SkipSpace(text, ref pos);
            // Only whitespace may follow the top value, so "{} x" fails at position 3.
            if (pos != text.Length) throw Bad(pos);
            return v;
        }

        private static FormatException Bad(int pos) { return new FormatException("JSON: błąd w znaku " + pos); }

        /// <summary>
        /// Besides JSON whitespace, this also skips a byte-order mark wherever one appears between
        /// tokens.
        /// </summary>
        private static void SkipSpace(string t, ref int p)
        {
            while (p < t.Length && (t[p] == ' ' || t[p] == '\t' || t[p] == '\r' || t[p] == '\n' || t[p] == '\uFEFF')) p++;
        }

        private static object Value(string t, ref int p, int depth)
        {
            SkipSpace(t, ref p);
            // Reaching the end where a value is due, or nesting beyond MaxDepth, throws with the
            // current position.
            if (p >= t.Length || depth > MaxDepth) throw Bad(p);
            char c = t[p];
            if (c == '{')
            {
                var obj = new JsonObj();
                p++;
                SkipSpace(t, ref p);
                // Empty {} and [] are handled before the loops, because the loops require an
                // element after every comma; a trailing comma, as in [1,], fails.
                if (p < t.Length && t[p] == '}') { p++; return obj; }
                while (true)
                {
                    SkipSpace(t, ref p);
                    if (p >= t.Length || t[p] != '"') throw Bad(p);
                    string key = ReadString(t, ref p);
                    SkipSpace(t, ref p);
                    if (p >= t.Length || t[p] != ':') throw Bad(p);
                    p++;
                    // Repeated keys are all kept, and Get later returns the first.
                    obj.Add(key, Value(t, ref p, depth + 1));
                    SkipSpace(t, ref p);
                    if (p < t.Length && t[p] == ',') { p++; continue; }
                    if (p < t.Length && t[p] == '}') { p++; return obj; }
                    throw Bad(p);
                }
            }
            if (c == '[')
            {
                var list = new List<object>();
                p++;
                SkipSpace(t, ref p);
                if (p < t.Length && t[p] == ']') { p++; return list; }
                while (true)
                {
                    list.Add(Value(t, ref p, depth + 1));
                    SkipSpace(t, ref p);
                    if (p < t.Length && t[p] == ',') { p++; continue; }
                    if (p < t.Length && t[p] == ']') { p++; return list; }
                    throw Bad(p);
                }
            }
            if (c == '"') return ReadString(t, ref p);
            // Word matches only a prefix, so "trueX" reads as true and then fails on the leftover
            // X in the caller.
            if (Word(t, ref p, "true")) return true;
            if (Word(t, ref p, "false")) return false;
            if (Word(t, ref p, "null")) return null;
            return ReadNumber(t, ref p);
        }

        private static bool Word(string t, ref int p, string w)
        {
            if (string.CompareOrdinal(t, p, w, 0, w.Length) != 0) return false;
            p += w.Length;
            return true;
        }

        /// <summary>
        /// Starts with p on the opening quote and leaves it just past the closing one. Raw control
        /// characters, unknown escapes and a missing closing quote all throw.
        /// </summary>
        private static string ReadString(string t, ref int p)
        {
            var sb = new StringBuilder();
            p++;
            while (p < t.Length)
            {
                char c = t[p++];
                if (c == '"') return sb.ToString();
                if (c < ' ') throw Bad(p - 1);
                if (c != '\\') { sb.Append(c); continue; }
                if (p >= t.Length) break;
                char e = t[p++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        // Four hex digits give one UTF-16 unit, so a character outside the BMP
                        // arrives as two escapes appended one after the other.
                        if (p + 4 > t.Length || !int.TryParse(t.Substring(p, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw Bad(p);
                        sb.Append((char)code);
                        p += 4;
                        break;
                    default: throw Bad(p - 1);
                }
            }
            throw Bad(p);
        }

        private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

        /// <summary>
        /// Follows the JSON number shape: an optional minus, digits, then an optional fraction and
        /// exponent, each of which needs at least one digit.
        /// </summary>
        private static object ReadNumber(string t, ref int p)
        {
            int start = p;
            if (p < t.Length && t[p] == '-') p++;
            int digits = p;
            while (p < t.Length && IsDigit(t[p])) p++;
            if (p == digits) throw Bad(start);
            bool whole = true;
            if (p < t.Length && t[p] == '.')
            {
                whole = false;
                p++;
                int frac = p;
                while (p < t.Length && IsDigit(t[p])) p++;
                if (p == frac) throw Bad(p);
            }
            if (p < t.Length && (t[p] == 'e' || t[p] == 'E'))
            {
                whole = false;
                p++;
                if (p < t.Length && (t[p] == '+' || t[p] == '-')) p++;
                int exp = p;
                while (p < t.Length && IsDigit(t[p])) p++;
                if (p == exp) throw Bad(p);
            }
            string s = t.Substring(start, p - start);
            long l;
            // Whole numbers that fit become long, so "42" gives 42L. "4.2", "1e3" and
            // "9223372036854775808", which is too large for long, all come back as double.
            if (whole && long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            double d;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) throw Bad(start);
            return d;
        }
    }
}
