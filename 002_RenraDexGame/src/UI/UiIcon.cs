/*
 * Names the UI icons by glyph, and lets panels use alias names that resolve to the same values.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Network;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.UI
{
    public enum UiIcon
    {
        /// <summary>
        /// Values are implicit, from Craft, 0, through Chat, 17. Because an alias such as Gold
        /// equals Silver, 3, ToString on a shared value may return any name that carries it.
        /// </summary>
        Craft,
        Lock,
        Unlock,
        Silver,
        Cps,
        Cooking,
        Compose,
        Storage,
        Trade,
        Quests,
        Rewards,
        Search,
        Settings,
        Character,
        Appearance,
        Skills,
        Report,
        Chat,
        // Names some panels use for the same glyphs; the table keeps its 18 icons.
        Locked = Lock, LockClosed = Lock, LockOpen = Unlock, CraftBuild = Craft, Quest = Quests,
        Gold = Silver, GoldCoin = Silver, Campfire = Cooking, Chest = Storage, Inventory = Storage,
        Success = Rewards, Experience = Rewards, ArrowRight = Quests, Buff = Skills
    }
}
