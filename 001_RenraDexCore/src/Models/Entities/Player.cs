using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Core.Movement;
using RenraDex.Core.Modern;
using RenraDex.Core.Network.Packets;
using static RenraDex.Core.Network.Packets.MsgAttack;
using RenraDex.Core.Models.Skills;

namespace RenraDex.Core.Models.Entities
{
    /// <summary>
    /// Shared model for players, monsters and hireable companions; which kind an instance is
    /// depends on Mesh, IsCivilian and Type rather than on a subclass.
    /// </summary>
    public class Player : Entity
    {
        /// <summary>
        /// Length in seconds of the weapon-in-hand stance that a confirmed or predicted attack sets
        /// on BattleModeTimer.
        /// </summary>
        public const float CombatStanceSeconds = 15f;
        /// <summary>
        /// Stance value that ApplyConfirmedStance treats as sitting; any other value clears
        /// IsSitting.
        /// </summary>
        private const uint SitStance = 250;
        /// <summary>
        /// Stance value that is the only one allowed to leave IsWaving set; every other confirmed
        /// stance clears it.
        /// </summary>
        private const uint WaveStance = 190;

        public string Mate { get; set; } = string.Empty;
        public ushort MaxStamina { get; set; } = 100;
        public string GuildName { get; set; } = string.Empty;
        public string ClanName { get; set; } = string.Empty;
        public Dictionary<uint, WeaponProficiency> Proficiencies { get; } = new();
        public PlayerLocomotionTuning ApprovedLocomotionTuning { get; set; } = PlayerLocomotionTuning.Default;
        public ModernJumpVariantState ModernJump { get; } = new();
        /// <summary>
        /// Serials of locally predicted weapon attacks, oldest first, waiting to be matched by
        /// confirmed companion swings. Capped at 64 entries in BeginPredictedWeaponAttack.
        /// </summary>
        private readonly Queue<long> _pendingWeaponAttackPredictions = new();
        public float CorpseOpacity { get; set; } = 1f;

        public string CompanionRole { get; set; } = "Companion";
        public string CompanionEmotionalState { get; set; } = "Content";
        /// <summary>
        /// Four cooldown slots by default. A replacement array is stored as given, with no length
        /// check here.
        /// </summary>
        public byte[] CompanionSkillCooldowns { get; set; } = new byte[4];
        public SkillStatusState SkillStatuses { get; } = new();

        public Player() { Type = EntityType.Player; }

        public uint AccountID { get; set; }
        public byte AccountPermission { get; set; }
        public CharacterClass Class { get; set; }
        public byte Level { get; set; }

        public byte Reborn { get; set; }

        public byte FirstClass { get; set; }
        public byte SecondClass { get; set; }
        public ulong Experience { get; set; }
        public ulong ExpRequired { get; set; }
        public ushort Strength { get; set; }
        public ushort Agility { get; set; }
        public ushort Vitality { get; set; }
        public ushort Spirit { get; set; }
        public ushort AttributePoints { get; set; }
        public uint HitPoints { get; set; }
        public uint MaxHitPoints { get; set; }
        public uint Mana { get; set; }
        public uint MaxMana { get; set; }
        public ushort Stamina { get; set; }
        public uint MinAttack { get; set; }
        public uint MaxAttack { get; set; }
        public uint MagicAttack { get; set; }
        public uint Defense { get; set; }

        public uint MagicDefense { get; set; }
        public ushort Dodge { get; set; }
        public ushort Accuracy { get; set; }

        public uint BattlePower { get; set; }
        public uint Money { get; set; }
        public uint ConquerPoints { get; set; }
        public uint BoundConquerPoints { get; set; }
        public short PKPoints { get; set; }
        public PKMode PKMode { get; set; }

