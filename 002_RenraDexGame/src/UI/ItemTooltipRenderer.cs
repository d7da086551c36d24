/*
 * Builds and draws the hover tooltip of an item. DrawTooltip gets its text lines from BuildLines
 * and measures them with a 16 px title font and a 13 px body font to size the box. It then clamps
 * the box inside the screen and draws, in order, the background, a border in the quality colour,
 * an optional icon and the lines. The lines use the same spacing the measuring used. BuildLines
 * reads the item's type through ItemTypeLoader and adds a line only for each field that has a
 * value, so the box grows with the item.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Models.Items;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.UI;

/// <summary>
/// The item tooltip every item window shows: name in its quality colour, type, requirements,
/// stats, durability, sockets and price, in a box kept inside the screen.
/// </summary>
public static class ItemTooltipRenderer
{
    /// <summary>
    /// Padding is the gap on each side of the box and between icon and text. MinWidth keeps short
    /// tooltips at 180 px or wider.
    /// </summary>
    private const int Padding = 8;
    private const int IconSize = 40;
    private const int MinWidth = 180;

    /// <summary>Colour of an item's name for its quality tier.</summary>
    public static Color GetQualityColor(ItemQuality quality) => quality switch
    {
        >= ItemQuality.Epic => new Color(255, 120, 40),
        ItemQuality.Super => new Color(255, 200, 50),
        ItemQuality.Elite => new Color(200, 100, 255),
        ItemQuality.Unique => new Color(100, 180, 255),
        ItemQuality.Refined => new Color(80, 220, 120),
        _ => new Color(225, 225, 225),
    };

    /// <summary>
    /// Draws the tooltip of item near position. overridePrice replaces the item type's price
    /// (shop and stall prices), shown with priceCurrencyName ("Gold" when none is given).
    /// </summary>
    public static void DrawTooltip(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem, GameItem? item,
        Vector2 position, int screenWidth, int screenHeight, ItemIconLoader? iconLoader,
        QualityEffectLoader? qualityEffectLoader = null, uint? overridePrice = null, string? priceCurrencyName = null)
    {
        // A null item or font system draws nothing.
        if (item == null || fontSystem == null) return;
        var lines = BuildLines(item, overridePrice, priceCurrencyName);
        var titleFont = fontSystem.GetFont(16);
        var font = fontSystem.GetFont(13);

        // The icon counts only when the loader returns a Texture2D. With an icon, text starts at 8
        // + 40 + 8 = 56 px; without one, it starts at 8 px.
        var icon = iconLoader?.GetIcon(item.ItemID, (int)item.Color) as Texture2D;
        int textLeft = Padding + (icon != null ? IconSize + Padding : 0);
        float width = MinWidth, height = Padding;
        // This loop measures with the same fonts and the same 2 px line gap as the drawing loop
        // below, so the box fits the drawn text.
        for (int i = 0; i < lines.Count; i++)
        {
            var size = (i == 0 ? titleFont : font).MeasureString(lines[i].Text);
            width = Math.Max(width, textLeft + size.X + Padding);
            height += size.Y + 2;
        }
        // This adds bottom padding. With an icon, the box is at least 40 + 16 = 56 px tall, so the
        // icon fits even under a single line of text.
        height = Math.Max(height + Padding, icon != null ? IconSize + Padding * 2 : 0);

        // The box opens right-down of the cursor and is pushed back inside the screen.
        int w = (int)width, h = (int)height;
        // Math.Max(0, …) keeps the clamp's upper bound valid when the box is wider or taller than
        // the screen, and the box then sits at the edge. For example, a 200 px box at x 700 on an
        // 800 px screen moves to x 600.
        int x = (int)Math.Clamp(position.X, 0, Math.Max(0, screenWidth - w));
        int y = (int)Math.Clamp(position.Y, 0, Math.Max(0, screenHeight - h));
        var box = new Rectangle(x, y, w, h);

        spriteBatch.Draw(pixel, box, new Color(12, 10, 8) * 0.92f);
        var border = GetQualityColor(item.GetEffectQuality()) * 0.8f;
        spriteBatch.Draw(pixel, new Rectangle(box.X, box.Y, box.Width, 1), border);
        spriteBatch.Draw(pixel, new Rectangle(box.X, box.Bottom - 1, box.Width, 1), border);
        spriteBatch.Draw(pixel, new Rectangle(box.X, box.Y, 1, box.Height), border);
        spriteBatch.Draw(pixel, new Rectangle(box.Right - 1, box.Y, 1, box.Height), border);

        if (icon != null)
        {
            var iconRect = new Rectangle(x + Padding, y + Padding, IconSize, IconSize);
            // The dark backing is drawn first, then the quality effect, then the icon on top, so
            // the icon stays visible over the effect.
            spriteBatch.Draw(pixel, iconRect, new Color(30, 26, 20));
            qualityEffectLoader?.DrawEffect(spriteBatch, item.GetEffectQuality(), iconRect);
            spriteBatch.Draw(icon, iconRect, Color.White);
        }

        float ty = y + Padding;
        for (int i = 0; i < lines.Count; i++)
        {
            var lineFont = i == 0 ? titleFont : font;
            lineFont.DrawText(spriteBatch, lines[i].Text, new Vector2(x + textLeft, ty), lines[i].Color);
            ty += lineFont.MeasureString(lines[i].Text).Y + 2;
        }
    }

    /// <summary>Lines of the tooltip, the name first.</summary>
    internal static List<(string Text, Color Color)> BuildLines(GameItem item, uint? overridePrice, string? priceCurrencyName)
    {
        var type = ItemTypeLoader.GetItemType(item.ItemID);
        var quality = item.GetEffectQuality();
        // An empty or missing display name falls back to the item id. A plus level is appended
        // after the name, e.g. "Item 5 (+3)".
        var name = type?.DisplayName is { Length: > 0 } n ? n : $"Item {item.ItemID}";
        if (item.Plus > 0) name += $" (+{item.Plus})";
        var lines = new List<(string, Color)> { (name, GetQualityColor(quality)) };
        var info = new Color(200, 190, 160);
        var stat = new Color(150, 220, 150);

        if (type != null)
        {
            // Equipment shows its quality and slot. Other items show their type text, but only
            // when it is not empty.
            if (type.IsEquipment) lines.Add(($"{quality}  ·  {type.EquipmentSlot}", info));
            else if (type.TypeString.Length > 0) lines.Add((type.TypeString, info));
            if (type.RequiredLevel > 0) lines.Add(($"Required level: {type.RequiredLevel}", info));
            if (type.PhysicalAttackMax > 0) lines.Add(($"Attack: {type.PhysicalAttackMin} - {type.PhysicalAttackMax}", stat));
            if (type.MagicAttackMax > 0) lines.Add(($"Magic attack: {type.MagicAttackMin} - {type.MagicAttackMax}", stat));
            if (type.PhysicalDefense > 0) lines.Add(($"Defense: {type.PhysicalDefense}", stat));
            if (type.MagicDefense > 0) lines.Add(($"Magic defense: {type.MagicDefense}", stat));
            if (type.Dodge > 0) lines.Add(($"Dodge: {type.Dodge}", stat));
            if (type.HP > 0) lines.Add(($"HP: +{type.HP}", stat));
            if (type.MP > 0) lines.Add(($"MP: +{type.MP}", stat));
        }
        if (item.MaxDurability > 0) lines.Add(($"Durability: {item.Durability}/{item.MaxDurability}", info));
        if (item.StackSize > 1) lines.Add(($"Amount: {item.StackSize}", info));
        // A socket line appears only when the slot's value is neither GemType.None nor zero.
        if (item.SocketOne != GemType.None && (int)item.SocketOne != 0) lines.Add(($"Socket: {item.SocketOne}", stat));
        if (item.SocketTwo != GemType.None && (int)item.SocketTwo != 0) lines.Add(($"Socket: {item.SocketTwo}", stat));
        if (item.Bless > 0) lines.Add(($"Bless: -{item.Bless}%", stat));
        if (item.Enchant > 0) lines.Add(($"Enchant: +{item.Enchant} HP", stat));
        if (item.Bound) lines.Add(("Bound", new Color(230, 120, 120)));
        // A given overridePrice wins even when it is 0, and a price of 0 hides the price line.
        // Without an override, the type's price is used, and with no type there is no price.
        uint price = overridePrice ?? type?.Price ?? 0;
        if (price > 0) lines.Add(($"Price: {price:N0} {priceCurrencyName ?? "Gold"}", new Color(255, 215, 0)));
        // The description is always the last line and appears only when it is not empty.
        if (type?.FormattedDescription is { Length: > 0 } description) lines.Add((description, info));
        return lines;
    }
}
