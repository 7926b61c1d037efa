/*
 * Stores the last successful update-check result as a small hand-written JSON file under the
 * updater root and rebuilds an UpdateCheckResult from it. UpdateChecker calls TryLoad before any
 * network request and Save after each successful check, so a hit skips both the release-list
 * request and the manifest request. TryLoad returns a result only when schema, timestamp, platform
 * and local version all agree and, for an update, the fields needed to download and verify are
 * present; anything else yields null and the caller does a real check. Save and TryLoad must use
 * the same key names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Innovation.Workshop.Core;

namespace Innovation.Updater
{
    /// <summary>
    /// 检查更新结果的本地短缓存，文件名为 check-cache.json。
    ///
    /// 30 分钟 TTL、平台和本地版本任一不匹配即视为未命中；任何读取或写入异常
    /// 都吞掉，不影响调用方。
    /// </summary>
    public static class UpdateCache
    {
        public const string FileName = "check-cache.json";
        /// <summary>
        /// Written as the schema field. TryLoad accepts only an exact match, so changing this value
        /// makes every older file miss.
        /// </summary>
        private const int Schema = 1;

        /// <summary>
        /// Rebuilt from UpdatePaths.Root on each access. Callers check HasDataRoot before using it.
        /// </summary>
        private static string CachePath
        {
            get { return UpdatePaths.Combine(UpdatePaths.Root, FileName); }
        }

        /// <summary>命中有效且语义一致的缓存时合成结果，否则返回 null。</summary>
        public static UpdateCheckResult TryLoad(string localVersion, string platform)
        {
            try
            {
                // Without a data root or a platform key there is nothing to compare against, so
                // the cache is treated as empty.
                if (!UpdatePaths.HasDataRoot || string.IsNullOrEmpty(platform))
                {
                    return null;
                }
                string path = CachePath;
                if (!File.Exists(path))
                {
                    return null;
                }
                // A null from ParseObject counts as a miss. Any exception from reading or parsing
                // reaches the catch at the end and is also a miss.
                Dictionary<string, object> root = JsonLite.ParseObject(File.ReadAllText(path));
                if (root == null)
                {
                    return null;
                }
                if (JsonLite.GetInt(root, "schema", 0) != Schema)
                {
                    return null;
                }
                long savedAt = JsonLite.GetLong(root, "savedAt", 0);
                long now = NowSeconds();
                // A zero, negative or future timestamp is rejected, so a clock set backwards
                // cannot keep an old entry alive.
                if (savedAt <= 0 || savedAt > now)
                {
                    return null;
                }
                // Example with the 1800-second TTL: an entry saved at second 1000 still hits at
                // 2800 (age 1800, not greater) and misses at 2801.
                if (now - savedAt > UpdateConfig.CheckCacheTtlSeconds)
                {
                    return null;
                }
                if (!string.Equals(JsonLite.GetString(root, "platform", string.Empty), platform, StringComparison.Ordinal))
                {
                    return null;
                }
                // A null local version is compared as empty, the same way Save writes it. After
                // the app itself is updated the version differs, so the older entry is ignored.
                if (!string.Equals(JsonLite.GetString(root, "localVersion", string.Empty), localVersion ?? string.Empty, StringComparison.Ordinal))
                {
                    return null;
                }

                // The cached fields are rebuilt into a result shaped like the one UpdateChecker
                // produces. It is always marked successful, because Save never writes a failed
                // result.
                var result = new UpdateCheckResult();
                result.LocalVersion = localVersion ?? string.Empty;
                result.Success = true;
                result.Message = JsonLite.GetString(root, "message", string.Empty);
                string remote = JsonLite.GetString(root, "remoteVersion", string.Empty);
                result.RemoteVersion = remote;
                bool hasUpdate;
                if (!JsonLite.TryGetBool(root, "hasUpdate", out hasUpdate))
                {
                    // hasUpdate 缺失或不是布尔值视为未知格式，强制重新检查。
                    return null;
                }
                // A no-update entry needs nothing more. An empty saved message gets the same
                // up-to-date wording the checker uses.
                if (!hasUpdate)
                {
                    if (string.IsNullOrEmpty(result.Message))
                    {
                        result.Message = "已是最新版本";
                    }
                    return result;
                }

                string assetName = JsonLite.GetString(root, "assetName", string.Empty);
                string downloadUrl = JsonLite.GetString(root, "downloadUrl", string.Empty);
                string sha = JsonLite.GetString(root, "assetSha256", string.Empty);
                // An update entry is usable only if it can be downloaded and verified. A missing
                // asset name, URL or hash therefore forces a fresh check.
                if (string.IsNullOrEmpty(assetName) || string.IsNullOrEmpty(downloadUrl) || string.IsNullOrEmpty(sha))
                {
                    return null;
                }
                // The remote version must parse, because the rebuilt manifest and release both
                // store the parsed form.
                UpdateVersion parsed = UpdateVersion.ParseOrNull(remote);
                if (parsed == null)
                {
                    return null;
                }
                // The rebuilt manifest and release are minimal. Only this platform's asset and its
                // single download URL are restored, so a cached result holds no other platforms or
                // assets.
                var manifest = new UpdateManifest();
                manifest.Version = remote;
                manifest.ParsedVersion = parsed;
                manifest.ReleaseUrl = JsonLite.GetString(root, "releaseUrl", string.Empty);
                manifest.Notes = JsonLite.GetString(root, "notes", string.Empty);
                var asset = new UpdateAssetInfo();
                asset.Platform = platform;
                asset.AssetName = assetName;
                // A missing assetSize reads as 0, which UpdateAssetInfo.Matches treats as "skip
                // the size check".
                asset.Size = JsonLite.GetLong(root, "assetSize", 0);
                asset.Sha256 = sha;
                asset.DownloadUrl = downloadUrl;
                manifest.Platforms[platform] = asset;
                var release = new UpdateRelease();
                // The tag is not read from the file. It is rebuilt as the Product constant, a
                // hyphen and the remote version.
                release.Tag = UpdateConfig.Product + "-" + remote;
                release.Version = remote;
                release.ParsedVersion = parsed;
                release.Assets[assetName] = downloadUrl;
                result.Release = release;
                result.Manifest = manifest;
                result.Asset = asset;
                result.HasUpdate = true;
                if (string.IsNullOrEmpty(result.Message))
                {
                    result.Message = "发现新版本 " + remote;
                }
                return result;
            }
            catch (Exception)
            {
                // Any failure counts as a miss, so the caller simply performs a real check.
                return null;
            }
        }

        /// <summary>保存一次成功的检查结果；任何写盘失败都只吞掉异常。</summary>
        public static void Save(UpdateCheckResult result, string localVersion, string platform)
        {
            try
            {
                // Failed results are never written. This is what lets TryLoad mark every hit as
                // successful.
                if (result == null || !result.Success)
                {
                    return;
                }
                if (!UpdatePaths.HasDataRoot || string.IsNullOrEmpty(platform))
                {
                    return;
                }
                // A no-update result stores empty asset and manifest fields. An update result that
                // lacks either object is not saved, since TryLoad would reject its empty fields
                // anyway.
                UpdateAssetInfo asset = result.HasUpdate ? result.Asset : null;
                UpdateManifest manifest = result.HasUpdate ? result.Manifest : null;
                if (result.HasUpdate && (asset == null || manifest == null))
                {
                    return;
                }
                // The JSON is built by hand: strings go through Quote, while numbers and booleans
                // are written raw. Each key here must match the one TryLoad reads.
                var sb = new StringBuilder(512);
                sb.Append("{\"schema\":").Append(Schema);
                // savedAt comes from NowSeconds, the same clock TryLoad uses for its age check.
                sb.Append(",\"savedAt\":").Append(NowSeconds());
                sb.Append(",\"platform\":").Append(Quote(platform));
                sb.Append(",\"localVersion\":").Append(Quote(localVersion ?? string.Empty));
                sb.Append(",\"hasUpdate\":").Append(result.HasUpdate ? "true" : "false");
                sb.Append(",\"message\":").Append(Quote(result.Message ?? string.Empty));
                sb.Append(",\"remoteVersion\":").Append(Quote(result.RemoteVersion ?? string.Empty));
                sb.Append(",\"releaseUrl\":").Append(Quote(manifest != null ? manifest.ReleaseUrl ?? string.Empty : string.Empty));
                sb.Append(",\"notes\":").Append(Quote(manifest != null ? manifest.Notes ?? string.Empty : string.Empty));
                sb.Append(",\"assetName\":").Append(Quote(asset != null ? asset.AssetName ?? string.Empty : string.Empty));
                sb.Append(",\"assetSize\":").Append(asset == null ? 0L : asset.Size);
                sb.Append(",\"assetSha256\":").Append(Quote(asset != null ? asset.Sha256 ?? string.Empty : string.Empty));
                sb.Append(",\"downloadUrl\":").Append(Quote(asset != null ? asset.DownloadUrl ?? string.Empty : string.Empty));
                sb.Append('}');

                // The directory is created only after the text is built. If it cannot be created,
                // the save is silently dropped.
                if (!UpdatePaths.EnsureDirectory(UpdatePaths.Root))
                {
                    return;
                }
                // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with
                // the opening brace.
                File.WriteAllText(CachePath, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>删除缓存；吞掉异常。</summary>
        public static void Clear()
        {
            // Deleting the file makes the next TryLoad miss. A missing file or data root makes
            // this a no-op, and errors are swallowed.
            try
            {
                if (UpdatePaths.HasDataRoot && File.Exists(CachePath))
                {
                    File.Delete(CachePath);
                }
            }
            catch (Exception)
            {
            }
        }

        private static long NowSeconds()
        {
            // Returns whole seconds since the Unix epoch in UTC. The cast truncates, so 1.9
            // seconds becomes 1.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static string Quote(string value)
        {
            string s = value ?? string.Empty;
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    default:
                        if (c < 32)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
