/*
 * Carries everything one publish needs as public mutable fields, which the caller fills in before
 * handing the object on. Most strings start empty rather than null, but the Edit fields have no
 * initializer and stay null until set. SaveFormat starts as "csv", and UpdateIndexInSameStep and
 * AutoMergePullRequest start true, so a caller must clear them to opt out.
 */
using Innovation.Workshop.Core;

namespace Innovation.Workshop.Publishing
{
    public sealed class GiteePublishRequest
    {
        public string Token = string.Empty;

        /// <summary>本地 zip 的绝对路径。</summary>
        public string ZipPath = string.Empty;

        /// <summary>本地 pack.json 的绝对路径。</summary>
        public string PackJsonPath = string.Empty;

        /// <summary>
        /// Has no initializer and stays 0 until set.
        /// </summary>
        public long PackSize;

        public string Id = string.Empty;
        public string Version = string.Empty;

        /// <summary>分支名。由上层根据 id/版本生成，这里只负责使用。</summary>
        public string BranchName = string.Empty;

        public string PullRequestTitle = string.Empty;
        public string PullRequestBody = string.Empty;

        public DeleteCredential Delete;

        /// <summary>删除密码是否已经在发布前由上层校验过。</summary>
        public bool DeletePasswordPreVerified;

        public string DisplayName = string.Empty;
        public string DisplayAuthor = string.Empty;
        public string DisplaySummary = string.Empty;
        public string PackSha256 = string.Empty;

        /// <summary>索引更新是否随同一个 PR 落地。</summary>
        public bool UpdateIndexInSameStep = true;
        public string DeletePassword = string.Empty;

        public string CoverPath = string.Empty;
        public string AvatarPath = string.Empty;

        public string DevId = string.Empty;
        public string BpVersion = string.Empty;

        public string ContentType = string.Empty;
        public string SaveLevel = string.Empty;
        public string SaveVersion = string.Empty;
        public string SaveFormat = "csv";

        // ------------------------------------------------------------ 编辑上一版字段
        public string EditName;
        public string EditSummary;
        public string EditAuthor;
        public string EditCoverPath;

        /// <summary>是否自动合并 PR。默认为真。</summary>
        public bool AutoMergePullRequest = true;
    }
}
