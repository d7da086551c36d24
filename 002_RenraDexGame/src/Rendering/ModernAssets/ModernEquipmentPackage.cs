/*
 * Loads one equipment variant: its full model plus every LOD model, with each payload's size and
 * SHA-256 checked before parsing. Every mesh primitive must map one-to-one onto the variant's
 * component selectors, and skinned LODs must carry the same rig as LOD 0. After the models load,
 * optional effects, motion and secondary-motion assets are read and attached to the package. Each
 * loaded model is registered in a weak table so IsValidatedModel can tell whether a model belongs
 * to a live package, and Dispose unregisters and disposes the models. A failure at any step
 * disposes what was loaded before rethrowing.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using RenraDex.Core.Content;
using RenraDex.Core.Modern;
using RenraDex.Game.Rendering.Compact;
using RenraDex.Game.Rendering.SecondaryMotion;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>Validated immutable full+LOD equipment graph ready for entity attachment.</summary>
public sealed class ModernEquipmentPackage : IDisposable
{
    /// <summary>
    /// Weak keys, so a registration never keeps a model alive; IsValidatedModel also requires a
    /// skeleton and a package that has not been disposed.
    /// </summary>
    private static readonly ConditionalWeakTable<LoadedModel, ModernEquipmentPackage> ValidatedModels = new();
    internal static bool IsValidatedModel(LoadedModel model) => model.HasSkeleton && ValidatedModels.TryGetValue(model, out var package) && !package.IsDisposed;
    public ModernEquipmentDefinition Definition { get; }
    public ModernEquipmentVariant Variant { get; }
    public IReadOnlyDictionary<int, LoadedModel> ModelsByLod { get; }
    internal IReadOnlyDictionary<int, IReadOnlyDictionary<ModernPrimitiveSelector, LoadedMesh>> MeshesByLod { get; }
    public ModernEquipmentMotionAsset? Motion { get; private set; }
    public ModernEquipmentEffectsDefinition? Effects { get; private set; }
    public ushort? Color { get; }
    /// <summary>
    /// Example: AssetId "helm", Revision 3, Color 5 gives "helm@3#color=5"; with no color it is
    /// "helm@3".
    /// </summary>
    public string Id => Definition.AssetId + "@" + Definition.Revision + (Color is ushort requestedColor ? "#color=" + requestedColor : "");
    public bool IsDisposed { get; private set; }

    private ModernEquipmentPackage(ModernEquipmentDefinition definition, ModernEquipmentVariant variant, Dictionary<int, LoadedModel> models, Dictionary<int, IReadOnlyDictionary<ModernPrimitiveSelector, LoadedMesh>> meshes, ushort? color)
    {
        Definition = definition; Variant = variant; Color = color;
        ModelsByLod = new ReadOnlyDictionary<int, LoadedModel>(models);
        MeshesByLod = new ReadOnlyDictionary<int, IReadOnlyDictionary<ModernPrimitiveSelector, LoadedMesh>>(meshes);
        // ConditionalWeakTable.Add throws if the key is already present, so one model instance can
        // be registered by only one package.
        foreach (var model in models.Values) ValidatedModels.Add(model, this);
    }

    public static ModernEquipmentPackage Load(string directory, ModernEquipmentDefinition definition, ModernEquipmentVariant variant, GltfModelLoader loader, CancellationToken cancellationToken = default) =>
        LoadColor(directory, definition, variant, loader, null, cancellationToken);

    public static ModernEquipmentPackage LoadColor(string directory, ModernEquipmentDefinition definition, ModernEquipmentVariant variant, GltfModelLoader loader, ushort? color, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition); ArgumentNullException.ThrowIfNull(variant); ArgumentNullException.ThrowIfNull(loader);
        // The variant must be the very instance the definition returns for its body profile, so an
        // equal variant from another parse is rejected.
        if (!ReferenceEquals(definition.GetVariant(variant.BodyProfile), variant)) throw new InvalidDataException("Equipment variant does not belong to its parsed definition.");
        var colorVariant = variant.GetColorVariant(color);
        // The directory is made absolute once, so every relative asset path below resolves against
        // the same root.
        cancellationToken.ThrowIfCancellationRequested(); directory = Path.GetFullPath(directory);
        // expected holds every selector of every component, and skinned holds only those of
        // SkinnedModel components; if skinned is non-empty, models are loaded with skeletons.
        HashSet<ModernPrimitiveSelector> expected = variant.Components.SelectMany(component => component.Meshes).ToHashSet();
        HashSet<ModernPrimitiveSelector> skinned = variant.Components.Where(component => component.Mode == ModernEquipmentMode.SkinnedModel).SelectMany(component => component.Meshes).ToHashSet();
        // Snapshots are keyed case-insensitively by resolved path. Models use TryAdd so two LODs
        // can share one file, while the effects file uses Add and throws on a path collision. The
        // whole dictionary is later handed to the motion loader.
        var models = new Dictionary<int, LoadedModel>(); var modelSnapshots = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); var maps = new Dictionary<int, IReadOnlyDictionary<ModernPrimitiveSelector, LoadedMesh>>();
        // Passed by ref into every LOD's color step, so the decoded-pixel count accumulates across
        // all LODs.
        long decodedColorPixels = 0;
        // Loads one level: validate the path, read a verified snapshot, parse the GLB, optionally
        // recolor it, then map and validate its meshes. models.Add throws if two entries claim the
        // same level.
        void LoadLod(int level, ModernAssetFile file)
        {
            cancellationToken.ThrowIfCancellationRequested(); ModernAssetPath.Validate(file.Path); string path = CompactContentReader.Resolve(directory, file.Path);
            byte[] snapshot = ReadSnapshot(path, file, cancellationToken); modelSnapshots.TryAdd(path, snapshot); var model = loader.LoadEquipmentGlb(snapshot, path, skinned.Count > 0, cancellationToken); models.Add(level, model);
            if (colorVariant is not null) loader.ApplyEquipmentColor(model, colorVariant, level, directory, snapshot, ref decodedColorPixels, cancellationToken);
            // A selector is (source node name, primitive index); an unknown or repeated selector
            // fails. The bone count is 0 when the model has no skeleton, so any skin joint then
            // fails validation.
            var map = new Dictionary<ModernPrimitiveSelector, LoadedMesh>(); foreach (var mesh in model.Meshes) { cancellationToken.ThrowIfCancellationRequested(); var selector = new ModernPrimitiveSelector(mesh.SourceNodeName, mesh.PrimitiveIndex); if (!expected.Contains(selector) || !map.TryAdd(selector, mesh)) throw new InvalidDataException("Unmapped/duplicate equipment primitive at LOD " + level + "."); ModernEquipmentRigBinding.ValidateMesh(mesh, model.Skeleton?.Bones.Count ?? 0, skinned.Contains(selector)); }
            // Map keys are already a subset of expected, so equal counts mean the LOD covers
            // exactly the expected primitives.
            if (map.Count != expected.Count) throw new InvalidDataException("Incomplete equipment LOD.");
            // LOD 0 is always loaded first, so models[0] exists when a later skinned LOD is
            // compared against its skeleton.
            maps.Add(level, new ReadOnlyDictionary<ModernPrimitiveSelector, LoadedMesh>(map)); if (level != 0 && skinned.Count > 0) ModernEquipmentRigBinding.Validate(models[0].Skeleton!, model.Skeleton!);
        }
        try
        {
            LoadLod(0, variant.Model); foreach (var lod in variant.Lods) LoadLod(lod.Level, lod.File); cancellationToken.ThrowIfCancellationRequested();
            var package = new ModernEquipmentPackage(definition, variant, models, maps, color);
            // From here on the package owns the models, so a failure disposes the package, which
            // also unregisters them.
            try
            {
                if (variant.Effects is not null)
                {
                    string effectsPath = CompactContentReader.Resolve(directory, variant.Effects.Path); byte[] snapshot = ReadSnapshot(effectsPath, variant.Effects, cancellationToken); modelSnapshots.Add(effectsPath, snapshot); package.Effects = ModernEquipmentEffectsDefinition.Parse(snapshot); package.Effects.Validate(definition, variant);
                }
                if (variant.Motion is not null) package.Motion = ModernEquipmentMotionAsset.Load(directory, package, modelSnapshots, cancellationToken);
                // Entries are keyed by LOD level. The hash comes from the base model for level 0,
                // otherwise from the single LOD with that level (Single throws unless exactly one
                // exists). Models without a skeleton get rigid hair motion; skinned ones get
                // surface motion.
                foreach (var entry in variant.SecondaryMotion) { byte[] animation = ReadSnapshot(CompactContentReader.Resolve(directory, entry.Value.Path), entry.Value, cancellationToken); string modelSha = entry.Key == 0 ? variant.Model.Sha256 : variant.Lods.Single(l => l.Level == entry.Key).File.Sha256; if (models[entry.Key].Skeleton is null) RigidHairMotionAsset.Attach(models[entry.Key], animation, modelSha); else SurfaceMotionAsset.Attach(models[entry.Key], animation, modelSha); }
                return package;
            }
            catch
            {
                package.Dispose();
                throw;
            }
        }
        catch { foreach (var model in models.Values) model.Dispose(); throw; }
    }

    /// <summary>
    /// Reads a declared file completely into memory, hashing as it reads, and returns the bytes
    /// only if the length and SHA-256 both match the declaration.
    /// </summary>
    internal static byte[] ReadSnapshot(string path, ModernAssetFile file, CancellationToken token)
    {
        // The declared size must lie in 1 byte to 512 MiB, which also keeps the checked int cast
        // below from overflowing.
        if (file.Bytes <= 0 || file.Bytes > 512L * 1024 * 1024) throw new InvalidDataException("Equipment payload exceeds bounds.");
        using var stream = ContentFile.OpenReadBounded(path, file.Bytes) ?? throw new InvalidDataException("Missing equipment payload: " + file.Path);
        if (!stream.CanRead || !stream.CanSeek || stream.Length != file.Bytes) throw new InvalidDataException("Equipment payload length mismatch.");
        var bytes = new byte[checked((int)file.Bytes)]; using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); int offset = 0;
        // Reads in chunks of at most 128 KiB, checking for cancellation between chunks; a
        // zero-byte read before the buffer is full means the file is shorter than declared.
        while (offset < bytes.Length) { token.ThrowIfCancellationRequested(); int read = stream.Read(bytes, offset, Math.Min(128 * 1024, bytes.Length - offset)); if (read == 0) throw new InvalidDataException("Truncated equipment payload."); digest.AppendData(bytes, offset, read); offset += read; }
        token.ThrowIfCancellationRequested();
        // After the buffer is full, the stream must be at end of file with its length unchanged,
        // and the hex digest must match case-insensitively.
        if (stream.ReadByte() != -1 || stream.Length != file.Bytes || !Convert.ToHexString(digest.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Equipment payload hash/length mismatch.");
        return bytes;
    }
    internal void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(IsDisposed, this);
    /// <summary>
    /// Repeated calls do nothing. Distinct stops one model instance held under several levels from
    /// being disposed twice.
    /// </summary>
    public void Dispose() { if (IsDisposed) return; IsDisposed = true; foreach (var model in ModelsByLod.Values.Distinct()) { ValidatedModels.Remove(model); model.Dispose(); } }
}
