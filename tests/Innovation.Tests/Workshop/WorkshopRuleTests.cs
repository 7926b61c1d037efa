/*
 * Unit tests for the rules under the workshop jobs, mostly without a server: query filtering and
 * sorting, endpoint order and download sources, path checks, numeric version order and per-id
 * deduplication, the salted delete credential, the platform filter, the manifest writer, and the
 * JSON writer with index merging and removal. Each test builds its inputs in memory from literal
 * JSON or small objects and asserts exact results. The one installer test uses a transport whose
 * routine runner returns null, so its result comes from the installer's own checks on ids and
 * directories.
 */
using System.Collections.Generic;
using System.Linq;
using Innovation.Workshop.Core;
using Innovation.Workshop.Packaging;
using Innovation.Workshop.Publishing;
using Innovation.Workshop.Unity;
using Xunit;

namespace Innovation.Tests.Workshop
{
    /// <summary>The rules the workshop's jobs rest on.</summary>
    public class WorkshopRuleTests
    {
        private static WorkshopPackInfo Pack(string id, string version, string author = null, string summary = null, string devId = null, string code = null, params string[] tags)
        {
            // ParsedVersion is filled here because sorting by version reads it; Name is the
            // upper-cased id, and tags arrive as params.
            return new WorkshopPackInfo { Id = id, Name = id.ToUpperInvariant(), Version = version, ParsedVersion = SemVersion.ParseOrNull(version), Author = author, Summary = summary, DevId = devId, ComponentCode = code, Tags = tags };
        }

        [Fact]
        public void Query_takes_field_prefixes_digit_prefixes_exact_tags_and_sorts_versions_by_number()
        {
            var packs = new[]
            {
                Pack("red", "1.2", author: "bob", tags: "Vehicle"),
                Pack("tool", "1.10", author: "alice", devId: "1234"),
                Pack("thing", "0.9", author: "carl", summary: "makes wheels", code: "9876"),
            };
            // Runs one query and returns just the ids, in result order.
            string[] Ids(string query, string tag = "", WorkshopSortMode sort = WorkshopSortMode.Default) => WorkshopQuery.Apply(packs, query, tag, sort).Select(p => p.Id).ToArray();

            // "a:" restricts the match to the author field, so "bob" finds only red.
            Assert.Equal(new[] { "red" }, Ids("a:bob"));
            // A localized author prefix with a full-width colon works the same way.
            Assert.Equal(new[] { "tool" }, Ids("作者：alice"));
            // A bare word also matches the summary: "wheels" finds thing.
            Assert.Equal(new[] { "thing" }, Ids("wheels"));
            // A digit query matches as a prefix of the developer id: "12" matches tool's 1234.
            Assert.Equal(new[] { "tool" }, Ids("12"));
            // "code:" with nothing after it matches only the pack that has a component code.
            Assert.Equal(new[] { "thing" }, Ids("code:"));
            // An unknown prefix matches nothing rather than falling back to plain text.
            Assert.Empty(Ids("x:bob"));
            // The tag filter ignores case but needs the whole tag; "veh" finds nothing.
            Assert.Equal(new[] { "red" }, Ids("", "vehicle"));
            Assert.Empty(Ids("", "veh"));
            // Versions compare by number: 1.10 > 1.2 > 0.9, so tool comes first even though "1.10"
            // sorts below "1.2" as text.
            Assert.Equal(new[] { "tool", "red", "thing" }, Ids("", "", WorkshopSortMode.VersionDescending));
        }

