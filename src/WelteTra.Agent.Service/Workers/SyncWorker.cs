using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Activity;
using WelteTra.Agent.Core.Configuration;
using WelteTra.Agent.Core.Events;
using WelteTra.Agent.Core.Time;
using WelteTra.Agent.Service.Hosting;
using WelteTra.Agent.Service.Tray;

namespace WelteTra.Agent.Service.Workers;

/// <summary>
/// While paired: pulls the policy every PolicyPollInterval; every SyncInterval, or at once when
/// SyncSignal is requested, uploads sessions and events, sends a heartbeat and purges old rows.
/// </summary>
public sealed class SyncWorker(
    PairingService pairing,
    IOnthiApiClient api,
    IPolicyStore policies,
    IAppCategoryClassifier classifier,
    IActivityStore activity,
    IEventStore events,
    TrayHub hub,
    ISessionLocker locker,
    SyncSignal signal,
    EventFlusher flusher,
    TrustedTimeProvider clock,
    IOptions<AgentOptions> options,
    ILogger<SyncWorker> logger) : BackgroundService
{
    private const int BatchSize = 100;

    /// <summary>A device clock further off than this from the server's is reported as tampered.</summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    private DateTimeOffset _nextPush = DateTimeOffset.MinValue;
    private bool _clockReported;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await events.AddAsync(AgentEvent.Create(AgentEventTypes.AgentStarted, clock.GetUtcNow()), stoppingToken);
        classifier.UpdateCatalog(AppCatalog.ForPolicy(policies.Current));
        var requested = true;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await RunRoundAsync(requested, stoppingToken);
                requested = await signal.WaitAsync(options.Value.PolicyPollInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>The agent's exit: recorded and flushed while the network is still up.</summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        await events.AddAsync(AgentEvent.Create(AgentEventTypes.AgentStopping, clock.GetUtcNow(),
            new Dictionary<string, string> { ["reason"] = "service_stop" }), CancellationToken.None);
        await flusher.FlushAsync(TimeSpan.FromSeconds(3));
    }

    internal async Task RunRoundAsync(bool pushNow, CancellationToken ct)
    {
        if (!await pairing.IsPairedAsync(ct))
            return;
        try
        {
            await PullPolicyAsync(ct);
            if (pushNow || clock.GetUtcNow() >= _nextPush)
            {
                await PushAsync(ct);
                _nextPush = clock.GetUtcNow() + options.Value.SyncInterval;
            }
        }
        catch (Exception ex) when (ex is DeviceUnauthorizedException or DeviceRevokedException)
        {
            logger.LogWarning("Máy chủ không nhận máy này nữa ({Message}); bỏ ghép", ex.Message);
            await pairing.UnpairAsync(ct);
            await hub.PushStatusAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Đồng bộ thất bại, thử lại vòng sau");
        }
    }

    private async Task PullPolicyAsync(CancellationToken ct)
    {
        var current = policies.Current;
        var policy = await api.GetPolicyAsync(current.Version, ct);
        if (policy.Version != current.Version)
        {
            await policies.UpdateAsync(policy, ct);
            classifier.UpdateCatalog(AppCatalog.ForPolicy(policy));
            logger.LogInformation("Nhận chính sách mới, phiên bản {Version}", policy.Version);
        }

        // The API response just synchronized the trusted clock, so the offset is fresh here.
        var offset = clock.DeviceClockOffset;
        var off = offset.Duration() > ClockTolerance;
        if (off && !_clockReported)
            await events.AddAsync(AgentEvent.Create(AgentEventTypes.ClockTampered, clock.GetUtcNow(),
                new Dictionary<string, string> { ["offset_seconds"] = ((long)offset.TotalSeconds).ToString() }), ct);
        _clockReported = off;
    }

    private async Task PushAsync(CancellationToken ct)
    {
        IReadOnlyList<ActivitySession> sessions;
        do
        {
            sessions = await activity.GetUnsyncedAsync(BatchSize, ct);
            if (sessions.Count == 0)
                break;
            await api.UploadSessionsAsync(sessions, ct);
            await activity.MarkSyncedAsync(sessions.Select(s => s.Id), clock.GetUtcNow(), ct);
        }
        while (sessions.Count == BatchSize);

        IReadOnlyList<AgentEvent> batch;
        do
        {
            batch = await events.GetUnsyncedEventsAsync(BatchSize, ct);
            if (batch.Count == 0)
                break;
            await api.UploadEventsAsync(batch, ct);
            await events.MarkEventsSyncedAsync(batch.Select(e => e.Id), clock.GetUtcNow(), ct);
        }
        while (batch.Count == BatchSize);

        var now = clock.GetUtcNow();
        await api.SendHeartbeatAsync(new Heartbeat(now, policies.Current.Version, hub.HasActiveTray,
            options.Value.EnforcementEnabled, locker.IsLocked), ct);
        await activity.PurgeSyncedOlderThanAsync(now.AddDays(-options.Value.RetentionDays), ct);
    }
}
