/*
 * Checks that screen blocks survive packing and that the limits around packing and framing hold.
 * Pixels builds three-byte pixels from a colour function, and RoundTrip packs them, reads the
 * flags back out of the packet and unpacks the rest, so each test can check both the chosen mode
 * and lossless recovery. The remaining tests bound Utils.Decompress at 4096 output bytes and check
 * the payload limits that WireFraming keeps for each token.
 */
using System.IO.Compression;
using LansaLin;
using LansaLin.Receiver;
using LansaLin.Screen;

namespace LansaLin.Tests;

public class ScreenPackingTests
{
    private static byte[] Pixels(int count, Func<int, int> colour)
    {
        var data = new byte[count * 3];
        // Writes the lowest byte of the colour first and drops bits above 23; colour 0x102030
        // gives 0x30, 0x20, 0x10.
        for (var i = 0; i < count; i++) { var c = colour(i); data[i * 3] = (byte)c; data[i * 3 + 1] = (byte)(c >> 8); data[i * 3 + 2] = (byte)(c >> 16); }
        return data;
    }

    /// <summary>Packs a block and unpacks it again from the packet that Pack made.</summary>
    private static (uint Flags, byte[] Unpacked) RoundTrip(byte[] pixels)
    {
        var packet = PackLib.Pack(pixels, 0, false);
        // The first five bytes are the token and the big-endian length, the same layout the Read
        // helper below builds.
        var reader = new WireReader(packet[5..]);
        // Skips three 16-bit fields that come before the flags word.
        reader.U16(); reader.U16(); reader.U16();
        var flags = reader.U32();
        // pixels.Length / 3 is the pixel count; Unpack's result is nullable, hence the
        // null-forgiving operator.
        return (flags, PackLib.Unpack(new PackLib.UnpackStruct(flags, reader.Bytes(reader.Remaining), null), pixels.Length / 3)!);
    }

    [Theory]
    [InlineData(1, SCREEN_CONST.SC_TYPE_1COLOR)]
    [InlineData(2, SCREEN_CONST.SC_TYPE_2COLOR_INDEX)]
    [InlineData(4, SCREEN_CONST.SC_TYPE_4COLOR_INDEX)]
    [InlineData(16, SCREEN_CONST.SC_TYPE_16COLOR_INDEX)]
    [InlineData(256, SCREEN_CONST.SC_TYPE_256COLOR_INDEX)]
    public void PaletteModesRoundTrip(int colours, uint mode)
    {
        // i * 7 % colours visits every index below colours because 7 shares no factor with 1 or
        // any tested power of two; with 4 colours, index 3 gives 3 * 0x010203 + 0x102030 =
        // 0x132639.
        var pixels = Pixels(1024, i => (i * 7 % colours) * 0x010203 + 0x102030);
        var (flags, unpacked) = RoundTrip(pixels);
        Assert.Equal(mode, flags & SCREEN_CONST.SC_TYPE_MODE_BITMASK);
        Assert.Equal(pixels, unpacked);
    }

    [Fact]
    public void ManyColoursGoRawAndRepeatsAreDeflated()
    {
        var noisy = Pixels(1024, i => (int)((uint)(i * 2654435761) >> 8));
        var (flags, unpacked) = RoundTrip(noisy);
        // No palette mode is expected to fit here, so the mode must be RAW; the deflate bit is not
        // checked for this block.
        Assert.Equal(SCREEN_CONST.SC_TYPE_RAW, flags & SCREEN_CONST.SC_TYPE_MODE_BITMASK);
        Assert.Equal(noisy, unpacked);

        // Pixels 0 to 255 are greys stepping by 0x010101, and pixels 256 to 511 are 0x00FF00 plus
        // 0 to 255; that makes 512 distinct colours, and pixels 512 to 1023 repeat the first 512,
        // so RAW is expected with the deflate bit set.
        var striped = Pixels(1024, i => i % 512 < 256 ? i % 256 * 0x010101 : 0x00FF00 + i % 256);
        (flags, unpacked) = RoundTrip(striped);
        Assert.Equal(SCREEN_CONST.SC_TYPE_RAW, flags & SCREEN_CONST.SC_TYPE_MODE_BITMASK);
        Assert.NotEqual(0u, flags & SCREEN_CONST.SC_TYPE_C_DEFLATE);
        Assert.Equal(striped, unpacked);
    }

    [Fact]
    public void DecompressRefusesBlocksOver4096Bytes()
    {
        byte[] Deflate(int size)
        {
            using var output = new MemoryStream();
            using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, true)) deflate.Write(new byte[size]);
            return output.ToArray();
        }
        Assert.Equal(4096, Utils.Decompress(Deflate(4096)).Length);
        // One byte over 4096 must throw InvalidDataException; the output is not cut short.
        Assert.Throws<InvalidDataException>(() => Utils.Decompress(Deflate(4097)));
    }

    [Fact]
    public async Task FramingKeepsEachTokensLimit()
    {
        // Token 15 refuses a payload one byte over 1 MiB, and token 99 is refused even when the
        // payload is empty; a 4-byte payload on token 0 frames to 9 bytes, 1 token byte plus a
        // 4-byte length plus the payload.
        Assert.Throws<InvalidDataException>(() => WireFraming.Encode(15, new byte[1024 * 1024 + 1]));
        Assert.Throws<InvalidDataException>(() => WireFraming.Encode(99, []));
        Assert.Equal(4 + 5, WireFraming.Encode(0, new byte[4]).Length);

        // The declared length and the bytes actually sent are separate, so a frame can claim more
        // than it carries.
        async Task<WirePacket> Read(byte token, int length, int sent)
        {
            var packet = new byte[5 + sent];
            packet[0] = token;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), length);
            return await WireFraming.ReadAsync(new MemoryStream(packet), CancellationToken.None);
        }
        Assert.Equal(16, (await Read(10, 16, 16)).Payload.Length);
        // Token 0 takes 4 bytes on encode but refuses 5 on read; after that come token 15 just
        // over 1 MiB, a negative length, and a 1-byte frame on token 7, each refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(0, 5, 5));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(15, 1024 * 1024 + 1, 0));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(10, -1, 0));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(7, 1, 1));
    }
}
