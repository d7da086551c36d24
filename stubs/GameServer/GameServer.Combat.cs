// Stand-in for the game server's answers to combat (MsgAttack 1022 against the map's monsters and
// the PracticePost, the monster's counter-hits, deaths, respawns, revive), skills (MsgMagicInfo at
// login, casts answered with MsgSpellAnimation), item use, drop and pick-up (MsgFloorItem), item
// locks (MsgItemLock 2048), crafting (MsgCraft 1028) and its recipe book (1179), attribute points
// (MsgAllot 1024), the monster locator (1163) and the recipe tracker's locate (1181).
// Companions are in GameServer.Companions.cs, the journal in GameServer.Journal.cs.
using System.Numerics;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

public sealed partial class GameServer
{
    /// <summary>A monster standing on the map and what is left of its hit points.</summary>
    private sealed class LiveMonster(uint uid, MonsterSettings kind)
    {
        public readonly uint Uid = uid;
        public readonly MonsterSettings Kind = kind;
        public int HitPoints = kind.HitPoints;
    }

    /// <summary>An item lying on a map.</summary>
    private sealed record FloorDrop(uint Uid, uint ItemId, uint MapId, ushort X, ushort Y);

    /// <summary>Guards the monsters, the floor and the characters' combat state across connections.</summary>
    private readonly object _combatLock = new();
    private readonly List<FloorDrop> _floor = [];
    private readonly Dictionary<uint, int> _postHitPoints = [];
    private List<LiveMonster>? _monsters;
    private uint _lastMonsterUid = 400_000, _lastFloorUid = 70_000_000;

    private List<LiveMonster> Monsters => _monsters ??= _world.Monsters.Select(m => new LiveMonster(++_lastMonsterUid, m)).ToList();

    /// <summary>Packets of this area by type; false when the type is not one of them.</summary>
    private bool HandleCombatPacket(GameConnection connection, GamePackets type, byte[] packet)
    {
        var character = connection.Character;
        if (character == null || !connection.InWorld)
            return false;
        lock (_combatLock)
        {
            switch (type)
            {
                case GamePackets.Attack: HandleAttack(connection, character, MsgAttack.Parse(packet)); return true;
                case GamePackets.MsgAllot: HandleAllot(connection, character, packet); return true;
                case GamePackets.Craft: return HandleCraft(connection, character, packet);
                case GamePackets.RecipeCatalogQuery: HandleRecipeCatalog(connection, packet); return true;
                case GamePackets.MonsterLocateQuery: HandleMonsterLocate(connection, character, packet); return true;
                case GamePackets.MonsterLocateByItemQuery: HandleItemLocate(connection, character, BitConverter.ToUInt32(packet, 4)); return true;
                case GamePackets.FloorItem: HandlePickup(connection, character, BitConverter.ToUInt32(packet, 4)); return true;
                case GamePackets.ItemLock: HandleItemLock(connection, character, BitConverter.ToUInt32(packet, 4), (MsgItemLock.TypeLock)packet[8]); return true;
                case GamePackets.CivilianAction: return HandleCompanionPacket(connection, character, packet);
                default: return HandleJournalPacket(connection, character, type, packet);
            }
        }
    }

