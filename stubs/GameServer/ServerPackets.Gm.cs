// Stand-in for the game server's outgoing packets, GM part: the map upload's ack (MsgMapUpload.ParseAck
// layout).
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

public static partial class ServerPackets
{
    /// <summary>The ack the map editor waits for: sub-message Ack, map id, result.</summary>
    public static byte[] MapUploadAck(uint mapId, MsgMapUpload.ResultCode result)
    {
        var w = new PacketWriter(MsgMapUpload.PacketId);
        w.Write((byte)MsgMapUpload.SubAction.Ack);
        w.Write(mapId);
        w.Write((byte)result);
        return w.Finalize();
    }
}
