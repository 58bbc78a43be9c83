// Stand-in for the root and lecture servers, for running and testing the program here.
using System.Runtime.InteropServices;

namespace LansaLin.Stubs;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: LectureServer <port>");
            return 2;
        }
        var stopped = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.TrySetResult(); });
        await using var server = new LectureServer(port);
        server.Start();
        Console.WriteLine($"LectureServer listening on 127.0.0.1:{server.Port}");
        await stopped.Task;
        return 0;
    }
}
