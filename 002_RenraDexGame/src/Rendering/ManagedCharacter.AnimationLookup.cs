using RenraDex.Core;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Encapsulates all character-specific data and resources for a single character (player or entity).
/// Each character has its own textures, meshes, skeleton, and animation state.
/// </summary>
public partial class ManagedCharacter : IDisposable
{
    /// <summary>
    /// Finds an animation by type. Supports both embedded animations and C3 animation files.
    /// </summary>
    private LoadedAnimation? FindAnimation(AnimationType animation)
    {
        // For modern models with embedded animations, find matching animation
        if (_bodyModel != null && _bodyModel.SourceFormat == ModelSourceFormat.Modern && _bodyModel.HasAnimations)
        {
            // Candidate names are tried in list order and compared without case; the first match
            // wins.
            if (ModernAnimationNames.TryGetValue(animation, out var possibleNames))
            {
                foreach (var name in possibleNames)
                {
                    var found = _bodyModel.Animations.FirstOrDefault(a => 
                        a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (found != null)
                    {
                        LogFile.Write($"[GLTF] FindAnimation: Found embedded animation '{found.Name}' for {animation}");
                        return found;
                    }
                }
            }
            // Fallback: if only one animation exists, use it
            if (_bodyModel.Animations.Count == 1)
            {
                LogFile.Write($"[GLTF] FindAnimation: Using only embedded animation '{_bodyModel.Animations[0].Name}' for {animation}");
                return _bodyModel.Animations[0];
            }
            // The modern branch returns without touching the cache, so a miss here is searched
            // again on every call.
            LogFile.Write($"[GLTF] FindAnimation: No embedded animation for {animation} in modern model");
            return null;
        }
        
        // Compute motion ID from model variables
        int actionCode = GetActionCode(animation);
        int mesh = (int)_body;
        // A weapon ID divided by 1000 gives its type, for example 410003 becomes 410. Zero or no
        // right weapon means unarmed.
        int weapon = _rightWeaponId > 0 ? (int)(_rightWeaponId / 1000) : 0;
        // Body values 1 to 999 are treated as monster meshes; zero and anything from 1000 up take
        // the player path.
        bool isMonster = mesh > 0 && mesh < 1000;

        // For cache key, use the mesh for monsters, single-digit body code for players
        int bodyCode = isMonster ? mesh : GetSingleDigitBody(mesh);
        bool isMounted = animation == AnimationType.MountIdle || animation == AnimationType.MountWalk || animation == AnimationType.MountRun;
        int mountedFlag = isMounted ? 1 : 0;  // 0 = unmounted, 1 = mounted
        
        // Players: mounted * 10000000 + bodyCode * 1000000 + weapon * 1000 + action
        // Monsters: mesh * 1000 + action (no mount differentiation)
        int cacheKey = isMonster 
            ? mesh * 1000 + actionCode 
            : mountedFlag * 10000000 + bodyCode * 1000000 + weapon * 1000 + actionCode;
        if (_animationCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }
        
        // Capture read failure version to detect if this call was affected by thread interruption
        var myFailureVersion = _resourceManager.C3Loader.ReadFailureVersion;
        
        LogFile.WriteVerbose($"[C3] FindAnimation: Looking for animation={animation}, body={mesh}, isMonster={isMonster}, mounted={isMounted}, action={actionCode:D3}");
        
        if (isMonster)
        {
            // MONSTER ANIMATIONS: Use monsters folder
            string monsterFolder = _resolvedMonsterFolder ?? mesh.ToString();
            LogFile.WriteVerbose($"[C3] FindAnimation: Monster mesh {mesh}, resolved folder='{monsterFolder}'");
            
            // Try monster animation paths - folder may be suffixed with N (male)
            var monsterPaths = new List<string>
            {
                $"monster/{monsterFolder}/{actionCode}.c3",
            };
            // The N-suffixed folder is added only when the resolved folder does not already end in
            // N, so "xN" is never probed as "xNN".
            if (!monsterFolder.EndsWith("N"))
            {
                monsterPaths.Add($"monster/{monsterFolder}N/{actionCode}.c3");  // Some male monsters use N suffix
            }
            
            // Also try the original mesh folder if we resolved to monstertype
            if (_resolvedMonsterFolder != null && _resolvedMonsterFolder != mesh.ToString())
            {
                monsterPaths.Add($"monster/{mesh}/{actionCode}.c3");
                monsterPaths.Add($"monster/{mesh}N/{actionCode}.c3");
            }
            
            foreach (var path in monsterPaths)
            {
                LogFile.WriteVerbose($"[C3] FindAnimation: Trying monster path '{path}'");
                var monsterModel = _resourceManager.LoadModel(path);
                if (monsterModel != null)
                {
                    LogFile.WriteVerbose($"[C3] FindAnimation: Loaded model from '{path}' - HasAnimations={monsterModel.HasAnimations}, Animations.Count={monsterModel.Animations.Count}");
                    if (monsterModel.HasAnimations && monsterModel.Animations.Count > 0)
                    {
                        var anim = monsterModel.Animations[0];
                        LogFile.WriteVerbose($"[C3] FindAnimation: SUCCESS - Loaded monster animation '{anim.Name}' with {anim.BoneAnimations.Count} bone tracks, duration={anim.Duration:F2}s");
                        // Only cache if no I/O failures occurred (avoids caching degraded results)
                        var activeVersionMon = _resourceManager.C3Loader.ReadFailureVersion;
                        if (myFailureVersion == activeVersionMon)
                            _animationCache[cacheKey] = anim;
                        return anim;
                    }
                }
            }
            
            // For monsters with missing animations, use fallbacks
            // Jump -> use Walk, other attack/cast actions -> use Attack1
            if (animation == AnimationType.Jump)
            {
                // The recursive call computes its own key and caches Walk under it; the result is
                // also stored under the Jump key so the fallback is not repeated.
                var walkAnim = FindAnimation(AnimationType.Walk);
                var activeVersionJ = _resourceManager.C3Loader.ReadFailureVersion;
                if (myFailureVersion == activeVersionJ && walkAnim != null) _animationCache[cacheKey] = walkAnim;
                return walkAnim;
            }
            if (animation == AnimationType.Attack2 || animation == AnimationType.Attack3 ||
                animation == AnimationType.CastLoop || animation == AnimationType.CastStart)
            {
                // Attack2, Attack3 and both cast actions borrow Attack1, which is cached under
                // both keys in the same way as the Jump fallback.
                var attackAnim = FindAnimation(AnimationType.Attack1);
                var activeVersionA = _resourceManager.C3Loader.ReadFailureVersion;
                if (myFailureVersion == activeVersionA && attackAnim != null) _animationCache[cacheKey] = attackAnim;
                return attackAnim;
            }
            
            // Fall back to embedded animations in the model
            if (_bodyModel?.Animations != null && _bodyModel.Animations.Count > 0)
            {
                LogFile.WriteVerbose($"[C3] FindAnimation: Using embedded animation for monster mesh {mesh} (resolved folder='{monsterFolder}')");
                var anim = _bodyModel.Animations[0];
                var activeVersionEmb = _resourceManager.C3Loader.ReadFailureVersion;
                if (myFailureVersion == activeVersionEmb) _animationCache[cacheKey] = anim;
                return anim;
            }
            
            LogFile.WriteVerbose($"[C3] FindAnimation: No animation found for monster {mesh} (resolved folder='{monsterFolder}'), action={actionCode}");
            var activeVersionNone = _resourceManager.C3Loader.ReadFailureVersion;
            // A miss is cached as null so repeated lookups for the same key skip the path probing;
            // TryGetValue then succeeds and returns null directly.
            if (myFailureVersion == activeVersionNone) _animationCache[cacheKey] = null!; // cache the miss
            return null;
        }
        else
        {
            // PLAYER ANIMATIONS
            string dirFolder = $"{mountedFlag}{bodyCode:D3}";
            
            LogFile.WriteVerbose($"[C3] FindAnimation: Player animation - bodyCode={bodyCode}, dir={dirFolder}, weapon={weapon}, rightWeaponId={_rightWeaponId}, leftWeaponId={_leftWeaponId}");
            
            // Ensure animation system is initialized with resource manager's config
            if (_animationSystem == null)
            {
                _animationSystem = new CharacterAnimationSystem(_resourceManager);
                if (_resourceManager.ConfigManager != null)
                {
                    _animationSystem.LoadMotionConfig(_resourceManager.ConfigManager);
                }
                _animationSystem.CharacterType = GetCharacterType();
            }
        
            // FIRST: Try to load from 3DMotion.ini using motion ID
            // Format: BODY_TYPE * 1000000 + WEAPON_ID * 1000 + ACTION
            int motionId = bodyCode * 1000000 + weapon * 1000 + actionCode;
            LogFile.WriteVerbose($"[C3] FindAnimation: Trying 3DMotion.ini lookup with motionId={motionId}");
            var c3Anim = _animationSystem.LoadAnimation(motionId);
            if (c3Anim != null)
            {
                LogFile.WriteVerbose($"[C3] FindAnimation: SUCCESS from 3DMotion.ini - '{c3Anim.Name}' with {c3Anim.BoneAnimations.Count} bone tracks");
                var activeVersionC3 = _resourceManager.C3Loader.ReadFailureVersion;
                if (myFailureVersion == activeVersionC3) _animationCache[cacheKey] = c3Anim;
                return c3Anim;
            }
            
            // Try without weapon ID if weapon is specified but no match found
            if (weapon != 0)
            {
                int motionIdUnarmed = bodyCode * 1000000 + actionCode;
                LogFile.WriteVerbose($"[C3] FindAnimation: Weapon-specific not found, trying unarmed motionId={motionIdUnarmed}");
                var c3AnimUnarmed = _animationSystem.LoadAnimation(motionIdUnarmed);
                if (c3AnimUnarmed != null)
                {
                    LogFile.WriteVerbose($"[C3] FindAnimation: SUCCESS unarmed from 3DMotion.ini - '{c3AnimUnarmed.Name}' with {c3AnimUnarmed.BoneAnimations.Count} bone tracks");
                    var activeVersionC3U = _resourceManager.C3Loader.ReadFailureVersion;
                    if (myFailureVersion == activeVersionC3U) _animationCache[cacheKey] = c3AnimUnarmed;
                    return c3AnimUnarmed;
                }
            }
            
            // FALLBACK: Try loading from the direct folder layout
            var paths = new List<string>();
            
            // The weapon-specific folder is probed before the shared "000" folder, so a weapon
            // animation wins when both exist.
            if (weapon != 0)
            {
                paths.Add($"{dirFolder}/{weapon:D3}/{actionCode:D3}.c3");
            }
            paths.Add($"{dirFolder}/000/{actionCode:D3}.c3");
            
            foreach (var path in paths)
            {
                LogFile.WriteVerbose($"[C3] FindAnimation: Trying direct path '{path}'");
                var c3Model = _resourceManager.LoadModel(path);
                if (c3Model != null)
                {
                    LogFile.WriteVerbose($"[C3] FindAnimation: Loaded model from '{path}' - HasAnimations={c3Model.HasAnimations}, Animations.Count={c3Model.Animations.Count}");
                    if (c3Model.HasAnimations && c3Model.Animations.Count > 0)
                    {
                        var anim = c3Model.Animations[0];
                        LogFile.WriteVerbose($"[C3] FindAnimation: SUCCESS - Loaded animation '{anim.Name}' with {anim.BoneAnimations.Count} bone tracks, duration={anim.Duration:F2}s");
                        var activeVersionDir = _resourceManager.C3Loader.ReadFailureVersion;
                        if (myFailureVersion == activeVersionDir) _animationCache[cacheKey] = anim;
                        return anim;
                    }
                }
            }
            
            // Fall back to embedded animations in the model
            if (_bodyModel?.Animations != null && _bodyModel.Animations.Count > 0)
            {
                LogFile.WriteVerbose("[C3] FindAnimation: Falling back to embedded animations");
                var anim = _bodyModel.Animations[0];
                var activeVersionFb = _resourceManager.C3Loader.ReadFailureVersion;
                if (myFailureVersion == activeVersionFb) _animationCache[cacheKey] = anim;
                return anim;
            }
        }
        
        // Only the player path reaches this point; every monster branch returns earlier.
        LogFile.WriteVerbose($"[C3] FindAnimation: No animation found for body={mesh}, action={actionCode}");
        var activeVersionEnd = _resourceManager.C3Loader.ReadFailureVersion;
        if (myFailureVersion == activeVersionEnd) _animationCache[cacheKey] = null!; // cache the miss
        return null;
    }
    
    /// <summary>
    /// Gets weapon animation folder names to search based on weapon type.
    /// Returns multiple options in priority order - first found wins.
    /// 
    /// Animation folders use semantic names OR weapon type numbers:
    /// - "Two-Handed/Sword", "Two-Handed/Axe"
    /// - "One-Handed/Sword"
    /// - "Shield-With/Sword", "Shield-With/Dagger"
    /// - "410" as the generic fallback
    /// </summary>
    private List<string> GetWeaponAnimationFolders(int weaponType, uint leftWeaponId)
    {
        // The list is in priority order: the caller takes the first folder that exists, and
        // shield-specific folders are placed ahead of the plain ones.
        var folders = new List<string>();
        
        // Check if left hand has a shield (900 series)
        bool hasShield = leftWeaponId > 0 && (leftWeaponId / 1000) == 900;
        
        switch (weaponType)
        {
            case 0:
                // Unarmed
                folders.Add("000");
                break;
                
            case 410:
                folders.Add("410");
                break;
                
            case 420: // One-handed sword
            case 421:
                if (hasShield) // Sword + Shield combo
                {
                    folders.Add("Shield-With/Sword");
                }
                folders.Add("One-Handed/Sword");
                folders.Add("410");
                break;
                
            case 430:
            case 440:
            case 460:
            case 480:
            case 481:
                folders.Add("410");
                break;
                
            case 450:
                folders.Add("410");
                break;
                
            case 490:
                if (hasShield)
                {
                    folders.Add("Shield-With/Dagger");
                }
                folders.Add("490");
                break;
                
            case 500:
                folders.Add("500");
                break;
                
            case 510: // Two-handed sword
                folders.Add("510");
                folders.Add("Two-Handed/Sword");
                break;
                
            case 530:
                folders.Add("Two-Handed/Axe");
                folders.Add("510");
                break;
                
            case 540:
                folders.Add("Two-Handed/Axe");
                folders.Add("510");
                break;
                
            case 560:
                folders.Add("560");
                folders.Add("Two-Handed/Sword");
                break;
                
            case 561:
                folders.Add("561");
                folders.Add("410");              // Fallback: generic base pose
                break;
                
            case 562:
                folders.Add("562");
                folders.Add("Two-Handed/Sword"); // Fallback
                break;
                
            case 580:
                folders.Add("Two-Handed/Sword");
                folders.Add("560");               // Fallback
                break;
                
            case 601:
                folders.Add("601");
                folders.Add("410");              // Fallback
                break;

            case 610: // Bow
            case 611:
            case 612:
                folders.Add("611");
                folders.Add("612");
                folders.Add("410");            // Fallback if 611/612 don't exist
                break;
                
            case 741:
                folders.Add("741");
                break;

            case 900: // Shield
                folders.Add("410"); // Fallback generic weapon pose
                break;
                
            default: // Try weapon type as folder, with generic fallback
                folders.Add($"{weaponType:D3}");
                folders.Add("410");
                break;
        }
        
        return folders;
    }
    
    /// <summary>
    /// Gets the character type from body type (below 2000 maps to 1000 + last 3 digits, otherwise 2000 + last 3 digits).
    /// </summary>
    private CharacterType GetCharacterType()
    {
        int body = (int)_body;
        // Example: body 1004 gives 1000 + 4 = 1004, and body 2001 gives 2000 + 1 = 2001. Any value
        // of 2000 or more is put on the 2000 base.
        int baseType = body < 2000 ? 1000 : 2000; // Male = 1000+, Female = 2000+
        int typeNum = body % 1000; // Get last 3 digits
        return (CharacterType)(baseType + typeNum);
    }
    
    /// <summary>
    /// Gets motion ID as bodyCode * 1000000 + action.
    /// </summary>
    private int GetMotionId(AnimationType animation)
    {
        int body = (int)_body;

        // Body code must match 3DMotion.ini motion-type layout.
        int bodyCode = body switch
        {
            1003 => 3,
            1004 => 4,
            2001 => 1,
            2002 => 2,
            _ => (body % 10) <= 2 ? (body < 2000 ? 3 : 1) : (body < 2000 ? 4 : 2)
        };

        // Several animations share an action code, such as Attack3 with Attack1 and the cast
        // actions with Skill1. Anything not listed falls back to the idle code 100.
        int actionCode = animation switch
        {
            AnimationType.Idle       => 100,
            AnimationType.Walk       => 200,
            AnimationType.Run        => 210,
            AnimationType.Jump       => 400,
            AnimationType.Attack1    => 300,
            AnimationType.Attack2    => 310,
            AnimationType.Attack3    => 300,
            AnimationType.Attack4    => 310,
            AnimationType.Skill1     => 700,
            AnimationType.Skill2     => 701,
            AnimationType.CastStart  => 700,
            AnimationType.CastLoop   => 700,
            AnimationType.XpSkill1   => 900,
            AnimationType.XpSkill2   => 901,
            AnimationType.XpSkill3   => 902,
            AnimationType.XpSkill4   => 900,
            AnimationType.Hit        => 500,
            AnimationType.HitBack    => 500,
            AnimationType.Death      => 600,
            AnimationType.DeathLoop  => 601,
            AnimationType.MountIdle  => 101,
            AnimationType.MountWalk  => 201,
            AnimationType.MountRun   => 201,
            AnimationType.Sit        => 800,
            AnimationType.Emote1     => 802,
            AnimationType.Pickup     => 100,
            _                        => 100
        };

        // Example: body 1003 with Walk gives 3 * 1000000 + 200 = 3000200.
        return bodyCode * 1000000 + actionCode;
    }

    
    /// <summary>
    /// Advances animation time and updates skeletal state.
    /// Pass recomputeBones: false to skip recomputing absolute bone transforms when an
    /// external pass does that before drawing.
    /// </summary>
    public void Update(float deltaTime, bool recomputeBones = true)
    {
        // Animation time is advanced even when no animator is loaded.
        _animationTime += deltaTime;
        _animator?.Update(deltaTime, recomputeBones);
    }
    
    /// <summary>
    /// Gets the runtime helmet offset code snippet for logging.
    /// </summary>
    public static string GetHelmetOffsetCodeSnippet(int bodyType)
    {
        var o = HelmetManualOffset;
        var r = HelmetManualRotation;
        var p = HelmetRotationPivot;
        // Braces are doubled so the output contains literal braces and can be pasted as a
        // dictionary entry; values keep one decimal place.
        return $"{{ {bodyType}, (new Vector3({o.X:F1}f, {o.Y:F1}f, {o.Z:F1}f), " +
               $"new Vector3({r.X:F1}f, {r.Y:F1}f, {r.Z:F1}f), " +
               $"new Vector3({p.X:F1}f, {p.Y:F1}f, {p.Z:F1}f)) }},";
    }
    
    /// <summary>
    /// Gets the appropriate step size for hair position adjustments based on precision mode.
    /// </summary>
    public static float GetHairOffsetStep()
    {
        // Modes outside 0 to 2 fall back to the fine step; the two step methods below do the same.
        return HairOffsetPrecisionMode switch
        {
            0 => 5.0f,    // Coarse: 5.0 units
            1 => 1.0f,    // Fine: 1.0 units
            2 => 0.1f,    // Ultra-fine: 0.1 units
            _ => 1.0f
        };
    }
    
    /// <summary>
    /// Gets the appropriate step size for hair rotation adjustments based on precision mode.
    /// </summary>
    public static float GetHairRotationStep()
    {
        return HairOffsetPrecisionMode switch
        {
            0 => 15.0f,   // Coarse: 15 degrees per press
            1 => 5.0f,    // Fine: 5 degrees per press
            2 => 1.0f,    // Ultra-fine: 1 degree per press
            _ => 5.0f
        };
    }
    
    /// <summary>
    /// Gets the appropriate step size for hair scale adjustments based on precision mode.
    /// </summary>
    public static float GetHairScaleStep()
    {
        return HairOffsetPrecisionMode switch
        {
            0 => 0.1f,    // Coarse: 0.1 per press
            1 => 0.05f,   // Fine: 0.05 per press
            2 => 0.01f,   // Ultra-fine: 0.01 per press
            _ => 0.05f
        };
    }
    
    /// <summary>
    /// Gets mode description for display.
    /// </summary>
    public static string GetPrecisionModeString()
    {
        // The scale figures in these labels are the scale steps written as percentages, for
        // example 0.05 shown as 5%.
        return HairOffsetPrecisionMode switch
        {
            0 => "Coarse (5.0/15deg/10%)",
            1 => "Fine (1.0/5deg/5%)",
            2 => "Ultra-fine (0.1/1deg/1%)",
            _ => "Unknown"
        };
    }
    
    /// <summary>
    /// Gets a string representation of the current hair debug state.
    /// </summary>
    public static string GetHairDebugInfo()
    {
        var offset = HairManualOffset;
        var rot = HairManualRotation;
        // A negative debug body type means the character's real body is in use; otherwise the
        // index must be valid for the name table.
        string bodyInfo = HairDebugBodyType >= 0 
            ? $"{DebugBodyTypeNames[HairDebugBodyTypeIndex]} ({HairDebugBodyType})" 
            : "actual";
        return $"Offset: ({offset.X:F1}, {offset.Y:F1}, {offset.Z:F1}) | " +
               $"Rot: ({rot.X:F1}, {rot.Y:F1}, {rot.Z:F1}) | " +
               $"Scale: {HairManualScale:F2} | " +
               $"Body: {bodyInfo}";
    }
    
    /// <summary>
    /// Gets the runtime hair offset snippet for logs.
    /// </summary>
    public static string GetHairOffsetCodeSnippet(int bodyType)
    {
        var offset = HairManualOffset;
        return $"{{ {bodyType}, new Vector3({offset.X:F1}f, {offset.Y:F1}f, {offset.Z:F1}f) }},    // Body type {bodyType}";
    }
    
    /// <summary>
    /// Sets a debug body type, reloading model and equipment.
    /// Body types: 1003, 1004, 2001, 2002
    /// </summary>
    public void SetDebugBodyType(int bodyType)
    {
        // The originals are saved only on the first debug switch, so switching repeatedly still
        // restores the true body. Zero acts as the "not saved" marker.
        if (_originalBody == 0)
        {
            // Save original values first time
            _originalBody = _body;
            _originalMesh = _mesh;
        }
        
        _body = (uint)bodyType;
        // Derive mesh from body type: 2001->100000, 2002->200000, 1003->300000, 1004->400000 (others->400000)
        int meshPrefix = bodyType switch { 2001 => 1, 2002 => 2, 1003 => 3, 1004 => 4, _ => 4 };
        // Example: 2002 gives mesh 200000. Any unlisted body type gets 400000.
        _mesh = (uint)(meshPrefix * 100000);
        _isMale = bodyType == 1003 || bodyType == 1004;
        
        LogFile.Write($"[HAIR-DEBUG] SetDebugBodyType: bodyType={bodyType}, mesh={_mesh}, isMale={_isMale}");
        
        // Reload equipment and hair
        LoadEquipment();
        LoadHairModel();
        // Clearing the flag lets the attachment be logged again for the new body.
        _loggedHairAttachment = false;
    }
    
    /// <summary>
    /// Resets to the actual character body type.
    /// </summary>
    public void ResetDebugBodyType()
    {
        // Nothing happens unless a debug body type is active.
        if (_originalBody != 0)
        {
            _body = _originalBody;
            _mesh = _originalMesh;
            _isMale = _body == 1003 || _body == 1004;
            _originalBody = 0;
            _originalMesh = 0;
            
            LogFile.Write($"[HAIR-DEBUG] ResetDebugBodyType: restored body={_body}, mesh={_mesh}");
            
            // Reload model and hair
            LoadBodyModel();
            LoadHairModel();
            _loggedHairAttachment = false;
        }
    }
}
