/*
 * Turns local player input into server packets and client-side predictions for the world scene:
 * basic attacks, skills, dances, hotkeys, NPC replies, walking, jumping, ticks and minimap travel.
 * Most senders follow one pattern: check the local player in _worldState, stop any path, send
 * bytes through _networkManager, then update the player's own fields (facing, jump state,
 * position) so the client shows the result before the server answers. Skill input passes through
 * UseSkillOnTarget or ActivateHotkeySlot, which send dances to UseLearnedDance and build other
 * packets with CreateSkillInputPacket; the dash spell is checked by TryGetDashStep before sending
 * and animated by PredictDashStep after. Jumps, dashes and slides all drive the same Jump* fields
 * on the player, and slides use a peak height of zero. _networkManager is dereferenced with !
 * throughout, so it must be set before any input is handled.
 */
using System;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Audio;
using RenraDex.Game.Combat;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.Scenes;

public partial class WorldScene
{
    /// <summary>
    /// Sends a physical attack on the given UID and predicts the swing locally. The player keeps
    /// the cell it stands on, and only its facing changes to point at the target.
    /// </summary>
    private void SendAttack(uint targetUID)
    {
        if (_worldState.LocalPlayer == null)
            return;

        if (_worldState.LocalPlayer.IsJumping)
        {
            LogFile.Write("[Combat] SendAttack blocked: player is jumping");
            DebugConsole.Instance.Log("Cannot attack while jumping");
            return;
        }

        // A basic attack cancels any walk in progress, so the attack packet carries the position
        // the player actually holds.
        _movementController?.ClearPath();
        _worldState.LocalPlayer.IsMoving = false;

        Entity? target = _worldState.GetEntity(targetUID);
        if (target != null)
        {
            // Facing is computed only when the target entity is known locally. An unknown UID is
            // still attacked, but the player keeps its old direction.
            var direction = global::RenraDex.Core.Movement.MovementController.GetDirectionTo(
                _worldState.LocalPlayer.X, _worldState.LocalPlayer.Y,
                target.X, target.Y);

            _worldState.LocalPlayer.Direction = direction;
            LogFile.Write($"[Combat] Player facing target UID={targetUID}: direction={direction} from=({_worldState.LocalPlayer.X},{_worldState.LocalPlayer.Y}) to=({target.X},{target.Y})");
        }
        else
        {
            LogFile.Write($"[Combat] WARNING: Could not find target entity UID={targetUID} to face");
        }

        LogFile.Write($"[Combat] SendAttack: attacker={_worldState.LocalPlayer.UID} target={targetUID} pos=({_worldState.LocalPlayer.X},{_worldState.LocalPlayer.Y}) atkType=Physical spellID=0 spellLvl=0");
        byte[] attackBytes = MsgAttack.CreatePhysicalAttack(
            _worldState.LocalPlayer.UID,
            targetUID,
            _worldState.LocalPlayer.X,
            _worldState.LocalPlayer.Y);

        _networkManager!.SendRaw(attackBytes);
        // Remembering the target keeps it selected for later auto-attacks.
        _targetUID = targetUID;

        if (_worldState.LocalPlayer != null)
        {
            // Starts the local weapon-swing prediction with the current attack cooldown, so the
            // animation does not wait for the server's reply.
            _worldState.LocalPlayer.BeginPredictedWeaponAttack(GetAttackCooldown());
            // The body sound family is the last decimal digit of Body, with 0 mapped to 1. For
            // example, Body 1003 gives 3, and Body 1000 gives 0, which becomes 1.
            int bodyType = (int)(_worldState.LocalPlayer.Body % 10);
            if (bodyType == 0)
                bodyType = 1;
            uint weaponType = _worldState.LocalPlayer.RightWeapon;
            SoundManager.Instance.PlayPlayerAttack(bodyType, weaponType);
        }

        DebugConsole.Instance.Log($"Attacking target: {targetUID}");
    }

