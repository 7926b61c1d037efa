// The repositories part of the Gitee replacement. Under the root folder, repos/{owner}/{repo}/{branch}/
// is one branch of a repository (a branch name is escaped as one folder name, so "workshop/a-1.0"
// is the folder "workshop%2Fa-1.0"); the files below it are the branch's files. There is no git:
// a file's sha is its git blob sha, a branch's tip sha is a hash of its files. A new branch keeps a
// copy of where it started under forks/, so a merge carries over only what the head branch changed.
// Pull requests are kept as pulls/{owner}/{repo}/{number}.json. The default branch is master when
// it exists, else the first branch.
//   GET  /api/v5/repos/{o}/{r}                          repository info (default_branch)
//   GET  /api/v5/repos/{o}/{r}/branches/{b}             a branch with its tip commit sha
//   POST /api/v5/repos/{o}/{r}/branches                 {branch_name, refs}: new branch from a branch or tip sha
//   GET  /api/v5/repos/{o}/{r}/contents/{path}?ref=     a file (sha, base64 content) or a folder (array of {type, name})
//   POST|PUT|DELETE /api/v5/repos/{o}/{r}/contents/{path}   create, update (sha), delete (?sha=&branch=)
//   POST /api/v5/repos/{o}/{r}/pulls, GET ?state=, POST /pulls/{n}/review, POST /pulls/{n}/test, PUT /pulls/{n}/merge
//   GET  /{o}/{r}/raw/{branch}/{path}                   the raw file
// A token comes as "Authorization: token T", as access_token in the query or in a JSON body. Under
// /api/v5 an unknown token is answered 401, and so is a change made without a token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GiteeServer
{
    internal static class Repos
    {
        private static readonly object s_gate = new object();

        internal static void Map(WebApplication app, string root, ICollection<string> tokens)
        {
            string repos = Path.Combine(root, "repos");
            string forks = Path.Combine(root, "forks");
            string pulls = Path.Combine(root, "pulls");

            app.Use(async (HttpContext context, Func<Task> next) =>
            {
                HttpRequest request = context.Request;
                if (request.Path.StartsWithSegments("/api/v5"))
                {
                    Dictionary<string, JsonElement> body = await ReadBody(request);
                    string token = TokenOf(request, body);
                    if (token != null ? !tokens.Contains(token) : !HttpMethods.IsGet(request.Method))
                    {
                        await Message(401, "401 Unauthorized: Access token does not exist").ExecuteAsync(context);
                        return;
                    }
                }
                await next();
            });

            app.MapGet("/api/v5/repos/{owner}/{repo}", (string owner, string repo) =>
            {
                string repoDir = Inside(repos, owner, repo);
                if (repoDir == null || !Directory.Exists(repoDir)) return Message(404, "Not Found Project");
                return Results.Json(new Dictionary<string, object>
                {
                    ["full_name"] = owner + "/" + repo,
                    ["name"] = repo,
                    ["default_branch"] = DefaultBranch(repoDir),
                });
            });

            app.MapGet("/api/v5/repos/{owner}/{repo}/branches/{**branch}", (string owner, string repo, string branch) =>
            {
                string repoDir = Inside(repos, owner, repo);
                string dir = BranchDir(repoDir, Unescape(branch));
                if (dir == null || !Directory.Exists(dir)) return Message(404, "Branch Not Found");
                lock (s_gate) return Results.Json(Branch(repoDir, Unescape(branch)));
            });

            app.MapPost("/api/v5/repos/{owner}/{repo}/branches", async (string owner, string repo, HttpRequest request) =>
            {
                Dictionary<string, JsonElement> body = await ReadBody(request);
                string repoDir = Inside(repos, owner, repo);
                string name = Text(body, "branch_name"), refs = Text(body, "refs");
                if (repoDir == null || !Directory.Exists(repoDir)) return Message(404, "Not Found Project");
                lock (s_gate)
                {
                    // refs is matched as a branch name, then as a file-hash tip sha. Two branches
                    // with the same files share one sha, and the first in ordinal order is taken.
                    // Gitee resolves a real commit sha here.
                    string from = Branches(repoDir).FirstOrDefault(b => b == refs) ?? Branches(repoDir).FirstOrDefault(b => TipSha(BranchDir(repoDir, b)) == refs);
                    string target = BranchDir(repoDir, name);
                    if (from == null) return Message(404, "refs 不存在: " + refs);
                    if (target == null || Directory.Exists(target)) return Message(400, "分支名已存在或不合法: " + name);
                    CopyFolder(BranchDir(repoDir, from), target);
                    CopyFolder(BranchDir(repoDir, from), BranchDir(Inside(forks, owner, repo), name));
                    return Results.Json(Branch(repoDir, name), statusCode: 201);
                }
            });

            app.MapGet("/api/v5/repos/{owner}/{repo}/contents/{**path}", (string owner, string repo, string path, string @ref) =>
            {
                string repoDir = Inside(repos, owner, repo);
                string branchDir = repoDir == null ? null : BranchDir(repoDir, string.IsNullOrEmpty(@ref) ? DefaultBranch(repoDir) : @ref);
                string target = branchDir == null ? null : InsideOrSame(branchDir, path ?? "");
                lock (s_gate)
                {
                    if (target != null && File.Exists(target)) return Results.Json(FileEntry(branchDir, target, true));
                    if (target == null || !Directory.Exists(target) || (target != branchDir && !Directory.EnumerateFileSystemEntries(target).Any())) return Message(404, "Not Found");
                    var entries = new DirectoryInfo(target).GetFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal)
                        .Select(e => e is FileInfo ? FileEntry(branchDir, e.FullName, false) : new Dictionary<string, object>
                        {
                            ["type"] = "dir",
                            ["name"] = e.Name,
                            ["path"] = Relative(branchDir, e.FullName),
                        }).ToList();
                    return Results.Json(entries);
                }
            });

            app.MapMethods("/api/v5/repos/{owner}/{repo}/contents/{**path}", new[] { "POST", "PUT", "DELETE" }, async (string owner, string repo, string path, HttpRequest request) =>
            {
                Dictionary<string, JsonElement> body = await ReadBody(request);
                string repoDir = Inside(repos, owner, repo);
                if (repoDir == null || !Directory.Exists(repoDir)) return Message(404, "Not Found Project");
                string branch = Text(body, "branch") ?? request.Query["branch"].FirstOrDefault() ?? DefaultBranch(repoDir);
                string branchDir = BranchDir(repoDir, branch);
                string file = branchDir == null ? null : InsideOrSame(branchDir, path ?? "");
                if (branchDir == null || !Directory.Exists(branchDir)) return Message(404, "Branch Not Found");
                if (file == null || file == branchDir) return Message(400, "path 不合法");
                // No commit message, author or committer is read from the body, and no commit is
                // recorded, unlike Gitee, where a change of contents takes a message that becomes
                // the commit's.
                string sha = Text(body, "sha") ?? request.Query["sha"].FirstOrDefault();
                lock (s_gate)
                {
                    bool exists = File.Exists(file);
                    if (HttpMethods.IsPost(request.Method))
                    {
                        if (exists) return Message(400, "文件已存在: " + path);
                    }
                    else if (!exists)
                    {
                        return Message(404, "文件不存在: " + path);
                    }
                    else if (sha != BlobSha(File.ReadAllBytes(file)))
                    {
                        return Message(409, "sha 与文件当前版本不符: " + path);
                    }
                    if (HttpMethods.IsDelete(request.Method))
                    {
                        File.Delete(file);
                        RemoveEmptyFolders(branchDir, Path.GetDirectoryName(file));
                        return Results.Json(new Dictionary<string, object> { ["commit"] = Commit(branchDir) });
                    }
                    byte[] content;
                    try
                    {
                        content = Convert.FromBase64String((Text(body, "content") ?? "").Replace("\n", "").Replace("\r", ""));
                    }
                    catch (FormatException)
                    {
                        return Message(400, "content 不是 base64");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, content);
                    return Results.Json(new Dictionary<string, object>
                    {
                        ["content"] = FileEntry(branchDir, file, false),
                        ["commit"] = Commit(branchDir),
                    }, statusCode: exists ? 200 : 201);
                }
            });

            app.MapPost("/api/v5/repos/{owner}/{repo}/pulls", async (string owner, string repo, HttpRequest request) =>
            {
                Dictionary<string, JsonElement> body = await ReadBody(request);
                string repoDir = Inside(repos, owner, repo), pullDir = Inside(pulls, owner, repo);
                if (repoDir == null || !Directory.Exists(repoDir)) return Message(404, "Not Found Project");
                string head = Text(body, "head"), baseBranch = Text(body, "base");
                lock (s_gate)
                {
                    if (!Branches(repoDir).Contains(head) || !Branches(repoDir).Contains(baseBranch)) return Message(400, "head 或 base 分支不存在");
                    List<Dictionary<string, object>> all = Pulls(pullDir);
                    if (all.Any(p => (string)p["state"] == "open" && Ref(p, "head") == head && Ref(p, "base") == baseBranch))
                        return Message(400, "已存在相同源分支、目标分支的 Pull Request");
                    int number = all.Count == 0 ? 1 : all.Max(p => Convert.ToInt32(p["number"])) + 1;
                    var pull = new Dictionary<string, object>
                    {
                        ["id"] = number,
                        ["number"] = number,
                        ["state"] = "open",
                        ["title"] = Text(body, "title") ?? "",
                        ["body"] = Text(body, "body") ?? "",
                        ["html_url"] = request.Scheme + "://" + request.Host + "/" + owner + "/" + repo + "/pulls/" + number,
                        ["head"] = new Dictionary<string, object> { ["ref"] = head, ["label"] = head },
                        ["base"] = new Dictionary<string, object> { ["ref"] = baseBranch, ["label"] = baseBranch },
                        ["reviewed"] = false,
                        ["tested"] = false,
                    };
                    SavePull(pullDir, pull);
                    return Results.Json(pull, statusCode: 201);
                }
            });

            app.MapGet("/api/v5/repos/{owner}/{repo}/pulls", (string owner, string repo, string state) =>
            {
                string pullDir = Inside(pulls, owner, repo);
                if (pullDir == null) return Message(404, "Not Found Project");
                lock (s_gate) return Results.Json(Pulls(pullDir).Where(p => (string)p["state"] == (state ?? "open")).ToList());
            });

            app.MapPost("/api/v5/repos/{owner}/{repo}/pulls/{number:int}/{gate}", (string owner, string repo, int number, string gate) =>
            {
                if (gate != "review" && gate != "test") return Message(404, "Not Found");
                lock (s_gate)
                {
                    Dictionary<string, object> pull = Pulls(Inside(pulls, owner, repo)).FirstOrDefault(p => Convert.ToInt32(p["number"]) == number);
                    if (pull == null) return Message(404, "Pull Request 不存在");
                    pull[gate == "review" ? "reviewed" : "tested"] = true;
                    SavePull(Inside(pulls, owner, repo), pull);
                    return Results.NoContent();
                }
            });

            app.MapPut("/api/v5/repos/{owner}/{repo}/pulls/{number:int}/merge", async (string owner, string repo, int number, HttpRequest request) =>
            {
                Dictionary<string, JsonElement> body = await ReadBody(request);
                string repoDir = Inside(repos, owner, repo), pullDir = Inside(pulls, owner, repo);
                lock (s_gate)
                {
                    Dictionary<string, object> pull = pullDir == null ? null : Pulls(pullDir).FirstOrDefault(p => Convert.ToInt32(p["number"]) == number);
                    if (pull == null) return Message(404, "Pull Request 不存在");
                    if ((string)pull["state"] != "open") return Message(405, "Pull Request 已" + pull["state"]);
                    if (!Flag(pull, "reviewed") || !Flag(pull, "tested")) return Message(405, "Pull Request 还没通过审查与测试");
                    string head = Ref(pull, "head"), fork = BranchDir(Inside(forks, owner, repo), head);
                    string headDir = BranchDir(repoDir, head), baseDir = BranchDir(repoDir, Ref(pull, "base"));
                    if (!Directory.Exists(headDir) || !Directory.Exists(baseDir)) return Message(405, "源分支或目标分支已不存在");
                    Dictionary<string, string> start = Files(fork), tip = Files(headDir), target = Files(baseDir);
                    // The merge works on whole files against the copy under forks/ taken when the
                    // head branch was made, not on git history. A file changed on both sides is a
                    // conflict even when the edits touch different lines, where git would merge
                    // them. The forks/ copy is not refreshed after a merge, so a later merge from
                    // the same head compares with the first starting point.
                    var changed = start.Keys.Union(tip.Keys).Where(p => Get(start, p) != Get(tip, p)).ToList();
                    // A file that the base branch also changed since the fork, differently, is a conflict.
                    List<string> conflicts = changed.Where(p => Get(target, p) != Get(start, p) && Get(target, p) != Get(tip, p)).ToList();
                    if (conflicts.Count > 0) return Message(409, "合并冲突: " + string.Join(", ", conflicts));
                    foreach (string p in changed)
                    {
                        string to = Path.Combine(baseDir, p);
                        if (tip.ContainsKey(p))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(to));
                            File.Copy(Path.Combine(headDir, p), to, true);
                        }
                        else if (File.Exists(to))
                        {
                            File.Delete(to);
                            RemoveEmptyFolders(baseDir, Path.GetDirectoryName(to));
                        }
                    }
                    pull["state"] = "merged";
                    SavePull(pullDir, pull);
                    if (body.TryGetValue("prune_source_branch", out JsonElement prune) && prune.ValueKind == JsonValueKind.True)
                    {
                        Directory.Delete(headDir, true);
                        if (Directory.Exists(fork)) Directory.Delete(fork, true);
                    }
                    return Results.Json(new Dictionary<string, object> { ["sha"] = TipSha(baseDir), ["merged"] = true, ["message"] = "Pull Request 已成功合并" });
                }
            });

            app.MapGet("/{owner}/{repo}/raw/{branch}/{**path}", (string owner, string repo, string branch, string path) =>
            {
                string branchDir = BranchDir(Inside(repos, owner, repo), branch);
                string file = branchDir == null ? null : InsideOrSame(branchDir, path ?? "");
                if (file == null || !File.Exists(file)) return Message(404, "Not Found");
                return Results.File(file, "application/octet-stream");
            });
        }

        /// <summary>
        /// Only a JSON object body is read; a form-encoded body yields an empty dictionary here,
        /// though Gitee also takes form parameters.
        /// </summary>
        private static async Task<Dictionary<string, JsonElement>> ReadBody(HttpRequest request)
        {
            var result = new Dictionary<string, JsonElement>();
            if (request.ContentType == null || !request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) return result;
            request.EnableBuffering();
            request.Body.Position = 0;
            try
            {
                using JsonDocument doc = await JsonDocument.ParseAsync(request.Body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    foreach (JsonProperty p in doc.RootElement.EnumerateObject()) result[p.Name] = p.Value.Clone();
            }
            catch (JsonException)
            {
            }
            request.Body.Position = 0;
            return result;
        }

        private static string TokenOf(HttpRequest request, Dictionary<string, JsonElement> body)
        {
            string header = request.Headers.Authorization.FirstOrDefault();
            string token = header != null && header.StartsWith("token ", StringComparison.OrdinalIgnoreCase) ? header.Substring(6).Trim()
                : request.Query["access_token"].FirstOrDefault() ?? Text(body, "access_token");
            return string.IsNullOrEmpty(token) ? null : token;
        }

        private static string Text(Dictionary<string, JsonElement> body, string key)
        {
            return body.TryGetValue(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        private static string Unescape(string name) => name == null ? null : Uri.UnescapeDataString(name);

        /// <summary>The folder of a branch: its name escaped as one folder name.</summary>
        private static string BranchDir(string repoDir, string branch)
        {
            return repoDir == null || string.IsNullOrEmpty(branch) ? null : Inside(repoDir, Uri.EscapeDataString(branch));
        }

        private static List<string> Branches(string repoDir)
        {
            return Directory.Exists(repoDir)
                ? Directory.GetDirectories(repoDir).Select(d => Uri.UnescapeDataString(Path.GetFileName(d))).OrderBy(b => b, StringComparer.Ordinal).ToList()
                : new List<string>();
        }

        /// <summary>
        /// Gitee keeps a configured default branch; here it is master if that folder exists (or if
        /// there are no branches at all), else the first branch in ordinal order.
        /// </summary>
        private static string DefaultBranch(string repoDir)
        {
            List<string> branches = Branches(repoDir);
            return branches.Contains("master") || branches.Count == 0 ? "master" : branches[0];
        }

        /// <summary>
        /// "protected" is always false, and the commit carries only a sha, without the author,
        /// message and parent fields Gitee returns.
        /// </summary>
        private static Dictionary<string, object> Branch(string repoDir, string branch)
        {
            return new Dictionary<string, object>
            {
                ["name"] = branch,
                ["commit"] = Commit(BranchDir(repoDir, branch)),
                ["protected"] = false,
            };
        }

        private static Dictionary<string, object> Commit(string branchDir) => new Dictionary<string, object> { ["sha"] = TipSha(branchDir) };

        /// <summary>Relative path (with '/') to the git blob sha of each file of a folder; empty when the folder is missing.</summary>
        private static Dictionary<string, string> Files(string dir)
        {
            var files = new Dictionary<string, string>(StringComparer.Ordinal);
            if (dir != null && Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) files[Relative(dir, f)] = BlobSha(File.ReadAllBytes(f));
            return files;
        }

        private static string Get(Dictionary<string, string> files, string path) => files.TryGetValue(path, out string sha) ? sha : null;

        /// <summary>
        /// The sha hashes each file's relative path and blob sha, so it is no commit sha. Two
        /// branches with the same files get the same sha, and a branch whose files return to an
        /// earlier state gets its earlier sha back.
        /// </summary>
        private static string TipSha(string branchDir)
        {
            var text = new StringBuilder();
            foreach (var file in Files(branchDir).OrderBy(f => f.Key, StringComparer.Ordinal)) text.Append(file.Key).Append('\0').Append(file.Value).Append('\n');
            return Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text.ToString())));
        }

        private static string BlobSha(byte[] content)
        {
            byte[] header = Encoding.ASCII.GetBytes("blob " + content.Length + "\0");
            return Convert.ToHexStringLower(SHA1.HashData(header.Concat(content).ToArray()));
        }

        private static Dictionary<string, object> FileEntry(string branchDir, string file, bool withContent)
        {
            byte[] content = File.ReadAllBytes(file);
            var entry = new Dictionary<string, object>
            {
                ["type"] = "file",
                ["name"] = Path.GetFileName(file),
                ["path"] = Relative(branchDir, file),
                ["sha"] = BlobSha(content),
                ["size"] = content.Length,
            };
            if (withContent)
            {
                entry["encoding"] = "base64";
                entry["content"] = Convert.ToBase64String(content);
            }
            return entry;
        }

        private static string Relative(string dir, string path) => Path.GetRelativePath(dir, path).Replace('\\', '/');

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target, true);
            }
        }

        /// <summary>Git keeps no empty folders: folders left empty up to the branch's own are removed.</summary>
        private static void RemoveEmptyFolders(string branchDir, string dir)
        {
            while (dir != null && dir.Length > branchDir.Length && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
                dir = Path.GetDirectoryName(dir);
            }
        }

        private static List<Dictionary<string, object>> Pulls(string pullDir)
        {
            if (pullDir == null || !Directory.Exists(pullDir)) return new List<Dictionary<string, object>>();
            return Directory.GetFiles(pullDir, "*.json")
                .Select(f => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(f)))
                .Select(p => p.ToDictionary(e => e.Key, e => Plain(e.Value)))
                .OrderBy(p => Convert.ToInt32(p["number"])).ToList();
        }

        private static object Plain(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String: return value.GetString();
                case JsonValueKind.Number: return value.GetInt32();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Object: return value.EnumerateObject().ToDictionary(p => p.Name, p => Plain(p.Value));
                default: return null;
            }
        }

        private static void SavePull(string pullDir, Dictionary<string, object> pull)
        {
            Directory.CreateDirectory(pullDir);
            File.WriteAllText(Path.Combine(pullDir, pull["number"] + ".json"), JsonSerializer.Serialize(pull));
        }

        private static string Ref(Dictionary<string, object> pull, string side) => (pull[side] as Dictionary<string, object>)?["ref"] as string;

        private static bool Flag(Dictionary<string, object> pull, string key) => pull.TryGetValue(key, out object v) && v is bool b && b;

        /// <summary>The path of those names under the folder, or null when a name would leave it.</summary>
        internal static string Inside(string folder, params string[] names)
        {
            if (folder == null || names.Any(string.IsNullOrEmpty)) return null;
            string path = Path.GetFullPath(Path.Combine(new[] { folder }.Concat(names).ToArray()));
            return path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? path : null;
        }

        private static string InsideOrSame(string folder, string relative)
        {
            string path = Path.GetFullPath(Path.Combine(folder, relative.TrimStart('/')));
            return path == folder || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? path : null;
        }

        internal static IResult Message(int status, string message) => Results.Json(new Dictionary<string, object> { ["message"] = message }, statusCode: status);
    }
}
