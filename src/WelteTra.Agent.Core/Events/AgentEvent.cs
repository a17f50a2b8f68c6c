namespace WelteTra.Agent.Core.Events;

/// <summary>
/// Something notable that happened on the device and should be reported to the
/// server — a lock screen shown, a tamper attempt, an update applied.
/// Deliberately free-form (type + data) so new event kinds never need a schema
/// change on either side.
/// </summary>
public sealed record AgentEvent(
    Guid Id,
    string Type,
    DateTimeOffset OccurredAt,
    IReadOnlyDictionary<string, string>? Data = null)
{
    /// <summary>
    /// Each call draws a fresh Guid, so creating the same occurrence twice gives two distinct
    /// events.
    /// </summary>
    public static AgentEvent Create(string type, DateTimeOffset at,
        IReadOnlyDictionary<string, string>? data = null) =>
        new(Guid.NewGuid(), type, at, data);
}
