/*
 * Defines identifier enums for character rendering: class codes, body types split by sex plus
 * entries for NPCs and monsters, and body animation ids. Every member has an explicit value, so
 * the order of declaration carries no meaning. An integer that matches no member can still be cast
 * to these types; it gives an unnamed value, not an error.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Character Type of TQ Client
    /// </summary>
#pragma warning disable
    public enum CharacterClass
    {
        /// <summary>
        /// Class codes are declared out of numeric order: Taoist, 100, comes before Ninja, 50, and
        /// WindWalker is 160.
        /// </summary>
        Trojan = 10,
        Warrior = 20,
        Archer = 40,
        Taoist = 100,
        Ninja = 50,
        Monk = 60,
        Pirate = 70,
        DragonWarrior = 80,
        WindWalker = 160,
        
    }
    public enum CharacterType
    {
        /// <summary>
        /// Male bodies run from 1000 to 1007 and female bodies from 2000 to 2007, in the same class
        /// order. MaleArcher, 1002, and FemaleArcher, 2002, therefore differ by exactly 1000.
        /// </summary>
        MaleTrojan = 1000,
        MaleWarrior = 1001,
        MaleArcher = 1002,
        MaleTaoist = 1003,
        MaleNinja = 1004,
        MaleMonk = 1005,
        MalePirate = 1006,
        MaleDragonWarrior = 1007,
        FemaleTrojan = 2000,
        FemaleWarrior = 2001,
        FemaleArcher = 2002,
        FemaleTaoist = 2003,
        FemaleNinja = 2004,
        FemaleMonk = 2005,
        FemalePirate = 2006,
        FemaleDragonWarrior = 2007,
        Npc = 5672,
        Monster = 9000,

    }
    /// <summary>
    /// Body animation type
    /// </summary>
    public enum AnimationType
    {
        /// <summary>
        /// Animation ids leave gaps, for example none between Attack4, 8, and Skill1, 100, so
        /// stepping by one does not walk through the members.
        /// </summary>
        Idle = 1,
        Walk = 2,
        Run = 3,
        Jump = 4,
        Attack1 = 5,
        Attack2 = 6,
        Attack3 = 7,
        Attack4 = 8,
        Skill1 = 100,
        Skill2 = 101,
        Skill3 = 102,
        Skill4 = 103,
        Eat = 105,
        FightStance = 109,
        CastStart = 110,
        CastLoop = 111,
        Cast1 = 112,
        /// <summary>
        /// Cast3 takes 113, the value right after Cast1. No member is named Cast2.
        /// </summary>
        Cast3 = 113,
        CastEnd = 115,
        Defend = 119,
        Hit = 120,
        HitBack = 121,
        Wounded = 124,
        Death = 125,
        DeathLoop = 126,
        MountIdle = 130,
        MountWalk = 131,
        MountRun = 132,
        Sit = 140,
        Stand1 = 141,
        Stand2 = 142,
        GetDown = 143,
        Pickup = 150,
        Emote1 = 160,
        Emote2 = 170,
        WeaponAttack1 = 200,
        WeaponAttack2 = 210,
        XpSkill1 = 300,
        XpSkill2 = 310,
        XpSkill3 = 320,
        XpSkill4 = 330,
        FlyTakeoff = 700,
        FlyIdle = 701,
        FlyMove = 702,
        FlyAttack = 703,
        FlyLand = 704,
    }
}
