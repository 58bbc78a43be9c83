/*
 * Holds the shared look of the receiver windows: a fixed palette of brushes, stroke path data for
 * toolbar icons, and factory helpers that build icon buttons, chat lines and bordered containers
 * from them. Controls made here carry style classes such as "tool", which take effect only after
 * Apply has added the matching styles to the hosting window. Tool gives each button one string as
 * both its accessible name and its tooltip. Chat lines hand message rendering to ChatMessageText,
 * which colors its text with the Ink brush defined here.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace LansaLin.Receiver.Mac;

internal static class MacAppearance
{
    /// <summary>
    /// Each brush is created once, and the same instance is shared by every window and control that
    /// uses it.
    /// </summary>
    internal static readonly IBrush Canvas = Brush("#F3F5F3");
    internal static readonly IBrush Line = Brush("#DCE2DE");
    internal static readonly IBrush Ink = Brush("#19231F");
    internal static readonly IBrush Muted = Brush("#52625A");
    internal static readonly Color AccentColor = Color.Parse("#245648");
    internal static readonly IBrush Accent = new SolidColorBrush(AccentColor);
    internal static readonly IBrush Selected = Brush("#DCEAE3");
    internal static readonly IBrush Screen = Brush("#171C19");
    internal static readonly IBrush ScreenMuted = Brush("#B7C5BE");
    /// <summary>
    /// Path markup for the icons. Icon draws these as strokes with no fill, so closed shapes show
    /// as outlines.
    /// </summary>
    internal const string Vod = "M2,3 H18 V17 H2 Z M8,6 L14,10 L8,14 Z";
    internal const string Settings = "M8,1 H12 L12.6,3.5 L14.2,4.4 L16.7,3.7 L18.7,7.2 L16.8,9 V11 L18.7,12.8 L16.7,16.3 L14.2,15.6 L12.6,16.5 L12,19 H8 L7.4,16.5 L5.8,15.6 L3.3,16.3 L1.3,12.8 L3.2,11 V9 L1.3,7.2 L3.3,3.7 L5.8,4.4 L7.4,3.5 Z M7,10 A3,3 0 1 0 13,10 A3,3 0 1 0 7,10";
    internal const string Participants = "M18,21 A8,8 0 0 0 2,21 M15,8 A5,5 0 1 1 5,8 A5,5 0 1 1 15,8 M22,20 C22,16.63 20,13.5 18,12 A5,5 0 0 0 17.55,3.7";
    internal const string Chat = "M1,2 H15 V11 H7 L3,15 V11 H1 Z";
    internal const string Fit = "M2,7 L2,3 L7,3 M13,3 L18,3 L18,7 M18,13 L18,17 L13,17 M7,17 L2,17 L2,13";
    internal const string Detach = "M11,3 L17,3 L17,9 M17,3 L10,10 M8,5 L3,5 L3,17 L15,17 L15,12";
    internal const string Dock = "M9,10 L4,15 M4,10 L4,15 L9,15 M8,5 L17,5 L17,16 L12,16";
    internal const string Speaker = "M2,8 L5,8 L9,4 L9,16 L5,12 L2,12 Z M12,7 C14,8 14,12 12,13 M15,4 C19,7 19,13 15,16";
    internal const string SpeakerMuted = "M2,8 L5,8 L9,4 L9,16 L5,12 L2,12 Z M13,7 L18,12 M18,7 L13,12";
    internal const string Ellipsis = "M4,9 L4,11 M10,9 L10,11 M16,9 L16,11";

    private static IBrush Brush(string value) => new SolidColorBrush(Color.Parse(value));
    /// <summary>
    /// Builds a toolbar button that shows the icon. The "tool" class gets its 34 by 34 transparent
    /// look only from the styles that Apply registers.
    /// </summary>
    public static Button Tool(string name, string geometry)
    {
        var button = new Button { Content = Icon(geometry), VerticalAlignment = VerticalAlignment.Center };
        button.Classes.Add("tool");
        Describe(button, name);
        return button;
    }
    /// <summary>
    /// Stretch.Uniform scales any geometry to fit 17 by 17 while keeping its aspect ratio, so the
    /// paths above render at one size despite their different coordinate ranges.
    /// </summary>
    public static Control Icon(string geometry) => new Path
    {
        Width = 17, Height = 17, Stretch = Stretch.Uniform, Stroke = Ink,
        StrokeThickness = 1.65, StrokeLineCap = PenLineCap.Round, Data = Geometry.Parse(geometry)
    };

    /// <summary>
    /// One string serves both screen readers and the hover tooltip.
    /// </summary>
    public static void Describe(Control item, string description)
    {
        AutomationProperties.SetName(item, description);
        ToolTip.SetTip(item, description);
    }
    public static Button YouTubeChannelTool()
    {
        // Tool supplies the class, accessible name and tooltip. Its stroked icon is then replaced
        // by a 24 by 24 canvas of two filled paths, white drawn over red.
        var button = Tool(
            "강사 유튜브 채널 열기",
            "M9.6,15.4 L15.9,12 L9.6,8.6 Z");
        button.Content = new Canvas { Width = 24, Height = 24, Children =
        {
            new Path
            {
                Fill = Brushes.Red,
                Data = Geometry.Parse("M23.5,7 A3,3 0 0 0 21.4,4.9 C19.5,4.4 12,4.4 12,4.4 C12,4.4 4.5,4.4 2.6,4.9 A3,3 0 0 0 0.5,7 A33,33 0 0 0 0,12 A33,33 0 0 0 0.5,17 A3,3 0 0 0 2.6,19.1 C4.5,19.6 12,19.6 12,19.6 C12,19.6 19.5,19.6 21.4,19.1 A3,3 0 0 0 23.5,17 A33,33 0 0 0 24,12 A33,33 0 0 0 23.5,7 Z")
            },
            new Path
            {
                Fill = Brushes.White,
                Data = Geometry.Parse("M9.6,15.4 L15.9,12 L9.6,8.6 Z")
            }
        } };
        return button;
    }

    /// <summary>
    /// Wraps a child with a 1 pixel rule along the bottom edge only, in the Line color.
    /// </summary>
    public static Border Below(Control child, IBrush background) => new()
    {
        Child = child, Background = background,
        BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1)
    };

    /// <summary>
    /// The sender name sits above the message and is trimmed with an ellipsis when too long, while
    /// the message itself wraps.
    /// </summary>
    public static Control ChatLine(string sender, string message) => new StackPanel
    {
        Spacing = 3, Children =
        {
            new TextBlock { Text = sender, FontSize = 11, FontWeight = FontWeight.SemiBold,
                Foreground = Accent, TextTrimming = TextTrimming.CharacterEllipsis },
            ChatMessageText.Create(message)
        }
    };

    public static Border Frame(Window window, Control content)
    {
        // A quiet frame that tracks focus tells the user which window is active.
        var border = new Border { Child = content, BorderThickness = new Thickness(1),
            BorderBrush = Brushes.LightGray };
        // The border starts light gray, so a window that is already active when this is called
        // stays light gray until it next activates.
        window.Activated += (_, _) => border.BorderBrush = Brushes.Gray;
        window.Deactivated += (_, _) => border.BorderBrush = Brushes.LightGray;
        return border;
    }

    /// <summary>
    /// Sets the window colors and registers its button and text box styles, which the class-based
    /// helpers depend on. When several styles match, Avalonia gives priority to the one added
    /// later, so a tool button's base padding of 12,6 becomes 0. Its height of 34 still meets the
    /// base MinHeight of 32.
    /// </summary>
    public static void Apply(Window window)
    {
        window.Background = Canvas;
        window.Foreground = Ink;
        window.Styles.Add(new Style(selector => selector.OfType<Button>()) { Setters =
        {
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6)),
            new Setter(Layoutable.MinHeightProperty, 32.0)
        } });
        window.Styles.Add(new Style(selector => selector.OfType<Button>().Class("quiet")) { Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, Brushes.White),
            new Setter(TemplatedControl.BorderBrushProperty, Line),
            new Setter(TemplatedControl.ForegroundProperty, Ink)
        } });
        window.Styles.Add(new Style(selector => selector.OfType<Button>().Class("tool")) { Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(Layoutable.WidthProperty, 34.0),
            new Setter(Layoutable.HeightProperty, 34.0),
            new Setter(ContentControl.HorizontalContentAlignmentProperty,
                HorizontalAlignment.Center),
            new Setter(ContentControl.VerticalContentAlignmentProperty,
                VerticalAlignment.Center)
        } });
        // Matches only buttons that have both classes, so toggling "selected" on a tool button
        // switches its background to the Selected tint.
        window.Styles.Add(new Style(selector => selector.OfType<Button>().Class("tool").Class("selected")) { Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, Selected)
        } });
        window.Styles.Add(new Style(selector => selector.OfType<TextBox>()) { Setters =
        {
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7))
        } });
        // Composer text boxes get 18-unit rounded corners and the Canvas background on top of the
        // square base TextBox style.
        window.Styles.Add(new Style(selector => selector.OfType<TextBox>().Class("composer")) { Setters =
        {
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(18)),
            new Setter(TemplatedControl.BackgroundProperty, Canvas),
            new Setter(TemplatedControl.BorderBrushProperty, Line),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(13, 6))
        } });
    }
}
