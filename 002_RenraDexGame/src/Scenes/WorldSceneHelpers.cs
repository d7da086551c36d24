using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network;
using RenraDex.Game.Rendering.Effects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.Scenes;

public readonly record struct CompanionLoadFrame(
    int Frame,
    double SinceFirstDrawMilliseconds,
    double? WallMilliseconds,
    double DrawMilliseconds,
    bool Active,
    bool WorldReady,
    bool CurtainActive,
    RenraDex.Game.Rendering.CompanionLoadProgress Qualarex,
    RenraDex.Game.Rendering.CompanionLoadProgress Lie,
    RenraDex.Game.Rendering.CompanionLoadProgress Ying,
    RenraDex.Game.Rendering.CompanionLoadProgress Zhen);

public sealed class CompanionLoadProbeSamples
{
    private readonly List<CompanionLoadFrame> _frames;
    private readonly int _limit;

    public IReadOnlyList<CompanionLoadFrame> Frames => _frames;
    public bool Complete { get; private set; }
    public string Reason { get; private set; } = "collecting";

    public CompanionLoadProbeSamples(int limit = 32768)
    {
        if (limit < 1)
            throw new ArgumentOutOfRangeException(nameof(limit));
        _limit = limit;
        // Capacity is reserved up front for the full limit, 32768 frames by default, so the list
        // never grows during sampling.
        _frames = new List<CompanionLoadFrame>(limit);
    }

    public bool Record(CompanionLoadFrame sample)
    {
        // After completion further frames are dropped and Record returns false, so only the call
        // that completes returns true.
        if (Complete)
            return false;
        _frames.Add(sample);

        bool allReady = sample.Qualarex.Phase == "Ready"
            && sample.Lie.Phase == "Ready"
            && sample.Ying.Phase == "Ready"
            && sample.Zhen.Phase == "Ready";
        bool failed = sample.Qualarex.Phase == "Failed"
            || sample.Lie.Phase == "Failed"
            || sample.Ying.Phase == "Failed"
            || sample.Zhen.Phase == "Failed";
        // Sampling stops at the first frame where all four companions are Ready, any one has
        // Failed, or the limit is reached; that final frame is still stored.
        if (!allReady && !failed && _frames.Count < _limit)
            return false;

        Complete = true;
        // Ready takes priority over failure and over the limit, so a last frame that is both
        // all-ready and at the limit reports allReady.
        Reason = allReady ? "allReady" : failed ? "loadFailed" : "sampleLimit";
        return true;
    }
}

public class Camera
{
    private Viewport _viewport;
    private const float ZoomEaseStrength = 8f;   // Framerate-independent easing strength for zoom
    private const float ZoomSnapThreshold = 0.001f; // Snap when close enough to target
    public const float FollowStrength = 10f;     // Framerate-independent easing strength for follow
    
    public Matrix TransformMatrix =>
        Matrix.CreateTranslation(-_position.X, -_position.Y, 0) *
        Matrix.CreateScale(_zoom * _renderScale) *
        Matrix.CreateTranslation(_viewport.Width * _renderScale / 2f, _viewport.Height * _renderScale / 2f, 0);
    
    public Vector2 Position => _position;
    
    public float Zoom => _zoom;
    
    private Vector2 _position;
    private float _zoom = 1f;
    private float _targetZoom = 1f;
    private Vector2 _isoOriginOffset;  // Offset to adjust iso world position (for origin adjustment)

    private bool _hasPosition = false;  // Track if position has been initialized
    private bool _hasBounds;
    private Vector2 _boundsMin;
    private Vector2 _boundsMax;

    // Render supersampling scale: 1.0 renders at logical resolution; >1 renders the
    // world at a higher resolution for smoother sub-pixel scroll (downsampled at the
    // final composite step). The camera zooms in by this factor while keeping the same
    // logical world extent, so the output framing is unchanged. UI never passes through
    // this transform and stays crisp at native resolution.
    private float _renderScale = 1f;