        public NobilityRank NobilityRank { get; set; }
        public ulong NobilityDonation { get; set; }
        public uint Body { get; set; }
        public ushort Hair { get; set; }
        public uint Avatar { get; set; }
        public ulong StatusFlags { get; set; }
        public bool IsChainBoltActive { get; set; }
        public int XPCircles { get; set; }
        public uint GuildID { get; set; }
        public GuildMemberRank GuildRank { get; set; }
        public uint HeadGear { get; set; }
        public uint Armor { get; set; }
        public uint RightWeapon { get; set; }
        public uint LeftWeapon { get; set; }
        public uint Garment { get; set; }
        public uint Steed { get; set; }
        public uint SteedColor { get; set; }
        public byte SteedPlus { get; set; }
        public ushort ColorArmor { get; set; }
        public ushort ColorShield { get; set; }
        public ushort ColorHelmet { get; set; }

        public uint Mesh { get; set; }
        public ushort Face { get; set; }
        public ushort TransformationID { get; set; }
        public byte Action { get; set; }
        public byte Away { get; set; }
        public uint ClanUID { get; set; }
        public uint ClanRank { get; set; }
        public uint ClanBattlePower { get; set; }
        public uint Title { get; set; }
        public ushort Enlighten { get; set; }
        public uint QuizPoints { get; set; }
        public uint FlowerRank { get; set; }
        public uint ExtraBattlePower { get; set; }
        internal CompanionGroundMotion? CompanionGroundMotion { get; set; }
        public bool CompanionAttackMotionLocked { get; set; }

        // ═══════════════════════════════════════════════════════════════════════
        // MOVEMENT & ANIMATION STATE
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// The display X position (can differ from X during walking).
        /// Smoothly interpolates towards target X.
        /// </summary>
        public float VisualX { get; set; }

        /// <summary>
        /// The display Y position (can differ from Y during walking).
        /// Smoothly interpolates towards target Y.
        /// </summary>
        public float VisualY { get; set; }

        /// <summary>
        /// Starting X position for movement interpolation.
        /// </summary>
        public float StartX { get; set; }

        /// <summary>
        /// Starting Y position for movement interpolation.
        /// </summary>
        public float StartY { get; set; }

        /// <summary>
        /// Target X position (where we're moving to).
        /// </summary>
        public float TargetX { get; set; }

        /// <summary>
        /// Target Y position (where we're moving to).
        /// </summary>
        public float TargetY { get; set; }

        /// <summary>
        /// True while the player is walking towards its target position.
        /// </summary>
        public bool IsMoving { get; set; }

        /// <summary>
        /// Progress of walking interpolation (0.0 = start, 1.0 = destination).
        /// </summary>
        public float MoveProgress { get; set; }

        /// <summary>
        /// Walking speed in pixels per second for animation interpolation.
        /// </summary>
        public float MoveSpeed { get; set; }

        /// <summary>
        /// Settable only inside this assembly, so only the movement code there can change the
        /// stride direction.
        /// </summary>
        public ConquerAngle? GroundMovementDirection { get; internal set; }

        /// <summary>
        /// Duration of the current ground stride.
        /// </summary>
        public float MoveDuration { get; set; }

        // ═══════════════════════════════════════════════════════════════════════
        // JUMP STATE
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// True when the player is jumping to a new location.
        /// </summary>
        public bool IsJumping { get; set; }

        /// <summary>
        /// Progress of jump interpolation (0.0 = at start, 1.0 = at destination).
        /// </summary>
        public float JumpProgress { get; set; }

        /// <summary>
        /// Jump start X coordinate.
        /// </summary>
        public float JumpStartX { get; set; }

        /// <summary>
        /// Jump start Y coordinate.
        /// </summary>
        public float JumpStartY { get; set; }

        /// <summary>
        /// Jump target X coordinate.
        /// </summary>
        public float JumpTargetX { get; set; }

        /// <summary>
        /// Jump target Y coordinate.
        /// </summary>
        public float JumpTargetY { get; set; }

        /// <summary>
        /// Maximum height offset during jump arc.
        /// </summary>
        public float JumpHeightOffset { get; set; }

