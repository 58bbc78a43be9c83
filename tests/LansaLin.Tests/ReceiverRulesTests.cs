/*
 * Checks receiver rules: launch links and join requests parsed from the custom scheme, the wire
 * reader and writer, whiteboard commands, recording records and footers, voice participation, the
 * receiving PCM mixer, microphone level, and lecture state packets. Input bytes are built with
 * WireWriter and the small helpers beside each test, so field order there mirrors what the readers
 * expect. Refusal cases are kept in arrays, and each case must fail on its own.
 */
using LansaLin.Receiver;

namespace LansaLin.Tests;

public class ReceiverRulesTests
{
    private const string Join = "lansalin2027://join?sitecode=site&id=s1&nickname=Kim+Su&level=100&lectureid=5&logip=127.0.0.1&logport=7000";

    [Fact]
    public void WebLaunchRefusesMalformedLinks()
    {
        // Keys match regardless of case, and both + and %20 decode to a space.
        var join = WebLaunch.Parse(Join);
        Assert.Equal("Kim Su", join["NICKNAME"]);
        Assert.Equal("a b", WebLaunch.Parse("lansalin2027://vod?vod=a%20b")["vod"]);
        // Each refused link breaks one rule: empty, wrong scheme or host, a bad escape, fragment,
        // user info, port or path, an empty or key-only pair, a key repeated in other case, a NUL,
        // an empty nickname, a key from the other link kind or an unknown one, the listed site
        // code, an extra key or empty value on vod, or a 16384-character value.
        string[] refused = [
            "", "https://join?vod=a", "lansalin2027://room?vod=a", Join + "&x=%zz", Join + "#f", Join.Replace("//join", "//u@join"),
            Join.Replace("join?", "join:99?"), Join.Replace("join?", "join/x?"), Join + "&", Join + "&flag", Join + "&ID=x",
            Join + "&x=%00", Join.Replace("nickname=Kim+Su", "nickname="), Join + "&vod=a", Join + "&room=1",
            Join.Replace("site&", "@@@DIRECT&"), "lansalin2027://vod?vod=a&x=1", "lansalin2027://vod?vod=", Join + "&x=" + new string('a', 16384)];
        Assert.All(refused, link => Assert.Null(WebLaunch.Parse(link)));
    }

    [Fact]
    public void JoinRequestAcceptsOnlyAStudentJoin()
    {
        // Level 100 becomes Role 100 and the title is empty. The YouTube handle becomes a channel
        // URL with its UTF-8 bytes percent-encoded, while a handle with a slash gives an empty
        // channel rather than an error.
        var request = JoinRequest.Parse(Join + "&youtube=%40채널_1");
        Assert.Equal((100u, 5u, ""), (request.Role, request.LectureId, request.Title));
        Assert.Equal("https://www.youtube.com/@%EC%B1%84%EB%84%90_1", request.YouTubeChannel);
        Assert.Equal("", JoinRequest.Parse(Join + "&youtube=@a/b").YouTubeChannel);
        // Refused: a vod link, level 10, port 0, a lecture id with a plus sign, and a host name in
        // place of an IP.
        string[] refused = ["lansalin2027://vod?vod=a", Join.Replace("level=100", "level=10"),
            Join.Replace("logport=7000", "logport=0"), Join.Replace("lectureid=5", "lectureid=%2B5"), Join.Replace("127.0.0.1", "host")];
        Assert.All(refused, link => Assert.Throws<ArgumentException>(() => JoinRequest.Parse(link)));
    }

