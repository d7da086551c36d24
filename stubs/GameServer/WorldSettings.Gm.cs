// Stand-in for the game server's world data, GM part: the map editor's NPC edits are written back to world.json.
using System.Text.Json;

namespace RenraDex.Stubs.GameServer;

public sealed partial class WorldSettings
{
    /// <summary>Writes these settings to world.json in the folder, where Load reads them.</summary>
    public void Save(string folder) =>
        File.WriteAllText(Path.Combine(folder, "world.json"), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
