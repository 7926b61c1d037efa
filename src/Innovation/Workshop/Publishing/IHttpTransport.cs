using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Innovation.Workshop.Publishing
{
    /// <summary>
    /// 发一个 HTTP 请求（通常带 JSON 体）并拿回状态码与响应体。任何真实的 HTTP 状态都正常返回；
    /// 没拿到响应时状态码为 0。
    /// </summary>
    public interface IHttpTransport
    {
        Task<HttpCallResult> SendJsonAsync(
            string method,
            string url,
            string jsonBody,
            IReadOnlyDictionary<string, string> headers,
            CancellationToken cancellationToken);
    }
}
