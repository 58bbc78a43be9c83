namespace LansaLin.Screen;

using System;

public class PackLib {
    public class UnpackStruct {
        public readonly uint flag;
        public readonly byte[] data;
        public readonly byte[] md5;
        public UnpackStruct(uint flag, byte[] data, byte[] md5) {
            this.flag = flag; this.data = data; this.md5 = md5;
        }
    }

    /// <summary>
    /// Expands one block into PixelCount pixels of 2 bytes (16-bit flag) or 3 bytes each. Deflate
    /// is undone first, so the mode layouts below describe the inflated data.
    /// </summary>
    public static byte[] Unpack(UnpackStruct unp, int PixelCount) {
        var flag = unp.flag;
        var data = unp.data;
        var pixel_size = ((flag & SCREEN_CONST.SC_TYPE_16BIT) != 0) ? 2 : 3;
        if ((flag & SCREEN_CONST.SC_TYPE_C_DEFLATE) != 0) data = Utils.Decompress(data);
        byte[] unpacked = null;
        var bitmask = flag & SCREEN_CONST.SC_TYPE_MODE_BITMASK;
        switch (bitmask) {
            case SCREEN_CONST.SC_TYPE_RAW: {
                    unpacked = data;
                    break;
                }
            // data[0] is the palette entry count minus one, the palette starts at byte 1, then one
            // index byte per pixel follows. For example, 3-byte pixels with data[0] = 3 put the
            // first index at 1 + 4 * 3 = 13.
            case SCREEN_CONST.SC_TYPE_256COLOR_INDEX: {
                    var paletteOffset = data[0] + 1;
                    unpacked = new byte[PixelCount * pixel_size];
                    for (var i = 0; i < PixelCount; ++i) {
                        var idx = 1 + paletteOffset * pixel_size + i;
                        var index = data[idx];
                        Array.Copy(data, 1 + index * pixel_size, unpacked, i * pixel_size, pixel_size);
                    }
                    break;
                }
            // Same layout with two pixels per byte, low nibble first.
            case SCREEN_CONST.SC_TYPE_16COLOR_INDEX: {
                    var paletteOffset = data[0] + 1;
                    unpacked = new byte[PixelCount * pixel_size];
                    for (int i = 0; i < PixelCount; ++i) {
                        var idx = 1 + paletteOffset * pixel_size + i / 2;
                        var extract = (data[idx] >> (i % 2 * 4)) & ((1 << 4) - 1);
                        Array.Copy(data, 1 + extract * pixel_size, unpacked, i * pixel_size, pixel_size);
                    }
                    break;
                }
            // Same layout with four pixels per byte, lowest two bits first.
            case SCREEN_CONST.SC_TYPE_4COLOR_INDEX: {
                    var paletteOffset = data[0] + 1;
                    unpacked = new byte[PixelCount * pixel_size];
                    for (int i = 0; i < PixelCount; ++i) {
                        var idx = 1 + paletteOffset * pixel_size + i / 4;
                        var extract = (data[idx] >> (i % 4 * 2)) & ((1 << 2) - 1);
                        Array.Copy(data, 1 + extract * pixel_size, unpacked, i * pixel_size, pixel_size);
                    }
                    break;
                }
            // There is no count byte here: two palette entries start at byte 0, then eight pixels
            // per byte, lowest bit first.
            case SCREEN_CONST.SC_TYPE_2COLOR_INDEX: {
                    const int paletteOffset = 2;
                    unpacked = new byte[PixelCount * pixel_size];
                    for (int i = 0; i < PixelCount; ++i) {
                        var idx = paletteOffset * pixel_size + i / 8;
                        var extract = (data[idx] >> (i % 8 * 1)) & ((1 << 1) - 1);
                        Array.Copy(data, extract * pixel_size, unpacked, i * pixel_size, pixel_size);
                    }
                    break;
                }
            // data holds a single pixel, copied into every position.
            case SCREEN_CONST.SC_TYPE_1COLOR: {
                    unpacked = new byte[PixelCount * pixel_size];
                    for (int i = 0; i < PixelCount; ++i) Array.Copy(data, 0, unpacked, i * pixel_size, pixel_size);
                    break;
                }
            default: {
                    D.NeverHere();
                    return null;
                }
        }
        // The hash is optional. When present it covers the unpacked pixels, and a mismatch throws
        // through D.Assert.
        if (unp.md5 != null) {
            var hash = Utils.GetMD5(unpacked);
            D.Assert(Utils.IsArrayEqual(unp.md5, hash));
        }
        return unpacked;
    }
}
