using RenraDex.Core.Content;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps
{
    /// <summary>
    /// Cover library that loads cover metadata from coverset JSON files.
    /// Coverset JSON files contain hotspot/overlap/position data for all covers.
    /// </summary>
    public class CoverLibrary
    {
        // Store coverset metadata
        private readonly Dictionary<string, CoversetMetadata> _coversets = new();

        // Index covers by name for fast lookup
        private readonly Dictionary<string, CoverLocation> _coverLookup = new(StringComparer.OrdinalIgnoreCase);

        // Normalized index (handles .tga, .png, .dds extensions)
        private readonly Dictionary<string, CoverLocation> _normalizedLookup = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Gets all loaded coverset IDs.</summary>
        public IEnumerable<string> CoversetIds => _coversets.Keys;

        /// <summary>Gets the number of loaded coversets.</summary>
        public int CoversetCount => _coversets.Count;

        /// <summary>Gets the total number of cover entries across all coversets.</summary>
        public int TotalCoverCount => _coverLookup.Count;

        /// <summary>
        /// Loads all coverset JSON files from a directory.
        /// </summary>
        public void LoadFromDirectory(string coversetsPath)
        {
            LogFile.Write($"[CoverLibrary] LoadFromDirectory called with path: {coversetsPath}");

            // A missing directory is only logged, so the library stays empty and no exception is
            // thrown.
            if (!ContentFile.DirectoryExists(coversetsPath))
            {
                LogFile.Write($"[CoverLibrary] ERROR: Coversets directory not found: {coversetsPath}");
                return;
            }

            // Only the top directory is read; coversets in subfolders are ignored.
            var jsonFiles = ContentFile.GetFiles(coversetsPath, "*.json", SearchOption.TopDirectoryOnly);
            LogFile.Write($"[CoverLibrary] Found {jsonFiles.Length} coverset JSON files in {coversetsPath}");

            foreach (var jsonPath in jsonFiles)
            {
                // One bad file is logged and skipped so that the remaining coversets still load.
                try
                {
                    LoadCoversetJson(jsonPath);
                }
                catch (Exception ex)
                {
                    LogFile.Write($"[CoverLibrary] Failed to load coverset '{jsonPath}': {ex.Message}");
                }
            }

            LogFile.Write($"[CoverLibrary] Loaded {_coversets.Count} coversets with {_coverLookup.Count} total covers");

            // Log some sample cover names for debugging
            if (_coverLookup.Count > 0)
            {
                // Dictionary key order is not guaranteed, so these samples are arbitrary.
                var sampleNames = _coverLookup.Keys.Take(10).ToList();
                LogFile.Write($"[CoverLibrary] Sample cover names: {string.Join(", ", sampleNames)}");
            }
        }

        /// <summary>
        /// Loads a coverset from JSON content directly.
        /// </summary>
        public void LoadFromJsonContent(string coversetId, string jsonContent)
        {
            try
            {
                // Parse errors are swallowed and logged, so the caller cannot tell whether the
                // load succeeded.
                var coversetJson = JsonSerializer.Deserialize<CoversetJsonData>(jsonContent);
                if (coversetJson != null)
                {
                    AddCoversetFromJson(coversetId, coversetJson);
                }
            }
            catch (Exception ex)
            {
                LogFile.Write($"[CoverLibrary] Failed to parse coverset '{coversetId}': {ex.Message}");
            }
        }

        private void LoadCoversetJson(string jsonPath)
        {
            var jsonContent = ContentFile.ReadAllText(jsonPath);
            // A null read or null deserialization result skips the file silently; only thrown
            // exceptions reach the caller's log.
            if (jsonContent == null) return;

            var coversetJson = JsonSerializer.Deserialize<CoversetJsonData>(jsonContent);
            if (coversetJson == null) return;

            // The coverset id comes from the file name, so "Stone.json" registers as "Stone".
            var coversetId = Path.GetFileNameWithoutExtension(jsonPath);
            AddCoversetFromJson(coversetId, coversetJson);
        }

        /// <summary>
        /// Covers are added to the global indexes one by one before the coverset itself is stored,
        /// so an exception partway through leaves earlier covers indexed without any coverset
        /// entry.
        /// </summary>
        private void AddCoversetFromJson(string coversetId, CoversetJsonData coversetJson)
        {
            // Create coverset metadata
            var coversetInfo = new CoversetMetadata
            {
                Id = coversetId,
                AtlasWidth = coversetJson.AtlasWidth,
                AtlasHeight = coversetJson.AtlasHeight,
                Pages = coversetJson.Pages.Select(p => new CoversetPageMetadata
                {
                    Name = p.Name,
                    Width = p.Width,
                    Height = p.Height
                }).ToList(),
                Covers = new Dictionary<string, CoverInfo>(StringComparer.OrdinalIgnoreCase)
            };

            // Parse covers
            foreach (var coverJson in coversetJson.Covers)
            {
                // Duplicate names within one coverset overwrite each other in its own map, with
                // the last one kept.
                var coverInfo = new CoverInfo
                {
                    Name = coverJson.Name,
                    PageIndex = coverJson.Page,
                    AtlasX = coverJson.AtlasX,
                    AtlasY = coverJson.AtlasY,
                    Width = coverJson.Width,
                    Height = coverJson.Height,
                    HotspotX = coverJson.HotspotX,
                    HotspotY = coverJson.HotspotY,
                    OverlapX = coverJson.OverlapX,
                    OverlapY = coverJson.OverlapY
                };

                // Store in coverset metadata
                coversetInfo.Covers[coverJson.Name] = coverInfo;

                // Create lookup entry
                var location = new CoverLocation
                {
                    CoversetId = coversetId,
                    CoverInfo = coverInfo
                };

                // Index by exact name (only if not already present)
                var exactName = coverJson.Name;
                // First loaded wins across coversets, so a duplicate name resolves to whichever
                // file was loaded first; file order decides this.
                if (!_coverLookup.ContainsKey(exactName))
                {
                    _coverLookup[exactName] = location;
                }

                // Index by normalized name (lowercase, strip extension)
                var normalizedName = NormalizeCoverName(coverJson.Name);
                // The normalized key strips a single .tga/.dds/.png suffix, so "Tree.tga" and
                // "tree.png" share one slot.
                if (!_normalizedLookup.ContainsKey(normalizedName))
                {
                    _normalizedLookup[normalizedName] = location;
                }

                // Also index with coverset prefix for prefixed lookups (only if not already present)
                var prefixedName = $"{coversetId}_{coverJson.Name}";
                if (!_coverLookup.ContainsKey(prefixedName))
                {
                    _coverLookup[prefixedName] = location;
                }

                var prefixedNormalized = NormalizeCoverName(prefixedName);
                if (!_normalizedLookup.ContainsKey(prefixedNormalized))
                {
                    _normalizedLookup[prefixedNormalized] = location;
                }
            }

            // This replaces existing metadata with the same id, but entries in the global indexes
            // from the older load stay in place.
            _coversets[coversetId] = coversetInfo;
        }

        /// <summary>
        /// Normalizes a cover name by removing extensions and converting to lowercase.
        /// </summary>
        private static string NormalizeCoverName(string name)
        {
            // Only one known suffix is removed; "x.tga.png" becomes "x.tga".
            var normalized = name.ToLowerInvariant();
            if (normalized.EndsWith(".tga")) normalized = normalized[..^4];
            else if (normalized.EndsWith(".dds")) normalized = normalized[..^4];
            else if (normalized.EndsWith(".png")) normalized = normalized[..^4];
            return normalized;
        }

        /// <summary>
        /// Gets cover info by cover name only (searches all coversets).
        /// Tries exact match first, then normalized match (handles different extensions).
        /// </summary>
        public bool TryGetCover(string coverName, out CoverLocation? location)
        {
            // Try exact match first
            if (_coverLookup.TryGetValue(coverName, out location))
            {
                return true;
            }

            // Try normalized match (handles .tga, .png, .dds extension differences)
            var normalizedName = NormalizeCoverName(coverName);
            // A normalized hit may come from a different extension, e.g. "rock.dds" finding
            // "rock.tga".
            if (_normalizedLookup.TryGetValue(normalizedName, out location))
            {
                return true;
            }

            location = null;
            return false;
        }

        /// <summary>
        /// Gets cover info by coverset and cover name.
        /// </summary>
        public bool TryGetCover(string coversetId, string coverName, out CoverLocation? location)
        {
            // Searches only within the named coverset, and the id is matched case-sensitively.
            if (_coversets.TryGetValue(coversetId, out var metadata))
            {
                if (metadata.Covers.TryGetValue(coverName, out var coverInfo))
                {
                    location = new CoverLocation
                    {
                        CoversetId = coversetId,
                        CoverInfo = coverInfo
                    };
                    return true;
                }

                // Try normalized match
                var normalizedName = NormalizeCoverName(coverName);
                // This second lookup always repeats the result of the first; the linear scan that
                // follows runs for every normalized miss.
                if (_coversets.TryGetValue(coversetId, out metadata))
                {
                    // Returns the first match in dictionary order when several names normalize to
                    // the same key.
                    foreach (var (name, info) in metadata.Covers)
                    {
                        if (NormalizeCoverName(name) == normalizedName)
                        {
                            location = new CoverLocation
                            {
                                CoversetId = coversetId,
                                CoverInfo = info
                            };
                            return true;
                        }
                    }
                }
            }

            location = null;
            return false;
        }

        /// <summary>
        /// Resolves a texture path like "maps/covers/Coverset_ImageName" to its coverset and cover.
        /// </summary>
        public bool TryResolveTexturePath(string texturePath, out CoverLocation? location)
        {
            if (string.IsNullOrEmpty(texturePath))
            {
                location = null;
                return false;
            }

            // Backslashes become forward slashes so that Windows-style paths match the prefixes
            // below.
            var normalized = texturePath.Replace('\\', '/');
            LogFile.Write($"[CoverLibrary] TryResolveTexturePath: '{texturePath}' -> normalized: '{normalized}'");

            // Handle formats like "maps/covers/Coverset_ImageName"
            if (normalized.StartsWith("maps/covers/", StringComparison.OrdinalIgnoreCase))
            {
                // The remainder is matched without any extension removed, unlike the scene branch.
                var path = normalized.Substring("maps/covers/".Length);

                // Try to split into coverset and cover name
                var separatorIndex = path.LastIndexOf('_');
                if (separatorIndex > 0)
                {
                    var possibleCoversetId = path.Substring(0, separatorIndex);
                    var possibleCoverName = path.Substring(separatorIndex + 1);

                    if (TryGetCover(possibleCoversetId, possibleCoverName, out location))
                    {
                        return true;
                    }

                    // Fall back to just cover name
                    if (TryGetCover(possibleCoverName, out location))
                    {
                        return true;
                    }
                }

                // Try whole path as cover name
                if (TryGetCover(path, out location))
                {
                    return true;
                }
            }

            // Handle "maps/puzzles/..." format for puzzle covers
            if (normalized.StartsWith("maps/puzzles/", StringComparison.OrdinalIgnoreCase))
            {
                var path = normalized.Substring("maps/puzzles/".Length);
                if (TryGetCover(path, out location))
                {
                    return true;
                }
                // Also try with the "Puzzle" prefix
                if (TryGetCover("Puzzle" + path, out location))
                {
                    return true;
                }
            }

            // Handle "maps/scenes/MapXXX_noXX" format for scene covers
            // Strip the extension if present (e.g., ".scene") before lookup
            if (normalized.StartsWith("maps/scenes/", StringComparison.OrdinalIgnoreCase))
            {
                var path = normalized.Substring("maps/scenes/".Length);
                // Strip .scene extension if present (case-insensitive)
                if (path.EndsWith(".scene", StringComparison.OrdinalIgnoreCase))
                {
                    // Only ".scene" is removed here; other extensions pass through to the lookups
                    // below.
                    path = path.Substring(0, path.Length - ".scene".Length);
                }
                if (TryGetCover(path, out location))
                {
                    return true;
                }
                // Also try with .tga extension (scene names may have different extensions)
                if (TryGetCover(path + ".tga", out location))
                {
                    return true;
                }
            }

            // Handle simple names (e.g., "map1948_cloud01" or "map1948_cloud01.scene")
            if (!normalized.Contains("/"))
            {
                LogFile.Write($"[CoverLibrary] Simple name lookup for: '{normalized}'");
                if (TryGetCover(normalized, out location))
                {
                    LogFile.Write($"[CoverLibrary] Found '{normalized}' -> coverset '{location!.CoversetId}', cover '{location.CoverInfo.Name}'");
                    return true;
                }
                // Also try without extension (e.g., "map1948_cloud01.scene" → "map1948_cloud01")
                var nameWithoutExtension = Path.GetFileNameWithoutExtension(normalized);
                LogFile.Write($"[CoverLibrary] Trying without extension: '{nameWithoutExtension}'");
                if (TryGetCover(nameWithoutExtension, out location))
                {
                    LogFile.Write($"[CoverLibrary] Found '{nameWithoutExtension}' -> coverset '{location!.CoversetId}', cover '{location.CoverInfo.Name}'");
                    return true;
                }
                // Also try stripping .scene extension if present
                if (normalized.EndsWith(".scene", StringComparison.OrdinalIgnoreCase))
                {
                    var nameWithoutSceneExtension = normalized.Substring(0, normalized.Length - ".scene".Length);
                    LogFile.Write($"[CoverLibrary] Trying scene name: '{nameWithoutSceneExtension}'");
                    if (TryGetCover(nameWithoutSceneExtension, out location))
                    {
                        LogFile.Write($"[CoverLibrary] Found scene '{nameWithoutSceneExtension}' -> coverset '{location!.CoversetId}'");
                        return true;
                    }
                    // Also try with .tga added
                    if (TryGetCover(nameWithoutSceneExtension + ".tga", out location))
                    {
                        LogFile.Write($"[CoverLibrary] Found scene '{nameWithoutSceneExtension}.tga' -> coverset '{location!.CoversetId}'");
                        return true;
                    }
                }
                LogFile.Write($"[CoverLibrary] Simple name lookup FAILED for: '{normalized}'");
            }

            // Out value is null on every failure path.
            location = null;
            return false;
        }

        /// <summary>
        /// Gets coverset metadata by ID.
        /// </summary>
        public CoversetMetadata? GetCoverset(string coversetId)
        {
            return _coversets.TryGetValue(coversetId, out var metadata) ? metadata : null;
        }

        /// <summary>
        /// Gets all covers in a coverset.
        /// </summary>
        public IReadOnlyDictionary<string, CoverInfo>? GetCovers(string coversetId)
        {
            return _coversets.TryGetValue(coversetId, out var metadata) ? metadata.Covers : null;
        }

        /// <summary>
        /// Gets a coverset definition for backward compatibility.
        /// </summary>
        public CoversetDefinition? GetCoversetDefinition(string coversetId)
        {
            if (_coversets.TryGetValue(coversetId, out var metadata))
            {
                // Builds a new object on every call; changes made to it do not flow back into the
                // library.
                return new CoversetDefinition
                {
                    Id = metadata.Id,
                    TexturePath = $"Coversets/{metadata.Id}",
                    AtlasWidth = metadata.AtlasWidth,
                    AtlasHeight = metadata.AtlasHeight,
                    Covers = metadata.Covers.Values.ToList()
                };
            }
            return null;
        }

        /// <summary>
        /// Gets all coverset definitions.
        /// </summary>
        public IReadOnlyDictionary<string, CoversetDefinition> GetAllCoversetDefinitions()
        {
            // This snapshot is rebuilt each call; its keys are case-sensitive like _coversets.
            return _coversets.ToDictionary(
                kvp => kvp.Key,
                kvp => new CoversetDefinition
                {
                    Id = kvp.Value.Id,
                    TexturePath = $"Coversets/{kvp.Value.Id}",
                    AtlasWidth = kvp.Value.AtlasWidth,
                    AtlasHeight = kvp.Value.AtlasHeight,
                    Covers = kvp.Value.Covers.Values.ToList()
                });
        }
    }

    /// <summary>
    /// Location of a cover in the library.
    /// </summary>
    public class CoverLocation
    {
        public string CoversetId { get; set; } = "";
        /// <summary>
        /// null! assumes that callers always assign CoverInfo; every location built in CoverLibrary
        /// does.
        /// </summary>
        public CoverInfo CoverInfo { get; set; } = null!;
    }

    /// <summary>
    /// Metadata for a coverset loaded from JSON.
    /// </summary>
    public class CoversetMetadata
    {
        public string Id { get; set; } = "";
        public int AtlasWidth { get; set; }
        public int AtlasHeight { get; set; }
        public List<CoversetPageMetadata> Pages { get; set; } = new();
        /// <summary>
        /// The library replaces this with an OrdinalIgnoreCase dictionary; a default instance is
        /// case-sensitive.
        /// </summary>
        public Dictionary<string, CoverInfo> Covers { get; set; } = new();
    }

    /// <summary>
    /// Metadata for a coverset page.
    /// </summary>
    public class CoversetPageMetadata
    {
        public string Name { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>
    /// JSON model for coverset deserialization.
    /// </summary>
    public class CoversetJsonData
    {
        /// <summary>
        /// Snake_case names must match the keys in the coverset JSON files; a missing key reads as
        /// 0 or an empty value.
        /// </summary>
        [JsonPropertyName("atlas_width")]
        public int AtlasWidth { get; set; }

        [JsonPropertyName("atlas_height")]
        public int AtlasHeight { get; set; }

        [JsonPropertyName("pages")]
        public List<CoversetPageJsonData> Pages { get; set; } = new();

        [JsonPropertyName("covers")]
        public List<CoverJsonData> Covers { get; set; } = new();
    }

    public class CoversetPageJsonData
    {
        [JsonPropertyName("width")]
        public int Width { get; set; }

        [JsonPropertyName("height")]
        public int Height { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }

    public class CoverJsonData
    {
        /// <summary>
        /// Index into Pages; it is not validated against the page count.
        /// </summary>
        [JsonPropertyName("page")]
        public int Page { get; set; }

        [JsonPropertyName("atlas_x")]
        public int AtlasX { get; set; }

        [JsonPropertyName("atlas_y")]
        public int AtlasY { get; set; }

        [JsonPropertyName("width")]
        public int Width { get; set; }

        [JsonPropertyName("height")]
        public int Height { get; set; }

        [JsonPropertyName("hotspot_x")]
        public int HotspotX { get; set; }

        [JsonPropertyName("hotspot_y")]
        public int HotspotY { get; set; }

        [JsonPropertyName("overlap_x")]
        public int OverlapX { get; set; }

        [JsonPropertyName("overlap_y")]
        public int OverlapY { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }
}
