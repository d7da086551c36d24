// Stand-in for the game server's NPC dialogs: the pages each NPC of world.json shows.
namespace RenraDex.Stubs.GameServer;

public sealed partial class WorldSettings
{
    private static ShopGood Good(uint itemId, uint price) => new() { ItemId = itemId, Price = price };
    private static NpcPage Page(string text, params NpcOption[] options) => new() { Text = text, Options = [.. options] };
    private static NpcOption Option(string text, int? next = null, string? open = null) => new() { Text = text, Next = next, Open = open };
}

/// <summary>
/// One dialog page: its text, a reply box when Input is above 0 (the typed reply stands in the
/// next page's text for {reply}), and its options. A Box page shows its text in a message box.
/// </summary>
public sealed class NpcPage
{
    public string Text { get; set; } = "";
    public ushort Input { get; set; }
    public bool Box { get; set; }
    public List<NpcOption> Options { get; set; } = [];
}

/// <summary>
/// A dialog option: Next is the page it leads to; Open names the window it opens (warehouse,
/// compose, crafting, cooking, matbank or salon); with neither, the talk ends.
/// </summary>
public sealed class NpcOption
{
    public string Text { get; set; } = "";
    public int? Next { get; set; }
    public string? Open { get; set; }
}
