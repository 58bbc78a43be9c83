/*
 * Turns a chat message that may carry a small subset of HTML into a wrapped TextBlock of styled
 * inlines. Create splits the message into tag and text tokens and keeps a stack of open spans, so
 * each text run lands in the innermost span. Font tags go to ApplyFont, which can also raise the
 * line height of the whole block. If a token or nesting limit is passed, a regex times out, or one
 * of the listed parse errors occurs, Create falls back to Plain, which shows the text unstyled
 * with the same base look.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using System.Net;
using System.Text.RegularExpressions;

namespace LansaLin.Receiver.Mac;

internal static class ChatMessageText
{
    /// <summary>
    /// Each regex below gives up after this timeout, and Create catches the
    /// RegexMatchTimeoutException that results.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Splits the input into whole tags, text runs, or a lone '&lt;' with no closing '&gt;'. For
    /// example, "a&lt;b" yields "a", "&lt;", "b", so every character lands in some token.
    /// </summary>
    private static readonly Regex Tokens =
        new(@"<[^>]*>|[^<]+|<", RegexOptions.None, Limit);
    /// <summary>
    /// Captures an optional slash and a tag name that must start with a letter. Tokens such as
    /// "&lt;&gt;" or "&lt;!-- x --&gt;" fail this match and are skipped.
    /// </summary>
    private static readonly Regex Tag =
        new(@"^<\s*(/?)([a-zA-Z][a-zA-Z0-9]*)", RegexOptions.None, Limit);
    private static readonly Regex Attributes =
        new(@"([\w-]+)\s*=\s*(?:'([^']*)'|""([^""]*)""|([^\s>]+))", RegexOptions.None, Limit);
    /// <summary>
    /// Reads a point size from a CSS style value: "color:red; font-size: 10.5pt" gives "10.5",
    /// while px or em sizes do not match.
    /// </summary>
    private static readonly Regex PointSize =
        new(@"(?:^|;)\s*font-size\s*:\s*([\d.]+)pt\b", RegexOptions.IgnoreCase, Limit);

    internal static TextBlock Create(string message)
    {
        var text = new TextBlock
        {
            FontSize = 13, LineHeight = 20, Foreground = MacAppearance.Ink,
            TextWrapping = TextWrapping.Wrap
        };
        try
        {
            // Every parsed inline goes under this root. It sits at the bottom of the stack with an
            // empty name that no tag name can equal, so it is never popped.
            var root = new Span();
            text.Inlines.Add(root);
            var stack = new Stack<(string Name, Span Span)>();
            stack.Push(("", root));
            var count = 0;
            foreach (Match token in
                Tokens.Matches(message ?? ""))
            {
                // Once the message passes 4096 tokens, the styled result is abandoned and the
                // plain version is returned instead.
                if (++count > 4096)
                    return Plain(message);
                var item = token.Value;
                // Text runs and the lone '<' token become runs with HTML entities decoded, so "a
                // &amp; b" shows as "a & b".
                if (!item.StartsWith('<') || item == "<")
                {
                    stack.Peek().Span.Inlines.Add(new Run(WebUtility.HtmlDecode(item)));
                    continue;
                }
                var match = Tag.Match(item);
                if (!match.Success)
                    continue;
                var closing = match.Groups[1].Value == "/";
                var name = match.Groups[2].Value.ToLowerInvariant();
                if (closing)
                {
                    // A closing tag pops every span above and including the nearest open span with
                    // that name, so "<b><i>x</b>" closes both. A closing tag with no open match is
                    // ignored.
                    if (stack.Any(s => s.Name == name))
                        while (stack.Count > 1 && stack.Pop().Name != name) { }
                    continue;
                }
                if (name == "br")
                {
                    stack.Peek().Span.Inlines.Add(new Run("\n"));
                    continue;
                }
                // Other tags, such as "<p>" or "<img>", are dropped, while the text inside them is
                // still shown.
                if (name is not ("font" or "b" or "strong" or "i" or "em" or "u"))
                    continue;
                // An opening tag that arrives while 31 tag spans are already open (32 stack
                // entries counting the root) makes the whole message fall back to plain text.
                if (stack.Count >= 32)
                    return Plain(message);
                var scoped = new Span();
                if (name is "b" or "strong") scoped.FontWeight = FontWeight.Bold;
                if (name is "i" or "em") scoped.FontStyle = FontStyle.Italic;
                if (name == "u") scoped.TextDecorations = TextDecorations.Underline;
                if (name == "font")
                    ApplyFont(scoped, item, text);
                stack.Peek().Span.Inlines.Add(scoped);
                // A self-closing tag such as "<b/>" adds an empty span but is not pushed, so the
                // text after it stays in the parent.
                if (!item.EndsWith("/>", StringComparison.Ordinal))
                    stack.Push((name, scoped));
            }
            return text;
        }
        catch (Exception exception) when (exception is RegexMatchTimeoutException or ArgumentException or FormatException)
        {
            // MatchCollection enumerates lazily, so a regex timeout can surface inside the loop.
            // That timeout and the listed parse exceptions all produce the plain version.
            return Plain(message);
        }
    }

    /// <summary>
    /// Reads color, face and size attributes from one font tag and sets them on its span. Attribute
    /// names compare without regard to case, a repeated name keeps its last value, and each value
    /// is entity-decoded whichever quoting it used.
    /// </summary>
    private static void ApplyFont(Span span, string tag, TextBlock text)
    {
        var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match pair in Attributes.Matches(tag))
            attributes[pair.Groups[1].Value] = WebUtility.HtmlDecode(
                pair.Groups[2].Success ? pair.Groups[2].Value : pair.Groups[3].Success
                    ? pair.Groups[3].Value : pair.Groups[4].Value);
        if (attributes.TryGetValue("color", out var color))
        {
            // A bare hex value gains a leading '#', so "FF0000" becomes "#FF0000". A value that
            // still fails to parse leaves the span with its inherited color.
            if (color.Length is 6 or 8 && color.All(Uri.IsHexDigit))
                color = "#" + color;
            if (Color.TryParse(color, out var parsed))
                span.Foreground = new SolidColorBrush(parsed);
        }
        string face;
        // Faces that are blank, longer than 128 characters, or contain '#', '/', ':', '\' or
        // control characters are ignored.
        if (attributes.TryGetValue("face", out face) && !string.IsNullOrWhiteSpace(face) && face.Length <= 128 &&
            !face.Any(c => c is '#' or '/' or ':' or '\\' || char.IsControl(c)))
            span.FontFamily = new FontFamily(face);
        // The data-lansalin-size attribute takes precedence; the style font-size is read only when
        // that attribute is absent.
        string pointSize = attributes.GetValueOrDefault("data-lansalin-size");
        if (pointSize is null && attributes.TryGetValue("style", out var style))
        {
            var size = PointSize.Match(style);
            if (size.Success) pointSize = size.Groups[1].Value;
        }
        // Only an unsigned decimal from 6 to 48 points is used. Anything else, including a missing
        // size, leaves the span at the block's font size.
        if (double.TryParse(pointSize,
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out var points) && points is >= 6 and <= 48)
        {
            // Points become pixels at 96/72, so 12pt gives 16. Line height then rises to 1.5 times
            // that, 24, and because it is set on the whole TextBlock it never drops below its
            // starting 20.
            span.FontSize = points * 96.0 / 72.0;
            text.LineHeight = Math.Max(
                text.LineHeight, span.FontSize * 1.5);
        }
    }

    /// <summary>
    /// Fallback block with the same font size, line height, color and wrapping as Create, holding
    /// the text returned by ReceiverWindow.Plain.
    /// </summary>
    private static TextBlock Plain(string message) => new()
    {
        Text = ReceiverWindow.Plain(message), FontSize = 13, LineHeight = 20,
        Foreground = MacAppearance.Ink, TextWrapping = TextWrapping.Wrap
    };
}
