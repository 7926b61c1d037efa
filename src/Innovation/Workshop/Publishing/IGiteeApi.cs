using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Innovation.Workshop.Publishing
{
    /// <summary>投稿、编辑与下架用到的 Gitee 仓库操作；失败抛 <see cref="GiteeApiException"/>。</summary>
    public interface IGiteeApi
    {
        Task<string> GetRefCommitShaAsync(string owner, string repo, string branch, string token, CancellationToken cancellationToken);

        Task CreateBranchAsync(string owner, string repo, string newBranch, string fromSha, string token, CancellationToken cancellationToken);

        /// <summary>文件的 sha；文件不存在返回 null。</summary>
        Task<string> GetFileShaAsync(string owner, string repo, string path, string reference, string token, CancellationToken cancellationToken);

        /// <summary>existingSha 为空时新建，否则更新。</summary>
        Task PutFileAsync(string owner, string repo, string branch, string path,
            string contentBase64, string message, string existingSha, string token, CancellationToken cancellationToken);

        /// <summary>文件原文；不存在返回 null。</summary>
        Task<string> GetFileTextAsync(string owner, string repo, string path, string reference, string token, CancellationToken cancellationToken);

        /// <summary>目录下的文件名；目录不存在返回空列表。</summary>
        Task<List<string>> ListDirectoryAsync(string owner, string repo, string path, string reference, string token, CancellationToken cancellationToken);

        Task DeleteFileAsync(string owner, string repo, string path, string sha, string message, string branch,
            string token, CancellationToken cancellationToken);

        /// <summary>开 PR，返回它的网页地址。</summary>
        Task<string> CreatePullRequestAsync(string owner, string repo, string head, string baseBranch,
            string title, string body, string token, CancellationToken cancellationToken);
    }

    /// <summary>PR 的自动化：找编号、过审查与测试闸门、合并。</summary>
    public interface IGiteePullRequestAutomation
    {
        /// <summary>head 分支对应的打开中的 PR 编号；没找到返回 0。</summary>
        Task<int> FindOpenPullNumberAsync(string owner, string repo, string headBranch, string token, CancellationToken cancellationToken);

        Task ReviewPullRequestAsync(string owner, string repo, int number, string token, CancellationToken cancellationToken);

        Task TestPullRequestAsync(string owner, string repo, int number, string token, CancellationToken cancellationToken);

        Task MergePullRequestAsync(string owner, string repo, int number, string mergeMethod, bool pruneSourceBranch,
            string token, CancellationToken cancellationToken);
    }
}
