// Stand-in for the game server, the two time servers and the tool update server that the
// plug-ins talk to. Not a rebuild of any real server: one process, in memory, loopback only.
// It keeps what the natives send and answers from it.
// Usage: Servers SEED [UPDATEDIR]
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var seed = JsonNode.Parse(File.ReadAllText(args[0])).AsObject();
var server = new Servers.GameServer(seed, args.Length > 1 ? args[1] : null);
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:5050/");
listener.Prefixes.Add("http://127.0.0.1:5000/");
listener.Start();
Console.WriteLine("listening on 127.0.0.1:5050 and 127.0.0.1:5000");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => server.Handle(context));
}

namespace Servers
{
    class Entry
    {
        public string UserId { get; set; }
        public string Character { get; set; }
        public int Area { get; set; }
        public int score { get; set; }
        public DateTime CreateTime { get; set; }
    }

    class Mail
    {
        public string _id { get; set; }
        public string msg { get; set; }
        public DateTime EndTime { get; set; }
        public string item { get; set; }
    }

    class Conn
    {
        public WebSocket Socket;
        public string Path, MapId, UserId;
    }

    class GameServer
    {
        const string OK = "저장이 성공적으로 되었습니다.";
        const string NotInGroup = "가입되지 않은 유저";

        readonly Dictionary<string, string> maps;
        readonly Dictionary<string, string> users;
        readonly Dictionary<string, string> managers;
        readonly JsonObject mapInfo;
        readonly string updateDir;

        readonly Dictionary<string, string> codes = new();
        readonly Dictionary<string, List<string>> characters = new();
        readonly List<string> logs = new();
        readonly Dictionary<string, List<Entry>> areas = new();
        readonly Dictionary<string, List<DateTime>> daily = new();
        readonly Dictionary<string, List<string>> members = new();
        readonly Dictionary<string, Dictionary<string, string>> waiting = new();
        readonly Dictionary<string, DateTime> lastOut = new();
        readonly Dictionary<string, string> groupStrings = new();
        readonly Dictionary<string, double> groupNumbers = new();
        readonly Dictionary<string, List<Mail>> mails = new();
        readonly Dictionary<string, JsonNode> privateScores = new();
        readonly Dictionary<string, (string Code, decimal Score)> objects = new();
        readonly Dictionary<string, string> shared = new();
        readonly List<Conn> conns = new();

        public GameServer(JsonObject seed, string updateDir)
        {
            maps = Strings(seed["Maps"], StringComparer.Ordinal);
            users = Strings(seed["Users"], StringComparer.OrdinalIgnoreCase);
            managers = Strings(seed["Groups"], StringComparer.Ordinal);
            foreach (var group in managers)
            {
                members[group.Key] = new List<string> { group.Value };
                waiting[group.Key] = new Dictionary<string, string>();
            }
            int id = 0;
            foreach (var user in seed["Mails"]?.AsObject() ?? new JsonObject())
            {
                mails[user.Key] = user.Value.AsArray().Select(m => new Mail
                {
                    _id = (++id).ToString(),
                    msg = (string)m["msg"],
                    item = (string)m["item"],
                    EndTime = DateTime.Parse((string)m["EndTime"], CultureInfo.InvariantCulture)
                }).ToList();
            }
            mapInfo = seed["MapInfo"]?.AsObject() ?? new JsonObject();
            this.updateDir = updateDir;
        }

        static Dictionary<string, string> Strings(JsonNode node, StringComparer comparer) =>
            (node?.AsObject() ?? new JsonObject()).ToDictionary(e => e.Key, e => (string)e.Value, comparer);

        static string K(params object[] parts) => string.Join("\u0001", parts);

        static string Json(object value) => JsonSerializer.Serialize(value);

