/*
 * Turns a fixed 256-byte token field into a UTF-8 string. The text ends at the first zero byte;
 * the bytes after it are read but ignored.
 */
namespace RenraDex.Core.Network.Packets
{
    public class MsgChatToken
    {
        public const ushort PacketId = 1165;
        private const int TokenBufferSize = 256;

        public string Token { get; set; } = string.Empty;

        public static MsgChatToken Parse(byte[] data)
        {
            var reader = new PacketReader(data);
            var tokenBuffer = new byte[TokenBufferSize];

            for (var i = 0; i < TokenBufferSize; i++)
            {
                tokenBuffer[i] = reader.ReadUInt8();
            }

            var length = 0;
            // Stops at the first zero byte, or at 256 if there is none. For example, the bytes
            // 'a', 'b', 0 give length 2 and the token "ab".
            while (length < TokenBufferSize && tokenBuffer[length] != 0)
            {
                length++;
            }

            return new MsgChatToken
            {
                Token = System.Text.Encoding.UTF8.GetString(tokenBuffer, 0, length),
            };
        }
    }
}
