namespace RenraDex.Core.Modern;

/// <summary>Appearance slots with modern-specific rules (values are the gameplay equip positions).</summary>
public enum ModernEquipmentSlot : byte
{
    Weapon = 4,
    Shield = 5,
    /// <summary>
    /// Ammunition has no equip position of its own (it is worn in Shield), so this value lies past
    /// the twelve appearance slots.
    /// </summary>
    Arrow = 13
}

/// <summary>Bow ammunition is drawn only beside a bow the body animates.</summary>
public static class ModernBowAmmunitionPolicy
{
    public const uint BowFamily = 500;

    /// <summary>True when the weapon slot holds a bow (family 500) and the body supports that family.</summary>
    public static bool HasSupportedBow(ModernAppearanceSnapshot appearance, ModernPlayerBody body)
        => body.WeaponFamilies.Contains(BowFamily)
            && appearance.Items.Any(i => i.Slot == (byte)ModernEquipmentSlot.Weapon && i.ItemId / 1000 == BowFamily);
}
