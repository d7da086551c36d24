namespace RenraDex.Core.Network.Packets;

/// <summary>
/// MsgString (1015) — Generic string packet supporting multiple types
/// </summary>
public class MsgString
{
    public const ushort PacketId = 1015;
    
    public enum StringType : byte
    {
        Fireworks = 1,
        GuildName = 3,
        Spouse = 6,
        LocationEffect = 9,
        Effect = 10,
        GuildList = 11,
        Unknown = 13,
        ViewEquipSpouse = 16,
        StartGamble = 17,
        EndGamble = 18,
        Sound = 20,
        GuildAllies = 21,
        GuildEnemies = 22,
        WhisperDetails = 26,
        ServerName = 61,
        OnJump = LocationEffect, EffectToOwner = Effect, Music = Sound
    }
    
    public uint UID { get; set; }
    public ushort X { get; set; }
    public ushort Y { get; set; }
    public StringType Type { get; set; }
    public string[] Strings { get; set; } = Array.Empty<string>();
    
    public static MsgString Parse(byte[] data)
    {
        var reader = new PacketReader(data);
        
        var msg = new MsgString();
        
        var uid = reader.ReadUInt32();
        msg.Type = (StringType)reader.ReadUInt8();
        
        // LocationEffect uses X:Y in UID, others use actual UID
        if (msg.Type == StringType.LocationEffect)
        {
            msg.X = (ushort)(uid & 0xFFFF);
            msg.Y = (ushort)(uid >> 16);
        }
        else
        {
            // For other types UID holds the field and X and Y stay zero; for LocationEffect UID
            // stays zero.
            msg.UID = uid;
        }
        
        msg.Strings = reader.ReadStringList();
        return msg;
    }
    
    /// <summary>
    /// Get sound path for Sound type strings
    /// </summary>
    public string? GetSoundPath()
    {
        // Returns null, not an empty string, when the type differs or there are no strings.
        if (Type != StringType.Sound || Strings.Length == 0) return null;
        return Strings[0];
    }
    
    /// <summary>
    /// Get effect file name for Effect type strings
    /// </summary>
    public string? GetEffectName()
    {
        if (Type != StringType.Effect || Strings.Length == 0) return null;
        return Strings[0];
    }
}
