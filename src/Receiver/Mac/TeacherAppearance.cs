/*
 * Builds the teacher window's look on top of MacAppearance: shared brushes, factories for
 * headings, captions and dividers, a two-line participant summary, and stroke-icon tool buttons.
 * Apply has to be called on a window before these looks show. It registers window-level styles
 * keyed to the classes teacher-action, teacher-primary, broadcast-control, broadcast-live and
 * ink-tool, and buttons given those classes take their look from it. SetIconActive recolours a
 * button only when its content is a Path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using LansaLin.Broadcast.Transport;

namespace LansaLin.Receiver.Mac;

internal static class TeacherAppearance
{
    internal static readonly IBrush Paper = new SolidColorBrush(Avalonia.Media.Color.Parse("#FCFCFB"));
    private static readonly IBrush ActionSurface = new SolidColorBrush(Avalonia.Media.Color.Parse("#F7F7F7"));
    private static readonly IBrush ActiveIcon = new SolidColorBrush(Avalonia.Media.Color.Parse("#C45200"));
    private static readonly IBrush BroadcastStart = new SolidColorBrush(Avalonia.Media.Color.Parse("#1766C2"));
    private static readonly IBrush BroadcastStop = new SolidColorBrush(Avalonia.Media.Color.Parse("#C43036"));
    /// <summary>Control names of the drawing tool buttons.</summary>
    internal const string Pen = "TeacherPen";
    internal const string Eraser = "TeacherEraser";
    internal const string Undo = "TeacherUndo";
    internal const string Clear = "TeacherClear";

    /// <summary>
    /// Makes a new brush on every call and applies opacity to the brush, not to the parsed colour.
    /// Color.Parse throws on a string it cannot read.
    /// </summary>
    internal static IBrush Color(string hex, double opacity = 1) => new SolidColorBrush(Avalonia.Media.Color.Parse(hex), opacity);

    /// <summary>
    /// A stroke icon tool button with the "ink-tool" class, so Apply's disabled style reaches it.
    /// </summary>
    internal static Button IconButton(string name, string label, string glyph)
    {
        var button = MacAppearance.Tool(label, glyph);
        button.Name = name;
        button.Classes.Add("ink-tool");
        return button;
    }

    internal static void SetIconActive(Button button, bool active)
    {
        // Buttons whose content is not a Path are left unchanged. Active strokes use ActiveIcon,
        // and inactive ones fall back to MacAppearance.Muted.
        if (button.Content is Avalonia.Controls.Shapes.Path path)
            path.Stroke = active ? ActiveIcon : MacAppearance.Muted;
    }

    internal static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeight.SemiBold,
        Foreground = MacAppearance.Ink,
        VerticalAlignment = VerticalAlignment.Center
    };

    internal static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = MacAppearance.Muted,
        VerticalAlignment = VerticalAlignment.Center
    };

    internal static Border Divider() => new() { Height = 1, Background = MacAppearance.Line };

    internal static Control? Person(TeacherParticipant? participant, uint[] casters)
    {
        // A missing participant gives no control at all, so callers must accept a null result.
        if (participant is null) return null;

        // Speaking means the participant's Key is in casters, so an empty array marks nobody as
        // speaking.
        var isSpeaking = casters.Contains(participant.Key);
        var name = Heading(participant.Name);
        name.FontSize = 13;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // The raw Role is cast to USER_LEVEL_CODE. Any value not listed here, including numbers
        // the enum does not name, gets the default label.
        var role = (USER_LEVEL_CODE)participant.Role switch
        {
            USER_LEVEL_CODE.TEACHER => "주강사",
            USER_LEVEL_CODE.SUB_TEACHER => "보조강사",
            USER_LEVEL_CODE.WATCHER => "참관",
            USER_LEVEL_CODE.GUEST => "게스트",
            _ => "학생"
        };
        // The role label comes first. Speaking adds one suffix and a chat restriction adds
        // another, so a speaking guest who cannot chat shows three parts joined by middle dots.
        var detail = Caption(role
            + (isSpeaking ? " · 음성 참여" : "")
            + (participant.CanChat ? "" : " · 채팅 제한"));
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        return new StackPanel { Spacing = 1, Children = { name, detail } };
    }

    internal static void Apply(Window window)
    {
        // The base Mac styles are added first, so the teacher styles below come after them in
        // window.Styles.
        MacAppearance.Apply(window);

        // This style has no class in its selector, so it centres content in every Button in the
        // window, not only teacher buttons.
        var actionIcons = new Style(selector => selector.OfType<Button>());
        actionIcons.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty,
            HorizontalAlignment.Center));
        actionIcons.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty,
            VerticalAlignment.Center));
        window.Styles.Add(actionIcons);

        var actionButton = new Style(selector => selector.OfType<Button>().Class("teacher-action"));
        actionButton.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)));
        actionButton.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, ActionSurface));
        actionButton.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, MacAppearance.Line));
        actionButton.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, MacAppearance.Ink));
        actionButton.Setters.Add(new Setter(Layoutable.MinHeightProperty, 30.0));
        window.Styles.Add(actionButton);

        var primaryButton = new Style(selector => selector.OfType<Button>().Class("teacher-primary"));
        primaryButton.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, MacAppearance.Accent));
        primaryButton.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, MacAppearance.Accent));
        primaryButton.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brushes.White));
        primaryButton.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        window.Styles.Add(primaryButton);

        var broadcastControl = new Style(selector => selector.OfType<Button>().Class("broadcast-control"));
        broadcastControl.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, BroadcastStart));
        broadcastControl.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, BroadcastStart));
        window.Styles.Add(broadcastControl);

        // This selector needs both broadcast-control and broadcast-live. It is added after
        // broadcastControl, so a live button gets the stop brushes in place of the start brushes.
        var broadcastStop = new Style(selector => selector.OfType<Button>().Class("broadcast-control").Class("broadcast-live"));
        broadcastStop.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, BroadcastStop));
        broadcastStop.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, BroadcastStop));
        window.Styles.Add(broadcastStop);

        // The selector reaches into the button template. For a disabled ink-tool button,
        // PART_ContentPresenter loses its background and border and is drawn at 0.45 opacity, so
        // the icon fades.
        var iconToolState = new Style(selector => selector.OfType<Button>().Class("ink-tool").Class(":disabled")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        iconToolState.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
        iconToolState.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent));
        iconToolState.Setters.Add(new Setter(Visual.OpacityProperty, 0.45));
        window.Styles.Add(iconToolState);

        // This applies to every ListBoxItem in the window: it sets the padding and squares off the
        // corners.
        var people = new Style(selector => selector.OfType<ListBoxItem>());
        people.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7)));
        people.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)));
        window.Styles.Add(people);
    }
}

/// <summary>
/// Stroke-only path data for the drawing tools, on the same grid as MacAppearance's icons.
/// </summary>
internal static class StandardIconGlyphs
{
    /// <summary>
    /// Each string is Avalonia path data drawn as strokes. Each M starts a separate sub-path within
    /// the same icon.
    /// </summary>
    internal const string Pen = "M3,17 L4,13 L14,3 L17,6 L7,16 Z M12,5 L15,8";
    internal const string Eraser = "M3,12 L11,4 L17,10 L9,18 Z M6,9 L12,15 M9,18 H18";
    internal const string Undo = "M7,4 L3,8 L7,12 M3,8 H12 A5,5 0 0 1 12,18 H8";
    internal const string Clear = "M3,5 H17 M8,5 V3 H12 V5 M5,5 L6,18 H14 L15,5 M8.5,8 V15 M11.5,8 V15";
}
