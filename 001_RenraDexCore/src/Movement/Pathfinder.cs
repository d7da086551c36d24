using System.Collections.Generic;

namespace RenraDex.Core.Movement;

using System;
using RenraDex.Core.Maps;
using RenraDex.Core.Models.Entities;
using RenraDex.Core;

/// <summary>
/// A* pathfinding implementation for Conquer Online using the static walkable layer.
/// Tile-based pathfinding with O(log n) priority queue operations.
/// Supports jump pathing when the destination is beyond MaxJumpDistance.
/// </summary>
public class Pathfinder
{
    /// <summary>
    /// Maximum path length to prevent hyper infinite search.
    /// </summary>
    public const int MaxPathLength = 2500;

    /// <summary>Maximum jump distance in tiles.</summary>
    public static int MaxJumpDistance = 16;

    /// <summary>8-direction delta X: SW, W, NW, N, NE, E, SE, S (ConquerAngle order)</summary>
    private static readonly int[] DeltaX = { -1, -1, -1, 0, 1, 1, 1, 0 };
    /// <summary>8-direction delta Y: SW, W, NW, N, NE, E, SE, S (ConquerAngle order)</summary>
    private static readonly int[] DeltaY = { 1, 0, -1, -1, -1, 0, 1, 1 };

    private const int CardinalCost = 10;  // Cost for N, S, E, W
    private const int DiagonalCost = 14;  // Cost for diagonal moves (approx. sqrt(2) * 10)

    private readonly WalkableLayer? _walkableLayer;
    private const int MaxNearestWalkableSearchRadius = 50;	// Finds a walkable tile even on the other side of walls

    // Performance optimization: Stateful pooling to eliminate per-search allocations
    private readonly HashSet<(int, int)> _pooledClosedSet = new();
    private readonly Dictionary<(int, int), PathNode> _pooledNodeMap = new();
    private readonly List<PathNode> _pooledResultPath = new();

    public Pathfinder(WalkableLayer? walkableLayer = null)
    {
        _walkableLayer = walkableLayer;
    }

    public List<PathNode> FindPath(int startX, int startY, int endX, int endY)
    {
        return FindPath(startX, startY, endX, endY, null);
    }

    public List<PathNode> FindPath(int startX, int startY, int endX, int endY, HashSet<(int X, int Y)>? occupiedTiles)
    {
        // The destination may be moved to a nearby walkable or unoccupied tile; the caller's
        // original target is kept only for logging.
        var originalEndX = endX;
        var originalEndY = endY;

        // If no walkable layer, use simple direct path
        if (_walkableLayer == null)
        {
            LogFile.Write($"[PATHFIND] No walkable layer, using direct path from ({startX},{startY}) to ({endX},{endY})");
            return FindDirectPath(startX, startY, endX, endY);
        }

        // Start must always be walkable
        if (!IsWalkable(startX, startY))
        {
            LogFile.Write($"[PATHFIND] FAIL: Start position ({startX},{startY}) is not walkable");
            return new List<PathNode>();
        }

        // If destination is not walkable, find nearest walkable tile to destination (with proper limit)
        if (!IsWalkable(endX, endY))
        {
            LogFile.Write($"[PATHFIND] Destination ({endX},{endY}) is not walkable, searching for nearest walkable...");
            var nearestWalkable = FindNearestWalkableDestination(endX, endY, MaxNearestWalkableSearchRadius);
            if (!nearestWalkable.HasValue)
            {
                LogFile.Write($"[PATHFIND] FAIL: No walkable tile found within {MaxNearestWalkableSearchRadius} tiles of ({endX},{endY})");
                return new List<PathNode>();
            }
            LogFile.Write($"[PATHFIND] Found nearest walkable at ({nearestWalkable.Value.X},{nearestWalkable.Value.Y})");
            endX = nearestWalkable.Value.X;
            endY = nearestWalkable.Value.Y;
        }

        // Check if destination is occupied by another character
        if (occupiedTiles != null && occupiedTiles.Contains((endX, endY)))
        {
            // Find nearest unoccupied walkable tile
            var unoccupied = FindNearestUnoccupiedTile(endX, endY, occupiedTiles);
            if (!unoccupied.HasValue)
            {
                LogFile.Write($"[PATHFIND] FAIL: Destination ({endX},{endY}) is occupied and no unoccupied tile nearby");
                return new List<PathNode>();
            }
            endX = unoccupied.Value.X;
            endY = unoccupied.Value.Y;
        }

        LogFile.Write($"[PATHFIND] Searching path from ({startX},{startY}) to ({endX},{endY}) [original dest: ({originalEndX},{originalEndY})]");

        // First try with heuristic for fast paths
        var (path, nodesExplored) = FindPathInternalWithStats(startX, startY, endX, endY, occupiedTiles, useHeuristic: true);
        LogFile.Write($"[PATHFIND] A* explored {nodesExplored} nodes, found path: {path.Count > 0}");

        // If no path found, try BFS-like with zero heuristic as fallback (guarantees finding path if exists)
        if (path.Count == 0)
        {
            LogFile.Write($"[PATHFIND] A* failed, trying BFS fallback...");
            // With H at 0 the search expands purely by cost from the start.
            var (fallbackPath, fallbackNodes) = FindPathInternalWithStats(startX, startY, endX, endY, occupiedTiles, useHeuristic: false);
            path = fallbackPath;
            nodesExplored = fallbackNodes;
            LogFile.Write($"[PATHFIND] BFS explored {nodesExplored} nodes, found path: {path.Count > 0}");
        }

        if (path.Count > 0)
        {
            LogFile.Write($"[PATHFIND] SUCCESS: Found path with {path.Count} steps");
        }
        else
        {
            LogFile.Write($"[PATHFIND] FAIL: No path found from ({startX},{startY}) to ({endX},{endY}) - areas may not be connected");
        }

        return path;
    }

