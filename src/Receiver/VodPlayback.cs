/*
 * Plays back a recording file. The constructor validates the header, a seek index of (time,
 * position) pairs and a sender-name table. Seek jumps to the latest indexed position at or before
 * a time and resets all decoders. Advance then replays records up to a time into the screen,
 * whiteboard, audio and chat handlers, which re-raise their output as events. Seek and Advance
 * share the reader position and snapshotTime.
 */
using System.Buffers.Binary;
using System.IO;

namespace LansaLin.Receiver;

public sealed class VodPlayback : IDisposable
{
    readonly BinaryReader reader;
    readonly Dictionary<uint, string> names = [];
    readonly AudioDecoder audio = new();
    /// <summary>
    /// Validated in the constructor: times never decrease, positions strictly increase, and every
    /// position lies between start and end.
    /// </summary>
    readonly (long StartTicks, long Position)[] keys;
    readonly long start;
    readonly long end;
    readonly long startTicks;
    /// <summary>
    /// Time of the key Seek chose, or -1 when Seek started from the first record, in which case no
    /// snapshot record matches.
    /// </summary>
    long snapshotTime = -1;
    /// <summary>
    /// Replaced on every Seek, so decoding restarts without earlier frame state.
    /// </summary>
    ScreenDecoder screen = new();

    public WhiteboardState Board { get; } = new();
    public long Duration { get; }
    public string Title { get; }
    public event Action<ScreenFrame>? Frame;
    public event Action<ChatMessage>? Chat;
    public event Action<ushort, short[]>? Samples;
    public event Action<ushort>? CasterReset;

    public VodPlayback(Stream input)
    {
        reader = new(input);
        try
        {
            if (RecordingFormat.ReadText(reader) != "LANSALIN_VOD" || reader.ReadInt32() != RecordingFormat.Version) throw new InvalidDataException("LansaLin V6 녹화 파일이 아닙니다.");
            RecordingFormat.ReadText(reader);
            Title = RecordingFormat.ReadText(reader);
            startTicks = DateTime.FromBinary(reader.ReadInt64()).Ticks; Duration = reader.ReadInt64();
            long index = reader.ReadInt64();
            // The index offset stored in the header must equal the stream length, and Duration
            // must fit in an int.
            if (Duration < 0 || Duration > int.MaxValue || index != input.Length) throw new InvalidDataException("녹화 길이가 올바르지 않습니다.");
            // ReadCount is given caps of 1000000 keys here and 100000 names below.
            keys = new (long, long)[RecordingFormat.ReadCount(reader, 1000000)];
            for (int i = 0; i < keys.Length; i++) keys[i] = (reader.ReadInt64(), reader.ReadInt64());
            int nameCount = RecordingFormat.ReadCount(reader, 100000);
            // Each name entry is followed by one byte that is read and discarded.
            for (int i = 0; i < nameCount; i++) { names[reader.ReadUInt32()] = RecordingFormat.ReadText(reader); reader.ReadByte(); }
            // Records lie between the end of the name table and the footer, which fills the last
            // FooterBytes before the index offset.
            start = input.Position; end = index - RecordingFormat.FooterBytes;
            for (int i = 0; i < keys.Length; i++)
            {
                (long time, long position) = keys[i];
                if (time < 0 || time > Duration || position < start || position >= end || i > 0 && (time < keys[i - 1].StartTicks || position <= keys[i - 1].Position))
                    throw new InvalidDataException("녹화 탐색 정보가 올바르지 않습니다.");
            }
            RecordingFormat.VerifyFooter(reader, start, index);
            screen.FrameReady += OnFrame;
            audio.Samples += (slot, pcm) => Samples?.Invoke(slot, pcm);
            audio.CasterReset += slot => CasterReset?.Invoke(slot);
        }
        catch { reader.Dispose(); throw; }
    }

    void OnFrame(ScreenFrame frame) => Frame?.Invoke(frame);

