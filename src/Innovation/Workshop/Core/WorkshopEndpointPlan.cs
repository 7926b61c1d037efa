/*
 * Plans which addresses to try, and in what order, for the workshop index and for each pack
 * download. Build stores the mirror config and the optional cache path. It then fills
 * IndexEndpoints with the mirror index URLs, the Gitee root, and the Pages and Raw roots, skipping
 * exact duplicates. The cache path is kept separate from that list. ResolveDownloadSources lists
 * the download root, then the pack's url, then its mirrors. Relative addresses resolve against the
 * index baseUrl, and results that are not absolute or are already listed are dropped.
 */
using System;
using System.Collections.Generic;

namespace Innovation.Workshop.Core
{
    /// <summary>端点来源。</summary>
    public enum WorkshopEndpointKind
    {
        /// <summary>mirror.json 的 indexUrl / indexMirrors。</summary>
        Mirror,
        /// <summary>Gitee 根（mirror.json 的 giteeRoot，缺省为内置仓库）。</summary>
        Gitee,
        /// <summary>mirror.json 的 pagesRoot。</summary>
        Pages,
        /// <summary>mirror.json 的 rawRoot。</summary>
        Raw,
        /// <summary>本机索引缓存。</summary>
        LocalCache
    }

    /// <summary>一个可尝试的地址。</summary>
    public sealed class WorkshopEndpoint
    {
        public string Url { get; private set; }
        public string Label { get; private set; }
        public WorkshopEndpointKind Kind { get; private set; }

        public WorkshopEndpoint(string url, string label, WorkshopEndpointKind kind)
        {
            Url = url;
            Label = label;
            Kind = kind;
        }
    }

    /// <summary>
    /// 端点规划：索引按 mirror.json 的索引地址 → Gitee 根的 index.json（disableGitee 时略过）
    /// → mirror.json 给的 pagesRoot / rawRoot 的 index.json（disableGitHub 时略过）依次尝试，
    /// 全失败再用本机缓存；下载按 mirror 的 downloadRoot → 包自己的 url（相对地址按索引的 baseUrl 解析）
    /// → 包的 mirrors 依次尝试。
    /// </summary>
    public sealed class WorkshopEndpointPlan
    {
        /// <summary>没有 mirror.json 的 giteeRoot 时用的内置仓库。</summary>
        public const string BuiltInGiteeRoot = "https://gitee.com/workshop-owner/addon-workshop/raw/master/";
        public const string IndexFileName = "index.json";

        public WorkshopMirrorConfig Mirror { get; private set; }
        /// <summary>本机索引缓存；null 表示没有缓存可用。</summary>
        public string LocalCacheIndexPath { get; private set; }
        /// <summary>远端索引端点，按尝试顺序。</summary>
        public List<WorkshopEndpoint> IndexEndpoints { get; private set; }

        public static WorkshopEndpointPlan Build(string localCachePath, WorkshopMirrorConfig mirror)
        {
            WorkshopEndpointPlan plan = new WorkshopEndpointPlan();
            // A null config is replaced by an empty one, so the rest of the plan reads Mirror
            // without null checks.
            plan.Mirror = mirror ?? WorkshopMirrorConfig.Empty();
            // An empty path is stored as null, so null is the only "no cache" value.
            plan.LocalCacheIndexPath = string.IsNullOrEmpty(localCachePath) ? null : localCachePath;
            plan.IndexEndpoints = new List<WorkshopEndpoint>();
            // Mirror index addresses are added first, so they are tried before the Gitee, Pages
            // and Raw entries.
            List<string> mirrors = plan.Mirror.AllIndexMirrors();
            for (int i = 0; i < mirrors.Count; i++)
            {
                plan.Add(mirrors[i], "镜像索引", WorkshopEndpointKind.Mirror);
            }
            if (!plan.Mirror.DisableGitee)
            {
                // An empty GiteeRoot falls back to the built-in root, so the Gitee entry is added
                // whenever it is not disabled.
                string giteeRoot = string.IsNullOrEmpty(plan.Mirror.GiteeRoot) ? BuiltInGiteeRoot : plan.Mirror.GiteeRoot;
                plan.Add(WorkshopUrl.Combine(giteeRoot, IndexFileName), "Gitee", WorkshopEndpointKind.Gitee);
            }
            // DisableGitHub removes both Pages and Raw. Without it, each is added only when its
            // root is set.
            if (!plan.Mirror.DisableGitHub)
            {
                if (!string.IsNullOrEmpty(plan.Mirror.PagesRoot))
                {
                    plan.Add(WorkshopUrl.Combine(plan.Mirror.PagesRoot, IndexFileName), "Pages", WorkshopEndpointKind.Pages);
                }
                if (!string.IsNullOrEmpty(plan.Mirror.RawRoot))
                {
                    plan.Add(WorkshopUrl.Combine(plan.Mirror.RawRoot, IndexFileName), "Raw", WorkshopEndpointKind.Raw);
                }
            }
            return plan;
        }

