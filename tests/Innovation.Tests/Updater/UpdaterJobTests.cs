/*
 * Runs the program through HostRun with the Gitee host mapped to a ReleaseServer and follows the
 * update flow through View.State and the printed INUpdateUI tree. The tests cover the start-up
 * check and its prompt, no newer release, an unreachable server, cancel, and install after
 * confirm. Install means resume the download, verify its hash, launch the update script through
 * PowerShell and request quit. ReleaseServer's static members are imported, so Start, Boot, Until,
 * View and Window are used unqualified.
 */
using System;
using System.IO;
using System.Linq;
using Innovation.Updater;
using UnityEngine;
using Xunit;
using static Innovation.Tests.Updater.ReleaseServer;

namespace Innovation.Tests.Updater
{
    /// <summary>The updater's jobs, from the program's start, against the Gitee replacement.</summary>
    public class UpdaterJobTests
    {
        /// <summary>
        /// Host command that clicks the confirm button of the update window's modal.
        /// </summary>
        private const string Confirm = "click INUpdateUI/INUpdateWindow/ModalWindow/Confirm";

        [Fact]
        public void Check_at_start_opens_the_prompt_with_version_size_and_notes()
        {
            using ReleaseServer server = Start();
            string data = server.Boot();
            Until(() => View.State != UpdateState.Checking);

            string window = Window();
            Assert.Contains("Title [TextMeshProUGUI] \"发现新版本 1.2.0\"", window);
            // The 300000-byte package is shown as 0.3 MB, followed by the manifest notes on their
            // own line.
            Assert.Contains("当前版本 1.0.0 → 1.2.0\\n需要下载完整安装包（0.3 MB）\\n修复存档读取", window);
            Assert.Contains("\"下载并更新\"", window);
            // A successful check writes the cache file under the data directory's Updates folder.
            Assert.True(File.Exists(Path.Combine(data, "Updates", UpdateCache.FileName)));
        }

        [Fact]
        public void With_no_newer_release_the_window_stays_closed()
        {
            using ReleaseServer server = Start();
            // The local version equals the remote 1.2.0, so there is nothing newer to offer.
            server.Boot("1.2.0");
            Until(() => View.State != UpdateState.Checking);

            Assert.Equal(UpdateState.Idle, View.State);
            Assert.Equal("已是最新版本", View.Message);
            Assert.DoesNotContain("ModalWindow", Window());
        }

        [Fact]
        public void A_server_that_is_down_leaves_the_check_failed_and_the_window_closed()
        {
            // The server is disposed at once, so its URL refuses connections while HostMap still
            // points there; no using is needed.
            ReleaseServer server = Start();
            server.Dispose();
            string data = Boot(server.HostMap, "1.0.0");
            string log = Until(() => View.State != UpdateState.Checking);

            Assert.Equal(UpdateState.Idle, View.State);
            Assert.Contains("检查更新失败", log);
            Assert.DoesNotContain("ModalWindow", Window());
            // A failed check writes no cache file.
            Assert.False(File.Exists(Path.Combine(data, "Updates", UpdateCache.FileName)));
        }

        [Fact]
        public void Cancel_closes_the_window()
        {
            using ReleaseServer server = Start();
            server.Boot();
            Until(() => View.State == UpdateState.Prompt);

            Host.Commands.Run("click INUpdateUI/INUpdateWindow/ModalWindow/Cancel");

            Assert.Equal(UpdateState.Idle, View.State);
            Assert.DoesNotContain("ModalWindow", Window());
        }

        [Fact]
        public void Install_resumes_the_part_verifies_and_hands_over_to_the_update_script_then_quits()
        {
            using ReleaseServer server = Start();
            string data = HostRun.NewDataDir();
            string downloads = Path.Combine(data, "Updates", "Downloads");
            Directory.CreateDirectory(downloads);
            // The first 100000 package bytes are saved as the .part, so the download must resume
            // with "Range bytes=100000-".
            File.WriteAllBytes(Path.Combine(downloads, AssetName + ".part"), server.Package.Take(100000).ToArray());
            string bin = HostRun.NewDataDir();
            string argsFile = Path.Combine(bin, "args.txt");
            string fake = Path.Combine(bin, "powershell.exe");
            // A shell script named powershell.exe writes each argument it receives on its own line
            // to args.txt; outside Windows it is made executable so it can run.
            File.WriteAllText(fake, "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + argsFile + "'\n");
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }

            // PATH holds only this folder during the run, so the program's powershell.exe lookup
            // finds this script.
            WithPath(bin, delegate
            {
                server.Boot(dataDir: data);
                Until(() => View.State == UpdateState.Prompt);
                Host.Commands.Run(Confirm);
                Until(() => Player.QuitRequested);
            });
            // The script may finish after quit is requested, so frames keep running until its args
            // file appears.
            Until(() => File.Exists(argsFile));

            Assert.Equal(UpdateState.Ready, View.State);
            Assert.Contains("(Range bytes=100000-) -> 206", server.Log.ToString());
            Assert.Equal(server.Package, File.ReadAllBytes(UpdatePaths.DownloadPath(AssetName)));
            Assert.Contains("Expand-Archive", File.ReadAllText(UpdatePaths.UpdaterScriptPath));
            string[] args = File.ReadAllLines(argsFile);
            // Each switch's value is the argument right after it in the recorded list.
            Assert.Equal(UpdatePaths.UpdaterScriptPath, args[Array.IndexOf(args, "-File") + 1]);
            // The host runs inside this test process, so the process id the updater waits on is
            // this process's own id.
            Assert.Equal(Environment.ProcessId.ToString(), args[Array.IndexOf(args, "-ProcessId") + 1]);
            Assert.Equal(UpdatePaths.DownloadPath(AssetName), args[Array.IndexOf(args, "-PackageZip") + 1]);
        }

        [Fact]
        public void Install_without_PowerShell_fails_cleanly()
        {
            using ReleaseServer server = Start();
            // PATH is a new empty folder, so no powershell.exe can be found and launching the
            // updater fails.
            WithPath(HostRun.NewDataDir(), delegate
            {
                server.Boot();
                Until(() => View.State == UpdateState.Prompt);
                Host.Commands.Run(Confirm);
                Until(() => View.State == UpdateState.Failed);
            });

            Assert.StartsWith("启动更新器失败", View.Message);
            Assert.False(Player.QuitRequested);
            Assert.Contains("\"重试\"", Window());
        }

        [Fact]
        public void A_package_whose_hash_differs_fails_verification_and_offers_retry()
        {
            using ReleaseServer server = Start(new string('0', 64));
            server.Boot();
            Until(() => View.State == UpdateState.Prompt);
            Host.Commands.Run(Confirm);
            Until(() => View.State == UpdateState.Failed);

            string window = Window();
            // The expected hash is shown as its first 12 characters followed by an ellipsis.
            Assert.Contains("安装包校验失败：期望 000000000000…", window);
            Assert.Contains("\"重试\"", window);
            // A package that fails verification is not left at its final download path.
            Assert.False(File.Exists(UpdatePaths.DownloadPath(AssetName)));
        }

        /// <summary>
        /// Sets PATH for the duration of run and restores the old value in finally, even if run
        /// throws.
        /// </summary>
        private static void WithPath(string path, Action run)
        {
            string old = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", path);
            try
            {
                run();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", old);
            }
        }
    }
}
