/*
 * Exercises the community natives (area-steal scores and rankings, daily attendance, groups and
 * their data, mail, and PvP logging) by calling them through GameTest.Call and comparing each
 * reply with what the seeded test server returns. Area and Group put the map, user and map key in
 * front, and Area also adds a fixed character, so each test passes only the native's own
 * arguments. Readers that take an index or an id are called only after the Init or list call that
 * returns the matching count, and the expected values depend on that order.
 */
using System;
using System.Linq;
using Xunit;

namespace RalriRio.Tests
{
    public class CommunityTests : GameTest
    {
        /// <summary>
        /// Template handed to the ranking readers. For the host's area-2 row it yields
        /// "Alice/Hero/300", so in these tests the %Message% slot comes back as Hero, the character
        /// Area sends.
        /// </summary>
        private const string Format = "%PlayerId%/%Message%/%Score%";

        public CommunityTests(ServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// Prepends map1, the user, the map's key and character Hero. For example,
        /// Area("GetMyAreastealScore", "bob", "1") calls the native with five strings ending in
        /// "1".
        /// </summary>
        private static object Area(string native, string user, params string[] args) =>
            Call(native, new[] { "map1", user, "secret-map1", "Hero" }.Concat(args).ToArray());

        [Fact]
        public void AreaScoresAreSetBeatenAndRemoved()
        {
            Assert.Equal(OK, Area("SetAreasteal", "Alice", "1", "100"));
            Assert.Equal(OK, Area("SetAreasteal", "bob", "1", "80"));
            Assert.Equal(100, Area("GetMyAreastealScore", "Alice", "1"));
            Assert.Equal(80, Area("GetMyAreastealScore", "bob", "1"));
            // 90 is refused even though it beats bob's own 80, while 150 is taken. The
            // expectations therefore treat the area's best of 100 as the bar, not the caller's own
            // score.
            Assert.Equal("최고 기록이 아닙니다.", Area("SetAreastealtop1", "bob", "1", "90"));
            Assert.Equal(80, Area("GetMyAreastealScore", "bob", "1"));
            Assert.Equal(OK, Area("SetAreastealtop1", "bob", "1", "150"));
            Assert.Equal(150, Area("GetMyAreastealScore", "bob", "1"));
            // Once the record is removed the score reads 0 rather than an error.
            Assert.Equal(OK, Area("RemoveAreasteal", "bob", "1"));
            Assert.Equal(0, Area("GetMyAreastealScore", "bob", "1"));
        }

        [Fact]
        public void AreaRankingsAreFormattedBestFirstAndRefreshed()
        {
            // Insertion order differs from score order, so the readers below must sort. Area 3
            // gets one row of its own.
            Area("SetAreasteal", "carol", "2", "100");
            Area("SetAreasteal", "Alice", "2", "300");
            Area("SetAreasteal", "bob", "2", "200");
            Area("SetAreasteal", "bob", "3", "50");
            // Returns 3 rows for area 2, and bob's area-3 score is not counted. GetBestAreasteal
            // then indexes best first: 0 is 300 and 2 is 100, while 3 is past the end and gets the
            // no-data text.
            Assert.Equal(3, Area("InitBestAreastealtop10", "Alice", "2"));
            Assert.Equal("Alice/Hero/300", Call("GetBestAreasteal", "2", "0", Format));
            Assert.Equal("carol/Hero/100", Call("GetBestAreasteal", "2", "2", Format));
            Assert.Equal("정보가 없습니다.", Call("GetBestAreasteal", "2", "3", Format));

            // Takes a comma list of areas and returns how many it loaded, one best row each.
            // GetMultipleBestAreasteal then looks rows up by area id, not by index.
            Assert.Equal(2, Area("InitBestMultiAreasteal", "Alice", "2,3"));
            Assert.Equal("Alice/Hero/300", Call("GetMultipleBestAreasteal", "2", Format));
            Assert.Equal("bob/Hero/50", Call("GetMultipleBestAreasteal", "3", Format));
            // The new 70 beats bob's 50 but is read only after Init runs again.
            Area("SetAreasteal", "carol", "3", "70");
            Assert.Equal(2, Area("InitBestMultiAreasteal", "Alice", "2,3"));
            Assert.Equal("carol/Hero/70", Call("GetMultipleBestAreasteal", "3", Format));
            // Area 9 was not in the list, so it gets the no-data text.
            Assert.Equal("정보가 없습니다.", Call("GetMultipleBestAreasteal", "9", Format));
        }

        [Fact]
        public void DailyAttendanceIsSavedOnceADayAndCounted()
        {
            // The list natives report the local day as yyyy-MM-dd.
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            Assert.Equal(OK, Area("DailySave", "Alice", "login"));
            // A second save of the same key on the same day is refused.
            Assert.Equal("이미 출석하였습니다.", Area("DailySave", "Alice", "login"));
            // Counts come back as strings, unlike the integer replies of the area and group
            // natives.
            Assert.Equal("1", Area("DailyCheckToday", "Alice", "login"));
            Assert.Equal(today, Area("DailyCheckTodayList", "Alice", "login"));
            // DailyCountWeek is given the day name, such as Monday. DailyCountWeekList is given an
            // empty string and still lists today.
            Assert.Equal("1", Area("DailyCountWeek", "Alice", "login", DateTime.Today.DayOfWeek.ToString()));
            Assert.Equal(today, Area("DailyCountWeekList", "Alice", "login", ""));
            Assert.Equal("1", Area("DailyCountMonth", "Alice", "login"));
            Assert.Equal(today, Area("DailyCountMonthList", "Alice", "login"));
            // Attendance is kept per key, so saving login does not mark other.
            Assert.Equal("0", Area("DailyCheckToday", "Alice", "other"));
        }

        /// <summary>
        /// Same prefix as Area, without the character.
        /// </summary>
        private static object Group(string native, string user, params string[] args) =>
            Call(native, new[] { "map1", user, "secret-map1" }.Concat(args).ToArray());

        [Fact]
        public void GroupMembersJoinAreApprovedLeaveAndAreKicked()
        {
            // guild9 is refused as an unknown group. guild1 exists, and the host is its manager.
            Assert.Equal("없는 그룹입니다.", Group("JoinRequest", "bob", "guild9", "hi"));
            Assert.Equal(OK, Group("JoinRequest", "bob", "guild1", "let me in"));
            // The manager's call returns the pending count, and the index readers below return
            // that request. The Group-prefixed natives give the same results.
            Assert.Equal(1, Group("GetWaitingLists", "Alice"));
            Assert.Equal("bob", Call("GetWaitingUserId", "0"));
            Assert.Equal("let me in", Call("GetWaitingUserMemo", "0"));
            Assert.Equal(1, Group("GetGroupWaitingLists", "Alice"));
            Assert.Equal("bob", Call("GetGroupWaitingUserId", "0"));
            Assert.Equal("let me in", Call("GetGroupWaitingUserMemo", "0"));
            // Approval returns a bool. Afterwards a further join request is refused as already
            // joined.
            Assert.Equal(true, Group("ApprovalJoin", "Alice", "bob"));
            Assert.Equal("이미 그룹에 가입되어 있습니다.", Group("GroupJoinRequest", "bob", "guild1", "again"));

            // Members are listed with the manager first, and an index past the end yields the
            // error string.
            Assert.Equal(2, Group("GetGroupMembers", "Alice"));
            Assert.Equal("Alice", Call("GetGroupMember", "0"));
            Assert.Equal("bob", Call("GetGroupMember", "1"));
            Assert.Equal("에러", Call("GetGroupMember", "2"));
            Assert.Equal(true, Group("IsManager", "Alice"));
            Assert.Equal(false, Group("GroupIsManager", "bob"));
            // Negative counts are codes: -3 for a member who is not a manager, -2 (below) for one
            // who has left, and -1 for mallory, who is in no group.
            Assert.Equal(-3, Group("GetWaitingLists", "bob"));
            Assert.Equal("guild1", Group("UserJoinGroupInfo", "bob"));

            // The first leave returns true, and the second returns false because the user is
            // already out.
            Assert.Equal(true, Group("UserOut", "bob"));
            Assert.Equal(false, Group("GroupUserOut", "bob"));
            // The leave time is checked loosely: the year through a format string, and the Unix
            // seconds within the last minute.
            Assert.Equal(DateTime.Now.Year.ToString(), Group("GroupLastOutDate", "bob", "yyyy"));
            Assert.InRange((int)Group("JNGroupLastOutUnixDate", "bob"), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1);
            Assert.Equal(-2, Group("GetGroupMembers", "bob"));
            Assert.Equal(-1, Group("GetGroupMembers", "mallory"));

            Assert.Equal(OK, Group("GroupJoinRequest", "carol", "guild1", "me too"));
            Assert.Equal(true, Group("GroupApprovalJoin", "Alice", "carol"));
            // A non-manager cannot kick the manager. The manager's kick succeeds, the count drops
            // back to 1 and carol's group info is empty.
            Assert.Equal(false, Group("KickOut", "carol", "Alice"));
            Assert.Equal(true, Group("GroupKickOut", "Alice", "carol"));
            Assert.Equal(1, Group("GetGroupMembers", "Alice"));
            Assert.Equal("", Group("UserJoinGroupInfo", "carol"));
        }

        [Fact]
        public void GroupDataIsSetAddedAndRead()
        {
            Assert.Equal(OK, Group("GroupStringSet", "Alice", "motto", "together"));
            Assert.Equal("together", Group("GroupStringGet", "Alice", "motto"));
            // Numbers are floats parsed from strings, so 10.5 plus 2 gives 12.5f, and an unset key
            // reads 0.
            Assert.Equal(OK, Group("GroupNumberSet", "Alice", "gold", "10.5"));
            Assert.Equal(OK, Group("GroupNumberAdd", "Alice", "gold", "2"));
            Assert.Equal(12.5f, Group("GroupNumberGet", "Alice", "gold"));
            Assert.Equal(0f, Group("GroupNumberGet", "Alice", "silver"));
            // Accepted for the manager, while carol is refused with the not-joined text because no
            // one approved her in this test.
            Assert.Equal(OK, Group("GroupManageLog", "Alice", "audit"));
            Assert.Equal("가입되지 않은 유저", Group("GroupManageLog", "carol", "audit"));
        }

        [Fact]
        public void MailIsReadByIndexAndRemoved()
        {
            // Returns bob's 2 seeded mails, which the index readers then return. Ids come back as
            // strings.
            Assert.Equal(2, Area("InitMail", "bob"));
            Assert.Equal("potion", Call("GetMailItem", "0"));
            Assert.Equal("Welcome gift", Call("GetMailMsg", "0"));
            Assert.Equal("1", Call("GetMailid", "0"));
            Assert.Equal("sword", Call("GetMailItem", "1"));
            // An out-of-range index yields an error message.
            Assert.Equal("오류가 있습니다", Call("GetMailMsg", "2"));
            // Removal takes the mail id, not the index. Id 99 matches nothing and returns false.
            // After Init runs again, mail id 2 sits at index 0.
            Assert.Equal(true, Area("GetMailremove", "bob", "1"));
            Assert.Equal(false, Area("GetMailremove", "bob", "99"));
            Assert.Equal(1, Area("InitMail", "bob"));
            Assert.Equal("2", Call("GetMailid", "0"));
        }

        [Fact]
        public void PvpCountsTheLocalPlayerAndPostsAtMapEnd()
        {
            // PVPUse takes the map and key, and the later calls take only user ids. Kill is 2 in
            // the host's record, so bob's kill is not added to it.
            Call("PVPUse", "map2", "secret-map2");
            Call("PVPCharacter", "Alice", "Lancer");
            Call("PVPCharacter", "bob", "Archer");
            Call("PVPKill", "Alice");
            Call("PVPKill", "Alice");
            Call("PVPKill", "bob");
            Call("PVPDeath", "Alice");
            Call("PVPAssist", "Alice");
            Call("PVPWin", "Alice", "true");
            Call("PVPLog", "Alice", "first blood");
            // OnMapEnd sends the record. Only the JSON prefix and the ending of Loging are
            // asserted, where each PVPLog entry ends in <br>.
            ServerFixture.Plugin.OnMapEnd();
            string log = Server.Log;
            Assert.Contains("{\"MapID\":\"map2\",\"UserId\":\"Alice\",\"Character\":\"Lancer\",\"Win\":true,\"Kill\":2,\"Death\":1,\"Assist\":1,\"Point\":0,\"Loging\":\"", log);
            Assert.Contains(" first blood <br>\"}", log);

            // SetPVPLog2 sends a whole record from its arguments, with 3, 4, 5 and 6 landing in
            // Kill, Death, Assist and Point.
            ServerFixture.Plugin.OnMapLoad();
            Assert.Equal(OK, Call("SetPVPLog2", "map2", "bob", "secret-map2", "Archer", "false", "3", "4", "5", "6", "close game"));
            Assert.Contains("{\"MapID\":\"map2\",\"UserId\":\"bob\",\"Character\":\"Archer\",\"Win\":false,\"Kill\":3,\"Death\":4,\"Assist\":5,\"Point\":6,\"Loging\":\"close game\"}", Server.Log);
        }
    }
}
