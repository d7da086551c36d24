/*
 * Helper objects that WorldScene hands out as callbacks and predicates. Companion talk goes
 * through one of four outcomes: a rejection line, a request for pending advice, a waiting line, or
 * an AI dialog whose returned actions are applied back to the companion. Small holder classes
 * match players by UID or by companion name. A bundle of UI-stage callbacks does the rest: it
 * loads item config, drives the crafting and recipe windows, sends recipe and monster-locate
 * queries, answers mouse hit tests for overlay windows, and applies character-preview picks to the
 * local player. Every helper reaches back into the owning scene through a stored reference, so all
 * of them read and write the scene's shared dialog system, world state and windows directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using EquipmentSlot = RenraDex.Core.Models.Items.EquipmentSlot;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.AI;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    private sealed partial class CompanionTalkHandler
    {
        /// <summary>
        /// Returns true on every path, so the caller always treats the talk as handled. The checks
        /// run in priority order: ownership by another player, then pending advice for the local
        /// owner, then the chat-token gate, and only then the AI dialog.
        /// </summary>
        internal bool TalkToCompanion(uint uid, uint mesh, string name)
        {
            uint localUid;
            RenraDex.Core.Models.Entities.Player existing;
            string playerName;
            // With no world state or no local player, the UID falls back to 0.
            System.Nullable<uint> localUidValue = scene._worldState?.LocalPlayer?.UID;
            localUid = localUidValue.GetValueOrDefault();
            RenraDex.Core.Models.Entities.WorldState worldState = scene._worldState;
            RenraDex.Core.Models.Entities.Player found;
            if (worldState == null)
            {
                found = null;
            }
            else
            {
                // A linear search of Players by UID, yielding null when no player matches.
                found = System.Linq.Enumerable.FirstOrDefault<RenraDex.Core.Models.Entities.Player>(worldState.Players, new System.Func<RenraDex.Core.Models.Entities.Player, bool>((RenraDex.Core.Models.Entities.Player p) => {
                    return p.UID == uid;
                }));
            }

            existing = found;
            // A master UID of 0 counts as unowned and falls through. For example, master 17 with
            // local UID 42 gets the rejection line, while master 42 with local 42 continues to the
            // advice check.
            if (existing != null && existing.IsCompanion && existing.CivilianMasterUID != 0 && existing.CivilianMasterUID != localUid)
            {
                scene._dialogSystem.AddText(WorldScene.GetCompanionRejectionLine(mesh));
                scene._dialogSystem.SetAvatar((ushort)mesh);
                scene._dialogSystem.SetNpcName(name);
                // Records the NPC being addressed on the scene, as the AI path below does too; the
                // waiting-line branch leaves these two fields unchanged.
                scene._currentNpcUID = uid;
                scene._currentNpcMesh = (ushort)mesh;
                scene._dialogSystem.Show(uid);
                return true;
            }

            // The == true comparison turns a null lookup into false. Advice is requested only from
            // a companion whose master is the local UID.
            if (existing?.CompanionHasPendingAdvice == true && existing.CivilianMasterUID == localUid)
            {
                scene.RequestCompanionAdvice(existing, 0);
                return true;
            }

            // Without a chat token the AI dialog is never opened; a fixed placeholder line stands
            // in for it.
            if (!ChatTokenManager.HasToken)
            {
                scene._dialogSystem.AddText("Give me a moment... I'm gathering my thoughts.");
                scene._dialogSystem.SetAvatar((ushort)mesh);
                scene._dialogSystem.SetNpcName(name);
                scene._dialogSystem.Show(uid);
                return true;
            }

            playerName = scene._worldState?.LocalPlayer?.Name ?? "Player";
            scene._currentNpcUID = uid;
            scene._currentNpcMesh = (ushort)mesh;
            RenraDex.Core.Models.Entities.WorldState currentWorldState = scene._worldState;
            RenraDex.Core.Models.Entities.Player foundCompanion;
            if (currentWorldState == null)
            {
                foundCompanion = null;
            }
            else
            {
                // Looks up the player by the same UID a second time; this result is what the
                // action callback below captures.
                foundCompanion = System.Linq.Enumerable.FirstOrDefault<RenraDex.Core.Models.Entities.Player>(currentWorldState.Players, new System.Func<RenraDex.Core.Models.Entities.Player, bool>((RenraDex.Core.Models.Entities.Player p) => {
                    return p.UID == uid;
                }));
            }

            Player companion = foundCompanion;
            // BuildGameContext is passed as a method group for the dialog to call. If the UID had
            // no player in Players, the dialog still opens but any actions it returns are dropped.
            scene._dialogSystem.OpenCompanionAIDialog(mesh, name, playerName, scene.BuildGameContext, delegate(System.Collections.Generic.IReadOnlyList<CompanionAction> actions)
            {
                if (companion != null)
                {
                    scene.ApplyCompanionActions(companion, actions);
                }
            });
            return true;
        }
    }

    /// <summary>
    /// Holds a UID, a companion and a handler. Both match methods compare against the same uid
    /// field. ApplyActions goes through the handler's scene and does nothing when the companion is
    /// null.
    /// </summary>
    private sealed class CompanionTalkState
    {
        public uint uid;
        public RenraDex.Core.Models.Entities.Player companion;
        public WorldScene.CompanionTalkHandler handler;
        internal bool MatchesExistingUid(RenraDex.Core.Models.Entities.Player p)
        {
            return p.UID == uid;
        }

        internal bool MatchesCompanionUid(RenraDex.Core.Models.Entities.Player p)
        {
            return p.UID == uid;
        }

        internal void ApplyActions(System.Collections.Generic.IReadOnlyList<CompanionAction> actions)
        {
            if (companion != null)
            {
                handler.scene.ApplyCompanionActions(companion, actions);
            }
        }
    }

    /// <summary>
    /// Finds a companion by display name. Its ApplyActions hands the stored companion to the scene
    /// with no null check of its own.
    /// </summary>
    private sealed class NamedCompanionChat
    {
        public string targetName;
        public WorldScene scene;
        public RenraDex.Core.Models.Entities.Player companion;
        internal bool MatchesTargetName(RenraDex.Core.Models.Entities.Player p)
        {
            // Non-companions and players with a null name never match. The comparison is
            // case-insensitive, so a targetName of "scout" matches a companion named "SCOUT", but
            // not a non-companion named "Scout".
            return p.IsCompanion && p.Name != null && p.Name.Equals(targetName, System.StringComparison.OrdinalIgnoreCase);
        }

        internal void ApplyActions(System.Collections.Generic.IReadOnlyList<CompanionAction> actions)
        {
            scene.ApplyCompanionActions(companion, actions);
        }
    }

    /// <summary>
    /// Callbacks that share itemContentRoot, the scene and two texture loaders. Each one acts on
    /// the scene's windows or on the local player's state.
    /// </summary>
    private sealed class UiStageCallbacks
    {
        public string itemContentRoot;
        public WorldScene scene;
        public RenraDex.Game.Rendering.TextureLoader textureLoader;
        public System.Func<string, Microsoft.Xna.Framework.Graphics.Texture2D> iconTextureLoader;
        /// <summary>
        /// Loads item types first, then plus-stat entries. Each source tries GameContentManager
        /// text first and falls back to a file under itemContentRoot. When both are absent, nothing
        /// is loaded and nothing is logged for that source. The log lines tag the work as
        /// background.
        /// </summary>
        internal void LoadItemData(object state)
        {
            string itemTypeText = GameContentManager.ReadText("config/itemtype.ini");
            string itemAddText;
            int itemTypeCount;
            string itemTypePath;
            int itemTypeFileCount;
            if (itemTypeText != null)
            {
                itemTypeCount = ItemTypeLoader.LoadFromContent(itemTypeText, "config/itemtype.ini");
                LogFile.Write($"[PERF] ItemTypeLoader: {itemTypeCount} items loaded (background)");
            }
            else
            {
                // The fallback path is itemContentRoot/config/itemtype.ini, and it is used only if
                // that file exists.
                itemTypePath = System.IO.Path.Combine(itemContentRoot, "config", "itemtype.ini");
                if (RenraDex.Core.Content.ContentFile.Exists(itemTypePath))
                {
                    itemTypeFileCount = ItemTypeLoader.Load(itemTypePath);
                    LogFile.Write($"[PERF] ItemTypeLoader: {itemTypeFileCount} items loaded from file (background)");
                }
            }

            itemAddText = GameContentManager.ReadText("config/ItemAdd.ini");
            int itemAddCount;
            if (itemAddText != null)
            {
                itemAddCount = ItemPlusStatLoader.LoadFromContent(itemAddText, "config/ItemAdd.ini");
                LogFile.Write($"[PERF] ItemPlusStatLoader: {itemAddCount} entries loaded (background)");
                // Returning here skips the file fallback once content text has been found and
                // parsed.
                return;
            }

            string itemAddPath = System.IO.Path.Combine(itemContentRoot, "config", "ItemAdd.ini");
            if (RenraDex.Core.Content.ContentFile.Exists(itemAddPath))
            {
                int itemAddFileCount = ItemPlusStatLoader.Load(itemAddPath);
                LogFile.Write($"[PERF] ItemPlusStatLoader: {itemAddFileCount} entries loaded from file (background)");
            }
        }

        internal void AddSystemMessage(string msg)
        {
            scene._chatManager.AddSystemMessage(msg);
        }

        /// <summary>
        /// Does nothing when there is no crafting window. Otherwise it opens and centres the window
        /// if it is hidden, then tries to fill the recipe from the inventory. If that fill fails,
        /// it plans bank withdrawals. With a non-empty plan it sends the withdrawals, reports how
        /// many, and calls RetryAutoFillAfterDelayAsync. With an empty or null plan it tells the
        /// player which recipe lacks ingredients.
        /// </summary>
        internal void AutoFillRecipe(MsgRecipeCatalog.Recipe recipe)
        {
            System.Collections.Generic.List<System.ValueTuple<uint, uint>> withdraws;
            if (scene._craftingWindow != null && !scene._craftingWindow.IsVisible)
            {
                scene._craftingWindow.Open(0u, 0u);
                int viewportWidth = scene.Game.GraphicsDevice.Viewport.Width;
                int viewportHeight = scene.Game.GraphicsDevice.Viewport.Height;
                scene._craftingWindow.CenterOnScreen(viewportWidth, viewportHeight);
            }

            if (scene._craftingWindow != null)
            {
                if (!scene._craftingWindow.AutoFillFromRecipe(recipe, scene._inventory))
                {
                    withdraws = RecipeCatalogCache.PlanBankWithdraws(scene._inventory, recipe);
                    if (withdraws != null && withdraws.Count > 0)
                    {
                        scene.SendBankWithdraws(withdraws);
                        // With three planned withdrawals this reads "Withdrawing 3 ingredient(s)
                        // from the bank…".
                        scene._screenNotification?.Show($"Withdrawing {withdraws.Count} ingredient(s) from the bank…");
                        scene.RetryAutoFillAfterDelayAsync(recipe);
                    }
                    else
                    {
                        scene._screenNotification?.Show("You don't have all the ingredients for '" + recipe.Name + "'.");
                    }
                }
            }
        }

        internal void TrackRecipe(MsgRecipeCatalog.Recipe recipe)
        {
            scene._recipeTrackerOverlay?.Track(recipe);
        }

        internal void QueryRecipePage(MsgRecipeCatalog.Category category, ushort page)
        {
            try
            {
                // The page size is fixed at 8. Send failures are logged and swallowed, so the
                // caller never sees an exception.
                scene._networkManager.SendRaw(MsgRecipeCatalog.BuildQuery(category, page, 8));
                LogFile.Write($"[WorldScene] Sent RecipeCatalogQuery category={category} page={page}");
            }
            catch (System.Exception ex)
            {
                LogFile.Error("[WorldScene] RecipeCatalogQuery send failed: " + ex.Message);
            }
        }

        internal int GetBankQuantity(uint itemId)
        {
            // Reads the banker window's cached quantity and returns 0 when that window does not
            // exist.
            return (scene._materialBankerWindow != null) ? scene._materialBankerWindow.GetCachedQuantity(itemId) : 0;
        }

        internal void LocateMonstersByItem(uint itemId)
        {
            try
            {
                scene._networkManager.SendRaw(MsgMonsterLocate.CreateItemQuery(itemId));
                LogFile.Write($"[WorldScene] Sent MonsterLocateByItem itemId={itemId}");
            }
            catch (System.Exception ex)
            {
                LogFile.Error("[WorldScene] MonsterLocateByItem send failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Each hit test in this group returns false when its window is null, so an absent window
        /// never captures the mouse.
        /// </summary>
        internal bool IsOverInspectWindow(int x, int y)
        {
            return scene._inspectEquipWindow?.IsMouseOver(x, y) ?? false;
        }

        internal bool IsOverTradeConfirm(int x, int y)
        {
            return scene._tradeConfirmDialog?.IsMouseOver(x, y) ?? false;
        }

        internal bool IsOverVendorConfirm(int x, int y)
        {
            return scene._vendorConfirmDialog?.IsMouseOver(x, y) ?? false;
        }

        internal bool IsOverTravelConfirm(int x, int y)
        {
            return scene._travelConfirmDialog?.IsMouseOver(x, y) ?? false;
        }

        internal bool IsOverVoiceChatConsent(int x, int y)
        {
            return scene._voiceChatConsentDialog?.IsMouseOver(x, y) ?? false;
        }

        internal bool IsOverForgeLog(int x, int y)
        {
            return scene._forgeLogWindow?.IsMouseOver(x, y) ?? false;
        }

        internal void OpenForgeLog(GameItem item)
        {
            // Passes both the item's UID and its ItemID to the forge log.
            scene._forgeLogWindow.OpenFor(item.UID, item.ItemID);
        }

        /// <summary>
        /// Closing hides only the crafting window. Opening it also shows the recipe book panel,
        /// when there is one, beside the centred window.
        /// </summary>
        internal void ToggleCraftingWindow()
        {
            if (scene._craftingWindow.IsVisible)
            {
                scene._craftingWindow.Close();
                return;
            }

            scene._craftingWindow.Open(0u, 0u);
            int viewportWidth = scene.Game.GraphicsDevice.Viewport.Width;
            int viewportHeight = scene.Game.GraphicsDevice.Viewport.Height;
            scene._craftingWindow.CenterOnScreen(viewportWidth, viewportHeight);
            if (scene._recipeBookPanel != null)
            {
                scene._recipeBookPanel.Show();
                // The panel sits to the right of the centred window, 280 + 16 px beyond the
                // half-offset. With a viewport 1280 wide, the x offset is (1280 - 280)/2 + 296.
                scene._recipeBookPanel.Position = new Vector2(
                    (viewportWidth - 280) / 2f + 280f + 16f,
                    (viewportHeight - 680) / 2f);
            }
        }

        internal void ToggleLockWindow()
        {
            scene._lockWindow.Toggle();
        }

        internal bool IsOverFacePicker(int x, int y)
        {
            return scene._facePickerWindow.IsMouseOver();
        }

        /// <summary>
        /// The bool picks the hand slot. Weapons are synced with colour 0, while the armour and
        /// helmet picks pass their colour through.
        /// </summary>
        internal void PickWeapon(int itemId, bool isRightHand)
        {
            EquipmentSlot slot = isRightHand ? EquipmentSlot.RightHand : EquipmentSlot.LeftHand;
            scene.SyncEquipmentToLocalPlayer(slot, (uint)itemId, 0);
        }

        /// <summary>
        /// The model gets the debug body type only when a model manager exists. The Body field on
        /// the local player is set either way.
        /// </summary>
        internal void PickBodyType(int bodyType)
        {
            ManagedCharacter managedCharacter = scene._characterModelManager?.GetOrCreateCharacter(scene._worldState.LocalPlayer);
            if (managedCharacter != null)
            {
                managedCharacter.SetDebugBodyType(bodyType);
            }

            scene._worldState.LocalPlayer.Body = (uint)bodyType;
        }

        internal void PickArmor(int itemId, ushort color)
        {
            scene.SyncEquipmentToLocalPlayer(EquipmentSlot.Armor, (uint)itemId, color);
        }

        internal void PickHelmet(int itemId, ushort color)
        {
            scene.SyncEquipmentToLocalPlayer(EquipmentSlot.Headgear, (uint)itemId, color);
        }

        /// <summary>
        /// The Hair field is written before UpdateFromPlayer so that the model refresh reads the
        /// new value. With no model manager, only the field changes.
        /// </summary>
        internal void PickHair(ushort hairId)
        {
            scene._worldState.LocalPlayer.Hair = hairId;
            ManagedCharacter managedCharacter = scene._characterModelManager?.GetOrCreateCharacter(scene._worldState.LocalPlayer);
            if (managedCharacter == null)
            {
                return;
            }

            managedCharacter.UpdateFromPlayer(scene._worldState.LocalPlayer);
        }

        /// <summary>
        /// Stores the bone index on the scene, pushes it to the local character's right-hand bone,
        /// and highlights it in the renderer.
        /// </summary>
        internal void SelectWeaponBone(int boneIdx)
        {
            scene._weaponBoneIndex = boneIdx;
            ManagedCharacter managedCharacter = scene._characterModelManager?.GetOrCreateCharacter(scene._worldState.LocalPlayer);
            if (managedCharacter != null)
            {
                managedCharacter.SetRightHandBoneIndex(boneIdx);
            }

            SkinnedModelRenderer.HighlightedBoneIndex = boneIdx;
        }

        /// <summary>
        /// The hair bone override is set on ManagedCharacter as a static, not on one character, and
        /// the same bone is highlighted.
        /// </summary>
        internal void SelectHairBone(int boneIdx)
        {
            scene._hairBoneIndex = boneIdx;
            ManagedCharacter.HairBoneOverride = boneIdx;
            SkinnedModelRenderer.HighlightedBoneIndex = boneIdx;
        }

        internal void SetBoneWeightView(bool on)
        {
            // The highlight comes from the bone browser's current bone rather than from a
            // parameter.
            SkinnedModelRenderer.BoneWeightVisualizationMode = on;
            SkinnedModelRenderer.HighlightedBoneIndex = scene._boneBrowserWindow.CurrentBoneIndex;
        }

        internal void SetSkeletonOverlay(bool on)
        {
            ManagedCharacter.DrawSkeletonInSamePass = on;
            // UID 0 is stored when the overlay is turned off or there is no local player.
            // Otherwise the local player's UID is stored.
            ManagedCharacter.DrawSkeletonForUID = ((!on || scene._worldState.LocalPlayer == null) ? 0u : scene._worldState.LocalPlayer.UID);
        }

        internal bool IsOverModernAnimBrowser(int mx, int my)
        {
            return scene._modernAnimBrowser != null && scene._modernAnimBrowser.IsMouseOver(mx, my);
        }

        /// <summary>
        /// Branches on the scene's _inspectMode flag to enter or exit inspect mode.
        /// </summary>
        internal void ToggleInspectMode()
        {
            if (scene._inspectMode)
            {
                scene.ExitInspectMode();
            }
            else
            {
                scene.EnterInspectMode();
            }
        }

        internal bool IsOverMagnifier(int x, int y)
        {
            return scene._magnifierButton?.IsMouseOver(x, y) ?? false;
        }

        internal bool IsOverProceduralInspector(int mx, int my)
        {
            return scene._proceduralInspector.IsMouseOver(mx, my);
        }

        /// <summary>
        /// Loads the texture and premultiplies it only when it loaded. Any exception is logged with
        /// the path and yields null, as a null load does.
        /// </summary>
        internal Texture2D LoadIconTexture(string path)
        {
            try
            {
                Texture2D texture2D = textureLoader.LoadTexture(path, false);
                if (texture2D != null)
                {
                    texture2D = textureLoader.EnsurePremultiplied(texture2D, true);
                }

                return texture2D;
            }
            catch (System.Exception ex)
            {
                LogFile.Write("[WorldScene] Failed to load icon texture: " + path + " - " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Both skill-icon loaders call the same iconTextureLoader delegate and return its texture
        /// typed as object.
        /// </summary>
        internal object LoadSkillIcon(string path)
        {
            return iconTextureLoader(path);
        }

        internal object LoadSkillIconFromFile(string path)
        {
            return iconTextureLoader(path);
        }
    }

    /// <summary>
    /// Holds a target UID for matching players by UID.
    /// </summary>
    private sealed class TargetUidMatch
    {
        public uint targetUID;
        internal bool MatchesTargetUid(RenraDex.Core.Models.Entities.Player p)
        {
            return p.UID == targetUID;
        }
    }

    private sealed partial class UiStageEnumerator : System.Collections.Generic.IEnumerable<System.Int32>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<System.Int32>, System.Collections.IEnumerator, System.IDisposable
    {
        /// <summary>
        /// The current iteration state, set by the constructor.
        /// </summary>
        private int _state;
        private int _current;
        /// <summary>
        /// The managed thread id captured when the enumerator is created.
        /// </summary>
        private int _initialThreadId;
        public WorldScene scene;
        private WorldScene.UiStageCallbacks _openers;
        private string emk;
        private string eml;
        private string emm;
        private string emn;
        /// <summary>
        /// Stores the starting state and the id of the creating thread.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public UiStageEnumerator(int state)
        {
            _state = state;
            _initialThreadId = System.Environment.CurrentManagedThreadId;
        }

        [System.Diagnostics.DebuggerHidden]
        void System.IDisposable.Dispose()
        {
        }
    }
}
