using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Game.Audio;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using RenraDex.Core.Modern;
using RenraDex.Core.Network.Packets;
using EquipmentSlot = RenraDex.Core.Models.Items.EquipmentSlot;

namespace RenraDex.Game.Scenes;

public partial class WorldScene
{
    /// <summary>Wire ids of the packets the world scene handles, as switch labels.</summary>
    private static class PacketType
    {
        public const ushort MSG_APPEARANCE_CAPABILITIES = ModernAppearanceProtocol.CapabilitiesPacketId;
        public const ushort MSG_APPEARANCE_SNAPSHOT = ModernAppearanceProtocol.SnapshotPacketId;
        public const ushort MSG_USER_SPAWN = MsgSpawnPlayer.PacketId;
        public const ushort MSG_MOVE = MsgWalk.PacketId;
        public const ushort MSG_TALK = MsgMessage.PacketId;
        public const ushort MSG_USER_ATTRIB = MsgHeroInfo.PacketId;
        public const ushort MSG_ACTION = MsgAction.PacketId;
        public const ushort MSG_ATTACK = MsgAttack.PacketId;
        public const ushort MSG_ITEM_INFO = MsgItem.PacketId;
        public const ushort MSG_ITEM_USAGE = MsgItemUsage.PacketId;
        public const ushort MSG_NPC_INFO = MsgNpcInfo.PacketId;
        public const ushort MSG_NPC_MESH_LIST = MsgNpcMeshList.PacketId;
        public const ushort MSG_SOB_NPC_INFO = MsgSobNpcInfo.PacketId;
        public const ushort MSG_NPC_DIALOG = MsgNpcDialog.PacketId;
        public const ushort MSG_UPDATE = MsgUpdate.PacketId;
        public const ushort MSG_ADDATTRIB = MsgAllot.PacketId;
        public const ushort MSG_FLOOR_ITEM = MsgFloorItem.PacketId;
        public const ushort MSG_WAREHOUSE = MsgWarehouse.PacketId;
        public const ushort MSG_MAGIC_INFO = MsgMagicInfo.PacketId;
        public const ushort MSG_MAGIC_EFFECT = MsgSpellAnimation.PacketId;
        public const ushort MSG_MONSTER_ATTACK_INDICATOR = MsgMonsterAttackIndicator.PacketId;
        public const ushort MSG_DAY_CYCLE_INFO = MsgDayCycleInfo.PacketId;
        public const ushort MSG_MONSTER_LOCATE_RESPONSE = MsgMonsterLocate.ResponsePacketId;
        public const ushort MSG_CHAT_TOKEN = MsgChatToken.PacketId;
        public const ushort MSG_MATERIAL_LOG = (ushort)GamePackets.MaterialLog;
        public const ushort MSG_OFFLINE_REWARDS_OFFER = (ushort)GamePackets.OfflineRewardsOffer;
        public const ushort MSG_DAILY_REWARDS_OFFER = (ushort)GamePackets.DailyRewardsOffer;
        public const ushort MSG_STREAK_LEADERBOARD_RESPONSE = (ushort)GamePackets.StreakLeaderboardResponse;
        public const ushort MSG_ACHIEVEMENTS_RESPONSE = (ushort)GamePackets.AchievementsResponse;
        public const ushort MSG_QUESTS_RESPONSE = (ushort)GamePackets.QuestsResponse;
        public const ushort MSG_RECIPE_CATALOG_RESPONSE = (ushort)GamePackets.RecipeCatalogResponse;
        public const ushort MSG_MONSTER_VOICE = (ushort)GamePackets.MonsterVoice;
        public const ushort MSG_STRING_PACKET = MsgString.PacketId;
        public const ushort MSG_SERVER_INFO = (ushort)GamePackets.MsgServerInfo;
        public const ushort MSG_BATTLE_SKILL = (ushort)GamePackets.MsgWeaponSkill;
        public const ushort MSG_CIVILIAN_ACTION_RESPONSE = MsgCivilianAction.PacketId;
        public const ushort MSG_VOICE_DATA = MsgVoiceData.PacketId;
        public const ushort MSG_TRADE = MsgTrade.PacketId;
        public const ushort MSG_ITEM_VIEW = MsgItemView.PacketId;
        public const ushort MSG_MAP_UPLOAD_ACK = MsgMapUpload.PacketId;
        public const ushort MSG_ITEM_LOCK = (ushort)GamePackets.ItemLock;
    }

