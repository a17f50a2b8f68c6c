/*
 * Tracks the lock state (flag, message, time locked) under a gate and mirrors it to trays through
 * hub broadcasts. The constructor subscribes to TrayConnected so that a tray which connects while
 * locked receives the current lock message. Each Lock call also checks whether a hard lock is due:
 * if no tray is active after the configured delay, the injected delegate is invoked, at most once
 * a minute. That check runs only inside Lock, so repeated hard locks depend on Lock being called
 * again.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Configuration;
using WelteTra.Agent.Ipc;

namespace WelteTra.Agent.Service.Tray;

/// <summary>
/// Khóa màn hình = phủ toàn màn hình ở phiên con qua khay. Session 0 không phủ phiên con
/// được, nên nếu khay không hiện diện thì khóa cứng phiên Windows.
/// </summary>
public sealed class TrayScreenLocker : ISessionLocker
{
    /// <summary>
    /// Minimum gap between two hard-lock calls.
    /// </summary>
    private static readonly TimeSpan HardLockRepeat = TimeSpan.FromMinutes(1);

    private readonly TrayHub _hub;
    /// <summary>
    /// When null, the hard-lock fallback is disabled entirely.
    /// </summary>
    private readonly Func<bool>? _hardLock;
    private readonly TimeProvider _time;
    private readonly TimeSpan _hardLockAfter;
    private readonly ILogger<TrayScreenLocker> _logger;

    private readonly Lock _gate = new();
    private bool _locked;
    private string? _message;
    private DateTimeOffset _lockedAt;
    /// <summary>
    /// Starting at MinValue means the repeat rule never blocks the first hard lock.
    /// </summary>
    private DateTimeOffset _lastHardLock = DateTimeOffset.MinValue;

    public TrayScreenLocker(
        TrayHub hub,
        Func<bool>? hardLock,
        TimeProvider time,
        IOptions<AgentOptions> options,
        ILogger<TrayScreenLocker> logger)
    {
        _hub = hub;
        _hardLock = hardLock;
        _time = time;
        _hardLockAfter = TimeSpan.FromSeconds(options.Value.HardLockAfterSeconds);
        _logger = logger;

        // The subscription is made in the constructor, so lock re-sends start as soon as the
        // locker exists.
        _hub.TrayConnected += OnTrayConnected;
    }

    public bool IsLocked
    {
        get { lock (_gate) { return _locked; } }
    }

    public void Lock(string message)
    {
        bool changed;
        lock (_gate)
        {
            // Repeating Lock with the same message neither rebroadcasts nor moves the lock time,
            // but it still runs the hard-lock check.
            changed = !_locked || _message != message;
            // The lock time is set only on the unlocked-to-locked transition, so the hard-lock
            // delay counts from the first Lock.
            if (!_locked)
            {
                _lockedAt = _time.GetUtcNow();
            }
            _locked = true;
            _message = message;
        }
        if (changed)
        {
            _logger.LogInformation("Khóa máy theo yêu cầu phụ huynh");
            _hub.BroadcastAsync(new LockScreenMessage(message));
        }
        EnforceHardLockIfTrayMissing();
    }

    public void Unlock()
    {
        lock (_gate)
        {
            // Unlocking when already unlocked sends nothing.
            if (!_locked)
            {
                return;
            }
            _locked = false;
            _message = null;
        }
        _logger.LogInformation("Mở khóa máy");
        _hub.BroadcastAsync(new UnlockScreenMessage());
    }

    /// <summary>
    /// Đang khóa mà sau một lúc không có khay nào phản hồi → khóa cứng phiên Windows,
    /// lặp lại tối đa mỗi phút một lần.
    /// </summary>
    private void EnforceHardLockIfTrayMissing()
    {
        if (_hardLock is null || _hub.HasActiveTray)
        {
            return;
        }
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // Example with HardLockAfterSeconds = 30 and locked at 10:00:00: a call at 10:00:20 is
            // too early, a call at 10:00:40 hard-locks, and the next one cannot happen before
            // 10:01:40.
            if (!_locked || now - _lockedAt < _hardLockAfter || now - _lastHardLock < HardLockRepeat)
            {
                return;
            }
            // The stamp is written inside the gate, so two concurrent callers cannot both pass the
            // repeat check.
            _lastHardLock = now;
        }
        _logger.LogWarning("App khay không phản hồi khi đang khóa → khóa cứng phiên Windows");
        _hardLock();
    }

    private void OnTrayConnected(IpcConnection connection)
    {
        string? message;
        lock (_gate)
        {
            if (!_locked)
            {
                return;
            }
            // The message is read under the gate and sent after the gate is released.
            message = _message;
        }
        _ = connection.TrySendAsync(new LockScreenMessage(message));
    }
}
