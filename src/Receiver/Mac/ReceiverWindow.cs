/*
 * Builds the student window in code and routes each launch link. The self-test only reports, a
 * teacher link opens a TeacherWindow over a BroadcastSession, a recording link opens a VodWindow,
 * and a join link replaces the current ReceiverSession with a new one. Session events arrive on
 * network threads and are posted to the UI thread through OnUi, which drops them once that session
 * has been replaced; public chat goes into a buffer that a 100 ms timer drains. Whisper windows
 * are kept per peer key, while the mixer and the audio output are kept across sessions.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LansaLin.Broadcast.Transport;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace LansaLin.Receiver.Mac;

/// <summary>
/// The student's main window. Every launch link arrives here: the self-test, a teacher's
/// broadcast, a recording, or a lecture to join.
/// </summary>
internal sealed class ReceiverWindow : Window
{
    private readonly ReceiverSurface surface = new() { Name = "ReceiverScreen" };
    private readonly ScrollViewer screen;
    /// <summary>
    /// Hidden whenever the surface reports that it has a frame.
    /// </summary>
    private readonly TextBlock placeholder = new() { Text = "강사 화면을 기다리고 있습니다.", Foreground = MacAppearance.ScreenMuted,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
    private readonly TextBlock heading = new() { Name = "ReceiverTitle", Text = "LansaLin", FontSize = 16, FontWeight = FontWeight.SemiBold,
        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock notice = new() { Name = "ReceiverNotice", TextWrapping = TextWrapping.Wrap };
    private readonly Border noticeBar;
    private readonly TextBlock status = new() { Name = "ReceiverStatus", TextWrapping = TextWrapping.Wrap, Foreground = MacAppearance.Muted };
    private readonly StackPanel chat = new() { Name = "ReceiverChat", Spacing = 8 };
    private readonly ScrollViewer chatScroll;
    private readonly ChatInput input = new() { Name = "ReceiverChatInput", Height = 36, Watermark = "메시지를 입력하세요…", MaxLength = 4000,
        VerticalContentAlignment = VerticalAlignment.Center, IsEnabled = false };
    private readonly ListBox participants = new() { Name = "ReceiverParticipants", MaxHeight = 180,
        ItemTemplate = new FuncDataTemplate<TeacherParticipant>((person, _) => new TextBlock { Text = person?.Name }) };
    private readonly Button speaker = MacAppearance.Tool("소리 끄기", MacAppearance.Speaker);
    private readonly Button youTube = MacAppearance.YouTubeChannelTool();
    private readonly VoiceControls voice = new();
    private readonly PcmMixer mixer = new();
    private readonly PublicChatBuffer chatBuffer = new();
    /// <summary>
    /// One window per peer key; each window removes itself from this map when it closes.
    /// </summary>
    private readonly Dictionary<uint, WhisperWindow> whispers = new();
    /// <summary>Public chat is taken from the buffer every 100 ms on the UI thread.</summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// The lecture being watched. Replacing it makes the old session's queued callbacks inert
    /// through OnUi.
    /// </summary>
    private ReceiverSession? session;
    /// <summary>
    /// Created at the first join on macOS and reused by later sessions.
    /// </summary>
    private MacAudioOutput? audio;
    private string lectureTitle = "", youTubeChannel = "";
    /// <summary>Why the running lecture ended, when the server said so.</summary>
    private string? ended;
    /// <summary>
    /// sending blocks a second chat send while one is still in flight.
    /// </summary>
    private bool muted, sending;

    /// <summary>The teacher window while one is open.</summary>
    public TeacherWindow? ActiveTeacher { get; private set; }

    public ReceiverWindow()
    {
        Title = "LansaLin";
        Width = 1100; Height = 720; MinWidth = 640; MinHeight = 420;
        MacAppearance.Apply(this);
        input.Classes.Add("composer");
        surface.FrameAvailabilityChanged += available => placeholder.IsVisible = !available;
        screen = new ScrollViewer { Content = surface, Background = MacAppearance.Screen,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };

        var fit = MacAppearance.Tool("화면 맞춤 / 원본 크기", MacAppearance.Fit);
        fit.Name = "ReceiverFit";
        fit.Classes.Add("selected");
        // At 1:1 the surface takes the frame's size and the viewer scrolls it.
        fit.Click += (_, _) =>
        {
            surface.Fit = !surface.Fit;
            fit.Classes.Set("selected", surface.Fit);
            screen.HorizontalScrollBarVisibility = screen.VerticalScrollBarVisibility =
                surface.Fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            surface.UpdateExtent();
        };
        var refresh = MacAppearance.Tool("화면 새로 고침", "M16,10 A6,6 0 1 1 14.2,5.8 M14.2,2 L14.2,5.8 L10.4,5.8");
        refresh.Name = "ReceiverRefresh";
        refresh.Click += async (_, _) =>
        {
            // With no session the button does nothing; a failed request is reported in the status
            // line.
            try { if (session is not null) await session.RefreshAsync(); }
            catch { status.Text = "화면을 다시 요청하지 못했습니다."; }
        };
        speaker.Name = "ReceiverSpeaker";
        speaker.Click += (_, _) =>
        {
            muted = !muted;
            // Muting sets the volume to 0. The state stays in muted, so an output created at a
            // later join starts at the same volume.
            audio?.SetVolume(muted ? 0 : 1);
            speaker.Content = MacAppearance.Icon(muted ? MacAppearance.SpeakerMuted : MacAppearance.Speaker);
            MacAppearance.Describe(speaker, muted ? "소리 켜기" : "소리 끄기");
        };
        youTube.Name = "ReceiverYouTube";
        youTube.IsVisible = false;
        // Opens the channel stored at the last join; the button is hidden while that channel is
        // empty.
        youTube.Click += async (_, _) => await TopLevel.GetTopLevel(this)!.Launcher.LaunchUriAsync(new Uri(youTubeChannel));

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Children = { youTube, fit, refresh, speaker } };
        var top = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12, Margin = new(14, 6) };
        top.Children.Add(heading);
        Grid.SetColumn(tools, 1);
        top.Children.Add(tools);
        noticeBar = new Border { Background = MacAppearance.Selected, Padding = new(14, 7), Child = notice, IsVisible = false };
        var header = new StackPanel { Children = { MacAppearance.Below(top, Brushes.White), noticeBar } };

        chatScroll = new ScrollViewer { Content = new Border { Padding = new(14, 10), Child = chat } };
        var people = MacAppearance.Below(new StackPanel { Margin = new(14, 10, 14, 8), Spacing = 6, Children =
        {
            new TextBlock { Text = "참여자", FontSize = 14, FontWeight = FontWeight.SemiBold },
            participants
        } }, Brushes.White);
        var composer = new Border { BorderBrush = MacAppearance.Line, BorderThickness = new(0, 1, 0, 0),
            Padding = new(14, 8), Child = input.CreateComposer() };
        var side = new DockPanel { Width = 280 };
        DockPanel.SetDock(people, Dock.Top);
        DockPanel.SetDock(composer, Dock.Bottom);
        side.Children.Add(people);
        side.Children.Add(composer);
        // Added last, the chat fills the space left between the participant list and the composer.
        side.Children.Add(chatScroll);
        var sidePane = new Border { Background = Brushes.White, BorderBrush = MacAppearance.Line,
            BorderThickness = new(1, 0, 0, 0), Child = side };

        var main = new DockPanel();
        DockPanel.SetDock(sidePane, Dock.Right);
        main.Children.Add(sidePane);
        // The placeholder lies over the screen in the same grid cell.
        main.Children.Add(new Grid { Children = { screen, placeholder } });
        var footer = new StackPanel { Children =
        {
            voice,
            new Border { Background = Brushes.White, BorderBrush = MacAppearance.Line, BorderThickness = new(0, 1, 0, 0),
                Padding = new(14, 7), Child = status }
        } };
        var shell = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        shell.Children.Add(header);
        shell.Children.Add(footer);
        shell.Children.Add(main);
        Content = MacAppearance.Frame(this, shell);

        participants.SelectionChanged += (_, _) =>
        {
            if (participants.SelectedItem is not TeacherParticipant person) return;
            // Cleared so that choosing the same person again opens the window again.
            participants.SelectedItem = null;
            OpenWhisper(person.Key, true);
        };
        input.SubmitRequested += async () => await SendAsync();
        timer.Tick += (_, _) => TakeChat();
        timer.Start();
        Closed += async (_, _) =>
        {
            timer.Stop();
            // The field is cleared before disposal, so callbacks already posted by OnUi do
            // nothing. The voice controls are detached before the session is disposed.
            var current = session;
            session = null;
            audio?.Dispose();
            surface.Dispose();
            await voice.AttachAsync(null);
            if (current is not null) await current.DisposeAsync();
        };
    }

    /// <summary>Tags dropped and entities decoded, for notices and the plain chat fallback.</summary>
    internal static string Plain(string text) => WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));

    public async Task OpenLaunchAsync(string uri, string source)
    {
        // Both spellings of the self-test link only report where the link came from.
        if (uri is "lansalin2027://selftest" or "lansalin2027://selftest/")
        {
            Report($"실행 링크가 프로그램에 도착했습니다. ({source})");
            return;
        }
        // A teacher link is checked before the recording and join forms.
        if (BroadcastSession.IsTeacherLaunch(uri))
        {
            await OpenTeacherAsync(uri);
            return;
        }
        if (JoinRequest.GetVodLocation(uri) is { } location)
        {
            await OpenVodAsync(location);
            return;
        }
        // Everything else must be an absolute URI with WebLaunch.Scheme and the host join.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var link) || link.Scheme != WebLaunch.Scheme || link.Host != "join")
        {
            Report("LansaLin 실행 링크가 아닙니다.");
            return;
        }
        JoinRequest request;
        // Only ArgumentException from Parse goes to the status line; any other exception reaches
        // the caller.
        try { request = JoinRequest.Parse(uri); }
        catch (ArgumentException error) { Report(error.Message); return; }
        await JoinAsync(request);
    }

    /// <summary>Shows a message in the status line, showing the window if it is hidden.</summary>
    private void Report(string text)
    {
        status.Text = text;
        // Makes a message visible even when this window was kept hidden.
        if (!IsVisible) Show();
    }

    private async Task OpenTeacherAsync(string uri)
    {
        // Only one teacher window at a time; another teacher link only brings it to the front.
        if (ActiveTeacher is not null) { ActiveTeacher.Activate(); return; }
        try
        {
            // A connect failure, a denied login included, is shown through Report, which also
            // shows this window.
            var teacher = new TeacherWindow(await BroadcastSession.ConnectAsync(uri, CancellationToken.None));
            ActiveTeacher = teacher;
            // With the main window hidden, the teacher window was the program: closing it ends it.
            teacher.Closed += (_, _) => { ActiveTeacher = null; if (!IsVisible) Close(); };
            teacher.Show();
        }
        catch (Exception error) { Report(error.Message); }
    }

    /// <summary>
    /// The location is a local path, a file: URI, or an http(s) address downloaded first into a
    /// temporary file that is deleted when the recording closes.
    /// </summary>
    private async Task OpenVodAsync(string location)
    {
        status.Text = "녹화 파일을 여는 중";
        try
        {
            Stream input;
            if (Uri.TryCreate(location, UriKind.Absolute, out var address) && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps))
            {
                // DeleteOnClose removes the temporary file when the stream is closed, so it lasts
                // as long as the playback keeps the stream open.
                input = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
                using var client = new HttpClient();
                await using (var download = await client.GetStreamAsync(address)) await download.CopyToAsync(input);
                // Rewound after the download so playback reads from the start.
                input.Position = 0;
            }
            else input = File.OpenRead(address?.IsFile == true ? address.LocalPath : location);
            new VodWindow(new VodPlayback(input)).Show();
            status.Text = "녹화를 재생합니다.";
        }
        catch (Exception error) { status.Text = "녹화 파일을 열지 못했습니다. " + error.Message; }
    }

    /// <summary>
    /// Ends the running lecture, then starts one for the request and watches it in the background.
    /// </summary>
    private async Task JoinAsync(JoinRequest request)
    {
        var previous = session;
        // Cleared before disposal, so late events from the old session are dropped by OnUi.
        session = null;
        if (previous is not null) await previous.DisposeAsync();
        // Closing a window removes it from the map, so the loop runs over a copy.
        foreach (var window in whispers.Values.ToArray()) window.Close();
        chatBuffer.Clear();
        chat.Children.Clear();
        participants.ItemsSource = null;
        mixer.Clear();
        ended = null;
        // An empty frame clears the screen until the new session sends one.
        surface.SetFrame(new ScreenFrame(0, 0, []));
        youTubeChannel = request.YouTubeChannel;
        youTube.IsVisible = youTubeChannel.Length != 0;
        lectureTitle = request.Title;
        ShowTitle(lectureTitle);
        notice.Text = "";
        noticeBar.IsVisible = false;

        var current = new ReceiverSession();
        session = current;
        surface.Board = current.Whiteboard;
        // The session raises these on its network thread; OnUi drops what arrives after it is replaced.
        current.Status += text => OnUi(current, () => status.Text = text);
        current.LectureClosed += () => OnUi(current, () => ended = "강의가 종료되었습니다.");
        current.State.SystemCommand += command => { if (command == "//LogOut") OnUi(current, () => ended = "로그아웃되어 강의 접속이 끝났습니다."); };
        current.State.Changed += snapshot => OnUi(current, () => ShowLecture(current, snapshot));
        // Whispers go through OnUi. Public lines skip it and go into the buffer, which the timer
        // drains.
        current.State.Message += message =>
        {
            if (message.Whisper) OnUi(current, () => ShowWhisper(current, message));
            else chatBuffer.Add(message);
        };
        current.Screen.FrameReady += frame => OnUi(current, () => surface.SetFrame(frame));
        current.Whiteboard.Changed += () => OnUi(current, surface.InvalidateVisual);
        // The mixer is fed directly from the session's thread.
        current.Audio.Samples += mixer.Add;
        current.Audio.CasterReset += mixer.ClearCaster;
        // Created once and reused. If creation fails, audio stays null and a later join tries
        // again.
        if (OperatingSystem.IsMacOS() && audio is null)
        {
            try
            {
                audio = new MacAudioOutput(mixer);
                audio.SetVolume(muted ? 0 : 1);
                // Errors from the output are posted to the UI thread.
                audio.Error += text => Dispatcher.UIThread.Post(() => status.Text = text);
            }
            catch { status.Text = "오디오 장치를 열지 못했습니다."; }
        }
        await voice.AttachAsync(current);
        // Not awaited: JoinAsync returns while the session runs, and WatchAsync reports its end.
        _ = WatchAsync(current, request);
    }

    private async Task WatchAsync(ReceiverSession current, JoinRequest request)
    {
        await current.RunAsync(request);
        // Only the session still current updates the window after RunAsync returns.
        if (session != current) return;
        input.IsEnabled = false;
        // Uses the reason posted by the session's events if one arrived, otherwise a general
        // message.
        status.Text = ended ?? "강의 접속이 끝났습니다. 웹사이트에서 다시 입장할 수 있습니다.";
    }

    /// <summary>
    /// The check runs on the UI thread when the action runs, not when it is posted.
    /// </summary>
    private void OnUi(ReceiverSession current, Action action) =>
        Dispatcher.UIThread.Post(() => { if (session == current) action(); });

    private void ShowTitle(string title)
    {
        heading.Text = title.Length != 0 ? title : "LansaLin";
        Title = title.Length != 0 ? title + " · LansaLin" : "LansaLin";
    }

    private void ShowLecture(ReceiverSession current, LectureSnapshot snapshot)
    {
        // A title from the server takes precedence over the title in the join request.
        ShowTitle(snapshot.Title.Length != 0 ? snapshot.Title : lectureTitle);
        notice.Text = Plain(snapshot.Notice);
        noticeBar.IsVisible = !string.IsNullOrWhiteSpace(notice.Text);
        participants.ItemsSource = snapshot.Participants;
        // Chat input is enabled only after login and while this user may chat.
        input.IsEnabled = snapshot.Ready && snapshot.CanChat;
        // Each snapshot rechecks whether every open whisper window may still send.
        foreach (var pair in whispers) pair.Value.SetCanSend(current.State.CanWhisper(pair.Key));
    }

    private void TakeChat()
    {
        var updates = chatBuffer.Take(100);
        foreach (var update in updates)
        {
            // A removal update deletes every shown line whose Tag holds that sender's key.
            if (update.RemoveSender is uint removed)
            {
                foreach (var line in chat.Children.Where(c => c.Tag is uint sender && sender == removed).ToArray())
                    chat.Children.Remove(line);
                continue;
            }
            var message = update.Message!;
            var added = MacAppearance.ChatLine(message.Name, message.Text);
            added.Tag = message.Sender;
            chat.Children.Add(added);
            // The buffer remembers as many lines as are shown.
            if (chat.Children.Count > PublicChatBuffer.HistoryLimit) chat.Children.RemoveAt(0);
        }
        // Scrolls to the end only when this tick brought updates.
        if (updates.Length > 0) chatScroll.ScrollToEnd();
    }

    private async Task SendAsync()
    {
        var current = session;
        var draft = input.Text;
        // A send is skipped when there is no session, one send is in flight, or the draft is
        // blank.
        if (current is null || sending || string.IsNullOrWhiteSpace(draft)) return;
        sending = true;
        // Clear only if the text is unchanged, so anything typed during the await is kept.
        try { await current.SendChatAsync(draft); if (input.Text == draft) input.Clear(); }
        catch (ArgumentException error) { status.Text = error.Message; }
        catch { status.Text = "보내지 못했습니다. 연결을 확인하세요."; }
        finally { sending = false; }
    }

    /// <summary>The window is keyed by the other party: the target of an own whisper, else the sender.</summary>
    private void ShowWhisper(ReceiverSession current, ChatMessage message)
    {
        // For one's own whisper the peer is its Target; for an incoming one, its sender.
        var peer = message.Sender == current.State.Snapshot.UserKey ? message.Target : message.Sender;
        OpenWhisper(peer, false)?.Append(message.Name, message.Text);
    }

    private WhisperWindow? OpenWhisper(uint peer, bool activate)
    {
        var current = session;
        // No window opens for sender 0, which marks system lines, or for oneself.
        if (current is null || peer == 0 || peer == current.State.Snapshot.UserKey) return null;
        // An existing window is reused; an incoming whisper does not bring it to the front.
        if (whispers.TryGetValue(peer, out var existing)) { if (activate) existing.Activate(); return existing; }
        var window = new WhisperWindow(current.State.GetParticipant(peer)?.Name ?? "참여자",
            text => current.SendWhisperAsync(peer, text)) { ShowActivated = activate };
        window.SetCanSend(current.State.CanWhisper(peer));
        window.Closed += (_, _) => whispers.Remove(peer);
        whispers.Add(peer, window);
        // Shown as owned by this window.
        window.Show(this);
        return window;
    }

    public async Task CheckUpdateAsync(bool passive)
    {
        // A teacher launch keeps this window hidden: the offer shows it, and it is hidden again once
        // the offer is declined or its failure has been shown.
        var hidden = !IsVisible;
        try
        {
            // No feed file beside the program: nothing to check.
            if (MacUpdates.ConfiguredFeed() is not { } feed) return;
            var release = await MacUpdates.FindAsync(feed, Version.Parse(VersionStr.CLIENT_VERSION), CancellationToken.None);
            if (release is null)
            {
                // Passive checks stay silent when no newer release is found.
                if (!passive) status.Text = "최신 버전입니다.";
                return;
            }
            if (hidden) Show();
            if (!await TeacherDialogs.ConfirmAsync(this, "업데이트", $"새 버전 {release.Version}을(를) 설치할 수 있습니다. 지금 설치할까요?", "설치"))
            {
                if (hidden) Hide();
                return;
            }
            status.Text = "업데이트를 내려받는 중";
            var installer = await MacUpdates.DownloadInstallerAsync(release, CancellationToken.None);
            // The downloaded installer runs under /bin/sh, and this window closes right after it
            // starts.
            Process.Start("/bin/sh", [installer]);
            Close();
        }
        catch (Exception error)
        {
            // Passive checks show no failure.
            if (passive) return;
            status.Text = "업데이트를 확인하지 못했습니다. " + error.Message;
            // The teacher window opens over this one next, so the failure is shown in a dialog first.
            if (hidden && IsVisible) { await TeacherDialogs.ConfirmAsync(this, "업데이트", status.Text, "확인"); Hide(); }
        }
    }
}
