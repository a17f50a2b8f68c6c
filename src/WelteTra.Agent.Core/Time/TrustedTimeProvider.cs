namespace WelteTra.Agent.Core.Time;

/// <summary>
/// The agent's clock: the device clock corrected by the offset last seen in the server's Date
/// header, so a child moving the device clock does not move the agent's day. LocalTimeZone is the
/// configured zone.
/// </summary>
public sealed class TrustedTimeProvider : TimeProvider
{
    private readonly TimeProvider _device;
    private TimeZoneInfo _zone = TimeZoneInfo.Local;
    private long _offsetTicks;

    public TrustedTimeProvider(TimeProvider? device = null)
    {
        _device = device ?? System;
    }

    public override TimeZoneInfo LocalTimeZone => _zone;

    /// <summary>How far the device clock is ahead of the server's (negative when behind).</summary>
    public TimeSpan DeviceClockOffset => -TimeSpan.FromTicks(Interlocked.Read(ref _offsetTicks));

    public override DateTimeOffset GetUtcNow() => _device.GetUtcNow().AddTicks(Interlocked.Read(ref _offsetTicks));

    public override long GetTimestamp() => _device.GetTimestamp();

    public override long TimestampFrequency => _device.TimestampFrequency;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
        _device.CreateTimer(callback, state, dueTime, period);

    public bool TrySetTimeZone(string id)
    {
        try
        {
            _zone = TimeZoneInfo.FindSystemTimeZoneById(id);
            return true;
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return false;
        }
    }

    public void Synchronize(DateTimeOffset serverDate) =>
        Interlocked.Exchange(ref _offsetTicks, (serverDate - _device.GetUtcNow()).Ticks);
}
