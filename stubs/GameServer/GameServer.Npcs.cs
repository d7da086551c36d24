// Stand-in for the game server's answers to NPC dialogs (MsgNpcReply 2031/2032 answered with
// MsgNpcDialog pages from world.json), the windows NPCs open (MsgAction OpenDialog: warehouse with
// MsgWarehouse 1102 and its silver, compose with MsgUpdateItem 2036, crafting and cooking; the
// material bank's $MATBANK$ lists; the stylist's $SALON$ and the beautician's ChangeFace), player
// booths (StartVendor, MsgItemUsage vending, MsgItemView), trade (MsgTrade 1056) and inspect
// (MsgAction ViewEquipment answered with MsgItem mode View). The NPC shop's buying and selling are
// in GameServer.World.cs.
using System.Runtime.CompilerServices;
using System.Text;
using RenraDex.Core;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

public sealed partial class GameServer
{
    /// <summary>What one connection is doing with NPCs and other players: its talk, trade and booth.</summary>
    private sealed class NpcSession
    {
        public NpcSettings? Npc;
        public int Page;
        /// <summary>True while the material bank window of Npc is open: its replies are bank requests.</summary>
        public bool Bank;
        public string Reply = "";
        public uint TradeAsked;
        public GameConnection? TradePartner;
        public List<StubItem> TradeItems = [];
        public uint TradeMoney;
        public bool TradeConfirmed;
        public NpcSettings? Booth;
        /// <summary>Item UID to its price in the booth and whether the price is in CPs.</summary>
        public Dictionary<uint, (uint Price, bool Cps)> BoothItems = [];
    }

    /// <summary>The OpenDialog numbers of the windows an option can open (1 compose ... 4 warehouse).</summary>
    private static readonly string[] DialogWindows = ["", "compose", "crafting", "cooking", "warehouse"];

