// Replacement for the Gitee service (API v5: releases and their downloads, repositories, pull
// requests, raw files) on this machine: an ASP.NET Core app that serves what it finds under a root
// folder. Each part of the API maps its routes in its own file (Releases.cs, Repos.cs); a new part
// adds its Map call in GiteeApp.Build. The server accepts the tokens it is started with.
//   dotnet run --project stubs/GiteeServer -- --root DIR --url http://127.0.0.1:5080 [--token T]...
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GiteeServer
{
    public static class GiteeApp
    {
        /// <summary>The app on that root folder and URL (port 0 takes a free one), accepting those tokens; each request is printed to log when given.</summary>
        public static WebApplication Build(string root, string url, TextWriter log = null, ICollection<string> tokens = null)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            app.Urls.Add(url);
            if (log != null)
            {
                app.Use(async (HttpContext context, Func<Task> next) =>
                {
                    await next();
                    string range = context.Request.Headers.Range;
                    log.WriteLine(context.Request.Method + " " + context.Request.Path + context.Request.QueryString
                        + (string.IsNullOrEmpty(range) ? "" : " (Range " + range + ")") + " -> " + context.Response.StatusCode);
                });
            }
            Releases.Map(app, Path.GetFullPath(root));
            Repos.Map(app, Path.GetFullPath(root), tokens ?? new string[0]);
            return app;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = null, url = "http://127.0.0.1:5080";
            var tokens = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--root": root = args[i + 1]; break;
                    case "--url": url = args[i + 1]; break;
                    case "--token": tokens.Add(args[i + 1]); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            if (root == null)
            {
                Console.Error.WriteLine("usage: GiteeServer --root DIR [--url http://127.0.0.1:PORT] [--token TOKEN]...");
                return 2;
            }
            WebApplication app = GiteeApp.Build(root, url, Console.Out, tokens);
            app.Start();
            Console.WriteLine("Gitee replacement on " + string.Join(", ", app.Urls) + ", root " + Path.GetFullPath(root));
            app.WaitForShutdown();
            return 0;
        }
    }
}
