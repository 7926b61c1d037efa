/*
 * Loads the workshop index by trying each remote endpoint from the endpoint plan in order, keeping
 * the first response that parses and writing that raw text to the plan's local cache path. Only
 * when every remote attempt fails does it read and parse the cache file. WorkshopIndexLoader does
 * the trying and fills a WorkshopIndexLoadResult, which records every attempted URL or path with
 * one error entry per attempt; an empty entry marks the hit. File reads, writes and logging go
 * through replaceable delegates, so hosts and tests can swap out disk access.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Innovation.Workshop.Core
{
    /// <summary>按优先级尝试各端点拉取 index.json：远端优先，本地缓存（若有）最后兜底。</summary>
    public sealed class WorkshopIndexLoadResult
    {
        /// <summary>
        /// Null after a load means neither a remote endpoint nor the cache produced a parsable
        /// index; Success and Message both key off this value.
        /// </summary>
        public WorkshopIndex Index { get; set; }   // null = 全部失败
        public WorkshopEndpointKind Kind { get; set; }
        public string EndpointUrl { get; set; }
        public bool FromCache { get; set; }
        public List<string> AttemptedUrls { get; private set; }  // 每个尝试过的 URL（排障用）
        public List<string> Errors { get; private set; }         // 与 AttemptedUrls 一一对应的错误（空=成功）

        public bool Success { get { return Index != null; } }

        public WorkshopIndexLoadResult()
        {
            AttemptedUrls = new List<string>();
            Errors = new List<string>();
        }

        public string Message
        {
            get
            {
                // A hit reports cache use, or the endpoint kind plus its URL. A failure reports
                // the attempt count, which includes the cache path when the fallback was tried:
                // two remotes plus the cache gives 3.
                return Success
                    ? (FromCache ? "使用本地缓存" : "来自 " + Kind) + "：" + EndpointUrl
                    : "索引不可用（已尝试 " + AttemptedUrls.Count + " 个端点）";
            }
        }
    }

    /// <summary>
    /// 索引加载器。
    /// 远端永远优先覆盖本地缓存；只有远端全部失败才用本地缓存兜底。
    /// </summary>
    public sealed class WorkshopIndexLoader
    {
        private readonly IWorkshopTransport m_transport;
        private readonly WorkshopEndpointPlan m_plan;

        /// <summary>是否在远端失败时回退到本地缓存（默认开）。</summary>
        public bool UseLocalCache { get; set; }
        /// <summary>远端成功后是否落盘本地缓存（默认开）。</summary>
        public bool SaveCacheOnSuccess { get; set; }
        public Action<string> Log { get; set; }
        /// <summary>读本地缓存文件：返回 null 表示没有。</summary>
        public Func<string, string> ReadTextFile { get; set; }
        /// <summary>写本地缓存文件。</summary>
        public Action<string, string> WriteTextFile { get; set; }

        /// <summary>
        /// Both collaborators are required. Both cache switches start enabled, and the default read
        /// and write delegates go straight to the file system.
        /// </summary>
        public WorkshopIndexLoader(IWorkshopTransport transport, WorkshopEndpointPlan plan)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            if (plan == null) throw new ArgumentNullException("plan");
            m_transport = transport;
            m_plan = plan;
            UseLocalCache = true;
            SaveCacheOnSuccess = true;
            ReadTextFile = DefaultReadTextFile;
            WriteTextFile = DefaultWriteTextFile;
        }

        public WorkshopEndpointPlan Plan { get { return m_plan; } }

        /// <summary>按规划顺序尝试拉取索引；远端全败则回退本地缓存。只在 index.json 解析成功时才算命中。</summary>
        public async Task<WorkshopIndexLoadResult> LoadAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            WorkshopIndexLoadResult result = new WorkshopIndexLoadResult();
            List<WorkshopEndpoint> endpoints = m_plan.RemoteIndexEndpoints();
            for (int i = 0; i < endpoints.Count; i++)
            {
                WorkshopEndpoint endpoint = endpoints[i];
                // Cancellation is checked before each endpoint, so a cancel between attempts stops
                // the loop without reaching the cache fallback.
                cancellationToken.ThrowIfCancellationRequested();
                result.AttemptedUrls.Add(endpoint.Url);
                try
                {
                    // A transport exception and a body that fails to parse both count as a miss
                    // for this endpoint, and the loop moves on to the next one.
                    string json = await m_transport.GetTextAsync(endpoint.Url, cancellationToken);
                    WorkshopIndex index;
                    string parseError;
                    if (!WorkshopIndex.TryParse(json, out index, out parseError))
                    {
                        result.Errors.Add(parseError);
                        LogMessage("工坊索引：" + endpoint.Label + " 内容非法（" + parseError + "）");
                        continue;
                    }
                    result.Index = index;
                    result.Kind = endpoint.Kind;
                    result.EndpointUrl = endpoint.Url;
                    result.FromCache = false;
                    result.Errors.Add(string.Empty);
                    LogMessage("工坊索引：来自 " + endpoint.Label + " " + endpoint.Url);
                    // The cache is written only after the text parsed, so a malformed remote
                    // response never replaces the cached copy.
                    SaveCache(json);
                    return result;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown rather than recorded as an endpoint failure, so the
                    // caller sees the cancel and no fallback runs.
                    throw;
                }
                catch (Exception exception)
                {
                    result.Errors.Add(exception.Message);
                    LogMessage("工坊索引：" + endpoint.Label + " 失败（" + exception.Message + "）");
                }
            }
            // Reached only when no remote endpoint yielded a parsable index, or the plan listed
            // none; result.Index is still null here.
            UseCachedIndexAsFallback(result);
            return result;
        }

        /// <summary>
        /// Returns without recording an attempt when the cache is disabled or the plan has no cache
        /// path. Otherwise it adds exactly one AttemptedUrls entry and one Errors entry.
        /// </summary>
        private void UseCachedIndexAsFallback(WorkshopIndexLoadResult result)
        {
            if (!UseLocalCache || string.IsNullOrEmpty(m_plan.LocalCacheIndexPath))
            {
                return;
            }
            string cachePath = m_plan.LocalCacheIndexPath;
            result.AttemptedUrls.Add(cachePath);
            string content = null;
            string readError = null;
            try
            {
                // The reader returns null for a missing file. Exceptions are caught and kept as
                // the error text instead of failing the whole load.
                content = ReadTextFile(cachePath);
            }
            catch (Exception exception)
            {
                readError = exception.Message;
            }
            if (content != null)
            {
                WorkshopIndex index;
                string parseError;
                if (WorkshopIndex.TryParse(content, out index, out parseError))
                {
                    result.Index = index;
                    result.Kind = WorkshopEndpointKind.LocalCache;
                    result.EndpointUrl = cachePath;
                    result.FromCache = true;
                    result.Errors.Add(string.Empty);
                    LogMessage("工坊索引：远端不可用，退回本地缓存 " + cachePath + "（内容可能已过期）");
                    return;
                }
                // Content that exists but fails to parse is reported as a corrupt cache, not a
                // missing one.
                readError = "本地缓存损坏：" + parseError;
            }
            // Error precedence: the read exception or corrupt-cache text if either was set,
            // otherwise the file was absent.
            result.Errors.Add(readError ?? "本地缓存不存在");
            LogMessage("工坊索引：本地缓存也不可用（" + (readError ?? "不存在") + "）");
        }

        private void SaveCache(string json)
        {
            if (!SaveCacheOnSuccess || string.IsNullOrEmpty(m_plan.LocalCacheIndexPath))
            {
                return;
            }
            try
            {
                // A write failure is only logged; the already chosen remote index is still
                // returned as a success.
                WriteTextFile(m_plan.LocalCacheIndexPath, json);
            }
            catch (Exception exception)
            {
                LogMessage("工坊索引：写本地缓存失败（" + exception.Message + "）");
            }
        }

        private void LogMessage(string message)
        {
            // Reading the delegate once means a Log reset to null after the check cannot cause a
            // null call.
            Action<string> handler = Log;
            if (handler != null)
            {
                handler(message);
            }
        }

        /// <summary>
        /// A missing file maps to null, which the fallback treats as no cache; other IO errors
        /// reach the caller's catch block.
        /// </summary>
        private static string DefaultReadTextFile(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            return System.IO.File.ReadAllText(path);
        }

        private static void DefaultWriteTextFile(string path, string content)
        {
            // A bare file name has no directory part, so directory creation is skipped; otherwise
            // missing parent folders are created before writing.
            string directory = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }
            System.IO.File.WriteAllText(path, content);
        }
    }
}
