/*
 * Drives the teacher's BroadcastSession against the Lecture fixture and student sessions. Frame
 * makes opaque BGRA test frames. Lines keeps draining the room's chat queue into one list while
 * its condition is checked, because each DrainMessages call returns only lines added since the
 * previous call. The tests cover running out of broadcast time, screen and audio reaching a
 * student, chat, notice and chat permission, a microphone invitation and its end, kicking and
 * unblocking, choosing a blocked row in the participants window without a new request, and getting
 * each low-time notice only once.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using LansaLin;
using LansaLin.Broadcast.Media;
using LansaLin.Broadcast.Transport;
using LansaLin.Receiver;
using LansaLin.Receiver.Mac;

namespace LansaLin.Tests;

public class TeacherBroadcastTests
{
    private static BgraFrame Frame(int width, int height, byte shade)
    {
        var pixels = new byte[width * height * 4];
        // Every fourth byte is alpha 255; each colour byte is shade plus the pixel index mod 7, so
        // with shade 10 pixel 0 is 10,10,10,255 and pixel 1 is 11,11,11,255.
        for (var i = 0; i < pixels.Length; i++) pixels[i] = i % 4 == 3 ? (byte)255 : (byte)(shade + i / 4 % 7);
        return new BgraFrame(width, height, width * 4, pixels);
    }

    private static async Task<List<TeacherChatLine>> Lines(BroadcastSession teacher, Func<List<TeacherChatLine>, bool> done)
    {
        var lines = new List<TeacherChatLine>();
        // Lines drained during earlier checks are kept, so done sees every line received so far.
        await Lecture.Until(() => { lines.AddRange(teacher.Room.DrainMessages()); return done(lines); });
        return lines;
    }

    [Fact]
    public async Task WithoutTimeTheSessionEndsAndCannotStart()
    {
        await using var lecture = new Lecture();
        // With seconds: null no time is granted: the session completes by itself at 0 seconds and
        // posts the exhausted notice, and StartAsync is refused after that.
        var teacher = await lecture.TeachAsync(seconds: null);
        await teacher.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, teacher.BroadcastSeconds);
        Assert.Contains(teacher.Room.DrainMessages(), line => line.Name == "안내" && line.Text == BroadcastTimeStatus.ExhaustedNotice);
        await Assert.ThrowsAsync<InvalidOperationException>(() => teacher.StartAsync(Frame(64, 64, 10), CancellationToken.None));
    }

    [Fact]
    public async Task ScreenAndAudioReachTheStudent()
    {
        await using var lecture = new Lecture();
        var teacher = await lecture.TeachAsync();
        var student = await lecture.JoinAsync("s1", "학생1");
        ScreenFrame? shown = null;
        var heard = 0;
        student.Session.Screen.FrameReady += frame => shown = frame;
        // Only non-empty batches on slot 0 are counted.
        student.Session.Audio.Samples += (slot, samples) => { if (slot == 0 && samples.Length > 0) heard++; };

        await teacher.StartAsync(Frame(100, 70, 10), CancellationToken.None);
        Assert.True(await teacher.WaitForFirstScreenAsync(CancellationToken.None));
        var changed = Frame(100, 70, 10);
        var pixels = changed.Pixels.ToArray();
        // Changes the first byte of the pixel at x 90, y 40 in the 100-wide frame, which is byte
        // index 16360.
        pixels[(40 * 100 + 90) * 4] = 200;
        // The stride of 400 is 100 pixels times 4 bytes with no padding; the frame is offered
        // after the first screen has arrived, so the student has to receive the change.
        teacher.OfferScreen(changed = new BgraFrame(100, 70, 400, pixels));
        // The student's frame must match the changed buffer byte for byte, not just arrive.
        await Lecture.Until(() => shown is { } frame && frame.Bgra.AsSpan().SequenceEqual(pixels));

        using var encoder = new BroadcastOpusEncoder();
        // One frame of silent samples is enough, since the check only needs a non-empty batch on
        // slot 0.
        teacher.OfferAudio(encoder.Encode(new short[BroadcastPcmMixer.SamplesPerFrame], 1));
        await Lecture.Until(() => heard > 0);
    }

    [Fact]
    public async Task ChatNoticeAndPermissionReachTheStudent()
    {
        await using var lecture = new Lecture();
        var teacher = await lecture.TeachAsync();
        var student = await lecture.JoinAsync("s1", "학생1");

        await student.Session.SendChatAsync("질문 있습니다");
        await Lines(teacher, lines => lines.Any(line => line.Name == "학생1" && line.Text == "질문 있습니다"));
        await teacher.SendChatAsync("네 말씀하세요");
        await Lecture.Until(() => student.Messages.Any(m => m.Name == "강사" && m.Text == "네 말씀하세요"));
        // The teacher's chat is also refused when it is shaped like a // command.
        await Assert.ThrowsAsync<ArgumentException>(() => teacher.SendChatAsync("//Notice 몰래"));

        await teacher.SetNoticeAsync("오늘은 3장");
        await Lecture.Until(() => student.Session.State.Snapshot.Notice == "오늘은 3장");
        // Chat permission 2 takes CanChat away from the student and is stored in the teacher's
        // snapshot.
        await teacher.SetChatPermissionAsync(2);
        await Lecture.Until(() => !student.Session.State.Snapshot.CanChat);
        Assert.Equal(2, teacher.Room.ReadSnapshot()!.ChatPermission);
    }

    [Fact]
    public async Task VoiceInvitationGivesAndTakesASlot()
    {
        await using var lecture = new Lecture();
        var teacher = await lecture.TeachAsync();
        var student = await lecture.JoinAsync("s1", "학생1");
        var key = student.Key;

        await teacher.ManageParticipantAsync(key, ParticipantAction.InviteMicrophone);
        await Lecture.Until(() => student.Session.Voice.Snapshot.Invited);
        // The accept call echoes the Generation from the student's current voice snapshot.
        await student.Session.AcceptVoiceAsync(student.Session.Voice.Snapshot.Generation);
        // Both sides must agree: the student can send and the teacher's caster list holds the key.
        await Lecture.Until(() => student.Session.Voice.Snapshot.CanSend && teacher.Room.ReadSnapshot()!.Casters.Contains(key));

        await teacher.ManageParticipantAsync(key, ParticipantAction.EndMicrophone);
        // A negative Slot means the student no longer holds a voice slot.
        await Lecture.Until(() => student.Session.Voice.Snapshot.Slot < 0 && !teacher.Room.ReadSnapshot()!.Casters.Contains(key));
    }

    [Fact]
    public async Task KickedStudentIsBlockedUntilUnblocked()
    {
        await using var lecture = new Lecture();
        var teacher = await lecture.TeachAsync();
        var student = await lecture.JoinAsync("s1", "학생1");
        var key = student.Key;
        // The kick is only sent once the teacher's room lists the student as connected.
        await Lecture.Until(() => teacher.Room.Find(key)?.Connected == true);

        await teacher.KickAsync(key, 5);
        await student.Run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(student.Session.State.Snapshot.Ready);
        // A new join with the same id is refused while the block lasts.
        var refused = await lecture.JoinAsync("s1", "학생1", ready: false);
        await refused.Run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains(refused.Statuses, status => status.StartsWith("연결 실패: ", StringComparison.Ordinal));

        // The blocked list is asked for with RefreshBlockedAsync, and the row then appears with a
        // duration between 1 and 300 seconds.
        await teacher.RefreshBlockedAsync();
        await Lecture.Until(() => teacher.Room.ReadSnapshot()!.Blocked.Any(row => row.Key == key && row.Name == "학생1" && row.Seconds is > 0 and <= 300));
        await teacher.UnblockAsync(key);
        // After unblocking, the same id joins again normally.
        await lecture.JoinAsync("s1", "학생1");
    }

    [AvaloniaFact]
    public async Task PickingABlockedRowFetchesNothing()
    {
        await using var lecture = new Lecture();
        var teacher = await lecture.TeachAsync();
        var student = await lecture.JoinAsync("s1", "학생1");
        await Lecture.Until(() => teacher.Room.Find(student.Key)?.Connected == true);
        await teacher.KickAsync(student.Key, 5);
        await Lecture.Until(() => teacher.Room.Find(student.Key)?.Connected == false);
        var window = new TeacherParticipantsWindow(teacher, _ => { }, _ => { }, false);
        window.Show();
        int Revision() => teacher.Room.ReadSnapshot()!.Revision;
        var opened = Revision();
        // Opening the second tab fetches the blocked list, which raises Revision by exactly one.
        window.GetLogicalDescendants().OfType<TabControl>().Single().SelectedIndex = 1;
        await Lecture.Until(() => teacher.Room.ReadSnapshot()!.Blocked.Length == 1);
        window.Update(teacher.Room.ReadSnapshot()!);
        var listed = Revision();
        Assert.Equal(opened + 1, listed);

        // Picking the blocked row must not send anything, so the next notice is the only change
        // that adds a revision.
        window.GetLogicalDescendants().OfType<ListBox>().Last().SelectedIndex = 0;
        await teacher.SetNoticeAsync("공지");
        await Lecture.Until(() => teacher.Room.ReadSnapshot()!.Notice == "공지");
        Assert.Equal(listed + 1, Revision());
        window.Close();
    }

    [Fact]
    public async Task LoweredTimeGivesEachNoticeOnce()
    {
        await using var lecture = new Lecture();
        var teacher = await lecture.TeachAsync();
        // The grants step down through 290, 200, 50 and 40 seconds: two values under five minutes
        // and two under one minute, yet each notice must appear once.
        foreach (var seconds in new[] { 290, 200, 50, 40 }) lecture.Server.GrantBroadcastTime(lecture.Id, seconds);
        var lines = await Lines(teacher, _ => teacher.BroadcastSeconds == 40);
        // One more drain picks up lines that arrived after the last check.
        lines.AddRange(teacher.Room.DrainMessages());
        Assert.Single(lines, line => line.Text == BroadcastTimeStatus.FiveMinuteNotice);
        Assert.Single(lines, line => line.Text == BroadcastTimeStatus.OneMinuteNotice);
        // Lowering the time does not end the session while time remains.
        Assert.False(teacher.Completion.IsCompleted);
    }
}
