namespace RenraDex.Core.Models.Icons;

/// <summary>
/// Interface for CPU-only icon texture access.
/// </summary>
public interface IIconTextureProvider
{
    /// <summary>
    /// Returns cached texture data if available, or null if not yet loaded.
    /// </summary>
    object? GetOrRequest(IconTextureRequest request);
}
