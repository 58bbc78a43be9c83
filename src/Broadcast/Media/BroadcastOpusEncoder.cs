/*
 * Compresses 20 ms frames of mono 16-bit PCM with the native Opus library and wraps each result in
 * an audio media packet. The constructor creates one native encoder, which a SafeHandle owns.
 * Encode copies the input into a reusable buffer, encodes it into a scratch buffer, then writes
 * the header fields and Opus bytes after the 5-byte media header. One lock covers Encode and
 * Dispose, so a frame is never encoded while the handle is being released.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LansaLin.Broadcast.Media;

public sealed class BroadcastOpusEncoder : IDisposable
{
    const int AudioMode = 2049;

    readonly object gate = new();
    /// <summary>
    /// Owns the native encoder; ReleaseHandle destroys it once when the handle is disposed.
    /// </summary>
    readonly OpusHandle encoder;
    readonly short[] pcm = new short[BroadcastPcmMixer.SamplesPerFrame];
    /// <summary>
    /// Output capacity passed to opus_encode; Encode rejects any result outside 1..4000 bytes.
    /// </summary>
    readonly byte[] scratch = new byte[4000];
    public BroadcastOpusEncoder()
    {
        var pointer = opus_encoder_create(BroadcastPcmMixer.SampleRate, CLIENT_AUDIO_CONST.CHANNELS, AudioMode, out var error);
        encoder = new OpusHandle(pointer);
        // A zero or -1 pointer counts as invalid, and a nonzero error code also fails; the handle
        // is disposed before throwing so a half-created encoder is not left behind.
        if (encoder.IsInvalid || error != 0) {
            encoder.Dispose(); throw new InvalidOperationException($"강사 Opus 인코더 초기화에 실패했습니다. 코드 {error}");
        }
    }
    public byte[] Encode(ReadOnlySpan<short> mono, long timestampTicks)
    {
        if (mono.Length != BroadcastPcmMixer.SamplesPerFrame) throw new ArgumentException("PCM 입력은 20ms 프레임이어야 합니다.", nameof(mono));
        if (timestampTicks < 0) throw new ArgumentOutOfRangeException(nameof(timestampTicks));
        lock (gate) {
            // The closed check sits inside the lock so it cannot race with Dispose.
            ObjectDisposedException.ThrowIf(encoder.IsClosed, this);
            mono.CopyTo(pcm);
            int encodedLength = opus_encode(encoder, pcm, pcm.Length, scratch, scratch.Length);
            if (encodedLength <= 0 || encodedLength > scratch.Length) throw new InvalidOperationException($"강사 음성을 압축하지 못했습니다. 코드 {encodedLength}");
            // The payload is an 18-byte header plus the Opus data, so 120 encoded bytes give a
            // 138-byte payload and a 143-byte packet; span starts after the 5-byte media header.
            var result = MediaPackets.Allocate(MediaPackets.Audio, 2 + 2 + 2 + 8 + 4 + encodedLength); var span = result.AsSpan(5);
            BinaryPrimitives.WriteUInt16BigEndian(span, MediaPackets.TeacherCaster);
            BinaryPrimitives.WriteUInt16BigEndian(span[2..], 2);
            BinaryPrimitives.WriteUInt16BigEndian(span[4..], 1);
            BinaryPrimitives.WriteInt64BigEndian(span[6..], timestampTicks);
            // Every other field is big-endian, but the length is written little-endian.
            BinaryPrimitives.WriteInt32LittleEndian(span[14..], encodedLength);
            scratch.AsSpan(0, encodedLength).CopyTo(span[18..]); return result;
        }
    }
    public void Dispose() { lock (gate) encoder.Dispose(); }

    sealed class OpusHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Passing true makes the handle own the pointer, so ReleaseHandle runs on dispose or
        /// finalization.
        /// </summary>
        internal OpusHandle(nint pointer) : base(true)
        {
            SetHandle(pointer);
        }

        protected override bool ReleaseHandle()
        {
            opus_encoder_destroy(handle);
            return true;
        }
    }

    [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
    static extern nint opus_encoder_create(int rate, int channels, int application, out int error);

    [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
    static extern int opus_encode(OpusHandle encoder, short[] pcm, int frameSize, byte[] data, int capacity);

    [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
    static extern void opus_encoder_destroy(nint encoder);
}
