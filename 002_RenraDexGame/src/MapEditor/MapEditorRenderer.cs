/*
 * Draws map-editor overlays in isometric projection from one 1x1 white texture, either stretched
 * into rectangles or rotated into line segments. Initialize must run first, because each drawing
 * path checks that texture and draws nothing until it exists. Tile coordinates become world pixels
 * in EntityToWorldPixels, and the caller's MapRenderer then maps them to screen positions, using
 * either the native pan-and-zoom mapping or the full one. Tiles are filled as diamonds row by row
 * or outlined with four lines, and the cursor, walkable, teleport, sound and selection overlays
 * are all built from these two shapes. Dispose releases the texture and the sprite batch this
 * class created.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.Maps;
using RenraDex.Core;
using RenraDex.Core.Maps;
namespace RenraDex.Game.MapEditor;
public class MapEditorRenderer : IDisposable
{
    private readonly GraphicsDevice _graphicsDevice;
    /// <summary>
    /// White 1x1 texture that becomes a solid block of any color when tinted; it stays null until
    /// Initialize, and the drawing methods treat null as "not ready".
    /// </summary>
    private Texture2D _pixel;
    private SpriteBatch _spriteBatch;
    /// <summary>
    /// Full diamond size in world pixels at zoom 1; the 32 and 16 multipliers in
    /// EntityToWorldPixels are half these values.
    /// </summary>
    private const float TileWidth = 64f;
    private const float TileHeight = 32f;
    private static readonly Color GridColor = new(255, 255, 255, 40);
    private static readonly Color TeleportColor = new(0, 100, 255, 80);
    private static readonly Color SoundRegionColor = new(255, 255, 0, 50);
    private static readonly Color SelectionColor = new(255, 255, 255, 150);
    /// <summary>
    /// Cursor fill colors, picked per tool in DrawCursor.
    /// </summary>
    private static readonly Color CursorAddColor = new(0, 255, 0, 120);
    private static readonly Color CursorRemoveColor = new(255, 0, 0, 120);
    private static readonly Color CursorSelectColor = new(255, 255, 255, 100);
    private static readonly Color CursorMoveColor = new(255, 200, 0, 120);
    /// <summary>
    /// Floor colors are opaque here; DrawWalkableFloorOverlay replaces their alpha before drawing.
    /// </summary>
    private static readonly Color FloorNormalColor = new(200, 200, 200);
    private static readonly Color FloorWaterColor = new(0, 100, 255);
    private static readonly Color FloorLavaColor = new(255, 80, 0);
    private static readonly Color FloorIceColor = new(150, 220, 255);
    private static readonly Color FloorSandColor = new(220, 180, 100);
    private static readonly Color FloorGrassColor = new(80, 180, 80);
    private static readonly Color FloorStoneColor = new(120, 120, 130);
    private static readonly Color FloorWoodColor = new(160, 100, 60);
    private static readonly Color FloorMetalColor = new(180, 180, 200);
    private static readonly Color WalkableMarkerColor = new(0, 255, 0, 255);
    private static readonly Color BlockedMarkerColor = new(255, 0, 0, 255);

    public MapEditorRenderer(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
    }

    public void Initialize()
    {
        _pixel = new Texture2D(_graphicsDevice, 1, 1);
        _pixel.SetData(new[] { Color.White });
        _spriteBatch = new SpriteBatch(_graphicsDevice);
        
        LogFile.Write($"[MapEditorRenderer] Initialized");
    }

    /// <summary>
    /// Draws nothing when the caller has no tile position; otherwise it fills the tile with the
    /// tool's color and then draws a white outline, both with the native mapping.
    /// </summary>
    public void DrawCursor(SpriteBatch spriteBatch, MapRenderer mapRenderer, 
        int entityX, int entityY, bool hasPosition, ToolType tool)
    {
        if (!hasPosition || _pixel == null)
            return;

        // Any tool other than Add, Remove or Move, including Select, gets the select color.
        var color = tool switch
        {
            ToolType.Add => CursorAddColor,
            ToolType.Remove => CursorRemoveColor,
            ToolType.Move => CursorMoveColor,
            _ => CursorSelectColor
        };

        DrawIsometricTile(spriteBatch, mapRenderer, entityX, entityY, color, true);
        DrawIsometricTileOutline(spriteBatch, mapRenderer, entityX, entityY, 
            Color.White, 1, true);
    }

    /// <summary>
    /// Fills the diamond centered on the tile's screen position with 1-pixel-high rows: the top
    /// half widens from the top tip down to the center and the bottom half narrows back. At zoom 1,
    /// halfWidth is 32 and halfHeight is 16, so the top rows are about 1, 4, 8 … 60 px wide, the
    /// center row is 64 px, and the bottom row is 1 px, for 33 rows in all.
    /// </summary>
    public void DrawIsometricTile(SpriteBatch spriteBatch, MapRenderer mapRenderer, 
        int entityX, int entityY, Color color, bool useNative = false)
    {
        if (_pixel == null)
            return;

        var worldPos = EntityToWorldPixels(entityX, entityY);
        var screen = useNative
            ? mapRenderer.WorldToScreenNative(worldPos)
            : mapRenderer.WorldToScreen(worldPos);
        // Zoom is taken in the same mode as the position, so the diamond's size scales together
        // with its placement.
        float zoom = useNative ? mapRenderer.Zoom : mapRenderer.EffectiveZoom;
        float halfWidth = TileWidth / 2 * zoom;
        float halfHeight = TileHeight / 2 * zoom;

        // Truncation means that below zoom 1/16 halfHeight is under 1, so the top loop draws
        // nothing and the bottom loop draws a single row.
        int yStart = (int)halfHeight;
        for (int i = 0; i < yStart; i++)
        {
            float offsetX = (i / halfHeight) * halfWidth;
            int y = (int)(screen.Y - halfHeight + i);
            int left = (int)(screen.X - offsetX);
            int right = (int)(screen.X + offsetX);
            // Keeps at least 1 px so the tips stay visible when left and right round to the same
            // column.
            int w = Math.Max(1, right - left);
            spriteBatch.Draw(_pixel, new Rectangle(left, y, w, 1), color);
        }

        for (int i = 0; i <= yStart; i++)
        {
            float offsetX = (1f - i / halfHeight) * halfWidth;
            int y = (int)(screen.Y + i);
            int left = (int)(screen.X - offsetX);
            int right = (int)(screen.X + offsetX);
            int w = Math.Max(1, right - left);
            spriteBatch.Draw(_pixel, new Rectangle(left, y, w, 1), color);
        }
    }

    /// <summary>
    /// Builds the four diamond corners half a tile wide and half a tile high around the center,
    /// then joins them clockwise from the top.
    /// </summary>
    public void DrawIsometricTileOutline(SpriteBatch spriteBatch, MapRenderer mapRenderer,
        int entityX, int entityY, Color color, int thickness = 1, bool useNative = false)
    {
        if (_pixel == null)
            return;

        var worldPos = EntityToWorldPixels(entityX, entityY);
        var screen = useNative
            ? mapRenderer.WorldToScreenNative(worldPos)
            : mapRenderer.WorldToScreen(worldPos);
        float zoom = useNative ? mapRenderer.Zoom : mapRenderer.EffectiveZoom;
        float tileW = TileWidth / 2 * zoom;
        float tileH = TileHeight / 2 * zoom;

        var top = new Vector2(screen.X, screen.Y - tileH);
        var right = new Vector2(screen.X + tileW, screen.Y);
        var bottom = new Vector2(screen.X, screen.Y + tileH);
        var left = new Vector2(screen.X - tileW, screen.Y);

        DrawLine(spriteBatch, top, right, color, thickness);
        DrawLine(spriteBatch, right, bottom, color, thickness);
        DrawLine(spriteBatch, bottom, left, color, thickness);
        DrawLine(spriteBatch, left, top, color, thickness);
    }

    /// <summary>
    /// Visits the (2·radius+1)² square of tiles around the center, skips tiles outside the layer,
    /// and tints each one by its floor type.
    /// </summary>
    public void DrawWalkableFloorOverlay(SpriteBatch spriteBatch, MapRenderer mapRenderer,
        WalkableLayer walkable, int centerX, int centerY, int radius,
        float transparencyMultiplier = 1f)
    {
        if (_pixel == null)
            return;
            
        for (int ey = centerY - radius; ey <= centerY + radius; ey++)
        {
            for (int ex = centerX - radius; ex <= centerX + radius; ex++)
            {
                if (ex >= 0 && ex < walkable.Width && ey >= 0 && ey < walkable.Height)
                {
                    var wc = walkable.GetCell(ex, ey);
                    var floorColor = GetFloorTypeColor(wc.FloorType);
                    // Adjust alpha based on brush transparency setting
                    var alpha = (int)((1.0f - transparencyMultiplier) * 120);
                    if (alpha > 0)
                    {
                        floorColor = new Color(floorColor.R, floorColor.G, floorColor.B, alpha);
                        DrawIsometricTile(spriteBatch, mapRenderer, ex, ey, floorColor, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Markers are fixed in pixel size and do not scale with zoom: a red X for NoAccess tiles and a
    /// green ring for all others.
    /// </summary>
    public void DrawWalkableMarkers(SpriteBatch spriteBatch, MapRenderer mapRenderer,
        WalkableLayer walkable, int centerX, int centerY, int radius)
    {
        if (_pixel == null)
            return;
            
        for (int ey = centerY - radius; ey <= centerY + radius; ey++)
        {
            for (int ex = centerX - radius; ex <= centerX + radius; ex++)
            {
                if (ex >= 0 && ex < walkable.Width && ey >= 0 && ey < walkable.Height)
                {
                    var wc = walkable.GetCell(ex, ey);
                    
                    // Draw walkability markers at tile center
                    var worldPos = EntityToWorldPixels(ex, ey);
                    // Markers use native mapping, the same as the floor overlay, so the two stay
                    // aligned on their tiles.
                    var screen = mapRenderer.WorldToScreenNative(worldPos);
                    
                    if (wc.NoAccess)
                    {
                        DrawX(spriteBatch, screen, BlockedMarkerColor);
                    }
                    else
                    {
                        DrawSmallCircle(spriteBatch, screen, WalkableMarkerColor);
                    }
                }
            }
        }
    }

    public void DrawWalkableOverlay(SpriteBatch spriteBatch, MapRenderer mapRenderer,
        WalkableLayer walkable, int centerX, int centerY, int radius)
    {
        // Markers are drawn after the fill so they come later in the batch's draw order.
        DrawWalkableFloorOverlay(spriteBatch, mapRenderer, walkable, centerX, centerY, radius);
        DrawWalkableMarkers(spriteBatch, mapRenderer, walkable, centerX, centerY, radius);
    }

    /// <summary>
    /// Values outside 1–8, including 0 and negatives, fall back to the normal color.
    /// </summary>
    private Color GetFloorTypeColor(short floorType)
    {
        return floorType switch
        {
            1 => FloorWaterColor,  // Water
            2 => FloorLavaColor,  // Lava
            3 => FloorIceColor,  // Ice
            4 => FloorSandColor,  // Sand
            5 => FloorGrassColor,  // Grass
            6 => FloorStoneColor,  // Stone
            7 => FloorWoodColor,  // Wood
            8 => FloorMetalColor,  // Metal
            _ => FloorNormalColor  // Normal/Unknown
        };
    }

    /// <summary>
    /// A 4 px ring made of 12 chords of 30° each, drawn 2 px thick, covering the full 0 to 2π turn.
    /// </summary>
    private void DrawSmallCircle(SpriteBatch spriteBatch, Vector2 center, Color color)
    {
        if (_pixel == null)
            return;

        float radius = 4;
        float stepAngle = MathF.PI / 6;

        for (int i = 0; i < 12; i++)
        {
            float angle1 = i * stepAngle;
            float angle2 = (i + 1) * stepAngle;

            var p1 = center + new Vector2(MathF.Cos(angle1), MathF.Sin(angle1)) * radius;
            var p2 = center + new Vector2(MathF.Cos(angle2), MathF.Sin(angle2)) * radius;

            DrawLine(spriteBatch, p1, p2, color, 2);
        }
    }

    private void DrawX(SpriteBatch spriteBatch, Vector2 center, Color color)
    {
        if (_pixel == null)
            return;

        // Two diagonals spanning 10 px each way that cross at the tile center.
        var p1 = center + new Vector2(-5, -5);
        var p2 = center + new Vector2(5, 5);
        var p3 = center + new Vector2(5, -5);
        var p4 = center + new Vector2(-5, 5);

        DrawLine(spriteBatch, p1, p2, color, 2);
        DrawLine(spriteBatch, p3, p4, color, 2);
    }

    /// <summary>
    /// Skips disabled teleports. Otherwise it fills every tile in the Width×Height block anchored
    /// at (X, Y), then outlines the border tiles in blue, so corner tiles are outlined twice. For
    /// example, X=10, Y=5, W=3, H=2 fills 6 tiles, outlines x 10–12 on rows 5 and 6, and outlines
    /// columns 10 and 12. A zero or negative size draws nothing.
    /// </summary>
    public void DrawTeleportZones(SpriteBatch spriteBatch, MapRenderer mapRenderer, 
        TeleportLayer teleports)
    {
        if (_pixel == null)
            return;
            
        foreach (var tele in teleports.Teleports)
        {
            if (!tele.Enabled)
                continue;

            for (int y = tele.Y; y < tele.Y + tele.Height; y++)
            {
                for (int x = tele.X; x < tele.X + tele.Width; x++)
                {
                    DrawIsometricTile(spriteBatch, mapRenderer, x, y, TeleportColor, true);
                }
            }

            for (int x = tele.X; x < tele.X + tele.Width; x++)
            {
                DrawIsometricTileOutline(spriteBatch, mapRenderer, x, tele.Y, 
                    Color.Blue, 2, true);
                DrawIsometricTileOutline(spriteBatch, mapRenderer, x, tele.Y + tele.Height - 1, 
                    Color.Blue, 2, true);
            }

            for (int y = tele.Y; y < tele.Y + tele.Height; y++)
            {
                DrawIsometricTileOutline(spriteBatch, mapRenderer, tele.X, y, 
                    Color.Blue, 2, true);
                DrawIsometricTileOutline(spriteBatch, mapRenderer, tele.X + tele.Width - 1, y, 
                    Color.Blue, 2, true);
            }
        }
    }

    /// <summary>
    /// Radius is counted in half tile widths, so at zoom 1 a Radius of 3 gives a 96 px circle. The
    /// circles are round on screen rather than isometric ellipses, and each region also outlines
    /// its center tile in yellow.
    /// </summary>
    public void DrawSoundRegions(SpriteBatch spriteBatch, MapRenderer mapRenderer, 
        SoundLayer sounds)
    {
        if (_pixel == null)
            return;
            
        foreach (var sound in sounds.Regions)
        {
            var worldPos = EntityToWorldPixels(sound.X, sound.Y);
            var screen = mapRenderer.WorldToScreenNative(worldPos);
            float zoom = mapRenderer.Zoom;

            float radius = sound.Radius * TileWidth / 2 * zoom;
            DrawCircle(spriteBatch, screen, radius, SoundRegionColor);

            // An inner ring is drawn only when it lies strictly inside the outer one, and it uses
            // a stronger alpha.
            if (sound.InnerRadius > 0 && sound.InnerRadius < sound.Radius)
            {
                float innerRadius = sound.InnerRadius * TileWidth / 2 * zoom;
                DrawCircle(spriteBatch, screen, innerRadius, new Color(255, 255, 0, 80));
            }

            DrawIsometricTileOutline(spriteBatch, mapRenderer, sound.X, sound.Y, 
                Color.Yellow, 2, true);
        }
    }

    public void DrawSelection(SpriteBatch spriteBatch, MapRenderer mapRenderer, 
        int entityX, int entityY)
    {
        DrawIsometricTileOutline(spriteBatch, mapRenderer, entityX, entityY, 
            SelectionColor, 2, true);
    }

    /// <summary>
    /// Sorts the corners so a drag works in any direction, and both ends are inclusive: (5,2) to
    /// (3,4) covers x 3–5 and y 2–4, which is 9 tiles.
    /// </summary>
    public void DrawSelectionRect(SpriteBatch spriteBatch, MapRenderer mapRenderer,
        int startX, int startY, int endX, int endY)
    {
        var left = Math.Min(startX, endX);
        var right = Math.Max(startX, endX);
        var top = Math.Min(startY, endY);
        var bottom = Math.Max(startY, endY);

        for (int y = top; y <= bottom; y++)
        {
            for (int x = left; x <= right; x++)
            {
                DrawIsometricTile(spriteBatch, mapRenderer, x, y, 
                    new Color(100, 150, 255, 50), true);
            }
        }
    }

    /// <summary>
    /// Stretches the pixel to a rectangle of length by thickness and rotates it around its top-left
    /// corner at the start point. Because of this, the thickness lies to one side of the line
    /// rather than centered on it, and the length and start are truncated to whole pixels.
    /// </summary>
    public void DrawLine(SpriteBatch spriteBatch, Vector2 start, Vector2 end, 
        Color color, int thickness)
    {
        if (_pixel == null) return;
        
        var edge = end - start;
        var angle = MathF.Atan2(edge.Y, edge.X);
        var length = edge.Length();

        spriteBatch.Draw(
            _pixel,
            new Rectangle((int)start.X, (int)start.Y, (int)length, thickness),
            null,
            color,
            angle,
            Vector2.Zero,
            SpriteEffects.None,
            0);
    }

    private void DrawCircle(SpriteBatch spriteBatch, Vector2 center, 
        float radius, Color color)
    {
        if (_pixel == null)
            return;
            
        // 32 chords of π/16 each make the full circle, drawn 1 px thick.
        float stepAngle = MathF.PI / 16;

        for (int i = 0; i < 32; i++)
        {
            float angle1 = i * stepAngle;
            float angle2 = (i + 1) * stepAngle;

            var p1 = center + new Vector2(MathF.Cos(angle1), MathF.Sin(angle1)) * radius;
            var p2 = center + new Vector2(MathF.Cos(angle2), MathF.Sin(angle2)) * radius;

            DrawLine(spriteBatch, p1, p2, color, 1);
        }
    }

    /// <summary>
    /// Returns the tile center in isometric world pixels: for example, tile (3,1) gives ((3−1)·32,
    /// (3+1)·16) = (64, 64).
    /// </summary>
    private Vector2 EntityToWorldPixels(float entityX, float entityY)
    {
        float screenX = (entityX - entityY) * 32;
        float screenY = (entityX + entityY) * 16;
        return new Vector2(screenX, screenY);
    }

    /// <summary>
    /// Draw an outline in world pixel space. Uses native pan+zoom only (no window offset).
    /// </summary>
    public void DrawWorldRectOutline(SpriteBatch spriteBatch, MapRenderer mapRenderer,
        float worldX, float worldY, int width, int height, Color color, int thickness = 1)
    {
        // Each corner is mapped on its own, so the outline follows the projection even when the
        // mapping is not a plain scale.
        var corners = new[]
        {
            mapRenderer.WorldToScreenNative(new Vector2(worldX, worldY)),
            mapRenderer.WorldToScreenNative(new Vector2(worldX + width, worldY)),
            mapRenderer.WorldToScreenNative(new Vector2(worldX + width, worldY + height)),
            mapRenderer.WorldToScreenNative(new Vector2(worldX, worldY + height))
        };
        DrawLine(spriteBatch, corners[0], corners[1], color, thickness);
        DrawLine(spriteBatch, corners[1], corners[2], color, thickness);
        DrawLine(spriteBatch, corners[2], corners[3], color, thickness);
        DrawLine(spriteBatch, corners[3], corners[0], color, thickness);
    }

    /// <summary>
    /// Draw an outline in screen coordinates (e.g. mouse selection rectangle).
    /// </summary>
    public void DrawScreenRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color, int thickness = 1)
    {
        var tl = new Vector2(rect.X, rect.Y);
        // Right and Bottom are X+Width and Y+Height, so the right and bottom edges fall just past
        // the rectangle's last pixel.
        var tr = new Vector2(rect.Right, rect.Y);
        var br = new Vector2(rect.Right, rect.Bottom);
        var bl = new Vector2(rect.X, rect.Bottom);
        DrawLine(spriteBatch, tl, tr, color, thickness);
        DrawLine(spriteBatch, tr, br, color, thickness);
        DrawLine(spriteBatch, br, bl, color, thickness);
        DrawLine(spriteBatch, bl, tl, color, thickness);
    }

    /// <summary>
    /// The null-conditional calls let Dispose run even if Initialize never did.
    /// </summary>
    public void Dispose()
    {
        _pixel?.Dispose();
        _spriteBatch?.Dispose();
        
        LogFile.Write($"[MapEditorRenderer] Disposed");
    }
}
