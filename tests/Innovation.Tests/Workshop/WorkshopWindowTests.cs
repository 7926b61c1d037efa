/*
 * Runs the host with a typed command script and checks its text output and the files it leaves.
 * `workshop` opens the window, `until` waits for text to appear, `tree` prints a UI subtree as
 * name, components and text, and click, type, submit and key act on nodes named by path. Each Run
 * resets the client's static state first, so several runs in one test behave like separate
 * launches sharing the same data folder and served repository. Serve builds a repository of four
 * packs whose kinds (add-on, save, script, bad hash) cover the install paths.
 */
using System.IO;
using Xunit;

namespace Innovation.Tests.Workshop
{
    /// <summary>The workshop window's jobs, from the host: `workshop` opens it, `click`, `type`, `submit`, `key` drive it, `tree` reads it.</summary>
    public class WorkshopWindowTests
    {
        private const string Panel = "WorkshopUI/Canvas/WorkshopRoot/Panel";
        private const string Search = Panel + "/Toolbar/Search";
        private const string Rows = Panel + "/Viewport/Content";
        private const string Status = Panel + "/Footer/Status";
        private const string Confirm = "WorkshopUI/Canvas/WorkshopRoot/Confirm";
        private const string Message = "WorkshopUI/Canvas/WorkshopRoot/Message";
        private const string Form = Panel + "/Publish/PublishViewport/PublishContent";
        private const string Upload = Panel + "/Publish/PublishActions/Upload";
        /// <summary>The detail page's cover has loaded (its hint is cleared).</summary>
        private const string CoverShown = "until CoverHint [TextMeshProUGUI, LayoutElement] \"\"\n";
        /// <summary>
        /// Waits for the info bar's index source line, which appears once the index has loaded.
        /// </summary>
        private const string Open = "workshop\nuntil Index source\n";

        /// <summary>A repository with an add-on, a save pack, a script pack and one whose hash is wrong.</summary>
        private static WorkshopWorld Serve()
        {
            var world = new WorkshopWorld();
            Directory.CreateDirectory(world.Master);
            // A blank 8×4 PNG serves as both the cover and the avatar image of car01.
            File.WriteAllBytes(world.RepoFile("cover.png"), UnityEngine.ImageConversion.EncodeToPNG(new UnityEngine.Texture2D(8, 4)));
            string images = ",\"coverUrl\":\"" + WorkshopWorld.RawRoot + "cover.png\",\"avatarUrl\":\"" + WorkshopWorld.RawRoot + "cover.png\"";
            world.StartServer(
                world.AddPack("tools", "1.0.0", ",\"tags\":[\"kit\"],\"contentType\":\"addon\"", ("TextAsset", "content/a.txt", "a")),
                world.AddPack("car01", "1.0.0", ",\"tags\":[\"kit\",\"car\"],\"contentType\":\"save\",\"bpVersion\":\"bple\"" + images, ("TextAsset", "content/car01.contraption", "WoodenFrame,0,0\n")),
                world.AddPack("scripted", "0.3.0", ",\"requiresScript\":true", ("Script", "scripts/run.cs", "1")),
                System.Text.RegularExpressions.Regex.Replace(world.AddPack("broken", "1.0.0", ",\"contentType\":\"addon\""), "[0-9a-f]{64}", new string('0', 64)));
            return world;
        }

        /// <summary>Each run is a new process: the client starts uninitialised, with no upload transport.</summary>
        private static string Run(WorkshopWorld world, string commands)
        {
            // The client is static, so it is reset and its transport cleared to start each run
            // uninitialised.
            Innovation.Workshop.WorkshopClient.Reset();
            Innovation.Workshop.WorkshopClient.HttpTransport = null;
            // quit is appended so the host exits after the script; --data points at the world's
            // data folder.
            HostRun.Run(commands + "quit\n", out string output, "--data", world.Data, "--host-map", world.HostMap);
            return output;
        }

