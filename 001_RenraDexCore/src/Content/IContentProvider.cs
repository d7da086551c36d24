namespace RenraDex.Core.Content;

/// <summary>
/// Abstracts file access for game assets.
/// Implementations can serve files from the APK, from extracted files, etc.
/// </summary>
public interface IContentProvider
{
    /// <summary>
    /// Checks whether a file exists at the given relative path.
    /// Paths are relative to the APK root (e.g. "TQAnimation/Mesh/Ascii/mesh_0001.ascii").
    /// </summary>
    bool Exists(string relativePath);

    /// <summary>
    /// Opens a file for reading. Returns null if the file does not exist.
    /// The caller is responsible for disposing the returned stream.
    /// </summary>
    Stream? OpenRead(string relativePath);

    /// <summary>
    /// Reads the entire file into a byte array.
    /// Returns null if the file does not exist.
    /// </summary>
    byte[]? ReadAllBytes(string relativePath);

    /// <summary>
    /// Reads the entire file as a string (UTF-8 by default).
    /// Returns null if the file does not exist.
    /// </summary>
    string? ReadAllText(string relativePath);

    /// <summary>
    /// Enumerates files matching a search pattern within a virtual directory.
    /// The pattern follows .NET Directory.EnumerateFiles semantics.
    /// </summary>
    IEnumerable<string> EnumerateFiles(string pattern);
}
