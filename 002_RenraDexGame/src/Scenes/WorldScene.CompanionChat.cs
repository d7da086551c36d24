using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Chat;
using RenraDex.Core.Maps;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Movement;
using RenraDex.Core.Network;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Models.Items;
using RenraDex.Game.Audio;
using RenraDex.Game.Audio.TTS;
using RenraDex.Game.Combat;
using RenraDex.Game.Maps;
using RenraDex.Game.AI;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;

namespace RenraDex.Game.Scenes;


public partial class WorldScene : Scene
{
    /// <summary>
    /// Debug chat command: 'companionmodel &lt;id&gt;' sets a session-only override so the
    /// next gamepad companion spawn uses a fixed mesh id.
    /// Usage: 'companionmodel off' / 'clear' / '0' clears the override.
    /// No persistence — the override resets on game restart.
    /// </summary>
    private bool HandleCompanionModelCommand(string[] parts)
    {
        if (parts.Length < 2)
        {
            _chatManager!.AddSystemMessage("Usage: companionmodel <50010|50020|50030|50040|off>");
            return true;
        }

        string arg = parts[1];
        if (arg.Equals("off", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("clear", StringComparison.OrdinalIgnoreCase) ||
            arg == "0")
        {
            _companionModelOverride = 0;
            _chatManager!.AddSystemMessage("Companion model override cleared.");
            return true;
        }

        if (!int.TryParse(arg, out int modelId) || modelId <= 0)
        {
            _chatManager!.AddSystemMessage("Usage: companionmodel <50010|50020|50030|50040|off>");
            return true;
        }

        _companionModelOverride = modelId;
        int idx = Array.IndexOf(KnownCompanionMeshes, modelId);
        if (idx < 0)
        {
            _chatManager!.AddSystemMessage(
                $"Companion model override -> {modelId} (not a known companion mesh; only 50010 is " +
                $"encoded — clips for others may be missing, so nothing will draw).");
        }
        else if (modelId != 50010)
        {
            _chatManager!.AddSystemMessage(
                $"Companion model override -> {modelId} (only 50010 is encoded so far; clips for " +
                $"this mesh may be missing → nothing draws).");
        }
        else
        {
            _chatManager!.AddSystemMessage($"Companion model override -> {modelId}.");
        }
        return true;
    }

    // ==================== Companion Chat System ====================

    /// <summary>UID of the companion the world chat conversation was opened with.</summary>
    private uint _worldChatCompanionUid;

    /// <summary>
    /// Intercepts local chat messages addressed to a spawned companion.
    /// A companion owned by another player answers with a rejection line. Otherwise the
    /// player's message is echoed locally and the companion responds via WorldChatService.
    /// </summary>
    private bool HandleCompanionChatMessage(string message, string targetName)
    {
        // Names outside CompanionNames return false so the normal chat path handles the message;
        // the name is checked before the entity search below.
        if (!CompanionNames.Contains(targetName))
            return false;

        // Find a spawned companion Player entity with matching name (gamepad or civilian).
        var companion = _worldState?.Players.FirstOrDefault(p => p.IsCompanion && p.Name != null &&
            p.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase));

        if (companion == null)
            return false; // Companion isn't spawned — let the normal tunnel path handle it.

        // With no local player the UID is 0, so any companion with a nonzero master counts as
        // owned by someone else and gets a rejection line.
        uint localUid = _worldState?.LocalPlayer?.UID ?? 0;

        // Civilian owned by another player — answer with a rejection line.
        if (companion.CivilianMasterUID != 0 && companion.CivilianMasterUID != localUid)
        {
            // The rejection line is shown locally only. No AI request is made and no chat token is
            // needed, so it works while signed out of the AI service.
            string civRejection = GetCompanionRejectionLine(companion.Mesh);
            string playerName = _worldState?.LocalPlayer?.Name ?? "Player";
            _chatManager!.AddLocalMessage($"To {targetName}: {message}", MsgMessage.ChatMode.Whisper, playerName);

            _chatManager!.AddLocalMessage(civRejection, MsgMessage.ChatMode.Whisper, targetName);
            float renderScale = UI.PerformanceSettings.RenderScaleFloat;
            var civFont = this.Game.CinzelFontSystem.GetFont(14f * renderScale);
            _chatBubbleDisplay!.AddBubble(companion.UID, civRejection, civFont, 200f * renderScale);

            if ((_serverTTSService?.IsInitialized ?? false) &&
                ServerTTSService.IsSupported((int)companion.Mesh))
            {
                PlayCompanionReactionTTS(civRejection, (int)companion.Mesh);
            }
            return true;
        }

        // Only proceed when the chat token is available.
        if (!ChatTokenManager.HasToken)
            return false;

        string localPlayerName = _worldState?.LocalPlayer?.Name ?? "Player";

        // Echo the player's side of the conversation to the chat panel locally.
        _chatManager!.AddLocalMessage($"To {targetName}: {message}", MsgMessage.ChatMode.Whisper, localPlayerName);

        // Player bubble: directly over the local player's head.
        if (_worldState?.LocalPlayer != null)
        {
            float renderScale = UI.PerformanceSettings.RenderScaleFloat;
            var playerFont = this.Game.CinzelFontSystem.GetFont(14f * renderScale);
            _chatBubbleDisplay!.AddBubble(_worldState.LocalPlayer.UID, message, playerFont, 200f * renderScale);
        }

        // The service is created lazily once. Its ActionsReceived handler is set on every message,
        // so actions go to the companion addressed now.
        if (_worldChatService == null)
        {
            _worldChatService = new CompanionChatService();
            _worldChatService.GameContextProvider = BuildGameContext;
        }
        // Actions parsed from the AI reply are applied as companion toggle packets.
        _worldChatService.ActionsReceived = actions => ApplyCompanionActions(companion, actions);

        // An open conversation is reused only for the companion it was opened with; addressing a
        // different companion opens that companion's own conversation.
        if (!_worldChatService.IsConversationActive || _worldChatCompanionUid != companion.UID)
            _worldChatService.OpenConversation(localPlayerName, targetName);
        _worldChatCompanionUid = companion.UID;

        // The send runs fire-and-forget. It returns true at once so the message is treated as
        // handled, and the reply is shown whenever the task completes.
        _ = SendWorldChatToCompanion(message, companion);
        return true;
    }

