// Stand-in for UnityEngine.Networking (UnityWebRequest, its upload and download handlers), handing on to
// System.Net.Http. The setting UNITY_HOST_MAP ("gitee.com=http://127.0.0.1:5080", several joined
// by ',' or ';') sends requests for a named host to that address on this machine, path and query
// kept. Nothing here reaches the internet: a request for any other host that is not this machine
// fails as a connection error. The request runs on a worker thread; its operation is done once
// the body is stored, and the state (responseCode, headers, downloadedBytes) shows as it arrives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource m_Abort = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation m_Operation;
        private Task m_Worker;
        private long m_DownloadedBytes;
        private volatile bool m_Aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        /// <summary>
        /// Only a Get factory taking a string is offered; Unity's class also has a Get(Uri)
        /// overload and Post, Put, Head and Delete factories.
        /// </summary>
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref m_DownloadedBytes);

        public void SetRequestHeader(string name, string value) => m_RequestHeaders[name] = value;

        public string GetResponseHeader(string name)
        {
            lock (m_ResponseHeaders) return m_ResponseHeaders.TryGetValue(name, out string v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            m_Operation = new UnityWebRequestAsyncOperation();
            m_Worker = Task.Run(Run);
            return m_Operation;
        }

        /// <summary>Stops the request: it ends as a connection error, "Request aborted".</summary>
        public void Abort()
        {
            m_Aborted = true;
            m_Abort.Cancel();
        }

        /// <summary>Aborts a request still running and waits for it to let go of its handler.</summary>
        public void Dispose()
        {
            if (m_Operation != null && !m_Operation.isDone) Abort();
            m_Worker?.Wait(TimeSpan.FromSeconds(5));
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        }

        private async Task Run()
        {
            using var timeoutSource = new CancellationTokenSource();
            if (timeout > 0) timeoutSource.CancelAfter(TimeSpan.FromSeconds(timeout));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(m_Abort.Token, timeoutSource.Token);
            DownloadHandler handler = downloadHandler;
            try
            {
                Uri target = HostMap.Resolve(url);
                if (target == null)
                {
                    Finish(Result.ConnectionError, "Cannot resolve destination host");
                    return;
                }
                handler?.Open();
                using var client = new HttpClient(new SocketsHttpHandler
                {
                    UseProxy = false,
                    AllowAutoRedirect = redirectLimit > 0,
                    MaxAutomaticRedirections = Math.Max(1, redirectLimit),
                }) { Timeout = Timeout.InfiniteTimeSpan };
                using var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target);
                if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                foreach (var header in m_RequestHeaders)
                {
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value)) message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                lock (m_ResponseHeaders)
                {
                    foreach (var h in response.Headers) m_ResponseHeaders[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in response.Content.Headers) m_ResponseHeaders[h.Key] = string.Join(", ", h.Value);
                }
                responseCode = (long)response.StatusCode;
                using (Stream body = await response.Content.ReadAsStreamAsync(linked.Token))
                {
                    byte[] buffer = new byte[81920];
                    int n;
                    while ((n = await body.ReadAsync(buffer, 0, buffer.Length, linked.Token)) > 0)
                    {
                        handler?.Receive(buffer, n);
                        Interlocked.Add(ref m_DownloadedBytes, n);
                    }
                }
                handler?.Close(false);
                if (responseCode >= 400) Finish(Result.ProtocolError, "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase);
                else Finish(Result.Success, null);
            }
            catch (Exception e)
            {
                handler?.Close(m_Aborted);
                if (m_Aborted) Finish(Result.ConnectionError, "Request aborted");
                else if (timeoutSource.IsCancellationRequested) Finish(Result.ConnectionError, "Request timeout");
                else if (e is HttpRequestException) Finish(Result.ConnectionError, "Cannot connect to destination host");
                else Finish(Result.DataProcessingError, e.Message);
            }
        }

        private void Finish(Result r, string message)
        {
            result = r;
            error = message;
            m_Operation.Complete();
        }
    }

    /// <summary>
    /// Adds nothing to AsyncOperation, while Unity's version also exposes the webRequest that
    /// started it.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>
    /// Unity's UploadHandler also has a contentType. There is none here, so a Content-Type reaches
    /// the request only through SetRequestHeader, and only when an upload handler gives the request
    /// a body.
    /// </summary>
    public abstract class UploadHandler : IDisposable
    {
        public virtual byte[] data => null;
        public virtual void Dispose() { }
    }

    /// <summary>Sends these bytes as the request's body.</summary>
    public sealed class UploadHandlerRaw : UploadHandler
    {
        private readonly byte[] m_Data;

        public UploadHandlerRaw(byte[] data) { m_Data = data; }

        public override byte[] data => m_Data;
    }

    /// <summary>
    /// Unity's DownloadHandler also exposes data, isDone and error. In this stub data exists only
    /// on DownloadHandlerBuffer and DownloadHandlerTexture, and the base text is null.
    /// </summary>
    public abstract class DownloadHandler : IDisposable
    {
        public virtual string text => null;
        internal virtual void Open() { }
        internal abstract void Receive(byte[] buffer, int count);
        internal virtual void Close(bool aborted) { }
        public virtual void Dispose() { }
    }

    /// <summary>Keeps the body in memory.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        private readonly MemoryStream m_Body = new MemoryStream();

        public byte[] data { get { lock (m_Body) return m_Body.ToArray(); } }
        public override string text => Encoding.UTF8.GetString(data);

        internal override void Receive(byte[] buffer, int count)
        {
            lock (m_Body) m_Body.Write(buffer, 0, count);
        }
    }

    /// <summary>Writes the body to a file, from its start or appended to what is there.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string m_Path;
        private readonly bool m_Append;
        private FileStream m_Stream;

        public DownloadHandlerFile(string path) : this(path, false) { }

        public DownloadHandlerFile(string path, bool append)
        {
            m_Path = path;
            m_Append = append;
        }

        public bool removeFileOnAbort { get; set; }

        internal override void Open() => m_Stream = new FileStream(m_Path, m_Append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);

        internal override void Receive(byte[] buffer, int count) => m_Stream.Write(buffer, 0, count);

        internal override void Close(bool aborted)
        {
            m_Stream?.Dispose();
            m_Stream = null;
            if (aborted && removeFileOnAbort && File.Exists(m_Path)) File.Delete(m_Path);
        }
    }

    /// <summary>UNITY_HOST_MAP: a named host goes to an address on this machine.</summary>
    internal static class HostMap
    {
        /// <summary>The address to ask, or null when the host is neither mapped nor this machine.</summary>
        internal static Uri Resolve(string url)
        {
            var uri = new Uri(url);
            string map = Environment.GetEnvironmentVariable("UNITY_HOST_MAP") ?? "";
            foreach (string entry in map.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0 || !string.Equals(entry.Substring(0, eq).Trim(), uri.Host, StringComparison.OrdinalIgnoreCase)) continue;
                return new Uri(entry.Substring(eq + 1).Trim().TrimEnd('/') + uri.PathAndQuery);
            }
            return uri.IsLoopback ? uri : null;
        }
    }
}
