/*
 * Draws a login sprite through an embedded shader that adds a moving metallic sheen, taken from a
 * metal texture of the same size, to a normal texture. The constructor loads the compiled effect
 * from the assembly's resources, uploads the metal pixels and binds them with their size. Each
 * draw then ends the caller's SpriteBatch, sets the transform, normal texture and sweep position,
 * draws once with the effect and reopens a plain batch.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public sealed class LoginDragonShine : IDisposable
{
    private readonly Texture2D _metal;
    private readonly Effect _effect;
    private bool _disposed;

    public LoginDragonShine(GraphicsDevice device, int width, int height, Color[] pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // checked makes an overflowing width*height throw instead of wrapping to a length that
        // might match.
        if (pixels.Length != checked(width * height))
            throw new ArgumentException("Metal pixels must fill the supplied dimensions.", nameof(pixels));

        using var stream = typeof(LoginDragonShine).Assembly
            .GetManifestResourceStream("LoginDragonShine.mgfxo")
            ?? throw new InvalidOperationException("Missing embedded dragon reflection effect.");
        using var code = new MemoryStream();
        stream.CopyTo(code);
        _effect = new Effect(device, code.ToArray());

        // Held in a local so that a failure after creation, in SetData or a parameter lookup,
        // disposes both the texture and the effect before rethrowing.
        Texture2D? metal = null;
        try
        {
            metal = new Texture2D(device, width, height);
            metal.SetData(pixels);
            _effect.Parameters["MetalTexture"].SetValue(metal);
            _effect.Parameters["TextureSize"].SetValue(new Vector2(width, height));
            _metal = metal;
        }
        catch
        {
            metal?.Dispose();
            _effect.Dispose();
            throw;
        }
    }

    /// <summary>Caller must already be inside the curtain batch and remains inside it on return.</summary>
    public void DrawInCurtainBatch(SpriteBatch batch, Texture2D normal, Vector2 position,
        double timeSeconds, RasterizerState? rasterizerState = null) =>
        DrawScaledInCurtainBatch(batch, normal, position, timeSeconds, rasterizerState);

    /// <summary>
    /// Caller must already be inside the curtain batch and remains inside it on return.
    /// Geometry and optical sheen retain their relative relationship while scaling.
    /// </summary>
    public void DrawScaledInCurtainBatch(SpriteBatch batch, Texture2D normal, Vector2 position,
        double timeSeconds, RasterizerState? rasterizerState = null, float scale = 1f)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A normal texture whose size differs from the metal texture is drawn plainly in the
        // caller's batch, so the sheen is only applied when both textures line up pixel for pixel.
        if (normal.Width != _metal.Width || normal.Height != _metal.Height)
        {
            batch.Draw(normal, position, null, Color.White, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
            return;
        }

        // An effect can only be bound at Begin, so the caller's batch is closed first. The custom
        // effect replaces SpriteBatch's default one, which is why an explicit orthographic
        // pixel-to-clip matrix with y pointing down is set.
        batch.End();
        var viewport = normal.GraphicsDevice.Viewport;
        _effect.Parameters["MatrixTransform"].SetValue(
            Matrix.CreateOrthographicOffCenter(0, viewport.Width, viewport.Height, 0, 0, 1));
        _effect.Parameters["NormalTexture"].SetValue(normal);
        // The art has no off-screen padding, so travel the beam body plus its blur width past
        // both vertical dragons.
        float shineHalfWidth = _metal.Height * 0.22f * 0.5f;
        double travelSpan = _metal.Width + 168 + shineHalfWidth * 2;
        // The centre runs from 84 plus the half-width left of the texture to the same distance
        // past its right edge, wrapping every travelSpan/150 seconds. For a 1000x200 metal texture
        // the half-width is 22, the span is 1212, and the centre goes from -106 to 1106 over about
        // 8.1 s.
        float sweep = (float)(timeSeconds * 150 % travelSpan) - 84 - shineHalfWidth;
        _effect.Parameters["SweepCenter"].SetValue(sweep);
        batch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearClamp,
            null, rasterizerState, _effect);
        batch.Draw(normal, position, null, Color.White, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        batch.End();
        // The reopened batch always uses NonPremultiplied, LinearClamp and the given rasterizer
        // state, whatever the caller began with.
        batch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearClamp,
            null, rasterizerState, null);
    }

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _metal.Dispose();
        _effect.Dispose();
    }
}
