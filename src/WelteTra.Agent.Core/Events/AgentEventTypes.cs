namespace WelteTra.Agent.Core.Events;

/// <summary>
/// Well-known <see cref="AgentEvent.Type"/> strings the agent emits. Kept as constants (not an enum) so
/// the vocabulary can grow without a client change.
/// </summary>
public static class AgentEventTypes
{
    /// <summary>
    /// Values are sent to the server as-is; changing a string breaks matching of events already
    /// stored or uploaded.
    /// </summary>
    public const string AgentStarted = "agent_started";

    public const string AppBlocked = "app_blocked";

    public const string ClockTampered = "clock_tampered";

    public const string PinFailed = "pin_failed";

    public const string TrayExited = "tray_exited";

    /// <summary>A restart of the tray was attempted.</summary>
    public const string TrayRestarted = "tray_restarted";

    public const string UninstallConfirmed = "uninstall_confirmed";

    /// <summary>The device was locked.</summary>
    public const string DeviceLocked = "device_locked";

    /// <summary>The device was unlocked.</summary>
    public const string DeviceUnlocked = "device_unlocked";

    /// <summary>Focus Mode was started.</summary>
    public const string FocusModeStarted = "focus_mode_started";

    /// <summary>The agent downloaded an update and is about to install it.</summary>
    public const string UpdateInstalling = "update_installing";

    /// <summary>The agent is shutting down.</summary>
    public const string AgentStopping = "agent_stopping";
}
