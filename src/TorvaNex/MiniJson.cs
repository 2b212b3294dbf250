/*
 * Parses JSON text by recursive descent over one index passed by ref. Parse calls Value, which
 * looks at the next non-space character and either hands off to Obj, Arr or Str, matches the
 * literals true, false and null, or reads a number. Obj and Arr call Value for each member or
 * element and End for each separator. Every helper leaves the index just past what it consumed,
 * and Parse then rejects anything but whitespace after the first value. The Get helpers read the
 * parsed tree without throwing and give null wherever its shape does not match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorvaNex
{
    // Just enough JSON for the controller's messages: objects are Dictionary<string, object>,
    // arrays List<object>, numbers double, and true/false/null their own values. Bad text throws
    // FormatException.
    internal static class MiniJson
    {
        public static object Parse(string json)
        {
            // Null text is treated as empty, so it throws Unexpected end of text rather than a
            // NullReferenceException.
            json = json ?? "";
            int i = 0;
            object v = Value(json, ref i);
            SkipWhite(json, ref i);
            if (i != json.Length) throw new FormatException("Unexpected text at " + i);
            return v;
        }

        /// <summary>
        /// Both casts give null rather than throwing when the value has another type.
        /// </summary>
        public static Dictionary<string, object> AsObject(object o) { return o as Dictionary<string, object>; }

        public static List<object> AsArray(object o) { return o as List<object>; }

        // The member's value, or null when o is no object or has no such member.
        public static object Get(object o, string key)
        {
            Dictionary<string, object> d = AsObject(o);
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Also null when the member exists but is not a string, for example a number, which is
        /// held as a double.
        /// </summary>
        public static string GetString(object o, string key) { return Get(o, key) as string; }

        public static List<object> GetArray(object o, string key) { return AsArray(Get(o, key)); }

        private static void SkipWhite(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object Value(string s, ref int i)
        {
            SkipWhite(s, ref i);
            if (i >= s.Length) throw new FormatException("Unexpected end of text");
            char c = s[i];
            if (c == '{') return Obj(s, ref i);
            if (c == '[') return Arr(s, ref i);
            if (c == '"') return Str(s, ref i);
            // Word compares ordinally from i and advances only on a match. It does not look at
            // what follows, so trueX yields true here and then fails at X in the caller.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // A number is the longest run of sign, digit, point and exponent characters, checked
            // by double.TryParse with the invariant culture. So 1.5e3 gives 1500, a run like 1-2
            // fails the parse, and any other character leaves the run empty and throws.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double d;
            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new FormatException("Unexpected character at " + start);
            return d;
        }

        private static bool Word(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        private static Dictionary<string, object> Obj(string s, ref int i)
        {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.Ordinal);
            // Steps over the opening brace that Value saw. The empty object is handled first so
            // that the loop can demand a member name.
            i++;
            SkipWhite(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return d; }
            while (true)
            {
                SkipWhite(s, ref i);
                if (i >= s.Length || s[i] != '"') throw new FormatException("Expected a member name at " + i);
                string key = Str(s, ref i);
                SkipWhite(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException("Expected ':' at " + i);
                i++;
                // The indexer means a repeated member name keeps its last value; keys are compared
                // ordinally, so names are case-sensitive.
                d[key] = Value(s, ref i);
                // A trailing comma, as in {"a":1,}, fails with Expected a member name because
                // after the comma the loop again requires a quote.
                if (End(s, ref i, '}')) return d;
            }
        }

        private static List<object> Arr(string s, ref int i)
        {
            List<object> l = new List<object>();
            i++;
            SkipWhite(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return l; }
            while (true)
            {
                // A trailing comma, as in [1,], fails in Value at the closing bracket with
                // Unexpected character.
                l.Add(Value(s, ref i));
                if (End(s, ref i, ']')) return l;
            }
        }

        // After a member or element: true at the closing bracket, false at a comma.
        private static bool End(string s, ref int i, char close)
        {
            SkipWhite(s, ref i);
            if (i < s.Length && s[i] == close) { i++; return true; }
            if (i < s.Length && s[i] == ',') { i++; return false; }
            throw new FormatException("Expected ',' or '" + close + "' at " + i);
        }

        private static string Str(string s, ref int i)
        {
            StringBuilder b = new StringBuilder();
            // Starts after the opening quote and returns with i just past the closing one;
            // unescaped characters, control characters included, are copied as they are.
            i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                // A backslash at the very end of the text leaves the loop and ends in the
                // Unterminated string error.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 't': b.Append('\t'); break;
                    case 'r': b.Append('\r'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("Short \\u escape at " + i);
                        // Four hex digits give one UTF-16 code unit, so a surrogate pair needs two
                        // escapes in a row; a non-hex digit makes int.Parse throw FormatException.
                        b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Any other escaped character stands for itself, which covers an escaped
                    // quote, backslash or slash.
                    default: b.Append(e); break;
                }
            }
            throw new FormatException("Unterminated string");
        }
    }
}
