namespace RenraDex.Core.Modern;

/// <summary>Transformation ids carried in appearance snapshots.</summary>
public static class ModernTransformation
{
    /// <summary>Untransformed actor.</summary>
    public const ushort Normal = 0;
}
