using Microsoft.Extensions.Logging.Abstractions;
using WelteTra.Agent.Ipc;

namespace WelteTra.Agent.Tests;

public class IpcTests
{
    /// <summary>
    /// Echoes the pairing code under the request's id, so the client can match the reply to its
    /// request.
    /// </summary>
    private sealed class Handler : IIpcMessageHandler
    {
        public Task HandleAsync(IpcConnection connection, IpcMessage message, CancellationToken ct) =>
            message is PairDeviceRequest pair
                ? connection.TrySendAsync(new ResultMessage(true, pair.PairingCode) { RequestId = message.RequestId }, ct)
                : Task.CompletedTask;

        public void OnDisconnected(IpcConnection connection) { }
    }

    /// <summary>
    /// The server loop is left running unawaited; the 100 ms pause gives it time to start listening
    /// before clients connect.
    /// </summary>
    private static async Task<(IpcServer, CancellationTokenSource)> Serve(string pipe, Func<System.IO.Pipes.NamedPipeServerStream, bool>? validator = null)
    {
        var server = new IpcServer(new Handler(), NullLogger.Instance, null, validator, pipe);
        var stop = new CancellationTokenSource();
        _ = server.RunAsync(stop.Token);
        await Task.Delay(100);
        return (server, stop);
    }

    [Fact]
    public async Task Requests_are_answered_by_id_and_broadcasts_reach_every_client()
    {
        // A unique pipe name keeps tests running in parallel from reaching each other's server.
        var pipe = "weltetra-test-" + Guid.NewGuid().ToString("N");
        var (server, stop) = await Serve(pipe);
        using var _ = stop;
        using IpcClient a = new(pipe), b = new(pipe);
        await a.ConnectAsync(2000);
        await b.ConnectAsync(2000);
        var reply = Assert.IsType<ResultMessage>(await a.RequestAsync(new PairDeviceRequest("123456"), TimeSpan.FromSeconds(5)));
        Assert.Equal("123456", reply.Message);

        // TrySetResult keeps only the first message each client receives.
        var received = new[] { new TaskCompletionSource<IpcMessage>(), new TaskCompletionSource<IpcMessage>() };
        a.MessageReceived += m => received[0].TrySetResult(m);
        b.MessageReceived += m => received[1].TrySetResult(m);
        while (server.Connections.Count < 2) await Task.Delay(10);
        // Broadcasting only after the server lists both connections makes sure neither client
        // misses it.
        await server.BroadcastAsync(new LockScreenMessage("Đã khóa"));
        foreach (var r in received)
            Assert.Equal(new LockScreenMessage("Đã khóa"), await r.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task A_refused_client_gets_nothing()
    {
        var pipe = "weltetra-test-" + Guid.NewGuid().ToString("N");
        // The validator refuses every client.
        var (server, stop) = await Serve(pipe, _ => false);
        using var _ = stop;
        using var client = new IpcClient(pipe);
        var gone = new TaskCompletionSource();
        client.Disconnected += () => gone.TrySetResult();
        client.MessageReceived += m => Assert.Fail("got " + m);
        await client.ConnectAsync(2000);
        await server.BroadcastAsync(new LockScreenMessage("x"));
        await gone.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // A refused connection must not stay in the server's list.
        Assert.Empty(server.Connections);
    }
}
