using LansaLin.Broadcast.Media;
using LansaLin.Broadcast.Region;
using LansaLin.Broadcast.Transport;

namespace LansaLin.Receiver.Mac;

/// <summary>
/// A macOS teacher broadcast. ScreenCaptureKit captures the display that holds the selected region,
/// and the microphone and the Mac's sound are mixed into Opus packets. Both are sent through
/// <see cref="BroadcastSession"/>.
///
/// The shared region moves freely: crossing onto another display retargets the capture to it.
/// </summary>
internal sealed class TeacherBroadcast : IAsyncDisposable
{
    /// <summary>
    /// Stops only the sending; DisposeAsync stops it or tears it down, depending on the outcome.
    /// </summary>
    private readonly BroadcastSession session;
    private readonly ShareRegionInk ink;
    private readonly MicrophoneLevel sendLevel;
    private MacBroadcastCapture capture;
    private MacMicrophoneInput microphone;
    private readonly BroadcastPcmMixer mixer = new();
    private BroadcastOpusEncoder encoder;
    private Task pump;
    private readonly CancellationTokenSource stop = new();
    private readonly TaskCompletionSource<string> failure = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Serialises every swap and use of `capture` between the screen loop and SetSystemAudioAsync,
    /// so no crop runs on a capture being replaced.
    /// </summary>
    private readonly SemaphoreSlim captureChanges = new(1);
    private readonly Func<RegionWindow.Selection> currentRegion;
    private volatile bool microphoneSending;
    private volatile bool systemAudio;
    private RegionWindow.Selection lastRegion;
    /// <summary>
    /// -1 means no image revision has been taken yet for the current region. Crop resets it
    /// whenever the region changes.
    /// </summary>
    private long imageRevision = -1;
    /// <summary>
    /// An int, so Interlocked.Exchange can let only the first DisposeAsync call do the work.
    /// </summary>
    private int disposed;

    public bool MicrophoneSending => microphoneSending;
    /// <summary>Whether the Mac's sound is actually being sent right now.</summary>
    public bool SystemAudioSending => systemAudio;
    /// <summary>A screen-capture or audio failure that ends the broadcast.</summary>
    public Task<string> Failure => failure.Task;
    /// <summary>Why the microphone did not join (access denied, device could not be opened); screen sharing goes on.</summary>
    public string AudioNotice { get; private set; }

    private TeacherBroadcast(
        BroadcastSession session,
        ShareRegionInk ink,
        Func<RegionWindow.Selection> currentRegion,
        bool systemAudio,
        MicrophoneLevel sendLevel)
    {
        this.session = session;
        this.ink = ink;
        this.currentRegion = currentRegion;
        this.systemAudio = systemAudio;
        this.sendLevel = sendLevel;
        // The microphone track starts muted and is unmuted only once an input has actually opened.
        mixer.SetMicrophoneLevel(1f, true);
        // The system track is muted unless the Mac's sound was requested.
        mixer.SetSystemLevel(1f, !systemAudio);
    }

