/*
 * Drives receiver rules through their public calls and checks the results: the public chat
 * buffer's queue and removal markers, teacher ink shapes, erasing, undo and scaled rendering,
 * region fitting and drag snapping, capture deadlines, the pen menu in a headless Avalonia window,
 * frame cropping, update feed checks and audio speed-up. Each test builds fresh objects. The
 * helpers at the top make the chat lines, ink rows and one-pixel shapes that several tests share.
 */
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LansaLin.Broadcast.Media;
using LansaLin.Broadcast.Region;
using LansaLin.Receiver;
using LansaLin.Receiver.Mac;
using Run = LansaLin.Receiver.Mac.ShareRegionInk.Run;

namespace LansaLin.Tests;

public class MacRulesTests
{
    private static ChatMessage Line(uint sender, string text = "x") => new(sender, "n", text, false, uint.MaxValue);
    /// <summary>
    /// A removal marker is a line from sender 0 whose text is the removal prefix plus the decimal
    /// sender id. Take reports it as an update with RemoveSender set instead of a message.
    /// </summary>
    private static ChatMessage Remove(uint sender) => Line(0, "@participant-chat-remove:" + sender);

    [Fact]
    public void ChatRemovalDropsPendingLinesAndQueuesOnceForShownSenders()
    {
        // Removing 5 before any Take drops its pending line a. Because 5 was never handed out, no
        // removal is queued, so b is the only update.
        var chat = new PublicChatBuffer();
        chat.Add(Line(5, "a"));
        chat.Add(Line(6, "b"));
        chat.Add(Remove(5));
        Assert.Equal(["b"], chat.Take(10).Select(update => update.Message!.Text));
        // Sender 6 was handed out, so its removal drops pending c and queues one update. The
        // repeated removal and the marker with a non-numeric id add nothing.
        chat.Add(Line(6, "c"));
        chat.Add(Remove(6));
        chat.Add(Remove(6));
        chat.Add(Line(0, "@participant-chat-remove:x"));
        Assert.Equal(6u, Assert.Single(chat.Take(10)).RemoveSender);
        // A third removal of 6, the message built with true and 5, and the kicks marker produce no
        // update. Only the admin line does, and it comes out with a SYSTEM prefix.
        chat.Add(Remove(6));
        chat.Add(new(5, "n", "whisper", true, 5));
        chat.Add(Line(0, "@participant-kicks:begin"));
        chat.Add(Line(0, "@LansaLin.AdminBroadcast:점검"));
        Assert.Equal("SYSTEM : 점검", Assert.Single(chat.Take(10)).Message!.Text);
    }

    [Fact]
    public void ChatHistoryForgetsTheOldestSenders()
    {
        // This buffer remembers two senders and queues five updates. Handing out 1, 2, 2, 3 leaves
        // 2 and 3 remembered, so removing 1 queues nothing.
        var chat = new PublicChatBuffer(2, 5);
        foreach (var sender in new uint[] { 1, 2, 2, 3 }) chat.Add(Line(sender));
        Assert.Equal(4, chat.Take(10).Length);
        chat.Add(Remove(1));
        chat.Add(Remove(2));
        Assert.Equal(2u, Assert.Single(chat.Take(10)).RemoveSender);
    }

    [Fact]
    public void ChatCapacityDropsStaleRemovalsFirstThenTheOldestLine()
    {
        var chat = new PublicChatBuffer(1, 2);
        chat.Add(Line(1));
        chat.Take(1);
        chat.Add(Remove(1));
        chat.Add(Line(2));
        chat.Add(Line(3));
        var taken = chat.Take(10);
        Assert.Equal((1u, 3u), (taken[0].RemoveSender!.Value, taken[1].Message!.Sender));

        chat.Add(Line(4));
        chat.Add(Remove(3));
        chat.Take(1);
        chat.Add(Line(5));
        chat.Add(Line(6));
        Assert.Equal([5u, 6u], chat.Take(10).Select(update => update.Message!.Sender));
    }

    private static Run[] Row(ShareRegionInk ink, int y) => [.. ink.Snapshot().Rows[y]];

    private static ShareRegionInk Drawn(TeacherInkTool tool, PixelPoint from, PixelPoint to)
    {
        var ink = new ShareRegionInk { Width = 1 };
        ink.Shape(tool, from, to);
        return ink;
    }

