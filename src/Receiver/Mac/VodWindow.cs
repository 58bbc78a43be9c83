/*
 * Plays a recorded session in a window. A 33 ms timer turns stopwatch time, scaled by the chosen
 * speed, into a playback position and has the playback object advance to it on a background task.
 * The playback reports frames, audio samples and chat through events. Frames and chat are held
 * until the tick returns and are then applied on the UI thread, while samples go straight into the
 * mixer that feeds the audio output. Seeks from buttons, keys, the slider or the end of the
 * recording only store a request, and the next tick carries it out, so one advance runs at a time.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace LansaLin.Receiver.Mac;

internal sealed class VodWindow : Window {
    private readonly VodPlayback playback;
    private readonly ReceiverSurface surface = new();
    private readonly PcmMixer mixer = new();
    private readonly MacAudioOutput? audio;
    /// <summary>
    /// Runs only while playing; it measures wall time since the last restart, and offset holds the
    /// playback time at that moment.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch clock = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly Slider position;
    private readonly TextBlock time = new();
    private readonly TextBlock status = new();
    private readonly Button play;
    private readonly StackPanel chat = new() { Spacing = 5 };
    private readonly ScrollViewer chatScroll;
    private readonly List<ChatMessage> pendingChat = [];
    private ScreenFrame? pendingFrame;
    /// <summary>
    /// displayed is the playback time in milliseconds that the window last showed, and the
    /// 10-second jumps count from it.
    /// </summary>
    private long offset, displayed;
    /// <summary>
    /// A pending seek target; a newer request overwrites an older one that no tick has taken yet.
    /// </summary>
    private long? seek;
    /// <summary>
    /// seeking stays true from a seek until an advance reports a change; updating stops slider
    /// writes from scheduling seeks; working blocks re-entry and delays disposal.
    /// </summary>
    private bool seeking, updating, working, closed;
    /// <summary>
    /// Set on the UI thread and read in the Samples handler, which can run during the background
    /// advance.
    /// </summary>
    private volatile bool soundEnabled;
    private volatile float rate = 1;
    private readonly CheckBox repeat = new() { Content = "반복" };
    public VodWindow(VodPlayback playback) {
        this.playback = playback;
        Title = string.IsNullOrWhiteSpace(playback.Title) ? "LansaLin VOD" : playback.Title + " · LansaLin VOD";
        Width = 880; Height = 680; MinWidth = 360; MinHeight = 360;
        MacAppearance.Apply(this);
        surface.Board = playback.Board;
        // Only the latest frame is kept, so frames reported earlier in the same advance are never
        // drawn.
        playback.Frame += frame => pendingFrame = frame;
        // Samples are dropped while sound is suppressed and shortened to match the speed, so audio
        // keeps pace with video.
        playback.Samples += (slot, pcm) => { if (soundEnabled) mixer.Add(slot, CompressAudio(pcm, rate)); };
        playback.CasterReset += mixer.ClearCaster;
        playback.Chat += pendingChat.Add;
        if (OperatingSystem.IsMacOS()) {
            try { audio = new MacAudioOutput(mixer); }
            catch { status.Text = "오디오 장치를 열지 못했습니다."; }
        }
        chat.Margin = new(14, 10);
        chatScroll = new() { Content = chat };
        var chatPane = new DockPanel { Width = 222, Background = Avalonia.Media.Brushes.White };
        var chatTitle = new TextBlock { Text = "녹화 채팅", FontSize = 14, FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new(14, 10) };
        var chatHeader = MacAppearance.Below(chatTitle, Avalonia.Media.Brushes.White);
        DockPanel.SetDock(chatHeader, Dock.Top);
        chatPane.Children.Add(chatHeader);
        chatPane.Children.Add(chatScroll);
        var mainRow = new DockPanel();
        DockPanel.SetDock(chatPane, Dock.Right);
        mainRow.Children.Add(chatPane);
        mainRow.Children.Add(surface);
        // The 222-pixel chat pane is hidden when the window is narrower than 660 pixels, leaving
        // the width to the screen.
        SizeChanged += (_, _) => chatPane.IsVisible = ClientSize.Width >= 660;
        var back = new Button { Content = "처음으로" };
        var stop = new Button { Content = "정지하고 처음으로" };
        var full = MacAppearance.Tool("전체화면", "M2,7 L2,3 L7,3 M13,3 L18,3 L18,7 M18,13 L18,17 L13,17 M7,17 L2,17 L2,13");
        ComboBox speed = new() { MinWidth = 76, ItemsSource = new[] { "1×", "1.2×", "1.5×", "2×", "4×", "8×", "16×" }, SelectedIndex = 0 };
        float[] rates = [1, 1.2f, 1.5f, 2, 4, 8, 16];
        // While playing, the time played so far is folded into offset at the old rate before the
        // new rate applies, so the position does not jump; queued audio from the old rate is
        // dropped.
        speed.SelectionChanged += (_, _) => {
            if (speed.SelectedIndex < 0) return;
            if (clock.IsRunning) { offset = PlaybackTime(); clock.Restart(); }
            rate = rates[speed.SelectedIndex];
            mixer.Clear();
        };
        back.Click += (_, _) => ScheduleSeek(0);
        stop.Click += (_, _) => { if (clock.IsRunning) TogglePlaying(); ScheduleSeek(0); };
        full.Click += (_, _) => ToggleFullScreen();
        var previous = MacAppearance.Tool("10초 뒤로", "M9,4 L3,10 L9,16 M4,10 L17,10");
        var next = MacAppearance.Tool("10초 앞으로", "M11,4 L17,10 L11,16 M16,10 L3,10");
        var volume = new Slider { Minimum = 0, Maximum = 100, Value = 50, Width = 100 };
        volume.ValueChanged += (_, _) => audio?.SetVolume(volume.Value / 100);
        audio?.SetVolume(0.5);
        previous.Click += (_, _) => ScheduleSeek(displayed - 10000);
        next.Click += (_, _) => ScheduleSeek(displayed + 10000);
        play = new Button { Content = "재생" };
        play.Click += (_, _) => TogglePlaying();
        play.Classes.Add("accent");
        play.MinWidth = 72;
        var settings = MacAppearance.Tool("재생 설정", MacAppearance.Settings);
        var settingsPanel = new StackPanel { MinWidth = 160, Spacing = 5 };
        settingsPanel.Children.Add(new TextBlock { Text = "음량", Foreground = MacAppearance.Muted });
        settingsPanel.Children.Add(volume);
        settingsPanel.Children.Add(repeat);
        settingsPanel.Children.Add(back);
        settingsPanel.Children.Add(stop);
        settings.Flyout = new Flyout { Content = settingsPanel };
        var playbackTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        playbackTools.Children.Add(previous); playbackTools.Children.Add(play); playbackTools.Children.Add(next);
        var rightTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        rightTools.Children.Add(speed); rightTools.Children.Add(full); rightTools.Children.Add(settings);
        var tools = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(0, 3, 0, 0) };
        tools.Children.Add(playbackTools);
        Grid.SetColumn(rightTools, 1);
        tools.Children.Add(rightTools);
        position = new Slider { Minimum = 0, Maximum = Math.Max(1, playback.Duration), TickFrequency = 1000 };
        // updating is set while a tick moves the slider, so only user moves become seeks.
        position.ValueChanged += (_, _) => { if (!updating) ScheduleSeek((long)position.Value); };
        time.Text = FormatTime(0) + " / " + FormatTime(playback.Duration);
        time.VerticalAlignment = VerticalAlignment.Center;
        time.Foreground = MacAppearance.Muted;
        time.FontSize = 11;
        var timelineRow = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12 };
        timelineRow.Children.Add(position);
        Grid.SetColumn(time, 1);
        timelineRow.Children.Add(time);
        var bottom = new StackPanel { Margin = new(14, 5, 14, 8) };
        bottom.Children.Add(timelineRow);
        bottom.Children.Add(tools);
        bottom.Children.Add(status);
        var body = new Grid { RowDefinitions = new("Auto,*,Auto") };
        body.Background = Avalonia.Media.Brushes.White;
        var title = new TextBlock { Text = string.IsNullOrWhiteSpace(playback.Title) ? "녹화 재생" : playback.Title, FontSize = 18, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Margin = new(14, 10) };
        body.Children.Add(MacAppearance.Below(title, Avalonia.Media.Brushes.White));
        Grid.SetRow(mainRow, 1); body.Children.Add(mainRow);
        Grid.SetRow(bottom, 2); body.Children.Add(bottom);
        Content = MacAppearance.Frame(this, body);
        // Space and the arrow keys are not taken over when they come from the controls named here.
        // Keys that match nothing return before being marked handled.
        KeyDown += (_, args) => {
            if (args.Key == Avalonia.Input.Key.F11) ToggleFullScreen();
            else if (args.Key == Avalonia.Input.Key.Escape && WindowState == WindowState.FullScreen) ToggleFullScreen();
            else if (args.Key == Avalonia.Input.Key.Space && args.Source is not Button and not Slider and not ComboBox) TogglePlaying(); else if (args.Key == Avalonia.Input.Key.Left && args.Source is not Slider and not ComboBox) ScheduleSeek(displayed - 10000);
            else if (args.Key == Avalonia.Input.Key.Right && args.Source is not Slider and not ComboBox) ScheduleSeek(displayed + 10000);
            else return;
            args.Handled = true;
        };
        timer.Tick += async (_, _) => await TickAsync();
        // The first tick seeks to zero, which draws the opening frame before playback starts.
        Opened += (_, _) => { ScheduleSeek(0); timer.Start(); };
        // When a tick is still running, disposing the playback is left to that tick's finally
        // block.
        Closed += (_, _) => { closed = true; soundEnabled = false; timer.Stop(); audio?.Dispose(); surface.Dispose(); if (!working) playback.Dispose(); };
    }
    /// <summary>
    /// Pausing stores the current position in offset and silences the mixer; resuming restarts the
    /// clock from offset.
    /// </summary>
    private void TogglePlaying() {
        if (clock.IsRunning) {
            offset = PlaybackTime();
            soundEnabled = false;
            clock.Reset();
            mixer.Clear();
            play.Content = "재생";
        } else {
            // When resuming at the end, it rewinds first.
            if (displayed >= playback.Duration) ScheduleSeek(0);
            clock.Restart();
            play.Content = "일시정지";
        }
    }
    /// <summary>
    /// For example, offset 5000, 2000 ms elapsed and rate 1.5 give 8000, capped at Duration.
    /// </summary>
    private long PlaybackTime() => Math.Min(playback.Duration, offset + (long)(clock.ElapsedMilliseconds * rate));
    private void ToggleFullScreen() => WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
    private void ScheduleSeek(long value) => seek = Math.Clamp(value, 0, playback.Duration);
    /// <summary>
    /// Each tick takes any pending seek, works out the target time, advances the playback off the
    /// UI thread, then applies the frame, chat, slider and time label. It also handles the end of
    /// the recording.
    /// </summary>
    internal async Task TickAsync() {
        if (working || closed) return;
        working = true;
        try {
            // Taking and clearing the request first means a seek made during this tick is kept for
            // the next tick.
            long? requested = seek; seek = null; bool reset = requested != null;
            if (reset) {
                offset = requested!.Value;
                if (clock.IsRunning) clock.Restart();
                seeking = true; soundEnabled = false; mixer.Clear();
            }
            long target = seeking ? offset : PlaybackTime();
            // When paused and already showing the target, there is nothing to do.
            if (!seeking && !clock.IsRunning && target == displayed) return;
            bool suppressAudio = seeking || !clock.IsRunning;
            soundEnabled = !suppressAudio;
            // Seek is called only on a new request; Advance reports whether anything changed up to
            // target.
            bool changed = await Task.Run(() => { if (reset) playback.Seek(target); return playback.Advance(target, suppressAudio); });
            // If a seek has produced no change yet, seeking stays true and the next tick advances
            // to the same offset again.
            if (closed || seeking && !changed) return;
            // Chat is rebuilt after a seek because the advance replays messages from the new
            // position.
            if (reset || seeking) chat.Children.Clear();
            if (pendingFrame is ScreenFrame frame) { surface.SetFrame(frame); pendingFrame = null; }
            surface.InvalidateVisual();
            foreach (var message in pendingChat) {
                // The list keeps at most 500 lines by dropping the oldest.
                if (chat.Children.Count >= 500) chat.Children.RemoveAt(0);
                chat.Children.Add(MacAppearance.ChatLine(message.Name, message.Text));
            }
            if (pendingChat.Count > 0) { pendingChat.Clear(); chatScroll.ScrollToEnd(); }
            displayed = target; updating = true; try { position.Value = target; } finally { updating = false; }
            time.Text = FormatTime(target) + " / " + FormatTime(playback.Duration);
            // After a seek while playing, the clock counts from when the frame appears, not from
            // the request.
            if (seeking && clock.IsRunning) clock.Restart();
            seeking = false;
            // At the end it either rewinds, when repeat is on and there is something to replay, or
            // pauses.
            if (changed && target >= playback.Duration && clock.IsRunning) {
                if (repeat.IsChecked == true && playback.Duration > 0) ScheduleSeek(0); else TogglePlaying();
            }
        } catch {
            if (closed) return;
            // Any failure stops playback for good: the timer halts and the play button is
            // disabled.
            soundEnabled = false; clock.Stop(); timer.Stop(); mixer.Clear(); play.IsEnabled = false;
            status.Text = "녹화 파일을 재생하지 못했습니다. 형식과 파일 상태를 확인해 주세요.";
        } finally { working = false; if (closed) playback.Dispose(); }
    }
    /// <summary>
    /// At speeds above 1 it averages runs of samples into a shorter buffer. For example, 10 samples
    /// at rate 4 give round(2.5)=2 outputs, averaging samples 0–4 and 5–9. Three samples at rate 16
    /// give one output, the mean of all three.
    /// </summary>
    internal static short[] CompressAudio(short[] pcm, float rate) {
        if (rate <= 1 || pcm.Length == 0) return pcm;
        var output = new short[Math.Max(1, (int)Math.Round(pcm.Length / rate))];
        int position = 0;
        for (int i = 0; i < output.Length; i++) {
            // The output is never longer than the input, so each run holds at least one sample and
            // the divisor is never zero.
            int end = (int)((long)(i + 1) * pcm.Length / output.Length); int sum = 0;
            for (int j = position; j < end; j++) sum += pcm[j];
            output[i] = (short)(sum / (end - position)); position = end;
        }
        return output;
    }
    /// <summary>
    /// Only the hours part of the time span is shown, so whole days do not appear.
    /// </summary>
    private static string FormatTime(long milliseconds) => TimeSpan.FromMilliseconds(milliseconds).ToString(@"hh\:mm\:ss");
}
