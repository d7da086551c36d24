namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Action packet (10010) - body layout
/// Offset  Type      Meaning
/// 0x00    uint      Identity (source)
/// 0x04    uint      Data (target identity for view, etc.)
/// 0x08    uint      Param2
/// 0x0C    uint      Timestamp
/// 0x10    ushort    ActionType
/// 0x12    ushort    Direction
/// 0x14    ushort    UX
/// 0x16    ushort    UY
/// 0x18    uint      Argument1
/// 0x1C    uint      Argument2
/// 0x20    ushort    Attribute
/// </summary>
public class MsgAction
{
    public const ushort PacketId = 10010;

    public uint ObjId { get; set; }           // 0x00: ObjId / Identity
    public uint DwParam { get; set; }         // 0x04: DwParam / Data
    public uint DwParam2 { get; set; }        // 0x08: Param2
    public uint Timestamp { get; set; }       // 0x0C: Timestamp
    public ActionType Action { get; set; }    // 0x10: Action type
    public ushort Facing { get; set; }        // 0x12: Direction
    public ushort X { get; set; }             // 0x14: UX
    public ushort Y { get; set; }             // 0x16: UY
    public uint DwParam3 { get; set; }        // 0x18: Argument1
    public uint DwParam4 { get; set; }        // 0x1C: Argument2
    public ushort WParam5 { get; set; }       // 0x20: Attribute

    // Alias for compatibility with handlers
    public uint Identity { get => ObjId; set => ObjId = value; }
    public uint Data { get => DwParam; set => DwParam = value; }
    public ushort Direction { get => Facing; set => Facing = value; }

    // Jump target packed into Data: low word = x, high word = y
    public ushort JumpTargetX => (ushort)(DwParam & 0xFFFF);
    /// <summary>
    /// Inverse of the packing in CreateJump: for Data 0x00C80064, X is 100 and Y is 200.
    /// </summary>
    public ushort JumpTargetY => (ushort)(DwParam >> 16);

    /// <summary>
    /// Reads the 34-byte body in the order of the layout table. ToBytes must write the same order
    /// for round trips to hold.
    /// </summary>
    public static MsgAction Parse(byte[] data)
    {
        var reader = new PacketReader(data);
        return new MsgAction
        {
            ObjId = reader.ReadUInt32(),
            DwParam = reader.ReadUInt32(),
            DwParam2 = reader.ReadUInt32(),
            Timestamp = reader.ReadUInt32(),
            Action = (ActionType)reader.ReadUInt16(),
            Facing = reader.ReadUInt16(),
            X = reader.ReadUInt16(),
            Y = reader.ReadUInt16(),
            DwParam3 = reader.ReadUInt32(),
            DwParam4 = reader.ReadUInt32(),
            WParam5 = reader.ReadUInt16()
        };
    }

    public byte[] ToBytes()
    {
        var w = new PacketWriter(PacketId);
        w.Write(ObjId);
        w.Write(DwParam);
        w.Write(DwParam2);
        w.Write(Timestamp);
        w.Write((ushort)Action);
        w.Write(Facing);
        w.Write(X);
        w.Write(Y);
        w.Write(DwParam3);
        w.Write(DwParam4);
        w.Write(WParam5);
        return w.Finalize();
    }

    // Helper methods for common actions

