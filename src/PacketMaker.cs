/*
 * D turns a failed check into an InvalidDataException for an unsupported screen format.
 * MakeBitmapPart builds one screen block packet, writing in order the caster id, the value 4, the
 * block index, the flags, the packed data and an optional MD5 digest.
 */
using System.Buffers.Binary;
using LansaLin.Broadcast.Media;
using LansaLin.Screen;

namespace LansaLin
{
    internal static class D
    {
        internal static void Assert(bool ok) { if (ok == false) NeverHere(); }
        internal static void NeverHere() { throw new InvalidDataException("지원하지 않는 화면 압축 형식입니다."); }
    }

    static class PacketMaker
    {
        internal static byte[] MakeBitmapPart(int index, uint flags, byte[] packed, byte[]? md5)
        {
            byte[] r = MediaPackets.Allocate(MediaPackets.Screen, 2 + 2 + 2 + 4 + packed.Length + (md5 is null ? 0 : md5.Length));
            Span<byte> span = r.AsSpan(5);
            BinaryPrimitives.WriteUInt16BigEndian(span, MediaPackets.TeacherCaster);
            BinaryPrimitives.WriteUInt16BigEndian(span[2..], 4);
            // checked makes a block index above 65535 throw.
            BinaryPrimitives.WriteUInt16BigEndian(span[4..], checked((ushort)index));
            // The MD5 flag is set exactly when a digest is appended, so a reader knows to expect
            // the trailing bytes.
            BinaryPrimitives.WriteUInt32BigEndian(span[6..], flags | (md5 is null ? 0u : SCREEN_CONST.SC_TYPE_MD5));//해당 비트에 MD5가 없으면 0u 부여
            packed.CopyTo(span[10..]);
            md5?.CopyTo(span[(10 + packed.Length)..]);
            return r;
        }
    }
}