    /// <summary>
    /// Sends the player's message to WorldChatService as a gamepad companion message.
    /// The reply is added to the chat panel, bubbled over the companion's head and
    /// spoken via server TTS when supported, otherwise via the civilian chatter system.
    /// </summary>
    private async Task SendWorldChatToCompanion(string message, Player companion)
    {
        // The thinking indicator is cleared in finally so it never stays up when SendMessageAsync
        // throws. The exception itself still escapes into the discarded task.
        _chatBubbleDisplay!.SetThinking(companion.UID, true);
        string? reply;
        try
        {
            reply = await _worldChatService!.SendMessageAsync(message, terseReply: true);
        }
        finally
        {
            _chatBubbleDisplay!.SetThinking(companion.UID, false);
        }
        // A null reply means nothing is shown or spoken, but the player's own echo and bubble stay
        // in place.
        if (reply == null) return;

        _chatManager!.AddLocalMessage(reply, MsgMessage.ChatMode.Whisper, companion.Name);

        float renderScale = UI.PerformanceSettings.RenderScaleFloat;
        var companionFont = this.Game.CinzelFontSystem.GetFont(14f * renderScale);
        _chatBubbleDisplay!.AddBubble(companion.UID, reply, companionFont, 200f * renderScale);

        // Server TTS is used only for meshes it supports. Every other companion falls back to the
        // civilian chatter voice, so each reply is spoken exactly once.
        if ((_serverTTSService?.IsInitialized ?? false) &&
            ServerTTSService.IsSupported((int)companion.Mesh))
        {
            PlayCompanionReactionTTS(reply, (int)companion.Mesh);
        }
        else
        {
            _civilianChatterSystem?.SpeakMessage(companion.UID, companion.Body, reply);
        }
    }

