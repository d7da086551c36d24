using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.UI;
using RenraDex.Core.Content;

namespace RenraDex.Game.Rendering;

public sealed class CompanionBillboardSystem : IDisposable
{
    // Target on-screen height in pixels at zoom=1 for the tallest vertical
    // extent that carries content (head, exhaust, wing tip). Scale is
    // computed from the clip's own bbox so clips of the same companion
    // with different pose extents still render at the same visible size.
    public const float TargetCompanionHeight = 119f;
    // CompanionBillboardSystem — companion follower rendering.
    //
    // Companion mesh IDs are 50010, 50020, 50030 and 50040. Clips are read
    // from `{contentRoot}/{meshId}/dir{N}_{state}.npctex`.
    // `.npctex` frames are streamed through a shared VRAM-budgeted
    // texture cache rather than resident per companion; per-companion
    // state (anim/frame/timing) stays tiny so many-one-of-a-kind mounts
    // don't blow the budget.
    //
    // The actual VRAM cache and budget enforcement live in
    // BillboardClipStreamer. Companion clips are pinned while drawn so
    // other clips cannot evict them.
    // If the file isn't present locally the follower is silently omitted
    // rather than crashing the client.

    private BillboardClipStreamer? _streamer;
    private string _contentRoot = string.Empty;
    private bool _sizesLoaded;
    private readonly Dictionary<int, float> _companionSizes = new();
    private int _diagTick;
    public void Initialize(GraphicsDevice gd, string companionsContentDir)
    {
        if (gd is null) throw new ArgumentNullException(nameof(gd));
        _contentRoot = companionsContentDir ?? string.Empty;
        // Keep the arithmetic in long so a large setting cannot overflow a
        // 32-bit MiB-to-byte conversion.
        long vramBudgetBytes = PerformanceSettings.CompanionVramBudgetMb * 1024L * 1024L;
        _streamer = new BillboardClipStreamer(gd, vramBudgetBytes);
        LoadCompanionSizes();
        RenraDex.Core.LogFile.Write(
            $"[CompanionBillboardSystem] Initialized. Root: {_contentRoot}, " +
            $"VRAM budget: {vramBudgetBytes / (1024 * 1024)}MB");
    }

    // Whether the given monster id is one of the four hardcoded companion
    // mesh ids. These ids travel on MapObject.MeshID but the server never
    // sends actual MapObjects, so every consumer of a companion mesh id
    // (spawn world, brightness pass, MapObject pipeline, clip loader) needs
    // to filter or skip them explicitly.
    private static readonly int[] CompanionMeshIds = { 50010, 50020, 50030, 50040 };
    // Movement set: these states follow walk direction (8 unique sprite
    // directions).
    private static readonly CompanionAnim[] MovementStates = {
        CompanionAnim.Idle, CompanionAnim.Walk, CompanionAnim.Jump,
        CompanionAnim.Attack, CompanionAnim.Hurt,
    };
    // Conquer's 8-direction layout used by movement animations:
    // up, up-left, left, down-left, down, down-right, right, up-right.
    private static readonly int[] MovementDir = { 7, 6, 5, 4, 3, 2, 1, 0 };
    // Non-movement states use two sprite directions: server directions
    // 0-3 map to slot 7, 4-7 map to slot 1.
    private static readonly int[] ContextualDir = { 7, 7, 7, 7, 1, 1, 1, 1 };

    public bool IsCompanionMesh(int meshId)
    {
        return System.Array.IndexOf(CompanionMeshIds, meshId) >= 0;
    }

    public void Update(GameTime gameTime)
    {
        if (_streamer is null) return;

        _streamer.BeginFrame();
        _streamer.PumpMainThreadUploads(maxPerFrame: 1);

        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

        // Diagnostic: every 90 updates dump live state for every companion
        // so we can spot mislabeled clips (e.g. wrong state name when two
        // states resolve to the same VRAM key).
        _diagTick++;
        bool logDiag = (_diagTick % 90) == 0;
        foreach (var s in _states.Values)
        {
            AdvanceFrame(s, dt);
            if (logDiag) LogDiag(s);
        }
    }

