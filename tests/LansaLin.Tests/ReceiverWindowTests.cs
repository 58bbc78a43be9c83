/*
 * Runs the receiver window under Avalonia's headless platform, which the assembly attribute wires
 * to BuildAvaloniaApp. Find and Texts pull named controls and their inline text out of the
 * window's logical tree so the tests can check what the window shows. The tests cover a self-test
 * link that needs no server, a join link that shows another student's chat, and the static Plain
 * conversion from markup to text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using LansaLin.Receiver.Mac;

[assembly: AvaloniaTestApplication(typeof(LansaLin.Tests.ReceiverWindowTests))]

namespace LansaLin.Tests;

public class ReceiverWindowTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<ReceiverApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// First throws when no descendant of type T has the name, so a renamed control fails the test
    /// at the lookup.
    /// </summary>
    private static T Find<T>(Window window, string name) where T : Control => window.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);

    /// <summary>
    /// Walks inlines depth first: a Run gives its text, or "" when that is null; a Span recurses
    /// into its children; any other inline gives nothing; a null collection gives an empty
    /// sequence.
    /// </summary>
    private static IEnumerable<string> Texts(IEnumerable<Inline>? inlines) => inlines?.SelectMany(inline => inline switch
    {
        Run run => [run.Text ?? ""],
        Span span => Texts(span.Inlines),
        _ => []
    }) ?? [];

    [AvaloniaFact]
    public async Task SelfTestLinkNeedsNoServer()
    {
        var window = new ReceiverWindow();
        // No Lecture is started here, so the status must come from the link alone, with the second
        // argument shown in parentheses.
        await window.OpenLaunchAsync("lansalin2027://selftest", "테스트");
        Assert.True(window.IsVisible);
        Assert.Equal("실행 링크가 프로그램에 도착했습니다. (테스트)", Find<TextBlock>(window, "ReceiverStatus").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task JoinLinkShowsAnotherStudentsChat()
    {
        await using var lecture = new Lecture();
        var window = new ReceiverWindow();
        window.Show();
        await window.OpenLaunchAsync(lecture.Link("s1", "학생1"), "테스트");
        await Lecture.Until(() => Find<ListBox>(window, "ReceiverParticipants").ItemCount == 1);
        var other = await lecture.JoinAsync("s2", "학생2");
        await other.Session.SendChatAsync("안녕하세요");
        var chat = Find<StackPanel>(window, "ReceiverChat");
        // Chat lines may nest their text in Spans, so every TextBlock's inlines are flattened
        // before the search.
        await Lecture.Until(() => chat.GetLogicalDescendants().OfType<TextBlock>().SelectMany(t => Texts(t.Inlines)).Contains("안녕하세요"));
        Assert.Equal("강의 수신 중", Find<TextBlock>(window, "ReceiverStatus").Text);
        window.Close();
    }

    [Fact]
    public void PlainDropsTagsAndDecodesEntities() =>
        Assert.Equal("굵게 & <기울임>", ReceiverWindow.Plain("<b>굵게</b> &amp; &lt;기울임&gt;<br/>"));
}
