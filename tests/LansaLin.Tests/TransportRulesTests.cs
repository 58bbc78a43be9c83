/*
 * Tests the teacher-side wire protocol and TeacherRoom state with no network. To builds a reply
 * header, Login and UserInfo append record bodies, and Read ends a reply with the 0xFFFF end code
 * before passing it to TeacherProtocol.ReadReply together with the key the reader counts as its
 * own. On top of these helpers the tests cover join link parsing, key filtering by header, refusal
 * of malformed replies, login, caster slots and broadcast seconds. They also check the room's
 * rules for snapshots, whispers, the kick list, system lines and the size of the chat queue.
 */
using System.Text;
using LansaLin.Broadcast.Transport;
using LansaLin.Receiver;

namespace LansaLin.Tests;

public class TransportRulesTests
{
    /// <summary>
    /// This link is accepted by ParseJoin; the refusal test changes one field at a time.
    /// </summary>
    private const string Join = "lansalin2027://join?sitecode=site&id=t1&nickname=T&level=10&lectureid=5&logip=127.0.0.1&logport=7000";

    /// <summary>A reply header: 1 with no keys, otherwise 2 listing the keys.</summary>
    private static WireWriter To(params uint[] keys)
    {
        var writer = new WireWriter();
        if (keys.Length == 0) return writer.U16(1);
        // To(99) writes 2, a 64-bit zero, a count of 1 and the key 99.
        writer.U16(2).U64(0).U16((ushort)keys.Length);
        foreach (var key in keys) writer.U32(key);
        return writer;
    }

    private static WireWriter Login(WireWriter w, uint key, byte role = 10) =>
        w.U16(1).Text("2027.0.0").U32(0).U32(key).Text("강사").U8(role).U32(0).Text("제목").Text("");

    private static WireWriter UserInfo(WireWriter w, uint key, byte flags) =>
        w.U16(40).U32(key).Text("id").Text("kim").U8(100).U64(0).Bytes([flags, .. new byte[31]]);

    private static TeacherProtocol.Reply Read(WireWriter w, TeacherRoom room, uint? known = null) =>
        TeacherProtocol.ReadReply(w.U16(0xFFFF).ToArray(), room, known);

    private static TeacherParticipant Person(uint key, string name, byte role = 100, bool connected = true, bool chat = true, bool whispers = true) =>
        new(key, name, role, connected, chat, whispers);

    [Fact]
    public void ParseJoinRefusesWhatIsNotATeacherJoin()
    {
        var join = TeacherProtocol.ParseJoin(Join);
        // Root is built from logip and logport; title and credential are empty because the link
        // does not carry them.
        Assert.Equal("127.0.0.1:7000", join.Root.ToString());
        Assert.Equal((5u, "", ""), (join.Lecture, join.Title, join.Credential));
        // Each pair breaks one rule: level 100 in place of 10, port 0, a signed port, a port over
        // 65535, a signed lecture id, a host name in place of an IP, and a vod link in place of a
        // join link.
        foreach (var (from, to) in new[] { ("level=10", "level=100"), ("logport=7000", "logport=0"), ("logport=7000", "logport=%2B7000"),
                     ("logport=7000", "logport=70000"), ("lectureid=5", "lectureid=%2B5"), ("logip=127.0.0.1", "logip=localhost"), ("join?", "vod?") })
            Assert.Throws<ArgumentException>(() => TeacherProtocol.ParseJoin(Join.Replace(from, to)));
    }

