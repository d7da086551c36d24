/*
 * Looks up fixed shading values for scene materials by their exact display name. There are four
 * lookups: a wood colour tint, a stone brightness scalar, a family number and a three-part detail
 * vector. The lookups share no state and can be called in any order. Each uses ordinal,
 * case-sensitive string matching, and any unlisted name, including null, falls to a neutral
 * default instead of throwing. Many names appear in more than one table, so renaming a material
 * means editing every table that lists it.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

internal static class IndependentPalaceMaterialDetail
{
    /// <summary>
    /// Gives per-channel RGB factors for timber names and Vector3.One for any other name; for
    /// example, "Neighbor painted blue beam" yields (.19, .46, .75). The components run from .12 up
    /// to 1.08, so they are not confined to the unit range.
    /// </summary>
    internal static Vector3 PhysicalWoodTint(string name)
    {
        return name switch
        {
            "Neighbor cinnabar timber" or "Palace carved cinnabar timber" or "Architecture cinnabar timber" => new(.95f, .19f, .12f),
            "Palace worn timber mouldings" => new(1.05f, .29f, .16f),
            "Neighbor painted blue beam" => new(.19f, .46f, .75f),
            "Neighbor shadowed wood" or "Palace timber recess" => new(.26f, .2f, .16f),
            "Architecture timber endgrain" => new(1.08f, 1.02f, .92f),
            _ => Vector3.One
        };
    }

    /// <summary>
    /// Paving tones 00 to 06 step by .02 from .94 to 1.06, with tone 03 at exactly 1.00. Rampart
    /// limestone 0 to 4 steps by .04 from .92, but 5 drops to .80. Plaza stone 0 to 4 steps by .05
    /// from .92.
    /// </summary>
    internal static float PhysicalStoneVariation(string name)
    {
        return name switch
        {
            "Scattered weathered stone" => .72f,
            "Civic paving lime-sand grout" => .38f,
            "Paving tone 00" => .94f,
            "Paving tone 01" => .96f,
            "Paving tone 02" => .98f,
            "Paving tone 03" => 1.00f,
            "Paving tone 04" => 1.02f,
            "Paving tone 05" => 1.04f,
            "Paving tone 06" => 1.06f,
            "City rampart dressed limestone 0" => .92f,
            "City rampart dressed limestone 1" => .96f,
            "City rampart dressed limestone 2" => 1.00f,
            "City rampart dressed limestone 3" => 1.04f,
            "City rampart dressed limestone 4" => 1.08f,
            "City rampart dressed limestone 5" => .80f,
            "City plaza quality stone 0" => .92f,
            "City plaza quality stone 1" => .97f,
            "City plaza quality stone 2" => 1.02f,
            "City plaza quality stone 3" => 1.07f,
            "City plaza quality stone 4" => 1.12f,
            "City plaza quality pale walk" or "Pale cut stone" => 1.15f,
            "City plaza quality pale walk variation" => 1.10f,
            _ => 1.0f
        };
    }

    /// <summary>
    /// Plaza-quality stone names get 0 here, even though ForName puts them in group 1. Grass is 2
    /// here but 3 in ForName.
    /// </summary>
    internal static float PhotographicFamilyForName(string name)
    {
        return name switch
        {
            "Warm limestone - blockout material" or "Pale cut stone" or
            "Paving tone 00" or "Paving tone 01" or "Paving tone 02" or
            "Paving tone 03" or "Paving tone 04" or "Paving tone 05" or
            "Paving tone 06" or "City rampart dressed limestone 0" or
            "City rampart dressed limestone 1" or "City rampart dressed limestone 2" or
            "City rampart dressed limestone 3" or "City rampart dressed limestone 4" or
            "City rampart dressed limestone 5"
                => 1f,
            "City short meadow grass" => 2f,
            _ => 0f
        };
    }

    /// <summary>
    /// X is a group number: 1 for limestone, plaza, paving, shrine sandstone and pebble names, 2
    /// for timber, 3 for grass, 4 for soil and 5 for ceramic and tile. Any other name gets all
    /// zeros. Within group 1 only Y and Z differ; for example, shrine sandstone has (.0025, .070),
    /// while "Paving tone 04" gives (1, .0015, .055).
    /// </summary>
    internal static Vector3 ForName(string name)
    {
        return name switch
        {
            "Warm limestone - blockout material" or "Pale cut stone" or
            "Paving tone 00" or "Paving tone 01" or "Paving tone 02" or
            "Paving tone 03" or "Paving tone 04" or "Paving tone 05" or
            "Paving tone 06" or "City plaza quality stone 0" or
            "City plaza quality stone 1" or "City plaza quality stone 2" or
            "City plaza quality stone 3" or "City plaza quality stone 4" or
            "City plaza quality pale walk" or "City plaza quality pale walk variation" or
            "City plaza quality carved recess" or
            "City rampart dressed limestone 0" or
            "City rampart dressed limestone 1" or "City rampart dressed limestone 2" or
            "City rampart dressed limestone 3" or "City rampart dressed limestone 4" or
            "City rampart dressed limestone 5" or
            "City plaza quality warm grout"
                => new Vector3(1f, .0015f, .055f),
            "Shrine weathered sandstone" or "Shrine dressed sandstone" or "Shrine recessed sandstone" => new Vector3(1f, .0025f, .070f),
            "River pebble 0" or "River pebble 1" or "River pebble 2" or "River pebble 3" or "River pebble 4" => new Vector3(1f, .0008f, .035f),
            "Neighbor painted blue beam" or "Palace worn timber mouldings" or "Architecture timber endgrain" or "Architecture cinnabar timber" or "Palace carved cinnabar timber" or "Neighbor cinnabar timber" or "City weathered chestnut" or "City endgrain and trim" or "Neighbor shadowed wood" or "Palace timber recess" or "Architecture weathered chestnut" => new Vector3(2f, .0012f, .045f),
            "City short meadow grass" => new Vector3(3f, .0018f, .035f),
            "Rural damp cultivated soil" => new Vector3(4f, .0015f, .055f),
            "Architecture green ceramic" or "City deep jade ceramic" or "City blue gray ceramic" or
            "City tile tone 0" or "City tile tone 1" or "City tile tone 2" or
            "City tile tone 3" or "City tile tone 4" or
            "Architecture blue grey ceramic" => new Vector3(5f, .00045f, .065f),
            _ => Vector3.Zero
        };
    }
}
