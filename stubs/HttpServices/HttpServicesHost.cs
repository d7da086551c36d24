// Stand-in for the HTTP services the game calls, all on one 127.0.0.1 port: the server list
// (ServerListFetcher: /servers.json), the companion chat proxy (CompanionChatService:
// /companion-chat, /companion-dialog, checking the MsgChatToken token), the voice service
// (ServerTTSService: /tts), the bug report and forge log API (BugReportSubmitter, ForgeLogClient:
// /api/...) and the update feed (UpdateApplier: /updates/..., Velopack: /updates/releases.*.json).
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RenraDex.Stubs.GameServer;

namespace RenraDex.Stubs.HttpServices;

/// <summary>Where the stand-in listens and what it reports.</summary>
public sealed class HttpServicesOptions
{
    public string Host { get; set; } = "127.0.0.1";
    /// <summary>8080 is the port the game's report and forge log clients add to the server's address.</summary>
    public int Port { get; set; } = 8080;
    public string DataFolder { get; set; } = StubStore.ResolveFolder(null);
    /// <summary>The game server stand-in the server list names.</summary>
    public string ServerName { get; set; } = "Stand-in";
    public int AccountPort { get; set; } = 9958;
    public int GamePort { get; set; } = 5816;
    /// <summary>Folder the update feed publishes: files/ for the game's updater, *.nupkg for Velopack.</summary>
    public string? UpdatesFolder { get; set; }
}

