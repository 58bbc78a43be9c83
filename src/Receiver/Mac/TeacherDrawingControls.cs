/*
 * Builds the teacher's annotation toolbar: pen, eraser, undo and clear buttons, plus flyouts for
 * the shape tool, colour, stroke width and eraser size. Choices are written into the shared
 * ShareRegionSurface and into whatever ink object readInk returns at that moment; colour and width
 * are pushed onto it through ApplyInkSettings. Almost every handler first asks canUse and does
 * nothing when it is false. Tool toggles call the changed callback so the owner can call Update to
 * refresh visibility and highlighting. Construction also adds flyout styles to the owner window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaColor = Avalonia.Media.Color;

namespace LansaLin.Receiver.Mac;

internal sealed class TeacherDrawingControls
{
    internal Button Pen { get; } = TeacherAppearance.IconButton(TeacherAppearance.Pen, "펜", StandardIconGlyphs.Pen);
    internal Button Eraser { get; } = TeacherAppearance.IconButton(TeacherAppearance.Eraser, "지우개", StandardIconGlyphs.Eraser);
    internal Button Undo { get; } = TeacherAppearance.IconButton(TeacherAppearance.Undo, "되돌리기", StandardIconGlyphs.Undo);
    internal Button Clear { get; } = TeacherAppearance.IconButton(TeacherAppearance.Clear, "모두 지우기", StandardIconGlyphs.Clear);
    internal MenuFlyout Menu { get; } = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
    internal MenuFlyout EraserMenu { get; } = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
    internal Flyout ColorPicker { get; } = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
    /// <summary>
    /// Stored as opaque ARGB; the default matches the first swatch and the text box's initial text.
    /// </summary>
    internal uint Color { get; private set; } = 0xffff3b30;
    internal int Width { get; private set; } = 4;
    /// <summary>
    /// Last non-eraser tool, restored by the pen button so using the eraser does not lose the
    /// chosen shape tool.
    /// </summary>
    private TeacherInkTool selected = TeacherInkTool.Pen;
    private readonly ShareRegionSurface surface;
    /// <summary>
    /// May return null, which every caller here checks, and is called on each use rather than
    /// cached.
    /// </summary>
    private readonly Func<ShareRegionInk> readInk;
    private readonly Func<bool> canUse;
    private readonly Action changed;
    /// <summary>
    /// Turns drawing on with the given tool, reapplies colour and width, redraws, and notifies the
    /// owner.
    /// </summary>
    private void Select(TeacherInkTool tool)
    {
        if (!canUse()) return;
        if (tool is not TeacherInkTool.Eraser) selected = tool;
        surface.Tool = tool;
        surface.SetDrawing(true);
        ApplyInkSettings();
        Refresh();
    }
    internal void ApplyInkSettings()
    {
        var ink = readInk();
        if (ink is not null)
        {
            ink.Color = Color;
            ink.Width = Width;
        }
    }
    private void Refresh() { surface.InvalidateVisual(); changed(); }
    /// <summary>
    /// The pen is highlighted while drawing with any non-eraser tool, and the eraser while erasing.
    /// Open flyouts are closed when the toolbar becomes inactive or disabled.
    /// </summary>
    internal void Update(bool active, bool enabled)
    {
        foreach (var button in new[] { Pen, Eraser, Undo, Clear })
        {
            button.IsVisible = active;
            button.IsEnabled = active && enabled;
        }
        TeacherAppearance.SetIconActive(Pen, surface.Drawing && surface.Tool is not TeacherInkTool.Eraser);
        TeacherAppearance.SetIconActive(Eraser, surface.Drawing && surface.Tool is TeacherInkTool.Eraser);
        if (!active || !enabled) HidePopups();
    }
    internal void HidePopups() { Menu.Hide(); EraserMenu.Hide(); ColorPicker.Hide(); }
    internal TeacherDrawingControls(ShareRegionSurface surface, Func<ShareRegionInk> readInk, Func<bool> canUse, Window owner, TeacherMemo memo, Action changed)
    {
        this.surface = surface;
        this.readInk = readInk;
        this.canUse = canUse;
        this.changed = changed;
        // Order matters: later code takes the first six entries as tools and casts entry six as
        // the mouse item.
        var items = new List<Control>();
        foreach (var (name, tool) in new[] { ("자유 펜", TeacherInkTool.Pen), ("선", TeacherInkTool.Line), ("화살표", TeacherInkTool.Arrow), ("사각형", TeacherInkTool.Rectangle), ("원", TeacherInkTool.Ellipse), ("텍스트", TeacherInkTool.Text) })
        {
            items.Add(new MenuItem { Header = name, Tag = tool, ToggleType = MenuItemToggleType.CheckBox, GroupName = "TeacherInkTool" });
        }
        // Has no Tag; its check mark only shows that drawing is off.
        items.Add(new MenuItem { Header = "마우스", ToggleType = MenuItemToggleType.CheckBox });
        items.Add(new Separator());
        var palette = new MenuItem { Header = "색상" };
        var hex = new TextBox { Width = 110, Text = "#FF3B30", Watermark = "#RRGGBB" };
        // Swatches and the spectrum all set this text, so this handler is the single path that
        // changes Color. Only exactly seven characters are parsed, so partial typing is ignored.
        // Alpha is forced opaque, e.g. "#34C759" gives 0xFF34C759.
        hex.TextChanged += (_, _) =>
        {
            if (!canUse()) return;
            var value = hex.Text;
            if (value?.Length != 7 || !AvaloniaColor.TryParse(value, out var color)) return;
            Color = color.ToUInt32() | 0xff000000;
            ApplyInkSettings();
        };
        palette.Items.Add(new MenuItem { Header = hex, StaysOpenOnClick = true });
        string[] colors = ["#FF3B30", "#FF9500", "#FFCC00", "#34C759", "#007AFF", "#AF52DE", "#FF2D55", "#000000", "#FFFFFF"];
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new(2) };
        foreach (var value in colors)
        {
            var button = new Button { Width = 18, Height = 18, Padding = new(0), BorderThickness = new(0.5), BorderBrush = TeacherAppearance.Color("#D1D1D6", 0.80), CornerRadius = new(9), Background = TeacherAppearance.Color(value), Content = " " };
            button.Click += (_, _) => hex.Text = value;
            row.Children.Add(button);
        }
        palette.Items.Add(new MenuItem { Header = row, StaysOpenOnClick = true });
        // Recognised later by its InputGesture, which is how the handler that opens the colour
        // flyout is attached.
        palette.Items.Add(new MenuItem { Header = "색 선택...", InputGesture = new KeyGesture(Key.K, KeyModifiers.Meta) });
        // A picked colour goes through the text box too, like the swatches. The spectrum alone fits
        // the flyout's width, which ColorView's template does not.
        var picker = new ColorSpectrum { Height = 150, Focusable = true };
        // Drops alpha and formats six hex digits, e.g. 0xFF007AFF becomes "#007AFF".
        picker.ColorChanged += (_, e) => hex.Text = $"#{e.NewColor.ToUInt32() & 0xffffff:X6}";
        ColorPicker.Content = picker;
        ColorPicker.FlyoutPresenterClasses.Add("drawing-color-picker");
        var width = new MenuItem { Header = "두께" };
        foreach (var size in new[] { 2, 3, 4, 5, 6, 8 })
        {
            var thickness = new MenuItem { Header = $"{size}px", Tag = size, ToggleType = MenuItemToggleType.CheckBox };
            thickness.Click += (_, _) =>
            {
                if (!canUse()) return;
                Width = size;
                ApplyInkSettings();
            };
            width.Items.Add(thickness);
        }
        items.Add(palette); items.Add(width); Menu.ItemsSource = items;
        foreach (var item in palette.Items.OfType<MenuItem>())
        {
            // The menu is hidden first, and the colour flyout opens in a posted callback after the
            // menu has closed. canUse and owner visibility are checked again because either may
            // change before the callback runs.
            if (item.InputGesture is not null) item.Click += (_, _) => { Menu.Hide(); Dispatcher.UIThread.Post(() => { if (canUse() && owner.IsVisible) { ColorPicker.ShowAt(Pen); picker.Focus(); } }); };
        }
        var tools = items.OfType<MenuItem>().Take(6).ToArray();
        foreach (var tool in tools) tool.Click += (_, _) => Select((TeacherInkTool)tool.Tag!);
        // Resyncs the menu each time it opens. A tool is checked only while drawing with it.
        // Colour and width are hidden while drawing with Text, and colour is disabled whenever the
        // eraser is the current tool. Resetting the text also fires its handler, which reapplies
        // the same colour.
        Menu.Opening += (_, _) =>
        {
            ((MenuItem)items[6]).IsChecked = !surface.Drawing;
            foreach (var tool in tools) tool.IsChecked = surface.Drawing && surface.Tool == (TeacherInkTool)tool.Tag!;
            palette.IsVisible = width.IsVisible = !surface.Drawing || surface.Tool is not TeacherInkTool.Text;
            palette.IsEnabled = surface.Tool is not TeacherInkTool.Eraser;
            hex.Text = $"#{Color & 0xffffff:X6}";
            foreach (var item in width.Items.OfType<MenuItem>()) item.IsChecked = Width == (int)item.Tag!;
        };
        // Applies to every MenuFlyoutPresenter under the owner, not just these menus; the class
        // selector sizes only the colour flyout.
        owner.Styles.Add(new Style(s => s.OfType<MenuFlyoutPresenter>()) { Setters = { new Setter(MenuFlyoutPresenter.MinWidthProperty, 170.0) } });
        owner.Styles.Add(new Style(s => s.OfType<FlyoutPresenter>().Class("drawing-color-picker")) { Setters = { new Setter(Layoutable.WidthProperty, 176.0) } });
        // Toggles drawing using the remembered tool, so leaving the eraser returns to the last pen
        // or shape tool.
        Pen.Click += (_, _) => { if (!canUse()) return; surface.Tool = selected; surface.SetDrawing(!surface.Drawing); Refresh(); };
        void ReflectEraserWidth() { foreach (var item in EraserMenu.Items.OfType<MenuItem>()) item.IsChecked = surface.EraserWidth == (int)item.Tag!; }
        EraserMenu.Opening += (_, _) => ReflectEraserWidth();
        // Down arrow on the focused pen opens the tool menu for keyboard use.
        Pen.KeyDown += (_, e) => { if (e.Key is Key.Down && canUse()) Menu.ShowAt(Pen); };
        // Select already checks canUse; the second check guards the size menu.
        Eraser.Click += (_, _) => { Select(TeacherInkTool.Eraser); if (canUse()) EraserMenu.ShowAt(Eraser); };
        // Each Tag holds the width in pixels, compared with surface.EraserWidth when the menu
        // opens.
        foreach (var size in new[] { (5, "가는 지우개"), (10, "기본 지우개"), (20, "큰 지우개"), (40, "매우 큰 지우개"), (80, "전체 지우개") })
        {
            var item = new MenuItem { Header = size.Item2, Tag = size.Item1, ToggleType = MenuItemToggleType.CheckBox };
            item.Click += (_, _) => { if (canUse()) surface.EraserWidth = size.Item1; };
            EraserMenu.Items.Add(item);
        }
        // Does nothing to the ink when none is available, and only redraws without notifying the
        // owner.
        Undo.Click += (_, _) => { if (!canUse()) return; readInk()?.Undo(); surface.InvalidateVisual(); };
        // Clears strokes and closes the memo together; nothing happens when readInk returns null.
        Clear.Click += (_, _) =>
        {
            if (!canUse()) return;
            var ink = readInk();
            if (ink is not null)
            {
                ink.BeginAction();
                ink.Clear();
                memo.Close();
                surface.InvalidateVisual();
            }
        };
        ToolTip.SetTip(Pen, "그리기 시작 · 도구를 비우면 선택한 화면을 조작합니다\nOption-Command-P");
        ToolTip.SetTip(Eraser, "지우개");
        ToolTip.SetTip(Undo, "되돌리기\n⌘Z");
        ToolTip.SetTip(Clear, "현재 선택 공유 화면의 주석 모두 지우기");
        // The surface raises this with a point when text entry is requested, and the memo opens
        // there.
        surface.TextRequested += point => { if (canUse()) memo.OpenAt(point); };
    }
}
