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
    }
}
