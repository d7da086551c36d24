/*
 * Fetches one item's forge/retrieve history over HTTP and returns it as a ForgeLogResult. The base
 * URL comes from an environment override or, failing that, from the reconnection state's server IP
 * on port 8080. A successful response has its JSON "rows" array turned into ForgeLogRow records. A
 * missing connection, a non-success status, a timeout or any other exception becomes a result with
 * Success false and an empty row list, so callers never see an exception from
 * FetchItemHistoryAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using RenraDex.Core.Network.Connection;

namespace RenraDex.Game.UI;

/// <summary>Immutable result wrapper so the window can swap data safely from async continuations.</summary>
public sealed record ForgeLogResult(bool Success, string Message, IReadOnlyList<ForgeLogRow> Rows);

/// <summary>
/// Fetches forge/retrieve rows from the server's JSON API. Shared across every <see
/// cref="ForgeLogWindow"/> so only one HTTP client is allocated.
/// </summary>
public static class ForgeLogClient
{
    /// <summary>
    /// One client serves every request. Hitting its 20-second timeout surfaces as
    /// TaskCanceledException, which the catch below turns into "Request timed out."
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private const int ApiPort = 8080;

    /// <summary>Get every forge/retrieve action recorded against one item's UID.</summary>
    public static async Task<ForgeLogResult> FetchItemHistoryAsync(uint itemUid, System.Threading.CancellationToken ct = default)
    {
        string url = ResolveBaseUrl();
        // An empty URL means neither the environment override nor a server IP is set, so no
        // request is attempted.
        if (string.IsNullOrEmpty(url))
            return new ForgeLogResult(false, "No active server connection.", Array.Empty<ForgeLogRow>());
        string requestUrl = $"{url}/api/forge-log/item/{itemUid}";

        try
        {
            // Cancellation through ct also raises TaskCanceledException, so it is reported with
            // the same timeout message.
            using var response = await _http.GetAsync(requestUrl, ct);
            string body = await response.Content.ReadAsStringAsync(ct);
            // The body has already been read, but on a non-success status only the numeric code is
            // reported.
            if (!response.IsSuccessStatusCode)
                return new ForgeLogResult(false, $"Server returned {(int)response.StatusCode}", Array.Empty<ForgeLogRow>());

            // Malformed JSON makes JsonDocument.Parse throw, which lands in the general catch as a
            // "Network error" result.
            var rows = ParseRows(body);
            return new ForgeLogResult(true, $"Loaded {rows.Count} entries", rows);
        }
        catch (TaskCanceledException) { return new ForgeLogResult(false, "Request timed out.", Array.Empty<ForgeLogRow>()); }
        catch (Exception ex) { return new ForgeLogResult(false, "Network error: " + ex.Message, Array.Empty<ForgeLogRow>()); }
    }

    private static List<ForgeLogRow> ParseRows(string body)
    {
        var rows = new List<ForgeLogRow>();
        using var doc = JsonDocument.Parse(body);
        // A body without an array-valued "rows" property still counts as success, yielding "Loaded
        // 0 entries".
        if (!doc.RootElement.TryGetProperty("rows", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return rows;

        foreach (var r in arr.EnumerateArray())
        {
            // A missing key or a JSON null becomes an empty string; other values are converted
            // with ToString, so numbers keep their raw text.
            string GetStr(string key) => r.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "";
            string createdText = GetStr("created_at");
            var createdUtc = DateTime.MinValue;
            // created_at is first parsed as date text and treated as UTC. If that fails, it is
            // read as Unix seconds truncated to whole seconds, so "90.7" becomes 90 seconds after
            // the epoch. If both parses fail, the value is DateTime.MinValue, because a failed
            // TryParse writes default.
            if (!DateTime.TryParse(createdText, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out createdUtc)
                && double.TryParse(createdText, NumberStyles.Float, CultureInfo.InvariantCulture, out double unixSeconds))
                createdUtc = DateTimeOffset.FromUnixTimeSeconds((long)unixSeconds).UtcDateTime;
            // SpecifyKind marks every timestamp as UTC, including the MinValue fallback, whose
            // Kind would otherwise be Unspecified.
            rows.Add(new ForgeLogRow(
                GetStr("action_id"), GetStr("action_type"), GetStr("item_uid"), GetStr("player_uid"),
                GetStr("player_name"), GetStr("details"), GetStr("additional_data"),
                DateTime.SpecifyKind(createdUtc, DateTimeKind.Utc)));
        }
        return rows;
    }

    private static string ResolveBaseUrl()
    {
        string envUrl = Environment.GetEnvironmentVariable("FORGE_FORGE_LOG_URL");
        // Trailing slashes are trimmed so the appended "/api/..." path does not produce a double
        // slash.
        if (!string.IsNullOrWhiteSpace(envUrl)) return envUrl.TrimEnd('/');
        string ip = ReconnectionState.ServerIp;
        // Without the override, plain HTTP on the fixed ApiPort is used; with no known server IP
        // the result is an empty string.
        return string.IsNullOrEmpty(ip) ? "" : $"http://{ip}:{ApiPort}";
    }
}
