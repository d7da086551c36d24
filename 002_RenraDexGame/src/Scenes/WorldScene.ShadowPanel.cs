/*
 * Handles several incoming packets, runs a draggable shadow-settings panel, drives the deferred
 * world-loading stages and places the player status icons and their tooltip. Packet handlers parse
 * the reader's buffer, update entities in `_worldState` or open UI windows, and catch their own
 * exceptions so a bad packet only produces log output. `HandleShadowPanelInput` and
 * `DrawShadowPanel` each compute the same row layout from the same constants and offsets, so a
 * change to one must be repeated in the other. The Advance methods return false while work is
 * pending and true once done, so a caller can poll them. After `FailDeferredLoading` records a
 * failure, `AdvanceWorldCatalogs` keeps returning false.
 */
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Network;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Handlers;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Content;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    /// <summary>
    /// Only the exception message goes to the debug console; no stack trace is logged and the
    /// connection is not touched here.
    /// </summary>
    private void OnError(Exception ex)
    {
        UI.DebugConsole.Instance.LogError($"Network error: {ex.Message}");
    }
    
    private void HandleWeaponSkill(PacketReader reader)
    {
        try
        {
            var data = reader.Buffer;
            // Three 32-bit values are read at offsets 4, 8 and 12, so anything under 16 bytes
            // would make BitConverter throw; shorter packets are logged and dropped instead.
            if (data.Length < 16)
            {
                LogFile.Write($"[WeaponSkill] Packet too short: {data.Length} bytes");
                return;
            }
            
            // Bytes 0 to 3 are not read here; each field is read in the machine's byte order.
            uint proficiencyId = BitConverter.ToUInt32(data, 4);
            uint level = BitConverter.ToUInt32(data, 8);
            uint exp = BitConverter.ToUInt32(data, 12);
            
            // Without a local player the packet is dropped without any log entry.
            if (_worldState.LocalPlayer != null)
            {
                var prof = new WeaponProficiency
                {
                    ID = proficiencyId,
                    Level = level,
                    Experience = exp
                };
                // Assigning through the indexer replaces any earlier entry with the same
                // proficiency ID, so repeated packets update rather than accumulate.
                _worldState.LocalPlayer.Proficiencies[proficiencyId] = prof;
                LogFile.Write($"[WeaponSkill] {prof.Name}: Level {level}, Exp {exp}");
                UI.DebugConsole.Instance.LogPacket($"WeaponSkill: {prof.Name} Lv.{level} Exp={exp}");
            }
        }
        catch (Exception ex)
        {
            // Catching here stops a malformed packet from escaping into the caller; the error goes
            // to both the console and the log file.
            UI.DebugConsole.Instance.LogError($"Error parsing WeaponSkill: {ex.Message}");
            LogFile.Error($"Error parsing WeaponSkill: {ex.Message}\n{ex.StackTrace}");
        }
    }
    
    private void HandleCivilianAction(PacketReader reader)
    {
        try
        {
            // Each action branch below returns or falls through on its own; actions other than the
            // three checked are parsed and then ignored.
            var packet = MsgCivilianAction.Parse(reader.Buffer);
            
            // Action 9 = Companion Status sync
            if (packet.Action == CivilianAction.CompanionStatus)
            {
                // The return keeps companion status packets out of the StateSync branch below.
                ReceiveCompanionStatus(packet.CompanionStatus);
                return;
            }
            
            // Action 8 = Companion Advice notification
            if (packet.Action == CivilianAction.CompanionAdvice)
            {
                HandleCompanionAdvice(packet);
                return;
            }

            // Action 255 = Hired NPC state sync
            if (packet.Action == CivilianAction.StateSync)
            {
                // The packet UID names the civilian entity being updated; unknown UIDs and
                // non-civilian players are ignored without logging.
                var sourcePlayer = _worldState.GetPlayer(packet.UID);
                if (sourcePlayer != null && sourcePlayer.IsCivilian)
                {
                    // Bit 7 of Flags selects the companion layout, in which AttackPower is not an
                    // attack value but two packed bytes.
                    bool isCompanionSync = (packet.Flags & 128) != 0;
                    
                    // Copy received state into the target civilian object
                    sourcePlayer.CivilianMasterUID = packet.MasterUID;
                    sourcePlayer.CivilianIsFollowing = packet.IsFollowing;
                    sourcePlayer.CivilianIsHunting = packet.IsHunting;
                    sourcePlayer.CivilianIsLooting = packet.IsLooting;
                    sourcePlayer.CivilianIsButchering = packet.IsButchering;
                    // Set for both layouts, before the branch, so either kind of sync marks the
                    // state as loaded.
                    sourcePlayer.CivilianStateLoaded = true;
                    
                    if (isCompanionSync)
                    {
                        sourcePlayer.CompanionHasPendingAdvice = packet.HasPendingAdvice;
                        // Companions carry no hire cost, so any earlier value is cleared.
                        sourcePlayer.CivilianHireCost = 0;
                        sourcePlayer.CivilianAffinity = packet.Affinity;
                        // Bits 8 to 15 of AttackPower pick the role; for example 0x0302 gives role
                        // 3, "Best Friend", and unknown values fall back to "Companion".
                        sourcePlayer.CompanionRole = ((packet.AttackPower >> 8) & 0xFF) switch {
                            0 => "Follower", 1 => "Companion", 2 => "Friend",
                            3 => "Best Friend", 4 => "Partner", 5 => "Soulmate",
                            _ => "Companion"
                        };
                        // The low byte picks the mood; with 0x0302 that is 2, "Excited", and
                        // unknown values fall back to "Content".
                        sourcePlayer.CompanionEmotionalState = (packet.AttackPower & 0xFF) switch {
                            0 => "Content", 1 => "Happy", 2 => "Excited", 3 => "Worried",
                            4 => "Sad", 5 => "Determined", 6 => "Curious", _ => "Content"
                        };
                        sourcePlayer.CompanionBehaviorState = packet.BehaviorState;
                        sourcePlayer.CompanionActiveSkillId = packet.ActiveSkillId;
                        // Copies exactly four cooldowns, so both arrays need at least four
                        // elements or the copy throws and is caught below.
                        System.Array.Copy(packet.SkillCooldowns, sourcePlayer.CompanionSkillCooldowns, 4);
                        
                        LogFile.Write($"[CompanionAction] StateSync for {sourcePlayer.Name} (UID={packet.UID}): " +
                            $"Role={sourcePlayer.CompanionRole}, Mood={sourcePlayer.CompanionEmotionalState}, Affinity={packet.Affinity}, " +
                            $"Follow={packet.IsFollowing}, Hunt={packet.IsHunting}, Loot={packet.IsLooting}, " +
                            $"BehaviorState={packet.BehaviorState}, Cooldowns=[{packet.SkillCooldowns[0]},{packet.SkillCooldowns[1]},{packet.SkillCooldowns[2]},{packet.SkillCooldowns[3]}]");
                    }
                    else
                    {
                        // In the plain hired-civilian layout the cost and raw attack value are
                        // stored as sent.
                        sourcePlayer.CivilianHireCost = packet.HireCost;
                        sourcePlayer.CivilianAffinity = packet.Affinity;
                        sourcePlayer.CivilianAttackPower = packet.AttackPower;
                        
                        LogFile.Write($"[CivilianAction] StateSync for {sourcePlayer.Name} (UID={packet.UID}): " +
                            $"Master={packet.MasterUID}, Cost={packet.HireCost}, Affinity={packet.Affinity}, " +
                            $"Attack={packet.AttackPower}, Follow={packet.IsFollowing}, Hunt={packet.IsHunting}, Loot={packet.IsLooting}, Butcher={packet.IsButchering}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            UI.DebugConsole.Instance.LogError($"Error parsing CivilianAction: {ex.Message}");
            LogFile.Error($"Error parsing CivilianAction: {ex.Message}\n{ex.StackTrace}");
        }
    }
    
    private void HandleItemView(PacketReader reader)
    {
        try
        {
            var packet = MsgItemView.Parse(reader.Buffer);
            // Items are only collected while the browse window exists and is visible; otherwise
            // the packet is logged to the console and discarded.
            if (_vendorBrowseWindow != null && _vendorBrowseWindow.IsVisible)
            {
                // CostType is narrowed to ushort to fit the browse item's field.
                var item = new UI.VendorBrowseWindow.BrowseItem
                {
                    ItemUID = packet.ItemUID,
                    VendorUID = packet.VendorUID,
                    Cost = packet.Cost,
                    ItemID = packet.ItemID,
                    Durability = packet.Durability,
                    MaxDurability = packet.MaxDurability,
                    CostType = (ushort)packet.CostType,
                    Plus = packet.Plus,
                    Bless = packet.Bless,
                    Enchant = packet.Enchant,
                    SocketOne = packet.SocketOne,
                    SocketTwo = packet.SocketTwo,
                    Effect = packet.Effect,
                    Bound = packet.Bound,
                    Locked = packet.Locked
                };
                _vendorBrowseWindow.AddItem(item);
                LogFile.Write($"[Vendor] ItemView: UID={packet.ItemUID} ID={packet.ItemID} Cost={packet.Cost} CostType={packet.CostType}");
            }
            else
            {
                UI.DebugConsole.Instance.LogPacket($"ItemView (no browse window): UID={packet.ItemUID} ID={packet.ItemID}");
            }
        }
        catch (Exception ex)
        {
            UI.DebugConsole.Instance.LogError($"Error parsing ItemView: {ex.Message}");
            LogFile.Error($"Error parsing ItemView: {ex.Message}\n{ex.StackTrace}");
        }
    }
    
    // --- Shadow Panel Mouse Handling ---
    
    private int GetShadowPanelHeight()
    {
        // A fixed height shared by hit testing and drawing, so the panel's click area always
        // matches its drawn background.
        return 212;
    }
    
    /// <summary>
    /// Edges are inclusive, and a hidden panel never claims the mouse.
    /// </summary>
    private bool IsMouseOverShadowPanel(int mouseX, int mouseY)
    {
        if (!_showShadowPanel) return false;
        
        int height = GetShadowPanelHeight();
        return mouseX >= _shadowPanelX && mouseX <= _shadowPanelX + ShadowPanelWidth &&
               mouseY >= _shadowPanelY && mouseY <= _shadowPanelY + height;
    }
    
    /// <summary>
    /// Checks run in order: ongoing drag, drag start on the title bar, toggle click, then sliders;
    /// each earlier match returns so one frame triggers one action.
    /// </summary>
    private void HandleShadowPanelInput(MouseState mouseState, MouseState previousMouseState)
    {
        if (!_showShadowPanel || _characterModelManager == null) return;
        
        var shadowSystem = _characterModelManager.ShadowSystem;
        if (shadowSystem == null) return;
        
        int mx = mouseState.X;
        int my = mouseState.Y;
        
        // Handle dragging
        if (_shadowPanelDragging)
        {
            // While the button stays down the panel follows the cursor at the grab offset;
            // releasing ends the drag, and the return keeps sliders from reacting during it.
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                _shadowPanelX = mx - _shadowPanelDragOffsetX;
                _shadowPanelY = my - _shadowPanelDragOffsetY;
            }
            else
            {
                _shadowPanelDragging = false;
            }
            return;
        }
        
        // Check for drag start on title bar
        if (mouseState.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released)
        {
            int titleHeight = ShadowPanelTitleHeight;
            if (mx >= _shadowPanelX && mx <= _shadowPanelX + ShadowPanelWidth &&
                my >= _shadowPanelY && my <= _shadowPanelY + titleHeight)
            {
                _shadowPanelDragging = true;
                // The offset keeps the grab point under the cursor: panel at X 100 clicked at 130
                // stores 30, so a cursor at 200 puts the panel at 170.
                _shadowPanelDragOffsetX = mx - _shadowPanelX;
                _shadowPanelDragOffsetY = my - _shadowPanelY;
                return;
            }
        }
        
        // Handle slider/toggle interactions (only on click)
        int innerX = _shadowPanelX + ShadowPanelPadding;
        // These offsets must equal those in DrawShadowPanel, or clicks land on different rows than
        // the ones drawn.
        int innerY = _shadowPanelY + ShadowPanelTitleHeight + ShadowPanelPadding;
        int sliderWidth = ShadowPanelWidth - 16;
        int rowHeight = 8;
        
        int toggleY = innerY;
        int toggleHeight = 24;
        int sunAzimuthLabelY = toggleY + toggleHeight + 16;
        int sunAzimuthTrackY = sunAzimuthLabelY + 16;
        int sunElevationLabelY = sunAzimuthTrackY + rowHeight + 20;
        int sunElevationTrackY = sunElevationLabelY + 16;
        int opacityLabelY = sunElevationTrackY + rowHeight + 20;
        int opacityTrackY = opacityLabelY + 16;
        
        // Toggle shadows button
        if (mouseState.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released)
        {
            // The toggle also needs a press edge, so a held button flips shadows once rather than
            // every frame.
            if (mx >= innerX && mx <= innerX + sliderWidth &&
                my >= toggleY && my <= toggleY + toggleHeight)
            {
                shadowSystem.Enabled = !shadowSystem.Enabled;
                UI.DebugConsole.Instance.Log(shadowSystem.Enabled ? "Shadows ON" : "Shadows OFF");
                return;
            }
        }
        
        // Sun Azimuth slider (0-360)
        if (mouseState.LeftButton == ButtonState.Pressed)
        {
            // Get current azimuth and elevation from the sun direction
            Vector3 currentDir = shadowSystem.SunDirection;
            // Azimuth is read back from the negated sun direction: a direction of (1, 0, 0) gives
            // atan2(-1, -0) = -90°, wrapped to 270°.
            float currentAz = MathHelper.ToDegrees((float)Math.Atan2(-currentDir.X, -currentDir.Z));
            if (currentAz < 0) currentAz += 360f;
            // A direction pointing downward (negative Y) gives a positive elevation.
            float currentElev = MathHelper.ToDegrees((float)Math.Asin(-currentDir.Y));
            
            // Slider rows accept a band 5 px above and below the 8 px track, and run every frame
            // the button is held so dragging along a track updates it continuously.
            if (my >= sunAzimuthTrackY - 5 && my <= sunAzimuthTrackY + rowHeight + 5 &&
                mx >= innerX && mx <= innerX + sliderWidth)
            {
                // Because mx is bounded by the track, t stays in 0 to 1; the midpoint gives 180°
                // while the current elevation is kept.
                float t = (float)(mx - innerX) / sliderWidth;
                shadowSystem.SetSunAngle(t * 360f, currentElev); // 0-360 for full circle
            }
            // Sun Elevation slider (5 to 89)
            else if (my >= sunElevationTrackY - 5 && my <= sunElevationTrackY + rowHeight + 5 &&
                mx >= innerX && mx <= innerX + sliderWidth)
            {
                float t = (float)(mx - innerX) / sliderWidth;
                // Maps t onto 5° to 89°; the midpoint gives 47°, and the current azimuth is kept.
                shadowSystem.SetSunAngle(currentAz, 5f + t * 84f);
            }
            // 3D Opacity slider (0-1)
            else if (my >= opacityTrackY - 5 && my <= opacityTrackY + rowHeight + 5 &&
                mx >= innerX && mx <= innerX + sliderWidth)
            {
                float t = (float)(mx - innerX) / sliderWidth;
                // Opacity takes t directly as a 0 to 1 fraction.
                shadowSystem.ShadowOpacity = MathHelper.Clamp(t, 0f, 1f);
            }
        }
    }
    
    // --- Shadow Panel Drawing ---
    
    private void DrawShadowPanel(SpriteBatch spriteBatch)
    {
        // Draws nothing when hidden or when no shadow system exists, matching the input handler's
        // early exits.
        if (!_showShadowPanel || _characterModelManager == null) return;
        
        var shadowSystem = _characterModelManager.ShadowSystem;
        if (shadowSystem == null) return;
        
        var titleFont = Game.FontSystem.GetFont(12f);
        var labelFont = Game.FontSystem.GetFont(10f);
        
        int panelHeight = GetShadowPanelHeight();
        // Falls back to a default palette when no theme is set; the panel effect is then null.
        var panelTheme = Theme?.Palette ?? new UI.ThemePalette();
        UI.ProceduralUI.DrawPanel(
            spriteBatch,
            Game.Pixel,
            new Rectangle(_shadowPanelX, _shadowPanelY, ShadowPanelWidth, panelHeight),
            panelTheme,
            Theme?.PanelEffect);

        UI.ProceduralUI.DrawCartouche(
            spriteBatch,
            Game.Pixel,
            new Rectangle(_shadowPanelX + 4, _shadowPanelY + 1, 160, 22),
            panelTheme,
            "Shadows (F7)",
            titleFont,
            icon: UI.UiIcon.Settings);

        string statusStr = shadowSystem.Enabled ? "ON" : "OFF";
        Color statusColor = shadowSystem.Enabled ? Color.LimeGreen : Color.Red;
        // The ON/OFF status sits 30 px in from the right edge, level with the title.
        labelFont.DrawText(spriteBatch, statusStr, new Vector2(_shadowPanelX + ShadowPanelWidth - 30, _shadowPanelY + 6), statusColor);
        
        // Layout positions
        int innerX = _shadowPanelX + ShadowPanelPadding;
        int innerY = _shadowPanelY + ShadowPanelTitleHeight + ShadowPanelPadding;
        int sliderWidth = ShadowPanelWidth - 16;
        int rowHeight = 8;
        
        // 1. Toggle Shadows button
        var mouse = Mouse.GetState();
        int toggleY = innerY;
        int toggleHeight = 24;
        bool toggleHovered = mouse.X >= innerX && mouse.X <= innerX + sliderWidth &&
                             mouse.Y >= toggleY && mouse.Y <= toggleY + toggleHeight;
        Color toggleBg = shadowSystem.Enabled ? new Color(60, 100, 60) : new Color(100, 60, 60);
        // Hover brightens each channel by 20, so enabled (60, 100, 60) becomes (80, 120, 80).
        if (toggleHovered) toggleBg = new Color(toggleBg.R + 20, toggleBg.G + 20, toggleBg.B + 20);
        spriteBatch.Draw(Game.Pixel, new Rectangle(innerX, toggleY, sliderWidth, toggleHeight), toggleBg);
        string toggleText = shadowSystem.Enabled ? "Disable 3D Shadows" : "Enable 3D Shadows";
        labelFont.DrawText(spriteBatch, toggleText, new Vector2(innerX + 8, toggleY + 6), Color.White);
        
        // 2. Sun Azimuth slider (0-360)
        int sunAzimuthLabelY = toggleY + toggleHeight + 16;
        int sunAzimuthTrackY = sunAzimuthLabelY + 16;
        Vector3 sunDir = shadowSystem.SunDirection;
        // Convert direction to azimuth angle
        float sunAz = MathHelper.ToDegrees((float)Math.Atan2(-sunDir.X, -sunDir.Z));
        if (sunAz < 0) sunAz += 360f;
        labelFont.DrawText(spriteBatch, $"Sun Azimuth: {sunAz:F0}°", new Vector2(innerX, sunAzimuthLabelY), Color.White);
        // The azimuth is recomputed from the direction exactly as in input handling, so the knob
        // sits where a click at that angle would place it.
        DrawSlider(spriteBatch, innerX, sunAzimuthTrackY, sliderWidth, rowHeight, sunAz / 360f, new Color(200, 150, 100));
        
        // 3. Sun Elevation slider
        int sunElevationLabelY = sunAzimuthTrackY + rowHeight + 20;
        int sunElevationTrackY = sunElevationLabelY + 16;
        float sunElev = MathHelper.ToDegrees((float)Math.Asin(-sunDir.Y));
        labelFont.DrawText(spriteBatch, $"Sun Elevation: {sunElev:F0}°", new Vector2(innerX, sunElevationLabelY), Color.White);
        // Inverts the 5° to 89° mapping; an elevation outside that range is clamped by DrawSlider,
        // pinning the knob to an end.
        DrawSlider(spriteBatch, innerX, sunElevationTrackY, sliderWidth, rowHeight, (sunElev - 5f) / 84f, new Color(150, 200, 100));
        
        // 4. 3D Opacity slider
        int opacityLabelY = sunElevationTrackY + rowHeight + 20;
        int opacityTrackY = opacityLabelY + 16;
        // Opacity is shown as a whole percentage of the 0 to 1 value.
        labelFont.DrawText(spriteBatch, $"3D Opacity: {shadowSystem.ShadowOpacity * 100:F0}%", new Vector2(innerX, opacityLabelY), Color.White);
        DrawSlider(spriteBatch, innerX, opacityTrackY, sliderWidth, rowHeight, shadowSystem.ShadowOpacity, new Color(100, 100, 150));
    }
    
    private void DrawSlider(SpriteBatch spriteBatch, int x, int trackY, int width, int trackHeight, float normalizedValue, Color fillColor)
    {
        // Clamping keeps the fill and knob inside the track even for out-of-range values.
        normalizedValue = MathHelper.Clamp(normalizedValue, 0f, 1f);
        
        // Track background
        spriteBatch.Draw(Game.Pixel, new Rectangle(x, trackY, width, trackHeight), new Color(60, 60, 70));
        
        // Filled portion
        int filled = (int)(width * normalizedValue);
        // The fill width truncates: width 200 at 0.25 gives 50 px.
        spriteBatch.Draw(Game.Pixel, new Rectangle(x, trackY, filled, trackHeight), fillColor);
        
        // Knob
        int knobX = x + filled - 4;
        // The knob is 8 px wide and centred on the fill end, so with the example above it starts
        // at x + 46; at 0 it overhangs the track by 4 px, and it extends 2 px above and below.
        spriteBatch.Draw(Game.Pixel, new Rectangle(knobX, trackY - 2, 8, trackHeight + 4), Color.White);
    }

    private void ConfirmSkillRevive(uint uid)
    {
        // A null result means nothing was restored, so animations, effects and the button are left
        // alone.
        var player = _worldState.RestorePlayerAfterRevive(uid);
        if (player == null)
            return;

        // Resets the animation and clears lingering effects on the revived entity; both managers
        // may be absent.
        _characterModelManager?.ResetCharacterAnimation(uid);
        _effectManager?.RemoveEntityEffects(uid);

        // The revive button only concerns the local player.
        if (player == _worldState.LocalPlayer)
            _reviveButton?.Hide();
    }

    /// <summary>
    /// Returns true when the attack packet has been fully handled here, false to let the caller
    /// process it normally.
    /// </summary>
    private bool TryHandleSkillControl(MsgAttack attack)
    {
        if (attack.AtkType == MsgAttack.AttackType.CounterKill)
        {
            var player = _worldState.GetPlayer(attack.UID);
            if (player != null)
            {
                bool wasActive = player.IsCounterKillActive;
                // Nonzero damage marks counter-kill as on; zero turns it off.
                player.IsCounterKillActive = attack.Damage != 0;
                // The 6003 animation plays only on the off-to-on transition, with the level taken
                // from the skill manager or 0 if unknown.
                if (player.IsCounterKillActive && !wasActive)
                {
                    ushort level = _skillManager?.GetSpell(6003)?.Data.Level ?? 0;
                    OnSpellAnimationReceived(6003, player.UID, player.UID,
                        player.X, player.Y, level);
                }
            }

            // Counter-kill packets count as handled even when the player is unknown.
            return true;
        }

        // Apart from counter-kill, only magic attacks with spell 9000 are handled here.
        if (attack.AtkType != MsgAttack.AttackType.Magic || attack.SpellID != 9000)
            return false;

        // The caster is both source and target, placed at the packet's coordinates.
        OnSpellAnimationReceived(attack.SpellID, attack.UID, attack.UID,
            attack.X, attack.Y, attack.SpellLevel);

        var caster = _worldState.GetPlayer(attack.UID);
        if (caster != null)
        {
            caster.IsAttacking = true;
            // Monsters get the attack pose but are not flagged as spell casting.
            caster.IsCastingSpell = !caster.IsMonster;
            caster.AttackTimer = 1f;
            caster.NotifyCompanionAttack();
        }

        return true;
    }

    /// <summary>
    /// True when the spell data says Transform or the ID is one of four listed spells; null data is
    /// allowed and then only the ID decides.
    /// </summary>
    private static bool IsTransformationResult(ushort spellId, SpellData data)
    {
        return data?.Type == MagicSort.Transform ||
               spellId is 1270 or 1280 or 1350 or 1360;
    }
    
    // --- Deferred Loading System ---
    
    private void BeginMagicCatalogPreparation()
    {
        // Disposes any earlier preparation and clears both ready flags, so the world catalogs are
        // rebuilt from this point.
        _magicCatalogPreparation?.Dispose();
        _magicCatalogPreparation = null;
        _magicCatalogPreparationError = null;
        _magicCatalogReady = false;
        _worldCatalogsReady = false;

        try
        {
            // Preparation starts only when no current catalog exists; an error is stored rather
            // than thrown, and AdvanceWorldCatalogs rethrows it later.
            if (!UI.MagicCatalogPreparation.HasCurrentCatalog(Game.Content.RootDirectory))
                _magicCatalogPreparation = UI.MagicCatalogPreparation.Begin(Game.Content.RootDirectory);
        }
        catch (Exception ex)
        {
            _magicCatalogPreparationError = ex;
        }
    }

    private bool AdvanceWorldCatalogs()
    {
        // After a recorded failure this never reports progress again; once ready, the cached true
        // is returned immediately.
        if (_deferredLoadingFailure != null)
            return false;
        if (_worldCatalogsReady)
            return true;

        try
        {
            // A catalog that was ready but is no longer current restarts preparation, which also
            // clears both ready flags.
            if (_magicCatalogReady &&
                !UI.MagicCatalogPreparation.HasCurrentCatalog(Game.Content.RootDirectory))
            {
                BeginMagicCatalogPreparation();
            }

            if (!_magicCatalogReady)
            {
                // Rethrowing sends the stored error through the catch below into
                // FailDeferredLoading.
                if (_magicCatalogPreparationError != null)
                    throw _magicCatalogPreparationError;
                // Starts preparation here if nothing is running and the catalog is not current.
                if (_magicCatalogPreparation == null &&
                    !UI.MagicCatalogPreparation.HasCurrentCatalog(Game.Content.RootDirectory))
                {
                    _magicCatalogPreparation =
                        UI.MagicCatalogPreparation.Begin(Game.Content.RootDirectory);
                }
                // Keeps returning false while background preparation is still running.
                if (_magicCatalogPreparation is { IsCompleted: false })
                    return false;

                // When no preparation was needed these null-conditional calls do nothing and the
                // skill box loads the existing catalog directly.
                _magicCatalogPreparation?.Complete();
                _magicCatalogPreparation?.Dispose();
                _magicCatalogPreparation = null;
                _skillBox.LoadConfiguration(Game.Content.RootDirectory);
                _magicCatalogReady = true;
                LogFile.Write("[WorldScene] Spell catalog ready before world packet dispatch");
            }

            // The assignment caches the result, so later calls return early once the catalog step
            // succeeds.
            return _worldCatalogsReady = TryCompleteModernCatalog();
        }
        catch (Exception ex)
        {
            FailDeferredLoading(ex);
            return false;
        }
    }

    private bool AdvanceEffectInitialization()
    {
        // Reports done when the manager already exists or the model manager is not initialized, so
        // this stage does not hold up polling.
        if (_effectManager != null ||
            _characterModelManager?.IsInitialized != true)
        {
            return true;
        }

        if (_pendingEffectManager == null)
        {
            // The pending manager is created once and its initialization started with the
            // config/tme folder; later calls only poll it.
            _pendingEffectManager = new Rendering.Effects.EffectManager(
                Game.GraphicsDevice,
                _characterModelManager.ResourceManager,
                _characterModelManager.Renderer,
                Game.Content.RootDirectory);
            _pendingEffectManager.BeginInitialization(
                Path.Combine(Game.Content.RootDirectory, "config", "tme"),
                Game.Content);
        }
        // Polls until initialization finishes.
        if (!_pendingEffectManager.TryCompleteInitialization())
            return false;

        // Promoted only after completion, so _effectManager is set only to a manager whose
        // initialization has finished.
        _effectManager = _pendingEffectManager;
        _pendingEffectManager = null;
        return true;
    }

    private void FailDeferredLoading(Exception error)
    {
        // Only the first failure is recorded, with the stage that was running when it occurred.
        if (_deferredLoadingFailure != null)
            return;

        _deferredLoadingFailure = $"Stage {_deferredLoadingStage}: {error.Message}";
        LogFile.Error("World initialization failed: " + _deferredLoadingFailure);
        // Every pending preparation is disposed and cleared so no background work outlives the
        // failure; the bottom HUD is disposed as well.
        _inventoryUiInitialization?.Dispose();
        _inventoryUiInitialization = null;
        _pendingEffectManager?.Dispose();
        _pendingEffectManager = null;
        _modelCatalogPreparation?.Dispose();
        _modelCatalogPreparation = null;
        _magicCatalogPreparation?.Dispose();
        _magicCatalogPreparation = null;
        _modernCatalogPreparation?.Dispose();
        _modernCatalogPreparation = null;
        DisposeFallbackTexturePreparation();
        CancelInventoryUiPreparation();
        _bottomHud?.Dispose();
    }

    private void BeginModelCatalogPreparation()
    {
        // Clears any previous preparation and stored error before starting again.
        _modelCatalogPreparation?.Dispose();
        _modelCatalogPreparation = null;
        _modelCatalogPreparationError = null;

        try
        {
            // Config and model paths are rooted at the application's base directory, with the
            // models folder passed for two parameters.
            string baseRoot = AppDomain.CurrentDomain.BaseDirectory;
            string contentRoot = Path.Combine(baseRoot, "Content");
            string modelRoot = Path.Combine(contentRoot, "models");
            // The fallback root comes from GameContentManager once it is initialized, otherwise
            // from the full path of the content root directory.
            string fallbackContentRoot = GameContentManager.IsInitialized
                ? GameContentManager.ContentRoot
                : Path.GetFullPath(Game.Content.RootDirectory);
            _modelCatalogPreparation = Rendering.ModelResourceManager.BeginCatalogPreparation(
                Path.Combine(contentRoot, "config"), modelRoot, modelRoot, fallbackContentRoot);
        }
        catch (Exception ex)
        {
            // As with the magic catalog, the error is stored for a later stage rather than thrown.
            _modelCatalogPreparationError = ex;
        }
    }

    // UI rendering
    
    private void UpdatePlayerStatusIcons()
    {
        // Icons are told the session is live only when connected and no disconnect, reconnect or
        // reconnect-hero wait is in progress.
        _playerStatusIcons.Update(
            _worldState.LocalPlayer,
            _networkManager.IsConnected
                && !_disconnectDetected
                && !_reconnecting
                && !_awaitingReconnectHero);
    }

    private void DrawPlayerStatusIcons(SpriteBatch spriteBatch)
    {
        // These conditions match those passed to Update, so icons are hidden whenever the session
        // is not live or the UI is hidden.
        if (_hideUI
            || !_networkManager.IsConnected
            || _disconnectDetected
            || _reconnecting
            || _awaitingReconnectHero)
        {
            return;
        }

        var viewport = Game.GraphicsDevice.Viewport;
        var identity = FpsUiBounds;
        // Icons start 6 px below the FPS line, or 6 px below the day-cycle clock if that is
        // visible and lower.
        int top = identity.Bottom + 6;
        if (_dayCycleClock?.IsVisible == true)
            top = Math.Max(top, ((UI.IUiSurface)_dayCycleClock).UiBounds.Bottom + 6);

        int right = viewport.Width;
        // The minimap limits the right edge only when it lies more than 40 px right of the FPS
        // line's X.
        if (_minimap != null && _minimap.DisplayBounds.Left > identity.X + 40)
            right = Math.Min(right, _minimap.DisplayBounds.Left);
        _playerStatusIcons.Draw(spriteBatch, right, viewport.Height, new Point(identity.X, top));
    }

    private void DrawPlayerStatusTooltip(SpriteBatch spriteBatch)
    {
        if (_hideUI
            || !Game.IsActive
            || !_networkManager.IsConnected
            || _disconnectDetected
            || _reconnecting
            || _awaitingReconnectHero
            || _uiLayout.IsDragging)
        {
            return;
        }

        var mouse = Mouse.GetState().Position;
        // No tooltip appears while the mouse is over other UI, while dragging layout or while the
        // window is inactive.
        if (IsMouseOverUI(mouse.X, mouse.Y))
            return;

        string? iconId = _playerStatusIcons.HitTest(mouse);
        if (iconId == null)
            return;

        // TickCount64 is in milliseconds, so dividing by 1000 gives seconds for the tooltip's
        // timing.
        var tooltip = UI.PlayerStatusTooltip.Build(
            _worldState.LocalPlayer, iconId, Environment.TickCount64 / 1000d);
        if (tooltip != null)
        {
            UI.PlayerStatusTooltipRenderer.Draw(spriteBatch, Game.Pixel,
                Game.FontSystem, Game.Theme, tooltip, mouse);
        }
    }

    private Rectangle FpsUiBounds
    {
        get
        {
            // The text is measured at the same 11-point size used for sizing, and server name and
            // ping are appended only while connected.
            string text = _cachedFpsText;
            if (_networkManager?.IsConnected == true)
                text += $"  {_worldState.ServerName}  {_cachedPingText}";
            var size = Game.FontSystem.GetFont(11f).MeasureString(text);
            // The box sits 10 px in and 52 px below the title bar, shifted by the user offset, and
            // is never smaller than 40 by 14 px.
            return new Rectangle(
                10 + _fpsUiOffset.X,
                52 + Game1.TitleBarHeight + _fpsUiOffset.Y,
                Math.Max(40, (int)size.X + 20), Math.Max(14, (int)size.Y + 2));
        }
    }
}
