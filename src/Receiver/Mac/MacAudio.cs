/*
 * Lists Core Audio devices that have input or output streams, and plays mono 16-bit PCM from a
 * PcmMixer through an AudioToolbox output queue. MacAudioDevices.Read asks the system for every
 * device ID, reads each device's UID and name as CFStrings, and sorts the device by stream
 * direction. A UID from that list can be handed to MacAudioOutput, whose constructor passes it to
 * Select on the new queue before any buffer is queued. MacAudioOutput primes four buffers by
 * calling its own Fill, then starts the queue. After that the queue calls Fill as buffers come
 * back, until an error or Dispose sets the shared stopped flag.
 */
using System.Runtime.InteropServices;

namespace LansaLin.Receiver.Mac;

internal sealed record MacAudioDevice(string Uid, string Name)
{
    /// <summary>
    /// ToString yields only the display name; Select needs the Uid.
    /// </summary>
    public override string ToString() => Name;
}

internal static class MacAudioDevices
{
    private const string Audio =
        "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    private const string Toolbox =
        "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";
    private const string Foundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Raw numeric codes passed to the Core Audio and Core Foundation calls below; Utf8 is the
    /// encoding argument to both CFString calls.
    /// </summary>
    private const uint Utf8 = 134217984;
    private const uint Global = 1735159650;
    private const uint StreamList = 1937009955;
    private const uint DeviceList = 1684370979;
    private const uint DeviceUid = 1969841184;
    private const uint Name = 1819173229;
    private const uint Input = 0x696E7074;
    private const uint Output = 0x6F757470;

    [DllImport(Audio)]
    private static extern int AudioObjectGetPropertyDataSize(
        uint id, ref Address address, uint qualifierSize, nint qualifier,
        out uint size);

    [DllImport(Audio)]
    private static extern unsafe int AudioObjectGetPropertyData(
        uint id, ref Address address, uint qualifierSize, nint qualifier,
        ref uint size, void* data);

    [DllImport(Toolbox)] private static extern int AudioQueueSetProperty(
        nint queue, uint id, ref nint value, uint size);

    [DllImport(Foundation)] private static extern nint CFStringCreateWithCString(
        nint allocator,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value, uint encoding);

    [DllImport(Foundation)] private static extern nint CFStringGetLength(
        nint value);

    [DllImport(Foundation)] private static extern unsafe byte CFStringGetCString(
        nint value, byte* buffer, nint size, uint encoding);

    [DllImport(Foundation)] private static extern void CFRelease(nint value);

    /// <summary>
    /// True only when the size query returns status zero and reports at least four bytes, meaning
    /// the stream list for that scope has at least one entry; any other result counts as no
    /// streams.
    /// </summary>
    private static bool HasStreams(uint device, uint scope)
    {
        Address address = new(StreamList, scope, 0);
        return AudioObjectGetPropertyDataSize(device, ref address, 0,
            nint.Zero, out var size) == 0 && size >= 4;
    }

    /// <summary>
    /// Reads a pointer-sized property value holding a CFString reference and copies it out as
    /// UTF-8. A failed query or a null reference returns null, and every non-null reference is
    /// released in the finally block.
    /// </summary>
    private static unsafe string? ReadString(uint device, uint selector)
    {
        Address address = new(selector, Global, 0);
        var size = (uint)nint.Size;
        var value = nint.Zero;
        if (AudioObjectGetPropertyData(device, ref address, 0, nint.Zero,
                ref size, &value) != 0 || value == nint.Zero)
        {
            return null;
        }
        try
        {
            var length = CFStringGetLength(value);
            // Lengths outside 0..4096 are refused rather than allocated for.
            if (length is < 0 or > 4096)
            {
                return null;
            }
            // CFStringGetLength counts UTF-16 units, and each needs at most three UTF-8 bytes,
            // plus one for the terminator: a 10-unit name gets 31 bytes, and the 4096 limit gives
            // 12289.
            var bytes = new byte[checked((int)length * 3 + 1)];
            fixed (byte* buffer = bytes)
            {
                // A zero return means the conversion failed and yields null; otherwise the bytes
                // up to the terminator become the string.
                return CFStringGetCString(value, buffer, bytes.Length, Utf8) != 0
                    ? Marshal.PtrToStringUTF8((nint)buffer) : null;
            }
        }
        finally
        {
            CFRelease(value);
        }
    }

