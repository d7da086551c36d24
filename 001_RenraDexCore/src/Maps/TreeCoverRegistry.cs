/*
 * Decides whether a covermap cover is a tree by reducing its name to a bare identifier and looking
 * it up in a fixed set. Normalize drops everything up to the last forward or back slash and one
 * trailing .tga, .dds or .png. The lookup ignores case.
 */
using System;
using System.Collections.Generic;

namespace RenraDex.Core.Maps;

/// <summary>
/// Identifies covermap tree/plant covers.
/// A cover is a tree if its identifier — path and extension stripped — appears here.
/// </summary>
public static class TreeCoverRegistry
{
    /// <summary>
    /// OrdinalIgnoreCase makes "Tree01" and "TREE01" match "tree01".
    /// </summary>
    private static readonly HashSet<string> Trees = new(StringComparer.OrdinalIgnoreCase)
    {
        "tree01", "tree02", "tree03", "tree04", "tree05", "tree06", "tree07",
        "tree08", "tree09", "tree10", "tree12",
        "tomb01", "tomb02", "sand04", "sand05", "sand06",
        "sand20", "sand21", "sand22", "sand23", "km09",
        "forest06", "forest07", "forest08", "forest09", "forest10", "forest11",
        "forest12", "forest13", "forest14", "forest15", "forest17",

        "ch-tree01", "ch-tree02", "ch-tree03", "dh40",
        "np07", "np08", "np09", "np10", "np11", "np12", "np13",
        "np16", "np17", "np18",

        "c-city14", "c-city15", "c-city16",

        "thorp011", "thorp016", "thorp017", "thorp018", "thorp019",
        "thorp021", "thorp022", "thorp023", "thorp025",
        "thorp030", "thorp031"
    };

    /// <summary>
    /// Null or empty names return false before Normalize runs.
    /// </summary>
    public static bool IsTree(string? coverName)
    {
        if (string.IsNullOrEmpty(coverName))
        {
            return false;
        }

        return Trees.Contains(Normalize(coverName));
    }

    private static string Normalize(string name)
    {
        // Example: "props/Tree01.TGA" has its last slash at index 5, leaving "Tree01.TGA"; the
        // extension is then stripped to "Tree01", which matches.
        var sep = name.LastIndexOfAny(new[] { '/', '\\' });
        if (sep >= 0)
        {
            name = name[(sep + 1)..];
        }

        if (name.EndsWith(".tga", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            // All three extensions are four characters including the dot. Only one extension is
            // removed, and any other extension is kept, so such a name finds no match.
            name = name[..^4];
        }

        return name;
    }
}
