// Stand-in for the game server's character record, GM part.
using System.Text.Json.Serialization;

namespace RenraDex.Stubs.GameServer;

public sealed partial class StubCharacter
{
    /// <summary>!gmequip on: free equipment, for the session only (not kept in accounts.json).</summary>
    [JsonIgnore]
    public bool FreeEquipment { get; set; }
}
