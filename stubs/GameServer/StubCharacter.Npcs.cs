// Stand-in for the game server's character record, NPC part: the face and hairstyle the
// beautician and stylist set, the warehouse, its silver and the material bank. Kept in accounts.json.
using System.Text.Json.Serialization;
using RenraDex.Core.Models.Items;

namespace RenraDex.Stubs.GameServer;

public sealed partial class StubCharacter
{
    public ushort Face { get; set; }
    public ushort Hair { get; set; }
    /// <summary>The look as the game reads it: face * 10000 + body.</summary>
    [JsonIgnore] public uint Mesh => Face * 10_000u + Body;
    public List<StubItem> Warehouse { get; set; } = [];
    public uint WarehouseMoney { get; set; }
    /// <summary>Item type to count of what lies in the material bank.</summary>
    public Dictionary<uint, int> MaterialBank { get; set; } = [];
}

public sealed partial class StubItem
{
    private byte _plus;

    /// <summary>The plus level; a +N stone (73000N) always carries N.</summary>
    public byte Plus
    {
        get => ComposeMath.IsComposeStone(ItemId) ? (byte)(ItemId % 10) : _plus;
        set => _plus = value;
    }

    public uint PlusProgress { get; set; }
}
