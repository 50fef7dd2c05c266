/*
 * Keeps a JSON object and a score for each player in memory, keyed by UserId, and passes them to
 * the map script as natives through Natives.Add in Initialize. ObjectCharacterShareInit must run
 * first for a UserId: it posts to the server, parses the reply into a JObject, and adds that
 * object with a score of zero. Until then every setter does nothing and every getter returns its
 * default. Typed setters and getters read and write fields of that object, RemoveField and
 * ClearField prune it, and ObjectCharacterShareSave posts the object's JSON text along with the
 * score. ResetCharacter drops both entries so that Init can load that UserId again.
 */
using Cirnix.JassNative.JassAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;

namespace RalriRio.ObjectSeries
{
    class ObjectCharacterShare
    {

        /// <summary>
        /// Field store for each player. An entry exists from a successful Init until
        /// ResetCharacter, and the typed setters only change players that have one.
        /// </summary>
        static Dictionary<string, JObject> objects = new Dictionary<string, JObject>();
        static Dictionary<string, string[]> characters = new Dictionary<string, string[]>();
        /// <summary>
        /// Score sent with each save. Init adds it as 0 together with the object entry, and Save
        /// needs both entries to build its request.
        /// </summary>
        static Dictionary<string, decimal> Scores = new Dictionary<string, decimal>();

        // 오브젝트는 함부로 접근해서 트리거 충돌 날 수 있으니 잠금
        static object lockobject = new object();

        // 각 필드에 값을 집어넣을 수 있습니다.

        // objects[UserId][Field] = value
        // Scores[UserId]

        private class ReqModel
        {
            /// <summary>
            /// Request body passed to Connector.Post. Init fills only the identifying fields, while
            /// Save also fills ObjectCode with the player's object serialized to JSON text, and
            /// Score.
            /// </summary>
            public string MapId { get; set; }
            public string UserId { get; set; }
            public string Character { get; set; }
            public string SecretKey { get; set; }
            public string log { get; set; }
            public decimal Score { get; set; }
            public string ObjectCode { get; set; }
        }

