/*
 * Turns a Player's visible fields into a cached ModernAppearanceSnapshot. Get skips non-civilians,
 * monsters, companions and transformed players, and finds the registry body whose LegacyBody
 * matches the player's Body. Each player keeps its own State, which holds the last snapshot. That
 * snapshot is reused until the visible fields or the registry's catalog revision change. A rebuilt
 * snapshot that the registry cannot present is republished with only the default armor in place of
 * armor and garment.
 */
using System.Runtime.CompilerServices;
using RenraDex.Core.Models.Entities;

namespace RenraDex.Core.Modern
{
    /// <summary>
    /// Converts the stationary visible actor fields already parsed as an Object
    /// packet into an independently validated civilian scene transaction.
    /// It deliberately performs no socket, resource, or scene-graph work.
    /// </summary>
    public sealed class ModernCivilianAppearance
    {
        /// <summary>
        /// One epoch per instance stamps every snapshot this instance publishes.
        /// </summary>
        private readonly Guid _epoch = Guid.NewGuid();
        /// <summary>
        /// The weak table holds state per player without keeping the Player alive.
        /// </summary>
        private readonly ConditionalWeakTable<Player, State> _actors = new();
        private sealed class State
        {
            /// <summary>
            /// Compared as a whole tuple, so any change to one of these fields forces a rebuild.
            /// </summary>
            public (uint Body, ushort Hair, uint Armor, uint Head, uint Right, uint Left,
                uint Garment, ushort ColorA, ushort ColorH, ushort ColorS) Identity;
            public ModernAppearanceSnapshot? Snapshot;
            public string Catalog = "";
            /// <summary>
            /// This is bumped unchecked on each publish, so it wraps from ulong.MaxValue to 0.
            /// </summary>
            public ulong Revision;
        }

        public ModernAppearanceSnapshot? Get(
            ModernPlayerVisualRegistry registry,
            Player player)
        {
            if (!player.IsCivilian || player.IsMonster || player.IsCompanion ||
                player.TransformationID != 0) return null;
            ModernPlayerBody? body = registry.Bodies.FirstOrDefault(
                b => b.LegacyBody == player.Body);
            if (body is null) return null;
            State state = _actors.GetValue(player, _ => new());
            var identity = (
                player.Body, player.Hair, player.Armor, player.HeadGear,
                player.RightWeapon, player.LeftWeapon, player.Garment,
                player.ColorArmor, player.ColorHelmet, player.ColorShield);
            if (state.Snapshot is not null && state.Catalog == registry.CatalogRevision &&
                state.Identity == identity) return state.Snapshot;
            state.Identity = identity;
            state.Catalog = registry.CatalogRevision;
            var items = new List<ModernAppearanceItem>();
            void Add(byte slot, uint id, ushort color = 0)
            {
                // A zero id means an empty slot and is skipped, and the item uid reuses the item
                // id.
                if (id != 0) items.Add(new(slot, id, id, color));
            }
            // Slot 3 is never empty, because an armor of 0 becomes 132003.
            Add(3, player.Armor == 0 ? 132003u : player.Armor, player.ColorArmor);
            Add(1, player.HeadGear, player.ColorHelmet);
            Add(4, player.RightWeapon);
            Add(5, player.LeftWeapon, player.ColorShield);
            Add(9, player.Garment);
            // When the body cannot present the catalogued armor or garment,
            // fall back to the default armor.
            ModernAppearanceSnapshot Publish() => new(_epoch, player.UID, 1,
                unchecked(++state.Revision), registry.CatalogRevision, player.Body,
                player.Hair, 0, body.AssetId, body.Revision, body.Profile, items);
            // Each Publish call takes a new revision, so a fallback uses two: from 4, the first
            // candidate gets 5 and the fallback 6.
            var candidate = Publish();
            if (!registry.ResolveForPresentation(candidate).Ready)
            {
                items.RemoveAll(item => item.Slot is 3 or 9);
                Add(3, 132003u);
                candidate = Publish();
            }
            // The fallback is cached even if the registry still reports it not ready.
            return state.Snapshot = candidate;
        }
    }
}
