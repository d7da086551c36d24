using System.Text.Json;

namespace RenraDex.Core.Modern;

/// <summary>One authored material recolor: an RGBA factor and/or one PNG per listed level.</summary>
public sealed record ModernEquipmentColorMaterial(string Material, IReadOnlyList<int> Lods,
    IReadOnlyList<float>? BaseColorFactor, IReadOnlyList<ModernEquipmentLod> Textures);

/// <summary>An authored item color (schema 5 "colorVariants") as a set of material recolors.</summary>
public sealed class ModernEquipmentColorVariant
{
    public const int MaxColors = 16, MaxMaterials = 32;
    public const long MaxTextureBytes = 64L * 1024 * 1024;

    private ModernEquipmentColorVariant(ushort color, IReadOnlyList<ModernEquipmentColorMaterial> materials)
    {
        Color = color;
        Materials = materials;
    }

    /// <summary>Gameplay color value the variant draws.</summary>
    public ushort Color { get; }
    public IReadOnlyList<ModernEquipmentColorMaterial> Materials { get; }

    /// <summary>
    /// Reads a variant's colorVariants. Colors and material names are unique, every level is one of
    /// the variant's levels, and textures, when given, cover exactly the material's levels.
    /// </summary>
    internal static IReadOnlyList<ModernEquipmentColorVariant> Parse(JsonElement variant, IEnumerable<int> levels,
        Func<JsonElement, long, string, ModernAssetFile> file)
    {
        var authored = levels.ToHashSet();
        var result = new List<ModernEquipmentColorVariant>();
        foreach (var item in ModernEquipmentJson.Array(variant, "colorVariants", MaxColors))
        {
            ModernEquipmentJson.Fields(item, "color", "materials");
            var color = (ushort)ModernEquipmentJson.Integer(item, "color", 0, ushort.MaxValue);
            if (result.Any(c => c.Color == color)) throw ModernEquipmentJson.Bad("Duplicate equipment color: " + color);
            var materials = new List<ModernEquipmentColorMaterial>();
            foreach (var entry in ModernEquipmentJson.Array(item, "materials", MaxMaterials, 1))
            {
                ModernEquipmentJson.Fields(entry, "material", "lods", "baseColorFactor", "textures");
                var name = ModernEquipmentJson.Text(entry, "material");
                if (materials.Any(m => m.Material == name)) throw ModernEquipmentJson.Bad("Duplicate color material: " + name);
                var lods = new List<int>();
                foreach (var level in ModernEquipmentJson.Array(entry, "lods", 4, 1))
                {
                    if (level.ValueKind != JsonValueKind.Number || !level.TryGetInt32(out var value) || !authored.Contains(value) || lods.Contains(value))
                        throw ModernEquipmentJson.Bad("Color material names an absent or duplicate LOD.");
                    lods.Add(value);
                }
                IReadOnlyList<float>? factor = null;
                if (entry.GetProperty("baseColorFactor").ValueKind != JsonValueKind.Null)
                {
                    factor = ModernEquipmentJson.Vector(entry, "baseColorFactor", 4);
                    if (factor.Any(v => v < 0 || v > 1)) throw ModernEquipmentJson.Bad("Color factor must be normalized.");
                }
                var textures = new List<ModernEquipmentLod>();
                foreach (var texture in ModernEquipmentJson.Array(entry, "textures", 4))
                {
                    ModernEquipmentJson.Fields(texture, "level", "file");
                    textures.Add(new(ModernEquipmentJson.Integer(texture, "level", 0, 3), file(texture.GetProperty("file"), MaxTextureBytes, ".png")));
                }
                // The renderer picks the single texture of each drawn level, so a texture list must
                // hold exactly one per listed level.
                if (textures.Count != 0 && (textures.Count != lods.Count || !textures.Select(t => t.Level).ToHashSet().SetEquals(lods)))
                    throw ModernEquipmentJson.Bad("Color textures must cover exactly the material's LODs.");
                materials.Add(new(name, lods.AsReadOnly(), factor, textures.AsReadOnly()));
            }
            result.Add(new(color, materials.AsReadOnly()));
        }
        return result.AsReadOnly();
    }
}
