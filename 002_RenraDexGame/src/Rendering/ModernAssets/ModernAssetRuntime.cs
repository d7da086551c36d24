/*
 * Opens a modern model package and checks it against its JSON manifest before any decoding reads
 * it. Open reads the manifest next to model.glb and enforces byte limits. It hashes the model and
 * every dependency with SHA-256 through OpenVerified, and reads the companion marker when the
 * companion-v1 adapter is declared. The returned package holds only the verified model stream.
 * After the model loads, Attach checks bones, clips and meshes and turns on full skinning.
 * ValidateAttachments then confirms declared cloth, LOD and companion bindings.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenraDex.Core.Content;
using RenraDex.Core.Modern;
using RenraDex.Game.Rendering.Compact;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>A checked modern content package whose companions remain alive.</summary>
public sealed class ModernAssetPackage : IDisposable
{
    public ModernAssetManifest Manifest { get; }
    public Stream ModelStream { get; }
    /// <summary>
    /// Set by Open only when the manifest declares the companion-v1 adapter and its marker file
    /// passes validation; otherwise it stays null.
    /// </summary>
    internal LiveCompanionPackage? Companion { get; set; }

    internal ModernAssetPackage(ModernAssetManifest manifest, Stream stream)
    {
        Manifest = manifest;
        ModelStream = stream;
    }

    /// <summary>
    /// Only the model stream is held open, because Open disposes each dependency stream as soon as
    /// it has been verified.
    /// </summary>
    public void Dispose() => ModelStream.Dispose();
}

/// <summary>Opens a manifest and authenticates every byte before decoding consumes it.</summary>
public static class ModernAssetRuntime
{
    /// <summary>
    /// Byte ceilings are 1 MiB for the manifest, 512 MiB for the model, 2048 MiB for each
    /// dependency and 16384 MiB for the model plus all dependencies.
    /// </summary>
    private const long ManifestLimit = 1024 * 1024;
    private const long ModelLimit = 512L * 1024 * 1024;
    private const long DependencyLimit = 2048L * 1024 * 1024;
    private const long PackageLimit = 16384L * 1024 * 1024;

    public static ModernAssetPackage? Open(string modelPath) => Open(modelPath, CancellationToken.None);

    public static ModernAssetPackage? Open(string modelPath, CancellationToken cancellationToken)
    {
        // Returns null instead of throwing for any path that is not a modern package, so callers
        // can use it as a test.
        if (!Path.GetFileName(modelPath).Equals("model.glb", StringComparison.OrdinalIgnoreCase))
            return null;
        string directory = Path.GetDirectoryName(Path.GetFullPath(modelPath))!;
        if (!ContentFile.Exists(Path.Combine(directory, "model.json")))
            return null;
        cancellationToken.ThrowIfCancellationRequested();
        using var total = CompanionLoadMetrics.Measure("modern.open.total");
        using (Stream mainFile = CompactContentReader.OpenRead(directory, "model.json", ManifestLimit))
        {
            // The checked cast would throw on lengths above int range, but the manifest limit
            // keeps the length far below that.
            var bytes = new byte[checked((int)mainFile.Length)];
            mainFile.ReadExactly(bytes);
            // One extra read must hit end of file; a byte here means the file grew after its
            // length was taken.
            if (mainFile.ReadByte() != -1) throw new InvalidDataException("Modern manifest changed during read.");
            ModernAssetManifest manifest = ModernAssetManifest.Parse(bytes);
            if (!Resolve(directory, manifest.Model.Path).Equals(Path.GetFullPath(modelPath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Modern manifest describes a different main model.");
            if (manifest.Model.Bytes > ModelLimit ||
                manifest.Dependencies.Any(file => file.Bytes > DependencyLimit))
                throw new InvalidDataException("Modern payload exceeds the runtime byte limit.");
            // The test subtracts from the limit instead of adding to the total, so large sizes
            // cannot overflow. For example, a 512 MiB model plus eight 2048 MiB dependencies
            // reaches exactly 16896 MiB; the eighth dependency fails because 2048 > 16384 − 14848.
            long packageBytes = manifest.Model.Bytes;
            foreach (var dependency in manifest.Dependencies)
            {
                if (dependency.Bytes > PackageLimit - packageBytes)
                    throw new InvalidDataException("Modern package exceeds the runtime byte limit.");
                packageBytes += dependency.Bytes;
            }

            // One 64 KiB scratch buffer is reused for hashing the model and every dependency.
            var buffer = new byte[64 * 1024];
            Stream stream;
            using (var hash = CompanionLoadMetrics.Measure("hash.model", manifest.Model.Bytes))
            {
                stream = OpenVerified(directory, manifest.Model, buffer, cancellationToken);
            }
            try
            {
                var package = new ModernAssetPackage(manifest, stream);
                foreach (ModernAssetFile dependency in manifest.Dependencies)
                {
                    Stream dependencyStream;
                    using (var hash = CompanionLoadMetrics.Measure("hash.dependencies", dependency.Bytes))
                    {
                        dependencyStream = OpenVerified(directory, dependency, buffer, cancellationToken);
                    }
                    using Stream file = dependencyStream;
                    // Only the marker named companion-live3d.json under the companion-v1 adapter
                    // is parsed; every other dependency is verified and then closed unread.
                    if (manifest.Runtime.Adapter == "companion-v1" &&
                        dependency.Path.Equals("companion-live3d.json", StringComparison.OrdinalIgnoreCase))
                    {
                        if (file.Length > 64 * 1024)
                            throw new InvalidDataException("Companion marker exceeds 64KiB.");
                        // A depth limit of 8 bounds how deeply the marker JSON may nest.
                        using var document = JsonDocument.Parse(file, new JsonDocumentOptions { MaxDepth = 8 });
                        if (!document.RootElement.TryGetProperty("meshId", out JsonElement meshElement) ||
                            !meshElement.TryGetInt32(out int meshId))
                            throw new InvalidDataException("Modern companion marker requires an explicit meshId.");
                        LiveCompanionProfile profile = LiveCompanionProfile.ForMesh(meshId)
                            ?? throw new InvalidDataException("Modern companion adapter has no verified profile for this meshId.");
                        // JsonDocument.Parse consumed the stream, so it is rewound before the
                        // profile reads the same bytes again.
                        file.Position = 0;
                        package.Companion = profile.ReadPackage(file);
                        ValidateCompanionMapping(manifest, package.Companion);
                    }
                }
                // A companion-v1 manifest with no matching marker among its dependencies is
                // rejected here.
                if (manifest.Runtime.Adapter == "companion-v1" && package.Companion is null)
                    throw new InvalidDataException("Modern companion adapter requires its validated marker.");
                return package;
            }
            catch
            {
                // Any failure after the model stream opened disposes it, so no verified handle
                // leaks when an exception escapes.
                stream.Dispose();
                throw;
            }
        }
    }

    /// <summary>Main model attachment has no side effect on failure; callers must retain the package longer.</summary>
    internal static void Attach(LoadedModel model, ModernAssetPackage package)
    {
        ModernAssetManifest manifest = package.Manifest;
        // A model without a skeleton passes an empty bone list, so any bones the manifest names
        // are checked against nothing.
        manifest.ValidateLoaded(
            model.Skeleton?.Bones.Select(bone => bone.Name).ToArray() ?? Array.Empty<string>(),
            model.Animations.Select(animation => animation.Name).ToArray());
        foreach (ModernAnimationBinding binding in manifest.Animations.Values)
        {
            // Single throws unless exactly one clip has the bound name.
            LoadedAnimation animation = model.Animations.Single(animation => animation.Name == binding.Clip);
            if (!float.IsFinite(animation.Duration) || animation.Duration <= 0)
                throw new InvalidDataException("Modern animation must have a positive finite duration: " + binding.Clip);
        }
        LiveCompanionPackage? companion = package.Companion;
        if (companion is not null)
        {
            // Only the three locomotion clips are required to loop here; the other companion
            // states are not checked.
            foreach (string state in new[] { "Idle", "Walk", "Run" })
            {
                // The old adapter's explicit looping policy is the parity contract.
                if (!model.Animations.Single(animation => animation.Name == state).IsLooping)
                    throw new InvalidDataException("Companion locomotion must retain its existing loop behavior.");
            }
            if (manifest.Runtime.PreserveSkinAncestorTransforms != companion.PreserveSkinAncestorTransforms)
                throw new InvalidDataException("Modern transforms contradict the companion adapter.");
        }
        // Every mesh is checked before any flag is set, so a failed check leaves the model's
        // meshes unchanged.
        foreach (LoadedMesh mesh in model.Meshes)
        {
            if (!mesh.IsModern || mesh.SourceVertices is null ||
                (mesh.FullSkinInfluences is not null && mesh.FullSkinInfluences.Length != mesh.SourceVertices.Length))
                throw new InvalidDataException("Modern mesh vertex/influence arrays are inconsistent.");
        }
        foreach (LoadedMesh mesh in model.Meshes)
            mesh.UseFullSkinning = true;
        // The manifest is attached last, so it appears on the model only after every check above
        // has passed.
        model.ModernManifest = manifest;
    }

    /// <summary>Success-only renderer hook; it may inspect the GraphicsDevice supplied by LoadedModel.</summary>
    internal static void ValidateAttachments(LoadedModel model, ModernAssetPackage package)
    {
        ModernCapabilities capabilities = package.Manifest.Capabilities;
        // Cloth fails if the adapter produced no simulation or recorded an error; that error text
        // is appended to the message.
        if (capabilities.Cloth && (model.ClothPhysics is null || model.ClothPhysicsError is not null))
            throw new InvalidDataException("Declared modern cloth was not accepted by its adapter: " + model.ClothPhysicsError);
        // LOD is accepted only when the status string is exactly "ready".
        if (capabilities.Lod && model.CompanionLodStatus != "ready")
            throw new InvalidDataException("Declared modern LOD was not accepted by its adapter: " + model.CompanionLodStatus);
        LiveCompanionPackage? companion = package.Companion;
        if (companion is not null)
        {
            LiveCompanionProfile profile = LiveCompanionProfile.ForMesh(companion.MeshId);
            profile.ValidateStructure(model, companion, requireReady: false);
            LiveCompanionProfile.BindPackage(model, companion);
        }
    }

    private static void ValidateCompanionMapping(ModernAssetManifest manifest, LiveCompanionPackage companion)
    {
        // These seven states must be the only manifest bindings, because the count must match and
        // each state must be present.
        string[] states = { "Idle", "Walk", "Run", "Attack", "Hurt", "Jump", "Death" };
        if (!companion.Full || manifest.Animations.Count != states.Length)
            throw new InvalidDataException("Modern companion-v1 requires exactly the full adapter states.");
        foreach (string state in states)
        {
            // Only Death may map to a differently named clip; the other states must bind a clip
            // with the state's own name.
            string expected = state == "Death" ? companion.DeathClip : state;
            bool loop = state is "Idle" or "Walk" or "Run";
            // Run for mesh 50020 expects speed 0.6; every other state and mesh expects 1. The
            // floats are compared exactly.
            float speed = state == "Run" && companion.MeshId == 50020 ? 0.6f : 1f;
            if (!manifest.Animations.TryGetValue(state, out ModernAnimationBinding binding) ||
                binding.Clip != expected || binding.Loop != loop || binding.Speed != speed)
                throw new InvalidDataException("Modern mapping contradicts companion-v1 behavior: " + state);
        }
        if (manifest.Runtime.PreserveSkinAncestorTransforms != companion.PreserveSkinAncestorTransforms)
            throw new InvalidDataException("Modern transforms contradict the companion adapter.");
    }

    private static string Resolve(string directory, string path)
    {
        // The relative path is validated before it is joined to the package directory.
        ModernAssetPath.Validate(path);
        return CompactContentReader.Resolve(directory, path);
    }

    private static Stream OpenVerified(string directory, ModernAssetFile file, byte[] buffer, CancellationToken cancellationToken)
    {
        // The open is bounded by the size the manifest declares, and a null result is reported as
        // a missing dependency.
        Stream stream = ContentFile.OpenReadBounded(Resolve(directory, file.Path), file.Bytes) ??
            throw new InvalidDataException("Missing modern dependency: " + file.Path);
        try
        {
            if (!stream.CanRead || !stream.CanSeek || stream.Length != file.Bytes)
                throw new InvalidDataException("Modern payload length mismatch: " + file.Path);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long remaining = file.Bytes;
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each read asks for at most the buffer size or the bytes still expected. A 100
                // KiB file takes a 64 KiB read and then a 36 KiB read.
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read == 0) throw new InvalidDataException("Truncated modern payload: " + file.Path);
                hash.AppendData(buffer, 0, read);
                remaining -= read;
            }
            // The stream must be at end of file with its length unchanged, and the hex digest must
            // match the manifest's value in any letter case.
            if (stream.ReadByte() != -1 || stream.Length != file.Bytes ||
                !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Modern payload hash/length mismatch: " + file.Path);
            // The stream is rewound so its consumer reads from the first byte that was hashed.
            stream.Position = 0;
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }
}