    public Camera(Viewport viewport, Vector2 isoOriginOffset)
    {
        _viewport = viewport;
        _isoOriginOffset = isoOriginOffset;
        _hasPosition = false;
        _hasBounds = false;
    }

    /// <summary>
    /// Set map bounds to enable camera clamping when zoomed out.
    /// This compensates for the isometric origin offset to keep map edges aligned
    /// with screen edges when zoomed out.
    /// </summary>
    public void SetMapBounds(int mapWidth, int mapHeight)
    {
        // Map corners in grid coordinates
        float x00 = 0f,           y00 = 0f;              // Top corner
        float xW0 = mapWidth,     yW0 = 0f;              // Right corner
        float x0H = 0f,           y0H = mapHeight;       // Left corner
        float xWH = mapWidth,     yWH = mapHeight;       // Bottom corner

        // Convert to isometric world coordinates (without offset)
        // Iso transform: worldX = (gridX - gridY) * 32, worldY = (gridX + gridY) * 16
        float worldX00 = (x00 - y00) * 32f;
        float worldY00 = (x00 + y00) * 16f;

        float worldXW0 = (xW0 - yW0) * 32f;
        float worldYW0 = (xW0 + yW0) * 16f;

        float worldX0H = (x0H - y0H) * 32f;
        float worldY0H = (x0H + y0H) * 16f;

        float worldXWH = (xWH - yWH) * 32f;
        float worldYWH = (xWH + yWH) * 16f;

        // Find bounding box in world coordinates
        float minX = Math.Min(Math.Min(worldX00, worldXW0), Math.Min(worldX0H, worldXWH));
        float maxX = Math.Max(Math.Max(worldX00, worldXW0), Math.Max(worldX0H, worldXWH));
        float minY = Math.Min(Math.Min(worldY00, worldYW0), Math.Min(worldY0H, worldYWH));
        float maxY = Math.Max(Math.Max(worldY00, worldYW0), Math.Max(worldY0H, worldYWH));

        // Apply offset to get actual world coordinates
        _boundsMin = new Vector2(minX, minY) + _isoOriginOffset;
        _boundsMax = new Vector2(maxX, maxY) + _isoOriginOffset;
        _hasBounds = true;
    }

    /// <summary>
    /// Clear map bounds to disable camera clamping.
    /// </summary>
    public void ClearBounds()
    {
        _hasBounds = false;
    }

    /// <summary>
    /// Clamp camera position so viewport never pans outside map bounds.
    /// Call this after updating _position.
    /// </summary>
    private void ClampToBounds()
    {
        if (!_hasBounds)
            return;

        // Camera position at zoom 1.0 = world coordinate shown at viewport center
        // With zoom z, viewport shows WORLD_WIDTH / z units of world space
        float halfViewWidth = (_viewport.Width / (2f * _zoom));
        float halfViewHeight = (_viewport.Height / (2f * _zoom));

        // Calculate valid camera range
        float minCamX = _boundsMin.X + halfViewWidth;
        float maxCamX = _boundsMax.X - halfViewWidth;
        float minCamY = _boundsMin.Y + halfViewHeight;
        float maxCamY = _boundsMax.Y - halfViewHeight;

        // Clamp X position (if viewport wider than map, center it)
        if (minCamX > maxCamX)
        {
            // Viewport wider than map on X axis - center it
            _position.X = (_boundsMin.X + _boundsMax.X) / 2f;
        }
        else
        {
            _position.X = MathHelper.Clamp(_position.X, minCamX, maxCamX);
        }

        // Clamp Y position (if viewport taller than map, center it)
        if (minCamY > maxCamY)
        {
            // Viewport taller than map on Y axis - center it
            _position.Y = (_boundsMin.Y + _boundsMax.Y) / 2f;
        }
        else
        {
            _position.Y = MathHelper.Clamp(_position.Y, minCamY, maxCamY);
        }
    }

