using Microsoft.Xna.Framework;
using RenraDex.Core.Modern;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>
/// Where a drawn weapon sits this frame: a bow held in battle or while attacking stays on its
/// authored hand socket; in its ordinary pose it is slung across the back at the upper spine.
/// Every other weapon always keeps its authored socket.
/// </summary>
public static class ModernWeaponAttachmentPresentation
{
    private const int BowSlot = 4;
    private const uint BowFamily = 500;
    private const string BackJoint = "spine_05";

    public static void Configure(ModernEquipmentRigidGroup group, SkeletonAnimator animator, ModernAppearanceSnapshot appearance,
        ModernPlayerVisualResolution resolution, ModernEquipmentCatalog catalog, bool ordinaryBows)
    {
        group.ResetPresentationAttachment();
        if (!ordinaryBows || !IsBow(group, appearance, catalog)) return;
        int spine = animator.Skeleton.Bones.FindIndex(bone => bone.Name == BackJoint);
        if (spine < 0) return;
        // Slung across the back: the fit keeps the authored size, turned a quarter about the
        // spine so the bow lies diagonally behind the shoulders.
        group.SetPresentationAttachment(spine, group.FitTransform * Matrix.CreateRotationZ(MathHelper.PiOver4) *
            Matrix.CreateTranslation(0f, 0f, -0.12f));
    }

    /// <summary>True when the group belongs to the catalog entry of the bow in the appearance's bow slot.</summary>
    private static bool IsBow(ModernEquipmentRigidGroup group, ModernAppearanceSnapshot appearance, ModernEquipmentCatalog catalog)
    {
        foreach (var item in appearance.Items)
        {
            if (item.Slot != BowSlot || item.ItemId / 1000 != BowFamily) continue;
            var entry = catalog.Find(item.ItemId);
            if (entry is not null && entry.AssetId == group.PackageAssetId && entry.Revision == group.PackageRevision) return true;
        }
        return false;
    }
}
