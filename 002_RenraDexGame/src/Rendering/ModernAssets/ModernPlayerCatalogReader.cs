/*
 * Reads the player visual registry and the equipment catalog it names into an immutable package.
 * Read loads the registry with a 1 MiB cap and resolves the catalog next to it. It then checks the
 * catalog's declared size and SHA-256, parses it and validates it against the registry. The
 * content reader captures the provider and root at construction; Validate runs between steps and
 * throws OperationCanceledException once either has changed. PreparedModernPlayerCatalog keeps a
 * validation delegate so the same kind of check can be repeated at adoption.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using RenraDex.Core.Content;
using RenraDex.Core.Modern;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering.Compact;

namespace RenraDex.Game.Rendering.ModernAssets;
/// <summary>Captured immutable payload; adoption still rejects a changed live catalog.</summary>
internal sealed record ModernPlayerCatalogData(string Root, ModernPlayerVisualRegistry Registry, ModernEquipmentCatalog Equipment, string EquipmentPath)
{
    internal static ModernPlayerCatalogData? Read(IModernPlayerCatalogReader reader, string registryPath, CancellationToken token)
    {
        // Validating after each read catches a provider swap that happened during the read.
        token.ThrowIfCancellationRequested(); reader.Validate();
        var payload = reader.Read(registryPath, 1_048_576, token); token.ThrowIfCancellationRequested(); reader.Validate();
        // A missing registry yields null, whereas a missing catalog throws.
        if (payload is null) return null;
        var registry = ModernPlayerVisualRegistry.Parse(payload);
        var root = Path.GetDirectoryName(registryPath)!;
        var exact = CompactContentReader.Resolve(root, registry.EquipmentCatalog.Path);
        var file = registry.EquipmentCatalog;
        // The declared size doubles as the read limit, so a larger file is rejected before
        // hashing; a declared size above 1 MiB is rejected by ReadCaptured's limit check.
        var bytes = reader.Read(exact, file.Bytes, token);
        if (bytes is null) throw new InvalidDataException("Missing player content: " + file.Path);
        if (bytes.Length != file.Bytes) throw new InvalidDataException("Player content size mismatch.");
        // The hex digest is compared case-insensitively against the registry's value.
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Player content hash mismatch: " + file.Path);
        var catalog = ModernEquipmentCatalog.Parse(bytes);
        registry.ValidateCatalog(catalog); token.ThrowIfCancellationRequested(); reader.Validate();
        return new(root, registry, catalog, exact);
    }
}
internal sealed class ModernPlayerCatalogContentReader : IModernPlayerCatalogReader
{
    private readonly string _root;
    private readonly IContentProvider? _provider;
    internal ModernPlayerCatalogContentReader(string root) { _root = Normalize(root); _provider = GameContentManager.Provider; Validate(); }
    public void Validate()
    {
        // The provider is compared by reference, and the root is compared only when a provider
        // exists.
        if (!ReferenceEquals(_provider, GameContentManager.Provider) ||
            (_provider is not null && !string.Equals(_root, Normalize(GameContentManager.ContentRoot), StringComparison.OrdinalIgnoreCase)))
            throw new OperationCanceledException("Modern player content provider changed during preparation.");
    }
    public byte[]? Read(string path, long maximum, CancellationToken token)
    {
        if (_provider is null) { Validate(); return ReadCaptured(path, maximum, token); }
        // Reads run inside the provider lifetime scope; an InvalidOperationException from it is
        // treated as provider shutdown and surfaced as cancellation.
        try { return GameContentManager.ReadWithProviderLifetime(() => { Validate(); return ReadCaptured(path, maximum, token); }); }
        catch (InvalidOperationException exception) { throw new OperationCanceledException("Modern player content provider shut down.", exception); }
    }
    private byte[]? ReadCaptured(string path, long maximum, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (maximum < 0 || maximum > 1_048_576) throw new InvalidDataException("Invalid player catalog byte limit.");
        // For example, root /game/content and path /game/content/players/catalog.bin give
        // players/catalog.bin, which is validated before anything is opened.
        var relative = Path.GetRelativePath(_root, Path.GetFullPath(path)).Replace('\\', '/');
        BoundedContentPath.ValidateRelative(relative, false);
        // With a provider, it must support bounded reads; with none, only the file system is used.
        var bounded = _provider is null ? null : _provider as IBoundedContentProvider ?? throw new NotSupportedException("The configured content provider does not support exact bounded reads.");
        FileStream? file = null;
        // A local file takes precedence; the bounded provider is asked for the relative path only
        // when the file or its directory is not found.
        try { file = File.OpenRead(path); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        using var stream = (Stream?)file ?? bounded?.OpenReadBounded(relative, maximum);
        if (stream is null) return null;
        // The stream must be seekable because its length is needed up front to size the buffer.
        if (!stream.CanRead || !stream.CanSeek || stream.Length > maximum) throw new InvalidDataException("Player content exceeds its size/stream limit.");
        var expected = stream.Length;
        var buffer = new byte[checked((int)expected)];
        stream.ReadExactly(buffer);
        // Any further byte or a changed length means the content changed while it was being read.
        if (stream.ReadByte() != -1 || stream.Length != expected) throw new InvalidDataException("Player content changed during read.");
        token.ThrowIfCancellationRequested();
        return buffer;
    }
    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
/// <summary>Immutable payload; adoption still performs the captured provider/root check.</summary>
public sealed class PreparedModernPlayerCatalog
{
    /// <summary>
    /// The delegate is run only by ValidateForAdoption, not at construction.
    /// </summary>
    private readonly Action _validate;
    internal string Root { get; }
    public ModernPlayerVisualRegistry Registry { get; }
    internal ModernEquipmentCatalog Equipment { get; }
    internal string EquipmentPath { get; }
    internal PreparedModernPlayerCatalog(ModernPlayerCatalogData data, Action validate) { Root = data.Root; Registry = data.Registry; Equipment = data.Equipment; EquipmentPath = data.EquipmentPath; _validate = validate; }
    internal void ValidateForAdoption() => _validate();
}
