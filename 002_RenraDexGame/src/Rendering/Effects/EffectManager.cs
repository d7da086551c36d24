using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Effects;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.C3;
using RenraDex.Game.Maps;
using RenraDex.Game.Audio;

namespace RenraDex.Game.Rendering.Effects;

/// <summary>
/// Unified effect manager that coordinates modern and legacy 3D effect systems.
/// Provides a single interface for spawning and managing visual effects.
/// </summary>
public class EffectManager : IDisposable
{
    /// <summary>
    /// Tracks active projectiles with smooth visual interpolation along movement path.
    /// </summary>
    private class ActiveProjectile
    {
        public int EffectId;
        public float StartX, StartY;    // Visual pixel start
        public float EndX, EndY;        // Visual pixel end
        public float CurrentX, CurrentY; // Current visual position
        public float ElapsedMs;
        public float DurationMs;
        public string? TargetEffect;    // Target hit effect to play on arrival
        public uint TargetEntityUID;    // Prefer a moving target over its start position
        public Entity? TargetOwner;
        public uint MinimumImpactDelayMs;
        public ushort TargetTileX;      // Target tile X (follows a live target)
        public ushort TargetTileY;      // Target tile Y (follows a live target)
        public string? HitSound;        // Sound effect file to play on impact
        public Action? OnImpact;        // Called when projectile arrives
    }

    /// <summary>
    /// Tracks an arrow drawn with the shared skinned-model pipeline.
    /// </summary>
    private class ActiveMeshProjectile
    {
        public LoadedModel Model;
        public Texture2D Texture;
        public float StartX, StartY;
        public float EndX, EndY;
        public float CurrentX, CurrentY;
        public float StartHeight, EndHeight, CurrentHeight, Pitch;
        public bool UsesRenderedBowOrigin;
        public float ElapsedMs;
        public float DurationMs;
        public float Rotation;
        public uint TargetEntityUID;
        public bool UsesLegacyArrowAxis;
        public Action? OnImpact;
    }

    private readonly ModernEffectSystem _modernSystem;
    private readonly Effect3DSystem _legacy3DSystem;
    private readonly ModelResourceManager _resourceManager;
    private const float ProjectileSpeed = 600f; // Visual pixels per second
    private WorldState? _worldState;
    private readonly string _startupContentRoot;
    private EffectStartupPreparation? _startupPreparation;
    private EffectStartupContentReader? _startupReader;
    private EffectStartupCatalog? _startupCatalog;
    private Microsoft.Xna.Framework.Content.ContentManager? _startupContent;
    private int _startupStep;
    private bool _startupPending;
    private bool _startupComplete;
    private bool _startupHadResources;
    private bool _startupDisposed;

    public void ClearRenderedBowOrigins() => _renderedBowOrigins.Clear();

    readonly record struct RenderedBowOrigin(
        Player Owner, uint Weapon, uint Ammo, uint Body, uint Armor, uint Hair,
        uint Transformation, uint Steed, int RouteState, Vector3 Position);

    /// <summary>
    /// This packs the pose flags that change how the body is drawn into one bit mask. For example,
    /// a casting, sitting player gives 4 | 8 = 12. A stored origin is reused only while the mask is
    /// unchanged.
    /// </summary>
    static int BowRouteState(Player player) =>
        (player.IsMonster ? 1 : 0) | (player.IsCivilian ? 2 : 0) |
        (player.IsCastingSpell ? 4 : 0) | (player.IsSitting ? 8 : 0) |
        (player.IsSeeThrough ? 16 : 0) | (player.IsWaving ? 32 : 0) |
        (player.PickupAnimationTimer > 0f ? 64 : 0) |
        (player.HasStatus(StatusFlags.Flag2) ? 128 : 0) |
        (player.IsKnockedBack ? 256 : 0);

