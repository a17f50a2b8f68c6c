using WelteTra.Agent.Core.Activity;

namespace WelteTra.Agent.Infrastructure.Api;

internal sealed record SessionDto(
    Guid Id,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    string ProcessName,
    string WindowTitle,
    string Domain,
    AppCategory Category);

/// <summary>
/// Wrapping the list makes the upload body a JSON object with an Events array rather than a bare
/// array.
/// </summary>
internal sealed record UploadEventsDto(IReadOnlyList<EventDto> Events);

internal sealed record EventDto(
    Guid Id,
    string Type,
    DateTimeOffset OccurredAt,
    IReadOnlyDictionary<string, string> Data);

/// <summary>
/// Periodic status report carrying the agent's policy version and lock and enforcement state.
/// </summary>
internal sealed record HeartbeatDto(
    string AgentVersion,
    long UptimeSeconds,
    DateTimeOffset SentAt,
    int PolicyVersion,
    bool TrayConnected,
    bool EnforcementEnabled,
    bool Locked);

/// <summary>
/// Reason is nullable, so a request may carry only the minute count.
/// </summary>
internal sealed record ExtraTimeRequestDto(int Minutes, string? Reason);

internal sealed record ExtraTimeResponseDto(string Id, string Status);
