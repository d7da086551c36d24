using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenraDex.Core;

namespace RenraDex.Game.AI;

/// <summary>
/// Text chat with in-game companions via the dedicated chat proxy service.
/// Every request carries the client's chat token so the proxy can authorize it.
/// History is stored locally as a convenience (the proxy is stateless per request).
/// </summary>
public class CompanionChatService
{
    private const int REQUEST_TIMEOUT_MS = 30000;
    private const int MaxHistoryMessages = 30;

    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMilliseconds(REQUEST_TIMEOUT_MS),
    };

    private static readonly string ChatBaseUrl =
        Environment.GetEnvironmentVariable("FORGE_CHAT_URL")?.TrimEnd('/')
        ?? "https://chat-proxy.example";

    private readonly string _historyPath;
    private readonly string _openerCachePath;
    private List<ChatMessage> _messages = new();
    private string _currentCompanion = string.Empty;
    private string _currentPlayer = string.Empty;
    private bool _loaded;

    /// <summary>True while a conversation is open (history loaded for a companion).</summary>
    public bool IsConversationActive => _loaded;

    /// <summary>The rolling conversation, oldest first (system prompt excluded).</summary>
    public IReadOnlyList<ChatMessage>? Messages => _messages;

    /// <summary>Read-only snapshot of current game state for a companion. Called per message.</summary>
    public Func<string>? GameContextProvider { get; set; }

    /// <summary>
    /// Fired when the proxy returns structured actions alongside the spoken line.
    /// The caller is responsible for applying them on the main thread.
    /// </summary>
    public Action<IReadOnlyList<CompanionAction>>? ActionsReceived { get; set; }

    public CompanionChatService()
    {
        var baseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenraDex", "companion-chat");
        _historyPath = Path.Combine(baseDir, "history");
        _openerCachePath = Path.Combine(baseDir, "openers");
        Directory.CreateDirectory(_historyPath);
        Directory.CreateDirectory(_openerCachePath);
    }

    public void OpenConversation(string playerName, string companionName)
    {
        _currentPlayer = playerName;
        _currentCompanion = companionName;
        var historyPath = GetHistoryFilePath();
        if (File.Exists(historyPath))
        {
            try
            {
                var json = File.ReadAllText(historyPath);
                _messages = JsonSerializer.Deserialize<List<ChatMessage>>(json) ?? new();
                // Old files used to store the rendered system prompt at index 0;
                // strip any such entries from previously-saved histories.
                _messages.RemoveAll(m => m.Role == "system");
                _loaded = true;
            }
            catch (Exception ex)
            {
                // A corrupt history file starts an empty conversation instead of blocking it; the
                // next save overwrites the bad file.
                LogFile.Write($"[Chat] Error loading history: {ex.Message}");
                _messages = new();
                _loaded = true;
            }
        }
        else
        {
            _messages = new();
            _loaded = true;
        }
    }

    private async Task<(JsonElement? root, string? error, long elapsedMs)> PostChatAsync(
        string endpoint, object body)
    {
        // Without a token no request is sent; elapsed time is 0 because nothing was timed.
        if (!ChatTokenManager.HasToken)
            return (null, "no chat token (still logging in?)", 0);

        var payload = JsonSerializer.Serialize(body);
        var sw = Stopwatch.StartNew();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ChatBaseUrl + endpoint);
            req.Headers.Add("Authorization", "Bearer " + ChatTokenManager.Token);
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await _http.SendAsync(req);
            if (!response.IsSuccessStatusCode)
            {
                var errBody = string.Empty;
                // A failure while reading the error body must not hide the status code, so it is
                // ignored and the body stays empty.
                try { errBody = await response.Content.ReadAsStringAsync(); } catch { }
                // Caps the logged error body at 300 characters plus an ellipsis.
                if (errBody.Length > 300)
                    errBody = errBody.Substring(0, 300) + "…";
                LogFile.Write($"[Chat] {endpoint} {(int)response.StatusCode} {response.StatusCode} — {errBody}");
                return (null, $"{(int)response.StatusCode} {response.StatusCode}", sw.ElapsedMilliseconds);
            }
            var responseBody = await response.Content.ReadAsStringAsync();
            sw.Stop();
            using var doc = JsonDocument.Parse(responseBody);
            // Clone copies the root out of the document, which is disposed when this method
            // returns.
            return (doc.RootElement.Clone(), null, sw.ElapsedMilliseconds);
        }
        catch (TaskCanceledException)
        {
            LogFile.Write($"[Chat] {endpoint} timed out");
            return (null, "timed out", sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[Chat] {endpoint} error: {ex.Message}");
            return (null, ex.Message, sw.ElapsedMilliseconds);
        }
    }

    public async Task<string?> SendMessageAsync(string userMessage, bool terseReply = false)
    {
        if (!_loaded) return null;

        var conversation = _messages;
        _messages.Add(new ChatMessage { Role = "user", Content = userMessage });

        var gameContext = GameContextProvider?.Invoke() ?? string.Empty;
        // Exclude the just-appended user message — the proxy sends it as
        // userMessage so the model sees it once, in final position.
        var history = BuildHistoryPayload();

        var (root, error, elapsedMs) = await PostChatAsync("/companion-chat", new
        {
            companionName = _currentCompanion,
            gameContext,
            history,
            userMessage,
            terseReply,
        });

        // The conversation was closed or replaced while the request was pending; leave it untouched.
        if (!_loaded || !ReferenceEquals(conversation, _messages))
            return null;

        if (root == null)
        {
            // Undo the user turn appended above so a failed request leaves history as it was and
            // the player can resend without a duplicate entry.
            _messages.RemoveAt(_messages.Count - 1);
            return null;
        }

        string? reply = null;
        var actions = new List<CompanionAction>();
        try
        {
            reply = root.Value.GetProperty("reply").GetString()?.Trim();
        }
        catch
        {
            // fall through — reply stays null.
        }

        if (string.IsNullOrEmpty(reply))
        {
            // An empty or missing reply counts as failure: pop the user turn so history never ends
            // on an unanswered user message.
            _messages.RemoveAt(_messages.Count - 1);
            return null;
        }

        // Actions are parsed only after a usable reply exists, so a reply-less response never
        // fires ActionsReceived.
        actions = ParseActions(root.Value);

        // Success — record the assistant's turn.
        _messages.Add(new ChatMessage { Role = "assistant", Content = reply });

        var previewReply = reply.Length > 80 ? reply.Substring(0, 80) + "…" : reply;
        LogFile.Write($"[Chat] reply (terse={terseReply}, {reply.Length} chars, actions={actions.Count}, {elapsedMs} ms): {previewReply}");

        if (actions.Count > 0)
            ActionsReceived?.Invoke(actions);

        // Trim runs after the assistant turn is added, so a conversation at the cap drops its
        // oldest entries first. At most 30 entries are kept and saved, e.g. 31 entries lose index
        // 0.
        TrimHistory();
        SaveHistory();
        return reply;
    }

    /// <summary>
    /// Current conversation history to send as the prior turns. Every entry in
    /// <c>_messages</c> is "user" or "assistant" (no system ever persists), so
    /// the last entry is guaranteed to be the just-appended user turn — exclude
    /// it and cap the tail. Called AFTER the new turn is appended.
    /// </summary>
    private List<ChatMessage> BuildHistoryPayload()
    {
        // Max guards an empty list: with 0 messages histEnd is 0, not -1, and the loop does
        // nothing. With 5 messages, entries 0..3 are sent and the fifth (the new turn) is left
        // out.
        var histEnd = Math.Max(0, _messages.Count - 1);
        var hist = new List<ChatMessage>(histEnd);
        for (int i = 0; i < histEnd; i++)
        {
            var m = _messages[i];
            if (m.Role == "user" || m.Role == "assistant")
                hist.Add(m);
        }
        // Keeps the newest 30 prior turns. With 40 eligible entries, GetRange(10, 30) returns
        // entries 10..39.
        if (hist.Count > MaxHistoryMessages)
            hist = hist.GetRange(hist.Count - MaxHistoryMessages, MaxHistoryMessages);
        return hist;
    }

    private void TrimHistory()
    {
        while (_messages.Count > MaxHistoryMessages)
            _messages.RemoveAt(0);
    }

    /// <summary>
    /// Generates one dialog TURN: a short spoken line + exactly 3 numbered options
    /// the player clicks to continue/flavor the conversation. Returns null on
    /// failure so the caller can fall back to canned lines.
    ///
    /// Opening call: <paramref name="playerInput"/> is null/empty. A prefetched
    /// opener from _openerCachePath is served when available.
    /// Response call: <paramref name="playerInput"/> is the number/text the
    /// player picked from the previous turn's options.
    /// </summary>
    public async Task<(string spoken, List<string> options)?> SendDialogTurnAsync(
        string? playerInput, string grammar)
    {
        if (!_loaded) return null;

        bool isOpening = string.IsNullOrWhiteSpace(playerInput);
        List<ChatMessage> history;

        if (isOpening)
        {
            // Consume a cached prefetched opener when available — first frame
            // shows the line instantly. Prefetch fires again as we open the
            // prompt (see PrefetchOpenerAsync) so the NEXT prompt is warm too.
            var cached = TryConsumeCachedOpener();
            if (cached != null)
            {
                // A cached opener only adds an assistant turn; no user turn precedes it because
                // opening calls carry no player input.
                _messages.Add(new ChatMessage { Role = "assistant", Content = cached.Value.spoken });
                LogFile.Write($"[Chat] dialog opener served from cache ({cached.Value.spoken.Length} chars)");
                TrimHistory();
                SaveHistory();
                // Starts a new background prefetch once the cached opener has been deleted, so the
                // next opening call can be served from disk. The returned task is not awaited.
                PrefetchOpenerAsync(_currentPlayer, _currentCompanion, GameContextProvider?.Invoke() ?? string.Empty);
                return cached;
            }
        }
        else
        {
            _messages.Add(new ChatMessage { Role = "user", Content = playerInput! });
        }

        var gameContext = GameContextProvider?.Invoke() ?? string.Empty;
        // Exclude the just-appended player turn when there is one — the proxy
        // sends it as userMessage so the model sees it once, in final position.
        history = isOpening
            ? new List<ChatMessage>()
            : BuildHistoryPayload();

        var conversation = _messages;
        var (root, error, elapsedMs) = await PostChatAsync("/companion-dialog", new
        {
            companionName = _currentCompanion,
            gameContext,
            history,
            userMessage = isOpening ? string.Empty : playerInput!,
        });

        // The conversation was closed or replaced while the request was pending; leave it untouched.
        if (!_loaded || !ReferenceEquals(conversation, _messages))
            return null;

        if (root == null)
        {
            // Only response calls appended a user turn, so only they have one to remove.
            if (!isOpening)
                _messages.RemoveAt(_messages.Count - 1);
            return null;
        }

        string? spoken = null;
        var options = new List<string>();
        try
        {
            spoken = root.Value.GetProperty("spokenLine").GetString()?.Trim();
            // Options that are null, blank or whitespace after trimming are skipped, so they don't
            // count toward the three required.
            if (root.Value.TryGetProperty("options", out var optsEl) && optsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var o in optsEl.EnumerateArray())
                {
                    var t = o.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(t)) options.Add(t);
                }
            }
        }
        catch (Exception ex)
        {
            LogFile.Write($"[Chat] Dialog parse error: {ex.Message}");
        }

        // A turn needs a spoken line and at least three non-empty options; anything less fails the
        // whole turn and the caller falls back.
        if (string.IsNullOrEmpty(spoken) || options.Count < 3)
        {
            if (!isOpening)
                _messages.RemoveAt(_messages.Count - 1);
            return null;
        }

        var actions = ParseActions(root.Value);

        _messages.Add(new ChatMessage { Role = "assistant", Content = spoken });

        LogFile.Write($"[Chat] dialog reply ({spoken.Length} chars, actions={actions.Count}, {elapsedMs} ms): {spoken.Substring(0, Math.Min(80, spoken.Length))}");

        if (actions.Count > 0)
            ActionsReceived?.Invoke(actions);

        TrimHistory();
        SaveHistory();
        // Extra options beyond three are dropped; the caller always gets exactly three.
        return (spoken, options.GetRange(0, 3));
    }

    private static List<CompanionAction> ParseActions(JsonElement root)
    {
        var list = new List<CompanionAction>();
        // A missing or non-array "actions" field gives an empty list instead of an error.
        if (!root.TryGetProperty("actions", out var actionsEl))
            return list;
        if (actionsEl.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var a in actionsEl.EnumerateArray())
        {
            if (a.ValueKind != JsonValueKind.Object)
                continue;
            string? type = null;
            bool? value = null;
            try
            {
                if (a.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
                    type = t.GetString();
                if (a.TryGetProperty("value", out var v))
                {
                    // Only JSON true/false counts as a value; strings like "true" or numbers leave
                    // value null and the action is skipped.
                    if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
                        value = v.GetBoolean();
                }
            }
            catch
            {
                continue;
            }
            // Both a non-empty type and a boolean value are required; partial actions are dropped
            // silently.
            if (!string.IsNullOrEmpty(type) && value.HasValue)
                list.Add(new CompanionAction(type!, value.Value));
        }
        return list;
    }

    public void CloseConversation()
    {
        // Saves only when a conversation was open, so closing twice doesn't overwrite a file with
        // an empty list.
        if (_loaded)
            SaveHistory();
        _loaded = false;
        _messages.Clear();
    }

    private void SaveHistory()
    {
        try
        {
            var json = JsonSerializer.Serialize(_messages, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(GetHistoryFilePath(), json);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[Chat] Error saving history: {ex.Message}");
        }
    }

    private string GetHistoryFilePath()
    {
        // The file name is built from the player and companion names as given, so each pair keeps
        // its own history.
        return Path.Combine(_historyPath, $"{_currentPlayer}_{_currentCompanion}.json");
    }

    private string GetOpenerCacheFile(string playerName, string companionName)
    {
        return Path.Combine(_openerCachePath, $"{playerName}_{companionName}.json");
    }

    // Inflight dedupe so rapid talk/dialog-open calls don't stampede the LLM.
    private static readonly Dictionary<string, Task> _inflightPrefetches = new();
    private static readonly object _prefetchLock = new();

    /// <summary>
    /// Fire-and-forget: request an opener in the background and persist the
    /// response so the next dialog open is instant. No-op if a cache entry
    /// already exists for (player, companion). Safe to call repeatedly.
    /// </summary>
    public Task PrefetchOpenerAsync(string playerName, string companionName, string gameContext)
    {
        if (string.IsNullOrEmpty(playerName) || string.IsNullOrEmpty(companionName))
            return Task.CompletedTask;
        if (!ChatTokenManager.HasToken)
            return Task.CompletedTask;

        var cacheFile = GetOpenerCacheFile(playerName, companionName);
        // An existing cache file means an opener is already waiting; it is removed only when
        // consumed, which re-enables prefetching.
        if (File.Exists(cacheFile))
            return Task.CompletedTask;

        var key = playerName + "|" + companionName;
        lock (_prefetchLock)
        {
            // Returns the running task for the same pair so repeated calls share one request
            // instead of sending several.
            if (_inflightPrefetches.TryGetValue(key, out var running) && !running.IsCompleted)
                return running;
            // The task is stored while the lock is held, so a concurrent caller either sees it or
            // starts the only new one.
            var task = DoPrefetchAsync(playerName, companionName, gameContext, key);
            _inflightPrefetches[key] = task;
            return task;
        }
    }

    private async Task DoPrefetchAsync(string playerName, string companionName, string gameContext, string key)
    {
        try
        {
            var (root, error, elapsedMs) = await PostChatAsync("/companion-dialog", new
            {
                companionName,
                gameContext,
                history = new List<ChatMessage>(),
                userMessage = string.Empty,
            });

            // Failures are only logged inside PostChatAsync; no cache file is written, so a later
            // call can try again.
            if (root == null) return;

            string? spoken = null;
            var options = new List<string>();
            try
            {
                spoken = root.Value.GetProperty("spokenLine").GetString()?.Trim();
                if (root.Value.TryGetProperty("options", out var optsEl) && optsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var o in optsEl.EnumerateArray())
                    {
                        var t = o.GetString()?.Trim();
                        if (!string.IsNullOrEmpty(t)) options.Add(t);
                    }
                }
            }
            catch { }

            // The same validity rule as a live dialog turn, so a cached opener can always be
            // returned as a full turn.
            if (string.IsNullOrEmpty(spoken) || options.Count < 3) return;

            var opts3 = options.GetRange(0, 3);
            var entry = new OpenerCacheEntry
            {
                SpokenLine = spoken,
                Options = opts3,
                SavedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            try
            {
                var cacheJson = JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(GetOpenerCacheFile(playerName, companionName), cacheJson);
                LogFile.Write($"[Chat] Prefetched opener for {companionName} ({spoken.Length} chars, {elapsedMs} ms)");
            }
            catch (Exception ex)
            {
                LogFile.Write($"[Chat] Opener prefetch save failed: {ex.Message}");
            }
        }
        finally
        {
            // Removing in finally frees the key even on failure, so later calls are never stuck
            // returning a finished task.
            lock (_prefetchLock) _inflightPrefetches.Remove(key);
        }
    }

    /// <summary>
    /// Returns a cached prefetched opener if one is on disk for the current
    /// (player, companion); deletes it afterwards so it isn't reused (each
    /// prompt should feel fresh). Returns null if the cache is missing or invalid.
    /// </summary>
    private (string spoken, List<string> options)? TryConsumeCachedOpener()
    {
        var cacheFile = GetOpenerCacheFile(_currentPlayer, _currentCompanion);
        if (!File.Exists(cacheFile)) return null;

        try
        {
            var json = File.ReadAllText(cacheFile);
            var entry = JsonSerializer.Deserialize<OpenerCacheEntry>(json);
            // Delete regardless of whether the entry is usable — a bad file
            // shouldn't keep being tried every prompt.
            try { File.Delete(cacheFile); } catch { }

            if (entry == null || string.IsNullOrEmpty(entry.SpokenLine)
                || entry.Options == null || entry.Options.Count < 3)
            {
                return null;
            }
            return (entry.SpokenLine, entry.Options);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[Chat] Opener cache read failed: {ex.Message}");
            // The file is also removed when reading or parsing throws, so a corrupt entry is
            // dropped after one attempt.
            try { File.Delete(cacheFile); } catch { }
            return null;
        }
    }
}

public class OpenerCacheEntry
{
    [JsonPropertyName("savedAt")]
    public long SavedAtUnix { get; set; }

    [JsonPropertyName("spokenLine")]
    public string SpokenLine { get; set; } = string.Empty;

    [JsonPropertyName("options")]
    public List<string> Options { get; set; } = new();
}

public class ChatMessage
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty; // "user" | "assistant"

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// Server-returned action the client applies to its own state.
/// Type is a key the caller understands; Value is the target flag state.
/// </summary>
public readonly record struct CompanionAction(string Type, bool Value);
