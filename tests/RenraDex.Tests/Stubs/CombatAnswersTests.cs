/*
 * Each test enters the world through EnterAsync. It then sends raw client packets over session.Net
 * and awaits the server packets matching a predicate, parsing both sides with the game's own Msg
 * types. Setup is done by editing the store's StubCharacter directly (hit points, items, kills,
 * last-seen time) between requests. xUnit creates a class instance per test, so each test gets its
 * own StandInServers, and Dispose shuts them down afterwards. The collection attribute groups
 * these tests with others sharing StandInsCollection.Name so they do not run in parallel with
 * them.
 */
using RenraDex.Core.Companions;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Packets;
using RenraDex.Stubs.GameServer;

namespace RenraDex.Tests.Stubs;

/// <summary>The game server stand-in's combat, skill, item, companion and journal answers, read with the game's own packet code.</summary>
[Collection(StandInsCollection.Name)]
public sealed class CombatAnswersTests : IDisposable
{
    private readonly StandInServers _servers = new();

    /// <summary>
    /// Logs in with password "secret1" and hero name account + "Hero". The first SpawnPlayer with a
    /// mesh from 1 to 999 is taken as the monster; the companion's mesh 50030 falls outside that
    /// range. The hero is returned from the store so tests can change it directly.
    /// </summary>
    private async Task<(ClientSession Session, StubCharacter Hero, MsgSpawnPlayer Monster)> EnterAsync(string account)
    {
        var session = await _servers.EnterWorldAsync(account, "secret1", account + "Hero");
        // The predicate skips spawn packets outside the mesh range, such as the companion's.
        var monster = MsgSpawnPlayer.Parse(await session.WaitFor(GamePackets.SpawnPlayer, p => MsgSpawnPlayer.Parse(p).Mesh is > 0 and < 1000));
        return (session, _servers.Store.Find(account)!.Character!, monster);
    }

    /// <summary>
    /// Matches only updates with exactly one entry, for the given uid and of type Hitpoints.
    /// Multi-entry updates such as attribute totals are skipped.
    /// </summary>
    private static bool IsHitPoints(byte[] packet, uint uid) =>
        MsgUpdate.Parse(packet) is { Count: 1 } update && update.UID == uid && update.Updates[0].Type == MsgUpdate.DataType.Hitpoints;

    [Fact]
    public async Task HitsAreAnsweredWithDamageAndHitPointsUntilTheKillAndAPlayerDiesAndRevives()
    {
        var (session, hero, monster) = await EnterAsync("fighter");
        session.Net.SendRaw(MsgAttack.CreatePhysicalAttack(hero.Uid, monster.UID, hero.X, hero.Y));
        // The first attack is sent from the spawn point, which is out of reach.
        Assert.Equal("Too far away.", await session.Notice());

        // Jumping to the tile just east of the monster puts later attacks in reach.
        ushort x = (ushort)(monster.X + 1), y = monster.Y;
        session.Net.SendRaw(MsgAction.CreateJump(hero.Uid, x, y, 0).ToBytes());
        // With 1 hit point the hero dies in this exchange. The kill packet then names the monster
        // as UID and the hero as OpponentUID.
        hero.HitPoints = 1;
        session.Net.SendRaw(MsgAttack.CreatePhysicalAttack(hero.Uid, monster.UID, x, y));
        var death = MsgAttack.Parse(await session.WaitFor(GamePackets.Attack, p => MsgAttack.Parse(p).AtkType == MsgAttack.AttackType.Kill));
        Assert.Equal((monster.UID, hero.Uid), (death.UID, death.OpponentUID));
        // The revive is sent at the jump tile, so the attacks after it still use x and y.
        session.Net.SendRaw(MsgAction.CreateRevive(hero.Uid, x, y, 0));
        var revive = MsgAction.Parse(await session.WaitFor(GamePackets.Action, p => MsgAction.Parse(p).Action == MsgAction.ActionType.Revive));
        Assert.Equal(hero.Uid, revive.Identity);

        // Strength 10 hits for 2 x 10 less the boar's defense of 5; its 60 hit points last four hits,
        // the one before the death and three after.
        for (int i = 0; i < 3; i++)
            session.Net.SendRaw(MsgAttack.CreatePhysicalAttack(hero.Uid, monster.UID, x, y));
        // Each hit deals 2 × 10 − 5 = 15, so the boar's 60 hit points go 45, 30, 15, 0.
        var hitPoints = new List<ulong>();
        for (int i = 0; i < 4; i++)
        {
            Assert.Equal(15u, MsgAttack.Parse(await session.WaitFor(GamePackets.Attack,
                p => MsgAttack.Parse(p) is { AtkType: MsgAttack.AttackType.Physical } a && a.UID == hero.Uid)).ResponseDamage);
            hitPoints.Add(MsgUpdate.Parse(await session.WaitFor(GamePackets.Update, p => IsHitPoints(p, monster.UID))).Updates[0].Value);
        }
        Assert.Equal(new ulong[] { 45, 30, 15, 0 }, hitPoints);
        var kill = MsgAttack.Parse(await session.WaitFor(GamePackets.Attack, p => MsgAttack.Parse(p).AtkType == MsgAttack.AttackType.Kill));
        Assert.Equal((hero.Uid, monster.UID), (kill.UID, kill.OpponentUID));
        var loot = MsgFloorItem.Parse(await session.WaitFor(GamePackets.FloorItem));
        // The kill leaves item 4009010 on the floor, announced with DropType Add.
        Assert.Equal((4009010u, FloorItemDropType.Add), (loot.ItemID, loot.DropType));
    }

