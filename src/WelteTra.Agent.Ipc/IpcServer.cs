using System.Collections.Concurrent;
using System.IO.Pipes;
using Microsoft.Extensions.Logging;

namespace WelteTra.Agent.Ipc;

public interface IIpcMessageHandler
{
    Task HandleAsync(IpcConnection connection, IpcMessage message, CancellationToken ct);

    void OnDisconnected(IpcConnection connection);
}

/// <summary>Serves many clients on one pipe name at once; a client the validator refuses is dropped.</summary>
public sealed class IpcServer
{
    private readonly IIpcMessageHandler _handler;
    private readonly ILogger _logger;
    private readonly Func<string, NamedPipeServerStream>? _pipeFactory;
    private readonly Func<NamedPipeServerStream, bool>? _clientValidator;
    private readonly string _pipeName;
    private readonly ConcurrentDictionary<IpcConnection, byte> _connections = new();

    public IpcServer(IIpcMessageHandler handler, ILogger logger, Func<string, NamedPipeServerStream>? pipeFactory,
        Func<NamedPipeServerStream, bool>? clientValidator, string pipeName)
    {
        _handler = handler;
        _logger = logger;
        _pipeFactory = pipeFactory;
        _clientValidator = clientValidator;
        _pipeName = pipeName;
    }

    public IReadOnlyCollection<IpcConnection> Connections => _connections.Keys.ToList();

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pipe = _pipeFactory?.Invoke(_pipeName) ?? new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                if (_clientValidator is not null && !_clientValidator(pipe))
                {
                    _logger.LogWarning("Từ chối một tiến trình lạ kết nối vào pipe {Pipe}", _pipeName);
                    pipe.Dispose();
                    continue;
                }
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Lỗi chờ kết nối pipe {Pipe}", _pipeName);
                pipe.Dispose();
                continue;
            }
            catch
            {
                pipe.Dispose();
                throw;
            }
            _ = ServeAsync(new IpcConnection(pipe), ct);
        }
        ct.ThrowIfCancellationRequested();
    }

    public Task BroadcastAsync(IpcMessage message, CancellationToken ct = default) =>
        Task.WhenAll(Connections.Select(c => c.TrySendAsync(message, ct)));

    private async Task ServeAsync(IpcConnection connection, CancellationToken ct)
    {
        _connections[connection] = 0;
        using var stop = ct.Register(connection.Dispose);
        try
        {
            while (await connection.ReceiveAsync().ConfigureAwait(false) is { } message)
            {
                try
                {
                    await _handler.HandleAsync(connection, message, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Lỗi xử lý tin {Type} từ app khay", message.GetType().Name);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
        }
        finally
        {
            _connections.TryRemove(connection, out _);
            connection.Dispose();
            _handler.OnDisconnected(connection);
        }
    }
}
