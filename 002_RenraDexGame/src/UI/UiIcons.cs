using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.UI;

/// <summary>
/// The UI icon set shipped with the theme. One 128px master is decoded per icon,
/// box-filtered to each size the first time that size is needed, and all copies
/// are kept per graphics device and the directory the theme loads from.
/// Also routes a panel's descriptive title to an icon.
/// </summary>
public static partial class UiIcons
{
    /// <summary>
    /// Keyed weakly by device, so a collected device also releases its library.
    /// </summary>
    private static readonly ConditionalWeakTable<GraphicsDevice, Library> Libraries = new();

    private sealed class Library
    {
        internal const int MasterSize = 128;

        private readonly GraphicsDevice _device;
        private readonly Dictionary<UiIcon, Color[]> _masters = new();
        private readonly Dictionary<(UiIcon Icon, int Size), Texture2D> _textures = new();
        private Task<Dictionary<UiIcon, Color[]>> _pendingMasters;
        private bool _mastersReady;
        private bool _disposed;

        public string Directory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Content", "assets", "ui", "theme-default", "icons");

        public Library(GraphicsDevice device)
        {
            _device = device;
            // Once the device goes away, every cached texture is released, and later Install and
            // Get calls become no-ops.
            device.Disposing += (_, _) =>
            {
                _disposed = true;
                foreach (var owned in _textures.Values)
                    owned.Dispose();
            };
        }

        /// <summary>
        /// Installs decoded icon masters. When the directory changes, every size
        /// already resampled from the previous masters is dropped.
        /// </summary>
        internal void Install(string directory, Dictionary<UiIcon, Color[]> masters)
        {
            if (_disposed)
                return;

            // A directory change may invalidate every size already resampled.
            if (!string.Equals(Directory, directory, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var owned in _textures.Values)
                    owned.Dispose();
                _textures.Clear();
            }

            Directory = directory;
            _masters.Clear();
            foreach (var (icon, pixels) in masters)
                _masters.Add(icon, pixels);
            _pendingMasters = null;
            _mastersReady = true;
        }

        public Texture2D Get(UiIcon icon, int size)
        {
            if (_disposed)
                return null;
            if (_textures.TryGetValue((icon, size), out var existing))
                return existing;

            if (!_mastersReady)
            {
                // Decode off the main thread so a theme switch cannot stall the UI.
                // Until it lands the caller draws nothing and asks again next frame.
                if (_pendingMasters == null)
                {
                    var directory = Directory;
                    // The directory is copied first so a Directory change during decoding cannot
                    // alter which folder this task reads.
                    _pendingMasters = Task.Run(() => PrepareMasters(directory, CancellationToken.None));
                }
                if (!_pendingMasters.IsCompleted)
                    return null;
                // Installing a result calls Install, and a changed directory there disposes every
                // previously resampled size.
                if (_pendingMasters.IsCompletedSuccessfully)
                    Install(Directory, _pendingMasters.Result);
                else
                {
                    // Reading Exception marks the fault as observed. An empty set is then
                    // installed, so decoding is not retried and every icon returns null.
                    _ = _pendingMasters.Exception; // icons are decoration; bad files must not kill the UI
                    Install(Directory, new Dictionary<UiIcon, Color[]>());
                }
            }

            _masters.TryGetValue(icon, out var pixels);
            if (pixels == null)
                return null; // a half-copied or locally edited theme may not carry every glyph

            // Every drawn size gets its own copy instead of one bitmap resampled for all of them.
            var texture = new Texture2D(_device, size, size);
            try
            {
                // On failure the new texture is disposed before rethrowing, so no un-cached
                // texture is left behind.
                texture.SetData(Filter(pixels, MasterSize, MasterSize, size));
            }
            catch
            {
                texture.Dispose();
                throw;
            }
            _textures[(icon, size)] = texture;
            return texture;
        }

