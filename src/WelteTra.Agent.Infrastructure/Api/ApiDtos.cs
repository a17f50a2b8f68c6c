namespace WelteTra.Agent.Infrastructure.Api;

/// <summary>
/// Field names bind through ApiJson's snake_case policy, so Sha256 is read from "sha256" and
/// Mandatory from "mandatory".
/// </summary>
internal sealed record UpdateResponseDto(string Version, string Url, string Sha256, bool Mandatory, string Notes);

// Wire DTOs mirror the API contract 1:1 (snake_case).
internal sealed record PolicyDto(
    int Version,
    int? DailyGameMinutes,
    int BonusGameMinutesToday,
    IReadOnlyList<TimeWindowDto> BlockedGameSchedules,
    IReadOnlyList<string> BlockedProcesses,
    IReadOnlyList<string> BlockedDomains,
    bool DisablePrivateBrowsing,
    bool LockNow,
    string? LockMessage,
    bool GameRequiresStudy,
    bool StudyGoalMetToday,
    string? StudyGoalProgress,
    bool FocusModeActive,
    IReadOnlyList<string> FocusUrlPatterns,
    IReadOnlyList<string> FocusAllowedProcesses,
    string? ParentPinHash,
    // "Thêm ứng dụng": admin-managed games and other learning apps/domains.
    IReadOnlyList<string>? ExtraGames,
    IReadOnlyList<string>? ExtraStudyApps,
    IReadOnlyList<string>? ExtraStudyDomains,
    // Chế độ "chỉ app học": study-only mode and its schedules.
    bool StudyOnlyMode = false,
    IReadOnlyList<TimeWindowDto>? StudyOnlySchedules = null,
    // Defaults keep older API responses deserializable.
    IReadOnlyList<string>? AllowedDomains = null);

/// <summary>
/// Start and End stay raw strings, so their format is never checked during deserialization. Days
/// parse as snake_case names or integers through the shared enum converter.
/// </summary>
internal sealed record TimeWindowDto(
    IReadOnlyList<DayOfWeek> Days, string Start, string End);
