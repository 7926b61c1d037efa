/*
 * Fetches a text body with one GET inside a Unity coroutine, with no retries. It sends the
 * request, waits for the whole response, then calls exactly one of onSuccess or onError. A failure
 * message carries the HTTP status and Unity's error text.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Innovation.Updater
{
    /// <summary>
    /// 更新器专用的小型 HTTP 读取器。安装包下载不在这里做，请看 <see cref="UpdateDownloader"/>。
    /// </summary>
    public static class UpdateHttp
    {
        /// <summary>
        /// 取回文本（JSON）响应。<paramref name="timeoutSeconds"/> 是请求的超时秒数。
        /// </summary>
        public static IEnumerator GetText(string url, int timeoutSeconds, Action<string> onSuccess, Action<string> onError)
        {
            // The using block disposes the request on every exit, including each yield break.
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.timeout = timeoutSeconds;
                request.redirectLimit = 8;

                UnityWebRequestAsyncOperation operation;
                try
                {
                    operation = request.SendWebRequest();
                }
                catch (Exception sendError)
                {
                    Fail(onError, "请求发起失败：" + sendError.Message);
                    yield break;
                }

                // Yielding the async operation suspends the coroutine until the request finishes,
                // whether it succeeds or not.
                yield return operation;

                // Any non-success result is reported as "HTTP <code> <error>", including a
                // connection error with responseCode 0.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Fail(onError, "HTTP " + request.responseCode + " " + request.error);
                    yield break;
                }

                // Only a null body is rejected. An empty string still reaches onSuccess as empty
                // text.
                string body = request.downloadHandler == null ? null : request.downloadHandler.text;
                if (body == null)
                {
                    Fail(onError, "响应为空");
                    yield break;
                }

                if (onSuccess != null)
                {
                    onSuccess(body);
                }
            }
        }

        private static void Fail(Action<string> onError, string message)
        {
            if (onError != null)
            {
                onError(message);
            }
        }
    }
}
