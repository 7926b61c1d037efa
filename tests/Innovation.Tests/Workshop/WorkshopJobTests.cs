/*
 * Drives WorkshopClient end to end against a WorkshopWorld, which holds a served repository and a
 * data folder for one test and is disposed at the end. Each test adds packs with AddPack, hands
 * the returned entries to Start, then refreshes, installs, exports or publishes through the same
 * client calls the window makes. world.Call wraps each async client call and hands back its
 * result. Stopping the server partway through sends the same calls down their offline paths: the
 * cached index, the kept pack.json, or a publish failure with no HTTP status. Draft and Request
 * build publish inputs the way the publish page does.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Innovation.Workshop;
using Innovation.Workshop.Core;
using Innovation.Workshop.Publishing;
using Innovation.Workshop.Unity;
using UnityEngine;
using Xunit;

namespace Innovation.Tests.Workshop
{
    /// <summary>The workshop's jobs through WorkshopClient as the window calls it, against the Gitee replacement.</summary>
    public class WorkshopJobTests
    {
        /// <summary>
        /// Two contraption lines, each a part name and two numbers; used as the car01 pack's save
        /// and as the MyCar draft's source file.
        /// </summary>
        private const string Car = "WoodenFrame,0,0\nMotorWheel,1,0\n";
        private const string Password = "secret-123";

        private static string CarPack(WorkshopWorld world, string version = "1.0.0")
        {
            // The third argument begins with a comma because it adds extra fields (save content,
            // bpir variant) to the pack's entry; the returned string is what Start is given.
            return world.AddPack("car01", version, ",\"contentType\":\"save\",\"bpVersion\":\"bpir\"", ("TextAsset", "content/car01.contraption", Car));
        }

        /// <summary>
        /// Path.Combine keeps the forward slashes in the relative paths used below, so
        /// "Downloads/index.json" still lands under the data folder.
        /// </summary>
        private static string DataFile(WorkshopWorld world, string path) => Path.Combine(world.Data, path);

        [Fact]
        public void Refresh_takes_the_first_endpoint_that_parses_caches_it_and_reads_the_cache_when_all_fail()
        {
            using var world = new WorkshopWorld();
            world.Start(CarPack(world), world.AddPack("tools", "1.0.0"));
            // The mirror's indexUrl points at a path the server does not have, so the first
            // attempt fails with 404 and the client must fall through to giteeRoot + index.json.
            File.WriteAllText(DataFile(world, "mirror.json"), "{\"indexUrl\":\"" + WorkshopWorld.RawRoot + "missing/index.json\",\"giteeRoot\":\"" + WorkshopWorld.RawRoot + "\"}");
            // mirror.json is written before Initialize so the mirror is in place when the client
            // starts.
            world.Initialize();

            WorkshopIndexLoadResult remote = world.Call(() => WorkshopClient.RefreshIndexAsync());
            Assert.Equal(WorkshopEndpointKind.Gitee, remote.Kind);
            // AttemptedUrls records order: the mirror URL first, then the Gitee index that
            // answered.
            Assert.Equal(new[] { WorkshopWorld.RawRoot + "missing/index.json", WorkshopWorld.RawRoot + "index.json" }, remote.AttemptedUrls);
            Assert.Contains("HTTP 404", remote.Errors[0]);
            Assert.Equal(new[] { "car01", "tools" }, remote.Index.Packs.Select(p => p.Id));
            // The fetched index is kept byte for byte as Downloads/index.json; the second refresh
            // below reads this copy.
            Assert.Equal(File.ReadAllText(world.RepoFile("index.json")), File.ReadAllText(DataFile(world, "Downloads/index.json")));

            world.StopServer();
            // With the server stopped every remote endpoint fails, so the result comes from the
            // cache written above and still lists both packs.
            WorkshopIndexLoadResult cached = world.Call(() => WorkshopClient.RefreshIndexAsync());
            Assert.True(cached.FromCache);
            Assert.Equal(WorkshopEndpointKind.LocalCache, cached.Kind);
            Assert.Equal(new[] { "car01", "tools" }, cached.Index.Packs.Select(p => p.Id));
        }

        [Fact]
        public void Pack_meta_fills_type_and_variant_from_pack_json_and_keeps_them()
        {
            using var world = new WorkshopWorld();
            string tools = world.AddPack("tools", "1.0.0");
            Directory.CreateDirectory(world.RepoFile("cache/tools/1.0.0"));
            // The repository keeps a pack.json for tools whose variant is upper case; car01's
            // entry already carries both fields, which is why one pack is completed below.
            File.WriteAllText(world.RepoFile("cache/tools/1.0.0/pack.json"), "{\"id\":\"tools\",\"version\":\"1.0.0\",\"contentType\":\"addon\",\"bpVersion\":\"BPIR\"}");
            world.Start(CarPack(world), tools);

            WorkshopIndex index = world.Refresh();
            // The return value is the number of packs filled in: only tools. Its variant comes
            // back lower-cased as "bpir".
            Assert.Equal(1, world.Call(() => WorkshopClient.CompletePackMetaAsync(index)));
            Assert.Equal("addon", WorkshopWorld.Find(index, "tools").ContentType);
            Assert.Equal("bpir", WorkshopWorld.Find(index, "tools").BpVersion);
            Assert.Contains("tools@1.0.0", File.ReadAllText(DataFile(world, "Workshop/pack-meta.json")));

            // With the server gone, the kept pack.json still fills the cached index.
            world.StopServer();
            // This index comes from the cache and lacks the fields again; the kept pack-meta.json
            // fills the same one pack with no server.
            WorkshopIndex again = world.Refresh();
            Assert.Equal(1, world.Call(() => WorkshopClient.CompletePackMetaAsync(again)));
            Assert.Equal("bpir", WorkshopWorld.Find(again, "tools").BpVersion);
        }

        private static WorkshopInstallResult Install(WorkshopWorld world, WorkshopIndex index, string id)
        {
            // The whole index is passed along with the pack found in it by id.
            return world.Call(() => WorkshopClient.InstallAsync(WorkshopWorld.Find(index, id), index));
        }

        [Fact]
        public void A_script_pack_is_refused_unless_script_packs_are_allowed_and_then_its_script_runs()
        {
            using var world = new WorkshopWorld();
            // The script creates a GameObject named ScriptedPackRan, so whether it ran is visible
            // through GameObject.Find.
            var script = ("Script", "content/hello.cs", "new UnityEngine.GameObject(\"ScriptedPackRan\");");
            // Both packs carry the same script; only "scripted" declares requiresScript in its
            // entry.
            world.Start(world.AddPack("scripted", "1.0.0", ",\"requiresScript\":true", script), world.AddPack("undeclared", "1.0.0", "", script));
            WorkshopIndex index = world.Refresh();

            // The refusal happens before anything reaches Addons.
            Assert.Equal(WorkshopInstallStatus.RejectedRequiresScript, Install(world, index, "scripted").Status);
            Assert.False(File.Exists(DataFile(world, "Addons/scripted.zip")));
            // A pack that does not declare its script installs, but the add-on manager does not run it.
            Assert.Equal(WorkshopInstallStatus.Installed, Install(world, index, "undeclared").Status);
            Assert.Contains("插件包 undeclared 的脚本 content/hello.cs 未运行", File.ReadAllText(DataFile(world, "Innovation.log")));
            Assert.Null(GameObject.Find("ScriptedPackRan"));

            // UseScriptPacks is a static setting; once it is on, the same pack installs and its
            // script runs.
            WorkshopConfig.UseScriptPacks = true;
            Assert.Equal(WorkshopInstallStatus.Installed, Install(world, index, "scripted").Status);
            Assert.NotNull(GameObject.Find("ScriptedPackRan"));
        }

        [Fact]
        public void A_download_of_the_wrong_size_is_deleted_and_nothing_is_imported()
        {
            using var world = new WorkshopWorld();
            string sized = world.AddPack("sized", "1.0.0");
            // The replacement puts a 1 in front of the declared size, so a size of 512 becomes
            // 1512 and the downloaded bytes can never match it.
            world.Start(sized.Replace("\"size\":", "\"size\":1"));
            WorkshopIndex index = world.Refresh();

            Assert.Equal(WorkshopInstallStatus.SizeMismatch, Install(world, index, "sized").Status);
            // The mismatched download is removed from Downloads, and Addons is either absent or
            // empty.
            Assert.Empty(Directory.GetFiles(DataFile(world, "Downloads"), "*.zip"));
            Assert.False(Directory.Exists(DataFile(world, "Addons")) && Directory.GetFiles(DataFile(world, "Addons")).Length > 0);
        }

        // ------------------------------------------------------------ publishing

        /// <summary>The publish page's draft for a contraption saved as contraptions/MyCar.</summary>
        private static PublishDraft Draft(WorkshopWorld world)
        {
            // The contraption file must exist because the draft exports from SourcePath.
            Directory.CreateDirectory(DataFile(world, "contraptions"));
            File.WriteAllText(DataFile(world, "contraptions/MyCar"), Car);
            // Password and confirmation are equal, and OutputRoot is the published folder that the
            // export test expects under Published.
            return new PublishDraft
            {
                Source = PublishSource.Contraption,
                SourcePath = DataFile(world, "contraptions/MyCar"),
                Id = "MyCar",
                Name = "我的车",
                Author = "tester",
                Version = "1.0.0",
                Summary = "两格小车",
                DeletePassword = Password,
                DeletePasswordConfirm = Password,
                BpVersion = "bpir",
                OutputRoot = WorkshopPaths.PublishedDirectory,
            };
        }

        /// <summary>The upload request as the publish page builds it from an export.</summary>
        private static GiteePublishRequest Request(PublishDraft draft, PublishResult exported)
        {
            // Size, hash, file paths and delete credential come from the export result; the
            // display fields come from the draft, and SaveLevel reuses the draft id. Token is the
            // one the test server accepts.
            return new GiteePublishRequest
            {
                Token = WorkshopWorld.Token,
                ZipPath = exported.ZipPath,
                PackJsonPath = exported.PackJsonPath,
                Id = draft.Id,
                Version = draft.Version,
                DisplayName = draft.Name,
                DisplayAuthor = draft.Author,
                DisplaySummary = draft.Summary,
                PackSize = exported.Size,
                PackSha256 = exported.Sha256,
                Delete = exported.Delete,
                ContentType = "save",
                SaveLevel = draft.Id,
                BpVersion = draft.BpVersion,
            };
        }

        [Fact]
        public void Scan_lists_addons_then_contraptions_and_export_writes_the_deterministic_pack_with_the_credential_hash()
        {
            using var world = new WorkshopWorld();
            world.Start();
            Directory.CreateDirectory(DataFile(world, "Addons"));
            // A built add-on zip (id tools, version 2.0) placed in Addons gives Scan an installed
            // add-on to find next to the MyCar contraption.
            File.WriteAllBytes(DataFile(world, "Addons/tools.zip"), WorkshopWorld.Package("tools", "2.0", ("TextAsset", "content/a.txt", "a")));
            PublishDraft draft = Draft(world);

            List<PublishItem> items = PublishPackBuilder.Scan(WorkshopPaths.AddonsDirectory, WorkshopPaths.DataRoot);
            // Add-ons are listed before contraptions; each item prints as name followed by id and
            // version.
            Assert.Equal(new[] { "tools (tools 2.0)", "MyCar (MyCar 1.0.0)" }, items.Select(i => i.ToString()));
            Assert.Equal(new[] { PublishSource.InstalledAddon, PublishSource.Contraption }, items.Select(i => i.Source));

            PublishResult exported = PublishPackBuilder.Export(draft);
            Assert.True(exported.Success, exported.Message);
            string folder = DataFile(world, "Published/MyCar-1.0.0");
            // File names are sorted ordinally so the check does not depend on directory
            // enumeration order.
            Assert.Equal(new[] { "MyCar-1.0.0.zip", "README-投稿.md", "pack.json" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
            string packJson = File.ReadAllText(exported.PackJsonPath);
            // pack.json never holds the password itself, yet the credential read back from it
            // verifies that password.
            Assert.DoesNotContain(Password, packJson);
            Assert.True(DeleteCredential.FromPackJson(packJson).Verify(Password));
            Assert.Contains("\"contentType\": \"save\"", packJson);
            // A second export of the same draft gives the same Sha256, so the zip is built byte
            // for byte the same each time.
            Assert.Equal(exported.Sha256, PublishPackBuilder.Export(draft).Sha256);
        }

        [Fact]
        public void Publish_with_a_wrong_token_is_unauthorized_and_with_the_server_down_unexpected()
        {
            using var world = new WorkshopWorld();
            world.Start();
            PublishDraft draft = Draft(world);
            GiteePublishRequest request = Request(draft, PublishPackBuilder.Export(draft));

            // A token the server does not accept gives Unauthorized, with a message naming HTTP
            // 401.
            request.Token = "another-token";
            GiteePublishResult refused = world.Call(() => WorkshopClient.PublishAsync(request));
            Assert.Equal(GiteeFailure.Unauthorized, refused.Failure);
            Assert.StartsWith("令牌无效或权限不足（HTTP 401）", refused.Message);

            // With no server there is no HTTP status at all, reported as HTTP 0 and the Unexpected
            // failure.
            world.StopServer();
            request.Token = WorkshopWorld.Token;
            GiteePublishResult down = world.Call(() => WorkshopClient.PublishAsync(request));
            Assert.False(down.Success);
            Assert.Equal(GiteeFailure.Unexpected, down.Failure);
            Assert.StartsWith("Gitee 返回了预期之外的结果（HTTP 0）", down.Message);
            // The failed upload leaves no pack.json in the repository cache.
            Assert.False(File.Exists(world.RepoFile("cache/MyCar/1.0.0/pack.json")));
        }
    }
}
