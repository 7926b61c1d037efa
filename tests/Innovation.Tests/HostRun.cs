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
            Console.SetIn(new StringReader(commands));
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