/// <summary>Builds and starts the HTTP stand-in.</summary>
public static class HttpServicesHost
{
    /// <summary>Starts the services; the returned app's Urls name the bound address (port 0 picks a free one).</summary>
    public static async Task<WebApplication> StartAsync(HttpServicesOptions options)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://{options.Host}:{options.Port}");
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 64 * 1024 * 1024);
        var app = builder.Build();
        string data = options.DataFolder;
        string updates = options.UpdatesFolder ?? Path.Combine(data, "updates");
        Directory.CreateDirectory(data);

        app.MapGet("/servers.json", () => ServerList(options));
        app.MapPost("/companion-chat", (HttpRequest request) => Companion(request, data, dialog: false));
        app.MapPost("/companion-dialog", (HttpRequest request) => Companion(request, data, dialog: true));
        app.MapPost("/tts", (HttpRequest request) => Voice(request, data, BaseUrl(request)));
        app.MapGet("/tts/audio/{hash}.mp3", (string hash) => VoiceAudio(data, hash));
        app.MapPost("/api/reports/submit", (HttpRequest request) => SubmitReport(request, data));
        app.MapGet("/api/forge-log/item/{uid}", (uint uid) => Results.Json(new
        {
            rows = StubStore.ReadForgeLog(data).Where(r => r.ItemUid == uid).Select(r => new
            {
                action_id = r.ActionId, action_type = r.ActionType, item_uid = r.ItemUid, player_uid = r.PlayerUid,
                player_name = r.PlayerName, details = r.Details, additional_data = "", created_at = r.CreatedAt,
            }),
        }));
        app.MapGet("/updates/manifest.json", () => UpdateFeed.Manifest(updates));
        app.MapGet("/updates/files/{**path}", (string path) => UpdateFeed.File(updates, path));
        app.MapGet("/updates/blobs/{hash}", (string hash) => UpdateFeed.Blob(updates, hash));
        app.MapGet("/updates/releases.{channel}.json", (string channel) => UpdateFeed.VelopackReleases(updates, channel));
        app.MapGet("/updates/{file}.nupkg", (string file) => UpdateFeed.Package(updates, file + ".nupkg"));

        await app.StartAsync();
        return app;
    }

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    /// <summary>One entry: the game server stand-in, online while its port takes connections.</summary>
    private static async Task<IResult> ServerList(HttpServicesOptions options)
    {
        bool online;
        try
        {
            using var probe = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await probe.ConnectAsync(options.Host, options.GamePort, timeout.Token);
            online = true;
        }
        catch (Exception) { online = false; }
        return Results.Json(new Dictionary<string, object>
        {
            ["stand-in"] = new
            {
                name = options.ServerName,
                serverIp = options.Host,
                accountServerPort = options.AccountPort,
                gameServerPort = options.GamePort,
                status = online ? "online" : "offline",
                playerCount = StubStore.ReadPlayerCount(options.DataFolder),
                maxPlayers = 500,
                region = "local",
                lastHeartbeat = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            },
        });
    }

    /// <summary>
    /// The chat proxy: checks the bearer token the game server signed, then answers from the
    /// request itself — who speaks, what the player said and how long the conversation is.
    /// </summary>
    private static async Task<IResult> Companion(HttpRequest request, string data, bool dialog)
    {
        string auth = request.Headers.Authorization.ToString();
        string? player = auth.StartsWith("Bearer ") ? ChatTokens.Verify(StubStore.TokenSecret(data), auth[7..]) : null;
        if (player == null)
            return Results.Json(new { error = "invalid or expired chat token" }, statusCode: 401);

        using var body = await JsonDocument.ParseAsync(request.Body);
        var root = body.RootElement;
        string companion = root.TryGetProperty("companionName", out var c) ? c.GetString() ?? "" : "";
        string said = root.TryGetProperty("userMessage", out var u) ? u.GetString() ?? "" : "";
        int turns = root.TryGetProperty("history", out var h) && h.ValueKind == JsonValueKind.Array ? h.GetArrayLength() : 0;
        if (companion.Length == 0)
            return Results.Json(new { error = "companionName is required" }, statusCode: 400);

        string line = said.Length == 0
            ? $"{companion} greets {player}."
            : $"{companion} answers {player} about \"{said}\" after {turns} earlier line(s).";
        if (!dialog)
            return Results.Json(new { reply = line, actions = Array.Empty<object>() });
        var words = said.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string topic = words.Length > 0 ? words.MaxBy(w => w.Length)! : companion;
        return Results.Json(new
        {
            spokenLine = line,
            options = new[] { $"Tell me more about {topic}.", $"What do you think of {player}?", "Let's move on." },
            actions = Array.Empty<object>(),
        });
    }

    /// <summary>The voice service: names where the line's audio is, made on request.</summary>
    private static async Task<IResult> Voice(HttpRequest request, string data, string baseUrl)
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        string actor = body.RootElement.TryGetProperty("actor", out var a) ? a.GetString() ?? "" : "";
        string text = body.RootElement.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
        if (actor.Length == 0 || text.Length == 0)
            return Results.Json(new { error = "actor and text are required" }, statusCode: 400);
        string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"({actor})+({text})")));
        string folder = Path.Combine(data, "tts");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, hash + ".mp3");
        bool cached = File.Exists(path);
        if (!cached)
            await File.WriteAllBytesAsync(path, SilentMp3.ForText(text));
        return Results.Json(new { url = $"{baseUrl}/tts/audio/{hash}.mp3", cached, hash });
    }

    private static IResult VoiceAudio(string data, string hash)
    {
        string path = Path.Combine(data, "tts", hash + ".mp3");
        return hash.All(Uri.IsHexDigit) && File.Exists(path) ? Results.File(path, "audio/mpeg") : Results.NotFound();
    }

    /// <summary>The report API: keeps the form's fields and files under reports/ID and answers with the ID.</summary>
    private static async Task<IResult> SubmitReport(HttpRequest request, string data)
    {
        if (!request.HasFormContentType)
            return Results.Json(new { error = "multipart form expected" }, statusCode: 400);
        var form = await request.ReadFormAsync();
        foreach (var field in new[] { "characterName", "title", "description" })
            if (string.IsNullOrWhiteSpace(form[field]))
                return Results.Json(new { error = field + " is required" }, statusCode: 400);

        string id = $"{DateTime.UtcNow:yyyyMMddHHmmss}-{RandomNumberGenerator.GetHexString(6, lowercase: true)}";
        string folder = Path.Combine(data, "reports", id);
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, "report.json"), JsonSerializer.Serialize(
            form.Keys.ToDictionary(k => k, k => form[k].ToString()), new JsonSerializerOptions { WriteIndented = true }));
        foreach (var file in form.Files)
        {
            await using var target = File.Create(Path.Combine(folder, Path.GetFileName(file.FileName)));
            await file.CopyToAsync(target);
        }
        return Results.Json(new { reportId = id });
    }
}