    /// <summary>
    /// Only a RightWeapon in the range 500000..500999 is recorded, and only with a finite position,
    /// so a NaN or infinite model translation is never stored. The snapshot holds every appearance
    /// field that TryGetRenderedBowOrigin later compares.
    /// </summary>
    public void RecordRenderedBowOrigin(Player player, Vector3 position)
    {
        if (player.RightWeapon / 1000 != 500 ||
            !float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z))
            return;
        _renderedBowOrigins[player.UID] = new(
            player, player.RightWeapon, player.LeftWeapon, player.Body, player.Armor,
            player.Hair, player.TransformationID, player.Steed, BowRouteState(player), position);
    }

    /// <summary>
    /// This returns the last rendered origin only if the same Player instance is still the live one
    /// for its UID and no appearance or pose field has changed since it was recorded. A stale entry
    /// is removed at once, so the next lookup for that UID misses fast.
    /// </summary>
    public bool TryGetRenderedBowOrigin(Player player, out Vector3 position)
    {
        position = default;
        if (!_renderedBowOrigins.TryGetValue(player.UID, out var origin)) return false;
        // The local player is looked up directly. Other players come from the world's player
        // table. If there is no world state, live is null and any stored origin is rejected.
        var live = _worldState?.LocalPlayer?.UID == player.UID
            ? _worldState.LocalPlayer : _worldState?.GetPlayer(player.UID);
        if (!ReferenceEquals(origin.Owner, player) || !ReferenceEquals(live, player) ||
            origin.Weapon != player.RightWeapon || origin.Ammo != player.LeftWeapon ||
            origin.Body != player.Body || origin.Armor != player.Armor ||
            origin.Hair != player.Hair || origin.Transformation != player.TransformationID ||
            origin.Steed != player.Steed || origin.RouteState != BowRouteState(player))
        {
            _renderedBowOrigins.Remove(player.UID);
            return false;
        }
        position = origin.Position;
        return true;
    }

    // Effect lookup caching (log once per unique effect)
    private readonly HashSet<string> _loggedEffects = new(StringComparer.OrdinalIgnoreCase);

    // Active projectiles for flying effect interpolation
    private readonly List<ActiveProjectile> _activeProjectiles = new();

    // Active mesh projectiles (fixed arrow model rotated/translated each frame)
    private readonly List<ActiveMeshProjectile> _activeMeshProjectiles = new();
    private readonly Dictionary<uint, RenderedBowOrigin> _renderedBowOrigins = new();

    // TME choreography data for multi-effect sequences
    private string _tmeBasePath = string.Empty;
    private readonly Dictionary<string, List<TmeEntry>> _tmeCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ActiveChoreography> _activeChoreographies = new();
    private readonly List<DelayedTargetEffect> _delayedTargetEffects = new();
    private string _startupTmePath = "";

    /// <summary>
    /// Represents an active TME choreography being played.
    /// </summary>
    private class ActiveChoreography
    {
        public List<TmeEntry> Entries = null!;
        public float CasterWorldX;
        public float CasterWorldY;
        public float DirectionCos;     // cos(angle) of caster→target direction
        public float DirectionSin;     // sin(angle) of caster→target direction
        public float ElapsedMs;
        public int NextEntryIndex;     // Next entry to spawn (entries sorted by DelayMs)
    }

    private sealed class DelayedTargetEffect
    {
        public required string Name;
        public float RemainingMs;
        public uint UID;
        public Entity? Owner;
        public float WorldX, WorldY;
    }

    public EffectManager(GraphicsDevice graphicsDevice, ModelResourceManager resourceManager, SkinnedModelRenderer renderer, string contentPath)
    {
        _startupContentRoot = Path.GetFullPath(contentPath);
        _modernSystem = new ModernEffectSystem(graphicsDevice, contentPath, renderer);
        _legacy3DSystem = new Effect3DSystem(graphicsDevice, resourceManager, renderer);
        // Called when a modern spawn is deferred and a legacy effect of the same name exists. It
        // returns -1 when there is no legacy effect. An entity UID takes precedence over any
        // position.
        _modernSystem.DeferredFallback = request =>
        {
            if (!_legacy3DSystem.HasEffect(request.Name)) return -1;
            if (request.EntityUID != 0) return _legacy3DSystem.SpawnOnEntity(request.Name, request.EntityUID);
            if (request.WorldPixelsFallback)
            {
                // The X and Y tile values are converted to isometric pixels and the pixel offsets
                // are added after the conversion.
                int fallbackId = _legacy3DSystem.SpawnAtWorldPixels(
                    request.Name, (request.X - request.Y) * 32f + request.OffsetX,
                    (request.X + request.Y) * 16f + request.OffsetY);
                if (request.ChoreographyDirectionCos is { } cos)
                    _legacy3DSystem.UpdateChoreographyFacing(fallbackId, cos, request.ChoreographyDirectionSin);
                return fallbackId;
            }
            return _legacy3DSystem.SpawnAtPosition(request.Name, request.X, request.Y);
        };
        _modernSystem.RemoveDeferredFallback = _legacy3DSystem.RemoveEffect;
        _modernSystem.IsDeferredFallbackActive = _legacy3DSystem.IsEffectActive;
        _resourceManager = resourceManager;
    }

    /// <summary>
    /// Initializes the effect system with the TME base path for choreography.
    /// Call this after construction when TME path is known.
    /// </summary>
    public void Initialize(string tmeBasePath, Microsoft.Xna.Framework.Content.ContentManager? content = null)
    {
        // Calling this discards any staged startup in progress, so the two initialization paths
        // never run at once.
        ObjectDisposedException.ThrowIf(_startupDisposed, this);
        CancelInitialization();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _modernSystem.Initialize();
        var modernMs = sw.ElapsedMilliseconds;
        _legacy3DSystem.Initialize();
        var legacyMs = sw.ElapsedMilliseconds - modernMs;

        // Load shaders for visual polish effects (requires content loading)
        if (content != null)
        {
            _modernSystem.InitializeShaders(content);
        }
        // Each timing figure is the difference from the running total, so the phases add up to the
        // total that is logged.
        var shaderMs = sw.ElapsedMilliseconds - modernMs - legacyMs;

        _tmeBasePath = tmeBasePath;
        LoadTmeFiles();
        var tmeMs = sw.ElapsedMilliseconds - modernMs - legacyMs - shaderMs;
        LogFile.Write($"[PERF] EffectManager.Initialize: modern={modernMs}ms, legacy3D={legacyMs}ms, shaders={shaderMs}ms, tme={tmeMs}ms, total={sw.ElapsedMilliseconds}ms");

        LogFile.Write($"[EffectManager] Initialized - Modern effects: {_modernSystem.LoadedEffectCount}, " +
            $"Legacy 3D effects: {_legacy3DSystem.LoadedTemplateCount} templates, " +
            $"TME choreographies: {_tmeCache.Count}, Shaders: {_modernSystem.HasShaderSupport}");
    }

    /// <summary>
    /// Loads TME choreography files from the TME base path.
    /// </summary>
    private void LoadTmeFiles()
    {
        if (string.IsNullOrEmpty(_tmeBasePath))
            return;

        var files = ContentFile.GetFiles(_tmeBasePath, "*.TME",
            System.IO.SearchOption.TopDirectoryOnly);

        foreach (var file in files)
        {
            var entries = TmeParser.ParseFile(file);
            if (entries != null && entries.Count > 0)
            {
                string key = System.IO.Path.GetFileNameWithoutExtension(file);
                // Entries are sorted by DelayMs because UpdateChoreographies stops at the first
                // entry that is not yet due. A file that is empty or fails to parse is not cached,
                // so PlayTme will try it again on demand.
                _tmeCache[key] = entries.OrderBy(e => e.DelayMs).ToList();
            }
        }
    }

    /// <summary>
    /// Plays an effect by name, choosing the appropriate renderer.
    /// Tries modern effects first, then legacy 3D effects.
    /// </summary>
    public void Play(string effectName, uint entityUID)
    {
        if (string.IsNullOrEmpty(effectName))
            return;

        // Renderable modern effects take precedence; legacy 3D effects are the fallback.
        if (_modernSystem.HasRenderableEffect(effectName))
        {
            _modernSystem.SpawnEntityEffect(effectName, entityUID,
                allowDeferredFallback: true);
            return;
        }

        if (_legacy3DSystem.HasEffect(effectName))
        {
            _legacy3DSystem.SpawnOnEntity(effectName, entityUID);
            return;
        }

        LogEffectNotFound(effectName, $"entity UID={entityUID}");
    }

    /// <summary>
    /// Play an effect oriented from a caster toward a target entity.
    /// Falls back to a plain entity effect when either position is unknown.
    /// </summary>
    public void PlayFacingTarget(string effectName, uint casterUID, uint targetUID)
    {
        // If there is no world state, the effect is not legacy, or either position is unknown,
        // this falls back to Play with no facing.
        if (_worldState is null || !_legacy3DSystem.HasEffect(effectName) ||
            !Effect3DSystem.TryGetEntityPosition(_worldState, casterUID, out float cx, out float cy, out _) ||
            !Effect3DSystem.TryGetEntityPosition(_worldState, targetUID, out float tx, out float ty, out _))
        {
            Play(effectName, casterUID);
            return;
        }
        float dx = (tx - cx - (ty - cy)) * 32f;
        float dy = (tx - cx + (ty - cy)) * 16f;
        // Y is flipped and depth-scaled so the angle matches the squashed screen space. If caster
        // and target share a tile, the angle is 0.
        float angle = dx == 0f && dy == 0f ? 0f : MathF.Atan2(-dy * SkinnedModelRenderer.DepthScale, dx);
        _legacy3DSystem.SpawnOnEntity(effectName, casterUID, angle);
    }

    public void SetPersistentStatusAura(string effectName, uint entityUID, bool enabled)
        => _modernSystem.SetPersistentStatusAura(effectName, entityUID, enabled);

    /// <summary>
    /// Plays an effect at a world tile position.
    /// Tries modern effects first, then legacy 3D effects.
    /// </summary>
    public void Play(string effectName, ushort worldX, ushort worldY)
    {
        if (string.IsNullOrEmpty(effectName))
            return;

        if (_modernSystem.HasRenderableEffect(effectName))
        {
            _modernSystem.SpawnLocationEffect(effectName, worldX, worldY);
            return;
        }

        if (_legacy3DSystem.HasEffect(effectName))
        {
            _legacy3DSystem.SpawnAtPosition(effectName, worldX, worldY);
            return;
        }

        LogEffectNotFound(effectName, $"position ({worldX},{worldY})");
    }

    /// <summary>Spawns an effect at a continuous world pixel position.</summary>
    private void PlayAtWorldPixels(string effectName, float worldPixelX, float worldPixelY)
    {
        if (_modernSystem.HasRenderableEffect(effectName))
        {
            _modernSystem.SpawnAtWorldPixels(effectName, worldPixelX, worldPixelY);
            return;
        }
        if (_legacy3DSystem.HasEffect(effectName))
        {
            _legacy3DSystem.SpawnAtWorldPixels(effectName, worldPixelX, worldPixelY);
            return;
        }
        LogEffectNotFound(effectName, $"world pixels ({worldPixelX},{worldPixelY})");
    }

    /// <summary>Spawn an effect and return its unique instance ID for later removal.</summary>
    public int PlayWithId(string effectName, ushort worldX, ushort worldY)
    {
        if (string.IsNullOrEmpty(effectName))
            return -1;
        if (_modernSystem.HasRenderableEffect(effectName))
            return _modernSystem.SpawnLocationEffectWithId(effectName, worldX, worldY);
        if (_legacy3DSystem.HasEffect(effectName))
            return _legacy3DSystem.SpawnAtPosition(effectName, worldX, worldY);

        LogEffectNotFound(effectName, $"position ({worldX},{worldY})");
        return -1;
    }

    /// <summary>
    /// Plays an effect at a position with pixel offsets for sub-tile positioning.
    /// </summary>
    public int PlayWithPixelOffset(string effectName, ushort worldX, ushort worldY, float pixelOffsetX, float pixelOffsetY, float scale = 1.0f)
    {
        if (string.IsNullOrEmpty(effectName))
            return -1;

        // Only modern effects honour pixel offsets and scale. A legacy effect of the same name
        // ignores them and spawns on the plain tile.
        if (_modernSystem.HasRenderableEffect(effectName))
            return _modernSystem.SpawnLocationEffectWithPixelOffset(effectName, worldX, worldY, pixelOffsetX, pixelOffsetY, scale);

        // Legacy 3D doesn't support pixel offsets directly, use regular position spawn
        if (_legacy3DSystem.HasEffect(effectName))
            return _legacy3DSystem.SpawnAtPosition(effectName, worldX, worldY);

        LogEffectNotFound(effectName, $"position ({worldX},{worldY}) offset ({pixelOffsetX},{pixelOffsetY}) scale={scale}");
        return -1;
    }

    /// <summary>Remove a specific effect instance by ID.</summary>
    public bool RemoveEffect(int effectId)
    {
        // This tries modern first and then legacy. That assumes an id is not in use by both
        // systems at once.
        if (_modernSystem.RemoveEffectById(effectId)) return true;
        return _legacy3DSystem.RemoveEffect(effectId);
    }

    /// <summary>Remove persistent effects within a tolerance of a specific cell.</summary>
    public void RemoveEffectsAt(ushort worldX, ushort worldY, float tolerance = 1.5f)
    {
        // Only modern effects are removed here. Legacy effects at this cell stay.
        _modernSystem.RemoveEffectsAt(worldX, worldY, tolerance);
    }

    /// <summary>
    /// Play a multi-effect TME choreography sequence.
    /// Entries are calculated relative to the caster position.
    /// </summary>
    public void PlayTme(string tmeName, ushort casterX, ushort casterY, ushort targetX, ushort targetY)
    {
        if (string.IsNullOrEmpty(tmeName))
            return;

        // Get or load the TME entries
        string key = System.IO.Path.GetFileNameWithoutExtension(tmeName);
        if (!_tmeCache.TryGetValue(key, out var entries))
        {
            // Try to load on demand
            string filePath = System.IO.Path.Combine(_tmeBasePath, tmeName);
            entries = TmeParser.ParseFile(filePath);
            if (entries == null || entries.Count == 0)
            {
                // Misses are logged once per key. The "tme:" prefix keeps these apart from effect
                // names in the same set.
                if (_loggedEffects.Add("tme:" + key))
                    LogFile.Write($"[EffectManager] TME file not found or empty: '{tmeName}'");
                return;
            }

            // Sort by delay time
            entries = entries.OrderBy(e => e.DelayMs).ToList();
            _tmeCache[key] = entries;
        }

        // Calculate caster world position
        float casterWorldX = (casterX - casterY) * 32f;
        float casterWorldY = (casterX + casterY) * 16f;

        // Calculate direction from caster to target
        float targetWorldX = (targetX - targetY) * 32f;
        float targetWorldY = (targetX + targetY) * 16f;
        float dx = targetWorldX - casterWorldX;
        float dy = targetWorldY - casterWorldY;
        float dist = MathF.Sqrt(dx * dx + dy * dy);
        // If caster and target share a tile, the direction defaults to +X (cos 1, sin 0), so entry
        // offsets are applied unrotated.
        float dirCos = dist > 0.01f ? dx / dist : 1f;
        float dirSin = dist > 0.01f ? dy / dist : 0f;

        // Create active choreography
        var choreography = new ActiveChoreography
        {
            Entries = entries,
            CasterWorldX = casterWorldX,
            CasterWorldY = casterWorldY,
            DirectionCos = dirCos,
            DirectionSin = dirSin,
            ElapsedMs = 0f,
            NextEntryIndex = 0,
        };

        _activeChoreographies.Add(choreography);
    }
    /// <summary>
    /// Remove all persistent effects attached to a specific entity.
    /// </summary>
    public void RemoveEntityEffects(uint entityUID)
    {
        _modernSystem.RemoveEntityEffects(entityUID);
        _legacy3DSystem.RemoveEntityEffects(entityUID);
    }

    /// <summary>
    /// Updates all effect systems.
    /// </summary>
    public void Update(float deltaTime, WorldState worldState)
    {
        // Bow origins are cleared at the start of every update and every interleaved pass. Only
        // positions recorded since then, during the current render, are ever returned.
        ClearRenderedBowOrigins();
        _worldState = worldState;
        _modernSystem.Update(deltaTime, worldState);
        _legacy3DSystem.Update(deltaTime, worldState);
        if (_activeChoreographies.Count > 0)
            UpdateChoreographies(deltaTime);
        UpdateProjectiles(deltaTime);
        UpdateMeshProjectiles(deltaTime);
    }

    /// <summary>
    /// Updates active TME choreography sequences, spawning effects at their scheduled times.
    /// </summary>
    private void UpdateChoreographies(float deltaTime)
    {
        float dtMs = deltaTime * 1000f;

        // The loop walks in reverse so RemoveAt does not skip the next choreography. Several
        // entries can spawn in one long frame.
        for (int i = _activeChoreographies.Count - 1; i >= 0; i--)
        {
            var choreo = _activeChoreographies[i];
            choreo.ElapsedMs += dtMs;

            // Spawn any entries whose delay has elapsed
            while (choreo.NextEntryIndex < choreo.Entries.Count)
            {
                var entry = choreo.Entries[choreo.NextEntryIndex];
                if (choreo.ElapsedMs < entry.DelayMs)
                    break;

                // Calculate world position: rotate entry offset by caster direction
                float rotX = entry.OffsetX * choreo.DirectionCos - entry.OffsetY * choreo.DirectionSin;
                float rotY = entry.OffsetX * choreo.DirectionSin + entry.OffsetY * choreo.DirectionCos;
                float spawnX = choreo.CasterWorldX + rotX;
                float spawnY = choreo.CasterWorldY + rotY;

                // Spawn the effect (try modern first, then legacy)
                if (_modernSystem.HasRenderableEffect(entry.EffectName))
                    _modernSystem.SpawnAtWorldPixels(entry.EffectName, spawnX, spawnY, choreo.DirectionCos, choreo.DirectionSin);
                else
                {
                    // Names found in neither system still reach the legacy spawn. Its returned id
                    // goes straight to the facing update.
                    int effectId = _legacy3DSystem.SpawnAtWorldPixels(entry.EffectName, spawnX, spawnY);
                    _legacy3DSystem.UpdateChoreographyFacing(effectId, choreo.DirectionCos, choreo.DirectionSin);
                }

                choreo.NextEntryIndex++;
            }

            // Remove completed choreographies
            if (choreo.NextEntryIndex >= choreo.Entries.Count)
            {
                _activeChoreographies.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Sets the world state for entity lookups and interleaved depth pass.
    /// </summary>
    public void SetWorldState(WorldState worldState)
    {
        _worldState = worldState;
        _modernSystem.SetWorldState(worldState);
    }

    /// <summary>
    /// Draw ground platforms (BELOW layer) — drawn before ground plane, before tile map.
    /// </summary>
    public void DrawBelow(MapRenderer mapRenderer, float modelScale)
    {
        _modernSystem.DrawLayer(mapRenderer, modelScale, ModernEffectSystem.RenderLayerType.Below);
    }

    /// <summary>
    /// Draws all active effects after entity rendering.
    /// Draw order: BEHIND → ENTITY → 3D → ABOVE.
    /// </summary>
    public void Draw(MapRenderer mapRenderer, float modelScale)
    {
        _modernSystem.DrawLayer(mapRenderer, modelScale, ModernEffectSystem.RenderLayerType.Behind);
        _modernSystem.DrawLayer(mapRenderer, modelScale, ModernEffectSystem.RenderLayerType.Entity);
        _modernSystem.Draw3DLayers(mapRenderer, modelScale);
        _modernSystem.DrawLayer(mapRenderer, modelScale, ModernEffectSystem.RenderLayerType.Above);
        if (_worldState != null)
            _legacy3DSystem.Draw(mapRenderer, modelScale, _worldState);
    }

    /// <summary>Prepares sorted billboards before scene MeshParts are flushed.</summary>
    public void BeginInterleavedEffects()
    {
        ClearRenderedBowOrigins();
        _modernSystem.BeginInterleavedFrame();
    }

    /// <summary>Appends depth/packed pairs for sorting with MeshParts.</summary>
    public void GetSortableEffectItems(List<(float Depth, int Packed)> output) =>
        _modernSystem.GetSortableItems(output);

    /// <summary>Draws one depth-sorted effect immediately after MeshParts.</summary>
    public void DrawSortedEffect(int packed, MapRenderer mapRenderer, float modelScale) =>
        _modernSystem.DrawSortedItem(packed, mapRenderer, modelScale);

    /// <summary>Draws the effects of the above-tint layer.</summary>
    public void DrawAboveTint(
        MapRenderer mapRenderer, float modelScale, Func<Vector2, Vector2>? worldToScreenOverride = null) =>
        _modernSystem.DrawAboveTint(mapRenderer, modelScale, worldToScreenOverride);

    /// <summary>Returns whether any effect draws in the above-tint layer.</summary>
    public bool HasEffectsAboveTint() => _modernSystem.HasEffectsAboveTint();

    /// <summary>
    /// Check if an effect exists in either modern or legacy systems.
    /// </summary>
    public bool EffectExists(string effectName)
    {
        return _modernSystem.HasRenderableEffect(effectName) || _legacy3DSystem.HasEffect(effectName);
    }

    /// <summary>
    /// Get the source system for an effect.
    /// </summary>
    public string GetEffectSource(string effectName)
    {
        if (_modernSystem.HasRenderableEffect(effectName))
            return "Modern";
        if (_legacy3DSystem.HasEffect(effectName))
            return "Legacy3D";
        return "NotFound";
    }

    /// <summary>
    /// Logs a notification if an effect cannot be found (only once per effect).
    /// </summary>
    private void LogEffectNotFound(string effectName, string context)
    {
        // Each name is logged only once per manager lifetime. Dispose clears the set, and
        // ClearAllEffects does not.
        if (_loggedEffects.Contains(effectName))
            return;

        _loggedEffects.Add(effectName);
        LogFile.Write($"[EffectManager] Effect not found: '{effectName}' (requested for {context})");
    }

    /// <summary>
    /// Reloads effects from disk (hot-reload).
    /// </summary>
    public void ReloadModernEffects()
    {
        _modernSystem.Reload();
        LogFile.Write("[EffectManager] Modern effects reloaded");
    }

    /// <summary>
    /// Gets all available modern effect names.
    /// </summary>
    public IReadOnlyCollection<string> GetModernEffects()
    {
        return _modernSystem.GetAvailableEffects();
    }

    /// <summary>
    /// Texture for a modern effect atlas, or null if it isn't registered.
    /// </summary>
    public Texture2D? GetModernEffectTexture(string effectName)
        => _modernSystem.GetEffectTexture(effectName);

    /// <summary>
    /// Declarative config of a modern effect atlas, or null if not registered.
    /// </summary>
    public ModernEffectSystem.EffectConfig? GetModernEffectConfig(string effectName)
        => _modernSystem.GetEffectConfig(effectName);

    /// <summary>
    /// Filesystem folder containing a modern effect's FLA source PNGs, or null if it doesn't exist.
    /// </summary>
    public string? GetModernEffectFolderPath(string effectName)
        => _modernSystem.GetEffectFolderPath(effectName);

    /// <summary>
    /// Gets all available legacy 3D effect names.
    /// </summary>
    public IReadOnlyCollection<string> GetLegacyEffects()
    {
        return _legacy3DSystem.GetAvailableEffectNames();
    }

    /// <summary>
    /// Plays an effect on the legacy 3D system only.
    /// </summary>
    public void PlayLegacy(string effectName, uint entityUID)
    {
        if (string.IsNullOrEmpty(effectName))
            return;

        if (_legacy3DSystem.HasEffect(effectName))
        {
            _legacy3DSystem.SpawnOnEntity(effectName, entityUID);
            return;
        }

        LogEffectNotFound(effectName, $"legacy entity UID={entityUID}");
    }

    /// <summary>
    /// Plays an effect at a position on the legacy 3D system only.
    /// </summary>
    public void PlayLegacy(string effectName, ushort worldX, ushort worldY)
    {
        if (string.IsNullOrEmpty(effectName))
            return;

        if (_legacy3DSystem.HasEffect(effectName))
        {
            _legacy3DSystem.SpawnAtPosition(effectName, worldX, worldY);
            return;
        }

        LogEffectNotFound(effectName, $"legacy position ({worldX},{worldY})");
    }

    /// <summary>
    /// Plays an effect on the modern effect system only.
    /// </summary>
    public void PlayModern(string effectName, uint entityUID)
    {
        if (string.IsNullOrEmpty(effectName))
            return;

        if (_modernSystem.HasRenderableEffect(effectName))
        {
            _modernSystem.SpawnEntityEffect(effectName, entityUID, allowDeferredFallback: false);
            return;
        }

        LogEffectNotFound(effectName, $"modern entity UID={entityUID}");
    }

    /// <summary>
    /// Plays a flying effect from caster to target position with smooth visual interpolation.
    /// </summary>
    /// <param name="effectName">Projectile effect name.</param>
    /// <param name="startWX">Caster world X</param>
    /// <param name="startWY">Caster world Y</param>
    /// <param name="endWX">Target world X</param>
    /// <param name="endWY">Target world Y</param>
    /// <param name="targetEffect">Optional hit effect to play on arrival</param>
    /// <param name="targetTileX">Target tile X for hit effect</param>
    /// <param name="targetTileY">Target tile Y for hit effect</param>
    /// <param name="hitSound">Optional sound effect to play on arrival (e.g., "phoenixcastellanhit1")</param>
    public bool PlayFlying(string effectName, float startWX, float startWY,
        float endWX, float endWY, string? targetEffect = null,
        uint targetEntityUID = 0, ushort targetTileX = 0, ushort targetTileY = 0, string? hitSound = null,
        Action? onImpact = null, uint minimumImpactDelayMs = 0)
    {
        if (string.IsNullOrEmpty(effectName))
            return false;

        // If the legacy spawn fails, nothing is tracked and false is returned, so the caller can
        // tell that no impact callback will ever fire.
        int effectId = _legacy3DSystem.SpawnAtWorldPixels(effectName, startWX, startWY, projectileOwnsLifetime: true);
        if (effectId < 0)
            return false;

        // Face from caster toward target.
        float velocityX = endWX - startWX;
        float velocityY = endWY - startWY;
        _legacy3DSystem.UpdateProjectileFacing(effectId, velocityX, velocityY);

        float dist = MathF.Sqrt(velocityX * velocityX + velocityY * velocityY);
        // The 100 ms floor also keeps the divisor in UpdateProjectiles above zero when start and
        // end coincide.
        float durationMs = System.Math.Max((dist / ProjectileSpeed) * 1000f, 100f);
        _activeProjectiles.Add(new ActiveProjectile
        {
            EffectId = effectId,
            StartX = startWX, StartY = startWY,
            EndX = endWX, EndY = endWY,
            CurrentX = startWX, CurrentY = startWY,
            ElapsedMs = 0f, DurationMs = durationMs,
            TargetEffect = targetEffect,
            TargetEntityUID = targetEntityUID,
            TargetOwner = _worldState?.GetEntity(targetEntityUID),
            MinimumImpactDelayMs = minimumImpactDelayMs,
            TargetTileX = targetTileX, TargetTileY = targetTileY,
            HitSound = hitSound,
            OnImpact = onImpact,
        });
        return true;
    }

    /// <summary>
    /// There are two paths. With both a model and a texture, the arrow is a mesh that moves here
    /// and has no hit effect or sound. Otherwise it falls back to a billboard flying effect taken
    /// from the flying-object config, with "arrow-f1" as the default.
    /// </summary>
    public bool PlayFlyingArrow(
        uint weaponType,
        ushort casterX,
        ushort casterY,
        ushort targetX,
        ushort targetY,
        uint targetUID,
        Action? onImpact = null,
        LoadedModel? arrowModel = null,
        Microsoft.Xna.Framework.Graphics.Texture2D? arrowTexture = null,
        Player? caster = null,
        bool playSound = true,
        bool playImpactEffects = true)
    {
        // Convert tile positions to visual pixels
        float startWX = (casterX - casterY) * 32f;
        float startWY = (casterX + casterY) * 16f;
        float endWX = (targetX - targetY) * 32f;
        float endWY = (targetX + targetY) * 16f;

        if (playSound)
            SoundManager.Instance.PlaySound("bow.wav");

        // Use the shared 3D model when the optional asset is present.
        if (arrowModel != null && arrowTexture != null)
        {
            // Calculate arrow travel duration.
            float flatDx = endWX - startWX;
            float flatDy = endWY - startWY;
            float travelDistance = MathF.Sqrt(flatDx * flatDx + flatDy * flatDy);
            // Travel time is distance at 600 px/s, with a floor of 100 ms. For example, 300 px
            // takes 500 ms, and 30 px would take 50 ms but is raised to 100 ms.
            float durationMs = System.Math.Max((travelDistance / ProjectileSpeed) * 1000f, 100f);
            // Only the default-format arrow model uses the bow axis and bow origin.
            bool arrowOwnsBow = arrowModel.SourceFormat == default && arrowModel.Name == "50000";
            float startHeight = 0, endHeight = 0;
            Vector3 authoredOrigin = default;
            bool usesRenderedBowOrigin = arrowOwnsBow && caster != null
                && TryGetRenderedBowOrigin(caster, out authoredOrigin);
            // The caster's interpolated VisualX and VisualY replace its packet tile, so the arrow
            // leaves from where the caster is drawn.
            if (arrowOwnsBow && caster != null)
            {
                startWX = (caster.VisualX - caster.VisualY) * 32f;
                startWY = (caster.VisualX + caster.VisualY) * 16f;
            }
            if (usesRenderedBowOrigin)
            {
                // Model translation mirrors X and Z; undo that to get world pixels.
                startWX = -authoredOrigin.X;
                startWY = -authoredOrigin.Z / SkinnedModelRenderer.DepthScale;
                startHeight = authoredOrigin.Y;
            }
            if (arrowOwnsBow)
            {
                // The target UID is a live entity. Resolve its current
                // position; the tile position is only a fallback.
                if (_worldState != null && Effect3DSystem.TryGetEntityPosition(
                        _worldState, targetUID, out float terminalX, out float terminalY, out float terminalHeight))
                {
                    endWX = (terminalX - terminalY) * 32f;
                    endWY = (terminalX + terminalY) * 16f;
                    // Height is tracked only when the start height came from a rendered origin.
                    // Otherwise both heights stay 0 and pitch stays 0.
                    if (usesRenderedBowOrigin)
                        endHeight = terminalHeight * 32f;
                }
                flatDx = endWX - startWX;
                flatDy = endWY - startWY;
            }

            float screenDx = endWX - startWX;
            // Depth scaling is applied only on the bow-axis path, so its heading matches the
            // squashed Z used when drawing.
            float screenDy = arrowOwnsBow ? flatDy * SkinnedModelRenderer.DepthScale : flatDy;
            float rotation = MathF.Atan2(screenDy, screenDx);
            // The pitch is the negative elevation angle over the depth-scaled ground distance.
            // When start and end heights are equal, the pitch is 0.
            float pitch = usesRenderedBowOrigin
                ? -MathF.Atan2(endHeight - startHeight,
                    MathF.Sqrt(flatDx * flatDx +
                        flatDy * flatDy * SkinnedModelRenderer.DepthScale *
                        SkinnedModelRenderer.DepthScale))
                : 0f;
            _activeMeshProjectiles.Add(new ActiveMeshProjectile
            {
                Model = arrowModel,
                Texture = arrowTexture,
                StartX = startWX,
                StartY = startWY,
                EndX = endWX,
                EndY = endWY,
                CurrentX = startWX,
                CurrentY = startWY,
                StartHeight = startHeight,
                EndHeight = endHeight,
                CurrentHeight = startHeight,
                UsesRenderedBowOrigin = usesRenderedBowOrigin,
                Pitch = pitch,
                ElapsedMs = 0f,
                DurationMs = durationMs,
                Rotation = rotation,
                TargetEntityUID = targetUID,
                UsesLegacyArrowAxis = arrowOwnsBow,
                OnImpact = onImpact
            });
            return true;
        }

        // The fixed 1050000 is passed as the second lookup key alongside the weapon type.
        FlyingObjDefinition? flyingObj = _resourceManager.ConfigManager?.FlyingObjConfig?.GetFlyingObj(weaponType, 1050000);
        string effectIndex = flyingObj != null && !string.IsNullOrEmpty(flyingObj.EffectIndex)
            ? flyingObj.EffectIndex
            : "arrow-f1";
        return PlayFlying(effectIndex, startWX, startWY, endWX, endWY,
            playImpactEffects && flyingObj != null && !string.IsNullOrEmpty(flyingObj.TargetEffect) ? flyingObj.TargetEffect : null,
            targetUID,
            targetX,
            targetY,
            playImpactEffects && flyingObj != null && !string.IsNullOrEmpty(flyingObj.HitSound) ? flyingObj.HitSound : null,
            onImpact,
            playImpactEffects ? 0u : uint.MaxValue);
    }

    /// <summary>
    /// Update visual positions of all active projectiles, playing hit effects on arrival.
    /// Advances projectiles by frame delta time and interpolates toward target.
    /// </summary>
    private void UpdateProjectiles(float deltaTime)
    {
        UpdateDelayedTargetEffects(deltaTime);
        if (_activeProjectiles.Count == 0)
            return;

        float dtMs = deltaTime * 1000f;

        for (int i = _activeProjectiles.Count - 1; i >= 0; i--)
        {
            var proj = _activeProjectiles[i];
            proj.ElapsedMs += dtMs;

            // Progress is time-based, so t reaches 1 at DurationMs even if the target moves and
            // the path gets longer or shorter.
            float t = Math.Clamp(proj.ElapsedMs / proj.DurationMs, 0f, 1f);

            // Live-target projectiles stay attached while their target
            // walks. A different entity under the same UID is not followed.
            var livingTarget = proj.TargetEntityUID > 0
                ? _worldState?.GetEntity(proj.TargetEntityUID) : null;
            // If the target has despawned or its UID has been reused, the projectile keeps its
            // last end point instead of jumping to the new entity.
            if (!ReferenceEquals(livingTarget, proj.TargetOwner))
                livingTarget = null;
            if (livingTarget != null && _worldState != null &&
                Effect3DSystem.TryGetEntityPosition(
                    _worldState, livingTarget.UID, out float targetX,
                    out float targetY, out _))
            {
                proj.EndX = (targetX - targetY) * 32f;
                proj.EndY = (targetX + targetY) * 16f;
                // The tile fields follow the live target so the tile fallback below stays current.
                proj.TargetTileX = livingTarget.X;
                proj.TargetTileY = livingTarget.Y;
            }

            // Interpolate visual position along straight line
            float visualX = proj.StartX + (proj.EndX - proj.StartX) * t;
            float visualY = proj.StartY + (proj.EndY - proj.StartY) * t;

            _legacy3DSystem.UpdateEffectWorldPixels(proj.EffectId, visualX, visualY);

            // Heading follows the motion.
            _legacy3DSystem.UpdateProjectileFacing(proj.EffectId, visualX - proj.CurrentX, visualY - proj.CurrentY);

            proj.CurrentX = visualX;
            proj.CurrentY = visualY;

            // Projectile has arrived at target
            if (t >= 1f)
            {
                _legacy3DSystem.RemoveEffect(proj.EffectId);

                // Play target hit effect if specified
                if (!string.IsNullOrEmpty(proj.TargetEffect))
                {
                    // If the projectile arrives before MinimumImpactDelayMs has passed, the hit
                    // effect is queued for the remainder. For example, a 400 ms minimum with 250
                    // ms elapsed queues it for 150 ms.
                    float remainingDelay = proj.MinimumImpactDelayMs - proj.ElapsedMs;
                    if (remainingDelay > 0)
                        QueueTargetEffect(proj.TargetEffect, remainingDelay, proj.TargetEntityUID, proj.TargetOwner, proj.EndX, proj.EndY);
                    // Live targets get an entity-bound effect; otherwise use the last position.
                    else if (livingTarget != null)
                        Play(proj.TargetEffect, proj.TargetEntityUID);
                    else if (proj.TargetEntityUID != 0)
                        PlayAtWorldPixels(proj.TargetEffect, proj.EndX, proj.EndY);
                    else
                        Play(proj.TargetEffect, proj.TargetTileX, proj.TargetTileY);
                }

                // Play hit sound when projectile arrives at target
                if (!string.IsNullOrEmpty(proj.HitSound))
                {
                    SoundManager.Instance.PlaySound(proj.HitSound + ".wav");
                }

                // The callback runs before the entry is removed. Projectiles it adds go on the end
                // of the list and do not shift index i, because the loop walks downward.
                proj.OnImpact?.Invoke();

                _activeProjectiles.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Advances arrow projectiles on the same cadence as the effect billboards.
    /// </summary>
    private void UpdateMeshProjectiles(float deltaTime)
    {
        if (_activeMeshProjectiles.Count == 0)
            return;

        float dtMs = deltaTime * 1000f;
        for (int i = _activeMeshProjectiles.Count - 1; i >= 0; i--)
        {
            var proj = _activeMeshProjectiles[i];
            proj.ElapsedMs += dtMs;
            float t = Math.Clamp(proj.ElapsedMs / proj.DurationMs, 0f, 1f);

            // Refresh the arrow's destination each frame so it
            // tracks a moving target (3D position, in tile space), falling
            // back to the 2D packet target otherwise.
            if (proj.TargetEntityUID != 0 && _worldState != null &&
                Effect3DSystem.TryGetEntityPosition(
                    _worldState, proj.TargetEntityUID, out float tex, out float tey, out float teverh))
            {
                proj.EndX = (tex - tey) * 32f;
                proj.EndY = (tex + tey) * 16f;
                if (proj.UsesRenderedBowOrigin)
                    proj.EndHeight = teverh * 32f;
            }

            float newX = proj.StartX + (proj.EndX - proj.StartX) * t;
            float newY = proj.StartY + (proj.EndY - proj.StartY) * t;
            float screenDx = newX - proj.CurrentX;
            float screenDy = newY - proj.CurrentY;

            float newHeight = proj.StartHeight + (proj.EndHeight - proj.StartHeight) * t;
            float heightDelta = newHeight - proj.CurrentHeight;
            if (proj.UsesLegacyArrowAxis)
            {
                // When the arrow does not move in a frame, the previous rotation and pitch are
                // kept, because Atan2(0,0) would snap them to 0.
                if (screenDx != 0 || screenDy != 0)
                    proj.Rotation = MathF.Atan2(screenDy * SkinnedModelRenderer.DepthScale, screenDx);
            }
            if (proj.UsesRenderedBowOrigin)
            {
                if (screenDx != 0 || screenDy != 0 || heightDelta != 0)
                    proj.Pitch = -MathF.Atan2(heightDelta,
                        MathF.Sqrt(screenDx * screenDx + screenDy * screenDy *
                                   SkinnedModelRenderer.DepthScale * SkinnedModelRenderer.DepthScale));
            }
            proj.CurrentX = newX;
            proj.CurrentY = newY;
            proj.CurrentHeight = newHeight;

            if (t >= 1f)
            {
                proj.OnImpact?.Invoke();
                _activeMeshProjectiles.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Draw active mesh projectiles (arrows) on top of the world.
    /// </summary>
    public void DrawMeshProjectiles(SkinnedModelRenderer renderer, MapRenderer mapRenderer, float modelScale)
    {
        if (_activeMeshProjectiles.Count == 0)
            return;

        foreach (var proj in _activeMeshProjectiles)
        {
            var visualPos = new Vector3(-proj.CurrentX, 0f,
                -proj.CurrentY * SkinnedModelRenderer.DepthScale);
            Matrix world = Matrix.CreateScale(
                    SkinnedModelRenderer.MirrorModelX ? -modelScale : modelScale,
                    modelScale, modelScale) *
                CharacterModelManager.GetModelRotation() *
                Matrix.CreateRotationY(-proj.Rotation + MathF.PI / 2f) *
                Matrix.CreateTranslation(visualPos);
            // Only bow-axis arrows use the static builders. The default matrix above turns by
            // +PI/2 where they turn by -PI/2, and it has no height or pitch.
            if (proj.UsesLegacyArrowAxis)
                world = proj.UsesRenderedBowOrigin
                    ? BuildAnchoredMeshProjectileWorld(
                        proj.CurrentX, proj.CurrentY, proj.CurrentHeight,
                        proj.Rotation, proj.Pitch, modelScale)
                    : BuildMeshProjectileWorld(
                        proj.CurrentX, proj.CurrentY, proj.Rotation, modelScale);

            renderer.DrawModel(proj.Model, world, proj.Texture);
        }
    }

    /// <summary>Maps screen (x,y,z) to application world (-x,y,-z).</summary>
    internal static Matrix BuildMeshProjectileWorld(
        float worldX, float worldY, float rotation, float modelScale)
    {
        return Matrix.CreateScale(
                SkinnedModelRenderer.MirrorModelX ? -modelScale : modelScale,
                modelScale, modelScale)
            * CharacterModelManager.GetModelRotation()
            * Matrix.CreateRotationY(-rotation - MathF.PI / 2f)
            * Matrix.CreateTranslation(-worldX, 0f,
                -worldY * SkinnedModelRenderer.DepthScale);
    }

    /// <summary>
    /// Like <see cref="BuildMeshProjectileWorld"/>, with pitch and height
    /// for arrows launched from a rendered bow origin.
    /// </summary>
    internal static Matrix BuildAnchoredMeshProjectileWorld(
        float worldX, float worldY, float height, float rotation, float pitch,
        float modelScale)
    {
        return Matrix.CreateScale(
                SkinnedModelRenderer.MirrorModelX ? -modelScale : modelScale,
                modelScale, modelScale)
            * CharacterModelManager.GetModelRotation()
            * Matrix.CreateRotationX(pitch)
            * Matrix.CreateRotationY(-rotation - MathF.PI / 2f)
            * Matrix.CreateTranslation(-worldX, height,
                -worldY * SkinnedModelRenderer.DepthScale);
    }

    /// <summary>
    /// Clears all active effects.
    /// </summary>
    public void ClearAllEffects()
    {
        // Cleared state is per-play only. The TME cache, the logged-name set, and startup state
        // are kept.
        ClearRenderedBowOrigins();
        _modernSystem.ClearAllEffects();
        _legacy3DSystem.ClearAllEffects();
        _activeChoreographies.Clear();
        _activeProjectiles.Clear();
        _activeMeshProjectiles.Clear();
        _delayedTargetEffects.Clear();
        LogFile.Write("[EffectManager] Cleared all active effects");
    }

    /// <summary>
    /// Gets count of active effects in modern system.
    /// </summary>
    public int ActiveModernEffectCount => _modernSystem.ActiveEffectCount;

    /// <summary>
    /// Gets count of active effects in legacy 3D system.
    /// </summary>
    public int ActiveLegacy3DEffectCount => _legacy3DSystem.ActiveEffectCount;

    /// <summary>
    /// Gets total particle count across all systems.
    /// </summary>
    public int TotalParticleCount => _modernSystem.TotalParticleCount;

    public void PlayTargetEffect(string effectName, uint targetUID, uint delayMs = 0)
    {
        if (delayMs == 0)
        {
            Play(effectName, targetUID);
            return;
        }
        // A delayed effect needs a live entity now. If there is none, nothing is queued or played.
        if (_worldState?.GetEntity(targetUID) is not { } target) return;
        float x = target.X, y = target.Y;
        if (_worldState != null)
        {
            // If the position lookup fails, this falls back to the entity's tile coordinates,
            // which were already placed in x and y.
            Effect3DSystem.TryGetEntityPosition(_worldState, targetUID, out x, out y, out _);
        }
        QueueTargetEffect(effectName, delayMs, targetUID, target, (x - y) * 32f, (x + y) * 16f);
    }

    public void PlayTargetEffect(string effectName, ushort tileX, ushort tileY, uint delayMs)
    {
        if (delayMs == 0)
        {
            Play(effectName, tileX, tileY);
            return;
        }
        QueueTargetEffect(effectName, delayMs, 0, null, (tileX - tileY) * 32f, (tileX + tileY) * 16f);
    }

    private void QueueTargetEffect(string name, float delayMs, uint uid, Entity? owner, float x, float y)
    {
        // The queue is capped at 4096 pending effects. Past that, and for empty names, new
        // requests are dropped silently.
        if (string.IsNullOrEmpty(name) || _delayedTargetEffects.Count >= 4096) return;
        _delayedTargetEffects.Add(new()
        {
            Name = name, RemainingMs = delayMs, UID = uid, Owner = owner, WorldX = x, WorldY = y
        });
    }

    private void UpdateDelayedTargetEffects(float deltaTime)
    {
        for (int i = _delayedTargetEffects.Count - 1; i >= 0; i--)
        {
            var effect = _delayedTargetEffects[i];
            // The effect stays bound to the entity only while the world still returns the same
            // instance captured at queue time. Otherwise its last tracked pixels are used.
            bool sameLiveOwner = effect.Owner != null &&
                                  ReferenceEquals(_worldState?.GetEntity(effect.UID), effect.Owner);
            if (sameLiveOwner && _worldState != null &&
                Effect3DSystem.TryGetEntityPosition(
                    _worldState, effect.UID, out float x, out float y, out _))
            {
                effect.WorldX = (x - y) * 32f;
                effect.WorldY = (x + y) * 16f;
            }
            // A negative delta is treated as 0, so time never runs backward. A delay counts down
            // by elapsed frame time and fires on the first frame it reaches 0 or below.
            effect.RemainingMs -= Math.Max(0, deltaTime) * 1000f;
            if (effect.RemainingMs > 0) continue;
            _delayedTargetEffects.RemoveAt(i);
            // Effects that fall due in the same frame fire in reverse queue order.
            if (sameLiveOwner) Play(effect.Name, effect.UID);
            // Otherwise play at the last known world pixels.
            else PlayAtWorldPixels(effect.Name, effect.WorldX, effect.WorldY);
        }
    }

    /// <summary>
    /// Starts staged startup, which TryCompleteInitialization then finishes one step per call.
    /// Resources from an earlier pending run are released only if the modern system had none before
    /// that run began. The reader is captured in a local so the background callback keeps its own
    /// reader even if a later call replaces the field.
    /// </summary>
    public void BeginInitialization(string tmeBasePath, Microsoft.Xna.Framework.Content.ContentManager? content = null)
    {
        ObjectDisposedException.ThrowIf(_startupDisposed, this);
        // This must run before HasStartupResources is sampled, so the sample reflects the state
        // after any earlier pending run has been rolled back.
        _modernSystem.CancelPreparedInitialization(_startupPending && !_startupHadResources);
        _startupHadResources = _modernSystem.HasStartupResources;
        _startupReader = new EffectStartupContentReader(_startupContentRoot);
        var reader = _startupReader;
        string modernPath = Path.Combine(_startupContentRoot, "effects", "modern");
        _startupTmePath = tmeBasePath;
        _startupContent = content;
        _startupCatalog = null;
        _startupStep = 0;
        _startupComplete = false;
        _startupPending = true;
        (_startupPreparation ??= new EffectStartupPreparation()).Begin(
            ct => EffectStartupCatalog.Prepare(reader, modernPath, tmeBasePath, ct), reader.Validate);
    }

    /// <summary>
    /// Call once per frame until it returns true. Each call does at most one step: 0 begins modern
    /// preparation, 1 repeats until the modern names are all advanced, 2 initializes legacy 3D, 3
    /// loads shaders, and the next call publishes the TME cache. It returns false while work
    /// remains, and false after Dispose.
    /// </summary>
    public bool TryCompleteInitialization()
    {
        if (_startupDisposed) return false;
        // If nothing is pending, this reports whether the last staged run finished. It is false
        // after a cancel or when no run was ever started.
        if (!_startupPending) return _startupComplete;
        try
        {
            // The catalog is prepared in the background. Until TryTake hands it over, no step runs
            // and _startupStep stays where it is.
            if (_startupCatalog == null && !_startupPreparation!.TryTake(out _startupCatalog)) return false;
            // The reader is validated on every step, not just once, so a content change during the
            // staged run throws. The catch below then cancels and rethrows.
            _startupReader!.Validate();
            switch (_startupStep)
            {
                case 0: _modernSystem.BeginPreparedInitialization(); break;
                case 1:
                    // This step repeats on later calls until the modern system reports it is done,
                    // because the early return skips the increment.
                    if (!_modernSystem.AdvancePreparedInitialization(_startupCatalog!.ModernNames)) return false;
                    break;
                case 2: _legacy3DSystem.Initialize(); break;
                case 3:
                    if (_startupContent != null) _modernSystem.InitializeShaders(_startupContent);
                    break;
                default:
                    // The TME path and cache are set only here, at the end. Until then, PlayTme
                    // parses files on demand from the previous base path. Catalog entries
                    // overwrite cached keys of the same name and leave other keys in place.
                    _tmeBasePath = _startupTmePath;
                    foreach (var choreography in _startupCatalog!.Choreographies) _tmeCache[choreography.Key] = choreography.Value;
                    _startupPending = false;
                    _startupComplete = true;
                    _startupCatalog = null;
                    _startupReader = null;
                    _startupContent = null;
                    _startupPreparation!.Dispose();
                    _startupPreparation = null;
                    LogFile.Write($"[EffectManager] Prepared startup - Modern effects: {_modernSystem.LoadedEffectCount}, " +
                        $"TME choreographies: {_tmeCache.Count}, Shaders: {_modernSystem.HasShaderSupport}");
                    return true;
            }
            _startupStep++;
            return false;
        }
        catch { CancelInitialization(); throw; }
    }

    /// <summary>
    /// This can be called at any time and more than once. Resources are released only when a run is
    /// still pending and the modern system had no startup resources before it began. A finished
    /// run, or one started on top of existing resources, leaves them in place.
    /// </summary>
    public void CancelInitialization()
    {
        bool releaseResources = _startupPending && !_startupHadResources;
        _startupPreparation?.Dispose();
        _startupPreparation = null;
        _startupCatalog = null;
        _startupReader = null;
        _startupContent = null;
        _startupPending = false;
        _startupComplete = false;
        _modernSystem.CancelPreparedInitialization(releaseResources);
    }

    /// <summary>
    /// The nested finally blocks make each dispose step run even if an earlier one throws. The flag
    /// is set first, so repeated or re-entrant calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_startupDisposed) return;
        _startupDisposed = true;
        try { CancelInitialization(); }
        finally
        {
            try { _modernSystem.Dispose(); }
            finally
            {
                try { _legacy3DSystem.Dispose(); }
                finally
                {
                    _activeChoreographies.Clear();
                    _activeProjectiles.Clear();
                    _activeMeshProjectiles.Clear();
                    _renderedBowOrigins.Clear();
                    _loggedEffects.Clear();
                    _tmeCache.Clear();
                    _worldState = null;
                }
            }
        }
    }
}
