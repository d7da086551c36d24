/*
 * Describes a hotkey slot's target, a learned skill or an item with unique ID, item ID and color,
 * built through two factory methods.
 */
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
namespace RenraDex.Game.UI
{
    /// <summary>
    /// Represents the content of a hotkey slot — either a skill or an item.
    /// </summary>
    public class HotkeySlotContent
    {
        public LearnedSpell Skill { get; private init; }
        public uint ItemUID { get; private init; }
        public uint ItemID { get; private init; }
        public ItemColor ItemColor { get; private init; }
        public bool IsSkill => Skill is not null;
        /// <summary>
        /// Needs a nonzero ItemUID, so FromItem(0, ...) or FromSkill(null) gives a slot that is
        /// neither skill nor item.
        /// </summary>
        public bool IsItem => Skill is null && ItemUID != 0;

        public static HotkeySlotContent FromSkill(LearnedSpell spell)
            => new() { Skill = spell };

        public static HotkeySlotContent FromItem(uint uid, uint itemID, ItemColor color)
            => new() { ItemUID = uid, ItemID = itemID, ItemColor = color };
    }
}
