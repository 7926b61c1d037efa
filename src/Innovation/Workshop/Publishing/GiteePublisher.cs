using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Innovation.Workshop.Core;

namespace Innovation.Workshop.Publishing
{
    /// <summary>
    /// 一键投稿：把本机已构建好的文件经 Gitee API 上传进自己 fork，并视情况开 PR。
    /// 玩家只需有 Gitee 账号、拿到「私有令牌」——不需要 git、不需要命令行。
    ///
    /// 两种模式：
    ///  * 默认（分支 + PR）：建 workshop/&lt;id&gt;-&lt;version&gt;，传 3+ 个文件，再开 PR（可选自动审查/测试/合并）。
    ///  * 管理员直推（主仓库协作者 + 缓冲仓库）：直接传进默认分支，再把 index.json
    ///    同步更新为带上新包——更新一次完成，不发 PR。
    /// </summary>
    public sealed class GiteePublisher
    {
        /// <summary>
        /// Every network call goes through this client. It is also probed with an `as` cast for the
        /// optional pull-request automation interface.
        /// </summary>
        private readonly IGiteeApi m_api;
        /// <summary>
        /// Supplies the owner, repository name, default branch and the raw root that download links
        /// are built from.
        /// </summary>
        private readonly WorkshopRepoRef m_repo;
        private readonly Action<string> m_log;

        /// <param name="api">HTTP 实现（生产用 <see cref="GiteeApiClient"/>，测试用假实现）。</param>
        public GiteePublisher(IGiteeApi api, WorkshopRepoRef repo, Action<string> log = null)
        {
            // Only api and repo are required. log may stay null.
            if (api == null)
            {
                throw new ArgumentNullException("api");
            }
            if (repo == null)
            {
                throw new ArgumentNullException("repo");
            }
            m_api = api;
            m_repo = repo;
            m_log = log;
        }

        public WorkshopRepoRef Repo
        {
            get { return m_repo; }
        }

        /// <summary>默认分支名（按包 id 和版本唯一）。</summary>
        public static string BranchNameFor(string id, string version)
        {
            // For example, id "my pack" and version "1.0" give "workshop/my-pack-1.0", and an
            // empty id becomes "unnamed". Because every disallowed character turns into '-', ids
            // such as "a b" and "a-b" map to the same branch name.
            return "workshop/" + Sanitize(id) + "-" + Sanitize(version);
        }