        [Fact]
        public void Endpoints_come_in_mirror_gitee_pages_raw_order_and_downloads_in_root_url_mirrors_order()
        {
            WorkshopMirrorConfig mirror = WorkshopMirrorConfig.Parse("{\"indexUrl\":\"https://m/index.json\",\"indexMirrors\":[\"https://m2/index.json\",\"https://m/index.json\"],"
                + "\"giteeRoot\":\"https://g/o/r/raw/main/\",\"pagesRoot\":\"https://p/\",\"rawRoot\":\"https://raw/\",\"downloadRoot\":\"https://dl/files/\"}");
            WorkshopEndpointPlan plan = WorkshopEndpointPlan.Build("/data/Downloads/index.json", mirror);
            // Order: indexUrl, then indexMirrors with the repeat of indexUrl dropped, then
            // giteeRoot, pagesRoot and rawRoot, each followed by index.json.
            Assert.Equal(new[] { "https://m/index.json", "https://m2/index.json", "https://g/o/r/raw/main/index.json", "https://p/index.json", "https://raw/index.json" },
                plan.RemoteIndexEndpoints().Select(e => e.Url));
            Assert.Equal(new[] { WorkshopEndpointKind.Mirror, WorkshopEndpointKind.Mirror, WorkshopEndpointKind.Gitee, WorkshopEndpointKind.Pages, WorkshopEndpointKind.Raw },
                plan.RemoteIndexEndpoints().Select(e => e.Kind));

            // Disabling both leaves two of the five endpoints.
            mirror.DisableGitee = mirror.DisableGitHub = true;
            Assert.Equal(2, WorkshopEndpointPlan.Build(null, mirror).IndexEndpoints.Count);
            // With no mirror config and no cache path, only the built-in Gitee root is planned.
            Assert.Equal(new[] { WorkshopEndpointPlan.BuiltInGiteeRoot + "index.json" }, WorkshopEndpointPlan.Build(null, null).IndexEndpoints.Select(e => e.Url));

            var index = new WorkshopIndex { BaseUrl = "https://g/o/r/raw/main/" };
            var pack = new WorkshopPackInfo { Url = "packs/a-1.0.zip", Mirrors = new[] { "https://mirror/a.zip", "packs/a-1.0.zip", "" } };
            // A relative pack url is tried under downloadRoot first, then under the index BaseUrl,
            // then the absolute mirrors; the mirror repeating the url and the empty mirror are
            // dropped.
            Assert.Equal(new[] { "https://dl/files/packs/a-1.0.zip", "https://g/o/r/raw/main/packs/a-1.0.zip", "https://mirror/a.zip" }, plan.ResolveDownloadSources(pack, index));
            pack = new WorkshopPackInfo { Url = "https://g/o/r/raw/main/packs/b-2.0.zip?x=1" };
            // For an absolute url, downloadRoot gets only the file name without the query
            // (b-2.0.zip); the original URL follows unchanged.
            Assert.Equal(new[] { "https://dl/files/b-2.0.zip", pack.Url }, plan.ResolveDownloadSources(pack, index));
        }

        [Fact]
        public async System.Threading.Tasks.Task Path_safety_refuses_traversal_separators_and_a_download_folder_inside_addons()
        {
            // Surrounding spaces are trimmed before the name is checked.
            Assert.True(PathSafety.TrySanitizeFileName(" car01-1.0.zip ", out string safe));
            Assert.Equal("car01-1.0.zip", safe);
            // Refused: parent references, either separator, empty names, a drive-style colon and
            // control characters.
            foreach (string bad in new[] { "../x", "a/b", "a\\b", "..", "", "c:x", "a\u0001" })
                Assert.False(PathSafety.TrySanitizeFileName(bad, out _), bad);
            Assert.True(PathSafety.IsInsideOrEqual("/d/Addons", "/d/Addons/x.zip"));
            // The comparison ignores case and a trailing separator.
            Assert.True(PathSafety.IsInsideOrEqual("/d/Addons", "/d/addons/"));
            // A sibling that only shares the prefix text does not count as inside.
            Assert.False(PathSafety.IsInsideOrEqual("/d/Addons", "/d/Addons2"));
            // A path that climbs back out with ".." does not count as inside.
            Assert.False(PathSafety.IsInsideOrEqual("/d/Addons", "/d/Addons/../Downloads"));
            Assert.True(PathSafety.HasParentTraversal("content\\..\\x.cs"));
            // "..x" is a plain name, not a parent step.
            Assert.False(PathSafety.HasParentTraversal("content/..x.cs"));
            // Unlike Path.Combine, which returns "/x" when the second part is rooted, this keeps
            // the result under "/d".
            Assert.Equal(System.IO.Path.Combine("/d", "x"), PathSafety.Combine("/d", "/x"));

            // The routine runner returns null, so the installer has no working transport.
            var transport = new UnityWorkshopTransport(routine => null);
            var pack = new WorkshopPackInfo { Id = "../evil", Version = "1.0", Sha256 = new string('a', 64) };
            // An id containing a parent step gives no target path at all.
            Assert.Null(new WorkshopInstaller(transport, "/d/Downloads", "/d/Addons").ResolveTargetPath(pack));
            pack.Id = "good";
            // A download folder inside Addons is refused with its own status.
            WorkshopInstallResult unsafeResult = await new WorkshopInstaller(transport, "/d/Addons/dl", "/d/Addons").InstallAsync(pack, new[] { "https://x/a.zip" });
            Assert.Equal(WorkshopInstallStatus.UnsafeDownloadDirectory, unsafeResult.Status);
        }

