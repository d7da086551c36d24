using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RenraDex.Core;
using RenraDex.Core.Models.C3;
using RenraDex.Core.Modern;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Handles skeletal animation for 3D models.
    /// Computes bone transforms based on keyframe animation data.
    /// </summary>
    public class SkeletonAnimator
    {
        /// <summary>
        /// Toggle - controls whether bones use parent.LocalTransform * child.LocalTransform
        /// </summary>
        public bool UseParentHierarchy { get; set; } = true;

        /// <summary>
        /// Multiply bone poses by the inverse bind pose before uploading skin matrices.
        /// When disabled, the optional bone base matrices are applied instead.
        /// </summary>
        public bool UseInverseBindPose { get; set; } = false;

        /// <summary>
        /// Reflects keyframe motion across the X axis, mirroring every
        /// animation's poses. Bind poses of bones without keyframes pass
        /// through unchanged.
        /// </summary>
        public bool MirrorAnimationX { get; set; } = false;

        /// <summary>
        /// Current skeleton being animated.
        /// </summary>
        public LoadedSkeleton? Skeleton => _skeleton;

        /// <summary>
        /// Current animation being played.
        /// </summary>
        public LoadedAnimation? CurrentAnimation => _currentAnimation;

        /// <summary>
        /// Current animation time in seconds.
        /// </summary>
        public float AnimationTime => _animationTime;

        /// <summary>
        /// Animation playback speed multiplier.
        /// </summary>
        public float AnimationSpeed
        {
            get => _animationSpeed;
            set => _animationSpeed = value;
        }

        /// <summary>
        /// Whether animation is currently playing.
        /// </summary>
        public bool IsPlaying => _isPlaying;

        /// <summary>
        /// Temporary playback-loop override.
        /// null preserves the authored clip behavior.
        /// </summary>
        public bool? LoopingOverride { get; set; }

        /// <summary>
        /// Computed skin matrices for the shader (in skeleton order).
        /// </summary>
        public Matrix[] SkinMatrices => _skinMatrices;

        /// <summary>Copies the current local bone transforms into the destination.</summary>
        internal void CopyLocalPose(System.Span<Matrix> destination)
        {
            if (destination.Length != _localTransforms.Length) throw new ArgumentException("Local pose destination has a different bone count.", nameof(destination));
            _localTransforms.CopyTo(destination);
        }

        /// <summary>
        /// Number of bones in skeleton.
        /// </summary>
        public int BoneCount => _skeleton.Bones.Count;

        // Cached indices of the two upper-arm bones whose rotation a fitted clip
        // overrides (see SetArmPoseFits).
        private int _rightUpperArm;
        private int _leftUpperArm;
        private ArmFit[] _armFits = System.Array.Empty<ArmFit>();

        /// <summary>
        /// Passing null clears all fits. Both upper-arm bones must exist, otherwise this throws
        /// before any state changes, so a failed call keeps the old fits.
        /// </summary>
        internal void SetArmPoseFits(System.Collections.Generic.IReadOnlyList<RenraDex.Core.Modern.ModernArmPoseFit> fits)
        {
            if (fits == null) { _armFits = System.Array.Empty<ArmFit>(); return; }
            (int r, int l) = (GetRequiredBoneIndex("upperarm_r"), GetRequiredBoneIndex("upperarm_l"));
            // Each fit is matched to a clip by name equality at pose time. Only the first matching
            // fit applies.
            _armFits = fits.Select(f => new ArmFit(f.Clip, CreateRotationFromQuaternion(f.Right), CreateRotationFromQuaternion(f.Left))).ToArray();
            (_rightUpperArm, _leftUpperArm) = (r, l);
        }

        /// <summary>
        /// This rotates the bone in place by keeping its translation, so it turns about its own
        /// joint rather than about the parent origin.
        /// </summary>
        private void RotateAtPivot(int index, Matrix rotation) { ref var m = ref _localTransforms[index]; var pivot = m.Translation; m = m * rotation; m.Translation = pivot; }

        public bool IsPoseTransitioning => _poseTransitionDuration > 0f && _poseTransitionElapsed < _poseTransitionDuration;
        public float PoseTransitionWeight => _poseTransitionDuration <= 0f ? 1f : Math.Clamp(_poseTransitionElapsed / _poseTransitionDuration, 0f, 1f);
        public LoadedAnimation? PoseTransitionSourceAnimation { get; private set; }
        public long PoseTransitionVersion { get; private set; }

        private readonly record struct ArmFit(string Clip, Matrix Right, Matrix Left);

        public SkeletonAnimator(LoadedSkeleton skeleton)
        {
            _skeleton = skeleton;
            _boneTransforms = new Matrix[skeleton.Bones.Count];
            _localTransforms = new Matrix[skeleton.Bones.Count];
            _skinMatrices = new Matrix[skeleton.Bones.Count];
            _boneComputed = new bool[skeleton.Bones.Count];
            _localBindPoses = new Matrix[skeleton.Bones.Count];
            ResetToBindPose();
        }

        /// <summary>
        /// Set bone base matrices that get multiplied with computed transforms.
        /// This handles mesh twist/scale corrections that are separate from animation.
        /// </summary>
        public void SetBoneBaseMatrices(List<Matrix>? matrices)
        {
            if (matrices == null || matrices.Count == 0)
            {
                _boneBaseMatrices = null;
                return;
            }

            // A short list is padded with identity, so bones past its end get no correction. Extra
            // entries are ignored.
            _boneBaseMatrices = new Matrix[_skeleton.Bones.Count];
            for (int i = 0; i < _skeleton.Bones.Count; i++)
            {
                _boneBaseMatrices[i] = i < matrices.Count ? matrices[i] : Matrix.Identity;
            }
        }

        /// <summary>
        /// Local bind poses are parent-relative only when the hierarchy is used, so that
        /// multiplying back up the chain restores the absolute bind pose. In flat mode they are the
        /// absolute bind poses.
        /// </summary>
        private void EnsureLocalBindPoses()
        {
            if (!_localBindPosesDirty) return;
            _localBindPosesDirty = false;

            // A null or short array is reallocated to the current bone count.
            if (_localBindPoses == null || _localBindPoses.Length < _skeleton.Bones.Count)
                _localBindPoses = new Matrix[_skeleton.Bones.Count];

            for (int i = 0; i < _skeleton.Bones.Count; i++)
            {
                var bone = _skeleton.Bones[i];
                if (UseParentHierarchy && bone.ParentIndex >= 0 && bone.ParentIndex < _skeleton.Bones.Count)
                {
                    // Row-major convention: local = bindPose * inverse(parentBindPose), so local *
                    // parentBindPose equals bindPose.
                    var parentBindPoseInv = Matrix.Invert(_skeleton.Bones[bone.ParentIndex].BindPose);
                    _localBindPoses[i] = bone.BindPose * parentBindPoseInv;
                }
                else
                {
                    _localBindPoses[i] = bone.BindPose;
                }
            }
        }
        
        /// <summary>
        /// Set animation to play.
        /// </summary>
        public void SetAnimation(LoadedAnimation? animation)
        {
            // Any direct clip change ends a running blend. The captured source pose is only
            // meaningful to the caller that set it up, which is SetAnimationWithTransition.
            bool wasTransitioning = _poseTransitionDuration > 0f;
            _poseTransitionDuration = _poseTransitionElapsed = 0f;
            PoseTransitionSourceAnimation = null;
            // Setting the same clip keeps its clock and play state. It only re-poses when a blend
            // was just dropped, so the frozen blended pose does not linger.
            if (ReferenceEquals(_currentAnimation, animation))
            {
                if (wasTransitioning) ForceUpdatePose();
                return;
            }

            _currentAnimation = animation;
            _animationTime = 0f;
            _isPlaying = animation != null;
            // The local bind poses are rebuilt lazily, after the next clip change, because
            // UseParentHierarchy may have been toggled since they were cached.
            _localBindPosesDirty = true;
            if (animation != null)
            {
                // The lookup is sized to the larger of the bone count and the highest track index,
                // so out-of-range tracks still fit. Only indices below the bone count are ever
                // read.
                int maxIdx = _skeleton.Bones.Count;
                foreach (var bt in animation.BoneAnimations)
                    if (bt.BoneIndex >= maxIdx) maxIdx = bt.BoneIndex + 1;

                if (_boneAnimationLookup == null || _boneAnimationLookup.Length < maxIdx)
                    _boneAnimationLookup = new LoadedBoneAnimation?[maxIdx];
                else
                    Array.Clear(_boneAnimationLookup, 0, _boneAnimationLookup.Length);

                foreach (var bt in animation.BoneAnimations)
                    if (bt.BoneIndex >= 0 && bt.BoneIndex < _boneAnimationLookup.Length)
                        _boneAnimationLookup[bt.BoneIndex] = bt;
            }
            else
            {
                _boneAnimationLookup = null;
            }
            if (wasTransitioning) ForceUpdatePose();
        }

        /// <summary>
        /// Replace the current clip, blending over the given duration from every
        /// captured local bone transform.
        /// </summary>
        public void SetAnimationWithTransition(LoadedAnimation animation, float seconds = 0.18f)
        {
            ArgumentNullException.ThrowIfNull(animation);
            if (!float.IsFinite(seconds) || seconds < 0f) throw new ArgumentOutOfRangeException(nameof(seconds));
            // A zero duration is a hard cut. It skips the capture and the decompose check
            // entirely.
            if (seconds == 0f)
            {
                SetAnimation(animation);
                ForceUpdatePose();
                return;
            }
            // Blending to the clip already playing does nothing. Its clock is not reset.
            if (ReferenceEquals(_currentAnimation, animation)) return;

            _transitionFromLocal ??= new Matrix[_localTransforms.Length];
            _transitionFromTranslation ??= new Vector3[_localTransforms.Length];
            _transitionFromScale ??= new Vector3[_localTransforms.Length];
            _transitionFromRotation ??= new Quaternion[_localTransforms.Length];
            // The source pose is the current local pose, including any in-progress blend or arm
            // fit, so interrupting a blend continues smoothly from where it was.
            for (int i = 0; i < _localTransforms.Length; i++)
            {
                Matrix local = _localTransforms[i];
                if (!local.Decompose(out Vector3 scale, out Quaternion rotation, out Vector3 position)) throw new InvalidOperationException("Pose transitions require decomposable local TRS transforms.");
                _transitionFromLocal[i] = local;
                _transitionFromScale[i] = scale;
                _transitionFromRotation[i] = Quaternion.Normalize(rotation);
                _transitionFromTranslation[i] = position;
            }

            var oldAnimation = _currentAnimation;
            SetAnimation(animation);
            // SetAnimation clears the source field, so it is restored after that call.
            PoseTransitionSourceAnimation = oldAnimation;
            PoseTransitionVersion++;
            _poseTransitionElapsed = 0f;
            _poseTransitionDuration = seconds;
            ForceUpdatePose();
        }

        /// <summary>
        /// Plays a clip from zero. A duration of zero is an exact hard restart;
        /// a positive duration blends from the retained source pose and then
        /// restarts the requested clip from time zero.
        /// </summary>
        public void RestartAnimationWithTransition(LoadedAnimation animation, float seconds = 0f)
        {
            ArgumentNullException.ThrowIfNull(animation);
            if (!float.IsFinite(seconds) || seconds < 0f) throw new ArgumentOutOfRangeException(nameof(seconds));
            var oldAnimation = _currentAnimation;
            // Nulling the current clip defeats the same-clip early return in
            // SetAnimationWithTransition, so the clip restarts from time zero even when it is
            // already playing.
            _currentAnimation = null;
            SetAnimationWithTransition(animation, seconds);
            // The source recorded by the inner call would be null because the current clip was
            // cleared. The real previous clip is restored here.
            if (IsPoseTransitioning) PoseTransitionSourceAnimation = oldAnimation;
            ForceUpdatePose();
        }

        public void CancelPoseTransition()
        {
            // When no blend is running, nothing is recomputed.
            if (_poseTransitionDuration <= 0f) return;
            _poseTransitionDuration = _poseTransitionElapsed = 0f;
            ForceUpdatePose();
        }

        /// <summary>
        /// Legacy hook: cancels any pose transition, resets the clip clock and
        /// plays while an animation is given.
        /// </summary>
        public void SetAnimation(McmAnimation? mcmAnimation)
        {
            // This overload has no clip data. It only resets timing and play state, and it cancels
            // a blend so that no stale source pose stays applied.
            if (_poseTransitionDuration > 0f) CancelPoseTransition();
            _animationTime = 0f;
            _isPlaying = mcmAnimation != null;
        }

        /// <summary>
        /// Start animation playback.
        /// </summary>
        public void Play() => _isPlaying = true;

        /// <summary>
        /// Pause animation playback.
        /// </summary>
        public void Pause() => _isPlaying = false;

        /// <summary>
        /// Stop animation and reset to bind pose.
        /// </summary>
        public void Stop()
        {
            _isPlaying = false;
            _animationTime = 0;
            ResetToBindPose();
        }

        /// <summary>
        /// Force recompute bone transforms for the current animation time.
        /// Call this after SetAnimation() but before Draw().
        /// </summary>
        public void ForceUpdatePose()
        {
            if (_currentAnimation != null)
                UpdateBoneTransforms();
            else
                ResetToBindPose();
        }

        /// <summary>
        /// Set the current time based on a normalized progress (0.0 to 1.0).
        /// Immediately updates the bone transforms.
        /// </summary>
        public void SetNormalizedTime(float normalizedTime)
        {
            if (_currentAnimation == null) return;
            normalizedTime = Math.Clamp(normalizedTime, 0f, 1f);
            // With a duration of 2, a normalized time of 0.25 maps to 0.5 seconds. Input is
            // clamped first, so values outside 0 to 1 pin to the clip ends.
            _animationTime = normalizedTime * _currentAnimation.Duration;
            UpdateBoneTransforms();
        }

        /// <summary>
        /// Update animation playback.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            Update((float)gameTime.ElapsedGameTime.TotalSeconds);
        }

        /// <summary>
        /// Update animation playback with delta time.
        /// </summary>
        public void Update(float deltaTime)
        {
            Update(deltaTime, recomputeBones: true);
        }

        /// <summary>
        /// Advance the clip clock, optionally without rebuilding bone matrices.
        /// </summary>
        public void Update(float deltaTime, bool recomputeBones)
        {
            // A transition keeps advancing while playback is paused, so a blend into a stopped
            // clip still finishes.
            if (_currentAnimation == null || !_isPlaying && !IsPoseTransitioning) return;

            // Elapsed time is clamped to the duration, so the final recompute sees a weight of
            // exactly 1. Non-finite or non-positive deltas leave the blend where it is.
            if (IsPoseTransitioning && float.IsFinite(deltaTime) && deltaTime > 0f)
            {
                _poseTransitionElapsed = Math.Min(_poseTransitionDuration, _poseTransitionElapsed + deltaTime);
            }
            if (_isPlaying)
            {
                // The speed multiplier scales only the clip clock. The pose blend above uses the
                // raw delta, so a blend takes the same wall time at any playback speed.
                deltaTime *= _animationSpeed;
                _animationTime += deltaTime;
                if (_animationTime >= _currentAnimation.Duration)
                {
                    // LoopingOverride, when set, wins over the clip's own flag. Modulo keeps the
                    // overshoot, so with a duration of 2 and a time of 2.3 playback resumes at
                    // 0.3.
                    if (LoopingOverride ?? _currentAnimation.IsLooping)
                        _animationTime %= _currentAnimation.Duration;
                    else
                    {
                        // A non-looping clip clamps to its last frame and stops, which leaves the
                        // final pose held.
                        _animationTime = _currentAnimation.Duration;
                        _isPlaying = false;
                    }
                }
            }
            if (recomputeBones)
                UpdateBoneTransforms();
        }

        private void UpdateBoneTransforms()
        {
            if (_currentAnimation == null) { ResetToBindPose(); return; }

            if (!_hasLoggedAnimationDiagnostics)
            {
                LogAnimationDiagnostics();
                _hasLoggedAnimationDiagnostics = true;
            }
            Array.Clear(_boneComputed, 0, _boneComputed.Length);
            
            // First pass: compute LOCAL transforms for all bones from the keyframe timeline.
            for (int i = 0; i < _skeleton.Bones.Count; i++)
            {
                var bone = _skeleton.Bones[i];
                LoadedBoneAnimation? boneAnim = null;
                if (_boneAnimationLookup != null && i < _boneAnimationLookup.Length)
                    boneAnim = _boneAnimationLookup[i];

                // A bone with no track, or with an empty track, falls back to its local bind pose,
                // which holds it in its rest relation to its parent.
                if (boneAnim != null && boneAnim.Keyframes.Count > 0)
                {
                    Matrix localPose;
                    if (boneAnim.HasRawMatrices)
                    {
                        localPose = boneAnim.GetRawMatrixAtTime(_animationTime);
                    }
                    else
                    {
                        var (position, rotation, scale) = boneAnim.GetTransformAtTime(_animationTime);
                        
                        // Apply position scaling (for animation debugging)
                        position = position * KeyframePositionScale;
                        
                        // Ensure quaternion is normalized
                        rotation.Normalize();
                        
                        // Build local transform matrix: Scale * Rotation * Translation
                        localPose = Matrix.CreateScale(scale) 
                                  * Matrix.CreateFromQuaternion(rotation) 
                                  * Matrix.CreateTranslation(position);
                    }

                    // Conjugating by the reflection on both sides mirrors the motion while keeping
                    // the matrix a proper local transform. Bind-pose fallbacks skip this.
                    if (MirrorAnimationX)
                        localPose = MirrorX * localPose * MirrorX; // See MirrorX rationale

                    _localTransforms[i] = localPose;
                }
                else
                {
                    // No keyframes: use the pre-calculated local bind pose
                    EnsureLocalBindPoses();
                    _localTransforms[i] = _localBindPoses[i];
                }
            }

            // Apply the fitted upper-arm rotations for the current clip, if any.
            foreach (var fit in _armFits)
                if (fit.Clip == _currentAnimation.Name) { RotateAtPivot(_rightUpperArm, fit.Right); RotateAtPivot(_leftUpperArm, fit.Left); break; }

            if (_poseTransitionDuration > 0f)
            {
                float t = Math.Clamp(_poseTransitionElapsed / _poseTransitionDuration, 0f, 1f);
                // Weight 0 copies the captured source pose verbatim, so the first frame after a
                // switch shows exactly the pose that was on screen, with no decompose round-trip
                // error.
                if (t <= 0f) Array.Copy(_transitionFromLocal!, _localTransforms, _localTransforms.Length);
                else if (t < 1f)
                    for (int i = 0; i < _localTransforms.Length; i++)
                    {
                        // Decompose fails for matrices with shear or a degenerate scale. A clip
                        // producing one of these cannot be blended and throws instead of popping.
                        if (!_localTransforms[i].Decompose(out Vector3 scale, out Quaternion rotation, out Vector3 position)) throw new InvalidOperationException("Pose transitions require decomposable incoming TRS transforms.");
                        // Both quaternions are normalized because Decompose can return slightly
                        // off-unit values. Slerp between non-unit inputs would scale the rotation
                        // matrix.
                        rotation = Quaternion.Normalize(Quaternion.Slerp(_transitionFromRotation![i], Quaternion.Normalize(rotation), t));
                        // Scale and translation blend linearly while rotation slerps. At t=0.5 a
                        // bone moving from x=0 to x=10 sits at x=5 with the halfway rotation.
                        _localTransforms[i] = Matrix.CreateScale(Vector3.Lerp(_transitionFromScale![i], scale, t)) * Matrix.CreateFromQuaternion(rotation) * Matrix.CreateTranslation(Vector3.Lerp(_transitionFromTranslation![i], position, t));
                    }
                else _poseTransitionDuration = _poseTransitionElapsed = 0f;
            }

            // Without the hierarchy each local transform is used directly as the world transform.
            if (UseParentHierarchy)
            {
                // Second pass: compute WORLD transforms by walking parent chains
                for (int i = 0; i < _skeleton.Bones.Count; i++)
                {
                    ComputeBoneWorldTransform(i);
                }
            }
            else
            {
                for (int i = 0; i < _skeleton.Bones.Count; i++)
                    _boneTransforms[i] = _localTransforms[i];
            }

            // Store in skeleton bones
            for (int i = 0; i < _skeleton.Bones.Count; i++)
            {
                _skeleton.Bones[i].CurrentTransform = _boneTransforms[i];
            }

            // Compute skin matrices.
            for (int i = 0; i < _skeleton.Bones.Count; i++)
            {
                var bone = _skeleton.Bones[i];
                Matrix skinPose;
                if (UseInverseBindPose)
                    skinPose = bone.InverseBindPose * _boneTransforms[i];
                else
                {
                    skinPose = _boneTransforms[i];
                    if (_boneBaseMatrices != null && i < _boneBaseMatrices.Length)
                        skinPose *= _boneBaseMatrices[i];
                }
                // A non-finite or far-off skin matrix is replaced by identity, so one bad bone
                // renders at rest instead of exploding the mesh.
                _skinMatrices[i] = IsReasonableSkinMatrix(skinPose) ? skinPose : Matrix.Identity;
            }
        }

        /// <summary>
        /// Compute world transform for a bone using parent chain.
        /// </summary>
        private void ComputeBoneWorldTransform(int boneIndex)
        {
            // Out-of-range indices are skipped. They come from parent indices that have already
            // been range-checked, so only bad input reaches this.
            if (boneIndex < 0 || boneIndex >= _skeleton.Bones.Count)
                return;
                
            // Memoization: each bone is computed once per pass, and recursing to a parent already
            // done returns immediately.
            if (_boneComputed[boneIndex])
                return;

            var bone = _skeleton.Bones[boneIndex];
            
            // If bone has valid parent, multiply parent world with our local
            // If bone has no valid parent (or invalid parent), use local directly (makes it a root)
            if (bone.ParentIndex >= 0 && bone.ParentIndex < _skeleton.Bones.Count && bone.ParentIndex != boneIndex)
            {
                // Ensure parent is computed first
                ComputeBoneWorldTransform(bone.ParentIndex);
                // Matrix multiplication order depends on whether vectors are row or column major
                // In XNA/MonoGame (row-major), World = Local * Parent
                _boneTransforms[boneIndex] = _localTransforms[boneIndex] * _boneTransforms[bone.ParentIndex];
            }
            else
            {
                _boneTransforms[boneIndex] = _localTransforms[boneIndex];
            }

            _boneComputed[boneIndex] = true;
        }
        
        /// <summary>
        /// Log diagnostic information about animation data to diagnose animation issues.
        /// </summary>
        private void LogAnimationDiagnostics()
        {
            if (_currentAnimation == null)
                return;

            LogFile.WriteVerbose("[ANIM-DIAG] === Animation Diagnostics ===");
            LogFile.WriteVerbose($"[ANIM-DIAG] UseParentHierarchy: {UseParentHierarchy} (toggle with H key)");
            LogFile.WriteVerbose($"[ANIM-DIAG] KeyframePositionScale: {KeyframePositionScale} (toggle with K key)");
            LogFile.WriteVerbose($"[ANIM-DIAG] Skeleton bones: {_skeleton.Bones.Count}");
            LogFile.WriteVerbose($"[ANIM-DIAG] Animation bone tracks: {_currentAnimation.BoneAnimations.Count}");
            LogFile.WriteVerbose($"[ANIM-DIAG] Animation duration: {_currentAnimation.Duration:F2}s");

            // Check skeleton bone hierarchy
            int rootBones = 0;
            int validParentBones = 0;
            for (int i = 0; i < _skeleton.Bones.Count; i++)
            {
                var bone = _skeleton.Bones[i];
                if (bone.ParentIndex < 0)
                    rootBones++;
                else if (bone.ParentIndex < _skeleton.Bones.Count)
                    validParentBones++;
            }
            LogFile.WriteVerbose($"[ANIM-DIAG] Parent hierarchy: {rootBones} root bones, {validParentBones} bones with valid parents");

            LogFile.WriteVerbose("[ANIM-DIAG] --- First Keyframe Values (t=0) ---");
            for (int i = 0; i < Math.Min(6, _currentAnimation.BoneAnimations.Count); i++)
            {
                var boneAnim = _currentAnimation.BoneAnimations[i];
                if (boneAnim.Keyframes.Count > 0)
                {
                    var kf = boneAnim.Keyframes[0];
                    LogFile.WriteVerbose($"[ANIM-DIAG] BoneTrack[{i}] Index={boneAnim.BoneIndex}: " +
                        $"Pos=({kf.Position.X:F2},{kf.Position.Y:F2},{kf.Position.Z:F2}), " +
                        $"Rot=({kf.Rotation.X:F3},{kf.Rotation.Y:F3},{kf.Rotation.Z:F3},{kf.Rotation.W:F3}), " +
                        $"Scale=({kf.Scale.X:F2},{kf.Scale.Y:F2},{kf.Scale.Z:F2})");
                }
            }

            LogFile.WriteVerbose("[ANIM-DIAG] --- Skeleton Bind Pose vs LocalPosition vs Keyframe ---");
            for (int i = 0; i < Math.Min(6, _skeleton.Bones.Count); i++)
            {
                var bone = _skeleton.Bones[i];
                var bindPos = bone.BindPose.Translation;
                var localPos = bone.LocalPosition;

                // Find corresponding keyframe
                Vector3 kfPos = Vector3.Zero;
                // This pairs skeleton bone i with track i by position rather than by BoneIndex.
                if (_currentAnimation != null && i < _currentAnimation.BoneAnimations.Count)
                {
                    var ba = _currentAnimation.BoneAnimations[i];
                    if (ba.Keyframes.Count > 0)
                        kfPos = ba.Keyframes[0].Position;
                }

                LogFile.WriteVerbose($"[ANIM-DIAG] Bone[{i}] '{bone.Name}': " +
                    $"BindPos=({bindPos.X:F2},{bindPos.Y:F2},{bindPos.Z:F2}), " +
                    $"LocalPos=({localPos.X:F2},{localPos.Y:F2},{localPos.Z:F2}), " +
                    $"Keyframe0=({kfPos.X:F2},{kfPos.Y:F2},{kfPos.Z:F2})");
            }

            // Check how many bone animation indices match skeleton bone indices
            LogFile.WriteVerbose("[ANIM-DIAG] --- Bone Index Mapping Check ---");
            int matchCount = 0;
            int mismatchCount = 0;
            for (int i = 0; i < Math.Min(48, _currentAnimation.BoneAnimations.Count); i++)
            {
                var boneAnim = _currentAnimation.BoneAnimations[i];
                // Track indices outside the skeleton are skipped.
                if (boneAnim.BoneIndex >= 0 && boneAnim.BoneIndex < _skeleton.Bones.Count)
                {
                    var bone = _skeleton.Bones[boneAnim.BoneIndex];
                    var bindPos = bone.BindPose.Translation;
                    var kfPos = boneAnim.Keyframes.Count > 0 ? boneAnim.Keyframes[0].Position : Vector3.Zero;

                    float dist = Vector3.Distance(bindPos, kfPos);
                    // Within 10 units the bind and keyframe positions are counted as matching.
                    if (dist < 10f)
                        matchCount++;
                    else
                        mismatchCount++;
                }
            }
            LogFile.WriteVerbose($"[ANIM-DIAG] Bind pose vs keyframe position: {matchCount} close, {mismatchCount} different");
            LogFile.WriteVerbose($"[ANIM-DIAG] (If most are 'close', keyframes are likely absolute poses)");
            LogFile.WriteVerbose($"[ANIM-DIAG] (If most are 'different', keyframes are likely deltas)");

            // LEFT/RIGHT BONE TRACKING TEST
            LogFile.WriteVerbose("[MIRROR-TRACK] === Left/Right Bone Analysis ===");
            LogFile.WriteVerbose($"[MIRROR-TRACK] Animation: {_currentAnimation.Name}");

            // Track X-axis positions (negative = left, positive = right)
            var boneMovementSummary = new List<(int Index, float BindX, float RotationDelta, int KeyframeCount)>();
            for (int i = 0; i < _currentAnimation.BoneAnimations.Count; i++)
            {
                var boneAnim = _currentAnimation.BoneAnimations[i];
                var boneIdx = boneAnim.BoneIndex;
                if (boneIdx >= 0 && boneIdx < _skeleton.Bones.Count)
                {
                    var bone = _skeleton.Bones[boneIdx];
                    var bindPos = bone.BindPose.Translation;
                    float bindX = bindPos.X;

                    // Check if this bone has significant movement
                    float totalRotationDelta = 0f;
                    if (boneAnim.Keyframes.Count >= 2)
                    {
                        var q1 = boneAnim.Keyframes[0].Rotation;
                        var q2 = boneAnim.Keyframes[boneAnim.Keyframes.Count - 1].Rotation;
                        // The absolute value folds q and -q, which describe the same rotation, so
                        // the angle stays between 0 and 180 degrees.
                        float dot = Math.Abs(Quaternion.Dot(q1, q2));
                        dot = Math.Clamp(dot, -1f, 1f);
                        totalRotationDelta = (float)(2.0 * Math.Acos(dot) * 180.0 / Math.PI);
                    }

                    boneMovementSummary.Add((boneIdx, bindX, totalRotationDelta, boneAnim.Keyframes.Count));
                }
            }

            // Sort by rotation delta to find bones that move a lot
            boneMovementSummary.Sort((a, b) => b.RotationDelta.CompareTo(a.RotationDelta));

            LogFile.WriteVerbose("[MIRROR-TRACK] Top 20 most moving bones (sorted by rotation delta):");
            for (int i = 0; i < Math.Min(20, boneMovementSummary.Count); i++)
            {
                var (boneIdx, bindX, rotDelta, kfCount) = boneMovementSummary[i];
                var bone = _skeleton.Bones[boneIdx];
                // Bind X beyond ±5 units counts as a side, and anything inside counts as center.
                string side = bindX > 5.0f ? "RIGHT" : (bindX < -5.0f ? "LEFT" : "CENTER");
                LogFile.WriteVerbose($"[MIRROR-TRACK] Bone[{boneIdx}] '{bone.Name}': " +
                    $"Side={side} (X={bindX:F1}), RotDelta={rotDelta:F1}°, Keyframes={kfCount}");
            }

            // Try to find matching left/right pairs
            LogFile.WriteVerbose("[MIRROR-TRACK] --- Potential Left/Right Bone Pairs ---");

            var leftBones = boneMovementSummary.Where(b => b.BindX < -5.0f).OrderBy(b => b.BindX).ToList();
            var rightBones = boneMovementSummary.Where(b => b.BindX > 5.0f).OrderByDescending(b => b.BindX).ToList();

            LogFile.WriteVerbose($"[MIRROR-TRACK] LEFT side bones ({leftBones.Count}):");
            foreach (var (boneIdx, bindX, rotDelta, kfCount) in leftBones.Take(10))
            {
                var bone = _skeleton.Bones[boneIdx];
                LogFile.WriteVerbose($"[MIRROR-TRACK]   Bone[{boneIdx}] '{bone.Name}': X={bindX:F1}, RotDelta={rotDelta:F1}°");
            }

            LogFile.WriteVerbose($"[MIRROR-TRACK] RIGHT side bones ({rightBones.Count}):");
            foreach (var (boneIdx, bindX, rotDelta, kfCount) in rightBones.Take(10))
            {
                var bone = _skeleton.Bones[boneIdx];
                LogFile.WriteVerbose($"[MIRROR-TRACK]   Bone[{boneIdx}] '{bone.Name}': X={bindX:F1}, RotDelta={rotDelta:F1}°");
            }

            // Log the hierarchy for key bones
            LogFile.WriteVerbose("[BONE-HIERARCHY] === Bone Parent Chain Analysis ===");
            LogBoneParentChain(15, "Right Hand Socket (bone 15)");
            LogBoneParentChain(23, "Left Hand Socket (bone 23)");

            // Log full skeleton hierarchy for torso bones
            LogFile.WriteVerbose("[BONE-HIERARCHY] --- Full Skeleton Hierarchy (first 56 bones) ---");
            for (int i = 0; i < Math.Min(56, _skeleton.Bones.Count); i++)
            {
                var bone = _skeleton.Bones[i];
                var bindPos = bone.BindPose.Translation;
                string side = bindPos.X > 5.0f ? "RIGHT" : (bindPos.X < -5.0f ? "LEFT" : "CENTER");
                string parentInfo = bone.ParentIndex >= 0 ? $"Parent={bone.ParentIndex}" : "ROOT";

                LogFile.WriteVerbose($"[BONE-HIERARCHY] Bone[{i}] '{bone.Name}': {parentInfo}, Side={side}, " +
                    $"BindPos=({bindPos.X:F1},{bindPos.Y:F1},{bindPos.Z:F1})");
            }
        }

        /// <summary>
        /// Log the parent chain for a bone to understand hierarchy.
        /// </summary>
        private void LogBoneParentChain(int boneIndex, string description)
        {
            if (boneIndex < 0 || boneIndex >= _skeleton.Bones.Count)
            {
                LogFile.WriteVerbose($"[BONE-HIERARCHY] {description}: Invalid bone index {boneIndex}");
                return;
            }

            LogFile.WriteVerbose($"[BONE-HIERARCHY] {description} parent chain:");
            int currentBone = boneIndex;
            int depth = 0;
            // The depth cap of 20 stops the walk on parent cycles.
            while (currentBone >= 0 && currentBone < _skeleton.Bones.Count && depth < 20)
            {
                var bone = _skeleton.Bones[currentBone];
                float bindX = bone.BindPose.Translation.X;
                string side = bindX > 5.0f ? "RIGHT" : (bindX < -5.0f ? "LEFT" : "CENTER");
                string indent = new string(' ', depth * 2);
                LogFile.WriteVerbose($"[BONE-HIERARCHY] {indent}[{currentBone}] '{bone.Name}': Side={side}, BindPos=({bone.BindPose.Translation.X:F1},{bone.BindPose.Translation.Y:F1},{bone.BindPose.Translation.Z:F1})");
                currentBone = bone.ParentIndex;
                depth++;
            }
        }

        /// <summary>
        /// Only the diagonal and translation are checked for NaN, and only translation beyond ±1000
        /// units is rejected.
        /// </summary>
        private bool IsReasonableSkinMatrix(Matrix m)
        {
            // Reject extreme translations
            if (Math.Abs(m.M41) > 1000f || Math.Abs(m.M42) > 1000f || Math.Abs(m.M43) > 1000f)
                return false;
            // Check for NaN/Infinity
            if (!float.IsFinite(m.M11) || !float.IsFinite(m.M22) || !float.IsFinite(m.M33) ||
                !float.IsFinite(m.M41) || !float.IsFinite(m.M42) || !float.IsFinite(m.M43))
                return false;
            return true;
        }

        /// <summary>
        /// Reset all bones to bind pose (no animation).
        /// </summary>
        public void ResetToBindPose()
        {
            // Resetting drops any blend. Skin matrices become identity because bind-posed vertices
            // need no deformation.
            _poseTransitionDuration = _poseTransitionElapsed = 0f;
            EnsureLocalBindPoses();

            // Update bone transforms to reflect bind pose instead of current state (avoids drift)
            Array.Copy(_localBindPoses!, _localTransforms, _localTransforms.Length);

            for (int i = 0; i < _skeleton.Bones.Count; i++)
            {
                var bone = _skeleton.Bones[i];
                _boneTransforms[i] = bone.BindPose;
                _skinMatrices[i] = Matrix.Identity;
                bone.CurrentTransform = bone.BindPose;
            }
        }

        /// <summary>
        /// Get the current transform matrix for a bone by index.
        /// </summary>
        public Matrix GetBoneTransform(int boneIndex)
        {
            if (boneIndex >= 0 && boneIndex < _boneTransforms.Length)
                return _boneTransforms[boneIndex];
            return Matrix.Identity;
        }

        /// <summary>
        /// Get the current world-space transform matrix for a bone by index.
        /// This is the same as GetBoneTransform but explicitly named for clarity.
        /// Use this when positioning attached objects like weapons.
        /// </summary>
        public Matrix GetBoneWorldTransform(int boneIndex)
        {
            return GetBoneTransform(boneIndex);
        }

        /// <summary>
        /// Get the current transform matrix for a bone by name.
        /// </summary>
        public Matrix GetBoneTransform(string boneName)
        {
            var bone = _skeleton.GetBone(boneName);
            if (bone != null)
                return GetBoneTransform(bone.Index);
            return Matrix.Identity;
        }

        /// <summary>
        /// Get the skin matrix for a bone (for GPU skinning).
        /// </summary>
        public Matrix GetSkinMatrix(int boneIndex)
        {
            if (boneIndex >= 0 && boneIndex < _skinMatrices.Length)
                return _skinMatrices[boneIndex];
            return Matrix.Identity;
        }

        /// <summary>
        /// Blend between two animations.
        /// </summary>
        public void BlendAnimations(LoadedAnimation anim1, LoadedAnimation anim2, float blendFactor)
        {
            // Picks whichever animation the blend factor favours
            if (blendFactor < 0.5f)
                SetAnimation(anim1);
            else
                SetAnimation(anim2);
        }

        /// <summary>
        /// Throws when the named bone is absent, so fits never point at a missing bone.
        /// </summary>
        private int GetRequiredBoneIndex(string name) => (_skeleton.GetBone(name) ?? throw new System.IO.InvalidDataException("Arm pose fit requires bone " + name)).Index;
        /// <summary>
        /// Component order is x, y, z, w. Normalizing tolerates non-unit input, and fewer than four
        /// values throw.
        /// </summary>
        internal static Matrix CreateRotationFromQuaternion(System.Collections.Generic.IReadOnlyList<float> q) => Matrix.CreateFromQuaternion(Quaternion.Normalize(new Quaternion(q[0], q[1], q[2], q[3])));

        /// <summary>
        /// Scaling factor applied to keyframe positions when sampling animation.
        /// This can exaggerate or reduce motion for debugging. Default is 1.0 (no scaling).
        /// Changed to property so debug UI can modify it.
        /// </summary>
        public static float KeyframePositionScale { get; set; } = 1f;

        private LoadedSkeleton _skeleton;
        private LoadedAnimation? _currentAnimation;
        private float _animationTime;
        private bool _isPlaying;
        private float _animationSpeed = 1f;

        // Cached bone transforms (multiplied together for child-to-parent chains)
        private Matrix[] _boneTransforms;
        
        // Local transforms per bone (before parent multiplication)
        private Matrix[] _localTransforms;

        // Computed skin matrices
        private Matrix[] _skinMatrices;
        
        // Track which bones have been computed this frame
        private bool[] _boneComputed;

        // Transform captured at the instant of a blended clip switch.
        private Matrix[]? _transitionFromLocal;
        private Vector3[]? _transitionFromTranslation, _transitionFromScale;
        private Quaternion[]? _transitionFromRotation;
        private float _poseTransitionDuration;
        private float _poseTransitionElapsed;

        // Bone animation track per skeleton bone index for the current clip
        private LoadedBoneAnimation?[]? _boneAnimationLookup;
        
        // Cached local bind poses (relative to parent)
        private Matrix[] _localBindPoses;

        // Optional base matrices multiplied after animation (for mesh twist/scale corrections)
        private Matrix[]? _boneBaseMatrices;

        
        private bool _localBindPosesDirty = true;

        // One-time diagnostic dump so we can correlate skeleton vs animation bone indices.
        private bool _hasLoggedAnimationDiagnostics;

        /// <summary>
        /// Handedness-changing reflection (X → -X), used to mirror keyframe
        /// poses when MirrorAnimationX is enabled.
        /// </summary>
        private static readonly Matrix MirrorX = Matrix.CreateScale(-1f, 1f, 1f);
    }
}
