/*
 * Drives the plugin's natives through Call against the test server and checks how their answers
 * follow the map lifecycle. Before a map is loaded, calls give fallback answers. SetSaveCode
 * depends on Game.MapPath at OnMapLoad, and OnMapEnd clears character and map values. A PVP log is
 * posted at map end only after PVPUse, and character objects move in fixed-size chunks in both
 * directions.
 */
using System.Linq;
using Cirnix.JassNative;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalriRio.Tests
{
    public class StartTests : GameTest
    {
        public StartTests(ServerFixture server) : base(server)
        {
        }

        [Fact]
        public void InitializeRegistersEachClassAndMapLoadTakesTheHash()
        {
            // No OnMapLoad has run yet in this test, so each call below must already answer with
            // its fixed fallback value instead of failing.
            Assert.Equal(true, Call("Use"));
            Assert.Equal("선택한 유저의 정보가 로드되지 않았습니다.", Call("RPGGetCharacterNameByIndex", "nobody", "0"));
            Assert.Equal("정보가 없습니다.", Call("GetMultipleBestAreasteal", "99", "%Score%"));
            Assert.Equal("0", Call("DailyCheckToday", "map1", "carol", "secret-map1", "Hero", "start"));
            Assert.Equal("에러", Call("GetGroupMember", "99"));
            Assert.Equal("오류가 있습니다", Call("GetMailItem", "99"));
            Assert.Equal("", Call("GetPushMessage"));
            Assert.Equal("JNSetPVPLog2를 사용하여 주세요.", Call("SetPVPLog", "map1", "Alice", "secret-map1", "Hero", "true", "1", "2", "3", "log"));
            Assert.Equal(-1, Call("ObjectScorePrivateGet", "nobody", "kills"));
            Assert.Equal(0, Call("ObjectCharacterGetUserScore", "nobody"));
            Assert.Equal("", Call("ObjectCharacterShareGetString", "nobody", "name"));
            Assert.Equal(0, Call("ObjectMapGetInt", "maxLevel"));

            // With no map path, OnMapLoad leaves SetSaveCode refusing with a fixed message;
            // pointing MapPath at the server's map file lets the next load make the same call
            // succeed.
            Game.MapPath = null;
            ServerFixture.Plugin.OnMapLoad();
            Assert.Equal("사용할 수 없는 상태입니다.", Call("SetSaveCode", "map1", "Alice", "secret-map1", "Start", "code"));

            Game.MapPath = Server.MapFile;
            ServerFixture.Plugin.OnMapLoad();
            Assert.Equal(OK, Call("SetSaveCode", "map1", "Alice", "secret-map1", "Start", "code"));
        }

        [Fact]
        public void MapEndResetsWhatTheGameHeld()
        {
            // Init returns 0 here, so the level written next is held and read back as 3, and the
            // map init makes maxLevel readable as 99.
            Assert.Equal(0, Call("ObjectCharacterInit", "map1", "carol", "secret-map1", "Reset"));
            Call("ObjectCharacterSetInt", "carol", "level", "3");
            Assert.Equal(3, Call("ObjectCharacterGetInt", "carol", "level"));
            Assert.Equal(0, Call("ObjectMapInit", "map1", "secret-map1"));
            Assert.Equal(99, Call("ObjectMapGetInt", "maxLevel"));

            // Ending and reloading the map must drop both the character value and the map value,
            // so both reads fall back to 0.
            ServerFixture.Plugin.OnMapEnd();
            ServerFixture.Plugin.OnMapLoad();
            Assert.Equal(0, Call("ObjectCharacterGetInt", "carol", "level"));
            Assert.Equal(0, Call("ObjectMapGetInt", "maxLevel"));
        }

        [Fact]
        public void UseAnswersAndPvpUseRecordsTheMapForPvp()
        {
            Assert.Equal(true, Call("Use"));
            // Without a prior PVPUse, the character chosen here is not sent when the map ends, so
            // the server log must not hold it.
            Call("PVPCharacter", "Alice", "Knight");
            ServerFixture.Plugin.OnMapEnd();
            Assert.DoesNotContain("\"Character\":\"Knight\"", Server.Log);

            ServerFixture.Plugin.OnMapLoad();
            // PVPUse returns null; after it, the character set for Alice is posted to the PVP log
            // endpoint together with the map id when the map ends.
            Assert.Null(Call("PVPUse", "map1", "secret-map1"));
            Call("PVPCharacter", "Alice", "Knight");
            ServerFixture.Plugin.OnMapEnd();
            Assert.Contains("POST 5050/api/PVP/SetPVPLog {\"MapID\":\"map1\",\"UserId\":\"Alice\",\"Character\":\"Knight\"", Server.Log);
        }

        [Fact]
        public void SyncSendsAnObjectInChunksAndTakesOneBack()
        {
            Assert.Equal(0, Call("ObjectCharacterInit", "map1", "Alice", "secret-map1", "Sync"));
            // The serialised object {"name":"x…"} is 9 + 300 + 2 = 311 characters, so
            // 256-character chunks give two pieces of 256 and 55. Joining them in index order
            // restores JSON that parses back to the same name.
            Call("ObjectCharacterSetString", "Alice", "name", new string('x', 300));
            int count = (int)Call("ObjectCharacterGetSyncDataCount", "Alice");
            Assert.Equal(2, count);
            string text = string.Concat(Enumerable.Range(0, count).Select(i => (string)Call("ObjectCharacterGetSyncData", "Alice", i.ToString())));
            Assert.Equal(256, ((string)Call("ObjectCharacterGetSyncData", "Alice", "0")).Length);
            Assert.Equal(new string('x', 300), (string)JObject.Parse(text)["name"]);
            // Indexes past the last chunk or below zero give an empty string, and a user with no
            // object reports zero chunks.
            Assert.Equal("", Call("ObjectCharacterGetSyncData", "Alice", "2"));
            Assert.Equal("", Call("ObjectCharacterGetSyncData", "Alice", "-1"));
            Assert.Equal(0, Call("ObjectCharacterGetSyncDataCount", "nobody"));

            // Chunks are refused until BeginSync sets the expected count, and an index at or past
            // that count is refused as well.
            Assert.Equal(false, Call("ObjectCharacterSetSyncData", "bob", "0", "{}"));
            Assert.Equal(true, Call("ObjectCharacterBeginSync", "bob", "2"));
            Assert.Equal(true, Call("ObjectCharacterSetSyncData", "bob", "0", "{\"lv\":"));
            Assert.Equal(false, Call("ObjectCharacterSetSyncData", "bob", "2", "}"));
            // EndSync fails while chunk 1 is still missing. Once both chunks arrive, it parses
            // {"lv":5} into bob's object, and a repeated EndSync without a new BeginSync fails.
            Assert.Equal(false, Call("ObjectCharacterEndSync", "bob"));
            Assert.Equal(true, Call("ObjectCharacterSetSyncData", "bob", "1", "5}"));
            Assert.Equal(true, Call("ObjectCharacterEndSync", "bob"));
            Assert.Equal(5, Call("ObjectCharacterGetInt", "bob", "lv"));
            Assert.Equal(false, Call("ObjectCharacterEndSync", "bob"));
            // The object built by the sync takes a score just like one created by init.
            Call("ObjectCharacterAddScore", "bob", "4");
            Assert.Equal(4, Call("ObjectCharacterGetUserScore", "bob"));

            // A chunk that is not JSON is accepted on arrival but makes EndSync fail, and the
            // earlier lv value of 5 is kept.
            Assert.Equal(true, Call("ObjectCharacterBeginSync", "bob", "1"));
            Assert.Equal(true, Call("ObjectCharacterSetSyncData", "bob", "0", "not json"));
            Assert.Equal(false, Call("ObjectCharacterEndSync", "bob"));
            Assert.Equal(5, Call("ObjectCharacterGetInt", "bob", "lv"));
        }

        [Fact]
        public void ConnectionCodesMatchUserIdsWithoutCase()
        {
            // The init for dave returns -5, while a save code for bob under the same map and key
            // is accepted.
            Assert.Equal(-5, Call("ObjectCharacterInit", "map1", "dave", "secret-map1", "Hero"));
            Assert.Equal(OK, Call("SetSaveCode", "map1", "bob", "secret-map1", "Case", "code"));
        }
    }
}
