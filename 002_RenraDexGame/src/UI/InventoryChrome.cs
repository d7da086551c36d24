/*
 * Draws the inventory panel's title cartouche and footer: Craft and Lock buttons, a wallet with
 * silver and CPs balances, and a hover tooltip showing the exact balance. It also owns four 64×64
 * icon textures, which it gets in one of two ways. In the first, Prepare decodes, premultiplies
 * and box-filters PNG bytes away from the render thread, InstallPrepared stores the result for a
 * GraphicsDevice, and the constructor uploads those pixels when its content root matches. In the
 * second, the constructor loads textures through the callback and filters them on the spot. Layout
 * rectangles are static offsets from the panel origin, so drawing and hit testing share them.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace RenraDex.Game.UI;

internal sealed class InventoryChrome : IDisposable
{
    public const int Width = 276;
    public const int Height = 476;
    private const int IconSize = 64;
    /// <summary>
    /// Order matters: index 0 to 3 are the craft, lock, silver and CPs slots that DrawFooter draws
    /// by position.
    /// </summary>
    private static readonly string[] IconNames = { "craft", "lock", "silver", "cps" };
    /// <summary>
    /// Holds at most one install per device, and an entry lives only as long as its device is
    /// reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<GraphicsDevice, InstalledIcons> PreparedByDevice = new();

    internal sealed record PreparedIcons(Color[][] Pixels);

    private sealed record InstalledIcons(string ContentRoot, PreparedIcons Icons);

    private readonly GraphicsDevice _device;
    private readonly Texture2D[] _icons;
    /// <summary>
    /// All rectangles are offsets from the panel's top-left (x, y); the title starts 14 px above y,
    /// so it overlaps the top edge.
    /// </summary>
    public static Rectangle Title(int x, int y) => new(x + 44, y - 14, 188, 32);
    public static Rectangle Craft(int x, int y) => new(x + 18, y + 384, 90, 32);
    public static Rectangle Lock(int x, int y) => new(x + 18, y + 420, 90, 32);
    public static Rectangle Wallet(int x, int y) => new(x + 116, y + 384, 142, 68);
    /// <summary>
    /// The CPs row sits 34 px below the silver row, inside the wallet's 1 px border, which is why
    /// the wallet separator at Y+34 falls between the two rows.
    /// </summary>
    public static Rectangle CurrencyRow(int x, int y, bool cps) => new(x + 117, y + 385 + (cps ? 34 : 0), 140, 32);
    public static Vector2 CurrencyAnchor(int x, int y, bool cps) { var r = CurrencyRow(x, y, cps); return new Vector2(r.X + 18, r.Center.Y); }

    public InventoryChrome(GraphicsDevice device, Func<string, Texture2D?> load, string? contentRoot = null)
    {
        _device = device;
        _icons = new Texture2D[4];
        try
        {
            // Roots are compared after normalization and without regard to case; a null root
            // always takes the load path.
            if (contentRoot is not null && PreparedByDevice.TryGetValue(device, out var installed)
                                        && string.Equals(installed.ContentRoot, NormalizeRoot(contentRoot),
                                            StringComparison.OrdinalIgnoreCase))
            {
                // Content-derived and device-independent: filtered once by PrepareAssetsAsync, now uploaded.
                for (int i = 0; i < _icons.Length; i++) _icons[i] = UploadIcon(installed.Icons.Pixels[i]);
            }
            else
            {
                // A null texture from the load callback leaves that slot null, and DrawIcon then
                // skips it.
                for (int i = 0; i < _icons.Length; i++)
                    _icons[i] = PrepareIcon(load("inventory-" + IconNames[i] + ".png"));
            }
        }
        catch
        {
            // Textures uploaded before the failure are released; slots not yet filled are still
            // null.
            foreach (var icon in _icons) icon?.Dispose();
            throw;
        }

        // Disposed with the device so no recreated-device path can leak these textures.
        _device.Disposing += OnDeviceDisposing;
    }

    private Texture2D? PrepareIcon(Texture2D? source)
    {
        if (source is null) return null;
        // The loaded source texture is disposed after reading, so this method takes ownership of
        // whatever the load callback returns.
        using var owned = source;
        var original = new Color[source.Width * source.Height];
        source.GetData(original);
        return UploadIcon(FilterIcon(original, source.Width, source.Height));
    }

    // Uploads an already resampled icon; used for the off-thread prepared path and PrepareIcon alike.
    private Texture2D? UploadIcon(Color[]? pixels)
    {
        if (pixels is null) return null;
        // Always 64×64, so the pixel array must hold exactly 4096 entries, which FilterIcon
        // produces.
        var texture = new Texture2D(_device, IconSize, IconSize);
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

    public static void DrawTitle(SpriteBatch sb, Texture2D pixel, FontSystem titleFonts, ThemePalette palette, int x, int y)
        => ProceduralUI.DrawCartouche(sb, pixel, Title(x, y), palette, "INVENTORY", titleFonts);

    public void DrawFooter(SpriteBatch sb, Texture2D pixel, FontSystem titleFonts, FontSystem bodyFonts,
        ThemePalette palette, int x, int y, long silver, uint cps, MouseState mouse)
    {
        var craft = Craft(x, y);
        var lockButton = Lock(x, y);
        DrawAction(sb, pixel, titleFonts, palette, craft, "Craft", mouse);
        DrawAction(sb, pixel, titleFonts, palette, lockButton, "Lock", mouse);
        var wallet = Wallet(x, y);
        // Wallet frame: GoldDeep border, a parchment fill inset by 1 px, a faint top highlight,
        // and a divider between the two rows.
        sb.Draw(pixel, wallet, palette.GoldDeep);
        sb.Draw(pixel, new Rectangle(wallet.X + 1, wallet.Y + 1, wallet.Width - 2, wallet.Height - 2), palette.ParchmentDark);
        sb.Draw(pixel, new Rectangle(wallet.X + 2, wallet.Y + 1, wallet.Width - 4, 1), palette.Gold * .45f);
        sb.Draw(pixel, new Rectangle(wallet.X + 10, wallet.Y + 34, wallet.Width - 20, 1), palette.GoldDeep * .6f);
        DrawBalance(sb, bodyFonts, CurrencyRow(x, y, false), "SILVER", silver, new Color(229, 237, 243));
        // The uint CPs value widens to long, so it uses the same formatting path as silver.
        DrawBalance(sb, bodyFonts, CurrencyRow(x, y, true), "CPs", cps, new Color(0x90, 0xdc, 0xff));
        // The caller must have begun the batch. It is restarted with LinearClamp so the 64 px
        // icons are smoothed when scaled to about 30 px, then left open with PointClamp on return.
        sb.End();
        sb.Begin(samplerState: SamplerState.LinearClamp);
        DrawIcon(sb, _icons[0], new Rectangle(craft.X + 3, craft.Y + 1, 30, 30));
        DrawIcon(sb, _icons[1], new Rectangle(lockButton.X + 3, lockButton.Y + 1, 30, 30));
        var silverRow = CurrencyRow(x, y, false);
        var cpsRow = CurrencyRow(x, y, true);
        DrawIcon(sb, _icons[2], new Rectangle(silverRow.X + 2, silverRow.Y + 1, 32, 30));
        DrawIcon(sb, _icons[3], new Rectangle(cpsRow.X + 4, cpsRow.Y + 2, 28, 28));
        sb.End();
        sb.Begin(samplerState: SamplerState.PointClamp);
        if (silverRow.Contains(mouse.Position) || cpsRow.Contains(mouse.Position))
        {
            // Exact balances are shown without growing the native frame.
            string exact = silverRow.Contains(mouse.Position) ? $"Silver: {silver:N0}" : $"CPs: {cps:N0}";
            var font = bodyFonts.GetFont(13);
            var size = font.MeasureString(exact);
            // The bubble's right edge lines up with the wallet's, clamped to stay in the viewport.
            // For example, with text 100 px wide and wallet.Right at 400, X = 284 and the bubble
            // spans 284 to 400.
            int tooltipX = Math.Clamp(wallet.Right - (int)size.X - 16, 0, Math.Max(0, _device.Viewport.Width - (int)size.X - 16));
            // The bubble is 24 px tall and sits 29 px above the wallet, leaving a 5 px gap.
            var bubble = new Rectangle(tooltipX, wallet.Y - 29, (int)size.X + 16, 24);
            sb.Draw(pixel, bubble, new Color(8, 11, 10));
            sb.Draw(pixel, new Rectangle(bubble.X, bubble.Bottom - 1, bubble.Width, 1), palette.GoldDeep);
            ProceduralUI.DrawTextSmooth(sb, font, exact, new Vector2(bubble.X + 8, bubble.Y + 4), palette.InkDark);
        }
    }

    private static void DrawAction(SpriteBatch sb, Texture2D pixel, FontSystem fonts, ThemePalette palette,
        Rectangle rect, string label, MouseState mouse)
    {
        bool hovered = rect.Contains(mouse.Position);
        // Pressed requires both hovering and a held left button; a press outside the rect draws as
        // Normal.
        var state = !hovered ? ProceduralUI.ButtonState.Normal : mouse.LeftButton == ButtonState.Pressed
            ? ProceduralUI.ButtonState.Pressed : ProceduralUI.ButtonState.Hovered;
        ProceduralUI.DrawButton(sb, pixel, rect, palette, state);
        // A dark band under the icon, 33 px wide, followed by a gold divider at +35.
        sb.Draw(pixel, new Rectangle(rect.X + 1, rect.Y + 2, 33, rect.Height - 4), Color.Black * .28f);
        sb.Draw(pixel, new Rectangle(rect.X + 35, rect.Y + 7, 1, rect.Height - 14), palette.GoldDeep * .7f);
        var size = fonts.GetFont(13).MeasureString(label);
        // The label is centred in the area right of the divider, which starts at X+36 and is
        // rect.Width-38 wide.
        ProceduralUI.DrawTextSmooth(sb, fonts.GetFont(13), label, new Vector2(rect.X + 36 + (rect.Width - 38 - size.X) / 2f, rect.Center.Y - size.Y / 2f),
            hovered ? new Color(255, 239, 198) : palette.InkDark);
    }

    /// <summary>
    /// Below one trillion, digits are grouped with the current culture's N0. From there up, the
    /// value is scaled to at most two decimals, e.g. 1_234_500_000_000 becomes 1.2345 and is shown
    /// as "1.23T". Negative amounts always take the N0 branch.
    /// </summary>
    internal static string AmountText(long amount) => amount >= 1_000_000_000_000L
        ? ((decimal)amount / 1_000_000_000_000M).ToString("0.##") + "T"
        : amount.ToString("N0");

    private static void DrawBalance(SpriteBatch sb, FontSystem fonts, Rectangle row, string label, long amount, Color color)
    {
        // The text band runs from past the icon (39 px) to 8 px before the row's right edge.
        int left = row.X + 39;
        int right = row.Right - 8;
        ProceduralUI.DrawTextSmooth(sb, fonts.GetFont(10), label, new Vector2(left, row.Y + 1), new Color(0xB3, 0xA9, 0x92));
        string text = AmountText(amount);
        int size = 14;
        while (size > 9 && fonts.GetFont(size).MeasureString(text).X > right - left) size--;
        var font = fonts.GetFont(size);
        var measured = font.MeasureString(text);
        // Only the digits carry the currency tint; the icon remains the semantic companion.
        ProceduralUI.DrawTextSmooth(sb, font, text, new Vector2(right - measured.X, row.Y + 13), color);
    }

    private static void DrawIcon(SpriteBatch sb, Texture2D? icon, Rectangle rect)
    {
        if (icon is not null) sb.Draw(icon, rect, Color.White);
    }

    /// <summary>
    /// Disposing the device also disposes the icons, and Dispose unsubscribes this handler.
    /// </summary>
    private void OnDeviceDisposing(object? sender, EventArgs e) => Dispose();

    public void Dispose()
    {
        _device.Disposing -= OnDeviceDisposing;
        foreach (var icon in _icons) icon?.Dispose();
    }

    /// <summary>
    /// Reads and resamples the four native icons off the render thread. Every raster is IO-bounded and checked before
    /// allocation; unreadable art becomes an empty slot, preserving loading with partial art. The result is immutable,
    /// content-derived and therefore device-independent — cancellation may stop before the next file.
    /// </summary>
    internal static PreparedIcons Prepare(Func<string, byte[]?> read, CancellationToken token)
    {
        // A slot stays null when its file is missing, unreadable or too large.
        var icons = new Color[IconNames.Length][];
        for (int i = 0; i < IconNames.Length; i++)
        {
            // Cancellation is checked before each file, after each read and before filtering, so
            // at most one decode runs after a cancel.
            token.ThrowIfCancellationRequested();
            string entry = "assets/ui/theme-default/icons/inventory-" + IconNames[i] + ".png";
            try
            {
                byte[]? bytes = read(entry);
                token.ThrowIfCancellationRequested();
                if (bytes is null) continue;
                // Identify reads only the header, so oversized art is rejected before decoding;
                // the limit is 16,777,216 pixels, i.e. 4096×4096.
                var info = Image.Identify(bytes);
                if (info.Width <= 0 || info.Height <= 0 || (long)info.Width * info.Height > 16_777_216L)
                    throw new InvalidDataException("Inventory icon exceeds the preparation limit.");
                using var image = Image.Load<Rgba32>(bytes);
                // The checked product throws on overflow, and the catch below turns that into an
                // empty slot.
                var pixels = new Rgba32[checked(image.Width * image.Height)];
                image.CopyPixelDataTo(pixels);
                var premultiplied = new Color[pixels.Length];
                for (int p = 0; p < premultiplied.Length; p++)
                {
                    var source = pixels[p];
                    float a = source.A / 255f;
                    // Colour is premultiplied by alpha with truncation: R=200 at A=128 gives
                    // 200×0.502 ≈ 100.
                    premultiplied[p] = new Color((byte)(source.R * a), (byte)(source.G * a), (byte)(source.B * a), source.A);
                }
                token.ThrowIfCancellationRequested();
                icons[i] = FilterIcon(premultiplied, image.Width, image.Height);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
        }
        // A final check keeps a cancelled run from returning a result that looks complete.
        token.ThrowIfCancellationRequested();
        return new PreparedIcons(icons);
    }

    // Device-keyed install of prepared icons (replaces a prior install by this key), recorded with its content root.
    internal static void InstallPrepared(GraphicsDevice device, string contentRoot, PreparedIcons icons)
    {
        // Remove first, because ConditionalWeakTable.Add throws when the key already exists.
        PreparedByDevice.Remove(device);
        PreparedByDevice.Add(device, new InstalledIcons(NormalizeRoot(contentRoot), icons));
    }

    /// <summary>
    /// Turns "content/" and "content" into the same absolute path, so the constructor's comparison
    /// matches.
    /// </summary>
    private static string NormalizeRoot(string contentRoot)
        => Path.GetFullPath(contentRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// The original array must hold width×height pixels in row-major order.
    /// </summary>
    private static Color[] FilterIcon(Color[] original, int width, int height)
    {
        // 128px art is binned to a matching 64px grid. Each texel averages every covered source pixel.
        var filtered = new Color[IconSize * IconSize];
        for (int y = 0; y < IconSize; y++)
        {
            for (int x = 0; x < IconSize; x++)
            {
                // Each output texel covers a source span. At width 128, x=5 gives startX=10 and
                // endX=12, so a 2×2 block is averaged. At width 32, x=5 gives 2 and max(3,3)=3, so
                // a single pixel is repeated.
                int startX = x * width / IconSize, endX = Math.Max(startX + 1, (x + 1) * width / IconSize);
                int startY = y * height / IconSize, endY = Math.Max(startY + 1, (y + 1) * height / IconSize);
                // Sums are kept in long so large source blocks cannot overflow.
                long r = 0, g = 0, b = 0, a = 0;
                for (int sy = startY; sy < endY; sy++)
                    for (int sx = startX; sx < endX; sx++)
                    {
                        var c = original[sy * width + sx];
                        r += c.R; g += c.G; b += c.B; a += c.A;
                    }
                int area = (endX - startX) * (endY - startY);
                // Integer division truncates the average toward zero.
                filtered[y * IconSize + x] = new Color((int)(r / area), (int)(g / area), (int)(b / area), (int)(a / area));
            }
        }
        return filtered;
    }
}
