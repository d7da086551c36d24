using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Controls the teleport fade transition lifecycle.
/// 
/// Flow:
/// 1. StartTransition() — Begins fade-out (client fades to black)
/// 2. When fade-out completes, signals that the C2S_TELEPORT packet can be sent
/// 3. Server processes and sends S2C_TELEPORT with destination
/// 4. OnServerTeleportReceived() — Stores pending teleport, begins map loading
/// 5. When map is loaded, OnMapLoadComplete() — Fades in from black
/// </summary>
public class TeleportTransitionController
{
    /// <summary>
    /// The normal order is None, FadingOut, WaitingForTeleport or LoadingMap, FadingIn, None.
    /// </summary>
    public enum TransitionState
    {
        None,
        FadingOut,         // Fading to black with blue tint
        WaitingForTeleport, // Black, waiting for server response
        LoadingMap,        // Black, map is loading
        FadingIn           // Fading from black with blue tint
    }

    private TransitionState _state = TransitionState.None;
    private float _stateTime;
    private const float FadeOutDuration = 0.4f;
    private const float FadeInDuration = 0.8f;
    private const float MaxWaitTime = 5f; // Timeout waiting for server

    // Server response state
    private bool _hasPendingTeleport;
    private int _pendingMapId;
    private int _pendingX;
    private int _pendingY;
    /// <summary>
    /// This is a one-shot flag consumed by IsReadyToSendPacket.
    /// </summary>
    private bool _readyToSendPacket;

    // Rendering
    private Texture2D? _pixelTexture;
    private float _overlayAlpha;
    
    // Vignette effect for blue aura
    private Texture2D? _vignetteTexture;
    private float _vignetteRotation;
    private float _vignetteScale = 1f;

    // Properties
    public TransitionState State => _state;
    public bool IsActive => _state != TransitionState.None;
    public float OverlayAlpha => _overlayAlpha;
    /// <summary>
    /// True only once the destination is known and the screen is fully black.
    /// </summary>
    public bool IsReadyToLoadMap => _state == TransitionState.LoadingMap && _hasPendingTeleport;

    /// <summary>
    /// True if the fade-out completed and the caller should send the teleport packet.
    /// Resets after being read once.
    /// </summary>
    public bool IsReadyToSendPacket
    {
        // Reading this getter clears the flag. Only one caller should poll it, and a second read
        // in the same frame returns false.
        get
        {
            if (_readyToSendPacket)
            {
                _readyToSendPacket = false;
                return true;
            }
            return false;
        }
    }

    public int PendingMapId => _pendingMapId;
    public int PendingX => _pendingX;
    public int PendingY => _pendingY;

    /// <summary>
    /// Initialize textures. Must be called during game content loading.
    /// </summary>
    public void Initialize(GraphicsDevice graphicsDevice)
    {
        _pixelTexture = new Texture2D(graphicsDevice, 1, 1);
        _pixelTexture.SetData(new[] { Color.White });
        
        // Create procedural vignette texture
        CreateVignetteTexture(graphicsDevice);
    }

