using Microsoft.Extensions.Hosting;
using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Service.Hosting;

/// <summary>
/// Initializes the activity storage when the host starts, so that the schema exists
/// before other components query it.
/// </summary>
public sealed class StorageInitializer : IHostedService
{
    private readonly IActivityStore _store;

    /// <summary>
    /// Initializes a new instance of the <see cref="StorageInitializer"/> class.
    /// </summary>
    /// <param name="store">The activity store whose schema must exist.</param>
    public StorageInitializer(IActivityStore store)
    {
        _store = store;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct)
    {
        return _store.InitializeAsync(ct);
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken ct)
    {
        return Task.CompletedTask;
    }
}
