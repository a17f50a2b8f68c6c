namespace WelteTra.Agent.Core.Policies;

/// <summary>The one answer a tick's enforcement needs for the foreground.</summary>
public enum PolicyAction
{
    Allow,

    /// <summary>Can't decide (no policy, unknown app) — the caller's last state stands.</summary>
    NoChange,

    /// <summary>
    /// Actions from Warn onward restrict the foreground; Allow and NoChange leave it running, but
    /// NoChange keeps whatever state the caller already applied.
    /// </summary>
    Warn,
    ShowLockScreen,
    BlockGameSchedule,
    BlockApp,
    TerminateProcess,
    DenyUnknownContent,
}

/// <summary>Why — for logging and the lock screen, not re-derived downstream.</summary>
public enum DecisionReason
{
    None,
    NoPolicy,
    Unknown,

    LockCommand,
    GameBlocked,
    BrowserGameBlocked,
    GameScheduleBlocked,
    GameTimeExhausted,
    NoBrowsing,
    KnownApp,

    /// <summary>007-effective mode: the process or URL is not on the focus allowlist.</summary>
    NotInFocusAllowlist,

    /// <summary>
    /// Focus-mode browsing re-check result — own reason (not the coarse
    /// <see cref="NotInFocusAllowlist"/>) so the dashboard alert can tell
    /// "browsed somewhere else" apart.
    /// </summary>
    FocusBrowsing,
}

/// <summary>Return value of <see cref="PolicyResolver.Resolve"/>.</summary>
public sealed record PolicyDecision(
    PolicyAction Action,
    DecisionReason Reason,
    TimeSpan? Remaining = null)
{
    /// <summary>
    /// Shared instance with no remaining time; records compare by value, so it equals any freshly
    /// built Allow with reason None.
    /// </summary>
    public static PolicyDecision Allow { get; } = new(PolicyAction.Allow, DecisionReason.None);
}