    /// <summary>
    /// Internal A* with stats tracking for debugging and heuristic control.
    /// </summary>
    private (List<PathNode> path, int nodesExplored) FindPathInternalWithStats(
        int startX, int startY, int endX, int endY,
        HashSet<(int X, int Y)>? occupiedTiles,
        bool useHeuristic)
    {
        // The open set is new on every call, but the closed set and node map are instance fields
        // cleared here. One Pathfinder therefore runs one search at a time.
        var openSet = new PriorityQueue<PathNode, int>();
        _pooledClosedSet.Clear();
        _pooledNodeMap.Clear();

        int nodesExplored = 0;
        int pathLengthHits = 0;

        // Priority = F cost (G + H)
        var startNode = new PathNode(startX, startY) { G = 0, H = useHeuristic ? CalculateHeuristic(startX, startY, endX, endY) : 0 };
        openSet.Enqueue(startNode, startNode.F);
        _pooledNodeMap[(startX, startY)] = startNode;

        while (openSet.Count > 0)
        {
            var current = openSet.Dequeue();

            // The goal test runs before the closed-set test, so the first time the goal comes off
            // the queue it returns, even if a copy was already closed.
            if (current.X == endX && current.Y == endY)
            {
                return (ReconstructPath(current), nodesExplored);
            }

            // PriorityQueue has no decrease-key, so a tile can be queued several times with
            // different costs. Only the first, cheapest dequeue is expanded, and later stale
            // copies are skipped here.
            if (_pooledClosedSet.Contains((current.X, current.Y))) continue;
            _pooledClosedSet.Add((current.X, current.Y));
            nodesExplored++;

            // Check path length limit
            if (current.G / CardinalCost > MaxPathLength)
            {
                pathLengthHits++;
                continue; // Skip exploring this node - path too long
            }

            for (int i = 0; i < 8; i++)
            {
                var nx = current.X + DeltaX[i];
                var ny = current.Y + DeltaY[i];

                if (_pooledClosedSet.Contains((nx, ny)) || !IsWalkable(nx, ny)) continue;

                if (occupiedTiles != null && occupiedTiles.Contains((nx, ny)))
                {
                    // Tiles other characters stand on are never entered, except the destination
                    // itself, so the search can still reach an occupied goal.
                    if (nx != endX || ny != endY)
                        continue;
                }

                bool isDiagonal = DeltaX[i] != 0 && DeltaY[i] != 0;
                int moveCost = isDiagonal ? DiagonalCost : CardinalCost;
                int tentativeG = current.G + moveCost;

                if (!_pooledNodeMap.TryGetValue((nx, ny), out var existingNode) || tentativeG < existingNode.G)
                {
                    var newNode = new PathNode(nx, ny)
                    {
                        G = tentativeG,
                        H = useHeuristic ? CalculateHeuristic(nx, ny, endX, endY) : 0,
                        Parent = current,
                        Direction = (ConquerAngle)(byte)i
                    };
                    _pooledNodeMap[(nx, ny)] = newNode;
                    openSet.Enqueue(newNode, newNode.F);
                }
            }
        }

        if (pathLengthHits > 0)
        {
            LogFile.Write($"[PATHFIND] Path length limit ({MaxPathLength}) hit {pathLengthHits} times during search");
        }

        return (new List<PathNode>(), nodesExplored);
    }

