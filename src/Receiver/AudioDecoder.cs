/*
 * Turns incoming voice payloads into 16-bit PCM for each caster slot and raises Samples once per
 * decoded chunk. Each slot has its own Opus decoder, created on the first Opus payload for that
 * slot. SetCaster records which key owns a slot. When the key changes, it destroys that slot's
 * decoder and raises CasterReset. Receive reads a header naming the slot and codec. Codec 0
 * carries raw little-endian PCM, and codec 1 carries a run of length-prefixed Opus packets. Reset
 * and Dispose free every decoder and clear every slot.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
namespace LansaLin.Receiver;

public sealed class AudioDecoder : IDisposable
{
    private readonly IntPtr[] decoders = new IntPtr[GLOBAL_CONST.MAX_CASTER_COUNT];
    /// <summary>
    /// uint.MaxValue marks a slot with no caster, so the first SetCaster with any other key takes
    /// effect.
    /// </summary>
    private readonly uint[] casterKeys = Enumerable.Repeat(uint.MaxValue, GLOBAL_CONST.MAX_CASTER_COUNT).ToArray();
    public event Action<ushort, short[]>? Samples;
    public event Action<ushort>? CasterReset;

    public void SetCaster(ushort slot, uint key)
    {
        if (slot >= decoders.Length) throw new ArgumentOutOfRangeException(nameof(slot));
        // Repeating the current key keeps the slot's decoder state untouched and raises no reset.
        if (casterKeys[slot] == key) return;
        // The decoder is freed rather than reused so Opus state from the previous caster is not
        // carried over; Receive creates a fresh one on demand.
        if (decoders[slot] != IntPtr.Zero) Native.opus_decoder_destroy(decoders[slot]);
        decoders[slot] = IntPtr.Zero;
        casterKeys[slot] = key;
        CasterReset?.Invoke(slot);
    }

    public void Receive(byte[] payload)
    {
        var input = new WireReader(payload);
        var caster = input.U16();
        // The header is read as slot, a fixed 0x0002 tag, codec, then an 8-byte field skipped
        // below; everything after it is the payload.
        if (caster >= decoders.Length || input.U16() != 0x0002) throw new InvalidDataException("음성 헤더가 잘못되었습니다.");
        var codec = input.U16();
        _ = input.U64();
        var data = input.Bytes(input.Remaining);
        if (codec == 0)
        {
            // PCM must split into whole 16-bit samples, e.g. 6 bytes become 3 samples, while 7
            // bytes are rejected.
            if ((data.Length & 1) != 0) throw new InvalidDataException("PCM 크기가 잘못되었습니다.");
            var pcm = new short[data.Length / sizeof(short)];
            for (var i = 0; i < pcm.Length; ++i) pcm[i] = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(i * sizeof(short)));
            Samples?.Invoke(caster, pcm);
            return;
        }
        if (codec != 1) throw new InvalidDataException("지원하지 않는 음성 형식입니다.");
        if (decoders[caster] == IntPtr.Zero)
        {
            decoders[caster] = Native.opus_decoder_create(CLIENT_AUDIO_CONST.SAMPLE_RATE, CLIENT_AUDIO_CONST.CHANNELS, out var error);
            if (error != 0 || decoders[caster] == IntPtr.Zero) throw new InvalidOperationException("Opus 초기화 실패");
        }
        var offset = 0;
        while (offset < data.Length)
        {
            // Each Opus chunk is a 4-byte little-endian length followed by that many bytes, e.g.
            // 4+60+4+50 data bytes give two decode calls.
            if (data.Length - offset < sizeof(int)) throw new InvalidDataException("Opus 길이 필드가 잘렸습니다.");
            var length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset)); offset += sizeof(int);
            // Zero, negative, truncated or over-64 KiB lengths reject the whole payload; chunks
            // decoded before it have already been raised.
            if (length <= 0 || length > data.Length - offset || length > 64 * 1024) throw new InvalidDataException("Opus 조각 크기가 잘못되었습니다.");
            var packet = data.AsSpan(offset, length).ToArray(); offset += length;
            // Sized for 120 ms of samples, the longest frame an Opus decoder can return.
            var pcm = new short[CLIENT_AUDIO_CONST.SAMPLE_RATE / 1000 * 120];
            var count = Native.opus_decode(decoders[caster], packet, packet.Length, pcm, pcm.Length, 0);
            if (count < 0) throw new InvalidDataException("Opus 복원 실패");
            // Only the first count samples the decoder produced are forwarded, copied into a new
            // array.
            Samples?.Invoke(caster, pcm.AsSpan(0, count).ToArray());
        }
    }

    public void Reset()
    {
        for (var i = 0; i < decoders.Length; ++i)
        {
            if (decoders[i] != IntPtr.Zero) Native.opus_decoder_destroy(decoders[i]);
            decoders[i] = IntPtr.Zero; casterKeys[i] = uint.MaxValue;
            CasterReset?.Invoke((ushort)i);
        }
    }
    public void Dispose() => Reset();

    private static class Native
    {
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr opus_decoder_create(int rate, int channels, out int error);
        [DllImport("opus", CallingConvention=CallingConvention.Cdecl)] internal static extern int opus_decode(IntPtr decoder, byte[] data, int length, [Out] short[] pcm, int frameSize, int fec);
        [DllImport("opus", CallingConvention=CallingConvention.Cdecl)] internal static extern void opus_decoder_destroy(IntPtr decoder);
    }
}
