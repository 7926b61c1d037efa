/*
 * Supplies the small amount of JSON handling the Gitee client relies on. Quote and SerializeObject
 * write JSON text. The ReadString readers find a key by scanning for its quoted name followed by a
 * colon and a string value, without building a document tree. ReadStringInScope first narrows the
 * search to one nested object by matching braces. The readers return null when a key or a string
 * value cannot be found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Innovation.Workshop.Publishing
{
    /// <summary>
    /// 围绕 Gitee API 响应体的 JSON 读写：成对编解码器 + 按键取值。
    /// </summary>
    internal static class GiteeJson
    {
        internal static string Quote(string value)
        {
            // Null becomes the bare literal null, so a missing value is sent as JSON null rather
            // than as an empty string.
            if (value == null) return "null";
            var sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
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
            return sb.ToString();
        }

        /// <summary>取顶层字符串字段。没有就返回 null，不抛异常。</summary>
        internal static string ReadString(string json, string key)
        {
            // The search covers the whole text from the start, and the moved cursor is thrown
            // away.
            int cursor = 0;
            return ReadString(json, key, ref cursor);
        }

        /// <summary>
        /// 从游标处开始取字符串字段值，并把游标移到该字符串的起始引号处；
        /// 没找到时游标移到末尾并返回 null。
        /// </summary>
        internal static string ReadString(string json, string key, ref int cursor)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            string needle = "\"" + key + "\"";
            int searchFrom = Math.Max(0, cursor);
            int at = json.IndexOf(needle, searchFrom, StringComparison.Ordinal);
            // Occurrences not followed by ':' and a string are skipped. Example: in
            // {"name":"sha","sha":"abc"} the first "sha" is a value followed by ',', so the loop
            // moves on and returns "abc"; "sha":5 would also be skipped.
            while (at >= 0)
            {
                int after = at + needle.Length;
                int i = SkipWhitespace(json, after);
                if (i < json.Length && json[i] == ':')
                {
                    i = SkipWhitespace(json, i + 1);
                    if (i < json.Length && json[i] == '"')
                    {
                        string value = ReadQuoted(json, i);
                        cursor = i; // 字符串的起始引号，不是末尾引号
                        return value;
                    }
                }
                // Searches again just past the key that failed to match.
                at = json.IndexOf(needle, after, StringComparison.Ordinal);
            }
            cursor = json.Length;
            return null;
        }

        /// <summary>
        /// 在 scopeKey 对应的对象内部取字段，避免同名键拿错值。做法：先按 "\"scopeKey\""
        /// 找到作用域起点，再用花括号配平把作用域范围切出来，然后按键取值。
        /// </summary>
        internal static string ReadStringInScope(string json, string scopeKey, string key)
        {
            // Example: in {"name":"main","commit":{"sha":"abc"}} the slice is {"sha":"abc"}, so
            // the lookup returns "abc" even if another "sha" appears elsewhere.
            int objectStart = FindObjectStart(json, scopeKey);
            if (objectStart < 0) return null;

            int objectEnd = FindObjectEnd(json, objectStart);
            if (objectEnd < 0) return null;

            string body = json.Substring(objectStart, objectEnd - objectStart + 1);
            return ReadString(body, key);
        }

        static int FindObjectStart(string json, string scopeKey)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(scopeKey)) return -1;
            string needle = "\"" + scopeKey + "\"";
            int at = json.IndexOf(needle, StringComparison.Ordinal);
            while (at >= 0)
            {
                int i = SkipWhitespace(json, at + needle.Length);
                if (i < json.Length && json[i] == ':')
                {
                    i = SkipWhitespace(json, i + 1);
                    // Only a key whose value is an object counts; "commit":"x" is passed over and
                    // the search continues.
                    if (i < json.Length && json[i] == '{') return i;
                }
                at = json.IndexOf(needle, at + needle.Length, StringComparison.Ordinal);
            }
            return -1;
        }

        /// <summary>找到 {...} 的配对右花括号下标；objectStart 必须指向 '{'。</summary>
        static int FindObjectEnd(string json, int objectStart)
        {
            if (objectStart < 0 || objectStart >= json.Length || json[objectStart] != '{') return -1;
            int depth = 0;
            bool inString = false;
            for (int i = objectStart; i < json.Length; i++)
            {
                char c = json[i];
                // Braces inside strings are ignored, and a backslash skips the next character so
                // an escaped quote does not end the string. Example: {"a":"}"} returns the index
                // of the final brace.
                if (inString)
                {
                    if (c == '\\') { i++; continue; }      // 跳过转义的下一个字符
                    if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                if (c == '{') depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            // Unbalanced input yields -1, which ReadStringInScope turns into null.
            return -1;
        }

        /// <summary>把字典序列化成 JSON 对象。</summary>
        internal static string SerializeObject(Dictionary<string, object> obj)
        {
            // A null dictionary is written as an empty object.
            if (obj == null) return "{}";
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in obj)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Quote(kv.Key)).Append(':').Append(SerializeValue(kv.Value));
            }
            sb.Append('}');
            return sb.ToString();
        }

        static string SerializeValue(object value)
        {
            if (value == null) return "null";
            // Strings are tested before IEnumerable, because a string is itself enumerable and
            // would otherwise come out as an array of characters.
            if (value is string s) return Quote(s);
            if (value is bool b) return b ? "true" : "false";
            // Dictionaries are tested before IEnumerable too, or they would be written as an array
            // rather than an object.
            if (value is Dictionary<string, object> d) return SerializeObject(d);
            if (value is IEnumerable list)
            {
                var sb = new StringBuilder("[");
                bool first = true;
                foreach (var item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(SerializeValue(item));
                }
                sb.Append(']');
                return sb.ToString();
            }
            // Numbers use the invariant culture, so 1.5 is written as "1.5", not "1,5"; any other
            // type appears unquoted as its string form.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------ 底层扫描

        static int SkipWhitespace(string json, int index)
        {
            // Skips exactly the four characters JSON treats as whitespace.
            while (index < json.Length && (json[index] == ' ' || json[index] == '\t'
                   || json[index] == '\n' || json[index] == '\r')) index++;
            return index;
        }

        /// <summary>
        /// 从 quoteIndex（起始引号）开始读，返回字符串内容。
        /// 字符串没闭合就返回 null。
        /// </summary>
        static string ReadQuoted(string json, int quoteIndex)
        {
            var sb = new StringBuilder();
            int i = quoteIndex + 1;
            while (i < json.Length)
            {
                char c = json[i];
                // A backslash that is the last character is not treated as an escape; it is
                // appended as an ordinary character.
                if (c == '\\' && i + 1 < json.Length)
                {
                    char e = json[i + 1];
                    switch (e)
                    {
                        case 'n':  sb.Append('\n'); break;
                        case 'r':  sb.Append('\r'); break;
                        case 't':  sb.Append('\t'); break;
                        case 'b':  sb.Append('\b'); break;
                        case 'f':  sb.Append('\f'); break;
                        case 'u':
                            if (i + 5 < json.Length &&
                                int.TryParse(json.Substring(i + 2, 4), NumberStyles.HexNumber,
                                             CultureInfo.InvariantCulture, out int code))
                            {
                                sb.Append((char)code);
                                i += 4;
                            }
                            break;
                        // Covers \", \\ and \/ by appending the escaped character itself.
                        default: sb.Append(e); break;
                    }
                    i += 2;
                    continue;
                }
                if (c == '"')
                {
                    return sb.ToString();
                }
                sb.Append(c);
                i++;
            }
            // A string with no closing quote gives null.
            return null;
        }
    }
}
