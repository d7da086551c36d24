using RenraDex.Core.Maps;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Packets;
using System;
using System.Collections.Generic;

namespace RenraDex.Core.Movement;

/// <summary>
/// Movement controller that manages player movement and pathfinding
/// </summary>
public class MovementController
{
    /// <summary>Walking movement speed</summary>
    public const float WalkSpeed = 3.3333333f;

    /// <summary>Running movement speed</summary>
    public const float RunSpeed = 6.6666665f;

    /// <summary>Mounted movement speed</summary>
    public const float MountSpeed = 8.0f;

    /// <summary>Minimum time between running or mounted movement steps.</summary>
    public const float MovementCooldown = 0.15f;

    /// <summary>Jump cooldown as a fraction of the jump duration</summary>
    public const float JumpCooldownPercent = 1.0f;

    private Pathfinder _pathfinder;
    private double _movementTimer;
    private float _jumpTimer;
    private bool _isRunning;
    private bool _isMounted;
    private ConquerAngle _stepDirection;
    private bool _stepRunning;
    private bool _stepMounted;

    /// <summary>
    /// Event fired when a movement packet should be sent
    /// </summary>
    public event Action<MsgWalk>? OnMovementPacket;

    /// <summary>
    /// Event fired when a jump packet should be sent
    /// </summary>
    public event Action<MsgAction>? OnJumpPacket;

    /// <summary>
    /// Event fired when path is completed
    /// </summary>
    public event Action? OnPathCompleted;

    /// <summary>
    /// Queued jump to execute once current jump finishes (prevents dropped repeated jumps)
    /// </summary>
    private (int fromX, int fromY, int toX, int toY, uint playerUID, float jumpDuration)? _queuedJump;

    /// <summary>
    /// Whether a queued jump is pending
    /// </summary>
    public bool HasQueuedJump => _queuedJump != null;

    private readonly Queue<PathNode> _pathQueue = new();

    /// <summary>
    /// Locomotion timing tuning applied to movement steps.
    /// </summary>
    public PlayerLocomotionTuning Tuning { get; private set; } = PlayerLocomotionTuning.Default;

    /// <summary>Current movement path being followed by the walker client</summary>
    public IReadOnlyCollection<PathNode> CurrentPath => _pathQueue;

    /// <summary>Whether the walker client is following a path</summary>
    public bool IsFollowingPath => _pathQueue.Count > 0;

    /// <summary>Whether the walker client is running</summary>
    public bool IsRunning => _isRunning;

    /// <summary>Speed multiplier (1x = normal)</summary>
    public float SpeedMultiplier { get; set; } = 1.0f;

    /// <summary>
    /// Step interval for the given movement state.
    /// Mount speed takes precedence over running and normal walking.
    /// </summary>
    public float GetConfiguredStepInterval(bool running, bool mounted = false, ConquerAngle? direction = null)
        => GetStepInterval(running, mounted) /
           (mounted ? 1f : Tuning.Movement(running, direction is { } d && PlayerLocomotionTuning.IsScreenDiagonal(d)));

    /// <summary>
    /// Apply new tuning without changing movement interpretation.
    /// The already-scheduled step is rescaled to the new interval, so the change is immediate.
    /// </summary>
    public void SetTuning(PlayerLocomotionTuning tuning)
    {
        tuning.Validate();
        // The old interval must be read before Tuning is replaced, so a pending step keeps its
        // elapsed fraction. For example, 0.1 s left of 0.3 becomes 0.05 s when the interval
        // halves.
        float oldInterval = GetConfiguredStepInterval(_stepRunning, _stepMounted, _stepDirection);
        Tuning = tuning;
        float newInterval = GetConfiguredStepInterval(_stepRunning, _stepMounted, _stepDirection);
        if (_movementTimer > 0)
            _movementTimer *= newInterval / oldInterval;
    }

