/*
 * Holds the outcome of one publish: an overall Success flag, a GiteeFailure kind and message, and
 * the remote paths, branch and pull request address that were produced. Steps and Problems start
 * as empty lists, so entries can be appended without null checks.
 */
using System.Collections.Generic;
using Innovation.Workshop.Core;

namespace Innovation.Workshop.Publishing
{
    /// <summary>
    /// 一次发布的结果。发布要过好几道闸，必须让玩家看清是哪一步出的问题，
    /// 所以这里留的是每一步各自的结论，而不是一个笼统的成功/失败。
    /// </summary>
    public sealed class GiteePublishResult
    {
        public bool Success;
        public GiteeFailure Failure;
        public string Message = string.Empty;

        /// <summary>实际上传了的远端路径。</summary>
        public string UploadedZipPath = string.Empty;
        public string UploadedPackJsonPath = string.Empty;

        /// <summary>创建出来的分支名。</summary>
        public string Branch = string.Empty;

        /// <summary>PR 的网页地址，方便玩家直接核对。</summary>
        public string PullRequestUrl = string.Empty;

        /// <summary>已经完成的步骤。失败时它告诉玩家哪一步没做完。</summary>
        public List<string> Steps = new List<string>();

        public List<string> Problems = new List<string>();
    }
}
