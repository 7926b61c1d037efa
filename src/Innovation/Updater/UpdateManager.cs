/*
 * Drives the update flow as a MonoBehaviour that creates itself after the first scene loads and
 * survives scene changes. It checks for a newer release and, when one exists, puts a prompt into
 * UpdateView. A confirmed install downloads the asset saved from the check, re-checks its size and
 * hashes it off the main thread. It then launches the external installer and quits. IsRunning
 * keeps the check and install coroutines from overlapping. m_result carries the check result into
 * BeginInstall, so an install needs a prior check that found an update.
 */
using System;
using System.Collections;
using Innovation.Workshop.Core;
using UnityEngine;

namespace Innovation.Updater
{
    /// <summary>
    /// 更新器主控制器。
    ///
    /// <see cref="BeginCheck"/> 检查是否有新版本并准备提示；玩家确认后
    /// <see cref="BeginInstall"/> 下载、校验安装包并启动外部更新程序。
    /// </summary>
    public sealed class UpdateManager : MonoBehaviour
    {
        /// <summary>
        /// Instance is set in Awake and cleared in OnDestroy only if it still points at this
        /// object. Destroying an older manager therefore does not undo a newer one's registration.
        /// </summary>
        public static UpdateManager Instance { get; private set; }

        public UpdateView View { get; private set; }
        public bool IsRunning { get; private set; }

        /// <summary>
        /// This is the last completed check result. It stays set after Cancel or a failed install,
        /// so BeginInstall can be called again without a new check.
        /// </summary>
        private UpdateCheckResult m_result;

        // 每次启动检查一次：管理器挂在常驻对象上，建好面板后开始检查。
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void StartOnLaunch()
        {
            // AddComponent runs Awake immediately, so Instance and View already exist when the UI
            // is created and the check starts.
            UpdateManager manager = new GameObject("INUpdateManager").AddComponent<UpdateManager>();
            UpdateUI.Create(manager);
            manager.BeginCheck(null);
        }

