/*
 * Chooses which release to offer from the parsed list. PickCandidate returns the highest version
 * above the local one that ships an update manifest, together with an asset stub that holds only
 * the platform. TryResolveAsset later completes that asset from the downloaded manifest and the
 * release's attachment URLs. NewestAbove returns the newest higher release whether or not it has a
 * manifest.
 */
using System.Collections.Generic;

namespace Innovation.Updater
{
    /// <summary>
    /// 决定"这次该提示安装哪一份包"的纯决策逻辑。
    /// 只有版本号严格高于本机版本的发行版才会参与提示。
    /// </summary>
    public static class UpdateSelector
    {
        /// <summary>
        /// 从发行版里挑出版本最高、带有更新清单且高于本地版本的那一条。
        /// </summary>
        /// <param name="releases">Gitee 返回的发行版列表。</param>
        /// <param name="localVersion">本地版本；为 null 时视为没有本地版本，任何可用包都算新。</param>
        /// <param name="platform">当前平台标识。</param>
        /// <param name="asset">输出：只填了平台的清单项。</param>
        public static UpdateRelease PickCandidate(List<UpdateRelease> releases, UpdateVersion localVersion,
                                                  string platform, out UpdateAssetInfo asset)
        {
            // asset stays null whenever null is returned.
            asset = null;
            if (releases == null)
            {
                return null;
            }

            // 由新到旧遍历，第一条符合条件的即为结果。
            List<UpdateRelease> ordered = new List<UpdateRelease>(releases);
            // Sorting a copy leaves the caller's list order untouched. The comparison puts higher
            // versions first and pushes null or unparsed releases to the end.
            ordered.Sort(delegate(UpdateRelease left, UpdateRelease right)
            {
                if (left == null || left.ParsedVersion == null)
                {
                    return 1;
                }
                if (right == null || right.ParsedVersion == null)
                {
                    return -1;
                }
                return right.ParsedVersion.CompareTo(left.ParsedVersion);
            });

            for (int i = 0; i < ordered.Count; i++)
            {
                UpdateRelease release = ordered[i];
                if (release == null || release.ParsedVersion == null)
                {
                    continue;
                }
                // 同版本或更低的发行版跳过。
                if (localVersion != null && release.ParsedVersion.CompareTo(localVersion) <= 0)
                {
                    continue;
                }

                // The manifest is found by its fixed file name among the release's attachments.
                if (!release.TryGetAssetUrl(UpdateManifest.FileName, out _))
                {
                    // 没有更新清单的发行版不作为候选。
                    continue;
                }
                // With no platform, no release can qualify, so an empty platform always ends with
                // null after the loop.
                if (string.IsNullOrEmpty(platform))
                {
                    continue;
                }

                // 安装包的具体信息在下载清单之后再补全。
                asset = new UpdateAssetInfo();
                asset.Platform = platform;
                return release;
            }
            return null;
        }

        /// <summary>
        /// 返回版本严格高于本地版本的最新发行版，不要求它带有更新清单。
        /// </summary>
        public static UpdateRelease NewestAbove(List<UpdateRelease> releases, UpdateVersion localVersion)
        {
            // Unlike PickCandidate, this scans without sorting and keeps the first of equal
            // versions. A null localVersion lets every parsed release count.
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
                if (localVersion != null && release.ParsedVersion.CompareTo(localVersion) <= 0)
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

        /// <summary>
        /// 在某个 release 内找出清单为当前平台指定的安装包及其下载地址；缺一则视为不完整。
        /// </summary>
        public static bool TryResolveAsset(UpdateRelease release, UpdateManifest manifest,
                                           string platform, out UpdateAssetInfo asset,
                                           out string url, out string error)
        {
            // On failure, error names the missing link and url holds no usable address. asset is
            // already set when only the URL lookup fails.
            asset = null;
            url = null;
            error = null;
            if (release == null || manifest == null)
            {
                error = "缺少发行版或清单";
                return false;
            }

            if (!manifest.TryGetAsset(platform, out asset))
            {
                error = "清单里没有当前平台的安装包：" + platform;
                return false;
            }

            if (!release.TryGetAssetUrl(asset.AssetName, out url))
            {
                error = "发行版里找不到清单指定的附件：" + asset.AssetName;
                return false;
            }

            // DownloadUrl is filled in only here, after both the manifest lookup and the
            // attachment lookup have succeeded.
            asset.DownloadUrl = url;
            return true;
        }
    }
}