        delegate JassStringRet ObjectCharacterShareSavePrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character);
        /// <summary>
        /// Returns the server's reply text on success. It returns a fixed failure message followed
        /// by the exception text when the post throws or the UserId was never initialized. Saving
        /// leaves the player's entries in place, so fields can still be changed and saved again.
        /// </summary>
        static JassStringRet ObjectCharacterShareSave(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character)
        {
            try
            {
                // Diagnostic dump of the object, the score and the request identity. For an
                // unknown UserId the indexer throws and the exception is swallowed here, so the
                // second block reports the error instead.
                Trace.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, JsonConvert.SerializeObject(objects[UserId])));
                Trace.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, Scores[UserId]));
                Trace.WriteLine(
                    JsonConvert.SerializeObject(new
                    {
                        MapId,
                        UserId,
                        Character,
                        Common.Local.LastHash,
                        Score = Scores[UserId]
                    }));
            }
            catch
            {
            }

            try
            {
                // The object initializer reads objects[UserId] and then Scores[UserId]. For a
                // UserId without Init, the first lookup throws KeyNotFoundException before any
                // request is made.
                ReqModel model = new ReqModel()
                {
                    SecretKey = SecretKey,
                    UserId = UserId,
                    MapId = MapId,
                    Character = Character,
                    ObjectCode = JsonConvert.SerializeObject(objects[UserId]),
                    Score = Scores[UserId]
                };

                string result = Common.Connector.Post("api/ObjectShare/SaveObjectCharacter", model, SecretKey, MapId);
                Trace.WriteLine(result);
                return result;
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                {
                    Trace.WriteLine(e.InnerException.Message);
                    Trace.WriteLine(e.InnerException.StackTrace);
                }
                Trace.WriteLine(e.Message);
                Trace.WriteLine(e.StackTrace);
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다." + e.Message;
            }
        }

        /// <summary>
        /// Return codes: 0 loaded or started empty, -1 bad auth, -2 in use, -3 already loaded for
        /// this UserId, -5 no code for the name, -999 failed request, unparsable reply or
        /// unexpected error.
        /// </summary>
        delegate JassInteger ObjectCharacterShareInitPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character);
        /// <summary>
        /// Only the listed rejection replies and exceptions return early, and any other reply is
        /// parsed as a JSON object. For example, a reply of {"gold":5} adds an object for which
        /// GetInt(UserId, "gold") then returns 5.
        /// </summary>
        static JassInteger ObjectCharacterShareInit(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character)
        {
            try
            {

                // The duplicate check, the request and both Adds all run under lockobject. Two
                // calls for the same UserId therefore cannot both pass the check, and other Init
                // calls wait while this request is in flight.
                lock (lockobject)
                {
                    ReqModel req = new ReqModel()
                    {
                        SecretKey = SecretKey,
                        UserId = UserId,
                        MapId = MapId,
                        Character = Character
                    };

                    // Either entry alone counts as already loaded. Both checks come before the
                    // request, so a repeated Init makes no network call.
                    if (objects.ContainsKey(UserId))
                    {
                        Trace.WriteLine("이미 있어서 안댐(object)");
                        return -3;
                    }
                    if (Scores.ContainsKey(UserId))
                    {
                        Trace.WriteLine("이미 있어서 안댐(score)");
                        return -3;
                    }


                    JObject Obj = null;
                    try
                    {
                        string result = Common.Connector.Post("api/ObjectShare/InitObjectCharacter", req, SecretKey, MapId);
                        Trace.WriteLine(result);
                        if (result == "사용중")
                            return -2;
                        if (result == "잘못된 인증입니다")
                            return -1;
                        if (result == "해당 닉네임의 코드가 없습니다")
                            return -5;
                        // This reply leaves Obj null, and the player starts with an empty object
                        // and returns 0, the same as a successful load.
                        if (result != "사용할 수 없는 상태입니다.")
                            Obj = JObject.Parse(result);

                    }
                    catch
                    {
                        // A failed request or a reply that does not parse adds nothing, so a later
                        // Save cannot overwrite the stored object with an empty one.
                        return -999;
                    }
                    if (Obj == null)
                        Obj = new JObject();
                    // The object and the score are added together, which keeps both dictionaries
                    // in step for Save.
                    objects.Add(UserId, Obj);
                    Scores.Add(UserId, 0);
                }
                return 0;
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                {
                    Trace.WriteLine(e.InnerException.Message);
                    Trace.WriteLine(e.InnerException.StackTrace);
                }
                Trace.WriteLine(e.Message);
                Trace.WriteLine(e.StackTrace);
                return -999;
            }
        }

        delegate void ObjectCharacterShareResetCharacterPrototype(JassStringArg UserId);
        /// <summary>
        /// Removes both entries so that a later Init for this UserId passes the duplicate check and
        /// reloads from the server. Field changes that were not saved are discarded, and a missing
        /// entry is simply skipped.
        /// </summary>
        static void ObjectCharacterShareResetCharacter(JassStringArg UserId) {
            try
            {
                if (objects.ContainsKey(UserId))
                    objects.Remove(UserId);
                if (Scores.ContainsKey(UserId))
                    Scores.Remove(UserId);
                Trace.WriteLine("캐릭터 리셋");
            } catch { }
        }

        delegate void ObjectCharacterShareSetIntPrototype(JassStringArg UserId, JassStringArg Field, JassInteger value);
        /// <summary>
        /// Stores the integer as a long JValue, replacing any earlier value of the field whatever
        /// its type.
        /// </summary>
        static void ObjectCharacterShareSetInt(JassStringArg UserId, JassStringArg Field, JassInteger value)
        {
            if (UserId == null || Field == null)
                return;

            if (objects.ContainsKey(UserId))
            {

                // JObject.Add throws when the property already exists, so the old value is removed
                // first. This makes every setter here an overwrite.
                if (objects[UserId].ContainsKey(Field))
                    objects[UserId].Remove(Field);

                objects[UserId].Add(Field, new JValue((long)(int)value));

            }
        }

        delegate JassInteger ObjectCharacterShareGetIntPrototype(JassStringArg UserId, JassStringArg Field);
        static JassInteger ObjectCharacterShareGetInt(JassStringArg UserId, JassStringArg Field)
        {

            if (UserId == null || Field == null)
                return 0;


            // Returns 0 when the player or the field is absent. Otherwise the stored token is
            // converted with Newtonsoft's Value<int>.
            return (objects.ContainsKey(UserId) && objects[UserId].ContainsKey(Field) ? objects[UserId][Field].Value<int>() : 0);
        }

        delegate void ObjectCharacterShareSetStringPrototype(JassStringArg UserId, JassStringArg Field, JassStringArg value);
        static void ObjectCharacterShareSetString(JassStringArg UserId, JassStringArg Field, JassStringArg value)
        {
            if (UserId == null || Field == null)
                return;



            if (objects.ContainsKey(UserId))
            {

                if (objects[UserId].ContainsKey(Field))
                    objects[UserId].Remove(Field);

                objects[UserId].Add(Field, new JValue((string)value));

            }


        }

        delegate JassStringRet ObjectCharacterShareGetStringPrototype(JassStringArg UserId, JassStringArg Field);
        static JassStringRet ObjectCharacterShareGetString(JassStringArg UserId, JassStringArg Field)
        {

            if (UserId == null || Field == null)
                return string.Empty;


            // An absent player or field yields string.Empty rather than null.
            return (objects.ContainsKey(UserId) && objects[UserId].ContainsKey(Field) ? objects[UserId][Field].Value<string>() : string.Empty);
        }

        delegate void ObjectCharacterShareSetBooleanPrototype(JassStringArg UserId, JassStringArg Field, JassBoolean value);
        static void ObjectCharacterShareSetBoolean(JassStringArg UserId, JassStringArg Field, JassBoolean value)
        {
            if (UserId == null || Field == null)
                return;



            if (objects.ContainsKey(UserId))
            {

                if (objects[UserId].ContainsKey(Field))
                    objects[UserId].Remove(Field);

                objects[UserId].Add(Field, new JValue((bool)value));
            }



        }

        delegate JassBoolean ObjectCharacterShareGetBooleanPrototype(JassStringArg UserId, JassStringArg Field);
        static JassBoolean ObjectCharacterShareGetBoolean(JassStringArg UserId, JassStringArg Field)
        {
            if (UserId == null || Field == null)
                return false;


            // Returns false for an absent player or field, so a stored false and a missing field
            // read the same.
            return objects.ContainsKey(UserId) && objects[UserId].ContainsKey(Field) ? objects[UserId][Field].Value<bool>() : false;
        }

        delegate void ObjectCharacterShareSetRealPrototype(JassStringArg UserId, JassStringArg Field, JassRealArg value);
        static void ObjectCharacterShareSetReal(JassStringArg UserId, JassStringArg Field, JassRealArg value)
        {
            if (UserId == null || Field == null)
                return;



            if (objects.ContainsKey(UserId))
            {

                if (objects[UserId].ContainsKey(Field))
                    objects[UserId].Remove(Field);

                objects[UserId].Add(Field, new JValue((float)value));

            }



        }

        delegate JassRealRet ObjectCharacterShareGetRealPrototype(JassStringArg UserId, JassStringArg Field);
        static JassRealRet ObjectCharacterShareGetReal(JassStringArg UserId, JassStringArg Field)
        {

            if (UserId == null || Field == null)
                return 0;


            // Returns 0 for an absent player or field, and otherwise reads the token as a float,
            // the type SetReal stores.
            return (objects.ContainsKey(UserId) && objects[UserId].ContainsKey(Field) ? objects[UserId][Field].Value<float>() : 0);
        }


        delegate void ObjectCharacterShareRemoveFieldPrototype(JassStringArg UserId, JassStringArg Field);
        static void ObjectCharacterShareRemoveField(JassStringArg UserId, JassStringArg Field)
        {
            if (UserId == null || Field == null)
                return;

            // JObject.Remove returns false for a missing field, so removing an absent field does
            // nothing.
            if (objects.ContainsKey(UserId))
                objects[UserId].Remove(Field);
        }

        delegate void ObjectCharacterShareClearFieldPrototype(JassStringArg UserId);
        static void ObjectCharacterShareClearField(JassStringArg UserId)
        {
            if (UserId == null)
                return;

            // RemoveAll empties the object but keeps it and the score registered. Setters keep
            // working, and Init for this UserId still returns -3 until ResetCharacter.
            if (objects.ContainsKey(UserId))
                objects[UserId].RemoveAll();
        }


        /// <summary>
        /// Passes a delegate for each of the thirteen natives to Natives.Add, starting with Init
        /// and Save.
        /// </summary>
        internal static void Initialize()
        {
            Natives.Add(new ObjectCharacterShareInitPrototype(ObjectCharacterShareInit));
            Natives.Add(new ObjectCharacterShareSavePrototype(ObjectCharacterShareSave));

            Natives.Add(new ObjectCharacterShareSetIntPrototype(ObjectCharacterShareSetInt));
            Natives.Add(new ObjectCharacterShareGetIntPrototype(ObjectCharacterShareGetInt));

            Natives.Add(new ObjectCharacterShareSetStringPrototype(ObjectCharacterShareSetString));
            Natives.Add(new ObjectCharacterShareGetStringPrototype(ObjectCharacterShareGetString));

            Natives.Add(new ObjectCharacterShareSetBooleanPrototype(ObjectCharacterShareSetBoolean));
            Natives.Add(new ObjectCharacterShareGetBooleanPrototype(ObjectCharacterShareGetBoolean));

            Natives.Add(new ObjectCharacterShareSetRealPrototype(ObjectCharacterShareSetReal));
            Natives.Add(new ObjectCharacterShareGetRealPrototype(ObjectCharacterShareGetReal));

            Natives.Add(new ObjectCharacterShareRemoveFieldPrototype(ObjectCharacterShareRemoveField));
            Natives.Add(new ObjectCharacterShareClearFieldPrototype(ObjectCharacterShareClearField));

            Natives.Add(new ObjectCharacterShareResetCharacterPrototype(ObjectCharacterShareResetCharacter));

        }


    }
}
