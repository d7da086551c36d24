using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RenraDex.Core;

namespace RenraDex.Game.UI;

/// <summary>
/// Sends small JSON commands (such as the recipe the player tracks) to the Nudgenet service, an
/// outside companion service. The FORGE_NUDGENET_URL setting points at it; unset, nothing is
/// sent. Failures are logged and dropped, never reaching the game.
/// </summary>
public sealed class NudgenetClient
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly string _url = Environment.GetEnvironmentVariable("FORGE_NUDGENET_URL")?.TrimEnd('/') ?? "";

    /// <summary>The one client the game shares.</summary>
    public static NudgenetClient Instance { get; } = new();

    /// <summary>Posts one command object as JSON.</summary>
    public async Task SendAsync(object command)
    {
        if (_url.Length == 0) return;
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(command), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(_url, content);
            if (!response.IsSuccessStatusCode)
                LogFile.Write($"[Nudgenet] Server returned {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[Nudgenet] Send failed: {ex.Message}");
        }
    }
}
