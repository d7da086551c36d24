/*
 * A record that pairs a primitive selector and topology hash with triangle indices.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace RenraDex.Core.Modern;

public sealed record ModernTriangleRegionMesh(ModernPrimitiveSelector Selector,string TopologySha256,IReadOnlyList<int> Triangles);
