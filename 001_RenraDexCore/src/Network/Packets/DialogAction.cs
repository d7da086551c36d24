namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Sub-types for MsgDialog packets (<see cref="GamePackets.NpcDialog"/>).
/// </summary>
public enum DialogAction : byte
{
    Dialog    = 1,
    Option    = 2,
    Input     = 3,
    Avatar    = 4,
    Voice     = 5,
    MessageBox = 6,
    /// <summary>
    /// The jump from 6 to 100 leaves room for new sub-types; this value must stay unchanged for the
    /// close signal to match.
    /// </summary>
    Finish    = 100, // the server's "close the dialog" signal
    Text = Dialog
}
