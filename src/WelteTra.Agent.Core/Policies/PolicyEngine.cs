using WelteTra.Agent.Core.Activity;

namespace WelteTra.Agent.Core.Policies;

/// <summary>
/// Pure decision logic: who is allowed to run, given the current policy and activity.
/// No I/O, no Windows APIs — deterministic and unit-testable.
/// </summary>
public sealed class PolicyEngine
{
    /// <summary>How long in advance a "schedule starting" warning may appear.</summary>
    public static readonly TimeSpan WarningLeadTime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Checks run in a fixed priority order and the first match wins, so moving a step changes
    /// which reason is reported and whether later gates are ever reached.
    /// </summary>
    public PolicyDecision Evaluate(PolicyContext ctx)
    {
        var p = ctx.Policy;

        // 1. Remote lock overrides everything.
        if (p.LockNow)
            return new PolicyDecision(PolicyAction.LockDevice, DecisionReason.RemoteLock);

        // Study apps and system tooling are always allowed.
        if (ctx.Category is AppCategory.Study or AppCategory.System)
            return PolicyDecision.Allow;

        // 2. Study-only hours: anything not allowed during focus is blocked.
        if (p.IsStudyOnlyActive(ctx.LocalNow) && !IsAllowedDuringFocus(ctx))
            return new PolicyDecision(
                PolicyAction.Block,
                DecisionReason.StudyOnlyMode);

        // 3. Focus mode — block only when the app is not on the allow list.
        if ((p.FocusModeActive || ctx.FocusDetectedLocally) && !IsAllowedDuringFocus(ctx))
            return new PolicyDecision(PolicyAction.Block, DecisionReason.FocusMode);

        // 4. Explicitly blocked programme — close the moment it is in the foreground.
        if (p.BlockedProcesses.Any(b => ForegroundApp.Normalize(b) == ctx.App.NormalizedName))
            return new PolicyDecision(PolicyAction.Block, DecisionReason.BlockedApp);

        // 5. Everything below applies to games only; anything else is fine.
        if (ctx.Category != AppCategory.Game)
            return PolicyDecision.Allow;

        // 6. Study requirement gate.
        if (p.GameRequiresStudy && !p.StudyGoalMetToday)
            return new PolicyDecision(PolicyAction.Block, DecisionReason.StudyRequired);

        // 7. Time-of-day exclusion windows.
        if (p.BlockedGameSchedules.Any(w => w.Contains(ctx.LocalNow)))
            return new PolicyDecision(PolicyAction.Block, DecisionReason.BlockedSchedule);

        // 8. Quota exhausted → hard block (this is the enforcement teeth).
        TimeSpan? remaining = null;
        // A null allowance means no daily cap, so remaining stays null and only schedule warnings
        // can apply.
        if (p.GameAllowanceToday is { } allowance)
        {
            remaining = allowance - ctx.GameTimeUsedToday;
            // Usage can exceed the allowance, for example 65 minutes used of 60 gives minus 5
            // minutes, so the test is less-or-equal rather than equality.
            if (remaining <= TimeSpan.Zero)
                return new PolicyDecision(PolicyAction.Block, DecisionReason.GameQuotaExceeded, TimeSpan.Zero);
        }

        // 9. Warnings: upcoming schedule first (more severe), then low quota.
        var untilBlock = TimeUntilNextBlockedSchedule(p, ctx.LocalNow);
        // The schedule warning wins when it comes no later than the quota running out; with 3
        // minutes until a window and 4 minutes of quota left, the schedule reason is reported.
        if (untilBlock is { } u && (remaining is null || u <= remaining))
            return new PolicyDecision(PolicyAction.Warn, DecisionReason.ScheduleStartingSoon, u);

        // With a 5-minute lead, 4 minutes 30 seconds left warns while 6 minutes left falls through
        // to allow.
        if (remaining is { } left && left <= WarningLeadTime)
            return new PolicyDecision(PolicyAction.Warn, DecisionReason.GameQuotaNearlyExceeded, left);

        // Remaining is passed even on allow so callers can show the quota left; it is null when
        // there is no allowance.
        return new PolicyDecision(PolicyAction.Allow, DecisionReason.None, remaining);
    }

    // Browsers are allowed during focus mode, as are the listed processes.
    private static bool IsAllowedDuringFocus(PolicyContext ctx) =>
        ctx.Category is AppCategory.Browser ||
        ctx.Policy.EffectiveFocusAllowedProcesses.Any(a =>
            ForegroundApp.Normalize(a) == ctx.App.NormalizedName);

    /// <summary>
    /// Returns null when no blocked window starts within the lead time, or when there are no
    /// windows at all.
    /// </summary>
    private static TimeSpan? TimeUntilNextBlockedSchedule(DevicePolicy p, DateTime now)
    {
        if (p.BlockedGameSchedules.Count == 0)
            return null;

        // Check each whole minute within the lead window so the warning fires
        // when the gap is a single minute, not only on 5-minute boundaries.
        var minute = new DateTime(now.Year, now.Month, now.Day,
            now.Hour, now.Minute, 0, now.Kind);
        // Minutes are probed from the truncated current minute, so at 10:57:40 the checks are
        // 10:58 through 11:02, and a window from 11:00 yields 2 minutes 20 seconds.
        for (var lead = 1; lead <= WarningLeadTime.TotalMinutes; lead++)
        {
            var moment = minute.AddMinutes(lead);
            if (p.BlockedGameSchedules.Any(w => w.Contains(moment)))
                return moment - now;
        }

        return null;
    }
}
