/*
 * Turns a student's lecture-server packets into state and events. ApplyLoginResult records the
 * user key, and ApplyPacket walks one token-10 payload entry by entry until its END entry. State
 * changes are made under one lock, while the events they cause are collected and raised only after
 * END has been read; Changed then fires once with a fresh snapshot if anything changed. Snapshot,
 * CanWhisper and GetParticipant read the same locked state. LectureSystemMessages picks which
 * system lines are shown and takes the lecture title out of its own line.
 */
using System.IO;
using LansaLin.Broadcast.Transport;

namespace LansaLin.Receiver;

/// <summary>강의 서버가 수강생의 입장을 받아들이지 않았습니다.</summary>
public sealed class LectureRejectedException(uint code) : InvalidOperationException($"강의 입장이 거부됐습니다. 코드 {code}");

/// <summary>
/// Whisper lines carry their Target; public lines and system lines (sender 0) use uint.MaxValue.
/// </summary>
public sealed record ChatMessage(uint Sender, string Name, string Text, bool Whisper, uint Target);

public sealed record LectureSnapshot(uint UserKey, bool Ready, bool CanChat, string Title, string Notice, TeacherParticipant[] Participants);

public static class LectureSystemMessages
{
    /// <summary>
    /// Lines with this prefix carry the lecture title and are never shown as chat.
    /// </summary>
    private const string TitlePrefix = "\u001ELANSALIN_TITLE:";

    /// <summary>
    /// Admin broadcasts show behind the display prefix; the blocked-list rows and the title line are
    /// not shown.
    /// </summary>
    public static string? Format(string text)
    {
        // Example: Prefix followed by "x" becomes DisplayPrefix followed by "x".
        if (text.StartsWith(AdminBroadcastMessage.Prefix, StringComparison.Ordinal))
            return AdminBroadcastMessage.DisplayPrefix + text[AdminBroadcastMessage.Prefix.Length..];
        if (text.StartsWith("@participant-kicks:", StringComparison.Ordinal) || text.StartsWith(TitlePrefix, StringComparison.Ordinal))
            return null;
        return text;
    }

    /// <summary>
    /// Null for every line except a title line; for a title line, the text after the prefix.
    /// </summary>
    internal static string? Title(string text) => text.StartsWith(TitlePrefix, StringComparison.Ordinal) ? text[TitlePrefix.Length..] : null;
}

/// <summary>
/// A student's view of the lecture, rebuilt from the lecture server's token-10 packets. Events are
/// raised on the receiving thread, outside the lock.
/// </summary>
public sealed class LectureState
{
    private readonly object gate = new();
    /// <summary>
    /// Keyed by user key. An entry is replaced whole on each USER_INFO and never removed here, so
    /// disconnected participants stay and are filtered out of snapshots.
    /// </summary>
    private readonly Dictionary<uint, TeacherParticipant> participants = [];
    private uint userKey = STOCK_USER_CONST.INVALID_USER_KEY;
    private bool ready;
    private bool whispersEnabled;
    private string title = "", notice = "";

    public event Action<ChatMessage>? Message;
    public event Action<string>? SystemCommand;
    public event Action<ushort, uint>? Caster;
    public event Action<LectureSnapshot>? Changed;

    public LectureSnapshot Snapshot
    {
        get
        {
            // Lists only connected, non-system participants, ordered by role number, then by name.
            // CanChat reads this user's own entry and is false while that entry is missing.
            lock (gate)
                return new(userKey, ready, participants.GetValueOrDefault(userKey)?.CanChat == true, title, notice,
                    participants.Values.Where(p => p.Connected && p.Role != (byte)USER_LEVEL_CODE.SYSTEM).OrderBy(p => p.Role).ThenBy(p => p.Name).ToArray());
        }
    }

    public void ApplyLoginResult(byte[] payload)
    {
        var reader = new WireReader(payload);
        var result = reader.U32();
        // A nonzero result is rejected before any state changes.
        if (result != 0) throw new LectureRejectedException(result);
        var key = reader.U32();
        reader.End();
        lock (gate) { userKey = key; ready = true; }
        // Raised outside the lock, with a snapshot that takes the lock again.
        Changed?.Invoke(Snapshot);
    }

