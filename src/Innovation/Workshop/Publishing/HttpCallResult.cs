namespace Innovation.Workshop.Publishing
{
    /// <summary>
    /// 一次 HTTP 调用的原始结果。
    /// 纯数据类，零 UnityEngine 依赖，离线测试可直接构造。
    /// </summary>
    public sealed class HttpCallResult
    {
        /// <summary>HTTP 状态码。</summary>
        public int StatusCode;
        /// <summary>
        /// Starts empty, not null. Only 200 to 299 count as success, so 3xx and 0 do not.
        /// </summary>
        public string Body = string.Empty;

        /// <summary>任何 2xx 状态码都算成功。</summary>
        public bool IsSuccess => StatusCode >= 200 && StatusCode < 300;
    }
}
