// Stand-in for the game server's outgoing packets: each builder writes the layout the client's
// parser for that packet reads (MsgHeroInfo, MsgSpawnPlayer, MsgNpcInfo, MsgSobNpcInfo, MsgItem,
// MsgItemView, MsgUpdate, MsgTick, MsgChatToken); MsgMessage and MsgAction use the core's writers.
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

/// <summary>Builds the packets the game server stand-in sends.</summary>
public static partial class ServerPackets
{
    /// <summary>A dialog-mode or other system message, as MessageHandler and the scenes read it.</summary>
    public static byte[] Message(MsgMessage.ChatMode mode, string text, string from = "SYSTEM", string to = "ALLUSERS", uint senderUid = 0) =>
        new MsgMessage { Mode = mode, Color = MsgMessage.MsgColor.white, From = from, To = to, Message = text, MessageUID1 = senderUid }.ToBytes();

    /// <summary>The character's own record (MsgHeroInfo.Parse layout).</summary>
    public static byte[] HeroInfo(StubCharacter c, byte permission = 0)
    {
        var w = new PacketWriter(MsgHeroInfo.PacketId);
        w.Write(c.Uid);
        w.Write(c.Mesh);
        w.Write(c.Hair);
        w.Write(c.Money);
        w.Write(0u);                    // conquer points
        w.Write(c.Experience);
        w.ZeroFill(20);
        foreach (var stat in new[] { c.Strength, c.Agility, c.Vitality, c.Spirit, c.AttributePoints })
            w.Write(stat);              // strength, agility, vitality, spirit, attribute points
        w.Write(MaxHitPoints(c));
        w.Write(MaxMana(c));
        w.Write((ushort)0);             // PK points
        w.Write(c.Level);
        w.Write(c.Class);
        w.Write(permission);
        w.Write((byte)0);               // reborn
        w.Write(c.Class);               // first class
        w.Write(0u);                    // quiz points
        w.Write((ushort)0);             // enlighten
        w.Write(0u);                    // enlighten receive
        w.Write((ushort)0);
        w.Write(0u);                    // VIP level
        w.Write((ushort)0);             // title
        w.Write(new[] { c.Name, "" });
        return w.Finalize();
    }

    /// <summary>Hit points grow with level.</summary>
    public static ushort MaxHitPoints(StubCharacter c) => (ushort)(100 + 10 * c.Level);

    /// <summary>The attack and defence the combat reckons with, for the Status window; it reckons no magic defence.</summary>
    public static (MsgUpdate.DataType, ulong)[] CombatStats(StubCharacter c) =>
        [(MsgUpdate.DataType.MinAttack, (ulong)c.Attack), (MsgUpdate.DataType.MaxAttack, (ulong)c.Attack),
         (MsgUpdate.DataType.MagicAttack, (ulong)c.MagicAttack), (MsgUpdate.DataType.Defense, (ulong)c.Defense)];

    /// <summary>Only the Taoist class (100) has mana.</summary>
    public static ushort MaxMana(StubCharacter c) => (ushort)(c.Class == 100 ? 50 + 5 * c.Level : 0);

    /// <summary>A player's look and place for other clients (MsgSpawnPlayer.Parse layout).</summary>
    public static byte[] SpawnPlayer(StubCharacter c, byte angle)
    {
        uint Equipped(ushort position) => c.Items.FirstOrDefault(i => i.Position == position)?.ItemId ?? 0;
        var w = new PacketWriter(MsgSpawnPlayer.PacketId);
        w.Write(c.Mesh);
        w.Write(c.Uid);
        w.Seek(30);
        foreach (ushort position in new ushort[] { 1, 9, 3, 5, 4, 12 })
            w.Write(Equipped(position)); // head, garment, armor, left weapon, right weapon, steed
        w.Seek(62);
        w.Write(c.Hair);
        w.Write(c.X);
        w.Write(c.Y);
        w.Write(angle);
        w.Seek(75);
        w.Write((ushort)c.Level);
        w.Seek(155);
        w.Write(new[] { c.Name, "" });
        return w.Finalize();
    }