        /// <summary>
        /// Typing alone does not search; the submit applies it.
        /// </summary>
        private static string Find(string id) => "type " + Search + " " + id + "\nsubmit " + Search + "\n";

        [Fact]
        public void Open_shows_the_index_refresh_reloads_and_a_down_server_shows_the_cache()
        {
            using WorkshopWorld world = Serve();
            // The list holds every pack, including broken, and the info bar names the remote URL
            // that answered.
            string opened = Run(world, Open + "tree " + Rows + "\ntree " + Panel + "/InfoBar\n");
            Assert.Contains("Title [TextMeshProUGUI] \"tools 包  v1.0.0\"", opened);
            Assert.Contains("Title [TextMeshProUGUI] \"broken 包  v1.0.0\"", opened);
            Assert.Contains("Index source: remote · " + WorkshopWorld.RawRoot + "index.json", opened);

            world.StopServer();
            // Refresh with the server stopped waits for the local cache source, and the cached
            // list still holds car01.
            string cached = Run(world, Open + "click " + Panel + "/Toolbar/Refresh\nuntil Index source: local cache\ntree " + Panel + "/InfoBar\ntree " + Rows + "\n");
            Assert.Contains("Index source: local cache", cached);
            Assert.Contains("\"car01 包  v1.0.0\"", cached);
        }

        [Fact]
        public void Search_tag_sort_type_and_variant_each_narrow_or_order_the_list()
        {
            using WorkshopWorld world = Serve();
            string toolbar = Panel + "/Toolbar/";
            // Search car and clear it, cycle the tag button three times, sort once, step the type
            // filter four times, then the variant filter once.
            string output = Run(world, Open
                + Find("car") + "tree " + toolbar + "Count\n" + Find("")
                + "click " + toolbar + "Tag\ntree " + toolbar + "Count\ntree " + toolbar + "Tag\n"
                + "click " + toolbar + "Tag\nclick " + toolbar + "Tag\ntree " + toolbar + "Tag\n"
                + "click " + toolbar + "Sort\ntree " + Rows + "/Pack#1/Title\n"
                + "click " + toolbar + "TypeFilter\ntree " + toolbar + "TypeFilter\nclick " + toolbar + "TypeFilter\nclick " + toolbar + "TypeFilter\nclick " + toolbar + "TypeFilter\n"
                + "click " + toolbar + "BpFilter\ntree " + toolbar + "Count\ntree " + toolbar + "BpFilter\n");

            // "car" leaves one of the four packs.
            Assert.Contains("Count [TextMeshProUGUI] \"showing 1 / 4\"", output);
            // The tag button goes through the tags, most frequent first, then back to all.
            Assert.Contains("TagLabel [TextMeshProUGUI] \"TAG: kit\"", output);
            // kit is on tools and car01, car only on car01, so the first click picks kit (2 of 4),
            // the second car and the third returns to all.
            Assert.Contains("Count [TextMeshProUGUI] \"showing 2 / 4\"", output);
            Assert.Contains("TagLabel [TextMeshProUGUI] \"TAG: all\"", output);
            Assert.Contains("Title [TextMeshProUGUI] \"broken 包  v1.0.0\"", output);
            Assert.Contains("TypeFilterLabel [TextMeshProUGUI] \"TYPE: saves\"", output);
            Assert.Contains("BpFilterLabel [TextMeshProUGUI] \"VARIANT: BPLE\"", output);
        }

        [Fact]
        public void Details_show_the_pack_its_cover_and_avatar_and_back_returns_to_the_list()
        {
            using WorkshopWorld world = Serve();
            // The row's Detail button opens the page; Back removes the Detail node, hence "not
            // found".
            string output = Run(world, Open + Find("car01") + "click " + Rows + "/Pack/Detail\n" + CoverShown + "tree " + Panel + "/Detail\n"
                + "click " + Panel + "/Detail/DetailHeader/Back\ntree " + Panel + "/Detail\n");

            Assert.Contains("Title [TextMeshProUGUI] \"car01 包\"", output);
            Assert.Contains("Value [TextMeshProUGUI, LayoutElement] \"save pack\"", output);
            // Tags are joined with an ideographic comma.
            Assert.Contains("Value [TextMeshProUGUI, LayoutElement] \"kit、car\"", output);
            Assert.Contains("CoverHint [TextMeshProUGUI, LayoutElement] \"\"", output);
            Assert.Contains("Avatar [RawImage, LayoutElement]", output);
            Assert.Contains("not found: " + Panel + "/Detail", output);
        }