    private void LogDiag(CompState s)
    {
        int resolvedDir = ResolveDir(s.Current, s.ServerDir);
        string clipPath = ClipPath(_contentRoot, s.MeshId, resolvedDir, s.Current);
        var tex = _streamer!.TryGetClipTexture(clipPath, out var hdr);
        string status = tex is null
            ? (File.Exists(clipPath) ? "LOADING" : "MISSING-FILE")
            : $"RESIDENT frames={hdr.FrameCount} delay={hdr.FrameDelay:F3} hasBBox={hdr.HasBBox}";
        RenraDex.Core.LogFile.Write(
            $"[Companion] uid={s.Uid} mesh={s.MeshId} state={s.Current} " +
            $"serverDir={s.ServerDir}->dir{resolvedDir} frame={s.CurrentFrame}/{(tex is null ? 0 : hdr.FrameCount)} " +
            $"{status} {Path.GetFileName(clipPath)}");
    }

    public void Dispose()
    {
        _streamer?.Dispose();
        _streamer = null;
        _states.Clear();
    }

    private sealed class CompState
    {
        public uint Uid;
        public int MeshId;
        public int ServerDir;
        public CompanionAnim Current;
        public float FrameTime;
        public int CurrentFrame;
        public bool Finished;
        // Transit tracking — jump-through spans the world round(start) →
        // round(end) position by world distance so the arc reads the same
        // for 1-cell close hops and cross-map trips.
        public float JumpStartVx, JumpStartVy;
        public int JumpEndTx, JumpEndTy;
        public float JumpTotalDist;
        public float JumpProgress;
        // True when the jump is driven by the player owner's own animated jump
        // (server objjump action) rather than a position delta. While set, the
        // lift offset/frame come from JumpHeightOffsetTiles/JumpPlayerProgress.
        public bool JumpFromPlayer;
        public float JumpPlayerProgress;
        public float JumpHeightOffsetTiles;
        // Die and Sit hold the final frame until cleared deliberately.
        public bool Holds => Current == CompanionAnim.Die
                             || Current == CompanionAnim.Sit;
        // Dead-reckoning state: tile coords at last position update, used
        // to detect cross-map warps (Δtile > 1 in either axis between two
        // consecutive updates → no walk animation possible across maps).
        // Initial -1 sentinel so the first update can never trip the
        // warp detection just by being non-zero against the user's start.
        public int LastTileX = -1;
        public int LastTileY = -1;
    }

    private static bool IsMovementState(CompanionAnim a)
        => Array.IndexOf(MovementStates, a) >= 0;

    public static int ResolveDir(CompanionAnim a, int serverDir)
    {
        // Double modulo folds any int, including negatives, into 0..7, so -1 resolves like 7 and 9
        // like 1 before indexing the direction tables.
        int d = ((serverDir % 8) + 8) % 8;
        return IsMovementState(a) ? MovementDir[d] : ContextualDir[d];
    }

    private static string ClipPath(string root, int meshId, int dir, CompanionAnim a)
    {
        return Path.Combine(root, meshId.ToString(),
            $"dir{dir}_{a.ToString().ToLowerInvariant()}.npctex");
    }

    private static bool IsLoop(CompanionAnim a)
        => a == CompanionAnim.Idle || a == CompanionAnim.Walk
           || a == CompanionAnim.Speak;

    private static int Priority(CompanionAnim a) => a switch
    {
        CompanionAnim.Die    => 6,
        CompanionAnim.Hurt   => 5,
        CompanionAnim.Attack => 4,
        CompanionAnim.Sit    => 3,
        CompanionAnim.Jump   => 2,
        CompanionAnim.Walk   => 1,
        _                    => 0,
    };

    // ------------------------------------------------------------------
    // Direct state / direction setters called from the Int16(1012) sidecar
    // and from the MapObject pipeline when a companion mesh id arrives on
    // a real spawn packet.
    public void CompletePlayerDrivenJump(uint uid)
    {
        if (!_states.TryGetValue(uid, out var s) || !s.JumpFromPlayer)
            return;
        s.JumpFromPlayer = false;
        s.JumpHeightOffsetTiles = 0f;
        s.JumpPlayerProgress = s.JumpTotalDist = s.JumpProgress = 0f;
        if (s.Current != CompanionAnim.Jump)
            return; // SetState already settled a receiver who changed state.
        // A receiver commonly marks the player's jump done before the
        // non-looping companion clip has advanced, so completion must settle
        // the finite jump here rather than going through SetState's
        // explicit-action guard.
        s.Finished = true;
        SetState(uid, CompanionAnim.Idle);
    }

