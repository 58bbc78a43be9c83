/*
 * Holds one TCP connection from the lead teacher to a lecture server. ConnectAsync resolves the
 * server, logs in and reads the first reply into the room, then starts a receive loop: audio
 * packets go to a decoder and mixer, and every other reply updates the room and the time counter.
 * StartAsync starts a send loop woken through a one-slot channel; each pass takes the newest
 * screen frame and the queued audio under a lock. Every write, chat commands included, passes
 * through one semaphore. End is the shared shutdown path, and DisposeAsync waits for both loops
 * before releasing audio resources.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using LansaLin.Broadcast.Media;
using LansaLin.Receiver;
using LansaLin.Receiver.Mac;

namespace LansaLin.Broadcast.Transport;

/// <summary>
/// The lead teacher's connection to the lecture server: the room it reports, the broadcast time
/// check, and the screen and audio packets of a running broadcast.
/// </summary>
internal sealed class BroadcastSession : IAsyncDisposable
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    /// <summary>
    /// Cancelled by End. Every read, every write and the send loop's linked source watch it, so
    /// ending the session unblocks all of them.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>One writer at a time, so commands, screen and audio packets never interleave.</summary>
    private readonly SemaphoreSlim writing = new(1);
    /// <summary>
    /// Completed only by End. RunContinuationsAsynchronously keeps awaiters of Completion from
    /// running inline on the thread that calls End.
    /// </summary>
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// A one-slot wake signal. With DropWrite, an offer made while a signal is already pending is
    /// dropped, so many offers collapse into one pass of the send loop, and that pass takes
    /// everything pending.
    /// </summary>
    private readonly Channel<byte> wake = Channel.CreateBounded<byte>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    /// <summary>
    /// Guards pendingScreen and the audio queue, which the offer methods write and the send loop
    /// drains.
    /// </summary>
    private readonly object gate = new();
    private readonly Queue<byte[]> audio = new();
    private readonly AudioDecoder voices = new();
    private readonly PcmMixer mixer = new();
    private readonly MacAudioOutput? output;
    /// <summary>
    /// Replaced on each StartAsync. The send loop sets it to true after a frame is written; End
    /// sets it to false.
    /// </summary>
    private TaskCompletionSource<bool> firstScreen = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? sending;
    private Task? sender;
    private Task? receiver;
    private BgraFrame? pendingScreen;
    /// <summary>
    /// Starts one below the start value because CommandAsync increments before use, so the first
    /// command carries START_SEND_SEQ_NUM.
    /// </summary>
    private uint sequence = CHAT_CONST.START_SEND_SEQ_NUM - 1;
    /// <summary>
    /// Each flag is swapped to 1 by Interlocked.Exchange. The notices therefore appear at most once
    /// per session, and DisposeAsync runs its body only once.
    /// </summary>
    private int fiveMinuteNotice, oneMinuteNotice, disposed;
    /// <summary>
    /// Written by the receive loop and read from other threads by StartAsync and BroadcastSeconds.
    /// </summary>
    private volatile int broadcastSeconds = BroadcastTimeStatus.Unavailable;

    public TeacherRoom Room { get; } = new();
    /// <summary>Done when the connection ends, a reply closes it or carries an error code, or the broadcast time is over.</summary>
    public Task Completion => completion.Task;
    public string? DisconnectReason { get; private set; }
    /// <summary>The server's last BROADCAST_TIME value; Unavailable until one arrives.</summary>
    public int BroadcastSeconds => broadcastSeconds;
    /// <summary>
    /// Turns false once the session has ended, even if StopAsync was never called, so offers made
    /// after the end are ignored.
    /// </summary>
    public bool IsSending => sending is not null && !completion.Task.IsCompleted;

    private BroadcastSession(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
        // Decoded audio from the casters is mixed here; only on macOS does an output play the
        // mixer, elsewhere output stays null.
        voices.Samples += mixer.Add;
        voices.CasterReset += mixer.ClearCaster;
        if (OperatingSystem.IsMacOS()) output = new MacAudioOutput(mixer);
    }

    public static bool IsTeacherLaunch(string uri) => TeacherProtocol.IsTeacherLaunch(uri);

    /// <summary>
    /// Resolves the lecture server through the root server, logs in as the lead teacher and starts
    /// receiving the room.
    /// </summary>
    public static async Task<BroadcastSession> ConnectAsync(string launch, CancellationToken cancellation)
    {
        var join = TeacherProtocol.ParseJoin(launch);
        var (lecture, _) = await TeacherProtocol.ResolveAsync(join, cancellation);
        // NoDelay turns off Nagle batching, so small command and audio packets are sent at once.
        var client = new TcpClient(lecture.AddressFamily) { NoDelay = true };
        BroadcastSession? session = null;
        try
        {
            await client.ConnectAsync(lecture, cancellation);
            session = new BroadcastSession(client);
            await session.stream.WriteAsync(TeacherProtocol.LectureLogin(join.User, join.Credential), cancellation);
            // The same scratch buffer is handed on to the receive loop after login.
            var scratch = new byte[64 * 1024];
            WirePacket? packet;
            // Null packets are skipped; the first non-null packet is read as the login reply.
            do packet = await TeacherProtocol.ReadRoomPacketAsync(session.stream, scratch, false, cancellation);
            while (packet is null);
            var reply = TeacherProtocol.ReadReply(packet.Payload, session.Room);
            // A reply with an error or without a user key fails the connect, and the catch below
            // disposes the session.
            if (reply.Error is { } error) throw new BroadcastDenied(error);
            if (reply.UserKey is null) throw new InvalidDataException("강사 로그인 응답이 올바르지 않습니다.");
            // Sent only after a login reply that carried no error.
            await session.stream.WriteAsync(TeacherProtocol.TicketCapability(), cancellation);
            // When the login reply already carries a close, an exhausted time or no time, Apply
            // has ended the session and no receive loop starts. The session is still returned,
            // with Completion already done.
            if (!session.Apply(reply)) session.receiver = session.ReceiveAsync(scratch);
            return session;
        }
        catch
        {
            // DisposeAsync also disposes the client. Before the session exists, only the client
            // has to be released.
            if (session is not null) await session.DisposeAsync();
            else client.Dispose();
            throw;
        }
    }

    private async Task ReceiveAsync(byte[] scratch)
    {
        try
        {
            while (true)
            {
                var packet = await TeacherProtocol.ReadRoomPacketAsync(stream, scratch, true, lifetime.Token);
                if (packet is null) continue;
                // Audio goes straight to the decoder; every other packet is read as a reply, which
                // can also change the caster the decoder follows.
                if (packet.Token == (byte)TOKEN_ID.AUDIO) { voices.Receive(packet.Payload); continue; }
                // The loop stops once Apply reports that the reply ended the session.
                if (Apply(TeacherProtocol.ReadReply(packet.Payload, Room, Room.Self, voices.SetCaster))) return;
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (EndOfStreamException) { End("강의 서버와의 연결이 끊겼습니다."); }
        catch (Exception exception) { End(exception.Message); }
    }

    /// <summary>
    /// Applies a reply's time, error and close; true when it ended the session.
    /// </summary>
    private bool Apply(TeacherProtocol.Reply reply)
    {
        // Each ending case returns true so the receive loop stops.
        if (reply.Error is { } error) { End(new BroadcastDenied(error).Message); return true; }
        if (reply.Closed) { End("강의가 종료되었습니다."); return true; }
        if (reply.Seconds is not { } seconds) return false;
        // Example: a jump from 400 to 50 posts both the five-minute and the one-minute notice in
        // one call. A later 0 posts the exhausted notice and ends the session with no reason of
        // its own.
        broadcastSeconds = seconds;
        if (seconds is > 0 and <= 300 && Interlocked.Exchange(ref fiveMinuteNotice, 1) == 0) Room.AddMessage(0, BroadcastTimeStatus.FiveMinuteNotice);
        if (seconds is > 0 and <= 60 && Interlocked.Exchange(ref oneMinuteNotice, 1) == 0) Room.AddMessage(0, BroadcastTimeStatus.OneMinuteNotice);
        // Zero and Unavailable both end the session; any other value only updates the counter.
        if (seconds is not (0 or BroadcastTimeStatus.Unavailable)) return false;
        Room.AddMessage(0, seconds == 0 ? BroadcastTimeStatus.ExhaustedNotice : BroadcastTimeStatus.UnavailableNotice);
        End(null);
        return true;
    }

    private void End(string? reason)
    {
        // Later calls return early, so the first reason is kept, and ??= also keeps a reason set
        // before.
        if (completion.Task.IsCompleted) return;
        DisconnectReason ??= reason;
        // Resolved first so that WaitForFirstScreenAsync callers get false instead of waiting
        // forever.
        firstScreen.TrySetResult(false);
        completion.TrySetResult();
        // Cancelling before the socket is disposed lets the loops leave through their cancellation
        // catch and not as failures.
        lifetime.Cancel();
        client.Dispose();
    }

    /// <summary>
    /// Starts sending with the first frame. Refused while the broadcast time is used up or unknown.
    /// </summary>
    public Task StartAsync(BgraFrame first, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Starting is refused until a positive time has arrived from the server.
        if (broadcastSeconds is 0 or BroadcastTimeStatus.Unavailable)
            throw new InvalidOperationException(broadcastSeconds == 0 ? BroadcastTimeStatus.ExhaustedNotice : BroadcastTimeStatus.UnavailableNotice);
        if (completion.Task.IsCompleted) throw new IOException(DisconnectReason ?? "강의 서버와의 연결이 끊겼습니다.");
        if (sending is not null) throw new InvalidOperationException("이미 방송 중입니다.");
        // A fresh source for each start, so the first-screen wait belongs to this broadcast only.
        firstScreen = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first frame replaces any leftover frame, and audio left from an earlier broadcast is
        // discarded.
        lock (gate) { pendingScreen = first; audio.Clear(); }
        // Linked to lifetime, so either StopAsync or End stops the send loop.
        sending = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        sender = SendAsync(sending.Token);
        // Wakes the loop at once, so the first frame goes out without waiting for another offer.
        wake.Writer.TryWrite(0);
        return Task.CompletedTask;
    }

    /// <summary>True once the first screen is written, false when the connection ended first.</summary>
    public Task<bool> WaitForFirstScreenAsync(CancellationToken cancellation) => firstScreen.Task.WaitAsync(cancellation);

    /// <summary>The newest frame wins; it is encoded against the last frame sent.</summary>
    public void OfferScreen(BgraFrame frame)
    {
        if (!IsSending) return;
        // Frames offered faster than they can be sent overwrite each other; only the newest
        // pending one is encoded.
        lock (gate) pendingScreen = frame;
        wake.Writer.TryWrite(0);
    }

    /// <summary>Keeps at most three seconds of packets; the oldest is dropped first.</summary>
    public void OfferAudio(byte[] packet)
    {
        if (!IsSending) return;
        lock (gate)
        {
            // At AUDIO_MAX_PACKET_COUNT queued packets, the oldest is removed before the new one
            // is added.
            if (audio.Count == CLIENT_AUDIO_CONST.AUDIO_MAX_PACKET_COUNT) audio.Dequeue();
            audio.Enqueue(packet);
        }
        wake.Writer.TryWrite(0);
    }

    private async Task SendAsync(CancellationToken cancellation)
    {
        BgraFrame? last = null;
        try
        {
            while (true)
            {
                await wake.Reader.ReadAsync(cancellation);
                BgraFrame? frame;
                byte[][] packets;
                // Takes and clears everything pending in one lock. The writes happen outside it,
                // so offers are never blocked by the network.
                lock (gate) { frame = pendingScreen; pendingScreen = null; packets = [.. audio]; audio.Clear(); }
                // The queued audio is written before the screen frame taken in the same pass.
                foreach (var packet in packets) await WriteAsync(packet, cancellation);
                if (frame is null) continue;
                // Encoded against last, the previous frame actually written; the first frame of a
                // broadcast is encoded against null.
                foreach (var packet in ScreenFrameEncoder.Encode(frame, last).Packets) await WriteAsync(packet, cancellation);
                last = frame;
                // Only the first successful frame resolves it; later calls do nothing.
                firstScreen.TrySetResult(true);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception) { End(exception.Message); }
    }

    /// <summary>Stops sending and clears the students' screen.</summary>
    public async Task StopAsync(CancellationToken cancellation)
    {
        var active = sending;
        if (active is null) return;
        // Cleared before cancelling, so IsSending turns false and offers stop at once.
        sending = null;
        active.Cancel();
        // The loop is awaited before ClearScreen, so the clear is written after the last frame.
        if (sender is not null) await sender;
        active.Dispose();
        await WriteAsync(TeacherProtocol.ClearScreen(), cancellation);
    }

    private async Task WriteAsync(byte[] packet, CancellationToken cancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation);
        // The ten-second limit counts the wait for the semaphore as well. In the send loop, a
        // timeout is not the loop's own cancellation, so it falls to the general catch and ends
        // the session.
        linked.CancelAfter(TimeSpan.FromSeconds(10));
        await writing.WaitAsync(linked.Token);
        try { await stream.WriteAsync(packet, linked.Token); }
        finally { writing.Release(); }
    }

    private Task CommandAsync(string command)
        => WriteAsync(TeacherProtocol.Command(Room.Self, Interlocked.Increment(ref sequence), command), CancellationToken.None);

    public async Task SendChatAsync(string text)
    {
        // Blank text is ignored without an error.
        if (string.IsNullOrWhiteSpace(text)) return;
        // Commands travel in chat bodies, so typed text starting with "//" is refused.
        if (text.StartsWith("//", StringComparison.Ordinal)) throw new ArgumentException("채팅 명령어는 지원하지 않습니다.");
        await CommandAsync(text);
    }

    public async Task<bool> SendWhisperAsync(uint peer, string text)
    {
        // Returns false without sending for blank text, text over 4000 characters, or a peer that
        // WhisperTarget refuses. The text is HTML-encoded; the name is sent as it is.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 4000 || Room.WhisperTarget(peer) is not { } name) return false;
        await CommandAsync("//w " + name + " " + WebUtility.HtmlEncode(text));
        return true;
    }

    public Task SetNoticeAsync(string text) => CommandAsync("//Notice " + text);
    public Task SetChatPermissionAsync(int mode) => CommandAsync("//ChatPermission " + mode);
    public Task SetAdmissionPermissionAsync(int mode) => CommandAsync("//AdmissionPermission " + mode);
    /// <summary>
    /// The enum member's name becomes the command word, followed by the participant key.
    /// </summary>
    public Task ManageParticipantAsync(uint key, ParticipantAction action) => CommandAsync($"//{action} {key}");
    /// <summary>
    /// Without minutes, the kick command carries only the key.
    /// </summary>
    public Task KickAsync(uint key, uint? minutes) => CommandAsync(minutes is null ? $"//Kick {key}" : $"//Kick {key} {minutes}");
    public Task RefreshBlockedAsync() => CommandAsync("//Kicks");
    public Task UnblockAsync(uint key) => CommandAsync("//Unkick " + key);

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // End cancels the receive loop's read and closes the socket. Both loops are awaited before
        // the audio output and decoder that they feed are disposed.
        End(null);
        sending?.Cancel();
        if (sender is not null) await sender;
        if (receiver is not null) await receiver;
        output?.Dispose();
        voices.Dispose();
        client.Dispose();
    }
}
