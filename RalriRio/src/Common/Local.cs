using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Cirnix.JassNative;
using Newtonsoft.Json;

namespace RalriRio.Common
{
    /// <summary>
    /// The local game's facts that signed requests need: the loaded map's hash, the user's
    /// connection codes, and who plays.
    /// </summary>
    internal static class Local
    {
        /// <summary>
        /// The hash GetHash last took; empty before the first map load.
        /// </summary>
        internal static string LastHash = string.Empty;

        internal static string LoginBuffer = string.Empty;

        private static Dictionary<string, string> connectCode;

        /// <summary>
        /// Connection codes by lower-cased user id, read from ConnectCode.json in the working
        /// folder when first used; empty when the file is missing.
        /// </summary>
        internal static Dictionary<string, string> ConnectCode
        {
            get
            {
                if (connectCode == null)
                {
                    connectCode = File.Exists("ConnectCode.json")
                        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText("ConnectCode.json")).ToDictionary(e => e.Key.ToLower(), e => e.Value)
                        : new Dictionary<string, string>();
                }
                return connectCode;
            }
        }

        internal static bool IsBNET => Game.IsBattleNet;

        /// <summary>
        /// MD5 of the loaded map file as lower-case hex, kept in LastHash; empty when there is no
        /// map file.
        /// </summary>
        internal static string GetHash()
        {
            LastHash = string.Empty;
            if (!string.IsNullOrEmpty(Game.MapPath) && File.Exists(Game.MapPath))
            {
                using (MD5 md5 = MD5.Create())
                {
                    LastHash = string.Concat(md5.ComputeHash(File.ReadAllBytes(Game.MapPath)).Select(b => b.ToString("x2")));
                }
            }
            return LastHash;
        }

        /// <summary>
        /// "host/player" while in a game, else empty.
        /// </summary>
        internal static string GetName()
        {
            return string.IsNullOrEmpty(Game.HostName) ? string.Empty : Game.HostName + "/" + Game.PlayerName;
        }

        internal static string GetNickname()
        {
            return Game.PlayerName;
        }
    }
}
