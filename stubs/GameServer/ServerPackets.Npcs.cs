// Stand-in for the game server's outgoing NPC packets: dialog pages (MsgNpcDialog.Parse layout)
// and the warehouse's lists (MsgWarehouse.Parse layout).
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

public static partial class ServerPackets
{
    /// <summary>One line of an NPC dialog: text, an option, a reply box, a message box or the closing Finish.</summary>
    public static byte[] NpcDialog(uint npcUid, DialogAction action, string text = "", byte optionId = 0, ushort inputMax = 0)
    {
        var w = new PacketWriter(MsgNpcDialog.PacketId);
        w.Write(npcUid);
        w.Write(inputMax);
        w.Write(optionId);
        w.Write((byte)action);
        w.Write(new[] { text });
        return w.Finalize();
    }

    /// <summary>A warehouse list (Show) or one item put in (DepositItem), 33 bytes an item.</summary>
    public static byte[] Warehouse(uint npcUid, MsgWarehouse.WarehouseAction action, IReadOnlyCollection<StubItem> items)
    {
        var w = new PacketWriter(MsgWarehouse.PacketId);
        w.Write(npcUid);
        w.Write((uint)action);
        w.Write((uint)items.Count);
        foreach (var item in items)
        {
            w.Write(item.Uid);
            w.Write(item.ItemId);
            w.ZeroFill(5);              // unused, sockets, effect
            w.Write(item.Plus);
            w.ZeroFill(10);             // bless, bound, enchant, unused, lock, color
            w.Write(0u);                // socket progress
            w.Write(item.PlusProgress);
            w.Write((byte)0);           // inscribed
        }
        return w.Finalize();
    }

    /// <summary>An item taken out of the warehouse: its UID in the count field.</summary>
    public static byte[] WarehouseWithdraw(uint npcUid, uint itemUid)
    {
        var w = new PacketWriter(MsgWarehouse.PacketId);
        w.Write(npcUid);
        w.Write((uint)MsgWarehouse.WarehouseAction.WithdrawItem);
        w.Write(itemUid);
        return w.Finalize();
    }
}