        /// <summary>
        /// 一键投稿。令牌只在本次调用的请求头里用一次，绝不落盘。
        /// 任何一步失败都返回明确原因，玩家可以直接对着步骤重试。
        /// </summary>
        public async Task<GiteePublishResult> PublishAsync(GiteePublishRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Input errors are returned before any network call is made.
            var result = new GiteePublishResult();
            if (request == null)
            {
                result.Message = "请求为空";
                result.Problems.Add("请求为空");
                return result;
            }

            // All local problems are gathered so the player sees them together; the first one
            // becomes the headline Message.
            List<string> localProblems = ValidateLocal(request);
            if (localProblems.Count > 0)
            {
                result.Problems.AddRange(localProblems);
                result.Message = localProblems[0];
                return result;
            }

            // The cache path is joined to file names by plain concatenation, so all package files
            // for one id and version share this prefix.
            string directory = PublishPackBuilder.ContributionCachePath(request.Id, request.Version);
            string packJsonRepoPath = directory + "pack.json";
            // Only the file-name part of ZipPath is kept, so the zip keeps its local name inside
            // the repository.
            string zipRepoPath = directory + Path.GetFileName(request.ZipPath);

            try
            {
                // A non-empty BranchName selects branch-and-PR mode. A null or empty one selects a
                // direct push into the default branch.
                bool useBranch = !string.IsNullOrEmpty(request.BranchName);
                string targetBranch = m_repo.DefaultBranch;

                // The default branch head is read in both modes. In branch mode it becomes the
                // base commit of the new branch, and an API error from creating the branch goes to
                // the GiteeApiException handler below before anything is uploaded.
                string baseSha = await m_api.GetRefCommitShaAsync(m_repo.Owner, m_repo.Repo, m_repo.DefaultBranch, request.Token, cancellationToken);
                if (useBranch)
                {
                    targetBranch = request.BranchName;
                    await m_api.CreateBranchAsync(m_repo.Owner, m_repo.Repo, targetBranch, baseSha, request.Token, cancellationToken);
                    Step(result, "已建分支 " + targetBranch + "（基点 " + Short(baseSha) + "）");
                }

                // pack.json and both zip copies share this commit message; the cover and avatar
                // get their own.
                string commitMessage = "投稿：" + request.Id + " " + request.Version;

                // 1) pack.json（人读元数据 + 下架凭据，和 zip 并列）
                await PutFileAsync(request, result, targetBranch, packJsonRepoPath, request.PackJsonPath, commitMessage, cancellationToken);
                // 2) 与上传时文件名一致的 zip（缓存目录，下架时一并删除）
                await PutFileAsync(request, result, targetBranch, zipRepoPath, request.ZipPath, commitMessage, cancellationToken);
                // 2b) 同一 zip 发布到 packs/：正式分发链把下载地址钉死在 packs/<pack.id>-<version>.zip
                string packsZipRepoPath = "packs/" + Path.GetFileName(request.ZipPath);
                // The same local zip is uploaded a second time under packs/. TryUpdateIndexAsync
                // points the index download url at this copy, and UnpublishAsync deletes this path
                // as well.
                await PutFileAsync(request, result, targetBranch, packsZipRepoPath, request.ZipPath, commitMessage, cancellationToken);
                // 3) 可选封面 / 头像
                if (!string.IsNullOrEmpty(request.CoverPath))
                {
                    // The cover and avatar are always stored as cover.png and avatar.png, whatever
                    // the local file name or image format. BuildPackEntry builds their URLs from
                    // these fixed names.
                    await PutFileAsync(request, result, targetBranch, directory + "cover.png", request.CoverPath, "投稿：" + request.Id + " cover", cancellationToken);
                }
                if (!string.IsNullOrEmpty(request.AvatarPath))
                {
                    await PutFileAsync(request, result, targetBranch, directory + "avatar.png", request.AvatarPath, "投稿：" + request.Id + " avatar", cancellationToken);
                }

                // Success is set as soon as every upload is done and before the PR step. A later
                // PR or automation failure therefore still reports Success true, with the reason
                // in Message and Problems.
                result.Success = true;
                result.Branch = targetBranch;
                result.UploadedZipPath = zipRepoPath;
                result.UploadedPackJsonPath = packJsonRepoPath;

                // 4) 仅在分支模式下开 PR
                if (useBranch)
                {
                    try
                    {
                        // The title and body fall back to defaults when they are null or empty.
                        string title = string.IsNullOrEmpty(request.PullRequestTitle) ? commitMessage : request.PullRequestTitle;
                        string body = string.IsNullOrEmpty(request.PullRequestBody) ? DefaultPullRequestBody(request) : request.PullRequestBody;
                        // The returned URL is kept because AutomatePullRequestAsync first tries to
                        // read the PR number out of it.
                        result.PullRequestUrl = await m_api.CreatePullRequestAsync(m_repo.Owner, m_repo.Repo, targetBranch, m_repo.DefaultBranch, title, body, request.Token, cancellationToken);
                        Step(result, "已开 PR：" + result.PullRequestUrl);
                    }
                    catch (GiteeApiException prError)
                    {
                        // 文件已经传上去了——明说下一步，不退回去不丢材料。
                        result.Message = "文件已上传到分支 " + targetBranch + "，但自动开 PR 失败：" + prError.Describe() + " 请手动在网页上开 PR。";
                        // Only GiteeApiException is caught here. Returning skips the automation
                        // step, and any other exception type falls through to the outer handlers,
                        // which set Success to false.
                        result.Problems.Add(result.Message);
                        return result;
                    }

                    if (request.AutoMergePullRequest)
                    {
                        // AutomatePullRequestAsync sets Message only when it stops early or when
                        // automation is unsupported. An empty Message afterwards means every gate
                        // it tried has passed.
                        await AutomatePullRequestAsync(request, result, targetBranch, cancellationToken);
                        if (string.IsNullOrEmpty(result.Message))
                        {
                            // A merge is detected by searching the last step for the text
                            // AutomatePullRequestAsync writes after a successful merge. Changing
                            // that step text there changes which message is shown here.
                            bool merged = result.Steps.Count > 0
                                && result.Steps[result.Steps.Count - 1].IndexOf("已自动合并", StringComparison.Ordinal) >= 0;
                            result.Message = merged
                                ? "已提交并合并到 " + m_repo.DefaultBranch + "（索引重建后所有人可见）。"
                                : "已提交 PR：" + result.PullRequestUrl;
                        }
                    }
                    else
                    {
                        // Without auto-merge the PR is left open, and this message points the
                        // player at it.
                        result.Message = "投稿已提交，等待 CI 校验与审核：" + result.PullRequestUrl;
                    }
                    return result;
                }

                // 5) 直推模式：同步更新 index.json（失败则如实留白）
                if (request.UpdateIndexInSameStep)
                {
                    // Only direct mode gets here. TryUpdateIndexAsync never throws; it records its
                    // outcome as a step.
                    await TryUpdateIndexAsync(request, result, targetBranch, commitMessage, cancellationToken);
                }

                bool indexUpdated = false;
                // Index success is found by scanning every step for the text TryUpdateIndexAsync
                // writes after its write succeeds, so the two strings must stay in step.
                for (int s = 0; s < result.Steps.Count; s++)
                {
                    if (result.Steps[s].IndexOf("已更新 index.json", StringComparison.Ordinal) >= 0)
                    {
                        indexUpdated = true;
                        break;
                    }
                }

                // Success stays true in both cases; only the message tells whether the index
                // already lists the package.
                result.Message = indexUpdated
                    ? "已发布到工坊：" + request.Id + " " + request.Version + " —— 玩家现在就能看到。"
                    : "已上传 " + request.Id + " " + request.Version + "；索引未更新，其他玩家暂时看不到（本机 auto-index 约 1 分钟内会重建）。";
                return result;
            }
            catch (GiteeApiException apiError)
            {
                // An API failure keeps the failure category carried by the exception, and Describe
                // supplies the player-facing text.
                result.Success = false;
                result.Failure = apiError.Failure;
                result.Message = apiError.Describe();
                result.Problems.Add(result.Message);
                return result;
            }
            catch (OperationCanceledException)
            {
                result.Success = false;
                // Cancellation is reported under the Network category with a fixed message.
                result.Failure = GiteeFailure.Network;
                result.Message = "已取消";
                result.Problems.Add(result.Message);
                return result;
            }
            catch (Exception unexpected)
            {
                result.Success = false;
                // Any other exception becomes Unexpected. This includes a local file that can no
                // longer be read when PutFileAsync loads it.
                result.Failure = GiteeFailure.Unexpected;
                result.Message = "上传失败：" + unexpected.Message;
                result.Problems.Add(result.Message);
                return result;
            }
        }

        /// <summary>
        /// 开完 PR 后依次走审查、测试、合并三道闸门。
        /// 任何一步失败都把原因写进 Message，并提示去网页手动处理。
        /// </summary>
        private async Task AutomatePullRequestAsync(
            GiteePublishRequest request,
            GiteePublishResult result,
            string branch,
            CancellationToken cancellationToken)
        {
            // Automation only runs when the same API object also implements
            // IGiteePullRequestAutomation. In the fallback case Message is set but Problems is
            // left untouched.
            var automation = m_api as IGiteePullRequestAutomation;
            if (automation == null)
            {
                result.Message = "已提交 PR（当前 API 实现不支持自动合并，请在网页上审查/测试并合并）：" + result.PullRequestUrl;
                return;
            }

            // The number is read from the PR URL first. Looking up the open PR by its source
            // branch is the fallback, for example when the URL has no "/pulls/" segment.
            int number = ExtractPullNumberFromUrl(result.PullRequestUrl);
            if (number <= 0)
            {
                number = await automation.FindOpenPullNumberAsync(
                    m_repo.Owner, m_repo.Repo, branch, request.Token, cancellationToken
                );
            }
            // If neither source yields a positive number, no gate is attempted.
            if (number <= 0)
            {
                result.Message = "已提交 PR，但拿不到 PR 编号，请在网页上手动通过审查/测试并合并：" + result.PullRequestUrl;
                result.Problems.Add(result.Message);
                return;
            }

            try
            {
                // The gates run in order: review, test, merge. Each failure sets Message and
                // Problems and returns, so later gates are never tried. Only GiteeApiException is
                // caught; other exceptions propagate to PublishAsync's outer handlers.
                await automation.ReviewPullRequestAsync(
                    m_repo.Owner, m_repo.Repo, number, request.Token, cancellationToken
                );
                Step(result, "已通过审查闸门（PR #" + number + "）");
            }
            catch (GiteeApiException reviewError)
            {
                result.Message = "已提交 PR，但自动审查失败（请在网页手动处理）：" + reviewError.Describe();
                result.Problems.Add(result.Message);
                return;
            }

            try
            {
                await automation.TestPullRequestAsync(
                    m_repo.Owner, m_repo.Repo, number, request.Token, cancellationToken
                );
                Step(result, "已通过测试闸门（PR #" + number + "）");
            }
            catch (GiteeApiException testError)
            {
                result.Message = "已提交 PR，但自动测试失败（请在网页手动处理）：" + testError.Describe();
                result.Problems.Add(result.Message);
                return;
            }

            try
            {
                // The merge is requested with the method name "merge". The step text below records
                // the source branch as deleted.
                await automation.MergePullRequestAsync(
                    m_repo.Owner, m_repo.Repo, number, "merge", true, request.Token, cancellationToken
                );
                Step(result, "已自动合并到 " + m_repo.DefaultBranch + "（源分支已删）");
            }
            catch (GiteeApiException mergeError)
            {
                // The merge is the last gate, so no return is needed after recording its failure.
                result.Message = "已提交 PR，但自动合并失败（需在 Gitee 手动合并）：" + mergeError.Describe();
                result.Problems.Add(result.Message);
            }
        }

