using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GiteeServer;
using Innovation.Workshop;
using Innovation.Workshop.Core;
using Microsoft.AspNetCore.Builder;
using UnityEngine;

namespace Innovation.Tests.Workshop
{
    /// <summary>
    /// The program started on a fresh data folder whose mirror.json points the workshop at a
    /// repository of the Gitee replacement (started here on a free port, with the token below),
    /// and a stand-in for the workshop window: a behaviour whose StartCoroutine is the client's
    /// pump and whose Update starts each call, as the window's buttons do.
    /// </summary>
    internal sealed class WorkshopWorld : IDisposable
    {
        public const string Owner = "bp-workshop";
        public const string RepoName = "addons";
        /// <summary>WorkshopUI.BuiltInGiteeToken: the window puts it before the saved credentials.</summary>
        public const string Token = "YOUR_GITEE_TOKEN";
        public const string RawRoot = "https://gitee.com/" + Owner + "/" + RepoName + "/raw/master/";

        public readonly string Root = HostRun.NewDataDir();
        public readonly string Data = HostRun.NewDataDir();
        public readonly StringWriter ServerLog = new StringWriter();
        public readonly StringBuilder Log = new StringBuilder();
        public string Url { get; private set; }
        public string Master => Path.Combine(Root, "repos", Owner, RepoName, "master");
        private readonly List<string> m_entries = new List<string>();
        private WebApplication m_app;
        private Window m_window;

        private sealed class Window : MonoBehaviour
        {
            public Action Pending;

            private void Update()
            {
                Action pending = Pending;
                Pending = null;
                pending?.Invoke();
            }
        }

        /// <summary>The repository's index with these packs, the server, and the program started with the client initialised.</summary>
        public WorkshopWorld Start(params string[] packEntries)
        {
            StartServer(packEntries);
            HostRun.Run("quit\n", out _, "--data", Data, "--host-map", HostMap);
            Initialize();
            return this;
        }

        /// <summary>The repository's index with these packs, the server, and the data folder's mirror.json pointing at it.</summary>
        public WorkshopWorld StartServer(params string[] packEntries)
        {
            SetEntries(packEntries);
            m_app = GiteeApp.Build(Root, "http://127.0.0.1:0", TextWriter.Synchronized(ServerLog), new[] { Token });
            m_app.StartAsync().Wait();
            Url = m_app.Urls.First();
            File.WriteAllText(Path.Combine(Data, "mirror.json"), "{\"schema\":1,\"giteeRoot\":\"" + RawRoot + "\"}");
            return this;
        }

        public string HostMap => "gitee.com=" + Url;

        public void StopServer()
        {
            m_app.StopAsync().Wait();
            m_app.DisposeAsync().AsTask().Wait();
        }

        /// <summary>As the window does on opening: the client on a fresh pump, the switches as a new session has them.</summary>
        public void Initialize()
        {
            WorkshopClient.Reset();
            WorkshopClient.HttpTransport = null;
            WorkshopConfig.UseScriptPacks = false;
            WorkshopClient.Log = line => Log.AppendLine(line);
            m_window = new GameObject("WorkshopWindow").AddComponent<Window>();
            if (!WorkshopClient.Initialize(m_window.StartCoroutine)) throw new InvalidOperationException(Log.ToString());
            Frames(1);
        }

        /// <summary>Starts the call from the window's Update and runs frames in real time until it ends (20 s at most).</summary>
        public T Call<T>(Func<Task<T>> call)
        {
            Task<T> task = null;
            m_window.Pending = () => task = call();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while ((task == null || !task.IsCompleted) && clock.Elapsed.TotalSeconds < 20)
            {
                Thread.Sleep(5);
                Frames(1);
            }
            Frames(1);
            return task.GetAwaiter().GetResult();
        }

        public void Frames(int count)
        {
            Log.Append(HostRun.Frames(count));
        }

        public WorkshopIndex Refresh()
        {
            WorkshopIndexLoadResult result = Call(() => WorkshopClient.RefreshIndexAsync());
            if (!result.Success) throw new InvalidOperationException(string.Join("; ", result.Errors));
            return result.Index;
        }

        public static WorkshopPackInfo Find(WorkshopIndex index, string id) => index.DeduplicatedById().Single(p => p.Id == id);

        // ------------------------------------------------------------ the repository

        /// <summary>Adds an add-on package to packs/ and returns its index entry (relative url, its sha256 and size).</summary>
        public string AddPack(string id, string version, string extraFields = "", params (string kind, string path, string text)[] resources)
        {
            byte[] zip = Package(id, version, resources);
            Directory.CreateDirectory(Path.Combine(Master, "packs"));
            File.WriteAllBytes(Path.Combine(Master, "packs", id + "-" + version + ".zip"), zip);
            return "{\"id\":\"" + id + "\",\"name\":\"" + id + " 包\",\"author\":\"tester\",\"version\":\"" + version + "\",\"url\":\"packs/" + id + "-" + version
                + ".zip\",\"sha256\":\"" + Convert.ToHexStringLower(SHA256.HashData(zip)) + "\",\"size\":" + zip.Length + extraFields + "}";
        }

        public void SetEntries(params string[] entries)
        {
            m_entries.Clear();
            m_entries.AddRange(entries);
            WriteIndex();
        }

        private void WriteIndex()
        {
            Directory.CreateDirectory(Master);
            File.WriteAllText(Path.Combine(Master, "index.json"),
                "{\"schema\":1,\"baseUrl\":\"" + RawRoot + "\",\"packs\":[" + string.Join(",", m_entries) + "]}");
        }

        public string RepoFile(string path) => Path.Combine(Master, path);

        public static byte[] Package(string id, string version, params (string kind, string path, string text)[] resources)
        {
            string list = string.Join(",", resources.Select(r => "{\"Kind\":\"" + r.kind + "\",\"Name\":\"" + Path.GetFileNameWithoutExtension(r.path) + "\",\"Path\":\"" + r.path + "\"}"));
            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                Write(zip, "package.json", "{\"ID\":\"" + id + "\",\"Name\":\"" + id + "\",\"Version\":\"" + version + "\",\"Resources\":[" + list + "]}");
                foreach (var r in resources) Write(zip, r.path, r.text);
            }
            return stream.ToArray();
        }

        private static void Write(ZipArchive zip, string path, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(path).Open());
            writer.Write(text);
        }

        public void Dispose()
        {
            WorkshopClient.Log = null;
            WorkshopClient.InstallProgress = null;
            WorkshopConfig.UseScriptPacks = false;
            try { StopServer(); } catch (ObjectDisposedException) { }
            Environment.SetEnvironmentVariable("UNITY_HOST_MAP", null);
        }
    }
}
