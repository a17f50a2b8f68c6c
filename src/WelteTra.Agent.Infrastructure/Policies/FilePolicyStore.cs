using System.Text.Json;
using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Policies;

namespace WelteTra.Agent.Infrastructure.Policies;

/// <summary>
/// The last policy received, kept as JSON so it survives a restart. Before any policy (or with a
/// corrupt file) Current is DevicePolicy.Unrestricted.
/// </summary>
public sealed class FilePolicyStore : IPolicyStore
{
    private readonly string _path;
    private volatile DevicePolicy _current;

    public FilePolicyStore(string path, ILogger<FilePolicyStore> logger)
    {
        _path = path;
        _current = DevicePolicy.Unrestricted;
        try
        {
            if (File.Exists(path))
                _current = JsonSerializer.Deserialize<DevicePolicy>(File.ReadAllText(path)) ?? DevicePolicy.Unrestricted;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Tệp chính sách {Path} hỏng, bỏ qua", path);
        }
    }

    public DevicePolicy Current => _current;

    public async Task UpdateAsync(DevicePolicy policy, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Written aside and moved over, so a crash mid-write never leaves a half file.
        var tmp = _path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(policy), ct);
        File.Move(tmp, _path, overwrite: true);
        _current = policy;
    }
}
