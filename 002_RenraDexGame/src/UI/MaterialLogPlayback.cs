/*
 * Turns battle results into a bounded set of animated reward icons plus two timed notices: an
 * overflow count for icons dropped while already dismissing, and a completion banner for families
 * that were just completed. Enqueue copies the result and adds one icon per obtained item,
 * retiring an icon first whenever the visible budget is full. Update ages the icons, removes
 * finished ones and expires the two notices. Each icon's phase comes only from its age measured
 * against the fly, hold and dismiss durations. TakeCompletionPulse lets the caller consume, once,
 * the signal set when a completion arrives.
 */
using System;
using System.Collections.Generic;

namespace RenraDex.Game.UI
{
    /// <summary>Copied battle-result payload.</summary>
    public class MaterialLogResult
    {
        public uint FamilyID;
        public string FamilyName = "";
        public byte CollectedCount;
        public byte TotalPossible;
        public bool FamilyComplete, FamilyJustCompleted;
        public List<(uint id, bool isNew)> ObtainedItems = new();
        public List<(uint id, bool isNew)> FamilyDrops = new();
    }

    /// <summary>One icon's remaining gain animation.</summary>
    public sealed class MaterialLogPlaybackItem
    {
        public uint ItemID { get; internal set; }
        public uint FamilyID { get; internal set; }
        public bool IsNew { get; internal set; }
        public float SourceX { get; internal set; }
        public float SourceY { get; internal set; }
        public float Age { get; internal set; }
        /// <summary>
        /// Age 0.5 is FlyUp (below 0.65), Age 2.0 is Hold (below 0.65 + 1.8 = 2.45), and Age 2.6 is
        /// Dismiss.
        /// </summary>
        public MaterialLogItemPhase Phase => Age < MaterialLogPlayback.FlyDuration
            ? MaterialLogItemPhase.FlyUp
            : Age < MaterialLogPlayback.FlyDuration + MaterialLogPlayback.HoldDuration
                ? MaterialLogItemPhase.Hold
                : MaterialLogItemPhase.Dismiss;
    }

    /// <summary>
    /// Owns display-side lifetime for Material Log reward icons.
    /// Labels change only after each UI-thread frame has advanced elapsed time.
    /// </summary>
    public sealed class MaterialLogPlayback
    {
        public const int MaxVisibleItems = 8;
        public const float FlyDuration = 0.65f;
        public const float HoldDuration = 1.8f;
        public const float DismissDuration = 0.5f;
        public const float CompleteDuration = 3f;

        /// <summary>
        /// Full icon lifetime of 2.95 seconds; Update clamps Age to this and removes the icon once
        /// Age reaches it.
        /// </summary>
        private const float ItemDuration = FlyDuration + HoldDuration + DismissDuration;
        private const float OverflowDuration = 2.3f;
        private const int MaxNoticeCount = 999;

        private readonly List<MaterialLogPlaybackItem> items = new();
        private readonly List<string> completedNames = new();
        /// <summary>
        /// Visible icon budget, which SetCapacity keeps in 1..MaxVisibleItems.
        /// </summary>
        private int capacity = MaxVisibleItems;
        private float overflowAge;
        /// <summary>
        /// Time since the most recent completion; each new completion resets it, so the banner
        /// lasts while completions keep arriving.
        /// </summary>
        private float completionIdleAge;
        private bool completionPulse;

        public IReadOnlyList<MaterialLogPlaybackItem> Items => items;
        public MaterialLogResult LatestResult { get; private set; }
        public int OverflowCount { get; private set; }
        public int OverflowNewCount { get; private set; }
        public bool OverflowSaturated { get; private set; }
        public bool OverflowNewSaturated { get; private set; }
        public bool CompletionActive => CompletionCount > 0;
        public int CompletionCount { get; private set; }
        public bool CompletionSaturated { get; private set; }
        public float CompletionAnimationAge { get; private set; }
        public IReadOnlyList<string> CompletedFamilyNames => completedNames;
        /// <summary>True while gain icons are animating, an overflow notice or a completion banner remains.</summary>
        public bool IsActive => items.Count > 0 || CompletionActive || OverflowCount > 0;

        /// <summary>Returns the pending completion pulse at most once and clears it.</summary>
        public bool TakeCompletionPulse()
        {
            var pulse = completionPulse;
            completionPulse = false;
            return pulse;
        }

        /// <summary>
        /// Clamps the visible budget and retires icons beyond it immediately.
        /// </summary>
        public void SetCapacity(int visibleItems)
        {
            // An input of 0 or less becomes 1, and 20 becomes 8.
            capacity = Math.Clamp(visibleItems, 1, MaxVisibleItems);
            while (items.Count > capacity)
                RetireOne();
        }