    /// <summary>
    /// Reads a token-10 packet entry by entry; header 2 applies it only when its key list holds this
    /// user. Any other token changes nothing.
    /// </summary>
    public void ApplyPacket(byte token, byte[] payload)
    {
        // Every other token is ignored.
        if (token != (byte)TOKEN_ID.LECTURE_CMD) return;
        var reader = new WireReader(payload);
        var header = reader.U16();
        uint[] targets = [];
        // A normal header skips a 64-bit value and reads a count-prefixed key list. NO_HEADER
        // leaves the list empty, which addresses everyone.
        if (header == (ushort)CHAT_PACKET_HEADER_CODE.HEADER_NORMAL) { reader.U64(); targets = new uint[reader.U16()]; for (var i = 0; i < targets.Length; i++) targets[i] = reader.U32(); }
        else if (header != (ushort)CHAT_PACKET_HEADER_CODE.NO_HEADER) throw new InvalidDataException("강의 응답의 헤더가 올바르지 않습니다.");
        // The key is read once, before the loop.
        var me = Snapshot.UserKey;
        // Unaddressed entries are still read in full, so the reader stays lined up with the next
        // entry, but they change nothing.
        var addressed = targets.Length == 0 || targets.Contains(me);
        var changed = false;
        // Events wait until END. A packet that throws midway raises none of them, though state
        // already set under the lock stays set.
        var raised = new List<Action>();
        while (true)
        {
            switch ((CHAT_PACKET_CODE)reader.U16())
            {
                case CHAT_PACKET_CODE.CHAT:
                    var sender = reader.U32(); reader.U64(); var chat = reader.Text();
                    // NameOf runs when the action is raised after END, so a USER_INFO later in the
                    // same packet already supplies the sender's name.
                    if (addressed) raised.Add(() => Message?.Invoke(new(sender, NameOf(sender), chat, false, uint.MaxValue)));
                    break;
                case CHAT_PACKET_CODE.WHISPER:
                    var whisperSender = reader.U32(); var whisperTarget = reader.U32(); reader.U64(); var whisper = reader.Text();
                    if (addressed) raised.Add(() => Message?.Invoke(new(whisperSender, NameOf(whisperSender), whisper, true, whisperTarget)));
                    break;
                case CHAT_PACKET_CODE.NOTICE:
                    var text = reader.Text();
                    if (addressed) { lock (gate) notice = text; changed = true; }
                    break;
                case CHAT_PACKET_CODE.USER_INFO:
                    var key = reader.U32(); var account = reader.Text(); var nickname = reader.Text();
                    var role = reader.U8(); reader.U64(); var flags = reader.Bytes(GLOBAL_CONST.USER_FLAGS_COUNT)[0];
                    if (addressed)
                    {
                        lock (gate) participants[key] = new(key, COMMON_COMPILE_CONST.GetAlias(account, nickname), role,
                            (flags & 0x80) != 0, (flags & 0x40) != 0, (flags & 0x10) != 0);
                        changed = true;
                    }
                    // This check does not depend on addressed: a USER_INFO for this user's key
                    // with bit 0x20 raises the logout command even when the key list leaves this
                    // user out.
                    if (key == me && (flags & 0x20) != 0) raised.Add(() => SystemCommand?.Invoke("//LogOut"));
                    break;
                case CHAT_PACKET_CODE.LECTURE_INFO:
                    var options = reader.Bytes(GLOBAL_CONST.LECTURE_FLAGS_COUNT); reader.Text();
                    // Only bit 0x80 of the second option byte is kept; CanWhisper reads it.
                    if (addressed) { lock (gate) whispersEnabled = (options[1] & 0x80) != 0; changed = true; }
                    break;
                case CHAT_PACKET_CODE.SYS_MSG:
                    var system = reader.Text();
                    if (!addressed) break;
                    // A title line updates state and is not shown as chat.
                    if (LectureSystemMessages.Title(system) is { } value) { lock (gate) title = value; changed = true; }
                    else raised.Add(() => Message?.Invoke(new(0, "안내", system, false, uint.MaxValue)));
                    break;
                case CHAT_PACKET_CODE.SYS_COMMAND:
                    var command = reader.Text();
                    if (addressed) raised.Add(() => SystemCommand?.Invoke(command));
                    break;
                case CHAT_PACKET_CODE.CASTER_INFO:
                    // The slot count must equal MAX_CASTER_COUNT. A slot whose first flag byte
                    // lacks bit 0x80 is reported as uint.MaxValue in place of its key.
                    if (reader.U16() != GLOBAL_CONST.MAX_CASTER_COUNT) throw new InvalidDataException("방송 슬롯 정보가 올바르지 않습니다.");
                    for (ushort slot = 0; slot < GLOBAL_CONST.MAX_CASTER_COUNT; slot++)
                    {
                        var active = reader.U32(); var caster = (reader.Bytes(GLOBAL_CONST.CASTER_FLAGS_COUNT)[0] & 0x80) is 0 ? uint.MaxValue : active;
                        // Copied because a for-loop variable is shared across iterations, and a
                        // closure capturing slot would see its final value.
                        var index = slot;
                        if (addressed) raised.Add(() => Caster?.Invoke(index, caster));
                    }
                    break;
                case CHAT_PACKET_CODE.ERROR_CODE:
                // These entries are read and discarded only to reach the next entry.
                case CHAT_PACKET_CODE.BROADCAST_TIME: reader.U32(); break;
                case CHAT_PACKET_CODE.RELAY_SCREEN_DELIVERY:
                case CHAT_PACKET_CODE.STUDENT_SCREEN_DELIVERY: reader.U8(); break;
                case CHAT_PACKET_CODE.RELAY_SCREEN_SIGNAL:
                    reader.U8(); for (var i = 0; i < 4; i++) reader.Text(); break;
                case CHAT_PACKET_CODE.RELAY_SCREEN_CATALOG:
                    TeacherProtocol.ReadCatalog(reader, false); break;
                case CHAT_PACKET_CODE.RELAY_SCREEN_CATALOG_V2:
                    TeacherProtocol.ReadCatalog(reader, true); break;
                case CHAT_PACKET_CODE.END:
                    // END must close the payload; only then are events raised and Changed sent.
                    reader.End();
                    foreach (var action in raised) action();
                    if (changed) Changed?.Invoke(Snapshot);
                    return;
                // An unknown code throws, so none of the packet's events are raised.
                default: throw new InvalidDataException("지원하지 않는 강의 제어 응답입니다.");
            }
        }
    }

