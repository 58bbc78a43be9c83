/*
 * Converts a CoreMedia sample buffer of system audio into interleaved 16-bit samples and passes
 * them to the broadcast mixer. CopyToMixer reads the stream description and rejects anything other
 * than the mixer's sample rate, mono or stereo, and either 32-bit float or 16-bit integer samples.
 * It then fetches the audio buffer list together with a retained block buffer, which is released
 * afterwards. Copy converts one native buffer, either writing all channels at once or filling
 * every second slot when stereo arrives as two separate buffers.
 */
using System.Runtime.InteropServices;
using LansaLin.Broadcast.Media;
namespace LansaLin.Receiver.Mac;
internal static class MacSystemAudio
{
    /// <summary>
    /// These layouts mirror the native stream description and buffer list. AudioBuffers has room
    /// for exactly two buffers, which matches the check on list.Count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioFormat { public double Rate; public uint Id, Flags, BytesPerPacket, FramesPerPacket, BytesPerFrame, Channels, Bits, Reserved; }
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioBuffer { public uint Channels, Bytes; public nint Data; }
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioBuffers { public uint Count; public AudioBuffer First, Second; }
    private const string Media = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    private const string Foundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    [DllImport(Media)]
    private static extern nint CMSampleBufferGetNumSamples(nint sample);
    [DllImport(Media)]
    private static extern nint CMSampleBufferGetFormatDescription(nint sample);
    [DllImport(Media)]
    private static extern nint CMAudioFormatDescriptionGetStreamBasicDescription(nint description);
    [DllImport(Media)]
    private static extern int CMSampleBufferGetAudioBufferListWithRetainedBlockBuffer(
        nint sample,
        nint requiredSize,
        out AudioBuffers list,
        nuint size,
        nint structureAllocator,
        nint dataAllocator,
        uint flags,
        out nint retainedBuffer);
    [DllImport(Foundation)]
    private static extern void CFRelease(nint value);

    public static unsafe void CopyToMixer(nint sample, BroadcastPcmMixer mixer)
    {
        var count = CMSampleBufferGetNumSamples(sample);
        // An empty sample buffer is ignored rather than rejected.
        if (count <= 0) return;
        var descriptionRef = CMSampleBufferGetFormatDescription(sample);
        var basic = descriptionRef == 0 ? 0 : CMAudioFormatDescriptionGetStreamBasicDescription(descriptionRef);
        if (basic == 0) throw new InvalidDataException("시스템 소리 형식을 읽을 수 없습니다.");
        var format = Marshal.PtrToStructure<AudioFormat>(basic);
        // The lowest flag bit selects float or integer conversion in Copy.
        var floating = (format.Flags & 1) != 0;
        // At most 48,000 frames per call are accepted. Float input must be 32-bit; integer input
        // must be 16-bit with flag bit 4 set. Flag bit 2 must be clear in both cases.
        if (count > 48_000 || format.Rate != BroadcastPcmMixer.SampleRate || format.Id != 1819304813
            || format.Channels is < 1 or > 2 || (format.Flags & 2) != 0
            || (floating ? format.Bits != 32 : format.Bits != 16 || (format.Flags & 4) == 0))
            throw new InvalidDataException("시스템 소리 PCM 형식이 지원 범위를 벗어났습니다.");
        // Passing sizeof(AudioBuffers) tells the call that the list has room for only the two
        // buffers declared in the struct.
        var result = CMSampleBufferGetAudioBufferListWithRetainedBlockBuffer(
            sample, 0, out var list, (nuint)sizeof(AudioBuffers), 0, 0, 0, out var retained);
        try
        {
            var channels = (int)format.Channels; var frames = (int)count;
            var bytesPerSample = (int)format.Bits / 8;
            // The result check sits inside try, so a retained block buffer is released even when
            // the list is rejected.
            if (result != 0 || list.Count is < 1 or > 2) throw new InvalidDataException("시스템 소리 버퍼가 올바르지 않습니다.");
            var samples = new short[frames * channels];
            // A single buffer holds interleaved frames for every channel. Two buffers are accepted
            // only for stereo, one channel each, written at offsets 0 and 1.
            if (list.Count == 1)
                Copy(list.First, samples, frames, channels, 0, bytesPerSample, floating);
            else if (channels == 2)
            { Copy(list.First, samples, frames, 1, 0, bytesPerSample, floating); Copy(list.Second, samples, frames, 1, 1, bytesPerSample, floating); }
            else throw new InvalidDataException("시스템 소리 채널 정보가 올바르지 않습니다.");
            mixer.AddSystemAudio(samples, channels);
        }
        finally { if (retained != 0) CFRelease(retained); }
    }
    private static unsafe void Copy(AudioBuffer source, short[] destination, int frames, int channels, int offset, int bytes, bool floating)
    {
        var values = frames * channels;
        // Guarantees that the span below stays inside the native data. For example, 480 stereo
        // float frames in one buffer need at least 480 * 2 * 4 = 3840 bytes.
        if (source.Channels != channels || source.Bytes < values * bytes || source.Data == 0)
            throw new InvalidDataException("시스템 소리 버퍼가 잘렸습니다.");
        // Stride is 1 when one buffer fills the whole array and 2 when a single-channel buffer
        // fills half of a stereo array, so each value lands at offset + index * stride.
        var stride = destination.Length / values;
        if (floating)
        {
            var floats = new ReadOnlySpan<float>((void*)source.Data, values);
            for (var index = 0; index < values; index++)
            {
                // NaN and infinity become silence, and other values are clamped to [-1, 1].
                // Scaling 1.0 by 32768 gives 32768, which the outer clamp lowers to 32767.
                var value = float.IsFinite(floats[index]) ? Math.Clamp(floats[index], -1f, 1f) : 0;
                destination[offset + index * stride] = (short)Math.Clamp(MathF.Round(value * 32768), short.MinValue, short.MaxValue);
            }
        }
        else
        {
            var shorts = new ReadOnlySpan<short>((void*)source.Data, values);
            // Integer samples are copied unchanged into their strided slots.
            for (var index = 0; index < values; index++) destination[offset + index * stride] = shorts[index];
        }
    }
}