    public static async Task<TeacherBroadcast> StartAsync(
        BroadcastSession session,
        RegionWindow.Selection selection,
        Func<RegionWindow.Selection> currentRegion,
        bool useMicrophone,
        string microphoneUid,
        bool useSystemAudio,
        MicrophoneLevel sendLevel,
        ShareRegionInk ink,
        CancellationToken cancellation)
    {
        var run = new TeacherBroadcast(
            session,
            ink: ink,
            currentRegion: currentRegion,
            systemAudio: useSystemAudio,
            sendLevel: sendLevel);
        try
        {
            run.capture = await MacBroadcastCapture.StartAsync(selection, run.mixer, useSystemAudio, cancellation);
            // Waits up to 8 seconds for the first frame. A timeout throws TimeoutException, which
            // leaves through the catch below like any other start failure.
            Task first = await Task.WhenAny(run.capture.FirstFrame, run.capture.Failure)
                .WaitAsync(TimeSpan.FromSeconds(8), cancellation);
            if (first == run.capture.Failure)
            {
                throw new IOException(await run.capture.Failure);
            }

            // The microphone opens only after the capture already delivers frames.
            if (useMicrophone)
            {
                await run.StartMicrophoneAsync(microphoneUid, cancellation);
            }

            // The permission prompt can take long, so cancellation is checked again before
            // anything is sent.
            cancellation.ThrowIfCancellationRequested();
            // The region may have been moved meanwhile; it has to lie within one display.
            var approved = currentRegion() ?? throw new IOException("공유 영역 전체를 한 디스플레이 안으로 옮겨 주세요.");
            // Crop must run on the display that holds the approved region, which may differ from
            // the one the capture was opened for.
            await run.EnsureDisplayAsync(approved, cancellation);
            var frame = run.Crop(approved) ?? throw new IOException("공유 영역이 이동했습니다. 방송 시작을 다시 눌러 주세요.");

            // The session starts with the first frame.
            await session.StartAsync(ink?.Render(frame, ink.Snapshot(), approved.ScaleX, approved.ScaleY) ?? frame, cancellation);
            // The audio and screen loops are not running yet. The only screen the relay has is the
            // one just passed to StartAsync.
            try
            {
                // A refused start or a dropped relay connection shows up here instead of leaving
                // the broadcast waiting forever.
                if (!await session.WaitForFirstScreenAsync(cancellation).WaitAsync(TimeSpan.FromSeconds(15), cancellation))
                {
                    throw new IOException("첫 화면을 보내기 전에 중계서버 연결이 종료됐습니다.");
                }
            }
            catch (TimeoutException)
            {
                throw new IOException("첫 화면을 중계서버에 전송하지 못했습니다. 연결을 확인하고 다시 시작하세요.");
            }

            // The loops start only after the relay confirmed the first screen. DisposeAsync waits
            // for both.
            run.pump = Task.WhenAll(run.SendAsync(), run.SendAudioAsync());
            return run;
        }
        catch
        {
            // Any failure, timeout or cancellation releases whatever was opened so far, including
            // a session that already started sending.
            await run.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Opens the microphone under macOS's own consent. A declined permission or a broken device is
    /// not fatal: the broadcast keeps its screen (and any system sound) and only says the microphone
    /// did not join.
    /// </summary>
    private async Task StartMicrophoneAsync(string uid, CancellationToken cancellation)
    {
        // Cleared first, so a notice from an earlier attempt does not outlive a successful open.
        AudioNotice = null;
        // A cancelled wait throws OperationCanceledException, which is not caught below and
        // reaches the caller.
        if (!await MacMicrophonePermission.RequestAsync().WaitAsync(cancellation))
        {
            AudioNotice = "방송 전송 중 · 마이크 접근이 허용되지 않아 마이크 소리를 보내지 않습니다.";
            return;
        }

        try
        {
            cancellation.ThrowIfCancellationRequested();
            microphone = OpenMicrophone(uid);
            // The input is open, so the microphone track is unmuted.
            mixer.SetMicrophoneLevel(1f, false);
            microphoneSending = true;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            AudioNotice = "방송 전송 중 · 선택한 마이크를 열 수 없어 마이크 소리를 보내지 않습니다.";
        }
    }

    private MacMicrophoneInput OpenMicrophone(string uid)
    {
        var input = new MacMicrophoneInput(samples => mixer.AddMicrophone(samples), uid);
        // A device error after opening ends the whole broadcast. TrySetResult keeps whichever
        // failure came first.
        input.Error += message => failure.TrySetResult(message);
        input.Start();
        return input;
    }

    /// <summary>
    /// Turns the microphone on or off during the broadcast. Turning it on asks for the macOS
    /// microphone permission first.
    /// </summary>
    public async Task SetMicrophoneAsync(bool enabled, string uid, CancellationToken cancellation)
    {
        // Repeated toggles to the current state do nothing, so no second input is opened.
        if (enabled == microphoneSending)
        {
            return;
        }
        if (enabled)
        {
            await StartMicrophoneAsync(uid, cancellation).ConfigureAwait(false);
            return;
        }

        // Mutes the track before the device is released, and clears the field before awaiting, so
        // nothing reads from an input that is being disposed.
        mixer.SetMicrophoneLevel(1f, true);
        microphoneSending = false;
        AudioNotice = null;
        var device = microphone;
        microphone = null;
        if (device is not null)
        {
            await device.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Turns the Mac's sound on or off by reopening the ScreenCaptureKit capture with or without
    /// audio. A failed reopen keeps the current capture, so screen sharing goes on.
    /// </summary>
    public async Task SetSystemAudioAsync(bool enabled, CancellationToken cancellation)
    {
        // Holds off the screen loop while captures are exchanged.
        await captureChanges.WaitAsync(cancellation).ConfigureAwait(false);
        MacBroadcastCapture candidate = null;
        try
        {
            if (enabled != systemAudio)
            {
                // The system track stays muted for the changeover.
                mixer.SetSystemLevel(1f, true);
                candidate = await OpenCaptureAsync(capture.Selection, enabled, cancellation).ConfigureAwait(false);
                var previous = capture;
                capture = candidate;
                // From here on the candidate belongs to `capture`, so the finally block must not
                // dispose it.
                candidate = null;
                // Forces the next Crop to start again from revision -1 on the new capture.
                lastRegion = null;
                systemAudio = enabled;
                await previous.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            try
            {
                if (candidate is not null)
                {
                    await candidate.DisposeAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                // Re-derives the mute from `systemAudio`. That value changes only after a
                // successful swap, so a failed swap restores the old state.
                mixer.SetSystemLevel(1f, !systemAudio);
                captureChanges.Release();
            }
        }
    }

    /// <summary>
    /// Opens one ScreenCaptureKit stream and disposes it again when a failure beats its first frame or
    /// the caller stops waiting.
    /// </summary>
    private async Task<MacBroadcastCapture> OpenCaptureAsync(
        RegionWindow.Selection region,
        bool withAudio,
        CancellationToken token)
    {
        var candidate = await MacBroadcastCapture.StartAsync(region, mixer, withAudio, token).ConfigureAwait(false);
        try
        {
            // A timeout (8 seconds), a cancellation or a failure that arrives before the first
            // frame all dispose the candidate before rethrowing.
            var first = await Task.WhenAny(candidate.FirstFrame, candidate.Failure)
                .WaitAsync(TimeSpan.FromSeconds(8), token)
                .ConfigureAwait(false);
            if (first == candidate.Failure)
            {
                throw new IOException(await candidate.Failure);
            }

            return candidate;
        }
        catch
        {
            await candidate.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Retargets the capture when the shared region has moved onto another display.
    /// </summary>
    private async Task EnsureDisplayAsync(RegionWindow.Selection region, CancellationToken token)
    {
        if (capture.Matches(region))
        {
            return;
        }

        // The old capture is released before the new display is opened, so two streams never run
        // at once. A failed open throws to the caller, which ends the broadcast.
        await capture.DisposeAsync().ConfigureAwait(false);
        capture = await OpenCaptureAsync(region, systemAudio, token).ConfigureAwait(false);
        lastRegion = null;
    }

    private BgraFrame Crop(RegionWindow.Selection region)
    {
        // A different region starts again from revision -1.
        if (region != lastRegion)
        {
            imageRevision = -1;
        }
        var frame = capture.Crop(region, ref imageRevision);
        lastRegion = region;
        // The picker may move between this call's snapshot and its publish. Forcing the next tick to
        // sample a new region prevents a frame with stale geometry from going out.
        if (currentRegion() != region)
        {
            lastRegion = null;
            return null;
        }

        return frame;
    }

    /// <summary>
    /// One Opus packet per 20 ms of the mixed audio while the microphone or the Mac's sound is on,
    /// after the teacher's send level is applied.
    /// </summary>
    private async Task SendAudioAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
            // 960 samples per 20 ms tick is 48,000 samples per second.
            var pcm = new short[BroadcastPcmMixer.SamplesPerFrame];
            // The loop also ends when the session is no longer sending.
            while (await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false)
                && session.IsSending)
            {
                // No packets are encoded or offered while both sources are off.
                if (microphoneSending || systemAudio)
                {
                    // Created on the first audible tick; DisposeAsync disposes it.
                    encoder ??= new BroadcastOpusEncoder();
                    mixer.ReadFrame(pcm);
                    sendLevel.Apply(pcm);
                    session.OfferAudio(encoder.Encode(pcm, DateTime.Now.Ticks));
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch
        {
            // Any unexpected error ends the broadcast. An earlier failure keeps its own message.
            failure.TrySetResult("오디오 전송이 중단되었습니다.");
        }
    }

    private async Task SendAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
            // The last good frame, kept so that ink changes can be redrawn on it when no new image
            // has arrived.
            BgraFrame source = null;
            RegionWindow.Selection sourceRegion = null;
            long lastInk = -1;
            imageRevision = -1;
            while (await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false))
            {
                // A failure from any source, such as the microphone, the capture or the audio
                // loop, also stops the screen loop.
                if (failure.Task.IsCompleted || !session.IsSending)
                {
                    break;
                }

                var region = currentRegion();
                // A region that does not lie within one display sends nothing and drops the cached
                // frame.
                if (region is null)
                {
                    source = null;
                    lastRegion = null;
                }
                else
                {
                    // The lock covers only retargeting and cropping; rendering and sending run
                    // without it.
                    await captureChanges.WaitAsync(stop.Token).ConfigureAwait(false);
                    BgraFrame frame;
                    try
                    {
                        await EnsureDisplayAsync(region, stop.Token).ConfigureAwait(false);
                        // A capture that failed after its first frame ends the loop through the
                        // IOException handler.
                        if (capture.Failure.IsCompleted)
                        {
                            throw new IOException(await capture.Failure);
                        }

                        frame = Crop(region);
                    }
                    finally
                    {
                        captureChanges.Release();
                    }
                    // A frame from another region must not be drawn on or sent with the new
                    // geometry.
                    if (sourceRegion != region)
                    {
                        source = null;
                    }
                    // A null crop keeps the previous frame, so ink can still be redrawn on it.
                    source = frame ?? source;
                    sourceRegion = region;
                    var drawing = ink?.Snapshot();
                    // Sends only when there is a new image or the ink revision changed. With
                    // revision 5 already sent and no new frame, this tick sends nothing.
                    if (source is not null && (frame is not null || (drawing?.Revision ?? -1) != lastInk))
                    {
                        var outgoing = drawing is null ? source : ink.Render(source, drawing, region.ScaleX, region.ScaleY);
                        // The region may have moved meanwhile: a frame is only published when its
                        // geometry is still the current one.
                        if (currentRegion() != region)
                        {
                            lastRegion = null;
                            source = null;
                        }
                        else
                        {
                            session.OfferScreen(outgoing);
                            lastInk = drawing?.Revision ?? -1;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (IOException exception)
        {
            failure.TrySetResult(exception.Message);
        }
        catch (TimeoutException)
        {
            failure.TrySetResult("이동한 디스플레이의 화면을 제시간에 가져오지 못했습니다.");
        }
        catch
        {
            failure.TrySetResult("방송 화면 전송이 중단되었습니다.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // Stops both loops. If no failure was reported yet, Failure completes as cancelled.
        stop.Cancel();
        failure.TrySetCanceled();
        try
        {
            if (pump is not null)
            {
                // Both loops catch their own exceptions, so this wait does not throw.
                await pump.ConfigureAwait(false);
            }
            if (session.IsSending)
            {
                try
                {
                    await session.StopAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // A failed stop has no caller left to report to; the session is torn down instead.
                    await session.DisposeAsync().ConfigureAwait(false);
                    return;
                }
                catch (OperationCanceledException)
                {
                    // A cancelled stop also tears the session down.
                    await session.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            try
            {
                // Nested finally blocks release the capture and the rest even if disposing the
                // microphone throws.
                if (microphone is not null)
                {
                    await microphone.DisposeAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                if (capture is not null)
                {
                    await capture.DisposeAsync().ConfigureAwait(false);
                }
                encoder?.Dispose();
                mixer.Clear();
                // Disposed only after the loops have ended, so the screen loop is no longer
                // waiting on it.
                captureChanges.Dispose();
                stop.Dispose();
            }
        }
    }
}
