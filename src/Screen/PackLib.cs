/*
 * Packs and unpacks screen tiles of 3-byte or 2-byte pixels. Pack collects up to 256 distinct
 * colours and then picks a single-colour, indexed or raw form. It deflates the result when that is
 * smaller and can attach an MD5 of the source. It then wraps everything in a screen packet. Unpack
 * reverses this using the flag bits, decompressing first, and checks the MD5 when one is present.
 * Pack reuses scratch buffers kept per thread.
 */
using LansaLin.Broadcast.Media;

namespace LansaLin.Screen;

public class PackLib
{
    public class UnpackStruct(uint flag, byte[] data, byte[]? md5)
    {
        public readonly uint flag = flag;
        public readonly byte[] data = data;
        public readonly byte[]? md5 = md5;
    }

    /// <summary>
    /// Each thread gets its own scratch, so concurrent Pack calls never share the colour dictionary
    /// or buffers.
    /// </summary>
    [ThreadStatic]
    static PackingScratch? packingScratch;//멀티스레드 환경에서 스레드 정적(Static)으로 인스턴스에 접근

    #region  Pack
    public static byte[] Pack(byte[] src, int blockIndex, bool is16)
    {
        uint type = 0;

        if (is16) type |= SCREEN_CONST.SC_TYPE_16BIT;

        int elementSize = is16 ? 2 : 3;
        // A 64-pixel tile of 3-byte BGR is 192 bytes, giving PixelCount 64.
        int PixelCount = src.Length / elementSize;
        byte[]? pack = null;

        PackingScratch scratch = packingScratch ??= new PackingScratch();
        Dictionary<int, int> Colors = scratch.Colors;
        Colors.Clear();
        byte[] ColorPalette = scratch.Palette;
        if (scratch.Index.Length < PixelCount)//더 큰 인스턴스를 요청받았을 때만 동적 할당
            scratch.Index = new byte[PixelCount];
        byte[] Index = scratch.Index;
        int ColorCount = 0;

        for (int j = 0; j < PixelCount; j++)
        {
            int color;
            int offset = j * elementSize;
            if (elementSize == 2)
                color = (src[offset] << 8) | src[offset + 1];
            else
                color = (src[offset] << 16) | (src[offset + 1] << 8) | src[offset + 2];
            if (Colors.TryGetValue(color, out int index) == false)
            {
                // A 257th distinct colour stops the scan, and ColorCount 257 then selects the raw
                // form; the partly filled Index is not used.
                if (ColorCount == 256)
                {
                    ColorCount = 257;
                    break;
                }
                index = ColorCount;
                Colors[color] = index;
                Array.Copy(src, offset, ColorPalette, index * elementSize, elementSize);
                ColorCount++;
            }
            Index[j] = (byte)index;
        }

        // With a single colour, the pack is just that one pixel value.
        if (ColorCount == 1)
        {
            pack = new byte[elementSize];
            Array.Copy(ColorPalette, 0, pack, 0, elementSize);
            type |= SCREEN_CONST.SC_TYPE_1COLOR;
        }
        else if (ColorCount <= 256)
        {
            pack = Pack4Palette(src, ColorPalette, Index, PixelCount, ColorCount, elementSize);
            if (pack != null)
            {
                if (ColorCount == 2)
                    type |= SCREEN_CONST.SC_TYPE_2COLOR_INDEX;
                else if (ColorCount <= 4)
                    type |= SCREEN_CONST.SC_TYPE_4COLOR_INDEX;
                else if (ColorCount <= 16)
                    type |= SCREEN_CONST.SC_TYPE_16COLOR_INDEX;
                else
                    type |= SCREEN_CONST.SC_TYPE_256COLOR_INDEX;
            }
        }

        if (pack == null)
            pack = src;

        // Deflate is only tried once the pack reaches BLOCK_SIZE bytes, and its output is kept
        // only if it is shorter.
        if (pack.Length >= SCREEN_CONST.BLOCK_SIZE)
        {
            byte[] c = Utils.Compress(pack);

            if (c.Length < pack.Length)
            {
                pack = c;
                type |= SCREEN_CONST.SC_TYPE_C_DEFLATE;
            }
        }

        byte[]? md5 = null;

        if (CLIENT_COMPILE_CONST.SCREEN_PACK_ADD_MD5)
        {
            md5 = Utils.GetMD5(src);
            if (CLIENT_COMPILE_CONST.SCREEN_PACK_CHECK_MD5_WHEN_PACKING)
            {
                UnpackStruct unp = new(type, pack, md5);
                // Round-trips the pack through Unpack, whose MD5 assertion throws
                // InvalidDataException on a mismatch.
                Unpack(unp, PixelCount);
            }
        }

        return PacketMaker.MakeBitmapPart(blockIndex, type, pack, md5);
    }

