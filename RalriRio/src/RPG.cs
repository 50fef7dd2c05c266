/*
 * Exposes save codes, load codes, per-character logs, map-wide logs and character lists to game
 * scripts as native functions that forward each call as a JSON POST through Connector.Post.
 * Initialize wraps each handler in a matching prototype delegate and hands it to Natives. Each
 * handler builds a ReqModel from its arguments and returns the reply text as a game string, or a
 * fixed failure message if anything throws. Character names need two calls in order:
 * RPGGetCharacterCount fetches and caches the list in the shared characters dictionary, then
 * RPGGetCharacterNameByIndex reads names from that cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Cirnix.JassNative;
using Cirnix.JassNative.JassAPI;
using RalriRio.Common;
using Newtonsoft.Json;

namespace RalriRio
{
    static class RPG
    {
        /// <summary>
        /// Request body shared by every endpoint; each handler fills only the properties its
        /// endpoint uses and leaves the rest null.
        /// </summary>
        class ReqModel
        {
            public string MapId { get; set; }
            public string UserId { get; set; }
            public string Character { get; set; }
            public string Code { get; set; }
            public string Loging { get; set; }
            public string LogType { get; set; }
            public string Version { get; set; }
            public string SecretKey { get; set; }
        }

        /// <summary>
        /// Each prototype's parameter list matches the handler of the same name, which is what lets
        /// Initialize wrap that handler in it.
        /// </summary>
        private delegate JassStringRet GetLoadCodePrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character);
        private delegate JassStringRet MapServerLogPrototype(JassStringArg MapId, JassStringArg SecretKey, JassStringArg Version, JassStringArg log);
        private delegate JassStringRet MapServerLogUseTypePrototype(JassStringArg MapId, JassStringArg SecretKey, JassStringArg Version, JassStringArg log, JassStringArg LogType);
        private delegate JassStringRet PublicMapServerLogPrototype(JassStringArg MapId, JassStringArg SecretKey, JassStringArg Version, JassStringArg log);
        private delegate JassInteger RPGGetCharacterCountPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey);
        private delegate JassStringRet RPGGetCharacterNameByIndexPrototype(JassStringArg UserId, JassInteger index);
        private delegate JassStringRet SetLogPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg Version, JassStringArg log);
        private delegate JassStringRet SetLogUseTypePrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg Version, JassStringArg log, JassStringArg LogType);
        private delegate JassStringRet SetSaveCodePrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg Code);

        static JassStringRet SetSaveCode(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg Code)
        {
            try
            {
                // When Connector.FixUserId is set, it replaces the caller's user id in both the
                // request body and the extra Post argument, whatever the script passed.
                if (!string.IsNullOrEmpty(Connector.FixUserId)) 
                {
                    UserId = Connector.FixUserId;

                }
                // Traces the map, user, character and Local.LastHash, but leaves out the save code
                // and secret key.
                Trace.WriteLine(JsonConvert.SerializeObject(new { MapId, UserId, Character, _ = Local.LastHash }));

                var data = new ReqModel {MapId = MapId, UserId = UserId,  Character = Character, Code = Code};
                return Connector.Post("api/RPG/SetSaveCode", data, SecretKey, MapId, UserId);
            }
            catch
            {
                // Unlike the other handlers, this message carries no exception text.
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }
        
        static JassStringRet GetLoadCode(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;

                }
                Trace.WriteLine(JsonConvert.SerializeObject(new { MapId, UserId, Character, _ = Local.LastHash }));

                var data = new ReqModel {MapId = MapId, UserId = UserId, Character = Character};
                return Connector.Post("api/RPG/GetLoadCode", data, SecretKey, MapId, UserId);
            }
            catch (Exception ex)
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다."+ ex.Message; 
        }
        }
        static JassStringRet SetLog(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg Version, JassStringArg Loging)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }
                // Version and the log text go in the body, while the secret key only goes to
                // Connector.Post.
                var data = new ReqModel  { MapId = MapId, Character = Character,  UserId = UserId, Loging = Loging, Version = Version }; 
                Trace.Write(JsonConvert.SerializeObject(data));
                return Connector.Post("api/RPG/SetLog",  data, SecretKey, MapId, UserId);
            }
            catch (Exception ex)
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다."+ ex.Message; 
        }
        }
        /// <summary>
        /// Posts to the same endpoint as SetLog, with LogType added to the body; unlike SetLog, it
        /// writes no trace.
        /// </summary>
        static JassStringRet SetLogUseType(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg Version, JassStringArg Loging, JassStringArg LogType)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;

                }

                var data = new ReqModel
                {
                    MapId = MapId,
                    Character = Character,
                    UserId = UserId,
                    Loging = Loging,
                    Version = Version,
                    LogType = LogType
                };

                return Connector.Post("api/RPG/SetLog", data, SecretKey, MapId, UserId);
            }
            catch (Exception ex)
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다."+ ex.Message; 
        }
        }
        
        /// <summary>
        /// Natural string order from shlwapi's StrCmpLogicalW, which compares runs of digits by
        /// value, so "Hero2" sorts before "Hero10" rather than after it as in plain ordinal order.
        /// </summary>
        private class StrCmpLogical : IComparer<string>
            {
                [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
                private static extern int StrCmpLogicalW(string x, string y);

                public int Compare(string x, string y)
                {
                    return StrCmpLogicalW(x, y);
                }
            }
        

        /// <summary>
        /// Character lists cached by effective user id. RPGGetCharacterCount writes them and
        /// RPGGetCharacterNameByIndex reads them.
        /// </summary>
        private static Dictionary<string, string[]> characters = new Dictionary<string, string[]>();
        
        static JassInteger RPGGetCharacterCount(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey)
        {

            if (!string.IsNullOrEmpty(Connector.FixUserId))
            {
                UserId = Connector.FixUserId;

            }

            // A null user id returns zero before any request is sent or the cache is touched.
            if ((string) UserId == null) return 0;
            try
            {
                // Unlike the other handlers, this one also puts the secret key into the request
                // body.
                var data = new ReqModel {SecretKey = SecretKey, UserId = UserId, MapId = MapId};
                // Drops the old entry first, so the Add in the finally block cannot hit a
                // duplicate key and a failed fetch never leaves stale names behind.
                if (characters.ContainsKey(UserId)) characters.Remove(UserId);
                var list = new string[0];
                var index = 0;
                try
                {
                    // A null reply, a failed Post or bad JSON throws here and is swallowed, so the
                    // list stays empty.
                    var reply = JsonConvert.DeserializeObject<CharacterList>(Connector.Post("api/JNObjects/GetCharacterList", data, SecretKey, MapId, UserId));
                    list = reply.list;
                    index = reply.Index;
                }
                catch {
                }
                finally
                {
                    
                    // The reply's Index works as a flag: only when it is 1 is the list sorted
                    // naturally; otherwise the server's order is kept. A missing list becomes
                    // empty, so the count is 0.
                    if (list == null) list = new string[0];
                    else if(index==1)Array.Sort(list, new StrCmpLogical());
                    // Stores the list even after a failed fetch, so later name lookups find an
                    // empty array rather than no entry.
                    characters.Add(UserId, list);
                }
                return list.Length;
            }
            catch
            {
                return 0;
            }
        }
        
        static JassStringRet RPGGetCharacterNameByIndex(JassStringArg UserId, JassInteger index)
        {
            if (!string.IsNullOrEmpty(Connector.FixUserId))
            {
                UserId = Connector.FixUserId;
            }
            if ((string) UserId == null) return string.Empty;
            try
            {
                // The index is zero-based into the cached array, so valid values run from 0 to one
                // less than the count. A missing entry returns a fixed message, and an index
                // outside the array throws and is caught below.
                return characters.ContainsKey(UserId) ? characters[UserId][index] : "선택한 유저의 정보가 로드되지 않았습니다.";
            }
            catch (Exception ex)
            {
                return "AlviDor서버에 접속할 수 없거나 로드가 실패하였습니다."+ ex.Message; 
        }
        }
        
        /// <summary>
        /// Map-wide log: FixUserId is not applied here, no user id is sent, and Post gets only the
        /// map id after the secret key.
        /// </summary>
        static JassStringRet MapServerLog(JassStringArg MapId, JassStringArg SecretKey, JassStringArg Version, JassStringArg Loging)
        {
            try
            {
                var data = new ReqModel  { MapId = MapId, Loging = Loging,  Version = Version }; 
                Trace.Write(JsonConvert.SerializeObject(data));
                return Connector.Post("api/RPG/MapServerLog",  data, SecretKey, MapId);
            }
            catch (Exception ex)
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다."+ ex.Message; 
        }
        }
        
        
        /// <summary>
        /// Builds the same body as MapServerLog but posts it to the public log endpoint.
        /// </summary>
        static JassStringRet PublicMapServerLog(JassStringArg MapId, JassStringArg SecretKey, JassStringArg Version, JassStringArg Loging)
        {
            try
            {
                var data = new ReqModel  { MapId = MapId, Loging = Loging,  Version = Version }; 
                Trace.Write(JsonConvert.SerializeObject(data));
                return Connector.Post("api/RPG/PublicMapServerLog",  data, SecretKey, MapId);
            }
            catch (Exception ex)
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다."+ ex.Message; 
        }
        }
        
        /// <summary>
        /// Posts to the same endpoint as MapServerLog, with LogType added to the body.
        /// </summary>
        static JassStringRet MapServerLogUseType(JassStringArg MapId, JassStringArg SecretKey, JassStringArg Version,JassStringArg Loging, JassStringArg LogType)
        {
            try
            {
                var data = new ReqModel
                {
                    MapId = MapId,
                    Loging = Loging,
                    Version = Version,
                    LogType = LogType
                };
                Trace.Write(JsonConvert.SerializeObject(data));
                return Connector.Post("api/RPG/MapServerLog", data, SecretKey, MapId);
            }
            catch (Exception ex)
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다."+ ex.Message; 
            }
        }
        
        /// <summary>
        /// Reply shape for the character list; Newtonsoft matches these property names to the
        /// reply's JSON fields.
        /// </summary>
        private class CharacterList
        {
            public string[] list { get; set; }
            public int Index { get; set; }
        }
        
        /// <summary>
        /// Until this runs, none of the nine handlers has been handed to Natives.
        /// </summary>
        internal static void Initialize()
        {
            Natives.Add(new SetSaveCodePrototype(SetSaveCode));
            Natives.Add(new GetLoadCodePrototype(GetLoadCode));
            Natives.Add(new RPGGetCharacterCountPrototype(RPGGetCharacterCount));
            Natives.Add(new RPGGetCharacterNameByIndexPrototype(RPGGetCharacterNameByIndex));
            Natives.Add(new SetLogPrototype(SetLog));
            Natives.Add(new MapServerLogPrototype(MapServerLog));
            Natives.Add(new MapServerLogUseTypePrototype(MapServerLogUseType));
            Natives.Add(new SetLogUseTypePrototype(SetLogUseType));
            Natives.Add(new PublicMapServerLogPrototype(PublicMapServerLog));
        }
    }
}
