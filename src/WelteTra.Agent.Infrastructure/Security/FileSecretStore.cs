using System.Text.Json;
using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Infrastructure.Security;

/// <summary>Secrets as one protected JSON map in a file (secure/secrets.bin), read back after a restart.</summary>
public sealed class FileSecretStore : ISecretStore
{
    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileSecretStore(string path, ISecretProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    public async Task<string?> GetAsync(string key, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { return (await LoadAsync(ct)).GetValueOrDefault(key); }
        finally { _gate.Release(); }
    }

    public Task SetAsync(string key, string value, CancellationToken ct = default) =>
        ChangeAsync(map => map[key] = value, ct);

    public Task DeleteAsync(string key, CancellationToken ct = default) =>
        ChangeAsync(map => map.Remove(key), ct);

    private async Task ChangeAsync(Action<Dictionary<string, string>> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var map = await LoadAsync(ct);
            change(map);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            await File.WriteAllBytesAsync(_path, _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(map)), ct);
        }
        finally { _gate.Release(); }
    }

    private async Task<Dictionary<string, string>> LoadAsync(CancellationToken ct) =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(_protector.Unprotect(await File.ReadAllBytesAsync(_path, ct))) ?? []
            : [];
}
