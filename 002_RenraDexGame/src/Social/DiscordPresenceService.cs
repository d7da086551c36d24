/*
 * Publishes the player's current activity to Discord Rich Presence through a DiscordRPC client
 * held by a lazily created singleton. Initialize connects once, records the session start shown as
 * elapsed time, and pushes the first presence; any failure is logged and leaves the service
 * inactive. Update, fed the frame's elapsed seconds, pumps the client every second and rebuilds
 * the presence every 15 seconds from the current scene of the game's SceneManager. Dispose clears
 * the status, releases the client and drops the singleton, so the next Instance access yields a
 * new service that must be initialized again.
 */
using System;
using DiscordRPC;
using DiscordRPC.Logging;
using Game1 = RenraDex.Game.Game1;
using RenraDex.Core;
using RenraDex.Game.Scenes;
using RenraDex.Core.Models.Entities;
using LogFile = RenraDex.Core.LogFile;

namespace RenraDex.Game.Social;

/// <summary>
/// Discord Rich Presence integration — shows current game state on Discord.
/// Gracefully degrades if Discord is not running or SDK unavailable.
/// </summary>
public class DiscordPresenceService : IDisposable
{
    private const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";

    /// <summary>
    /// Created on first Instance access and cleared by Dispose.
    /// </summary>
    private static DiscordPresenceService? _instance;
    private DiscordRpcClient? _client;
    /// <summary>
    /// Set only after the client starts without an exception; Update does nothing until it is true.
    /// </summary>
    private bool _initialized;

    // Tick timer — invoke Discord callbacks at ~1s intervals from the game loop
    private float _invokeTimer;
    /// <summary>
    /// Both timers reset to zero when they fire, so any time past the interval is dropped rather
    /// than carried over.
    /// </summary>
    private float _presenceTimer;
    private const float InvokeIntervalSeconds = 1f;
    private const float PresenceIntervalSeconds = 15f;

    private DateTime _sessionStart;

    public static DiscordPresenceService Instance => _instance ??= new DiscordPresenceService();

    private DiscordPresenceService() { }

    /// <summary>
    /// Initialize Discord RPC. Safe to call even if Discord is not running.
    /// </summary>
    public void Initialize()
    {
        // Once initialization succeeds, further calls do nothing; after a failure the flag stays
        // false, so a later call tries again.
        if (_initialized) return;
        try
        {
            // LogLevel.None silences the library's console logging; the handlers below report
            // connection results to LogFile instead.
            _client = new DiscordRpcClient(ApplicationId)
            {
                Logger = new ConsoleLogger(LogLevel.None)
            };

            // Handlers are registered before _client.Initialize() starts the connection.
            _client.OnReady += (_, e) =>
                LogFile.Write($"[Discord] Connected as {e.User.Username}");

            _client.OnConnectionFailed += (_, _) =>
                LogFile.Write("[Discord] Connection failed — Discord may not be running");

            _client.Initialize();
            // Set once per successful initialization; every presence reuses it, so the elapsed
            // time runs from here, not from the latest scene change.
            _sessionStart = DateTime.UtcNow;
            _initialized = true;
            UpdatePresence();
            LogFile.Write("[Discord] Rich Presence initialized");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[Discord] Init error (non-fatal): {ex.Message}");
            // Clearing the client makes Update, UpdatePresence and Dispose return early.
            _client = null;
        }
    }

    /// <summary>
    /// Call every frame from Game1.Update() with elapsed seconds.
    /// </summary>
    public void Update(float deltaSeconds)
    {
        if (!_initialized || _client == null) return;

        _invokeTimer += deltaSeconds;
        // At 60 frames per second this fires about every 60 frames.
        if (_invokeTimer >= InvokeIntervalSeconds)
        {
            _invokeTimer = 0f;
            // A failed Invoke returns early, skipping the presence check for this frame; the timer
            // has already been reset.
            try { _client.Invoke(); }
            catch (Exception ex) { LogFile.Write($"[Discord] Invoke error (non-fatal): {ex.Message}"); return; }
        }

        _presenceTimer += deltaSeconds;
        // Scene changes therefore show on Discord up to 15 s late.
        if (_presenceTimer >= PresenceIntervalSeconds)
        {
            _presenceTimer = 0f;
            UpdatePresence();
        }
    }

    // =========================================================================
    // Presence builders
    // =========================================================================