    [Fact]
    public void WireReaderStaysInBoundsAndWriterLimitsTextBytes()
    {
        // Failed reads do not move the position. After a negative Bytes call and an overlong U32,
        // U8 still reads 1, and U16 reads the next two bytes big-endian as 0x0203.
        var reader = new WireReader([1, 2, 3]);
        Assert.Throws<InvalidDataException>(() => reader.Bytes(-1));
        Assert.Throws<InvalidDataException>(() => reader.U32());
        Assert.Equal(1, reader.U8());
        Assert.Equal(0x0203, reader.U16());
        // End passes only when every byte has been read.
        reader.End();
        Assert.Throws<InvalidDataException>(() => new WireReader([0]).End());
        // A text with length 1 whose byte 0xFF is not valid UTF-8 throws. Two endpoints are
        // refused: one with leading count 5, and one with count 4 followed by 127, 0, 0, 1 and two
        // zero bytes.
        Assert.ThrowsAny<ArgumentException>(() => new WireReader([0, 1, 0xFF]).Text());
        Assert.Throws<InvalidDataException>(() => new WireReader([5, 1, 2, 3, 4, 5, 0, 1]).Endpoint());
        Assert.Throws<InvalidDataException>(() => new WireReader([4, 127, 0, 0, 1, 0, 0]).Endpoint());

        // Text writes a two-byte length, then the UTF-8 bytes. 32767 ASCII characters make 32769
        // bytes and one more is refused. 10923 Hangul characters at three bytes each, 32769 bytes,
        // are refused too.
        Assert.Equal(32769, new WireWriter().Text(new string('a', 32767)).ToArray().Length);
        Assert.Throws<ArgumentException>(() => new WireWriter().Text(new string('a', 32768)));
        Assert.Throws<ArgumentException>(() => new WireWriter().Text(new string('가', 10923)));
    }

    private static WireWriter Board() => new WireWriter().U16(0);
    /// <summary>
    /// A stroke start is 0x100 plus the tool, then x, y, size 5 and colour. A point is a code, x
    /// and y. Board packets begin with U16 0.
    /// </summary>
    private static WireWriter Start(WireWriter w, int tool, ushort x, ushort y) => w.U16((ushort)(0x100 | tool)).U16(x).U16(y).U8(5).U32(0xFF00FF00);
    private static WireWriter Point(WireWriter w, ushort code, ushort x, ushort y) => w.U16(code).U16(x).U16(y);

    [Fact]
    public void WhiteboardPreviewsAStrokeAndStraightToolsKeepTwoPoints()
    {
        var board = new WhiteboardState();
        var changes = 0;
        board.Changed += () => changes++;
        // Tool 1 starting at (1,2) with code 3 at (3,4) shows at once as a two-point preview.
        board.Receive(Point(Start(Board(), 1, 1, 2), 3, 3, 4).ToArray());
        var preview = Assert.Single(board.Snapshot);
        Assert.Equal([new(1, 2), new(3, 4)], preview.Points);
        // The next packet continues the same stroke with codes 3 and 4, keeping its style, size
        // and colour. x 0xFFFF reads back as -1.
        board.Receive(Point(Point(Board(), 3, 5, 6), 4, 0xFFFF, 8).ToArray());
        var follow = Assert.Single(board.Snapshot);
        Assert.Equal(((byte)1, (byte)5, 0xFF00FF00u), (follow.Style, follow.Size, follow.Color));
        Assert.Equal(new BoardPoint(-1, 8), follow.Points[^1]);
        Assert.Equal(4, follow.Points.Length);

        // Tool 2 keeps only its first and last point, however many code 3 points arrive.
        board.Receive(Point(Point(Point(Start(Board(), 2, 0, 0), 3, 1, 1), 3, 2, 2), 4, 3, 3).ToArray());
        Assert.Equal([new(0, 0), new(3, 3)], board.Snapshot[1].Points);
        // A lone code 4 adds nothing, and a packet starting with U16 1 leaves the snapshot alone.
        // Five Receive calls raise four Changed events.
        board.Receive(Point(Board(), 4, 9, 9).ToArray());
        Assert.Equal(2, board.Snapshot.Length);
        board.Receive(new WireWriter().U16(1).U16(1).ToArray());
        Assert.Equal(2, board.Snapshot.Length);
        Assert.Equal(4, changes);
    }

