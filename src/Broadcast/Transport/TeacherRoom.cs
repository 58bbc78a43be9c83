/*
 * Keeps a lock-guarded model of a teacher's lecture room: participants, casters, blocked list,
 * options, title, notice and a bounded chat queue. Each state update runs under one lock and
 * increments a revision counter, so a poller that passes back the last revision it saw gets a
 * fresh snapshot only after a change. Chat lines are queued separately and taken with
 * DrainMessages; queuing them does not change the revision. HandleSystem parses text commands,
 * including a begin, rows, end sequence that stages blocked rows and publishes them together at
 * the end.
 */
using System.Globalization;
using System.Text;
using LansaLin.Receiver;

namespace LansaLin.Broadcast.Transport;

/// <summary>
/// Immutable view of the room; pass Revision back to ReadSnapshot to skip states already seen.
/// </summary>
public sealed record TeacherRoomSnapshot(uint Self, string Title, string Notice, int ChatPermission, int AdmissionPermission, bool WhispersEnabled, TeacherParticipant[] Participants, uint[] Casters, BlockedParticipant[] Blocked, int Revision);
/// <summary>
/// Seconds displays as days.hours:minutes:seconds, so 90061 seconds shows as 1.01:01:01.
/// </summary>
public sealed record BlockedParticipant(uint Key, string Name, uint Seconds){ public override string ToString() => $"{Name} · {TimeSpan.FromSeconds(Seconds):d\\.hh\\:mm\\:ss}"; }
/// <summary>
/// A Recipient marks a whisper; RemovePublic lines carry only the participant key, with empty name
/// and text.
/// </summary>
public sealed record TeacherChatLine(uint Sender, string Name, string Text, uint? Recipient = null, bool RemovePublic = false);
public sealed class TeacherRoom
{
    /// <summary>
    /// Guards every field below; each public and internal member takes it before touching state.
    /// </summary>
    readonly object gate = new();
    readonly Dictionary<uint,TeacherParticipant> participants = [];
    readonly Queue<TeacherChatLine> messages = new();
    /// <summary>
    /// Rows collected between the kicks begin and end markers, not visible until end.
    /// </summary>
    readonly List<BlockedParticipant> pending = [];
    BlockedParticipant[] blocked = [];
    uint[] casters = [];
    uint self;
    int chatPermission;
    int admissionPermission;
    string title = "", notice = "";
    /// <summary>
    /// Starts at zero and goes up on each state change.
    /// </summary>
    int revision;
    bool whispersEnabled;
    /// <summary>
    /// True only between begin and end markers, so rows arriving outside that window are dropped.
    /// </summary>
    bool receivingBlocks;
    public uint Self { get { lock (gate) return self; } }
    /// <summary>
    /// Returns null when nothing changed since the given revision; the default -1 yields a snapshot
    /// on the first poll. Only connected non-SYSTEM participants are included, ordered by role byte
    /// and then by name, so TEACHER (10) comes before STUDENT (100). Arrays are cloned so callers
    /// cannot alter the room's state.
    /// </summary>
    public TeacherRoomSnapshot? ReadSnapshot(int after = -1) { lock (gate) return after == revision ? null : new(self,title,notice,chatPermission,admissionPermission,whispersEnabled,participants.Values.Where(p=>p.Connected && p.Role!=(byte)USER_LEVEL_CODE.SYSTEM).OrderBy(p=>p.Role).ThenBy(p=>p.Name).ToArray(),(uint[])casters.Clone(),(BlockedParticipant[])blocked.Clone(),revision); }
    /// <summary>
    /// Copies and clears in one locked step, so no line is returned twice or lost between copy and
    /// clear.
    /// </summary>
    public TeacherChatLine[] DrainMessages() { lock (gate){var output=messages.ToArray();messages.Clear();return output;} }
    public TeacherParticipant? Find(uint key) { lock (gate) return participants.GetValueOrDefault(key); }
    public bool CanWhisper(uint key) => WhisperTarget(key) is not null;
    /// <summary>
    /// Yields the target's name only when whispers are on, the target is someone else, self may
    /// chat, and the target is connected, accepts whispers, is not SYSTEM and has a non-blank name
    /// without spaces. The final count rejects a name shared by more than one connected
    /// participant.
    /// </summary>
    internal string? WhisperTarget(uint key) { lock (gate) { if (!whispersEnabled || key==self || participants.GetValueOrDefault(self)?.CanChat != true || !participants.TryGetValue(key,out var target) || !target.Connected || !target.ReceivesWhispers || target.Role==(byte)USER_LEVEL_CODE.SYSTEM || string.IsNullOrWhiteSpace(target.Name) || target.Name.Contains(' ')) return null; return participants.Values.Count(p=>p.Connected && p.Name==target.Name)==1 ? target.Name : null; } }
    /// <summary>
    /// Records the logged-in key and lecture title and adds self with the TEACHER role.
    /// </summary>
    internal void Login(uint key,string name,string lecture) { lock (gate){self=key;title=lecture;participants[key]=new(key,name,(byte)USER_LEVEL_CODE.TEACHER,true,true,true);revision++;} }
    internal void UpdateParticipant(TeacherParticipant participant) { lock (gate){participants[participant.Key]=participant;revision++;} }
    internal void UpdateCasters(uint[] value) { lock (gate){casters=value;revision++;} }
    /// <summary>
    /// Bit 6 of the first byte forces chat permission 0; otherwise bit 0 chooses 2 or 1. Bits 1 and
    /// 2 give admission permission 0 to 3, and bit 7 of the second byte enables whispers. For
    /// example, 0x05 gives chat 2 and admission 2. The array needs at least two bytes.
    /// </summary>
    internal void UpdateOptions(byte[] flags) { lock (gate){chatPermission=(flags[0]&64)!=0?0:(flags[0]&1)!=0?2:1;admissionPermission=(flags[0]>>1)&3;whispersEnabled=(flags[1]&0x80)!=0;revision++;} }
    internal void UpdateNotice(string value) { lock (gate){notice=value;revision++;} }
    /// <summary>
    /// A whisper is kept only if self sent or receives it. An unknown sender gets the fixed notice
    /// label.
    /// </summary>
    internal void AddMessage(uint from, string text, uint? recipient = null) { lock(gate){ if (recipient is {} t && from != self && t != self) return; Add(new(from,participants.GetValueOrDefault(from)?.Name ?? "안내",text,recipient));}}
    /// <summary>
    /// The key must be plain digits, since NumberStyles.None rejects signs and spaces; a bad key is
    /// ignored.
    /// </summary>
    internal void HandleSystem(string text) { lock (gate){ if (text.StartsWith("@participant-chat-remove:", StringComparison.Ordinal)) { if(uint.TryParse(text.AsSpan("@participant-chat-remove:".Length),NumberStyles.None,CultureInfo.InvariantCulture,out var key))Add(new(key,"","",RemovePublic:true)); return; }
 // End replaces the whole blocked list only after a begin; an end without a begin just resets.
 if (text=="@participant-kicks:begin"){pending.Clear();receivingBlocks=true;return;} if (text=="@participant-kicks:end"){if(receivingBlocks){blocked=pending.ToArray();revision++;}pending.Clear();receivingBlocks=false;return;}
 // A row is key,seconds,Base64 name. Rows with bad numbers or invalid Base64 are skipped.
 if (text.StartsWith("@participant-kicks:row:",StringComparison.Ordinal)){if(receivingBlocks){var p=text["@participant-kicks:row:".Length..].Split(',',3);if(p.Length==3&&uint.TryParse(p[0],out var key)&&uint.TryParse(p[1],out var seconds))try{pending.Add(new(key,Encoding.UTF8.GetString(Convert.FromBase64String(p[2])),seconds));}catch(FormatException){}}return;}
 // Everything after the record-separator prefix becomes the title.
 if (text.StartsWith("\u001ELANSALIN_TITLE:",StringComparison.Ordinal)){title=text["\u001ELANSALIN_TITLE:".Length..];revision++;return;}
 // Any other text is formatted as a notice from sender 0; a null result adds nothing.
 var formatted=LectureSystemMessages.Format(text); if(formatted is not null)Add(new(0,"안내",formatted));}}
    /// <summary>
    /// Capped at 512 lines: once full, the oldest line is dropped, so an undrained queue keeps the
    /// latest 512.
    /// </summary>
    void Add(TeacherChatLine message){ if(messages.Count==512)messages.Dequeue(); messages.Enqueue(message);}
}