    public CompanionAnim? GetExplicitAction(uint uid)
    {
        if (!_states.TryGetValue(uid, out var state)
            || state.Current is CompanionAnim.Idle or CompanionAnim.Walk)
            return null;
        return state.Current;
    }

    public bool HasExplicitAction(uint uid)
    {
        return _states.TryGetValue(uid, out var state)
            && state.Current is not (CompanionAnim.Idle or CompanionAnim.Walk);
    }

    public void SetState(uint uid, CompanionAnim next)
    {
        var s = Get(uid);
        // Die and Sit block every request except Idle; ClearHold is the other way out of the
        // latch.
        if (s.Holds && next != CompanionAnim.Idle) return;
        // A running one-shot clip can only be pre-empted by a strictly higher priority. For
        // example, Hurt (5) interrupts Attack (4), but a second Attack is dropped until the first
        // one finishes.
        if (!IsLoop(s.Current) && !s.Finished && Priority(next) <= Priority(s.Current))
            return;
        // The same-state check comes after the guards, so re-requesting the current loop never
        // restarts it from frame 0.
        if (next == s.Current) return;
        RenraDex.Core.LogFile.Write(
            $"[Companion] SetState uid={s.Uid} {s.Current}->{next} (serverDir={s.ServerDir}, mesh={s.MeshId})");
        s.Current = next;
        s.FrameTime = 0;
        s.CurrentFrame = 0;
        s.Finished = false;
    }

    public void SetDirection(uint uid, int serverDir)
    {
        Get(uid).ServerDir = serverDir;
    }

    // Server-authoritative jump sync, driven by the player owner's own (server
    // objjump) jump progress. Same visual routine as position-delta host jumps
    // (progress → Jump frame + vertical lift) but data-driven, so it can
    // never wrongly fire on a companion that was merely repositioned.
    public void SyncJumpFromPlayer(uint uid, bool isJumping, float jumpProgress, float jumpHeightOffsetTiles)
    {
        var s = Get(uid);
        if (isJumping)
        {
            if (!s.JumpFromPlayer)
                RenraDex.Core.LogFile.Write(
                    $"[Companion] Jump (player-driven) uid={uid} peakOffset={jumpHeightOffsetTiles:F2}t");
            s.JumpFromPlayer = true;
            s.JumpPlayerProgress = jumpProgress;
            s.JumpHeightOffsetTiles = jumpHeightOffsetTiles;
            if (s.Current != CompanionAnim.Jump)
                SetState(uid, CompanionAnim.Jump);
        }
        else if (s.JumpFromPlayer)
        {
            s.JumpFromPlayer = false;
            s.JumpPlayerProgress = 0f;
            s.JumpHeightOffsetTiles = 0f;
            if (s.Current == CompanionAnim.Jump)
            {
                s.Finished = true;
                SetState(uid, CompanionAnim.Idle);
            }
        }
    }

