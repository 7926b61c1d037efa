// The releases part of the Gitee replacement. Under the root folder, releases/{owner}/{repo}/{tag}/
// is one release and its files are the assets; an optional {tag}.json beside that folder gives
// "prerelease", "name" and "body". The release's time is its folder's last write.
//   GET /api/v5/repos/{owner}/{repo}/releases?per_page=         the releases, newest first
//   GET /{owner}/{repo}/releases/download/{tag}/{name}           an asset, with Range (206, 416 past the end)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GiteeServer
{
    /// <summary>
    /// Only per_page is read; there is no page parameter, so only the first page of releases can be
    /// listed.
    /// </summary>
    internal static class Releases
    {
        internal static void Map(WebApplication app, string root)
        {
            string releases = Path.Combine(root, "releases");

            app.MapGet("/api/v5/repos/{owner}/{repo}/releases", (string owner, string repo, int? per_page, HttpRequest request) =>
            {
                string repoDir = Repos.Inside(releases, owner, repo);
                if (repoDir == null || !Directory.Exists(repoDir)) return Repos.Message(404, "Not Found");
                int size = Math.Clamp(per_page ?? 20, 1, 100);
                string baseUrl = request.Scheme + "://" + request.Host + request.PathBase;
                var list = new DirectoryInfo(repoDir).GetDirectories()
                    .OrderByDescending(d => d.LastWriteTimeUtc).ThenByDescending(d => d.Name, StringComparer.Ordinal)
                    .Take(size)
                    .Select((d, i) => Describe(d, i + 1, baseUrl + "/" + owner + "/" + repo + "/releases/download/"))
                    .ToList();
                return Results.Json(list);
            });

            app.MapGet("/{owner}/{repo}/releases/download/{tag}/{name}", (string owner, string repo, string tag, string name) =>
            {
                string file = Repos.Inside(releases, owner, repo, tag, name);
                if (file == null || !File.Exists(file)) return Repos.Message(404, "Not Found");
                return Results.File(file, "application/octet-stream", enableRangeProcessing: true);
            });
        }

        /// <summary>
        /// The id is the release's place in the newest-first list, counting from 1, so it shifts as
        /// releases are added, unlike Gitee, where a release keeps one id.
        /// </summary>
        private static Dictionary<string, object> Describe(DirectoryInfo dir, int id, string downloadRoot)
        {
            Dictionary<string, object> meta = null;
            string metaFile = dir.FullName + ".json";
            if (File.Exists(metaFile)) meta = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(metaFile));
            var assets = dir.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).Select(f => new Dictionary<string, object>
            {
                ["browser_download_url"] = downloadRoot + Uri.EscapeDataString(dir.Name) + "/" + Uri.EscapeDataString(f.Name),
                ["name"] = f.Name,
            }).ToList();
            return new Dictionary<string, object>
            {
                ["id"] = id,
                ["tag_name"] = dir.Name,
                ["name"] = Meta(meta, "name") ?? dir.Name,
                ["body"] = Meta(meta, "body") ?? "",
                ["prerelease"] = Meta(meta, "prerelease") ?? false,
                ["created_at"] = dir.LastWriteTime.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                ["assets"] = assets,
            };
        }

        private static object Meta(Dictionary<string, object> meta, string key)
        {
            return meta != null && meta.TryGetValue(key, out object value) ? value : null;
        }
    }
}
