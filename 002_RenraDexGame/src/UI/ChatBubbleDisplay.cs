using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.UI;

/// <summary>
/// Manages chat bubbles displayed above player heads.
/// Shows text bubbles for 6 seconds; further messages queue until the current bubble expires.
/// </summary>
public class ChatBubbleDisplay
{
    /// <summary>
    /// A single chat bubble with a lifetime.
    /// </summary>
    private class ChatBubble
    {
        public string[] Lines;
        public float Lifetime; // Current elapsed time
        public float MaxLifetime; // Total display time
        public float MaxWidth;

        public ChatBubble(string[] lines, float maxWidth)
        {
            Lines = lines;
            Lifetime = 0f;
            MaxLifetime = 6f; // 6s total display time above head (5s hold + 1s fade-out)
            MaxWidth = maxWidth;
        }

        public bool IsExpired => Lifetime >= MaxLifetime;

        /// <summary>
        /// Alpha based on lifetime: 5s solid, then 1s fade-out
        /// </summary>
        public float Alpha
        {
            get
            {
                // Up to 5 seconds the bubble is fully opaque; the fade then spans the remaining
                // MaxLifetime - 5 seconds, so changing MaxLifetime to 5 or less would divide by
                // zero or a negative span.
                if (Lifetime <= 5f)
                    return 1f;
                // Worked example: at Lifetime 5.5 with MaxLifetime 6, fadeOut is 0.5 and Alpha is
                // 0.5; the clamp keeps Alpha at 0 if Update overshoots past 6.
                float fadeOut = (Lifetime - 5f) / (MaxLifetime - 5f);
                return 1f - Math.Clamp(fadeOut, 0f, 1f);
            }
        }
    }

    private readonly Dictionary<uint, ChatBubble> _bubbles = new();
    private readonly Dictionary<uint, float> _thinking = new(); // UID → elapsed seconds
    private readonly Dictionary<uint, Queue<ChatBubble>> _pending = new();
    private readonly object _lock = new();

    // Bubble styling
    private const float PaddingH = 10f;
    private const float PaddingV = 6f;
    private const int MaxLines = 3;
    private const int CornerRadius = 6;
    private const float ThinkingCycleSeconds = 1.2f;

    // Corner stencil texture (smooth anti-aliased quarter-circle), generated once
    private Texture2D? _cornerTexture;

    /// <summary>
    /// Add a chat bubble for a player entity.
    /// </summary>
    /// <param name="uid">Player entity UID</param>
    /// <param name="message">Text message to display</param>
    /// <param name="font">Font for measuring text</param>
    /// <param name="maxWidth">Maximum screen width for the message</param>
    public void AddBubble(uint uid, string message, SpriteFontBase font, float maxWidth)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // Wrapping is measured outside the lock because it only touches the font and the message,
        // keeping the critical section short.
        var lines = WrapText(message, font, maxWidth);

