using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps
{
    /// <summary>
    /// Layer containing composed cover placements.
    /// </summary>
    public class ComposedCoverLayer
    {
        /// <summary>
        /// The list defaults to empty so that a missing "composed_covers" key yields no placements.
        /// </summary>
        [JsonPropertyName("items")]
        public List<ComposedCoverPlacement> Items { get; set; } = new();
    }
}
