/*
 * Builds a small recording in memory and plays it back with VodPlayback. Recording writes the
 * header, two screen keys, a board packet and two chat records through RecordingFormat, then goes
 * back to fill in the index position and the key table and seals the file. The tests check playing
 * through, seeking back to the key before a time, and refusing a damaged footer or record.
 */
using System.Buffers.Binary;
using LansaLin;
using LansaLin.Broadcast.Media;
using LansaLin.Receiver;

namespace LansaLin.Tests;

public class VodPlaybackTests
{
    private static byte[] Packet(byte token, byte[] payload)
    {
        // Frames a payload as a token byte plus a big-endian length, the same layout WireFraming
        // reads.
        var packet = new byte[5 + payload.Length];
        packet[0] = token;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), payload.Length);
        payload.CopyTo(packet, 5);
        return packet;
    }

    private static BgraFrame Frame(byte shade) => new(40, 40, 160, Enumerable.Repeat(shade, 40 * 40 * 4).ToArray());

    /// <summary>
    /// A recording with a key at 0 and a key at 100 whose snapshot holds the second screen.
    /// </summary>
    private static byte[] Recording(out long recordStart)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write("LANSALIN_VOD"); writer.Write(GLOBAL_CONST.VOD_VERSION); writer.Write("녹화기"); writer.Write("자료구조");
        writer.Write(new DateTime(2026, 12, 1).ToBinary()); writer.Write(200L);
        // Zero for now; it is overwritten once the end of the data is known.
        var index = stream.Position; writer.Write(0L);
        // Two keys, each a 64-bit time and a 64-bit position, with 32 zero bytes reserved and
        // filled in after the records.
        writer.Write(2); var keys = stream.Position; writer.Write(new byte[32]);
        writer.Write(1); writer.Write(5u); writer.Write("강사"); writer.Write((byte)0);
        var headerEnd = recordStart = stream.Position;

        var board = new WireWriter().U16(0).U16(0x101).U16(3).U16(4).U8(2).U32(0xFF0000FF).U16(4).U16(9).U16(9).ToArray();
        foreach (var packet in ScreenFrameEncoder.Encode(Frame(10)).Packets) RecordingFormat.WriteRecord(writer, 0, packet, false);
        RecordingFormat.WriteRecord(writer, 0, Packet(30, board), false);
        RecordingFormat.WriteRecord(writer, 10, Packet(170, new WireWriter().U16(2001).U32(5).U64(0).Text("시작합니다").ToArray()), false);
        var second = stream.Position;
        // The second key's packets are written with the flag set, unlike the first key's.
        foreach (var packet in ScreenFrameEncoder.Encode(Frame(90)).Packets) RecordingFormat.WriteRecord(writer, 100, packet, true);
        RecordingFormat.WriteRecord(writer, 150, Packet(170, new WireWriter().U16(2001).U32(5).U64(0).Text("끝").ToArray()), false);
        var dataEnd = stream.Position;

        // The index position is the end of the data plus the footer size.
        stream.Position = index; writer.Write(dataEnd + RecordingFormat.FooterBytes);
        // Key table: time 0 at the first record, time 100 at the second key.
        stream.Position = keys; writer.Write(0L); writer.Write(headerEnd); writer.Write(100L); writer.Write(second);
        RecordingFormat.Seal(writer, headerEnd, dataEnd);
        return stream.ToArray();
    }

    [Fact]
    public void PlaysAndSeeksBackToAKeySnapshot()
    {
        using var playback = new VodPlayback(new MemoryStream(Recording(out _)));
        var frames = new List<ScreenFrame>();
        var chat = new List<ChatMessage>();
        playback.Frame += frames.Add;
        playback.Chat += chat.Add;

        Assert.Equal("자료구조", playback.Title);
        // Playing through to 200 gives one frame, shade 10, plus both chat lines and one board
        // stroke with two points; the flagged packets at 100 produce no frame.
        Assert.True(playback.Advance(200, false));
        Assert.Equal([10], frames.Select(f => f.Bgra[0]));
        Assert.Equal(["강사:시작합니다", "강사:끝"], chat.Select(m => m.Name + ":" + m.Text));
        Assert.Equal(2, Assert.Single(playback.Board.Snapshot).Points.Length);

        // Seeking clears the board, and replaying to 120 shows shade 90 from the key at 100; the
        // chat at 150 is not delivered again, so the count stays 2.
        playback.Seek(120);
        Assert.Empty(playback.Board.Snapshot);
        Assert.True(playback.Advance(120, true));
        Assert.Equal(90, frames[^1].Bgra[0]);
        Assert.Equal(2, chat.Count);
    }

    [Fact]
    public void DamagedFooterOrRecordIsRefused()
    {
        var footer = Recording(out _);
        // Flipping a byte near the end breaks the footer, so the constructor refuses the stream.
        footer[^3] ^= 1;
        Assert.Throws<InvalidDataException>(() => new VodPlayback(new MemoryStream(footer)));

        var record = Recording(out var recordStart);
        // This flips a byte inside the first record's body; the constructor still accepts the
        // stream, and the damage only surfaces when Advance reaches that record.
        record[recordStart + RecordingFormat.RecordHeaderBytes + 6] ^= 1;
        using var playback = new VodPlayback(new MemoryStream(record));
        Assert.Throws<InvalidDataException>(() => playback.Advance(200, false));
    }
}
