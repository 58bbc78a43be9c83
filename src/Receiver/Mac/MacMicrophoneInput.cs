/*
 * Captures mono 16-bit microphone audio through an AudioToolbox input queue. Each captured block
 * is either handed to a raw callback or cut into 960-sample frames that are level-adjusted,
 * encoded and sent over the receiver session. The native callback only copies samples into a small
 * bounded channel, and the worker started by Start drains that channel, so encoding and sending
 * stay off the native callback. The constructor already opens and starts the queue; DisposeAsync
 * stops it, cancels the worker and awaits it. A separate static helper asks the OS for microphone
 * permission through Objective-C messaging, and concurrent callers share one pending request.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
namespace LansaLin.Receiver.Mac;
internal sealed class MacMicrophoneInput : IAsyncDisposable
{
    private const string Framework = "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";
    /// <summary>
    /// The delegate instance is kept in a field because the native queue keeps calling its function
    /// pointer for as long as the queue exists.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void InputCallback(nint user, nint queue, nint buffer, nint time, uint packets, nint descriptions);
    /// <summary>
    /// Sequential layout mirrors the native stream description passed to AudioQueueNewInput, so
    /// field order and sizes must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioFormat
    {
        public double SampleRate;
        public uint FormatId;
        public uint Flags;
        public uint BytesPerPacket;
        public uint FramesPerPacket;
        public uint BytesPerFrame;
        public uint Channels;
        public uint Bits;
        public uint Reserved;
    }
    /// <summary>
    /// Only Data, Size and Capacity are read, but every preceding field still sets their offsets in
    /// the native buffer header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioBuffer
    {
        public uint Capacity;
        public nint Data;
        public uint Size;
        public nint User;
        public uint PacketCapacity;
        public nint Descriptions;
        public uint PacketCount;
    }
    private readonly InputCallback callback;
    private readonly ReceiverSession session;
    private readonly VoiceSnapshot grant;
    private readonly MicrophoneLevel level;
    private readonly Action<short[]>? rawInput;
    /// <summary>
    /// Holds at most 8 captured blocks. When the worker falls behind, the oldest block is
    /// discarded, so the native callback never waits.
    /// </summary>
    private readonly Channel<short[]> frames = Channel.CreateBounded<short[]>(new BoundedChannelOptions(8)
    { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
    private readonly CancellationTokenSource stop = new();
    private nint queue;
    private Task? worker;
    /// <summary>
    /// Set before the queue is stopped, so a callback still in flight neither writes nor
    /// re-enqueues its buffer.
    /// </summary>
    private volatile bool stopped;
    public event Action<string>? Error;
    [DllImport(Framework)]
    private static extern int AudioQueueNewInput(ref AudioFormat format, InputCallback callback, nint user, nint loop, nint mode, uint flags, out nint queue);
    [DllImport(Framework)]
    private static extern int AudioQueueAllocateBuffer(nint queue, uint bytes, out nint buffer);
    [DllImport(Framework)]
    private static extern int AudioQueueEnqueueBuffer(nint queue, nint buffer, uint packets, nint descriptions);
    [DllImport(Framework)]
    private static extern int AudioQueueStart(nint queue, nint time);
    [DllImport(Framework)]
    private static extern int AudioQueueStop(nint queue, [MarshalAs(UnmanagedType.I1)] bool immediately);
    [DllImport(Framework)]
    private static extern int AudioQueueDispose(nint queue, [MarshalAs(UnmanagedType.I1)] bool immediately);
    public MacMicrophoneInput(ReceiverSession session, MicrophoneLevel level)
        : this(session, level, null, null) { }
    /// <summary>
    /// Raw mode passes session and level as null. Every use of them is guarded by rawInput being
    /// null, so they are never touched.
    /// </summary>
    internal MacMicrophoneInput(Action<short[]> rawInput, string deviceUid)
        : this(null!, null!, rawInput, deviceUid) { }
    private MacMicrophoneInput(
        ReceiverSession session,
        MicrophoneLevel level,
        Action<short[]>? rawInput,
        string? deviceUid)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
        this.session = session;
        this.level = level;
        this.rawInput = rawInput;
        if (rawInput is null)
        {
            // The grant is taken once. Its Generation is checked again for each block and each
            // frame, so audio stops flowing once the session no longer allows it.
            grant = session.Voice.Snapshot;
            if (!grant.CanSend) throw new InvalidOperationException("음성 참여 권한이 없습니다.");
        }
        callback = Receive;
        var format = new AudioFormat { SampleRate = CLIENT_AUDIO_CONST.SAMPLE_RATE, FormatId = 1819304813, Flags = 12, BytesPerPacket = 2, FramesPerPacket = 1, BytesPerFrame = 2, Channels = 1, Bits = 16 };
        Check(AudioQueueNewInput(ref format, callback, 0, 0, 0, 0, out queue));
        try
        {
            MacAudioDevices.Select(queue, deviceUid);
            // Three 1920-byte buffers (960 samples each) are queued, so capture can continue while
            // one filled buffer is being copied in Receive.
            for (var i = 0; i < 3; i++)
            {
                Check(AudioQueueAllocateBuffer(queue, 1920, out var buffer));
                Check(AudioQueueEnqueueBuffer(queue, buffer, 0, 0));
            }
            Check(AudioQueueStart(queue, 0));
        }
        catch
        {
            // If any setup step fails, the half-built queue is torn down before rethrowing,
            // because the caller never receives an object to dispose.
            StopCapture();
            stop.Dispose();
            throw;
        }
    }
    public void Start() => worker = Task.Run(SendAsync);
    /// <summary>
    /// Invoked by the native queue once for each filled buffer.
    /// </summary>
    private void Receive(nint user, nint source, nint buffer, nint time, uint packets, nint descriptions)
    {
        if (stopped) return;
        try
        {
            var audio = Marshal.PtrToStructure<AudioBuffer>(buffer);
            // Size must be even and may not exceed either the reported capacity or the 1920-byte
            // allocation, so the copy below never reads past the buffer or splits a sample.
            if (audio.Size > audio.Capacity || (audio.Size % 2) != 0
                || audio.Size > 1920) throw new InvalidDataException();
            if (audio.Size > 0 && (rawInput is not null || session.Voice.Allows(grant.Generation)))
            {
                var samples = new short[audio.Size / 2];
                Marshal.Copy(audio.Data, samples, 0, samples.Length);
                frames.Writer.TryWrite(samples);
            }
            // Returns the buffer to the queue for reuse. After stop it is not returned, which lets
            // the queue drain.
            if (!stopped) Check(AudioQueueEnqueueBuffer(source, buffer, 0, 0));
        }
        catch
        {
            // Any failure completes the channel with an error. The worker then sees that error in
            // ReadSamplesAsync, stops, and raises Error.
            frames.Writer.TryComplete(new IOException("마이크 입력 중단"));
        }
    }
    private async Task SendAsync()
    {
        try
        {
            // Raw mode forwards each block as captured, of whatever length, without framing or
            // encoding.
            if (rawInput is not null)
            {
                while (!stop.IsCancellationRequested) rawInput(await ReadSamplesAsync());
                return;
            }
            using var encoder = new MicrophoneEncoder();
            // Blocks of any size are gathered into fixed 960-sample frames, and count carries a
            // partial frame across blocks. For example, two 600-sample blocks complete one frame
            // after 360 samples of the second block and leave 240 pending.
            var frame = new short[960];
            var count = 0;
            while (!stop.IsCancellationRequested)
            {
                foreach (var sample in await ReadSamplesAsync())
                {
                    frame[count++] = sample;
                    if (count != frame.Length) continue;
                    // Losing voice permission ends the worker quietly, without raising Error.
                    if (!session.Voice.Allows(grant.Generation)) return;
                    level.Apply(frame);
                    // The grant's slot is narrowed to ushort for the encoder, and the grant's
                    // generation is sent along with the encoded packet.
                    await session.SendMicrophoneAsync(encoder.Encode(frame, (ushort)grant.Slot), grant.Generation, stop.Token);
                    count = 0;
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch
        {
            // Timeouts, channel errors from Receive and send failures all end up here.
            // Cancellation caused by disposal is filtered out by the clause above.
            Error?.Invoke("마이크 입력 또는 송출이 중단되었습니다. 장치와 연결을 확인하세요.");
        }
    }
    /// <summary>
    /// Waits at most 5 seconds for the next block. A device that stops delivering therefore causes
    /// a TimeoutException, which ends the worker and raises Error.
    /// </summary>
    private Task<short[]> ReadSamplesAsync() =>
        frames.Reader.ReadAsync(stop.Token).AsTask().WaitAsync(TimeSpan.FromSeconds(5), stop.Token);
    /// <summary>
    /// Used by both the constructor's failure path and DisposeAsync. Zeroing queue makes a second
    /// call skip the native stop and dispose.
    /// </summary>
    private void StopCapture()
    {
        stopped = true;
        stop.Cancel();
        frames.Writer.TryComplete();
        if (queue != 0)
        {
            AudioQueueStop(queue, true);
            AudioQueueDispose(queue, true);
            queue = 0;
        }
        // Keeps the delegate reachable until the native queue holding its function pointer has
        // been disposed above.
        GC.KeepAlive(callback);
    }
    public async ValueTask DisposeAsync()
    {
        StopCapture();
        // The worker may be null if Start was never called. It is awaited before stop is disposed
        // because it still reads stop.Token while finishing.
        if (worker is not null) await worker;
        stop.Dispose();
    }
    private static void Check(int result)
    {
        // Any nonzero status from the native queue calls is treated as a failure to open the
        // device.
        if (result != 0) throw new InvalidOperationException("마이크 장치를 열지 못했습니다.");
    }
}
/// <summary>
/// Requests microphone access from the OS. While a request is in flight, every caller receives the
/// same task, which a native completion block resolves through Complete.
/// </summary>
internal static class MacMicrophonePermission
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Completion(nint block, byte allowed);
    /// <summary>
    /// Hand-built Objective-C block layout, so a managed delegate can be passed where the API
    /// expects a completion-handler block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Block
    {
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public nint Descriptor;
    }
    private static readonly object gate = new();
    /// <summary>
    /// Static, so the delegate whose function pointer is stored in the native block stays reachable
    /// for the life of the process.
    /// </summary>
    private static readonly Completion callback = Complete;
    private static TaskCompletionSource<bool>? pending;
    /// <summary>
    /// Built on the first request that needs it and reused by later requests.
    /// </summary>
    private static nint block;
    [DllImport(ObjC)] private static extern nint objc_getClass(string name);
    [DllImport(ObjC)] private static extern nint sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint String(nint target, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Status(nint target, nint selector, nint media);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void Request(nint target, nint selector, nint media, nint completion);
    public static Task<bool> RequestAsync()
    {
        if (!OperatingSystem.IsMacOS()) return Task.FromResult(false);
        lock (gate)
        {
            NativeLibrary.Load("/System/Library/Frameworks/AVFoundation.framework/AVFoundation");
            var avCapture = objc_getClass("AVCaptureDevice"); var audioMedia = String(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), "soun");
            var status = Status(avCapture, sel_registerName("authorizationStatusForMediaType:"), audioMedia);
            // A nonzero status resolves immediately, with true only for status 3. Zero falls
            // through to a native request.
            if (status != 0) return Task.FromResult(status == 3);
            // A request already in flight is joined instead of starting a second one.
            if (pending is not null) return pending.Task;
            // Running continuations asynchronously keeps awaiting code from running inside
            // Complete while it holds gate.
            pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
            if (block == 0)
            {
                // The descriptor holds a zero word followed by the block's size.
                var descriptor = Marshal.AllocHGlobal(2 * nint.Size);
                Marshal.WriteIntPtr(descriptor, 0);
                Marshal.WriteIntPtr(descriptor, nint.Size, Marshal.SizeOf<Block>());
                var global = NativeLibrary.GetExport(NativeLibrary.Load("/usr/lib/libSystem.B.dylib"), "_NSConcreteGlobalBlock");
                // Isa points at the exported global block symbol and Invoke at the static
                // delegate, so the block carries no captured state.
                var value = new Block { Isa = global, Flags = 1 << 28, Invoke = Marshal.GetFunctionPointerForDelegate(callback), Descriptor = descriptor };
                block = Marshal.AllocHGlobal(Marshal.SizeOf<Block>()); Marshal.StructureToPtr(value, block, false);
            }
            // The task is taken before the call because Complete may clear pending before Request
            // returns.
            var result = pending.Task;
            // If the message send throws, pending is reset so the next call can try again.
            try { Request(avCapture, sel_registerName("requestAccessForMediaType:completionHandler:"), audioMedia, block); }
            catch { pending = null; throw; }
            return result;
        }
    }
    /// <summary>
    /// Called from the native completion handler. It resolves the shared task with the user's
    /// answer and clears pending, so a later call checks the status again.
    /// </summary>
    private static void Complete(nint ignored, byte allowed) { lock (gate) { pending?.TrySetResult(allowed != 0); pending = null; } }
}
