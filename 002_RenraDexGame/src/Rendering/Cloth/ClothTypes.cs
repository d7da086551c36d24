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
        PreBaked,
        /// <summary>Names the options and probes use for the same two policies.</summary>
        Own = Automatic,
        Realtime = Automatic,
        OwnerLeader = Automatic,
        Baked = PreBaked,
        PrebakedParticipants = PreBaked
    }

    internal enum SurfaceSweepState
    {
        Clear,
        Hit,
        InitialOverlap,
        BackfaceEncounter,
        Unresolved,
        Inverted,
        /// <summary>No exterior impact: the same value as Clear.</summary>
        Miss = Clear
    }
}
