/*
 * Performs HTTP GET requests through UnityWebRequest, either returning the response text or
 * streaming the response into a file. Each is exposed as a Task that a host-pumped coroutine
 * completes. The public methods check their arguments and start FetchText or FetchFile. Those
 * coroutines poll the request once per frame and abort on cancellation. They end the task with a
 * result, cancellation, or an IOException carrying the status, error and URL. FetchFile raises
 * DownloadProgress every frame and attempts to delete the destination after a send failure,
 * cancellation or unsuccessful result. Exceptions from progress handlers are logged through the
 * optional Log callback and otherwise ignored.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Innovation.Workshop.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace Innovation.Workshop.Unity
{
    /// <summary>
    /// 基于 <see cref="UnityWebRequest"/> 的 <see cref="IWorkshopTransport"/> 实现。
    /// 请求由宿主驱动的协程逐帧推进；下载期间每帧上报一次进度。
    /// </summary>
    public sealed class UnityWorkshopTransport : IWorkshopTransport, IWorkshopTransportProgress
    {
        /// <summary>
        /// Host coroutine starter supplied at construction; both fetch coroutines are started
        /// through it.
        /// </summary>
        private readonly Func<IEnumerator, Coroutine> m_pump;

        /// <summary>
        /// 下载进度（已下载字节数，总字节数；总数未知时为 0）；在下载进行中可多次触发。
        /// </summary>
        public event Action<long, long> DownloadProgress;

        /// <summary>请求的超时时间（UnityWebRequest.timeout，以秒计）。</summary>
        public int TimeoutSeconds { get; set; }

        /// <summary>诊断用的日志接收回调。</summary>
        public Action<string> Log { get; set; }

        /// <param name="pump">
        /// 将一个 <see cref="IEnumerator"/> 交给宿主执行（通常是 <see cref="MonoBehaviour"/> 的 StartCoroutine）；不得为 <c>null</c>。
        /// </param>
        public UnityWorkshopTransport(Func<IEnumerator, Coroutine> pump)
        {
            if (pump == null)
            {
                throw new ArgumentNullException(nameof(pump));
            }

            m_pump = pump;
            // Default of 30 seconds, copied into request.timeout when each request is created.
            TimeoutSeconds = 30;
        }

        /// <summary>
        /// Resolves with the response text only when the request result is Success; every other
        /// outcome faults or cancels the task.
        /// </summary>
        public Task<string> GetTextAsync(string url, CancellationToken cancellationToken = default(CancellationToken))
        {
            var completion = new TaskCompletionSource<string>();
            if (string.IsNullOrEmpty(url))
            {
                completion.SetException(new ArgumentException("URL 为空", nameof(url)));
                return completion.Task;
            }

            try
            {
                // The iterator does not run until pumped; an exception from the pump itself faults
                // the task.
                m_pump(FetchText(url, completion, cancellationToken));
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }

            return completion.Task;
        }

        /// <summary>
        /// Resolves with the number of bytes written, measured from the file on disk when it
        /// exists.
        /// </summary>
        public Task<long> DownloadToFileAsync(string url, string destinationPath, CancellationToken cancellationToken = default(CancellationToken))
        {
            var completion = new TaskCompletionSource<long>();
            if (string.IsNullOrEmpty(url))
            {
                completion.SetException(new ArgumentException("URL 为空", nameof(url)));
                return completion.Task;
            }

            if (string.IsNullOrEmpty(destinationPath))
            {
                completion.SetException(new ArgumentException("目标路径为空", nameof(destinationPath)));
                return completion.Task;
            }

            try
            {
                m_pump(FetchFile(url, destinationPath, completion, cancellationToken));
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }

            return completion.Task;
        }

        private IEnumerator FetchText(string url, TaskCompletionSource<string> completion, CancellationToken cancellationToken)
        {
            // The using block disposes the request on every exit, including each yield break.
            using (var request = UnityWebRequest.Get(url))
            {
                request.timeout = TimeoutSeconds;
                UnityWebRequestAsyncOperation operation;
                try
                {
                    operation = request.SendWebRequest();
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                    yield break;
                }

                while (!operation.isDone)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        request.Abort();
                        completion.TrySetCanceled();
                        yield break;
                    }

                    yield return null;
                }

                // Anything other than Success, such as a connection failure or an HTTP error
                // status, faults with an IOException that combines the response code, error text
                // and URL.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    completion.TrySetException(new IOException("HTTP " + request.responseCode + " " + request.error + " (" + url + ")"));
                    yield break;
                }

                // A missing handler or null text is treated as an error, while an empty string is
                // returned as a valid result.
                var text = request.downloadHandler == null ? null : request.downloadHandler.text;
                if (text == null)
                {
                    completion.TrySetException(new IOException("响应为空 (" + url + ")"));
                    yield break;
                }

                completion.TrySetResult(text);
            }
        }

        private IEnumerator FetchFile(string url, string destinationPath, TaskCompletionSource<long> completion, CancellationToken cancellationToken)
        {
            // Clears any existing file at the destination before the download starts.
            DeleteQuietly(destinationPath);

            // 确保目标父目录存在。
            try
            {
                // GetDirectoryName gives null or empty for a bare file name, in which case no
                // directory is created.
                var directory = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
                yield break;
            }

            using (var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET))
            {
                DownloadHandlerFile fileHandler;
                try
                {
                    // Creating the file handler can throw, for example on an unusable path; that
                    // faults the task before any request is sent.
                    fileHandler = new DownloadHandlerFile(destinationPath);
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                    yield break;
                }
                // With removeFileOnAbort, Abort lets the handler delete its own partial file; the
                // DeleteQuietly call after Abort is a second attempt.
                fileHandler.removeFileOnAbort = true;
                request.downloadHandler = fileHandler;
                request.timeout = TimeoutSeconds;

                UnityWebRequestAsyncOperation operation;
                try
                {
                    operation = request.SendWebRequest();
                }
                catch (Exception ex)
                {
                    // 发送失败时不留下部分文件。
                    DeleteQuietly(destinationPath);
                    completion.TrySetException(ex);
                    yield break;
                }

                // Stays 0, meaning unknown, until a positive Content-Length is parsed. Once found
                // it is not re-read: a header of "1048576" fixes total at 1048576, while a
                // missing, zero or unparsable header leaves it at 0.
                var total = 0L;

                while (!operation.isDone)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        request.Abort();
                        DeleteQuietly(destinationPath);
                        completion.TrySetCanceled();
                        yield break;
                    }

                    if (total <= 0L)
                    {
                        var contentLength = request.GetResponseHeader("Content-Length");
                        long parsed;
                        if (!string.IsNullOrEmpty(contentLength) && long.TryParse(contentLength, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0L)
                        {
                            total = parsed;
                        }
                    }

                    // Reported every frame, even before headers arrive; downloadedBytes is
                    // unsigned and is cast to long.
                    ReportProgress((long)request.downloadedBytes, total);
                    yield return null;
                }

                // A failed transfer removes whatever was written before faulting the task.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    DeleteQuietly(destinationPath);
                    completion.TrySetException(new IOException("HTTP " + request.responseCode + " " + request.error + " (" + url + ")"));
                    yield break;
                }

                // 以磁盘上的实际文件长度为准。
                long handedOffBytes = (long)request.downloadedBytes;
                // The length on disk replaces the downloadedBytes count when the file exists; an
                // error while reading the file info faults the task.
                try
                {
                    if (File.Exists(destinationPath))
                    {
                        handedOffBytes = new FileInfo(destinationPath).Length;
                    }
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                    yield break;
                }

                // If the size was never known, the byte count doubles as the total, so a 5000-byte
                // download without Content-Length ends with a report of (5000, 5000).
                ReportProgress(handedOffBytes, total > 0L ? total : handedOffBytes);

                LogMessage("工坊传输：已下载 " + handedOffBytes + " 字节 → " + destinationPath);
                completion.TrySetResult(handedOffBytes);
            }
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are swallowed; other exceptions, such
        /// as those for a malformed path, still propagate to the caller.
        /// </summary>
        private static void DeleteQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
                // 尽力清理。
            }
            catch (UnauthorizedAccessException)
            {
                // 同上。
            }
        }

        private void ReportProgress(long downloaded, long total)
        {
            // The delegate is copied to a local so the null check and the call use the same
            // subscriber list.
            var handler = DownloadProgress;
            if (handler == null)
            {
                return;
            }

            try
            {
                // A throwing subscriber cannot break the download loop; its message is logged
                // instead.
                handler(downloaded, total);
            }
            catch (Exception ex)
            {
                LogMessage("工坊传输：进度回调抛异常（已忽略）：" + ex.Message);
            }
        }

        private void LogMessage(string message)
        {
            // Does nothing when no Log callback is assigned.
            var handler = Log;
            if (handler != null)
            {
                handler(message);
            }
        }
    }
}
