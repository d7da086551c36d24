/*
 * Parses a sprite cache from a stream, which the BinaryReader closes when Load returns. The file
 * is a fixed little-endian header followed by a Zstandard-compressed block payload. The magic is
 * checked at once, but version and surface format are checked only after the whole header is read.
 * Decompressed length must equal UncompressedBytes.
 */
using System;
using System.IO;
using ZstdSharp;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Reader side of the .npctex sprite cache. Reads the file, validates the magic,
/// version, and surface format, and decompresses the payload via ZstdSharp.
/// </summary>
public static class NpctexReader
{
    public const uint Magic = 0x58435054; // "TPCX" little-endian
    /// <summary>
    /// Matches what Load consumes: 4 magic + 14 from seven ushorts + 4 single bytes + 2 skipped + 4
    /// float + 8 from two uints = 36.
    /// </summary>
    public const int  HeaderBytes = 36;
    public const byte SurfaceDxt5 = 0;

    public struct Header
    {
        public ushort Version;
        public ushort Flags;
        public ushort FrameW, FrameH;
        public ushort FrameCount;
        public ushort Cols, Rows;
        public byte   SurfaceFormat;
        public byte   BBoxTop, BBoxBottom, BBoxCenterX;
        public float  FrameDelay;
        public uint   PayloadBytes;
        public uint   UncompressedBytes;
        /// <summary>
        /// Only a bottom strictly below top counts, so equal values, such as both zero, mean no
        /// box.
        /// </summary>
        public readonly bool HasBBox => BBoxBottom > BBoxTop;
    }

    public static (Header Header, byte[] Blocks) Load(Stream s)
    {
        using var br = new BinaryReader(s);

        uint magic = br.ReadUInt32();
        if (magic != Magic) throw new InvalidDataException($"Bad magic: 0x{magic:X8}");

        var h = new Header
        {
            Version        = br.ReadUInt16(),
            Flags          = br.ReadUInt16(),
            FrameW         = br.ReadUInt16(),
            FrameH         = br.ReadUInt16(),
            FrameCount     = br.ReadUInt16(),
            Cols           = br.ReadUInt16(),
            Rows           = br.ReadUInt16(),
            SurfaceFormat  = br.ReadByte(),
        };
        h.BBoxTop      = br.ReadByte();
        h.BBoxBottom   = br.ReadByte();
        h.BBoxCenterX  = br.ReadByte();
        // Skips two bytes so FrameDelay is read from offset 24.
        br.ReadBytes(2);
        h.FrameDelay         = br.ReadSingle();
        h.PayloadBytes       = br.ReadUInt32();
        h.UncompressedBytes  = br.ReadUInt32();
        if (h.Version is not 1 and not 2) throw new InvalidDataException($"Unsupported version: {h.Version}");
        if (h.SurfaceFormat is not SurfaceDxt5)
            throw new InvalidDataException($"Unsupported surface: {h.SurfaceFormat}");

        // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short payload
        // only shows up during decompression or the size check.
        byte[] compressed = br.ReadBytes((int)h.PayloadBytes);
        using var decompressor = new Decompressor();
        // int.MaxValue sets no practical output limit, so UncompressedBytes is enforced only by
        // the check below.
        byte[] blocks = decompressor.Unwrap(compressed, int.MaxValue).ToArray();
        if ((uint)blocks.Length != h.UncompressedBytes)
            throw new InvalidDataException(
                $"Decompressed size {blocks.Length} != header {h.UncompressedBytes}");

        return (h, blocks);
    }
}