    /// <summary>
    /// Dashes to the cell next to the target on the player's side and reports whether a dash was
    /// sent. It returns false when there is no local player, the status flag is absent, a jump is
    /// already running or the player already stands on that cell.
    /// </summary>
    private bool TryFatalStrikeDash(Player target)
    {
        var local = _worldState.LocalPlayer;
        if (local == null)
            return false;
        // Only dash while the FatalStrike status is active.
        const StatusFlags fatalStrikeFlag = (StatusFlags)140737488355328UL;
        if (!local.HasStatus(fatalStrikeFlag))
            return false;
        if (local.IsJumping)
            return false;

        // Each axis steps back one cell from the target toward the player. For example, a player
        // at (10,10) and a target at (15,10) give (14,10), a distance of 4. A player already at
        // (14,10) gives a distance of 0, and no dash is sent.
        int tx = target.X, ty = target.Y;
        if (local.X < target.X)
            tx = target.X - 1;
        else if (local.X > target.X)
            tx = target.X + 1;

        if (local.Y < target.Y)
            ty = target.Y - 1;
        else if (local.Y > target.Y)
            ty = target.Y + 1;

        float dx = tx - local.X;
        float dy = ty - local.Y;
        float dist = MathF.Sqrt(dx * dx + dy * dy);
        if (dist < 0.5f)
            return false;

        // Facing points at the target itself, not at the landing cell, so the player faces the
        // enemy after the slide.
        var dir = global::RenraDex.Core.Movement.MovementController.GetDirectionTo(
            local.X, local.Y, target.X, target.Y);

        var body = MsgAction.CreateJump(local.UID, (ushort)tx, (ushort)ty, (ushort)dir);
        _networkManager!.SendRaw(body.ToBytes());

        // The jump seed mixes the packet timestamp, the player UID and the packet's DwParam.
        // OnJumpControllerPacket builds its seed the same way.
        local.ModernJump.Begin(body.Timestamp ^ local.UID ^ body.DwParam, false);

        // Repurpose the existing jump animation in slide mode with zero peak height.
        local.JumpStartX = local.VisualX;
        local.JumpStartY = local.VisualY;
        local.JumpTargetX = tx;
        local.JumpTargetY = ty;
        local.JumpProgress = 0f;
        local.IsJumping = true;
        local.JumpHeightOffset = 0f;
        local.JumpDuration = FatalStrikeDashDuration;   // slide window
        local.JumpPeakHeight = 0f;
        local.IsMoving = false;
        local.MoveProgress = 0f;

        // Predictive update of the local position.
        local.X = (ushort)tx;
        local.Y = (ushort)ty;
        local.TargetX = tx;
        local.TargetY = ty;
        local.Direction = dir;

        SoundManager.Instance.PlaySound("tsword_m01.wav");

        LogFile.Write($"[Combat] FatalStrike dash (slide {0.5f:F2}s): from=({local.JumpStartX:F0},{local.JumpStartY:F0})→({tx},{ty}) target={target.UID} dist={dist:F1}");
        DebugConsole.Instance.Log($"FatalStrike dash to {target.Name}");
        return true;
    }

    /// <summary>
    /// These spell IDs fall back to the caster when no target is chosen, as UseSkillOnTarget does.
    /// </summary>
    private static bool IsTargetedSupportBuff(ushort id) => id switch
    {
        1075 or 1085 or 1090 or 1095 or 30000 => true,
        _ => false,
    };

    /// <summary>
    /// Sends a dance spell with its AuthoredAction, which must be within 2..8, at the player's
    /// current cell and facing. It then starts the spell's local cooldown through the skill
    /// manager. It does nothing when the player is dead, a ghost, vending or under any of the
    /// listed statuses, or when the skill box refuses the skill.
    /// </summary>
    private void UseLearnedDance(LearnedSpell skill)
    {
        Player? local = _worldState.LocalPlayer;
        if (local == null || local.IsDead || local.IsGhost || _isVending ||
            local.HasStatus(StatusFlags.Flying) || local.HasStatus(StatusFlags.ShurikenVortex) ||
            local.HasStatus(StatusFlags.ToxicFog) || local.HasStatus(StatusFlags.XpSkillFlag) ||
            !_skillBox.CanAssignSkill(skill) || skill.Data.Type != MagicSort.Dance ||
            skill.Data.AuthoredAction is < 2 or > 8)
        {
            return;
        }

        // Cooldown, mana and stamina are checked here on the client. A refused dance is dropped
        // silently, with no log message.
        if (skill.IsOnCooldown || local.Mana < skill.Data.ManaCost || local.Stamina < skill.Data.StaminaCost)
            return;

        // Dances are immediate self-expressions. Keep the server as authority, but
        // do not inherit movement cadence, combat preservation, or spell ownership.
        _movementController?.ClearPath();
        // Pending attack and auto-attack state are cleared so that a dance does not resume an
        // earlier attack once it finishes.
        _pendingAttackTargetUid = 0;
        _pendingAttackIsMagic = false;
        _combatManager?.SetAutoAttack(false);
        local.IsMoving = false;
        _networkManager!.SendRaw(MsgAction.CreateLearnedDance(
            local.UID, skill.Data.AuthoredAction, local.X, local.Y, (ushort)local.Direction));
        _skillManager!.UseSpell(skill.Data.ID);
    }

