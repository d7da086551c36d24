/*
 * Parses one JSON operation graph into a flat node array plus the node index of each output, and
 * rejects anything outside a fixed schema. Every node may only reference earlier nodes, so the
 * array is already in evaluation order and the evaluator can run it in a single forward pass.
 * Source nodes are remapped from graph slots to positions in the mesh map. A backward pass then
 * checks that no node or source slot is left unused.
 */
namespace RenraDex.Game.Rendering.Compact;

using System.Text.Json;
using Microsoft.Xna.Framework;

/// <summary>
/// Op is 0 for source, 1 for mix3, 2 for half and 3 for normalize; A, B and C are input node
/// indices (for a source node A is the mesh-map position) and X, Y, Z are mix3 weights.
/// </summary>
internal readonly record struct Node(byte Op, int A, int B, int C, float X, float Y, float Z);

internal sealed class CompiledGraph
{
    internal readonly Node[] Nodes;
    internal readonly int[] Outputs;
    private CompiledGraph(Node[] ns, int[] o) { Nodes = ns; Outputs = o; }

    internal static CompiledGraph Parse(JsonElement g, int[] meshMap, int count, int dimension, string field)
    {
        CompactDependencyAsset.Keys(g, "schema", "arithmetic", "sourceMap", "nodes", "outputs");
        CompactDependencyAsset.Require(g.GetProperty("schema").GetInt32() == 1 && g.GetProperty("arithmetic").GetString() == "Float32_mul_then_left_add_no_FMA", "Unknown arithmetic");
        // Slots must be strictly increasing and each must exist in meshMap, which BinarySearch
        // needs sorted ascending; merged stores the found position, so meshMap [2,5,9] with
        // sourceMap [5,9] gives merged [1,2].
        var sourceMap = CompactDependencyAsset.Ints(g.GetProperty("sourceMap"), 1_000_000);
        var merged = new int[sourceMap.Length];
        for (int i = 0; i < sourceMap.Length; i++)
        {
            CompactDependencyAsset.Require(i == 0 || sourceMap[i] > sourceMap[i - 1], "Graph source closure/order");
            int m = Array.BinarySearch(meshMap, sourceMap[i]); merged[i] = m; CompactDependencyAsset.Require(m >= 0, "Graph source closure/order");
        }
        var nodesJson = g.GetProperty("nodes"); int count2 = nodesJson.GetArrayLength();
        CompactDependencyAsset.Require(count2 > 0 && count2 <= 2_000_000, "Node limit");
        var nodes = new Node[nodesJson.GetArrayLength()]; int ni = 0; var used = new bool[sourceMap.Length];
        foreach (var o in nodesJson.EnumerateArray())
        {
            string op = o.GetProperty("op").GetString()!;
            if (op == "source")
            {
                CompactDependencyAsset.Keys(o, "op", "sourceSlot", "field"); int slot = o.GetProperty("sourceSlot").GetInt32();
                // The field must equal the channel being parsed, so a position graph cannot pull
                // normal sources.
                CompactDependencyAsset.Require(slot >= 0 && slot < sourceMap.Length && o.GetProperty("field").GetString() == field, "Source slot/channel");
                used[slot] = true; nodes[ni] = new Node(0, merged[slot], 0, 0, 0, 0, 0);
            }
            else
            {
                CompactDependencyAsset.Require(op is "half" or "normalize" or "mix3", "Unknown graph operation");
                CompactDependencyAsset.Keys(o, op == "mix3" ? new[] {"op","inputs","weightBits"} : new[] {"op","inputs"});
                var inputs = CompactDependencyAsset.Ints(o.GetProperty("inputs"), 3);
                // Requiring every input below ni forbids forward references and therefore cycles.
                CompactDependencyAsset.Require(inputs.Length == (op == "mix3" ? 3 : 1) && inputs.All(j => j >= 0 && j < ni), "Forward/cyclic graph reference");
                if (op == "mix3")
                {
                    var w = o.GetProperty("weightBits"); CompactDependencyAsset.Require(w.GetArrayLength() == 3, "Weight dimension");
                    // Weights arrive as raw IEEE bit patterns, so the exact float values survive
                    // the JSON round trip.
                    float w0 = BitConverter.UInt32BitsToSingle(w[0].GetUInt32()), w1 = BitConverter.UInt32BitsToSingle(w[1].GetUInt32()), w2 = BitConverter.UInt32BitsToSingle(w[2].GetUInt32());
                    // Weights must be finite and non-negative, and must sum to 1 within 0.00001.
                    CompactDependencyAsset.Require(float.IsFinite(w0) && float.IsFinite(w1) && float.IsFinite(w2) && w0 >= 0 && w1 >= 0 && w2 >= 0 && MathF.Abs(w0 + w1 + w2 - 1f) <= 0.00001f, "Invalid weights");
                    nodes[ni] = new Node(1, inputs[0], inputs[1], inputs[2], w0, w1, w2);
                }
                else { CompactDependencyAsset.Require(op != "normalize" || dimension == 3, "Normalization dimension"); nodes[ni] = new Node((byte)(op == "half" ? 2 : 3), inputs[0], 0, 0, 0, 0, 0); }
            }
            ni++;
        }
        var outputs = CompactDependencyAsset.Ints(g.GetProperty("outputs"), 6000);
        CompactDependencyAsset.Require(outputs.Length == count && outputs.All(i => i >= 0 && i < nodes.Length), "Output reference/cardinality");
        // Because inputs point backward, one reverse sweep from the outputs marks every
        // dependency; nodes [source, source, half(0)] with outputs [2] leave node 1 unmarked, and
        // the graph is rejected.
        var reachable = new bool[nodes.Length]; foreach (int x in outputs) reachable[x] = true;
        for (int i = nodes.Length - 1; i >= 0; i--) if (reachable[i] && nodes[i].Op != 0)
        {
            var n = nodes[i]; reachable[n.A] = true; if (n.Op == 1) reachable[n.B] = reachable[n.C] = true;
        }
        // The used check also rejects declared source slots that no node reads.
        CompactDependencyAsset.Require(reachable.All(v => v) && used.All(v => v), "Unreachable graph dependency");
        return new(nodes, outputs);
    }
}
