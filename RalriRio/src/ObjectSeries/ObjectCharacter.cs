/*
 * Exposes a set of natives to map script that keep one JSON object and one decimal score per user
 * in memory, load and save them through Connector.Post, and keep a WebSocket open for global chat.
 * Init fetches the stored object, adds the user's entries to objects and Scores, and starts
 * RunSocket. The setter and getter natives then edit that object, and Save, or a deferred end-game
 * save run at the next OnMapLoad, posts it back. The receive loop fills a concurrent message queue
 * that the Pop natives drain from the map thread. The sync natives split an object into
 * 256-character chunks and rebuild one from chunks, using UserId as given without the FixUserId
 * override that the other user natives apply.
 */
using Cirnix.JassNative;
using Cirnix.JassNative.JassAPI;
using RalriRio.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static RalriRio.Common.Connector;

namespace RalriRio.ObjectSeries
{
    /// <summary>
    /// All state is static, so each user's data and the one socket are shared by every call until
    /// OnMapLoad or OnMapEnd resets them.
    /// </summary>
    public static class ObjectCharacter
    {
        /// <summary>
        /// Set true by Init and false by OnMapLoad, OnMapEnd and ResetCharacter; RunSocket only
        /// schedules a reconnect while it is true.
        /// </summary>
        private static bool GameFlag = false;
        private static bool reconnectforce = false;
        /// <summary>
        /// The current socket, or null once CloseSocket has run; natives that use it without a null
        /// check fall into their catch blocks when it is null.
        /// </summary>
        private static ClientWebSocket client;
        /// <summary>
        /// Filled by the socket receive loop and drained by the Pop natives, so it must tolerate
        /// access from both sides at once. It is replaced rather than cleared at map load and map
        /// end, which drops every unread message.
        /// </summary>
        private static ConcurrentQueue<KeyValuePair<string, string>> GlobalMessage = new ConcurrentQueue<KeyValuePair<string, string>>();
        /// <summary>
        /// A user key here is what every setter, getter and score native requires; without it they
        /// do nothing or return a default.
        /// </summary>
        private static Dictionary<string, JObject> objects = new Dictionary<string, JObject>();
        /// <summary>
        /// Per-user character names cached by GetCharacterCount and read back by
        /// GetCharacterNameByIndex.
        /// </summary>
        private static Dictionary<string, string[]> characters = new Dictionary<string, string[]>();
        /// <summary>
        /// Only whole numbers are ever written here, since AddScore and SetScore take integers and
        /// ResetScore writes 0.
        /// </summary>
        private static Dictionary<string, decimal> Scores = new Dictionary<string, decimal>();
        /// <summary>
        /// Taken only by Init, so that its duplicate check and its two Add calls happen as one
        /// step.
        /// </summary>
        private static object lockobject = new object();
        private static bool join = false;
        /// <summary>
        /// Holds a pending end-game save request until the next OnMapLoad consumes it; null means
        /// none is pending.
        /// </summary>
        private static ReqModel EndGameAutoSaveModel { get; set; } = null;