        [Fact]
        public void Versions_order_by_number_and_the_highest_of_an_id_wins()
        {
            // Parts compare as numbers: 2 < 10.
            Assert.True(SemVersion.ParseOrNull("1.2") < SemVersion.ParseOrNull("1.10"));
            // Missing parts count as zero and surrounding spaces are ignored, so 1.0 equals 1.0.0.
            Assert.Equal(0, SemVersion.ParseOrNull("1.0").CompareTo(SemVersion.ParseOrNull(" 1.0.0 ")));
            // Rejected: letters, empty parts, a sign, a pre-release suffix and a leading v.
            foreach (string bad in new[] { "1.x", "", "1..2", "-1", "1.2-beta", "v1" })
                Assert.Null(SemVersion.ParseOrNull(bad));

            var installed = new[] { new InstalledPackInfo("a", "1.2"), new InstalledPackInfo("a", "1.10"), new InstalledPackInfo("a", "junk") };
            // Per id the highest parseable version is kept, so "junk" is ignored and 1.10 beats
            // 1.2.
            Dictionary<string, string> byId = WorkshopInstallations.IndexById(installed);
            Assert.Equal("1.10", byId["a"]);
            // An index version below the installed 1.10 still counts as installed; only a higher
            // one, such as 1.11, offers an update.
            Assert.Equal(WorkshopInstallState.Installed, WorkshopInstallations.Evaluate(Pack("a", "1.9"), byId, out _));
            Assert.Equal(WorkshopInstallState.UpdateAvailable, WorkshopInstallations.Evaluate(Pack("a", "1.11"), byId, out _));

            string sha = new string('b', 64);
            string entry(string v) => "{\"id\":\"a\",\"name\":\"A\",\"version\":\"" + v + "\",\"url\":\"a.zip\",\"sha256\":\"" + sha + "\"}";
            // The entry with only an id lacks the required fields and is skipped and recorded
            // rather than failing the whole parse.
            Assert.True(WorkshopIndex.TryParse("{\"packs\":[" + entry("1.2") + "," + entry("1.10") + "," + entry("1.9") + ",{\"id\":\"b\"}]}", out WorkshopIndex index, out _));
            // Three versions of one id collapse to the highest, 1.10.
            Assert.Equal("1.10", index.DeduplicatedById().Single().Version);
            Assert.Single(index.SkippedEntries);
            // An index without a packs array fails, with the error naming the missing array.
            Assert.False(WorkshopIndex.TryParse("{\"schema\":1}", out _, out string error));
            Assert.Equal("index.json 缺少 packs 数组", error);
        }

        [Fact]
        public void The_delete_credential_keeps_a_salted_hash_only_and_refuses_what_it_cannot_read()
        {
            // Surrounding spaces are trimmed, so the credential later verifies "hunter22".
            DeleteCredential credential = DeleteCredential.Create("  hunter22 ");
            string packJson = "{\"id\":\"a\",\"delete\":" + credential.BuildJson("") + "}";
            Assert.DoesNotContain("hunter22", packJson);
            // Two credentials for the same password differ in hash, so each carries its own salt.
            Assert.NotEqual(credential.Hash, DeleteCredential.Create("hunter22").Hash);

            DeleteCredential back = DeleteCredential.FromPackJson(packJson);
            Assert.True(back.IsUsable);
            Assert.True(back.Verify("hunter22"));
            Assert.False(back.Verify("hunter23"));
            Assert.False(back.Verify(""));

            // With an algorithm name it does not know, the credential is present but unusable and
            // verifies nothing; TryFromJson refuses it too.
            DeleteCredential unknown = DeleteCredential.FromPackJson(packJson.Replace("pbkdf2-sha256", "md5"));
            Assert.False(unknown.IsUsable);
            Assert.False(unknown.Verify("hunter22"));
            Assert.False(DeleteCredential.TryFromJson(JsonLite.AsObject(JsonLite.ParseObject(packJson.Replace("pbkdf2-sha256", "md5"))["delete"]), out _));
            // A delete value that is not an object is unusable; a missing one gives null.
            Assert.False(DeleteCredential.FromPackJson("{\"id\":\"a\",\"delete\":\"x\"}").IsUsable);
            Assert.Null(DeleteCredential.FromPackJson("{\"id\":\"a\"}"));

            // The rule is at least six characters after trimming: " 12345 " trims to five and
            // fails, "123456" passes, and Create refuses a password that is too short by returning
            // null.
            Assert.NotNull(DeleteCredential.DescribePasswordProblem("  "));
            Assert.NotNull(DeleteCredential.DescribePasswordProblem(" 12345 "));
            Assert.Null(DeleteCredential.DescribePasswordProblem("123456"));
            Assert.Null(DeleteCredential.Create("123"));
        }

