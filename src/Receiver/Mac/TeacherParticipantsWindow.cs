/*
 * A teacher-side window for running a broadcast room's participants. It offers a roster with
 * per-person actions (whisper, microphone, chat restriction, assistant role, chat filter, kick), a
 * removed-attendees list with refresh and unblock, and an admission-level picker. It keeps the
 * last TeacherRoomSnapshot, which Update replaces, rebuilding both lists and restoring selections
 * by key. Each asynchronous session command goes through RequestAsync, which runs one at a time
 * and reports failure in the status line. UpdateActions recomputes button labels and enabled
 * states after every selection, snapshot or command change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using LansaLin.Broadcast.Transport;

namespace LansaLin.Receiver.Mac;

internal sealed class TeacherParticipantsWindow : Window
{
    /// <summary>
    /// Compared with a participant's Role to decide whether the assistant button removes or
    /// appoints the role.
    /// </summary>
    private const byte AssistantRole = (byte)USER_LEVEL_CODE.SUB_TEACHER;

    private readonly BroadcastSession session;
    private readonly Action<uint> openWhisper;
    private readonly ListBox roster = new() { MinHeight = 130 };
    private readonly ListBox blocked = new() { MinHeight = 130 };
    private readonly Button chat = new(), voice = new(), assistant = new();
    private readonly Button kick = new() { Content = "강퇴…" };
    private readonly Button whisper = new() { Content = "귓속말" };
    private readonly Button filter = new() { Content = "이 참여자 채팅만 보기" };
    private readonly Button unblock = new() { Content = "차단 해제", IsEnabled = false };
    private readonly Button applyAdmission = new() { Content = "적용" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = MacAppearance.Muted };
    private readonly TextBlock target = TeacherAppearance.Heading("참여자를 선택하세요");
    private readonly ComboBox admission = new() { MinWidth = 145, ItemsSource = new[] { "입장 제한 없음", "보조강사 이상", "주강사만" } };
    /// <summary>
    /// Latest snapshot passed to Update; Casters and AdmissionPermission are read from here rather
    /// than from the live room.
    /// </summary>
    private TeacherRoomSnapshot state;
    /// <summary>
    /// True while a RequestAsync command is in flight; it blocks further requests and disables the
    /// command buttons.
    /// </summary>
    private bool commandRunning;

    public TeacherParticipantsWindow(
        BroadcastSession session,
        Action<uint> openWhisper,
        Action<uint> filterChat,
        bool selectWhisper)
    {
        this.session = session;
        this.openWhisper = openWhisper;
        state = session.Room.ReadSnapshot();
        Title = "참여자 관리"; Width = 610; Height = 465; MinWidth = 445; MinHeight = 385;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        TeacherAppearance.Apply(this);
        // The lambda reads the state field when each item is built, so rows use whichever snapshot
        // is current at that moment, not the one read above.
        roster.ItemTemplate = new FuncDataTemplate<TeacherParticipant>((p, _) => TeacherAppearance.Person(p, state.Casters), false);
        var refresh = new Button { Content = "새로고침" };
        foreach (var button in new[] { whisper, voice, chat, assistant, kick, filter, refresh, unblock, applyAdmission })
            button.Classes.Add("teacher-action");
        var participants = new TabItem { Header = "참여자", FontSize = 13, Content = BuildParticipantPanel() };
        var exclusions = new TabItem { Header = "강퇴 목록", FontSize = 13, Content = BuildBlockedPanel(refresh) };
        var tabs = new TabControl { ItemsSource = new[] { participants, exclusions }, SelectedIndex = 0 };
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(tabs);
        Content = MacAppearance.Frame(this, root);
        roster.SelectionChanged += (_, _) => UpdateActions();
        blocked.SelectionChanged += (_, _) => UpdateActions();
        admission.SelectionChanged += (_, _) => UpdateActions();
        // CanWhisper is checked again at click time instead of relying on the button's enabled
        // state.
        whisper.Click += (_, _) => { var person = Selected(); if (person != null && session.Room.CanWhisper(person.Key)) openWhisper(person.Key); };
        filter.Click += (_, _) => { var person = Selected(); if (person != null) filterChat(person.Key); };
        // Toggles on membership in the snapshot's Casters: a key already listed gets
        // EndMicrophone, any other gets InviteMicrophone.
        voice.Click += async (_, _) => { var person = Selected(); if (person != null) await RequestAsync(() => session.ManageParticipantAsync(person.Key, state.Casters.Contains(person.Key) ? ParticipantAction.EndMicrophone : ParticipantAction.InviteMicrophone)); };
        // The person comes from Selected(), the room's live record, so CanChat reflects the room
        // rather than the snapshot.
        chat.Click += async (_, _) => { var person = Selected(); if (person != null) await RequestAsync(() => session.ManageParticipantAsync(person.Key, person.CanChat ? ParticipantAction.RestrictChat : ParticipantAction.AllowChat)); };
        assistant.Click += async (_, _) => { var person = Selected(); if (person != null) await RequestAsync(() => session.ManageParticipantAsync(person.Key, person.Role == AssistantRole ? ParticipantAction.RemoveAssistant : ParticipantAction.AppointAssistant)); };
        kick.Click += async (_, _) => await KickSelectedAsync();
        refresh.Click += async (_, _) => await RequestAsync(session.RefreshBlockedAsync);
        unblock.Click += async (_, _) =>
        {
            if (blocked.SelectedItem is BlockedParticipant row)
            {
                await RequestAsync(() => session.UnblockAsync(row.Key));
            }
        };
        applyAdmission.Click += async (_, _) => await ChangeAdmissionAsync();
        // Opening the removed-attendees tab always refetches that list; other tab changes, and
        // selections that bubble up from the lists inside the tabs, do nothing.
        tabs.SelectionChanged += async (_, e) => { if (ReferenceEquals(e.Source, tabs) && ReferenceEquals(tabs.SelectedItem, exclusions)) await RequestAsync(session.RefreshBlockedAsync); };
        // Update must run first so the roster has items before the whisper preselection below.
        Update(state);
        // Picks the first participant in snapshot order for whom CanWhisper holds, or clears the
        // selection if there is none.
        if (selectWhisper) roster.SelectedItem = state.Participants.FirstOrDefault(p => session.Room.CanWhisper(p.Key));
    }

    private Control BuildParticipantPanel()
    {
        roster.Background = Brushes.White; target.TextTrimming = TextTrimming.CharacterEllipsis;
        var actions = new StackPanel { Spacing = 6 };
        actions.Children.Add(target); actions.Children.Add(whisper); actions.Children.Add(voice);
        actions.Children.Add(chat); actions.Children.Add(assistant); actions.Children.Add(filter);
        actions.Children.Add(TeacherAppearance.Divider()); actions.Children.Add(kick);
        foreach (var button in actions.Children.OfType<Button>()) button.HorizontalAlignment = HorizontalAlignment.Stretch;
        var main = new Grid { ColumnDefinitions = new ColumnDefinitions("*,168"), ColumnSpacing = 14 };
        var actionScroll = new ScrollViewer { Content = actions, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        Grid.SetColumn(actionScroll, 1);
        main.Children.Add(roster); main.Children.Add(actionScroll);
        var admissionRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8 };
        admissionRow.Children.Add(TeacherAppearance.Caption("입장 등급"));
        admission.CornerRadius = new CornerRadius(0); Grid.SetColumn(admission, 1); admissionRow.Children.Add(admission);
        Grid.SetColumn(applyAdmission, 2); admissionRow.Children.Add(applyAdmission);
        var admissionBorder = new Border { BorderBrush = MacAppearance.Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 9, 0, 0), Child = admissionRow };
        var panel = new DockPanel { Margin = new Thickness(0, 10), LastChildFill = true };
        DockPanel.SetDock(admissionBorder, Dock.Bottom);
        panel.Children.Add(admissionBorder);
        main.Margin = new Thickness(0, 0, 0, 9); panel.Children.Add(main);
        return panel;
    }

    private Control BuildBlockedPanel(Button refresh)
    {
        blocked.Background = Brushes.White;
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        tools.Children.Add(refresh); tools.Children.Add(unblock);
        var panel = new DockPanel { Margin = new Thickness(0, 10), LastChildFill = true };
        DockPanel.SetDock(tools, Dock.Bottom);
        panel.Children.Add(tools); panel.Children.Add(blocked);
        return panel;
    }

    /// <summary>
    /// Self is excluded to match the roster, which never lists self; an unknown key clears the
    /// selection.
    /// </summary>
    internal void SelectParticipant(uint key) => roster.SelectedItem = state.Participants.FirstOrDefault(p => p.Key == key && p.Key != state.Self);

    public void Update(TeacherRoomSnapshot value)
    {
        // Old mode and selected keys are captured before state is replaced, because the new
        // snapshot brings new objects.
        var previousMode = state.AdmissionPermission;
        var selected = (roster.SelectedItem as TeacherParticipant)?.Key;
        var selectedBlocked = (blocked.SelectedItem as BlockedParticipant)?.Key;
        state = value;
        var people = value.Participants.Where(person => person.Key != value.Self).ToArray();
        roster.ItemsSource = people;
        // Selection is restored by key; if that participant is gone, FirstOrDefault yields null
        // and the selection clears.
        roster.SelectedItem = people.FirstOrDefault(p => p.Key == selected);
        blocked.ItemsSource = value.Blocked;
        blocked.SelectedItem = value.Blocked.FirstOrDefault(p => p.Key == selectedBlocked);
        // The picker is overwritten only when nothing is chosen or the room's mode changed, so an
        // unapplied choice survives. Example: room mode 0, user picks 2 without applying, a new
        // snapshot still reports 0, the picker stays at 2 and apply stays enabled.
        if (admission.SelectedIndex < 0 || value.AdmissionPermission != previousMode) admission.SelectedIndex = value.AdmissionPermission;
        UpdateActions();
    }

    /// <summary>
    /// Returns the room's current record found by key, not the roster item, so actions use fresh
    /// flags; null when nothing is selected or the key is no longer found.
    /// </summary>
    private TeacherParticipant? Selected() => roster.SelectedItem is TeacherParticipant p ? session.Room.Find(p.Key) : null;

    private void UpdateActions()
    {
        var person = Selected();
        target.Text = person?.Name ?? "참여자를 선택하세요";
        // Kick, chat and assistant need an idle window, a manageable person and someone other than
        // self; operational being true also implies person is non-null for the next line.
        var operational = !commandRunning && person != null && person.CanManage && person.Key != session.Room.Self;
        kick.IsEnabled = chat.IsEnabled = operational;
        voice.IsEnabled = operational && person!.CanInvite;
        assistant.IsEnabled = operational;
        whisper.IsEnabled = !commandRunning && person != null && session.Room.CanWhisper(person.Key);
        filter.IsEnabled = person != null;
        unblock.IsEnabled = !commandRunning && blocked.SelectedItem != null;
        // Apply is enabled only when the picker differs from the snapshot's mode, so re-applying
        // the current level is not offered.
        applyAdmission.IsEnabled = !commandRunning && admission.SelectedIndex >= 0 && admission.SelectedIndex != state.AdmissionPermission;
        // Only an explicit CanChat of false shows the allow label; no selection shows the restrict
        // label.
        chat.Content = person?.CanChat == false ? "채팅 허용" : "채팅 제한";
        voice.Content = person != null && state.Casters.Contains(person.Key) ? "음성 종료" : "음성 초대";
        assistant.Content = person?.Role == AssistantRole ? "보조강사 해제" : "보조강사 지정";
    }

    private async Task KickSelectedAsync()
    {
        var person = Selected();
        // CanManage is checked again because the room record may have changed since the button was
        // enabled.
        if (person == null || !person.CanManage)
        {
            return;
        }

        // Set by the validator closure below; null asks the server to use its default duration.
        uint? minutes = null;
        var field = new TextBox { Watermark = "차단 시간(분) · 선택 입력", MaxLength = 5, VerticalContentAlignment = VerticalAlignment.Center };
        var confirmed = await TeacherDialogs.ConfirmAsync(this, "강퇴", $"{person.Name} 님을 강퇴합니다. 시간을 비우면 서버 기본값을 적용합니다.", "강퇴", field, () =>
        {
            var raw = field.Text?.Trim() ?? "";
            // An empty or whitespace-only field is accepted and means no explicit duration.
            if (raw.Length == 0) { minutes = null; return true; }
            // NumberStyles.None rejects signs, spaces and separators, and the range is 1 to 10080.
            // The final clause stores the value and is always true. Example: "90" gives 90; "0",
            // "10081" and "-5" make the validator return false.
            return uint.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed is >= 1 and <= 10080
                && (minutes = parsed).HasValue;
        });
        if (confirmed) await RequestAsync(() => session.KickAsync(person.Key, minutes));
    }

    private async Task ChangeAdmissionAsync()
    {
        // The picker index is the permission value itself, compared with and sent as the admission
        // mode.
        var mode = admission.SelectedIndex;
        if (mode < 0 || mode == state.AdmissionPermission)
        {
            return;
        }

        // Index 0 is the no-restriction entry; any stricter level first asks for confirmation, and
        // cancelling returns without a request.
        var restrict = mode != 0;
        if (restrict && !await TeacherDialogs.ConfirmAsync(this, "입장 제한", "새 등급 조건을 충족하지 않는 참여자는 강의에서 나가게 됩니다.", "적용")) return;
        await RequestAsync(() => session.SetAdmissionPermissionAsync(mode));
    }

    private async Task RequestAsync(Func<Task> command)
    {
        // A request made while another runs is dropped, not queued.
        if (commandRunning) return;
        commandRunning = true;
        UpdateActions();
        // Success clears the status line, while any exception shows one generic message; finally
        // always re-enables the actions.
        try { await command(); status.Text = ""; }
        catch { status.Text = "요청하지 못했습니다. 연결과 참여자 상태를 확인하세요."; }
        finally { commandRunning = false; UpdateActions(); }
    }
}
