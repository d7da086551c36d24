/*
 * Turns an imported MCM model into GPU vertex and index buffers, an engine-side skeleton and
 * keyframe animations, and defines the containers those results live in. Load runs the importer,
 * then CreateLoadedModel builds each mesh, the optional skeleton and each animation, and merges
 * per-mesh bounds into model bounds. Failures come back as a null result with a message in
 * LastError, which only the failure paths write and which is not reset after a later success.
 * LoadedModel disposes its meshes once each, even when one mesh sits in both the base list and a
 * LOD list. LoadedBoneAnimation samples keyframes by time and keeps a search cursor per sampling
 * method, so time moving forward rescans few keyframes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Core;
using RenraDex.Core.Models.C3;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Loads MCM (MonoClient Model) files into renderable GPU-ready model.
/// </summary>
public class McmModelLoader {
    private readonly GraphicsDevice _graphicsDevice;
    private readonly McmImporter _importer;
    public string LastError { get; private set; }

    public McmModelLoader(GraphicsDevice graphicsDevice) {
        _graphicsDevice = graphicsDevice;
        _importer = new McmImporter();
    }

    /// <summary>
    /// A null import copies the importer's message into LastError. Only CreateLoadedModel has a try
    /// block, so anything Import throws is not caught here.
    /// </summary>
    public LoadedModel Load(string filePath) {
        var mcmModel = _importer.Import(filePath);
        if (mcmModel == null) {
            LastError = _importer.LastError;
            return null;
        }
        return CreateLoadedModel(mcmModel);
    }

    /// <summary>
    /// Public so a model already in memory can be converted without the importer. Any exception
    /// during conversion, including GPU buffer creation, is turned into a null result with the
    /// message stored in LastError.
    /// </summary>
    public LoadedModel CreateLoadedModel(MonoClientModel mcmModel) {
        try {
            var loaded = new LoadedModel {
                Name = mcmModel.Name,
                SourcePath = mcmModel.SourcePath,
                Category = mcmModel.Category,
                RenderProperties = mcmModel.RenderProperties
            };

            // Meshes with no vertices or no indices come back null and are skipped, so
            // loaded.Meshes can be shorter than mcmModel.Meshes.
            foreach (var mcmMesh in mcmModel.Meshes) {
                var loadedMesh = CreateMesh(mcmMesh);
                if (loadedMesh != null)
                    loaded.Meshes.Add(loadedMesh);
            }

            // Both the flag and a non-null skeleton are required. Otherwise loaded.Skeleton stays
            // null and LoadedModel.HasSkeleton reports false.
            if (mcmModel.HasSkeleton && mcmModel.Skeleton != null)
                loaded.Skeleton = CreateSkeleton(mcmModel.Skeleton);

            // Animations without any bone tracks come back null and are left out.
            foreach (var mcmAnim in mcmModel.Animations) {
                var loadedAnim = CreateAnimation(mcmAnim);
                if (loadedAnim != null)
                    loaded.Animations.Add(loadedAnim);
            }

            // Min is seeded with float.MaxValue and max with float.MinValue so the first mesh
            // replaces both. For example, meshes (-1,0,0)-(1,2,1) and (0,-3,0)-(2,1,1) give
            // (-1,-3,0)-(2,2,1). With no meshes the bounds stay at the zero vector.
            if (loaded.Meshes.Count > 0) {
                var min = new Vector3(float.MaxValue);
                var max = new Vector3(float.MinValue);
                foreach (var mesh in loaded.Meshes) {
                    min = Vector3.Min(min, mesh.BoundsMin);
                    max = Vector3.Max(max, mesh.BoundsMax);
                }
                loaded.BoundsMin = min;
                loaded.BoundsMax = max;
            }
            return loaded;
        } catch (Exception ex) {
            LastError = "Failed to create loaded model: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Copies each source vertex field by field into the skinned vertex format, uploads vertices
    /// and indices to GPU buffers, and keeps CPU-side copies of both.
    /// </summary>
    private LoadedMesh CreateMesh(McmMesh mcmMesh) {
        if (mcmMesh.Vertices.Count == 0 || mcmMesh.Indices.Count == 0)
            return null;

        var vertices = new VertexPositionNormalTextureSkinned[mcmMesh.Vertices.Count];
        for (int i = 0; i < mcmMesh.Vertices.Count; i++) {
            var src = mcmMesh.Vertices[i];
            vertices[i] = new VertexPositionNormalTextureSkinned(
                new Vector3(src.Position.X, src.Position.Y, src.Position.Z),
                new Vector3(src.Normal.X, src.Normal.Y, src.Normal.Z),
                new Vector2(src.UV.X, src.UV.Y),
                src.BoneIndex1, src.BoneIndex2,
                src.BoneWeight1, src.BoneWeight2
            );
        }

        // WriteOnly buffers are not meant to be read back, so SourceVertices and SourceIndices
        // keep the CPU data for any code that needs the geometry later.
        var vertexBuffer = new VertexBuffer(_graphicsDevice, VertexPositionNormalTextureSkinned.VertexDeclaration, vertices.Length, BufferUsage.WriteOnly);
        vertexBuffer.SetData(vertices);

        var indices = mcmMesh.Indices.ToArray();
        var indexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
        indexBuffer.SetData(indices);

        // PrimitiveCount treats the indices as a triangle list: 36 indices give 12 triangles, and
        // integer division drops a trailing partial triangle. SourceIndices widens each index to
        // int.
        return new LoadedMesh {
            Name = mcmMesh.Name,
            VertexBuffer = vertexBuffer,
            IndexBuffer = indexBuffer,
            PrimitiveCount = indices.Length / 3,
            TextureId = mcmMesh.TextureId,
            BoundsMin = new Vector3(mcmMesh.Bounds.Min.X, mcmMesh.Bounds.Min.Y, mcmMesh.Bounds.Min.Z),
            BoundsMax = new Vector3(mcmMesh.Bounds.Max.X, mcmMesh.Bounds.Max.Y, mcmMesh.Bounds.Max.Z),
            SourceVertices = vertices,
            SourceIndices = Array.ConvertAll(indices, i => (int)i)
        };
    }

    /// <summary>
    /// Converts every bone's bind pose and repairs two degenerate cases before inverting it. The
    /// bones are then sorted by Index so that list position lines up with bone index when indices
    /// run 0..n-1.
    /// </summary>
    private LoadedSkeleton CreateSkeleton(McmSkeleton mcmSkeleton) {
        var skeleton = new LoadedSkeleton();
        var sortedBones = new List<LoadedBone>();

        foreach (var mcmBone in mcmSkeleton.Bones) {
            var bindPose = ConvertMatrix(mcmBone.BindPose);

            var localPos = new Vector3(mcmBone.LocalPosition.X, mcmBone.LocalPosition.Y, mcmBone.LocalPosition.Z);
            var existingTranslation = bindPose.Translation;

            // If every bind-pose translation component is below 0.001 but the local position is
            // not, the local position is written into M41–M43, the translation row in XNA
            // matrices. For example, bind translation (0,0,0) with local position (0,1.5,0)
            // becomes translation (0,1.5,0). A bone whose local position is also zero is left
            // unchanged.
            bool isTranslationIdentity = Math.Abs(existingTranslation.X) < 0.001f &&
                                          Math.Abs(existingTranslation.Y) < 0.001f &&
                                          Math.Abs(existingTranslation.Z) < 0.001f;
            bool hasValidLocalPos = Math.Abs(localPos.X) > 0.001f ||
                                     Math.Abs(localPos.Y) > 0.001f ||
                                     Math.Abs(localPos.Z) > 0.001f;

            if (isTranslationIdentity && hasValidLocalPos) {
                bindPose.M41 = localPos.X;
                bindPose.M42 = localPos.Y;
                bindPose.M43 = localPos.Z;
            }

            // When all three diagonal entries are within 0.0001 of zero, the upper-left 3x3 block
            // is replaced with identity and the translation is kept. This gives an all-zero
            // rotation block something invertible.
            const float rotEpsilon = 0.0001f;
            bool hasValidRotation = Math.Abs(bindPose.M11) > rotEpsilon ||
                                     Math.Abs(bindPose.M22) > rotEpsilon ||
                                     Math.Abs(bindPose.M33) > rotEpsilon;
            if (!hasValidRotation) {
                bindPose.M11 = 1; bindPose.M12 = 0; bindPose.M13 = 0;
                bindPose.M21 = 0; bindPose.M22 = 1; bindPose.M23 = 0;
                bindPose.M31 = 0; bindPose.M32 = 0; bindPose.M33 = 1;
            }

            // If inversion yields any NaN or infinity, the bone is logged and gets an identity
            // inverse. Skinning then uses that bone's transform without removing its bind pose.
            var inverseBindPose = Matrix.Invert(bindPose);
            if (!IsFiniteMatrix(inverseBindPose)) {
                LogFile.Write($"[MCM] CreateSkeleton: Bone {mcmBone.Index} '{mcmBone.Name}' has singular bind pose, using Identity inverse");
                inverseBindPose = Matrix.Identity;
            }

            var loadedBone = new LoadedBone {
                Index = mcmBone.Index,
                Name = mcmBone.Name,
                ParentIndex = mcmBone.ParentIndex,
                BindPose = bindPose,
                InverseBindPose = inverseBindPose,
                LocalPosition = localPos,
                LocalRotation = new Quaternion(mcmBone.LocalRotation.X, mcmBone.LocalRotation.Y, mcmBone.LocalRotation.Z, mcmBone.LocalRotation.W),
                LocalScale = new Vector3(mcmBone.LocalScale.X, mcmBone.LocalScale.Y, mcmBone.LocalScale.Z)
            };
            sortedBones.Add(loadedBone);
        }

        // List.Sort is not stable, so bones that share an Index have no guaranteed relative order.
        sortedBones.Sort((a, b) => a.Index.CompareTo(b.Index));
        foreach (var bone in sortedBones)
            skeleton.Bones.Add(bone);

        // Logs at most the first five bones after sorting, for checking index and parent order.
        if (sortedBones.Count > 0) {
            var logCount = Math.Min(5, sortedBones.Count);
            for (int i = 0; i < logCount; i++) {
                var b = skeleton.Bones[i];
                LogFile.Write($"[MCM] CreateSkeleton: Bones[{i}] -> Index={b.Index}, Name='{b.Name}', ParentIndex={b.ParentIndex}");
            }
        }

        return skeleton;
    }

    /// <summary>
    /// True only when none of the 16 entries is NaN or infinity.
    /// </summary>
    private bool IsFiniteMatrix(Matrix m) {
        return float.IsFinite(m.M11) && float.IsFinite(m.M12) && float.IsFinite(m.M13) && float.IsFinite(m.M14) &&
               float.IsFinite(m.M21) && float.IsFinite(m.M22) && float.IsFinite(m.M23) && float.IsFinite(m.M24) &&
               float.IsFinite(m.M31) && float.IsFinite(m.M32) && float.IsFinite(m.M33) && float.IsFinite(m.M34) &&
               float.IsFinite(m.M41) && float.IsFinite(m.M42) && float.IsFinite(m.M43) && float.IsFinite(m.M44);
    }

    /// <summary>
    /// Copies keyframes in file order. Sampling in LoadedBoneAnimation expects ascending Time.
    /// FrameCount and the keyframes' RawMatrix are not assigned here.
    /// </summary>
    private LoadedAnimation CreateAnimation(McmAnimation mcmAnim) {
        if (mcmAnim.BoneAnimations.Count == 0)
            return null;

        var loadedAnim = new LoadedAnimation {
            Name = mcmAnim.Name,
            Duration = mcmAnim.Duration,
            FrameRate = mcmAnim.FrameRate,
            IsLooping = mcmAnim.IsLooping
        };

        foreach (var mcmBoneAnim in mcmAnim.BoneAnimations) {
            var loadedBoneAnim = new LoadedBoneAnimation { BoneIndex = mcmBoneAnim.BoneIndex };
            foreach (var kf in mcmBoneAnim.Keyframes) {
                var mcmKf = kf;
                loadedBoneAnim.Keyframes.Add(new LoadedKeyframe {
                    Time = mcmKf.Time,
                    Position = new Vector3(mcmKf.Position.X, mcmKf.Position.Y, mcmKf.Position.Z),
                    Rotation = new Quaternion(mcmKf.Rotation.X, mcmKf.Rotation.Y, mcmKf.Rotation.Z, mcmKf.Rotation.W),
                    Scale = new Vector3(mcmKf.Scale.X, mcmKf.Scale.Y, mcmKf.Scale.Z)
                });
            }
            loadedAnim.BoneAnimations.Add(loadedBoneAnim);
        }

        return loadedAnim;
    }

    /// <summary>
    /// Copies element by element with no transpose. System.Numerics and XNA both use row vectors
    /// with translation in M41–M43, so the layout already matches.
    /// </summary>
    private Matrix ConvertMatrix(System.Numerics.Matrix4x4 m) {
        return new Matrix(
            m.M11, m.M12, m.M13, m.M14,
            m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34,
            m.M41, m.M42, m.M43, m.M44);
    }
}

/// <summary>
/// Holds a model's base meshes, optional LOD mesh sets, skeleton, animations and auxiliary data,
/// and owns disposal of the mesh GPU resources.
/// </summary>
public class LoadedModel : IDisposable {
    public string Name { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public List<LoadedMesh> Meshes { get; } = new List<LoadedMesh>();
    /// <summary>
    /// Keyed by LOD level. GetMeshesForLod maps level 0 and below to Meshes, not to this
    /// dictionary.
    /// </summary>
    public Dictionary<int, List<LoadedMesh>> LodMeshes { get; } = new Dictionary<int, List<LoadedMesh>>();
    public string CompanionLodStatus { get; internal set; } = "not-provided";

    public RenraDex.Core.Modern.ModernAssetManifest ModernManifest { get; internal set; }
    internal IReadOnlyList<LoadedMesh> PreparedModernMeshes;

    internal long PreparedModernScopeId;

    public VertexCacheSet VertexCache { get; set; }
    public RenraDex.Game.Rendering.Cloth.ClothPhysicsAsset ClothPhysics { get; set; }
    public string ClothPhysicsError { get; set; }

    /// <summary>
    /// Does nothing when ModernPoseGeometryScope reports this model as prepared for the animator.
    /// It also does nothing when the animator, its current animation or the vertex cache is null.
    /// Otherwise it applies the cache for the current animation name and time.
    /// </summary>
    public void ApplyVertexCache(SkeletonAnimator animator) {
        if (ModernPoseGeometryScope.IsPrepared(this, animator)) return;
        var animation = animator?.CurrentAnimation;
        if (animation != null) VertexCache?.Apply(animation.Name, animator.AnimationTime);
    }

    /// <summary>
    /// Builds an anonymous diagnostic object: per-model counts of fully skinned and cache-driven
    /// meshes, plus per-mesh material, texture and pose details.
    /// </summary>
    public object GetDeformationSnapshot() => new {
        SourceFormat = SourceFormat.ToString(),
        CompanionLodStatus,
        LodLevels = LodMeshes.Keys.ToArray(),
        SkeletonBones = Skeleton?.Bones.Count ?? 0,
        FullSkinMeshes = Meshes.Count(m => m.UseFullSkinning),
        FullSkinInfluences = Meshes.Count(m => m.UseFullSkinning && m.FullSkinInfluences != null),
        VertexCacheMeshes = Meshes.Count(m => m.VertexCacheActive),
        VertexCache = VertexCache?.GetSnapshot(),
        Meshes = Meshes.Select(m => new {
            m.Name, m.SourceNodeName, m.PrimitiveIndex,
            Material = m.MaterialName,
            LevelCount = m.Texture?.LevelCount ?? 0, Material2 = m.MaterialTextureResourceKey,
            Owns = m.OwnsEnhancedTexture,
            Borrows = m.BorrowsEnhancedTexture,
            Enhanced = GltfModelLoader.ShouldEnhanceMaterial(m),
            POSE = m.SharedModernPose?.PreparationCount ?? 0L,
            UploadCount = m.SharedModernPose?.UploadCount ?? 0L,
            U = m.TextureAddressU.ToString(), V = m.TextureAddressV.ToString(),
            SourceVertices = m.SourceVertices?.Length ?? 0, m.UseFullSkinning,
            HasInfluences = m.FullSkinInfluences != null,
            m.VertexCacheActive,
            StaticNoInfluence = m.IsModern && m.FullSkinInfluences == null
        }).ToArray()
    };

    public ModelSourceFormat SourceFormat { get; set; }

    public RenraDex.Core.Models.C3.ModelCategory Category { get; set; }

    /// <summary>
    /// Returns the exact level if present, otherwise the highest defined level below the request,
    /// otherwise the base Meshes. With keys {1,3}: a request for 2 gives level 1, 5 gives 3, and 0
    /// gives Meshes. With keys {2}, a request for 1 finds no key and falls back to Meshes. Keys of
    /// 0 or below are never chosen because a key must exceed the starting value 0.
    /// </summary>
    public List<LoadedMesh> GetMeshesForLod(int lodLevel) {
        if (lodLevel <= 0 || LodMeshes.Count == 0) return Meshes;
        if (LodMeshes.TryGetValue(lodLevel, out var exact)) return exact;
        var lower = 0;
        foreach (var l in LodMeshes.Keys) if (l <= lodLevel && l > lower) lower = l;
        return lower > 0 ? LodMeshes[lower] : Meshes;
    }

    public LoadedSkeleton Skeleton { get; set; }
    public Vector3 BoundsMin { get; set; }
    public Vector3 BoundsMax { get; set; }

    /// <summary>
    /// With bounds (-1,-3,0)-(2,2,1), the center is (0.5,-0.5,0.5) and the size is (3,5,1).
    /// </summary>
    public Vector3 BoundsCenter => (BoundsMin + BoundsMax) * 0.5f;
    public Vector3 BoundsSize => BoundsMax - BoundsMin;
    /// <summary>
    /// False both when there is no skeleton and when it has zero bones.
    /// </summary>
    public bool HasSkeleton => Skeleton != null && Skeleton.Bones.Count > 0;
    public bool HasAnimations => Animations.Count > 0;

    public Matrix? WeaponAnchorMatrix { get; set; }

    public List<LoadedAnimation> Animations { get; } = new List<LoadedAnimation>();
    public McmRenderProperties RenderProperties { get; set; } = new McmRenderProperties();
    public bool NeedsGpuFinalization { get; set; }
    public RenraDex.Core.Models.C3.DirectC3Loader.LoadedParticleSystem LegacyParticles { get; set; }
    public RenraDex.Core.Models.C3.DirectC3Loader.LoadedShape LegacyShape { get; set; }

    public VertexCacheGpuBank CacheGpuBank { get; internal set; }

    /// <summary>
    /// Releases the companion asset, cache GPU bank and vertex cache, and drops the cloth
    /// references. It then disposes each mesh exactly once: the same LoadedMesh instance can appear
    /// in Meshes and in LOD lists. A reference-equality set is used so an overridden Equals cannot
    /// merge distinct meshes. The lists are cleared afterwards, so a second call finds no meshes
    /// left to dispose.
    /// </summary>
    public void Dispose() {
        CompactCompanionAsset.Release(this);
        CacheGpuBank?.Dispose(); CacheGpuBank = null;
        VertexCache?.Dispose();
        VertexCache = null;
        ClothPhysics = null;
        ClothPhysicsError = null;
        var disposed = new HashSet<LoadedMesh>(ReferenceEqualityComparer.Instance);
        foreach (var mesh in Meshes)
            if (disposed.Add(mesh)) mesh.Dispose();
        foreach (var m in LodMeshes.Values)
            foreach (var mesh in m)
                if (disposed.Add(mesh)) mesh.Dispose();
        Meshes.Clear();
        LodMeshes.Clear();
    }
}

public class LoadedSkeleton {
    public List<LoadedBone> Bones { get; } = new List<LoadedBone>();
    /// <summary>
    /// Indexes by list position, not by the Index property. The two agree only when the sorted
    /// indices run 0..n-1 without gaps. Out-of-range positions give null.
    /// </summary>
    public LoadedBone GetBone(int index) => index >= 0 && index < Bones.Count ? Bones[index] : null;
    /// <summary>
    /// First bone with an ordinal, case-sensitive name match, or null if none matches.
    /// </summary>
    public LoadedBone GetBone(string name) => Bones.FirstOrDefault(b => b.Name == name);
}

public class LoadedBone {
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public int ParentIndex { get; set; } = -1;
    public Matrix BindPose { get; set; } = Matrix.Identity;
    public Matrix InverseBindPose { get; set; } = Matrix.Identity;
    public Matrix CurrentTransform { get; set; } = Matrix.Identity;
    public Vector3 LocalPosition { get; set; }
    public Quaternion LocalRotation { get; set; } = Quaternion.Identity;
    public Vector3 LocalScale { get; set; } = Vector3.One;
}

/// <summary>
/// FrameRate 30 and IsLooping true apply only when nothing sets them. CreateAnimation overwrites
/// both with the source values.
/// </summary>
public class LoadedAnimation {
    public string Name { get; set; } = string.Empty;
    public float Duration { get; set; }
    public float FrameRate { get; set; } = 30f;
    public bool IsLooping { get; set; } = true;
    public int FrameCount { get; set; }
    public List<LoadedBoneAnimation> BoneAnimations { get; } = new List<LoadedBoneAnimation>();
}

public class LoadedBoneAnimation {
    public int BoneIndex { get; set; }
    public List<LoadedKeyframe> Keyframes { get; } = new List<LoadedKeyframe>();
    /// <summary>
    /// Separate search cursors for raw-matrix and transform sampling, so alternating the two does
    /// not reset each other. Sampling therefore mutates the object.
    /// </summary>
    private int _lastRawMatrixIndex;

    private int _lastTransformIndex;

    /// <summary>
    /// Checks only the first keyframe, so a track is treated as raw-matrix when its first key
    /// carries a matrix.
    /// </summary>
    public bool HasRawMatrices {
        get {
            if (Keyframes.Count <= 0) return false;
            var kf = Keyframes[0];
            return kf.RawMatrix.HasValue;
        }
    }

    /// <summary>
    /// Blends element-wise between the keyframe matrices on either side of time. A keyframe without
    /// a matrix counts as identity.
    /// </summary>
    public Matrix GetRawMatrixAtTime(float time) {
        if (Keyframes.Count == 0) return Matrix.Identity;
        if (Keyframes.Count == 1) return Keyframes[0].RawMatrix ?? Matrix.Identity;

        var nextIndex = FindNextKeyframeIndex(time, ref _lastRawMatrixIndex);
        var prevIndex = nextIndex > 0 ? nextIndex - 1 : 0;

        if (prevIndex == nextIndex) return Keyframes[prevIndex].RawMatrix ?? Matrix.Identity;

        var prev = Keyframes[prevIndex];
        var next = Keyframes[nextIndex];
        // For example, prev at 0.5 and next at 1.0 with time 0.75 give t = 0.5. After the last
        // key, the search returns the last index, so prev is the one before it and t clamps to 1,
        // which yields the last key.
        var t = (time - prev.Time) / (next.Time - prev.Time);
        t = Math.Clamp(t, 0f, 1f);

        var prevMat = prev.RawMatrix ?? Matrix.Identity;
        var nextMat = next.RawMatrix ?? Matrix.Identity;

        return Matrix.Lerp(prevMat, nextMat, t);
    }

    /// <summary>
    /// Uses the same search as the raw-matrix path. Position and scale blend linearly; rotation
    /// uses Slerp. A time before the first key returns index 0 for both sides, which yields the
    /// first keyframe unchanged.
    /// </summary>
    public (Vector3 position, Quaternion rotation, Vector3 scale) GetTransformAtTime(float time) {
        if (Keyframes.Count == 0)
            return (Vector3.Zero, Quaternion.Identity, Vector3.One);
        if (Keyframes.Count == 1)
            return (Keyframes[0].Position, Keyframes[0].Rotation, Keyframes[0].Scale);

        var nextIndex = FindNextKeyframeIndex(time, ref _lastTransformIndex);

        var prevIndex = nextIndex > 0 ? nextIndex - 1 : 0;

        if (prevIndex == nextIndex)
            return (Keyframes[prevIndex].Position, Keyframes[prevIndex].Rotation, Keyframes[prevIndex].Scale);

        var prev = Keyframes[prevIndex];
        var next = Keyframes[nextIndex];

        var t = (time - prev.Time) / (next.Time - prev.Time);
        t = Math.Clamp(t, 0f, 1f);

        var pos = Vector3.Lerp(prev.Position, next.Position, t);
        var rot = Quaternion.Slerp(prev.Rotation, next.Rotation, t);
        var scale = Vector3.Lerp(prev.Scale, next.Scale, t);

        return (pos, rot, scale);
    }


    /// <summary>
    /// Returns the first keyframe whose Time is strictly greater than time, scanning from the
    /// cached cursor. If none is later, it returns the last index. The cursor resets to 0 when it
    /// is out of range or when time has moved back before the key preceding it, as on a loop wrap.
    /// With times [0,1,2]: time 1.5 gives 2; exactly 1.0 also gives 2, so t = 0 selects key 1. Then
    /// time 0.2 sees Keyframes[1].Time &gt; 0.2, restarts at 0 and gives 1. Callers handle counts 0
    /// and 1 before calling.
    /// </summary>
    private int FindNextKeyframeIndex(float time, ref int cachedIndex) {
        int count = Keyframes.Count;

        if (cachedIndex >= count)
            cachedIndex = 0;

        if (cachedIndex > 0 && Keyframes[cachedIndex - 1].Time > time) {
            cachedIndex = 0;
        }

        for (int i = cachedIndex; i < count; i++) {
            if (Keyframes[i].Time > time) {
                cachedIndex = i;
                return i;
            }
        }

        cachedIndex = count - 1;
        return count - 1;
    }
}

/// <summary>
/// Vertex format for skinned meshes (position, normal, texcoord, bone indices, bone weights).
/// </summary>
public struct VertexPositionNormalTextureSkinned : IVertexType {
    /// <summary>
    /// Field order and sizes must match the offsets in VertexDeclaration: 12 + 12 + 8 + 4×4 = 48
    /// bytes per vertex.
    /// </summary>
    public Vector3 Position;
    public Vector3 Normal;
    public Vector2 TextureCoordinate;
    /// <summary>
    /// Bone indices are stored as floats because the declaration describes them as Single elements.
    /// </summary>
    public float BoneIndex1;
    public float BoneIndex2;
    public float BoneWeight1;
    public float BoneWeight2;

    VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;

    /// <summary>
    /// The int bone indices convert implicitly to float on assignment.
    /// </summary>
    public VertexPositionNormalTextureSkinned(Vector3 position, Vector3 normal, Vector2 textureCoordinate,
        int boneIndex1, int boneIndex2, float boneWeight1, float boneWeight2) {
        Position = position; Normal = normal; TextureCoordinate = textureCoordinate;
        BoneIndex1 = boneIndex1; BoneIndex2 = boneIndex2;
        BoneWeight1 = boneWeight1; BoneWeight2 = boneWeight2;
    }

    /// <summary>
    /// Offsets 0, 12, 24, 32, 36, 40 and 44 follow the field sizes in order. The two index slots
    /// and the two weight slots are distinguished by usage index 0 and 1. Adding or reordering a
    /// field requires updating these offsets to match.
    /// </summary>
    public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
        new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
        new VertexElement(32, VertexElementFormat.Single, VertexElementUsage.BlendIndices, 0),
        new VertexElement(36, VertexElementFormat.Single, VertexElementUsage.BlendIndices, 1),
        new VertexElement(40, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 0),
        new VertexElement(44, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 1)
    );
}
