// Stand-in for the root and lecture servers, for running and testing the program here.
using System.Net.Sockets;
using System.Threading.Channels;
using LansaLin.Receiver;

namespace LansaLin.Stubs;

/// <summary>
/// One connection and, once logged in, its place in a room. Packets for it wait in a queue that its
/// own writer drains, so a slow reader never holds up the room.
/// </summary>
sealed class Participant
{
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly Channel<byte[]> outgoing = Channel.CreateUnbounded<byte[]>(new() { SingleReader = true });
    readonly CancellationTokenSource life;
    readonly Task writing;

    public Participant(TcpClient client, CancellationToken stopping)
    {
        this.client = client;
        stream = client.GetStream();
        life = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        writing = WriteAsync();
    }

    public Task Serving { get; set; } = Task.CompletedTask;
    public LectureRoom? Room { get; set; }
    public uint Key { get; private set; }
    public string User { get; private set; } = "";
    public string Nickname { get; private set; } = "";
    public byte LoginRole { get; private set; }
    public byte Role { get; set; }
    /// <summary>Set by AllowChat / RestrictChat; wins over the room's chat permission.</summary>
    public bool? ChatOverride { get; set; }
    public bool Invited { get; set; }

    public Participant Identify(uint key, string user, string nickname, byte role)
    {
        (Key, User, Nickname, LoginRole, Role) = (key, user, nickname, role, role);
        return this;
    }

    public Task<WirePacket> ReadAsync() => WireFraming.ReadAsync(stream, life.Token);
    public void Send(byte[] packet) => outgoing.Writer.TryWrite(packet);

    /// <summary>
    /// Sends what is queued, then ends the connection. Reading goes on until the client closes its
    /// side, so the last packets are not lost to a reset; a client that never does is cut off.
    /// </summary>
    public void Close()
    {
        outgoing.Writer.TryComplete();
        life.CancelAfter(TimeSpan.FromSeconds(5));
    }

    public void Abort() => life.Cancel();

    public async Task FinishAsync()
    {
        Close();
        await writing;
        client.Dispose();
    }

    async Task WriteAsync()
    {
        try
        {
            await foreach (var packet in outgoing.Reader.ReadAllAsync(life.Token)) await stream.WriteAsync(packet, life.Token);
            client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception)
        {
            // A failed write drops the connection: the reader stops and the leave runs.
            life.Cancel();
        }
    }
}