    // Server broadcasts both Walk (01 12/12 1D) and Jump (01 14/12 1F) for
    // Ctrl+Click jumps, so position-delta inference is the only reliable
    // signal: a move of more than one tile between two consecutive position
    // updates starts a jump. The jump frame is then driven by travelled
    // distance toward the destination tile.
    public void OnPosition(uint uid, int tileX, int tileY, float visualX, float visualY)
    {
        var s = Get(uid);
        if (s.LastTileX >= 0)
        {
            int dx = Math.Abs(tileX - s.LastTileX);
            int dy = Math.Abs(tileY - s.LastTileY);
            if (Math.Max(dx, dy) > 1)
            {
                // SetState may refuse the jump because of a hold or a higher-priority one-shot, so
                // the jump fields below are only set once Current actually became Jump.
                SetState(uid, CompanionAnim.Jump);
                if (s.Current == CompanionAnim.Jump)
                {
                    s.JumpStartVx = visualX;
                    s.JumpStartVy = visualY;
                    s.JumpEndTx = tileX;
                    s.JumpEndTy = tileY;
                    // World-space distance so the arc duration scales with
                    // travel length (a 25-tile cross-map jump should visibly
                    // take longer than a 1-tile hop).
                    float ddx = tileX - visualX, ddy = tileY - visualY;
                    s.JumpTotalDist = MathF.Sqrt(ddx * ddx + ddy * ddy);
                }
            }
        }
        s.LastTileX = tileX;
        s.LastTileY = tileY;

        // The 0.001 threshold skips player-driven jumps, which leave JumpTotalDist at zero, and
        // avoids dividing by zero when the start already sits on the target tile.
        if (s.Current == CompanionAnim.Jump && s.JumpTotalDist > 0.001f && _streamer is not null)
        {
            int resolvedDir = ResolveDir(CompanionAnim.Jump, s.ServerDir);
            var path = ClipPath(_contentRoot, s.MeshId, resolvedDir, CompanionAnim.Jump);
            // Ensure the clip is resident before querying frame count. If
            // the file is missing or hasn't finished uploading yet, skip
            // the frame-advance.
            var jumpTex = _streamer.TryGetClipTexture(path, out var hdr);
            if (jumpTex is not null && hdr.FrameCount > 0)
            {
                // Drive frames by world-space progress toward the destination
                // tile; the vertical lift lives in DrawCompanion.
                float ddx = visualX - s.JumpStartVx;
                float ddy = visualY - s.JumpStartVy;
                float traveled = MathF.Sqrt(ddx * ddx + ddy * ddy);
                float prog = MathF.Min(1f, traveled / s.JumpTotalDist);
                s.JumpProgress = prog;
                // Map progress to frame index directly (no FrameTime drift).
                int targetFrame = (int)MathF.Min(hdr.FrameCount - 1, prog * hdr.FrameCount);
                if (targetFrame < 0) targetFrame = 0;
                s.CurrentFrame = targetFrame;
                if (prog >= 1f)
                {
                    // Finished is set first so that SetState's one-shot guard lets Idle replace
                    // the non-looping Jump clip.
                    s.Finished = true;
                    s.JumpTotalDist = 0;
                    s.JumpProgress = 0;
                    SetState(uid, CompanionAnim.Idle);
                }
            }
        }
    }

    // Clears the .Holds latch on die/sit. The receive pipelines call this on
    // a packet that ends the persistence intent (a walk path for sitting, or
    // a respawn for Die) so the next SetState can take effect. Resetting
    // FrameTime / CurrentFrame ensures a sit→walk transition restarts the
    // walk animation cleanly instead of inheriting the held sit frame.
    public void ClearHold(uint uid)
    {
        // Only a held Die or Sit is reset; calling this on any other state, or on an unknown uid,
        // does nothing.
        if (!_states.TryGetValue(uid, out var s) || !s.Holds) return;
        s.Current = CompanionAnim.Idle;
        s.FrameTime = 0f;
        s.CurrentFrame = 0;
        s.Finished = false;
    }

    // Removes per-companion state when the companion goes away. The
    // streamer evicts the underlying clip texture over the long term, but
    // the small per-companion state dictionary would otherwise grow
    // unbounded.
    public void OnCompanionRemoved(uint uid)
    {
        _states.Remove(uid);
    }

