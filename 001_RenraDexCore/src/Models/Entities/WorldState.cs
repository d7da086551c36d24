using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RenraDex.Core.Movement;
using System.Linq;

namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Tracks the game world state including all entities.
/// </summary>
public class WorldState
{
    /// <summary>
    /// Locomotion tuning applied to the local player.
    /// </summary>
    public RenraDex.Core.Movement.PlayerLocomotionTuning LocalLocomotionTuning { get; set; } = RenraDex.Core.Movement.PlayerLocomotionTuning.Default;

    private readonly ConcurrentDictionary<uint, Player> _players = new();
    private readonly ConcurrentDictionary<uint, Entity> _entities = new();
    private readonly ConcurrentDictionary<uint, Npc> _npcs = new();
    private readonly ConcurrentDictionary<uint, SobNpc> _sobNpcs = new();
    private readonly ConcurrentDictionary<uint, FloorItem> _floorItems = new();

    // Grid-based occupancy cache: O(1) lookup for pathfinding.
    // Key encodes (x << 16) | y, value is count of entities on that tile.
    private readonly ConcurrentDictionary<int, int> _occupancyCache = new();
    private float _localGroundFrameRemainder;
    private HashSet<(int X, int Y)>? _reusableOccupiedSet;

    // Movement speeds in tiles per second.
    private const float WalkSpeed = 5.0f;       // MoveSpeed = 5
    private const float RunSpeed = 8.0f;        // MoveSpeed = 8
    private const float MonsterSpeedMultiplier = 0.1f;   // Monsters move at a tenth of the tick speed
    private const float CivilianSpeedMultiplier = 0.1f;   // Unfollowed civilians move at a tenth of the tick speed

    /// <summary>
    /// Gets the local player.
    /// </summary>
    public Player? LocalPlayer { get; private set; }

    /// <summary>
    /// Gets the local player's inventory.
    /// </summary>
    public RenraDex.Core.Models.Items.Inventory Inventory { get; } = new RenraDex.Core.Models.Items.Inventory();

    /// <summary>
    /// Pack (x, y) into a single int: upper 16 bits = x, lower 16 bits = y.
    /// </summary>
    private static int PackCoords(int x, int y) => (x << 16) | (y & 0xFFFF);

    /// <summary>
    /// Adds a tile to the occupancy cache.
    /// </summary>
    private void AddToOccupancy(int x, int y)
    {
        // Y is masked to 16 bits but X is not, so tiles only round-trip through PackCoords when
        // both are within 0..65535.
        var key = PackCoords(x, y);
        _occupancyCache.AddOrUpdate(key, 1, (_, count) => count + 1);
    }

    /// <summary>
    /// Removes a tile from the occupancy cache.
    /// </summary>
    private void RemoveFromOccupancy(int x, int y)
    {
        var key = PackCoords(x, y);
        // Never goes below zero, so a removal without a matching add leaves an entry at 0, which
        // IsOccupied treats as free.
        _occupancyCache.AddOrUpdate(key, 0, (_, count) => Math.Max(0, count - 1));
    }

    /// <summary>
    /// Moves an entity from old tile to new tile in the occupancy cache.
    /// </summary>
    private void MoveInOccupancy(int oldX, int oldY, int newX, int newY)
    {
        // Same tile means nothing to move; removing then adding would keep the count but cost two
        // updates.
        if (oldX == newX && oldY == newY) return;
        RemoveFromOccupancy(oldX, oldY);
        AddToOccupancy(newX, newY);
    }

    /// <summary>
    /// Clears occupancy for a specific tile (e.g., when an NPC or monster despawns).
    /// </summary>
    public void ClearEntityOccupancy(int x, int y)
    {
        RemoveFromOccupancy(x, y);
    }

    /// <summary>
    /// Forces occupancy at a specific tile (legacy compatibility).
    /// </summary>
    public void SetOccupied(int x, int y)
    {
        AddToOccupancy(x, y);
    }

    /// <summary>
    /// Gets or sets the current map ID.
    /// </summary>
    public uint CurrentMapID { get; set; }

    /// <summary>
    /// Gets or sets the server name.
    /// </summary>
    public string ServerName { get; set; } = "";

    /// <summary>
    /// Gets all visible players.
    /// </summary>
    public IEnumerable<Player> Players => _players.Values;

    /// <summary>
    /// Gets all entities.
    /// </summary>
    public IEnumerable<Entity> Entities => _entities.Values;

    /// <summary>
    /// Gets all NPCs.
    /// </summary>
    public IEnumerable<Npc> Npcs => _npcs.Values;

    /// <summary>
    /// Gets all scene monsters.
    /// </summary>
    public IEnumerable<SobNpc> SobNpcs => _sobNpcs.Values;

    /// <summary>
    /// Gets all visible floor items.
    /// </summary>
    public IEnumerable<FloorItem> FloorItems => _floorItems.Values;

    /// <summary>
    /// Event raised when a player is spawned.
    /// </summary>
    public event Action<Player>? OnPlayerSpawned;

    /// <summary>
    /// Event raised when a player is despawned.
    /// </summary>
    public event Action<uint>? OnPlayerDespawned;

    /// <summary>
    /// Event raised when a player moves.
    /// </summary>
    public event Action<Player, uint>? OnPlayerMoved;

    /// <summary>
    /// Event raised when an NPC is spawned.
    /// </summary>
    public event Action<Npc>? OnNpcSpawned;

    /// <summary>
    /// Event raised when an NPC is despawned.
    /// </summary>
    public event Action<uint>? OnNpcDespawned;

    /// <summary>
    /// Event raised when a scene monster is spawned.
    /// </summary>
    public event Action<SobNpc>? OnSobNpcSpawned;

    /// <summary>
    /// Event raised when a scene monster is despawned.
    /// </summary>
    public event Action<uint>? OnSobNpcDespawned;

    /// <summary>
    /// Event raised when a floor item appears.
    /// </summary>
    public event Action<FloorItem>? OnFloorItemSpawned;

    /// <summary>
    /// Event raised when a floor item disappears.
    /// </summary>
    public event Action<uint>? OnFloorItemDespawned;

