/*
 * Maps a drag over a scaled, centered preview back to a pixel rectangle of the source frame, then
 * copies that rectangle out of a BGRA frame. Fit gives the box the image is drawn in, FromDrag
 * turns drag points within that box into a PixelRegion, and Crop extracts those pixels.
 */
using System;

namespace LansaLin.Broadcast.Region;

internal readonly record struct PixelRegion(int X, int Y, int Width, int Height);
internal readonly record struct FitBox(double X, double Y, double Width, double Height);

internal sealed record RawFrame(int Width, int Height, byte[] Bgra)
{
    internal RawFrame Crop(PixelRegion region)
    {
        // Bounds are tested as Width > Width - X, so X + Width is never computed and cannot
        // overflow.
        if (region.X < 0 || region.Y < 0 || region.Width <= 0 || region.Height <= 0 ||
            region.Width > Width - region.X || region.Height > Height - region.Y)
            throw new ArgumentOutOfRangeException(nameof(region));
        var rowBytes = checked(region.Width * 4);
        var pixels = new byte[checked(rowBytes * region.Height)];
        for (var row = 0; row < region.Height; row++)
        {
            // Each pixel is four bytes; e.g. in a 10-pixel-wide frame, region X=2, Y=1, row 0
            // starts at byte (1*10+2)*4 = 48.
            var source = checked(((region.Y + row) * Width + region.X) * 4);
            Bgra.AsSpan(source, rowBytes).CopyTo(pixels.AsSpan(row * rowBytes, rowBytes));
        }
        return new(region.Width, region.Height, pixels);
    }
}

internal static class RegionMath
{
    internal static FitBox Fit(double width, double height, int pixelsWide, int pixelsHigh)
    {
        if (width <= 0 || height <= 0 || pixelsWide <= 0 || pixelsHigh <= 0) return default;
        // The smaller ratio keeps the whole image visible with equal margins; e.g. a 200x100 area
        // and a 400x100 image give scale 0.5, drawn 200x50 at (0, 25).
        var scale = Math.Min(width / pixelsWide, height / pixelsHigh);
        var drawnWidth = pixelsWide * scale;
        var drawnHeight = pixelsHigh * scale;
        return new((width - drawnWidth) / 2, (height - drawnHeight) / 2, drawnWidth, drawnHeight);
    }

    internal static PixelRegion? FromDrag(
        FitBox image, int width, int height, double x1, double y1, double x2, double y2)
    {
        if (image.Width <= 0 || image.Height <= 0 || width <= 0 || height <= 0 ||
            !double.IsFinite(x1) || !double.IsFinite(y1) || !double.IsFinite(x2) || !double.IsFinite(y2))
            return null;

        // Points are made relative to the drawn box and clamped to it, so a drag leaving the image
        // stops at its border.
        var left = Math.Clamp((x1 - image.X) / image.Width, 0, 1) * width;
        var right = Math.Clamp((x2 - image.X) / image.Width, 0, 1) * width;
        var top = Math.Clamp((y1 - image.Y) / image.Height, 0, 1) * height;
        var bottom = Math.Clamp((y2 - image.Y) / image.Height, 0, 1) * height;
        left = SnapBoundary(left);
        right = SnapBoundary(right);
        top = SnapBoundary(top);
        bottom = SnapBoundary(bottom);
        if (left == right || top == bottom) return null;

        // Floor and Ceiling widen the region to cover partly selected pixels, and Min/Max make
        // drag direction irrelevant; e.g. left 100.4, right 20 gives X=20, Width=81.
        var minX = (int)Math.Floor(Math.Min(left, right));
        var maxX = (int)Math.Ceiling(Math.Max(left, right));
        var minY = (int)Math.Floor(Math.Min(top, bottom));
        var maxY = (int)Math.Ceiling(Math.Max(top, bottom));
        return new(minX, minY, maxX - minX, maxY - minY);
    }

    static double SnapBoundary(double pixel)
    {
        var rounded = Math.Round(pixel);
        // Values within eight units in the last place of the nearest integer snap to it, so
        // scaling error does not make Floor or Ceiling add a pixel.
        var tolerance = 8 * (Math.BitIncrement(rounded) - rounded);
        return Math.Abs(pixel - rounded) <= tolerance ? rounded : pixel;
    }
}
