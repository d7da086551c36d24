namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Offline-reward side-channel: exp/gold accumulated while the player was
/// logged out. Server surfaces the offer; client claims on demand.
///
/// OfferNotify Server→Client:
///   [2] Len • [2] Type
///   [4] gold (uint32)
///   [8] exp  (uint64)
///   [4] durationSeconds (uint32)
///
/// ClaimRequest (1168) Client→Server: header only.
/// </summary>
public static class MsgOfflineRewards
{
    /// <summary>
    /// Fields are read in wire order: gold, then exp, then duration in whole seconds, so 3600
    /// becomes a one-hour TimeSpan.
    /// </summary>
    public static Offer ParseOffer(byte[] data)
    {
        var r = new PacketReader(data);
        uint gold  = r.ReadUInt32();
        ulong exp  = r.ReadUInt64();
        uint  secs = r.ReadUInt32();
        return new Offer(gold, exp, TimeSpan.FromSeconds(secs));
    }

    public static byte[] BuildClaim()
    {
        // Claim request protocol = 1168.
        var w = new PacketWriter((GamePackets)1168);
        return w.Finalize();
    }

    public readonly struct Offer
    {
        public readonly uint Gold;
        public readonly ulong Exp;
        public readonly TimeSpan Duration;

        public Offer(uint gold, ulong exp, TimeSpan duration)
        {
            Gold = gold;
            Exp = exp;
            Duration = duration;
        }
    }
}