    private void AdvanceFrame(CompState s, float dt)
    {
        // Update returns early when there is no streamer, but this check keeps a direct call after
        // Dispose harmless as well.
        if (_streamer is null) return;
        // Jump frames are set in OnPosition / DrawCompanion rather than
        // driven here.
        if (s.Current == CompanionAnim.Jump) return;

        int dir = ResolveDir(s.Current, s.ServerDir);
        string path = ClipPath(_contentRoot, s.MeshId, dir, s.Current);
        var tex = _streamer.TryGetClipTexture(path, out var hdr);
        if (tex is null || hdr.FrameCount == 0)
        {
            // Don't reset CurrentFrame when the clip is missing — keeps a
            // freshly-spawned companion on its intended spawn pose.
            return;
        }
        // Pinning happens on every update while the clip is playing, so the budgeted cache cannot
        // evict a clip that is still animating.
        _streamer.Pin(path);
        // Clamp once the header is known so a stale CurrentFrame from a
        // previous clip can never index past the new clip's frame count.
        if (s.CurrentFrame >= hdr.FrameCount)
        {
            s.CurrentFrame = 0;
            s.FrameTime = 0;
        }
        // Single-frame clips, a zero delay, or a finished one-shot clip leave the frame index
        // where it is; a non-positive delay would otherwise make the catch-up loop spin forever.
        if (hdr.FrameCount <= 1 || s.Finished || hdr.FrameDelay <= 0f) return;

        s.FrameTime += dt;
        bool loop = IsLoop(s.Current);
        // Catch-up loop — handles the case where FPS dips below
        // 1/FrameDelay so we don't lose ticks of the clip.
        while (s.FrameTime >= hdr.FrameDelay)
        {
            s.FrameTime -= hdr.FrameDelay;
            int nextFrame = s.CurrentFrame + 1;
            if (loop)
            {
                s.CurrentFrame = nextFrame % hdr.FrameCount;
            }
            else if (nextFrame >= hdr.FrameCount)
            {
                s.CurrentFrame = hdr.FrameCount - 1;
                s.Finished = true;
                // A held clip stays Finished on its last frame, so later SetState calls fall
                // through to the Holds check.
                if (s.Holds) break; // hold last frame on Die/Sit
                // Finished is already true at this point, so the priority guard lets Idle take
                // over from the completed one-shot.
                SetState(s.Uid, CompanionAnim.Idle);
                return;
            }
            else
            {
                s.CurrentFrame = nextFrame;
            }
        }
    }

    // Feet are anchored: the companion sprite anchor (feet) sits at the owner's tile so
    // the visual bottom edge (BBoxBottom) sits on the ground.
    // zoom scales position and bbox height together so on-screen feet stay pinned.
    public bool DrawCompanion(SpriteBatch batch, int meshId, uint uid,
                              Vector2 screenPos, float zoom = 1.0f)
    {
        if (_streamer is null) return false;
        // Drawing creates the state entry if it is missing and records the mesh id, which LogDiag
        // and OnPosition later use to build clip paths.
        var s = Get(uid);
        s.MeshId = meshId;
        int dir = ResolveDir(s.Current, s.ServerDir);
        string path = ClipPath(_contentRoot, meshId, dir, s.Current);
        var tex = _streamer.TryGetClipTexture(path, out var hdr);
        if (tex is null) return false;
        _streamer.Pin(path);
        // Player-driven jump: drive the clip from the owner's jump progress
        // instead of the time-accumulated frame.
        if (s.JumpFromPlayer && s.Current == CompanionAnim.Jump && hdr.FrameCount > 0)
        {
            // The progress is clamped because a value of exactly 1, or anything outside 0..1,
            // would otherwise index outside the frame range.
            s.CurrentFrame = System.Math.Clamp(
                (int)(s.JumpPlayerProgress * hdr.FrameCount),
                0, hdr.FrameCount - 1);
        }
        int frame = s.CurrentFrame;
        // The last frame index may belong to a different clip that had more frames, so it falls
        // back to frame 0.
        if (frame >= hdr.FrameCount) frame = 0;
        var fullSrc = BillboardClipStreamer.FrameSourceRect(in hdr, frame);

        // bboxTop/Bottom/CenterX are 0..255 normalized over the frame size.
        // hasBBox=false on NPCTEX v1 (legacy) — fall back to full-canvas
        // anchor so v1 packs draw like the v2 reference.
        float bboxTop, bboxBottom, bboxCX;
        if (hdr.HasBBox)
        {
            // Worked example: a 255-high frame with BBoxTop 51 and BBoxBottom 204 gives a 153 px
            // content height, so the scale at zoom 1 and size 1 is 119 / 153, about 0.78.
            bboxTop = hdr.BBoxTop / 255f * hdr.FrameH;
            bboxBottom = hdr.BBoxBottom / 255f * hdr.FrameH;
            bboxCX = hdr.BBoxCenterX / 255f * hdr.FrameW;
        }
        else
        {
            bboxTop = 0f;
            bboxBottom = hdr.FrameH;
            bboxCX = hdr.FrameW / 2f;
        }
        // Taking at least 1 px keeps a degenerate bbox, where top equals or exceeds bottom, from
        // dividing by zero or flipping the sprite.
        float bboxHeightPx = MathF.Max(1f, bboxBottom - bboxTop);
        float scale = TargetCompanionHeight / bboxHeightPx * zoom * GetCompanionSize(meshId);
        var anchor = new Vector2(bboxCX, bboxBottom);

        if (s.Current == CompanionAnim.Jump)
        {
            if (s.JumpFromPlayer)
            {
                // Server-authoritative jump: lift comes from the player
                // owner's animated jump (objjump action), not a guessed arc.
                screenPos.Y -= s.JumpHeightOffsetTiles * 32f * zoom;
            }
            else if (s.JumpProgress > 0f)
            {
                // Position-delta jump (Walk 01 1D / Jump 01 1F): max visible
                // height scales with travel distance; the arc peaks at
                // mid-progress.
                float lerpT = MathF.Min(1f, MathF.Max(0f, (s.JumpTotalDist - 1f) / 19f));
                float maxScreenHeightTiles = 3f + lerpT * 9f;
                // The sine is 0 at the start and end of the jump and 1 at half progress, so the
                // sprite leaves and lands on its feet.
                float arc = MathF.Sin(s.JumpProgress * MathF.PI);
                screenPos.Y -= arc * maxScreenHeightTiles * 32f * zoom;
            }
        }

        batch.Draw(tex, screenPos, fullSrc, Color.White,
                   0f, anchor, scale, SpriteEffects.None, 0f);
        return true;
    }

