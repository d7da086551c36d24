namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Eight facing directions in the order of the walk delta tables (MsgWalk.DeltaX/DeltaY),
/// so a direction byte from a packet casts straight to this enum.
/// </summary>
public enum ConquerAngle : byte
{
    SouthWest = 0,
    West = 1,
    NorthWest = 2,
    North = 3,
    NorthEast = 4,
    East = 5,
    SouthEast = 6,
    South = 7
}