    /// <summary>Chat modes of the lines the world scene shows as banners or bubbles, by wire value.</summary>
    private enum ChatMode : ushort
    {
        Talk = 2000,
        Normal = 2001,
        Trade = 2003,
        Yell = 2004,
        CenterTopMessage = 2011,
        CenterBroadcast = 2017,
        Dialog = 2101
    }

    /// <summary>Option bytes of an NPC interaction request that end a step of the talk.</summary>
    private static class NpcInteractStep
    {
        /// <summary>Ends the talk with the typed input as the final answer.</summary>
        public const byte Finish = 255;
    }

    /// <summary>Load phase of a companion before its model has been asked for.</summary>
    private enum CompanionLoadState
    {
        NotRequested
    }

    /// <summary>Reads a numeric JSON property; false when it is missing or not a number.</summary>
    private static bool TryGetDoubleProperty(JsonElement element, string name, out double value)
    {
        value = 0;
        return element.TryGetProperty(name, out JsonElement property) &&
               property.ValueKind == JsonValueKind.Number && property.TryGetDouble(out value);
    }

    // Picks from the weapon and appearance browsers change the local player's look.
    private void OnWeaponBrowserPick(int itemId, bool isRightHand) =>
        SyncEquipmentToLocalPlayer(isRightHand ? EquipmentSlot.RightHand : EquipmentSlot.LeftHand, (uint)itemId, 0);

    private void OnAppearanceArmorPick(int itemId, ushort color) =>
        SyncEquipmentToLocalPlayer(EquipmentSlot.Armor, (uint)itemId, color);

    private void OnAppearanceHelmetPick(int itemId, ushort color) =>
        SyncEquipmentToLocalPlayer(EquipmentSlot.Headgear, (uint)itemId, color);

    private void OnAppearanceBodyTypePick(int bodyType)
    {
        // The model is updated first and the player Body second, so a missing model manager
        // still lets the Body change go through.
        _characterModelManager?.GetOrCreateCharacter(_worldState.LocalPlayer)?.SetDebugBodyType(bodyType);
        _worldState.LocalPlayer.Body = (uint)bodyType;
    }

    private void OnAppearanceHairPick(ushort hairId)
    {
        // Hair is written before the refresh, because UpdateFromPlayer reads it from the player.
        _worldState.LocalPlayer.Hair = hairId;
        _characterModelManager?.GetOrCreateCharacter(_worldState.LocalPlayer)?.UpdateFromPlayer(_worldState.LocalPlayer);
    }

    private void ApplyBoneWeightVizToBoneOwners(bool on)
    {
        SkinnedModelRenderer.BoneWeightVisualizationMode = on;
        // Synced to the browser's bone, so turning it on shows that bone right away.
        SkinnedModelRenderer.HighlightedBoneIndex = _boneBrowserWindow.CurrentBoneIndex;
    }

    private void ApplySkeletonOverlayToBoneOwners(bool on)
    {
        ManagedCharacter.DrawSkeletonInSamePass = on;
        ManagedCharacter.DrawSkeletonForUID = !on || _worldState.LocalPlayer == null ? 0u : _worldState.LocalPlayer.UID;
    }

    /// <summary>Routes the window's text input to whichever handler holds typing focus; none until one takes it.</summary>
    private static class TypingFocus
    {
        /// <summary>The handler that receives typed text, or null when nothing has focus: the latest world scene's.</summary>
        public static Action<TextInputEventArgs>? Holder;

        public static void Receive(object? sender, TextInputEventArgs e) => Holder?.Invoke(e);
    }

    /// <summary>The monster locator while shown, or the map editor while one of its fields has focus: they hold the typed text.</summary>
    private bool WindowHoldsTypedText => _monsterLocatorWindow?.IsVisible == true || _mapEditorModule?.HoldsTypedText == true;