    [Fact]
    public async Task TheClassSkillsComeAtLoginAndACastIsAnsweredOnTheMonsterThePostOrTheGround()
    {
        var (session, hero, monster) = await EnterAsync("caster");
        // Confirming spells makes the server send the class skill 7001 as a Learn.
        session.Net.SendRaw(MsgAction.CreateConfirmSpells(hero.Uid).ToBytes());
        var skill = MsgMagicInfo.Parse(await session.WaitFor(GamePackets.MsgMagicInfo));
        Assert.Equal(((ushort)7001, MsgMagicInfo.SpellAction.Learn), (skill.SpellId, skill.Action));

        session.Net.SendRaw(MsgAttack.CreateMagicAttack(hero.Uid, monster.UID, monster.X, monster.Y, 7001, 0));
        var cast = MsgSpellAnimation.Parse(await session.WaitFor(GamePackets.SpellUse));
        // Skill 7001 on the boar is answered with 45 damage on the first target.
        Assert.Equal((hero.Uid, (ushort)7001, monster.UID, 45u), (cast.CasterUID, cast.SpellID, cast.Targets[0].UID, cast.Targets[0].Damage));

        // Cast at the post's tile with no target: the post takes the hit and shows what is left.
        session.Net.SendRaw(MsgAttack.CreateMagicAttack(hero.Uid, 0, 438, 382, 7001, 0));
        var post = MsgSobNpcInfo.Parse(await session.WaitFor((GamePackets)MsgSobNpcInfo.PacketId, p => MsgSobNpcInfo.Parse(p).HitPoints < 10000));
        // The post starts at 10000 and shows 50 less after the hit.
        Assert.Equal(10000 - 50, post.HitPoints);

        // Nothing stands on (430,360). The server sends a notice and still answers with a SpellUse
        // that has zero targets.
        session.Net.SendRaw(MsgAttack.CreateMagicAttack(hero.Uid, 0, 430, 360, 7001, 0));
        Assert.Equal("Nothing to hit there.", await session.Notice());
        await session.WaitFor(GamePackets.SpellUse, p => MsgSpellAnimation.Parse(p).TargetCount == 0);
    }

