/*
 * Rebuilds a BGRA screen image from big-endian screen packets. Receive either stages the next
 * frame size, buffers a compressed block by tile index, or handles a control. A commit control
 * applies the staged size, unpacks each buffered block with PackLib into its tile and raises
 * FrameReady with a copy. Other controls reset everything, or deliver a solid fill or a
 * pre-encoded image. Size and block packets must arrive before the commit that uses them, because
 * all of this is state kept between calls.
 */
using System.Buffers.Binary;
using System.IO;
using LansaLin.Screen;

namespace LansaLin.Receiver;

/// <summary>원본 화면 모드와 JPEG 보조 모드 모두에 사용할 수 있는 BGRA 프레임입니다.</summary>
public sealed record ScreenFrame(int Width, int Height, byte[] Bgra, byte[]? EncodedImage = null);

/// <summary>PackLib 블록 형식의 화면 패킷을 BGRA 프레임으로 복원합니다.</summary>
public sealed class ScreenDecoder
{
    private int width;
    private int height;
    private int nextWidth;
    private int nextHeight;
    private byte[] pixels = Array.Empty<byte>();
    /// <summary>
    /// Blocks staged since the last commit. A repeated index replaces the earlier block.
    /// </summary>
    private readonly Dictionary<ushort, (uint Header, byte[] Bits, byte[]? Secondary)> pending = new();
    public event Action<ScreenFrame>? FrameReady;

    public void Reset()
    {
        width = height = nextWidth = nextHeight = 0;
        pixels = Array.Empty<byte>();
        pending.Clear();
        // Publishes an empty 0×0 frame so listeners can clear their display.
        FrameReady?.Invoke(new(0, 0, Array.Empty<byte>()));
    }

    public void Receive(byte[] payload)
    {
        var reader = new WireReader(payload);
        // Payloads whose first word is non-zero are dropped silently rather than rejected.
        if (reader.U16() != 0) return;
        switch (reader.U16())
        {
            case 2:
                // The new size takes effect only at the next commit; the current width and height
                // stay unchanged.
                nextWidth = reader.U16();
                nextHeight = reader.U16();
                ValidateSize(nextWidth, nextHeight);
                reader.End();
                break;
            case 4:
            {
                var index = reader.U16();
                var header = reader.U32();
                // With the MD5 flag set, the last MD5_LENGTH bytes are split off as secondary
                // data, and everything before them is the block body.
                var secondaryLength = (header & SCREEN_CONST.SC_TYPE_MD5) != 0 ? GLOBAL_CONST.MD5_LENGTH : 0;
                var bits = reader.Bytes(reader.Remaining - secondaryLength);
                if (bits.Length > 4096) throw new InvalidDataException("화면 블록이 너무 큽니다.");
                var secondary = secondaryLength == 0 ? null : reader.Bytes(secondaryLength);
                pending[index] = (header, bits, secondary);
                break;
            }
            case 1:
                switch (reader.U16())
                {
                    case 1:
                        reader.End();
                        Commit();
                        break;
                    case 2:
                        reader.End();
                        Reset();
                        break;
                    case 3:
                    {
                        var format = reader.U16();
                        var imageWidth = reader.U16();
                        var imageHeight = reader.U16();
                        ValidateSize(imageWidth, imageHeight);
                        if (format == 1)
                        {
                            var key = reader.U32();
                            reader.End();
                            // A solid fill replaces the canvas outright. Staged blocks are
                            // dropped, and both the current and staged sizes become the image
                            // size, so a later commit does not reallocate.
                            pending.Clear(); width = nextWidth = imageWidth; height = nextHeight = imageHeight;
                            pixels = new byte[checked(imageWidth * imageHeight * 4)];
                            for (var i = 0; i < pixels.Length; i += 4)
                                BinaryPrimitives.WriteUInt32LittleEndian(pixels.AsSpan(i), key | 0xFF000000U);
                            Publish();
                        }
                        else if (format == 2)
                        {
                            var length = checked((int)reader.U32());
                            var encoded = reader.Bytes(length);
                            reader.End();
                            // Encoded images bypass the canvas. The frame carries an empty Bgra
                            // array and leaves width, height and pixels untouched.
                            FrameReady?.Invoke(new(imageWidth, imageHeight, Array.Empty<byte>(), encoded));
                        }
                        else throw new InvalidDataException("알 수 없는 단일 화면 형식입니다.");
                        break;
                    }
                    default: throw new InvalidDataException("알 수 없는 화면 제어입니다.");
                }
                break;
            default: throw new InvalidDataException("알 수 없는 화면 패킷입니다.");
        }
    }