    /// <summary>
    /// Hands a typed character to the open window that takes text, the topmost first: the GM
    /// window's prompt, the map editor, the monster locator, the NPC dialog's reply box, then the
    /// companion status search. Each window's own OnTextInput keeps its own rules.
    /// </summary>
    private void TypeIntoFocusedWindow(TextInputEventArgs e)
    {
        char c = e.Character;
        if (_gmCommandWindow?.AcceptsTextInput == true) _gmCommandWindow.OnTextInput(c);
        else if (_mapEditorModule?.IsVisible == true) _mapEditorModule.OnTextInput(c);
        else if (_monsterLocatorWindow?.IsVisible == true) _monsterLocatorWindow.OnTextInput(c);
        else if (_dialogSystem.IsCapturingInput) _dialogSystem.OnTextInput(c);
        else _companionStatus?.OnTextInput(c);
    }

    /// <summary>Bone value read as a reset of the hair bone and marker overrides; the bone browser sends bone indexes only, so it never sends it.</summary>
    private static class GunHudHairMod
    {
        public const int UseDialogOffset = int.MinValue;
    }

    /// <summary>A panel the world keeps clicks from passing through while the mouse is over it.</summary>
    private interface IMouseOverPanel
    {
        bool IsMouseOver(int x, int y);
    }

    /// <summary>
    /// A text over an entity, shown at ShownAtMs (Environment.TickCount64), and its screen box as
    /// last drawn: left edge, width, baseline and how far it has floated.
    /// </summary>
    private sealed class FloatingText(uint uid, string text)
    {
        public readonly uint Uid = uid;
        public readonly string Text = text;
        public readonly long ShownAtMs = Environment.TickCount64;
        public float ScreenX, Width, ScreenY, FloatOffset;
    }

    /// <summary>A floating text that is fading out, raised by its stacking offset.</summary>
    private sealed record FloatingTextFade(FloatingText Floating, int VerticalOffset);

    /// <summary>A row of click buttons under a floating text; Length is the label's character count.</summary>
    private sealed record FloatingClickAction(int TextX, int TextY, List<(string Label, float Length)> Buttons);

    /// <summary>How long a floating text rises and fades over its entity.</summary>
    private const float FloatingTextSeconds = 2.5f;

    // Floating texts that ShowFloatingText adds and DrawFloatingTexts draws and drops, and the
    // click actions the UI blocker tests, which the world adds none of.
    private readonly List<FloatingTextFade> _floatingTextFadeOut = new();
    private readonly List<FloatingClickAction> _floatingClickActions = new();

    // No performance overlay is built in yet; the click blocker tests it once one is set.
    private IMouseOverPanel? _perfOverlay;

    // The recipe the tracker follows (0 = none) and when the tracker last ticked.
    private uint _recipeTrackerRecipeId;
    private long _recipeTrackerLastTickMs;

    /// <summary>Reads a config file from the packed content; Content is null when the package lacks it.</summary>
    private static readonly Func<string, string, (string? Content, string Path)> _file =
        (relativePath, contentRoot) => (GameContentManager.ReadText(relativePath), Path.Combine(contentRoot, relativePath));

    /// <summary>Shows a short message floating up over an entity, above the ones it already has.</summary>
    private void ShowFloatingText(uint uid, string text) =>
        _floatingTextFadeOut.Add(new FloatingTextFade(new FloatingText(uid, text),
            _floatingTextFadeOut.Count(f => f.Floating.Uid == uid) * 22));

    /// <summary>
    /// Draws each floating text over its entity, 110 px over its feet as the damage numbers are,
    /// rising and fading out, and keeps the box the UI blocker tests; a text whose time is up or
    /// whose entity has left is dropped.
    /// </summary>
    private void DrawFloatingTexts(SpriteBatch spriteBatch)
    {
        var font = Game.FontSystem.GetFont(16);
        for (int i = _floatingTextFadeOut.Count - 1; i >= 0; i--)
        {
            var (f, raised) = _floatingTextFadeOut[i];
            float age = (Environment.TickCount64 - f.ShownAtMs) / 1000f;
            var entity = _worldState.GetEntity(f.Uid);
            if (age >= FloatingTextSeconds || entity == null)
            {
                _floatingTextFadeOut.RemoveAt(i);
                continue;
            }
            var (x, y) = entity is Player p ? (p.VisualX, p.VisualY) : (entity.X, entity.Y);
            Vector2 anchor = WorldToScreen(x, y) / PerformanceSettings.RenderScaleFloat;
            f.Width = font.MeasureString(f.Text).X;
            f.ScreenX = anchor.X - f.Width / 2;
            f.ScreenY = anchor.Y - 110;
            f.FloatOffset = -24 * age;
            var at = new Vector2(f.ScreenX, f.ScreenY - 30 + f.FloatOffset - raised);
            float alpha = 1f - age / FloatingTextSeconds;
            font.DrawText(spriteBatch, f.Text, at + Vector2.One, Color.Black * alpha);
            font.DrawText(spriteBatch, f.Text, at, Color.Gold * alpha);
        }
    }

