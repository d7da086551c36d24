using System.Numerics;
using System.Text;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.C3;

/// <summary>How a MonoClient model blends and culls.</summary>
public class McmRenderProperties
{
    /// <summary>Source blend factor; alpha blending by default.</summary>
    public BlendMode SourceBlend { get; set; } = BlendMode.SrcAlpha;
    /// <summary>Destination blend factor.</summary>
    public BlendMode DestBlend { get; set; } = BlendMode.InvSrcAlpha;
    /// <summary>Draws with additive blending, whatever the factors say.</summary>
    public bool Additive { get; set; }
    /// <summary>Turns off back-face culling.</summary>
    public bool TwoSided { get; set; }
}

/// <summary>One skinned vertex with up to two bone influences.</summary>
public struct McmVertex
{
    public Vector3 Position;
    public Vector3 Normal;
    public Vector2 UV;
    public int BoneIndex1;
    public int BoneIndex2;
    public float BoneWeight1;
    public float BoneWeight2;
}

/// <summary>Axis-aligned box.</summary>
public struct McmBounds
{
    public Vector3 Min;
    public Vector3 Max;
}

/// <summary>One mesh: vertices, 16-bit triangle indices and its texture id.</summary>
public class McmMesh
{
    public string Name { get; set; } = string.Empty;
    public int TextureId { get; set; }
    public List<McmVertex> Vertices { get; } = new();
    public List<ushort> Indices { get; } = new();
    /// <summary>Box around the vertex positions.</summary>
    public McmBounds Bounds { get; set; }
}

/// <summary>One bone with its bind pose and local transform.</summary>
public class McmBone
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public int ParentIndex { get; set; } = -1;
    public Matrix4x4 BindPose { get; set; } = Matrix4x4.Identity;
    public Vector3 LocalPosition { get; set; }
    public Quaternion LocalRotation { get; set; } = Quaternion.Identity;
    public Vector3 LocalScale { get; set; } = Vector3.One;
}

/// <summary>Bones of a model.</summary>
public class McmSkeleton
{
    public List<McmBone> Bones { get; } = new();
}

/// <summary>Keyframes of one bone.</summary>
public class McmBoneAnimation
{
    public int BoneIndex { get; set; }
    public List<McmKeyframe> Keyframes { get; } = new();
}

/// <summary>One named clip.</summary>
public class McmAnimation
{
    public string Name { get; set; } = string.Empty;
    public float Duration { get; set; }
    public float FrameRate { get; set; } = 30f;
    public bool IsLooping { get; set; } = true;
    public List<McmBoneAnimation> BoneAnimations { get; } = new();
}

/// <summary>A model in the MonoClient model (.mcm) format.</summary>
public class MonoClientModel
{
    public string Name { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public ModelCategory Category { get; set; }
    public McmRenderProperties RenderProperties { get; set; } = new();
    public List<McmMesh> Meshes { get; } = new();
    public McmSkeleton? Skeleton { get; set; }
    public List<McmAnimation> Animations { get; } = new();
    /// <summary>True when a skeleton with at least one bone is present.</summary>
    public bool HasSkeleton => Skeleton is { Bones.Count: > 0 };
}

/// <summary>
/// Reads .mcm files: little-endian, "MCM1" then version 1, the model name and category, render
/// flags (bit 0 two-sided, bit 1 additive) with source and destination blend, then the meshes,
/// bones and animations, each list led by its count. Strings are a UInt16 byte length and UTF-8.
/// </summary>
public class McmImporter
{
    private const uint Magic = 0x314D434D; // "MCM1"

    /// <summary>Message of the last failed import.</summary>
    public string? LastError { get; private set; }

    /// <summary>Reads a file; null on failure, with LastError set.</summary>
    public MonoClientModel? Import(string filePath)
    {
        byte[]? data = ContentFile.Exists(filePath) ? ContentFile.ReadAllBytes(filePath) : null;
        if (data == null) { LastError = "File not found: " + filePath; return null; }
        var model = Import(data);
        if (model != null) model.SourcePath = filePath;
        return model;
    }