        /// <summary>
        /// Jump duration in seconds.
        /// </summary>
        public float JumpDuration { get; set; }

        /// <summary>
        /// Peak height of the current monster leap arc in pixels. Zero for non-monster jumps.
        /// </summary>
        public float JumpPeakHeight { get; set; }

        /// <summary>
        /// Remaining generic monster leap windup.
        /// </summary>
        public float MonsterLeapWindupRemaining { get; set; }

        /// <summary>
        /// Cancels a running or queued attack when the player moves, jumps or is knocked back.
        /// Returns true when an attack was interrupted.
        /// </summary>
        public bool InterruptAttackForMovement()
        {
            // Monsters and civilians are never interrupted. Nothing is cleared unless the entity
            // is moving, jumping or knocked back and also has some attack work running, locked or
            // queued.
            if (IsMonster || IsCivilian || ((!IsMoving && !IsJumping && !IsKnockedBack) ||
                (!IsAttacking && !IsCastingSpell && !(AttackAnimationLockTimer > 0f) && QueuedAttackSwings <= 0)))
            {
                return false;
            }
            // Clearing the attack flags, timers, queued swings and pending predictions together
            // stops a half-cancelled swing from resuming after the move.
            IsAttacking = false;
            IsCastingSpell = false;
            AttackTimer = 0f;
            AttackAnimationLockTimer = 0f;
            QueuedAttackSwings = 0;
            // Dropping the pending predictions means a server confirmation arriving later cannot
            // match a swing that was cancelled here.
            _pendingWeaponAttackPredictions.Clear();
            // Keeps the combat stance visible after the interruption, but a countdown already
            // running is left alone rather than restarted.
            if (BattleModeTimer <= 0f) BattleModeTimer = CombatStanceSeconds;
            return true;
        }

        // ═══════════════════════════════════════════════════════════════════════
        // COMBAT ANIMATION STATE
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// True when the player is playing attack animation.
        /// </summary>
        public bool IsAttacking { get; set; }

        /// <summary>
        /// Attack animation timer (counts down; when 0 or below, attack is complete).
        /// </summary>
        public float AttackTimer { get; set; }

        /// <summary>
        /// Weapon attack animation selector.
        /// </summary>
        public int AttackAnimationIndex { get; set; }

        /// <summary>Attack swings that are queued but not yet played.</summary>
        public int QueuedAttackSwings { get; set; }

        /// <summary>
        /// True when the player is casting a spell (uses separate spell animation timer).
        /// </summary>
        public bool IsCastingSpell { get; set; }

        // ═══════════════════════════════════════════════════════════════════════
        // HURT ANIMATION STATE
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// True when the player is playing hurt/hit animation.
        /// </summary>
        public bool IsBeingHit { get; set; }

