namespace RenraDex.Game.Rendering;

/// <summary>
/// Display-only companion grammar.  Explicit special animations keep the legacy
/// fallback, but modern companions use their neutral clip as a normal transient
/// action so a furniture/loading 3D body cannot hide a newly selected 2D sprite.
/// </summary>
public static class Companion3DPolicy
{
    public static bool IsModernCompanionMesh(int meshId) =>
        meshId is 50010 or 50020 or 50030 or 50040;

    /// <summary>
    /// Die and Attack are dropped to null, so those actions fall back to the default handling.
    /// </summary>
    public static CompanionAnim? NormalizeExplicitAction(CompanionAnim? action) =>
        action is CompanionAnim.Die or CompanionAnim.Attack ? null : action;

    /// <summary>
    /// Always false, which means an explicit action never suppresses live 3D drawing.
    /// </summary>
    public static bool ShouldBlockLive3DForExplicitAction(CompanionAnim? action) => false;

    /// <summary>
    /// A placeholder is drawn only for a candidate that has no live 3D drawn in the same frame.
    /// </summary>
    public static bool ShouldDrawPlaceholder(bool isCandidate, bool liveDrawn) =>
        isCandidate && !liveDrawn;
}
