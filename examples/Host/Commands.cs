// The host example's commands: each reads its arguments, does what the player or the game would
// do, and prints what happened.
using System;
using System.Text;
using UnityEngine;

namespace Host
{
    public static class Commands
    {
        /// <summary>Runs one command line; false ends the host.</summary>
        public static bool Run(string line)
        {
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (a[0])
            {
                case "frames":
                    int n = a.Length > 1 ? int.Parse(a[1]) : 1;
                    for (int i = 0; i < n && !Player.QuitRequested; i++) Player.Frame();
                    Console.WriteLine("frame " + Time.frameCount + ", time " + Time.time.ToString("0.00"));
                    return true;
                case "wait":
                    Program.Wait(Program.ParseFloat(a[1]));
                    Console.WriteLine("frame " + Time.frameCount + ", time " + Time.time.ToString("0.00"));
                    return true;
                case "tree":
                    Console.Write(Tree.Print(a.Length > 1 ? line.Substring(line.IndexOf(' ') + 1) : null));
                    return true;
                case "key":
                    var key = (KeyCode)Enum.Parse(typeof(KeyCode), a[1], true);
                    Input.TapKey(key);
                    Player.Frame();
                    Player.Frame();
                    Console.WriteLine("pressed " + key);
                    return true;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("unknown command: " + a[0]);
                    return true;
            }
        }
    }
}
