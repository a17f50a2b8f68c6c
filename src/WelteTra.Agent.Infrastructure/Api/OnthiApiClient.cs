using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Activity;
using WelteTra.Agent.Core.Configuration;
using WelteTra.Agent.Core.Events;
using WelteTra.Agent.Core.Policies;

namespace WelteTra.Agent.Infrastructure.Api;

/// <summary>
/// The device side of the parent's server API, under api/device/. A 401 throws
/// DeviceUnauthorizedException, a 410 (device revoked) DeviceRevokedException, any other failure
/// HttpRequestException.
/// </summary>
public sealed class OnthiApiClient(HttpClient http, IOptions<AgentOptions> options) : IOnthiApiClient
{
    public async Task<PairingResult> PairAsync(PairingRequest request, CancellationToken ct = default)
    {
        var dto = new PairDto(request.Code, request.DeviceName, AgentInfo.MachineId, AgentInfo.OsVersion, AgentInfo.Version);
        var res = await ReadAsync<PairResponseDto>(await http.PostAsJsonAsync("api/device/pair", dto, ApiJson.Options, ct), ct);
        return new PairingResult(res.DeviceToken, res.DeviceId, res.ChildName);
    }

    public async Task UploadSessionsAsync(IReadOnlyList<ActivitySession> sessions, CancellationToken ct = default)
    {
        var titles = options.Value.UploadWindowTitles;
        var body = sessions.Select(s => new SessionDto(s.Id, s.StartedAt, s.EndedAt, s.ProcessName,
            (titles ? s.WindowTitle : null)!, s.Domain!, s.Category)).ToList();
        await EnsureOkAsync(await http.PostAsJsonAsync("api/device/sessions", body, ApiJson.Options, ct));
    }

    public async Task UploadEventsAsync(IReadOnlyList<AgentEvent> events, CancellationToken ct = default)
    {
        var body = new UploadEventsDto(events.Select(e => new EventDto(e.Id, e.Type, e.OccurredAt,
            e.Data ?? new Dictionary<string, string>())).ToList());
        await EnsureOkAsync(await http.PostAsJsonAsync("api/device/events", body, ApiJson.Options, ct));
    }

    public async Task<DevicePolicy> GetPolicyAsync(int knownVersion, CancellationToken ct = default) =>
        ToPolicy(await ReadAsync<PolicyDto>(await http.GetAsync($"api/device/policy?known_version={knownVersion}", ct), ct));

    public async Task SendHeartbeatAsync(Heartbeat h, CancellationToken ct = default)
    {
        var dto = new HeartbeatDto(AgentInfo.Version, (long)AgentInfo.SystemUptime.TotalSeconds, h.SentAt,
            h.PolicyVersion, h.TrayConnected, h.EnforcementEnabled, h.Locked);
        await EnsureOkAsync(await http.PostAsJsonAsync("api/device/heartbeat", dto, ApiJson.Options, ct));
    }

    public async Task<ExtraTimeRequestResult> RequestExtraTimeAsync(int minutes, string reason, CancellationToken ct = default)
    {
        var res = await ReadAsync<ExtraTimeResponseDto>(await http.PostAsJsonAsync("api/device/extra-time",
            new ExtraTimeRequestDto(minutes, reason), ApiJson.Options, ct), ct);
        return new ExtraTimeRequestResult(res.Id, res.Status);
    }

    public async Task<UpdateInfo?> CheckForUpdateAsync(string currentVersion, string architecture, CancellationToken ct = default)
    {
        var response = await http.GetAsync($"api/device/update?current_version={Uri.EscapeDataString(currentVersion)}"
            + $"&architecture={Uri.EscapeDataString(architecture)}", ct);
        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;
        var dto = await ReadAsync<UpdateResponseDto>(response, ct);
        return new UpdateInfo(dto.Version, new Uri(http.BaseAddress!, dto.Url), dto.Sha256, dto.Mandatory, dto.Notes);
    }

    internal static DevicePolicy ToPolicy(PolicyDto p)
    {
        var policy = new DevicePolicy
        {
            Version = p.Version,
            DailyGameMinutes = p.DailyGameMinutes,
            BonusGameMinutesToday = p.BonusGameMinutesToday,
            BlockedGameSchedules = Windows(p.BlockedGameSchedules),
            BlockedProcesses = p.BlockedProcesses ?? [],
            BlockedDomains = p.BlockedDomains ?? [],
            DisablePrivateBrowsing = p.DisablePrivateBrowsing,
            LockNow = p.LockNow,
            LockMessage = p.LockMessage,
            GameRequiresStudy = p.GameRequiresStudy,
            StudyGoalMetToday = p.StudyGoalMetToday,
            StudyGoalProgress = p.StudyGoalProgress,
            FocusModeActive = p.FocusModeActive,
            FocusAllowedProcesses = p.FocusAllowedProcesses,
            ParentPinHash = p.ParentPinHash,
            ExtraGames = p.ExtraGames ?? [],
            ExtraStudyApps = p.ExtraStudyApps ?? [],
            ExtraStudyDomains = p.ExtraStudyDomains ?? [],
            StudyOnlyMode = p.StudyOnlyMode,
            StudyOnlySchedules = Windows(p.StudyOnlySchedules),
            AllowedDomains = p.AllowedDomains ?? [],
        };
        // Absent patterns keep the policy's default exam pages.
        return p.FocusUrlPatterns is null ? policy : policy with { FocusUrlPatterns = p.FocusUrlPatterns };
    }

    private static List<TimeWindow> Windows(IReadOnlyList<TimeWindowDto>? windows) =>
        (windows ?? []).Select(w => new TimeWindow(w.Days ?? [], Time(w.Start), Time(w.End))).ToList();

    private static TimeOnly Time(string hhmm) => TimeOnly.ParseExact(hhmm, "HH:mm", CultureInfo.InvariantCulture);

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        await EnsureOkAsync(response);
        return await response.Content.ReadFromJsonAsync<T>(ApiJson.Options, ct)
            ?? throw new HttpRequestException("Máy chủ trả về nội dung rỗng");
    }

    private static async Task EnsureOkAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;
        var body = await response.Content.ReadAsStringAsync();
        throw response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new DeviceUnauthorizedException($"Máy chủ từ chối mã thiết bị: {body}"),
            HttpStatusCode.Gone => new DeviceRevokedException($"Phụ huynh đã gỡ máy này: {body}"),
            _ => new HttpRequestException($"Máy chủ trả lỗi {(int)response.StatusCode}: {body}", null, response.StatusCode),
        };
    }

    private sealed record PairDto(string Code, string DeviceName, string MachineId, string OsVersion, string AgentVersion);

    private sealed record PairResponseDto(string DeviceToken, Guid DeviceId, string? ChildName);
}
