namespace RenraDex.Game.Rendering.Cloth
{
    internal static class ClothAssetLimits
    {
        /// <summary>
        /// Upper bound on skeleton joints accepted for one cloth asset.
        /// </summary>
        internal const int MaximumSkeletonJoints = 4096;
    }

    public enum ClothBendModel
    {
        OppositeDistance,
        SignedDihedralNormalized
    }

    public enum CompanionClothMode
    {
        Automatic,
        PreBaked
    }

    internal enum SurfaceSweepState
    {
        Clear,
        Hit,
        InitialOverlap,
        BackfaceEncounter,
        Unresolved
    }
}
