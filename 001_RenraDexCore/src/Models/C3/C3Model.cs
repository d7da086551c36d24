using System.Collections.Generic;
using System.Numerics;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.C3
{
    /// <summary>
    /// Represents a complete C3 model with skeleton and animations
    /// </summary>
    public class C3Model
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Only meshes that decoded at least one vertex are added by the parser.
        /// </summary>
        public List<C3Mesh> Meshes { get; } = new List<C3Mesh>();
        public string? TexturePath { get; set; }
        /// <summary>
        /// When a file holds several MOT sections, this is the one with the most bones.
        /// </summary>
        public C3Skeleton? Skeleton { get; set; }
        /// <summary>
        /// Holds only animations read alongside the current skeleton; replacing the skeleton clears
        /// this list.
        /// </summary>
        public List<C3Animation> Animations { get; } = new List<C3Animation>();

        /// <summary>
        /// False both when no skeleton was read and when one was read with zero bones.
        /// </summary>
        public bool HasSkeleton => Skeleton != null && Skeleton.Bones.Count > 0;
        public bool HasAnimations => Animations.Count > 0;
    }

    /// <summary>
    /// Represents a mesh within a C3 model
    /// </summary>
    public class C3Mesh
    {
        public string Name { get; set; } = string.Empty;
        public List<C3Vertex> Vertices { get; } = new List<C3Vertex>();
        public List<C3Face> Faces { get; } = new List<C3Face>();
        /// <summary>
        /// The raw section subtype byte, which selected the vertex layout used for this mesh.
        /// </summary>
        public int Subtype { get; set; }
    }

    /// <summary>
    /// Represents a face/triangle in a C3 mesh
    /// </summary>
    public struct C3Face
    {
        /// <summary>
        /// Indices into the owning mesh's vertex list; the parser does not range-check them.
        /// </summary>
        public ushort V1, V2, V3;

        public C3Face(ushort v1, ushort v2, ushort v3)
        {
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }
    }

    /// <summary>
    /// Represents a skeleton in a C3 model
    /// </summary>
    public class C3Skeleton
    {
        public List<C3Bone> Bones { get; } = new List<C3Bone>();
    }

    /// <summary>
    /// Represents a bone in a skeleton
    /// </summary>
    public class C3Bone
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Built from a 4x3 record with the last column forced to (0, 0, 0, 1), so it is affine.
        /// </summary>
        public Matrix4x4 Transform { get; set; } = Matrix4x4.Identity;
        public Vector3 Position { get; set; }
        /// <summary>
        /// -1 means root; the parser also maps out-of-range values and the 1.0f bit pattern to -1.
        /// </summary>
        public int ParentIndex { get; set; } = -1;
    }

    /// <summary>
    /// Represents an animation sequence in a C3 model
    /// </summary>
    public class C3Animation
    {
        public string Name { get; set; } = string.Empty;
        public List<C3Keyframe> Keyframes { get; } = new List<C3Keyframe>();
    }

    /// <summary>
    /// Represents a keyframe in an animation
    /// </summary>
    public class C3Keyframe
    {
        /// <summary>
        /// Seconds, taken as the frame index divided by 30.
        /// </summary>
        public float Time { get; set; }
        /// <summary>
        /// One entry per bone, in the same order as the skeleton's bone list.
        /// </summary>
        public List<Quaternion> Rotations { get; } = new List<Quaternion>();
        public List<Vector3> Positions { get; } = new List<Vector3>();
    }
}
