namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Client-to-server NPC dialog response (MsgTaskDialog, type 2032).
/// </summary>
public class MsgNpcReply
{
    /// <summary>
    /// Shares type 2032 with MsgNpcDialog; direction alone tells them apart.
    /// </summary>
    public const ushort PacketId = 2032;

    /// <summary>Reply kinds, numbered as the dialog's Option and Input actions.</summary>
    public enum InteractionType : byte { NormalDialog = (byte)DialogAction.Option, StringInput = (byte)DialogAction.Input }

    /// <summary>UID of the NPC the player is talking to.</summary>
    public uint NpcUID { get; set; }

    /// <summary>Which option button was pressed.</summary>
    public byte OptionID { get; set; }

    /// <summary>Task ID associated with this dialog exchange.</summary>
    public byte TaskID { get; set; }

    /// <summary>NPC mesh value (uint16).</summary>
    public ushort Mesh { get; set; }

    /// <summary>Interaction type.</summary>
    public byte InteractType { get; set; }

    /// <summary>Dialog action.</summary>
    public byte Action { get; set; }

    /// <summary>
    /// Player's typed text input.
    /// </summary>
    public string Input { get; set; } = string.Empty;

    public byte[] ToBytes()
    {
        var w = new PacketWriter(MsgNpcReply.PacketId);
        w.Write(NpcUID);
        // The write order is NpcUID, Mesh, OptionID, InteractType, Action; TaskID is never
        // written.
        w.Write(Mesh);
        w.Write(OptionID);
        w.Write(InteractType);
        w.Write(Action);

        // Append the string length byte + string.
        var inputBytes = string.IsNullOrEmpty(Input)
            ? Array.Empty<byte>()
            : System.Text.Encoding.ASCII.GetBytes(Input);
        // A one-byte length wraps past 255 (300 becomes 44), while all the bytes are still
        // written.
        w.Write((byte)inputBytes.Length);
        if (inputBytes.Length > 0)
            w.WriteBytes(inputBytes);

        return w.Finalize();
    }
}