    /// <summary>
    /// Find the nearest walkable tile to the destination, searching outward ring by ring within a radius.
    /// </summary>
    private (int X, int Y)? FindNearestWalkableDestination(int x, int y, int maxRadius)
    {
        if (IsWalkable(x, y)) return (x, y);

        // Search rings outward from the point
        for (int radius = 1; radius <= maxRadius; radius++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    // Only tiles on the ring's border are tested; the inner tiles were covered by
                    // smaller radii. Radius 1 tests 8 tiles and radius 2 tests 16. Within a ring,
                    // the lowest dx is found first.
                    if (Math.Abs(dx) != radius && Math.Abs(dy) != radius) continue;
                    var nx = x + dx;
                    var ny = y + dy;
                    if (IsWalkable(nx, ny))
                        return (nx, ny);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Find an unoccupied walkable tile adjacent to the given position.
    /// </summary>
    private (int X, int Y)? FindNearestUnoccupiedTile(int x, int y, HashSet<(int X, int Y)> occupiedTiles)
    {
        // Check 8 adjacent tiles for an unoccupied walkable tile
        for (int i = 0; i < 8; i++)
        {
            var nx = x + DeltaX[i];
            var ny = y + DeltaY[i];
            if (IsWalkable(nx, ny) && !occupiedTiles.Contains((nx, ny)))
                return (nx, ny);
        }
        return null;
    }

    /// <summary>
    /// Simple direct path without collision - steps toward the target in the 8 directions.
    /// Respects path length limit.
    /// </summary>
    private List<PathNode> FindDirectPath(int startX, int startY, int endX, int endY)
    {
        var path = new List<PathNode>();
        int x = startX, y = startY;

        while (x != endX || y != endY)
        {
            // Caps the straight-line fallback at MaxPathLength steps, so a far target yields a
            // truncated path that does not reach it.
            if (path.Count >= MaxPathLength) break;

            var dir = GetDirection(x, y, endX, endY);
            x += DeltaX[(byte)dir];
            y += DeltaY[(byte)dir];
            path.Add(new PathNode(x, y) { Direction = dir });
        }

        return path;
    }

    public bool IsWalkable(int x, int y)
    {
        // Without map data every tile counts as walkable, including negative or out-of-map
        // coordinates.
        if (_walkableLayer == null) return true; // No walkable data = assume walkable
        return _walkableLayer.IsWalkable(x, y);
    }

    /// <summary>
    /// Checks if a jump from one position to another is valid (destination must be walkable).
    /// Jump distance must be within MaxJumpDistance.
    /// </summary>
    public bool CanJumpTo(int fromX, int fromY, int toX, int toY)
    {
        int dx = Math.Abs(toX - fromX);
        int dy = Math.Abs(toY - fromY);
        int distance = Math.Max(dx, dy);

        if (distance > MaxJumpDistance) return false;

        // Check if destination is walkable
        return IsWalkable(toX, toY);
    }

    /// <summary>
    /// Finds the nearest jump target position. Uses walkability check at destination.
    /// </summary>
    public (int X, int Y)? FindNearestJumpTarget(int fromX, int fromY, int toX, int toY)
    {
        int dx = toX - fromX;
        int dy = toY - fromY;
        int distance = Math.Max(Math.Abs(dx), Math.Abs(dy));

        // A zero-distance jump is only valid if the current tile is walkable.
        if (distance == 0) return IsWalkable(fromX, fromY) ? (fromX, fromY) : null;

        // If destination is walkable and within jump distance, that's our target
        if (distance <= MaxJumpDistance && IsWalkable(toX, toY))
            return (toX, toY);

        // Otherwise, interpolate along the path
        float stepX = (float)dx / distance;
        float stepY = (float)dy / distance;

        // Samples the straight line from the far end back toward the start, so the furthest
        // walkable tile within MaxJumpDistance wins. For example, (0,0) to (40,20) gives steps 1
        // and 0.5, so i=16 tests (16,8).
        for (int i = distance; i >= 1; i--)
        {
            int tx = (int)MathF.Round(fromX + stepX * i);
            int ty = (int)MathF.Round(fromY + stepY * i);

            if (i <= MaxJumpDistance && IsWalkable(tx, ty))
                return (tx, ty);
        }

        return null;
    }

    private int CalculateHeuristic(int x1, int y1, int x2, int y2)
    {
        // Octile distance: the exact cost of an unobstructed path using cardinal and diagonal moves,
        // so it never over-estimates and keeps A* optimal.
        int dx = Math.Abs(x2 - x1);
        int dy = Math.Abs(y2 - y1);
        // Admissible heuristic: scale by CardinalCost, using diagonal cost for the diagonal component
        return CardinalCost * Math.Max(dx, dy) + (DiagonalCost - CardinalCost) * Math.Min(dx, dy);
    }

    private List<PathNode> ReconstructPath(PathNode? endNode)
    {
        var path = new List<PathNode>();
        var current = endNode;

        // The start node has no Parent, so it is left out. A search whose start equals its end
        // yields an empty list.
        while (current?.Parent != null)
        {
            path.Add(current);
            current = current.Parent;
        }

        path.Reverse();
        return path;
    }

    /// <summary>
    /// Calculate direction from one point to another.
    /// Uses 8-direction indexing matching ConquerAngle enum.
    /// </summary>
    public static ConquerAngle GetDirection(int fromX, int fromY, int toX, int toY)
    {
        var dx = Math.Sign(toX - fromX);
        var dy = Math.Sign(toY - fromY);

        return (dx, dy) switch
        {
            (-1, 1) => ConquerAngle.SouthWest,
            (-1, 0) => ConquerAngle.West,
            (-1, -1) => ConquerAngle.NorthWest,
            (0, -1) => ConquerAngle.North,
            (1, -1) => ConquerAngle.NorthEast,
            (1, 0) => ConquerAngle.East,
            (1, 1) => ConquerAngle.SouthEast,
            (0, 1) => ConquerAngle.South,
            _ => ConquerAngle.South
        };
    }

    /// <summary>
    /// Get Chebyshev distance between two points.
    /// </summary>
    public static int GetDistance(int x1, int y1, int x2, int y2)
    {
        return Math.Max(Math.Abs(x2 - x1), Math.Abs(y2 - y1));
    }

    /// <summary>
    /// Calculate jump path - returns intermediate waypoints when destination is beyond MaxJumpDistance.
    /// Uses A* to find a long path, then places a waypoint every (MaxJumpDistance - 1) steps
    /// so that each jump stays within range.
    /// </summary>
    public List<(int X, int Y)> CalculateJumpPath(int fromX, int fromY, int toX, int toY)
    {
        var waypoints = new List<(int, int)>();

        if (GetDistance(fromX, fromY, toX, toY) <= MaxJumpDistance)
        {
            // Direct jump possible
            if (IsWalkable(toX, toY))
                waypoints.Add((toX, toY));
            return waypoints;
        }

        // Find a path using A* first
        var path = FindPath(fromX, fromY, toX, toY);
        if (path.Count == 0)
        {
            // No path found
            return waypoints;
        }

        // Traversing the A* path, place a jump target every (MaxJumpDistance - 1) steps
        int jumpTargetRemaining = MaxJumpDistance - 1;
        int currentSegmentLength = 0;
        int lastLeaveMinorIdx = -1;

        for (int i = 0; i < path.Count; i++)
        {
            currentSegmentLength++;

            if (currentSegmentLength >= jumpTargetRemaining)
            {
                waypoints.Add((path[i].X, path[i].Y));
                lastLeaveMinorIdx = i;
                currentSegmentLength = 0; // Reset segment
            }
        }

        // Ensure destination is included
        var finalNode = path[path.Count - 1];
        // The last waypoint may fall short of the path's end, so the end tile is appended, either
        // directly if in range or by re-walking the remaining steps.
        if (waypoints.Count == 0 || waypoints[waypoints.Count - 1] != (finalNode.X, finalNode.Y))
        {
            int lastPathX = waypoints.Count > 0 ? waypoints[waypoints.Count - 1].Item1 : fromX;
            int lastPathY = waypoints.Count > 0 ? waypoints[waypoints.Count - 1].Item2 : fromY;

            if (GetDistance(lastPathX, lastPathY, finalNode.X, finalNode.Y) <= MaxJumpDistance)
            {
                waypoints.Add((finalNode.X, finalNode.Y));
            }
            else
            {
                int startIdx = lastLeaveMinorIdx + 1;
                currentSegmentLength = 0;
                for (int i = startIdx; i < path.Count; i++)
                {
                    currentSegmentLength++;
                    if (currentSegmentLength >= jumpTargetRemaining || i == path.Count - 1)
                    {
                        waypoints.Add((path[i].X, path[i].Y));
                        currentSegmentLength = 0;
                    }
                }
            }
        }

        return waypoints;
    }
}

/// <summary>
/// Represents a node in the pathfinding graph.
/// </summary>
public class PathNode
{
    public int X { get; }
    public int Y { get; }
    /// <summary>
    /// Costs are in tenths of a tile: 10 for a straight step, 14 for a diagonal.
    /// </summary>
    public int G { get; set; } // Cost from start
    public int H { get; set; } // Heuristic cost to end
    public int F => G + H;
    public PathNode? Parent { get; set; }
    public ConquerAngle Direction { get; set; }

    public PathNode(int x, int y)
    {
        X = x;
        Y = y;
    }
}
