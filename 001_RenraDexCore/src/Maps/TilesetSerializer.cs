/*
 * Stores a MapTileset as a binary file and reads it back, and also exports or imports it as plain
 * JSON. Save serializes to snake_case JSON, encodes it as UTF-8 and compresses it. It then writes
 * a fixed header followed by the payload. Load reads that header in the same order, decompresses
 * with the recorded method, and deserializes with the same naming policy. The header fields and
 * their order are the only shared contract between the two, so changing one side requires the same
 * change in the other.
 */
using RenraDex.Core.Content;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RenraDex.Core.Maps;

/// <summary>
/// Handles binary serialization/deserialization of a tileset with optional compression.
/// </summary>
public static class TilesetSerializer
{
    private const ushort CurrentVersion = 1;

    /// <summary>
    /// Four-byte signature written first by Save; Load rejects any stream whose first four bytes
    /// differ.
    /// </summary>
    private static readonly byte[] Magic = "MCTI"u8.ToArray();

    /// <summary>
    /// Stored as a single header byte, so existing files depend on these numeric values staying
    /// fixed.
    /// </summary>
    public enum CompressionType : byte
    {
        None = 0,
        Deflate = 1,
        Brotli = 2,
    }

    /// <summary>
    /// Save a tileset to disk as a binary file.
    /// </summary>
    public static void Save(MapTileset tileset, string path, CompressionType compression = CompressionType.Deflate)
    {
        var json = JsonSerializer.Serialize(tileset, new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });
        var jsonBytes = Encoding.UTF8.GetBytes(json);
        var compressed = Compress(jsonBytes, compression);

        using var fs = File.Create(path);
        using var writer = new BinaryWriter(fs);

        // Header layout: 4 magic bytes, 2-byte version, 1 compression byte, then two 4-byte
        // lengths, which is 15 bytes before the payload. BinaryWriter writes a byte array without
        // a length prefix, so the compressed length is what tells Load where the payload ends.
        writer.Write(Magic);
        writer.Write(CurrentVersion);
        writer.Write((byte)compression);
        // The uncompressed length lets Decompress presize its output buffer. The compressed length
        // tells Load how many payload bytes to read.
        writer.Write(jsonBytes.Length);
        writer.Write(compressed.Length);
        writer.Write(compressed);
    }

    /// <summary>
    /// Load a tileset from disk (detects compression from file header).
    /// </summary>
    public static MapTileset Load(string path)
    {
        // A null result from ContentFile.OpenRead becomes a FileNotFoundException; this using
        // statement disposes the stream after the inner Load returns.
        using var stream = ContentFile.OpenRead(path)
            ?? throw new FileNotFoundException("Tileset file not found", path);
        return Load(stream);
    }

    /// <summary>
    /// Load a tileset from a stream.
    /// </summary>
    public static MapTileset Load(Stream stream)
    {
        // leaveOpen is true so disposing the reader does not close a caller-supplied stream.
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);

        // On a stream shorter than four bytes, ReadBytes returns fewer bytes, the comparison fails
        // and the magic-mismatch exception is thrown.
        var magic = reader.ReadBytes(4);
        if (!magic.SequenceEqual(Magic))
        {
            throw new InvalidDataException("Invalid tileset file: magic mismatch");
        }

        var version = reader.ReadUInt16();
        var compression = (CompressionType)reader.ReadByte();
        var uncompressedSize = reader.ReadInt32();
        var compressedSize = reader.ReadInt32();

        var compressed = reader.ReadBytes(compressedSize);
        var jsonBytes = Decompress(compressed, compression, uncompressedSize);

        var json = Encoding.UTF8.GetString(jsonBytes);
        // Deserializing JSON that is the literal null yields null, which is turned into an
        // InvalidDataException.
        return JsonSerializer.Deserialize<MapTileset>(json, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        }) ?? throw new InvalidDataException("Failed to deserialize tileset");
    }

    /// <summary>
    /// Export tileset as human-readable JSON.
    /// </summary>
    public static void ExportJson(MapTileset tileset, string path)
    {
        // Unlike Save, this writes indented JSON with no header or compression.
        var json = JsonSerializer.Serialize(tileset, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Import tileset from JSON.
    /// </summary>
    public static MapTileset ImportJson(string path)
    {
        var json = ContentFile.ReadAllText(path)
            ?? throw new FileNotFoundException("Tileset JSON file not found", path);
        var tileset = JsonSerializer.Deserialize<MapTileset>(json, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return tileset ?? throw new InvalidDataException("Failed to deserialize tileset JSON");
    }

    private static byte[] Compress(byte[] data, CompressionType compression)
    {
        if (compression == CompressionType.None)
        {
            // With no compression, the input array itself is returned and written as the payload.
            return data;
        }

        using var output = new MemoryStream();
        if (compression == CompressionType.Deflate)
        {
            // The using scope closes before ToArray, so the deflate stream is disposed first and
            // writes its final block; leaveOpen keeps the output stream usable afterwards.
            using var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true);
            deflate.Write(data, 0, data.Length);
        }
        else if (compression == CompressionType.Brotli)
        {
            using var brotli = new BrotliStream(output, CompressionLevel.Optimal, leaveOpen: true);
            brotli.Write(data, 0, data.Length);
        }

        return output.ToArray();
    }

    private static byte[] Decompress(byte[] data, CompressionType compression, int uncompressedSize)
    {
        // A compression byte outside the three enum values matches no branch below, so the result
        // is an empty array.
        if (compression == CompressionType.None)
        {
            return data;
        }

        using var input = new MemoryStream(data);
        // The size from the header is only an initial capacity; the stream grows if the real
        // output is larger.
        using var output = new MemoryStream(uncompressedSize);

        if (compression == CompressionType.Deflate)
        {
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            deflate.CopyTo(output);
        }
        else if (compression == CompressionType.Brotli)
        {
            using var brotli = new BrotliStream(input, CompressionMode.Decompress);
            brotli.CopyTo(output);
        }

        return output.ToArray();
    }
}
