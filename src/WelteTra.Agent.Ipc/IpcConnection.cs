using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelteTra.Agent.Ipc;

/// <summary>One end of a pipe, reading and writing one JSON message per line.</summary>
public sealed class IpcConnection : IDisposable
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly PipeStream _pipe;
    private readonly StreamReader _reader;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private long _lastMessageTicks = DateTimeOffset.UtcNow.UtcTicks;

    public IpcConnection(PipeStream pipe)
    {
        _pipe = pipe;
        _reader = new StreamReader(pipe, Utf8, false);
    }

    /// <summary>Set by the service when the tray says hello.</summary>
    public HelloMessage? Hello { get; set; }

    /// <summary>When the last message was received (UTC).</summary>
    public DateTimeOffset LastMessageAt => new(Interlocked.Read(ref _lastMessageTicks), TimeSpan.Zero);

    /// <summary>The next message, or null when the other end has gone. Lines that are no known message are skipped.</summary>
    public async Task<IpcMessage?> ReceiveAsync()
    {
        while (await _reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            Interlocked.Exchange(ref _lastMessageTicks, DateTimeOffset.UtcNow.UtcTicks);
            try
            {
                if (line.Length > 0 && JsonSerializer.Deserialize<IpcMessage>(line, Json) is { } message)
                    return message;
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
            }
        }
        return null;
    }

    public async Task SendAsync(IpcMessage message, CancellationToken ct = default)
    {
        var bytes = Utf8.GetBytes(JsonSerializer.Serialize(message, Json) + "\n");
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _pipe.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
            await _pipe.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>Answers false instead of throwing when the message could not be sent.</summary>
    public async Task<bool> TrySendAsync(IpcMessage message, CancellationToken ct = default)
    {
        try
        {
            await SendAsync(message, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose() => _pipe.Dispose();
}