    /// <summary>A system line into the chat; the session uses it for connection errors.</summary>
    public void ReceiveSystem(string text) => Message?.Invoke(new(0, "안내", text, false, uint.MaxValue));

    public void Expel()
    {
        // Only the first call after login raises Changed; the user key is kept.
        lock (gate) { if (!ready) return; ready = false; }
        Changed?.Invoke(Snapshot);
    }

    /// <summary>The rule of TeacherRoom.WhisperTarget, seen from this student.</summary>
    public bool CanWhisper(uint key)
    {
        lock (gate)
        {
            // Refused when whispers are off, for oneself, when this user may not chat, or for a
            // target that is missing, offline, not receiving whispers, a system user, or named
            // with spaces or blanks.
            if (!whispersEnabled || key == userKey || participants.GetValueOrDefault(userKey)?.CanChat != true ||
                !participants.TryGetValue(key, out var target) || !target.Connected || !target.ReceivesWhispers || target.Role == (byte)USER_LEVEL_CODE.SYSTEM ||
                string.IsNullOrWhiteSpace(target.Name) || target.Name.Contains(' ')) return false;
            // The name must belong to exactly one connected participant, so two connected people
            // with the same name both become unreachable.
            return participants.Values.Count(p => p.Connected && p.Name == target.Name) == 1;
        }
    }

    public TeacherParticipant? GetParticipant(uint key) { lock (gate) return participants.GetValueOrDefault(key); }

    /// <summary>
    /// Unknown senders get the same label as system lines.
    /// </summary>
    private string NameOf(uint key) => GetParticipant(key)?.Name ?? "안내";
}