    [Fact]
    public async Task APotionHealsAndADroppedItemLiesOnTheFloorUntilPickedUpIntoTheMaterialLog()
    {
        var (session, hero, _) = await EnterAsync("picker");
        var potion = new StubItem { Uid = 59_000_001, ItemId = 1000000 };
        // The potion is added inside Store.Update, so the change goes through the store rather
        // than straight onto the list.
        _servers.Store.Update(() => hero.Items.Add(potion));
        hero.HitPoints = 10;
        session.Net.SendRaw(MsgItemUsage.CreateUse(potion.Uid));
        // The use is confirmed by an ItemUsage packet with action SellItem carrying the potion's
        // uid. Hit points then go from 10 to 80.
        Assert.Equal(potion.Uid, MsgItemUsage.Parse(await session.WaitFor(GamePackets.ItemUsage, p => MsgItemUsage.Parse(p).Action == MsgItemUsage.UsageType.SellItem)).ItemUID);
        Assert.Equal(80ul, MsgUpdate.Parse(await session.WaitFor(GamePackets.Update, p => IsHitPoints(p, hero.Uid))).Updates[0].Value);

        // Item 4009000, named "Wood Logs" in the server's messages, is part of the starting bag.
        var wood = hero.Items.First(i => i.ItemId == 4009000);
        session.Net.SendRaw(MsgItemUsage.CreateDrop(wood.Uid, (ushort)(hero.X + 1), hero.Y));
        var onFloor = MsgFloorItem.Parse(await session.WaitFor(GamePackets.FloorItem));
        Assert.Equal((4009000u, (ushort)(hero.X + 1)), (onFloor.ItemID, onFloor.X));
        // The dropped wood leaves hero.Items and lies on the floor one tile east of the hero.
        Assert.DoesNotContain(wood, hero.Items);

        session.Net.SendRaw(MsgFloorItem.CreatePickupPacket(onFloor.UID));
        // Picking it up removes it from the floor, returns it as an Item packet and writes a
        // MaterialLog entry.
        Assert.Equal(FloorItemDropType.Remove, MsgFloorItem.Parse(await session.WaitFor(GamePackets.FloorItem)).DropType);
        Assert.Equal(4009000u, MsgItem.Parse(await session.WaitFor(GamePackets.Item, p => MsgItem.Parse(p).ItemID == 4009000)).ItemID);
        using var log = new PacketReader(await session.WaitFor(GamePackets.MaterialLog));
        // The log entry starts with a uint 1, then a length-prefixed string that is skipped here,
        // then two bytes that must be 1 and 4.
        Assert.Equal(1u, log.ReadUInt32());
        log.ReadStringWithLength();
        Assert.Equal(((byte)1, (byte)4), (log.ReadUInt8(), log.ReadUInt8()));

        // A second pickup of the same floor UID finds nothing and is answered with a notice.
        session.Net.SendRaw(MsgFloorItem.CreatePickupPacket(onFloor.UID));
        Assert.Equal("The item is gone.", await session.Notice());
    }

    [Fact]
    public async Task LocksCraftingAndAttributePointsAreConfirmed()
    {
        var (session, hero, _) = await EnterAsync("crafter");
        var (wood, water) = (hero.Items.First(i => i.ItemId == 4009000), hero.Items.First(i => i.ItemId == 4009001));
        session.Net.SendRaw(MsgItemLock.Build(wood.Uid, MsgItemLock.TypeLock.RequestLock));
        var locked = MsgItemLock.Parse(await session.WaitFor(GamePackets.ItemLock));
        // A lock request is answered with LockNow and mode 1, after which dropping the wood is
        // refused.
        Assert.Equal((wood.Uid, MsgItemLock.TypeLock.LockNow, (byte)1), (locked.UID, locked.Typ, locked.LockedMode));
        session.Net.SendRaw(MsgItemUsage.CreateDrop(wood.Uid, hero.X, hero.Y));
        Assert.Equal("The item is locked.", await session.Notice());
        session.Net.SendRaw(MsgItemLock.Build(wood.Uid, MsgItemLock.TypeLock.RequestUnlock));
        var unlocking = MsgItemLock.Parse(await session.WaitFor(GamePackets.ItemLock));
        // Unlocking is answered with UnlockDate and mode 2, not with an immediate unlock.
        Assert.Equal((MsgItemLock.TypeLock.UnlockDate, (byte)2), (unlocking.Typ, unlocking.LockedMode));

        // Wood alone matches no recipe. Wood with water (4009001) makes item 1000000 and consumes
        // both.
        session.Net.SendRaw(new MsgCraft(0, [wood.Uid]).ToBytes());
        Assert.Equal("Nothing can be crafted from these.", await session.Notice());
        session.Net.SendRaw(new MsgCraft(0, [wood.Uid, water.Uid]).ToBytes());
        Assert.Equal(1000000u, MsgItem.Parse(await session.WaitFor(GamePackets.Item, p => MsgItem.Parse(p).ItemID == 1000000)).ItemID);
        Assert.DoesNotContain(hero.Items, i => i.ItemId is 4009000 or 4009001);

        // Allotting one point to strength is echoed with Strength 1. Then a five-entry Update
        // arrives whose first value is 10 + 1 = 11 and whose fifth is 4.
        session.Net.SendRaw(MsgAllot.Create(1, 0, 0, 0));
        Assert.Equal((byte)1, MsgAllot.Parse(new PacketReader(await session.WaitFor(GamePackets.MsgAllot))).Strength);
        var totals = MsgUpdate.Parse(await session.WaitFor(GamePackets.Update, p => MsgUpdate.Parse(p).Count == 5)).Updates;
        Assert.Equal((11ul, 4ul), (totals[0].Value, totals[4].Value));
    }