    static private byte[]? Pack4Palette(byte[] data, byte[] palette, byte[] index, int PixelCount, int ColorCount, int bpp)
    {
        int clip;

        // clip is pixels per byte: 8 at 1 bit, 4 at 2 bits, 2 at 4 bits, 1 at 8 bits; three
        // colours use the 2-bit form.
        if (ColorCount == 2) clip = 8;
        else if (ColorCount <= 4) clip = 4;
        else if (ColorCount <= 16) clip = 2;
        else if (ColorCount <= 256) clip = 1;
        else { D.NeverHere(); return null; }

        // For 1000 pixels with 3 colours, clip is 4, so 250 index bytes follow a count byte and a
        // 9-byte palette, giving 260 bytes.
        int ByteCount = Utils.DivideRoundingUp(PixelCount, clip);

        // When hasCountByte is set, the first byte holds ColorCount - 1, which is 255 for 256
        // colours. Two-colour packs omit that byte because Unpack fixes their count at 2.
        bool hasCountByte = ColorCount != 2;

        int PackSize = (hasCountByte ? 1 : 0) + ColorCount * bpp + ByteCount;

        // null tells Pack that the indexed form saves nothing, so it falls back to the raw source.
        if (data.Length <= PackSize) return null;

        byte[] pack = new byte[PackSize];
        int pos = 0;

        if (hasCountByte)
            pack[pos++] = (byte)(ColorCount - 1);

        Array.Copy(palette, 0, pack, pos, ColorCount * bpp);
        pos += ColorCount * bpp;

        if (ColorCount <= 16)
        {
            for (int j = 0; j < PixelCount; j++)
            {
                int offset = pos + j / clip;
                int Gap = j % clip;
                if (Gap == 0)
                    pack[offset] = 0;
                // Pixel j goes into byte j / clip at bit offset (8 / clip) * (j % clip), low bits
                // first: with clip 4, pixel 5 sits in the second byte at shift 2.
                pack[offset] |= (byte)(index[j] << ((8 / clip) * Gap));
            }
        }
        else
            Array.Copy(index, 0, pack, 1 + ColorCount * bpp, PixelCount);

        return pack;
    }
    #endregion

    #region  Unpack
    static public byte[]? Unpack(UnpackStruct unp, int PixelCount)
    {
        uint flag = unp.flag;
        byte[] data = unp.data;
        int elementSize = (flag & SCREEN_CONST.SC_TYPE_16BIT) != 0 ? 2 : 3;

        if ((flag & SCREEN_CONST.SC_TYPE_C_DEFLATE) != 0)
            data = Utils.Decompress(data);

        byte[]? unpacked = null;

        switch (flag & SCREEN_CONST.SC_TYPE_MODE_BITMASK)
        {
            case SCREEN_CONST.SC_TYPE_RAW:
                unpacked = data;
                break;
            case SCREEN_CONST.SC_TYPE_256COLOR_INDEX:
                {
                    // The stored byte is ColorCount - 1, so 255 means 256 colours.
                    int ColorCount = data[0] + 1;

                    unpacked = new byte[PixelCount * elementSize];
                    for (int i = 0; i < PixelCount; i++)
                    {
                        int index = data[1 + ColorCount * elementSize + i];
                        Array.Copy(data, 1 + index * elementSize, unpacked, i * elementSize, elementSize);
                    }
                }
                break;
            case SCREEN_CONST.SC_TYPE_16COLOR_INDEX:
                {
                    int ColorCount = data[0] + 1;

                    unpacked = new byte[PixelCount * elementSize];
                    for (int i = 0; i < PixelCount; i++)
                    {
                        int offset = 1 + ColorCount * elementSize + i / 2;
                        // Mirrors the packing order: an even pixel is in the low nibble and an odd
                        // pixel in the high nibble.
                        int index = (data[offset] >> (i % 2) * 4) & 0xF;

                        Array.Copy(data, 1 + index * elementSize, unpacked, i * elementSize, elementSize);
                    }
                }
                break;
            case SCREEN_CONST.SC_TYPE_4COLOR_INDEX:
                {
                    int ColorCount = data[0] + 1;

                    unpacked = new byte[PixelCount * elementSize];
                    for (int i = 0; i < PixelCount; i++)
                    {
                        int offset = 1 + ColorCount * elementSize + i / 4;
                        int index = (data[offset] >> ((i % 4) * 2)) & 3;

                        Array.Copy(data, 1 + index * elementSize, unpacked, i * elementSize, elementSize);
                    }
                }
                break;
            case SCREEN_CONST.SC_TYPE_2COLOR_INDEX:
                {
                    int ColorCount = 2;

                    unpacked = new byte[PixelCount * elementSize];
                    for (int i = 0; i < PixelCount; i++)
                    {
                        // Two-colour packs have no count byte, so the indices start right after
                        // the 2-entry palette.
                        int offset = ColorCount * elementSize + i / 8;
                        int index = (data[offset] >> (i % 8)) & 1;

                        Array.Copy(data, index * elementSize, unpacked, i * elementSize, elementSize);
                    }
                }
                break;
            case SCREEN_CONST.SC_TYPE_1COLOR:
                unpacked = new byte[PixelCount * elementSize];
                for (int i = 0; i < PixelCount; i++)
                    Array.Copy(data, 0, unpacked, i * elementSize, elementSize);
                break;
            default: D.NeverHere(); return null;
        }

        if (unp.md5 != null)
        {
            byte[] computed = Utils.GetMD5(unpacked);
            D.Assert(Utils.IsArrayEqual(unp.md5, computed));
        }

        return unpacked;
    }
    #endregion

    private sealed class PackingScratch
    {
        internal readonly Dictionary<int, int> Colors = new(256);
        internal readonly byte[] Palette = new byte[256 * 3];
        /// <summary>
        /// Starts at one full tile; Pack replaces it when a larger tile needs more room.
        /// </summary>
        internal byte[] Index = new byte[SCREEN_CONST.BLOCK_SIZE * SCREEN_CONST.BLOCK_SIZE];
    }
}