    /// <summary>
    /// Starts a background AI opener prefetch for the companion the player just approached.
    /// </summary>
    private void PrefetchAIDialogOpener(Player companion)
    {
        if (companion == null || _worldState?.LocalPlayer == null) return;
        if (!ChatTokenManager.HasToken) return;

        string playerName = _worldState.LocalPlayer.Name ?? "Player";
        string companionName = companion.Name ?? string.Empty;
        // A nameless companion cannot be addressed, so no opener is fetched for it.
        if (string.IsNullOrEmpty(companionName)) return;

        // This is a separate service instance from the chat one, so a prefetch does not touch the
        // open conversation. It has no ActionsReceived handler, so prefetched replies cannot
        // toggle companion state.
        if (_aiPrefetchService == null)
        {
            _aiPrefetchService = new CompanionChatService();
            _aiPrefetchService.GameContextProvider = BuildGameContext;
        }

        string gameContext = BuildGameContext();
        // Not awaited. The prefetch runs in the background, and any failure inside it is not seen
        // here.
        _aiPrefetchService.PrefetchOpenerAsync(playerName, companionName, gameContext);
    }

    /// <summary>
    /// Applies CompanionActions from the AI reply by sending the MsgCivilianAction toggle
    /// packet for each change. Only emits when the value differs from the current client state.
    /// </summary>
    private void ApplyCompanionActions(Player? companion, IReadOnlyList<CompanionAction> actions)
    {
        if (companion == null || _networkManager == null || actions == null || actions.Count == 0)
            return;

        // Each action flips its toggle only when the requested value differs from the current
        // state, because the packets toggle rather than set. For example, set_hunt=true while
        // CivilianIsHunting is already true sends nothing. Sending a second toggle would turn
        // hunting off.
        foreach (var action in actions)
        {
            byte[]? packet = null;
            // Action types other than the four listed leave packet null and are skipped silently.
            switch (action.Type)
            {
                case "set_follow":
                    // This compares local client state, which may lag the server. Two actions of
                    // the same type in one reply would both see the old value and both send a
                    // toggle.
                    if (companion.CivilianIsFollowing != action.Value)
                        packet = MsgCivilianAction.CreateToggleFollow(companion.UID);
                    break;
                case "set_hunt":
                    if (companion.CivilianIsHunting != action.Value)
                        packet = MsgCivilianAction.CreateToggleHunt(companion.UID);
                    break;
                case "set_loot":
                    if (companion.CivilianIsLooting != action.Value)
                        packet = MsgCivilianAction.CreateToggleLoot(companion.UID);
                    break;
                case "set_butcher":
                    if (companion.CivilianIsButchering != action.Value)
                        packet = MsgCivilianAction.CreateToggleButcher(companion.UID);
                    break;
            }

            if (packet != null)
            {
                _networkManager.SendRaw(packet);
                LogFile.Write($"[Companion AI] Applied {action.Type}={action.Value} for {companion.Name}");
            }
        }
    }

    /// <summary>
    /// Builds the game context string for AI prompts from local player stats,
    /// equipment, bag, skills, location, companions and surroundings.
    /// </summary>
    private string BuildGameContext()
    {
        var lp = _worldState?.LocalPlayer;
        // No local player means an empty context string; callers still send it.
        if (lp == null) return string.Empty;

        var sb = new System.Text.StringBuilder();

        // Character profile
        sb.AppendLine($"Player: {lp.Name}, Level {lp.Level} {lp.Class}{(lp.Reborn > 0 ? $" (Reborn x{lp.Reborn})" : "")}, PK mode: {lp.PKMode}");
        sb.AppendLine($"HP: {lp.HitPoints}/{lp.MaxHitPoints}, MP: {lp.Mana}/{lp.MaxMana}, Stamina: {lp.Stamina}/{lp.MaxStamina}");
        sb.AppendLine($"Attack: {lp.MinAttack}-{lp.MaxAttack}, Defense: {lp.Defense}, MagicAtk: {lp.MagicAttack}");
        sb.AppendLine($"Silver: {lp.Money:N0}, CP: {lp.ConquerPoints:N0}, Bound CP: {lp.BoundConquerPoints:N0}");
        if (_dayCycleClock != null)
        {
            sb.AppendLine($"Time of day: {_dayCycleClock.CurrentTimeOfDay}");
        }

        // Equipped items — names via ItemTypeLoader, only slots that have gear.
        if (_inventory != null)
        {
            // The slot order here sets the order in the Equipped line. Empty slots are left out
            // entirely rather than listed as empty.
            var equipSlots = new (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition slot, string label)[]
            {
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.Helmet, "Helmet"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.Necklace, "Necklace"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.Armor, "Armor"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.RightHand, "Right hand"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.LeftHand, "Left hand"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.Ring, "Ring"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.Talisman, "Talisman"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.Boots, "Boots"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.Garment, "Garment"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.AttackTalisman, "Atk Talisman"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.DefensiveTalisman, "Def Talisman"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.Steed, "Steed"),
                (RenraDex.Core.Network.Packets.MsgItemUsage.EquipPosition.SteedArmor, "Steed Armor"),
            };
            var equippedParts = new System.Collections.Generic.List<string>();
            foreach (var (slot, label) in equipSlots)
            {
                var item = _inventory.GetEquipment(slot);
                if (item is not null)
                {
                    // Items missing from ItemTypeLoader are shown by id, for example "#410301",
                    // instead of being dropped.
                    string name = RenraDex.Core.Models.Items.ItemTypeLoader.GetItemType(item.ItemID)?.Name ?? $"#{item.ItemID}";
                    string plus = item.Plus > 0 ? $" +{item.Plus}" : "";
                    equippedParts.Add($"{label}: {name}{plus}");
                }
            }
            if (equippedParts.Count > 0)
                sb.AppendLine($"Equipped: {string.Join("; ", equippedParts)}");
        }

