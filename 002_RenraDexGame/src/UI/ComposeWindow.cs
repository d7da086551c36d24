/*
 * Lets the player pair one piece of equipment with one +stone, preview the outcome and submit a
 * compose request to the server. Items arrive through HandleItemDrop from the inventory drag
 * handler and are checked by the TryAssign helpers, which call UpdatePreview to refresh the status
 * line. Each frame Update runs the animation clock, dragging, buttons, right-click clearing and
 * Esc, and Draw renders the current state. StartCompose sets the shared _isLocked flag, sends the
 * packet and spawns the particle streak. That flag blocks drops, slot clearing, Esc and a second
 * compose until FinishCompose, driven by elapsed time, clears it and re-reads the target from
 * inventory by UID.
 */
using System;
using System.Collections.Generic;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game;
using RenraDex.Game.Audio;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Implements IUiSurface so a shared UI coordinator can hit-test and drag the window; its own
    /// Update also handles title-bar dragging against a 28 px strip.
    /// </summary>
    public class ComposeWindow : IUiSurface
    {
        /// <summary>
        /// Read only in FinishCompose, to fetch the composed item again by UID.
        /// </summary>
        private readonly Inventory _inventory;
        /// <summary>
        /// Used only to send the raw compose packet in StartCompose.
        /// </summary>
        private readonly NetworkManager _networkManager;
        private readonly Theme _theme;

        /// <summary>
        /// The window is 360 x 340 px, and every slot and button rect is an offset from _position
        /// inside this box.
        /// </summary>
        private const int WindowWidth  = 360;
        private const int WindowHeight = 340;
        private const int TitleBarHeight = 28;
        private const int Padding      = 14;
        private const int SlotSize     = 64;
        private const int ButtonWidth  = 140;
        private const int ButtonHeight = 34;

        // Compose animation tuning.
        private const float ComposeAnimDuration = 1.6f;   // wall-clock seconds for the stone -> equipment streak
        /// <summary>
        /// FinishCompose runs when either this or ComposeAnimDuration is reached, whichever comes
        /// first.
        /// </summary>
        private const float ComposeLockTimeoutSec = 6f;   // safety: release UI lock if the animation never finishes
        /// <summary>
        /// Each compose spawns 80 particles, and each one spawns 6 sparks when it reaches the
        /// equipment slot.
        /// </summary>
        private const int   ParticleCount = 80;            // particles per compose burst
        private const int   SparksPerImpact = 6;
        /// <summary>
        /// The equipment slot spans x 50..114 and the stone slot spans x 246..310, both at y 60.
        /// The 132 px gap between them holds the arrow and the particle stream.
        /// </summary>
        private static readonly Point TargetSlotOffset = new Point(50, 60);
        private static readonly Point StoneSlotOffset  = new Point(246, 60);
        private static readonly Color AccentColor = new Color(255, 200, 90, 255);

        /// <summary>
        /// A single streak particle. Age starts negative while it waits to launch, reaches the end
        /// point when Age equals Life, and HasSparked keeps the impact burst to one per particle.
        /// </summary>
        private struct Particle
        {
            public Vector2 Start;
            public Vector2 End;
            public float Age;
            public float Life;
            public float ArcHeight;
            public float Size;
            public bool HasSparked;
        }

        /// <summary>
        /// A short-lived impact spark that moves by its velocity each frame and is removed once Age
        /// reaches Life.
        /// </summary>
        private struct Spark
        {
            public Vector2 Position;
            public Vector2 Velocity;
            public float Age;
            public float Life;
            public float Size;
        }

        private bool _isVisible;
        public bool IsVisible { get => _isVisible; set => _isVisible = value; }

        private Vector2 _position = new Vector2(120, 120);
        public Vector2 Position { get => _position; set => _position = value; }

        /// <summary>
        /// Kept only so the submission log can name the NPC the window was opened for.
        /// </summary>
        private uint _forgeNpcId;
        /// <summary>
        /// These hold the items placed in the equipment slot and the stone slot. Null means the
        /// slot is empty and its placeholder label is drawn instead.
        /// </summary>
        private GameItem? _targetItem;
        private GameItem? _stoneItem;
        private string _statusMessage = string.Empty;
        private Color  _statusColor;

        private bool _isDragging;
        private Vector2 _dragOffset;
        /// <summary>
        /// Holds the previous frame's mouse state, so a button counts as pressed only on the frame
        /// it goes down.
        /// </summary>
        private MouseState _prevMouse;

        private bool _composeButtonHover;
        private bool _closeButtonHover;
        /// <summary>
        /// Reset at the start of every Update and set when the window handled the mouse that frame,
        /// so callers can keep the click from reaching the world behind it.
        /// </summary>
        private bool _clickConsumed;
        public bool ClickConsumed => _clickConsumed;

        // Compose animation state.
        private bool  _isLocked;          // true while the streak is playing
        private float  _animTime;          // 0..ComposeAnimDuration while animating
        /// <summary>
        /// Counted separately from _animTime so the safety timeout can end the lock even if the
        /// animation time is never reached.
        /// </summary>
        private float  _lockTimer;         // wall seconds since compose was sent (safety timeout)
        /// <summary>
        /// Captured when the request is sent, because _targetItem is replaced in FinishCompose.
        /// Zero means nothing is pending.
        /// </summary>
        private uint   _pendingTargetUid;  // UID of the item being composed
        // Continuous-time accumulator for the arrow marquee; it never stops ticking.
        private float  _clock;
        /// <summary>
        /// These lists hold structs, so the update loops copy each element out, change it and write
        /// it back by index.
        /// </summary>
        private readonly List<Particle> _particles = new List<Particle>();
        private readonly List<Spark>    _sparks    = new List<Spark>();
        private readonly Random         _rng       = new Random();

        public bool IsLocked => _isLocked;

        /// <summary>
        /// The status colour starts as dark ink so the first message can be read on the parchment
        /// panel.
        /// </summary>
        public ComposeWindow(Inventory inventory, NetworkManager networkManager, Theme theme)
        {
            _inventory = inventory;
            _networkManager = networkManager;
            _theme = theme;
            _statusColor = _theme.Palette.InkDark;   // dark ink on parchment panel
        }

        /// <summary>
        /// Optional. When no loader is set, slots draw a placeholder box with a number in place of
        /// an icon.
        /// </summary>
        private ItemIconLoader? _iconLoader;

        public void SetIconLoader(ItemIconLoader? iconLoader) => _iconLoader = iconLoader;

        /// <summary>
        /// Resets both slots, the lock and all particles, so a window reopened in the middle of an
        /// animation starts clean.
        /// </summary>
        public void Open(uint npcId)
        {
            _forgeNpcId = npcId;
            _isVisible = true;
            _targetItem = null;
            _stoneItem = null;
            _statusMessage = "Drop one piece of equipment and one +stone.";
            _statusColor   = _theme.Palette.InkDark;
            _isLocked      = false;
            _animTime = 0f;
            _lockTimer = 0f;
            _particles.Clear();
            _sparks.Clear();
            LogFile.Write($"[ComposeWindow] Opened for NPC {npcId}");
        }

        /// <summary>
        /// Clears both slots and the lock. An animation still running is dropped without calling
        /// FinishCompose.
        /// </summary>
        public void Close()
        {
            _isVisible = false;
            _targetItem = null;
            _stoneItem = null;
            _isLocked = false;
            _particles.Clear();
            _sparks.Clear();
            LogFile.Write("[ComposeWindow] Closed");
        }

        /// <summary>
        /// Integer division centres the window. On a 1280 x 720 screen it is placed at (460, 190).
        /// </summary>
        public void CenterOnScreen(int screenWidth, int screenHeight)
            => _position = new Vector2((screenWidth - WindowWidth) / 2, (screenHeight - WindowHeight) / 2);

        public void ConstrainToScreen(int screenWidth, int screenHeight)
        {
            // Math.Min keeps the right edge on screen, then Math.Max keeps the left edge at 0 or
            // more. On an 800 px wide screen X is clamped to 0..440, and on a screen narrower than
            // 360 px it goes to 0.
            var x = Math.Max(0, Math.Min(_position.X, screenWidth - WindowWidth));
            var y = Math.Max(0, Math.Min(_position.Y, screenHeight - WindowHeight));
            _position = new Vector2(x, y);
        }

        /// <summary>
        /// Both edges are inclusive, so the hit area is one pixel wider and taller than the window.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
            => _isVisible && mouseX >= _position.X && mouseX <= _position.X + WindowWidth
                          && mouseY >= _position.Y && mouseY <= _position.Y + WindowHeight;

        /// <summary>
        /// Called by the inventory drag handler when the dragged item is dropped.
        /// Picks the slot from the drop location (left slot = equipment,
        /// right slot = stone), falling back to the item's type when it is
        /// dropped elsewhere on the panel.
        /// </summary>
        public bool HandleItemDrop(GameItem item, Vector2 screenPosition)
        {
            // A false return leaves the drop to other handlers. Once the point is inside the
            // window the drop is always consumed, even when it is rejected.
            if (!_isVisible) return false;
            int mx = (int)screenPosition.X;
            int my = (int)screenPosition.Y;
            if (!IsMouseOver(mx, my)) return false;
            // While the animation plays, the drop is swallowed so the item doesn't fall through to
            // whatever lies behind the panel. The slots are not changed.
            if (_isLocked) return true;     // refuse drops while animating

            var targetRect = GetTargetSlotRect();
            var stoneRect  = GetStoneSlotRect();

            // A hit on a slot rect picks that slot directly, and the TryAssign helper still checks
            // whether the item fits it.
            if (targetRect.Contains(mx, my)) return TryAssignTarget(item);
            if (stoneRect.Contains(mx, my)) return TryAssignStone(item);

            // Dropped on the panel itself - fall back by item type.
            if (item.EquipmentSlot != 0) return TryAssignTarget(item);
            // An item with no equipment slot that lands on the panel is tried as a stone, and
            // TryAssignStone rejects anything that isn't a compose stone.
            return TryAssignStone(item);
        }

        /// <summary>
        /// Always returns true, since a rejected drop over the window is still handled here. A
        /// rejection only changes the status message and leaves the slot as it was.
        /// </summary>
        private bool TryAssignTarget(GameItem item)
        {
            // An EquipmentSlot of 0 marks an item that can't be worn, and only wearable items can
            // be the compose target.
            if (item.EquipmentSlot == 0)
            {
                SetStatus("That item can't be composed — pick a piece of equipment.", new Color(220, 120, 120, 255));
                return true;
            }
            // The +12 cap is checked here, in CanCompose and in UpdatePreview's message. An item
            // already at +12 or more is never accepted as the target.
            if (item.Plus >= 12)
            {
                SetStatus("That item is already at the +12 cap.", new Color(220, 120, 120, 255));
                return true;
            }

            _targetItem = item;
            UpdatePreview();
            return true;
        }

        /// <summary>
        /// Rejects, in this order, anything that isn't a compose stone, bound stones and equipment.
        /// Each rejection sets a red status and leaves the stone slot unchanged.
        /// </summary>
        private bool TryAssignStone(GameItem item)
        {
            if (!ComposeMath.IsComposeStone(item.ItemID))
            {
                SetStatus("Only +Stones can be used to compose.", new Color(220, 120, 120, 255));
                return true;
            }
            if (item.Bound)
            {
                SetStatus("Bound stones can't be used here.", new Color(220, 120, 120, 255));
                return true;
            }
            if (item.EquipmentSlot != 0)
            {
                SetStatus("Drop the equipment in the left slot.", new Color(220, 120, 120, 255));
                return true;
            }

            _stoneItem = item;
            UpdatePreview();
            return true;
        }

        /// <summary>
        /// Rebuilds the status line from the two slots. It asks for whichever slot is still empty,
        /// otherwise it shows the result predicted by ComposeMath.Preview.
        /// </summary>
        private void UpdatePreview()
        {
            // With both slots empty the message asks for equipment first, because _targetItem is
            // tested before the stone.
            if (_targetItem == null || _stoneItem == null)
            {
                _statusMessage = _targetItem == null
                    ? "Drop a piece of equipment in the left slot."
                    : "Drop a +stone in the right slot.";
                _statusColor = _theme.Palette.InkDark;
                return;
            }

            // The preview is computed on the client from both items' plus level and progress.
            // Neither item is changed here.
            var (finalPlus, finalProgress) = ComposeMath.Preview(
                _targetItem.Plus, _targetItem.PlusProgress,
                _stoneItem.Plus,  _stoneItem.PlusProgress);

            byte newPlus = finalPlus;
            uint newProgress = finalProgress;

            // For a level gain, a target at +3 that previews to +5 shows "+3 → +5 (with N
            // progress)". A result of 12 or more shows the cap note instead of the leftover
            // progress.
            if (newPlus > _targetItem.Plus)
            {
                string capNote = newPlus >= 12 ? $"+{_targetItem.Plus} → +12 (max). Leftover progress will be discarded." : $"+{_targetItem.Plus} → +{newPlus} (with {newProgress} progress).";
                _statusMessage = capNote;
                _statusColor = AccentColor;
            }
            else
            {
                // With no level gain, the message shows the progress moving toward the points
                // needed for the target's current level.
                uint pointsPerLevel = ComposeMath.ComposePlusPoints(_targetItem.Plus);
                _statusMessage = $"+{_targetItem.Plus}: progress {_targetItem.PlusProgress} → {newProgress}/{pointsPerLevel}.";
                _statusColor = new Color(180, 220, 255, 255);
            }
        }

        private void SetStatus(string msg, Color color)
        {
            _statusMessage = msg;
            _statusColor = color;
        }

        /// <summary>
        /// Checks the same conditions as the drop helpers again, and adds the lock. It drives the
        /// button's enabled state, its hover highlight and whether a click starts a compose.
        /// </summary>
        private bool CanCompose()
        {
            return !_isLocked
                && _targetItem != null && _stoneItem != null
                && _targetItem.Plus < 12
                && !_stoneItem.Bound;
        }

        /// <summary>
        /// The animation is advanced before the visibility check, so a running compose keeps
        /// ticking whenever Update is called.
        /// </summary>
        public void Update(GameTime gameTime, MouseState mouseState)
        {
            // dt is the elapsed game time in seconds, and all timers and particle motion are
            // scaled by it.
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _clickConsumed = false;

            // Tick always so the arrow marquee runs continuously.
            _clock += dt;

            // The lock lasts from StartCompose until one of these timers runs out. Ending it does
            // not depend on any server reply.
            if (_isLocked)
            {
                _animTime += dt;
                _lockTimer += dt;
                UpdateParticles(dt);
                UpdateSparks(dt);

                if (_animTime >= ComposeAnimDuration || _lockTimer >= ComposeLockTimeoutSec)
                    FinishCompose();
            }

            // A hidden window only updates _prevMouse and cancels any drag, so a button held down
            // while it was hidden doesn't count as a new press when it reappears.
            if (!_isVisible) { _isDragging = false; _prevMouse = mouseState; return; }

            int mx = mouseState.X, my = mouseState.Y;
            bool leftDown    = mouseState.LeftButton == ButtonState.Pressed;
            // The press counts only on the frame the button goes down. Holding it down does not
            // repeat clicks.
            bool leftPressed = leftDown && _prevMouse.LeftButton != ButtonState.Pressed;

            // The title-bar drag strip is the top 28 px of the window. The close button inside it
            // is left out so it can still be clicked.
            var titleBar = new Rectangle((int)_position.X, (int)_position.Y, WindowWidth, TitleBarHeight);
            var closeBtn = GetCloseButtonRect();

            // While dragging, the window follows the mouse with the grab offset kept. Releasing
            // the button ends the drag on that frame.
            if (_isDragging)
            {
                if (!leftDown)
                {
                    _isDragging = false;
                }
                else
                {
                    _position = new Vector2(mx - _dragOffset.X, my - _dragOffset.Y);
                    _clickConsumed = true;
                }
            }
            else if (leftPressed && titleBar.Contains(mx, my) && !closeBtn.Contains(mx, my))
            {
                // The drag offset is the cursor's position relative to the window corner, so the
                // window doesn't jump to put its corner under the cursor.
                _isDragging = true;
                _dragOffset = new Vector2(mx - _position.X, my - _position.Y);
                _clickConsumed = true;
                // The early return makes sure the same press can't also reach the close or compose
                // buttons below.
                _prevMouse = mouseState;
                return;
            }

            // The compose button only highlights when a compose is possible, so a disabled button
            // never shows a hover state.
            var composeBtn = GetComposeButtonRect();
            _composeButtonHover = composeBtn.Contains(mx, my) && CanCompose();
            _closeButtonHover   = closeBtn.Contains(mx, my);

            if (leftPressed)
            {
                // Close is tested first and returns at once, because Close clears the slots that
                // the compose test below depends on.
                if (closeBtn.Contains(mx, my))
                {
                    Close();
                    _clickConsumed = true;
                    _prevMouse = mouseState;
                    return;
                }
                // A compose starts only on a fresh left press over the button while CanCompose
                // holds.
                if (CanCompose() && composeBtn.Contains(mx, my))
                {
                    StartCompose();
                    _clickConsumed = true;
                }
                else if (!_isLocked)
                {
                    // Right-click clears a slot; left-click on panel just blocks underlying.
                    if (mouseState.RightButton == ButtonState.Pressed
                        && _prevMouse.RightButton != ButtonState.Pressed)
                    {
                        // Inside the left-press branch, this runs only when the right button also
                        // goes down on the same frame.
                        if (GetTargetSlotRect().Contains(mx, my)) { _targetItem = null; UpdatePreview(); _clickConsumed = true; }
                        else if (GetStoneSlotRect().Contains(mx, my)) { _stoneItem = null; UpdatePreview(); _clickConsumed = true; }
                    }
                    else if (IsMouseOver(mx, my))
                        _clickConsumed = true;
                }
            }

            // This is the main right-click path. A fresh right press over a slot empties it and
            // refreshes the preview, but only while no compose is running.
            if (mouseState.RightButton == ButtonState.Pressed
                && _prevMouse.RightButton != ButtonState.Pressed && !_isLocked)
            {
                if (GetTargetSlotRect().Contains(mx, my)) { _targetItem = null; UpdatePreview(); _clickConsumed = true; }
                else if (GetStoneSlotRect().Contains(mx, my)) { _stoneItem = null; UpdatePreview(); _clickConsumed = true; }
            }

            // The keyboard is read directly rather than passed in. A held Esc closes the window on
            // every frame, but only while it is unlocked.
            var keyboard = Keyboard.GetState();
            if (keyboard.IsKeyDown(Keys.Escape) && !_isLocked)
                Close();

            // This is stored last so the press tests on the next frame compare against this
            // frame's buttons.
            _prevMouse = mouseState;
        }

        /// <summary>
        /// The guard repeats the null checks because the UIDs below are read from both slots.
        /// </summary>
        private void StartCompose()
        {
            if (_targetItem == null || _stoneItem == null) return;

            // The lock is set before anything else, so the same click or later frames can't send a
            // second request.
            _isLocked = true;
            _animTime = 0f;
            _lockTimer = 0f;
            // The UID is saved because FinishCompose replaces _targetItem with a fresh copy looked
            // up by this UID.
            _pendingTargetUid = _targetItem.UID;
            _statusMessage = "Composing…";
            _statusColor = AccentColor;

            // Particles are positioned from the slot rects at this moment. If the window is moved
            // during the animation, the streak stays where it started.
            SpawnParticles();

            // Send the compose request as a raw packet.
            byte[] packet = MsgUpdateItem.CreatePlusCompose(_targetItem.UID, _stoneItem.UID);
            // The packet carries the target and stone UIDs. The animation starts without waiting
            // for any reply.
            _networkManager.SendRaw(packet);

            // Play forge sound.
            try { SoundManager.Instance.PlaySound("sound/forge.wav", 1f, 0f, 0f, false); }
            catch (Exception ex) { LogFile.Write("[ComposeWindow] Sound failed: " + ex.Message); }

            // The NPC id is used here only for the log line, because the packet holds just the two
            // item UIDs.
            LogFile.Write($"[ComposeWindow] Submitted compose: target={_targetItem.UID} stone={_stoneItem.UID} (NPC {_forgeNpcId})");
        }

        /// <summary>
        /// Called from Update when the animation or the safety timeout ends. It unlocks the window,
        /// clears the effects and empties the stone slot.
        /// </summary>
        private void FinishCompose()
        {
            _isLocked = false;
            _animTime = 0f;
            _lockTimer = 0f;
            _particles.Clear();
            _sparks.Clear();
            // The stone slot is always emptied, whatever the server did with the stone.
            _stoneItem = null;

            // Pull the refreshed item state from inventory if it landed.
            if (_pendingTargetUid != 0)
            {
                // The target is re-read by UID so the slot and preview show its new plus level. If
                // the lookup returns null, the equipment slot becomes empty.
                var refreshed = _inventory.GetItem(_pendingTargetUid);
                _targetItem = refreshed;
            }
            // The UID is reset so a later FinishCompose can't re-read an item from an earlier
            // compose.
            _pendingTargetUid = 0;
            UpdatePreview();
        }

        /// <summary>
        /// Fills the stream for one compose. Any particles or sparks left from before are cleared
        /// first.
        /// </summary>
        private void SpawnParticles()
        {
            _particles.Clear();
            _sparks.Clear();

            var stoneRect = GetStoneSlotRect();
            var targetRect = GetTargetSlotRect();
            // The stream starts at the left edge of the stone slot and ends at the right edge of
            // the equipment slot, so it flows right to left between the slots.
            var origin = new Vector2(stoneRect.Left + 2, stoneRect.Y + stoneRect.Height / 2f);
            // Every particle shares this end point, so all impact sparks burst from one spot.
            var dest   = new Vector2(targetRect.Right - 2, targetRect.Y + targetRect.Height / 2f);

            // Launch delays fall between 0 and 1.1 s, and flight times between 0.42 and 0.8 s. A
            // particle delayed 1.0 s with a 0.5 s life arrives 1.5 s in, before the 1.6 s
            // animation ends.
            for (int i = 0; i < ParticleCount; i++)
            {
                // Stagger start times so the stream isn't a single synchronized wave.
                float startOffset = (float)(_rng.NextDouble() * 1.1f);
                float life = 0.42f + (float)_rng.NextDouble() * 0.38f;
                // ArcHeight falls between -35 and +35. ParticlePosition's 4t(1-t) factor equals 1
                // at the midpoint, so that is the largest vertical offset in pixels.
                float arcHeight = (float)(_rng.NextDouble() - 0.5) * 70f;       // slight up/down curve
                float startJitterX = (float)(_rng.NextDouble() - 0.5) * 6f;
                float startJitterY = (float)(_rng.NextDouble() - 0.5) * 18f;
                // Starting points vary by up to ±3 px in X and ±9 px in Y, which gives the stream
                // some thickness at the stone. Sizes range from 2.5 to 5.5 px.
                _particles.Add(new Particle
                {
                    Start = new Vector2(origin.X + startJitterX, origin.Y + startJitterY),
                    End = dest,
                    Life = life,
                    Age = -startOffset,    // negative age = waiting to start
                    ArcHeight = arcHeight,
                    Size = 2.5f + (float)(_rng.NextDouble() * 3f),
                    HasSparked = false
                });
            }
        }

        /// <summary>
        /// Particles are never removed here. Once Age passes Life they stay in the list,
        /// DrawParticles skips them, and the whole list is cleared when the compose ends.
        /// </summary>
        private void UpdateParticles(float dt)
        {
            for (int i = 0; i < _particles.Count; i++)
            {
                // The struct is copied out because List indexers return copies. Without the
                // write-back below, the new Age would be lost.
                var p = _particles[i];
                float prevAge = p.Age;
                p.Age += dt;

                // Trigger impact sparks exactly once when the particle crosses its destination.
                if (!p.HasSparked && prevAge < p.Life && p.Age >= p.Life)
                {
                    p.HasSparked = true;
                    SpawnImpactSparks(p.End);
                }

                // The updated copy is stored back, with its Age and HasSparked values.
                _particles[i] = p;
            }
        }

        /// <summary>
        /// Sends sparks in random directions from the impact point. Each one gets a speed of 25-60
        /// px/s, a life of 0.25-0.45 s and a size of 2-4 px.
        /// </summary>
        private void SpawnImpactSparks(Vector2 origin)
        {
            for (int i = 0; i < SparksPerImpact; i++)
            {
                float angle = (float)(_rng.NextDouble() * Math.PI * 2);
                float speed = 25f + (float)_rng.NextDouble() * 35f;
                _sparks.Add(new Spark
                {
                    Position = origin,
                    Velocity = new Vector2((float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed),
                    Age = 0f,
                    Life = 0.25f + (float)_rng.NextDouble() * 0.20f,
                    Size = 2f + (float)_rng.NextDouble() * 2f
                });
            }
        }

        /// <summary>
        /// Each spark is moved with damping and a downward pull, then sparks whose Age has reached
        /// Life are removed.
        /// </summary>
        private void UpdateSparks(float dt)
        {
            for (int i = 0; i < _sparks.Count; i++)
            {
                var s = _sparks[i];
                s.Age += dt;
                // The damping factor depends on frame time. At 60 fps, dt is about 0.0167, so
                // about 4% of the speed is lost each frame.
                s.Velocity *= 1f - 2.4f * dt;   // damping
                // Screen Y grows downward, so adding to Y makes the sparks fall.
                s.Velocity.Y += 60f * dt;       // gravity-ish
                s.Position += s.Velocity * dt;
                _sparks[i] = s;
            }
            // Expired sparks are removed after the loop, so no index is skipped while the list is
            // being walked.
            _sparks.RemoveAll(s => s.Age >= s.Life);
        }

        /// <summary>
        /// Draws nothing when the window is hidden or no pixel texture is given. Every shape below
        /// is built from the 1x1 pixel texture.
        /// </summary>
        public void Draw(SpriteBatch sb, Texture2D pixel, FontSystem fontSystem)
        {
            if (!_isVisible || pixel == null) return;

            var font  = fontSystem.GetFont(14f);
            var small = fontSystem.GetFont(12f);
            // If no game instance or Cinzel font is present, the passed font system is used for
            // the title and the close glyph.
            var cinzel = Game1.Instance?.CinzelFontSystem ?? fontSystem;

            var rect = new Rectangle((int)_position.X, (int)_position.Y, WindowWidth, WindowHeight);
            ProceduralUI.DrawPanel(sb, pixel, rect, _theme.Palette,
                _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

            // Parchment cartouche title banner centred above the window.
            int cartW = 180, cartH = 32;
            // The cartouche is centred and sits half above the window, 16 px for a height of 32.
            // That is why UiBounds reaches 16 px above the window.
            var cartRect = new Rectangle(rect.X + (WindowWidth - cartW) / 2,
                                          rect.Y - cartH / 2,
                                          cartW, cartH);
            ProceduralUI.DrawCartouche(sb, pixel, cartRect, _theme.Palette, "COMPOSE", cinzel);

            var closeBtn = GetCloseButtonRect();
            ProceduralUI.DrawButton(sb, pixel, closeBtn, _theme.Palette,
                _closeButtonHover ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);

            // Centered "X" glyph — measure the glyph and center on the button so
            // the close-icon is never offkilter regardless of FontStashSharp padding.
            var closeFont = cinzel.GetFont(13f);
            // The glyph is measured so it can be centred in the 18 px close button, and the extra
            // -1 px lifts it slightly.
            var xSize = closeFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(sb, closeFont, "X",
                new Vector2(closeBtn.X + (closeBtn.Width - xSize.X) / 2f,
                            closeBtn.Y + (closeBtn.Height - xSize.Y) / 2f - 1f),
                _theme.Palette.InkDark);

            var slotInkColor = _theme.Palette.InkDark;

            var targetRect = GetTargetSlotRect();
            var stoneRect  = GetStoneSlotRect();

            string targetLabel = "Equipment";
            var targetSize = small.MeasureString(targetLabel);
            ProceduralUI.DrawTextSmooth(sb, small, targetLabel,
                new Vector2(targetRect.X + (targetRect.Width - targetSize.X) / 2f, targetRect.Y - 16f),
                slotInkColor);

            string stoneLabel = "+ Stone";
            var stoneSize = small.MeasureString(stoneLabel);
            ProceduralUI.DrawTextSmooth(sb, small, stoneLabel,
                new Vector2(stoneRect.X + (stoneRect.Width - stoneSize.X) / 2f, stoneRect.Y - 16f),
                slotInkColor);

            ProceduralUI.DrawSlot(sb, pixel, targetRect, _theme.Palette, _theme.NoiseTexture);
            ProceduralUI.DrawSlot(sb, pixel, stoneRect, _theme.Palette, _theme.NoiseTexture);

            DrawSlotContents(sb, pixel, small, targetRect, _targetItem, isTargetSlot: true);
            DrawSlotContents(sb, pixel, small, stoneRect, _stoneItem, isTargetSlot: false);

            if (_isLocked)
            {
                // During compose, dim the stone slot as the stream of light leaves it.
                float dimT = Math.Clamp(_animTime / 0.40f, 0f, 1f);
                // The stone slot darkens over the first 0.4 s of the animation, up to an alpha of
                // about 140 (0.55 × 255), and then stays at that level.
                byte dim = (byte)(255 * dimT * 0.55f);
                sb.Draw(pixel, stoneRect, new Color(0, 0, 0, (int)dim));
            }

            // Streak during compose, marquee arrow otherwise.
            if (_isLocked) DrawParticles(sb, pixel);
            else          DrawArrow(sb, pixel, targetRect, stoneRect);

            // The status line sits 18 px below the slots: slots start at y 60 and are 64 px tall,
            // so the text is drawn at y 142.
            int statusY = rect.Y + 60 + SlotSize + 18;
            ProceduralUI.DrawTextSmooth(sb, font, _statusMessage,
                new Vector2(rect.X + Padding, statusY), _statusColor);

            var composeBtnRect = GetComposeButtonRect();
            // Disabled takes priority over hover, so the button never shows as hovered while
            // CanCompose is false.
            var composeState = !CanCompose() ? ProceduralUI.ButtonState.Disabled
                              : _composeButtonHover ? ProceduralUI.ButtonState.Hover
                              : ProceduralUI.ButtonState.Normal;
            // The label reads "Composing…" while the window is locked.
            string composeLabel = _isLocked ? "Composing…" : "Compose";
            // Pass cinzel through so the icon button uses the same font as the close glyph.
            ProceduralUI.DrawIconButton(sb, pixel, composeBtnRect, _theme.Palette,
                composeState, UiIcon.Compose, composeLabel, cinzel, Padding);

            // Footer hint.
            ProceduralUI.DrawTextSmooth(sb, small, "Drag from inventory · Right-click slot to clear · Esc to close",
                new Vector2(rect.X + Padding, rect.Bottom - 22), slotInkColor);
        }

        /// <summary>
        /// Draws an item icon inset in the slot. Uses the icon loader when
        /// available and falls back to a numeric placeholder otherwise.
        /// </summary>
        private void DrawSlotContents(SpriteBatch sb, Texture2D pixel, SpriteFontBase smallFont,
                                       Rectangle slotRect, GameItem? item, bool isTargetSlot)
        {
            // An empty slot shows a centred label naming what belongs in it.
            if (item == null)
            {
                string label = isTargetSlot ? "(equipment)" : "(stone)";
                var size = smallFont.MeasureString(label);
                ProceduralUI.DrawTextSmooth(sb, smallFont, label,
                    new Vector2(slotRect.X + (slotRect.Width - size.X) / 2f,
                                slotRect.Y + (slotRect.Height - size.Y) / 2f),
                    _theme.Palette.InkDark);
                return;
            }

            // Try the item icon first.
            bool iconDrawn = false;
            if (_iconLoader != null)
            {
                // The loader returns a plain object. Only a Texture2D is drawn, and any other
                // result falls through to the placeholder.
                var iconObj = _iconLoader.GetIcon(item.ItemID, (int)item.Color);
                // The icon is drawn 4 px inside the slot on every side, so the slot frame stays
                // visible.
                if (iconObj is Texture2D iconTex)
                {
                    int inset = 4;
                    sb.Draw(iconTex,
                        new Rectangle(slotRect.X + inset, slotRect.Y + inset,
                                       slotRect.Width - inset * 2, slotRect.Height - inset * 2),
                        Color.White);
                    iconDrawn = true;
                }
            }

            if (!iconDrawn)
            {
                // Placeholder: cream rectangle with the model number.
                sb.Draw(pixel, new Rectangle(slotRect.X + 4, slotRect.Y + 4,
                    slotRect.Width - 8, slotRect.Height - 8), _theme.Palette.ParchmentDark);
                // The placeholder shows the last three digits of the item ID. An ID of 410123 is
                // shown as "123".
                ProceduralUI.DrawTextSmooth(sb, smallFont, (item.ItemID % 1000).ToString(),
                    new Vector2(slotRect.X + 8, slotRect.Y + 8), _theme.Palette.InkDark);
            }

            // The plus badge is drawn on top of either the icon or the placeholder.
            ItemPlusBadgeRenderer.Draw(sb, slotRect, item.Plus);
        }

        /// <summary>
        /// Marquee ready-state indicator: a glowing channel between the slots
        /// with light bulbs travelling along it. Runs continuously while the
        /// window is open and no compose is playing.
        /// </summary>
        private void DrawArrow(SpriteBatch sb, Texture2D pixel, Rectangle leftSlot, Rectangle rightSlot)
        {
            // With the current layout the channel runs from x 130 to x 238 relative to the window,
            // so span is 108 px.
            int tipX   = rightSlot.Left - 8;
            // The tail is 16 px right of the equipment slot, which leaves room for the 8 px
            // arrowhead drawn to its left.
            int tailX  = leftSlot.Right + 8 + 8;
            int centerY = (leftSlot.Y + leftSlot.Bottom) / 2;
            // If the slots are less than 16 px apart, nothing is drawn, so a tiny or negative span
            // can't distort the shapes.
            if (tipX - tailX < 16) return;
            int span = tipX - tailX;

            // Soft outer halo around the channel.
            var accent = _theme.Palette.Gold;
            DrawCapsule(sb, pixel, tailX, tipX, centerY, radius: 5, color: new Color((int)accent.R, accent.G, accent.B, 18));
            DrawCapsule(sb, pixel, tailX, tipX, centerY, radius: 3, color: new Color((int)accent.R, accent.G, accent.B, 35));
            DrawCapsule(sb, pixel, tailX, tipX, centerY, radius: 2, color: new Color((int)accent.R, accent.G, accent.B, 70));

            // Solid core line.
            DrawCapsule(sb, pixel, tailX, tipX, centerY, radius: 1, color: new Color((int)accent.R, accent.G, accent.B, 220));

            // Bright center shimmer.
            sb.Draw(pixel, new Rectangle(tailX + 1, centerY, span - 2, 1), new Color(255, 225, 160, 200));

            // Travelling light bulbs — 4 evenly spaced, moving from the right end
            // toward the left at ~38 px/sec and wrapping around.
            float spacing = span / 4f;
            // scroll repeats every spacing pixels. With a 108 px span the spacing is 27 px, so the
            // four lights look like a stream that never ends while _clock keeps growing.
            float scroll  = (_clock * 38f) % spacing;

            for (int i = 0; i < 4; i++)
            {
                // Subtracting scroll moves each light leftward over time. A light that reaches the
                // tail comes back into place from the tip side.
                float x = tipX - i * spacing - scroll;
                // Lights within 2 px of either end are skipped, so they never overlap the end caps
                // or the arrowhead.
                if (x <= tailX + 2 || x >= tipX - 2) continue;     // clip at endpoints

                // Brightness curve: dim near both ends, bright in the middle.
                float t = (x - tailX) / span;                      // 0..1 along channel
                float curve = (float)Math.Sin(t * Math.PI);        // 0 at ends, 1 at centre
                // Brightness goes from about 51 at the ends (0.2 × 255) up to 255 in the middle,
                // where the sine is 1 and the 1.2 is clamped to 1.
                byte glow = (byte)(255 * Math.Clamp(curve + 0.2f, 0f, 1f));

                // Halo (radius 4) — faint amber
                DrawFilledCircle(sb, pixel, (int)x, centerY, 4,
                    new Color((byte)255, (byte)200, (byte)90, (byte)(glow / 4)));
                // Mid (radius 2) — warm
                DrawFilledCircle(sb, pixel, (int)x, centerY, 2,
                    new Color((byte)255, (byte)230, (byte)160, glow));
                // White-hot 1-px core
                sb.Draw(pixel, new Rectangle((int)x, centerY, 1, 1), Color.White);
            }

            // Triangular gold arrowhead beside the left slot.
            int headSize = 8;
            // A faint gold glow is drawn behind the arrowhead.
            DrawFilledCircle(sb, pixel, tailX - headSize + 1, centerY, 7,
                new Color((int)accent.R, accent.G, accent.B, 45));
            // The arrowhead is drawn as 8 one-pixel columns. Their height shrinks from 16 px next
            // to the arrow tip at tailX-8 to 2 px next to the channel, so the head points left
            // toward the equipment slot.
            for (int i = 0; i < headSize; i++)
            {
                int width = (headSize - i) * 2;
                if (width < 1) width = 1;
                sb.Draw(pixel, new Rectangle(tailX - headSize + i, centerY - width / 2, 1, width), accent);
            }
            // Bright hot-white pixel.
            sb.Draw(pixel, new Rectangle(tailX - headSize, centerY, 1, 1), Color.White);
        }

        /// <summary>Capsule = line + half-disc endcaps; pillHeight ≈ radius*2.</summary>
        private static void DrawCapsule(SpriteBatch sb, Texture2D pixel,
                                          int xLeft, int xRight, int yCenter,
                                          int radius, Color color)
        {
            // An empty or reversed span draws nothing. A radius of zero or less draws a one-pixel
            // line instead.
            if (xRight <= xLeft) return;
            if (radius <= 0) { sb.Draw(pixel, new Rectangle(xLeft, yCenter, xRight - xLeft, 1), color); return; }

            // The middle body is 2 × radius tall and lies between the two cap centres. It is
            // skipped when the caps meet or overlap.
            int innerLeft  = xLeft + radius;
            int innerRight = xRight - radius;
            if (innerRight > innerLeft)
                sb.Draw(pixel, new Rectangle(innerLeft, yCenter - radius, innerRight - innerLeft, radius * 2), color);

            // Each cap is drawn row by row as a half disc. The left one extends left from its
            // centre and the right one extends right.
            int leftCapX = xLeft + radius;
            int rightCapX = xRight - radius;
            for (int dy = -radius; dy <= radius; dy++)
            {
                // halfW is the rounded half-width of the circle at row dy. For radius 1, only the
                // dy = 0 row gives a width above zero.
                int halfW = (int)Math.Round(Math.Sqrt(Math.Max(0, radius * radius - dy * dy)));
                if (halfW <= 0) continue;
                sb.Draw(pixel, new Rectangle(leftCapX  - halfW, yCenter + dy, halfW, 1), color);
                sb.Draw(pixel, new Rectangle(rightCapX,           yCenter + dy, halfW, 1), color);
            }
        }

        /// <summary>
        /// Draws a rough disc as one horizontal line per row. With radius 2, the rows at dy -1, 0
        /// and 1 are each 4 px wide, and the top and bottom rows round to zero and are skipped.
        /// </summary>
        private static void DrawFilledCircle(SpriteBatch sb, Texture2D pixel,
                                              int cx, int cy, int radius, Color color)
        {
            if (radius <= 0) return;
            for (int dy = -radius; dy <= radius; dy++)
            {
                int halfW = (int)Math.Round(Math.Sqrt(Math.Max(0, radius * radius - dy * dy)));
                if (halfW > 0)
                    sb.Draw(pixel, new Rectangle(cx - halfW, cy + dy, halfW * 2, 1), color);
            }
        }

        /// <summary>
        /// Streak composite, back-to-front per particle: a trailing dot, a soft
        /// amber glow, a bright core and a white centre pixel. Impact sparks are
        /// drawn afterwards, then a pulsing glow on the target slot.
        /// </summary>
        private void DrawParticles(SpriteBatch sb, Texture2D pixel)
        {
            // Drawn only while the window is locked. Particles still waiting to launch or already
            // arrived are skipped.
            foreach (var p in _particles)
            {
                if (p.Age <= 0f || p.Age >= p.Life) continue;

                // t is the fraction of the particle's flight completed, from 0 to 1. Size shrinks
                // by up to 25% and alpha fades to zero as it nears the equipment slot.
                float t  = Math.Clamp(p.Age / p.Life, 0f, 1f);
                Vector2 pos = ParticlePosition(p, t);
                // The trail dot trails the head by 0.08 of the flight, and it is clamped to the
                // start point while t is below 0.08.
                float trailT = Math.Max(0f, t - 0.08f);
                Vector2 trailPos = ParticlePosition(p, trailT);
                float remaining = 1f - t;
                float baseSize = p.Size * (1f - 0.25f * t);

                // Trail dot one step behind the head.
                int trailSize = Math.Max(1, (int)(baseSize * 0.7f));
                sb.Draw(pixel, new Rectangle(
                    (int)(trailPos.X - trailSize / 2f), (int)(trailPos.Y - trailSize / 2f),
                    trailSize, trailSize),
                    new Color((byte)255, (byte)200, (byte)90, (byte)(120f * remaining)));

                // Soft amber glow around the head.
                int glowSize = Math.Max(2, (int)(baseSize * 1.8f));
                sb.Draw(pixel, new Rectangle(
                    (int)(pos.X - glowSize / 2f), (int)(pos.Y - glowSize / 2f),
                    glowSize, glowSize),
                    new Color((byte)255, (byte)200, (byte)90, (byte)(70f * remaining)));

                // Bright core.
                int coreSize = Math.Max(1, (int)baseSize);
                sb.Draw(pixel, new Rectangle(
                    (int)(pos.X - coreSize / 2f), (int)(pos.Y - coreSize / 2f),
                    coreSize, coreSize),
                    new Color((byte)255, (byte)235, (byte)160, (byte)(255f * remaining)));

                // White-hot centre pixel.
                sb.Draw(pixel, new Rectangle((int)pos.X, (int)pos.Y, 1, 1),
                    new Color((byte)255, (byte)255, (byte)255, (byte)(255f * remaining)));
            }

            // Impact sparks.
            foreach (var s in _sparks)
            {
                float t = Math.Clamp(s.Age / s.Life, 0f, 1f);
                float remaining = 1f - t;
                int drawSize = Math.Max(1, (int)(s.Size * (1f - 0.5f * t)));
                sb.Draw(pixel, new Rectangle(
                    (int)(s.Position.X - drawSize / 2f), (int)(s.Position.Y - drawSize / 2f),
                    drawSize, drawSize),
                    new Color((byte)255, (byte)230, (byte)150, (byte)(255f * remaining)));
            }

            // "Equipment is heating" indicator on the target slot.
            var targetRect = GetTargetSlotRect();
            // The pulse repeats about every 0.7 s (2π / 9). The border alpha moves between 120 and
            // 220.
            float glow = (float)(0.5 + 0.5 * Math.Sin(_animTime * 9.0));
            Color glowColor = new Color((byte)255, (byte)210, (byte)110, (byte)(120f + 100f * glow));
            DrawBorderRect(sb, pixel, targetRect, glowColor, thickness: 3);
            // A translucent fill is laid over the target slot, with alpha moving between 35 and 65
            // in step with the border.
            Color glowFill = new Color((byte)255, (byte)225, (byte)140, (byte)(35 + 30f * glow));
            sb.Draw(pixel, targetRect, glowFill);
        }

        /// <summary>
        /// Gives the particle's position at fraction t of its flight. A positive ArcHeight bends
        /// the path upward on screen, because Y is subtracted.
        /// </summary>
        private static Vector2 ParticlePosition(Particle p, float t)
        {
            var lin = Vector2.Lerp(p.Start, p.End, t);
            // Parabola: peak displacement at t=0.5.
            lin.Y -= p.ArcHeight * 4f * t * (1f - t);
            return lin;
        }

        // --- Local slot/button rects ---
        private Rectangle GetTargetSlotRect() => new Rectangle(
            (int)_position.X + TargetSlotOffset.X,
            (int)_position.Y + TargetSlotOffset.Y, SlotSize, SlotSize);

        /// <summary>
        /// All slot and button rects are rebuilt from _position on each call, so hit tests and
        /// drawing follow the window as it moves.
        /// </summary>
        private Rectangle GetStoneSlotRect() => new Rectangle(
            (int)_position.X + StoneSlotOffset.X,
            (int)_position.Y + StoneSlotOffset.Y, SlotSize, SlotSize);

        /// <summary>
        /// The close button is 18 x 18 px, placed 6 px in from the window's top-right corner.
        /// </summary>
        private Rectangle GetCloseButtonRect() => new Rectangle(
            (int)_position.X + WindowWidth - 18 - 6,
            (int)_position.Y + 6, 18, 18);

        /// <summary>
        /// The compose button is centred horizontally, and its bottom sits 36 px above the window
        /// bottom, at y 270 relative to the window.
        /// </summary>
        private Rectangle GetComposeButtonRect() => new Rectangle(
            (int)_position.X + (WindowWidth - ButtonWidth) / 2,
            (int)_position.Y + WindowHeight - ButtonHeight - 36,
            ButtonWidth, ButtonHeight);

        /// <summary>
        /// Draws four strips of the given thickness along the rect's edges. The corners are covered
        /// twice, so with translucent colours they look more opaque.
        /// </summary>
        private static void DrawBorderRect(SpriteBatch sb, Texture2D pixel, Rectangle rect, Color color, int thickness)
        {
            sb.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            sb.Draw(pixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            sb.Draw(pixel, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
            sb.Draw(pixel, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }

        // ===================================================================
        // IUiSurface — unified drag/click coordination.
        // ===================================================================
        bool IUiSurface.UiVisible => IsVisible;

        // Click footprint: the full window rect plus 16 px above for its
        // title cartouche.
        Rectangle IUiSurface.UiBounds =>
            new Rectangle((int)_position.X, (int)_position.Y - 16, WindowWidth, WindowHeight + 16);

        // Title drag region: top strip of the bounds, excluding the close
        // button in the top-right corner.
        Rectangle IUiSurface.UiDragBounds =>
            new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y,
                          Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);

        /// <summary>
        /// Moves the window by the pixel offset the shared coordinator passes in. Staying on screen
        /// is left to ConstrainToScreen.
        /// </summary>
        void IUiSurface.UiMove(Point delta) => _position += delta.ToVector2();
    }
}
