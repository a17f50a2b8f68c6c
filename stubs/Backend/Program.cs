// STAND-IN for the parent's server, which can't be had here: a small ASP.NET Core minimal API with
// its state in memory (lost on restart). The device side answers exactly the calls the agent's
// OnthiApiClient makes; the parent side lets a person drive it with curl. Start it on 127.0.0.1:
//   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var gate = new Lock();
var codes = new Dictionary<string, string>();
var devices = new Dictionary<Guid, Device>();
var requests = new Dictionary<string, ExtraTime>();
Update? update = null;

// Device side: every call but pairing carries the device token.
IResult? Auth(HttpRequest req, out Device device)
{
    var token = req.Headers.Authorization.ToString().Replace("Bearer ", "", StringComparison.Ordinal);
    device = devices.Values.FirstOrDefault(d => d.Token == token)!;
    return device is null ? Results.Unauthorized()
        : device.Revoked ? Results.Problem("Thiết bị đã bị gỡ", statusCode: StatusCodes.Status410Gone) : null;
}

app.MapPost("/api/device/pair", (PairRequest body) =>
{
    lock (gate)
    {
        if (!codes.Remove(body.Code, out var child))
            return Results.BadRequest(new { error = "Mã ghép không đúng hoặc đã dùng" });
        var device = new Device(Guid.NewGuid(), Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), child, body.DeviceName);
        devices[device.Id] = device;
        return Results.Ok(new { device_token = device.Token, device_id = device.Id, child_name = child });
    }
});
app.MapPost("/api/device/sessions", (HttpRequest req, JsonArray body) =>
{
    lock (gate) { return Auth(req, out var d) ?? Stored(d.Sessions, body); }
});
app.MapPost("/api/device/events", (HttpRequest req, JsonObject body) =>
{
    lock (gate) { return Auth(req, out var d) ?? Stored(d.Events, body["events"]!.AsArray()); }
});
app.MapPost("/api/device/heartbeat", (HttpRequest req, JsonObject body) =>
{
    lock (gate) { return Auth(req, out var d) ?? Stored(d.Heartbeats, new JsonArray(body)); }
});
app.MapGet("/api/device/policy", (HttpRequest req) =>
{
    lock (gate)
    {
        if (Auth(req, out var d) is { } refused) return refused;
        var policy = d.Policy.DeepClone().AsObject();
        policy["version"] = d.Version;
        return Results.Ok(policy);
    }
});
app.MapPost("/api/device/extra-time", (HttpRequest req, ExtraTimeRequest body) =>
{
    lock (gate)
    {
        if (Auth(req, out var d) is { } refused) return refused;
        var request = new ExtraTime(Guid.NewGuid().ToString("N")[..12], d.Id, body.Minutes, body.Reason);
        requests[request.Id] = request;
        return Results.Ok(new { id = request.Id, status = request.Status });
    }
});
app.MapGet("/api/device/update", (HttpRequest req, string current_version) =>
{
    lock (gate)
    {
        if (Auth(req, out _) is { } refused) return refused;
        if (update is null || !Version.TryParse(current_version, out var current) || Version.Parse(update.Version) <= current)
            return Results.NoContent();
        return Results.Ok(new { update.Version, url = $"updates/{update.Version}/file", update.Sha256, update.Mandatory, update.Notes });
    }
});
app.MapGet("/updates/{version}/file", (string version) =>
    update is { } u && u.Version == version ? Results.File(u.Path, "application/octet-stream") : Results.NotFound());

// Parent side.
app.MapPost("/parent/pairing-codes", (CodeRequest body) =>
{
    lock (gate)
    {
        string code;
        do code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"); while (codes.ContainsKey(code));
        codes[code] = body.ChildName;
        return Results.Ok(new { code, child_name = body.ChildName });
    }
});
app.MapGet("/parent/devices", () =>
{
    lock (gate) { return Results.Ok(devices.Values.Select(d => new { d.Id, d.ChildName, d.DeviceName, d.Revoked, PolicyVersion = d.Version }).ToList()); }
});
app.MapGet("/parent/devices/{id:guid}", (Guid id) =>
{
    lock (gate)
    {
        return devices.TryGetValue(id, out var d)
            ? Results.Ok(new
            {
                d.Id, d.ChildName, d.DeviceName, d.Revoked, policy_version = d.Version, policy = d.Policy,
                sessions = d.Sessions, events = d.Events, heartbeats = d.Heartbeats,
                extra_time_requests = requests.Values.Where(r => r.DeviceId == id),
            })
            : Results.NotFound();
    }
});
app.MapPut("/parent/devices/{id:guid}/policy", (Guid id, JsonObject body) =>
{
    lock (gate)
    {
        if (!devices.TryGetValue(id, out var d)) return Results.NotFound();
        d.Policy = body;
        return Results.Ok(new { version = ++d.Version });
    }
});
app.MapPost("/parent/extra-time/{requestId}/approve", (string requestId) =>
{
    lock (gate)
    {
        if (!requests.TryGetValue(requestId, out var r) || r.Status != "pending") return Results.NotFound();
        var d = devices[r.DeviceId];
        r.Status = "approved";
        d.Policy["bonus_game_minutes_today"] = (d.Policy["bonus_game_minutes_today"]?.GetValue<int>() ?? 0) + r.Minutes;
        return Results.Ok(new { r.Status, version = ++d.Version });
    }
});
app.MapPost("/parent/devices/{id:guid}/revoke", (Guid id) =>
{
    lock (gate)
    {
        if (!devices.TryGetValue(id, out var d)) return Results.NotFound();
        d.Revoked = true;
        return Results.Ok(new { d.Revoked });
    }
});
app.MapPost("/parent/updates", (PublishRequest body) =>
{
    if (!File.Exists(body.Path) || !Version.TryParse(body.Version, out _))
        return Results.BadRequest(new { error = "Cần version dạng 1.2.3 và path tới một tệp có thật" });
    using var file = File.OpenRead(body.Path);
    var sha = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
    lock (gate) { update = new Update(body.Version, Path.GetFullPath(body.Path), sha, body.Mandatory, body.Notes ?? ""); }
    return Results.Ok(new { body.Version, sha256 = sha });
});

app.Run();

static IResult Stored(List<JsonNode> into, JsonArray items)
{
    into.AddRange(items.Select(i => i!.DeepClone()));
    return Results.Ok(new { stored = items.Count });
}

internal sealed record PairRequest(string Code, string DeviceName);
internal sealed record CodeRequest(string ChildName);
internal sealed record ExtraTimeRequest(int Minutes, string? Reason);
internal sealed record PublishRequest(string Version, string Path, bool Mandatory, string? Notes);
internal sealed record Update(string Version, string Path, string Sha256, bool Mandatory, string Notes);

internal sealed class Device(Guid id, string token, string childName, string deviceName)
{
    public Guid Id { get; } = id;
    public string Token { get; } = token;
    public string ChildName { get; } = childName;
    public string DeviceName { get; } = deviceName;
    public bool Revoked { get; set; }
    public JsonObject Policy { get; set; } = [];
    public int Version { get; set; } = 1;
    public List<JsonNode> Sessions { get; } = [];
    public List<JsonNode> Events { get; } = [];
    public List<JsonNode> Heartbeats { get; } = [];
}

internal sealed class ExtraTime(string id, Guid deviceId, int minutes, string? reason)
{
    public string Id { get; } = id;
    public Guid DeviceId { get; } = deviceId;
    public int Minutes { get; } = minutes;
    public string? Reason { get; } = reason;
    public string Status { get; set; } = "pending";
}
