/*
 * Shows a transparent Avalonia control on macOS that outlines a screen region, paints teacher ink
 * over it, and turns left-button drags into ink strokes, erasures or shapes. Native AppKit and
 * CoreGraphics calls made through objc_msgSend clear the host window's background, switch whether
 * the window ignores mouse events, and map the control's bounds to pixel coordinates in a display
 * capture. The pointer handlers share the captured pointer and the anchor and last fields: a press
 * begins an ink action, a move extends pen or eraser segments, and a release commits a shape.
 * SetDrawing changes mode and drops any drag in progress.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using LansaLin.Broadcast.Region;
using PixelPoint = Avalonia.PixelPoint;

namespace LansaLin.Receiver.Mac;
internal sealed class ShareRegionSurface : Control
{
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// Render draws this 2-pixel outline inset by one pixel inside the bounds.
    /// </summary>
    private static readonly IPen Marker = new Pen(new SolidColorBrush(Color.Parse("#C5A9ED")), 2);
    /// <summary>
    /// Holds the pointer captured for the current drag, or null between drags; move and release
    /// handlers ignore any other pointer.
    /// </summary>
    private IPointer? pointer;
    /// <summary>
    /// Both are control-local pixel coordinates from ToPixel: anchor is the press point and last is
    /// the most recently applied point.
    /// </summary>
    private PixelPoint last, anchor;
    /// <summary>
    /// Caches the value last sent to setIgnoresMouseEvents:, so the native call happens only when
    /// the routing changes.
    /// </summary>
    private bool passingMouse;
    internal ShareRegionInk? Ink { get; set; }
    internal bool Drawing { get; private set; }
    internal TeacherInkTool Tool { get; set; }
    internal int EraserWidth { get; set; } = 8;
    internal event Action<Point>? TextRequested;
    /// <summary>
    /// Pass-through is chosen only when it is allowed, drawing is off, no mouse button is held, and
    /// the cursor lies inside the control, 2 pixels in from the left, top and bottom edges and 6 in
    /// from the right, with Avalonia's hit test also landing on this control.
    /// </summary>
    internal void UpdateMouseRouting(Window owner, bool allowPassThrough)
    {
        var window = GetNativeWindow(owner);
        if (window == nint.Zero)
        {
            return;
        }
        var passThrough = false;
        if (allowPassThrough && !Drawing)
        {
            // Returning while a button is held leaves the current routing as it was, so it cannot
            // flip in the middle of a click or drag.
            if (GetButtons(ObjectiveC.Class("NSEvent"), ObjectiveC.Selector("pressedMouseButtons")) != 0)
            {
                return;
            }
            var cursor = GetPoint(window, ObjectiveC.Selector("mouseLocationOutsideOfEventStream"));
            // The cursor location has its origin at the lower left, so Y is flipped against the
            // client height; with a height of 600, a cursor Y of 100 becomes 500.
            Point windowPoint = new(cursor.X, owner.ClientSize.Height - cursor.Y);
            if (owner.TranslatePoint(windowPoint, this) is { } local
                && local.X >= 2 && local.Y >= 2 && local.X < Bounds.Width - 6 && local.Y < Bounds.Height - 2)
            {
                // Native event routing can lag pointer-entered events; confirm with Avalonia's hit tree.
                passThrough = owner.InputHitTest(windowPoint) == this;
            }
        }
        if (passingMouse == passThrough)
        {
            return;
        }
        SetBool(window, ObjectiveC.Selector("setIgnoresMouseEvents:"), passThrough ? (byte)1 : (byte)0);
        passingMouse = passThrough;
    }
    /// <summary>
    /// Makes the native window non-opaque, with a clear background and no shadow, so only what the
    /// controls render is visible; off macOS or without a handle it does nothing.
    /// </summary>
    internal static void ConfigureClearWindow(Window owner)
    {
        var window = GetNativeWindow(owner);
        if (window == nint.Zero)
        {
            return;
        }
        SetBool(window, ObjectiveC.Selector("setOpaque:"), 0);
        SetObject(window,
            ObjectiveC.Selector("setBackgroundColor:"),
            ObjectiveC.Send(ObjectiveC.Class("NSColor"), ObjectiveC.Selector("clearColor")));
        SetBool(window, ObjectiveC.Selector("setHasShadow:"), 0);
    }
    /// <summary>
    /// Returns the NSWindow pointer, asking an NSView handle for its window; callers treat zero as
    /// nothing to act on.
    /// </summary>
    private static nint GetNativeWindow(Window owner)
    {
        if (!OperatingSystem.IsMacOS() || owner.TryGetPlatformHandle() is not { } handle)
        {
            return nint.Zero;
        }
        return handle.HandleDescriptor switch
        {
            "NSWindow" => handle.Handle,
            "NSView" => ObjectiveC.Send(handle.Handle, ObjectiveC.Selector("window")),
            _ => nint.Zero,
        };
    }
    /// <summary>
    /// Returns null when the control is under 2 units in either dimension, cannot be located, is
    /// not on a single display, or rounds to an empty pixel region.
    /// </summary>
    internal RegionWindow.Selection? GetCaptureArea(Window owner)
    {
        if (Bounds.Width < 2 || Bounds.Height < 2
            || this.TranslatePoint(default, owner) is not { } topLeft
            || GetNativeWindow(owner) is var window && window == nint.Zero)
        {
            return null;
        }
        // AppKit's lower-left origin is converted through the display height (0,0 is top-left).
        var screen = ToScreen(window,
            ObjectiveC.Selector("convertPointToScreen:"),
            new NativePoint(topLeft.X, owner.ClientSize.Height - topLeft.Y));
        // With a main display 900 points high, an AppKit screen Y of 700 becomes a top-down y of
        // 200, the control's top edge.
        var y = CGDisplayBounds(CGMainDisplayID()).Height - screen.Y;
        // Ask macOS whose display point is at the control's center, avoiding window-overlap guesses.
        if (CGGetDisplaysWithPoint(new(screen.X + Bounds.Width / 2, y + Bounds.Height / 2), 1, out var display, out var matches) != 0
            || matches == 0)
        {
            return null;
        }
        var displayBounds = CGDisplayBounds(display);
        // The .01 tolerance absorbs floating-point error; a control that extends past the display
        // holding its center gets no selection.
        if (displayBounds.Width <= 0 || displayBounds.Height <= 0 || screen.X < displayBounds.X - .01 || y < displayBounds.Y - .01
            || screen.X + Bounds.Width > displayBounds.X + displayBounds.Width + .01 || y + Bounds.Height > displayBounds.Y + displayBounds.Height + .01)
        {
            return null;
        }
        var capture = ScreenCapture.Describe(display);
        // Scale converts display points to capture pixels; a display 1440 points wide captured at
        // 2880 pixels gives 2, so a left edge at 100.3 points becomes Ceiling(200.6) = 201.
        var scaleX = capture.Width / displayBounds.Width;
        var scaleY = capture.Height / displayBounds.Height;
        // Top and left edges round up; other edges round down so the overlay stays inside its control.
        var left = Math.Max(0, (int)Math.Ceiling((screen.X - displayBounds.X) * scaleX));
        var top = Math.Max(0, (int)Math.Ceiling((y - displayBounds.Y) * scaleY));
        var right = Math.Min(capture.Width, (int)Math.Floor((screen.X + Bounds.Width - displayBounds.X) * scaleX));
        var bottom = Math.Min(capture.Height, (int)Math.Floor((y + Bounds.Height - displayBounds.Y) * scaleY));
        return right <= left || bottom <= top ? null : new RegionWindow.Selection(
            capture, new PixelRegion(left, top, right - left, bottom - top),
            capture.Width, capture.Height, scaleX, scaleY);
    }
    /// <summary>
    /// These match CGPoint and CGRect, whose CGFloat fields are doubles on 64-bit macOS.
    /// </summary>
    private readonly record struct NativePoint(double X, double Y);
    private readonly record struct NativeRect(double X, double Y, double Width, double Height);
    /// <summary>
    /// Every objc_msgSend import shares one entry point, each declared with the argument and return
    /// types of the selector it is used with.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SetBool(nint window, nint selector, byte value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SetObject(nint window, nint selector, nint value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern NativePoint GetPoint(nint window, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nuint GetButtons(nint eventClass, nint selector);
    [DllImport(CoreGraphics)]
    private static extern uint CGMainDisplayID();
    [DllImport(CoreGraphics)]
    private static extern NativeRect CGDisplayBounds(uint display);
    [DllImport(CoreGraphics)]
    private static extern int CGGetDisplaysWithPoint(NativePoint point, uint maximum, out uint display, out uint count);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern NativePoint ToScreen(nint window, nint selector, NativePoint point);
    /// <summary>
    /// Clearing pointer before releasing capture keeps OnPointerReleased from committing a shape,
    /// so a drag in progress is dropped.
    /// </summary>
    internal void SetDrawing(bool drawing)
    {
        Drawing = drawing;
        Cursor = drawing ? new Cursor(StandardCursorType.Cross) : null;
        var active = pointer;
        pointer = null;
        active?.Capture(null);
    }
    public override void Render(DrawingContext context)
    {
        // Filling the whole bounds with a transparent brush lets the entire area register for hit
        // testing.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (Bounds.Width > 2 && Bounds.Height > 2)
        {
            context.DrawRectangle(Marker, new Rect(1, 1, Bounds.Width - 2, Bounds.Height - 2));
        }
        if (Ink is null)
        {
            return;
        }
        Dictionary<uint, IBrush> brushes = [];
        // Each run fills a 1-pixel-high span from Left to Right on row y; brushes are reused
        // within this frame for runs of the same color.
        foreach (var (y, row) in Ink.Snapshot().Rows)
        {
            foreach (var run in row)
            {
                if (!brushes.TryGetValue(run.Color, out var brush))
                {
                    brush = brushes[run.Color] = new SolidColorBrush(Color.FromUInt32(run.Color));
                }
                context.FillRectangle(brush,
                    new(run.Left, y, run.Right - run.Left, 1));
            }
        }
        // During a drag with a shape tool, a preview runs from anchor to last using the ink color
        // and width; the ink itself changes only on release.
        if (pointer is not null && Tool is not (TeacherInkTool.Pen or TeacherInkTool.Text or TeacherInkTool.Eraser))
        {
            var pen = new Pen(new SolidColorBrush(Color.FromUInt32(Ink.Color)), Ink.Width);
            Point p1 = new(anchor.X, anchor.Y), p2 = new(last.X, last.Y);
            var rect = new Rect(p1, p2).Normalize();
            if (Tool is TeacherInkTool.Rectangle or TeacherInkTool.FilledRectangle)
            {
                context.DrawRectangle(Tool == TeacherInkTool.FilledRectangle ? pen.Brush : null, pen, rect);
            }
            else if (Tool is TeacherInkTool.Ellipse or TeacherInkTool.FilledEllipse)
            {
                context.DrawEllipse(Tool == TeacherInkTool.FilledEllipse ? pen.Brush : null, pen, rect);
            }
            else
            {
                context.DrawLine(pen, p1, p2);
            }
        }
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Ignores presses while not drawing, without ink, during another drag, or from any button
        // but the left.
        if (!Drawing || Ink is null || pointer is not null
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        // The text tool captures nothing and reports the press position in control coordinates.
        if (Tool is TeacherInkTool.Text)
        {
            TextRequested?.Invoke(e.GetPosition(this));
            e.Handled = true;
            return;
        }
        pointer = e.Pointer;
        pointer.Capture(this);
        anchor = last = ToPixel(e.GetPosition(this));
        Ink.BeginAction();
        // The pen adds a zero-length segment so a single click leaves a dot; the eraser clears
        // around the press point.
        if (Tool == TeacherInkTool.Pen)
        {
            Ink.Add(last, last);
        }
        else if (Tool == TeacherInkTool.Eraser)
        {
            Ink.Erase(last, last, EraserWidth);
        }
        InvalidateVisual();
        e.Handled = true;
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (!ReferenceEquals(pointer, e.Pointer) || Ink is null)
        {
            return;
        }
        var point = ToPixel(e.GetPosition(this));
        // Moves that stay inside the same pixel add nothing.
        if (point == last)
        {
            return;
        }
        if (Tool == TeacherInkTool.Pen)
        {
            Ink.Add(last, point);
        }
        else if (Tool == TeacherInkTool.Eraser)
        {
            Ink.Erase(last, point, EraserWidth);
        }
        last = point;
        InvalidateVisual();
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (!ReferenceEquals(pointer, e.Pointer))
        {
            return;
        }
        if (Ink is not null && Tool is not (TeacherInkTool.Pen or TeacherInkTool.Text or TeacherInkTool.Eraser))
        {
            // The shape ends at the release position rather than at last.
            Ink.Shape(Tool, anchor, ToPixel(e.GetPosition(this)));
        }
        // Clearing pointer first leaves the capture-lost handler with nothing to do.
        pointer = null;
        e.Pointer.Capture(null);
        InvalidateVisual();
    }
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        // Losing capture from elsewhere ends the drag without committing a shape.
        if (ReferenceEquals(pointer, e.Pointer))
        {
            pointer = null;
        }
    }
    /// <summary>
    /// Truncates toward zero and clamps to the control's pixel range; with a width of 300.5 the
    /// largest X is 300, and an X of -3.7 becomes 0.
    /// </summary>
    private PixelPoint ToPixel(Point point) => new(
        Math.Clamp((int)point.X, 0, Math.Max(0, (int)Math.Ceiling(Bounds.Width) - 1)),
        Math.Clamp((int)point.Y, 0, Math.Max(0, (int)Math.Ceiling(Bounds.Height) - 1)));
}
