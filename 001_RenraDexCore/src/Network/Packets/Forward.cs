using System.Text;
namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Login response packet (1055) - Forward format containing server IP and port
/// </summary>
public class Forward
{
    public const ushort PacketId = 1055;
    public const int PacketSize = 32;

    public uint Identifier { get; set; }
    public uint StateOrType { get; set; }     // uint at offset 8
    public string IP { get; set; } = string.Empty;         // 16 bytes string at offset 12
    public int Port { get; set; }                // int at offset 28

    /// <summary>
    /// Check if login was successful
    /// </summary>
    public bool IsSuccess => Port != 0 && !string.IsNullOrEmpty(IP);

    /// <summary>
    /// Get error type if login failed
    /// Common Conquer Online error codes:
    /// 1 = Invalid information (wrong username/password)
    /// 2 = Ready (success)
    /// 57 = Wrong account
    /// 59 = Servers not configured
    /// 73 = Invalid authentication protocol
    /// 25 = Account banned
    /// </summary>
    public ForwardType ErrorType => (ForwardType)(byte)StateOrType;

    /// <summary>
    /// Deserialize a Forward packet from bytes
    /// </summary>
    public static Forward Deserialize(byte[] buffer)
    {
        // Anything past 32 bytes is ignored. The size field at offset 0 is read but not checked.
        if (buffer.Length < PacketSize)
        {
            throw new ArgumentException($"Buffer too small for Forward packet. Expected {PacketSize}, got {buffer.Length}");
        }

        var size = BitConverter.ToUInt16(buffer, 0);
        var type = BitConverter.ToUInt16(buffer, 2);
        
        if (type != PacketId)
        {
            throw new ArgumentException($"Invalid packet ID. Expected {PacketId}, got {type}");
        }

        var forward = new Forward
        {
            Identifier = BitConverter.ToUInt32(buffer, 4),
            StateOrType = BitConverter.ToUInt32(buffer, 8)  // error byte at offset 8
        };

        // IP at offset 12 (16 bytes)
        var ipBytes = new byte[16];
        Array.Copy(buffer, 12, ipBytes, 0, 16);
        // The IP is a zero-padded ASCII field; trailing NULs are removed. An all-zero field gives
        // an empty IP and so a failed login.
        forward.IP = Encoding.ASCII.GetString(ipBytes).TrimEnd('\0');

        // Port at offset 28 (4 bytes)
        forward.Port = BitConverter.ToInt32(buffer, 28);

        return forward;
    }

    /// <summary>
    /// Get human-readable error message
    /// </summary>
    public string GetErrorMessage()
    {
        // A packet with a port and IP reports success whatever its state code.
        if (IsSuccess) return "Login successful";

        return ErrorType switch
        {
            ForwardType.Ready => "Login successful",
            ForwardType.InvalidInfo => "Invalid username or password",
            ForwardType.WrongAccount => "Account does not exist",
            ForwardType.ServersNotConfigured => "Server not configured",
            ForwardType.InvalidAuthenticationProtocol => "Invalid authentication protocol",
            ForwardType.Banned => "Account is banned",
            _ => $"Unknown error: {(byte)ErrorType}"
        };
    }

    public enum ForwardType : byte
    {
        Ready = 2,

        InvalidInfo = 1,

        WrongAccount = 57,

        ServersNotConfigured = 59,

        InvalidAuthenticationProtocol = 73,

        Banned = 25
    }
}
