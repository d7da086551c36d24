/*
 * Loads text-format BMFont descriptors and their page texture, then draws and measures strings
 * glyph by glyph. BitmapFontManager keeps fonts under names chosen by the caller, logs load
 * failures instead of throwing, and treats an unknown name as draw nothing or measure zero.
 * BitmapFont.Load first reads the descriptor from chunked content when GameContentManager is
 * initialized and falls back to ContentFile. It then parses the common, page and char lines and
 * resolves the texture relative to the descriptor's directory by the same two routes. Only one
 * page texture is kept: a later page line overwrites the earlier file name.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using RenraDex.Core.Content;
using RenraDex.Game.Content;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;

namespace RenraDex.Game.Rendering;

public class BitmapFontManager : IDisposable
{
    private readonly Dictionary<string, BitmapFont> _fonts = new();
    private readonly GraphicsDevice _graphicsDevice;
    private bool _disposed;

    public BitmapFontManager(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
    }

    /// <summary>
    /// The first load for a name wins; later calls with that name are ignored even with a different
    /// path. A failed load adds no entry, so HasFont returns false and GetFont returns null.
    /// </summary>
    public void LoadFont(string name, string fntPath)
    {
        if (_fonts.ContainsKey(name))
        {
            LogFile.Write($"[BitmapFontManager] Font '{name}' already loaded, skipping");
            return;
        }

        try
        {
            var font = BitmapFont.Load(_graphicsDevice, fntPath);
            _fonts[name] = font;
            LogFile.Write($"[BitmapFontManager] Loaded font '{name}' from {fntPath}");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[BitmapFontManager] Failed to load font '{name}': {ex.Message}");
        }
    }

    public BitmapFont GetFont(string name)
    {
        _fonts.TryGetValue(name, out var font);
        return font;
    }

    public bool HasFont(string name) => _fonts.ContainsKey(name);

    /// <summary>
    /// The shadow is drawn first so the main text lands on top of it; the offset defaults to one
    /// pixel right and down.
    /// </summary>
    public void DrawText(SpriteBatch spriteBatch, string fontName, string text,
        Vector2 position, Color color, Color? shadowColor = null, Vector2? shadowOffset = null)
    {
        var font = GetFont(fontName);
        if (font == null)
            return;

        if (shadowColor.HasValue)
        {
            var offset = shadowOffset ?? new Vector2(1, 1);
            font.DrawText(spriteBatch, text, position + offset, shadowColor.Value);
        }

        font.DrawText(spriteBatch, text, position, color);
    }

    public Vector2 MeasureText(string fontName, string text)
    {
        var font = GetFont(fontName);
        return font?.MeasureString(text) ?? Vector2.Zero;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        foreach (var font in _fonts.Values)
        {
            font.Dispose();
        }
        _fonts.Clear();
    }
}

public class BitmapFont : IDisposable
{
    private readonly Texture2D _texture;
    /// <summary>
    /// Keyed by character code, so a char looks up its glyph directly.
    /// </summary>
    private readonly Dictionary<int, BitmapGlyph> _glyphs = new();
    private readonly int _lineHeight;
    private readonly int _baseLine;
    private bool _disposed;

    public int LineHeight => _lineHeight;
    public int BaseLine => _baseLine;

    private BitmapFont(Texture2D texture, Dictionary<int, BitmapGlyph> glyphs, int lineHeight, int baseLine)
    {
        _texture = texture;
        _glyphs = glyphs;
        _lineHeight = lineHeight;
        _baseLine = baseLine;
    }

    public static BitmapFont Load(GraphicsDevice graphicsDevice, string fntPath)
    {
        var glyphs = new Dictionary<int, BitmapGlyph>();
        // Fallback metrics used when the common line lacks lineHeight or base.
        int lineHeight = 16;
        int baseLine = 12;
        string? texturePath = null;

        // Try to read from loose files or chunks
        string[]? lines = null;
        string? candidateChunkPath = null;
        
        if (GameContentManager.IsInitialized)
        {
            // Normalize path for chunks
            if (!Path.IsPathRooted(fntPath))
            {
                // Relative paths get forward slashes for the chunk lookup; rooted paths are made
                // relative to the content root.
                candidateChunkPath = fntPath.Replace('\\', '/');
            }
            else
            {
                candidateChunkPath = GameContentManager.GetRelativePath(fntPath);
            }
            
            var content = GameContentManager.ReadText(candidateChunkPath);
            if (content != null)
            {
                lines = content.Split('\n');
                LogFile.Write($"[BitmapFont] Loaded .fnt from chunks: {candidateChunkPath}");
            }
        }

        if (lines == null)
        {
            // Native file read through ContentFile
            var resolvePath = fntPath;
            // Relative paths are resolved against ContentRoot when content is initialized,
            // otherwise used as given.
            if (!Path.IsPathRooted(fntPath) && GameContentManager.IsInitialized)
            {
                resolvePath = Path.Combine(GameContentManager.ContentRoot, fntPath);
            }
            
            if (!RenraDex.Core.Content.ContentFile.Exists(resolvePath))
                throw new FileNotFoundException($"Bitmap font file not found: {resolvePath}");
            lines = RenraDex.Core.Content.ContentFile.ReadAllLines(resolvePath);
        }

        // Texture file names in the page line are resolved against this directory, taken from the
        // chunk path when one was built.
        string fntDir = Path.GetDirectoryName(candidateChunkPath ?? fntPath) ?? "";

        foreach (var lineStr in lines)
        {
            var line = lineStr.Trim();
            if (string.IsNullOrEmpty(line))
                continue;

            if (line.StartsWith("common "))
            {
                var dict = ParseLine(line);
                if (dict.TryGetValue("lineHeight", out var lh) && int.TryParse(lh, out var lhInt))
                    lineHeight = lhInt;
                if (dict.TryGetValue("base", out var b) && int.TryParse(b, out var baseInt))
                    baseLine = baseInt;
            }
            else if (line.StartsWith("page "))
            {
                var dict = ParseLine(line);
                if (dict.TryGetValue("file", out var file))
                    texturePath = file.Trim('"');
            }
            else if (line.StartsWith("char "))
            {
                var dict = ParseLine(line);
                if (dict.TryGetValue("id", out var idStr) && int.TryParse(idStr, out var id))
                {
                    // Any missing or non-numeric field becomes 0, so a malformed char line still
                    // yields a glyph.
                    var glyph = new BitmapGlyph
                    {
                        Id = id,
                        X = dict.TryGetValue("x", out var x) && int.TryParse(x, out var xInt) ? xInt : 0,
                        Y = dict.TryGetValue("y", out var y) && int.TryParse(y, out var yInt) ? yInt : 0,
                        Width = dict.TryGetValue("width", out var w) && int.TryParse(w, out var wInt) ? wInt : 0,
                        Height = dict.TryGetValue("height", out var h) && int.TryParse(h, out var hInt) ? hInt : 0,
                        XOffset = dict.TryGetValue("xoffset", out var xo) && int.TryParse(xo, out var xoInt) ? xoInt : 0,
                        YOffset = dict.TryGetValue("yoffset", out var yo) && int.TryParse(yo, out var yoInt) ? yoInt : 0,
                        XAdvance = dict.TryGetValue("xadvance", out var xa) && int.TryParse(xa, out var xaInt) ? xaInt : 0
                    };
                    // A repeated id overwrites the earlier glyph.
                    glyphs[glyph.Id] = glyph;
                }
            }
        }

        if (string.IsNullOrEmpty(texturePath))
            throw new InvalidDataException("No texture file specified in .fnt file");

        // Load texture
        Texture2D texture = null;
        if (GameContentManager.IsInitialized && candidateChunkPath != null)
        {
            // For example, "fonts/ui.fnt" with file ui_0.png gives "fonts/ui_0.png"; backslashes
            // from Path.Combine are turned into forward slashes.
            var chunkTexPath = Path.Combine(Path.GetDirectoryName(candidateChunkPath) ?? "", texturePath).Replace('\\', '/');
            LogFile.Write($"[BitmapFont] Looking for texture at: {chunkTexPath}");
            var stream = GameContentManager.OpenFile(chunkTexPath);
            if (stream != null)
            {
                try 
                {
                    texture = Texture2D.FromStream(graphicsDevice, stream);
                    LogFile.Write($"[BitmapFont] Loaded texture from chunks: {chunkTexPath} (Size={texture.Width}x{texture.Height}, Format={texture.Format})");
                }
                finally 
                { 
                    stream.Dispose(); 
                }
            }
            else 
            {
                LogFile.Write($"[BitmapFont] Texture not found in chunks: {chunkTexPath}");
            }
        }
        
        // Runs when content is not initialized or the chunk lookup found nothing; a missing file
        // here throws out of Load.
        if (texture == null)
        {
            var texFullPath = Path.Combine(fntDir, texturePath);
            if (!Path.IsPathRooted(texFullPath) && GameContentManager.IsInitialized)
                texFullPath = Path.Combine(GameContentManager.ContentRoot, texFullPath);
            using var fs = RenraDex.Core.Content.ContentFile.OpenRead(texFullPath);
            texture = Texture2D.FromStream(graphicsDevice, fs);
        }

        LogFile.Write($"[BitmapFont] Created font with {glyphs.Count} glyphs, lineHeight={lineHeight}, baseLine={baseLine}");
        return new BitmapFont(texture, glyphs, lineHeight, baseLine);
    }

    private static Dictionary<string, string> ParseLine(string line)
    {
        // Parse key=value pairs from BMFont format (handles quoted strings and = with spaces)
        var dict = new Dictionary<string, string>();
        // Captures a word key, then the value after optional spaces and an optional quote, up to
        // the next quote or whitespace; "id=65 x=2" gives id 65 and x 2.
        var matches = Regex.Matches(line, @"(\w+)=\s*""?([^""\s]+)""?");
        
        foreach (Match match in matches)
        {
            if (match.Success && match.Groups.Count >= 3)
            {
                var key = match.Groups[1].Value;
                var value = match.Groups[2].Value;
                dict[key] = value;
            }
        }
        
        return dict;
    }

    /// <summary>
    /// Draws left to right on one line; offsets move only where a glyph is drawn, while XAdvance
    /// moves the pen, and characters with no glyph are skipped.
    /// </summary>
    public void DrawText(SpriteBatch spriteBatch, string text, Vector2 position, Color color)
    {
        float x = position.X;
        float y = position.Y;

        foreach (char c in text)
        {
            if (!_glyphs.TryGetValue(c, out var glyph))
            {
                if (c == ' ' && _glyphs.TryGetValue(' ', out var space))
                    x += space.XAdvance;
                continue;
            }

            var sourceRect = new Rectangle(glyph.X, glyph.Y, glyph.Width, glyph.Height);
            var destPos = new Vector2(x + glyph.XOffset, y + glyph.YOffset);

            spriteBatch.Draw(_texture, destPos, sourceRect, color);

            x += glyph.XAdvance;
        }
    }

    /// <summary>
    /// Width is the sum of advances, and height is the largest Height plus YOffset, at least
    /// LineHeight. For example, advances 9 and 8 give width 17, and a tallest glyph of 12 plus 3
    /// against a LineHeight of 16 gives height 16.
    /// </summary>
    public Vector2 MeasureString(string text)
    {
        float width = 0;
        float height = 0;

        foreach (char c in text)
        {
            if (!_glyphs.TryGetValue(c, out var glyph))
            {
                if (c == ' ' && _glyphs.TryGetValue(' ', out var space))
                    width += space.XAdvance;
                continue;
            }

            width += glyph.XAdvance;
            height = Math.Max(height, glyph.Height + glyph.YOffset);
        }

        return new Vector2(width, Math.Max(height, _lineHeight));
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag makes a second Dispose a no-op, so the texture is released once.
        _disposed = true;
        _texture?.Dispose();
    }
}