        [Fact]
        public void Install_shows_progress_asks_before_a_script_pack_reports_a_bad_hash_and_marks_installed_packs()
        {
            using WorkshopWorld world = Serve();
            // Installs tools directly with a footer progress bar, refreshes to see the installed
            // tag, cancels the confirm dialog a script pack raises, then installs broken and reads
            // the failure message.
            string output = Run(world, Open
                + Find("tools") + "click " + Rows + "/Pack\ntree " + Panel + "/Footer\nuntil Installed: tools\ntree " + Status + "\n"
                + "click " + Panel + "/Toolbar/Refresh\nuntil INSTALLED v1.0.0\ntree " + Rows + "/Pack/Tags\n"
                + Find("scripted") + "click " + Rows + "/Pack\ntree " + Confirm + "/Box/Title\nclick " + Confirm + "/Box/Cancel\n"
                + Find("broken") + "click " + Rows + "/Pack\nuntil Install failed\ntree " + Message + "\n");

            Assert.Contains("  Progress [Image]", output);
            Assert.Contains("Installed: tools 包", output);
            Assert.True(File.Exists(Path.Combine(world.Data, "Addons", "tools.zip")));
            Assert.Contains("INSTALLED v1.0.0", output);
            Assert.Contains("Title [TextMeshProUGUI] \"Security warning: this package contains scripts\"", output);
            Assert.False(File.Exists(Path.Combine(world.Data, "Addons", "scripted.zip")));
            Assert.Contains("Title [TextMeshProUGUI] \"Install failed：broken 包\"", output);
            Assert.Contains("[HashMismatch]", output);

            // A save pack over the player's own save backs it up once; installing it again keeps that backup.
            Directory.CreateDirectory(Path.Combine(world.Data, "contraptions"));
            File.WriteAllText(Path.Combine(world.Data, "contraptions", "car01"), "mine");
            string car = Open + Find("car01") + "click " + Rows + "/Pack\nuntil Installed: car01\n";
            Run(world, car);
            // By the second run contraptions/car01 holds the pack's save, yet the backup still
            // holds "mine", so it is not overwritten.
            Run(world, car);
            Assert.Equal("mine", File.ReadAllText(Path.Combine(world.Data, "contraptions", "car01.before-workshop.bak")));
        }

        [Fact]
        public void Manage_lists_the_installed_packs_and_uninstalls_keeping_or_deleting_the_save()
        {
            using WorkshopWorld world = Serve();
            string manage = "click " + Panel + "/Toolbar/Managed\nuntil installed 2 item(s)\n";
            string item = Panel + "/Managed/ManagedViewport/ManagedContent/ManagedItems/ManagedItem";
            // Installs car01 and tools, uninstalls item #2 with Accept and the remaining one with
            // Alt; by the end both zips and the car01 save are gone.
            string output = Run(world, Open + Find("car01") + "click " + Rows + "/Pack\nuntil Installed: car01\n" + Find("tools") + "click " + Rows + "/Pack\nuntil Installed: tools\n"
                + manage + "tree " + Panel + "/Managed/ManagedToolbar/ManagedCount\n"
                + "click " + item + "#2/Uninstall\nclick " + Confirm + "/Box/Accept\nuntil installed 1 item(s)\n"
                + "click " + item + "/Uninstall\nclick " + Confirm + "/Box/Alt\nuntil installed 0 item(s)\n");

            Assert.Contains("ManagedCount [TextMeshProUGUI] \"installed 2 item(s)\"", output);
            Assert.False(File.Exists(Path.Combine(world.Data, "Addons", "tools.zip")));
            Assert.False(File.Exists(Path.Combine(world.Data, "Addons", "car01.zip")));
            Assert.False(File.Exists(Path.Combine(world.Data, "contraptions", "car01")));

            // A level name typed in the bottom field is the save that goes.
            File.WriteAllText(Path.Combine(world.Data, "contraptions", "mycar"), "WoodenFrame,0,0\n");
            // With only tools installed, the Alt choice removes the save named in ManagedLevel,
            // here mycar.
            Run(world, Open + Find("tools") + "click " + Rows + "/Pack\nuntil Installed: tools\nclick " + Panel + "/Toolbar/Managed\nuntil installed 1 item(s)\n"
                + "type " + Panel + "/Managed/ManagedBottom/ManagedLevel mycar\nclick " + item + "/Uninstall\nclick " + Confirm + "/Box/Alt\nuntil installed 0 item(s)\n");
            Assert.False(File.Exists(Path.Combine(world.Data, "contraptions", "mycar")));
        }

