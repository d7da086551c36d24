/*
 * Pages through the recipe catalog. BuildQuery sends a category, page number and page size under
 * opcode 1179. ParseResponse turns the reply into a PageResponse holding the echoed category, the
 * page, the server's total and the recipes on that page. ParseResponse hands each recipe to
 * ReadRecipe, which reads it field by field from the same PacketReader. The reader's position
 * therefore carries from one recipe to the next, so fields must be read in wire order.
 */
namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Forward-mode recipe catalog (1179 request / response).
///
/// Response layout (variable length):
///   [1] category echo
///   [2] page
///   [2] totalAvailable
///   [1] count box
///   [per recipe]:
///     [4] id
///     [1] category
///     [4] resultItemId
///     [1] resultItemPlus
///     [1] ingredientCount
///     [loop] [4] itemId  [2] quantity
///     [1] nameLen + name[N]
///     [1] descLen + desc[N]
/// </summary>
public static class MsgRecipeCatalog
{
    /// <summary>
    /// The short names are aliases with the same byte values, so a parsed Category compares equal
    /// to both its long and its short name.
    /// </summary>
    public enum Category : byte
    {
        All               = 0,
        CurativeItems     = 1,
        CookedFoods       = 2,
        ComposedMaterials = 3,
        PlusStones        = 4,
        Meteors           = 5,
        // Short names the recipe book uses.
        Cure = CurativeItems, Food = CookedFoods, Comp = ComposedMaterials, PlusStone = PlusStones, Meteor = Meteors,
    }

    /// <summary>
    /// Page size goes out as one byte, so a caller can ask for at most 255 recipes per page, and
    /// the reply's count field is also a single byte.
    /// </summary>
    public const byte DefaultPageSize = 8;

    /// <summary>Build a query asking for page <paramref name="page"/> of the given category.</summary>
    public static byte[] BuildQuery(Category category, ushort page, byte pageSize = DefaultPageSize)
    {
        var w = new PacketWriter((GamePackets)1179);
        w.Write((byte)category);
        w.Write(page);
        w.Write(pageSize);
        return w.Finalize();
    }

    public readonly struct Ingredient
    {
        public readonly uint ItemId;
        public readonly ushort Quantity;
        public Ingredient(uint id, ushort qty) { ItemId = id; Quantity = qty; }
    }

    public readonly struct Recipe
    {
        public readonly uint Id;
        public readonly Category Category;
        public readonly uint ResultItemId;
        public readonly byte ResultItemPlus;
        public readonly List<Ingredient> Ingredients;
        public readonly string Name;
        public readonly string Description;

        public Recipe(uint id, Category cat, uint result, byte plus,
                      List<Ingredient> ing, string name, string desc)
        {
            Id = id;
            Category = cat;
            ResultItemId = result;
            ResultItemPlus = plus;
            // Null arguments become empty values here, but default(Recipe) bypasses this
            // constructor and still holds null fields.
            Ingredients = ing ?? new List<Ingredient>();
            Name = name ?? "";
            Description = desc ?? "";
        }
    }

    public readonly struct PageResponse
    {
        public readonly Category Category;
        public readonly ushort Page;
        public readonly ushort TotalAvailable;
        public readonly List<Recipe> Recipes;

        public PageResponse(Category cat, ushort page, ushort total, List<Recipe> recipes)
        {
            Category = cat;
            Page = page;
            TotalAvailable = total;
            Recipes = recipes;
        }
    }

    public static PageResponse ParseResponse(byte[] data)
    {
        var r = new PacketReader(data);
        byte cat = r.ReadUInt8();
        ushort page = r.ReadUInt16();
        ushort total = r.ReadUInt16();
        // Count is a single byte, so one page carries at most 255 recipes, and a count of zero
        // yields an empty list.
        byte count = r.ReadUInt8();
        var list = new List<Recipe>(count);
        for (int i = 0; i < count; i++)
            list.Add(ReadRecipe(r));
        return new PageResponse((Category)cat, page, total, list);
    }

    private static Recipe ReadRecipe(PacketReader r)
    {
        uint id = r.ReadUInt32();
        byte cat = r.ReadUInt8();
        uint result = r.ReadUInt32();
        byte plus = r.ReadUInt8();
        // Each ingredient takes 6 bytes, so a recipe occupies 13 + 6 × ingredients + name +
        // description bytes; two ingredients with a 5-byte name and no description come to 30
        // bytes.
        byte ingCount = r.ReadUInt8();
        var ing = new List<Ingredient>(ingCount);
        for (int i = 0; i < ingCount; i++)
        {
            uint ih = r.ReadUInt32();
            ushort iq = r.ReadUInt16();
            ing.Add(new Ingredient(ih, iq));
        }
        byte nameLen = r.ReadUInt8();
        string name = nameLen > 0 ? r.ReadString(nameLen) : "";
        byte descLen = r.ReadUInt8();
        string desc = descLen > 0 ? r.ReadString(descLen) : "";
        return new Recipe(id, (Category)cat, result, plus, ing, name, desc);
    }
}