    public void UpdateViewport(Viewport viewport)
    {
        _viewport = viewport;
    }

    public void SetRenderScale(float scale)
    {
        _renderScale = scale;
    }

    public void CenterOn(float worldX, float worldY)
    {
        // Convert world coordinates to isometric world coordinates
        // Isometric transform: worldX = (gridX - gridY) * 32, worldY = (gridX + gridY) * 16
        float isoWorldX = (worldX - worldY) * 32f;
        float isoWorldY = (worldX + worldY) * 16f;

        // Apply iso origin offset to get final camera position
        _position = new Vector2(isoWorldX, isoWorldY) + _isoOriginOffset;
        _hasPosition = true;
        ClampToBounds();
    }

    /// <summary>
    /// Snap camera to position (no easing) - used when changing maps or Entering World.
    /// </summary>
    public void Snap(float worldX, float worldY)
    {
        // Convert world coordinates to isometric world coordinates
        float isoWorldX = (worldX - worldY) * 32f;
        float isoWorldY = (worldX + worldY) * 16f;

        // Apply iso origin offset to get final camera position
        _position = new Vector2(isoWorldX, isoWorldY) + _isoOriginOffset;
        _hasPosition = true;
        ClampToBounds();
    }

    /// <summary>
    /// Smoothly track world position with framerate-independent easing.
    /// </summary>
    public void Follow(float worldX, float worldY, float deltaTime)
    {
        // Convert player world coordinates to isometric world coordinates
        float isoWorldX = (worldX - worldY) * 32f;
        float isoWorldY = (worldX + worldY) * 16f;

        // Apply iso origin offset to get target position (world + offset)
        Vector2 targetPosition = new Vector2(isoWorldX, isoWorldY) + _isoOriginOffset;

        // Initialize position if not already done (first frame snap)
        if (!_hasPosition)
        {
            _position = targetPosition;
            _hasPosition = true;
            // The first follow jumps straight to the target so the camera never eases in from the
            // origin.
            ClampToBounds();
            return;
        }

        // Framerate-independent exponential easing for position
        float t = 1f - MathF.Exp(-FollowStrength * deltaTime);
        _position = Vector2.Lerp(_position, targetPosition, t);
        // Clamping uses the current zoom before this frame's zoom step, so bounds lag zoom changes
        // by one frame.
        ClampToBounds();

        // Framerate-independent exponential easing for zoom
        if (MathF.Abs(_zoom - _targetZoom) > ZoomSnapThreshold)
        {
            float zoomT = 1f - MathF.Exp(-ZoomEaseStrength* deltaTime);
            _zoom = MathHelper.Lerp(_zoom, _targetZoom, zoomT);
        }
        else
        {
            _zoom = _targetZoom;
        }
    }

    public void SetZoom(float zoom)
    {
        _targetZoom = zoom;
    }

    public void SetZoomImmediate(float zoom)
    {
        _zoom = zoom;
        _targetZoom = zoom;
    }

    public Vector2 ScreenToWorld(Vector2 screenPos)
    {
        // Convert screen (render-target) pixels to the logical virtual-screen space the
        // camera transform is defined in. UI still calls this with logical coords and is
        // unaffected (scale == 1); the gameplay world texture is drawn at its own size and
        // downsampled, so its screen positions divide out the render scale here.
        Vector2 world = Vector2.Transform(screenPos * _renderScale, Matrix.Invert(TransformMatrix));

        // Shift back from iso world coords to grid world coords
        world -= _isoOriginOffset;

        // Inverse isometric transform for logical coords (tile size 32x16)
        float worldX = (world.X / 32f + world.Y / 16f) / 2f;
        float worldY = (world.Y / 16f - world.X / 32f) / 2f;

        return new Vector2(worldX, worldY);
    }
}

