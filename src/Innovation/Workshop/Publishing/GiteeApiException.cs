/*
 * Represents a failed Gitee call as an exception that carries both a classified failure kind and
 * the raw HTTP status code. ClassifyStatus maps a status code to a failure kind without reading
 * any instance state, so a caller can classify first and then pass that kind, the code and a
 * message to the constructor. Describe switches on the stored kind to build a Chinese user-facing
 * explanation, embedding the status code and sometimes the exception message.
 */
using System;

namespace Innovation.Workshop.Publishing
{
    /// <summary>
    /// Gitee 客户端的失败异常：把真实失败分类，并翻译成面向用户的中文说明。
    /// <see cref="Describe"/> 把 HTTP 状态码翻译成面向用户的中文话。
    ///
    /// 它是一个普通的 <see cref="Exception"/> 子类，不是 MonoBehaviour，因此离线测试
    /// 可以在不构造 Unity 对象的情况下覆盖 <see cref="ClassifyStatus"/> 的每个分支。
    /// </summary>
    public sealed class GiteeApiException : Exception
    {
        /// <summary>分类后的失败类型。</summary>
        public GiteeFailure Failure { get; private set; }

        /// <summary>原始 HTTP 状态码。</summary>
        public int StatusCode { get; private set; }

        /// <summary>
        /// Failure and StatusCode have private setters and are assigned only here, so they stay
        /// fixed after construction; the message goes to the base Exception, where Describe later
        /// searches and appends it.
        /// </summary>
        public GiteeApiException(GiteeFailure failure, int statusCode, string message) : base(message)
        {
            Failure = failure;
            StatusCode = statusCode;
        }

        /// <summary>
        /// 把一个 HTTP 状态码归类为 <see cref="GiteeFailure"/>。
        /// 这是纯函数，不依赖任何字段。
        /// </summary>
        public static GiteeFailure ClassifyStatus(int statusCode)
        {
            // Any code not listed, including 2xx and 5xx, falls to Unexpected: for example, 500
            // gives Unexpected and 422 gives Conflict.
            switch (statusCode)
            {
                case 401:
                case 403:
                    // 403 与 401 对用户而言是同一件事：令牌无权。
                    return GiteeFailure.Unauthorized;
                case 404:
                    return GiteeFailure.NotFound;
                case 400:
                case 409:
                case 422:
                    // 这三个都归为「内容冲突」。
                    return GiteeFailure.Conflict;
                default:
                    return GiteeFailure.Unexpected;
            }
        }

        /// <summary>
        /// 面向用户的中文失败说明。
        /// </summary>
        public string Describe()
        {
            // ClassifyStatus never returns Network, so that branch is reached only when a caller
            // passes Network to the constructor directly; its text shows Message instead of the
            // status code.
            switch (Failure)
            {
                case GiteeFailure.Unauthorized:
                    // 消息里提到 scope 时，说明只缺创建 PR 的权限，并给出明确的出路。
                    if (Message.IndexOf("scope", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The scope match ignores case, so "Scope" in Message also selects this
                        // text instead of the generic token message.
                        return "令牌缺少「创建 Pull Request」权限（HTTP " + StatusCode
                             + "）。读写代码、建分支、提交文件都正常，只有自动开 PR 不行。"
                             + "两个选择：①去 Gitee 重新生成令牌并勾上 pull_requests 权限；"
                             + "②不用管它 —— 文件已经传上去了，在网页上手动开 PR 即可。";
                    }
                    return "令牌无效或权限不足（HTTP " + StatusCode + "）。"
                         + "请确认：①令牌没过期；②生成时勾了 projects 权限。";
                case GiteeFailure.Conflict:
                    return "目标已存在或内容冲突（HTTP " + StatusCode + "）。"
                         + "同一个版本号不能重复上传 —— 请把版本号改大。";
                case GiteeFailure.NotFound:
                    return "仓库、分支或路径不存在（HTTP " + StatusCode + "）。请确认仓库地址与分支名。";
                case GiteeFailure.Network:
                    return "网络不可达：" + Message;
                // Covers Unexpected and any other kind without its own case.
                default:
                    return "Gitee 返回了预期之外的结果（HTTP " + StatusCode + "）：" + Message;
            }
        }
    }
}
