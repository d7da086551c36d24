/*
 * Keeps a 192-bit status snapshot in three 64-bit words, plus duration metadata per flag index
 * stamped with the time it was recorded. A new snapshot drops metadata only for bits that go from
 * set to clear. Remaining time is derived from that stamp and a clock in seconds supplied by the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Status snapshot of three 64-bit words with per-flag duration metadata.
/// </summary>
public sealed class SkillStatusState
{
    private readonly Dictionary<uint, (SkillStatusMetadata Metadata, double ConfirmedAtSeconds)> _metadata = [];
    public ulong Low { get; private set; }
    public ulong High { get; private set; }
    public ulong Third { get; private set; }

    /// <summary>
    /// Tests a status bit in the range 0..191.
    /// </summary>
    public bool Contains(int bit) => bit is >= 0 and < 192 && (((bit < 64 ? Low : bit < 128 ? High : Third) >> (bit & 63)) & 1UL) != 0UL;
    public bool Contains(SkillStatusFlag flag) => Contains((int)flag);

    public void ApplySnapshot(ulong low, ulong high, ulong third)
    {
        foreach (var bit in _metadata.Keys.ToArray())
        {
            // The bit index picks the word and bit & 63 the position inside it, so bit 70 reads
            // bit 6 of high.
            var stillSet = bit < 192 && (((bit < 64 ? low : bit < 128 ? high : third) >> (int)(bit & 63)) & 1UL) != 0UL;
            // Metadata for a bit that was already clear is kept, so it outlasts snapshots that do
            // not yet set that bit.
            if (Contains((int)bit) && !stillSet)
                _metadata.Remove(bit);
        }
        (Low, High, Third) = (low, high, third);
    }

    public void ApplyMetadata(SkillStatusMetadata value, double nowSeconds)
    {
        if (value.FlagIndex >= 192) return;
        if (value.DurationSeconds == 0) _metadata.Remove(value.FlagIndex);
        else _metadata[value.FlagIndex] = (value, nowSeconds);
    }

    public SkillStatusMetadata? GetMetadata(SkillStatusFlag flag) =>
        _metadata.TryGetValue((uint)flag, out var item) ? item.Metadata : null;

    public double? RemainingSeconds(SkillStatusFlag flag, double nowSeconds) =>
        _metadata.TryGetValue((uint)flag, out var item) && item.Metadata.HasAuthoritativeDuration
            ? Math.Max(0.0, item.Metadata.DurationSeconds - Math.Max(0.0, nowSeconds - item.ConfirmedAtSeconds))
            : null;

    public void Clear()
    {
        High = Third = Low = 0;
        _metadata.Clear();
    }
}