/// <summary>
/// Comparer for sorting players by Y position for proper isometric depth ordering.
/// Players with lower Y should draw first (appear behind).
/// </summary>
internal class PlayerYComparer : IComparer<Player>
{
    public int Compare(Player? x, Player? y)
    {
        if (x == null && y == null) return 0;
        if (x == null) return -1;
        if (y == null) return 1;
        // A null player sorts first; non-null players order by VisualY so lower ones draw behind.
        return x.VisualY.CompareTo(y.VisualY);
    }
}
internal class SceneItemComparer : IComparer<(float depth, WorldScene.SceneItemType type, int index)>
{
    public int Compare((float depth, WorldScene.SceneItemType type, int index) a,
                        (float depth, WorldScene.SceneItemType type, int index) b)
    {
        // Ties on depth fall back to item type and then index, giving a total order so equal-depth
        // items keep a stable draw order between frames.
        int cmp = a.depth.CompareTo(b.depth);
        if (cmp != 0) return cmp;
        cmp = a.type.CompareTo(b.type);
        if (cmp != 0) return cmp;
        return a.index.CompareTo(b.index);
    }
}

internal sealed class ModernWorldAdmission
{
    private const float TimeoutSeconds = 120f;
    private bool _required;
    private bool _sessionAdmitted;
    private float _waitingSeconds;

    /// <summary>
    /// Starts true so worlds that never call Require open without waiting.
    /// </summary>
    public bool Ready { get; private set; } = true;
    public string? Failure { get; private set; }
    public bool SessionRetryRequired { get; private set; }

    public void Require()
    {
        _required = true;
        _sessionAdmitted = false;
        Ready = false;
    }

    public void Fail(string message)
    {
        // The first failure message wins; later calls keep it but still force Ready false.
        Failure ??= message;
        Ready = false;
    }

    public void Retry()
    {
        Failure = null;
        SessionRetryRequired = false;
        _waitingSeconds = 0;
        // Retry leaves Ready true only when admission was never required; otherwise Observe must
        // admit again.
        Ready = !_required;
    }

    public void ResetSession()
    {
        _sessionAdmitted = false;
        _waitingSeconds = 0;
        // A stored failure keeps Ready false across a session reset; only Retry clears it.
        Ready = !_required && Failure == null;
    }

    public void Observe(float seconds, bool bootstrapReady, string? bootstrapFailure, bool localKnown, bool localRequiresSnapshot, bool negotiated, bool hasMatchingSnapshot)
    {
        // Once failed, observation stops until Retry clears Failure, so the timeout fires at most
        // once per attempt.
        if (!_required || Failure != null)
            return;
        if (bootstrapFailure != null)
        {
            Fail(bootstrapFailure);
            return;
        }

        // Ready needs bootstrap and a known local entity; once a session is admitted the snapshot
        // requirement is skipped, so a later lost snapshot does not block again until ResetSession
        // or Require clears _sessionAdmitted.
        Ready = bootstrapReady && localKnown && (_sessionAdmitted || !localRequiresSnapshot || (negotiated && hasMatchingSnapshot));
        if (Ready)
        {
            _sessionAdmitted = true;
            _waitingSeconds = 0;
            return;
        }

        // Negative frame times are ignored so the wait counter never runs backwards; at 120
        // seconds total without readiness the admission fails.
        _waitingSeconds += Math.Max(0, seconds);
        if (_waitingSeconds >= TimeoutSeconds)
        {
            // A retry of the session is only requested when bootstrap finished, meaning the stall
            // was on the local appearance rather than on content preparation.
            SessionRetryRequired = bootstrapReady;
            Fail(bootstrapReady
                ? "Timed out waiting for the local appearance. Retry the connection."
                : "Timed out preparing character content. Retry or update through the launcher.");
        }
    }

    public static bool CanOpen(bool modernReady, bool meshListReady, bool fullyLoaded, bool npcTimedOut) =>
        modernReady && (meshListReady && fullyLoaded || npcTimedOut);
}