        /// <summary>
        /// Hurt animation timer (counts down; when 0 or below, hurt is complete).
        /// </summary>
        public float HitTimer { get; set; }
        /// <summary>Incremented on every confirmed companion attack.</summary>
        public long CompanionAttackSerial { get; private set; }
        /// <summary>Incremented on every confirmed companion hurt.</summary>
        public long CompanionHurtSerial { get; private set; }
        /// <summary>
        /// Raised by one for each predicted weapon attack. checked makes overflow throw instead of
        /// wrapping back to a serial that may still be queued.
        /// </summary>
        public long WeaponAttackPredictionSerial { get; private set; }
        /// <summary>
        /// Serial of the most recent prediction matched by a confirmed Physical or Archer companion
        /// attack. Compare it with WeaponAttackPredictionSerial to see whether the latest local
        /// swing was confirmed.
        /// </summary>
        public long WeaponAttackConfirmedPredictionSerial { get; private set; }
        /// <summary>
        /// Starts a local attack animation before the server confirms it, and records a serial for
        /// the later match.
        /// </summary>
        public void BeginPredictedWeaponAttack(float seconds)
        {
            // Rejects NaN, infinity, zero and negative values, since AttackTimer counts down and
            // needs a real positive length.
            if (!float.IsFinite(seconds) || seconds <= 0f) throw new ArgumentOutOfRangeException(nameof(seconds));
            // Attacking ends sitting and waving, so the stance is cleared before the attack pose
            // is set.
            ClearConfirmedStance();
            WeaponAttackPredictionSerial = checked(WeaponAttackPredictionSerial + 1);
            // At 64 pending entries the oldest is discarded. Unconfirmed predictions therefore
            // cannot grow the queue without bound, but a very late confirmation may match a newer
            // serial.
            if (_pendingWeaponAttackPredictions.Count >= 64) _ = _pendingWeaponAttackPredictions.Dequeue();
            _pendingWeaponAttackPredictions.Enqueue(WeaponAttackPredictionSerial);
            IsAttacking = true;
            IsCastingSpell = false;
            AttackTimer = seconds;
            BattleModeTimer = CombatStanceSeconds;
        }
        /// <summary>
        /// Called when a companion attack is confirmed. With no type, or a swing type, the stance
        /// is cleared; heals and non-swing types stop before the attack counter changes.
        /// </summary>
        public void NotifyCompanionAttack(AttackType? attackType = null, bool isHeal = false)
        {
            // A missing attackType counts as a swing when clearing the stance, and it also passes
            // the counting check below.
            if (!attackType.HasValue || IsCompanionSwing(attackType.Value)) ClearConfirmedStance();
            if (isHeal || (attackType.HasValue && !IsCompanionSwing(attackType.Value))) return;
            CompanionAttackSerial = checked(CompanionAttackSerial + 1);
            // Only Physical and Archer confirmations consume a prediction, and they consume them
            // in FIFO order, so each confirmation closes the oldest predicted swing.
            if (_pendingWeaponAttackPredictions.Count > 0 && attackType is AttackType.Physical or AttackType.Archer)
                WeaponAttackConfirmedPredictionSerial = _pendingWeaponAttackPredictions.Dequeue();
            // Monsters and civilians never enter battle-mode stance.
            if (!IsMonster && !IsCivilian) BattleModeTimer = CombatStanceSeconds;
            // A confirmed attack snaps any companion ground motion to the current visual position
            // and ends the walk, so the attack plays in place.
            if (CompanionGroundMotion is not null)
            {
                CompanionGroundMotion.Reset(VisualX, VisualY, MapID);
                IsMoving = false;
                MoveProgress = 0f;
            }
        }

        /// <summary>
        /// Raises CompanionHurtSerial for real damage only. Zero damage, misses and heals are
        /// ignored; damage type is checked next.
        /// </summary>
        public void NotifyCompanionHurt(uint damage = 1, bool isHit = true, bool isHeal = false, AttackType? attackType = null)
        {
            if (damage == 0 || !isHit || isHeal) return;
            // Non-swing types still count as hurt when they are reflected or indirect damage:
            // Reflect, Scapegoat, BlueDamage or BackFire. A null attackType always counts.
            if (attackType.HasValue && !IsCompanionSwing(attackType.Value) &&
                attackType.Value is not (AttackType.Reflect or AttackType.Scapegoat or AttackType.BlueDamage or AttackType.BackFire)) return;
            CompanionHurtSerial = checked(CompanionHurtSerial + 1);
        }
        /// <summary>
        /// Attack types that count as a companion swing for both the attack and hurt counters.
        /// </summary>
        private static bool IsCompanionSwing(AttackType type) => type is AttackType.Physical or AttackType.Magic or AttackType.Dash or AttackType.Archer or AttackType.FatalStrike or AttackType.InMoveSpell;

        // ═══════════════════════════════════════════════════════════════════════
        // SPECIAL STATES
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// True when the sit stance was confirmed.
        /// </summary>
        public bool IsSitting { get; set; }

