/*
 * Checks the broadcast media rules: screen frames encoded as blocks against a previous frame and
 * decoded back, the broadcaster's PCM mixer with gain, mute, stereo folding and overflow, and an
 * Opus packet round trip. Test frames carry x, y and x xor y in their bytes, so a misplaced block
 * fails the byte comparisons. Decoding subscribes to FrameReady only while one encoded frame's
 * packets are fed in.
 */
using LansaLin.Broadcast.Media;
using LansaLin.Receiver;

namespace LansaLin.Tests;

public class MediaRulesTests
{
    /// <summary>
    /// Blue is x, green is y, red is x xor y and alpha is 255. Stride defaults to packed rows, and
    /// any padding stays zero.
    /// </summary>
    private static byte[] Bgra(int width, int height, int stride = 0)
    {
        stride = stride == 0 ? width * 4 : stride;
        var pixels = new byte[stride * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = y * stride + x * 4;
                pixels[i] = (byte)x; pixels[i + 1] = (byte)y; pixels[i + 2] = (byte)(x ^ y); pixels[i + 3] = 255;
            }
        return pixels;
    }

    private static BgraFrame Frame(int width, int height, byte[] pixels, int stride = 0) => new(width, height, stride == 0 ? width * 4 : stride, pixels);

    private static ScreenFrame? Decode(ScreenDecoder decoder, EncodedScreenFrame encoded)
    {
        ScreenFrame? result = null;
        decoder.FrameReady += Keep;
        // Each packet goes in without its first five bytes. The last frame raised is returned, or
        // null if there is none.
        foreach (var packet in encoded.Packets) decoder.Receive(packet[5..]);
        decoder.FrameReady -= Keep;
        return result;
        void Keep(ScreenFrame frame) => result = frame;
    }

    [Fact]
    public void FullFrameThenOnlyTheChangedClippedBlockDecodes()
    {
        var decoder = new ScreenDecoder();
        var first = Bgra(100, 40);
        var full = ScreenFrameEncoder.Encode(Frame(100, 40, first));
        Assert.True(full.IsFullFrame);
        // 8 blocks for 100 by 40 and 4 blocks for 40 by 33 both fit a 32-pixel grid rounded up, so
        // the right and bottom blocks are clipped.
        Assert.Equal(8, full.BlockCount);
        Assert.Equal(10, full.Packets.Count);
        Assert.Equal(first, Decode(decoder, full)!.Bgra);

        var second = (byte[])first.Clone();
        // Changing one byte at pixel (98, 35), inside the clipped right-hand block, yields a
        // single-block update that rebuilds the new frame exactly.
        second[(35 * 100 + 98) * 4] = 200;
        var changed = ScreenFrameEncoder.Encode(Frame(100, 40, second), Frame(100, 40, first));
        Assert.False(changed.IsFullFrame);
        Assert.Equal(1, changed.BlockCount);
        Assert.Equal(new byte[] { 0, 0, 0, 4, 1, 3 }, changed.Packets[1][5..11]);
        Assert.Equal(second, Decode(decoder, changed)!.Bgra);
    }

    [Fact]
    public void NoChangeOrAlphaOnlyGivesNoPacketsAndANewSizeIsFull()
    {
        var pixels = Bgra(64, 64);
        var padded = Frame(64, 64, Bgra(64, 64, 300), 300);
        // The previous frame has 300-byte rows but the same pixels, and no packets come out, so
        // row padding is ignored. A change in alpha alone also counts as no change.
        Assert.Empty(ScreenFrameEncoder.Encode(Frame(64, 64, pixels), padded).Packets);

        var alpha = (byte[])pixels.Clone();
        alpha[3] = 0;
        var none = ScreenFrameEncoder.Encode(Frame(64, 64, alpha), padded);
        Assert.Equal(0, none.BlockCount);
        Assert.Empty(none.Packets);

        // A new size forces a full frame whatever the previous frame holds.
        var resized = ScreenFrameEncoder.Encode(Frame(40, 33, Bgra(40, 33)), padded);
        Assert.True(resized.IsFullFrame);
        Assert.Equal(4, resized.BlockCount);
        var decoded = Decode(new ScreenDecoder(), resized)!;
        Assert.Equal((40, 33), (decoded.Width, decoded.Height));
        Assert.Equal(Bgra(40, 33), decoded.Bgra);
    }

    private static short[] Read(BroadcastPcmMixer mixer)
    {
        var frame = new short[BroadcastPcmMixer.SamplesPerFrame];
        mixer.ReadFrame(frame);
        return frame;
    }

    private static short[] Samples(int count, short value) => Enumerable.Repeat(value, count).ToArray();

