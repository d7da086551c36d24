// Stand-in for the game server's combat, item and journal packets: each builder writes the layout
// the client's reader for it expects (WorldScene's HandleAttack, HandleMagicInfo, HandleFloorItem,
// HandleMonsterLocateResponse, HandleRecipeCatalogResponse, HandleItemLock, HandleMaterialLog,
// HandleCivilianAction and the journal handlers, MsgSpawnPlayer, MsgQuests and MsgAchievements).
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

public static partial class ServerPackets
{
    /// <summary>A hit, death or other MsgAttack; the damage goes in the response field the client reads first.</summary>
    public static byte[] Attack(uint attacker, uint target, ushort x, ushort y, MsgAttack.AttackType type, uint damage)
    {
        var w = new PacketWriter(MsgAttack.PacketId);
        w.Write(Environment.TickCount);
        w.Write(attacker);
        w.Write(target);
        w.Write(x);
        w.Write(y);
        w.Write((uint)type);
        w.Write(0u);                    // spell id and level
        w.Write(damage);
        w.Write(0u);                    // effect
        w.Write(0u);
        return w.Finalize();
    }

    /// <summary>A skill the character knows (MsgMagicInfo.Parse layout).</summary>
    public static byte[] MagicInfo(ushort spellId, ushort level, MsgMagicInfo.SpellAction action)
    {
        var w = new PacketWriter(MsgMagicInfo.PacketId);
        w.Write(0u);                    // experience
        w.Write(spellId);
        w.Write(level);
        w.Write((ushort)action);
        return w.Finalize();
    }

    /// <summary>A monster or companion in MsgSpawnPlayer's layout: mesh, place, level, civilian flag, name.</summary>
    public static byte[] SpawnEntity(uint uid, uint mesh, ushort x, ushort y, ushort level, string name, bool civilian)
    {
        var w = new PacketWriter(MsgSpawnPlayer.PacketId);
        w.Write(mesh);
        w.Write(uid);
        w.Seek(64);
        w.Write(x);
        w.Write(y);
        w.Seek(75);
        w.Write(level);
        w.Seek(118);
        w.Write((byte)(civilian ? 1 : 0));
        w.Seek(155);
        w.Write(new[] { name, "" });
        return w.Finalize();
    }

    /// <summary>An item lying on the floor, or its removal (MsgFloorItem.Parse base layout).</summary>
    public static byte[] FloorItem(uint uid, uint itemId, ushort x, ushort y, RenraDex.Core.Models.Entities.FloorItemDropType type)
    {
        var w = new PacketWriter(MsgFloorItem.PacketId);
        w.Write(uid);
        w.Write(itemId);
        w.Write(x);
        w.Write(y);
        w.Write((ushort)0);             // color
        w.Write((byte)type);
        return w.Finalize();
    }

    /// <summary>A locate answer (MsgMonsterLocate.Parse layout): the outcome, the way (0 north, 1 south, 2 east, 3 west) and the message.</summary>
    public static byte[] MonsterLocate(MonsterLocateStatus status, byte direction, string message)
    {
        var w = new PacketWriter(MsgMonsterLocate.ResponsePacketId);
        w.Write((byte)status);
        w.Write(direction);
        w.Write(message, 192);
        return w.Finalize();
    }

    /// <summary>A page of the recipe book (MsgRecipeCatalog.ParseResponse layout) and the tab's total.</summary>
    public static byte[] RecipeCatalog(MsgRecipeCatalog.Category category, ushort page, int total, IEnumerable<MsgRecipeCatalog.Recipe> recipes)
    {
        var w = new PacketWriter(GamePackets.RecipeCatalogResponse);
        w.Write((byte)category);
        w.Write(page);
        w.Write((ushort)total);
        var list = recipes.ToList();
        w.Write((byte)list.Count);
        foreach (var recipe in list)
        {
            w.Write(recipe.Id);
            w.Write((byte)recipe.Category);
            w.Write(recipe.ResultItemId);
            w.Write(recipe.ResultItemPlus);
            w.Write((byte)recipe.Ingredients.Count);
            foreach (var ingredient in recipe.Ingredients)
            {
                w.Write(ingredient.ItemId);
                w.Write(ingredient.Quantity);
            }
            w.WriteStringWithLength(recipe.Name);
            w.WriteStringWithLength(recipe.Description);
        }
        return w.Finalize();
    }

    /// <summary>A lock answer (MsgItemLock.Parse layout): mode 1 locked, 2 unlocking until the date in param.</summary>
    public static byte[] ItemLock(uint uid, MsgItemLock.TypeLock type, byte mode, uint param)
    {
        var w = new PacketWriter(GamePackets.ItemLock);
        w.Write(uid);
        w.Write((byte)type);
        w.Write(mode);
        w.Write((ushort)0);
        w.Write(param);
        return w.Finalize();
    }

    /// <summary>The material log (WorldScene.HandleMaterialLog layout): the family, what was obtained now and the family's items.</summary>
    public static byte[] MaterialLog(MaterialFamily family, IReadOnlyCollection<uint> owned, IEnumerable<(uint Item, bool IsNew)> obtained, bool justCompleted)
    {
        var w = new PacketWriter(GamePackets.MaterialLog);
        w.Write(family.Id);
        w.WriteStringWithLength(family.Name);
        int collected = family.Items.Count(owned.Contains);
        w.Write((byte)collected);
        w.Write((byte)family.Items.Count);
        w.Write((byte)(collected == family.Items.Count ? 1 : 0));
        w.Write((byte)(justCompleted ? 1 : 0));
        var now = obtained.ToList();
        w.Write((byte)now.Count);
        foreach (var (item, isNew) in now)
        {
            w.Write(item);
            w.Write((byte)(isNew ? 1 : 0));
        }
        w.Write((byte)family.Items.Count);
        foreach (var item in family.Items)
        {
            w.Write(item);
            w.Write((byte)(owned.Contains(item) ? 1 : 0));
        }
        return w.Finalize();
    }