    // Optional injected shadow Effect (null = none); HasShadowShader lets
    // callers gate on it. DrawCompanionAtlasTinted draws a flat-tinted
    // sprite; DrawCompanionShadow draws a squashed, skewed dark silhouette.
    private Effect? _shadowEffect;
    // Give the shadow a sloped lying silhouette, not just a flatter sprite.  Scale alone preserves the source height and reads as a ring.
    private const float ShadowSquashY = 0.40f;    // clearer oblique lying angle
    private const float ShadowSkewRad = 0.18f;    // about 10 degrees: gently lying, not hunched
    private const float ShadowYOffsetPx = -40f;   // vertical offset at zoom=1

    public void SetShadowEffect(Effect? effect) => _shadowEffect = effect;
    public bool HasShadowShader => _shadowEffect is not null;

    private static readonly Color ShadowTint = new Color(0, 0, 0, 100);

    /// <summary>
    /// Unlike DrawCompanion, this method does not pin the clip or apply any jump lift, so the
    /// tinted copy stays at ground level.
    /// </summary>
    public bool DrawCompanionAtlasTinted(
        SpriteBatch? batch, int meshId, uint uid,
        Vector2 screenPos, float zoom, Color tint)
    {
        if (batch is null || _streamer is null) return false;
        var s = Get(uid);
        int dir = ResolveDir(s.Current, s.ServerDir);
        var path = ClipPath(_contentRoot, meshId, dir, s.Current);
        var tex = _streamer.TryGetClipTexture(path, out var hdr);
        if (tex is null) return false;

        int frame = s.CurrentFrame;
        if (hdr.FrameCount > 0 && frame >= hdr.FrameCount) frame = 0;
        var fullSrc = BillboardClipStreamer.FrameSourceRect(in hdr, frame);

        float bboxTop, bboxBottom, bboxCX;
        if (hdr.HasBBox)
        {
            bboxTop = hdr.BBoxTop / 255f * hdr.FrameH;
            bboxBottom = hdr.BBoxBottom / 255f * hdr.FrameH;
            bboxCX = hdr.BBoxCenterX / 255f * hdr.FrameW;
        }
        else
        {
            bboxTop = 0f;
            bboxBottom = hdr.FrameH;
            bboxCX = hdr.FrameW / 2f;
        }
        float bboxHeightPx = MathF.Max(1f, bboxBottom - bboxTop);
        float scale = TargetCompanionHeight / bboxHeightPx * zoom * GetCompanionSize(meshId);
        var anchor = new Vector2(bboxCX, bboxBottom);

        batch.Draw(
            tex, screenPos, fullSrc, tint,
            0f, anchor, scale, SpriteEffects.None, 0f);
        return true;
    }

