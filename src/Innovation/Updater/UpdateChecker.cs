/*
 * Runs one update check as a Unity coroutine and hands its UpdateCheckResult to onDone. It first
 * tries UpdateCache. On a miss it fetches the release list, lets UpdateSelector pick a candidate
 * above the local version, downloads that release's manifest asset, parses it, and resolves this
 * platform's package. Every exit after the cache step goes through Done, which saves successful
 * results before calling back. Success means the check completed, not that an update exists;
 * HasUpdate is set only on the last path, where both manifest and asset are resolved.
 */
using System.Collections;
using System.Collections.Generic;
using Innovation.Workshop.Core;

namespace Innovation.Updater
{
    /// <summary>
    /// 检查更新：请求发行版列表和更新清单并选出本平台安装包，成功结果写入检查缓存。
    /// </summary>
    public static class UpdateChecker
    {
        public static IEnumerator Check(string localVersion, string platform, System.Action<UpdateCheckResult> onDone)
        {
            var result = new UpdateCheckResult();
            result.LocalVersion = localVersion;
            // local stays null when the version string does not parse. A null local skips the
            // manifest-version comparison further down.
            UpdateVersion local = UpdateVersion.ParseOrNull(localVersion);

            // check-cache.json 覆盖 TTL 内的重复请求；无效或过期静默丢弃。
            UpdateCheckResult cached = UpdateCache.TryLoad(localVersion, platform);
            if (cached != null)
            {
                UnityEngine.Debug.Log("[更新] 命中上次检查结果（" + (UpdateConfig.CheckCacheTtlSeconds / 60) + " 分钟内不重复请求）：" + cached.Message);
                if (onDone != null)
                {
                    onDone(cached);
                }
                // A cache hit ends the run without calling Done. The entry is not rewritten, so
                // its original timestamp keeps counting toward the TTL.
                yield break;
            }

            string releasesJson = null;
            string error = null;
            // Yielding the nested enumerator makes the coroutine wait for the request to finish.
            // The callbacks fill either releasesJson or error.
            yield return UpdateHttp.GetText(
                UpdateConfig.ReleasesUrl,
                UpdateConfig.CheckTimeoutSeconds,
                delegate (string text) { releasesJson = text; },
                delegate (string message) { error = message; });
            // A null body counts as a network failure. Success stays false, so Done will not cache
            // this result.
            if (releasesJson == null)
            {
                result.Message = "检查更新失败：" + (error ?? "未知错误");
                Done(onDone, result, localVersion, platform);
                yield break;
            }

            object root;
            // The text is parsed here only to confirm it is a JSON array. UpdateReleaseParser then
            // parses it again into releases.
            if (!JsonLite.TryParse(releasesJson, out root) || JsonLite.AsArray(root) == null)
            {
                result.Message = "检查更新失败：发行版列表格式无效";
                Done(onDone, result, localVersion, platform);
                yield break;
            }
            List<UpdateRelease> releases = UpdateReleaseParser.Parse(releasesJson);
            // An empty list still counts as a completed check, so this result is cached like an
            // up-to-date answer.
            if (releases.Count == 0)
            {
                result.Success = true;
                result.Message = "没有可用的发行版";
                Done(onDone, result, localVersion, platform);
                yield break;
            }

            UpdateRelease candidate = UpdateSelector.PickCandidate(releases, local, platform, out _);
            if (candidate == null)
            {
                result.Success = true;
                // With no candidate, NewestAbove tells apart "truly up to date" from "a newer
                // release exists but was skipped", and the message says which.
                UpdateRelease newest = UpdateSelector.NewestAbove(releases, local);
                result.Message = newest == null
                    ? "已是最新版本"
                    : "版本 " + newest.Version + " 缺少更新清单或安装包，已跳过";
                UnityEngine.Debug.Log("[更新] " + result.Message);
                Done(onDone, result, localVersion, platform);
                yield break;
            }
            result.Release = candidate;
            result.RemoteVersion = candidate.Version;

            string manifestUrl;
            // The manifest is itself a release asset, looked up by UpdateManifest.FileName.
            // Without it the check still counts as successful, with no update.
            if (!candidate.TryGetAssetUrl(UpdateManifest.FileName, out manifestUrl))
            {
                result.Success = true;
                result.Message = "最新发行版没有更新清单，已跳过";
                Done(onDone, result, localVersion, platform);
                yield break;
            }
            string manifestJson = null;
            // error is cleared so a value from the first request cannot appear in this one's
            // message.
            error = null;
            yield return UpdateHttp.GetText(
                manifestUrl,
                UpdateConfig.CheckTimeoutSeconds,
                delegate (string text) { manifestJson = text; },
                delegate (string message) { error = message; });
            if (manifestJson == null)
            {
                result.Message = "下载更新清单失败：" + (error ?? "未知错误");
                Done(onDone, result, localVersion, platform);
                yield break;
            }

            string manifestError;
            // The manifest is checked against the Product constant, and the reason for any
            // rejection comes back in manifestError. An invalid manifest is a failure and is not
            // cached.
            UpdateManifest manifest = UpdateManifestParser.Parse(manifestJson, UpdateConfig.Product, out manifestError);
            if (manifest == null)
            {
                result.Message = "更新清单无效：" + manifestError;
                Done(onDone, result, localVersion, platform);
                yield break;
            }
            // 清单版本不高于本地时，保持当前版本。
            if (local != null && manifest.ParsedVersion.CompareTo(local) <= 0)
            {
                result.Success = true;
                result.Message = "已是最新版本";
                Done(onDone, result, localVersion, platform);
                yield break;
            }
            UpdateAssetInfo asset;
            string assetUrl;
            if (!UpdateSelector.TryResolveAsset(candidate, manifest, platform, out asset, out assetUrl, out error))
            {
                // 选中版本确实更高但本平台不可用：保持当前版本并说明原因。
                result.Success = true;
                // error now holds the selector's explanation, so both the user and the cached
                // entry get the reason.
                result.Message = error;
                Done(onDone, result, localVersion, platform);
                yield break;
            }

            result.Success = true;
            result.HasUpdate = true;
            result.Manifest = manifest;
            result.Asset = asset;
            result.Message = "发现新版本 " + manifest.Version;
            Done(onDone, result, localVersion, platform);
        }

        /// <summary>
        /// The result is saved before the callback runs, so code inside onDone already sees the new
        /// cache file.
        /// </summary>
        private static void Done(System.Action<UpdateCheckResult> onDone, UpdateCheckResult result,
            string localVersion, string platform)
        {
            // 成功结果才落盘；失败结果绝不缓存，下一次检查仍会真实请求。
            if (result != null && result.Success)
            {
                UpdateCache.Save(result, localVersion, platform);
            }
            if (onDone != null)
            {
                onDone(result);
            }
        }
    }

    /// <summary>
    /// Fields are filled only as far as the check got. Release and RemoteVersion can be set while
    /// HasUpdate is false, for example when the manifest download fails. Manifest and Asset are set
    /// together with HasUpdate.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        public bool Success;
        public bool HasUpdate;
        public UpdateRelease Release;
        public UpdateManifest Manifest;
        public UpdateAssetInfo Asset;
        public string Message = string.Empty;
        public string LocalVersion = string.Empty;
        public string RemoteVersion = string.Empty;
    }
}
