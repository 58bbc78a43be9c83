/*
 * Queues public chat updates between Add and Take, which hands them out in batches; one lock
 * guards all state. Whispers are dropped, and system messages are reformatted or dropped. A system
 * command that carries a sender number withdraws that sender's pending messages. If any of that
 * sender's messages are among the last historyLimit taken, it also queues one removal update.
 * MakeRoom keeps pending below capacity by first dropping removals that are no longer needed, then
 * the oldest message.
 */
namespace LansaLin.Receiver;

/// <summary>
/// Add sets exactly one field: a message to show, or a sender whose shown messages should be
/// removed.
/// </summary>
internal sealed record PublicChatUpdate(
    ChatMessage? Message = null,
    uint? RemoveSender = null);

internal sealed class PublicChatBuffer
{
    internal const int HistoryLimit = 200;
    internal const int Capacity = 512;

    private readonly int historyLimit;
    private readonly int capacity;
    private readonly object gate = new();
    private readonly LinkedList<PublicChatUpdate> pending = new();
    /// <summary>
    /// Sender of each message Take has handed out, oldest first, never more than historyLimit
    /// entries.
    /// </summary>
    private readonly LinkedList<uint> displayed = new();
    /// <summary>
    /// Count of each sender's entries in displayed; a sender is a key only while its count is above
    /// zero.
    /// </summary>
    private readonly Dictionary<uint, int> displayedCounts = [];
    /// <summary>
    /// Senders with a removal update waiting in pending, so at most one is queued per sender.
    /// </summary>
    private readonly HashSet<uint> removals = [];
    private const string RemovePrefix = "@participant-chat-remove:";

    internal PublicChatBuffer(int historyLimit = HistoryLimit, int capacity = Capacity)
    {
        // A removal is queued only for a sender in displayedCounts, which holds at most
        // historyLimit senders, so requiring capacity above historyLimit leaves a full pending
        // with at least one message MakeRoom can drop.
        if (historyLimit < 1 || capacity <= historyLimit)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        this.historyLimit = historyLimit;
        this.capacity = capacity;
    }

    internal void Add(ChatMessage message)
    {
        if (message.Whisper)
        {
            return;
        }
        lock (gate)
        {
            if (message.Sender == 0 &&
                message.Text.StartsWith(RemovePrefix, StringComparison.Ordinal))
            {
                // A command whose text after the prefix is not a number is ignored.
                if (!uint.TryParse(
                        message.Text.AsSpan(RemovePrefix.Length),
                        out var sender))
                {
                    return;
                }
                // Pending messages from that sender are dropped even when no removal update gets
                // queued.
                for (var item = pending.First; item is not null;)
                {
                    var next = item.Next;
                    if (item.Value.Message?.Sender == sender)
                    {
                        pending.Remove(item);
                    }
                    item = next;
                }
                // No update is queued when none of the sender's messages are displayed or one is
                // already waiting.
                if (displayedCounts.ContainsKey(sender) &&
                    removals.Add(sender))
                {
                    MakeRoom();
                    pending.AddLast(new PublicChatUpdate(RemoveSender: sender));
                }
                return;
            }
            // System messages go through LectureSystemMessages.Format, and a null result drops the
            // message.
            var text = message.Sender == 0
                ? LectureSystemMessages.Format(message.Text)
                : message.Text;
            if (text is null)
            {
                return;
            }
            MakeRoom();
            pending.AddLast(new PublicChatUpdate(message with { Text = text }));
        }
    }

    private void MakeRoom()
    {
        if (pending.Count < capacity)
        {
            return;
        }
        // Removal updates for senders no longer displayed, such as those pushed out of the history
        // by Take, are dropped first along with their removals entry.
        for (var item = pending.First; item is not null;)
        {
            var next = item.Next;
            if (item.Value.RemoveSender is { } sender &&
                !displayedCounts.ContainsKey(sender))
            {
                pending.Remove(item);
                removals.Remove(sender);
            }
            item = next;
        }
        if (pending.Count < capacity)
        {
            return;
        }
        // Otherwise the oldest message, skipping removal updates, is dropped; the throw needs
        // every entry to be a removal, which the constructor's limits rule out.
        var removable = pending.First;
        while (removable is not null &&
               removable.Value.RemoveSender is not null)
        {
            removable = removable.Next;
        }
        if (removable is null)
        {
            throw new InvalidOperationException(
                "공개 채팅 버퍼 상태가 올바르지 않습니다.");
        }
        pending.Remove(removable);
    }

    internal PublicChatUpdate[] Take(int maximum)
    {
        lock (gate)
        {
            var values = new List<PublicChatUpdate>(
                Math.Min(maximum, pending.Count));
            while (values.Count < maximum && pending.First is { } item)
            {
                var update = item.Value;
                pending.RemoveFirst();
                // A removal clears every displayed entry of that sender, so another removal is
                // queued only after new messages from it are taken.
                if (update.RemoveSender is { } removed)
                {
                    removals.Remove(removed);
                    displayedCounts.Remove(removed);
                    for (var displayedItem = displayed.First;
                         displayedItem is not null;)
                    {
                        var next = displayedItem.Next;
                        if (displayedItem.Value == removed)
                        {
                            displayed.Remove(displayedItem);
                        }
                        displayedItem = next;
                    }
                }
                else
                {
                    displayed.AddLast(update.Message!.Sender);
                    displayedCounts[update.Message.Sender] =
                        displayedCounts.GetValueOrDefault(update.Message.Sender) + 1;
                    // Past historyLimit the oldest entry leaves: with a limit of 200, the 201st
                    // message taken pushes out the first, and if that sender had no other entry
                    // its key is removed.
                    if (displayed.Count > historyLimit)
                    {
                        var evicted = displayed.First!.Value;
                        displayed.RemoveFirst();
                        var remaining = --displayedCounts[evicted];
                        if (remaining == 0)
                        {
                            displayedCounts.Remove(evicted);
                        }
                    }
                }
                values.Add(update);
            }
            return values.ToArray();
        }
    }

    /// <summary>
    /// All four collections are reset together so removals and displayedCounts never point at
    /// entries that are gone.
    /// </summary>
    internal void Clear()
    {
        lock (gate)
        {
            pending.Clear();
            displayed.Clear();
            displayedCounts.Clear();
            removals.Clear();
        }
    }
}