    /// <summary>
    /// Sets the local player from MsgHeroInfo.
    /// </summary>
    public void SetLocalPlayer(RenraDex.Core.Network.Packets.MsgHeroInfo heroInfo)
    {
        // Skill statuses of the previous local player are cleared before it is replaced.
        LocalPlayer?.ClearSkillStatuses();
        LocalPlayer = new Player
        {
            UID = heroInfo.UID,
            Name = heroInfo.Name,
            AccountPermission = heroInfo.AccountPermission,
            Mate = heroInfo.Mate,
            Mesh = heroInfo.Mesh,
            Body = heroInfo.Mesh % 10000,  // Calculate Body from Mesh
            Face = (ushort)((heroInfo.Mesh / 10000) % 1000),  // Calculate Face from Mesh
            Hair = heroInfo.Hair,
            Money = heroInfo.Money,
            ConquerPoints = heroInfo.ConquerPoints,
            Experience = heroInfo.Experience,
            Strength = heroInfo.Strength,
            Agility = heroInfo.Agility,
            Vitality = heroInfo.Vitality,
            Spirit = heroInfo.Spirit,
            AttributePoints = heroInfo.AttributePoints,
            HitPoints = heroInfo.HitPoints,
            MaxHitPoints = heroInfo.HitPoints,
            Mana = heroInfo.Mana,
            PKPoints = (short)heroInfo.PKPoints,
            Level = heroInfo.Level,
            Class = (CharacterClass)heroInfo.Class,
            Reborn = heroInfo.Reborn,
            FirstClass = heroInfo.FirstClass
        };

        // Initialize visual position on first spawn (tile space)
        LocalPlayer.VisualX = LocalPlayer.X;
        LocalPlayer.VisualY = LocalPlayer.Y;

        // Do NOT raise OnPlayerMoved here - hero info carries identity and stats,
        // not the world position.
    }

    /// <summary>
    /// Sets the local player's position from MsgUserInfo broadcast.
    /// </summary>
    public void SetLocalPlayerPosition(ushort x, ushort y, uint mapId)
    {
        // A teleport or position reset drops any leftover step time.
        _localGroundFrameRemainder = 0f;
        if (LocalPlayer != null)
        {
            // A position repair is not a step; only the stance is reset, and no event is raised.
            LocalPlayer.ClearConfirmedStance();
            LocalPlayer.X = x;
            LocalPlayer.Y = y;
            LocalPlayer.MapID = mapId;
            LocalPlayer.VisualX = (float)x;
            LocalPlayer.VisualY = (float)y;
            CurrentMapID = mapId;  // Also update world map ID
            // Do NOT raise OnPlayerMoved here - this is a position update, not a movement step.
        }
    }

    /// <summary>
    /// Moves a visible, living player to a server-given tile without starting
    /// walk or jump animation.
    /// </summary>
    public bool SetPlayerJumpPosition(uint uid, ushort x, ushort y)
    {
        var player = GetPlayer(uid);
        if (player == null || player.IsDead || player.IsGhost)
            return false;

        // A position repair is not a walk or run step; only the stance is cleared.
        player.ClearConfirmedStance();

        // The local player is never counted in the occupancy cache; IsOccupied checks it
        // separately.
        if (player != LocalPlayer)
            MoveInOccupancy(player.X, player.Y, x, y);

        player.X = x;
        player.Y = y;
        return true;
    }

    /// <summary>
    /// Restores a player's live state after a revive.
    /// </summary>
    public Player? RestorePlayerAfterRevive(uint uid)
    {
        var player = GetPlayer(uid);
        if (player == null) return null;

        player.ClearConfirmedStance();
        player.CombatLifeRevision++;
        player.IsDead = false;
        player.IsGhost = false;
        player.DeathAnimationComplete = false;
        player.CorpseOpacity = 1f;
        player.CorpseDisappearStarted = false;
        player.IsKnockedBack = false;
        // Only a player whose death released its tile takes a count back, so a revive never
        // double-counts.
        if (player.DeathOccupancyReleased)
        {
            if (player != LocalPlayer)
                AddToOccupancy(player.X, player.Y);
            player.DeathOccupancyReleased = false;
        }
        return player;
    }