    /// <summary>Names and kinds of the game's item types, from the Items.ini shipped beside the stand-in.</summary>
    private static readonly Lazy<Dictionary<uint, (string Name, string Kind)>> ItemTypes = new(() =>
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Items.ini");
        return !File.Exists(path) ? [] : File.ReadLines(path)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length >= 10 && uint.TryParse(parts[0], out _))
            .GroupBy(parts => uint.Parse(parts[0]))
            .ToDictionary(g => g.Key, g => (g.Last()[1].Replace('`', ' '), g.Last()[^3]));
    });

    private readonly ConditionalWeakTable<GameConnection, NpcSession> _npcSessions = new();
    /// <summary>Guards the sessions, trades and booths across connections.</summary>
    private readonly object _npcLock = new();
    private uint _lastBoothUid = 700_000;

    private NpcSession Session(GameConnection connection) => _npcSessions.GetValue(connection, _ => new NpcSession());

    /// <summary>Packets of this area by type; false when the type is not one of them.</summary>
    private bool HandleNpcPacket(GameConnection connection, GamePackets type, byte[] packet)
    {
        var character = connection.Character;
        if (character == null || !connection.InWorld)
            return false;
        lock (_npcLock)
        {
            switch (type)
            {
                case GamePackets.NpcReply:
                case GamePackets.NpcDialog: HandleTalk(connection, character, packet, type == GamePackets.NpcReply); return true;
                case GamePackets.Warehouse: HandleWarehouse(connection, character, packet); return true;
                case GamePackets.Compose: HandleCompose(connection, character, packet); return true;
                case GamePackets.Trade: var trade = MsgTrade.Parse(packet); HandleTrade(connection, character, trade.DwParam, trade.Action); return true;
                default: return false;
            }
        }
    }

    /// <summary>MsgAction requests of this area: inspect, the beautician's face, booths.</summary>
    private bool HandleNpcAction(GameConnection connection, MsgAction action)
    {
        var character = connection.Character!;
        lock (_npcLock)
        {
            switch (action.Action)
            {
                case MsgAction.ActionType.ViewEquipment:
                    var target = Others(connection, true).FirstOrDefault(c => c.Character!.Uid == action.DwParam)?.Character;
                    var worn = target?.Items.Where(i => i.Position is >= 1 and <= 12).ToList() ?? [];
                    if (target != null && worn.Count == 0)
                        connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, $"{target.Name} wears nothing."));
                    // The inspect window reads the inspected player's UID from each item's UID field.
                    foreach (var item in worn)
                        connection.Send(ServerPackets.Item(new StubItem { Uid = target!.Uid, ItemId = item.ItemId, Position = item.Position, Plus = item.Plus }, MsgItem.ItemMode.View));
                    return true;
                case MsgAction.ActionType.ChangeFace:
                    _store.Update(() => character.Face = (ushort)action.DwParam);
                    SendLook(connection, character, MsgUpdate.DataType.Mesh, character.Mesh);
                    return true;
                case MsgAction.ActionType.StartVendor:
                    var session = Session(connection);
                    if (session.Booth != null)
                        return true;
                    // The booth stands on the cell beside its owner, towards the market flag.
                    session.Booth = new NpcSettings { Uid = ++_lastBoothUid, Name = character.Name, X = (ushort)(character.X - 1), Y = character.Y, Type = 14 };
                    connection.Send(new MsgAction
                    {
                        ObjId = character.Uid, DwParam = session.Booth.Uid, Action = MsgAction.ActionType.OpenBooth,
                        X = session.Booth.X, Y = session.Booth.Y, Timestamp = (uint)Environment.TickCount,
                    }.ToBytes());
                    SendMap(connection, ServerPackets.SobNpcInfo(session.Booth));
                    LogFile.Write($"[GameServer] {character.Name} opened booth {session.Booth.Uid}");
                    return true;
                case MsgAction.ActionType.StopVending:
                    CloseBooth(connection);
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>MsgItemUsage requests of this area: warehouse silver and booths.</summary>
    private bool HandleNpcItemUsage(GameConnection connection, MsgItemUsage usage)
    {
        var character = connection.Character!;
        var session = Session(connection);
        lock (_npcLock)
        {
            switch (usage.Action)
            {
                case MsgItemUsage.UsageType.ShowWarehouseMoney:
                    connection.Send(Usage(0, character.WarehouseMoney, usage.Action));
                    connection.Send(ServerPackets.Update(character.Uid, (MsgUpdate.DataType.WarehouseMoney, character.WarehouseMoney)));
                    return true;
                case MsgItemUsage.UsageType.DepositWarehouse:
                case MsgItemUsage.UsageType.WarehouseWithdraw:
                    bool deposit = usage.Action == MsgItemUsage.UsageType.DepositWarehouse;
                    if (usage.dwParam == 0 || usage.dwParam > (deposit ? character.Money : character.WarehouseMoney))
                    {
                        connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, "Not enough silver."));
                        return true;
                    }
                    _store.Update(() =>
                    {
                        character.Money = deposit ? character.Money - usage.dwParam : character.Money + usage.dwParam;
                        character.WarehouseMoney = deposit ? character.WarehouseMoney + usage.dwParam : character.WarehouseMoney - usage.dwParam;
                    });
                    connection.Send(Usage(0, usage.dwParam, usage.Action));
                    connection.Send(ServerPackets.Update(character.Uid, (MsgUpdate.DataType.Money, character.Money), (MsgUpdate.DataType.WarehouseMoney, character.WarehouseMoney)));
                    return true;
                case MsgItemUsage.UsageType.AddVendingItemGold:
                case MsgItemUsage.UsageType.AddVendingItemConquerPts:
                    if (session.Booth != null && character.Items.Any(i => i.Uid == usage.ItemUID && i.Position == 0))
                        session.BoothItems[usage.ItemUID] = (usage.dwParam, usage.Action == MsgItemUsage.UsageType.AddVendingItemConquerPts);
                    return true;
                case MsgItemUsage.UsageType.RemoveVendingItem:
                    session.BoothItems.Remove(usage.ItemUID);
                    return true;
                case MsgItemUsage.UsageType.ShowVendingList:
                    var owner = BoothOwner(usage.ItemUID);
                    foreach (var item in owner?.Character!.Items.Where(i => Session(owner).BoothItems.ContainsKey(i.Uid)) ?? [])
                    {
                        var (price, cps) = Session(owner!).BoothItems[item.Uid];
                        connection.Send(ServerPackets.ItemView(item.Uid, usage.ItemUID, price, item.ItemId, cps ? MsgItemView.CostMode.CPs : MsgItemView.CostMode.Gold));
                    }
                    return true;
                case MsgItemUsage.UsageType.BuyVendingItem:
                    BuyFromBooth(connection, character, usage.ItemUID, usage.dwParam);
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>What this area sends when a character enters a map: the booths standing there.</summary>
    private void EnterMapNpcs(GameConnection connection, StubCharacter character)
    {
        lock (_npcLock)
            foreach (var other in Others(connection, sameMap: true))
                if (Session(other).Booth is { } booth)
                    connection.Send(ServerPackets.SobNpcInfo(booth));
    }

    /// <summary>A player leaving: its trade ends and its booth goes.</summary>
    private void LeaveNpcs(GameConnection connection)
    {
        lock (_npcLock)
        {
            EndTrade(connection);
            CloseBooth(connection);
        }
    }

    /// <summary>
    /// MsgNpcReply: 2031 opens the NPC's first page, or, with the Finish option (255), hands the
    /// stylist the hairstyle chosen in the appearance editor; 2032 picks an option of the page shown,
    /// with the typed reply, or is a request of the material bank window while it is open.
    /// </summary>
    private void HandleTalk(GameConnection connection, StubCharacter character, byte[] packet, bool opening)
    {
        var npc = _world.Npcs.FirstOrDefault(n => n.Uid == BitConverter.ToUInt32(packet, 4));
        byte option = packet[10];
        string input = Encoding.ASCII.GetString(packet, 14, Math.Clamp(packet.Length - 8 - 14, 0, packet[13]));
        var session = Session(connection);
        if (npc == null)
            return;
        if (opening && option == 255)
            KeepHair(connection, character, npc, input);
        else if (opening)
        {
            (session.Npc, session.Bank) = (npc, false);
            ShowPage(connection, npc, 0, session);
        }
        else if (session.Npc == npc && session.Bank)
            HandleBank(connection, character, npc.Uid, option, input);
        else if (session.Npc == npc && npc.Pages.ElementAtOrDefault(session.Page) is { } page && page.Options.ElementAtOrDefault(option) is { } chosen)
        {
            if (page.Input > 0)
            {
                session.Reply = input;
                LogFile.Write($"[GameServer] {character.Name} answered {npc.Name}: {input}");
            }
            if (chosen.Next is int next)
                ShowPage(connection, npc, next, session);
            else if (chosen.Open == "matbank")
            {
                session.Bank = true;
                SendBank(connection, character, npc.Uid);
            }
            else if (chosen.Open == "salon")
                connection.Send(ServerPackets.NpcDialog(npc.Uid, DialogAction.Text, "$SALON$open"));
            else if (Array.IndexOf(DialogWindows, chosen.Open) is > 0 and var window)
                connection.Send(new MsgAction { ObjId = npc.Uid, DwParam = (uint)window, Action = MsgAction.ActionType.OpenDialog, Timestamp = (uint)Environment.TickCount }.ToBytes());
        }
    }

    /// <summary>Sends a page as the game's DialogSystem reads it: text, options, a reply box, then Finish.</summary>
    private static void ShowPage(GameConnection connection, NpcSettings npc, int index, NpcSession session)
    {
        if (npc.Pages.ElementAtOrDefault(index) is not { } page)
            return;
        session.Page = index;
        string text = page.Text.Replace("{reply}", session.Reply);
        if (page.Box)
        {
            connection.Send(ServerPackets.NpcDialog(npc.Uid, DialogAction.MessageBox, text));
            return;
        }
        connection.Send(ServerPackets.NpcDialog(npc.Uid, DialogAction.Text, text));
        for (int i = 0; i < page.Options.Count; i++)
            connection.Send(ServerPackets.NpcDialog(npc.Uid, DialogAction.Option, page.Options[i].Text, (byte)i));
        // Enter in the reply box answers with the box's option number: the page's first option.
        if (page.Input > 0)
            connection.Send(ServerPackets.NpcDialog(npc.Uid, DialogAction.Input, "", 0, page.Input));
        connection.Send(ServerPackets.NpcDialog(npc.Uid, DialogAction.Finish));
    }

    /// <summary>The appearance editor's choice at an NPC that offers the salon: kept and shown to all.</summary>
    private void KeepHair(GameConnection connection, StubCharacter character, NpcSettings npc, string input)
    {
        if (!npc.Pages.Any(p => p.Options.Any(o => o.Open == "salon")) || !ushort.TryParse(input, out var hair))
        {
            connection.Send(ServerPackets.NpcDialog(npc.Uid, DialogAction.Text, "$SALON$invalid"));
            return;
        }
        _store.Update(() => character.Hair = hair);
        connection.Send(ServerPackets.NpcDialog(npc.Uid, DialogAction.Text, $"$SALON$ok:{hair}"));
        SendLook(connection, character, MsgUpdate.DataType.HairStyle, hair);
    }

    private void SendLook(GameConnection connection, StubCharacter character, MsgUpdate.DataType type, ulong value) =>
        SendMap(connection, ServerPackets.Update(character.Uid, (type, value)));

    /// <summary>MsgWarehouse: the list, putting a bag item in and taking one out.</summary>
    private void HandleWarehouse(GameConnection connection, StubCharacter character, byte[] packet)
    {
        uint npc = BitConverter.ToUInt32(packet, 4), uid = BitConverter.ToUInt32(packet, 12);
        switch ((MsgWarehouse.WarehouseAction)BitConverter.ToUInt32(packet, 8))
        {
            case MsgWarehouse.WarehouseAction.Show:
                connection.Send(ServerPackets.Warehouse(npc, MsgWarehouse.WarehouseAction.Show, character.Warehouse));
                connection.Send(ServerPackets.Update(character.Uid, (MsgUpdate.DataType.WarehouseMoney, character.WarehouseMoney)));
                break;
            case MsgWarehouse.WarehouseAction.DepositItem when character.Items.FirstOrDefault(i => i.Uid == uid && i.Position == 0) is { } item:
                TakeItem(connection, character, item, "deposit", $"put in the warehouse at NPC {npc}");
                _store.Update(() => character.Warehouse.Add(item));
                connection.Send(ServerPackets.Warehouse(npc, MsgWarehouse.WarehouseAction.DepositItem, [item]));
                break;
            case MsgWarehouse.WarehouseAction.WithdrawItem when character.Warehouse.FirstOrDefault(i => i.Uid == uid) is { } stored:
                _store.Update(() =>
                {
                    character.Warehouse.Remove(stored);
                    character.Items.Add(stored);
                });
                connection.Send(ServerPackets.WarehouseWithdraw(npc, uid));
                connection.Send(ServerPackets.Item(stored, MsgItem.ItemMode.AddItem));
                break;
        }
    }

    /// <summary>The material bank's list: $MATBANK_BEGIN$, one $MATBANK_ITEM$ a kind, $MATBANK_END$ and Finish.</summary>
    private static void SendBank(GameConnection connection, StubCharacter character, uint npcUid)
    {
        connection.Send(ServerPackets.NpcDialog(npcUid, DialogAction.Text, "$MATBANK_BEGIN$"));
        foreach (var (itemId, count) in character.MaterialBank)
        {
            var (name, kind) = ItemTypes.Value.GetValueOrDefault(itemId, ($"Item {itemId}", ""));
            connection.Send(ServerPackets.NpcDialog(npcUid, DialogAction.Text,
                $"$MATBANK_ITEM${itemId}|{count}|{(kind == "Material" ? 1 : 0)}|{(IsFood(kind) ? 1 : 0)}|{name}"));
        }
        connection.Send(ServerPackets.NpcDialog(npcUid, DialogAction.Text, "$MATBANK_END$"));
        connection.Send(ServerPackets.NpcDialog(npcUid, DialogAction.Finish));
    }

    private static bool IsFood(string kind) => kind is "Food" or "RawFood" or "CookedFood";

    /// <summary>
    /// A material bank request: 11 puts in the item of the UID typed, 1 and 8 put in every
    /// material and food in the bag, 7 takes out "type:count", 6 and 9 take out everything.
    /// </summary>
    private void HandleBank(GameConnection connection, StubCharacter character, uint npcUid, byte option, string input)
    {
        bool Bankable(StubItem i) => i.Position == 0 && ItemTypes.Value.TryGetValue(i.ItemId, out var t) && (t.Kind == "Material" || IsFood(t.Kind));
        var parts = input.Split(':');
        switch (option)
        {
            case 11 or 1 or 8:
                var items = character.Items.Where(i => Bankable(i) && (option != 11 || i.Uid.ToString() == input)).ToList();
                if (items.Count == 0)
                    connection.Send(ServerPackets.NpcDialog(npcUid, DialogAction.MessageBox, "Only materials and food go in the bank."));
                foreach (var item in items)
                {
                    TakeItem(connection, character, item, "bank", $"put in the material bank at NPC {npcUid}");
                    _store.Update(() => character.MaterialBank[item.ItemId] = character.MaterialBank.GetValueOrDefault(item.ItemId) + 1);
                }
                break;
            case 7 or 6 or 9:
                foreach (var (itemId, count) in character.MaterialBank.ToList())
                {
                    int taken = option != 7 ? count : parts[0] == itemId.ToString() && int.TryParse(parts.ElementAtOrDefault(1), out var asked) ? Math.Clamp(asked, 0, count) : 0;
                    _store.Update(() =>
                    {
                        if (taken == count)
                            character.MaterialBank.Remove(itemId);
                        else
                            character.MaterialBank[itemId] = count - taken;
                    });
                    for (int i = 0; i < taken; i++)
                        connection.Send(ServerPackets.Item(GiveItem(character, itemId, "bank", $"taken from the material bank at NPC {npcUid}"), MsgItem.ItemMode.AddItem));
                }
                break;
        }
        SendBank(connection, character, npcUid);
    }

    /// <summary>MsgUpdateItem Plus: a +stone composed into a bag item of gear, by the game's ComposeMath.</summary>
    private void HandleCompose(GameConnection connection, StubCharacter character, byte[] packet)
    {
        StubItem? Bag(int offset) => character.Items.FirstOrDefault(i => i.Uid == BitConverter.ToUInt32(packet, offset) && i.Position == 0);
        var (target, stone) = (Bag(8), Bag(12));
        if (packet[4] != (byte)MsgUpdateItem.ActionType.Plus || target == null || stone == null || target == stone ||
            !ComposeMath.IsComposeStone(stone.ItemId) || GameItem.GetEquipmentSlot(target.ItemId) == EquipmentSlot.None || target.Plus >= ComposeMath.MaxPlus)
        {
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, "These two can't be composed."));
            return;
        }
        var (plus, progress) = ComposeMath.Preview(target.Plus, target.PlusProgress, stone.Plus, stone.PlusProgress);
        TakeItem(connection, character, stone, "compose", $"composed into {target.Uid}");
        _store.Update(() => (target.Plus, target.PlusProgress) = (plus, progress));
        connection.Send(ServerPackets.Item(target, MsgItem.ItemMode.Update));
    }

    /// <summary>
    /// MsgTrade: a request reaches the other player and opens the window on both sides once both
    /// asked; items and silver offered show on the partner's side; when both confirm, the offers swap.
    /// </summary>
    private void HandleTrade(GameConnection connection, StubCharacter character, uint param, MsgTrade.TradeID action)
    {
        var session = Session(connection);
        var partner = session.TradePartner;
        switch (action)
        {
            case MsgTrade.TradeID.RequestNewTrade when partner == null:
                var other = Others(connection, sameMap: true).FirstOrDefault(c => c.Character!.Uid == param);
                if (other == null)
                    return;
                var otherSession = Session(other);
                if (otherSession.TradeAsked != character.Uid || otherSession.TradePartner != null)
                {
                    session.TradeAsked = param;
                    other.Send(MsgTrade.CreateRequest(character.Uid, MsgTrade.TradeID.Request));
                    return;
                }
                (session.TradePartner, otherSession.TradePartner, session.TradeAsked, otherSession.TradeAsked) = (other, connection, 0, 0);
                connection.Send(MsgTrade.CreateRequest(other.Character!.Uid, MsgTrade.TradeID.OpenWindow));
                other.Send(MsgTrade.CreateRequest(character.Uid, MsgTrade.TradeID.OpenWindow));
                break;
            case MsgTrade.TradeID.RequestAddItemToTrade when partner != null:
                var item = character.Items.FirstOrDefault(i => i.Uid == param && i.Position == 0);
                if (item == null || session.TradeItems.Contains(item))
                {
                    connection.Send(MsgTrade.CreateRequest(param, MsgTrade.TradeID.RemoveItem));
                    return;
                }
                session.TradeItems.Add(item);
                session.TradeConfirmed = Session(partner).TradeConfirmed = false;
                partner.Send(ServerPackets.Item(item, MsgItem.ItemMode.TradePartner));
                break;
            case MsgTrade.TradeID.RequestAddMoneyToTrade when partner != null:
                session.TradeMoney = Math.Min(character.Money, session.TradeMoney + param);
                session.TradeConfirmed = Session(partner).TradeConfirmed = false;
                partner.Send(MsgTrade.CreateRequest(session.TradeMoney, MsgTrade.TradeID.SilverReceived));
                break;
            case MsgTrade.TradeID.RequestCompleteTrade when partner != null:
                session.TradeConfirmed = true;
                partner.Send(MsgTrade.CreateRequest(0, MsgTrade.TradeID.ConfirmPartner));
                if (Session(partner).TradeConfirmed)
                    CompleteTrade(connection, partner);
                break;
            case MsgTrade.TradeID.RequestCloseTrade:
                EndTrade(connection);
                break;
        }
    }

    /// <summary>Both confirmed: the windows close and each side's items and silver go to the other.</summary>
    private void CompleteTrade(GameConnection first, GameConnection second)
    {
        var offers = new[] { first, second }.Select(c => (From: c, To: c == first ? second : first, Items: Session(c).TradeItems, Money: Session(c).TradeMoney)).ToList();
        EndTrade(first);
        if (offers.Any(o => o.Money > o.From.Character!.Money || o.Items.Any(i => !o.From.Character!.Items.Contains(i) || i.Position != 0)))
            return;
        foreach (var (from, to, items, money) in offers)
        {
            foreach (var item in items)
                MoveItem(from, to, item, "trade");
            _store.Update(() => (from.Character!.Money, to.Character!.Money) = (from.Character.Money - money, to.Character.Money + money));
        }
        foreach (var side in new[] { first, second })
            side.Send(ServerPackets.Update(side.Character!.Uid, (MsgUpdate.DataType.Money, side.Character.Money)));
        LogFile.Write($"[GameServer] Trade between {first.Character!.Name} and {second.Character!.Name} done");
    }

    /// <summary>Ends the connection's trade (or request): both windows close and the offers are dropped.</summary>
    private void EndTrade(GameConnection connection)
    {
        var session = Session(connection);
        session.TradeAsked = 0;
        foreach (var side in new[] { connection, session.TradePartner })
        {
            if (side == null)
                continue;
            var sideSession = Session(side);
            side.Send(MsgTrade.CreateRequest(0, MsgTrade.TradeID.Close));
            (sideSession.TradePartner, sideSession.TradeItems, sideSession.TradeMoney, sideSession.TradeConfirmed) = (null, [], 0, false);
        }
    }

    /// <summary>Hands a bag item to another player: gone from the giver's bag (MsgItem mode Trade), new in the taker's.</summary>
    private void MoveItem(GameConnection from, GameConnection to, StubItem item, string action)
    {
        _store.Update(() =>
        {
            from.Character!.Items.Remove(item);
            to.Character!.Items.Add(item);
        });
        _store.AppendForgeLog(action, item.Uid, to.Character!, $"from {from.Character!.Name}");
        from.Send(ServerPackets.Item(item, MsgItem.ItemMode.Trade));
        to.Send(ServerPackets.Item(item, MsgItem.ItemMode.AddItem));
    }

    private GameConnection? BoothOwner(uint boothUid) =>
        _connections.Keys.FirstOrDefault(c => c.InWorld && Session(c).Booth?.Uid == boothUid);

    /// <summary>BuyVendingItem: the item goes to the buyer for its booth price in silver (no one here has CPs).</summary>
    private void BuyFromBooth(GameConnection connection, StubCharacter buyer, uint itemUid, uint boothUid)
    {
        var owner = BoothOwner(boothUid);
        var item = owner?.Character!.Items.FirstOrDefault(i => i.Uid == itemUid && i.Position == 0);
        if (owner == null || owner == connection || item == null || !Session(owner).BoothItems.TryGetValue(itemUid, out var offer))
        {
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, "That item is no longer for sale."));
            return;
        }
        if (offer.Cps || buyer.Money < offer.Price)
        {
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, $"Not enough {(offer.Cps ? "CPs" : "silver")}: {offer.Price} needed."));
            return;
        }
        var seller = owner.Character!;
        Session(owner).BoothItems.Remove(itemUid);
        MoveItem(owner, connection, item, "booth");
        _store.Update(() => (buyer.Money, seller.Money) = (buyer.Money - offer.Price, seller.Money + offer.Price));
        connection.Send(ServerPackets.Update(buyer.Uid, (MsgUpdate.DataType.Money, buyer.Money)));
        owner.Send(ServerPackets.Update(seller.Uid, (MsgUpdate.DataType.Money, seller.Money)));
        owner.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, $"{buyer.Name} bought {ItemTypes.Value.GetValueOrDefault(item.ItemId).Name ?? "an item"} for {offer.Price} silver."));
    }

    /// <summary>Takes the connection's booth down: the others on the map drop it.</summary>
    private void CloseBooth(GameConnection connection)
    {
        var session = Session(connection);
        if (session.Booth == null)
            return;
        SendMap(connection, ServerPackets.RemoveEntity(session.Booth.Uid));
        (session.Booth, session.BoothItems) = (null, []);
    }
}
