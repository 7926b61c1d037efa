/*
 * Runs UpdateDownloader.Download as a coroutine, starting from an existing .part file, and checks
 * how it handles each kind of server reply. The server is either ReleaseServer or a bare ASP.NET
 * app that ignores Range. The Download helper pumps frames until the done or error callback fires,
 * asserts success, and returns the attempt numbers passed to the retry callback. Each test then
 * compares the final file, the server log and those retries for a 206, a 416 or a 200 reply.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Innovation.Updater;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UnityEngine;
using Xunit;

namespace Innovation.Tests.Updater
{
    /// <summary>Resuming a .part: what the downloader does with a 206, a 416 and a 200 reply.</summary>
    public class UpdateDownloaderTests
    {
        /// <summary>
        /// An empty MonoBehaviour whose only use is to host StartCoroutine on a new GameObject.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
        }

        private static readonly byte[] Junk = Enumerable.Repeat((byte)0xFF, 1000).ToArray();

        /// <summary>
        /// The final path is the part path without its ".part" suffix, e.g.
        /// "BPIR-1.2.0-win64.zip.part" gives "BPIR-1.2.0-win64.zip". The done callback must report
        /// exactly that path, and no error may have been raised.
        /// </summary>
        private static List<int> Download(string url, string part, long expectedSize, out string final)
        {
            Player.Reset();
            var retries = new List<int>();
            string done = null, error = null;
            final = part.Substring(0, part.Length - ".part".Length);
            // Arguments in order: URL, part path, final path, expected size, 30, null, then the
            // done, error and retry callbacks; the retry callback is the list's Add, so each
            // reported int is recorded.
            new GameObject("runner").AddComponent<Runner>().StartCoroutine(UpdateDownloader.Download(url, part, final, expectedSize, 30,
                null, delegate(string path) { done = path; }, delegate(string message) { error = message; }, retries.Add));
            // Until gives up after 15 seconds, so a download that never calls back fails on the
            // asserts below rather than hanging.
            ReleaseServer.Until(() => done != null || error != null);
            Assert.Null(error);
            Assert.Equal(final, done);
            return retries;
        }

        private static string PartWith(byte[] bytes)
        {
            // Each part sits in a fresh data directory, so tests never see one another's files.
            string part = Path.Combine(HostRun.NewDataDir(), ReleaseServer.AssetName + ".part");
            File.WriteAllBytes(part, bytes);
            return part;
        }

        private static string AssetUrl(ReleaseServer server)
        {
            // This URL mirrors the releases/owner/repo/BPIR-1.2.0 folder that ReleaseServer.Start
            // lays out on disk.
            return server.Url + "/" + UpdateConfig.Owner + "/" + UpdateConfig.Repo + "/releases/download/BPIR-1.2.0/" + ReleaseServer.AssetName;
        }

        [Fact]
        public void A_206_reply_appends_only_the_rest_to_the_part()
        {
            using ReleaseServer server = ReleaseServer.Start();

            // Junk is 1000 bytes, so the request asks from byte 1000; the result is 1000 bytes of
            // 0xFF followed by package bytes 1000 to 299999, 300000 bytes in all.
            List<int> retries = Download(AssetUrl(server), PartWith(Junk), server.Package.Length, out string final);

            // The part's own bytes are kept: only what follows them was asked for.
            Assert.Equal(Junk.Concat(server.Package.Skip(Junk.Length)), File.ReadAllBytes(final));
            Assert.Contains("(Range bytes=1000-) -> 206", server.Log.ToString());
            Assert.Empty(retries);
        }

        [Fact]
        public void A_416_reply_drops_the_part_and_starts_again_from_zero()
        {
            using ReleaseServer server = ReleaseServer.Start();
            // The part is as long as the 300000-byte package, so a resume asks for
            // "bytes=300000-", which lies past the end.
            string part = PartWith(Enumerable.Repeat((byte)0xFF, server.Package.Length).ToArray());

            // Size unknown: the part cannot be seen as complete, and asking past the end gets 416.
            List<int> retries = Download(AssetUrl(server), part, 0, out string final);

            Assert.Equal(server.Package, File.ReadAllBytes(final));
            Assert.Contains(" -> 416", server.Log.ToString());
            // Exactly one retry is reported, numbered 2, the attempt that starts again from zero.
            Assert.Equal(new[] { 2 }, retries);
        }

        [Fact]
        public async Task A_200_reply_to_a_range_request_drops_the_part_and_starts_again_from_zero()
        {
            // 50000 bytes cycling through 0 to 255, so any misplaced or doubled bytes would change
            // the content.
            byte[] package = Enumerable.Range(0, 50000).Select(i => (byte)i).ToArray();
            WebApplication app = WebApplication.CreateBuilder().Build();
            app.Urls.Add("http://127.0.0.1:0");
            // A server that ignores Range.
            app.MapGet("/package.zip", () => Results.Bytes(package));
            await app.StartAsync();
            try
            {
                // Size unknown, so only the 200's rejection keeps the whole file from landing after the part.
                List<int> retries = Download(app.Urls.First() + "/package.zip", PartWith(Junk), 0, out string final);

                // The final file equals the package alone, with none of the part's 1000 bytes in
                // front of it.
                Assert.Equal(package, File.ReadAllBytes(final));
                Assert.Equal(new[] { 2 }, retries);
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion above fails.
                await app.StopAsync();
            }
        }
    }
}