    /// <summary>
    /// Adds or updates a player from spawn packet.
    /// </summary>
    public Player SpawnPlayer(RenraDex.Core.Network.Packets.MsgSpawnPlayer spawn)
    {
        // If this is the local player, update the existing LocalPlayer instead of creating a duplicate
        if (LocalPlayer != null && spawn.UID == LocalPlayer.UID)
        {
            // Diagnostic: log when server sends spawn for local player (appearance update)
            LogFile.Write($"[SpawnPlayer] Received spawn for local player UID={spawn.UID}, updating instead of adding duplicate");
            
            LocalPlayer.Mesh = spawn.Mesh;
            LocalPlayer.Body = spawn.Body;
            LocalPlayer.Face = spawn.Face;
            LocalPlayer.TransformationID = spawn.TransformationID;
            
            // Update equipment IDs
            LocalPlayer.HeadGear = spawn.HeadId;
            LocalPlayer.Garment = spawn.GarmentId;
            LocalPlayer.Armor = spawn.ArmorId;
            LocalPlayer.LeftWeapon = spawn.LeftWeaponId;
            LocalPlayer.RightWeapon = spawn.RightWeaponId;
            
            // Update mount data
            LocalPlayer.Steed = spawn.SteedId;
            LocalPlayer.SteedColor = spawn.SteedColor;
            LocalPlayer.SteedPlus = spawn.SteedPlus;
            
            // Update equipment colors
            LocalPlayer.ColorArmor = spawn.ColorArmor;
            LocalPlayer.ColorShield = spawn.ColorShield;
            LocalPlayer.ColorHelmet = spawn.ColorHelmet;
            
            // Update appearance data
            LocalPlayer.Hair = (ushort)spawn.Hair;
            LocalPlayer.NobilityRank = (NobilityRank)spawn.NobilityRank;
            LocalPlayer.ApplyStatusSnapshot(
                spawn.StatusFlags,
                LocalPlayer.StatusFlagsHigh,
                LocalPlayer.StatusFlagsThird);
            return LocalPlayer;
        }
        
        var existed = _players.TryGetValue(spawn.UID, out var existing);
        var player = existing ?? new Player();
        // Compared before the spawn overwrites X and Y; a new Player is at 0,0, so it counts as
        // changed unless spawned at 0,0.
        var changedTile = player.X != spawn.X || player.Y != spawn.Y;
        // A known player still holds a count on its old tile unless its death already released it.
        bool hadLiveOccupancy =
            existed &&
            !player.DeathOccupancyReleased;
        // A player that died, released its tile, and is now alive again must take a count back
        // without removing one.
        bool revivedGroundOccupancy =
            existed &&
            player.DeathOccupancyReleased &&
            !player.IsDead &&
            !player.IsGhost;
        if (revivedGroundOccupancy)
        {
            player.DeathOccupancyReleased = false;
            player.CorpseOpacity = 1f;
            player.CorpseDisappearStarted = false;
            player.DeathAnimationComplete = false;
        }

        // The old tile is only released when the player left it; an unchanged tile keeps its
        // single count.
        if (hadLiveOccupancy && changedTile)
            RemoveFromOccupancy(player.X, player.Y);


        player.UID = spawn.UID;
        player.Name = spawn.Name;
        player.Mesh = spawn.Mesh;
        player.Body = spawn.Body;
        player.Face = spawn.Face;
        player.TransformationID = spawn.TransformationID;
        player.X = spawn.X;
        player.Y = spawn.Y;
        player.Direction = (ConquerAngle)spawn.Angle;
        player.Action = spawn.Action;
        player.Level = (byte)spawn.Level;
        player.Reborn = spawn.Reborn;
        player.Away = spawn.Away;
        player.GuildID = spawn.GuildID;
        player.GuildRank = (GuildMemberRank)spawn.GuildRank;

        // Update equipment
        player.HeadGear = spawn.HeadId;
        player.Garment = spawn.GarmentId;
        player.Armor = spawn.ArmorId;
        player.LeftWeapon = spawn.LeftWeaponId;
        player.RightWeapon = spawn.RightWeaponId;

        // Update mount
        player.Steed = spawn.SteedId;
        player.SteedColor = spawn.SteedColor;
        player.SteedPlus = spawn.SteedPlus;

        // Update equipment colors
        player.ColorArmor = spawn.ColorArmor;
        player.ColorShield = spawn.ColorShield;
        player.ColorHelmet = spawn.ColorHelmet;

        // Update appearance data
        player.Hair = (ushort)spawn.Hair;
        player.NobilityRank = (NobilityRank)spawn.NobilityRank;
        player.FlowerRank = spawn.FlowerRank;
        player.ExtraBattlePower = spawn.ExtraBattlePower;
        player.QuizPoints = spawn.QuizPoints;
        player.Enlighten = spawn.Enlighten;

        // Update clan data
        player.ClanUID = spawn.ClanUID;
        player.ClanName = spawn.ClanName;
        player.ClanRank = spawn.ClanRank;
        player.ClanBattlePower = spawn.ClanBattlePower;
        player.Title = spawn.Title;
        player.IsCivilian = spawn.IsCivilian;
        player.MapID = CurrentMapID;
        player.ApplyStatusSnapshot(
            spawn.StatusFlags,
            player.StatusFlagsHigh,
            player.StatusFlagsThird);
        // Stance from the spawn action is only applied on first sight; later respawns of a known
        // player leave stance alone.
        if (!existed)
        {
            var initialAction = spawn.Action;
            // Actions 2..8 are stance states; apply them when the player is first seen.
            if (initialAction >= 2 && initialAction <= 8)
                player.ApplyConfirmedStance(spawn.Action);
        }
        if (!existed || changedTile)
        {
            // A known player that changed tile is snapped into place, not walked.
            player.VisualX = spawn.X;
            player.VisualY = spawn.Y;
            if (existed)
            {
                player.IsMoving = false;
                player.IsJumping = false;
                player.CompanionGroundMotion?.Reset(spawn.X, spawn.Y, CurrentMapID);
            }
        }
        // Exactly one of these paths adds a count, keeping one count per live, non-local player.
        if (!existed || revivedGroundOccupancy || (hadLiveOccupancy && changedTile))
            AddToOccupancy(player.X, player.Y);

        _players[spawn.UID] = player;
        _entities[spawn.UID] = player;
        OnPlayerSpawned?.Invoke(player);
        return player;
    }

    /// <summary>
    /// Removes a player.
    /// </summary>
    public void DespawnPlayer(uint uid)
    {
        var player = GetPlayer(uid);
        player?.ClearSkillStatuses();
        // Clear occupancy at last known position before removal
        if (_players.TryGetValue(uid, out var p) && !p.DeathOccupancyReleased)
            RemoveFromOccupancy(p.X, p.Y);
        _players.TryRemove(uid, out _);
        _entities.TryRemove(uid, out _);
        OnPlayerDespawned?.Invoke(uid);
    }

    /// <summary>
    /// Gets a player by UID.
    /// </summary>
    public Player? GetPlayer(uint uid)
    {
        // The local player is found here even though it is never stored in _players.
        if (LocalPlayer?.UID == uid)
            return LocalPlayer;
        
        _players.TryGetValue(uid, out var player);
        return player;
    }

    /// <summary>
    /// Adds or updates an NPC.
    /// </summary>
    public Npc SpawnNpc(RenraDex.Core.Network.Packets.MsgNpcInfo npcInfo)
    {
        // Remove from occupancy if this UID already exists
        if (_npcs.TryGetValue(npcInfo.UID, out var existingNpc))
            RemoveFromOccupancy(existingNpc.X, existingNpc.Y);

        var npc = new Npc
        {
            UID = npcInfo.UID,
            Name = npcInfo.Name,
            X = npcInfo.X,
            Y = npcInfo.Y,
            Mesh = npcInfo.Mesh,
            NpcType = (NpcType)npcInfo.NpcType,
            Sort = npcInfo.Sort,
            Scale = npcInfo.Scale,
            Direction = (ConquerAngle)npcInfo.Direction,
            MapID = CurrentMapID,
            VisualX = npcInfo.X,
            VisualY = npcInfo.Y
        };

        _npcs[npcInfo.UID] = npc;
        _entities[npcInfo.UID] = npc;
        AddToOccupancy(npc.X, npc.Y);
        OnNpcSpawned?.Invoke(npc);
        return npc;
    }

    /// <summary>
    /// Removes an NPC.
    /// </summary>
    public void DespawnNpc(uint uid)
    {
        if (_npcs.TryGetValue(uid, out var npc))
            RemoveFromOccupancy(npc.X, npc.Y);
        _npcs.TryRemove(uid, out _);
        _entities.TryRemove(uid, out _);
        OnNpcDespawned?.Invoke(uid);
    }

    /// <summary>
    /// Gets an NPC by UID.
    /// </summary>
    public Npc? GetNpc(uint uid)
    {
        _npcs.TryGetValue(uid, out var npc);
        return npc;
    }