        /// <summary>
        /// Zero means no confirmed stance; ClearConfirmedStance resets it to zero.
        /// </summary>
        public uint ConfirmedStance { get; private set; }
        public void ApplyConfirmedStance(uint stance)
        {
            // Dead or ghost entities keep a cleared stance. The check uses both the local flags
            // and the server StatusFlags bits, so either source alone blocks the update.
            if (IsDead || IsGhost || HasStatus(Entities.StatusFlags.Dead) || HasStatus(Entities.StatusFlags.Ghost)) return;
            ConfirmedStance = stance;
            IsSitting = stance == SitStance;
            // A new stance always sets IsSitting, but IsWaving is only cleared here and never set
            // by this method.
            if (stance != WaveStance) IsWaving = false;
        }
        public void ClearConfirmedStance() { ConfirmedStance = 0; IsSitting = false; IsWaving = false; }

        /// <summary>
        /// True when the player is performing the wave animation.
        /// </summary>
        public bool IsWaving { get; set; }

        /// <summary>
        /// Setting IsDead to true also clears the stance. Setting it to false leaves the stance as
        /// it is.
        /// </summary>
        private bool _isDead;
        /// <summary>
        /// True when the player has been killed.
        /// </summary>
        public bool IsDead { get => _isDead; set { _isDead = value; if (value) ClearConfirmedStance(); } }

        /// <summary>
        /// Timestamp when death occurred. Used to enforce the 30-second minimum before reviving.
        /// </summary>
        public DateTime DeathTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Set by code outside this class; it marks that the corpse fade has begun.
        /// </summary>
        public bool CorpseDisappearStarted { get; set; }

        /// <summary>
        /// Set by code outside this class; it marks that the dead entity's map occupancy has
        /// already been released, so it is not released twice.
        /// </summary>
        public bool DeathOccupancyReleased { get; set; }

        /// <summary>
        /// Works like IsDead: becoming a ghost clears the confirmed stance.
        /// </summary>
        private bool _isGhost;
        /// <summary>
        /// True when the player is a ghost.
        /// </summary>
        public bool IsGhost { get => _isGhost; set { _isGhost = value; if (value) ClearConfirmedStance(); } }

        /// <summary>
        /// True when the player is a ghost or invisible.
        /// </summary>
        public bool IsSeeThrough => IsGhost ||
            HasStatus(Entities.StatusFlags.Invisible) ||
            HasStatus(Entities.StatusFlags.Invisibility);

        /// <summary>
        /// True once the death/ghost animation has fully played through.
        /// </summary>
        public bool DeathAnimationComplete { get; set; } = false;

        /// <summary>
        /// True when this corpse can be butchered.
        /// </summary>
        public bool CanBeButchered { get; set; }

        /// <summary>
        /// True when the player is being knocked back by an attack.
        /// </summary>
        public bool IsKnockedBack { get; set; }

        /// <summary>
        /// Progress of knockback interpolation (0.0 = at start, 1.0 = at destination).
        /// </summary>
        public float KnockbackProgress { get; set; }

        /// <summary>
        /// Knockback start X coordinate.
        /// </summary>
        public float KnockbackStartX { get; set; }

        /// <summary>
        /// Knockback start Y coordinate.
        /// </summary>
        public float KnockbackStartY { get; set; }

        /// <summary>
        /// Knockback target X coordinate.
        /// </summary>
        public float KnockbackTargetX { get; set; }

        /// <summary>
        /// Knockback target Y coordinate.
        /// </summary>
        public float KnockbackTargetY { get; set; }

        /// <summary>
        /// Knockback duration in seconds.
        /// </summary>
        public float KnockbackDuration { get; set; }

        /// <summary>
        /// Animation lock timer used to keep attack pose frames intact before allowing movement interruption.
        /// </summary>
        public float AttackAnimationLockTimer { get; set; }