    [Fact]
    public async Task TheLocatorFindsTheMonsterOnTheMapAndSaysSoForAnUnknownName()
    {
        var (session, _, monster) = await EnterAsync("hunter");
        // The lower-case query still finds "Wild Boar", and the reply gives its coordinates and
        // the steps to it from the hero.
        session.Net.SendRaw(MsgMonsterLocate.CreateQuery("wild boar"));
        var found = MsgMonsterLocate.Parse(await session.WaitFor(GamePackets.MonsterLocateResponse));
        Assert.Equal((MonsterLocateStatus.Found, $"Wild Boar is at {monster.X},{monster.Y}, 6 steps southwest."),
            (found.Status, found.Message));
        session.Net.SendRaw(MsgMonsterLocate.CreateQuery("Dragon"));
        // A name that is not a monster returns NotAMonster.
        Assert.Equal(MonsterLocateStatus.NotAMonster, MsgMonsterLocate.Parse(await session.WaitFor(GamePackets.MonsterLocateResponse)).Status);
    }

    [Fact]
    public async Task TheItemLocateFindsTheMonsterThatDropsItAndSaysSoWhenNoneDoes()
    {
        var (session, _, monster) = await EnterAsync("tracker");
        // 4009010 is the boar's loot from the kill test, so the item query points to the boar.
        session.Net.SendRaw(MsgMonsterLocate.CreateItemQuery(4009010));
        var found = MsgMonsterLocate.Parse(await session.WaitFor(GamePackets.MonsterLocateResponse));
        Assert.Equal((MonsterLocateStatus.Found, $"Wild Boar is at {monster.X},{monster.Y}, 6 steps southwest."), (found.Status, found.Message));
        session.Net.SendRaw(MsgMonsterLocate.CreateItemQuery(4009000));
        var none = MsgMonsterLocate.Parse(await session.WaitFor(GamePackets.MonsterLocateResponse));
        // No monster drops 4009000, and the reply names it "Wood Logs".
        Assert.Equal((MonsterLocateStatus.NotAMonster, "No monster drops Wood Logs."), (none.Status, none.Message));
    }

    [Fact]
    public async Task TheRecipeBookListsTheWorldsRecipesByTabAndCraftsFromOne()
    {
        var (session, hero, _) = await EnterAsync("reader");
        session.Net.SendRaw(MsgRecipeCatalog.BuildQuery(MsgRecipeCatalog.Category.Cure, 0));
        var cure = MsgRecipeCatalog.ParseResponse(await session.WaitFor(GamePackets.RecipeCatalogResponse));
        var recipe = cure.Recipes.Single();
        // The Cure tab lists one recipe, Healing Potion (1000000), made from 4009000 and 4009001.
        // The Meteor tab answers with zero recipes.
        Assert.Equal((1, 1000000u, "Healing Potion"), (cure.TotalAvailable, recipe.ResultItemId, recipe.Name));
        Assert.Equal([4009000u, 4009001u], recipe.Ingredients.Select(i => i.ItemId));
        session.Net.SendRaw(MsgRecipeCatalog.BuildQuery(MsgRecipeCatalog.Category.Meteor, 0));
        var meteor = MsgRecipeCatalog.ParseResponse(await session.WaitFor(GamePackets.RecipeCatalogResponse));
        Assert.Equal((MsgRecipeCatalog.Category.Meteor, 0, 0), (meteor.Category, (int)meteor.TotalAvailable, meteor.Recipes.Count));

        session.Net.SendRaw(MsgCrafting.Create(CraftingAction.Craft, recipe.Id, recipe.ResultItemId, 0, hero.Uid, 0));
        Assert.Equal(1000000u, MsgItem.Parse(await session.WaitFor(GamePackets.Item, p => MsgItem.Parse(p).ItemID == 1000000)).ItemID);
        Assert.DoesNotContain(hero.Items, i => i.ItemId is 4009000 or 4009001);
        // The first craft consumed the ingredients, so the same request is refused with a chat
        // message.
        session.Net.SendRaw(MsgCrafting.Create(CraftingAction.Craft, recipe.Id, recipe.ResultItemId, 0, hero.Uid, 0));
        await session.WaitFor(GamePackets.Message, p => MsgMessage.Parse(p).Message == "The ingredients are not all in the bag.");
    }