        // Bag contents — first 12 items (limiting prompt size).
        if (_inventory != null && _inventory.ItemCount > 0)
        {
            // Only the first 12 bag items are named, to keep the prompt small. With 17 items the
            // line ends ", … +5 more". The denominator is a fixed 40 rather than a value read from
            // the inventory.
            var items = _inventory.Items.ToList();
            var names = items.Take(12).Select(it =>
            {
                string nm = RenraDex.Core.Models.Items.ItemTypeLoader.GetItemType(it.ItemID)?.Name ?? $"#{it.ItemID}";
                return it.StackSize > 1 ? $"{nm} x{it.StackSize}" : nm;
            });
            // The "more" count uses the enumerated list, while the header uses ItemCount. The two
            // can differ if Items and ItemCount disagree.
            string more = items.Count > 12 ? $", … +{items.Count - 12} more" : "";
            sb.AppendLine($"Bag ({_inventory.ItemCount}/{40}): {string.Join(", ", names)}{more}");
        }

        // Current location
        string mapName = MapRegistry.GetMapEntry((int)_worldState!.CurrentMapID)?.DisplayName
                         ?? $"Map {_worldState.CurrentMapID}";
        sb.AppendLine($"Location: {mapName} ({lp.X}, {lp.Y})");

        // Learned skills
        if (_skillManager != null && _skillManager.LearnedSpells.Count > 0)
        {
            sb.AppendLine($"Spells learned: {_skillManager.LearnedSpells.Count}");
        }

        // Named companion entities in the world state.
        var companions = _worldState.Players
            .Where(p => p.IsCompanion && !string.IsNullOrEmpty(p.Name))
            .ToList();
        if (companions.Count > 0)
        {
            var cps = companions.Select(c =>
            {
                var toggles = new System.Collections.Generic.List<string>();
                if (c.CivilianIsFollowing) toggles.Add("Follow");
                if (c.CivilianIsHunting) toggles.Add("Hunt");
                if (c.CivilianIsLooting) toggles.Add("Collect");
                if (c.CivilianIsButchering) toggles.Add("Butcher");
                // Affinity tiers: 90 and above is Bonded, 60 to 89 is Trusted, 30 to 59 is
                // Familiar, and anything lower, including negatives, is Wary. For example, 75
                // gives "bond 75/100 Trusted".
                string tierName = c.CivilianAffinity switch { >= 90 => "Bonded", >= 60 => "Trusted", >= 30 => "Familiar", _ => "Wary" };
                string tog = toggles.Count > 0 ? string.Join(",", toggles) : "idle";
                return $"{c.Name}[bond {c.CivilianAffinity}/100 {tierName}, {tog}]";
            });
            sb.AppendLine($"Companions present: {string.Join(", ", cps)}");
        }

