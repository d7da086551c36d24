/*
 * Keeps the per-frame vertex poses of one cloth collision surface and refits its TriangleSurface
 * from them. UpdatePose skins CurrentPose for the frame. Each sub-step fills StepPose, refits
 * Surface from AcceptedPose and StepPose, and CommitStep copies StepPose into AcceptedPose.
 * CommitFrame keeps CurrentPose as the start of the next frame's interpolation, and the reset
 * methods reseed this history from the current or bind pose.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

internal sealed class LiveClothSurfaceState
{
    /// <summary>
    /// Created on first use and then reused. It is refitted with CurrentPose for both poses, apart
    /// from the simulation Surface.
    /// </summary>
    private TriangleSurface _presentationSurface;
    internal PaidSurfaceAsset Definition { get; }
    internal TriangleSurface Surface { get; }
    internal Vector3[] CurrentPose { get; }
    internal Vector3[] StepPose { get; }
    internal Vector3[] AcceptedPose { get; }
    private readonly Vector3[] _previousFrame;
    internal TriangleSurface PreparePresentation()
    {
        _presentationSurface ??= Definition.CreateSurface();
        _presentationSurface.Refit(CurrentPose, CurrentPose); return _presentationSurface;
    }

    internal LiveClothSurfaceState(PaidSurfaceAsset definition)
    {
        Definition = definition;
        Surface = definition.CreateSurface();
        CurrentPose = new Vector3[definition.VertexCount];
        StepPose = new Vector3[definition.VertexCount];
        AcceptedPose = new Vector3[definition.VertexCount];
        _previousFrame = new Vector3[definition.VertexCount];
    }
    internal void UpdatePose(ReadOnlySpan<Matrix> palette, Matrix world) =>
        Definition.Evaluate(palette, world, CurrentPose);
    internal void ResetToCurrent()
    {
        CurrentPose.CopyTo(AcceptedPose, 0);
        CurrentPose.CopyTo(StepPose, 0);
        CurrentPose.CopyTo(_previousFrame, 0);
        Surface.Refit(AcceptedPose, AcceptedPose);
    }
    internal void ResetToBind(Matrix world)
    {
        // Places the reference positions in world space without skinning. _previousFrame and
        // CurrentPose are left unchanged.
        for (int v = 0; v < AcceptedPose.Length; v++)
            AcceptedPose[v] = Vector3.Transform(Definition.ReferencePositions[v], world);
        AcceptedPose.CopyTo(StepPose, 0);
        Surface.Refit(AcceptedPose, AcceptedPose);
    }
    internal void PrepareStep(float fraction)
    {
        // Example: previous x = 0, current x = 4 and fraction 0.25 give step x = 1. A fraction of
        // 1 reproduces CurrentPose.
        for (int v = 0; v < StepPose.Length; v++)
            StepPose[v] = Vector3.Lerp(_previousFrame[v], CurrentPose[v], fraction);
        Surface.Refit(AcceptedPose, StepPose);
    }
    internal void PrepareArticulatedStep(
        ReadOnlySpan<Matrix> palette,
        Matrix world,
        bool exactFinal)
    {
        // With exactFinal set, this reuses the pose UpdatePose already skinned instead of
        // evaluating the palette again.
        if (exactFinal)
            CurrentPose.CopyTo(StepPose, 0);
        else
            Definition.Evaluate(palette, world, StepPose);
        Surface.Refit(AcceptedPose, StepPose);
    }
    internal void CommitStep() => StepPose.CopyTo(AcceptedPose, 0);
    internal void CommitFrame() => CurrentPose.CopyTo(_previousFrame, 0);

    /// <summary>
    /// Only AcceptedPose and _previousFrame move. StepPose and CurrentPose keep their values until
    /// the next step or pose update.
    /// </summary>
    internal void TranslateHistory(Vector3 offset)
    {
        for (int v = 0; v < AcceptedPose.Length; v++)
        {
            AcceptedPose[v] += offset;
            _previousFrame[v] += offset;
        }
    }

}