        /// <summary>
        /// Wraps each handler in its matching delegate type and adds it to Natives. The delegates
        /// at the end of the class fix the argument and return types that each handler receives.
        /// </summary>
        internal static void Initialize()
        {
            Natives.Add(new ObjectCharacterInitPrototype(ObjectCharacterInit));
            Natives.Add(new ObjectCharacterSavePrototype(ObjectCharacterSave));
            Natives.Add(new ObjectCharacterUseEndGameSavePrototype(ObjectCharacterUseEndGameSave));
            Natives.Add(new ObjectCharacterSetIntPrototype(ObjectCharacterSetInt));
            Natives.Add(new ObjectCharacterGetIntPrototype(ObjectCharacterGetInt));
            Natives.Add(new ObjectCharacterSetStringPrototype(ObjectCharacterSetString));
            Natives.Add(new ObjectCharacterGetStringPrototype(ObjectCharacterGetString));
            Natives.Add(new ObjectCharacterSetBooleanPrototype(ObjectCharacterSetBoolean));
            Natives.Add(new ObjectCharacterGetBooleanPrototype(ObjectCharacterGetBoolean));
            Natives.Add(new ObjectCharacterSetRealPrototype(ObjectCharacterSetReal));
            Natives.Add(new ObjectCharacterGetRealPrototype(ObjectCharacterGetReal));
            Natives.Add(new ObjectCharacterAddScorePrototype(ObjectCharacterAddScore));
            Natives.Add(new ObjectCharacterSetScorePrototype(ObjectCharacterSetScore));
            Natives.Add(new ObjectCharacterResetScorePrototype(ObjectCharacterResetScore));

            Natives.Add(new GetUserRankType2Prototype(GetUserRankType2));
            Natives.Add(new GetUserRankType1Prototype(GetUserRankType1));

            Natives.Add(new ObjectCharacterRemoveFieldPrototype(ObjectCharacterRemoveField));
            Natives.Add(new ObjectCharacterClearFieldPrototype(ObjectCharacterClearField));


            Natives.Add(new ObjectCharacterGetCharacterCountPrototype(ObjectCharacterGetCharacterCount));

            Natives.Add(new ObjectCharacterGetCharacterNameByIndexPrototype(ObjectCharacterGetCharacterNameByIndex));
            Natives.Add(new ObjectCharacterPopGlobalMessagePrototype(ObjectCharacterPopGlobalMessage));
            Natives.Add(new ObjectCharacterSendGlobalMessagePrototype(ObjectCharacterSendGlobalMessage));
            Natives.Add(new ObjectCharacterResetCharacterPrototype(ObjectCharacterResetCharacter));

            Natives.Add(new ObjectCharacterServerConnectCheckPrototype(ObjectCharacterServerConnectCheck));
            Natives.Add(new ObjectCharacterPopGlobalMessageFormatPrototype(ObjectCharacterPopGlobalMessageFormat));
            Natives.Add(new ObjectCharacterGetUserScorePrototype(ObjectCharacterGetUserScore));
            Natives.Add(new ObjectCharacterGetSyncDataCountPrototype(ObjectCharacterGetSyncDataCount));
            Natives.Add(new ObjectCharacterGetSyncDataPrototype(ObjectCharacterGetSyncData));
            Natives.Add(new ObjectCharacterSetSyncDataPrototype(ObjectCharacterSetSyncData));
            Natives.Add(new ObjectCharacterBeginSyncPrototype(ObjectCharacterBeginSync));
            Natives.Add(new ObjectCharacterEndSyncPrototype(ObjectCharacterEndSync));
        }



        /// <summary>
        /// Sorts names with the Windows shell comparison, which treats runs of digits as numbers,
        /// so "Hero2" sorts before "Hero10", where ordinal order would put "Hero10" first.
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
        internal static void OnMapLoad()
        {
            if (EndGameAutoSaveModel != null)
            {
                try
                {
                    // The deferred end-game save runs at the next map load, using whatever object
                    // and score were left in memory for the user. It must therefore run before
                    // objects.Clear() and Scores.Clear() below. Any failure, including a missing
                    // user, is swallowed so that loading still proceeds.
                    EndGameAutoSaveModel.ObjectCode = JsonConvert.SerializeObject(objects[EndGameAutoSaveModel.UserId]);
                    EndGameAutoSaveModel.Score = Scores[EndGameAutoSaveModel.UserId];
                    Connector.Post("api/JNObjects/SaveObjectCharacter", EndGameAutoSaveModel, EndGameAutoSaveModel.SecretKey, EndGameAutoSaveModel.MapId, EndGameAutoSaveModel.UserId);
                }
                catch
                {

                }
                // Cleared whether or not the post succeeded, so the deferred save is attempted
                // only once.
                EndGameAutoSaveModel = null;
            }
            objects.Clear();
            Scores.Clear();
            // Swapped before CloseSocket; the receive loop reads this field on every enqueue, so
            // any message it still delivers goes into the new queue.
            GlobalMessage = new ConcurrentQueue<KeyValuePair<string, string>>();
            GameFlag = false;
            CloseSocket();
            // Reset only after the old socket is closed, so the next Init can reconnect even if
            // the server had forced a disconnect.
            reconnectforce = false;
        }
        internal static void OnMapEnd()
        {
            // objects and Scores are kept until the next OnMapLoad, which saves a requested
            // end-game save from them and then clears them.
            GameFlag = false;
            CloseSocket();
            GlobalMessage = new ConcurrentQueue<KeyValuePair<string, string>>();
            reconnectforce = false;
            // Any half-finished chunk transfer is dropped here; OnMapLoad does not touch syncdata.
            syncdata.Clear();
        }

        /// <summary>
        /// Returns the server's reply text on success, or a readable failure message, for the map
        /// to show.
        /// </summary>
        private static JassStringRet ObjectCharacterSave(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character)
        {

            // This block only writes diagnostics. A user that was never initialised makes the
            // dictionary lookups throw, and the empty catch keeps that from stopping the save
            // attempt below.
            try
            {
                // As in the other user natives, a non-empty FixUserId replaces whatever user id
                // the map passed.
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                Trace.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {JsonConvert.SerializeObject(objects[UserId])}");

                Trace.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Scores[UserId]}");
                Trace.WriteLine(JsonConvert.SerializeObject(new { MapId, UserId, Character, Common.Local.LastHash, Score = Scores[UserId], Connect = client == null }));


            }
            catch
            {

            }


