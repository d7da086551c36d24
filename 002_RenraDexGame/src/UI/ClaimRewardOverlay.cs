/*
 * Plays a celebratory burst when a reward is claimed. Trigger schedules two sounds and spawns
 * confetti that flies out from the button, plus coins and gems that arc towards their target
 * positions. Update must run every frame to count down the sound timers, age the particles and
 * move the confetti. Draw then renders each live particle from its current state. Particles are
 * structs held in one list, so every change is copied back into the list, and IsActive stays true
 * while any particle remains.
 */
using System;
using System.Collections.Generic;
using RenraDex.Game.Audio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.UI;

public class ClaimRewardOverlay
{
    private enum Kind : byte { Coin, Gem, Confetti }

    /// <summary>
    /// Start doubles as the live position for confetti. End and Control are used only by arc
    /// particles, and Velocity and Gravity only by confetti.
    /// </summary>
    private struct Particle
    {
        public Kind Kind;
        public Vector2 Start;
        public Vector2 End;
        public Vector2 Control;
        public Vector2 Velocity;
        public Vector2 Gravity;
        public float Age;
        public float Lifetime;
        public float Delay;
        public Color Color;
        public float Size;
        public float Rotation;
        public float RotationSpeed;
    }

    private readonly List<Particle> _particles = new List<Particle>(64);
    private readonly Random _rng = new Random();
    /// <summary>
    /// Oldest particles are dropped first once this cap is exceeded. One trigger adds at most
    /// 35+14+8 = 57, so the cap is only reached by repeated triggers.
    /// </summary>
    private const int MaxParticles = 256;

    /// <summary>
    /// Only particles count towards activity; a sound still waiting to play does not keep the
    /// overlay active.
    /// </summary>
    public bool IsActive => _particles.Count > 0;

    /// <summary>
    /// A negative value means no sound is pending. A non-negative value is the seconds left before
    /// the sound plays.
    /// </summary>
    private float _pendingCoinSoundDelay = -1f;
    private float _pendingGemSoundDelay = -1f;

    public void Trigger(Vector2 buttonPos, Vector2 silverTarget, Vector2 cpsTarget, uint goldAmount, uint cpsAmount)
    {
        // Sound failures are swallowed so the visual effect still runs.
        try { SoundManager.Instance.PlayLevelUp(); } catch { }
        _pendingCoinSoundDelay = 0.1f;
        // The coin sound is always scheduled, even when goldAmount is 0, but the gem sound is only
        // scheduled when cpsAmount is above 0. A second trigger restarts both timers.
        _pendingGemSoundDelay = cpsAmount > 0 ? 0.28f : -1f;

        var confettiColors = new[] {
            new Color(232, 96, 80),
            new Color(96, 200, 240),
            new Color(255, 220, 90),
            new Color(200, 150, 230),
            new Color(140, 220, 140),
        };
        for (int i = 0; i < 35; i++)
        {
            float angle = (float)(_rng.NextDouble() * MathF.PI * 2);
            // Speeds range from 280 to 600 px/s. Subtracting 0.6 from the sine biases launches
            // towards negative Y, which is upward on screen, before gravity pulls them back.
            float speed = 280 + (float)_rng.NextDouble() * 320;
            _particles.Add(new Particle
            {
                Kind = Kind.Confetti,
                Start = buttonPos,
                Velocity = new Vector2(
                    MathF.Cos(angle),
                    MathF.Sin(angle) - 0.6f) * speed,
                Gravity = new Vector2(0, 720f),
                Age = 0,
                Lifetime = 1.2f + (float)_rng.NextDouble() * 0.5f,
                Delay = 0,
                Color = confettiColors[_rng.Next(confettiColors.Length)],
                Size = 5 + (float)_rng.NextDouble() * 4,
                Rotation = (float)_rng.NextDouble() * MathF.PI * 2,
                RotationSpeed = (float)(_rng.NextDouble() * 12 - 6),
            });
        }

        // The coin count grows with the digit count of the amount, for example 999 gives
        // log10(1000) = 3, so 8 coins. It is capped at 14, and each coin starts 0.04s after the
        // previous one.
        int coinCount = goldAmount == 0 ? 0 : Math.Clamp(5 + (int)Math.Log10(goldAmount + 1), 5, 14);
        for (int i = 0; i < coinCount; i++)
        {
            SpawnArcParticle(Kind.Coin, buttonPos, silverTarget,
                new Color(255, 215, 80), 10f, delay: (float)i * 0.04f);
        }

        // Gems follow the same scheme between 3 and 8, for example 50 gives log10(51) ≈ 1.7, so 4
        // gems. They start after 0.18s so they follow the first coins.
        int gemCount = cpsAmount == 0 ? 0 : Math.Clamp(3 + (int)Math.Log10(cpsAmount + 1), 3, 8);
        for (int i = 0; i < gemCount; i++)
        {
            SpawnArcParticle(Kind.Gem, buttonPos, cpsTarget,
                new Color(140, 220, 255), 10f, delay: 0.18f + (float)i * 0.05f);
        }

        while (_particles.Count > MaxParticles)
            _particles.RemoveAt(0);
    }

