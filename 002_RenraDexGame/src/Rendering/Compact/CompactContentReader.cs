/*
 * Maps relative content paths onto a normalized root directory and reads the files there under a
 * byte limit. Every path goes through Resolve, which validates the relative form, joins it to the
 * root, requires the result to stay under the root, and rejects any existing ancestor that is a
 * reparse point. OpenRead and ReadBytes build on Resolve and ContentFile's bounded open, while
 * EnumerateRelativeFiles resolves each walked entry the same way, so an unsafe entry throws
 * instead of being skipped. Checks made here fail with InvalidDataException through Require.
 */
using RenraDex.Core.Content;

namespace RenraDex.Game.Rendering.Compact;

/// <summary>
/// Bounded, case-insensitive reads below one deliberate local directory root.
/// </summary>
internal static class CompactContentReader
{
    internal static string Root(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Trimming the trailing separator gives one canonical root, so "C:\data\" and "C:\data"
        // both become "C:\data".
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        RejectReparseAncestors(full);
        return full;
    }

    internal static string Resolve(string root, string relative)
    {
        ValidateRelative(relative);
        root = Root(root);
        // Forward slashes become the platform separator, and GetFullPath collapses ".." segments
        // before the prefix test sees the path.
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // A volume root such as "C:\" keeps its separator after trimming, so one is appended only
        // when missing.
        string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // Comparing against root plus separator stops a sibling like "C:\dataX" from passing for
        // root "C:\data".
        Require(full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase), "Compact path escaped its root.");
        RejectReparseAncestors(full);
        return full;
    }

    internal static void ValidateRelative(string relative)
    {
        Require(!string.IsNullOrEmpty(relative) && relative.Length < 512, "Unsafe compact path.");
        BoundedContentPath.ValidateRelative(relative, false);
    }

    internal static bool Exists(string root, string relative) => ContentFile.ExistsExact(Resolve(root, relative));

    internal static Stream OpenRead(string root, string relative, long maxBytes)
    {
        // Capping at int.MaxValue lets ReadBytes cast any accepted length to int without overflow.
        Require(maxBytes is >= 0 and <= int.MaxValue, "Invalid compact byte limit.");
        string path = Resolve(root, relative);
        Stream? stream = ContentFile.OpenReadBounded(path, maxBytes)
            ?? throw new InvalidDataException("Missing compact dependency: " + relative);
        // The length is checked again on the opened stream, and on failure the stream is disposed
        // before rethrowing; on success the caller owns it.
        try { Require(stream.CanRead && stream.CanSeek && stream.Length <= maxBytes, "Compact dependency size/stream limit."); return stream; }
        catch { stream.Dispose(); throw; }
    }

    internal static byte[] ReadBytes(string root, string relative, long maxBytes)
    {
        using Stream stream = OpenRead(root, relative, maxBytes);
        long length = stream.Length;
        byte[] result = new byte[checked((int)length)];
        stream.ReadExactly(result);
        // Any extra byte or changed length after reading exactly Length bytes means the file
        // changed mid-read.
        Require(stream.ReadByte() == -1 && stream.Length == length, "Compact dependency changed during read.");
        return result;
    }

    /// <summary>
    /// Enumerates regular, non-reparse files below the exact root, plus the provider files
    /// under it. Reparse entries are rejected rather than followed.
    /// </summary>
    internal static IReadOnlyList<string> EnumerateRelativeFiles(string directory)
    {
        string root = Root(directory);
        HashSet<string> files = new(StringComparer.OrdinalIgnoreCase);
        Stack<string> directories = new();
        // A missing root yields an empty list rather than an exception.
        if (Directory.Exists(root)) directories.Push(root);
        while (directories.Count > 0)
        {
            string current = directories.Pop();
            RejectReparseAncestors(current);
            foreach (string entry in Directory.EnumerateFileSystemEntries(current))
            {
                // Each entry is re-resolved in '/' form so it passes the same checks as a direct
                // read.
                string relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
                string path = Resolve(root, relative);
                FileAttributes attributes = File.GetAttributes(path);
                Require((attributes & FileAttributes.ReparsePoint) == 0, "Reparse compact entries forbidden.");
                // Files whose relative paths differ only in case, such as "a.png" and "A.png",
                // fail the duplicate check.
                if ((attributes & FileAttributes.Directory) != 0) directories.Push(path);
                else Require(files.Add(relative), "Duplicate compact file path.");
            }
        }

        foreach (string providerPath in ContentFile.GetProviderFilesUnder(root))
        {
            string relative = Path.GetRelativePath(root, providerPath).Replace('\\', '/');
            _ = Resolve(root, relative);
            // Provider files skip the duplicate check, so one matching a walked file is merged.
            files.Add(relative);
        }

        return files.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static void RejectReparseAncestors(string path)
    {
        // The walk stops once GetDirectoryName returns null at the volume root.
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            try { Require((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "Reparse compact paths forbidden."); }
            // A path that does not exist yet cannot be a reparse point; every existing
            // ancestor is still checked.
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    private static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
}
