using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.C3;
using RenraDex.Core.Content;
using RenraDex.Game.Content;
using System.Collections.Concurrent;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Manages loading, caching, and unloading of 3D models and textures.
/// Provides a unified interface for accessing models by ID or path.
/// </summary>
public class ModelResourceManager : IDisposable
{
    /// <summary>
    /// Captured at construction, so whichever thread builds the manager is the only thread allowed
    /// to adopt a prepared catalog in Initialize.
    /// </summary>
    private readonly int _catalogOwnerThread = Environment.CurrentManagedThreadId;
    private readonly Dictionary<int, LoadedModel> _preparedCharacterModels = new();
    private CharacterMeshPreparationQueue? _characterMeshPreparation;
    private bool _characterMeshShutdown;
    private CharacterTexturePreparationQueue<PreparedTextureData>? _characterTextures;
    private Dictionary<int, string>? _characterTexturePaths;
    private bool _characterTextureShutdown;
    private readonly HashSet<string> _missingCharacterTexturePaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Prepares all mutable catalog inputs away from the active game objects and commits
    /// the result on the owning thread. Load failures propagate before Initialize is reached.
    /// </summary>
    internal static ModelCatalogPreparation BeginCatalogPreparation(
        string configPath, string modelPath, string texturePath, string contentRoot)
    {
        return ModelCatalogPreparation.Begin(configPath, modelPath, texturePath, contentRoot);
    }

    internal void Initialize(PreparedModelCatalog prepared)
    {
        // _characterMeshShutdown is set only by Dispose, so this rejects re-adopting a catalog
        // after disposal. Initialize later clears the flag, so it must be checked before that.
        ObjectDisposedException.ThrowIf(_characterMeshShutdown, this);
        if (Environment.CurrentManagedThreadId != _catalogOwnerThread)
            throw new InvalidOperationException("Model catalogs must be adopted on the resource manager's owning thread.");
        // The prepared catalog is claimed before any field is replaced, so a catalog that cannot
        // be claimed leaves the current state untouched.
        prepared.Claim();
        _modelBasePath = prepared.ModelPath;
        _textureBasePath = prepared.TexturePath;
        _contentBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content");
        _configManager = prepared.Config;
        _textureIdToPath = prepared.TexturePaths;
        _meshIdToPath = prepared.MeshPaths;
        // The reverse mesh-to-texture map was built from the previous config, so it is dropped and
        // rebuilt lazily on the next FindTextureIdForMesh.
        _meshToTextureIdMap = null;
        // The old queue is disposed and finalized models are forgotten before the new queue is
        // created, so results from the previous catalog cannot be adopted.
        ResetCharacterMeshDiscovery();
        _characterMeshShutdown = false;
        _characterMeshPreparation = CreateCharacterMeshPreparation();
        InitializeCharacterTextureDiscovery();
        InitializeLegacyAnimations();
        InitializeLegacyHair();
        InitializeNpcMotions();
    }

    /// <summary>
    /// Creates the background queue that prepares legacy character models off the main thread.
    /// Everything the worker reads is copied into locals first, so later field changes do not reach
    /// running jobs.
    /// </summary>
    private CharacterMeshPreparationQueue CreateCharacterMeshPreparation()
    {
        // A snapshot protects both background path reads and the foreground map refresh
        // from a concurrent dictionary replacement or mutation.
        var meshPaths = new Dictionary<int, string>(_meshIdToPath);
        var config = _configManager;
        var contentRoot = _contentBasePath;
        var modelRoot = _modelBasePath;
        var loader = _c3ModelLoader;
        Func<int, int?> armorMeshId = id =>
        {
            // Monster equipment ids are the mesh id times one million. For example, mesh 4 looks
            // up armor entry 4000000, and its first part's mesh is used.
            var equipment = config?.ArmorConfig.GetEquipment(id * 1000000);
            return equipment is { Parts.Count: > 0 }
                ? equipment.Parts[0].MeshId
                : null;
        };
        return new CharacterMeshPreparationQueue(meshId =>
        {
            // Modern GLB wins, matching the synchronous loader. The foreground
            // path then finds the already cached model without blocking.
            foreach (var kind in new[] { "monsters", "npcs", "player" })
            {
                if (ContentFile.Exists(Path.Combine(
                        contentRoot, "models", "modern", "characters", kind, meshId.ToString(), "model.glb")))
                {
                    // A null result here means "not prepared in the background". The synchronous
                    // LoadModelById then takes the GLB path.
                    return null;
                }
            }

            var preparation = new LegacyCharacterModelPreparation(contentRoot, modelRoot, loader);
            var primary = LegacyCharacterModelSelection.Select(
                meshId,
                meshPaths,
                armorMeshId,
                preparation.Direct,
                preparation.Mapped,
                id => ResolveAlternativeMeshPath(id, modelRoot));

            // Resolve the monster's idle separately so it is prepared together
            // with the primary model.
            if (primary != null && meshId > 0 && meshId < 1000)
            {
                string? monsterMeshPath = null;
                var armorMesh = armorMeshId(meshId);
                if (armorMesh.HasValue)
                    meshPaths.TryGetValue(armorMesh.Value, out monsterMeshPath);
                // The lookup order is the armor mesh, then the raw equipment id, then the plain
                // mesh id. This matches GetResolvedMeshPath.
                if (monsterMeshPath == null)
                    meshPaths.TryGetValue(meshId * 1000000, out monsterMeshPath);
                if (monsterMeshPath == null)
                    meshPaths.TryGetValue(meshId, out monsterMeshPath);
                string monsterFolder = ExtractMonsterFolderFromPath(monsterMeshPath) ?? meshId.ToString();
                var initialIdle = preparation.Mapped($"monster/{monsterFolder}/100.c3");
                // When the primary already is the 100.c3 idle, linking it to itself is skipped, so
                // it is not finalized twice.
                if (!ReferenceEquals(primary, initialIdle))
                    primary.InitialIdle = initialIdle;
            }
            return primary;
        });
    }

    private void ResetCharacterMeshDiscovery()
    {
        _characterMeshPreparation?.Dispose();
        _characterMeshPreparation = null;
        _preparedCharacterModels.Clear();
    }

    private void DisposeCharacterMeshDiscovery()
    {
        ResetCharacterMeshDiscovery();
        _characterMeshShutdown = true;
    }

    private LoadedModel? GetDiscoveredCachedModel(int meshId)
    {
        return _preparedCharacterModels.GetValueOrDefault(meshId);
    }

    /// <summary>
    /// Returns whether the mesh is already finalized or the task still belongs
    /// to the current preparation queue.
    /// </summary>
    internal bool IsCurrentCharacterModelTask(int meshId, Task<PreparedModelData?> task)
    {
        // A task counts as current if its mesh is already finalized, so callers holding an older
        // task still pick up the finished model.
        return _preparedCharacterModels.ContainsKey(meshId) ||
               _characterMeshPreparation?.OwnsTask(meshId, task) == true;
    }

    private LoadedModel? FinalizeCharacterModel(int meshId, PreparedCharacterModelData prepared)
    {
        // Finalization happens at most once per mesh. Later callers get the cached model even with
        // a stale payload.
        if (_preparedCharacterModels.TryGetValue(meshId, out var cached)) return cached;
        // Prepared data from a superseded or disposed queue is ignored and yields null, not a
        // model.
        if (_characterMeshPreparation?.Owns(meshId, prepared) != true) return null;

        var model = FinalizeRelatedModel(prepared);
        // The idle is registered in the model cache under its own keys. Its return value is not
        // needed here.
        if (prepared.InitialIdle != null) FinalizeRelatedModel(prepared.InitialIdle);
        // Failed uploads are not recorded, so a later request can prepare the mesh again.
        if (model != null) _preparedCharacterModels[meshId] = model;
        // The prepared payload is released only after its upload has been attempted.
        _characterMeshPreparation!.ReleasePrepared(meshId);
        return model;
    }

    private void InitializeCharacterTextureDiscovery()
    {
        ResetCharacterTextureDiscovery();
        _characterTextureShutdown = false;
        // The worker resolves ids against this copy, not the live map, which keeps ids and paths
        // from one catalog.
        _characterTexturePaths = new Dictionary<int, string>(_textureIdToPath);
        var textureRoot = _textureBasePath;
        var contentRoot = _contentBasePath;
        var loader = _textureLoader;
        _characterTextures = new CharacterTexturePreparationQueue<PreparedTextureData>((path, token) =>
            CharacterTexturePaths.PrepareFirst(
                CharacterTexturePaths.Candidates(path, textureRoot, contentRoot),
                ReadEffectAsset,
                loader.PrepareEffectTexture,
                token),
            16);
    }

    private void ResetCharacterTextureDiscovery()
    {
        _characterTextures?.Dispose();
        _characterTextures = null;
        _characterTexturePaths = null;
        // Missing-path knowledge belongs to the old catalog and roots, so it is cleared along with
        // the queue.
        _missingCharacterTexturePaths.Clear();
    }

    private void DisposeCharacterTextureDiscovery()
    {
        ResetCharacterTextureDiscovery();
        _characterTextureShutdown = true;
    }

    private bool IsKnownMissingCharacterTexture(string path)
        => _missingCharacterTexturePaths.Contains(path);

    public Task<PreparedTextureData?>? LoadCharacterTextureByIdAsync(
        int textureId, Task<PreparedTextureData?>? previousTask = null)
    {
        // Null, as opposed to a completed task, tells callers the manager is shut down and they
        // should stop polling.
        if (_characterTextureShutdown) return null;
        // The queue is recreated lazily after ClearCache, which resets it without shutting it
        // down.
        if (_characterTextures == null) InitializeCharacterTextureDiscovery();
        return _characterTexturePaths!.TryGetValue(textureId, out var path)
            ? LoadCharacterTextureByPathAsync(path, previousTask)
            : Task.FromResult<PreparedTextureData?>(null);
    }

    /// <summary>
    /// Unlike effect textures, a character texture's identifier is only valid within
    /// one model's palette, so mesh preparation supplies the resolved path directly.
    /// </summary>
    internal Task<PreparedTextureData?>? LoadCharacterTextureByPathAsync(
        string path, Task<PreparedTextureData?>? previousTask = null)
    {
        if (_characterTextureShutdown)
            return null;
        if (_characterTextures == null)
            InitializeCharacterTextureDiscovery();
        // An already uploaded or known-missing path needs no preparation. The caller picks up the
        // result through TryFinalizeCharacterTexturePath.
        if (_textureCache.ContainsKey(path) ||
            _missingCharacterTexturePaths.Contains(path))
        {
            return Task.FromResult<PreparedTextureData?>(null);
        }
        // A finished task is handed back only while the queue still considers it current for this
        // path. Otherwise a fresh request is made.
        if (previousTask?.IsCompletedSuccessfully == true &&
            _characterTextures!.IsCurrent(path, previousTask))
        {
            return previousTask;
        }
        return _characterTextures!.Request(path);
    }

    public bool TryFinalizeCharacterTexture(
        int textureId, Task<PreparedTextureData?> task, out Texture2D? texture)
    {
        texture = null;
        if (_characterTextureShutdown || _characterTexturePaths == null) return false;
        if (!_characterTexturePaths.TryGetValue(textureId, out var path))
        {
            // An id outside the catalog is finalized as the missing texture, so callers stop
            // retrying it.
            texture = _missingTexture;
            return true;
        }
        return TryFinalizeCharacterTexturePath(path, task, out texture);
    }

    /// <summary>
    /// Uploads a result through its exact task. Failed and stale results retain their
    /// claim, while Release promotes a delayed candidate with its own fresh task.
    /// </summary>
    internal bool TryFinalizeCharacterTexturePath(
        string path, Task<PreparedTextureData?> task, out Texture2D? texture)
    {
        texture = null;
        if (_characterTextureShutdown || _characterTextures == null)
            return false;
        // The cache is checked before task ownership, so a stale task still receives the texture
        // another task uploaded.
        if (_textureCache.TryGetValue(path, out texture))
            return true;
        if (_missingCharacterTexturePaths.Contains(path))
        {
            texture = _missingTexture;
            return true;
        }
        // Only the task the queue currently allows may publish. Anything else returns false and
        // keeps waiting.
        if (!_characterTextures.CanFinalize(path, task))
            return false;

        var prepared = task.Result;
        if (prepared == null)
        {
            // A null preparation is recorded as permanently missing until the next catalog reset.
            _missingCharacterTexturePaths.Add(path);
            texture = _missingTexture;
        }
        else if (!TextureUploadGuard.TryCreate(() => _textureLoader.FinalizeTexture(prepared), out texture))
        {
            // A failed GPU upload keeps the path claimed and schedules a retry. Release is skipped
            // so the task is not dropped.
            _characterTextures.DelayRetry(path, task);
            return false;
        }
        else
        {
            _textureCache[path] = texture!;
        }
        // Release runs only after the result has been published to the cache or the missing set.
        _characterTextures.Release(path, task);
        return true;
    }
    
    /// <summary>Gets the last error message</summary>
    public string? LastError { get; private set; }
    
    /// <summary>Gets the configuration manager</summary>
    public ModelConfigManager? ConfigManager => _configManager;
    
    /// <summary>Gets all mesh ID to path mappings (for testing/debugging)</summary>
    public IReadOnlyDictionary<int, string> AllMeshIdPaths => _meshIdToPath;
    
