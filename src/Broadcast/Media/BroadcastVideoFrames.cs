/*
 * Turns captured BGRA screen frames into screen packets. BgraFrame checks its size limits and that
 * its buffer covers every row. Encode splits the frame into BLOCK_SIZE tiles and packs each tile
 * as BGR through PackLib. With a baseline of the same size, only the tiles whose colour bytes
 * differ from the baseline are packed. Otherwise every tile is packed and the result is marked
 * full. The tile packets are framed by a start packet carrying the width and height and by an end
 * packet. When no tile changed, the result is empty.
 */
using System.Buffers.Binary;
using LansaLin.Screen;

namespace LansaLin.Broadcast.Media;

public sealed class BgraFrame
{
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public ReadOnlyMemory<byte> Pixels { get; }


    public BgraFrame(int width, int height, int stride, ReadOnlyMemory<byte> pixels)
    {
        if (width < 1 || width > SCREEN_CONST.MAX_WIDTH) throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 1 || height > SCREEN_CONST.MAX_HEIGHT) throw new ArgumentOutOfRangeException(nameof(height));
        if (stride < width * 4) throw new ArgumentOutOfRangeException(nameof(stride));
        // The last row needs only width*4 bytes, not a full stride, and long math keeps large
        // sizes from overflowing: width 10, height 3, stride 48 needs 2*48 + 40 = 136 bytes.
        if ((height - 1L) * stride + width * 4L > pixels.Length) throw new ArgumentException("화면 버퍼가 잘렸습니다.", nameof(pixels));//경계값 방어로직
        Width = width; Height = height; Stride = stride; Pixels = pixels;
    }
}

public sealed record EncodedScreenFrame(IReadOnlyList<byte[]> Packets, int BlockCount, bool IsFullFrame);


public static class ScreenFrameEncoder
{
    public static EncodedScreenFrame Encode(BgraFrame current, BgraFrame? baseline = null)
    {
        ArgumentNullException.ThrowIfNull(current);
        // A baseline of a different size cannot be compared tile by tile, so it forces a full
        // frame just like a missing baseline.
        bool forceFull = baseline is null || baseline.Width != current.Width || baseline.Height != current.Height;

        var blocks = new List<byte[]>();
        const int size = SCREEN_CONST.BLOCK_SIZE;
        for (int top = 0; top < current.Height; top += size) {
            for (int left = 0; left < current.Width; left += size) {
                // Tiles on the right and bottom edges are clipped to what is left of the frame.
                int width = Math.Min(size, current.Width - left), height = Math.Min(size, current.Height - top);
                // baseline is only read when forceFull is false, which requires it to be non-null.
                if (forceFull || Differs(current, baseline!, left, top, width, height)) blocks.Add(PackLib.Pack(CopyBgr(current, left, top, width, height), SCREEN_CONST.PointToIndex(left, top), false));
            }
        }
        // BlockCount counts tile packets only; the start and end packets added below are not
        // included.
        int blockCount = blocks.Count; if (blockCount == 0) return new([], 0, false);

        var start = MediaPackets.Allocate(MediaPackets.Screen, 8);
        BinaryPrimitives.WriteUInt16BigEndian(start.AsSpan(5), MediaPackets.TeacherCaster);
        BinaryPrimitives.WriteUInt16BigEndian(start.AsSpan(7), 2);
        // checked makes a width or height above 65535 throw instead of being truncated.
        BinaryPrimitives.WriteUInt16BigEndian(start.AsSpan(9), checked((ushort)current.Width));
        BinaryPrimitives.WriteUInt16BigEndian(start.AsSpan(11), checked((ushort)current.Height));
        blocks.Insert(0, start);
        var end = MediaPackets.Allocate(MediaPackets.Screen, 6);
        BinaryPrimitives.WriteUInt16BigEndian(end.AsSpan(5), MediaPackets.TeacherCaster);
        BinaryPrimitives.WriteUInt16BigEndian(end.AsSpan(7), 1);
        BinaryPrimitives.WriteUInt16BigEndian(end.AsSpan(9), 1);
        blocks.Add(end);
        return new(blocks.AsReadOnly(), blockCount, forceFull);
    }

    static bool Differs(BgraFrame current, BgraFrame baseline,
        int x, int y, int width, int height)
    {
        for (int row = y; row < y + height; row++) {
            // A whole-row comparison runs first; only a row that differs is scanned pixel by
            // pixel.
            ReadOnlySpan<byte> now = current.Pixels.Span.Slice(row * current.Stride + x * 4, width * 4);
            ReadOnlySpan<byte> before = baseline.Pixels.Span.Slice(row * baseline.Stride + x * 4, width * 4);
            if (!now.SequenceEqual(before))
                for (int i = 0; i < now.Length; i += 4)//정방향 스캔
                    if (!now.Slice(i, 3).SequenceEqual(before.Slice(i, 3))) return true;
        }
        return false;
    }
    static byte[] CopyBgr(BgraFrame frame, int x, int y, int width, int height)
    {
        byte[] destination = new byte[width * height * 3];
        int offset = 0;
        for (int row = y; row < y + height; row++) {
            ReadOnlySpan<byte> source = frame.Pixels.Span.Slice(row * frame.Stride + x * 4, width * 4);
            // Copies blue, green and red and drops the fourth byte, producing 3 bytes per pixel.
            for (int i = 0; i < source.Length; i += 4) { source.Slice(i, 3).CopyTo(destination.AsSpan(offset, 3)); offset += 3; }
        }
        return destination;
    }
}
