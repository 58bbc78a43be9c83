/*
 * Runs student sessions against the Lecture fixture and checks what a student sees: the ready
 * status and its own row in the participant list, refusal once admission is closed, public chat
 * and whispers between two students, the end of a session when the same login joins again or the
 * teacher leaves, and how LectureSystemMessages.Format turns raw system lines into display text or
 * hides them.
 */
using LansaLin;
using LansaLin.Receiver;

namespace LansaLin.Tests;

public class StudentLectureTests
{
    [Fact]
    public async Task StudentJoinsAndIsReady()
    {
        await using var lecture = new Lecture();
        var student = await lecture.JoinAsync("s1", "학생1");
        Assert.Contains("강의 수신 중", student.Statuses);
        Assert.Contains(student.Session.State.Snapshot.Participants, p => p.Key == student.Key && p.Name == "학생1");
    }

    [Fact]
    public async Task RefusedJoinShowsTheRejection()
    {
        await using var lecture = new Lecture();
        var teacher = await lecture.TeachAsync();
        var present = await lecture.JoinAsync("s1", "학생1");
        // Admission permission 2 ends the run of a student already present and leaves that student
        // not ready.
        await teacher.SetAdmissionPermissionAsync(2);
        await present.Run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(present.Session.State.Snapshot.Ready);

        // This join is not expected to become ready, so it is started with ready: false and its
        // run is awaited.
        var refused = await lecture.JoinAsync("s2", "학생2", ready: false);
        await refused.Run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("연결 실패: " + new LectureRejectedException(2).Message, refused.Statuses);
    }

    [Fact]
    public async Task ChatAndWhisperGoFromOneStudentToAnother()
    {
        await using var lecture = new Lecture();
        var first = await lecture.JoinAsync("s1", "학생1");
        var second = await lecture.JoinAsync("s2", "학생2");
        // Whispering needs the target to be known and reachable, so the test waits for CanWhisper
        // first.
        await Lecture.Until(() => first.Session.State.CanWhisper(second.Key));

        await first.Session.SendChatAsync("안녕하세요");
        await Lecture.Until(() => second.Heard("안녕하세요"));
        Assert.Contains(second.Messages, m => m.Name == "학생1" && !m.Whisper);

        Assert.True(await first.Session.SendWhisperAsync(second.Key, "<b>비밀</b>"));
        await Lecture.Until(() => second.Messages.Any(m => m.Whisper && m.Target == second.Key));
        // The whisper text arrives HTML-encoded, so decoding it gives back the raw markup that was
        // sent.
        Assert.Contains(second.Messages, m => m.Whisper && m.Sender == first.Key && System.Net.WebUtility.HtmlDecode(m.Text) == "<b>비밀</b>");

        // A chat text shaped like a // command is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => first.Session.SendChatAsync("//CasterOffSelf"));
    }

    [Fact]
    public async Task SecondLoginAndTeacherLeavingEndTheLecture()
    {
        await using var lecture = new Lecture();
        var teacher = await lecture.TeachAsync();
        var first = await lecture.JoinAsync("s1", "학생1");
        var again = await lecture.JoinAsync("s1", "학생1");
        // The same id joining again ends the first run without setting Closed, and the newer
        // session stays ready.
        await first.Run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(first.Closed);
        Assert.True(again.Session.State.Snapshot.Ready);

        // Disposing the teacher ends the remaining student's run, and that session is marked
        // Closed.
        await teacher.DisposeAsync();
        await again.Run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(again.Closed);
    }

    [Fact]
    public void SystemMessagesFormat()
    {
        Assert.Equal(AdminBroadcastMessage.DisplayPrefix + "점검 안내", LectureSystemMessages.Format(AdminBroadcastMessage.Prefix + "점검 안내"));
        // Kick-list control lines and the title line format to null, so they are hidden; other
        // lines pass through unchanged.
        Assert.Null(LectureSystemMessages.Format("@participant-kicks:begin"));
        Assert.Null(LectureSystemMessages.Format("\u001ELANSALIN_TITLE:제목"));
        Assert.Equal("공지가 바뀌었습니다.", LectureSystemMessages.Format("공지가 바뀌었습니다."));
    }
}
