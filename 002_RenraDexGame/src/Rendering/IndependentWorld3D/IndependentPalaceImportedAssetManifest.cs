/*
 * Deserializes a model's JSON dependency manifest and rejects it unless its counts, version mode,
 * hashes and package-relative paths all pass, with LOD0 resolving to the model's own path and
 * hash. Resolve is shared by validation and by callers to turn a relative reference into a path
 * beside the model. Read fetches bytes through a bounded provider: it uses a direct bounded read
 * for the measured-content provider and a length-checked seekable stream otherwise. Verified
 * hashes exactly the buffer that Read returned, so the checked bytes are the ones handed on.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>Complete v2 model dependency contract. Scene identity bytes remain the authenticated LOD0 GLB.</summary>
internal sealed class IndependentPalaceImportedAssetManifest
{
    internal sealed class FileReference
    {
        public string Path { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    internal sealed class MaterialReference
    {
        public FileReference? BaseColor { get; set; }
        public FileReference? Normal { get; set; }
        public FileReference? MetalRough { get; set; }
        public float NormalScale { get; set; } = 1f;
    }

    /// <summary>
    /// Image references are checked only by ValidateSharedImage, which ties Uri and Path to the
    /// hash.
    /// </summary>
    internal sealed class SharedImageReference
    {
        public string Uri { get; set; } = "";
        public string Path { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public int Bytes { get; set; }
    }

    public int Version { get; set; }
    public List<FileReference> Lods { get; set; } = [];
    public List<MaterialReference> Materials { get; set; } = [];
    public bool EmbeddedTextures { get; set; }
    public List<SharedImageReference> SharedImages { get; set; } = [];

    /// <summary>Parses and eagerly bounds every reference before an imported model can enter a scene registry.</summary>
    internal static IndependentPalaceImportedAssetManifest Parse(byte[] bytes, string modelPath, string modelHash)
    {
        var manifest = JsonSerializer.Deserialize<IndependentPalaceImportedAssetManifest>(
            bytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Missing model asset manifest: " + modelPath);
        // A JSON null for any list is rejected here, along with versions other than 1 or 2, and
        // with 0 or more than 4 LODs, more than 64 materials or more than 192 shared images.
        if ((manifest.Version is not (1 or 2) || manifest.Lods is null ||
             manifest.Lods.Count is < 1 or > 4) ||
            manifest.Materials is null || manifest.Materials.Count > 64 ||
            manifest.SharedImages is null || manifest.SharedImages.Count > 192)
            throw new InvalidDataException("Unsupported model asset manifest: " + modelPath);
        // Version 1 must list no shared images. Version 2 must embed textures and list at least
        // one image.
        if ((manifest.Version == 1 && manifest.SharedImages.Count != 0)
            || (manifest.Version == 2 && (!manifest.EmbeddedTextures || manifest.SharedImages.Count == 0)))
            throw new InvalidDataException("Invalid shared-image manifest mode: " + modelPath);
        // The comparison is ordinal, but URIs are forced to a lowercase hash plus an extension, so
        // a duplicate means the same content and type was declared twice.
        var imageUris = new HashSet<string>(StringComparer.Ordinal);
        foreach (var image in manifest.SharedImages)
        {
            ValidateSharedImage(image);
            if (!imageUris.Add(image.Uri)) throw new InvalidDataException("Duplicate shared image URI: " + modelPath);
        }
        // Together with the version-2 rule, this leaves version-2 manifests with no material
        // entries.
        if (manifest.EmbeddedTextures && manifest.Materials.Count != 0)
            throw new InvalidDataException("Embedded model textures cannot also declare external material maps: " + modelPath);
        foreach (var reference in manifest.Lods) Validate(reference, modelPath, ".glb");
        // For example, modelPath "models/a/chair.glb" and LOD0 path "chair.glb" resolve to the
        // same string. The hash match ignores case.
        if (Resolve(modelPath, manifest.Lods[0].Path) != modelPath ||
            !manifest.Lods[0].Sha256.Equals(modelHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Model manifest LOD0 differs from scene identity: " + modelPath);
        foreach (var material in manifest.Materials)
        {
            // IsFinite excludes NaN and infinities, which would otherwise slip past the range
            // comparisons. The scale must lie in 0..8.
            if (material == null || !float.IsFinite(material.NormalScale) || material.NormalScale < 0 || material.NormalScale > 8)
                throw new InvalidDataException("Invalid manifest material: " + modelPath);
            // Absent maps are allowed, but any map that is present must be a .dds reference.
            foreach (var texture in new[] { material.BaseColor, material.Normal, material.MetalRough })
                if (texture != null) Validate(texture, modelPath, ".dds");
        }
        return manifest;
    }

    /// <summary>Validates the package/content identity of one deduplicated shared image declaration.</summary>
    internal static void ValidateSharedImage(SharedImageReference? image)
    {
        // The size limit 32 << 20 is 33,554,432 bytes.
        if (image == null || image.Sha256 == null || image.Sha256.Length != 64 ||
            !image.Sha256.All(Uri.IsHexDigit) || image.Bytes is < 1 or > 32 << 20 ||
            image.Uri == null || image.Path == null)
            throw new InvalidDataException("Invalid shared image identity.");
        string hash = image.Sha256.ToLowerInvariant();
        // For hash "ab…", the only accepted pairs are Uri "ab….png" or "ab….jpg" with Path
        // "shared-images/" + Uri, and an uppercase hash in Uri fails.
        if ((image.Uri != hash + ".png" && image.Uri != hash + ".jpg") ||
            image.Path != "shared-images/" + image.Uri)
            throw new InvalidDataException("Shared image path must be its exact package content identity.");
    }

    /// <summary>Validates the normalized relative identity of a package-local asset.</summary>
    private static void Validate(FileReference reference, string modelPath, string extension)
    {
        if (reference == null || reference.Sha256 == null || reference.Sha256.Length != 64 ||
            !reference.Sha256.All(Uri.IsHexDigit) || reference.Path == null ||
            !reference.Path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid model package reference: " + modelPath);
        // Called only for its throw; the resolved string is discarded.
        Resolve(modelPath, reference.Path);
    }

    /// <summary>Rejects traversal or Windows/Zip path spoofing and resolves the path against the model's directory.</summary>
    internal static string Resolve(string modelPath, string relative)
    {
        // Splitting on '/' also rejects "a//b" and trailing slashes, which produce empty segments.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.Contains(':') ||
            relative.StartsWith('/') || relative.Split('/').Any(p => p is "" or "." or ".."))
            throw new InvalidDataException("Model package path escapes its directory: " + relative);
        // The prefix keeps the model's final '/'. A modelPath with no '/' gives an empty prefix,
        // so the relative path is returned unchanged.
        return modelPath[..(modelPath.LastIndexOf('/') + 1)] + relative;
    }

    /// <summary>Reads a measured file or a known-bounded generic stream snapshot. Optional texture absence is explicit.</summary>
    internal static byte[] Read(RenraDex.Core.Content.IBoundedContentProvider provider, string path,
                                int maxBytes, bool optional = false,
                                CancellationToken cancellation = default)
    {
        if (provider is IndependentPalaceMeasuredContent measured)
        {
            byte[]? snapshot = measured.ReadBytesBounded(path, maxBytes, cancellation);
            if (snapshot is null && !optional)
                throw new FileNotFoundException("Missing model asset: " + path, path);
            // When optional is set, a missing file comes back as null despite the non-nullable
            // return type.
            return snapshot!;
        }
        using var stream = provider.OpenReadBounded(path, maxBytes);
        if (stream is null)
        {
            if (optional) return null!;
            throw new FileNotFoundException("Missing model asset: " + path, path);
        }
        // Seeking is required so that Length is meaningful before the buffer is allocated.
        if (!stream.CanSeek || stream.Length > maxBytes)
            throw new InvalidDataException("Model asset exceeds byte limit: " + path);
        var data = new byte[checked((int)stream.Length)];
        stream.ReadExactly(data);
        // A further byte after Length bytes means the content grew while it was being read.
        if (stream.ReadByte() != -1) throw new InvalidDataException("Model asset changed during read: " + path);
        return data;
    }

    /// <summary>Bounds first, then hashes the exact bytes that will be imported. Never hash and reopen as two operations.</summary>
    internal static byte[] Verified(RenraDex.Core.Content.IBoundedContentProvider provider, string path,
                                    string hash, int maxBytes, CancellationToken cancellation = default)
    {
        // Not optional, so a missing file throws instead of returning null.
        var data = Read(provider, path, maxBytes, cancellation: cancellation);
        // ToHexString yields uppercase, so the match ignores case.
        if (!Convert.ToHexString(SHA256.HashData(data)).Equals(hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Model asset failed SHA-256 identity check: " + path);
        return data;
    }
}
