/*
 * Builds and decodes the teacher side of a lecture-control wire exchange. ParseJoin turns a web
 * launch address into a JoinInfo. ResolveAsync uses that JoinInfo on a short TCP exchange with the
 * root endpoint to get the lecture endpoint and a public host. The byte-array builders produce
 * framed CHAT and SCREEN packets for the lecture connection. On that connection,
 * ReadRoomPacketAsync keeps only CHAT packets, plus AUDIO when asked, and ReadReply decodes each
 * CHAT payload into TeacherRoom updates and a Reply.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using LansaLin.Broadcast.Media;
using LansaLin.Receiver;

namespace LansaLin.Broadcast.Transport;

/// <summary>강사 서버가 접속 요청을 받아들이지 않았습니다.</summary>
internal sealed class BroadcastDenied(uint code) : InvalidOperationException($"강사 접속 또는 방송이 거부됐습니다. 코드 {code}");

/// <summary>강의 제어 서버와 주고받는 주강사 와이어 흐름입니다.</summary>
internal static class TeacherProtocol
{
    /// <summary>
    /// Bundles the validated launch parameters that ResolveAsync sends to the root endpoint,
    /// including the credential.
    /// </summary>
    internal record JoinInfo(IPEndPoint Root, string User, string Nickname, string Site, uint Lecture, string Title, string Credential)
    {
        /// <summary>
        /// Replaces the record's generated ToString, which would list every property including
        /// Credential, with a fixed label.
        /// </summary>
        public override string ToString() => "LansaLin 강사 접속 요청";
    }

    /// <summary>
    /// UserKey is set only by a successful USER_LOGIN section in the same payload; Error holds a
    /// nonzero login or addressed error code; Closed reports a requested close.
    /// </summary>
    internal record Reply(uint? UserKey, int? Seconds, uint? Error, bool Closed);

    /// <summary>웹 실행 주소의 level 값이 10이면 강사 입장으로 판단합니다.</summary>
    internal static bool IsTeacherLaunch(string uri) => WebLaunch.Parse(uri)?["level"] == "10";

    internal static JoinInfo ParseJoin(string launch)
    {
        var parameters = WebLaunch.Parse(launch);
        if (parameters is null || !string.Equals(parameters["level"], "10", StringComparison.Ordinal) ||
            string.Equals(parameters["sitecode"], "@@@direct", StringComparison.OrdinalIgnoreCase) ||
            !IPAddress.TryParse(parameters["logip"], out var host) ||
            !ushort.TryParse(parameters["logport"], NumberStyles.None, CultureInfo.InvariantCulture, out var port) ||
            port == 0 || !uint.TryParse(parameters["lectureid"], NumberStyles.None, CultureInfo.InvariantCulture, out var lecture))
            throw new ArgumentException("웹사이트의 강사 입장 주소가 올바르지 않습니다.");
        // Missing title and auth become empty strings, while id, nickname and sitecode are passed
        // on as parsed.
        return new JoinInfo(new IPEndPoint(host, port), parameters["id"], parameters["nickname"],
            parameters["sitecode"], lecture, parameters["lecturetitle"] ?? "", parameters["auth"] ?? "");
    }

    /// <summary>
    /// The client is disposed on return, so the root connection lasts only for one request and its
    /// result.
    /// </summary>
    internal static async Task<(IPEndPoint Lecture, string PublicHost)> ResolveAsync(JoinInfo join, CancellationToken cancellation)
    {
        using var client = new TcpClient(join.Root.AddressFamily) { NoDelay = true };
        await client.ConnectAsync(join.Root.Address, join.Root.Port, cancellation);
        var stream = client.GetStream();
        // The request carries, in order, the root version, the constant 100029, the basic version,
        // user, credential, teacher level, nickname, site, lecture and title.
        var body = new WireWriter().U32(VersionStr.ROOT_SERVER_VERSION).U32(100029).Text(VersionStr.BASIC_VERSION).Text(join.User).Text(join.Credential)
            .U32((uint)USER_LEVEL_CODE.TEACHER).Text(join.Nickname).Text(join.Site).U32(join.Lecture).Text(join.Title).ToArray();
        await stream.WriteAsync(WireFraming.Encode((byte)TOKEN_ID.LECTURE_INIT_REQUEST, body), cancellation);
        WirePacket packet;
        // Reads at least one packet and keeps reading while PING packets arrive, so a PING is
        // never mistaken for the result.
        do packet = await WireFraming.ReadAsync(stream, cancellation);
        while (packet.Token == (byte)TOKEN_ID.PING);
        if (packet.Token != (byte)TOKEN_ID.LECTURE_INIT_RESULT) throw new InvalidDataException("강의 서버 배정 응답이 올바르지 않습니다.");
        var reader = new WireReader(packet.Payload);
        // A nonzero leading code aborts with BroadcastDenied before any endpoint is read.
        var error = reader.U32();
        if (error != 0) throw new BroadcastDenied(error);
        var lecture = reader.Endpoint(); var teacher = reader.U8();
        if (teacher != 1) throw new InvalidOperationException("관리 서버에서 강사로 승인되지 않았습니다.");
        // End is called after the public host, so the reply must contain exactly these fields.
        var publicHost = reader.Text(); reader.End();
        return (lecture, publicHost);
    }

    /// <summary>
    /// The USER_LOGIN section is closed with an END code, which ReadReply also expects at the end
    /// of every CHAT payload.
    /// </summary>
    internal static byte[] LectureLogin(string user, string credential)
        => WireFraming.Encode((byte)TOKEN_ID.CHAT, new WireWriter().U16((ushort)CHAT_PACKET_CODE.USER_LOGIN).Text(VersionStr.BASIC_VERSION).Text(user).Text(credential).U64(0).U16((ushort)CHAT_PACKET_CODE.END).ToArray());

    /// <summary>
    /// This payload starts directly with the END code, followed by the capability value and a U16
    /// of 1.
    /// </summary>
    internal static byte[] TicketCapability() => WireFraming.Encode((byte)TOKEN_ID.CHAT, new WireWriter().U16((ushort)CHAT_PACKET_CODE.END).U32(BroadcastTimeStatus.Capability).U16(1).ToArray());
    /// <summary>
    /// The command is stamped with local DateTime.Now ticks as a U64, between the key and sequence
    /// and the text.
    /// </summary>
    internal static byte[] Command(uint key, uint sequence, string command)
        => WireFraming.Encode((byte)TOKEN_ID.CHAT, new WireWriter().U16((ushort)CHAT_PACKET_CODE.CHAT).U32(key).U32(sequence).U64((ulong)DateTime.Now.Ticks).Text(command).U16((ushort)CHAT_PACKET_CODE.END).ToArray());
    internal static byte[] ClearScreen() => WireFraming.Encode((byte)TOKEN_ID.SCREEN, new WireWriter().U16(GLOBAL_CONST.TEACHER_CASTER_POS).U16(1).U16(2).ToArray());

    /// <summary>
    /// The scratch buffer holds the 5-byte header, a token byte then a big-endian signed length, so
    /// it must be at least 5 bytes long.
    /// </summary>
    internal static async Task<WirePacket?> ReadRoomPacketAsync(Stream stream, byte[] scratch, bool receiveAudio, CancellationToken cancellation)
    {
        await stream.ReadExactlyAsync(scratch.AsMemory(0, 5), cancellation);
        var token = scratch[0];
        var length = BinaryPrimitives.ReadInt32BigEndian(scratch.AsSpan(1, 4));
        // A negative length, a length above the token's maximum, or a PING whose length is not 4
        // is rejected before any body is read.
        if (length < 0 || length > WireFraming.Maximum(token) || token == (byte)TOKEN_ID.PING && length != 4) throw new InvalidDataException("수신 패킷 크기가 잘못되었습니다.");
        if (token == (byte)TOKEN_ID.CHAT || receiveAudio && token == (byte)TOKEN_ID.AUDIO)
        {
            var payload = new byte[length];
            await stream.ReadExactlyAsync(payload, cancellation);
            return new WirePacket(token, payload);
        }
        // Unwanted bodies, PING included, are drained in scratch-sized chunks and dropped, and the
        // method returns null. For example, a 10,000-byte body with a 4,096-byte scratch buffer is
        // read as 4,096, 4,096 and then 1,808 bytes.
        for (var left = length; left > 0; left -= Math.Min(left, scratch.Length))
            await stream.ReadExactlyAsync(scratch.AsMemory(0, Math.Min(left, scratch.Length)), cancellation);
        return null;
    }

    /// <summary>
    /// A HEADER_NORMAL payload first carries a U64 and a count-prefixed list of target keys, while
    /// NO_HEADER has no list. Code-tagged sections then follow until END, and running out of bytes
    /// first throws.
    /// </summary>
    internal static Reply ReadReply(byte[] payload, TeacherRoom room, uint? knownKey = null,
        Action<ushort, uint>? casterChanged = null)
    {
        var reader = new WireReader(payload);
        var header = reader.U16();
        uint[] targets = [];
        if (header == (ushort)CHAT_PACKET_HEADER_CODE.HEADER_NORMAL) { reader.U64(); targets = new uint[reader.U16()]; for (var i = 0; i < targets.Length; i++) targets[i] = reader.U32(); }
        else if (header != (ushort)CHAT_PACKET_HEADER_CODE.NO_HEADER) throw new InvalidDataException("강의 응답의 헤더가 올바르지 않습니다.");
        uint? key = null, failure = null; int? seconds = null; var close = false;
        // With no targets every section applies; otherwise the key from this payload's login, or
        // else knownKey, must be listed. Sections that fail this check are still read so that the
        // reader stays aligned.
        bool Addressed() => targets.Length == 0 || (key ?? knownKey) is { } value && targets.Contains(value);
        while (reader.Remaining > 0)
        {
            switch ((CHAT_PACKET_CODE)reader.U16())
            {
                case CHAT_PACKET_CODE.USER_LOGIN:
                    // A login error returns at once and leaves the rest of the payload unread.
                    reader.Text(); var error = reader.U32(); if (error != 0) return new Reply(null, null, error, false);
                    key = reader.U32(); var user = reader.Text();
                    if (reader.U8() != (byte)USER_LEVEL_CODE.TEACHER) throw new InvalidOperationException("강의 서버에서 주강사로 승인되지 않았습니다.");
                    reader.U32(); var title = reader.Text(); reader.Text(); room.Login(key.Value, user, title); break;
                case CHAT_PACKET_CODE.ERROR_CODE:
                    var code = reader.U32(); if (Addressed() && code != 0) failure = code; break;
                case CHAT_PACKET_CODE.CHAT:
                    var sender = reader.U32(); reader.U64(); var chat = reader.Text();
                    if (Addressed()) room.AddMessage(sender, chat); break;
                case CHAT_PACKET_CODE.WHISPER:
                    var whisperSender = reader.U32(); var whisperTarget = reader.U32(); reader.U64(); var whisper = reader.Text();
                    if (Addressed()) room.AddMessage(whisperSender, whisper, whisperTarget); break;
                case CHAT_PACKET_CODE.NOTICE:
                    var notice = reader.Text(); if (Addressed()) room.UpdateNotice(notice); break;
                case CHAT_PACKET_CODE.USER_INFO:
                    var participant = reader.U32(); var account = reader.Text(); var nickname = reader.Text();
                    var role = reader.U8(); reader.U64(); var flags = reader.Bytes(GLOBAL_CONST.USER_FLAGS_COUNT)[0];
                    if (Addressed())
                        room.UpdateParticipant(new TeacherParticipant(participant, COMMON_COMPILE_CONST.GetAlias(account, nickname), role,
                            (flags & 0x80) != 0, (flags & 0x40) != 0, (flags & 0x10) != 0));
                    // A 0x20 flag on the participant's own record requests a close even when the
                    // section is not addressed.
                    if (participant == (key ?? knownKey) && (flags & 0x20) != 0) close = true;
                    break;
                case CHAT_PACKET_CODE.LECTURE_INFO:
                    var options = reader.Bytes(GLOBAL_CONST.LECTURE_FLAGS_COUNT); reader.Text(); if (Addressed()) room.UpdateOptions(options); break;
                case CHAT_PACKET_CODE.SYS_MSG:
                    var message = reader.Text(); if (Addressed()) room.HandleSystem(message); break;
                case CHAT_PACKET_CODE.SYS_COMMAND:
                    var sysCommand = reader.Text();
                    if (Addressed() && (sysCommand == "//LogOut" || sysCommand == "//CloseLecture")) close = true; break;
                case CHAT_PACKET_CODE.CASTER_INFO:
                    var slots = reader.U16(); if (slots != GLOBAL_CONST.MAX_CASTER_COUNT) throw new InvalidDataException("방송 슬롯 정보가 올바르지 않습니다.");
                    var indexes = new uint[slots];
                    for (ushort slot = 0; slot < slots; slot++)
                    {
                        // A slot whose first destination byte lacks bit 0x80 is reported as
                        // uint.MaxValue. casterChanged fires for each slot before the room
                        // receives the whole array.
                        var active = reader.U32(); var destinations = reader.Bytes(GLOBAL_CONST.CASTER_FLAGS_COUNT); indexes[slot] = (destinations[0] & 0x80) is 0 ? uint.MaxValue : active;
                        if (Addressed() && casterChanged is not null) casterChanged(slot, indexes[slot]);
                    }
                    if (Addressed()) room.UpdateCasters(indexes); break;
                case CHAT_PACKET_CODE.BROADCAST_TIME:
                    // Values outside -2 through 86,399 are dropped; for example, 86,400 leaves
                    // Seconds null.
                    var remaining = (int)reader.U32(); if (Addressed() && remaining is >= -2 and < 86_400) seconds = remaining; break;
                case CHAT_PACKET_CODE.RELAY_SCREEN_DELIVERY:
                // The relay and catalog sections are decoded only to move the reader past them.
                case CHAT_PACKET_CODE.STUDENT_SCREEN_DELIVERY: reader.U8(); break;
                case CHAT_PACKET_CODE.RELAY_SCREEN_SIGNAL:
                    reader.U8(); for (var i = 0; i < 4; i++) reader.Text(); break;
                case CHAT_PACKET_CODE.RELAY_SCREEN_CATALOG:
                    ReadCatalog(reader, false); break;
                case CHAT_PACKET_CODE.RELAY_SCREEN_CATALOG_V2:
                    ReadCatalog(reader, true); break;
                case CHAT_PACKET_CODE.END:
                    reader.End(); return new Reply(key, seconds, failure, close);
                default: throw new InvalidDataException("지원하지 않는 강의 제어 응답입니다.");
            }
        }
        throw new InvalidDataException("강의 제어 응답이 잘렸습니다.");
    }

    /// <summary>
    /// The count is capped at 4,096. Each entry holds an endpoint, a U16 and two bytes, plus a text
    /// when identity is set.
    /// </summary>
    internal static void ReadCatalog(WireReader reader, bool identity)
    {
        var count = reader.U16();
        if (count > 4096) throw new InvalidDataException("서버 목록이 너무 큽니다.");
        for (var i = 0; i < count; i++) { reader.Endpoint(); reader.U16(); reader.U8(); reader.U8(); if (identity) reader.Text(); }
    }
}

/// <summary>한 강의의 참여 대상입니다.</summary>
public sealed record TeacherParticipant(uint Key, string Name, byte Role, bool Connected, bool CanChat,
    bool ReceivesWhispers)
{
    /// <summary>
    /// A participant is manageable only with a nonzero key, a live connection, and a role other
    /// than SYSTEM or TEACHER.
    /// </summary>
    public bool CanManage => Key != 0 && Connected && Role is not ((byte)USER_LEVEL_CODE.SYSTEM or (byte)USER_LEVEL_CODE.TEACHER);
    /// <summary>
    /// Inviting additionally excludes WATCHER and STUDENT_WITHOUT_CAST roles.
    /// </summary>
    public bool CanInvite => CanManage && Role is not ((byte)USER_LEVEL_CODE.WATCHER or (byte)USER_LEVEL_CODE.STUDENT_WITHOUT_CAST);
    public override string ToString() => Name;
}
