using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using GiteeServer;
using Innovation.Updater;
using Microsoft.AspNetCore.Builder;
using UnityEngine;

namespace Innovation.Tests.Updater
{
    /// <summary>
    /// The Gitee replacement on a free 127.0.0.1 port, over a release folder made for the test:
    /// BPIR-{version} with a package and its update-manifest.json.
    /// </summary>
    internal sealed class ReleaseServer : IDisposable
    {
        public readonly byte[] Package = RandomNumberGenerator.GetBytes(300000);
        public readonly StringWriter Log = new StringWriter();
        public string Url { get; private set; }
        private WebApplication m_app;

        public const string AssetName = "BPIR-1.2.0-win64.zip";

        public static ReleaseServer Start(string sha256 = null)
        {
            var server = new ReleaseServer();
            string root = HostRun.NewDataDir();
            string release = Path.Combine(root, "releases", UpdateConfig.Owner, UpdateConfig.Repo, "BPIR-1.2.0");
            Directory.CreateDirectory(release);
            File.WriteAllBytes(Path.Combine(release, AssetName), server.Package);
            sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(server.Package));
            File.WriteAllText(Path.Combine(release, UpdateManifest.FileName),
                "{\"schema\":1,\"product\":\"BPIR\",\"version\":\"1.2.0\",\"notes\":\"修复存档读取\",\"platforms\":{\"windows-x64\":" +
                "{\"assetName\":\"" + AssetName + "\",\"size\":" + server.Package.Length + ",\"sha256\":\"" + sha256 + "\"}}}");
            server.m_app = GiteeApp.Build(root, "http://127.0.0.1:0", TextWriter.Synchronized(server.Log));
            server.m_app.StartAsync().Wait();
            server.Url = server.m_app.Urls.First();
            return server;
        }

        public string HostMap => "gitee.com=" + Url;

        /// <summary>Starts the program as the game does, with that version and the Gitee host sent here.</summary>
        public string Boot(string version = "1.0.0", string dataDir = null)
        {
            return Boot(HostMap, version, dataDir);
        }

        public static string Boot(string hostMap, string version, string dataDir = null)
        {
            dataDir = dataDir ?? HostRun.NewDataDir();
            HostRun.Run("quit\n", out _, "--data", dataDir, "--version", version, "--host-map", hostMap);
            return dataDir;
        }

        /// <summary>Runs frames in real time until the condition holds (15 s at most), then one more for the window to follow; returns what was logged.</summary>
        public static string Until(Func<bool> done)
        {
            string log = "";
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 15)
            {
                Thread.Sleep(10);
                log += HostRun.Frames(1);
            }
            return log + HostRun.Frames(1);
        }

        public static UpdateView View => UpdateManager.Instance.View;

        public static string Window()
        {
            return Host.Tree.Print("INUpdateUI");
        }

        public void Dispose()
        {
            m_app.StopAsync().Wait();
            m_app.DisposeAsync().AsTask().Wait();
            Environment.SetEnvironmentVariable("UNITY_HOST_MAP", null);
            Environment.SetEnvironmentVariable("UNITY_APP_VERSION", null);
        }
    }
}
