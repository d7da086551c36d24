/*
 * Builds a copy of an animation whose tracks address a model skeleton by bone name instead of by
 * the animation skeleton's indices. Bones are matched case-insensitively, and animation bones with
 * no match are dropped. Where a run of dropped bones sits directly above a matched bone, their
 * motion is folded into that bone's keyframes. SampleAt supplies those ancestor poses at each of
 * the child's keyframe times.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Animation;

/// <summary>
/// Remaps animation tracks from a source skeleton (e.g. generic walk.glb) to
/// a target model skeleton when bone names match instead of indices.
/// Missing source bones are collapsed by composing their keyframes into surviving children.
/// </summary>
public static class BoneRemapper
{
    /// <summary>
    /// Returns null only when no animation-skeleton bone name matches a model bone. A matched bone
    /// without a track still counts, so the result can hold no tracks.
    /// </summary>
    public static LoadedAnimation? Remap(LoadedAnimation sourceAnim, LoadedSkeleton animSkeleton, LoadedSkeleton modelSkeleton)
    {
        // Build name→index map for the target model
        var modelBoneMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // When names repeat, the last model bone with that name wins.
        for (int i = 0; i < modelSkeleton.Bones.Count; i++)
            modelBoneMap[modelSkeleton.Bones[i].Name] = i;

        // Build source track lookup by bone index in the animation skeleton
        var sourceTrackMap = new Dictionary<int, LoadedBoneAnimation>();
        foreach (var track in sourceAnim.BoneAnimations)
            sourceTrackMap[track.BoneIndex] = track;

        // Identify source skeleton bones that are missing from the target model
        var missingIndices = new HashSet<int>();
        for (int i = 0; i < animSkeleton.Bones.Count; i++)
        {
            if (!modelBoneMap.ContainsKey(animSkeleton.Bones[i].Name))
                missingIndices.Add(i);
        }

        // For each surviving source bone, collect the chain of missing ancestors directly above it
        var survivorChains = new Dictionary<int, List<int>>();
        for (int i = 0; i < animSkeleton.Bones.Count; i++)
        {
            if (missingIndices.Contains(i)) continue;
            if (!modelBoneMap.ContainsKey(animSkeleton.Bones[i].Name)) continue;

            var chain = new List<int>();
            int parent = animSkeleton.Bones[i].ParentIndex;
            // Walks upward while parents are missing, stopping at the root (a negative parent
            // index) or at the first ancestor that exists in the model.
            while (parent >= 0 && missingIndices.Contains(parent))
            {
                chain.Add(parent);
                parent = animSkeleton.Bones[parent].ParentIndex;
            }
            if (chain.Count > 0)
            {
                // Reversed so the chain runs from the highest missing ancestor down to the direct
                // parent, the order the composition below multiplies in.
                chain.Reverse();
                survivorChains[i] = chain;
            }
        }

        var remapped = new LoadedAnimation
        {
            Name = sourceAnim.Name,
            Duration = sourceAnim.Duration,
            FrameRate = sourceAnim.FrameRate,
            IsLooping = sourceAnim.IsLooping
        };

        int remappedBones = 0;
        for (int si = 0; si < animSkeleton.Bones.Count; si++)
        {
            if (!modelBoneMap.TryGetValue(animSkeleton.Bones[si].Name, out int targetBoneIndex)) continue;
            if (!sourceTrackMap.TryGetValue(si, out var track)) { remappedBones++; continue; }

            if (survivorChains.TryGetValue(si, out var ancestorChain))
            {
                var composed = new LoadedBoneAnimation { BoneIndex = targetBoneIndex };
                foreach (var kf in track.Keyframes)
                {
                    var composedPos = Vector3.Zero;
                    var composedRot = Quaternion.Identity;
                    var composedScale = Vector3.One;

                    // Folds ancestors top-down: each ancestor position is rotated by the rotation
                    // gathered so far, and then its rotation and scale are multiplied in. An
                    // ancestor without a track acts as identity.
                    foreach (int ancestorIdx in ancestorChain)
                    {
                        if (!sourceTrackMap.TryGetValue(ancestorIdx, out var ancestorTrack)) continue;
                        var ancestorKf = SampleAt(ancestorTrack, kf.Time);
                        composedPos += Vector3.Transform(ancestorKf.Position, Matrix.CreateFromQuaternion(composedRot));
                        composedRot = composedRot * ancestorKf.Rotation;
                        composedScale = composedScale * ancestorKf.Scale;
                    }

                    // The output keeps only the child's keyframe times, so ancestor motion between
                    // them is reduced to interpolated samples.
                    composed.Keyframes.Add(new LoadedKeyframe
                    {
                        Time = kf.Time,
                        Position = composedPos + Vector3.Transform(kf.Position, Matrix.CreateFromQuaternion(composedRot)),
                        Rotation = composedRot * kf.Rotation,
                        Scale = composedScale * kf.Scale,
                    });
                }
                remapped.BoneAnimations.Add(composed);
            }
            else
            {
                var newTrack = new LoadedBoneAnimation { BoneIndex = targetBoneIndex };
                // A bone with no missing parents reuses the source keyframes as they are; only the
                // bone index changes.
                newTrack.Keyframes.AddRange(track.Keyframes);
                remapped.BoneAnimations.Add(newTrack);
            }

            remappedBones++;
        }

        return remappedBones > 0 ? remapped : null;
    }

    /// <summary>
    /// Clamps outside the key range, and between the two surrounding keys interpolates positions
    /// and scales linearly and rotations spherically. An empty track gives the identity pose.
    /// </summary>
    private static LoadedKeyframe SampleAt(LoadedBoneAnimation boneAnim, float time)
    {
        var kfs = boneAnim.Keyframes;
        if (kfs.Count == 0)
            return new LoadedKeyframe { Position = Vector3.Zero, Rotation = Quaternion.Identity, Scale = Vector3.One };
        if (kfs.Count == 1 || time <= kfs[0].Time) return kfs[0];
        if (time >= kfs[^1].Time) return kfs[^1];

        for (int i = 0; i < kfs.Count - 1; i++)
        {
            if (time >= kfs[i].Time && time <= kfs[i + 1].Time)
            {
                // For example, keys at 0.2 and 0.6 sampled at 0.3 give t = 0.25, a quarter of the
                // way from the first key.
                float t = (time - kfs[i].Time) / (kfs[i + 1].Time - kfs[i].Time);
                return new LoadedKeyframe
                {
                    Time = time,
                    Position = Vector3.Lerp(kfs[i].Position, kfs[i + 1].Position, t),
                    Rotation = Quaternion.Slerp(kfs[i].Rotation, kfs[i + 1].Rotation, t),
                    Scale = Vector3.Lerp(kfs[i].Scale, kfs[i + 1].Scale, t),
                };
            }
        }

        // Reached only when no pair of keys brackets the time, such as when keys are out of time
        // order.
        return kfs[^1];
    }
}
