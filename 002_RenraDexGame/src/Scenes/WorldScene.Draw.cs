/*
 * Draws the world scene's screen-space layer in one pass onto a SpriteBatch the caller has already
 * begun. It covers the HUD, debug overlays, windows, dialogs, hover tooltips and context menus.
 * DrawUI reads scene fields that are set elsewhere (browser modes, cached bone screen positions,
 * window instances and activity flags) and calls each present or visible component's Draw in a
 * fixed sequence. Later draws paint over earlier ones, so the day clock and debug views sit
 * underneath and the context menus end up on top. It also empties the character model manager's
 * per-frame debug lists after drawing them and runs any pending screenshot capture partway through
 * the sequence.
 */
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;

using System;
using System.IO;

using FontStashSharp;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using RenraDex.Core.Models.Entities;
using System.Linq;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene
    {
        /// <summary>
        /// Issues only Draw and DrawString calls and never Begin or End, so the caller must bracket
        /// it with SpriteBatch.Begin and End. Each component is layered by call order, and no depth
        /// value is used.
        /// </summary>
        private void DrawUI(SpriteBatch spriteBatch)
        {
            // Fonts are fetched once from the shared font system and reused by many components
            // below: 14 for general UI text and 10 for small labels.
            var uiFont = Game.FontSystem.GetFont(14);
            var smallFont = Game.FontSystem.GetFont(10);
            // Game.Pixel is the texture behind every panel, dot and bone line below; each use
            // stretches it to a rectangle and tints it with a colour.
            var pixel = Game.Pixel;

            // The day-cycle clock is drawn first, so any window that overlaps it covers it.
            _dayCycleClock?.Draw(spriteBatch, pixel, uiFont, smallFont);

            if (_animationBrowserMode)
            {
                var largeFont = Game.FontSystem.GetFont(18);
                var pad = 10;
                var x = 10;
                var y = 10;

                // An empty current file shows "---" instead of a blank action name.
                var currentAnim = _currentAnimationFile.Length > 0 ? Path.GetFileNameWithoutExtension(_currentAnimationFile) : "---";
                var line1 = "ANIMATION BROWSER (F12 to exit)";
                var line2 = $"Folder: {_animationBrowserDir}";
                // The index is zero-based, so it is shown plus one: index 0 of 25 files reads
                // "[1/25]".
                var line3 = $"[{_currentAnimationIndex + 1}/{_animationFiles.Count}] Action: {currentAnim}";
                var line4 = $"File: {_currentAnimationFile}";
                var line5 = "Left/Right: Browse | Up/Down: Jump 10";

                var size1 = largeFont.MeasureString(line1);
                var size2 = uiFont.MeasureString(line2);
                var size3 = largeFont.MeasureString(line3);
                var size4 = uiFont.MeasureString(line4);
                var size5 = smallFont.MeasureString(line5);

                // The panel is as wide as the widest of the five measured lines and as tall as
                // their summed heights plus padding above and below. For example, widest widths of
                // 300, 420 and 380 give w = 420 and a backdrop 440 px wide.
                var w = Math.Max(Math.Max(Math.Max(Math.Max(size1.X, size2.X), size3.X), size4.X), size5.X);
                var h = size1.Y + size2.Y + size3.Y + size4.Y + size5.Y + pad * 2;

                // The backdrop is drawn before the text so the lines appear on top of it, using
                // black at 80% opacity.
                spriteBatch.Draw(pixel, new Rectangle(x, y, (int)(w + pad * 2), (int)h), Color.Black * 0.8f);

                // ty advances by each line's measured height, so the lines stack directly with no
                // extra spacing.
                float ty = y + pad;
                spriteBatch.DrawString(largeFont, line1, new Vector2(x + pad, ty), Color.Yellow);
                ty += size1.Y;

                spriteBatch.DrawString(uiFont, line2, new Vector2(x + pad, ty), Color.White);
                ty += size2.Y;

                spriteBatch.DrawString(largeFont, line3, new Vector2(x + pad, ty), Color.Lime);
                ty += size3.Y;

                spriteBatch.DrawString(uiFont, line4, new Vector2(x + pad, ty), Color.Cyan);
                ty += size4.Y;

                spriteBatch.DrawString(smallFont, line5, new Vector2(x + pad, ty), Color.Gray);
            }

            // The bone overlay is drawn here only when the skeleton is not drawn in the same pass
            // as the character, and only when both the screen positions and the parent table hold
            // data.
            if (_boneBrowserMode && !ManagedCharacter.DrawSkeletonInSamePass && _allBoneScreenPositions.Length > 0 && _boneParentIndices.Length > 0)
            {
                // -1 matches no bone index, so nothing is treated as selected when the bone
                // browser window is absent.
                int selectedBone = _boneBrowserWindow?.CurrentBoneIndex ?? -1;
                int vpWidth = Game.GraphicsDevice.Viewport.Width;
                int vpHeight = Game.GraphicsDevice.Viewport.Height;

                // The loop is bounded by the shorter of the two arrays, so a parent table and a
                // position array of different lengths cannot index past either one.
                for (int i = 0; i < _allBoneScreenPositions.Length && i < _boneParentIndices.Length; i++)
                {
                    int parentIdx = _boneParentIndices[i];
                    // A negative parent marks a bone with no parent (the root), and no segment is
                    // drawn for it; out-of-range parents are skipped the same way.
                    if (parentIdx < 0 || parentIdx >= _allBoneScreenPositions.Length) continue;

                    Vector2 childPos = _allBoneScreenPositions[i];
                    Vector2 parentPos = _allBoneScreenPositions[parentIdx];

                    // A segment is dropped when either endpoint lies more than 500 px outside the
                    // viewport. On a 1280 px wide view, a child at x = 1800 (past 1780) is
                    // skipped. An endpoint slightly off screen still draws, so the line runs to
                    // the edge.
                    if (childPos.X < -500 || childPos.X > vpWidth + 500 || childPos.Y < -500 || childPos.Y > vpHeight + 500) continue;
                    if (parentPos.X < -500 || parentPos.X > vpWidth + 500 || parentPos.Y < -500 || parentPos.Y > vpHeight + 500) continue;

                    // Line colour precedence is weapon, then hair, then selected, then default. A
                    // bone that is both weapon and selected therefore gets a red line, while its
                    // dot (below) still gains the selection frame.
                    var lineColor = (i == _weaponBoneIndex) ? Color.Red * 0.8f : 
                                   (i == _hairBoneIndex) ? Color.Lime * 0.8f : 
                                   (i == selectedBone) ? Color.Yellow : 
                                   Color.Green * 0.7f;

                    DrawLine(spriteBatch, pixel, childPos, parentPos, lineColor);
                }

                // This is a second pass over all positions, so dots and labels land on top of the
                // segments drawn above. It uses a tighter 100 px off-screen margin because dots
                // far outside are never visible.
                for (int i = 0; i < _allBoneScreenPositions.Length; i++)
                {
                    var pos = _allBoneScreenPositions[i];
                    if (pos.X < -100 || pos.X > vpWidth + 100 || pos.Y < -100 || pos.Y > vpHeight + 100)
                        continue;

                    int x = (int)pos.X, y = (int)pos.Y;
                    bool isWeaponBone = i == _weaponBoneIndex;
                    bool isHairBone = i == _hairBoneIndex;
                    bool isSelectedBone = i == selectedBone;

                    // Weapon, hair and selected bones get a large coloured dot with a tagged
                    // label; every other bone gets a small cyan dot and a dim index number.
                    if (isWeaponBone || isHairBone || isSelectedBone)
                    {
                        Color dotColor;
                        string boneLabel;
                        
                        // A bone that is both weapon and hair shows yellow with "W+H". Being
                        // selected does not change the colour of a weapon or hair bone; it only
                        // adds the white frame.
                        if (isWeaponBone && isHairBone)
                        {
                            dotColor = Color.Yellow;
                            boneLabel = $"{i} W+H";
                        }
                        else if (isWeaponBone)
                        {
                            dotColor = Color.Red;
                            boneLabel = $"{i} W";
                        }
                        else if (isHairBone)
                        {
                            dotColor = Color.Lime;
                            boneLabel = $"{i} H";
                        }
                        else
                        {
                            dotColor = Color.White;
                            boneLabel = $"{i}";
                        }

                        int dotSize = 12;
                        // The dot is centred on the bone: a 12 px dot at (200, 150) starts at
                        // (194, 144).
                        int dotX = x - dotSize / 2, dotY = y - dotSize / 2;
                        spriteBatch.Draw(pixel, new Rectangle(dotX, dotY, dotSize, dotSize), dotColor);
                        
                        // Four 2 px strips form a white frame just outside the dot. The top and
                        // bottom strips are dotSize + 4 wide so that they also cover the corners.
                        if (isSelectedBone)
                        {
                            spriteBatch.Draw(pixel, new Rectangle(dotX - 2, dotY - 2, dotSize + 4, 2), Color.White);
                            spriteBatch.Draw(pixel, new Rectangle(dotX - 2, dotY + dotSize, dotSize + 4, 2), Color.White);
                            spriteBatch.Draw(pixel, new Rectangle(dotX - 2, dotY, 2, dotSize), Color.White);
                            spriteBatch.Draw(pixel, new Rectangle(dotX + dotSize, dotY, 2, dotSize), Color.White);
                        }
                        
                        // The label sits 8 px right of the bone and 6 px up, clear of the 6 px
                        // half-width of the large dot.
                        spriteBatch.DrawString(smallFont, boneLabel, new Vector2(x + 8, y - 6), dotColor);
                    }
                    else
                    {
                        int smallDot = 6;
                        int smallX = x - smallDot / 2, smallY = y - smallDot / 2;
                        spriteBatch.Draw(pixel, new Rectangle(smallX, smallY, smallDot, smallDot), Color.Cyan);
                        spriteBatch.DrawString(smallFont, $"{i}", new Vector2(x + 4, y - 4), Color.Gray * 0.7f);
                    }
                }
            }

            // The minimap gets the local player's position and the companions on the current map
            // every frame, immediately before it draws.
            if (_minimap != null && _worldState.LocalPlayer != null)
            {
                _minimap.SetPlayerPosition(_worldState.LocalPlayer.X, _worldState.LocalPlayer.Y);
                _minimap.SetCompanions(_worldState.Players, _worldState.LocalPlayer, _worldState.CurrentMapID);
                _minimap.Draw(spriteBatch, Game.GraphicsDevice.Viewport.Width, Game.FontSystem.GetFont(14f));
            }

            // The skill HUD is anchored 250 px from the right edge, but never left of x = 8.
            // Vertically it sits 42 px below the minimap's bottom, or at 172 with no minimap (130
            // + 42), and never above 170. A minimap ending at y = 200 puts it at 242.
            var hudAnchorX = Math.Max(8, Game.GraphicsDevice.Viewport.Width - 250);
            var hudAnchorY = Math.Max(170, (_minimap?.DisplayBounds.Bottom ?? 130) + 42);
            var hudMessageSkillsAnchor = new Vector2(hudAnchorX, hudAnchorY);
            SkillStatusHud.Draw(
                spriteBatch,
                pixel,
                Game.FontSystem,
                Game.Theme,
                _worldState.LocalPlayer,
                hudMessageSkillsAnchor);

            // The inventory window takes precedence; the older DrawInventory path runs only when
            // that window is missing or hidden and _showInventory is set.
            if (_inventoryWindow != null && _inventoryWindow.IsVisible)
            {
                _inventoryWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }
            else if (_showInventory)
            {
                DrawInventory(spriteBatch, pixel, uiFont, smallFont);
            }

            // The inspect window needs the Cinzel font system and is skipped without it.
            if (_inspectEquipWindow != null && Game.CinzelFontSystem != null)
            {
                // Unlike most windows below, no IsVisible test is made here; Draw is called on
                // every frame where the window and the Cinzel font system exist, and the window
                // also receives the viewport size.
                var invUiFont = Game.CinzelFontSystem.GetFont(14);
                var invTitleFont = Game.CinzelFontSystem.GetFont(12);
                var vp = Game.GraphicsDevice.Viewport;
                _inspectEquipWindow.Draw(spriteBatch, pixel, invUiFont, invTitleFont, Game.CinzelFontSystem, vp.Width, vp.Height);
            }

            // The forge log follows the same pattern as the inspect window: it needs the Cinzel
            // fonts and is called without a visibility test.
            if (_forgeLogWindow != null && Game.CinzelFontSystem != null)
            {
                var invUiFont = Game.CinzelFontSystem.GetFont(14);
                var invTitleFont = Game.CinzelFontSystem.GetFont(12);
                _forgeLogWindow.Draw(spriteBatch, pixel, invUiFont, invTitleFont);
            }

            if (_craftingWindow != null && _craftingWindow.IsVisible)
            {
                _craftingWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_recipeBookPanel != null && _recipeBookPanel.IsVisible)
            {
                _recipeBookPanel.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_recipeTrackerOverlay != null && _recipeTrackerOverlay.IsActive)
            {
                _recipeTrackerOverlay.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_cookingWindow != null && _cookingWindow.IsVisible)
            {
                _cookingWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_offlineRewardsWindow != null && _offlineRewardsWindow.IsVisible)
            {
                var screenWidth = Game.GraphicsDevice.Viewport.Width;
                var screenHeight = Game.GraphicsDevice.Viewport.Height;
                _offlineRewardsWindow.Draw(spriteBatch, pixel, Game.FontSystem, screenWidth, screenHeight);
            }

            // The Journal goes under the daily chest and leaderboard it opens.
            if (_questsWindow != null && _questsWindow.IsVisible)
            {
                var sw = Game.GraphicsDevice.Viewport.Width;
                var sh = Game.GraphicsDevice.Viewport.Height;
                _questsWindow.Draw(spriteBatch, pixel, Game.FontSystem, sw, sh);
            }

            if (_dailyRewardsWindow != null && _dailyRewardsWindow.IsVisible)
            {
                var sw = Game.GraphicsDevice.Viewport.Width;
                var sh = Game.GraphicsDevice.Viewport.Height;
                _dailyRewardsWindow.Draw(spriteBatch, pixel, Game.FontSystem, sw, sh);
            }

            if (_streakLeaderboardWindow != null && _streakLeaderboardWindow.IsVisible)
            {
                var sw = Game.GraphicsDevice.Viewport.Width;
                var sh = Game.GraphicsDevice.Viewport.Height;
                _streakLeaderboardWindow.Draw(spriteBatch, pixel, Game.FontSystem, sw, sh);
            }

            // The claim overlay is checked with IsActive rather than IsVisible. Because it is
            // drawn after the journal, daily reward and leaderboard windows, it covers them.
            if (_claimRewardOverlay != null && _claimRewardOverlay.IsActive)
            {
                _claimRewardOverlay.Draw(spriteBatch, pixel);
            }

            if (_lockWindow != null && _lockWindow.IsVisible)
            {
                _lockWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_composeWindow != null && _composeWindow.IsVisible)
            {
                _composeWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_tradeWindow != null && _tradeWindow.IsVisible)
            {
                _tradeWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            // The confirmation dialog comes after the trade window so it sits on top. It pairs the
            // default 14 pt font with an 18 pt Cinzel font taken through Game1.Instance.
            if (_tradeConfirmDialog != null && _tradeConfirmDialog.IsVisible)
            {
                var tooltipFont = Game.FontSystem.GetFont(14);
                var rarityFont = Game1.Instance.CinzelFontSystem.GetFont(18);
                _tradeConfirmDialog.Draw(spriteBatch, pixel, tooltipFont, rarityFont, Game.GraphicsDevice.Viewport.Width, Game.GraphicsDevice.Viewport.Height);
            }

            if (_warehouseWindow != null && _warehouseWindow.IsVisible)
            {
                _warehouseWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_materialBankerWindow != null && _materialBankerWindow.IsVisible)
            {
                _materialBankerWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_shopWindow != null && _shopWindow.IsVisible)
            {
                _shopWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }



            if (_facePickerWindow != null && _facePickerWindow.IsVisible)
            {
                _facePickerWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_vendorSetupWindow != null && _vendorSetupWindow.IsVisible)
            {
                _vendorSetupWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_vendorBrowseWindow != null && _vendorBrowseWindow.IsVisible)
            {
                _vendorBrowseWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_weaponBrowserWindow != null && _weaponBrowserWindow.IsVisible)
            {
                _weaponBrowserWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_appearanceBrowserWindow?.IsVisible == true)
            {
                _appearanceBrowserWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_boneBrowserWindow != null && _boneBrowserWindow.IsVisible)
            {
                _boneBrowserWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            // Components called through ?. draw on every frame where they exist; no visibility
            // test is made here.
            _proceduralInspector?.Draw(spriteBatch, pixel, Game.FontSystem);

            // The quit-vending icon is shown only while the player is vending.
            if (_isVending)
            {
                DrawQuitVendingIcon(spriteBatch, pixel, Game.FontSystem);
            }

            if (_vendorConfirmDialog != null && _vendorConfirmDialog.IsVisible)
            {
                var vcScreenWidth = Game.GraphicsDevice.Viewport.Width;
                var vcScreenHeight = Game.GraphicsDevice.Viewport.Height;
                var vcUiFont = Game.FontSystem.GetFont(14);
                var vcTitleFont = Game.FontSystem.GetFont(16);
                _vendorConfirmDialog.Draw(spriteBatch, pixel, vcUiFont, vcTitleFont, vcScreenWidth, vcScreenHeight);
            }

            if (_optionsWindow != null && _optionsWindow.IsVisible)
            {
                _optionsWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            _bugReportWindow?.Draw(spriteBatch, pixel, Game.FontSystem);

            // The screenshot capture runs at this point in the sequence, so everything drawn after
            // this line (help text, dialogs, status window, tooltips and more) is issued after it.
            RunPendingScreenshotCaptureIfAny();

            // The key help line is pinned 30 px above the bottom of the viewport.
            var help = "WASD: Move | Shift: Run | I: Inventory | Space: Attack | ~: Debug";
            var helpY = Game.GraphicsDevice.Viewport.Height - 30;
            spriteBatch.DrawString(uiFont, help, new Vector2(10, helpY), Color.Gray);

            _dialogSystem.Draw(spriteBatch, uiFont, Game.GraphicsDevice);

            _voiceChatUI?.Draw(
                spriteBatch,
                pixel,
                Game.FontSystem,
                Game.GraphicsDevice.Viewport.Width,
                Game.GraphicsDevice.Viewport.Height);

            // The status window, skill box, damage display and revive button are called without
            // null checks, so they must already exist whenever DrawUI runs.
            _statusWindow.Draw(spriteBatch, pixel, Game.FontSystem);
            
            if (_skillBox.IsVisible)
            {
                _skillBox.Draw(spriteBatch, pixel, Game.FontSystem, null);
            }
            
            // The scene itself is passed to the damage display as the last argument.
            _damageDisplay.Draw(spriteBatch, pixel, Game.FontSystem, this);
            DrawFloatingTexts(spriteBatch);

            var statusFont = Game.FontSystem.GetFont(18);
            // statusFont (18 pt) is created here and reused below for the message box,
            // notification and confirmation dialogs.
            _reviveButton.Draw(spriteBatch, pixel, uiFont, statusFont, null);

            // The survival UI is hidden while vending, matching the quit-vending icon shown for
            // that state above.
            if (_survivalUI != null && !_isVending)
            {
                _survivalUI.Draw(spriteBatch, pixel, uiFont, smallFont);
            }

            _magnifierButton?.Draw(spriteBatch);

            _monsterLocatorWindow?.Draw(spriteBatch, pixel, Game.FontSystem);
            _materialLogOverlay?.Draw(spriteBatch, pixel, Game.FontSystem);

            // Each progress bar is drawn only while its gathering activity flag is set.
            if (_isWoodcutting)
            {
                DrawWoodcuttingProgressBar(spriteBatch, pixel, uiFont);
            }

            if (_isCollectingWater)
            {
                DrawWaterCollectionProgressBar(spriteBatch, pixel, uiFont);
            }

            // Draw LOD debug labels above characters
            if (CharacterModelManager.ShowLodDebug && _characterModelManager != null)
            {
                // LOD labels are drawn only while the debug switch is on and the model manager
                // exists; otherwise the debug lists are not cleared here.
                var lodFont = Game.FontSystem.GetFont(13);
                foreach (var (screenPos, lodLevel, distance, triangles) in _characterModelManager.LodDebugData)
                {
                    Color lodColor;
                    // Levels 0, 1 and 2 map to lime, yellow and red; any higher level falls back
                    // to white.
                    switch (lodLevel)
                    {
                        case 0: lodColor = Color.Lime; break;
                        case 1: lodColor = Color.Yellow; break;
                        case 2: lodColor = Color.Red; break;
                        default: lodColor = Color.White; break;
                    }

                    // Distance is printed with no decimals: level 1 at 37.4 units with 5120
                    // triangles reads "LOD1 d:37 t:5120".
                    var text = $"LOD{lodLevel} d:{distance:F0} t:{triangles}";
                    var textSize = lodFont.MeasureString(text);
                    // The text is centred horizontally on the screen position, and its bottom edge
                    // rests on it.
                    var textX = screenPos.X - textSize.X / 2;
                    var textY = screenPos.Y - textSize.Y;

                    // Draw shadow
                    lodFont.DrawText(spriteBatch, text, new Vector2(textX + 1, textY + 1), new Color(0, 0, 0, 180));
                    // Draw colored text
                    lodFont.DrawText(spriteBatch, text, new Vector2(textX, textY), lodColor);
                }

                // Clear debug data for next frame
                _characterModelManager.LodDebugData.Clear();

                // Draw animation name labels above each character
                foreach (var (screenPos, animName, sourceDir, extendedCount) in _characterModelManager.AnimDebugData)
                {
                    Color sourceColor;
                    string sourceLabel;
                    // The source string's prefix chooses both colour and label; the prefix is
                    // stripped by its length: 7 characters for "entity:" and 8 for "generic:".
                    if (sourceDir.StartsWith("entity:"))
                    {
                        sourceColor = new Color(100, 200, 255); // cyan for entity-specific Action
                        // For the entity source only the final file or folder name is kept, so
                        // "entity:" followed by a path ending in "walk" shows as "entity:walk".
                        sourceLabel = $"entity:{System.IO.Path.GetFileName(sourceDir.Substring(7))}";
                    }
                    else if (sourceDir.StartsWith("generic:"))
                    {
                        sourceColor = new Color(255, 200, 100); // orange for generic library
                        var genPath = sourceDir.Substring(8);
                        // Backslashes are normalised to slashes before splitting so that both path
                        // styles work. The last two segments are kept: "generic:C:\lib\human\walk"
                        // becomes "lib:human/walk".
                        var parts = genPath.Replace('\\', '/').Split('/');
                        sourceLabel = $"lib:{string.Join("/", parts.TakeLast(2))}";
                    }
                    else if (sourceDir == "embedded")
                    {
                        sourceColor = new Color(180, 255, 180); // green for embedded Body ANB
                        sourceLabel = "embedded";
                    }
                    else
                    {
                        sourceColor = new Color(150, 150, 150); // gray for unknown
                        // An unrecognised source is shown as-is in gray.
                        sourceLabel = sourceDir;
                    }

                    var text = $"Anim: {animName} [{sourceLabel}]";
                    var textSize = lodFont.MeasureString(text);
                    var textX = screenPos.X - textSize.X / 2;
                    var textY = screenPos.Y - textSize.Y;

                    // Draw shadow
                    lodFont.DrawText(spriteBatch, text, new Vector2(textX + 1, textY + 1), new Color(0, 0, 0, 180));
                    // Draw colored text based on source
                    lodFont.DrawText(spriteBatch, text, new Vector2(textX, textY), sourceColor);
                }

                // Clear animation debug data
                _characterModelManager.AnimDebugData.Clear();
            }

            // The message box is drawn after the debug labels and progress bars so it sits above
            // them.
            if (_messageBoxUI != null && _messageBoxUI.IsVisible)
            {
                var msgBoxScreenWidth = Game.GraphicsDevice.Viewport.Width;
                var msgBoxScreenHeight = Game.GraphicsDevice.Viewport.Height;
                _messageBoxUI.Draw(spriteBatch, pixel, uiFont, statusFont, msgBoxScreenWidth, msgBoxScreenHeight);
            }

            // Screen notification
            if (_screenNotification != null && _screenNotification.IsActive)
            {
                var snScreenWidth = Game.GraphicsDevice.Viewport.Width;
                var snScreenHeight = Game.GraphicsDevice.Viewport.Height;
                _screenNotification.Draw(spriteBatch, pixel, statusFont, snScreenWidth, snScreenHeight);
            }

            if (_travelConfirmDialog != null && _travelConfirmDialog.IsVisible)
            {
                var screenW = Game.GraphicsDevice.Viewport.Width;
                var screenH = Game.GraphicsDevice.Viewport.Height;
                _travelConfirmDialog.Draw(spriteBatch, pixel, uiFont, statusFont, screenW, screenH);
            }

            if (_voiceChatConsentDialog != null && _voiceChatConsentDialog.IsVisible)
            {
                var screenW = Game.GraphicsDevice.Viewport.Width;
                var screenH = Game.GraphicsDevice.Viewport.Height;
                _voiceChatConsentDialog.Draw(spriteBatch, pixel, uiFont, statusFont, screenW, screenH);
            }

            if (_voiceChatConsentDialog != null && _voiceChatConsentDialog.IsVisible)
            {
                var screenW = Game.GraphicsDevice.Viewport.Width;
                var screenH = Game.GraphicsDevice.Viewport.Height;
                _voiceChatConsentDialog.Draw(spriteBatch, pixel, uiFont, statusFont, screenW, screenH);
            }

            if (_effectTesterUI != null && _effectTesterUI.IsVisible)
            {
                _effectTesterUI.Draw(spriteBatch, Game.FontSystem);
            }

            if (_effectEditorUI != null && _effectEditorUI.IsVisible)
            {
                _effectEditorUI.Draw(spriteBatch, Game.FontSystem);
            }

            if (_activeAmountDialog != null && _activeAmountDialog.IsVisible)
            {
                var screenW = Game.GraphicsDevice.Viewport.Width;
                var screenH = Game.GraphicsDevice.Viewport.Height;
                _activeAmountDialog.Draw(spriteBatch, pixel, uiFont, statusFont, screenW, screenH);
            }

            if (_silverChoiceDialog != null && _silverChoiceDialog.IsVisible)
            {
                var screenW = Game.GraphicsDevice.Viewport.Width;
                var screenH = Game.GraphicsDevice.Viewport.Height;
                _silverChoiceDialog.Draw(spriteBatch, pixel, uiFont, statusFont, screenW, screenH);
            }

            // The cooking full-screen animation is called whenever the cooking window exists,
            // visible or not, and late enough to cover most of the UI.
            if (_cookingWindow != null)
            {
                var screenW = Game.GraphicsDevice.Viewport.Width;
                var screenH = Game.GraphicsDevice.Viewport.Height;
                _cookingWindow.DrawFullScreenAnimation(spriteBatch, pixel, screenW, screenH);
            }

            // The weather, shadow and mesh viewer panels are called unconditionally; each of these
            // helpers decides for itself whether it shows anything.
            DrawWeatherPanel(spriteBatch);

            DrawShadowPanel(spriteBatch);

            DrawMeshViewerPanel(spriteBatch);

            _modernAnimBrowser?.Draw(spriteBatch, Game.FontSystem);

            // The hover tooltip is suppressed while either context menu is open, so the two never
            // overlap.
            bool contextMenuVisible = _civilianContextMenu?.IsVisible == true || _companionContextMenu?.IsVisible == true;
            if (_hoveredCivilian != null && !contextMenuVisible)
            {
                var mouse = Mouse.GetState();
                // The tooltip is also suppressed when the mouse is over a UI element, so it never
                // covers an open window.
                if (!UIInputBlocker.IsMouseOverUI(mouse.X, mouse.Y))
                {
                    // With no local player the UID is 0, which matches no owned civilian, so the
                    // purple follow colours below cannot apply.
                    var localUid = _worldState.LocalPlayer?.UID ?? 0;
                    int sw = Game.GraphicsDevice.Viewport.Width;
                    int sh = Game.GraphicsDevice.Viewport.Height;
                    string tooltipOwnerName = null;
                    // An owner name is looked up only for civilians owned by another player.
                    // Unowned or self-owned civilians, an unknown owner or an empty name all leave
                    // it null.
                    if (_hoveredCivilian.CivilianMasterUID != 0 && _hoveredCivilian.CivilianMasterUID != localUid)
                    {
                        var owner = _worldState.GetPlayer(_hoveredCivilian.CivilianMasterUID);
                        if (owner != null && !string.IsNullOrEmpty(owner.Name))
                            tooltipOwnerName = owner.Name;
                    }

                    // Companions and pets get their own tooltips; civilians
                    // following the local player get purple colours.
                    if (_hoveredCivilian.IsCompanion)
                    {
                        CompanionTooltip.Draw(spriteBatch, pixel, Game.FontSystem, _hoveredCivilian, mouse.X, mouse.Y, sw, sh, localUid, tooltipOwnerName);
                    }
                    else if (_hoveredCivilian.TransformationID > 0)
                    {
                        // Companion is tested first, so a companion with a positive
                        // TransformationID still gets the companion tooltip and not the pet one.
                        PetTooltip.Draw(spriteBatch, pixel, Game.FontSystem, _hoveredCivilian, mouse.X, mouse.Y, sw, sh, localUid, tooltipOwnerName);
                    }
                    else if (_hoveredCivilian.CivilianIsFollowing && _hoveredCivilian.CivilianMasterUID == localUid)
                    {
                        // These purple fill and border colours mark a civilian currently following
                        // the local player.
                        var purpleCivBg = new Color(170, 110, 220);
                        var purpleCivBorder = new Color(110, 70, 150);
                        CivilianTooltip.Draw(spriteBatch, pixel, Game.FontSystem, _hoveredCivilian, mouse.X, mouse.Y, sw, sh, localUid,
                            purpleCivBg, purpleCivBorder);
                    }
                    else
                    {
                        // Plain civilians use the default colours, and no owner name is passed to
                        // their tooltip.
                        CivilianTooltip.Draw(spriteBatch, pixel, Game.FontSystem, _hoveredCivilian, mouse.X, mouse.Y, sw, sh, localUid);
                    }
                }
            }

            // Context menus are drawn last so they stay on top of every window and tooltip.
            if (_civilianContextMenu != null && _civilianContextMenu.IsVisible)
            {
                _civilianContextMenu.Draw(spriteBatch, pixel, Game.FontSystem);
            }

            if (_companionContextMenu != null && _companionContextMenu.IsVisible)
            {
                _companionContextMenu.Draw(spriteBatch, pixel, Game.FontSystem);
            }
        }
    }
}