    /// <summary>MsgAction requests of this area: the skill list at login and revive.</summary>
    private bool HandleCombatAction(GameConnection connection, MsgAction action)
    {
        var character = connection.Character!;
        switch (action.Action)
        {
            case MsgAction.ActionType.StudyAllSpells:
                foreach (var skill in _world.Skills.Where(s => s.Class == character.Class))
                    connection.Send(ServerPackets.MagicInfo(skill.Id, 0, MsgMagicInfo.SpellAction.Learn));
                action.ObjId = character.Uid;
                connection.Send(action.ToBytes());
                return true;
            case MsgAction.ActionType.Revive:
                lock (_combatLock)
                {
                    if (character.HitPoints > 0)
                        return true;
                    character.HitPoints = ServerPackets.MaxHitPoints(character);
                    SendRevive(connection, character);
                    connection.Send(ServerPackets.Update(character.Uid, (MsgUpdate.DataType.Hitpoints, (ulong)character.HitPoints)));
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>MsgItemUsage requests of this area: using an item (Equip at position 0) and dropping one.</summary>
    private bool HandleCombatItemUsage(GameConnection connection, MsgItemUsage usage)
    {
        var character = connection.Character!;
        var item = character.Items.FirstOrDefault(i => i.Uid == usage.ItemUID && i.Position == 0);
        lock (_combatLock)
        {
            switch (usage.Action)
            {
                case MsgItemUsage.UsageType.Equip when usage.dwParam == 0:
                    var potion = _world.Potions.FirstOrDefault(p => p.ItemId == item?.ItemId);
                    if (item == null || potion == null || character.HitPoints <= 0)
                    {
                        connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, "That cannot be used now."));
                        return true;
                    }
                    character.HitPoints = Math.Min(ServerPackets.MaxHitPoints(character), character.HitPoints + potion.HitPoints);
                    TakeItem(connection, character, item, "use", "used up");
                    connection.Send(ServerPackets.Update(character.Uid, (MsgUpdate.DataType.Hitpoints, (ulong)character.HitPoints)));
                    return true;
                case MsgItemUsage.UsageType.DropItem:
                    if (item == null)
                        return true;
                    if (character.ItemLocks.ContainsKey(item.Uid))
                    {
                        connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, "The item is locked."));
                        return true;
                    }
                    // The drop lands where the client asks when that is within reach, else at the feet.
                    ushort x = (ushort)usage.dwParam, y = (ushort)(usage.dwParam >> 16);
                    if (Distance(character, x, y) > 3)
                        (x, y) = (character.X, character.Y);
                    TakeItem(connection, character, item, "drop", $"dropped at {x},{y}");
                    PutOnFloor(connection, item.ItemId, character.MapId, x, y);
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>What this area sends when a character enters a map: full hit points, the monsters, the floor, locks, the companions and the journal's offer.</summary>
    private void EnterMapCombat(GameConnection connection, StubCharacter character)
    {
        lock (_combatLock)
        {
            character.HitPoints = ServerPackets.MaxHitPoints(character);
            if (character.MapId == _world.MapId)
                foreach (var monster in Monsters.Where(m => m.HitPoints > 0))
                    SendMonster(connection, monster);
            foreach (var drop in _floor.Where(f => f.MapId == character.MapId))
                connection.Send(ServerPackets.FloorItem(drop.Uid, drop.ItemId, drop.X, drop.Y, FloorItemDropType.Add));
            uint today = DateNumber(DateTime.UtcNow);
            foreach (var (uid, state) in character.ItemLocks.Where(l => character.Items.Any(i => i.Uid == l.Key)).ToList())
            {
                if (state == 1)
                    connection.Send(ServerPackets.ItemLock(uid, MsgItemLock.TypeLock.LockNow, 1, 0));
                else if (state > today)
                    connection.Send(ServerPackets.ItemLock(uid, MsgItemLock.TypeLock.LockWithTime, 2, state));
                else
                    _store.Update(() => character.ItemLocks.Remove(uid));
            }
            EnterMapCompanions(connection, character);
            EnterMapJournal(connection, character);
        }
    }

    /// <summary>A player leaving: its companion goes and the time is kept for offline rewards.</summary>
    private void LeaveCombat(GameConnection connection)
    {
        var character = connection.Character!;
        Broadcast(connection, ServerPackets.RemoveEntity(CompanionUid(character)), sameMap: true);
        _store.Update(() => character.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// MsgAttack: a physical hit or a cast (its target, place and spell decoded), against a monster
    /// or the PracticePost. Damage is the attacker's strength (or spirit and the skill's power)
    /// less the target's defense; a monster hits back with its attack less the player's vitality.
    /// </summary>
    private void HandleAttack(GameConnection connection, StubCharacter character, MsgAttack attack)
    {
        if (character.HitPoints <= 0)
            return;
        bool magic = attack.AtkType == MsgAttack.AttackType.Magic;
        if (!magic && attack.AtkType != MsgAttack.AttackType.Physical)
        {
            LogFile.Write($"[GameServer] Attack type {attack.AtkType} from {character.Name} not handled by the stand-in");
            return;
        }
        var (target, x, y, spell, level) = magic ? DecodeMagic(attack) : (attack.OpponentUID, attack.X, attack.Y, (ushort)0, (ushort)0);
        int power = character.Attack;
        if (magic)
        {
            var skill = _world.Skills.FirstOrDefault(s => s.Id == spell && s.Class == character.Class);
            if (skill == null)
            {
                connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, "You have not learned that skill."));
                return;
            }
            power = character.MagicAttack + skill.Power;
        }
        // A cast at a tile with no target takes whatever stands on or next to it.
        bool At(uint uid, ushort tx, ushort ty) => target == uid || (target == 0 && Math.Abs(tx - x) <= 1 && Math.Abs(ty - y) <= 1);
        var monster = character.MapId != _world.MapId ? null : Monsters.FirstOrDefault(m => m.HitPoints > 0 && At(m.Uid, m.Kind.X, m.Kind.Y));
        var post = character.MapId != _world.MapId ? null : _world.SobNpcs.FirstOrDefault(p => p.HitPoints > 0 && At(p.Uid, p.X, p.Y));
        (uint Uid, ushort X, ushort Y, int Defense)? hit = monster != null ? (monster.Uid, monster.Kind.X, monster.Kind.Y, monster.Kind.Defense)
            : post != null ? (post.Uid, post.X, post.Y, 0) : null;
        if (hit == null || Distance(character, hit.Value.X, hit.Value.Y) > (magic ? 12 : 3))
        {
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, hit == null ? "Nothing to hit there." : "Too far away."));
            if (magic)
                SendMap(connection, MsgSpellAnimation.Create(character.Uid, spell, level, x, y, []));
            return;
        }
        int damage = Math.Max(1, power - hit.Value.Defense);
        SendMap(connection, magic
            ? MsgSpellAnimation.Create(character.Uid, spell, level, hit.Value.X, hit.Value.Y, [(hit.Value.Uid, (uint)damage, 1u)])
            : ServerPackets.Attack(character.Uid, hit.Value.Uid, character.X, character.Y, MsgAttack.AttackType.Physical, (uint)damage));
        if (post != null)
        {
            // The post takes the hits and stands up again, full, when they run out.
            int left = _postHitPoints.GetValueOrDefault(post.Uid, post.HitPoints) - damage;
            _postHitPoints[post.Uid] = left > 0 ? left : post.HitPoints;
            SendMap(connection, ServerPackets.SobNpcInfo(post, _postHitPoints[post.Uid]));
            return;
        }
        monster!.HitPoints = Math.Max(0, monster.HitPoints - damage);
        SendMap(connection, ServerPackets.Update(monster.Uid, (MsgUpdate.DataType.Hitpoints, (ulong)monster.HitPoints)));
        if (monster.HitPoints == 0)
            KillMonster(connection, character, monster);
        else
            HitBack(connection, character, monster);
    }

