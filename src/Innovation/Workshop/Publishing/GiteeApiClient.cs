/*
 * Wraps the Gitee v5 REST calls that a publish flow needs. They read a repository's default branch
 * and a branch head, create branches, read, list, write and delete files, and open, approve, test,
 * merge and find pull requests. Each method builds its URL from escaped segments and sends one
 * request through the injected transport. Most methods then pass the result to EnsureSuccess,
 * which turns a missing or failed response into a GiteeApiException and logs it. Response fields
 * are pulled out with GiteeJson's key scanners or brace slicing, not a full parser. The token goes
 * in a header, the JSON body or the query string, depending on the endpoint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Innovation.Workshop.Publishing
{
    public sealed class GiteeApiClient : IGiteeApi, IGiteePullRequestAutomation
    {
        /// <summary>
        /// Every URL is this root plus '/'-prefixed, escaped segments, so each caller's path starts
        /// with a slash.
        /// </summary>
        const string ApiRoot = "https://gitee.com/api/v5";

        /// <summary>
        /// The constructor rejects null, so every method can call it without a null check.
        /// </summary>
        readonly IHttpTransport m_http;
        /// <summary>
        /// Optional; EnsureSuccess writes failure details to it only when it is non-null.
        /// </summary>
        readonly Action<string> m_log;

        public GiteeApiClient(IHttpTransport http, Action<string> log = null)
        {
            if (http == null) throw new ArgumentNullException(nameof(http));
            m_http = http;
            m_log = log;
        }

        /// <summary>带令牌的请求头 —— Gitee 用这种方式认证。</summary>
        static IReadOnlyDictionary<string, string> AuthHeaders(string token)
        {
            // With no token the request carries no headers at all, so it goes out unauthenticated
            // rather than with a bare "token " value.
            if (string.IsNullOrEmpty(token)) return null;
            return new Dictionary<string, string> { ["Authorization"] = "token " + token };
        }

        // ------------------------------------------------------------ 仓库

        public async Task<string> GetDefaultBranchAsync(
            string owner, string repo, string token, CancellationToken cancellationToken)
        {
            // Owner and repo are each escaped as one segment, so for example "my team" becomes
            // "my%20team".
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo);
            HttpCallResult call = await m_http.SendJsonAsync(
                "GET", url, null, AuthHeaders(token), cancellationToken);
            EnsureSuccess(call, "读取仓库信息");

            // default_branch 在仓库对象顶层。
            string branch = GiteeJson.ReadString(call.Body, "default_branch");
            // A 2xx response without the field still fails, classed as Unexpected, with up to 300
            // characters of the body attached for diagnosis.
            if (string.IsNullOrEmpty(branch))
                throw new GiteeApiException(GiteeFailure.Unexpected, call.StatusCode,
                    "响应里没有 default_branch：" + Truncate(call.Body));
            return branch;
        }

        public async Task<string> GetRefCommitShaAsync(
            string owner, string repo, string branch, string token, CancellationToken cancellationToken)
        {
            // The branch is escaped whole, so a name containing '/' stays a single path segment.
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) +
                         "/branches/" + Escape(branch);
            HttpCallResult call = await m_http.SendJsonAsync(
                "GET", url, null, AuthHeaders(token), cancellationToken);
            EnsureSuccess(call, "读取分支 " + branch);

            // 响应里可能不止一个 sha 字段，
            // 所以这里必须限定在 commit 这个对象里面找，不能直接按键查。
            string sha = GiteeJson.ReadStringInScope(call.Body, "commit", "sha");
            if (string.IsNullOrEmpty(sha))
                throw new GiteeApiException(GiteeFailure.Unexpected, call.StatusCode,
                    "响应里没有 commit.sha：" + Truncate(call.Body));
            return sha;
        }

        // ------------------------------------------------------------ 分支

        public async Task CreateBranchAsync(
            string owner, string repo, string newBranch, string fromSha, string token, CancellationToken cancellationToken)
        {
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) + "/branches";

            // 注意：这个端点的令牌放在请求体的 access_token 字段里。
            string body = "{" +
                          "\"access_token\":" + GiteeJson.Quote(token) + "," +
                          "\"branch_name\":" + GiteeJson.Quote(newBranch) + "," +
                          "\"refs\":" + GiteeJson.Quote(fromSha) +
                          "}";

            // Headers are null here, so the only credential is the access_token in the body; a
            // null token is written as the JSON literal null.
            HttpCallResult call = await m_http.SendJsonAsync(
                "POST", url, body, null, cancellationToken);
            EnsureSuccess(call, "创建分支 " + newBranch);
        }

        // ------------------------------------------------------------ 文件

        public async Task<string> GetFileShaAsync(
            string owner, string repo, string path, string reference, string token, CancellationToken cancellationToken)
        {
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) +
                         "/contents/" + EscapePath(path);
            // The reference is escaped as a whole query value and is added only when non-empty.
            if (!string.IsNullOrEmpty(reference)) url += "?ref=" + Uri.EscapeDataString(reference);

            HttpCallResult call = await m_http.SendJsonAsync(
                "GET", url, null, AuthHeaders(token), cancellationToken);

            // 404 在这里是正常答案，不是出错 —— 它表示该路径还不存在。
            if (call.StatusCode == 404) return null;
            EnsureSuccess(call, "读取文件 " + path);

            // A successful response that has no string "sha" field also returns null.
            return GiteeJson.ReadString(call.Body, "sha");
        }

        public async Task PutFileAsync(
            string owner, string repo, string branch, string path,
            string contentBase64, string message, string existingSha, string token, CancellationToken cancellationToken)
        {
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) +
                         "/contents/" + EscapePath(path);

            // existingSha 非空就是"更新那份文件"（PUT），为空就是"新建"（POST）。
            // 两者的请求体不同 —— 更新多一个 sha —— 方法也不一样。
            bool updating = !string.IsNullOrEmpty(existingSha);
            // Example: existingSha null sends POST with four fields; existingSha "abc" sends PUT
            // with the same four fields plus "sha":"abc".
            string method = updating ? "PUT" : "POST";

            // Built by hand, so every value goes through Quote. contentBase64 is sent exactly as
            // given, so the caller must already have encoded it.
            string body = "{" +
                          "\"access_token\":" + GiteeJson.Quote(token) + "," +
                          "\"content\":" + GiteeJson.Quote(contentBase64) + "," +
                          "\"message\":" + GiteeJson.Quote(message) + "," +
                          "\"branch\":" + GiteeJson.Quote(branch);
            if (updating) body += "," + "\"sha\":" + GiteeJson.Quote(existingSha);
            // The closing brace comes only after the optional sha, so the update body stays one
            // well-formed object.
            body += "}";

            HttpCallResult call = await m_http.SendJsonAsync(method, url, body, null, cancellationToken);
            EnsureSuccess(call, (updating ? "更新 " : "新建 ") + path);
        }

        /// <summary>
        /// 凭据正确时响应体必然是一个 JSON 对象。凭据错误时这些端点会直接回一段
        /// 纯文本的"验证失败"，里面没有任何能解析出字段的内容 —— 这里就是靠它识别的。
        /// </summary>
        static bool HasJsonObject(string body)
        {
            // Checks only for a '{' somewhere. A plain-text error gives false, while an object or
            // an array of objects gives true.
            return !string.IsNullOrEmpty(body) && body.IndexOf('{') >= 0;
        }

        /// <summary>
        /// 读取一个文件的文本内容。响应里 content 是 base64，解码后才是文件原文。
        /// 不存在返回 null（404）。
        /// </summary>
        public async Task<string> GetFileTextAsync(
            string owner, string repo, string path, string reference, string token, CancellationToken cancellationToken)
        {
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) +
                         "/contents/" + EscapePath(path);
            if (!string.IsNullOrEmpty(reference)) url += "?ref=" + Uri.EscapeDataString(reference);

            HttpCallResult call = await m_http.SendJsonAsync(
                "GET", url, null, AuthHeaders(token), cancellationToken);

            // 404 是正常答案：公开仓库没有文件本来就是 404。
            if (call.StatusCode == 404) return null;

            // This runs before the non-JSON check, so an error status is classified before the
            // body is inspected.
            EnsureSuccess(call, "读取文件内容 " + path);

            // 响应不是 JSON 对象时解不出 content，当作没有内容。
            if (!HasJsonObject(call.Body)) return null;

            string base64 = GiteeJson.ReadString(call.Body, "content");
            // An empty content value is treated as a malformed response, not as an empty file.
            if (string.IsNullOrEmpty(base64))
                throw new GiteeApiException(GiteeFailure.Unexpected, call.StatusCode,
                    "响应里没有 content：" + Truncate(call.Body));

            try
            {
                // 仓库返回的 base64 会自带换行，先去掉再解码。
                byte[] raw = Convert.FromBase64String(base64.Replace("\n", string.Empty).Replace("\r", string.Empty));
                // Decodes as UTF-8. This encoder does not throw on invalid bytes; it substitutes
                // replacement characters.
                return new UTF8Encoding(false).GetString(raw);
            }
            catch (FormatException e)
            {
                // Only a malformed base64 string is caught, and it is rethrown as Unexpected so
                // callers deal with one exception type.
                throw new GiteeApiException(GiteeFailure.Unexpected, call.StatusCode,
                    "content 不是合法 base64：" + e.Message);
            }
        }

        /// <summary>列出仓库里某个目录下的文件名；目录不存在返回空列表。</summary>
        public async Task<List<string>> ListDirectoryAsync(
            string owner, string repo, string path, string reference, string token, CancellationToken cancellationToken)
        {
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) +
                         "/contents/" + EscapePath(path);
            if (!string.IsNullOrEmpty(reference)) url += "?ref=" + Uri.EscapeDataString(reference);

            HttpCallResult call = await m_http.SendJsonAsync(
                "GET", url, null, AuthHeaders(token), cancellationToken);

            // A missing directory yields an empty list rather than an error.
            if (call.StatusCode == 404) return new List<string>();
            EnsureSuccess(call, "列出目录 " + path);

            // 响应是数组，元素里有 name 和 type。只挑文件，子目录跳过。
            // 逐段取出花括号里的内容，按键读 type 和 name。
            var names = new List<string>();
            // A null body becomes empty, so the loop finds no '{' and returns an empty list.
            string body = call.Body ?? string.Empty;
            int pos = 0;
            while (true)
            {
                // Each slice runs from a '{' to the next '}', and scanning resumes after it.
                // Example: [{"type":"file","name":"a.zip"},{"type":"dir","name":"img"}] gives two
                // slices, and only "a.zip" is kept.
                int open = body.IndexOf('{', pos);
                if (open < 0) break;
                // 取到最近的右大括号。
                int close = body.IndexOf('}', open + 1);
                if (close < 0) break;
                string item = body.Substring(open, close - open + 1);
                pos = close + 1;

                // The type comparison ignores case, and a slice with no string type is skipped.
                if (!string.Equals(GiteeJson.ReadString(item, "type"), "file",
                    StringComparison.OrdinalIgnoreCase)) continue;

                string name = GiteeJson.ReadString(item, "name");
                if (!string.IsNullOrEmpty(name)) names.Add(name);
            }
            return names;
        }

        public async Task DeleteFileAsync(
            string owner, string repo, string path, string sha, string message, string branch,
            string token, CancellationToken cancellationToken)
        {
            // For DELETE, sha and message travel in the query string; null values become empty
            // parameters rather than being left out.
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) +
                         "/contents/" + EscapePath(path) +
                         "?sha=" + Uri.EscapeDataString(sha ?? string.Empty) +
                         "&message=" + Uri.EscapeDataString(message ?? string.Empty);
            // The branch parameter is appended only when given.
            if (!string.IsNullOrEmpty(branch)) url += "&branch=" + Uri.EscapeDataString(branch);

            HttpCallResult call = await m_http.SendJsonAsync(
                "DELETE", url, null, AuthHeaders(token), cancellationToken);

            // 文件本来就不在，算删除成功。
            if (call != null && call.StatusCode == 404) return;
            // A null result reaches EnsureSuccess, which reports it as a network failure.
            EnsureSuccess(call, "删除 " + path);
        }

        // ------------------------------------------------------------ PR

        public async Task<string> CreatePullRequestAsync(
            string owner, string repo, string head, string baseBranch,
            string title, string body, string token, CancellationToken cancellationToken)
        {
            // 令牌走 access_token 查询参数。
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) +
                         "/pulls?access_token=" + Uri.EscapeDataString(token ?? string.Empty);

            // Headers are null, so the token reaches this endpoint only through the access_token
            // query parameter; a null token is sent as an empty value.
            string requestBody = "{" +
                                 "\"title\":" + GiteeJson.Quote(title) + "," +
                                 "\"head\":" + GiteeJson.Quote(head) + "," +
                                 "\"base\":" + GiteeJson.Quote(baseBranch) + "," +
                                 "\"body\":" + GiteeJson.Quote(body) +
                                 "}";

            HttpCallResult call = await m_http.SendJsonAsync(
                "POST", url, requestBody, null, cancellationToken);
            EnsureSuccess(call, "创建 PR");

            // 返回 PR 的网页地址，没有就返回空串。
            string prUrl = GiteeJson.ReadString(call.Body, "html_url");
            // Callers always get a string, never null.
            return string.IsNullOrEmpty(prUrl) ? "" : prUrl;
        }

        /// <summary>
        /// Unlike AuthHeaders, this always returns a dictionary, because the Content-Type must be
        /// set even without a token. The body sent with it is form text, not JSON.
        /// </summary>
        static IReadOnlyDictionary<string, string> FormHeaders(string token)
        {
            var headers = new Dictionary<string, string>();
            headers["Content-Type"] = "application/x-www-form-urlencoded";
            if (!string.IsNullOrEmpty(token)) headers["Authorization"] = "token " + token;
            return headers;
        }

        public async Task ReviewPullRequestAsync(
            string owner, string repo, int number, string token, CancellationToken cancellationToken)
        {
            // POST /review，带 force=true 通过审查。
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) +
                         "/pulls/" + number.ToString(CultureInfo.InvariantCulture) + "/review";
            // The body is the single form field force=true. The number is formatted with the
            // invariant culture so the path holds plain digits.
            HttpCallResult call = await m_http.SendJsonAsync(
                "POST", url, "force=true", FormHeaders(token), cancellationToken);
            EnsureSuccess(call, "通过 PR #" + number + " 的审查闸门");
        }

        public async Task TestPullRequestAsync(
            string owner, string repo, int number, string token, CancellationToken cancellationToken)
        {
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) +
                         "/pulls/" + number.ToString(CultureInfo.InvariantCulture) + "/test";
            // Same request shape as the review call; only the last path segment differs.
            HttpCallResult call = await m_http.SendJsonAsync(
                "POST", url, "force=true", FormHeaders(token), cancellationToken);
            EnsureSuccess(call, "通过 PR #" + number + " 的测试闸门");
        }

        public async Task MergePullRequestAsync(
            string owner, string repo, int number, string mergeMethod, bool pruneSourceBranch,
            string token, CancellationToken cancellationToken)
        {
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) +
                         "/pulls/" + number.ToString(CultureInfo.InvariantCulture) + "/merge";
            string requestBody = "{" +
                                 "\"merge_method\":" + GiteeJson.Quote(string.IsNullOrEmpty(mergeMethod) ? "merge" : mergeMethod) + "," +
                                 "\"prune_source_branch\":" + (pruneSourceBranch ? "true" : "false") +
                                 "}";
            // Unlike branch and file writes, this endpoint takes the token in the Authorization
            // header alongside a JSON body.
            HttpCallResult call = await m_http.SendJsonAsync(
                "PUT", url, requestBody, AuthHeaders(token), cancellationToken);
            EnsureSuccess(call, "合并 PR #" + number);
        }

        /// <summary>
        /// 找本分支对应的那一个打开中的 PR。请求失败或没找到一律返回 0，交给调用方决定是否继续轮询。
        /// </summary>
        public async Task<int> FindOpenPullNumberAsync(
            string owner, string repo, string headBranch, string token, CancellationToken cancellationToken)
        {
            // Requests one page of up to 100 open pull requests; no further pages are fetched, so
            // the match must be on that page.
            string url = ApiRoot + "/repos/" + Escape(owner) + "/" + Escape(repo) +
                         "/pulls?state=open&per_page=100";
            HttpCallResult call = await m_http.SendJsonAsync(
                "GET", url, null, AuthHeaders(token), cancellationToken);
            // A null or failed result returns 0 without calling EnsureSuccess, so nothing is
            // logged or thrown.
            if (call == null || !call.IsSuccess) return 0;
            return ExtractPullNumberByHead(call.Body, headBranch);
        }

        /// <summary>
        /// PR 列表里按 head 分支找 number。逐段取出花括号里的内容（到最近的右大括号为止），
        /// 看它的 ref 等不等于本分支。
        /// </summary>
        internal static int ExtractPullNumberByHead(string body, string headBranch)
        {
            // Example: [{"number":7,"ref":"feat"}] with headBranch "feat" returns 7. A slice is
            // skipped unless its string "ref" equals headBranch exactly, and a matching slice
            // without a positive number keeps the scan going.
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(headBranch)) return 0;
            string remainder = body;
            while (true)
            {
                int open = remainder.IndexOf('{');
                if (open < 0) return 0;
                int close = remainder.IndexOf('}', open + 1);
                if (close < 0) return 0;
                string candidate = remainder.Substring(open, close - open + 1);
                // The remainder is cut after each slice, so the next IndexOf finds the following
                // object.
                remainder = remainder.Substring(close + 1);

                if (candidate.IndexOf("\"ref\"", StringComparison.Ordinal) < 0) continue;
                if (!string.Equals(GiteeJson.ReadString(candidate, "ref"), headBranch,
                    StringComparison.Ordinal)) continue;

                int number = ReadIntField(candidate, "number");
                if (number > 0) return number;
            }
        }

        /// <summary>读一个整数字段，没有或解析失败一律返回 0。</summary>
        internal static int ReadIntField(string json, string field)
        {
            // Reads the first "field" key, skips spaces and tabs after the colon, and takes only
            // plain digits. Example: "number": 42 gives 42, while a minus sign, a newline before
            // the value or a quoted "42" gives 0.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(field)) return 0;
            string needle = "\"" + field + "\"";
            int at = json.IndexOf(needle, StringComparison.Ordinal);
            if (at < 0) return 0;
            int colon = json.IndexOf(':', at + needle.Length);
            if (colon < 0) return 0;
            int start = colon + 1;
            while (start < json.Length && (json[start] == ' ' || json[start] == '\t')) start++;
            int end = start;
            while (end < json.Length && json[end] >= '0' && json[end] <= '9') end++;
            if (end == start) return 0;
            int value;
            // A digit run too long for int also gives 0, because TryParse fails.
            return int.TryParse(json.Substring(start, end - start), out value) ? value : 0;
        }

        // ------------------------------------------------------------ 内部

        void EnsureSuccess(HttpCallResult call, string what)
        {
            // With no response there is no status code to classify, so the failure is Network with
            // status 0.
            if (call == null)
                throw new GiteeApiException(GiteeFailure.Network, 0, what + "：没有拿到响应");
            if (call.IsSuccess) return;

            // The failure kind comes from the status code alone; the body serves only as text in
            // the log and the exception message.
            GiteeFailure failure = GiteeApiException.ClassifyStatus(call.StatusCode);
            string detail = Truncate(call.Body);

            // 失败细节写进日志。
            if (m_log != null)
                m_log("Gitee API 失败：" + what + " HTTP " + call.StatusCode + " " + detail);

            // The message joins the step description, the HTTP status and at most 300 characters
            // of the body.
            throw new GiteeApiException(failure, call.StatusCode,
                what + " 失败：HTTP " + call.StatusCode + " " + detail);
        }

        static string Escape(string segment)
        {
            // Null becomes empty, and '/' is escaped too, so "feature/x" becomes "feature%2Fx" and
            // stays one segment.
            return Uri.EscapeDataString(segment ?? string.Empty);
        }

        /// <summary>路径里的目录分隔符要保留，但每一段仍要单独转义。</summary>
        static string EscapePath(string path)
        {
            // A null or empty path gives "", leaving the URL ending in "/contents/".
            if (string.IsNullOrEmpty(path)) return string.Empty;
            string[] segments = path.Split('/');
            // Example: "mods/my pack/a.zip" becomes "mods/my%20pack/a.zip"; the separators survive
            // and each piece is escaped.
            for (int i = 0; i < segments.Length; i++) segments[i] = Uri.EscapeDataString(segments[i]);
            return string.Join("/", segments);
        }

        static string Truncate(string text)
        {
            if (string.IsNullOrEmpty(text)) return "(空响应)";
            // A null or empty body becomes a placeholder; a 500-character body becomes its first
            // 300 characters plus "…".
            return text.Length <= 300 ? text : text.Substring(0, 300) + "…";
        }
    }
}
