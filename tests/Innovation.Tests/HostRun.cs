using System;
using System.IO;
using UnityEngine;

namespace Innovation.Tests
{
    /// <summary>Runs the host example in-process on a fresh player, with commands on its standard input.</summary>
    internal static class HostRun
    {
        internal static string NewDataDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "innovation-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static int Run(string commands, out string output, params string[] args)
        {
            Player.Reset();
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            var sw = new StringWriter();
            Console.SetIn(new Script(commands, sw));
            Console.SetOut(sw);
            try
            {
                return Host.Program.Main(args);
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                output = sw.ToString();
            }
        }

        /// <summary>
        /// The host's standard input. A line `until TEXT` is the tests' own: frames run in real time
        /// until the scene or the output shows TEXT (a minute at most, else the run fails), so work
        /// on the network is waited for by its result.
        /// </summary>
        private sealed class Script : StringReader
        {
            private readonly StringWriter m_output;

            internal Script(string commands, StringWriter output) : base(commands) { m_output = output; }

            public override string ReadLine()
            {
                string line = base.ReadLine();
                for (; line != null && line.StartsWith("until ", StringComparison.Ordinal); line = base.ReadLine())
                {
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    while (!Shown(line.Substring(6)) && clock.Elapsed.TotalSeconds < 60) Host.Program.Wait(0.05f);
                    if (!Shown(line.Substring(6))) throw new TimeoutException("not shown: " + line.Substring(6));
                }
                return line;
            }

            private bool Shown(string text)
            {
                // Console.Out writes under a lock on itself; the output is read under the same one.
                lock (Console.Out) if (m_output.ToString().Contains(text)) return true;
                return Host.Tree.Print(null).Contains(text);
            }
        }

        /// <summary>Starts the program on that data folder (a new one when null); the player stays up after.</summary>
        internal static string Boot(string dataDir = null)
        {
            dataDir = dataDir ?? NewDataDir();
            Run("quit\n", out _, "--data", dataDir);
            return dataDir;
        }

        /// <summary>Runs frames with the console captured; returns what was logged.</summary>
        internal static string Frames(int count, float deltaTime = 1f / 60f)
        {
            TextWriter oldOut = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try
            {
                for (int i = 0; i < count; i++) Player.Frame(deltaTime);
            }
            finally
            {
                Console.SetOut(oldOut);
            }
            return sw.ToString();
        }
    }
}
