using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using System;
using Entity = RenraDex.Core.Models.Entities.Entity;

namespace RenraDex.Game.Combat;

/// <summary>
/// Manages combat actions including attacks and targeting
/// </summary>
public class CombatManager
{
    private readonly WorldState _worldState;
    private readonly SkillManager _skillManager;
    private readonly NetworkManager _networkManager;
    
    private uint _targetUID;
    private DateTime _lastAttackTime;
    /// <summary>
    /// Seconds. SetAttackCooldown enforces a floor of 0.1.
    /// </summary>
    private float _attackCooldown = 1.0f; // Default 1 second between attacks
    private bool _isAutoAttacking;

    // Target's last known tile.
    private ushort _targetX;
    private ushort _targetY;

    // Throttle for the out-of-mana notice so repeated cast attempts don't spam it.
    private const double NoManaNoticeCooldownSeconds = 4.0;
    private DateTime _lastNoManaNotice = DateTime.MinValue;
    
    public event Action<uint, uint, bool>? OnAttackSent; // (attacker, target, isSpellCast)
    public event Action<uint, uint, uint, MsgAttack.AttackEffect>? OnDamageReceived; // (attacker, target, damage, effect)
    public event Action<uint>? OnTargetChanged; // (newTargetUID)
    public event Action<ushort, uint, uint, ushort, ushort, ushort>? OnSpellAnimation; // (spellId, casterUID, targetUID, x, y, spellLevel)
    public event Action? OnInsufficientMana; // Player tried to cast while not holding enough mana
    
    private void NotifyInsufficientMana()
    {
        // A DateTime.MinValue start means the first notice always fires. After that, further
        // notices within 4 s are dropped.
        if ((DateTime.UtcNow - _lastNoManaNotice).TotalSeconds < NoManaNoticeCooldownSeconds)
            return;
        _lastNoManaNotice = DateTime.UtcNow;
        OnInsufficientMana?.Invoke();
    }

    public uint TargetUID => _targetUID;
    public bool HasTarget => _targetUID != 0;
    public bool IsAutoAttacking => _isAutoAttacking;
    /// <summary>
    /// Physical attacks and both spell paths share this gate, because each of them stamps
    /// _lastAttackTime.
    /// </summary>
    public bool CanAttack => (DateTime.UtcNow - _lastAttackTime).TotalSeconds >= _attackCooldown;
    
    public CombatManager(WorldState worldState, SkillManager skillManager, NetworkManager networkManager)
    {
        _worldState = worldState;
        _skillManager = skillManager;
        _networkManager = networkManager;
    }
    
    /// <summary>
    /// Set the current target by UID
    /// </summary>
    public void SetTarget(uint targetUID)
    {
        if (_targetUID != targetUID)
        {
            _targetUID = targetUID;
            OnTargetChanged?.Invoke(targetUID);

            if (targetUID != 0)
            {
                // Only players are looked up, so picking an NPC keeps the tile of whichever target
                // was cached before.
                var target = _worldState.GetPlayer(targetUID);
                if (target != null)
                {
                    _targetX = target.X;
                    _targetY = target.Y;
                }
                // Non-player targets leave the cached tile unchanged.
            }

            LogFile.Write($"[CombatManager] Target set to: {targetUID}");
        }
    }
    
    /// <summary>
    /// Clear the current target
    /// </summary>
    public void ClearTarget()
    {
        if (_targetUID != 0)
        {
            _targetUID = 0;
            OnTargetChanged?.Invoke(0);
            LogFile.Write($"[CombatManager] Target cleared");
        }
    }
    
    /// <summary>
    /// Attack the current target
    /// </summary>
    public bool Attack()
    {
        if (_worldState.LocalPlayer == null || _targetUID == 0) return false;
        
        if (!CanAttack)
        {
            return false;
        }
        
        // Check if we should use a spell or physical attack
        var selectedSpell = _skillManager.SelectedSpell;
        if (selectedSpell != null)
        {
            return AttackWithSpell(selectedSpell);
        }
        
        return AttackPhysical();
    }
    