    public static MsgAction CreateSetLocation(uint playerUid, uint mapId, ushort x, ushort y)
    {
        return new MsgAction
        {
            ObjId = playerUid,
            DwParam = mapId,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.SetLocation,
            Facing = 0,
            X = x,
            Y = y,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
    }

    public static MsgAction CreateConfirmAssociates(uint playerUid)
    {
        return new MsgAction
        {
            ObjId = playerUid,
            DwParam = 0,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.ConfirmAssociates,
            Facing = 0,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
    }

    public static MsgAction CreateConfirmProficiencies(uint playerUid)
    {
        return new MsgAction
        {
            ObjId = playerUid,
            DwParam = 0,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.ConfirmProficiencies,
            Facing = 0,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
    }

    public static MsgAction CreateConfirmSpells(uint playerUid)
    {
        return new MsgAction
        {
            ObjId = playerUid,
            DwParam = 0,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.ConfirmSpells,
            Facing = 0,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
    }

    public static MsgAction CreateConfirmGuild(uint playerUid)
    {
        return new MsgAction
        {
            ObjId = playerUid,
            DwParam = 0,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.ConfirmGuild,
            Facing = 0,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
    }

    public static MsgAction CreateViewEquipment(uint requesterUid, uint targetUid)
    {
        return new MsgAction
        {
            ObjId = requesterUid,      // Who is requesting
            DwParam = targetUid,       // Who is being viewed
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.ViewEquipment,
            Facing = 0,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
    }

    public static MsgAction CreateCompleteLogin(uint playerUid)
    {
        return new MsgAction
        {
            ObjId = playerUid,
            DwParam = 0,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.CompleteLogin,
            Facing = 0,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
    }

    public static MsgAction CreateJump(uint playerUid, ushort targetX, ushort targetY, ushort direction)
    {
        // The Jump payload is two 16-bit Cartesian coordinates packed into
        // MsgAction.Data: low word = x, high word = y.
        return new MsgAction
        {
            ObjId = playerUid,
            DwParam = ((uint)targetY << 16) | targetX,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.Jump,
            Facing = direction,
            X = targetX,
            Y = targetY,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
    }

    public static MsgAction CreateChangeDirection(uint playerUid, ushort direction)
    {
        return new MsgAction
        {
            ObjId = playerUid,
            DwParam = direction,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.ChangeDirection,
            Facing = direction,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
    }

    /// <summary>
    /// Revive user (Action = 94)
    /// </summary>
    public static byte[] CreateRevive(uint playerUid, ushort x, ushort y, uint reviveHere)
    {
        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = reviveHere,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.Revive,
            Facing = 0,
            X = x,
            Y = y,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
        return action.ToBytes();
    }

    /// <summary>
    /// Ghost state (Action = 145)
    /// </summary>
    public static byte[] CreateGhost(uint playerUid, ushort x, ushort y)
    {
        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = 0,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.Ghost,
            Facing = 0,
            X = x,
            Y = y,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
        return action.ToBytes();
    }

    /// <summary>
    /// Map change; the coordinates are also packed into Data (low word = x, high word = y).
    /// </summary>
    public static byte[] CreateChangeMap(uint playerUid, ushort x, ushort y)
    {
        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = ((uint)y << 16) | x,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.ChangeMap,
            Facing = 0,
            X = x,
            Y = y,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
        return action.ToBytes();
    }

    /// <summary>
    /// Collect material from a butcher-able corpse (Action = 448). The corpse
    /// identity is the monster's corpse UID, carried in DwParam.
    /// </summary>
    public static byte[] CreateButcherCorpse(uint playerUid, uint monsterUid)
    {
        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = monsterUid,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.ButcherCorpse,
            Facing = 0,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
        return action.ToBytes();
    }

    /// <summary>
    /// Sit (DwParam = 250) or stand (DwParam = 0) for the local character.
    /// </summary>
    public static byte[] CreateChangeStance(uint playerUid, bool sitting)
    {
        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = sitting ? 250u : 0u,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.ChangeStance,
            Facing = 0,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
        return action.ToBytes();
    }

    /// <summary>
    /// Shares ChangeStance with sit and stand, with the dance value in Data. Only 2 through 8 are
    /// accepted, which keeps dances apart from 0 (stand) and 250 (sit). Unset fields remain 0.
    /// </summary>
    public static byte[] CreateLearnedDance(uint playerUid, uint authoredAction, ushort x, ushort y, ushort facing)
    {
        if (authoredAction < 2u
            || authoredAction > 8u)
            throw new ArgumentOutOfRangeException(nameof(authoredAction));

        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = authoredAction,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.ChangeStance,
            Facing = facing,
            X = x,
            Y = y
        };
        return action.ToBytes();
    }

    /// <summary>
    /// Collect firewood (Action = 449). Wood is a
    /// Penitentiary fire-making prerequisite.
    /// </summary>
    public static byte[] CreateCollectWood(uint playerUid, ushort x, ushort y)
    {
        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = 0,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.CollectWood,
            Facing = 0,
            X = x,
            Y = y,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
        return action.ToBytes();
    }

    /// <summary>
    /// Collect water (Action = 450). Water is a
    /// Penitentiary fire-making prerequisite.
    /// </summary>
    public static byte[] CreateCollectWater(uint playerUid, ushort x, ushort y)
    {
        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = 0,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.CollectWater,
            Facing = 0,
            X = x,
            Y = y,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
        return action.ToBytes();
    }

    /// <summary>
    /// Make fire (Action = 451) from collected wood and water.
    /// </summary>
    public static byte[] CreateMakeFire(uint playerUid, ushort x, ushort y)
    {
        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = 0,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.MakeFire,
            Facing = 0,
            X = x,
            Y = y,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
        return action.ToBytes();
    }

    /// <summary>
    /// Request vendor mode, allowing the server to verify stall prerequisites.
    /// </summary>
    public static byte[] CreateStartVendor(uint playerUid)
    {
        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = 0,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.StartVendor,
            Facing = 0,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
        return action.ToBytes();
    }

    /// <summary>Terminate stall presentation.</summary>
    public static byte[] CreateStopVending(uint playerUid)
    {
        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = 0,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.StopVending,
            Facing = 0,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
        return action.ToBytes();
    }

    /// <summary>PK mode: 0=Peace,1=Tournament,2=Server,3=Party,4=Kill,5=Personal,6=NoticeTeamLeader,7=NoticePkCount.</summary>
    public static byte[] CreateSetPkMode(uint playerUid, byte pkMode)
    {
        var action = new MsgAction
        {
            ObjId = playerUid,
            DwParam = pkMode,
            DwParam2 = 0,
            Timestamp = (uint)Environment.TickCount,
            Action = ActionType.SetPkMode,
            Facing = 0,
            X = 0,
            Y = 0,
            DwParam3 = 0,
            DwParam4 = 0,
            WParam5 = 0
        };
        return action.ToBytes();
    }

    public enum ActionType : ushort
    {
        None = 0,
        SetLocation = 74,           // MapLoadComplete - notifies server we're on the map
        Hotkeys = 75,               // Hotkeys configuration
        ConfirmAssociates = 76,     // Confirm associates/friends list
        ConfirmProficiencies = 77,  // Confirm weapon proficiencies
        ConfirmSpells = 78,         // Confirm learned spells
        ChangeDirection = 79,       // Change facing direction
        ChangeStance = 81,          // Sit/stand and learned dances
        ChangeMap = 85,             // Map change
        Teleport = 86,              // Scroll/teleport
        Leveled = 92,               // Level up notification
        Revive = 94,                // Resurrection
        DeleteCharacter = 95,       // Marks character for deletion
        SetPkMode = 96,             // PK mode change
        ConfirmGuild = 97,          // Confirm guild info
        Mining = 99,                // Begin mining action
        LocationTeamLeader = 101,   // Team leader location
        RequestEntity = 102,        // Request entity info (view info)
        SetMapColor = 104,          // Map color scheme (day/night)
        TeamSearchForMember = 106,  // Team member search / "Attempting to join your team"
        RemoveSpell = 109,          // Spell removal confirmation
        StartVendor = 111,          // Start selling items
        StopVending = 114,          // Stop selling items
        OpenCustom = 116,           // Open custom dialog/window
        ViewEquipment = 117,        // REQUEST player equipment (we send this)
        EndTransformation = 118,    // End transformation/polymorph
        EndFly = 120,               // End flying state
        ViewEnemyInfo = 123,        // Request enemy information
        OpenDialog = 126,           // Open dialog from interactable entity
        CompleteLogin = 132,        // Login complete notification
        ReviveMonster = 134,        // Monster revival
        RemoveEntity = 135,         // Remove entity from client
        Jump = 137,                 // Jump/leap action
        Ghost = 145,                // Set ghost state (soul form)
        ViewFriendInfo = 148,       // Request friend information
        ChangeFace = 151,           // Change face/paperdoll
        TradePartnerInfo = 152,     // Request trade partner information
        CountDown = 159,            // Countdown timer
        OpenGuiNpc = 160,           // Open GUI for NPC
        Away = 161,                 // Away/AFK status
        AutoPatcher = 162,          // Auto-patcher notification
        AbortMagic = 163,           // Cancel current action/spell cast
        Pick = 164,                 // Pick/grab item
        DragonBall = 165,           // Dragon ball collection notification
        PokerTeleporter = 167,      // Poker teleporter effect
        /// <summary>
        /// The enum is not in numeric order, so add new values by number rather than by position.
        /// </summary>
        FlashStep = 156,
        ClikerON = 171,
        ClikerEntry = 172,
        SetAppearanceType = 178,
        PoketTableBet = 234,        // Pocket table bet
        AllowAnimation = 251,       // Allow animation playback
        UpdateSpell = 252,          // Spell list update
        UpdateProf = 253,           // Proficiency update
        CreditGifts = 255,          // Credit gifts received
        UpdateInventorySash = 256,  // Inventory/sash update
        QuerySpawn = 310,           // Spawn query
        QueryEquipment = 408,       // Equipment query (alternative)
        BeginSteedRace = 401,       // Begin steed racing
        FinishSteedRace = 402,      // Finish steed racing
        RemoveTrap = 434,           // Remove trap
        SubmitGoldBrick = 436,      // Submit gold brick for bars conversion
        AddBlackList = 440,         // Add to blacklist
        RemoveBlackList = 441,      // Remove from blacklist
        DrawStory = 443,            // Draw story
        PetAttack = 447,            // Pet attack command
        ButcherCorpse = 448,        // Butcher (collect material from) a corpse UID in DwParam
        CollectWood = 449,          // Collect firewood (Penitentiary fire-making prerequisite)
        CollectWater = 450,         // Collect water (Penitentiary fire-making prerequisite)
        MakeFire = 451,             // Ignite fire consuming wood+water
        LeapWindup = 452,           // Penitentiary: wood-sprite leap telegraph
        LeapLand = 453,             // Penitentiary: wood-sprite leap landing
        ConfirmStance = ChangeStance, StudyAllSpells = ConfirmSpells, StudySpell = UpdateSpell, OpenBooth = StartVendor, MonsterLeapTo = LeapWindup, MonsterLeapToAtk = LeapLand
    }
}
