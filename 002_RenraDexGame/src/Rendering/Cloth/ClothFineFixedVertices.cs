/*
 * Parses an optional JSON list of render-vertex indices into a per-vertex flag array that marks
 * vertices held exactly rather than projected. Parse accepts the list only for direct
 * vertex-rotation bindings with no interpolation sources or surface transfer. Each listed vertex
 * must bind one-hot to a triangle corner with zero offset, and its proxy particle must have pin
 * strength exactly 1. ShouldProject reads the flags back; a null array means every vertex is
 * projected.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>
/// Optional offline-authored render-vertex constraints.  They are a rare
/// low-count input for a conversion proven to require an exact startup
/// silhouette, remaining disjoint from the active allocation and skeletal
/// source sets.  Absence is byte-identical to every legacy material.
/// </summary>
internal static class ClothFineFixedVertices {
    internal static bool[] Parse(JsonElement value, ClothVertexBinding[] vertices, ClothProxyDefinition proxy,
        string transferMode, int interpolationSourceCount, bool hasSurfaceTransfer) {
        // The array cannot be longer than the vertex count; together with the duplicate check,
        // this bounds the work.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > vertices.Length)
            throw Invalid("Fine fixed vertices must be a bounded index array");
        if (transferMode != "vertex-rotation-v1" || interpolationSourceCount != 0 || hasSurfaceTransfer)
            throw Invalid("Fine fixed vertices require direct vertex-rotation bindings without surface ownership or interpolation");
        var result = new bool[vertices.Length];
        foreach (var item in value.EnumerateArray()) {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out int index)
                || (uint)index >= (uint)vertices.Length) throw Invalid("Fine fixed vertex index is out of range");
            // The flag array doubles as the duplicate detector, since a vertex already marked true
            // is rejected.
            if (result[index]) throw Invalid("Duplicate fine fixed vertex");
            ref readonly ClothVertexBinding binding = ref vertices[index];
            // Only an exact unit barycentric picks a corner. For example, (0, 1, 0) maps to
            // channel 1, and any blended weight gives -1.
            int channel = binding.Barycentric == Vector3.UnitX ? 0 : binding.Barycentric == Vector3.UnitY ? 1
                : binding.Barycentric == Vector3.UnitZ ? 2 : -1;
            if (channel < 0 || binding.RestFrameOffset != Vector3.Zero || (uint)binding.Triangle >= (uint)proxy.Triangles.Length)
                throw Invalid("Fine fixed vertices require exact one-hot bindings and zero offsets");
            // The chosen corner names the proxy particle that owns the vertex, and that particle
            // must be fully pinned.
            int owner = proxy.Triangles[binding.Triangle][channel];
            if ((uint)owner >= (uint)proxy.PinStrength.Length || proxy.PinStrength[owner] != 1)
                throw Invalid("Fine fixed vertex owner must be a fully fixed particle");
            result[index] = true;
        }
        return result;
    }
    /// <summary>
    /// Returns true, meaning project, unless the vertex is flagged. vertex must be in range when
    /// the array is non-null.
    /// </summary>
    internal static bool ShouldProject(bool[] fixedVertices, int vertex) => fixedVertices == null || !fixedVertices[vertex];
    private static InvalidDataException Invalid(string message) => new("Invalid cloth physics asset: " + message);
}
