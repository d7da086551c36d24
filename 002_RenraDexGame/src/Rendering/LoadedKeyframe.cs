using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// A single keyframe loaded from SMD/ASE/ASF animation data.
    /// </summary>
    public struct LoadedKeyframe
    {
        public float Time;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        /// <summary>
        /// Nullable because a keyframe may carry no raw matrix; check HasValue before use.
        /// </summary>
        public Matrix? RawMatrix;
    }
}