    /// <summary>
    /// Loads a model directly by its 3dobj.ini path (ignoring other config mappings).
    /// Used for effects and other objects that have inline paths.
    /// </summary>
    /// <param name="meshId">The mesh ID whose configured path is loaded.</param>
    /// <returns>The loaded model, or null on failure.</returns>
    public LoadedModel? LoadModelByMeshPath(int meshId)
    {
        if (!_meshIdToPath.TryGetValue(meshId, out var relativePath))
            return null;
        
        return LoadModel(relativePath);
    }
    
    private Dictionary<int, int>? _meshToTextureIdMap;
    
    /// <summary>
    /// Finds a texture ID for a given mesh ID by scanning all equipment and effect definitions.
    /// This is useful for effect bodies loaded from 3dobj.ini that need a texture from 3DArmor.ini.
    /// </summary>
    public int FindTextureIdForMesh(int meshId)
    {
        if (_configManager == null)
            return -1;
        
        // Build the reverse map lazily on first call
        if (_meshToTextureIdMap == null)
        {
            // The first mapping wins for each mesh. SimpleObj entries take precedence over
            // effects, effects over armor, and armor over weapons. Changing the scan order changes
            // which texture a shared mesh gets.
            _meshToTextureIdMap = new Dictionary<int, int>();
            // Search SimpleObj
            foreach (var simpleObj in _configManager.SimpleObjConfig.Objects.Values)
            {
                foreach (var part in simpleObj.Parts)
                {
                    // Zero and negative ids count as unset and are skipped.
                    if (part.MeshId > 0 && part.TextureId > 0)
                        _meshToTextureIdMap.TryAdd(part.MeshId, part.TextureId);
                }
            }
            // Search Effect definitions
            foreach (var effDef in _configManager.EffectConfig.Effects.Values)
            {
                foreach (var layer in effDef.Layers)
                {
                    if (layer.EffectMeshId > 0 && layer.TextureId > 0)
                        _meshToTextureIdMap.TryAdd(layer.EffectMeshId, layer.TextureId);
                }
            }
            // Search armor
            foreach (var em in _configManager.ArmorConfig.Equipment.Values)
            {
                foreach (var part in em.Parts)
                {
                    if (part.MeshId > 0 && part.TextureId > 0)
                        _meshToTextureIdMap.TryAdd(part.MeshId, part.TextureId);
                }
            }
            // Search weapons
            foreach (var wp in _configManager.WeaponConfig.Equipment.Values)
            {
                foreach (var part in wp.Parts)
                {
                    if (part.MeshId > 0 && part.TextureId > 0)
                        _meshToTextureIdMap.TryAdd(part.MeshId, part.TextureId);
                }
            }
            LogFile.Write($"[ModelResourceManager] Built mesh→texture reverse map: {_meshToTextureIdMap.Count} entries");
        }
        
        // -1 means no texture was found, including when no config is loaded.
        return _meshToTextureIdMap.TryGetValue(meshId, out var texId) ? texId : -1;
    }
    
    /// <summary>Gets the texture loader</summary>
    public TextureLoader TextureLoader => _textureLoader;
    
    /// <summary>Checks if a texture is the missing texture placeholder</summary>
    public bool IsMissingTexture(Texture2D? texture) => 
        texture == null || texture == _missingTexture || texture == _errorTexture;

    // Loaders and device
    private readonly GraphicsDevice _graphicsDevice;
    private readonly McmModelLoader _modelLoader;
    private readonly C3ModelLoader _c3ModelLoader;
    private readonly GltfModelLoader _gltfModelLoader;
    private readonly TextureLoader _textureLoader;
    private ModelConfigManager? _configManager;

    // Fallback textures
    private Texture2D _missingTexture = null!;
    private Texture2D _errorTexture = null!;
    
    // Caches
    private readonly Dictionary<string, LoadedModel> _modelCache = new();
    private readonly Dictionary<string, Texture2D> _textureCache = new();
    
    // Configuration
    private Dictionary<int, string> _textureIdToPath = new();
    private Dictionary<int, string> _meshIdToPath = new();
    
    // Background loading tasks
    private readonly ConcurrentDictionary<string, Task<PreparedModelData?>> _asyncModelLoads = new();
    private readonly ConcurrentDictionary<string, Task<PreparedTextureData?>> _asyncTextureLoads = new();
    
    // Base paths
    private string _modelBasePath = string.Empty;
    private string _textureBasePath = string.Empty;
    private string _contentBasePath = string.Empty; // Content folder in executable directory
    /// <summary>
    /// Keys are held weakly, so opacity results vanish with their texture and need no clearing.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Texture2D, object?> _opaqueTextureCache = new();

    /// <summary>
    /// Background reads larger than 64 MiB are refused rather than buffered whole.
    /// </summary>
    private const long MaxEffectAssetBytes = 64L * 1024 * 1024;
    
    public ModelResourceManager(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
        _modelLoader = new McmModelLoader(graphicsDevice);
        _c3ModelLoader = new C3ModelLoader(graphicsDevice);
        _gltfModelLoader = new GltfModelLoader(graphicsDevice);
        _textureLoader = new TextureLoader(graphicsDevice);
        
        CreateFallbackTextures();
    }
    
    /// <summary>
    /// Initializes the resource manager with configuration files and base paths.
    /// </summary>
    /// <param name="configDir">Directory containing .ini configuration files.</param>
    /// <param name="modelBasePath">Base path for 3D model files.</param>
    /// <param name="textureBasePath">Base path for texture files.</param>
    public void Initialize(string configDir, string modelBasePath, string textureBasePath)
    {
        _modelBasePath = modelBasePath;
        _textureBasePath = textureBasePath;
        _contentBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content");
        
        // Load configuration — try chunks first, then directory
        _configManager = new ModelConfigManager();
        bool configLoaded = false;
        
        if (GameContentManager.IsInitialized)
        {
            LogFile.Write("[ModelResourceManager] Attempting to load configs from GameContentManager...");
            // Try chunks: config/3dObj.ini, config/3DArmor.ini, etc.
            int chunkCount = _configManager.LoadFromStreamProvider((fileName) =>
            {
                string relPath = "config/" + fileName;
                var stream = GameContentManager.OpenFile(relPath);
                if (stream != null)
                {
                    LogFile.Write($"[ModelResourceManager] Found config in chunks: {relPath}");
                    return stream;
                }
                // Also try without config/ prefix
                stream = GameContentManager.OpenFile(fileName);
                if (stream != null)
                {
                    LogFile.Write($"[ModelResourceManager] Found config in chunks: {fileName}");
                    return stream;
                }
                return null;
            });
            // The filesystem is used only when packaged content supplied no config file at all. A
            // partial set from the packages is never mixed with directory files.
            if (chunkCount > 0)
            {
                LogFile.Write($"[ModelResourceManager] Loaded {chunkCount} config files from chunks");
                configLoaded = true;
            }
            else
            {
                LogFile.Write("[ModelResourceManager] No configs loaded from chunks, will try filesystem");
            }
        }
        
        if (!configLoaded && ContentFile.DirectoryExists(configDir))
        {
            LogFile.Write($"[ModelResourceManager] Loading configs from directory: {configDir}");
            _configManager.LoadFromDirectory(configDir);
        }
        
        // Build texture/mesh ID lookup
        foreach (var kvp in _configManager.TextureConfig.TexturePaths)
            _textureIdToPath[kvp.Key] = kvp.Value;
        LogFile.Write($"[ModelResourceManager] Loaded {_textureIdToPath.Count} texture ID mappings");
        
        // Mesh path mappings from 3dobj.ini
        foreach (var kvp in _configManager.ObjConfig.MeshPaths)
            _meshIdToPath[kvp.Key] = kvp.Value;
        LogFile.Write($"[ModelResourceManager] Loaded {_meshIdToPath.Count} mesh ID mappings from 3dobj.ini");
        
        // Also merge mesh paths from 3DEffectObj.ini (effect body meshes like 2043919)
        int effectObjMeshCount = 0;
        foreach (var kvp in _configManager.EffectObjConfig.MeshPaths)
        {
            // 3dobj.ini wins. An effect object entry is used only for mesh ids it does not already
            // define.
            if (!_meshIdToPath.ContainsKey(kvp.Key))
            {
                _meshIdToPath[kvp.Key] = kvp.Value;
                effectObjMeshCount++;
            }
        }
        LogFile.Write($"[ModelResourceManager] Loaded {effectObjMeshCount} effect mesh ID mappings from 3DEffectObj.ini");
        ResetCharacterMeshDiscovery();
        _characterMeshShutdown = false;
        _characterMeshPreparation = CreateCharacterMeshPreparation();
        InitializeCharacterTextureDiscovery();
        InitializeLegacyAnimations();
        InitializeLegacyHair();
        InitializeNpcMotions();
    }
    
    /// <summary>
    /// Loads a 3D model from the specified relative path.
    /// </summary>
    /// <param name="filePath">Path relative to model directory.</param>
    /// <returns>The loaded model, or null if loading failed.</returns>
    public LoadedModel? LoadModel(string filePath)
    {
        // Check cache first
        if (_modelCache.TryGetValue(filePath, out var cached))
            return cached;

        LogFile.Write($"[C3] LoadModel: Requested '{filePath}' (modelBasePath={_modelBasePath})");
        
        // Build path variants to search — primary path first, then alternates
        var pathVariants = new List<string> { filePath };
        
        // If path starts with "c3/" or "c3\", also try without the prefix
        // This handles cases where SubMeshBind paths include the "c3/" prefix
        // but modelBasePath already points to the Models/c3/ directory itself.
        // E.g.: Models/c3/c3/npc/... (wrong) vs Models/c3/npc/... (correct)
        if (filePath.StartsWith("c3/", StringComparison.OrdinalIgnoreCase) || 
            filePath.StartsWith("c3\\", StringComparison.OrdinalIgnoreCase))
        {
            string withoutPrefix = filePath.Substring(3);
            pathVariants.Add(withoutPrefix);
        }
        // If path doesn't start with "c3/", also try with it added
        // This handles SubMeshBind paths like "npc/Barber/handleEast_001.c3" which are
        // relative to the resources root (c3/ folder), not to the Models/ root
        else if (!filePath.StartsWith("c3/", StringComparison.OrdinalIgnoreCase) && 
                 !filePath.StartsWith("c3\\", StringComparison.OrdinalIgnoreCase))
        {
            string withPrefix = "c3/" + filePath;
            pathVariants.Add(withPrefix);
        }
        
        // Check chunks FIRST for all variants
        foreach (var variant in pathVariants)
        {
            // Convert .m2 to .c3
            string c3FilePath = Path.ChangeExtension(variant, ".c3").Replace('\\', '/');

            // Try GameContentManager chunks FIRST
            if (GameContentManager.IsInitialized)
            {
                string chunkPath = $"Models/{c3FilePath}";
                if (GameContentManager.FileExists(chunkPath))
                {
                    LogFile.Write($"[C3] LoadModel: Found .c3 in chunks: {chunkPath}");
                    
                    // The packaged file is loaded by its Models-relative name, without the
                    // "Models/" prefix.
                    var chunkModel = _c3ModelLoader.Load(c3FilePath);
                    if (chunkModel != null)
                    {
                        LogFile.Write($"[C3] LoadModel: SUCCESS - Loaded '{filePath}' from chunks - Meshes={chunkModel.Meshes.Count}, Animations={chunkModel.Animations.Count}");
                        _modelCache[filePath] = chunkModel;
                        return chunkModel;
                    }
                    else
                    {
                        LogFile.Write($"[C3] LoadModel: Failed to parse .c3 from chunks: {_c3ModelLoader.LastError}");
                    }
                }
            }
            
            // Try filesystem (absolute or relative to modelBasePath)
            string fullPath = Path.IsPathRooted(c3FilePath) ? c3FilePath : Path.Combine(_modelBasePath, c3FilePath);
            if (ContentFile.Exists(fullPath))
            {
                LogFile.Write($"[C3] LoadModel: Found .c3 file at '{fullPath}', loading directly");
                var model = _c3ModelLoader.Load(fullPath);
                if (model != null)
                {
                    LogFile.Write($"[C3] LoadModel: SUCCESS - Loaded '{filePath}' as .c3 via '{c3FilePath}' - Meshes={model.Meshes.Count}, Animations={model.Animations.Count}");
                    _modelCache[filePath] = model;
                    return model;
                }
                else
                {
                    LogFile.Write($"[C3] LoadModel: Failed to parse .c3 file: {_c3ModelLoader.LastError}");
                }
            }
        }
        
        // Fallback: try Content directory
        foreach (var variant in pathVariants)
        {
            string c3FilePath = Path.ChangeExtension(variant, ".c3").Replace('\\', '/');
            if (c3FilePath.StartsWith("c3/", StringComparison.OrdinalIgnoreCase))
                c3FilePath = c3FilePath.Substring(3);
            string contentFullPath = Path.Combine(_contentBasePath, c3FilePath);
            if (ContentFile.Exists(contentFullPath))
            {
                LogFile.Write($"[C3] LoadModel: Found .c3 file at Content fallback '{contentFullPath}'");
                var model = _c3ModelLoader.Load(contentFullPath);
                if (model != null)
                {
                    LogFile.Write($"[C3] LoadModel: SUCCESS - Loaded '{filePath}' from Content fallback - Meshes={model.Meshes.Count}, Animations={model.Animations.Count}");
                    _modelCache[filePath] = model;
                    return model;
                }
                else
                {
                    LogFile.Write($"[C3] LoadModel: Failed to parse .c3 from Content fallback: {_c3ModelLoader.LastError}");
                }
            }
        }
        
        // LastError is set only when every lookup fails. Successful loads leave an earlier error
        // in place.
        LastError = $"C3 file not found: {Path.Combine(_modelBasePath, Path.ChangeExtension(filePath, ".c3"))}";
        LogFile.Write($"[C3] LoadModel: FAILED - No .c3 file found for '{filePath}'");
        return null;
    }
    