    /// <summary>The monster's answer to a hit; at zero the player dies and waits for revive.</summary>
    private void HitBack(GameConnection connection, StubCharacter character, LiveMonster monster)
    {
        int damage = Math.Max(1, monster.Kind.Attack - character.Defense);
        character.HitPoints = Math.Max(0, character.HitPoints - damage);
        SendMap(connection, ServerPackets.Attack(monster.Uid, character.Uid, monster.Kind.X, monster.Kind.Y, MsgAttack.AttackType.Physical, (uint)damage));
        connection.Send(ServerPackets.Update(character.Uid, (MsgUpdate.DataType.Hitpoints, (ulong)character.HitPoints)));
        if (character.HitPoints == 0)
            SendMap(connection, ServerPackets.Attack(monster.Uid, character.Uid, character.X, character.Y, MsgAttack.AttackType.Kill, 0));
    }

    /// <summary>A kill: the death, the experience, the drop at the corpse and a respawn after the monster's delay.</summary>
    private void KillMonster(GameConnection connection, StubCharacter character, LiveMonster monster)
    {
        SendMap(connection, ServerPackets.Attack(character.Uid, monster.Uid, monster.Kind.X, monster.Kind.Y, MsgAttack.AttackType.Kill, 0));
        _store.Update(() =>
        {
            character.Kills++;
            character.Experience += monster.Kind.Experience;
        });
        connection.Send(ServerPackets.Update(character.Uid, (MsgUpdate.DataType.Experience, character.Experience)));
        if (monster.Kind.DropItem != 0)
            PutOnFloor(connection, monster.Kind.DropItem, character.MapId, monster.Kind.X, monster.Kind.Y);
        CheckQuests(connection, character);
        _ = Task.Delay(TimeSpan.FromSeconds(monster.Kind.RespawnSeconds)).ContinueWith(_ =>
        {
            lock (_combatLock)
            {
                var fresh = new LiveMonster(++_lastMonsterUid, monster.Kind);
                Monsters[Monsters.IndexOf(monster)] = fresh;
                foreach (var other in _connections.Keys.Where(c => c.InWorld && c.Character?.MapId == _world.MapId))
                {
                    other.Send(ServerPackets.RemoveEntity(monster.Uid));
                    SendMonster(other, fresh);
                }
            }
        });
    }