    /// <summary>The report's character field: the local player's name, empty when not logged in.</summary>
    private string GetSceneDevelopmentSnapshot() => _worldState?.LocalPlayer?.Name ?? "";

    /// <summary>The magnifier button toggles inspect mode.</summary>
    private void OnMagnifierServerConfirmed()
    {
        if (_inspectMode) ExitInspectMode();
        else EnterInspectMode();
    }

    /// <summary>Opens the mesh viewer on the first model part of an item's weapon or armor entry.</summary>
    private void OpenMeshViewerForItem(GameItem item)
    {
        var config = _characterModelManager?.ResourceManager?.ConfigManager;
        int itemId = (int)item.ItemID;
        if (config == null ||
            !(config.WeaponConfig.Equipment.TryGetValue(itemId, out var equipment) ||
              config.ArmorConfig.Equipment.TryGetValue(itemId, out equipment)) ||
            equipment.Parts.Count == 0)
            return;
        _showMeshViewer = true;
        InitializeMeshViewer();
        _meshViewerPreviewMeshId = equipment.Parts[0].MeshId;
    }

    /// <summary>
    /// A scatter arrow landed: the target shows the hit unless it left, was replaced under its
    /// UID, died or came back to life while the arrow flew.
    /// </summary>
    private void OnScatterImpact(uint targetUID, Entity? recipient, int? recipientLife, uint casterUID)
    {
        if (recipient is not Player target || !ReferenceEquals(_worldState?.GetEntity(targetUID), recipient) ||
            target.IsDead || target.CombatLifeRevision != recipientLife)
            return;
        target.IsBeingHit = true;
        target.HitTimer = 0.3f;
        target.NotifyCompanionHurt(attackType: MsgAttack.AttackType.Archer);
        if (target.IsMonster)
        {
            _effectManager?.Play("hit_impact", target.UID);
            if (target.Mesh > 0) SoundManager.Instance.PlayMonsterHit(target.Mesh);
        }
        else
            SoundManager.Instance.PlayHit(target);
        LogFile.Write($"[Scatter] Arrow from {casterUID} hit {targetUID}");
    }

    private sealed partial class CompanionTalkHandler
    {
        /// <summary>The scene whose dialog, world state and companions the handler uses.</summary>
        public WorldScene scene;
    }

    /// <summary>
    /// Enumerator over the UI setup steps: each step is one step of <see cref="LoadUiStages"/>,
    /// whose body it runs.
    /// </summary>
    private sealed partial class UiStageEnumerator
    {
        private IEnumerator<int> _stages;

        /// <summary>The value of the last step run.</summary>
        public int Current => _current;

        object IEnumerator.Current => _current;

        /// <summary>Runs the next UI setup step; false once all steps have run.</summary>
        public bool MoveNext()
        {
            _stages ??= scene.LoadUiStages().GetEnumerator();
            if (!_stages.MoveNext())
            {
                _state = -1;
                return false;
            }

            _current = _stages.Current;
            return true;
        }

        void IEnumerator.Reset() => throw new NotSupportedException();

        /// <summary>This instance when unused on its own thread, else a fresh one.</summary>
        public IEnumerator<int> GetEnumerator()
        {
            if (_state == -2 && _initialThreadId == Environment.CurrentManagedThreadId)
            {
                _state = 0;
                return this;
            }

            return new UiStageEnumerator(0) { scene = scene };
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
