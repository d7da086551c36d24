using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.C3;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Manages 3D character model rendering
/// </summary>
public partial class CharacterModelManager : IDisposable
{
    /// <summary>
    /// Update NPC animations each frame
    /// </summary>
    public void UpdateNpcAnimations(float deltaTime)
    {
        // Update animations for visible NPC models (only one instance per lookface/mesh type)
        foreach (var lookface in _visibleNpcLookfaces)
        {
            // One cached model is shared by all NPCs with this lookface, so it is advanced once
            // per frame whatever the instance count.
            if (_npcModelCache.TryGetValue(lookface, out var cachedModel))
            {
                if (cachedModel.Animator != null && cachedModel.Animator.IsPlaying)
                {
                    // Distance is stored squared so instances can compare it without a square
                    // root; the root is taken once here for the throttle check.
                    bool shouldUpdate = SkinnedModelRenderer.ShouldUpdateAnimation(MathF.Sqrt(cachedModel.ClosestInstanceDistanceSq));
                    // The animator is still called when throttled, with shouldUpdate false, so
                    // time keeps advancing even when pose work is skipped.
                    cachedModel.Animator.Update(deltaTime, shouldUpdate);
                }
                // This reset happens even when the animator is missing or stopped, so draws in the
                // next frame start their minimum search from scratch.
                cachedModel.ClosestInstanceDistanceSq = float.MaxValue; // Reset for next frame
            }
        }

        // Update animations for visible pet monster models
        foreach (var meshId in _visiblePetMonsterIds)
        {
            if (_petMonsterCache.TryGetValue(meshId, out var cachedPet))
            {
                if (cachedPet.Animator != null && cachedPet.Animator.IsPlaying)
                {
                    bool shouldUpdate = SkinnedModelRenderer.ShouldUpdateAnimation(MathF.Sqrt(cachedPet.ClosestInstanceDistanceSq));
                    cachedPet.Animator.Update(deltaTime, shouldUpdate);
                }
                cachedPet.ClosestInstanceDistanceSq = float.MaxValue; // Reset for next frame
            }
        }

        // Clear for next frame
        _visibleNpcLookfaces.Clear();
        _visiblePetMonsterIds.Clear();
    }

    /// <summary>
    /// Clear NPC model cache (call on map switch to prevent memory leaks)
    /// </summary>
    public void ClearNpcCache()
    {
        ResetMaleCompanionLoadsForMap();

        // A ready local 3D Qualarex model is kept across the clear.
        _liveQualarexInstances.Clear();
        // Lookface 50010 is the only entry that can survive the clear, and only when its model is
        // Ready and its vertex cache is uploaded; a loading or half-uploaded entry is dropped like
        // any other.
        _npcModelCache.TryGetValue(50010, out var activeQualarex);
        bool preserveLocalQualarex = !_npcLoadsShuttingDown
            && activeQualarex?.LoadState == NpcLoadState.Ready
            && activeQualarex.Model?.VertexCache?.IsReady == true;

        // Every entry loses its shadow vertex buffer, including a preserved Qualarex, so the preserved
        // entry must rebuild its shadow buffer on its next draw.
        foreach (var entry in _npcModelCache.Values)
        {
            // Only a 50010 load request is cancelled here, and never the preserved one; requests
            // for other lookfaces are left running after the cache is emptied.
            if (!preserveLocalQualarex || entry != activeQualarex)
            {
                if (entry.LoadRequest is { LookfaceId: 50010 } request)
                    request.Cancel();
            }

            entry.ShadowVertexBuffer?.Dispose();
            entry.ShadowVertexBuffer = null;
        }

        _npcModelCache.Clear();
        // The preserved entry is put back after Clear so it keeps its loaded model under the same
        // key.
        if (preserveLocalQualarex)
            _npcModelCache[50010] = activeQualarex!;

        // The queue and its companion set are emptied together so the set never claims a lookface
        // that is no longer queued.
        while (_backgroundLoadQueue.TryDequeue(out _)) { }
        _backgroundLoadQueueSet.Clear();

        // Also dispose billboard textures
        foreach (var bb in _billboardCache.Values)
        {
            bb.Texture?.Dispose();
        }
        _billboardCache.Clear();
        _requestedBillboardDirections.Clear();

        // A Qualarex that was not preserved is queued again at once, so the local 3D Qualarex reloads on the
        // new map without waiting for a request.
        if (_localQualarex3DEnabled && !_npcLoadsShuttingDown && !preserveLocalQualarex)
            QueueNpcModelLoad(50010, 0);
    }