    [Fact]
    public void WhiteboardUndoesClearsAndWritesText()
    {
        var board = new WhiteboardState();
        board.Receive(Point(Point(Start(Board(), 3, 0, 0), 4, 5, 5), 3, 6, 6).ToArray());
        // Command 5 places text with its font and size 12 at (10,20).
        board.Receive(Board().U16(5).Text("안녕").Text("Nanum").U8(12).U32(7).U16(10).U16(20).ToArray());
        var text = board.Snapshot[1];
        Assert.Equal(((byte)7, "안녕", "Nanum", (byte)12), (text.Style, text.Text, text.Font, text.Size));
        Assert.Equal([new(10, 20)], text.Points);

        // Undo (command 6) after an unfinished tool-4 stroke leaves only the tool-3 item. Command
        // 1 empties the board, and Clear also drops a stroke in progress.
        board.Receive(Point(Start(Board(), 4, 0, 0), 3, 1, 1).U16(6).ToArray());
        Assert.Equal((byte)3, Assert.Single(board.Snapshot).Style);
        board.Receive(Board().U16(1).ToArray());
        Assert.Empty(board.Snapshot);
        board.Receive(Point(Start(Board(), 2, 0, 0), 3, 2, 2).ToArray());
        board.Clear();
        Assert.Empty(board.Snapshot);
    }

    [Fact]
    public void WhiteboardRefusesABadToolOrCommandKeepingEarlierCommands()
    {
        var board = new WhiteboardState();
        var changes = 0;
        board.Changed += () => changes++;
        // Tool 9 fails the packet, but the finished stroke earlier in it stays. Command 2 also
        // fails, and neither failure raises Changed.
        Assert.Throws<InvalidDataException>(() => board.Receive(Point(Point(Start(Board(), 1, 0, 0), 4, 1, 1), 0x109, 0, 0).U8(1).U32(0).ToArray()));
        Assert.Single(board.Snapshot);
        Assert.Throws<InvalidDataException>(() => board.Receive(Board().U16(2).ToArray()));
        Assert.Equal(0, changes);
    }