        private void Awake()
        {
            Instance = this;
            View = new UpdateView();
            // DontDestroyOnLoad keeps the manager and its running coroutines alive across scene
            // changes.
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// 开始检查更新。<paramref name="onDone"/> 在检查结束后被调用，
        /// 参数就是检查结果或 <c>null</c>。
        /// </summary>
        public void BeginCheck(Action<UpdateCheckResult> onDone)
        {
            // While busy, the caller gets the previous result right away, possibly null, instead
            // of a new check.
            if (IsRunning)
            {
                // 已有检查或下载在进行，不再并行发起。
                if (onDone != null)
                {
                    onDone(m_result);
                }
                return;
            }

            IsRunning = true;
            SetState(UpdateState.Checking, "正在检查更新…", "正在连接 Gitee…", false, false);
            StartCoroutine(CheckRoutine(onDone));
        }

        private IEnumerator CheckRoutine(Action<UpdateCheckResult> onDone)
        {
            // Application.version is the local version that the releases are compared against.
            string localVersion = Application.version;
            UpdateCheckResult result = null;
            // The checker runs as a nested coroutine. After it finishes, result holds whatever its
            // callback stored, or null if the callback never ran.
            yield return UpdateChecker.Check(localVersion, UpdateConfig.CurrentPlatform, delegate(UpdateCheckResult r)
            {
                result = r;
            });
            m_result = result;

            // The busy flag drops before the view is updated, so onDone may start an install
            // straight away.
            IsRunning = false;
            // A failed check and "no update" both end Idle without a prompt; only the message is
            // kept in View and written to the log.
            if (result == null || !result.HasUpdate)
            {
                View.State = UpdateState.Idle;
                View.Message = result == null ? "检查更新失败" : result.Message;
                Debug.Log("[更新] " + View.Message);
            }
            else
            {
                SetState(UpdateState.Prompt,
                    "发现新版本 " + result.Manifest.Version,
                    BuildPromptMessage(result),
                    true, true);
            }

            if (onDone != null)
            {
                onDone(result);
            }
        }

        /// <summary>
        /// Builds the prompt text from the versions, an optional size, optional notes and a closing
        /// line chosen by platform. The size is shown in MB with one decimal, for example 52428800
        /// bytes gives "（50.0 MB）". A size of 0 or less leaves the size part out.
        /// </summary>
        private static string BuildPromptMessage(UpdateCheckResult result)
        {
            string size = string.Empty;
            if (result.Asset != null && result.Asset.Size > 0)
            {
                size = "（" + (result.Asset.Size / 1024f / 1024f).ToString("F1") + " MB）";
            }

            string notes = string.IsNullOrEmpty(result.Manifest.Notes) ? string.Empty : "\n" + result.Manifest.Notes;
            string action = UpdateConfig.CurrentPlatform == UpdateConfig.AndroidPlatform
                ? "\n下载完成后会打开系统安装器，请按提示完成安装。"
                : "\n下载完成后游戏会关闭，由更新程序替换文件并自动重启。";
            return "当前版本 " + result.LocalVersion + " → " + result.Manifest.Version + "\n需要下载完整安装包" +
                size + notes + action;
        }

        /// <summary>
        /// Every state change resets Progress to 0, so a caller that wants a full bar sets it
        /// afterwards, as the verifying step does.
        /// </summary>
        public void SetState(UpdateState state, string title, string message, bool canConfirm, bool canCancel)
        {
            View.State = state;
            View.Title = title;
            View.Message = message;
            View.CanConfirm = canConfirm;
            View.CanCancel = canCancel;
            View.Progress = 0;
        }

        /// <summary>
        /// 玩家点"稍后更新"。下次应用启动时 <see cref="BeginCheck"/> 会重新检查，
        /// 不记录"稍后"状态。
        /// </summary>
        public void Cancel()
        {
            // This is ignored while a check or install is running, so it cannot move an active
            // download to Idle.
            if (IsRunning)
            {
                return;
            }

            SetState(UpdateState.Idle, string.Empty, string.Empty, false, false);
            Debug.Log("[更新] 玩家选择稍后更新");
        }

        /// <summary>
        /// 开始下载并安装。<paramref name="onDone"/> 的参数为"安装器是否已成功启动"；
        /// 为真时本类随后会自己退出游戏。
        /// </summary>
        public void BeginInstall(Action<bool> onDone)
        {
            // An install needs an idle manager and a previous check that found an update with an
            // asset. Otherwise onDone(false) is called without touching the view.
            if (IsRunning || m_result == null || !m_result.HasUpdate || m_result.Asset == null)
            {
                if (onDone != null)
                {
                    onDone(false);
                }
                return;
            }

            IsRunning = true;
            SetState(UpdateState.Downloading, "正在下载更新…", "0%", false, false);
            StartCoroutine(InstallRoutine(onDone));
        }

        private IEnumerator InstallRoutine(Action<bool> onDone)
        {
            // AssetName decides both file paths. Reusing the same name lets the downloader resume
            // a .part left by an earlier attempt.
            UpdateAssetInfo asset = m_result.Asset;
            string partPath = UpdatePaths.PartPath(asset.AssetName);
            string finalPath = UpdatePaths.DownloadPath(asset.AssetName);

            string error = null;
            string downloaded = null;
            // The per-request timeout is in seconds, i.e. 30 minutes for a single request.
            yield return UpdateDownloader.Download(asset.DownloadUrl, partPath, finalPath, asset.Size, UpdateConfig.DownloadTimeoutSeconds,
                delegate(long done, long total)
                {
                    // Progress is a 0..1 fraction, and sizes are shown in MiB. For example,
                    // 5242880 of 10485760 bytes gives 0.5 and "5.0 / 10.0 MB". With an unknown
                    // total, only the downloaded amount is shown.
                    View.Progress = total > 0 ? Mathf.Clamp01((float)done / total) : 0f;
                    View.Message = total > 0
                        ? string.Format("{0:F1} / {1:F1} MB", done / 1048576.0f, total / 1048576.0f)
                        : (done / 1048576.0f).ToString("F1") + " MB";
                },
                delegate(string path) { downloaded = path; },
                delegate(string message) { error = message; },
                delegate(int attempt)
                {
                    // onRetry is called only from the second attempt on, so this title never shows
                    // attempt 1.
                    View.Title = "正在重试下载（" + attempt + "/" + UpdateConfig.DownloadAttempts + "）";
                    View.Message = "下载未完成，正在准备重试…";
                });

            // Success is detected by the path that the success callback stored. When the
            // downloader reported an error, its message is used.
            if (downloaded == null)
            {
                Fail(onDone, "下载失败：" + (error ?? "未知错误"));
                yield break;
            }

            SetState(UpdateState.Verifying, "正在校验安装包…", "正在后台校验 SHA-256，请稍候…", false, false);
            View.Progress = 1f;

            // The finished file is measured again here rather than relying on the downloader's own
            // length check.
            long actualSize = 0;
            try
            {
                actualSize = new System.IO.FileInfo(downloaded).Length;
            }
            catch (Exception readError)
            {
                // 删除是为了让损坏的最终安装包不会被再次信任。
                DeleteQuietly(downloaded);
                Fail(onDone, "读取安装包失败：" + readError.Message);
                yield break;
            }

            // An asset size of 0 skips this check, which leaves the hash as the only guard.
            if (asset.Size > 0 && actualSize != asset.Size)
            {
                DeleteQuietly(downloaded);
                Fail(onDone, "安装包大小不符：" + actualSize + " / " + asset.Size + " 字节");
                yield break;
            }

            System.Threading.Tasks.Task<string> hashTask;
            try
            {
                // Task.Run moves hashing to the thread pool. If scheduling the task throws, the
                // install fails and the file is kept.
                hashTask = System.Threading.Tasks.Task.Run(delegate { return Sha256Util.ComputeHexFile(downloaded); });
            }
            catch (Exception taskError)
            {
                Fail(onDone, "无法开始安装包校验：" + taskError.Message);
                yield break;
            }

            while (!hashTask.IsCompleted)
            {
                // 大文件的哈希在后台线程计算，这里每帧等待，不直接放行未经校验的安装包。
                yield return null;
            }

            string actualHash;
            // A faulted task reports the message of its innermost exception. A canceled task has
            // no exception and gets a fixed text. The file is kept in both cases.
            if (hashTask.IsFaulted || hashTask.IsCanceled)
            {
                string taskMessage = hashTask.Exception == null ? "校验已取消" : hashTask.Exception.GetBaseException().Message;
                Fail(onDone, "读取安装包失败：" + taskMessage);
                yield break;
            }
            actualHash = hashTask.Result;
            // asset.Matches makes the final decision from the path, size and hash. A mismatch
            // deletes the file, so a later install downloads a fresh copy.
            if (!asset.Matches(downloaded, actualSize, actualHash))
            {
                DeleteQuietly(downloaded);
                Fail(onDone, "安装包校验失败：" + Sha256Util.Describe(asset.Sha256, actualHash));
                yield break;
            }

            LaunchInstaller(downloaded, onDone);
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch (Exception)
            {
                // 垃圾文件清理不能掩盖原始安装包/更新器错误。
            }
        }

        /// <summary>
        /// Clears the busy flag and leaves both the confirm and cancel options enabled in the
        /// Failed state.
        /// </summary>
        private void Fail(Action<bool> onDone, string message)
        {
            IsRunning = false;
            SetState(UpdateState.Failed, "更新未完成", message, true, true);
            Debug.LogWarning("[更新] " + message);
            if (onDone != null)
            {
                onDone(false);
            }
        }

        /// <summary>
        /// Only a successful launch moves to Ready and quits. A launch error goes through Fail,
        /// just like a download error.
        /// </summary>
        private void LaunchInstaller(string packagePath, Action<bool> onDone)
        {
            string launchError;
            if (!WindowsUpdateLauncher.TryLaunch(packagePath, out launchError))
            {
                Fail(onDone, launchError);
                return;
            }

            IsRunning = false;
            SetState(UpdateState.Ready, "正在关闭游戏…", "更新程序会替换文件并自动重启。", false, false);
            if (onDone != null)
            {
                onDone(true);
            }
            QuitSoon();
        }

        private void QuitSoon()
        {
            StartCoroutine(QuitRoutine());
        }

        /// <summary>
        /// Waits two frames before quitting, which gives the view a chance to show the Ready state
        /// after onDone(true) has run.
        /// </summary>
        private IEnumerator QuitRoutine()
        {
            yield return null;
            yield return null;
            Application.Quit();
        }
    }
}
