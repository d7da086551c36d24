/*
 * Loads Spine skeletons and their atlases either from the packed game content or from ContentFile
 * paths, caches them under a caller-chosen name, and creates independent instances that are
 * advanced and drawn through one shared SkeletonRenderer. The atlas, skeleton data and mix
 * settings are shared by all instances of a name, while each instance owns its own Skeleton and
 * AnimationState. An animation must be loaded under a name before CreateInstance can use that
 * name. Each frame, Update poses the instances, and Draw or DrawInstance renders them. Both draw
 * methods end the caller's SpriteBatch and begin it again, so they must be called while the batch
 * is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Spine;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Game.Content;
using System.IO;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// System for loading and rendering Spine animations.
    /// Supports multiple skeletons that can be placed at different locations.
    /// </summary>
    public class SpineAnimationSystem : IDisposable
    {
        /// <summary>
        /// Used to decode page textures and to read the current viewport size when building the
        /// draw projection.
        /// </summary>
        private readonly GraphicsDevice _graphicsDevice;
        /// <summary>
        /// Keyed by the name passed to the load methods. A second load under an existing name
        /// returns true and keeps the first entry, even when the paths differ.
        /// </summary>
        private readonly Dictionary<string, SpineAnimationData> _loadedAnimations = new();
        /// <summary>
        /// Instances are updated and drawn in list order, which is the order CreateInstance added
        /// them.
        /// </summary>
        private readonly List<SpineAnimationInstance> _activeInstances = new();
        /// <summary>
        /// One renderer is shared by all instances, so its effect matrices are overwritten by every
        /// Draw and DrawInstance call.
        /// </summary>
        private readonly SkeletonRenderer _skeletonRenderer;
        private bool _isDisposed = false;
        /// <summary>
        /// Static, so the limit of five debug log lines is shared by every SpineAnimationSystem in
        /// the process.
        /// </summary>
        private static int _drawInstanceLogCount = 0;

        public SpineAnimationSystem(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice;
            _skeletonRenderer = new SkeletonRenderer(graphicsDevice);
            // The renderer treats attachment colours as premultiplied alpha, which matches atlas
            // pages exported with premultiplied alpha.
            _skeletonRenderer.PremultipliedAlpha = true;
        }

        /// <summary>
        /// Load a Spine animation from GameContentManager (XNB unpacked files)
        /// </summary>
        /// <param name="name">Animation identifier</param>
        /// <param name="basePath">Base path in content manager (e.g., "Animations/Effect/004_YNZZ/04")</param>
        /// <param name="skeletonFileName">Skeleton JSON file name (e.g., "Magic_01_YNZZ_daiji.json")</param>
        public bool LoadAnimationFromContent(string name, string basePath, string skeletonFileName)
        {
            LogFile.Write($"[SpineAnimationSystem] LoadAnimationFromContent called: name='{name}', basePath='{basePath}', skeletonFileName='{skeletonFileName}'");
            
            // A duplicate name short-circuits before any file access, so the arguments of the
            // second call are never checked.
            if (_loadedAnimations.ContainsKey(name))
            {
                LogFile.Write($"[SpineAnimationSystem] Animation '{name}' already loaded");
                return true;
            }

            // Content reads go through the static GameContentManager, which has to be initialized
            // before any load from content.
            if (!GameContentManager.IsInitialized)
            {
                LogFile.Write($"[SpineAnimationSystem] GameContentManager not initialized");
                return false;
            }

            try
            {
                // Normalize paths
                basePath = basePath.Replace('\\', '/').TrimEnd('/');
                // The atlas shares the skeleton's base name, so "Magic_01_YNZZ_daiji.json" under
                // "Animations/Effect/004_YNZZ/04/" becomes
                // "Animations/Effect/004_YNZZ/04/Magic_01_YNZZ_daiji.atlas" once the trailing
                // slash is trimmed.
                var atlasFileName = Path.GetFileNameWithoutExtension(skeletonFileName) + ".atlas";
                var atlasPath = basePath + "/" + atlasFileName;
                var skeletonPath = basePath + "/" + skeletonFileName;

                LogFile.Write($"[SpineAnimationSystem] Checking atlas in content: {atlasPath}");
                LogFile.Write($"[SpineAnimationSystem] Checking JSON in content: {skeletonPath}");

                // Check if files exist in content
                if (!GameContentManager.FileExists(atlasPath))
                {
                    LogFile.Write($"[SpineAnimationSystem] Atlas file not found in content: {atlasPath}");
                    return false;
                }

                if (!GameContentManager.FileExists(skeletonPath))
                {
                    LogFile.Write($"[SpineAnimationSystem] Skeleton JSON file not found in content: {skeletonPath}");
                    return false;
                }

                // Read atlas text from content
                var atlasContent = GameContentManager.ReadText(atlasPath);
                // A file that exists but cannot be read returns false here instead of throwing.
                if (atlasContent == null)
                {
                    LogFile.Write($"[SpineAnimationSystem] Failed to read atlas content: {atlasPath}");
                    return false;
                }

                LogFile.Write($"[SpineAnimationSystem] Atlas content loaded ({atlasContent.Length} chars)");

                // Create texture loader that loads from content manager
                var textureLoader = new ContentSpineTextureLoader(_graphicsDevice, basePath);

                // Create atlas from content
                using var atlasReader = new StringReader(atlasContent);
                // The atlas directory is empty because page images are resolved by
                // ContentSpineTextureLoader against basePath. Textures are decoded during this
                // constructor, so a missing page image throws into the catch below.
                var atlas = new Atlas(atlasReader, "", textureLoader);
                LogFile.Write($"[SpineAnimationSystem] Atlas loaded from content, pages count: {atlas.Pages.Count}");

                // Read skeleton JSON from content
                var skeletonContent = GameContentManager.ReadText(skeletonPath);
                if (skeletonContent == null)
                {
                    LogFile.Write($"[SpineAnimationSystem] Failed to read skeleton JSON content: {skeletonPath}");
                    return false;
                }

                LogFile.Write($"[SpineAnimationSystem] Loading skeleton JSON from content...");

                // Create SkeletonJson loader
                var skeletonJson = new SkeletonJson(atlas);

                // Load skeleton data from string
                using var jsonReader = new StringReader(skeletonContent);
                var skeletonData = skeletonJson.ReadSkeletonData(jsonReader);
                
                LogFile.Write($"[SpineAnimationSystem] Skeleton loaded: bones={skeletonData.Bones.Count}, slots={skeletonData.Slots.Count}, animations={skeletonData.Animations.Count}");

                // Create animation state data
                var animationStateData = new AnimationStateData(skeletonData);
                // Applies to every pair of animations that has no mix set for it explicitly.
                animationStateData.DefaultMix = 0.2f; // 200ms crossfade between animations

                var animationData = new SpineAnimationData
                {
                    Atlas = atlas,
                    SkeletonData = skeletonData,
                    AnimationStateData = animationStateData
                };

                // The entry is stored only after every step has succeeded, so a failed load leaves
                // no cache entry and the same name can be loaded again.
                _loadedAnimations[name] = animationData;
                LogFile.Write($"[SpineAnimationSystem] Successfully loaded animation '{name}' from content at {basePath}");
                return true;
            }
            catch (Exception ex)
            {
                // Parse, texture and I/O errors are all turned into a false return, so callers
                // only see success or failure.
                LogFile.Write($"[SpineAnimationSystem] Failed to load animation '{name}' from content: {ex.Message}");
                LogFile.Write($"[SpineAnimationSystem] Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    LogFile.Write($"[SpineAnimationSystem] Inner exception: {ex.InnerException.Message}");
                }
                return false;
            }
        }

        /// <summary>
        /// Load a Spine animation from file system
        /// </summary>
        /// <param name="name">Animation identifier</param>
        /// <param name="folderPath">Path to folder containing atlas and json files</param>
        /// <param name="skeletonFileName">Skeleton JSON file name (e.g., "Magic_01_Intro.json")</param>
        public bool LoadAnimation(string name, string folderPath, string skeletonFileName)
        {
            LogFile.Write($"[SpineAnimationSystem] LoadAnimation called: name='{name}', folderPath='{folderPath}', skeletonFileName='{skeletonFileName}'");
            
            if (_loadedAnimations.ContainsKey(name))
            {
                LogFile.Write($"[SpineAnimationSystem] Animation '{name}' already loaded");
                return true;
            }

            try
            {
                // Path.Combine uses the platform separator and skips the slash normalization of
                // the content loader. The atlas name is derived from the skeleton file name in the
                // same way.
                var atlasPath = Path.Combine(folderPath, Path.GetFileNameWithoutExtension(skeletonFileName) + ".atlas");
                var skeletonPath = Path.Combine(folderPath, skeletonFileName);

                LogFile.Write($"[SpineAnimationSystem] Checking atlas path: {atlasPath}");
                LogFile.Write($"[SpineAnimationSystem] Checking JSON path: {skeletonPath}");

                // List all files in folder for debugging
                if (ContentFile.DirectoryExists(folderPath))
                {
                    // The folder listing is for diagnostics only. A missing folder is logged and
                    // then fails at the existence checks below.
                    var files = ContentFile.GetFiles(folderPath, "*", SearchOption.TopDirectoryOnly);
                    LogFile.Write($"[SpineAnimationSystem] Files in folder ({files.Length}): {string.Join(", ", files.Select(Path.GetFileName))}");
                }
                else
                {
                    LogFile.Write($"[SpineAnimationSystem] Folder does not exist: {folderPath}");
                }

                // Check if files exist
                if (!ContentFile.Exists(atlasPath))
                {
                    LogFile.Write($"[SpineAnimationSystem] Atlas file not found: {atlasPath}");
                    return false;
                }

                if (!ContentFile.Exists(skeletonPath))
                {
                    LogFile.Write($"[SpineAnimationSystem] Skeleton JSON file not found: {skeletonPath}");
                    return false;
                }

                LogFile.Write("[SpineAnimationSystem] Both files exist, loading atlas...");

                // Create texture loader
                var textureLoader = new XnaTextureLoader(_graphicsDevice);

                // Load atlas using LibGDX format
                var atlas = new Atlas(atlasPath, textureLoader);
                LogFile.Write($"[SpineAnimationSystem] Atlas loaded, pages count: {atlas.Pages.Count}");

                // Create skeleton loader
                var skeletonJson = new SkeletonJson(atlas);
                LogFile.Write("[SpineAnimationSystem] Loading skeleton JSON...");

                // Load skeleton data
                var skeletonData = skeletonJson.ReadSkeletonData(skeletonPath);
                LogFile.Write($"[SpineAnimationSystem] Skeleton loaded: bones={skeletonData.Bones.Count}, slots={skeletonData.Slots.Count}, animations={skeletonData.Animations.Count}");

                // Create animation state data
                var animationStateData = new AnimationStateData(skeletonData);
                animationStateData.DefaultMix = 0.2f; // 200ms crossfade between animations

            var animationData = new SpineAnimationData
            {
                Atlas = atlas,
                SkeletonData = skeletonData,
                AnimationStateData = animationStateData
            };

            // As in the content loader, the name is registered only after the atlas and skeleton
            // have both loaded.
            _loadedAnimations[name] = animationData;
            LogFile.Write($"[SpineAnimationSystem] Successfully loaded animation '{name}' from {folderPath}");
            return true;
        }
        catch (Exception ex)
        {
                LogFile.Write($"[SpineAnimationSystem] Failed to load animation '{name}': {ex.Message}");
                LogFile.Write($"[SpineAnimationSystem] Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    // Unlike the content loader, this path also logs the inner exception's stack
                    // trace.
                    LogFile.Write($"[SpineAnimationSystem] Inner exception: {ex.InnerException.Message}");
                    LogFile.Write($"[SpineAnimationSystem] Inner stack trace: {ex.InnerException.StackTrace}");
                }
                return false;
            }
        }

        /// <summary>
        /// Create a new instance of a loaded animation at specified position
        /// </summary>
        public SpineAnimationInstance? CreateInstance(string animationName, float x, float y, float scale = 1.0f,
            string? initialAnimation = null, bool loop = true)
        {
            LogFile.Write($"[SpineAnimationSystem] CreateInstance called: animationName='{animationName}', x={x}, y={y}, scale={scale}, initialAnimation='{initialAnimation}', loop={loop}");
            
            // An unknown name returns null and adds nothing to the active list.
            if (!_loadedAnimations.TryGetValue(animationName, out var data))
            {
                LogFile.Write($"[SpineAnimationSystem] Animation '{animationName}' not loaded - cannot create instance");
                return null;
            }

            // Create new skeleton instance
            var skeleton = new Skeleton(data.SkeletonData);
            skeleton.X = x;
            skeleton.Y = y;
            skeleton.ScaleX = scale;
            skeleton.ScaleY = scale;
            // The world transforms are computed up front, so drawing before the first Update shows
            // the setup pose. The initial animation is not applied until Update runs.
            skeleton.SetToSetupPose();
            skeleton.UpdateWorldTransform();

            // Create animation state for this instance
            var animationState = new AnimationState(data.AnimationStateData);
            
            // Set initial animation
            var animName = initialAnimation ?? (data.SkeletonData.Animations.Count > 0 
                ? data.SkeletonData.Animations.Items[0].Name 
                : null);
            
            if (animName != null)
            {
                animationState.SetAnimation(0, animName, loop);
            }

            // X, Y and Scale copy the skeleton's values. The instance setters keep the copy and
            // the skeleton in step afterwards.
            var instance = new SpineAnimationInstance
            {
                AnimationName = animationName,
                Skeleton = skeleton,
                AnimationState = animationState,
                X = x,
                Y = y,
                Scale = scale,
                IsActive = true
            };

            // The instance stays in the list, and is updated and drawn, until RemoveInstance or
            // Dispose removes it.
            _activeInstances.Add(instance);
            return instance;
        }

        /// <summary>
        /// Remove an animation instance
        /// </summary>
        public void RemoveInstance(SpineAnimationInstance instance)
        {
            // The instance is marked inactive first, so any other holder of the reference sees it
            // as dead. Removing an instance that is not in the list leaves the list unchanged.
            instance.IsActive = false;
            _activeInstances.Remove(instance);
        }

        /// <summary>
        /// Update all active animations
        /// </summary>
        public void Update(float deltaTime)
        {
            // The loop runs over the live list, so an event listener fired by Apply must not add
            // or remove instances during it. Changing a List inside foreach throws.
            foreach (var instance in _activeInstances)
            {
                if (instance.IsActive)
                {
                    // The order matters: Update advances track time, Apply writes the bone pose,
                    // and UpdateWorldTransform computes the world matrices the renderer reads.
                    // Without the last step, drawing would lag one frame behind the pose.
                    instance.AnimationState.Update(deltaTime);
                    instance.AnimationState.Apply(instance.Skeleton);
                    instance.Skeleton.UpdateWorldTransform();
                }
            }
        }

        /// <summary>
        /// Draw all active animations
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Matrix transformMatrix)
        {
            // With nothing to draw, the method returns without ending the caller's SpriteBatch, so
            // the batch stays exactly as the caller began it.
            if (_activeInstances.Count == 0)
                return;

            // End current spriteBatch to use SkeletonRenderer with its own shader
            spriteBatch.End();

            // Get viewport size for projection matrix
            var viewport = _graphicsDevice.Viewport;
            // The top edge maps to 0 and the bottom edge to the viewport height, giving y-down
            // pixel coordinates like SpriteBatch. On a 1280x720 viewport, (0,0) is the top-left
            // corner and (1280,720) is the bottom-right.
            var projection = Matrix.CreateOrthographicOffCenter(0, viewport.Width, viewport.Height, 0, 0, 1);
            // XNA multiplies row vectors, so a skeleton vertex goes through the camera transform
            // first and then the projection.
            var finalMatrix = transformMatrix * projection;

            // Update effect with projection (BasicEffect accepts Matrix type)
            if (_skeletonRenderer.Effect is BasicEffect basicEffect)
            {
                basicEffect.Projection = finalMatrix;
                basicEffect.View = Matrix.Identity;
                basicEffect.World = Matrix.Identity;
            }

            // All active instances share one Begin/End pair, so they are drawn in list order.
            _skeletonRenderer.Begin();

            foreach (var instance in _activeInstances)
            {
                if (instance.IsActive)
                {
                    _skeletonRenderer.Draw(instance.Skeleton);
                }
            }

            _skeletonRenderer.End();

            // Restart spriteBatch for subsequent draws
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                SamplerState.PointClamp,
                null,
                null,
                null,
                transformMatrix
            );
        }

        /// <summary>
        /// Draw specific instance at screen position
        /// </summary>
        public void DrawInstance(SpineAnimationInstance instance, float screenX, float screenY, 
            SpriteBatch spriteBatch, Matrix transformMatrix)
        {
            // Returning here happens before the SpriteBatch is ended, so the caller's batch stays
            // open either way.
            if (!instance.IsActive)
            {
                LogFile.Write("[SpineAnimationSystem] DrawInstance: instance not active, skipping");
                return;
            }

            // Debug: Log scale on first few draws
            if (_drawInstanceLogCount < 5)
            {
                LogFile.Write($"[SpineAnimationSystem] DrawInstance: screenX={screenX}, screenY={screenY}, skeleton.ScaleX={instance.Skeleton.ScaleX}, skeleton.ScaleY={instance.Skeleton.ScaleY}");
                _drawInstanceLogCount++;
            }

            // Store original position and update to screen position
            var origX = instance.Skeleton.X;
            var origY = instance.Skeleton.Y;
            instance.Skeleton.X = screenX;
            instance.Skeleton.Y = screenY;
            instance.Skeleton.UpdateWorldTransform();

            // End current spriteBatch to use SkeletonRenderer with its own shader
            spriteBatch.End();

            // Get viewport size for projection matrix
            var viewport = _graphicsDevice.Viewport;
            var projection = Matrix.CreateOrthographicOffCenter(0, viewport.Width, viewport.Height, 0, 0, 1);

            if (_drawInstanceLogCount <= 5)
            {
                LogFile.Write($"[SpineAnimationSystem] DrawInstance: viewport={viewport.Width}x{viewport.Height}");
            }

            // Update effect with projection (BasicEffect accepts Matrix type)
            if (_skeletonRenderer.Effect is BasicEffect basicEffect)
            {
                // Only the projection is set here and transformMatrix is not applied. screenX and
                // screenY are therefore raw viewport pixels, and transformMatrix only affects the
                // restarted SpriteBatch.
                basicEffect.Projection = projection;
                basicEffect.View = Matrix.Identity;
                basicEffect.World = Matrix.Identity;
            }

            // Draw the skeleton
            try
            {
                _skeletonRenderer.Begin();
                _skeletonRenderer.Draw(instance.Skeleton);
                _skeletonRenderer.End();
            }
            catch (Exception ex)
            {
                LogFile.Write($"[SpineAnimationSystem] DrawInstance ERROR: {ex.Message}");
                LogFile.Write($"[SpineAnimationSystem] DrawInstance stack trace: {ex.StackTrace}");
            }

            // Restore original position
            instance.Skeleton.X = origX;
            instance.Skeleton.Y = origY;

            // Restart spriteBatch for subsequent draws
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                SamplerState.PointClamp,
                null,
                null,
                null,
                transformMatrix
            );
        }

        /// <summary>
        /// Get list of available animation names in loaded skeleton
        /// </summary>
        public List<string> GetAvailableAnimations(string animationName)
        {
            // An unknown name gives an empty list, not null.
            var result = new List<string>();
            if (_loadedAnimations.TryGetValue(animationName, out var data))
            {
                foreach (var anim in data.SkeletonData.Animations)
                {
                    result.Add(anim.Name);
                }
            }
            return result;
        }

        /// <summary>
        /// Check if animation is loaded
        /// </summary>
        public bool IsAnimationLoaded(string name)
        {
            return _loadedAnimations.ContainsKey(name);
        }

        /// <summary>
        /// Get count of active instances
        /// </summary>
        public int ActiveInstanceCount => _activeInstances.Count;

        /// <summary>
        /// A second call returns at once. Instances are only dropped from the list, not changed, so
        /// any instance still held elsewhere keeps IsActive true.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;

            _activeInstances.Clear();
            
            foreach (var animData in _loadedAnimations.Values)
            {
                // Disposing an atlas hands each page's texture to its loader's Unload, which frees
                // the Texture2D.
                animData.Atlas?.Dispose();
            }
            _loadedAnimations.Clear();
        }
    }

    /// <summary>
    /// Data for loaded Spine animation (shared across instances)
    /// </summary>
    public class SpineAnimationData
    {
        /// <summary>
        /// The atlas owns the page textures, and SpineAnimationSystem.Dispose releases them.
        /// Instances never dispose it.
        /// </summary>
        public Atlas? Atlas { get; set; }
        public SkeletonData? SkeletonData { get; set; }
        public AnimationStateData? AnimationStateData { get; set; }
    }

    /// <summary>
    /// Instance of Spine animation at specific location
    /// </summary>
    public class SpineAnimationInstance
    {
        /// <summary>
        /// Holds the cache key passed to CreateInstance, not the name of the animation playing on a
        /// track.
        /// </summary>
        public string AnimationName { get; set; } = string.Empty;
        public Skeleton? Skeleton { get; set; }
        public AnimationState? AnimationState { get; set; }
        /// <summary>
        /// X, Y and Scale mirror the skeleton. Assigning them directly does not move or scale the
        /// skeleton; SetPosition and SetScale do.
        /// </summary>
        public float X { get; set; }
        public float Y { get; set; }
        public float Scale { get; set; } = 1.0f;
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Free slot for caller data. Nothing in this system reads it.
        /// </summary>
        public object? UserData { get; set; }

        /// <summary>
        /// Set animation by name
        /// </summary>
        public void SetAnimation(string animationName, bool loop = true, int trackIndex = 0)
        {
            // Relies on AnimationState being set, which holds for instances from CreateInstance.
            // The new animation replaces the track's current entry and is mixed in by the next
            // Update.
            AnimationState!.SetAnimation(trackIndex, animationName, loop);
        }

        /// <summary>
        /// Add animation to track
        /// </summary>
        public void AddAnimation(string animationName, bool loop = true, float delay = 0f, int trackIndex = 0)
        {
            // The animation is queued after the last entry on the track and starts after the given
            // delay instead of replacing what is playing.
            AnimationState!.AddAnimation(trackIndex, animationName, loop, delay);
        }

        /// <summary>
        /// Set position of animation
        /// </summary>
        public void SetPosition(float x, float y)
        {
            X = x;
            Y = y;
            // Moving the skeleton only updates its root position. The world transform picks it up
            // on the next Update or DrawInstance.
            Skeleton!.X = x;
            Skeleton.Y = y;
        }

        /// <summary>
        /// Set scale of animation
        /// </summary>
        public void SetScale(float scale)
        {
            Scale = scale;
            Skeleton!.ScaleX = scale;
            Skeleton.ScaleY = scale;
        }
    }

    /// <summary>
    /// Spine TextureLoader that loads textures from GameContentManager
    /// </summary>
    internal class ContentSpineTextureLoader : Spine.TextureLoader
    {
        /// <summary>
        /// Each instance serves one atlas load, so the device and base folder stay fixed for every
        /// page of that atlas.
        /// </summary>
        private readonly GraphicsDevice _graphicsDevice;
        private readonly string _basePath;

        public ContentSpineTextureLoader(GraphicsDevice graphicsDevice, string basePath)
        {
            _graphicsDevice = graphicsDevice;
            // The base path is normalized the same way as in LoadAnimationFromContent, so page
            // paths join with a single forward slash.
            _basePath = basePath.Replace('\\', '/').TrimEnd('/');
        }

        public void Load(AtlasPage page, string path)
        {
            // path is the page image name written in the atlas file, so "page.png" under "A/B"
            // resolves to "A/B/page.png".
            var texturePath = _basePath + "/" + path;
            LogFile.Write($"[ContentSpineTextureLoader] Loading texture: {texturePath}");

            // Load texture from content stream
            using var stream = GameContentManager.OpenFile(texturePath);
            // A missing image throws, which aborts the Atlas constructor and makes
            // LoadAnimationFromContent return false.
            if (stream == null)
            {
                LogFile.Write($"[ContentSpineTextureLoader] Texture not found in content: {texturePath}");
                throw new Exception($"Spine texture not found: {texturePath}");
            }

            var texture = Texture2D.FromStream(_graphicsDevice, stream);
            
            // Store texture in page's rendererObject (Spine runtime uses this)
            page.rendererObject = texture;
            page.width = texture.Width;
            page.height = texture.Height;

            LogFile.Write($"[ContentSpineTextureLoader] Loaded texture {texturePath}: {texture.Width}x{texture.Height}");
        }

        /// <summary>
        /// Called when the atlas is disposed. Objects that are not a Texture2D are ignored.
        /// </summary>
        public void Unload(object texture)
        {
            if (texture is Texture2D xnaTexture)
            {
                xnaTexture.Dispose();
            }
        }
    }
}
