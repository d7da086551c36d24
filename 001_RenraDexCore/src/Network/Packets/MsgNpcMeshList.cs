namespace RenraDex.Core.Network.Packets;

/// <summary>
/// MsgNpcMeshList (2034) — Server → client. Published catalog of every
/// mesh ID the server might spawn. The client decodes this into a
/// definition cache so a later MsgNpcInfo with any in-catalog mesh can be
/// resolved.
///
/// Wire layout:
///   [2] count
///   [count × 2] UInt16 mesh IDs. Parsing stops early if the buffer is
///   exhausted before count entries were read.
/// </summary>
public class MsgNpcMeshList
{
    public const ushort PacketId = 2034;

    /// <summary>Every mesh ID the server advertised, in server catalog order.</summary>
    public List<ushort> MeshIds { get; set; } = new();

    public static MsgNpcMeshList Parse(byte[] data)
    {
        var r = new PacketReader(data);
        var p = new MsgNpcMeshList();

        // Server writes a 2-byte count prefix.  Read it explicitly so
        // we don't pick up the count as a bogus mesh ID.
        ushort count = r.ReadUInt16();
        // The declared count is not trusted; a short buffer yields fewer IDs than count instead of
        // reading past the end.
        for (int i = 0; i < count; i++)
        {
            // Each ID needs two bytes, so stop once fewer than two remain.
            if (r.Position + 2 > data.Length) break;
            p.MeshIds.Add(r.ReadUInt16());
        }
        return p;
    }
}
