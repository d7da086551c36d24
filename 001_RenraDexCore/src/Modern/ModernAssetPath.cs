using RenraDex.Core.Content;

namespace RenraDex.Core.Modern;

/// <summary>Package-relative asset paths: the canonical content path rules, at most 511 characters.</summary>
public static class ModernAssetPath
{
    public const int MaxLength = 511;

    /// <summary>Throws InvalidDataException unless the path is a safe canonical relative path.</summary>
    public static void Validate(string path)
    {
        if (path is null || path.Length > MaxLength) throw new InvalidDataException("Modern asset path is missing or too long.");
        BoundedContentPath.ValidateRelative(path);
    }
}
