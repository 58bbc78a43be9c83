/*
 * Provides the big-endian primitives for the receiver protocol. WireReader walks a byte array with
 * a cursor and throws InvalidDataException on any read past the end. WireWriter appends fields to
 * a memory buffer in fluent chains. Strings on both sides are a 16-bit byte length followed by
 * UTF-8 bytes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Text;

namespace LansaLin.Receiver;

/// <summary>남은 길이를 검사하며 빅엔디안 값을 읽는 바이너리 리더입니다.</summary>
public sealed class WireReader
{
    private readonly byte[] data;
    private int offset;
    public WireReader(byte[] data) => this.data = data;
    public int Remaining => data.Length - offset;

    public byte[] Bytes(int count)
    {
        // Returns a copy, so callers may keep the result after further reads.
        if (count < 0 || count > Remaining) throw new InvalidDataException("잘린 수신 패킷입니다.");
        var result = data.AsSpan(offset, count).ToArray();
        offset += count;
        return result;
    }
    public byte U8() => Bytes(1)[0];
    public ushort U16() => BinaryPrimitives.ReadUInt16BigEndian(Bytes(2));
    public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(Bytes(4));
    public ulong U64() => BinaryPrimitives.ReadUInt64BigEndian(Bytes(8));
    /// <summary>
    /// The encoder throws on invalid UTF-8 instead of substituting replacement characters.
    /// </summary>
    public string Text() => new UTF8Encoding(false, true).GetString(Bytes(U16()));
    public IPEndPoint Endpoint()
    {
        var family = U8();
        // The family byte doubles as the address length: 4 for IPv4 or 16 for IPv6. The address
        // and a non-zero port follow it.
        if (family != 4 && family != 16) throw new InvalidDataException("잘못된 서버 주소입니다.");
        var address = new IPAddress(Bytes(family));
        var port = U16();
        if (port == 0) throw new InvalidDataException("잘못된 서버 포트입니다.");
        return new(address, port);
    }
    public void End() { if (Remaining != 0) throw new InvalidDataException("패킷 뒤에 예상하지 않은 데이터가 있습니다."); }
}

/// <summary>학생용 요청 패킷 작성기입니다.</summary>
public sealed class WireWriter
{
    private readonly MemoryStream buffer = new();
    public WireWriter Bytes(byte[] value)
    {
        buffer.Write(value);
        return this;
    }
    public WireWriter U8(byte value)
    {
        buffer.WriteByte(value);
        return this;
    }
    public WireWriter U16(ushort value)
    {
        Span<byte> raw = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(raw, value);
        buffer.Write(raw);
        return this;
    }
    public WireWriter U32(uint value)
    {
        Span<byte> raw = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(raw, value);
        buffer.Write(raw);
        return this;
    }
    public WireWriter U64(ulong value)
    {
        Span<byte> raw = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(raw, value);
        buffer.Write(raw);
        return this;
    }
    public WireWriter Text(string value)
    {
        // A null string is written as empty.
        var raw = Encoding.UTF8.GetBytes(value ?? "");
        // The limit counts bytes, not characters. For example, 11000 three-byte Hangul syllables
        // make 33000 bytes and are rejected.
        if (raw.Length > 32767) throw new ArgumentException("문자열이 너무 깁니다.");
        return U16((ushort)raw.Length).Bytes(raw);
    }
    public byte[] ToArray() => buffer.ToArray();
}