    [Fact]
    public void HeaderTwoAppliesOnlyToListedKeysButOwnCloseFlagAlwaysCounts()
    {
        // A chat record (code 30) from key 5 saying "hi", followed by a notice record (code 32).
        WireWriter Body(WireWriter w) => w.U16(30).U32(5).U64(0).Text("hi").U16(32).Text("notice");
        var room = new TeacherRoom();
        // With a header that lists only 99, the records are skipped for reader 7 and applied for
        // reader 99.
        Read(Body(To(99)), room, 7);
        Assert.Empty(room.DrainMessages());
        Assert.Equal("", room.ReadSnapshot()!.Notice);
        Read(Body(To(99)), room, 99);
        Assert.Equal("hi", Assert.Single(room.DrainMessages()).Text);
        Assert.Equal("notice", room.ReadSnapshot()!.Notice);

        // The login record in the same reply makes 42 the reader's key, and 42 is the listed key,
        // so the chat that follows counts and gives one message.
        Read(Body(Login(To(42), 42)), room, 7);
        Assert.Single(room.DrainMessages());

        // Flag 0x20 on the reader's own row closes the reply and removes key 7, even though the
        // header lists only 99.
        var closed = Read(UserInfo(To(99), 7, 0x20), room, 7);
        Assert.True(closed.Closed);
        Assert.Null(room.Find(7));
        // A system line (code 43) closes the reply only when it is exactly //CloseLecture.
        Assert.True(Read(To().U16(43).Text("//CloseLecture"), room, 7).Closed);
        Assert.False(Read(To().U16(43).Text("//Other"), room, 7).Closed);
    }

    [Fact]
    public void ReadReplyRefusesABadHeaderAnUnknownCodeAndATruncatedReply()
    {
        var room = new TeacherRoom();
        // The cases are header code 3, unknown record code 2, a missing end code, a 9 where the
        // notice text should start with nothing after it, and a byte after the end code.
        Assert.Throws<InvalidDataException>(() => TeacherProtocol.ReadReply(new WireWriter().U16(3).U16(0xFFFF).ToArray(), room));
        Assert.Throws<InvalidDataException>(() => Read(To().U16(2), room));
        Assert.Throws<InvalidDataException>(() => TeacherProtocol.ReadReply(To().U16(32).Text("n").ToArray(), room));
        Assert.Throws<InvalidDataException>(() => TeacherProtocol.ReadReply(To().U16(32).U16(9).ToArray(), room));
        Assert.Throws<InvalidDataException>(() => TeacherProtocol.ReadReply([.. To().U16(0xFFFF).ToArray(), 0], room));
    }

    [Fact]
    public void LoginErrorStopsReadingAndALoginSetsSelfAndTitle()
    {
        var room = new TeacherRoom();
        // A non-zero login error of 5 is returned in the reply and nothing is added to the room;
        // the code 2 that follows, refused above, is never read.
        var failed = TeacherProtocol.ReadReply(To().U16(1).Text("v").U32(5).U16(2).ToArray(), room);
        Assert.Equal(new TeacherProtocol.Reply(null, null, 5, false), failed);
        Assert.Empty(room.ReadSnapshot()!.Participants);
        // A login whose role is 11 and not 10 throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Read(Login(To(), 42, 11), room));

        Assert.Equal(42u, Read(Login(To(), 42), room).UserKey);
        var snapshot = room.ReadSnapshot()!;
        Assert.Equal((42u, "제목"), (snapshot.Self, snapshot.Title));
        Assert.Equal(("강사", (byte)10), (snapshot.Participants[0].Name, snapshot.Participants[0].Role));
    }

    [Fact]
    public void CasterSlotsWithoutTheActiveBitReadAsEmpty()
    {
        var room = new TeacherRoom();
        // Code 44 with 16 slots, each with key 100 + slot and 16 bytes; only slot 3's first byte
        // has the high bit, so the other 15 slots read as uint.MaxValue.
        var w = To().U16(44).U16(16);
        for (uint slot = 0; slot < 16; slot++) w.U32(100 + slot).Bytes([(byte)(slot == 3 ? 0x80 : 0x7F), .. new byte[15]]);
        var seen = new List<(ushort, uint)>();
        TeacherProtocol.ReadReply(w.U16(0xFFFF).ToArray(), room, null, (slot, key) => seen.Add((slot, key)));
        var casters = room.ReadSnapshot()!.Casters;
        Assert.Equal(103u, casters[3]);
        Assert.Equal(15, casters.Count(key => key == uint.MaxValue));
        // The callback runs once for each of the 16 slots in order, including the empty ones.
        Assert.Equal(casters, seen.Select(s => s.Item2));
        // A slot count of 15 is refused.
        Assert.Throws<InvalidDataException>(() => Read(To().U16(44).U16(15), room));
    }

