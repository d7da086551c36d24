/*
 * Turns a player's heading, but only for a civilian, untransformed player whose mesh has a
 * LiveCompanionProfile, either from a server direction or toward a target tile. It also holds
 * records that describe companion packages and their jump timing. AirborneTime maps jump progress
 * onto the timing, and HasSameContract compares two packages, including their jump variants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Core.Models.Entities;

namespace RenraDex.Game.Rendering;

public static class LiveCompanionFacing
{
    private static bool IsSupported(Player? player)
        => player is not null && player.IsCivilian && player.TransformationID == 0 &&
           LiveCompanionProfile.ForMesh((int)player.Mesh) is not null;

    public static void RestoreMovementHeading(Player? player, uint serverDirection)
    {
        // Only server directions 0 to 7 are applied; larger values are ignored.
        if (!IsSupported(player) || serverDirection >= 8)
            return;
        // An attack, spell or locked companion attack motion keeps its current heading.
        if (player!.IsAttacking || player.IsCastingSpell || player.CompanionAttackMotionLocked)
            return;
        player.Direction = (ConquerAngle)(byte)serverDirection;
    }

    public static bool FaceTarget(Player? player, int targetX, int targetY)
    {
        if (!IsSupported(player))
            return false;

        // Sign reduces the offset to a unit step, so a target at (10,3) seen from (7,5) gives
        // (1,-1), which is matched against the eight DirectionHelper deltas.
        int dx = Math.Sign(targetX - player!.X);
        int dy = Math.Sign(targetY - player.Y);
        // The result is false only for an unsupported player; the same tile or an unmatched delta
        // still returns true.
        if (dx == 0 && dy == 0)
            return true;

        for (int i = 0; i < 8; i++)
        {
            if (DirectionHelper.DeltaX[i] == dx && DirectionHelper.DeltaY[i] == dy)
            {
                player.Direction = (ConquerAngle)(byte)i;
                return true;
            }
        }
        return true;
    }
}

public sealed record CompanionJumpTiming(float Takeoff, float Landing, float Recovery)
{
    public float? Apex { get; init; }

    public float AirborneTime(float progress)
    {
        progress = Math.Clamp(progress, 0f, 1f);
        // Without Apex the time moves linearly; with Apex the first half of progress reaches it,
        // so Takeoff 0, Apex 0.4, progress 0.25 gives 0.2.
        if (Apex is not { } apexTime)
            return Takeoff + ((Landing - Takeoff) * progress);
        return progress <= 0.5f
            ? Takeoff + ((apexTime - Takeoff) * progress * 2f)
            : apexTime + ((Landing - apexTime) * (progress - 0.5f) * 2f);
    }
}

public sealed record CompanionJumpVariant(string Clip, CompanionJumpTiming Timing);

public sealed record LiveCompanionPackage(
    int MeshId, bool Full, string? DeathClip, bool StaffMotion,
    bool PreserveSkinAncestorTransforms, CompanionJumpTiming Jump)
{
    public string? PropMotion { get; init; }
    public IReadOnlyList<CompanionJumpVariant> JumpVariants { get; init; } =
        Array.Empty<CompanionJumpVariant>();

    internal bool HasSameContract(LiveCompanionPackage other)
    {
        // The record's equality compares the list by reference, so other's list is copied in and
        // the lists are then compared element by element.
        LiveCompanionPackage contract = this with { JumpVariants = other.JumpVariants };
        return contract == other && JumpVariants.SequenceEqual(other.JumpVariants);
    }
}
