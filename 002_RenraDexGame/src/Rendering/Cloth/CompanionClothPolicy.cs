/*
 * Decides cloth simulation by translating companion cloth settings into the shared
 * secondary-motion policy.
 */
using RenraDex.Core.Modern;

namespace RenraDex.Game.Rendering.Cloth;

public static class CompanionClothPolicy
{
    /// <summary>
    /// Automatic maps to LiveCloth, PreBaked to PreBaked, any other mode to Off.
    /// </summary>
    public static bool ShouldSimulate(CompanionClothMode mode,bool isCompanion,uint masterUid,uint localUid)
        => ModernSecondaryMotionPolicy.ShouldSimulate(
            mode==CompanionClothMode.Automatic?ModernMotionMode.LiveCloth:
            mode==CompanionClothMode.PreBaked?ModernMotionMode.PreBaked:ModernMotionMode.Off,
            isCompanion?ModernMotionSubject.Companion:ModernMotionSubject.Master,
            0,masterUid,localUid);
}
