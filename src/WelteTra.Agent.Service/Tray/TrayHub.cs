/*
 * Runs the IPC server that tray apps connect to as clients, and every 15 seconds broadcasts agent
 * status to the connected trays. Incoming messages arrive in HandleAsync and are dispatched by
 * type. A hello is stored on the connection, raises TrayConnected, and is answered with status.
 * Activity reports are cached with their receive time. Requests are answered through Reply, which
 * carries over the RequestId. PairingService, StatusBuilder, EventFlusher and ISessionLocker are
 * resolved from the service provider at the moment they are needed. PIN checks go through
 * PinAttemptGuard, record events and request a sync.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Events;
using WelteTra.Agent.Core.Security;
using WelteTra.Agent.Ipc;
using WelteTra.Agent.Service.Hosting;

namespace WelteTra.Agent.Service.Tray;

/// <summary>
/// Hub duy nhất giữa core agent và app khay trong phiên con: nhận báo cáo/PIN/gia hạn từ
/// khay, đẩy khóa/thông báo xuống khay, và đẩy tình trạng định kỳ để khay luôn hiển thị
/// thời gian còn lại chính xác. Luôn là server; khay là client.
/// </summary>
public sealed partial class TrayHub : BackgroundService, IIpcMessageHandler
{
    /// <summary>
    /// Period of the timer loop in ExecuteAsync that pushes status to every connected tray.
    /// </summary>
    private static readonly TimeSpan StatusPushInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A tray that has said hello counts as active only if its last message is younger than this.
    /// For example, a last message 20 seconds ago is not active, which lets TrayScreenLocker fall
    /// back to a hard lock.
    /// </summary>
    private static readonly TimeSpan ActiveTrayWindow = TimeSpan.FromSeconds(15);

    private readonly IpcServer _server;
    private readonly IServiceProvider _services;
    private readonly IPolicyStore _policies;
    private readonly IEventStore _events;
    private readonly AgentState _state;
    private readonly PinAttemptGuard _pinGuard;
    private readonly SyncSignal _syncSignal;
    private readonly TimeProvider _time;
    private readonly ILogger<TrayHub> _logger;
    /// <summary>
    /// The handler writes this and GetLatestReport reads it from other threads, so it is volatile;
    /// the record keeps the report and its receive time together so they are read as one pair.
    /// </summary>
    private volatile ReportSnapshot? _latest;

    public TrayHub(
        IServiceProvider services,
        IPolicyStore policies,
        IEventStore events,
        AgentState state,
        PinAttemptGuard pinGuard,
        SyncSignal syncSignal,
        TimeProvider time,
        IpcPipeOptions pipeOptions,
        ILoggerFactory loggerFactory)
    {
        _services = services;
        _policies = policies;
        _events = events;
        _state = state;
        _pinGuard = pinGuard;
        _syncSignal = syncSignal;
        _time = time;
        _logger = loggerFactory.CreateLogger<TrayHub>();
        // The hub passes itself as the message handler, so traffic from every connection comes
        // back into HandleAsync and OnDisconnected.
        _server = new IpcServer(this, loggerFactory.CreateLogger<IpcServer>(),
            pipeOptions.PipeFactory, pipeOptions.ClientValidator, "WelteTra.Agent.v1");
    }

    /// <summary>Khay vừa kết nối (hoặc kết nối lại) — để truyền lệnh khóa đang có hiệu lực.</summary>
    public event Action<IpcConnection>? TrayConnected;

    /// <summary>Có khay nào đã chào và còn gửi tin trong 15 giây gần đây?</summary>
    public bool HasActiveTray => _server.Connections.Any(c =>
        c.Hello is not null && DateTimeOffset.UtcNow - c.LastMessageAt < ActiveTrayWindow);

    /// <summary>
    /// Returns the cached report only if it was received within maxAge, otherwise null. For
    /// example, a report at 10:00:00 with maxAge 30s asked at 10:00:45 gives null. It also gives
    /// null before any report has arrived.
    /// </summary>
    public ActivityReportMessage? GetLatestReport(TimeSpan maxAge)
    {
        // Copying to a local means the age check and the returned report come from the same
        // snapshot even if a new report lands in between.
        var snap = _latest;
        return snap is not null && _time.GetUtcNow() - snap.At <= maxAge ? snap.Report : null;
    }

    public Task BroadcastAsync(IpcMessage message) => _server.BroadcastAsync(message);

    public async Task PushStatusAsync(CancellationToken ct = default)
    {
        // With no connections there is nobody to send to, so the status is not built at all.
        if (_server.Connections.Count == 0)
        {
            return;
        }
        var status = await BuildStatusAsync(ct);
        await _server.BroadcastAsync(new StatusMessage(status), ct);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The server is started but not awaited, so it runs alongside the timer loop; both stop on
        // stoppingToken.
        var serverTask = _server.RunAsync(stoppingToken);
        // The timer takes the injected TimeProvider, so the 15-second ticks follow the same clock
        // as the rest of the hub.
        using var timer = new PeriodicTimer(StatusPushInterval, _time);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // A failed push is logged and the loop keeps ticking; cancellation is excluded
                // from the filter so it ends the loop.
                try { await PushStatusAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Không gửi được tình trạng xuống app khay");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        // Awaiting the server task makes ExecuteAsync finish only after the server has stopped;
        // its cancellation is expected on shutdown and is swallowed.
        try
        {
            await serverTask;
        }
        catch (OperationCanceledException)
        {
        }
    }

    // ---- IIpcMessageHandler ----

    public async Task HandleAsync(IpcConnection connection, IpcMessage message, CancellationToken ct)
    {
        switch (message)
        {
            // Hello is stored before TrayConnected fires, so handlers see the connection as
            // greeted. Subscribers such as TrayScreenLocker then re-send an active lock, and only
            // after that is the status sent.
            case HelloMessage hello:
                connection.Hello = hello;
                _logger.LogInformation("App khay kết nối: phiên {Session}, user {User}, bản {Version}",
                    hello.SessionId, hello.UserName, hello.TrayVersion);
                TrayConnected?.Invoke(connection);
                await connection.TrySendAsync(new StatusMessage(await BuildStatusAsync(ct)), ct);
                break;

            case ActivityReportMessage report:
                // The timestamp is the hub's own receive time, which GetLatestReport uses to judge
                // freshness.
                _latest = new ReportSnapshot(report, _time.GetUtcNow());
                break;

            case StatusQueryRequest:
                await Reply(connection, message, new StatusMessage(await BuildStatusAsync(ct)), ct);
                break;

            case PairDeviceRequest pair:
                // Máy đã ghép thì không cho ghép lại từ tiến trình user —
                // muốn ghép lại, phụ huynh gỡ máy trên web trước.
                var pairing = _services.GetRequiredService<PairingService>();
                if (await pairing.IsPairedAsync(ct))
                {
                    await Reply(connection, message,
                        new ResultMessage(false, "Máy này đã ghép với tài khoản phụ huynh. Muốn ghép lại, phụ huynh gỡ máy trên web weltetra trước."), ct);
                    break;
                }
                // The result is replied first. On success, status is broadcast to all trays so
                // they show the new paired state.
                var (ok, error) = await pairing.PairAsync(pair.PairingCode, ct);
                await Reply(connection, message, new ResultMessage(ok, error), ct);
                if (ok)
                {
                    await PushStatusAsync(ct);
                }
                break;

            case ExtraTimeRequestMessage extra:
                await Reply(connection, message, await HandleExtraTimeAsync(extra, ct), ct);
                break;

            case PowerEventMessage pe:
                // Only "suspend" (recorded as "sleep") and "shutdown" are acted on; any other kind
                // is ignored.
                var stopping = pe.Kind switch { "suspend" => "sleep", "shutdown" => "shutdown", _ => null };
                if (stopping is null)
                {
                    break;
                }
                var now = _time.GetUtcNow();
                if (stopping == "shutdown")
                {
                    // Rào 5 phút trong GetStopReason chống khóa nhầm khi Shutdown bị hủy.
                    _state.MarkStopping(stopping, now);
                }
                // Sleep and shutdown both record an AgentStopping event with the reason. The flush
                // that follows uses its own 3-second timeout rather than ct, and it catches its
                // own errors.
                await _events.AddAsync(AgentEvent.Create(AgentEventTypes.AgentStopping, now,
                    new Dictionary<string, string> { ["reason"] = stopping }), ct);
                // Đẩy sự kiện lên trước khi Windows hạ xuống / tắt máy.
                await _services.GetRequiredService<EventFlusher>().FlushAsync(TimeSpan.FromSeconds(3));
                break;

            case VerifyPinRequest verify:
                await Reply(connection, message, await HandlePinAsync(verify, ct), ct);
                break;
        }
    }

    /// <summary>
    /// Only connections that sent a hello are logged, because only they carry a session id.
    /// </summary>
    public void OnDisconnected(IpcConnection connection)
    {
        if (connection.Hello is { } hello)
        {
            _logger.LogInformation("App khay ngắt kết nối (phiên {Session})", hello.SessionId);
        }
    }

    /// <summary>
    /// Steps run in this order: lockout check, no-PIN rule, verification, then recording the
    /// outcome. During a lockout no attempt is evaluated or counted. The minutes are rounded up, so
    /// 90 seconds left becomes 2 minutes.
    /// </summary>
    private async Task<ResultMessage> HandlePinAsync(VerifyPinRequest request, CancellationToken ct)
    {
        var remaining = _pinGuard.RemainingLockout;
        if (remaining > TimeSpan.Zero)
        {
            return new ResultMessage(false, $"Nhập sai nhiều lần. Thử lại sau {Math.Ceiling(remaining.TotalMinutes)} phút.");
        }

        var policy = _policies.Current;
        // A null or empty hash means the parent has not set a PIN.
        var noPinSet = string.IsNullOrEmpty(policy.ParentPinHash);

        // Chưa đặt PIN: mở khóa và thoát app không được cho qua — phải mở khóa trên web.
        if (noPinSet && request.Purpose is PinPurpose.UnlockNow or PinPurpose.ExitTray)
        {
            return new ResultMessage(false, "Phụ huynh chưa đặt mã PIN. Mở khóa trên web weltetra.");
        }

        // With no PIN set, any purpose other than UnlockNow and ExitTray, such as UninstallApp,
        // passes without a check. Because of the short-circuit, Verify only runs when the hash is
        // non-empty.
        var verified = noPinSet || ParentPin.Verify(request.Pin, policy.ParentPinHash!);
        var now = _time.GetUtcNow();
        // The purpose name is lowercased for the event details, for example UnlockNow becomes
        // "unlocknow".
        var details = new Dictionary<string, string> { ["purpose"] = request.Purpose.ToString().ToLowerInvariant() };

        if (!verified)
        {
            // The failure is reported to the guard, which drives the RemainingLockout checked at
            // the top.
            _pinGuard.RecordFailure();
            await _events.AddAsync(AgentEvent.Create(AgentEventTypes.PinFailed, now, details), ct);
            _syncSignal.Request(); // đẩy pin_failed lên web ngay
            return new ResultMessage(false, "Mã PIN không đúng.");
        }

        // A success is reported to the guard as well, before the purpose-specific action.
        _pinGuard.RecordSuccess();
        switch (request.Purpose)
        {
            case PinPurpose.UnlockNow:
                // The policy version is stored before unlocking, recording which policy the local
                // PIN unlock was granted under.
                _state.LocalUnlockPolicyVersion = policy.Version;
                _services.GetRequiredService<ISessionLocker>().Unlock();
                await _events.AddAsync(AgentEvent.Create(AgentEventTypes.DeviceUnlocked, now,
                    new Dictionary<string, string> { ["by"] = "parent_pin" }), ct);
                break;
            case PinPurpose.UninstallApp:
                await _events.AddAsync(AgentEvent.Create(AgentEventTypes.UninstallConfirmed, now), ct);
                break;
            case PinPurpose.ExitTray:
                await _events.AddAsync(AgentEvent.Create(AgentEventTypes.TrayExited, now), ct);
                break;
        }
        // A single sync request covers whichever success event was just added.
        _syncSignal.Request();
        // Success still carries a warning text when no PIN is set.
        return new ResultMessage(true, noPinSet ? "Chưa đặt mã PIN phụ huynh trên web — nên đặt để bảo vệ máy." : null);
    }

    private Task<AgentStatus> BuildStatusAsync(CancellationToken ct) =>
        _services.GetRequiredService<StatusBuilder>().BuildAsync(ct);

    /// <summary>
    /// The response is copied with the request's RequestId, so the tray can match the reply to its
    /// request.
    /// </summary>
    private static Task Reply(IpcConnection connection, IpcMessage request, IpcMessage response, CancellationToken ct)
    {
        return connection.TrySendAsync(response with { RequestId = request.RequestId }, ct);
    }

    /// <summary>
    /// Pairs a report with the time the hub received it.
    /// </summary>
    private sealed record ReportSnapshot(ActivityReportMessage Report, DateTimeOffset At);
}
