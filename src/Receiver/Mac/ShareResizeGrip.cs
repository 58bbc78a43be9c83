/*
 * Resizes the owner window when its transparent, right-aligned strip is dragged with the left
 * button in the normal window state. A press records the pointer position relative to the owner
 * and the current client size, each move sets the window's width and height from that size plus
 * the pointer offset, clamped to the window's limits, and release or loss of capture ends the
 * drag.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;

namespace LansaLin.Receiver.Mac;
internal sealed class ShareResizeGrip : Control
{
    /// <summary>
    /// The strip's width in device-independent units, which the constructor applies.
    /// </summary>
    internal const int HitWidth = 6;
    private readonly Window owner;
    private IPointer? pointer;
    private Point start;
    private Size initial;
    internal ShareResizeGrip(Window owner)
    {
        this.owner = owner;
        Width = HitWidth;
        HorizontalAlignment = HorizontalAlignment.Right;
        Cursor = new Cursor(StandardCursorType.BottomRightCorner);
        AutomationProperties.SetName(this, "공유 영역 크기 조절");
        ToolTip.SetTip(this, "드래그하여 공유 영역 크기 조절");
    }
    public override void Render(DrawingContext context)
    {
        // Keep the teacher drawing canvas free of a visible UI handle.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (pointer is not null || owner.WindowState != WindowState.Normal
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        // Positions are taken relative to the owner rather than the grip, since the right-aligned
        // grip moves as the window widens.
        start = e.GetPosition(owner);
        initial = owner.ClientSize;
        pointer = e.Pointer;
        pointer.Capture(this);
        e.Handled = true;
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (!ReferenceEquals(e.Pointer, pointer))
        {
            return;
        }
        var delta = e.GetPosition(owner) - start;
        // Dragging 40 units right from a 500-wide client asks for width 540, limited to MinWidth
        // and MaxWidth.
        owner.Width = Math.Clamp(initial.Width + delta.X, owner.MinWidth, owner.MaxWidth);
        owner.Height = Math.Clamp(initial.Height + delta.Y, owner.MinHeight, owner.MaxHeight);
        e.Handled = true;
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (!ReferenceEquals(e.Pointer, pointer))
        {
            return;
        }
        // Releasing capture leads to OnPointerCaptureLost, which clears pointer.
        e.Pointer.Capture(null);
        e.Handled = true;
    }
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        if (ReferenceEquals(e.Pointer, pointer))
        {
            pointer = null;
        }
    }
}
