using Microsoft.Extensions.Hosting;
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
    TimeProvider time) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1), time);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await TickAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    internal async Task TickAsync(CancellationToken ct)
    {
        var now = time.GetUtcNow();
        if (hub.HasActiveTray || state.GetStopReason(now) is not null)
            return;
        var running = launcher.EnsureRunning();
        await events.AddAsync(AgentEvent.Create(AgentEventTypes.TrayRestarted, now,
            new Dictionary<string, string> { ["running"] = running ? "true" : "false" }), ct);
    }
}
