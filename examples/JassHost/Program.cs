// Example: does the game's part for the plug-in. Starts it through IPlugin, then plays each
// script as one game, one native call a line ("Name|arg|arg...").
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cirnix.JassNative;
using Cirnix.JassNative.JassAPI;
using Cirnix.JassNative.Plugin;

namespace JassHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Running needs a map file, a player name and at least one script; with fewer
            // arguments the usage line is printed and the exit code is 2.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: mono JassHost.exe MAPFILE PLAYER SCRIPT [SCRIPT...]");
                return 2;
            }
            // These Game values must be set before the plug-in's hooks run, because OnMapLoad
            // hashes the file at MapPath and the request code reads the host and player names.
            Game.MapPath = args[0];
            Game.IsBattleNet = true;
            Game.HostName = Game.PlayerName = args[1];

            IPlugin plugin = new RalriRio.RalriRioPlugin();
            plugin.Initialize();
            plugin.OnGameLoad();
            // Each script is played as its own game: OnMapLoad before its first line and OnMapEnd
            // after its last.
            for (int i = 2; i < args.Length; i++)
            {
                Console.WriteLine("== " + args[i]);
                plugin.OnMapLoad();
                foreach (string line in File.ReadAllLines(args[i]))
                {
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("//")) continue;
                    string[] parts = line.Split('|');
                    // TriggerSleepAction is done here rather than passed to Natives; its argument
                    // is in seconds with invariant culture, so "1.5" sleeps 1500 ms.
                    if (parts[0] == "TriggerSleepAction")
                    {
                        Thread.Sleep((int)(float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) * 1000));
                        continue;
                    }
                    object result;
                    try
                    {
                        result = Natives.Call(parts[0], parts.Skip(1).ToArray());
                    }
                    catch (Exception e)
                    {
                        // DynamicInvoke wraps a native's own exception, so its inner message is
                        // printed; the script then goes on with the next line.
                        result = "(" + (e.InnerException ?? e).Message + ")";
                    }
                    Console.WriteLine($"{line} => {result}");
                }
                plugin.OnMapEnd();
            }
            return 0;
        }
    }
}
