/*
 * Shows a movable note card, at most 200 by 200, on an overlay canvas and reports its rendered
 * pixels to listeners. Typing, scrolling, key releases, format changes, drags and resizes all call
 * QueueCapture, which merges a burst of requests into one background-priority dispatcher post.
 * Capture then renders the card into a BGRA premultiplied byte array and raises Changed with the
 * card's clamped position and size. Close hides the card, clears its text and raises Changed with
 * null. Place and QueueCapture do nothing while the canvas is hidden, so nothing is placed or
 * reported until Open or OpenAt runs.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Memo = LansaLin.Receiver.Mac.ShareRegionInk.Memo;

namespace LansaLin.Receiver.Mac;

// Teacher note for macOS. The typed surface is captured as pixels and reported
// together with its position whenever it changes.
sealed class TeacherMemo : Canvas
{
    readonly Border card;
    readonly TextBox editor;
    readonly Flyout formatMenu;
    /// <summary>
    /// dragStart and dragPosition store the pointer point and the card position at the moment of
    /// the press, so each move is applied relative to where the drag began.
    /// </summary>
    Point position = new(350, 12), dragStart, dragPosition;
    Avalonia.Input.IPointer? drag;
    /// <summary>
    /// True from the moment Capture is posted until it runs, so several changes in one burst
    /// produce a single capture.
    /// </summary>
    bool captureQueued;

    /// <summary>
    /// Receives a Memo when the visible card's pixels may have changed, and null when the card is
    /// closed.
    /// </summary>
    internal event Action<Memo?>? Changed;

    internal TeacherMemo()
    {
        editor = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.White,
            Foreground = Brushes.Black,
            BorderThickness = new Thickness(0)
        };
        IsVisible = false;
        ClipToBounds = true;
        ScrollViewer.SetVerticalScrollBarVisibility(editor, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);

        var move = new Border { Background = Brushes.Transparent, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeAll) };
        var close = MacAppearance.Tool("메모 닫기", "M5,5 L15,15 M15,5 L5,15");
        close.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        close.Click += (_, _) => Close();
        var format = MacAppearance.Tool("글자 서식", "M3,16 L8,4 L13,16 M5,12 H11 M13,9 H19 M16,9 V17");
        format.Flyout = formatMenu = BuildFormatMenu();
        var bar = new Grid
        {
            Height = 26,
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        Grid.SetColumn(format, 1);
        Grid.SetColumn(close, 2);
        bar.Children.Add(move);
        bar.Children.Add(format);
        bar.Children.Add(close);
        var surface = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(bar, Dock.Top);
        surface.Children.Add(bar);
        surface.Children.Add(editor);
        card = new Border { Width = 200, Height = 200, Background = Brushes.White, BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(1), Child = surface };
        Children.Add(card);

        move.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;
            // Storing the pointer lets PointerMoved ignore other pointers, and capturing it keeps
            // moves arriving after the pointer leaves the strip.
            drag = e.Pointer;
            dragStart = e.GetPosition(this);
            dragPosition = position;
            e.Pointer.Capture(move);
        };
        move.PointerMoved += (_, e) =>
        {
            if (drag != e.Pointer)
                return;
            // For example, a press at (400,20) with the card at (350,12) followed by a move to
            // (430,50) gives (380,42). Place then clamps that point into the canvas.
            position = dragPosition + (e.GetPosition(this) - dragStart);
            Place();
        };
        move.PointerReleased += (_, e) => e.Pointer.Capture(null);
        // Releasing the button drops the capture, which raises this event and ends the drag.
        move.PointerCaptureLost += (_, _) => drag = null;
        // When the canvas shrinks, the card is re-clamped so it stays inside.
        SizeChanged += (_, _) => Place();
        editor.TextChanged += (_, _) => QueueCapture();
        // Scrolling and caret keys change the rendered pixels without changing the text, so they
        // also schedule a capture.
        editor.PointerWheelChanged += (_, _) => QueueCapture();
        editor.KeyUp += (_, _) => QueueCapture();
    }

    internal void Open()
    {
        IsVisible = true;
        Place();
        editor.Focus();
    }

    internal void OpenAt(Point location)
    {
        position = location;
        Open();
    }

    Flyout BuildFormatMenu()
    {
        var family = new TextBox
        {
            Name = "TeacherTextFont",
            Text = FontFamily.Default.Name,
            Watermark = "글꼴 이름",
            MaxLength = 120,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        var size = new ComboBox { Name = "TeacherTextSize", ItemsSource = new[] { 10, 12, 13, 14, 18, 24, 32, 48, 64, 96 }, SelectedItem = 13 };
        var bold = new CheckBox { Content = "굵게" };
        var italic = new CheckBox { Content = "기울임" };
        var color = new TextBox { Name = "TeacherTextColor", Text = "#000000", MaxLength = 7, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // A blank name is ignored. A name that FontFamily rejects with ArgumentException is
        // swallowed, so the editor keeps its previous font while the name is still being typed.
        family.TextChanged += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(family.Text))
                return;
            try
            {
                editor.FontFamily = new FontFamily(family.Text);
                QueueCapture();
            }
            catch (ArgumentException)
            {
            }
        };
        size.SelectionChanged += (_, _) =>
        {
            if (size.SelectedItem is int pixels)
            {
                editor.FontSize = pixels;
                QueueCapture();
            }
        };
        bold.IsCheckedChanged += (_, _) => { editor.FontWeight = bold.IsChecked == true ? FontWeight.Bold : FontWeight.Normal; QueueCapture(); };
        italic.IsCheckedChanged += (_, _) => { editor.FontStyle = italic.IsChecked == true ? FontStyle.Italic : FontStyle.Normal; QueueCapture(); };
        color.TextChanged += (_, _) =>
        {
            // Only a seven-character string that Color.TryParse accepts, such as "#FF0000",
            // changes the colour. Shorter input in progress is ignored.
            if (color.Text is { Length: 7 } value && Color.TryParse(value, out var rgb))
            {
                editor.Foreground = new SolidColorBrush(rgb);
                QueueCapture();
            }
        };
        var menu = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var panel = new StackPanel { Width = 210, Spacing = 8 };
        panel.Children.Add(TeacherAppearance.Caption("글꼴"));
        panel.Children.Add(family);
        panel.Children.Add(TeacherAppearance.Caption("글자 크기"));
        panel.Children.Add(size);
        panel.Children.Add(bold);
        panel.Children.Add(italic);
        panel.Children.Add(TeacherAppearance.Caption("글자 색상"));
        panel.Children.Add(color);
        menu.Content = panel;
        menu.FlyoutPresenterClasses.Add("teacher-text-options");
        // The style is added to this canvas and matches only presenters with the class added
        // above.
        Styles.Add(new Style(static s => s.OfType<FlyoutPresenter>().Class("teacher-text-options"))
        {
            Setters = { new Setter(Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, new CornerRadius(0)) }
        });
        return menu;
    }

    internal void Close()
    {
        // The menu is hidden on every call, but Changed fires only when the card goes from visible
        // to hidden.
        formatMenu?.Hide();
        if (!IsVisible)
            return;
        IsVisible = false;
        editor.Clear();
        Changed?.Invoke(null);
    }

    void Place()
    {
        if (!IsVisible || Bounds.Width <= 0 || Bounds.Height <= 0)
            return;
        // The card shrinks when the canvas is smaller than 200. For example, a 300 by 150 canvas
        // with position (350,12) gives a 200 by 150 card, and the clamp below moves it to (100,0).
        card.Width = Math.Min(200, Bounds.Width);
        card.Height = Math.Min(200, Bounds.Height);
        position = new Point(Math.Clamp(position.X, 0, Math.Max(0, Bounds.Width - card.Width)), Math.Clamp(position.Y, 0, Math.Max(0, Bounds.Height - card.Height)));
        SetLeft(card, position.X);
        SetTop(card, position.Y);
        QueueCapture();
    }

    void QueueCapture()
    {
        if (!IsVisible || captureQueued)
            return;
        captureQueued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(Capture, Avalonia.Threading.DispatcherPriority.Background);
    }

    void Capture()
    {
        // The flag is cleared before any early return, so changes made while this method runs can
        // queue another capture.
        captureQueued = false;
        if (!IsVisible || card.Bounds.Width <= 0 || card.Bounds.Height <= 0)
            return;
        // Rounding up keeps fractional bounds from cutting off an edge; a width of 199.5 becomes
        // 200.
        var size = new PixelSize((int)Math.Ceiling(card.Bounds.Width), (int)Math.Ceiling(card.Bounds.Height));
        using var target = new Avalonia.Media.Imaging.RenderTargetBitmap(size);
        target.Render(card);
        // The WriteableBitmap serves as a lockable 96-DPI buffer, so the rendered pixels can be
        // read through its address.
        using var bitmap = new Avalonia.Media.Imaging.WriteableBitmap(size, new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
        using var locked = bitmap.Lock();
        target.CopyPixels(locked, Avalonia.Platform.AlphaFormat.Premul);
        int stride = size.Width * 4;
        var pixels = new byte[stride * size.Height];
        // RowBytes can be larger than width times four, so rows are copied one at a time into a
        // tightly packed array whose stride is exactly width times four.
        for (int row = 0; row < size.Height; ++row)
            System.Runtime.InteropServices.Marshal.Copy(locked.Address + row * (nint)locked.RowBytes, pixels, row * stride, stride);
        // The position is truncated to whole pixels before it is reported.
        Changed?.Invoke(new Memo(new PixelPoint((int)position.X, (int)position.Y), size.Width, size.Height, pixels));
    }
}
