/*
 * Exposes area score records to map scripts as natives. Initialize registers eight handlers, and
 * each one that talks to the server builds a ReqModel, writes the map id, user id and
 * Local.LastHash to Trace, then posts the model to an api/Areasteal endpoint through
 * Connector.Post. A non-empty Connector.FixUserId always replaces the user id the script passed.
 * Two static caches hold read results, so a getter returns data only after its matching Init call
 * has succeeded. No exception leaves a handler: string natives return a fixed message and integer
 * natives return -1.
 */
using Cirnix.JassNative;
using Cirnix.JassNative.JassAPI;
using RalriRio.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;

namespace RalriRio
{
    class AreastealManage
    {
        /// <summary>
        /// Native signature for saving a score: the script passes map, user, secret key, character,
        /// area number and score, and gets a string back.
        /// </summary>
        private delegate JassStringRet SetAreastealPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassInteger Area, JassInteger Score);

        private delegate JassStringRet SetAreastealtop1Prototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassInteger Area, JassInteger Score);

        private delegate JassStringRet RemoveAreastealPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassInteger Area);

        /// <summary>
        /// Integer-returning signatures like this one report a count or a score, with -1 meaning
        /// the call failed.
        /// </summary>
        private delegate JassInteger InitBestAreastealtop10Prototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassInteger Area);
        private delegate JassInteger InitBestMultiAreastealPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg Areas);

        private delegate JassStringRet GetBestAreastealPrototype(JassInteger Area, JassInteger Index, JassStringArg format);

        private delegate JassStringRet GetMultipleBestAreastealPrototype(JassInteger Area, JassStringArg format);

        private delegate JassInteger GetMyAreastealScorePrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassInteger Area);


        /// <summary>
        /// One request shape shared by every endpoint; a property a handler doesn't set is
        /// serialized with its default, null for strings and 0 for integers.
        /// </summary>
        private sealed class ReqModel
        {
            public string MapId { get; set; }
            public string UserId { get; set; }
            public string Character { get; set; }
            public int Area { get; set; }
            public string Areas { get; set; }
            public int Score { get; set; }
            public string SecretKey { get; set; }
        }

        /// <summary>
        /// Record read back from the server. Newtonsoft matches JSON names without regard to case
        /// when deserializing, so a "Score" field still fills the lowercase score property.
        /// </summary>
        public class AreastealModel
        {
            public string UserId { get; set; }
            public string Character { get; set; }
            public int Area { get; set; }
            public int score { get; set; }
            public DateTime CreateTime { get; set; }
        }

        /// <summary>
        /// Per-area lists filled by InitBestAreastealtop10 and indexed by GetBestAreasteal; null
        /// until the first Init call.
        /// </summary>
        private static Dictionary<int, List<AreastealModel>> AreasInfoDetail;
        /// <summary>
        /// One record per area, merged by InitBestMultiAreasteal and read by
        /// GetMultipleBestAreasteal; null until the first Init call.
        /// </summary>
        private static Dictionary<int, AreastealModel> AreasInfo;


        private static JassStringRet SetAreasteal(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassInteger Area, JassInteger Score)
        {
            try
            {
                // The override happens before the model and the Trace line are built, so both
                // carry the fixed id rather than the one the script passed.
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }
                var model = new ReqModel
                {
                    MapId = MapId,
                    UserId = UserId,
                    Character = Character,
                    Area = Area,
                    Score = Score
                };
                Trace.WriteLine(JsonConvert.SerializeObject(new { mapId = MapId, userId = UserId, hash = Local.LastHash }));
                // The response text goes back to the script unchanged.
                return Connector.Post("api/Areasteal/SetAreasteal", model, SecretKey, MapId, UserId);
            }
            catch
            {
                // Any exception, whether a network, serialization or server error, ends here with
                // the same fixed message.
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }


        /// <summary>
        /// Same steps as SetAreasteal; only the endpoint path differs.
        /// </summary>
        private static JassStringRet SetAreastealtop1(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassInteger Area, JassInteger Score)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }
                var model = new ReqModel
                {
                    MapId = MapId,
                    UserId = UserId,
                    Character = Character,
                    Area = Area,
                    Score = Score
                };
                Trace.WriteLine(JsonConvert.SerializeObject(new { mapId = MapId, userId = UserId, hash = Local.LastHash }));
                return Connector.Post("api/Areasteal/SetAreastealtop1", model, SecretKey, MapId, UserId);
            }
            catch
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }

        /// <summary>
        /// Score is left unset here, so the request carries 0 for it.
        /// </summary>
        private static JassStringRet RemoveAreasteal(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassInteger Area)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }
                var model = new ReqModel
                {
                    MapId = MapId,
                    UserId = UserId,
                    Character = Character,
                    Area = Area
                };
                Trace.WriteLine(JsonConvert.SerializeObject(new { mapId = MapId, userId = UserId, hash = Local.LastHash }));
                return Connector.Post("api/Areasteal/RemoveAreasteal", model, SecretKey, MapId, UserId);
            }
            catch
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }


        private static JassInteger InitBestAreastealtop10(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassInteger Area)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }
                if (AreasInfoDetail == null)
                {
                    AreasInfoDetail = new Dictionary<int, List<AreastealModel>>();
                }
                // The old list is dropped before the request, so if the request fails the area has
                // no entry and GetBestAreasteal returns its no-information message.
                if (AreasInfoDetail.ContainsKey(Area))
                {
                    AreasInfoDetail.Remove(Area);
                }
                var model = new ReqModel
                {
                    MapId = MapId,
                    UserId = UserId,
                    Character = Character,
                    Area = Area
                };
                Trace.WriteLine(JsonConvert.SerializeObject(new { mapId = MapId, userId = UserId, hash = Local.LastHash }));
                // If the response deserializes to null, the null is still stored under Area, the
                // Count below throws, and -1 is returned.
                var list = JsonConvert.DeserializeObject<List<AreastealModel>>(Connector.Post("api/Areasteal/InitBestAreastealtop10", model, SecretKey, MapId, UserId));
                AreasInfoDetail.Add(Area, list);
                // The returned count is the highest Index + 1 a script can pass to
                // GetBestAreasteal for this area.
                return AreasInfoDetail[Area].Count;
            }
            catch
            {
                return -1;
            }
        }

        private static JassInteger InitBestMultiAreasteal(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg Areas)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }
                // Unlike the per-area cache, entries here are not removed before the request, so
                // areas from earlier calls stay in the dictionary.
                if (AreasInfo == null)
                {
                    AreasInfo = new Dictionary<int, AreastealModel>();
                }
                var model = new ReqModel
                {
                    MapId = MapId,
                    UserId = UserId,
                    Character = Character,
                    Areas = Areas
                };
                Trace.WriteLine(JsonConvert.SerializeObject(new { mapId = MapId, userId = UserId, hash = Local.LastHash }));
                var list = JsonConvert.DeserializeObject<List<AreastealModel>>(Connector.Post("api/Areasteal/InitBestMultiAreasteal", model, SecretKey, MapId, UserId));
                // A null response makes this loop throw, giving -1.
                foreach(var value in list)
                {
                    // Each entry is stored under its own Area, so an area has at most one entry
                    // here; a refresh replaces the area's earlier entry.
                    AreasInfo[value.Area] = value;
                }
                // Counts every cached area, not just this call's: after areas 1 and 2 are cached,
                // a response for areas 2 and 3 returns 3.
                return AreasInfo.Count;
            }
            catch
            {
                return -1;
            }
        }

        private static JassStringRet GetBestAreasteal(JassInteger Area, JassInteger Index, JassStringArg format)
        {
            try
            {
                // Before any InitBestAreastealtop10 call the dictionary is null; the exception is
                // caught and the same no-information message comes back.
                if (!AreasInfoDetail.ContainsKey(Area))
                {
                    return "정보가 없습니다.";
                }
                // Placeholders are replaced case-sensitively: with format "%PlayerId% - %Score%",
                // UserId "abc" and score 120 the result is "abc - 120". An Index outside the list
                // throws and is caught below.
                return format.ToString().Replace("%PlayerId%", AreasInfoDetail[Area][Index].UserId).Replace("%Message%", AreasInfoDetail[Area][Index].Character).Replace("%Score%", AreasInfoDetail[Area][Index].score.ToString());
            }
            catch
            {
                return "정보가 없습니다.";
            }
        }

        private static JassStringRet GetMultipleBestAreasteal(JassInteger Area, JassStringArg format)
        {
            try
            {
                // As with GetBestAreasteal, a null AreasInfo before the first Init call falls into
                // the catch.
                if (!AreasInfo.ContainsKey(Area))
                {
                    return "정보가 없습니다.";
                }
                return format.ToString().Replace("%PlayerId%", AreasInfo[Area].UserId).Replace("%Message%", AreasInfo[Area].Character).Replace("%Score%", AreasInfo[Area].score.ToString());
            }
            catch
            {
                return "정보가 없습니다.";
            }
        }

        private static JassInteger GetMyAreastealScore(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassInteger Area)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }
                var model = new ReqModel
                {
                    MapId = MapId,
                    UserId = UserId,
                    Character = Character,
                    Area = Area
                };
                Trace.WriteLine(JsonConvert.SerializeObject(new { mapId = MapId, userId = UserId, hash = Local.LastHash }));
                var value = Connector.Post("api/Areasteal/GetMyAreastealScore", model, SecretKey, MapId, UserId);
                // Any response that isn't an integer string makes int.Parse throw, so the script
                // gets -1.
                return int.Parse(value);

            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Must run before any map script calls these natives; each handler is registered through
        /// Natives.Add with its prototype.
        /// </summary>
        internal static void Initialize()
        {
            Natives.Add(new SetAreastealPrototype(SetAreasteal));
            Natives.Add(new SetAreastealtop1Prototype(SetAreastealtop1));
            Natives.Add(new InitBestAreastealtop10Prototype(InitBestAreastealtop10));
            Natives.Add(new GetBestAreastealPrototype(GetBestAreasteal));
            Natives.Add(new GetMyAreastealScorePrototype(GetMyAreastealScore));
            Natives.Add(new InitBestMultiAreastealPrototype(InitBestMultiAreasteal));
            Natives.Add(new GetMultipleBestAreastealPrototype(GetMultipleBestAreasteal));
            Natives.Add(new RemoveAreastealPrototype(RemoveAreasteal));
        }

        

        /// <summary>
        /// Empties only AreasInfo; AreasInfoDetail keeps its lists until InitBestAreastealtop10
        /// replaces them area by area.
        /// </summary>
        internal static void OnMapEnd()
        {
            if (AreasInfo != null)
            {
                AreasInfo.Clear();
            }
        }
    }
}
