/*
 * Reads and writes the records and footer of a recording file with BinaryWriter/BinaryReader,
 * which are little-endian. A record is a time, a snapshot flag byte, the packet length, a CRC-32
 * over time, flag and packet, then the packet. Every packet must carry, big-endian in bytes 1–4,
 * the count of bytes after its first five. Seal writes a footer at the data end: a magic value,
 * the total file size, and a CRC-32 of the header region [0, headerEnd). VerifyFooter checks all
 * three. ReadText reads a 7-bit variable-length byte count followed by strict UTF-8.
 */
namespace LansaLin;

using System;
using System.IO;
using System.Text;

internal static class RecordingFormat {
    internal const int Version = GLOBAL_CONST.VOD_VERSION;
    internal const int MaxPacketBytes = 16 * 1024 * 1024;
    /// <summary>
    /// 8 + 1 + 4 + 4 = 17 bytes before each packet.
    /// </summary>
    internal const int RecordHeaderBytes = sizeof(long) + sizeof(byte) + sizeof(int) + sizeof(uint);
    /// <summary>
    /// 8 + 8 + 4 = 20 bytes: magic, total size, header CRC.
    /// </summary>
    internal const int FooterBytes = sizeof(long) + sizeof(long) + sizeof(uint);
    private const long FooterMagic = 3910336436020269900L;
    private static readonly uint[] CrcTable = CreateCrcTable();

    private static uint[] CreateCrcTable() {
        var table = new uint[256];
        for (uint i = 0; i < table.Length; ++i) {
            var value = i;
            for (var b = 0; b < 8; ++b)
                value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
            table[i] = value;
        }
        return table;
    }

    private static uint Update(uint crc, byte[] data) {
        foreach (var value in data)
            crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint Checksum(long time, bool snapshot, byte[] data) =>
        ~Update(Update(Update(uint.MaxValue, BitConverter.GetBytes(time)),
            new[]{ (byte)(snapshot ? 1 : 0) }), data);

    internal static void WriteRecord(BinaryWriter writer, long time, byte[] packet, bool snapshot) {
        // Both checks run before any write, so a rejected record leaves the stream untouched.
        ValidatePacket(packet);
        if (time < 0) throw new InvalidDataException("Negative recording time.");
        writer.Write(time);
        writer.Write((byte)(snapshot ? 1 : 0));
        writer.Write(packet.Length);
        writer.Write(Checksum(time, snapshot, packet));
        writer.Write(packet);
    }

    internal static byte[] ReadRecord(BinaryReader reader, out long time, out bool snapshot) {
        time = reader.ReadInt64();
        var rawSnapshot = reader.ReadByte();
        var size = reader.ReadInt32();
        var checksum = reader.ReadUInt32();
        // The size is checked against the bytes left in the stream before ReadBytes allocates a
        // buffer.
        if (time < 0 || rawSnapshot > 1 || size < 5 || size > MaxPacketBytes ||
            size > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid V6 recording record.");
        snapshot = rawSnapshot == 1;
        var packet = reader.ReadBytes(size);
        if (packet.Length != size) throw new EndOfStreamException();
        ValidatePacket(packet);
        if (Checksum(time, snapshot, packet) != checksum)
            throw new InvalidDataException("Recording checksum mismatch.");
        return packet;
    }

    private static void ValidatePacket(byte[] packet) {
        // Example: a 12-byte packet must hold 00 00 00 07 in bytes 1–4.
        if (packet == null || packet.Length < 5 || packet.Length > MaxPacketBytes ||
            (((packet[1] << 24) | (packet[2] << 16) | (packet[3] << 8) | packet[4]) != packet.Length - 5))
            throw new InvalidDataException("Invalid recording packet size.");
    }

    internal static int ReadCount(BinaryReader reader, int maximum) {
        var value = reader.ReadInt32();
        if (value < 0 || value > maximum) throw new InvalidDataException("Recording count exceeds limits.");
        return value;
    }

    internal static string ReadText(BinaryReader reader) {
        var length = 0; var shift = 0;
        while (true) {
            var b = reader.ReadByte();
            // Checked before OR-ing, so at most three length bytes are accepted and a fourth
            // throws; e.g. 0x80 0x01 gives 128.
            if (shift >= 21) throw new InvalidDataException("Recording text is too long.");
            length |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) break;
            shift += 7;
        }
        if (length > 65536) throw new InvalidDataException("Recording text is too long.");
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        // The strict encoder throws on malformed UTF-8 instead of substituting characters.
        return new UTF8Encoding(false, true).GetString(bytes);
    }

    /// <summary>
    /// Hashes the first headerEnd bytes from offset 0, then restores the caller's position.
    /// </summary>
    private static uint HeaderCrc(Stream stream, long headerEnd) {
        var original = stream.Position;
        stream.Position = 0;
        var crc = uint.MaxValue;
        var buffer = new byte[64 * 1024];
        for (var remaining = headerEnd; remaining > 0;) {
            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read == 0) throw new EndOfStreamException();
            for (var i = 0; i < read; ++i)
                crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            remaining -= read;
        }
        stream.Position = original;
        return ~crc;
    }

    internal static void Seal(BinaryWriter writer, long headerEnd, long dataEnd) {
        // Flushing first puts any buffered header bytes in the stream before HeaderCrc reads them
        // back.
        writer.Flush();
        var headerCrc = HeaderCrc(writer.BaseStream, headerEnd);
        writer.BaseStream.Position = dataEnd;
        writer.Write(FooterMagic);
        // The stored size includes the footer, e.g. dataEnd 1000 records 1020.
        writer.Write(dataEnd + FooterBytes);
        writer.Write(headerCrc);
        writer.Flush();
        // Flush(true) also asks the OS to write file data through to disk.
        if (writer.BaseStream is FileStream stream) stream.Flush(true);
    }

    internal static void VerifyFooter(BinaryReader reader, long headerEnd, long expectedSize) {
        var original = reader.BaseStream.Position;
        // The file length must equal the recorded size exactly; trailing or missing bytes fail,
        // and the footer is read from its last 20 bytes.
        if (expectedSize != reader.BaseStream.Length || expectedSize < headerEnd + FooterBytes)
            throw new InvalidDataException("Incomplete recording file.");
        reader.BaseStream.Position = expectedSize - FooterBytes;
        if (reader.ReadInt64() != FooterMagic || reader.ReadInt64() != expectedSize ||
            reader.ReadUInt32() != HeaderCrc(reader.BaseStream, headerEnd))
            throw new InvalidDataException("Invalid recording commit/footer or index checksum.");
        reader.BaseStream.Position = original;
    }
}