    [Fact]
    public void LineStampsItsWidthAroundTheCentre()
    {
        // Run ends are exclusive. A stroke from x 10 to 20 at the default width covers rows 9 to
        // 11 and x 9 to 21, one pixel beyond the centre on each side.
        var ink = new ShareRegionInk();
        ink.Add(new(10, 10), new(20, 10));
        Assert.Equal([9, 10, 11], ink.Snapshot().Rows.Keys.Order());
        Assert.Equal([new Run(9, 22)], Row(ink, 10));
        ink.Width = 4;
        ink.Color = 0xFF0000FF;
        // Width 4 covers rows 99 to 102, one before and two after y 100. Row 102 still holds x 0
        // to 2 although x is -5. The Width and Color changes do not count toward revision 2.
        ink.Add(new(-5, 100), new(-5, 100));
        Assert.Equal([99, 100, 101, 102], ink.Snapshot().Rows.Keys.Where(y => y > 50).Order());
        Assert.Equal([new Run(0, 3, 0xFF0000FF)], Row(ink, 102));
        Assert.Equal(2, ink.Snapshot().Revision);
    }

    [Fact]
    public void ShapesOutlineFillAndPointTheArrow()
    {
        // Both corners are included, so the box from (0,0) to (4,3) has a 5-pixel top row and
        // inner rows with only the two edge pixels. Reversed corners give the same box.
        var box = Drawn(TeacherInkTool.Rectangle, new(0, 0), new(4, 3));
        Assert.Equal([new Run(0, 5)], Row(box, 0));
        Assert.Equal([new Run(0, 1), new Run(4, 5)], Row(box, 1));
        Assert.Equal([new Run(0, 5)], Row(Drawn(TeacherInkTool.FilledRectangle, new(4, 3), new(0, 0)), 1));

        var ring = Drawn(TeacherInkTool.Ellipse, new(0, 0), new(9, 9));
        Assert.Equal([new Run(3, 7)], Row(ring, 0));
        Assert.Equal([new Run(0, 1), new Run(9, 10)], Row(ring, 4));
        Assert.Equal([new Run(0, 10)], Row(Drawn(TeacherInkTool.FilledEllipse, new(0, 0), new(9, 9)), 4));

        var line = Drawn(TeacherInkTool.Line, new(0, 10), new(40, 10));
        Assert.Equal([new Run(0, 41)], Row(line, 10));
        // The arrow's rows reach from 4 to 16 around a shaft on row 10, so the head extends six
        // rows each way.
        var arrow = Drawn(TeacherInkTool.Arrow, new(0, 10), new(40, 10)).Snapshot().Rows.Keys;
        Assert.Equal((4, 16), (arrow.Min(), arrow.Max()));
    }

    [Fact]
    public void EraserCutsRunsAndTouchingRunsOfOneColourMerge()
    {
        var ink = Drawn(TeacherInkTool.FilledRectangle, new(0, 0), new(9, 0));
        ink.Erase(new(4, 0), new(4, 0), 1);
        Assert.Equal([new Run(0, 4), new Run(5, 10)], Row(ink, 0));
        // Refilling x 4 in the same colour rejoins the split run. A run of another colour between
        // them stays separate, and erasing the whole row removes it from the snapshot.
        ink.Shape(TeacherInkTool.FilledRectangle, new(4, 0), new(4, 0));
        Assert.Equal([new Run(0, 10)], Row(ink, 0));
        ink.Color = 0xFF00FF00;
        ink.Shape(TeacherInkTool.FilledRectangle, new(2, 0), new(3, 0));
        Assert.Equal([new Run(0, 2), new Run(2, 4, 0xFF00FF00), new Run(4, 10)], Row(ink, 0));
        ink.Erase(new(0, 0), new(20, 0), 1);
        Assert.Empty(ink.Snapshot().Rows);
    }

    [Fact]
    public void UndoRestoresRowsOnlyAndKeeps32Steps()
    {
        var ink = new ShareRegionInk();
        var memo = new ShareRegionInk.Memo(new(0, 0), 1, 1, new byte[4]);
        ink.SetMemo(memo);
        // Undo with nothing recorded leaves the memo's revision at 1.
        ink.Undo();
        Assert.Equal(1, ink.Snapshot().Revision);
        ink.BeginAction();
        ink.Add(new(0, 10), new(0, 10));
        ink.BeginAction();
        ink.Add(new(0, 20), new(0, 20));
        ink.Undo();
        Assert.Equal(3, ink.Snapshot().Rows.Count);
        ink.Undo();
        Assert.Empty(ink.Snapshot().Rows);
        Assert.Same(memo, ink.Snapshot().Memo);

        // 34 one-dot actions followed by 40 undos leave 6 rows, which are the two oldest three-row
        // dots. So only the newest 32 steps can be undone.
        for (var i = 0; i < 34; i++) { ink.BeginAction(); ink.Add(new(0, i * 10 + 10), new(0, i * 10 + 10)); }
        for (var i = 0; i < 40; i++) ink.Undo();
        Assert.Equal(6, ink.Snapshot().Rows.Count);
    }

