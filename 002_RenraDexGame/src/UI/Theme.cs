/*
 * Loads a UI theme from a directory in two phases: file and CPU work first, then work on the
 * graphics device. Theme.Prepare reads theme.json, loads the fonts, generates the noise and stain
 * pixels, prepares the curtain and icon data and reads the panel shader bytes, checking the
 * cancellation token between stages, and returns a PreparedTheme. ThemeLoadOperation.TryComplete
 * is then polled, and each call does one GPU step until the final call builds the Theme.
 * LoadFromDirectory runs Prepare on the calling thread and spins on TryComplete, while BeginLoad
 * runs Prepare on a cancellable background task. Once Result is set, the fonts, textures and
 * shader content are freed by a GraphicsDevice.Disposing handler; before that, disposing the
 * operation frees them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RenraDex.Game.Content;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;

namespace RenraDex.Game.UI;

/// <summary>
/// An immutable bundle of colours, fonts and optional GPU resources, built only by
/// ThemeLoadOperation once every load step has finished.
/// </summary>
public class Theme
{
    public string Name { get; init; } = "default";
    public required ThemePalette Palette { get; init; }
    public required ThemeFonts Fonts { get; init; }
    public Effect? PanelEffect { get; init; }
    public Texture2D? NoiseTexture { get; init; }
    public Texture2D? StainTexture { get; init; }

    /// <summary>
    /// Runs Prepare on the caller's thread, so a missing theme.json or a bad font throws before the
    /// operation exists. The loop then polls TryComplete, which does one step per call: with N icon
    /// values it takes 4 + N + 2 calls, so 12 icons take 18 calls.
    /// </summary>
    public static Theme LoadFromDirectory(GraphicsDevice gd, ContentManager content, string directoryPath)
    {
        using var operation = new ThemeLoadOperation(
            gd,
            content,
            Task.FromResult(Prepare(directoryPath, CancellationToken.None)));
        while (!operation.TryComplete(out Theme? theme))
        {
        }

        // The loop exits only after TryComplete has set Result, so Result is non-null here. The
        // using disposal that follows cancels nothing and returns early because Result is set, so
        // the theme's resources survive.
        return operation.Result!;
    }

    // ---------------------------------------------------------------
    // 1024x1024 grain noise bitmap.
    // Generated at load — no file on disk required.
    // ---------------------------------------------------------------

    private static Color[] GenerateNoisePixels(int w, int h)
    {
        // The fixed seed makes the grain texture come out the same on every load.
        var rng = new Random(0xC8A04A);
        var pixels = new Color[w * h];
        for (int i = 0; i < pixels.Length; i++)
        {
            // Brightness falls in 80..139 and alpha in 50..129, and green and blue run 5 and 15
            // lower. The channels are premultiplied by alpha. For example, brightness 100 with
            // alpha 102 gives (40, 38, 34, 102).
            int brightness = 80 + rng.Next(60);
            int rT = brightness;
            int gT = brightness - 5;
            int bT = Math.Max(0, brightness - 15);
            int alpha = 50 + rng.Next(80);
            pixels[i] = new Color(
                (byte)(rT * alpha / 255),
                (byte)(gT * alpha / 255),
                (byte)(bT * alpha / 255),
                (byte)alpha);
        }
        return pixels;
    }

    // Stain layer: a low-amplitude, low-frequency blot field that gathers
    // the parchment into a few soft irregular pale territories. Blotches
    // only ever lift brightness over the shader's neutral base, never
    // subtract.
    private static Color[] GenerateStainPixels(int w, int h)
    {
        var pixels = new Color[w * h];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = Color.Transparent;

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Two octaves of smoothed value noise: one broad blot
                // field, one slightly tighter to give the blots an
                // irregular ragged edge instead of a flat disc.
                float broad = SmoothNoise(x * 0.020f, y * 0.020f, 9054232);
                // The broad field varies over cells about 50 pixels wide (1/0.020), and the edge
                // field over cells about 17 pixels wide (1/0.060).
                float edge  = SmoothNoise(x * 0.060f, y * 0.060f, 0xC8A04A);
                float blot  = broad * 0.7f + edge * 0.3f;

                // Threshold to few, soft, irregular territories so most of
                // the surface stays clean.
                float stain = Math.Max(0f, blot - 0.55f) / 0.30f;
                // Blot values at or below 0.55 give no stain, and values from 0.85 up saturate to
                // 1. For example, blot 0.70 gives (0.15 / 0.30) = 0.5, which becomes alpha 45.
                stain = Math.Min(1f, stain);

                // Lift-only tint: a faint warmer parchment over the base,
                // alpha-scaled so near-zero stain stays exactly neutral.
                int alpha = (int)(stain * 90f);
                // Edge lies in [0,1], so the tint spans red 18..26, green 16..22 and blue 10..14
                // before premultiplying. With alpha 45 and edge 0.5, red becomes 22 * 45 / 255 =
                // 3, so the lift stays very faint.
                int tint = 18 + (int)(edge * 8f);
                int tintG = 16 + (int)(edge * 6f);
                int tintB = 10 + (int)(edge * 4f);
                pixels[y * w + x] = new Color(
                    (byte)(tint * alpha / 255),
                    (byte)(tintG * alpha / 255),
                    (byte)(tintB * alpha / 255),
                    (byte)alpha);
            }
        }

        return pixels;
    }

    // Deterministic per-integer-cell hash → [0,1). No System.Random state:
    // the same (x,y) always yields the same value, which is what makes the
    // value noise below regenerate identically.
    private static float CellHash(int x, int y, int seed)
    {
        // The multiplications overflow on purpose, and unchecked keeps them wrapping even if the
        // project enables overflow checking.
        unchecked
        {
            int h = (x * 374761393) + (y * 668265263) + (seed * 1274126177);
            h = (h ^ (h >> 13)) * 1274126177;
            h = h ^ (h >> 16);
            // Masking off the sign bit leaves a non-negative 31-bit value, which is then scaled by
            // int.MaxValue.
            return (h & 0x7fffffff) / 2147483647f;
        }
    }

    // Smooth 2D value noise: bilinear interpolation across integer cells
    // with a smoothstep fade, so near-neighbour samples never jump. This
    // is what the low-frequency stain field above is built from.
    private static float SmoothNoise(float x, float y, int seed)
    {
        // Floor, rather than a cast, keeps negative coordinates in the correct cell, because a
        // cast truncates toward zero.
        int x0 = (int)Math.Floor(x);
        int y0 = (int)Math.Floor(y);
        float tx = x - x0;
        float ty = y - y0;

        float a = CellHash(x0, y0, seed);
        float b = CellHash(x0 + 1, y0, seed);
        float c = CellHash(x0, y0 + 1, seed);
        float d = CellHash(x0 + 1, y0 + 1, seed);

        // The smoothstep 3t² − 2t³ has zero slope at the cell edges, so no creases appear. For
        // example, t = 0.25 becomes 0.156 and t = 0.5 stays 0.5.
        tx = tx * tx * (3 - 2 * tx);
        ty = ty * ty * (3 - 2 * ty);
        float ab = a + (b - a) * tx;
        float cd = c + (d - c) * tx;
        return ab + (cd - ab) * ty;
    }

    /// <summary>
    /// Each ThemePalette property is looked up in the JSON dictionary under its exact property
    /// name. A key that is missing or malformed keeps the value from a fresh ThemePalette, so a
    /// partial palette in theme.json still yields a full theme.
    /// </summary>
    private static ThemePalette BuildPalette(Dictionary<string, string> palette)
    {
        Color Parse(string key, Color fallback)
        {
            if (!palette.TryGetValue(key, out var s)) return fallback;
            return ParseHex(s, fallback);
        }

        var d = new ThemePalette();
        return new ThemePalette
        {
            RedLacquer = Parse(nameof(d.RedLacquer), d.RedLacquer),
            RedLacquerHi = Parse(nameof(d.RedLacquerHi), d.RedLacquerHi),
            RedLacquerLo = Parse(nameof(d.RedLacquerLo), d.RedLacquerLo),
            Gold = Parse(nameof(d.Gold), d.Gold),
            GoldDeep = Parse(nameof(d.GoldDeep), d.GoldDeep),
            Parchment = Parse(nameof(d.Parchment), d.Parchment),
            ParchmentDark = Parse(nameof(d.ParchmentDark), d.ParchmentDark),
            InkDark = Parse(nameof(d.InkDark), d.InkDark),
            InkSeal = Parse(nameof(d.InkSeal), d.InkSeal),
            Highlight = Parse(nameof(d.Highlight), d.Highlight),
        };
    }

    /// <summary>
    /// Accepts only the seven-character "#RRGGBB" form, in upper or lower case, and the result is
    /// always fully opaque. For example, "#DCA650" gives (220, 166, 80). Short forms, forms with
    /// alpha, or a missing '#' return the fallback.
    /// </summary>
    private static Color ParseHex(string hex, Color fallback)
    {
        if (string.IsNullOrEmpty(hex) || hex[0] != '#' || hex.Length != 7) return fallback;
        if (!byte.TryParse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r)) return fallback;
        if (!byte.TryParse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g)) return fallback;
        if (!byte.TryParse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b)) return fallback;
        return new Color(r, g, b);
    }

    /// <summary>
    /// The title font is loaded first. If loading the body font throws, the title system is
    /// disposed before rethrowing so it is not left orphaned.
    /// </summary>
    private static ThemeFonts BuildFonts(ThemeJsonFonts spec, string themeDir)
    {
        var titleSystem = LoadFontSystem(spec.Title, themeDir);
        try
        {
            var bodySystem = LoadFontSystem(spec.Body, themeDir);
            return new ThemeFonts { TitleFontSystem = titleSystem, BodyFontSystem = bodySystem };
        }
        catch
        {
            titleSystem.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the first candidate whose read yields non-empty bytes. A null or empty read moves on
    /// to the next path, but bytes that FontSystem rejects throw instead of falling through. If no
    /// path yields bytes, it returns a FontSystem with no fonts added, so a missing font does not
    /// fail the theme load.
    /// </summary>
    private static FontSystem LoadFontSystem(string fontName, string themeDir)
    {
        // Probe order: theme dir → app base dir → Content/Fonts/ → shared Fonts/.
        string[] probed = new[]
        {
            Path.Combine(themeDir, fontName),
            Path.Combine(AppContext.BaseDirectory, fontName),
            Path.Combine(AppContext.BaseDirectory, "Content", "Fonts", Path.GetFileName(fontName)),
            Path.GetFullPath(Path.Combine(themeDir, "..", "..", "..", "Fonts", Path.GetFileName(fontName))),
        };

        // The last two candidates use only the file name, so any subdirectory in fontName is
        // dropped for them. The fourth candidate climbs three levels above the theme directory.
        foreach (string path in probed)
        {
            byte[]? bytes = GameContentManager.IsInitialized
                ? GameContentManager.ReadWithProviderLifetime(() => Core.Content.ContentFile.ReadAllBytes(path))
                : Core.Content.ContentFile.ReadAllBytes(path);
            if (bytes is { Length: > 0 })
            {
                var system = new FontSystem();
                try
                {
                    system.AddFont(bytes);
                    return system;
                }
                catch
                {
                    system.Dispose();
                    throw;
                }
            }
        }

        // Fall back to an empty system.
        return new FontSystem();
    }

    /// <summary>
    /// Passing the token to Task.Run means Prepare never starts if cancellation comes first. The
    /// token source is handed to the operation, whose Dispose cancels it and disposes it.
    /// </summary>
    internal static ThemeLoadOperation BeginLoad(GraphicsDevice device, ContentManager content, string directory)
    {
        var cancellation = new CancellationTokenSource();
        return new ThemeLoadOperation(
            device,
            content,
            Task.Run(() => Prepare(directory, cancellation.Token), cancellation.Token),
            cancellation);
    }

    /// <summary>
    /// Touches no GraphicsDevice, so it can run on a pool thread. A theme.json that deserializes to
    /// null throws InvalidDataException. The fonts are created first, so the catch disposes them
    /// after any later failure or cancellation.
    /// </summary>
    private static PreparedTheme Prepare(string directory, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string json = Path.Combine(directory, "theme.json");
        var parsed = JsonConvert.DeserializeObject<ThemeJson>(File.ReadAllText(json))
            ?? throw new InvalidDataException($"Failed to parse theme.json at {json}");
        ThemeFonts? fonts = null;
        try
        {
            fonts = BuildFonts(parsed.Fonts, directory);
            token.ThrowIfCancellationRequested();
            var noise = GenerateNoisePixels(1024, 1024);
            token.ThrowIfCancellationRequested();
            var stains = GenerateStainPixels(1024, 1024);
            token.ThrowIfCancellationRequested();
            CurtainWindowStyle.PreparedPixels curtain = CurtainWindowStyle.PreparePixels();
            token.ThrowIfCancellationRequested();
            Dictionary<UiIcon, Color[]> icons = UiIcons.PrepareMasters(Path.Combine(directory, "icons"), token);
            byte[]? panelShaderBytes = null;
            if (GameContentManager.IsInitialized)
            {
                // The read goes through the game content manager with a size argument of 32 MiB.
                panelShaderBytes = GameContentManager.ReadFileForBackground("Shaders/ProceduralPanel.xnb", 32 * 1024 * 1024);
            }
            else
            {
                // Without the content manager, the shader is looked for three directories above
                // the theme directory. If it is absent, PanelShader stays null and the theme gets
                // no PanelEffect.
                string panelShaderPath = Path.GetFullPath(Path.Combine(directory, "../../..", "Shaders/ProceduralPanel.xnb"));
                if (File.Exists(panelShaderPath))
                    panelShaderBytes = File.ReadAllBytes(panelShaderPath);
            }
            token.ThrowIfCancellationRequested();
            // From here the fonts belong to the PreparedTheme, and ThemeLoadOperation is
            // responsible for disposing them.
            return new(parsed.Name, BuildPalette(parsed.Palette), fonts, noise, stains, curtain, directory, icons, panelShaderBytes);
        }
        catch
        {
            fonts?.TitleFontSystem.Dispose();
            fonts?.BodyFontSystem.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Carries the CPU-side results from Prepare to TryComplete, which uploads them or installs
    /// them on the device.
    /// </summary>
    internal sealed record PreparedTheme(
        string Name,
        ThemePalette Palette,
        ThemeFonts Fonts,
        Color[] Noise,
        Color[] Stains,
        CurtainWindowStyle.PreparedPixels Curtain,
        string Directory,
        Dictionary<UiIcon, Color[]> Icons,
        byte[]? PanelShader);
}

internal sealed class ThemeLoadOperation : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly ContentManager _content;
    private readonly Task<Theme.PreparedTheme> _preparation;
    private readonly CancellationTokenSource? _cancellation;
    private Theme.PreparedTheme? _prepared;
    private Texture2D? _noise;
    private Texture2D? _stains;
    private MemoryEffectContent? _effectContent;
    private Effect? _effect;
    /// <summary>
    /// Step map: 0 uploads noise, 1 uploads stains, 2 installs the curtain, 3 installs the icon
    /// masters, 4..4+N−1 preload one icon each, 4+N loads the shader, and the next step builds the
    /// Theme.
    /// </summary>
    private int _step;
    private bool _disposed;

    public Theme? Result { get; private set; }

    internal ThemeLoadOperation(
        GraphicsDevice device,
        ContentManager content,
        Task<Theme.PreparedTheme> preparation,
        CancellationTokenSource? cancellation = null)
    {
        _device = device;
        _content = content;
        _preparation = preparation;
        _cancellation = cancellation;
    }

    /// <summary>
    /// Result is checked before _disposed, so a finished operation keeps returning its theme even
    /// after Dispose. While preparation is running it returns false without doing any work. Any
    /// failure, including one rethrown from Prepare by GetResult, disposes the operation and
    /// rethrows, and later calls then throw ObjectDisposedException.
    /// </summary>
    internal bool TryComplete(out Theme? theme)
    {
        theme = Result;
        if (Result is not null)
            return true;
        if (_disposed)
            throw new ObjectDisposedException(nameof(ThemeLoadOperation));
        if (!_preparation.IsCompleted)
            return false;
        try
        {
            _prepared ??= _preparation.GetAwaiter().GetResult();
            if (_step == 0)
                _noise = Upload(1024, 1024, _prepared.Noise);
            else if (_step == 1)
                _stains = Upload(1024, 1024, _prepared.Stains);
            else if (_step == 2)
                CurtainWindowStyle.Install(_device, _prepared.Curtain);
            else if (_step == 3)
                UiIcons.InstallMasters(_device, _prepared.Directory, _prepared.Icons);
            else if (_step < 4 + Icons.Length)
                UiIcons.Preload(_device, Icons[_step - 4]);
            else if (_step == 4 + Icons.Length)
            {
                if (_prepared.PanelShader != null)
                {
                    // MemoryEffectContent serves the shader bytes for any asset name, so the
                    // standard XNB reader loads the effect from memory. A ContentLoadException
                    // leaves _effect null and the theme has no panel effect, while other
                    // exceptions reach the outer catch.
                    _effectContent = new MemoryEffectContent(_content.ServiceProvider, _prepared.PanelShader);
                    try
                    {
                        _effect = _effectContent.Load<Effect>("Shaders/ProceduralPanel");
                    }
                    catch (ContentLoadException)
                    {
                        _effectContent.Dispose();
                        _effectContent = null;
                    }
                }
            }
            else
            {
                var completed = new Theme
                {
                    Name = _prepared.Name,
                    Palette = _prepared.Palette,
                    Fonts = _prepared.Fonts,
                    NoiseTexture = _noise,
                    StainTexture = _stains,
                    PanelEffect = _effect,
                };
                theme = completed;
                Result = completed;
                // These are copied into locals so the handler captures the resources themselves
                // rather than the operation. From this point the resources live until the device
                // is disposed, and disposing the operation no longer frees them.
                var noise = _noise;
                var stains = _stains;
                var effects = _effectContent;
                var fonts = _prepared.Fonts;
                _device.Disposing += (_, _) =>
                {
                    noise?.Dispose();
                    stains?.Dispose();
                    effects?.Dispose();
                    fonts.TitleFontSystem.Dispose();
                    fonts.BodyFontSystem.Dispose();
                };
                return true;
            }
            _step++;
            return false;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// If SetData throws, the new texture is disposed before rethrowing.
    /// </summary>
    private Texture2D Upload(int width, int height, Color[] pixels)
    {
        var texture = new Texture2D(_device, width, height);
        try
        {
            texture.SetData(pixels);
            return texture;
        }
        catch
        {
            texture.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Calling this more than once does nothing after the first call. It first cancels any
    /// background Prepare. After success it returns early, because the Disposing handler owns the
    /// resources by then.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        if (Result is not null) return;
        _noise?.Dispose();
        _stains?.Dispose();
        _effectContent?.Dispose();
        if (_prepared is not null)
            DisposeFonts(_prepared);
        else
        {
            // Preparation may still be running, so the fonts are disposed when it finishes. On
            // failure, reading Exception marks it observed, which keeps it from surfacing as an
            // unobserved task exception.
            _ = _preparation.ContinueWith(
                task =>
                {
                    if (task.IsCompletedSuccessfully)
                        DisposeFonts(task.Result);
                    else
                        _ = task.Exception;
                },
                TaskScheduler.Default);
        }
    }

    private static void DisposeFonts(Theme.PreparedTheme prepared)
    {
        prepared.Fonts.TitleFontSystem.Dispose();
        prepared.Fonts.BodyFontSystem.Dispose();
    }

    /// <summary>
    /// Holds every UiIcon value. Its length sets how many preload steps TryComplete runs.
    /// </summary>
    private static readonly UiIcon[] Icons = Enum.GetValues<UiIcon>();

    /// <summary>
    /// Each OpenStream call returns a new read-only stream over the same bytes, whatever asset name
    /// is asked for.
    /// </summary>
    private sealed class MemoryEffectContent(IServiceProvider services, byte[] bytes) : ContentManager(services)
    {
        protected override Stream OpenStream(string assetName) => new MemoryStream(bytes, writable: false);
    }
}

/// <summary>
/// Both systems are disposed by ThemeLoadOperation or by the device Disposing handler. Either one
/// may hold no font if no probe path yielded bytes.
/// </summary>
public class ThemeFonts
{
    // FontStashSharp's DynamicSpriteFont owns its own glyph atlas, so we
    // keep a FontSystem per family rather than per GraphicsDevice.
    public required FontSystem TitleFontSystem { get; init; }
    public required FontSystem BodyFontSystem { get; init; }

    public DynamicSpriteFont Title(int size) => TitleFontSystem.GetFont(size);
    public DynamicSpriteFont Body(int size) => BodyFontSystem.GetFont(size);
}

/// <summary>
/// The shape of theme.json as read by Newtonsoft.Json. Omitted properties keep these defaults, and
/// Palette maps ThemePalette property names to "#RRGGBB" strings.
/// </summary>
public class ThemeJson
{
    public string Name { get; set; } = "default";
    public Dictionary<string, string> Palette { get; set; } = new();
    public ThemeJsonFonts Fonts { get; set; } = new();
}

public class ThemeJsonFonts
{
    /// <summary>
    /// A font name is resolved through the probe paths in LoadFontSystem, starting with the theme
    /// directory.
    /// </summary>
    public string Title { get; set; } = "OpenSans-Regular.ttf";
    public string Body { get; set; } = "OpenSans-Regular.ttf";
}

/// <summary>
/// These defaults apply to any colour that theme.json omits or gives in a form other than
/// "#RRGGBB".
/// </summary>
public class ThemePalette
{
    public Color RedLacquer { get; init; } = new(38, 33, 24);
    public Color RedLacquerHi { get; init; } = new(59, 50, 35);
    public Color RedLacquerLo { get; init; } = new(16, 18, 16);
    public Color Gold { get; init; } = new(220, 166, 80);
    public Color GoldDeep { get; init; } = new(112, 79, 34);
    public Color Parchment { get; init; } = new(21, 25, 23);
    public Color ParchmentDark { get; init; } = new(10, 13, 11);
    public Color InkDark { get; init; } = new(250, 245, 230);
    public Color InkSeal { get; init; } = new(160, 32, 24);
    public Color Highlight { get; init; } = new(80, 64, 40);
}