    /// <summary>
    /// Inputs first, outputs second. A device with streams both ways is in both lists; one whose
    /// UID or name cannot be read is left out.
    /// </summary>
    internal static unsafe (List<MacAudioDevice>, List<MacAudioDevice>) Read()
    {
        Address address = new(DeviceList, Global, 0);
        // The first call learns how many bytes the ID list needs; any nonzero status throws
        // IOException through Check.
        Check(AudioObjectGetPropertyDataSize(1, ref address, 0, nint.Zero, out var size));
        var ids = new uint[size / sizeof(uint)];
        fixed (uint* data = ids)
        {
            // The data call rewrites size to the bytes actually written, which can be fewer than
            // the buffer holds.
            Check(AudioObjectGetPropertyData(1, ref address, 0, nint.Zero, ref size, data));
        }
        List<MacAudioDevice> inputs = [], outputs = [];
        // Only the IDs written by the second call are walked: a size of 12 means three devices.
        foreach (var id in ids.AsSpan(0, (int)(size / sizeof(uint))))
        {
            if (ReadString(id, DeviceUid) is not { } uid || ReadString(id, Name) is not { } name)
            {
                continue;
            }
            if (HasStreams(id, Input)) inputs.Add(new(uid, name));
            if (HasStreams(id, Output)) outputs.Add(new(uid, name));
        }
        return (inputs, outputs);
    }

    /// <summary>
    /// Points the queue at the device with the given UID; a null UID returns at once and leaves the
    /// queue on the device it was created with. The UID is wrapped in a temporary CFString that is
    /// released whether or not setting the property succeeds. A failed string creation or a nonzero
    /// status throws IOException.
    /// </summary>
    internal static void Select(nint queue, string? uid)
    {
        if (uid is null)
        {
            return;
        }
        var device = CFStringCreateWithCString(nint.Zero, uid, Utf8);
        if (device == nint.Zero)
        {
            throw new IOException("오디오 장치를 지정할 수 없습니다.");
        }
        try
        {
            Check(AudioQueueSetProperty(queue, 1634820964, ref device,
                (uint)nint.Size));
        }
        finally
        {
            CFRelease(device);
        }
    }

    private static void Check(int status)
    {
        if (status != 0)
        {
            throw new IOException(
                $"선택한 오디오 장치를 사용할 수 없습니다. 코드 {status}");
        }
    }

    /// <summary>
    /// Passed by ref to the property calls so its three fields reach native code in declaration
    /// order; every caller here uses element 0.
    /// </summary>
    private struct Address(uint selector, uint scope, uint element)
    {
        public uint Selector = selector, Scope = scope, Element = element;
    }
}

