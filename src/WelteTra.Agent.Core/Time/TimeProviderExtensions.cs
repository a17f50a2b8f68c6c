namespace WelteTra.Agent.Core.Time;

public static class TimeProviderExtensions
{
    /// <summary>Midnight today in the provider's local time zone.</summary>
    public static DateTimeOffset StartOfLocalDay(this TimeProvider time)
    {
        var midnight = time.GetLocalNow().Date;
        return new DateTimeOffset(midnight, time.LocalTimeZone.GetUtcOffset(midnight));
    }
}
