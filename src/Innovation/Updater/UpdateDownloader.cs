/*
 * Downloads one installer as a Unity coroutine and can resume across retries from whatever bytes
 * the .part file already holds on disk. Each attempt measures the .part file and sends a GET,
 * adding a Range header when that length is above zero. While data streams in, it checks the 200
 * or 206 status and the Content-Range against that offset. The attempt then finalizes the file,
 * cuts an error body back off the file, or deletes the file and starts over. FinalizeFile checks
 * the length and renames .part to the final path. Every exit reports once, through onSuccess or
 * onError.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine.Networking;

namespace Innovation.Updater
{
    /// <summary>
    /// 把安装包下载到 .part，校验长度后再改名为正式安装包。
    ///
    /// 下载失败时不删除已经写入的 .part 文件，下一次尝试用 Range 请求从它的
    /// 实际长度续传，并核对服务器返回的 Content-Range。
    /// </summary>
    public static class UpdateDownloader
    {
        /// <param name="url">安装包的下载地址。</param>
        /// <param name="partPath">临时下载文件的绝对路径。</param>
        /// <param name="finalPath">最终安装包的绝对路径。</param>
        /// <param name="expectedSize">安装包长度；服务器回应不一致时会自动重置重下。</param>
        /// <param name="timeoutSeconds">单次请求的超时秒数。</param>
        /// <param name="onProgress">下载进度回调（已下载字节, 总字节；未知总长时是 -1）。</param>
        /// <param name="onSuccess">下载完成且落盘成功时回调，参数是安装包绝对路径。</param>
        /// <param name="onError">下载失败时回调，参数是错误描述。</param>
        /// <param name="onRetry">开始自动重试时回调（刚进入下载循环的那次不算重试，不会被它调到），参数是第几次尝试，从 2 起。</param>
        public static IEnumerator Download(string url, string partPath, string finalPath, long expectedSize,
            int timeoutSeconds, Action<long, long> onProgress, Action<string> onSuccess, Action<string> onError,
            Action<int> onRetry = null)
        {
            // DownloadHandlerFile needs the parent folder of the .part file to exist. When
            // EnsureDirectory fails, it has already called onError, so the coroutine just ends.
            if (!EnsureDirectory(partPath, onError))
            {
                yield break;
            }

            // The counter starts at 1 and every failure path increments it, restarts included. A
            // server that keeps ignoring Range therefore still stops after maxAttempts tries.
            const int maxAttempts = UpdateConfig.DownloadAttempts;
            string lastError = null;
            int attempt = 1;
            while (attempt <= maxAttempts)
            {
                // The wait grows linearly: attempt 2 waits 1.5 s and attempt 3 waits 3 s. It is
                // measured in real time, so a paused timeScale does not stall it.
                if (attempt > 1)
                {
                    if (onRetry != null)
                    {
                        onRetry(attempt);
                    }

                    // 给网络一点恢复时间，也避免刚断开就立刻发起下一次连接。
                    // 每次只根据 .part 的真实长度续传，绝不相信失败前的内存状态。
                    yield return new UnityEngine.WaitForSecondsRealtime(1.5f * (attempt - 1));
                }

                // ExistingLength returns 0 for a missing, empty or oversized file and deletes the
                // oversized one. An offset above expectedSize therefore never reaches the Range
                // header.
                long offset = ExistingLength(partPath, expectedSize);
                Report(onProgress, offset, expectedSize);
                // With a known size, a .part that already reaches it is finalized without any
                // request, for example expectedSize 1000 with 1000 bytes on disk. If the rename
                // fails, the file is dropped and the next attempt downloads from zero.
                if (expectedSize > 0 && offset >= expectedSize)
                {
                    string completeError;
                    if (FinalizeFile(partPath, finalPath, expectedSize, out completeError))
                    {
                        // 上一次的连接在下载完成后被打断时会走到这里，
                        // 安装包其实已经齐了，不必再向服务器确认一遍。
                        Report(onProgress, expectedSize, expectedSize);
                        if (onSuccess != null)
                        {
                            onSuccess(finalPath);
                        }
                        yield break;
                    }

                    lastError = completeError;
                    DeleteQuietly(partPath);
                    attempt++;
                    continue;
                }

                // These flags record how this attempt ended. restart means the server answered
                // outside the requested range and the .part must go. discardResponse means an
                // error body may have been appended and must be cut off. completed means the
                // transfer succeeded.
                bool restart = false;
                bool discardResponse = false;
                bool completed = false;
                string attemptError = null;
                // try/catch 里不能 yield，所以先在这里准备好 request，出错时显式 Dispose()。
                UnityWebRequest request = null;
                try
                {
                    request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET);
                    // The second argument makes the handler append when resuming, so new bytes
                    // land after the existing offset. removeFileOnAbort is false, so Abort or a
                    // failure leaves the partial file for the next attempt.
                    var handler = new DownloadHandlerFile(partPath, offset > 0);
                    handler.removeFileOnAbort = false;
                    request.downloadHandler = handler;
                    request.timeout = timeoutSeconds;
                    request.redirectLimit = 8;
                    // An open-ended range asks for everything from the offset onward, for example
                    // offset 4096 sends "bytes=4096-".
                    if (offset > 0)
                    {
                        request.SetRequestHeader("Range", "bytes=" + offset + "-");
                    }
                }
                catch (Exception prepareError)
                {
                    // Errors while preparing the request end the whole download without a retry.
                    if (request != null)
                    {
                        request.Dispose();
                    }
                    Fail(onError, "无法准备下载文件：" + prepareError.Message);
                    yield break;
                }

                // The using block disposes the request on every path out of it, including the
                // break after Abort.
                using (request)
                {
                    UnityWebRequestAsyncOperation operation = null;
                    try
                    {
                        // An exception from SendWebRequest counts as one failed attempt and is
                        // retried, not treated as fatal.
                        operation = request.SendWebRequest();
                    }
                    catch (Exception sendError)
                    {
                        attemptError = "下载发起失败：" + sendError.Message;
                    }

                    if (operation != null)
                    {
                        // knownTotal starts from expectedSize. When that is unknown, it is filled
                        // in once from Content-Length plus the offset, for example offset 400 and
                        // Content-Length 600 give 1000.
                        long knownTotal = expectedSize;
                        while (!operation.isDone)
                        {
                            // The headers are checked as soon as a 200 or 206 status is visible,
                            // so a wrong range is aborted early. While the status is still 0, the
                            // check waits for a later frame.
                            if (request.responseCode == 200 || request.responseCode == 206)
                            {
                                // 服务器没有按请求的断点回应时，立即中止并从头重下。
                                if (!AcceptResponse(request, offset, expectedSize))
                                {
                                    restart = true;
                                    request.Abort();
                                    break;
                                }
                            }

                            long responseLength;
                            if (knownTotal <= 0 && long.TryParse(request.GetResponseHeader("Content-Length"), out responseLength)
                                && responseLength > 0)
                            {
                                knownTotal = offset + responseLength;
                            }
                            // Progress counts the resumed bytes plus this request's bytes, once
                            // per frame. yield return null hands control back to Unity until the
                            // next frame.
                            Report(onProgress, offset + (long)request.downloadedBytes, knownTotal);
                            yield return null;
                        }

                        // The status is checked again after completion because a short response
                        // can finish before the loop ever sees its headers. A 416 means the offset
                        // lies outside the server's file, so the .part is discarded as well.
                        if (request.responseCode == 416 ||
                            ((request.responseCode == 200 || request.responseCode == 206) &&
                             !AcceptResponse(request, offset, expectedSize)))
                        {
                            restart = true;
                        }

                        // Statuses such as 404 or 500 land here. A responseCode of 0 means no
                        // response arrived; it falls through to the generic failure below without
                        // truncation.
                        if (!restart && request.responseCode != 0 && request.responseCode != 200 && request.responseCode != 206)
                        {
                            // 错误响应的正文可能已经追加进 .part，稍后要截回断点长度。
                            discardResponse = true;
                        }

                        // A 200 or 206 that ends in a network or timeout error still fails the
                        // attempt. Its appended bytes stay on disk, and the next attempt resumes
                        // after them.
                        if (!restart && (request.result != UnityWebRequest.Result.Success || discardResponse))
                        {
                            attemptError = "下载失败：HTTP " + request.responseCode + " " + request.error;
                        }
                        else if (!restart)
                        {
                            completed = true;
                        }
                    }
                    operation = null;
                }

                // A restart always deletes the .part. The next attempt then sends no Range header,
                // and a plain 200 from offset 0 is accepted.
                if (restart)
                {
                    DeleteQuietly(partPath);
                    lastError = "服务器不支持断点续传，已从头重新下载";
                    attempt++;
                    continue;
                }

                // If the file cannot be cut back to the offset, resuming would splice the error
                // body into the installer. The download therefore stops here instead of retrying.
                if (discardResponse)
                {
                    if (!RestoreLength(partPath, offset))
                    {
                        Fail(onError, "无法恢复下载断点，请检查下载目录权限或剩余空间");
                        yield break;
                    }
                }

                // An unfinished attempt keeps its bytes on disk and the loop goes round again. The
                // last message stored here is what onError sees if every attempt fails.
                if (!completed)
                {
                    lastError = attemptError ?? "下载失败";
                    UnityEngine.Debug.LogWarning("[更新] 第 " + attempt + "/" + maxAttempts + " 次下载未完成：" + lastError);
                    attempt++;
                    continue;
                }

                string finalError;
                // When expectedSize is 0 or negative, FinalizeFile accepts any non-empty file.
                if (FinalizeFile(partPath, finalPath, expectedSize, out finalError))
                {
                    // With an unknown size, the final progress total is read back from the renamed
                    // file. A read failure reports 0/0 rather than failing a download that already
                    // succeeded.
                    long finalTotal = expectedSize;
                    if (finalTotal <= 0)
                    {
                        try
                        {
                            finalTotal = new FileInfo(finalPath).Length;
                        }
                        catch (Exception)
                        {
                            finalTotal = 0;
                        }
                    }
                    Report(onProgress, finalTotal, finalTotal);
                    if (onSuccess != null)
                    {
                        onSuccess(finalPath);
                    }
                    yield break;
                }

                // A failed rename or a size mismatch after a complete transfer discards the .part,
                // so the next attempt starts from zero.
                lastError = finalError;
                DeleteQuietly(partPath);
                attempt++;
            }

            // This is reached only after every attempt ended without success. lastError carries
            // the reason from the final attempt.
            Fail(onError, "下载失败（已尝试 " + maxAttempts + " 次）：" + (lastError ?? "未知错误"));
        }

        private static bool AcceptResponse(UnityWebRequest request, long offset, long expectedSize)
        {
            if (request.responseCode == 200)
            {
                return offset == 0;
            }

            if (request.responseCode != 206)
            {
                return false;
            }

            string contentRange = request.GetResponseHeader("Content-Range");
            if (string.IsNullOrEmpty(contentRange) || !contentRange.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Substring(6) drops "bytes ". Splitting on '-' and '/' must then give exactly three
            // numbers.
            string[] pieces = contentRange.Substring(6).Split('-', '/');
            long rangeStart;
            long rangeEnd;
            long rangeTotal;
            return pieces.Length == 3 &&
                   long.TryParse(pieces[0], out rangeStart) && rangeStart == offset &&
                   long.TryParse(pieces[1], out rangeEnd) && rangeEnd >= rangeStart &&
                   long.TryParse(pieces[2], out rangeTotal) && rangeTotal > rangeEnd &&
                   (expectedSize <= 0 || rangeTotal == expectedSize);
        }

        /// <summary>
        /// Cuts the file back to the given length to drop an appended error body. A missing file
        /// counts as success because there is nothing to remove, and any I/O error returns false.
        /// </summary>
        private static bool RestoreLength(string path, long length)
        {
            try
            {
                if (File.Exists(path))
                {
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write))
                    {
                        stream.SetLength(length);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool EnsureDirectory(string partPath, Action<string> onError)
        {
            string directory = Path.GetDirectoryName(partPath);
            // A bare file name yields an empty directory, meaning the current one, so nothing
            // needs to be created.
            if (string.IsNullOrEmpty(directory))
            {
                return true;
            }

            try
            {
                Directory.CreateDirectory(directory);
                return true;
            }
            catch (Exception error)
            {
                Fail(onError, "创建下载目录失败：" + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns how many bytes to resume from. A missing path, an empty file or any I/O error
        /// all mean starting at 0.
        /// </summary>
        private static long ExistingLength(string partPath, long expectedSize)
        {
            try
            {
                if (string.IsNullOrEmpty(partPath) || !File.Exists(partPath))
                {
                    return 0;
                }

                long length = new FileInfo(partPath).Length;
                if (length <= 0)
                {
                    return 0;
                }

                // 比预期还长的临时文件不可续传，删掉后从头下载。
                if (expectedSize > 0 && length > expectedSize)
                {
                    DeleteQuietly(partPath);
                    return 0;
                }

                return length;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Checks the .part once more, then replaces any existing installer at finalPath with it. A
        /// missing or empty file fails without touching finalPath. With a known size, so does any
        /// length other than expectedSize. An exception from the move becomes the error message
        /// instead of escaping.
        /// </summary>
        private static bool FinalizeFile(string partPath, string finalPath, long expectedSize, out string error)
        {
            error = null;
            try
            {
                if (!File.Exists(partPath))
                {
                    error = "下载结果为空文件";
                    return false;
                }

                long actualSize = new FileInfo(partPath).Length;
                if (actualSize <= 0)
                {
                    error = "下载结果为空文件";
                    return false;
                }
                if (expectedSize > 0 && actualSize != expectedSize)
                {
                    error = "下载不完整：" + actualSize + " / " + expectedSize + " 字节";
                    return false;
                }

                // The old installer is removed first because File.Move does not overwrite an
                // existing target.
                DeleteQuietly(finalPath);
                File.Move(partPath, finalPath);
                return true;
            }
            catch (Exception saveError)
            {
                error = "保存安装包失败：" + saveError.Message;
                return false;
            }
        }

        private static void Report(Action<long, long> onProgress, long downloaded, long total)
        {
            if (onProgress == null)
            {
                return;
            }

            try
            {
                onProgress(downloaded, total);
            }
            catch (Exception)
            {
                // 进度界面不应中断真实下载和安装校验。
            }
        }

        private static void Fail(Action<string> onError, string message)
        {
            if (onError != null)
            {
                onError(message);
            }
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // 残留一个临时文件不该让一次真实下载失败。
            }
        }
    }
}
