/*
 * Keeps per-match PvP statistics for the local player and posts them to the server when the map
 * ends. The recording natives each take a user id. They change state only when that id, after the
 * optional Connector.FixUserId override, equals the local nickname, so calls made for other
 * players are ignored. OnMapEnd builds one request from the static counters, log, character and
 * win flag. It posts that request only if MapId and a character are set, then resets the match
 * state. SetPVPLog2 instead posts values the script passes in directly, and SetPVPLog only returns
 * a fixed text.
 */
using System;
using System.Text;
using Cirnix.JassNative.JassAPI;
using RalriRio.Common;

namespace RalriRio
{
    internal static class PVP
    {
        /// <summary>
        /// These counters rise by one per matching call and are reset in OnMapEnd.
        /// </summary>
        private static int Kill = 0;
        private static int Death = 0;
        private static int Assist = 0;

        /// <summary>
        /// Collects timestamped log lines across the match; it is cleared in OnMapEnd.
        /// </summary>
        private static readonly StringBuilder Loging = new StringBuilder();
        /// <summary>
        /// The reference point for the elapsed time that PVPLog writes.
        /// </summary>
        internal static DateTime StartTime;
        internal static string MapId;
        internal static string SecretKey;
        private static string SelectedCharacter;
        private static bool win;

        private delegate void PVPSSV(JassStringArg UserId, JassStringArg Text);

        private static void PVPLog(JassStringArg UserId, JassStringArg Log)
        {
            // Errors, for example from Local.GetNickname, are swallowed so a failing call never
            // reaches map script; the other recording natives follow the same pattern.
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;
                var userId = Local.GetNickname();
                if (userId == null) return;
                // Each entry is the time since StartTime as hours, minutes and seconds, then the
                // text and a <br> separator. With StartTime 20:00:00 and now 20:05:07 it reads
                // 00:05:07 text <br>. hh is only the hour component, so a span of a day or more
                // loses its days.
                if (userId == UserId) Loging.Append($@"{DateTime.Now - StartTime:hh\:mm\:ss} {Log} <br>");
            }
            catch
            {
            }
        }

        private static void PVPCharacter(JassStringArg UserId, JassStringArg Character)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;
                var userId = Local.GetNickname();
                if (userId == null) return;
                // The last matching call wins; OnMapEnd posts nothing while this stays null.
                if (userId == UserId) SelectedCharacter = Character;
            }
            catch
            {
            }
        }


        private delegate void PVPSV(JassStringArg UserId);

        private static void PVPKill(JassStringArg UserId)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;
                var userId = Local.GetNickname();
                if (userId == null) return;
                if (userId == UserId) Kill++;
            }
            catch
            {
            }
        }

        private static void PVPDeath(JassStringArg UserId)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;
                var userId = Local.GetNickname();
                if (userId == null) return;
                if (userId == UserId) Death++;
            }
            catch
            {
            }
        }

        private static void PVPAssist(JassStringArg UserId)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;
                var userId = Local.GetNickname();
                if (userId == null) return;
                if (userId == UserId) Assist++;
            }
            catch
            {
            }
        }

        private delegate void PVPWinPrototype(JassStringArg UserId, JassBoolean Win);

        private static void PVPWin(JassStringArg UserId, JassBoolean Win)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;
                var userId = Local.GetNickname();
                if (userId == null) return;
                if (userId == UserId)
                {
                    // Only the latest value is kept, and OnMapEnd sends it as Win.
                    win = Win;
                }
            }
            catch
            {
            }
        }


        private delegate JassStringRet SetPVPLogPrototype(JassStringArg MapId, JassStringArg UserId,
            JassStringArg SecretKey, JassStringArg Character, JassBoolean Win, JassInteger Kill, JassInteger Death,
            JassInteger Assist, JassStringArg Loging);

        private static JassStringRet SetPVPLog(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey,
            JassStringArg Character, JassBoolean Win, JassInteger Kill, JassInteger Death,
            JassInteger Assist, JassStringArg Loging)
        {
            // Posts nothing; it only returns a fixed text that points to the newer native.
            return "JNSetPVPLog2를 사용하여 주세요.";
        }

        private delegate JassStringRet SetPVPLog2Prototype(JassStringArg MapId, JassStringArg UserId,
            JassStringArg SecretKey, JassStringArg Character, JassBoolean Win, JassInteger Kill, JassInteger Death,
            JassInteger Assist, JassInteger Point, JassStringArg Loging);

        private static JassStringRet SetPVPLog2(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey,
            JassStringArg Character, JassBoolean Win, JassInteger Kill, JassInteger Death,
            JassInteger Assist, JassInteger Point, JassStringArg Loging)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;
                var postData = new ReqModel
                {
                    MapID = MapId, UserId = UserId, Character = Character, Win = Win, Kill = Kill, Death = Death,
                    Point = Point, Assist = Assist, Loging = Loging
                };
                // Returns the server's reply as text, or, from the catch, a fixed failure text
                // followed by the exception message.
                return Connector.Post("api/PVP/SetPVPLog", postData, SecretKey, MapId);
            }
            catch (Exception ex)
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다." + ex.Message;
            }
        }

        private sealed class ReqModel
        {
            public string MapID { get; set; }

            public string UserId { get; set; }

            public string Character { get; set; }

            public bool Win { get; set; }

            public int Kill { get; set; }

            public int Death { get; set; }

            public int Assist { get; set; }

            public int Point { get; set; }

            public string Loging { get; set; }
        }

        internal static void Initialize()
        {
            Natives.Add(new PVPSSV(PVPLog));
            Natives.Add(new PVPSSV(PVPCharacter));
            Natives.Add(new PVPSV(PVPKill));
            Natives.Add(new PVPSV(PVPDeath));
            Natives.Add(new PVPSV(PVPAssist));
            Natives.Add(new PVPWinPrototype(PVPWin));
            Natives.Add(new SetPVPLogPrototype(SetPVPLog));
            Natives.Add(new SetPVPLog2Prototype(SetPVPLog2));
        }

        internal static void OnMapEnd()
        {

            try
            {
                // These returns still run the finally block, so the stats are reset even when
                // nothing is posted.
                if (MapId == null) return;
                if (SelectedCharacter == null) return;
                var userId = Local.GetNickname();
                if (userId == null) return;

                // Point is not set here, so it is sent as 0. The user id comes from the local
                // nickname rather than from a script argument or FixUserId.
                var postData = new ReqModel
                {
                    MapID = MapId, UserId = userId, Character = SelectedCharacter, Win = win, Kill = Kill,
                    Death = Death, Assist = Assist, Loging = Loging.ToString()
                };

                Connector.Post("api/PVP/SetPVPLog", postData, SecretKey, MapId, userId);
            }
            catch
            {
            }
            finally
            {
                // Runs after a successful post, a failed one or an early return; win and StartTime
                // keep their values.
                MapId = null;
                SecretKey = null;
                Kill = 0;
                Death = 0;
                Assist = 0;
                SelectedCharacter = null;
                Loging.Clear();
            }
        }
    }
}
