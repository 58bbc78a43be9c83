/*
 * Builds two pieces of the macOS receiver UI: a bar for joining a teacher's microphone invitation,
 * and a one-to-one whisper chat window. The bar follows the session's voice snapshot. Every change
 * goes through RefreshAsync, which runs under a one-slot semaphore, opens or releases the
 * microphone input to match CanSend and the invitation generation, and then sets the buttons and
 * the status label from that state. Accepting first asks macOS for microphone permission, and only
 * then accepts the invitation generation it started from. A 100 ms timer runs only while an
 * accepted invitation still cannot send, and it gives up after 20 seconds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Path = Avalonia.Controls.Shapes.Path;

namespace LansaLin.Receiver.Mac;

sealed class VoiceControls : Border
{
    static readonly IBrush OffBrush = new SolidColorBrush(Color.Parse("#626873"));
    static readonly IBrush SilentBrush = new SolidColorBrush(Color.Parse("#915900"));
    static readonly IBrush ActiveBrush = new SolidColorBrush(Color.Parse("#137A43"));
    private readonly TextBlock label = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button accept = new() { Content = "허용", IsVisible = false }, decline = new() { Content = "거절", IsVisible = false },
        stop = new() { Content = "참여 종료", IsVisible = false }, mute = new() { Content = "음소거", IsEnabled = false };
    private readonly MicrophoneLevel level = new();
    private readonly Slider gain = new() { Minimum = 0, Maximum = 100, Value = 100, Width = 110 };
    private readonly TextBlock gainText = new() { Width = 38, VerticalAlignment = VerticalAlignment.Center },
        deviceText = new() { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly Path micIcon = new()
    {
        Width = 20, Height = 22, Stretch = Stretch.Uniform, StrokeThickness = 1.8,
        Data = Geometry.Parse("M8,3 C8,0 14,0 14,3 L14,10 C14,14 8,14 8,10 Z M5,9 L5,11 C5,19 17,19 17,11 L17,9 M11,17 L11,21 M7,21 L15,21")
    };
    private readonly Border deviceBadge = new() { Padding = new Thickness(0, 4, 7, 4) };
    private readonly Grid actions = new() { ColumnDefinitions = new("*,Auto,Auto"), ColumnSpacing = 8, IsVisible = false };
    private readonly StackPanel volumeControls = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly Button details = new() { Content = "마이크 설정" };
    /// <summary>
    /// Toggled by the settings button; keeps the volume controls open while the microphone is off,
    /// and RefreshAsync clears it once the bar has nothing else to show.
    /// </summary>
    private bool showDetails;
    /// <summary>
    /// Last value passed to UpdateDevice, reused when the settings button redraws without a fresh
    /// capture check.
    /// </summary>
    private bool microphoneActive;
    /// <summary>
    /// Serializes RefreshAsync so two refreshes never create or dispose the input at once; it is
    /// not reentrant, so code holding it must not call RefreshAsync again.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    private readonly DispatcherTimer timeout = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private ReceiverSession? session;
    private MacMicrophoneInput? input;
    /// <summary>
    /// Invitation generation the current input was opened for, -1 before any capture; a snapshot
    /// with a different generation makes RefreshAsync release the input.
    /// </summary>
    private int captureGeneration = -1;
    private bool permissionPending;
    /// <summary>
    /// Set just before accepting; the timer measures the 20-second wait for send approval from this
    /// moment.
    /// </summary>
    private DateTime waitingSince;
    /// <summary>
    /// Message that overrides the label text until the next attach or accept clears it.
    /// </summary>
    private string? failure;

    public VoiceControls()
    {
        IsVisible = false; Background = Brushes.White; BorderBrush = MacAppearance.Line; BorderThickness = new(0, 1, 0, 0);
        Padding = new Thickness(20, 7); label.Foreground = MacAppearance.Muted;
        var root = new StackPanel { Spacing = 7 };
        decline.Classes.Add("quiet"); stop.Classes.Add("quiet"); mute.Classes.Add("quiet"); details.Classes.Add("quiet");
        details.Click += (_, _) => { showDetails = !showDetails; UpdateDevice(microphoneActive); };
        actions.Children.Add(label); Grid.SetColumn(accept, 1); actions.Children.Add(accept); Grid.SetColumn(decline, 2); actions.Children.Add(decline);
        root.Children.Add(actions);
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        status.Children.Add(micIcon); status.Children.Add(deviceText); deviceBadge.Child = status;
        var controls = new WrapPanel { Orientation = Orientation.Horizontal };
        volumeControls.Children.Add(new TextBlock { Text = "송출 볼륨", VerticalAlignment = VerticalAlignment.Center });
        volumeControls.Children.Add(gain); volumeControls.Children.Add(gainText); volumeControls.Children.Add(stop);
        // Gives the same margin and alignment to the four items in the wrapping row.
        foreach (var control in new Control[] { deviceBadge, details, mute, volumeControls })
        {
            control.Margin = new Thickness(0, 3, 8, 3); control.VerticalAlignment = VerticalAlignment.Center;
            controls.Children.Add(control);
        }
        root.Children.Add(controls); Child = root;
        // Mute and gain only change the level object and redraw the badge, using whether an input
        // exists as the active state.
        mute.Click += (_, _) => { level.Muted = !level.Muted; UpdateDevice(input is not null); };
        // The cast truncates, so a slider value of 73.6 becomes volume 73 and shows as 73%.
        gain.ValueChanged += (_, _) => { level.Volume = (int)gain.Value; UpdateDevice(input is not null); };
        MacAppearance.Describe(accept, "마이크 참여 초대 허용"); MacAppearance.Describe(gain, "마이크 전송 볼륨");
        accept.Classes.Add("accent"); accept.Click += async (_, _) => await AcceptAsync();
        decline.Click += async (_, _) => await StopAsync();
        stop.Click += async (_, _) => await StopAsync();
        // Runs every 100 ms while waiting; besides redrawing the badge, it stops the invitation
        // once 20 seconds have passed since accepting without CanSend turning true.
        timeout.Tick += async (_, _) =>
        {
            UpdateDevice(input is not null);
            var snapshot = session?.Voice.Snapshot;
            if (snapshot is { Accepted: true, CanSend: false } && DateTime.UtcNow - waitingSince > TimeSpan.FromSeconds(20))
            {
                failure = "강사의 음성 참여 승인이 확인되지 않았습니다. 다시 초대해 주세요.";
                await StopAsync();
            }
        };
        label.Text = "마이크 참여는 강사의 초대 후 가능합니다.";
        UpdateDevice(false);
    }

    public async Task AttachAsync(ReceiverSession? next)
    {
        if (session is not null) session.Voice.Changed -= Changed;
        // Refreshing with no session releases any input from the previous session before the next
        // one is attached; failure is cleared only after that refresh.
        session = null; timeout.Stop(); await RefreshAsync(); session = next; failure = null;
        if (next is not null) next.Voice.Changed += Changed;
        await RefreshAsync();
    }

    /// <summary>
    /// Voice change events are posted to the UI dispatcher, so the refresh and all control updates
    /// run on the UI thread.
    /// </summary>
    private void Changed() => Dispatcher.UIThread.Post(async () => await RefreshAsync());

    private async Task AcceptAsync()
    {
        var current = session;
        var invitation = current?.Voice.Snapshot;
        // Ignores clicks while a permission request is already running, and when there is no
        // session or no open invitation.
        if (permissionPending || invitation is not { Invited: true }) return;
        permissionPending = true; failure = null; await RefreshAsync();
        try
        {
            var allowed = await MacMicrophonePermission.RequestAsync();
            // The permission prompt can take time; if the session changed, the invitation was
            // withdrawn or a newer generation replaced it, the result is dropped and only the
            // finally block runs.
            if (session != current || !current.Voice.Snapshot.Invited || current.Voice.Snapshot.Generation != invitation.Generation) return;
            if (!allowed)
            {
                failure = "마이크 권한이 없습니다. 시스템 설정 → 개인정보 보호 및 보안 → 마이크를 확인하세요.";
                await current.StopVoiceAsync();
                return;
            }
            waitingSince = DateTime.UtcNow;
            // Accepts the generation the user actually saw, so a stale click cannot accept a
            // reissued invitation.
            await current.AcceptVoiceAsync(invitation.Generation);
        }
        catch
        {
            failure = "음성 참여를 시작하지 못했습니다. 마이크 권한과 연결을 확인하세요.";
            // Stops voice only if the failing session is still the attached one.
            if (session == current) await StopAsync();
        }
        finally
        {
            permissionPending = false; await RefreshAsync();
        }
    }

    private async Task StopAsync()
    {
        try { if (session is not null) await session.StopVoiceAsync(); }
        catch { failure ??= "서버에 종료를 알리지 못했습니다. 마이크 송출은 중지했습니다."; }
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        await gate.WaitAsync();
        try
        {
            var current = session; var snapshot = current?.Voice.Snapshot;
            // Releases the input when sending is no longer allowed or the invitation generation
            // changed since capture started.
            if (input is not null && (snapshot is not { CanSend: true } || captureGeneration != snapshot.Generation))
            {
                // Disposal is awaited, so session and snapshot are read again before deciding
                // whether to open a new input.
                var obsolete = input; input = null; await obsolete.DisposeAsync(); current = session; snapshot = current?.Voice.Snapshot;
            }
            if (snapshot?.CanSend == true && input is null)
            {
                try
                {
                    input = new MacMicrophoneInput(current!, level);
                    captureGeneration = snapshot.Generation;
                    // Device errors are posted to the UI thread; an error from an input whose
                    // session has since been replaced is ignored.
                    input.Error += message => Dispatcher.UIThread.Post(async () =>
                    {
                        if (session != current) return;
                        failure = message;
                        await StopAsync();
                    });
                    input.Start();
                }
                catch
                {
                    failure = "마이크 장치를 열지 못했습니다. 장치 연결과 권한을 확인하세요.";
                    // An input that was created but failed to start is released, so the bar does
                    // not show it as sending.
                    if (input is { } failed) { input = null; await failed.DisposeAsync(); }
                    // Calls the session directly rather than StopAsync, because StopAsync runs
                    // RefreshAsync, which would wait forever on the gate this call holds; errors
                    // are swallowed since failure is already set.
                    try { await current!.StopVoiceAsync(); } catch { }
                }
            }
            snapshot = current?.Voice.Snapshot;
            // Capturing requires both an existing input and a latest snapshot that still allows
            // sending.
            var capturing = input is not null && snapshot?.CanSend == true;
            accept.IsVisible = snapshot?.Invited == true; accept.IsEnabled = !permissionPending;
            decline.IsVisible = snapshot?.Invited == true; stop.IsVisible = snapshot?.Accepted == true;
            // Label priority: failure first, then pending permission, active sending, open
            // invitation, waiting for approval, and finally the default hint.
            label.Text = failure ?? (permissionPending ? "macOS 마이크 권한을 확인하고 있습니다…" :
                snapshot?.CanSend == true && input is not null ? "마이크 전송 중 · 참여 종료를 누르면 마이크 전송을 중지합니다." :
                snapshot?.Invited == true ? "강사님이 마이크 참여를 초대했습니다. 허용하면 마이크 소리가 강의에 전송됩니다." :
                snapshot?.Accepted == true ? "강사의 음성 참여 승인을 기다리고 있습니다…" : "마이크 참여는 강사의 초대 후 가능합니다.");
            actions.IsVisible = failure is not null || permissionPending || snapshot?.Invited == true || snapshot?.Accepted == true;
            // When the bar has nothing left to show, an open settings panel is closed so it does
            // not reappear on its own later.
            if (!actions.IsVisible && !capturing) showDetails = false;
            UpdateDevice(capturing);
            var waiting = snapshot?.Accepted == true && !snapshot.CanSend;
            // Keeps the timer running exactly while an accepted invitation still cannot send.
            if (waiting && !timeout.IsEnabled) timeout.Start();
            else if (!waiting && timeout.IsEnabled) timeout.Stop();
        }
        finally { gate.Release(); }
    }

    internal void UpdateDevice(bool active)
    {
        microphoneActive = active;
        // The whole bar is hidden unless the microphone is active or the action row has something
        // to show.
        IsVisible = active || actions.IsVisible;
        details.IsVisible = !active;
        details.Content = showDetails ? "설정 닫기" : "마이크 설정";
        mute.IsVisible = active;
        // Volume controls stay visible while sending, while settings are open, or while the stop
        // button must remain reachable.
        volumeControls.IsVisible = active || showDetails || stop.IsVisible;
        // Muted or 0% volume counts as silent; for example, active with volume 0 uses SilentBrush
        // and the silent text.
        bool silent = level.Muted || level.Volume == 0;
        var brush = !active ? OffBrush : silent ? SilentBrush : ActiveBrush;
        micIcon.Stroke = brush; deviceText.Foreground = brush;
        deviceText.Text = !active ? "마이크 꺼짐" : silent ? "마이크 켜짐 · 무음" : "마이크 켜짐 · 송출 중";
        mute.IsEnabled = active; mute.Content = level.Muted ? "음소거 해제" : "음소거"; gainText.Text = $"{level.Volume}%";
    }
}

sealed class WhisperWindow : Window
{
    private readonly ChatInput input = new() { Watermark = "귓속말 입력", Height = 36, VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 4000 };
    private readonly StackPanel messages = new() { Spacing = 7 };
    private readonly ScrollViewer scroll;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private bool sending;

    /// <summary>
    /// The send delegate reports whether the message could be delivered; both false and an
    /// exception leave the draft in the box and set a status message.
    /// </summary>
    public WhisperWindow(string peer, Func<string, Task<bool>> send)
    {
        Title = $"귓속말 · {peer}"; Width = 420; Height = 360; MinWidth = 300; MinHeight = 240; MacAppearance.Apply(this);
        input.Classes.Add("composer");
        // Rows hold the peer title, the scrolling messages, the status line and the composer.
        var layout = new Grid { RowDefinitions = new("Auto,*,Auto,Auto"), Margin = new Thickness(16), RowSpacing = 9 };
        var title = new TextBlock { Text = peer, FontSize = 18, FontWeight = FontWeight.SemiBold };
        title.Margin = new Thickness(0, 0, 0, 10); layout.Children.Add(MacAppearance.Below(title, Brushes.Transparent));
        scroll = new() { Content = messages }; Grid.SetRow(scroll, 1); layout.Children.Add(scroll);
        Grid.SetRow(status, 2); layout.Children.Add(status); var box = input.CreateComposer(); Grid.SetRow(box, 3); layout.Children.Add(box);
        Content = MacAppearance.Frame(this, layout);
        input.SubmitRequested += async () =>
        {
            // Ignores a submit while a send is in flight, while sending is disabled, or when the
            // text is blank.
            if (sending || !input.IsEnabled || string.IsNullOrWhiteSpace(input.Text)) return;
            var draft = input.Text; sending = true;
            try
            {
                if (!await send(draft)) { status.Text = "현재 이 상대에게 보낼 수 없습니다."; return; }
                // Clears the box only if the text is unchanged, so anything typed during the send
                // is kept.
                if (input.Text == draft) input.Clear(); status.Text = "";
            }
            catch { status.Text = "전송하지 못했습니다. 입력 내용은 보존했습니다."; }
            finally { sending = false; }
        };
        // Closing discards both the draft and the message history.
        Closed += (_, _) => { input.Clear(); messages.Children.Clear(); };
    }

    public void SetCanSend(bool allowed) => input.IsEnabled = allowed;

    public void Append(string sender, string text)
    {
        messages.Children.Add(MacAppearance.ChatLine(sender, text));
        // History is capped at 500 lines, so adding the 501st line removes the oldest one.
        if (messages.Children.Count > 500) messages.Children.RemoveAt(0);
        scroll.ScrollToEnd();
    }
}
