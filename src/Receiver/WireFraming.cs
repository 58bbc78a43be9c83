/*
 * Frames packets as a one-byte token, a big-endian 32-bit payload length and the payload.
 * ReadAsync checks the length against the per-token cap from Maximum before allocating, and Encode
 * applies the same cap when sending. Unknown tokens throw in both directions.
 */
using System.Buffers.Binary;
using System.IO;

namespace LansaLin.Receiver;

/// <summary>고정 5바이트 헤더와 정확히 선언된 길이의 페이로드입니다.</summary>
public sealed record WirePacket(byte Token, byte[] Payload);

/// <summary>패킷 읽기/쓰기와 종류별 최대 크기 규칙입니다.</summary>
public static class WireFraming
{
    public static int Maximum(byte token) => token switch
    {
        (byte)TOKEN_ID.PING => 4,
        (byte)TOKEN_ID.AUDIO => 1024 * 1024,
        (byte)TOKEN_ID.SCREEN => 272 * 1024 * 1024,
        (byte)TOKEN_ID.CHAT or (byte)TOKEN_ID.VIDEO or (byte)TOKEN_ID.WHITEBOARD or (byte)TOKEN_ID.MANAGER or (byte)TOKEN_ID.MANAGER_ACK => 16 * 1024 * 1024,
        _ => throw new InvalidDataException("지원하지 않는 패킷 종류입니다.")
    };

    public static async Task<WirePacket> ReadAsync(Stream stream, CancellationToken cancellation)
    {
        var header = new byte[5];
        // ReadExactlyAsync throws EndOfStreamException if the stream ends partway through the
        // header.
        await stream.ReadExactlyAsync(header, cancellation);
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
        var maximum = Maximum(header[0]);
        // PING must be exactly 4 bytes. A length with the top bit set reads as negative and is
        // rejected, so a bad header cannot trigger a huge allocation.
        if (length < 0 || length > maximum || (header[0] == (byte)TOKEN_ID.PING && length != 4))
            throw new InvalidDataException("수신 패킷 크기가 잘못되었습니다.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellation);
        return new(header[0], payload);
    }

    public static byte[] Encode(byte token, byte[] payload)
    {
        if (payload.Length > Maximum(token)) throw new InvalidDataException("송신 패킷이 너무 큽니다.");
        var packet = new byte[payload.Length + 5];
        packet[0] = token;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), payload.Length);
        payload.CopyTo(packet, 5);
        return packet;
    }
}
