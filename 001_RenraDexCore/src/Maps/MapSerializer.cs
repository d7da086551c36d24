using RenraDex.Core.Content;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace RenraDex.Core.Maps;

/// <summary>
/// Binary map file: a small header followed by the map's JSON, compressed.
/// </summary>
public static class MapSerializer
{
    private const ushort CurrentVersion = 1;

    /// <summary>Four-byte file signature.</summary>
    private static readonly byte[] Magic = "MCMP"u8.ToArray();

    private static readonly JsonSerializerOptions CompactOptions = new() { WriteIndented = false };
    private static readonly JsonSerializerOptions IndentedOptions = new() { WriteIndented = true };

    /// <summary>
    /// Stored as one byte in the header; changing these values breaks existing files.
    /// </summary>
    public enum CompressionType : byte
    {
        Deflate = 1,
        GZip = 2,
        /// <summary>Smallest output (Brotli at its highest setting), used for uploads.</summary>
        Mheta = 3,
    }

    /// <summary>Saves a map to a file.</summary>
    public static void Save(MapData map, string path, CompressionType compression = CompressionType.Deflate)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        using var fs = File.Create(path);
        Save(map, fs, compression);
    }

    /// <summary>
    /// Writes a map to a stream. Header: magic (4), version (ushort), compression (byte),
    /// JSON size (int), payload size (int), then the payload.
    /// </summary>
    public static void Save(MapData map, Stream stream, CompressionType compression = CompressionType.Deflate)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(map, CompactOptions);
        var payload = Compress(json, compression);

        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(CurrentVersion);
        writer.Write((byte)compression);
        writer.Write(json.Length);
        writer.Write(payload.Length);
        writer.Write(payload);
    }

    /// <summary>Loads a map from disk or packed content.</summary>
    public static MapData Load(string path)
    {
        using var stream = ContentFile.OpenRead(path)
            ?? throw new FileNotFoundException("Map file not found", path);
        return Load(stream);
    }

    /// <summary>Reads a map written by <see cref="Save(MapData, Stream, CompressionType)"/>.</summary>
    public static MapData Load(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        if (!reader.ReadBytes(4).AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("Invalid map file: magic mismatch");

        reader.ReadUInt16();
        var compression = (CompressionType)reader.ReadByte();
        int jsonSize = reader.ReadInt32();
        int payloadSize = reader.ReadInt32();
        var payload = reader.ReadBytes(payloadSize);
        if (payload.Length != payloadSize)
            throw new InvalidDataException("Invalid map file: truncated payload");

        var json = Decompress(payload, compression, jsonSize);
        return JsonSerializer.Deserialize<MapData>(json)
            ?? throw new InvalidDataException("Failed to deserialize map");
    }

    /// <summary>Writes the map as indented JSON.</summary>
    public static void ExportJson(MapData map, string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(map, IndentedOptions));
    }

    private static byte[] Compress(byte[] data, CompressionType compression)
    {
        using var output = new MemoryStream();
        // The compressor is disposed before ToArray so its last block is flushed.
        using (var compressor = OpenStream(output, compression, CompressionMode.Compress))
            compressor.Write(data, 0, data.Length);
        return output.ToArray();
    }

    private static byte[] Decompress(byte[] data, CompressionType compression, int size)
    {
        using var input = new MemoryStream(data);
        using var output = new MemoryStream(Math.Max(0, size));
        using (var decompressor = OpenStream(input, compression, CompressionMode.Decompress))
            decompressor.CopyTo(output);
        return output.ToArray();
    }

    private static Stream OpenStream(Stream inner, CompressionType compression, CompressionMode mode)
    {
        bool compress = mode == CompressionMode.Compress;
        return compression switch
        {
            CompressionType.Deflate => compress ? new DeflateStream(inner, CompressionLevel.Optimal, true) : new DeflateStream(inner, mode, true),
            CompressionType.GZip => compress ? new GZipStream(inner, CompressionLevel.Optimal, true) : new GZipStream(inner, mode, true),
            CompressionType.Mheta => compress ? new BrotliStream(inner, CompressionLevel.SmallestSize, true) : new BrotliStream(inner, mode, true),
            _ => throw new InvalidDataException($"Unknown map compression {(byte)compression}"),
        };
    }
}
