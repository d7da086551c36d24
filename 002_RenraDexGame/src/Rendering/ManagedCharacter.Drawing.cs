using RenraDex.Game.UI;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering;

public partial class ManagedCharacter
{
    /// <summary>Body animator, null until the body model is loaded.</summary>
    internal SkeletonAnimator Animator => _animator;

    /// <summary>
    /// Draws shadow, body, hair and equipment at the base world transform. A ghost tint draws
    /// translucent with no weapon glow. False while no body model is ready.
    /// </summary>
    internal bool Draw(SkinnedModelRenderer renderer, ShadowSystem shadows, WeaponGlowSystem glowSystem,
        Matrix world, Color? ghostTint = null, float alpha = 1f)
    {
        if (!HasModel) return false;
        if (shadows is { Enabled: true } && PerformanceSettings.EnableShadows)
        {
            shadows.BeginShadowPass(renderer.View, renderer.Projection, true);
            try { shadows.DrawSkinnedModelShadow(_bodyModel, world, _animator); }
            finally { shadows.EndShadowPass(); }
        }
        bool blend = ghostTint.HasValue || alpha < 0.999f;
        renderer.DrawSkinnedModel(_bodyModel, world, _animator, _bodyTexture, ghostTint, blend, null, alpha);
        if (_hairModel != null)
            renderer.DrawModel(_hairModel, GetHairAttachmentTransform(world), _hairTexture, false, ghostTint, blend, null, alpha);
        DrawEquipment(renderer, world, ghostTint.HasValue ? null : glowSystem, ghostTint);
        return true;
    }
}
