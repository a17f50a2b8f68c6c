namespace WelteTra.Agent.Core.Activity;

/// <summary>
/// A contiguous period during which one app had (or seemed to have) attention.
/// </summary>
public sealed record ActivitySession(
    Guid Id,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    string ProcessName,
    string? WindowTitle,
    AppCategory Category,
    string? Domain = null)
{
    /// <summary>
    /// Negative if EndedAt precedes StartedAt; the record does not enforce ordering.
    /// </summary>
    public TimeSpan Duration => EndedAt - StartedAt;
}
