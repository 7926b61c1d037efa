/*
 * Installs one workshop pack. After checking the pack, the download folder, the target file name
 * and the script policy, it tries each download source in order into a single target file and
 * stops at the first successful download. It then verifies the file's SHA-256 and, optionally, its
 * byte count before handing the file to the host's import callback and an optional follow-up
 * callback. Every outcome is returned as a WorkshopInstallResult whose status says where it
 * stopped, and a failed hash or size check deletes the file. Transport progress events are
 * forwarded only while the download loop runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Innovation.Workshop.Core
{
    /// <summary>安装结果。</summary>
    public sealed class WorkshopInstallResult
    {
        public WorkshopInstallStatus Status { get; set; }
        public WorkshopPackInfo Pack { get; set; }
        public string FilePath { get; set; }                 // 落盘路径
        public List<string> AttemptedUrls { get; private set; }
        public List<string> Errors { get; private set; }
        public long Bytes { get; set; }
        public string Sha256 { get; set; }                   // 实算值
        /// <summary>
        /// Only the Installed status counts as success, and that includes the download-only case
        /// with no importer.
        /// </summary>
        public bool Success { get { return Status == WorkshopInstallStatus.Installed; } }
        public string Message { get; set; }

        public WorkshopInstallResult()
        {
            AttemptedUrls = new List<string>();
            Errors = new List<string>();
        }

        /// <summary>
        /// Early-exit results carry empty attempt and error lists and zero bytes, because no
        /// download was tried.
        /// </summary>
        public static WorkshopInstallResult Fail(WorkshopInstallStatus status, WorkshopPackInfo pack, string message)
        {
            return new WorkshopInstallResult { Status = status, Pack = pack, Message = message };
        }
    }

    /// <summary>
    /// 工坊安装器：按 source 候选顺序尝试下载 → 强制校验 sha256 → 写盘 →
    /// 把“已落盘的”模组包交给宿主提供的导入回调。
    ///
    /// 设计要点：
    /// - 下载目录不能在禁用目录之内；
    /// - 校验失败删除下载文件，绝不保留可能被后续流水线误用的坏包；
    /// - 导入交给宿主的导入回调，不在此重建解码/解压/登记。
    /// </summary>
    public sealed class WorkshopInstaller
    {
        private readonly IWorkshopTransport m_transport;
        private readonly string m_downloadDirectory;
        private readonly string m_forbiddenDirectory;

        public Action<string> Log { get; set; }
        /// <summary>进度回调 (doneBytes, totalBytes)。UI 用它刷屏。</summary>
        public Action<long, long> Progress { get; set; }
        /// <summary>
        /// 导入回调（宿主提供）。
        /// 参数 filePath = 已落盘且 sha256 已校验通过的路径；pack = 信封清单。
        /// 正常完成 = 进库成功；抛异常 = 进库失败。
        /// null = 只下载不进库（诊断/测试用）。
        /// </summary>
        public Func<string, WorkshopPackInfo, Task> Importer { get; set; }
        /// <summary>包进库成功后、返回前跑的补装回调。
        /// 返回追加到结果消息末尾的一句话；抛异常被吞掉（警告化），
        /// 补装失败绝不撤销已进库的包。</summary>
        public Func<string, WorkshopPackInfo, string> AfterImport { get; set; }
        /// <summary>是否允许安装脚本型包（requiresScript=true）。默认拒绝，让用户显式开启。</summary>
        public bool AllowScriptPacks { get; set; }
        /// <summary>是否在 size 字段存在时校验字节数（默认开）。</summary>
        public bool VerifySize { get; set; }
        /// <summary>导入失败时是否保留下载文件（默认保留）。</summary>
        public bool KeepFileOnImportFailure { get; set; }
        /// <summary>把 pack 映射成本地文件名。必须是纯文件名，不能含路径分隔符。</summary>
        public Func<WorkshopPackInfo, string> FileNameFactory { get; set; }

        /// <summary>
        /// Only the transport and the download folder are checked here. Both folders are normalized
        /// once, so later containment checks compare normalized forms. Size verification and
        /// keeping files after an import failure start on, while script packs stay rejected until
        /// AllowScriptPacks is set.
        /// </summary>
        public WorkshopInstaller(IWorkshopTransport transport, string downloadDirectory, string forbiddenDirectory)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            if (string.IsNullOrEmpty(downloadDirectory)) throw new ArgumentException("下载目录不能为空", "downloadDirectory");
            m_transport = transport;
            m_downloadDirectory = PathSafety.Normalize(downloadDirectory);
            m_forbiddenDirectory = PathSafety.Normalize(forbiddenDirectory);
            VerifySize = true;
            KeepFileOnImportFailure = true;
            FileNameFactory = DefaultFileName;
        }

        public string DownloadDirectory { get { return m_downloadDirectory; } }

        /// <summary>下载目录安全校验：不得位于禁用目录之内。</summary>
        public bool IsDownloadDirectorySafe()
        {
            // Equal paths also count as unsafe, so downloading straight into the forbidden folder
            // is refused too.
            return !PathSafety.IsInsideOrEqual(m_forbiddenDirectory, m_downloadDirectory);
        }

        public static string DefaultFileName(WorkshopPackInfo pack)
        {
            // Example: id foo and version 1.2.0 give foo-1.2.0.zip; the name still goes through
            // sanitizing in ResolveTargetPath.
            return pack.Id + "-" + pack.Version + ".zip";
        }

        /// <summary>解析包的落盘路径：按 FileNameFactory → 净化为纯文件名 → 联到下载目录。不可净化或逃逸 → null。</summary>
        public string ResolveTargetPath(WorkshopPackInfo pack)
        {
            if (pack == null)
            {
                return null;
            }
            // The factory's name must sanitize to a plain file name, and the combined path must
            // still sit inside the download folder. Any failure returns null, which InstallAsync
            // reports as InvalidPack.
            string rawName = FileNameFactory(pack);
            string safeName;
            if (!PathSafety.TrySanitizeFileName(rawName, out safeName))
            {
                return null;
            }
            string fullPath = PathSafety.Combine(m_downloadDirectory, safeName);
            if (!PathSafety.IsInsideOrEqual(m_downloadDirectory, fullPath))
            {
                return null;
            }
            return fullPath;
        }

        /// <summary>
        /// 下载 + 校验 + 落盘 + 交导入回调。候选源由端点规划给出（第一个命中即止）。
        /// </summary>
        public Task<WorkshopInstallResult> InstallAsync(WorkshopPackInfo pack, WorkshopIndex index, WorkshopEndpointPlan plan, CancellationToken cancellationToken = default(CancellationToken))
        {
            // This method is not async, so a null plan throws to the caller directly rather than
            // through the returned task. The source list and its order come entirely from the
            // plan.
            if (plan == null) throw new ArgumentNullException("plan");
            return InstallAsync(pack, plan.ResolveDownloadSources(pack, index), cancellationToken);
        }

        public async Task<WorkshopInstallResult> InstallAsync(WorkshopPackInfo pack, IReadOnlyList<string> sources, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Checks run in a fixed order and the first failure wins: pack, download folder, hash
            // format, file name, script policy, then sources. Nothing touches the disk until all
            // of them pass.
            if (pack == null)
            {
                return WorkshopInstallResult.Fail(WorkshopInstallStatus.InvalidPack, null, "包信息为空");
            }
            if (!IsDownloadDirectorySafe())
            {
                return WorkshopInstallResult.Fail(WorkshopInstallStatus.UnsafeDownloadDirectory, pack,
                    "下载目录不能位于 " + m_forbiddenDirectory + " 之内（INAddonManager.cs:193-196 会拒绝导入）");
            }
            if (!pack.HasValidSha256)
            {
                return WorkshopInstallResult.Fail(WorkshopInstallStatus.InvalidPack, pack,
                    "index.json 的 sha256 缺失或不是 64 位十六进制，拒绝下载");
            }
            string targetPath = ResolveTargetPath(pack);
            if (targetPath == null)
            {
                return WorkshopInstallResult.Fail(WorkshopInstallStatus.InvalidPack, pack, "包的 id/version 不能安全地作为文件名");
            }
            if (pack.RequiresScript && !AllowScriptPacks)
            {
                return WorkshopInstallResult.Fail(WorkshopInstallStatus.RejectedRequiresScript, pack,
                    "包含脚本资源，需显式开启脚本型包（R2 风险）");
            }
            if (sources == null || sources.Count == 0)
            {
                return WorkshopInstallResult.Fail(WorkshopInstallStatus.NoSources, pack, "没有可用的下载地址");
            }

            WorkshopInstallResult result = new WorkshopInstallResult();
            result.Pack = pack;
            result.FilePath = targetPath;

            // 进度转发（传输层支持时）
            Action<long, long> report = Progress;
            // Progress is forwarded only when a Progress callback is set and the transport
            // implements the progress interface. The callback is captured once, so changing
            // Progress mid-install does not affect this run.
            IWorkshopTransportProgress progressSource = report != null ? (m_transport as IWorkshopTransportProgress) : null;
            Action<long, long> progressHandler = null;
            if (progressSource != null)
            {
                progressHandler = delegate(long done, long total) { report(done, total); };
                progressSource.DownloadProgress += progressHandler;
            }

            bool downloaded = false;
            try
            {
                for (int i = 0; i < sources.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string url = sources[i];
                    result.AttemptedUrls.Add(url);
                    long bytes = 0;
                    try
                    {
                        if (!string.IsNullOrEmpty(m_downloadDirectory))
                        {
                            Directory.CreateDirectory(m_downloadDirectory);
                        }
                        // Each attempt starts with no target file, so bytes left by an earlier
                        // failed source or an earlier install cannot be mistaken for the new
                        // download.
                        DeleteFileQuietly(targetPath);   // 清掉上次失败遗留的半成品
                        bytes = await m_transport.DownloadToFileAsync(url, targetPath, cancellationToken);
                        result.Bytes = bytes;
                        // Each source adds one Errors entry aligned with AttemptedUrls; the empty
                        // entry marks the source that succeeded.
                        result.Errors.Add(string.Empty);
                        downloaded = true;
                        if (report != null)
                        {
                            // Final progress tick. With no declared size the total is the
                            // downloaded count, for example 5000 of 5000, so the bar ends full.
                            report(bytes, pack.Size > 0 ? pack.Size : bytes);
                        }
                        LogMessage("工坊下载：" + pack.Id + " 来自 " + url + "（" + bytes + " 字节）");
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled download removes the partial file and propagates; the
                        // finally block still unsubscribes from progress.
                        DeleteFileQuietly(targetPath);
                        throw;
                    }
                    catch (Exception exception)
                    {
                        result.Errors.Add(exception.Message);
                        LogMessage("工坊下载：" + url + " 失败（" + exception.Message + "）");
                    }
                }
            }
            finally
            {
                // 进度通知必须撤销订阅；否则传输层会继续向已死对象转发回调
                if (progressSource != null && progressHandler != null)
                {
                    progressSource.DownloadProgress -= progressHandler;
                }
            }

            // No source succeeded, and the error list already holds one message per source tried.
            if (!downloaded)
            {
                result.Status = WorkshopInstallStatus.DownloadFailed;
                result.Message = "所有下载地址都失败（" + sources.Count + " 个）";
                return result;
            }

            // 强制 sha256 校验
            string actualSha256;
            try
            {
                // If the file cannot be read for hashing, it is deleted and the result is
                // DownloadFailed rather than HashMismatch.
                actualSha256 = Sha256Util.ComputeHexFile(targetPath);
            }
            catch (Exception exception)
            {
                DeleteFileQuietly(targetPath);
                result.Status = WorkshopInstallStatus.DownloadFailed;
                result.Message = "下载文件无法读取：" + exception.Message;
                return result;
            }
            result.Sha256 = actualSha256;
            // The comparison is ordinal and case-sensitive. TryFromJson stores the expected hash
            // lowercased, so the computed hex must come back in the same case to match.
            if (!string.Equals(actualSha256, pack.Sha256, StringComparison.Ordinal))
            {
                DeleteFileQuietly(targetPath);
                result.Status = WorkshopInstallStatus.HashMismatch;
                result.Message = "sha256 校验失败，已删除下载文件：" + Sha256Util.Describe(pack.Sha256, actualSha256);
                LogMessage("工坊安装：" + pack.Id + " " + result.Message);
                return result;
            }
            // Runs after the hash check, so a file that fails both reports HashMismatch. It
            // compares the byte count the transport returned, and a Size of 0 means no declared
            // size, which skips the check.
            if (VerifySize && pack.Size > 0 && result.Bytes != pack.Size)
            {
                DeleteFileQuietly(targetPath);
                result.Status = WorkshopInstallStatus.SizeMismatch;
                result.Message = "字节数不符，已删除下载文件：期望 " + pack.Size + "，实际 " + result.Bytes;
                return result;
            }

            // Captured once so the null check and the call use the same delegate.
            Func<string, WorkshopPackInfo, Task> importer = Importer;
            if (importer == null)
            {
                // 没有导入回调：只是落盘（诊断用）
                result.Status = WorkshopInstallStatus.Installed;
                result.Message = "已下载（未配置导入器，仅落盘）";
                return result;
            }
            try
            {
                await importer(targetPath, pack);
            }
            catch (Exception exception)
            {
                // The file has already passed the hash and size checks, so by default it stays on
                // disk after an import error.
                if (!KeepFileOnImportFailure)
                {
                    DeleteFileQuietly(targetPath);
                }
                result.Status = WorkshopInstallStatus.ImportFailed;
                result.Message = "导入失败：" + exception.Message;
                LogMessage("工坊安装：" + pack.Id + " " + result.Message);
                return result;
            }

            // Set before AfterImport runs, so nothing in the follow-up step can change the
            // Installed status.
            result.Status = WorkshopInstallStatus.Installed;
            result.Message = "安装完成：" + pack.Name + " " + pack.Version;

            // 补装：无论成败绝不撤销已进库的包
            Func<string, WorkshopPackInfo, string> afterImport = AfterImport;
            if (afterImport != null)
            {
                try
                {
                    string extra = afterImport(targetPath, pack);
                    if (!string.IsNullOrEmpty(extra))
                    {
                        result.Message = result.Message + "；" + extra;
                        LogMessage("工坊安装（补装）：" + extra);
                    }
                }
                catch (Exception exception)
                {
                    // A follow-up failure only extends the message; the status stays Installed.
                    result.Message = result.Message + "；装置补装失败：" + exception.Message;
                    LogMessage("工坊安装：装置补装失败（包本身已装好）：" + exception.Message);
                }
            }
            LogMessage("工坊安装：" + result.Message);
            return result;
        }

        /// <summary>
        /// Deletion errors are logged and swallowed so that cleanup never hides the failure that
        /// triggered it.
        /// </summary>
        private void DeleteFileQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception)
            {
                LogMessage("工坊下载：删除临时文件失败（" + exception.Message + "）");
            }
        }

        private void LogMessage(string message)
        {
            Action<string> handler = Log;
            if (handler != null)
            {
                handler(message);
            }
        }
    }
}
