using RenraDex.Core.Maps;

namespace RenraDex.Game.Maps;

/// <summary>
/// A loaded coverset: its definition and its covers by name.
/// </summary>
public class CoversetData
{
    /// <summary>The coverset as read from its JSON manifest.</summary>
    public CoversetDefinition Definition { get; set; } = new();

    /// <summary>The definition's covers keyed by cover name.</summary>
    public Dictionary<string, CoverInfo> CoverLookup { get; set; } = new();
}
