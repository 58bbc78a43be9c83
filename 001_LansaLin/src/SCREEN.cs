using System.Buffers.Binary;
using LansaLin.Broadcast.Media;
using LansaLin.Screen;

namespace LansaLin
{
    internal static class D
    {
        /// <summary>
        /// A false condition throws InvalidDataException through NeverHere.
        /// </summary>
        internal static void Assert(bool ok) { if (ok == false) NeverHere(); }
        internal static void NeverHere() { throw new InvalidDataException("지원하지 않는 화면 압축 형식입니다."); }
    }

    static class PacketMaker
    {
        /// <summary>
        /// The payload is caster, 4, block index, flags, packed bytes, then the digest if given.
        /// 300 packed bytes plus a 16-byte digest make a 326-byte payload.
        /// </summary>
        internal static byte[] MakeBitmapPart(int index, uint flags, byte[] packed, byte[]? md5)
        {
            byte[] r = MediaPackets.Allocate(MediaPackets.Screen, 2 + 2 + 2 + 4 + packed.Length + (md5 is null ? 0 : md5.Length));
            Span<byte> span = r.AsSpan(5);
            BinaryPrimitives.WriteUInt16BigEndian(span, MediaPackets.TeacherCaster);
            BinaryPrimitives.WriteUInt16BigEndian(span[2..], 4);
            BinaryPrimitives.WriteUInt16BigEndian(span[4..], checked((ushort)index));
            BinaryPrimitives.WriteUInt32BigEndian(span[6..], flags | (md5 is null ? 0u : SCREEN_CONST.SC_TYPE_MD5));//해당 비트에 MD5가 없으면 0u 부여
            packed.CopyTo(span[10..]);
            md5?.CopyTo(span[(10 + packed.Length)..]);
            return r;
        }
    }
}

namespace LansaLin.Screen
{
    internal static class SCREEN_CONST//명시된 매직넘버 상수화
    {
        internal const int BLOCK_SIZE = 32;
        internal const int MAX_WIDTH = 8192;
        internal const int MAX_HEIGHT = 8192;
        /// <summary>
        /// The high bits flag 16-bit pixels, an attached MD5 and deflate. The low bits hold the
        /// mode, read through SC_TYPE_MODE_BITMASK.
        /// </summary>
        internal const uint SC_TYPE_16BIT = 0b_0100_0000_0000_0000_0000_0000_0000_0000;
        internal const uint SC_TYPE_MD5 = 0b_0010_0000_0000_0000_0000_0000_0000_0000;
        internal const uint SC_TYPE_C_DEFLATE = 0b_0000_0001_0000_0000_0000_0000_0000_0000;
        internal const uint SC_TYPE_RAW = 0b_0000_0000;
        internal const uint SC_TYPE_256COLOR_INDEX = 0b_0001;
        internal const uint SC_TYPE_16COLOR_INDEX = 0b_0010;
        internal const uint SC_TYPE_4COLOR_INDEX = 0b_0011;
        internal const uint SC_TYPE_2COLOR_INDEX = 0b_0100;
        internal const uint SC_TYPE_1COLOR = 0b_0101;
        internal const uint SC_TYPE_MODE_BITMASK = 0b_011111;
        /// <summary>
        /// The block row goes in the high byte and the block column in the low byte: x 64, y 96
        /// gives (3 &lt;&lt; 8) | 2 = 770.
        /// </summary>
        internal static ushort PointToIndex(int x, int y) { return checked((ushort)((y / BLOCK_SIZE << 8) | (x / BLOCK_SIZE))); }
    }
}
