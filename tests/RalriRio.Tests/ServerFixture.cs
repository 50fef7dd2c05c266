using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Cirnix.JassNative;
using Cirnix.JassNative.JassAPI;
using RalriRio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalriRio.Tests
{
    /// <summary>
    /// Starts the server stand-in once with its seed and the plug-in as the script runtime
    /// starts it; the plug-in's state is static, so every test runs in this one collection.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public static readonly RalriRioPlugin Plugin = new RalriRioPlugin();
        public readonly string UpdateDir = Path.Combine(Path.GetTempPath(), "ralririo-update-" + Guid.NewGuid().ToString("N"));
        public readonly string MapFile = Path.Combine(Path.GetTempPath(), "ralririo-map-" + Guid.NewGuid().ToString("N") + ".w3x");
        private readonly Process server;
        private readonly StringBuilder log = new StringBuilder();

        public ServerFixture()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Environment.CurrentDirectory = bin;
            string root = Path.GetFullPath(Path.Combine(bin, "../../../../.."));
            string configuration = new DirectoryInfo(Path.Combine(bin, "..")).Name;
            Directory.CreateDirectory(UpdateDir);
            File.WriteAllText(MapFile, "a test map");
            Environment.SetEnvironmentVariable("GAME_SERVER_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("TIME_SERVER_URL", "http://127.0.0.1:5050/time/");
            Environment.SetEnvironmentVariable("TIME_SERVER2_URL", "http://127.0.0.1:5050/time/");
            Environment.SetEnvironmentVariable("UPDATE_INFO_URL", "http://127.0.0.1:5050/api/JNUpdateCheck/FileInfo");

            var start = new ProcessStartInfo("dotnet")
            {
                Arguments = $"\"{Path.Combine(root, "stubs/Servers/bin", configuration, "net10.0/Servers.dll")}\" \"{Path.Combine(root, "stubs/Servers/seed.json")}\" \"{UpdateDir}\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            server = Process.Start(start);
            Assert.StartsWith("listening", server.StandardOutput.ReadLine());
            new System.Threading.Thread(() =>
            {
                string line;
                while ((line = server.StandardOutput.ReadLine()) != null)
                    lock (log) log.AppendLine(line);
            }) { IsBackground = true }.Start();

            Game.IsBattleNet = true;
            Game.HostName = Game.PlayerName = "Alice";
            Plugin.Initialize();
            Plugin.OnGameLoad();
        }

        /// <summary>What the stand-in printed so far, one line a request.</summary>
        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(UpdateDir, true);
            File.Delete(MapFile);
        }
    }

    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>Each test is one game: the map loads before it and ends after it.</summary>
    [Collection("Plugin")]
    public abstract class GameTest : IDisposable
    {
        protected const string OK = "저장이 성공적으로 되었습니다.";
        protected readonly ServerFixture Server;

        protected GameTest(ServerFixture server)
        {
            Server = server;
            Game.MapPath = server.MapFile;
            Game.HostName = Game.PlayerName = "Alice";
            ServerFixture.Plugin.OnMapLoad();
        }

        protected static object Call(string name, params string[] args)
        {
            // The game calls natives on its own thread, which has no synchronization context.
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            return Natives.Call(name, args);
        }

        /// <summary>Calls a native while the game server cannot be reached.</summary>
        protected static object CallWhileServerDown(string name, params string[] args)
        {
            Environment.SetEnvironmentVariable("GAME_SERVER_HOST", "127.0.0.2");
            try
            {
                return Call(name, args);
            }
            finally
            {
                Environment.SetEnvironmentVariable("GAME_SERVER_HOST", "127.0.0.1");
            }
        }

        /// <summary>An operator's post to the stand-in's port 5000.</summary>
        protected static string Operator(string path, string json)
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");
                return client.PostAsync("http://127.0.0.1:5000" + path, content).Result.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>Inits a user's object, waiting out a socket the stand-in still holds, then waits for the chat socket.</summary>
        protected static void InitObject(string map, string user, string character)
        {
            int result = -2;
            Until(() => (result = (int)Call("ObjectCharacterInit", map, user, "secret-" + map, character)) != -2);
            Assert.Equal(0, result);
            Until(() => (bool)Call("ObjectCharacterServerConnectCheck"));
        }

        /// <summary>Waits up to five seconds for what a socket brings.</summary>
        protected static void Until(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(50);
        }

        public void Dispose()
        {
            ServerFixture.Plugin.OnMapEnd();
        }
    }
}
