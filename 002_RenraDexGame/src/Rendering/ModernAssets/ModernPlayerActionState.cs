/*
 * Picks the player's animation on each call from a semantic action name, and keeps state between
 * calls: the weapon animation set, the running attack and its sequence step, a reaction clip that
 * is still playing, and the chosen fight-stance variant. Resolve compares the player's serials
 * with those stored on the previous call to decide whether a new swing starts. It may rewrite the
 * semantic it was given, and sets restart when the caller should replay the clip.
 */
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Modern;

namespace RenraDex.Game.Rendering.ModernAssets;

internal sealed class ModernPlayerActionState
{
	private string _weaponSet;
	private ModernAnimationSelection? _attack, _stance, _reaction;
	private int _sequenceIndex, _swingIndex;
	private long _attackSerial, _hurtSerial;
	private long _predictionSerial, _confirmedPredictionSerial;
	private uint _choiceSerial;
	private bool _wasAttacking;
	private string _previous = "", _reactionSemantic = "Hurt";

	/// <summary>
	/// Maps fight-mode semantics to their plain names, so "FightRun" gives "Run"; any other name
	/// comes back unchanged.
	/// </summary>
	public static string BaseAction(string semantic) => semantic switch
	{
		"FightStance" => "Idle",
		"FightWalk" => "Walk",
		"FightRun" => "Run",
		"FightJump" => "Jump",
		"FightReact" => "Hurt",
		_ => semantic
	};

	public ModernAnimationSelection? Resolve(ref string semantic, Player player, ModernAssetManifest manifest,
											ModernAppearanceSnapshot appearance, SkeletonAnimator animator, out bool restart)
	{
		restart = false;
		var weaponSet = manifest.GetPlayerAnimationSet(appearance);
		// Selections cached under the old animation set are dropped when the set changes.
		if (_weaponSet != weaponSet)
		{
			_weaponSet = weaponSet;
			_attack = _stance = _reaction = null;
			_wasAttacking = false;
		}

		var attacking = semantic == "Attack";
		// True when the prediction serial is unchanged and the confirmed serial has risen up to it
		// while the attack serial moved. In that case the serial change does not start a fresh
		// swing.
		var predicted = _attack.HasValue && _predictionSerial > 0
			&& player.WeaponAttackPredictionSerial == _predictionSerial
			&& player.WeaponAttackConfirmedPredictionSerial <= _predictionSerial
			&& player.WeaponAttackConfirmedPredictionSerial > _confirmedPredictionSerial
			&& player.CompanionAttackSerial != _attackSerial;
		var startsSwing = attacking && !predicted
			&& (!_wasAttacking || player.WeaponAttackPredictionSerial != _predictionSerial
				|| player.CompanionAttackSerial != _attackSerial
				|| player.AttackAnimationIndex != _swingIndex);
		// These values are stored only so the next call can compare against them.
		_wasAttacking = attacking;
		_attackSerial = player.CompanionAttackSerial;
		_swingIndex = player.AttackAnimationIndex;
		_predictionSerial = player.WeaponAttackPredictionSerial;
		_confirmedPredictionSerial = player.WeaponAttackConfirmedPredictionSerial;

		if (player.IsCastingSpell || semantic is not ("Attack" or "Idle" or "FightStance" or "Hurt" or "FightReact"))
			_attack = null;
		if (player.IsCastingSpell || semantic is not ("Idle" or "FightStance" or "Hurt" or "FightReact" or "Pickup"))
			_reaction = null;
		// This is read before the finish check below, so a multi-part attack still blocks a new
		// swing on the call where it ends.
		var attackLocked = _attack is { Binding.Sequence.Count: > 0 };
		// Advances to the next part once the current part's clip has stopped. A single clip has
		// zero parts, so its first advance clears it; with three parts, the attack clears when the
		// index reaches 3.
		if (_attack is { } current && animator.CurrentAnimation?.Name == AttackPart(current).Binding.Clip
			&& !animator.IsPlaying && ++_sequenceIndex >= current.Binding.Sequence.Count)
		{
			_attack = null;
		}
		if (startsSwing && !attackLocked)
		{
			_attack = manifest.ResolvePlayerAnimation("Attack", appearance);
			_sequenceIndex = 0;
			// Only single-clip attacks get a variant, and the ++_choiceSerial term makes the seed
			// differ on each swing.
			if (_attack is { Binding.Sequence.Count: 0 } single && single is { } chosenSingle)
				_attack = Choose(chosenSingle, player.UID ^ (uint)player.CompanionAttackSerial * 2654435769u + ++_choiceSerial);
			restart = _attack.HasValue;
		}
		if (_attack is { } attack)
		{
			_reaction = null;
			semantic = "Attack";
			_previous = semantic;
			return AttackPart(attack);
		}
		if (attacking) semantic = player.BattleModeTimer > 0 ? "FightStance" : "Idle";

		var selection = manifest.ResolvePlayerAnimation(semantic, appearance);
		if (selection is null)
		{
			semantic = "Idle";
			selection = manifest.ResolvePlayerAnimation(semantic, appearance);
		}
		if (semantic is "Hurt" or "FightReact" or "Pickup")
		{
			restart = semantic != "Pickup" && player.CompanionHurtSerial != _hurtSerial;
			_reaction = selection;
			_reactionSemantic = semantic;
		}
		else if (semantic is "Idle" or "FightStance" && _reaction is { } reaction
			&& animator.CurrentAnimation?.Name == reaction.Binding.Clip && animator.IsPlaying)
		{
			semantic = _reactionSemantic;
			selection = reaction;
		}
		else _reaction = null;
		if (semantic == "FightStance" && selection is { } stance)
		{
			// The stance variant is picked once on entering FightStance and then reused while the
			// stance lasts.
			if (_previous != semantic || _stance is null)
				_stance = Choose(stance, player.UID ^ ++_choiceSerial);
			selection = _stance;
		}
		else _stance = null;
		_hurtSerial = player.CompanionHurtSerial;
		_previous = semantic;
		return selection;
	}

	private ModernAnimationSelection AttackPart(ModernAnimationSelection selection) => selection.Binding.Sequence.Count == 0
		? selection
		: new(selection.Binding.Sequence[_sequenceIndex], selection.UsesAppearanceTuning);

	private static ModernAnimationSelection Choose(ModernAnimationSelection selection, uint seed)
	{
		if (selection.Binding.Variants.Count == 0) return selection;
		// Mixes the seed bits, then picks a variant by remainder, so with 3 variants the index is
		// the mixed value mod 3.
		seed ^= seed >> 16; seed *= 0x7feb352d; seed ^= seed >> 15; seed *= 0x846ca68b; seed ^= seed >> 16;
		return new(selection.Binding.Variants[(int)(seed % (uint)selection.Binding.Variants.Count)], selection.UsesAppearanceTuning);
	}
}
