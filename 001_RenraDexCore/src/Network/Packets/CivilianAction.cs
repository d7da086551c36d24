namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Which civilian action a packet is. Carried inside a
/// <see cref="GamePackets.CivilianAction"/> (ID 1162) packet.
/// </summary>
public enum CivilianAction : byte
{
    Query            = 0,
    Hire             = 1,
    Dismiss          = 2,
    ToggleFollow     = 3,
    ToggleHunt       = 4,
    ToggleLoot       = 5,
    ToggleButcher    = 6,
    CompanionChat    = 7,
    CompanionAdvice  = 8,
    CompanionStatus  = 9,
    CompanionConfigure  = 10,
    // Short names the companion menu uses.
    Follow = ToggleFollow, Hunt = ToggleHunt, Loot = ToggleLoot, Butcher = ToggleButcher,
    /// <summary>
    /// 255 is the largest value the byte backing type holds, so it sits apart from the contiguous
    /// 0–10 range of player-requested actions.
    /// </summary>
    StateSync           = 255,
}
