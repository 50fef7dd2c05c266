/*
 * Drives the object natives (private scores, per-character fields and scores, shared objects, map
 * settings, chat and notices) against the test server. It checks both in-memory state and what a
 * Save followed by a later Init brings back. Most tests use GameTest.InitObject, which retries
 * while Init returns -2 and waits for the chat socket. An OnMapEnd followed by an OnMapLoad acts
 * as a new game and clears in-memory state, so the next Init must load from the server. Socket
 * results are polled with Until.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Xunit;

namespace RalriRio.Tests
{
    public class ObjectTests : GameTest
    {
        public ObjectTests(ServerFixture server) : base(server)
        {
        }

        [Fact]
        public void PrivateScoresAreKeptAndSaved()
        {
            // Before Init there is no entry: Get returns -1 and Save fails. Note that the private
            // natives take map, key, then user, unlike ObjectCharacter's map, user, key.
            Assert.Equal(-1, Call("ObjectScorePrivateGet", "Alice", "kills"));
            Assert.Equal("저장에 실패하였습니다.", Call("ObjectScorePrivateSave", "map1", "secret-map1", "Alice", "Priv"));
            // Init here returns 1 on success, while ObjectCharacterInit returns 0.
            Assert.Equal(1, Call("ObjectScorePrivateInit", "map1", "secret-map1", "Alice", "Priv"));
            Call("ObjectScorePrivateSet", "Alice", "kills", "3");
            // Add works on an existing key (3+2=5) and starts a missing one from zero, so deaths
            // later reads 1.
            Call("ObjectScorePrivateAdd", "Alice", "kills", "2");
            Call("ObjectScorePrivateAdd", "Alice", "deaths", "1");
            Assert.Equal(5, Call("ObjectScorePrivateGet", "Alice", "kills"));
            Assert.Equal(OK, Call("ObjectScorePrivateSave", "map1", "secret-map1", "Alice", "Priv"));

            // The new game clears the store, so Get gives -1 until Init reloads the saved values.
            ServerFixture.Plugin.OnMapEnd();
            ServerFixture.Plugin.OnMapLoad();
            Assert.Equal(-1, Call("ObjectScorePrivateGet", "Alice", "kills"));
            Assert.Equal(1, Call("ObjectScorePrivateInit", "map1", "secret-map1", "Alice", "Priv"));
            Assert.Equal(5, Call("ObjectScorePrivateGet", "Alice", "kills"));
            Assert.Equal(1, Call("ObjectScorePrivateGet", "Alice", "deaths"));
        }

        [Fact]
        public void ObjectFieldsAreKeptSavedAndLoadedAgain()
        {
            InitObject("map1", "Alice", "Obj");
            Call("ObjectCharacterSetInt", "Alice", "lv", "7");
            Call("ObjectCharacterSetString", "Alice", "name", "Al");
            Call("ObjectCharacterSetBoolean", "Alice", "vip", "true");
            Call("ObjectCharacterSetReal", "Alice", "rate", "1.5");
            Call("ObjectCharacterSetString", "Alice", "temp", "gone");
            // After removal, the string getter returns an empty string.
            Call("ObjectCharacterRemoveField", "Alice", "temp");
            Assert.Equal(7, Call("ObjectCharacterGetInt", "Alice", "lv"));
            Assert.Equal("Al", Call("ObjectCharacterGetString", "Alice", "name"));
            Assert.Equal(true, Call("ObjectCharacterGetBoolean", "Alice", "vip"));
            Assert.Equal(1.5f, Call("ObjectCharacterGetReal", "Alice", "rate"));
            Assert.Equal("", Call("ObjectCharacterGetString", "Alice", "temp"));
            Assert.Equal(OK, Call("ObjectCharacterSave", "map1", "Alice", "secret-map1", "Obj"));

            // ClearField empties memory only, so lv reads 0. ResetCharacter lets the next Init
            // load again, while without it a second Init returns -3.
            Call("ObjectCharacterClearField", "Alice");
            Assert.Equal(0, Call("ObjectCharacterGetInt", "Alice", "lv"));
            Call("ObjectCharacterResetCharacter", "Alice");
            InitObject("map1", "Alice", "Obj");
            Assert.Equal(7, Call("ObjectCharacterGetInt", "Alice", "lv"));
            Assert.Equal("Al", Call("ObjectCharacterGetString", "Alice", "name"));
            Assert.Equal(1.5f, Call("ObjectCharacterGetReal", "Alice", "rate"));
        }

        [Fact]
        public void InitRefusesWrongKeySecondInitAndAUserInUse()
        {
            // -1 is returned for a wrong map key. -999 comes back when GAME_SERVER_HOST points at
            // an unreachable address.
            Assert.Equal(-1, Call("ObjectCharacterInit", "map1", "carol", "wrong-key", "Err"));
            Assert.Equal(-999, CallWhileServerDown("ObjectCharacterInit", "map1", "carol", "secret-map1", "Err"));
            ServerFixture.Plugin.OnMapEnd();
            ServerFixture.Plugin.OnMapLoad();
            InitObject("map1", "carol", "Err");
            Assert.Equal(-3, Call("ObjectCharacterInit", "map1", "carol", "secret-map1", "Err"));
            ServerFixture.Plugin.OnMapEnd();
            ServerFixture.Plugin.OnMapLoad();

            using (var other = new ClientWebSocket())
            {
                other.Options.SetRequestHeader("MapId", "map1");
                other.Options.SetRequestHeader("UserId", "carol");
                other.ConnectAsync(new Uri("ws://127.0.0.1:5000/Origin"), CancellationToken.None).Wait();
                // Its own message coming back shows that the stand-in holds the socket.
                other.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"Type\":\"GlobalMessages\",\"Message\":\"aGk=\"}")), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                other.ReceiveAsync(new ArraySegment<byte>(new byte[4096]), CancellationToken.None).Wait();
                // With another socket live for carol, Init returns -2, the code InitObject waits
                // out.
                Assert.Equal(-2, Call("ObjectCharacterInit", "map1", "carol", "secret-map1", "Err"));
                other.Abort();
            }
        }

        [Fact]
        public void ScoresAddSetResetAndRankAgainstSavedScores()
        {
            // AddScore accumulates (5+5=10), ResetScore zeroes and SetScore overwrites.
            InitObject("map2", "Alice", "R1");
            Call("ObjectCharacterAddScore", "Alice", "5");
            Call("ObjectCharacterAddScore", "Alice", "5");
            Assert.Equal(10, Call("ObjectCharacterGetUserScore", "Alice"));
            Call("ObjectCharacterResetScore", "Alice");
            Assert.Equal(0, Call("ObjectCharacterGetUserScore", "Alice"));
            Call("ObjectCharacterSetScore", "Alice", "40");
            Assert.Equal(OK, Call("ObjectCharacterSave", "map2", "Alice", "secret-map2", "R1"));
            // Two more characters are saved with 40 and 20, each after a reset, giving saved
            // scores of 40, 40 and 20 in map2.
            foreach (var (character, score) in new[] { ("R2", "40"), ("R3", "20") })
            {
                Call("ObjectCharacterResetCharacter", "Alice");
                InitObject("map2", "Alice", character);
                Call("ObjectCharacterSetScore", "Alice", score);
                Assert.Equal(OK, Call("ObjectCharacterSave", "map2", "Alice", "secret-map2", character));
            }
            // At 30, two saved scores are higher: Type1 gives 3 and Type2 gives 2, counting the
            // tied 40s once. At 10 all three are higher, so Type1 gives 4 and Type2 gives 3.
            Assert.Equal(3, Call("GetUserRankType1", "map2", "secret-map2", "30"));
            Assert.Equal(2, Call("GetUserRankType2", "map2", "secret-map2", "30"));
            Assert.Equal(4, Call("GetUserRankType1", "map2", "secret-map2", "10"));
            Assert.Equal(3, Call("GetUserRankType2", "map2", "secret-map2", "10"));
        }

        [Fact]
        public void ObjectCharacterListComesInNaturalOrder()
        {
            // Saved as Char10, Char2, char1 but listed char1, Char2, Char10, an order that ignores
            // case and compares digit runs as numbers.
            foreach (string character in new[] { "Char10", "Char2", "char1" })
            {
                InitObject("map2", "bob", character);
                Assert.Equal(OK, Call("ObjectCharacterSave", "map2", "bob", "secret-map2", character));
                Call("ObjectCharacterResetCharacter", "bob");
            }
            // The count call comes first; then the by-index getter reads names.
            Assert.Equal(3, Call("ObjectCharacterGetCharacterCount", "map2", "bob", "secret-map2"));
            Assert.Equal("char1", Call("ObjectCharacterGetCharacterNameByIndex", "bob", "0"));
            Assert.Equal("Char2", Call("ObjectCharacterGetCharacterNameByIndex", "bob", "1"));
            Assert.Equal("Char10", Call("ObjectCharacterGetCharacterNameByIndex", "bob", "2"));
        }

        [Fact]
        public void EndGameSaveIsSavedAtTheNextMapLoad()
        {
            InitObject("map1", "carol", "End");
            Call("ObjectCharacterSetInt", "carol", "lv", "9");
            Call("ObjectCharacterSetScore", "carol", "1000000");
            // The end-game save shows only after OnMapEnd and OnMapLoad: lv is 9 again, and rank 2
            // at 999999 means exactly one saved map1 score lies above it.
            Call("ObjectCharacterUseEndGameSave", "map1", "carol", "secret-map1", "End");
            ServerFixture.Plugin.OnMapEnd();
            ServerFixture.Plugin.OnMapLoad();
            InitObject("map1", "carol", "End");
            Assert.Equal(9, Call("ObjectCharacterGetInt", "carol", "lv"));
            Assert.Equal(2, Call("GetUserRankType1", "map1", "secret-map1", "999999"));
        }

        [Fact]
        public void ChatComesBackAndTheServerCanDisconnect()
        {
            InitObject("map1", "Alice", "Chat");
            Assert.Equal(true, Call("ObjectCharacterServerConnectCheck"));
            Call("ObjectCharacterSendGlobalMessage", "hello");
            string message = "";
            // Pop returns empty until the message comes back over the socket. The plain pop adds
            // the game's colour markup, while the Format variant fills %PlayerId% and %Message%.
            Until(() => (message = (string)Call("ObjectCharacterPopGlobalMessage")) != "");
            Assert.Equal("|CFFFED312Alice: |CFFFFFFFFhello|R", message);
            Call("ObjectCharacterSendGlobalMessage", "again");
            Until(() => (message = (string)Call("ObjectCharacterPopGlobalMessageFormat", "%PlayerId% says %Message%")) != "");
            Assert.Equal("Alice says again", message);

            // The operator's /Disconnect answers "1" and closes the socket from the server side.
            Assert.Equal("1", Operator("/Disconnect", "{\"MapId\":\"map1\",\"UserId\":\"Alice\"}"));
            Until(() => !(bool)Call("ObjectCharacterServerConnectCheck"));
            Assert.Equal(false, Call("ObjectCharacterServerConnectCheck"));
        }

        [Fact]
        public void NoticesArePushedInOrder()
        {
            Call("PushReg", "map1");
            string sent = "0";
            // The notice post is retried while it answers "0", which the test treats as PushReg
            // not yet being in place.
            Until(() => (sent = Operator("/Notice", "{\"MapId\":\"map1\",\"type\":\"event\",\"title\":\"Double XP\",\"Link\":\"http://notice\"}")) != "0");
            Assert.Equal("1", sent);
            string message = "";
            Until(() => (message = (string)Call("GetPushMessage")) != "");
            // Fields arrive as type, title and link joined by ||. Each notice pops once.
            Assert.Equal("event||Double XP||http://notice", message);
            Assert.Equal("", Call("GetPushMessage"));
        }

        [Fact]
        public void SharedObjectIsKeptSavedAndLoadedAgain()
        {
            // -5 for dave and 0 on success. Later, -3 comes back on a second Init without a reset,
            // and -999 when the server is unreachable.
            Assert.Equal(-5, Call("ObjectCharacterShareInit", "map1", "dave", "secret-map1", "Shared"));
            Assert.Equal(0, Call("ObjectCharacterShareInit", "map1", "bob", "secret-map1", "Shared"));
            Call("ObjectCharacterShareSetInt", "bob", "gold", "30");
            Call("ObjectCharacterShareSetString", "bob", "house", "north");
            Call("ObjectCharacterShareSetBoolean", "bob", "open", "true");
            Call("ObjectCharacterShareSetReal", "bob", "tax", "0.5");
            Call("ObjectCharacterShareSetString", "bob", "temp", "gone");
            Call("ObjectCharacterShareRemoveField", "bob", "temp");
            Assert.Equal(30, Call("ObjectCharacterShareGetInt", "bob", "gold"));
            Assert.Equal("north", Call("ObjectCharacterShareGetString", "bob", "house"));
            Assert.Equal(true, Call("ObjectCharacterShareGetBoolean", "bob", "open"));
            Assert.Equal(0.5f, Call("ObjectCharacterShareGetReal", "bob", "tax"));
            Assert.Equal("", Call("ObjectCharacterShareGetString", "bob", "temp"));
            Assert.Equal(OK, Call("ObjectCharacterShareSave", "map1", "bob", "secret-map1", "Shared"));

            Call("ObjectCharacterShareClearField", "bob");
            Assert.Equal(0, Call("ObjectCharacterShareGetInt", "bob", "gold"));
            Assert.Equal(-3, Call("ObjectCharacterShareInit", "map1", "bob", "secret-map1", "Shared"));
            Call("ObjectCharacterShareResetCharacter", "bob");
            Assert.Equal(-999, CallWhileServerDown("ObjectCharacterShareInit", "map1", "bob", "secret-map1", "Other"));
            // Loading under "Other" still reads gold 30 and house north, so these shared fields
            // are not tied to the name passed.
            Assert.Equal(0, Call("ObjectCharacterShareInit", "map1", "bob", "secret-map1", "Other"));
            Assert.Equal(30, Call("ObjectCharacterShareGetInt", "bob", "gold"));
            Assert.Equal("north", Call("ObjectCharacterShareGetString", "bob", "house"));
            // Resetting at the end leaves nothing loaded for bob.
            Call("ObjectCharacterShareResetCharacter", "bob");
        }

        [Fact]
        public void MapSettingsAreReadFromTheServer()
        {
            // Takes only map and key and returns 0. The getters return a zero value (0, "", false,
            // 0f) for missing keys.
            Assert.Equal(0, Call("ObjectMapInit", "map1", "secret-map1"));
            Assert.Equal(99, Call("ObjectMapGetInt", "maxLevel"));
            Assert.Equal("Welcome", Call("ObjectMapGetString", "motd"));
            Assert.Equal(true, Call("ObjectMapGetBoolean", "pvp"));
            Assert.Equal(1.5f, Call("ObjectMapGetReal", "rate"));
            Assert.Equal(0, Call("ObjectMapGetInt", "missing"));
            Assert.Equal("", Call("ObjectMapGetString", "missing"));
            Assert.Equal(false, Call("ObjectMapGetBoolean", "missing"));
            Assert.Equal(0f, Call("ObjectMapGetReal", "missing"));
        }
    }
}