    /// <summary>
    /// Perform a physical attack on the current target
    /// </summary>
    public bool AttackPhysical()
    {
        if (_worldState.LocalPlayer == null || _targetUID == 0) return false;
        
        if (!CanAttack)
        {
            return false;
        }
        
        var localPlayer = _worldState.LocalPlayer;
        
        int meleeRange = 1; // Default melee range
        // An item ID divided by 1000 equal to 500 counts as a bow. IDs 500000 to 500999 get a
        // range of 8.
        if (localPlayer.RightWeapon > 0 && localPlayer.RightWeapon / 1000 == 500)
        {
            meleeRange = 8; // Bow range
        }
        
        var targetPlayer = _worldState.GetPlayer(_targetUID);
        if (targetPlayer != null)
        {
            int dx = Math.Abs(localPlayer.X - targetPlayer.X);
            int dy = Math.Abs(localPlayer.Y - targetPlayer.Y);
            // Range is Chebyshev distance, so diagonal steps count as one tile. Offsets of (3, 5)
            // give 5.
            int distance = Math.Max(dx, dy);
            
            if (distance > meleeRange)
            {
                LogFile.Write($"[CombatManager] Target out of range for physical attack (distance: {distance}, range: {meleeRange})");
                return false;
            }
            
            _targetX = targetPlayer.X;
            _targetY = targetPlayer.Y;
        }
        else
        {
            // Fallback: the target may be a non-player entity
            var npcEntity = _worldState.GetEntity(_targetUID);
            // If the UID is neither a player nor an entity, no range check is done and the attack
            // is still sent.
            if (npcEntity != null)
            {
                int dx = Math.Abs(localPlayer.X - npcEntity.X);
                int dy = Math.Abs(localPlayer.Y - npcEntity.Y);
                int distance = Math.Max(dx, dy);
                
                if (distance > meleeRange)
                {
                    return false;
                }
            }
        }
        
        var attack = new PacketWriter((ushort)1022);        
        // Field order and widths make up the wire layout and must not be reordered. The attack
        // type is 2 for physical and 24 for magic.
        attack.Write(Environment.TickCount);   // DWORD timestamp/mode
        attack.Write(localPlayer.UID);         // DWORD attacker
        attack.Write(_targetUID);              // DWORD target
        attack.Write(localPlayer.X);           // WORD x
        attack.Write(localPlayer.Y);           // WORD y
        attack.Write(2u);                      // DWORD action type (physical)
        attack.Write((ushort)0);               // WORD attack count
        attack.Write((ushort)0);               // WORD magic type
        attack.Write(0u);                      // DWORD magic hit client count
        attack.Write(0u);                      // DWORD hit index
        attack.Write(0u);                      // trailing pad
        _networkManager.Send(attack);
        
        _lastAttackTime = DateTime.UtcNow;
        OnAttackSent?.Invoke(localPlayer.UID, _targetUID, false);
        
        LogFile.Write($"[CombatManager] Physical attack sent to target: {_targetUID}");
        return true;
    }
    
