using System;

namespace RenraDex.Game.Content;

internal static class ProductionContentPolicy
{
    public static bool IsRetired(string relativePath)
    {
        bool retiredDirectory;
        // Only paths that may hold "." or ".." segments take the slower segment walk; others need
        // only their first segment checked.
        if (relativePath.StartsWith('.') ||
            relativePath.Contains("..", StringComparison.Ordinal))
        {
            var retiredSegments = new System.Collections.Generic.List<string>();
            foreach (var segment in relativePath.Replace('\\', '/').Split('/'))
            {
                if (segment.Length == 0 || segment == ".")
                    continue;

                // ".." at the start has nothing to pop and is kept, so "../TerrainV2" keeps ".."
                // first and is not reported as retired.
                if (segment == ".." && retiredSegments.Count > 0)
                    retiredSegments.RemoveAt(retiredSegments.Count - 1);
                else
                    retiredSegments.Add(segment.TrimEnd(' ', '.'));
            }
            retiredDirectory = retiredSegments.Count > 0 &&
                (retiredSegments[0].Equals("TerrainV2", StringComparison.OrdinalIgnoreCase) ||
                 retiredSegments[0].Equals("World3D", StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            // Leading slashes are skipped so "/World3D/x" still yields "World3D" as the first
            // segment.
            var candidate = relativePath.AsSpan().TrimStart("/\\");
            int separator = candidate.IndexOfAny('/', '\\');
            var directory = (separator >= 0 ? candidate[..separator] : candidate)
                .TrimEnd(" .");
            retiredDirectory =
                directory.Equals("TerrainV2".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                directory.Equals("World3D".AsSpan(), StringComparison.OrdinalIgnoreCase);
        }
        return retiredDirectory;
    }
}
