using RenraDex.Core.Content;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// Loads the model ini configs (meshes, textures, armor, weapons, effects, motions, NPCs,
/// monsters, simple and flying objects) from a folder or a stream provider, and answers look-ups
/// across them.
/// </summary>
public class ModelConfigManager
{
    public ObjIniParser ObjConfig { get; } = new();
    public ObjIniParser EffectObjConfig { get; } = new();
    public TextureIniParser TextureConfig { get; } = new();
    public EquipmentIniParser ArmorConfig { get; } = new();
    public EquipmentIniParser WeaponConfig { get; } = new();
    public EffectIniParser EffectConfig { get; } = new();
    public MotionIniParser MotionConfig { get; } = new();
    public NpcIniParser NpcConfig { get; } = new();
    public MonsterIniParser MonsterConfig { get; } = new();
    public SimpleObjIniParser SimpleObjConfig { get; } = new();
    public FlyingObjIniParser FlyingObjConfig { get; } = new();

    /// <summary>Each config with the file names it is found under, first match wins.</summary>
    private (string[] Names, Action<Stream> Parse)[] Files => new (string[], Action<Stream>)[]
    {
        (new[] { "3DObj.ini", "3dobj.ini" }, ObjConfig.Parse),
        (new[] { "3DEffectObj.ini", "3deffectobj.ini" }, EffectObjConfig.Parse),
        (new[] { "3DTexture.ini", "3dtexture.ini" }, TextureConfig.Parse),
        (new[] { "Armor.ini", "3DArmor.ini", "armor.ini" }, ArmorConfig.Parse),
        (new[] { "Weapon.ini", "3DWeapon.ini", "weapon.ini" }, WeaponConfig.Parse),
        (new[] { "3DEffect.ini", "3deffect.ini" }, EffectConfig.Parse),
        (new[] { "3DMotion.ini", "3dmotion.ini" }, MotionConfig.Parse),
        (new[] { "npc.ini", "Npc.ini" }, NpcConfig.Parse),
        (new[] { "monster.ini", "Monster.ini" }, MonsterConfig.Parse),
        (new[] { "3DSimpleObj.ini", "3dSimpleobj.ini", "3dsimpleobj.ini" }, SimpleObjConfig.Parse),
        (new[] { "3DFlyingObj.ini", "3dflyingobj.ini" }, FlyingObjConfig.Parse),
    };

    /// <summary>
    /// Parses each config the provider opens (it returns null for a missing name); returns how
    /// many config files were read.
    /// </summary>
    public int LoadFromStreamProvider(Func<string, Stream?> open)
    {
        int loaded = 0;
        foreach (var (names, parse) in Files)
        {
            foreach (var name in names)
            {
                using var stream = open(name);
                if (stream == null) continue;
                parse(stream);
                loaded++;
                break;
            }
        }
        LogFile.Write($"[ModelConfigManager] Loaded {loaded} config files");
        return loaded;
    }

    /// <summary>Parses the configs found in a folder; returns how many were read.</summary>
    public int LoadFromDirectory(string directory)
        => LoadFromStreamProvider(name =>
        {
            string path = Path.Combine(directory, name);
            return ContentFile.Exists(path) ? ContentFile.OpenRead(path) : null;
        });

    /// <summary>Motion file path of a motion id, or null.</summary>
    public string? GetMotionPath(int motionId)
        => MotionConfig.MotionPaths.TryGetValue(motionId, out var path) ? path : null;

    public NpcTypeDefinition? GetNpcType(int typeId) => NpcConfig.GetNpcType(typeId);
    public MonsterTypeDefinition? GetMonsterByName(string name) => MonsterConfig.GetMonsterByName(name);
    public MonsterTypeDefinition? GetMonsterByTypeId(int typeId) => MonsterConfig.GetMonsterByTypeId(typeId);
    public SimpleObjDefinition? GetSimpleObj(int lookfaceId) => SimpleObjConfig.GetObject(lookfaceId);
}
