using WelteTra.Agent.Core.Activity;
using WelteTra.Agent.Core.Events;
using WelteTra.Agent.Core.Policies;

namespace WelteTra.Agent.Core.Abstractions;

/// <summary>
/// Which kind of user-visible notification to raise. Implementations decide how (and whether) to surface
/// each.
/// </summary>
public enum NotificationKind
{
    Info = 0,

    Warning = 1,

    Blocked = 2,
}

/// <summary>
/// Names of the secrets the agent persists (via <see cref="ISecretStore"/>).
/// </summary>
public static class SecretKeys
{
    public const string DeviceToken = "device_token";

    public const string DeviceId = "device_id";

    public const string ChildName = "child_name";
}

/// <summary>
/// Persistence for activity sessions; rows stay unsynced until MarkSyncedAsync is called with their
/// ids, so an upload failure leaves them eligible for the next GetUnsyncedAsync.
/// </summary>
public interface IActivityStore
{
    Task InitializeAsync(CancellationToken ct = default);

    Task SaveAsync(ActivitySession session, CancellationToken ct = default);

    /// <summary>
    /// Returns at most max sessions, so callers upload in batches and loop until the list comes
    /// back empty.
    /// </summary>
    Task<IReadOnlyList<ActivitySession>> GetUnsyncedAsync(int max, CancellationToken ct = default);

    Task MarkSyncedAsync(IEnumerable<Guid> ids, DateTimeOffset syncedAt, CancellationToken ct = default);

    Task<TimeSpan> GetUsageAsync(AppCategory category, DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default);

    /// <summary>Deletes activity rows that have already been synced and ended before the given cutoff
    /// (never touches unsynced rows). Returns the number of rows removed.</summary>
    Task<int> PurgeSyncedOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct = default);
}

/// <summary>
/// Same unsynced/synced cycle as IActivityStore, applied to AgentEvent rows.
/// </summary>
public interface IEventStore
{
    Task AddAsync(AgentEvent agentEvent, CancellationToken ct = default);

    Task<IReadOnlyList<AgentEvent>> GetUnsyncedEventsAsync(int max, CancellationToken ct = default);

    Task MarkEventsSyncedAsync(IEnumerable<Guid> ids, DateTimeOffset syncedAt, CancellationToken ct = default);
}

/// <summary>
/// Current is read synchronously, so it must always return a usable policy, even before any
/// UpdateAsync.
/// </summary>
public interface IPolicyStore
{
    DevicePolicy Current
    {
        get;
    }

    Task UpdateAsync(DevicePolicy policy, CancellationToken ct = default);
}

public interface ISecretStore
{
    /// <summary>
    /// Returns null when no value is stored under the key; keys come from SecretKeys.
    /// </summary>
    Task<string?> GetAsync(string key, CancellationToken ct = default);

    /// <summary>
    /// The key strings in SecretKeys name persisted entries, so renaming one orphans values already
    /// stored under the old name.
    /// </summary>
    Task SetAsync(string key, string value, CancellationToken ct = default);

    Task DeleteAsync(string key, CancellationToken ct = default);
}

/// <summary>Thrown when the device token/secret was rejected by the server.</summary>
public sealed class DeviceUnauthorizedException : Exception
{
    public DeviceUnauthorizedException(string message)
        : base(message)
    {
    }
}

/// <summary>Thrown when the device was unpaired (revoked) on the server.</summary>
public sealed class DeviceRevokedException : Exception
{
    public DeviceRevokedException(string message)
        : base(message)
    {
    }
}

/// <summary>Outcome of an extra-time request.</summary>
public sealed record ExtraTimeRequestResult(string RequestId, string Status);

/// <summary>A pending update for the agent, as reported by the update endpoint. DownloadUrl points at the installer; Sha256 is the digest the installer must match. Notes is an optional human-readable changelog.</summary>
public sealed record UpdateInfo(string Version, Uri DownloadUrl, string Sha256, bool Mandatory, string? Notes);

/// <summary>The web filter to apply: blocked domains, whether private browsing is disabled, and an optional allowlist.</summary>
/// <param name="BlockedDomains">Domains to block.</param>
/// <param name="DisablePrivateBrowsing">Whether private browsing is disabled.</param>
/// <param name="AllowOnlyDomains">Optional allowlist; null when there is none.</param>
public sealed record WebFilterSettings(
    IReadOnlyList<string> BlockedDomains,
    bool DisablePrivateBrowsing,
    IReadOnlyList<string>? AllowOnlyDomains = null)
{
    /// <summary>Empty/allow-all: nothing to block and no allowlist.</summary>
    public static WebFilterSettings None { get; } = new(Array.Empty<string>(), false, null);
}

public interface IIdleTimeProvider
{
    /// <summary>
    /// Time since the last user input, used to tell active use from an unattended session.
    /// </summary>
    TimeSpan GetIdleTime();
}

public interface IForegroundAppProvider
{
    ForegroundApp? GetForegroundApp();
}

public interface IProcessController
{
    IReadOnlyList<RunningProcess> GetRunningProcesses();

    /// <summary>
    /// Returns false instead of throwing when the process could not be terminated.
    /// </summary>
    bool TryTerminate(int processId);
}

/// <param name="ExecutablePath">Full path of the process's main module, or null if it can't be determined.</param>
public sealed record RunningProcess(int ProcessId, string ProcessName, int SessionId, string? ExecutablePath = null);

public interface IUserNotifier
{
    void Notify(string title, string message, NotificationKind kind = NotificationKind.Info);
}

public interface IInstallerRunner
{
    /// <summary>
    /// Returns whether the installer process was started; UpdateInfo.Sha256 is the digest it must
    /// match before launch.
    /// </summary>
    bool Launch(string installerPath);
}

public interface ISessionLocker
{
    bool IsLocked
    {
        get;
    }

    void Lock(string message);

    void Unlock();
}

public interface ITrayLauncher
{
    /// <summary>
    /// Returns whether the tray process is running after the call; a restart attempt is reported as
    /// TrayRestarted.
    /// </summary>
    bool EnsureRunning();
}

public interface IOnthiApiClient
{
    Task<PairingResult> PairAsync(PairingRequest request, CancellationToken ct = default);

    Task UploadSessionsAsync(IReadOnlyList<ActivitySession> sessions, CancellationToken ct = default);

    Task UploadEventsAsync(IReadOnlyList<AgentEvent> events, CancellationToken ct = default);

    /// <summary>
    /// knownVersion is the version of the policy already held, sent with the request.
    /// </summary>
    Task<DevicePolicy> GetPolicyAsync(int knownVersion, CancellationToken ct = default);

    Task SendHeartbeatAsync(Heartbeat heartbeat, CancellationToken ct = default);

    /// <summary>
    /// Status is returned as a string from the server, not an enum.
    /// </summary>
    Task<ExtraTimeRequestResult> RequestExtraTimeAsync(int minutes, string reason, CancellationToken ct = default);

    /// <summary>Asks the server whether there's an update newer than <paramref name="currentVersion"/> for the given <paramref name="architecture"/>; null when there isn't one.</summary>
    Task<UpdateInfo?> CheckForUpdateAsync(string currentVersion, string architecture, CancellationToken ct = default);
}

public interface IWebFilter
{
    /// <summary>Applies the given web filter to the platform.</summary>
    Task ApplyAsync(WebFilterSettings settings, CancellationToken ct = default);
}
