/*
 * Joins a live lecture over TCP in two steps. ResolveAsync asks the root endpoint which lecture
 * server to use. RunCoreAsync then connects to that server, sends the login record and waits for a
 * login result. After that it passes each incoming frame to the screen, whiteboard, audio or
 * lecture-state handler. Outgoing frames (heartbeat, chat, refresh, microphone) all go through
 * SendAsync, which serializes writes on the shared stream. One cancellation source ends reads,
 * sends and disposal together, and lecture-state events can cancel it.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LansaLin.Broadcast.Transport;

namespace LansaLin.Receiver;

public sealed class ReceiverSession : IAsyncDisposable
{
    /// <summary>
    /// Cancelled by DisposeAsync, an expel packet, or a close or logout command; reads, sends and
    /// the heartbeat are all linked to it, so cancelling it unwinds the whole session.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One-slot gate so heartbeat, chat and microphone frames never interleave their bytes on the
    /// stream.
    /// </summary>
    readonly SemaphoreSlim sending = new(1);
    /// <summary>
    /// Set once the lecture connection opens; while it is null, SendAsync throws IOException.
    /// </summary>
    NetworkStream? stream;
    /// <summary>
    /// Chat sequence counter, bumped with Interlocked.Increment so the first chat body carries 1,
    /// the next 2, and so on, even when sends race.
    /// </summary>
    uint localSequence;
    /// <summary>
    /// Task started by RunAsync; non-null means a run was started, and DisposeAsync awaits it.
    /// </summary>
    Task? running;

    public LectureState State { get; } = new();
    public ScreenDecoder Screen { get; } = new();
    public WhiteboardState Whiteboard { get; } = new();
    public AudioDecoder Audio { get; } = new();
    public VoiceParticipation Voice { get; } = new();
    public event Action<string>? Status;
    public event Action? LectureClosed;
    /// <summary>
    /// Set by HandleCommand on //CloseLecture; it stops the receive loop and makes RunCoreAsync
    /// raise LectureClosed.
    /// </summary>
    bool lectureClosed;

    public ReceiverSession()
    {
        // Lecture-state events drive the session: system commands may cancel it or record a voice
        // invite, caster changes reach audio and voice, and a state that is no longer Ready drops
        // voice participation.
        State.SystemCommand += HandleCommand;
        State.Caster += SetCaster;
        State.Changed += ResetVoice;
    }

    public Task RunAsync(JoinRequest request)
    {
        // A second call throws rather than opening another connection over the same decoders.
        if (running is not null) throw new InvalidOperationException("이미 접속 중입니다.");
        // The stored task doubles as the guard above and is what DisposeAsync waits for.
        return running = Task.Run(() => RunCoreAsync(request));
    }

    async Task RunCoreAsync(JoinRequest request)
    {
        CancellationTokenSource? heartbeatStop = null;
        Task? heartbeat = null;
        try
        {
            Status?.Invoke("강의 서버를 찾는 중");
            // Root lookup has its own 15-second limit; a rejection or bad reply arrives as an
            // exception handled by the general catch below.
            var assigned = await ResolveAsync(request, lifetime.Token);
            using TcpClient socket = new(assigned.Server.AddressFamily) { NoDelay = true };
            await socket.ConnectAsync(assigned.Server, lifetime.Token);
            using var opened = socket.GetStream();
            stream = opened;
            // Carries the same join fields in the same order as the root query, only with
            // different leading constants.
            var join = new WireWriter().U32(0x9D30_9ED6).U32(0x00019_965D).Text(VersionStr.BASIC_VERSION)
                .Text(request.UserId).Text(request.Credential).U32(request.Role)
                .Text(request.Nickname).Text(request.SiteCode).U32(request.LectureId)
                .Text(request.Title).ToArray();
            await opened.WriteAsync(WireFraming.Encode((byte)TOKEN_ID.LOGIN, join), lifetime.Token);
            WirePacket first;
            // Pings may come before the reply, so they are skipped; any other first frame than
            // LOGIN_RESULT aborts the run.
            do
            {
                first = await WireFraming.ReadAsync(opened, lifetime.Token);
            } while (first.Token == (byte)TOKEN_ID.PING);
            if (first.Token != (byte)TOKEN_ID.LOGIN_RESULT)
            {
                throw new InvalidDataException("강의 서버 로그인 응답이 잘못되었습니다.");
            }
            State.ApplyLoginResult(first.Payload);
            // A linked source lets the finally block stop the heartbeat even when lifetime itself
            // was never cancelled, such as after the server closed the stream.
            heartbeatStop = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            heartbeat = HeartbeatAsync(heartbeatStop.Token);
            Status?.Invoke("강의 수신 중");
            // Ends on cancellation, on lectureClosed being set through a state command, or on end
            // of stream.
            while (!lifetime.IsCancellationRequested && !lectureClosed)
            {
                WirePacket packet;
                try
                {
                    packet = await WireFraming.ReadAsync(opened, lifetime.Token);
                }
                catch (EndOfStreamException)
                {
                    // A server-side close ends the loop normally instead of being reported as a
                    // failure.
                    break;
                }
                switch ((TOKEN_ID)packet.Token)
                {
                    case TOKEN_ID.SCREEN: Screen.Receive(packet.Payload); break;
                    case TOKEN_ID.WHITEBOARD:
                        Whiteboard.Receive(packet.Payload);
                        break;
                    case TOKEN_ID.AUDIO:
                        Audio.Receive(packet.Payload);
                        break;
                    // Expulsion returns at once, so LectureClosed is not raised; the finally block
                    // still runs.
                    case TOKEN_ID.EXPEL_USER:
                        State.Expel();
                        lifetime.Cancel();
                        return;
                    default:
                        State.ApplyPacket(packet.Token, packet.Payload);
                        break;
                }
            }
            // Reached on end of stream or after a close command; LectureClosed fires only in the
            // latter case.
            State.Expel();
            if (lectureClosed)
            {
                LectureClosed?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Any other failure, including rejection and protocol errors, is shown both as a
            // system message and on the status line.
            State.ReceiveSystem(error.Message);
            Status?.Invoke("연결 실패: " + error.Message);
        }
        finally
        {
            if (heartbeatStop is not null)
            {
                // The lecture stream was already disposed when the try block ended; the heartbeat
                // is cancelled and awaited so it cannot outlive the run, and its cancellation
                // exception is ignored.
                await heartbeatStop.CancelAsync();
                try
                {
                    if (heartbeat is not null)
                    {
                        await heartbeat;
                    }
                }
                catch (OperationCanceledException)
                {
                }
                heartbeatStop.Dispose();
            }
            // Runs on every exit path, including failure and cancellation, so the state always
            // ends expelled.
            State.Expel();
            Status?.Invoke("접속 종료");
        }
    }

    /// <summary>
    /// Sends the join fields to the root server and skips pings. It requires a LECTURE_INIT_RESULT
    /// whose result code is 0, and a non-zero code becomes LectureRejectedException. It then reads
    /// the lecture endpoint, a flag that must be zero, and a public host name.
    /// </summary>
    static async Task<(IPEndPoint Server, string PublicHost)> ResolveAsync(JoinRequest request, CancellationToken cancellation)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The 15-second limit covers connect, send and every read, including skipped pings.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using TcpClient socket = new(request.RootEndpoint.AddressFamily) { NoDelay = true };
        await socket.ConnectAsync(request.RootEndpoint.Address, request.RootEndpoint.Port, timeout.Token);
        using var root = socket.GetStream();
        var query = new WireWriter().U32(VersionStr.ROOT_SERVER_VERSION).U32(100029).Text(VersionStr.BASIC_VERSION)
            .Text(request.UserId).Text(request.Credential).U32(request.Role)
            .Text(request.Nickname).Text(request.SiteCode).U32(request.LectureId)
            .Text(request.Title).ToArray();
        await root.WriteAsync(WireFraming.Encode((byte)TOKEN_ID.LECTURE_INIT_REQUEST, query), timeout.Token);
        WirePacket response;
        do
        {
            response = await WireFraming.ReadAsync(root, timeout.Token);
        } while (response.Token == (byte)TOKEN_ID.PING);
        if (response.Token != (byte)TOKEN_ID.LECTURE_INIT_RESULT)
        {
            throw new InvalidDataException("서버 배정 응답이 잘못되었습니다.");
        }
        var reader = new WireReader(response.Payload);
        uint result = reader.U32();
        if (result != 0)
        {
            throw new LectureRejectedException(result);
        }
        IPEndPoint lecture = reader.Endpoint();
        if (reader.U8() != 0) throw new InvalidDataException("학생용 클라이언트입니다.");
        string publicHost = reader.Text();
        reader.End();
        return (lecture, publicHost);
    }

    /// <summary>
    /// Sends four zero bytes every 5 seconds. A write failure, including a write to the stream that
    /// the ending receive loop has already disposed, ends the heartbeat quietly and leaves the lost
    /// link to the receive loop.
    /// </summary>
    async Task HeartbeatAsync(CancellationToken cancellation)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(5));
        // Throws OperationCanceledException once cancelled, which RunCoreAsync's finally block
        // swallows; the first ping goes out five seconds after login.
        while (await timer.WaitForNextTickAsync(cancellation))
        {
            try
            {
                await SendAsync((byte)TOKEN_ID.PING, new byte[4], cancellation);
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Every outgoing frame passes through here. It waits for the send gate and writes one encoded
    /// frame under a token that fires on session end, on caller cancellation, or after 10 seconds,
    /// whichever comes first.
    /// </summary>
    async Task SendAsync(byte token, byte[] bytes, CancellationToken cancellation = default, int? voiceGeneration = null)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation);
        linked.CancelAfter(TimeSpan.FromSeconds(10));
        await sending.WaitAsync(linked.Token);
        try
        {
            // Checked only after the gate is taken, so a microphone frame from a superseded voice
            // generation is dropped silently instead of sent.
            if (voiceGeneration is { } generation && !Voice.Allows(generation)) return;
            var target = stream ?? throw new IOException("연결이 없습니다.");
            await target.WriteAsync(WireFraming.Encode(token, bytes), linked.Token);
        }
        finally
        {
            sending.Release();
        }
    }

    public async Task SendChatAsync(string text)
    {
        // Disallowed chat or blank text is ignored silently; text starting with // is refused
        // because the same body format carries the //w and //Caster commands sent below.
        if (!State.Snapshot.CanChat || string.IsNullOrWhiteSpace(text)) return;
        if (text.StartsWith("//", StringComparison.Ordinal))
        {
            throw new ArgumentException("채팅 명령어는 지원하지 않습니다.");
        }
        await SendChatBodyAsync(text);
    }

    public async Task<bool> SendWhisperAsync(uint key, string text)
    {
        // Returns false rather than throwing for a disallowed key, blank text, more than 4000
        // characters or an unknown participant. The text is HTML-encoded, so sending a<b to
        // participant T1 sends "//w T1 a&lt;b".
        if (!State.CanWhisper(key) || string.IsNullOrWhiteSpace(text) || text.Length > 4000)
        {
            return false;
        }
        TeacherParticipant? target = State.GetParticipant(key);
        if (target is null) return false;
        await SendChatBodyAsync("//w " + target.Name + " " + System.Net.WebUtility.HtmlEncode(text));
        return true;
    }

    /// <summary>
    /// Body layout: chat code, own user key, next local sequence, local clock ticks, text, end
    /// marker. CanChat is not checked here, so whisper and voice commands go out regardless.
    /// </summary>
    Task SendChatBodyAsync(string text)
    {
        byte[] body = new WireWriter()
            .U16((ushort)CHAT_PACKET_CODE.CHAT).U32(State.Snapshot.UserKey)
            .U32(Interlocked.Increment(ref localSequence))
            .U64((ulong)DateTime.Now.Ticks).Text(text).U16((ushort)CHAT_PACKET_CODE.END).ToArray();
        return SendAsync((byte)TOKEN_ID.LECTURE_CMD, body);
    }

    public Task RefreshAsync()
    {
        // Holds only the refresh code and the end marker, with no user key or sequence.
        byte[] body = new WireWriter().U16((ushort)CHAT_PACKET_CODE.SCREEN_REFRESH).U16((ushort)CHAT_PACKET_CODE.END).ToArray();
        return SendAsync((byte)TOKEN_ID.LECTURE_CMD, body);
    }

    public async Task AcceptVoiceAsync(int invitation)
    {
        // Voice.Accept decides whether the invitation is still valid; if the confirmation cannot
        // be sent, voice state is reset so the local side is not left marked as accepted.
        if (!State.Snapshot.Ready || !Voice.Accept(invitation)) return;
        try { await SendChatBodyAsync("//CasterConfirm 1"); }
        catch { Voice.Reset(); throw; }
    }

    public async Task StopVoiceAsync()
    {
        // The snapshot taken before Reset picks the message: a pending invitation is declined, an
        // accepted or slotted voice is dropped, and with none of these nothing is sent.
        VoiceSnapshot voice = Voice.Snapshot;
        Voice.Reset();
        if (!State.Snapshot.Ready || (!voice.Invited && !voice.Accepted && voice.Slot < 0)) return;
        await SendChatBodyAsync(voice.Invited ? "//CasterConfirm 0" : "//CasterOffSelf");
    }

    /// <summary>
    /// The generation is passed on so SendAsync can drop packets captured for an earlier voice
    /// session.
    /// </summary>
    public Task SendMicrophoneAsync(byte[] packet, int generation, CancellationToken cancellation) =>
        SendAsync((byte)TOKEN_ID.MIC_STREAMING, packet, cancellation, generation);

    void HandleCommand(string command)
    {
        // The flag is set before cancelling, so when this runs during the receive loop's dispatch,
        // the loop exits through its condition and LectureClosed is raised.
        if (command == "//CloseLecture") lectureClosed = true;
        if (command is "//CloseLecture" or "//LogOut") lifetime.Cancel();
        // A voice invite is recorded only while the lecture state is Ready.
        if (command == "//CasterOn" && State.Snapshot.Ready) Voice.Invite();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels first and awaits the run, so the receive loop has finished before Audio, the
        // gate and the token source are disposed.
        lifetime.Cancel();
        if (running is not null) await running;
        Audio.Dispose();
        sending.Dispose();
        lifetime.Dispose();
    }
    void SetCaster(ushort slot, uint key)
    {
        Audio.SetCaster(slot, key);
        // Voice also receives the session's own user key along with the slot and caster key.
        Voice.SetCaster(slot, key, State.Snapshot.UserKey);
    }

    void ResetVoice(LectureSnapshot state)
    {
        if (!state.Ready) Voice.Reset();
    }
}
