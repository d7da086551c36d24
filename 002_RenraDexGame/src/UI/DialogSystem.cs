/*
 * Shows a bottom-of-screen conversation panel for server NPC dialogs, client-side companion advice
 * cards, AI-generated companion dialog turns and free-text companion chat. It sends the chosen
 * reply back as an MsgNpcReply packet or handles it locally. Callers fill state through SetAvatar,
 * SetNpcName, AddText, AddOption or ShowInput and then call Show; each frame, Update advances the
 * typewriter, option reveal, keys and portrait uploads, Draw renders inside an already begun
 * SpriteBatch, and HandleMouseClick resolves clicks against the same CalculateLayout rectangles.
 * Portraits are decoded from WebP on the thread pool into a shared PreparedPortraitData and are
 * uploaded to the GPU only in Update. A dialog session counter, bumped by Close and
 * ResetForNewDialogPage, lets late TTS, chat and voice results recognise that the dialog they
 * belonged to is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Audio;
using RenraDex.Game.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NVorbis;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using KeyboardState = Microsoft.Xna.Framework.Input.KeyboardState;
using MouseState = Microsoft.Xna.Framework.Input.MouseState;
using PixelAccessorRgba = SixLabors.ImageSharp.PixelAccessor<SixLabors.ImageSharp.PixelFormats.Rgba32>;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using RgbaPixel = SixLabors.ImageSharp.PixelFormats.Rgba32;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// NPC dialog system that handles displaying NPC conversations and player responses.
    /// Renders a parchment-style dialog with NPC portrait and multiple choice options.
    /// </summary>
    public class DialogSystem : IUiSurface
    {
        /// <summary>Cached portrait with texture.</summary>
        private class CachedPortrait
        {
            /// <summary>
            /// Stays null until Update uploads the decoded pixels. The CachedPortrait object goes
            /// into _portraitCache as soon as a load starts and is later filled in place rather
            /// than replaced, so anything already holding it sees the image once it arrives.
            /// </summary>
            public Texture2D Texture;
            /// <summary>
            /// True only once a decoded image has been uploaded. False covers a mesh with no WebP
            /// file, a failed decode and a load still in progress, and SetAvatar and DrawAvatarArea
            /// treat all three cases the same way.
            /// </summary>
            public bool HasPortrait;
        }

        /// <summary>
        /// Thread-safe intermediate container for decoded WebP pixel data.
        /// Background thread fills this; main thread uploads to GPU Texture2D.
        /// </summary>
        private class PreparedPortraitData
        {
            /// <summary>
            /// Premultiplied pixels in row-major order, indexed row * Width + x, filled on a worker
            /// thread by PreparePortraitPixels. The field is left null when the file is missing or
            /// decoding throws.
            /// </summary>
            public Microsoft.Xna.Framework.Color[] Pixels;
            public int Width;
            public int Height;
            /// <summary>
            /// Set true on the worker thread only after Pixels, Width and Height have been
            /// assigned.
            /// </summary>
            public volatile bool HasPortrait;
            /// <summary>
            /// Written last by the worker. Because the field is volatile, Update reading true here
            /// also sees the pixel fields written before it, which is why Update tests this flag
            /// before it touches Pixels.
            /// </summary>
            public volatile bool IsReady;
        }

        /// <summary>
        /// Pending background load entry.
        /// </summary>
        private class PendingLoad
        {
            /// <summary>
            /// Pairs a mesh id with its shared decode container. Update matches finished containers
            /// back to cache entries through this id and removes the entry once the data reports
            /// ready.
            /// </summary>
            public uint MeshId;
            public PreparedPortraitData Data;
        }
        /// <summary>
        /// Used only by SendReply to push the reply packet to the server.
        /// </summary>
        private readonly NetworkManager _networkManager;
        /// <summary>
        /// Owner token for the prepared dialogue-voice requests made by this dialog.
        /// </summary>
        private readonly string _preparedVoiceOwner = $"dialog-voice:{Guid.NewGuid():N}";
        /// <summary>
        /// Voice cue names in order of use, oldest first. PlayPreparedVoice moves each played cue
        /// to the end and evicts from the front past 16 entries, disposing the matching _voiceCache
        /// entry, so both collections hold the same keys.
        /// </summary>
        private readonly LinkedList<string> _recentPreparedVoices = new();
        /// <summary>
        /// Generation counter for voice requests. RequestPreparedVoice and StopPreparedVoice both
        /// bump it, and a pending decode callback whose captured value no longer matches drops its
        /// result.
        /// </summary>
        private long _preparedVoiceRequest;
        /// <summary>
        /// Maps a mesh id to its portrait. An entry is added as soon as a load starts, which is how
        /// PreloadPortrait and SetAvatar avoid starting a second decode for the same mesh; nothing
        /// here removes entries.
        /// </summary>
        private readonly Dictionary<uint, CachedPortrait> _portraitCache = new();
        /// <summary>
        /// Decodes that have started but are not yet integrated. Only main-thread code reads or
        /// changes this list; the workers touch only their own PreparedPortraitData.
        /// </summary>
        private readonly List<PendingLoad> _pendingLoads = new();
        /// <summary>
        /// Meshes requested by PreloadPortrait before Initialize supplied the graphics device and
        /// content path. Being a set, repeated requests count once; Initialize starts their loads
        /// and then clears it.
        /// </summary>
        private readonly HashSet<uint> _preloadQueue = new();
        /// <summary>
        /// Decoded voice cues keyed by the cue name given to PlayVoice, bounded to 16 entries
        /// through _recentPreparedVoices.
        /// </summary>
        private readonly Dictionary<string, SoundEffect> _voiceCache = new();
        private GraphicsDevice? _graphicsDevice;
        private string? _contentPath;
        private CharacterModelManager? _characterModelManager;
        private RenraDex.Game.Audio.TTS.ServerTTSService? _serverTTSService;
        private SoundEffectInstance? _ttsVoiceInstance;
        /// <summary>
        /// Incremented with Interlocked by Close and ResetForNewDialogPage and read with
        /// Volatile.Read. Async TTS and chat work records the value when it starts and treats any
        /// later difference as a sign that its dialog is gone.
        /// </summary>
        private long _dialogSessionId;

        // 3D Portrait rendering
        private RenderTarget2D? _portraitRT;
        /// <summary>
        /// Size of the offscreen portrait target. Its 2:3 ratio is also the aspect DrawAvatarArea
        /// uses to size the on-screen 3D portrait, so the model is not stretched.
        /// </summary>
        private const int PortraitRTWidth = 1536;
        private const int PortraitRTHeight = 2304;

        /// <summary>Shared camera constants for portrait rendering so 3D and static PNG views look identical.</summary>
        private const float PortraitCamY = 262.3f;         // camera height over the torso area
        /// <summary>
        /// Orthographic width in world units. DrawAvatarArea derives the height from the on-screen
        /// rectangle's aspect, so this width alone sets how much of the model fits across.
        /// </summary>
        private const float PortraitOrthoW = 478.8f;       // world units across RT width (1.2x zoom out)
        /// <summary>
        /// Passed to DrawNpc as the model scale in both 3D portrait paths.
        /// </summary>
        private const float PortraitModelScale = 1.33f;     // model size multiplier within the RT
        /// <summary>
        /// The 3D portrait is drawn at the area height times this value: a 300 px area gives 2364
        /// px, most of which is cut away by the viewport clamp in DrawAvatarArea.
        /// </summary>
        private const float PortraitDisplayScale = 7.88f;   // draw size relative to avatar area height

        private float _portraitRotation;
        /// <summary>
        /// When true the avatar area draws the live 3D model instead of a texture. SetAvatar clears
        /// it at every call and only Enable3DPortrait sets it.
        /// </summary>
        private bool _use3DPortrait;
        private Texture2D? _portrait3DTexture;

        // Dialog state
        private bool _isVisible;
        /// <summary>
        /// Target NPC for MsgNpcReply, and the uid that IsCompanionAdvice compares against.
        /// </summary>
        private uint _npcUID;
        /// <summary>
        /// Mesh from the last SetAvatar call, kept even when graphics are not ready yet. The mesh
        /// label in DrawAvatarArea reads it; Close and ResetForNewDialogPage clear it.
        /// </summary>
        private uint _avatarMesh;
        /// <summary>
        /// Mesh actually in use for the portrait, 3D drawing, TTS and StopActor; zero when there is
        /// no mesh or the graphics device or content path are missing. Update compares finished
        /// loads against it before publishing a portrait.
        /// </summary>
        private uint _activeMeshId;
        /// <summary>
        /// CalculateLayout reads this too, so publishing a wide portrait narrows the text column
        /// from the next frame on.
        /// </summary>
        private CachedPortrait? _activePortrait; // Published fully-decoded portrait used by Draw
        /// <summary>Transient NPC title/name captured from the server dialogue packet.</summary>
        private string _npcName = string.Empty;
        /// <summary>
        /// Dialog lines as split by AddText on newlines. _fullDialogText is their newline join and
        /// is what the typewriter reveals and what Draw wraps.
        /// </summary>
        private readonly List<string> _textLines = new();
        /// <summary>
        /// Options in display order from the bottom up. Index i here is also the index into
        /// _optionRenderWidths and the index used by the click loop.
        /// </summary>
        private readonly List<DialogOption> _options = new();
        /// <summary>
        /// Besides showing the text field, this makes CalculateLayout reserve a 40 px input strip
        /// and makes Enter either send the reply or post a chat message.
        /// </summary>
        private bool _showingInput;
        /// <summary>
        /// Length cap enforced by OnTextInput; a value of zero accepts no characters at all.
        /// </summary>
        private ushort _inputMaxLength;
        /// <summary>
        /// Sent as MsgNpcReply.TaskID. When Enter submits input, the same value is also sent as the
        /// OptionID.
        /// </summary>
        private byte _inputTaskID;
        private string _inputText = string.Empty;
        /// <summary>
        /// Index of the option under the mouse, recomputed by DrawOptionsAnimated every frame; -1
        /// when there is none.
        /// </summary>
        private int _hoveredOption = -1;

        /// <summary>
        /// Continuation invoked when the player picks an advice/"Later" option on a
        /// companion advice pictoral. Non-null while such a card is open; it shadows the
        /// normal NPC reply with a client-side continue instead of MsgNpcReply.
        /// </summary>
        private Action? _companionAdviceContinue;

        // Chat mode state
        private bool _companionChatMode;
        /// <summary>
        /// Created on first use by either companion mode and then reused. Each open assigns its
        /// callbacks and starts a new conversation on the same object.
        /// </summary>
        private RenraDex.Game.AI.CompanionChatService? _chatService;
        /// <summary>
        /// True from sending a chat message until its reply is handled. While it is set, Enter does
        /// not send another message.
        /// </summary>
        private bool _waitingForResponse;
        private string _typingIndicator = "";
        private float _typingDotsTimer;
        private string _pendingResponse = "";
        private float _responseTypewriterProgress;
        private bool _responseTypewriterActive;
        /// <summary>
        /// AI dialog mode: the companion speaks and the options come from the chat service. Option
        /// clicks go to HandleAiOptionClick instead of SendReply.
        /// </summary>
        private bool _aiDialogMode;
        private string _aiPlayerName = string.Empty;
        private string _aiCompanionName = string.Empty;
        private uint _aiCompanionMesh;
        /// <summary>
        /// True while an AI turn is outstanding. Update animates the dots in the text area, and
        /// HandleAiOptionClick ignores clicks.
        /// </summary>
        private bool _aiThinking;
        private float _aiThinkingTime;

        // Layout constants
        private const int HudHeight = 80; // Match anchor to help bar height
        private const int DialogMargin = 10;
        private const int DialogPadding = 18;
        private const int LineHeight = 28;
        /// <summary>
        /// Option bar height used when no option texture is loaded; when the texture is present,
        /// its pixel height is used instead.
        /// </summary>
        private const int OptionHeight = 48;
        private const int OptionSpacing = 8;
        private const int OptionIconSize = 28;

        // Layout - wider portrait area
        private const int AvatarWidth = 280;
        private const int TraitIconSize = 36;
        private const int TraitIconSpacing = 8;

        // Dialog background textures
        private Texture2D? _dialogLeftTexture;
        private Texture2D? _dialogCenterTexture;
        private Texture2D? _dialogRightTexture;
        private Texture2D? _optionBackgroundTexture;

        /// <summary>
        /// Makes LoadOptionTexture one-shot even if Initialize runs more than once.
        /// </summary>
        private bool _optionTextureLoaded;

        // Reusable pixel texture
        private Texture2D? _pixelTexture;

        // Sounds
        private SoundEffect? _dialogueSound;
        /// <summary>
        /// Looping instance created in Initialize. Close, ResetForNewDialogPage and a typewriter
        /// skip stop it.
        /// </summary>
        private SoundEffectInstance? _dialogueSoundInstance;
        private SoundEffect? _selectionSound;
        /// <summary>
        /// Instance of the prepared voice cue that is currently playing. Update copies the
        /// voice-over volume onto it each frame, so setting changes apply mid-line.
        /// </summary>
        private SoundEffectInstance? _voiceInstance;

        // Input state
        private MouseState _previousMouseState;
        /// <summary>
        /// Snapshots from the previous frame, used for edge detection: a key or button counts only
        /// on the frame it goes from up to down.
        /// </summary>
        private KeyboardState _previousKeyState;

        // Animation state
        private float _animationTime;
        /// <summary>
        /// Fade-in factor from 0 at Show, rising 4 per second, so the panel reaches full opacity
        /// after 0.25 s. Every draw alpha is scaled by it.
        /// </summary>
        private float _fadeAlpha = 1f;
        /// <summary>
        /// Set by Close so that IsMouseOver still reports a hit for the rest of that frame, which
        /// keeps the closing click from reaching the world below. ClearJustClosedFlag resets it.
        /// </summary>
        private bool _justClosedThisFrame;

        // Font systems
        private FontStashSharp.FontSystem? _fontSystem; // Bright font for dialog text
        private FontStashSharp.FontSystem? _titleFontSystem; // Cinzel for title/NPC name
        /// <summary>
        /// Set before anything is loaded, so LoadFonts runs only once even when the font files are
        /// missing or fail to load.
        /// </summary>
        private bool _fontsLoaded;

        // Typewriter effect
        private string _fullDialogText = string.Empty;
        /// <summary>
        /// Seconds since the reveal began. Update turns it into _typewriterCharIndex at
        /// TypewriterSpeed characters per second.
        /// </summary>
        private float _typewriterTime;
        /// <summary>
        /// Number of leading characters of _fullDialogText currently shown.
        /// </summary>
        private int _typewriterCharIndex;
        private const float TypewriterSpeed = 30f; // Characters per second
        /// <summary>
        /// Once true, the full text is shown, options begin to appear and left clicks no longer
        /// skip the reveal.
        /// </summary>
        private bool _typewriterComplete;
        /// <summary>
        /// Width of each option bar as measured in the last Draw. IsMouseOver and HandleMouseClick
        /// use these widths so the hit areas match what is on screen.
        /// </summary>
        private readonly List<int> _optionRenderWidths = new();

        // Text scrolling
        private int _textScrollOffset;
        /// <summary>
        /// Last absolute mouse wheel value, kept so Update can compute a per-frame delta.
        /// </summary>
        private int _previousScrollWheel;

        // Options appearing animation
        private float _optionAnimationTime;
        /// <summary>
        /// How many options, counted from the bottom, are drawn and clickable.
        /// </summary>
        private int _visibleOptionsCount;
        private const float OptionAppearDelay = 0.15f; // Seconds between each option appearing

        // NPC Name Effects (golden glowing text, etc.)
        private NpcNameEffect _nameEffect = NpcNameEffect.None;
        /// <summary>
        /// Set by callers. Close and ResetForNewDialogPage leave it unchanged, so an effect carries
        /// over into the next dialog until it is set again.
        /// </summary>
        public NpcNameEffect NameEffect
        {
            get => _nameEffect;
            set => _nameEffect = value;
        }
        /// <summary>
        /// Drives the name effects and the blink of the typewriter cursor. Show and Close reset it
        /// to zero.
        /// </summary>
        private float _effectTime; // Time accumulator for effect animations

        // Runtime presentation offset driven by the modal drag handler.
        private Point _uiOffset;

        public bool IsVisible => _isVisible;
        /// <summary>
        /// True while the dialog is open and either a text input or companion chat is active; in
        /// both states OnTextInput accepts typed characters.
        /// </summary>
        public bool IsCapturingInput => _isVisible && (_showingInput || _companionChatMode);

        public uint AvatarMesh => _avatarMesh;

        public DialogSystem(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        /// <summary>
        /// Loads the body font (OpenSans) and the title font (Cinzel) into FontStashSharp systems.
        /// Each font is tried from the game content manager first and from the content folder
        /// second, and for the title .otf is tried before .ttf at each source. If the title font is
        /// missing or fails, the body font system doubles as the title font; if the body font is
        /// missing too, both stay null and Draw falls back to the font its caller passes in.
        /// </summary>
        public void LoadFonts(string contentPath)
        {
            if (_fontsLoaded) return;
            _fontsLoaded = true;

            const string dialogFontPath = "Fonts/OpenSans-Regular.ttf";
            const string titleFontPathOtf = "Fonts/Cinzel-Bold.otf";
            const string titleFontPathTtf = "Fonts/Cinzel-Bold.ttf";

            LogFile.Write("[DialogSystem] Loading fonts from content manager");

            // Load dialog font using GameContentManager
            byte[]? dialogFontData = null;
            if (RenraDex.Game.Content.GameContentManager.IsInitialized)
            {
                dialogFontData = RenraDex.Game.Content.GameContentManager.ReadFile(dialogFontPath);
            }

            if (dialogFontData == null)
            {
                string legacyPath = Path.Combine(contentPath, "Fonts", "OpenSans-Regular.ttf");
                if (ContentFile.Exists(legacyPath))
                {
                    dialogFontData = ContentFile.ReadAllBytes(legacyPath);
                }
            }

            if (dialogFontData != null)
            {
                try
                {
                    // Premultiplied glyphs match the alpha-blend state used by the SpriteBatch
                    // Begin calls in this class.
                    _fontSystem = new FontStashSharp.FontSystem(new FontStashSharp.FontSystemSettings { PremultiplyAlpha = true });
                    _fontSystem.AddFont(dialogFontData);
                    LogFile.Write($"[DialogSystem] Successfully loaded dialog font ({dialogFontData.Length} bytes)");
                }
                catch (Exception ex)
                {
                    LogFile.Error($"[DialogSystem] Failed to load dialog font: {ex.Message}");
                    _fontSystem = null;
                }
            }
            else
            {
                LogFile.Error($"[DialogSystem] Dialog font not found: {dialogFontPath}");
                _fontSystem = null;
            }

            // Load title font using GameContentManager
            byte[]? titleFontData = null;
            string loadedTitlePath = "";
            // The first title source to return bytes wins, and loadedTitlePath records which one
            // it was for the log.
            if (RenraDex.Game.Content.GameContentManager.IsInitialized)
            {
                titleFontData = RenraDex.Game.Content.GameContentManager.ReadFile(titleFontPathOtf);
                if (titleFontData != null)
                {
                    loadedTitlePath = titleFontPathOtf;
                }
                else
                {
                    titleFontData = RenraDex.Game.Content.GameContentManager.ReadFile(titleFontPathTtf);
                    if (titleFontData != null) loadedTitlePath = titleFontPathTtf;
                }
            }

            if (titleFontData == null)
            {
                string legacyPathOtf = Path.Combine(contentPath, "Fonts", "Cinzel-Bold.otf");
                string legacyPathTtf = Path.Combine(contentPath, "Fonts", "Cinzel-Bold.ttf");
                if (ContentFile.Exists(legacyPathOtf))
                {
                    titleFontData = ContentFile.ReadAllBytes(legacyPathOtf);
                    loadedTitlePath = legacyPathOtf;
                }
                else if (ContentFile.Exists(legacyPathTtf))
                {
                    titleFontData = ContentFile.ReadAllBytes(legacyPathTtf);
                    loadedTitlePath = legacyPathTtf;
                }
            }

            if (titleFontData != null)
            {
                try
                {
                    _titleFontSystem = new FontStashSharp.FontSystem(new FontStashSharp.FontSystemSettings { PremultiplyAlpha = true });
                    _titleFontSystem.AddFont(titleFontData);
                    LogFile.Write($"[DialogSystem] Successfully loaded title font ({titleFontData.Length} bytes) from {loadedTitlePath}");
                }
                catch (Exception ex)
                {
                    LogFile.Error($"[DialogSystem] Failed to load title font: {ex.Message}");
                    // The dialog font system may have loaded above; sharing it keeps the NPC name
                    // and the options drawable.
                    if (_fontSystem != null)
                    {
                        _titleFontSystem = _fontSystem;
                        LogFile.Write("[DialogSystem] Using dialog font as fallback for title font");
                    }
                    else
                    {
                        _titleFontSystem = null;
                    }
                }
            }
            else
            {
                LogFile.Write("[DialogSystem] Title font not found, using dialog font as fallback");
                _titleFontSystem = _fontSystem;
            }
        }

        public void SetModelManager(CharacterModelManager manager)
        {
            _characterModelManager = manager;
        }

        public void SetServerTTSService(RenraDex.Game.Audio.TTS.ServerTTSService serverTts)
        {
            _serverTTSService = serverTts;
        }

        public void SetNpcName(string name)
        {
            _npcName = name;
        }

        /// <summary>
        /// Reports whether the pointer is over the dialog. For the frame of a Close it still
        /// answers true, so the same click is not also handled by the world beneath. Otherwise it
        /// accepts a horizontal band, the close button, and a stack of option rectangles starting
        /// at OptionsRect.Y whose widths come from _optionRenderWidths.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY, GraphicsDevice graphicsDevice)
        {
            if (_justClosedThisFrame) return true;
            if (!_isVisible) return false;
            var viewport = graphicsDevice.Viewport;
            var layout = CalculateLayout(viewport);

            // Expand rect to cover the hit area including any visual padding/borders
            int hitPadding = 20;
            // The band spans the whole viewport width, from 20 px above the container to 20 px
            // below it: with the container at Y 690 and 300 px tall, it covers Y 670 to 1010.
            Rectangle expandedRect = new Rectangle(
                0,
                layout.ContainerRect.Y - hitPadding,
                viewport.Width,
                layout.ContainerRect.Height + hitPadding * 2
            );

            if (expandedRect.Contains(mouseX, mouseY)) return true;
            if (layout.CloseButtonRect.Contains(mouseX, mouseY)) return true;

            // Check options too
            int optionsYb = layout.OptionsRect.Y;
            // When the option texture is missing, the fallback width is at most 380 px, the same
            // value DrawOptionsAnimated uses.
            int optionWb = _optionBackgroundTexture != null ? _optionBackgroundTexture.Width : Math.Min(layout.OptionsRect.Width, 380);
            for (int i = 0; i < _options.Count; i++)
            {
                int rw = (i < _optionRenderWidths.Count && _optionRenderWidths[i] > 0) ? _optionRenderWidths[i] : optionWb;
                var rect = new Rectangle(layout.OptionsRect.X, optionsYb, rw, OptionHeight);
                if (rect.Contains(mouseX, mouseY)) return true;
                optionsYb += OptionHeight + OptionSpacing;
            }

            return false;
        }

        /// <summary>
        /// Appends text as lines, turning '~' into spaces and splitting on '\n'. Each call rebuilds
        /// _fullDialogText and restarts the reveal from the first character and the scroll from the
        /// top, so text added across several calls is all typed out again. Null or empty text
        /// changes nothing.
        /// </summary>
        public void AddText(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // Example: "Hello~there\nBye" adds the two lines "Hello there" and "Bye".
                string[] parts = text.Replace('~', ' ').Split('\n');
                foreach (var part in parts)
                {
                    _textLines.Add(part);
                }
                // Update full dialog text and reset typewriter
                _fullDialogText = string.Join("\n", _textLines);
                _typewriterCharIndex = 0;
                _typewriterTime = 0;
                _typewriterComplete = false;
                _textScrollOffset = 0; // Reset scroll when adding text
            }
        }

        /// <summary>
        /// Tone comes from a case-insensitive substring search, with the negative words checked
        /// first: "Goodbye, ok" is Negative, while "Look around" contains "ok" and becomes
        /// Positive. Tone only affects colours in the pill fallback drawn when the option texture
        /// is missing. The option text keeps its case, with '~' turned into spaces.
        /// </summary>
        public void AddOption(byte optionId, string text)
        {
            OptionTone tone = OptionTone.Neutral;
            string lower = text.ToLowerInvariant();
            // Any option id from the server is kept as given and sent back unchanged by SendReply.
            if (lower.Contains("close") || lower.Contains("goodbye") || lower.Contains("exit") || lower.Contains("cancel"))
                tone = OptionTone.Negative;
            else if (lower.Contains("yes") || lower.Contains("accept") || lower.Contains("buy") || lower.Contains("ok"))
                tone = OptionTone.Positive;

            _options.Add(new DialogOption
            {
                OptionID = optionId,
                Text = text.Replace('~', ' '),
                Tone = tone
            });
        }

        /// <summary>
        /// Chooses how the avatar area shows mesh. Mesh 0, or a call made before Initialize, clears
        /// the portrait. When static portraits are turned off in PerformanceSettings, the 3D model
        /// is used. Otherwise a cached entry is reused, falling back to 3D when it has no image; an
        /// uncached mesh with a WebP file starts a background decode; and a mesh without one gets a
        /// cached empty entry and the 3D model.
        /// </summary>
        public void SetAvatar(uint mesh)
        {
            _avatarMesh = mesh;
            _use3DPortrait = false;

            if (mesh == 0 || _graphicsDevice == null || _contentPath == null)
            {
                _activeMeshId = 0;
                _activePortrait = null;
                return;
            }

            _activeMeshId = mesh;

            if (!PerformanceSettings.EnableStaticPortraits)
            {
                _activePortrait = null;
                Enable3DPortrait(mesh);
                return;
            }

            // A placeholder whose decode is still running also has HasPortrait false, so calling
            // SetAvatar again for that mesh while it loads switches to the 3D model.
            if (_portraitCache.TryGetValue(mesh, out var cached))
            {
                _activePortrait = cached;

                if (!cached.HasPortrait)
                {
                    Enable3DPortrait(mesh);
                }
                return;
            }

            // Start background load (WebP decoding happens on thread pool)
            // Show 3D portrait until the texture is ready
            string portraitPath = Path.Combine(_contentPath, "assets", "npcPortraits", $"{mesh}.webp");
            if (ContentFile.Exists(portraitPath))
            {
                // The active portrait becomes the new placeholder, which has no texture and
                // HasPortrait false. With _use3DPortrait cleared above, the avatar area draws the
                // silhouette until Update uploads the decoded image.
                StartBackgroundLoad(mesh);
                _activePortrait = _portraitCache.GetValueOrDefault(mesh);
                return;
            }

            // No WebP file: cache empty portrait, use 3D model
            _portraitCache[mesh] = new CachedPortrait { HasPortrait = false };
            _activePortrait = _portraitCache[mesh];
            Enable3DPortrait(mesh);
        }

        // 3D Portrait methods
        private void Enable3DPortrait(uint mesh)
        {
            // Without a model manager or device nothing changes: _use3DPortrait stays false and
            // DrawAvatarArea takes the texture or silhouette path. The mesh argument is not read;
            // drawing uses _activeMeshId.
            if (_characterModelManager == null || _graphicsDevice == null) return;

            _use3DPortrait = true;
            _portraitRotation = 0f;
        }

        /// <summary>Renders the 3D portrait model to offscreen texture.</summary>
        private void Render3DPortrait()
        {
            if (_graphicsDevice == null || _portraitRT == null || _characterModelManager == null) return;

            var gd = _graphicsDevice;
            var renderer = _characterModelManager.Renderer;

            // Save full rendering pipeline state
            var prevBindings = gd.GetRenderTargets();
            var prevViewport = gd.Viewport;
            var prevBlendState = gd.BlendState;
            var prevDepthState = gd.DepthStencilState;
            var prevRasterizerState = gd.RasterizerState;
            var prevSamplerState = gd.SamplerStates[0];
            var prevView = renderer.View;
            var prevProjection = renderer.Projection;

            try
            {
                // Render into the offscreen portrait target with the shared portrait camera.
                gd.SetRenderTarget(_portraitRT);
                gd.Viewport = new Viewport(0, 0, PortraitRTWidth, PortraitRTHeight);
                gd.Clear(Microsoft.Xna.Framework.Color.Transparent);

                float orthoW = PortraitOrthoW;
                float orthoH = orthoW * PortraitRTHeight / (float)PortraitRTWidth;

                Vector3 lookAt = new Vector3(0f, PortraitCamY, 0f);
                Vector3 camera = lookAt + new Vector3(0, 0, 300f); // 300 units in front along Z

                renderer.SetOrthographicCamera(camera, lookAt, orthoW, orthoH, 0.1f, 2000f);
                renderer.EnablePortraitLighting();

                renderer.Begin();
                _characterModelManager.DrawNpc(
                    (int)_activeMeshId,
                    Microsoft.Xna.Framework.Vector3.Zero,
                    _portraitRotation,
                    PortraitModelScale,
                    animate: true,
                    portraitMode: true,
                    opacity: 1f);

            }
            finally
            {
                renderer.DisablePortraitLighting();
                if (prevBindings.Length == 0)
                    gd.SetRenderTarget(null);
                else
                    gd.SetRenderTargets(prevBindings);
                gd.Viewport = prevViewport;
                gd.BlendState = prevBlendState;
                gd.DepthStencilState = prevDepthState;
                gd.RasterizerState = prevRasterizerState;
                gd.SamplerStates[0] = prevSamplerState;
                renderer.SetViewProjection(prevView, prevProjection);
            }
        }

        /// <summary>
        /// Starts the same background WebP decode as <see cref="SetAvatar"/>
        /// but does NOT tear down any 3D portrait state or change the active dialog mesh.
        /// </summary>
        public void PreloadPortrait(uint mesh)
        {
            // Mesh 0 is ignored. Before Initialize the mesh is only queued, because the decode
            // needs the content path.
            if (mesh == 0) return;

            // Graphics not initialized yet: remember it for the deferred flush in Initialize().
            if (_graphicsDevice == null || _contentPath == null)
            {
                _preloadQueue.Add(mesh);
                return;
            }

            // A cache hit covers both finished and in-flight loads, since StartBackgroundLoad
            // inserts its placeholder before queuing any work; the scan of pending loads below
            // repeats that check.
            if (_portraitCache.ContainsKey(mesh)) return;

            for (int i = 0; i < _pendingLoads.Count; i++)
                if (_pendingLoads[i].MeshId == mesh) return;

            StartBackgroundLoad(mesh);
        }

        /// <summary>Alias of <see cref="PreloadPortrait"/>.</summary>
        public void PreloadPortraitStatic(uint mesh) => PreloadPortrait(mesh);

        /// <summary>
        /// Starts a decode for mesh. It caches an empty CachedPortrait and registers a PendingLoad
        /// before queuing the work, so both are visible to main-thread code at once and Update can
        /// match the result by mesh id. Initialize must already have set _contentPath; the value is
        /// copied into a local so the worker does not read the field.
        /// </summary>
        private void StartBackgroundLoad(uint mesh)
        {
            var placeholder = new CachedPortrait();
            _portraitCache[mesh] = placeholder;
            var data = new PreparedPortraitData();
            _pendingLoads.Add(new PendingLoad { MeshId = mesh, Data = data });

            string contentPath = _contentPath!;
            // Fire-and-forget. PreparePortraitPixels catches decode exceptions and then sets
            // IsReady, which is what lets Update retire the pending entry.
            Task.Run(() => PreparePortraitPixels(mesh, contentPath, data));
        }

        /// <summary>
        /// Turns on the text field and makes the dialog visible, but does not restart animations
        /// the way Show does. The option id is stored as the task id that the reply will carry.
        /// </summary>
        public void ShowInput(ushort maxLength, byte optionId)
        {
            _inputMaxLength = maxLength;
            _inputTaskID = optionId;
            _showingInput = true;
            _inputText = string.Empty;
            _isVisible = true;
        }

        /// <summary>
        /// Opens the dialog for npcUID and restarts the fade, typewriter and option reveal over the
        /// lines already added. Call it after the content setters, because both the TTS text and
        /// the typewriter string are taken from _textLines at this point.
        /// </summary>
        public void Show(uint npcUID)
        {
            _npcUID = npcUID;
            _isVisible = true;
            // Reset animation state
            _animationTime = 0;
            _fadeAlpha = 0;
            _effectTime = 0;

            // Reset typewriter state
            _typewriterTime = 0;
            _typewriterCharIndex = 0;
            _typewriterComplete = false;
            _textScrollOffset = 0;
            _fullDialogText = string.Join("\n", _textLines);

            // Reset options animation
            _optionAnimationTime = 0;
            _visibleOptionsCount = 0;

            // Capture input state
            _previousMouseState = Mouse.GetState();
            _previousKeyState = Keyboard.GetState();

            // TTS: only for mesh IDs that server TTS supports.
            if (_activeMeshId > 0 && _textLines.Count > 0)
            {
                // Server TTS is requested only with an active mesh, some text and an initialized
                // service that supports that mesh. Lines are joined with spaces so the speech
                // reads them as one passage.
                string dialogText = string.Join(" ", _textLines);
                int meshId = (int)_activeMeshId;
                bool eligible = (_serverTTSService?.IsInitialized == true)
                                && RenraDex.Game.Audio.TTS.ServerTTSService.IsSupported(meshId);
                if (eligible)
                {
                    _ = GenerateAndPlayServerTTS(dialogText, meshId);
                }
            }
        }

        /// <summary>True while the dialog is showing a companion advice pictoral
        /// rather than a real NPC reply.</summary>
        public bool IsCompanionAdvice(uint uid) =>
            _isVisible && _npcUID == uid && _companionAdviceContinue != null;

        /// <summary>
        /// Opens a client-side pictoral for a companion advice card instead of a server
        /// NPC dialog. Selecting "Next advice" invokes <paramref name="continueAdvice"/>;
        /// selecting "Later" simply closes the card.
        /// </summary>
        public void ShowCompanionAdvice(uint uid, uint mesh, string name, string text, bool hasMore, Action continueAdvice)
        {
            // Close clears any earlier continuation along with the rest of the state, so the new
            // continuation is stored after the setters and just before Show. Option 1 is the
            // continue choice and 255 is "Later", matching the ids SendReply checks. With empty
            // text, only "Later" is offered.
            Close();
            SetAvatar(mesh);
            SetNpcName(name);
            if (!string.IsNullOrEmpty(text))
            {
                AddText(text);
                // The final card has no next step — offer plain acknowledgement there.
                AddOption(1, hasMore ? "Next advice" : "Got it");
            }
            AddOption(255, "Later");
            _companionAdviceContinue = continueAdvice;
            Show(uid);
        }

        /// <summary>
        /// A second call while an AI dialog is already open does nothing. Otherwise it closes
        /// whatever was open, enters AI mode, points the portrait at the companion, configures the
        /// shared chat service and asks for the opening turn with an empty player option. The "..."
        /// text stays until RequestAiTurnAsync replaces it.
        /// </summary>
        public void OpenCompanionAIDialog(uint companionMesh, string companionName, string playerName, Func<string>? gameContextProvider = null, Action<IReadOnlyList<RenraDex.Game.AI.CompanionAction>>? actionsReceived = null)
        {
            if (_aiDialogMode && _isVisible)
            {
                return;
            }

            Close();

            _aiDialogMode = true;
            _aiCompanionMesh = companionMesh;
            _aiCompanionName = companionName;
            _aiPlayerName = playerName;
            _aiThinking = true;

            SetAvatar(companionMesh);

            _npcName = companionName;
            _showingInput = false;
            _options.Clear();
            _textLines.Clear();
            _fullDialogText = "...";
            _typewriterCharIndex = _fullDialogText.Length;
            _typewriterComplete = true;

            _chatService ??= new RenraDex.Game.AI.CompanionChatService();
            _chatService.GameContextProvider = gameContextProvider;
            _chatService.ActionsReceived = actionsReceived;
            _chatService.OpenConversation(playerName, companionName);

            _isVisible = true;

            _ = RequestAiTurnAsync(string.Empty);
        }

        /// <summary>
        /// All AI options carry OptionID 0, so a choice is recognised by its text: "Leave" closes,
        /// "Try again" repeats the turn with an empty option, and any other text is sent as the
        /// player's line. An AI-supplied option whose text is exactly one of those two words
        /// behaves the same way. Clicks are ignored while a turn is pending.
        /// </summary>
        private void HandleAiOptionClick(int index)
        {
            if (index < 0 || index >= _options.Count)
            {
                return;
            }

            if (_aiThinking)
            {
                return;
            }

            var option = _options[index];
            string text = option.Text ?? string.Empty;

            if (text == "Leave")
            {
                Close();
                return;
            }

            if (text == "Try again")
            {
                _ = RequestAiTurnAsync(string.Empty);
                return;
            }

            _ = RequestAiTurnAsync(text);
        }

        /// <summary>
        /// Clears the options so nothing can be clicked, shows a dot placeholder that Update
        /// animates, then awaits the next turn from the chat service.
        /// </summary>
        private async Task RequestAiTurnAsync(string playerOption)
        {
            if (!_aiDialogMode || _chatService == null)
            {
                return;
            }

            _aiThinking = true;
            _aiThinkingTime = 0f;

            _textLines.Clear();
            _textLines.Add(".");
            _fullDialogText = ".";
            _typewriterCharIndex = _fullDialogText.Length;
            _typewriterComplete = true;
            _options.Clear();

            var result = await _chatService.SendDialogTurnAsync(playerOption, string.Empty);

            // If the dialog closed or left AI mode during the await, the result is discarded;
            // Close has already cleared _aiThinking in that case.
            if (!_aiDialogMode || !_isVisible)
            {
                return;
            }

            _aiThinking = false;

            // A null result shows a short line and offers only retry and leave.
            if (result == null)
            {
                _textLines.Clear();
                _textLines.Add("(...silence — try again or leave.)");
                _fullDialogText = string.Join("\n", _textLines);
                _typewriterCharIndex = _fullDialogText.Length;
                _typewriterComplete = true;
                _options.Clear();
                _options.Add(new DialogOption { OptionID = 0, Text = "Try again" });
                _options.Add(new DialogOption { OptionID = 0, Text = "Leave" });
                return;
            }

            string dialog = result.Value.Item1;
            var options = result.Value.Item2;

            // Example: companion "Mira" replying "Hi" shows "[Mira]: Hi", typed out from the first
            // character. The AI options follow, and "Leave" is always added last.
            string fullText = "[" + _aiCompanionName + "]: " + dialog;
            _textLines.Clear();
            _textLines.Add(fullText);

            _fullDialogText = fullText;
            _typewriterCharIndex = 0;
            _typewriterTime = 0f;
            _typewriterComplete = false;

            _options.Clear();
            foreach (var optText in options)
            {
                _options.Add(new DialogOption { OptionID = 0, Text = optText });
            }
            _options.Add(new DialogOption { OptionID = 0, Text = "Leave" });

            // Only the dialog text, without the name prefix, is spoken.
            if (_aiCompanionMesh > 0)
            {
                bool eligible = _serverTTSService?.IsInitialized == true
                                && RenraDex.Game.Audio.TTS.ServerTTSService.IsSupported((int)_aiCompanionMesh);
                if (eligible)
                {
                    _ = GenerateAndPlayServerTTS(dialog, (int)_aiCompanionMesh);
                }
            }
        }

        /// <summary>
        /// Opens the companion chat UI with the specified companion.
        /// </summary>
        /// <param name="companionMesh">The companion's mesh ID for portrait</param>
        /// <param name="companionName">The companion's display name</param>
        /// <param name="playerName">The player's name</param>
        /// <param name="gameContextProvider">Optional function to get game context string</param>
        public void OpenCompanionChat(uint companionMesh, string companionName, string playerName, Func<string>? gameContextProvider = null)
        {
            // Free-text chat: the input field stays open with a 200-character cap and starts
            // empty, and Enter in Update posts each message through HandleChatResponseAsync.
            // Reopening while already chatting is ignored.
            if (_companionChatMode && _isVisible)
            {
                // Already chatting
                return;
            }

            Close();

            _companionChatMode = true;
            SetAvatar(companionMesh);
            _npcName = companionName;
            _showingInput = true;
            _inputText = string.Empty;
            _inputMaxLength = 200;

            _chatService ??= new RenraDex.Game.AI.CompanionChatService();
            _chatService.GameContextProvider = gameContextProvider;
            _chatService.OpenConversation(playerName, companionName);

            _textLines.Clear();
            _fullDialogText = string.Empty;
            _typewriterComplete = true;
            _typewriterCharIndex = 0;
            _textScrollOffset = 0;

            _isVisible = true;
        }

        /// <summary>
        /// Sends text to server TTS for the given mesh. Callers check that the service is
        /// initialized before calling. Errors are logged rather than rethrown, because callers
        /// discard the task.
        /// </summary>
        private async Task GenerateAndPlayServerTTS(string text, int npcMesh)
        {
            // The session is read before the request. The isRelevant callback compares it again
            // whenever the TTS service asks, so speech for a dialog that has since closed or been
            // replaced can be dropped.
            long session = System.Threading.Volatile.Read(ref _dialogSessionId);
            try
            {
                await _serverTTSService!.SpeakAsync(text, npcMesh, isRelevant: () => _isVisible && System.Threading.Volatile.Read(ref _dialogSessionId) == session);
            }
            catch (Exception ex)
            {
                LogFile.Write($"[ServerTTS] Playback error: {ex.Message}");
            }
        }

        /// <summary>
        /// Ends every mode and clears all per-dialog state. Two orders matter: the session counter
        /// is bumped before audio is stopped, so pending async results see the change, and
        /// StopActor runs while _activeMeshId still holds the mesh, before it is cleared below.
        /// </summary>
        public void Close()
        {
            _companionAdviceContinue = null;

            // Close companion chat mode if active
            if (_companionChatMode)
            {
                _chatService?.CloseConversation();
                _companionChatMode = false;
                _waitingForResponse = false;
                _responseTypewriterActive = false;
            }

            if (_aiDialogMode)
            {
                _chatService?.CloseConversation();
                _aiDialogMode = false;
                _aiThinking = false;
                _aiCompanionMesh = 0;
                _aiCompanionName = string.Empty;
                _aiPlayerName = string.Empty;
            }

            // Any TTS, chat reply or voice callback captured under the old value is now stale.
            Interlocked.Increment(ref _dialogSessionId);
            _ttsVoiceInstance?.Stop();
            _ttsVoiceInstance = null;

            if (_activeMeshId > 0 && _serverTTSService != null)
            {
                _serverTTSService.StopActor((int)_activeMeshId);
            }

            // Set flag to keep dialog visible for one more frame (prevents click-through)
            _justClosedThisFrame = true;
            _isVisible = false;
            _textLines.Clear();
            _options.Clear();
            _showingInput = false;
            _inputText = string.Empty;
            _avatarMesh = 0;
            _npcName = string.Empty;
            _hoveredOption = -1;
            _activeMeshId = 0;
            _activePortrait = null;
            _dialogueSoundInstance?.Stop();
            StopPreparedVoice();
            _typewriterTime = 0;
            _typewriterCharIndex = 0;
            _typewriterComplete = false;
            _textScrollOffset = 0;
            _fullDialogText = string.Empty;
            _optionAnimationTime = 0;
            _visibleOptionsCount = 0;
            _effectTime = 0;
        }

        /// <summary>
        /// Call this at the end of the frame to clear the "just closed" flag.
        /// This allows the next frame to process clicks normally.
        /// </summary>
        public void ClearJustClosedFlag()
        {
            _justClosedThisFrame = false;
        }

        /// <summary>
        /// Resets dialog state for a new page/dialog from server.
        /// Use this when a new NpcDialog/NpcPageLink packet arrives to ensure fresh state.
        /// </summary>
        public void ResetForNewDialogPage()
        {
            // Unlike Close, this keeps visibility, the companion and AI modes, the just-closed
            // flag, the scroll offset and the fade, so a page change neither flashes the panel nor
            // swallows clicks. Speech and voice for the old page are still cancelled through the
            // session bump, StopActor and StopPreparedVoice.
            _companionAdviceContinue = null;

            Interlocked.Increment(ref _dialogSessionId);

            if (_activeMeshId > 0)
            {
                _serverTTSService?.StopActor((int)_activeMeshId);
            }

            _textLines.Clear();
            _options.Clear();
            _showingInput = false;
            _inputText = string.Empty;
            _avatarMesh = 0;
            _npcName = string.Empty;
            _hoveredOption = -1;
            _activeMeshId = 0;
            _activePortrait = null;
            _dialogueSoundInstance?.Stop();
            StopPreparedVoice();
            _typewriterTime = 0;
            _typewriterCharIndex = 0;
            _typewriterComplete = false;
            _fullDialogText = string.Empty;
            _optionAnimationTime = 0;
            _visibleOptionsCount = 0;
            // Keep visibility state — the packet handler will set IsVisible after reset
        }

        /// <summary>
        /// Plays the click sound, then either runs the advice continuation or sends MsgNpcReply;
        /// the dialog closes in both cases.
        /// </summary>
        private void SendReply(byte optionId)
        {
            _selectionSound?.Play();

            // A companion advice card is client-side; its "Later"/"Next advice" must not be
            // sent to the server as an NPC reply.
            if (_companionAdviceContinue != null)
            {
                // The continuation is copied first because Close clears the field. It runs after
                // Close so it can open the next card, which itself starts with Close.
                Action advance = _companionAdviceContinue;
                Close();
                if (optionId == 1) advance(); // "Next advice"; 255 ("Later") just closes
                return;
            }

            // In input mode the packet carries StringInput with the typed text; otherwise it
            // carries NormalDialog with empty input. TaskID is always the value stored by the last
            // ShowInput, which Close does not reset.
            byte interactType = _showingInput
                ? (byte)MsgNpcReply.InteractionType.StringInput
                : (byte)MsgNpcReply.InteractionType.NormalDialog;

            string input = _showingInput ? _inputText : string.Empty;

            var reply = new RenraDex.Core.Network.Packets.MsgNpcReply
            {
                NpcUID = _npcUID,
                OptionID = optionId,
                InteractType = interactType,
                TaskID = _inputTaskID,
                Input = input
            };

            _networkManager.SendRaw(reply.ToBytes());
            Close();
        }

        /// <summary>
        /// Runs every frame even while hidden, so finished portrait decodes are uploaded in the
        /// background. When the dialog is visible it advances the timers, the AI dots, the
        /// typewriter and the option reveal, handles Escape, Enter, chat sending, typewriter
        /// skipping and wheel scrolling, and finally stores this frame's input snapshots for edge
        /// detection.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            if (_voiceInstance != null)
            {
                _voiceInstance.Volume = SoundManager.Instance.VoiceOverVolume;
            }
            // Integrate any asynchronously decoded portraits (textures uploaded on main thread)
            if (_pendingLoads.Count > 0 && _graphicsDevice != null)
            {
                // Walked backwards so that RemoveAt does not shift entries not yet visited.
                for (int i = _pendingLoads.Count - 1; i >= 0; i--)
                {
                    var load = _pendingLoads[i];
                    var prepared = load.Data;
                    uint lmeshId = load.MeshId;

                    var placeholder = _portraitCache.GetValueOrDefault(lmeshId);
                    // Success path: the texture is created on the main thread, the placeholder is
                    // filled in place so the cache entry and anything holding it see the image,
                    // and it is published if its mesh is the one currently shown.
                    if (placeholder != null && prepared.IsReady && placeholder.Texture == null && prepared.Pixels != null)
                    {
                        var tex = new Texture2D(_graphicsDevice, prepared.Width, prepared.Height);
                        tex.SetData(prepared.Pixels);
                        placeholder.Texture = tex;
                        placeholder.HasPortrait = prepared.HasPortrait;

                        if (_activeMeshId == lmeshId)
                        {
                            _activePortrait = placeholder;
                        }

                        _pendingLoads.RemoveAt(i);
                    }
                    else if (prepared.IsReady)
                    {
                        // Ready without pixels means the file was missing or the decode failed.
                        // The entry keeps HasPortrait false, so the silhouette stays until
                        // SetAvatar runs again, which then chooses the 3D model.
                        if (placeholder != null) placeholder.HasPortrait = prepared.HasPortrait;
                        _pendingLoads.RemoveAt(i);
                    }
                }
            }

            if (!_isVisible) return;

            float elapsedSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _animationTime += elapsedSeconds;
            _effectTime += elapsedSeconds;
            // Example: at 60 fps the fade gains about 0.067 per frame, reaching 1 after about 15
            // frames.
            _fadeAlpha = Math.Min(1f, _fadeAlpha + elapsedSeconds * 4);

            var mouseState = Mouse.GetState();
            var keyState = Keyboard.GetState();

            // AI thinking animation (1-3 dots)
            if (_aiThinking)
            {
                _aiThinkingTime += elapsedSeconds;
                // The dot count cycles 1, 2, 3 every 0.4 s: at 0.9 s, (int)(0.9 / 0.4) = 2 and 2 %
                // 3 + 1 gives 3 dots.
                int dots = (int)(_aiThinkingTime / 0.4f) % 3 + 1;
                string dotsStr = new string('.', dots);
                if (_textLines.Count == 0)
                {
                    _textLines.Add(dotsStr);
                }
                else
                {
                    _textLines[0] = dotsStr;
                }
                _fullDialogText = dotsStr;
                _typewriterCharIndex = dotsStr.Length;
                _typewriterComplete = true;
            }
            // Update typewriter effect
            if (!_typewriterComplete && _fullDialogText.Length > 0)
            {
                _typewriterTime += elapsedSeconds;
                // Example: after 0.5 s, 15 characters are shown. Because HandleChatResponseAsync
                // presets _typewriterTime, this same formula also resumes partway through the
                // text.
                int charsToShow = (int)(_typewriterTime * TypewriterSpeed);
                _typewriterCharIndex = Math.Min(charsToShow, _fullDialogText.Length);
                if (_typewriterCharIndex >= _fullDialogText.Length)
                {
                    _typewriterComplete = true;
                }
            }

            // Update options animation (bottom to top)
            if (_typewriterComplete || _animationTime > 0.5f)
            {
                _optionAnimationTime += elapsedSeconds;
                // Calculate how many options should be visible
                int optionsToShow = (int)(_optionAnimationTime / OptionAppearDelay) + 1;
                // Options start once the text is finished or 0.5 s after Show, adding one every
                // 0.15 s: at 0.32 s, (int)(0.32 / 0.15) + 1 = 3, capped by the option count.
                _visibleOptionsCount = Math.Min(optionsToShow, _options.Count);
            }

            // Close dialog with Escape
            if (keyState.IsKeyDown(Keys.Escape) && _previousKeyState.IsKeyUp(Keys.Escape))
            {
                // Edge-detected against the last snapshot, so holding Escape closes only once.
                Close();
            }

            // Send chat message with Enter key (companion chat mode)
            if (_companionChatMode && _showingInput && !_waitingForResponse && keyState.IsKeyDown(Keys.Enter) && _previousKeyState.IsKeyUp(Keys.Enter))
            {
                // Whitespace-only input stays in the box and is not sent.
                if (!string.IsNullOrWhiteSpace(_inputText))
                {
                    string message = _inputText.Trim();
                    _inputText = string.Empty;

                    // Show player message in dialog
                    _textLines.Add($"[You]: {message}");
                    // The player's line appears in full at once, and the scroll is pushed to the
                    // bottom, to be clamped to the real maximum when the text is drawn.
                    _fullDialogText = string.Join("\n", _textLines);
                    _typewriterComplete = true;
                    _typewriterCharIndex = _fullDialogText.Length;
                    _textScrollOffset = int.MaxValue;

                    // Start typing indicator
                    _waitingForResponse = true;
                    _typingDotsTimer = 0;

                    // Request the companion's reply
                    _ = HandleChatResponseAsync(message);
                }
            }

            // Send reply with Enter key (for regular NPC reply input)
            if (!_companionChatMode && _showingInput && keyState.IsKeyDown(Keys.Enter) && _previousKeyState.IsKeyUp(Keys.Enter))
            {
                // Regular input mode: Enter sends the typed text, using the stored task id as the
                // option id.
                SendReply(_inputTaskID);
            }

            // Update typing indicator animation
            if (_companionChatMode && _waitingForResponse)
            {
                _typingDotsTimer += (float)gameTime.ElapsedGameTime.TotalSeconds;
                int dots = (int)(_typingDotsTimer * 2) % 4; // 0, 1, 2, or 3 dots
                _typingIndicator = dots == 0 ? "..." : new string('.', dots);
            }

            // Animate response typewriter effect
            if (_companionChatMode && _responseTypewriterActive)
            {
                _responseTypewriterProgress += (float)gameTime.ElapsedGameTime.TotalSeconds * TypewriterSpeed;
                if ((int)_responseTypewriterProgress >= _pendingResponse.Length)
                {
                    // Animation complete - add final text
                    _textLines.Add(_pendingResponse);
                    _responseTypewriterActive = false;
                    _pendingResponse = "";
                }
            }

            // Click to skip typewriter
            if (!_typewriterComplete && mouseState.LeftButton == ButtonState.Pressed &&
                _previousMouseState.LeftButton == ButtonState.Released)
            {
                // Any fresh left press while the text is still revealing completes it, wherever it
                // lands on screen. Option clicks are handled separately by HandleMouseClick.
                _typewriterComplete = true;
                _typewriterCharIndex = _fullDialogText.Length;
                _dialogueSoundInstance?.Stop(); // Stop voice when skipping
            }

            // Handle text scrolling with mouse wheel
            int scrollDelta = mouseState.ScrollWheelValue - _previousScrollWheel;
            _previousScrollWheel = mouseState.ScrollWheelValue;
            // The wheel scrolls only while the pointer is over the dialog, 28 px per notch, with
            // wheel-up moving toward the top.
            if (scrollDelta != 0 && _graphicsDevice != null && IsMouseOver(mouseState.X, mouseState.Y, _graphicsDevice))
            {
                _textScrollOffset -= Math.Sign(scrollDelta) * 28; // Scroll by 28px
                _textScrollOffset = Math.Max(0, _textScrollOffset);
                // Clamp based on content height
                var layout = CalculateLayout(_graphicsDevice.Viewport);
                var font = GetDialogFont();
                if (font != null)
                {
                    // The clamp measures the full text rather than only the revealed part, with
                    // the same 22 px body font that Draw uses, so the limit matches what is drawn
                    // once the reveal is done. Without a font system the clamp is skipped and only
                    // the draw-time clamp applies.
                    var lines = WrapText(font, _fullDialogText, layout.TextRect.Width);
                    int totalHeight = lines.Count * 28;
                    int maxScroll = Math.Max(0, totalHeight - layout.TextRect.Height);
                    _textScrollOffset = Math.Min(_textScrollOffset, maxScroll);
                }
            }

            // Stored last so that every check above compares against the previous frame.
            _previousMouseState = mouseState;
            _previousKeyState = keyState;
        }

        /// <summary>
        /// Posts the player's message and appends the companion's reply, or a fallback line when
        /// the reply is null or the request throws. TTS for the reply starts before the staleness
        /// check below.
        /// </summary>
        private async Task HandleChatResponseAsync(string userMessage)
        {
            LogFile.Write($"[LLM] Sending message: {userMessage}");
            // Captured before awaiting and compared afterwards, so the reply is dropped if the
            // dialog was closed or replaced in between.
            long session = System.Threading.Volatile.Read(ref _dialogSessionId);

            // Fallback line if the request throws; it is replaced on success or on a null reply.
            string displayMsg = $"[{_npcName}]: Something went wrong. Try again?";
            try
            {
                // Send message and get response (no hints)
                string response = await _chatService!.SendMessageAsync(userMessage);

                LogFile.Write($"[LLM] Response received: {(response != null ? response.Substring(0, Math.Min(50, response.Length)) : "NULL")}");

                if (response != null)
                {
                    // Plain dialog with NPC speaking prefix
                    displayMsg = $"[{_npcName}]: {response}";

                    // Play voice if available
                    if (_activeMeshId > 0 && _serverTTSService?.IsInitialized == true && RenraDex.Game.Audio.TTS.ServerTTSService.IsSupported((int)_activeMeshId))
                        _ = GenerateAndPlayServerTTS(response, (int)_activeMeshId);
                }
                else
                {
                    displayMsg = $"[{_npcName}]: I lost my train of thought. Try again?";
                }
            }
            catch (Exception ex)
            {
                LogFile.Write($"[LLM] HandleChatResponseAsync error: {ex}");
            }

            // The reply is dropped if the chat was closed or another dialog opened meanwhile.
            if (!_companionChatMode || !_isVisible || System.Threading.Volatile.Read(ref _dialogSessionId) != session)
            {
                return;
            }

            // Display response with typewriter effect (no icon)
            _textLines.Add(displayMsg);
            _fullDialogText = string.Join("\n", _textLines);
            // Only the new message types out. With 40 characters of earlier text and a
            // 20-character reply, the joined text is 61 long; the index starts at 41 and
            // _typewriterTime at 41 / 30 ≈ 1.37 s, so Update continues from there.
            _typewriterCharIndex = _fullDialogText.Length - displayMsg.Length;
            _typewriterTime = (float)_typewriterCharIndex / TypewriterSpeed;
            _typewriterComplete = false;
            // Clamped by DrawDialogTextTypewriter to the bottom of the wrapped text.
            _textScrollOffset = int.MaxValue; // Auto-scroll to bottom on new message
            // Lets Enter send the next message.
            _waitingForResponse = false;
        }

        /// <summary>
        /// Handles mouse clicks for the dialog. Returns true if the dialog consumed the click.
        /// </summary>
        public bool HandleMouseClick(MouseState mouseState, GraphicsDevice graphicsDevice, MouseState? previousMouseState = null)
        {
            // Returns true only when a click closed the dialog or picked an option; hovering
            // without a press returns false. A caller can pass the frame-start mouse snapshot,
            // because if Update already ran this frame, _previousMouseState holds this frame's
            // state and a press would not register.
            if (!_isVisible) return false;

            // Use supplied previous state for frame-start snapshot, or fall back to stored state
            var prev = previousMouseState ?? _previousMouseState;
            // A click is the press edge only, so holding the button down does not repeat a choice.
            bool clicked = mouseState.LeftButton == ButtonState.Pressed
                        && prev.LeftButton == ButtonState.Released;

            var viewport = graphicsDevice.Viewport;
            var layout = CalculateLayout(viewport);

            // Check close button first
            if (layout.CloseButtonRect.Contains(mouseState.Position))
            {
                // The close button is checked before the options, so it wins where they overlap.
                if (clicked)
                {
                    Close();
                    return true;
                }
            }

            // Check option buttons — only the currently visible options are clickable
            int visibleCount = Math.Min(_visibleOptionsCount, _options.Count);
            // Only options already revealed can be picked.
            if (visibleCount > 0)
            {
                int optionWidth = _optionBackgroundTexture != null ? _optionBackgroundTexture.Width : Math.Min(layout.OptionsRect.Width, 380);
                int optionHeight = _optionBackgroundTexture != null ? _optionBackgroundTexture.Height : OptionHeight;

                // Rectangles are rebuilt the way DrawOptionsAnimated stacks them: from
                // OptionsRect.Bottom upward, one bar height each and an 8 px gap between. Example:
                // with bottom 680 and 48 px bars, option 0 spans 632–680 and option 1 spans
                // 576–624. Like the hover test in drawing, this ignores the slide-in offset.
                int drawY = layout.OptionsRect.Bottom;
                for (int i = 0; i < visibleCount; i++)
                {
                    int rw = (i < _optionRenderWidths.Count && _optionRenderWidths[i] > 0) ? _optionRenderWidths[i] : optionWidth;
                    drawY -= optionHeight;
                    var rect = new Rectangle(layout.OptionsRect.X, drawY, rw, optionHeight);
                    if (rect.Contains(mouseState.Position))
                    {
                        if (clicked)
                        {
                            try
                            {
                                if (_aiDialogMode)
                                    HandleAiOptionClick(i);
                                else
                                    SendReply(_options[i].OptionID);
                            }
                            catch (Exception ex)
                            {
                                DebugConsole.Instance.LogError($"[Dialog.SendReply] Exception: {ex}");
                                // Logged to the debug console and rethrown, so the exception still
                                // reaches the caller.
                                throw;
                            }
                            return true;
                        }
                    }
                    drawY -= OptionSpacing;
                }
            }

            return false;
        }

        /// <summary>
        /// Handles text input for input mode
        /// </summary>
        public void OnTextInput(char character)
        {
            // Ignored unless the dialog is open with input. Backspace deletes the last character,
            // other control characters are dropped, and printable characters are accepted up to
            // _inputMaxLength.
            if (!_isVisible || !_showingInput) return;

            if (character == '\b') // Backspace
            {
                if (_inputText.Length > 0)
                    _inputText = _inputText.Substring(0, _inputText.Length - 1);
            }
            else if (!char.IsControl(character))
            {
                if (_inputText.Length < _inputMaxLength)
                    _inputText += character;
            }
        }

        // ==================== Drawing ====================

        private struct DialogLayout
        {
            /// <summary>
            /// Screen-space rectangles for one frame, all derived in CalculateLayout.
            /// </summary>
            public Rectangle ContainerRect;
            public Rectangle LeftPanelRect;  // Dialog box for text (left portion)
            public Rectangle AvatarRect;      // Dialog box for portrait (right portion)
            public Rectangle NameRect;
            public Rectangle TextRect;
            public Rectangle OptionsRect;
            public Rectangle TraitsRect;
            public Rectangle InputRect;
            public Rectangle CloseButtonRect;
        }

        /// <summary>
        /// Recomputed from the viewport and current state each time it is needed: input mode,
        /// option count, active portrait, left cap texture and drag offset. Drawing and hit tests
        /// therefore agree within a frame. Example for 1920×1080 with no drag: width min(1766,
        /// 1000) = 1000, height 345 clamped to 300, X 460, Y 1080 − 80 − 10 − 300 = 690; the avatar
        /// area is 280 wide at X 1180, leaving a 720 px text panel.
        /// </summary>
        private DialogLayout CalculateLayout(Viewport viewport)
        {
            // Bottom container - positioned just above HUD action bar
            int containerWidth = Math.Min((int)(viewport.Width * 0.92f), 1000);
            int containerHeight = (int)(viewport.Height * 0.32f);
            containerHeight = Math.Max(containerHeight, 220);
            containerHeight = Math.Min(containerHeight, 300);

            int containerX = (viewport.Width - containerWidth) / 2 + _uiOffset.X;
            int containerY = viewport.Height - HudHeight - DialogMargin - containerHeight + _uiOffset.Y;

            var containerRect = new Rectangle(containerX, containerY, containerWidth, containerHeight);

            // The right portion is reserved for the portrait area
            int avatarWidth = Math.Min(AvatarWidth, (int)(containerWidth * 0.38f));
            int leftPanelWidth = containerWidth - avatarWidth;

            // Left panel is the text dialog box (left portion of container)
            var leftPanelRect = new Rectangle(containerX, containerY, leftPanelWidth, containerHeight);

            // Avatar area is the remaining portion on the right
            var avatarRect = new Rectangle(containerX + leftPanelWidth, containerY, avatarWidth, containerHeight);

            // Content areas inside left panel - better padding for visual balance
            int nameHeight = 50;
            int optionsHeight = 46;
            int inputHeight = _showingInput ? 40 : 0;
            // Reserves 56 px per option for OptionsRect, which sits above the container: 3 options
            // span 168 px ending 10 px above it, putting the top at 512 when the container is at
            // 690.
            int totalOptionsHeight = _options.Count * 56;
            // With a 300 px container and no input this gives 300 − 50 − 46 − 0 − 18 − 50 = 136 px
            // of text; with input, 96 px.
            int textHeight = containerHeight - nameHeight - optionsHeight - inputHeight - DialogPadding - 50; // Extra margin below text

            // Content area - account for irregular texture shape by using generous padding
            int panelLeftPadding = _dialogLeftTexture != null ? (_dialogLeftTexture.Width + DialogMargin) : DialogPadding;

            // Clamp the content width so the dialog text panel never extends past the portrait image.
            int contentAvatarLeftmostX = avatarRect.X;
            // The 2D portrait is drawn twice the container height and centred on the avatar area,
            // the same formula DrawAvatarArea uses, so a portrait wider than the area pulls the
            // text column's right edge left. Example: aspect 0.5 gives a 300×600 image at X 1180 +
            // (280 − 300) / 2 = 1170.
            if (_activePortrait != null && _activePortrait.HasPortrait)
            {
                var tex = _activePortrait.Texture;
                if (tex != null && !tex.IsDisposed)
                {
                    float aspectCalc = (float)tex.Width / tex.Height;
                    int h1 = containerHeight * 2; // Exact target vertical PNG height (2.0x area)
                    int w1 = (int)(h1 * aspectCalc);
                    int final_x1 = avatarRect.X + (avatarRect.Width - w1) / 2;
                    contentAvatarLeftmostX = Math.Min(contentAvatarLeftmostX, final_x1);
                }
            }

            int contentX = leftPanelRect.X + 45;
            // Example: 1170 − 505 − 18 = 647 px of text width.
            int contentWidth = contentAvatarLeftmostX - contentX - DialogPadding; // keep background bounded by the NPC image

            var nameRect = new Rectangle(leftPanelRect.X + panelLeftPadding, leftPanelRect.Y + DialogPadding, contentWidth, nameHeight);
            var textRect = new Rectangle(contentX, nameRect.Bottom + 5, contentWidth, textHeight);

            // Traits area - positioned at bottom of left panel
            var traitsRect = new Rectangle(leftPanelRect.X + DialogPadding, leftPanelRect.Bottom - optionsHeight - 9, leftPanelWidth - TraitIconSize, optionsHeight);

            // Input field in left panel (above traits)
            var inputRect = new Rectangle(leftPanelRect.X + DialogPadding, traitsRect.Y - inputHeight - 5, leftPanelWidth - TraitIconSize, inputHeight > 0 ? 35 : 0);

            // Options area (above the container)
            var optionsRect = new Rectangle(leftPanelRect.X + DialogPadding, containerY - totalOptionsHeight - DialogMargin, leftPanelWidth - TraitIconSize, totalOptionsHeight);

            // Close button hit area beside the container's top-left corner
            int closeSize = 32;
            // The close hit box is a 32 px square to the left of the container, 8 px below its
            // top: X 420, Y 698 in the example above.
            var closeRect = new Rectangle(
                containerX - closeSize - 8,
                containerY + 8,
                closeSize, closeSize);

            return new DialogLayout
            {
                ContainerRect = containerRect,
                LeftPanelRect = leftPanelRect,
                AvatarRect = avatarRect,
                NameRect = nameRect,
                TextRect = textRect,
                OptionsRect = optionsRect,
                TraitsRect = traitsRect,
                InputRect = inputRect,
                CloseButtonRect = closeRect
            };
        }

        /// <summary>Returns the font for dialog text (body copy).</summary>
        private FontStashSharp.SpriteFontBase? GetDialogFont()
        {
            // Used by Update's scroll clamp; it returns null when no font system was loaded, and
            // the clamp is then skipped.
            if (_fontSystem != null)
            {
                try { return _fontSystem.GetFont(22); }
                catch { /* Font error - return null */ }
            }
            return null;
        }

        /// <summary>
        /// Gets a font safely with fallback
        /// </summary>
        private FontStashSharp.SpriteFontBase? GetSafeFont(FontStashSharp.FontSystem? fontSystem, float size, FontStashSharp.SpriteFontBase? fallback)
        {
            // Returns the fallback when there is no font system, when the system returns null, or
            // when it throws.
            if (fontSystem == null) return fallback;
            try
            {
                var font = fontSystem.GetFont(size);
                return font ?? fallback;
            }
            catch (Exception ex)
            {
                LogFile.Error($"[DialogSystem] Failed to get font (size {size}): {ex.Message}");
                return fallback;
            }
        }

        /// <summary>
        /// Expects spriteBatch to be inside Begin. The batch is ended and begun again inside (for
        /// the 3D portrait and for clipped text) and is left begun with deferred alpha blending for
        /// the caller to End. Layers are drawn back to front: background, avatar backdrop, avatar,
        /// name, text, options, input.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase font, GraphicsDevice graphicsDevice)
        {
            if (!_isVisible) return;

            // A 1×1 white texture that every primitive tints; it is recreated if it has been
            // disposed.
            if (_pixelTexture == null || _pixelTexture.IsDisposed)
            {
                _pixelTexture = new Texture2D(graphicsDevice, 1, 1);
                _pixelTexture.SetData(new[] { Microsoft.Xna.Framework.Color.White });
            }

            // Get fonts with safety
            var dialogFont = GetSafeFont(_fontSystem, 22, font);
            var titleFont = GetSafeFont(_titleFontSystem, 28, font);
            var optionFont = GetSafeFont(_titleFontSystem, 20, font);

            var mouseState = Mouse.GetState();
            var viewport = graphicsDevice.Viewport;
            var layout = CalculateLayout(viewport);

            // Alpha for fade-in
            byte alpha = (byte)(255 * _fadeAlpha);

            // Draw background textures or gradient
            if (_dialogLeftTexture != null && _dialogCenterTexture != null && _dialogRightTexture != null)
            {
                // Tint by the fade-in alpha
                Microsoft.Xna.Framework.Color bgTint = Microsoft.Xna.Framework.Color.White * _fadeAlpha;

                // Three-slice background: the caps keep their native width and the centre
                // stretches between them. A 1000 px container with 120 px caps gets a 760 px
                // centre at X + 120.
                int textureHeight = layout.ContainerRect.Height;
                int textureY = layout.ContainerRect.Y;

                // Left cap: draw at native pixel size, no stretching
                int leftWidth = _dialogLeftTexture.Width;
                int leftX = layout.ContainerRect.X;
                spriteBatch.Draw(_dialogLeftTexture, new Rectangle(leftX, textureY, leftWidth, textureHeight), bgTint);

                // Right cap: draw at native pixel size, no stretching
                int rightWidth = _dialogRightTexture.Width;
                int rightX = layout.ContainerRect.Right - rightWidth;
                spriteBatch.Draw(_dialogRightTexture, new Rectangle(rightX, textureY, rightWidth, textureHeight), bgTint);

                // Center: fill the remaining gap between caps
                int middleWidth = rightX - (leftX + leftWidth);
                if (middleWidth > 0)
                {
                    spriteBatch.Draw(_dialogCenterTexture, new Rectangle(leftX + leftWidth, textureY, middleWidth, textureHeight), bgTint);
                }
            }
            else
            {
                // Fallback to solid color if textures failed to load
                DrawFilledRect(spriteBatch, new Rectangle(0, layout.ContainerRect.Y - 20, viewport.Width, layout.ContainerRect.Height + 40),
                    new Microsoft.Xna.Framework.Color(0, 0, 0, (int)(80 * _fadeAlpha)));
            }

            // Draw avatar container with subtle gradient
            if (!_use3DPortrait)
            {
                // The gradient backdrop is drawn only when neither the 3D model nor an uploaded
                // texture is in use, so it sits behind the silhouette.
                var pTex = _activePortrait?.Texture;
                if (pTex == null || pTex.IsDisposed)
                {
                    DrawGradientRect(spriteBatch, layout.AvatarRect,
                        new Microsoft.Xna.Framework.Color(0, 0, 0, 0),
                        new Microsoft.Xna.Framework.Color(20, 15, 10, (int)(200 * _fadeAlpha)));
                }
            }

            // Draw avatar area (portrait or humanoid silhouette fallback)
            DrawAvatarArea(spriteBatch, dialogFont, layout.AvatarRect, alpha);

            // Draw NPC name with character effects
            DrawNpcNameWithEffects(spriteBatch, titleFont, layout.NameRect, alpha);

            // Draw dialog text with typewriter effect
            DrawDialogTextTypewriter(spriteBatch, dialogFont, layout.TextRect, alpha);

            // Draw options with animation
            DrawOptionsAnimated(spriteBatch, optionFont, layout.OptionsRect, mouseState, alpha);

            // Draw input field if applicable
            if (_showingInput)
            {
                DrawInputField(spriteBatch, dialogFont, layout.InputRect, alpha);
            }
        }

        /// <summary>
        /// Three cases: the live 3D model, an uploaded 2D portrait, or the silhouette. Only the 2D
        /// and silhouette paths go on to draw the mesh label.
        /// </summary>
        private void DrawAvatarArea(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase? font, Rectangle area, byte alpha)
        {
            // Draw 3D rendered portrait if enabled
            if (_use3DPortrait && _characterModelManager != null && _graphicsDevice != null && _activeMeshId > 0)
            {
                // Match the offscreen RT aspect so the figure stays undistorted.
                float rtAspect = (float)PortraitRTWidth / PortraitRTHeight;
                // Example with a 300 px area: 2364 tall and 1576 wide, shifted 100 px right of
                // centre and bottom-aligned. With the area at X 1180 and bottom 990 on a 1920×1080
                // screen, that spans X 632–2208 and Y −1374–990.
                int portraitSize = (int)(area.Height * PortraitDisplayScale);
                int portraitWidth = (int)(portraitSize * rtAspect);
                int portraitX = area.X + (area.Width - portraitWidth) / 2 + 100;
                int portraitY = area.Bottom - portraitSize;

                var vp = _graphicsDevice.Viewport;
                // The viewport is clamped to the screen, here 632–1920 by 0–990, giving 1288×990.
                // A rectangle entirely off screen returns before the batch is ended.
                int rtClampedX = Math.Max(0, portraitX);
                int rtClampedY = Math.Max(0, portraitY);
                int rtClampedRight = Math.Min(vp.Width, portraitX + portraitWidth);
                int rtClampedBottom = Math.Min(vp.Height, portraitY + portraitSize);
                int rtClampedW = rtClampedRight - rtClampedX;
                int rtClampedH = rtClampedBottom - rtClampedY;

                if (rtClampedW <= 0 || rtClampedH <= 0) return;

                // Flush SpriteBatch before changing 3D state
                spriteBatch.End();

                // Save full rendering pipeline state
                var renderer = _characterModelManager.Renderer;
                // 3D drawing changes device state that SpriteBatch relies on, so the batch is
                // ended first and every touched state is saved and restored in finally, even if
                // DrawNpc throws.
                var prevViewport = _graphicsDevice.Viewport;
                var prevBlendState = _graphicsDevice.BlendState;
                var prevDepthState = _graphicsDevice.DepthStencilState;
                var prevSamplerState = _graphicsDevice.SamplerStates[0];
                var prevView = renderer.View;
                var prevProjection = renderer.Projection;
                var prevScissor = _graphicsDevice.ScissorRectangle;
                var prevRasterizerState = _graphicsDevice.RasterizerState;

                try
                {
                    _graphicsDevice.Viewport = new Viewport(rtClampedX, rtClampedY, rtClampedW, rtClampedH);

                    float orthoW = PortraitOrthoW;
                    // The orthographic height follows the clamped rectangle's aspect so pixels
                    // stay square: 478.8 × 990 / 1288 ≈ 368 units.
                    float orthoH = orthoW * rtClampedH / rtClampedW;

                    Vector3 lookAt = new Vector3(0f, PortraitCamY, 0f);
                    Vector3 camera = lookAt + new Vector3(0, 0, 300f); // 300 units in front along Z

                    renderer.SetOrthographicCamera(camera, lookAt, orthoW, orthoH, 0.1f, 2000f);
                    renderer.EnablePortraitLighting();

                    _graphicsDevice.SamplerStates[0] = SamplerState.AnisotropicClamp;

                    renderer.Begin();
                    _characterModelManager.DrawNpc(
                        (int)_activeMeshId,
                        Microsoft.Xna.Framework.Vector3.Zero,
                        _portraitRotation,
                        PortraitModelScale,
                        animate: true,
                        portraitMode: true,
                        opacity: 1f);
                }
                finally
                {
                    renderer.DisablePortraitLighting();
                    // Restore full 3D pipeline state
                    _graphicsDevice.Viewport = prevViewport;
                    _graphicsDevice.BlendState = prevBlendState;
                    _graphicsDevice.DepthStencilState = prevDepthState;
                    _graphicsDevice.RasterizerState = prevRasterizerState;
                    _graphicsDevice.SamplerStates[0] = prevSamplerState;
                    _graphicsDevice.ScissorRectangle = prevScissor;
                    renderer.SetViewProjection(prevView, prevProjection);
                }

                // Reopen SpriteBatch for text drawing
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                    samplerState: SamplerState.LinearClamp);
                // The batch is reopened with linear clamp sampling rather than the caller's
                // original settings, and the mesh label is not drawn on this path.
                return;
            }

            // Try 2D portrait
            var portraitTexture = _activePortrait?.HasPortrait == true ? _activePortrait.Texture : null;

            if (portraitTexture != null && !portraitTexture.IsDisposed)
            {
                // Portrait is drawn at twice the area height, bottom-aligned and centered.
                int targetHeight = area.Height * 2;
                // Twice the area height and bottom-aligned, so the portrait rises above the panel;
                // this must stay in step with the text clamp in CalculateLayout.
                float aspect2d = (float)portraitTexture.Width / portraitTexture.Height;
                int targetWidth = (int)(targetHeight * aspect2d);

                int portraitX_2d = area.X + (area.Width - targetWidth) / 2;
                int portraitY_2d = area.Bottom - targetHeight;

                var portraitRect = new Rectangle(portraitX_2d, portraitY_2d, targetWidth, targetHeight);
                spriteBatch.Draw(portraitTexture, portraitRect, Microsoft.Xna.Framework.Color.White * _fadeAlpha);
            }
            else
            {
                // Fallback: humanoid silhouette
                int silhouetteWidth = (int)(area.Width * 0.7f);
                // 70% by 90% of the area, centred, and bobbing ±3 px with a period of about 3.14
                // s.
                int silhouetteHeight = (int)(area.Height * 0.9f);
                int silhouetteX = area.X + (area.Width - silhouetteWidth) / 2;
                int silhouetteY = area.Y + (area.Height - silhouetteHeight) / 2;

                // Add subtle floating animation
                float floatOffset = (float)Math.Sin(_animationTime * 2) * 3;
                silhouetteY += (int)floatOffset;

                var silhouetteRect = new Rectangle(silhouetteX, silhouetteY, silhouetteWidth, silhouetteHeight);
                DrawHumanoidSilhouette(spriteBatch, silhouetteRect,
                    new Microsoft.Xna.Framework.Color(60, 50, 45, (int)alpha));
            }

            // Mesh ID bottom label
            if (_avatarMesh > 0)
            {
                // The label shows _avatarMesh, the requested mesh, even when no portrait was
                // found.
                string meshText = $"Mesh: {_avatarMesh}";
                font.DrawText(spriteBatch, meshText,
                    new Microsoft.Xna.Framework.Vector2(area.X + 10, area.Bottom - 25),
                    new Microsoft.Xna.Framework.Color(100, 100, 100, (int)alpha));
            }
        }

        /// <summary>
        /// Must run before portraits can load, because it sets the device and content path that
        /// SetAvatar and PreloadPortrait check. It loads the background caps, both sounds and the
        /// option texture, each optional, then starts any queued preloads.
        /// </summary>
        public void Initialize(GraphicsDevice graphicsDevice, string contentPath)
        {
            _graphicsDevice = graphicsDevice;
            _contentPath = contentPath;

            // Load dialog background textures with premultiplied alpha (standard for
            // MonoGame SpriteBatch/BlendState.AlphaBlend rendering).
            _dialogLeftTexture = LoadTexturePremultiplied(graphicsDevice, "Interface/DialogLeft.png", contentPath);
            _dialogCenterTexture = LoadTexturePremultiplied(graphicsDevice, "Interface/DialogCenter.png", contentPath);
            _dialogRightTexture = LoadTexturePremultiplied(graphicsDevice, "Interface/DialogRight.png", contentPath);

            if (_dialogLeftTexture != null)
            {
                LogFile.Write($"[DialogSystem] Loaded dialog background textures (L={_dialogLeftTexture.Width}x{_dialogLeftTexture.Height} C={_dialogCenterTexture?.Width}x{_dialogCenterTexture?.Height} R={_dialogRightTexture?.Width}x{_dialogRightTexture?.Height})");
            }

            // Load dialogue background sound (looped)
            try
            {
                using Stream dialogueSoundStream = ResolveContentStream("sound/dialogue.ogg", contentPath);
                if (dialogueSoundStream != null)
                {
                    _dialogueSound = LoadOggSound(dialogueSoundStream);
                    if (_dialogueSound != null)
                    {
                        // Created once as a looping instance; Close, page resets and typewriter
                        // skips stop it.
                        _dialogueSoundInstance = _dialogueSound.CreateInstance();
                        _dialogueSoundInstance.IsLooped = true;
                        LogFile.Write("[DialogSystem] Loaded dialogue sound");
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Write($"[DialogSystem] Failed to load dialogue sound: {ex.Message}");
            }

            // Load selection click sound
            try
            {
                using Stream selectionSoundStream = ResolveContentStream("sound/selection.ogg", contentPath);
                if (selectionSoundStream != null)
                {
                    _selectionSound = LoadOggSound(selectionSoundStream);
                    if (_selectionSound != null)
                    {
                        LogFile.Write("[DialogSystem] Loaded selection sound");
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Write($"[DialogSystem] Failed to load selection sound: {ex.Message}");
            }

            LoadOptionTexture(graphicsDevice, contentPath);

            // Flush any portrait preloads that were queued before graphics were ready.
            if (_preloadQueue.Count > 0)
            {
                // Starting the loads here works because StartBackgroundLoad needs the content
                // path, which exists only from this point on.
                foreach (uint qid in _preloadQueue)
                {
                    StartBackgroundLoad(qid);
                }
                LogFile.Write($"[DialogSystem] Flushed {_preloadQueue.Count} queued portrait preloads");
                _preloadQueue.Clear();
            }
        }

        private void LoadOptionTexture(GraphicsDevice graphicsDevice, string contentPath)
        {
            if (_optionTextureLoaded) return;
            _optionTextureLoaded = true;

            string fileName = "Interface/DialogOption.png";
            try
            {
                _optionBackgroundTexture = LoadTexturePremultiplied(graphicsDevice, fileName, contentPath);
                if (_optionBackgroundTexture != null)
                {
                    LogFile.Write($"[DialogSystem] Loaded option background texture: {fileName}");
                }
                else
                {
                    LogFile.Write($"[DialogSystem] Option texture not found: {fileName}");
                }
            }
            catch (Exception ex)
            {
                LogFile.Error($"[DialogSystem] Failed to load option texture: {ex.Message}");
            }
        }

        /// <summary>
        /// Search order: bytes from the game content manager wrapped in a MemoryStream, then the
        /// file under contentPath, then the same relative path under the application base
        /// directory. Returns null when none is found. Callers dispose the stream with using.
        /// </summary>
        private Stream? ResolveContentStream(string relativePath, string contentPath)
        {
            // 1) Game content manager
            if (RenraDex.Game.Content.GameContentManager.IsInitialized)
            {
                byte[]? gcmBytes = RenraDex.Game.Content.GameContentManager.ReadFile(relativePath);
                if (gcmBytes != null)
                {
                    return new MemoryStream(gcmBytes);
                }
            }

            // 2) Content path
            string full = Path.Combine(contentPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
            // For file lookups, '/' is converted to the platform separator; the content manager
            // receives the path as given.
            if (ContentFile.Exists(full))
            {
                return ContentFile.OpenRead(full);
            }

            // 3) Absolute bin-dir fallback
            full = Path.Combine(AppContext.BaseDirectory, contentPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (ContentFile.Exists(full))
            {
                return ContentFile.OpenRead(full);
            }

            return null;
        }

        /// <summary>Decodes an OGG file to a SoundEffect. NVorbis gives raw PCM; we wrap it in a WAV header.</summary>
        private static SoundEffect? LoadOggSound(Stream oggStream)
        {
            // Decodes the whole stream into memory. NVorbis yields interleaved float samples in
            // −1..1, which are converted to 16-bit little-endian PCM and wrapped in a 44-byte WAV
            // header for SoundEffect.FromStream. An empty stream yields null. The reader is
            // created with closing turned off, so the caller's using disposes the source stream.
            using var vorbis = new VorbisReader(oggStream, false);
            int sampleRate = vorbis.SampleRate;
            int channels = vorbis.Channels;

            var samples = new List<float>();
            var buffer = new float[4096];
            int read;
            while ((read = vorbis.ReadSamples(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                    samples.Add(buffer[i]);
            }

            if (samples.Count == 0) return null;

            // Convert float to 16-bit PCM
            byte[] pcm = new byte[samples.Count * 2];
            for (int i = 0; i < samples.Count; i++)
            {
                // Clamping before scaling keeps out-of-range floats from overflowing the short:
                // 1.0 becomes 32767 and −0.5 becomes −16383.
                short s = (short)(Math.Clamp(samples[i], -1f, 1f) * 32767f);
                pcm[i * 2] = (byte)(s & 0xFF);
                pcm[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }

            // Build a WAV stream and load through SoundEffect.FromStream
            using var wav = new MemoryStream();
            using (var bw = new BinaryWriter(wav, System.Text.Encoding.UTF8, true))
            {
                // Example: 44100 Hz stereo gives a byte rate of 176400 and a block align of 4.
                int byteRate = sampleRate * channels * 16 / 8;
                short blockAlign = (short)(channels * 16 / 8);
                bw.Write(new[] { 'R', 'I', 'F', 'F' });
                // The RIFF size counts everything after this field: 36 header bytes plus the PCM
                // data.
                bw.Write(36 + pcm.Length);
                bw.Write(new[] { 'W', 'A', 'V', 'E' });
                bw.Write(new[] { 'f', 'm', 't', ' ' });
                bw.Write(16);
                bw.Write((short)1); // PCM
                bw.Write((short)channels);
                bw.Write(sampleRate);
                bw.Write(byteRate);
                bw.Write(blockAlign);
                bw.Write((short)16);
                bw.Write(new[] { 'd', 'a', 't', 'a' });
                bw.Write(pcm.Length);
                bw.Write(pcm);
                bw.Flush();
            }
            // Rewound so that FromStream starts reading at the header.
            wav.Position = 0;
            return SoundEffect.FromStream(wav);
        }

        /// <summary>
        /// Plays the given dialogue voice cue. No-op if the cue id is empty.
        /// </summary>
        public void PlayVoice(string voicePath)
        {
            // An empty cue name, or a call before Initialize, does nothing.
            RequestPreparedVoice(voicePath);
        }

        /// <summary>
        /// Loads a PNG and premultiplies its RGB channels by the alpha channel.
        /// Standard <see cref="BlendState.AlphaBlend"/> assumes premultiplied alpha,
        /// so this avoids fringe artifacts from straight-alpha sampling.
        /// </summary>
        private Texture2D LoadTexturePremultiplied(GraphicsDevice graphicsDevice, string relativePath, string contentPath)
        {
            using Stream stream = ResolveContentStream(relativePath, contentPath);
            // Null when the file is not found; decode errors from Texture2D.FromStream propagate
            // to the caller.
            if (stream == null) return null;

            var tex = Texture2D.FromStream(graphicsDevice, stream);
            PremultiplyAlpha(tex);
            return tex;
        }

        /// <summary>
        /// Decodes the WebP portrait for <paramref name="mesh"/> into a
        /// <see cref="PreparedPortraitData"/> container on a background thread.
        /// Texture2D.SetData() is NOT called here — it must happen on the main thread
        /// after the container is marked <see cref="PreparedPortraitData.IsReady"/>.
        /// </summary>
        private void PreparePortraitPixels(uint mesh, string contentPath, PreparedPortraitData data)
        {
            // Runs on the thread pool and touches only data and content files, never the graphics
            // device; the upload happens later in Update.
            uint meshId = mesh;

            try
            {
                string relativePath = $"assets/npcPortraits/{meshId}.webp";
                using var stream = ResolveContentStream(relativePath, contentPath);

                if (stream != null)
                {
                    // ImageSharp decodes the WebP. Each pixel is premultiplied as in
                    // PremultiplyAlpha, and fully transparent pixels become all zero.
                    using var image = Image.Load<RgbaPixel>(stream);
                    int w = image.Width;
                    int h = image.Height;
                    var pixels = new Microsoft.Xna.Framework.Color[w * h];

                    image.ProcessPixelRows(accessor =>
                    {
                        for (int row = 0; row < accessor.Height; row++)
                        {
                            var span = accessor.GetRowSpan(row);
                            for (int x = 0; x < span.Length; x++)
                            {
                                var p = span[x];
                                if (p.A == 0)
                                {
                                    pixels[row * w + x] = new Microsoft.Xna.Framework.Color(0, 0, 0, 0);
                                }
                                else
                                {
                                    float alpha = p.A / 255f;
                                    pixels[row * w + x] = new Microsoft.Xna.Framework.Color(
                                        (byte)(p.R * alpha),
                                        (byte)(p.G * alpha),
                                        (byte)(p.B * alpha),
                                        p.A);
                                }
                            }
                        }
                    });

                    data.Pixels = pixels;
                    data.Width = w;
                    data.Height = h;
                    data.HasPortrait = true;
                    LogFile.Write($"[DialogSystem] WebP portrait ready for mesh {mesh} ({w}x{h})");
                }
            }
            catch (Exception ex)
            {
                LogFile.Write($"[DialogSystem] Failed to decode WebP for mesh {mesh}: {ex.Message}");
            }

            if (!data.HasPortrait)
            {
                LogFile.Write($"[DialogSystem] No portrait found for mesh {mesh}, will use silhouette");
            }

            // Set last whether or not the decode succeeded, which is what lets Update retire the
            // pending entry.
            data.IsReady = true;
        }

        private static void PremultiplyAlpha(Texture2D tex)
        {
            // Scales RGB by A / 255 and truncates: (200, 100, 50, 128) becomes (100, 50, 25, 128).
            // The whole texture makes a round trip through CPU memory, so this is done at load
            // time.
            Microsoft.Xna.Framework.Color[] data = new Microsoft.Xna.Framework.Color[tex.Width * tex.Height];
            tex.GetData(data);
            for (int i = 0; i < data.Length; i++)
            {
                var c = data[i];
                if (c.A == 0)
                {
                    data[i] = new Microsoft.Xna.Framework.Color(0, 0, 0, 0);
                }
                else
                {
                    float a = c.A / 255f;
                    data[i] = new Microsoft.Xna.Framework.Color(
                        (byte)(c.R * a),
                        (byte)(c.G * a),
                        (byte)(c.B * a),
                        c.A);
                }
            }
            tex.SetData(data);
        }

        private void DrawHumanoidSilhouette(SpriteBatch spriteBatch, Rectangle bounds, Microsoft.Xna.Framework.Color color)
        {
            // Draw humanoid silhouette (simplified)
            int headSize = bounds.Width / 3;
            // The figure is a head circle a third of the bounds width, a body half the width and
            // half the height placed 5 px below the head, and arms a sixth wide set 3 px out from
            // the body.
            int bodyWidth = bounds.Width / 2;
            int bodyHeight = bounds.Height / 2;

            // Head (circle approximation)
            var headRect = new Rectangle(
                bounds.X + (bounds.Width - headSize) / 2,
                bounds.Y,
                headSize, headSize);
            DrawFilledCircle(spriteBatch, headRect.X + headSize / 2, headRect.Y + headSize / 2, headSize / 2, color);

            // Body
            var bodyRect = new Rectangle(
                bounds.X + (bounds.Width - bodyWidth) / 2,
                headRect.Bottom + 5,
                bodyWidth,
                bodyHeight);
            DrawFilledRect(spriteBatch, bodyRect, color);

            // Arms (simplified as rectangles)
            int armWidth = bounds.Width / 6;
            var leftArm = new Rectangle(bodyRect.X - armWidth - 3, bodyRect.Y + 10, armWidth, bodyHeight - 20);
            var rightArm = new Rectangle(bodyRect.Right + 3, bodyRect.Y + 10, armWidth, bodyHeight - 20);
            DrawFilledRect(spriteBatch, leftArm, color);
            DrawFilledRect(spriteBatch, rightArm, color);
        }

        private void DrawNpcName(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase? font, Rectangle area, byte alpha)
        {
            string name = string.IsNullOrEmpty(_npcName) ? "NPC" : _npcName;
            byte a = alpha;

            Microsoft.Xna.Framework.Color goldColor = new Microsoft.Xna.Framework.Color(220, 180, 100, (int)a);
            Microsoft.Xna.Framework.Color shadowColor = new Microsoft.Xna.Framework.Color(40, 30, 20, (int)(alpha * 0.5f));

            // Shadow
            font.DrawText(spriteBatch, name, new Microsoft.Xna.Framework.Vector2(area.X + 2, area.Y + 2), shadowColor,
                rotation: 0, origin: default, scale: new Microsoft.Xna.Framework.Vector2(1.8f));

            // Name
            font.DrawText(spriteBatch, name, new Microsoft.Xna.Framework.Vector2(area.X, area.Y), goldColor,
                rotation: 0, origin: default, scale: new Microsoft.Xna.Framework.Vector2(1.8f));
        }

        private void DrawDecorativeIcon(SpriteBatch spriteBatch, Vector2 position, Microsoft.Xna.Framework.Color color)
        {
            // Draw a small decorative cross/star icon
            int size = 12;
            Vector2 center = position + new Vector2(size / 2, size / 2);

            // Vertical line
            DrawFilledRect(spriteBatch, new Rectangle((int)center.X - 2, (int)center.Y - size / 2, 4, size), color);
            // Horizontal line
            DrawFilledRect(spriteBatch, new Rectangle((int)center.X - size / 2, (int)center.Y - 2, size, 4), color);
        }

        /// <summary>
        /// Draws NPC name with special character effects (golden glow, fire, electricity, ice, shadow)
        /// </summary>
        private void DrawNpcNameWithEffects(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase? font, Rectangle area, byte alpha)
        {
            // An empty name shows as "NPC". Each effect paints several copies of the name,
            // outermost and faintest first, so the later, more opaque copies sit on top.
            string name = string.IsNullOrEmpty(_npcName) ? "NPC" : _npcName;
            byte a = alpha;

            // Position for the name
            Vector2 position = new Vector2(area.X, area.Y);

            switch (_nameEffect)
            {
                case NpcNameEffect.GoldenGlow:
                    DrawGoldenGlowName(spriteBatch, font, name, position, a);
                    break;

                case NpcNameEffect.Fire:
                    DrawFireName(spriteBatch, font, name, position, a);
                    break;

                case NpcNameEffect.Electricity:
                    DrawElectricityName(spriteBatch, font, name, position, a);
                    break;

                case NpcNameEffect.Ice:
                    DrawIceName(spriteBatch, font, name, position, a);
                    break;

                case NpcNameEffect.Shadow:
                    DrawShadowName(spriteBatch, font, name, position, a);
                    break;

                default:
                    // Default golden name with shadow
                    Microsoft.Xna.Framework.Color goldColorDefault = new Microsoft.Xna.Framework.Color(220, 180, 100, (int)a);
                    // The default is a 2 px offset shadow under gold text at the font's own size.
                    Microsoft.Xna.Framework.Color shadowColorDefault = new Microsoft.Xna.Framework.Color(40, 30, 20, (int)(alpha * 0.5f));
                    font.DrawText(spriteBatch, name, position + new Vector2(2, 2), shadowColorDefault);
                    font.DrawText(spriteBatch, name, position, goldColorDefault);
                    break;
            }
        }

        /// <summary>
        /// Golden glowing name - classic NPC style
        /// </summary>
        private void DrawGoldenGlowName(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase font, string name, Vector2 pos, int alpha)
        {
            // Outer glow (soft, pulsing)
            float pulse = 0.7f + 0.3f * (float)Math.Sin(_effectTime * 3);
            // pulse runs 0.4–1.0 with a period of about 2.1 s. At full alpha and pulse 1,
            // glowAlpha is 102: layers 4 and 3 use alpha 34 at offsets 6 and 4.5 px, layer 2 uses
            // 51 at 3 px, and layer 1 uses 102 at 1.5 px, each drawn in four directions.
            int glowAlpha = (int)(alpha * 0.4f * pulse);

            // Draw multiple glow layers for better effect
            Microsoft.Xna.Framework.Color glowColor1 = new Microsoft.Xna.Framework.Color(255, 200, 50, glowAlpha / 3);
            Microsoft.Xna.Framework.Color glowColor2 = new Microsoft.Xna.Framework.Color(255, 180, 30, glowAlpha / 2);
            Microsoft.Xna.Framework.Color glowColor3 = new Microsoft.Xna.Framework.Color(255, 220, 100, glowAlpha);

            // Glow layers with increasing offset
            for (int i = 4; i >= 1; i--)
            {
                float offset = i * 1.5f;
                Microsoft.Xna.Framework.Color glowColor = i > 2 ? glowColor1 : (i > 1 ? glowColor2 : glowColor3);
                font.DrawText(spriteBatch, name, pos + new Vector2(-offset, 0), glowColor);
                font.DrawText(spriteBatch, name, pos + new Vector2(offset, 0), glowColor);
                font.DrawText(spriteBatch, name, pos + new Vector2(0, -offset), glowColor);
                font.DrawText(spriteBatch, name, pos + new Vector2(0, offset), glowColor);
            }

            // Core shadow
            Microsoft.Xna.Framework.Color shadowColor = new Microsoft.Xna.Framework.Color(60, 40, 10, (int)(alpha * 0.6f));
            font.DrawText(spriteBatch, name, pos + new Vector2(2, 3), shadowColor);

            // Main golden text
            Microsoft.Xna.Framework.Color goldColor = new Microsoft.Xna.Framework.Color(255, 215, 80, alpha);
            font.DrawText(spriteBatch, name, pos, goldColor);

            // Bright highlight on top (white/cream)
            Microsoft.Xna.Framework.Color highlightColor = new Microsoft.Xna.Framework.Color(255, 255, 200, (int)(alpha * 0.5f * pulse));
            font.DrawText(spriteBatch, name, pos + new Vector2(0, -1), highlightColor);
        }

        /// <summary>
        /// Fire effect name - flaming text
        /// </summary>
        private void DrawFireName(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase font, string name, Vector2 pos, int alpha)
        {
            // Animate the fire flickering
            float flicker1 = (float)Math.Sin(_effectTime * 8) * 0.5f + 0.5f;
            // The three flickers each run 0–1 at different rates and phases, so the layers flicker
            // out of step. Their offsets lift the glow copies by up to 5 px, 3 px and 1.5 px.
            float flicker2 = (float)Math.Sin(_effectTime * 12 + 1.0f) * 0.5f + 0.5f;
            float flicker3 = (float)Math.Sin(_effectTime * 6 + 2.0f) * 0.5f + 0.5f;

            // Outer fire glow (orange/red)
            Microsoft.Xna.Framework.Color outerGlow = new Microsoft.Xna.Framework.Color(255, 50, 0, (int)(alpha * 0.3f * flicker1));
            Microsoft.Xna.Framework.Color midGlow = new Microsoft.Xna.Framework.Color(255, 120, 0, (int)(alpha * 0.4f * flicker2));
            Microsoft.Xna.Framework.Color innerGlow = new Microsoft.Xna.Framework.Color(255, 200, 50, (int)(alpha * 0.3f * flicker3));

            // Layered fire glow offsets
            float offset1 = -2f - flicker1 * 3;
            float offset2 = -1f - flicker2 * 2;
            float offset3 = -flicker3 * 1.5f;

            font.DrawText(spriteBatch, name, pos + new Vector2(0, offset1), outerGlow);
            font.DrawText(spriteBatch, name, pos + new Vector2(-1, offset2), midGlow);
            font.DrawText(spriteBatch, name, pos + new Vector2(1, offset3), innerGlow);

            // Dark shadow base
            Microsoft.Xna.Framework.Color shadowColor = new Microsoft.Xna.Framework.Color(40, 10, 0, (int)(alpha * 0.7f));
            font.DrawText(spriteBatch, name, pos + new Vector2(2, 3), shadowColor);

            // Main fire text (orange-red gradient effect)
            Microsoft.Xna.Framework.Color mainText = new Microsoft.Xna.Framework.Color(255, 180, 50, alpha);
            font.DrawText(spriteBatch, name, pos, mainText);

            // Orange glow in center
            Microsoft.Xna.Framework.Color centerGlow = new Microsoft.Xna.Framework.Color(255, 255, 150, (int)(alpha * 0.6f * flicker2));
            font.DrawText(spriteBatch, name, pos + new Vector2(0, -1), centerGlow);
        }

        /// <summary>
        /// Electricity effect name - lightning/static
        /// </summary>
        private void DrawElectricityName(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase font, string name, Vector2 pos, int alpha)
        {
            // Rapid flickering for electricity
            float flicker1 = (float)Math.Sin(_effectTime * 20) > 0.3f ? 1f : 0.3f;
            // Thresholding the fast sines gives an on/off flicker: the copy alpha jumps between
            // full and 30% or 40% instead of fading smoothly.
            float flicker2 = (float)Math.Sin(_effectTime * 25 + 0.5f) > 0.2f ? 1f : 0.4f;
            float flicker3 = (float)Math.Sin(_effectTime * 5) * 0.5f + 0.5f;

            // Electric blue glow
            Microsoft.Xna.Framework.Color elecGlow1 = new Microsoft.Xna.Framework.Color(100, 180, 255, (int)(alpha * 0.4f * flicker1));
            Microsoft.Xna.Framework.Color elecGlow2 = new Microsoft.Xna.Framework.Color(200, 230, 255, (int)(alpha * 0.5f * flicker2));
            Microsoft.Xna.Framework.Color elecGlow3 = new Microsoft.Xna.Framework.Color(150, 255, 255, (int)(alpha * 0.3f * flicker3));

            // Jittery offset for electric effect
            float jitter1 = (float)Math.Sin(_effectTime * 30) * 2;
            // The jitter shifts copies by up to 2 px horizontally and 1.5 px vertically, changing
            // quickly enough to read as static.
            float jitter2 = (float)Math.Cos(_effectTime * 35) * 1.5f;

            font.DrawText(spriteBatch, name, pos + new Vector2(jitter1, -2), elecGlow1);
            font.DrawText(spriteBatch, name, pos + new Vector2(-jitter1, 2), elecGlow3);
            font.DrawText(spriteBatch, name, pos + new Vector2(2, jitter2), elecGlow2);

            // Dark electricity base
            Microsoft.Xna.Framework.Color dark = new Microsoft.Xna.Framework.Color(10, 30, 60, (int)(alpha * 0.6f));
            font.DrawText(spriteBatch, name, pos + new Vector2(2, 3), dark);

            // Main electric blue text
            Microsoft.Xna.Framework.Color mainText = new Microsoft.Xna.Framework.Color(180, 220, 255, alpha);
            font.DrawText(spriteBatch, name, pos, mainText);

            // White electric core
            Microsoft.Xna.Framework.Color core = new Microsoft.Xna.Framework.Color(255, 255, 255, (int)(alpha * 0.7f * flicker1));
            font.DrawText(spriteBatch, name, pos, core);
        }

        /// <summary>
        /// Ice effect name - frozen/cold
        /// </summary>
        private void DrawIceName(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase font, string name, Vector2 pos, int alpha)
        {
            // Slow sparkly shimmer
            float shimmer = (float)Math.Sin(_effectTime * 2) * 0.3f + 0.7f;

            // Cool blue/white glow
            Microsoft.Xna.Framework.Color iceGlow = new Microsoft.Xna.Framework.Color(180, 230, 255, (int)(alpha * 0.3f * shimmer));
            // shimmer runs 0.4–1.0 with a period of about 3.14 s and modulates only the side glow
            // and the frost highlight; the top copy keeps a steady 40%.
            Microsoft.Xna.Framework.Color iceCore = new Microsoft.Xna.Framework.Color(220, 245, 255, (int)(alpha * 0.4f));

            // Glow layers
            font.DrawText(spriteBatch, name, pos + new Vector2(-2, 0), iceGlow);
            font.DrawText(spriteBatch, name, pos + new Vector2(2, 0), iceGlow);
            font.DrawText(spriteBatch, name, pos + new Vector2(0, -2), iceCore);

            // Dark blue shadow
            Microsoft.Xna.Framework.Color shadow = new Microsoft.Xna.Framework.Color(30, 50, 80, (int)(alpha * 0.5f));
            font.DrawText(spriteBatch, name, pos + new Vector2(2, 3), shadow);

            // Main icy blue text
            Microsoft.Xna.Framework.Color mainText = new Microsoft.Xna.Framework.Color(200, 240, 255, alpha);
            font.DrawText(spriteBatch, name, pos, mainText);

            // Frost highlight
            Microsoft.Xna.Framework.Color frost = new Microsoft.Xna.Framework.Color(255, 255, 255, (int)(alpha * 0.4f * shimmer));
            font.DrawText(spriteBatch, name, pos + new Vector2(0, -1), frost);
        }

        /// <summary>
        /// Shadow effect name - dark/gothic
        /// </summary>
        private void DrawShadowName(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase font, string name, Vector2 pos, int alpha)
        {
            // Slow dark pulsing
            float pulse = (float)Math.Sin(_effectTime * 2) * 0.2f + 0.8f;

            // Dark purple/black glow
            Microsoft.Xna.Framework.Color darkOuter = new Microsoft.Xna.Framework.Color(20, 10, 30, (int)(alpha * 0.5f * pulse));
            // pulse runs 0.6–1.0. Three dark copies are offset 6, 4 and 2 px down and to the
            // right, beneath a 1 px up-left inner glow.
            Microsoft.Xna.Framework.Color darkInner = new Microsoft.Xna.Framework.Color(80, 40, 100, (int)(alpha * 0.3f));

            // Dark glow layers
            for (int i = 3; i >= 1; i--)
            {
                float offset = i * 2f;
                font.DrawText(spriteBatch, name, pos + new Vector2(offset, offset), darkOuter);
            }

            // Dark inner glow
            font.DrawText(spriteBatch, name, pos + new Vector2(-1, -1), darkInner);

            // Main gray/light text with dark shadow
            Microsoft.Xna.Framework.Color mainText = new Microsoft.Xna.Framework.Color(180, 160, 200, alpha);
            font.DrawText(spriteBatch, name, pos, mainText);

            // Subtle white/violet highlight
            Microsoft.Xna.Framework.Color highlight = new Microsoft.Xna.Framework.Color(220, 200, 240, (int)(alpha * 0.3f * pulse));
            font.DrawText(spriteBatch, name, pos + new Vector2(0, -1), highlight);
        }

        /// <summary>
        /// Wraps text to fit within a maximum width, respecting word boundaries.
        /// </summary>
        private static List<string> WrapText(FontStashSharp.SpriteFontBase font, string text, float maxWidth)
        {
            // Greedy word wrap for each source line. Words are split on single spaces and are
            // never broken, so a word wider than maxWidth sits alone on an overlong line. Empty
            // source lines are kept as blank lines, and a non-positive width yields no lines at
            // all.
            var result = new List<string>();
            if (maxWidth <= 0) return result;

            var sourceLines = text.Split('\n');
            foreach (var sourceLine in sourceLines)
            {
                if (string.IsNullOrEmpty(sourceLine))
                {
                    result.Add("");
                    continue;
                }

                var words = sourceLine.Split(' ');
                var currentLine = "";
                foreach (var word in words)
                {
                    // Example: if "aa bb" measures 90 px and "aa bb cc" 140 px with maxWidth 100,
                    // "aa bb" is emitted and "cc" starts the next line.
                    var testLine = currentLine.Length == 0 ? word : currentLine + " " + word;
                    float width = font.MeasureString(testLine).X;

                    if (width > maxWidth && currentLine.Length > 0)
                    {
                        result.Add(currentLine);
                        currentLine = word;
                    }
                    else
                    {
                        currentLine = testLine;
                    }
                }
                if (currentLine.Length > 0)
                {
                    result.Add(currentLine);
                }
            }
            return result;
        }

        /// <summary>
        /// Draws dialog text with typewriter effect (character by character reveal).
        /// </summary>
        private void DrawDialogTextTypewriter(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase? font, Rectangle area, byte alpha)
        {
            // Only the revealed prefix is wrapped, so lines re-wrap as they grow. While text is
            // revealing, the view follows the newest line; afterwards the user's scroll is kept
            // within 0 to the maximum. Lines are drawn in a scissor-clipped batch started here,
            // and then the batch is restarted without the scissor rectangle.
            if (_fullDialogText.Length == 0) return;

            // Get visible text based on typewriter progress
            string visibleText = _typewriterComplete ? _fullDialogText : _fullDialogText.Substring(0, Math.Min(_typewriterCharIndex, _fullDialogText.Length));

            // In companion chat mode, use lighter background-friendly colors
            Microsoft.Xna.Framework.Color normalColor, highlightColor, shadowColor;
            if (_companionChatMode)
            {
                normalColor = new Microsoft.Xna.Framework.Color(255, 255, 255, (int)alpha);      // White text
                highlightColor = new Microsoft.Xna.Framework.Color(220, 240, 255, (int)alpha);   // Light blue highlight
                shadowColor = new Microsoft.Xna.Framework.Color(0, 0, 0, (int)(alpha * 0.8f)); // Black shadow
            }
            else
            {
                normalColor = new Microsoft.Xna.Framework.Color(230, 195, 120, (int)alpha);      // Warm cream/beige
                highlightColor = new Microsoft.Xna.Framework.Color(255, 220, 100, (int)alpha);   // Golden highlight
                shadowColor = new Microsoft.Xna.Framework.Color(40, 30, 20, (int)(alpha * 0.5f));
            }

            // Word-wrap the text to fit within the text area width
            var wrappedLines = WrapText(font, visibleText, area.Width);
            int totalTextHeight = wrappedLines.Count * LineHeight;

            // Only snap to bottom when typewriter is actively revealing new chars
            if (!_typewriterComplete && totalTextHeight > area.Height)
            {
                // Example: 7 wrapped lines at 28 px make 196 px in a 136 px area, giving an offset
                // of 60 so the last lines show.
                _textScrollOffset = totalTextHeight - area.Height;
            }

            // Clamp scroll offset
            int maxScroll = Math.Max(0, totalTextHeight - area.Height);
            _textScrollOffset = Math.Clamp(_textScrollOffset, 0, maxScroll);

            // Scissor clipping for scrollable text
            var prevScissor = spriteBatch.GraphicsDevice.ScissorRectangle;
            var prevRasterizer = spriteBatch.GraphicsDevice.RasterizerState;
            spriteBatch.End();
            var clipRasterizer = new RasterizerState { ScissorTestEnable = true };
            spriteBatch.GraphicsDevice.ScissorRectangle = area;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                samplerState: SamplerState.PointClamp,
                rasterizerState: clipRasterizer);

            int y = area.Y - _textScrollOffset;

            foreach (var line in wrappedLines)
            {
                // Lines partly inside the area are drawn and trimmed by the scissor; lines
                // entirely outside are skipped.
                if (y + LineHeight > area.Y && y < area.Bottom)
                {
                    // Chat mode draws a four-way black outline under each line, then the line
                    // itself, in pale blue when it is the player's own "[You]:" line.
                    if (_companionChatMode)
                    {
                        Microsoft.Xna.Framework.Color lineColor = line.StartsWith("[You]:") ? new Microsoft.Xna.Framework.Color(160, 220, 255, (int)alpha) : normalColor;
                        DrawTextWithHighlights(spriteBatch, font, line, new Vector2(area.X - 1, y), shadowColor, shadowColor);
                        DrawTextWithHighlights(spriteBatch, font, line, new Vector2(area.X + 1, y), shadowColor, shadowColor);
                        DrawTextWithHighlights(spriteBatch, font, line, new Vector2(area.X, y - 1), shadowColor, shadowColor);
                        DrawTextWithHighlights(spriteBatch, font, line, new Vector2(area.X, y + 1), shadowColor, shadowColor);
                        DrawTextWithHighlights(spriteBatch, font, line, new Vector2(area.X, y), lineColor, lineColor);
                    }
                    else
                    {
                        DrawTextWithHighlights(spriteBatch, font, line, new Vector2(area.X + 1, y + 1), shadowColor, shadowColor);
                        DrawTextWithHighlights(spriteBatch, font, line, new Vector2(area.X, y), normalColor, highlightColor);
                    }
                }
                y += LineHeight;
            }

            // Draw a typewriter cursor at end of last visible text
            if (!_typewriterComplete && visibleText.Length > 0)
            {
                string lastLine = wrappedLines.Count > 0 ? wrappedLines[wrappedLines.Count - 1] : "";
                // The cursor sits after the last wrapped line, 2 px wide and 24 px tall, blinking
                // every 0.25 s on _effectTime.
                float cursorX = area.X + font.MeasureString(lastLine).X;
                int lastLineY = area.Y + (wrappedLines.Count - 1) * LineHeight - _textScrollOffset;
                if (lastLineY >= area.Y && lastLineY < area.Bottom)
                {
                    // Blinking cursor
                    if ((int)(_effectTime * 4) % 2 == 0)
                    {
                        Microsoft.Xna.Framework.Color cursorColor = new Microsoft.Xna.Framework.Color(255, 220, 150, (int)alpha);
                        DrawFilledRect(spriteBatch, new Rectangle((int)cursorX + 2, lastLineY + 2, 2, 24), cursorColor);
                    }
                }
            }

            // Draw scroll indicators inside the clipped area (before End so they stay clipped)
            if (maxScroll > 0)
            {
                // "^" and "v" mark that more text lies above or below the visible part.
                Microsoft.Xna.Framework.Color scrollIndicatorColor = new Microsoft.Xna.Framework.Color(200, 170, 100, (int)(alpha * 0.4f));
                if (_textScrollOffset > 0)
                {
                    string upArrow = "^";
                    Vector2 arrowSize = font.MeasureString(upArrow);
                    font.DrawText(spriteBatch, upArrow, new Vector2(area.Right - arrowSize.X - 2, area.Y), scrollIndicatorColor);
                }
                if (_textScrollOffset < maxScroll)
                {
                    string downArrow = "v";
                    Vector2 arrowSize = font.MeasureString(downArrow);
                    font.DrawText(spriteBatch, downArrow, new Vector2(area.Right - arrowSize.X - 2, area.Bottom - arrowSize.Y), scrollIndicatorColor);
                }
            }

            // Restore outer SpriteBatch state (parent in Draw still needs to End it)
            spriteBatch.End();
            // The scissor rectangle is put back, and the batch begins again with the rasterizer
            // state saved on entry.
            spriteBatch.GraphicsDevice.ScissorRectangle = prevScissor;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                samplerState: SamplerState.PointClamp,
                rasterizerState: prevRasterizer);
        }

        /// <summary>
        /// Draws options with bottom-to-top animation (~0.15s delay each).
        /// </summary>
        private void DrawOptionsAnimated(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase? font, Rectangle area, MouseState mouseState, byte alpha)
        {
            // Also keeps _optionRenderWidths the same length as _options and records each drawn
            // width there for the hit tests; hover is recomputed here every frame.
            _hoveredOption = -1;

            int visibleCount = Math.Min(_visibleOptionsCount, _options.Count);
            while (_optionRenderWidths.Count < _options.Count) _optionRenderWidths.Add(0);
            while (_optionRenderWidths.Count > _options.Count) _optionRenderWidths.RemoveAt(_optionRenderWidths.Count - 1);

            if (visibleCount <= 0) return;

            int barHeight = _optionBackgroundTexture != null ? _optionBackgroundTexture.Height : OptionHeight;
            int optionWidth = _optionBackgroundTexture != null ? _optionBackgroundTexture.Width : Math.Min(area.Width, 380);

            // Draw from bottom up
            int y = area.Bottom;
            for (int i = 0; i < visibleCount; i++)
            {
                var opt = _options[i];
                // The width is the text width plus 30 px, at least the texture or default width
                // and at most the area width: 200 px of text with a 380 px texture stays 380,
                // while 500 px of text in a 684 px area becomes 530.
                int rw = Math.Clamp((int)Math.Ceiling(font.MeasureString(opt.Text).X) + 30, optionWidth, area.Width);
                _optionRenderWidths[i] = rw;

                y -= barHeight; // Rise upward
                var rect = new Rectangle(area.X, y, rw, barHeight);

                // Slide-in animation
                float optTime = _optionAnimationTime - (i * OptionAppearDelay);
                // Each option fades and slides in over 0.2 s, starting at i × 0.15 s: at 0.25 s,
                // option 1 is at t = 0.5, so it has half alpha and sits 25 px to the left.
                float t = Math.Min(1f, optTime / 0.2f); // 0.2s animation per option
                byte optAlpha = (byte)(alpha * t);

                // Hover uses the final rectangle rather than the sliding one, as HandleMouseClick
                // does.
                var hovering = rect.Contains(mouseState.Position);
                if (hovering) _hoveredOption = i;

                // Slide in from the left
                float slideOffset = (1f - t) * 50;
                var animRect = new Rectangle((int)(rect.X - slideOffset), rect.Y, rect.Width, rect.Height);

                // Draw using scroll option background texture
                if (_optionBackgroundTexture != null && !_optionBackgroundTexture.IsDisposed)
                {
                    // Tint it slightly when hovered
                    Microsoft.Xna.Framework.Color tintColor = hovering ? new Microsoft.Xna.Framework.Color(255, 255, 255, (int)optAlpha) : new Microsoft.Xna.Framework.Color(220, 220, 220, (int)optAlpha);
                    spriteBatch.Draw(_optionBackgroundTexture, animRect, tintColor);
                }
                else
                {
                    // Fallback to pill button if texture failed
                    var (bgColor, textColor, iconColor) = GetOptionColors(opt.Tone, hovering, optAlpha);
                    DrawPillButton(spriteBatch, animRect, bgColor, hovering);
                }

                // Use bright gold text for title fonts
                Microsoft.Xna.Framework.Color activeColor = hovering ? new Microsoft.Xna.Framework.Color(255, 215, 80, (int)optAlpha) : new Microsoft.Xna.Framework.Color(200, 170, 50, (int)optAlpha);

                string text = opt.Text;
                // The text is placed 15 px from the bar's left edge and centred vertically,
                // rounded down to a whole pixel.
                var textSize = font.MeasureString(text);
                // Anchor text to the left edge with 15px padding
                var textPos = new Vector2(animRect.X + 15, (int)(animRect.Y + (animRect.Height - textSize.Y) / 2f));

                // Shadow for decorative text
                Microsoft.Xna.Framework.Color shadowColorDecorative = new Microsoft.Xna.Framework.Color(0, 0, 0, (int)(optAlpha * 0.5f));
                font.DrawText(spriteBatch, text, textPos + new Vector2(1, 1), shadowColorDecorative);

                // Bright decorative text
                font.DrawText(spriteBatch, text, textPos, activeColor);

                y -= 8; // Gap between options
            }
        }

        private void DrawDialogText(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase? font, Rectangle area, byte alpha)
        {
            int y = area.Y;

            // Split colors: normal portion + golden highlighted portion
            Microsoft.Xna.Framework.Color normalColor = new Microsoft.Xna.Framework.Color(230, 195, 120, (int)alpha);
            Microsoft.Xna.Framework.Color highlightColor = new Microsoft.Xna.Framework.Color(255, 220, 100, (int)alpha);  // Golden highlight
            Microsoft.Xna.Framework.Color shadowColor = new Microsoft.Xna.Framework.Color(40, 30, 20, (int)(alpha * 0.5f));

            foreach (var line in _textLines)
            {
                if (y + LineHeight > area.Bottom) break;

                DrawTextWithHighlights(spriteBatch, font, line, new Vector2(area.X + 1, y + 1), shadowColor, shadowColor);
                DrawTextWithHighlights(spriteBatch, font, line, new Vector2(area.X, y), normalColor, highlightColor);

                y += LineHeight;
            }
        }

        /// <summary>
        /// Draws text with segments between * * highlighted in a different color.
        /// </summary>
        private void DrawTextWithHighlights(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase? font,
            string text, Vector2 position, Microsoft.Xna.Framework.Color normalColor, Microsoft.Xna.Framework.Color highlightColor)
        {
            // Splits the text on '*' markers: "Find *the key* now" draws "Find " normal, "the key"
            // highlighted and " now" normal, without the asterisks. Each call starts in normal
            // mode, so an unmatched '*' highlights the rest of that one line.
            float x = position.X;
            bool inHighlight = false;
            string currentSegment = "";

            foreach (char c in text)
            {
                if (c == '*')
                {
                    // Draw current segment
                    if (currentSegment.Length > 0)
                    {
                        Microsoft.Xna.Framework.Color segColor = inHighlight ? highlightColor : normalColor;
                        font.DrawText(spriteBatch, currentSegment, new Vector2(x, position.Y), segColor);
                        // Advancing by the measured width makes the segments abut.
                        x += font.MeasureString(currentSegment).X;
                        currentSegment = "";
                    }
                    // Toggle highlight mode
                    inHighlight = !inHighlight;
                    // Don't add the * character itself, just toggle
                }
                else
                {
                    currentSegment += c;
                }
            }

            // Draw remaining segment
            if (currentSegment.Length > 0)
            {
                Microsoft.Xna.Framework.Color segColor = inHighlight ? highlightColor : normalColor;
                font.DrawText(spriteBatch, currentSegment, new Vector2(x, position.Y), segColor);
            }
        }

        private void DrawTraitIcons(SpriteBatch spriteBatch, Rectangle area, byte alpha)
        {
            // NPC trait round icons (green, red, blue, light gray)
            Microsoft.Xna.Framework.Color[] traitColors = new[]
            {
                new Microsoft.Xna.Framework.Color(120, 180, 80, (int)alpha),   // Green
                new Microsoft.Xna.Framework.Color(200, 80, 120, (int)alpha),   // Red
                new Microsoft.Xna.Framework.Color(80, 160, 200, (int)alpha),   // Blue
                new Microsoft.Xna.Framework.Color(180, 180, 180, (int)(alpha * 0.3f)), // Gray (empty)
            };

            int x = area.X;
            for (int i = 0; i < 4; i++)
            {
                DrawFilledCircle(spriteBatch, x + DialogPadding, area.Y + DialogPadding, DialogPadding, traitColors[i]);

                // Draw inner icon
                var innerRect = new Rectangle(x + 8, area.Y + 8, 20, 20);
                DrawFilledRect(spriteBatch, innerRect, new Microsoft.Xna.Framework.Color(traitColors[i].R, traitColors[i].G, traitColors[i].B, (int)(alpha * 0.5f)));

                x += TraitIconSize + TraitIconSpacing;
            }
        }

        private void DrawOptions(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase? font, Rectangle area, MouseState mouseState, byte alpha)
        {
            _hoveredOption = -1;
            int y = area.Y;

            // Decorative icons: up arrow, bracket, circle, X
            string[] leftIcons = { "^", "[]", "O", "X" };

            for (int i = 0; i < _options.Count; i++)
            {
                var opt = _options[i];
                int optionWidth = Math.Min(area.Width, 380);
                var rect = new Rectangle(area.X, y, optionWidth, OptionHeight);

                var hovering = rect.Contains(mouseState.Position);
                if (hovering) _hoveredOption = i;

                var (bgColor, textColor, iconColor) = GetOptionColors(opt.Tone, hovering, alpha);

                // Pill-shaped button with rounded corners
                DrawPillButton(spriteBatch, rect, bgColor, hovering);

                // Text on left side
                var textPos = new Vector2(rect.X + 20, rect.Y + 14);
                font.DrawText(spriteBatch, opt.Text.ToUpperInvariant(), textPos, textColor);

                // Icon bubble on right side
                var iconRect = new Rectangle(rect.Right - OptionIconSize - 8, rect.Y + (OptionHeight - OptionIconSize) / 2, OptionIconSize, OptionIconSize);
                DrawFilledCircle(spriteBatch, iconRect.X + OptionIconSize / 2, iconRect.Y + OptionIconSize / 2, OptionIconSize / 2, iconColor);

                // Draw decorative icon on right
                string rightIcon = leftIcons[i % leftIcons.Length];
                var symbolSize = font.MeasureString(rightIcon);
                font.DrawText(spriteBatch, rightIcon,
                    new Vector2(iconRect.X + (OptionIconSize - symbolSize.X) / 2, iconRect.Y + (OptionIconSize - symbolSize.Y) / 2),
                    new Microsoft.Xna.Framework.Color(60, 60, 60, (int)alpha));

                y += OptionHeight + OptionSpacing;
            }
        }

        private (Microsoft.Xna.Framework.Color bgColor, Microsoft.Xna.Framework.Color textColor, Microsoft.Xna.Framework.Color iconColor) GetOptionColors(OptionTone tone, bool hovering, byte alpha)
        {
            // Green/gold/brown/gray pills
            int a = alpha;
            // Returns background, text and icon colours for a tone; the background brightens when
            // hovered, and alpha is passed through to all three.
            switch (tone)
            {
                case OptionTone.Positive: // Green
                    return (hovering ? new Microsoft.Xna.Framework.Color(120, 180, 80, a) : new Microsoft.Xna.Framework.Color(100, 160, 70, a),
                            new Microsoft.Xna.Framework.Color(40, 60, 30, a),
                            new Microsoft.Xna.Framework.Color(80, 140, 50, a));
                case OptionTone.Highlighted: // Gold
                    return (hovering ? new Microsoft.Xna.Framework.Color(255, 200, 80, a) : new Microsoft.Xna.Framework.Color(240, 180, 60, a),
                            new Microsoft.Xna.Framework.Color(80, 60, 20, a),
                            new Microsoft.Xna.Framework.Color(200, 150, 40, a));
                case OptionTone.Negative: // Dark brown/red
                    return (hovering ? new Microsoft.Xna.Framework.Color(120, 110, 100, a) : new Microsoft.Xna.Framework.Color(100, 95, 90, a),
                            new Microsoft.Xna.Framework.Color(60, 55, 50, a),
                            new Microsoft.Xna.Framework.Color(140, 100, 140, a));
                default: // Gray/brown neutral
                    return (hovering ? new Microsoft.Xna.Framework.Color(110, 105, 100, a) : new Microsoft.Xna.Framework.Color(90, 85, 80, a),
                            new Microsoft.Xna.Framework.Color(50, 45, 40, a),
                            new Microsoft.Xna.Framework.Color(160, 80, 80, a));
            }
        }

        private void DrawPillButton(SpriteBatch spriteBatch, Rectangle rect, Microsoft.Xna.Framework.Color color, bool hovering)
        {
            // Draw pill-shaped button (rounded rectangle)
            int radius = rect.Height / 2;

            // Main body
            DrawFilledCircle(spriteBatch, rect.X + radius, rect.Y + radius, radius, color);
            // Two end circles with a radius of half the height, plus a rectangle between them: a
            // 48 px tall, 380 px bar gets radius 24 and a 332 px middle. Hovering adds a faint
            // white band over the top third.
            DrawFilledCircle(spriteBatch, rect.Right - radius, rect.Y + radius, radius, color);
            DrawFilledRect(spriteBatch, new Rectangle(rect.X + radius, rect.Y, rect.Width - radius * 2, rect.Height), color);

            // Subtle highlight on hover
            if (hovering)
            {
                Microsoft.Xna.Framework.Color glowColor = new Microsoft.Xna.Framework.Color(255, 255, 255, 30);
                DrawFilledRect(spriteBatch, new Rectangle(rect.X + radius, rect.Y, rect.Width - radius * 2, rect.Height / 3), glowColor);
            }
        }

        private void DrawInputField(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase? font, Rectangle area, byte alpha)
        {
            byte a = alpha;

            // Background
            DrawFilledRect(spriteBatch, area, new Microsoft.Xna.Framework.Color(50, 45, 40, (int)a));
            DrawRectOutline(spriteBatch, area, new Microsoft.Xna.Framework.Color(180, 150, 80, (int)a), 2);

            // Text with cursor
            string displayText = _inputText;
            // The caret is appended during the first half of every wall-clock second. When the
            // text is empty, the placeholder is drawn over the same spot.
            if (DateTime.Now.Millisecond < 500)
                displayText += "|";

            font.DrawText(spriteBatch, displayText,
                new Vector2(area.X + 10, area.Y + 8),
                new Microsoft.Xna.Framework.Color(230, 230, 230, (int)a));

            // Placeholder
            if (_inputText.Length == 0)
            {
                font.DrawText(spriteBatch, "Type your response...",
                    new Vector2(area.X + 10, area.Y + 8),
                    new Microsoft.Xna.Framework.Color(120, 120, 120, (int)a));
            }
        }

        private void HandleOptionClicks(Rectangle optionsArea, MouseState mouseState)
        {
            if (_hoveredOption >= 0 && _hoveredOption < _options.Count)
            {
                if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    SendReply(_options[_hoveredOption].OptionID);
                }
            }
        }

        private void DrawCloseButton(SpriteBatch spriteBatch, FontStashSharp.SpriteFontBase? font, Rectangle rect, MouseState mouseState, byte alpha)
        {
            bool hovering = rect.Contains(mouseState.Position);
            byte a = alpha;

            // Background circle
            Microsoft.Xna.Framework.Color bgCol = hovering ? new Microsoft.Xna.Framework.Color(180, 60, 60, (int)a) : new Microsoft.Xna.Framework.Color(120, 50, 50, (int)a);
            DrawFilledCircle(spriteBatch, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, rect.Width / 2, bgCol);

            // Draw X shape
            Microsoft.Xna.Framework.Color lineColor = new Microsoft.Xna.Framework.Color(255, 255, 255, (int)a);
            int padding = 10;
            int thickness = 3;

            // Diagonal lines using small squares (approximation)
            for (int i = 0; i < rect.Width - padding * 2; i++)
            {
                int x1 = rect.X + padding + i;
                int y1 = rect.Y + padding + i;
                DrawFilledRect(spriteBatch, new Rectangle(x1, y1, thickness, thickness), lineColor);
            }
            for (int i = 0; i < rect.Width - padding * 2; i++)
            {
                int x1 = rect.Right - padding - i - thickness;
                int y1 = rect.Y + padding + i;
                DrawFilledRect(spriteBatch, new Rectangle(x1, y1, thickness, thickness), lineColor);
            }
        }

        private void HandleCloseButtonClick(Rectangle closeButtonRect, MouseState mouseState)
        {
            if (closeButtonRect.Contains(mouseState.Position))
            {
                if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    Close();
                }
            }
        }

        // ==================== Drawing Primitives ====================

        private void DrawFilledRect(SpriteBatch spriteBatch, Rectangle rect, Microsoft.Xna.Framework.Color color)
        {
            // Nothing is drawn until Draw has created the pixel texture.
            if (_pixelTexture == null) return;
            spriteBatch.Draw(_pixelTexture, rect, color);
        }

        private void DrawGradientRect(SpriteBatch spriteBatch, Rectangle rect, Microsoft.Xna.Framework.Color leftColor, Microsoft.Xna.Framework.Color rightColor)
        {
            // Simple two-color gradient
            int steps = 10;
            // Ten bands, each width / 10 wide plus 1 px of overlap to hide seams. t runs from 0 to
            // 1, so the first band is leftColor and the last is rightColor; a 280 px area gets 28
            // px bands.
            int stepWidth = rect.Width / steps;

            for (int i = 0; i < steps; i++)
            {
                float t = (float)i / (steps - 1);
                Microsoft.Xna.Framework.Color color = Microsoft.Xna.Framework.Color.Lerp(leftColor, rightColor, t);
                var stepRect = new Rectangle(rect.X + i * stepWidth, rect.Y, stepWidth + 1, rect.Height);
                DrawFilledRect(spriteBatch, stepRect, color);
            }
        }

        private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Microsoft.Xna.Framework.Color color, int thickness)
        {
            // Four strips inside the rectangle's edges, overlapping at the corners.
            if (_pixelTexture == null) return;
            spriteBatch.Draw(_pixelTexture, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            spriteBatch.Draw(_pixelTexture, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            spriteBatch.Draw(_pixelTexture, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
            spriteBatch.Draw(_pixelTexture, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }

        private void DrawFilledCircle(SpriteBatch spriteBatch, int centerX, int centerY, int radius, Microsoft.Xna.Framework.Color color)
        {
            // One 1 px strip per row from −r to r, with half-width floor(sqrt(r² − y²)): radius 18
            // gives 37 rows, 36 px wide at the middle and zero-width at the top and bottom.
            if (_pixelTexture == null || radius <= 0) return;

            // Simple circle approximation using horizontal lines
            for (int y = -radius; y <= radius; y++)
            {
                int halfWidth = (int)Math.Sqrt(radius * radius - y * y);
                var lineRect = new Rectangle(centerX - halfWidth, centerY + y, halfWidth * 2, 1);
                spriteBatch.Draw(_pixelTexture, lineRect, color);
            }
        }

        #region Prepared Dialogue Voice

        private void RequestPreparedVoice(string voicePath)
        {
            // Bumps the request counter and stops the current cue first, so only the newest
            // request can play. A cached decode plays at once after pending work for this owner is
            // cancelled. Otherwise "sound/dialogues/<cue>.mp3" is decoded through SoundManager,
            // and the callback checks both the request and the session before it caches and plays
            // the result.
            if (string.IsNullOrEmpty(voicePath) || _contentPath == null)
                return;

            _preparedVoiceRequest++;
            _voiceInstance?.Stop();
            _voiceInstance?.Dispose();
            _voiceInstance = null;

            long request = _preparedVoiceRequest;
            long session = _dialogSessionId;

            if (_voiceCache.TryGetValue(voicePath, out SoundEffect cached))
            {
                // Cue already decoded: cancel any still-pending voice and play it directly.
                SoundManager.Instance.CancelPreparedVoice(_preparedVoiceOwner);
                PlayPreparedVoice(voicePath, cached);
                return;
            }

            // Load and decode through the shared sound manager; the result is dropped
            // if the dialog closed or another cue was requested meanwhile.
            string path = "sound/dialogues/" + voicePath + ".mp3";
            // The last lambda lets SoundManager ask whether the request still matters before doing
            // more work.
            SoundManager.Instance.RequestPreparedVoice(
                _preparedVoiceOwner,
                path,
                _contentPath,
                data =>
                {
                    // Stale when another cue was requested, StopPreparedVoice ran, or the dialog
                    // session changed.
                    if (request != _preparedVoiceRequest ||
                        session != _dialogSessionId)
                        return;

                    if (data == null)
                    {
                        LogFile.Write($"[DialogSystem] Voice not found or invalid: {path}");
                        return;
                    }

                    // Builds the SoundEffect from raw PCM, sample rate and channel count, and
                    // caches it before playback starts.
                    var sound = new SoundEffect(data.Pcm, data.SampleRate, (AudioChannels)data.Channels);
                    _voiceCache[voicePath] = sound;
                    PlayPreparedVoice(voicePath, sound);
                },
                () => request == _preparedVoiceRequest && session == _dialogSessionId);
        }

        private void PlayPreparedVoice(string path, SoundEffect sound)
        {
            // Keep a bounded decoded cache that behaves like LRU.
            _recentPreparedVoices.Remove(path);
            // Moving the path to the end marks it most recent. When a 17th cue arrives, the oldest
            // path is removed and its SoundEffect disposed; the cue just played is last, so it is
            // never the one evicted.
            _recentPreparedVoices.AddLast(path);
            while (_recentPreparedVoices.Count > 16)
            {
                string evicted = _recentPreparedVoices.First.Value;
                _recentPreparedVoices.RemoveFirst();
                if (_voiceCache.Remove(evicted, out SoundEffect effect))
                    effect.Dispose();
            }

            SoundEffectInstance instance = null;
            try
            {
                // On failure the instance is disposed and nothing plays, and _voiceInstance stays
                // null as the caller left it.
                instance = sound.CreateInstance();
                instance.IsLooped = false;
                instance.Volume = SoundManager.Instance.VoiceOverVolume;
                instance.Play();
                _voiceInstance = instance;
            }
            catch (Exception ex)
            {
                instance?.Dispose();
                LogFile.Write($"[DialogSystem] Failed to start voice '{path}': {ex.Message}");
            }
        }

        private void StopPreparedVoice()
        {
            // Bumping the counter invalidates any callback already queued. ExistingInstance is
            // used, and the cancel is skipped when it returns null.
            _preparedVoiceRequest++;
            SoundManager.ExistingInstance?.CancelPreparedVoice(_preparedVoiceOwner);
            _voiceInstance?.Stop();
            _voiceInstance?.Dispose();
            _voiceInstance = null;
        }

        public void DisposePreparedVoice()
        {
            // Stops playback, then disposes every cached SoundEffect and empties both the cache
            // and the order list so they stay in step.
            StopPreparedVoice();
            foreach (SoundEffect effect in _voiceCache.Values)
                effect.Dispose();
            _voiceCache.Clear();
            _recentPreparedVoices.Clear();
        }

        #endregion

        /// <summary>
        /// IUiSurface view of the panel: visibility, container bounds, drag handle and move.
        /// </summary>
        bool IUiSurface.UiVisible => IsVisible;
        Rectangle IUiSurface.UiBounds => _graphicsDevice != null ? CalculateLayout(_graphicsDevice.Viewport).ContainerRect : Rectangle.Empty;
        /// <summary>
        /// The drag strip is the container's top 30 px minus 60 px at the right end: 940 px wide
        /// for a 1000 px container.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X, ((IUiSurface)this).UiBounds.Y, Math.Max(0, ((IUiSurface)this).UiBounds.Width - 60), 30);
        /// <summary>
        /// Deltas accumulate into _uiOffset, which CalculateLayout adds to the container position.
        /// Nothing here clamps it, and Close leaves it unchanged.
        /// </summary>
        void IUiSurface.UiMove(Point d) { _uiOffset += d; }
    }
}
