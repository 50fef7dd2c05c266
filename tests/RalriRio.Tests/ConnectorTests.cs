/*
 * Checks that the Connector helpers return the test server's reply body as is. The three Post
 * variants send one body to the load-code route, by relative path or full URL, and all get the
 * same refusal. The two time-server helpers return yyyy-MM-dd HH:mm:ss.
 */
using System.Text.RegularExpressions;
using RalriRio.Common;
using Xunit;

namespace RalriRio.Tests
{
    public class ConnectorTests : GameTest
    {
        public ConnectorTests(ServerFixture server) : base(server)
        {
        }

        [Fact]
        public void PublicCallsReturnTheServersReply()
        {
            var body = new { MapId = "map1", UserId = "Alice", Character = "Warrior" };
            Assert.Equal("잘못된 인증입니다", Connector.Post("api/RPG/GetLoadCode", body));
            Assert.Equal("잘못된 인증입니다", Connector.Post2("api/RPG/GetLoadCode", body));
            Assert.Equal("잘못된 인증입니다", Connector.PostUrl("http://127.0.0.1:5050/api/RPG/GetLoadCode", body));
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$"), Connector.TimeServerPost("now"));
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$"), Connector.TimeServerPost2("now"));
        }
    }
}
