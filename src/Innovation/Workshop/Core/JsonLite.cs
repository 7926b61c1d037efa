/*
 * Turns JSON text into plain CLR values and gives lenient typed getters over the resulting
 * dictionaries. Parse hands the text to the mod's Json.Deserialize and rethrows
 * System.Text.Json.JsonException as FormatException. TryParse turns that exception into false,
 * while ParseObject lets it reach the caller. Every getter goes through TryGet, so a null object
 * or a null key yields the default instead of throwing. The integer getters accept either a long
 * or a whole-valued double.
 */
using System;
using System.Collections.Generic;

namespace Innovation.Workshop.Core
{
    /// <summary>
    /// 轻量 JSON 读取：对象读成 Dictionary&lt;string, object&gt;，数组读成 List&lt;object&gt;，
    /// 整数读成 long，其余数字读成 double，另有 string、bool 与 null。
    /// </summary>
    public static class JsonLite
    {
        /// <summary>解析任意 JSON 值；文本不是合法 JSON 时返回 false。</summary>
        public static bool TryParse(string json, out object value)
        {
            // The out value is cleared first, so a null input and a failed parse both leave it
            // null.
            value = null;
            if (json == null)
            {
                return false;
            }
            // Only FormatException is caught here, so any other exception from Parse still reaches
            // the caller.
            try
            {
                value = Parse(json);
                return true;
            }
            catch (FormatException)
            {
                value = null;
                return false;
            }
        }

        /// <summary>解析 JSON 对象；根节点不是对象时返回 null，文本不合法时抛出 FormatException。</summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            if (json == null)
            {
                return null;
            }
            return AsObject(Parse(json));
        }

        /// <summary>
        /// Gives null when the value is not a Dictionary&lt;string, object&gt;, including when the
        /// value itself is null.
        /// </summary>
        public static Dictionary<string, object> AsObject(object value)
        {
            return value as Dictionary<string, object>;
        }

        public static List<object> AsArray(object value)
        {
            return value as List<object>;
        }

        public static bool TryGet(Dictionary<string, object> obj, string key, out object value)
        {
            value = null;
            // Both null checks run before TryGetValue, because Dictionary rejects a null key with
            // ArgumentNullException.
            return obj != null && key != null && obj.TryGetValue(key, out value);
        }

        /// <summary>只有值确实是布尔时才返回 true。</summary>
        public static bool TryGetBool(Dictionary<string, object> obj, string key, out bool value)
        {
            object raw;
            value = false;
            // A string such as "true" or a number such as 1 is rejected; the value must already be
            // a boxed bool.
            if (!TryGet(obj, key, out raw) || !(raw is bool))
            {
                return false;
            }
            value = (bool)raw;
            return true;
        }

        /// <summary>字符串值；缺失或不是字符串时返回 <paramref name="def"/>。</summary>
        public static string GetString(Dictionary<string, object> obj, string key, string def = null)
        {
            object raw;
            // An empty string is returned as-is, but a JSON null or a number falls back to def.
            return TryGet(obj, key, out raw) && raw is string ? (string)raw : def;
        }

        public static int GetInt(Dictionary<string, object> obj, string key, int def)
        {
            long value = GetLong(obj, key, def);
            // Values outside the int range fall back to def instead of wrapping around. For
            // example, 3000000000 gives def, not a negative number.
            return value >= int.MinValue && value <= int.MaxValue ? (int)value : def;
        }

        /// <summary>整数值；缺失、不是数字或带小数时返回 <paramref name="def"/>。</summary>
        public static long GetLong(Dictionary<string, object> obj, string key, long def)
        {
            object raw;
            if (!TryGet(obj, key, out raw))
            {
                return def;
            }
            if (raw is long)
            {
                return (long)raw;
            }
            if (raw is double)
            {
                double d = (double)raw;
                // A whole-valued double such as 5.0 becomes 5, and 5.5 falls back to def. The
                // range test comes before the cast.
                if (Math.Floor(d) == d && d >= long.MinValue && d <= long.MaxValue)
                {
                    return (long)d;
                }
            }
            return def;
        }

        /// <summary>字符串数组里的字符串项；缺失或不是数组时返回空数组，从不返回 null。</summary>
        public static string[] GetStringArray(Dictionary<string, object> obj, string key)
        {
            object raw;
            List<object> array = TryGet(obj, key, out raw) ? AsArray(raw) : null;
            var result = new List<string>();
            if (array != null)
            {
                for (int i = 0; i < array.Count; i++)
                {
                    // Items that are not strings, such as numbers or nulls, are dropped. For
                    // example, ["a", 1, "b"] gives {"a", "b"}.
                    string s = array[i] as string;
                    if (s != null)
                    {
                        result.Add(s);
                    }
                }
            }
            return result.ToArray();
        }

        // 解析交给模组的 Json（System.Text.Json）：object 槽位本就读成上面这些普通值。
        private static object Parse(string json)
        {
            try
            {
                return Json.Deserialize<object>(json);
            }
            catch (System.Text.Json.JsonException e)
            {
                throw new FormatException(e.Message, e);
            }
        }
    }
}
