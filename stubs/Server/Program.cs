// Stand-in for the parent's server (the bot's back end), which can't be had here: just enough for the
// service's pairing, uninstall check and WebSocket to run, plus /v1/parent/ calls that stand in for the
// parent in the bot. Everything lives in memory; JSON is snake_case as CydetraJson writes it.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cydetra.Core;
using Cydetra.Core.Protocol;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = CydetraJson.Options.PropertyNamingPolicy;
    o.SerializerOptions.Encoder = CydetraJson.Options.Encoder;
});
var app = builder.Build();
app.UseWebSockets();

var gate = new object();
var pairings = new Dictionary<string, Pairing>();
var devices = new Dictionary<string, Device>();

Device? ByToken(HttpContext ctx)
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    lock (gate)
        return devices.Values.FirstOrDefault(d => !d.Revoked && auth == "Bearer " + d.Token);
}

Device? ById(string id) { lock (gate) return devices.GetValueOrDefault(id); }

string Random(string alphabet, int n) => new(RandomNumberGenerator.GetItems<char>(alphabet, n));

// --- what the service calls ---

app.MapPost("/v1/pair/start", (HttpContext ctx, JsonElement body) =>
{
    var offset = body.TryGetProperty("utc_offset_sec", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetInt32() : 0;
    var p = new Pairing(Guid.NewGuid().ToString("N"), Random("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6), DateTime.UtcNow.AddMinutes(10), offset);
    lock (gate) pairings[p.Id] = p;
    return Results.Ok(new { pair_id = p.Id, code = p.Code, expires_at = LocalTime.UtcText(p.ExpiresAt),
        link = $"{ctx.Request.Scheme}://{ctx.Request.Host}/v1/parent/link/{p.Code}" });
});

app.MapGet("/v1/pair/{pairId}", (string pairId) =>
{
    lock (gate)
    {
        if (!pairings.TryGetValue(pairId, out var p) || (p.DeviceId is null && p.ExpiresAt < DateTime.UtcNow))
            return Results.StatusCode(410);
        if (p.DeviceId is null) return Results.Ok(new { status = "pending" });
        var d = devices[p.DeviceId];
        return Results.Ok(new { status = "linked", device_id = d.Id, device_token = d.Token, offline_secret = Convert.ToBase64String(d.Secret) });
    }
});

app.MapPost("/v1/agent/uninstall/verify", (HttpContext ctx, JsonElement body) =>
{
    if (ByToken(ctx) is not { } d) return Results.Unauthorized();
    var code = body.TryGetProperty("code", out var c) ? c.GetString() : null;
    return code == d.UninstallCode ? Results.Ok(new { ok = true }) : Results.StatusCode(403);
});

app.Map("/v1/agent/ws", async (HttpContext ctx) =>
{
    if (ByToken(ctx) is not { } d) { ctx.Response.StatusCode = 401; return; }
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var conn = new Connection(ws);
    lock (gate) d.Connection = conn;
    await conn.SendAsync(PolicyFor(d));

    var buffer = new byte[64 * 1024];
    using var message = new MemoryStream();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var json = Encoding.UTF8.GetString(message.ToArray());
            message.SetLength(0);
            lock (gate) d.Inbox.Add(json);
            app.Logger.LogInformation("{Device}: {Json}", d.Id, json);
            if (MessageParser.ReadType(json) == "ping")
                await conn.SendAsync(new PongMessage { ServerTime = LocalTime.UtcText(DateTime.UtcNow) });
        }
        if (ws.State == WebSocketState.CloseReceived)
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    lock (gate) if (d.Connection == conn) d.Connection = null;
});

// --- the parent's side, standing in for the bot ---

app.MapPost("/v1/parent/link/{code}", (string code) =>
{
    lock (gate)
    {
        var p = pairings.Values.FirstOrDefault(p => p.Code == code && p.DeviceId is null && p.ExpiresAt >= DateTime.UtcNow);
        if (p is null) return Results.NotFound();
        var d = new Device(Guid.NewGuid().ToString("N"), Random("abcdefghijklmnopqrstuvwxyz0123456789", 32),
            RandomNumberGenerator.GetBytes(32), Random("0123456789", 6), p.UtcOffsetSec);
        devices[d.Id] = d;
        p.DeviceId = d.Id;
        return Results.Ok(new { device_id = d.Id, uninstall_code = d.UninstallCode, offline_secret = Convert.ToBase64String(d.Secret) });
    }
});

app.MapPost("/v1/parent/{deviceId}/policy", async (string deviceId, PolicyMessage policy) =>
{
    if (ById(deviceId) is not { } d) return Results.NotFound();
    Connection? conn;
    lock (gate)
    {
        d.Policy = policy with { Version = ++d.Version, ServerTime = LocalTime.UtcText(DateTime.UtcNow) };
        conn = d.Connection;
    }
    if (conn is not null) await conn.SendAsync(PolicyFor(d));
    return Results.Ok(new { version = d.Version, sent = conn is not null });
});

app.MapPost("/v1/parent/{deviceId}/send", async (string deviceId, JsonElement message) =>
{
    if (ById(deviceId) is not { } d) return Results.NotFound();
    Connection? conn;
    lock (gate) conn = d.Connection;
    if (conn is null) return Results.Conflict(new { sent = false });
    await conn.SendAsync(message);
    return Results.Ok(new { sent = true });
});

app.MapGet("/v1/parent/{deviceId}/inbox", (string deviceId) =>
{
    if (ById(deviceId) is not { } d) return Results.NotFound();
    lock (gate) return Results.Ok(d.Inbox.Select(j => JsonDocument.Parse(j).RootElement).ToList());
});

app.MapGet("/v1/parent/{deviceId}/offline-code", (string deviceId, int minutes) =>
{
    if (ById(deviceId) is not { } d) return Results.NotFound();
    if (!OfflineCodes.AllowedMinutes.Contains(minutes)) return Results.BadRequest();
    long used;
    lock (gate)
        used = d.Inbox.Where(j => MessageParser.ReadType(j) == "offline_code_used")
            .Select(j => CydetraJson.Deserialize<OfflineCodeUsedMessage>(j).Counter).DefaultIfEmpty(0).Max();
    return Results.Ok(new { code = OfflineCodes.Compute(d.Secret, used + 1, minutes), counter = used + 1, minutes });
});

app.MapPost("/v1/parent/{deviceId}/revoke", async (string deviceId) =>
{
    if (ById(deviceId) is not { } d) return Results.NotFound();
    Connection? conn;
    lock (gate) { d.Revoked = true; conn = d.Connection; }
    if (conn is not null) await conn.CloseAsync((WebSocketCloseStatus)4401, "revoked");
    return Results.Ok(new { revoked = true });
});

app.Run();

PolicyMessage PolicyFor(Device d)
{
    lock (gate)
        return d.Policy with
        {
            ServerTime = LocalTime.UtcText(DateTime.UtcNow), Version = d.Version, UtcOffsetSec = d.UtcOffsetSec,
            OfflineSecret = Convert.ToBase64String(d.Secret),
            UninstallCodeSha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(d.UninstallCode))),
        };
}

