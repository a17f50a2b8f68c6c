using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Time.Testing;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Activity;
using WelteTra.Agent.Core.Policies;
using WelteTra.Agent.Core.Time;
using WelteTra.Agent.Infrastructure.Api;
using WelteTra.Agent.Infrastructure.Updates;
using WelteTra.Agent.Ipc;
using WelteTra.Agent.Service.Hosting;
using WelteTra.Agent.Service.Tray;
using WelteTra.Agent.Service.Workers;

namespace WelteTra.Agent.Tests;

/// <summary>The service as AddAgent joins it, with only the HTTP side replaced by <see cref="FakeServer"/>.</summary>
public class ServiceTests
{
    /// <summary>
    /// The policy carries this hash, and the tests enter "1234" as the correct PIN against it.
    /// </summary>
    private const string Pin1234 = "03ac674216f3e15c761ee1a5e255f067953623c8b388b4459e13f978d7c846f4";
    /// <summary>
    /// All service time runs off this fake clock; tests move it forward by hand.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 12, 14, 3, 0, 0, TimeSpan.Zero));
    private readonly FakeServer _server = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("weltetra-svc-").FullName;
    private readonly ServiceProvider _sp;

    public ServiceTests()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Agent:ApiBaseUrl"] = "http://127.0.0.1:9/",
            ["Agent:DataDirectory"] = _dir,
        }).Build();
        var services = new ServiceCollection().AddLogging().AddAgent(config);
        // These registrations come after AddAgent, so they win when resolved and route all HTTP to
        // the fake server.
        services.AddSingleton(new TrustedTimeProvider(_time));
        services.AddHttpClient<IOnthiApiClient, OnthiApiClient>().ConfigurePrimaryHttpMessageHandler(() => _server);
        services.AddHttpClient<UpdateDownloader>().ConfigurePrimaryHttpMessageHandler(() => _server);
        _sp = services.BuildServiceProvider();
        // The database must exist before any worker or the hub touches it.
        Get<IActivityStore>().InitializeAsync().GetAwaiter().GetResult();
    }

    private T Get<T>() where T : notnull => _sp.GetRequiredService<T>();

    /// <summary>
    /// Hosted workers are resolved but never started; each test drives their ticks directly.
    /// </summary>
    private T Worker<T>() => _sp.GetServices<IHostedService>().OfType<T>().Single();

    private async Task<List<string>> StoredEvents() =>
        (await Get<IEventStore>().GetUnsyncedEventsAsync(100)).Select(e => e.Type).ToList();

    private async Task<ResultMessage> Ask(IpcMessage message)
    {
        var name = "weltetra-svc-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        // The hub only sees the server end of a private pipe; its reply is read back from the
        // client end.
        await Get<TrayHub>().HandleAsync(new IpcConnection(server), message with { RequestId = "r" }, default);
        return Assert.IsType<ResultMessage>(await new IpcConnection(client).ReceiveAsync());
    }

    /// <summary>
    /// The padded lowercase code is expected to reach the server trimmed and uppercased.
    /// </summary>
    private Task<ResultMessage> Pair() => Ask(new PairDeviceRequest(" ab12cd "));

    [Fact]
    public async Task Pairing_and_extra_time_go_through_the_hub()
    {
        // Extra time is refused while the device is unpaired.
        Assert.False((await Ask(new ExtraTimeRequestMessage(15, "bài xong"))).Ok);
        Assert.False((await Ask(new PairDeviceRequest("  "))).Ok);
        Assert.True((await Pair()).Ok);
        Assert.Contains("\"code\":\"AB12CD\"", _server.Body("/api/device/pair"));
        Assert.Equal("An", await Get<PairingService>().GetChildNameAsync());
        // Pairing an already paired device is refused.
        Assert.False((await Pair()).Ok);

        Assert.False((await Ask(new ExtraTimeRequestMessage(0, null))).Ok);
        _server.Refuse = HttpStatusCode.InternalServerError;
        Assert.False((await Ask(new ExtraTimeRequestMessage(15, "bài xong"))).Ok);
        _server.Refuse = null;
        Assert.True((await Ask(new ExtraTimeRequestMessage(15, "bài xong"))).Ok);
        Assert.Contains("\"minutes\":15", _server.Body("/api/device/extra-time"));
        // A second request right after an accepted one is refused.
        Assert.False((await Ask(new ExtraTimeRequestMessage(15, "nữa"))).Ok);
    }

    [Fact]
    public async Task Lock_pin_unlock_lockout_and_no_relock_after_a_local_unlock()
    {
        var enforcement = Worker<EnforcementWorker>();
        // Without a PIN hash in the policy, no PIN is accepted.
        Assert.False((await Ask(new VerifyPinRequest("1234", PinPurpose.UnlockNow))).Ok);
        await Get<IPolicyStore>().UpdateAsync(new DevicePolicy { Version = 3, LockNow = true, ParentPinHash = Pin1234 });
        await enforcement.TickAsync(default);
        Assert.True(Get<ISessionLocker>().IsLocked);

        // Five wrong PINs trigger a lockout that refuses even the correct PIN until five minutes
        // of fake time pass.
        for (var i = 0; i < 5; i++)
            Assert.Equal("Mã PIN không đúng.", (await Ask(new VerifyPinRequest("0000", PinPurpose.UnlockNow))).Message);
        Assert.StartsWith("Nhập sai nhiều lần", (await Ask(new VerifyPinRequest("1234", PinPurpose.UnlockNow))).Message);
        _time.Advance(TimeSpan.FromMinutes(5));
        Assert.True((await Ask(new VerifyPinRequest("1234", PinPurpose.UnlockNow))).Ok);
        Assert.False(Get<ISessionLocker>().IsLocked);

        // LockNow is still set, yet the tick must not lock again after the local unlock.
        await enforcement.TickAsync(default);
        Assert.False(Get<ISessionLocker>().IsLocked);
        // Distinct because each wrong PIN stores its own pin_failed event.
        Assert.Equal(["device_locked", "pin_failed", "device_unlocked"], (await StoredEvents()).Distinct());
    }

    [Fact]
    public async Task A_shutdown_flushes_events_and_holds_the_tray_watchdog()
    {
        await Pair();
        // A power event needs no reply, so no connection is passed.
        await Get<TrayHub>().HandleAsync(null!, new PowerEventMessage("shutdown"), default);
        Assert.Contains("agent_stopping", _server.Body("/api/device/events"));
        Assert.Empty(await StoredEvents());

        // Right after a shutdown the watchdog holds off; only five minutes later does it restart
        // the tray.
        await Worker<TrayWatchdogWorker>().TickAsync(default);
        Assert.Empty(await StoredEvents());
        _time.Advance(TimeSpan.FromMinutes(5));
        await Worker<TrayWatchdogWorker>().TickAsync(default);
        Assert.Equal(["tray_restarted"], await StoredEvents());
    }

    [Fact]
    public async Task Collector_saves_the_sessions_it_closes()
    {
        var collector = Worker<ActivityCollectorWorker>();
        // 13 ticks 5 s apart span 12 intervals, that is 60 s, which closes one 1-minute session.
        for (var i = 0; i < 13; i++, _time.Advance(TimeSpan.FromSeconds(5)))
            await collector.TickAsync(default);
        var session = Assert.Single(await Get<IActivityStore>().GetUnsyncedAsync(10));
        Assert.Equal((AppCategory.Study, TimeSpan.FromMinutes(1)), (session.Category, session.Duration));
    }

    [Fact]
    public async Task Sync_pulls_policy_pushes_data_and_unpairs_when_revoked()
    {
        await Pair();
        await Get<IActivityStore>().SaveAsync(new ActivitySession(Guid.NewGuid(), _time.GetUtcNow(), _time.GetUtcNow().AddMinutes(1), "x", "t", AppCategory.Other));
        _server.Policy = """{"version":2,"extra_games":["Tetris"],"daily_game_minutes":30}""";
        // The server's Date header runs an hour behind the local clock, which should raise
        // clock_tampered.
        _server.DateOffset = TimeSpan.FromHours(-1);
        var sync = Worker<SyncWorker>();
        await sync.RunRoundAsync(true, default);

        Assert.Equal(30, Get<IPolicyStore>().Current.DailyGameMinutes);
        // Extra games land in the catalog in lowercase.
        Assert.Contains("tetris", Get<IAppCategoryClassifier>().Catalog.Games);
        Assert.Contains("\"process_name\":\"x\"", _server.Body("/api/device/sessions"));
        Assert.Contains("clock_tampered", _server.Body("/api/device/events"));
        Assert.Contains("\"policy_version\":2", _server.Body("/api/device/heartbeat"));
        Assert.Empty(await Get<IActivityStore>().GetUnsyncedAsync(10));

        // 410 Gone means the device was revoked, so the round unpairs it.
        _server.Refuse = HttpStatusCode.Gone;
        await sync.RunRoundAsync(true, default);
        Assert.False(await Get<PairingService>().IsPairedAsync());
    }

    [Fact]
    public async Task Enforcement_blocks_a_game_over_quota()
    {
        // A zero-minute quota blocks the game once two minutes of fake time pass.
        await Get<IPolicyStore>().UpdateAsync(new DevicePolicy { Version = 1, DailyGameMinutes = 0 });
        var enforcement = Worker<EnforcementWorker>();
        _time.Advance(TimeSpan.FromMinutes(2));
        await enforcement.TickAsync(default);
        var blocked = Assert.Single(await Get<IEventStore>().GetUnsyncedEventsAsync(10));
        Assert.Equal(("app_blocked", "Minecraft"), (blocked.Type, blocked.Data!["process"]));
    }

    [Fact]
    public async Task Update_is_downloaded_checked_and_announced()
    {
        // The advertised hash is computed from the same bytes the fake serves, so the download
        // passes its check.
        await Worker<UpdateWorker>().CheckAsync(default);
        Assert.Equal(["update_installing"], await StoredEvents());
        Assert.Single(Directory.GetFiles(Path.Combine(_dir, "updates"), "*.exe"));
    }

    /// <summary>The parent's server as the test sees it: answers by path and keeps every body.</summary>
    private sealed class FakeServer : HttpMessageHandler
    {
        private static readonly byte[] Installer = [1, 2, 3];
        private readonly List<(string Path, string Body)> _calls = [];

        public string Policy { get; set; } = """{"version":1}""";

        public HttpStatusCode? Refuse { get; set; }

        public TimeSpan DateOffset { get; set; }

        public string Body(string path)
        {
            // Requests may arrive from several tasks, so every read and write of the call list
            // takes the lock.
            lock (_calls) return string.Join("\n", _calls.Where(c => c.Path == path).Select(c => c.Body));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            // Bodies are recorded before answering, so refused calls still show up in Body.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            lock (_calls) _calls.Add((path, body));
            var response = new HttpResponseMessage(Refuse ?? HttpStatusCode.OK);
            // Services compare this header with the local clock; DateOffset skews it.
            response.Headers.Date = DateTimeOffset.UtcNow + DateOffset;
            response.Content = path switch
            {
                "/api/device/pair" => new StringContent("""{"device_token":"tok","device_id":"6f1c0a52-7d4e-4a43-9a61-1b2a3c4d5e6f","child_name":"An"}"""),
                "/api/device/policy" => new StringContent(Policy),
                "/api/device/extra-time" => new StringContent("""{"id":"r1","status":"pending"}"""),
                "/api/device/update" => new StringContent($$"""{"version":"9.9.9","url":"updates/9.9.9/file","sha256":"{{Convert.ToHexString(SHA256.HashData(Installer))}}","mandatory":false,"notes":""}"""),
                _ => new ByteArrayContent(path.EndsWith("/file") ? Installer : []),
            };
            return response;
        }
    }
}
