namespace WelteTra.Agent.Core.Abstractions;

/// <summary>What pairing sends: the code the parent issued and the name this device is offered under.</summary>
public sealed record PairingRequest(string Code, string DeviceName);

/// <summary>The credentials a successful pairing returns.</summary>
public sealed record PairingResult(string DeviceToken, Guid DeviceId, string? ChildName);

/// <summary>The periodic status report; the API client adds the agent version and uptime.</summary>
public sealed record Heartbeat(
    DateTimeOffset SentAt,
    int PolicyVersion,
    bool TrayConnected,
    bool EnforcementEnabled,
    bool Locked);
