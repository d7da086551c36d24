/*
 * Maps state names to loaded animations and drives a SkeletonAnimator, crossfading from the
 * current state to a requested one over a fixed duration. SetState either switches at once or
 * records a pending state, and each Update advances the blend timer and passes a 0–1 weight to
 * BlendAnimations until the duration passes, then commits the pending state.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace RenraDex.Game.Rendering
{
    public class AnimationController
    {
        private readonly SkeletonAnimator _animator;
        private readonly Dictionary<string, LoadedAnimation> _animations = new();

        // Current State
        public string CurrentState => _currentState;
        private string _currentState = "idle";
        /// <summary>
        /// An empty string means no transition is pending, which Update checks before blending.
        /// </summary>
        private string _nextState = "";
        private float _transitionTime = 0f;
        /// <summary>
        /// At 60 frames per second, each about 0.0167 s, a blend lasts about twelve Updates.
        /// </summary>
        private float _transitionDuration = 0.2f; // Standard blend duration

        public SkeletonAnimator Animator => _animator;

        public AnimationController(SkeletonAnimator animator)
        {
            _animator = animator;
        }

        public void RegisterAnimation(string stateName, LoadedAnimation animation)
        {
            _animations[stateName] = animation;
        }

        public void SetState(string stateName, bool immediate = false)
        {
            // A pending transition to another state keeps running, because asking for the current
            // state returns here.
            if (stateName == _currentState) return;
            // Unknown names are ignored, so Update's dictionary lookups only see registered
            // states.
            if (!_animations.ContainsKey(stateName))
            {
                return;
            }

            if (immediate)
            {
                _currentState = stateName;
                _nextState = "";
                _animator.SetAnimation(_animations[stateName]);
            }
            else
            {
                _nextState = stateName;
                // A new request during a blend replaces the target and restarts the weight at 0
                // from the current state.
                _transitionTime = 0f;
            }
        }

        public void Update(GameTime gameTime)
        {
            // Handle Crossfade
            if (!string.IsNullOrEmpty(_nextState))
            {
                _transitionTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
                
                if (_transitionTime >= _transitionDuration)
                {
                    // Complete Transition
                    _currentState = _nextState;
                    _nextState = "";
                    _animator.SetAnimation(_animations[_currentState]);
                }
                else
                {
                    // Blend
                    float alpha = _transitionTime / _transitionDuration;
                    _animator.BlendAnimations(_animations[_currentState], _animations[_nextState], alpha);
                }
            }

            // Runs every frame, after any blend or switch has been applied.
            _animator.Update(gameTime);
        }

        public bool HasState(string stateName)
        {
            return _animations.ContainsKey(stateName);
        }
    }
}
