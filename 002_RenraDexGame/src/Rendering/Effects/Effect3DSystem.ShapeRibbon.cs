using RenraDex.Core.Models.C3;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.Effects;

public partial class Effect3DSystem
{
    private VertexPositionColorTexture[] _ribbonVerts = [];
    private short[] _ribbonIndices = [];

    /// <summary>
    /// Draws a SHAP/SMOT part as a ribbon: the control polygon placed by the current SMOT frame
    /// and by up to StepCount earlier frames, joined into a strip that fades toward its oldest row.
    /// U runs along the polygon, V along the trail. A part with fewer than two rows draws nothing.
    /// </summary>
    private void DrawShapeRibbon(DirectC3Loader.LoadedShape shape, Matrix baseWorld, float layerScale,
        Texture2D? texture, BlendMode src, BlendMode dst, float elapsedMs, float frameInterval,
        Vector3 camRight, Vector3 camUp)
    {
        int points = shape.ControlPoints.Count, frames = shape.FrameMatrices.Count;
        if (points < 2 || frames < 2) return;
        int frame = (int)((frameInterval > 0 ? elapsedMs / frameInterval : elapsedMs / 1000f * 30f) % frames);
        if (frame < 0) frame += frames;
        int rows = Math.Min(shape.StepCount, frame) + 1;
        if (rows < 2) return;
        int vertexCount = rows * points, indexCount = (rows - 1) * (points - 1) * 6;
        if (_ribbonVerts.Length < vertexCount) _ribbonVerts = new VertexPositionColorTexture[vertexCount];
        if (_ribbonIndices.Length < indexCount) _ribbonIndices = new short[indexCount];
        var scale = Matrix.CreateScale(layerScale);
        for (int row = 0; row < rows; row++)
        {
            var world = scale * ToXna(shape.FrameMatrices[frame - row]) * baseWorld;
            // Row 0 (the current frame) is opaque; the oldest row fades to zero.
            byte alpha = (byte)(255 * (rows - 1 - row) / (rows - 1));
            for (int i = 0; i < points; i++)
                _ribbonVerts[row * points + i] = new VertexPositionColorTexture(
                    Vector3.Transform(Vec(shape.ControlPoints[i]), world), new Color((byte)255, (byte)255, (byte)255, alpha),
                    new Vector2(i / (float)(points - 1), row / (float)(rows - 1)));
        }
        int n = 0;
        for (int row = 0; row + 1 < rows; row++)
        for (int i = 0; i + 1 < points; i++)
        {
            short a = (short)(row * points + i), b = (short)(a + 1), c = (short)(a + points), d = (short)(c + 1);
            _ribbonIndices[n++] = a; _ribbonIndices[n++] = b; _ribbonIndices[n++] = c;
            _ribbonIndices[n++] = c; _ribbonIndices[n++] = b; _ribbonIndices[n++] = d;
        }
        var fx = _renderer.Effect;
        ConfigureBillboardEffect(texture);
        fx.VertexColorEnabled = true;
        _graphicsDevice.BlendState = GetBlend(src, dst);
        var prevRaster = _graphicsDevice.RasterizerState;
        _graphicsDevice.RasterizerState = RasterizerState.CullNone;
        foreach (var pass in fx.CurrentTechnique.Passes)
        {
            pass.Apply();
            _graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                _ribbonVerts, 0, vertexCount, _ribbonIndices, 0, indexCount / 3);
        }
        fx.VertexColorEnabled = false;
        _graphicsDevice.RasterizerState = prevRaster;
    }
}
