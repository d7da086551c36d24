using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Weapon category determines slash effect style.
    /// </summary>
#pragma warning disable
    public enum WeaponCategory
    {
        /// <summary>
        /// The members match SlashEffectType one to one by position. Axe, 5, lines up with AxeChop,
        /// 5. Reordering either enum breaks that pairing wherever one is cast to the other.
        /// </summary>
        None,
        Sword,
        Blade,
        Hook,
        Whip,
        Axe,
        Hammer,
        Club,
        Scepter,
        Dagger,
        Bow,
        Glaive,
        Scythe,
        Poleaxe,
        LongHammer,
        Spear,
        Wand,
        Halberd,
        Staff,
        Shield,
    }

    /// <summary>
    /// Slash effect types corresponding to weapon categories.
    /// </summary>
    public enum SlashEffectType
    {
        None,
        SwordSlash,
        BladeSlash,
        HookSlash,
        WhipLash,
        AxeChop,
        HammerSmash,
        ClubHit,
        ScepterStrike,
        DaggerStab,
        BowShot,
        GlaiveSlash,
        ScytheSlash,
        PoleaxeSwing,
        LongHammerSmash,
        SpearThrust,
        WandWave,
        HalberdSlash,
        StaffSwing,
        ShieldBash,
    }

    public enum WeaponType
    {
        /// <summary>
        /// Type codes are explicit and not in numeric order; for example, Glaive, 561, follows
        /// Polearm, 580. The declaration order says nothing about the values.
        /// </summary>
        None = 0,
        Blade = 410,
        Sword = 420,
        Hook = 430,
        Whip = 440,
        Axe = 450,
        Hammer = 460,
        Club = 480,
        Scepter = 481,
        Dagger = 490,
        TwoHandedBlade = 510,
        TwoHandedSword = 511,
        TwoHandedAxe = 530,
        TwoHandedHammer = 540,
        TwoHandedClub = 560,
        Polearm = 580,
        Glaive = 561,
        Halbert = 562,
        Bow = 500,
        Shield = 900,
        Backsword = 421,
        Katana = 601,
        Pistol = 612,
        Rapier = 611,
        Beads = 610,
        Fan = 619,
    }

    /// <summary>
    /// A default instance has every vector at zero and a BladeLength of 0 until something fills it
    /// in.
    /// </summary>
    public struct WeaponGeometry
    {
        public Vector3 Center;
        public Vector3 BladeAxis;
        public Vector3 PerpAxis;
        public Vector3 OutwardAxis;
        public float BladeLength;
        public Vector3 BladeTip;
        public Vector3 BladeBase;
        public Vector3 Min;
        public Vector3 Max;
    }

    public struct WeaponGlowPosition
    {
        public Vector2 Position;
        public Color Color;
    }

    /// <summary>
    /// As a struct, a particle read from a List is a copy, so changes must be stored back to take
    /// effect.
    /// </summary>
    public struct WeaponParticle
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public Color Color;
        public float Life;
        public float MaxLife;
        public float Alpha;
        public float Scale;
        public float BaseScale;
    }
}
