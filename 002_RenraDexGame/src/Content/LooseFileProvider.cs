using RenraDex.Core.Content;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RenraDex.Game.Content;

/// <summary>
/// Content provider that reads raw loose files from a directory.
/// </summary>
public class LooseFileProvider : IContentProvider
{
    private readonly string _rootPath;

    public string RootPath => _rootPath;

    public LooseFileProvider(string rootPath)
    {
        // Resolved once to a full path so RootPath and relative results from GetRelativePath share
        // one fixed base.
        _rootPath = Path.GetFullPath(rootPath);
    }

    private string GetAbsolutePath(string relativePath)
    {
        relativePath = relativePath.Replace('\\', '/');
        // Path.Combine returns relativePath alone when it is rooted, so an absolute input is not
        // kept under _rootPath.
        return Path.Combine(_rootPath, relativePath);
    }

    public bool Exists(string relativePath)
    {
        if (ProductionContentPolicy.IsRetired(relativePath)) return false;
        return File.Exists(GetAbsolutePath(relativePath));
    }

    public Stream? OpenRead(string relativePath)
    {
        if (ProductionContentPolicy.IsRetired(relativePath)) return null;
        var absolutePath = GetAbsolutePath(relativePath);
        if (!File.Exists(absolutePath)) return null;
        return File.OpenRead(absolutePath);
    }

    public byte[]? ReadAllBytes(string relativePath)
    {
        if (ProductionContentPolicy.IsRetired(relativePath)) return null;
        var absolutePath = GetAbsolutePath(relativePath);
        if (!File.Exists(absolutePath)) return null;
        return File.ReadAllBytes(absolutePath);
    }

    public string? ReadAllText(string relativePath)
    {
        if (ProductionContentPolicy.IsRetired(relativePath)) return null;
        var absolutePath = GetAbsolutePath(relativePath);
        if (!File.Exists(absolutePath)) return null;
        return File.ReadAllText(absolutePath, Encoding.UTF8);
    }

    public IEnumerable<string> EnumerateFiles(string pattern)
    {
        if (ProductionContentPolicy.IsRetired(pattern)) yield break;
        // Convert relative pattern to absolute
        pattern = pattern.Replace('\\', '/');
        var lastSlash = pattern.LastIndexOf('/');
        string dirPattern, filePattern;

        if (lastSlash >= 0)
        {
            dirPattern = pattern.Substring(0, lastSlash);
            filePattern = pattern.Substring(lastSlash + 1);
        }
        else
        {
            dirPattern = "";
            filePattern = pattern;
        }

        var recursiveIndex = dirPattern.IndexOf("**", StringComparison.Ordinal);
        // The walk starts at the folder before the first "**"; its trailing "/" is dropped so "/**"
        // (the content root itself) stays under _rootPath.
        if (recursiveIndex >= 0) dirPattern = dirPattern.Substring(0, recursiveIndex).TrimEnd('/');

        var absoluteDir = Path.Combine(_rootPath, dirPattern);
        if (!Directory.Exists(absoluteDir)) yield break;

        // Any "**" in the pattern, directory part included, switches to a recursive walk; the "**"
        // then becomes "*" for the file match.
        var searchOption = pattern.Contains("**") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        filePattern = filePattern.Replace("**", "*");
        // A pattern ending in "/" leaves an empty file pattern, which is widened to every file.
        if (string.IsNullOrEmpty(filePattern)) filePattern = "*";

        foreach (var file in EnumerateActiveFiles(absoluteDir, filePattern, searchOption == SearchOption.AllDirectories))
        {
            yield return Path.GetRelativePath(_rootPath, file).Replace('\\', '/');
        }
    }

    private IEnumerable<string> EnumerateActiveFiles(
        string directory,
        string pattern,
        bool recursive)
    {
        foreach (var file in Directory.EnumerateFiles(
            directory,
            pattern,
            SearchOption.TopDirectoryOnly))
        {
            yield return file;
        }

        if (!recursive)
            yield break;

        // Recursion is done by hand rather than with AllDirectories so that retired subfolders can
        // be skipped before they are entered.
        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            if (ProductionContentPolicy.IsRetired(
                Path.GetRelativePath(_rootPath, child)))
                continue;

            foreach (var file in EnumerateActiveFiles(child, pattern, true))
                yield return file;
        }
    }
}
