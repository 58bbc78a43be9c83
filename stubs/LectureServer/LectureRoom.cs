// Stand-in for the root and lecture servers, for running and testing the program here.
using System.Text;
using LansaLin.Receiver;

namespace LansaLin.Stubs;

/// <summary>A user id kept out of a room until Until.</summary>
record Block(uint Key, string Nickname, DateTime Until);

/// <summary>
/// One lecture: its participants, options, voice slots, blocked users and the teacher's current
/// screen. Every call comes under the server's lock.
/// </summary>
sealed class LectureRoom(string title)
{
    const int Slots = 16;
    static readonly byte[] CommitScreen = [0, 0, 0, 1, 0, 1];
    readonly List<Participant> members = [];
    readonly Participant?[] voices = new Participant?[Slots];
    readonly Dictionary<string, Block> blocked = [];
    readonly Dictionary<ushort, byte[]> blocks = [], pendingBlocks = [];
    byte[]? size, pendingSize;
    Participant? lead;
    int chatPermission, admission, seconds;
    string notice = "";

    public string Title { get; set; } = title;

    /// <summary>0 admits; 1 while the user id is blocked; 2 below the admission level.</summary>
    public uint Refusal(string user, byte role)
    {
        if (blocked.TryGetValue(user, out var block) && block.Until > DateTime.UtcNow) return 1;
        return Admits(role) ? 0u : 2u;
    }

    public void GrantTime(int value)
    {
        seconds = value;
        lead?.Send(Packet(null, Time()));
    }

    public void Join(Participant participant, bool isLead)
    {
        // A second login with the same user id logs the older connection out.
        foreach (var older in members.Where(member => member.User == participant.User).ToList()) LogOut(older, replaced: true);
        participant.Room = this;
        members.Add(participant);
        if (isLead) lead = participant;
        participant.Send(Packet(null, [.. members.Select(UserInfo), LectureInfo(), Text(CHAT_PACKET_CODE.NOTICE, notice), CasterInfo()]));
        if (!isLead) SendScreen(participant);
        SendAll(members.Where(member => member != participant), isLead ? [UserInfo(participant), CasterInfo()] : [UserInfo(participant)]);
    }

    public void Leave(Participant participant, bool replaced = false)
    {
        if (!members.Remove(participant)) return;
        participant.Room = null;
        participant.Close();
        var slot = Array.IndexOf(voices, participant);
        if (slot > 0) voices[slot] = null;
        var wasLead = lead == participant;
        if (wasLead) lead = null;
        SendAll(members, slot > 0 || wasLead ? [UserInfo(participant), CasterInfo()] : [UserInfo(participant)]);
        if (!wasLead || replaced) return;
        SendAll(members, Text(CHAT_PACKET_CODE.SYS_COMMAND, "//CloseLecture"));
        ClearScreen();
    }

    void LogOut(Participant participant, bool replaced = false)
    {
        participant.Send(Packet(null, Text(CHAT_PACKET_CODE.SYS_COMMAND, "//LogOut")));
        Leave(participant, replaced);
    }

    public void Receive(Participant participant, WirePacket packet)
    {
        switch ((TOKEN_ID)packet.Token)
        {
            case TOKEN_ID.LECTURE_CMD: Commands(participant, packet.Payload); break;
            case TOKEN_ID.SCREEN or TOKEN_ID.AUDIO or TOKEN_ID.WHITEBOARD when participant == lead:
                if (packet.Token == (byte)TOKEN_ID.SCREEN) Track(packet.Payload);
                Relay(participant, packet);
                break;
            // A student's voice only from a voice slot.
            case TOKEN_ID.MIC_STREAMING when Array.IndexOf(voices, participant) > 0: Relay(participant, packet); break;
        }
    }

    void Relay(Participant from, WirePacket packet)
    {
        var bytes = WireFraming.Encode(packet.Token, packet.Payload);
        foreach (var member in members.Where(member => member != from)) member.Send(bytes);
    }

    /// <summary>Keeps the last committed size and blocks, and those still waiting for a commit.</summary>
    void Track(byte[] payload)
    {
        var reader = new WireReader(payload);
        if (reader.U16() != 0) return;
        switch (reader.U16(), reader.U16())
        {
            case (2, _): pendingSize = payload; break;
            case (4, var index): pendingBlocks[index] = payload; break;
            case (1, 2): ClearScreen(); break;
            case (1, 1):
                // A new size drops the blocks of the old one.
                if (pendingSize is not null && (size is null || !pendingSize.AsSpan(4).SequenceEqual(size.AsSpan(4)))) blocks.Clear();
                size = pendingSize ?? size;
                foreach (var (index, block) in pendingBlocks) blocks[index] = block;
                pendingSize = null;
                pendingBlocks.Clear();
                break;
        }
    }