        /// <summary>从 PR 网址里取出 /pulls/ 后面的编号；取不到返回 0。</summary>
        internal static int ExtractPullNumberFromUrl(string url)
        {
            // For example, "…/pulls/42/files" gives 42, "…/pulls/abc" gives 0, and a null or empty
            // URL gives 0.
            if (string.IsNullOrEmpty(url))
            {
                return 0;
            }
            // The search matches the last "/pulls/" in the URL, ignoring case.
            int marker = url.LastIndexOf("/pulls/", StringComparison.OrdinalIgnoreCase);
            if (marker < 0)
            {
                return 0;
            }
            string tail = url.Substring(marker + "/pulls/".Length);
            var digits = new StringBuilder();
            // Only the leading run of digits is taken, so parsing stops at a following '/', '?' or
            // '#'.
            for (int i = 0; i < tail.Length && char.IsDigit(tail[i]); i++)
            {
                digits.Append(tail[i]);
            }
            int number;
            // TryParse also rejects digit runs too long for an int, such as "99999999999", which
            // then give 0.
            if (digits.Length <= 0 || !int.TryParse(digits.ToString(), out number))
            {
                return 0;
            }
            return number;
        }

        /// <summary>
        /// Checks only local input and files; nothing here touches the network.
        /// </summary>
        private static List<string> ValidateLocal(GiteePublishRequest request)
        {
            var problems = new List<string>();
            if (string.IsNullOrEmpty(request.Token))
            {
                problems.Add("还没填 Gitee 令牌。没有令牌没法上传 —— 见「怎么拿令牌」说明。");
            }
            if (string.IsNullOrEmpty(request.Id) || string.IsNullOrEmpty(request.Version))
            {
                problems.Add("缺少包 ID 或版本号，无法确定上传到哪个目录");
            }
            // The file is checked only at this moment. If it disappears before upload, the read in
            // PutFileAsync throws and PublishAsync reports Unexpected.
            if (string.IsNullOrEmpty(request.ZipPath) || !File.Exists(request.ZipPath))
            {
                problems.Add("找不到要上传的 zip：" + request.ZipPath);
            }
            if (string.IsNullOrEmpty(request.PackJsonPath) || !File.Exists(request.PackJsonPath))
            {
                problems.Add("找不到 pack.json：" + request.PackJsonPath);
            }
            return problems;
        }