    /// <summary>
    /// Adds or updates a scene monster.
    /// </summary>
    public SobNpc SpawnSobNpc(RenraDex.Core.Network.Packets.MsgSobNpcInfo sobNpcInfo)
    {
        // Remove from occupancy if this UID already exists
        if (_sobNpcs.TryGetValue(sobNpcInfo.UID, out var existingSobNpc))
            RemoveFromOccupancy(existingSobNpc.X, existingSobNpc.Y);

        var sobNpc = new SobNpc
        {
            UID = sobNpcInfo.UID,
            Name = sobNpcInfo.Name,
            X = sobNpcInfo.X,
            Y = sobNpcInfo.Y,
            Mesh = sobNpcInfo.Mesh,
            NpcType = (NpcType)sobNpcInfo.NpcType,
            Sort = sobNpcInfo.Sort,
            Direction = (ConquerAngle)sobNpcInfo.Direction,
            Scale = sobNpcInfo.Scale,
            HitPoints = sobNpcInfo.HitPoints,
            MaxHitPoints = sobNpcInfo.MaxHitPoints,
            MapID = CurrentMapID,
            VisualX = sobNpcInfo.X,
            VisualY = sobNpcInfo.Y
        };

        _sobNpcs[sobNpcInfo.UID] = sobNpc;
        _entities[sobNpcInfo.UID] = sobNpc;
        AddToOccupancy(sobNpc.X, sobNpc.Y);
        OnSobNpcSpawned?.Invoke(sobNpc);
        LogFile.Write($"[SpawnSobNpc] UID={sobNpc.UID} Name={sobNpc.Name} X={sobNpc.X} Y={sobNpc.Y} Mesh={sobNpc.Mesh} HP={sobNpc.HitPoints}/{sobNpc.MaxHitPoints}");
        return sobNpc;
    }

    /// <summary>
    /// Removes a scene monster.
    /// </summary>
    public void DespawnSobNpc(uint uid)
    {
        if (_sobNpcs.TryGetValue(uid, out var sobNpc))
            RemoveFromOccupancy(sobNpc.X, sobNpc.Y);
        _sobNpcs.TryRemove(uid, out _);
        _entities.TryRemove(uid, out _);
        OnSobNpcDespawned?.Invoke(uid);
    }

    /// <summary>
    /// Gets a scene monster by UID.
    /// </summary>
    public SobNpc? GetSobNpc(uint uid)
    {
        _sobNpcs.TryGetValue(uid, out var sobNpc);
        return sobNpc;
    }

    /// <summary>
    /// Adds or updates a floor item.
    /// </summary>
    public FloorItem SpawnFloorItem(RenraDex.Core.Network.Packets.MsgFloorItem floorItemInfo, string? itemName = null)
    {
        // Keep the existing item if it is still alive
        if (_floorItems.TryGetValue(floorItemInfo.UID, out var existing) && existing.Alive)
        {
            // Same item sent again: refresh its display name
            if (existing.ItemID == floorItemInfo.ItemID)
                existing.RefreshName(itemName);
            return existing;
        }

        var item = new FloorItem
        {
            UID = floorItemInfo.UID,
            ItemID = floorItemInfo.ItemID,
            X = floorItemInfo.X,
            Y = floorItemInfo.Y,
            Color = (byte)floorItemInfo.Color,
            DropType = floorItemInfo.DropType,
            Name = itemName ?? string.Empty,
            MapID = CurrentMapID,
            VisualX = floorItemInfo.X,
            VisualY = floorItemInfo.Y,
            SpawnTime = DateTime.Now,
            DropSpawnTimestamp = System.Diagnostics.Stopwatch.GetTimestamp(),
            IsFreshDrop = floorItemInfo.IsFreshDrop,
            HasDropOrigin = floorItemInfo.HasDropOrigin,
            DropOriginX = floorItemInfo.HasDropOrigin ? floorItemInfo.DropOriginX : floorItemInfo.X,
            DropOriginY = floorItemInfo.HasDropOrigin ? floorItemInfo.DropOriginY : floorItemInfo.Y,
            Amount = floorItemInfo.Amount,
            OwnerUID = floorItemInfo.OwnerUID,
            Plus = floorItemInfo.Plus,
        };

        // Server loot metadata wins; otherwise the type is inferred from the drop type and item
        // ID.
        if (floorItemInfo.HasLootMetadata)
        {
            item.ItemType = floorItemInfo.ItemType;
        }
        else if (floorItemInfo.DropType == FloorItemDropType.Effect)
        {
            item.ItemType = FloorItemType.Effect;
        }
        // Determine item type from ItemID
        else if (floorItemInfo.ItemID is 0 or 1090000 or 1090010 or 1090020 or 1091000 or 1091010 or 1091020)
            item.ItemType = FloorItemType.Money;
        else if (floorItemInfo.ItemID >= 720653 && floorItemInfo.ItemID <= 720681)
            item.ItemType = FloorItemType.Cps;
        else if (floorItemInfo.DropType == FloorItemDropType.Effect)
            item.ItemType = FloorItemType.Effect;
        else
            item.ItemType = FloorItemType.Item;

        item.RefreshName(itemName);

        _floorItems[floorItemInfo.UID] = item;
        _entities[floorItemInfo.UID] = item;
        OnFloorItemSpawned?.Invoke(item);
        LogFile.Write($"[SpawnFloorItem] UID={item.UID} ItemID={item.ItemID} X={item.X} Y={item.Y} Type={item.ItemType} Name={item.Name}");
        return item;
    }

    /// <summary>
    /// Removes a floor item (picked up or expired).
    /// </summary>
    public void DespawnFloorItem(uint uid)
    {
        // Alive is cleared so any holder of the old object sees it as gone, and a later spawn with
        // this UID builds a new item.
        if (_floorItems.TryRemove(uid, out var item))
            item.Alive = false;
        _entities.TryRemove(uid, out _);
        OnFloorItemDespawned?.Invoke(uid);
        LogFile.Write($"[DespawnFloorItem] UID={uid}");
    }

    /// <summary>
    /// Gets a floor item by UID.
    /// </summary>
    public FloorItem? GetFloorItem(uint uid)
    {
        _floorItems.TryGetValue(uid, out var item);
        return item;
    }

