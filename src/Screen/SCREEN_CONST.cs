/*
 * Holds screen-sharing limits and timings, a block-index scheme, and type codes. Block 32 × 32
 * pixels, up to 256 per axis, so PointToIndex packs the block row into the high byte and the
 * column into the low byte. IndexToPoint returns the block's top-left pixel. Out-of-range
 * coordinates return ushort.MaxValue.
 */
namespace LansaLin.Screen;

using System.Drawing;

public static class SCREEN_CONST {
    public const int MAX_WIDTH = 8192, MAX_HEIGHT = 8192;
    public const int REGION_CAPTURE_MAX_WIDTH = 1920, REGION_CAPTURE_MAX_HEIGHT = 1080;
    public const int BLOCK_SIZE = 32;
    private const int X_COUNT = MAX_WIDTH / BLOCK_SIZE;
    private const int Y_COUNT = MAX_HEIGHT / BLOCK_SIZE;

    public const int GRABBER_SLEEP_MINIMUM = 50;
    public const int GRABBER_SLEEP_NORMAL = 500;
    public const int BITMAP_DECODE_MAX_WAIT = 2000;

    public static ushort PointToIndex(int x, int y) {
        var bx = x / BLOCK_SIZE;
        var by = y / BLOCK_SIZE;
        if (bx < 0 || bx >= X_COUNT || by < 0 || by >= Y_COUNT) {
            D.Assert(false);
            return ushort.MaxValue;
        }
        // Example: (100, 70) is block column 3, row 2, index 0x0203; IndexToPoint gives (96, 64).
        return (ushort)((by & 0xff) << 8 | (bx & 0xff));
    }
    public static Point IndexToPoint(int idx) {
        var by = (idx >> 8) & 0xff;
        return new Point((idx & 0xff) * BLOCK_SIZE, by * BLOCK_SIZE);
    }

    /// <summary>
    /// Flag bits 30, 29 and 24 lie above the low five bits SC_TYPE_MODE_BITMASK selects, so a type
    /// word splits into mode and flags with a bitwise AND.
    /// </summary>
    public const uint SC_TYPE_16BIT = 1 << 30;
    public const uint SC_TYPE_MD5 = 1 << 29;
    public const uint SC_TYPE_C_DEFLATE = 1 << 24;
    public const uint SC_TYPE_RAW = 0;
    public const uint SC_TYPE_256COLOR_INDEX = 1;
    public const uint SC_TYPE_16COLOR_INDEX = 2;
    public const uint SC_TYPE_4COLOR_INDEX = 3;
    public const uint SC_TYPE_2COLOR_INDEX = 4;
    public const uint SC_TYPE_1COLOR = 5;
    public const uint SC_TYPE_MODE_BITMASK = 31;
    public readonly static Color TRANSPARENCY_KEY = Color.FromArgb(191, 192, 191);
}