    /// <summary>
    /// Running and mounted share the 0.15 s cooldown. Walking takes 0.3 s per step.
    /// </summary>
    public static float GetStepInterval(bool running, bool mounted = false) =>
        mounted || running ? MovementCooldown : 0.3f;

    /// <summary>
    /// A step may be taken only when the movement timer has elapsed.
    /// </summary>
    public static bool IsStepReady(double remainingSeconds) => remainingSeconds <= 0.000001;

    /// <summary>The destination of the current path (set by MoveTo)</summary>
    public (int x, int y)? TargetDestination { get; private set; }

    /// <summary>
    /// Create a movement controller.
    /// </summary>
    public MovementController(WalkableLayer? walkableLayer = null)
    {
        _pathfinder = new Pathfinder(walkableLayer);
    }

    /// <summary>
    /// Replace the walkable layer when switching maps.
    /// </summary>
    public void SetWalkableLayer(WalkableLayer walkableLayer)
    {
        ClearPath();
        _pathfinder = new Pathfinder(walkableLayer);
    }

    /// <summary>
    /// Set whether the player is running
    /// </summary>
    public void SetRunning(bool running) => _isRunning = running;

    /// <summary>
    /// Set whether the player is mounted (faster movement)
    /// </summary>
    public void SetMounted(bool mounted) => _isMounted = mounted;

    /// <summary>
    /// Update movement timer - called every frame
    /// </summary>
    /// <param name="deltaTime">Time in seconds since last update</param>
    /// <param name="playerX">Current player X position</param>
    /// <param name="playerY">Current player Y position</param>
    /// <param name="playerUID">Player's UID for packet building</param>
    public void Update(float deltaTime, int playerX, int playerY, uint playerUID)
    {
        float scaledDelta = deltaTime * SpeedMultiplier;

        // Time scales with SpeedMultiplier, so 2x halves the real time per step. The timer may go
        // negative and carry overlap into the next step.
        if (_movementTimer > 0) _movementTimer -= scaledDelta;

        if (_jumpTimer > 0)
            _jumpTimer -= scaledDelta;

        // Process path movement
        if (_pathQueue.Count > 0 && IsStepReady(_movementTimer))
        {
            // Only one node is sent per frame, even if the negative carry covers more than one
            // interval.
            ProcessNextPathNode(playerX, playerY, playerUID);
        }
        else if (_pathQueue.Count == 0 && _movementTimer < 0)
        {
            // A leftover negative carry would otherwise let a later manual step fire early.
            _movementTimer = 0; // clear accumulated negative carry once path is done
        }
    }

    /// <summary>
    /// Move in a specific direction (single step).
    /// Clears any existing path so manual movement takes priority immediately.
    /// </summary>
    public void MoveInDirection(ConquerAngle direction, uint playerUID, bool running = false)
    {
        if (!IsStepReady(_movementTimer))
            return;

        // Clear existing path — manual direction input overrides pathfinding
        ClearPath();

        var packet = new MsgWalk
        {
            UID = playerUID,
            Direction = (byte)direction,
            Running = (uint)(running ? 1 : _isMounted ? 9 : 0)
        };
        OnMovementPacket?.Invoke(packet);

        _stepDirection = direction;
        _stepRunning = running;
        _stepMounted = _isMounted;
        // Adding to the current timer instead of setting it keeps sub-frame overshoot. The
        // Math.Max clamps a large negative carry so steps cannot burst.
        _movementTimer = Math.Max(0, _movementTimer +
            GetConfiguredStepInterval(running, _isMounted, direction));
    }

    /// <summary>
    /// Move to target destination using BFS pathfinding
    /// </summary>
    /// <returns>True if a path was found</returns>
    public bool MoveTo(int fromX, int fromY, int toX, int toY)
    {
        return MoveTo(fromX, fromY, toX, toY, null);
    }

