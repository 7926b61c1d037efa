/*
 * Sends one JSON HTTP request through UnityWebRequest and exposes the outcome as a Task.
 * SendJsonAsync checks the URL, creates a TaskCompletionSource and passes the Send coroutine to
 * the host-supplied pump. The coroutine then completes that source from the frame loop. Failing to
 * start the coroutine, a send exception and a zero response code all come back as results with
 * status 0 and a message in Body, not as faulted tasks. An empty URL faults the task, and
 * cancellation cancels it.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Innovation.Workshop.Publishing;
using UnityEngine;
using UnityEngine.Networking;

namespace Innovation.Workshop.Unity
{
    /// <summary>
    /// 基于 <see cref="UnityWebRequest"/> 的 <see cref="IHttpTransport"/> 实现，
    /// 用于发送 JSON 请求。
    /// </summary>
    public sealed class UnityGiteeHttpTransport : IHttpTransport
    {
        /// <summary>
        /// Host coroutine starter, fixed at construction; every request's Send iterator is started
        /// through it.
        /// </summary>
        private readonly Func<IEnumerator, Coroutine> m_pump;

        /// <summary>请求的超时时间（秒）。</summary>
        public int TimeoutSeconds { get; set; }

        /// <summary>诊断用的日志。</summary>
        public Action<string> Log { get; set; }

        /// <param name="pump">
        /// 把一个 <see cref="IEnumerator"/> 交给宿主执行（例如 MonoBehaviour.StartCoroutine）；不得为 <c>null</c>。
        /// </param>
        public UnityGiteeHttpTransport(Func<IEnumerator, Coroutine> pump)
        {
            // A null pump is rejected immediately rather than failing later on the first request.
            if (pump == null)
            {
                throw new ArgumentNullException(nameof(pump));
            }

            m_pump = pump;
            // Default timeout of 60 seconds; Send copies it into request.timeout when the
            // coroutine begins running.
            TimeoutSeconds = 60;
        }

        /// <summary>
        /// The returned task is completed only by Send, except in the two early paths below;
        /// non-2xx HTTP statuses are results, not errors.
        /// </summary>
        public Task<HttpCallResult> SendJsonAsync(
            string method,
            string url,
            string jsonBody,
            System.Collections.Generic.IReadOnlyDictionary<string, string> headers,
            CancellationToken cancellationToken)
        {
            var completion = new TaskCompletionSource<HttpCallResult>();

            // An empty URL faults the task before any coroutine is created.
            if (string.IsNullOrEmpty(url))
            {
                completion.TrySetException(new ArgumentException("URL 为空", nameof(url)));
                return completion.Task;
            }

            try
            {
                // Calling Send only builds the iterator; nothing runs until the pump iterates it,
                // and a pump exception is turned into a status-0 result.
                m_pump(Send(method, url, jsonBody, headers, completion, cancellationToken));
            }
            catch (Exception ex)
            {
                // 传输层故障（无法发起请求）以 HTTP 0 上报，由调用方看到具体原因。
                completion.TrySetResult(new HttpCallResult { StatusCode = 0, Body = "无法发起请求：" + ex.Message });
            }

            return completion.Task;
        }

        private IEnumerator Send(
            string method,
            string url,
            string jsonBody,
            System.Collections.Generic.IReadOnlyDictionary<string, string> headers,
            TaskCompletionSource<HttpCallResult> completion,
            CancellationToken cancellationToken)
        {
            // A null or empty method falls back to GET; any other value is upper-cased, so "post"
            // is sent as "POST".
            var request = new UnityWebRequest(url, string.IsNullOrEmpty(method) ? "GET" : method.ToUpperInvariant());
            try
            {
                // A buffer handler keeps the whole response in memory so its text can be read
                // after completion.
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = TimeoutSeconds;

                if (!string.IsNullOrEmpty(jsonBody))
                {
                    // UTF8Encoding(false) emits no byte-order mark, so the body bytes start
                    // directly with the JSON. Content-Type is only set when there is a body, and
                    // caller headers are applied afterwards.
                    var bytes = new System.Text.UTF8Encoding(false).GetBytes(jsonBody);
                    request.uploadHandler = new UploadHandlerRaw(bytes);
                    request.SetRequestHeader("Content-Type", "application/json");
                }

                if (headers != null)
                {
                    foreach (var kv in headers)
                    {
                        // Entries with an empty name are skipped; a null value is sent as an empty
                        // string.
                        if (string.IsNullOrEmpty(kv.Key))
                        {
                            continue;
                        }

                        request.SetRequestHeader(kv.Key, kv.Value ?? string.Empty);
                    }
                }

                UnityWebRequestAsyncOperation op;
                try
                {
                    // A synchronous exception from starting the request becomes a status-0 result
                    // with a "send failed" message.
                    op = request.SendWebRequest();
                }
                catch (Exception ex)
                {
                    completion.TrySetResult(new HttpCallResult { StatusCode = 0, Body = "发送失败：" + ex.Message });
                    yield break;
                }

                // Polls once per frame; cancellation is checked before each yield, aborts the
                // request and cancels the task, after which the finally block disposes the
                // request.
                while (!op.isDone)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        request.Abort();
                        completion.TrySetCanceled();
                        yield break;
                    }

                    yield return null;
                }

                string body = null;
                // Reading text can throw, so the error is captured into the body string instead of
                // escaping the coroutine.
                if (request.downloadHandler != null)
                {
                    try
                    {
                        body = request.downloadHandler.text;
                    }
                    catch (Exception ex)
                    {
                        body = "(读取响应体失败：" + ex.Message + ")";
                    }
                }

                var responseCode = request.responseCode;
                // A response code of 0 means no HTTP response arrived; the body is replaced by
                // request.error, or a fixed message when that is empty.
                if (responseCode == 0)
                {
                    // 传输层失败（DNS/连接/超时等）
                    completion.TrySetResult(new HttpCallResult { StatusCode = 0, Body = string.IsNullOrEmpty(request.error) ? "请求未完成" : request.error });
                    yield break;
                }

                // Any real status, including 4xx and 5xx, is returned with its body; a null body
                // becomes an empty string.
                completion.TrySetResult(new HttpCallResult { StatusCode = (int)responseCode, Body = body ?? string.Empty });
            }
            finally
            {
                // Runs on every exit, including each yield break above, so the request is released
                // once the coroutine finishes.
                request.Dispose();
            }
        }
    }
}