            try
            {
                // A save is refused unless the socket is open, even though the save itself goes
                // over Connector.Post and not the socket.
                if (client == null)
                {
                    Trace.WriteLine("서버와 연결이 끊겨있습니다.");
                    return "서버와 연결이 끊겨있습니다.";
                }
                else
                {
                    if (client.State != WebSocketState.Open)
                    {
                        Trace.WriteLine("서버와 연결이 끊겨있습니다.");
                        return "서버와 연결이 끊겨있습니다.";
                    }
                }

                // ObjectCode is the user's whole object serialised to a JSON string. An
                // uninitialised user throws KeyNotFoundException here, which the catch below turns
                // into a failure message.
                ReqModel m = new ReqModel { SecretKey = SecretKey, UserId = UserId, MapId = MapId, Character = Character, ObjectCode = JsonConvert.SerializeObject(objects[UserId]), Score = Scores[UserId] };
                var Result = Connector.Post("api/JNObjects/SaveObjectCharacter", m, SecretKey, MapId, UserId);
                Trace.WriteLine(Result);
                return Result;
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
                // The exception message is appended to the fixed text, so the map sees the cause.
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다." + e.Message;
            }





        }
        /// <summary>
        /// Return codes: 0 means loaded or started empty, -1 means bad authentication, -2 means in
        /// use, -5 means no link code, -3 means already initialised for this user, and -999 means
        /// a failed request, a reply that does not parse or another unexpected error. The
        /// unusable-state text still ends in 0 with an empty object.
        /// </summary>
        private static JassInteger ObjectCharacterInit(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                // Set before any checks, so it stays true even when Init returns -3, -2 or another
                // failure code.
                GameFlag = true;
                lock (lockobject)
                {
                    ReqModel m = new ReqModel { SecretKey = SecretKey, UserId = UserId, MapId = MapId, Character = Character };
                    // Both dictionaries are checked, so a user restored only through EndSync
                    // (present in objects but not in Scores) also gets -3.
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
                        var Result = Connector.Post("api/JNObjects/InitObjectCharacter", m, SecretKey, MapId, UserId);
                        Trace.WriteLine(Result);
                        // The replies are compared as exact strings, so any other text, including
                        // valid JSON, falls through to parsing below.
                        if (Result == "사용중")
                        {
                            return -2;
                        }
                        if (Result == "잘못된 인증입니다")
                        {
                            return -1;
                        }
                        if (Result == "해당하는 아이디의 연결코드가 없습니다.")
                        {
                            return -5;
                        }
                        // With the unusable-state reply, Obj stays null and no socket is started,
                        // yet the user is still added with an empty object.
                        if (Result != "사용할 수 없는 상태입니다.")
                        {
                            // The socket is started only after the reply parses.
                            Obj = JObject.Parse(Result);
                            RunSocket(MapId, UserId, Character);

                        }

                    }
                    catch
                    {
                        // Nothing is added, so a later Save cannot overwrite the stored object
                        // with an empty one.
                        return -999;
                    }
                    // Reached with a null Obj only through the unusable-state reply, because a
                    // parse failure has already returned -999.
                    if (Obj == null)
                    {
                        Obj = new JObject();
                    }
                    // The object and a zero score are always added together here, which is what
                    // lets the other natives treat a key in objects as a ready user.
                    objects.Add(UserId, Obj);
                    Scores.Add(UserId, 0.0M);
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



        /// <summary>
        /// Sends the given score with the map id and secret key, and returns the server's reply
        /// parsed as an integer. A failed request or a reply that is not an integer returns -2.
        /// </summary>
        private static JassInteger GetUserRankType1(JassStringArg MapId, JassStringArg SecretKey, JassInteger Score)
        {

            try
            {
                // No user id is sent, so the reply depends only on the map and the score.
                ReqModel m = new ReqModel { SecretKey = SecretKey, Score = (int)Score, MapId = MapId };

                var Result = Connector.Post("api/JNObjects/JNGetUserRankType1", m, SecretKey, MapId);

                return int.Parse(Result);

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
                return -2;
            }



        }
        /// <summary>
        /// Same flow as GetUserRankType1, but posts to the Type2 endpoint; failures likewise return
        /// -2.
        /// </summary>
        private static JassInteger GetUserRankType2(JassStringArg MapId, JassStringArg SecretKey, JassInteger Score)
        {

            try
            {
                ReqModel m = new ReqModel { SecretKey = SecretKey, Score = (int)Score, MapId = MapId };

                var Result = Connector.Post("api/JNObjects/JNGetUserRankType2", m, SecretKey, MapId);

                return int.Parse(Result);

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
                return -2;
            }

        }

        /// <summary>
        /// Forgets the user's object and score so that Init can run again for them without getting
        /// -3. It also closes the shared socket and stops reconnection, whichever user is reset.
        /// </summary>
        private static void ObjectCharacterResetCharacter(JassStringArg UserId)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                if (objects.ContainsKey(UserId))
                {
                    objects.Remove(UserId);
                }
                if (Scores.ContainsKey(UserId))
                {
                    Scores.Remove(UserId);
                }
                GameFlag = false;
                CloseSocket();
                Trace.WriteLine("캐릭터 리셋");
            }
            catch
            {

            }
        }
        /// <summary>
        /// Casting the decimal score to int throws OverflowException once the score leaves the int
        /// range, for example after many AddScore calls near the limit; the catch then makes the
        /// native return 0.
        /// </summary>
        private static JassInteger ObjectCharacterGetUserScore(JassStringArg UserId)
        {

            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }

                if (Scores.ContainsKey(UserId))
                {
                    return (int)Scores[UserId];
                }


            }
            catch
            {

            }
            return 0;
        }
        /// <summary>
        /// Reports true only while the socket is open. A null client throws inside the try and is
        /// reported as false.
        /// </summary>
        private static JassBoolean ObjectCharacterServerConnectCheck()
        {

            try
            {
                if (client.State != WebSocketState.Open)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }
        /// <summary>
        /// This is async void, so callers cannot await it or see its exceptions, and Init returns
        /// before the connection is made. Each call closes the previous client and replaces it;
        /// the loop reads only its own socket.
        /// </summary>
        public static async void RunSocket(string MapId, string UserId, string Character)
        {
            // Holds this call's own socket, so the loop and the reconnect check keep working on it
            // even after another call replaces client.
            ClientWebSocket socket = null;
            try
            {
                Trace.WriteLine("웹소켓 준비");
                // The host comes from Connector.SocketUrl, and port 5000 is fixed here.
                var url = "ws://" + Common.Connector.SocketUrl() + ":5000";
                Trace.WriteLine(url);
                // Closes any earlier socket first, so only one socket is ever stored in client.
                CloseSocket();
                socket = client = new ClientWebSocket();
                // Header values are URL-encoded, so user ids and character names with spaces or
                // non-ASCII text survive in HTTP headers.
                client.Options.SetRequestHeader("MapId", WebUtility.UrlEncode(MapId));
                client.Options.SetRequestHeader("UserId", WebUtility.UrlEncode(UserId));
                client.Options.SetRequestHeader("Character", WebUtility.UrlEncode(Character));
                client.Options.SetRequestHeader("Hash", WebUtility.UrlEncode(Local.LastHash));
                await client.ConnectAsync(new Uri(url + "/Origin"), CancellationToken.None);
                Trace.WriteLine("연결됨 메세지 수신 준비");

                // Not awaited, so the pings run alongside this receive loop and stop on their own
                // once the socket fails.
                PingPong(socket);
                while (true)
                {
                    // Only result.Count bytes of each read are decoded, and each read is parsed as
                    // one complete JSON object. A parse error or a closed socket leaves the loop
                    // through the general catch, which may start a reconnect.
                    var buffer = new byte[4096];
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    var data = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    JObject rj = JObject.Parse(data);
                    Trace.WriteLine(data);
                    // Message types other than usermsg and disconn are logged and ignored.
                    if (rj["msgtype"].Value<string>() == "usermsg")
                    {
                        // The text arrives base64-encoded UTF-8 and is cut to 500 characters, so a
                        // 620-character message is queued as its first 500.
                        var msg = Encoding.UTF8.GetString(Convert.FromBase64String(rj["msg"].Value<string>()));
                        if (msg.Length > 500)
                        {
                            msg = msg.Substring(0, 500);
                        }
                        // The sender id becomes the key that the Pop natives show before the
                        // message.
                        GlobalMessage.Enqueue(new KeyValuePair<string, string>(rj["id"].Value<string>(), msg));
                    }
                    if (rj["msgtype"].Value<string>() == "disconn")
                    {
                        Trace.WriteLine("서버 요청으로 연결해제 재연결 불가능");
                        // A server "disconn" blocks reconnection until the next map load or map
                        // end resets the flag. CloseSocket aborts this socket, so the next receive
                        // throws and ends this loop.
                        reconnectforce = true;
                        CloseSocket();
                    }
                }
            }
            catch (PlatformNotSupportedException)
            {
                // ClientWebSocket raises this on systems without WebSocket support. The user is
                // told so, and the whole process is ended.
                MessageBox.Show("현재의 OS에서는 사용이 불가능하십니다. OS를 업데이트 해주세요");
                Process.GetCurrentProcess().Kill();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                if (e.InnerException != null)
                {
                    Trace.WriteLine(e.StackTrace);
                }
                // Reconnection happens every 30 seconds only while a game is active and the server
                // has not forced a disconnect. It works by calling the method again rather than
                // looping, and only if the game is still on and no other socket has replaced or
                // closed this one during the wait.
                if (GameFlag)
                {
                    if (!reconnectforce)
                    {
                        Trace.WriteLine("재연결 대기중");
                        await Task.Delay(30000);
                        if (GameFlag && socket == client)
                            RunSocket(MapId, UserId, Character);
                    }
                }
            }
        }
        /// <summary>
        /// Sends the text "ping" every 10 seconds on the given socket until a send fails, which
        /// ends the task without a trace. Any exception is swallowed, because this is async void.
        /// </summary>
        private static async void PingPong(ClientWebSocket socket)
        {
            try
            {
                // One buffer is built once and reused for every ping.
                var tmp = new ArraySegment<byte>(Encoding.UTF8.GetBytes("ping"));
                while (true)
                {
                    await Task.Delay(10000);
                    await socket.SendAsync(tmp, WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Tears down whatever client is current and always leaves client null, even if any step
        /// throws.
        /// </summary>
        private static void CloseSocket()
        {
            try
            {
                try
                {
                    if (client == null)
                    {
                        return;
                    }
                    // The "close" text is sent without awaiting, and Abort follows at once.
                    client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("close")), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch
                {


                }
                // Aborting makes pending receives and sends on this socket fail, which is how the
                // receive loop and PingPong end.
                client.Abort();
                client.Dispose();
            }
            catch
            {
            }
            finally
            {
                client = null;
            }
        }
        /// <summary>
        /// Only records the request. The save itself happens at the next OnMapLoad, using the field
        /// data present when the game ended. A later call replaces the earlier request.
        /// </summary>
        private static void ObjectCharacterUseEndGameSave(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                // Only the identifiers are stored now. ObjectCode and Score are filled in from the
                // in-memory data when OnMapLoad runs the save.
                EndGameAutoSaveModel = new ReqModel { SecretKey = SecretKey, UserId = UserId, MapId = MapId, Character = Character };
            }
            catch
            {

            }
        }
        /// <summary>
        /// Writes an integer field into the user's object. Nothing happens when the user was never
        /// initialised or when either id is null.
        /// </summary>
        private static void ObjectCharacterSetInt(JassStringArg UserId, JassStringArg Field, JassInteger value)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            if (UserId == null)
            {
                return;
            }
            if (Field == null)
            {
                return;
            }
            if (objects.ContainsKey(UserId))
            {
                // JObject.Add throws on an existing property, so the old value is removed first.
                // This also lets a field change type, for example from string to integer.
                if (objects[UserId].ContainsKey(Field))
                {
                    objects[UserId].Remove(Field);
                }
                objects[UserId].Add(Field, new JValue((int)value));
            }
        }
        private static JassInteger ObjectCharacterGetInt(JassStringArg UserId, JassStringArg Field)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            if (UserId == null)
            {
                return 0;
            }

            if (Field == null)
            {
                return 0;
            }
            // A missing user or field returns 0. An existing field is converted through Json.NET's
            // Value<int>, whatever type it was stored as.
            return (objects.ContainsKey(UserId) && objects[UserId].ContainsKey(Field)) ? objects[UserId][Field].Value<int>() : 0;
        }
        /// <summary>
        /// Same flow as SetInt, but stores the text as a JSON string.
        /// </summary>
        private static void ObjectCharacterSetString(JassStringArg UserId, JassStringArg Field, JassStringArg value)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            if (UserId == null)
            {
                return;
            }
            if (Field == null)
            {
                return;
            }
            if (objects.ContainsKey(UserId))
            {
                if (objects[UserId].ContainsKey(Field))
                {
                    objects[UserId].Remove(Field);
                }
                objects[UserId].Add(Field, new JValue((string)value));
            }
        }
        private static JassStringRet ObjectCharacterGetString(JassStringArg UserId, JassStringArg Field)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            // A null id, a missing user or a missing field returns an empty string.
            return (UserId == null || Field == null) ? string.Empty : (objects.ContainsKey(UserId) && objects[UserId].ContainsKey(Field)) ? objects[UserId][Field].Value<string>() : string.Empty;
        }
        /// <summary>
        /// Same flow as SetInt, but stores a JSON boolean.
        /// </summary>
        private static void ObjectCharacterSetBoolean(JassStringArg UserId, JassStringArg Field, JassBoolean value)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            if (UserId == null)
            {
                return;
            }
            if (Field == null)
            {
                return;
            }
            if (objects.ContainsKey(UserId))
            {
                if (objects[UserId].ContainsKey(Field))
                {
                    objects[UserId].Remove(Field);
                }
                objects[UserId].Add(Field, new JValue((bool)value));
            }
        }
        private static JassBoolean ObjectCharacterGetBoolean(JassStringArg UserId, JassStringArg Field)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            // A null id, a missing user or a missing field returns false; otherwise the stored
            // token is converted to bool.
            return (UserId == null || Field == null) ? false : (objects.ContainsKey(UserId) && objects[UserId].ContainsKey(Field) && objects[UserId][Field].Value<bool>());
        }
        /// <summary>
        /// Same flow as SetInt. The value is stored as a float, so it keeps only single precision.
        /// </summary>
        private static void ObjectCharacterSetReal(JassStringArg UserId, JassStringArg Field, JassRealArg value)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            if (UserId == null)
            {
                return;
            }
            if (Field == null)
            {
                return;
            }
            if (objects.ContainsKey(UserId))
            {
                if (objects[UserId].ContainsKey(Field))
                {
                    objects[UserId].Remove(Field);
                }
                objects[UserId].Add(Field, new JValue((float)value));
            }
        }
        private static JassRealRet ObjectCharacterGetReal(JassStringArg UserId, JassStringArg Field)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            // A missing user or field returns 0.0.
            return (UserId == null || Field == null) ? 0.0f : (objects.ContainsKey(UserId) && objects[UserId].ContainsKey(Field)) ? objects[UserId][Field].Value<float>() : 0.0f;
        }
        private static void ObjectCharacterRemoveField(JassStringArg UserId, JassStringArg Field)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            if (UserId == null)
            {
                return;
            }
            if (Field == null)
            {
                return;
            }
            if (objects.ContainsKey(UserId))
            {
                // JObject.Remove simply returns false for a field that is not there, so no
                // existence check is needed.
                objects[UserId].Remove(Field);
            }
        }
        /// <summary>
        /// The guard checks objects, not Scores. A user created only through EndSync has no score
        /// entry yet and starts from 0.
        /// </summary>
        private static void ObjectCharacterAddScore(JassStringArg UserId, JassInteger value)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            if (UserId == null)
            {
                return;
            }
            if (objects.ContainsKey(UserId))
            {
                // TryGetValue leaves score at 0 when the user has no entry, so the first AddScore
                // of 5 stores 5; an existing 10 plus 5 stores 15.
                Scores.TryGetValue(UserId, out decimal score);
                Scores[UserId] = score + (int)value;
            }
        }
        private static void ObjectCharacterSetScore(JassStringArg UserId, JassInteger value)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            if (UserId == null)
            {
                return;
            }
            if (objects.ContainsKey(UserId))
            {
                // The indexer adds the entry if it is missing and replaces it otherwise, so this
                // also creates a score for an EndSync-only user.
                Scores[UserId] = (int)value;
            }
        }
        private static void ObjectCharacterResetScore(JassStringArg UserId)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            if (UserId == null)
            {
                return;
            }
            // Only initialised users are touched; others are ignored without an error.
            if (objects.ContainsKey(UserId))
            {
                Scores[UserId] = 0.0M;
            }
        }
        private static void ObjectCharacterClearField(JassStringArg UserId)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            if (UserId == null)
            {
                return;
            }
            if (objects.ContainsKey(UserId))
            {
                // Empties the object but keeps the user entry, so a later Save posts "{}" rather
                // than failing.
                objects[UserId].RemoveAll();
            }
        }



        /// <summary>
        /// Removes one message per call and wraps the sender id and the text in the display codes
        /// shown. An empty queue returns an empty string.
        /// </summary>
        private static JassStringRet ObjectCharacterPopGlobalMessage()
        {
            return GlobalMessage.TryDequeue(out var msg) ? ($"|CFFFED312{msg.Key}: |CFFFFFFFF{msg.Value}|R") : string.Empty;
        }
        private static JassStringRet ObjectCharacterPopGlobalMessageFormat(JassStringArg format)
        {
            // The sender id and the text replace the placeholders, so the format "%PlayerId%:
            // %Message%" with id "abc" and text "hi" gives "abc: hi". An empty queue returns an
            // empty string.
            return GlobalMessage.TryDequeue(out var msg) ? format.ToString().Replace("%PlayerId%", msg.Key).Replace("%Message%", msg.Value) : string.Empty;
        }
        /// <summary>
        /// Sends the text to the server, which is expected to relay it to other clients as usermsg.
        /// </summary>
        private static void ObjectCharacterSendGlobalMessage(JassStringArg message)
        {
            try
            {
                // The message is base64-encoded UTF-8 inside a JSON envelope, mirroring how
                // incoming usermsg text is decoded.
                var tmp = new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Type = "GlobalMessages", Message = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)message)) })));
                // Not awaited, so only errors raised before the send starts, such as a null
                // client, reach the catch.
                client.SendAsync(tmp, WebSocketMessageType.Text, true, CancellationToken.None);
                Trace.WriteLine((string)message + "글로벌 전송");
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                {
                    Trace.WriteLine(e.InnerException.Message);
                }
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Fetches the user's character list from the server, caches it for
        /// GetCharacterNameByIndex, and returns how many names it holds.
        /// </summary>
        private static JassInteger ObjectCharacterGetCharacterCount(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }
            // The cast gives the argument's string value for the null check.
            if ((string)UserId == null)
            {
                return 0;
            }

            try
            {
                ReqModel m = new ReqModel { SecretKey = SecretKey, UserId = UserId, MapId = MapId };
                // The old list is dropped before the request, so a failed fetch never leaves stale
                // names behind.
                if (characters.ContainsKey(UserId))
                {
                    characters.Remove(UserId);
                }
                string[] list = null;
                int Index = 0;
                try
                {
                    var Result = Connector.Post("api/JNObjects/GetCharacterList", m, SecretKey, MapId, UserId);

                    Trace.WriteLine(Result);

                    var c = JsonConvert.DeserializeObject<CharacterList>(Result);

                    list = c.list;
                    Index = c.Index;
                }
                catch { }
                finally
                {
                    // Runs after success or failure, so every call leaves a cached entry: an empty
                    // array when nothing loaded, which makes the return value 0.
                    if (list == null)
                    {
                        list = new string[0];
                    }
                    else
                    {
                        // Only an Index of 1 sorts names numerically-aware; any other value keeps
                        // the order the server sent.
                        if (Index == 1)
                        {
                            Array.Sort(list, new StrCmpLogical());
                        }
                    }
                    characters.Add(UserId, list);
                }



                return list.Length;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Reads one name from the cached list, so GetCharacterCount must run first for the same
        /// user.
        /// </summary>
        private static JassStringRet ObjectCharacterGetCharacterNameByIndex(JassStringArg UserId, JassInteger index)
        {
            if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
            {
                UserId = Common.Connector.FixUserId;
            }

            if (UserId == null)
            {
                return string.Empty;
            }
            try
            {
                // With no cached list, a fixed message is returned. An index outside the list
                // throws and is answered by the message below, not an empty string.
                return characters.ContainsKey(UserId) ? characters[UserId][index] : "선택한 유저의 정보가 로드되지 않았습니다.";
            }
            catch (Exception e)
            {

                return "AlviDor서버에 접속할 수 없거나 로드가 실패하였습니다." + e.Message;
            }
        }

        /// <summary>
        /// The body sent by Connector.Post; each request sets only the fields its endpoint needs
        /// and leaves the others null or 0.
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
        /// <summary>
        /// Shape of the GetCharacterList reply, where Index selects whether the names are sorted.
        /// </summary>
        private class CharacterList
        {
            public string[] list { get; set; }
            public int Index { get; set; }
        }

        /// <summary>
        /// Per-user chunk arrays that exist only between BeginSync and a successful EndSync.
        /// </summary>
        private static Dictionary<string, string[]> syncdata = new Dictionary<string, string[]>();
        /// <summary>
        /// Splits the user's object text into 256-character chunks, counting one more than length /
        /// 256. A 600-character object gives 3 chunks (256, 256 and 88), and a 512-character one
        /// also gives 3, the last being empty.
        /// </summary>
        private static JassInteger ObjectCharacterGetSyncDataCount(JassStringArg UserId)
        {
            return UserId == null || !objects.ContainsKey(UserId) ? 0 : 1 + objects[UserId].ToString().Length / 256;
        }
        /// <summary>
        /// Recomputes the count the same way. Every chunk but the last is exactly 256 characters,
        /// and the last takes the rest, which can be empty. An index out of range, or an unknown
        /// user, returns an empty string.
        /// </summary>
        private static JassStringRet ObjectCharacterGetSyncData(JassStringArg UserId, JassInteger Index)
        {
            int count = UserId == null || !objects.ContainsKey(UserId) ? 0 : 1 + objects[UserId].ToString().Length / 256;
            return count == 0 || (int)Index < 0 || (int)Index >= count ? string.Empty : ((int)Index < count - 1 ? objects[UserId].ToString().Substring(256 * (int)Index, 256) : objects[UserId].ToString().Substring(256 * (int)Index));
        }
        /// <summary>
        /// BeginSync must have run for this user first; writing outside the array or before
        /// BeginSync returns false and stores nothing.
        /// </summary>
        private static JassBoolean ObjectCharacterSetSyncData(JassStringArg UserId, JassInteger index, JassStringArg value)
        {
            if (UserId == null || value == null || !syncdata.TryGetValue(UserId, out string[] data) || (int)index < 0 || (int)index >= data.Length)
            {
                return false;
            }
            syncdata[UserId][(int)index] = value;
            return true;
        }
        /// <summary>
        /// Starts a new transfer of count empty slots, replacing any unfinished one for the same
        /// user. A count of 0 is accepted, but EndSync then parses an empty string and fails.
        /// </summary>
        private static JassBoolean ObjectCharacterBeginSync(JassStringArg UserId, JassInteger count)
        {
            if (UserId == null || (int)count < 0)
            {
                return false;
            }
            syncdata[UserId] = new string[(int)count];
            return true;
        }
        /// <summary>
        /// Joins the chunks in index order and parses them as the user's object. It fails while any
        /// slot is still unset.
        /// </summary>
        private static JassBoolean ObjectCharacterEndSync(JassStringArg UserId)
        {
            if (UserId == null || !syncdata.TryGetValue(UserId, out string[] data) || data.Any(chunk => chunk == null))
            {
                return false;
            }
            else
            {
                try
                {
                    // Replaces or creates the object but leaves Scores alone, so a new user gets
                    // no score entry from here.
                    objects[UserId] = JObject.Parse(string.Join("", data));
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
                    // The chunks are kept on a parse failure, so the map can overwrite bad slots
                    // and call EndSync again.
                    return false;
                }
                // Removed only after a successful parse, so a finished transfer cannot be ended
                // twice.
                syncdata.Remove(UserId);
                return true;
            }
        }

        /// <summary>
        /// Each delegate below gives the parameter and return types of one handler registered in
        /// Initialize.
        /// </summary>
        private delegate JassInteger GetUserRankType1Prototype(JassStringArg MapId, JassStringArg SecretKey, JassInteger Score);
        private delegate JassInteger GetUserRankType2Prototype(JassStringArg MapId, JassStringArg SecretKey, JassInteger Score);
        private delegate void ObjectCharacterAddScorePrototype(JassStringArg UserId, JassInteger value);
        private delegate JassBoolean ObjectCharacterBeginSyncPrototype(JassStringArg UserId, JassInteger count);
        private delegate void ObjectCharacterClearFieldPrototype(JassStringArg UserId);
        private delegate JassBoolean ObjectCharacterEndSyncPrototype(JassStringArg UserId);
        private delegate JassBoolean ObjectCharacterGetBooleanPrototype(JassStringArg UserId, JassStringArg Field);
        private delegate JassInteger ObjectCharacterGetCharacterCountPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey);
        private delegate JassStringRet ObjectCharacterGetCharacterNameByIndexPrototype(JassStringArg UserId, JassInteger index);
        private delegate JassInteger ObjectCharacterGetIntPrototype(JassStringArg UserId, JassStringArg Field);
        private delegate JassRealRet ObjectCharacterGetRealPrototype(JassStringArg UserId, JassStringArg Field);
        private delegate JassStringRet ObjectCharacterGetStringPrototype(JassStringArg UserId, JassStringArg Field);
        private delegate JassInteger ObjectCharacterGetSyncDataCountPrototype(JassStringArg UserId);
        private delegate JassStringRet ObjectCharacterGetSyncDataPrototype(JassStringArg UserId, JassInteger index);
        private delegate JassInteger ObjectCharacterGetUserScorePrototype(JassStringArg UserId);
        private delegate JassInteger ObjectCharacterInitPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character);
        private delegate JassStringRet ObjectCharacterPopGlobalMessageFormatPrototype(JassStringArg format);
        private delegate JassStringRet ObjectCharacterPopGlobalMessagePrototype();
        private delegate void ObjectCharacterRemoveFieldPrototype(JassStringArg UserId, JassStringArg Field);
        private delegate void ObjectCharacterResetCharacterPrototype(JassStringArg UserId);
        private delegate void ObjectCharacterResetScorePrototype(JassStringArg UserId);
        private delegate JassStringRet ObjectCharacterSavePrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character);
        private delegate void ObjectCharacterSendGlobalMessagePrototype(JassStringArg message);
        private delegate JassBoolean ObjectCharacterServerConnectCheckPrototype();
        private delegate void ObjectCharacterSetBooleanPrototype(JassStringArg UserId, JassStringArg Field, JassBoolean value);
        private delegate void ObjectCharacterSetIntPrototype(JassStringArg UserId, JassStringArg Field, JassInteger value);
        private delegate void ObjectCharacterSetRealPrototype(JassStringArg UserId, JassStringArg Field, JassRealArg value);
        private delegate void ObjectCharacterSetScorePrototype(JassStringArg UserId, JassInteger value);
        private delegate void ObjectCharacterSetStringPrototype(JassStringArg UserId, JassStringArg Field, JassStringArg value);
        private delegate JassBoolean ObjectCharacterSetSyncDataPrototype(JassStringArg UserId, JassInteger index, JassStringArg syncdata);
        private delegate void ObjectCharacterUseEndGameSavePrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character);
    }
}