    /// <summary>
    /// Move to target destination using BFS pathfinding, avoiding occupied tiles.
    /// </summary>
    /// <returns>True if a path was found</returns>
    public bool MoveTo(int fromX, int fromY, int toX, int toY, HashSet<(int, int)>? occupiedTiles)
    {
        // Only reset step timer if we don't have an active path in progress
        // Otherwise the timer gets clobbered mid-step, freezing movement
        if (_pathQueue.Count == 0)
        {
            // A pending positive timer is kept so a new path cannot step before the current step's
            // cooldown ends.
            _movementTimer = Math.Max(0, _movementTimer); // preserve overlap carry-over
        }
        _pathQueue.Clear();
        TargetDestination = null;

        var path = _pathfinder.FindPath(fromX, fromY, toX, toY, occupiedTiles);
        // On failure the old path is already cleared and no completion event fires.
        if (path.Count == 0)
            return false;

        foreach (var node in path)
            _pathQueue.Enqueue(node);

        TargetDestination = (toX, toY);
        return true;
    }

    /// <summary>
    /// Jump to target using BFS pathfinding
    /// </summary>
    /// <returns>True if a path was found</returns>
    public bool JumpTo(int fromX, int fromY, int toX, int toY, uint playerUID, float jumpDuration)
    {
        // Find nearest walkable tile to target if direct path isn't possible
        var nearestTarget = _pathfinder.FindNearestJumpTarget(fromX, fromY, toX, toY);
        if (!nearestTarget.HasValue) return false;

        var (targetX, targetY) = nearestTarget.Value;

        // If already jumping, queue this jump to execute after current one finishes
        if (_jumpTimer > 0)
        {
            // Only the latest jump is kept. A newer one overwrites an older queued jump.
            _queuedJump = (fromX, fromY, targetX, targetY, playerUID, jumpDuration);
            return true;
        }

        ExecuteJump(fromX, fromY, targetX, targetY, playerUID, jumpDuration);
        return true;
    }

    /// <summary>
    /// Jump directly to a target tile with NO collision check at all.
    /// Used for shortcut jumps the client already validated (portal links, jump device).
    /// </summary>
    public bool DirectJumpTo(int fromX, int fromY, int toX, int toY, uint playerUID, float jumpDuration)
    {
        if (_jumpTimer > 0)
        {
            _queuedJump = (fromX, fromY, toX, toY, playerUID, jumpDuration);
            return true;
        }

        ExecuteJump(fromX, fromY, toX, toY, playerUID, jumpDuration);
        return true;
    }

    /// <summary>
    /// Build and send jump packet
    /// </summary>
    private void ExecuteJump(int fromX, int fromY, int toX, int toY, uint playerUID, float jumpDuration)
    {
        _pathQueue.Clear();
        TargetDestination = null;

        var direction = Pathfinder.GetDirection(fromX, fromY, toX, toY);

        var jumpPacket = MsgAction.CreateJump(playerUID, (ushort)toX, (ushort)toY, (byte)direction);
        OnJumpPacket?.Invoke(jumpPacket);

        // Jump cooldown equals the full jump duration, since the factor is 1.
        _jumpTimer = (float)(jumpDuration * JumpCooldownPercent);
        _queuedJump = null;
    }

    /// <summary>
    /// Called when current jump completes (optional, for explicit completion)
    /// If not called, MovementController auto-clears jump timer when countdown expires
    /// </summary>
    public void OnJumpCompleted(int currentX, int currentY)
    {
        // The queued target is resolved again from the landing tile, because the stored
        // from-position is stale.
        _jumpTimer = 0;

        // If a jump was queued while we were in the air, execute it now
        if (_queuedJump != null)
        {
            var queued = _queuedJump.Value;
            _queuedJump = null;

            // Find nearest valid target from current position
            var nearestTarget = _pathfinder.FindNearestJumpTarget(currentX, currentY, queued.toX, queued.toY);
            if (nearestTarget.HasValue)
            {
                var (targetX, targetY) = nearestTarget.Value;
                ExecuteJump(currentX, currentY, targetX, targetY, queued.playerUID, queued.jumpDuration);
            }
        }
    }

