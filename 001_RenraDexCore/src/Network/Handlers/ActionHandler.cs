/*
 * Updates the client's stored position from parsed action packets; action types other than
 * SetLocation and ChangeMap leave the client untouched.
 */
using System;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Handlers
{
    public class ActionHandler : IPacketHandler
    {
        public GamePackets PacketType => GamePackets.Action;

        public void Handle(byte[] data, PacketHandlerContext context)
        {
            var msgAction = MsgAction.Parse(data);

            switch (msgAction.Action)
            {
                case MsgAction.ActionType.SetLocation:
                    context.Client.MapId = msgAction.Data;
                    context.Client.X = msgAction.X;
                    context.Client.Y = msgAction.Y;
                    break;
                // Only the map id changes, so X and Y keep their last values until a later
                // SetLocation.
                case MsgAction.ActionType.ChangeMap:
                    context.Client.MapId = msgAction.Data;
                    break;
            }
        }
    }
}
