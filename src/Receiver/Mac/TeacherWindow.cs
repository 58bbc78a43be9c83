/*
 * Runs the teacher's broadcast window. A transparent centre area marks the part of the screen to
 * capture, with the chat sidebar on the left and the audio and device settings on the right.
 * Starting a broadcast passes the current capture selection, the audio choices and the shared ink
 * to TeacherBroadcast. The one-permit `actions` semaphore makes start, stop, audio changes,
 * capture-failure handling, disconnect handling and close cleanup run one after another, and each
 * of these changes `run`. Two timers poll the share-area geometry and the mouse routing. When the
 * session completes, the window is marked disconnected and the broadcast is stopped.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Layout;
using LansaLin.Broadcast.Region;
using LansaLin.Broadcast.Transport;

namespace LansaLin.Receiver.Mac;

internal sealed class TeacherWindow : Window
{
    private readonly BroadcastSession session;
    private readonly TeacherChat chat;
    private readonly TeacherAudioControls devices;
    /// <summary>
    /// Cancelled as soon as closing begins, which ends pending semaphore waits, failure waits and
    /// in-flight start or audio calls. It is disposed only in Closed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds one permit, and every call to StopAsync is made while holding it, so a stop never
    /// overlaps a start, an audio change or another stop.
    /// </summary>
    private readonly SemaphoreSlim actions = new(1);
    /// <summary>
    /// Completed in Closed and returned by CloseAsync. RunContinuationsAsynchronously keeps
    /// awaiting callers from continuing inline inside the Closed event.
    /// </summary>
    private readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ShareRegionSurface shareSurface = new() { Name = "TeacherShareArea", ClipToBounds = true };
    /// <summary>
    /// Started only on macOS, in Opened.
    /// </summary>
    private readonly DispatcherTimer mouseRoutingTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    /// <summary>
    /// Re-reads the capture geometry every 80 ms, in addition to the size and position events.
    /// </summary>
    private readonly DispatcherTimer areaTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    private readonly TeacherDrawingControls drawing;
    private readonly TeacherMemo memo = new();
    private ShareRegionInk? ink;
    private readonly CheckBox microphone = new() { Content = "마이크 송출", IsChecked = true };
    private readonly CheckBox systemAudio = new() { Content = "시스템 소리" };
    private readonly Button broadcast = new() { Content = "방송 시작", IsEnabled = false, MinWidth = 112 };
    private readonly TextBlock area = new() { Text = "가운데 영역을 공유합니다.", TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock status = new() { Text = "가운데 영역을 원하는 화면 위로 옮기고 방송 시작을 누르세요.", TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock lectureName = TeacherAppearance.Heading("강의");
    private readonly TextBlock teacherName = TeacherAppearance.Caption("");
    private readonly TextBlock connectedCount = TeacherAppearance.Caption("");
    /// <summary>
    /// Null when no valid capture area is known. It is written with Volatile.Write and read through
    /// CurrentSelection, which StartAsync receives so the broadcast can see later moves of the
    /// area.
    /// </summary>
    private RegionWindow.Selection? selection;
    private TeacherBroadcast? run;
    /// <summary>
    /// True while a toggle, an audio change or a failure stop is in progress. It disables the
    /// controls and makes new toggles and audio changes return at once.
    /// </summary>
    private bool busy;
    private bool disconnected;
    private bool closing;
    /// <summary>
    /// Set only after close cleanup has finished, so the next Closing event lets the window
    /// actually close.
    /// </summary>
    private bool cleaned;
    /// <summary>
    /// Set while SyncAudioChecks writes the checkboxes, so the change events it raises don't start
    /// a new audio change.
    /// </summary>
    private bool syncingAudio;

    public TeacherWindow(BroadcastSession session)
    {
        this.session = session;
        Title = "LansaLin 강사";
        FontSize = 13;
        Width = 1280; Height = 820; MinWidth = 900; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Topmost = true;
        TeacherAppearance.Apply(this);
        Background = Brushes.Transparent;
        TransparencyBackgroundFallback = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        broadcast.Classes.Add("teacher-primary");
        broadcast.Classes.Add("broadcast-control");
        // The ink is handed over as a getter because it is assigned just below. Drawing is allowed
        // only while a broadcast runs and the window is neither closing nor disconnected. The
        // callback refreshes the mouse routing and the controls.
        drawing = new(shareSurface, () => ink, () => !closing && !disconnected && run is not null,
            this, memo, () => { UpdateMouseRouting(); UpdateControls(); });
        // One ink for the window: the surface draws into it, the broadcast renders it into frames.
        ink = new();
        shareSurface.Ink = ink;
        drawing.ApplyInkSettings();
        area.Foreground = MacAppearance.Muted;
        status.Foreground = MacAppearance.Muted;
        chat = new(this, session);
        devices = new();
        Content = MacAppearance.Frame(this, BuildWorkspace());

        memo.Changed += pixels => ink?.SetMemo(pixels);
        broadcast.Click += async (_, _) => await ToggleAsync();
        microphone.IsCheckedChanged += async (_, _) => await ChangeAudioAsync(microphone, true);
        systemAudio.IsCheckedChanged += async (_, _) => await ChangeAudioAsync(systemAudio, false);
        areaTimer.Tick += (_, _) => UpdateShareArea();
        mouseRoutingTimer.Tick += (_, _) => UpdateMouseRouting();
        shareSurface.SizeChanged += (_, _) => UpdateShareArea();
        PositionChanged += (_, _) => UpdateShareArea();
        // Chat, the timers and the connection observer start only once the window is open.
        Opened += (_, _) =>
        {
            ShareRegionSurface.ConfigureClearWindow(this);
            chat.Start();
            areaTimer.Start();
            if (OperatingSystem.IsMacOS()) { UpdateMouseRouting(); mouseRoutingTimer.Start(); }
            _ = ObserveConnectionAsync();
        };
        // Closing runs in two passes. The first pass cancels the close, runs async cleanup and
        // then calls Close again with `cleaned` set, which lets the close go through. Close
        // attempts made during cleanup are cancelled and return early.
        Closing += async (_, args) =>
        {
            if (cleaned) return;
            args.Cancel = true;
            if (closing) return;
            closing = true;
            lifetime.Cancel();
            areaTimer.Stop();
            mouseRoutingTimer.Stop();
            shareSurface.UpdateMouseRouting(this, false);
            shareSurface.SetDrawing(false);
            chat.Dispose();
            UpdateControls();
            // No token is used here because lifetime is already cancelled. This waits for any
            // in-flight action to release the permit before stopping.
            await actions.WaitAsync();
            try
            {
                // The session is disposed even if stopping the broadcast throws, and neither
                // failure escapes this handler, so the window still closes.
                try { await StopAsync(); }
                finally { await session.DisposeAsync(); }
            }
            catch { }
            finally { actions.Release(); cleaned = true; Close(); }
        };
        Closed += (_, _) => { lifetime.Dispose(); closed.TrySetResult(); };
    }

    /// <summary>
    /// The preview grid stacks its children in order: the share surface, the memo over it, then the
    /// chat sidebar, the settings panel and the resize grip on top. The DockPanel fills its
    /// remaining space with the last child, so the preview is added after the toolbar and the
    /// status bar.
    /// </summary>
    private Control BuildWorkspace()
    {
        var title = TeacherAppearance.Heading("LansaLin");
        title.FontSize = 16;
        lectureName.TextTrimming = TextTrimming.CharacterEllipsis;
        var top = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            ColumnSpacing = 16, Margin = new(18, 12)
        };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        brand.Children.Add(title);
        // Shows the assembly version as three parts, e.g. 1.4.2.
        brand.Children.Add(TeacherAppearance.Caption(typeof(TeacherWindow).Assembly.GetName().Version!.ToString(3)));
        top.Children.Add(brand);
        teacherName.MaxWidth = 160; teacherName.TextTrimming = TextTrimming.CharacterEllipsis;
        var lecture = new Grid
        {
            ColumnDefinitions = new("Auto,Auto,*"),
            ColumnSpacing = 8
        };
        lecture.ColumnDefinitions[0].MaxWidth = 180;
        lecture.Children.Add(lectureName);
        Grid.SetColumn(teacherName, 1);
        lecture.Children.Add(teacherName);
        Grid.SetColumn(lecture, 1);
        top.Children.Add(lecture);

        var source = new StackPanel { Margin = new(14, 11), Spacing = 8 };
        var shareHeading = new StackPanel { Spacing = 8 };
        shareHeading.Children.Add(TeacherAppearance.Heading("공유 화면"));
        shareHeading.Children.Add(area);
        source.Children.Add(shareHeading);
        source.Children.Add(TeacherAppearance.Divider());
        var audio = new WrapPanel { ItemSpacing = 12 };
        audio.Children.Add(microphone);
        audio.Children.Add(systemAudio);
        source.Children.Add(audio);
        source.Children.Add(TeacherAppearance.Divider());
        source.Children.Add(devices.Layout);

        var preview = new Grid();
        preview.Children.Add(shareSurface);
        preview.Children.Add(memo);
        var sidebar = new Border
        {
            Width = 340, HorizontalAlignment = HorizontalAlignment.Left,
            Background = TeacherAppearance.Paper,
            BorderBrush = Brushes.Gainsboro, BorderThickness = new(0, 0, 1, 0),
            Child = chat.Layout
        };
        preview.Children.Add(sidebar);
        var sidePanel = new Border
        {
            Width = 252, Margin = new(0, 0, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = TeacherAppearance.Paper,
            BorderBrush = Brushes.Gainsboro, BorderThickness = new(1, 0, 0, 0),
            Child = new ScrollViewer { Name = "TeacherDevicesPanel", Content = source }
        };
        preview.Children.Add(sidePanel);
        preview.Children.Add(new ShareResizeGrip(this));

        var participants = MacAppearance.Tool("참여자 관리", MacAppearance.Participants);
        participants.Name = "ParticipantsButton";
        participants.Click += (_, _) => chat.OpenParticipants(false);
        var pinWindow = MacAppearance.Tool("항상 위", "M8,2 H12 M9,2 V7 L5,11 V13 H15 V11 L11,7 V2 M10,13 V19");
        // Keeps the pin icon's active state and its description in step with Topmost, which the
        // constructor sets to true.
        void SyncPin()
        {
            TeacherAppearance.SetIconActive(pinWindow, Topmost);
            MacAppearance.Describe(pinWindow, Topmost ? "항상 위 고정 해제" : "항상 위에 고정");
        }
        SyncPin();
        pinWindow.Click += (_, _) => { Topmost = !Topmost; SyncPin(); };
        // This local panel is distinct from the `actions` semaphore field.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(PanelToggle("ChatPanelToggle", "채팅", sidebar,
            MacAppearance.Chat));
        actions.Children.Add(PanelToggle("SettingsPanelToggle", "설정", sidePanel,
            MacAppearance.Settings));
        actions.Children.Add(drawing.Pen);
        actions.Children.Add(drawing.Eraser);
        actions.Children.Add(drawing.Undo);
        actions.Children.Add(drawing.Clear);
        actions.Children.Add(participants);
        actions.Children.Add(pinWindow);
        actions.Children.Add(broadcast);
        Grid.SetColumn(actions, 2);
        top.Children.Add(actions);

        var sender = new Grid { ColumnDefinitions = new("Auto,Auto,*"), ColumnSpacing = 12 };
        sender.ColumnDefinitions[0].MaxWidth = 650;
        status.VerticalAlignment = VerticalAlignment.Center;
        sender.Children.Add(status);
        Grid.SetColumn(connectedCount, 1);
        sender.Children.Add(connectedCount);
        var bottom = new Border
        {
            Child = sender, Background = Brushes.White,
            BorderBrush = MacAppearance.Line, BorderThickness = new(0, 1, 0, 0),
            Padding = new(18, 10)
        };
        var shell = new DockPanel();
        var toolbar = MacAppearance.Below(top, Brushes.White);
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        shell.Children.Add(toolbar);
        shell.Children.Add(bottom);
        shell.Children.Add(preview);
        return shell;
    }

    /// <summary>
    /// Each click flips the panel's visibility and refreshes the icon state and the collapse or
    /// expand description.
    /// </summary>
    private static Button PanelToggle(string name, string label, Control panel, string glyph)
    {
        var button = MacAppearance.Tool(label, glyph);
        button.Name = name;
        void Sync()
        {
            TeacherAppearance.SetIconActive(button, panel.IsVisible);
            MacAppearance.Describe(button, panel.IsVisible ? label + " 접기" : label + " 펼치기");
        }
        Sync();
        button.Click += (_, _) => { panel.IsVisible = !panel.IsVisible; Sync(); };
        return button;
    }

    /// <summary>
    /// An empty title keeps the current heading and window title. The teacher name is the
    /// participant whose key equals Self, or empty if there is none. The count uses group
    /// separators, e.g. 1,234.
    /// </summary>
    internal void ShowRoom(TeacherRoomSnapshot room)
    {
        if (room.Title.Length != 0)
        {
            lectureName.Text = room.Title;
            Title = "LansaLin 강사 · " + room.Title;
        }
        teacherName.Text = room.Participants.FirstOrDefault(person => person.Key == room.Self)?.Name ?? "";
        connectedCount.Text = $"접속자 {room.Participants.Length:N0}명";
    }

    /// <summary>
    /// Reports true as soon as session completion finishes, even before ObserveConnectionAsync has
    /// set the flag.
    /// </summary>
    public bool IsDisconnected => disconnected || session.Completion.IsCompleted;

    /// <summary>
    /// If a close is already in progress, this returns the same task without calling Close again.
    /// </summary>
    public Task CloseAsync()
    {
        if (!closing) Close();
        return closed.Task;
    }

    /// <summary>
    /// Mouse routing is on only while the window is visible, not minimized and not closing.
    /// </summary>
    private void UpdateMouseRouting()
        => shareSurface.UpdateMouseRouting(this, !closing && IsVisible && WindowState != WindowState.Minimized);

    /// <summary>
    /// A minimized window, or an InvalidOperationException or IOException from GetCaptureArea, all
    /// count as no capture area. UpdateControls then disables the start button unless a broadcast
    /// is already running.
    /// </summary>
    private void UpdateShareArea()
    {
        RegionWindow.Selection? current = null;
        try { if (WindowState != WindowState.Minimized) current = shareSurface.GetCaptureArea(this); }
        catch (InvalidOperationException) { }
        catch (IOException) { }
        Volatile.Write(ref selection, current);
        area.Text = current is null
            ? run is null ? "공유 영역 전체를 같은 디스플레이 안으로 옮겨 주세요." : "화면 송출 일시 정지 · 공유 영역 전체를 한 디스플레이 안으로 옮기면 재개합니다."
            : $"공유 영역 {current.Area.Width:N0} × {current.Area.Height:N0} px";
        UpdateControls();
    }

    private async Task ToggleAsync()
    {
        if (busy || closing || disconnected) return;
        busy = true;
        UpdateControls();
        try
        {
            // The wait uses lifetime.Token, so closing cancels a toggle that is still queued.
            await actions.WaitAsync(lifetime.Token);
            // Read before StopAsync clears `run`, so a failed stop is reported as one.
            var stopping = run is not null;
            try
            {
                if (run is not null) await StopAsync();
                else
                {
                    // A null selection throws here, and the catch below reports it as a failed
                    // start.
                    var selected = selection ?? throw new InvalidOperationException("방송 영역을 확인할 수 없습니다.");
                    // The audio boxes are locked during start; UpdateControls in the outer finally
                    // re-enables them.
                    microphone.IsEnabled = systemAudio.IsEnabled = false;
                    var started = await TeacherBroadcast.StartAsync(
                        session, selected, CurrentSelection, microphone.IsChecked == true, devices.MicrophoneUid,
                        systemAudio.IsChecked == true, devices.SendLevel, ink, lifetime.Token);
                    // If close or disconnect began while starting, the new broadcast is disposed
                    // right away and never stored as `run`.
                    if (closing || disconnected) await started.DisposeAsync();
                    else
                    {
                        run = started;
                        status.Text = run.AudioNotice ?? "방송 전송 중";
                        _ = ObserveCaptureAsync(run);
                    }
                }
            }
            catch (OperationCanceledException) when (closing) { throw; }
            catch { status.Text = stopping ? "방송을 중지하지 못했습니다." : "방송을 시작하지 못했습니다."; }
            finally { actions.Release(); }
        }
        catch (OperationCanceledException) when (closing || disconnected) { }
        finally { busy = false; UpdateControls(); }
    }

    /// <summary>
    /// Runs only while a broadcast is active, and takes that broadcast as `active`. Outside a
    /// broadcast, the checkbox value simply becomes the option for the next start.
    /// </summary>
    private async Task ChangeAudioAsync(CheckBox source, bool isMicrophone)
    {
        if (syncingAudio || busy || disconnected || closing || run is not { } active) return;
        bool enabled = source.IsChecked == true;
        busy = true;
        UpdateControls();
        await actions.WaitAsync();
        try
        {
            // The broadcast may have stopped or been replaced while this waited for the permit.
            if (!ReferenceEquals(active, run) || closing || disconnected) return;
            if (isMicrophone) await active.SetMicrophoneAsync(enabled, devices.MicrophoneUid, lifetime.Token);
            else await active.SetSystemAudioAsync(enabled, lifetime.Token);
            if (!closing && !disconnected) status.Text = active.AudioNotice ?? "방송 전송 중";
        }
        catch (OperationCanceledException) when (closing) { }
        catch
        {
            if (!closing && !disconnected)
                status.Text = isMicrophone ? "마이크 송출 상태를 변경하지 못했습니다." : "시스템 소리 송출 상태를 변경하지 못했습니다.";
        }
        finally
        {
            // Resets both boxes to what the broadcast actually sends, so a failed change puts the
            // user's tick back to the real state.
            if (ReferenceEquals(active, run)) SyncAudioChecks(active);
            actions.Release();
            busy = false;
            UpdateControls();
        }
    }

    /// <summary>
    /// Assigning IsChecked raises IsCheckedChanged, and ChangeAudioAsync returns early because
    /// syncingAudio is set.
    /// </summary>
    private void SyncAudioChecks(TeacherBroadcast active)
    {
        syncingAudio = true;
        try
        {
            microphone.IsChecked = active.MicrophoneSending;
            systemAudio.IsChecked = active.SystemAudioSending;
        }
        finally { syncingAudio = false; }
    }

    /// <summary>
    /// Waits for the broadcast's failure message. It stops the broadcast only if that same
    /// broadcast is still current, then shows the message. Cancellation on close is silent, and any
    /// other error shows a generic device-disconnected status.
    /// </summary>
    private async Task ObserveCaptureAsync(TeacherBroadcast current)
    {
        try
        {
            string failure = await current.Failure.WaitAsync(lifetime.Token);
            await actions.WaitAsync(lifetime.Token);
            try
            {
                if (!ReferenceEquals(current, run) || closing || disconnected) return;
                busy = true;
                UpdateControls();
                try { await StopAsync(); }
                finally { busy = false; }
                if (!closing && !disconnected) status.Text = failure;
            }
            finally { actions.Release(); UpdateControls(); }
        }
        catch (OperationCanceledException) { }
        catch { if (!closing && !disconnected) status.Text = "방송 장치 연결이 끊어졌습니다."; }
    }

    /// <summary>
    /// Started once from Opened. After the session completes it marks the window disconnected, ends
    /// chat, chooses a status from BroadcastSeconds (0 and -2 each have their own message; any
    /// other value uses DisconnectReason or a generic text) and stops any broadcast.
    /// </summary>
    private async Task ObserveConnectionAsync()
    {
        await session.Completion;
        if (closing) return;
        disconnected = true;
        connectedCount.Text = "";
        chat.Dispose();
        status.Text = session.BroadcastSeconds switch
        {
            -2 => "방송 이용 시간을 확인할 수 없습니다.",
            0 => "방송 이용 시간이 끝났습니다.",
            _ => session.DisconnectReason ?? "연결이 끊겼습니다. 웹에서 강사 입장 버튼을 다시 눌러 주세요."
        };
        UpdateControls();
        await actions.WaitAsync();
        try { await StopAsync(); }
        catch { }
        finally { actions.Release(); UpdateControls(); }
    }

    /// <summary>
    /// Every caller holds `actions`. `run` is cleared before disposal, so even if DisposeAsync
    /// throws, the window already treats the broadcast as stopped. The ink is reset and the surface
    /// repainted so no drawing remains after a stop.
    /// </summary>
    private async Task StopAsync()
    {
        var active = run;
        run = null;
        drawing.HidePopups();
        memo.Close();
        shareSurface.SetDrawing(false);
        ink?.Reset();
        shareSurface.InvalidateVisual();
        if (active is not null) await active.DisposeAsync();
    }

    /// <summary>
    /// All control state comes from these flags. Device choice is editable only while no broadcast
    /// runs. The broadcast button is enabled while running, to stop, or when a selection exists, to
    /// start.
    /// </summary>
    private void UpdateControls()
    {
        bool enabled = !busy && !closing && !disconnected;
        microphone.IsEnabled = systemAudio.IsEnabled = enabled;
        devices.UpdateAvailability(enabled && run is null, enabled);
        drawing.Update(run is not null, enabled);
        broadcast.IsEnabled = enabled && (run is not null || selection is not null);
        broadcast.Classes.Set("broadcast-live", run is not null);
        broadcast.Content = run is null ? "방송 시작" : "방송 중지";
    }

    /// <summary>
    /// Pairs with the Volatile.Write in UpdateShareArea.
    /// </summary>
    private RegionWindow.Selection? CurrentSelection() => Volatile.Read(ref selection);
}
