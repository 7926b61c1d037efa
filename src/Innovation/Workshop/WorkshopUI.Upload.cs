/*
 * Runs the publish panel's upload and unpublish results and the installed-content manager page.
 * Upload and unpublish both follow the same path. BeginPublishWork sets the busy flag, disables
 * the buttons and may install a log capture. The async client task then runs through AwaitTask,
 * and a completion handler calls EndPublishWork before drawing a result card with
 * SetPublishResult. Several fields carry state between starting the work and its callback: the
 * pending token, the last upload result, the remote-write flag and the pending unpublish id and
 * version. Local records (mine store, shortcut store, profile) are updated only after confirmed
 * success, and failures there are only logged. The managed page scans Addons/ on a pool thread and
 * rebuilds its rows from the plugin items found.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Innovation.Workshop.Core;
using Innovation.Workshop.Identity;
using Innovation.Workshop.Publishing;
using Innovation.Workshop.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Innovation.Workshop
{
    public partial class WorkshopUI : MonoBehaviour
    {
        /// <summary>
        /// Completion callback for an upload. EndPublishWork runs first so the buttons come back
        /// and the log handler is restored on every path. The pending token is wiped before
        /// anything else. The result then falls into one of three branches: failure, a "half
        /// success" (files pushed but no PR), or full success.
        /// </summary>
        private void OnUploaded(GiteePublishResult result)
        {
            EndPublishWork();
            m_publishPendingToken = string.Empty;
            if (result == null)
            {
                // A null result goes through OnPublishWorkFailed, which also clears the last
                // upload and the remote-write flag, so the card shows no PR or refresh button.
                OnPublishWorkFailed(L("上传没有返回结果。", "Upload returned nothing."));
                return;
            }
            // Stored before the success check because SetPublishResult reads it to decide whether
            // the PR button appears, even on the failure card.
            m_publishLastUpload = result;

            if (!result.Success)
            {
                // The failure body is built in this order: server message, a hint chosen by
                // failure kind, problems, then steps. Trim drops the leading newline when the
                // message was empty.
                StringBuilder failure = new StringBuilder();
                if (!string.IsNullOrEmpty(result.Message)) failure.Append(result.Message);
                string failureHint = DescribeUploadFailure(result.Failure);
                if (!string.IsNullOrEmpty(failureHint)) failure.Append('\n').Append(failureHint);
                AppendProblems(failure, L("问题：", "Problems: "), result.Problems);
                AppendProblems(failure, L("过程：", "Steps: "), result.Steps);
                // showActions is true here, so the action row shows on failure. The PR button
                // still needs a PullRequestUrl on this result.
                SetPublishResult(L("上传失败", "Upload failed"), failure.ToString().Trim(), false, true);
                SetStatus(L("上传失败：", "Upload failed: ") + result.Message, true);
                Log("一键上传失败：" + result.Message + "（Failure=" + result.Failure + "）");
                return;
            }

            // 上传成功 = 作品确实进了仓库，所以这条记录可信。
            if (m_publishLastDraft != null && !string.IsNullOrEmpty(m_publishLastDraft.Id))
            {
                // Needs a draft with a non-empty Id. Recording the upload is best-effort: an
                // exception is logged and the upload still counts as successful.
                try
                {
                    WorkshopMineStore.Set(WorkshopPaths.MinePath, m_publishLastDraft.Id, m_publishLastDraft.Version);
                }
                catch (Exception ex)
                {
                    Log("记「我的上传」失败（不影响投稿）：" + ex.Message);
                }
            }
            // 头像随这次上传进了仓库，记下指纹才不会把已传过的头像再传一遍。
            if (!string.IsNullOrEmpty(m_publishPendingAvatarSha))
            {
                // Clearing the pending sha right after copying it means a later upload result
                // cannot record the same avatar again.
                WorkshopProfile.AvatarUploadedSha = m_publishPendingAvatarSha;
                m_publishPendingAvatarSha = string.Empty;
            }

            // 用户打开了「记下快捷删除密码」且上传成功：把删除凭据记到本机。
            // 这是便利功能 —— 换了电脑/清了配置目录就没了，而且会在这台电脑
            // 上留下对应作品的删除能力，所以必须是用户主动勾选才记。
            if (m_publishRememberShortcut != null && m_publishRememberShortcut.isOn
                && m_publishLastResult != null
                && m_publishLastResult.Delete != null
                && m_publishLastDraft != null
                && !string.IsNullOrEmpty(m_publishLastDraft.Id))
            {
                // All five conditions must hold. The credential comes from m_publishLastResult,
                // not from the upload result. The profile password is written after the store, so
                // if the store write throws, the password is not remembered either.
                try
                {
                    WorkshopShortcutStore.Set(WorkshopPaths.ShortcutsPath, m_publishLastDraft.Id, m_publishLastResult.Delete);
                    // 上传者设的密码本就是这个值 —— 顺手记下，下架/换头像就不用再输一遍。
                    WorkshopProfile.ShortcutPassword = m_publishLastDraft.DeletePassword;
                }
                catch (Exception ex)
                {
                    Log("记快捷密码失败（不影响投稿）：" + ex.Message);
                }
            }

            // 「半成功」：文件已经进了仓库（有分支）、只是 PR 没开起来。
            // 这种结果不能显示成普通的「上传成功」，这里单独标出来，
            // 明确告诉对方差哪一步、怎么补救。
            if (string.IsNullOrEmpty(result.Branch) == false && string.IsNullOrEmpty(result.PullRequestUrl) && result.Problems.Count > 0)
            {
                // The files did reach the repository, so the flag is set before SetPublishResult
                // and the refresh button will show.
                m_publishRemoteWriteSucceeded = true;
                StringBuilder note = new StringBuilder();
                note.Append(L("文件已上传，但**没有自动开成 PR**。\n", "Files were uploaded, but the pull request was NOT created.\n"));
                note.Append(L("\n原因：", "\nCause: ")).Append(result.Message).Append('\n');
                AppendProblems(note, L("问题：", "Problems: "), result.Problems);
                AppendProblems(note, L("过程：", "Steps: "), result.Steps);
                note.Append(L("\n下一步：到仓库网页上为分支 ", "\nNext: open the repository web page and create a pull request for branch "))
                    .Append(result.Branch)
                    .Append(L(" 手动开一个 PR。\n常见原因：令牌没勾 pull_requests 权限 —— 读写代码正常，只有开 PR 不行。", " manually.\nCommon cause: the token lacks the pull_requests scope — code read/write works, only PR creation fails."));
                // success is true, so the title uses the accent color, while the status line below
                // is still flagged as an error.
                SetPublishResult(L("上传成功，但 PR 没开成", "Uploaded, but no pull request"), note.ToString().Trim(), true, true);
                SetStatus(L("文件已上传到 ", "Files uploaded to ") + result.Branch + L("，但 PR 没开成 —— 请到网页手动开 PR。", ", but no PR was created — open one on the web page."), true);
                Log("一键上传：半成功（文件已上传，PR 未开成）：branch=" + result.Branch + "，原因=" + result.Message);
                return;
            }

            // Full success path: the flag must be set before SetPublishResult, which reads it for
            // the refresh button.
            m_publishRemoteWriteSucceeded = true;
            SetPublishResult(L("上传成功", "Upload succeeded"), DescribeUploadSuccess(result), true, true);
            // The status line shows the PR URL if there is one, otherwise the branch name,
            // otherwise an empty string.
            string linkText = string.IsNullOrEmpty(result.PullRequestUrl) ? result.Branch ?? string.Empty : result.PullRequestUrl;
            SetStatus(L("上传成功：", "Uploaded: ") + linkText + L("。索引还没重建：其他玩家暂时看不到。服务端重建索引后才会出现（本机自动索引约 1 分钟一轮），可以点结果里的「刷新索引」手动重拉。", ". The index has not been rebuilt yet, so other players cannot see it. It appears after the server rebuilds the index (the local auto-index runs about once a minute); press REFRESH INDEX in the result to reload."), false);
            Log("一键上传成功：branch=" + result.Branch + "，PR=" + result.PullRequestUrl);
        }

        /// <summary>把「一键上传」的成功结果写成一块可读正文。</summary>
        private string DescribeUploadSuccess(GiteePublishResult result)
        {
            // Lists the uploaded zip and pack.json paths and the branch, then the PR and steps
            // when present. The closing sentence depends only on whether a PR URL exists: without
            // one, the text says it was written straight to the default branch.
            StringBuilder body = new StringBuilder();
            body.Append(L("已上传包体：", "Uploaded zip: ")).Append(result.UploadedZipPath).Append('\n');
            body.Append(L("已上传清单：", "Uploaded pack.json: ")).Append(result.UploadedPackJsonPath).Append('\n');
            body.Append(L("分支：", "Branch: ")).Append(result.Branch).Append('\n');
            if (!string.IsNullOrEmpty(result.PullRequestUrl)) body.Append(L("Pull Request：", "Pull request: ")).Append(result.PullRequestUrl).Append('\n');
            AppendProblems(body, L("过程：", "Steps: "), result.Steps);
            body.Append('\n');
            body.Append(string.IsNullOrEmpty(result.PullRequestUrl)
                ? L("已直接写入默认分支。**索引还没重建**：其他玩家暂时看不到这个包，等服务端自动化重建索引（或跑 workshop-repo 的发布脚本）。", "Pushed straight to the default branch. The index has NOT been rebuilt yet: other players cannot see it until the server automation (or the repo publish script) regenerates it.")
                : L("已建分支并开 PR。CI 会校验；合并后索引才会重建，其他玩家才可见。", "A branch and pull request were created. CI validates it; the index is rebuilt after it is merged."));
            return body.ToString();
        }

        /// <summary>失败的具体建议：把「令牌无效」和「令牌没开 PR 权限」分开成两条指引。</summary>
        private static string DescribeUploadFailure(GiteeFailure failure)
        {
            // Any failure kind not listed here yields an empty string, which OnUploaded then
            // leaves out of the body.
            switch (failure)
            {
                case GiteeFailure.Unauthorized:
                    return L("原因：令牌无效或权限不足。两种情况要分开看 —— ①提示里出现 scope 字样：令牌本身有效，只是**没勾 pull_requests**，此时读写代码正常、只有开 PR 会失败；②否则是令牌本身无效（过期或被删），去重新生成一个、勾 projects。",
                        "Cause: invalid token or missing scope. Two cases: (1) the message mentions 'scope' — the token itself works, it just lacks pull_requests, so code read/write succeeds and only PR creation fails; (2) otherwise the token is invalid (expired or revoked) — generate a new one with the 'projects' scope.");
                case GiteeFailure.Conflict:
                    return L("原因：同一个版本号不能重复上传 —— 把版本号改大一点再传。", "Cause: the same version cannot be uploaded twice — bump the version and retry.");
                case GiteeFailure.NotFound:
                    return L("原因：仓库 / 分支 / 路径不存在 —— 检查 mirror.json 的 giteeRoot 与默认分支。", "Cause: repo/branch/path not found — check mirror.json's giteeRoot and the default branch.");
                case GiteeFailure.Network:
                    return L("原因：网络不可达或超时 —— 稍后重试。", "Cause: network unreachable or timed out — retry later.");
                case GiteeFailure.Unexpected:
                    return L("原因：Gitee 返回了预期之外的结果（详见下面的问题列表）。", "Cause: unexpected Gitee response (see the problems below).");
                default:
                    return string.Empty;
            }
        }

        private void OpenPublishPullRequest()
        {
            // Null when no upload is stored; OpenPublishUrl then reports that there is nothing to
            // open instead of calling OpenURL.
            string url = m_publishLastUpload == null ? null : m_publishLastUpload.PullRequestUrl;
            OpenPublishUrl(url, L("Pull Request", "pull request"), null);
        }
        /// <summary>
        /// Does nothing if the result card is missing. success picks the title color and the card
        /// background. The PR button needs showActions plus a stored PR URL, and the refresh button
        /// needs showActions plus m_publishRemoteWriteSucceeded, so callers must set these fields
        /// before calling.
        /// </summary>
        private void SetPublishResult(string title, string body, bool success, bool showActions)
        {
            if (m_publishResultRoot == null) return;
            m_publishResultRoot.SetActive(true);
            if (m_publishResultTitle != null)
            {
                m_publishResultTitle.text = title;
                m_publishResultTitle.color = success ? AccentColor : ErrorColor;
            }
            if (m_publishResultBody != null)
            {
                m_publishResultBody.text = body ?? string.Empty;
            }
            if (m_publishResultActions != null) m_publishResultActions.SetActive(showActions);
            if (m_publishResultPrButton != null)
            {
                bool showPr = showActions && m_publishLastUpload != null && !string.IsNullOrEmpty(m_publishLastUpload.PullRequestUrl);
                m_publishResultPrButton.SetActive(showPr);
            }
            if (m_publishResultRefreshButton != null)
            {
                m_publishResultRefreshButton.SetActive(showActions && m_publishRemoteWriteSucceeded);
            }

            Image image = m_publishResultRoot.GetComponent<Image>();
            if (image != null) image.color = success ? RowCleanColor : RowScriptColor;

            // 每次结果出现都强制重排版：按正文的实际高度撑开结果卡片，
            // 免得下面那排按钮被顶到卡片边界之外。
            Canvas.ForceUpdateCanvases();
            // The text mesh is refreshed after the canvas update so that preferredHeight measures
            // the new body rather than the previous one.
            if (m_publishResultBody != null)
            {
                m_publishResultBody.ForceMeshUpdate();
            }
            if (m_publishResultLayout != null && m_publishResultBody != null)
            {
                // The fixed 40 and 48 are added around the measured text height, and the larger of
                // that and PublishLabelWidth wins. Example: text height 300 gives 388. minHeight
                // is set to the same value so the layout cannot shrink the card below it.
                float needed = 40f + m_publishResultBody.preferredHeight + 48f;
                m_publishResultLayout.preferredHeight = Mathf.Max(PublishLabelWidth, needed);
                m_publishResultLayout.minHeight = m_publishResultLayout.preferredHeight;
            }
            // Rebuilding immediately, then scrolling, makes the scroll position apply to the new
            // content size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(m_publishContent);
            ScrollPublishToTop();
        }

        private void ScrollPublishToTop()
        {
            if (m_publishScroll == null) return;
            // StopMovement cancels any leftover inertia that would otherwise drift the view away
            // from the top set next (1 is the top in ScrollRect's normalized scale).
            m_publishScroll.StopMovement();
            m_publishScroll.verticalNormalizedPosition = 1f;
        }

        private void BeginPublishWork(string label)
        {
            // UnpublishDraft checks this flag to reject a second operation while one is running.
            m_publishBusy = true;
            m_publishBusyLabel = label;
            // Unscaled time keeps the start timestamp independent of the game's time scale.
            m_publishBusyStartedAt = Time.unscaledTime;
            // 开始时先把「最近一次操作的线索」清掉。
            m_lastClientLog = null;
            SetPublishButtonsInteractable(false);
            // The capture is only installed if none is installed yet and the other busy flag is
            // clear. m_publishLogCapture records that this path installed it, so EndPublishWork
            // only restores a handler that publishing itself replaced.
            if (!m_logCaptureInstalled && !m_busy)
            {
                // Saved so RestoreLogHandler can put the previous handler back.
                m_previousLogHandler = WorkshopConfig.LogHandler;
                WorkshopConfig.LogHandler = CaptureClientLog;
                m_logCaptureInstalled = true;
                m_publishLogCapture = true;
            }
            if (m_publishStatusText != null)
            {
                m_publishStatusText.text = label;
                m_publishStatusText.color = WarnColor;
            }
            SetStatus(label);
        }

        private void EndPublishWork()
        {
            // The status text is only dimmed, not cleared, so the busy label stays visible until a
            // handler or SetPublishResult replaces it.
            m_publishBusy = false;
            m_publishBusyLabel = null;
            SetPublishButtonsInteractable(true);
            if (m_publishLogCapture)
            {
                RestoreLogHandler();
                m_publishLogCapture = false;
            }
            if (m_publishStatusText != null)
            {
                m_publishStatusText.color = DimTextColor;
            }
        }

        /// <summary>
        /// 投稿操作很慢，必须挡住二次点击：
        /// 重复点击会让两个操作并发改同一套状态，结果和日志都会互相覆盖。
        /// </summary>
        private void SetPublishButtonsInteractable(bool interactable)
        {
            if (m_publishRescanButton != null) m_publishRescanButton.interactable = interactable;
            if (m_publishUploadButton != null) m_publishUploadButton.interactable = interactable;
            if (m_publishUnpublishButton != null) m_publishUnpublishButton.interactable = interactable;
        }

        private void OnPublishWorkFailed(string reason)
        {
            // Clears the token, the stored upload and the remote-write flag, so a later
            // SetPublishResult shows neither a PR nor a refresh button from earlier work.
            EndPublishWork();
            m_publishPendingToken = string.Empty;
            m_publishLastUpload = null;
            m_publishRemoteWriteSucceeded = false;
            SetStatus(L("投稿操作失败：", "Publish operation failed: ") + reason, true);
            SetPublishResult(L("操作失败", "Operation failed"), reason, false, false);
            if (m_publishStatusText != null)
            {
                // Written after EndPublishWork, so the busy label in the status text is replaced
                // by the reason.
                m_publishStatusText.text = reason;
            }
            Log("投稿操作失败：" + reason);
        }

        /// <summary>
        /// shownPath, when given, replaces the URL in the status message. An exception from OpenURL
        /// is caught and shown instead of propagating.
        /// </summary>
        private void OpenPublishUrl(string url, string what, string shownPath)
        {
            if (string.IsNullOrEmpty(url))
            {
                SetStatus(L("没有可打开的地址（", "Nothing to open (") + what + L("）。", ")."), true);
                return;
            }
            try
            {
                Application.OpenURL(url);
                Log("打开" + what + "：" + url);
                SetStatus(L("已请求打开", "Requested to open ") + what + "：" + (shownPath ?? url) + L("（系统若没反应，就手动复制这个路径）", " (if nothing happens, copy this path manually)"));
            }
            catch (Exception ex)
            {
                SetStatus(L("打开失败：", "Failed to open: ") + DescribeException(ex) + "  " + (shownPath ?? url), true);
            }
        }

        private static string PublishContributionPath(string id, string version)
        {
            // If the builder throws, a path is built by hand. Example: id "a", version "1.0" gives
            // "cache/a/1.0/".
            try { return PublishPackBuilder.ContributionCachePath(id, version); }
            catch (Exception) { return "cache/" + id + "/" + version + "/"; }
        }

        private static string RepositoryUrl()
        {
            try
            {
                // Both an exception and a null or empty URL come back as an empty string, so
                // callers only need IsNullOrEmpty.
                string url = PublishPackBuilder.RepositoryWebUrl;
                return string.IsNullOrEmpty(url) ? string.Empty : url;
            }
            catch (Exception) { return string.Empty; }
        }

        private static string RepositoryUrlOrHint()
        {
            string url = RepositoryUrl();
            return string.IsNullOrEmpty(url) ? L("（未配置仓库地址）", "(repository URL not configured)") : url;
        }

        // ------------------------------------------------------------ 下架

        /// <summary>
        /// 从索引把这个作品删掉：删 cache/&lt;id&gt;/&lt;version&gt;/ 整个目录 + 同名 zip，
        /// 并摘除索引里的对应条目。
        /// </summary>
        private void UnpublishDraft()
        {
            // Checks run in this order: busy, token, repository, then id and version. Each failure
            // shows a card without actions and returns before any remote call is made.
            if (m_publishBusy)
            {
                SetStatus(L("上一次投稿操作还没结束。", "The previous publish operation is still running."), true);
                return;
            }
            string token = CurrentPublishToken();
            if (string.IsNullOrEmpty(token))
            {
                SetPublishResult(L("还不能下架：没填令牌", "Cannot unpublish yet: no token"), L("下架要改仓库，同样需要 Gitee 私人令牌（权限勾 projects）。", "Unpublishing changes the repository, so it needs the same Gitee private token (scope 'projects')."), false, false);
                SetStatus(L("下架需要先填令牌。", "Unpublishing needs a token first."), true);
                return;
            }
            WorkshopRepoRef repoCheck = SafeRepoRef();
            if (repoCheck == null)
            {
                SetPublishResult(L("还不能下架：解析不出仓库", "Cannot unpublish yet: no repository"), L("当前端点地址解析不出 Gitee 仓库，检查 mirror.json 的 giteeRoot。", "The current endpoint does not resolve to a Gitee repository; check mirror.json's giteeRoot."), false, false);
                SetStatus(L("下架：解析不出 Gitee 仓库。", "Unpublish: cannot resolve the Gitee repository."), true);
                return;
            }

            string id = InputText(m_publishId);
            string version = InputText(m_publishVersion);
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(version))
            {
                SetPublishResult(L("还不能下架：缺 ID 或版本号", "Cannot unpublish yet: missing ID or version"), L("下架按「ID + 版本号」定位仓库里的目录，两个都要填（可以先选中一项让它们自动回填）。", "Unpublishing targets cache/<id>/<version>/, so both fields are required (selecting an item fills them in)."), false, false);
                SetStatus(L("下架：请先填 ID 与版本号。", "Unpublish: fill in the ID and version first."), true);
                return;
            }

            StringBuilder body = new StringBuilder();
            body.Append(L("仓库：", "Repository: ")).Append(repoCheck.Owner).Append('/').Append(repoCheck.Repo).Append('\n');
            // The body is only used by the password dialog; the shortcut path below never shows
            // it.
            body.Append(L("将要删除 cache/", "Will delete everything under cache/")).Append(id).Append('/').Append(version).Append(L("/ 下的全部文件（pack.json、包体、封面、头像），以及 packs/ 里的发布产物。\n", "/ (pack.json, zip, cover, avatar) plus the published zip in packs/.\n"));
            body.Append(L("其他玩家刷新索引后就不再看到这个包（索引条目会同步摘除）。\n", "Other players stop seeing it after the next index refresh (the index entry is removed in the same step).\n"));
            body.Append(L("⚠ 客户端不做备份：删掉的真源要靠仓库历史自己找回。", "⚠ No backup is made: recovering the deleted source relies on the repository history."));
            body.Append('\n').Append('\n').Append(L("🔒 请输入上传这个包时设的下架密码。密码只用来解出凭据做比对，不会被保存。\n（若这个包是旧包、上传时还没设密码，直接点确认即可 —— 加密包才会校验。）", "🔒 Enter the unpublish password you set when uploading this pack. It is only used to re-derive the credential for comparison; it is never stored.\n(If this is a legacy pack uploaded before passwords existed, just confirm - only protected packs are verified.)"));

            // 快捷密码本机校验：这台电脑记过这个作品的删除凭据且能验过 → 直接放行，
            // 不再弹密码框。
            WorkshopPackInfo targetInfo = FindPackById(id);
            // Shortcut path: the pack must be in the current list with a Delete credential that
            // the shortcut store matches. The unpublish then starts with an empty password and
            // preVerified true, and no dialog is shown.
            if (targetInfo != null && targetInfo.Delete != null
                && WorkshopShortcutStore.TryMatch(id, targetInfo.Delete))
            {
                SetStatus(L("已用「快捷密码」验证，可直接下架。", "Verified with the shortcut password; unpublishing directly."), false);
                PerformUnpublish(token, id, version, string.Empty, true);
                return;
            }

            // The lambda captures token, id and version now; the unpublish runs only if the dialog
            // is confirmed.
            ShowPasswordConfirm(
                L("下架 ", "Unpublish ") + id + " " + version + L("？", "?"),
                body.ToString(),
                L("确认下架", "UNPUBLISH"),
                password => PerformUnpublish(token, id, version, password, false));
            // 快捷密码存在时提示框预填它，玩家按原样提交即可（仍会走密码校验）。
            if (m_confirmPasswordField != null && !string.IsNullOrEmpty(WorkshopProfile.ShortcutPassword))
            {
                // The prefilled value is submitted like a typed password, with preVerified false,
                // so it is still checked.
                m_confirmPasswordField.text = WorkshopProfile.ShortcutPassword;
            }
        }

        /// <summary>按 id 在当前列表里找条目（找不到返回 null）。</summary>
        private WorkshopPackInfo FindPackById(string id)
        {
            // This is a linear scan with an ordinal, case-sensitive comparison. The first match
            // wins, so later duplicate ids are ignored.
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < m_allPacks.Count; i++)
            {
                WorkshopPackInfo pack = m_allPacks[i];
                if (pack != null && string.Equals(pack.Id, id, StringComparison.Ordinal)) return pack;
            }
            return null;
        }

        private void PerformUnpublish(string token, string id, string version, string password, bool preVerified)
        {
            // A null password becomes empty. preVerified marks the shortcut path.
            GiteePublishRequest request = new GiteePublishRequest();
            request.Token = token;
            request.Id = id;
            request.Version = version;
            request.DeletePassword = password ?? string.Empty;
            request.DeletePasswordPreVerified = preVerified;
            m_publishPendingToken = token;
            m_publishLastUpload = null;
            // Resetting these before the work starts stops a stale PR or refresh button from
            // showing on this operation's card.
            m_publishRemoteWriteSucceeded = false;
            // 下架参数只在本次操作期间有效，记到专用字段里，结果回来时再用。
            m_publishPendingUnpublishId = id;
            m_publishPendingUnpublishVersion = version;

            BeginPublishWork(L("正在下架（先校验密码，再删仓库里的文件与索引条目）…", "Unpublishing (verifying, then deleting the repo files and the index entry)..."));
            // The log records only whether a password was given, never its value.
            Log("下架：" + id + " " + version + "（带密码：" + (string.IsNullOrEmpty(password) ? "否" : "是") + "，快捷密码放行：" + preVerified + "）");
            Task<GiteePublishResult> task;
            try
            {
                // A synchronous throw from UnpublishAsync, before any task exists, goes to the
                // failure path, which also ends the busy state begun above. CancellationToken.None
                // means the request cannot be cancelled.
                task = WorkshopClient.UnpublishAsync(request, System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                OnPublishWorkFailed(DescribeException(ex));
                return;
            }
            // AwaitTask receives both the success and failure callbacks.
            StartCoroutine(AwaitTask(task, OnUnpublished, OnPublishWorkFailed));
        }

        private void OnUnpublished(GiteePublishResult result)
        {
            // Same entry steps as OnUploaded: end the busy state and wipe the token before looking
            // at the result.
            EndPublishWork();
            m_publishPendingToken = string.Empty;
            if (result == null)
            {
                OnPublishWorkFailed(L("下架没有返回结果。", "Unpublish returned nothing."));
                return;
            }
            if (!result.Success)
            {
                StringBuilder failure = new StringBuilder();
                if (!string.IsNullOrEmpty(result.Message)) failure.Append(result.Message);
                AppendProblems(failure, L("问题：", "Problems: "), result.Problems);
                AppendProblems(failure, L("过程：", "Steps: "), result.Steps);
                // Unlike a failed upload, the card shows no actions here.
                SetPublishResult(L("下架失败", "Unpublish failed"), failure.ToString().Trim(), false, false);
                SetStatus(L("下架失败：", "Unpublish failed: ") + result.Message, true);
                Log("下架失败：" + result.Message);
                return;
            }
            StringBuilder body = new StringBuilder();
            if (!string.IsNullOrEmpty(result.Message)) body.Append(result.Message).Append('\n');
            AppendProblems(body, L("过程：", "Steps: "), result.Steps);

            // 下架成功 = 作品确实已从仓库摘除，本机的「我的上传」/ 快捷删除记录随之失效。
            string unpublishedId = m_publishPendingUnpublishId;
            m_publishPendingUnpublishId = string.Empty;
            m_publishPendingUnpublishVersion = string.Empty;

            // 索引是服务端重建的产物，客户端下架后不会立刻重建它 ——
            // 刷新也只会拉到下架前的旧索引。这里直接把本地列表里的条目摘掉，
            // 即刻就有正确反馈；索引下一轮重建后两边一致。
            bool removed = RemovePackFromLocalList(unpublishedId);
            if (removed)
            {
                body.Append('\n').Append(L("已从本地列表移除 ", "Removed from the local list: ")).Append(unpublishedId).Append(L("（列表立刻不再显示它，不必等索引）。", " (the list no longer shows it, without waiting for the index)."));
            }
            // Best-effort cleanup. The two removals share one try, so if the mine store throws,
            // the shortcut credential is not removed.
            try
            {
                WorkshopMineStore.Remove(WorkshopPaths.MinePath, unpublishedId);
                // 下架同批次也清它的删除凭据：条目已经摘掉，凭据再留着没有用。
                WorkshopShortcutStore.Remove(WorkshopPaths.ShortcutsPath, unpublishedId);
            }
            catch (Exception ex)
            {
                Log("清理本机记录失败（不影响下架）：" + ex.Message);
            }

            body.Append('\n').Append(L("索引由服务端重建，其他玩家约 1 分钟后不再看到；此后本地面板再刷新也会同步。点「刷新索引」可手动重拉（若仍是旧数据说明服务端还没跑完）。", "The index is rebuilt server-side, so other players stop seeing it in about a minute; this panel syncs on the next refresh. Press REFRESH INDEX to reload manually (if the data is still old, the server rebuild has not finished yet)."));
            // Set before SetPublishResult so the refresh button appears.
            m_publishRemoteWriteSucceeded = true;
            SetPublishResult(L("下架成功", "Unpublished"), body.ToString().Trim(), true, true);
            SetStatus(L("下架成功：", "Unpublished: ") + result.Message + L("（已从本地列表移除；索引由服务端重建，其他玩家约 1 分钟后不再看到。可点「刷新索引」重拉。）", " (removed from the local list; the server rebuilds the index, so other players stop seeing it in about a minute. Press REFRESH INDEX to reload.)"), false);
            Log("下架成功：" + result.Message + "（本地列表移除：" + removed + "）");
        }

        /// <summary>
        /// 下架成功后，把这个作品从本地列表摘掉，并立即按新数据刷新展示。
        /// 索引是服务端重建的产物，客户端的下架不会立刻触发重建。
        /// </summary>
        private bool RemovePackFromLocalList(string id)
        {
            // Matches on Id alone, so entries of every version with this id are removed. When
            // nothing matches, it returns false and the list is not repopulated.
            if (string.IsNullOrEmpty(id) || m_index == null) return false;
            int removedCount = m_index.Packs.RemoveAll(pack => pack != null && string.Equals(pack.Id, id, StringComparison.Ordinal));
            if (removedCount <= 0) return false;
            // The list is redrawn from the deduplicated index so the removal shows at once.
            Populate(m_index.DeduplicatedById());
            Log("下架后已从本地列表移除 " + removedCount + " 条：" + id + "（索引仍由服务端重建）");
            return true;
        }

        private void RefreshIndexFromPublish()
        {
            SetStatus(L("正在刷新索引…（服务端重建索引可能还没跑完；若列表仍是旧的，过一会儿再点一次）", "Refreshing the index... (the server rebuild may not have finished yet; if the list is still old, try again in a moment)"));
            // The client is made ready before RefreshIndex runs.
            EnsureClientReady();
            RefreshIndex();
        }

        private void OpenManaged()
        {
            // Does nothing if the page is missing. The message and confirm overlays are hidden
            // first.
            if (m_managedRoot == null) return;
            HideMessage();
            HideConfirm();
            m_managedRoot.SetActive(true);
            m_managedOpen = true;
            SetManagedStatus(L("列出 Addons/ 里已安装的插件包。卸载会删文件并从内存卸掉（否则删了还能用）；装置存档默认保留。", "Lists packages installed in Addons/. Uninstalling removes the file and unloads it from memory (otherwise it keeps working); the contraption save is kept by default."));
            // Scans only on the first open and only while not busy; later opens keep the existing
            // rows until a rescan.
            if (!m_managedScanned && !m_managedBusy)
            {
                RescanManaged();
            }
            Log("打开管理已装内容页");
        }

        private void CloseManaged()
        {
            // Returns early if the page is already hidden, so repeat closes log nothing.
            if (m_managedRoot == null || m_managedRoot.activeSelf == false) return;
            m_managedRoot.SetActive(false);
            m_managedOpen = false;
            Log("关闭管理已装内容页");
        }

        private static Task<List<PublishItem>> ScanPublishableAsync(bool includeContraptions)
        {
            // Unity 路径 API 只能在主线程调用；后台池线程上解析路径会直接异常。
            string addons = SafePath(() => WorkshopPaths.AddonsDirectory);
            // Both paths are resolved here, on the calling thread. Only Scan runs on the pool.
            // contraptionsRoot stays empty when contraptions are excluded.
            string contraptionsRoot = includeContraptions ? SafePath(() => WorkshopPaths.DataRoot) : string.Empty;
            return Task.Run(() => PublishPackBuilder.Scan(addons, contraptionsRoot));
        }

        private void RescanManaged()
        {
            // The managed page has its own busy flag, separate from the publish flag.
            if (m_managedBusy)
            {
                SetManagedStatus(L("上一次操作还没结束，请等它结束。", "The previous operation is still running."));
                return;
            }
            BeginManagedWork(L("正在扫描已装内容…", "Scanning installed content..."));
            // Passing false limits the scan to Addons/.
            StartCoroutine(AwaitTask(ScanPublishableAsync(false), OnManagedScanned, OnManagedWorkFailed));
        }

        private void OnManagedScanned(List<PublishItem> items)
        {
            EndManagedWork();
            // Set on a successful scan, so OpenManaged skips the automatic scan on later opens.
            m_managedScanned = true;
            PopulateManaged(items);
        }

        private void PopulateManaged(List<PublishItem> items)
        {
            // Old rows are removed first so a rescan does not duplicate them.
            ClearManagedRows();
            int pluginCount = 0;
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    PublishItem item = items[i];
                    // Skips null items, non-plugin sources and empty ids. pluginCount counts only
                    // the rows actually created.
                    if (item == null || item.Source != PublishSource.Plugin || string.IsNullOrEmpty(item.Id)) continue;
                    m_managedRows.Add(CreateManagedRow(item));
                    pluginCount++;
                }
            }
            if (m_managedCountText != null) m_managedCountText.text = L("已装 ", "installed ") + pluginCount + L(" 项", " item(s)");
            // The empty hint shows exactly when no row was created.
            if (m_managedEmptyText != null) m_managedEmptyText.gameObject.SetActive(pluginCount == 0);
            SetManagedStatus(pluginCount == 0
                ? L("Addons/ 里没有可卸载的包。", "No installed packages found in Addons/.")
                : L("点某一行的「卸载」开始；会先弹确认框，装置存档默认**不删**。", "Press UNINSTALL on a row: a confirmation appears first, and the contraption save is NOT deleted by default."));
            Log("已装内容扫描完成：" + pluginCount + " 项");
            LayoutRebuilder.ForceRebuildLayoutImmediate(m_managedContent);
            if (m_managedScroll != null)
            {
                m_managedScroll.StopMovement();
                m_managedScroll.verticalNormalizedPosition = 1f;
            }
        }

        private void ClearManagedRows()
        {
            for (int i = 0; i < m_managedRows.Count; i++)
            {
                if (m_managedRows[i].Root != null)
                {
                    // Destroy is deferred to the end of the frame, so deactivating first takes the
                    // row out of the layout rebuilt later in PopulateManaged.
                    m_managedRows[i].Root.SetActive(false);
                    Destroy(m_managedRows[i].Root);
                }
            }
            // Cleared after destroying, since the loop reads the list.
            m_managedRows.Clear();
        }
    }
}
