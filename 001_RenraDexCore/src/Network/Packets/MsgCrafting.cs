namespace RenraDex.Core.Network.Packets;

/// <summary>What a recipe crafting request asks the server to do.</summary>
public enum CraftingAction : byte
{
    /// <summary>Craft the recipe once from the player's own ingredients.</summary>
    Craft = 1
}

/// <summary>
/// Recipe crafting request sent from the recipe book (Craft packet id, 1028), naming the recipe
/// instead of the ingredient UIDs that <see cref="MsgCraft"/> sends.
/// Wire format after the header: [1] action, [4] recipe id, [4] result item type,
/// [4] NPC id (0 = from the book), [4] player UID, [1] result plus level.
/// </summary>
public static class MsgCrafting
{
    /// <summary>Builds the request for one recipe.</summary>
    public static byte[] Create(CraftingAction action, uint recipeId, uint resultItemType, uint npcId, uint playerUid, byte level)
    {
        using var w = new PacketWriter(GamePackets.Craft);
        w.Write((byte)action);
        w.Write(recipeId);
        w.Write(resultItemType);
        w.Write(npcId);
        w.Write(playerUid);
        w.Write(level);
        return w.Finalize();
    }
}