        /// <summary>
        /// 编辑仓库里某个包的展示信息（名称/简介/作者/封面）。
        /// 只改提交时填了的字段；不碰 zip、不碰任何机器身份字段（devId/data/version）。
        /// 仅协作者可做——普通玩家的令牌没有推送权限，这里会得到 403 / 权限不足。
        /// </summary>
        public async Task<GiteePublishResult> EditPackAsync(
            GiteePublishRequest request,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Checks run in the order token, then id and version, then whether anything is to
            // change, and the first failure is returned alone.
            var result = new GiteePublishResult();
            if (request == null)
            {
                result.Message = "请求为空";
                result.Problems.Add(result.Message);
                return result;
            }
            if (string.IsNullOrEmpty(request.Token))
            {
                result.Problems.Add("还没填 Gitee 令牌。没有令牌没法编辑。");
                result.Message = result.Problems[0];
                return result;
            }
            if (string.IsNullOrEmpty(request.Id) || string.IsNullOrEmpty(request.Version))
            {
                result.Problems.Add("缺少包 ID 或版本号，无法定位要编辑的包");
                result.Message = result.Problems[0];
                return result;
            }
            // Null means "keep" for name, summary and author, so an empty string still counts as a
            // change here. For the cover, both null and empty mean no change.
            if (request.EditName == null && request.EditSummary == null
                && request.EditAuthor == null && string.IsNullOrEmpty(request.EditCoverPath))
            {
                result.Problems.Add("没有要改的内容（名称/简介/作者/封面都是\"保持不变\"）");
                result.Message = result.Problems[0];
                return result;
            }

            // Edits always commit straight to the default branch, with no branch or PR.
            string directory = PublishPackBuilder.ContributionCachePath(request.Id, request.Version);
            string packJsonPath = directory + "pack.json";

            try
            {
                string branch = m_repo.DefaultBranch;

                // 编辑同样校验下架密码：pack.json 里有凭据就必须先输对密码，
                // 不然任何人都能改别人的包。没有凭据的旧条目不强制（兼容存量）。
                // DeletePasswordPreVerified=true 时跳过校验——上层已确认过密码。
                if (!request.DeletePasswordPreVerified)
                {
                    // When not pre-verified, pack.json is fetched here for the credential and
                    // again below for editing.
                    string existing = await m_api.GetFileTextAsync(
                        m_repo.Owner, m_repo.Repo, packJsonPath, branch, request.Token, cancellationToken
                    );
                    // When FromPackJson returns null, the edit continues without asking for any
                    // password.
                    DeleteCredential credential = DeleteCredential.FromPackJson(existing);
                    if (credential != null)
                    {
                        // 凭据无法识别 → 明说"不能校验"，绝不把它等同于"没密码"。
                        if (!credential.IsUsable)
                        {
                            result.Success = false;
                            result.Message = "这个包的下架凭据无法识别（" + credential.Describe()
                                + "）：为安全起见没有改任何东西。";
                            result.Problems.Add(result.Message);
                            return result;
                        }

                        // A password that normalizes to empty counts as not entered. The raw,
                        // unnormalized password is what gets passed to Verify.
                        if (string.IsNullOrEmpty(DeleteCredential.NormalizePassword(request.DeletePassword)))
                        {
                            result.Success = false;
                            result.Message = "这个包受密码保护：请输入发布时设的下架密码。";
                            result.Problems.Add(result.Message);
                            return result;
                        }

                        string password = request.DeletePassword;
                        // Verify runs on the thread pool through Task.Run, so the caller's thread
                        // is not held while it works. A false result returns before any write.
                        if (!await Task.Run(() => credential.Verify(password)))
                        {
                            result.Success = false;
                            result.Message = "下架密码不正确：没有改任何东西。";
                            result.Problems.Add(result.Message);
                            return result;
                        }
                        Step(result, "密码校验通过（" + credential.Describe() + "）");
                    }
                }
                else
                {
                    Step(result, "本机快捷密码命中发布记录，免输密码");
                }

                // 读出现有 pack.json → 只覆盖填了的字段 → 写回（沿用现有 sha）。
                string json = await m_api.GetFileTextAsync(
                    m_repo.Owner, m_repo.Repo, packJsonPath, branch, request.Token, cancellationToken
                );
                // An empty response and a parse exception both leave root null, which is reported
                // as a read failure without any write.
                Dictionary<string, object> root;
                try
                {
                    root = string.IsNullOrEmpty(json) ? null : JsonLite.ParseObject(json);
                }
                catch
                {
                    root = null;
                }
                if (root == null)
                {
                    result.Success = false;
                    result.Message = "保存失败：读不到（或解析不了）这个包的 pack.json —— 请检查网络后重试。";
                    result.Problems.Add(result.Message);
                    return result;
                }

                if (!string.IsNullOrEmpty(request.EditCoverPath))
                {
                    // 封面作为同版本的缓存文件上传，pack.json 里的 cover 指向它的文件名。
                    string coverRepoPath = directory + "cover.png";
                    // The whole cover file is read into memory. It is written to the same
                    // cover.png path PublishAsync uses, and pack.json's cover field is set to that
                    // bare file name.
                    string coverBase64 = Convert.ToBase64String(File.ReadAllBytes(request.EditCoverPath));
                    // A null sha means the cover does not exist yet, so the PUT creates it instead
                    // of overwriting it.
                    string coverSha = await m_api.GetFileShaAsync(
                        m_repo.Owner, m_repo.Repo, coverRepoPath, branch, request.Token, cancellationToken
                    );
                    await m_api.PutFileAsync(
                        m_repo.Owner, m_repo.Repo, branch, coverRepoPath,
                        coverBase64, "编辑：" + request.Id + " cover", coverSha, request.Token, cancellationToken
                    );
                    Step(result, (coverSha == null ? "已新建 " : "已更新 ") + coverRepoPath);
                    root["cover"] = "cover.png";
                }

                // 名称/简介/作者：只有显式传入时才改（null=保持不变；名称不允许清空）。
                if (request.EditName != null)
                {
                    // An empty name is rejected, and this return happens before pack.json is
                    // written.
                    if (string.IsNullOrEmpty(request.EditName))
                    {
                        result.Success = false;
                        result.Message = "名称不能为空：没有改任何东西。";
                        result.Problems.Add(result.Message);
                        return result;
                    }
                    root["name"] = request.EditName;
                }
                if (request.EditSummary != null)
                {
                    // The summary may be set to an empty string, which clears it.
                    root["summary"] = request.EditSummary;
                }
                // An empty author is treated like null, so the existing author is kept.
                if (request.EditAuthor != null && request.EditAuthor.Length > 0)
                {
                    root["author"] = request.EditAuthor;
                }

                // The parsed dictionary is reserialized in full, so fields that were not edited
                // are written back as they were parsed.
                string updatedJson = GiteeJson.SerializeObject(root);
                // The sha is read separately because GetFileTextAsync returns only text, and
                // overwriting an existing file needs its current sha.
                string existingSha = await m_api.GetFileShaAsync(
                    m_repo.Owner, m_repo.Repo, packJsonPath, branch, request.Token, cancellationToken
                );
                await m_api.PutFileAsync(
                    m_repo.Owner, m_repo.Repo, branch, packJsonPath,
                    Convert.ToBase64String(new UTF8Encoding(false).GetBytes(updatedJson)),
                    "编辑：" + request.Id, existingSha, request.Token, cancellationToken
                );
                Step(result, (existingSha == null ? "已新建 " : "已更新 ") + packJsonPath);

                result.Success = true;
                result.Branch = branch;
                // The message mentions an index rebuild because this path never touches
                // index.json.
                result.Message = "已保存（索引重建后，列表会显示新的名称/简介/封面）。";
                return result;
            }
            catch (GiteeApiException apiError)
            {
                result.Success = false;
                result.Failure = apiError.Failure;
                result.Message = apiError.Describe();
                result.Problems.Add(result.Message);
                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is handled the same way as in PublishAsync.
                result.Success = false;
                result.Failure = GiteeFailure.Network;
                result.Message = "已取消";
                result.Problems.Add(result.Message);
                return result;
            }
            catch (Exception unexpected)
            {
                result.Success = false;
                result.Failure = GiteeFailure.Unexpected;
                result.Message = "保存失败：" + unexpected.Message;
                result.Problems.Add(result.Message);
                return result;
            }
        }