    [Fact]
    public void BroadcastTimeOutsideMinusTwoTo86399IsIgnored()
    {
        int? Seconds(params int[] values)
        {
            var w = To();
            foreach (var value in values) w.U16(107).U32((uint)value);
            return Read(w, new TeacherRoom()).Seconds;
        }
        Assert.Equal(-2, Seconds(-2));
        Assert.Equal(86399, Seconds(86399));
        // The out-of-range values 86400 and -3 that come after 100 do not replace it.
        Assert.Equal(100, Seconds(100, 86400, -3));
        Assert.Null(Seconds(86400));
    }

    [Fact]
    public void SnapshotLeavesOutDisconnectedAndSystemAndSortsByRoleThenName()
    {
        var room = new TeacherRoom();
        room.Login(1, "T", "title");
        foreach (var p in new[] { Person(2, "b"), Person(3, "a"), Person(4, "c", 50), Person(5, "d", connected: false), Person(6, "sys", 1) })
            room.UpdateParticipant(p);
        room.UpdateCasters([1, 2]);
        var snapshot = room.ReadSnapshot()!;
        // Disconnected key 5 and role-1 key 6 are left out; the rest sort by role (10, 50, then
        // 100) and then by name, so a comes before b.
        Assert.Equal(["T", "c", "a", "b"], snapshot.Participants.Select(p => p.Name));
        // Asking with the current revision returns null because nothing has changed.
        Assert.Null(room.ReadSnapshot(snapshot.Revision));
        // Each snapshot gets its own copy of the caster array, so editing it leaves the room
        // unchanged.
        snapshot.Casters[0] = 9;
        Assert.Equal(1u, room.ReadSnapshot()!.Casters[0]);
    }

    [Fact]
    public void WhisperNeedsAReachableUniqueNameAndPrivateLinesStayPrivate()
    {
        var room = new TeacherRoom();
        room.Login(1, "T", "");
        room.UpdateParticipant(Person(5, "kim"));
        Assert.False(room.CanWhisper(5));
        // Whispering stays off until this options update.
        room.UpdateOptions([0, 0x80]);
        Assert.Equal("kim", room.WhisperTarget(5));
        // Each new row is refused: whispers turned off, role 1, a name with a space, and a
        // disconnected duplicate of kim.
        foreach (var p in new[] { Person(6, "lee", whispers: false), Person(7, "sys", 1), Person(8, "a b"), Person(9, "kim", connected: false) })
        {
            room.UpdateParticipant(p);
            Assert.False(room.CanWhisper(p.Key));
        }
        Assert.False(room.CanWhisper(1));
        Assert.True(room.CanWhisper(5));
        // A connected second kim makes the name ambiguous, so whispering to 5 stops.
        room.UpdateParticipant(Person(9, "kim"));
        Assert.False(room.CanWhisper(5));
        room.UpdateParticipant(Person(9, "park"));
        // Once the duplicate is renamed, whispering to 5 still fails because the reader's own row
        // has chat turned off.
        room.UpdateParticipant(Person(1, "T", 10, chat: false));
        Assert.False(room.CanWhisper(5));

        // A line between 5 and 6 is hidden from reader 1; lines to or from the reader and public
        // lines are kept in order.
        room.AddMessage(5, "other", 6);
        room.AddMessage(5, "to me", 1);
        room.AddMessage(1, "from me", 5);
        room.AddMessage(77, "public");
        Assert.Equal(["to me", "from me", "public"], room.DrainMessages().Select(m => m.Text));
    }

