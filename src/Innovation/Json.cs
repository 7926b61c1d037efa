/*
 * Wraps System.Text.Json with two shared option sets, compact and indented. Both include public
 * fields, leave non-ASCII text unescaped, and route every object-typed slot through
 * PlainObjectConverter. Reading always uses the compact set, since indentation only affects
 * writing. The converter turns untyped JSON into nested plain values recursively, and writes
 * object slots by their runtime type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Innovation
{
    /// <summary>
    /// 模组的 JSON 读写：公共字段与属性都参与；object 的值读成 string、long、double、bool、
    /// Dictionary&lt;string, object&gt; 与 List&lt;object&gt;。
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Each option set is built once and reused for every call, because System.Text.Json caches
        /// type metadata per options instance.
        /// </summary>
        private static readonly JsonSerializerOptions s_compact = CreateOptions(false);
        private static readonly JsonSerializerOptions s_pretty = CreateOptions(true);

        public static string Serialize<T>(T value, bool pretty = false)
        {
            return JsonSerializer.Serialize(value, pretty ? s_pretty : s_compact);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, s_compact);
        }

        private static JsonSerializerOptions CreateOptions(bool pretty)
        {
            var options = new JsonSerializerOptions
            {
                IncludeFields = true,
                WriteIndented = pretty,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            options.Converters.Add(new PlainObjectConverter());
            return options;
        }

        /// <summary>把 object 槽位读成普通值，而不是 JsonElement。</summary>
        private sealed class PlainObjectConverter : JsonConverter<object>
        {
            public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.String: return reader.GetString();
                    case JsonTokenType.True: return true;
                    case JsonTokenType.False: return false;
                    case JsonTokenType.Null: return null;
                    case JsonTokenType.Number:
                        long l;
                        // Integers that fit in 64 bits become long and all other numbers become
                        // double. For example, 42 gives 42L, while 1.5 and 1e30 give doubles.
                        return reader.TryGetInt64(out l) ? (object)l : reader.GetDouble();
                    case JsonTokenType.StartArray:
                        var list = new List<object>();
                        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray) list.Add(Read(ref reader, typeof(object), options));
                        return list;
                    default:
                        var dict = new Dictionary<string, object>();
                        // This branch handles StartObject. Each pass reads a property name, steps
                        // to its value and reads the value recursively; a repeated key keeps its
                        // last value.
                        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                        {
                            string key = reader.GetString();
                            reader.Read();
                            dict[key] = Read(ref reader, typeof(object), options);
                        }
                        return dict;
                }
            }

            public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
            {
                // A bare new object() is written as {} because serializing it by its runtime type
                // would hand it straight back to this converter.
                if (value == null) writer.WriteNullValue();
                else if (value.GetType() == typeof(object)) { writer.WriteStartObject(); writer.WriteEndObject(); }
                else JsonSerializer.Serialize(writer, value, value.GetType(), options);
            }
        }
    }
}