    [Fact]
    public void PcmMixerAppliesGainOnReadAndClampsTheSum()
    {
        var mixer = new BroadcastPcmMixer();
        // Gain set after samples are queued still scales them, from 1000 to 500. The 480 samples
        // past the queued ones read as silence.
        mixer.AddMicrophone(Samples(480, 1000));
        mixer.SetMicrophoneLevel(0.5f, false);
        var frame = Read(mixer);
        Assert.Equal(500, frame[0]);
        Assert.Equal(0, frame[480]);

        mixer.SetMicrophoneLevel(1, false);
        mixer.AddMicrophone([30000, -30000]);
        // At full gain the sums 40000 and -40000 clamp to the short range. A level above 1 and a
        // 959-sample buffer are refused.
        mixer.AddSystemAudio([10000, -10000], 1);
        frame = Read(mixer);
        Assert.Equal(short.MaxValue, frame[0]);
        Assert.Equal(short.MinValue, frame[1]);
        Assert.Throws<ArgumentOutOfRangeException>(() => mixer.SetSystemLevel(1.5f, false));
        Assert.Throws<ArgumentException>(() => mixer.ReadFrame(new short[959]));
    }

    [Fact]
    public void PcmMixerMuteAndZeroGainDropWhatIsBuffered()
    {
        var mixer = new BroadcastPcmMixer();
        mixer.AddMicrophone(Samples(960, 1000));
        // Muting drops both the queued samples and those added while muted, so unmuting reads
        // silence. Setting gain to 0 does the same for system audio.
        mixer.SetMicrophoneLevel(1, true);
        mixer.AddMicrophone(Samples(960, 1000));
        mixer.SetMicrophoneLevel(1, false);
        Assert.All(Read(mixer), sample => Assert.Equal(0, sample));

        mixer.AddSystemAudio(Samples(960, 1000), 1);
        mixer.SetSystemLevel(0, false);
        mixer.SetSystemLevel(1, false);
        Assert.All(Read(mixer), sample => Assert.Equal(0, sample));
    }

    [Fact]
    public void PcmMixerAveragesStereoAndRefusesOtherLayouts()
    {
        var mixer = new BroadcastPcmMixer();
        // Stereo pairs are averaged: (30000 + 20000) / 2 = 25000, and (-32768 - 32767) / 2 =
        // -32767.5 is kept as -32767. Three channels or an odd stereo count are refused.
        mixer.AddSystemAudio([32767, 32767, 30000, 20000, -32768, -32767], 2);
        Assert.Equal(new short[] { 32767, 25000, -32767 }, Read(mixer)[..3]);
        Assert.Throws<ArgumentOutOfRangeException>(() => mixer.AddSystemAudio(new short[6], 3));
        Assert.Throws<ArgumentException>(() => mixer.AddSystemAudio(new short[3], 2));
    }

    [Fact]
    public void PcmMixerOverflowKeepsTheNewest()
    {
        var mixer = new BroadcastPcmMixer();
        // 10000 samples against room for 9600 drop the 400 oldest. That leaves 8600 ones then 1000
        // twos, the last at index 9599.
        mixer.AddMicrophone(Samples(9000, 1));
        mixer.AddMicrophone(Samples(1000, 2));
        var read = Enumerable.Range(0, 11).SelectMany(_ => Read(mixer)).ToArray();
        Assert.Equal(8600, read.Count(sample => sample == 1));
        Assert.Equal(1000, read.Count(sample => sample == 2));
        Assert.Equal(2, read[9599]);

        // A single call of 10560 samples keeps only the newest 9600, so none of the leading sevens
        // play.
        mixer.AddMicrophone([.. Samples(960, 7), .. Samples(9600, 9)]);
        read = Enumerable.Range(0, 11).SelectMany(_ => Read(mixer)).ToArray();
        Assert.Equal(9600, read.Count(sample => sample == 9));
        Assert.DoesNotContain((short)7, read);
    }

    [Fact]
    public void OpusPacketDecodesToATwentyMillisecondFrame()
    {
        using var encoder = new BroadcastOpusEncoder();
        using var decoder = new AudioDecoder();
        // 960 samples of a 440 Hz tone make 20 ms at 48 kHz.
        var tone = Enumerable.Range(0, 960).Select(i => (short)(12000 * Math.Sin(i * 2 * Math.PI * 440 / 48000))).ToArray();
        var decoded = new List<(ushort Caster, short[] Pcm)>();
        decoder.Samples += (caster, pcm) => decoded.Add((caster, pcm));
        for (var i = 0; i < 5; i++)
        {
            var packet = encoder.Encode(tone, i * 200_000L);
            // Each packet starts with type byte 15 and a big-endian length of the rest, and the
            // decoder takes the rest.
            Assert.Equal(15, packet[0]);
            Assert.Equal(packet.Length - 5, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(1)));
            decoder.Receive(packet[5..]);
        }
        Assert.Equal(5, decoded.Count);
        Assert.All(decoded, frame => Assert.Equal((0, 960), (frame.Caster, frame.Pcm.Length)));
        // Only the last frame's peak is checked for signal above 4000. A half frame and a negative
        // timestamp are refused.
        Assert.True(decoded[^1].Pcm.Max(sample => Math.Abs((int)sample)) > 4000);
        Assert.Throws<ArgumentException>(() => encoder.Encode(new short[480], 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => encoder.Encode(tone, -1));
    }
}
