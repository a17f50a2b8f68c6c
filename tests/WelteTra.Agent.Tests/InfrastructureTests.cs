using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Activity;
using WelteTra.Agent.Core.Configuration;
using WelteTra.Agent.Core.Policies;
using WelteTra.Agent.Infrastructure.Api;
using WelteTra.Agent.Infrastructure.Policies;
using WelteTra.Agent.Infrastructure.Security;
using WelteTra.Agent.Infrastructure.Storage;

namespace WelteTra.Agent.Tests;

public class InfrastructureTests
{
    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets its own temp directory and
    /// database.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("weltetra-").FullName;
    private static readonly DateTimeOffset Midnight = new(2026, 12, 14, 0, 0, 0, TimeSpan.FromHours(7));

    private static ActivitySession Game(DateTimeOffset start, int minutes) =>
        new(Guid.NewGuid(), start, start.AddMinutes(minutes), "Minecraft", null, AppCategory.Game);

    [Fact]
    public async Task Activity_rows_go_unsynced_marked_purged_and_usage_is_clipped()
    {
        var store = new SqliteActivityStore(Path.Combine(_dir, "db", "activity.db"));
        await store.InitializeAsync();
        // This session starts 20 minutes before midnight and runs 30, so only 10 minutes fall in
        // the day: 10 + 15 = 25 minutes of usage.
        var old = Game(Midnight.AddMinutes(-20), 30);
        var late = Game(Midnight.AddHours(1), 15);
        await store.SaveAsync(old);
        await store.SaveAsync(late);
        Assert.Equal(TimeSpan.FromMinutes(25), await store.GetUsageAsync(AppCategory.Game, Midnight, Midnight.AddDays(1)));
        Assert.Equal(TimeSpan.Zero, await store.GetUsageAsync(AppCategory.Study, Midnight, Midnight.AddDays(1)));

        // With a limit of 1 only the earlier session comes back.
        Assert.Equal([old], await store.GetUnsyncedAsync(1));
        await store.MarkSyncedAsync([old.Id], Midnight);
        Assert.Equal([late], await store.GetUnsyncedAsync(10));
        // Only the synced row counts as purgeable; the unsynced late session must survive the
        // purge.
        Assert.Equal(1, await store.PurgeSyncedOlderThanAsync(Midnight.AddDays(1)));
        Assert.Equal([late], await store.GetUnsyncedAsync(10));

        // Events follow the same unsynced-then-marked path as sessions.
        var e = Core.Events.AgentEvent.Create("pin_failed", Midnight, new Dictionary<string, string> { ["purpose"] = "exittray" });
        await store.AddAsync(e);
        Assert.Equal("exittray", Assert.Single(await store.GetUnsyncedEventsAsync(5)).Data!["purpose"]);
        await store.MarkEventsSyncedAsync([e.Id], Midnight);
        Assert.Empty(await store.GetUnsyncedEventsAsync(5));
    }

    [Fact]
    public async Task Policy_and_secrets_survive_a_restart_and_a_corrupt_policy_is_none()
    {
        var path = Path.Combine(_dir, "secure", "policy.json");
        // With no file yet, the store hands back the shared Unrestricted instance, not a copy.
        Assert.Same(DevicePolicy.Unrestricted, new FilePolicyStore(path, NullLogger<FilePolicyStore>.Instance).Current);
        // Each new FilePolicyStore reads the file afresh, which stands in for a service restart.
        await new FilePolicyStore(path, NullLogger<FilePolicyStore>.Instance).UpdateAsync(new DevicePolicy
        { Version = 4, BlockedGameSchedules = [new TimeWindow([DayOfWeek.Monday], new(8, 0), new(9, 30))] });
        var reloaded = new FilePolicyStore(path, NullLogger<FilePolicyStore>.Instance).Current;
        Assert.Equal((4, new TimeOnly(9, 30)), (reloaded.Version, reloaded.BlockedGameSchedules[0].End));
        // A file that does not parse must fall back to Unrestricted instead of throwing.
        File.WriteAllText(path, "{ not json");
        Assert.Same(DevicePolicy.Unrestricted, new FilePolicyStore(path, NullLogger<FilePolicyStore>.Instance).Current);

        var secretsPath = Path.Combine(_dir, "secure", "secrets.bin");
        // Each FileSecretStore is a fresh instance, so the token has to come back from the file.
        await new FileSecretStore(secretsPath, new PlainTextProtector()).SetAsync(SecretKeys.DeviceToken, "tok");
        var secrets = new FileSecretStore(secretsPath, new PlainTextProtector());
        Assert.Equal("tok", await secrets.GetAsync(SecretKeys.DeviceToken));
        await secrets.DeleteAsync(SecretKeys.DeviceToken);
        Assert.Null(await new FileSecretStore(secretsPath, new PlainTextProtector()).GetAsync(SecretKeys.DeviceToken));
    }

    [Fact]
    public async Task Api_client_maps_statuses_and_policy()
    {
        var status = HttpStatusCode.OK;
        // Days mix a name and a number (5 is Friday), and the window runs past midnight; the
        // omitted lists must come back as defaults.
        var body = """
            {"version":7,"daily_game_minutes":45,"blocked_game_schedules":[{"days":["monday",5],"start":"21:30","end":"06:00"}],
             "lock_now":true,"extra_games":["Terraria"]}
            """;
        // The handler reads status and body through the closure, so reassigning status changes
        // every later response; port 9 is never contacted.
        var api = new OnthiApiClient(new HttpClient(new Responder(() => new HttpResponseMessage(status) { Content = new StringContent(body) }))
        { BaseAddress = new Uri("http://127.0.0.1:9/") }, Options.Create(new AgentOptions()));

        var policy = await api.GetPolicyAsync(6);
        Assert.Equal((7, 45, true), (policy.Version, policy.DailyGameMinutes, policy.LockNow));
        var window = Assert.Single(policy.BlockedGameSchedules);
        Assert.Equal([DayOfWeek.Monday, DayOfWeek.Friday], window.Days);
        Assert.Equal(new TimeOnly(21, 30), window.Start);
        Assert.Equal(["Terraria"], policy.ExtraGames);
        Assert.Empty(policy.BlockedProcesses);
        Assert.Null(policy.FocusAllowedProcesses);
        Assert.Equal(DevicePolicy.DefaultFocusUrlPatterns, policy.FocusUrlPatterns);

        // 401 maps to DeviceUnauthorizedException, 410 to DeviceRevokedException, other failures
        // to HttpRequestException, and 204 on the update check to null.
        status = HttpStatusCode.Unauthorized;
        await Assert.ThrowsAsync<DeviceUnauthorizedException>(() => api.GetPolicyAsync(6));
        status = HttpStatusCode.Gone;
        await Assert.ThrowsAsync<DeviceRevokedException>(() => api.SendHeartbeatAsync(new Heartbeat(Midnight, 1, true, false, false)));
        status = HttpStatusCode.InternalServerError;
        await Assert.ThrowsAsync<HttpRequestException>(() => api.RequestExtraTimeAsync(10, "x"));
        status = HttpStatusCode.NoContent;
        Assert.Null(await api.CheckForUpdateAsync("1.0.0", "x64"));
    }

    /// <summary>
    /// Answers every request the same way and ignores what was sent.
    /// </summary>
    private sealed class Responder(Func<HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(respond());
    }
}
