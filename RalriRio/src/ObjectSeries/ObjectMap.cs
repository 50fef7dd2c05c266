/*
 * Holds one JSON object for the whole map, fetched from the server, and passes read-only typed
 * getters for its fields to the script as natives. ObjectMapInit replaces the object with the
 * parsed reply and falls back to an empty one. OnMapEnd resets it so the next map starts empty,
 * and before any Init the getters return their defaults.
 */
using Cirnix.JassNative.JassAPI;
using RalriRio.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Net.Http;

namespace RalriRio.ObjectSeries
{
    static class ObjectMap
    {

        /// <summary>
        /// Shared by every getter. ObjectMapInit and OnMapEnd replace it as a whole rather than
        /// editing it in place.
        /// </summary>
        static JObject obj = new JObject();
        /// <summary>
        /// Request body for Connector.Post, of which ObjectMapInit fills only MapId and SecretKey.
        /// </summary>
        private class ReqModel
        {
            public string MapId { get; set; }
            public string UserId { get; set; }
            public string Character { get; set; }
            public string SecretKey { get; set; }
            public string log { get; set; }
            public decimal Score { get; set; }
            public string ObjectCode { get; set; }
        }
        delegate JassInteger ObjectMapInitPrototype(JassStringArg MapId,JassStringArg SecretKey);
        /// <summary>
        /// Returns 0 whether or not the load worked, because a failed request or an unparsable
        /// reply is swallowed and leaves an empty object. The script cannot tell a missing map
        /// object from a failure, and -1 comes from an exception outside the inner block.
        /// </summary>
        static JassInteger ObjectMapInit(JassStringArg MapId, JassStringArg SecretKey)
        {
            try
            {
                ReqModel req = new ReqModel()
                {
                    SecretKey = SecretKey,
                    MapId = MapId
                };
                JObject Obj = null;
                try
                {
                    string result = Common.Connector.Post("api/JNObjects/InitObjectMap", req, SecretKey, MapId);
                    Obj = JObject.Parse(result);
                } catch
                {

                }
   
                if (Obj == null)
                    Obj = new JObject();
                // Assigning the object, even an empty one, discards whatever an earlier Init
                // loaded.
                obj = Obj;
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
                return -1;
            }
        }
        delegate JassInteger ObjectMapGetIntPrototype(JassStringArg Field);
        static JassInteger ObjectMapGetInt(JassStringArg Field)
        {

            if (Field == null)
                return 0;


            // Absent fields read as 0. For example, after a reply of {"level":3}, GetInt("level")
            // returns 3 and GetInt("other") returns 0.
            return (obj.ContainsKey(Field) ? obj[Field].Value<int>() : 0);
        }

        delegate JassStringRet ObjectMapGetStringPrototype(JassStringArg Field);
        static JassStringRet ObjectMapGetString(JassStringArg Field)
        {

            if (Field == null)
                return string.Empty;


            return (obj.ContainsKey(Field) ? obj[Field].Value<string>() : string.Empty);
        }

        delegate JassBoolean ObjectMapGetBooleanPrototype(JassStringArg Field);
        static JassBoolean ObjectMapGetBoolean(JassStringArg Field)
        {
            if (Field == null)
                return false;


            return obj.ContainsKey(Field) ? obj[Field].Value<bool>() : false;
        }

        delegate JassRealRet ObjectMapGetRealPrototype(JassStringArg Field);
        static JassRealRet ObjectMapGetReal(JassStringArg Field)
        {

            if (Field == null)
                return 0;


            return (obj.ContainsKey(Field) ? obj[Field].Value<float>() : 0);
        }

        internal static void Initialize()
        {
            Natives.Add(new ObjectMapInitPrototype(ObjectMapInit));
            Natives.Add(new ObjectMapGetIntPrototype(ObjectMapGetInt));
            Natives.Add(new ObjectMapGetStringPrototype(ObjectMapGetString));
            Natives.Add(new ObjectMapGetBooleanPrototype(ObjectMapGetBoolean));
            Natives.Add(new ObjectMapGetRealPrototype(ObjectMapGetReal));

        }

        internal static void OnMapEnd()
        {
            // A new object rather than RemoveAll, so the getters return defaults until the next
            // ObjectMapInit.
            obj = new JObject();
        }

    }
}
