using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// CPU-resident mesh + GPU texture + cached vertex/index buffers.
    /// </summary>
    public class LoadedMesh : IDisposable
    {
        /// <summary>Motion-source mesh installed by a coverage view.
        /// It is never published as a normal drawable mesh.</summary>
        internal LoadedMesh SecondaryMotionSourceMesh;

        /// <summary>Hair-only device geometry.</summary>
        internal RenraDex.Game.Rendering.Hair.HairGpuGeometry CachedHairGpu;

        /// <summary>Device cache for CPU vertex deformations.</summary>
        internal CacheGpuGeometry CachedVertexGpu;

        /// <summary>Coverage view: bind data are shared, triangles are the given
        /// visible slice, and device buffers and owned textures stay with the source.</summary>
        internal LoadedMesh CreateCoverageView(int[] visibleIndices)
        {
            // A view is a shallow copy that drops the device caches, so a mesh already holding a
            // CPU vertex cache or its device buffers would lose per-frame deformation state; such
            // meshes are refused rather than copied.
            if (VertexCacheActive || CachedVertexGpu != null)
                throw new System.IO.InvalidDataException("Coverage of secondary-motion geometry requires a dedicated adapter.");
            // MemberwiseClone shares every reference field with the source, including vertices,
            // bone lists and tracks, so every device-owned field must be cleared below or Dispose
            // on the view would release the source's resources.
            var view = (LoadedMesh)MemberwiseClone();
            view.SourceIndices = visibleIndices;
            // Integer division drops a trailing partial triangle, so 10 indices give 3 primitives.
            view.PrimitiveCount = visibleIndices.Length / 3;
            // The visible-only slice cannot borrow the source mesh's device buffers.
            view.VertexBuffer = null;
            view.IndexBuffer = null;
            view.SharedModernPose = null;
            view.ModernSkin8 = null;
            view.CachedHairGpu = null;
            // Motion always resolves to the highest-detail ancestor: an existing motion source
            // wins, then the LOD source, then this mesh, so views of views and of LOD levels never
            // chain back through another view.
            view.SecondaryMotionSourceMesh = SecondaryMotionSourceMesh
                ?? LodSourceMesh ?? this;
            view.CachedVertexGpu = null;
            view.OwnedEnhancedTexture = null;
            // The view keeps the source's Texture reference but marks it as borrowed, so Dispose
            // on the view clears the reference without disposing the owned texture, which stays
            // with the source.
            view.BorrowsEnhancedTexture = true;
            // Clearing the pending pixels keeps texture enhancement from running again for a view
            // of a texture the source already holds.
            view.PendingTexturePixels = null;
            return view;
        }

        // ===== Rigid attachment PBR ========================================
        // `HasAuthoredRigidMaterial` false = a mesh that authors no material.
        public bool HasAuthoredRigidMaterial { get; set; }
        public float RigidMetallic { get; set; }
        /// <summary>
        /// Roughness defaults to fully rough, while metallic defaults to zero.
        /// </summary>
        public float RigidRoughness { get; set; } = 1.0f;

        /// <summary>Material/texture name of the mesh.</summary>
        public string MaterialName { get; set; } = string.Empty;

        /// <summary>Optional source-model switch for the Modern character track.</summary>
        public bool IsModern { get; set; }

        /// <summary>True for meshes that use full skinning.</summary>
        public bool UseFullSkinning { get; set; }

        internal ModernPoseGeometry SharedModernPose { get; set; }
        internal ModernSkin8Geometry ModernSkin8 { get; set; }
        public bool? MaterialDoubleSided { get; set; }
        public bool HasIndependentLodMaterial { get; set; }
        public Microsoft.Xna.Framework.Graphics.VertexBuffer VertexBuffer { get; set; }
        public Microsoft.Xna.Framework.Graphics.IndexBuffer IndexBuffer { get; set; }

        public int[] CompactGraphVertexMap { get; set; }

        public bool CompactMaterialSamplerOverride { get; set; }

        /// <summary>Enhanced texture owned by this mesh.</summary>
        internal System.IDisposable OwnedEnhancedTexture { get; set; }

        /// <summary>True when the mesh refers to an enhanced texture it does not own.</summary>
        public bool BorrowsEnhancedTexture { get; internal set; }
        /// <summary>
        /// Ownership is derived from the field, so it and BorrowsEnhancedTexture should not both be
        /// true for one mesh.
        /// </summary>
        public bool OwnsEnhancedTexture => OwnedEnhancedTexture != null;

        // Per-mesh UV addressing.
        public Microsoft.Xna.Framework.Graphics.TextureAddressMode TextureAddressU { get; set; }
        public Microsoft.Xna.Framework.Graphics.TextureAddressMode TextureAddressV { get; set; }

        /// <summary>Primitive index within the source .mod.</summary>
        public int PrimitiveIndex { get; set; }

        /// <summary>Per-vertex influences used for full skinning.</summary>
        public VertexSkinInfluences[] FullSkinInfluences { get; set; }

        /// <summary>
        /// True when the mesh uses a per-frame CPU vertex cache.
        /// </summary>
        public bool VertexCacheActive { get; set; }

        public int PrimitiveCount { get; set; }
        public int TextureId { get; set; }

        public Vector3 BoundsMin { get; set; }
        public Vector3 BoundsMax { get; set; }


        public Texture2D Texture { get; set; }
        public bool NeedsAlphaBlend { get; set; }
        public bool UsesAlphaMask { get; set; }

        public string Name { get; set; } = string.Empty;
        public Vector4 BaseColorFactor { get; set; } = Vector4.One;
        public Matrix InitialMatrix { get; set; } = Matrix.Identity;
        public VertexPositionNormalTextureSkinned[] SourceVertices { get; set; }
        public int[] SourceIndices { get; set; }

        /// <summary>Canonical texture resource key of the material.</summary>
        public string MaterialTextureResourceKey { get; internal set; } = string.Empty;
        public string SourceNodeName { get; set; } = string.Empty;
        public List<Matrix> BoneBaseMatrices { get; set; } = new();
        public List<int> BoneParentIndices { get; set; } = new();
        public SheetAnim Sheet { get; set; }
        public List<(int Primitive, float Alpha, bool AlphaOverride)> AlphaTrack { get; set; }
        public List<(int Primitive, int CellId)> CellTrack { get; set; }
        public List<(int Primitive, bool Visible)> DrawTrack { get; set; }
        public Vector2 UvStep { get; set; }
        public int LodLevel { get; set; }

        /// <summary>Highest-detail topological ancestor of a LOD mesh.</summary>
        public LoadedMesh LodSourceMesh { get; internal set; }

        /// <summary>For a LOD level, the source-vertex id for each level vertex.</summary>
        public int[] LodSourceVertexIndices { get; internal set; }

        /// <summary>
        /// Decoded top-mip pixels retained after GPU upload so the runtime
        /// enhancement can replace the texture.
        /// </summary>
        public Color[] PendingTexturePixels { get; set; }

        /// <summary>Source SHA-256 of the pending texture.</summary>
        public string PendingTextureSourceSha256 { get; set; } = string.Empty;
        /// <summary>Alpha profile for enhancement planning.</summary>
        public string PendingTextureAlphaProfile { get; set; } = "preserve-alpha";

        /// <summary>Pixel dimensions for <see cref="PendingTexturePixels"/>.</summary>
        public int PendingTextureWidth { get; set; }
        public int PendingTextureHeight { get; set; }
        /// <summary>Whether the pending pixels had mipmaps.</summary>
        public bool PendingTextureMipmap { get; set; }

        /// <summary>
        /// True when the indices use 32-bit format (large meshes).
        /// </summary>
        public bool Use32BitIndices { get; set; }

        public class SheetAnim
        {
            public int Cols, Rows;
            public float CellW, CellH;
            /// <summary>
            /// The divisor is clamped to at least 1, so a zero column or row count gives a pitch of
            /// 1 instead of infinity.
            /// </summary>
            public float PitchW => 1f / Math.Max(1, Cols);
            public float PitchH => 1f / Math.Max(1, Rows);
            /// <summary>
            /// The count is not clamped like the pitches, so a sheet with zero columns reports zero
            /// cells.
            /// </summary>
            public int CellCount => Cols * Rows;
            public int BaseCol, BaseRow;
        }

        /// <summary>
        /// Releases the mesh's device resources and enhanced texture.
        /// </summary>
        public void Dispose()
        {
            // Each cache is nulled after disposal so a second Dispose call skips it instead of
            // disposing it twice.
            SharedModernPose?.Dispose();
            SharedModernPose = null;
            ModernSkin8?.Dispose();
            ModernSkin8 = null;
            CachedHairGpu?.Dispose();
            CachedHairGpu = null;
            CachedVertexGpu?.Dispose();
            CachedVertexGpu = null;
            // The texture reference is cleared for both owned and borrowed textures, but only an
            // owned one is disposed; a borrower never disposes its source's texture.
            if (OwnedEnhancedTexture != null || BorrowsEnhancedTexture)
            {
                OwnedEnhancedTexture?.Dispose();
                OwnedEnhancedTexture = null;
                BorrowsEnhancedTexture = false;
                Texture = null;
            }
            // The vertex and index buffers are disposed but not nulled, so later code must not
            // draw this mesh after Dispose; a view carries null here and releases nothing of its
            // source.
            VertexBuffer?.Dispose();
            IndexBuffer?.Dispose();
        }
    }
}
