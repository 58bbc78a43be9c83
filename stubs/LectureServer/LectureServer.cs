// Stand-in for the root and lecture servers, for running and testing the program here.
using System.Net;
using System.Net.Sockets;
using LansaLin.Receiver;

namespace LansaLin.Stubs;

/// <summary>A token-210 root query or student login, as ResolveAsync and ReceiverSession write it.</summary>
record Query(uint Magic, string User, byte Role, string Nickname, uint Lecture, string Title)
{
    public static Query Read(WireReader reader)
    {
        var magic = reader.U32();
        reader.U32(); reader.Text();
        var user = reader.Text(); reader.Text();
        var role = checked((byte)reader.U32());
        var nickname = reader.Text(); reader.Text();
        Query query = new(magic, user, role, nickname, reader.U32(), reader.Text());
        reader.End();
        return query;
    }
}

/// <summary>
/// One loopback listener for both roles: a connection's first packet makes it a root query, a
/// student login or a teacher login. All room state sits behind one lock.
/// </summary>
public sealed class LectureServer(int port = 0) : IAsyncDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, port);
    readonly CancellationTokenSource stopping = new();
    readonly object gate = new();
    readonly Dictionary<uint, LectureRoom> rooms = [];
    /// <summary>A teacher's root query, kept for its lecture login, which carries no lecture id.</summary>
    readonly Dictionary<string, Query> teachers = [];
    readonly HashSet<Participant> connections = [];
    uint lastKey;
    Task accepting = Task.CompletedTask;

    public int Port { get; private set; }

    public void Start()
    {
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        accepting = AcceptAsync();
    }

    /// <summary>Sets that room's broadcast time and sends it to its connected teacher.</summary>
    public void GrantBroadcastTime(uint lectureId, int seconds)
    {
        lock (gate) Room(lectureId, "").GrantTime(seconds);
    }

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        listener.Stop();
        await accepting;
        Participant[] open;
        lock (gate) open = [.. connections];
        foreach (var participant in open) participant.Abort();
        await Task.WhenAll(open.Select(participant => participant.Serving));
    }

    async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var participant = new Participant(await listener.AcceptTcpClientAsync(stopping.Token), stopping.Token);
                lock (gate) connections.Add(participant);
                participant.Serving = ServeAsync(participant);
            }
        }
        catch (Exception) when (stopping.IsCancellationRequested)
        {
        }
    }

    async Task ServeAsync(Participant participant)
    {
        try
        {
            WirePacket first;
            do first = await participant.ReadAsync();
            while (first.Token == (byte)TOKEN_ID.PING);
            lock (gate) Open(participant, first);
            while (true)
            {
                var packet = await participant.ReadAsync();
                lock (gate) participant.Room?.Receive(participant, packet);
            }
        }
        catch (Exception)
        {
            // A closed socket or a bad packet ends this connection only.
        }
        finally
        {
            lock (gate)
            {
                participant.Room?.Leave(participant);
                connections.Remove(participant);
            }
            await participant.FinishAsync();
        }
    }

    LectureRoom Room(uint lecture, string title)
    {
        if (!rooms.TryGetValue(lecture, out var room)) rooms[lecture] = room = new(title);
        return room;
    }

    void Open(Participant participant, WirePacket first)
    {
        var reader = new WireReader(first.Payload);
        if (first.Token == (byte)TOKEN_ID.MANAGER)
        {
            var query = Query.Read(reader);
            if (query.Magic == 0x7A60_2020) Assign(participant, query);
            else if (query.Magic == 0x9D30_9ED6) StudentLogin(participant, query);
            else throw new InvalidDataException("unknown query");
        }
        else if (first.Token == (byte)TOKEN_ID.LECTURE_CMD && reader.U16() == (ushort)CHAT_PACKET_CODE.USER_LOGIN)
        {
            reader.Text(); var user = reader.Text(); reader.Text(); reader.U64();
            if (reader.U16() != (ushort)CHAT_PACKET_CODE.END) throw new InvalidDataException("bad login");
            reader.End();
            TeacherLogin(participant, user);
        }
        else throw new InvalidDataException("unknown first packet");
    }

    /// <summary>The root's answer: this listener is the lecture server; the flag is 1 for a teacher.</summary>
    void Assign(Participant participant, Query query)
    {
        var teacher = query.Role == (byte)USER_LEVEL_CODE.TEACHER;
        if (teacher) teachers[query.User] = query;
        participant.Send(WireFraming.Encode((byte)TOKEN_ID.LECTURE_INIT_RESULT, new WireWriter().U32(0)
            .U8(4).Bytes([127, 0, 0, 1]).U16((ushort)Port).U8(teacher ? (byte)1 : (byte)0).Text("127.0.0.1").ToArray()));
        participant.Close();
    }

    void StudentLogin(Participant participant, Query query)
    {
        var room = Room(query.Lecture, query.Title);
        var refusal = room.Refusal(query.User, query.Role);
        var key = refusal == 0 ? ++lastKey : 0;
        participant.Send(WireFraming.Encode((byte)TOKEN_ID.LOGIN_RESULT, new WireWriter().U32(refusal).U32(key).ToArray()));
        if (refusal != 0) participant.Close();
        else room.Join(participant.Identify(key, query.User, query.Nickname, query.Role), false);
    }

    /// <summary>The USER_LOGIN reply as TeacherProtocol.ReadReply reads it: the display name, then the title.</summary>
    void TeacherLogin(Participant participant, string user)
    {
        var login = new WireWriter().U16((ushort)CHAT_PACKET_CODE.USER_LOGIN).Text("2027.0.0");
        if (!teachers.TryGetValue(user, out var query))
        {
            participant.Send(LectureRoom.Packet(null, login.U32(1).ToArray()));
            participant.Close();
            return;
        }
        var room = Room(query.Lecture, query.Title);
        if (query.Title != "") room.Title = query.Title;
        var key = ++lastKey;
        participant.Send(LectureRoom.Packet(null, login.U32(0).U32(key).Text(query.Nickname)
            .U8(query.Role).U32(query.Lecture).Text(room.Title).Text("").ToArray()));
        room.Join(participant.Identify(key, user, query.Nickname, query.Role), true);
    }
}
