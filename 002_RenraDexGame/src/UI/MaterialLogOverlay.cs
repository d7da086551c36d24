/*
 * Runs an on-screen overlay for items the player has just obtained. Callers enqueue a result
 * together with the screen point the items came from. A MaterialLogPlayback instance owns the
 * queue, each entry's phase and age, the overflow counts and the completion state. Each Update
 * mirrors the playback entries into local ItemAnim records, lays them out in a centred row sized
 * to the viewport, moves them through fly-up, hold and dismiss, and spawns and steps confetti when
 * playback reports a completion pulse. Draw reads the positions, alphas and row rectangle that
 * Update computed, and it ends and restarts a SpriteBatch that the caller must already have begun.
 * UiMove shifts the drag offset and every live position together so layout and motion stay
 * consistent.
 */
using System;
using System.Linq;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Models.Items;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Pokémon-style material/family acquisition overlay. Shows the items the player just
    /// obtained animating up from the source tile, lingers briefly, then holds the persistent
    /// family-progress bar with greyed silhouettes of the family members they do not have yet.
    /// On family completion, plays a brief confetti + COMPLETED word-construction celebration
    /// in the centre of the screen.
    /// </summary>
    public class MaterialLogOverlay : IUiSurface
    {
        // ---------------------------------------------------------------------
        // Animation timings (seconds)
        // ---------------------------------------------------------------------
        private const float FlyUpDuration = 0.65f;
        /// <summary>
        /// UpdateItem subtracts FlyUpDuration and HoldDuration from an item's age to find its
        /// dismiss progress, so an item aged 2.7 s is at (2.7 - 0.65 - 1.8) / 0.5 = 0.5 of its
        /// fade-out.
        /// </summary>
        private const float HoldDuration = 1.8f;
        private const float DismissDuration = 0.5f;
        /// <summary>
        /// Widest spacing between tiles; Update narrows it down to 8 px when the row would not fit
        /// in the viewport minus a 40 px margin.
        /// </summary>
        private const int ItemGap = 64;
        /// <summary>
        /// Width of one layout slot in the row; a drawn tile is 2 × SilhouetteSize × scale, which
        /// is also 64 px at full scale.
        /// </summary>
        private const int ItemSize = 64;
        private const int HeaderHeight = 32;
        /// <summary>
        /// Width of the OBTAINED cartouche, also used as the drag handle in UiDragBounds.
        /// </summary>
        private const int HeaderWidth = 200;
        /// <summary>
        /// Padding between the tile backplate edge and the icon drawn inside it.
        /// </summary>
        private const int IconInset = 6;
        /// <summary>
        /// Also sets the width of the box that UiBounds joins with the item row.
        /// </summary>
        private const int ProgressBarWidth = 240;
        private const int ProgressBarHeight = 12;
        private const int SilhouetteSize = 32;
        private const int SilhouetteGap = 8;

        // ---------------------------------------------------------------------
        // Confetti
        // ---------------------------------------------------------------------
        private static readonly Color[] ConfettiColors = new Color[]
        {
            new Color(230, 80, 80),
            new Color(240, 150, 60),
            new Color(240, 215, 80),
            new Color(90, 200, 90),
            new Color(80, 160, 230),
            new Color(170, 90, 220),
            new Color(230, 80, 200),
        };

        /// <summary>
        /// Per-tile render state paired with one playback entry by reference; Playback supplies age
        /// and phase, and the remaining fields are layout and motion computed here each frame.
        /// </summary>
        private class ItemAnim
        {
            public MaterialLogPlaybackItem Playback;
            public uint ItemID;
            public bool IsNew;
            public Vector2 SourcePos;
            public Vector2 TargetPos;
            public Vector2 CurrentPos;
            public float Scale;
            public float Alpha;
            public float TimeSinceSpawn => Playback.Age;
        }

        /// <summary>
        /// Life counts down in seconds; a particle is culled at zero or once it falls 40 px below
        /// the viewport.
        /// </summary>
        private class ConfettiParticle
        {
            public Vector2 Position;
            public Vector2 Velocity;
            public float Rotation;
            public float AngularVelocity;
            public Color Color;
            public float Life;
        }

        private readonly Theme _theme;
        private readonly ItemIconLoader _iconLoader;
        /// <summary>
        /// Maps an item ID to a display name; the constructor substitutes the ID's decimal text
        /// when null is passed.
        /// </summary>
        private readonly System.Func<uint, string> _itemNameLookup;

        /// <summary>
        /// Source of truth for which entries exist and which phase they are in; _items is rebuilt
        /// from it on every Update.
        /// </summary>
        private readonly MaterialLogPlayback _playback = new();
        private readonly System.Collections.Generic.List<ItemAnim> _items = new();
        private readonly System.Collections.Generic.List<ConfettiParticle> _confetti = new();

        /// <summary>
        /// Recomputed every Update; hit-testing, the name-label width and UiBounds all read it.
        /// </summary>
        private Rectangle _rowRect;     // bounds of the obtained tile row (centred above bar)
        private int _viewportW, _viewportH;
        /// <summary>
        /// Accumulated drag offset added to every layout coordinate except the confetti origin and
        /// the COMPLETED word, which stay screen-centred.
        /// </summary>
        private Point _uiOffset;
        /// <summary>
        /// The header sits at 36 px and is 32 px tall, so the item row starts 12 px below it; both
        /// move with the drag offset.
        /// </summary>
        private int RowY => 80 + _uiOffset.Y;
        private int HeaderY => 36 + _uiOffset.Y;

        /// <summary>
        /// The most recent result supplies the family name, counts and drops shown under the row.
        /// </summary>
        private MaterialLogResult? _active => _playback.LatestResult;
        private float _completeLettersTime => _playback.CompletionAnimationAge;

        public bool IsActive => _playback.IsActive;

        public MaterialLogOverlay(Theme theme, ItemIconLoader iconLoader, System.Func<uint, string> itemNameLookup)
        {
            _theme = theme;
            _iconLoader = iconLoader;
            _itemNameLookup = itemNameLookup ?? (id => id.ToString());
        }

        // ---------- public API -----------------------------------------------------

        public void Enqueue(MaterialLogResult result, Vector2 sourceScreenPos)
        {
            // A null result, a null item list or an empty list is dropped here, so playback only
            // ever receives something to show.
            if (result?.ObtainedItems == null || result.ObtainedItems.Count == 0)
                return;

            _playback.Enqueue(result, sourceScreenPos.X, sourceScreenPos.Y);
        }

        /// <summary>
        /// Tests against the row rectangle from the last Update, grown by 8 px on every side; with
        /// no playback entries it always returns false.
        /// </summary>
        public bool IsMouseOver(int mx, int my)
        {
            if (_playback.Items.Count == 0) return false;
            var bounds = _rowRect;
            bounds.Inflate(8, 8);
            return bounds.Contains(mx, my);
        }

        // ---------- per-frame update -----------------------------------------------

        public void Update(float deltaTime, int viewportWidth, int viewportHeight)
        {
            // Stored for Draw and the IUiSurface bounds, which run outside Update.
            _viewportW = viewportWidth; _viewportH = viewportHeight;
            // Fits 64 px tiles plus 8 px gaps into the width minus a 40 px margin; the extra 8
            // covers n tiles needing only n-1 gaps. For a 400 px viewport, (400 - 32) / 72 = 5
            // tiles, clamped to 1..8.
            _playback.SetCapacity(Math.Clamp((viewportWidth - 40 + 8) / (ItemSize + 8), 1, 8));
            _playback.Update(deltaTime);
            // Drops local animations whose playback entry has left the queue, before new entries
            // are matched.
            _items.RemoveAll(item => !_playback.Items.Contains(item.Playback));

            bool spawnedNew = false;
            foreach (var e in _playback.Items)
            {
                // Entries are matched by reference, so two entries with the same item ID still get
                // separate tiles.
                if (_items.Any(item => ReferenceEquals(item.Playback, e)))
                    continue;

                var source = new Vector2(e.SourceX, e.SourceY);
                // TargetPos is left at zero here, which makes the layout loop below snap it
                // instead of easing toward it.
                _items.Add(new ItemAnim
                {
                    Playback = e,
                    ItemID = e.ItemID,
                    IsNew = e.IsNew,
                    SourcePos = source,
                    CurrentPos = source,
                    Scale = 0.6f,
                });
                spawnedNew = true;
            }

            // Drop sound when a new entry joins this batch
            if (spawnedNew)
            {
                // Plays once per Update however many entries arrived; any exception from the sound
                // call is ignored so the overlay keeps running.
                try { RenraDex.Game.Audio.SoundManager.Instance.PlaySound("materialObtained.mp3", 0.8f); }
                catch { }
            }

            int n = _items.Count;
            // Spreads the gaps to fill the width but keeps them between 8 and 64 px. For a 400 px
            // viewport: 4 tiles give (400-40-256)/3 = 34; 6 tiles give -24/5 = -4, clamped to 8.
            int spacing = n < 2 ? ItemGap : Math.Clamp((viewportWidth - 40 - n * ItemSize) / (n - 1), 8, ItemGap);
            int totalW = n == 0 ? 0 : n * ItemSize + (n - 1) * spacing;
            int startX = (viewportWidth - totalW) / 2 + _uiOffset.X;
            // Max(1) keeps the rectangle non-empty when no items remain.
            _rowRect = new Rectangle(startX, RowY, Math.Max(1, totalW), ItemSize);
            // Frame-rate independent smoothing factor; at 60 fps, 1 - e^(-14/60) ≈ 0.21 of the
            // remaining distance is covered each frame, and a zero or negative delta gives 0.
            float settle = 1f - MathF.Exp(-14f * Math.Max(0, deltaTime));

            for (int i = 0; i < n; i++)
            {
                var item = _items[i];
                var target = new Vector2(startX + i * (ItemSize + spacing) + ItemSize / 2f, RowY + ItemSize / 2f);
                // The zero sentinel snaps on the first frame; afterwards the target slides, so
                // tiles drift smoothly when the row reflows as items join or leave.
                item.TargetPos = item.TargetPos == Vector2.Zero
                    ? target
                    : Vector2.Lerp(item.TargetPos, target, settle);
                UpdateItem(item, settle);
            }

            // The pulse is consumed when taken, so each completion produces one burst.
            if (_playback.TakeCompletionPulse())
                SpawnConfetti();

            // Items above are still updated; only confetti depends on completion being active, and
            // it is discarded as soon as completion ends.
            if (!_playback.CompletionActive)
            {
                _confetti.Clear();
                return;
            }

            // Update confetti particles
            const float confettiGravity = 600f;
            foreach (var p in _confetti)
            {
                // Simple Euler step with downward gravity, since screen Y grows downward.
                p.Velocity.Y += confettiGravity * deltaTime;
                p.Position += p.Velocity * deltaTime;
                p.Rotation += p.AngularVelocity * deltaTime;
                p.Life -= deltaTime;
            }
            _confetti.RemoveAll(p => p.Life <= 0 || p.Position.Y > _viewportH + 40);
        }

        /// <summary>
        /// Sets position, scale and alpha from the entry's phase and age; settle is the same
        /// smoothing factor Update uses.
        /// </summary>
        private static void UpdateItem(ItemAnim item, float settle)
        {
            float age = item.Playback.Age;
            switch (item.Playback.Phase)
            {
                case MaterialLogItemPhase.FlyUp:
                {
                    float t = MathHelper.Clamp(age / FlyUpDuration, 0f, 1f);
                    // Ease-out: at t = 0.5 eased is 0.75, so most of the distance is covered
                    // early.
                    float eased = 1f - (1f - t) * (1f - t); // ease out quad
                    // Arc upward, peaking mid-flight
                    float dx = MathHelper.Lerp(item.SourcePos.X, item.TargetPos.X, eased);
                    // Subtracting the sine term lifts the path into an arc, 60 px above the
                    // straight line when eased is 0.5 and back on it at both ends.
                    float dy = MathHelper.Lerp(item.SourcePos.Y, item.TargetPos.Y, eased)
                               - 60f * MathF.Sin(eased * MathF.PI);
                    item.CurrentPos = new Vector2(dx, dy);
                    // Starts at 0.6, matching the scale given at spawn, so there is no jump on the
                    // first frame.
                    item.Scale = MathHelper.Lerp(0.6f, 1f, eased);
                    // Fades in over the first 0.18 s, well before the flight ends.
                    item.Alpha = MathHelper.Clamp(age / 0.18f, 0f, 1f);
                    break;
                }
                case MaterialLogItemPhase.Hold:
                    // Keeps easing toward the target, which can still move if other tiles join or
                    // leave the row.
                    item.CurrentPos = Vector2.Lerp(item.CurrentPos, item.TargetPos, settle);
                    item.Scale = 1f;
                    item.Alpha = 1f;
                    break;
                case MaterialLogItemPhase.Dismiss:
                {
                    // Scale stays at the hold value of 1; alpha falls quadratically, 0.75 at
                    // halfway, while the tile rises 20 px.
                    float t = MathHelper.Clamp((age - FlyUpDuration - HoldDuration) / DismissDuration, 0f, 1f);
                    item.CurrentPos = new Vector2(item.TargetPos.X, item.TargetPos.Y - 20f * t);
                    item.Alpha = 1f - t * t;
                    break;
                }
            }
        }

        /// <summary>
        /// Trims existing particles to the 80 newest before adding 80 more, so at most 160 exist
        /// right after a burst.
        /// </summary>
        private void SpawnConfetti()
        {
            if (_confetti.Count > 80) _confetti.RemoveRange(0, _confetti.Count - 80);
            // A fresh generator per burst; only the spread of values matters here.
            var rng = new System.Random();
            // Originate from the centre of the screen and burst upward
            Vector2 origin = new Vector2(_viewportW / 2f, _viewportH / 2f);
            for (int i = 0; i < 80; i++)
            {
                // Horizontal speed falls in [-200, 200) px/s and vertical speed in [-400, -150),
                // which is upward on screen.
                float angleX = (float)(rng.NextDouble() * 400 - 200); // horizontal velocity component
                float angleY = (float)(rng.NextDouble() * -250 - 150); // vertical:  upward burst
                _confetti.Add(new ConfettiParticle
                {
                    Position = origin,
                    Velocity = new Vector2(angleX, angleY),
                    Rotation = (float)(rng.NextDouble() * MathF.PI * 2),
                    AngularVelocity = (float)(rng.NextDouble() * 12 - 6),
                    Color = ConfettiColors[rng.Next(ConfettiColors.Length)],
                    Life = 3.0f,
                });
            }
        }

        // ---------- drawing ---------------------------------------------------------

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
        {
            // Nothing is drawn when inactive or when a needed resource is missing, and the batch
            // is left untouched in that case.
            if (!IsActive || pixel == null || fontSystem == null)
                return;

            // Prefer the Cinzel font if loaded; fall back to the fontSystem passed in.
            var cinzel = Game1.Instance?.CinzelFontSystem;
            var movableFontSystem = cinzel ?? fontSystem;

            // Temporarily switch to LinearClamp for the text pass, then switch
            // back to point sampling afterwards.
            spriteBatch.End();
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);

            // Draw order is paint order: header, notice, tiles and progress first, with confetti
            // and the COMPLETED word last so they sit on top.
            DrawObtainedHeader(spriteBatch, pixel, movableFontSystem);
            DrawOverflowNotice(spriteBatch, movableFontSystem);
            DrawObtainedItems(spriteBatch, pixel, movableFontSystem);
            DrawFamilyProgress(spriteBatch, pixel, movableFontSystem);

            if (_playback.CompletionActive)
            {
                DrawConfetti(spriteBatch, pixel);
                DrawCompletedLetters(spriteBatch, movableFontSystem);
            }

            // Back to pixel-crisp rendering for the surrounding world
            spriteBatch.End();
            // Restarts with point sampling so the caller can keep drawing in the same batch.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        }

        private void DrawObtainedHeader(SpriteBatch sb, Texture2D pixel, FontSystem fontSystem)
        {
            float alpha = HeaderAlpha();
            if (alpha <= 0f) return;
            int hx = (_viewportW - HeaderWidth) / 2 + _uiOffset.X;
            // Same rectangle as UiDragBounds, so the cartouche is the drag handle.
            var hr = new Rectangle(hx, HeaderY, HeaderWidth, 32);

            ProceduralUI.DrawCartouche(sb, pixel, hr, _theme.Palette, "OBTAINED", fontSystem, _theme.NoiseTexture, null, 1f);

            // The fade darkens the cartouche, up to 200/255 black at zero alpha, rather than
            // making it transparent.
            if (alpha < 1f)
            {
                // Darken the cartouche with a black overlay as it fades.
                sb.Draw(pixel, hr, new Color((byte)0, (byte)0, (byte)0, (byte)((1f - alpha) * 200)));
            }
        }

        /// <summary>
        /// Fully visible during completion or while the overflow notice shows; otherwise it follows
        /// the brightest tile, so the header fades with the last dismissing item.
        /// DrawFamilyProgress shares this value.
        /// </summary>
        private float HeaderAlpha()
        {
            if (_playback.CompletionActive || _playback.OverflowCount > 0) return 1f;
            if (_items.Count == 0) return 0f;
            return _items.Max(i => i.Alpha);
        }

        private void DrawOverflowNotice(SpriteBatch sb, FontSystem fontSystem)
        {
            if (_playback.OverflowCount == 0) return;

            var notice = fontSystem.GetFont(11f);
            // A saturated count gains a trailing '+', e.g. 12 saturated with 3 new gives "+12+
            // earlier pickups (3 NEW)".
            string countLabel = _playback.OverflowCount + (_playback.OverflowSaturated ? "+" : "");
            string label = $"+{countLabel} earlier pickups";
            if (_playback.OverflowNewCount > 0)
            {
                string newLabel = _playback.OverflowNewCount + (_playback.OverflowNewSaturated ? "+" : "");
                label += $" ({newLabel} NEW)";
            }
            label = FitLabel(notice, label, Math.Max(1, _viewportW - 40));
            var size = notice.MeasureString(label);
            ProceduralUI.DrawTextSmooth(
                sb,
                notice,
                label,
                new Vector2((_viewportW - size.X) / 2f + _uiOffset.X, Math.Max(4, HeaderY - size.Y - 3)),
                _theme.Palette.Gold);
        }

        private void DrawObtainedItems(SpriteBatch sb, Texture2D pixel, FontSystem fontSystem)
        {
            var p = _theme.Palette;
            var nameFont = fontSystem.GetFont(12f);

            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                // Fully faded tiles are skipped so they cost no draw calls.
                if (item.Alpha <= 0.001f) continue;

                // Slight pulse during hold for NEW drops
                float pulseScale = 1f;
                if (item.IsNew && item.Playback.Phase == MaterialLogItemPhase.Hold)
                    pulseScale = 1f + 0.1f * MathF.Sin(item.TimeSinceSpawn * 6f);

                // Size is a half-extent; at scale 1 with no pulse the tile is 64 px, one ItemSize
                // slot, centred on CurrentPos.
                int size = (int)(SilhouetteSize * item.Scale * pulseScale);
                var r = new Rectangle((int)(item.CurrentPos.X - size), (int)(item.CurrentPos.Y - size), size * 2, size * 2);

                // Backplate
                FillRect(sb, pixel, r, new Color(p.ParchmentDark, item.Alpha));

                // Icon
                var iconRect = new Rectangle(r.X + IconInset, r.Y + IconInset, Math.Max(1, r.Width - IconInset * 2), Math.Max(1, r.Height - IconInset * 2));
                // Anything the loader returns that is not a Texture2D is treated as missing.
                var tex = _iconLoader.GetIcon(item.ItemID) as Texture2D;
                if (tex != null)
                    sb.Draw(tex, iconRect, Color.White * item.Alpha);
                else
                {
                    // missing texture fallback: gold "?" glyph
                    var qmark = nameFont.MeasureString("?");
                    nameFont.DrawText(sb, "?", new Vector2(r.Center.X - qmark.X / 2f, r.Center.Y - qmark.Y / 2f),
                        p.Gold * item.Alpha);
                }

                // Golden flash over items just spawned, fading as they fly
                if (item.TimeSinceSpawn < 0.3f && item.Playback.Phase == MaterialLogItemPhase.FlyUp)
                {
                    // Flash opacity falls linearly from 0.45 to 0 over the first 0.3 s of flight.
                    float k = 1f - item.TimeSinceSpawn / 0.3f;
                    var ring = new Color(p.Gold, k * 0.45f);
                    sb.Draw(pixel, iconRect, ring);
                }

                // NEW badge / border
                if (item.IsNew)
                {
                    BorderRect(sb, pixel, r, new Color(p.Gold, item.Alpha), 2);
                    // Soft halo around tile
                    var halo = new Rectangle(r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4);
                    BorderRect(sb, pixel, halo, new Color(p.Gold, item.Alpha * 0.4f), 1);
                }
                else
                {
                    BorderRect(sb, pixel, r, new Color(p.GoldDeep, item.Alpha * 0.6f), 1);
                }

                // Item name label below (only during hold phase)
                if (item.Playback.Phase == MaterialLogItemPhase.Hold)
                {
                    // Cut to 17 characters plus an ellipsis, then fitted to one tile's share of
                    // the row: 128 px for a lone tile, otherwise row width / count - 4, at least
                    // 64 px.
                    var name = _itemNameLookup(item.ItemID) ?? item.ItemID.ToString();
                    if (name.Length > 18) name = name[..17] + "…";
                    float rowItemWidth = _items.Count < 2
                        ? ItemSize * 2
                        : Math.Max(ItemSize, (float)_rowRect.Width / _items.Count - 4);
                    name = FitLabel(nameFont, name, rowItemWidth);
                    var nameSize = nameFont.MeasureString(name);
                    Vector2 namePos = new Vector2(item.CurrentPos.X - nameSize.X / 2f, r.Bottom + 4);
                    ProceduralUI.DrawTextSmooth(sb, nameFont, name, namePos, new Color(p.InkDark, item.Alpha));
                }

                // "NEW" red badge top-right
                if (item.IsNew)
                {
                    var newFont = fontSystem.GetFont(9f);
                    string newLabel = "NEW";
                    var sz = newFont.MeasureString(newLabel);
                    int bw = (int)sz.X + 6, bh = (int)sz.Y + 2;
                    // The badge overhangs the tile's top-right corner by 4 px.
                    int bx = r.Right - bw + 4, by = r.Y - 4;
                    var badge = new Rectangle(bx, by, bw, bh);
                    FillRect(sb, pixel, badge, new Color((byte)180, (byte)50, (byte)50, (byte)(item.Alpha * 230)));
                    BorderRect(sb, pixel, badge, new Color(p.Gold, item.Alpha), 1);
                    // Plain white text, no shadow
                    newFont.DrawText(sb, newLabel, new Vector2(bx + 3, by + 1), Color.White * item.Alpha);
                }
            }
        }

        private void DrawFamilyProgress(SpriteBatch sb, Texture2D pixel, FontSystem fontSystem)
        {
            if (_active == null) return;
            var p = _theme.Palette;
            float alpha = HeaderAlpha();
            if (alpha <= 0.05f) return;

            int barX = (_viewportW - ProgressBarWidth) / 2 + _uiOffset.X;
            // The bar sits 30 px under the tile row, leaving room for name labels.
            int barY = RowY + ItemSize + 30; // generous gap so silhouette row sits below it

            // Family name + count, centred ABOVE the progress bar (smooth font since it scales)
            var nameFont = fontSystem.GetFont(13f);
            // The count suffix is always shown; only the family name is truncated, to whatever
            // width the suffix leaves.
            string countSuffix = $" — {_active.CollectedCount}/{_active.TotalPossible}";
            string topLabel = FitLabel(nameFont, _active.FamilyName,
                Math.Max(1f, _viewportW - 40 - nameFont.MeasureString(countSuffix).X)) + countSuffix;
            var nameSz = nameFont.MeasureString(topLabel);
            Vector2 topPos = new Vector2((_viewportW - nameSz.X) / 2f + _uiOffset.X, barY - nameSz.Y - 4);
            ProceduralUI.DrawTextSmooth(sb, nameFont, topLabel, topPos, new Color(p.InkDark, alpha));

            // Bar background (parchment-dark)
            var barRect = new Rectangle(barX, barY, ProgressBarWidth, ProgressBarHeight);
            FillRect(sb, pixel, barRect, new Color(p.ParchmentDark, alpha));

            // Fill (gold)
            if (_active.TotalPossible > 0)
            {
                // The TotalPossible check avoids dividing by zero; e.g. 3 of 8 fills 240 × 0.375 =
                // 90 px.
                float frac = (float)_active.CollectedCount / _active.TotalPossible;
                int fillW = (int)(ProgressBarWidth * MathHelper.Clamp(frac, 0f, 1f));
                if (fillW > 0)
                {
                    var fillRect = new Rectangle(barX, barY, fillW, ProgressBarHeight);
                    FillRect(sb, pixel, fillRect, new Color(p.Gold, alpha));
                }
            }

            // Bar outline
            BorderRect(sb, pixel, barRect, new Color(p.Gold, alpha), 1);

            // Silhouettes below the bar
            DrawSilhouettes(sb, pixel, fontSystem, barY + ProgressBarHeight + 8, alpha);
        }

        /// <summary>
        /// Lays family members out in centred rows of up to maxPerRow, reading FamilyDrops in
        /// row-major order.
        /// </summary>
        private void DrawSilhouettes(SpriteBatch sb, Texture2D pixel, FontSystem fontSystem, int startY, float alpha)
        {
            if (_active == null || _active.FamilyDrops.Count == 0) return;
            var p = _theme.Palette;
            int total = _active.FamilyDrops.Count;
            int rowItemSize = SilhouetteSize + SilhouetteGap;
            int fullRowWidth = total * SilhouetteSize + (total - 1) * SilhouetteGap;
            // For a 400 px viewport, 10 drops need 392 px against 360 available, so (360 + 8) / 40
            // = 9 fit per row, giving rows of 9 and 1.
            int maxPerRow = fullRowWidth <= _viewportW - 40
                ? total
                : Math.Max(1, (_viewportW - 40 + SilhouetteGap) / rowItemSize);
            int rowCount = (total + maxPerRow - 1) / maxPerRow;
            int y = startY;
            var glyphFont = fontSystem.GetFont(11f);

            for (int row = 0; row < rowCount; row++)
            {
                int countInRow = Math.Min(maxPerRow, total - row * maxPerRow);
                int rowWidth = countInRow * SilhouetteSize + (countInRow - 1) * SilhouetteGap;
                int startX = (_viewportW - rowWidth) / 2 + _uiOffset.X;

                for (int i = 0; i < countInRow; i++)
                {
                    var (itemID, collected) = _active.FamilyDrops[row * maxPerRow + i];
                    int x = startX + i * rowItemSize;
                    var r = new Rectangle(x, y, SilhouetteSize, SilhouetteSize);

                    FillRect(sb, pixel, r, new Color(p.ParchmentDark, alpha * 0.85f));

                    var tex = _iconLoader.GetIcon(itemID) as Texture2D;
                    if (tex != null)
                    {
                        // Collected members show the plain icon; uncollected ones are drawn at 35%
                        // and covered with a dark overlay to form the silhouette.
                        if (collected)
                            sb.Draw(tex, r, Color.White * alpha);
                        else
                        {
                            // Silhouette: faded icon + dark overlay
                            sb.Draw(tex, r, Color.White * (alpha * 0.35f));
                            sb.Draw(pixel, r, new Color((byte)0, (byte)0, (byte)0, (byte)(alpha * 140)));
                        }
                    }
                    else if (!collected)
                    {
                        sb.Draw(pixel, r, new Color((byte)80, (byte)80, (byte)80, (byte)(alpha * 100)));
                        var qmark = glyphFont.MeasureString("?");
                        glyphFont.DrawText(sb, "?", new Vector2(r.Center.X - qmark.X / 2f, r.Center.Y - qmark.Y / 2f),
                            new Color(p.GoldDeep, alpha));
                    }

                    BorderRect(sb, pixel, r, collected ? new Color(p.Gold, alpha) : new Color(p.GoldDeep, alpha * 0.5f), 1);
                }

                // Rows are 40 px apart: a 32 px tile plus an 8 px gap.
                y += SilhouetteSize + 8;
            }
        }

        private void DrawConfetti(SpriteBatch sb, Texture2D pixel)
        {
            for (int i = 0; i < _confetti.Count; i++)
            {
                var p = _confetti[i];
                // Full colour until the last 1.5 s of life, e.g. 0.75 s left gives half opacity.
                float fade = MathHelper.Clamp(p.Life / 1.5f, 0f, 1f);
                // The 1-pixel texture is stretched to 6×10, and the half-texel origin centres
                // rotation on the particle.
                sb.Draw(pixel, p.Position, null, p.Color * fade, p.Rotation, new Vector2(0.5f, 0.5f),
                            new Vector2(6, 10), SpriteEffects.None, 0f);
            }
        }

        /// <summary>
        /// Letters start 0.08 s apart and each animates for 0.4 s, so the ninth letter starts at
        /// 0.64 s and settles at 1.04 s of completion age.
        /// </summary>
        private void DrawCompletedLetters(SpriteBatch sb, FontSystem fontSystem)
        {
            var p = _theme.Palette;
            const string letters = "COMPLETED";
            const int perLetterStride = 36;
            const float letterStagger = 0.08f;
            const float letterDuration = 0.4f;

            // Nine letters at 36 px give a 324 px word centred on the viewport.
            int wordWidth = letters.Length * perLetterStride;
            int startX = (_viewportW - wordWidth) / 2;
            int y = _viewportH / 2;

            for (int i = 0; i < letters.Length; i++)
            {
                float localT = _completeLettersTime - i * letterStagger;
                if (localT < 0) continue;

                float progress = MathHelper.Clamp(localT / letterDuration, 0f, 1f);
                float eased = 1f - (1f - progress) * (1f - progress); // ease out
                // Scale up from 0 → 1.4 → 1 (punchy bounce)
                float scale;
                // Grows toward 1.4 during the first 60% of its time, then shrinks linearly to 1;
                // e.g. progress 0.3 gives eased 0.51, then 0.6 of 1.4 = 0.84.
                if (progress < 0.6f)
                    scale = MathHelper.Lerp(0f, 1.4f, MathHelper.Clamp(eased / 0.85f, 0f, 1f));
                else
                    scale = MathHelper.Lerp(1.4f, 1f, (progress - 0.6f) / 0.4f);

                // Font size follows scale, 48 px at scale 1, never below 1 px.
                int sz = Math.Max(1, (int)(48 * scale));
                var font = fontSystem.GetFont(sz);

                string ch = letters[i].ToString();
                var size = font.MeasureString(ch);
                float x = startX + i * perLetterStride - size.X / 2f + perLetterStride / 2f;
                float yy = y - size.Y / 2f;

                // Multi-pass glow around the letter
                for (int gx = -4; gx <= 4; gx += 4)
                    for (int gy = -4; gy <= 4; gy += 4)
                    {
                        // The eight offsets of ±4 px form a faint gold glow around the letter.
                        if (gx == 0 && gy == 0) continue;
                        ProceduralUI.DrawTextSmooth(sb, font, ch, new Vector2(x + gx, yy + gy),
                            new Color(p.Gold, 0.18f));
                    }

                ProceduralUI.DrawTextSmooth(sb, font, ch, new Vector2(x, yy), p.Gold);
            }

            // Family names, fitted so large multi-family completions remain within the row.
            var subFont = fontSystem.GetFont(14f);
            // E.g. 5 completions with 3 names listed gives "5 families — A, B, C +2 families".
            string familyText = string.Join(", ", _playback.CompletedFamilyNames);
            int omittedFamilyNames = _playback.CompletionCount - _playback.CompletedFamilyNames.Count;
            if (omittedFamilyNames > 0)
                familyText += $" +{omittedFamilyNames}{(_playback.CompletionSaturated ? "+" : "")} families";
            if (_playback.CompletionCount > 1)
                familyText = $"{_playback.CompletionCount}{(_playback.CompletionSaturated ? "+" : "")} families — {familyText}";
            familyText = FitLabel(subFont, familyText, Math.Max(1, _viewportW - 64));
            var subSize = subFont.MeasureString(familyText);
            ProceduralUI.DrawTextSmooth(sb, subFont, familyText,
                new Vector2((_viewportW - subSize.X) / 2f, y + 48),
                p.Gold);
        }

        /// <summary>
        /// Binary-searches the longest prefix that still fits with an ellipsis appended. The text
        /// is returned unchanged if it already fits, and an empty string is returned if even the
        /// ellipsis alone does not fit.
        /// </summary>
        private static string FitLabel(FontStashSharp.SpriteFontBase font, string text, float maxWidth)
        {
            if (font.MeasureString(text).X <= maxWidth) return text;
            if (font.MeasureString("…").X > maxWidth) return "";

            int low = 0;
            int high = text.Length;
            while (low < high)
            {
                // Rounding mid up guarantees progress when high = low + 1; the invariant is that a
                // prefix of length low plus "…" fits.
                int mid = (low + high + 1) / 2;
                if (font.MeasureString(text.Substring(0, mid) + "…").X <= maxWidth)
                    low = mid;
                else
                    high = mid - 1;
            }
            return text.Substring(0, low) + "…";
        }

        private static void FillRect(SpriteBatch sb, Texture2D pixel, Rectangle r, Color c)
        {
            sb.Draw(pixel, r, c);
        }

        /// <summary>
        /// Draws four strips of thickness t inside r, so the border never extends past the
        /// rectangle.
        /// </summary>
        private static void BorderRect(SpriteBatch sb, Texture2D pixel, Rectangle r, Color c, int t)
        {
            sb.Draw(pixel, new Rectangle(r.X, r.Y, r.Width, t), c);
            sb.Draw(pixel, new Rectangle(r.X, r.Bottom - t, r.Width, t), c);
            sb.Draw(pixel, new Rectangle(r.X, r.Y, t, r.Height), c);
            sb.Draw(pixel, new Rectangle(r.Right - t, r.Y, t, r.Height), c);
        }

        bool IUiSurface.UiVisible => IsActive;
        /// <summary>
        /// Joins the tile row with a bar-wide box running from the header top to 128 px below the
        /// row top.
        /// </summary>
        Rectangle IUiSurface.UiBounds => Rectangle.Union(_rowRect,
            new Rectangle((_viewportW - ProgressBarWidth) / 2 + _uiOffset.X, HeaderY, ProgressBarWidth, RowY - HeaderY + ItemSize + ItemSize));
        Rectangle IUiSurface.UiDragBounds => new((_viewportW - HeaderWidth) / 2 + _uiOffset.X, HeaderY, HeaderWidth, 32);
        /// <summary>
        /// Shifts the offset, the cached row rectangle and every tile's current and target position
        /// together, so tiles jump with the drag instead of easing across.
        /// </summary>
        void IUiSurface.UiMove(Point d)
        {
            _uiOffset += d;
            _rowRect.Offset(d);
            foreach (var item in _items)
            {
                item.TargetPos += d.ToVector2();
                item.CurrentPos += d.ToVector2();
            }
        }
    }
}