    /// <summary>
    /// Gets floor items at a given tile.
    /// </summary>
    public FloorItem? GetFloorItemAt(int x, int y)
    {
        foreach (var item in _floorItems.Values)
        {
            if (item.X == x && item.Y == y && item.Alive)
                return item;
        }
        return null;
    }

    /// <summary>
    /// Gets any entity by UID.
    /// </summary>
    public Entity? GetEntity(uint uid)
    {
        if (LocalPlayer?.UID == uid)
            return LocalPlayer;
        
        _entities.TryGetValue(uid, out var entity);
        return entity;
    }

    /// <summary>
    /// Checks if a tile is occupied by any entity. O(1) via occupancy cache — no LINQ, no allocation.
    /// </summary>
    public bool IsOccupied(int x, int y, uint ignoreUid = 0)
    {
        var localPlayer = LocalPlayer;
        if (localPlayer != null)
        {
            // The local player is never counted in the cache, so its tile is checked directly.
            if (localPlayer.UID != ignoreUid && localPlayer.X == x && localPlayer.Y == y)
                return true;
        }

        // Use the occupancy cache once instead of scanning the player, NPC,
        // and scene-monster dictionaries once per candidate tile.
        var key = PackCoords(x, y);
        if (!_occupancyCache.TryGetValue(key, out var count) || count <= 0)
            return false;

        // The ignored entity may be the only occupant of the cached tile.
        if (ignoreUid != 0 && count == 1)
        {
            if (_players.TryGetValue(ignoreUid, out var ignoredPlayer) &&
                ignoredPlayer.X == x && ignoredPlayer.Y == y)
                return false;
            if (_npcs.TryGetValue(ignoreUid, out var ignoredNpc) &&
                ignoredNpc.X == x && ignoredNpc.Y == y)
                return false;
            if (_sobNpcs.TryGetValue(ignoreUid, out var ignoredSobNpc) &&
                ignoredSobNpc.X == x && ignoredSobNpc.Y == y)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the set of occupied tiles for pathfinding using occupancy cache — O(cache size). Reuses internal HashSet (no allocation).
    /// </summary>
    public HashSet<(int X, int Y)> GetOccupiedTiles(uint ignoreUid = 0)
    {
        // The same set is returned on every call, so a caller must finish with it before calling
        // again.
        _reusableOccupiedSet ??= new HashSet<(int X, int Y)>();
        _reusableOccupiedSet.Clear();

        // Add local player position (may not be registered otherwise)
        var localPlayer = LocalPlayer;
        if (localPlayer != null && localPlayer.UID != ignoreUid)
            _reusableOccupiedSet.Add(((int)localPlayer.X, (int)localPlayer.Y));

        // Walk the occupancy cache
        foreach (var kvp in _occupancyCache)
        {
            if (kvp.Value > 0)
            {
                // Inverts PackCoords for non-negative coordinates within 0..65535.
                var x = kvp.Key >> 16;
                var y = kvp.Key & 0xFFFF;

                if (ignoreUid != 0 && kvp.Value == 1)
                {
                    // Lookup who the single occupant is — skip if it's our ignored UID
                    if (_players.TryGetValue(ignoreUid, out var p) && p.X == x && p.Y == y) continue;
                    if (_npcs.TryGetValue(ignoreUid, out var n) && n.X == x && n.Y == y) continue;
                    if (_sobNpcs.TryGetValue(ignoreUid, out var m) && m.X == x && m.Y == y) continue;
                }

                _reusableOccupiedSet.Add((x, y));
            }
        }

        return _reusableOccupiedSet;
    }

    /// <summary>
    /// Removes any entity by UID from all collections.
    /// </summary>
    public void RemoveEntity(uint uid)
    {
        if (_players.TryGetValue(uid, out var player))
        {
            player.ClearSkillStatuses();
            if (!player.DeathOccupancyReleased)
                RemoveFromOccupancy(player.X, player.Y);
            _players.TryRemove(uid, out _);
            _entities.TryRemove(uid, out _);
            OnPlayerDespawned?.Invoke(uid);
        }
        else if (_npcs.TryGetValue(uid, out var npc))
        {
            RemoveFromOccupancy(npc.X, npc.Y);
            _npcs.TryRemove(uid, out _);
            _entities.TryRemove(uid, out _);
            OnNpcDespawned?.Invoke(uid);
        }
        else if (_sobNpcs.TryGetValue(uid, out var sobNpc))
        {
            RemoveFromOccupancy(sobNpc.X, sobNpc.Y);
            _sobNpcs.TryRemove(uid, out _);
            _entities.TryRemove(uid, out _);
            OnSobNpcDespawned?.Invoke(uid);
        }
        else if (_floorItems.TryGetValue(uid, out var floorItem))
        {
            floorItem.Alive = false;
            _floorItems.TryRemove(uid, out _);
            _entities.TryRemove(uid, out _);
            OnFloorItemDespawned?.Invoke(uid);
        }
        else
        {
            _entities.TryRemove(uid, out _);
        }
    }

    public bool HandleMonsterLeap(RenraDex.Core.Network.Packets.MsgAction action)
    {
        bool windup =
            action.Action == RenraDex.Core.Network.Packets.MsgAction.ActionType.LeapWindup;
        if (!windup &&
            action.Action != RenraDex.Core.Network.Packets.MsgAction.ActionType.LeapLand)
            return false;

        var monster = GetPlayer(action.Identity);
        if (monster == null || !monster.IsMonster || monster.IsCivilian || monster.IsDead)
            return false;

        // Landing repeats the authoritative destination. If the duplicate
        // arrives while still airborne, never snap over the real arc.
        if (!windup &&
            monster.IsJumping &&
            monster.X == action.X && monster.Y == action.Y &&
            monster.JumpTargetX == action.X && monster.JumpTargetY == action.Y)
            return true;

        // Captured before the windup branch overwrites VisualX, so the landing arc starts from
        // where the monster is drawn.
        float fromX = monster.VisualX;
        float fromY = monster.VisualY;

        var previousX = monster.X;
        var previousY = monster.Y;
        // The logical tile and occupancy move at once on both windup and landing; only the visual
        // arc lags.
        MoveInOccupancy(previousX, previousY, action.X, action.Y);
        monster.X = action.X;
        monster.Y = action.Y;
        monster.TargetX = action.X;
        monster.TargetY = action.Y;
        monster.IsMoving = false;
        monster.MoveProgress = 0;
        monster.IsAttacking = false;
        monster.IsCastingSpell = false;
        monster.AttackTimer = 0;
        monster.AttackAnimationLockTimer = 0;
        monster.QueuedAttackSwings = 0;
        monster.IsBeingHit = false;
        monster.HitTimer = 0;
        monster.JumpHeightOffset = 0;

        if (windup)
        {
            monster.JumpStartX = monster.JumpTargetX = action.X;
            monster.StartX = monster.VisualX = action.X;
            monster.JumpStartY = monster.JumpTargetY = action.Y;
            monster.StartY = monster.VisualY = action.Y;
            monster.IsJumping = false;
            monster.JumpProgress = 0;
            // The windup snaps the monster onto its destination tile and holds it there for 0.4 s
            // before the landing arc.
            monster.MonsterLeapWindupRemaining = 0.4f;

            var target = GetPlayer(action.DwParam);
            if (target != null && (target.X != monster.X || target.Y != monster.Y))
                monster.Direction = RenraDex.Core.Movement.MovementController.GetDirectionTo(
                    monster.X, monster.Y, target.X, target.Y);
            return true;
        }

        monster.MonsterLeapWindupRemaining = 0f;
        monster.JumpStartX = monster.StartX = fromX;
        monster.JumpStartY = monster.StartY = fromY;
        monster.JumpTargetX = action.X;
        monster.JumpTargetY = action.Y;
        var dx = (float)action.X - fromX;
        var dy = (float)action.Y - fromY;
        var dist = MathF.Sqrt(dx * dx + dy * dy);
        var leapMotion = RenraDex.Core.Movement.JumpMotion.ForDistance(dist);
        monster.JumpDuration = leapMotion.Duration;
        // A landing within 0.01 tiles of the drawn position snaps instead of starting a
        // zero-length arc.
        monster.IsJumping = dist > 0.01f;
        monster.JumpProgress = monster.IsJumping ? 0 : 1;
        monster.JumpPeakHeight = monster.IsJumping ? leapMotion.PeakHeight : 0f;
        if (monster.IsJumping)
        {
            monster.Direction = RenraDex.Core.Movement.MovementController.GetDirectionTo(
                (int)MathF.Round(fromX), (int)MathF.Round(fromY), action.X, action.Y);
        }
        else
        {
            monster.VisualX = action.X;
            monster.VisualY = action.Y;
        }
        return true;
    }

    /// <summary>
    /// Returns the heading of a companion's ground motion, or null when the
    /// player has no supported companion motion.
    /// </summary>
    public static (float DirectionX, float DirectionY, bool Valid, int Version)? GetCompanionVisualHeading(Player player)
    {
        if (!RenraDex.Core.Movement.CompanionGroundMotion.Supports(player) ||
            player.CompanionGroundMotion is not { } motion) return null;
        return (
            motion.TangentX,
            motion.TangentY,
            motion.HasTangent,
            motion.DiscontinuityVersion);
    }

    /// <summary>
    /// Handles movement packet (Walk or Run).
    /// </summary>
    public void HandleMovement(RenraDex.Core.Network.Packets.MsgWalk walk)
    {
        var entity = GetPlayer(walk.UID);
        // A dead monster whose corpse no longer holds its tile ignores late
        // movement packets.
        if (entity == null ||
            (entity.IsMonster && entity.IsDead && entity.DeathOccupancyReleased))
            return;
        entity.ClearConfirmedStance();
        // Running value 9 selects run-mode deltas; value 1 below selects the faster tick speed,
        // and the two are independent.
        bool isRun = walk.Running == 9;
        int dx = RenraDex.Core.Network.Packets.MsgWalk.GetDeltaX(walk.Direction, isRun);
        int dy = RenraDex.Core.Network.Packets.MsgWalk.GetDeltaY(walk.Direction, isRun);

        entity.GroundMovementDirection = (ConquerAngle)(byte)(walk.Direction % 8);

        // Always store the true destination using ushort arithmetic.
        // This is the authoritative tile and drives occupancy updates.
        ushort previousX = entity.X;
        ushort previousY = entity.Y;
        // Adding a negative delta to tile 0 wraps through the ushort cast to 65535.
        ushort destX = (ushort)(entity.X + dx);
        ushort destY = (ushort)(entity.Y + dy);
        bool localSelf = LocalPlayer != null && walk.UID == LocalPlayer.UID;
        // A fighting civilian companion keeps facing its combat target.
        bool foreignCivilianCombat = !localSelf && entity.IsCivilian &&
            entity.TransformationID == 0 &&
            entity.Mesh is 50010 or 50020 or 50030 or 50040 &&
            (entity.IsAttacking || entity.IsCastingSpell ||
             entity.CompanionAttackMotionLocked);

        // The local player is already walking to this tile: only confirm it.
        if (localSelf &&
            entity.IsMoving &&
            entity.TargetX == destX &&
            entity.TargetY == destY)
        {
            entity.X = destX;
            entity.Y = destY;
            entity.Direction = (ConquerAngle)(byte)(walk.Direction % 8);
            OnPlayerMoved?.Invoke(entity, walk.Direction);
            return;
        }

        // A monster still in a leap arc starts its walk from the leap destination, not from its
        // mid-air visual position.
        bool monsterLeapWindup = entity.IsMonster && entity.IsJumping;
        float moveStartX = monsterLeapWindup
            ? entity.JumpTargetX
            : entity.VisualX;
        float moveStartY = monsterLeapWindup
            ? entity.JumpTargetY
            : entity.VisualY;

        entity.StartX = moveStartX;
        entity.StartY = moveStartY;
        entity.MonsterLeapWindupRemaining = 0f;
        entity.TargetX = destX;
        entity.TargetY = destY;
        entity.IsMoving = true;
        entity.InterruptAttackForMovement();
        entity.MoveProgress = 0;

        if (!foreignCivilianCombat)
            entity.Direction = (ConquerAngle)(byte)(walk.Direction % 8);

        // Calculate move speed: world tiles per second.
        // Ordinary players step at 10/3 or 20/3; monsters, civilians and
        // run-mode steps use 5 or 8.
        bool runTick = walk.Running == 1;
        // Example: an ordinary walk tick steps at 10/3 tiles per second, about 0.3 s per tile; a
        // run tick at 20/3 takes 0.15 s.
        entity.MoveSpeed = !entity.IsMonster && !entity.IsCivilian && !isRun
            ? runTick ? 20f / 3f : 10f / 3f
            : runTick ? RunSpeed : WalkSpeed;

        // Update occupancy cache once the tile changes.
        // The local player's position is not tracked in the cache.
        if (!localSelf && !entity.DeathOccupancyReleased)
            MoveInOccupancy(previousX, previousY, destX, destY);
        entity.X = destX;
        entity.Y = destY;

        if (!localSelf &&
            CompanionGroundMotion.Supports(entity))
        {
            // Companions follow their own queue of server-given tiles.
            var companion = entity.CompanionGroundMotion ??= new CompanionGroundMotion(
                entity.VisualX, entity.VisualY, entity.MapID);
            if (entity.CompanionAttackMotionLocked ||
                entity.IsAttacking ||
                entity.IsCastingSpell)
            {
                // While attacking, drop queued tiles instead of replaying
                // them as walking steps later.
                companion.Reset(
                    entity.VisualX, entity.VisualY, entity.MapID);
            }
            else
            {
                companion.Enqueue(
                    destX, destY, runTick,
                    entity.VisualX, entity.VisualY, entity.MapID);
            }
            entity.VisualX = companion.X;
            entity.VisualY = companion.Y;
            entity.IsMoving = companion.IsMoving;
        }
        else
        {
            entity.CompanionGroundMotion = null;
        }

        // Only non-run local steps at an ordinary cadence spend leftover time; the remainder is
        // zeroed again after the call because UpdateEntityMovement may set a new one when this
        // step also finishes.
        if (localSelf && !isRun && !entity.UsesSlowMovement &&
            _localGroundFrameRemainder > 0f)
        {
            // Spend the time left over from the previous finished step so
            // the local walk continues without stalling for a frame.
            float remainder = _localGroundFrameRemainder;
            _localGroundFrameRemainder = 0f;
            UpdateEntityMovement(entity, remainder, entity.MoveSpeed);
            _localGroundFrameRemainder = 0f;
        }

        OnPlayerMoved?.Invoke(entity, walk.Direction);
    }

    /// <summary>
    /// Updates entity positions based on movement (call each frame).
    /// </summary>
    public void Update(float deltaTime)
    {
        // Leftover frame time only carries from a step that finished in this frame into a MsgWalk
        // handled before the next Update; older leftovers are dropped here.
        _localGroundFrameRemainder = 0f;
        // Update local player position
        if (LocalPlayer != null)
        {
            if (LocalPlayer.IsJumping)
            {
                UpdateEntityJump(LocalPlayer, deltaTime);
            }
            else if (LocalPlayer.IsMoving)
            {
                UpdateEntityMovement(LocalPlayer, deltaTime, LocalPlayer.MoveSpeed);
            }
        }

        // Update all other players using MoveSpeed
        foreach (var player in _players.Values)
        {
            var motion = player.CompanionGroundMotion;
            if (motion != null)
            {
                // Any drift over 0.02 tiles between the companion motion and the drawn position
                // means something else moved the entity, so the queue is discarded.
                if (!CompanionGroundMotion.Supports(player) ||
                    player.IsJumping || player.IsDead || player.IsKnockedBack ||
                    player.CompanionAttackMotionLocked ||
                    player.IsAttacking || player.IsCastingSpell ||
                    !player.IsMoving ||
                    motion.MapId != player.MapID ||
                    MathF.Abs(motion.X - player.VisualX) > 0.02f ||
                    MathF.Abs(motion.Y - player.VisualY) > 0.02f)
                {
                    // Attack, death, knock-back or a teleport discards the
                    // queued path.
                    motion.Reset(player.VisualX, player.VisualY, player.MapID);
                    player.IsMoving = false;
                    player.MoveProgress = 0f;
                }
            }
            // A dead monster stops any leap where it stands.
            if (player.IsMonster && player.IsDead)
            {
                // The leap is cut short at the logical tile so the corpse does not finish its arc
                // elsewhere.
                if (player.IsJumping || player.MonsterLeapWindupRemaining > 0f)
                {
                    player.IsJumping = false;
                    player.IsMoving = false;
                    player.MoveProgress = 0f;
                    player.JumpHeightOffset = 0f;
                    player.MonsterLeapWindupRemaining = 0f;
                    player.StartX = player.TargetX = player.X;
                    player.StartY = player.TargetY = player.Y;
                    player.VisualX = player.TargetX;
                    player.VisualY = player.TargetY;
                }
            }
            if (player.IsMonster)
            {
                // Counted down even while not jumping, and floored at zero so a long frame never
                // makes it negative.
                player.MonsterLeapWindupRemaining = Math.Max(
                    0f,
                    player.MonsterLeapWindupRemaining - deltaTime);
            }
            if (player.IsJumping)
            {
                UpdateEntityJump(player, deltaTime);
            }
            else if (player.IsMoving)
            {
                UpdateEntityMovement(player, deltaTime, player.MoveSpeed);
            }
        }
    }

    /// <summary>
    /// Advances a jump arc toward its target tile. X/Y and occupancy are
    /// not changed here.
    /// </summary>
    private void UpdateEntityJump(Player player, float deltaTime)
    {
        // Cyclone shortens the jumps of ordinary players.
        float duration = player.JumpDuration > 0f ? player.JumpDuration : 0.6f;
        if (!player.IsMonster && !player.IsCivilian && player.HasStatus(StatusFlags.Cyclone))
            duration *= 0.7f;

        player.JumpProgress += deltaTime / duration;

        if (player.JumpProgress >= 1.0f)
        {
            player.JumpProgress = 1.0f;
            player.IsJumping = false;
            player.VisualX = player.JumpTargetX;
            player.VisualY = player.JumpTargetY;
            player.JumpHeightOffset = 0f;
        }
        else
        {
            // Calculate eased progress for smooth motion
            float clampedT = Math.Clamp(player.JumpProgress, 0f, 1f);
            float easedProgress = EaseOutQuadratic(clampedT);
            
            // Interpolate X/Y position
            player.VisualX = player.JumpStartX + (player.JumpTargetX - player.JumpStartX) * easedProgress;
            player.VisualY = player.JumpStartY + (player.JumpTargetY - player.JumpStartY) * easedProgress;

            // Height follows a half sine over the jump.
            player.JumpHeightOffset = player.JumpPeakHeight * MathF.Sin(clampedT * MathF.PI);
        }
    }

    /// <summary>
    /// Updates a single entity's visual position toward target.
    /// </summary>
    private void UpdateEntityMovement(Player player, float deltaTime, float moveSpeed)
    {
        if (player.IsKnockedBack)
        {
            player.IsMoving = false;
            player.MoveProgress = 0f;
            return;
        }
        // Report each ground step to the jump tracker.
        long movementTick = Environment.TickCount64;
        // Speeds above 6.5 report as running; 20/3 and 8 count, 10/3 and 5 do not.
        player.ModernJump.ObserveGroundMovement(moveSpeed > 6.5f, movementTick);
        // Companions follow their own queued ground path.
        var companionGround = player.CompanionGroundMotion;
        if (companionGround != null &&
            CompanionGroundMotion.Supports(player))
        {
            companionGround.Advance(deltaTime);
            player.VisualX = companionGround.X;
            player.VisualY = companionGround.Y;
            player.IsMoving = companionGround.IsMoving;
            // Companion speed comes from its own queue: 8 when running, else 5.
            player.MoveSpeed = companionGround.Running ? 8f : 5f;
            player.MoveProgress = 0f;
            return;
        }
        float targetSpeed = moveSpeed;
        if (player.IsMonster)
        {
            // Monsters move at a tenth of the tick speed
            targetSpeed = moveSpeed * MonsterSpeedMultiplier;
        }
        else if (player.IsCivilian && !player.CivilianIsFollowing)
        {
            // Unfollowed civilians: slow 1/10 nominal speed
            targetSpeed = moveSpeed * CivilianSpeedMultiplier;
        }
        else if (!player.IsMonster && !player.IsCivilian)
        {
            // Cyclone and Fly speed up ordinary players.
            if (player.HasStatus(StatusFlags.Cyclone))
                targetSpeed *= 1.4f;
            if (player.HasStatus(StatusFlags.Fly))
                targetSpeed *= 1.6f;
        }

        // Ordinary player cadences apply the local or approved locomotion tuning.
        bool communalTick = !player.UsesSlowMovement &&
            (moveSpeed == 10f / 3f || moveSpeed == 20f / 3f);
        if (communalTick)
        {
            var tuning = ReferenceEquals(player, LocalPlayer)
                ? LocalLocomotionTuning
                : player.ApprovedLocomotionTuning;
            targetSpeed *= tuning.Movement(
                moveSpeed == 20f / 3f,
                PlayerLocomotionTuning.IsScreenDiagonal(
                    player.GroundMovementDirection ?? player.Direction));
        }

        // The local player moves at constant speed and carries leftover
        // frame time into the next step.
        bool ordinaryLocalCadence = ReferenceEquals(player, LocalPlayer) && communalTick;
        if (ordinaryLocalCadence)
        {
            // Chebyshev distance, so a diagonal step counts as one tile like a straight one.
            float distance = MathF.Max(
                MathF.Abs(player.TargetX - player.VisualX),
                MathF.Abs(player.TargetY - player.VisualY));
            float frameTiles = deltaTime * targetSpeed;
            if (distance <= frameTiles)
            {
                // Keep the unused part of this frame for the next step.
                if (ReferenceEquals(player, LocalPlayer) && targetSpeed > 0f)
                    _localGroundFrameRemainder =
                        MathF.Max(0f, deltaTime - (distance / targetSpeed));
                player.VisualX = player.TargetX;
                player.VisualY = player.TargetY;
                player.IsMoving = false;
                player.MoveProgress = 0f;
                return;
            }

            // Moves a fixed number of tiles per frame along the straight line to the target.
            player.VisualX += ((player.TargetX - player.VisualX) / distance) * frameTiles;
            player.VisualY += ((player.TargetY - player.VisualY) / distance) * frameTiles;
            float startDistance = MathF.Max(
                MathF.Abs(player.TargetX - player.StartX),
                MathF.Abs(player.TargetY - player.StartY));
            // MoveProgress here is only a display fraction of the step; the position comes from
            // constant-speed motion above.
            player.MoveProgress = startDistance > 0f
                ? Math.Clamp(1f - ((distance - frameTiles) / startDistance), 0f, 1f)
                : 0f;
            return;
        }

        // Outside the local cadence, MoveProgress is a 0..1 fraction, so speed is in steps per
        // second; at 5 with the 0.1 monster multiplier a step takes 2 s.
        player.MoveProgress += deltaTime * targetSpeed;

        if (player.MoveProgress >= 1.0f)
        {
            player.VisualX = player.TargetX;
            player.VisualY = player.TargetY;
            player.IsMoving = false;
            player.MoveProgress = 0;
        }
        else
        {
            float t = Math.Clamp(player.MoveProgress, 0f, 1f);
            // Monster walks use zero-velocity Smootherstep; other movement
            // is linear.
            float easedT = player.IsMonster
                ? EaseInOutSmootherstep(t)
                : t;

            player.VisualX = player.StartX + (player.TargetX - player.StartX) * easedT;
            player.VisualY = player.StartY + (player.TargetY - player.StartY) * easedT;
        }
    }

    /// <summary>
    /// Smoothstep easing: t * t * (3 - 2 * t). Starts slow, ends slow.
    /// </summary>
    private static float EaseInOutSmoothstep(float t)
    {
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Smootherstep easing: t * t * t * (t * (t * 6 - 15) + 10). C2-continuous with zero velocity at both ends.
    /// Used for monster walks.
    /// </summary>
    private static float EaseInOutSmootherstep(float t)
    {
        return t * t * t * (t * (t * 6f - 15f) + 10f);
    }

    /// <summary>
    /// Cubic ease-out: fast start, decelerating finish. 1 - (1-t)^3
    /// </summary>
    private static float EaseOutCubic(float t)
    {
        float oneMinusT = 1f - t;
        return 1f - oneMinusT * oneMinusT * oneMinusT;
    }

    private static float EaseOutQuadratic(float t)
    {
        float oneMinusT = 1f - t;
        return 1f - oneMinusT * oneMinusT;
    }

    /// <summary>
    /// Clears all entities (used on map change).
    /// </summary>
    public void Clear()
    {
        foreach (var player in _players.Values)
            player.ClearSkillStatuses();
        _players.Clear();
        _npcs.Clear();
        _sobNpcs.Clear();
        _floorItems.Clear();
        _entities.Clear();
        // Occupancy is dropped with the entities; nothing here needs to be kept across a map
        // change.
        _occupancyCache.Clear();
        _reusableOccupiedSet?.Clear();
    }
}