    /// <summary>A companion's state (MsgCivilianAction StateSync, companion layout: flag 0x80 and the behaviour block).</summary>
    public static byte[] CompanionState(uint uid, uint master, byte flags, byte affinity)
    {
        var w = new PacketWriter(MsgCivilianAction.PacketId);
        w.Write(uid);
        w.Write((byte)CivilianAction.StateSync);
        w.Write(master);
        w.Write(0u);                    // hire cost
        w.Write(affinity);
        w.Write((ushort)(1 << 8 | 1));  // role Companion, mood Happy
        w.Write((byte)(flags | 0x80));
        w.ZeroFill(6);                  // behaviour state, active skill, four cooldowns
        return w.Finalize();
    }

    /// <summary>The quest journal (MsgQuests.ParseResponse layout).</summary>
    public static byte[] Quests(StubCharacter c, uint mapId, IEnumerable<(JournalGoal Goal, MsgQuests.Section Section, uint Progress)> rows)
    {
        var w = new PacketWriter(GamePackets.QuestsResponse);
        w.Write(c.Level);
        w.Write(c.Class);
        var list = rows.ToList();
        foreach (var section in new[] { MsgQuests.Section.Active, MsgQuests.Section.Available })
        {
            var part = list.Where(r => r.Section == section).ToList();
            w.Write((ushort)part.Count);
            foreach (var (goal, _, progress) in part)
            {
                w.Write(goal.Id);
                w.Write((byte)section);
                w.Write(goal.LevelMin);
                w.Write((ushort)0);     // no upper level
                w.Write(Math.Min(progress, goal.Target));
                w.Write(goal.Target);
                w.Write(goal.Gold);
                w.Write(goal.Experience);
                w.Write((ushort)mapId);
                w.Write(goal.X);
                w.Write(goal.Y);
                foreach (var text in new[] { goal.Name, goal.Npc, $"Map {mapId}", goal.Npc, $"Map {mapId}" })
                    w.WriteStringWithLength(text);
            }
        }
        var done = list.Where(r => r.Section == MsgQuests.Section.Completed).ToList();
        w.Write((ushort)done.Count);
        foreach (var (goal, _, _) in done)
        {
            w.Write(goal.Id);
            w.WriteStringWithLength(goal.Name);
        }
        return w.Finalize();
    }

    /// <summary>The achievement list (MsgAchievements.ParseResponse layout).</summary>
    public static byte[] Achievements(StubCharacter c, IEnumerable<(JournalGoal Goal, uint Progress)> rows)
    {
        var w = new PacketWriter(GamePackets.AchievementsResponse);
        w.Write(c.Money);
        w.Write(0u);                    // conquer points
        var list = rows.ToList();
        w.Write((byte)list.Count);
        foreach (var (goal, progress) in list)
        {
            w.Write(goal.Id);
            w.Write(goal.Category);
            w.Write((ulong)Math.Min(progress, goal.Target));
            w.Write((ulong)goal.Target);
            w.Write((byte)((progress >= goal.Target ? 1 : 0) | (c.ClaimedAchievements.Contains(goal.Id) ? 2 : 0)));
            w.Write(goal.Gold);
            w.Write(0u);                // conquer points
            w.WriteStringWithLength(goal.Name);
            w.WriteStringWithLength(goal.Description);
        }
        return w.Finalize();
    }

    /// <summary>The daily chest (WorldScene.HandleDailyRewardsOffer layout); pending day 0 when nothing is to claim.</summary>
    public static byte[] DailyOffer(StubCharacter c, byte multiplier, byte pendingDay, IReadOnlyList<DailyReward> days)
    {
        var w = new PacketWriter(GamePackets.DailyRewardsOffer);
        w.Write(c.Streak);
        w.Write(c.MaxStreak);
        w.Write(multiplier);
        w.Write(pendingDay);
        w.Write((byte)days.Count);
        foreach (var day in days)
        {
            w.Write(day.Gold);
            w.Write(day.Experience);
            w.Write(0u);                // conquer points
        }
        return w.Finalize();
    }

    /// <summary>The streak leaderboard (WorldScene.HandleStreakLeaderboardResponse layout).</summary>
    public static byte[] StreakLeaderboard(uint ownRank, uint ownStreak, IEnumerable<StubCharacter> ranked)
    {
        var w = new PacketWriter(GamePackets.StreakLeaderboardResponse);
        w.Write(ownRank);
        w.Write(ownStreak);
        var list = ranked.ToList();
        w.Write((byte)list.Count);
        for (int i = 0; i < list.Count; i++)
        {
            w.Write((uint)(i + 1));
            w.Write(list[i].Streak);
            w.WriteStringWithLength(list[i].Name);
        }
        return w.Finalize();
    }

    /// <summary>The offline-rewards offer (WorldScene.HandleOfflineRewardsOffer layout).</summary>
    public static byte[] OfflineOffer(uint gold, ulong experience, uint seconds)
    {
        var w = new PacketWriter(GamePackets.OfflineRewardsOffer);
        w.Write(gold);
        w.Write(experience);
        w.Write(seconds);
        return w.Finalize();
    }
}
