/*
 * Holds named integer scores per user, which are loaded from the server, changed by map script and
 * saved back. ObjectScorePrivateInit fetches a user's fields and stores them in Scores under that
 * user id. The Set, Add and Get natives then work only on that in-memory dictionary, and
 * ObjectScorePrivateSave posts it back. A user must be initialized first: Set and Add do nothing
 * for an unknown user, and Get returns -1. Scores is cleared on game load, map load and map end,
 * so nothing carries over between maps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Cirnix.JassNative.JassAPI;
using RalriRio.Common;
using Newtonsoft.Json;

namespace RalriRio
{
    internal class PrivateScoreManage
    {
        /// <summary>
        /// Maps user id to field name to value; when Connector.FixUserId is set, every call uses
        /// that one key.
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> Scores { get; set; } =
            new Dictionary<string, Dictionary<string, int>>();

        private delegate void ObjectScorePrivateAddPrototype(JassStringArg UserId, JassStringArg Field,
            JassInteger Value);

        private delegate JassInteger ObjectScorePrivateGetPrototype(JassStringArg UserId, JassStringArg Field);

        private delegate JassInteger ObjectScorePrivateInitPrototype(JassStringArg MapId, JassStringArg SecretKey,
            JassStringArg UserId, JassStringArg Character);

        private delegate JassStringRet ObjectScorePrivateSavePrototype(JassStringArg MapId, JassStringArg SecretKey,
            JassStringArg UserId, JassStringArg Character);

        private delegate void ObjectScorePrivateSetPrototype(JassStringArg UserId, JassStringArg Field,
            JassInteger Value);

        private static void ObjectScorePrivateSet(JassStringArg UserId, JassStringArg Field, JassInteger Value)
        {
            if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;
            if (Scores.ContainsKey(UserId))
            {
                // Removing first and then adding overwrites an existing field, where Add alone
                // would throw on a duplicate key.
                if (Scores[UserId].ContainsKey(Field)) Scores[UserId].Remove(Field);
                Scores[UserId].Add(Field, Value);
            }
        }

        private static void ObjectScorePrivateAdd(JassStringArg UserId, JassStringArg Field, JassInteger Value)
        {
            if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;
            if (Scores.ContainsKey(UserId))
            {
                // Adds to an existing field or creates it with the given value: a field at 5 with
                // Value 3 becomes 8, and a missing field becomes 3.
                if (Scores[UserId].ContainsKey(Field))
                    Scores[UserId][Field] += Value;
                else
                    Scores[UserId].Add(Field, Value);
            }
        }

        private static JassInteger ObjectScorePrivateGet(JassStringArg UserId, JassStringArg Field)
        {
            if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;
            if (Scores.ContainsKey(UserId))
            {
                if (Scores[UserId].TryGetValue(Field, out var value))
                    return value;
                // This -1 cannot be told apart from a field that really stores -1.
                return -1;
            }

            return -1;
        }

        private static JassStringRet ObjectScorePrivateSave(JassStringArg MapId, JassStringArg SecretKey,
            JassStringArg UserId, JassStringArg Character)
        {
            if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;
            try
            {
                // Scores[UserId] throws for a user who was never initialized, and the catch turns
                // that into a fixed failure text.
                var postData = new ReqModel
                {
                    SecretKey = SecretKey, UserId = UserId, MapId = MapId, Character = Character,
                    Score = Scores[UserId]
                };
                var res = Connector.Post("api/JNScore/PrivateSaveScore", postData, SecretKey, MapId, UserId);
                Trace.WriteLine(res);
                // Returns the server's reply unchanged for the script to check.
                return res;
            }
            catch
            {
                return "저장에 실패하였습니다.";
            }
        }

        private static JassInteger ObjectScorePrivateInit(JassStringArg MapId, JassStringArg SecretKey,
            JassStringArg UserId, JassStringArg Character)
        {
            if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;

            var postData = new ReqModel { SecretKey = SecretKey, UserId = UserId, MapId = MapId, Character = Character };
            try
            {
                // If the post or the decoding throws, the catch returns -1 before the existing
                // entry is touched.
                var res = Connector.Post("api/JNScore/PrivateGetScore", postData, SecretKey, MapId);
                var data = JsonConvert.DeserializeObject<ReqModel>(res);

                // Replacing the entry discards any local changes not yet saved for this user.
                if (Scores.ContainsKey(UserId))
                    Scores.Remove(UserId);
                Scores.Add(UserId, data.Score);
                Trace.WriteLine(res);
                return 1;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return -1;
            }
        }

        private sealed class ReqModel
        {
            public string MapId { get; set; }

            public string UserId { get; set; }

            public string Character { get; set; }

            public string SecretKey { get; set; }


            /// <summary>
            /// On save this carries the field values to the server, and on init it holds the values
            /// read from the reply.
            /// </summary>
            public Dictionary<string, int> Score { get; set; }
        }


        internal static void Initialize()
        {
            Natives.Add(new ObjectScorePrivateInitPrototype(ObjectScorePrivateInit));
            Natives.Add(new ObjectScorePrivateSavePrototype(ObjectScorePrivateSave));
            Natives.Add(new ObjectScorePrivateSetPrototype(ObjectScorePrivateSet));
            Natives.Add(new ObjectScorePrivateAddPrototype(ObjectScorePrivateAdd));
            Natives.Add(new ObjectScorePrivateGetPrototype(ObjectScorePrivateGet));
        }

        internal static void OnGameLoad()
        {
            Scores.Clear();
        }

        internal static void OnMapLoad()
        {
            Scores.Clear();
        }

        internal static void OnMapEnd()
        {
            Scores.Clear();
        }
    }
}
