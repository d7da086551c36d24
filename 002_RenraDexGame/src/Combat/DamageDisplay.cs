using System;
using System.Collections.Generic;
using System.Linq;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Combat
{
    /// <summary>
    /// Represents a single damage number that floats up from a world position.
    /// 
    /// Lifecycle:
    ///   Impact   (0–12%):  Scale eases 1.8→1.0 while fading in, moves 10 px along its direction.
    ///   Hold     (12–40%): Scale locked at 1.0, fully opaque, moves on to 60 px.
    ///   Ease-out (40–100%): Alpha fades to 0, moves on to 110 px.
    /// 
    /// Movement: displacement = Direction × Distance.
    /// Direction is uniformly distributed in a cone of ±1.22 rad (~±70°) around straight up.
    /// </summary>
    public class DamageNumber
    {
        /// <summary>End of the impact/expand phase (fraction of lifetime, 0–1).</summary>
        private const float ImpactPhaseEnd = 0.12f;

        /// <summary>End of the hold phase (fraction of lifetime, 0–1).</summary>
        private const float HoldPhaseEnd = 0.4f;

        /// <summary>Final resting scale during hold and after.</summary>
        private const float NormalScale = 1.0f;

        public uint Damage { get; set; }
        public Vector2 Position { get; set; }   // World-space anchor (never changes once set)
        public Vector2 StartPosition { get; set; } // Original spawn position
        public Vector2 ScreenOffset { get; set; }  // Screen-pixel displacement along MoveDirection
        public float StackOffset { get; set; }
        public float Scale { get; set; } = 1.8f; // Starts big for snap-in animation
        public float Alpha { get; set; }
        public float Lifetime { get; set; }
        public float MaxLifetime { get; set; } = 1.4f;
        public DamageType Type { get; set; }
        public bool IsExpired => Lifetime >= MaxLifetime;

        /// <summary>
        /// Normalized movement direction assigned at spawn (random within range).
        /// </summary>
        public Vector2 MoveDirection { get; set; }

        /// <summary>
        /// Update the number's lifetime, scale, alpha, and screen-space movement.
        /// </summary>
        public void Update(float deltaTime)
        {
            // Lifetime keeps growing past MaxLifetime; t is clamped so a late frame lands on the
            // final fade values (alpha 0, 110 px) instead of overshooting.
            Lifetime += deltaTime;
            float t = Math.Clamp(Lifetime / MaxLifetime, 0f, 1f);

            // The three phases are continuous at their borders: at t=0.12 the impact ends at scale
            // 1.0, alpha 1, 10 px, which is where hold starts; at t=0.4 hold ends at 60 px, where
            // the fade starts.
            if (t <= ImpactPhaseEnd)
            {
                // ---- Impact Phase (0 – 12%) ----
                float phaseT = t / ImpactPhaseEnd;
                
                // Smooth ease-out to avoid discontinuity at spawn
                float smoothPhaseT = 1f - (1f - phaseT) * (1f - phaseT);

                // Example: smoothPhaseT 0.75 gives scale 1.8 - 0.8*0.75 = 1.2.
                Scale = 1.8f - (1.8f - NormalScale) * smoothPhaseT;
                Alpha = smoothPhaseT;

                float impactDisplacement = smoothPhaseT * 10f;
                ScreenOffset = MoveDirection * impactDisplacement;
            }
            else if (t <= HoldPhaseEnd)
            {
                // ---- Hold Phase (12 – 40%) ----
                float phaseT = (t - ImpactPhaseEnd) / (HoldPhaseEnd - ImpactPhaseEnd);

                Scale = NormalScale; // Hold scale locked at 1.0f
                Alpha = 1.0f;

                // Example: halfway through hold (t=0.26), phaseT is 0.5 and the offset is 35 px
                // along MoveDirection.
                float holdDisplacement = 10f + phaseT * 50f;
                ScreenOffset = MoveDirection * holdDisplacement;
            }
            else
            {
                // ---- Ease-out / Fade Phase (40 – 100%) ----
                float phaseT = (t - HoldPhaseEnd) / (1.0f - HoldPhaseEnd);

                Scale = NormalScale; // Stay at 1.0f scale through entire fade

                // Linear alpha fade from 1 to 0
                Alpha = 1.0f - phaseT;

                float easeOutDisplacement = 60f + phaseT * 50f;
                ScreenOffset = MoveDirection * easeOutDisplacement;
            }

            // This runs after the phase math, so experience notices keep the same timing but only
            // 35% of the travel (110 px becomes 38.5 px) and a quarter of the pulse (1.8 becomes
            // 1.2).
            if (Type == DamageType.Experience)
            {
                // Experience feedback is meant to be subtle: lower travel, smaller pulse.
                ScreenOffset *= 0.35f;
                Scale = 1.0f + (Scale - 1.0f) * 0.25f;
            }
        }
        /// <summary>
        /// One shared generator; System.Random is not thread-safe, and RandomDirection is only
        /// called here under DamageDisplay's lock.
        /// </summary>
        private static readonly Random _rng = new Random();

        /// <summary>
        /// Uniformly random direction in a cone centered on straight up (-Y in screen space),
        /// spreading ±1.22 rad to either side.
        /// </summary>
        public static Vector2 RandomDirection()
        {
            float centerAngle = -MathF.PI / 2f; // straight up (-Y)
            float spread = 1.22f;
            // NextDouble*2-1 maps to [-1,1), so the angle spans centre ±1.22 rad; cos/sin of any
            // angle gives a unit vector, keeping MoveDirection normalized.
            float angle = centerAngle + (float)(_rng.NextDouble() * 2.0 - 1.0) * spread;
            return new Vector2(MathF.Cos(angle), MathF.Sin(angle));
        }
    }

    /// <summary>
    /// Manages floating damage numbers in the game world.
    /// Handles spawning damage numbers and updates their animations.
    /// </summary>
    public class DamageDisplay
    {
        private readonly List<DamageNumber> _damageNumbers = new List<DamageNumber>();
        /// <summary>
        /// Guards _damageNumbers and the experience totals; Add, Update, Draw, Clear and Count all
        /// take it, so spawns may come from another thread than the render loop.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<DamageType, Color> _damageColors = new Dictionary<DamageType, Color>
        {
            { DamageType.Physical, Color.White },
            { DamageType.Magic, Color.Cyan },
            { DamageType.Critical, Color.Yellow },
            { DamageType.Heal, Color.LimeGreen },
            { DamageType.Miss, Color.Gray },
            { DamageType.Block, Color.Orange },
            { DamageType.Absorb, Color.Purple },
            { DamageType.Poison, Color.DarkGreen },
            { DamageType.Experience, Color.Gold }
        };

        /// <summary>
        /// Seconds since UTC midnight; at midnight the value wraps back to near 0, the difference
        /// goes negative, and one burst keeps stacking instead of resetting.
        /// </summary>
        private float _lastSpawnTime;
        private int _spawnCount;
        private const float SpawnResetTime = 0.3f;
        private const float StackOffset = 20f;
        private const int MaxExperienceNotices = 4;
        private const float ExperienceNoticeSpacing = 28f;

        // Accumulated experience total shown as one persistent number above the HUD.
        private ulong _expAccumulated;
        private float _expAccumAlpha;
        private float _expAccumLifetime;   // tracks how long since the last award
        private const float ExpAccumFadeDelay = 0.5f;   // wait a beat (lets a kill feed in)
        private const float ExpAccumFadeDuration = 0.8f; // then fade out over this time

        /// <summary>
        /// Gets the color for a damage type.
        /// </summary>
        public Color GetDamageColor(DamageType type)
        {
            // Types without an entry fall back to white, so new DamageType values need no mapping.
            return _damageColors.TryGetValue(type, out var color) ? color : Color.White;
        }

        /// <summary>
        /// Sets the color for a damage type.
        /// </summary>
        public void SetDamageColor(DamageType type, Color color)
        {
            _damageColors[type] = color;
        }

        /// <summary>
        /// Adds a new damage number at the specified world position.
        /// </summary>
        public void AddDamage(uint damage, Vector2 worldPosition, DamageType type = DamageType.Physical)
        {
            lock (_lock)
            {
                if (type == DamageType.Experience)
                {
                    // A zero experience award adds no notice and leaves the total and its fade
                    // timer untouched.
                    if (damage == 0) return;

                    // At most four experience notices exist; the oldest (first in list order) is
                    // dropped until there is room for the new one.
                    int existingNoticeCount = _damageNumbers.Count(n => n.Type == DamageType.Experience);
                    while (existingNoticeCount >= MaxExperienceNotices)
                    {
                        _damageNumbers.RemoveAt(_damageNumbers.FindIndex(n => n.Type == DamageType.Experience));
                        existingNoticeCount--;
                    }

                    // Stack rises upward from the bottom toward the HUD/chat side.
                    // New notices occupy the lowest spacing, and existing notices
                    // shift up before the new one is added.
                    int stackIndex = existingNoticeCount;
                    // List order is oldest first, so with three existing notices they get offsets
                    // 84, 56 and 28 px, and the new one added next keeps offset 0 at the bottom.
                    foreach (var n in _damageNumbers)
                    {
                        if (n.Type == DamageType.Experience)
                            n.StackOffset = stackIndex-- * ExperienceNoticeSpacing;
                    }

                    _damageNumbers.Add(new DamageNumber
                    {
                        Damage = damage,
                        Position = worldPosition,
                        StartPosition = worldPosition,
                        Type = type,
                        Scale = 1.2f,
                        MoveDirection = new Vector2(0f, -1f)
                    });

                    // Accumulate into the single persistent total; reset fade timer so
                    // rapid kills keep it fully visible.
                    _expAccumulated += damage;
                    // Restarting the timer and alpha makes each award hold the total fully visible
                    // for the delay again.
                    _expAccumLifetime = 0f;
                    _expAccumAlpha = 1.0f;
                    // Experience skips the burst stacking below, so awards do not change the
                    // combat spawn counter.
                    return;
                }

                // Track consecutive spawns within stack time window
                float currentTime = (float)DateTime.UtcNow.TimeOfDay.TotalSeconds;
                // Hits less than 0.3 s apart count as one burst; a longer gap restarts the stack
                // at offset 0.
                if (currentTime - _lastSpawnTime > SpawnResetTime)
                {
                    _spawnCount = 0;
                }

                _lastSpawnTime = currentTime;

                // Calculate stack offset based on spawn count
                float stackOffset = _spawnCount * StackOffset;
                // Each hit in a burst sits 20 px higher than the last: the third one gets 40 px.
                _spawnCount++;

                // Assign random direction within the cone around straight up
                Vector2 randomDirection = DamageNumber.RandomDirection();

                var number = new DamageNumber
                {
                    Damage = damage,
                    Position = worldPosition,
                    StartPosition = worldPosition,
                    StackOffset = stackOffset,
                    Type = type,
                    MaxLifetime = 1.4f,   // Duration metadata — animation lifecycle flows from this value
                    Alpha = 0,             // Start at 0 for snap-in animation
                    Scale = 1.8f,          // Start big for snap-in animation
                    MoveDirection = randomDirection
                };

                _damageNumbers.Add(number);
            }
        }

        /// <summary>
        /// Convenience: adds damage label at an entity's visual position (entity.VisualX, entity.VisualY).
        /// </summary>
        public void AddDamageAtEntity(uint damage, float visualX, float visualY, DamageType type = DamageType.Physical)
        {
            AddDamage(damage, new Vector2(visualX, visualY), type);
        }

        /// <summary>
        /// Adds a damage number at the specified visual position; negative damage is clamped to 0.
        /// </summary>
        public void AddDamage(float visualX, float visualY, int damage, DamageType type = DamageType.Physical)
        {
            // Negative values become 0 before the unsigned cast, which would otherwise wrap to a
            // huge number.
            AddDamage((uint)Math.Max(0, damage), new Vector2(visualX, visualY), type);
        }

        /// <summary>
        /// Adds a damage number showing a "MISS" text.
        /// </summary>
        public void AddMiss(Vector2 worldPosition)
        {
            AddDamage(0, worldPosition, DamageType.Miss);
        }

        /// <summary>
        /// Adds a damage number showing a "MISS" text at a visual position.
        /// </summary>
        public void AddMiss(float visualX, float visualY)
        {
            AddDamage(0, new Vector2(visualX, visualY), DamageType.Miss);
        }

        /// <summary>
        /// Adds a damage number showing a "BLOCK" text.
        /// </summary>
        public void AddBlock(Vector2 worldPosition)
        {
            AddDamage(0, worldPosition, DamageType.Block);
        }

        /// <summary>
        /// Adds a damage number showing a "BLOCK" text at a visual position.
        /// </summary>
        public void AddBlock(float visualX, float visualY)
        {
            AddDamage(0, new Vector2(visualX, visualY), DamageType.Block);
        }

        /// <summary>
        /// Adds a heal number at the specified world position.
        /// </summary>
        public void AddHeal(uint amount, Vector2 worldPosition)
        {
            AddDamage(amount, worldPosition, DamageType.Heal);
        }

        public void AddExperience(uint amount, Vector2 worldPosition)
        {
            AddDamage(amount, worldPosition, DamageType.Experience);
        }

        /// <summary>
        /// Updates all active damage numbers.
        /// Removes expired numbers from the list.
        /// </summary>
        public void Update(float deltaTime)
        {
            lock (_lock)
            {
                bool hasExperienceNumbers = false;
                // Iterating backwards lets RemoveAt run inside the loop without skipping the next
                // element.
                for (int i = _damageNumbers.Count - 1; i >= 0; i--)
                {
                    _damageNumbers[i].Update(deltaTime);

                    if (_damageNumbers[i].IsExpired)
                    {
                        _damageNumbers.RemoveAt(i);
                    }
                    else if (_damageNumbers[i].Type == DamageType.Experience)
                    {
                        hasExperienceNumbers = true;
                    }
                }

                // Tick the persistent experience accumulator (only when idle).
                if (_expAccumulated > 0)
                {
                    // The total starts fading only after every experience notice has expired; with
                    // the 1.4 s notice lifetime that is at least 1.4 s, then 0.5 s delay, then 0.8
                    // s fade.
                    if (!hasExperienceNumbers)
                    {
                        _expAccumLifetime += deltaTime;
                        if (_expAccumLifetime >= ExpAccumFadeDelay)
                        {
                            float fadeLife = _expAccumLifetime - ExpAccumFadeDelay;
                            // Example: 0.9 s after going idle, fadeLife is 0.4 and alpha is 0.5.
                            _expAccumAlpha = 1f - Math.Clamp(fadeLife / ExpAccumFadeDuration, 0f, 1f);
                            if (_expAccumAlpha <= 0)
                            {
                                // Reaching zero alpha also clears the sum, so the next award
                                // starts a new total instead of adding to the old one.
                                _expAccumulated = 0;
                                _expAccumAlpha = 0;
                            }
                        }
                    }
                    else
                    {
                        // Experience notices still on screen — keep full opacity.
                        _expAccumAlpha = 1f;
                        _expAccumLifetime = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Draws all active damage numbers.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem, object worldToScreenConverter)
        {
            var fonts = Game1.Instance?.CalririxFontSystem ?? fontSystem;
            float renderScale = UI.PerformanceSettings.RenderScaleFloat;
            // Converter output is divided by the render scale; a scale at or near zero is treated
            // as 1 to avoid dividing by it.
            float screenScaleCorrection = renderScale > 0.001f ? 1f / renderScale : 1f;

            lock (_lock)
            {
                foreach (var number in _damageNumbers)
                {
                    Vector2 fallback = number.Position;

                    // Experience notices sit at a fixed spot above the HUD; other numbers
                    // are anchored at the converted world position plus their screen offset.
                    Vector2 screenPosition;
                    if (number.Type == DamageType.Experience)
                    {
                        // Experience notices ignore the world position: centred horizontally, 215
                        // px above the viewport bottom, raised by their stack offset and their
                        // (negative Y) drift.
                        screenPosition = new Vector2(
                            spriteBatch.GraphicsDevice.Viewport.Width / 2f,
                            spriteBatch.GraphicsDevice.Viewport.Height - 215f + number.ScreenOffset.Y - number.StackOffset);
                    }
                    else
                    {
                        Vector2 anchorInScreenSpace;
                        // The converter is duck-typed through dynamic; if it is null or lacks a
                        // matching WorldToScreen, the raw world position is used as the screen
                        // anchor.
                        try
                        {
                            dynamic converter = worldToScreenConverter;
                            anchorInScreenSpace = converter.WorldToScreen(number.Position.X, number.Position.Y);
                        }
                        catch
                        {
                            anchorInScreenSpace = fallback;
                        }
                        // Combat numbers start 110 px above the anchor plus their burst stack
                        // offset, then drift by ScreenOffset.
                        screenPosition = anchorInScreenSpace
                            * screenScaleCorrection + number.ScreenOffset + new Vector2(0, -110 - number.StackOffset);
                    }

                    // Get damage text — scale and alpha were already computed in Update
                    string damageText = number.Type switch
                    {
                        DamageType.Miss => "MISS",
                        DamageType.Block => "BLOCK",
                        _ => number.Damage.ToString()
                    };

                    if (number.Type == DamageType.Heal)
                    {
                        damageText = "+" + damageText;
                    }
                    else if (number.Type == DamageType.Experience)
                    {
                        damageText = "+" + damageText + " exp";
                    }

                    int baseFontSize = (number.Type == DamageType.Experience) ? 20 : 32;
                    // Scale is applied through the font size rather than a draw scale; floored at
                    // 10 px. Example: 32 * 1.8 gives 57 px at impact.
                    int fontSize = Math.Max(10, (int)(baseFontSize * number.Scale));
                    var fontObj = fonts.GetFont(fontSize);
                    // Half the measured size, so subtracting it centres the text on
                    // screenPosition.
                    Vector2 textSize = fontObj.MeasureString(damageText) / 2f;

                    // Outline and main colors, both scaled by the number's alpha
                    Color outlineColor;
                    Color color;
                    if (number.Type == DamageType.Outgoing || number.Type == DamageType.OutgoingCritical)
                    {
                        outlineColor = new Color(150, 50, 50) * number.Alpha * 0.9f;
                        color = new Color(255, 80, 80) * number.Alpha;
                    }
                    else
                    {
                        outlineColor = new Color(100, 100, 200) * number.Alpha * 0.9f;
                        color = Color.White * number.Alpha;
                    }

                    // Applied after the colour branch above, so experience always draws gold
                    // whatever that branch chose.
                    if (number.Type == DamageType.Experience)
                    {
                        outlineColor = new Color(150, 120, 0) * number.Alpha * 0.9f;
                        color = Color.Gold * number.Alpha;
                    }

                    // Draw multi-layered outlined text; outline thickness follows the number's scale.
                    float outerOutline = 3f * number.Scale;
                    // Eight neighbouring offsets per ring (the centre is skipped); the three rings
                    // use thicknesses 3, 2 and 1 times the scale, with the faintest ring
                    // outermost.
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        for (int oy = -1; oy <= 1; oy++)
                        {
                            if (ox != 0 || oy != 0)
                            {
                                fontObj.DrawText(spriteBatch, damageText,
                                    screenPosition + new Vector2(ox * outerOutline, oy * outerOutline)
                                        - textSize,
                                    outlineColor * 0.4f, 0,
                                    new Vector2(0, 0), null, 0, 0, 0, default!, default!);
                            }
                        }
                    }

                    float middleOutline = 2f * number.Scale;
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        for (int oy = -1; oy <= 1; oy++)
                        {
                            if (ox != 0 || oy != 0)
                            {
                                fontObj.DrawText(spriteBatch, damageText,
                                    screenPosition + new Vector2(ox * middleOutline, oy * middleOutline)
                                        - textSize,
                                    outlineColor * 0.6f, 0,
                                    new Vector2(0, 0), null, 0, 0, 0, default!, default!);
                            }
                        }
                    }

                    float innerOutline = 1f * number.Scale;   // Inner outline thinner at all phases
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        for (int oy = -1; oy <= 1; oy++)
                        {
                            if (ox != 0 || oy != 0)
                            {
                                fontObj.DrawText(spriteBatch, damageText,
                                    screenPosition + new Vector2(ox * innerOutline, oy * innerOutline)
                                        - textSize,
                                    outlineColor * 0.8f, 0,
                                    new Vector2(0, 0), null, 0, 0, 0, default!, default!);
                            }
                        }
                    }

                    // Draw main text
                    fontObj.DrawText(spriteBatch, damageText,
                        screenPosition - textSize, color, 0,
                        new Vector2(0, 0), null, 0, 0, 0, default!, default!);
                }

                // Draw persistent total experience gained (one number, accumulates across experience awards).
                if (_expAccumulated > 0 && _expAccumAlpha > 0)
                {
                    string totalText = $"+{_expAccumulated} exp";
                    int accumFontSize = 26;
                    var accumFont = fonts.GetFont(accumFontSize);
                    var accumTextSize = accumFont.MeasureString(totalText);

                    // Anchor horizontally centered near the bottom of the viewport, well clear of combat.
                    float accumX = spriteBatch.GraphicsDevice.Viewport.Width / 2f;
                    float accumY = spriteBatch.GraphicsDevice.Viewport.Height - 120f;
                    // The total is drawn 170 px plus its own height above the viewport bottom,
                    // with its top-left corner at accumPos.
                    var accumPos = new Vector2(accumX - accumTextSize.X / 2f, accumY - 50f - accumTextSize.Y);

                    // Subtle colour shift: tiny gains read as yellow, big gains push
                    // toward green.
                    float heat = Math.Clamp(MathF.Log10(1 + _expAccumulated) / 5f, 0f, 1f); // 0 small .. 1 big
                    int r = (int)(200 - 120 * heat);   // 200 → 80
                    int g = (int)(220 + 35 * heat);    // 220 → 255
                    int b = (int)(50);                 // constant
                    var outlineC = new Color((int)(100 - 50 * heat), (int)(120 + 30 * heat), 0) * _expAccumAlpha * 0.9f;
                    var mainC = new Color(r, g, b) * _expAccumAlpha;

                    // Chunky multi-layer outline for clear readability over scenery.
                    for (int layer = 3; layer >= 1; layer--)
                    {
                        float o = layer;
                        float a = layer == 3 ? 0.4f : layer == 2 ? 0.6f : 0.8f;
                        for (int ox = -1; ox <= 1; ox++)
                            for (int oy = -1; oy <= 1; oy++)
                                if (ox != 0 || oy != 0)
                                    accumFont.DrawText(spriteBatch, totalText,
                                        accumPos + new Vector2(ox * o, oy * o), outlineC * a, 0, Vector2.Zero, null, 0, 0, 0, default!, default!);
                    }
                    accumFont.DrawText(spriteBatch, totalText, accumPos, mainC, 0, Vector2.Zero, null, 0, 0, 0, default!, default!);
                }
            }
        }

        /// <summary>
        /// Clears all active damage numbers.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                // Resets the accumulated total as well, so no stale experience sum reappears after
                // clearing.
                _damageNumbers.Clear();
                _expAccumulated = 0;
                _expAccumAlpha = 0;
                _expAccumLifetime = 0;
            }
        }

        /// <summary>
        /// Gets the count of active damage numbers.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _damageNumbers.Count;
                }
            }
        }
    }
}