/// <summary>
/// Owns one output queue from construction to Dispose; the handle is zeroed once disposed, so a
/// second Dispose returns early and SetVolume does nothing.
/// </summary>
internal sealed class MacAudioOutput : IDisposable
{
    private const string Framework =
        "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void OutputCallback(
        nint userData, nint audioQueue, nint buffer);

    /// <summary>
    /// Laid out sequentially to match the native format description passed by ref to
    /// AudioQueueNewOutput.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioFormat
    {
        public double SampleRate;
        public uint FormatId, Flags, BytesPerPacket, FramesPerPacket,
            BytesPerFrame, Channels, Bits, Reserved;
    }

    /// <summary>
    /// Mirrors the native buffer header so Fill can read Data and write back Size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioBuffer
    {
        public uint Capacity;
        public nint Data;
        public uint Size;
        public nint UserData;
        public uint PacketCapacity;
        public nint PacketDescriptions;
        public uint PacketCount;
    }

    [DllImport(Framework)] private static extern int AudioQueueNewOutput(
        ref AudioFormat format, OutputCallback callback, nint user,
        nint runLoop, nint mode, uint flags, out nint queue);

    [DllImport(Framework)] private static extern int AudioQueueAllocateBuffer(
        nint queue, uint bytes, out nint buffer);

    [DllImport(Framework)] private static extern int AudioQueueEnqueueBuffer(
        nint queue, nint buffer, uint packetCount, nint descriptions);

    [DllImport(Framework)] private static extern int AudioQueueStart(
        nint queue, nint time);

    [DllImport(Framework)] private static extern int AudioQueueSetParameter(
        nint queue, uint parameter, float value);

    [DllImport(Framework)] private static extern int AudioQueueStop(
        nint queue, [MarshalAs(UnmanagedType.I1)] bool immediately);

    [DllImport(Framework)] private static extern int AudioQueueDispose(
        nint queue, [MarshalAs(UnmanagedType.I1)] bool immediately);

    private readonly PcmMixer mixer;
    /// <summary>
    /// Held in a field so the delegate handed to native code stays reachable for the queue's whole
    /// life; Dispose ends with GC.KeepAlive on it.
    /// </summary>
    private readonly OutputCallback callback;
    private nint queue;
    /// <summary>
    /// Volatile because Fill's catch and Dispose write it while other threads read it; nothing sets
    /// it back to false.
    /// </summary>
    private volatile bool stopped;

    public MacAudioOutput(PcmMixer mixer, string? deviceUid = null)
    {
        this.mixer = mixer;
        callback = new OutputCallback(Fill);
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException();
        }
        // One channel of 16-bit samples, two bytes per frame, one frame per packet, at the client
        // sample rate.
        AudioFormat format = new()
        {
            SampleRate = CLIENT_AUDIO_CONST.SAMPLE_RATE, FormatId = 0x6C70636D, Flags = 12,
            BytesPerPacket = 2, FramesPerPacket = 1, BytesPerFrame = 2,
            Channels = 1, Bits = 16
        };
        Check(AudioQueueNewOutput(ref format, callback, nint.Zero,
            nint.Zero, nint.Zero, 0, out queue));
        try
        {
            MacAudioDevices.Select(queue, deviceUid);
            // Four buffers are filled and enqueued by calling Fill directly, so the queue already
            // holds data when it starts.
            for (var index = 0; index < 4; index++)
            {
                // 1920 bytes holds 960 two-byte samples, the count Fill asks the mixer for.
                Check(AudioQueueAllocateBuffer(queue, 1920, out var buffer));
                Fill(nint.Zero, queue, buffer);
            }
            // A failed fill has no Error subscriber yet, so it fails the construction instead.
            if (stopped) throw new InvalidOperationException("오디오 출력을 시작하지 못했습니다.");
            Check(AudioQueueStart(queue, nint.Zero));
        }
        catch
        {
            // Stops and disposes the queue created above before the exception is rethrown.
            Dispose();
            throw;
        }
    }

    public event Action<string>? Error;

    public void SetVolume(double volume)
    {
        if (!stopped && queue != nint.Zero)
        {
            // Volume is clamped to 0..1 first, so 1.5 becomes 1 and -0.2 becomes 0; a nonzero
            // status throws InvalidOperationException.
            Check(AudioQueueSetParameter(queue, 1, (float)double.Clamp(volume, 0, 1)));
        }
    }

    /// <summary>
    /// Serves both priming and the queue's callbacks: it copies the mixer's next 960 samples into
    /// the buffer's data, records their byte size and enqueues the buffer again. Once stopped, it
    /// returns without enqueueing, so buffers are no longer refilled.
    /// </summary>
    private void Fill(nint user, nint audioQueue, nint buffer)
    {
        if (stopped)
        {
            return;
        }
        try
        {
            var info = Marshal.PtrToStructure<AudioBuffer>(buffer);
            var pcm = mixer.Read(960);
            Marshal.Copy(pcm, 0, info.Data, pcm.Length);
            // Size is in bytes, two per sample: 960 samples give 1920.
            info.Size = (uint)(pcm.Length * 2);
            // The header was copied into a managed struct, so the new Size must be written back
            // before enqueueing.
            Marshal.StructureToPtr(info, buffer, false);
            Check(AudioQueueEnqueueBuffer(audioQueue, buffer, 0, nint.Zero));
        }
        catch
        {
            stopped = true;
            Error?.Invoke("오디오 출력이 중단되었습니다. 강의에 다시 입장해 주세요.");
        }
    }

    public void Dispose()
    {
        // Set first so a callback arriving while the queue stops returns without enqueueing.
        stopped = true;
        if (queue == nint.Zero)
        {
            return;
        }
        // Both calls ask for immediate action, and their status codes are ignored.
        AudioQueueStop(queue, true);
        AudioQueueDispose(queue, true);
        queue = nint.Zero;
        GC.KeepAlive(callback);
    }

    private static void Check(int status)
    {
        if (status != 0)
        {
            throw new InvalidOperationException($"오디오 장치 오류: {status}");
        }
    }
}