    /// <summary>
    /// Builds the skill request packet. CounterKill and dash use their own
    /// encodings; other spells send the generic magic attack.
    /// </summary>
    private byte[] CreateSkillInputPacket(SpellData spell, uint targetUID,
        int targetX, int targetY)
    {
        var local = _worldState.LocalPlayer!;

        // This spell sends only the caster's UID, cell and spell level. The target arguments are
        // ignored.
        if (spell.ID == 6003) // CounterKill.
        {
            return MsgAttack.CreateCounterKillSwitch(
                local.UID, local.X, local.Y, (ushort)spell.Level);
        }

        if (spell.ID == 1051) // Dash.
        {
            // The dash direction is encoded from the sign of each axis toward the target. For
            // example, a target at +3,+5 from the player gives signs (1,1) and token 7. A target
            // on the player's own cell gives (0,0) and falls back to (Direction + 1) % 8.
            int stepX = Math.Sign(targetX - local.X);
            int stepY = Math.Sign(targetY - local.Y);
            uint token = stepX switch
            {
                0 when stepY == 1 => 0u,
                -1 when stepY == 1 => 1u,
                -1 when stepY == 0 => 2u,
                -1 when stepY == -1 => 3u,
                0 when stepY == -1 => 4u,
                1 when stepY == -1 => 5u,
                1 when stepY == 0 => 6u,
                1 when stepY == 1 => 7u,
                _ => ((uint)local.Direction + 1u) % 8u,
            };
            // For the dash, the token goes in the target UID field and the position becomes the
            // caster's own cell, so the magic-attack packet carries a direction rather than a
            // target.
            targetUID = token;
            targetX = local.X;
            targetY = local.Y;
        }

        // Generic magical attack with the selected spell ID and level.
        return MsgAttack.CreateMagicAttack(local.UID, targetUID,
            (ushort)targetX, (ushort)targetY,
            spell.ID, (ushort)spell.Level);
    }

    /// <summary>
    /// Computes the single cell one step toward the target and returns whether a dash may land
    /// there. The step is refused for a ghost, for a step of zero, for coordinates outside the
    /// ushort range, or when the movement controller or the map's walkable layer marks the cell
    /// blocked. A missing walkable layer allows the step.
    /// </summary>
    private bool TryGetDashStep(int targetX, int targetY, out int stepX, out int stepY)
    {
        var local = _worldState.LocalPlayer!;
        stepX = local.X + Math.Sign(targetX - local.X);
        stepY = local.Y + Math.Sign(targetY - local.Y);
        if (local.IsGhost ||
            (stepX == local.X && stepY == local.Y) ||
            stepX < 0 || stepY < 0 || stepX > ushort.MaxValue ||
            stepY > ushort.MaxValue)
        {
            return false;
        }

        if (_movementController != null && !_movementController.IsWalkable(stepX, stepY))
            return false;
        RenraDex.Core.Maps.WalkableLayer? walkable = _mapLoader?.CurrentMap?.Walkable;
        return walkable == null || walkable.IsWalkable(stepX, stepY);
    }

    /// <summary>
    /// Starts the local one-cell dash slide: 0.18 s with zero peak height. The player's logical
    /// position moves to the step cell at once. The caller must have validated the cell with
    /// TryGetDashStep first.
    /// </summary>
    private void PredictDashStep(int stepX, int stepY)
    {
        var local = _worldState.LocalPlayer!;
        // The seed comes from the tick count and the UID, because no jump packet timestamp is
        // available here.
        local.ModernJump.Begin((uint)Environment.TickCount ^ local.UID, false);
        local.JumpStartX = local.VisualX;
        local.JumpStartY = local.VisualY;
        local.JumpTargetX = stepX;
        local.JumpTargetY = stepY;
        local.JumpProgress = 0f;
        local.IsJumping = true;
        local.JumpHeightOffset = 0f;
        local.JumpDuration = 0.18f;
        local.JumpPeakHeight = 0f;
        local.IsMoving = false;
        local.MoveProgress = 0f;
        _worldState.SetPlayerJumpPosition(local.UID, (ushort)stepX, (ushort)stepY);
        local.TargetX = stepX;
        local.TargetY = stepY;
    }