    /// <summary>
    /// Cancel any queued jump (e.g., when manually moving)
    /// </summary>
    public void ClearQueuedJump()
    {
        _queuedJump = null;
    }

    /// <summary>
    /// Clear current path
    /// </summary>
    public void ClearPath()
    {
        _movementTimer = Math.Max(0, _movementTimer); // preserve overlap carry-over
        _pathQueue.Clear();
        TargetDestination = null;
        // This fires even when no path was active, including on map changes and manual steps.
        OnPathCompleted?.Invoke();
    }

    /// <summary>
    /// Check if a tile is walkable
    /// </summary>
    public bool IsWalkable(int x, int y) => _pathfinder.IsWalkable(x, y);

    /// <summary>
    /// Check if a tile is walkable AND not blocked by another player or NPC
    /// </summary>
    public bool IsWalkableAndUnoccupied(int x, int y, HashSet<(int, int)>? occupiedTiles)
    {
        if (!_pathfinder.IsWalkable(x, y)) return false;
        if (occupiedTiles != null && occupiedTiles.Contains((x, y))) return false;
        return true;
    }

    /// <summary>
    /// Get direction from one tile to another
    /// </summary>
    public static ConquerAngle GetDirectionTo(int fromX, int fromY, int toX, int toY)
        => Pathfinder.GetDirection(fromX, fromY, toX, toY);

    /// <summary>
    /// Get distance between two points (used for jump range checks)
    /// </summary>
    public static int GetDistance(int x1, int y1, int x2, int y2)
        => Pathfinder.GetDistance(x1, y1, x2, y2);

    /// <summary>
    /// Process next node in path queue
    /// </summary>
    private void ProcessNextPathNode(int currentX, int currentY, uint playerUID)
    {
        if (_pathQueue.Count == 0) return;

        var nextNode = _pathQueue.Peek();

        // Validate that the node is still reachable (player hasn't moved off path)
        int distFromNode = Pathfinder.GetDistance(currentX, currentY, nextNode.X, nextNode.Y);
        // A node more than 2 tiles away abandons the path instead of sending a step the server
        // would reject. The caller must repath.
        if (distFromNode > 2)
        {
            // Player is significantly off path, recalculate
            ClearPath();
            return;
        }

        // The node is dequeued only after the distance check, so an abandoned path leaves nothing
        // half-consumed.
        _pathQueue.Dequeue();

        // Build walk packet
        var packet = new MsgWalk
        {
            UID = playerUID,
            Direction = (byte)nextNode.Direction,
            Running = (uint)(_isRunning ? 1 : _isMounted ? 9 : 0)
        };
        OnMovementPacket?.Invoke(packet);

        _stepDirection = nextNode.Direction;
        _stepRunning = _isRunning;
        _stepMounted = _isMounted;
        // The step's direction, run and mount state are saved so SetTuning can rescale this exact
        // interval later.
        _movementTimer = Math.Max(0, _movementTimer +
            GetConfiguredStepInterval(_isRunning, _isMounted, nextNode.Direction));

        // Completion fires when the last step is sent, not when the character arrives.
        if (_pathQueue.Count == 0)
        {
            TargetDestination = null;
            OnPathCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Get current movement speed based on walk/run/mount state
    /// </summary>
    public float GetCurrentSpeed()
    {
        float baseSpeed;
        if (_isMounted)
            baseSpeed = MountSpeed;
        else if (_isRunning)
            baseSpeed = RunSpeed;
        else
            baseSpeed = WalkSpeed;
        // Mounted speed ignores tuning. Otherwise the diagonal factor comes from the last step's
        // direction.
        return baseSpeed * SpeedMultiplier *
               (_isMounted ? 1f : Tuning.Movement(_isRunning, PlayerLocomotionTuning.IsScreenDiagonal(_stepDirection)));
    }
}
