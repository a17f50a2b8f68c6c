using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Activity;
using WelteTra.Agent.Core.Configuration;
using WelteTra.Agent.Core.Events;
using WelteTra.Agent.Core.Policies;
using WelteTra.Agent.Core.Time;
using WelteTra.Agent.Service.Hosting;

namespace WelteTra.Agent.Service.Workers;

/// <summary>
/// Every EnforcementInterval: evaluates the policy for the foreground app and acts on the decision
/// (lock, block, warn), keeps the web filter in step with the policy and study-only state, and
/// with EnforcementEnabled also closes blocked programs running in the background.
/// </summary>
public sealed class EnforcementWorker(
    IPolicyStore policies,
    IForegroundAppProvider apps,
    IAppCategoryClassifier classifier,
    IActivityStore activity,
    SessionAggregator aggregator,
    PolicyEngine engine,
    FocusTracker focus,
    ISessionLocker locker,
    IUserNotifier notifier,
    IEventStore events,
    IProcessController processes,
    IWebFilter webFilter,
    AgentState state,
    TimeProvider time,
    IOptions<AgentOptions> options,
    ILogger<EnforcementWorker> logger) : PeriodicWorker(time, logger)
{
    private const string DefaultLockMessage = "Bố mẹ đã khóa máy.";

    /// <summary>Stands in for the foreground when none is known: only a lock can apply to it.</summary>
    private static readonly ForegroundApp NoApp = new("", 0, null, null, null);

    private DecisionReason? _warned;
    private bool _focusWasActive;
    private (int Version, bool StudyOnly)? _filterApplied;

    protected override TimeSpan Interval => options.Value.EnforcementInterval;

    internal override async Task TickAsync(CancellationToken ct)
    {
        var policy = policies.Current;
        var now = Time.GetUtcNow();
        var localNow = Time.GetLocalNow().DateTime;
        var app = apps.GetForegroundApp();

        focus.StickyDuration = TimeSpan.FromMinutes(options.Value.FocusStickyMinutes);
        focus.Observe(app?.Url is { } url && policy.FocusUrlPatterns.Any(p => MatchesUrl(p, url)));
        var focusActive = focus.IsActive;
        if (focusActive && !_focusWasActive)
            await events.AddAsync(AgentEvent.Create(AgentEventTypes.FocusModeStarted, now), ct);
        _focusWasActive = focusActive;

        var gameToday = await activity.GetUsageAsync(AppCategory.Game, Time.StartOfLocalDay(), now, ct)
            + aggregator.GetInProgressDuration(AppCategory.Game);
        var context = new PolicyContext(policy, app ?? NoApp, app is null ? AppCategory.Unknown : classifier.Classify(app),
            gameToday, localNow, focusActive);
        var decision = engine.Evaluate(context);

        // A parent who unlocked this policy version at the PC keeps it unlocked; the other rules
        // still apply.
        if (decision.Action == PolicyAction.LockDevice && state.LocalUnlockPolicyVersion == policy.Version)
        {
            context = context with { Policy = policy with { LockNow = false } };
            decision = engine.Evaluate(context);
        }

        if (decision.Action == PolicyAction.LockDevice)
        {
            if (!locker.IsLocked)
                await events.AddAsync(AgentEvent.Create(AgentEventTypes.DeviceLocked, now), ct);
            locker.Lock(policy.LockMessage ?? DefaultLockMessage);
        }
        else if (locker.IsLocked)
        {
            locker.Unlock();
        }

        if (app is not null)
            await ActOnForegroundAsync(app, decision, now, ct);
        if (options.Value.EnforcementEnabled)
            CloseBlockedBackground(context, app);
        await ApplyWebFilterAsync(policy, localNow, ct);
    }

    private async Task ActOnForegroundAsync(ForegroundApp app, PolicyDecision decision, DateTimeOffset now, CancellationToken ct)
    {
        if (decision.Action == PolicyAction.Block)
        {
            notifier.Notify("Ứng dụng bị chặn", $"{app.ProcessName}: {Describe(decision.Reason)}", NotificationKind.Blocked);
            await events.AddAsync(AgentEvent.Create(AgentEventTypes.AppBlocked, now, new Dictionary<string, string>
            {
                ["process"] = app.ProcessName,
                ["reason"] = decision.Reason.ToString(),
            }), ct);
            processes.TryTerminate(app.ProcessId);
        }

        // One notification per warning, not one per tick.
        if (decision.Action == PolicyAction.Warn && _warned != decision.Reason)
        {
            var minutes = (int)Math.Ceiling((decision.Remaining ?? TimeSpan.Zero).TotalMinutes);
            notifier.Notify("Sắp hết giờ chơi", $"{Describe(decision.Reason)}: còn {minutes} phút.", NotificationKind.Warning);
        }
        _warned = decision.Action == PolicyAction.Warn ? decision.Reason : null;
    }

    /// <summary>The additional layer: games and blocked programs running behind the foreground are closed too.</summary>
    private void CloseBlockedBackground(PolicyContext context, ForegroundApp? foreground)
    {
        foreach (var process in processes.GetRunningProcesses())
        {
            if (process.ProcessId == foreground?.ProcessId)
                continue;
            var app = new ForegroundApp(process.ProcessName, process.ProcessId, null, process.ExecutablePath, null);
            var category = classifier.Classify(app);
            var listed = context.Policy.BlockedProcesses.Any(b => ForegroundApp.Normalize(b) == app.NormalizedName);
            if ((category == AppCategory.Game || listed)
                && engine.Evaluate(context with { App = app, Category = category }).Action == PolicyAction.Block)
            {
                logger.LogInformation("Đóng {Process} chạy nền", process.ProcessName);
                processes.TryTerminate(process.ProcessId);
            }
        }
    }

    private async Task ApplyWebFilterAsync(DevicePolicy policy, DateTime localNow, CancellationToken ct)
    {
        var studyOnly = policy.IsStudyOnlyActive(localNow);
        if (_filterApplied == (policy.Version, studyOnly))
            return;
        var allowOnly = studyOnly ? classifier.Catalog.StudyDomains.Concat(policy.AllowedDomains).Distinct().ToList() : null;
        await webFilter.ApplyAsync(new WebFilterSettings(policy.BlockedDomains, policy.DisablePrivateBrowsing, allowOnly), ct);
        _filterApplied = (policy.Version, studyOnly);
    }

    /// <summary>A pattern such as "weltetra.vn/exam*" against the URL's host and path ("www." and the scheme ignored).</summary>
    private static bool MatchesUrl(string pattern, string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        var target = ForegroundApp.NormalizeDomain(uri.Host) + uri.PathAndQuery;
        return Regex.IsMatch(target, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
    }

    private static string Describe(DecisionReason reason) => reason switch
    {
        DecisionReason.FocusMode => "con đang làm bài",
        DecisionReason.BlockedApp => "bố mẹ đã chặn ứng dụng này",
        DecisionReason.BlockedSchedule => "đang trong giờ không được chơi",
        DecisionReason.ScheduleStartingSoon => "sắp đến giờ không được chơi",
        DecisionReason.GameQuotaExceeded => "đã hết giờ chơi hôm nay",
        DecisionReason.GameQuotaNearlyExceeded => "giờ chơi hôm nay sắp hết",
        DecisionReason.StudyRequired => "học xong mới được chơi",
        DecisionReason.StudyOnlyMode => "đang trong giờ chỉ học",
        _ => reason.ToString(),
    };
}
