using Microsoft.Extensions.Time.Testing;
using WelteTra.Agent.Core.Activity;
using WelteTra.Agent.Core.Policies;
using WelteTra.Agent.Core.Security;
using WelteTra.Agent.Core.Time;

namespace WelteTra.Agent.Tests;

public class CoreTests
{
    private static readonly ForegroundApp Minecraft = new("Minecraft.exe", 2002, "Minecraft", null, null);
    private static readonly DateTime Monday10 = new(2026, 12, 14, 10, 0, 0);

    private static PolicyDecision Decide(DevicePolicy p, ForegroundApp app, int usedMinutes = 0, DateTime? at = null) =>
        new PolicyEngine().Evaluate(new PolicyContext(p, app, new AppCategoryClassifier().Classify(app),
            TimeSpan.FromMinutes(usedMinutes), at ?? Monday10));

    [Fact]
    public void Game_over_its_daily_quota_is_blocked()
    {
        var d = Decide(new DevicePolicy { DailyGameMinutes = 60 }, Minecraft, usedMinutes: 60);
        Assert.Equal((PolicyAction.Block, DecisionReason.GameQuotaExceeded), (d.Action, d.Reason));
    }

    [Fact]
    public void Engine_checks_in_priority_order()
    {
        var all = new DevicePolicy
        {
            LockNow = true, StudyOnlyMode = true, BlockedProcesses = ["minecraft"], GameRequiresStudy = true,
            BlockedGameSchedules = [new TimeWindow([], new(8, 0), new(17, 0))], DailyGameMinutes = 0,
        };
        var study = new ForegroundApp("code", 1, null, null, null);
        Assert.Equal(DecisionReason.RemoteLock, Decide(all, study).Reason);
        Assert.Equal(PolicyDecision.Allow, Decide(all with { LockNow = false }, study));
        Assert.Equal(DecisionReason.StudyOnlyMode, Decide(all with { LockNow = false }, Minecraft).Reason);
        var p = all with { LockNow = false, StudyOnlyMode = false };
        Assert.Equal(DecisionReason.BlockedApp, Decide(p, Minecraft).Reason);
        p = p with { BlockedProcesses = [] };
        Assert.Equal(DecisionReason.StudyRequired, Decide(p, Minecraft).Reason);
        p = p with { StudyGoalMetToday = true };
        Assert.Equal(DecisionReason.BlockedSchedule, Decide(p, Minecraft).Reason);
        Assert.Equal(DecisionReason.GameQuotaExceeded, Decide(p with { BlockedGameSchedules = [] }, Minecraft).Reason);
        Assert.Equal(DecisionReason.FocusMode, Decide(new DevicePolicy { FocusModeActive = true }, Minecraft).Reason);
    }

    [Fact]
    public void Quota_and_schedule_warnings_start_at_the_lead_time()
    {
        var quota = new DevicePolicy { DailyGameMinutes = 30, BonusGameMinutesToday = 10 };
        Assert.Equal(new PolicyDecision(PolicyAction.Warn, DecisionReason.GameQuotaNearlyExceeded, TimeSpan.FromMinutes(5)),
            Decide(quota, Minecraft, usedMinutes: 35));
        Assert.Equal(PolicyAction.Allow, Decide(quota, Minecraft, usedMinutes: 34).Action);
        var schedule = new DevicePolicy { BlockedGameSchedules = [new TimeWindow([], new(10, 3), new(11, 0))] };
        Assert.Equal(new PolicyDecision(PolicyAction.Warn, DecisionReason.ScheduleStartingSoon, TimeSpan.FromMinutes(3)),
            Decide(schedule, Minecraft));
        Assert.Equal(PolicyAction.Allow, Decide(schedule, Minecraft, at: Monday10.AddMinutes(-3)).Action);
    }

    [Fact]
    public void Window_across_midnight_belongs_to_its_start_day()
    {
        var fridayNight = new TimeWindow([DayOfWeek.Friday], new(22, 0), new(6, 0));
        Assert.True(fridayNight.Contains(new DateTime(2026, 12, 18, 23, 0, 0)));
        Assert.True(fridayNight.Contains(new DateTime(2026, 12, 19, 5, 59, 0)));
        Assert.False(fridayNight.Contains(new DateTime(2026, 12, 19, 6, 0, 0)));
        Assert.False(fridayNight.Contains(new DateTime(2026, 12, 18, 3, 0, 0)));
    }