    /// <summary>
    /// Loads a C3 model from the specified path.
    /// </summary>
    public LoadedModel? LoadC3Model(string filePath)
    {
        // The "c3:" key prefix keeps this cache separate from LoadModel's, which is keyed by the
        // raw path.
        string cacheKey = "c3:" + filePath;
        if (_modelCache.TryGetValue(cacheKey, out var cached))
            return cached;
        
        string normalized = filePath.Replace('\\', '/');

        // Hair paths already recorded as missing are skipped without touching the disk.
        if (IsKnownMissingHairModel(filePath))
            return null;

        // Try chunked content FIRST
        if (GameContentManager.IsInitialized)
        {
            string chunkKey = normalized.StartsWith("Models/", StringComparison.OrdinalIgnoreCase)
                ? normalized
                : $"Models/{normalized}";
            if (GameContentManager.FileExists(chunkKey))
            {
                LogFile.Write($"[C3] LoadC3Model: Loading from chunks: {chunkKey}");
                var chunkModel = _c3ModelLoader.Load(normalized);
                if (chunkModel != null)
                {
                    _modelCache[cacheKey] = chunkModel;
                    LogFile.Write($"[C3] LoadC3Model: Loaded '{chunkModel.Name}' from chunks - Meshes={chunkModel.Meshes.Count}, Animations={chunkModel.Animations.Count}, HasSkeleton={chunkModel.HasSkeleton}");
                    return chunkModel;
                }
                else
                {
                    LogFile.Write($"[C3] LoadC3Model: Failed to load from chunks: {_c3ModelLoader.LastError}");
                }
            }
        }
        
        string fullPath = Path.IsPathRooted(filePath) ? filePath : Path.Combine(_modelBasePath, filePath);

        if (!ContentFile.Exists(fullPath))
        {
            LastError = $"C3 file not found: {fullPath}";
            LogFile.Write($"[C3] LoadC3Model: File not found: {fullPath}");
            return null;
        }

        LogFile.Write($"[C3] LoadC3Model: Loading from filesystem: {fullPath}");
        var model = _c3ModelLoader.Load(fullPath);
        if (model == null)
        {
            LastError = _c3ModelLoader.LastError;
            LogFile.Write($"[C3] LoadC3Model: Failed to load: " + LastError);
            return null;
        }

        _modelCache[cacheKey] = model;
        LogFile.Write($"[C3] LoadC3Model: Loaded '{model.Name}' - Meshes={model.Meshes.Count}, Animations={model.Animations.Count}, HasSkeleton={model.HasSkeleton}");
        return model;
    }

    /// <summary>
    /// Loads a C3 mesh combined with animation from a separate .c3 file.
    /// Used for NPC models where geometry and keyframes are in different files.
    /// </summary>
    public LoadedModel? LoadC3Combined(string meshPath, string animationPath)
    {
        // The cache key holds both paths, so the same mesh paired with different animations is
        // cached separately.
        string cacheKey = "c3combined:" + meshPath + "+" + animationPath;
        if (_modelCache.TryGetValue(cacheKey, out var cached))
            return cached;

        string fullMeshPath = Path.IsPathRooted(meshPath) ? meshPath : Path.Combine(_modelBasePath, meshPath);
        string fullAnimPath = Path.IsPathRooted(animationPath) ? animationPath : Path.Combine(_modelBasePath, animationPath);

        LogFile.Write($"[C3] LoadC3Combined: Mesh={fullMeshPath}, Anim={fullAnimPath}");

        var model = _c3ModelLoader.LoadCombined(fullMeshPath, fullAnimPath);
        if (model == null)
        {
            LastError = _c3ModelLoader.LastError;
            LogFile.Write($"[C3] LoadC3Combined: Failed: " + LastError);
            return null;
        }

        _modelCache[cacheKey] = model;
        LogFile.Write($"[C3] LoadC3Combined: Loaded - Meshes={model.Meshes.Count}, Animations={model.Animations.Count}");
        return model;
    }

    /// <summary>
    /// Scans a directory for all .c3 files.
    /// </summary>
    public List<string> ScanC3Files(string directory)
    {
        var results = new List<string>();
        string fullDir = Path.IsPathRooted(directory) ? directory : Path.Combine(_modelBasePath, directory);

        if (!ContentFile.DirectoryExists(fullDir))
        {
            LogFile.Write($"[C3] ScanC3Files: Directory not found: {fullDir}");
            return results;
        }

        try
        {
            // The search is recursive and returns full paths. Any scan error yields the files
            // gathered so far, which here is none.
            var files = ContentFile.GetFiles(fullDir, "*.c3", SearchOption.AllDirectories);
            results.AddRange(files);
            LogFile.Write($"[C3] ScanC3Files: Found {results.Count} .c3 files in {fullDir}");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[C3] ScanC3Files: Error scanning: {ex.Message}");
        }
        
        return results;
    }
    
    /// <summary>
    /// Loads a model by its mesh ID from configuration.
    /// </summary>
    public LoadedModel? LoadModelById(int meshId)
    {
        // Models already finalized by the background queue are reused first, so both paths share
        // one instance.
        var cachedModel = GetDiscoveredCachedModel(meshId);
        if (cachedModel != null)
            return cachedModel;

        LogFile.WriteVerbose($"[C3] LoadModelById: Requested mesh {meshId}");
        
        // FIRST: Try modern GLB character model.
        var modernModel = TryLoadModernModel(meshId);
        if (modernModel != null)
            return modernModel;
        
        // SECOND: Config-driven resolution (3dobj.ini)
        var model = LegacyCharacterModelSelection.Select(
            meshId,
            _meshIdToPath,
            id => ResolveMonsterAppearance(id)?.Item1,
            TryLoadC3ByMeshId,
            LoadModel,
            id => ResolveAlternativeMeshPath(id));

        // An earlier error message is not overwritten, because it usually explains the failure
        // better.
        if (model == null && LastError == null)
            LastError = $"Mesh ID {meshId} not found in configuration";
        return model;
    }

    /// <summary>
    /// Returns the resolved mesh path for a given ID. For monsters, returns the path
    /// from Armor.ini (since they are equipment-driven). For other IDs, returns the
    /// standard path from _meshIdToPath or null.
    /// </summary>
    public string? GetResolvedMeshPath(int meshId)
    {
        // The monster lookup order is the armor.ini mesh, then the equipment id, then the plain
        // id.
        if (meshId > 0 && meshId < 1000)
        {
            int equipId = meshId * 1000000;
            var equipment = ConfigManager?.ArmorConfig.GetEquipment(equipId);
            if (equipment != null && equipment.Parts.Count > 0)
            {
                int armorMeshId = equipment.Parts[0].MeshId;
                LogFile.WriteVerbose($"[C3] GetResolvedMeshPath: Monster {meshId} -> Armor.ini[{equipId}].Mesh0={armorMeshId}");
                if (_meshIdToPath.TryGetValue(armorMeshId, out var armorPath))
                    return armorPath;
            }
            int directEquipId = meshId * 1000000;
            if (_meshIdToPath.TryGetValue(directEquipId, out var directPath))
                return directPath;
        }
        if (_meshIdToPath.TryGetValue(meshId, out var path))
            return path;
        return null;
    }

    /// <summary>
    /// Resolves a monster mesh ID into its OBJ.ini mesh and texture IDs via Armor.ini.
    /// Returns null if the mesh ID is not a valid monster equipment-driven appearance.
    /// </summary>
    public (int MeshId, int TextureId)? ResolveMonsterAppearance(int meshId)
    {
        // Only ids from 1 to 999 are resolved. Everything else returns null, as does a missing
        // armor entry.
        if (meshId <= 0 || meshId >= 1000)
            return null;
        int equipId = meshId * 1000000;
        var equipment = ConfigManager?.ArmorConfig.GetEquipment(equipId);
        if (equipment != null && equipment.Parts.Count > 0)
        {
            int objMeshId = equipment.Parts[0].MeshId;
            int objTextureId = equipment.Parts[0].TextureId;
            LogFile.Write($"[C3] ResolveMonsterAppearance: Monster {meshId} -> Mesh={objMeshId}, Texture={objTextureId}");
            return (objMeshId, objTextureId);
        }
        return null;
    }

    /// <summary>
    /// Extracts the monster folder name ("038", "004N", etc.) from an OBJ.ini mesh path.
    /// Returns null for non-monster paths.
    /// </summary>
    public static string? ExtractMonsterFolderFromPath(string? meshPath)
    {
        if (string.IsNullOrEmpty(meshPath))
            return null;
        string normalized = meshPath.Replace('\\', '/');
        int monsterIdx = normalized.IndexOf("monster/", StringComparison.OrdinalIgnoreCase);
        if (monsterIdx < 0)
            return null;
        // For example, "c3/monster/004N/1.c3" gives "004N". A path ending right after "monster/"
        // returns the rest of the string.
        int start = monsterIdx + "monster/".Length;
        int nextSlash = normalized.IndexOf('/', start);
        if (nextSlash < 0)
            return normalized.Substring(start);
        return normalized.Substring(start, nextSlash - start);
    }

    private LoadedModel? TryLoadC3ByMeshId(int meshId)
    {
        foreach (var relativePath in LegacyCharacterModelSelection.NumericPaths(meshId))
        {
            // FIRST: Try chunked content
            if (GameContentManager.IsInitialized)
            {
                string chunkPath = $"Models/{relativePath}";
                if (GameContentManager.FileExists(chunkPath))
                {
                    LogFile.WriteVerbose($"[C3] TryLoadC3ByMeshId: Found .c3 in chunks for mesh {meshId}: {chunkPath}");
                    var chunkModel = LoadC3Model(relativePath);
                    if (chunkModel != null)
                    {
                        LogFile.WriteVerbose($"[C3] TryLoadC3ByMeshId: Loaded .c3 model - Meshes={chunkModel.Meshes.Count}, Animations={chunkModel.Animations.Count}");
                        return chunkModel;
                    }
                }
            }

            // SECOND: Try filesystem
            string fullPath = Path.Combine(_modelBasePath, relativePath);
            if (ContentFile.Exists(fullPath))
            {
                LogFile.WriteVerbose($"[C3] TryLoadC3ByMeshId: Found .c3 file for mesh {meshId} at {fullPath}");
                var model = LoadC3Model(relativePath);
                if (model != null)
                {
                    LogFile.WriteVerbose($"[C3] TryLoadC3ByMeshId: Loaded .c3 model - Meshes={model.Meshes.Count}, Animations={model.Animations.Count}");
                    return model;
                }
            }
        }

        // THIRD: Try GLOB pattern in chunks for any folder variant
        if (meshId > 0 && meshId < 1000 && GameContentManager.IsInitialized)
        {
            // The wildcard after the id also matches longer ids. For example, monster 4 matches
            // the folders "4", "4N" and also "40".
            var matchingFiles = GameContentManager.EnumerateFiles($"Models/monster/{meshId}*/*.c3").ToList();
            if (matchingFiles.Count > 0)
            {
                // Prefer 100.c3 (idle) first
                string chosen = matchingFiles.FirstOrDefault(f => f.EndsWith("/100.c3", StringComparison.OrdinalIgnoreCase)) 
                                 ?? matchingFiles[0];
                // Enumerated package paths carry the "Models/" prefix. Seven characters are
                // removed so the path is relative again for LoadC3Model.
                string rel = chosen.StartsWith("Models/", StringComparison.OrdinalIgnoreCase) 
                    ? chosen.Substring(7) 
                    : chosen;
                LogFile.WriteVerbose($"[C3] TryLoadC3ByMeshId: Found monster mesh via enumeration: {rel}");
                var loaded = LoadC3Model(rel);
                if (loaded != null)
                    return loaded;
            }
        }

        return null;
    }

