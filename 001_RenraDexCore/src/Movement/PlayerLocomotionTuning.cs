/*
 * Holds walk and run multipliers for movement speed and animation speed, with separate values for
 * screen-diagonal steps. ForAppearance matches an appearance snapshot against fixed body
 * descriptions to pick a preset, falling back to Default, where every value is 1. Validate throws
 * if any multiplier falls outside 0.25 to 2. Movement and Animation then return the one field that
 * fits a step.
 */
using System;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Modern;

namespace RenraDex.Core.Movement;

public sealed record PlayerLocomotionTuning
{
 public const float Minimum = .25f, Maximum = 2;
 /// <summary>
 /// The constructor copies the straight values into the diagonals, and this initializer then
 /// overrides the diagonal ones.
 /// </summary>
 private static readonly PlayerLocomotionTuning FemaleApproved = new(.45f, .45f, 1.40f, 1.40f)
 {
   WalkDiagonalMovement = .6f, RunDiagonalMovement = .6f,
   WalkDiagonalAnimation = 1.4f, RunDiagonalAnimation = 1.4f
 };
 /// <summary>
 /// `with` copies every FemaleApproved value, so this preset keeps its movement multipliers (.45
 /// straight, .6 diagonal) and changes only the animation ones.
 /// </summary>
 private static readonly PlayerLocomotionTuning MaleApproved = FemaleApproved with
 {
   WalkAnimation = 1, RunAnimation = .70f,
   WalkDiagonalAnimation = .9f, RunDiagonalAnimation = .7f
 };
 public PlayerLocomotionTuning(float WalkMovement = 1, float RunMovement = 1,
  float WalkAnimation = 1, float RunAnimation = 1)
 {
  this.WalkMovement = WalkMovement; this.RunMovement = RunMovement;
  this.WalkAnimation = WalkAnimation; this.RunAnimation = RunAnimation;
  // The diagonals start equal to the straight values, so a tuning built only from constructor
  // arguments acts the same in every direction.
  WalkDiagonalMovement = WalkMovement; RunDiagonalMovement = RunMovement;
  WalkDiagonalAnimation = WalkAnimation; RunDiagonalAnimation = RunAnimation;
 }
 public float WalkMovement { get; init; }
 public float RunMovement { get; init; }
 public float WalkAnimation { get; init; }
 public float RunAnimation { get; init; }
 public float WalkDiagonalMovement { get; init; }
 public float RunDiagonalMovement { get; init; }
 public float WalkDiagonalAnimation { get; init; }
 public float RunDiagonalAnimation { get; init; }
 public static readonly PlayerLocomotionTuning Default = new();

 public static PlayerLocomotionTuning ForAppearance(
  ModernAppearanceSnapshot? appearance)
 {
  // Both patterns must match. The `or` combines patterns inside the second `is`, so either
  // body/asset pair passes. A null appearance fails every pattern and gets Default.
  bool modular = appearance is
  { Transformation: 0, BodyRevision: "1",
    BodyProfile: "qualarex-female-pilot-v1" } &&
  appearance is { LegacyBody: 2001u, BodyAssetId: "female-ready/body-qualarex" }
   or { LegacyBody: 2002u, BodyAssetId: "female-ready/body-ying" };
  if (modular) return FemaleApproved;
  if (appearance is { Transformation: 0, LegacyBody: >= 2001u and <= 2002u,
    BodyAssetId: "xandra-female/body", BodyRevision: "xandra-female-1",
    BodyProfile: "xandra-female-v1" }) return FemaleApproved;
  if (appearance is { Transformation: 0, LegacyBody: >= 1003u and <= 1004u,
    BodyAssetId: "atlantis-modular-pilot/body", BodyRevision: "approved-male-1",
    BodyProfile: "atlantis-male-pilot-v1" }) return MaleApproved;
  return Default;
 }

 public PlayerLocomotionTuning Validate()
 {
  // NaN and infinities fail IsFinite. The bounds 0.25 and 2 are themselves allowed.
  foreach (float value in new[] { WalkMovement, RunMovement,
   WalkAnimation, RunAnimation, WalkDiagonalMovement,
   RunDiagonalMovement, WalkDiagonalAnimation, RunDiagonalAnimation })
  if (!float.IsFinite(value) || value is < Minimum or > Maximum)
   throw new ArgumentOutOfRangeException(nameof(value),
    "Calibration multiplier must be 0.25 to 2.");
  return this;
 }

 public static bool IsScreenDiagonal(ConquerAngle direction)
 {
  int x = MsgWalk.GetDeltaX((byte)direction); int y = MsgWalk.GetDeltaY((byte)direction);
  // True only when exactly one delta is nonzero. For example, (1,0) gives 1 and 1, so it is true,
  // while (1,1) gives x - y = 0, so it is false.
  return x - y != 0 && x + y != 0;
 }

 public float Movement(bool running, bool diagonal = false) => diagonal ?
  (running ? RunDiagonalMovement : WalkDiagonalMovement) : running ? RunMovement : WalkMovement;
 /// <summary>
 /// Any action other than "Walk" or "Run" stays unscaled at 1.
 /// </summary>
 public float Animation(string action, bool diagonal = false) => action switch
 {
  "Walk" => diagonal ? WalkDiagonalAnimation : WalkAnimation,
  "Run" => diagonal ? RunDiagonalAnimation : RunAnimation,
  _ => 1
 };
}
