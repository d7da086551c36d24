/*
 * Loads the minimap for map 61002 from a pre-rendered overview image instead of rendering tiles.
 * It opens the scene's measured content folder and reads a small manifest, the scene file, the
 * map's navigation file and the PNG, each under a byte cap. The manifest must verify all three
 * before anything is decoded. The decoded texture is copied into a render target that keeps its
 * contents, with every graphics-device setting it touches saved and restored. That target then
 * becomes the minimap, and the manifest's pixel and entity conversions take over coordinate
 * mapping. Any listed I/O or data failure is logged and returns false, so GenerateFromMap
 * continues with tile rendering.
 */
using System;
using System.IO;
using System.Threading;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering.IndependentWorld3D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.UI;

public partial class Minimap
{
    /// <summary>
    /// Non-null only while the palace image is the active minimap; EntityToMinimapRt and
    /// ScreenToEntityCoordinates use its conversions whenever it is set, and GenerateFromMap, Clear
    /// and Dispose reset it.
    /// </summary>
    private IndependentPalaceMinimap? _independentPalaceMinimap;
    private bool TryGenerateIndependentPalace() {
        // Needs map 61002, initialized content and a live sprite batch (Dispose nulls it);
        // otherwise it returns false without logging.
        if (_currentMapId != 61002 || !GameContentManager.IsInitialized || _minimapSpriteBatch is null) return false;
        // Holds the new target until it is handed to _minimapRenderTarget; the outer finally
        // disposes it only when an exception stops that handover.
        RenderTarget2D? decoded = null;
        // Caps in bytes: 4 MiB for the scene and map files, 2 MiB for the image.
        const int verifiedCap = 4 * 1024 * 1024; const int imageCap = 2 * 1024 * 1024;
        try {
            using var content = IndependentPalaceMeasuredContent.Open(Path.Combine(GameContentManager.ContentRoot, "MapScenes/61002"));
            var manifestBytes = content.ReadBytesBounded("minimap/minimap.json", 8 * 1024, CancellationToken.None);
            // A missing manifest is a quiet fallback, while the three files below throw when
            // absent and are logged.
            if (manifestBytes is null) return false;
            var manifest = IndependentPalaceMinimap.Parse(manifestBytes);
            var scene = content.ReadBytesBounded("scene.json", verifiedCap, CancellationToken.None)
                ?? throw new InvalidDataException("Missing independent minimap scene.");
            var mapFile = GameContentManager.ReadFileBoundedForBackground("Maps/map61002.map", verifiedCap)
                ?? throw new InvalidDataException("Missing independent minimap navigation.");
            var imageBytes = content.ReadBytesBounded("minimap/overview.png", imageCap, CancellationToken.None)
                ?? throw new InvalidDataException("Missing independent minimap image.");
            // Decoding starts only after Verify returns; an exception from it reaches the catch
            // below only if it is one of the listed types.
            manifest.Verify(scene, mapFile, imageBytes);

            using var imageStream = new MemoryStream(imageBytes, writable: false);
            using var texture = Texture2D.FromStream(_graphicsDevice, imageStream);
            // The manifest size becomes _minimapWidth and _minimapHeight below, so a mismatch
            // would make layout and marker mapping disagree with the texture.
            if (texture.Width != manifest.Width || texture.Height != manifest.Height) throw new InvalidDataException("Independent minimap decoded size changed.");
            // PreserveContents keeps the copied pixels when other targets are bound later; the
            // source texture is disposed when the try block ends, so this copy is what survives.
            decoded = new RenderTarget2D(_graphicsDevice, texture.Width, texture.Height, false, SurfaceFormat.Color,
                DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            // Every setting SpriteBatch may change is saved because this can run mid-frame, when
            // the caller's target and states must survive.
            var previousTargets = _graphicsDevice.GetRenderTargets();
            var previousViewport = _graphicsDevice.Viewport;
            var previousRasterizer = _graphicsDevice.RasterizerState;
            var previousBlend = _graphicsDevice.BlendState;
            var previousDepth = _graphicsDevice.DepthStencilState;
            var previousScissor = _graphicsDevice.ScissorRectangle;
            var previousSampler = _graphicsDevice.SamplerStates[0];
            var previousTexture = _graphicsDevice.Textures[0];
            try {
                _graphicsDevice.SetRenderTarget(decoded);
                _graphicsDevice.Clear(Color.Transparent);
                _minimapSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque,
                    SamplerState.PointClamp, null, null, null);
                _minimapSpriteBatch.Draw(texture, new Rectangle(0, 0, texture.Width, texture.Height), Color.White);
                _minimapSpriteBatch.End();
            } finally {
                // An empty array means the back buffer was bound, which SetRenderTarget(null)
                // restores.
                if (previousTargets.Length == 0) _graphicsDevice.SetRenderTarget(null);
                else _graphicsDevice.SetRenderTargets(previousTargets);
                _graphicsDevice.Viewport = previousViewport;
                _graphicsDevice.RasterizerState = previousRasterizer;
                _graphicsDevice.BlendState = previousBlend;
                _graphicsDevice.DepthStencilState = previousDepth;
                _graphicsDevice.ScissorRectangle = previousScissor;
                _graphicsDevice.SamplerStates[0] = previousSampler;
                _graphicsDevice.Textures[0] = previousTexture;
            }
            // Nulling decoded after the handover stops the outer finally from disposing the live
            // minimap target.
            _minimapRenderTarget?.Dispose(); _minimapRenderTarget = decoded; decoded = null;
            _independentPalaceMinimap = manifest; _minimapWidth = manifest.Width; _minimapHeight = manifest.Height;
            // Setting _lastScreenWidth to 0 makes the next Draw or HandleInput rerun UpdateLayout
            // with the new aspect ratio; for example, a 1024×512 image gives aspect 2 and a 150×75
            // display.
            _aspectRatio = (float)_minimapWidth / _minimapHeight; _lastScreenWidth = 0;
            DebugConsole.Instance.Log("Independent palace minimap loaded from its measured scene capture.");
            return true;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException or NotSupportedException) {
            // Other exception types propagate after the finally has disposed any unassigned
            // target.
            DebugConsole.Instance.Log("Independent palace minimap unavailable: " + exception.Message);
            return false;
        } finally { decoded?.Dispose(); }
    }
}
