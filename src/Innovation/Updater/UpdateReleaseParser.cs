/*
 * Turns a release-list JSON array into UpdateRelease objects and can pick the newest of them.
 * Parse skips null nodes, releases marked prerelease, and tags that do not parse as a version
 * after StripTagPrefix. Each kept release maps its attachment names to download URLs. JSON that
 * TryParse rejects, or that is not an array, yields an empty list rather than an exception. Newest
 * then compares ParsedVersion among the kept releases.
 */
using System;
using System.Collections.Generic;
using Innovation.Workshop.Core;

namespace Innovation.Updater
{
    /// <summary>
    /// Gitee Release API 返回的单条发行版。
    /// </summary>
    public sealed class UpdateRelease
    {
        public string Tag = string.Empty;
        public string Version = string.Empty;
        public UpdateVersion ParsedVersion;
        public bool Prerelease;
        public string CreatedAt = string.Empty;

        // 文件名 -> 下载直链
        public readonly Dictionary<string, string> Assets = new Dictionary<string, string>();

        /// <summary>
        /// Only a present, non-empty URL counts. Names are matched with the dictionary's default
        /// comparison, which is exact and case-sensitive.
        /// </summary>
        public bool TryGetAssetUrl(string assetName, out string url)
        {
            url = null;
            if (string.IsNullOrEmpty(assetName))
            {
                return false;
            }
            return Assets.TryGetValue(assetName, out url) && !string.IsNullOrEmpty(url);
        }
    }

    /// <summary>
    /// 解析 Gitee API 的发行版列表。
    /// </summary>
    public static class UpdateReleaseParser
    {
        public const string TagPrefix = "BPIR-";
        public const string VersionPrefix = "v";

        /// <summary>
        /// 把 release 的 JSON 数组解析成列表。预发行版与无法识别的标签都会被跳过，
        /// 不会因为某一条坏数据影响其余条目。
        /// </summary>
        public static List<UpdateRelease> Parse(string json)
        {
            // Always returns a list, never null, so callers can iterate without a null check.
            List<UpdateRelease> result = new List<UpdateRelease>();
            if (string.IsNullOrEmpty(json))
            {
                return result;
            }

            object root;
            if (!JsonLite.TryParse(json, out root))
            {
                return result;
            }

            // release 接口返回的是顶层数组。
            List<object> array = JsonLite.AsArray(root);
            if (array == null)
            {
                return result;
            }

            for (int i = 0; i < array.Count; i++)
            {
                UpdateRelease release = ParseOne(JsonLite.AsObject(array[i]));
                if (release != null)
                {
                    result.Add(release);
                }
            }
            return result;
        }

        private static UpdateRelease ParseOne(Dictionary<string, object> node)
        {
            if (node == null)
            {
                return null;
            }

            bool prerelease;
            // Only an explicit true excludes a release. A prerelease field that TryGetBool cannot
            // read keeps the release.
            if (JsonLite.TryGetBool(node, "prerelease", out prerelease) && prerelease)
            {
                return null;
            }

            UpdateRelease release = new UpdateRelease();
            release.Tag = JsonLite.GetString(node, "tag_name", string.Empty);
            release.CreatedAt = JsonLite.GetString(node, "created_at", string.Empty);

            string versionText = StripTagPrefix(release.Tag);
            release.Version = versionText;
            release.ParsedVersion = UpdateVersion.ParseOrNull(versionText);
            if (release.ParsedVersion == null)
            {
                // 标签不是本应用的版本号，直接排除。
                return null;
            }

            object assetsValue;
            // Attachments without both a name and a URL are ignored. A repeated name keeps the
            // last URL.
            var assets = JsonLite.TryGet(node, "assets", out assetsValue) ? JsonLite.AsArray(assetsValue) : null;
            if (assets != null)
            {
                for (int i = 0; i < assets.Count; i++)
                {
                    var asset = JsonLite.AsObject(assets[i]);
                    if (asset == null)
                    {
                        continue;
                    }
                    string name = JsonLite.GetString(asset, "name", string.Empty);
                    string url = JsonLite.GetString(asset, "browser_download_url", string.Empty);
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(url))
                    {
                        release.Assets[name] = url;
                    }
                }
            }

            return release;
        }

        /// <summary>
        /// 去掉发行版标签前缀（<c>BPIR-</c> 或 <c>v</c>）得到版本号；
        /// 前缀后面不是数字时原样返回。
        /// </summary>
        public static string StripTagPrefix(string tag)
        {
            // Examples: "BPIR-1.2.0" and "bpir-1.2.0" give "1.2.0", and "v1.0.7" gives "1.0.7".
            // "BPIR-beta" and "version" come back unchanged apart from trimming.
            if (string.IsNullOrEmpty(tag))
            {
                return string.Empty;
            }

            string value = tag.Trim();
            if (value.StartsWith(TagPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // 先识别复合前缀：仅当其后确实是版本号时才当作发行版标签处理。
                string withoutTagPrefix = value.Substring(TagPrefix.Length);
                if (StartsWithDigit(withoutTagPrefix))
                {
                    return withoutTagPrefix;
                }
            }
            if (value.StartsWith(VersionPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string withoutVersionPrefix = value.Substring(VersionPrefix.Length);
                if (StartsWithDigit(withoutVersionPrefix))
                {
                    return withoutVersionPrefix;   // v1.0.7 -> 1.0.7
                }
            }
            return value;
        }

        private static bool StartsWithDigit(string text)
        {
            // Only the ASCII digits 0 to 9 count here.
            return !string.IsNullOrEmpty(text) && text[0] >= '0' && text[0] <= '9';
        }

        /// <summary>
        /// 返回版本号最高的发行版。
        /// </summary>
        public static UpdateRelease Newest(List<UpdateRelease> releases)
        {
            // Releases without a parsed version are skipped, and a null or empty list gives null.
            // For equal versions the earlier entry wins, because only a strictly greater version
            // replaces best.
            UpdateRelease best = null;
            if (releases == null)
            {
                return null;
            }
            for (int i = 0; i < releases.Count; i++)
            {
                UpdateRelease release = releases[i];
                if (release == null || release.ParsedVersion == null)
                {
                    continue;
                }
                if (best == null || release.ParsedVersion.CompareTo(best.ParsedVersion) > 0)
                {
                    best = release;
                }
            }
            return best;
        }
    }
}