        /// <summary>
        /// 从工坊里撤掉一个包：删仓库里的缓存文件（pack.json / zip）+ index.json 里对应条目。
        /// <para>
        /// 用 pack.json 里发布时记下的下架凭据校验输入的密码——一致才真删，
        /// 不一致不动任何东西（既防误删，也防别人撤你的包）。
        /// </para>
        /// 注意：只管 Gitee 这一份。
        /// </summary>
        public async Task<GiteePublishResult> UnpublishAsync(
            GiteePublishRequest request,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var result = new GiteePublishResult();
            if (request == null)
            {
                result.Message = "请求为空";
                result.Problems.Add(result.Message);
                return result;
            }
            // As in EditPackAsync, validation failures return the first problem alone before any
            // network call.
            if (string.IsNullOrEmpty(request.Token))
            {
                result.Problems.Add("还没填 Gitee 令牌。没有令牌没法下架。");
                result.Message = result.Problems[0];
                return result;
            }
            if (string.IsNullOrEmpty(request.Id) || string.IsNullOrEmpty(request.Version))
            {
                result.Problems.Add("缺少包 ID 或版本号，无法确定要下架哪个包");
                result.Message = result.Problems[0];
                return result;
            }

            string directory = PublishPackBuilder.ContributionCachePath(request.Id, request.Version);
            // This path assumes the zip was uploaded as "<id>-<version>.zip", which is the packs/
            // naming the publish path is pinned to.
            string packsZipPath = "packs/" + request.Id + "-" + request.Version + ".zip";

            try
            {
                string branch = m_repo.DefaultBranch;

                // 删前必须校验密码。凭据从仓库里现读（最权威），再和输入比对。
                // DeletePasswordPreVerified=true 时跳过——上层已确认过密码。
                string packJsonText = null;
                // Password checking is skipped only when the caller has set
                // DeletePasswordPreVerified.
                if (!request.DeletePasswordPreVerified)
                {
                    packJsonText = await m_api.GetFileTextAsync(
                        m_repo.Owner, m_repo.Repo, directory + "pack.json", branch, request.Token, cancellationToken
                    );

                    DeleteCredential credential = DeleteCredential.FromPackJson(packJsonText);
                    if (credential != null)
                    {
                        // 凭据无法识别 → 明说不能校验，绝不当作"没密码"放行。
                        if (!credential.IsUsable)
                        {
                            result.Success = false;
                            result.Message = "这个包的下架凭据无法识别（" + credential.Describe()
                                + "）：为安全起见没有删除任何文件。请在仓库里核对 pack.json 的 delete 字段。";
                            result.Problems.Add(result.Message);
                            return result;
                        }

                        // A password that normalizes to empty is treated as missing, so the player
                        // is asked for it instead of being told it is wrong.
                        if (string.IsNullOrEmpty(DeleteCredential.NormalizePassword(request.DeletePassword)))
                        {
                            result.Success = false;
                            result.Message = "这个包受密码保护：请输入发布时设的下架密码。";
                            result.Problems.Add(result.Message);
                            return result;
                        }

                        string password = request.DeletePassword;
                        if (!await Task.Run(() => credential.Verify(password)))
                        {
                            result.Success = false;
                            result.Message = "下架密码不正确：没有删除任何文件。请输入上传时设的那个密码（首尾空格不计）。";
                            result.Problems.Add(result.Message);
                            return result;
                        }
                        Step(result, "密码校验通过（" + credential.Describe() + "）");
                    }
                    else
                    {
                        // 没凭据的旧条目：不强制密码。
                        Step(result, "该包没有下架凭据（旧包或 pack.json 不存在），无需密码");
                    }
                }
                else
                {
                    Step(result, "本机快捷密码命中发布记录，免输密码");
                }

                // One message is shared by every deletion commit and the index commit.
                string message = "下架：" + request.Id + " " + request.Version;

                // 删缓存目录。先列目录拿全部文件而不是硬编码两个名字——
                // 投稿工具以后要是加了封面/README，下架也不会残留。
                int deleted = 0;
                List<string> targets = new List<string>();
                try
                {
                    // The listing returns bare names, which are joined to the cache path prefix.
                    // Null or empty names are skipped.
                    List<string> names = await m_api.ListDirectoryAsync(
                        m_repo.Owner, m_repo.Repo, PublishPackBuilder.ContributionCacheDirectory(request.Id, request.Version),
                        branch, request.Token, cancellationToken
                    );
                    if (names != null)
                    {
                        for (int f = 0; f < names.Count; f++)
                        {
                            if (!string.IsNullOrEmpty(names[f]))
                            {
                                targets.Add(directory + names[f]);
                            }
                        }
                    }
                }
                catch (Exception listError)
                {
                    // A listing error of any type is only recorded. The hard-coded fallback names
                    // below then take over.
                    Step(result, "列目录失败（退回逐文件删除）：" + listError.Message);
                }
                if (targets.Count == 0)
                {
                    // The fallback covers only pack.json and a zip named "<id>-<version>.zip".
                    targets.Add(directory + "pack.json");
                    targets.Add(directory + request.Id + "-" + request.Version + ".zip");
                }
                // 正式分发链的包路径也要摘，否则**索引删了、包文件还在**，
                // 其他玩家按 packs/ 下载仍能拿到这个包。
                targets.Add(packsZipPath);

                // Each target's sha is looked up first because deletion needs it. An empty sha
                // means the file is absent, which is recorded as a step rather than an error. A
                // GiteeApiException from a delete ends the loop, keeping the earlier deletions,
                // and the outer handler reports Success false.
                for (int i = 0; i < targets.Count; i++)
                {
                    string path = targets[i];
                    string sha = await m_api.GetFileShaAsync(
                        m_repo.Owner, m_repo.Repo, path, branch, request.Token, cancellationToken
                    );
                    if (string.IsNullOrEmpty(sha))
                    {
                        Step(result, "本来就不存在 " + path);
                        continue;
                    }
                    await m_api.DeleteFileAsync(
                        m_repo.Owner, m_repo.Repo, path, sha, message, branch, request.Token, cancellationToken
                    );
                    Step(result, "已删除 " + path);
                    deleted++;
                }

                // 从索引里摘掉这个包 —— 否则删了文件，索引里还挂着链接，装/更会 404。
                try
                {
                    // Index cleanup is best effort. Any exception only becomes a step, and the
                    // operation still succeeds.
                    string indexText = await m_api.GetFileTextAsync(
                        m_repo.Owner, m_repo.Repo, WorkshopEndpointPlan.IndexFileName, branch, request.Token, cancellationToken
                    );
                    if (!string.IsNullOrEmpty(indexText))
                    {
                        int removed;
                        // Every entry with this id is removed, whatever its version, even though
                        // only one version's files were deleted above.
                        string updated = RemoveIndexEntries(indexText, request.Id, out removed);
                        // A null result (parse or self-check failure) and an unchanged text
                        // (nothing removed) both skip the write.
                        if (!string.IsNullOrEmpty(updated) && !string.Equals(updated, indexText, StringComparison.Ordinal))
                        {
                            string indexSha = await m_api.GetFileShaAsync(
                                m_repo.Owner, m_repo.Repo, WorkshopEndpointPlan.IndexFileName, branch, request.Token, cancellationToken
                            );
                            await m_api.PutFileAsync(
                                m_repo.Owner, m_repo.Repo, branch, WorkshopEndpointPlan.IndexFileName,
                                Convert.ToBase64String(new UTF8Encoding(false).GetBytes(updated)),
                                message + "（更新索引）", indexSha, request.Token, cancellationToken
                            );
                            Step(result, "已从 index.json 摘除 " + removed + " 条记录");
                        }
                    }
                }
                catch (Exception indexError)
                {
                    Step(result, "索引摘除未完成（等重建即可）：" + indexError.Message);
                }

                result.Success = true;
                result.Branch = branch;
                // Success is true even when no file was deleted; only the message differs.
                result.Message = deleted > 0
                    ? "已下架 " + request.Id + " " + request.Version + "（删了 " + deleted + " 个文件）。其他玩家刷新索引后就不再看到这个包。"
                    : "这个包本来就不在仓库里（" + request.Id + " " + request.Version + "），无需下架。";
                return result;
            }
            catch (GiteeApiException apiError)
            {
                result.Success = false;
                result.Failure = apiError.Failure;
                result.Message = apiError.Describe();
                result.Problems.Add(result.Message);
                return result;
            }
            catch (Exception unexpected)
            {
                // No separate cancellation handler exists here, so a cancelled request is reported
                // through this generic handler as Unexpected.
                result.Success = false;
                result.Failure = GiteeFailure.Unexpected;
                result.Message = "下架失败：" + unexpected.Message;
                result.Problems.Add(result.Message);
                return result;
            }
        }