        // Nearest other players (up to 5)
        var nearbyPlayers = _worldState.Players
            .Where(p => p.UID != lp.UID && !p.IsMonster && !p.IsCompanion && p.Name != null)
            .OrderBy(p => Math.Abs(p.X - lp.X) + Math.Abs(p.Y - lp.Y))
            .Take(5)
            .Select(p => $"{p.Name}(Lv{p.Level})");
        string nearbyStr = string.Join(", ", nearbyPlayers);
        if (!string.IsNullOrEmpty(nearbyStr))
        {
            sb.AppendLine($"Nearby players: {nearbyStr}");
        }

        // Nearby monsters
        var nearbyMonsters = _worldState.Players
            .Where(p => p.IsMonster && p.HitPoints > 0)
            .OrderBy(p => Math.Abs(p.X - lp.X) + Math.Abs(p.Y - lp.Y))
            .Take(5)
            .Select(p => p.Name ?? "Unknown");
        string monsterStr = string.Join(", ", nearbyMonsters);
        if (!string.IsNullOrEmpty(monsterStr))
        {
            sb.AppendLine($"Nearby monsters: {monsterStr}");
        }

        // Nearby NPCs
        var nearbyNpcs = _worldState.Npcs
            .Where(n => n.Alive && !string.IsNullOrEmpty(n.Name))
            .OrderBy(n => Math.Abs(n.X - lp.X) + Math.Abs(n.Y - lp.Y))
            .Take(6)
            .Select(n => n.Name!);
        string npcStr = string.Join(", ", nearbyNpcs);
        if (!string.IsNullOrEmpty(npcStr))
        {
            sb.AppendLine($"Nearby NPCs: {npcStr}");
        }

        // Guild (if the player is in one)
        if (!string.IsNullOrEmpty(lp.GuildName))
        {
            sb.AppendLine($"Guild: {lp.GuildName}");
        }