    /// <summary>
    /// Attack with a specific spell
    /// </summary>
    public bool AttackWithSpell(LearnedSpell spell)
    {
        if (_worldState.LocalPlayer == null) return false;
        if (spell == null) return false;
        
        var localPlayer = _worldState.LocalPlayer;
        
        // Check cooldown
        if (spell.IsOnCooldown)
        {
            LogFile.Write($"[CombatManager] Spell {spell.Data.Name} is on cooldown");
            return false;
        }
        
        // Check mana
        if (localPlayer.Mana < spell.Data.ManaCost)
        {
            LogFile.Write($"[CombatManager] Not enough mana for {spell.Data.Name} (need {spell.Data.ManaCost}, have {localPlayer.Mana})");
            NotifyInsufficientMana();
            return false;
        }

        // Validate range for targeted spells
        if ((spell.Data.RequiresTarget || spell.Data.IsGroundTarget) && _targetUID != 0)
        {
            // Players are entities too, so one lookup finds a player or an NPC target.
            var target = _worldState.GetEntity(_targetUID);
            if (target != null)
            {
                int dx = Math.Abs(localPlayer.X - target.X);
                int dy = Math.Abs(localPlayer.Y - target.Y);
                int distance = Math.Max(dx, dy); // Chebyshev distance
                
                if (distance > spell.Data.Range)
                {
                    LogFile.Write($"[CombatManager] Target out of range for {spell.Data.Name} (distance: {distance}, range: {spell.Data.Range})");
                    return false;
                }
                
                _targetX = target.X;
                _targetY = target.Y;
            }
        }
        
        // Determine target
        uint targetUID = spell.Data.RequiresTarget ? _targetUID : localPlayer.UID;
        // Ground spells aim at the cached tile of the current target, refreshed above when it is
        // found. It may be stale, or 0,0, if the target could not be found.
        ushort targetX = spell.Data.IsGroundTarget ? _targetX : localPlayer.X;
        ushort targetY = spell.Data.IsGroundTarget ? _targetY : localPlayer.Y;
        
        // Send magic attack packet
        var attack = new PacketWriter((ushort)1022);
        
        attack.Write(Environment.TickCount);   // DWORD timestamp/mode
        attack.Write(localPlayer.UID);         // DWORD attacker
        attack.Write(targetUID);               // DWORD target
        attack.Write(targetX);                 // WORD x
        attack.Write(targetY);                 // WORD y
        attack.Write(24u);                     // DWORD action type (magic)
        attack.Write(spell.Data.ID);           // WORD spell type
        attack.Write((ushort)spell.Data.Level);// WORD spell level
        attack.Write(0u);                      // DWORD spell hit client count
        attack.Write(0u);                      // DWORD hit index
        attack.Write(0u);                      // DWORD damage/trailing
        
        _networkManager.Send(attack);
        
        // Set cooldown
        _skillManager.UseSpell(spell.Data.ID);
        _lastAttackTime = DateTime.UtcNow;
        
        OnAttackSent?.Invoke(localPlayer.UID, targetUID, true);
        
        LogFile.Write($"[CombatManager] Magic attack {spell.Data.Name} sent to target: {targetUID}");
        return true;
    }
    
    /// <summary>
    /// Cast a spell at a specific location/target
    /// </summary>
    public bool CastSpell(ushort spellId, uint targetUID, ushort targetX, ushort targetY)
    {
        if (_worldState.LocalPlayer == null) return false;
        
        var spell = _skillManager.GetSpell(spellId);
        if (spell == null)
        {
            LogFile.Write($"[CombatManager] Spell {spellId} not learned");
            return false;
        }
        
        var localPlayer = _worldState.LocalPlayer;
        
        // Check cooldown
        if (spell.IsOnCooldown)
        {
            LogFile.Write($"[CombatManager] Spell {spell.Data.Name} is on cooldown");
            return false;
        }
        
        // Check mana
        if (localPlayer.Mana < spell.Data.ManaCost)
        {
            LogFile.Write($"[CombatManager] Not enough mana for {spell.Data.Name}");
            NotifyInsufficientMana();
            return false;
        }
        
        // Unlike AttackWithSpell, this path skips the range check and the shared CanAttack gate.
        // The caller supplies the target and the tile.
        var attack = new PacketWriter((ushort)1022);
        
        attack.Write(Environment.TickCount);
        attack.Write(localPlayer.UID);
        attack.Write(targetUID);
        attack.Write(targetX);
        attack.Write(targetY);
        attack.Write(24u);
        attack.Write(spell.Data.ID);
        attack.Write((ushort)spell.Data.Level);
        attack.Write(0u);
        attack.Write(0u);
        attack.Write(0u);
        
        _networkManager.Send(attack);
        
        _skillManager.UseSpell(spellId);
        _lastAttackTime = DateTime.UtcNow;
        
        OnAttackSent?.Invoke(localPlayer.UID, targetUID, true);
        
        LogFile.Write($"[CombatManager] Cast spell {spell.Data.Name} at ({targetX}, {targetY})");
        return true;
    }
    
    /// <summary>
    /// Handle an attack packet from the server
    /// </summary>
    public void HandleAttackPacket(MsgAttack attack)
    {
        // Prefer the response damage; fall back to the raw damage field.
        uint damage = attack.ResponseDamage > 0 ? attack.ResponseDamage : (uint)Math.Max(0, attack.Damage);

        OnDamageReceived?.Invoke(attack.UID, attack.OpponentUID, damage, attack.Effect);

        string effectSuffix = attack.Effect != MsgAttack.AttackEffect.Normal ? $" [{attack.Effect}]" : "";
        LogFile.Write($"[CombatManager] Attack: {attack.UID} -> {attack.OpponentUID} Dmg={damage}{effectSuffix}");
        
        // Notify local player if they were hit
        if (attack.OpponentUID == _worldState.LocalPlayer?.UID)
        {
            LogFile.Write($"[CombatManager] You were hit for {damage} damage!");
        }
    }
    
