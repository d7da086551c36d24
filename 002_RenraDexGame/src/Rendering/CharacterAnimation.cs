using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Animation system for Conquer Online character models.
    /// Uses motion_config.ini to map animation types to Motion files.
    /// </summary>
    public class CharacterAnimationSystem
    {
        private readonly ModelResourceManager _resourceManager;
        private readonly Dictionary<int, LoadedAnimation> _animationCache = new();
        private readonly Dictionary<int, string> _motionIdToPath = new();

        private AnimationType _currentAnimation = AnimationType.Idle;
        private AnimationType _nextAnimation = AnimationType.Idle;
        private float _transitionTime;
        private float _transitionDuration = 0.15f; // 150ms crossfade
        private bool _isTransitioning;
        private float _animationSpeed = 1.0f;
        private bool _isPlaying = true;
        private float _animationTime;
        private CharacterType _characterType = CharacterType.MaleTrojan;
        private int _weaponType;
        private float _animationCooldown; // Prevents animation interruption
        private const float JumpCooldown = 2f;
        private const float AttackDelay = 1f;

        public AnimationType CurrentAnimation => _currentAnimation;
        public float AnimationTime => _animationTime;
        public float AnimationSpeed { get => _animationSpeed; set => _animationSpeed = value; }
        public bool IsPlaying { get => _isPlaying; set => _isPlaying = value; }
        public CharacterType CharacterType { get => _characterType; set => _characterType = value; }
        public int WeaponType { get => _weaponType; set => _weaponType = value; }

        public CharacterAnimationSystem(ModelResourceManager resourceManager)
        {
            _resourceManager = resourceManager;
        }

        public void LoadMotionConfig(Core.Models.C3.ModelConfigManager config)
        {
            // Cache motion ID to path mappings
            foreach (var kvp in config.MotionConfig.MotionPaths)
            {
                _motionIdToPath[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Gets Motion ID for character + animation type.
        /// </summary>
        public int GetMotionId(CharacterType charType, AnimationType animType)
        {
            // Motion IDs are built as a character block of 1000 plus the animation value. For
            // example, character value 2 and animation value 15 give 2015. This only stays
            // unambiguous while every AnimationType value stays below 1000.
            return (int)charType * 1000 + (int)animType;
        }

        public int GetCurrentMotionId()
        {
            return GetMotionId(_characterType, _currentAnimation);
        }

        /// <summary>
        /// Load animation by Motion ID from motion_config.ini
        /// </summary>
        public LoadedAnimation? LoadAnimation(int motionId)
        {
            // The cache is checked before the path map, so an animation loaded earlier is still
            // returned after LoadMotionConfig replaces its path, until ClearCache is called.
            // Failed loads return null and are never cached, so Update retries them and logs again
            // on every frame.
            if (_animationCache.TryGetValue(motionId, out var cached))
                return cached;

            if (!_motionIdToPath.TryGetValue(motionId, out var motionPath))
            {
                Core.LogFile.WriteVerbose($"[ANIM] LoadAnimation: No mapping for motionId={motionId} (config has {_motionIdToPath.Count} entries)");
                return null;
            }

            Core.LogFile.WriteVerbose($"[ANIM] LoadAnimation: motionId={motionId} -> path={motionPath}");

            // Motion file is a C3 with animation data
            var motionModel = _resourceManager.LoadModel(motionPath);
            if (motionModel == null)
            {
                Core.LogFile.WriteVerbose($"[ANIM] LoadAnimation: Failed to load model from {motionPath}");
                return null;
            }
            if (!motionModel.HasAnimations)
            {
                Core.LogFile.WriteVerbose($"[ANIM] LoadAnimation: Model loaded but HasAnimations=false (Animations.Count={motionModel.Animations.Count})");
                return null;
            }

            // Use first animation from the motion file
            var anim = motionModel.Animations[0];
            _animationCache[motionId] = anim;
            Core.LogFile.WriteVerbose($"[ANIM] LoadAnimation: Loaded animation '{anim.Name}' with {anim.BoneAnimations.Count} bone tracks, duration={anim.Duration:F2}s");
            return anim;
        }

        /// <summary>
        /// Load animation by type for the current character
        /// </summary>
        public LoadedAnimation? LoadAnimation(AnimationType animType)
        {
            var motionId = GetMotionId(_characterType, animType);
            return LoadAnimation(motionId);
        }

        public void SetAnimation(AnimationType animType, bool immediate = false)
        {
            // Returning early here also ignores a request for the current animation while a
            // crossfade is in progress, because _isTransitioning is true only during a crossfade.
            // That request instead restarts the crossfade toward it and replaces whatever
            // _nextAnimation was pending.
            if (animType == _currentAnimation && !_isTransitioning) return;

            // Respect animation cooldown
            if (_animationCooldown > 0 && _currentAnimation == AnimationType.Jump)
            {
                if (animType == AnimationType.Walk || animType == AnimationType.Run)
                    return; // Don't interrupt jump with walk
            }

            if (immediate)
            {
                _currentAnimation = animType;
                _animationTime = 0;
                _isTransitioning = false;

                // Set cooldown for certain animations
                if (animType == AnimationType.Jump)
                    _animationCooldown = 2.0f;
            }
            else
            {
                _nextAnimation = animType;
                _transitionTime = 0;
                _isTransitioning = true;
            }
        }

        public void Update(GameTime gameTime)
        {
            var deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Update animation cooldown
            if (_animationCooldown > 0)
                _animationCooldown -= deltaTime;

            // Handle transitions
            if (_isTransitioning)
            {
                _transitionTime += deltaTime;
                if (_transitionTime >= _transitionDuration)
                {
                    _currentAnimation = _nextAnimation;
                    _animationTime = 0;
                    _isTransitioning = false;

                    // Set cooldown after transitioning to jump
                    if (_currentAnimation == AnimationType.Jump)
                        _animationCooldown = 2.0f;
                }
            }

            // Update animation time
            if (_isPlaying)
            {
                _animationTime += deltaTime * _animationSpeed;

                // This is called every frame but hits the cache after the first load. If no
                // animation is found, the time keeps growing without a bound and no switch back to
                // idle ever happens.
                var anim = LoadAnimation(_currentAnimation);
                if (anim != null && _animationTime >= anim.Duration)
                {
                    if (anim.IsLooping)
                    {
                        // A looping animation wraps its time with a modulo. For example, with a
                        // duration of 1.2 and a time of 1.5, the time becomes 0.3. A zero Duration
                        // would give NaN, but the >= test above only lets that happen when the
                        // time is also at least zero.
                        _animationTime %= anim.Duration;
                    }
                    else
                    {
                        // A non-looping animation holds its last frame while the crossfade to Idle
                        // runs. The crossfade is started once and is not restarted while it is
                        // already heading to Idle.
                        _animationTime = anim.Duration;
                        // Transition to idle after non-looping animation
                        if (_currentAnimation != AnimationType.Idle &&
                            !(_isTransitioning && _nextAnimation == AnimationType.Idle))
                        {
                            SetAnimation(AnimationType.Idle);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets current animation state for rendering
        /// </summary>
        public (LoadedAnimation? anim, float time, float blend) GetCurrentAnimationState()
        {
            var anim = LoadAnimation(_currentAnimation);

            // If in transition, blend between animations
            if (_isTransitioning)
            {
                // The blend runs from 0 toward 1 as the crossfade progresses. For example, 0.075
                // seconds into the 0.15-second crossfade gives 0.5. The returned animation is
                // still the current one, not _nextAnimation.
                var blend = _transitionTime / _transitionDuration;
                return (anim, _animationTime, blend);
            }

            return (anim, _animationTime, 1.0f);
        }

        /// <summary>
        /// Applies current animation to a model's SkeletonAnimator
        /// </summary>
        public void ApplyToAnimator(SkeletonAnimator animator)
        {
            var (anim, _, _) = GetCurrentAnimationState();
            if (anim != null)
            {
                animator.SetAnimation(anim);
            }
        }

        /// <summary>
        /// Plays attack animation (non-looping, returns to idle after).
        /// Picks attack1-4 by index.
        /// </summary>
        public void TriggerAttack(int attackIndex = 0)
        {
            // Don't interrupt jump animation - let it finish first
            if (_currentAnimation == AnimationType.Jump && _animationCooldown > 1.0f)
                return;

            // Any index outside 0 to 3, including a negative one, falls back to Attack1.
            var attackAnim = attackIndex switch
            {
                0 => AnimationType.Attack1,
                1 => AnimationType.Attack2,
                2 => AnimationType.Attack3,
                3 => AnimationType.Attack4,
                _ => AnimationType.Attack1
            };
            SetAnimation(attackAnim, immediate: true);
        }

        /// <summary>
        /// Skill animation (non-looping)
        /// </summary>
        public void TriggerSkill(int skillIndex)
        {
            var skillAnim = skillIndex switch
            {
                0 => AnimationType.Skill1,
                1 => AnimationType.Skill2,
                2 => AnimationType.Skill3,
                3 => AnimationType.Skill4,
                _ => AnimationType.Skill1
            };
            SetAnimation(skillAnim, immediate: true);
        }

        /// <summary>
        /// Sets movement animation based on speed
        /// </summary>
        public void SetMovementAnimation(float speed)
        {
            // Speeds below 0.1 count as standing still, and speeds of 5 or more play Run. These
            // thresholds are in the same units as the speed passed to MoveTo.
            if (speed < 0.1f)
                SetAnimation(AnimationType.Idle);
            else if (speed < 5.0f)
                SetAnimation(AnimationType.Walk);
            else
                SetAnimation(AnimationType.Run);
        }

        /// <summary>
        /// Triggers Eat animation
        /// </summary>
        public void TriggerEat()
        {
            SetAnimation(AnimationType.Eat, immediate: true);
        }

        public void ClearCache()
        {
            _animationCache.Clear();
        }
    }

    /// <summary>
    /// Character animator that controls a character model's animations and movement.
    /// </summary>
    public class CharacterAnimator
    {
        private readonly CharacterAnimationSystem _animSystem;
        private readonly SkeletonAnimator _skeletonAnimator;
        private LoadedModel? _model;

        // Movement state
        private Vector3 _position;
        private Vector3 _targetPosition;
        private Vector3 _velocity;
        private float _movementSpeed;
        private bool _isMoving;

        // Direction (0-7, 8 directions like Conquer)
        private int _direction;
        private float _targetRotation;
        private float _currentRotation;
        private const float RotationSpeed = 10f; // Radians per second

        public Vector3 Position { get => _position; set => _position = value; }
        public Vector3 TargetPosition { get => _targetPosition; set => _targetPosition = value; }
        public float MovementSpeed { get => _movementSpeed; set => _movementSpeed = value; }
        public int Direction { get => _direction; set => SetDirection(value); }
        public float Rotation => _currentRotation;
        public bool IsMoving => _isMoving;
        public LoadedModel? Model => _model;
        public SkeletonAnimator? SkeletonAnimator => _skeletonAnimator;
        public CharacterAnimationSystem AnimationSystem => _animSystem;

        public CharacterAnimator(CharacterAnimationSystem animSystem, LoadedModel? model = null)
        {
            _animSystem = animSystem;
            _model = model;

            // Initialize skeleton animator if model has skeleton
            if (model?.HasSkeleton == true && model.Skeleton != null)
            {
                _skeletonAnimator = new SkeletonAnimator(model.Skeleton);
                CharacterModelManager.ConfigureAnimatorForModel(_skeletonAnimator, model);

                // Set bone base matrices from first mesh if available
                if (model.Meshes.Count > 0 && model.Meshes[0].BoneBaseMatrices.Count > 0)
                {
                    _skeletonAnimator.SetBoneBaseMatrices(model.Meshes[0].BoneBaseMatrices);
                }
            }
        }

        /// <summary>
        /// Changes the displayed model
        /// </summary>
        public void SetModel(LoadedModel? model)
        {
            _model = model;
        }

        /// <summary>
        /// Sets facing direction (0-7)
        /// </summary>
        public void SetDirection(int direction)
        {
            // In C#, the remainder of a negative number is negative, so a direction of -1 is
            // stored as -1, not 7. The rotation is computed from the raw argument, so a direction
            // of 9 faces 9 × 45°, which is the same heading as direction 1.
            _direction = direction % 8;
            _targetRotation = direction * (MathF.PI / 4); // 45 degrees per direction
        }

        /// <summary>
        /// Moves character to target position
        /// </summary>
        public void MoveTo(Vector3 target, float speed)
        {
            _targetPosition = target;
            _movementSpeed = speed;
            _isMoving = true;

            // Calculate facing direction
            var delta = target - _position;
            if (delta.LengthSquared() > 0.01f)
            {
                // Atan2 with X first measures the angle from +Z toward +X, which matches the Y
                // rotation in GetWorldTransform. Targets within about 0.1 units keep the previous
                // facing, because the angle of a near-zero vector would be arbitrary.
                _targetRotation = MathF.Atan2(delta.X, delta.Z);
            }

            // Set animation
            _animSystem.SetMovementAnimation(speed);
        }

        /// <summary>
        /// Stops movement and returns to idle
        /// </summary>
        public void StopMovement()
        {
            _isMoving = false;
            _velocity = Vector3.Zero;
            _animSystem.SetAnimation(AnimationType.Idle);
        }

        public void Update(GameTime gameTime)
        {
            var deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Update position
            if (_isMoving)
            {
                var toTarget = _targetPosition - _position;
                var distance = toTarget.Length();

                // Snapping when within 0.1 units, or when this frame's step would overshoot, keeps
                // the character from oscillating around the target. StopMovement then switches the
                // animation back to Idle.
                if (distance < 0.1f)
                {
                    _position = _targetPosition;
                    StopMovement();
                }
                else
                {
                    var direction = toTarget / distance;
                    var moveAmount = _movementSpeed * deltaTime;

                    if (moveAmount >= distance)
                    {
                        _position = _targetPosition;
                        StopMovement();
                    }
                    else
                    {
                        _position += direction * moveAmount;
                    }
                }
            }

            // Smooth rotation towards target
            var rotDiff = _targetRotation - _currentRotation;
            while (rotDiff > MathF.PI) rotDiff -= 2 * MathF.PI;
            while (rotDiff < -MathF.PI) rotDiff += 2 * MathF.PI;

            if (MathF.Abs(rotDiff) > 0.01f)
            {
                var rotStep = RotationSpeed * deltaTime;
                // The final step snaps onto the target so the rotation does not overshoot. At 10
                // rad/s and 60 frames per second, each step is about 0.167 radians.
                if (MathF.Abs(rotDiff) < rotStep)
                {
                    _currentRotation = _targetRotation;
                }
                else
                {
                    _currentRotation += MathF.Sign(rotDiff) * rotStep;
                }
            }

            // Update animation
            _animSystem.Update(gameTime);

            // Apply animation to skeleton
            if (_skeletonAnimator != null)
            {
                // The animation system is updated first so the skeleton picks up any change of
                // animation in the same frame. A skeleton animator only exists when the model had
                // a skeleton at construction, so SetModel does not create or replace one.
                _animSystem.ApplyToAnimator(_skeletonAnimator);
                _skeletonAnimator.Update(gameTime);
            }
        }

        /// <summary>
        /// Gets world transform matrix for rendering
        /// </summary>
        public Matrix GetWorldTransform()
        {
            // Rotation then translation
            var rotation = Matrix.CreateRotationY(_currentRotation);
            var translation = Matrix.CreateTranslation(_position);
            // XNA matrices multiply as row vectors, so this product rotates first and then
            // translates. Reversing the order would swing the model around the world origin.
            return rotation * translation;
        }
    }

    /// <summary>
    /// Represents an equipped item on a character with its model and textures.
    /// </summary>
    public class EquippedItem
    {
        public int ItemId { get; set; }
        public int MeshId { get; set; }
        public int TextureId { get; set; }
        public LoadedModel Model { get; set; } = null!;

        /// <summary>
        /// Gets quality from item ID (last digit represents upgrade level 0-9).
        /// </summary>
        public int Quality => ItemId % 10;

        public Texture2D? Texture { get; set; }        // May contain triple texture (Apng)
        public Texture2D? BaseTexture { get; set; }    // Original .dds texture
        /// <summary>
        /// The default blend values are 5 and 6. What these numbers mean depends on the code that
        /// reads SourceBlend and DestBlend.
        /// </summary>
        public int SourceBlend { get; set; } = 5;
        public int DestBlend { get; set; } = 6;
    }
}
