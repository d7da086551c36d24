using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FontStashSharp;
using RenraDex.Core;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Renders the "+N" upgrade badge from the client's bitmap glyphs
    /// (<c>Interface/Numbers/AddPic.dds</c> for the "+" glyph and <c>Interface/Numbers/0.dds</c>…<c>9.dds</c> for
    /// the digits), loaded once by <see cref="Configure"/>. Nothing is drawn when the "+" bitmap is missing.
    /// </summary>
    public static class ItemPlusBadgeRenderer
    {
        /// <summary>Offset from the slot's bottom-right corner.</summary>
        private const int InsetBottom = 0;
        private const int InsetRight = 0;
        /// <summary>Fraction of the "+" glyph's width that the first digit overlaps it by.</summary>
        private const float PlusToDigitOverlapFraction = 0.5f;
        private const int InterDigitGap = 0;
        private static Texture2D? _plusTex;
        private static readonly Texture2D?[] _digitTex = new Texture2D?[10];

        /// <summary>Load the "Numbers" textures, from MPK3 first (<see cref="GameContentManager"/>)
        /// with a <c>Content/</c> fallback.</summary>
        public static void Configure(GraphicsDevice graphicsDevice, string contentRootPath)
        {
            TextureLoader loader = new TextureLoader(graphicsDevice);
            _plusTex = LoadSprite(loader, contentRootPath, "AddPic");
            for (int d = 0; d <= 9; d++)
                _digitTex[d] = LoadSprite(loader, contentRootPath, d.ToString());
            if (_plusTex == null)
                LogFile.Write("[ItemPlusBadgeRenderer] WARNING: AddPic.dds failed to load; +N badges will not draw.");
        }

        /// <summary>Draws the "+N" badge anchored to <paramref name="slotRect"/>'s bottom-right
        /// corner, right-aligned to the full badge width. No-op when <paramref name="plus"/> is 0
        /// or the "+" texture is unavailable.</summary>
        public static void Draw(SpriteBatch sb, Rectangle slotRect, byte plus)
        {
            // Without the "+" glyph the badge is skipped entirely, even when digit textures
            // loaded.
            if (plus == 0 || _plusTex == null) return;
            string digits = plus.ToString();

            // The first digit overlaps the "+" glyph by a fraction of its width.
            int overlapShift = -(int)Math.Round(_plusTex.Width * PlusToDigitOverlapFraction);
            // Width is measured before drawing so the badge can be right-aligned to the slot's
            // corner.
            int totalW = _plusTex.Width + overlapShift;
            for (int i = 0; i < digits.Length; i++)
            {
                // A byte's ToString gives only ASCII digits, so d always indexes 0 to 9.
                int d = digits[i] - '0';
                Texture2D? dt = _digitTex[d];
                // Missing digit textures add no width, matching the draw loop that skips them, so
                // alignment stays consistent.
                if (dt != null) { totalW += dt.Width; if (i < digits.Length - 1) totalW += InterDigitGap; }
            }

            // With a 12 px "+" and two 8 px digits, totalW is 12 - 6 + 16 = 22, so the badge
            // starts 22 px left of the right edge.
            int x = slotRect.Right - totalW;
            // Each glyph is drawn upward from this edge, so glyphs of different heights share a
            // baseline.
            int y = slotRect.Bottom;

            // '+' glyph, bottom-aligned to the slot's bottom edge.
            sb.Draw(_plusTex, new Vector2(x, y - _plusTex.Height), Color.White);

            int dx = x + _plusTex.Width + overlapShift;
            for (int i = 0; i < digits.Length; i++)
            {
                int d = digits[i] - '0';
                Texture2D? dt = _digitTex[d];
                if (dt != null)
                {
                    sb.Draw(dt, new Vector2(dx, y - dt.Height), Color.White);
                    dx += dt.Width;
                    if (i < digits.Length - 1) dx += InterDigitGap;
                }
            }
        }

        /// <summary>Compatibility overload kept so callers passing fallback-font arguments still compile;
        /// <paramref name="fallback"/> and <paramref name="fontSize"/> are ignored (badge is bitmap-only).</summary>
        public static void Draw(SpriteBatch sb, Rectangle slotRect, byte plus, FontSystem? fallback, int fontSize = 0)
            => Draw(sb, slotRect, plus);

        // MPK3-first texture load with a Content/ fallback.
        // `name` is bare ("AddPic", "0".."9"); the Numbers bitmaps are .dds on disk.
        private static Texture2D? LoadSprite(TextureLoader loader, string contentRootPath, string name)
        {
            string logicalPath = "Interface/Numbers/" + name + ".dds";
            Texture2D? t = null;
            // The packed content is tried only once the content manager is set up; otherwise the
            // loose file is used directly.
            if (GameContentManager.IsInitialized)
                t = loader.LoadTextureFromContent(logicalPath, false);
            if (t == null)
            {
                var loose = Path.Combine(contentRootPath, "Interface", "Numbers", name + ".dds");
                if (RenraDex.Core.Content.ContentFile.Exists(loose)) t = loader.LoadTexture(loose, false);
            }
            // Converted to premultiplied alpha to match how the sprite batch blends, so glyph
            // edges draw without dark fringes.
            if (t != null) t = loader.EnsurePremultiplied(t, true);
            else LogFile.Write($"[ItemPlusBadgeRenderer] Failed to load {logicalPath}: {loader.LastError}");
            return t;
        }
    }
}