    public void Seek(long time)
    {
        // Binary search for the first key later than time; the key before it is the latest at or
        // before time. With keys at 0, 50 and 100 and a time of 70, lower ends at 2, so playback
        // resumes at the key for 50 and snapshotTime becomes 50.
        int lower = 0, upper = keys.Length;
        while (lower < upper)
        {
            int middle = lower + (upper - lower) / 2;
            if (keys[middle].StartTicks <= time) lower = middle + 1;
            else upper = middle;
        }
        reader.BaseStream.Position = lower == 0 ? start : keys[lower - 1].Position;
        snapshotTime = lower == 0 ? -1 : keys[lower - 1].StartTicks;
        // Board, decoder and audio are reset, and an empty frame is raised, so the view clears
        // before Advance replays from the key.
        Board.Clear(); screen = new ScreenDecoder(); screen.FrameReady += OnFrame; audio.Reset(); OnFrame(new ScreenFrame(0, 0, Array.Empty<byte>(), null));
    }

    /// <summary>
    /// Replays records up to until. Returns true on reaching a later record or the end, and false
    /// after about 12 ms so the caller can call again; each call processes at least one record.
    /// </summary>
    public bool Advance(long until, bool seeking)
    {
        Stream stream = reader.BaseStream;
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        long processed = 0;
        while (stream.Position < end)
        {
            if (processed > 0 && System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds >= 12) return false;
            processed++;
            long recordStart = stream.Position;
            if (end - recordStart < RecordingFormat.RecordHeaderBytes) throw new InvalidDataException("녹화 파일이 잘렸습니다.");
            long past = reader.ReadInt64();
            // The time is only peeked, so a record later than until stays unread for the next
            // call.
            stream.Position = recordStart;
            if (past < 0 || past > Duration) throw new InvalidDataException("녹화 시각이 올바르지 않습니다.");
            if (past > until) return true;
            byte[] bytes = RecordingFormat.ReadRecord(reader, out _, out bool snapshot);
            if (stream.Position > end) throw new InvalidDataException("녹화 레코드 범위가 올바르지 않습니다.");
            // Snapshot records are skipped except while seeking, and then only those stamped with
            // the chosen key's time, so the state at that key is rebuilt once.
            if (snapshot && !(seeking && past == snapshotTime)) continue;
            // The first byte is the token; bytes 1 to 4 are not passed on.
            byte[] payload = bytes[5..];
            switch ((TOKEN_ID)bytes[0])
            {
                case TOKEN_ID.SCREEN: screen.Receive(payload); break;
                case TOKEN_ID.WHITEBOARD: Board.Receive(payload); break;
                case TOKEN_ID.AUDIO:
                    // Audio plays only in normal playback; snapshot records and seeking catch-up
                    // skip it.
                    if (!snapshot && !seeking) audio.Receive(payload); break;
                case TOKEN_ID.VOD_CHAT: ReadChat(payload, seeking); break;
            }
        }
        return true;
    }

    /// <summary>
    /// Only codes 2001, 2002 and 2004 are handled; any other code is ignored.
    /// </summary>
    void ReadChat(byte[] payload, bool seeking)
    {
        var parser = new WireReader(payload);
        switch (parser.U16())
        {
            case 2001:
                uint sender = parser.U32();
                ulong created = parser.U64();
                string text = parser.Text();
                // Chat is raised only outside seeking, and only if its creation ticks are zero or
                // not before the recording start; unknown senders get a default label.
                if (!seeking && (created == 0 || created >= (ulong)startTicks))
                    Chat?.Invoke(new(sender, names.GetValueOrDefault(sender, "안내"), text, false, uint.MaxValue));
                break;
            // Name updates apply even while seeking, so names are still right after a jump.
            case 2002: names[parser.U32()] = parser.Text(); break;
            case 2004:
                int count = parser.U16();
                if (count != GLOBAL_CONST.MAX_CASTER_COUNT) throw new InvalidDataException("녹화 음성 슬롯 정보가 올바르지 않습니다.");
                for (ushort i = 0; i < count; i++)
                {
                    if (parser.U32() != 1) throw new InvalidDataException("지원하지 않는 녹화 음성 슬롯 버전입니다.");
                    uint caster = parser.U32();
                    // A slot whose first flag byte lacks the high bit gets uint.MaxValue as its
                    // caster.
                    if ((parser.Bytes(8)[0] & 0x80) == 0) caster = uint.MaxValue;
                    audio.SetCaster(i, caster);
                }
                break;
        }
    }

    public void Dispose() { audio.Dispose(); reader.Dispose(); }
}