        [Fact]
        public void Publish_refuses_a_bad_form_with_its_reason_and_uploads_a_good_one_directly_and_by_pull_request()
        {
            using WorkshopWorld world = Serve();
            string field = Form + "/Field#";
            // Selecting tools fills field 1 with its id. Clearing field 1, then version 1.x, then
            // the password "abc" each give their own error; secret1 uploads 1.1.0; version 1.2.0
            // with Toggle#2 goes by pull request to branch workshop/tools-1.2.0.
            string output = Run(world, Open + Find("tools") + "click " + Rows + "/Pack\nuntil Installed: tools\n"
                + "click " + Panel + "/Toolbar/Publish\nuntil Found 1 item(s)\nclick " + Form + "/PublishItems/PublishItem\ntree " + field + "1/Input\n"
                + "type " + field + "1/Input\nclick " + Upload + "\ntree " + Form + "/PublishResult/Body\n"
                + "type " + field + "1/Input tools\ntype " + field + "4/Input 1.x\nclick " + Upload + "\ntree " + Form + "/PublishResult/Body\n"
                + "type " + field + "4/Input 1.1.0\ntype " + field + "6/Input abc\ntype " + field + "7/Input abc\nclick " + Upload + "\ntree " + Form + "/PublishResult/Body\n"
                + "type " + field + "6/Input secret1\ntype " + field + "7/Input secret1\nclick " + Upload + "\nuntil Upload succeeded\ntree " + Form + "/PublishResult/Title\n"
                + "type " + field + "4/Input 1.2.0\nclick " + Form + "/Toggle#2\nclick " + Upload + "\nuntil Branch: workshop/tools-1.2.0\ntree " + Form + "/PublishResult\n");

            Assert.Contains("Input [Image, TMP_InputField] value \"tools\"", output);
            Assert.Contains("ID 非法", output);
            Assert.Contains("版本号非法", output);
            Assert.Contains("下架密码至少 6 个字符", output);
            Assert.Contains("Title [TextMeshProUGUI] \"Upload succeeded\"", output);
            // The direct upload writes tools-1.1.0 into the repository index.
            Assert.Contains("tools-1.1.0", File.ReadAllText(world.RepoFile("index.json")));
            Assert.Contains("Branch: workshop/tools-1.2.0", output);
            // The pull-request upload still writes pack.json into the repository cache.
            Assert.True(File.Exists(world.RepoFile("cache/tools/1.2.0/pack.json")));
        }

