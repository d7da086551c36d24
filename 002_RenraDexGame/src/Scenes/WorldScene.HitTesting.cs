/*
 * Handles the world scene's on-screen extras: a draggable inventory panel, the FPS, server and
 * ping line, UI hit testing, picking NPCs under the cursor, ground shadows, an animation browser
 * for the local player and survival actions. The inventory position fields are written by
 * HandleInventoryDragging and read by DrawInventory and IsMouseOverInventory, so all three share
 * the 340x260 panel size. WorldToScreen is the common projection used by NPC picking and shadow
 * drawing. IsPositionOverAnyUI collects every window, HUD and modal check into one answer that
 * decides whether a click may reach the world. The survival helpers scan the current map around
 * the local player, or send a request to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    #region Inventory Rendering
    
    /// <summary>
    /// Detects a fresh press by comparing the current mouse state with _previousMouseState. The
    /// grab offset keeps the point under the cursor fixed: panel at (600,20) and a click at
    /// (650,30) give offset (50,10), so moving the mouse to (300,200) puts the panel at (250,190).
    /// </summary>
    private void HandleInventoryDragging(MouseState mouseState)
    {
        // Hiding the panel cancels any drag, so reopening it does not make it follow a held
        // button.
        if (!_showInventory)
        {
            _inventoryDragging = false;
            return;
        }

        // These sizes are repeated in DrawInventory and IsMouseOverInventory and must stay equal
        // to them.
        int invWidth = 340;
        int invHeight = 260;
        // First placement only: with a 1280-wide viewport X becomes 1280-340-20 = 920 and Y
        // becomes 20. Later window resizes do not move the panel again.
        if (!_inventoryPositionInitialized)
        {
            int groupMarginRight = 20;
            _inventoryX = Game.GraphicsDevice.Viewport.Width - invWidth - groupMarginRight;
            _inventoryY = 20;
            _inventoryPositionInitialized = true;
        }

        if (mouseState.LeftButton == ButtonState.Pressed)
        {
            // A drag starts only on the frame the button goes down, and only inside the 24-pixel
            // title strip, so sweeping a held button over the title does nothing.
            if (!_inventoryDragging && _previousMouseState.LeftButton == ButtonState.Released)
            {
                Rectangle titleArea = new Rectangle(_inventoryX, _inventoryY, invWidth, 24);
                if (titleArea.Contains(mouseState.Position))
                {
                    _inventoryDragging = true;
                    _inventoryDragOffsetX = mouseState.X - _inventoryX;
                    _inventoryDragOffsetY = mouseState.Y - _inventoryY;
                }
            }

            // Also runs on the frame the drag starts, when the position it computes is unchanged.
            if (_inventoryDragging)
            {
                _inventoryX = mouseState.X - _inventoryDragOffsetX;
                _inventoryY = mouseState.Y - _inventoryDragOffsetY;

                Viewport viewport = Game.GraphicsDevice.Viewport;
                // Keeps the whole 340x260 panel on screen. If the viewport is smaller than the
                // panel, the panel is held at the top-left edge.
                _inventoryX = Math.Clamp(_inventoryX, 0, Math.Max(0, viewport.Width - invWidth));
                _inventoryY = Math.Clamp(_inventoryY, 0, Math.Max(0, viewport.Height - invHeight));
            }
        }
        else
        {
            // Releasing the button anywhere ends the drag.
            _inventoryDragging = false;
        }
    }
    
    /// <summary>
    /// Lays out FPS, server name and ping left to right on one row. Each text is drawn first as
    /// translucent black one pixel down and right, then in colour on top, which gives a drop
    /// shadow.
    /// </summary>
    private void DrawFpsOverlay(SpriteBatch spriteBatch)
    {
        DynamicSpriteFont font = Game.FontSystem.GetFont(11f);

        float x = 10 + _fpsUiOffset.X;
        float y = 52 + Game1.TitleBarHeight + _fpsUiOffset.Y; // debug/meshviewer button row

        int fps = _displayFps;
        // The string is rebuilt only when the number changes, so a steady frame rate allocates no
        // new text each frame.
        if (fps != _cachedFpsValue)
        {
            _cachedFpsValue = fps;
            _cachedFpsText = $"{fps} FPS";
        }
        string fpsText = _cachedFpsText;

        // Green at 55 FPS and above, amber down to 30, red below that.
        Color fpsColor = fps >= 55 ? new Color(100, 220, 100) :
                         fps >= 30 ? new Color(220, 200, 80) :
                                     new Color(220,  80, 80);

        spriteBatch.DrawString(font, fpsText, new Vector2(x + 1, y + 1), new Color(0, 0, 0, 150));
        spriteBatch.DrawString(font, fpsText, new Vector2(x,     y),     fpsColor);

        // The next item starts after the measured width of the FPS text plus a 10-pixel gap.
        float xOffset = x + font.MeasureString(fpsText).X + 10;

        // Without a connection or a server name, the ping (if connected) starts right after the
        // FPS text.
        if (_networkManager != null && _networkManager.IsConnected && !string.IsNullOrEmpty(_worldState.ServerName))
        {
            string serverName = _worldState.ServerName;
            Color serverColor = new Color(180, 200, 255);
            spriteBatch.DrawString(font, serverName, new Vector2(xOffset + 1, y + 1), new Color(0, 0, 0, 150));
            spriteBatch.DrawString(font, serverName, new Vector2(xOffset,     y),     serverColor);
            xOffset += font.MeasureString(serverName).X + 10;
        }

        if (_networkManager != null && _networkManager.IsConnected)
        {
            // Converted to int so that the cache compares whole milliseconds.
            int ping = (int)_networkManager.PingMs;
            if (ping != _cachedPingValue)
            {
                _cachedPingValue = ping;
                _cachedPingText = $"{ping}ms";
            }
            string pingText = _cachedPingText;

            // Green under 80 ms, amber under 200, red otherwise.
            Color pingColor = ping < 80  ? new Color(100, 220, 100) :
                              ping < 200 ? new Color(220, 200, 80)  :
                                           new Color(220,  80, 80);

            spriteBatch.DrawString(font, pingText, new Vector2(xOffset + 1, y + 1), new Color(0, 0, 0, 150));
            spriteBatch.DrawString(font, pingText, new Vector2(xOffset,     y),     pingColor);
        }
    }
    
    /// <summary>
    /// Draws a 5 by 8 grid of 38-pixel slots on a 40-pixel pitch, then fills it row by row with
    /// items. Item index 13 lands at row 1, column 5, so slotX = invX+10+200 and slotY =
    /// invY+30+40. The grid spans 330 by 200 pixels starting 30 below the top, which leaves the
    /// bottom strip free for the hint text.
    /// </summary>
    private void DrawInventory(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, SpriteFontBase smallFont)
    {
        int invWidth = 340;
        int invHeight = 260;
        int invX = _inventoryX;
        int invY = _inventoryY;

        // Falls back to a default palette when no theme is loaded.
        var pal = Game.Theme?.Palette ?? new ThemePalette();
        ProceduralUI.DrawPanel(spriteBatch, pixel, new Rectangle(invX, invY, invWidth, invHeight), pal);
        // The cartouche starts 8 pixels above the panel so it overlaps the top edge. The count in
        // its title is the full ItemCount, even beyond 40.
        ProceduralUI.DrawCartouche(spriteBatch, pixel, new Rectangle(invX + 8, invY - 8, invWidth - 16, 32),
            pal, $"Inventory ({_inventory.ItemCount}/40)", font);

        int startY = invY + 30;

        for (int row = 0; row < 5; row++)
        {
            for (int col = 0; col < 8; col++)
            {
                int slotX = invX + 10 + col * 40;
                int slotY = startY + row * 40;
                ProceduralUI.DrawSlot(spriteBatch, pixel, new Rectangle(slotX, slotY, 38, 38), pal);
            }
        }

        int itemIndex = 0;
        // Take(40) stops extra items from being placed past the fifth row, outside the panel.
        foreach (GameItem item in _inventory.Items.Take(40))
        {
            int row = itemIndex / 8;
            int col = itemIndex % 8;
            int slotX = invX + 10 + col * 40;
            int slotY = startY + row * 40;

            Color qualityColor = GetQualityColor(item.Quality);
            // The quality tint is inset 2 pixels inside the slot frame.
            spriteBatch.Draw(pixel, new Rectangle(slotX + 2, slotY + 2, 34, 34), qualityColor);

            // Shows only the last three digits of the ID: 410339 gives "339".
            string itemText = (item.ItemID % 1000).ToString();
            spriteBatch.DrawString(smallFont, itemText, new Vector2(slotX + 5, slotY + 5), Color.White);

            // The badge receives the whole 40x40 cell rather than the 38-pixel slot.
            ItemPlusBadgeRenderer.Draw(spriteBatch, new Rectangle(slotX, slotY, 40, 40), item.Plus);

            itemIndex++;
        }

        // Roughly centred: the text starts 70 pixels left of the panel's midpoint, 20 pixels above
        // its bottom.
        spriteBatch.DrawString(smallFont, "Press I or drag title to move",
            new Vector2(invX + invWidth / 2 - 70, invY + invHeight - 20), Color.Gray);
    }

    /// <summary>
    /// All tints have alpha 100, so the slot frame shows through. Any quality not listed falls to
    /// grey.
    /// </summary>
    private Color GetQualityColor(ItemQuality quality)
    {
        return quality switch
        {
            ItemQuality.TrasuradoExcelente => new Color(255, 215, 0, 100),
            ItemQuality.TrasuradoOptimo => new Color(148, 0, 211, 100),
            ItemQuality.TrasuradoRefinado => new Color(0, 191, 255, 100),
            ItemQuality.TrasuradoNormal => new Color(0, 255, 127, 100),
            _ => new Color(100, 100, 100, 100)
        };
    }

    /// <summary>
    /// Both bounds are inclusive, so the test covers 341 by 261 points. The panel position is the
    /// one kept by HandleInventoryDragging.
    /// </summary>
    private bool IsMouseOverInventory(int mouseX, int mouseY)
    {
        if (!_showInventory) return false;

        int invWidth = 340;
        int invHeight = 260;
        return mouseX >= _inventoryX && mouseX <= _inventoryX + invWidth &&
               mouseY >= _inventoryY && mouseY <= _inventoryY + invHeight;
    }

    private bool IsMouseOverMinimap(int mouseX, int mouseY)
    {
        // An absent or hidden minimap never counts.
        if (_minimap == null || !_minimap.IsVisible) return false;
        // The layout is refreshed from the current viewport width just before the point test.
        _minimap.UpdateLayout(Game.GraphicsDevice.Viewport.Width);
        return _minimap.ContainsPoint(new Point(mouseX, mouseY));
    }

    /// <summary>
    /// Returns true at the first match. Since any match gives the same result, the order only
    /// changes how much work is done. The travel, voice-chat and vendor confirmation dialogs count
    /// as UI wherever the cursor is, so while one is visible every point is blocked.
    /// </summary>
    private bool IsPositionOverAnyUI(int mouseX, int mouseY)
    {
        if (_uiLayout.HitTest(mouseX, mouseY, null)) return true;

        // The top strip of TitleBarHeight pixels counts as UI even where no element is drawn.
        if (mouseY < Game1.TitleBarHeight) return true;

        // Any world UI explicitly blocking mouse input (sidebar taskbar, skill HUD,
        // NPC dialog, audio panel, …) counts as "over UI" — prevents the left-click
        // from reaching the world and triggering left-click skills / movement.
        if (UI.UIInputBlocker.IsMouseOverUI(mouseX, mouseY)) return true;

        if (_tradeWindow != null && _tradeWindow.IsVisible && _tradeWindow.IsMouseOver(mouseX, mouseY)) return true;
        if (_inventoryWindow != null && _inventoryWindow.IsVisible && _inventoryWindow.IsMouseOver(mouseX, mouseY)) return true;
        if (_craftingWindow != null && _craftingWindow.IsVisible && _craftingWindow.IsMouseOver(mouseX, mouseY)) return true;
        if (_cookingWindow != null && _cookingWindow.IsVisible && _cookingWindow.IsMouseOver(mouseX, mouseY)) return true;
        if (_composeWindow != null && _composeWindow.IsVisible && _composeWindow.IsMouseOver(mouseX, mouseY)) return true;
        if (_messageBoxUI != null && _messageBoxUI.IsVisible && _messageBoxUI.IsMouseOver(mouseX, mouseY)) return true;

        if (_travelConfirmDialog != null && _travelConfirmDialog.IsVisible) return true;

        // Voice-chat consent modal — blocks main-UI input while it's up so the
        // player can't click the world / hotbar / status panel without answering.
        if (_voiceChatConsentDialog != null && _voiceChatConsentDialog.IsVisible) return true;

        // The survival UI and the bottom HUD are checked without a visibility test, so their own
        // IsMouseOver decides.
        if (_survivalUI != null && _survivalUI.IsMouseOver(mouseX, mouseY)) return true;

        if (IsMouseOverMinimap(mouseX, mouseY)) return true;

        if (_statusWindow != null && _statusWindow.IsVisible && _statusWindow.IsMouseOver(mouseX, mouseY)) return true;
        if (_skillBox != null && _skillBox.IsVisible && _skillBox.IsMouseOver(mouseX, mouseY)) return true;

        if (_optionsWindow != null && _optionsWindow.IsVisible && _optionsWindow.IsMouseOver(mouseX, mouseY)) return true;

        if (_showMeshViewer && IsMouseOverMeshViewer(mouseX, mouseY)) return true;

        // Check vendor UI
        if (_vendorSetupWindow != null && _vendorSetupWindow.IsVisible && _vendorSetupWindow.IsMouseOver(mouseX, mouseY)) return true;
        if (_vendorBrowseWindow != null && _vendorBrowseWindow.IsVisible && _vendorBrowseWindow.IsMouseOver(mouseX, mouseY)) return true;
        if (_vendorConfirmDialog != null && _vendorConfirmDialog.IsVisible) return true;

        if (_bottomHud != null && _bottomHud.IsMouseOver(mouseX, mouseY)) return true;

        return false;
    }

    /// <summary>
    /// Each NPC's hit box stands on its screen foot point and extends upward by the scaled hit
    /// height, centred horizontally. Among overlapping boxes, the NPC lower on screen (larger Y)
    /// wins. For equal Y, the smaller squared distance from the cursor to the box centre wins. With
    /// boxes at Y 300 and 320 both under the cursor, the one at 320 is returned. The starting
    /// values let the first hit always be taken. The result is null when no box contains the
    /// cursor.
    /// </summary>
    private RenraDex.Core.Models.Entities.Npc? GetNpcAtScreenPosition(int mouseX, int mouseY)
    {
        if (_mapRenderer == null) return null;

        RenraDex.Core.Models.Entities.Npc? hoveredNpc = null;
        float closestDepth = float.MinValue;
        float closestDist = float.MaxValue;

        // Reverse-map the current game-scale renderTarget back to logical UI pixels
        // so that `renderTarget.Width = 1024 / scale` doesn't silently shift the
        // hit-test into the top-left corner.
        float _rs = PerformanceSettings.RenderScaleFloat;
        // Very small or zero scales fall back to 1 instead of dividing by zero. A scale of 0.5
        // gives 2, so a render-target point (200,150) becomes (400,300) in mouse pixels.
        float _invRs = _rs > 0.001f ? 1f / _rs : 1f;

        float _zoom = _mapRenderer.EffectiveZoom;
        // Box size follows model zoom, map zoom and inverse render scale, so it lives in the same
        // pixel space as the mouse.
        float _hitW = NpcHitWidth  * _playerModelZoom * _zoom * _invRs;
        float _hitH = NpcHitHeight * _playerModelZoom * _zoom * _invRs;

        foreach (var npc in _worldState.Npcs)
        {
            Vector2 screenPos = WorldToScreen(npc.VisualX, npc.VisualY) * _invRs;

            float left   = screenPos.X - _hitW / 2f;
            float top    = screenPos.Y - _hitH;
            float right  = screenPos.X + _hitW / 2f;
            float bottom = screenPos.Y;

            if (mouseX >= left && mouseX <= right && mouseY >= top && mouseY <= bottom)
            {
                // Closer to cursor wins (distance from cursor to centre of the sprite)
                float dx = mouseX - screenPos.X;
                float dy = mouseY - (screenPos.Y - _hitH / 2f);
                // The squared distance is enough, because it is only compared and never shown.
                float dist = dx * dx + dy * dy;

                // Exact float equality is used only as the tie test between two NPCs at the same
                // depth.
                if (screenPos.Y > closestDepth || (screenPos.Y == closestDepth && dist < closestDist))
                {
                    hoveredNpc = npc;
                    closestDepth = screenPos.Y;
                    closestDist = dist;
                }
            }
        }

        return hoveredNpc;
    }

    /// <summary>
    /// Same picking as GetNpcAtScreenPosition, over _worldState.SobNpcs. The two loops must stay in
    /// step so both kinds of NPC use the same hit boxes.
    /// </summary>
    private RenraDex.Core.Models.Entities.SobNpc? GetSobNpcAtScreenPosition(int mouseX, int mouseY)
    {
        if (_mapRenderer == null) return null;

        RenraDex.Core.Models.Entities.SobNpc? hoveredNpc = null;
        float closestDepth = float.MinValue;
        float closestDist = float.MaxValue;

        float _rs = PerformanceSettings.RenderScaleFloat;
        float _invRs = _rs > 0.001f ? 1f / _rs : 1f;

        float _zoom = _mapRenderer.EffectiveZoom;
        float _hitW = NpcHitWidth  * _playerModelZoom * _zoom * _invRs;
        float _hitH = NpcHitHeight * _playerModelZoom * _zoom * _invRs;

        foreach (var npc in _worldState.SobNpcs)
        {
            Vector2 screenPos = WorldToScreen(npc.VisualX, npc.VisualY) * _invRs;

            float left   = screenPos.X - _hitW / 2f;
            float top    = screenPos.Y - _hitH;
            float right  = screenPos.X + _hitW / 2f;
            float bottom = screenPos.Y;

            if (mouseX >= left && mouseX <= right && mouseY >= top && mouseY <= bottom)
            {
                float dx = mouseX - screenPos.X;
                float dy = mouseY - (screenPos.Y - _hitH / 2f);
                float dist = dx * dx + dy * dy;

                if (screenPos.Y > closestDepth || (screenPos.Y == closestDepth && dist < closestDist))
                {
                    hoveredNpc = npc;
                    closestDepth = screenPos.Y;
                    closestDist = dist;
                }
            }
        }

        return hoveredNpc;
    }

    /// <summary>
    /// Uses the map renderer's conversion when one exists. Otherwise it applies a 2:1 isometric
    /// projection plus _isoOriginOffset: entity (10,4) gives ((10-4)*32, (10+4)*16) = (192,224)
    /// before the offset.
    /// </summary>
    public Vector2 WorldToScreen(float entityX, float entityY)
    {
        if (_mapRenderer != null)
        {
            Vector2 worldPos = _mapRenderer.EntityToWorld(entityX, entityY);
            return _mapRenderer.WorldToScreen(worldPos);
        }

        float screenX = (entityX - entityY) * 32;
        float screenY = (entityX + entityY) * 16;
        return new Vector2(screenX, screenY) + _isoOriginOffset;
    }

    /// <summary>
    /// Returns Vector3.Zero when there is no map renderer. X and depth are the negated 2D world
    /// coordinates, and depth is also scaled by DepthScale. Height is the jump offset plus
    /// MeasuredActorHeight at that world point: a jump offset of 0.5 adds 16.
    /// </summary>
    private Vector3 GetEntity3DWorldPosition(Player player)
    {
        if (_mapRenderer == null)
            return Vector3.Zero;

        Vector2 worldPos = _mapRenderer.EntityToWorld(player.VisualX, player.VisualY);
        
        // Add jump height offset (converted to world Z - consistent 32px = 1 world unit)
        float jumpOffsetWorldZ = player.JumpHeightOffset * 32f;

        return new Vector3(
            -worldPos.X,
            jumpOffsetWorldZ + MeasuredActorHeight(worldPos),
            -worldPos.Y * RenraDex.Game.Rendering.SkinnedModelRenderer.DepthScale
        );
    }

    /// <summary>
    /// Draw entity shadows beneath all characters.
    /// </summary>
    private void DrawEntityShadows(SpriteBatch spriteBatch)
    {
        // Returns before Begin, so an early exit leaves no batch half open.
        if (_shadowTexture == null || _mapRenderer == null) return;

        // Opens its own batch on the given SpriteBatch, so the caller must not have Begin active
        // on it; SpriteBatch rejects a second Begin before End.
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

        // Draw local player shadow
        if (_worldState.LocalPlayer != null && !_worldState.LocalPlayer.IsDead)
        {
            var player = _worldState.LocalPlayer;
            // Player shadows fade as the jump rises. Dead players, local or remote, get no shadow.
            float jumpAlphaReduction = CalculateJumpAlphaReduction(player.JumpHeightOffset, player.JumpPeakHeight);
            DrawShadowAt(spriteBatch, player.VisualX, player.VisualY, jumpAlphaReduction);
        }

        // Draw other players' shadows
        foreach (var player in _worldState.Players)
        {
            if (player.IsDead) continue;
            float jumpAlphaReduction = CalculateJumpAlphaReduction(player.JumpHeightOffset, player.JumpPeakHeight);
            DrawShadowAt(spriteBatch, player.VisualX, player.VisualY, jumpAlphaReduction);
        }

        // Draw NPC shadows
        foreach (var npc in _worldState.Npcs)
        {
            // NPCs pass 0, so their shadows never fade.
            DrawShadowAt(spriteBatch, npc.VisualX, npc.VisualY, 0f);
        }

        // Draw SobNpc shadows
        foreach (var npc in _worldState.SobNpcs)
        {
            DrawShadowAt(spriteBatch, npc.VisualX, npc.VisualY, 0f);
        }

        spriteBatch.End();
    }

    /// <summary>
    /// Calculate alpha reduction based on jump height.
    /// </summary>
    private static float CalculateJumpAlphaReduction(float jumpHeightOffset, float jumpPeakHeight)
    {
        // A zero or negative peak returns 0 before the division. Offset 12 with peak 24 gives 0.5,
        // which DrawShadowAt turns into alpha 0.5*0.85 = 0.425. Above the peak the clamp holds 1,
        // so alpha drops to 0.
        if (jumpPeakHeight <= 0 || jumpHeightOffset <= 0)
            return 0f;
        
        float normalizedHeight = MathHelper.Clamp(jumpHeightOffset / jumpPeakHeight, 0f, 1f);
        return normalizedHeight * 1f;
    }

    /// <summary>
    /// Draw a shadow at a specific entity position.
    /// </summary>
    private void DrawShadowAt(SpriteBatch spriteBatch, float entityX, float entityY, float alphaReduction)
    {
        if (_shadowTexture == null) return;

        // The shadow is centred on the projected foot point, lifted 10 screen pixels.
        Vector2 shadowPos = WorldToScreen(entityX, entityY);
        shadowPos.Y -= 10f;

        // (22.5, 11) is the centre of a 45x22 texture. With a texture of another size the shadow
        // would sit off-centre.
        Vector2 origin = new Vector2(
            22.5f,
            11f
        );

        // White tint with alpha at most 0.85 keeps the texture's black colour and scales only its
        // alpha. The darkest centre texel, 0.28, therefore ends near 0.24.
        float alpha = (1f - alphaReduction) * 0.85f;
        Color shadowColor = new Color(1f, 1f, 1f, alpha);

        // The shadow scales with map zoom, or 1 without a renderer.
        float baseZoom = _mapRenderer?.EffectiveZoom ?? 1f;

        spriteBatch.Draw(
            _shadowTexture,
            shadowPos,
            null,
            shadowColor,
            0f,
            origin,
            baseZoom,
            SpriteEffects.None,
            0f
        );
    }

    /// <summary>
    /// Creates an ellipse shadow texture with a soft radial gradient.
    /// </summary>
    private static Texture2D CreateShadowTexture(GraphicsDevice graphicsDevice, int width, int height)
    {
        // The caller owns the returned texture and its GPU memory.
        Texture2D texture = new Texture2D(graphicsDevice, width, height);
        Color[] pixels = new Color[width * height];

        float centerX = width / 2f;
        float centerY = height / 2f;
        float radiusX = width / 2f;
        float radiusY = height / 2f;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Normalised ellipse coordinates: a sum of squares of at most 1 is inside. For
                // 45x22, pixel (22,5) gives about 0.0005 + 0.2975 = 0.298, so alpha is about
                // (1-0.298)*0.28 = 0.197.
                float dx = (x - centerX) / radiusX;
                float dy = (y - centerY) / radiusY;
                float distance = (dx * dx) + (dy * dy);

                if (distance <= 1.0f)
                {
                    // Soft radial falloff — darkest at center
                    float alpha = (1f - distance) * 0.28f;
                    // Row-major index, the layout that SetData expects for a whole texture.
                    pixels[y * width + x] = new Color(0f, 0f, 0f, alpha);
                }
                else
                {
                    pixels[y * width + x] = Color.Transparent;
                }
            }
        }

        texture.SetData(pixels);
        return texture;
    }
    
    #endregion

    // ----- GM 指令面板输入保护 -----

    /// <summary>
    /// True if GM intent panel is open (to block game input while typing).
    /// </summary>
    private bool GmUiOwnsInput =>
        _gmCommandWindow?.CapturesInputThisFrame == true;
    
    /// <summary>
    /// False with no local player. Otherwise the answer comes from GmMenuCommands.CanOpen with the
    /// player's permission and name.
    /// </summary>
    private bool IsLocalPlayerModerator()
    {
        var lp = _worldState.LocalPlayer;
        return lp != null && GmMenuCommands.CanOpen(lp.AccountPermission, lp.Name);
    }
    
    #region Animation Browser Methods

    /// <summary>Scan the base armour folder of the local player's body type for .c3
    /// animation files and load the first one found.</summary>
    private void ScanAnimationFolder()
    {
        // State is cleared first, so a failed scan leaves an empty browser rather than the
        // previous folder's list.
        _animationFiles.Clear();
        _currentAnimationIndex = 0;
        _currentAnimationFile = "";

        if (_worldState.LocalPlayer == null || _characterModelManager == null)
        {
            LogFile.Write("[ANIM-BROWSER] No local player or character model manager");
            return;
        }

        // Takes the last decimal digit of Body. Values outside 1 to 4 (including 0 and negative
        // remainders) fall back to 4. Body 1003 gives 3, and the folder name becomes "0" + "003" =
        // "0003".
        int bodyType = (int)_worldState.LocalPlayer.Body % 10;
        if (bodyType < 1 || bodyType > 4)
            bodyType = 4;

        string bodyFolder = $"0{bodyType:D3}";
        string armorFolder = "000";
        string folderPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "models", bodyFolder, armorFolder);
        // A relative, slash-joined form of the folder, kept for LoadBrowserAnimation. The absolute
        // path is only used for scanning.
        _animationBrowserDir = bodyFolder + "/" + armorFolder;
        LogFile.Write("[ANIM-BROWSER] Scanning folder: " + folderPath);

        if (!ContentFile.DirectoryExists(folderPath))
        {
            LogFile.Write("[ANIM-BROWSER] Directory not found: " + folderPath);
            return;
        }

        // Keeps file names only, sorted with the default string comparer, so an index refers to
        // the same file across scans of an unchanged folder.
        _animationFiles = ContentFile.GetFiles(folderPath, "*.c3", System.IO.SearchOption.TopDirectoryOnly)
            .Select(f => System.IO.Path.GetFileName(f))
            .OrderBy(f => f)
            .ToList();

        // With no files found, _currentAnimationFile stays "" and nothing is loaded.
        if (_animationFiles.Count > 0)
        {
            _currentAnimationFile = _animationFiles[0];
            LoadBrowserAnimation(_currentAnimationFile);
        }

        LogFile.Write($"[ANIM-BROWSER] Found {_animationFiles.Count} animation files");
    }
    
    /// <summary>Load an animation file from the browser's current folder onto the local player.</summary>
    private void LoadBrowserAnimation(string animationFileName)
    {
        if (_worldState.LocalPlayer == null || _characterModelManager == null)
        {
            LogFile.Write("[ANIM-BROWSER] Cannot load animation - no player or model manager");
            return;
        }

        // Builds on _animationBrowserDir, which only ScanAnimationFolder sets.
        string animationPath = _animationBrowserDir + "/" + animationFileName;
        LogFile.Write("[ANIM-BROWSER] Loading animation: " + animationPath);
        _characterModelManager.LoadDebugAnimation(_worldState.LocalPlayer.UID, animationPath);
    }
    
    #endregion

    #region Survival

    /// <summary>
    /// True if a water cell or a water-coloured tile lies within 5 tiles of the local player.
    /// </summary>
    private bool CheckWaterNearPlayer()
    {
        // The renderer is required because the tile colours come from it.
        if (_worldState.LocalPlayer == null || _mapRenderer == null || _mapLoader?.CurrentMap == null)
            return false;

        int playerX = _worldState.LocalPlayer.X;
        int playerY = _worldState.LocalPlayer.Y;
        MapData map = _mapLoader.CurrentMap;
        int walkWidth = map.Walkable.Width;
        int walkHeight = map.Walkable.Height;
        int tileWidth = map.Tiles.Width;
        int tileHeight = map.Tiles.Height;

        // Scans an 11x11 square (121 cells), not a circle, unlike the distance test in
        // CheckTreesNearPlayer.
        for (int dx = -5; dx <= 5; dx++)
        {
            for (int dy = -5; dy <= 5; dy++)
            {
                int x = playerX + dx;
                int y = playerY + dy;

                // The walkable grid and the tile grid are bounds-checked separately because their
                // sizes are read separately. A cell with FloorType 1 ends the search at once.
                if (x >= 0 && x < walkWidth && y >= 0 && y < walkHeight
                    && map.Walkable.GetCell(x, y).FloorType == 1)
                    return true;

                if (x >= 0 && x < tileWidth && y >= 0 && y < tileHeight)
                {
                    // Row-major tile index. The colour tests accept (40,90,200) as blueish and
                    // (60,140,120) as greenish, since 140 > 0.8*120. They also accept (50,60,70)
                    // as dark water, because its sum is 180 and B > R, so any dark tile leaning
                    // blue or green counts.
                    Color? tileColor = _mapRenderer.GetTileColorForMinimap(y * tileWidth + x);
                    if (tileColor.HasValue)
                    {
                        Color c = tileColor.Value;
                        bool blueish = c.B > 150 && c.R < 150;
                        bool greenish = c.G > 100 && c.G > c.R && c.G > c.B * 0.8f && c.R < 150;
                        bool darkWater = c.R + c.G + c.B < 300 && (c.B > c.R || c.G > c.R);
                        if (blueish || greenish || darkWater)
                            return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True if a tree overlay lies within 10 tiles of the local player.
    /// </summary>
    private bool CheckTreesNearPlayer()
    {
        if (_worldState.LocalPlayer == null || _mapLoader?.CurrentMap == null)
            return false;

        int playerX = _worldState.LocalPlayer.X;
        int playerY = _worldState.LocalPlayer.Y;
        MapData map = _mapLoader.CurrentMap;

        // Distance is Euclidean on whole tile coordinates: dx 6, dy 8 gives exactly 10 and counts,
        // while dx 7, dy 8 gives about 10.63 and does not. The registry is only consulted for
        // overlays within range.
        foreach (var overlay in map.Overlays.Items)
        {
            int dx = overlay.X - playerX;
            int dy = overlay.Y - playerY;
            if (MathF.Sqrt(dx * dx + dy * dy) <= 10f && TreeCoverRegistry.IsTree(overlay.CoverName))
                return true;
        }

        foreach (var overlay in map.AnimatedOverlays.Items)
        {
            int dx = overlay.X - playerX;
            int dy = overlay.Y - playerY;
            if (MathF.Sqrt(dx * dx + dy * dy) <= 10f && TreeCoverRegistry.IsTree(overlay.CoverName))
                return true;
        }

        return false;
    }

    private void OnSurvivalMakeFire()
    {
        // Logs before the checks, so an attempt is logged even when it is abandoned.
        DebugConsole.Instance.Log("[Survival] Making fire...");
        LogFile.Write("[Survival] Player started a fire");

        if (_worldState.LocalPlayer == null) return;

        // Needs the survival UI to exist and report wood. Otherwise no request is sent.
        if (_survivalUI == null || !_survivalUI.HasWood())
        {
            DebugConsole.Instance.Log("[Survival] No wood found in inventory");
            return;
        }

        var player = _worldState.LocalPlayer;
        // Sends the player's current tile. The client changes no local state here.
        _networkManager.SendRaw(MsgAction.CreateMakeFire(player.UID, player.X, player.Y));
        DebugConsole.Instance.Log("[Survival] Sent MakeFire request to server");
    }

    /// <summary>
    /// Walk the local player onto the first free tile next to a campfire.
    /// </summary>
    private void MovePlayerAwayFromCampfire(int campfireX, int campfireY)
    {
        if (_worldState.LocalPlayer == null || _movementController == null) return;

        // Neighbours in a fixed order of preference: the +Y tile first, then the +Y diagonals, the
        // two X neighbours, and the -Y row last.
        int[][] directions =
        {
            new[] { 0, 1 }, new[] { 1, 1 }, new[] { -1, 1 }, new[] { 1, 0 },
            new[] { -1, 0 }, new[] { 1, -1 }, new[] { -1, -1 }, new[] { 0, -1 }
        };

        var player = _worldState.LocalPlayer;
        // The same occupied set both filters candidates and is passed to MoveTo for path planning.
        HashSet<(int, int)> occupied = GetOccupiedTilesWithCampfires(player.UID);

        foreach (int[] direction in directions)
        {
            int targetX = campfireX + direction[0];
            int targetY = campfireY + direction[1];

            // The first free tile that MoveTo accepts wins, and a refused move falls through to
            // the next. With a campfire at (50,50) and (50,51) occupied, (51,51) is tried next.
            if (!occupied.Contains((targetX, targetY))
                && _movementController.MoveTo(player.X, player.Y, targetX, targetY, occupied))
            {
                DebugConsole.Instance.Log($"[Survival] Moving player away from campfire to ({targetX}, {targetY})");
                return;
            }
        }

        DebugConsole.Instance.Log("[Survival] Could not find adjacent tile to move player away from campfire");
    }

    private void OnSurvivalCollectWater()
    {
        DebugConsole.Instance.Log("[Survival] Starting water collection...");
        LogFile.Write("[Survival] Player starting water collection");

        if (_worldState.LocalPlayer == null) return;

        // Water collection and woodcutting are mutually exclusive, and a second request while busy
        // is dropped.
        if (_isCollectingWater || _isWoodcutting)
        {
            DebugConsole.Instance.Log("[Survival] Already busy with another action");
            return;
        }

        StartWaterCollection();
    }

    /// <summary>
    /// Has no busy check of its own; OnSurvivalCollectWater makes that check before calling it.
    /// </summary>
    private void StartWaterCollection()
    {
        if (_worldState.LocalPlayer == null) return;

        _isCollectingWater = true;
        // Progress restarts at 0, so an earlier partial collection does not carry over.
        _waterCollectionProgress = 0f;
        _worldState.LocalPlayer.BattleModeTimer = 15f;
        DebugConsole.Instance.Log("[Survival] Started water collection");
    }

    #endregion

}
