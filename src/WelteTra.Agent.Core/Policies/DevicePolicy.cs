namespace WelteTra.Agent.Core.Policies;

/// <summary>
/// One device's policy, parsed from the server's policy response.
/// It is the single thing the enforcer and the lock screen read.
///
/// Every optional knob uses "absent = unlimited" (DailyGameMinutes)
/// or "absent = off" (the flag rules) so an old server that doesn't
/// emit a field yields the least-restrictive — i.e. parent-friendly —
/// behaviour. Missing fields never lock a device down.
/// </summary>
public sealed record DevicePolicy
{
    /// <summary>Policy version.</summary>
    public int Version { get; init; }

    /// <summary>
    /// Allowed game minutes per day. null = unlimited (the info is
    /// absent). A decoded value of exactly 0 is taken literally as
    /// "no gaming", NOT unlimited.
    /// </summary>
    public int? DailyGameMinutes { get; init; }

    /// <summary>Recurring daily windows during which games are blocked outright.</summary>
    public IReadOnlyList<TimeWindow> BlockedGameSchedules { get; init; } = [];

    /// <summary>Process names to terminate (e.g. "chrome", "msedge").</summary>
    public IReadOnlyList<string> BlockedProcesses { get; init; } = [];

    /// <summary>Domains to block at the OS layer (network interception).</summary>
    public IReadOnlyList<string> BlockedDomains { get; init; } = [];

    /// <summary>Browser "private/incognito" mode is a known bypass vector.</summary>
    public bool DisablePrivateBrowsing { get; init; }

    /// <summary>Parent pressed Lock: apply every restriction right now.</summary>
    public bool LockNow { get; init; }

    /// <summary>Message broadcast with the lock command, if any.</summary>
    public string? LockMessage { get; init; }

    /// <summary>Parent's manual study-only override.</summary>
    public bool StudyOnlyMode { get; init; }

    /// <summary>Recurring daily windows during which study-only mode applies.</summary>
    public IReadOnlyList<TimeWindow> StudyOnlySchedules { get; init; } = [];

    /// <summary>Domains allowed while study-only mode is active.</summary>
    public IReadOnlyList<string> AllowedDomains { get; init; } = [];

    /// <summary>
    /// Study-only mode being active NOW iff the manual override is on OR
    /// the local clock falls inside any scheduled window.
    /// </summary>
    public bool IsStudyOnlyActive(DateTime localNow) =>
        StudyOnlyMode ||
        StudyOnlySchedules.Any(w => w.Contains(localNow));

    /// <summary>Parent's extra game minutes granted today, beyond the base allowance.</summary>
    public int BonusGameMinutesToday { get; init; }

    /// <summary>Parent's rule: gaming allowed only if the daily study goal is met.</summary>
    public bool GameRequiresStudy { get; init; }

    /// <summary>Server's evaluation of the daily study goal (informational on the client).</summary>
    public bool StudyGoalMetToday { get; init; }

    /// <summary>Study goal progress, e.g. "45/60 min" — shown locked, never a unit the parent must convert.</summary>
    public string? StudyGoalProgress { get; init; }

    /// <summary>
    /// Study-focus refinement of study-only mode — only while study-only mode is
    /// already active: whitelisted exam URLs only at the network layer
    /// and non-exam pages locked while exam content is visible
    /// (see FocusTracker). Defaults off so old servers and old agents
    /// keep today's study-only mode.
    /// </summary>
    public bool FocusModeActive { get; init; }

    /// <summary>URL patterns allowed in focus mode; defaults to <see cref="DefaultFocusUrlPatterns"/>.</summary>
    public IReadOnlyList<string> FocusUrlPatterns { get; init; } = DefaultFocusUrlPatterns;

    /// <summary>
    /// Whitelisted process names for study-only and focus mode (only displayed
    /// or already-running ones; never a launch mechanism). null (absent)
    /// falls back to DefaultFocusAllowedProcesses; an explicit empty
    /// list means "nothing on this device is allowed".
    /// </summary>
    public IReadOnlyList<string>? FocusAllowedProcesses { get; init; }

    /// <summary>
    /// SaaS-gated parent PIN: lowercase hex SHA-256 of the PIN, never the
    /// PIN itself, checked by <see cref="Security.ParentPin"/>. Absent = the
    /// gate is off on this account, so a server that doesn't ship it
    /// behaves exactly as before this feature.
    /// </summary>
    public string? ParentPinHash { get; init; }

    /// <summary>
    /// Parent "Resource allowance": game titles beyond the built-in list.
    /// The parent can only ADD here, never remove a built-in.
    /// </summary>
    public IReadOnlyList<string> ExtraGames { get; init; } = [];

    /// <summary>Parent "Apps used for studying", additions only — see ExtraGames.</summary>
    public IReadOnlyList<string> ExtraStudyApps { get; init; } = [];

    /// <summary>Parent "Sites used for studying", additions only — see ExtraGames.</summary>
    public IReadOnlyList<string> ExtraStudyDomains { get; init; } = [];

    /// <summary>
    /// The app list focus-mode enforcement should actually read for THIS
    /// policy — the parent-configured <see cref="FocusAllowedProcesses"/>
    /// when set, falling back to <see cref="DefaultFocusAllowedProcesses"/>
    /// when the parent left it absent.
    /// </summary>
    public IReadOnlyList<string> EffectiveFocusAllowedProcesses => FocusAllowedProcesses ?? DefaultFocusAllowedProcesses;

    /// <summary>
    /// Today's total game allowance (base plus bonus, never negative) if
    /// the parent set one. null means "absent" which (per "absent =
    /// unlimited") callers should treat as no cap.
    /// </summary>
    public TimeSpan? GameAllowanceToday =>
        DailyGameMinutes is { } m
            ? TimeSpan.FromMinutes(Math.Max(0, m + BonusGameMinutesToday))
            : null;

    /// <summary>
    /// The URL-pattern whitelist applied in focus mode. Kept in one
    /// place until the SaaS exam list exists as a decoded policy field.
    /// </summary>
    public static IReadOnlyList<string> DefaultFocusUrlPatterns { get; } =
        ["weltetra.vn/exam*", "weltetra.vn/contest*"];

    /// <summary>
    /// Process whitelist for study-only and focus mode: displayed or
    /// already-running only, never a launch mechanism.
    /// </summary>
    public static IReadOnlyList<string> DefaultFocusAllowedProcesses { get; } =
        [
            "devcpp",
            "codeblocks",
            "code",
            "notepad++",
            "notepad",
            "sublime_text",
            "geany",
            "python",
            "pythonw",
            "idle",
            "pycharm64",
            "thonny",
            "calc",
            "calculatorapp",
            "winword",
            "excel",
            "powerpnt",
            "acrord32",
            "acrobat",
            "sumatrapdf",
        ];

    /// <summary>No windows, no limits, no flags: the fallback policy when
    /// no policy has arrived yet (offline-first). Fails open
    /// toward the parent.</summary>
    public static DevicePolicy Unrestricted { get; } = new();
}
