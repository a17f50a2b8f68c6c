using Microsoft.Extensions.Options;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Activity;
using WelteTra.Agent.Core.Configuration;
using WelteTra.Agent.Core.Policies;
using WelteTra.Agent.Core.Time;
using WelteTra.Agent.Ipc;

namespace WelteTra.Agent.Service.Hosting;

/// <summary>
/// Assembles the agent status value object. Today's usage is the persisted history
/// (<see cref="IActivityStore"/>) plus the still-open session.
/// </summary>
public sealed class StatusBuilder
{
    private readonly IActivityStore _store;
    private readonly SessionAggregator _aggregator;
    private readonly IPolicyStore _policies;
    private readonly PairingService _pairing;
    private readonly AgentState _state;
    private readonly FocusTracker _focus;
    private readonly ISessionLocker _locker;
    private readonly IAppCategoryClassifier _classifier;
    private readonly TimeProvider _time;
    private readonly IOptions<AgentOptions> _options;

    /// <summary>
    /// Initializes a new instance of the <see cref="StatusBuilder"/> class.
    /// </summary>
    /// <param name="store">The persistent store used to query historical usage.</param>
    /// <param name="aggregator">The session aggregator that holds in-progress time.</param>
    /// <param name="policies">The current device policy store.</param>
    /// <param name="pairing">The pairing service used to look up pairing state and the child name.</param>
    /// <param name="state">The shared agent in-memory state.</param>
    /// <param name="focus">The focus tracker reporting whether focus mode is active.</param>
    /// <param name="locker">The session locker reporting whether the desktop is locked.</param>
    /// <param name="classifier">The app classifier used to resolve study domains.</param>
    /// <param name="time">The clock source used for time-windowed queries.</param>
    /// <param name="options">The agent configuration options.</param>
    public StatusBuilder(
        IActivityStore store,
        SessionAggregator aggregator,
        IPolicyStore policies,
        PairingService pairing,
        AgentState state,
        FocusTracker focus,
        ISessionLocker locker,
        IAppCategoryClassifier classifier,
        TimeProvider time,
        IOptions<AgentOptions> options
    )
    {
        _store = store;
        _aggregator = aggregator;
        _policies = policies;
        _pairing = pairing;
        _state = state;
        _focus = focus;
        _locker = locker;
        _classifier = classifier;
        _time = time;
        _options = options;
    }

    /// <summary>Computes a point-in-time snapshot of the agent's state.</summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The agent status value object.</returns>
    public async Task<AgentStatus> BuildAsync(CancellationToken ct)
    {
        // Read the policy once so every field in the snapshot, including the rules, comes from the
        // same policy object even if the store swaps it mid-build.
        var policy = _policies.Current;
        var now = _time.GetUtcNow();
        var dayStart = _time.StartOfLocalDay();

        // Persisted history covers only closed sessions, so the open session's duration is added;
        // without it the figure would lag until the session is flushed.
        var game =
            await _store.GetUsageAsync(AppCategory.Game, dayStart, now, ct)
            + _aggregator.GetInProgressDuration(AppCategory.Game);
        var study =
            await _store.GetUsageAsync(AppCategory.Study, dayStart, now, ct)
            + _aggregator.GetInProgressDuration(AppCategory.Study);

        var paired = await _pairing.IsPairedAsync(ct);
        var childName = await _pairing.GetChildNameAsync(ct);
        var rules = BuildRules(policy);

        // Minute counts are truncated toward zero by the int casts, so 59 minutes 50 seconds
        // reports as 59.
        return new AgentStatus(
            paired,
            childName,
            EnforcementEnabled: _options.Value.EnforcementEnabled,
            GameMinutesToday: (int)game.TotalMinutes,
            AllowanceMinutes: policy.GameAllowanceToday is { } allowance
                ? (int)allowance.TotalMinutes
                : null,
            StudyMinutesToday: (int)study.TotalMinutes,
            FocusModeActive: policy.FocusModeActive || _focus.IsActive,
            GameRequiresStudy: policy.GameRequiresStudy,
            StudyGoalMetToday: policy.StudyGoalMetToday,
            StudyGoalProgress: policy.StudyGoalProgress,
            PcLocked: _locker.IsLocked,
            ParentPinSet: !string.IsNullOrEmpty(policy.ParentPinHash),
            ExtraTimePending: _state.IsExtraTimePending(now, policy.BonusGameMinutesToday),
            StudyOnlyActive: policy.IsStudyOnlyActive(_time.GetLocalNow().DateTime),
            Rules: rules
        );
    }

    private AgentRules BuildRules(DevicePolicy policy)
    {
        return new AgentRules(
            StudyOnlyMode: policy.StudyOnlyMode,
            StudyOnlySchedules: policy.StudyOnlySchedules.Select(w => w.Describe()).ToList(),
            DailyGameMinutes: policy.DailyGameMinutes,
            GameBonusGrantedMinutesToday: policy.BonusGameMinutesToday,
            BlockedGameSchedules: policy.BlockedGameSchedules.Select(w => w.Describe()).ToList(),
            GameRequiresStudy: policy.GameRequiresStudy,
            AllowedWebDomains: _classifier.Catalog.StudyDomains.Concat(policy.AllowedDomains).Distinct().ToList(),
            BlockedDomains: policy.BlockedDomains,
            BlockedProcesses: policy.BlockedProcesses,
            DisablePrivateBrowsing: policy.DisablePrivateBrowsing
        );
    }
}
