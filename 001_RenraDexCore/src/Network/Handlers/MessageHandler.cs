/*
 * Dialog-mode packets are treated as login replies and turned into login responses, while every
 * other chat mode is passed on as an ordinary message event.
 */
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Handlers
{
    public class MessageHandler : IPacketHandler
    {
        public GamePackets PacketType => GamePackets.Message;

        public void Handle(byte[] data, PacketHandlerContext context)
        {
            var msg = MsgMessage.Parse(data);
            
            if (msg.Mode == MsgMessage.ChatMode.Dialog)
            {
                // Both NEW_ROLE and ANSWER_OK are reported as success; subscribers tell them apart
                // by the message string.
                if (msg.IsNewRoleMessage)
                {
                    context.Client.RequiresCharacterCreation = true;
                    context.Client.RaiseLoginResponse(true, "NEW_ROLE");
                }
                else if (msg.IsAnswerOkMessage)
                {
                    context.Client.IsLoggedIn = true;
                    context.Client.State = ConnectionState.InGame;
                    context.Client.RaiseLoginResponse(true, "ANSWER_OK");
                }
                else
                {
                    // Any other dialog counts as a failed login, with the server text as the
                    // reason.
                    context.Client.RaiseLoginResponse(false, msg.Message);
                }
            }
            else
            {
                context.Client.RaiseMessage(msg);
            }
        }
    }
}
