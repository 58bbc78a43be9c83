/*
 * Maps pixel coordinates of video frames to 32-pixel block indices, with the block row in the high
 * byte and the column in the low byte. IndexToPoint returns the block's top-left pixel, e.g. index
 * 0x0105 gives (160, 32).
 */
namespace LansaLin.Screen;

using System.Drawing;

public static class VIDEO_CONST {
    public const int MAX_WIDTH = 8192, MAX_HEIGHT = 8192;
    public const int BLOCK_SIZE = 32;
    private const int X_COUNT = MAX_WIDTH / BLOCK_SIZE;
    private const int Y_COUNT = MAX_HEIGHT / BLOCK_SIZE;

    public static ushort PointToIndex(int x, int y) {
        var bx = x / BLOCK_SIZE;
        var by = y / BLOCK_SIZE;
        // Coordinates beyond 8191 on either axis return ushort.MaxValue.
        if (bx < 0 || bx >= X_COUNT || by < 0 || by >= Y_COUNT) {
            D.Assert(false);
            return ushort.MaxValue;
        }
        return (ushort)((by & 0xff) << 8 | (bx & 0xff));
    }
    public static Point IndexToPoint(int idx) {
        var by = (idx >> 8) & 0xff;
        return new Point((idx & 0xff) * BLOCK_SIZE, by * BLOCK_SIZE);
    }
}