        /// <summary>
        /// 管理员直推：把本次投稿合进仓库里的 index.json（同 id+版本 时替换整条，否则追加），
        /// 然后一次性上传。合并发生在目标分支当前最新版本上，避免和别人的投稿冲突。
        /// </summary>
        private async Task TryUpdateIndexAsync(
            GiteePublishRequest request,
            GiteePublishResult result,
            string branch,
            string commitMessage,
            CancellationToken cancellationToken)
        {
            try
            {
                string indexText = await m_api.GetFileTextAsync(
                    m_repo.Owner, m_repo.Repo, WorkshopEndpointPlan.IndexFileName, branch, request.Token, cancellationToken
                );
                // An empty or missing index is skipped. Creating the first index is left to the
                // external index generator mentioned in the step text.
                if (string.IsNullOrEmpty(indexText))
                {
                    Step(result, "索引不存在，跳过一步入库（等 wpctl index 首次生成）");
                    return;
                }

                // 下载地址指向正式分发链里的 packs/，packFilePath 记下缓存目录里的 zip。
                string packFilePath = PublishPackBuilder.ContributionCachePath(request.Id, request.Version) + Path.GetFileName(request.ZipPath);
                // For example, with RawRoot "R/" and a zip named "a-1.zip", downloadUrl is
                // "R/packs/a-1.zip" and packFilePath is the cache path followed by "a-1.zip".
                string downloadUrl = m_repo.RawRoot + "packs/" + Path.GetFileName(request.ZipPath);
                string merged = MergeIndexEntry(indexText, request, downloadUrl, packFilePath);
                // Null means the index could not be parsed or had no packs array, so nothing is
                // written.
                if (merged == null)
                {
                    Step(result, "索引解析失败，跳过一步入库（等 auto-index / 流水线重建）");
                    return;
                }

                string indexSha = await m_api.GetFileShaAsync(
                    m_repo.Owner, m_repo.Repo, WorkshopEndpointPlan.IndexFileName, branch, request.Token, cancellationToken
                );
                await m_api.PutFileAsync(
                    m_repo.Owner, m_repo.Repo, branch, WorkshopEndpointPlan.IndexFileName,
                    Convert.ToBase64String(new UTF8Encoding(false).GetBytes(merged)),
                    commitMessage + "（更新索引）", indexSha, request.Token, cancellationToken
                );
                // PublishAsync searches for this exact text to decide whether the index was
                // updated.
                Step(result, "已更新 index.json —— 玩家现在就能看到这个包");
            }
            catch (Exception e)
            {
                // Every exception is swallowed into a step, because the uploads it follows have
                // already succeeded.
                Step(result, "一步入库未完成（文件已上传，等重建索引即可）：" + e.Message);
            }
        }

        /// <summary>
        /// 便于测试的纯函数：把本次投稿合进 index.json 文本。
        /// 同 id+版本 的条目整条替换，其余保持原样；返回格式化后的 JSON（失败返回 null）。
        /// </summary>
        internal static string MergeIndexEntry(
            string indexText,
            GiteePublishRequest request,
            string downloadUrl,
            string packFilePath)
        {
            Dictionary<string, object> index;
            try
            {
                // A parse exception and a null parse result both give null, so the caller leaves
                // the index alone.
                index = JsonLite.ParseObject(indexText);
            }
            catch
            {
                return null;
            }
            if (index == null)
            {
                return null;
            }

            List<object> packs = null;
            object packsValue;
            if (JsonLite.TryGet(index, "packs", out packsValue))
            {
                // A packs value that is missing or not an array also gives null.
                packs = JsonLite.AsArray(packsValue);
            }
            if (packs == null)
            {
                return null;
            }

            string newEntryJson = BuildPackEntry(request, downloadUrl, packFilePath);
            // This is local time with its UTC offset, in a fixed format that does not depend on
            // the current culture.
            string generatedAt = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

            var builder = new StringBuilder();
            // The index is rebuilt from scratch: schema is always 1, generatedAt is fresh, baseUrl
            // is kept only when it is a non-empty string, and the generator label is fixed. Any
            // other top-level keys are dropped.
            builder.Append("{\n");
            builder.Append("  \"schema\": 1,\n");
            builder.Append("  \"generatedAt\": ").Append(GiteeJson.Quote(generatedAt)).Append(",\n");
            object baseUrlValue;
            if (JsonLite.TryGet(index, "baseUrl", out baseUrlValue))
            {
                var baseUrl = baseUrlValue as string;
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    builder.Append("  \"baseUrl\": ").Append(GiteeJson.Quote(baseUrl)).Append(",\n");
                }
            }
            builder.Append("  \"generator\": ").Append(GiteeJson.Quote("bple-game/1.0 (一步入库)")).Append(",\n");
            builder.Append("  \"packs\": [\n");

            var entries = new List<string>();
            string newId = request.Id;
            string newVersion = request.Version;
            bool replaced = false;
            // Original order is kept and a matching entry is replaced in place; elements that are
            // not objects are dropped. For example, with [a@1, b@1], request a@2 gives [a@1, b@1,
            // a@2] and request a@1 gives [new a@1, b@1]. If several entries share the key, each
            // becomes a copy of the new entry.
            for (int i = 0; i < packs.Count; i++)
            {
                var entry = JsonLite.AsObject(packs[i]);
                if (entry == null)
                {
                    continue;
                }
                string entryId = JsonLite.GetString(entry, "id", null);
                string entryVersion = JsonLite.GetString(entry, "version", null);
                bool sameKey = string.Equals(entryId, newId, StringComparison.Ordinal) &&
                               string.Equals(entryVersion, newVersion, StringComparison.Ordinal);
                if (sameKey)
                {
                    entries.Add(newEntryJson);
                    replaced = true;
                }
                else
                {
                    entries.Add(GiteeJson.SerializeObject(entry));
                }
            }
            if (!replaced)
            {
                entries.Add(newEntryJson);
            }

