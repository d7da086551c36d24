using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// Outbound craft packet.
    /// Wire format:
    ///     Left   (DWORD) : NpcType (8312 CraftingTable, 8350 Fireplace) or 0xFFFFFFFF when RecipeId is set
    ///     Middle : ingredient count in high 16 bits, 0 in low 16
    ///     Ingredient UIDs (4 bytes each)
    ///     tail   RecipeId : only written for advanced recipes
    /// </summary>
    public class MsgCraft
    {
        public const ushort PacketId = 1028;

        public uint NpcId { get; set; }
        public uint RecipeId { get; set; }
        public List<uint> IngredientUIDs { get; set; } = new();

        public MsgCraft(uint npcId, IEnumerable<uint> ingredientUIDs)
        {
            NpcId = npcId;
            IngredientUIDs = ingredientUIDs.ToList();
        }

        public byte[] ToBytes()
        {
            var writer = new PacketWriter(PacketId);
            // An empty list or more than 200 ingredients throws before anything is written.
            if (IngredientUIDs.Count == 0 || IngredientUIDs.Count > 200)
                throw new ArgumentOutOfRangeException(nameof(IngredientUIDs));

            // Left is the NPC type for standard recipes and -1 for advanced (recipe-id) recipes.
            writer.Write(RecipeId == 0 ? (uint)NpcId : 0xFFFFFFFFu);
            uint count = (uint)IngredientUIDs.Count;
            // The count goes in the high 16 bits, so 3 ingredients are sent as 0x00030000.
            writer.Write(count << 16);
            foreach (uint uid in IngredientUIDs)
                writer.Write(uid);
            // Advanced recipes write the recipe id as a trailing DWORD.
            if (RecipeId != 0)
                writer.Write(RecipeId);
            return writer.Finalize();
        }

        // Common shortcuts.
        public static MsgCraft CreateForCraftingTable(IEnumerable<uint> ingredientUIDs)
            => new(8312, ingredientUIDs);

        public static MsgCraft CreateForFireplace(IEnumerable<uint> ingredientUIDs)
            => new(8350, ingredientUIDs);
    }
}
