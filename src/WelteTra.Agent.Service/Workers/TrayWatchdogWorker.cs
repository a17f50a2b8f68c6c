using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Events;
using WelteTra.Agent.Service.Hosting;
using WelteTra.Agent.Service.Tray;

namespace WelteTra.Agent.Service.Workers;

/// <summary>Once a minute: when no tray is active and the PC isn't going down, starts the tray again.</summary>
public sealed class TrayWatchdogWorker(
    TrayHub hub,
    AgentState state,
    ITrayLauncher launcher,
    IEventStore events,
    TimeProvider time,
    ILogger<TrayWatchdogWorker> logger) : PeriodicWorker(time, logger)
{
    protected override TimeSpan Interval => TimeSpan.FromMinutes(1);

    internal override async Task TickAsync(CancellationToken ct)
    {
        var now = Time.GetUtcNow();
        if (hub.HasActiveTray || state.GetStopReason(now) is not null)
            return;
        var running = launcher.EnsureRunning();
        await events.AddAsync(AgentEvent.Create(AgentEventTypes.TrayRestarted, now,
            new Dictionary<string, string> { ["running"] = running ? "true" : "false" }), ct);
    }
}
