namespace RenraDex.Core.Models.Entities;

/// <summary>
/// PK mode of the local player; sent to the server as a byte by MsgAction.CreateSetPkMode.
/// </summary>
public enum PKMode : byte
{
    Peace = 0,
    Capture = 1,
    Team = 2,
    PK = 3,
    Guild = 4,
    Revenge = 5,
    Jiang = 6,
    CS = 7,
    Union = 8
}
