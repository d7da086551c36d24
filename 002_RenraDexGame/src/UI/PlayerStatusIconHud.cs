/*
 * Shows the local player's active status icons in the main viewport and reports which icon is
 * under the pointer. Each frame, Update should run before Draw, and Draw before HitTest. Update
 * asks PlayerStatusIcons which statuses are active and fetches each texture from the shared icon
 * provider. Draw places the usable textures with PlayerStatusIcons.Layout and records their
 * bounds, and HitTest searches those bounds. Because Update also empties the drawn bounds, HitTest
 * returns null until the next Draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Icons;

namespace RenraDex.Game.UI;

/// <summary>Main-viewport HUD renderer for the local player's status icons.</summary>
public sealed class PlayerStatusIconHud
{
    /// <summary>
    /// One texture request is built per definition and keyed by definition key, so lookups from
    /// _active always hit. ToDictionary throws if two definitions share a key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IconTextureRequest> Requests =
        PlayerStatusIcons.Definitions.ToDictionary(d => d.Key, d =>
        {
            // The path list is created once per definition, so the resolver returns the same
            // single-path list every time and ignores its argument.
            IReadOnlyList<string> paths = [d.TexturePath];
            return new IconTextureRequest(
                $"player-status:{d.TexturePath}",
                fallback: false,
                resolve: _ => paths);
        });

    private readonly List<string> _active = new(PlayerStatusIcons.Definitions.Count);
    private readonly List<(string Key, Texture2D Texture)> _visible =
        new(PlayerStatusIcons.Definitions.Count);
    private readonly List<(string Key, Rectangle Bounds)> _drawn =
        new(PlayerStatusIcons.Definitions.Count);
    private readonly HashSet<string> _invalidLogged = new(StringComparer.Ordinal);

    /// <summary>Number of active icons, including ones whose assets are still loading.</summary>
    public int ActiveCount => _active.Count;

    /// <summary>Number of loaded icons available for drawing.</summary>
    public int VisibleCount => _visible.Count;

    /// <summary>Snapshot active icons and resolve their textures.</summary>
    public void Update(Player? player, bool connected)
    {
        // When disconnected, Collect receives null and leaves _active empty, which hides every
        // icon.
        PlayerStatusIcons.Collect(connected ? player : null, _active);
        _visible.Clear();
        _drawn.Clear();
        IIconTextureProvider? provider = IconTextureServices.Provider;
        // With no provider, _active still counts the icons but none become visible.
        if (provider is null) return;
        foreach (string key in _active)
        {
            // A missing, non-Texture2D or disposed result is skipped for this frame, so an icon
            // still loading is counted in ActiveCount but not in VisibleCount.
            if (provider.GetOrRequest(Requests[key]) is not Texture2D texture ||
                texture.IsDisposed) continue;
            // Only 128x128 textures are accepted; Layout then draws them scaled to 32x32.
            if (texture.Width != 128 || texture.Height != 128)
            {
                // HashSet.Add returns false for a key already logged, so each bad asset is logged
                // once until Clear resets the set.
                if (_invalidLogged.Add(key))
                    LogFile.Write($"[StatusIcons] Expected a 128x128 PNG: {Requests[key].Key}");
                continue;
            }
            _visible.Add((key, texture));
        }
    }

    public void Draw(SpriteBatch spriteBatch, int availableWidth, int availableHeight,
        Point origin)
    {
        _drawn.Clear();
        int index = 0;
        // Layout can yield fewer positions than there are visible icons when space is short. The
        // index walks _visible in order, so icons beyond the last position are dropped from the
        // end.
        foreach ((int x, int y, int size) in PlayerStatusIcons.Layout(
                     availableWidth, availableHeight, origin.X, origin.Y, _visible.Count))
        {
            (string key, Texture2D texture) = _visible[index++];
            // A texture disposed since Update is skipped but keeps its slot, leaving a gap rather
            // than shifting later icons.
            if (texture.IsDisposed) continue;
            var bounds = new Rectangle(x, y, size, size);
            spriteBatch.Draw(texture, bounds, Color.White);
            _drawn.Add((key, bounds));
        }
    }

    /// <summary>Returns the icon key under the supplied viewport pointer, if any.</summary>
    public string? HitTest(Point pointer)
    {
        // Bounds are checked in draw order, and the first rectangle containing the pointer wins.
        foreach (var icon in _drawn)
            if (icon.Bounds.Contains(pointer)) return icon.Key;
        return null;
    }

    public void Clear()
    {
        _active.Clear();
        _visible.Clear();
        _drawn.Clear();
        _invalidLogged.Clear();
    }
}
