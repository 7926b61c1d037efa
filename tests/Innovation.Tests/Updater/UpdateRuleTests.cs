/*
 * Checks the rules behind the update check using literal JSON and version text. It covers
 * UpdateVersion parsing and ordering, release-list parsing and tag stripping, manifest validation
 * with its error messages, candidate selection with asset resolution, and the check cache's keys
 * and age limit. Only the cache test boots the host first, then edits the cache file under
 * UpdatePaths.Root to move its saved time.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Innovation.Updater;
using Xunit;

namespace Innovation.Tests.Updater
{
    /// <summary>The rules the check rests on: version order, releases, manifests, asset choice and the check cache.</summary>
    public class UpdateRuleTests
    {
        /// <summary>
        /// ParseOrNull gives null for malformed text, so a bad version shows up as a null here.
        /// </summary>
        private static UpdateVersion V(string text)
        {
            return UpdateVersion.ParseOrNull(text);
        }

        /// <summary>
        /// Builds manifest JSON with defaults of schema 1, product BPIR, version 1.2.0 and one
        /// windows-x64 platform of size 10 and sha256 "ab". The schema is inserted unquoted, so a
        /// test can pass any raw JSON value.
        /// </summary>
        private static string Manifest(string schema = "1", string product = "BPIR", string version = "1.2.0", string platforms = null)
        {
            return "{\"schema\":" + schema + ",\"product\":\"" + product + "\",\"version\":\"" + version + "\",\"platforms\":{" +
                (platforms ?? "\"windows-x64\":{\"assetName\":\"pkg.zip\",\"size\":10,\"sha256\":\"ab\"}") + "}}";
        }

        [Fact]
        public void Versions_compare_segment_by_segment_and_malformed_text_is_refused()
        {
            // Segments compare as numbers, not text: 10 > 9, so 1.10 is newer than 1.9.
            Assert.True(V("1.10").CompareTo(V("1.9")) > 0);
            Assert.Equal(0, V("1.2").CompareTo(V("1.2.0.0")));
            Assert.True(V("1.2.0.1").CompareTo(V("1.2")) > 0);
            Assert.True(V("0.9.9").CompareTo(V("1")) < 0);
            // Refused are empty text, empty segments, five segments, a letter prefix or suffix, a
            // negative segment and a ten-digit number.
            foreach (string bad in new[] { "", "1.", "1..2", "1.2.3.4.5", "v1.2", "1.-2", "1.2a", "1234567890" })
            {
                Assert.Null(V(bad));
            }
        }

        [Fact]
        public void Releases_skip_prereleases_and_foreign_tags_and_strip_the_tag_prefixes()
        {
            // Input mixes a prerelease (1.3.0), a "v" tag, a lowercase "bpir-" tag, a tag with no
            // version ("nightly") and a bare number; only the two stripped versions survive.
            var releases = UpdateReleaseParser.Parse("[" +
                "{\"tag_name\":\"BPIR-1.3.0\",\"prerelease\":true}," +
                "{\"tag_name\":\"v1.2.0\",\"assets\":[{\"name\":\"update-manifest.json\",\"browser_download_url\":\"http://h/m\"},{\"name\":\"a.zip\"}]}," +
                "{\"tag_name\":\"bpir-1.1\",\"prerelease\":false}," +
                "{\"tag_name\":\"nightly\"},42]");

            Assert.Equal(new[] { "1.2.0", "1.1" }, releases.Select(r => r.Version));
            Assert.True(releases[0].TryGetAssetUrl("update-manifest.json", out string url));
            Assert.Equal("http://h/m", url);
            // An asset with no browser_download_url gives no URL, even though its name is listed.
            Assert.False(releases[0].TryGetAssetUrl("a.zip", out _));
            Assert.Equal("1.2.0", UpdateReleaseParser.Newest(releases).Version);
            // Surrounding spaces are trimmed; here "BPIR-x" keeps its prefix, and "version" is
            // returned whole even though it starts with "v".
            Assert.Equal("BPIR-x", UpdateReleaseParser.StripTagPrefix(" BPIR-x "));
            Assert.Equal("version", UpdateReleaseParser.StripTagPrefix("version"));
            // An object root and truncated JSON both give an empty list rather than an exception.
            Assert.Empty(UpdateReleaseParser.Parse("{\"tag_name\":\"v1\"}"));
            Assert.Empty(UpdateReleaseParser.Parse("[{"));
        }

        [Fact]
        public void A_manifest_needs_schema_1_the_product_a_version_and_one_complete_platform()
        {
            string error;
            // Four entries, each with a different defect: windows-x64 lacks a size, android-arm's
            // asset name contains "../", linux lacks sha256, and mac is not an object. Only
            // windows-x64 is kept, with its missing size read as 0.
            UpdateManifest manifest = UpdateManifestParser.Parse(Manifest(platforms:
                "\"windows-x64\":{\"assetName\":\"pkg.zip\",\"sha256\":\"ab\"}," +
                "\"android-arm\":{\"assetName\":\"../evil.apk\",\"sha256\":\"ab\"}," +
                "\"linux\":{\"assetName\":\"a.zip\"},\"mac\":5"), "BPIR", out error);
            Assert.Null(error);
            Assert.Equal(new[] { "windows-x64" }, manifest.Platforms.Keys);
            Assert.Equal(0, manifest.Platforms["windows-x64"].Size);

            // Each rejection returns null and sets an error message that names the offending
            // value: the schema, the product or the version.
            Assert.Null(UpdateManifestParser.Parse(Manifest(schema: "2"), "BPIR", out error));
            Assert.Equal("不支持的清单版本 schema=2", error);
            Assert.Null(UpdateManifestParser.Parse(Manifest(product: "Other"), "BPIR", out error));
            Assert.Equal("清单产品名不匹配：Other", error);
            Assert.Null(UpdateManifestParser.Parse(Manifest(version: "1.x"), "BPIR", out error));
            Assert.Equal("清单版本号无法解析：1.x", error);
            // An asset name containing "/" drops that platform; with none left, the whole manifest
            // is refused.
            Assert.Null(UpdateManifestParser.Parse(Manifest(platforms: "\"windows-x64\":{\"assetName\":\"a/b.zip\",\"sha256\":\"ab\"}"), "BPIR", out error));
            Assert.Equal("清单里没有任何平台安装包", error);
            Assert.Null(UpdateManifestParser.Parse("[1]", "BPIR", out error));
            Assert.Equal("清单根节点不是对象", error);
            // For broken JSON only the start of the message is fixed; the rest comes from the
            // parser.
            Assert.Null(UpdateManifestParser.Parse("{\"schema\":", "BPIR", out error));
            Assert.StartsWith("清单 JSON 解析失败", error);
        }

        [Fact]
        public void The_candidate_is_the_newest_release_above_local_with_a_manifest_and_its_asset_must_be_attached()
        {
            // 1.3.0 has no manifest, 1.1.0 has only a manifest, and 1.2.0 has a manifest and
            // pkg.zip.
            var releases = UpdateReleaseParser.Parse("[" +
                "{\"tag_name\":\"v1.3.0\"}," +
                "{\"tag_name\":\"v1.1.0\",\"assets\":[{\"name\":\"update-manifest.json\",\"browser_download_url\":\"http://h/m1\"}]}," +
                "{\"tag_name\":\"v1.2.0\",\"assets\":[{\"name\":\"update-manifest.json\",\"browser_download_url\":\"http://h/m2\"}," +
                "{\"name\":\"pkg.zip\",\"browser_download_url\":\"http://h/pkg\"}]}]");

            // Above 1.0 the newest release is 1.3.0, but it has no manifest, so the candidate
            // falls to 1.2.0; NewestAbove ignores the manifest and still reports 1.3.0.
            UpdateRelease candidate = UpdateSelector.PickCandidate(releases, V("1.0"), "windows-x64", out _);
            Assert.Equal("1.2.0", candidate.Version);
            Assert.Equal("1.3.0", UpdateSelector.NewestAbove(releases, V("1.0")).Version);
            // Above 1.2 only 1.3.0 remains (1.2 equals 1.2.0), and it has no manifest, so there is
            // no candidate.
            Assert.Null(UpdateSelector.PickCandidate(releases, V("1.2"), "windows-x64", out _));

            string error;
            // The manifest names pkg.zip for windows-x64, and that name is looked up among the
            // release's attachments; the URL comes from the release, not the manifest.
            Assert.True(UpdateSelector.TryResolveAsset(candidate, UpdateManifestParser.Parse(Manifest(), "BPIR", out error),
                "windows-x64", out UpdateAssetInfo asset, out string url, out error));
            Assert.Equal("http://h/pkg", url);
            Assert.Equal(url, asset.DownloadUrl);
            Assert.False(UpdateSelector.TryResolveAsset(candidate, UpdateManifestParser.Parse(Manifest(), "BPIR", out error),
                "android-arm", out asset, out url, out error));
            Assert.Equal("清单里没有当前平台的安装包：android-arm", error);
            // Here the manifest points to other.zip, which the release does not carry, so
            // resolution fails even though the platform is present.
            Assert.False(UpdateSelector.TryResolveAsset(candidate, UpdateManifestParser.Parse(Manifest(platforms:
                "\"windows-x64\":{\"assetName\":\"other.zip\",\"sha256\":\"ab\"}"), "BPIR", out error),
                "windows-x64", out asset, out url, out error));
            Assert.Equal("发行版里找不到清单指定的附件：other.zip", error);
        }

        [Fact]
        public void The_check_cache_answers_within_30_minutes_for_the_same_version_and_platform_only()
        {
            HostRun.Boot();
            string error;
            var result = new UpdateCheckResult { Success = true, HasUpdate = true, RemoteVersion = "1.2.0", Message = "发现新版本 1.2.0" };
            result.Manifest = UpdateManifestParser.Parse(Manifest(), "BPIR", out error);
            result.Asset = result.Manifest.Platforms["windows-x64"];
            result.Asset.DownloadUrl = "http://h/pkg";
            // The entry is keyed by the local version and the platform, and a lookup with either
            // one different misses.
            UpdateCache.Save(result, "1.0.0", "windows-x64");
            string file = UpdatePaths.Combine(UpdatePaths.Root, UpdateCache.FileName);
            string saved = File.ReadAllText(file);
            // savedAt is a number in seconds; the lines below shift it to test the 30-minute (1800
            // s) limit.
            long savedAt = long.Parse(Regex.Match(saved, "\"savedAt\":(\\d+)").Groups[1].Value);

            UpdateCheckResult hit = UpdateCache.TryLoad("1.0.0", "windows-x64");
            Assert.True(hit.HasUpdate);
            Assert.Equal("http://h/pkg", hit.Asset.DownloadUrl);
            Assert.Equal(10, hit.Asset.Size);
            Assert.Null(UpdateCache.TryLoad("1.1.0", "windows-x64"));
            Assert.Null(UpdateCache.TryLoad("1.0.0", "android-arm"));

            // 1700 s ago (28 min 20 s) is still fresh, 1900 s ago (31 min 40 s) is stale, and a
            // time 600 s in the future is refused as well.
            File.WriteAllText(file, saved.Replace("\"savedAt\":" + savedAt, "\"savedAt\":" + (savedAt - 1700)));
            Assert.NotNull(UpdateCache.TryLoad("1.0.0", "windows-x64"));
            File.WriteAllText(file, saved.Replace("\"savedAt\":" + savedAt, "\"savedAt\":" + (savedAt - 1900)));
            Assert.Null(UpdateCache.TryLoad("1.0.0", "windows-x64"));
            File.WriteAllText(file, saved.Replace("\"savedAt\":" + savedAt, "\"savedAt\":" + (savedAt + 600)));
            Assert.Null(UpdateCache.TryLoad("1.0.0", "windows-x64"));
            // An entry whose asset hash is empty is refused even while it is fresh.
            File.WriteAllText(file, saved.Replace("\"assetSha256\":\"ab\"", "\"assetSha256\":\"\""));
            Assert.Null(UpdateCache.TryLoad("1.0.0", "windows-x64"));
        }
    }
}