        [Fact]
        public void Edit_and_unpublish_succeed_with_the_right_password_and_are_refused_with_a_wrong_one()
        {
            using WorkshopWorld world = Serve();
            string field = Form + "/Field#";
            string edit = Panel + "/Edit";
            string password = Confirm + "/Box/PasswordRow/Password";
            // Published without remembering the shortcut, so each change asks for the password.
            Run(world, Open + Find("tools") + "click " + Rows + "/Pack\nuntil Installed: tools\n"
                + "click " + Panel + "/Toolbar/Publish\nuntil Found 1 item(s)\nclick " + Form + "/PublishItems/PublishItem\n"
                + "type " + field + "4/Input 1.1.0\ntype " + field + "6/Input secret1\ntype " + field + "7/Input secret1\nclick " + Form + "/Toggle#1\nclick " + Upload + "\nuntil Upload succeeded\n");
            // Opens Edit for tools, types a new display name into field 1 and saves, which raises
            // the password dialog.
            string openEdit = Open + Find("tools") + "click " + Rows + "/Pack/Detail\nclick " + Panel + "/Detail/DetailActions/EditInfo\n"
                + "type " + edit + "/EditForm/Field#1/Input Tools Deluxe\nclick " + edit + "/SaveEdit\n";

            string wrong = Run(world, openEdit + "type " + password + " wrongpass\nclick " + Confirm + "/Box/Accept\nuntil Save failed: \n");
            Assert.Contains("下架密码不正确", wrong);
            // After the wrong password pack.json is unchanged; the right one writes the new name.
            Assert.DoesNotContain("Tools Deluxe", File.ReadAllText(world.RepoFile("cache/tools/1.1.0/pack.json")));
            Run(world, openEdit + "type " + password + " secret1\nclick " + Confirm + "/Box/Accept\nuntil 编辑信息成功\n");
            Assert.Contains("Tools Deluxe", File.ReadAllText(world.RepoFile("cache/tools/1.1.0/pack.json")));

            // Unpublish works on the version typed into the publish form, here 1.1.0.
            string unpublish = Open + "click " + Panel + "/Toolbar/Publish\nuntil Found 1 item(s)\nclick " + Form + "/PublishItems/PublishItem\ntype " + field + "4/Input 1.1.0\n"
                + "click " + Panel + "/Publish/PublishActions/Unpublish\n";
            Run(world, unpublish + "type " + password + " wrongpass\nclick " + Confirm + "/Box/Accept\nuntil Unpublish failed: \n");
            // A wrong password leaves pack.json; the right one removes it.
            Assert.True(File.Exists(world.RepoFile("cache/tools/1.1.0/pack.json")));
            Run(world, unpublish + "type " + password + " secret1\nclick " + Confirm + "/Box/Accept\nuntil Unpublished: \n");
            Assert.False(File.Exists(world.RepoFile("cache/tools/1.1.0/pack.json")));
        }

        [Fact]
        public void A_shortcut_remembered_at_upload_unpublishes_without_the_password()
        {
            using WorkshopWorld world = Serve();
            string field = Form + "/Field#";
            // Toggle#1 is not clicked here, unlike the previous test; Substring drops the leading
            // Open so the steps can follow the install in the same run.
            string publish = Open + "click " + Panel + "/Toolbar/Publish\nuntil Found 1 item(s)\nclick " + Form + "/PublishItems/PublishItem\ntype " + field + "4/Input 1.1.0\n";
            Run(world, Open + Find("tools") + "click " + Rows + "/Pack\nuntil Installed: tools\n"
                + publish.Substring(Open.Length) + "type " + field + "6/Input secret1\ntype " + field + "7/Input secret1\nclick " + Upload + "\nuntil Upload succeeded\n");
            Assert.True(File.Exists(world.RepoFile("cache/tools/1.1.0/pack.json")));

            // No password is typed: the output reports the shortcut allowed the unpublish.
            string output = Run(world, publish + "click " + Panel + "/Publish/PublishActions/Unpublish\nuntil Unpublished: \n");
            Assert.Contains("快捷密码放行：True", output);
            Assert.False(File.Exists(world.RepoFile("cache/tools/1.1.0/pack.json")));
        }