    /// <summary>An NPC (MsgNpcInfo.Parse layout).</summary>
    public static byte[] NpcInfo(NpcSettings npc)
    {
        var w = new PacketWriter(MsgNpcInfo.PacketId);
        w.Write(npc.Uid);
        w.Write(npc.X);
        w.Write(npc.Y);
        w.Write(npc.Mesh);
        w.Write(npc.Type);
        w.Write((ushort)0);             // sort
        w.Write((ushort)100);           // scale 1.0
        w.Write(npc.Direction);
        w.Write((byte)0);
        w.Write(new[] { npc.Name });
        return w.Finalize();
    }

    /// <summary>An NPC with hit points (MsgSobNpcInfo.Parse layout).</summary>
    public static byte[] SobNpcInfo(NpcSettings npc, int? hitPoints = null)
    {
        var w = new PacketWriter(MsgSobNpcInfo.PacketId);
        w.Write(npc.Uid);
        w.Write(npc.HitPoints);
        w.Write(hitPoints ?? npc.HitPoints);
        w.Write(npc.X);
        w.Write(npc.Y);
        w.Write(npc.Mesh);
        w.Write(npc.Type);
        w.Write((ushort)0);
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write((ushort)100);
        w.Write(new[] { npc.Name });
        return w.Finalize();
    }

    /// <summary>An item the character owns (MsgItem.Parse layout).</summary>
    public static byte[] Item(StubItem item, MsgItem.ItemMode mode)
    {
        var w = new PacketWriter(MsgItem.PacketId);
        w.Write(item.Uid);
        w.Write(item.ItemId);
        w.Write((ushort)100);           // durability
        w.Write((ushort)100);           // max durability
        w.Write((ushort)mode);
        w.Write(item.Position);
        w.ZeroFill(8);                  // socket progress, sockets, effect
        w.Write(item.Plus);
        w.ZeroFill(15);                 // bless, bound, enchant, progress, lock, color
        w.Write(item.PlusProgress);
        w.Write((byte)0);               // inscribed
        return w.Finalize();
    }

    /// <summary>One good of a shop's or booth's list (MsgItemView.Parse layout).</summary>
    public static byte[] ItemView(uint itemUid, uint vendorUid, uint cost, uint itemId, MsgItemView.CostMode costType = MsgItemView.CostMode.Gold)
    {
        var w = new PacketWriter(MsgItemView.PacketId);
        w.Write(itemUid);
        w.Write(vendorUid);
        w.Write(cost);
        w.Write(itemId);
        w.Write((ushort)100);
        w.Write((ushort)100);
        w.Write((ushort)costType);
        w.Write((ushort)0);
        w.ZeroFill(24);
        return w.Finalize();
    }

    /// <summary>Attribute changes for one entity (MsgUpdate.Parse layout).</summary>
    public static byte[] Update(uint uid, params (MsgUpdate.DataType Type, ulong Value)[] updates)
    {
        var w = new PacketWriter(MsgUpdate.PacketId);
        w.Write(uid);
        w.Write((uint)updates.Length);
        foreach (var (type, value) in updates)
        {
            w.Write((uint)type);
            w.Write(value);
        }
        return w.Finalize();
    }

    /// <summary>An entity leaving the client's view (MsgAction RemoveEntity).</summary>
    public static byte[] RemoveEntity(uint uid) =>
        new MsgAction { ObjId = uid, Action = MsgAction.ActionType.RemoveEntity, Timestamp = (uint)Environment.TickCount }.ToBytes();

    /// <summary>The server's keep-alive answer (MsgTick.Parse layout).</summary>
    public static byte[] Tick(uint uid) => new MsgTick { Time = Environment.TickCount, UID = uid }.ToBytes();

    /// <summary>The companion-chat token (MsgChatToken.Parse reads a 256-byte field).</summary>
    public static byte[] ChatToken(string token)
    {
        var w = new PacketWriter(MsgChatToken.PacketId);
        w.Write(token, 256);
        return w.Finalize();
    }
}
