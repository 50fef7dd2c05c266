/*
 * Covers the RPG natives: save codes stored and loaded per map, user and character, the ordered
 * character list, a refusal for a user whose connection code is wrong, and log natives whose
 * request bodies are matched in the server log.
 */
using Xunit;

namespace RalriRio.Tests
{
    public class RpgTests : GameTest
    {
        public RpgTests(ServerFixture server) : base(server)
        {
        }

        [Fact]
        public void SaveCodeLoadsBackPerCharacter()
        {
            Assert.Equal(OK, Call("SetSaveCode", "map1", "Alice", "secret-map1", "Warrior", "CODE-W"));
            Assert.Equal(OK, Call("SetSaveCode", "map1", "Alice", "secret-map1", "Mage", "CODE-M"));
            Assert.Equal("CODE-W", Call("GetLoadCode", "map1", "Alice", "secret-map1", "Warrior"));
            Assert.Equal("CODE-M", Call("GetLoadCode", "map1", "Alice", "secret-map1", "Mage"));
            // An unknown character loads as an empty string rather than an error.
            Assert.Equal("", Call("GetLoadCode", "map1", "Alice", "secret-map1", "Nobody"));
        }

        [Fact]
        public void CharacterListComesInNaturalOrder()
        {
            // The order ignores case and compares digit runs as numbers. An index past the end
            // returns a message that starts with a load-failure text.
            foreach (string character in new[] { "Char10", "Char2", "char1" })
                Assert.Equal(OK, Call("SetSaveCode", "map2", "carol", "secret-map2", character, "code"));
            Assert.Equal(3, Call("RPGGetCharacterCount", "map2", "carol", "secret-map2"));
            Assert.Equal("char1", Call("RPGGetCharacterNameByIndex", "carol", "0"));
            Assert.Equal("Char2", Call("RPGGetCharacterNameByIndex", "carol", "1"));
            Assert.Equal("Char10", Call("RPGGetCharacterNameByIndex", "carol", "2"));
            Assert.StartsWith("AlviDor서버에 접속할 수 없거나 로드가 실패하였습니다.", (string)Call("RPGGetCharacterNameByIndex", "carol", "3"));
        }

        [Fact]
        public void WrongConnectionCodeReachesTheNativeAsRefusal()
        {
            // The refusal for mallory's code comes back as the native's return value.
            Assert.Equal("JN코드가 맞지 않거나 없습니다.", Call("SetSaveCode", "map1", "mallory", "secret-map1", "Hero", "code"));
        }

        [Fact]
        public void LogsAreSentWithTextAndType()
        {
            Assert.Equal(OK, Call("SetLog", "map1", "Alice", "secret-map1", "Hero", "1.0", "found sword"));
            Assert.Equal(OK, Call("SetLogUseType", "map1", "Alice", "secret-map1", "Hero", "1.0", "sold sword", "trade"));
            Assert.Equal(OK, Call("MapServerLog", "map1", "secret-map1", "1.0", "boss down"));
            Assert.Equal(OK, Call("MapServerLogUseType", "map1", "secret-map1", "1.0", "boss up", "boss"));
            Assert.Equal(OK, Call("PublicMapServerLog", "map1", "secret-map1", "1.0", "season open"));
            // The log shows each route followed by its JSON body. Unset fields are written as
            // null, map-level logs send null UserId and Character, and the UseType variants add
            // LogType after Loging.
            string log = Server.Log;
            Assert.Contains("api/RPG/SetLog {\"MapId\":\"map1\",\"UserId\":\"Alice\",\"Character\":\"Hero\",\"Code\":null,\"Loging\":\"found sword\"", log);
            Assert.Contains("\"Loging\":\"sold sword\",\"LogType\":\"trade\"", log);
            Assert.Contains("api/RPG/MapServerLog {\"MapId\":\"map1\",\"UserId\":null,\"Character\":null,\"Code\":null,\"Loging\":\"boss down\"", log);
            Assert.Contains("\"Loging\":\"boss up\",\"LogType\":\"boss\"", log);
            Assert.Contains("api/RPG/PublicMapServerLog {\"MapId\":\"map1\",\"UserId\":null,\"Character\":null,\"Code\":null,\"Loging\":\"season open\"", log);
        }
    }
}