    void ClearScreen()
    {
        size = pendingSize = null;
        blocks.Clear();
        pendingBlocks.Clear();
    }

    void SendScreen(Participant participant)
    {
        IEnumerable<byte[]> current = size is null ? [] : [size, .. blocks.Values, CommitScreen];
        // What the teacher has sent of a frame not yet committed follows, as it came.
        IEnumerable<byte[]> waiting = pendingSize is null ? pendingBlocks.Values : [pendingSize, .. pendingBlocks.Values];
        foreach (var payload in current.Concat(waiting)) participant.Send(WireFraming.Encode((byte)TOKEN_ID.SCREEN, payload));
    }

    void Commands(Participant participant, byte[] payload)
    {
        var reader = new WireReader(payload);
        while (true)
        {
            switch ((CHAT_PACKET_CODE)reader.U16())
            {
                case CHAT_PACKET_CODE.CHAT: reader.U32(); reader.U32(); Chat(participant, reader.U64(), reader.Text()); break;
                case CHAT_PACKET_CODE.SCREEN_REFRESH: SendScreen(participant); break;
                case CHAT_PACKET_CODE.END:
                    // TicketCapability: END, then the capability and its version.
                    if (reader.Remaining == 6 && reader.U32() == 0x4C53_5431)
                    {
                        reader.U16();
                        if (participant == lead) participant.Send(Packet(null, Time()));
                    }
                    reader.End();
                    return;
                default: throw new InvalidDataException("unknown entry");
            }
        }
    }