    [Fact]
    public void RenderScalesInkAndDrawsTheMemoOpaqueOnTop()
    {
        var frame = new BgraFrame(16, 16, 64, new byte[1024]);
        var ink = Drawn(TeacherInkTool.FilledRectangle, new(2, 4), new(5, 4));
        Assert.Same(frame, new ShareRegionInk().Render(frame, new ShareRegionInk().Snapshot()));
        uint Pixel(BgraFrame f, int x, int y) => BitConverter.ToUInt32(f.Pixels.Span.Slice(y * f.Stride + x * 4, 4));

        var half = ink.Render(frame, ink.Snapshot(), 0.5, 0.5);
        Assert.Equal([0xFFFF0000, 0xFFFF0000, 0u, 0u, 0u], new[] { Pixel(half, 1, 2), Pixel(half, 2, 2), Pixel(half, 3, 2), Pixel(half, 1, 3), Pixel(half, 1, 1) });

        // The memo holds two pixels with alpha 0 at (2,4). At scale 2 each fills a 2 by 2 block
        // from (4,8) with alpha 0xFF on top of the ink, while the ink at x 8 still shows.
        ink.SetMemo(new(new(2, 4), 2, 1, [0x33, 0x22, 0x11, 0, 0x66, 0x55, 0x44, 0]));
        var twice = ink.Render(frame, ink.Snapshot(), 2, 2);
        Assert.Equal([0xFF112233, 0xFF112233, 0xFF445566, 0xFF445566, 0xFFFF0000, 0u, 0u],
            new[] { Pixel(twice, 4, 8), Pixel(twice, 5, 9), Pixel(twice, 6, 8), Pixel(twice, 7, 9), Pixel(twice, 8, 8), Pixel(twice, 4, 10), Pixel(twice, 12, 8) });
    }

    [Fact]
    public void RegionFitsLetterboxedAndDragsSnapToWholePixels()
    {
        var box = RegionMath.Fit(800, 600, 1920, 1080);
        Assert.Equal(new FitBox(0, 75, 800, 450), box);
        Assert.Equal(default, RegionMath.Fit(0, 600, 1920, 1080));
        // The drag corners are ordered, offset by the box and divided by 800 / 1920. x 100 to 700
        // maps to 240 to 1680, and y -25 to 425 is clamped to 0 to 1020.
        Assert.Equal(new PixelRegion(240, 0, 1440, 1020), RegionMath.FromDrag(box, 1920, 1080, 700, 500, 100, 50));
        // At scale 2.5, view points 1 and 6 map to 0.4 and 2.4, and the region snaps outward to
        // pixels 0 up to 3. At scale 0.3 the end 2.1 maps to 7 and the region ends there.
        Assert.Equal(new PixelRegion(0, 0, 3, 3), RegionMath.FromDrag(new(0, 0, 10, 10), 4, 4, 1, 1, 6, 6));
        Assert.Equal(new PixelRegion(0, 0, 7, 7), RegionMath.FromDrag(new(0, 0, 3, 3), 10, 10, 0, 0, 2.1, 2.1));
        Assert.Null(RegionMath.FromDrag(box, 1920, 1080, 100, 100, 100, 300));
        Assert.Null(RegionMath.FromDrag(box, 1920, 1080, double.NaN, 100, 200, 300));
    }

    [Fact]
    public async Task CaptureStopsWaitingAtItsDeadline()
    {
        var timedOut = false;
        var never = new TaskCompletionSource<string>();
        // The task never completes, so the 20 ms deadline runs the callback and the result is
        // null. WaitAsync keeps a hang from stalling the run.
        var result = await CaptureRequest.CompleteInTimeAsync(never.Task, TimeSpan.FromMilliseconds(20), () => timedOut = true).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(timedOut);
        Assert.Null(result);
    }

