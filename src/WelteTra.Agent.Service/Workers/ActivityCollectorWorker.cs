using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Activity;
using WelteTra.Agent.Core.Configuration;

namespace WelteTra.Agent.Service.Workers;

/// <summary>Samples the foreground app every SampleInterval and saves each session the aggregator closes.</summary>
public sealed class ActivityCollectorWorker(
    IForegroundAppProvider apps,
    IIdleTimeProvider idle,
    SessionAggregator aggregator,
    IActivityStore store,
    TimeProvider time,
    IOptions<AgentOptions> options,
    ILogger<ActivityCollectorWorker> logger) : PeriodicWorker(time, logger)
{
    protected override TimeSpan Interval => options.Value.SampleInterval;

    internal override async Task TickAsync(CancellationToken ct)
    {
        // No known foreground (no tray report) gives no sample; the aggregator's gap rule then
        // closes the open session.
        if (apps.GetForegroundApp() is not { } app)
            return;
        var sample = new ActivitySample(Time.GetUtcNow(), app, idle.GetIdleTime() >= options.Value.IdleThreshold);
        foreach (var session in aggregator.Add(sample))
            await store.SaveAsync(session, ct);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        if (aggregator.Flush() is { } open)
            await store.SaveAsync(open, cancellationToken);
    }
}