            // A comma follows every element except the last, which keeps the array valid JSON.
            for (int i = 0; i < entries.Count; i++)
            {
                builder.Append("    ").Append(entries[i]);
                if (i < entries.Count - 1)
                {
                    builder.Append(',');
                }
                builder.Append('\n');
            }
            builder.Append("  ]\n}\n");
            return builder.ToString();
        }

        /// <summary>
        /// 从 index.json 文本里摘掉所有 id 匹配（不区分版本）的条目，其余保持不变；
        /// 返回重排后的 JSON（没有任何匹配则返回原文、removed=0，解析失败返回 null）。
        /// </summary>
        internal static string RemoveIndexEntries(string indexText, string idToRemove, out int removed)
        {
            // Null input and a null or empty id both give null, never the original text, so the
            // caller never writes.
            removed = 0;
            if (string.IsNullOrEmpty(indexText) || string.IsNullOrEmpty(idToRemove))
            {
                return null;
            }

            Dictionary<string, object> index;
            try
            {
                // Parsing follows the same rules as MergeIndexEntry: an exception, a null object
                // or a missing packs array all give null.
                index = JsonLite.ParseObject(indexText);
            }
            catch
            {
                return null;
            }
            if (index == null)
            {
                return null;
            }

            List<object> packs = null;
            object packsValue;
            if (JsonLite.TryGet(index, "packs", out packsValue))
            {
                packs = JsonLite.AsArray(packsValue);
            }
            if (packs == null)
            {
                return null;
            }

            // generatedAt 写**当前时间**，不沿用旧时间。
            string generatedAt = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            var builder = new StringBuilder();
            builder.Append("{\n");
            builder.Append("  \"schema\": 1,\n");
            builder.Append("  \"generatedAt\": ").Append(GiteeJson.Quote(generatedAt)).Append(",\n");
            object baseUrlValue;
            if (JsonLite.TryGet(index, "baseUrl", out baseUrlValue))
            {
                var baseUrl = baseUrlValue as string;
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    builder.Append("  \"baseUrl\": ").Append(GiteeJson.Quote(baseUrl)).Append(",\n");
                }
            }
            // The generator label differs from MergeIndexEntry's, so the two rewrites can be told
            // apart in the file.
            builder.Append("  \"generator\": ").Append(GiteeJson.Quote("bple-game/1.0 (自检清理)")).Append(",\n");
            builder.Append("  \"packs\": [\n");

            var entries = new List<string>();
            // Matching is on id only, ordinal and case-sensitive. Elements that are not objects
            // are dropped without being counted in removed.
            for (int i = 0; i < packs.Count; i++)
            {
                var entry = JsonLite.AsObject(packs[i]);
                if (entry == null)
                {
                    continue;
                }
                string entryId = JsonLite.GetString(entry, "id", null);
                if (string.Equals(entryId, idToRemove, StringComparison.Ordinal))
                {
                    removed++;
                    continue;
                }
                entries.Add(GiteeJson.SerializeObject(entry));
            }

            for (int i = 0; i < entries.Count; i++)
            {
                builder.Append("    ").Append(entries[i]);
                if (i < entries.Count - 1)
                {
                    builder.Append(',');
                }
                builder.Append('\n');
            }
            builder.Append("  ]\n}\n");

            string candidate = builder.ToString();
            // With nothing removed, the original text is returned unchanged and the rebuilt
            // candidate is discarded. The caller's ordinal comparison then sees no change and
            // skips the write.
            if (removed == 0)
            {
                return indexText; // 根本没有这个 id，别改写文件
            }

