namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Server-to-client NPC dialog packet (MsgTaskDialog, type 2032).
/// </summary>
public class MsgNpcDialog
{
    public const ushort PacketId = 2032;

    /// <summary>NPC UID in the world — identifies which NPC sent this dialog.</summary>
    public uint Data { get; set; }

    /// <summary>Maximum input field length.</summary>
    public ushort InputMaxLength { get; set; }

    /// <summary>Option ID.</summary>
    public byte OptionID { get; set; }

    /// <summary>Dialog action type — determines what popup the client should show.</summary>
    public DialogAction Action { get; set; }

    /// <summary>Dialog body text (first string).</summary>
    public string Text { get; set; } = string.Empty;

    public static MsgNpcDialog Parse(byte[] data)
    {
        var reader = new PacketReader(data);
        var msg = new MsgNpcDialog
        {
            Data           = reader.ReadUInt32(),
            InputMaxLength = reader.ReadUInt16(),
            OptionID       = reader.ReadUInt8(),
            Action         = (DialogAction)reader.ReadUInt8(),
        };

        // Strings are read only when more than 8 bytes remain after the fixed fields; 8 or fewer
        // leaves Text empty.
        if (data.Length - reader.Position - 8 > 0)
        {
            var strings = reader.ReadStringList();
            // An empty first string leaves Text as empty rather than overwriting it.
            if (strings.Length > 0 && !string.IsNullOrEmpty(strings[0]))
                msg.Text = strings[0];
        }

        return msg;
    }
}
