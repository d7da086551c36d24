/*
 * Builds CPU-side texture payloads in three ways: a 1×1 constant colour, mip levels cut from a DDS
 * buffer, or an RGBA mip chain decoded from an image stream with optional alpha-coverage
 * preservation. Each way yields a record that pairs an optional key with an Info description
 * (size, surface format, level count, total payload bytes) and one byte array per mip level.
 * Upload then writes those arrays into a Texture2D in chunks of at most about 256 KiB, yielding
 * after each chunk and emptying each level's array once it has been sent.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

internal sealed record IndependentPalacePreparedTexture(
    string? Key,
    IndependentPalacePreparedTexture.Info Description,
    byte[][] Mips)
{
    /// <summary>
    /// Bytes is the total payload across all levels, taken from the DDS layout for Dds and summed
    /// from the mip arrays for Rgba.
    /// </summary>
    internal sealed record Info(
        int Width,
        int Height,
        SurfaceFormat Format,
        int Levels,
        long Bytes);

    /// <summary>A texture already resident elsewhere: its description without a payload.</summary>
    internal IndependentPalacePreparedTexture(string? key, Info description) : this(key, description, []) { }

    /// <summary>
    /// One keyless level of four bytes in R, G, B, A order, matching SurfaceFormat.Color.
    /// </summary>
    internal static IndependentPalacePreparedTexture Constant(Color color) =>
        new(
            null,
            new Info(1, 1, SurfaceFormat.Color, 1, 4),
            [[color.R, color.G, color.B, color.A]]);

    /// <summary>
    /// Mip payloads are stored back to back after the first 128 bytes, each level's length taken
    /// from the inspected layout, and every DDS input is described as Dxt5.
    /// </summary>
    internal static IndependentPalacePreparedTexture Dds(string key, byte[] bytes)
    {
        IndependentPalaceDdsTexture.Layout layout = IndependentPalaceDdsTexture.Inspect(bytes);
        int offset = 128;
        byte[][] mips = new byte[layout.MipBytes.Length][];
        for (int level = 0; level < mips.Length; level++)
        {
            mips[level] = bytes.AsSpan(offset, layout.MipBytes[level]).ToArray();
            // Advancing by the copied length makes each level start where the previous one ended.
            offset += mips[level].Length;
        }

        return new(
            key,
            new(layout.Width, layout.Height, SurfaceFormat.Dxt5, mips.Length, layout.Bytes),
            mips);
    }

    /// <summary>
    /// Decodes, optionally resizes to at most 2048 per side, and builds a full box-filtered mip
    /// chain from the source; when alphaCutoff is positive, lower levels are adjusted so their
    /// share of pixels passing the cutoff matches level 0.
    /// </summary>
    internal static IndependentPalacePreparedTexture Rgba(
        string key,
        Stream stream,
        bool srgb,
        CancellationToken cancellation,
        int maximumSourceSize = 8192,
        bool resize = true,
        float alphaCutoff = 0)
    {
        cancellation.ThrowIfCancellationRequested();
        IImageInfo metadata;
        using (IndependentPalacePreparationDiagnostics.Measure("image.identify"))
            metadata = Image.Identify(stream);
        // Dimensions are checked from the header alone before any full decode; sizes below 1 or
        // above maximumSourceSize are rejected.
        if (metadata.Width < 1 || metadata.Height < 1 || metadata.Width > maximumSourceSize ||
            metadata.Height > maximumSourceSize)
            throw new InvalidDataException("Excessive environment texture dimensions");
        // Identify has consumed the stream, so it is rewound before Load reads it again.
        stream.Position = 0;
        Image<Rgba32> decoded;
        using (IndependentPalacePreparationDiagnostics.Measure("image.decode"))
            decoded = Image.Load<Rgba32>(stream);
        using Image<Rgba32> source = decoded;
        IndependentPalacePreparationDiagnostics.Count(
            "decodedSourcePixels",
            (long)source.Width * source.Height);
        cancellation.ThrowIfCancellationRequested();
        // The target size is clamped to 2048 even when resize is false; every level, including
        // level 0, is still resampled from the source to this size.
        int width = Math.Min(2048, source.Width);
        int height = Math.Min(2048, source.Height);
        using (IndependentPalacePreparationDiagnostics.Measure("image.resize"))
        {
            if (resize) source.Mutate(context => context.Resize(width, height));
        }
        // One level per halving of the longer side down to 1: for 2048×1024, floor(log2 2048) =
        // 11, giving 12 levels, and the shorter side stops shrinking at 1.
        int levels = 1 + (int)Math.Log2(Math.Max(width, height));
        long bytes = 0;
        byte[][] mips = new byte[levels][];
        // Fraction of level-0 pixels whose alpha meets the threshold; later levels are scaled
        // toward it.
        double target = 0;
        using (IndependentPalacePreparationDiagnostics.Measure("image.mipsAndCoverage"))
            for (int level = 0; level < levels; level++)
            {
                cancellation.ThrowIfCancellationRequested();
                int levelWidth = Math.Max(1, width >> level);
                int levelHeight = Math.Max(1, height >> level);
                using Image<Rgba32> mip = source.Clone(context => context.Resize(new ResizeOptions
                {
                    Size = new(levelWidth, levelHeight),
                    Sampler = KnownResamplers.Box,
                    Compand = srgb,
                    PremultiplyAlpha = true
                }));
                // Four bytes per Rgba32 pixel, copied row by row in the image's pixel order.
                mips[level] = new byte[levelWidth * levelHeight * 4];
                mip.CopyPixelDataTo(mips[level]);
                bytes += mips[level].Length;
                if (alphaCutoff <= 0) continue;
                // The cutoff is clamped to 0..1 and rounded up onto the byte scale, so 0.5 becomes
                // ceil(127.5) = 128.
                int threshold = (int)Math.Ceiling(
                    Math.Clamp(alphaCutoff, 0, 1) * 255);
                if (level == 0)
                {
                    long covered = 0;
                    for (int pixel = 3; pixel < mips[level].Length; pixel += 4)
                        if (mips[level][pixel] >= threshold) covered++;
                    target = covered / (double)(levelWidth * levelHeight);
                }
                else
                    PreserveCoverage(mips[level], threshold, target);
            }
        return new(
            key,
            new Info(width, height, SurfaceFormat.Color, levels, bytes),
            mips);
    }

    /// <summary>
    /// Finds the alpha value whose coverage in this level is closest to target, then scales all
    /// alpha so that value lands near threshold; colour bytes are left unchanged.
    /// </summary>
    private static void PreserveCoverage(
        byte[] pixels,
        int threshold,
        double target)
    {
        Span<int> histogram = stackalloc int[256];
        for (int pixel = 3; pixel < pixels.Length; pixel += 4)
            histogram[pixels[pixel]]++;
        // 256 stands for "no pixel passes", whose coverage is 0, so bestDelta starts at target
        // itself.
        int bestThreshold = 256;
        double bestDelta = target;
        // step measures how far the resulting scale is from 1; it breaks ties between candidates
        // that give equal coverage error, favouring the smallest alpha change.
        double bestStep = Math.Abs(1 - (threshold - 0.5) / 255.5);
        int accumulated = 0;
        // Scanning from 255 downward lets accumulated count every pixel with alpha at or above
        // candidate in one pass.
        for (int candidate = 255; candidate >= 1; candidate--)
        {
            accumulated += histogram[candidate];
            double delta = Math.Abs(accumulated / (pixels.Length / 4.0) - target);
            double step = Math.Abs(
                1 - (threshold - 0.5) / (candidate - 0.5));
            if (delta < bestDelta - 1.0e-12 ||
                (Math.Abs(delta - bestDelta) < 1.0e-12 && step < bestStep))
            {
                bestThreshold = candidate;
                bestDelta = delta;
                bestStep = step;
            }
        }
        // With threshold 128 and bestThreshold 100, scale is 127.5 / 99.5 ≈ 1.281, so alpha 100
        // becomes 128 and passes; if bestThreshold stays 256, scale is ≈ 0.499 and even 255 falls
        // to 127, so nothing passes.
        double scale = (threshold - 0.5) / (bestThreshold - 0.5);
        for (int pixel = 3; pixel < pixels.Length; pixel += 4)
            pixels[pixel] = (byte)Math.Clamp(
                (int)Math.Round(pixels[pixel] * scale),
                0,
                255);
    }

    /// <summary>
    /// An iterator: nothing is written until it is enumerated, and each true marks one SetData
    /// call, so the caller controls when the next chunk is sent.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<bool> Upload(Texture2D texture)
    {
        if (Mips is null)
            throw new InvalidOperationException("Shared texture payload is not resident.");
        for (int level = 0; level < Mips.Length; level++)
        {
            byte[] pixels = Mips[level];
            int width = Math.Max(1, Description.Width >> level);
            int height = Math.Max(1, Description.Height >> level);
            bool compressed = Description.Format == SurfaceFormat.Dxt5;
            // DXT5 data is transferred in rows of 4×4 blocks of 16 bytes each, so a 10-pixel-wide
            // level has 3 blocks, or 48 bytes, per row.
            int rowBytes = compressed
                ? Math.Max(1, (width + 3) / 4) * 16
                : width * 4;
            int rows = compressed ? Math.Max(1, (height + 3) / 4) : height;
            // Chunks hold at most 256 KiB of rows, but always at least one row: a 2048-wide RGBA
            // level has 8192-byte rows, so 32 rows go per call and 64 calls cover 2048 rows.
            int rowsPerTransfer = Math.Max(1, (256 * 1024) / rowBytes);
            for (int row = 0; row < rows; row += rowsPerTransfer)
            {
                int count = Math.Min(rowsPerTransfer, rows - row);
                texture.SetData(
                    level,
                    row == 0 && count == rows
                        ? null
                        : new Rectangle(
                            0,
                            compressed ? row * 4 : row,
                            width,
                            compressed
                                ? Math.Min(count * 4, height - row * 4)
                                : count),
                    pixels,
                    row * rowBytes,
                    count * rowBytes);
                yield return true;
            }
            // The level's array is emptied after its last chunk so the payload is not kept once
            // the texture holds it.
            Mips[level] = [];
        }
    }
}