sealed class Pairing(string id, string code, DateTime expiresAt, int utcOffsetSec)
{
    public string Id { get; } = id;
    public string Code { get; } = code;
    public DateTime ExpiresAt { get; } = expiresAt;
    public int UtcOffsetSec { get; } = utcOffsetSec;
    public string? DeviceId { get; set; }
}

sealed class Device(string id, string token, byte[] secret, string uninstallCode, int utcOffsetSec)
{
    public string Id { get; } = id;
    public string Token { get; } = token;
    public byte[] Secret { get; } = secret;
    public string UninstallCode { get; } = uninstallCode;
    public int UtcOffsetSec { get; } = utcOffsetSec;
    public bool Revoked { get; set; }
    public long Version { get; set; } = 1;
    public PolicyMessage Policy { get; set; } = new();
    public List<string> Inbox { get; } = [];
    public Connection? Connection { get; set; }
}

/// <summary>One agent socket; sends go one at a time.</summary>
sealed class Connection(WebSocket ws)
{
    private readonly SemaphoreSlim _send = new(1, 1);

    public async Task SendAsync<T>(T message)
    {
        await _send.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(CydetraJson.Serialize(message)), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { _send.Release(); }
    }

    public async Task CloseAsync(WebSocketCloseStatus status, string why)
    {
        await _send.WaitAsync();
        try { await ws.CloseOutputAsync(status, why, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { _send.Release(); }
    }
}
