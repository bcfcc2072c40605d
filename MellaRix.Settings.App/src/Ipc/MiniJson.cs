/*
 * Parsing is recursive descent. ReadValue picks a reader by the first non-space character, each
 * reader moves the shared index past what it consumed, and Parse then requires that only
 * whitespace remains. Serialize hands the value to Write, which dispatches on the runtime type,
 * recurses into dictionaries and enumerables and escapes text through WriteString. Each parse
 * error names the character offset where reading stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MellaRix.Settings.App.Ipc
{
    /// <summary>
    /// The JSON of the settings pipe and its side files. Parse gives objects as
    /// Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, integers as long, other
    /// numbers as double, plus bool, string and null; malformed text throws FormatException.
    /// </summary>
    internal static class MiniJson
    {
        internal static object Parse(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            int index = 0;
            object value = ReadValue(json, ref index);
            SkipSpace(json, ref index);
            // Content after the first value is rejected; for "1 2", ReadValue stops at 1,
            // SkipSpace moves to 2, and 2 is not the length 3, so it throws at offset 2.
            if (index != json.Length) throw Invalid(index);
            return value;
        }

        internal static string Serialize(object value)
        {
            var builder = new StringBuilder();
            Write(builder, value);
            return builder.ToString();
        }

        private static object ReadValue(string json, ref int index)
        {
            SkipSpace(json, ref index);
            if (index >= json.Length) throw Invalid(index);
            char c = json[index];
            if (c == '{') return ReadObject(json, ref index);
            if (c == '[') return ReadArray(json, ref index);
            if (c == '"') return ReadString(json, ref index);
            if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber(json, ref index);
            if (Literal(json, ref index, "true")) return true;
            if (Literal(json, ref index, "false")) return false;
            if (Literal(json, ref index, "null")) return null;
            throw Invalid(index);
        }

        private static Dictionary<string, object> ReadObject(string json, ref int index)
        {
            // Keys compare ordinally, so "a" and "A" are separate entries.
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            index++;
            SkipSpace(json, ref index);
            // An empty object returns at once. Otherwise the loop requires a quoted key after
            // every comma, so {"a":1,} fails at the closing brace.
            if (index < json.Length && json[index] == '}') { index++; return result; }
            while (true)
            {
                SkipSpace(json, ref index);
                if (index >= json.Length || json[index] != '"') throw Invalid(index);
                string key = ReadString(json, ref index);
                SkipSpace(json, ref index);
                if (index >= json.Length || json[index] != ':') throw Invalid(index);
                index++;
                // A repeated key keeps its last value.
                result[key] = ReadValue(json, ref index);
                SkipSpace(json, ref index);
                if (index < json.Length && json[index] == ',') { index++; continue; }
                if (index < json.Length && json[index] == '}') { index++; return result; }
                throw Invalid(index);
            }
        }

        private static List<object> ReadArray(string json, ref int index)
        {
            var result = new List<object>();
            index++;
            SkipSpace(json, ref index);
            // An empty array returns at once; a trailing comma fails because ReadValue then meets
            // ']' and matches no reader or literal.
            if (index < json.Length && json[index] == ']') { index++; return result; }
            while (true)
            {
                result.Add(ReadValue(json, ref index));
                SkipSpace(json, ref index);
                if (index < json.Length && json[index] == ',') { index++; continue; }
                if (index < json.Length && json[index] == ']') { index++; return result; }
                throw Invalid(index);
            }
        }

        private static string ReadString(string json, ref int index)
        {
            var builder = new StringBuilder();
            // Skips the opening quote; on return the index is just past the closing quote.
            index++;
            while (index < json.Length)
            {
                char c = json[index++];
                if (c == '"') return builder.ToString();
                // Raw characters below space are refused, so a literal newline inside a string
                // throws at its own offset.
                if (c < ' ') throw Invalid(index - 1);
                if (c != '\\') { builder.Append(c); continue; }
                // A backslash as the final character breaks out to the unterminated-string error.
                if (index >= json.Length) break;
                char escape = json[index++];
                switch (escape)
                {
                    case '"': builder.Append('"'); break;
                    case '\\': builder.Append('\\'); break;
                    case '/': builder.Append('/'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'u':
                        // The escape needs exactly four hex digits, in either letter case. Each
                        // escape becomes one UTF-16 char, so a surrogate pair written as two
                        // escapes is rebuilt from both halves.
                        if (index + 4 > json.Length ||
                            !ushort.TryParse(json.Substring(index, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ushort code))
                            throw Invalid(index);
                        builder.Append((char)code);
                        index += 4;
                        break;
                    default: throw Invalid(index - 1);
                }
            }
            // Reached when the text ends before a closing quote.
            throw Invalid(index);
        }

        private static object ReadNumber(string json, ref int index)
        {
            int start = index;
            bool integral = true;
            // The scan is loose: digits, '.', 'e', 'E', '+' and '-' are taken in any order and
            // left to the TryParse calls to validate. For example, "1-2" is consumed whole and
            // then fails, and leading zeros as in 007 parse as 7.
            if (json[index] == '-') index++;
            while (index < json.Length)
            {
                char c = json[index];
                if (c >= '0' && c <= '9') { index++; continue; }
                if (c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-') { integral = false; index++; continue; }
                break;
            }
            string text = json.Substring(start, index - start);
            // An integer too large for long falls back to double, like any other number.
            if (integral && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long whole)) return whole;
            // Text that neither parse accepts, such as "1.2.3" or a lone "-", throws at the
            // number's start.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)) return real;
            throw Invalid(start);
        }

        private static bool Literal(string json, ref int index, string literal)
        {
            // Compares exactly the literal's length from index, so "trueX" matches "true" and
            // leaves X for the caller to reject, while a truncated "tru" at the end fails every
            // literal and ReadValue throws.
            if (string.CompareOrdinal(json, index, literal, 0, literal.Length) != 0) return false;
            index += literal.Length;
            return true;
        }

        /// <summary>
        /// Only space, tab, CR and LF are skipped; any other whitespace character is a parse error
        /// where it appears.
        /// </summary>
        private static void SkipSpace(string json, ref int index)
        {
            while (index < json.Length && (json[index] == ' ' || json[index] == '\t' || json[index] == '\r' || json[index] == '\n')) index++;
        }

        private static FormatException Invalid(int index)
        {
            return new FormatException("invalid JSON at " + index.ToString(CultureInfo.InvariantCulture));
        }

        private static void Write(StringBuilder builder, object value)
        {
            switch (value)
            {
                case null: builder.Append("null"); break;
                case string text: WriteString(builder, text); break;
                case bool flag: builder.Append(flag ? "true" : "false"); break;
                case char c: WriteString(builder, c.ToString()); break;
                // Format "R" writes a double that reads back to the same value, and the invariant
                // culture keeps '.' as the decimal separator.
                case double real: builder.Append(real.ToString("R", CultureInfo.InvariantCulture)); break;
                case float single: builder.Append(single.ToString("R", CultureInfo.InvariantCulture)); break;
                // Dictionaries are matched before IEnumerable because a dictionary is also
                // enumerable and would otherwise be written as an array of pairs; strings are
                // matched earlier for the same reason.
                case IDictionary<string, object> map:
                    builder.Append('{');
                    bool first = true;
                    foreach (var pair in map)
                    {
                        if (!first) builder.Append(',');
                        first = false;
                        WriteString(builder, pair.Key);
                        builder.Append(':');
                        Write(builder, pair.Value);
                    }
                    builder.Append('}');
                    break;
                case IEnumerable items:
                    builder.Append('[');
                    bool firstItem = true;
                    foreach (object item in items)
                    {
                        if (!firstItem) builder.Append(',');
                        firstItem = false;
                        Write(builder, item);
                    }
                    builder.Append(']');
                    break;
                // Remaining numeric types such as int, long and decimal are written with the
                // invariant culture. Enums and DateTime are excluded, so they fall to the default
                // case and become quoted ToString text.
                case IFormattable number when !(value is Enum) && !(value is DateTime):
                    builder.Append(number.ToString(null, CultureInfo.InvariantCulture));
                    break;
                // Any other object is written as its ToString result in quotes.
                default: WriteString(builder, value.ToString()); break;
            }
        }

        private static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else builder.Append(c);
                        break;
                }
            }
            builder.Append('"');
        }
    }
}
