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
        private const string Car = "WoodenFrame,0,0\nMotorWheel,1,0\n";
        private const string Password = "secret-123";

        private static string CarPack(WorkshopWorld world, string version = "1.0.0")
        {
            return world.AddPack("car01", version, ",\"contentType\":\"save\",\"bpVersion\":\"bpir\"", ("TextAsset", "content/car01.contraption", Car));
        }

        private static string DataFile(WorkshopWorld world, string path) => Path.Combine(world.Data, path);

        [Fact]
        public void Refresh_takes_the_first_endpoint_that_parses_caches_it_and_reads_the_cache_when_all_fail()
        {
            using var world = new WorkshopWorld();
            world.Start(CarPack(world), world.AddPack("tools", "1.0.0"));
            File.WriteAllText(DataFile(world, "mirror.json"), "{\"indexUrl\":\"" + WorkshopWorld.RawRoot + "missing/index.json\",\"giteeRoot\":\"" + WorkshopWorld.RawRoot + "\"}");
            world.Initialize();

            WorkshopIndexLoadResult remote = world.Call(() => WorkshopClient.RefreshIndexAsync());
            Assert.Equal(WorkshopEndpointKind.Gitee, remote.Kind);
            Assert.Equal(new[] { WorkshopWorld.RawRoot + "missing/index.json", WorkshopWorld.RawRoot + "index.json" }, remote.AttemptedUrls);
            Assert.Contains("HTTP 404", remote.Errors[0]);
            Assert.Equal(new[] { "car01", "tools" }, remote.Index.Packs.Select(p => p.Id));
            Assert.Equal(File.ReadAllText(world.RepoFile("index.json")), File.ReadAllText(DataFile(world, "Downloads/index.json")));

            world.StopServer();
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
            File.WriteAllText(world.RepoFile("cache/tools/1.0.0/pack.json"), "{\"id\":\"tools\",\"version\":\"1.0.0\",\"contentType\":\"addon\",\"bpVersion\":\"BPIR\"}");
            world.Start(CarPack(world), tools);

            WorkshopIndex index = world.Refresh();
            Assert.Equal(1, world.Call(() => WorkshopClient.CompletePackMetaAsync(index)));
            Assert.Equal("addon", WorkshopWorld.Find(index, "tools").ContentType);
            Assert.Equal("bpir", WorkshopWorld.Find(index, "tools").BpVersion);
            Assert.Contains("tools@1.0.0", File.ReadAllText(DataFile(world, "Workshop/pack-meta.json")));

            // With the server gone, the kept pack.json still fills the cached index.
            world.StopServer();
            WorkshopIndex again = world.Refresh();
            Assert.Equal(1, world.Call(() => WorkshopClient.CompletePackMetaAsync(again)));
            Assert.Equal("bpir", WorkshopWorld.Find(again, "tools").BpVersion);
        }

        private static WorkshopInstallState StateOf(WorkshopIndex index, string id)
        {
            var installed = PublishPackBuilder.Scan(WorkshopPaths.AddonsDirectory, string.Empty)
                .Where(item => item.Source == PublishSource.Installed)
                .Select(item => new InstalledPackInfo(item.Id, item.Version));
            return WorkshopInstallations.Evaluate(WorkshopWorld.Find(index, id), WorkshopInstallations.IndexById(installed), out _);
        }

        private static WorkshopInstallResult Install(WorkshopWorld world, WorkshopIndex index, string id)
        {
            return world.Call(() => WorkshopClient.InstallAsync(WorkshopWorld.Find(index, id), index));
        }

        [Fact]
        public void Install_downloads_verifies_imports_the_addon_installs_its_contraption_and_reads_installed_then_update()
        {
            using var world = new WorkshopWorld();
            world.Start(CarPack(world));
            Directory.CreateDirectory(DataFile(world, "contraptions"));
            File.WriteAllText(DataFile(world, "contraptions/car01"), "old save");
            WorkshopIndex index = world.Refresh();
            Assert.Equal(WorkshopInstallState.NotInstalled, StateOf(index, "car01"));
            var progress = new List<long>();
            WorkshopClient.InstallProgress = (done, total) => progress.Add(done);

            WorkshopInstallResult result = Install(world, index, "car01");

            Assert.Equal(WorkshopInstallStatus.Installed, result.Status);
            Assert.EndsWith("装置已安装到 contraptions/car01（2 个零件）", result.Message);
            Assert.Equal(result.Bytes, progress.Last());
            Assert.True(File.Exists(DataFile(world, "Addons/car01.zip")));
            Assert.Contains("已加载插件包 car01 1.0.0", File.ReadAllText(DataFile(world, "Innovation.log")));
            Assert.Equal(Car, File.ReadAllText(DataFile(world, "contraptions/car01")));
            Assert.Equal("old save", File.ReadAllText(DataFile(world, "contraptions/car01.before-workshop.bak")));
            Assert.Equal(WorkshopInstallState.Installed, StateOf(index, "car01"));

            world.SetEntries(CarPack(world, "1.1.0"));
            Assert.Equal(WorkshopInstallState.UpdateAvailable, StateOf(world.Refresh(), "car01"));
        }

        [Fact]
        public void A_script_pack_is_refused_unless_script_packs_are_allowed_and_then_its_script_runs()
        {
            using var world = new WorkshopWorld();
            var script = ("Script", "content/hello.cs", "new UnityEngine.GameObject(\"ScriptedPackRan\");");
            world.Start(world.AddPack("scripted", "1.0.0", ",\"requiresScript\":true", script), world.AddPack("undeclared", "1.0.0", "", script));
            WorkshopIndex index = world.Refresh();

            Assert.Equal(WorkshopInstallStatus.RejectedRequiresScript, Install(world, index, "scripted").Status);
            Assert.False(File.Exists(DataFile(world, "Addons/scripted.zip")));
            // A pack that does not declare its script installs, but the add-on manager does not run it.
            Assert.Equal(WorkshopInstallStatus.Installed, Install(world, index, "undeclared").Status);
            Assert.Contains("插件包 undeclared 的脚本 content/hello.cs 未运行", File.ReadAllText(DataFile(world, "Innovation.log")));
            Assert.Null(GameObject.Find("ScriptedPackRan"));

            WorkshopConfig.UseScriptPacks = true;
            Assert.Equal(WorkshopInstallStatus.Installed, Install(world, index, "scripted").Status);
            Assert.NotNull(GameObject.Find("ScriptedPackRan"));
        }

        [Fact]
        public void A_wrong_hash_or_size_deletes_the_download_and_imports_nothing()
        {
            using var world = new WorkshopWorld();
            string broken = world.AddPack("broken", "1.0.0");
            File.WriteAllBytes(world.RepoFile("packs/broken-1.0.0.zip"), WorkshopWorld.Package("broken", "1.0.0", ("TextAsset", "content/x.txt", "other")));
            string sized = world.AddPack("sized", "1.0.0");
            world.Start(broken, sized.Replace("\"size\":", "\"size\":1"));
            WorkshopIndex index = world.Refresh();

            Assert.Equal(WorkshopInstallStatus.HashMismatch, Install(world, index, "broken").Status);
            Assert.Equal(WorkshopInstallStatus.SizeMismatch, Install(world, index, "sized").Status);
            Assert.Empty(Directory.GetFiles(DataFile(world, "Downloads"), "*.zip"));
            Assert.False(Directory.Exists(DataFile(world, "Addons")) && Directory.GetFiles(DataFile(world, "Addons")).Length > 0);
        }

        [Fact]
        public void Uninstall_deletes_the_addon_unloads_it_and_on_request_the_contraption_save()
        {
            using var world = new WorkshopWorld();
            world.Start(CarPack(world));
            WorkshopIndex index = world.Refresh();
            Assert.Equal(WorkshopInstallStatus.Installed, Install(world, index, "car01").Status);

            Assert.Equal("已删除插件包文件 Addons/car01.zip", WorkshopContraptionInstaller.DeleteInstalledPackage("car01"));
            Assert.True(INAddonManager.Instance.PackageManager.UnloadPackage("car01"));
            Assert.Equal("已删除装置存档：car01（在 contraptions/ 下）", WorkshopContraptionInstaller.DeleteContraptionSave("car01"));

            Assert.False(File.Exists(DataFile(world, "Addons/car01.zip")));
            Assert.False(File.Exists(DataFile(world, "contraptions/car01")));
            Assert.False(INAddonManager.Instance.PackageManager.UnloadPackage("car01"));
            Assert.Equal(WorkshopInstallState.NotInstalled, StateOf(index, "car01"));
        }

        // ------------------------------------------------------------ publishing

        /// <summary>The publish page's draft for a contraption saved as contraptions/MyCar.</summary>
        private static PublishDraft Draft(WorkshopWorld world)
        {
            Directory.CreateDirectory(DataFile(world, "contraptions"));
            File.WriteAllText(DataFile(world, "contraptions/MyCar"), Car);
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
        private static GiteePublishRequest Request(PublishDraft draft, PublishResult exported, bool pullRequest)
        {
            var request = new GiteePublishRequest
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
            if (pullRequest)
            {
                request.BranchName = GiteePublisher.BranchNameFor(request.Id, request.Version);
                request.PullRequestTitle = "投稿：" + request.Id + " " + request.Version;
            }
            return request;
        }

        private static PublishDraft PublishDirect(WorkshopWorld world)
        {
            PublishDraft draft = Draft(world);
            GiteePublishResult result = world.Call(() => WorkshopClient.PublishAsync(Request(draft, PublishPackBuilder.Export(draft), false)));
            Assert.True(result.Success, result.Message);
            return draft;
        }

        [Fact]
        public void Scan_lists_addons_then_contraptions_and_export_writes_the_deterministic_pack_with_the_credential_hash()
        {
            using var world = new WorkshopWorld();
            world.Start();
            Directory.CreateDirectory(DataFile(world, "Addons"));
            File.WriteAllBytes(DataFile(world, "Addons/tools.zip"), WorkshopWorld.Package("tools", "2.0", ("TextAsset", "content/a.txt", "a")));
            PublishDraft draft = Draft(world);

            List<PublishItem> items = PublishPackBuilder.Scan(WorkshopPaths.AddonsDirectory, WorkshopPaths.DataRoot);
            Assert.Equal(new[] { "tools (tools 2.0)", "MyCar (MyCar 1.0.0)" }, items.Select(i => i.ToString()));
            Assert.Equal(new[] { PublishSource.InstalledAddon, PublishSource.Contraption }, items.Select(i => i.Source));

            PublishResult exported = PublishPackBuilder.Export(draft);
            Assert.True(exported.Success, exported.Message);
            string folder = DataFile(world, "Published/MyCar-1.0.0");
            Assert.Equal(new[] { "MyCar-1.0.0.zip", "README-投稿.md", "pack.json" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
            string packJson = File.ReadAllText(exported.PackJsonPath);
            Assert.DoesNotContain(Password, packJson);
            Assert.True(DeleteCredential.FromPackJson(packJson).Verify(Password));
            Assert.Contains("\"contentType\": \"save\"", packJson);
            Assert.Equal(exported.Sha256, PublishPackBuilder.Export(draft).Sha256);
        }

        [Fact]
        public void Publish_direct_uploads_the_files_and_merges_the_entry_into_the_index_so_others_can_install_it()
        {
            using var world = new WorkshopWorld();
            world.Start(CarPack(world));

            PublishDirect(world);

            Assert.True(File.Exists(world.RepoFile("cache/MyCar/1.0.0/pack.json")));
            Assert.True(File.Exists(world.RepoFile("cache/MyCar/1.0.0/MyCar-1.0.0.zip")));
            WorkshopIndex index = world.Refresh();
            Assert.Equal(new[] { "car01", "MyCar" }, index.Packs.Select(p => p.Id));
            WorkshopPackInfo mine = WorkshopWorld.Find(index, "MyCar");
            Assert.Equal(WorkshopWorld.RawRoot + "packs/MyCar-1.0.0.zip", mine.Url);
            Assert.True(mine.Delete.Verify(Password));
            Assert.Equal(WorkshopInstallStatus.Installed, Install(world, index, "MyCar").Status);
            Assert.Equal(Car, File.ReadAllText(DataFile(world, "contraptions/MyCar")));
        }

        [Fact]
        public void Publish_by_pull_request_branches_uploads_opens_reviews_tests_and_merges()
        {
            using var world = new WorkshopWorld();
            world.Start(CarPack(world));
            PublishDraft draft = Draft(world);

            GiteePublishResult result = world.Call(() => WorkshopClient.PublishAsync(Request(draft, PublishPackBuilder.Export(draft), true)));

            Assert.True(result.Success, result.Message);
            Assert.Equal("已提交并合并到 master（索引重建后所有人可见）。", result.Message);
            Assert.Equal(world.Url + "/" + WorkshopWorld.Owner + "/" + WorkshopWorld.RepoName + "/pulls/1", result.PullRequestUrl);
            Assert.Contains("已通过审查闸门（PR #1）", result.Steps);
            Assert.Contains("已通过测试闸门（PR #1）", result.Steps);
            Assert.True(File.Exists(world.RepoFile("packs/MyCar-1.0.0.zip")));
            Assert.Equal(new[] { "master" }, Directory.GetDirectories(Path.GetDirectoryName(world.Master)).Select(Path.GetFileName));
        }

        [Fact]
        public void Publish_with_a_wrong_token_is_unauthorized_and_with_the_server_down_unexpected()
        {
            using var world = new WorkshopWorld();
            world.Start();
            PublishDraft draft = Draft(world);
            GiteePublishRequest request = Request(draft, PublishPackBuilder.Export(draft), false);

            request.Token = "another-token";
            GiteePublishResult refused = world.Call(() => WorkshopClient.PublishAsync(request));
            Assert.Equal(GiteeFailure.Unauthorized, refused.Failure);
            Assert.StartsWith("令牌无效或权限不足（HTTP 401）", refused.Message);

            world.StopServer();
            request.Token = WorkshopWorld.Token;
            GiteePublishResult down = world.Call(() => WorkshopClient.PublishAsync(request));
            Assert.False(down.Success);
            Assert.Equal(GiteeFailure.Unexpected, down.Failure);
            Assert.StartsWith("Gitee 返回了预期之外的结果（HTTP 0）", down.Message);
            Assert.False(File.Exists(world.RepoFile("cache/MyCar/1.0.0/pack.json")));
        }

        [Fact]
        public void Edit_with_the_password_rewrites_name_summary_author_and_cover_and_refuses_a_wrong_one()
        {
            using var world = new WorkshopWorld();
            world.Start();
            PublishDirect(world);
            string packJson = world.RepoFile("cache/MyCar/1.0.0/pack.json");
            string before = File.ReadAllText(packJson);
            string cover = DataFile(world, "cover.png");
            File.WriteAllBytes(cover, ImageConversion.EncodeToPNG(new Texture2D(4, 4)));
            var request = new GiteePublishRequest { Token = WorkshopWorld.Token, Id = "MyCar", Version = "1.0.0", EditName = "新名字", EditSummary = "新简介", EditAuthor = "新作者", EditCoverPath = cover, DeletePassword = "wrong-pass" };

            GiteePublishResult refused = world.Call(() => WorkshopClient.EditAsync(request));
            Assert.Equal("下架密码不正确：没有改任何东西。", refused.Message);
            Assert.Equal(before, File.ReadAllText(packJson));

            request.DeletePassword = " " + Password + " ";
            GiteePublishResult edited = world.Call(() => WorkshopClient.EditAsync(request));
            Assert.True(edited.Success, edited.Message);
            var remote = Innovation.Workshop.Core.JsonLite.ParseObject(File.ReadAllText(packJson));
            Assert.Equal(new object[] { "新名字", "新简介", "新作者", "cover.png", "1.0.0" }, new[] { "name", "summary", "author", "cover", "version" }.Select(k => remote[k]));
            Assert.Equal(File.ReadAllBytes(cover), File.ReadAllBytes(world.RepoFile("cache/MyCar/1.0.0/cover.png")));
        }

        [Fact]
        public void Unpublish_with_the_password_deletes_the_version_files_and_its_index_entries()
        {
            using var world = new WorkshopWorld();
            world.Start(CarPack(world));
            PublishDirect(world);
            var request = new GiteePublishRequest { Token = WorkshopWorld.Token, Id = "MyCar", Version = "1.0.0", DeletePassword = "wrong-pass" };

            Assert.False(world.Call(() => WorkshopClient.UnpublishAsync(request)).Success);
            Assert.True(File.Exists(world.RepoFile("packs/MyCar-1.0.0.zip")));

            request.DeletePassword = Password;
            GiteePublishResult result = world.Call(() => WorkshopClient.UnpublishAsync(request));
            Assert.True(result.Success, result.Message);
            Assert.Equal("已下架 MyCar 1.0.0（删了 3 个文件）。其他玩家刷新索引后就不再看到这个包。", result.Message);
            Assert.False(Directory.Exists(world.RepoFile("cache")));
            Assert.False(File.Exists(world.RepoFile("packs/MyCar-1.0.0.zip")));
            Assert.Equal(new[] { "car01" }, world.Refresh().Packs.Select(p => p.Id));
        }

        [Fact]
        public void Credentials_are_saved_and_read_back_from_the_credentials_file()
        {
            using var world = new WorkshopWorld();
            world.Start();

            new WorkshopCredentials { Token = "abcdef123456", UseBranchAndPullRequest = true }.Save(WorkshopPaths.CredentialsPath);

            WorkshopCredentials loaded = WorkshopCredentials.Load(DataFile(world, WorkshopCredentials.FileName));
            Assert.Equal("abcdef123456", loaded.Token);
            Assert.True(loaded.UseBranchAndPullRequest);
            Assert.Equal("已填 ab…56（12 字符）", loaded.DescribeToken());
        }
    }
}
