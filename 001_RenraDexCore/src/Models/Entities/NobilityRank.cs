namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Player nobility rank. Determines the nobility aura icon shown over the player.
/// </summary>
public enum NobilityRank : byte
{
    Serf = 0,
    Knight = 3,
    Baron = 6,
    Earl = 9,
    Duke = 10,
    Prince = 11,
    King = 12
}
