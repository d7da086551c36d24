/*
 * Copies the hero's UID and name from a HeroInfo packet into the client before raising OnHeroInfo,
 * so subscribers already see the updated identity.
 */
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Handlers
{
    public class HeroInfoHandler : IPacketHandler
    {
        public GamePackets PacketType => GamePackets.HeroInfo;

        public void Handle(byte[] data, PacketHandlerContext context)
        {
            var heroInfo = MsgHeroInfo.Parse(data);
            
            context.Client.PlayerUID = heroInfo.UID;
            context.Client.PlayerName = heroInfo.Name;
            
            context.Client.RaiseHeroInfo(heroInfo);
        }
    }
}