    public void Update(GameTime gameTime)
    {
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // A zero or negative frame time, such as a paused clock, freezes timers and particles.
        if (dt <= 0) return;

        if (_pendingCoinSoundDelay >= 0f)
        {
            _pendingCoinSoundDelay -= dt;
            if (_pendingCoinSoundDelay <= 0f)
            {
                try { SoundManager.Instance.PlayCoins(); } catch { }
                _pendingCoinSoundDelay = -1f;
            }
        }
        if (_pendingGemSoundDelay >= 0f)
        {
            _pendingGemSoundDelay -= dt;
            if (_pendingGemSoundDelay <= 0f)
            {
                try { SoundManager.Instance.PlayGemDrop(); } catch { }
                _pendingGemSoundDelay = -1f;
            }
        }

        // The list is walked backwards so RemoveAt does not skip the next element.
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var p = _particles[i];
            // A delayed particle neither ages nor draws until its delay has run out.
            if (p.Delay > 0)
            {
                p.Delay -= dt;
                _particles[i] = p;
                continue;
            }

            p.Age += dt;
            if (p.Age >= p.Lifetime)
            {
                _particles.RemoveAt(i);
                continue;
            }

            // Confetti uses explicit motion, with velocity updated before position. Arc particles
            // hold no motion state and are placed in Draw purely from Age.
            if (p.Kind == Kind.Confetti)
            {
                p.Velocity += p.Gravity * dt;
                p.Start += p.Velocity * dt;
                p.Rotation += p.RotationSpeed * dt;
            }
            _particles[i] = p;
        }
    }

    public void Draw(SpriteBatch sb, Texture2D pixel)
    {
        for (int i = 0; i < _particles.Count; i++)
        {
            var p = _particles[i];
            if (p.Delay > 0) continue;

            float t = MathHelper.Clamp(p.Age / p.Lifetime, 0f, 1f);
            // Fully opaque for the first 70% of the lifetime, then fading linearly, so t = 0.85
            // gives alpha 0.5.
            float alpha = t > 0.7f ? 1f - (t - 0.7f) / 0.3f : 1f;
            var tint = p.Color * alpha;

            switch (p.Kind)
            {
                case Kind.Confetti:
                    DrawRotatedQuad(sb, pixel, p.Start, p.Size, p.Size * 0.55f, p.Rotation, tint);
                    break;

                case Kind.Coin:
                {
                    // Easing makes coins leave the button and land on the target slowly, moving
                    // fastest mid-arc. They shrink to 65% of their size by the end.
                    var pos = QuadraticBezier(p.Start, p.Control, p.End, EaseInOutQuad(t));
                    float scale = 1.0f - 0.35f * t;
                    DrawCoin(sb, pixel, pos, p.Size * scale, tint);
                    break;
                }

                case Kind.Gem:
                {
                    var pos = QuadraticBezier(p.Start, p.Control, p.End, EaseInOutQuad(t));
                    float scale = 1f - 0.3f * t;
                    DrawGem(sb, pixel, pos, p.Size * scale, tint);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Pending sound timers are not reset here, so a scheduled coin or gem sound can still play
    /// after Clear.
    /// </summary>
    public void Clear() => _particles.Clear();

    private void SpawnArcParticle(Kind kind, Vector2 start, Vector2 end, Color color, float size, float delay)
    {
        var mid = (start + end) / 2f;
        var toEnd = end - start;
        float dist = toEnd.Length();
        // This is the unit perpendicular to the start-to-end direction. For coincident points it
        // falls back to (0,-1), which after the negation below moves the control point towards
        // positive Y.
        var normal = dist > 0.001f
            ? new Vector2(-toEnd.Y, toEnd.X) / dist
            : new Vector2(0, -1);

        // The arc height is 35% of the distance, clamped to 60–220, so a target 400px to the right
        // gives a 140px bulge. For that direction the normal is (0,1), so the negated offset lifts
        // the curve upward on screen.
        float liftHeight = MathHelper.Clamp(dist * 0.35f, 60f, 220f);
        float jitter = (float)(_rng.NextDouble() * 80 - 40);
        float vertJitter = (float)(_rng.NextDouble() * 40 - 20);
        var control = mid + normal * -liftHeight + new Vector2(jitter, vertJitter);

        _particles.Add(new Particle
        {
            Kind = kind,
            Start = start,
            End = end,
            Control = control,
            Age = 0,
            Lifetime = 0.75f + (float)_rng.NextDouble() * 0.15f,
            Delay = delay,
            Color = color,
            Size = size,
            Rotation = 0,
            RotationSpeed = 0,
        });
    }

    private static Vector2 QuadraticBezier(Vector2 a, Vector2 b, Vector2 c, float t)
    {
        float u = 1f - t;
        // Returns a at t = 0 and c at t = 1. The control point b bends the path but is never
        // passed through.
        return u * u * a + 2f * u * t * b + t * t * c;
    }

    private static float EaseInOutQuad(float t)
    {
        // Quadratic ease in and out: 0.25 maps to 0.125 and 0.75 maps to 0.875, with 0.5 at the
        // midpoint.
        return t < 0.5f ? 2f * t * t : 1f - MathF.Pow(-2 * t + 2, 2) / 2f;
    }

    private static void DrawRotatedQuad(SpriteBatch sb, Texture2D pixel, Vector2 center, float w, float h, float rotation, Color color)
    {
        // The origin is in source-texture pixels and the scale multiplies the texture size. With a
        // 1×1 pixel texture this gives a w×h quad rotated about its centre.
        sb.Draw(pixel,
            center,
            null,
            color,
            rotation,
            new Vector2(0.5f, 0.5f),
            new Vector2(w, h),
            SpriteEffects.None,
            0f);
    }

    private static void DrawCoin(SpriteBatch sb, Texture2D pixel, Vector2 center, float radius, Color tint)
    {
        // The icon is centred on the position with a diameter of ceil(2*radius), at least 1px.
        // Only the tint's alpha is carried over, scaling a white colour, so the fade applies but
        // the particle Color does not tint the icon.
        int size = Math.Max(1, (int)MathF.Ceiling(radius * 2f));
        UiIcons.Draw(sb, UiIcon.Silver,
            new Rectangle((int)center.X - size / 2, (int)center.Y - size / 2, size, size),
            Color.White * (tint.A / 255f));
    }

    private static void DrawGem(SpriteBatch sb, Texture2D pixel, Vector2 center, float radius, Color tint)
    {
        int size = Math.Max(1, (int)MathF.Ceiling(radius * 2f));
        UiIcons.Draw(sb, UiIcon.Cps,
            new Rectangle((int)center.X - size / 2, (int)center.Y - size / 2, size, size),
            Color.White * (tint.A / 255f));
    }
}
