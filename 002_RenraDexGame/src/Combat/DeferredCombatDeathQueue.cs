/*
 * Holds combat deaths back until the hit that caused them has been shown, with a 1.5 timeout
 * counted in Update's deltaTime units. Enqueue records a waiting death. CaptureImpact wraps the
 * hit in a one-shot action that first runs any death it pulled out of the queue, then completes a
 * death that attached to it later. Update completes deaths whose linked hit has arrived or whose
 * time ran out. Deaths and hits match by uid, then by victim reference and attacker uid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraDex.Game.Combat
{
    /// <summary>
    /// Schedules combat deaths until the matching skill result reaches its victim.
    /// </summary>
    public sealed class DeferredCombatDeathQueue
    {
        /// <summary>
        /// Latest pending death per uid, which Count reads; _active also keeps older deaths whose
        /// uid key was overwritten, so both must be cleaned up together.
        /// </summary>
        private readonly Dictionary<uint, Pending> _waiting = new();
        private readonly List<Pending> _active = new();
        /// <summary>
        /// Hits captured with deathFollowsResult, kept for 1.5 so that a death enqueued afterwards
        /// can attach to them.
        /// </summary>
        private readonly Dictionary<uint, Impact> _followingResults = new();

        public int Count => _waiting.Count;

        public void Enqueue(uint uid, object victim, uint attackerUid, Action apply)
        {
            // A duplicate row for the same victim/impact is harmless: apply the
            // first queued death once and ignore later protocol repetitions.
            if (_active.Any(p => p.Uid == uid && p.Victim == victim)) return;
            var pending = new Pending(uid, victim, attackerUid, apply);
            // Replaces any earlier death under this uid in the map only; that earlier death stays
            // in _active and still completes.
            _waiting[uid] = pending;
            _active.Add(pending);
            if (_followingResults.TryGetValue(uid, out var impact) &&
                impact.Victim == victim && impact.AttackerUid == attackerUid)
            {
                // Keep result+death atomic even when a queued move defers the impact
                // by a few seconds while only the death reaches the TTL.
                pending.FollowingResult = impact;
                impact.Death = pending;
            }
        }

        /// <summary>
        /// Captures the impact separately from the death. Immediate deaths apply at
        /// their server timestamp; blocked deaths may consume a later preceding result.
        /// </summary>
        public Action CaptureImpact(uint uid, object victim, uint attackerUid, bool deathFollowsResult)
        {
            // A death queued before its hit is taken out of the queue here, so it runs only when
            // the returned action runs.
            Remove(uid, victim, attackerUid, out var precedingDeath);
            var impact = new Impact(victim, attackerUid);
            if (deathFollowsResult) _followingResults[uid] = impact;
            return () =>
            {
                if (impact.Arrived) return;
                impact.Arrived = true;
                precedingDeath?.Invoke();
                if (impact.Death is { } death) Complete(death);
            };
        }

        public bool Remove(uint uid, object victim, uint attackerUid, out Action apply)
        {
            if (!_waiting.TryGetValue(uid, out var pending) ||
                pending.Victim != victim || pending.AttackerUid != attackerUid)
            {
                apply = null;
                return false;
            }
            // Once removed, this death is no longer timed out by Update; it runs only through the
            // returned action.
            _waiting.Remove(uid);
            _active.Remove(pending);
            if (pending.FollowingResult is { } impact) impact.Death = null;
            pending.FollowingResult = null;
            apply = () => Complete(pending);
            return true;
        }

        public void Update(float deltaTime)
        {
            // Non-finite or negative steps are ignored, so they can neither expire nor extend any
            // timer.
            if (!float.IsFinite(deltaTime) || deltaTime < 0f) return;
            // Iterates a copy because Complete removes from _active. For example, three steps of
            // 0.5 take Remaining from 1.5 to 0, and the death completes on the third step.
            foreach (var pending in _active.ToArray())
            {
                pending.Remaining -= deltaTime;
                if (pending.FollowingResult?.Arrived == true || pending.Remaining <= 0f) Complete(pending);
            }
            foreach (var pair in _followingResults.ToArray())
            {
                pair.Value.Remaining -= deltaTime;
                // Dropping an expired hit leaves a death already linked to it untouched.
                if (pair.Value.Remaining <= 0f) _followingResults.Remove(pair.Key);
            }
        }

        public void Complete(uint uid)
        {
            // Completes every active death with this uid, whatever its victim.
            foreach (var pending in _active.Where(p => p.Uid == uid).ToArray()) Complete(pending);
        }

        private void Complete(Pending pending)
        {
            // Bookkeeping happens before Apply, so a re-entrant Complete of the same death returns
            // here.
            if (pending.Completed) return;
            pending.Completed = true;
            if (pending.FollowingResult is { } impact) impact.Death = null;
            _active.Remove(pending);
            foreach (var pair in _waiting.Where(pair => pair.Value == pending).ToArray())
                _waiting.Remove(pair.Key);
            pending.Apply();
        }

        private sealed class Pending
        {
            public Pending(uint uid, object victim, uint attackerUid, Action apply)
            {
                Uid = uid;
                Victim = victim;
                AttackerUid = attackerUid;
                Apply = apply;
                Remaining = 1.5f;
            }

            public uint Uid { get; }
            public object Victim { get; }
            public uint AttackerUid { get; }
            public Action Apply { get; }
            public float Remaining { get; set; }
            public bool Completed { get; set; }
            public Impact FollowingResult { get; set; }
        }

        private sealed class Impact
        {
            public Impact(object victim, uint attackerUid)
            {
                Victim = victim;
                AttackerUid = attackerUid;
                Remaining = 1.5f;
            }

            public object Victim { get; }
            public uint AttackerUid { get; }
            public bool Arrived { get; set; }
            public float Remaining { get; set; }
            public Pending Death { get; set; }
        }
    }
}