            // 写前自检：重建出的 JSON 必须能被 JsonLite 读回，且恰好少掉 removed 条、
            // 其余条目一个不少。一旦出问题就返回 null，调用方就不会写回——
            // 而不是悄悄写下一份坏的或空的索引，让整个工坊的下载中心一起挂掉。
            Dictionary<string, object> verify;
            try
            {
                verify = JsonLite.ParseObject(candidate);
            }
            catch
            {
                return null;
            }
            List<object> verifyPacks = null;
            object verifyValue;
            if (verify != null && JsonLite.TryGet(verify, "packs", out verifyValue))
            {
                verifyPacks = JsonLite.AsArray(verifyValue);
            }
            // For example, 5 packs with 2 removed must read back as exactly 3. Because dropped
            // non-object elements are not counted in removed, an index holding any such element
            // fails this check and gives null.
            if (verifyPacks == null || verifyPacks.Count != packs.Count - removed)
            {
                return null;
            }
            // Any entry still carrying the removed id also makes the result null.
            for (int i = 0; i < verifyPacks.Count; i++)
            {
                var e = JsonLite.AsObject(verifyPacks[i]);
                if (e != null && string.Equals(JsonLite.GetString(e, "id", null), idToRemove, StringComparison.Ordinal))
                {
                    return null; // 摘干净应当没有——不匹配就视作写坏了
                }
            }
            return candidate;
        }

        /// <summary>
        /// For example, downloadUrl "R/packs/a-1.zip" with Id "a" and Version "1" gives "R/". When
        /// the URL does not end with that path, the result is an empty string, and cover and avatar
        /// URLs become just the cache path.
        /// </summary>
        private static string RawRootOf(string downloadUrl, GiteePublishRequest request)
        {
            string packsPath = "packs/" + request.Id + "-" + request.Version + ".zip";
            if (!string.IsNullOrEmpty(downloadUrl) && downloadUrl.EndsWith(packsPath, StringComparison.Ordinal))
            {
                return downloadUrl.Substring(0, downloadUrl.Length - packsPath.Length);
            }
            return string.Empty;
        }

        // 拼出 index.json 里的一条包记录。downloadUrl 指向 packs/ 下的 zip，
        // packFilePath 是缓存目录里的 zip 路径；封面/头像从缓存目录取。
        private static string BuildPackEntry(
            GiteePublishRequest request,
            string downloadUrl,
            string packFilePath)
        {
            // This is the cache directory that PublishAsync uploads cover.png and avatar.png into.
            string packRootPath = PublishPackBuilder.ContributionCachePath(request.Id, request.Version);
            var builder = new StringBuilder();
            // Fields are indented to sit inside the packs array as MergeIndexEntry writes it.
            // Every field line ends with ",\n" except packFilePath, which must stay last.
            builder.Append("{\n");
            builder.Append("      \"id\": ").Append(GiteeJson.Quote(request.Id)).Append(",\n");
            builder.Append("      \"name\": ").Append(GiteeJson.Quote(request.DisplayName)).Append(",\n");
            builder.Append("      \"author\": ").Append(GiteeJson.Quote(request.DisplayAuthor)).Append(",\n");
            builder.Append("      \"version\": ").Append(GiteeJson.Quote(request.Version)).Append(",\n");
            builder.Append("      \"summary\": ").Append(GiteeJson.Quote(request.DisplaySummary)).Append(",\n");
            // Size and sha256 are taken from the request as given; nothing is computed here.
            builder.Append("      \"size\": ").Append(request.PackSize.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            builder.Append("      \"sha256\": ").Append(GiteeJson.Quote(request.PackSha256)).Append(",\n");
            builder.Append("      \"url\": ").Append(GiteeJson.Quote(downloadUrl)).Append(",\n");
            builder.Append("      \"tags\": []").Append(",\n");
            // 固定属性：始终写死，用户不能改
            builder.Append("      \"affectsSimulation\": true,\n");
            builder.Append("      \"multiplayerSafe\": false,\n");
            builder.Append("      \"requiresScript\": false,\n");

            // 版本变体：规范化后只写已知值。
            string bpVersion = WorkshopBpVariant.Normalize(request.BpVersion);
            if (WorkshopBpVariant.IsKnown(bpVersion))
            {
                builder.Append("      \"bpVersion\": ").Append(GiteeJson.Quote(bpVersion)).Append(",\n");
            }

            // 内容种类；contentType 为 save 时携带 save 块。
            string normalizedContentType = (request.ContentType ?? string.Empty).Trim().ToLowerInvariant();
            // The content type is trimmed and lowercased, and empty becomes "addon". For example,
            // " Save " becomes "save" and gets the save block.
            if (normalizedContentType.Length == 0)
            {
                normalizedContentType = "addon";
            }
            builder.Append("      \"contentType\": ").Append(GiteeJson.Quote(normalizedContentType)).Append(",\n");
            if (string.Equals(normalizedContentType, "save", StringComparison.Ordinal))
            {
                builder.Append("      \"save\": {\n");
                // In the save block, a null version becomes an empty string, level defaults to the
                // package id, and format defaults to "csv". The last field has no comma.
                builder.Append("        \"version\": ").Append(GiteeJson.Quote(request.SaveVersion ?? string.Empty)).Append(",\n");
                builder.Append("        \"level\": ").Append(GiteeJson.Quote(string.IsNullOrEmpty(request.SaveLevel) ? request.Id : request.SaveLevel)).Append(",\n");
                builder.Append("        \"format\": ").Append(GiteeJson.Quote(string.IsNullOrEmpty(request.SaveFormat) ? "csv" : request.SaveFormat)).Append("\n");
                builder.Append("      },\n");
            }

            // devId is written only when it is non-empty.
            if (!string.IsNullOrEmpty(request.DevId))
            {
                builder.Append("      \"devId\": ").Append(GiteeJson.Quote(request.DevId)).Append(",\n");
            }

            // 可选展示图：固定落在缓存目录的 cover.png / avatar.png
            if (!string.IsNullOrEmpty(request.CoverPath))
            {
                // The cover URL is the raw root from RawRootOf, then the cache path, then the
                // fixed file name used at upload.
                string coverDownloadUrl = RawRootOf(downloadUrl, request) + packRootPath + "cover.png";
                builder.Append("      \"coverUrl\": ").Append(GiteeJson.Quote(coverDownloadUrl)).Append(",\n");
            }
            if (!string.IsNullOrEmpty(request.AvatarPath))
            {
                string avatarDownloadUrl = RawRootOf(downloadUrl, request) + packRootPath + "avatar.png";
                builder.Append("      \"avatarUrl\": ").Append(GiteeJson.Quote(avatarDownloadUrl)).Append(",\n");
            }

            // 下架凭据：为 null 时省略整个字段——旧条目和无密码投稿都不带 delete。
            if (request.Delete != null)
            {
                // BuildJson receives the field indent so its nested lines line up with the other
                // fields.
                builder.Append("      \"delete\": ").Append(request.Delete.BuildJson("      ")).Append(",\n");
            }

            // packFilePath is the last field and has no trailing comma. Adding a field after it
            // means moving the comma.
            builder.Append("      \"packFilePath\": ").Append(GiteeJson.Quote(packFilePath)).Append('\n');
            builder.Append("    }");
            return builder.ToString();
        }

        /// <summary>
        /// 传一个本地文件到仓库：已存在则沿用其 sha 覆盖，否则新建。
        /// </summary>
        private async Task PutFileAsync(GiteePublishRequest request, GiteePublishResult result, string branch, string repoPath, string localPath, string message, CancellationToken cancellationToken)
        {
            // The whole file is read into memory and base64-encoded. Each call makes two API
            // requests: a sha lookup, then the PUT.
            string base64 = Convert.ToBase64String(File.ReadAllBytes(localPath));
            string existingSha = await m_api.GetFileShaAsync(
                m_repo.Owner, m_repo.Repo, repoPath, branch, request.Token, cancellationToken
            );
            await m_api.PutFileAsync(
                m_repo.Owner, m_repo.Repo, branch, repoPath,
                base64, message, existingSha, request.Token, cancellationToken
            );
            // Only a null sha counts as a new file for the step text.
            Step(result, (existingSha == null ? "已新建 " : "已更新 ") + repoPath);
        }

        private static string DefaultPullRequestBody(GiteePublishRequest request)
        {
            // The body is Markdown listing the id, version and cache directory, and is used only
            // when the request gives no body.
            return "由游戏内「投稿/导出 → 自动上传」提交。\n\n"
                + "- 包 ID：`" + request.Id + "`\n"
                + "- 版本：`" + request.Version + "`\n"
                + "- 目标目录：`" + PublishPackBuilder.ContributionCachePath(request.Id, request.Version) + "`\n\n"
                + "请按 `.github/PULL_REQUEST_TEMPLATE.md` 补全自查清单。\n";
        }

        private static void Step(GiteePublishResult result, string text)
        {
            // Steps keep the order of operations, and PublishAsync reads both the last step and
            // the whole list to decide its message.
            result.Steps.Add(text);
        }

        /// <summary>把任意字符串修成安全的 Git 引用名段（字母数字+._-）。</summary>
        private static string Sanitize(string value)
        {
            // Null or empty input becomes "unnamed".
            if (string.IsNullOrEmpty(value))
            {
                return "unnamed";
            }
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.';
                // Each character outside ASCII letters, digits, '-', '_' and '.' is replaced
                // one-for-one by '-', so the length is kept. For example, "模组 v2" becomes "---v2".
                sb.Append(ok ? c : '-');
            }
            return sb.ToString();
        }

        private static string Short(string sha)
        {
            // Gives the first 8 characters for step text. Shorter or null values are returned
            // unchanged.
            if (!string.IsNullOrEmpty(sha) && sha.Length > 8)
            {
                return sha.Substring(0, 8);
            }
            return sha;
        }
    }
}