        [Fact]
        public void The_platform_filter_checks_minimum_listed_versions_and_the_variant()
        {
            var pack = new WorkshopPackInfo { MinGameVersion = "1.5" };
            // 1.4.9 is below the minimum 1.5 and is rejected as GameTooOld.
            Assert.False(PlatformFilter.IsApplicable(pack, "1.4.9", "bpir", out PlatformRejection why));
            Assert.Equal(PlatformRejection.GameTooOld, why);
            Assert.Equal("需要游戏版本 ≥ 1.5", PlatformFilter.Describe(why, pack));
            // A leading v on the game version is accepted here, and an empty game version skips
            // the check.
            Assert.True(PlatformFilter.IsApplicable(pack, "v1.5", "bpir", out _));
            Assert.True(PlatformFilter.IsApplicable(pack, "", "bpir", out _));

            pack = new WorkshopPackInfo { GameVersions = new[] { "1.2", "1.3" }, BpVersion = "bpir" };
            // Listed versions compare numerically, so 1.3.0 matches the listed 1.3 and 1.4 does
            // not.
            Assert.True(PlatformFilter.IsApplicable(pack, "1.3.0", "bpir", out _));
            Assert.False(PlatformFilter.IsApplicable(pack, "1.4", "bpir", out why));
            Assert.Equal(PlatformRejection.GameVersionNotListed, why);
            // Code 1 is bpss, which differs from the pack's bpir.
            Assert.False(PlatformFilter.IsApplicable(pack, "1.3", PlatformFilter.VersionTypeCode(1), out why));
            Assert.Equal(PlatformRejection.VariantMismatch, why);

            // Codes 0 to 3 map in order; any other code falls back to bpir.
            Assert.Equal(new[] { "bple", "bpss", "bprc", "bpir", "bpir" }, new[] { 0, 1, 2, 3, -1 }.Select(PlatformFilter.VersionTypeCode));
        }

        [Fact]
        public void The_manifest_writer_takes_ids_and_versions_by_its_rules_and_its_files_read_back()
        {
            // Ids are up to 64 characters, start with a letter or digit, and may contain dots,
            // hyphens and underscores.
            foreach (string id in new[] { "car01", "a.b-c_d", new string('x', 64) }) Assert.True(ModPackManifestWriter.IsValidId(id), id);
            // Rejected: empty, a leading punctuation mark, spaces, non-ASCII letters, and 65
            // characters.
            foreach (string id in new[] { "", "-a", ".a", "_a", "a b", "车", new string('x', 65) }) Assert.False(ModPackManifestWriter.IsValidId(id), id);
            foreach (string v in new[] { "1.0", "1.2.3" }) Assert.True(ModPackManifestWriter.IsValidVersion(v), v);
            // Versions need two or three numeric parts and no trailing space.
            foreach (string v in new[] { "1", "1.2.3.4", "1.a", "1..2", "", "1.0 " }) Assert.False(ModPackManifestWriter.IsValidVersion(v), v);
            // The kind is guessed from the extension, with or without its dot and in any case.
            Assert.Equal(new[] { "Script", "Texture2D", "TextAsset" }, new[] { ".cs", "PNG", ".contraption" }.Select(ModPackManifestWriter.GuessResourceKind));

            // The name holds quotes to test escaping, and the variant is upper case to test
            // lower-casing.
            var manifest = new ModPackManifest("car01", "小车 \"一号\"", "me", "1.0") { ContentType = "save", BpVersion = "BPIR", Cover = "cover.png", Delete = DeleteCredential.Create("hunter22") };
            // Resources are ordered by path, so a.txt comes before b.cs whatever order they were
            // given in.
            List<ModPackResource> resources = ModPackManifestWriter.SortResources(new List<ModPackResource> { new ModPackResource("Script", "b", "content/b.cs"), new ModPackResource("TextAsset", "a", "content/a.txt") });
            var package = JsonLite.ParseObject(ModPackManifestWriter.BuildPackageJson(manifest, resources));
            // package.json uses capitalised keys, and the quoted name survives the round trip.
            Assert.Equal(new object[] { "car01", "小车 \"一号\"", "1.0" }, new[] { "ID", "Name", "Version" }.Select(k => package[k]));
            Assert.Equal(new object[] { "content/a.txt", "content/b.cs" }, JsonLite.AsArray(package["Resources"]).Select(r => JsonLite.AsObject(r)["Path"]));

            string packJson = ModPackManifestWriter.BuildPackJson(manifest);
            var pack = new WorkshopPackInfo { Id = "car01", Version = "1.0" };
            // Apply returns true once pack.json has filled the pack; the variant comes back
            // lower-cased.
            Assert.True(PackMetaStore.Apply(pack, packJson));
            Assert.Equal(new[] { "save", "bpir" }, new[] { pack.ContentType, pack.BpVersion });
            Assert.Equal("cover.png", JsonLite.ParseObject(packJson)["cover"]);
            Assert.True(DeleteCredential.FromPackJson(packJson).Verify("hunter22"));
        }