        [Fact]
        public void The_profile_is_saved_and_read_back_on_reopening()
        {
            using WorkshopWorld world = Serve();
            string profile = Panel + "/Profile/ProfileForm/Field#";
            string avatar = Path.Combine(world.Data, "face.png");
            File.WriteAllBytes(avatar, UnityEngine.ImageConversion.EncodeToPNG(new UnityEngine.Texture2D(4, 4)));
            // Fields 1 to 4 are name, avatar file, shortcut password and developer password.
            Run(world, Open + "click " + Panel + "/Toolbar/Profile\ntype " + profile + "1/Input Alice\ntype " + profile + "2/Input " + avatar + "\n"
                + "type " + profile + "3/Input shortcut1\ntype " + profile + "4/Input devpass1\nclick " + Panel + "/Profile/SaveProfile\n");

            string reopened = Run(world, Open + "click " + Panel + "/Toolbar/Profile\ntree " + Panel + "/Profile/ProfileForm\n");
            Assert.Contains("value \"Alice\"", reopened);
            // The avatar is copied to Workshop/avatar.png, and that path is what reopening shows.
            Assert.Contains("value \"" + Path.Combine(world.Data, "Workshop", "avatar.png") + "\"", reopened);
            // The shortcut is masked with one star per character: "shortcut1" has nine.
            Assert.Contains("value \"*********\"", reopened);
            // The developer id shown is the one derived from the developer password.
            Assert.Contains("Developer ID: " + Innovation.Workshop.Identity.WorkshopDeveloperId.FromPassword("devpass1"), reopened);
        }

        [Fact]
        public void Escape_closes_one_layer_at_a_time()
        {
            using WorkshopWorld world = Serve();
            // With the detail page of the first row and then the profile open, each Escape closes
            // only the top layer: profile, then detail, then the window.
            string output = Run(world, Open + "click " + Rows + "/Pack/Detail\nclick " + Panel + "/Toolbar/Profile\n"
                + "key Escape\ntree " + Panel + "/Profile\ntree " + Panel + "/Detail/DetailHeader/Title\n"
                + "key Escape\ntree " + Panel + "/Detail\ntree " + Panel + "/Toolbar/Count\n"
                + "key Escape\ntree WorkshopUI/Canvas/WorkshopRoot\n");

            Assert.Contains("not found: " + Panel + "/Profile", output);
            Assert.Contains("Title [TextMeshProUGUI] \"tools 包\"", output);
            Assert.Contains("not found: " + Panel + "/Detail", output);
            Assert.Contains("Count [TextMeshProUGUI] \"4 packs\"", output);
            Assert.Contains("not found: WorkshopUI/Canvas/WorkshopRoot", output);
        }

        [Fact]
        public void The_view_filter_shows_my_uploads_by_record_or_developer_id_and_my_downloads_by_installed_state()
        {
            using WorkshopWorld world = Serve();
            Directory.CreateDirectory(Path.Combine(world.Data, "Workshop"));
            // mine.json records car01 1.0.0 as the player's upload.
            File.WriteAllText(Path.Combine(world.Data, "Workshop", "mine.json"), "{\"car01\":\"1.0.0\"}");
            string view = "click " + Panel + "/Toolbar/ViewFilter\n";
            // Installs tools, clears the search and refreshes, then clicks the view filter twice
            // with a tree dump after each.
            string output = Run(world, Open + Find("tools") + "click " + Rows + "/Pack\nuntil Installed: tools\n" + Find("")
                + "click " + Panel + "/Toolbar/Refresh\nuntil INSTALLED v1.0.0\n"
                + view + "tree " + Rows + "\n" + view + "tree " + Rows + "\n");

            // The output echoes each tree command, so piece 1 is the first view (my uploads: car01
            // only) and piece 2 the second (my downloads: tools only).
            string[] views = output.Split("> tree " + Rows);
            Assert.Contains("car01 包", views[1]);
            Assert.DoesNotContain("tools 包", views[1]);
            Assert.Contains("tools 包", views[2]);
            Assert.DoesNotContain("car01 包", views[2]);
        }
    }
}
