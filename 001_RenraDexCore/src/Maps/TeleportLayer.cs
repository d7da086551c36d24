using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// Wrapper for teleport JSON array (snake_case field names).
/// </summary>
public class TeleportLayer
{
    /// <summary>
    /// Never null after construction; empty means no teleports.
    /// </summary>
    [JsonPropertyName("teleports")]
    public List<Teleport> Teleports { get; set; } = new();
}
