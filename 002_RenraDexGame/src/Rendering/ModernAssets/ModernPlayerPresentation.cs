/*
 * Declares immutable data types for modern player rendering: records for appearance and bootstrap
 * diagnostics, a preview pairing an id and body asset with locomotion tuning, a pose value, and a
 * presentation exception.
 */
using RenraDex.Core.Movement;
using System;

namespace RenraDex.Game.Rendering.ModernAssets
{
    /// <summary>
    /// Only the first nine values are required; the rest have defaults, such as RequestedLod of -1
    /// and VisibleRevision of null.
    /// </summary>
    public sealed record ModernPlayerAppearanceDiagnostics(
        bool Ready,
        ulong Revision,
        float AnimationTime,
        int Lod,
        int Vertices,
        int LiveItems,
        int BakedItems,
        int FallbackItems,
        string Action,
        float WorldYaw = 0f,
        ulong? VisibleRevision = null,
        bool Preparing = false,
        bool PreparationFailed = false,
        int RequestedLod = -1,
        bool VisibleReady = false,
        int MaximumModelVertices = 0);

    public sealed record ModernPlayerAnimationPreview(
        uint Uid,
        string BodyAssetId,
        string BodyRevision,
        PlayerLocomotionTuning Rates);

    public sealed class ModernPlayerPresentationException : Exception
    {
        /// <summary>
        /// The inner exception is optional and goes unchanged to the base constructor.
        /// </summary>
        public ModernPlayerPresentationException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}

namespace RenraDex.Game.Rendering.ModernAssets
{
    /// <summary>
    /// As a readonly record struct, the pose is a value type compared field by field; only Action
    /// and LoopSeconds are required.
    /// </summary>
    public readonly record struct ModernPlayerBootstrapPose(
        string Action,
        double LoopSeconds,
        float ActionSeconds = 0f,
        float JumpProgress = 0f,
        bool Diagonal = false);
}

namespace RenraDex.Game.Rendering.ModernAssets
{
    public sealed record ModernPlayerBootstrapDiagnostics(
        ModernPlayerBootstrapState State,
        int ResidentLeases,
        int PreparedBodies,
        int PreparedSelections,
        string Failure);
}