    private static byte[] Recorded(long time = 5, bool snapshot = true)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // One record at time 5 holds a packet with type 10, a big-endian length of 3 and three
        // payload bytes.
        RecordingFormat.WriteRecord(writer, time, [10, 0, 0, 0, 3, 1, 2, 3], snapshot);
        writer.Flush();
        return stream.ToArray();
    }

    private static byte[] ReadRecord(byte[] bytes) => RecordingFormat.ReadRecord(new BinaryReader(new MemoryStream(bytes)), out _, out _);

    [Fact]
    public void RecordingRefusesACorruptRecord()
    {
        var record = Recorded();
        var packet = RecordingFormat.ReadRecord(new BinaryReader(new MemoryStream(record)), out var time, out var snapshot);
        Assert.Equal((5L, true, (byte)3), (time, snapshot, packet[^1]));
        foreach (var (offset, value) in new[] { (21, 1), (8, 2), (9, 1), (12, 0x80), (7, 0x80), (16, 1) })
        {
            var corrupt = (byte[])record.Clone();
            corrupt[offset] ^= (byte)value;
            Assert.Throws<InvalidDataException>(() => ReadRecord(corrupt));
        }
        var stream = new MemoryStream();
        // A packet whose length field says 4 over three payload bytes is refused before anything
        // reaches the stream.
        Assert.Throws<InvalidDataException>(() => RecordingFormat.WriteRecord(new BinaryWriter(stream), 0, [10, 0, 0, 0, 4, 1, 2, 3], false));
        Assert.Equal(0, stream.Length);
    }

    [Fact]
    public void RecordingFooterRefusesATruncatedOrChangedFile()
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write("HEAD"u8.ToArray());
        writer.Write(Recorded());
        // Seal adds a footer over the 4-byte header and the records. VerifyFooter checks it
        // against the size passed in, so a wrong size, a missing byte or a flipped bit fails.
        RecordingFormat.Seal(writer, 4, stream.Position);
        var file = stream.ToArray();
        void Verify(byte[] bytes, long size) => RecordingFormat.VerifyFooter(new BinaryReader(new MemoryStream(bytes)), 4, size);
        Verify(file, file.Length);
        Assert.Throws<InvalidDataException>(() => Verify(file, file.Length - 1));
        Assert.Throws<InvalidDataException>(() => Verify(file[..^1], file.Length - 1));
        foreach (var offset in new[] { 1, file.Length - 20, file.Length - 12 })
        {
            var changed = (byte[])file.Clone();
            changed[offset] ^= 1;
            Assert.Throws<InvalidDataException>(() => Verify(changed, file.Length));
        }
    }

    [Fact]
    public void VoiceParticipationBumpsTheGenerationOnEveryChange()
    {
        var voice = new VoiceParticipation();
        // A second Invite changes nothing, leaving generation 1. Accept(0) fails, and Accept(1),
        // the current generation, succeeds.
        voice.Invite();
        voice.Invite();
        Assert.Equal(new VoiceSnapshot(true, false, -1, 1), voice.Snapshot);
        Assert.False(voice.Accept(0));
        Assert.True(voice.Accept(1));
        Assert.False(voice.Snapshot.CanSend);
        // The two SetCaster calls together raise the generation once. Caster 3 with keys 7 and 7
        // then gives a sending snapshot at generation 3 that allows only caster 3.
        voice.SetCaster(3, uint.MaxValue, uint.MaxValue);
        voice.SetCaster(0, 7, 7);
        Assert.Equal(2, voice.Snapshot.Generation);
        voice.SetCaster(3, 7, 7);
        Assert.Equal(new VoiceSnapshot(false, true, 3, 3), voice.Snapshot);
        Assert.True(voice.Allows(3));
        Assert.False(voice.Allows(2));
        // Caster 4 with keys 8 and 7 changes nothing. Caster 3 with those keys ends sending at
        // generation 4, and Reset raises it to 5.
        voice.SetCaster(4, 8, 7);
        Assert.Equal(3, voice.Snapshot.Generation);
        voice.SetCaster(3, 8, 7);
        Assert.Equal(new VoiceSnapshot(false, false, -1, 4), voice.Snapshot);
        Assert.False(voice.Allows(4));
        voice.Reset();
        Assert.Equal(5, voice.Snapshot.Generation);
    }

    [Fact]
    public void PcmMixerWaitsFor100MillisecondsAndEmptiesOnOverflow()
    {
        var mixer = new PcmMixer();
        // Playback waits for 4800 samples, 100 ms at 48 kHz: 4799 samples give silence and one
        // more starts it. Reading 10 and then 5760 leaves 4790 real samples.
        mixer.Add(0, Enumerable.Repeat((short)100, 4799).ToArray());
        Assert.All(mixer.Read(10), sample => Assert.Equal(0, sample));
        mixer.Add(0, [100]);
        Assert.All(mixer.Read(10), sample => Assert.Equal(100, sample));
        var drained = mixer.Read(5760);
        Assert.Equal((100, 0), (drained[4789], drained[4790]));
        // After draining, 4100 samples are below the threshold again, so the wait starts over.
        mixer.Add(0, Enumerable.Repeat((short)100, 4100).ToArray());
        Assert.All(mixer.Read(10), sample => Assert.Equal(0, sample));

        // Only 30000 plus 20000 reaches short.MaxValue here, so caster 1 plays its 30000 samples
        // rather than the ones, and caster 2 skips its leading -1 samples. Clearing caster 1
        // leaves 20000.
        mixer.Add(1, Enumerable.Repeat((short)1, 40000).ToArray());
        mixer.Add(1, Enumerable.Repeat((short)30000, 10000).ToArray());
        mixer.Add(2, Enumerable.Range(0, 50000).Select(i => (short)(i < 2000 ? -1 : 20000)).ToArray());
        Assert.All(mixer.Read(5760), sample => Assert.Equal(short.MaxValue, sample));
        mixer.ClearCaster(1);
        Assert.All(mixer.Read(5760), sample => Assert.Equal(20000, sample));
        Assert.Throws<ArgumentOutOfRangeException>(() => mixer.Read(5761));
        // Reads over 5760 samples and caster 16 are refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => mixer.Add(16, []));
    }

    [Fact]
    public void MicrophoneLevelScalesMutesAndMeasuresThePeak()
    {
        // Volume clamps to 0..100. Peak is the largest magnitude as a percentage of 32768, so
        // 16384 gives 50.
        var level = new MicrophoneLevel { Volume = 150 };
        short[] samples = [16384, -8000];
        level.Apply(samples);
        Assert.Equal((100, 50), (level.Volume, level.Peak));
        // At volume 50 the samples halve, peaking at 8192 for a Peak of 25. Muting zeroes both the
        // samples and the peak.
        level.Volume = 50;
        level.Apply(samples);
        Assert.Equal([8192, -4000], samples);
        Assert.Equal(25, level.Peak);
        level.Muted = true;
        level.Apply(samples);
        Assert.Equal((0, 0), (samples.Max(), level.Peak));
        level.Volume = -5;
        Assert.Equal(0, level.Volume);
    }

    private static byte[] Lecture(uint[] keys, Func<WireWriter, WireWriter> entries)
    {
        var w = new WireWriter();
        // With no keys the packet starts with 1. Otherwise a 2, a U64 and the key list address it.
        // Entries end with 0xFFFF.
        if (keys.Length == 0) w.U16(1);
        else { w.U16(2).U64(0).U16((ushort)keys.Length); foreach (var key in keys) w.U32(key); }
        return entries(w).U16(0xFFFF).ToArray();
    }

    /// <summary>
    /// Entry 40 is a participant with key, id, name, level 100 and a 32-byte flag block whose first
    /// byte is flags.
    /// </summary>
    private static WireWriter User(WireWriter w, uint key, string name, byte flags) =>
        w.U16(40).U32(key).Text("id").Text(name).U8(100).U64(0).Bytes([flags, .. new byte[31]]);

    [Fact]
    public void LectureStateRefusesALoginAndAppliesOnlyPacketsAddressedToItsKey()
    {
        var lecture = new LectureState();
        var changes = 0;
        lecture.Changed += _ => changes++;
        // Result code 3 throws LectureRejectedException and trailing bytes throw
        // InvalidDataException. Neither makes the state ready.
        Assert.Throws<LectureRejectedException>(() => lecture.ApplyLoginResult(new WireWriter().U32(3).U32(42).ToArray()));
        Assert.Throws<InvalidDataException>(() => lecture.ApplyLoginResult(new WireWriter().U32(0).U32(42).U8(0).ToArray()));
        Assert.False(lecture.Snapshot.Ready);
        lecture.ApplyLoginResult(new WireWriter().U32(0).U32(42).ToArray());
        Assert.Equal((42u, true, 1), (lecture.Snapshot.UserKey, lecture.Snapshot.Ready, changes));

        Func<WireWriter, WireWriter> entries = w => User(w, 5, "kim", 0x80).U16(32).Text("notice");
        // A packet listing keys 7 and 8 misses key 42 and changes nothing. Listing 42 applies the
        // participant and the entry 32 notice.
        lecture.ApplyPacket(10, Lecture([7, 8], entries));
        Assert.Equal((1, "", 0), (changes, lecture.Snapshot.Notice, lecture.Snapshot.Participants.Length));
        lecture.ApplyPacket(10, Lecture([7, 42], entries));
        Assert.Equal((2, "notice", "kim"), (changes, lecture.Snapshot.Notice, lecture.Snapshot.Participants[0].Name));
    }

    [Fact]
    public void LectureStateWhisperNeedsPermissionChatAndAReachableTarget()
    {
        var lecture = new LectureState();
        lecture.ApplyLoginResult(new WireWriter().U32(0).U32(42).ToArray());
        lecture.ApplyPacket(10, Lecture([], w => User(User(w, 42, "me", 0xC0), 5, "kim", 0x90).U16(41).Bytes(new byte[64]).Text("")));
        // Whispering to 5 is refused while entry 41 is all zero and allowed once its second byte
        // is 0x80. It is refused to oneself, and refused again when participant 5's flag byte
        // becomes 0x80 instead of 0x90.
        Assert.False(lecture.CanWhisper(5));
        lecture.ApplyPacket(10, Lecture([], w => w.U16(41).Bytes([0, 0x80, .. new byte[62]]).Text("")));
        Assert.True(lecture.CanWhisper(5));
        Assert.False(lecture.CanWhisper(42));
        lecture.ApplyPacket(10, Lecture([], w => User(w, 5, "kim", 0x80)));
        Assert.False(lecture.CanWhisper(5));
    }
}
