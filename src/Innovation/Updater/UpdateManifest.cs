/*
 * Models and parses the update manifest JSON that ships with a release. Parse rejects the whole
 * document on empty or invalid JSON, a schema other than 1 or a product mismatch. It also rejects
 * an unparseable version or a manifest with no usable platform entry. ParseAsset drops single
 * platform entries that lack a file name or hash, or whose name is not a plain file name. The
 * resulting Platforms map is then read by platform key through TryGetAsset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Innovation.Workshop.Core;

namespace Innovation.Updater
{
    public sealed class UpdateManifest
    {
        public const string FileName = "update-manifest.json";

        /// <summary>
        /// Schema starts at 1 here, but the parser reads a missing schema as 0 and rejects it.
        /// </summary>
        public int Schema = 1;
        public string Product = string.Empty;
        public string Version = string.Empty;
        public int VersionCode;
        public UpdateVersion ParsedVersion;
        public string ReleaseUrl = string.Empty;
        public string Notes = string.Empty;
        /// <summary>
        /// Keys are the platform names exactly as they appear under "platforms". Only entries that
        /// passed ParseAsset are stored.
        /// </summary>
        public readonly Dictionary<string, UpdateAssetInfo> Platforms = new Dictionary<string, UpdateAssetInfo>();

        /// <summary>
        /// An empty platform key and a stored null both return false, so a true result always comes
        /// with a non-null asset.
        /// </summary>
        public bool TryGetAsset(string platform, out UpdateAssetInfo asset)
        {
            asset = null;
            if (string.IsNullOrEmpty(platform))
            {
                return false;
            }
            return Platforms.TryGetValue(platform, out asset) && asset != null;
        }
    }

    public static class UpdateManifestParser
    {
        /// <summary>
        /// Returns null with error set on any rejection. On success it returns the manifest and
        /// error stays null.
        /// </summary>
        public static UpdateManifest Parse(string json, string expectedProduct, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(json))
            {
                error = "清单为空";
                return null;
            }

            Dictionary<string, object> root;
            try
            {
                root = JsonLite.ParseObject(json);
            }
            catch (Exception parseError)
            {
                error = "清单 JSON 解析失败：" + parseError.Message;
                return null;
            }
            if (root == null)
            {
                error = "清单根节点不是对象";
                return null;
            }

            UpdateManifest result = new UpdateManifest();
            result.Schema = JsonLite.GetInt(root, "schema", 0);
            if (result.Schema != 1)
            {
                error = "不支持的清单版本 schema=" + result.Schema;
                return null;
            }

            result.Product = JsonLite.GetString(root, "product", string.Empty);
            // The product check is skipped when expectedProduct is null or empty. Otherwise it is
            // an exact, case-sensitive match.
            if (!string.IsNullOrEmpty(expectedProduct) &&
                !string.Equals(result.Product, expectedProduct, StringComparison.Ordinal))
            {
                error = "清单产品名不匹配：" + result.Product;
                return null;
            }

            result.Version = JsonLite.GetString(root, "version", string.Empty);
            result.ParsedVersion = UpdateVersion.ParseOrNull(result.Version);
            if (result.ParsedVersion == null)
            {
                error = "清单版本号无法解析：" + result.Version;
                return null;
            }

            // versionCode, releaseUrl and notes are optional and fall back to 0 or empty strings.
            result.VersionCode = JsonLite.GetInt(root, "versionCode", 0);
            result.ReleaseUrl = JsonLite.GetString(root, "releaseUrl", string.Empty);
            result.Notes = JsonLite.GetString(root, "notes", string.Empty);

            object platformsValue;
            // A missing or non-object "platforms" node leaves Platforms empty, which then fails
            // the count check below.
            var platformsNode = JsonLite.TryGet(root, "platforms", out platformsValue) ? JsonLite.AsObject(platformsValue) : null;
            if (platformsNode != null)
            {
                foreach (KeyValuePair<string, object> item in platformsNode)
                {
                    UpdateAssetInfo asset = ParseAsset(item.Key, JsonLite.AsObject(item.Value));
                    if (asset != null)
                    {
                        // Invalid entries are skipped silently; only an empty result fails the
                        // whole manifest.
                        result.Platforms[item.Key] = asset;
                    }
                }
            }

            if (result.Platforms.Count == 0)
            {
                error = "清单里没有任何平台安装包";
                return null;
            }

            return result;
        }

        private static UpdateAssetInfo ParseAsset(string platform, Dictionary<string, object> node)
        {
            if (node == null)
            {
                return null;
            }

            // A missing size becomes 0, which the downloader and install routine treat as an
            // unknown size.
            UpdateAssetInfo asset = new UpdateAssetInfo();
            asset.Platform = platform;
            asset.AssetName = JsonLite.GetString(node, "assetName", string.Empty);
            asset.Size = JsonLite.GetLong(node, "size", 0);
            asset.Sha256 = JsonLite.GetString(node, "sha256", string.Empty);

            // 没有哈希的条目不完整，绝不退化为只按长度信任安装包。
            if (string.IsNullOrEmpty(asset.AssetName))
            {
                return null;
            }
            // 安装包名会直接拼进下载目录，只接受单纯的文件名。
            if (!IsPlainFileName(asset.AssetName))
            {
                return null;
            }
            if (string.IsNullOrEmpty(asset.Sha256))
            {
                return null;
            }
            return asset;
        }

        /// <summary>
        /// Rejects names that are blank after trimming, "." and "..", anything containing either
        /// kind of slash, and any character the platform forbids in file names. For example,
        /// "../setup.exe" and "sub\setup.exe" fail while "setup.exe" passes.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            string trimmed = name.Trim();
            if (trimmed.Length == 0 || trimmed == "." || trimmed == "..")
            {
                return false;
            }
            if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0)
            {
                return false;
            }
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }
}
