namespace WelteTra.Agent.Core.Configuration;

/// <summary>
/// Static configuration, bound from the "Agent" section of appsettings.json.
/// Runtime policy is NOT here — that arrives from the server.
/// </summary>
public sealed class AgentOptions
{
    /// <summary>
    /// Must match the configuration section name used when binding these options.
    /// </summary>
    public const string SectionName = "Agent";

    /// <summary>Base URL of the backend.</summary>
    public string ApiBaseUrl { get; set; } = "https://backend.example/";

    /// <summary>
    /// IANA time zone the device operates in, for policy evaluation.
    /// "Giờ học chỉ học" is judged on the student's clock — never the
    /// server's, never UTC.
    /// </summary>
    public string TimeZoneId { get; set; } = "Asia/Ho_Chi_Minh";

    /// <summary>Human-readable name shown to the parent (e.g. "PC phòng khách").</summary>
    public string? DeviceName { get; set; }

    /// <summary>How often the foreground window is sampled.</summary>
    public int SampleIntervalSeconds { get; set; } = 5;
    /// <summary>
    /// Zero or negative seconds produce a zero or negative interval here; no clamping is applied.
    /// </summary>
    public TimeSpan SampleInterval => TimeSpan.FromSeconds(SampleIntervalSeconds);

    /// <summary>No input (keyboard/mouse) for this long → the user is considered AFK.</summary>
    public int IdleThresholdSeconds { get; set; } = 120;
    public TimeSpan IdleThreshold => TimeSpan.FromSeconds(IdleThresholdSeconds);

    /// <summary>Cap on a session's length from its start.</summary>
    public int MaxSessionMinutes { get; set; } = 5;
    public TimeSpan MaxSessionLength => TimeSpan.FromMinutes(MaxSessionMinutes);

    /// <summary>How often sessions + heartbeat are pushed to the server.</summary>
    public int SyncIntervalSeconds { get; set; } = 60;
    public TimeSpan SyncInterval => TimeSpan.FromSeconds(SyncIntervalSeconds);

    /// <summary>How often new policy is pulled, independent of the status push.</summary>
    public int PolicyPollSeconds { get; set; } = 10;
    /// <summary>
    /// Clamped between 3 seconds and the sync interval, so 1 gives 3 and 120 with a 60-second sync
    /// gives 60. If SyncIntervalSeconds is below 3, Math.Clamp throws because its minimum exceeds
    /// its maximum.
    /// </summary>
    public TimeSpan PolicyPollInterval =>
        TimeSpan.FromSeconds(Math.Clamp(PolicyPollSeconds, 3, SyncIntervalSeconds));

    /// <summary>How many days locally kept data is retained.</summary>
    public int RetentionDays { get; set; } = 30;

    /// <summary>Whether window titles are uploaded with activity sessions.</summary>
    public bool UploadWindowTitles { get; set; } = true;

    /// <summary>How often processes are enforced against the current policy.</summary>
    public int EnforcementIntervalSeconds { get; set; } = 3;
    public TimeSpan EnforcementInterval => TimeSpan.FromSeconds(EnforcementIntervalSeconds);

    /// <summary>Whether the additional enforcement layer is switched on.</summary>
    public bool EnforcementEnabled { get; set; }

    /// <summary>
    /// When enabled, the agent downloads and applies new builds itself.
    /// OFF by default.
    /// </summary>
    public bool AutoUpdateEnabled { get; set; }

    /// <summary>How often the update feed is checked while enabled, in hours.</summary>
    public int UpdateCheckHours { get; set; } = 6;

    /// <summary>Keep the hosts-file blocking layer.</summary>
    public bool UseHostsFile { get; set; } = true;

    /// <summary>How long focus mode stays in effect after it was last triggered.</summary>
    public int FocusStickyMinutes { get; set; } = 10;

    /// <summary>Seconds after which repeated gentle closes escalate to a hard lock.</summary>
    public int HardLockAfterSeconds { get; set; } = 15;

    /// <summary>
    /// Path to the tray companion executable. Relative paths resolve against
    /// the agent's own directory.
    /// </summary>
    public string TrayExecutablePath { get; set; } =
        Path.Combine("..", "tray", "WelteTra.Agent.Tray.exe");

    /// <summary>
    /// Where the agent keeps its local data. Leave null to derive the default:
    /// ProgramData\WelteTraAgent on Windows, the local application data folder
    /// elsewhere.
    /// </summary>
    public string? DataDirectory { get; set; }

    /// <summary>
    /// Uses the configured directory when set, otherwise the shared platform default below.
    /// </summary>
    public string ResolveDataDirectory() => ResolveDataDirectory(DataDirectory);

    /// <summary>
    /// Same fallback, shared with the stores so an unset Agent:DataDirectory
    /// resolves to the same place for every component.
    /// </summary>
    public static string ResolveDataDirectory(string? configured)
    {
        // Whitespace-only counts as unset, so a blank setting falls back to the default instead of
        // becoming a relative path.
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;

        // CommonApplicationData on Windows is machine-wide, so every user account on the device
        // resolves to the same folder.
        var root = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "WelteTraAgent");
    }

    /// <summary>The name this device is offered under when pairing: DeviceName when set, else the machine name.</summary>
    public string ResolveDeviceCandidate() =>
        string.IsNullOrWhiteSpace(DeviceName) ? Environment.MachineName : DeviceName.Trim();

    public string ResolveTrayPath()
    {
        // Resolved against the executable's base directory, not the current working directory,
        // which can differ when running as a service.
        if (!Path.IsPathRooted(TrayExecutablePath))
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, TrayExecutablePath));
        return TrayExecutablePath;
    }
}
