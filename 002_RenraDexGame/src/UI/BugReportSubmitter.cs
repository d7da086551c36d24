using System.Net.Http;
using System.Text;
using System.Text.Json;
using RenraDex.Core;
using RenraDex.Core.Network.Connection;

namespace RenraDex.Game.UI;

/// <summary>Client-side bug-report submission: grabs the log + metadata + optional screenshot, uploads
/// via multipart/form-data to the reports API on the current server host.</summary>
public static class BugReportSubmitter
{
    /// <summary>Max log size we send — a safety cap. Most recent bytes at the end.</summary>
    private const int MaxLogBytes = 5 * 1024 * 1024;

    /// <summary>API port is fixed.</summary>
    private const int ApiPort = 8080;

    /// <summary>Reports endpoint path.</summary>
    private const string SubmitPath = "/api/reports/submit";

    /// <summary>
    /// One shared instance for all submissions so sockets are reused rather than opened per report.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Build the multipart POST and send it. Returns the outcome of the attempt.</summary>
    public static async Task<SubmitResult> SubmitAsync(
        string characterName, string title, string description,
        byte[]? screenshotPng, CancellationToken ct = default)
    {
        // Checks run before any file or network work, so a rejected form costs nothing.
        if (string.IsNullOrWhiteSpace(characterName))
            return new SubmitResult(false, "Not logged in — character name unknown.", null);
        if (string.IsNullOrWhiteSpace(title))
            return new SubmitResult(false, "Title is required.", null);
        if (string.IsNullOrWhiteSpace(description))
            return new SubmitResult(false, "Description is required.", null);

        string baseUrl = ResolveBaseUrl();
        if (string.IsNullOrEmpty(baseUrl))
            return new SubmitResult(false, "Cannot determine API URL — no active server connection.", null);

        // Read monoclient.log with truncation-at-end semantics — the most recent context is what matters.
        byte[] logBytes;
        try
        {
            logBytes = ReadLogTruncated();
        }
        catch (Exception ex)
        {
            LogFile.Write($"[BugReport] Failed to read monoclient.log: {ex.Message}");
            // A failed read still sends a placeholder log part, so the report is never blocked by
            // the log file.
            logBytes = System.Text.Encoding.UTF8.GetBytes("<log read failed: " + ex.Message + ">");
        }

        string clientVersion = GetClientVersion();

        try
        {
            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(characterName), "characterName");
            content.Add(new StringContent(title), "title");
            content.Add(new StringContent(description), "description");
            content.Add(new StringContent(clientVersion), "clientVersion");

            var logPart = new ByteArrayContent(logBytes);
            logPart.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
            content.Add(logPart, "log", "monoclient.log");

            // An empty array is treated like null, so no screenshot part is sent.
            if (screenshotPng is not null && screenshotPng.Length > 0)
            {
                var pngPart = new ByteArrayContent(screenshotPng);
                pngPart.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                content.Add(pngPart, "screenshot", "screenshot.png");
            }

            string fullUrl = baseUrl + SubmitPath;
            LogFile.Write($"[BugReport] Submitting to {fullUrl} (log={logBytes.Length}B, screenshot={screenshotPng?.Length ?? 0}B)");
            using var response = await _http.PostAsync(fullUrl, content, ct);
            string raw = await response.Content.ReadAsStringAsync(ct);

            if (response.IsSuccessStatusCode)
            {
                // A success body without a string "reportId" still counts as success, with a null
                // ReportId.
                string? id = TryReadJsonString(raw, "reportId");
                LogFile.Write($"[BugReport] Success: {raw}");
                return new SubmitResult(true, "Report sent. Thanks!", id);
            }
            else
            {
                // Falls back to the raw body when it is not JSON or has no string "error" field;
                // only the user-facing message is cut to 200 characters, while the log keeps the
                // full body.
                string snippet = TryReadJsonString(raw, "error") ?? raw;
                if (snippet.Length > 200) snippet = snippet.Substring(0, 200) + "…";
                LogFile.Write($"[BugReport] Failed ({(int)response.StatusCode}): {raw}");
                return new SubmitResult(false, $"Server returned {(int)response.StatusCode}: {snippet}", null);
            }
        }
        catch (TaskCanceledException)
        {
            return new SubmitResult(false, "Request timed out.", null);
        }
        catch (HttpRequestException hx)
        {
            LogFile.Write($"[BugReport] HTTP error: {hx.Message}");
            return new SubmitResult(false, $"Network error: {hx.Message}", null);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[BugReport] Unexpected error: {ex}");
            return new SubmitResult(false, $"Unexpected error: {ex.Message}", null);
        }
    }

    /// <summary>Base URL for the current server. Respects FORGE_REPORTS_URL env var for dev/local-test override.</summary>
    private static string ResolveBaseUrl()
    {
        // Dev override (e.g. point at a local docker stack).
        string? env = Environment.GetEnvironmentVariable("FORGE_REPORTS_URL");
        // A set FORGE_REPORTS_URL wins even without a server connection; its trailing slashes are
        // trimmed so appending SubmitPath gives one slash.
        if (!string.IsNullOrWhiteSpace(env))
            return env.TrimEnd('/');

        string ip = ReconnectionState.ServerIp;
        if (string.IsNullOrEmpty(ip))
            return "";

        // Assumes ServerIp is a bare host or IPv4 address; the scheme is plain HTTP on the fixed
        // ApiPort.
        return $"http://{ip}:{ApiPort}";
    }

    /// <summary>Read monoclient.log, truncating to the last MaxLogBytes (most recent context is what matters).</summary>
    private static byte[] ReadLogTruncated()
    {
        // Log path: next to exe first, then AppData fallback.
        string primary = System.IO.Path.Combine(AppContext.BaseDirectory, "monoclient.log");
        string appData = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenraDex", "monoclient.log");
        string path = System.IO.File.Exists(primary) ? primary : (System.IO.File.Exists(appData) ? appData : "");

        if (string.IsNullOrEmpty(path))
            return System.Text.Encoding.UTF8.GetBytes("<monoclient.log not found>");

        // FileShare.ReadWrite lets this open the log while the client still holds it open for
        // writing.
        using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
        long totalLen = fs.Length;

        if (totalLen <= MaxLogBytes)
        {
            // The cast is safe here because totalLen is at most MaxLogBytes, 5 MiB.
            using var ms = new System.IO.MemoryStream((int)totalLen);
            fs.CopyTo(ms);
            return ms.ToArray();
        }

        // Seek to last MaxLogBytes, then read to end.
        fs.Seek(totalLen - MaxLogBytes, System.IO.SeekOrigin.Begin);
        var buf = new byte[MaxLogBytes];
        // A single Read may return fewer bytes than asked, so read is used for every later length
        // instead of MaxLogBytes.
        int read = fs.Read(buf, 0, MaxLogBytes);
        // Prepend marker so operator sees we truncated.
        var prefix = System.Text.Encoding.UTF8.GetBytes($"=== TRUNCATED — original size {totalLen:N0} bytes, sending last {read:N0} bytes ===\n");
        var result = new byte[prefix.Length + read];
        Buffer.BlockCopy(prefix, 0, result, 0, prefix.Length);
        Buffer.BlockCopy(buf, 0, result, prefix.Length, read);
        return result;
    }

    private static string GetClientVersion()
    {
        try
        {
            var asm = System.Reflection.Assembly.GetEntryAssembly();
            var ver = asm?.GetName().Version;
            return ver?.ToString() ?? "unknown";
        }
        catch { return "unknown"; }
    }

    /// <summary>Tries to read a string value from a flat JSON object. Returns null on any error — this is informational only.</summary>
    private static string? TryReadJsonString(string body, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String)
                return el.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>Represents the outcome of one submit attempt.</summary>
    public sealed record SubmitResult(bool Success, string Message, string? ReportId);
}
