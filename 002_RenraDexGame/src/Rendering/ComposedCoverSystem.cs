/*
 * Manages placed decorative sprites, each built from a folder under ComposedCovers that holds JSON
 * configs for up to four times of day, plus textures, optional effects, a light and a positional
 * sound. Initialize creates the sprite batch and lists folders that contain a config.json.
 * SpawnCover loads and caches a folder's resources on first use, then records an instance with its
 * tile position, flip, scale and offsets. Each frame, Update starts each instance's configured
 * effects once through the effect manager and starts or re-aims its sound. The draw, z-ordering
 * and light queries pick the variant for the current time of day, falling back to Day and then to
 * any loaded variant. A time-of-day change or a config reload clears the per-instance effect and
 * sound tracking, so the next Update rebuilds them from the newly chosen variant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenraDex.Core.Content;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Maps;
using RenraDex.Game.Audio;
using RenraDex.Game.Rendering.Effects;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Owns the sprite batch, the resource cache and the list of placed instances. Call Initialize
    /// before any draw method: the batch is created there, and the draw paths do nothing while it
    /// is null. Dispose releases the cached textures and the batch.
    /// </summary>
    public class ComposedCoverSystem : IDisposable
    {
        private readonly GraphicsDevice _graphicsDevice;
        /// <summary>
        /// Absolute path of the ComposedCovers folder; each subfolder name is a cover name.
        /// </summary>
        private readonly string _composedCoversPath;
        private SpriteBatch _spriteBatch;
        private EffectManager? _effectManager;

        // Day/Night variant system
        private TimeOfDay _currentTimeOfDay = TimeOfDay.Day;
        /// <summary>
        /// Holds the time of day replaced by the last change, so RefreshActiveCoversForTimeChange
        /// can tell which variant each cover showed before the switch.
        /// </summary>
        private TimeOfDay _previousTimeOfDay = TimeOfDay.Day;

        /// <summary>
        /// Isometric tile size in world pixels; the conversions below use half of each, 32 and 16.
        /// </summary>
        private const float TileWidth = 64f;
        private const float TileHeight = 32f;

        /// <summary>
        /// Loaded resources by cover name, case-insensitive. A failed load stores a null entry, so
        /// later lookups of that name return null without touching disk until ReloadConfigs clears
        /// the cache.
        /// </summary>
        private readonly Dictionary<string, LoadedComposedCover> _coverCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Placed instances in spawn order. Positions in this list are the indices that
        /// GetCoversForZOrdering returns and DrawSingleCover takes, so removing a cover shifts the
        /// indices of every cover after it.
        /// </summary>
        private readonly List<ActiveComposedCover> _activeCovers = [];
        /// <summary>
        /// Names of folders found by DiscoverCovers; HasCover and LoadedCoverCount report this set,
        /// not the covers actually loaded into the cache.
        /// </summary>
        private readonly HashSet<string> _availableCovers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Instance ids start at 1 and only grow, so an id is never reused and the -1 failure value
        /// from SpawnCover can't match a real cover.
        /// </summary>
        private int _nextCoverId = 1;

        public int ActiveCoverCount => _activeCovers.Count;
        /// <summary>
        /// Counts discovered cover folders, which can differ from how many have been loaded.
        /// </summary>
        public int LoadedCoverCount => _availableCovers.Count;
        public TimeOfDay CurrentTimeOfDay => _currentTimeOfDay;

        public ComposedCoverSystem(GraphicsDevice graphicsDevice, string contentPath)
        {
            _graphicsDevice = graphicsDevice;
            // Path.GetFullPath resolves a relative contentPath against the current working
            // directory.
            _composedCoversPath = Path.Combine(Path.GetFullPath(contentPath), "ComposedCovers");
        }

        public void Initialize(EffectManager? effectManager = null)
        {
            // Every draw path uses this batch, and until it exists they draw nothing. Without an
            // effect manager, covers still draw and play sound, but no effects spawn.
            _spriteBatch = new SpriteBatch(_graphicsDevice);
            _effectManager = effectManager;
            DiscoverCovers();
            LogFile.Write($"[ComposedCoverSystem] Initialized. Found {_availableCovers.Count} composed covers.");
        }

        /// <summary>
        /// Updates the current time of day and refreshes covers as needed.
        /// </summary>
        public void SetTimeOfDay(TimeOfDay timeOfDay)
        {
            // Passing the value already set does nothing, so callers can call this every frame.
            if (_currentTimeOfDay != timeOfDay)
            {
                // Saved before overwriting so the refresh can still look up the old variant.
                _previousTimeOfDay = _currentTimeOfDay;
                _currentTimeOfDay = timeOfDay;
                LogFile.Write($"[ComposedCoverSystem] Time of day changed from {_previousTimeOfDay} to: {timeOfDay}");

                // Refresh all active covers to show day/night variant
                RefreshActiveCoversForTimeChange();
            }
        }

        /// <summary>
        /// Called when time of day changes to update active covers.
        /// </summary>
        private void RefreshActiveCoversForTimeChange()
        {
            // With no effect manager this returns at once, so neither effects nor sounds are reset
            // on a time change.
            if (_effectManager == null)
                return;

            int updatedCount = 0;
            foreach (var cover in _activeCovers)
            {
                // The old variant is taken from the time value that was replaced.
                var oldConfig = GetConfigForTimeOfDay(cover, _previousTimeOfDay);
                // Both lookups walk the same fallback chain over the same dictionary, so they
                // return the same object when the cover has no separate variant for either time.
                // Example: a cover with only config.json resolves to its Day config for both Night
                // and Day, the references match, and its effects keep running.
                var newConfig = GetCurrentConfig(cover);

                // Only covers whose chosen variant actually changed are reset; the others keep
                // their effects and sound running.
                if (oldConfig != newConfig)
                {
                    // Remove old effects
                    foreach (var effectId in cover.SpawnedEffectIds)
                    {
                        _effectManager.RemoveEffect(effectId);
                    }
                    // The keys are cleared along with the ids so the next Update respawns the new
                    // variant's effects; leftover keys would make Update treat them as already
                    // spawned.
                    cover.SpawnedEffects.Clear();
                    cover.SpawnedEffectIds.Clear();

                    // Stop old sound
                    if (!string.IsNullOrEmpty(cover.SoundKey))
                    {
                        SoundManager.Instance.StopLocalizedSound(cover.SoundKey);
                        // Resetting these makes the next Update start the new variant's sound
                        // through StartLocalizedSound, instead of only adjusting the volume of the
                        // stopped one.
                        cover.SoundStarted = false;
                        cover.SoundKey = "";
                    }

                    updatedCount++;
                }
            }

            if (updatedCount > 0)
            {
                LogFile.Write($"[ComposedCoverSystem] Refreshed {updatedCount} covers for time change");
            }
        }

        /// <summary>
        /// Same fallback chain as GetCurrentConfig, but for any given time: the exact variant, then
        /// Day, then the first entry the dictionary enumerates, then null when the dictionary is
        /// empty.
        /// </summary>
        private ComposedCoverConfig? GetConfigForTimeOfDay(ActiveComposedCover cover, TimeOfDay timeOfDay)
        {
            if (cover.Resources.Configs.TryGetValue(timeOfDay, out var config))
                return config;

            // Fallback to Day
            if (cover.Resources.Configs.TryGetValue(TimeOfDay.Day, out config))
                return config;

            // Final fallback: any available
            foreach (var kvp in cover.Resources.Configs)
                return kvp.Value;

            return null;
        }

        /// <summary>
        /// Rebuilds the name set from scratch. A missing root folder leaves it empty and is logged,
        /// not thrown.
        /// </summary>
        private void DiscoverCovers()
        {
            _availableCovers.Clear();

            if (!ContentFile.DirectoryExists(_composedCoversPath))
            {
                LogFile.Write($"[ComposedCoverSystem] ComposedCovers directory not found: {_composedCoversPath}");
                return;
            }

            // Each cover is a folder with config.json
            foreach (var coverDir in ContentFile.GetDirectories(_composedCoversPath))
            {
                var coverName = Path.GetFileName(coverDir);
                var configPath = Path.Combine(coverDir, "config.json");
                // Only folders with a base config.json count as available. Variant files alone
                // don't make a folder discoverable, though GetOrLoadCover can still load such a
                // folder by name.
                if (ContentFile.Exists(configPath))
                {
                    _availableCovers.Add(coverName);
                    LogFile.Write($"[ComposedCoverSystem] Discovered: {coverName}");
                }
            }
        }

        /// <summary>
        /// Reflects the last discovery pass, so it returns false for every name until Initialize or
        /// ReloadConfigs has run.
        /// </summary>
        public bool HasCover(string coverName) => _availableCovers.Contains(coverName);

        /// <summary>
        /// Clears all config caches and reloads all covers from disk.
        /// Also forces reload of effect configs (ELE, etc.) to pick up any changes.
        /// </summary>
        public void ReloadConfigs()
        {
            // Remove effects for all active covers
            foreach (var cover in _activeCovers)
            {
                // Every running effect and sound is torn down first and each cover's tracking
                // cleared, because the covers stay placed and Update must respawn everything from
                // the reloaded configs; stale keys would block that.
                if (_effectManager != null)
                {
                    foreach (var effectId in cover.SpawnedEffectIds)
                    {
                        _effectManager.RemoveEffect(effectId);
                    }
                }

                if (!string.IsNullOrEmpty(cover.SoundKey))
                {
                    SoundManager.Instance.StopLocalizedSound(cover.SoundKey);
                }

                cover.SpawnedEffects.Clear();
                cover.SpawnedEffectIds.Clear();
                cover.SoundStarted = false;
                cover.SoundKey = "";
            }

            // Force reload effect configs (ELE files)
            _effectManager?.ReloadModernEffects();

            // The cache is cleared after teardown and before rediscovery, so every name is read
            // from disk again, including names whose earlier load failed and were cached as null.
            _coverCache.Clear();
            DiscoverCovers();

            // Reload resources for active instances
            foreach (var cover in _activeCovers)
            {
                // Instances keep their ids, positions and per-instance settings; only their shared
                // resources are swapped. If a reload fails, the cover keeps its previous resources
                // and goes on drawing the old texture.
                var reloaded = GetOrLoadCover(cover.CoverName);
                if (reloaded != null)
                {
                    cover.Resources = reloaded;
                }
            }

            LogFile.Write($"[ComposedCoverSystem] Reloaded configs. {_availableCovers.Count} covers, {_activeCovers.Count} active.");
        }

        /// <summary>
        /// Spawns a cover at entity position (with default parameters)
        /// </summary>
        public int SpawnCover(string coverName, float entityX, float entityY)
        {
            // Defaults are no flip, scale 1, zero offsets and no instance depth offset, so
            // z-ordering uses the config's DepthOffset.
            return SpawnCover(coverName, entityX, entityY, false, 1f, 0f, 0f, null);
        }

        /// <summary>
        /// Spawns a cover at entity position with custom parameters (from map editor)
        /// </summary>
        public int SpawnCover(string coverName, float entityX, float entityY,
            bool flipHorizontal, float scale, float offsetX, float offsetY, float? depthOffset = null)
        {
            // Loads and caches on first use: the first spawn of a name reads its configs and
            // textures from disk, and later spawns share that one resource object.
            var loaded = GetOrLoadCover(coverName);
            if (loaded == null)
            {
                LogFile.Write($"[ComposedCoverSystem] Failed to spawn cover '{coverName}' - not found");
                // -1 signals failure, and no instance is recorded.
                return -1;
            }

            // The world pixel anchor comes from the unrounded entity coordinates, while EntityX
            // and EntityY below keep them truncated toward zero. For entity (2.7, 1.2) the stored
            // tile is (2, 1), but the anchor sits at world pixel (48, 62.4). UpdateCover later
            // recomputes the anchor from the integer tile only.
            var worldPixel = EntityToWorldPixels(entityX, entityY);

            var cover = new ActiveComposedCover
            {
                Resources = loaded,
                WorldPixelX = worldPixel.X,
                WorldPixelY = worldPixel.Y,
                EntityX = (int)entityX,
                EntityY = (int)entityY,
                Id = _nextCoverId++,
                SpawnedEffects = [],
                FlipHorizontal = flipHorizontal,
                InstanceScale = scale,
                InstanceOffsetX = offsetX,
                InstanceOffsetY = offsetY,
                InstanceDepthOffset = depthOffset,
                CoverName = coverName
            };

            // No effects or sound start here; the first Update after the spawn starts them.
            _activeCovers.Add(cover);
            LogFile.Write($"[ComposedCoverSystem] Spawned '{coverName}' at ({entityX}, {entityY}) -> ID={cover.Id} (flip={flipHorizontal}, scale={scale})");

            return cover.Id;
        }

        /// <summary>
        /// Spawns a cover from a ComposedCoverPlacement (used when loading maps)
        /// </summary>
        public int SpawnCover(ComposedCoverPlacement placement)
        {
            // Map placement fields pass through unchanged, including a null DepthOffset, which
            // defers to the config value.
            return SpawnCover(
                placement.Name,
                placement.X,
                placement.Y,
                placement.FlipHorizontal,
                placement.Scale,
                placement.OffsetX,
                placement.OffsetY,
                placement.DepthOffset
            );
        }

        /// <summary>
        /// Linear search by id; returns null for unknown or removed ids.
        /// </summary>
        public ActiveComposedCover? GetCover(int coverId)
        {
            foreach (var cover in _activeCovers)
            {
                if (cover.Id == coverId)
                    return cover;
            }
            return null;
        }

        /// <summary>
        /// Returns the first cover, in spawn order, whose stored integer tile lies strictly within
        /// tolerance by straight-line entity distance. Example: a query at (3.4, 5) against a cover
        /// at (3, 5) gives 0.4, inside the default 1.5.
        /// </summary>
        public CoverInfo? GetCoverInfoAt(float entityX, float entityY, float tolerance = 1.5f)
        {
            EntityToWorldPixels(entityX, entityY);

            foreach (var cover in _activeCovers)
            {
                float distX = cover.EntityX - entityX;
                float distY = cover.EntityY - entityY;
                if (MathF.Sqrt(distX * distX + distY * distY) < tolerance)
                {
                    var config = GetCurrentConfig(cover);
                    // DepthOffset reports the instance override if set, else the current variant's
                    // value, else 0. EffectCount is the number of effects GetAllEffects yields,
                    // not the number currently running.
                    return new CoverInfo
                    {
                        Id = cover.Id,
                        Name = cover.CoverName,
                        EntityX = cover.EntityX,
                        EntityY = cover.EntityY,
                        FlipHorizontal = cover.FlipHorizontal,
                        Scale = cover.InstanceScale,
                        OffsetX = cover.InstanceOffsetX,
                        OffsetY = cover.InstanceOffsetY,
                        DepthOffset = cover.InstanceDepthOffset ?? (config?.DepthOffset ?? 0),
                        CastsLight = config?.CastLight ?? false,
                        EffectCount = config != null ? CountEffects(config) : 0
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Any argument left null keeps its current value; returns false only for an unknown id.
        /// Drawing picks up the changes at once, but effects already spawned are not moved here,
        /// because Update only spawns effects whose keys are not yet recorded.
        /// </summary>
        public bool UpdateCover(int coverId, bool? flipHorizontal = null, float? scale = null,
            float? offsetX = null, float? offsetY = null, int? newEntityX = null, int? newEntityY = null,
            float? depthOffset = null)
        {
            var cover = GetCover(coverId);
            if (cover == null)
                return false;

            if (flipHorizontal.HasValue)
                cover.FlipHorizontal = flipHorizontal.Value;
            if (scale.HasValue)
                cover.InstanceScale = scale.Value;
            if (offsetX.HasValue)
                cover.InstanceOffsetX = offsetX.Value;
            if (offsetY.HasValue)
                cover.InstanceOffsetY = offsetY.Value;
            if (depthOffset.HasValue)
                cover.InstanceDepthOffset = depthOffset.Value;

            // Setting one axis keeps the other. The anchor is recomputed from the integer tile;
            // moving to (4, 2) gives world pixel (64, 96).
            if (newEntityX.HasValue || newEntityY.HasValue)
            {
                int x = newEntityX ?? cover.EntityX;
                int y = newEntityY ?? cover.EntityY;
                cover.EntityX = x;
                cover.EntityY = y;
                var worldPixel = EntityToWorldPixels(x, y);
                cover.WorldPixelX = worldPixel.X;
                cover.WorldPixelY = worldPixel.Y;
            }

            return true;
        }

        /// <summary>
        /// Counts by enumerating, so the single Effect field counts as one when the Effects list is
        /// empty.
        /// </summary>
        private int CountEffects(ComposedCoverConfig config)
        {
            int count = 0;
            foreach (var _ in config.GetAllEffects())
                count++;
            return count;
        }

        /// <summary>
        /// Walks backward and stops at the first match; ids are unique, so at most one cover is
        /// removed. Its effects and sound are stopped before the instance is dropped.
        /// </summary>
        public bool RemoveCover(int coverId)
        {
            for (int i = _activeCovers.Count - 1; i >= 0; i--)
            {
                if (_activeCovers[i].Id == coverId)
                {
                    CleanupCover(_activeCovers[i]);
                    _activeCovers.RemoveAt(i);
                    LogFile.Write($"[ComposedCoverSystem] Removed cover ID={coverId}");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes every cover within tolerance, not just the first. Walking backward keeps
        /// RemoveAt from skipping the element that slides into the freed slot. The default
        /// tolerance of 1 is tighter than the 1.5 used by GetCoverInfoAt.
        /// </summary>
        public void RemoveCoversAt(float entityX, float entityY, float tolerance = 1f)
        {
            for (int i = _activeCovers.Count - 1; i >= 0; i--)
            {
                var cover = _activeCovers[i];
                float distX = cover.EntityX - entityX;
                float distY = cover.EntityY - entityY;
                if (MathF.Sqrt(distX * distX + distY * distY) < tolerance)
                {
                    CleanupCover(cover);
                    _activeCovers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Stops each instance's effects and sound, then forgets the instances; loaded resources
        /// stay cached.
        /// </summary>
        public void Clear()
        {
            foreach (var cover in _activeCovers)
            {
                CleanupCover(cover);
            }
            _activeCovers.Clear();
        }

        /// <summary>
        /// Stops running effects and sound but leaves the tracking lists as they are. Callers that
        /// keep the instance must clear those lists themselves, as Update does for filtered-out
        /// covers.
        /// </summary>
        private void CleanupCover(ActiveComposedCover cover)
        {
            if (_effectManager != null)
            {
                foreach (var effectId in cover.SpawnedEffectIds)
                {
                    _effectManager.RemoveEffect(effectId);
                }
            }

            // Stop localized sound
            if (!string.IsNullOrEmpty(cover.SoundKey))
            {
                SoundManager.Instance.StopLocalizedSound(cover.SoundKey);
            }
        }

        /// <summary>
        /// Returns all active covers.
        /// </summary>
        public IEnumerable<ActiveComposedCover> GetActiveCovers()
        {
            // Returns the live list itself, so callers see later spawns and removals. Enumerating
            // it while covers are added or removed throws.
            return _activeCovers;
        }

        /// <summary>
        /// Builds sort keys for interleaving covers with other world objects by depth. Each entry
        /// pairs entity Y plus the depth offset with the cover's index in the active list. Example:
        /// a cover at EntityY 5 with no instance override and a config DepthOffset of 0.5 gets key
        /// 5.5. The list comes back unsorted.
        /// </summary>
        public List<(float zY, int coverIndex)> GetCoversForZOrdering(
            float playerEntityX = 0, float playerEntityY = 0, int renderDistTiles = 0,
            IReadOnlySet<int>? coverIds = null)
        {
            var result = new List<(float, int)>();
            // A renderDistTiles of 0 turns off the range check. Otherwise covers farther than that
            // many tiles are skipped, compared squared to avoid a square root. With 10, a cover 6
            // and 8 tiles away gives 100, which is not greater than 100, so it stays.
            float distSq = renderDistTiles * renderDistTiles;
            for (int i = 0; i < _activeCovers.Count; i++)
            {
                var cover = _activeCovers[i];

                // Skip if cover IDs filter is set and this cover isn't in it
                if (coverIds != null && !coverIds.Contains(cover.Id))
                    continue;

                if (renderDistTiles > 0)
                {
                    float dx = (cover.EntityX - playerEntityX);
                    float dy = (cover.EntityY - playerEntityY);
                    if (dx * dx + dy * dy > distSq)
                        continue;
                }

                var config = GetCurrentConfig(cover);
                // The instance override wins, then the current variant's value, then 0.
                float yOffset = cover.InstanceDepthOffset ?? config?.DepthOffset ?? 0;
                result.Add((cover.EntityY + yOffset, i));
            }
            return result;
        }

        // Batch mode for efficient cover rendering
        private bool _coverBatchActive = false;

        /// <summary>
        /// Begin cover batch - covers will accumulate instead of rendering immediately.
        /// Use with DrawSingleCover() for z-ordering with NPCs/terrain.
        /// </summary>
        public void BeginCoverBatch()
        {
            // Does nothing before Initialize or while a batch is already open, so repeated calls
            // don't call SpriteBatch.Begin twice. The batch settings match those of the other draw
            // paths.
            if (_spriteBatch == null || _coverBatchActive)
                return;

            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp);
            _coverBatchActive = true;
        }

        /// <summary>
        /// End cover batch and flush all accumulated covers.
        /// </summary>
        public void EndCoverBatch()
        {
            if (!_coverBatchActive)
                return;

            // Only closes a batch that BeginCoverBatch opened.
            _spriteBatch.End();
            _coverBatchActive = false;
        }

        /// <summary>
        /// Draw a single cover (non-translucent). Call within BeginCoverBatch/EndCoverBatch.
        /// </summary>
        public void DrawSingleCover(int index, Func<Vector2, Vector2> worldPixelToScreen, float cameraZoom)
        {
            // The index is a position in the active list, as returned by GetCoversForZOrdering;
            // out-of-range indices are ignored instead of throwing.
            if (_spriteBatch == null || index < 0 || index >= _activeCovers.Count)
                return;

            var cover = _activeCovers[index];
            var config = GetCurrentConfig(cover);
            // Covers flagged DrawAboveTint are skipped below; only DrawAboveTint renders them, in
            // its own pass.
            if (config == null)
                return;

            // Only draw non-translucent covers
            if (config.DrawAboveTint)
                return;

            var texture = GetCurrentTexture(cover);
            if (texture == null)
                return;

            // Apply config offset with instance offset and instance scale
            // Instance offsets are raw pixels
            var offsetPixels = config.Offset.ToVector2();
            // The instance Y offset is added before the flip and the instance X offset after it,
            // so flipping mirrors only the config offset. Example: config offset (10, -20),
            // instance offset (4, 2), flipped: X = -10 + 4 = -6 and Y = -18. With ReactToZoom at
            // zoom 2, the sprite moves (-12, -36) screen pixels from its anchor.
            float worldX = offsetPixels.X;
            float worldY = offsetPixels.Y + cover.InstanceOffsetY;

            // Apply flip horizontally
            if (cover.FlipHorizontal)
                worldX = -worldX;
            worldX += cover.InstanceOffsetX;

            // The caller's transform maps the world pixel anchor to the screen; the offsets are
            // then added in screen space.
            var screenPos = worldPixelToScreen(new Vector2(cover.WorldPixelX, cover.WorldPixelY));

            // Scale the offset based on whether it should react to zoom
            if (config.ReactToZoom)
            {
                screenPos += new Vector2(worldX, worldY) * cameraZoom;
            }
            else
            {
                screenPos += new Vector2(worldX, worldY);
            }

            // The origin is the bottom centre of the texture, so the anchor marks the sprite's
            // base, and scaling grows the sprite upward and outward from there.
            var origin = new Vector2(texture.Width / 2f, texture.Height);
            // Config scale and instance scale multiply: a config scale of 0.5 with an instance
            // scale of 2 draws at native size, doubled again at zoom 2 when ReactToZoom is set.
            float scale = config.Scale * cover.InstanceScale;

            // Apply zoom to scale in the 2D transformation
            if (config.ReactToZoom)
            {
                scale *= cameraZoom;
            }

            var effects = cover.FlipHorizontal ? SpriteEffects.FlipHorizontally : SpriteEffects.None;

            // Use existing batch if active, otherwise create temporary one
            bool needsOwnBatch = !_coverBatchActive;
            // Also works outside a batch by opening and closing one just for this sprite, which
            // costs a separate batch per call.
            if (needsOwnBatch)
            {
                _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp);
            }

            // A white tint leaves the texture colours unchanged. Layer depth is unused, because in
            // a Deferred batch the order comes from the order of the calls.
            _spriteBatch.Draw(texture, screenPos, null, Color.White, 0f, origin, scale, effects, 0f);

            if (needsOwnBatch)
            {
                _spriteBatch.End();
            }
        }

        /// <summary>
        /// Per-frame upkeep for instances: spawns missing effects and keeps each positional sound
        /// aimed at the listener. Once spawned, effects run under the effect manager, and this
        /// method never moves them.
        /// </summary>
        public void Update(float deltaTime, float listenerX = 0f, float listenerY = 0f,
            IReadOnlySet<int>? coverIds = null)
        {
            for (int i = 0; i < _activeCovers.Count; i++)
            {
                var cover = _activeCovers[i];
                // Covers outside a supplied id set are fully reset (effects removed, sound
                // stopped, tracking cleared), so they start fresh when they re-enter the set. A
                // null set keeps every cover active.
                if (coverIds != null && !coverIds.Contains(cover.Id))
                {
                    CleanupCover(cover);
                    cover.SpawnedEffects.Clear();
                    cover.SpawnedEffectIds.Clear();
                    cover.SoundStarted = false;
                    cover.SoundKey = "";
                    continue;
                }

                var config = GetCurrentConfig(cover);
                if (config == null)
                    continue;

                // Update effects with time-of-day variant support and scale
                if (_effectManager != null)
                {
                    foreach (var effect in config.GetAllEffects())
                    {
                        // The key combines the name and the config offset, so two effects that
                        // differ only in scale share a key, and only the first is spawned.
                        string effectKey = $"{effect.Name}_{effect.Offset.X}_{effect.Offset.Y}";

                        if (!cover.SpawnedEffects.Contains(effectKey))
                        {
                            // Use pixel offset directly - apply cover's scale and flip
                            float offsetX = effect.Offset.X;
                            // Here the effect offset is mirrored and scaled before the instance
                            // offset is added. The drawing path likewise leaves the instance
                            // offset unmirrored.
                            if (cover.FlipHorizontal)
                                offsetX = -offsetX;

                            // Offsets are mirrored, then scaled, then shifted by the instance
                            // offset. Example: effect offset (8, -30), flipped, instance scale 2,
                            // instance offset (4, 0) gives (-12, -60).
                            float offsetY = effect.Offset.Y;

                            // Apply cover's instance scale to offsets
                            offsetX *= cover.InstanceScale;
                            offsetY *= cover.InstanceScale;

                            // Add instance offset (already in pixels)
                            offsetX += cover.InstanceOffsetX;
                            offsetY += cover.InstanceOffsetY;

                            // Apply effect scale combined with cover scale
                            float effectScale = effect.Scale * cover.InstanceScale;

                            // The position is given as the cover's tile plus a pixel offset, not
                            // as the world pixel anchor.
                            int effectId = _effectManager.PlayWithPixelOffset(
                                effect.Name,
                                (ushort)cover.EntityX,
                                (ushort)cover.EntityY,
                                offsetX,
                                offsetY,
                                effectScale);

                            // A negative id means nothing was spawned, so there is nothing to
                            // remove later. The key is still recorded below, so that effect is not
                            // tried again until the tracking is cleared.
                            if (effectId >= 0)
                            {
                                cover.SpawnedEffectIds.Add(effectId);
                            }

                            cover.SpawnedEffects.Add(effectKey);
                            LogFile.Write($"[ComposedCoverSystem] Spawned effect '{effect.Name}' for cover ID={cover.Id} at pixel offset ({offsetX},{offsetY}) scale={effectScale} (effectId={effectId})");
                        }
                    }
                }

                // Update localized sound relative to the listener
                if (!string.IsNullOrEmpty(config.Sound))
                {
                    // Each instance gets its own sound, keyed by its id, so two covers using the
                    // same sound file play independently.
                    string soundKey = $"cover_{cover.Id}_sound";
                    cover.SoundKey = soundKey;
                    // The first frame starts the sound at the cover's tile. Later frames only
                    // recompute the volume from the listener's new position, the radius and the
                    // base volume.
                    if (!cover.SoundStarted)
                    {
                        SoundManager.Instance.StartLocalizedSound(soundKey, $"sound/{config.Sound}",
                            cover.EntityX, cover.EntityY, listenerX, listenerY,
                            config.SoundRadius, config.SoundVolume);
                        cover.SoundStarted = true;
                    }
                    else
                    {
                        SoundManager.Instance.UpdateLocalizedSoundVolume(soundKey,
                            cover.EntityX, cover.EntityY, listenerX, listenerY,
                            config.SoundRadius, config.SoundVolume);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the variant for the current time of day, then Day, then whichever entry the
        /// dictionary enumerates first, then null when nothing loaded. Every draw, light and
        /// z-order query goes through this.
        /// </summary>
        private ComposedCoverConfig? GetCurrentConfig(ActiveComposedCover cover)
        {
            // Try to get config for current time of day
            if (cover.Resources.Configs.TryGetValue(_currentTimeOfDay, out var config))
                return config;

            // Fallback to Day config
            if (cover.Resources.Configs.TryGetValue(TimeOfDay.Day, out config))
                return config;

            // Fallback to any available config
            foreach (var kvp in cover.Resources.Configs)
                return kvp.Value;

            return null;
        }

        /// <summary>
        /// Same fallback order as for configs, but null entries are skipped. A variant whose config
        /// loaded without a texture draws with another time's texture.
        /// </summary>
        private Texture2D? GetCurrentTexture(ActiveComposedCover cover)
        {
            // Try to get texture for current time of day
            if (cover.Resources.Textures.TryGetValue(_currentTimeOfDay, out var texture) && texture != null)
                return texture;

            // Fallback to Day texture
            if (cover.Resources.Textures.TryGetValue(TimeOfDay.Day, out texture) && texture != null)
                return texture;

            // Fallback to any available texture
            foreach (var kvp in cover.Resources.Textures)
                if (kvp.Value != null)
                    return kvp.Value;

            return null;
        }

        /// <summary>
        /// Gets anchor point information for a cover instance.
        /// Returns cover offset and effect anchor points.
        /// </summary>
        public AnchorPointInfo? GetAnchorPoints(int coverId)
        {
            // Returns null for an unknown id or a cover with no loaded config.
            var cover = GetCover(coverId);
            if (cover == null)
                return null;

            var config = GetCurrentConfig(cover);
            if (config == null)
                return null;

            // CoverOffset is the raw config offset, without flip or instance offset. The effect
            // anchors below go through the same transform Update uses to place effects.
            var info = new AnchorPointInfo
            {
                CoverOffset = config.Offset.ToVector2()
            };

            // Calculate effect anchor points
            foreach (var effect in config.GetAllEffects())
            {
                var effectOffset = effect.Offset.ToVector2();
                if (cover.FlipHorizontal)
                    effectOffset.X = -effectOffset.X;

                // Apply instance transformations
                effectOffset *= cover.InstanceScale;
                effectOffset.X += cover.InstanceOffsetX;
                effectOffset.Y += cover.InstanceOffsetY;

                info.EffectAnchors.Add((effect.Name, effectOffset));
            }

            return info;
        }

        /// <summary>
        /// Draws the regular pass only, leaving covers flagged DrawAboveTint for DrawAboveTint.
        /// This pass takes no id filter.
        /// </summary>
        public void Draw(Func<Vector2, Vector2> worldPixelToScreen, float cameraZoom = 1f,
            float playerEntityX = 0, float playerEntityY = 0, int renderDistTiles = 0)
        {
            DrawCovers(worldPixelToScreen, cameraZoom, false, playerEntityX, playerEntityY, renderDistTiles);
        }

        /// <summary>
        /// Draws covers that should appear above tint/shadows
        /// </summary>
        public void DrawAboveTint(Func<Vector2, Vector2> worldPixelToScreen, float cameraZoom = 1f,
            float playerEntityX = 0, float playerEntityY = 0, int renderDistTiles = 0,
            IReadOnlySet<int>? coverIds = null)
        {
            // Second pass, for covers flagged DrawAboveTint. It opens its own batch, so call it
            // outside BeginCoverBatch and EndCoverBatch.
            DrawCovers(worldPixelToScreen, cameraZoom, true, playerEntityX, playerEntityY, renderDistTiles, coverIds);
        }

        /// <summary>
        /// Checks if there are any covers that should be drawn above tint
        /// </summary>
        public bool HasCoversAboveTint()
        {
            // Ignores distance and id filters: a cover counts if its current variant is flagged,
            // even if drawing would skip it.
            foreach (var cover in _activeCovers)
            {
                var config = GetCurrentConfig(cover);
                if (config != null && config.DrawAboveTint)
                    return true;
            }
            return false;
        }

        private void DrawCovers(Func<Vector2, Vector2> worldPixelToScreen, float cameraZoom, bool drawAboveTint,
            float playerEntityX = 0, float playerEntityY = 0, int renderDistTiles = 0,
            IReadOnlySet<int>? coverIds = null)
        {
            // Before Initialize or with no covers placed, nothing is drawn and no batch is opened.
            // Begin is called unconditionally below, so this must not run while a cover batch is
            // open.
            if (_spriteBatch == null || _activeCovers.Count == 0)
                return;

            float distSq = renderDistTiles * renderDistTiles;

            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp);

            foreach (var cover in _activeCovers)
            {
                // Check cover IDs filter first
                if (coverIds != null && !coverIds.Contains(cover.Id))
                    continue;

                if (renderDistTiles > 0)
                {
                    float dx = (cover.EntityX - playerEntityX);
                    float dy = (cover.EntityY - playerEntityY);
                    if (dx * dx + dy * dy > distSq)
                        continue;
                }

                var config = GetCurrentConfig(cover);
                if (config == null)
                    continue;

                // Skip if drawing alpha cover in regular pass, or normal cover in alpha pass
                if (config.DrawAboveTint != drawAboveTint)
                    continue;

                // The pass split uses the current variant, so a cover can move between passes when
                // the time of day changes.
                var texture = GetCurrentTexture(cover);
                if (texture == null)
                    continue;

                // Apply config offset with instance offset and instance scale
                // Instance offsets are raw pixels
                var offsetPixels = config.Offset.ToVector2();
                // Same placement math as DrawSingleCover; keep the two in step so both paths put a
                // cover in the same place.
                float worldX = offsetPixels.X;
                float worldY = offsetPixels.Y + cover.InstanceOffsetY;

                // Apply flip horizontally
                if (cover.FlipHorizontal)
                    worldX = -worldX;
                worldX += cover.InstanceOffsetX;

                var screenPos = worldPixelToScreen(new Vector2(cover.WorldPixelX, cover.WorldPixelY));

                // Scale the offset based on whether it should react to zoom
                if (config.ReactToZoom)
                {
                    screenPos += new Vector2(worldX, worldY) * cameraZoom;
                }
                else
                {
                    screenPos += new Vector2(worldX, worldY);
                }

                var origin = new Vector2(texture.Width / 2f, texture.Height);
                float scale = config.Scale * cover.InstanceScale;

                // Apply zoom to scale in the 2D transformation
                if (config.ReactToZoom)
                {
                    scale *= cameraZoom;
                }

                var effects = cover.FlipHorizontal ? SpriteEffects.FlipHorizontally : SpriteEffects.None;

                _spriteBatch.Draw(texture, screenPos, null, Color.White, 0f, origin, scale, effects, 0f);
            }

            _spriteBatch.End();
        }

        /// <summary>
        /// Gets light positions from all active covers that have light enabled.
        /// </summary>
        public IEnumerable<Vector2> GetLightPositions(float playerEntityX = 0, float playerEntityY = 0, int renderDistTiles = 0)
        {
            // A lazy iterator: nothing runs until enumeration, and the time of day and cover list
            // are read at that moment. Positions are in world pixels and use EffectOffset, not
            // Offset; they are mirrored on flip but not scaled by the instance scale. Unlike the
            // detailed version, this takes no id filter.
            float distSq = renderDistTiles * renderDistTiles;
            foreach (var cover in _activeCovers)
            {
                if (renderDistTiles > 0)
                {
                    float dx = (cover.EntityX - playerEntityX);
                    float dy = (cover.EntityY - playerEntityY);
                    if (dx * dx + dy * dy > distSq)
                        continue;
                }

                var config = GetCurrentConfig(cover);
                if (config == null || !config.CastLight)
                    continue;

                // Calculate the world pixel position of the cover (matching effect offsets)
                var effectOffsetPixels = config.EffectOffset.ToVector2();
                float worldX = effectOffsetPixels.X;

                if (cover.FlipHorizontal)
                    worldX = -worldX;

                yield return new Vector2(cover.WorldPixelX + worldX + cover.InstanceOffsetX,
                                       cover.WorldPixelY + effectOffsetPixels.Y + cover.InstanceOffsetY);
            }
        }

        /// <summary>
        /// Gets light source details from all active covers that have light enabled.
        /// Returns (WorldPosition, Color, Size, Intensity) tuples.
        /// </summary>
        public IEnumerable<(Vector2 Position, Color Color, float Size, float Intensity)> GetLightPositionsWithDetails(
            float playerEntityX = 0, float playerEntityY = 0, int renderDistTiles = 0,
            IReadOnlySet<int>? coverIds = null)
        {
            // Also lazy, so the results reflect the cover list and time of day at the moment of
            // enumeration.
            float distSq = renderDistTiles * renderDistTiles;
            foreach (var cover in _activeCovers)
            {
                if (coverIds != null && !coverIds.Contains(cover.Id))
                    continue;

                if (renderDistTiles > 0)
                {
                    float dx = (cover.EntityX - playerEntityX);
                    float dy = (cover.EntityY - playerEntityY);
                    if (dx * dx + dy * dy > distSq)
                        continue;
                }

                var config = GetCurrentConfig(cover);
                if (config == null || !config.CastLight)
                    continue;

                var effectOffsetPixels = config.EffectOffset.ToVector2();
                float worldX = effectOffsetPixels.X;
                if (cover.FlipHorizontal)
                    worldX = -worldX;

                var lightPos = new Vector2(cover.WorldPixelX + worldX + cover.InstanceOffsetX,
                                           cover.WorldPixelY + effectOffsetPixels.Y + cover.InstanceOffsetY);

                // The colour has its own fallback: the current time, then Day, then the same
                // orange that ParseColor defaults to. Unlike configs, there is no fallback to an
                // arbitrary variant.
                Color lightColor;
                if (!cover.Resources.LightColors.TryGetValue(_currentTimeOfDay, out lightColor))
                {
                    if (!cover.Resources.LightColors.TryGetValue(TimeOfDay.Day, out lightColor))
                        lightColor = new Color(255, 170, 68);
                }

                // Size grows with the instance scale; intensity comes from the config alone.
                yield return (lightPos, lightColor, config.LightSize * cover.InstanceScale, config.LightIntensity);
            }
        }

        /// <summary>
        /// Checks the cache first, including cached failures, then the folder on disk. Day comes
        /// only from config.json; Sunrise tries config_sunrise.json and then config_day.json;
        /// Sunset and Night have one file each.
        /// </summary>
        private LoadedComposedCover? GetOrLoadCover(string coverName)
        {
            if (_coverCache.TryGetValue(coverName, out var cached))
                return cached;

            var coverPath = Path.Combine(_composedCoversPath, coverName);
            if (!ContentFile.DirectoryExists(coverPath))
            {
                LogFile.Write($"[ComposedCoverSystem] Cover directory not found: {coverPath}");
                // null! stores a null despite the non-nullable type so the missing folder is
                // remembered; Dispose checks for these null entries.
                _coverCache[coverName] = null!;
                return null;
            }

            var loaded = new LoadedComposedCover
            {
                Name = coverName
            };

            // Load base config (config.json)
            LoadConfigForTimeOfDay(loaded, coverPath, TimeOfDay.Day, "config.json");

            // Load day/night variants (optional)
            LoadConfigForTimeOfDay(loaded, coverPath, TimeOfDay.Sunrise, "config_sunrise.json");
            LoadConfigForTimeOfDay(loaded, coverPath, TimeOfDay.Sunset, "config_sunset.json");
            LoadConfigForTimeOfDay(loaded, coverPath, TimeOfDay.Night, "config_night.json");

            // Sunrise can fall back to config_day.json
            if (!loaded.Configs.ContainsKey(TimeOfDay.Sunrise))
            {
                LoadConfigForTimeOfDay(loaded, coverPath, TimeOfDay.Sunrise, "config_day.json");
            }

            // A folder with none of the recognised files, or whose files all failed to parse,
            // counts as missing and is also cached as null.
            if (loaded.Configs.Count == 0)
            {
                LogFile.Write($"[ComposedCoverSystem] No config found for '{coverName}'");
                _coverCache[coverName] = null!;
                return null;
            }

            _coverCache[coverName] = loaded;
            return loaded;
        }

        private void LoadConfigForTimeOfDay(LoadedComposedCover loaded, string coverPath, TimeOfDay timeOfDay, string configFileName)
        {
            // The config path and the texture path are both relative to the cover folder.
            var configPath = Path.Combine(coverPath, configFileName);
            if (!ContentFile.Exists(configPath))
                return;

            try
            {
                var json = ContentFile.ReadAllText(configPath);
                // Case-insensitive matching lets a key such as castLight fill CastLight; keys
                // absent from the file keep the defaults set in ComposedCoverConfig. A new options
                // object is built for each file.
                var config = JsonSerializer.Deserialize<ComposedCoverConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (config == null)
                    return;

                // The config and light colour are stored before the texture is read, so a texture
                // that fails to load still leaves the variant's config in place, and the exception
                // is only logged.
                loaded.Configs[timeOfDay] = config;
                loaded.LightColors[timeOfDay] = ParseColor(config.LightColor);

                // Load texture
                if (!string.IsNullOrEmpty(config.Texture))
                {
                    var texturePath = Path.Combine(coverPath, config.Texture);
                    if (ContentFile.Exists(texturePath))
                    {
                        using var stream = ContentFile.OpenRead(texturePath);
                        // The texture is decoded straight from the file onto the graphics device,
                        // outside the content pipeline. The cache holds it until Dispose.
                        loaded.Textures[timeOfDay] = Texture2D.FromStream(_graphicsDevice, stream);
                        LogFile.Write($"[ComposedCoverSystem] Loaded {timeOfDay} texture for '{loaded.Name}'");
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Write($"[ComposedCoverSystem] Error loading {configFileName} for '{loaded.Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts RRGGBB or RRGGBBAA hex with an optional leading '#'. For example, "#102030"
        /// gives red 16, green 32, blue 48 with full alpha. Any other length, or non-hex digits,
        /// yields the default orange, because the conversion exception is swallowed.
        /// </summary>
        private Color ParseColor(string colorStr)
        {
            if (string.IsNullOrEmpty(colorStr))
                return new Color(255, 170, 68);

            colorStr = colorStr.TrimStart('#');

            try
            {
                if (colorStr.Length == 6)
                {
                    int r = Convert.ToInt32(colorStr.Substring(0, 2), 16);
                    int g = Convert.ToInt32(colorStr.Substring(2, 2), 16);
                    int b = Convert.ToInt32(colorStr.Substring(4, 2), 16);
                    return new Color(r, g, b);
                }
                else if (colorStr.Length == 8)
                {
                    int r = Convert.ToInt32(colorStr.Substring(0, 2), 16);
                    int g = Convert.ToInt32(colorStr.Substring(2, 2), 16);
                    int b = Convert.ToInt32(colorStr.Substring(4, 2), 16);
                    int a = Convert.ToInt32(colorStr.Substring(6, 2), 16);
                    return new Color(r, g, b, a);
                }
            }
            catch { }

            return new Color(255, 170, 68);
        }

        /// <summary>
        /// Isometric projection: one tile in +X moves right and down by half a tile, and one tile
        /// in +Y moves left and down. Example: entity (3, 1) maps to ((3-1)*32, (3+1)*16) = (64,
        /// 64).
        /// </summary>
        private Vector2 EntityToWorldPixels(float entityX, float entityY)
        {
            float screenX = (entityX - entityY) * (TileWidth / 2f);
            float screenY = (entityX + entityY) * (TileHeight / 2f);
            return new Vector2(screenX, screenY);
        }

        /// <summary>
        /// Inverse of EntityToWorldPixels, returning fractional tiles: world (64, 64) gives ((2 +
        /// 4)/2, (4 - 2)/2) = (3, 1).
        /// </summary>
        public Vector2 WorldPixelsToEntity(float worldX, float worldY)
        {
            float entityX = ((worldX / (TileWidth / 2f)) + (worldY / (TileHeight / 2f))) / 2f;
            float entityY = ((worldY / (TileHeight / 2f)) - (worldX / (TileWidth / 2f))) / 2f;
            return new Vector2(entityX, entityY);
        }

        /// <summary>
        /// Disposes every cached texture and the sprite batch, then forgets all covers. Running
        /// effects and sounds are not stopped here; Clear does that.
        /// </summary>
        public void Dispose()
        {
            foreach (var kvp in _coverCache)
            {
                if (kvp.Value != null)
                {
                    foreach (var texKvp in kvp.Value.Textures)
                    {
                        texKvp.Value?.Dispose();
                    }
                }
            }
            _coverCache.Clear();
            _activeCovers.Clear();
            _spriteBatch?.Dispose();
        }

        // Inner classes

        /// <summary>
        /// Config data for a composed cover.
        /// </summary>
        public class ComposedCoverConfig
        {
            public string Name { get; set; } = "";
            /// <summary>
            /// File name relative to the cover folder; empty means this variant has no texture.
            /// </summary>
            public string Texture { get; set; } = "";
            /// <summary>
            /// Stays null when the JSON has no Effects key; GetAllEffects handles that.
            /// </summary>
            public List<EffectConfig> Effects { get; set; }
            /// <summary>
            /// Single-effect form, used only when Effects is empty or absent, and placed at
            /// EffectOffset.
            /// </summary>
            public string Effect { get; set; } = "";
            /// <summary>
            /// Also sets where the light sits when CastLight is on.
            /// </summary>
            public Vector2JsonHelper EffectOffset { get; set; } = new Vector2JsonHelper();
            /// <summary>
            /// Light is on unless the config turns it off.
            /// </summary>
            public bool CastLight { get; set; } = true;
            public string LightColor { get; set; } = "#FFAA44";
            public float LightSize { get; set; } = 2.0f;
            public float LightIntensity { get; set; } = 1.0f;
            public Vector2JsonHelper Offset { get; set; } = new Vector2JsonHelper();
            public float Scale { get; set; } = 1.0f;
            /// <summary>
            /// When true, both the offset and the scale are multiplied by the camera zoom.
            /// </summary>
            public bool ReactToZoom { get; set; } = true;
            /// <summary>
            /// Chooses the pass: false for Draw and DrawSingleCover, true for DrawAboveTint.
            /// </summary>
            public bool DrawAboveTint { get; set; } = false;
            /// <summary>
            /// Depth offset for Y-sorting, added to the cover's entity Y.
            /// </summary>
            public float DepthOffset { get; set; } = 0;
            public string Sound { get; set; } = "";
            /// <summary>
            /// Radius and volume go to the sound manager every frame for distance-based volume.
            /// </summary>
            public float SoundRadius { get; set; } = 15f;
            public float SoundVolume { get; set; } = 1.0f;

            /// <summary>
            /// The Effects list wins when it has entries. Otherwise the single Effect name becomes
            /// one effect at EffectOffset with scale 1; if that is empty too, nothing is yielded.
            /// </summary>
            public IEnumerable<EffectConfig> GetAllEffects()
            {
                if (Effects != null && Effects.Count > 0)
                {
                    foreach (var effect in Effects)
                        yield return effect;
                }
                else if (!string.IsNullOrEmpty(Effect))
                {
                    yield return new EffectConfig
                    {
                        Name = Effect,
                        Offset = EffectOffset ?? new Vector2JsonHelper(),
                        Scale = 1.0f
                    };
                }
            }
        }

        /// <summary>
        /// One effect within a cover: the effect manager name, a pixel offset from the cover's
        /// tile, and a scale that is multiplied by the instance scale at spawn time.
        /// </summary>
        public class EffectConfig
        {
            public string Name { get; set; } = "";
            public Vector2JsonHelper Offset { get; set; } = new Vector2JsonHelper();
            public float Scale { get; set; } = 1.0f;
            public bool ReactToZoom { get; set; } = true;
        }

        /// <summary>
        /// A mutable X/Y pair, so JSON objects with x and y keys deserialize into it; missing
        /// fields default to 0.
        /// </summary>
        public class Vector2JsonHelper
        {
            public float X { get; set; }
            public float Y { get; set; }

            public Vector2 ToVector2() => new Vector2(X, Y);
        }

        /// <summary>
        /// Loaded composed cover resources.
        /// </summary>
        internal class LoadedComposedCover
        {
            /// <summary>
            /// The cover name as requested, used in log messages.
            /// </summary>
            public string Name = "";
            // Day/Night variants
            public Dictionary<TimeOfDay, ComposedCoverConfig> Configs = [];
            /// <summary>
            /// Has entries only for variants whose texture file was found. The value type is
            /// nullable, and lookups skip nulls.
            /// </summary>
            public Dictionary<TimeOfDay, Texture2D?> Textures = [];
            /// <summary>
            /// Filled for every variant whose config loaded, parsed from that config's LightColor.
            /// </summary>
            public Dictionary<TimeOfDay, Color> LightColors = [];
        }

        /// <summary>
        /// Represents an active composed cover instance.
        /// </summary>
        public class ActiveComposedCover
        {
            /// <summary>
            /// Shared by every instance of the same cover name, and replaced wholesale by
            /// ReloadConfigs.
            /// </summary>
            internal LoadedComposedCover Resources = null!;
            /// <summary>
            /// Anchor in world pixels, derived from the entity position and updated by SpawnCover
            /// and UpdateCover.
            /// </summary>
            internal float WorldPixelX;
            internal float WorldPixelY;
            /// <summary>
            /// Integer tile, used for distance checks, z-order keys, effect placement and sound
            /// position.
            /// </summary>
            public int EntityX;
            public int EntityY;
            public int Id;
            public bool FlipHorizontal;
            public float InstanceOffsetX;
            public float InstanceOffsetY;
            /// <summary>
            /// Null means the config's DepthOffset applies.
            /// </summary>
            public float? InstanceDepthOffset;
            /// <summary>
            /// Keys of effects already spawned, so Update spawns each effect only once; the ids
            /// beside it are what get removed. The two are always cleared together.
            /// </summary>
            internal HashSet<string> SpawnedEffects = [];
            internal List<int> SpawnedEffectIds = [];
            public float InstanceScale = 1.0f;
            public string CoverName = "";
            /// <summary>
            /// Empty until Update first sees a sound in the config; while it is non-empty, cleanup
            /// stops the sound under this key.
            /// </summary>
            internal string SoundKey = "";
            internal bool SoundStarted = false;
        }

        /// <summary>
        /// Cover info returned from GetCoverInfoAt.
        /// </summary>
        public class CoverInfo
        {
            public int Id;
            public string Name = "";
            public int EntityX;
            public int EntityY;
            public bool FlipHorizontal;
            public float Scale;
            public float OffsetX;
            public float OffsetY;
            /// <summary>
            /// The resolved value: the instance override if set, else the config's value.
            /// </summary>
            public float DepthOffset;
            public bool CastsLight;
            public int EffectCount;
        }

        /// <summary>
        /// Anchor point information for a composed cover instance.
        /// </summary>
        public class AnchorPointInfo
        {
            /// <summary>
            /// The config offset in pixels, unflipped. Effect anchors are pixel offsets from the
            /// cover's tile after flip, scale and instance offset.
            /// </summary>
            public Vector2 CoverOffset;
            public List<(string Name, Vector2 Offset)> EffectAnchors = [];
        }
    }
}
