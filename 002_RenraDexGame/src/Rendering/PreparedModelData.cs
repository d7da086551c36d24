using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering;

/// <summary>
/// CPU-side model made off the render thread by C3ModelLoader; FinalizePreparedModel turns it
/// into GPU buffers on the render thread.
/// </summary>
public class PreparedModelData
{
    /// <summary>File name without extension.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>Path the model was read from.</summary>
    public string SourcePath { get; set; } = string.Empty;
    /// <summary>Meshes with vertices and indices but no buffers.</summary>
    public List<PreparedMeshData> Meshes { get; set; } = new();
    /// <summary>Skeleton built from the animation, or null when there was none.</summary>
    public LoadedSkeleton Skeleton { get; set; }
    /// <summary>Converted animations.</summary>
    public List<LoadedAnimation> Animations { get; set; } = new();
}

/// <summary>One mesh's vertex and index data, ready for upload.</summary>
public class PreparedMeshData
{
    public string Name { get; set; } = string.Empty;
    public VertexPositionNormalTextureSkinned[] Vertices { get; set; } = Array.Empty<VertexPositionNormalTextureSkinned>();
    public ushort[] Indices { get; set; } = Array.Empty<ushort>();
    public Vector3 BoundsMin { get; set; }
    public Vector3 BoundsMax { get; set; }
    public Matrix InitialMatrix { get; set; } = Matrix.Identity;
    public List<Matrix> BoneBaseMatrices { get; set; } = new();
    public List<int> BoneParentIndices { get; set; } = new();
}