        public async Task Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            int port = request.Url.Port;
            if (port == 5000 && request.IsWebSocketRequest && (path == "/Origin" || path == "/Notice"))
            {
                await Socket(context, path);
                return;
            }
            byte[] body;
            using (var memory = new MemoryStream())
            {
                await request.InputStream.CopyToAsync(memory);
                body = memory.ToArray();
            }
            string text = Encoding.UTF8.GetString(body);
            Console.WriteLine($"{request.HttpMethod} {port}{path} {text}");
            byte[] reply;
            try
            {
                reply = Route(port, request, path, body, text);
            }
            catch (Exception e)
            {
                Console.WriteLine($"  error: {e.Message}");
                reply = null;
            }
            var response = context.Response;
            if (reply == null)
            {
                response.StatusCode = 404;
                reply = Array.Empty<byte>();
            }
            response.ContentType = "text/plain; charset=utf-8";
            await response.OutputStream.WriteAsync(reply);
            response.Close();
        }

        byte[] Route(int port, HttpListenerRequest request, string path, byte[] body, string text)
        {
            string reply = null;
            if (port == 5000)
            {
                if (path == "/nowIP") reply = "127.0.0.1";
                else if (path == "/Notice" && request.HttpMethod == "POST") reply = Push(text);
                else if (path == "/Disconnect" && request.HttpMethod == "POST") reply = Disconnect(text);
            }
            else if (path.StartsWith("/time/")) reply = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            else if (path == "/api/JNUpdateCheck/FileInfo" && updateDir != null)
                reply = Json(new { Lib = UpdateFiles("lib"), Plugin = UpdateFiles("Plugins") });
            else if (path.StartsWith("/files/") && updateDir != null)
            {
                string file = Path.Combine(updateDir, path.Substring("/files/".Length));
                return File.Exists(file) ? File.ReadAllBytes(file) : null;
            }
            else if (path.StartsWith("/api/") && request.HttpMethod == "POST")
            {
                var json = JsonNode.Parse(text).AsObject();
                lock (this)
                {
                    reply = Check(request, body, json) ?? Api(path.Substring("/api/".Length), request.Headers["mapid"], json);
                }
            }
            if (reply != null) Console.WriteLine($"  -> {reply}");
            return reply == null ? null : Encoding.UTF8.GetBytes(reply);
        }