    private void UpdatePresence()
    {
        if (_client == null || !_client.IsInitialized) return;
        try
        {
            var presence = BuildPresence();
            _client.SetPresence(presence);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[Discord] Presence build error (non-fatal): {ex.Message}");
        }
    }

    private RichPresence BuildPresence()
    {
        // With no game instance or scene manager the scene is null and falls to the last branch,
        // as does any scene not matched, such as BootScene.
        var scene = Game1.Instance?.SceneManager?.CurrentScene;

        string details, state;

        // Only the first matching type test applies.
        if (scene is WorldScene ws)
        {
            (details, state) = BuildWorldPresence(ws);
        }
        else if (scene is CharacterSelectScene)
        {
            details = "Selecting Character";
            state = "Character Select";
        }
        else if (scene is CharacterCreateScene)
        {
            details = "Creating Character";
            state = "Character Creation";
        }
        else if (scene is LoginScene || scene is ServerSelectScene)
        {
            details = "In Menus";
            state = "Logging In";
        }
        else
        {
            details = "Starting Up";
            state = "Loading";
        }

        // Timestamps built from _sessionStart give the elapsed clock; LargeImageKey names an image
        // asset by key.
        return new RichPresence
        {
            Details = details,
            State = state,
            Timestamps = new Timestamps(_sessionStart),
            Assets = new Assets
            {
                LargeImageKey = "logo_large",
                LargeImageText = "Forge & Conquer"
            }
        };
    }

    private static (string details, string state) BuildWorldPresence(WorldScene ws)
    {
        // Before the local player exists the world scene reports a generic loading state.
        var player = ws.LocalPlayer;
        if (player == null)
            return ("In Game", "Loading World");

        string charClass = GetClassName(player.Class);
        // For example, a level 70 TrojanMaster in a guild yields "Level 70 Trojan" and "in <map
        // name> | <guild>".
        string level = $"Level {player.Level} {charClass}";
        string map = GetMapName(player.MapID);
        string location = $"in {map}";

        // Guild line
        if (!string.IsNullOrEmpty(player.GuildName))
            location += $" | {player.GuildName}";

        return (level, location);
    }

    /// <summary>
    /// The base, Master and Star tiers collapse to one base name; any class not listed shows its
    /// enum name.
    /// </summary>
    private static string GetClassName(CharacterClass charClass) => charClass switch
    {
        CharacterClass.Trojan or
        CharacterClass.TrojanMaster or
        CharacterClass.TrojanStar => "Trojan",

        CharacterClass.Warrior or
        CharacterClass.WarriorMaster or
        CharacterClass.WarriorStar => "Warrior",

        CharacterClass.Archer or
        CharacterClass.ArcherMaster or
        CharacterClass.ArcherStar => "Archer",

        CharacterClass.Ninja or
        CharacterClass.NinjaMaster or
        CharacterClass.NinjaStar => "Ninja",

        CharacterClass.Monk or
        CharacterClass.MonkMaster or
        CharacterClass.MonkStar => "Monk",

        CharacterClass.Pirate or
        CharacterClass.PirateMaster or
        CharacterClass.PirateStar => "Pirate",

        CharacterClass.Taoist => "Taoist",

        CharacterClass.FireTaoist or
        CharacterClass.FireTaoistMaster or
        CharacterClass.FireTaoistStar => "Fire Taoist",

        CharacterClass.WaterTaoist or
        CharacterClass.WaterTaoistMaster or
        CharacterClass.WaterTaoistStar => "Water Taoist",

        _ => charClass.ToString()
    };

    private static string GetMapName(uint mapId)
    {
        // The uint id is cast to int for the registry; with no entry or no display name the text
        // falls back to, for example, "Map 1002".
        var entry = RenraDex.Core.Maps.MapRegistry.GetMapEntry((int)mapId);
        return entry?.DisplayName ?? $"Map {mapId}";
    }

    // =========================================================================
    // Dispose
    // =========================================================================

    public void Dispose()
    {
        // Does nothing if initialization never succeeded or Dispose already ran.
        if (_client == null) return;
        try
        {
            // Clearing first removes the status from Discord before the connection closes.
            _client.ClearPresence();
            _client.Dispose();
            LogFile.Write("[Discord] Rich Presence disposed");
        }
        catch (Exception ex) { LogFile.Write($"[Discord] Dispose error (non-fatal): {ex.Message}"); }

        _client = null;
        _initialized = false;
        // Dropping the singleton makes the next Instance access build a new, uninitialized
        // service.
        _instance = null;
    }
}
