/*
 * Static facade that assembles the workshop's download side (a transport, an endpoint plan, an
 * index loader and an installer) and exposes index refresh, pack install, pack-metadata completion
 * and Gitee publish, unpublish and edit. Initialize needs the writable data root and either an
 * injected transport or a coroutine pump set first. RefreshIndexAsync, InstallAsync and
 * CompletePackMetaAsync go through EnsureReady, which initializes lazily and pushes the current
 * WorkshopConfig switches into the assembled parts. The publishing paths skip Initialize: they
 * need only the data root, resolve the Gitee repo from a mirror config, and build an HTTPS
 * transport from the pump on first use. Awaited work runs on references copied out under s_gate,
 * never inside the lock.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Innovation.Workshop.Core;
using Innovation.Workshop.Publishing;
using Innovation.Workshop.Unity;
using UnityEngine;

namespace Innovation.Workshop
{
    /// <summary>工坊客户端外观：初始化 + 刷新索引 + 装配下载/安装。</summary>
    public static class WorkshopClient
    {
        /// <summary>
        /// Guards the assembled components and their configuration; each async entry point copies
        /// what it needs out under this lock and awaits outside it.
        /// </summary>
        private static readonly object s_gate = new object();

        /// <summary>
        /// Written by Fail during Initialize and cleared on success or Reset; EnsureReady reports
        /// it when lazy initialization fails.
        /// </summary>
        private static string s_lastInitError;
        /// <summary>
        /// Starts coroutines for the UnityWebRequest-based transports; read by Initialize and again
        /// by the publish methods when they build an HTTPS transport.
        /// </summary>
        private static System.Func<System.Collections.IEnumerator, UnityEngine.Coroutine> s_pump;
        private static IWorkshopTransport s_transport;
        /// <summary>
        /// True only when the current transport came through the Transport setter; Reset and a pump
        /// change before Initialize keep such a transport but drop one that Initialize built.
        /// </summary>
        private static bool s_transportInjected;
        /// <summary>
        /// Plan from the last successful Initialize; null before it and after Reset.
        /// </summary>
        private static WorkshopEndpointPlan s_plan;
        private static WorkshopIndexLoader s_indexLoader;
        private static WorkshopInstaller s_installer;
        /// <summary>
        /// Stored so that a handler set before Initialize still reaches the installer created
        /// later.
        /// </summary>
        private static System.Action<long, long> s_installProgress;

        /// <summary>上传用的 HTTPS 适配器（测试可注入假的）。</summary>
        private static Innovation.Workshop.Publishing.IHttpTransport s_httpTransport;
        /// <summary>
        /// Plan built only to resolve the Gitee root when publishing runs without Initialize;
        /// CurrentMirrorConfig consults it only when s_plan is null.
        /// </summary>
        private static WorkshopEndpointPlan s_publishPlan;

        private static System.Action<string> s_log;
        private static bool s_initialized;
        /// <summary>
        /// True only while this class's own LogMessage is installed in WorkshopEndpoints.Log, which
        /// tells Reset to restore the previous value.
        /// </summary>
        private static bool s_endpointsLogHooked;
        private static System.Action<string> s_previousEndpointsLog;

        /// <summary>
        /// Write-only; a new handler reaches the live installer at once if one exists and is kept
        /// for installers built by later Initialize calls.
        /// </summary>
        public static System.Action<long, long> InstallProgress
        {
            set
            {
                lock (s_gate)
                {
                    s_installProgress = value;
                    if (s_installer != null)
                    {
                        s_installer.Progress = value;
                    }
                }
            }
        }

        public static bool IsInitialized
        {
            get { lock (s_gate) { return s_initialized; } }
        }

        public static WorkshopEndpointPlan Plan
        {
            get { lock (s_gate) { return s_plan; } }
        }

        /// <summary>下载/安装目录。</summary>
        public static string DownloadDirectory
        {
            get { return WorkshopPaths.DownloadsDirectory; }
        }

        /// <summary>INUnity.Version 的展示串（仅展示）。</summary>
        public static string CurrentGameVersion
        {
            get { return PlatformFilter.FormatGameVersion(INUnity.Version); }
        }

        /// <summary>INSettings.VersionType 的展示缩写（仅展示）。</summary>
        public static string CurrentVersionTypeCode
        {
            get { return PlatformFilter.VersionTypeCode(INSettings.VersionType); }
        }

        /// <summary>下载传输；可注入假实现（离线测试）。必须先设置传输再 Initialize；已初始化后替换会被忽略。</summary>
        public static IWorkshopTransport Transport
        {
            get { lock (s_gate) { return s_transport; } }
            set
            {
                lock (s_gate)
                {
                    // The loader and installer were built around the transport current at
                    // Initialize, so a different instance is logged and ignored; assigning the
                    // same instance again passes through.
                    if (s_initialized && !ReferenceEquals(s_transport, value))
                    {
                        LogMessage("工坊客户端：已初始化后再替换 Transport 需要先 Reset()，本次忽略");
                        return;
                    }
                    s_transport = value;
                    // Assigning null clears the injected flag, so the next Initialize builds a
                    // UnityWorkshopTransport from the pump.
                    s_transportInjected = value != null;
                }
            }
        }

        /// <summary>
        /// Preferred sink for LogMessage; unlike the other properties it is read and written
        /// without the lock.
        /// </summary>
        public static System.Action<string> Log
        {
            get { return s_log; }
            set { s_log = value; }
        }

        /// <summary>设置协程泵（传 MonoBehaviour.StartCoroutine 或等价委托）。</summary>
        public static void SetCoroutinePump(System.Func<System.Collections.IEnumerator, UnityEngine.Coroutine> pump)
        {
            if (pump == null)
            {
                throw new System.ArgumentNullException("pump");
            }
            lock (s_gate)
            {
                // After Initialize the new pump is still stored and used by HTTPS transports built
                // later, but the download transport already built keeps its old pump until Reset
                // and Initialize.
                if (s_initialized && !ReferenceEquals(s_pump, pump))
                {
                    LogMessage("工坊客户端：已初始化后再换协程泵需要先 Reset()，本次仅记录");
                }
                // A self-built transport wraps the old pump, so before Initialize it is discarded and
                // the next Initialize builds one around the new pump; an injected transport is kept.
                if (!s_initialized && !ReferenceEquals(s_pump, pump) && !s_transportInjected)
                {
                    s_transport = null;
                }
                s_pump = pump;
            }
        }

        /// <summary>
        /// Stores the pump (throwing on null) and then runs Initialize, returning its result.
        /// </summary>
        public static bool Initialize(System.Func<System.Collections.IEnumerator, UnityEngine.Coroutine> pump)
        {
            SetCoroutinePump(pump);
            return Initialize();
        }

        /// <summary>装配客户端；幂等。</summary>
        public static bool Initialize()
        {
            lock (s_gate)
            {
                // A repeat call returns at once without rereading WorkshopConfig; later switch
                // changes reach the components through SyncConfigFromWorkshopConfig instead.
                if (s_initialized)
                {
                    return true;
                }
                // Each failed check goes through Fail, which records the reason for EnsureReady
                // and logs it; s_initialized stays false, so a later call tries again from the
                // start.
                if (!WorkshopConfig.EnableWorkshop)
                {
                    return Fail("未启用（WorkshopConfig.EnableWorkshop=false），不初始化、不联网");
                }
                if (!WorkshopPaths.HasDataRoot)
                {
                    return Fail("可写根尚未初始化（INUnity.DataPath 为空），请在 INFileSystem 就绪后再调用 Initialize()");
                }
                if (!WorkshopPaths.IsDownloadDirectorySafe())
                {
                    return Fail("下载目录不安全（落在 Addons 之内或无法判定）：" + WorkshopPaths.DownloadsDirectory);
                }
                try
                {
                    WorkshopPaths.EnsureLayout();
                }
                catch (System.Exception ex)
                {
                    return Fail("准备下载目录失败：" + ex.Message);
                }

                // A transport already present, whether injected or built by an earlier Initialize,
                // is reused; otherwise one is built from the pump with the current download
                // timeout.
                IWorkshopTransport transport = s_transport;
                if (transport == null)
                {
                    System.Func<System.Collections.IEnumerator, UnityEngine.Coroutine> pump = s_pump;
                    if (pump == null)
                    {
                        return Fail("缺少协程泵，请先 SetCoroutinePump(StartCoroutine)（UnityWorkshopTransport 需要它驱动 UnityWebRequest）");
                    }
                    transport = new UnityWorkshopTransport(pump)
                    {
                        TimeoutSeconds = WorkshopConfig.DownloadTimeoutSeconds,
                        Log = LogMessage
                    };
                    s_transport = transport;
                    s_transportInjected = false;
                }

                // The endpoint log is hooked only when nobody else has set WorkshopEndpoints.Log;
                // an existing handler stays in place and the hooked flag stays false, so Reset
                // leaves it alone.
                if (!s_endpointsLogHooked)
                {
                    s_previousEndpointsLog = WorkshopEndpoints.Log;
                    if (s_previousEndpointsLog == null)
                    {
                        WorkshopEndpoints.Log = LogMessage;
                        s_endpointsLogHooked = true;
                    }
                }

                // A new plan is built on each pass that reaches this point, and the loader and
                // installer below share it with the same transport.
                WorkshopEndpointPlan plan = WorkshopEndpoints.BuildPlan();
                WorkshopIndexLoader loader = new WorkshopIndexLoader(transport, plan)
                {
                    UseLocalCache = WorkshopConfig.UseLocalIndexCache,
                    SaveCacheOnSuccess = WorkshopConfig.SaveIndexCache,
                    Log = LogMessage
                };
                // The installer is wired with ImportPackageAsync as its importer,
                // WorkshopContraptionInstaller.TryInstall as its after-import step, and whatever
                // progress handler InstallProgress stored earlier.
                WorkshopInstaller installer = new WorkshopInstaller(transport,
                    WorkshopPaths.DownloadsDirectory, WorkshopPaths.AddonsDirectory)
                {
                    Log = LogMessage,
                    AllowScriptPacks = WorkshopConfig.UseScriptPacks,
                    VerifySize = WorkshopConfig.VerifyPackageSize,
                    Progress = s_installProgress,
                    KeepFileOnImportFailure = true,
                    Importer = ImportPackageAsync,
                    AfterImport = WorkshopContraptionInstaller.TryInstall
                };

                // All fields are published together only after every component is built, so
                // readers never see a loader or installer paired with a different plan.
                s_plan = plan;
                s_indexLoader = loader;
                s_installer = installer;
                s_lastInitError = null;
                s_initialized = true;
                LogMessage("工坊客户端：装配完成（下载目录 " + WorkshopPaths.DownloadsDirectory + "，索引端点 " + plan.IndexEndpoints.Count + " 个，脚本型包 " + (WorkshopConfig.UseScriptPacks ? "允许" : "禁止") + "）");
                return true;
            }
        }

        /// <summary>
        /// Returns to the state before Initialize; the pump and an injected transport survive,
        /// while a transport that Initialize built is dropped so the next Initialize rebuilds it.
        /// </summary>
        public static void Reset()
        {
            lock (s_gate)
            {
                s_initialized = false;
                s_plan = null;
                s_indexLoader = null;
                s_installer = null;
                s_lastInitError = null;
                if (!s_transportInjected)
                {
                    s_transport = null;
                }
                // Hooking happens only when the previous handler was null, so this writes null
                // back into WorkshopEndpoints.Log.
                if (s_endpointsLogHooked)
                {
                    WorkshopEndpoints.Log = s_previousEndpointsLog;
                    s_endpointsLogHooked = false;
                }
            }
        }

        /// <summary>刷新在线索引。</summary>
        public static async Task<WorkshopIndexLoadResult> RefreshIndexAsync(CancellationToken cancellationToken = default)
        {
            string error;
            // A readiness failure becomes a result carrying one error instead of an exception, so
            // callers read errors from one place whether readiness or loading failed.
            if (!EnsureReady(out error))
            {
                WorkshopIndexLoadResult failed = new WorkshopIndexLoadResult();
                failed.Errors.Add(error);
                return failed;
            }
            WorkshopIndexLoader loader;
            lock (s_gate)
            {
                loader = s_indexLoader;
            }
            // A Reset on another thread between EnsureReady and the snapshot above can leave the
            // loader null.
            if (loader == null)
            {
                WorkshopIndexLoadResult failed = new WorkshopIndexLoadResult();
                failed.Errors.Add("索引加载器未装配");
                return failed;
            }
            return await loader.LoadAsync(cancellationToken);
        }

        /// <summary>下载并安装一个作品包。</summary>
        public static async Task<WorkshopInstallResult> InstallAsync(WorkshopPackInfo pack,
            WorkshopIndex index, CancellationToken cancellationToken = default)
        {
            string error;
            // Readiness problems are reported with the DownloadFailed status and the reason
            // prefixed.
            if (!EnsureReady(out error))
            {
                return WorkshopInstallResult.Fail(WorkshopInstallStatus.DownloadFailed, pack, "工坊客户端不可用：" + error);
            }
            WorkshopInstaller installer;
            WorkshopEndpointPlan plan;
            lock (s_gate)
            {
                installer = s_installer;
                plan = s_plan;
            }
            // Covers a Reset on another thread between EnsureReady and the snapshot above.
            if (installer == null || plan == null)
            {
                return WorkshopInstallResult.Fail(WorkshopInstallStatus.DownloadFailed, pack, "工坊客户端不可用：安装器未装配");
            }
            return await installer.InstallAsync(pack, index, plan, cancellationToken);
        }

        /// <summary>默认落盘后的导入：把下载的包交给包管理器导入。</summary>
        public static async Task ImportPackageAsync(string filePath, WorkshopPackInfo pack)
        {
            // Every check throws instead of returning, so problems surface to the caller as a
            // failed import.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new System.ArgumentException("包路径为空", "filePath");
            }
            INAddonManager manager = INAddonManager.Instance;
            if (manager == null)
            {
                throw new System.InvalidOperationException("INAddonManager.Instance 尚未就绪，无法导入工坊包");
            }
            INAddonManager.AddonPackageManager packageManager = manager.PackageManager;
            if (packageManager == null)
            {
                throw new System.InvalidOperationException("INAddonManager.PackageManager 尚未初始化（Start 未执行），无法导入工坊包");
            }
            // The stream stays open until ImportExternalPackage completes and is disposed even if
            // it throws.
            using (System.IO.Stream packageStream = System.IO.File.OpenRead(filePath))
            {
                await packageManager.ImportExternalPackage(packageStream);
            }
            // The pack is used only for this log line, so null is accepted.
            if (pack != null)
            {
                LogMessage("工坊客户端：已交导入 " + pack.Id + " " + pack.Version + "（" + filePath + "）");
            }
        }

        /// <summary>投稿一个作品包到 Gitee 工坊仓库。</summary>
        public static async Task<GiteePublishResult> PublishAsync(GiteePublishRequest request,
            CancellationToken cancellationToken = default)
        {
            // One result object serves as the failure report; each early exit writes the same text
            // into both Message and Problems.
            GiteePublishResult failed = new GiteePublishResult();
            if (request == null)
            {
                failed.Message = "请求为空";
                failed.Problems.Add(failed.Message);
                return failed;
            }
            string error;
            // Publishing needs neither Initialize nor the EnableWorkshop switch, only the data
            // root.
            if (!EnsureReadyForPublish(out error))
            {
                failed.Message = "无法上传：" + error;
                failed.Problems.Add(failed.Message);
                return failed;
            }
            // Null here means the current Gitee root could not be parsed into a repository.
            WorkshopRepoRef repo = CurrentRepoRef;
            if (repo == null)
            {
                failed.Message = "无法上传：从当前端点地址解析不出 Gitee 仓库（" + CurrentGiteeRoot() + "）。请检查 mirror.json 的 giteeRoot。";
                failed.Problems.Add(failed.Message);
                return failed;
            }
            // The HTTPS transport is built from the pump on first use and cached in
            // s_httpTransport, so unpublish and edit reuse it.
            IHttpTransport transport = HttpTransport;
            if (transport == null)
            {
                System.Func<System.Collections.IEnumerator, UnityEngine.Coroutine> pump;
                lock (s_gate)
                {
                    pump = s_pump;
                }
                if (pump == null)
                {
                    failed.Message = "无法上传：缺少协程泵（需要 MonoBehaviour.StartCoroutine 驱动 UnityWebRequest）。请先打开一次工坊面板再试 —— 面板创建时会注入协程泵。";
                    failed.Problems.Add(failed.Message);
                    return failed;
                }
                transport = new UnityGiteeHttpTransport(pump)
                {
                    TimeoutSeconds = WorkshopConfig.UploadTimeoutSeconds,
                    Log = LogMessage
                };
                lock (s_gate)
                {
                    s_httpTransport = transport;
                }
            }
            // A fresh API client and publisher are built on every call; only the HTTPS transport
            // is shared between calls.
            GiteePublisher publisher = new GiteePublisher(new GiteeApiClient(transport, LogMessage), repo, LogMessage);
            return await publisher.PublishAsync(request, cancellationToken);
        }

        /// <summary>当前 Gitee 仓库（从生效端点地址解析；显示、测试用）。</summary>
        public static WorkshopRepoRef CurrentRepoRef
        {
            get
            {
                return WorkshopRepoRef.Parse(CurrentGiteeRoot());
            }
        }

        /// <summary>当前生效的 Gitee 根地址（mirror.json 的 giteeRoot；缺省为内置仓库值）。</summary>
        public static string CurrentGiteeRoot()
        {
            // Falls back to the built-in root when no mirror config is available or its GiteeRoot
            // is empty.
            WorkshopMirrorConfig mirror = CurrentMirrorConfig();
            if (mirror == null || string.IsNullOrEmpty(mirror.GiteeRoot))
            {
                return WorkshopEndpointPlan.BuiltInGiteeRoot;
            }
            return mirror.GiteeRoot;
        }

        /// <summary>
        /// Takes the mirror from the initialized plan, then from the publish-only plan; otherwise
        /// it loads the mirror config and stores a publish plan built from it so later calls can
        /// skip the load. On an exception it logs and returns an empty config without storing
        /// anything, so the next call tries again.
        /// </summary>
        private static WorkshopMirrorConfig CurrentMirrorConfig()
        {
            WorkshopEndpointPlan plan;
            lock (s_gate)
            {
                plan = s_plan ?? s_publishPlan;
            }
            if (plan != null && plan.Mirror != null)
            {
                return plan.Mirror;
            }
            try
            {
                WorkshopMirrorConfig mirror = WorkshopEndpoints.LoadMirrorConfig();
                lock (s_gate)
                {
                    s_publishPlan = WorkshopEndpointPlan.Build(WorkshopPaths.IndexCachePath, mirror);
                }
                return mirror;
            }
            catch (System.Exception ex)
            {
                LogMessage("工坊客户端：读 mirror.json 失败（" + ex.Message + "），投稿将用内置仓库地址");
                return WorkshopMirrorConfig.Empty();
            }
        }

        /// <summary>上传用的 HTTPS 适配器；可注入假实现（离线测试），不注入则首次上传时按协程泵自动造。</summary>
        public static IHttpTransport HttpTransport
        {
            get { lock (s_gate) { return s_httpTransport; } }
            set { lock (s_gate) { s_httpTransport = value; } }
        }

        /// <summary>投稿可用性：只要求可写根存在（不要求安装器、下载端点开关）。</summary>
        private static bool EnsureReadyForPublish(out string error)
        {
            error = null;
            if (!WorkshopPaths.HasDataRoot)
            {
                error = "可写根尚未初始化（INUnity.DataPath 为空）";
                return false;
            }
            // Called only for its side effect of loading the mirror config and logging a read
            // failure early; its result is discarded and never blocks publishing.
            CurrentMirrorConfig();
            return true;
        }

        /// <summary>下架一个已投稿项。</summary>
        public static async Task<GiteePublishResult> UnpublishAsync(GiteePublishRequest request,
            CancellationToken cancellationToken = default)
        {
            // Runs the same checks and transport setup as PublishAsync, with messages prefixed for
            // unpublishing, then delegates to UnpublishAsync.
            GiteePublishResult failed = new GiteePublishResult();
            if (request == null)
            {
                failed.Message = "请求为空";
                failed.Problems.Add(failed.Message);
                return failed;
            }
            string error;
            if (!EnsureReadyForPublish(out error))
            {
                failed.Message = "无法下架：" + error;
                failed.Problems.Add(failed.Message);
                return failed;
            }
            WorkshopRepoRef repo = CurrentRepoRef;
            if (repo == null)
            {
                failed.Message = "无法下架：从当前端点地址解析不出 Gitee 仓库（" + CurrentGiteeRoot() + "）。请检查 mirror.json 的 giteeRoot。";
                failed.Problems.Add(failed.Message);
                return failed;
            }
            IHttpTransport transport = HttpTransport;
            if (transport == null)
            {
                System.Func<System.Collections.IEnumerator, UnityEngine.Coroutine> pump;
                lock (s_gate)
                {
                    pump = s_pump;
                }
                if (pump == null)
                {
                    failed.Message = "无法下架：缺少协程泵。请先打开一次工坊面板再试。";
                    failed.Problems.Add(failed.Message);
                    return failed;
                }
                transport = new UnityGiteeHttpTransport(pump)
                {
                    TimeoutSeconds = WorkshopConfig.UploadTimeoutSeconds,
                    Log = LogMessage
                };
                lock (s_gate)
                {
                    s_httpTransport = transport;
                }
            }
            GiteePublisher publisher = new GiteePublisher(new GiteeApiClient(transport, LogMessage), repo, LogMessage);
            return await publisher.UnpublishAsync(request, cancellationToken);
        }

        /// <summary>编辑一个已投稿项。</summary>
        public static async Task<GiteePublishResult> EditAsync(GiteePublishRequest request,
            CancellationToken cancellationToken = default)
        {
            // Runs the same checks and transport setup as PublishAsync, with messages prefixed for
            // editing, then delegates to EditPackAsync.
            GiteePublishResult failed = new GiteePublishResult();
            if (request == null)
            {
                failed.Message = "请求为空";
                failed.Problems.Add(failed.Message);
                return failed;
            }
            string error;
            if (!EnsureReadyForPublish(out error))
            {
                failed.Message = "无法编辑：" + error;
                failed.Problems.Add(failed.Message);
                return failed;
            }
            WorkshopRepoRef repo = CurrentRepoRef;
            if (repo == null)
            {
                failed.Message = "无法编辑：从当前端点地址解析不出 Gitee 仓库（" + CurrentGiteeRoot() + "）。请检查 mirror.json 的 giteeRoot。";
                failed.Problems.Add(failed.Message);
                return failed;
            }
            IHttpTransport transport = HttpTransport;
            if (transport == null)
            {
                System.Func<System.Collections.IEnumerator, UnityEngine.Coroutine> pump;
                lock (s_gate)
                {
                    pump = s_pump;
                }
                if (pump == null)
                {
                    failed.Message = "无法编辑：缺少协程泵。请先打开一次工坊面板再试。";
                    failed.Problems.Add(failed.Message);
                    return failed;
                }
                transport = new UnityGiteeHttpTransport(pump)
                {
                    TimeoutSeconds = WorkshopConfig.UploadTimeoutSeconds,
                    Log = LogMessage
                };
                lock (s_gate)
                {
                    s_httpTransport = transport;
                }
            }
            GiteePublisher publisher = new GiteePublisher(new GiteeApiClient(transport, LogMessage), repo, LogMessage);
            return await publisher.EditPackAsync(request, cancellationToken);
        }

        /// <summary>把索引里缺 type/adaptedVersion 的包从 pack.json 补上。返回补齐的包数。</summary>
        public static async Task<int> CompletePackMetaAsync(WorkshopIndex index, CancellationToken cancellationToken = default)
        {
            // A null or empty index returns 0 before the readiness check, so it never triggers a
            // lazy Initialize.
            if (index == null || index.Packs == null || index.Packs.Count == 0)
            {
                return 0;
            }
            string error;
            // Unlike the other entry points, a readiness failure here is silent and reported as
            // zero packs updated.
            if (!EnsureReady(out error))
            {
                return 0;
            }
            IWorkshopTransport transport;
            WorkshopEndpointPlan plan;
            lock (s_gate)
            {
                transport = s_transport;
                plan = s_plan;
            }
            if (transport == null || plan == null)
            {
                return 0;
            }

            string rawRoot = CurrentGiteeRoot();
            if (string.IsNullOrEmpty(rawRoot))
            {
                return 0;
            }
            // A trailing slash is added, so a root "r" and a root "r/" both give "r/" +
            // ContributionCachePath(id, version) + "pack.json".
            if (!rawRoot.EndsWith("/", System.StringComparison.Ordinal))
            {
                rawRoot += "/";
            }

            string cachePath = WorkshopPaths.PackMetaPath;
            // The cache file is read lazily, on the first pack that needs metadata, so an index
            // with nothing missing never touches it.
            Dictionary<string, string> cache = null;
            int updated = 0;
            int fetched = 0;
            // Only successful network fetches count toward MaxMetaFetchPerRun. With 30 packs
            // missing metadata and none cached, the loop stops after the 24th successful fetch,
            // and later packs, cached or not, wait for another call.
            for (int i = 0; i < index.Packs.Count && fetched < MaxMetaFetchPerRun; i++)
            {
                WorkshopPackInfo pack = index.Packs[i];
                if (!PackMetaStore.NeedsMeta(pack))
                {
                    continue;
                }
                string key = PackMetaStore.Key(pack);
                if (cache == null)
                {
                    cache = PackMetaStore.Load(cachePath);
                }
                string json;
                // An empty cached entry counts as a miss and is fetched again.
                if (!cache.TryGetValue(key, out json) || string.IsNullOrEmpty(json))
                {
                    string url = rawRoot + PublishPackBuilder.ContributionCachePath(pack.Id, pack.Version) + "pack.json";
                    try
                    {
                        json = await transport.GetTextAsync(url, cancellationToken);
                    }
                    catch (System.OperationCanceledException)
                    {
                        throw;
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }
                    // An empty response is neither counted nor cached.
                    if (string.IsNullOrEmpty(json))
                    {
                        continue;
                    }
                    fetched++;
                    cache[key] = json;
                }
                // Runs for both cache hits and fresh fetches; the update count includes only packs
                // for which Apply returns true.
                if (PackMetaStore.Apply(pack, json))
                {
                    updated++;
                }
            }
            // The cache is rewritten only when something new was fetched, so a run of pure cache
            // hits leaves the file untouched.
            if (cache != null && fetched > 0)
            {
                PackMetaStore.Save(cachePath, cache);
            }
            if (updated > 0)
            {
                LogMessage("工坊客户端：从 pack.json 补齐了 " + updated + " 个包的类型/适配版本（筛选恢复）");
            }
            return updated;
        }

        /// <summary>单次最多从 pack.json 补标的包数（运行期本地缓存命中不计入）。</summary>
        private const int MaxMetaFetchPerRun = 24;

        /// <summary>
        /// EnableWorkshop is checked on every call, even after Initialize, so turning it off blocks
        /// further refreshes and installs without a Reset.
        /// </summary>
        private static bool EnsureReady(out string error)
        {
            error = null;
            if (!WorkshopConfig.EnableWorkshop)
            {
                error = "创意工坊未启用（WorkshopConfig.EnableWorkshop=false）";
                return false;
            }
            // Lazy Initialize without a pump argument; with no pump and no transport it fails, and
            // the reason it recorded is returned.
            if (!IsInitialized && !Initialize())
            {
                lock (s_gate)
                {
                    error = string.IsNullOrEmpty(s_lastInitError) ? "工坊客户端未装配" : s_lastInitError;
                }
                return false;
            }
            SyncConfigFromWorkshopConfig();
            return true;
        }

        /// <summary>把 WorkshopConfig 的运行时开关同步到已装配组件（面板改了开关后下一次操作即生效）。</summary>
        private static void SyncConfigFromWorkshopConfig()
        {
            lock (s_gate)
            {
                if (s_indexLoader != null)
                {
                    s_indexLoader.UseLocalCache = WorkshopConfig.UseLocalIndexCache;
                    s_indexLoader.SaveCacheOnSuccess = WorkshopConfig.SaveIndexCache;
                }
                if (s_installer != null)
                {
                    s_installer.AllowScriptPacks = WorkshopConfig.UseScriptPacks;
                    s_installer.VerifySize = WorkshopConfig.VerifyPackageSize;
                }
                UnityWorkshopTransport unityTransport = s_transport as UnityWorkshopTransport;
                if (unityTransport != null)
                {
                    unityTransport.TimeoutSeconds = WorkshopConfig.DownloadTimeoutSeconds;
                }
            }
        }

        /// <summary>
        /// Called only from inside Initialize's lock, so s_lastInitError is written under s_gate.
        /// </summary>
        private static bool Fail(string reason)
        {
            s_lastInitError = reason;
            LogMessage("工坊客户端：" + reason);
            return false;
        }

        /// <summary>
        /// Empty messages are dropped. Otherwise the order is the client's Log, then
        /// WorkshopConfig's handler, then Unity's Debug.Log with a prefix.
        /// </summary>
        private static void LogMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            System.Action<string> log = s_log;
            if (log != null)
            {
                log(message);
            }
            else if (WorkshopConfig.LogHandler != null)
            {
                WorkshopConfig.Log(message);
            }
            else
            {
                UnityEngine.Debug.Log("[工坊] " + message);
            }
        }
    }
}