    private void SendMonster(GameConnection connection, LiveMonster monster)
    {
        var kind = monster.Kind;
        connection.Send(ServerPackets.SpawnEntity(monster.Uid, kind.Mesh, kind.X, kind.Y, kind.Level, kind.Name, civilian: false));
        // The game sizes a monster from its own tables; the server's hit points follow the spawn.
        connection.Send(ServerPackets.Update(monster.Uid,
            (MsgUpdate.DataType.MaxHitpoints, (ulong)kind.HitPoints), (MsgUpdate.DataType.Hitpoints, (ulong)monster.HitPoints)));
    }

    /// <summary>MsgItemLock: a lock holds at once; an unlock completes after the world's unlock days.</summary>
    private void HandleItemLock(GameConnection connection, StubCharacter character, uint uid, MsgItemLock.TypeLock type)
    {
        if (!character.Items.Any(i => i.Uid == uid))
            return;
        if (type == MsgItemLock.TypeLock.RequestLock)
        {
            _store.Update(() => character.ItemLocks[uid] = 1);
            connection.Send(ServerPackets.ItemLock(uid, MsgItemLock.TypeLock.LockNow, 1, 0));
        }
        else if (type == MsgItemLock.TypeLock.RequestUnlock && character.ItemLocks.GetValueOrDefault(uid) == 1)
        {
            uint date = DateNumber(DateTime.UtcNow.AddDays(_world.UnlockDays));
            _store.Update(() => character.ItemLocks[uid] = date);
            connection.Send(ServerPackets.ItemLock(uid, MsgItemLock.TypeLock.UnlockDate, 2, date));
        }
        else
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, "The item is not locked."));
    }

    /// <summary>MsgAllot: spends attribute points, echoes the request and sends the new totals and combat values.</summary>
    private void HandleAllot(GameConnection connection, StubCharacter character, byte[] packet)
    {
        using var reader = new PacketReader(packet);
        var allot = MsgAllot.Parse(reader);
        int spent = allot.Strength + allot.Agility + allot.Vitality + allot.Spirit;
        if (spent == 0 || spent > character.AttributePoints)
        {
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, "Not enough attribute points."));
            return;
        }
        _store.Update(() =>
        {
            character.Strength += allot.Strength;
            character.Agility += allot.Agility;
            character.Vitality += allot.Vitality;
            character.Spirit += allot.Spirit;
            character.AttributePoints -= (ushort)spent;
        });
        connection.Send(MsgAllot.Create(allot.Strength, allot.Agility, allot.Vitality, allot.Spirit));
        connection.Send(ServerPackets.Update(character.Uid,
            (MsgUpdate.DataType.Strength, character.Strength), (MsgUpdate.DataType.Agility, character.Agility),
            (MsgUpdate.DataType.Vitality, character.Vitality), (MsgUpdate.DataType.Spirit, character.Spirit),
            (MsgUpdate.DataType.AttributePoints, character.AttributePoints)));
        connection.Send(ServerPackets.Update(character.Uid, ServerPackets.CombatStats(character)));
    }

    /// <summary>
    /// MsgCraft: the ingredient items (by UID) against the world's recipes; the recipe book's
    /// MsgCrafting (18 bytes) names the recipe by its catalog id and takes its ingredients from the
    /// bag. A match uses them up and gives the result.
    /// </summary>
    private bool HandleCraft(GameConnection connection, StubCharacter character, byte[] packet)
    {
        int body = BitConverter.ToUInt16(packet, 0) - 4;
        var bag = character.Items.Where(i => i.Position == 0).ToList();
        RecipeSettings? recipe;
        List<StubItem?> items;
        if (body == 18 && packet[4] == (byte)CraftingAction.Craft)
        {
            recipe = _world.Recipes.ElementAtOrDefault((int)BitConverter.ToUInt32(packet, 5) - 1);
            var wanted = recipe?.Ingredients ?? [];
            // An ingredient named twice takes the second such item of the bag.
            items = wanted.Select((type, n) => bag.Where(i => i.ItemId == type).ElementAtOrDefault(wanted.Take(n).Count(t => t == type))).ToList();
        }
        else if (body % 4 == 0 && body >= 12)
        {
            int count = BitConverter.ToUInt16(packet, 10);
            items = Enumerable.Range(0, Math.Min(count, (body - 8) / 4))
                .Select(i => bag.FirstOrDefault(item => item.Uid == BitConverter.ToUInt32(packet, 12 + 4 * i)))
                .ToList();
            var types = items.Select(i => i?.ItemId ?? 0).Order().ToList();
            recipe = _world.Recipes.FirstOrDefault(r => r.Ingredients.Order().SequenceEqual(types));
        }
        else
            return false;
        if (recipe == null || items.Contains(null) || items.Distinct().Count() != items.Count)
        {
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem,
                recipe == null ? "Nothing can be crafted from these." : "The ingredients are not all in the bag."));
            return true;
        }
        foreach (var item in items)
            TakeItem(connection, character, item!, "craft", $"used to craft {recipe.Result}");
        connection.Send(ServerPackets.Item(GiveItem(character, recipe.Result, "craft", "crafted"), MsgItem.ItemMode.AddItem));
        _store.Update(() => character.Crafts++);
        SendMaterialLog(connection, character, recipe.Result);
        CheckQuests(connection, character);
        return true;
    }

    /// <summary>
    /// RecipeCatalogQuery: one page of the world's recipes in the asked tab (All: every tab). A
    /// recipe's id is its place in the list from 1; its tab and name come from the item it makes.
    /// </summary>
    private void HandleRecipeCatalog(GameConnection connection, byte[] packet)
    {
        var category = (MsgRecipeCatalog.Category)packet[4];
        ushort page = BitConverter.ToUInt16(packet, 5);
        int size = packet[7];
        var recipes = _world.Recipes.Select((r, i) =>
            {
                var (name, kind) = ItemTypes.Value.GetValueOrDefault(r.Result, ($"Item {r.Result}", ""));
                var ingredients = r.Ingredients.GroupBy(t => t).Select(g => new MsgRecipeCatalog.Ingredient(g.Key, (ushort)g.Count())).ToList();
                return new MsgRecipeCatalog.Recipe((uint)(i + 1), RecipeTab(kind), r.Result, 0, ingredients, name, "");
            })
            .Where(r => category == MsgRecipeCatalog.Category.All || r.Category == category)
            .ToList();
        connection.Send(ServerPackets.RecipeCatalog(category, page, recipes.Count, recipes.Skip(page * size).Take(size)));
    }

    /// <summary>The recipe book's tab for an item kind of Items.ini.</summary>
    private static MsgRecipeCatalog.Category RecipeTab(string kind) => kind switch
    {
        "Potion" => MsgRecipeCatalog.Category.CurativeItems,
        "CookedFood" => MsgRecipeCatalog.Category.CookedFoods,
        "Stone" => MsgRecipeCatalog.Category.PlusStones,
        "Meteor" => MsgRecipeCatalog.Category.Meteors,
        _ => MsgRecipeCatalog.Category.ComposedMaterials,
    };

    /// <summary>MsgMonsterLocate: where the nearest living monster of that name stands on the player's map.</summary>
    private void HandleMonsterLocate(GameConnection connection, StubCharacter character, byte[] packet)
    {
        using var reader = new PacketReader(packet);
        string name = reader.ReadString(64).Trim();
        SendLocate(connection, character, Monsters.Where(m => m.Kind.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList(), $"No monster is called {name}.");
    }

    /// <summary>MsgMonsterLocate's item query (1181): the locator's answer for the monsters that drop the item.</summary>
    private void HandleItemLocate(GameConnection connection, StubCharacter character, uint itemId)
    {
        var (name, _) = ItemTypes.Value.GetValueOrDefault(itemId, ($"Item {itemId}", ""));
        SendLocate(connection, character, Monsters.Where(m => m.Kind.DropItem == itemId).ToList(), $"No monster drops {name}.");
    }

    /// <summary>The locate answer: the nearest living one of these monsters on the player's map, else why there is none; none is the message when no monster matches.</summary>
    private void SendLocate(GameConnection connection, StubCharacter character, List<LiveMonster> named, string none)
    {
        var nearest = named.Where(m => m.HitPoints > 0).MinBy(m => Distance(character, m.Kind.X, m.Kind.Y));
        if (named.Count == 0)
            connection.Send(ServerPackets.MonsterLocate(MonsterLocateStatus.NotAMonster, 0, none));
        else if (character.MapId != _world.MapId)
            connection.Send(ServerPackets.MonsterLocate(MonsterLocateStatus.NotOnMap, 0, $"No {named[0].Kind.Name} lives on this map."));
        else if (nearest == null)
            connection.Send(ServerPackets.MonsterLocate(MonsterLocateStatus.SpawnsButAbsent, 0, $"Every {named[0].Kind.Name} here is down; it will be back."));
        else
        {
            int dx = nearest.Kind.X - character.X, dy = nearest.Kind.Y - character.Y;
            // The answer's way is the longer of the two; map north is falling Y, as in the core's Pathfinder.
            byte way = (byte)(Math.Abs(dy) >= Math.Abs(dx) ? (dy < 0 ? 0 : 1) : (dx > 0 ? 2 : 3));
            // The word is the nearest of eight ways to the offset's angle; ConquerAngle counts them clockwise from southwest.
            var angle = (ConquerAngle)((int)Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) + 5 & 7);
            int steps = Distance(character, nearest.Kind.X, nearest.Kind.Y);
            connection.Send(ServerPackets.MonsterLocate(MonsterLocateStatus.Found, way, $"{nearest.Kind.Name} is at {nearest.Kind.X},{nearest.Kind.Y}, " +
                $"{steps} step{(steps == 1 ? "" : "s")} {angle.ToString().ToLowerInvariant()}."));
        }
    }

    /// <summary>MsgFloorItem from the client: picks the item up when it lies within reach.</summary>
    private void HandlePickup(GameConnection connection, StubCharacter character, uint uid)
    {
        var drop = _floor.FirstOrDefault(f => f.Uid == uid && f.MapId == character.MapId);
        if (drop == null || Distance(character, drop.X, drop.Y) > 2)
        {
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, drop == null ? "The item is gone." : "Too far away."));
            return;
        }
        _floor.Remove(drop);
        SendMap(connection, ServerPackets.FloorItem(drop.Uid, drop.ItemId, drop.X, drop.Y, FloorItemDropType.Remove));
        connection.Send(ServerPackets.Item(GiveItem(character, drop.ItemId, "pickup", $"picked up at {drop.X},{drop.Y}"), MsgItem.ItemMode.AddItem));
        _store.Update(() => character.Pickups++);
        SendMaterialLog(connection, character, drop.ItemId);
        CheckQuests(connection, character);
    }

    /// <summary>The material log of the item's family, after the item was obtained.</summary>
    private void SendMaterialLog(GameConnection connection, StubCharacter character, uint itemId)
    {
        var family = _world.MaterialFamilies.FirstOrDefault(f => f.Items.Contains(itemId));
        if (family == null)
            return;
        bool isNew = !character.Obtained.Contains(itemId);
        if (isNew)
            _store.Update(() => character.Obtained.Add(itemId));
        bool justCompleted = isNew && family.Items.All(character.Obtained.Contains);
        connection.Send(ServerPackets.MaterialLog(family, character.Obtained, [(itemId, isNew)], justCompleted));
    }

    /// <summary>Takes an item out of the bag; the game drops an item from its bag on the sale answer.</summary>
    private void TakeItem(GameConnection connection, StubCharacter character, StubItem item, string action, string details)
    {
        _store.Update(() => character.Items.Remove(item));
        _store.AppendForgeLog(action, item.Uid, character, details);
        connection.Send(Usage(item.Uid, 0, MsgItemUsage.UsageType.SellItem));
    }

    private void PutOnFloor(GameConnection connection, uint itemId, uint mapId, ushort x, ushort y)
    {
        var drop = new FloorDrop(++_lastFloorUid, itemId, mapId, x, y);
        _floor.Add(drop);
        SendMap(connection, ServerPackets.FloorItem(drop.Uid, itemId, x, y, FloorItemDropType.Add));
    }

    /// <summary>The character standing up where it fell, shown to it and the players on its map.</summary>
    private void SendRevive(GameConnection connection, StubCharacter character) => SendMap(connection, new MsgAction
    {
        ObjId = character.Uid, Action = MsgAction.ActionType.Revive, X = character.X, Y = character.Y, Timestamp = (uint)Environment.TickCount,
    }.ToBytes());

    private static int Distance(StubCharacter character, ushort x, ushort y) => Math.Max(Math.Abs(character.X - x), Math.Abs(character.Y - y));

    /// <summary>A date as the lock answers carry it, yyyymmdd.</summary>
    private static uint DateNumber(DateTime date) => uint.Parse(date.ToString("yyyyMMdd"));

    /// <summary>
    /// A cast's target, place and spell: MsgAttack.CreateMagicAttack scrambles them with the
    /// caster's UID and the timestamp; this turns each field back.
    /// </summary>
    private static (uint Target, ushort X, ushort Y, ushort Spell, ushort Level) DecodeMagic(MsgAttack attack)
    {
        uint uid = attack.UID;
        static ushort Left16(uint value, int bits) => (ushort)((value & 0xFFFF) << bits | (value & 0xFFFF) >> (16 - bits));
        uint target = (BitOperations.RotateLeft(attack.OpponentUID, 19) ^ uid ^ 0x5F2D2463u) + 2341516570u;
        ushort x = (ushort)(Left16(attack.X ^ uid ^ 0x2ED6u, 1) + 0xDD12);
        ushort y = (ushort)(Left16(attack.Y ^ uid ^ 0xB99Bu, 5) + 0x76DE);
        ushort spell = (ushort)(Left16(attack.SpellID ^ uid ^ 0x915Du, 3) + 5310);
        return (target, x, y, spell, (ushort)((attack.SpellLevel ^ 0x3721) & 0xFF));
    }
}
