namespace RenraDex.Core.Models.Items;

/// <summary>
/// Gem set in an item socket, numbered as MsgItem.GemType so a packet value casts straight across,
/// but for None: an open socket without a gem (255), which the GM window labels apart from 0, no socket.
/// </summary>
public enum GemType : byte
{
    None = 255,
    NormalPhoenixGem = 1,
    RefinedPhoenixGem = 2,
    SuperPhoenixGem = 3,
    NormalDragonGem = 11,
    RefinedDragonGem = 12,
    SuperDragonGem = 13,
    NormalFuryGem = 21,
    RefinedFuryGem = 22,
    SuperFuryGem = 23,
    NormalRainbowGem = 31,
    RefinedRainbowGem = 32,
    SuperRainbowGem = 33,
    NormalKylinGem = 41,
    RefinedKylinGem = 42,
    SuperKylinGem = 43,
    NormalVioletGem = 51,
    RefinedVioletGem = 52,
    SuperVioletGem = 53,
    NormalMoonGem = 61,
    RefinedMoonGem = 62,
    SuperMoonGem = 63,
    NormalTortoiseGem = 71,
    RefinedTortoiseGem = 72,
    SuperTortoiseGem = 73,
    NormalThunderGem = 101,
    RefinedThunderGem = 102,
    SuperThunderGem = 103,
    NormalGloryGem = 121,
    RefinedGloryGem = 122,
    SuperGloryGem = 123,
}
