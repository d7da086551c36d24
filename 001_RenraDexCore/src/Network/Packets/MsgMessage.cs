namespace RenraDex.Core.Network.Packets;


/// <summary>
/// Chat message packet - sent by clients for chat
/// Structure:
/// - [0-3]: Message color (uint32)
/// - [4-5]: Mode/Channel (uint16)
/// - [6-7]: Style flags (uint16)
/// - [8-11]: MessageUID1 (uint32)
/// - [12-15]: MessageUID2 (uint32)
/// - [16-19]: Mesh (uint32)
/// - [20+]: Strings (From, To, Reserve, Message)
/// </summary>
public class MsgMessage
{
    public const ushort PacketId = 1004;

    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Message { get; set; } = "";
    public ChatMode Mode { get; set; }
    public MsgColor Color { get; set; }
    public ushort StyleFlags { get; set; } // Style flags bitmask
    public uint MessageUID1 { get; set; }
    public uint MessageUID2 { get; set; }
    public uint Mesh { get; set; }

    public static MsgMessage Parse(byte[] data)
    {
        var reader = new PacketReader(data);
        var message = new MsgMessage();
        
        // Header already parsed by GameMessage
        message.Color = (MsgColor)reader.ReadUInt32();
        message.Mode = (ChatMode)reader.ReadUInt16();
        message.StyleFlags = reader.ReadUInt16();
        message.MessageUID1 = reader.ReadUInt32();
        message.MessageUID2 = reader.ReadUInt32();
        message.Mesh = reader.ReadUInt32();
        
        // Read string list: From, To, Reserve, Message
        var strings = reader.ReadStringList();
        if (strings.Length >= 1) message.From = strings[0];
        if (strings.Length >= 2) message.To = strings[1];
        // A message is taken only when all four strings are present; with three or fewer it stays
        // empty.
        if (strings.Length >= 4) message.Message = strings[3]; // Index 2 is Reserve (ignored)
        
        return message;
    }

    public byte[] ToBytes()
    {
        var writer = new PacketWriter(MsgMessage.PacketId);
        writer.Write((uint)Color);           // Offset 8: Color
        writer.Write((ushort)Mode);           // Offset 12: Type
        writer.Write(StyleFlags);             // Offset 14: Style flags
        writer.Write(MessageUID1);            // Offset 16: MessageUid1
        writer.Write(MessageUID2);            // Offset 20: MessageUid2
        writer.Write(Mesh);                   // Offset 24: Mesh
        // An empty Reserve string keeps Message in the fourth slot, where Parse expects it.
        writer.Write(new[] { From, To, "", Message }); // Offset 28+: Strings
        return writer.Finalize();
    }

    /// <summary>
    /// Exact, case-sensitive matches on the message text.
    /// </summary>
    public bool IsNewRoleMessage => Message == "NEW_ROLE";
    public bool IsAnswerOkMessage => Message == "ANSWER_OK";

    /// <summary>
    /// Message mode / chat channel
    /// </summary>
    public enum ChatMode : ushort
    {
        Talk = 2000,               // Standard chat
        Whisper = 2001,            // Private whisper
        Team = 2003,              // Team chat
        Guild = 2004,             // Guild chat
        TopLeftSystem = 2005,          // System messages
        Clan = 2006,             // Clan chat
        /// <summary>
        /// Same value as Talk, so casting 2000 cannot tell the two apart, and ToString returns one
        /// of them.
        /// </summary>
        System = 2000,           // Alias of Talk
        Friend = 2009,          // Friend chat
        Center = 2011,           // System message center screen
        TopLeft = 2012,          // Top left message
        Die = 2013,              // Death message
        Service = 2014,          // Service message
        Tip = 2015,              // Tip message
        CrossServerIcon = 2016,  // Cross server icon
        GmBroadcast = 2017,      // GM broadcast
        World = 2021,            // World chat
        Qualifier = 2022,        // Qualifier message
        Study = 2024,            // Study chat
        Ally = 2025,             // Ally chat
        JianHu = 2026,           // JianHu chat
        InnerPower = 2027,       // Inner power chat
        
        PopUp = 2100,            // Popup message
        Dialog = 2101,           // Dialog message
        VendorHawk = 2104,       // Vendor broadcast
        Website = 2105,          // Website message
        FirstRightCorner = 2108, // First right corner
        ContinueRightCorner = 2109,  // Continue right corner
        SystemWhisper = 2110,    // System whisper
        GuildAnnouncement = 2111, // Guild announcement
        Agate = 2115,            // Agate message
        CrosTheServer = 2402,    // Cross server
        BroadcastMessage = 2500, // System broadcast
        Monster = 2600,          // Monster message
        GM = Talk,               // GM "!" commands travel as talk lines
        Party = Team,            // party lines travel as team chat
    }
    
    public enum MsgColor : uint
    {
        /// <summary>
        /// Values read as 0xRRGGBB. Example: red is 0xFF0000.
        /// </summary>
        white = 16777215,
        red = 16711680,
        blue = 255,
        black = 0,
        green = 65280,
        yellow = 16776960,
        orange = 16753920,
        purple = 8388736,
        system = 65535,
        // Names the UI reads for the same colours; system is cyan and Default is white.
        White = white, Red = red, Blue = blue, Green = green, Yellow = yellow, Orange = orange, Purple = purple, Cyan = system, Default = white
    }
}
