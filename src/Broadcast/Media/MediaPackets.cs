/*
 * Builds media packets with a 5-byte header: a token byte, then the payload length as a big-endian
 * int32. Callers write their payload from offset 5.
 */
using System.Buffers.Binary;

namespace LansaLin.Broadcast.Media;

static class MediaPackets
{
    internal const byte Screen = (byte)TOKEN_ID.SCREEN, Audio = (byte)TOKEN_ID.AUDIO;
    internal const ushort TeacherCaster = GLOBAL_CONST.TEACHER_CASTER_POS;
    internal static byte[] Allocate(byte token, int payloadLength) {
        // checked makes an oversized payload length throw instead of wrapping.
        var packet = new byte[checked(5 + payloadLength)]; packet[0] = token;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), payloadLength); return packet;
    }
}