    [Fact]
    public void KicksListSwapsInWholeOnlyAtEnd()
    {
        var room = new TeacherRoom();
        var name = Convert.ToBase64String(Encoding.UTF8.GetBytes("홍길동"));
        room.HandleSystem($"@participant-kicks:row:3,5,{name}");
        room.HandleSystem("@participant-kicks:end");
        var revision = room.ReadSnapshot()!.Revision;
        room.HandleSystem("@participant-kicks:begin");
        // Of these rows only the first is valid: a malformed row, a bad name encoding and a
        // negative key are dropped.
        foreach (var row in new[] { $"7,90061,{name}", "x", "8,10,!!!", $"-1,5,{name}" }) room.HandleSystem("@participant-kicks:row:" + row);
        // The snapshot does not change until end swaps the new list in.
        Assert.Null(room.ReadSnapshot(revision));
        room.HandleSystem("@participant-kicks:end");
        var blocked = Assert.Single(room.ReadSnapshot()!.Blocked);
        // 90061 seconds is 1 day, 1 hour, 1 minute and 1 second, shown as 1.01:01:01.
        Assert.Equal("홍길동 · 1.01:01:01", blocked.ToString());
        Assert.Equal(7u, blocked.Key);

        // An extra end keeps the list, while begin followed directly by end clears it; none of
        // these lines reaches the chat.
        room.HandleSystem("@participant-kicks:end");
        Assert.Single(room.ReadSnapshot()!.Blocked);
        room.HandleSystem("@participant-kicks:begin");
        room.HandleSystem("@participant-kicks:end");
        Assert.Empty(room.ReadSnapshot()!.Blocked);
        Assert.Empty(room.DrainMessages());
    }

    [Fact]
    public void SystemLinesRemoveRetitleOrShow()
    {
        var room = new TeacherRoom();
        // A numeric remove line becomes a removal line for sender 12; the non-numeric one is
        // dropped, and the title line changes the title without adding a chat line.
        room.HandleSystem("@participant-chat-remove:12");
        room.HandleSystem("@participant-chat-remove:x");
        room.HandleSystem("\u001ELANSALIN_TITLE:새 제목");
        room.HandleSystem("@LansaLin.AdminBroadcast:점검");
        var lines = room.DrainMessages();
        Assert.Equal(2, lines.Length);
        Assert.True(lines[0].RemovePublic && lines[0].Sender == 12);
        Assert.Equal("SYSTEM : 점검", lines[1].Text);
        Assert.Equal("새 제목", room.ReadSnapshot()!.Title);
    }

    [Fact]
    public void ChatQueueKeepsTheNewest512Lines()
    {
        var room = new TeacherRoom();
        // 513 lines go in (0 to 512), so the oldest is dropped and 512 remain; sender 0 lines
        // carry the name 안내.
        for (var i = 0; i <= 512; i++) room.AddMessage(0, i.ToString());
        var lines = room.DrainMessages();
        Assert.Equal(512, lines.Length);
        Assert.Equal(("1", "512"), (lines[0].Text, lines[^1].Text));
        Assert.Equal("안내", lines[0].Name);
    }

    [Fact]
    public void ManageAndInviteExcludeSystemTeacherAndListenerRoles()
    {
        // CanManage is false for key 0, a disconnected row, role 1 and role 10, and true for role
        // 50; CanInvite is false for roles 50 and 200 and true for role 11.
        Assert.False(Person(0, "a").CanManage);
        Assert.False(Person(5, "a", connected: false).CanManage);
        Assert.False(Person(5, "a", 1).CanManage);
        Assert.False(Person(5, "a", 10).CanManage);
        Assert.True(Person(5, "a", 50).CanManage);
        Assert.False(Person(5, "a", 50).CanInvite);
        Assert.False(Person(5, "a", 200).CanInvite);
        Assert.True(Person(5, "a", 11).CanInvite);
    }
}