    /// <summary>
    /// Create a procedural vignette texture for the blue aura effect.
    /// </summary>
    private void CreateVignetteTexture(GraphicsDevice graphicsDevice)
    {
        // Alpha grows with the square of the distance, so the center stays clear and the rim is
        // darker. Corners are clamped to 1.
        int size = 256;
        var pixels = new Color[size * size];
        var center = new Vector2(size / 2f, size / 2f);

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dist = Vector2.Distance(new Vector2(x, y), center) / (size / 2f);
                float alpha = MathHelper.Clamp(dist * dist, 0f, 1f);
                // Blue-tinted vignette
                float blue = MathHelper.Lerp(0.1f, 0.3f, alpha);
                pixels[y * size + x] = new Color(0f, 0f, blue, alpha * 0.5f);
            }
        }

        _vignetteTexture = new Texture2D(graphicsDevice, size, size);
        _vignetteTexture.SetData(pixels);
    }

    /// <summary>
    /// Start the teleport transition. Begins fading out.
    /// </summary>
    public void StartTransition()
    {
        // A start request during any active transition is ignored, so repeated triggers cannot
        // restart the fade.
        if (_state != TransitionState.None)
            return;

        _state = TransitionState.FadingOut;
        _stateTime = 0f;
        _hasPendingTeleport = false;
        _readyToSendPacket = false;
        _overlayAlpha = 0f;
        _vignetteRotation = 0f;
        _vignetteScale = 1f;

        LogFile.Write("[TeleportTransition] Started fade-out");
    }

    /// <summary>
    /// Called when the server responds with teleport destination.
    /// </summary>
    public void OnServerTeleportReceived(int mapId, int x, int y)
    {
        // The destination is stored in every state. A reply that arrives while still fading out is
        // kept and picked up when the fade-out ends.
        _hasPendingTeleport = true;
        _pendingMapId = mapId;
        _pendingX = x;
        _pendingY = y;

        LogFile.Write($"[TeleportTransition] Server teleport received: Map={mapId}, X={x}, Y={y}, State={_state}");

        // If we're waiting for the server, move to loading
        if (_state == TransitionState.WaitingForTeleport)
        {
            _state = TransitionState.LoadingMap;
            _stateTime = 0f;
            LogFile.Write("[TeleportTransition] Transitioning to LoadingMap state");
        }
    }

    /// <summary>
    /// Start transition from black
    /// </summary>
    public void StartFromBlack()
    {
        // The fade-out is skipped and the screen is black at once. No packet signal is raised in
        // this path.
        _state = TransitionState.LoadingMap;
        _stateTime = 0f;
        _overlayAlpha = 1f;
        _hasPendingTeleport = false;
        _readyToSendPacket = false;
        _vignetteRotation = 0f;
        // This matches the scale reached at the end of a fade-out, so the fade-in lerps back from
        // 1.2 without a jump.
        _vignetteScale = 1.2f;
        LogFile.Write("[TeleportTransition] Started from black (server-initiated teleport NPC gate)");
    }

    /// <summary>
    /// Called when the map has finished loading. Begins fade-in.
    /// </summary>
    public void OnMapLoadComplete()
    {
        // The call is ignored in every other state, including while still fading out or waiting.
        if (_state == TransitionState.LoadingMap)
        {
            _state = TransitionState.FadingIn;
            _stateTime = 0f;
            _hasPendingTeleport = false;
            LogFile.Write("[TeleportTransition] Map loaded, starting fade-in");
        }
    }

    /// <summary>
    /// Cancel the transition (fail safe).
    /// </summary>
    public void Cancel()
    {
        if (_state != TransitionState.None)
        {
            LogFile.Write($"[TeleportTransition] Cancelled from state {_state}");
            // The state moves to FadingIn rather than None so the overlay eases away instead of
            // vanishing.
            _state = TransitionState.FadingIn; // Fade back in gracefully
            _stateTime = 0f;
            _hasPendingTeleport = false;
        }
    }

    /// <summary>
    /// Update the transition state. Called from game thread.
    /// </summary>
    public void Update(float deltaTime)
    {
        if (_state == TransitionState.None)
            return;

        // _stateTime is reset at each state change, so every timeout and fade measures from
        // entering its state.
        _stateTime += deltaTime;
        _vignetteRotation += deltaTime * 0.5f;

        switch (_state)
        {
            case TransitionState.FadingOut:
                // Smoothstep eases both ends. For example, progress 0.25 gives 0.156 and 0.5 gives
                // 0.5.
                float fadeProgress = MathHelper.Clamp(_stateTime / FadeOutDuration, 0f, 1f);
                _overlayAlpha = Smoothstep(fadeProgress);
                _vignetteScale = MathHelper.Lerp(1f, 1.2f, fadeProgress);

                if (_stateTime >= FadeOutDuration)
                {
                    // The alpha is forced to exactly 1 because _stateTime can overshoot the
                    // duration by up to one frame.
                    _overlayAlpha = 1f;
                    // The send signal is raised in both branches, even when a server destination
                    // is already pending.
                    _readyToSendPacket = true;

                    if (_hasPendingTeleport)
                    {
                        _state = TransitionState.LoadingMap;
                        LogFile.Write("[TeleportTransition] Fade-out complete, teleport ready, loading map");
                    }
                    else
                    {
                        _state = TransitionState.WaitingForTeleport;
                        LogFile.Write("[TeleportTransition] Fade-out complete, sending packet and waiting for server teleport");
                    }
                    _stateTime = 0f;
                }
                break;

            case TransitionState.WaitingForTeleport:
                _overlayAlpha = 1f;
                // The 5 s timeout counts only time spent in WaitingForTeleport, not the fade-out
                // before it.
                if (_stateTime >= MaxWaitTime)
                {
                    LogFile.Write("[TeleportTransition] WARNING: Timeout waiting for server teleport, cancelling");
                    Cancel();
                }
                break;

            case TransitionState.LoadingMap:
                _overlayAlpha = 1f;
                // Waiting for OnMapLoadComplete()
                break;

            case TransitionState.FadingIn:
                float inProgress = MathHelper.Clamp(_stateTime / FadeInDuration, 0f, 1f);
                // The fade-in takes twice as long as the fade-out, 0.8 s against 0.4 s.
                _overlayAlpha = 1f - Smoothstep(inProgress);
                _vignetteScale = MathHelper.Lerp(1.2f, 1f, inProgress);

                if (_stateTime >= FadeInDuration)
                {
                    // Returning to None stops Update and Draw until the next start.
                    _state = TransitionState.None;
                    _overlayAlpha = 0f;
                    LogFile.Write("[TeleportTransition] Fade-in complete, transition finished");
                }
                break;
        }
    }

    /// <summary>
    /// Draw the transition overlay. Begins and ends its own sprite batch with alpha blend.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, int screenWidth, int screenHeight)
    {
        if (_state == TransitionState.None || _pixelTexture == null)
            return;

        spriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.AlphaBlend,
            null, null, null, null);

        // Draw vignette first (under the black overlay)
        if (_vignetteTexture != null && _overlayAlpha < 1f)
        {
            float vignetteAlpha = _overlayAlpha * 0.8f;
            var vignetteColor = new Color(0.2f, 0.4f, 0.8f, vignetteAlpha);

            var center = new Vector2(_vignetteTexture.Width / 2f, _vignetteTexture.Height / 2f);
            var position = new Vector2(screenWidth / 2f, screenHeight / 2f);
            // The texture is scaled to exceed the longer screen side so rotation never shows its
            // corners. For example, a 1920 px wide screen at vignette scale 1.2 gives
            // 1920/256*1.2*1.5 = 13.5.
            float scale = (float)Math.Max(screenWidth, screenHeight) / _vignetteTexture.Width * _vignetteScale * 1.5f;

            spriteBatch.Draw(
                _vignetteTexture,
                position,
                null,
                vignetteColor,
                _vignetteRotation,
                center,
                scale,
                SpriteEffects.None,
                0f);
        }

        // Draw full-screen solid black overlay with current alpha
        var overlayColor = new Color(0f, 0f, 0f, _overlayAlpha);
        spriteBatch.Draw(
            _pixelTexture,
            new Rectangle(0, 0, screenWidth, screenHeight),
            overlayColor);

        spriteBatch.End();
    }

    /// <summary>
    /// Smooth interpolation curve.
    /// </summary>
    private static float Smoothstep(float t)
    {
        // This maps 0 to 0 and 1 to 1 with zero slope at both ends. Inputs are clamped before the
        // call.
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Clean up textures.
    /// </summary>
    public void Dispose()
    {
        _pixelTexture?.Dispose();
        _vignetteTexture?.Dispose();
    }
}