        /// <summary>
        /// Fills each output pixel with the average of the rectangle of source
        /// pixels it covers.
        /// </summary>
        internal static Color[] Filter(Color[] source, int width, int height, int size)
        {
            var destination = new Color[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var left = x * width / size;
                    // Math.Max keeps each span at least one source pixel wide when size exceeds
                    // width, so area is never zero. Example: with width 128 and size 24, x=0
                    // covers columns 0 to 4, giving a 5-pixel span.
                    var right = Math.Max(left + 1, (x + 1) * width / size);
                    var top = y * height / size;
                    var bottom = Math.Max(top + 1, (y + 1) * height / size);
                    long r = 0, g = 0, b = 0, a = 0;
                    for (var sy = top; sy < bottom; sy++)
                    {
                        for (var sx = left; sx < right; sx++)
                        {
                            var pixel = source[sy * width + sx];
                            r += pixel.R;
                            g += pixel.G;
                            b += pixel.B;
                            a += pixel.A;
                        }
                    }

                    var area = (right - left) * (bottom - top);
                    // The sums are held as long so a large block cannot overflow. Each channel is
                    // the truncated mean, so it stays within 0 to 255.
                    destination[y * size + x] = new Color((int)(r / area), (int)(g / area), (int)(b / area), (int)(a / area));
                }
            }
            return destination;
        }
    }

    /// <summary>
    /// Decodes every icon of the theme and preloads the 24px size of each, so the
    /// first frame of a panel does not stall decoding glyphs. Other sizes build on
    /// first <see cref="Draw"/>; a missing icon simply stays un-drawn.
    /// </summary>
    public static void Initialize(GraphicsDevice device, string themeDirectory)
    {
        // Decoding here is synchronous, unlike the background decode in Get, so startup blocks
        // until every master is read.
        InstallMasters(device, themeDirectory, PrepareMasters(Path.Combine(themeDirectory, "icons"), CancellationToken.None));

        foreach (var icon in Enum.GetValues<UiIcon>())
            Preload(device, icon);
    }

    /// <summary>
    /// Installs decoded masters for the theme's icon directory on the device's library.
    /// </summary>
    internal static void InstallMasters(GraphicsDevice device, string directory, Dictionary<UiIcon, Color[]> masters)
    {
        // The "icons" segment is added here as well, so pass the theme directory and not the icons
        // folder. Initialize already joins "icons" once, which means its masters are installed
        // under themeDirectory/icons/icons.
        Libraries.GetValue(device, d => new Library(d)).Install(Path.Combine(directory, "icons"), masters);
    }

    /// <summary>
    /// Builds the 24px texture of one icon ahead of its first draw.
    /// </summary>
    internal static void Preload(GraphicsDevice device, UiIcon icon) => Libraries.GetValue(device, d => new Library(d)).Get(icon, 24);

    /// <summary>
    /// True when the theme can supply this icon. Forces the build on first ask.
    /// </summary>
    public static bool IsAvailable(GraphicsDevice device, UiIcon icon) => Libraries.GetValue(device, d => new Library(d)).Get(icon, 24) != null;

    public static void Draw(SpriteBatch sb, UiIcon icon, Rectangle dest, Color? tint = null)
    {
        if (dest.Width <= 0 || dest.Height <= 0)
            return;

        var side = Math.Min(dest.Width, dest.Height);
        var library = Libraries.GetValue(sb.GraphicsDevice, d => new Library(d));
        // Sizes are clamped to 8 to 64 px, so a 200px slot uses the 64px copy stretched up.
        // Keeping the range small also limits how many sizes end up cached.
        var texture = library.Get(icon, Math.Clamp(side, Library.MasterSize / 16, Library.MasterSize / 2));
        if (texture == null)
            return;

        // The icon is centered as a square of the shorter side, so non-square slots keep the
        // glyph's aspect. The texture may differ from side and gets scaled to fit.
        sb.Draw(texture, new Rectangle(dest.Center.X - side / 2, dest.Center.Y - side / 2, side, side), tint ?? Color.White);
    }

    /// <summary>
    /// Title → icon. Approximate by design - the server never sends an icon key.
    /// Inventory titles and the plain inventory tab names get no icon.
    /// </summary>
    public static UiIcon? ForTitle(string title)
    {
        // A null title throws here.
        var t = title.ToUpperInvariant();
        // Exclusions run first, so a title such as "Locked Inventory" gets no icon rather than
        // Lock.
        if (t.Contains("INVENTORY") || t is "BASIC" or "ACCESSORIES" or "SECURED")
            return null;
        // UNLOCK is tested before LOCK because every unlock title also contains LOCK. The order of
        // the other checks likewise decides which icon wins when a title matches several.
        if (t.Contains("UNLOCK"))
            return UiIcon.Unlock;
        if (t.Contains("LOCK"))
            return UiIcon.Lock;
        if (t.Contains("CRAFT") || t.Contains("FORGE"))
            return UiIcon.Craft;
        if (t.Contains("COOK") || t.Contains("SURVIV"))
            return UiIcon.Cooking;
        if (t.Contains("COMPOSE"))
            return UiIcon.Compose;
        if (t.Contains("WAREHOUSE") || t.Contains("MATERIAL"))
            return UiIcon.Storage;
        if (t.Contains("TRADE") || t.Contains("VENDOR") || t.Contains("STALL") || t.Contains("SHOP") || t.Contains("MERCHANT"))
            return UiIcon.Trade;
        if (t.Contains("QUEST") || t.Contains("RECIPE") || t.Contains("JOURNAL"))
            return UiIcon.Quests;
        if (t.Contains("REWARD") || t.Contains("STREAK") || t.Contains("LEADER") || t.Contains("ACHIEV") || t.Contains("OBTAINED"))
            return UiIcon.Rewards;
        if (t.Contains("LOCAT") || t.Contains("SEARCH"))
            return UiIcon.Search;
        if (t.Contains("OPTION") || t.Contains("SETTING") || t.Contains("BONE") || t.Contains("EDITOR") || t.Contains("DEBUG") || t.Contains("COMMAND"))
            return UiIcon.Settings;
        if (t.Contains("APPEAR") || t.Contains("FACE"))
            return UiIcon.Appearance;
        if (t.Contains("STATUS") || t.Contains("EQUIP") || t.Contains("WEAPON") || t.Contains("INSPECT"))
            return UiIcon.Character;
        if (t.Contains("SKILL") || t.Contains("ANIM") || t.Contains("EFFECT"))
            return UiIcon.Skills;
        if (t.Contains("REPORT") || t.Contains("LOG"))
            return UiIcon.Report;
        if (t.Contains("CHAT") || t.Contains("MESSAGE") || t.Contains("CONFIRM"))
            return UiIcon.Chat;
        if (t.Contains("SILVER") || t.Contains("AMOUNT"))
            return UiIcon.Silver;
        return null;
    }
}