    /// <summary>
    /// Handle a spell animation from the server
    /// </summary>
    public void HandleSpellAnimation(ushort spellId, uint casterUID, uint targetUID, ushort x, ushort y, uint damage, ushort spellLevel = 0)
    {
        OnSpellAnimation?.Invoke(spellId, casterUID, targetUID, x, y, spellLevel);
        
        // Zero-damage animations raise no damage event, and the effect is always reported as
        // Normal.
        if (damage > 0)
        {
            OnDamageReceived?.Invoke(casterUID, targetUID, damage, MsgAttack.AttackEffect.Normal);
        }
        
        LogFile.Write($"[CombatManager] Spell animation: {spellId} from {casterUID} to {targetUID} at ({x}, {y})");
    }
    
    /// <summary>
    /// Enable/disable auto-attack on current target
    /// </summary>
    public void SetAutoAttack(bool enabled)
    {
        _isAutoAttacking = enabled;
        LogFile.Write($"[CombatManager] Auto-attack: {(enabled ? "enabled" : "disabled")}");
    }
    
    public void ToggleAutoAttack()
    {
        SetAutoAttack(!_isAutoAttacking);
    }
    
    /// <summary>
    /// Update attack cooldown
    /// </summary>
    public void Update(float deltaTime)
    {
        // Attack repeats the CanAttack check. When no spell is selected and the target is out of
        // range, it returns false each frame without stamping a time, so it retries every update.
        if (_isAutoAttacking && HasTarget && CanAttack)
        {
            Attack();
        }
    }
    
    /// <summary>
    /// Set attack cooldown time
    /// </summary>
    public void SetAttackCooldown(float cooldown)
    {
        // The floor prevents GetCooldownProgress from dividing by zero.
        _attackCooldown = Math.Max(0.1f, cooldown);
    }
    
    /// <summary>
    /// Get remaining cooldown time
    /// </summary>
    public float GetRemainingCooldown()
    {
        var elapsed = (float)(DateTime.UtcNow - _lastAttackTime).TotalSeconds;
        return Math.Max(0, _attackCooldown - elapsed);
    }
    
    /// <summary>
    /// Get cooldown progress (0.0 = just used, 1.0 = ready)
    /// </summary>
    public float GetCooldownProgress()
    {
        var elapsed = (float)(DateTime.UtcNow - _lastAttackTime).TotalSeconds;
        return Math.Min(1.0f, elapsed / _attackCooldown);
    }
    
    /// <summary>
    /// Find nearest attackable entity
    /// </summary>
    public uint? FindNearestTarget(int maxRange = 10)
    {
        if (_worldState.LocalPlayer == null) return null;
        
        var localPlayer = _worldState.LocalPlayer;
        uint? nearestUID = null;
        int nearestDistance = int.MaxValue;
        
        foreach (var player in _worldState.Players)
        {
            if (player.UID == localPlayer.UID) continue;
            if (player.HitPoints <= 0) continue; // Skip dead players
            
            int dx = Math.Abs(localPlayer.X - player.X);
            int dy = Math.Abs(localPlayer.Y - player.Y);
            int distance = Math.Max(dx, dy);
            
            // The comparison is strict, so on a tie the player found first is kept. NPC entities
            // are never considered.
            if (distance <= maxRange && distance < nearestDistance)
            {
                nearestDistance = distance;
                nearestUID = player.UID;
            }
        }
        
        return nearestUID;
    }
    
    /// <summary>
    /// Check if entity can be targeted at position
    /// </summary>
    public uint? FindEntityAtPosition(ushort tileX, ushort tileY, int tolerance = 1)
    {
        foreach (var player in _worldState.Players)
        {
            if (player.HitPoints <= 0) continue;
            
            int dx = Math.Abs(player.X - tileX);
            int dy = Math.Abs(player.Y - tileY);
            
            // The player found first within the square tolerance wins, and the local player can be
            // returned here.
            if (dx <= tolerance && dy <= tolerance)
            {
                return player.UID;
            }
        }
        
        return null;
    }
}
