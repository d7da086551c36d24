using System.Reflection;
using System.Runtime.CompilerServices;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Scenes;
using RenraDex.Stubs.GameServer;

namespace RenraDex.Tests.Stubs;

/// <summary>The game server stand-in's NPC, window, shop, booth, trade and inspect answers, read with the game's own packet code.</summary>
[Collection(StandInsCollection.Name)]
public sealed class NpcAnswersTests : IDisposable
{
    /// <summary>
    /// A new server set per test instance, so accounts and money never carry over between tests.
    /// </summary>
    private readonly StandInServers _servers = new();

    private async Task<(ClientSession Session, StubCharacter Hero)> EnterAsync(string account)
    {
        // Characters are named account plus "Hero"; the booth test expects "sellerHero" for the
        // same reason.
        var session = await _servers.EnterWorldAsync(account, "secret1", account + "Hero");
        // The store's character is what tests read for UIDs, item lists and balances.
        var hero = _servers.Store.Find(account)!.Character!;
        // The starting kit's items come first; later item packets are the answers.
        foreach (var _ in hero.Items)
            await session.WaitFor(GamePackets.Item);
        return (session, hero);
    }

    /// <summary>An NPC click or the stylist's answer, sent by the game's own WorldScene.SendNpcInteraction (2031).</summary>
    private static void Interact(ClientSession session, uint npc, byte option = 0, string input = "")
    {
        // The scene is created without running its constructor, and only _networkManager is set so
        // the packet reaches this session. Any other field the method read would hold its default.
        var scene = (WorldScene)RuntimeHelpers.GetUninitializedObject(typeof(WorldScene));
        typeof(WorldScene).GetField("_networkManager", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(scene, session.Net);
        // Arguments in order: NPC UID, a zero ushort, the option, two zero bytes and the input
        // text.
        typeof(WorldScene).GetMethod("SendNpcInteraction", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(scene, [npc, (ushort)0, option, (byte)0, (byte)0, input]);
    }

    /// <summary>A pick in the dialog or a window's request, as DialogSystem and MaterialBankerWindow send it.</summary>
    private static void Reply(ClientSession session, uint npc, byte option, string input = "") =>
        session.Net.SendRaw(new MsgNpcReply
        {
            NpcUID = npc, OptionID = option, Input = input,
            InteractType = (byte)(input.Length > 0 ? MsgNpcReply.InteractionType.StringInput : MsgNpcReply.InteractionType.NormalDialog),
        }.ToBytes());

    /// <summary>
    /// A null prefix accepts any text; otherwise the page must also start with it, e.g.
    /// "$MATBANK_ITEM$".
    /// </summary>
    private static async Task<MsgNpcDialog> Dialog(ClientSession session, DialogAction action, string? prefix = null) =>
        MsgNpcDialog.Parse(await session.WaitFor(GamePackets.NpcDialog,
            p => MsgNpcDialog.Parse(p) is var d && d.Action == action && (prefix == null || d.Text.StartsWith(prefix))));

    /// <summary>
    /// Both mode and item id must match, so kit or bought items of other ids are passed over.
    /// </summary>
    private static async Task<MsgItem> Item(ClientSession session, MsgItem.ItemMode mode, uint itemId) =>
        MsgItem.Parse(await session.WaitFor(GamePackets.Item, p => MsgItem.Parse(p) is var i && i.Mode == mode && i.ItemID == itemId));

    /// <summary>Waits for an attribute update to that value (a timeout when none comes).</summary>
    private static Task UpdatedTo(ClientSession session, MsgUpdate.DataType type, ulong value) =>
        session.WaitFor(GamePackets.Update, p => MsgUpdate.Parse(p).Updates.Any(u => u.Type == type && u.Value == value));

    [Fact]
    public async Task AClickShowsTheFirstPageAnOptionLeadsOnTheTypedReplyComesBackAndANoticeIsAMessageBox()
    {
        var (session, _) = await EnterAsync("talker");
        // A click with option 0 and no input opens the NPC's first page.
        Interact(session, 500002);
        Assert.Equal("Welcome, traveller. What would you know?", (await Dialog(session, DialogAction.Text)).Text);
        Assert.Equal("Ask my name", (await Dialog(session, DialogAction.Option, "Ask")).Text);
        // Finish closes the page's sequence of Text and Option packets.
        await Dialog(session, DialogAction.Finish);

        // Option 1 gives an Input box limited to 16 characters. The reply echoes its OptionID with
        // "Zed", which Reply sends as StringInput.
        Reply(session, 500002, 1);
        var box = await Dialog(session, DialogAction.Input);
        Assert.Equal(16, box.InputMaxLength);
        Reply(session, 500002, box.OptionID, "Zed");
        Assert.Equal("Well met, Zed.", (await Dialog(session, DialogAction.Text, "Well")).Text);

        // A new click followed by option 2 gives a MessageBox instead of a text page.
        Interact(session, 500002);
        Reply(session, 500002, 2);
        Assert.StartsWith("The market flag", (await Dialog(session, DialogAction.MessageBox)).Text);
    }

    [Fact]
    public async Task TheWarehouseOpensThroughTheDialogAndKeepsItemsAndSilver()
    {
        var (session, hero) = await EnterAsync("keeper");
        Interact(session, 500003);
        // Option 0 on this NPC makes the server answer with OpenDialog carrying 4.
        Reply(session, 500003, 0);
        var open = MsgAction.Parse(await session.WaitFor(GamePackets.Action, p => MsgAction.Parse(p).Action == MsgAction.ActionType.OpenDialog));
        Assert.Equal(4u, open.Data);

        // The first kit item is item 4009000.
        uint logs = hero.Items[0].Uid;
        session.Net.SendRaw(MsgWarehouse.CreateDepositRequest(500003, logs));
        // A deposit first answers with a SellItem usage that takes the item out of the inventory,
        // then with the Warehouse deposit packet.
        await session.WaitFor(GamePackets.ItemUsage, p => MsgItemUsage.Parse(p) is { Action: MsgItemUsage.UsageType.SellItem } u && u.ItemUID == logs);
        var deposit = MsgWarehouse.Parse(await session.WaitFor(GamePackets.Warehouse));
        Assert.Equal((MsgWarehouse.WarehouseAction.DepositItem, logs, 4009000u), (deposit.Action, deposit.Items[0].UID, deposit.Items[0].ItemID));
        session.Net.SendRaw(MsgWarehouse.CreateShowRequest(500003));
        Assert.Equal(logs, MsgWarehouse.Parse(await session.WaitFor(GamePackets.Warehouse)).Items.Single().UID);
        session.Net.SendRaw(MsgWarehouse.CreateWithdrawRequest(500003, logs));
        Assert.Equal(logs, MsgWarehouse.Parse(await session.WaitFor(GamePackets.Warehouse)).ItemUID);
        // Withdrawing returns the item with the same UID as an AddItem.
        Assert.Equal(logs, (await Item(session, MsgItem.ItemMode.AddItem, 4009000)).UID);

        // Depositing 300 leaves 700 carried, which shows the kit started with 1000 silver.
        session.Net.SendRaw(MsgItemUsage.CreateDepositWarehouse(300));
        await UpdatedTo(session, MsgUpdate.DataType.WarehouseMoney, 300);
        Assert.Equal((700u, 300u), (hero.Money, hero.WarehouseMoney));
        // Withdrawing 500 with only 300 stored is refused with a notice.
        session.Net.SendRaw(MsgItemUsage.CreateWarehouseWithdraw(500));
        Assert.Equal("Not enough silver.", await session.Notice());
    }

    [Fact]
    public async Task TheMaterialBankListsWhatWasPutInAndGivesItBack()
    {
        var (session, hero) = await EnterAsync("banker");
        Interact(session, 500006);
        Reply(session, 500006, 0);
        // An empty bank answers with just the "$MATBANK_END$" page.
        await Dialog(session, DialogAction.Text, "$MATBANK_END$");

        // Option 11 takes an inventory item UID as its input and answers with a listing line for
        // item 4009000.
        Reply(session, 500006, 11, hero.Items[0].Uid.ToString());
        Assert.Equal("$MATBANK_ITEM$4009000|1|1|0|Wood Logs", (await Dialog(session, DialogAction.Text, "$MATBANK_ITEM$")).Text);
        Reply(session, 500006, 1);
        // After option 1 the listing shows 4009001 and the inventory is empty. Withdrawing
        // "4009000:1" then leaves only 4009001 in the bank.
        await Dialog(session, DialogAction.Text, "$MATBANK_ITEM$4009001|1|");
        Assert.Empty(hero.Items);

        // Withdrawal input is "itemId:count".
        Reply(session, 500006, 7, "4009000:1");
        await Item(session, MsgItem.ItemMode.AddItem, 4009000);
        Assert.Equal(new Dictionary<uint, int> { [4009001] = 1 }, hero.MaterialBank);
    }

    [Fact]
    public async Task ComposeAddsTheStonesPointsToTheGearByTheGamesRules()
    {
        var (session, hero) = await EnterAsync("smith");
        // All three buys are sent before any answer is read, and each answer is matched by its
        // item id.
        foreach (uint itemId in new uint[] { 410002, 730001, 730001 })
            session.Net.SendRaw(MsgItemUsage.CreateBuyItem(500001, itemId));
        uint blade = (await Item(session, MsgItem.ItemMode.AddItem, 410002)).UID;
        var stones = new[] { await Item(session, MsgItem.ItemMode.AddItem, 730001), await Item(session, MsgItem.ItemMode.AddItem, 730001) };
        // Bought stones arrive with Plus 1.
        Assert.All(stones, s => Assert.Equal(1, s.Plus));

        var results = new List<(byte, uint)>();
        foreach (var stone in stones)
        {
            session.Net.SendRaw(MsgUpdateItem.CreatePlusCompose(blade, stone.UID));
            var update = await Item(session, MsgItem.ItemMode.Update, 410002);
            results.Add((update.Plus, update.PlusProgress));
        }
        // The first stone leaves Plus 0 with progress 10. The second raises Plus to 1 and resets
        // progress to 0.
        Assert.Equal(new[] { ((byte)0, 10u), ((byte)1, 0u) }, results);
        // Composing with the already used first stone is refused with a notice.
        session.Net.SendRaw(MsgUpdateItem.CreatePlusCompose(blade, stones[0].UID));
        Assert.Equal("These two can't be composed.", await session.Notice());
    }

    [Fact]
    public async Task TheStylistsHairstyleAndTheBeauticiansFaceAreKept()
    {
        var (session, hero) = await EnterAsync("stylish");
        Interact(session, 10002);
        Reply(session, 10002, 0);
        // Option 0 opens the salon page. Option 255 with input then sets the hair: "x" gives
        // "$SALON$invalid" and "307" gives "$SALON$ok:307".
        await Dialog(session, DialogAction.Text, "$SALON$open");
        Interact(session, 10002, 255, "x");
        await Dialog(session, DialogAction.Text, "$SALON$invalid");
        Interact(session, 10002, 255, "307");
        await Dialog(session, DialogAction.Text, "$SALON$ok:307");
        await UpdatedTo(session, MsgUpdate.DataType.HairStyle, 307);

        // Face 5 yields mesh 5 × 10 000 + MaleSlim, so the face and the body share one value.
        session.Net.SendRaw(new MsgAction { ObjId = hero.Uid, DwParam = 5, Action = MsgAction.ActionType.ChangeFace }.ToBytes());
        await UpdatedTo(session, MsgUpdate.DataType.Mesh, 5ul * 10_000 + MsgRegister.Bodies.MaleSlim);
        Assert.Equal(((ushort)307, (ushort)5), (hero.Hair, hero.Face));
    }

    [Fact]
    public async Task TheShopkeeperSellsTheShippedShopsGoodsAndBuysThemBack()
    {
        var (session, hero) = await EnterAsync("shopper");
        // The spawn is checked to be a Shopkeeper before the shop lists are compared.
        var shopkeeper = MsgNpcInfo.Parse(await session.WaitFor((GamePackets)MsgNpcInfo.PacketId, p => MsgNpcInfo.Parse(p).UID == 500001));
        Assert.Equal(NpcType.Shopkeeper, (NpcType)shopkeeper.NpcType);
        // The item id lists must match in order, because Assert.Equal compares the sequences
        // element by element.
        ShopDataLoader.Load(Path.Combine(AppContext.BaseDirectory, "Content", "config", "shops.ini"));
        Assert.Equal(WorldSettings.Load(_servers.Data).Npcs.Single(n => n.Uid == 500001).Goods.Select(g => g.ItemId), ShopDataLoader.GetShop(500001)!.ItemIDs);

        session.Net.SendRaw(MsgItemUsage.CreateBuyItem(500001, 1000000));
        uint potion = (await Item(session, MsgItem.ItemMode.AddItem, 1000000)).UID;
        // The buy drops money to 980. Selling the potion back pays 10 in dwParam, giving 990.
        await UpdatedTo(session, MsgUpdate.DataType.Money, 980);
        session.Net.SendRaw(MsgItemUsage.CreateSellItem(500001, potion));
        var sold = MsgItemUsage.Parse(await session.WaitFor(GamePackets.ItemUsage, p => MsgItemUsage.Parse(p).Action == MsgItemUsage.UsageType.SellItem));
        Assert.Equal((potion, 10u, 990u), (sold.ItemUID, sold.dwParam, hero.Money));
    }

    [Fact]
    public async Task ABoothOpensShowsItsPricesToOthersAndSellsForSilver()
    {
        var (seller, vendor) = await EnterAsync("seller");
        var (buyer, _) = await EnterAsync("buyer");
        seller.Net.SendRaw(MsgAction.CreateStartVendor(vendor.Uid));
        // The booth's UID arrives in the OpenBooth answer's DwParam.
        uint booth = MsgAction.Parse(await seller.WaitFor(GamePackets.Action, p => MsgAction.Parse(p).Action == MsgAction.ActionType.OpenBooth)).DwParam;
        var spawn = MsgSobNpcInfo.Parse(await buyer.WaitFor((GamePackets)MsgSobNpcInfo.PacketId, p => MsgSobNpcInfo.Parse(p).UID == booth));
        // The buyer sees the booth as a SobNpc of type Booth named after the seller's character.
        Assert.Equal((NpcType.Booth, "sellerHero"), ((NpcType)spawn.NpcType, spawn.Name));

        uint logs = vendor.Items[0].Uid;
        // The item is listed at 30 silver, not CPs.
        seller.Net.SendRaw(MsgItemUsage.CreateAddVendingItem(logs, 30, useCPs: false));
        // The ping's answer shows the stand-in has the price before the buyer asks.
        seller.Net.SendRaw(MsgItemUsage.CreatePing());
        await seller.WaitFor(GamePackets.ItemUsage, p => MsgItemUsage.Parse(p).Action == MsgItemUsage.UsageType.Ping);
        buyer.Net.SendRaw(MsgItemUsage.CreateShowVendingList(booth));
        var offer = MsgItemView.Parse(await buyer.WaitFor((GamePackets)MsgItemView.PacketId));
        Assert.Equal((logs, booth, 30u, 4009000u), (offer.ItemUID, offer.VendorUID, offer.Cost, offer.ItemID));

        // After the buy the seller's money goes from 1000 to 1030 and the buyer's from 1000 to
        // 970. The seller gets a Trade-mode item packet for the sold item.
        buyer.Net.SendRaw(MsgItemUsage.CreateBuyVendingItem(logs, booth));
        Assert.Equal(logs, (await Item(buyer, MsgItem.ItemMode.AddItem, 4009000)).UID);
        Assert.Equal(logs, (await Item(seller, MsgItem.ItemMode.Trade, 4009000)).UID);
        await UpdatedTo(seller, MsgUpdate.DataType.Money, 1030);
        await UpdatedTo(buyer, MsgUpdate.DataType.Money, 970);
        // Buying the same UID again gets a notice because it is already sold.
        buyer.Net.SendRaw(MsgItemUsage.CreateBuyVendingItem(logs, booth));
        Assert.Equal("That item is no longer for sale.", await buyer.Notice());
    }

    [Fact]
    public async Task ATradeOpensOnBothSidesShowsTheOffersAndSwapsThemWhenBothConfirm()
    {
        var (first, alice) = await EnterAsync("alice");
        var (second, bob) = await EnterAsync("bob");
        // The first request reaches the other side carrying the asker's UID. The answering request
        // opens the window on both sides.
        first.Net.SendRaw(MsgTrade.CreateTradeRequest(bob.Uid));
        Assert.Equal(alice.Uid, MsgTrade.Parse(await second.WaitFor(GamePackets.Trade)).DwParam);
        second.Net.SendRaw(MsgTrade.CreateTradeRequest(alice.Uid));
        Assert.Equal(bob.Uid, MsgTrade.Parse(await first.WaitFor(GamePackets.Trade, p => MsgTrade.Parse(p).Action == MsgTrade.TradeID.OpenWindow)).DwParam);
        await second.WaitFor(GamePackets.Trade, p => MsgTrade.Parse(p).Action == MsgTrade.TradeID.OpenWindow);

        uint logs = alice.Items[0].Uid;
        // The partner sees the offered item as TradePartner and the 100 silver as SilverReceived.
        first.Net.SendRaw(MsgTrade.CreateAddItem(logs));
        first.Net.SendRaw(MsgTrade.CreateAddMoney(100));
        Assert.Equal(logs, (await Item(second, MsgItem.ItemMode.TradePartner, 4009000)).UID);
        Assert.Equal(100u, MsgTrade.Parse(await second.WaitFor(GamePackets.Trade, p => MsgTrade.Parse(p).Action == MsgTrade.TradeID.SilverReceived)).DwParam);

        // One confirmation only tells the partner (ConfirmPartner). The second closes the trade
        // and swaps: alice ends at 900 silver, bob at 1100.
        first.Net.SendRaw(MsgTrade.CreateCompleteTrade());
        await second.WaitFor(GamePackets.Trade, p => MsgTrade.Parse(p).Action == MsgTrade.TradeID.ConfirmPartner);
        second.Net.SendRaw(MsgTrade.CreateCompleteTrade());
        await first.WaitFor(GamePackets.Trade, p => MsgTrade.Parse(p).Action == MsgTrade.TradeID.Close);
        Assert.Equal(logs, (await Item(first, MsgItem.ItemMode.Trade, 4009000)).UID);
        Assert.Equal(logs, (await Item(second, MsgItem.ItemMode.AddItem, 4009000)).UID);
        await UpdatedTo(first, MsgUpdate.DataType.Money, 900);
        await UpdatedTo(second, MsgUpdate.DataType.Money, 1100);
    }

    [Fact]
    public async Task InspectAnswersWithTheOtherPlayersWornItems()
    {
        var (first, alice) = await EnterAsync("worn");
        var (second, bob) = await EnterAsync("looker");
        // Waiting for the usage answer makes sure the item is worn before it is inspected.
        first.Net.SendRaw(MsgItemUsage.CreateEquip(alice.Items[0].Uid, MsgItemUsage.EquipPosition.RightWeapon));
        await first.WaitFor(GamePackets.ItemUsage);
        // Arguments are the viewer's UID, then the inspected player's.
        second.Net.SendRaw(MsgAction.CreateViewEquipment(bob.Uid, alice.Uid).ToBytes());
        var worn = await Item(second, MsgItem.ItemMode.Equip, 4009000);
        // The equip answer's UID is alice's UID, not the item's, and its Position is 4.
        Assert.Equal((alice.Uid, (ushort)4), (worn.UID, worn.Position));
        first.Net.SendRaw(MsgAction.CreateViewEquipment(alice.Uid, bob.Uid).ToBytes());
        // With nothing worn, the viewer gets a notice naming the inspected character.
        Assert.Equal("lookerHero wears nothing.", await first.Notice());
    }

    /// <summary>
    /// Disposing the servers after every test ends its sessions' server side.
    /// </summary>
    public void Dispose() => _servers.Dispose();
}
