/*
 * Fills an index entry's missing contentType and bpVersion from the pack's own pack.json. The raw
 * pack.json text is cached in a local file, keyed by id@version. NeedsMeta selects packs that lack
 * either field, and Key forms the lookup key. Load and Save move the whole key-to-text table to
 * and from disk. Apply parses one text and writes into the pack object only the fields that are
 * still empty. Values the index already gave are never overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Innovation.Workshop.Core
{
    /// <summary>
    /// 索引里缺 contentType / bpVersion 的包，从它的 pack.json 补上；取回的 pack.json 按 id@version
    /// 存进本机 Workshop/pack-meta.json，下次不再联网。
    /// </summary>
    public static class PackMetaStore
    {
        public static bool NeedsMeta(WorkshopPackInfo pack)
        {
            return pack != null && (string.IsNullOrEmpty(pack.ContentType) || string.IsNullOrEmpty(pack.BpVersion));
        }

        public static string Key(WorkshopPackInfo pack)
        {
            return pack.Id + "@" + pack.Version;
        }

        /// <summary>读缓存（key → pack.json 原文）；没有或坏了返回空表。</summary>
        public static Dictionary<string, string> Load(string path)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Any failure is caught here, whether I/O or the FormatException from malformed JSON.
            // A bad cache file therefore behaves like a missing one.
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return result;
                }
                Dictionary<string, object> root = JsonLite.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                if (root != null)
                {
                    foreach (KeyValuePair<string, object> entry in root)
                    {
                        // Entries whose value is not a non-empty string are skipped rather than
                        // failing the whole load.
                        string text = entry.Value as string;
                        if (!string.IsNullOrEmpty(text))
                        {
                            result[entry.Key] = text;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Clearing makes the caller receive an empty table rather than a partial one.
                result.Clear();
            }
            return result;
        }

        /// <summary>
        /// Unlike Load, Save catches nothing, so I/O errors propagate to the caller.
        /// </summary>
        public static void Save(string path, Dictionary<string, string> cache)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, Json.Serialize(cache, true), new UTF8Encoding(false));
        }

        /// <summary>把 pack.json 里的 contentType / bpVersion 填进包缺的那一项；有改动返回 true。</summary>
        public static bool Apply(WorkshopPackInfo pack, string packJson)
        {
            if (pack == null || string.IsNullOrEmpty(packJson))
            {
                return false;
            }
            object root;
            // Malformed text or a root that is not an object returns false without throwing. This
            // differs from Load's path, which relies on catching.
            Dictionary<string, object> obj = JsonLite.TryParse(packJson, out root) ? JsonLite.AsObject(root) : null;
            if (obj == null)
            {
                return false;
            }
            bool changed = false;
            string contentType = JsonLite.GetString(obj, "contentType", null);
            if (string.IsNullOrEmpty(pack.ContentType) && !string.IsNullOrEmpty(contentType))
            {
                pack.ContentType = contentType;
                changed = true;
            }
            // Normalize trims and lowercases, so " BPSS " becomes "bpss". A missing field
            // normalizes to "" and fails the length test. Any non-empty code is taken, whether or
            // not it is one of the known variants.
            string variant = WorkshopBpVariant.Normalize(JsonLite.GetString(obj, "bpVersion", null));
            if (string.IsNullOrEmpty(pack.BpVersion) && variant.Length > 0)
            {
                pack.BpVersion = variant;
                changed = true;
            }
            return changed;
        }
    }
}
