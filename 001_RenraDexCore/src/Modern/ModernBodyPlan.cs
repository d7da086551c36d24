/*
 * Body regions from head to feet, plus equipment modes whose aliases all map to Skinned or Rigid.
 */
namespace RenraDex.Core.Modern;

public enum ModernBodyRegion
{
    Head,
    Neck,
    Torso,
    UpperArms,
    Forearms,
    Hands,
    Pelvis,
    Thighs,
    Calves,
    Feet
}

public enum ModernEquipmentMode
{
    Skinned,
    Rigid,
    SkinnedModel = Skinned,
    InBody = Skinned,
    Socketed = Rigid
}
