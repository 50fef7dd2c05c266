// Stand-in for the game's script runtime: what a plug-in implements, and the game's own facts.
namespace Cirnix.JassNative.Plugin
{
    public interface IPlugin
    {
        void Initialize();
        void OnGameLoad();
        void OnMapLoad();
        void OnMapEnd();
    }
}

namespace Cirnix.JassNative
{
    /// <summary>Read from the game by the real runtime; set here by whoever plays the game's part.</summary>
    public static class Game
    {
        public static string MapPath { get; set; }
        public static bool IsBattleNet { get; set; }
        public static string HostName { get; set; }
        public static string PlayerName { get; set; }
    }
}
