using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.C3;
using RenraDex.Game.Content;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering
{
    public partial class CharacterModelManager : IDisposable
    {
        /// <summary>
        /// Work 2: Process completed background loads - create GPU resources on main thread.
        /// Budget-limited: stops after timeBudgetMs to keep frame time smooth even with
        /// many NPCs being loaded at once on the main thread. Remaining results stay in the
        /// queue and are picked up on the next frame.
        /// </summary>
        private void FinalizeCompletedLoads(float timeBudgetMs)
        {
            var finalizeSw = Stopwatch.StartNew();
            int processed = 0;

            // Phase 1: finalize completed BACKGROUND parses (new-arrival NPCs).
            int toProcess = _completedBackgroundLoads.Count;
            // Counting down from the snapshot of the queue length stops each result from being
            // seen twice in one frame. Legacy results that are re-enqueued further down would
            // otherwise be dequeued again at once, and the loop could spin on them until the
            // budget runs out.
            while (toProcess-- > 0 && finalizeSw.ElapsedMilliseconds < timeBudgetMs)
            {
                // Dequeue can fail if another consumer drained the queue after the count was
                // taken, so the loop ends instead of waiting.
                if (!_completedBackgroundLoads.TryDequeue(out var result)) break;

                var request = result.Request;
                // A result is applied only if the cache still holds the exact NpcModelData this
                // request targeted, and that entry still points back to this request. A newer
                // request for the same lookface, a cancellation, shutdown, or turning local Qualarex 3D
                // off all make the result stale. A result with no request skips these checks.
                if (_npcLoadsShuttingDown ||
                    (request != null &&
                     (request.IsCancelled ||
                      (request.LiveQualarex && !_localQualarex3DEnabled) ||
                      !_npcModelCache.TryGetValue(result.LookfaceId, out var staleData) ||
                      !ReferenceEquals(staleData, request.Target) ||
                      !ReferenceEquals(staleData.LoadRequest, request))))
                {
                    // Stale results may carry a privately owned parsed model, and that model has
                    // to be released here because nothing else will ever reference it.
                    DiscardPrivateNpcResult(result);
                    continue; // Stale request: the lookface changed, disabled, or was replaced.
                }

                // Requests that pass the staleness check already have an entry, so in practice
                // this only creates one for request-less results.
                if (!_npcModelCache.TryGetValue(result.LookfaceId, out var data))
                {
                    data = new NpcModelData();
                    _npcModelCache[result.LookfaceId] = data;
                }

                // Failures still count toward _preloadCompleted and processed. Otherwise preload
                // progress would never reach its total.
                if (!result.Success)
                {
                    DiscardPrivateNpcResult(result);
                    data.LoadState = NpcLoadState.Failed;
                    // Only lookface 50010 records its error for the local Qualarex 3D feature, and only
                    // while that feature is on.
                    if (_localQualarex3DEnabled && result.LookfaceId == 50010)
                        _localQualarex3DError = result.ErrorMessage;
                    LogFile.Write($"[NPC-ASYNC] Background load failed for lookface {result.LookfaceId}: {result.ErrorMessage}");
                    _preloadCompleted++;
                    processed++;
                    continue;
                }

                // Legacy path: async motion finalization before GPU upload if needed
                if (result.ModernModelPath == null)
                {
                    // Snapshot-bound jobs avoid a mid-load whole-directory rescan.
                    if (result.PreparedMotions == null ||
                        result.PreparedMotions.Generation != _resourceManager.NpcMotionGeneration)
                    {
                        // Prepared motions are captured again when none exist or the resource
                        // manager's motion generation has moved on. This keeps a job from
                        // advancing against an outdated motion snapshot.
                        result.PreparedMotions = _resourceManager.CaptureNpcMotions(result.LookfaceId);
                    }
                    try
                    {
                        // TryAdvance returns false while motion work is still pending. The result
                        // goes back to the tail of the queue, and the countdown above stops it
                        // being retried in the same frame. It does not count as processed.
                        if (!result.PreparedMotions.TryAdvance(_resourceManager))
                        {
                            _completedBackgroundLoads.Enqueue(result);
                            continue;
                        }
                    }
                    catch (Exception motionEx)
                    {
                        // A motion failure marks the NPC Failed and counts as completed, so
                        // preload progress still moves forward.
                        data.LoadState = NpcLoadState.Failed;
                        _preloadCompleted++;
                        processed++;
                        LogFile.Write($"[NPC-ASYNC] Motion finalization failed for lookface {result.LookfaceId}: {motionEx.Message}");
                        continue;
                    }
                }

                // The state is set to LoadingGPU before finalization. FinalizeNpcModel then moves
                // it to Ready or Failed.
                data.LoadState = NpcLoadState.LoadingGPU;

                // GPU resource creation (on main thread — required for MonoGame DirectX)
                FinalizeNpcModel(result, data);
                processed++;
                _preloadCompleted++;
            }

            // Phase 2: upgrade LodMeshes on already-Ready NPCs, so ModelSwapLod levels
            // don't stay on the idle pose.
            int lodUploaded = 0;
            // Phase 2 only uses the time left over after Phase 1, so LOD uploads can wait across
            // several frames while new NPCs keep arriving.
            while (finalizeSw.ElapsedMilliseconds < timeBudgetMs && _pendingLodFinalization.Count > 0)
            {
                var lodModel = _pendingLodFinalization.Dequeue();
                if (lodModel.NeedsGpuFinalization)
                {
                    // uploadMesh is false because the base meshes were already uploaded when the
                    // model was first finalized. Only the LOD data is outstanding.
                    _resourceManager.GltfLoader.FinalizeGpuResources(lodModel);
                    lodUploaded++;
                }
                // LODs live on model.LodMeshes; per-NPC ModelSwap state points at them, so existing
                // caches need no rebind. But a late-finalized swap pool can leave an NPC's cached
                // billboard frames pointing at the idle pose — re-point that NPC's caches.
                if (!lodModel.NeedsGpuFinalization && lodModel.SourceFormat == ModelSourceFormat.Modern)
                {
                    foreach (var kv in _npcModelCache)
                    {
                        // Only the first Ready NPC that uses this model is re-pointed. The loop
                        // stops after one match.
                        if (ReferenceEquals(kv.Value.Model, lodModel) &&
                            kv.Value.LoadState == NpcLoadState.Ready)
                        {
                            QueueAllBillboardDirections(kv.Key);
                            break;
                        }
                    }
                }
            }

            if (processed > 0 || lodUploaded > 0)
            {
                LogFile.Write($"[NPC-PERF] Frame finalize: {processed} models + {lodUploaded} LOD upgrades " +
                    $"in {finalizeSw.ElapsedMilliseconds:F1}ms (budget={timeBudgetMs}ms) | " +
                    $"queue={_backgroundLoadQueue.Count} pending={_completedBackgroundLoads.Count} " +
                    $"bgTasks={_activeBackgroundTasks} lodQueue={_pendingLodFinalization.Count}");
            }
        }

        /// <summary>
        /// Work 1: Load NPC model files on a background thread - NO GPU creation.
        /// Only parses model files from disk and returns the raw data.
        /// The main thread finalizes GPU resources in Work 2 (FinalizeCompletedLoads).
        /// </summary>
        private NpcBackgroundLoadResult LoadNpcModelOnBackgroundThread(int lookfaceId,
            ModelConfigManager configManager, string modelBasePath, string textureBasePath,
            TextureLoader textureLoader, NpcLoadRequest request)
        {
            // Request is set up front so that every return path, including the catch, carries it
            // back for the staleness check.
            var result = new NpcBackgroundLoadResult { LookfaceId = lookfaceId, Request = request };

            try
            {
                string extractedModelsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content");
                string modernNpcModelPath = Path.Combine(extractedModelsPath, "models", "modern", "characters", "npcs", $"{lookfaceId}", "model.glb");

                // Modern GLB models are checked first unless legacy models are preferred;
                // an explicit Qualarex job always uses the GLB.
                bool explicitQualarex = request.LiveQualarex;
                // Checking cancellation before any file I/O lets a dropped request end cheaply.
                // The exception is caught below and turned into a failed result.
                request.Token.ThrowIfCancellationRequested();

                // A Qualarex job never falls back to legacy formats, so a missing GLB is reported as a
                // failure right away.
                if (explicitQualarex && !ContentFile.Exists(modernNpcModelPath))
                {
                    result.ErrorMessage = "Explicit Qualarex GLB is missing; legacy fallback is disabled.";
                    return result;
                }

                bool preferModernFirst = explicitQualarex || !PerformanceSettings.PreferLegacyModels;
                if (preferModernFirst && ContentFile.Exists(modernNpcModelPath))
                {
                    var parseSw = Stopwatch.StartNew();
                    // Explicit live jobs keep the parsed asset private until its full skeleton,
                    // mesh and motion payload has passed the apply generation gate.
                    var modernNpcModel = explicitQualarex
                        ? _resourceManager.GltfLoader.Load(modernNpcModelPath, true, true)
                        : _resourceManager.LoadNpcModel(lookfaceId, true).Model;
                    if (explicitQualarex && modernNpcModel != null)
                    {
                        try
                        {
                            // A Qualarex model must have a vertex cache. Without one it fails here, on
                            // the background thread, before any GPU work starts.
                            if (modernNpcModel.VertexCache == null)
                                throw new InvalidDataException("Qualarex cloth manifest is missing.");
                            // Blocking on the async prepare is intended, because this method
                            // already runs on a background thread and must return a complete
                            // result.
                            modernNpcModel.VertexCache.PrepareAsync(request.Token).GetAwaiter().GetResult();
                            request.Token.ThrowIfCancellationRequested();
                            // Building an animator that is then thrown away checks that the model
                            // can be animated. Any exception lands in the catch and disposes the
                            // private model.
                            _ = new LiveCompanionAnimator(modernNpcModel);
                        }
                        catch
                        {
                            // The private model is disposed before rethrowing, because the outer
                            // catch only records the message and cannot reach the model.
                            modernNpcModel.Dispose();
                            throw;
                        }
                    }
                    long parseMs = parseSw.ElapsedMilliseconds;
                    // Only a non-blocking gen0 collection here; a blocking full collection after
                    // every NPC load causes long stutters.
                    if (!explicitQualarex) GC.Collect(0, GCCollectionMode.Optimized, blocking: false);

                    if (modernNpcModel != null)
                    {
                        result.ModernModelPath = modernNpcModelPath;
                        result.ParsedModernModel = modernNpcModel;
                        // Only Qualarex results own their model. Shared-cache models must never be
                        // disposed through the result.
                        result.OwnsPrivateModernModel = explicitQualarex;
                        result.Success = true;
                        int triCount = modernNpcModel.Meshes.Sum(m => m.PrimitiveCount);
                        LogFile.Write($"[NPC-PERF] Background: lookface {lookfaceId} parsed in {parseMs}ms (tris={triCount}, meshes={modernNpcModel.Meshes.Count}, lods={modernNpcModel.LodMeshes.Count})");
                        return result;
                    }
                    else
                    {
                        // Modern extract existed but parse failed; the load is reported as failed.
                        result.Success = false;
                        // A GLB that exists but fails to parse does not fall back to legacy C3, so
                        // one lookface cannot end up with different formats from one load to the
                        // next.
                        result.ErrorMessage = $"GLTF parse failed for {modernNpcModelPath}";
                        LogFile.Write($"[NPC-PERF] Background: lookface {lookfaceId} GLTF parse failed after {parseMs}ms");
                    }
                    return result;
                }

                // Legacy C3 path: used when no modern model applies.
                if (configManager == null)
                {
                    result.Success = false;
                    result.ErrorMessage = "Configuration not loaded";
                    return result;
                }

                // Determine the mesh path:
                //   1. npc type → lookface → SimpleObjId → SimpleObj.Part[0].MeshId
                //   2. MeshPath.ini → MeshId → "character/001/001009901.mox"
                //   Both use the extracted Content/Models/ directory layout.
                SimpleObjDefinition simpleObj = null;
                NpcTypeDefinition npcType = configManager.GetNpcType(lookfaceId);
                if (npcType != null && npcType.SimpleObjId > 0)
                {
                    simpleObj = configManager.GetSimpleObj(npcType.SimpleObjId);
                }
                result.NpcTypeConfig = npcType;

                // If the NPC type is missing, has no SimpleObj, or has no parts, the loader uses
                // the monster fallback when it can.
                if (simpleObj == null || simpleObj.Parts.Count == 0)
                {
                    // Fallback for display-class NPCs (lookfaces 1-999): mesh ID = lookface × 1000000.
                    if (lookfaceId > 0 && lookfaceId < 1000)
                    {
                        return LoadMonsterMeshOnBackgroundThread(lookfaceId, configManager, modelBasePath, textureBasePath, textureLoader, result);
                    }

                    result.Success = false;
                    result.ErrorMessage = $"Lookface {lookfaceId}: not in npc.ini or missing SimpleObjId";
                    return result;
                }

                // Only the first part is loaded. Any other parts of a multi-part SimpleObj are
                // ignored.
                var part = simpleObj.Parts[0];
                result.MeshId = part.MeshId;
                result.TextureId = part.TextureId;

                // Resolve mesh path via MeshPath.ini, falling back to Models/npc/ and Models/mesh/ directories
                string meshPath = ResolveMeshPath(part.MeshId, configManager, modelBasePath);

                // Parse C3 file on background thread (file I/O + parsing only, no GPU)
                if (meshPath != null)
                {
                    var modelLoader = new DirectC3Loader();
                    // Embedded content is read through GameContentManager; loose files through ContentFile.
                    if (meshPath.StartsWith("Models/") && GameContentManager.IsInitialized)
                    {
                        var bytes = GameContentManager.ReadFile(meshPath);
                        if (bytes != null)
                        {
                            var (parsedMesh, parsedAnim) = modelLoader.LoadFromBytes(bytes, meshPath);
                            result.ParsedMesh = parsedMesh;
                            result.ParsedAnimation = parsedAnim;
                        }
                    }
                    else if (ContentFile.Exists(meshPath))
                    {
                        var (parsedMesh, parsedAnim) = modelLoader.LoadFromFile(meshPath);
                        result.ParsedMesh = parsedMesh;
                        result.ParsedAnimation = parsedAnim;
                    }
                }

                // Parse texture header on background thread (file I/O only, no GPU creation)
                string texturePath = ResolveTexturePath(part.TextureId, configManager, textureBasePath);
                if (texturePath != null)
                {
                    result.TexturePath = texturePath;
                    if (textureLoader != null)
                    {
                        try
                        {
                            // A texture pre-read that fails is only logged. The mesh can still
                            // succeed, and finalization then falls back to loading by texture ID.
                            result.PreparedTexture = textureLoader.PrepareTextureCpuOnly(texturePath);
                        }
                        catch (Exception texEx)
                        {
                            LogFile.Write($"[NPC-ASYNC] Background texture pre-read failed for {texturePath}: {texEx.Message}");
                        }
                    }
                }

                // Success depends only on the mesh, so a model can finish with no texture at all.
                result.Success = result.ParsedMesh != null;
                if (!result.Success)
                {
                    result.ErrorMessage = $"Failed to load mesh {part.MeshId}";
                }
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Any exception, including cancellation, becomes a failed result with no Request
                // lost. The main thread then decides whether to discard it or mark it Failed.
                result.ErrorMessage = $"Exception: {ex.Message}";
                return result;
            }
        }

        /// <summary>
        /// Load a monster mesh using Armor.ini lookup.
        /// For display-class NPCs (1–999):
        ///   1. Try Armor.ini with key = lookface × 1000000 (fast path)
        ///   2. Fall back to the derived key lookface × 1000000 as mesh ID
        /// No broad directory scanning.
        /// </summary>
        private NpcBackgroundLoadResult LoadMonsterMeshOnBackgroundThread(
            int meshId, ModelConfigManager configManager, string modelBasePath, string textureBasePath,
            TextureLoader textureLoader, NpcBackgroundLoadResult result)
        {
            LogFile.Write($"[NPC-ASYNC] Trying monster mesh fallback for lookface {meshId}");

            int resolvedMeshId = 0;
            int resolvedTextureId = 0;

            // meshId is the lookface here, and the Armor.ini key is lookface × 1000000. For
            // example, 12 gives 12000000. Lookfaces below 1000 stay far below int overflow.
            int armorKey = meshId * 1000000;
            var armorEquip = configManager.ArmorConfig?.GetEquipment(armorKey);
            if (armorEquip != null && armorEquip.Parts.Count > 0)
            {
                resolvedMeshId = armorEquip.Parts[0].MeshId;
                resolvedTextureId = armorEquip.Parts[0].TextureId;
                LogFile.Write($"[NPC-ASYNC] Monster {meshId} -> Armor.ini resolved mesh={resolvedMeshId}, texture={resolvedTextureId}");
            }

            // A zero mesh ID, from no Armor entry or an entry that maps to 0, falls back to the
            // derived key itself.
            if (resolvedMeshId == 0)
            {
                // Try armorKey as mesh directly (for paths
                // like 001/001009901.mox where the directory encodes the equipment id).
                resolvedMeshId = armorKey;
                LogFile.Write($"[NPC-ASYNC] Monster {meshId} -> using derived key {resolvedMeshId}");
            }

            result.MeshId = resolvedMeshId;
            result.TextureId = resolvedTextureId;

            var meshPath = ResolveMeshPath(resolvedMeshId, configManager, modelBasePath);
            if (meshPath != null)
            {
                var modelLoader = new DirectC3Loader();
                if (meshPath.StartsWith("Models/") && GameContentManager.IsInitialized)
                {
                    var bytes = GameContentManager.ReadFile(meshPath);
                    if (bytes != null)
                    {
                        var (parsedMesh, parsedAnim) = modelLoader.LoadFromBytes(bytes, meshPath);
                        result.ParsedMesh = parsedMesh;
                        result.ParsedAnimation = parsedAnim;
                    }
                }
                else if (ContentFile.Exists(meshPath))
                {
                    var (parsedMesh, parsedAnim) = modelLoader.LoadFromFile(meshPath);
                    result.ParsedMesh = parsedMesh;
                    result.ParsedAnimation = parsedAnim;
                }
            }

            // Without an Armor.ini texture ID, no texture is resolved. Finalization then leaves
            // the texture null, because its ID fallback also requires an ID above zero.
            if (resolvedTextureId > 0)
            {
                string texturePath = ResolveTexturePath(resolvedTextureId, configManager, textureBasePath);
                if (texturePath != null)
                {
                    result.TexturePath = texturePath;
                    // Texture is prepared on the CPU here; the real upload happens on the main thread.
                    if (textureLoader != null)
                    {
                        try
                        {
                            result.PreparedTexture = textureLoader.PrepareTextureCpuOnly(texturePath);
                        }
                        catch (Exception texEx)
                        {
                            LogFile.Write($"[NPC-ASYNC] Monster texture pre-read failed for {texturePath}: {texEx.Message}");
                        }
                    }
                }
            }

            result.Success = result.ParsedMesh != null;
            if (!result.Success)
            {
                result.ErrorMessage = $"Failed to load monster mesh {meshId} (resolved to {resolvedMeshId})";
            }
            return result;
        }

        /// <summary>
        /// Resolve model file path from MeshPath mapping
        /// </summary>
        private string ResolveMeshPath(int meshId, ModelConfigManager configManager, string modelBasePath)
        {
            // MeshPath.ini maps "character/001/001009901.mox" -> Models/character/001/001009901.mox
            // Also supports bare .c3 extension with MeshPath.ini entries (e.g. "npc/50010.c3")
            if (configManager.ObjConfig.MeshPaths.TryGetValue(meshId, out string meshRelPath))
            {
                // Some INI entries use "c3" as prefix - remove it
                if (meshRelPath.StartsWith("c3/", StringComparison.OrdinalIgnoreCase) ||
                    meshRelPath.StartsWith("c3\\", StringComparison.OrdinalIgnoreCase))
                    meshRelPath = meshRelPath.Substring(3);

                // Embedded content is checked before loose files, so an embedded copy takes
                // priority over a file on disk with the same path.
                if (GameContentManager.IsInitialized)
                {
                    // Backslashes from INI entries are turned into forward slashes, because
                    // embedded paths use forward slashes.
                    var embeddedCandidate = $"Models/{meshRelPath}".Replace('\\', '/');
                    if (GameContentManager.FileExists(embeddedCandidate))
                        return embeddedCandidate;
                    // Try with .c3 extension appended (path may be extension-less)
                    var c3Candidate = Path.ChangeExtension(embeddedCandidate, ".c3").Replace('\\', '/');
                    if (GameContentManager.FileExists(c3Candidate))
                        return c3Candidate;
                }

                string fullPath = Path.Combine(modelBasePath, meshRelPath);
                if (ContentFile.Exists(fullPath))
                    return fullPath;

                // Also try with .c3 extension appended (path may be extension-less)
                var c3Path = Path.ChangeExtension(fullPath, ".c3");
                if (ContentFile.Exists(c3Path))
                    return c3Path;
            }

            // Fallback: try direct NPC directory paths (e.g. npc/50010.c3)
            var candidates = new[]
            {
                $"npc/{meshId:D9}.c3",
                $"npc/{meshId}.c3",
                $"mesh/{meshId:D9}.c3",
                $"mesh/{meshId}.c3",
            };
            // The candidates are tried in order: npc before mesh, and the zero-padded nine-digit
            // name before the plain one. For example, 50010 tries npc/000050010.c3 first.
            foreach (var c in candidates)
            {
                if (GameContentManager.IsInitialized)
                {
                    var embeddedCandidate = ($"Models/{c}").Replace('\\', '/');
                    if (GameContentManager.FileExists(embeddedCandidate))
                        return embeddedCandidate;
                }
                var p = Path.Combine(modelBasePath, c);
                if (ContentFile.Exists(p))
                    return p;
            }

            // null means no mesh was found. Callers then leave ParsedMesh null and report failure.
            return null;
        }

        /// <summary>
        /// Resolve texture path from texture_list mapping
        /// </summary>
        private string ResolveTexturePath(int textureId, ModelConfigManager configManager, string textureBasePath)
        {
            // First try texture_list.ini mapping (relative paths without "texture/" prefix)
            if (configManager.TextureConfig.TexturePaths.TryGetValue(textureId, out string texRel))
            {
                // Some entries use "c3/" prefix for subfolder refs - remove it
                if (texRel.StartsWith("c3/", StringComparison.OrdinalIgnoreCase) ||
                    texRel.StartsWith("c3\\", StringComparison.OrdinalIgnoreCase))
                    texRel = texRel.Substring(3);

                if (GameContentManager.IsInitialized)
                {
                    var embeddedCandidate = ($"Models/{texRel}").Replace('\\', '/');
                    if (GameContentManager.FileExists(embeddedCandidate))
                        return embeddedCandidate;
                }

                string texPath = Path.Combine(textureBasePath, texRel);
                if (ContentFile.Exists(texPath))
                    return texPath;
            }

            // Fallback: try direct matching
            var candidates = new[]
            {
                $"texture/{textureId}.dds",
                $"texture/{textureId:D9}.dds",
                $"{textureId}.dds"
            };
            // Order matters. texture/{id}.dds comes first, then the nine-digit padded name, then a
            // bare name at the texture root.
            foreach (var c in candidates)
            {
                if (GameContentManager.IsInitialized)
                {
                    var embeddedCandidate = ($"Models/{c}").Replace('\\', '/');
                    if (GameContentManager.FileExists(embeddedCandidate))
                        return embeddedCandidate;
                }
                var p = Path.Combine(textureBasePath, c);
                if (ContentFile.Exists(p))
                    return p;
            }

            return null;
        }

        /// <summary>
        /// Work 2: Create GPU resources from background-thread parse results.
        /// Runs on the main thread (required for MonoGame DirectX).
        /// </summary>
        private void FinalizeNpcModel(
            NpcBackgroundLoadResult result,
            NpcModelData data)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Modern GLB path: upload mesh to GPU and retain skeleton from GLB.
                if (result.ModernModelPath != null)
                {
                    var gpuSw = Stopwatch.StartNew();
                    if (result.ParsedModernModel != null)
                    {
                        _resourceManager.GltfLoader.FinalizeGpuResources(result.ParsedModernModel);
                        data.Model = result.ParsedModernModel;
                        // The texture is the first mesh texture found. If none is found, the first
                        // one among the LOD meshes is used. It may stay null.
                        data.Texture = data.Model.Meshes.FirstOrDefault(m => m.Texture != null)?.Texture;
                        if (data.Texture == null)
                        {
                            foreach (var lod in data.Model.LodMeshes.Values)
                            {
                                data.Texture = lod.FirstOrDefault(m => m.Texture != null)?.Texture;
                                if (data.Texture != null) break;
                            }
                        }
                        // Private Qualarex models are not put into the shared NPC cache. They are
                        // published only through TryRegisterLiveQualarexModel once every step has
                        // passed.
                        if (!result.OwnsPrivateModernModel)
                            _resourceManager.RegisterNpcModelCache(result.LookfaceId, data.Model);
                    }
                    else
                    {
                        // With no parsed model, the model is loaded again synchronously on the
                        // main thread. LOD GPU upload is deferred.
                        var (modernNpcModel, npcTexture) = _resourceManager.LoadNpcModel(result.LookfaceId);
                        data.Model = modernNpcModel;
                        data.Texture = npcTexture;
                    }
                    long gpuMs = gpuSw.ElapsedMilliseconds;

                    if (data.Model == null)
                    {
                        data.LoadState = NpcLoadState.Failed;
                        LogFile.Write($"[NPC-PERF] Lookface {result.LookfaceId}: FAILED (model null after gpu={gpuMs}ms)");
                        return;
                    }

                    long animSw2 = sw.ElapsedMilliseconds;
                    LoadNpcAnimationData(result.LookfaceId, data, data.Model, result.PreparedMotions);
                    long animMs = sw.ElapsedMilliseconds - animSw2;

                    // Registration comes after the animation data loads, so any failure before
                    // this point leaves the shared Qualarex cache untouched.
                    if (result.OwnsPrivateModernModel)
                    {
                        // All fallible asset work completed above. Registering the shared cache
                        // last means a bad new asset cannot replace a working process-wide one.
                        if (!_resourceManager.TryRegisterLiveQualarexModel(data.Model, out var existingModel))
                        {
                            throw new InvalidOperationException("A different Qualarex asset already owns the resource cache; replacement was refused.");
                        }
                        // Once registered, the model belongs to the resource manager. Clearing
                        // ownership keeps the catch below from discarding a published model.
                        result.OwnsPrivateModernModel = false;
                        data.IsLiveQualarex = true;
                    }

                    // When LODs still need GPU work, the model is queued for Phase 2 of
                    // FinalizeCompletedLoads.
                    if (result.ParsedModernModel != null && data.Model.NeedsGpuFinalization)
                        _pendingLodFinalization.Enqueue(data.Model);

                    data.LoadState = NpcLoadState.Ready;

                    int meshCount = data.Model.Meshes.Count;
                    int triCount = data.Model.Meshes.Sum(m => m.PrimitiveCount);
                    bool skeleton = data.Model.HasSkeleton;
                    int lodCount = data.Model.LodMeshes.Count;
                    LogFile.Write($"[NPC-PERF] Lookface {result.LookfaceId}: MODERN gpu={gpuMs}ms anim={animMs}ms total={sw.ElapsedMilliseconds}ms | meshes={meshCount} tris={triCount} skeleton={skeleton} lods={lodCount}");

                    long shadowSw = sw.ElapsedMilliseconds;
                    // The shadow buffer is built after the animation data loads, because it is
                    // skipped when an animator exists.
                    BuildCachedShadowVertexBuffer(data);
                    long shadowMs = sw.ElapsedMilliseconds - shadowSw;
                    if (shadowMs > 1)
                    {
                        LogFile.Write($"[NPC-PERF] Lookface {result.LookfaceId}: shadow={shadowMs}ms");
                    }
                }
                else
                {
                    // Legacy C3/M3 path: create GPU resources from background-parsed data
                    long meshSw = sw.ElapsedMilliseconds;

                    if (result.ParsedMesh != null)
                    {
                        data.Model = CreateModelFromParsedMesh(result.ParsedMesh, result.ParsedAnimation);
                    }
                    long meshMs = sw.ElapsedMilliseconds - meshSw;

                    // Create texture on main thread
                    long texSw = sw.ElapsedMilliseconds;
                    // The CPU-prepared texture is preferred. A load by ID on the main thread is
                    // the slower fallback.
                    if (result.PreparedTexture != null)
                    {
                        // Use the background-prepared texture data for MonoGame construction only.
                        data.Texture = _resourceManager.TextureLoader.FinalizeTexture(result.PreparedTexture);
                    }
                    else if (result.TextureId > 0)
                    {
                        data.Texture = _resourceManager.LoadTextureById(result.TextureId);
                    }
                    long texMs = sw.ElapsedMilliseconds - texSw;

                    // An empty mesh, or one with no indices, makes CreateModelFromParsedMesh
                    // return null, so the load fails even if a texture was created.
                    if (data.Model == null)
                    {
                        data.LoadState = NpcLoadState.Failed;
                        LogFile.Write($"[NPC-PERF] Lookface {result.LookfaceId}: FAILED legacy (gpu={meshMs}ms tex={texMs}ms)");
                        return;
                    }

                    long animSw2 = sw.ElapsedMilliseconds;
                    LoadNpcAnimationData(result.LookfaceId, data, data.Model, result.PreparedMotions);
                    long animMs = sw.ElapsedMilliseconds - animSw2;

                    data.LoadState = NpcLoadState.Ready;

                    int meshCount = data.Model.Meshes.Count;
                    int triCount = data.Model.Meshes.Sum(m => m.PrimitiveCount);
                    LogFile.Write($"[NPC-PERF] Lookface {result.LookfaceId}: LEGACY | gpu={meshMs}ms tex={texMs}ms anim={animMs}ms total={sw.ElapsedMilliseconds}ms | meshes={meshCount} tris={triCount}");

                    long shadowSw = sw.ElapsedMilliseconds;
                    BuildCachedShadowVertexBuffer(data);
                    long shadowMs = sw.ElapsedMilliseconds - shadowSw;
                    if (shadowMs > 1)
                    {
                        LogFile.Write($"[NPC-PERF] Lookface {result.LookfaceId}: shadow={shadowMs}ms");
                    }
                }

                // Qualarex is deliberately excluded from all silhouette/fallback/preload systems.
                if (UsesLiveQualarexAsset(result.LookfaceId)) return;

                // Deferred silhouette: the texture is created later on the main thread.
                if (!_npcSilhouetteCache.ContainsKey(result.LookfaceId))
                    _pendingSilhouetteQueue.Enqueue(result.LookfaceId);

                // Preload all directional billboard frames so first appearance doesn't hitch.
                // Skipped while the Modern model still has LODs queued for GPU finalization;
                // the LOD completion in FinalizeCompletedLoads() queues them once the pool is populated.
                if (data.Model != null && data.Model.SourceFormat == ModelSourceFormat.Modern && !data.Model.NeedsGpuFinalization)
                    QueueAllBillboardDirections(result.LookfaceId);
            }
            catch (Exception ex)
            {
                LogFile.Write($"[NPC-ASYNC] GPU finalization failed for lookface {result.LookfaceId}: {ex.Message}");
                // Only a model the result still owns is discarded. After successful registration
                // ownership is false, so data.Model stays.
                if (result.OwnsPrivateModernModel)
                {
                    // `result` may hold a disposable private parse tree. It is discarded
                    // without publishing or disposing the possibly shared `data.Model`.
                    DiscardPrivateNpcResult(result);
                    data.Model = null;
                    data.Texture = null;
                }
                // Failures from any step, including refused Qualarex registration, end in Failed and
                // are not retried here.
                data.LoadState = NpcLoadState.Failed;
            }
        }

        /// <summary>Build a static shadow vertex buffer from the model's bind pose.</summary>
        private void BuildCachedShadowVertexBuffer(NpcModelData data)
        {
            // Skip for animated models (shadow will be built per-frame on main thread)
            if (data.Animator != null || data.Model == null) return;

            // With model swap, the shadow comes from the idle pose model instead of the base
            // model.
            var model = (data.UseModelSwap && data.IdlePoseModel != null) ? data.IdlePoseModel : data.Model;

            int totalVertices = 0;
            foreach (var lm in model.Meshes)
            {
                // Meshes with no source vertices or no primitives add nothing. The same filter is
                // used in both passes, so the array size matches what is written.
                if (lm.SourceVertices != null && lm.SourceVertices.Length > 0 && lm.PrimitiveCount > 0)
                    totalVertices += lm.SourceVertices.Length;
            }
            // A model with no usable vertices gets no shadow buffer, and ShadowVertexBuffer keeps
            // its earlier value.
            if (totalVertices == 0) return;

            var shadowVertices = new VertexPositionNormalTexture[totalVertices];
            int idx = 0;
            foreach (var lm in model.Meshes)
            {
                if (lm.SourceVertices == null || lm.SourceVertices.Length == 0 || lm.PrimitiveCount == 0)
                    continue;
                var transform = lm.InitialMatrix;
                for (int i = 0; i < lm.SourceVertices.Length; i++)
                {
                    var sv = lm.SourceVertices[i];
                    // Vertices are baked with each mesh's InitialMatrix, so the static shadow
                    // matches the bind pose placement. The normal and texture coordinates are
                    // placeholders.
                    var pos = Vector3.Transform(sv.Position, transform);
                    shadowVertices[idx + i] = new VertexPositionNormalTexture(pos, Vector3.Up, Vector2.Zero);
                }
                idx += lm.SourceVertices.Length;
            }

            data.ShadowVertexBuffer = new VertexBuffer(_graphicsDevice,
                typeof(VertexPositionNormalTexture), totalVertices, BufferUsage.WriteOnly);
            data.ShadowVertexBuffer.SetData(shadowVertices);
        }

        /// <summary>
        /// Create a LoadedModel from DirectC3Loader output.
        /// </summary>
        private LoadedModel CreateModelFromParsedMesh(
            DirectC3Loader.LoadedMesh parsedMesh,
            DirectC3Loader.LoadedAnimation parsedAnimation)
        {
            // A mesh with no vertices produces no model, and the caller marks the load Failed.
            if (parsedMesh.Vertices.Count == 0) return null;

            var model = new LoadedModel
            {
                Name = parsedMesh.Name,
                SourcePath = parsedMesh.Name
            };

            // Convert vertices to GPU format
            var xnaVertices = new VertexPositionNormalTextureSkinned[parsedMesh.Vertices.Count];
            // The bounds start inverted, so the first vertex sets them. Every model that gets past
            // the check above has at least one vertex.
            Vector3 boundsMin = new Vector3(float.MaxValue);
            Vector3 boundsMax = new Vector3(float.MinValue);

            for (int i = 0; i < parsedMesh.Vertices.Count; i++)
            {
                var v = parsedMesh.Vertices[i];
                var position = new Vector3(v.Position0.X, v.Position0.Y, v.Position0.Z);
                var normal = Vector3.Up; // C3 models don't have per-vertex normals in our format

                // Joint indices use the low byte only
                int joint0 = (int)(v.BoneIndex0 & 0xff);
                int joint1 = (int)(v.BoneIndex1 & 0xff);
                float w0 = v.BoneWeight0;
                float w1 = v.BoneWeight1;
                float totalW = w0 + w1;
                // The two weights are normalised to sum to 1. For example, 3 and 1 become 0.75 and
                // 0.25. When both are zero, the vertex binds fully to joint0.
                if (totalW > 0)
                {
                    w0 /= totalW;
                    w1 /= totalW;
                }
                else
                {
                    w0 = 1f;
                    w1 = 0f;
                }

                xnaVertices[i] = new VertexPositionNormalTextureSkinned(
                    position,
                    normal,
                    new Vector2(v.U, v.V),
                    joint0,
                    joint1,
                    w0,
                    w1);

                boundsMin = Vector3.Min(boundsMin, position);
                boundsMax = Vector3.Max(boundsMax, position);
            }

            // Combine indices
            var allIndices = new List<ushort>();
            // Opaque indices come before alpha indices in the single buffer. PrimitiveCount treats
            // the combined list as one triangle list.
            allIndices.AddRange(parsedMesh.NormalIndices);
            allIndices.AddRange(parsedMesh.AlphaIndices);

            if (allIndices.Count == 0) return null;

            // Create GPU buffers
            var vertexBuffer = new VertexBuffer(_graphicsDevice, VertexPositionNormalTextureSkinned.VertexDeclaration,
                xnaVertices.Length, BufferUsage.WriteOnly);
            vertexBuffer.SetData(xnaVertices);

            // The index buffer is 16-bit, so vertex indices are limited to 65535 and larger meshes
            // would not be addressable.
            var indexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits,
                allIndices.Count, BufferUsage.WriteOnly);
            var indexArray = allIndices.ToArray();
            indexBuffer.SetData(indexArray);

            // Convert System.Numerics matrices to XNA
            var initialMatrix = ConvertMatrix(parsedMesh.InitialMatrix);
            var boneBindMatrices = new List<Matrix>();
            foreach (var boneMatrix in parsedMesh.BoneBaseMatrices)
            {
                boneBindMatrices.Add(ConvertMatrix(boneMatrix));
            }

            var resourceMesh = new LoadedMesh
            {
                Name = parsedMesh.Name,
                VertexBuffer = vertexBuffer,
                IndexBuffer = indexBuffer,
                PrimitiveCount = allIndices.Count / 3,
                BoundsMin = boundsMin,
                BoundsMax = boundsMax,
                SourceVertices = xnaVertices,
                SourceIndices = Array.ConvertAll(indexArray, i => (int)i),
                InitialMatrix = initialMatrix,
                BoneBaseMatrices = boneBindMatrices,
                BoneParentIndices = new List<int>(parsedMesh.BoneParentIndices)
            };

            model.Meshes.Add(resourceMesh);

            // Extract animation
            if (parsedAnimation != null && parsedAnimation.Keyframes.Count > 0)
            {
                var animation = CreateAnimationFromParsed(parsedAnimation);
                if (animation != null)
                {
                    model.Animations.Add(animation);
                    model.Skeleton = CreateSkeletonFromAnimation(parsedAnimation);
                }
            }

            return model;
        }
    }
}
