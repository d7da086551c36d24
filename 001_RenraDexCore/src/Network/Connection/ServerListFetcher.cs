/*
 * Downloads a JSON object mapping keys to ServerEntry values over HTTP and keeps entries whose
 * status is exactly "online", including stale ones. It times a TCP connect to each game port
 * concurrently and returns the list ordered by that time. PingMs is filled only by the connect
 * timing, never from JSON.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenraDex.Core.Network.Connection;

public class ServerEntry
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("serverIp")]
    public string ServerIp { get; set; } = "";

    /// <summary>
    /// Property defaults apply when the JSON omits the field.
    /// </summary>
    [JsonPropertyName("accountServerPort")]
    public int AccountServerPort { get; set; } = 9958;

    [JsonPropertyName("gameServerPort")]
    public int GameServerPort { get; set; } = 5816;

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("playerCount")]
    public int PlayerCount { get; set; }

    [JsonPropertyName("maxPlayers")]
    public int MaxPlayers { get; set; } = 500;

    [JsonPropertyName("region")]
    public string Region { get; set; } = "";

    [JsonPropertyName("lastHeartbeat")]
    public long LastHeartbeat { get; set; }

    /// <summary>
    /// A value of -1 means the server was not measured or could not be reached.
    /// </summary>
    [JsonIgnore]
    public int PingMs { get; set; } = -1;

    public bool IsOnline => Status == "online" && !IsStale;

    /// <summary>
    /// LastHeartbeat is in Unix milliseconds. A heartbeat 100 s old gives 100000 &gt; 90000, which
    /// is stale. A missing heartbeat stays 0 and is always stale.
    /// </summary>
    public bool IsStale => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - LastHeartbeat > 90_000;
}

public static class ServerListFetcher
{
    private static readonly HttpClient _httpClient;

    static ServerListFetcher()
    {
        // The custom connect callback forces an IPv4 socket. The stream owns the socket, so
        // disposing the stream closes it, and a failed connect disposes the socket directly.
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (context, cancellationToken) =>
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        };
        // One shared client, with a 10 s limit on each whole request.
        _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public const string DefaultFirebaseUrl = "https://YOUR_FIREBASE_PROJECT-default-rtdb.firebaseio.com";

    public static async Task<List<ServerEntry>> FetchAsync(string? firebaseUrl = null)
    {
        // Precedence is the argument, then the environment variable, then the default. Trimming
        // the trailing slash means "base/" becomes "base/servers.json".
        var baseUrl = (firebaseUrl ?? Environment.GetEnvironmentVariable("FORGE_SERVER_LIST_URL") ?? DefaultFirebaseUrl).TrimEnd('/');
        var url = $"{baseUrl}/servers.json";

        LogFile.Write("[ServerList] Fetching from " + url);

        var response = await _httpClient.GetAsync(url);
        // A non-success status throws to the caller. Unlike ping failures, fetch errors are not
        // caught here.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        // The service returns the JSON literal null when the path has no data, so it is treated
        // like an empty body.
        if (string.IsNullOrEmpty(json) || json == "null")
        {
            LogFile.Write("[ServerList] Firebase returned null/empty");
            return [];
        }

        // Dictionary keys are discarded; only the entries are kept.
        var dict = JsonSerializer.Deserialize<Dictionary<string, ServerEntry>>(json);
        if (dict == null)
        {
            LogFile.Write("[ServerList] Failed to deserialize server list");
            return [];
        }

        LogFile.Write($"[ServerList] Firebase has {dict.Count} entries");

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var servers = new List<ServerEntry>();
        foreach (var kvp in dict)
        {
            var s = kvp.Value;
            if (s.Status != "online")
            {
                LogFile.Write($"[ServerList] Skipping '{s.Name}': status='{s.Status}'");
                continue;
            }

            var staleMs = now - s.LastHeartbeat;
            // IsStale reads the clock again, and staleMs is used only for the log text.
            if (s.IsStale)
                LogFile.Write($"[ServerList] Server '{s.Name}' is stale (heartbeat {staleMs / 1000}s ago) — including anyway");

            servers.Add(s);
        }

        LogFile.Write($"[ServerList] {servers.Count} online server(s), measuring ping...");

        // Ping all servers concurrently with 3s timeout each
        await PingServersAsync(servers);

        // Sort by ping (-1 = unreachable goes last)
        servers.Sort((a, b) =>
        {
            // Unreachable entries sort last. For example, pings 40, -1 and 12 order as 12, 40, -1.
            if (a.PingMs < 0 && b.PingMs < 0) return 0;
            if (a.PingMs < 0) return 1;
            if (b.PingMs < 0) return -1;
            return a.PingMs.CompareTo(b.PingMs);
        });

        foreach (var s in servers)
            LogFile.Write($"[ServerList]   {s.Name} ({s.Region}): ping={s.PingMs}ms, players={s.PlayerCount}/{s.MaxPlayers}, stale={s.IsStale}");

        return servers;
    }

    private static async Task PingServersAsync(List<ServerEntry> servers)
    {
        // Each connect runs on the thread pool with its own 3 s token. Any failure, timeout
        // included, records -1.
        var tasks = servers.Select(server => Task.Run(async () =>
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using var tcp = new TcpClient();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await tcp.ConnectAsync(server.ServerIp, server.GameServerPort, cts.Token);
                sw.Stop();
                // Each task writes only its own entry, and WhenAll finishes before the sort reads
                // PingMs.
                server.PingMs = (int)sw.ElapsedMilliseconds;
            }
            catch
            {
                server.PingMs = -1;
            }
        }));

        await Task.WhenAll(tasks);
    }
}