    /// <summary>
    /// Get NPC name by lookface from NPCtype.txt
    /// </summary>
    public string? GetNpcNameByLookface(int lookfaceId)
    {
        var configManager = _resourceManager.ConfigManager;
        if (configManager == null) return null;

        var npcType = configManager.GetNpcType(lookfaceId);
        if (npcType != null && !string.IsNullOrEmpty(npcType.Name))
            return npcType.Name;

        return null;
    }

    /// <summary>
    /// Get monster info by mesh ID from MonsterType.xml
    /// </summary>
    public MonsterTypeDefinition? GetMonsterByMesh(int meshId)
    {
        var configManager = _resourceManager.ConfigManager;
        if (configManager == null) return null;
        return configManager.GetMonsterByTypeId(meshId);
    }

    /// <summary>
    /// Get monster info by name from MonsterType.xml
    /// </summary>
    public MonsterTypeDefinition? GetMonsterByName(string name)
    {
        var configManager = _resourceManager.ConfigManager;
        if (configManager == null || string.IsNullOrEmpty(name)) return null;
        return configManager.GetMonsterByName(name);
    }

    /// <summary>
    /// Auto-detect best monster config: name match, then mesh ID fallback
    /// </summary>
    public MonsterTypeDefinition? GetMonsterConfig(string? name, int meshId)
    {
        var configManager = _resourceManager.ConfigManager;
        if (configManager == null) return null;

        // Try name first
        if (!string.IsNullOrEmpty(name))
        {
            var byName = configManager.GetMonsterByName(name);
            if (byName != null) return byName;
        }

        // Fallback to mesh ID
        return configManager.GetMonsterByTypeId(meshId);
    }

    /// <summary>
    /// Get weapon glow particle system for world-space rendering
    /// </summary>
    public WeaponGlowSystem WeaponGlowSystem => _weaponGlowSystem;

    /// <summary>
    /// Draw weapon glow particles.
    /// </summary>
    public void DrawWeaponParticles()
    {
        _weaponGlowSystem.DrawParticles();
    }

    /// <summary>
    /// Get positions and colors of all active weapon glow wisps.
    /// </summary>
    public IEnumerable<WeaponGlowPosition> GetActiveWeaponGlowPositions()
    {
        foreach (var (pos, color) in _weaponGlowSystem.GetActiveGlowPositions())
        {
            yield return new WeaponGlowPosition
            {
                Position = pos,
                Color = color,
            };
        }
    }

    /// <summary>
    /// Draw weapon glow particles, then the wisps as light sources.
    /// </summary>
    public void DrawWeaponGlowParticlesAsLightSources()
    {
        _weaponGlowSystem.DrawParticles();
        _weaponGlowSystem.DrawWispsAsLightSources();
    }

