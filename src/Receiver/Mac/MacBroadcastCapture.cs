/*
 * Captures one macOS display through ScreenCaptureKit, driven by raw Objective-C runtime calls,
 * and keeps the latest BGRA frame so callers can crop it. StartAsync gets a filter, checks that
 * the display size still matches the selection, then configures and starts a stream whose output
 * and delegate is a runtime-registered NSObject subclass. Native callbacks find their instance
 * through a static map keyed by that sink pointer. Screen samples replace a retained latest image
 * under a lock and bump a revision counter, and optional system-audio samples go to the shared
 * mixer. Crop copies a sub-rectangle on demand, and DisposeAsync stops the stream and frees the
 * native objects.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using LansaLin.Broadcast.Media;
using LansaLin.Broadcast.Region;

namespace LansaLin.Receiver.Mac;

internal sealed class MacBroadcastCapture : IAsyncDisposable
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string System = "/usr/lib/libSystem.B.dylib";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string CoreMedia = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    private const string CoreVideo = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
    private const uint Bgra = 0x42475241; // kCVPixelFormatType_32BGRA
    /// <summary>
    /// Maps each sink object pointer to its owner. The native callbacks only receive the sink as
    /// self, so this is how they get back to the managed instance.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, MacBroadcastCapture> Streams = new();
    /// <summary>
    /// Kept in static fields so the delegates stay reachable for as long as native code holds the
    /// function pointers made from them in RegisterSink.
    /// </summary>
    private static readonly SampleCallback OnSample = Receive;
    private static readonly StopCallback OnStop = Failed;
    /// <summary>
    /// Lazy makes RegisterSink run once per process, so every capture instance shares one runtime
    /// class.
    /// </summary>
    private static readonly Lazy<nint> SinkClass = new(RegisterSink);
    /// <summary>
    /// Completed by the first accepted screen frame. Continuations run asynchronously so that
    /// awaiting code never runs on the native callback queue.
    /// </summary>
    private readonly TaskCompletionSource first = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds a message for the first failure only, because later TrySetResult calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource<string> failure = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object imageGate = new();
    private readonly RegionWindow.Selection selection;
    private readonly BroadcastPcmMixer mixer;
    /// <summary>
    /// lastImage is a retained pixel buffer owned by this instance and guarded by imageGate.
    /// stream, sink and queue are native handles released in StopAndReleaseAsync.
    /// </summary>
    private nint lastImage, stream, sink, queue;
    /// <summary>
    /// Increments once per stored screen frame, so Crop can tell whether a caller has already seen
    /// the current image.
    /// </summary>
    private long imageRevision;
    private Task? nativeStart;
    /// <summary>
    /// 0 while live and 1 after DisposeAsync. It is swapped atomically so disposal runs once.
    /// </summary>
    private int disposed;

    internal RegionWindow.Selection Selection => selection;
    /// <summary>
    /// Compares only the display, so a selection with a different area on the same display still
    /// matches.
    /// </summary>
    public bool Matches(RegionWindow.Selection area) => area.Display == selection.Display;
    public Task FirstFrame => first.Task;
    public Task<string> Failure => failure.Task;

    private MacBroadcastCapture(RegionWindow.Selection selection, BroadcastPcmMixer mixer)
    {
        this.selection = selection;
        this.mixer = mixer;
    }

    /// <summary>
    /// Caller cancellation and a 15-second limit both cancel through the linked token. On any
    /// failure after the filter arrives, the half-built capture is disposed before the exception is
    /// rethrown.
    /// </summary>
    public static async Task<MacBroadcastCapture> StartAsync(RegionWindow.Selection selection, BroadcastPcmMixer mixer, bool systemAudio, CancellationToken cancellation)
    {
        var capture = new MacBroadcastCapture(selection, mixer);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var filterRequest = ScreenCapture.CreateFilterAsync(selection.Display.Id);
        nint filter;
        try { filter = await filterRequest.WaitAsync(timeout.Token); }
        catch { _ = ReleaseFilterWhenReady(filterRequest); throw; }
        try
        {
            var current = ScreenCapture.Describe(selection.Display.Id);
            // Stops early when the live display size no longer equals the size the selection was
            // made at. Crop offsets and the per-frame size check in CopyScreen both rely on the
            // two being equal.
            if (current.Width != selection.Width || current.Height != selection.Height)
                throw new IOException("디스플레이 해상도가 바뀌었습니다. 공유 영역을 다시 선택하세요.");
            using (ObjectiveC.Pool())
                capture.Open(filter, systemAudio);
            // Start succeeds only once the native start completion reports back. A timeout here
            // falls into the catch, which disposes the capture.
            await capture.nativeStart!.WaitAsync(timeout.Token);
            return capture;
        }
        catch { await capture.DisposeAsync(); throw; }
        finally { ObjectiveC.Release(filter); }
    }

    private static async Task ReleaseFilterWhenReady(Task<nint> request)
    {
        try { ObjectiveC.Release(await request.ConfigureAwait(false)); }
        catch { }
    }

    /// <summary>
    /// Builds the stream configuration, creates the sink and a serial dispatch queue, and registers
    /// the sink in Streams before adding outputs so the first callback can find it. It ends by
    /// issuing the asynchronous start, which StartAsync awaits.
    /// </summary>
    private void Open(nint filter, bool systemAudio)
    {
        if (filter == nint.Zero) throw new IOException("공유 화면 필터를 만들지 못했습니다.");
        var config = ObjectiveC.New("SCStreamConfiguration");
        try
        {
            if (config == nint.Zero) throw new IOException("공유 화면 구성을 만들지 못했습니다.");
            ObjectiveC.SetSize(config, ObjectiveC.Selector("setWidth:"), (nuint)selection.Width);
            ObjectiveC.SetSize(config, ObjectiveC.Selector("setHeight:"), (nuint)selection.Height);
            ObjectiveC.SetSize(config, ObjectiveC.Selector("setQueueDepth:"), 3);
            SetPixelFormat(config, ObjectiveC.Selector("setPixelFormat:"), Bgra);
            // Value 1 with scale 12 is a CMTime of 1/12 second, so frames arrive at most about 12
            // times per second.
            SetInterval(config, ObjectiveC.Selector("setMinimumFrameInterval:"), new(1, 12));
            SetBool(config, ObjectiveC.Selector("setCapturesAudio:"), systemAudio ? (byte)1 : (byte)0);
            if (systemAudio)
            {
                // Audio is requested at the mixer's sample rate in mono, and this process's own
                // sound is excluded from it.
                ObjectiveC.SetSize(config, ObjectiveC.Selector("setSampleRate:"), BroadcastPcmMixer.SampleRate);
                ObjectiveC.SetSize(config, ObjectiveC.Selector("setChannelCount:"), 1);
                SetBool(config, ObjectiveC.Selector("setExcludesCurrentProcessAudio:"), 1);
            }
            sink = ObjectiveC.Send(SinkClass.Value, ObjectiveC.Selector("new"));
            queue = dispatch_queue_create("kr.co.lansalin2027.capture", nint.Zero);
            if (sink == nint.Zero || queue == nint.Zero) throw new IOException("공유 화면 출력 장치를 만들지 못했습니다.");
            var allocated = ObjectiveC.Send(ObjectiveC.Class("SCStream"), ObjectiveC.Selector("alloc"));
            stream = ObjectiveC.InitFilter(allocated, ObjectiveC.Selector("initWithFilter:configuration:delegate:"), filter, config, sink);
            if (stream == nint.Zero) throw new IOException("공유 화면 스트림을 만들지 못했습니다.");
            Streams[sink] = this;
            var addSelector = ObjectiveC.Selector("addStreamOutput:type:sampleHandlerQueue:error:");
            // Output type 0 is the screen output, whose samples Receive routes to CopyScreen. Both
            // outputs share one queue, so callbacks for this stream never run at the same time.
            var added = AddOutput(stream, addSelector, sink, 0, queue, out _);
            // && binds tighter than ||, so the audio output is added and checked only when
            // systemAudio is true.
            if (added == 0 || systemAudio && AddOutput(stream, addSelector, sink, 1, queue, out _) == 0)
                throw new IOException("화면 또는 시스템 소리 입력을 연결하지 못했습니다.");
            nativeStart = ObjectiveC.CallStatusAsync(block => SendBlock(stream, ObjectiveC.Selector("startCaptureWithCompletionHandler:"), block));
        }
        finally { ObjectiveC.Release(config); }
    }

    private static nint RegisterSink()
    {
        // The type strings follow the Objective-C encoding: void return, self, selector, two
        // objects, and for the sample callback a trailing 64-bit integer that carries the output
        // type.
        var cls = objc_allocateClassPair(ObjectiveC.Class("NSObject"), "LansaLinBroadcastStreamSink", 0);
        if (cls == nint.Zero || class_addProtocol(cls, objc_getProtocol("SCStreamOutput")) == 0
            || class_addProtocol(cls, objc_getProtocol("SCStreamDelegate")) == 0
            || class_addMethod(cls, ObjectiveC.Selector("stream:didOutputSampleBuffer:ofType:"), Marshal.GetFunctionPointerForDelegate(OnSample), "v@:@@q") == 0
            || class_addMethod(cls, ObjectiveC.Selector("stream:didStopWithError:"), Marshal.GetFunctionPointerForDelegate(OnStop), "v@:@@") == 0)
            throw new IOException("macOS 화면 출력 콜백을 등록하지 못했습니다.");
        objc_registerClassPair(cls);
        return cls;
    }

    /// <summary>
    /// Runs on the dispatch queue for every sample. Unknown instances, disposed captures and
    /// buffers that are invalid or not ready are dropped silently. Processing errors become a
    /// failure message instead of an exception escaping into native code.
    /// </summary>
    private static void Receive(nint self, nint selector, nint source, nint sample, nint type)
    {
        if (!Streams.TryGetValue(self, out var capture) || Volatile.Read(ref capture.disposed) != 0) return;
        if (CMSampleBufferIsValid(sample) == 0 || CMSampleBufferDataIsReady(sample) == 0) return;
        try
        {
            if (type == 0) capture.CopyScreen(sample);
            // Type 1 is the audio output added in Open.
            if (type == 1) MacSystemAudio.CopyToMixer(sample, capture.mixer);
        }
        catch (Exception error) when (error is IOException or InvalidDataException)
        {
            capture.failure.TrySetResult(type == 1 ? $"시스템 소리: {error.Message} 시스템 소리를 끄고 방송을 다시 시작할 수 있습니다." : $"화면 캡처: {error.Message}");
        }
        catch (Exception error)
        {
            capture.failure.TrySetResult(type == 1
                ? $"시스템 소리를 처리하지 못했습니다 ({error.GetType().Name}). 시스템 소리를 끄고 다시 시작하세요."
                : $"화면을 처리하지 못했습니다 ({error.GetType().Name}).");
        }
    }

    /// <summary>
    /// Native delegate callback for a stopped stream. It reports failure even after disposal has
    /// begun, although TrySetResult keeps only the first message.
    /// </summary>
    private static void Failed(nint self, nint selector, nint source, nint error)
    {
        if (Streams.TryGetValue(self, out var capture))
            capture.failure.TrySetResult("macOS 화면 공유가 종료되었습니다. 디스플레이와 권한을 확인해 주세요.");
    }

    /// <summary>
    /// Rejects frames whose size or pixel format differs from what Open asked for, and throws so
    /// that Receive reports it. Zero-sized or imageless samples are just skipped.
    /// </summary>
    private void CopyScreen(nint sample)
    {
        var image = CMSampleBufferGetImageBuffer(sample);
        if (image == nint.Zero) return;
        var width = CVPixelBufferGetWidth(image);
        var height = CVPixelBufferGetHeight(image);
        if (width == 0 || height == 0) return;
        if ((nint)width != selection.Width || (nint)height != selection.Height)
            throw new InvalidDataException($"미리보기는 {selection.Width}×{selection.Height}, 실시간 화면은 {width}×{height}입니다. 공유 영역을 다시 선택하세요.");
        var format = CVPixelBufferGetPixelFormatType(image);
        if (format != Bgra)
            throw new InvalidDataException($"지원하지 않는 화면 픽셀 형식입니다 (0x{format:X8}).");
        lock (imageGate)
        {
            // Checked again under the lock because DisposeAsync clears lastImage under the same
            // lock. Without this check, a frame arriving during disposal would be retained and
            // never released.
            if (disposed != 0) return;
            // The new image is retained before the old one is released, so lastImage always points
            // at a live buffer.
            var retained = CFRetain(image);
            var previous = lastImage;
            lastImage = retained;
            if (previous != nint.Zero) CFRelease(previous);
            imageRevision++;
            first.TrySetResult();
        }
    }

    /// <summary>
    /// Returns null when there is no image, the region is on another display, or nothing new has
    /// arrived. For example, a caller holding revision 0 gets a frame once imageRevision is 1, and
    /// its revision becomes 1; the next call returns null until another frame is stored.
    /// </summary>
    public BgraFrame? Crop(RegionWindow.Selection region, ref long revision)
    {
        nint image;
        lock (imageGate)
        {
            if (lastImage == nint.Zero || !Matches(region) || revision == imageRevision) return null;
            // An extra retain lets the copy run outside the lock while CopyScreen may replace and
            // release lastImage.
            image = CFRetain(lastImage);
            revision = imageRevision;
        }
        try { return CopyRegion(image, region.Area); }
        finally { CFRelease(image); }
    }

    /// <summary>
    /// The buffer is locked read-only, with the same flag passed to unlock. Rows are copied one at
    /// a time because the source stride can exceed width × 4, while the output is tightly packed.
    /// </summary>
    private BgraFrame CopyRegion(nint image, PixelRegion area)
    {
        if (CVPixelBufferLockBaseAddress(image, 1) != 0)
            throw new IOException("화면 버퍼를 읽지 못했습니다.");
        try
        {
            var rowBytes = checked((int)CVPixelBufferGetBytesPerRow(image));
            var address = CVPixelBufferGetBaseAddress(image);
            if (address == nint.Zero || rowBytes < selection.Width * 4)
                throw new InvalidDataException("화면 버퍼가 잘렸습니다.");
            var rowSize = checked(area.Width * 4);
            var buffer = new byte[checked(rowSize * area.Height)];
            for (var row = 0; row < area.Height; row++)
                Marshal.Copy(address + checked((row + area.Y) * rowBytes + area.X * 4), buffer, row * rowSize, rowSize);
            return new BgraFrame(area.Width, area.Height, rowSize, buffer);
        }
        finally { CVPixelBufferUnlockBaseAddress(image, 1); }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Removed first so that callbacks still queued stop finding this instance.
        Streams.TryRemove(sink, out _);
        lock (imageGate)
        {
            if (lastImage != nint.Zero) CFRelease(lastImage);
            lastImage = nint.Zero;
        }
        // Waits at most 4 seconds. If stopping hangs, disposal returns anyway, and the native
        // release still runs whenever StopAndReleaseAsync finishes.
        await Task.WhenAny(StopAndReleaseAsync(), Task.Delay(TimeSpan.FromSeconds(4)));
    }

    private async Task StopAndReleaseAsync()
    {
        try
        {
            // Stop is sent only after the start completion has finished. If start faulted, the
            // await throws, stop is skipped, and the finally block still releases the handles.
            if (nativeStart is not null)
            {
                await nativeStart.ConfigureAwait(false);
                Task stop;
                using (ObjectiveC.Pool())
                    stop = ObjectiveC.CallStatusAsync(block
                        => SendBlock(stream, ObjectiveC.Selector("stopCaptureWithCompletionHandler:"), block));
                await stop.ConfigureAwait(false);
            }
        }
        catch { }
        finally
        {
            ObjectiveC.Release(stream);
            ObjectiveC.Release(sink);
            if (queue != nint.Zero) dispatch_release(queue);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct MediaTime(long Value, int Scale, uint Flags = 1, long Epoch = 0);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SampleCallback(nint self, nint selector, nint stream, nint sample, nint type);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void StopCallback(nint self, nint selector, nint stream, nint error);
    [DllImport(CoreFoundation)] private static extern nint CFRetain(nint item);
    [DllImport(CoreFoundation)] private static extern void CFRelease(nint item);
    [DllImport(ObjC)] private static extern nint objc_allocateClassPair(nint parent, string name, nuint extraBytes);
    [DllImport(ObjC)] private static extern void objc_registerClassPair(nint cls);
    [DllImport(ObjC)] private static extern nint objc_getProtocol(string name);
    [DllImport(ObjC)] private static extern byte class_addProtocol(nint cls, nint protocol);
    [DllImport(ObjC)] private static extern byte class_addMethod(nint cls, nint selector, nint implementation, string types);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SetPixelFormat(nint item, nint selector, uint value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SetInterval(nint item, nint selector, MediaTime value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SetBool(nint item, nint selector, byte value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SendBlock(nint item, nint selector, nint block);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern byte AddOutput(nint item, nint selector, nint output, nint type, nint queue, out nint error);
    [DllImport(System)] private static extern nint dispatch_queue_create(string label, nint attr);
    [DllImport(System)] private static extern void dispatch_release(nint queue);
    [DllImport(CoreMedia)] private static extern byte CMSampleBufferIsValid(nint sample);
    [DllImport(CoreMedia)] private static extern byte CMSampleBufferDataIsReady(nint sample);
    [DllImport(CoreMedia)] private static extern nint CMSampleBufferGetImageBuffer(nint sample);
    [DllImport(CoreVideo)] private static extern int CVPixelBufferLockBaseAddress(nint pixelBuffer, ulong flags);
    [DllImport(CoreVideo)] private static extern int CVPixelBufferUnlockBaseAddress(nint pixelBuffer, ulong flags);
    [DllImport(CoreVideo)] private static extern nuint CVPixelBufferGetWidth(nint pixelBuffer);
    [DllImport(CoreVideo)] private static extern nuint CVPixelBufferGetHeight(nint pixelBuffer);
    [DllImport(CoreVideo)] private static extern uint CVPixelBufferGetPixelFormatType(nint pixelBuffer);
    [DllImport(CoreVideo)] private static extern nint CVPixelBufferGetBaseAddress(nint pixelBuffer);
    [DllImport(CoreVideo)] private static extern nuint CVPixelBufferGetBytesPerRow(nint pixelBuffer);
}
