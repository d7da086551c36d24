/*
 * Holds four XPBD material constants with defaults and range checks, and builds them from
 * equipment physics JSON. FromEquipmentPhysics uses the defaults when the root has no
 * equipmentMaterial. Otherwise, FromJsonObject requires an object with exactly the four named
 * numeric fields, each appearing once, and the constructor then rejects values that are
 * non-finite, negative or above their caps. The file also declares two small record structs for
 * anchor influences and proxy edges.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Linq;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>Shared XPBD material constants for equipment-owned cloth.</summary>
public sealed record ClothMaterialSettings
{
    public float DampingRate { get; }
    public float DragRate { get; }
    public float StretchCompliance { get; }
    public float BendCompliance { get; }
    public ClothMaterialSettings(
        float dampingRate = 1.5f,
        float dragRate = 0.8f,
        float stretchCompliance = 2e-8f,
        float bendCompliance = 3e-5f)
    {
        // Every construction path, including JSON parsing, passes through these bounds: rates in
        // [0, 30], stretch compliance in [0, 0.01] and bend compliance in [0, 0.1].
        if (!float.IsFinite(dampingRate) || dampingRate < 0 || dampingRate > 30
            || !float.IsFinite(dragRate) || dragRate < 0 || dragRate > 30
            || !float.IsFinite(stretchCompliance) || stretchCompliance < 0 || stretchCompliance > 0.01f
            || !float.IsFinite(bendCompliance) || bendCompliance < 0 || bendCompliance > 0.1f)
            throw new InvalidDataException("Cloth material parameters exceed supported bounds.");
        DampingRate = dampingRate;
        DragRate = dragRate;
        StretchCompliance = stretchCompliance;
        BendCompliance = bendCompliance;
    }
    public static ClothMaterialSettings FromEquipmentPhysics(ReadOnlySpan<byte> json)
    {
        // The span is copied to an array for parsing, and the using disposes the document once the
        // settings have been read out.
        using var document = JsonDocument.Parse(json.ToArray());
        return document.RootElement.TryGetProperty("equipmentMaterial", out var material)
            ? FromJsonObject(material, "Equipment material")
            : new ClothMaterialSettings();
    }
    internal static ClothMaterialSettings FromJsonObject(JsonElement value, string label)
    {
        float Number(string name)
        {
            var element = value.GetProperty(name);
            // TryGetSingle fails for a number that does not fit a float. Range and finiteness are
            // left to the constructor.
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetSingle(out float result))
                throw new InvalidDataException("Invalid material number.");
            return result;
        }
        string[] expected = ["dampingRate", "dragRate", "stretchCompliance", "bendCompliance"];
        var seen = new System.Collections.Generic.HashSet<string>();
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(label + " must be an object.");
        // Both an unknown name and a repeated name fail. A repeat can only occur through a
        // duplicate key, which enumeration still yields.
        foreach (var member in value.EnumerateObject())
            if (!expected.Contains(member.Name) || !seen.Add(member.Name))
                throw new InvalidDataException("Unknown or duplicate " + label.ToLowerInvariant() + " field.");
        // After the loop, all seen names are known and unique, so a count below four means at
        // least one field is missing.
        if (seen.Count != expected.Length)
            throw new InvalidDataException("Incomplete " + label.ToLowerInvariant() + ".");
        // The arguments follow the constructor's parameter order: damping, drag, stretch, bend.
        return new ClothMaterialSettings(Number(expected[0]), Number(expected[1]), Number(expected[2]), Number(expected[3]));
    }
}

/// <summary>Normalized anchor influence used to transport proxy pins when rest part transforms change.</summary>
public readonly record struct ClothAnchorInfluence(int Joint, float Weight, Microsoft.Xna.Framework.Vector3 BindPosition);

/// <summary>A distance constraint in an equipment-owned proxy.</summary>
public readonly record struct ClothProxyEdge(int A, int B, float RestLength);
