/*
 * Sends JSON payloads to a game server over HTTP and returns each reply body as a string, and
 * exposes two native callbacks to the Jass runtime. The two authenticated Post overloads read
 * state from Local. They refuse to send, returning a status message instead, while LastHash is
 * empty. They attach headers derived from the secret key, body length, last hash and map id. The
 * user overload also needs a connect code, taken from FixUserCode when set or else from
 * Local.ConnectCode by lowercased user id. Initialize registers the natives, OnMapLoad resets the
 * fixed user fields on each map load, and TestExec answers a set of api method names from files
 * under local folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Cirnix.JassNative.JassAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalriRio.Common
{
    public static class Connector
    {
        /// <summary>
        /// Signature of the native backed by PVPUse; both arguments arrive as Jass string
        /// arguments.
        /// </summary>
        private delegate void PVPUsePrototype(JassStringArg MapId, JassStringArg SecretKey);
        private delegate JassBoolean UsePrototype();
        /// <summary>
        /// Built from Host on every access, so a changed environment variable takes effect on the
        /// next request; method paths are appended directly after the trailing slash, e.g.
        /// "api/RPG/GetLoadCode" becomes the base followed by that path.
        /// </summary>
        internal static string Url => "http://" + Host + ":5050/";
        /// <summary>
        /// Falls back to a fixed default address only when GAME_SERVER_HOST is not set at all; an
        /// empty value is used as is.
        /// </summary>
        private static string Host => Environment.GetEnvironmentVariable("GAME_SERVER_HOST") ?? "203.0.113.10";

        /// <summary>
        /// Callers get either the server reply or a Korean status string, and can tell them apart
        /// only by content.
        /// </summary>
        internal static string Post(string method, object obj, string SecretKey, string MapId)
        {
            // Read once so the emptiness check and the se header use the same value.
            string _LastHash = Local.LastHash;

            if (String.IsNullOrEmpty(_LastHash))
            {
                return "사용할 수 없는 상태입니다.";
            }

            // No connect code is sent by this overload, yet an empty ConnectCode map still blocks
            // the request.
            if (Local.ConnectCode.Count == 0)
            {
                return "사용할 수 없는 상태입니다.";
            }

            using (HttpClient client = new HttpClient())
            {
                using (HttpContent content = new StringContent(JsonConvert.SerializeObject(obj), System.Text.Encoding.UTF8, "application/json"))
                {

                    // The call below waits on Result, so the calling thread blocks for up to these
                    // 10 seconds, and a timeout or network failure surfaces as an
                    // AggregateException.
                    client.Timeout = new TimeSpan(0, 0, 10);
                    // SHA-512 hex of the Base64 of the secret key joined to the decimal UTF-8 body
                    // length, e.g. key "k" with the 2-byte body "{}" hashes the Base64 of "k2".
                    content.Headers.Add("gi", SHA512HashFunc(BASE64EncodeFunc(SecretKey + content.Headers.ContentLength.ToString())));
                    // Binds the last map hash to this map id by hashing their concatenation.
                    content.Headers.Add("se", SHA512HashFunc(_LastHash + MapId));
                    content.Headers.Add("mapid", MapId);

                    return (client.PostAsync(Url + method, content)).Result.Content.ReadAsStringAsync().Result;
                }
            }

        }

        /// <summary>
        /// Both fields are cleared by OnMapLoad, so any override lasts only until the next map
        /// load.
        /// </summary>
        internal static string FixUserId = "";
        internal static string FixUserCode = "";

        /// <summary>
        /// Same as the first overload plus a ConnectCode header identifying the user.
        /// </summary>
        internal static string Post(string method, object obj, string SecretKey, string MapId, string UserId)
        {
            string _LastHash = Local.LastHash;
            string _ConnectCode = null;

            if (String.IsNullOrEmpty(_LastHash))
            {
                return "사용할 수 없는 상태입니다.";
            }

            // A non-empty FixUserCode wins for every user and skips the ConnectCode map checks
            // entirely.
            if (!String.IsNullOrEmpty(FixUserCode))
            {
                _ConnectCode = FixUserCode;
            }
            else
            {
                if (Local.ConnectCode.Count == 0)
                {
                    return "사용할 수 없는 상태입니다.";
                }

                // Lookup uses the lowercased id, so map keys must be stored lowercase to match.
                if (!Local.ConnectCode.ContainsKey(UserId.ToLower()))
                {
                    return "해당하는 아이디의 연결코드가 없습니다.";
                }

                _ConnectCode = Local.ConnectCode[UserId.ToLower()];
            }

            using (HttpClient client = new HttpClient())
            {
                using (HttpContent content = new StringContent(JsonConvert.SerializeObject(obj), System.Text.Encoding.UTF8, "application/json"))
                {

                    client.Timeout = new TimeSpan(0, 0, 10);
                    content.Headers.Add("gi", SHA512HashFunc(BASE64EncodeFunc(SecretKey + content.Headers.ContentLength.ToString())));
                    content.Headers.Add("se", SHA512HashFunc(_LastHash + MapId));
                    content.Headers.Add("mapid", MapId);
                    content.Headers.Add("ConnectCode", _ConnectCode);
                    return (client.PostAsync(Url + method, content)).Result.Content.ReadAsStringAsync().Result;
                }
            }

        }

        /// <summary>
        /// Serializes obj and reparses it as a JObject so fields can be read by name whatever the
        /// object's type. Character data lives at UserData/&lt;UserId&gt;/&lt;Character&gt; for
        /// both save codes and object codes, so SetSaveCode and SaveObjectCharacter write the same
        /// file and the two character load methods read whichever was written last.
        /// </summary>
        private static string TestExec(string method, object obj, string MapId)
        {


            JObject json = JObject.Parse(JsonConvert.SerializeObject(obj));

            // The three root folders are created first so later existence checks and writes have a
            // parent.
            if (!Directory.Exists("UserData"))
            {
                Directory.CreateDirectory("UserData");
            }

            if (!Directory.Exists("UserObject"))
            {
                Directory.CreateDirectory("UserObject");
            }

            if (!Directory.Exists("MapInfo"))
            {
                Directory.CreateDirectory("MapInfo");
            }

            // 로드
            if (method == "api/RPG/GetLoadCode")
            {
                string UserId = json["UserId"].Value<string>();
                string Character = json["Character"].Value<string>();

                // A missing file falls through to the empty-string return at the end.
                if (File.Exists("UserData/" + UserId + "/" + Character))
                {
                    return File.ReadAllText("UserData/" + UserId + "/" + Character);
                }

            }
            else if (method == "api/RPG/SetSaveCode")
            {

                string UserId = json["UserId"].Value<string>();
                string Character = json["Character"].Value<string>();
                string Code = json["Code"].Value<string>();

                // The per-user folder is created on demand, since only the root folders exist
                // beforehand.
                if (!Directory.Exists("UserData/" + UserId))
                {
                    Directory.CreateDirectory("UserData/" + UserId);
                }

                if (File.Exists("UserData/" + UserId + "/" + Character))
                {
                    File.Delete("UserData/" + UserId + "/" + Character);
                }

                File.WriteAllText("UserData/" + UserId + "/" + Character, Code);
                return "저장이 성공적으로 되었습니다.";

            }
            else if (method == "api/JNObjects/SaveObjectCharacter")
            {
                string UserId = json["UserId"].Value<string>();
                string Character = json["Character"].Value<string>();
                string ObjectCode = json["ObjectCode"].Value<string>();

                if (!Directory.Exists("UserData/" + UserId))
                {
                    Directory.CreateDirectory("UserData/" + UserId);
                }

                if (File.Exists("UserData/" + UserId + "/" + Character))
                {
                    File.Delete("UserData/" + UserId + "/" + Character);
                }

                File.WriteAllText("UserData/" + UserId + "/" + Character, ObjectCode);
                return "저장이 성공적으로 되었습니다.";
            }
            else if (method == "api/JNObjects/InitObjectCharacter")
            {
                string UserId = json["UserId"].Value<string>();
                string Character = json["Character"].Value<string>();

                if (File.Exists("UserData/" + UserId + "/" + Character))
                {
                    return File.ReadAllText("UserData/" + UserId + "/" + Character);
                }
            }
            else if (method == "api/JNObjects/SaveObjectUser")
            {
                string UserId = json["UserId"].Value<string>();
                string ObjectCode = json["ObjectCode"].Value<string>();

                if (!Directory.Exists("UserData/" + UserId))
                {
                    Directory.CreateDirectory("UserData/" + UserId);
                }

                // User-level objects are stored as a single file per user under UserObject, apart
                // from character files.
                if (File.Exists("UserObject/" + UserId))
                {
                    File.Delete("UserObject/" + UserId);
                }

                File.WriteAllText("UserObject/" + UserId, ObjectCode);
                return "저장이 성공적으로 되었습니다.";
            }
            else if (method == "api/JNObjects/InitObjectUser")
            {
                string UserId = json["UserId"].Value<string>();
                string Character = json["Character"].Value<string>();

                if (File.Exists("UserObject/" + UserId))
                {
                    return File.ReadAllText("UserObject/" + UserId);
                }
            }
            else if (method == "api/JNObjects/InitObjectMap")
            {
                // Only a file already placed at MapInfo/<MapId>/MapInfo is returned; otherwise the
                // result is an empty string.
                if (File.Exists("MapInfo/" + MapId + "/MapInfo"))
                {
                    return File.ReadAllText("MapInfo/" + MapId + "/MapInfo");
                }
            }
            else if (method == "api/JNObjects/GetCharacterList")
            {
                string UserId = json["UserId"].Value<string>();
                string Character = json["Character"].Value<string>();
                List<string> CharacterNames = new List<string>();

                // Every file or subfolder name under the user's folder counts as a character; a
                // missing folder makes GetFileSystemEntries throw DirectoryNotFoundException.
                foreach (string USFile in Directory.GetFileSystemEntries("UserData/" + UserId))
                {
                    CharacterNames.Add((new FileInfo(USFile)).Name);
                }

                // Produces JSON of the form {"CharacterList":[...]} with names in the order the
                // file system returns them.
                return JsonConvert.SerializeObject(new
                {
                    CharacterList = CharacterNames.ToArray()
                });
            }

            // Reached by unknown method names and by load requests whose file is missing.
            return "";
        }

        /// <summary>
        /// Sends no authentication headers and skips the Local checks, so it works before LastHash
        /// is set.
        /// </summary>
        public static string Post(string method, object obj)
        {

            using (HttpClient client = new HttpClient())
            {
                using (HttpContent content = new StringContent(JsonConvert.SerializeObject(obj), System.Text.Encoding.UTF8, "application/json"))
                {
                    client.Timeout = new TimeSpan(0, 0, 10);
                    return (client.PostAsync(Url + method, content)).Result.Content.ReadAsStringAsync().Result;
                }
            }
        }

        /// <summary>
        /// The method argument is the full target URL and is not appended to Url.
        /// </summary>
        public static string PostUrl(string method, object obj)
        {

            using (HttpClient client = new HttpClient())
            {
                using (HttpContent content = new StringContent(JsonConvert.SerializeObject(obj), System.Text.Encoding.UTF8, "application/json"))
                {
                    client.Timeout = new TimeSpan(0, 0, 10);
                    return (client.PostAsync(method, content)).Result.Content.ReadAsStringAsync().Result;
                }
            }
        }

        /// <summary>
        /// Issues a GET, not a POST, against TIME_SERVER_URL or a fixed default base when that
        /// variable is unset.
        /// </summary>
        public static string TimeServerPost(string method)
        {
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = new TimeSpan(0, 0, 10);
                return (client.GetAsync((Environment.GetEnvironmentVariable("TIME_SERVER_URL") ?? "http://203.0.113.11:8080/") + method)).Result.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>
        /// Same as TimeServerPost but based on TIME_SERVER2_URL.
        /// </summary>
        public static string TimeServerPost2(string method)
        {
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = new TimeSpan(0, 0, 10);
                return (client.GetAsync((Environment.GetEnvironmentVariable("TIME_SERVER2_URL") ?? "https://time2.gameservice.example/") + method)).Result.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>
        /// Identical to the unauthenticated Post apart from a 5-second timeout.
        /// </summary>
        public static string Post2(string method, object obj)
        {

            using (HttpClient client = new HttpClient())
            {
                using (HttpContent content = new StringContent(JsonConvert.SerializeObject(obj), System.Text.Encoding.UTF8, "application/json"))
                {
                    client.Timeout = new TimeSpan(0, 0, 5);
                    return (client.PostAsync(Url + method, content)).Result.Content.ReadAsStringAsync().Result;
                }
            }
        }

        /// <summary>
        /// The reply is trimmed because it is used as an address string.
        /// </summary>
        internal static string SocketUrl()
        {
            // Asks Host on port 5000, not the 5050 port used by Url, for the nowIP path and writes
            // the result to Trace.
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = new TimeSpan(0, 0, 10);

                string address = client.GetStringAsync("http://" + Host + ":5000/nowIP").Result.Trim();
                Trace.WriteLine(address);
                return address;
            }
        }

        /// <summary>
        /// Characters outside ASCII become '?' before hashing; the 64-byte digest is written as 128
        /// lowercase hex characters.
        /// </summary>
        private static string SHA512HashFunc(string str)
        {
            var sb = new System.Text.StringBuilder();
            using (var hash = new SHA512Managed())
            {
                byte[] result = hash.ComputeHash(System.Text.Encoding.ASCII.GetBytes(str));
                for (int i = 0; i < result.Length; i++)
                {
                    sb.Append(result[i].ToString("x2"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// ASCII bytes to Base64, e.g. "ab1" becomes "YWIx".
        /// </summary>
        private static string BASE64EncodeFunc(string str)
        {
            return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(str));
        }

        /// <summary>
        /// Gives the Jass caller true.
        /// </summary>
        private static JassBoolean Use()
        {
            try
            {
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }

            return false;
        }

        /// <summary>
        /// Logs the map hash and network state with a timestamp, then records start time, map id
        /// and secret key in PVP.
        /// </summary>
        private static void PVPUse(JassStringArg MapId, JassStringArg SecretKey)
        {
            try
            {
                bool isBnet = Local.IsBNET;

                Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "현재 맵 Hash정보 : " + Local.GetHash());

                Trace.WriteLine(string.Format("{0}현재 BN 연결정보 : {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), isBnet));

                // These assignments run before the checks below, so PVP is updated even off the
                // network or with an empty LastHash.
                PVP.StartTime = DateTime.Now;

                PVP.MapId = MapId;
                PVP.SecretKey = SecretKey;

                if (isBnet == false)
                {
                    return;
                }

                if (String.IsNullOrEmpty(Local.LastHash))
                {
                    return;
                }


            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }


        }


        /// <summary>
        /// Fire-and-forget: async void lets callers continue at once, and the empty catch keeps a
        /// failed report from throwing back into them.
        /// </summary>
        private static async void Loging(Exception e)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    using (StringContent content = new StringContent(JsonConvert.SerializeObject(new
                    {
                        ExceptionMessage = e.Message,
                        StackTrace = e.StackTrace
                    }), System.Text.Encoding.UTF8, "application/json"))
                    {
                        await client.PostAsync("https://gameservice.example/api/APICommon/SendException2", content);
                    }
                }
            }
            catch { }
        }

        internal static void Initialize()
        {

            // 기본 C#에 함수 등록
            Natives.Add(new UsePrototype(Use));
            // After this, Use and PVPUse can be invoked from Jass with the prototypes' signatures.
            Natives.Add(new PVPUsePrototype(PVPUse));
        }



        /// <summary>
        /// Resets the fixed user fields before any early return, so a previous map's override never
        /// carries over.
        /// </summary>
        internal static void OnMapLoad()
        {
            // 로컬변수 초기화
            FixUserId = "";
            FixUserCode = "";

            try
            {
                try
                {

                    if (!Local.IsBNET)
                    {
                        return;
                    }
                }
                catch
                {
                    // A failure while reading IsBNET is treated like being off the network and is
                    // not reported.
                    return;
                }



                string nowdata = Local.GetName();

                if (nowdata == string.Empty)
                {
                    return;
                }

                // Expects a name with at least one '/'; otherwise Splits[1] throws and the outer
                // catch reports it through Loging. For example, "abc/abc" gives matching halves,
                // while "abc/xyz" does not.
                string[] Splits = nowdata.Split(new char[] { '/' });
                bool _IsCreator = Splits[0] == Splits[1];
                bool _IsDifUBuffer = Local.LoginBuffer != nowdata;
            }
            catch (Exception e)
            {
                Loging(e);
            }
        }
    }
}