    /// <summary>
    /// Generate a silhouette texture for an NPC by rendering the model and turning visible pixels black.
    /// </summary>
    private void GenerateNpcSilhouette(int lookfaceId, GraphicsDevice gd)
    {
        if (_npcLoadsShuttingDown || UsesLiveQualarexAsset(lookfaceId))
            return;
        if (_npcSilhouetteCache.ContainsKey(lookfaceId))
            return;

        // Model must already be cached (non-blocking check)
        if (!_npcModelCache.TryGetValue(lookfaceId, out var cachedModel) ||
            cachedModel.LoadState != NpcLoadState.Ready)
            return;

        // Lazily create the silhouette render target
        if (_silhouetteRT == null || _silhouetteRT.IsDisposed)
        {
            _silhouetteRT = new RenderTarget2D(gd, SilhouetteWidth, SilhouetteHeight, false,
                SurfaceFormat.Color, DepthFormat.Depth24);
        }

        // Save current render state
        var saved = gd.GetRenderTargets();
        var savedViewport = gd.Viewport;
        var savedBlend = gd.BlendState;
        var savedDepth = gd.DepthStencilState;
        var savedRasterizer = gd.RasterizerState;
        var savedSampler = gd.SamplerStates[0];
        // Save camera state (View/Projection)
        var savedView = _skinnedRenderer.View;
        var savedProjection = _skinnedRenderer.Projection;
        bool savedShadowEnabled = _shadowSystem.Enabled;

        try
        {
            // Set render target
            gd.SetRenderTarget(_silhouetteRT);
            gd.Viewport = new Viewport(0, 0, SilhouetteWidth, SilhouetteHeight);
            gd.Clear(Color.Transparent);

            // Render NPC with a fixed orthographic camera
            const float npcOrthoWidth = 300f;
            // Keeps the ortho frame at the same 2:3 aspect as a 128x192 target, e.g. 300 wide
            // gives 450 high.
            float npcOrthoHeight = npcOrthoWidth * 192f / 128f;
            var captureCamera = new Vector3(0, 50, 200);
            var captureTarget = new Vector3(0, 50, 0);
            _skinnedRenderer.SetOrthographicCamera(
                captureCamera, captureTarget,
                npcOrthoWidth, npcOrthoHeight,
                0.1f, 2000f);
            // Shadows are turned off so only the model's own pixels reach the alpha test below.
            _shadowSystem.Enabled = false;

            _skinnedRenderer.Begin();
            // Render idle pose, front-facing, full scale — all silhouettes identical
            bool drawResult = DrawNpc(lookfaceId, Vector3.Zero, MathF.PI, 1.0f, true, false, 1f, null);

            // Read pixel data from RT
            gd.SetRenderTarget(null);
            var pixels = new Color[SilhouetteWidth * SilhouetteHeight];
            _silhouetteRT.GetData(pixels);

            // Convert to solid black, preserving alpha (silhouette shape)
            int visiblePixels = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                // Any nonzero alpha counts as visible; partial alpha is kept so soft edges stay
                // soft in the black shape.
                if (pixels[i].A > 0)
                {
                    visiblePixels++;
                    pixels[i] = new Color(0f, 0f, 0f, pixels[i].A / 255f);
                }
            }

            LogFile.Write($"[SILHOUETTE] Generated lookface {lookfaceId}: drawResult={drawResult}, visiblePixels={visiblePixels}/{pixels.Length}");

            // Create persistent texture for cache
            var tex = new Texture2D(gd, SilhouetteWidth, SilhouetteHeight);
            tex.SetData(pixels);
            // Caching happens even when no pixels were visible, so an empty silhouette is not
            // retried.
            _npcSilhouetteCache[lookfaceId] = tex;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[SILHOUETTE] Failed for lookface {lookfaceId}: {ex.Message}");
        }
        finally
        {
            // Restore runs in finally so a failed capture never leaves the device on the capture
            // target or the main camera on the ortho view.
            _shadowSystem.Enabled = savedShadowEnabled;
            // Restore render state
            if (saved.Length == 0)
                gd.SetRenderTarget(null);
            else
                gd.SetRenderTargets(saved);

            gd.Viewport = savedViewport;
            gd.BlendState = savedBlend;
            gd.DepthStencilState = savedDepth;
            gd.RasterizerState = savedRasterizer;
            gd.SamplerStates[0] = savedSampler;
            _skinnedRenderer.SetViewProjection(savedView, savedProjection);
        }
    }

    /// <summary>
    /// Process pending silhouette generation, a limited number per frame.
    /// </summary>
    public void GeneratePendingSilhouettes(GraphicsDevice gd, int maxPerFrame = 2)
    {
        int generated = 0;
        while (_pendingSilhouetteQueue.Count > 0 && generated < maxPerFrame)
        {
            // Entries already cached are dropped without counting toward the per-frame limit; only
            // attempts count, even failed ones.
            int lookfaceId = _pendingSilhouetteQueue.Dequeue();
            if (!_npcSilhouetteCache.ContainsKey(lookfaceId))
            {
                GenerateNpcSilhouette(lookfaceId, gd);
                generated++;
            }
        }
    }

    /// <summary>
    /// Get a cached NPC silhouette texture, or null if not yet generated.
    /// </summary>
    public Texture2D? GetNpcSilhouette(int lookfaceId)
    {
        return _npcSilhouetteCache.TryGetValue(lookfaceId, out var tex) ? tex : null;
    }

    // ========================================
    // NPC Billboard (2D Sprite) Generation
    // ========================================

    /// <summary>
    /// Queue ALL 8 cardinal directions for billboard generation.
    /// </summary>
    private void QueueAllBillboardDirections(int lookfaceId)
    {
        if (_npcLoadsShuttingDown || UsesLiveQualarexAsset(lookfaceId))
            return;
        for (int i = 0; i < 8; i++)
        {
            // Each direction is marked as requested even when already cached, so requests are
            // tracked separately from generated textures.
            var key = (lookfaceId, i);
            _requestedBillboardDirections.Add(key);
            if (!_billboardCache.ContainsKey(key))
                _pendingBillboardQueue.Enqueue(key);
        }
    }

    /// <summary>
    /// Render a 3D NPC model from a specific cardinal direction and capture as a transparent 2D texture.
    /// </summary>
    private void GenerateNpcBillboard(int lookfaceId, int direction, GraphicsDevice gd)
    {
        if (_npcLoadsShuttingDown || UsesLiveQualarexAsset(lookfaceId))
            return;
        var key = (lookfaceId, direction);
        if (!_npcModelCache.TryGetValue(lookfaceId, out var cachedModel) ||
            cachedModel.LoadState != NpcLoadState.Ready)
            return;
        if (_billboardCache.ContainsKey(key))
            return;

        if (_billboardRT == null || _billboardRT.IsDisposed)
        {
            _billboardRT = new RenderTarget2D(gd, BillboardRTWidth, BillboardRTHeight,
                false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
        }

        var saved = gd.GetRenderTargets();
        var savedViewport = gd.Viewport;
        var savedBlend = gd.BlendState;
        var savedDepth = gd.DepthStencilState;
        var savedRasterizer = gd.RasterizerState;
        var savedSampler = gd.SamplerStates[0];
        var savedView = _skinnedRenderer.View;
        var savedProjection = _skinnedRenderer.Projection;
        bool savedShadowEnabled = _shadowSystem.Enabled;

        try
        {
            gd.SetRenderTarget(_billboardRT);
            gd.Viewport = new Viewport(0, 0, BillboardRTWidth, BillboardRTHeight);
            gd.Clear(Color.Transparent);

            // Use fixed orthographic frame
            const float orthoHeight = 384f;
            const float orthoWidth = 256f;
            var target = new Vector3(0, 30f, 0);
            // Camera offset above the model, rotated 45 degrees around the vertical axis
            var rawLightOffset = new Vector3(-500f, 500f, -500f);
            // The -45 degree turn of the (-500, 500, -500) offset places the camera along a
            // diagonal of the ground grid, matching the game's fixed isometric view.
            var lightRotationY = Matrix.CreateRotationY(MathHelper.ToRadians(-45f));
            var lightOffset = Vector3.Transform(rawLightOffset, lightRotationY);
            var captureCamera = target + lightOffset;
            _skinnedRenderer.SetOrthographicCamera(
                captureCamera, target,
                orthoWidth, orthoHeight,
                0.1f, 2000f);
            // Unlike silhouettes, billboards are captured with shadows on, so the baked sprite
            // includes them.
            _shadowSystem.Enabled = true;

            _skinnedRenderer.Begin();
            float scale = _captureModelScale;
            // Convert cardinal direction (0-7) to rotation for correct facing
            float rotation = CardinalDirectionToRotation(direction);
            DrawNpc(lookfaceId, Vector3.Zero, rotation, scale, true, false, 1f, null);

            gd.SetRenderTarget(null);

            // Read full RT
            var fullPixels = new Color[BillboardRTWidth * BillboardRTHeight];
            _billboardRT.GetData(fullPixels);

            // Find bounding box of non-transparent pixels
            int minX = BillboardRTWidth, maxX = 0, minY = BillboardRTHeight, maxY = 0;
            for (int y = 0; y < BillboardRTHeight; y++)
            {
                for (int x = 0; x < BillboardRTWidth; x++)
                {
                    if (fullPixels[y * BillboardRTWidth + x].A > 0)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }

            // With no visible pixel the bounds stay inverted (min above max); nothing is cached,
            // so the direction may be queued and tried again later.
            if (maxX < minX || maxY < minY)
            {
                LogFile.Write($"[BILLBOARD] No visible pixels for lookface {lookfaceId} dir={direction}, skipping");
                return;
            }

            // Add tiny padding (2px)
            int pad = 2;
            minX = Math.Max(0, minX - pad);
            minY = Math.Max(0, minY - pad);
            maxX = Math.Min(BillboardRTWidth - 1, maxX + pad);
            maxY = Math.Min(BillboardRTHeight - 1, maxY + pad);

            // Bounds are inclusive, hence the +1, e.g. minX 10 and maxX 40 give a width of 31.
            int cropW = maxX - minX + 1;
            int cropH = maxY - minY + 1;

            // Crop pixels
            var croppedPixels = new Color[cropW * cropH];
            for (int y = 0; y < cropH; y++)
            {
                for (int x = 0; x < cropW; x++)
                {
                    croppedPixels[y * cropW + x] = fullPixels[(y + minY) * BillboardRTWidth + (x + minX)];
                }
            }

            // Create cropped texture
            var tex = new Texture2D(gd, cropW, cropH);
            tex.SetData(croppedPixels);

            // Calculate origin in cropped space (model position projected into the full RT)
            var camView = _skinnedRenderer.View;
            var proj = _skinnedRenderer.Projection;
            var viewport = new Viewport(0, 0, BillboardRTWidth, BillboardRTHeight);
            // The world origin is projected to find where the model's feet sit, then shifted into
            // cropped space so the sprite can be anchored at that point when drawn.
            var originScreen = viewport.Project(Vector3.Zero, proj, camView, Matrix.Identity);
            float originX = originScreen.X - minX;
            float originY = originScreen.Y - minY;

            _billboardCache[key] = new BillboardData
            {
                Texture = tex,
                Width = cropW,
                Height = cropH,
                OriginX = originX,
                OriginY = originY
            };
            LogFile.Write($"[BILLBOARD] Generated lookface {lookfaceId} dir={direction}: {cropW}x{cropH}");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[BILLBOARD] Failed for lookface {lookfaceId} dir={direction}: {ex.Message}");
        }
        finally
        {
            _shadowSystem.Enabled = savedShadowEnabled;
            if (saved.Length == 0)
                gd.SetRenderTarget(null);
            else
                gd.SetRenderTargets(saved);

            gd.Viewport = savedViewport;
            gd.BlendState = savedBlend;
            gd.DepthStencilState = savedDepth;
            gd.RasterizerState = savedRasterizer;
            gd.SamplerStates[0] = savedSampler;
            _skinnedRenderer.SetViewProjection(savedView, savedProjection);
        }
    }

    /// <summary>
    /// Process pending billboard captures, a limited number per frame.
    /// </summary>
    public void GeneratePendingBillboards(GraphicsDevice gd, int maxPerFrame = 3)
    {
        int generated = 0;
        while (_pendingBillboardQueue.Count > 0 && generated < maxPerFrame)
        {
            var (lookfaceId, direction) = _pendingBillboardQueue.Dequeue();
            if (!_billboardCache.ContainsKey((lookfaceId, direction)))
            {
                GenerateNpcBillboard(lookfaceId, direction, gd);
                generated++;
            }
        }
    }

    /// <summary>
    /// Check if a billboard texture is cached for this NPC+direction.
    /// </summary>
    public bool HasNpcBillboard(int lookfaceId, int direction)
    {
        // Direction is wrapped to 0-7 so larger values map onto the eight cached facings; a
        // negative value gives a negative key and is never found.
        return _billboardCache.ContainsKey((lookfaceId, direction % 8));
    }

    /// <summary>
    /// Get billboard data: texture, cropped size, and model origin in cropped space.
    /// </summary>
    public (Texture2D Texture, int Width, int Height, float OriginX, float OriginY)? GetNpcBillboardData(int lookfaceId, int direction)
    {
        var key = (lookfaceId, direction % 8);
        return _billboardCache.TryGetValue(key, out var bb) && bb.Texture != null
            ? (bb.Texture, bb.Width, bb.Height, bb.OriginX, bb.OriginY)
            : null;
    }

    public void Dispose()
    {
        // Companions are disposed first, and loads are stopped before the caches are cleared so no
        // worker can repopulate them during disposal.
        DisposeMaleCompanions();
        _companionPlaceholder?.Dispose();
        _companionPlaceholder = null;

        StopNpcLoads();
        ClearCharacters();
        // _npcLoadsShuttingDown should already be set by StopNpcLoads at this point, so
        // ClearNpcCache neither preserves nor requeues Qualarex.
        ClearNpcCache();
        _resourceManager.Dispose();
        _skinnedRenderer.Dispose();
        _weaponGlowSystem.Dispose();
        _shadowSystem.Dispose();
        foreach (var sil in _npcSilhouetteCache.Values)
            sil?.Dispose();
        _npcSilhouetteCache.Clear();
        _silhouetteRT?.Dispose();
        _billboardRT?.Dispose();
    }

    /// <summary>Configures global companion VRAM caches. Returns false when the existing caches cannot be cleared.</summary>
    public bool ConfigureCompanionGpuCaches(CompanionGpuCacheSchedulingOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        // When the scheduler refuses to clear, the old caches and options stay in place and
        // nothing is changed.
        if (_companionGpuCaches?.Clear() == false)
            return false;
        _companionGpuCaches?.Dispose();
        _companionGpuCaches = null;
        _companionGpuCacheDemand.Clear();
        _companionGpuCacheOptions = options;
        return true;
    }

    private void ReconcileCompanionGpuCaches()
    {
        if (_companionGpuCacheOptions?.Enabled != true)
            return;
        // The scheduler is created lazily on first use after being enabled, so configuring it
        // allocates nothing on the GPU.
        _companionGpuCaches ??= new CompanionGpuCacheScheduler(
            new VertexCacheGpuTextureFactory(_graphicsDevice), _companionGpuCacheOptions, _graphicsDevice);
        _companionGpuCaches.SetDemand(
            _companionGpuCacheDemand.Collect(_maleLoadRequests), _companionGpuCacheClock.Elapsed.TotalSeconds);
    }

    private void ObserveCompanionGpuCacheDemand(
        uint uid, int meshId, LoadedModel model, bool updated, bool physicalOwner)
    {
        if (_companionGpuCacheOptions?.Enabled != true)
            return;
        // Only updated instances with a full package create demand; anything else withdraws its
        // earlier demand so the cache can evict it.
        if (!updated || LiveCompanionProfile.PackageFor(model)?.Full != true)
        {
            _companionGpuCacheDemand.Remove(uid);
            return;
        }
        _companionGpuCacheDemand.Observe(
            uid, meshId, model, physicalOwner, _maleLoadRequests.ContainsKey(meshId));
    }

    private void PumpCompanionGpuCaches(GpuUploadBudget budget, bool primaryBusy)
    {
        _companionGpuCaches?.Pump(budget, primaryBusy);
    }

    private void ClearCompanionGpuCaches()
    {
        _companionGpuCacheDemand?.Clear();
        // A failed clear keeps its VRAM reservation; the demand is still dropped so nothing new is
        // scheduled against it.
        if (_companionGpuCaches?.Clear() == false)
            LogFile.Write("[COMPANION-GPU-CACHE] Resource cleanup remains pending; VRAM reservation retained.");
    }

    /// <summary>Companion GPU cache progress for a mesh.</summary>
    public CompanionGpuCacheProgress GetCompanionGpuCacheProgress(int meshId)
    {
        // Without a scheduler the status reports Disabled or NotRequested, depending on whether
        // caching is enabled.
        return _companionGpuCaches?.GetProgress(meshId) ??
            new CompanionGpuCacheProgress(meshId, _companionGpuCacheOptions?.Enabled == true
                ? "NotRequested" : "Disabled", 0L, 0L, 0d, 0d, null);
    }

    /// <summary>Current actual CPU/GPU skinning and alpha attempt counters.</summary>
    public CompanionGpuDiagnostics GetCompanionGpuDiagnostics()
    {
        return new CompanionGpuDiagnostics(
            Renderer.ModernGpuSkinningDrawCalls, Renderer.ModernGpuSkinningVertices,
            Renderer.CachedHairGpuDrawCalls, Renderer.CachedHairGpuVertices,
            _shadowSystem.ModernGpuSkinningDrawCalls, _shadowSystem.CachedHairGpuDrawCalls,
            _shadowSystem.ModernCpuSkinningVertices, _shadowSystem.ModernCpuSkinningUploads,
            Renderer.ModernCpuAlphaVertices, Renderer.ModernCpuAlphaUploads,
            Renderer.CachedVertexGpuDrawCalls, Renderer.CachedVertexGpuVertices,
            _shadowSystem.CachedVertexGpuDrawCalls,
            Renderer.CachedVertexGpuFailure, _shadowSystem.CachedVertexGpuFailure,
            Renderer.ModernGpuSkinningFailure, Renderer.CachedHairGpuFailure,
            _shadowSystem.ModernGpuSkinningFailure, _shadowSystem.CachedHairGpuFailure);
    }

    private static string CompanionModelPath(int id)
    {
        return Path.Combine(
            AppContext.BaseDirectory,
            "Content",
            "models",
            "modern",
            "characters",
            "npcs",
            id.ToString(),
            "model.glb");
    }

    public void EnableMaleCompanions()
    {
        if (_maleDisposed || _maleEnabled) return;
        _maleEnabled = true;
        // When a live-3D profile file sits next to the 50010 model, the companion path takes over
        // that mesh, so the local 3D Qualarex is switched off.
        if (ContentFile.Exists(Path.Combine(
            Path.GetDirectoryName(CompanionModelPath(50010)),
            "companion-live3d.json"))) {
            _commonProfileRequests.Add(50010);
            DisableLocalQualarex3D();
        }
    }

    public void BeginCompanionDemandFrame()
    {
        _maleLoadRequests.Clear();
    }

    public void RequestCompanionModel(int meshId, bool owned)
    {
        if (!_maleEnabled || _maleDisposed || LiveCompanionProfile.ForMesh(meshId) == null)
            return;
        // Ownership is OR-ed in, so one owned request in a frame marks the mesh as owned even if
        // other requests for it were not.
        _maleLoadRequests[meshId] = owned || _maleLoadRequests.GetValueOrDefault(meshId);
    }

    private LiveCompanionAssetSlot CreateCompanionSlot(int id)
    {
        var profile = LiveCompanionProfile.ForMesh(id)!;
        return new LiveCompanionAssetSlot(profile, CompanionModelPath(id),
            (file, package, token) =>
            {
                token.ThrowIfCancellationRequested();
                // The environment variable set to "0" forces the package to be read again from the
                // file instead of reusing the one passed in.
                var reusablePackage = Environment.GetEnvironmentVariable(
                    "PRIVONEX_COMPANION_REUSE_PACKAGE") == "0"
                    ? profile.ReadPackage(file)
                    : package;
                var loader = new GltfModelLoader(_graphicsDevice);
                var model = loader.Load(
                    file, true, true, reusablePackage.PreserveSkinAncestorTransforms, token);
                // A null model becomes an exception, so the slot records a failure with the
                // loader's reason.
                if (model == null)
                    throw new InvalidDataException(
                        loader.LastError ?? "GLB parse failed.");
                return model;
            },
            (model, token) =>
                _resourceManager.GltfLoader.CreateGpuUploadPlan(model, token));
    }

    public void UpdateMaleCompanionLoads()
    {
        if (!_maleEnabled || _maleDisposed) return;
        _maleDrainingLoads.RemoveAll(slot => slot.WorkerCompleted);
        // One budget is shared by promotion and cache pumping within this call, so both draw from
        // the same upload allowance.
        var budget = new GpuUploadBudget(2.0, 4L << 20, 128);
        ReconcileCompanionGpuCaches();
        foreach (var (meshId, slot) in _maleAssets)
        {
            // A slot only becomes drawable once AdvanceGpu reports its upload complete; until then
            // it stays Loading and is retried each call.
            if (!_maleDrawData.ContainsKey(meshId) && slot.Status == "Loading" && slot.AdvanceGpu(budget))
            {
                _maleDrawData.Add(meshId, new NpcModelData
                {
                    LoadState = NpcLoadState.Ready,
                    Model = slot.Model!,
                });
                // The Ready and Failed log lines are written once per mesh through the shared
                // logged set.
                if (_maleLoadLogged.Add(meshId))
                    LogFile.Write($"[LiveCompanion] mesh={meshId} status=Ready gpu={System.Text.Json.JsonSerializer.Serialize<object>(slot.GpuProgress)}");
                PumpCompanionGpuCaches(budget, true);
                // Promote at most one model per call.
                return;
            }
            else if (slot.Status == "Failed" && _maleLoadLogged.Add(meshId))
            {
                LogFile.Write($"[LiveCompanion] mesh={meshId} status=Failed reason={slot.FailureReason}");
            }
        }
        // Only one companion load runs at a time, and slots still draining after a map reset also
        // block new ones.
        bool companionWorkerActive = _maleDrainingLoads.Count > 0 ||
            _maleAssets.Values.Any(slot => !slot.WorkerCompleted || slot.Status == "Loading");
        if (companionWorkerActive)
        {
            PumpCompanionGpuCaches(budget, true);
            return;
        }
        // With no load active, start the highest-priority request that has no slot yet.
        foreach (var request in _maleLoadRequests.OrderByDescending(
            item => item.Value).ThenBy(item => item.Key))
        {
            // Meshes that already have a slot, including failed ones, are never started again
            // here.
            if (!_maleAssets.ContainsKey(request.Key))
            {
                var slot = CreateCompanionSlot(request.Key);
                _maleAssets.Add(request.Key, slot);
                slot.Begin();
                PumpCompanionGpuCaches(budget, true);
                return;
            }
        }
        // primaryBusy false tells the cache pump that no primary load needs the budget this call.
        PumpCompanionGpuCaches(budget, false);
    }

    public bool RequestsCommonCompanionProfile(int meshId)
    {
        return _commonProfileRequests.Contains(meshId);
    }

    public bool IsMaleCompanionReady(int meshId)
    {
        return _maleDrawData.ContainsKey(meshId);
    }

    /// <summary>True only when the loaded companion model carries a full package.</summary>
    public bool IsFullCompanionReady(int meshId)
    {
        return _maleDrawData.TryGetValue(meshId, out var data)
            && data.Model != null
            && (LiveCompanionProfile.PackageFor(data.Model)?.Full ?? false);
    }

    /// <summary>
    /// True when the full companion is ready or the mesh profile supports the given state.
    /// </summary>
    public bool SupportsCompanionGameplay(
        int meshId, LiveCompanionState state)
    {
        return IsFullCompanionReady(meshId)
            || (LiveCompanionProfile.ForMesh(meshId)?.SupportsGameplay(state) ?? false);
    }

    public bool UpdateMaleCompanion(uint uid, int meshId, LiveCompanionState state, float seconds)
    {
        return UpdateCompanion(uid, meshId, state, seconds, false);
    }

    public bool UpdateCompanion(uint uid, int meshId, LiveCompanionState state, float seconds,
        bool simulateCloth, float projectedHeight = float.PositiveInfinity)
    {
        // Without draw data the instance and its cache demand are both dropped, so no stale
        // animator remains for this uid.
        if (!_maleDrawData.TryGetValue(meshId, out var data) || data.Model == null)
        {
            _maleInstances.Remove(uid);
            _companionGpuCacheDemand?.Remove(uid);
            return false;
        }
        var beforeAnimator = _maleInstances.Get(uid);
        // LOD is picked before the update so this frame's simulation runs at the chosen detail.
        beforeAnimator?.SelectRenderLod(projectedHeight, seconds, simulateCloth);
        var physical = _maleInstances.UpdateWithCloth(uid, meshId, data.Model, state, seconds, simulateCloth);
        var afterAnimator = _maleInstances.Get(uid);
        // A new or replaced animator also gets the current render LOD selection.
        if (beforeAnimator == null || beforeAnimator != afterAnimator)
            afterAnimator?.SelectRenderLod(projectedHeight, seconds, simulateCloth);
        // Bindings are refreshed after any animator swap so the current animator points at the
        // cached GPU resources.
        _maleInstances.Get(uid)?.RefreshCacheGpuBindings();
        // simulateCloth is passed as physicalOwner, so only cloth-simulating instances count as
        // owners in cache demand.
        ObserveCompanionGpuCacheDemand(uid, meshId, data.Model, physical, simulateCloth);
        return physical;
    }
}
