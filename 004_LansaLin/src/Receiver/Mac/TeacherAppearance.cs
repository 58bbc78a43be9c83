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
    internal static readonly IBrush Paper = new SolidColorBrush(Color.Parse("#FCFCFB"));
    private static readonly IBrush ActionSurface = new SolidColorBrush(Color.Parse("#F7F7F7"));
    private static readonly IBrush ActiveIcon = new SolidColorBrush(Color.Parse("#C45200"));
    private static readonly IBrush BroadcastStart = new SolidColorBrush(Color.Parse("#1766C2"));
    private static readonly IBrush BroadcastStop = new SolidColorBrush(Color.Parse("#C43036"));

    /// <summary>
    /// Only buttons whose content is a Path get recoloured; any other content is left unchanged.
    /// </summary>
    internal static void SetIconActive(Button button, bool active)
    {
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

    /// <summary>
    /// Returns null for a missing participant. The person counts as speaking only when their Key
    /// appears in casters.
    /// </summary>
    internal static Control? Person(TeacherParticipant? participant, uint[] casters)
    {
        if (participant is null) return null;

        var isSpeaking = casters.Contains(participant.Key);
        var name = Heading(participant.Name);
        name.FontSize = 13;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // Any role code not listed here shows as the student label.
        var role = participant.Role switch
        {
            10 => "주강사",
            11 => "보조강사",
            50 => "참관",
            254 => "게스트",
            _ => "학생"
        };
        // Tags are appended in a fixed order. For example, role 11, speaking, with chat off gives
        // "보조강사 · 음성 참여 · 채팅 제한".
        var detail = Caption(role
            + (isSpeaking ? " · 음성 참여" : "")
            + (participant.CanChat ? "" : " · 채팅 제한"));
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        return new StackPanel { Spacing = 1, Children = { name, detail } };
    }

    internal static void Apply(Window window)
    {
        // The shared look is added first so the teacher styles below come later in the collection
        // and take precedence over it.
        MacAppearance.Apply(window);

        // This matches every Button in the window, not only teacher actions, and centres its
        // content.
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

        // A button carrying both classes matches this and the previous style. This one is added
        // later so the live state's red wins over the start blue.
        var broadcastStop = new Style(selector => selector.OfType<Button>().Class("broadcast-control").Class("broadcast-live"));
        broadcastStop.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, BroadcastStop));
        broadcastStop.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, BroadcastStop));
        window.Styles.Add(broadcastStop);

        // This reaches into the button template's PART_ContentPresenter, where the theme draws the
        // disabled state. Styling the button itself would not replace those colours.
        var iconToolState = new Style(selector => selector.OfType<Button>().Class("ink-tool").Class(":disabled")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        iconToolState.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
        iconToolState.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent));
        // Disabled ink tools stay visible but dimmed, with no background or border.
        iconToolState.Setters.Add(new Setter(Visual.OpacityProperty, 0.45));
        window.Styles.Add(iconToolState);

        // This applies to every list item in the window, giving square, padded rows.
        var people = new Style(selector => selector.OfType<ListBoxItem>());
        people.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7)));
        people.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)));
        window.Styles.Add(people);
    }
}