        private void Add(string url, string label, WorkshopEndpointKind kind)
        {
            // Matching is exact and ordinal, and the first entry keeps its place and label. If a
            // mirror URL equals the Gitee index URL, it stays labeled as a mirror and no Gitee
            // entry is added.
            for (int i = 0; i < IndexEndpoints.Count; i++)
            {
                if (string.Equals(IndexEndpoints[i].Url, url, StringComparison.Ordinal))
                {
                    return;
                }
            }
            IndexEndpoints.Add(new WorkshopEndpoint(url, label, kind));
        }

        /// <summary>远端索引端点的副本（调用方可随意改动）。</summary>
        public List<WorkshopEndpoint> RemoteIndexEndpoints()
        {
            // Only the list is new; the endpoint objects inside it are shared, but they cannot be
            // changed from outside.
            return new List<WorkshopEndpoint>(IndexEndpoints);
        }

        /// <summary>一个包的下载地址，按尝试顺序、去重；解析不成绝对地址的略过。</summary>
        public List<string> ResolveDownloadSources(WorkshopPackInfo pack, WorkshopIndex index)
        {
            List<string> sources = new List<string>();
            if (pack == null)
            {
                return sources;
            }
            string url = (pack.Url ?? string.Empty).Trim();
            // The download root is used only when the pack has a url; with no url it contributes
            // nothing.
            if (!string.IsNullOrEmpty(Mirror.DownloadRoot) && url.Length > 0)
            {
                // A relative url keeps its path under the download root; an absolute one keeps
                // only its file name.
                string relative = WorkshopUrl.IsAbsolute(url) ? FileNameOf(url) : url;
                AddSource(sources, WorkshopUrl.Combine(Mirror.DownloadRoot, relative));
            }
            string baseUrl = index == null ? null : index.BaseUrl;
            // The pack url is resolved against baseUrl, and AddSource discards the result unless
            // it is absolute.
            AddSource(sources, url.Length == 0 ? null : WorkshopUrl.Combine(baseUrl, url));
            if (pack.Mirrors != null)
            {
                for (int i = 0; i < pack.Mirrors.Length; i++)
                {
                    // Empty mirror entries are skipped. The others resolve against the same
                    // baseUrl as the main url.
                    AddSource(sources, string.IsNullOrEmpty(pack.Mirrors[i]) ? null : WorkshopUrl.Combine(baseUrl, pack.Mirrors[i]));
                }
            }
            return sources;
        }

        private static string FileNameOf(string url)
        {
            string path = url;
            // A query or fragment is cut off first. For example, ".../packs/foo.zip?t=1" yields
            // "foo.zip".
            int cut = path.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0)
            {
                path = path.Substring(0, cut);
            }
            // LastIndexOf returns -1 when there is no slash, so the whole string is kept.
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        private static void AddSource(List<string> sources, string url)
        {
            // The url is trimmed before comparison and storage, so two addresses that differ only
            // in surrounding spaces count as one.
            if (WorkshopUrl.IsAbsolute(url) && !sources.Contains(url.Trim()))
            {
                sources.Add(url.Trim());
            }
        }
    }
}