        [Fact]
        public void GiteeJson_writes_what_it_and_JsonLite_read_back_and_index_entries_merge_and_leave()
        {
            // Covers escaped characters, a long, a bool, a list, a nested object and a null.
            var obj = new Dictionary<string, object>
            {
                ["name"] = "引号\"反斜杠\\换行\n制表\t\u0001",
                ["size"] = 12L,
                ["ok"] = true,
                ["tags"] = new List<object> { "a", "b" },
                ["commit"] = new Dictionary<string, object> { ["sha"] = "inner" },
                ["none"] = null,
            };
            string json = GiteeJson.SerializeObject(obj);
            Dictionary<string, object> back = JsonLite.ParseObject(json);
            // Key sequences are compared in order, so the writer keeps insertion order.
            Assert.Equal(obj.Keys, back.Keys);
            // The long stays a long and the null stays null after reading back.
            Assert.Equal(new object[] { obj["name"], 12L, true, null }, new[] { "name", "size", "ok", "none" }.Select(k => back[k]));
            Assert.Equal(new object[] { "a", "b" }, JsonLite.AsArray(back["tags"]));
            Assert.Equal(obj["name"], GiteeJson.ReadString(json, "name"));
            // The scoped read finds sha inside commit, skips the nested x object and ignores the
            // outer sha.
            Assert.Equal("inner", GiteeJson.ReadStringInScope("{\"sha\":\"outer\",\"commit\":{\"x\":{\"y\":1},\"sha\":\"inner\"}}", "commit", "sha"));
            // A quoted "sha" inside another string value is not taken for the key.
            Assert.Equal("outer", GiteeJson.ReadString("{\"note\":\"\\\"sha\\\"\",\"sha\":\"outer\"}", "sha"));

            string index = "{\"schema\":1,\"baseUrl\":\"https://g/o/r/raw/main/\",\"packs\":[{\"id\":\"old\",\"name\":\"Old\",\"version\":\"1.0\",\"url\":\"packs/old-1.0.zip\",\"sha256\":\"" + new string('c', 64) + "\"}]}";
            var request = new GiteePublishRequest { Id = "new", Version = "2.0", DisplayName = "新\"包\"", PackSha256 = new string('d', 64), PackSize = 5, BpVersion = "bpir", Delete = DeleteCredential.Create("hunter22") };
            // The new entry is appended after the existing one; baseUrl is kept, the quoted name
            // is escaped and the delete credential is included.
            string merged = GiteePublisher.MergeIndexEntry(index, request, "https://g/o/r/raw/main/packs/new-2.0.zip", "cache/new/2.0/new-2.0.zip");
            Assert.True(WorkshopIndex.TryParse(merged, out WorkshopIndex parsed, out _));
            Assert.Equal(new[] { "old", "new" }, parsed.Packs.Select(p => p.Id));
            Assert.Equal("https://g/o/r/raw/main/", parsed.BaseUrl);
            Assert.Equal("新\"包\"", parsed.Packs[1].Name);
            Assert.True(parsed.Packs[1].Delete.Verify("hunter22"));
            // Merging the same id and version again leaves the length unchanged, so the entry is
            // replaced rather than added twice.
            Assert.Equal(merged.Length, GiteePublisher.MergeIndexEntry(merged, request, "https://g/o/r/raw/main/packs/new-2.0.zip", "cache/new/2.0/new-2.0.zip").Length);

            // Removing by id reports how many entries went: here one, leaving only old.
            string removed = GiteePublisher.RemoveIndexEntries(merged, "new", out int count);
            Assert.Equal(1, count);
            Assert.True(WorkshopIndex.TryParse(removed, out parsed, out _));
            Assert.Equal(new[] { "old" }, parsed.Packs.Select(p => p.Id));
        }
    }
}