        /// <summary>Enqueues a copy of the result and the icons' source position.</summary>
        public void Enqueue(MaterialLogResult result, float sourceX, float sourceY)
        {
            // A null result, a null item list or an empty item list changes nothing, completion
            // state included.
            if (result?.ObtainedItems == null || result.ObtainedItems.Count == 0)
                return;
            // Both lists are copied, so the caller can reuse its result object afterwards without
            // changing what is stored here.
            LatestResult = new MaterialLogResult
            {
                FamilyID = result.FamilyID,
                FamilyName = result.FamilyName,
                CollectedCount = result.CollectedCount,
                TotalPossible = result.TotalPossible,
                FamilyComplete = result.FamilyComplete,
                FamilyJustCompleted = result.FamilyJustCompleted,
                ObtainedItems = new List<(uint id, bool isNew)>(result.ObtainedItems),
                FamilyDrops = new List<(uint id, bool isNew)>(result.FamilyDrops),
            };

            foreach (var (id, isNew) in LatestResult.ObtainedItems)
            {
                // Room is made before each add, so the icon count never exceeds capacity.
                if (items.Count >= capacity) RetireOne();
                items.Add(new MaterialLogPlaybackItem
                {
                    ItemID = id,
                    FamilyID = result.FamilyID,
                    IsNew = isNew,
                    SourceX = sourceX,
                    SourceY = sourceY,
                });
            }

            if (result.FamilyJustCompleted)
            {
                // The animation restarts only when no banner was showing, while the idle timer
                // resets on every completion and so extends the banner.
                if (!CompletionActive) CompletionAnimationAge = 0f;
                completionIdleAge = 0f;
                completionPulse = true;
                // Counts stop at 999, and the Saturated flag records that more arrived after that.
                if (CompletionCount < MaxNoticeCount) CompletionCount++;
                else CompletionSaturated = true;
                // Only the first eight names are kept, but later completions are still counted.
                if (completedNames.Count < 8)
                {
                    completedNames.Add(string.IsNullOrWhiteSpace(result.FamilyName)
                        ? $"Family {result.FamilyID}" : result.FamilyName);
                }
            }
        }

        /// <summary>Advances visible playback by elapsed UI time; a non-finite or non-positive time is a no-op.</summary>
        public void Update(float deltaTime)
        {
            if (!float.IsFinite(deltaTime) || deltaTime <= 0f)
                return;
            foreach (var item in items)
                item.Age = Math.Min(ItemDuration, item.Age + deltaTime);
            items.RemoveAll(item => item.Age >= ItemDuration);

            if (OverflowCount > 0)
            {
                // RetireOne resets overflowAge on every overflow, so the notice clears 2.3 seconds
                // after the latest overflow.
                overflowAge += deltaTime;
                if (overflowAge >= OverflowDuration)
                {
                    OverflowCount = OverflowNewCount = 0;
                    OverflowSaturated = OverflowNewSaturated = false;
                }
            }

            if (CompletionActive)
            {
                // Clamped at 3 so the banner animation rests on its final frame.
                CompletionAnimationAge = Math.Min(CompleteDuration, CompletionAnimationAge + deltaTime);
                completionIdleAge += deltaTime;
                // The whole banner, with its names and pending pulse, clears 3 seconds after the
                // latest completion.
                if (completionIdleAge >= CompleteDuration)
                {
                    CompletionCount = 0;
                    CompletionSaturated = false;
                    completionPulse = false;
                    completedNames.Clear();
                }
            }
        }

        /// <summary>
        /// Removes the earliest icon that is still flying or holding, without any notice. If every
        /// icon is already dismissing, it removes the oldest one and counts it in the overflow
        /// totals, and also in the new totals when that icon was new. Callers only invoke it when
        /// the count is at least capacity, which is at least 1, so index 0 exists.
        /// </summary>
        private void RetireOne()
        {
            int index = items.FindIndex(item => item.Phase != MaterialLogItemPhase.Dismiss);
            if (index < 0)
            {
                index = 0;
                overflowAge = 0f;
                if (OverflowCount < MaxNoticeCount) OverflowCount++;
                else OverflowSaturated = true;
                if (items[index].IsNew)
                {
                    if (OverflowNewCount < MaxNoticeCount) OverflowNewCount++;
                    else OverflowNewSaturated = true;
                }
            }
            items.RemoveAt(index);
        }
    }
}