        lock (_lock)
        {
            // If player already has a bubble showing, queue this one
            if (_bubbles.ContainsKey(uid))
            {
                // Each uid gets its own FIFO queue, created lazily; a new message never replaces
                // the visible one, so a burst of chat shows one bubble at a time, 6 seconds each.
                if (!_pending.TryGetValue(uid, out var queue))
                {
                    queue = new Queue<ChatBubble>();
                    _pending[uid] = queue;
                }

                queue.Enqueue(new ChatBubble(lines, maxWidth));
                return;
            }

            _bubbles[uid] = new ChatBubble(lines, maxWidth);
        }
    }

    /// <summary>
    /// Update chat bubbles: remove expired ones and promote queued messages.
    /// </summary>
    /// <param name="deltaTime">Time since last update in seconds</param>
    public void Update(float deltaTime)
    {
        lock (_lock)
        {
            // Removal is deferred to a second pass because a Dictionary cannot be modified while
            // it is being enumerated.
            List<uint>? expired = null;

            foreach (var kvp in _bubbles)
            {
                kvp.Value.Lifetime += deltaTime;

                if (kvp.Value.IsExpired)
                {
                    expired ??= new List<uint>();
                    expired.Add(kvp.Key);
                }
            }

            if (expired != null)
            {
                foreach (var uid in expired)
                {
                    _bubbles.Remove(uid);

                    // Promote next queued bubble
                    if (_pending.TryGetValue(uid, out var queue) && queue.Count > 0)
                    {
                        _bubbles[uid] = queue.Dequeue();
                        // Empty queues are dropped so _pending only holds uids that still have
                        // waiting messages.
                        if (queue.Count == 0)
                            _pending.Remove(uid);
                    }
                }
            }

            // Tick thinking indicators
            if (_thinking.Count > 0)
            {
                // Keys are copied first because assigning through the indexer during enumeration
                // of Keys would invalidate the enumerator.
                foreach (var key in new List<uint>(_thinking.Keys))
                    _thinking[key] += deltaTime;
            }
        }
    }

    /// <summary>
    /// Check if a player has an active chat bubble.
    /// </summary>
    public bool HasBubble(uint uid)
    {
        lock (_lock)
            return _bubbles.ContainsKey(uid);
    }

    /// <summary>
    /// Show or hide the animated "thinking" bubble above a player.
    /// </summary>
    public void SetThinking(uint uid, bool on)
    {
        lock (_lock)
        {
            // Turning thinking on again while already on keeps the existing timer, so the dot
            // animation does not restart.
            if (on) { if (!_thinking.ContainsKey(uid)) _thinking[uid] = 0f; }
            else _thinking.Remove(uid);
        }
    }

    /// <summary>
    /// Check if a player has a thinking bubble active.
    /// </summary>
    public bool HasThinkingBubble(uint uid)
    {
        lock (_lock)
            return _thinking.ContainsKey(uid);
    }

    /// <summary>
    /// Draw the bubble for a specific player at the given screen position.
    /// The bubble bottom edge aligns with the top of the player's name text.
    /// Name opacity is also multiplied into the alpha.
    /// </summary>
    public void DrawBubble(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, float screenX, float nameTopY, uint uid, float nameOpacity)
    {
        ChatBubble? bubble;
        // Only the lookup is locked; the bubble object is then read unlocked, so Update may
        // advance its Lifetime concurrently and the alpha read here can be one tick stale.
        lock (_lock)
        {
            if (!_bubbles.TryGetValue(uid, out bubble))
                return;
        }

        float alpha = bubble.Alpha * nameOpacity;
        if (alpha <= 0f)
            return;

        EnsureCornerTexture(spriteBatch.GraphicsDevice);

        // Line height comes from "M" rather than each line, so every line advances by the same
        // amount regardless of its glyphs.
        float lineHeight = font.MeasureString("M").Y;
        float textBlockHeight = lineHeight * bubble.Lines.Length;

        // Measure widest line for bubble width
        float maxLineWidth = 0f;
        foreach (var line in bubble.Lines)
        {
            float w = font.MeasureString(line).X;
            if (w > maxLineWidth)
                maxLineWidth = w;
        }

        float bubbleWidth = maxLineWidth + PaddingH * 2f;
        float bubbleHeight = textBlockHeight + PaddingV * 2f;

        // Position bubble so bottom edge is at nameTopY minus a small gap
        float bubbleX = screenX - bubbleWidth / 2f;
        // The bubble's bottom sits 4 pixels above nameTopY.
        float bubbleY = nameTopY - bubbleHeight - 4f;

        // Background
        Color bgColor = Color.Black * (0.65f * alpha);
        DrawRoundedRect(spriteBatch, pixel, (int)bubbleX, (int)bubbleY, (int)bubbleWidth, (int)bubbleHeight, bgColor);

        // Text color
        Color textColor = Color.White * alpha;

        // Draw each line (top-aligned within bubble)
        float textY = bubbleY + PaddingV;
        foreach (var line in bubble.Lines)
        {
            float lineWidth = font.MeasureString(line).X;
            // Each line is centred on screenX independently, so shorter lines are centred within
            // the bubble rather than left-aligned.
            float lineX = screenX - lineWidth / 2f;
            font.DrawText(spriteBatch, line, new Vector2(lineX, textY), textColor);

            textY += lineHeight;
        }
    }

    /// <summary>
    /// Draw a "thinking" speech bubble with animated dots.
    /// Same visual style as regular chat bubbles, with dots cycling 1-2-3.
    /// </summary>
    /// <param name="spriteBatch">Sprite batch for drawing</param>
    /// <param name="pixel">1x1 white texture for drawing rectangles</param>
    /// <param name="font">Font for measuring/drawing text</param>
    /// <param name="screenX">Player screen X position</param>
    /// <param name="nameTopY">Top of player name text</param>
    /// <param name="uid">Entity UID</param>
    /// <param name="nameOpacity">Name opacity</param>
    public void DrawThinkingBubble(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font,
        float screenX, float nameTopY, uint uid, float nameOpacity)
    {
        float thinkTimer;
        lock (_lock)
        {
            if (!_thinking.TryGetValue(uid, out thinkTimer))
                return;
        }

        if (nameOpacity <= 0f) return;

        EnsureCornerTexture(spriteBatch.GraphicsDevice);

        // Calculate dot width (loose dots + spaces between = equal gaps)
        float dotWidth = font.MeasureString(". ").X - font.MeasureString(" ").X;
        if (dotWidth <= 0) dotWidth = font.MeasureString(".").X + 2f;

        float lineHeight = font.MeasureString("M").Y;
        float textBlockHeight = lineHeight;

        // 3 loose dots separated by equal-width spaces, with horizontal padding
        float threeDotWidth = dotWidth * 3f;
        float bubbleWidth = threeDotWidth + PaddingH * 2f;
        float bubbleHeight = textBlockHeight + PaddingV * 2f;

        float bubbleX = screenX - bubbleWidth / 2f;
        float bubbleY = nameTopY - bubbleHeight - 4f;

        // Background (same as regular bubble)
        Color bgColor = Color.Black * (0.65f * nameOpacity);
        DrawRoundedRect(spriteBatch, pixel, (int)bubbleX, (int)bubbleY, (int)bubbleWidth, (int)bubbleHeight, bgColor);

        // Animated dots (1→2→3 over the cycle: 0-33% / 33-66% / 66-100%)
        float t = thinkTimer % ThinkingCycleSeconds / ThinkingCycleSeconds;
        int dotCount = t < 0.333f ? 1 : t < 0.666f ? 2 : 3;

        float textY = bubbleY + PaddingV;

        // Draw each dot as separate "." with horizontal gaps between
        float dotStartX = bubbleX + PaddingH;
        Color dotColor = Color.White * nameOpacity;
        for (int i = 0; i < dotCount; i++)
        {
            float dotX = dotStartX + i * dotWidth;
            font.DrawText(spriteBatch, ".", new Vector2(dotX, textY), dotColor);
        }
    }

    /// <summary>
    /// Remove all bubbles (e.g. when returning to character select).
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _bubbles.Clear();
            _pending.Clear();
            _thinking.Clear();
        }
    }

    /// <summary>
    /// Generate a smooth anti-aliased quarter-circle texture (CornerRadius x CornerRadius pixels).
    /// White with per-pixel alpha; one texture is shared by all bubble corners.
    /// </summary>
    private void EnsureCornerTexture(GraphicsDevice graphicsDevice)
    {
        // The texture is created on first draw because a GraphicsDevice is only available from the
        // SpriteBatch at that point.
        if (_cornerTexture != null)
            return;

        int s = CornerRadius;
        var data = new Color[s * s];

        for (int py = 0; py < s; py++)
        {
            for (int px = 0; px < s; px++)
            {
                // Sub-pixel coordinates (center of each pixel)
                float subX = px + 0.5f;
                float subY = py + 0.5f;

                // Distance from the center of the bottom-right pixel
                float dx = s - 0.5f - subX;
                float dy = s - 0.5f - subY;
                float dist = MathF.Sqrt(dx * dx + dy * dy);

                // Alpha: solid inside, anti-aliased at edge (1px range)
                float alpha = Math.Clamp(s - dist, 0f, 1f);

                data[py * s + px] = new Color(255, 255, 255, (int)(alpha * 255));
            }
        }

        _cornerTexture = new Texture2D(graphicsDevice, s, s);
        _cornerTexture.SetData(data);
    }

    /// <summary>
    /// Draw a rounded rectangle as the background for a chat bubble.
    /// Uses a smooth anti-aliased stencil texture for the corners.
    /// </summary>
    private void DrawRoundedRect(SpriteBatch sb, Texture2D pixel, int x, int y, int w, int h, Color color)
    {
        int r = CornerRadius;
        // Cap radius to prevent overlap on small bubbles
        if (w < r * 2) r = w / 2;
        if (h < r * 2) r = h / 2;

        // ── Center and edge rects with pixel fill ──

        // Center fill (opaque, no corner loss)
        sb.Draw(pixel,
            new Rectangle(x, y + r, w, h - r * 2), color);

        // Horizontal edge strips (between left/right corners)
        sb.Draw(pixel,
            new Rectangle(x + r, y, w - r * 2, r), color);
        sb.Draw(pixel,
            new Rectangle(x + r, y + h - r, w - r * 2, r), color);

        // ── Corners: smooth AA quarter-circle, shared texture with flipping ──
        if (_cornerTexture == null) return;

        // Top-left (TL) — no flip
        sb.Draw(_cornerTexture, new Rectangle(x, y, r, r), null, color,
            0f, Vector2.Zero, SpriteEffects.None, 0f);
        // Top-right (TR) — flip horizontal
        sb.Draw(_cornerTexture, new Rectangle(x + w - r, y, r, r), null, color,
            0f, Vector2.Zero, SpriteEffects.FlipHorizontally, 0f);
        // Bottom-left (BL) — flip vertical
        sb.Draw(_cornerTexture, new Rectangle(x, y + h - r, r, r), null, color,
            0f, Vector2.Zero, SpriteEffects.FlipVertically, 0f);
        // Bottom-right (BR) — flip both
        sb.Draw(_cornerTexture, new Rectangle(x + w - r, y + h - r, r, r), null, color,
            0f, Vector2.Zero, SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically, 0f);
    }

    /// <summary>
    /// Word-wrap text to fit within maxWidth. Max 3 lines, truncates with "..."
    /// Caps input at 120 characters (~3 lines of narrow text).
    /// </summary>
    private static string[] WrapText(string text, SpriteFontBase font, float maxWidth)
    {
        // Enforce 120 character limit total (~3 lines of narrow text)
        if (text.Length > 120)
            text = text.Substring(0, 120) + "...";

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Unreachable for messages already filtered by AddBubble, but a text of only spaces would
        // return as a single unwrapped line.
        if (words.Length == 0)
            return new[] { text };

        var lines = new List<string>();
        string current = words[0];

        for (int i = 1; i < words.Length; i++)
        {
            string test = current + " " + words[i];
            Vector2 size = font.MeasureString(test);

            // A single word wider than maxWidth is never broken; it stays on its own line and can
            // exceed the bubble width unless it lands on the last line.
            if (size.X > maxWidth)
            {
                lines.Add(current);
                current = words[i];

                // Stop if we've reached 2 lines and there's more text (will make 3)
                if (lines.Count >= MaxLines - 1)
                {
                    // Fit remaining words into the final line
                    for (int j = i + 1; j < words.Length; j++)
                    {
                        current += " " + words[j];
                    }

                    Vector2 finalSize = font.MeasureString(current);
                    if (finalSize.X > maxWidth)
                        current = TruncateToWidth(current, font, maxWidth);
                    break;
                }
            }
            else
            {
                current = test;
            }
        }

        lines.Add(current);
        return lines.ToArray();
    }

    /// <summary>
    /// Truncate text to fit within maxWidth, appending "..."
    /// </summary>
    private static string TruncateToWidth(string text, SpriteFontBase font, float maxWidth)
    {
        float ellipsisWidth = font.MeasureString("...").X;

        // Characters are dropped from the end one at a time until the prefix plus the ellipsis
        // fits; this costs one measurement per removed character.
        for (int i = text.Length - 1; i > 0; i--)
        {
            string sub = text.Substring(0, i);
            float subWidth = font.MeasureString(sub).X;
            if (subWidth + ellipsisWidth <= maxWidth)
                return sub + "...";
        }

        // Returned when not even the first character fits alongside the ellipsis.
        return "...";
    }
}