    [AvaloniaFact]
    public void PenMenuChecksTheRealModeAndTheColourChooserTakesFocus()
    {
        var surface = new ShareRegionSurface();
        var window = new Window();
        var drawing = new TeacherDrawingControls(surface, () => new(), () => true, window, new TeacherMemo(), () => { });
        window.Content = drawing.Pen;
        window.Show();
        var entries = drawing.Menu.Items.OfType<MenuItem>().ToArray();
        MenuItem Item(string header) => entries.Concat(entries.SelectMany(m => m.Items.OfType<MenuItem>())).First(m => Equals(m.Header, header));
        // Check marks are read after each ShowAt, so they follow the surface's drawing state when
        // the menu opens: mouse first, then free pen once drawing is on.
        drawing.Menu.ShowAt(drawing.Pen);
        Assert.True(Item("마우스").IsChecked);
        drawing.Menu.Hide();
        surface.SetDrawing(true);
        drawing.Menu.ShowAt(drawing.Pen);
        Assert.False(Item("마우스").IsChecked);
        Assert.True(Item("자유 펜").IsChecked);

        Item("색 선택...").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(drawing.ColorPicker.IsOpen);
        Assert.Same(drawing.ColorPicker.Content, window.FocusManager?.GetFocusedElement());
        window.Close();
    }

    [Fact]
    public void CropCopiesRowsAndRefusesRegionsOutsideTheFrame()
    {
        var frame = new RawFrame(100, 3, Enumerable.Range(0, 1200).Select(i => (byte)(i % 251)).ToArray());
        var crop = frame.Crop(new(10, 1, 5, 2));
        Assert.Equal((5, 2), (crop.Width, crop.Height));
        // Rows are 400 bytes, so row 1 from x 10 starts at byte 440 and row 2 at byte 840, 20
        // bytes each.
        Assert.Equal(frame.Bgra[440..460].Concat(frame.Bgra[840..860]), crop.Bgra);
        // Refused regions: x 96 + 5 past width 100, a negative x, zero width, y 2 + 2 past height
        // 3, and a width that overflows when added to x.
        foreach (var region in new PixelRegion[] { new(96, 0, 5, 1), new(-1, 0, 1, 1), new(0, 0, 0, 1), new(0, 2, 1, 2), new(1, 0, int.MaxValue, 1) })
            Assert.Throws<ArgumentOutOfRangeException>(() => frame.Crop(region));
    }

    [Fact]
    public void UpdateFeedRefusesAnythingButAMatchingHttpsPackage()
    {
        const string Url = "https://up.example/mac/LansaLin-Installer-1.4.0-osx-arm64-unsigned.zip";
        var feed = new Uri("https://up.example/feed.json");
        MacUpdates.Release? Parse(string runtime = "osx-arm64", string version = "1.4.0", string url = Url, long size = 1000,
            string? sha = null, string current = "1.3.9", string local = "osx-arm64") =>
            MacUpdates.Parse(JsonSerializer.SerializeToUtf8Bytes(new { runtime, version, url, sha256 = sha ?? new string('a', 64), size }),
                feed, Version.Parse(current), local);

        Assert.Equal(new Version(1, 4, 0), Parse()!.Version);
        Assert.Null(Parse(current: "1.4.0.7"));
        // Each case changes one field: the runtime (also empty on both sides), a version with two
        // or four parts, plain http, another host, an explicit port, a query, a URL naming another
        // version, a size of 0 or one byte over 200 MiB, and a short or non-hex hash.
        Func<MacUpdates.Release?>[] refused = [
            () => Parse(runtime: "osx-x64"), () => Parse(runtime: "", local: ""), () => Parse(version: "1.4"), () => Parse(version: "1.4.0.1"),
            () => Parse(url: Url.Replace("https", "http")), () => Parse(url: Url.Replace("up.example", "other.example")),
            () => Parse(url: Url.Replace("up.example", "up.example:8443")), () => Parse(url: Url + "?x=1"),
            () => Parse(url: Url.Replace("1.4.0", "1.3.0")), () => Parse(size: 0), () => Parse(size: 200L * 1024 * 1024 + 1),
            () => Parse(sha: new string('a', 63)), () => Parse(sha: new string('g', 64))];
        Assert.All(refused, parse => Assert.Throws<InvalidDataException>(parse));
    }

    [Fact]
    public void CompressAudioAveragesRunsAboveNormalSpeed()
    {
        var pcm = Enumerable.Range(0, 1000).Select(i => (short)i).ToArray();
        // Speed 1 returns the same array. 1000 samples at speed 1.5 give 667 samples (1000 / 1.5
        // rounded up), ending at 998 rather than 999.
        Assert.Same(pcm, VodWindow.CompressAudio(pcm, 1));
        var faster = VodWindow.CompressAudio(pcm, 1.5f);
        Assert.Equal((667, (short)0, (short)998), (faster.Length, faster[0], faster[^1]));
        // At speed 16 the three samples fold into one average, 70 / 3 = 23.3, kept as 23.
        Assert.Equal([23], VodWindow.CompressAudio([10, 20, 40], 16));
    }
}