        /// <summary>
        /// Battle-mode timer. Set to 15s on attack, counts down on its own.
        /// While > 0, the player is in battle mode and shows
        /// the weapon-in-hand stance even when not actively attacking.
        /// </summary>
        public float BattleModeTimer { get; set; }
        
        /// <summary>
        /// Pickup animation timer. While > 0, the sprite plays the pickup animation.
        /// </summary>
        public float PickupAnimationTimer { get; set; }

        /// <summary>
        /// True when 30 seconds have passed since death and the player can revive.
        /// </summary>
        public bool CanRevive => IsDead && (DateTime.Now - DeathTime).TotalSeconds >= 30;

        /// <summary>
        /// Checks if a specific StatusFlags bit is set.
        /// </summary>
        public bool HasStatus(StatusFlags flag) => (StatusFlags & (ulong)flag) != 0;

        // Helper properties
        public bool IsPure => Reborn >= 2 && FirstClass == SecondClass && SecondClass == (byte)Class;
        // Real monsters have a Mesh between 1 and 999
        public bool IsMonster   => Mesh > 0 && Mesh < 1000;
        /// <summary>
        /// Set directly rather than derived from Mesh, so an entity can be civilian and, through
        /// Mesh, a monster at the same time.
        /// </summary>
        public bool IsCivilian { get; set; }
        /// <summary>
        /// Monsters and civilians share the slower movement profile.
        /// </summary>
        public bool UsesSlowMovement => IsMonster || IsCivilian;
        /// <summary>
        /// Civilians pass only when Type is Player; in that case IsAttackableInCaptureMode still
        /// rejects them.
        /// </summary>
        public bool IsAttackable => IsMonster || Type == EntityType.Player;
        /// <summary>
        /// PK name bands cover every short value with no gaps and no overlaps: below 30 white, 30
        /// to 99 flashing, 100 to 999 red, 1000 and above black. Negative points count as white.
        /// </summary>
        public bool IsFlashingName => PKPoints >= 30  && PKPoints < 100;
        public bool IsRedName      => PKPoints >= 100 && PKPoints < 1000;
        public bool IsBlackName    => PKPoints >= 1000;
        public bool IsWhiteName    => PKPoints < 30;
        /// <summary>
        /// Guard detection is by name: any name containing "Guard" or "Patrol", in any case,
        /// counts. An empty or null name is never a guard.
        /// </summary>
        public bool IsGuard => !string.IsNullOrEmpty(Name) &&
            (Name.Contains("Guard",  System.StringComparison.OrdinalIgnoreCase) ||
             Name.Contains("Patrol", System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns true if this entity can be attacked in capture the flag PK mode.
        /// </summary>
        public bool IsAttackableInCaptureMode
        {
            // The checks run in order: guards and civilians are refused before the monster test,
            // so a monster named like a guard is not attackable.
            get
            {
                // Guards cannot be attacked in capture mode
                if (IsGuard) return false;

                // Civilians cannot be attacked
                if (IsCivilian) return false;

                // Capture mode: real monsters can be attacked
                if (IsMonster) return true;

                // Capture mode: only flashing, red, or black player names can be attacked
                if (Type == EntityType.Player && (IsFlashingName || IsRedName || IsBlackName))
                    return true;

                // White-named players and all other entity types cannot be attacked in capture
                // mode.
                return false;
            }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // CIVILIAN FOLLOWER STATE
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>UID of the civilian's master (owner). 0 = wild civilian.</summary>
        public uint CivilianMasterUID { get; set; }
        /// <summary>Hire cost in silver (shown in talk dialog).</summary>
        public uint CivilianHireCost { get; set; }
        /// <summary>Civilian affinity towards the player.</summary>
        public byte CivilianAffinity { get; set; }
        /// <summary>
        /// Numeric civilian attack power.
        /// </summary>
        public ushort CivilianAttackPower { get; set; }
        /// <summary>True when civilian is following the master.</summary>
        public bool CivilianIsFollowing { get; set; }
        /// <summary>True when civilian is in autonomous hunt mode (attacking monsters freely).</summary>
        public bool CivilianIsHunting { get; set; }
        /// <summary>True when civilian has been ordered to loot enemy corpses.</summary>
        public bool CivilianIsLooting { get; set; }
        /// <summary>True when civilian has been ordered to butcher corpses.</summary>
        public bool CivilianIsButchering { get; set; }
        /// <summary>True once the companion's state has been loaded.</summary>
        public bool CivilianStateLoaded { get; set; }
        /// <summary>Timestamp of the last companion state request.</summary>
        public DateTime CivilianLastQueryTime { get; set; }

        /// <summary>
        /// True if this player is a civilian that can be hired as a follower.
        /// Hireable civilians have no transformation (TransformationID==0) and
        /// a valid character class body (Body &lt; 1000).
        /// </summary>
        public bool IsCompanion => IsCivilian &&
                                   TransformationID == 0 &&
                                   Body < 1000 &&
                                   Mesh != 0;

        /// <summary>
        /// True when the companion has a pending request awaiting the player's response.
        /// </summary>
        public bool CompanionHasPendingAdvice { get; set; }

        /// <summary>
        /// The companion's current behavioral state.
        /// </summary>
        public byte CompanionBehaviorState { get; set; }

        /// <summary>
        /// The currently active skill ID for the companion's attack behavior.
        /// </summary>
        public byte CompanionActiveSkillId { get; set; }
        /// <summary>
        /// The two upper status words come only from SkillStatuses. The low word is also mirrored
        /// into StatusFlags by ApplyStatusSnapshot.
        /// </summary>
        public ulong StatusFlagsHigh => SkillStatuses.High;
        public ulong StatusFlagsThird => SkillStatuses.Third;

        /// <summary>
        /// True while counter-kill is active.
        /// </summary>
        public bool IsCounterKillActive { get; set; }

        /// <summary>
        /// Revision counter for death/revive cycles.
        /// </summary>
        public int CombatLifeRevision { get; internal set; }


        /// <summary>
        /// Overload for flag bits 0 to 191 across all three words. The StatusFlags overload reads
        /// only the low 64-bit StatusFlags value.
        /// </summary>
        public bool HasStatus(SkillStatusFlag flag) => SkillStatuses.Contains(flag);
        /// <summary>
        /// The low word goes to both StatusFlags and SkillStatuses so that both HasStatus overloads
        /// agree. ChainBolt is read back after the snapshot is applied.
        /// </summary>
        public void ApplyStatusSnapshot(ulong low, ulong high = 0UL, ulong third = 0UL)
        {
            StatusFlags = low;
            SkillStatuses.ApplySnapshot(low, high, third);
            IsChainBoltActive = HasStatus(SkillStatusFlag.ChainBolt);
        }

        /// <summary>
        /// A null metadata value is ignored. The timestamp uses TickCount64 in seconds, which is
        /// monotonic and so unaffected by changes to the wall clock.
        /// </summary>
        public void ApplySkillStatusMetadata(SkillStatusMetadata? metadata)
        {
            if (metadata is { } value) SkillStatuses.ApplyMetadata(value, Environment.TickCount64 / 1000.0);
        }

        /// <summary>
        /// Uses the same clock as ApplySkillStatusMetadata. Returns null when the flag has no
        /// metadata with an authoritative duration.
        /// </summary>
        public double? GetSkillStatusRemainingSeconds(SkillStatusFlag flag) =>
            SkillStatuses.RemainingSeconds(flag, Environment.TickCount64 / 1000.0);

        /// <summary>
        /// Resets the raw flags, the three-word state and the two derived booleans together, so
        /// none is left set after a clear.
        /// </summary>
        public void ClearSkillStatuses() { StatusFlags = 0; SkillStatuses.Clear(); IsChainBoltActive = false; IsCounterKillActive = false; }
    }
}