    private string? ResolveAlternativeMeshPath(int meshId, string? modelBasePath = null)
    {
        // Checks the packaged content first, then the file under the base path. The base path
        // comes from the enclosing parameter, resolved just below.
        bool FileExistsAny(string relativePath)
        {
            // Check chunked content first
            if (GameContentManager.IsInitialized && GameContentManager.FileExists($"Models/{relativePath.Replace('\\','/')}"))
                return true;

            // Then filesystem
            return ContentFile.Exists(Path.Combine(modelBasePath, relativePath));
        }
        // Background callers pass their captured root, and foreground callers get the current one.
        modelBasePath ??= _modelBasePath;

        // Monster IDs (< 1000): direct monster/<id>/100.c3 path
        if (meshId > 0 && meshId < 1000)
        {
            string monsterPath = $"monster/{meshId}/100.c3";
            if (FileExistsAny(monsterPath))
            {
                LogFile.Write($"[C3] Resolved monster mesh {meshId} -> {monsterPath}");
                return monsterPath;
            }
            // For example, monster 4 also tries monster/4/4000000.c3.
            string altPath = $"monster/{meshId}/{meshId}000000.c3";
            if (FileExistsAny(altPath))
            {
                LogFile.Write($"[C3] Resolved monster mesh {meshId} -> {altPath}");
                return altPath;
            }
            // Monster 'N' suffix variant (e.g., 4N = monster/4N/100.c3)
            string suffixN = $"monster/{meshId}N/100.c3";
            if (FileExistsAny(suffixN))
            {
                LogFile.Write($"[C3] Resolved monster mesh {meshId} -> {suffixN} (N suffix)");
                return suffixN;
            }
            string suffixNAlt = $"monster/{meshId}N/{meshId}000000.c3";
            if (FileExistsAny(suffixNAlt))
            {
                LogFile.Write($"[C3] Resolved monster mesh {meshId} -> {suffixNAlt} (N suffix)");
                return suffixNAlt;
            }

            // Enumeration fallback: monster/<id>*/*.c3 via GameContentManager
            if (GameContentManager.IsInitialized)
            {
                var monsterFiles = GameContentManager.EnumerateFiles($"Models/monster/{meshId}*/*.c3").ToList();
                if (monsterFiles.Count > 0)
                {
                    string chosen = monsterFiles.FirstOrDefault(f => f.EndsWith("/100.c3", StringComparison.OrdinalIgnoreCase)) 
                                     ?? monsterFiles[0];
                    string rel = chosen.StartsWith("Models/", StringComparison.OrdinalIgnoreCase) 
                        ? chosen.Substring(7) 
                        : chosen;
                    LogFile.Write($"[C3] Resolved monster mesh {meshId} -> {rel} (chunks enumeration)");
                    return rel;
                }
            }

            string monsterDir = Path.Combine(modelBasePath, "monster");
            if (ContentFile.DirectoryExists(monsterDir))
            {
                try
                {
                    // Directories are returned in filesystem order. The first folder with any .c3
                    // file wins, not necessarily the exact id.
                    foreach (var sub in ContentFile.GetDirectories(monsterDir, meshId.ToString() + "*"))
                    {
                        var name = Path.GetFileName(sub);
                        if (ContentFile.Exists(Path.Combine(sub, "100.c3")))
                        {
                            var relPath = $"monster/{name}/100.c3";
                            LogFile.Write($"[C3] Resolved monster mesh {meshId} -> {relPath} (scanned)");
                            return relPath;
                        }
                        // Prefer 100.c3 but fall back to first .c3 file found
                        var allFiles = ContentFile.GetFiles(sub, "*.c3", SearchOption.TopDirectoryOnly);
                        if (allFiles.Length > 0)
                        {
                            var chosen = allFiles.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == "100") ?? allFiles[0];
                            var relPath = $"monster/{name}/{Path.GetFileName(chosen)}";
                            LogFile.Write($"[C3] Resolved monster mesh {meshId} -> {relPath} (scanned)");
                            return relPath;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogFile.Write($"[C3] ResolveAlternativeMeshPath: Error scanning monster directory: {ex.Message}");
                }
            }
            LogFile.Write($"[C3] ResolveAlternativeMeshPath: Monster mesh {meshId} not found in monster directory");
        }

        // Player IDs: 1001-1999 are character bodies, 2001-2999 are equipment
        // ID-to-loadtag mapping: 1003=loadtag 3, other bodies=loadtag 4, 2001=loadtag 1, other equipment=loadtag 2
        if (meshId >= 1000)
        {
            // Only the last four digits are used, so 1 001 003 and 1003 share body 1003.
            int bodyId = meshId % 10000;
            if (bodyId is >= 1001 and <= 2999)
            {
                int loadTag;
                // Bodies 1001 to 1999 use load tag 4, except 1003, which uses 3. Equipment 2001 to
                // 2999 uses tag 2, except 2001, which uses 1. For example, 2005 maps to "002".
                if (bodyId < 2000)
                    loadTag = bodyId == 1003 ? 3 : 4;
                else
                    loadTag = bodyId == 2001 ? 1 : 2;

                // Directory is always "00N" where N is the loadtag
                string bodyTypeDir = $"00{loadTag}";

                if (GameContentManager.IsInitialized)
                {
                    var candidateFiles = GameContentManager.EnumerateFiles($"Models/mesh/{bodyTypeDir}*.c3")
                        .OrderBy(f => f).ToList();
                    if (candidateFiles.Count > 0)
                    {
                        string chosen = candidateFiles[0];
                        string rel = chosen.StartsWith("Models/", StringComparison.OrdinalIgnoreCase)
                            ? chosen.Substring(7) : chosen;
                        LogFile.Write($"[C3] Resolved player mesh {meshId} (body={bodyId}) -> {rel} (chunks, {candidateFiles.Count} candidates)");
                        return rel;
                    }
                }

                string meshDir = Path.Combine(modelBasePath, "mesh");
                if (ContentFile.DirectoryExists(meshDir))
                {
                    try
                    {
                        // Scan for any .c3 file starting with the body type prefix
                        var candidates = ContentFile.GetFiles(meshDir, $"{bodyTypeDir}*.c3", SearchOption.TopDirectoryOnly);
                        if (candidates.Length > 0)
                        {
                            Array.Sort(candidates);
                            string chosen = candidates[0];
                            string relPath = $"mesh/{Path.GetFileName(chosen)}";
                            LogFile.Write($"[C3] Resolved player mesh {meshId} (body={bodyId}) -> {relPath} (filesystem)");
                            return relPath;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogFile.Write($"[C3] ResolveAlternativeMeshPath: Error scanning mesh directory: {ex.Message}");
                    }
                }
            }
        }

        // Strategy 1: Player/NPC mesh ID zero-padded to 9 digits
        string paddedMeshId = meshId.ToString("D9");
        string playerPath = $"mesh/{paddedMeshId}.c3";
        if (FileExistsAny(playerPath))
        {
            LogFile.Write($"[C3] Resolved mesh {meshId} via padded ID -> {playerPath}");
            return playerPath;
        }

        // Strategy 2: Check for NPC meshes
        string npcPath = $"npc/{paddedMeshId}.c3";
        if (FileExistsAny(npcPath))
        {
            LogFile.Write($"[C3] Resolved NPC mesh {meshId} -> {npcPath}");
            return npcPath;
        }

        LogFile.Write($"[C3] ResolveAlternativeMeshPath: All strategies failed for mesh {meshId}");
        return null;
    }
    
    /// <summary>
    /// Loads a texture from the specified relative path.
    /// </summary>
    public Texture2D LoadTexture(string filePath)
    {
        // Check cache first
        if (_textureCache.TryGetValue(filePath, out var cached))
        {
            LogFile.WriteVerbose($"[C3] LoadTexture: Returned cached texture for '{filePath}'");
            return cached;
        }

        // Paths the character texture queue found missing are skipped here too, which avoids
        // repeated disk probes.
        if (IsKnownMissingCharacterTexture(filePath))
            return _missingTexture;
        
        LogFile.WriteVerbose($"[C3] LoadTexture: Loading '{filePath}' (not cached)");

        // Build path variants to search
        var pathVariants = new List<string> { filePath };
        
        // Handle paths with "c3/" prefix - strip it since textureBasePath already points to c3/ folder
        // Check both "c3/" and "c3\" (backslash variant)
        if (filePath.StartsWith("c3/texture/", StringComparison.OrdinalIgnoreCase) ||
            filePath.StartsWith("c3\\texture\\", StringComparison.OrdinalIgnoreCase) ||
            filePath.StartsWith("c3/hair/", StringComparison.OrdinalIgnoreCase) ||
            filePath.StartsWith("c3\\hair\\", StringComparison.OrdinalIgnoreCase))
        {
            // Removing three characters drops the "c3/" or "c3\" prefix, since the texture base
            // already points inside it.
            string withoutC3Prefix = filePath.Substring(3);
            pathVariants.Add(withoutC3Prefix);
        }
        // Also handle paths with "texture/" or "texture\" directly (already stripped)
        else if (filePath.StartsWith("texture/", StringComparison.OrdinalIgnoreCase) ||
                 filePath.StartsWith("texture\\", StringComparison.OrdinalIgnoreCase) ||
                 filePath.StartsWith("hair/", StringComparison.OrdinalIgnoreCase) ||
                 filePath.StartsWith("hair\\", StringComparison.OrdinalIgnoreCase))
        {
            pathVariants.Add("c3/" + filePath);
        }
        // Also handle paths with "data/" or "data\" that point to c3/ folder stripped
        else if (filePath.StartsWith("data/", StringComparison.OrdinalIgnoreCase) ||
                 filePath.StartsWith("data\\", StringComparison.OrdinalIgnoreCase))
        {
            string withoutPrefix = filePath.Substring(5);
            pathVariants.Add(withoutPrefix);
        }

        // Try GameContentManager chunks FIRST for all variants
        foreach (var variant in pathVariants)
        {
            if (GameContentManager.IsInitialized)
            {
                string chunkPath = $"Models/{variant.Replace('\\', '/')}";
                var chunkAttempts = new List<string> { chunkPath };
                // A "c3/" variant is also tried without that prefix, because packaged paths may be
                // stored either way.
                if (variant.StartsWith("c3/", StringComparison.OrdinalIgnoreCase))
                    chunkAttempts.Add($"Models/{variant.Substring(3)}");

                foreach (var attempt in chunkAttempts)
                {
                    if (GameContentManager.FileExists(attempt))
                    {
                        var chunkTexture = _textureLoader.LoadTextureFromContent(attempt, preservePixelData: true);
                        if (chunkTexture != null)
                        {
                            LogFile.WriteVerbose($"[C3] LoadTexture: Loaded '{filePath}' via content path '{attempt}'");
                            _textureCache[filePath] = chunkTexture;
                            return chunkTexture;
                        }
                    }
                }
            }

            string fullPath = Path.IsPathRooted(variant) ? variant : Path.Combine(_textureBasePath, variant);
            if (ContentFile.Exists(fullPath))
            {
                var texture = _textureLoader.LoadTexture(fullPath, preservePixelData: true);
                if (texture != null)
                {
                    LogFile.WriteVerbose($"[C3] LoadTexture: Loaded '{filePath}' via path '{variant}'");
                    _textureCache[filePath] = texture;
                    return texture;
                }
            }
        }

        // Fallback: try Content directory
        foreach (var variant in pathVariants)
        {
            string normalized = variant.Replace('\\', '/');
            if (normalized.StartsWith("c3/", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(3);
            string contentFullPath = Path.Combine(_contentBasePath, normalized);
            if (ContentFile.Exists(contentFullPath))
            {
                var texture = _textureLoader.LoadTexture(contentFullPath, preservePixelData: true);
                if (texture != null)
                {
                    LogFile.WriteVerbose($"[C3] LoadTexture: Loaded '{filePath}' via Content fallback '{contentFullPath}'");
                    _textureCache[filePath] = texture;
                    return texture;
                }
            }
        }

        // Try legacyeffect fallback
        foreach (var variant in pathVariants)
        {
            string normalized = variant.Replace('\\', '/');
            if (normalized.StartsWith("c3/effect/", StringComparison.OrdinalIgnoreCase))
            {
                // Ten characters cover "c3/effect/". For example, "c3/effect/fire.dds" becomes
                // "legacyeffect/fire.dds".
                string legacyEffectPath = "legacyeffect/" + normalized.Substring(10);
                string legacyFullPath = Path.Combine(_contentBasePath, legacyEffectPath);
                if (ContentFile.Exists(legacyFullPath))
                {
                    var texture = _textureLoader.LoadTexture(legacyFullPath, preservePixelData: true);
                    if (texture != null)
                    {
                        LogFile.WriteVerbose($"[C3] LoadTexture: Loaded '{filePath}' via legacyeffect fallback '{legacyFullPath}'");
                        _textureCache[filePath] = texture;
                        return texture;
                    }
                }
            }
        }

        LastError = $"Texture file not found: {Path.Combine(_textureBasePath, filePath)}";
        LogFile.WriteVerbose($"[C3] LoadTexture: FAILED for '{filePath}', tried paths: {string.Join(", ", pathVariants)}");
        // The missing texture is returned instead of null, so callers always get something
        // drawable.
        return _missingTexture;
    }
    
    /// <summary>
    /// Loads a texture by its ID from configuration.
    /// </summary>
    public Texture2D LoadTextureById(int textureId)
    {
        if (!_textureIdToPath.TryGetValue(textureId, out var path))
        {
            LastError = $"Texture ID {textureId} not found in configuration";
            LogFile.Write($"[C3] LoadTextureById: ID {textureId} NOT in 3DTexture.ini, returning missing texture");
            return _missingTexture;
        }
        LogFile.Write($"[C3] LoadTextureById: ID {textureId} -> path '{path}'");
        return LoadTexture(path);
    }
    
    /// <summary>
    /// Checks if a texture has all pixels with alpha near 255 (fully opaque).
    /// This is used to determine if SourceOne*InvSourceAlpha blend modes are risky.
    /// Cached per texture to avoid repeated pixel scans.
    /// </summary>
    private bool TextureIsFullyOpaque(Texture2D texture)
    {
        // The weak table holds boxed bools. The null-forgiving cast depends on every entry being
        // added as a bool below.
        if (_opaqueTextureCache.TryGetValue(texture, out var cached))
            return (bool)cached!;
        
        bool result = false;
        try
        {
            if (texture.Width > 0 && texture.Height > 0)
            {
                if (texture.Format == SurfaceFormat.Color) // BGRA
                {
                    var pixels = new Color[texture.Width * texture.Height];
                    texture.GetData(pixels);
                    result = true;
                    foreach (var p in pixels)
                    {
                        // Alpha of 250 or more counts as opaque, which tolerates slight rounding
                        // in the source art.
                        if (p.A < 250)
                        {
                            result = false;
                            break;
                        }
                    }
                }
                else if (texture.Format == SurfaceFormat.Dxt5 || texture.Format == SurfaceFormat.Dxt3)
                {
                    // Block-compressed data is stored in 4x4 blocks of 16 bytes each. For example,
                    // a 10x6 texture has 3x2 blocks, which is 96 bytes.
                    int blockWidth = (texture.Width + 3) / 4;
                    int blockHeight = (texture.Height + 3) / 4;
                    var data = new byte[blockWidth * blockHeight * 16];
                    texture.GetData(data);
                    bool isDxt3 = texture.Format == SurfaceFormat.Dxt3;
                    result = true;
                    for (int i = 0; i < data.Length && result; i += 16)
                    {
                        if (isDxt3)
                        {
                            // DXT3: bytes 0-7 are explicit alpha (8 bytes for 4x4)
                            for (int j = 0; j < 8; j++)
                            {
                                if (data[i + j] != 255) { result = false; break; }
                            }
                        }
                        else
                        {
                            // DXT5: bytes 0-1 are the alpha endpoints
                            if (data[i] != 255 || data[i + 1] != 255) result = false;
                        }
                    }
                }
            }
        }
        catch { result = false; }
        
        // Add throws if the key already exists. The early return above covers repeat calls from
        // this thread.
        _opaqueTextureCache.Add(texture, result);
        return result;
    }
    
    /// <summary>
    /// Loads equipment model by item ID together with its texture.
    /// Weapons and helmets get model.WeaponAnchorMatrix set for
    /// correct placement on the character.
    /// If color is 2-9, resolves the color-variant texture by replacing the hundreds digit
    /// of the base texture ID (e.g. 318021 with color 2 = 318221 for blue).
    /// </summary>
    public (LoadedModel? Model, Texture2D? Texture) LoadEquipment(int itemId, bool isWeapon = false, int color = 0, bool isHelmet = false)
    {
        var modernEquipment = TryLoadModernEquipment(itemId, isWeapon);
        // TryLoadModernEquipment only handles a small subset of equipment and returns (null, null)
        // on miss, so fall through to the legacy path if it didn't produce a model.
        if (modernEquipment.Model != null)
            return modernEquipment;
            
        if (_configManager == null)
        {
            LastError = "Configuration not loaded";
            LogFile.Write($"[C3] LoadEquipment: Config not loaded for item {itemId}");
            return (null, null);
        }
        
        var config = isWeapon ? _configManager.WeaponConfig : _configManager.ArmorConfig;
        if (!config.Equipment.TryGetValue(itemId, out var equipment))
        {
            LastError = $"Equipment ID {itemId} not found in configuration";
            LogFile.Write($"[C3] LoadEquipment: Item {itemId} not in {(isWeapon ? "weapon" : "armor")}.ini");
            return (null, null);
        }
        
        if (equipment.Parts.Count == 0)
        {
            LastError = $"Equipment ID {itemId} has no parts";
            LogFile.Write($"[C3] LoadEquipment: Item {itemId} has no parts");
            return (null, null);
        }
        
        var part = equipment.Parts[0];
        int effectiveTextureId = part.TextureId;

        // Color variant: replace the hundreds digit of the texture ID with the color.
        // E.g. base 318021, color=2 → 318221 (blue mail).
        if (color >= 2 && color <= 9)
        {
            // The formula keeps everything above the hundreds digit and the last two digits, then
            // puts the color in the hundreds digit. For example, 318021 with color 2 gives 318 *
            // 1000 + 200 + 21 = 318221.
            int hundreds = part.TextureId / 1000;
            // Only the last two digits survive, so any original hundreds digit is dropped, not
            // added to.
            int ones = part.TextureId % 100;
            int colorVariantTextureId = hundreds * 1000 + color * 100 + ones;
            // Try the color variant first; fall back to base if not found
            LogFile.Write($"[C3] LoadEquipment: Item {itemId} -> MeshId={part.MeshId}, BaseTextureId={part.TextureId}, ColorTextureId={colorVariantTextureId} (color={color})");
            var colorTest = LoadTextureById(colorVariantTextureId);
            // LoadTextureById returns the shared missing texture on any miss, so an identity
            // comparison is enough to detect that the variant does not exist.
            if (colorTest != null && colorTest != _missingTexture)
            {
                effectiveTextureId = colorVariantTextureId;
                LogFile.Write($"[C3] LoadEquipment: Using color-variant texture {colorVariantTextureId}");
            }
            else
            {
                LogFile.Write($"[C3] LoadEquipment: Color-variant texture {colorVariantTextureId} not found, falling back to base texture {part.TextureId}");
            }
        }
        else
        {
            LogFile.Write($"[C3] LoadEquipment: Item {itemId} -> MeshId={part.MeshId}, TextureId={part.TextureId}");
        }
        
        var model = LoadModelById(part.MeshId);
        if (model == null)
        {
            LogFile.Write($"[C3] LoadEquipment: Failed to load mesh {part.MeshId} for item {itemId}: {LastError}");
        }
        else
        {
            LogFile.Write($"[C3] LoadEquipment: Loaded mesh {part.MeshId} - Meshes={model.Meshes.Count}");
        }
        
        var texture = LoadTextureById(effectiveTextureId);
        
        if (model != null)
        {
            model.RenderProperties.SourceBlend = part.SourceBlend;
            model.RenderProperties.DestBlend = part.DestBlend;
        }

        // For weapons and helmets: set WeaponAnchorMatrix from the model's first raw
        // keyframe so the item is correctly positioned on the character.
        if ((isWeapon || isHelmet) && model != null && model.Animations.Count > 0)
        {
            var anim = model.Animations[0];
            // The anchor is taken only from single-bone animations with raw matrices, using the
            // first keyframe of the first animation.
            if (anim.BoneAnimations.Count == 1 && anim.BoneAnimations[0].HasRawMatrices)
            {
                var kf0 = anim.BoneAnimations[0].Keyframes[0];
                if (kf0.RawMatrix.HasValue)
                {
                    model.WeaponAnchorMatrix = kf0.RawMatrix.Value;
                }
            }
        }
        
        return (model, texture);
    }
    
    /// <summary>
    /// Loads effect model and texture by effect ID.
    /// </summary>
    public List<(LoadedModel? Model, Texture2D? Texture)> LoadEffect(string effectId)
    {
        var results = new List<(LoadedModel?, Texture2D?)>();
        
        if (_configManager == null)
        {
            LastError = "Configuration not loaded";
            return results;
        }
        
        if (!_configManager.EffectConfig.Effects.TryGetValue(effectId, out var effect))
        {
            LastError = $"Effect ID {effectId} not found in configuration";
            return results;
        }
        
        foreach (var layer in effect.Layers)
        {
            var model = LoadModelById(layer.EffectMeshId);
            var texture = LoadTextureById(layer.TextureId);
            
            if (model != null)
            {
                model.RenderProperties.SourceBlend = layer.SourceBlend;
                model.RenderProperties.DestBlend = layer.DestBlend;
                // Only SourceAlpha with One is treated as additive here. LoadEffectAllParts also
                // accepts InvSourceColor when the texture is opaque.
                model.RenderProperties.Additive = layer.SourceBlend == BlendMode.SourceAlpha && layer.DestBlend == BlendMode.One;
            }
            
            results.Add((model, texture));
        }
        
        return results;
    }

    /// <summary>
    /// Loads ALL 3DEffM.ini entries for an effect ID as separate sub-models.
    /// Effects can have multiple sub-meshes per layer.
    /// </summary>
    public List<(List<LoadedModel> SubModels, Texture2D? Texture, BlendMode SourceBlend, BlendMode DestBlend)> LoadEffectAllParts(string effectId)
    {
        var results = new List<(List<LoadedModel>, Texture2D?, BlendMode, BlendMode)>();

        if (_configManager == null)
        {
            LastError = "Configuration not loaded";
            return results;
        }

        if (!_configManager.EffectConfig.Effects.TryGetValue(effectId, out var effect))
        {
            LastError = $"Effect ID {effectId} not found in configuration";
            return results;
        }

        foreach (var layer in effect.Layers)
        {
            var texture = LoadTextureById(layer.TextureId);
            
            // Load ALL 3DEffM.ini entries for this mesh ID as separate sub-models
            // Each entry has different transform/animation data
            var subModels = new List<LoadedModel>();
            string? effectMeshPath = ResolveEffectMeshPath(layer.EffectMeshId);
            
            if (effectMeshPath != null)
            {
                // Load ALL 3dEffMotion sequences as separate sub-models
                // Each sequence has its own transform/animation data
                subModels = _c3ModelLoader.LoadAllEffectParts(effectMeshPath);
                
                // Pre-compute opaque check for the additive decision below.
                bool isOpaqueTexture = texture != null && TextureIsFullyOpaque(texture);
            
                foreach (var sub in subModels)
                {
                    sub.RenderProperties.SourceBlend = layer.SourceBlend;
                    sub.RenderProperties.DestBlend = layer.DestBlend;
                    // Additive for SourceAlpha+One, or for SourceAlpha+InvSourceColor
                    // when the texture is fully opaque.
                    sub.RenderProperties.Additive = (layer.SourceBlend == BlendMode.SourceAlpha && layer.DestBlend == BlendMode.One)
                        || (isOpaqueTexture && layer.SourceBlend == BlendMode.SourceAlpha && layer.DestBlend == BlendMode.InvSourceColor);
                    sub.RenderProperties.TwoSided = true;
                }
            }
            
            // Fallback: if no sub-models found from file, try the parsed model
            if (subModels.Count == 0)
            {
                var fallbackModel = LoadModelById(layer.EffectMeshId);
                if (fallbackModel != null)
                {
                    fallbackModel.RenderProperties.SourceBlend = layer.SourceBlend;
                    fallbackModel.RenderProperties.DestBlend = layer.DestBlend;
                    fallbackModel.RenderProperties.TwoSided = true;
                    subModels.Add(fallbackModel);
                }
            }
            
            LogFile.Write($"[C3] LoadEffectAllParts: Layer meshId={layer.EffectMeshId} -> {subModels.Count} sub-models");
            results.Add((subModels, texture, layer.SourceBlend, layer.DestBlend));
        }

        return results;
    }

    /// <summary>
    /// Resolves an effect mesh ID to a .c3 file path.
    /// </summary>
    private string? ResolveEffectMeshPath(int meshId)
    {
        if (!_meshIdToPath.TryGetValue(meshId, out var relativePath))
            return null;

        // Convert to .c3 and normalize
        string c3Path = Path.ChangeExtension(relativePath, ".c3").Replace('\\', '/');
        
        // Try direct load
        string fullPath = Path.Combine(_modelBasePath, c3Path);
        // An absolute path is returned, unlike the relative paths the other resolvers return.
        if (ContentFile.Exists(fullPath))
            return fullPath;

        // Try with "c3/" prefix stripped
        string withoutPrefix = c3Path;
        if (withoutPrefix.StartsWith("c3/", StringComparison.OrdinalIgnoreCase))
            withoutPrefix = withoutPrefix.Substring(3);
        string contentPath = Path.Combine(_contentBasePath, withoutPrefix);
        if (ContentFile.Exists(contentPath))
            return contentPath;

        // Try legacyeffect folder
        if (c3Path.StartsWith("c3/effect/", StringComparison.OrdinalIgnoreCase))
        {
            string legacyEffectPath = "legacyeffect/" + c3Path.Substring(10);
            string legacyFullPath = Path.Combine(_contentBasePath, legacyEffectPath);
            if (ContentFile.Exists(legacyFullPath))
                return legacyFullPath;
        }

        return null;
    }
    
    /// <summary>
    /// Loads NPC model and texture by lookface ID.
    /// Tries modern GLB first, then falls back to legacy MDL→SimpleObj→TextureID chain.
    /// </summary>
    public (LoadedModel? Model, Texture2D? Texture) LoadNpcModel(int lookfaceId, bool cpuOnly = false)
    {
        // FIRST: Try modern GLB NPC model
        var modernModel = TryLoadModernNpcModel(lookfaceId, cpuOnly);
        if (modernModel.Model != null)
            return modernModel;
        
        if (_configManager == null)
        {
            LastError = "Configuration not loaded";
            LogFile.Write($"[C3] LoadNpcModel: Config not loaded for lookface {lookfaceId}");
            return (null, null);
        }
        
        // First get an MDL type ID from NpcType.ini
        SimpleObjDefinition? simpleObj = null;
        int actualMeshId = lookfaceId;
        
        var npcType = _configManager.GetNpcType(lookfaceId);
        if (npcType != null && npcType.SimpleObjId > 0)
        {
            actualMeshId = npcType.SimpleObjId;
            simpleObj = _configManager.GetSimpleObj(actualMeshId);
        }
        
        // Also try direct lookup in case lookface IS an MDL ID
        if (simpleObj == null)
        {
            simpleObj = _configManager.GetSimpleObj(lookfaceId);
        }
        
        if (simpleObj == null)
        {
            LastError = $"Lookface ID {lookfaceId} not found in 3dSimpleobj.ini";
            LogFile.Write($"[C3] LoadNpcModel: Lookface {lookfaceId} not in 3dSimpleobj.ini");
            return (null, null);
        }
        
        if (simpleObj.Parts.Count == 0)
        {
            LastError = $"Lookface ID {lookfaceId} has no parts";
            LogFile.Write($"[C3] LoadNpcModel: Lookface {lookfaceId} has no parts");
            return (null, null);
        }
        
        var part = simpleObj.Parts[0];
        LogFile.Write($"[C3] LoadNpcModel: Lookface {lookfaceId} -> MeshId={part.MeshId}, TextureId={part.TextureId}");
        
        var model = LoadModelById(part.MeshId);
        if (model == null)
        {
            LogFile.Write($"[C3] LoadNpcModel: Failed to load mesh {part.MeshId} for lookface {lookfaceId}: {LastError}");
        }
        else
        {
            LogFile.Write($"[C3] LoadNpcModel: Loaded mesh {part.MeshId} - Meshes={model.Meshes.Count}");
        }
        
        var texture = LoadTextureById(part.TextureId);
        // LoadTextureById never returns null, so this branch is never taken.
        if (texture == null)
        {
            LogFile.Write($"[C3] LoadNpcModel: Failed to load texture {part.TextureId} for lookface {lookfaceId}");
        }
        
        return (model, texture);
    }
    
    /// <summary>
    /// Tries to load a modern GLB model for a character by its mesh ID.
    /// Searches the Content/models/modern directory structure.
    /// </summary>
    private LoadedModel? TryLoadModernModel(int meshId)
    {
        // Search for the mesh ID in modern model directories
        var searchDirs = new[]
        {
            Path.Combine(_contentBasePath, "models", "modern", "characters", "monsters", meshId.ToString(), "model.glb"),
            Path.Combine(_contentBasePath, "models", "modern", "characters", "npcs", meshId.ToString(), "model.glb"),
            Path.Combine(_contentBasePath, "models", "modern", "characters", "player", meshId.ToString(), "model.glb"),
        };
        
        foreach (var path in searchDirs)
        {
            if (ContentFile.Exists(path))
            {
                string cacheKey = "modern:" + path;
                if (_modelCache.TryGetValue(cacheKey, out var cached))
                    return cached;

                LogFile.Write($"[GLTF] TryLoadModernModel: Found modern model for mesh {meshId} at {path}");
                // Load GLB directly without LOD duplication.
                var singleModel = _gltfModelLoader.Load(path, skipLodGeneration: true);
                if (singleModel != null)
                {
                    var texture = _gltfModelLoader.ExtractTextureFromFile(path);
                    if (texture != null)
                    {
                        // Modern textures get negative ids so they never collide with positive
                        // catalog texture ids. For example, mesh 38 gets -(38 * 1000 + 1) =
                        // -38001, stored under "modern_tex:-38001".
                        int gid = -(meshId * 1000 + 1);
                        _textureCache[$"modern_tex:{gid}"] = texture;
                        foreach (var mesh in singleModel.Meshes)
                            mesh.TextureId = gid;
                    }
                    _modelCache[cacheKey] = singleModel;
                    return singleModel;
                }
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Tries to load a modern GLB model for equipment by its item ID.
    /// </summary>
    private (LoadedModel? Model, Texture2D? Texture) TryLoadModernEquipment(int itemId, bool isWeapon)
    {
        string equipDir = isWeapon ? "weapons" : "armor";
        var searchDirs = new[]
        {
            Path.Combine(_contentBasePath, "models", "modern", "equipment", equipDir, $"{itemId}.glb"),
            Path.Combine(_contentBasePath, "models", "modern", "equipment", "helmets", $"{itemId}.glb"),
            Path.Combine(_contentBasePath, "models", "modern", "equipment", "shields", $"{itemId}.glb"),
        };
        
        foreach (var path in searchDirs)
        {
            if (ContentFile.Exists(path))
            {
                string cacheKey = "modern:" + path;
                if (_modelCache.TryGetValue(cacheKey, out var cached))
                {
                    var texture = _gltfModelLoader.ExtractTextureFromFile(path);
                    return (cached, texture);
                }
                
                LogFile.Write($"[GLTF] TryLoadModernEquipment: Found modern equipment for item {itemId} at {path}");
                var equipModel = _gltfModelLoader.Load(path, skipLodGeneration: true);
                if (equipModel != null)
                {
                    var texture = _gltfModelLoader.ExtractTextureFromFile(path);
                    _modelCache[cacheKey] = equipModel;
                    return (equipModel, texture);
                }
            }
        }
        
        return (null, null);
    }
    
    /// <summary>
    /// Tries to load a modern GLB model for an NPC by its lookface ID.
    /// Checks models/modern/characters/npcs/{lookfaceId}/model.glb.
    /// For high-detail NPCs (model_Full.glb + model_M.glb exist), loads both
    /// and attaches the Medium mesh as LOD 1 for multi-LOD distance rendering.
    /// </summary>
    private (LoadedModel? Model, Texture2D? Texture) TryLoadModernNpcModel(int lookfaceId, bool cpuOnly = false)
    {
        string npcDir = Path.Combine(_contentBasePath, "models", "modern", "characters", "npcs", lookfaceId.ToString());
        string modelPath = Path.Combine(npcDir, "model.glb");
        if (!ContentFile.Exists(modelPath))
            return (null, null);

        string cacheKey = "modern:" + modelPath;
        if (_modelCache.TryGetValue(cacheKey, out var cached))
        {
            // The texture is also extracted on every cache hit here, but not off the main thread (cpuOnly).
            var cachedTexture = cpuOnly ? null : _gltfModelLoader.ExtractTextureFromFile(modelPath);
            return (cached, cachedTexture);
        }

        // Check if this NPC has file-based LODs (Full and Medium variants)
        string fullPath = Path.Combine(npcDir, "model_Full.glb");
        string mediumPath = Path.Combine(npcDir, "model_M.glb");
        if (ContentFile.Exists(fullPath) && ContentFile.Exists(mediumPath))
        {
            // The full-detail file becomes LOD 0, model_M becomes LOD 1, and model.glb becomes LOD
            // 2.
            var fullModel = _gltfModelLoader.Load(fullPath, skipLodGeneration: false, cpuOnly: cpuOnly);
            if (fullModel != null)
            {
                // Load Medium as LOD 1
                LogFile.Write($"[GLTF] TryLoadModernNpcModel: Using file-based LODs for lookface {lookfaceId}");
                var mediumModel = _gltfModelLoader.Load(mediumPath, skipLodGeneration: false, cpuOnly: cpuOnly);
                if (mediumModel != null)
                    fullModel.LodMeshes[1] = mediumModel.Meshes;

                // Load base model.glb as LOD 2 (Low quality)
                var lowModel = _gltfModelLoader.Load(modelPath, skipLodGeneration: false, cpuOnly: cpuOnly);
                if (lowModel != null)
                    fullModel.LodMeshes[2] = lowModel.Meshes;

                // Log LOD triangle counts
                int lod0Tris = fullModel.Meshes.Sum(m => m.PrimitiveCount);
                // A missing LOD reports the LOD 0 count in the log.
                int lod1Tris = fullModel.LodMeshes.TryGetValue(1, out var lod1) ? lod1.Sum(m => m.PrimitiveCount) : lod0Tris;
                int lod2Tris = fullModel.LodMeshes.TryGetValue(2, out var lod2) ? lod2.Sum(m => m.PrimitiveCount) : lod0Tris;
                LogFile.Write($"[GLTF] File LODs for lookface {lookfaceId}: LOD0={lod0Tris} LOD1={lod1Tris} LOD2={lod2Tris} triangles");

                var fullTexture = cpuOnly ? null : _gltfModelLoader.ExtractTextureFromFile(fullPath);
                // CPU-only models have no GPU resources, so they are never cached where GPU
                // consumers would find them.
                if (!cpuOnly)
                    _modelCache[cacheKey] = fullModel;
                return (fullModel, fullTexture);
            }
        }

        // Single model (no file-based LODs)
        LogFile.Write($"[GLTF] TryLoadModernNpcModel: Found modern NPC model for lookface {lookfaceId} at {modelPath}");
        var npcModel = _gltfModelLoader.Load(modelPath, skipLodGeneration: true, cpuOnly: cpuOnly);
        if (npcModel != null)
        {
            var texture = cpuOnly ? null : _gltfModelLoader.ExtractTextureFromFile(modelPath);
            if (!cpuOnly)
                _modelCache[cacheKey] = npcModel;
            return (npcModel, texture);
        }
        
        return (null, null);
    }
    
    /// <summary>Gets the GLTF model loader for direct access</summary>
    public GltfModelLoader GltfLoader => _gltfModelLoader;
    
    /// <summary>
    /// Content base path for resolving modern model files.
    /// </summary>
    public string ContentBasePath => _contentBasePath;
    
    /// <summary>
    /// Checks if the Liveyun GLB model is already cached.
    /// </summary>
    public bool TryGetCachedLiveQualarexModel(out LoadedModel model)
    {
        string glbPath = Path.Combine(_contentBasePath, "models", "modern", "characters", "npcs", "50010", "model.glb");
        if (_modelCache.TryGetValue("modern:" + glbPath, out model) &&
            model.VertexCache?.IsReady == true)
            return true;
    
        model = null!;
        return false;
    }
    
    /// <summary>
    /// Registers the model unless one is already cached. If another model won, returns that
    /// model and the caller must dispose its duplicate without replacing the winner.
    /// </summary>
    public bool TryRegisterLiveQualarexModel(LoadedModel model, out LoadedModel existing)
    {
        string glbPath = Path.Combine(_contentBasePath, "models", "modern", "characters", "npcs", "50010", "model.glb");
        string key = "modern:" + glbPath;
        // Returns true when this same instance is already registered. False means another model
        // won, and the caller owns its own duplicate.
        if (_modelCache.TryGetValue(key, out existing))
            return ReferenceEquals(existing, model);

        _modelCache.Add(key, model);
        existing = model;
        return true;
    }
    
    public void RegisterNpcModelCache(int lookfaceId, LoadedModel model)
    {
        string npcDir = Path.Combine(_contentBasePath, "models", "modern", "characters", "npcs", lookfaceId.ToString());
        string modelDefault = Path.Combine(npcDir, "model.glb");
        // The cache key follows the same rule as TryLoadModernNpcModel. The model.glb path is
        // used even when the full-detail file exists.
        string cacheKey = "modern:" + modelDefault;
        _modelCache[cacheKey] = model;
    }
    
    /// <summary>
    /// Gets the C3 model loader for direct access.
    /// </summary>
    public C3ModelLoader C3Loader => _c3ModelLoader;

    /// <summary>Bone browser overrides (0 = none): range-weapon bone, hair bone and hair marker bone.</summary>
    public int RangeWeaponBone { get; set; }
    public int HairBone { get; set; }
    public int HairMarker { get; set; }

    /// <summary>
    /// Resolves a mesh ID to an existing .c3 file path, trying all known conventions.
    /// Returns null if no file is found or a modern model exists.
    /// </summary>
    public string? ResolveMeshPath(int meshId)
    {
        return ResolveMeshPath(meshId, _contentBasePath, _modelBasePath, _meshIdToPath, _configManager);
    }

    private string? ResolveMeshPath(
        int meshId,
        string contentBasePath,
        string modelBasePath,
        IReadOnlyDictionary<int, string> meshPaths,
        ModelConfigManager? config)
    {
        foreach (var kind in new[] { "monsters", "npcs", "player" })
        {
            if (ContentFile.Exists(Path.Combine(
                    contentBasePath, "models", "modern", "characters", kind, meshId.ToString(), "model.glb")))
            {
                // Null here means a modern GLB exists, not that nothing was found. Callers must
                // not fall back to legacy files for this id.
                return null;
            }
        }
        // 1. Try config-driven mapping
        if (meshPaths.TryGetValue(meshId, out var path))
            return path;

        // 1.5. Monster IDs < 1000: look up Armor.ini to find the Mesh ID
        // and check OBJ.ini for its path. This handles cases where the
        // direct equipment ID (e.g. 4000000) isn't the OBJ.ini mesh ID.
        if (meshId > 0 && meshId < 1000)
        {
            var equipment = config?.ArmorConfig.GetEquipment(meshId * 1000000);
            if (equipment?.Parts.Count > 0 &&
                meshPaths.TryGetValue(equipment.Parts[0].MeshId, out var armorMeshPath))
            {
                return armorMeshPath;
            }
            // Last resort: direct equipment ID in OBJ.ini
            int directEquipId = meshId * 1000000;
            if (meshPaths.TryGetValue(directEquipId, out var directPath))
                return directPath;
        }
        
        // 2. Direct path patterns matching actual file locations
        int bodyId = meshId % 10000;
        if (bodyId is >= 1001 and <= 2999)
        {
            // Equipment bodies fold onto 1000 plus their last digit. For example, 2005 becomes
            // 1005, giving "1005/000/100.c3".
            int effectiveBodyId = bodyId >= 2000 ? 1000 + (bodyId % 10) : bodyId;
            string directPath2 = $"{effectiveBodyId}/000/100.c3";
            if (GameContentManager.IsInitialized && GameContentManager.FileExists($"Models/{directPath2}"))
                return directPath2;
        }

        // 3. Alternative resolution
        return ResolveAlternativeMeshPath(meshId, modelBasePath);
    }

    /// <summary>
    /// Loads model by ID asynchronously. Returns a Task that yields the prepared data.
    /// If mesh is already cached or not found, yields null immediately.
    /// </summary>
    public Task<PreparedModelData?> LoadModelByIdAsync(int meshId)
    {
        if (_characterMeshShutdown)
            return Task.FromResult<PreparedModelData?>(null);
        // A completed null task means the model is already available through LoadModelById.
        if (GetDiscoveredCachedModel(meshId) != null)
            return Task.FromResult<PreparedModelData?>(null);

        // The queue is recreated lazily after ClearCache, but not after shutdown, which returns
        // early above.
        _characterMeshPreparation ??= CreateCharacterMeshPreparation();
        return _characterMeshPreparation.Request(meshId);
    }
    
    /// <summary>
    /// Loads an entire .c3 model from a file path directly (not via mesh ID).
    /// Used for effect slots that reference full C3 files (e.g. FireStorm.c3
    /// containing multiple flame caster presets).
    /// Returns a task yielding mesh+animation data.
    /// </summary>
    public Task<PreparedModelData?> LoadModelByPathAsync(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return Task.FromResult<PreparedModelData?>(null);

        if (_modelCache.ContainsKey(filePath) || _modelCache.ContainsKey("c3:" + filePath))
            return Task.FromResult<PreparedModelData?>(null);

        string cacheKey = "path:" + filePath;
        // GetOrAdd shares one task per path. The entry is never removed here, so a failed null
        // result stays cached for that path.
        return _asyncModelLoads.GetOrAdd(cacheKey, _ =>
            Task.Run(() =>
            {
                try
                {
                    return _c3ModelLoader.PrepareCpuOnly(filePath);
                }
                catch (Exception ex)
                {
                    LogFile.Write($"[C3] LoadModelByPathAsync: Background load failed for {filePath}: {ex.Message}");
                    return (PreparedModelData?)null;
                }
            }));
    }
    
    /// <summary>
    /// Loads texture by ID asynchronously. Returns a Task that yields the prepared texture data.
    /// If texture is already cached or not found, yields null immediately.
    /// </summary>
    public Task<PreparedTextureData?> LoadTextureByIdAsync(int textureId)
    {
        if (!_textureIdToPath.TryGetValue(textureId, out var relativePath))
            return Task.FromResult<PreparedTextureData?>(null);
        if (_textureCache.ContainsKey(relativePath))
            return Task.FromResult<PreparedTextureData?>(null);

        string cacheKey = $"tex:{textureId}";
        // Tasks are keyed by texture id. The entry is dropped only when FinalizeAsyncTexture runs
        // for that id.
        return _asyncTextureLoads.GetOrAdd(cacheKey, _ =>
            Task.Run(() =>
            {
                try
                {
                    return _textureLoader.PrepareTextureCpuOnly(relativePath);
                }
                catch (Exception ex)
                {
                    LogFile.Write($"[C3] LoadTextureByIdAsync: Background load failed for texture {textureId}: {ex.Message}");
                    return (PreparedTextureData?)null;
                }
            }));
    }
    
    /// <summary>
    /// Finalizes a background-loaded model on the main thread.
    /// Creates GPU buffers from prepared data and caches the result.
    /// </summary>
    public LoadedModel? FinalizeAsyncModel(int meshId, PreparedModelData prepared)
    {
        // Character payloads go through the queue-aware path, which enforces task ownership.
        if (prepared is PreparedCharacterModelData characterModel)
            return FinalizeCharacterModel(meshId, characterModel);

        // If another path already produced this file, that model is reused and the duplicate
        // prepared data is dropped.
        if (_modelCache.TryGetValue(prepared.SourcePath, out var existing) ||
            _modelCache.TryGetValue("c3:" + prepared.SourcePath, out existing))
        {
            _characterMeshPreparation?.ReleasePrepared(meshId);
            return existing;
        }
        var model = _c3ModelLoader.FinalizePreparedModel(prepared);
        if (model != null)
        {
            // The result is registered under both the raw key and the "c3:" key, so LoadModel and
            // LoadC3Model each find it.
            _modelCache[prepared.SourcePath] = model;
            _modelCache["c3:" + prepared.SourcePath] = model;
        }
        _asyncModelLoads.TryRemove($"mesh:{meshId}", out _);
        _characterMeshPreparation?.ReleasePrepared(meshId);
        return model;
    }
    
    /// <summary>
    /// Finalizes a background-loaded texture on the main thread.
    /// Uploads pixel data to GPU and caches the result.
    /// </summary>
    public Texture2D? FinalizeAsyncTexture(int textureId, PreparedTextureData prepared)
    {
        // The upload happens even when the id has no path, and the texture is then returned
        // without being cached.
        var texture = _textureLoader.FinalizeTexture(prepared);
        if (texture != null && _textureIdToPath.TryGetValue(textureId, out var relativePath))
        {
            _textureCache[relativePath] = texture;
        }
        _asyncTextureLoads.TryRemove($"tex:{textureId}", out _);
        return texture;
    }

    /// <summary>
    /// Pre-loads commonly used assets.
    /// </summary>
    public void PreloadCommonAssets()
    {
    }
    
    /// <summary>
    /// Prepares an effect template by fully loading all .c3 models for its layers
    /// and parsing textures to RAM. Returns null if the effect is not in 3DEffect.ini.
    /// </summary>
    internal PreparedEffectTemplate? PrepareEffectTemplate(string effectId, CancellationToken token)
    {
        var effectDef = _configManager?.EffectConfig.GetEffect(effectId);
        if (effectDef == null) return null;
        var result = new PreparedEffectTemplate{Template = new RenraDex.Game.Rendering.Effects.EffectTemplate{Definition = effectDef}};
        foreach (var layer in effectDef.Layers)
        {
            // Cancellation is checked per layer and per candidate, so an abandoned template stops
            // between file reads.
            token.ThrowIfCancellationRequested();
            // Load model parts for this layer (CPU-only, no GPU resources)
            var subModels = PrepareEffectModels(layer.EffectMeshId, token, out bool standard);
            // A layer with no models is dropped entirely, and no texture is prepared for it.
            if (subModels.Count == 0) continue;

            // Resolve and prepare the layer texture
            string? texPath = _textureIdToPath.GetValueOrDefault(layer.TextureId);
            PreparedTextureData? preparedTexture = null;
            if (texPath != null)
            {
                foreach (var candidate in EffectTextureCandidates(texPath))
                {
                    token.ThrowIfCancellationRequested();
                    byte[]? bytes = ReadEffectAsset(candidate);
                    if (bytes == null) continue;
                    try { preparedTexture = _textureLoader.PrepareEffectTexture(bytes, candidate); }
                    catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { preparedTexture = null; }
                    if (preparedTexture != null) break;
                }
            }

            // A missing texture counts as opaque, which allows the InvSourceColor additive case.
            bool opaqueTexture = preparedTexture == null || TextureLoader.EffectTextureIsFullyOpaque(preparedTexture);

            // Apply blend modes to sub-models
            foreach (var sub in subModels)
            {
                sub.RenderProperties.SourceBlend = layer.SourceBlend;
                sub.RenderProperties.DestBlend = layer.DestBlend;
                // The single-model fallbacks keep their parsed additive flag. Only standard
                // multi-part results are recomputed.
                if (!standard)
                {
                    sub.RenderProperties.Additive =
                        (layer.SourceBlend == BlendMode.SourceAlpha && layer.DestBlend == BlendMode.One)
                        || (opaqueTexture && layer.SourceBlend == BlendMode.SourceAlpha
                            && layer.DestBlend == BlendMode.InvSourceColor);
                }
                sub.RenderProperties.TwoSided = true;
            }

            var data = new RenraDex.Game.Rendering.Effects.EffectLayerData
            {
                SubModels = subModels,
                SourceBlend = layer.SourceBlend,
                DestBlend = layer.DestBlend,
                Scale = layer.Scale / 100f,
            };
            result.Template.Layers.Add(data);
            result.Layers.Add(new PreparedEffectLayer
            {
                Layer = data,
                TextureKey = texPath,
                Texture = preparedTexture,
            });
        }
        // A template with no usable layers returns null, the same as an unknown effect.
        if (result.Layers.Count == 0) return null;
        Effects.Effect3DSystem.ConfigureProjectileRootMotion(result.Template);
        return result;
    }

    private List<LoadedModel> PrepareEffectModels(int meshId, CancellationToken token, out bool singleFallback)
    {
        singleFallback = false;
        if (_meshIdToPath.TryGetValue(meshId, out var relativePath))
        {
            string c3Path = Path.ChangeExtension(relativePath, ".c3").Replace('\\', '/');
            var attempts = new List<string>
            {
                Path.Combine(_modelBasePath, c3Path),
                Path.Combine(_contentBasePath, c3Path.StartsWith("c3/", StringComparison.OrdinalIgnoreCase) ? c3Path[3..] : c3Path),
            };
            if (c3Path.StartsWith("c3/effect/", StringComparison.OrdinalIgnoreCase))
                attempts.Add(Path.Combine(_contentBasePath, "legacyeffect/" + c3Path[10..]));

            foreach (var diskPath in attempts)
            {
                token.ThrowIfCancellationRequested();
                byte[]? bytes = ReadEffectAsset(diskPath);
                if (bytes == null) continue;
                var standardParts = _c3ModelLoader.PrepareEffectParts(bytes, diskPath);
                if (standardParts.Count > 0) return standardParts;
                // The first readable catalog file decides the result. If it parses to zero parts,
                // later catalog locations are not tried.
                break;
            }
        }

        // Every path from here on sets the flag, including the empty result.
        singleFallback = true;
        foreach (var fallbackPath in RenraDex.Game.Rendering.Effects.EffectLegacyModelPaths.NumericFallbacks(meshId))
        {
            token.ThrowIfCancellationRequested();
            var diskPath = Path.Combine(_modelBasePath, fallbackPath);
            byte[]? bytes = ReadEffectAsset(diskPath);
            if (bytes == null) continue;
            var model = _c3ModelLoader.PrepareSingleEffectModel(bytes, diskPath);
            if (model != null) return new List<LoadedModel> { model };
        }

        // Retain the original legacy conventions as a compatibility fallback, but after
        // the catalog path above so an unlisted numeric binding cannot shadow an effect.
        if (relativePath != null)
        {
            string c3Path = Path.ChangeExtension(relativePath, ".c3").Replace('\\', '/');
            string normalized = c3Path.StartsWith("c3/", StringComparison.OrdinalIgnoreCase) ? c3Path[3..] : "c3/" + c3Path;
            foreach (var fallbackMesh in new[]
            {
                Path.Combine(_modelBasePath, c3Path),
                Path.Combine(_modelBasePath, normalized),
                Path.Combine(_contentBasePath, c3Path.StartsWith("c3/", StringComparison.OrdinalIgnoreCase) ? c3Path[3..] : c3Path),
            })
            {
                token.ThrowIfCancellationRequested();
                byte[]? compatibilityBytes = ReadEffectAsset(fallbackMesh);
                if (compatibilityBytes == null) continue;
                var compatibilityModel = _c3ModelLoader.PrepareSingleEffectModel(compatibilityBytes, fallbackMesh);
                if (compatibilityModel != null) return new List<LoadedModel> { compatibilityModel };
            }
        }
        return new List<LoadedModel>();
    }

    private IEnumerable<string> EffectTextureCandidates(string path)
    {
        path = path.Replace('\\', '/');
        var variants = new List<string> { path };
        if (path.StartsWith("c3/texture/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("c3/hair/", StringComparison.OrdinalIgnoreCase))
            variants.Add(path[3..]);
        else if (path.StartsWith("texture/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("hair/", StringComparison.OrdinalIgnoreCase))
            variants.Add("c3/" + path);
        else if (path.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
            variants.Add(path[5..]);

        foreach (var variant in variants)
        {
            // For each variant, the packaged path is tried first, then the path without "c3/",
            // then the texture root. Content and legacyeffect locations follow after all variants.
            yield return $"Models/{variant}";
            if (variant.StartsWith("c3/", StringComparison.OrdinalIgnoreCase))
                yield return $"Models/{variant[3..]}";
            yield return Path.IsPathRooted(variant) ? variant : Path.Combine(_textureBasePath, variant);
        }
        foreach (var variant in variants)
            yield return Path.Combine(_contentBasePath, variant.StartsWith("c3/", StringComparison.OrdinalIgnoreCase) ? variant[3..] : variant);
        foreach (var variant in variants)
        {
            if (variant.StartsWith("c3/effect/", StringComparison.OrdinalIgnoreCase))
                yield return Path.Combine(_contentBasePath, "legacyeffect/" + variant[10..]);
        }
    }

    private static byte[]? ReadEffectAsset(string path)
    {
        if (GameContentManager.IsInitialized)
        {
            // Rooted paths under the content root are turned into package paths. One that stays
            // rooted falls through to the disk read.
            string chunkPath = Path.IsPathRooted(path)
                ? GameContentManager.GetRelativePath(path)
                : path;
            if (!Path.IsPathRooted(chunkPath))
                return GameContentManager.ReadFileForBackground(chunkPath, MaxEffectAssetBytes);
        }
        if (!File.Exists(path)) return null;
        using var file = File.OpenRead(path);
        // The size is checked before copying, so an oversized file throws instead of being
        // buffered.
        if (file.Length > MaxEffectAssetBytes)
            throw new InvalidDataException("Effect asset exceeds the background read limit.");
        using var memory = new MemoryStream();
        file.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Uploads a prepared effect texture only when a renderable worker selects it.
    /// A missing prepared resource falls back to the shared checkerboard texture.
    /// </summary>
    internal Texture2D FinalizeEffectTexture(string? key, PreparedTextureData? prepared)
    {
        // A texture cached under its key wins over the newly prepared data, which is then not
        // uploaded.
        if (key != null && _textureCache.TryGetValue(key, out var cached))
            return cached;
        if (prepared == null)
            return _missingTexture;
        var texture = _textureLoader.FinalizeTexture(prepared);
        if (texture != null && key != null)
            _textureCache[key] = texture;
        return texture ?? _missingTexture;
    }

    internal int LegacyAnimationGeneration { get; private set; }
    private CharacterTexturePreparationQueue<LegacyAnimationResult>? _legacyAnimations;
    private Dictionary<int, string>? _legacyMotionPaths;
    private readonly Dictionary<string, Task<LegacyAnimationResult>> _cachedLegacyAnimationTasks = new();
    private bool _legacyAnimationShutdown;

    private void InitializeLegacyAnimations()
    {
        ResetLegacyAnimations();
        _legacyAnimationShutdown = false;
        _legacyMotionPaths = _configManager == null ? new() : new(_configManager.MotionConfig.MotionPaths);
        var content = _contentBasePath; var models = _modelBasePath; var loader = _c3ModelLoader;
        _legacyAnimations = new(
            (key, token) => {
                var preparation = new LegacyCharacterModelPreparation(content, models, loader);
                // A key is a newline-separated list of candidate paths. The first model with at
                // least one animation wins.
                foreach (var candidate in key.Split('\n'))
                {
                    token.ThrowIfCancellationRequested();
                    // This marker means the body model carries the animation itself. It resolves
                    // without loading any file.
                    if (candidate == "@body-embedded")
                        return new LegacyAnimationResult(null, true);
                    var model = preparation.Mapped(candidate);
                    if (model != null && model.Animations.Count > 0)
                        return new LegacyAnimationResult(model.Animations[0], false);
                }
                return null;
            },
            64);
    }

    private void ResetLegacyAnimations()
    {
        // The generation is bumped on every reset, so holders of older plans can tell they belong
        // to a replaced catalog.
        LegacyAnimationGeneration++;
        _legacyAnimations?.Dispose(); _legacyAnimations = null;
        _legacyMotionPaths = null;
        _cachedLegacyAnimationTasks.Clear();
    }
    private void DisposeLegacyAnimations()
    {
        ResetLegacyAnimations();
        _legacyAnimationShutdown = true;
    }

    internal LegacyAnimationPlan CreateLegacyAnimationPlan(
        int body, int bodyCode, int weapon, string? folder, AnimationType requested,
        int action, int run, bool hasEmbedded)
    {
        // LoadSettings immediately replaces the catalog; a foreground animation request
        // must not assume the load queue has observed that transition yet.
        if (_legacyAnimations == null && !_legacyAnimationShutdown)
            InitializeLegacyAnimations();
        return LegacyAnimationPlan.Create(
            body, bodyCode, weapon, folder, requested, action, run, hasEmbedded,
            _legacyMotionPaths ?? new Dictionary<int, string>());
    }

    /// <summary>
    /// Returns an immediately completed task for a result already available from the
    /// model cache; otherwise queues the plan's paths for background preparation.
    /// </summary>
    internal Task<LegacyAnimationResult>? RequestLegacyAnimation(
        LegacyAnimationPlan plan, Task<LegacyAnimationResult>? previous = null)
    {
        if (_legacyAnimationShutdown) return null;
        if (_legacyAnimations == null) InitializeLegacyAnimations();
        // Completed tasks are reused by key, so repeated plans get the same task instance, which
        // TryGetLegacyAnimation relies on.
        if (_cachedLegacyAnimationTasks.TryGetValue(plan.Key, out var completed))
            return completed;
        if (previous?.IsCompletedSuccessfully == true && _legacyAnimations!.IsCurrent(plan.Key, previous))
            return previous;
        foreach (var candidate in plan.Paths)
        {
            LegacyAnimationResult? result;
            if (candidate == "@body-embedded")
                result = new LegacyAnimationResult(null, true);
            else if (_modelCache.TryGetValue(candidate, out var model))
            {
                // A cached model without animations is skipped. A candidate missing from the cache
                // stops the scan and goes to the queue, preserving candidate priority.
                if (model.Animations.Count == 0) continue;
                result = new LegacyAnimationResult(model.Animations[0], false);
            }
            else break;
            var task = Task.FromResult(result);
            // The cache holds at most 64 entries. The first key in enumeration order is evicted,
            // which is not guaranteed to be the oldest.
            if (_cachedLegacyAnimationTasks.Count >= 64)
                _cachedLegacyAnimationTasks.Remove(_cachedLegacyAnimationTasks.Keys.First());
            _cachedLegacyAnimationTasks.Add(plan.Key, task);
            return task;
        }
        return _legacyAnimations!.Request(plan.Key);
    }

    /// <summary>
    /// Returns true only for a cached task or one the queue allows to finalize.
    /// A stale or queued result waits without replacing the installed animation.
    /// </summary>
    internal bool TryGetLegacyAnimation(
        LegacyAnimationPlan plan, Task<LegacyAnimationResult> task, out LegacyAnimationResult result)
    {
        result = null!;
        if (_legacyAnimationShutdown || !task.IsCompletedSuccessfully) return false;
        // A task is accepted if it is the cached instance for the key, or if the queue allows it
        // to finalize.
        if (!(_cachedLegacyAnimationTasks.TryGetValue(plan.Key, out var cached) && ReferenceEquals(cached, task)) &&
            _legacyAnimations?.CanFinalize(plan.Key, task) != true)
            return false;
        result = task.Result;
        return true;
    }

    internal int LegacyHairGeneration { get; private set; }
    private CharacterTexturePreparationQueue<PreparedModelData>? _legacyHairModels;
    /// <summary>
    /// Hair paths are compared case-sensitively, unlike the character texture set.
    /// </summary>
    private readonly HashSet<string> _missingLegacyHairModels = new(StringComparer.Ordinal);
    private bool _legacyHairShutdown;
    private void InitializeLegacyHair()
    {
        ResetLegacyHair();
        _legacyHairShutdown = false;
        var content = _contentBasePath; var models = _modelBasePath; var loader = _c3ModelLoader;
        _legacyHairModels = new(
            (path, token) => {
                token.ThrowIfCancellationRequested();
                return new LegacyCharacterModelPreparation(content, models, loader).DirectPath(path);
            },
            16);
    }
    private void ResetLegacyHair()
    {
        LegacyHairGeneration++;
        _legacyHairModels?.Dispose(); _legacyHairModels = null;
        _missingLegacyHairModels.Clear();
    }
    private void DisposeLegacyHair()
    {
        ResetLegacyHair();
        _legacyHairShutdown = true;
    }
    private bool IsKnownMissingHairModel(string path)
        => _missingLegacyHairModels.Contains(path);
    internal Task<PreparedModelData?>? RequestLegacyHairModel(
        string path, Task<PreparedModelData?>? previous = null)
    {
        if (_legacyHairShutdown)
            return null;
        // A hair model already cached or known missing needs no work. Callers then finalize it
        // through the cache.
        if (_modelCache.ContainsKey("c3:" + path) || IsKnownMissingHairModel(path))
            return Task.FromResult<PreparedModelData?>(null);
        if (_legacyHairModels == null)
            InitializeLegacyHair();
        if (previous?.IsCompletedSuccessfully == true &&
            _legacyHairModels!.IsCurrent(path, previous))
            return previous;
        return _legacyHairModels!.Request(path);
    }

    /// <summary>Returns true when the path is known missing or its model finalized.</summary>
    internal bool TryFinalizeLegacyHairModel(
        string path, Task<PreparedModelData?> task)
    {
        if (_legacyHairShutdown)
            return false;
        if (_modelCache.ContainsKey("c3:" + path) || IsKnownMissingHairModel(path))
            return true;
        if (_legacyHairModels?.CanFinalize(path, task) != true)
            return false;
        if (task.Result == null)
            _missingLegacyHairModels.Add(path);
        else
        {
            var model = _c3ModelLoader.FinalizePreparedModel(task.Result);
            if (model == null)
            {
                // A failed upload keeps the claim for a retry, and Release is skipped.
                _legacyHairModels.DelayRetry(path, task);
                return false;
            }
            _modelCache["c3:" + path] = model;
        }
        _legacyHairModels.Release(path, task);
        return true;
    }
    internal int NpcMotionGeneration { get; private set; }
    private CharacterTexturePreparationQueue<PreparedModelData>? _npcMotions;
    private bool _npcMotionsShutdown;
    private void InitializeNpcMotions()
    {
        ResetNpcMotions();
        _npcMotionsShutdown = false;
        var content = _contentBasePath; var models = _modelBasePath; var loader = _c3ModelLoader;
        _npcMotions = new(
            (path, token) => {
                token.ThrowIfCancellationRequested();
                return new LegacyCharacterModelPreparation(content, models, loader).Mapped(path);
            },
            64);
    }
    private void ResetNpcMotions()
    {
        NpcMotionGeneration++;
        _npcMotions?.Dispose(); _npcMotions = null;
    }
    private void DisposeNpcMotions()
    {
        ResetNpcMotions();
        _npcMotionsShutdown = true;
    }
    internal NpcMotionPreparation CaptureNpcMotions(int lookfaceId)
    {
        if (_npcMotions == null && !_npcMotionsShutdown)
            InitializeNpcMotions();
        var sourceType = _configManager?.GetNpcType(lookfaceId);
        // Only the motion-related fields are copied, so the capture does not share the config's
        // object.
        var type = sourceType == null ? null : new NpcTypeDefinition
        {
            TypeId = sourceType.TypeId,
            Name = sourceType.Name,
            StandByMotion = sourceType.StandByMotion,
            BlazeMotion = sourceType.BlazeMotion,
            RestMotion = sourceType.RestMotion,
        };
        // The generation is captured with the paths, so callers can detect a catalog swap.
        return new(NpcMotionGeneration, type,
        [
            MotionPath(type?.StandByMotion ?? 0),
            MotionPath(type?.BlazeMotion ?? 0),
            MotionPath(type?.RestMotion ?? 0),
        ]);
    }
    internal Task<PreparedModelData?>? RequestNpcMotion(string path, Task<PreparedModelData?>? previous = null)
    {
        if (_npcMotionsShutdown)
            return null;
        if (_modelCache.ContainsKey(path))
            return Task.FromResult<PreparedModelData?>(null);
        if (_npcMotions == null)
            InitializeNpcMotions();
        if (previous?.IsCompletedSuccessfully == true && _npcMotions!.IsCurrent(path, previous))
            return previous;
        return _npcMotions!.Request(path);
    }

    /// <summary>
    /// Ids are compared as long values but narrowed to int for lookup. Zero or negative ids mean no
    /// motion.
    /// </summary>
    private string? MotionPath(long id)
        => id > 0 ? _configManager?.GetMotionPath((int)id) : null;

    /// <summary>
    /// Publishes a prepared motion only for its current task. A missing file is
    /// a permanent success; a valid file whose upload failed is retried.
    /// </summary>
    internal bool TryFinalizeNpcMotion(string path, Task<PreparedModelData?> task, out LoadedModel? model)
    {
        model = null;
        if (_npcMotionsShutdown)
            return false;
        if (_modelCache.TryGetValue(path, out model))
            return true;
        if (_npcMotions?.CanFinalize(path, task) != true)
            return false;
        if (task.Result == null)
            return true;
        model = _c3ModelLoader.FinalizePreparedModel(task.Result);
        if (model == null)
        {
            _npcMotions.DelayRetry(path, task);
            return false;
        }
        _modelCache[path] = model;
        _npcMotions.Release(path, task);
        return true;
    }

    /// <summary>
    /// Finalizes prepared character data once, reusing any model already cached
    /// under one of its keys, and registers the result under all of its cache keys.
    /// </summary>
    private LoadedModel? FinalizeRelatedModel(PreparedCharacterModelData data)
    {
        LoadedModel? model = null;
        foreach (var cacheKey in data.CacheKeys)
        {
            if (_modelCache.TryGetValue(cacheKey, out model))
                break;
        }
        // The model is uploaded only if no key already has one. The result is then registered
        // under every key, including ones that were missing.
        model ??= _c3ModelLoader.FinalizePreparedModel(data);
        if (model != null)
        {
            foreach (var cacheKey in data.CacheKeys)
                _modelCache[cacheKey] = model;
        }
        return model;
    }
    
    /// <summary>
    /// Resets the background queues and disposes all cached models and textures.
    /// </summary>
    public void ClearCache()
    {
        // The queues are reset before disposal, so no worker result can be published into caches
        // that are being torn down.
        ResetCharacterMeshDiscovery();
        ResetCharacterTextureDiscovery();
        ResetLegacyAnimations();
        ResetLegacyHair();
        ResetNpcMotions();
        // Models can sit under several keys, so the same instance may be disposed more than once
        // here.
        foreach (var model in _modelCache.Values)
            model.Dispose();
        _modelCache.Clear();
        
        foreach (var texture in _textureCache.Values)
            texture.Dispose();
        _textureCache.Clear();
    }
    
    /// <summary>
    /// Gets memory usage statistics.
    /// </summary>
    public (int Models, int Textures, long VertexMemory) GetCacheStats()
    {
        long vertexMemory = 0;
        foreach (var model in _modelCache.Values)
            foreach (var mesh in model.Meshes)
            {
                // This is a rough estimate. It assumes 48 bytes per vertex and 16-bit indices, and
                // treats every texture as 4 bytes per pixel regardless of its compressed format.
                vertexMemory += mesh.VertexBuffer.VertexCount * 48; // estimated 48 bytes per vertex
                vertexMemory += mesh.IndexBuffer.IndexCount * 2;
            }
        
        foreach (var texture in _textureCache.Values)
            vertexMemory += texture.Width * texture.Height * 4;
        
        return (_modelCache.Count, _textureCache.Count, vertexMemory);
    }
    
    private void CreateFallbackTextures()
    {
        _missingTexture = _textureLoader.CreateCheckerboardTexture(64, 64, Color.Magenta, Color.Black, 8);
        _errorTexture = _textureLoader.CreateCheckerboardTexture(64, 64, Color.Red, Color.Yellow, 8);
    }
    
    public void Dispose()
    {
        // ClearCache resets the queues, and the Dispose calls that follow then set the shutdown
        // flags, so later requests return null.
        ClearCache();
        DisposeCharacterMeshDiscovery();
        DisposeCharacterTextureDiscovery();
        DisposeLegacyAnimations();
        DisposeLegacyHair();
        DisposeNpcMotions();
        _missingTexture?.Dispose();
        _errorTexture?.Dispose();
    }
}