    [Fact]
    public async Task TheCompanionSpawnsWithItsMasterAndAnswersItsMenuAndStatusWindow()
    {
        var (session, hero, _) = await EnterAsync("owner");
        var companion = MsgSpawnPlayer.Parse(await session.WaitFor(GamePackets.SpawnPlayer, p => MsgSpawnPlayer.Parse(p).IsCivilian));
        // The companion is the civilian spawn named "Ying" with mesh 50030. Its first
        // CivilianAction names the hero as master and reports it following.
        Assert.Equal(("Ying", 50030u), (companion.Name, companion.Mesh));
        var state = MsgCivilianAction.Parse(await session.WaitFor(GamePackets.CivilianAction));
        Assert.Equal((hero.Uid, true), (state.MasterUID, state.IsFollowing));

        session.Net.SendRaw(MsgCivilianAction.CreateToggleFollow(companion.UID));
        // Toggling follow on a following companion turns IsFollowing off.
        Assert.False(MsgCivilianAction.Parse(await session.WaitFor(GamePackets.CivilianAction)).IsFollowing);
        session.Net.SendRaw(CompanionStatusProtocol.CreateQuery(companion.UID));
        var status = MsgCivilianAction.Parse(await session.WaitFor(GamePackets.CivilianAction)).CompanionStatus!;
        // The status query is answered with a CivilianAction that carries a CompanionStatus:
        // owner, name and 0 active commands.
        Assert.Equal((hero.Uid, "Ying", (byte)0), (status.OwnerUID, status.Name, status.ActiveCommands));
    }

    [Fact]
    public async Task TheJournalAnswersQuestsAchievementsTheDailyChestItsLeaderboardAndOfflineRewards()
    {
        var (session, hero, _) = await EnterAsync("diarist");
        session.Net.SendRaw(MsgQuests.BuildQuery());
        var quests = MsgQuests.ParseResponse(await session.WaitFor(GamePackets.QuestsResponse));
        // A fresh hero has quest 1 active, one quest available and none completed.
        Assert.Equal((1u, 1, 0), (quests.Active.Single().Id, quests.Available.Count, quests.Completed.Count));

        // One kill makes achievement 1 claimable. Claiming 2 gets a notice and still sends an
        // AchievementsResponse, which is awaited before the next claim.
        hero.Kills = 1;
        session.Net.SendRaw(MsgAchievements.BuildClaim(2));
        Assert.Equal("Nothing to claim there.", await session.Notice());
        await session.WaitFor(GamePackets.AchievementsResponse);
        session.Net.SendRaw(MsgAchievements.BuildClaim(1));
        var claimed = MsgAchievements.ParseResponse(await session.WaitFor(GamePackets.AchievementsResponse));
        // Gold rises from 1000 to 1100 with the achievement reward.
        Assert.Equal((true, 1100u), (claimed.Rows[0].IsClaimed, claimed.OwnGold));

        session.Net.SendRaw(MsgDailyRewards.BuildQuery());
        Assert.Equal(1, MsgDailyRewards.ParseOffer(await session.WaitFor(GamePackets.DailyRewardsOffer)).PendingClaimDay);
        session.Net.SendRaw(MsgDailyRewards.BuildClaim());
        var opened = MsgDailyRewards.ParseOffer(await session.WaitFor(GamePackets.DailyRewardsOffer));
        // Claiming day 1 of the chest sets the streak to 1 and leaves no pending day. The
        // leaderboard then ranks the hero first.
        Assert.Equal((1u, (byte)0), (opened.CurrentStreak, opened.PendingClaimDay));
        session.Net.SendRaw(MsgStreakLeaderboard.BuildQuery());
        var board = MsgStreakLeaderboard.ParseResponse(await session.WaitFor(GamePackets.StreakLeaderboardResponse));
        Assert.Equal((1u, hero.Name), (board.OwnRank, board.Entries[0].Name));

        // Last seen ten minutes ago; the SetLocation action makes the server offer 20 gold and 50
        // experience for that time.
        hero.LastSeen = DateTimeOffset.UtcNow.AddMinutes(-10).ToUnixTimeSeconds();
        session.Net.SendRaw(MsgAction.CreateSetLocation(hero.Uid, 0, 0, 0).ToBytes());
        var offer = MsgOfflineRewards.ParseOffer(await session.WaitFor(GamePackets.OfflineRewardsOffer));
        Assert.Equal((20u, 50ul), (offer.Gold, offer.Exp));
        session.Net.SendRaw(MsgOfflineRewards.BuildClaim());
        // Gold is 1000 + 100 (achievement) + 100 (chest) + 20 (offline) = 1220. The filter's value
        // > 1200 skips earlier two-entry updates from before the offline claim.
        Assert.Equal(1000u + 100 + 100 + 20, (uint)MsgUpdate.Parse(await session.WaitFor(GamePackets.Update,
            p => MsgUpdate.Parse(p).Count == 2 && MsgUpdate.Parse(p).Updates[0].Value > 1200)).Updates[0].Value);
    }

    /// <summary>
    /// Runs after each test and shuts down that instance's servers.
    /// </summary>
    public void Dispose() => _servers.Dispose();
}
