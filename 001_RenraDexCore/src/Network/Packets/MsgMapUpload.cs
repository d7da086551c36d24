using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RenraDex.Core.Maps;
using RenraDex.Core.Network.Connection;

namespace RenraDex.Core.Network.Packets;

/// <summary>
/// MsgMapUpload (Type 2038): Client→Server GM map upload over TCP.
///
/// BEGIN packet data[offset..]:
///   [0]    SubMessage = 0 (Begin)
///   [1..4] MapID (uint32)
///   [5..8] TotalSize (uint32) — size of compressed .msc bytes
///   [9..10] TotalChunks (uint16)
///   [11..27] MD5Hash (16 bytes)
///
/// CHUNK packet data[offset..]:
///   [0]    SubMessage = 1 (Chunk)
///   [1..4] MapID (uint32)
///   [5..6] ChunkIndex (uint16)
///   [7..8] ChunkSize (uint16)
///   [9..N] Data bytes
///
/// ACK packet data[offset..] (always from server):
///   [0]    SubMessage = 2 (Ack)
///   [1..4] MapID (uint32)
///   [5]    ResultCode (byte): 0=OK, 1=AuthFailure, 2=DataError, 3=IoError
/// </summary>
public static class MsgMapUpload
{
    public const ushort PacketId = 2038;

    // Bytes per DATA packet.
    public const int ChunkPayloadSize = 900;

    public enum SubAction : byte { Begin = 0, Chunk = 1, Ack = 2 }

    public enum ResultCode : byte
    {
        Success      = 0,
        AuthFailure  = 1,
        DataError    = 2,
        IoError      = 3
    }

    /// <summary>
    /// Serializes mapData through the Mheta compressor, then streams it to the server via TCP.
    /// </summary>
    public static async Task<bool> SendMapToServerAsync(
        NetworkManager network,
        MapData        mapData,
        Action<string>? onStatus   = null,
        Action<float>?  onProgress = null,
        CancellationToken ct       = default)
    {
        // 1. Compress client-side
        byte[] mcmpData;
        using (var ms = new MemoryStream())
        {
            // The map is compressed before anything is sent, so the size, chunk count and MD5 all
            // refer to the compressed bytes.
            MapSerializer.Save(mapData, ms, MapSerializer.CompressionType.Mheta);
            mcmpData = ms.ToArray();
        }

        int    mapId      = mapData.Header.MapId;
        int    totalSize  = mcmpData.Length;
        // Ceiling division. Example: 1801 bytes in 900-byte chunks gives 3 chunks, the last
        // carrying 1 byte.
        int    totalChunks = (totalSize + ChunkPayloadSize - 1) / ChunkPayloadSize;

        onStatus?.Invoke($"Uploading map {mapId} ({totalSize / 1024}KB, {totalChunks} chunks)...");

        // 2. MD5 hash for integrity
        byte[] hash = MD5.HashData(mcmpData);

        // 3. BEGIN
        var hdr = new PacketWriter((ushort)MsgMapUpload.PacketId);
        hdr.Write((byte)SubAction.Begin);
        hdr.Write((uint)mapId);
        hdr.Write((uint)totalSize);
        // The count is sent as ushort, so data over 65535 chunks (about 59 MB) would wrap the
        // header count while the loop still sends every chunk.
        hdr.Write((ushort)totalChunks);
        hdr.WriteBytes(hash);
        // BEGIN goes out first so the server knows the size and hash before any chunk arrives.
        network.Send(hdr);

        // 4. Stream DATA packets
        for (int i = 0; i < totalChunks; i++)
        {
            ct.ThrowIfCancellationRequested();

            int    offset    = i * ChunkPayloadSize;
            int    chunkLen  = Math.Min(ChunkPayloadSize, totalSize - offset);

            var dat = new PacketWriter((ushort)MsgMapUpload.PacketId);
            dat.Write((byte)SubAction.Chunk);
            dat.Write((uint)mapId);
            dat.Write((ushort)i);
            dat.Write((ushort)chunkLen);
            for (int b = 0; b < chunkLen; b++)
                dat.Write(mcmpData[offset + b]);

            network.Send(dat);

            onProgress?.Invoke((float)(i + 1) / totalChunks);

            // Pauses 20 ms after every tenth chunk, which lowers the send rate; cancellation also
            // stops the delay.
            if ((i + 1) % 10 == 0)
            {
                onStatus?.Invoke($"Uploading... {i + 1}/{totalChunks}");
                await Task.Delay(20, ct);
            }
        }

        onStatus?.Invoke("Upload complete — waiting for server confirmation...");
        // True means only that every chunk was sent; the server's verdict comes later in an ACK
        // read by ParseAck.
        return true;
    }

    /// <summary>
    /// Parses an ACK response from the server.
    /// Returns (MapID, ResultCode).
    /// </summary>
    public static (int MapId, ResultCode Code) ParseAck(PacketReader reader)
    {
        // The sub-action byte is skipped without a check, so the caller must already know this is
        // an ACK.
        reader.ReadUInt8(); // SubMessage
        uint mapId = reader.ReadUInt32();
        byte code  = reader.ReadUInt8();
        return ((int)mapId, (ResultCode)code);
    }
}