    [Fact]
    public void Classifier_uses_catalog_and_policy_additions()
    {
        var classifier = new AppCategoryClassifier();
        var tutor = new ForegroundApp("tutor", 5, null, null, null);
        var page = new ForegroundApp("chrome", 1, null, null, "https://tinhoc.weltetra.example/exam/1");
        var video = page with { Url = "https://www.youtube.com/watch?v=1" };
        Assert.Equal([AppCategory.Game, AppCategory.Study, AppCategory.Browser, AppCategory.Other],
            new[] { Minecraft, page, video, tutor }.Select(classifier.Classify));
        classifier.UpdateCatalog(AppCatalog.ForPolicy(new DevicePolicy { ExtraStudyApps = ["Tutor.exe"], ExtraStudyDomains = ["youtube.com"] }));
        Assert.Equal([AppCategory.Game, AppCategory.Study, AppCategory.Study],
            new[] { Minecraft, tutor, video }.Select(classifier.Classify));
    }

    [Fact]
    public void Aggregator_splits_sessions_on_change_idle_gap_and_length()
    {
        var agg = new SessionAggregator(new AppCategoryClassifier(), TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(5));
        var t0 = new DateTimeOffset(2026, 12, 14, 3, 0, 0, TimeSpan.Zero);
        var chrome = new ForegroundApp("chrome", 1, "x", null, "https://a.example/1");
        IReadOnlyList<ActivitySession> At(int s, ForegroundApp app, bool idle = false) =>
            agg.Add(new ActivitySample(t0.AddSeconds(s), app, idle));

        Assert.Empty(At(0, Minecraft));
        Assert.Empty(At(5, Minecraft));
        Assert.Equal(TimeSpan.FromSeconds(5), agg.GetInProgressDuration(AppCategory.Game));
        var changed = Assert.Single(At(10, chrome));
        Assert.Equal((AppCategory.Game, TimeSpan.FromSeconds(10)), (changed.Category, changed.Duration));
        var domain = Assert.Single(At(15, chrome with { Url = "https://b.example/" }));
        Assert.Equal("a.example", domain.Domain);
        Assert.Empty(At(20, chrome with { Url = "https://b.example/" }));
        Assert.Equal(TimeSpan.FromSeconds(5), Assert.Single(At(25, Minecraft, idle: true)).Duration);
        Assert.Empty(At(30, Minecraft));
        Assert.Empty(At(35, Minecraft));
        Assert.Equal(TimeSpan.FromSeconds(5), Assert.Single(At(60, Minecraft)).Duration);
        for (var s = 65; s < 360; s += 5) Assert.Empty(At(s, Minecraft));
        Assert.Equal(TimeSpan.FromMinutes(5), Assert.Single(At(360, Minecraft)).Duration);
        Assert.Equal(TimeSpan.Zero, agg.GetInProgressDuration(AppCategory.Game));
        Assert.Empty(At(365, Minecraft));
        Assert.Equal(TimeSpan.FromSeconds(5), agg.Flush()!.Duration);
    }

    [Fact]
    public void Wrong_pins_lock_out_until_the_lockout_expires()
    {
        var time = new FakeTimeProvider();
        var guard = new PinAttemptGuard(time);
        var hash = "03ac674216f3e15c761ee1a5e255f067953623c8b388b4459e13f978d7c846f4"; // "1234"
        Assert.True(ParentPin.Verify("1234", hash.ToUpperInvariant()));
        for (var i = 0; i < PinAttemptGuard.MaxFailures; i++)
        {
            Assert.Equal(TimeSpan.Zero, guard.RemainingLockout);
            Assert.False(ParentPin.Verify("0000", hash));
            guard.RecordFailure();
        }
        Assert.Equal(PinAttemptGuard.LockoutDuration, guard.RemainingLockout);
        time.Advance(PinAttemptGuard.LockoutDuration);
        Assert.Equal(TimeSpan.Zero, guard.RemainingLockout);
        guard.RecordFailure();
        guard.RecordSuccess();
        for (var i = 1; i < PinAttemptGuard.MaxFailures; i++) guard.RecordFailure();
        Assert.Equal(TimeSpan.Zero, guard.RemainingLockout);
    }

    [Fact]
    public void Trusted_clock_follows_the_server_date_in_the_configured_zone()
    {
        var device = new FakeTimeProvider(new DateTimeOffset(2026, 12, 14, 20, 0, 0, TimeSpan.Zero));
        var clock = new TrustedTimeProvider(device);
        Assert.True(clock.TrySetTimeZone("Asia/Ho_Chi_Minh"));
        Assert.False(clock.TrySetTimeZone("Nowhere/Nothing"));
        clock.Synchronize(device.GetUtcNow().AddHours(-2));
        Assert.Equal(TimeSpan.FromHours(2), clock.DeviceClockOffset);
        device.Advance(TimeSpan.FromMinutes(1));
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 1, 1, 0, TimeSpan.FromHours(7)), clock.GetLocalNow());
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 0, 0, 0, TimeSpan.FromHours(7)), clock.StartOfLocalDay());
    }
}