    /// <summary>
    /// Casts the selected spell toward the given UID or cell. Dances are sent to UseLearnedDance.
    /// Other spells stop movement, turn the player to face the cell, pass the client checks, then
    /// send the packet and start the local cooldown.
    /// </summary>
    private void UseSkillOnTarget(uint targetUID, int targetX, int targetY)
    {
        if (_worldState.LocalPlayer == null || _worldState.LocalPlayer.IsDead)
            return;

        // Dances are instant expressions, not the combat-preserving walk → arrive → attack cycle spells share.
        var selected = _skillManager!.SelectedSpell;
        // The dance check runs before facing is changed, so a dance keeps the player's current
        // direction.
        if (selected?.Data is { } selectedData && selectedData.Type == MagicSort.Dance)
        {
            UseLearnedDance(selected);
            return;
        }

        _movementController?.ClearPath();
        _worldState.LocalPlayer.IsMoving = false;

        var direction = global::RenraDex.Core.Movement.MovementController.GetDirectionTo(
            _worldState.LocalPlayer.X, _worldState.LocalPlayer.Y,
            targetX, targetY);

        _worldState.LocalPlayer.Direction = direction;
        LogFile.Write($"[Combat] Player facing skill target: direction={direction}");

        var spell = _skillManager!.SelectedSpell;
        if (spell == null)
            return;

        // This spell can only be cast while the chain state is active.
        if (spell.Data.ID == 10309 && !_worldState.LocalPlayer.IsChainBoltActive)
            return;

        if (!_skillManager!.CanUseSelectedSpell(_worldState.LocalPlayer.Mana))
        {
            DebugConsole.Instance.Log("Cannot use skill: " + spell.Data.Name + " - on cooldown or insufficient mana");
            return;
        }

        int dashStepX = 0;
        int dashStepY = 0;
        // The dash needs enough stamina and a free step cell before anything is sent.
        // TryGetDashStep also fills the step coordinates that PredictDashStep uses after the send.
        if (spell.Data.ID == 1051 &&
            (_worldState.LocalPlayer.Stamina < spell.Data.StaminaCost ||
             !TryGetDashStep(targetX, targetY, out dashStepX, out dashStepY)))
        {
            return;
        }

        // Casting a listed support buff with no target UID turns it into a self-cast on the
        // player's own UID and cell.
        if (targetUID == 0 && IsTargetedSupportBuff(spell.Data.ID))
        {
            targetUID = _worldState.LocalPlayer.UID;
            targetX = _worldState.LocalPlayer.X;
            targetY = _worldState.LocalPlayer.Y;
        }

        byte[] attackBytes = CreateSkillInputPacket(spell.Data, targetUID, targetX, targetY);
        _networkManager!.SendRaw(attackBytes);
        // The dash is predicted only after the packet is on its way, so a refused step never
        // animates.
        if (spell.Data.ID == 1051)
            PredictDashStep(dashStepX, dashStepY);
        LogFile.Write($"[Combat] Sent magic attack packet: SpellID={spell.Data.ID} Level={spell.Data.Level} Target={targetUID} Pos=({targetX},{targetY})");

        // Track the target for autoattack purposes (so user can sit there casting without losing target)
        _targetUID = targetUID;

        // UseSpell is reached only after a packet was sent, so the local cooldown is never started
        // for a cast that failed the checks.
        _skillManager.UseSpell(spell.Data.ID);

        DebugConsole.Instance.Log($"Using skill: {spell.Data.Name} (ID={spell.Data.ID}) on target: {targetUID} at ({targetX}, {targetY})");
    }

