using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.UI;

/// <summary>
/// Small visual indicator above companions showing their active behavior state.
/// Provides players quick feedback on companion state without opening the interface.
/// </summary>
public static class CompanionStateIndicator
{
    /// <summary>
    /// Draw a subtle glow indicator above a companion sprite based on its state.
    /// </summary>
    public static void Draw(
        SpriteBatch spriteBatch,
        Texture2D pixel,
        byte behaviorState,
        float screenX,
        float screenY,
        float zoom,
        float totalSeconds)
    {
        // State bytes past the table draw nothing instead of throwing.
        if (behaviorState >= StateVisuals.Length)
            return;

        var (color, pulseFreq) = StateVisuals[behaviorState];
        if (color == Color.Transparent)
            return; // No indicator for neutral states

        // The pulse swings between 0.4 and 1.0. A frequency f gives a period of 2/f seconds, so 2
        // pulses once per second.
        float pulse = 0.7f + 0.3f * (float)Math.Sin(totalSeconds * pulseFreq * Math.PI);
        var glowColor = color * pulse;

        // Draw soft elliptical glow above the companion
        float glowRadius = 18f * zoom;
        // Layers run from outermost to innermost. The outer layer (scale 1) gets alpha 0, and
        // smaller layers get higher alpha, so overlap brightens the centre.
        for (int i = 6; i > 0; i--)
        {
            float layerScale = i / 6f;
            float layerRadius = glowRadius * layerScale;
            float layerAlpha = (1f - layerScale) * 0.6f;
            var layerColor = glowColor * layerAlpha;

            spriteBatch.Draw(
                pixel,
                new Rectangle(
                    (int)(screenX - layerRadius),
                    (int)(screenY - layerRadius * 0.4f),
                    (int)(layerRadius * 2f),
                    (int)(layerRadius * 0.8f)),
                layerColor);
        }
    }

    /// <summary>
    /// Indexed by behaviour state byte. Transparent entries mean no glow for that state.
    /// </summary>
    private static readonly (Color Color, float PulseFrequency)[] StateVisuals =
    [
        (Color.Transparent, 0f),
        (Color.Transparent, 0f),
        (new Color(255, 80, 60, 60), 2f),
        (new Color(100, 140, 255, 55), 1.5f),
        (new Color(80, 220, 100, 50), 1.2f),
        (Color.Transparent, 0f),
    ];
}