        object[] UpdateFiles(string folder)
        {
            string dir = Path.Combine(updateDir, folder);
            if (!Directory.Exists(dir)) return Array.Empty<object>();
            return Directory.GetFiles(dir).Select(file => (object)new
            {
                Name = Path.GetFileName(file),
                Hash = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(file))),
                Link = $"http://127.0.0.1:5050/files/{folder}/{Uri.EscapeDataString(Path.GetFileName(file))}"
            }).ToArray();
        }

        /// <summary>The two checks on every API post: the map's signature, then the user's code.</summary>
        string Check(HttpListenerRequest request, byte[] body, JsonObject json)
        {
            string mapId = request.Headers["mapid"];
            if (mapId == null || !maps.TryGetValue(mapId, out string key)) return "잘못된 인증입니다";
            string signature = Convert.ToBase64String(Encoding.ASCII.GetBytes(key + body.Length));
            if (request.Headers["gi"] != Convert.ToHexStringLower(SHA512.HashData(Encoding.ASCII.GetBytes(signature))))
                return "잘못된 인증입니다";
            string code = request.Headers["ConnectCode"];
            string userId = (string)json["UserId"];
            if (code != null && (userId == null || !users.TryGetValue(userId, out string seeded) || seeded != code))
                return "JN코드가 맞지 않거나 없습니다.";
            return null;
        }

        string Api(string method, string map, JsonObject b)
        {
            string S(string name) => b[name]?.ToString();
            string user = S("UserId"), character = S("Character");
            switch (method)
            {
                case "RPG/SetSaveCode":
                    codes[K(map, user, character)] = S("Code");
                    AddCharacter(map, user, character);
                    return OK;
                case "RPG/GetLoadCode":
                    return codes.GetValueOrDefault(K(map, user, character)) ?? "";
                case "RPG/SetLog":
                case "RPG/MapServerLog":
                case "RPG/PublicMapServerLog":
                case "PVP/SetPVPLog":
                    logs.Add(b.ToJsonString());
                    return OK;
                case "JNObjects/GetCharacterList":
                    return Json(new { list = characters.GetValueOrDefault(K(map, user)) ?? new List<string>(), Index = 1 });

                case "Areasteal/SetAreasteal":
                case "Areasteal/SetAreastealtop1":
                {
                    int area = int.Parse(S("Area")), score = int.Parse(S("Score"));
                    if (method.EndsWith("top1") && AreaEntries(map, area).Any(e => e.score >= score)) return "최고 기록이 아닙니다.";
                    MapAreas(map).RemoveAll(e => e.Area == area && e.UserId == user);
                    MapAreas(map).Add(new Entry { UserId = user, Character = character, Area = area, score = score, CreateTime = DateTime.Now });
                    return OK;
                }
                case "Areasteal/RemoveAreasteal":
                {
                    int area = int.Parse(S("Area"));
                    MapAreas(map).RemoveAll(e => e.Area == area && e.UserId == user);
                    return OK;
                }
                case "Areasteal/InitBestAreastealtop10":
                    return Json(AreaEntries(map, int.Parse(S("Area"))).Take(10).ToList());
                case "Areasteal/InitBestMultiAreasteal":
                    return Json((S("Areas") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(a => AreaEntries(map, int.Parse(a)).FirstOrDefault())
                        .Where(e => e != null).ToList());
                case "Areasteal/GetMyAreastealScore":
                {
                    int area = int.Parse(S("Area"));
                    return (AreaEntries(map, area).FirstOrDefault(e => e.UserId == user)?.score ?? 0).ToString();
                }

                case "UserDaily/Save":
                {
                    string key = K(map, user, character, S("DailyType"));
                    if (!daily.TryGetValue(key, out var dates)) daily[key] = dates = new List<DateTime>();
                    if (dates.Contains(DateTime.Today)) return "이미 출석하였습니다.";
                    dates.Add(DateTime.Today);
                    return OK;
                }
                case "UserDaily/LoadDay":
                case "UserDaily/LoadWeek":
                case "UserDaily/LoadMonth":
                case "UserDaily/LoadDayList":
                case "UserDaily/LoadWeekList":
                case "UserDaily/LoadMonthList":
                {
                    DateTime today = DateTime.Today, from = today;
                    if (method.Contains("Week"))
                    {
                        if (!Enum.TryParse(S("WeekDay"), true, out DayOfWeek start)) start = DayOfWeek.Sunday;
                        from = today.AddDays(-(((int)today.DayOfWeek - (int)start + 7) % 7));
                    }
                    if (method.Contains("Month")) from = new DateTime(today.Year, today.Month, 1);
                    var dates = (daily.GetValueOrDefault(K(map, user, character, S("DailyType"))) ?? new List<DateTime>())
                        .Where(d => d >= from && d <= today).ToList();
                    return method.EndsWith("List") ? string.Join(",", dates.Select(d => d.ToString("yyyy-MM-dd"))) : dates.Count.ToString();
                }

                case "GroupManage/JoinRequest":
                {
                    string group = S("TargetId");
                    if (group == null || !managers.ContainsKey(group)) return "없는 그룹입니다.";
                    if (GroupOf(user) != null) return "이미 그룹에 가입되어 있습니다.";
                    waiting[group][user] = S("Memo");
                    return OK;
                }
                case "GroupManage/IsManager":
                    return (GroupOf(user) is string g0 && managers[g0] == user).ToString().ToLower();
                case "GroupManage/UserOut":
                {
                    string group = GroupOf(user);
                    if (group == null || managers[group] == user) return "false";
                    members[group].Remove(user);
                    lastOut[user] = DateTime.Now;
                    return "true";
                }
                case "GroupManage/GroupLastOutDate":
                    return lastOut.TryGetValue(user, out var outDate) ? outDate.ToString(S("Format"), CultureInfo.InvariantCulture) : "";
                case "GroupManage/GroupLastOutUnixDate":
                    return lastOut.TryGetValue(user, out var outTime) ? new DateTimeOffset(outTime).ToUnixTimeSeconds().ToString() : "0";
                case "GroupManage/UserJoinGroupInfo":
                    return GroupOf(user) ?? "";
            }
            if (method.StartsWith("GroupManage/"))
            {
                string group = GroupOf(user);
                if (group == null) return method.EndsWith("Join") || method.EndsWith("KickOut") ? "false" : NotInGroup;
                bool manager = managers[group] == user;
                string target = S("TargetId"), field = K(group, S("Field"));
                switch (method)
                {
                    case "GroupManage/GetWaitingLists":
                        return manager ? Json(waiting[group]) : "관리자가 아닙니다.";
                    case "GroupManage/ApprovalJoin":
                        if (!manager || target == null || !waiting[group].Remove(target)) return "false";
                        members[group].Add(target);
                        return "true";
                    case "GroupManage/KickOut":
                        if (!manager || target == user || target == null || !members[group].Remove(target)) return "false";
                        lastOut[target] = DateTime.Now;
                        return "true";
                    case "GroupManage/GetGroupMembers":
                        return Json(members[group]);
                    case "GroupManage/GroupManageLog":
                        logs.Add(K(group, S("Log")));
                        return OK;
                    case "GroupManage/GroupStringSet":
                        groupStrings[field] = S("Set");
                        return OK;
                    case "GroupManage/GroupStringGet":
                        return groupStrings.GetValueOrDefault(field) ?? "";
                    case "GroupManage/GroupNumberSet":
                        groupNumbers[field] = double.Parse(S("Set2"), CultureInfo.InvariantCulture);
                        return OK;
                    case "GroupManage/GroupNumberAdd":
                        groupNumbers[field] = groupNumbers.GetValueOrDefault(field) + double.Parse(S("Add"), CultureInfo.InvariantCulture);
                        return OK;
                    case "GroupManage/GroupNumberGet":
                        return groupNumbers.GetValueOrDefault(field).ToString(CultureInfo.InvariantCulture);
                }
            }
            switch (method)
            {
                case "Mail/InitMail":
                    return Json((mails.GetValueOrDefault(user) ?? new List<Mail>()).Where(m => m.EndTime > DateTime.Now).ToList());
                case "Mail/GetMailremove":
                    return mails.TryGetValue(user ?? "", out var list) && list.RemoveAll(m => m._id == S("Id")) > 0 ? "성공" : "없는 우편입니다.";

                case "JNScore/PrivateGetScore":
                    return new JsonObject { ["Score"] = privateScores.GetValueOrDefault(K(map, user, character))?.DeepClone() ?? new JsonObject() }.ToJsonString();
                case "JNScore/PrivateSaveScore":
                    privateScores[K(map, user, character)] = b["Score"]?.DeepClone();
                    return OK;

                case "JNObjects/InitObjectCharacter":
                    lock (conns)
                    {
                        if (conns.Any(c => c.Path == "/Origin" && c.MapId == map && c.UserId == user && c.Socket.State == WebSocketState.Open)) return "사용중";
                    }
                    return objects.TryGetValue(K(map, user, character), out var kept) ? kept.Code : "{}";
                case "JNObjects/SaveObjectCharacter":
                    objects[K(map, user, character)] = (S("ObjectCode"), decimal.Parse(S("Score") ?? "0", CultureInfo.InvariantCulture));
                    AddCharacter(map, user, character);
                    return OK;
                case "JNObjects/JNGetUserRankType1":
                case "JNObjects/JNGetUserRankType2":
                {
                    decimal score = decimal.Parse(S("Score"), CultureInfo.InvariantCulture);
                    var higher = objects.Where(o => o.Key.StartsWith(K(map, ""))).Select(o => o.Value.Score).Where(s => s > score);
                    return (1 + (method.EndsWith("1") ? higher.Count() : higher.Distinct().Count())).ToString();
                }
                case "JNObjects/InitObjectMap":
                    return mapInfo[map]?.ToJsonString() ?? "{}";

                case "ObjectShare/InitObjectCharacter":
                    if (user == null || !users.ContainsKey(user)) return "해당 닉네임의 코드가 없습니다";
                    return shared.GetValueOrDefault(K(map, user)) ?? "{}";
                case "ObjectShare/SaveObjectCharacter":
                    shared[K(map, user)] = S("ObjectCode");
                    return OK;
            }
            return null;
        }

        void AddCharacter(string map, string user, string character)
        {
            if (!characters.TryGetValue(K(map, user), out var list)) characters[K(map, user)] = list = new List<string>();
            if (!list.Contains(character)) list.Add(character);
        }

        List<Entry> MapAreas(string map) => areas.TryGetValue(map, out var list) ? list : areas[map] = new List<Entry>();

        /// <summary>The area's entries, highest score first.</summary>
        IEnumerable<Entry> AreaEntries(string map, int area) => MapAreas(map).Where(e => e.Area == area).OrderByDescending(e => e.score);

        string GroupOf(string user) => members.FirstOrDefault(m => m.Value.Contains(user)).Key;

        async Task Socket(HttpListenerContext context, string path)
        {
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var headers = context.Request.Headers;
            var conn = new Conn { Socket = socket, Path = path, MapId = WebUtility.UrlDecode(headers["MapId"]), UserId = WebUtility.UrlDecode(headers["UserId"]) };
            Console.WriteLine($"WS {path} open map={conn.MapId} user={conn.UserId}");
            lock (conns) conns.Add(conn);
            try
            {
                var buffer = new byte[8192];
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    string text = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    Console.WriteLine($"WS {path} {conn.UserId}: {text}");
                    if (text == "close") break;
                    if (text == "ping" || path != "/Origin") continue;
                    var json = JsonNode.Parse(text);
                    if ((string)json["Type"] == "GlobalMessages")
                        Send(c => c.Path == "/Origin" && c.MapId == conn.MapId, Json(new { msgtype = "usermsg", id = conn.UserId, msg = (string)json["Message"] }));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"WS {path} {conn.UserId}: {e.Message}");
            }
            finally
            {
                lock (conns) conns.Remove(conn);
                socket.Abort();
                Console.WriteLine($"WS {path} closed map={conn.MapId} user={conn.UserId}");
            }
        }

        int Send(Func<Conn, bool> to, string text)
        {
            List<Conn> targets;
            lock (conns) targets = conns.Where(to).ToList();
            int sent = 0;
            foreach (var conn in targets)
            {
                try
                {
                    lock (conn) conn.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    sent++;
                }
                catch (Exception e)
                {
                    Console.WriteLine($"WS send to {conn.UserId}: {e.Message}");
                }
            }
            return sent;
        }

        string Push(string text)
        {
            var b = JsonNode.Parse(text);
            string map = (string)b["MapId"];
            return Send(c => c.Path == "/Notice" && c.MapId == map, Json(new { type = (string)b["type"], title = (string)b["title"], Link = (string)b["Link"] })).ToString();
        }

        string Disconnect(string text)
        {
            var b = JsonNode.Parse(text);
            string map = (string)b["MapId"], user = (string)b["UserId"];
            return Send(c => c.Path == "/Origin" && c.MapId == map && c.UserId == user, Json(new { msgtype = "disconn" })).ToString();
        }
    }
}