    void Chat(Participant sender, ulong ticks, string text)
    {
        if (!text.StartsWith("//", StringComparison.Ordinal))
        {
            if (MayChat(sender)) SendAll(members, Entry(CHAT_PACKET_CODE.CHAT, writer => writer.U32(sender.Key).U64(ticks).Text(text)));
            return;
        }
        var parts = text.Split(' ', 2);
        var argument = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "//w":
                var whisper = argument.Split(' ', 2);
                var named = members.Where(member => member.Nickname == whisper[0]).ToList();
                if (whisper.Length < 2 || named.Count != 1) return;
                SendAll(named.Append(sender).Distinct(),
                    Entry(CHAT_PACKET_CODE.WHISPER, writer => writer.U32(sender.Key).U32(named[0].Key).U64(ticks).Text(whisper[1])));
                return;
            case "//CasterConfirm":
                if (!sender.Invited) return;
                sender.Invited = false;
                var free = Array.IndexOf(voices, null, 1);
                if (argument != "1" || free < 0 || Array.IndexOf(voices, sender) > 0) return;
                voices[free] = sender;
                SendAll(members, CasterInfo());
                return;
            case "//CasterOffSelf": EndVoice(sender); return;
        }
        if (sender.Role is not ((byte)USER_LEVEL_CODE.TEACHER or (byte)USER_LEVEL_CODE.SUB_TEACHER)) return;
        var words = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _ = uint.TryParse(words.FirstOrDefault(), out var number);
        var target = members.FirstOrDefault(member => member.Key == number);
        switch (parts[0])
        {
            case "//Notice": notice = argument; SendAll(members, Text(CHAT_PACKET_CODE.NOTICE, notice)); break;
            case "//ChatPermission" when number <= 2:
                chatPermission = (int)number;
                SendAll(members, [LectureInfo(), .. members.Select(UserInfo)]);
                break;
            case "//AdmissionPermission" when number <= 2:
                admission = (int)number;
                SendAll(members, LectureInfo());
                foreach (var member in members.Where(member => !Admits(member.Role)).ToList()) LogOut(member);
                break;
            case "//AllowChat" or "//RestrictChat" when target is not null:
                target.ChatOverride = parts[0] == "//AllowChat";
                SendAll(members, UserInfo(target));
                if (target.ChatOverride == false) SendAll(members, Text(CHAT_PACKET_CODE.SYS_MSG, $"@participant-chat-remove:{target.Key}"));
                break;
            case "//InviteMicrophone" when target is not null:
                target.Invited = true;
                target.Send(Packet(null, Text(CHAT_PACKET_CODE.SYS_COMMAND, "//CasterOn")));
                break;
            case "//EndMicrophone" when target is not null: target.Invited = false; EndVoice(target); break;
            case "//AppointAssistant" or "//RemoveAssistant" when target is not null:
                target.Role = parts[0] == "//AppointAssistant" ? (byte)USER_LEVEL_CODE.SUB_TEACHER : target.LoginRole;
                SendAll(members, UserInfo(target));
                break;
            case "//Kick" when target is not null:
                var minutes = words.Length > 1 && uint.TryParse(words[1], out var given) ? given : 10;
                blocked[target.User] = new(target.Key, target.Nickname, DateTime.UtcNow.AddMinutes(minutes));
                target.Send(WireFraming.Encode((byte)TOKEN_ID.EXPEL_USER, new byte[4]));
                Leave(target);
                break;
            case "//Kicks":
                var now = DateTime.UtcNow;
                foreach (var user in blocked.Where(pair => pair.Value.Until <= now).Select(pair => pair.Key).ToList()) blocked.Remove(user);
                sender.Send(Packet(null, [Text(CHAT_PACKET_CODE.SYS_MSG, "@participant-kicks:begin"),
                    .. blocked.Values.Select(block => Text(CHAT_PACKET_CODE.SYS_MSG,
                        $"@participant-kicks:row:{block.Key},{(uint)Math.Ceiling((block.Until - now).TotalSeconds)},{Convert.ToBase64String(Encoding.UTF8.GetBytes(block.Nickname))}")),
                    Text(CHAT_PACKET_CODE.SYS_MSG, "@participant-kicks:end")]));
                break;
            case "//Unkick":
                foreach (var user in blocked.Where(pair => pair.Value.Key == number).Select(pair => pair.Key).ToList()) blocked.Remove(user);
                break;
        }
    }

    void EndVoice(Participant participant)
    {
        var slot = Array.IndexOf(voices, participant);
        if (slot <= 0) return;
        voices[slot] = null;
        SendAll(members, CasterInfo());
    }

    bool Admits(byte role) => admission switch { 0 => true, 1 => role <= 11, _ => role == 10 };

    bool MayChat(Participant participant) => participant == lead ||
        (participant.ChatOverride ?? chatPermission switch { 0 => true, 1 => participant.Role <= 11, _ => participant.Role == 10 });

    byte[] UserInfo(Participant participant)
    {
        var flags = new byte[32];
        if (participant.Room == this) flags[0] = (byte)(0x80 | 0x10 | (MayChat(participant) ? 0x40 : 0));
        return Entry(CHAT_PACKET_CODE.USER_INFO, writer => writer.U32(participant.Key).Text(participant.User)
            .Text(participant.Nickname).U8(participant.Role).U64(0).Bytes(flags));
    }

    byte[] LectureInfo()
    {
        var options = new byte[64];
        options[0] = (byte)((chatPermission switch { 0 => 64, 2 => 1, _ => 0 }) | admission << 1);
        options[1] = 0x80;
        return Entry(CHAT_PACKET_CODE.LECTURE_INFO, writer => writer.Bytes(options).Text(Title));
    }

    /// <summary>Slot 0 is the teacher while connected, 1 to 15 the students' voices.</summary>
    byte[] CasterInfo() => Entry(CHAT_PACKET_CODE.CASTER_INFO, writer =>
    {
        writer.U16(Slots);
        for (var slot = 0; slot < Slots; slot++)
        {
            var holder = slot == 0 ? lead : voices[slot];
            var destinations = new byte[16];
            if (holder is not null) destinations[0] = 0x80;
            writer.U32(holder?.Key ?? uint.MaxValue).Bytes(destinations);
        }
        return writer;
    });

    byte[] Time() => Entry(CHAT_PACKET_CODE.BROADCAST_TIME, writer => writer.U32((uint)seconds));

    static byte[] Text(CHAT_PACKET_CODE code, string text) => Entry(code, writer => writer.Text(text));

    static byte[] Entry(CHAT_PACKET_CODE code, Func<WireWriter, WireWriter> body) => body(new WireWriter().U16((ushort)code)).ToArray();

    /// <summary>A token-10 packet: header 1 (this client) when keys is null, else header 2 listing them; then END.</summary>
    public static byte[] Packet(IReadOnlyList<uint>? keys, params byte[][] entries)
    {
        var writer = keys is null ? new WireWriter().U16(1) : new WireWriter().U16(2).U64(0).U16((ushort)keys.Count);
        foreach (var key in keys ?? []) writer.U32(key);
        foreach (var entry in entries) writer.Bytes(entry);
        return WireFraming.Encode((byte)TOKEN_ID.LECTURE_CMD, writer.U16((ushort)CHAT_PACKET_CODE.END).ToArray());
    }

    static void SendAll(IEnumerable<Participant> recipients, params byte[][] entries)
    {
        var list = recipients.ToList();
        if (list.Count == 0) return;
        var packet = Packet(list.Select(participant => participant.Key).ToList(), entries);
        foreach (var participant in list) participant.Send(packet);
    }
}
