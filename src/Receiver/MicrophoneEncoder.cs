/*
 * Compresses microphone audio with one Opus encoder, which the constructor creates. Encode takes
 * exactly one 20 ms frame and builds a voice payload in the layout AudioDecoder.Receive reads:
 * slot, tag 2, codec 1, a DateTime tick stamp, and one length-prefixed Opus packet. After Dispose
 * frees the encoder, Encode throws ObjectDisposedException.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
namespace LansaLin.Receiver;

public sealed class MicrophoneEncoder : IDisposable
{
    private IntPtr encoder;
    public MicrophoneEncoder()
    {
        encoder = opus_encoder_create(CLIENT_AUDIO_CONST.SAMPLE_RATE, CLIENT_AUDIO_CONST.CHANNELS, 2048 /* OPUS_APPLICATION_VOIP */, out var error);
        if (error != 0 || encoder == IntPtr.Zero) throw new InvalidOperationException("마이크 인코더 초기화 실패");
    }

    public byte[] Encode(short[] samples, ushort slot)
    {
        // Slot 0 is refused, as is any slot at or beyond MAX_CASTER_COUNT.
        if (samples.Length != 20 * CLIENT_AUDIO_CONST.SAMPLE_RATE / 1000 || slot == 0 || slot >= GLOBAL_CONST.MAX_CASTER_COUNT) throw new ArgumentException("마이크 프레임이 잘못되었습니다.");
        ObjectDisposedException.ThrowIf(encoder == IntPtr.Zero, this);
        var buffer = new byte[4000];
        // A non-positive return is treated as failure, so an empty packet is never sent.
        var size = opus_encode(encoder, samples, 960, buffer, buffer.Length);
        if (size <= 0) throw new InvalidOperationException("마이크 음성 압축 실패");
        var opus = new byte[size + 4];
        // The 4-byte little-endian size prefix matches the chunk framing AudioDecoder parses, so a
        // single packet forms one chunk.
        BinaryPrimitives.WriteInt32LittleEndian(opus, size); buffer.AsSpan(0, size).CopyTo(opus.AsSpan(4));
        return new WireWriter().U16(slot).U16(2).U16(1).U64((ulong)DateTime.Now.Ticks).Bytes(opus).ToArray();
    }

    [DllImport("opus", CallingConvention=CallingConvention.Cdecl)] private static extern IntPtr opus_encoder_create(int rate, int channels, int application, out int error);
    [DllImport("opus", CallingConvention=CallingConvention.Cdecl)] private static extern int opus_encode(IntPtr encoder, short[] pcm, int frameSize, byte[] data, int capacity);
    [DllImport("opus", CallingConvention=CallingConvention.Cdecl)] private static extern void opus_encoder_destroy(IntPtr encoder);
    public void Dispose() { if (encoder != IntPtr.Zero) opus_encoder_destroy(encoder); encoder = IntPtr.Zero; }
}
