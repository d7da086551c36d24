/*
 * Decides whether the bow string and nocked arrow are drawn. The answer is normally yes. It
 * becomes no only when the bow item is visible in weapon slot 5, is also among the resolved
 * equipment, and the catalog entry for it matches the given asset id and revision. In that case
 * they are drawn only while an attack is in progress with a positive timer.
 */
using RenraDex.Core.Modern;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>Pure bow-string/nocked-arrow visibility policy shared by the renderer and its contract tests.</summary>
public static class ModernBowAmmunitionPresentation
{
    private const int WeaponSlot = 5;
    private const uint BowItemId = 1050000u;

    public static bool ShouldDraw(string assetId, string revision, ModernAppearanceSnapshot visible,
        ModernPlayerVisualResolution selected, ModernEquipmentCatalog catalog, bool attacking, float attackTimer)
    {
        bool visiblePair = false, resolvedPair = false;
        for (int index = 0; index < visible.Items.Count; index++)
            if (visible.Items[index].Slot == WeaponSlot && visible.Items[index].ItemId == BowItemId)
                { visiblePair = true; break; }
        if (!visiblePair) return true;
        for (int index = 0; index < selected.EquipmentItems.Count; index++)
            if (selected.EquipmentItems[index].ItemId == BowItemId) { resolvedPair = true; break; }
        if (!resolvedPair) return true;
        ModernEquipmentCatalogEntry? entry = catalog.Find(BowItemId);
        // A missing catalog entry, or one for another asset or revision, falls back to drawing.
        if (entry is null || entry.AssetId != assetId || entry.Revision != revision) return true;
        return attacking && attackTimer > 0f;
    }
}