    public bool DrawCompanionShadow(
        SpriteBatch? shadowBatch, int meshId, uint uid,
        Vector2 screenPos, float zoom = 1f)
    {
        if (shadowBatch is null || _streamer is null) return false;
        var s = Get(uid);
        int dir = ResolveDir(s.Current, s.ServerDir);
        var path = ClipPath(_contentRoot, meshId, dir, s.Current);
        var tex = _streamer.TryGetClipTexture(path, out var hdr);
        if (tex is null) return false;

        _streamer.Pin(path);

        int frame = s.CurrentFrame;
        if (hdr.FrameCount > 0 && frame >= hdr.FrameCount) frame = 0;
        var fullSrc = BillboardClipStreamer.FrameSourceRect(in hdr, frame);

        float bboxTop, bboxBottom, bboxCX;
        if (hdr.HasBBox)
        {
            bboxTop = hdr.BBoxTop / 255f * hdr.FrameH;
            bboxBottom = hdr.BBoxBottom / 255f * hdr.FrameH;
            bboxCX = hdr.BBoxCenterX / 255f * hdr.FrameW;
        }
        else
        {
            bboxTop = 0f;
            bboxBottom = hdr.FrameH;
            bboxCX = hdr.FrameW / 2f;
        }
        float bboxHeightPx = MathF.Max(1f, bboxBottom - bboxTop);
        float scale = TargetCompanionHeight / bboxHeightPx * zoom * GetCompanionSize(meshId);
        // Shadow origin: the content's horizontal centre on the frame's top
        // edge; the shadow is drawn vertically flipped, skewed and squashed
        // about that point.
        var shadowOrigin = new Vector2(bboxCX, 0f);
        // Caller-supplied screenPos sits at the feet tile, exactly like
        // DrawCompanion.
        var adjScreen = new Vector2(
            screenPos.X,
            screenPos.Y + ShadowYOffsetPx * zoom);

        shadowBatch.Draw(
            tex, adjScreen, fullSrc, ShadowTint,
            ShadowSkewRad, shadowOrigin,
            new Vector2(scale, scale * ShadowSquashY),
            SpriteEffects.FlipVertically, 0f);
        return true;
    }

    // Per-uid lookup; lazy-creates an idle entry so SetState is safe to
    // call on first contact even if the caller never touched OnPosition.
    private readonly Dictionary<uint, CompState> _states = new();

    /// <summary>
    /// The state is created lazily, so draw and setter calls for a uid that was already removed
    /// will create it again.
    /// </summary>
    private CompState Get(uint uid)
    {
        if (!_states.TryGetValue(uid, out var s))
        {
            s = new CompState { Uid = uid };
            _states[uid] = s;
        }
        return s;
    }

    private void LoadCompanionSizes()
    {
        // The latch is set before the read, so a failed or missing file is never retried; every
        // mesh then uses size 1.
        if (_sizesLoaded) return;
        _sizesLoaded = true;
        try
        {
            string sizesPath = Path.Combine(_contentRoot, "_companion_sizes.json");
            if (!ContentFile.Exists(sizesPath)) return;
            using var doc = JsonDocument.Parse(ContentFile.ReadAllText(sizesPath));
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (int.TryParse(prop.Name, out int id))
                    _companionSizes[id] = prop.Value.GetSingle();
            }
            RenraDex.Core.LogFile.Write(
                $"[CompanionBillboardSystem] Loaded {_companionSizes.Count} per-companion relative sizes");
        }
        catch (Exception ex)
        {
            RenraDex.Core.LogFile.Write(
                $"[CompanionBillboardSystem] Failed to load _companion_sizes.json: {ex.Message}");
        }
    }

    private float GetCompanionSize(int meshId)
    {
        return _companionSizes.TryGetValue(meshId, out float s) ? s : 1f;
    }
}
