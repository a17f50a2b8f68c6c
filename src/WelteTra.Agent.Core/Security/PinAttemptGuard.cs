namespace WelteTra.Agent.Core.Security;

/// <summary>After MaxFailures wrong parent PINs in a row, further tries are refused for LockoutDuration.</summary>
public sealed class PinAttemptGuard
{
    public const int MaxFailures = 5;

    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);

    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    private int _failures;
    private DateTimeOffset _lockedUntil = DateTimeOffset.MinValue;

    public PinAttemptGuard(TimeProvider time)
    {
        _time = time;
    }

    public TimeSpan RemainingLockout
    {
        get
        {
            lock (_gate)
            {
                var left = _lockedUntil - _time.GetUtcNow();
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }
    }

    public void RecordFailure()
    {
        lock (_gate)
        {
            if (++_failures < MaxFailures)
                return;
            _failures = 0;
            _lockedUntil = _time.GetUtcNow() + LockoutDuration;
        }
    }

    public void RecordSuccess()
    {
        lock (_gate) { _failures = 0; }
    }
}