    /// <summary>Reads a model from bytes; null on failure, with LastError set.</summary>
    public MonoClientModel? Import(byte[] data)
    {
        LastError = null;
        try
        {
            using var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            if (r.ReadUInt32() != Magic) throw new InvalidDataException("Not an MCM file.");
            uint version = r.ReadUInt32();
            if (version != 1) throw new InvalidDataException("Unsupported MCM version " + version);
            var model = new MonoClientModel { Name = ReadString(r), Category = (ModelCategory)r.ReadInt32() };
            byte flags = r.ReadByte();
            model.RenderProperties = new McmRenderProperties
            {
                TwoSided = (flags & 1) != 0,
                Additive = (flags & 2) != 0,
                SourceBlend = (BlendMode)r.ReadInt32(),
                DestBlend = (BlendMode)r.ReadInt32(),
            };
            for (int m = r.ReadInt32(); m > 0; m--) model.Meshes.Add(ReadMesh(r));
            int boneCount = r.ReadInt32();
            if (boneCount > 0)
            {
                model.Skeleton = new McmSkeleton();
                for (int i = 0; i < boneCount; i++)
                    model.Skeleton.Bones.Add(new McmBone
                    {
                        Index = r.ReadInt32(), Name = ReadString(r), ParentIndex = r.ReadInt32(),
                        BindPose = ReadMatrix(r), LocalPosition = ReadVector3(r),
                        LocalRotation = ReadQuaternion(r), LocalScale = ReadVector3(r),
                    });
            }
            for (int a = r.ReadInt32(); a > 0; a--)
            {
                var anim = new McmAnimation { Name = ReadString(r), Duration = r.ReadSingle(), FrameRate = r.ReadSingle(), IsLooping = r.ReadByte() != 0 };
                for (int t = r.ReadInt32(); t > 0; t--)
                {
                    var track = new McmBoneAnimation { BoneIndex = r.ReadInt32() };
                    for (int k = r.ReadInt32(); k > 0; k--)
                        track.Keyframes.Add(new McmKeyframe { Time = r.ReadSingle(), Position = ReadVector3(r), Rotation = ReadQuaternion(r), Scale = ReadVector3(r) });
                    anim.BoneAnimations.Add(track);
                }
                model.Animations.Add(anim);
            }
            return model;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
        {
            LastError = "Failed to read MCM: " + ex.Message;
            return null;
        }
    }

    private static McmMesh ReadMesh(BinaryReader r)
    {
        var mesh = new McmMesh { Name = ReadString(r), TextureId = r.ReadInt32() };
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (int v = r.ReadInt32(); v > 0; v--)
        {
            var vertex = new McmVertex
            {
                Position = ReadVector3(r), Normal = ReadVector3(r), UV = new Vector2(r.ReadSingle(), r.ReadSingle()),
                BoneIndex1 = r.ReadInt32(), BoneIndex2 = r.ReadInt32(), BoneWeight1 = r.ReadSingle(), BoneWeight2 = r.ReadSingle(),
            };
            min = Vector3.Min(min, vertex.Position);
            max = Vector3.Max(max, vertex.Position);
            mesh.Vertices.Add(vertex);
        }
        for (int i = r.ReadInt32(); i > 0; i--)
        {
            ushort index = r.ReadUInt16();
            if (index >= mesh.Vertices.Count) throw new InvalidDataException($"Index {index} past {mesh.Vertices.Count} vertices in mesh '{mesh.Name}'.");
            mesh.Indices.Add(index);
        }
        mesh.Bounds = mesh.Vertices.Count > 0 ? new McmBounds { Min = min, Max = max } : default;
        return mesh;
    }

    private static string ReadString(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
    private static Vector3 ReadVector3(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static Quaternion ReadQuaternion(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static Matrix4x4 ReadMatrix(BinaryReader r)
    {
        var m = new Matrix4x4();
        for (int i = 0; i < 16; i++) m[i / 4, i % 4] = r.ReadSingle();
        return m;
    }
}
