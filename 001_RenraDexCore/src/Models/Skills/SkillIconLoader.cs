/*
 * Maps skill IDs to icon image files and returns textures. When the shared IconTextureServices
 * provider is set, it goes through that provider; otherwise it calls the loader delegate directly
 * and caches the result. Initialize or InitializeFromContent must run first. Each resets all
 * caches, bumps the generation, stores the content root and loader, and reads skill-to-frame
 * mappings from INI-style section text. Both paths try files in the same order:
 * skills/player/<id>.png, then the mapped frame through several folders, then skill<id>.png and
 * .dds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Icons;

namespace RenraDex.Core.Models.Skills
{
    public class SkillIconLoader
    {
        /// <summary>
        /// Part of every provider request key. Initialize and ClearCache increment it, so requests
        /// made after a reset carry keys distinct from earlier ones.
        /// </summary>
        private int _asyncGeneration;
        private bool _initialized;
        private Func<string, object> _textureLoader;
        /// <summary>
        /// Keeps one request per skill and rounded flag so repeated calls reuse the same key. When
        /// it reaches 2048 entries it is cleared entirely, not trimmed.
        /// </summary>
        private readonly Dictionary<(uint, bool), IconTextureRequest> _asyncRequests = new Dictionary<(uint, bool), IconTextureRequest>();
        private readonly ConcurrentDictionary<uint, object> _iconCache = new ConcurrentDictionary<uint, object>();
        private readonly ConcurrentDictionary<uint, string> _mappings = new ConcurrentDictionary<uint, string>();
        private string _contentRoot = "";
        /// <summary>
        /// Never cleared, so each problem skill is logged at most once for the object's lifetime,
        /// even across ClearCache.
        /// </summary>
        private readonly HashSet<uint> _loggedSkills = new HashSet<uint>();

        public int MappingCount => _mappings.Count;

        public bool IsInitialized => _initialized;

        /// <summary>
        /// Rounded icons come only from the provider; with no provider this returns null and there
        /// is no direct-load fallback.
        /// </summary>
        public object GetRoundedIcon(uint skillId)
        {
            if (!_initialized || IconTextureServices.Provider == null)
                return null;
            return RequestIcon(skillId, true);
        }

        /// <summary>
        /// The content root and mapping are captured when the request is first built. The resolver
        /// therefore keeps those values even if the fields change, until a reset drops the stored
        /// request.
        /// </summary>
        private object RequestIcon(uint skillId, bool rounded)
        {
            if (!_asyncRequests.TryGetValue((skillId, rounded), out IconTextureRequest request))
            {
                string root = _contentRoot;
                _mappings.TryGetValue(skillId, out string mapped);
                request = new IconTextureRequest(
                    $"skill|{root}|{skillId}|{mapped}|{rounded}|{_asyncGeneration}",
                    rounded,
                    exists => ResolveCapturedSkill(root, skillId, mapped, exists));
                if (_asyncRequests.Count >= 2048)
                    _asyncRequests.Clear();
                _asyncRequests[(skillId, rounded)] = request;
            }
            return IconTextureServices.Provider.GetOrRequest(request);
        }

        /// <summary>
        /// Returns at most one path. With a mapping, a miss on every candidate still returns
        /// skills/&lt;base&gt;.png. Without a mapping and with no skill&lt;id&gt; file, it returns
        /// an empty list. A mapping data\icon\fire.dds is tried in this order: skills/fire.png,
        /// skills/fire.dds, data/icon/fire.dds, data/main, data/main3.
        /// </summary>
        private static IReadOnlyList<string> ResolveCapturedSkill(string root, uint id, string mapped, Func<string, bool> exists)
        {
            string playerPath = Path.Combine(root, "skills", "player", $"{id}.png");
            if (exists(playerPath))
                return new[] { playerPath };

            if (mapped != null)
            {
                string normalized = mapped.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                string fileName = Path.GetFileName(normalized);
                string baseName = Path.GetFileNameWithoutExtension(fileName);
                string[] candidates =
                {
                    Path.Combine(root, "skills", baseName + ".png"),
                    Path.Combine(root, "skills", fileName),
                    Path.Combine(root, normalized),
                    Path.Combine(root, "data", "main", fileName),
                    Path.Combine(root, "data", "main3", fileName)
                };
                foreach (string candidate in candidates)
                {
                    if (exists(candidate))
                        return new[] { candidate };
                }
                return new[] { candidates[0] };
            }

            string pngPath = Path.Combine(root, "skills", $"skill{id}.png");
            if (exists(pngPath))
                return new[] { pngPath };

            string ddsPath = Path.Combine(root, "skills", $"skill{id}.dds");
            if (!exists(ddsPath))
                return Array.Empty<string>();
            return new[] { ddsPath };
        }

        /// <summary>
        /// Clears mappings and caches before loading. It marks the loader initialized even if
        /// loading fails, so the player-file and skill&lt;id&gt; fallbacks still work without
        /// mappings.
        /// </summary>
        public void Initialize(string aniFilePath, string contentRoot, Func<string, object> textureLoader)
        {
            _asyncRequests.Clear();
            _mappings.Clear();
            _iconCache.Clear();
            _asyncGeneration++;
            _contentRoot = contentRoot;
            _textureLoader = textureLoader;
            if (LoadMappingsFromFile(aniFilePath))
                LogFile.Write($"[SkillIconLoader] Initialized with {_mappings.Count} skill icon mappings from {Path.GetFileName(aniFilePath)}");
            else
                LogFile.Write("[SkillIconLoader] Failed to load Magic.Ani, skill icons will not be available");
            _initialized = true;
        }

        public void InitializeFromContent(string aniContent, string contentRoot, Func<string, object> textureLoader)
        {
            _asyncRequests.Clear();
            _mappings.Clear();
            _iconCache.Clear();
            _asyncGeneration++;
            _contentRoot = contentRoot;
            _textureLoader = textureLoader;
            if (LoadFromContent(aniContent))
                LogFile.Write($"[SkillIconLoader] Initialized with {_mappings.Count} skill icon mappings from content");
            else
                LogFile.Write("[SkillIconLoader] Failed to load Magic.Ani content, skill icons will not be available");
            _initialized = true;
        }

        private bool LoadMappingsFromFile(string aniFilePath)
        {
            string content = ContentFile.ReadAllText(aniFilePath);
            if (content == null)
            {
                LogFile.Write("[SkillIconLoader] ANI file not found: " + aniFilePath);
                return false;
            }
            return LoadFromContent(content);
        }

        /// <summary>
        /// A bracketed header opens a skill section only when TryExtractSkillId recognises it.
        /// Inside such a section, the first key starting with Frame (other than FrameAmount)
        /// becomes that skill's path. Later Frame keys and repeated sections for the same ID are
        /// ignored because of the ContainsKey check. Returns true only if at least one mapping was
        /// added. An exception returns false but keeps the mappings read so far.
        /// </summary>
        private bool LoadFromContent(string content)
        {
            try
            {
                uint currentSkillId = 0u;
                bool inSkillSection = false;
                int loaded = 0;
                foreach (string rawLine in content.Split(new[] { '\r', '\n' }, StringSplitOptions.None))
                {
                    string line = rawLine.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("//"))
                        continue;

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        uint? skillId = TryExtractSkillId(line.Substring(1, line.Length - 2));
                        if (skillId.HasValue)
                        {
                            currentSkillId = skillId.Value;
                            inSkillSection = true;
                        }
                        else
                        {
                            // An unrecognised section closes the current skill so its keys are not
                            // attributed to the previous one.
                            inSkillSection = false;
                        }
                    }
                    else
                    {
                        int separator = line.IndexOf('=');
                        if (separator > 0)
                        {
                            string key = line.Substring(0, separator).Trim();
                            string value = line.Substring(separator + 1).Trim();
                            if (inSkillSection
                                && key.StartsWith("Frame", StringComparison.OrdinalIgnoreCase)
                                && !key.Equals("FrameAmount", StringComparison.OrdinalIgnoreCase)
                                && !_mappings.ContainsKey(currentSkillId))
                            {
                                _mappings[currentSkillId] = NormalizePath(value);
                                loaded++;
                            }
                        }
                    }
                }
                LogFile.Write($"[SkillIconLoader] Loaded {loaded} skill icon mappings");
                return loaded > 0;
            }
            catch (Exception ex)
            {
                LogFile.Write("[SkillIconLoader] Error loading ANI content: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// "MagicSkillType1000" gives 1000 and "XpSkillType5" gives 90005. A bare prefix or a
        /// non-numeric suffix returns null.
        /// </summary>
        private static uint? TryExtractSkillId(string sectionName)
        {
            if (sectionName.StartsWith("MagicSkillType", StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(sectionName.Substring("MagicSkillType".Length), out uint magicId))
                return magicId;

            if (sectionName.StartsWith("XpSkillType", StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(sectionName.Substring("XpSkillType".Length), out uint xpId))
                return 90000u + xpId;

            return null;
        }

        /// <summary>
        /// With a provider, results come from RequestIcon and the local cache is bypassed, though
        /// the loader delegate must still be non-null. Without one, each texture is loaded once.
        /// Misses and failures are cached as null and are not retried until ClearCache or a
        /// re-initialize.
        /// </summary>
        public object GetIcon(uint skillId)
        {
            if (!_initialized || _textureLoader == null)
                return null;

            if (IconTextureServices.Provider != null)
                return RequestIcon(skillId, false);

            if (_iconCache.TryGetValue(skillId, out object cached))
                return cached;

            string path = GetIconPath(skillId);
            if (path == null)
            {
                if (_loggedSkills.Add(skillId))
                    LogFile.Write($"[SkillIconLoader] No icon mapping for skill {skillId}");
                _iconCache[skillId] = null;
                return null;
            }

            try
            {
                object texture = _textureLoader(path);
                if (texture == null && _loggedSkills.Add(skillId))
                    LogFile.Write($"[SkillIconLoader] Texture loader returned null for skill {skillId}: {path}");
                _iconCache[skillId] = texture;
                return texture;
            }
            catch (Exception ex)
            {
                if (_loggedSkills.Add(skillId))
                    LogFile.Write($"[SkillIconLoader] Error loading icon for skill {skillId}: {ex.Message}");
                _iconCache[skillId] = null;
                return null;
            }
        }

        /// <summary>
        /// Follows the same order as ResolveCapturedSkill but checks _contentRoot immediately
        /// through ContentFile.Exists. It returns null where that method returns an empty list.
        /// </summary>
        public string GetIconPath(uint skillId)
        {
            string playerPath = Path.Combine(_contentRoot, "skills", "player", $"{skillId}.png");
            if (ContentFile.Exists(playerPath))
                return playerPath;

            if (_mappings.TryGetValue(skillId, out string mapped))
                return ResolvePath(mapped);

            string baseName = $"skill{skillId}";
            string pngPath = Path.Combine(_contentRoot, "skills", baseName + ".png");
            if (ContentFile.Exists(pngPath))
                return pngPath;

            string ddsPath = Path.Combine(_contentRoot, "skills", baseName + ".dds");
            if (ContentFile.Exists(ddsPath))
                return ddsPath;

            return null;
        }

        /// <summary>
        /// Always returns a path: if none of the five candidates exists, it falls back to
        /// skills/&lt;base&gt;.png.
        /// </summary>
        private string ResolvePath(string relativePath)
        {
            string normalized = relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            string fileName = Path.GetFileName(normalized);
            string baseName = Path.GetFileNameWithoutExtension(fileName);

            string pngPath = Path.Combine(_contentRoot, "skills", baseName + ".png");
            if (ContentFile.Exists(pngPath))
                return pngPath;

            string skillsPath = Path.Combine(_contentRoot, "skills", fileName);
            if (ContentFile.Exists(skillsPath))
                return skillsPath;

            string directPath = Path.Combine(_contentRoot, normalized);
            if (ContentFile.Exists(directPath))
                return directPath;

            string mainPath = Path.Combine(_contentRoot, "data", "main", fileName);
            if (ContentFile.Exists(mainPath))
                return mainPath;

            string main3Path = Path.Combine(_contentRoot, "data", "main3", fileName);
            if (ContentFile.Exists(main3Path))
                return main3Path;

            return pngPath;
        }

        /// <summary>
        /// Backslashes become '/' first, then '/' becomes the platform separator. So "a\b/c.dds"
        /// becomes a/b/c.dds on Linux and a\b\c.dds on Windows.
        /// </summary>
        private static string NormalizePath(string path)
        {
            return path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Keeps the mappings and initialized state, dropping only cached textures and stored
        /// requests. The generation bump changes all future request keys.
        /// </summary>
        public void ClearCache()
        {
            _iconCache.Clear();
            _asyncRequests.Clear();
            _asyncGeneration++;
        }
    }
}
