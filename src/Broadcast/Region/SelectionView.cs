/*
 * Shows a frozen BGRA frame scaled into the control's bounds and lets the user drag out a
 * rectangle measured in source pixels. SetFrame turns the frame into a bitmap and clears any
 * selection. A left press inside the fitted image captures the pointer, each move recomputes the
 * region through RegionMath.FromDrag and raises SelectionChanged, and release raises
 * SelectionCommitted. Escape or lost capture mid-drag restores the region from before the press,
 * while Escape with no drag clears it. Rendering shades the image outside the region and outlines
 * it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace LansaLin.Broadcast.Region;

/// <summary>Freezes one frame and selects one source rectangle.</summary>
internal sealed class SelectionView : Control, IDisposable
{
    static readonly IBrush Backdrop = new SolidColorBrush(Color.Parse("#17211D"));
    static readonly IBrush Shade = new SolidColorBrush(Color.FromArgb(145, 9, 16, 12));
    static readonly IPen Outline = new Pen(new SolidColorBrush(Color.Parse("#A7F2CD")), 1.5);

    /// <summary>
    /// Owned by this control: disposed when SetFrame replaces it and in Dispose.
    /// </summary>
    WriteableBitmap? bitmap;
    /// <summary>
    /// Non-null only while a drag is in progress, so it doubles as the drag flag.
    /// </summary>
    IPointer? pointer;
    Point anchor;
    /// <summary>
    /// previous is the region from before the current drag, kept so a cancelled drag can put it
    /// back.
    /// </summary>
    PixelRegion? region, previous;

    /// <summary>Raised with null while the selection is cancelled or empty.</summary>
    public event Action<PixelRegion?>? SelectionChanged;
    /// <summary>Raised after a non-empty drag is released.</summary>
    public event Action<PixelRegion>? SelectionCommitted;

    public SelectionView()
    {
        ClipToBounds = true;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    /// <summary>Copies a BGRA frame into an Avalonia bitmap. Caller owns disposal.</summary>
    public static unsafe WriteableBitmap ToBitmap(RawFrame frame)
    {
        var result = new WriteableBitmap(
            new PixelSize(frame.Width, frame.Height),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Premul);
        using var locked = result.Lock();
        // Source rows are packed at 4 bytes per pixel, but destination rows advance by
        // locked.RowBytes, which may include padding, so rows are copied one at a time; checked
        // throws on overflow instead of wrapping.
        int rowBytes = checked(frame.Width * 4);

        for (int y = 0; y < frame.Height; y++)
        {
            var destination = new Span<byte>(
                (void*)IntPtr.Add(locked.Address, y * locked.RowBytes),
                rowBytes);
            frame.Bgra.AsSpan(y * rowBytes, rowBytes).CopyTo(destination);
        }
        return result;
    }

    public void SetFrame(RawFrame? frame)
    {
        CancelDrag();
        bitmap?.Dispose();
        // Clear follows because the old region's coordinates belong to the previous frame.
        bitmap = frame is null ? null : ToBitmap(frame);
        Clear();
    }

    public void Clear()
    {
        CancelDrag();
        region = null;
        SelectionChanged?.Invoke(null);
        InvalidateVisual();
    }

    /// <summary>
    /// With no bitmap this is a default, zero-sized box.
    /// </summary>
    FitBox Fitted => bitmap is null
        ? default
        : RegionMath.Fit(Bounds.Width, Bounds.Height, bitmap.PixelSize.Width, bitmap.PixelSize.Height);

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Backdrop, new Rect(Bounds.Size));
        if (bitmap is null) return;

        FitBox fit = Fitted;
        var target = new Rect(fit.X, fit.Y, fit.Width, fit.Height);
        context.DrawImage(bitmap, new Rect(bitmap.Size), target);
        if (region is not PixelRegion value) return;

        // Maps source pixels to control coordinates, e.g. a 1920-wide bitmap fitted 960 wide at X
        // 20 puts region X 400 at 20 + 400 * 960 / 1920 = 220.
        double x = fit.X + value.X * fit.Width / bitmap.PixelSize.Width;
        double y = fit.Y + value.Y * fit.Height / bitmap.PixelSize.Height;
        double width = value.Width * fit.Width / bitmap.PixelSize.Width;
        double height = value.Height * fit.Height / bitmap.PixelSize.Height;

        // Four bands cover everything but the region: full-width strips above and below,
        // region-height strips left and right.
        context.FillRectangle(Shade, new Rect(fit.X, fit.Y, fit.Width, y - fit.Y));
        context.FillRectangle(Shade, new Rect(fit.X, y + height,
            fit.Width, Math.Max(0, fit.Y + fit.Height - y - height)));
        context.FillRectangle(Shade, new Rect(fit.X, y, x - fit.X, height));
        context.FillRectangle(Shade, new Rect(x + width, y,
            Math.Max(0, fit.X + fit.Width - x - width), height));
        context.DrawRectangle(Outline, new Rect(x, y, width, height));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Ignore presses with no frame or while a drag already holds a pointer.
        if (bitmap is null || pointer is not null) return;
        var point = e.GetCurrentPoint(this);
        if (point.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;

        var position = e.GetPosition(this);
        FitBox fit = Fitted;
        // Presses on the bars beside the fitted image are ignored; right and bottom edges are
        // exclusive.
        if (position.X < fit.X || position.X >= fit.X + fit.Width ||
            position.Y < fit.Y || position.Y >= fit.Y + fit.Height) return;

        Focus();
        previous = region;
        anchor = position;
        pointer = e.Pointer;
        pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Equals(e.Pointer, pointer)) Update(e.GetPosition(this));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!Equals(e.Pointer, pointer) ||
            e.GetCurrentPoint(this).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonReleased)
            return;

        // Applies the release position before ending the drag, so the committed region matches
        // where the button came up.
        Update(e.GetPosition(this));
        CancelDrag();
        if (region is PixelRegion value) SelectionCommitted?.Invoke(value);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Only a drag taken away from outside reaches here; CancelDrag clears pointer before
        // releasing capture.
        if (pointer is null || !Equals(e.Pointer, pointer)) return;
        pointer = null;
        RestorePrevious();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.Escape) return;

        // With no drag active, Escape drops the whole selection.
        if (pointer is null) Clear();
        else
        {
            CancelDrag();
            RestorePrevious();
        }
        e.Handled = true;
    }

    void RestorePrevious()
    {
        region = previous;
        SelectionChanged?.Invoke(region);
        // Committing the restored region again lets listeners that followed the drag updates
        // return to it.
        if (region is PixelRegion value) SelectionCommitted?.Invoke(value);
        InvalidateVisual();
    }

    void Update(Point end)
    {
        if (bitmap is null) return;
        region = RegionMath.FromDrag(Fitted, bitmap.PixelSize.Width, bitmap.PixelSize.Height,
            anchor.X, anchor.Y, end.X, end.Y);
        SelectionChanged?.Invoke(region);
        InvalidateVisual();
    }

    void CancelDrag()
    {
        // pointer is cleared before Capture(null) so the resulting capture-lost event finds no
        // drag and does not restore previous.
        var active = pointer;
        pointer = null;
        active?.Capture(null);
    }

    public void Dispose()
    {
        CancelDrag();
        bitmap?.Dispose();
        bitmap = null;
    }
}
