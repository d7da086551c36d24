/*
 * Dispatches incoming packets by type to registered handlers, which all share one context wrapping
 * the client. The constructor installs message, hero-info, action and string handlers; callers can
 * add or replace handlers later, and Route picks one handler per packet.
 */
using System;
using System.Collections.Generic;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Handlers
{
    public class PacketRouter
    {
        private readonly PacketHandlerContext _context;
        private readonly Dictionary<GamePackets, IPacketHandler> _handlers = new();

        public PacketRouter(GameClient client)
        {
            _context = new PacketHandlerContext(client);
            
            // Register default handlers
            RegisterHandler(new MessageHandler());
            RegisterHandler(new HeroInfoHandler());
            RegisterHandler(new ActionHandler());
            RegisterHandler(new StringHandler());
        }

        public void RegisterHandler(IPacketHandler handler)
        {
            // Indexer assignment means a second handler for the same packet type replaces the
            // first instead of throwing.
            _handlers[handler.PacketType] = handler;
        }

        public void Route(GamePackets packetType, byte[] data)
        {
            if (_handlers.TryGetValue(packetType, out var handler))
            {
                try
                {
                    handler.Handle(data, _context);
                }
                catch (Exception ex)
                {
                    // Handler exceptions are logged and not rethrown, so Route returns normally to
                    // its caller.
                    LogFile.Write($"Error handling packet {packetType}: {ex.Message}");
                }
            }
            else
            {
                LogFile.Write($"Unhandled packet type: {packetType} ({(ushort)packetType})");
            }
        }

        public GameClient Client => _context.Client;
    }
}
