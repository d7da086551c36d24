/*
 * Lazily yields candidate C3 model paths for a mesh id in a fixed order: monster folders for ids
 * 1–999, then flat, zero-padded, directory and c3/mesh-prefixed names.
 */
using System.Collections.Generic;

namespace RenraDex.Game.Rendering.Effects;
/// <summary>Legacy C3 numeric path candidates for a mesh id.</summary>
internal static class EffectLegacyModelPaths
{
    internal static IEnumerable<string> NumericFallbacks(int meshId)
    {
        // Keeps the last four digits, so 12345 gives 2345; paths built from this value are added
        // only when it reaches 1000.
        var bodyId = meshId % 10000;
        if (meshId is > 0 and < 1000)
        {
            yield return $"monster/{meshId}/100.c3";
            yield return $"monster/{meshId}N/100.c3";
            yield return $"monster/{meshId}/{meshId}000000.c3";
            yield return $"monster/{meshId}N/{meshId}000000.c3";
        }
        yield return $"{meshId}.c3";
        if (bodyId != meshId && bodyId >= 1000)
        {
            yield return $"{bodyId}.c3";
        }
        // Pads to nine digits, so 42 gives 000000042.c3.
        yield return $"{meshId:D9}.c3";
        if (bodyId >= 1000)
        {
            // Bodies of 2000 or more use 1000 plus their last digit, so 2345 gives 1005.
            var directoryBodyId = bodyId >= 2000 ? 1000 + bodyId % 10 : bodyId;
            yield return $"{directoryBodyId}/000/100.c3";
            yield return $"{bodyId}/100.c3";
        }
        yield return $"c3/{meshId}.c3";
        if (bodyId != meshId && bodyId >= 1000)
        {
            yield return $"c3/{bodyId}.c3";
        }
        yield return $"mesh/{meshId}.c3";
        yield return $"mesh/{meshId:D9}.c3";
    }
}