        return sb.ToString();
    }

    // ==================== Curtain Transition ====================

    /// <summary>
    /// Sets the curtain transition textures used when the scene opens.
    /// </summary>
    public void SetCurtainTransition(Texture2D dragon, Texture2D barTop, Texture2D barBottom,
        Texture2D? barShine = null, RenraDex.Game.Rendering.LoginDragonShine? dragonShine = null)
    {
        _curtainDragon = dragon;
        _curtainDragonShine = dragonShine;
        _curtainBarTop = barTop;
        _curtainBarBottom = barBottom;
        _curtainBarShine = barShine;
        _curtainProgress = 0;
        _curtainOpening = false;
        // The curtain runs only when at least one of the three main textures is present. A shine
        // texture on its own does not activate it, and progress always restarts at 0 in the closed
        // state.
        _curtainActive = dragon != null || barTop != null || barBottom != null;

        if (_curtainActive)
        {
            LogFile.Write($"[WorldScene] Curtain transition set, will open after initialization");
        }
    }

    /// <summary>
    /// Returns the approximate VRAM usage in bytes for all simulated NPC sprite textures.
    /// </summary>
    public long GetSpriteVramBytes()
    {
        return _simulatedNpcSystem?.SpriteVramBytes ?? 0L;
    }

    /// <summary>
    /// Returns the current sprite quality tier name for the diagnostics overlay.
    /// </summary>
    public string GetSpriteQualityTier()
    {
        return _simulatedNpcSystem?.QualityTierName ?? "N/A";
    }

    /// <summary>
    /// Gets the local player entity, or null if no player is in the world.
    /// </summary>
    public Player? LocalPlayer => _worldState!.LocalPlayer;

    /// <summary>
    /// Returns true when the scene is currently in inspect mode.
    /// </summary>
    public bool IsInspectMode => _inspectMode;

    /// <summary>
    /// Enters inspect mode.
    /// </summary>
    public void EnterInspectMode()
    {
        _inspectMode = true;
        LogFile.Write("[Inspect] entered inspect mode");
    }

    /// <summary>
    /// Exits inspect mode.
    /// </summary>
    public void ExitInspectMode()
    {
        // Exiting is a no-op when not in inspect mode, so the log only records real transitions.
        // Entering always logs, even if already in inspect mode.
        if (!_inspectMode) return;
        _inspectMode = false;
        LogFile.Write("[Inspect] exited inspect mode");
    }

    public RenraDex.Game.UI.Theme? Theme { get; init; }

    /// <summary>
    /// Handles spell selection from StatusWindow (via BottomHud).
    /// </summary>
    private void OnStatusWindowSpellSelected(ushort spellId)
    {
        // Spell id 0 is the deselect signal, not a real spell.
        if (spellId == 0)
        {
            // Deselect
            _skillManager!.ClearSelection();
            DebugConsole.Instance.Log("Spell deselected");
        }
        else
        {
            // Select the spell
            _skillManager!.SelectSpell(spellId);
            // An id unknown to GetSpell is still passed to SelectSpell. Only the log line is
            // skipped.
            var spell = _skillManager.GetSpell(spellId);
            if (spell != null)
            {
                DebugConsole.Instance.Log($"Spell selected: {spell.Data.Name} (ID: {spellId})");
            }
        }
    }

    /// <summary>
    /// Shows a chat bubble over the sender for local player chat messages.
    /// </summary>
    private void OnLocalChatMessageSent(MsgMessage msg)
    {
        // A sender UID of 0 or empty text produces no bubble, because the bubble needs an entity
        // to attach to.
        if (msg.MessageUID1 != 0 && !string.IsNullOrEmpty(msg.Message))
        {
            // Only conversational modes get bubbles. Other chat modes stay in the chat panel only.
            if (msg.Mode == MsgMessage.ChatMode.Talk ||
                msg.Mode == MsgMessage.ChatMode.Whisper ||
                msg.Mode == MsgMessage.ChatMode.Team ||
                msg.Mode == MsgMessage.ChatMode.Guild ||
                msg.Mode == MsgMessage.ChatMode.Party)
            {
                float renderScale = RenraDex.Game.UI.PerformanceSettings.RenderScaleFloat;
                var bubbleFont = this.Game.CinzelFontSystem.GetFont(14f * renderScale);
                _chatBubbleDisplay!.AddBubble(msg.MessageUID1, msg.Message, bubbleFont, 200f * renderScale);
            }
        }
    }

    public override void LoadContent()
    {
        base.LoadContent();

        // Minimal initialization - just load essential UI for smooth transition
        // Heavy map loading happens on first Update after transition completes

        BeginInventoryUiPreparation();
        // These preparations start before the event subscriptions. Handlers that fire early may
        // therefore find catalogs still loading.
        BeginModelCatalogPreparation();
        BeginMagicCatalogPreparation();
        BeginFallbackTexturePreparation();
        _bottomHud!.BeginInitialization(null);

        LogFile.Write("[WorldScene] LoadContent starting (minimal mode for smooth transition)");

        // Subscribe to network events for packet handling
        _networkManager!.OnPacketReceived += OnPacketReceived;
        _networkManager.OnDisconnected += OnDisconnected;
        _networkManager.OnError += OnError;

        // Subscribe to player events
        _worldState!.OnPlayerSpawned += OnPlayerSpawned;
        _worldState.OnPlayerDespawned += OnPlayerDespawned;
        _worldState.OnPlayerMoved += OnPlayerMoved;

        InitializeModernAppearance();

        // Subscribe to combat events
        _combatManager!.OnDamageReceived += OnDamageReceived;
        _combatManager!.OnSpellAnimation += OnSpellAnimationReceived;
        _combatManager!.OnInsufficientMana += OnInsufficientMana;

        // Subscribe to skill box events
        _skillBox!.OnSkillUsed += OnSkillBoxSkillUsed;

        // Create movement controller (walkable will be set when map loads)
        _movementController = new MovementController(null);
        // Run mode is on from the start, so click-to-move paths run rather than walk.
        _movementController.SetRunning(true); // Start in run mode for mouse/click-to-move
        _movementController.OnMovementPacket += OnMovementControllerPacket;
        _movementController.OnJumpPacket += OnJumpControllerPacket;
        _movementController.OnPathCompleted += OnPathCompleted;

        // Initialize MapLoader early so it can process any map packets that arrive
        _mapLoader = new MapLoader(this.Game.Content, this.Game.GraphicsDevice);
        _mapSoundController = new MapSoundController(_mapLoader);
        LogFile.Write("[WorldScene] MapLoader initialized early for packet handling");

        // Reset deferred loading stage (will be processed in Update)
        _deferredLoadingStage = 0;
        _deferredLoadingComplete = false;

        LogFile.Write("[WorldScene] LoadContent complete (deferred loading will continue in Update)");
    }
}
