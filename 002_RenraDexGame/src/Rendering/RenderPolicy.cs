namespace RenraDex.Game.Rendering;

/// <summary>Shared limits for staged GPU uploads.</summary>
public static class RenderPolicy
{
    /// <summary>Largest single SetData chunk, in bytes (256 KiB, the vertex-cache upload cap).</summary>
    public const int MaximumUploadChunkBytes = VertexCacheGpuBankPlan.MaximumUploadBytes;
}
