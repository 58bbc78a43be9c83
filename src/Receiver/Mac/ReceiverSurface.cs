/*
 * Paints the latest received screen frame, scaled and centred in the control, then draws the
 * whiteboard shapes over it under the same transform so that shape coordinates line up with frame
 * pixels. SetFrame builds a bitmap from either an encoded payload or raw BGRA rows, swaps it in
 * and refreshes sizing through UpdateExtent. Render asks Mapping for a scale and offset, pushes
 * them once, and draws the image and every shape in Board's snapshot inside that transform.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace LansaLin.Receiver.Mac;

/// <summary>
/// An Avalonia <see cref="Control"/> that paints received frames and replays the board
/// shape list on top.
///
/// Why a control and not <c>Image</c>: the board must be drawn in the <i>same</i> transform
/// as the frame, and <c>Image</c> gives no shared coordinate space with its siblings.
/// </summary>
internal sealed class ReceiverSurface : Control, IDisposable
{
    /// <summary>
    /// Codes matched against BoardShape.Style in DrawShape; None and any code not listed here draw
    /// nothing.
    /// </summary>
    private static class ShapeStyle
    {
        public const byte None = 0;
        public const byte Pen = 1;
        public const byte Line = 2;
        public const byte Square = 3;
        public const byte Ellipse = 4;
        public const byte FillSquare = 5;
        public const byte FillEllipse = 6;
        public const byte Text = 7;
        public const byte Arrow = 8;
    }

    private Bitmap? bitmap;
    private int sourceWidth;
    private int sourceHeight;

    public WhiteboardState? Board { get; set; }

    /// <summary><c>true</c> fits to the viewport, <c>false</c> pixel-exact at 1:1.</summary>
    public bool Fit { get; set; } = true;

    /// <summary>
    /// Raised with true when a frame first appears and false when the display is cleared, but not
    /// when one frame replaces another.
    /// </summary>
    public event Action<bool>? FrameAvailabilityChanged;

    public ReceiverSurface()
    {
        ClipToBounds = true;
        MinHeight = 120;
    }

    /// <summary>
    /// Replaces the displayed frame with a complete image, given either as an
    /// encoded image payload or as BGRA8888 raw pixels.
    /// </summary>
    public void SetFrame(ScreenFrame frame)
    {
        // Stays null when the frame has neither a payload nor positive dimensions, which clears
        // the display.
        Bitmap? next = null;
        if (frame.EncodedImage is not null)
        {
            using var stream = new MemoryStream(frame.EncodedImage);
            next = new Bitmap(stream);
        }
        else if (frame.Width > 0 && frame.Height > 0)
        {
            // The product is computed as long so it cannot overflow int; for example, 1920x1080
            // needs at least 8,294,400 bytes.
            if (frame.Bgra is null || (long)frame.Width * frame.Height * 4 > frame.Bgra.Length)
                throw new ArgumentException("Raw frame pixel data does not match its dimensions.", nameof(frame));
            var writeable = new WriteableBitmap(new PixelSize(frame.Width, frame.Height),
                new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            using var locked = writeable.Lock();
            // Copied row by row because the locked buffer's RowBytes stride may be wider than
            // Width*4.
            for (int row = 0; row < frame.Height; row++)
                System.Runtime.InteropServices.Marshal.Copy(
                    frame.Bgra, row * frame.Width * 4,
                    locked.Address + row * locked.RowBytes, frame.Width * 4);
            next = writeable;
        }

        // Read before disposal so that the event compares old and new presence.
        bool available = bitmap is not null;
        bitmap?.Dispose();
        bitmap = next;
        if (available != (next is not null)) FrameAvailabilityChanged?.Invoke(next is not null);
        // Taken from the frame's fields even for encoded images, and Render draws the bitmap into
        // exactly this rectangle.
        sourceWidth = frame.Width;
        sourceHeight = frame.Height;
        UpdateExtent();
        InvalidateVisual();
    }

    public void UpdateExtent()
    {
        // NaN lets layout size the control in fit mode; at 1:1 it takes the source size, at least
        // 1 so that an empty source still has an extent.
        Width = Fit ? double.NaN : Math.Max(1, sourceWidth);
        Height = Fit ? double.NaN : Math.Max(1, sourceHeight);
        InvalidateMeasure();
        InvalidateVisual();
    }

    private (double Scale, double Tx, double Ty) Mapping()
    {
        // The smaller axis ratio keeps the whole frame visible: 1920x1080 in 960x720 gives
        // min(0.5, 0.667)=0.5, so the frame is 960x540 with offsets (0, 90). Without Fit, offsets
        // can go negative and the clip crops the frame.
        double scale = Fit && sourceWidth > 0 && sourceHeight > 0
            ? Math.Min(Bounds.Width / sourceWidth, Bounds.Height / sourceHeight)
            : 1;
        return (scale, (Bounds.Width - sourceWidth * scale) / 2, (Bounds.Height - sourceHeight * scale) / 2);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Drawn first and over the whole control, so an empty surface still shows the background.
        context.FillRectangle(MacAppearance.Screen, Bounds.WithX(0).WithY(0));
        if (bitmap is null) return;

        var (scale, tx, ty) = Mapping();
        // A source point p lands at p*scale + (tx, ty), so the image and the shapes share source
        // coordinates.
        using (context.PushClip(new Rect(Bounds.Size)))
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(tx, ty)))
        {
            context.DrawImage(bitmap, new Rect(0, 0, sourceWidth, sourceHeight));
            foreach (var shape in Board?.Snapshot ?? [])
                DrawShape(context, shape);
        }
    }

    private static void DrawShape(DrawingContext ctx, BoardShape shape)
    {
        if (shape.Points.Length == 0 || shape.Style == ShapeStyle.None) return;
        var brush = new SolidColorBrush(Color.FromUInt32(shape.Color));
        // Thickness is truncated to whole pixels and kept at least 1.
        var pen = new Pen(brush, Math.Max(1, (int)shape.Size), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        var a = new Point(shape.Points[0].X, shape.Points[0].Y);
        var b = new Point(shape.Points[^1].X, shape.Points[^1].Y);
        // Built from the first and last points only; Normalize makes drags up or left still give a
        // positive size.
        var rect = new Rect(a, b).Normalize();

        switch (shape.Style)
        {
            case ShapeStyle.Pen:
                // A single-point stroke becomes a dot whose diameter is the pen width.
                if (shape.Points.Length == 1) ctx.DrawEllipse(brush, null, a, pen.Thickness / 2, pen.Thickness / 2);
                for (int i = 1; i < shape.Points.Length; i++)
                    ctx.DrawLine(pen, new Point(shape.Points[i - 1].X, shape.Points[i - 1].Y), new Point(shape.Points[i].X, shape.Points[i].Y));
                break;
            case ShapeStyle.Line: ctx.DrawLine(pen, a, b); break;
            case ShapeStyle.Square: ctx.DrawRectangle(null, pen, rect); break;
            case ShapeStyle.Ellipse: ctx.DrawEllipse(null, pen, rect); break;
            case ShapeStyle.FillSquare: ctx.DrawRectangle(brush, null, rect); break;
            case ShapeStyle.FillEllipse: ctx.DrawEllipse(brush, null, rect); break;
            case ShapeStyle.Text:
                var text = new FormattedText(shape.Text, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface(string.IsNullOrWhiteSpace(shape.Font) ? FontFamily.Default : new FontFamily(shape.Font)),
                    Math.Max(8, (int)shape.Size) * 96d / 72d, brush);
                ctx.DrawText(text, a);
                break;
            case ShapeStyle.Arrow:
                ctx.DrawLine(pen, a, b);
                // The head is two strokes back from b at ±0.5 radians of the line direction, with
                // a length of at least 10; size 4 gives 16.
                double angle = Math.Atan2(b.Y - a.Y, b.X - a.X), head = Math.Max(10, shape.Size * 4);
                ctx.DrawLine(pen, b, new Point(b.X - head * Math.Cos(angle - .5), b.Y - head * Math.Sin(angle - .5)));
                ctx.DrawLine(pen, b, new Point(b.X - head * Math.Cos(angle + .5), b.Y - head * Math.Sin(angle + .5)));
                break;
        }
    }

    /// <summary>
    /// Clears the frame without raising FrameAvailabilityChanged; a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        bitmap?.Dispose();
        bitmap = null;
    }
}
