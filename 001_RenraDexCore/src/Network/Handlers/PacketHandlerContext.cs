/*
 * Carries the GameClient a packet handler works on; it is set once in the constructor and cannot
 * be replaced.
 */
using RenraDex.Core.Models;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Handlers
{
    public class PacketHandlerContext
    {
        public GameClient Client { get; }

        public PacketHandlerContext(GameClient client)
        {
            Client = client;
        }
    }
}
