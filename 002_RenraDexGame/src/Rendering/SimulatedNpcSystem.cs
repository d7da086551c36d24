using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.Rendering
{
    public class SimulatedNpcSystem : IDisposable
    {
        // ── Per-clip state ───────────────────────────────────────────────────
        // Identifies one (mesh, billboard direction, animation clip) atlas.
        private readonly record struct ClipKey(int MeshId, int Direction, AnimClip Clip);
        private enum AnimClip { Idle = 0, Salute = 1 }

        private string _contentBasePath = string.Empty;
        private readonly Dictionary<int, bool> _meshExists = new Dictionary<int, bool>();  // Cached asset probes per mesh

// ── Packaged file-set cache ────────────────────────────────────────────
// Enumerate the packaged idle-clip files once at Initialize and answer
// HasSimulatedAssets queries against an in-memory hash set instead of
// probing per call. Miss → fall through to ContentFile.Exists.
        private readonly HashSet<string> _packagedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, float> _npcSizes = new Dictionary<int, float>(); // Per-NPC relative size

        // Per-NPC render state. Position / direction are not retained — DrawNpc is
        // fed those values fresh from renderer.Npcs each frame, so caching them
        // here would only drift out of sync with the authoritative state.
        private readonly Dictionary<uint, NpcRenderState> _renderStates = new Dictionary<uint, NpcRenderState>();
        private readonly Stack<NpcRenderState> _statePool = new Stack<NpcRenderState>(); // Pooled states to avoid allocation
        private readonly HashSet<uint> _hoveredNpcs = new HashSet<uint>();
        private readonly HashSet<int> _preInitQueue = new HashSet<int>(); // Meshes queued before Initialize, flushed after

        private long _vramBudgetBytes = DefaultVramBudgetBytes;  // Updated from PerformanceSettings in Initialize
// ── VRAM-aware streaming ───────────────────────────────────────────────
// All per-(mesh, direction, clip) residency state, loading and the
// main-thread upload pump live in BillboardClipStreamer.
// SimulatedNpcSystem is a thin device + draw adapter; the streamer holds
// the residency policy.
        private BillboardClipStreamer? _streamer;
        public  long                   SpriteVramBytes => _streamer?.CurrentBytes ?? 0L;

        /// <summary>
        /// Coarse residency state for HUD display. Reads from the streamer's
        /// CurrentBytes vs the budget; "Streaming" when a load is in flight,
        /// "Resident" when under budget, "Evicting" when over.
        /// </summary>
        public string QualityTierName
        {
            get
            {
                if (_streamer is null) return "Resident";
                // Over-budget is checked first, so "Evicting" wins even while loads are pending.
                if (_streamer.CurrentBytes > _streamer.VramBudgetBytes) return "Evicting";
                return _streamer.PendingLoadCount > 0 ? "Streaming" : "Resident";
            }
        }

        /// <summary>
        /// VRAM budget for streamed NPC atlases; forwarded to the streamer once it exists.
        /// </summary>
        public long VramBudgetBytes
        {
            // Before Initialize the getter returns the stored field; the setter writes both so a
            // later streamer picks up the value.
            get => _streamer?.VramBudgetBytes ?? _vramBudgetBytes;
            set
            {
                _vramBudgetBytes = value;
                if (_streamer is not null)
                    _streamer.VramBudgetBytes = value;
            }
        }

        // ── Constants ────────────────────────────────────────────────────────
        public const float TargetNpcHeight = 170f;
        private const float PlaybackSpeed = 2.0f;
        private const float DistantNpcThreshold = 600f;
        private const float AnimTickInterval = 1f / 30f; // NPC anim tick at 30fps
        private const long DefaultVramBudgetBytes = 256L * 1024 * 1024;

        // ── State ────────────────────────────────────────────────────────────
        private GraphicsDevice? _graphicsDevice;
        private SpriteBatch? _spriteBatch;

        private static readonly Vector2 ScreenOffset = new Vector2(0f, 30f);
        private static readonly Color SpriteTint = Color.White;

        // 8-direction → 2-displayed mapping (N=0, NE=1, E=2, SE=3, S=4, SW=5, W=6, NW=7).
        // Only 2 distinctive views are stored on disk:
        //   dir 1 = back view  (used for N, NE, E, NW)
        //   dir 7 = front view (used for SE, S, SW, W)
        // Adjacent octants share views — close enough at the discrete 8-sample
        // resolution.
        private static readonly int[] DirToBillboard = { 1, 1, 1, 7, 7, 7, 7, 1 };

        // Baked shadow constants
        private const float ShadowSquashY = 0.4f;
        private const float ShadowSkewRad = 0.18f;
        private const float ShadowYOffsetPx = -40f;
        // Additional shadow shader state
        private Texture2D? _shadowTexture;// Radial falloff texture for blob shadow
        private Effect? _shadowEffect;
        private static readonly Color ShadowTint = new Color(0, 0, 0, 100);  // Semi-transparent dark
        private float _lastDeltaTime;
        private MouseState _cachedMouseState;  // Single GetState() per frame, cached in Update
        private bool _batchOpen;               // BeginDraw/EndDraw lifecycle tracking
        private int _viewportWidth;            // Cached viewport width for Update bounds check
        private int _viewportHeight;           // Cached viewport height for Update bounds check
        private float _animTickAccumulator;
        private bool _animTickReady;           // Set when 33ms elapsed — anim frames should advance
        private bool _initialized;             // True after Initialize() completes (BeginDraw gate)

        /// <summary>
        /// Initialize the NPC system with GraphicsDevice and base content folder.
        /// </summary>
        public void Initialize(GraphicsDevice graphicsDevice, string contentRootDir)
        {
            _graphicsDevice = graphicsDevice;
            _spriteBatch = new SpriteBatch(graphicsDevice);
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // contentRootDir is the bundled "Content" root. The converted NPCs live under
            // Content/models/simulated/npcs/{ID}/.
            _contentBasePath = Path.GetFullPath(Path.Combine(baseDir, contentRootDir));

            // Packaged-file-set cache: one enumeration replaces the per-call
            // ContentFile.Exists probes in HasSimulatedAssets.
            LoadPackagedPathSet();

            // Streaming VRAM budget from the performance settings.
            _vramBudgetBytes = UI.PerformanceSettings.SimulatedNpcVramBudgetMb * 1024L * 1024L;

            // Construct the streamer after the budget is read from settings, so it starts with the
            // configured limit, not the 256MB default.
            _streamer = new BillboardClipStreamer(graphicsDevice, _vramBudgetBytes);
            // Set before LoadNpcSizes and the queue flush; from here QueueLoad goes straight to
            // the streamer instead of the pre-init queue.
            _initialized = true;
            LoadNpcSizes();

            // Bake a soft radial gradient texture for the shadow blob (64x64, fading from center)
            var shadowPixels = new Color[64 * 64];
            var center = new Vector2(32f, 32f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Distance is normalized to the blob radius: center is 0, edge midpoints 1,
                    // corners about 1.41, which clamp to alpha 0.
                    float dist = Vector2.Distance(new Vector2(x, y), center) / 32f;
                    // Quadratic falloff 1 - d² gives a soft center and reaches zero at radius 32.
                    float alpha = Math.Max(0f, 1f - dist * dist);
                    shadowPixels[y * 64 + x] = new Color(0, 0, 0, alpha * 0.35f); // Subtle 35% max
                }
            }
            _shadowTexture = new Texture2D(graphicsDevice, 64, 64);
            _shadowTexture.SetData(shadowPixels);

            // Shadow shader is loaded separately via LoadShadowShader

            LogFile.Write($"[SimulatedNpcSystem] Initialized. Content path: {_contentBasePath}, VRAM budget: {_vramBudgetBytes / (1024 * 1024)}MB");

            // Flush meshes queued before Initialize (e.g. scene prefetch during launch)
            if (_preInitQueue.Count > 0)
            {
                LogFile.Write($"[SimulatedNpcSystem] Flushing {_preInitQueue.Count} pre-init queued meshes");
                // Flush after the streamer exists and _initialized is set; QueueLoadInternal needs
                // both, otherwise loads are dropped.
                foreach (var meshId in _preInitQueue)
                    QueueLoadInternal(meshId);
                _preInitQueue.Clear();
            }
        }

        /// <summary>
        /// Releases the streamer's clip textures, the shadow texture and the sprite batch.
        /// </summary>
        public void Dispose()
        {
            _streamer?.Dispose();
            _renderStates.Clear();
            _statePool.Clear();
            _shadowTexture?.Dispose();
            _spriteBatch?.Dispose();
            LogFile.Write("[SimulatedNpcSystem] Disposed");
        }

        /// <summary>
        /// Free all loaded atlases and per-NPC state to reclaim VRAM.
        /// Call this when leaving the map/scene where these NPCs are used.
        /// Files will be re-parsed on demand if the same meshes appear again.
        /// </summary>
        public void EvictAll()
        {
            _streamer?.EvictAll();
            _meshExists.Clear();

            // Return pooled render states
            foreach (var (_, state) in _renderStates)
            {
                state.Reset();
                _statePool.Push(state);
            }
            _renderStates.Clear();

            _hoveredNpcs.Clear();
            // Queued pre-init meshes are dropped as well, so a later Initialize flushes nothing
            // from before the eviction.
            _preInitQueue.Clear();

            LogFile.Write("[SimulatedNpcSystem] EvictAll — all clips disposed");
        }

        /// <summary>
        /// Enumerate the packaged NPC files once at Initialize and cache the
        /// idle-clip paths (dir1 / dir7) for fast HasSimulatedAssets queries.
        /// Also resets the per-mesh existence cache.
        /// </summary>
        private void LoadPackagedPathSet()
        {
            _packagedPaths.Clear();
            _meshExists.Clear();
            try
            {
                var enumRoot = Path.Combine(_contentBasePath, "models", "simulated", "npcs");
                foreach (var path in ContentFile.GetProviderFilesUnder(enumRoot))
                {
                    var name = Path.GetFileName(path);
                    // Only the idle files are kept, the same two names HasSimulatedAssets checks.
                    if (name.Equals("dir1_idle.npctex", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("dir7_idle.npctex", StringComparison.OrdinalIgnoreCase))
                    {
                        _packagedPaths.Add(path);
                    }
                }
            }
            catch (NotSupportedException)
            {
                _packagedPaths.Clear();
                // Provider doesn't support enumeration → HasSimulatedAssets
                // falls through to the per-call Exists path.
            }            
        }

        private string GetSimulatedDir(int meshId)
            => Path.Combine(_contentBasePath, "models", "simulated", "npcs", meshId.ToString());

        private string GetClipPath(ClipKey key)
        {
            string clipName = key.Clip == AnimClip.Idle ? "idle" : "salute";
            return Path.Combine(GetSimulatedDir(key.MeshId), $"dir{key.Direction}_{clipName}.npctex");
        }

        /// <summary>
        /// Check if a mesh has simulated NPC assets. Mirrors the streamer's
        /// per-(mesh, dir, clip) atlas layout:
        /// models/simulated/npcs/{ID}/dir{N}_{clip}.npctex.
        /// </summary>
        public bool HasSimulatedAssets(int meshId)
        {
            // Companion meshes are rendered by the 3D companion pipeline and must not
            // also engage this 2D atlas path.
            if (Companion3DPolicy.IsModernCompanionMesh(meshId))
                return false;

            // This runs before the cache lookup, so turning the setting off takes effect at once
            // even for cached meshes.
            if (!UI.PerformanceSettings.UseSimulatedNpcs) return false;

            // Both positive and negative results are cached per mesh until EvictAll or
            // LoadPackagedPathSet clears them, so a file added later is not seen before then.
            if (_meshExists.TryGetValue(meshId, out bool cached))
                return cached;

            // Fast path: a packaged idle .npctex is one hash hit.
            var mBase = GetSimulatedDir(meshId);
            // Only the idle clips of views 1 and 7 count as proof of assets; salute files alone do
            // not make a mesh qualify.
            if (_packagedPaths.Contains(Path.Combine(mBase, "dir1_idle.npctex")) ||
                _packagedPaths.Contains(Path.Combine(mBase, "dir7_idle.npctex")))
            {
                _meshExists[meshId] = true;
                return true;
            }

            // Cache miss → probe through ContentFile.Exists and remember the result.
            FrameDiagnostics.SetCounter("NpcProbeLastMesh", meshId);
            bool exists;
            using (FrameDiagnostics.Measure("NpcAssetProbe"))
            {
                exists = ContentFile.Exists(Path.Combine(mBase, "dir1_idle.npctex")) ||
                         ContentFile.Exists(Path.Combine(mBase, "dir7_idle.npctex"));
            }
            _meshExists[meshId] = exists;
            return exists;
        }

        public void QueueLoad(int meshId)
        {
            // Ids of zero or below are ignored, even before Initialize.
            if (meshId <= 0) return; // Skip invalid/prototype meshes
            if (!_initialized)
            {
                // Queue for later — Initialize() will flush these
                _preInitQueue.Add(meshId);
                return;
            }
            QueueLoadInternal(meshId);
        }

        private void QueueLoadInternal(int meshId)
        {
            if (!HasSimulatedAssets(meshId)) return;
            // Preloads the back-view idle clip only; the front view and salute clips load on
            // demand in UpdateNpc.
            EnsureClipLoading(new ClipKey(meshId, 1, AnimClip.Idle));
        }

        public int GetPendingLoadCount() => _streamer?.PendingLoadCount ?? 0;

        // ─────────────────────────────────────────────────────────────────
        // Per-(mesh, direction, clip) lookup. The streamer is the residency
        // policy; this file is just the rendering-side adapter.
        // ─────────────────────────────────────────────────────────────────
        private void EnsureClipLoading(ClipKey key)
        {
            if (_streamer is null) return;
            _streamer.EnsureLoading(GetClipPath(key));
        }

        private BillboardClipStreamer.ClipHandle? GetClip(ClipKey key)
        {
            if (_streamer is null) return null;
            return _streamer.TryGetHandle(GetClipPath(key), out var handle) ? handle : null;
        }

        /// <summary>
        /// Per-frame update: caches mouse and viewport (scaled to render resolution),
        /// advances the animation tick and pumps one pending atlas upload.
        /// </summary>
        public void Update(GameTime gameTime, float renderScale = 1f)
        {
            if (_graphicsDevice is null || _streamer is null) return;

            _lastDeltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _streamer.BeginFrame();

            var mouse = Mouse.GetState();
            // Mouse and viewport are scaled into render resolution once per frame, so each
            // UpdateNpc hit test reads cached values.
            _cachedMouseState = new MouseState((int)(mouse.X * renderScale), (int)(mouse.Y * renderScale),
                mouse.ScrollWheelValue, mouse.LeftButton, mouse.MiddleButton, mouse.RightButton,
                mouse.XButton1, mouse.XButton2);
            _viewportWidth = (int)(_graphicsDevice.Viewport.Width * renderScale);
            _viewportHeight = (int)(_graphicsDevice.Viewport.Height * renderScale);

            _animTickAccumulator += _lastDeltaTime;
            // The tick flag fires at most once per Update. After subtracting one interval, any
            // remaining backlog past one more interval is dropped, so after a 0.5s stall animation
            // resumes without a catch-up burst.
            if (_animTickAccumulator >= AnimTickInterval)
            {
                _animTickReady = true;
                _animTickAccumulator -= AnimTickInterval;
                if (_animTickAccumulator > AnimTickInterval)
                    _animTickAccumulator = 0f; // Don't accumulate a backlog after a stall
            }

            // Hover is rebuilt by UpdateNpc calls after this, so IsNpcHovered only reflects the
            // current frame once those calls have run.
            _hoveredNpcs.Clear();
            // Upload at most one atlas per frame so streaming cost stays spread across frames.
            _streamer.PumpMainThreadUploads(1);
        }

        /// <summary>Clears the animation tick once all NPCs have been updated this frame.</summary>
        public void ConsumeAnimTick()
        {
            // Called after every NPC's UpdateNpc; if skipped, frames keep advancing on every
            // Update instead of at 30fps.
            _animTickReady = false;
        }

        public void BeginDraw()
        {
            if (!_batchOpen && _spriteBatch != null)
            {
                _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                _batchOpen = true;
            }
        }

        public void EndDraw()
        {
            if (_batchOpen && _spriteBatch != null)
            {
                _spriteBatch.End();
                _batchOpen = false;
            }
        }

        public bool IsNpcHovered(uint npcUid) => _hoveredNpcs.Contains(npcUid);

        /// <summary>
        /// Force an NPC to face a fixed direction (0-7). Restarts the idle clip on change.
        /// </summary>
        public void SetNpcDirection(uint npcUid, int direction)
        {
            int dir = Math.Clamp(direction, 0, 7);
            if (!_renderStates.TryGetValue(npcUid, out var state))
            {
                // The state comes from the pool, so pooled objects must be Reset before being
                // pushed back, as EvictAll and OnNpcRemoved do.
                state = _statePool.Count > 0 ? _statePool.Pop() : new NpcRenderState();
                _renderStates[npcUid] = state;
            }
            // Same direction again leaves playback alone, so calling this every frame does not
            // keep restarting the animation.
            if (state.DirectionOverride == dir) return;

            state.DirectionOverride = dir;
            state.ActiveClip = AnimClip.Idle;
            state.CurrentFrame = 0;
            state.Elapsed = 0f;
            state.SaluteFinished = false;
        }

        public void ClearNpcDirection(uint npcUid)
        {
            if (_renderStates.TryGetValue(npcUid, out var state))
                state.DirectionOverride = -1;
        }

        public void OnNpcRemoved(uint uid)
        {
            if (_renderStates.Remove(uid, out var state))
            {
                state.Reset();
                _statePool.Push(state);
            }
        }

        /// <summary>
        /// Per-NPC render state for the streaming pipeline. One of these exists per
        /// active NPC; pooled in _statePool to avoid Dictionary churn.
        /// </summary>
        private class NpcRenderState
        {
            // Which clip we're currently rendering (Idle vs Salute)
            public AnimClip ActiveClip = AnimClip.Idle;
            // Current animation frame index in the active clip
            public int CurrentFrame;
            // Time accumulator for animation timing
            public float Elapsed;
            // Whether the salute clip has played through (don't retrigger until cursor leaves)
            public bool SaluteFinished;
            // Baked direction override (0-7). -1 = not overridden, use server _angle.
            // Set via SetNpcDirection() for baked NPC facing. Reset to Idle+frame 0 on change.
            public int DirectionOverride = -1;
            public void Reset()
            {
                ActiveClip = AnimClip.Idle;
                CurrentFrame = 0;
                Elapsed = 0f;
                SaluteFinished = false;
                DirectionOverride = -1;
                CurrentClip = null;
                ScaleMultiplier = 1f;
                Updated = false;
            }
            // Per-NPC scale multiplier, set in UpdateNpc and applied by the draw calls. Defaults to 1.0.
            public float ScaleMultiplier = 1f;
            // Clip handle resolved in UpdateNpc and consumed by the draw calls. Holds the
            // ACTIVE render clip (Idle, or Salute while playing).
            public BillboardClipStreamer.ClipHandle? CurrentClip;
            // True when Update successfully computed a visible screen position this frame.
            // DrawNpc draws only when this is set; otherwise stale-frame draws of off-screen
            // NPCs (where rect cull rejected them) repaint old positions without clearing.
            public bool Updated;
        }

        // ─── Per-NPC relative size from _npc_sizes.json ───
        private void LoadNpcSizes()
        {
            try
            {
                var sizePath = Path.Combine(_contentBasePath, "models", "simulated", "npcs", "_npc_sizes.json");
                if (!ContentFile.Exists(sizePath)) return;

                using var json = JsonDocument.Parse(ContentFile.ReadAllText(sizePath));
                foreach (var prop in json.RootElement.EnumerateObject())
                {
                    if (int.TryParse(prop.Name, out int meshId))
                        _npcSizes[meshId] = prop.Value.GetSingle();
                }
                LogFile.Write($"[SimulatedNpcSystem] Loaded {_npcSizes.Count} per-NPC relative sizes");
            }
            catch (Exception ex)
            {
                LogFile.Write($"[SimulatedNpcSystem] Failed to load _npc_sizes.json: {ex.Message}");
            }
        }

        private float GetNpcSize(int meshId)
        {
            return _npcSizes.TryGetValue(meshId, out var size) ? size : 1.0f;
        }

        /// <summary>
        /// Update frame counter for a simulated NPC each frame.
        ///
        /// Position is NOT cached: the caller already owns each NPC's
        /// authoritative screen position and direction, and DrawNpc is fed
        /// those values fresh every frame. The frame counter is the only state
        /// carried between frames.
        /// </summary>
        public void UpdateNpc(int meshId, int direction, uint npcUid,
                                      Vector2 screenPos, float zoom, float npcScale = 1f)
        {
            if (!HasSimulatedAssets(meshId))
                return;

            if (!_renderStates.TryGetValue(npcUid, out var state))
            {
                state = _statePool.Count > 0 ? _statePool.Pop() : new NpcRenderState();
                _renderStates[npcUid] = state;
            }

            // Apply baked direction override if set (NPC faces a specific direction).
            int effectiveDir = (state.DirectionOverride >= 0) ? state.DirectionOverride : direction;
            int bbDir = ResolveBillboardDirection(effectiveDir);

            // Idle clip is the anchor for on-screen detection; request it if it
            // isn't loading yet.
            var idleKey = new ClipKey(meshId, bbDir, AnimClip.Idle);
            var idleClip = GetClip(idleKey);
            // Request idle only when it is unknown or Unloaded; states already loading or
            // resident are left to the streamer.
            if (idleClip is null || idleClip.State == BillboardClipStreamer.ClipState.Unloaded)
                EnsureClipLoading(idleKey);

            // Idle residency gates everything below: with no idle atlas there is no frame size for
            // culling or hover tests.
            var idleResident = idleClip is { State: BillboardClipStreamer.ClipState.Resident } ? idleClip : null;
            if (idleResident is null)
            {
                state.Updated = false;
                return;
            }

            float frameHeight = (float)idleResident.FrameH;
            float frameWidth = (float)idleResident.FrameW;
            // Scale fits the idle frame height to TargetNpcHeight at zoom 1, e.g. a 340px frame at
            // zoom 0.5 gives 170/340*0.5 = 0.25. Cull and hover boxes use this size without
            // npcScale or the per-mesh size, so they can differ from the drawn sprite.
            float scale = (TargetNpcHeight / frameHeight) * zoom;

            float w = frameWidth * scale;
            float h = frameHeight * scale;

            var worldPos = screenPos + (ScreenOffset * zoom);
            float x = worldPos.X - w / 2f;
            float y = worldPos.Y - h;

            // Off-screen detection: skip everything when bounds fall outside the viewport.
            if (x + w < 0 || x > _viewportWidth || y + h < 0 || y > _viewportHeight)
            {
                state.Updated = false;
                return;
            }

            state.Updated = true;
            // Carry the per-NPC scale multiplier to the draw calls.
            state.ScaleMultiplier = npcScale;
            // Mouse coordinates were scaled by renderScale in Update, so they share a space with
            // these screen-space bounds.
            bool isHovered = (_cachedMouseState.X >= x && _cachedMouseState.X <= x + w
                           && _cachedMouseState.Y >= y && _cachedMouseState.Y <= y + h);
            if (isHovered)
                _hoveredNpcs.Add(npcUid);

            // Resolve which atlas to drive this frame. Salute kicks in only when
            // the cursor lands on the NPC AND the Salute atlas is already
            // streamed — we don't want a hover highlight gated on disk I/O.
            var saluteKey = new ClipKey(meshId, bbDir, AnimClip.Salute);
            if (isHovered)
            {
                // The salute load is requested only on hover, so salute atlases stream in for NPCs
                // the cursor actually reaches.
                var saluteClip = GetClip(saluteKey);
                if (saluteClip is null || saluteClip.State == BillboardClipStreamer.ClipState.Unloaded)
                    EnsureClipLoading(saluteKey);
            }
            var saluteAtlas = GetClip(saluteKey);
            bool saluteReady = saluteAtlas is { State: BillboardClipStreamer.ClipState.Resident, FrameCount: > 0 };

            // Salute starts only once its atlas is resident with at least one frame; until then
            // hover keeps idle, so a load never holds up the hover response.
            if (isHovered && saluteReady)
            {
                if (state.ActiveClip != AnimClip.Salute)
                {
                    // Edge: just entered hover with salute ready → restart playback.
                    state.ActiveClip = AnimClip.Salute;
                    state.CurrentFrame = 0;
                    state.Elapsed = 0f;
                    state.SaluteFinished = false;
                }
            }
            else if (!isHovered && state.ActiveClip == AnimClip.Salute)
            {
                // Edge: just left hover → return to idle, reset to frame 0.
                state.ActiveClip = AnimClip.Idle;
                state.CurrentFrame = 0;
                state.Elapsed = 0f;
                state.SaluteFinished = false;
            }

            var resolvedKey = new ClipKey(meshId, bbDir, state.ActiveClip);
            var resolvedAtlas = GetClip(resolvedKey);
            // If the chosen clip is not resident (e.g. Salute was evicted mid-play), drop back to
            // the idle atlas, which is known resident here, and mark Idle so the frame check below
            // uses its count.
            if (resolvedAtlas is null || resolvedAtlas.State != BillboardClipStreamer.ClipState.Resident)
            {
                resolvedAtlas = idleResident;
                state.ActiveClip = AnimClip.Idle;
            }
            state.CurrentClip = resolvedAtlas;
            // Touch and Pin run every visible frame so the streamer keeps the drawn atlas
            // resident; off-screen NPCs return early and skip this.
            _streamer!.Touch(resolvedAtlas);
            _streamer.Pin(resolvedAtlas.Path);

            // The clip can change between frames (direction change, salute to idle fallback), so a
            // frame index from the old clip may be past the new clip's end.
            if (state.CurrentFrame >= resolvedAtlas.FrameCount)
            {
                state.CurrentFrame = 0;
                state.Elapsed = 0f;
            }

            // Single-frame clips and a finished salute carry no animation, so timing stops here;
            // CurrentClip is already set for drawing.
            if (resolvedAtlas.FrameCount <= 1 || state.SaluteFinished)
                return;

            state.Elapsed += _lastDeltaTime * PlaybackSpeed;
            if (_animTickReady)
            {
                // Drain every whole FrameDelay in Elapsed so a long frame can advance several
                // frames at once; Elapsed only moves frames on a tick, so between ticks it builds
                // up. At PlaybackSpeed 2 and 60fps each update adds about 0.033s.
                while (state.Elapsed >= resolvedAtlas.FrameDelay)
                {
                    state.Elapsed -= resolvedAtlas.FrameDelay;
                    int next = state.CurrentFrame + 1;
                    // Salute does not loop: on its last frame it holds there and sets
                    // SaluteFinished, which stops further advancing until hover ends and the clip
                    // resets to Idle.
                    if (state.ActiveClip == AnimClip.Salute && next >= resolvedAtlas.FrameCount)
                    {
                        state.CurrentFrame = resolvedAtlas.FrameCount - 1;
                        state.SaluteFinished = true;
                        return;
                    }
                    // Idle wraps around, e.g. with 12 frames, frame 11 + 1 goes back to 0.
                    state.CurrentFrame = next % resolvedAtlas.FrameCount;
                }
            }
        }

        /// <summary>
        /// Map any direction value onto one of the two stored billboard
        /// directions (1, 7).
        /// </summary>
        public static int ResolveBillboardDirection(int direction)
            => DirToBillboard[((direction % 8) + 8) % 8];

        /// <summary>
        /// Get source rectangle of a frame within a .npctex clip atlas.
        /// </summary>
        private static Rectangle FrameSourceRect(BillboardClipStreamer.ClipHandle clip, int frameIndex)
        {
            var hdr = new NpctexReader.Header { FrameW = clip.FrameW, FrameH = clip.FrameH, FrameCount = clip.FrameCount, Cols = clip.Cols };
            return BillboardClipStreamer.FrameSourceRect(in hdr, frameIndex);
        }

        // ── Public API for Rendering Pipeline ────────────────────────────────

        /// <summary>
        /// Draw a simulated NPC into the internal sprite batch opened by BeginDraw.
        /// Uses the clip and frame computed by UpdateNpc this frame.
        /// </summary>
        public bool DrawNpc(int meshId, int direction, uint npcUid,
                                    Vector2 screenPos, float zoom = 1.0f)
        {
            if (_spriteBatch is null || !_batchOpen) return false;

            if (!_renderStates.TryGetValue(npcUid, out var state)) return false;
            // Draw relies on UpdateNpc running first this frame; without it a stale Updated flag
            // or clip could be drawn.
            if (!state.Updated) return false; // Update decided this NPC was off-screen this frame
            if (state.CurrentClip is null) return false;

            var current = state.CurrentClip;
            // A clip handle whose Atlas is null is skipped.
            if (current.Atlas is null || state.CurrentFrame >= current.FrameCount) return false;

            var sourceRect = FrameSourceRect(current, state.CurrentFrame);

            float scale = (TargetNpcHeight / current.FrameH) * zoom * state.ScaleMultiplier * GetNpcSize(meshId);
            var worldPos = screenPos + (ScreenOffset * zoom);
            var origin = new Vector2(current.FrameW / 2f, (float)current.FrameH);

            // Soft radial shadow blob drawn behind the sprite (procedural, no atlas dependency).
            // Skipped once the shadow shader has been loaded.
            if (_shadowTexture != null && _shadowEffect == null)
            {
                float shadowW = current.FrameW * scale * 0.7f;
                // Blob is 70% of sprite width and flattened to 35% of that, e.g. a 100px-wide
                // sprite gives a 70x24.5 ellipse.
                float shadowH = shadowW * 0.35f;
                var blobOrigin = new Vector2(_shadowTexture.Width / 2f, _shadowTexture.Height / 2f);
                _spriteBatch.Draw(_shadowTexture, worldPos, null, Color.White, 0f, blobOrigin,
                    new Vector2(shadowW / (float)_shadowTexture.Width, shadowH / (float)_shadowTexture.Height),
                    SpriteEffects.None, 0f);
            }

            _spriteBatch.Draw(current.Atlas, worldPos, sourceRect, SpriteTint, 0f, origin, scale, SpriteEffects.None, 0f);
            return true;
        }

        // ── Split-draw API ─────────────────────────────────────────────────────
        // Lets callers draw the shadow and atlas sprites inside their own
        // SpriteBatches.

        /// <summary>
        /// Load the ShadowSprite effect.
        /// </summary>
        public void LoadShadowShader(Microsoft.Xna.Framework.Content.ContentManager content)
        {
            // A failed load leaves _shadowEffect null, so DrawNpc keeps drawing the blob shadow.
            try { _shadowEffect = content.Load<Effect>("Shaders/ShadowSprite"); }
            catch (Exception ex) { LogFile.Write($"[SimulatedNpcSystem] ShadowSprite failed: {ex.Message}"); _shadowEffect = null; }
        }

        /// <summary>True once the ShadowSprite effect has been loaded.</summary>
        public bool HasShadowShader => _shadowEffect != null;

        /// <summary>Resolved shadow-sprite effect (null until LoadShadowShader runs).</summary>
        public Effect? ShadowEffect => _shadowEffect;

        /// <summary>
        /// Open a caller-owned shadow SpriteBatch (deferred, alpha-blended, no effect).
        /// </summary>
        public bool BeginShadowBatch(SpriteBatch shadowBatch)
        {
            if (shadowBatch == null) return false;
            shadowBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                null, null, null, null);
            return true;
        }

        public void EndShadowBatch(SpriteBatch shadowBatch)
        {
            if (shadowBatch == null) return;
            shadowBatch.End();
        }

        /// <summary>
        /// Draw an NPC atlas sprite inside a caller-owned SpriteBatch with a
        /// per-call tint, without touching the shared _spriteBatch's batch state.
        /// The caller is responsible for the layerDepth on the enclosing batch.
        /// </summary>
        public bool DrawNpcAtlasTinted(SpriteBatch batch, int meshId, int direction, uint npcUid,
                                       Vector2 screenPos, float zoom, Color tint)
        {
            if (batch == null) return false;

            BillboardClipStreamer.ClipHandle? current = null;
            int currentFrame = 0;
            float scaleMul = 1f;

            // Per-NPC animated path: Update has run and CurrentClip is the
            // resident atlas for this frame's clip selection / direction /
            // animation step.
            if (_renderStates.TryGetValue(npcUid, out var state) && state.CurrentClip != null)
            {
                current = state.CurrentClip;
                currentFrame = state.CurrentFrame;
                scaleMul = state.ScaleMultiplier;
            }
            else
            {
                // No per-NPC state yet: fall back to the resident idle clip
                // for the given direction.
                int bbDir = ResolveBillboardDirection(direction);
                var idleKey = new ClipKey(meshId, bbDir, AnimClip.Idle);
                var idleHandle = GetClip(idleKey);
                if (idleHandle is { State: BillboardClipStreamer.ClipState.Resident })
                    current = idleHandle;
            }

            if (current?.Atlas == null) return false;
            // Fallback frame 0 also covers a stale frame index past the clip's end.
            if (currentFrame >= current.FrameCount) currentFrame = 0;

            var sourceRect = FrameSourceRect(current, currentFrame);
            float scale = (TargetNpcHeight / current.FrameH) * zoom * scaleMul * GetNpcSize(meshId);
            var worldPos = screenPos + (ScreenOffset * zoom);
            var origin = new Vector2(current.FrameW / 2f, (float)current.FrameH);

            batch.Draw(current.Atlas, worldPos, sourceRect, tint, 0f, origin, scale, SpriteEffects.None, 0f);
            return true;
        }

        /// <summary>
        /// Draw the shadow of an NPC into a caller-owned batch: the current atlas
        /// frame flipped vertically, squashed, skewed and tinted dark. Falls back
        /// to the resident idle clip when the NPC has no per-NPC state yet.
        /// </summary>
        public bool DrawNpcShadow(SpriteBatch shadowBatch,
                                          int meshId, int direction, uint npcUid,
                                          Vector2 screenPos, float zoom = 1.0f)
        {
            if (shadowBatch == null) return false;

            BillboardClipStreamer.ClipHandle? current = null;
            int currentFrame = 0;
            float scaleMul = 1f;
            if (_renderStates.TryGetValue(npcUid, out var state) && state.CurrentClip != null)
            {
                current = state.CurrentClip;
                currentFrame = state.CurrentFrame;
                scaleMul = state.ScaleMultiplier;
            }
            else
            {
                int bbDir = ResolveBillboardDirection(direction);
                var idleKey = new ClipKey(meshId, bbDir, AnimClip.Idle);
                var clip = GetClip(idleKey);
                if (clip is { State: BillboardClipStreamer.ClipState.Resident })
                    current = clip;
            }

            if (current?.Atlas == null)
                return false;

            if (currentFrame >= current.FrameCount) currentFrame = 0;

            var sourceRect = FrameSourceRect(current, currentFrame);
            float scale = (TargetNpcHeight / current.FrameH) * zoom * scaleMul * GetNpcSize(meshId);
            var worldPos = screenPos + (ScreenOffset * zoom);
            // Raises the shadow pivot 40px (scaled by zoom) above the feet anchor.
            worldPos.Y += ShadowYOffsetPx * zoom;
            // Pivot at the top-center of the flipped frame so the shadow extends from the feet.
            var origin   = new Vector2(current.FrameW / 2f, 0f);
            // Squashing only Y to 40% flattens the silhouette onto the ground; rotation gives the
            // skew.
            var drawSize = new Vector2(scale, scale * ShadowSquashY);

            shadowBatch.Draw(current.Atlas, worldPos, sourceRect, ShadowTint,
                rotation: ShadowSkewRad,
                origin:   origin,
                scale:    drawSize,
                effects:  SpriteEffects.FlipVertically,
                layerDepth: 0f);
            return true;
        }


    }
}
