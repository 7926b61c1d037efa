// The host example: does the host's part (the Unity player and the game's scene), then takes
// commands, one a line, from standard input.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", args[i + 1]); break;
                    case "--version": Environment.SetEnvironmentVariable("UNITY_APP_VERSION", args[i + 1]); break;
                    case "--host-map": Environment.SetEnvironmentVariable("UNITY_HOST_MAP", args[i + 1]); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            Boot();
            Console.WriteLine("host ready");
            string line;
            while (!Player.QuitRequested && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                try
                {
                    if (!Commands.Run(line)) break;
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            Console.WriteLine("host quit");
            return 0;
        }

        /// <summary>The mod's assembly, as the game loads it.</summary>
        public static Assembly Mod => Assembly.Load("Innovation");

        /// <summary>Starts the player as Unity does: the start-up methods in order, the construction scene, then AfterSceneLoad.</summary>
        public static void Boot()
        {
            Player.RunInitializers(Mod, RuntimeInitializeLoadType.SubsystemRegistration);
            Player.RunInitializers(Mod, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Player.RunInitializers(Mod, RuntimeInitializeLoadType.BeforeSplashScreen);
            Player.RunInitializers(Mod, RuntimeInitializeLoadType.BeforeSceneLoad);
            Scene.Build();
            Player.RunInitializers(Mod, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Runs frames in real time for that many seconds.</summary>
        public static void Wait(float seconds)
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (clock.Elapsed.TotalSeconds < seconds && !Player.QuitRequested)
            {
                Thread.Sleep(16);
                double now = clock.Elapsed.TotalSeconds;
                Player.Frame((float)(now - last));
                last = now;
            }
        }

        public static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }
}