    /// <summary>
    /// Handles F1..F12 on the frame a key goes down, using _previousKeyState to detect the change.
    /// Keyboard activation self-casts skills. Any held Shift, Ctrl or Alt disables all twelve keys.
    /// </summary>
    private void HandleHotkeyActivation(KeyboardState keyState)
    {
        if (_worldState.LocalPlayer == null || _worldState.LocalPlayer.IsDead)
            return;

        // Suppress function-key hotkeys while a modifier key is held.
        if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) ||
            keyState.IsKeyDown(Keys.LeftControl) || keyState.IsKeyDown(Keys.RightControl) ||
            keyState.IsKeyDown(Keys.LeftAlt) || keyState.IsKeyDown(Keys.RightAlt))
            return;

        // F1 through F12
        for (int i = 0; i < 12; i++)
        {
            // This relies on Keys.F1 through Keys.F12 being consecutive enum values in XNA, so F1
            // plus i is the i-th function key.
            Keys fKey = (Keys)((int)Keys.F1 + i);
            if (keyState.IsKeyDown(fKey) && !_previousKeyState.IsKeyDown(fKey))
            {
                ActivateHotkeySlot(i, selfCastSkills: true);
            }
        }
    }

    /// <summary>
    /// Lets the bottom HUD handle the mouse first. A slot it reports as activated (index 0 or more)
    /// is only selected, never self-cast. The return value tells the caller whether the HUD
    /// consumed the pointer.
    /// </summary>
    private bool HandleHotkeyPointer(MouseState mouse, MouseState previous, int width, int height, bool allowStart)
    {
        bool consumed = _bottomHud.HandleHotkeyPointer(
            mouse, previous, width, height, allowStart, out int activatedSlot);
        if (activatedSlot >= 0)
            ActivateHotkeySlot(activatedSlot, selfCastSkills: false);
        return consumed;
    }

    /// <summary>
    /// Runs hotkey slot i for either a skill or an item. With selfCastSkills, dances and self-cast
    /// spells fire at once; otherwise the skill only becomes the selected spell for the next
    /// targeted cast.
    /// </summary>
    private void ActivateHotkeySlot(int i, bool selfCastSkills)
    {
        if (_worldState.LocalPlayer == null || _worldState.LocalPlayer.IsDead)
            return;

        var slot = _bottomHud.GetHotkeySlot(i);
        if (slot == null)
            return;

        // Skill hotkey: select/self-cast
        if (slot.IsSkill)
        {
            // The slot is refreshed with the learned spell from the skill manager, so it holds the
            // current level and cooldown state rather than the copy stored when the slot was
            // bound.
            var learnedSpell = _skillManager.GetSpell(slot.Skill!.Data.ID);
            if (!_skillBox.CanAssignSkill(learnedSpell))
                return;

            _bottomHud.AssignHotkeySkill(i, learnedSpell);
            if (selfCastSkills && learnedSpell.Data.Type == MagicSort.Dance)
            {
                UseLearnedDance(learnedSpell);
                return;
            }

            // Self-cast spells fire immediately on F-key press
            if (selfCastSkills && (learnedSpell.Data.IsSelfCast || learnedSpell.Data.ID == 6003)) // 6003 CounterKill
            {
                if (learnedSpell.IsOnCooldown)
                    return;
                if (_worldState.LocalPlayer.Mana < learnedSpell.Data.ManaCost)
                    return;
                if (_worldState.LocalPlayer.Stamina < learnedSpell.Data.StaminaCost)
                    return;

                byte[] selfPacket = CreateSkillInputPacket(learnedSpell.Data,
                    _worldState.LocalPlayer.UID, _worldState.LocalPlayer.X, _worldState.LocalPlayer.Y);
                _networkManager!.SendRaw(selfPacket);
                _skillManager.UseSpell(learnedSpell.Data.ID);
                DebugConsole.Instance.Log($"Self-cast: {learnedSpell.Data.Name} via F{i + 1}");
            }
            else
            {
                _skillManager.SelectSpell(learnedSpell.Data.ID);
                DebugConsole.Instance.Log($"Selected: {learnedSpell.Data.Name} via F{i + 1}");
            }
        }
        // Item hotkey: auto-use (works for equipment, inventory, and stack items)
        else if (slot.IsItem)
        {
            // Items are first looked up by the UID stored in the slot. When that UID is gone, for
            // example because a stack was used up and replaced, the first inventory item with the
            // same ItemID takes its place, and the slot is rebound to it with its old color kept.
            var item = _inventory.GetItem(slot.ItemUID);
            if (item == null)
            {
                // Find by ItemID as fallback
                foreach (var invItem in _inventory.Items)
                {
                    if (invItem.ItemID == slot.ItemID)
                    {
                        item = invItem;
                        break;
                    }
                }
                if (item != null)
                {
                    _bottomHud.AssignHotkeyItem(i, item.UID, item.ItemID, slot.ItemColor);
                }
            }

            if (item == null)
            {
                DebugConsole.Instance.Log($"F{i + 1}: no item {slot.ItemID} left in inventory");
                return;
            }

            // The use request names only the item UID, and the server decides what using it does.
            byte[] useBytes = MsgItemUsage.CreateUse(item.UID);
            _networkManager!.SendRaw(useBytes);
            DebugConsole.Instance.Log($"Used item {item.ItemID} (UID={item.UID}) via F{i + 1}");
        }
    }

    /// <summary>
    /// Writes an NPC reply packet: NPC UID, mesh, option, type and action, then the input length as
    /// a single byte and the text only when it is not empty. With the default arguments it sends
    /// option 0 and a zero length.
    /// </summary>
    private void SendNpcInteraction(uint npcUID, ushort mesh, byte option = 0, byte type = 0, byte action = 0, string input = "")
    {
        var writer = new RenraDex.Core.Network.Packets.PacketWriter(RenraDex.Core.Network.Packets.GamePackets.MsgNpcReply);
        writer.Write(npcUID);
        writer.Write(mesh);
        writer.Write(option);
        writer.Write(type);
        writer.Write(action);
        writer.Write((byte)input.Length);
        if (input.Length > 0)
            writer.Write(input, input.Length);
        
        _networkManager!.Send(writer);
        DebugConsole.Instance.Log($"NPC interaction request sent: UID={npcUID} Mesh={mesh} Option={option}");
    }

    /// <summary>
    /// Picks a step direction for the given cell and returns null when no step is free. It tries
    /// the intended direction first, then the direction values one above and one below it modulo 8.
    /// A step counts as free only when the terrain is walkable and no other entity occupies the
    /// cell; the local player is excluded from that check. With no movement controller, the
    /// intended direction is returned unchecked.
    /// </summary>
    private RenraDex.Core.Models.Entities.ConquerAngle? FindWalkableDirection(RenraDex.Core.Models.Entities.ConquerAngle intendedDirection, int playerX, int playerY)
    {
        if (_movementController == null)
            return intendedDirection;

        // Get player's UID to exclude from occupation check
        uint playerUID = _worldState.LocalPlayer?.UID ?? 0;

        // First try the intended direction
        uint actualIntended = (uint)intendedDirection;
        int nextX = playerX + RenraDex.Core.Network.Packets.MsgWalk.GetDeltaX(actualIntended);
        int nextY = playerY + RenraDex.Core.Network.Packets.MsgWalk.GetDeltaY(actualIntended);

        // Check both terrain AND NPCs/players blocking
        if (_movementController.IsWalkable(nextX, nextY) && !_worldState.IsOccupied(nextX, nextY, playerUID))
        {
            return intendedDirection;
        }

        // If intended direction is blocked, try adjacent directions
        uint counterclockwise = (actualIntended + 1) % 8;
        int nextX1 = playerX + RenraDex.Core.Network.Packets.MsgWalk.GetDeltaX(counterclockwise);
        int nextY1 = playerY + RenraDex.Core.Network.Packets.MsgWalk.GetDeltaY(counterclockwise);
        bool ccOccupied = !_worldState.IsOccupied(nextX1, nextY1, playerUID);
        bool ccWalkable = _movementController.IsWalkable(nextX1, nextY1) && ccOccupied;

        uint clockwise = (actualIntended + 7) % 8;
        int nextX2 = playerX + RenraDex.Core.Network.Packets.MsgWalk.GetDeltaX(clockwise);
        int nextY2 = playerY + RenraDex.Core.Network.Packets.MsgWalk.GetDeltaY(clockwise);
        bool cOccupied = !_worldState.IsOccupied(nextX2, nextY2, playerUID);
        bool cWalkable = _movementController.IsWalkable(nextX2, nextY2) && cOccupied;

        // When both neighbours are free, the +1 direction wins, so the choice is deterministic.
        if (ccWalkable && cWalkable)
        {
            return (RenraDex.Core.Models.Entities.ConquerAngle)counterclockwise;
        }

        if (ccWalkable)
            return (RenraDex.Core.Models.Entities.ConquerAngle)counterclockwise;

        if (cWalkable)
            return (RenraDex.Core.Models.Entities.ConquerAngle)clockwise;

        return null;
    }

    /// <summary>
    /// Updates the speed multiplier and the movement cooldown once per frame. XpSkillFlag scales
    /// speed by 1.4 and Ghost by 1.6, and both together give 2.24. With both flags and a 0.016 s
    /// frame, the cooldown falls by about 0.036. Ghost also raises the pathfinder's static jump
    /// range from 16 to 24.
    /// </summary>
    private void UpdateMovementTiming(float deltaTime)
    {
        // The clamp runs before the decrement, so the cooldown may end a frame slightly below
        // zero. The next call resets it to zero.
        _moveCooldown = Math.Max(0, _moveCooldown);

        var local = _worldState.LocalPlayer;
        float multiplier = 1f;
        bool isTranslucent = local?.HasStatus(RenraDex.Core.Models.Entities.StatusFlags.Ghost) == true;
        if (local?.HasStatus(RenraDex.Core.Models.Entities.StatusFlags.XpSkillFlag) == true)
            multiplier *= 1.4f;
        if (isTranslucent)
            multiplier *= 1.6f;
        if (_movementController != null)
            _movementController.SpeedMultiplier = multiplier;
        RenraDex.Core.Movement.Pathfinder.MaxJumpDistance = isTranslucent ? 24 : 16;

        if (_moveCooldown > 0)
            _moveCooldown -= deltaTime * multiplier;
    }

    /// <summary>
    /// Keeps the movement controller and the minimap run indicator in the same walk/run mode.
    /// </summary>
    private void OnMovementModeChanged(bool running)
    {
        _movementController?.SetRunning(running);
        if (_minimap != null)
            _minimap.IsRunning = running;
    }

    /// <summary>
    /// Sends one keyboard-driven step and applies the same MsgWalk to the local world state at
    /// once, without waiting for the server echo. The direction and run flag are stored for the
    /// keyboard-step logic that reads those fields.
    /// </summary>
    private void SendMovement(RenraDex.Core.Models.Entities.ConquerAngle direction, bool running)
    {
        if (_worldState.LocalPlayer == null)
            return;
        _keyboardStepDirection = direction;
        _keyboardStepRunning = running;

        var walk = new RenraDex.Core.Network.Packets.MsgWalk
        {
            UID = _worldState.LocalPlayer.UID,
            Direction = (uint)direction,
            Running = running ? 1u : 0u
        };

        byte[] walkBytes = walk.ToBytes();
        _networkManager!.SendRaw(walkBytes);

        _worldState.HandleMovement(walk);

        DebugConsole.Instance.Log($"Move: dir={direction}, running={running}");
    }

    /// <summary>
    /// Sends a tick packet for the local player's UID; without a local player nothing is sent.
    /// </summary>
    private void SendTick()
    {
        if (_worldState.LocalPlayer == null)
            return;

        var tick = RenraDex.Core.Network.Packets.MsgTick.Create(_worldState.LocalPlayer.UID);

        byte[] tickBytes = tick.ToBytes();
        _networkManager!.SendRaw(tickBytes);

        DebugConsole.Instance.LogPacket($"Tick sent: UID={tick.UID}");
    }

    /// <summary>
    /// Forwards a step produced by the movement controller and applies it locally, like
    /// SendMovement but without touching the keyboard-step fields.
    /// </summary>
    private void OnMovementControllerPacket(RenraDex.Core.Network.Packets.MsgWalk walk)
    {
        if (_worldState.LocalPlayer == null)
            return;

        _networkManager!.SendRaw(walk.ToBytes());
        _worldState.HandleMovement(walk);
    }

    /// <summary>
    /// Sends a jump produced by the jump controller, then plays it locally: the animation starts
    /// from the visual position, and the logical position moves to the landing cell at once.
    /// Requests are dropped while the player is dead or a ghost.
    /// </summary>
    private void OnJumpControllerPacket(RenraDex.Core.Network.Packets.MsgAction jumpAction)
    {
        if (_worldState.LocalPlayer == null)
            return;
        // Drop jump requests while the local player is dead or a ghost.
        if (_worldState.LocalPlayer.IsDead || _worldState.LocalPlayer.IsGhost)
            return;

        _networkManager!.SendRaw(jumpAction.ToBytes());
        var local = _worldState.LocalPlayer;
        local.ModernJump.BeginFromMovement(
            jumpAction.Timestamp ^ local.UID ^ jumpAction.DwParam,
            local.IsMoving,
            local.MoveSpeed,
            Environment.TickCount64);

        local.JumpStartX = local.VisualX;
        local.JumpStartY = local.VisualY;
        local.JumpTargetX = jumpAction.X;
        local.JumpTargetY = jumpAction.Y;
        local.JumpProgress = 0f;
        local.IsJumping = true;
        local.JumpHeightOffset = 0f;

        float ddx = jumpAction.X - local.JumpStartX;
        float ddy = jumpAction.Y - local.JumpStartY;
        float jumpDist = MathF.Sqrt(ddx * ddx + ddy * ddy);
        // Duration 0.6–1.1s by distance.
        float distNorm = Math.Clamp((jumpDist - JumpMinDistance) / (JumpMaxDistance - JumpMinDistance), 0f, 1f);
        local.JumpDuration = JumpMinDuration + distNorm * (JumpMaxDuration - JumpMinDuration);
        // Peak 3–12px by distance.
        local.JumpPeakHeight = JumpMinHeight + distNorm * (JumpMaxHeight - JumpMinHeight);

        local.IsMoving = false;
        local.MoveProgress = 0f;
        _worldState.SetPlayerJumpPosition(local.UID, jumpAction.X, jumpAction.Y);
        local.TargetX = jumpAction.X;
        local.TargetY = jumpAction.Y;
        // Facing is taken from the packet's Facing value, not recomputed from the jump vector.
        local.Direction = (RenraDex.Core.Models.Entities.ConquerAngle)(byte)jumpAction.Facing;

        SoundManager.Instance.PlayJump();

        DebugConsole.Instance.Log($"Jump sent: to ({jumpAction.X}, {jumpAction.Y}) dist={jumpDist:F1} duration={local.JumpDuration:F2}s");
    }

    /// <summary>
    /// Runs when the movement controller finishes a path. Woodcutting starts only if the path was
    /// heading to a tree and chopping has not begun yet.
    /// </summary>
    private void OnPathCompleted()
    {
        if (_isMovingToTree && !_isWoodcutting)
        {
            StartWoodcutting();
        }
    }

    /// <summary>
    /// Asks for confirmation before a minimap click-to-travel. The request is refused when the
    /// player is dead, a ghost or jumping, is dragging an item, has the mouse over the inventory,
    /// or has the cooking window, crafting window or message box open. Each refusal is logged.
    /// </summary>
    private void OnMinimapTravelRequested(int targetX, int targetY)
    {
        if (_worldState.LocalPlayer == null || _travelConfirmDialog == null)
            return;

        // Block travel if player is dead, ghost, or jumping
        if (_worldState.LocalPlayer.IsDead || _worldState.LocalPlayer.IsGhost || _worldState.LocalPlayer.IsJumping)
        {
            DebugConsole.Instance.Log("Cannot travel: player is dead, ghost, or jumping");
            return;
        }

        // Block travel if dragging an item
        if (_inventoryWindow != null && _inventoryWindow.IsDraggingItem)
        {
            DebugConsole.Instance.Log("Cannot travel: user is dragging an item");
            return;
        }

        // Block travel if mouse is over inventory window
        var mouseState = Microsoft.Xna.Framework.Input.Mouse.GetState();
        if (_inventoryWindow != null && _inventoryWindow.IsVisible && _inventoryWindow.IsMouseOver(mouseState.X, mouseState.Y))
        {
            DebugConsole.Instance.Log("Cannot travel: mouse is over inventory window");
            return;
        }

        // Block travel if cooking window is open
        if (_cookingWindow != null && _cookingWindow.IsVisible)
        {
            DebugConsole.Instance.Log("Cannot travel: cooking window is open");
            return;
        }

        // Block travel if crafting window is open
        if (_craftingWindow != null && _craftingWindow.IsVisible)
        {
            DebugConsole.Instance.Log("Cannot travel: crafting window is open");
            return;
        }

        // Block travel if message box is showing
        if (_messageBoxUI != null && _messageBoxUI.IsVisible)
        {
            DebugConsole.Instance.Log("Cannot travel: message box is open");
            return;
        }

        // The target cell is stored before the dialog opens, because OnMinimapTravelConfirmed is
        // passed as the confirm callback and receives no coordinates. No callback is passed for
        // "No".
        _pendingTravelX = targetX;
        _pendingTravelY = targetY;
        _travelConfirmDialog.Show(
            "Do you want to travel to that position in the map?",
            "Travel Confirmation",
            OnMinimapTravelConfirmed,
            null,
            "Yes",
            "No");

        DebugConsole.Instance.Log($"Minimap travel requested to ({targetX}, {targetY})");
    }
}