    private void Commit()
    {
        // A commit with no staged size acts as a reset.
        if (nextWidth == 0 && nextHeight == 0) { Reset(); return; }
        ValidateSize(nextWidth, nextHeight);
        // Reallocating only on a size change keeps tiles from the previous frame, so a commit may
        // carry only changed blocks.
        if (width != nextWidth || height != nextHeight)
        {
            width = nextWidth; height = nextHeight;
            pixels = new byte[checked(width * height * 4)];
        }
        foreach (var (index, block) in pending)
        {
            // The low byte of the index is the tile column and the high byte the row. For example,
            // index 0x0203 gives x = 3·BLOCK_SIZE and y = 2·BLOCK_SIZE.
            var x = (index & 0xFF) * SCREEN_CONST.BLOCK_SIZE;
            var y = (index >> 8) * SCREEN_CONST.BLOCK_SIZE;
            if (x >= width || y >= height) throw new InvalidDataException("화면 블록 좌표가 잘못되었습니다.");
            // Edge tiles are clipped to the canvas, so the unpacked size must match the clipped
            // area rather than a full block.
            var actualWidth = Math.Min(SCREEN_CONST.BLOCK_SIZE, width - x);
            var actualHeight = Math.Min(SCREEN_CONST.BLOCK_SIZE, height - y);
            var bytesPerPixel = (block.Header & SCREEN_CONST.SC_TYPE_16BIT) != 0 ? 2 : 3;
            byte[] unpacked;
            try { unpacked = PackLib.Unpack(new PackLib.UnpackStruct(block.Header, block.Bits, block.Secondary), actualWidth * actualHeight); }
            catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException)
            { throw new InvalidDataException("화면 압축 데이터가 잘못되었습니다."); }
            if (unpacked is null || unpacked.Length != actualWidth * actualHeight * bytesPerPixel)
                throw new InvalidDataException("화면 픽셀 수가 일치하지 않습니다.");
            for (var row = 0; row < actualHeight; row++)
                for (var column = 0; column < actualWidth; column++)
                {
                    var source = (row * actualWidth + column) * bytesPerPixel;
                    var target = ((y + row) * width + x + column) * 4;
                    if (bytesPerPixel == 3)
                    {
                        pixels[target] = unpacked[source]; pixels[target + 1] = unpacked[source + 1]; pixels[target + 2] = unpacked[source + 2];
                    }
                    else
                    {
                        var value = BinaryPrimitives.ReadUInt16LittleEndian(unpacked.AsSpan(source));
                        // 16-bit pixels are 5-6-5 with blue in the low bits, and each channel
                        // scales to 0..255. For example, green 63 becomes 255 and blue 16 becomes
                        // 131.
                        pixels[target] = (byte)((value & 31) * 255 / 31);
                        pixels[target + 1] = (byte)((value >> 5 & 63) * 255 / 63);
                        pixels[target + 2] = (byte)((value >> 11 & 31) * 255 / 31);
                    }
                    pixels[target + 3] = 255;
                }
        }
        pending.Clear();
        Publish();
    }

    /// <summary>
    /// Subscribers get a clone, so later commits never alter a frame already handed out.
    /// </summary>
    private void Publish() => FrameReady?.Invoke(new(width, height, (byte[])pixels.Clone()));
    private static void ValidateSize(int w, int h)
    { if (w <= 0 || h <= 0 || w > SCREEN_CONST.MAX_WIDTH || h > SCREEN_CONST.MAX_HEIGHT) throw new InvalidDataException("화면 크기가 지원 범위를 벗어났습니다."); }
}
