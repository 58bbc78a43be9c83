/*
 * Builds and runs the teacher's chat pane for a broadcast session, with a header holding notice
 * and permission actions, a scrolling message list, and a composer docked at the bottom. A 100 ms
 * timer polls the session room. When a newer snapshot arrives, it updates the notice, the
 * permission label, the roster and the whisper send state. On every tick it drains queued messages
 * into either the public list or per-peer whisper windows. Session commands go through one wrapper
 * that turns failures into a status line. Start begins polling, and Dispose stops the timer,
 * disables the actions and closes the child windows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LansaLin.Broadcast.Transport;
using System.Linq;

namespace LansaLin.Receiver.Mac;

internal sealed class TeacherChat : IDisposable
{
    private readonly TeacherWindow owner;
    private readonly BroadcastSession session;
    /// <summary>
    /// One whisper window per peer id; an entry is removed when its window closes, so a later
    /// message opens a fresh window.
    /// </summary>
    private readonly Dictionary<uint, WhisperWindow> whispers = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly StackPanel messages = new() { Spacing = 8 };
    private readonly TextBlock notice = new() { TextWrapping = TextWrapping.Wrap, Foreground = MacAppearance.Muted };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = MacAppearance.Muted };
    private readonly ChatInput input = new() { Height = 36, Watermark = "메시지를 입력하세요…", MaxLength = 4000,
        VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Button permissions = new() { Content = "채팅 허용" };
    private readonly Button editNotice = new() { Content = "공지" };
    private readonly Button clearFilter = new() { IsVisible = false };
    private readonly ScrollViewer scroll;
    private readonly Border announcement;
    private readonly StackPanel filterRow;
    /// <summary>
    /// Sender id whose public lines alone stay visible; null shows every line.
    /// </summary>
    private uint? filter;
    private TeacherParticipantsWindow? roster;
    /// <summary>
    /// sending blocks a second submit while a send is still awaited.
    /// </summary>
    private bool sending, disposed;
    /// <summary>
    /// Last applied room revision; Refresh passes it to ReadSnapshot and skips the room update
    /// whenever that returns null.
    /// </summary>
    private int revision = -1;

    internal Control Layout { get; }

    public TeacherChat(TeacherWindow owner, BroadcastSession session)
    {
        this.owner = owner; this.session = session;
        input.Classes.Add("composer");
        var actions = new WrapPanel { ItemSpacing = 6, LineSpacing = 5,
            Children = { editNotice, permissions } };
        foreach (var button in actions.Children.OfType<Button>()) button.Classes.Add("teacher-action");
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        var header = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
            ColumnSpacing = 8, Margin = new Thickness(16, 10),
            Children = { TeacherAppearance.Heading("채팅") } };
        Grid.SetColumn(actions, 1); header.Children.Add(actions);
        // Keep the composer stationary when the message list grows.
        var pane = new DockPanel { LastChildFill = true };
        clearFilter.Classes.Add("teacher-action");
        clearFilter.Click += (_, _) => Filter(null);
        announcement = new Border { Background = TeacherAppearance.Paper,
            BorderBrush = MacAppearance.Line, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 8), Child = notice, IsVisible = false };
        filterRow = new StackPanel { Margin = new Thickness(16, 0, 16, 6), IsVisible = false,
            Children = { clearFilter } };
        var top = new StackPanel { Children = { header, announcement, filterRow } };
        var helpText = TeacherAppearance.Caption("Enter 또는 전송 버튼으로 보내기");
        helpText.HorizontalAlignment = HorizontalAlignment.Right;
        var composer = new Border { BorderBrush = MacAppearance.Line,
            BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 10),
            Child = new StackPanel { Spacing = 4,
                Children = { status, input.CreateComposer(), helpText } } };
        status.IsVisible = false;
        // The status line hides itself whenever its text is blank, so a successful RequestAsync
        // clearing the text also hides it.
        status.PropertyChanged += (_, change) => {
            if (change.Property == TextBlock.TextProperty)
                status.IsVisible = !string.IsNullOrWhiteSpace(status.Text);
        };
        var topBar = MacAppearance.Below(top, Brushes.White);
        DockPanel.SetDock(topBar, Dock.Top);
        DockPanel.SetDock(composer, Dock.Bottom);
        scroll = new ScrollViewer { Content = new Border { Padding = new Thickness(16, 12), Child = messages } };
        pane.Children.Add(topBar);
        pane.Children.Add(composer);
        // The scroll viewer is added last so LastChildFill gives it the space left between the top
        // bar and the composer.
        pane.Children.Add(scroll);
        Layout = new Border { Background = Brushes.White, Child = pane };
        input.SubmitRequested += async () => await SendAsync();
        editNotice.Click += async (_, _) => await EditNoticeAsync();
        permissions.Click += (_, _) => {
            var items = new[] { "전체 채팅 허용", "보조강사 이상", "주강사만" };
            var active = session.Room.ReadSnapshot().ChatPermission;
            // The Select index doubles as the permission mode (0 all, 1 assistant and above, 2
            // lead only), matching the label switch in Refresh; the active mode gets a check mark
            // prefix.
            var menu = new ContextMenu { ItemsSource = items.Select((label, mode) => {
                var item = new MenuItem { Header = (active == mode ? "✓  " : "") + label };
                item.Click += async (_, _) => await RequestAsync(() => session.SetChatPermissionAsync(mode));
                return item;
            }).ToArray() };
            menu.Open(permissions);
        };
        timer.Tick += (_, _) => Refresh();
    }

    internal void Start()
    {
        if (disposed) return;
        Refresh();
        timer.Start();
    }

    private async Task SendAsync()
    {
        // Blank drafts and re-entry during a pending send are ignored.
        if (disposed || sending || string.IsNullOrWhiteSpace(input.Text)) return;
        var draft = input.Text; sending = true;
        // The box is cleared only if its text still equals the sent draft, so anything typed
        // during the await is kept.
        try { if (await RequestAsync(() => session.SendChatAsync(draft)) && input.Text == draft) input.Clear(); }
        finally { sending = false; }
    }

    private void Refresh()
    {
        if (disposed) return;
        var room = session.Room.ReadSnapshot(revision);
        if (room is not null)
        {
            revision = room.Revision;
            owner.ShowRoom(room);
            notice.Text = ReceiverWindow.Plain(room.Notice);
            announcement.IsVisible = !string.IsNullOrWhiteSpace(notice.Text);
            permissions.Content = room.ChatPermission switch { 1 => "보조강사 이상", 2 => "주강사만 채팅", _ => "채팅 허용" };
            roster?.Update(room);
            // Whisper permission can change with the room, so every open whisper window is
            // re-evaluated on each new snapshot.
            foreach (var pair in whispers) pair.Value.SetCanSend(session.Room.CanWhisper(pair.Key));
        }
        // Messages are drained on every tick, even when no newer snapshot arrived.
        var drained = session.Room.DrainMessages();
        foreach (var message in drained)
        {
            if (message.RemovePublic)
            {
                // A removal message deletes every public line tagged with that sender; ToArray
                // copies the matches before the collection is changed.
                foreach (var child in messages.Children.Where(c => c.Tag is uint sender && sender == message.Sender).ToArray())
                    messages.Children.Remove(child);
                continue;
            }
            if (message.Recipient is uint recipient)
            {
                // The window belongs to the other party: if self (say 5) sent to 9, the peer is 9;
                // if 9 sent to 5, the peer is still 9.
                var peer = message.Sender == session.Room.Self ? recipient : message.Sender;
                // Incoming whispers open windows without activating them; if OpenWhisper returns
                // null, the message is dropped.
                OpenWhisper(peer, false)?.Append(message.Name, message.Text);
                continue;
            }
            var line = MacAppearance.ChatLine(message.Name, message.Text);
            line.Tag = message.Sender;
            // New lines respect the active filter.
            line.IsVisible = filter is null || filter == message.Sender;
            messages.Children.Add(line);
            // The list is capped at 500 lines by dropping the oldest.
            if (messages.Children.Count > 500) messages.Children.RemoveAt(0);
        }
        // Only messages without a recipient (public lines or removals) scroll the list; whispers
        // leave it in place.
        if (drained.Any(m => m.Recipient is null)) scroll.ScrollToEnd();
    }

    private async Task EditNoticeAsync()
    {
        var field = new TextBox { Text = ReceiverWindow.Plain(session.Room.ReadSnapshot().Notice),
            MaxLength = 200, Watermark = "공지 비우기 또는 입력",
            VerticalContentAlignment = VerticalAlignment.Center };
        // The notice is saved only when the dialog is confirmed; a null field text is sent as an
        // empty string.
        if (await TeacherDialogs.ConfirmAsync(owner, "공지", "저장하면 강의에 표시됩니다.", "저장", field))
            await RequestAsync(() => session.SetNoticeAsync(field.Text ?? ""));
    }

    internal void OpenParticipants(bool selectWhisper = false)
    {
        if (disposed) return;
        // Only one roster window exists; asking again brings the existing one forward.
        if (roster is not null) { roster.Activate(); return; }
        roster = new TeacherParticipantsWindow(session,
            peer => OpenWhisper(peer, true), peer => Filter(peer), selectWhisper);
        // Clearing the field on close lets the next call create a new roster.
        roster.Closed += (_, _) => roster = null;
        roster.Show(owner);
    }

    private void Filter(uint? peer)
    {
        filter = peer;
        filterRow.IsVisible = clearFilter.IsVisible = peer.HasValue;
        // The button label uses the participant's name, or a generic word if the id is not found.
        clearFilter.Content = peer is null ? ""
            : (session.Room.Find(peer.Value)?.Name ?? "참여자") + " 채팅만 보기 · 해제";
        foreach (Control line in messages.Children)
            line.IsVisible = peer is null || Equals(line.Tag, peer.Value);
        scroll.ScrollToEnd();
    }

    private WhisperWindow? OpenWhisper(uint peer, bool activate)
    {
        // No whisper window is made for self, for id 0, or after disposal.
        if (disposed || peer == session.Room.Self || peer == 0) return null;
        if (whispers.TryGetValue(peer, out var existing)) { if (activate) existing.Activate(); return existing; }
        var window = new WhisperWindow(session.Room.Find(peer)?.Name ?? "참여자",
            draft => disposed ? Task.FromResult(false) : session.SendWhisperAsync(peer, draft)) { ShowActivated = activate };
        window.SetCanSend(session.Room.CanWhisper(peer));
        window.Closed += (_, _) => whispers.Remove(peer);
        whispers.Add(peer, window);
        window.Show(owner);
        return window;
    }

    private async Task<bool> RequestAsync(Func<Task> command)
    {
        if (disposed) return false;
        // An ArgumentException shows its own message; any other failure shows a generic connection
        // and permission hint; the result tells callers whether to clear input.
        try { await command(); status.Text = ""; return true; }
        catch (ArgumentException ex) { status.Text = ex.Message; return false; }
        catch { status.Text = "보내지 못했습니다. 연결과 권한을 확인하세요."; return false; }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true; timer.Stop();
        input.IsEnabled = editNotice.IsEnabled = permissions.IsEnabled = false;
        roster?.Close();
        // ToArray is needed because each window's Closed handler removes it from whispers during
        // the loop.
        foreach (var window in whispers.Values.ToArray()) window.Close();
    }
}
