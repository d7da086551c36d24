/*
 * Immutable snapshot of draw, vertex and upload counters for body, hair, shadow, CPU-alpha and
 * cache rendering, with a nullable failure message for each path.
 */
namespace RenraDex.Game.Rendering;

public readonly record struct CompanionGpuDiagnostics(
    long BodyDraws, long BodyVertices, long HairDraws, long HairVertices,
    long ShadowBodyDraws, long ShadowHairDraws, long ShadowCpuVertices, long ShadowCpuUploads,
    long CpuAlphaVertices, long CpuAlphaUploads,
    long CacheDraws, long CacheVertices, long ShadowCacheDraws,
    string? CacheFailure, string? ShadowCacheFailure, string? BodyFailure, string? HairFailure,
    string? ShadowBodyFailure, string? ShadowHairFailure);
