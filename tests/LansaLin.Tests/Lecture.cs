using System.Collections.Concurrent;
using LansaLin.Broadcast.Transport;
using LansaLin.Receiver;
using LansaLin.Stubs;

namespace LansaLin.Tests;

/// <summary>A stand-in server started inside the test, with students and a teacher joined to one lecture.</summary>
internal sealed class Lecture : IAsyncDisposable
{
    private readonly List<IAsyncDisposable> joined = [];
    public LectureServer Server { get; } = new();
    public uint Id { get; } = 7;

    public Lecture() => Server.Start();

    /// <summary>
    /// The logport is the port Start received, so every link reaches this test's listener.
    /// </summary>
    public string Link(string id, string nickname, int level = 100) =>
        $"lansalin2027://join?sitecode=site&id={id}&nickname={Uri.EscapeDataString(nickname)}&level={level}&lectureid={Id}&logip=127.0.0.1&logport={Server.Port}";

    public async Task<Student> JoinAsync(string id, string nickname, bool ready = true)
    {
        var student = new Student();
        joined.Add(student.Session);
        student.Run = student.Session.RunAsync(JoinRequest.Parse(Link(id, nickname)));
        // With ready false this returns while the session is still connecting.
        if (ready) await Until(() => student.Session.State.Snapshot.Ready && student.Session.State.Snapshot.CanChat);
        return student;
    }

    /// <summary>Grants broadcast time first unless seconds is null.</summary>
    public async Task<BroadcastSession> TeachAsync(int? seconds = 3600, string id = "teacher", string nickname = "강사")
    {
        if (seconds is { } granted) Server.GrantBroadcastTime(Id, granted);
        var session = await BroadcastSession.ConnectAsync(Link(id, nickname, 10), CancellationToken.None);
        joined.Add(session);
        if (seconds is not null) await Until(() => session.BroadcastSeconds == seconds);
        return session;
    }

    /// <summary>
    /// Polls every 20 ms and fails once more than 10 000 ms of delay has been counted.
    /// </summary>
    public static async Task Until(Func<bool> condition, string because = "")
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 10_000) Assert.Fail("기다린 상태가 오지 않았습니다. " + because);
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Sessions close in join order before the server aborts whatever connections remain.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var session in joined) await session.DisposeAsync();
        await Server.DisposeAsync();
    }
}

internal sealed class Student
{
    public ReceiverSession Session { get; } = new();
    public ConcurrentQueue<ChatMessage> Messages { get; } = new();
    public ConcurrentQueue<string> Statuses { get; } = new();
    public Task Run { get; set; } = Task.CompletedTask;
    public bool Closed { get; private set; }

    /// <summary>
    /// Handlers are attached here, before JoinAsync starts RunAsync, so no early message or status
    /// is missed.
    /// </summary>
    public Student()
    {
        Session.State.Message += Messages.Enqueue;
        Session.Status += Statuses.Enqueue;
        Session.LectureClosed += () => Closed = true;
    }

    public uint Key => Session.State.Snapshot.UserKey;
    public bool Heard(string text) => Messages.Any(m => m.Text == text);
}
